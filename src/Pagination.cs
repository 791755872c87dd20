using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace HangThatBasket
{
    // Stay on the page you're on in the furnishings, item, wall, floor and ceiling lists until you leave
    // the decor menu. Previewing an item (or buying it) rebuilds the whole list from page 1. Changing a
    // filter, the search box, or picking X to clear the search goes back to page 1 for that list.
    internal static class Pagination
    {
        /// <summary>
        /// Read on every call, so turning it off stops all tracking, restoring and forgetting at
        /// once.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Remembered 1-based page per list key, as built by Key(). Cleared only by Forget().
        /// </summary>
        static readonly Dictionary<string, int> pages = new Dictionary<string, int>();
        /// <summary>
        /// A key stays here until the next AfterRebuild for that list consumes it. Until then
        /// Observe won't record, so the old page can't overwrite the pending page 1.
        /// </summary>
        static readonly HashSet<string> backToFirst = new HashSet<string>();   // filter or search changed
        /// <summary>
        /// Keyed by the native pointer, so two managed wrappers of one window still match.
        /// </summary>
        static readonly Dictionary<nint, string> shown = new Dictionary<nint, string>();  // which list each window is showing now

        // Windows that were just enabled, with the frame they were enabled on. Each gets its remembered
        // page back once: on its next rebuild, or two frames later.
        internal static readonly Dictionary<nint, int> Reopened = new Dictionary<nint, int>();

        // Windows we've seen, each checked for a changed search box every frame.
        internal static readonly List<WindowContentController> Known = new List<WindowContentController>();

        // True while we're switching a page ourselves, so the remember step below doesn't fire on the way.
        internal static bool Restoring;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Catalogue", "RememberPage", true,
                "Keep your page in each decor menu list (furnishings, items, walls, floors, ceilings) after previewing or buying an item, until you close the decor menu. " +
                "Changing a filter or the search goes back to page 1.");
        }

        // Each list is its own page controller, so each one gets its own remembered page.
        internal static string Key(WindowContentController w)
        {
            PageBasedContent c = w?.pageBasedContent;
            if (c == null) return null;

            // TryCast checks the native type. The key includes the tab, so each tab of one
            // controller keeps its own page.
            FurnishingsController f = c.TryCast<FurnishingsController>();
            if (f != null) return "furnishings:" + f.tabState;

            DecorController d = c.TryCast<DecorController>();
            if (d != null) return "decor:" + d.decorType;

            ApartmentItemsController i = c.TryCast<ApartmentItemsController>();
            if (i != null) return "items:" + i.tabState;

            return null;   // anything else is left as the game has it
        }

        internal static void Track(WindowContentController w)
        {
            if (w == null) return;

            // Compared by native pointer, since wrappers for the same window need not be the same
            // managed object.
            foreach (WindowContentController k in Known)
                if (k != null && k.Pointer == w.Pointer) return;

            Known.Add(w);
        }

        internal static void BackToFirstPage(string key)
        {
            if (key == null) return;

            // Set now, so the Restore on the next rebuild lands on page 1 rather than the old
            // page.
            pages[key] = 1;
            backToFirst.Add(key);
            Plugin.Debug($"[Pages] {key}: filter changed, back to page 1");
        }

        // The player closed the decor menu; start fresh next time.
        internal static void Forget()
        {
            if (pages.Count > 0) Plugin.Debug("[Pages] decor menu closed, pages forgotten");

            pages.Clear();
            backToFirst.Clear();
            shown.Clear();
        }

        // After a list was rebuilt: put the remembered page back when the window just reopened, now shows
        // a different list, or had its filter or search changed; otherwise remember the page it is on.
        internal static void AfterRebuild(WindowContentController w)
        {
            string key = Key(w);
            if (key == null) return;

            Track(w);

            IntPtr p = w.Pointer;
            // Remove returns true only once, so a reopened window is restored once per enable.
            bool reopened = Reopened.Remove(p);
            // A window seen for the first time counts as a changed list and is restored.
            bool listChanged = !shown.TryGetValue(p, out string wasShowing) || wasShowing != key;
            bool backFirst = backToFirst.Remove(key);
            // Recorded before Restore so Observe sees this key as shown from the next frame on.
            shown[p] = key;

            if (reopened || listChanged || backFirst) Restore(w, key);
            else Remember(key, w.page);
        }

        // Called every frame for an open list; remembers the page the player is on.
        internal static void Observe(WindowContentController w, string key)
        {
            if (Restoring) return;                        // our own switch
            if (Reopened.ContainsKey(w.Pointer)) return;  // still being restored rather than a switch a player made

            // A window that hasn't finished its first rebuild reports page 1 and would shadow the real one.
            if (!shown.TryGetValue(w.Pointer, out string wasShowing) || wasShowing != key) return;
            // Guards against recording the old page between the filter change and the rebuild that
            // clears the flag.
            if (backToFirst.Contains(key)) return;   // a filter or search change is heading for page 1

            Remember(key, w.page);
        }

        internal static void Remember(string key, int page)
        {
            // Skips unchanged pages, so calling this every frame neither writes nor logs.
            if (pages.TryGetValue(key, out int was) && was == page) return;

            pages[key] = page;
            Plugin.Debug($"[Pages] {key}: now on page {page}");
        }

        internal static void Restore(WindowContentController w, string key)
        {
            // Clamped into 1..max and stored back. With page 5 remembered and a list now 3 pages
            // long, it goes to page 3 and 3 is kept.
            int want = pages.TryGetValue(key, out int remembered) ? remembered : 1;
            int max = 1;
            // If the page count can't be read, max stays 1, so the window goes to page 1.
            try { max = w.pageBasedContent.GetMaxPages(); } catch { }
            // An empty list may report 0 pages; page 1 is used then.
            if (max < 1) max = 1;
            if (want > max) want = max;
            if (want < 1) want = 1;
            pages[key] = want;

            if (w.page == want) return;

            Plugin.Debug($"[Pages] {key}: back to page {want} of {max} (was showing {w.page})");

            // Set around SetPage so a rebuild it triggers is neither restored again nor
            // remembered. Finally clears it even when SetPage throws.
            Restoring = true;
            try { w.SetPage(want, true); }
            catch (Exception e) { Plugin.Logger.LogWarning($"[Pages] couldn't set page: {e.Message}"); }
            finally { Restoring = false; }
        }

        internal static void MarkReopened(WindowContentController w)
        {
            if (w == null || Key(w) == null) return;

            Track(w);
            // The frame lets the tracker restore after two frames if no rebuild comes.
            Reopened[w.Pointer] = Time.frameCount;
        }

        // True while the player is placing or decorating, has the material window open, or is recolouring
        // something; the remembered pages are kept meanwhile.
        internal static bool Busy()
        {
            PlayerApartmentController pac = PlayerApartmentController.Instance;
            if (pac == null) return false;

            if (pac.furniturePlacementMode || pac.decoratingMode) return true;

            InfoWindow material = pac.materialKeyWindow;
            if (material != null && material.gameObject.activeInHierarchy) return true;

            return Recolour.Target != null;
        }
    }

    // Stops the game from going back to page 1 whenever it rebuilds one of the decor lists, then puts the
    // remembered page back once the rebuild is done.
    [HarmonyPatch(typeof(WindowContentController), nameof(WindowContentController.ReSpawnPagePips))]
    internal static class KeepPagePatch
    {
        static void Prefix(WindowContentController __instance, ref bool resetPage)
        {
            // Lists without a key keep the game's reset to page 1.
            if (!Pagination.Enabled.Value) return;
            if (Pagination.Key(__instance) == null) return;

            // Keep the current page instead of going back to the first.
            resetPage = false;
        }

        // Restore or remember the page, unless the rebuild comes from our own page switch.
        static void Postfix(WindowContentController __instance)
        {
            if (!Pagination.Enabled.Value || Pagination.Restoring) return;
            Pagination.AfterRebuild(__instance);
        }
    }

    // A list window that is enabled again gets its remembered page back.
    [HarmonyPatch(typeof(WindowContentController), nameof(WindowContentController.OnEnable))]
    internal static class ReopenPagePatch
    {
        /// <summary>
        /// Prefix, so the mark is already in place for any rebuild the enable itself triggers.
        /// </summary>
        static void Prefix(WindowContentController __instance)
        {
            if (Pagination.Enabled.Value) Pagination.MarkReopened(__instance);
        }
    }

    [HarmonyPatch(typeof(FurnishingsController), nameof(FurnishingsController.ToggleDisplayClass))]
    internal static class FilterPagePatch
    {
        static void Prefix(FurnishingsController __instance)
        {
            if (Pagination.Enabled.Value)
                Pagination.BackToFirstPage("furnishings:" + __instance.tabState);
        }
    }

    [HarmonyPatch(typeof(ApartmentItemsController), nameof(ApartmentItemsController.ToggleDisplayClass))]
    internal static class FilterItemsPagePatch
    {
        static void Prefix(ApartmentItemsController __instance)
        {
            if (Pagination.Enabled.Value)
                Pagination.BackToFirstPage("items:" + __instance.tabState);
        }
    }

    [HarmonyPatch(typeof(ApartmentItemsController), nameof(ApartmentItemsController.ClearSearchButton))]
    internal static class ClearSearchItemsPatch
    {
        static void Prefix(ApartmentItemsController __instance)
        {
            if (Pagination.Enabled.Value)
                Pagination.BackToFirstPage("items:" + __instance.tabState);
        }
    }

    [HarmonyPatch(typeof(FurnishingsController), nameof(FurnishingsController.ClearSearchButton))]
    internal static class ClearSearchFurnishingsPatch
    {
        static void Prefix(FurnishingsController __instance)
        {
            if (Pagination.Enabled.Value)
                Pagination.BackToFirstPage("furnishings:" + __instance.tabState);
        }
    }

    [HarmonyPatch(typeof(DecorController), nameof(DecorController.ClearSearchButton))]
    internal static class ClearSearchDecorPatch
    {
        static void Prefix(DecorController __instance)
        {
            if (Pagination.Enabled.Value)
                Pagination.BackToFirstPage("decor:" + __instance.decorType);
        }
    }

    // Every frame: drops destroyed list windows, gives reopened ones their page back, goes back to page 1
    // when the search text changes and otherwise remembers the current page. Once no list has been open
    // and the player has been idle for more than 60 frames, the remembered pages are forgotten.
    public class PaginationTracker : MonoBehaviour
    {
        /// <summary>
        /// Last seen search text per list key, cleared with the remembered pages.
        /// </summary>
        static readonly Dictionary<string, string> searchText = new Dictionary<string, string>();

        int lastOpenOrBusyFrame;

        public PaginationTracker(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            if (!Pagination.Enabled.Value) return;

            bool open = false;

            // Walks backwards so RemoveAt doesn't skip the next entry.
            for (int i = Pagination.Known.Count - 1; i >= 0; i--)
            {
                WindowContentController w = Pagination.Known[i];

                bool alive;
                // Reading gameObject on a destroyed native object can throw; such a window counts
                // as not alive.
                try { alive = w != null && w.gameObject.activeInHierarchy; }
                catch { alive = false; }

                // Only null entries are dropped. Inactive windows stay listed so they can be
                // restored when reopened.
                if (w == null) { Pagination.Known.RemoveAt(i); continue; }
                if (!alive) continue;

                open = true;

                string key = Pagination.Key(w);
                if (key == null) continue;

                // Reopened at least two frames ago and not rebuilt since: put its page back now.
                if (Pagination.Reopened.TryGetValue(w.Pointer, out int markedFrame) && Time.frameCount - markedFrame >= 2)
                    Pagination.AfterRebuild(w);

                // A changed search gives a new results list, which starts on page 1.
                if (SearchChanged(w, key))
                {
                    Pagination.BackToFirstPage(key);
                    // With the flag just set, this rebuild restores page 1 at once instead of
                    // waiting for the game.
                    Pagination.AfterRebuild(w);
                }
                else Pagination.Observe(w, key);
            }

            if (open || Pagination.Busy())
            {
                lastOpenOrBusyFrame = Time.frameCount;
                return;
            }

            // Grace of 60 frames, about one second at 60 fps, so a brief close while lists swap
            // doesn't wipe the pages.
            if (Time.frameCount - lastOpenOrBusyFrame <= 60) return;

            Pagination.Forget();
            searchText.Clear();
            // Reset so Forget doesn't run again on every following idle frame.
            lastOpenOrBusyFrame = Time.frameCount;
        }

        static bool SearchChanged(WindowContentController w, string key)
        {
            string text = null;

            try
            {
                PageBasedContent c = w.pageBasedContent;

                TMP_InputField box = null;
                FurnishingsController f = c.TryCast<FurnishingsController>();
                if (f != null) box = f.searchInputField;

                DecorController d = box == null ? c.TryCast<DecorController>() : null;
                if (d != null) box = d.searchInputField;

                ApartmentItemsController i = box == null && d == null ? c.TryCast<ApartmentItemsController>() : null;
                if (i != null) box = i.searchInputField;

                text = box == null ? null : box.text;
            }
            catch { }

            // No search box to read, so nothing to compare.
            if (text == null) return false;

            // The first reading for a key only records the text, so an existing search isn't taken
            // as a change.
            bool changed = searchText.TryGetValue(key, out string was) && was != text;
            searchText[key] = text;

            return changed;
        }
    }
}
