using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace HangThatBasket
{
    /// <summary>
    /// Recolour target for an item placed in a room. All reads go through Item, so the item must
    /// not be null.
    /// </summary>
    internal sealed class ItemTarget : RecolourTarget
    {
        internal readonly Interactable Item;

        internal ItemTarget(Interactable item) => Item = item;

        /// <summary>
        /// Falls back to "item" when there is no preset, so log lines and the Place label still
        /// read sensibly.
        /// </summary>
        internal override string Name =>
            Item?.preset != null ? Plugin.CleanName(Item.preset) : "item";

        internal override Toolbox.MaterialKey SavedKey => Item.mk;

        internal override List<MeshRenderer> Renderers()
        {
            // An item with no controller has no listed meshes. Collect is then given null for them,
            // plus the spawned object.
            var meshes = Item.controller == null ? null : Item.controller.meshes;
            return RecolourTarget.Collect(meshes, Item.spawnedObject);
        }

        // The item's room, else the room being decorated, is flagged edited so it saves.
        internal override void Save(Toolbox.MaterialKey own)
        {
            Item.mk = own;
            MarkEdited(Item.worldObjectRoomParent ?? PlayerApartmentController.Instance?.furnPlacementRoom);
        }

        internal override void OpenWindow(PlayerApartmentController pac,
                                          Toolbox.MaterialKey key)
        {
            // OpenOrUpdateMaterialWindow takes a FurniturePreset, which an item
            // does not have. A piece of furniture that can be recoloured is
            // passed in its place, together with the item's own colours.
            FurniturePreset standIn = StandIn();
            // Recolour.Start catches this, logs the message and clears the target, so the recolour
            // never begins.
            if (standIn == null)
                throw new System.Exception("no colourable furniture nearby to open the window with");
            Plugin.Debug($"[Recolour] opening the window via {Plugin.CleanName(standIn)}");
            pac.OpenOrUpdateMaterialWindow(standIn, key, null);
        }

        // The piece to open the window with. The item's own furniture first,
        // then whatever furniture is in the item's room or the room being
        // decorated.
        private FurniturePreset StandIn()
        {
            FurniturePreset mine = Item.furnitureParent?.furniture;
            if (Colourable(mine))
                return mine;

            // The item's own room is searched before the room being decorated. The first
            // colourable piece found wins, even if it belongs to an unrelated object.
            var rooms = new List<NewRoom>();
            if (Item.worldObjectRoomParent != null)
                rooms.Add(Item.worldObjectRoomParent);
            var current = PlayerApartmentController.Instance?.furnPlacementRoom;
            if (current != null)
                rooms.Add(current);

            foreach (var room in rooms)
            {
                var clusters = room.furniture;
                if (clusters == null) continue;
                for (int i = 0; i < clusters.Count; i++)
                {
                    var locs = clusters[i]?.clusterList;
                    if (locs == null) continue;
                    for (int j = 0; j < locs.Count; j++)
                    {
                        var f = locs[j]?.furniture;
                        if (Colourable(f))
                            return f;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A preset with no variations is rejected, which matches VariationChannels returning null
        /// for it.
        /// </summary>
        private static bool Colourable(FurniturePreset f) =>
            f != null && f.variations != null && f.variations.Count > 0;

        internal override void ChannelRules(MaterialKeyController kc)
        {
            // The item's own preset flags decide which swatches are shown.
            InteractablePreset p = Item.preset;
            var none = InteractablePreset.InteractableColourSetting.NotApplicable;
            bool c1, c2, c3;
            // If any preset flag is set, the flags alone decide. Saved colours are only consulted
            // when all three are NotApplicable.
            if (p != null && (p.customColour1 != none || p.customColour2 != none
                              || p.customColour3 != none))
            {
                c1 = p.customColour1 != none;
                c2 = p.customColour2 != none;
                c3 = p.customColour3 != none;
            }
            else
            {
                // No preset flags at all: go by the item's saved colours,
                // where every channel in use is set.
                Toolbox.MaterialKey mk = Item.mk;
                // An alpha above zero marks a channel in use. For example, colour2.a == 0 hides
                // swatch 2. A null key hides all three custom swatches; the main swatch is always
                // shown.
                c1 = mk != null && mk.colour1.a > 0f;
                c2 = mk != null && mk.colour2.a > 0f;
                c3 = mk != null && mk.colour3.a > 0f;
            }
            Recolour.SetChannels(kc, c1, c2, c3);
        }

        internal override void Dump(MaterialKeyController kc)
        {
            // A failing diagnostic dump is only logged, so verbose logging can never break a
            // recolour.
            try
            {
                var p = Item.preset;
                Plugin.Logger.LogInfo($"[Diag] ==== item {Name} ====");
                Diagnostics.Key("saved colours", Item.mk);
                if (p != null)
                    Plugin.Logger.LogInfo(
                        $"[Diag] ownSettings={p.useOwnColourSettings} main={p.mainColour} " +
                        $"1={p.customColour1} 2={p.customColour2} 3={p.customColour3} " +
                        $"inheritFromDecor={p.inheritColouringFromDecor} " +
                        $"shareWithFurniture={p.shareColoursWithFurniture}");
                Plugin.Logger.LogInfo($"[Diag] window: {Diagnostics.Swatches(kc)}");
                foreach (var r in Renderers())
                    Diagnostics.Renderer(r);
            }
            catch (System.Exception ex) { Plugin.Logger.LogWarning($"[Diag] dump failed: {ex.Message}"); }
        }
    }

    // The recolour in progress: what is being recoloured, the colours it had
    // before, and the steps of opening, previewing, applying and ending.
    internal static class Recolour
    {
        internal static ConfigEntry<KeyCode> Key;
        /// <summary>
        /// Null means no recolour is running. The Harmony patches below check this before changing
        /// the game's behaviour.
        /// </summary>
        internal static RecolourTarget Target;
        /// <summary>
        /// Set only once LoadKey has snapshotted the target. Live preview waits for it.
        /// </summary>
        internal static bool KeyLoaded;
        /// <summary>
        /// Used by RecolourUi to give up if the window has not appeared within 60 frames.
        /// </summary>
        internal static int StartFrame;
        /// <summary>
        /// Makes only the first paint after the window loads log its mesh count.
        /// </summary>
        internal static bool LogPaint;

        internal static void Bind(ConfigFile config)
        {
            Key = config.Bind("Recolour", "Modifier", KeyCode.LeftShift,
                "Hold this while clicking Place on furniture or an item in the decor menu's Room tab to recolour it where it stands instead of moving it.");
        }

        /// <summary>
        /// Returns a new object, so edits made in the window leave the target's saved key
        /// untouched. A null source gives a fresh default key.
        /// </summary>
        internal static Toolbox.MaterialKey CopyKey(Toolbox.MaterialKey src)
        {
            var copy = new Toolbox.MaterialKey();
            if (src == null)
                return copy;
            copy.baseMaterial = src.baseMaterial;
            copy.mainColour = src.mainColour;
            copy.colour1 = src.colour1;
            copy.colour2 = src.colour2;
            copy.colour3 = src.colour3;
            copy.grubiness = src.grubiness;
            return copy;
        }

        internal static void Start(RecolourTarget target)
        {
            PlayerApartmentController pac = PlayerApartmentController.Instance;
            if (pac == null || target == null)
                return;

            // Target must be set before OpenWindow. ShopChannelRulesPatch runs inside that call
            // and must see a recolour in progress so it leaves the swatches to LoadKey.
            Target = target;
            KeyLoaded = false;
            StartFrame = Time.frameCount;
            Plugin.Debug("[Recolour] recolouring " + target.Name);
            try
            {
                target.OpenWindow(pac, CopyKey(target.SavedKey));
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogWarning($"[Recolour] couldn't open the Material window for {target.Name}: {ex.Message}");
                Target = null;
                return;
            }
            // The window may not exist yet. If this returns false, RecolourUi retries every frame.
            LoadKey();
        }

        // Save the window's colours onto the target, keeping its own material.
        internal static void Apply(RecolourTarget target, Toolbox.MaterialKey key)
        {
            // The base material always comes from the saved key, so only colours and dirt change.
            // With no saved key, the window's material is kept.
            Toolbox.MaterialKey applied = CopyKey(key);
            Toolbox.MaterialKey saved = target.SavedKey;
            if (saved != null)
                applied.baseMaterial = saved.baseMaterial;
            target.Save(applied);
            Paint(target, applied);
        }

        internal static void Paint(RecolourTarget target, Toolbox.MaterialKey key)
        {
            MaterialsController mc = MaterialsController.Instance;
            if (target == null || mc == null || key == null)
                return;

            int painted = 0;
            foreach (MeshRenderer r in target.Renderers())
            {
                try
                {
                    // One failing renderer does not stop the others, and painted counts only
                    // successes.
                    mc.ApplyMaterialKey(r, key);
                    painted++;
                }
                catch (System.Exception ex)
                {
                    Plugin.Logger.LogWarning($"[Recolour] couldn't repaint {r.name}: {ex.Message}");
                }
            }
            if (LogPaint)
                Plugin.Debug($"[Recolour] painted {painted} mesh(es) on {target.Name}");
            // Cleared after every paint, so only the first paint following LoadKey is logged.
            LogPaint = false;
        }

        // What each renderer shows before the preview paints over it.
        private static void TakeSnapshot(RecolourTarget target)
        {
            // Cleared first, so an earlier recolour's renderers are never restored by this one.
            before.Clear();
            foreach (MeshRenderer r in target.Renderers())
            {
                Material m = r.sharedMaterial;
                if (m == null) continue;
                // Starts from the saved key. Colours the shader lacks keep their saved value, and
                // renderers with no material are not recorded.
                Toolbox.MaterialKey k = CopyKey(target.SavedKey);
                if (m.HasProperty("_BaseColor"))
                    k.mainColour = m.GetColor("_BaseColor");
                if (m.HasProperty("_Color1"))
                    k.colour1 = m.GetColor("_Color1");
                if (m.HasProperty("_Color2"))
                    k.colour2 = m.GetColor("_Color2");
                if (m.HasProperty("_Color3"))
                    k.colour3 = m.GetColor("_Color3");
                before.Add((r, k));
            }
        }

        private static void RestoreSnapshot()
        {
            MaterialsController mc = MaterialsController.Instance;
            if (mc == null)
                return;

            foreach (var (r, k) in before)
            {
                // Renderers destroyed since the snapshot compare equal to null and are skipped.
                if (r == null) continue;
                try
                {
                    mc.ApplyMaterialKey(r, k);
                }
                catch (System.Exception ex)
                {
                    Plugin.Logger.LogWarning($"[Recolour] couldn't restore {r.name}: {ex.Message}");
                }
            }
            // Emptied after restoring, so a later End cannot revert twice.
            before.Clear();
        }

        internal static MaterialKeyController FindKeyController()
        {
            InfoWindow w = PlayerApartmentController.Instance?.materialKeyWindow;
            // Passing true includes inactive children, so the controller is found while the window
            // is still opening.
            return w != null ? w.GetComponentInChildren<MaterialKeyController>(true) : null;
        }

        // Load the target's colours into the window once it exists, and show
        // only the swatches the target uses.
        internal static bool LoadKey()
        {
            MaterialKeyController kc = FindKeyController();
            if (kc == null || Target == null)
                return false;

            // The snapshot must come before KeyLoaded is set. Until then the preview patch does
            // not paint, so the snapshot holds the colours from before the recolour.
            TakeSnapshot(Target);
            List<MeshRenderer> renderers = Target.Renderers();
            bool[] use = Mask.Restrict(Mask.Usage(renderers), Target.Allowed());

            Toolbox.MaterialKey key = CopyKey(Target.SavedKey);
            // A main colour with zero alpha counts as unset and is shown as white.
            if (key.mainColour.a <= 0f)
                key.mainColour = Color.white;
            if (use != null)
                Mask.FillEmpty(key, use, renderers);

            kc.matKey = key;
            kc.SetButtonsToKey(key);

            // When use is null, the renderers gave no channel information and the target's preset
            // rules decide instead.
            if (use != null)
            {
                SetChannels(kc, use[0], use[1], use[2]);
            }
            else
            {
                Plugin.Debug("[Recolour] no colour map on " + Target.Name + ", using preset rules");
                Target.ChannelRules(kc);
            }

            // A failing label refresh is not fatal; the window is still marked loaded.
            try { kc.UpdatePlacementText(); }
            catch (System.Exception ex) { Plugin.Debug("[Recolour] UpdatePlacementText: " + ex.Message); }

            KeyLoaded = true;
            LogPaint = true;
            if (Plugin.Verbose.Value)
                Target.Dump(kc);
            return true;
        }

        // Which of the three channels any of the preset's variations sets.
        internal static bool[] VariationChannels(FurniturePreset preset)
        {
            var variations = preset?.variations;
            if (variations == null || variations.Count == 0)
                return null;

            bool[] use = new bool[3];
            for (int i = 0; i < variations.Count; i++)
            {
                var v = variations[i];
                if (v == null) continue;
                use[0] |= v.colour1 != MaterialGroupPreset.MaterialColour.none;
                use[1] |= v.colour2 != MaterialGroupPreset.MaterialColour.none;
                use[2] |= v.colour3 != MaterialGroupPreset.MaterialColour.none;
            }
            return use;
        }

        internal static void ApplyChannelRules(MaterialKeyController kc, FurniturePreset preset)
        {
            bool[] use = VariationChannels(preset);
            if (kc != null && use != null)
                SetChannels(kc, use[0], use[1], use[2]);
        }

        internal static void SetChannels(MaterialKeyController kc, bool c1, bool c2, bool c3)
        {
            if (kc == null)
                return;
            // The main swatch is always shown.
            SetChannel(kc.mainColourButton, kc.mainColourUnused, true);
            SetChannel(kc.colour1Button, kc.colour1Unused, c1);
            SetChannel(kc.colour2Button, kc.colour2Unused, c2);
            SetChannel(kc.colour3Button, kc.colour3Unused, c3);
        }

        /// <summary>
        /// For an unused channel, the button is hidden and its "unused" placeholder shown. For a
        /// used channel, the reverse is done, and both the game's button wrapper and the Unity
        /// Button are made interactable.
        /// </summary>
        private static void SetChannel(ButtonController button, RectTransform unused, bool used)
        {
            if (!used)
            {
                if (button != null)
                    button.gameObject.SetActive(false);
                if (unused != null)
                    unused.gameObject.SetActive(true);
                return;
            }

            if (unused != null && unused.gameObject.activeSelf)
                unused.gameObject.SetActive(false);
            if (button == null)
                return;
            if (!button.gameObject.activeSelf)
                button.gameObject.SetActive(true);
            if (!button.interactable)
                button.SetInteractable(true);
            Button b = button.GetComponent<Button>();
            if (b != null && !b.interactable)
                b.interactable = true;
        }

        internal static void End(string why, bool revert = false)
        {
            // Logs only when a recolour was actually running.
            if (Target != null)
                Plugin.Debug("[Recolour] " + why);
            // Reverting needs a live target. Calling End again after a recolour has finished
            // therefore restores nothing.
            if (revert && Target != null)
                RestoreSnapshot();
            else
                before.Clear();
            Target = null;
            KeyLoaded = false;
        }

        /// <summary>
        /// Renderers with the colours they showed before the preview. Filled by TakeSnapshot and
        /// emptied by RestoreSnapshot or End.
        /// </summary>
        private static readonly List<(MeshRenderer renderer, Toolbox.MaterialKey key)> before
            = new List<(MeshRenderer, Toolbox.MaterialKey)>();
    }

    // While the modifier is held, Place opens the game's Material window in
    // its first-placement mode for the object instead of moving it. The
    // swatches and all other controls are the game's own.
    [HarmonyPatch(typeof(DecorElementController), "OnPlaceButton")]
    internal static class RecolourPlaceButtonPatch
    {
        private static bool Prefix(DecorElementController __instance)
        {
            FurnitureLocation fl = __instance.worldFurnitureReference;
            // Recolour.Key is only set by Bind, which must run before any Place click reaches
            // this.
            if (fl == null || !Input.GetKey(Recolour.Key.Value))
                return true;

            // Never place: the item stays exactly where it is.
            Recolour.Start(new FurnitureTarget(fl));
            // Returning false skips the game's OnPlaceButton.
            return false;
        }
    }

    // Same for items placed in a room.
    [HarmonyPatch(typeof(ApartmentItemElementController), "OnPlaceButton")]
    internal static class RecolourItemPlaceButtonPatch
    {
        private static bool Prefix(ApartmentItemElementController __instance)
        {
            Interactable it = __instance.worldItemReference;
            if (it == null || !Input.GetKey(Recolour.Key.Value))
                return true;

            Recolour.Start(new ItemTarget(it));
            return false;
        }
    }

    // The same window is also where an object's look is chosen from the shop,
    // and that path opens it with no recolour in progress. Apply the same
    // filtered visibility the recolour gets, so both paths show the same
    // controls for the same object. Does nothing while a recolour is running:
    // Recolour.LoadKey has set the swatches up then.
    [HarmonyPatch(typeof(PlayerApartmentController), "OpenOrUpdateMaterialWindow")]
    internal static class ShopChannelRulesPatch
    {
        /// <summary>
        /// Harmony matches this parameter to the original's by name, so it must stay furn.
        /// </summary>
        private static void Postfix(FurniturePreset furn)
        {
            if (furn == null || Recolour.Target != null) return;
            try
            {
                MaterialKeyController kc = Recolour.FindKeyController();

                // What the prefab really paints.
                var renderers = new List<MeshRenderer>();
                // Inactive children are included, because the prefab is never shown in the world.
                if (furn.prefab != null)
                    foreach (var r in furn.prefab.GetComponentsInChildren<MeshRenderer>(true))
                        renderers.Add(r);

                bool[] use = Mask.Restrict(Mask.Usage(renderers),
                                           Recolour.VariationChannels(furn));
                if (use != null && kc != null)
                {
                    // Fill the channels this furniture uses but the window's
                    // colours leave empty, from the prefab.
                    if (kc.matKey != null &&
                        Mask.FillEmpty(kc.matKey, use, renderers))
                        kc.SetButtonsToKey(kc.matKey);
                    Recolour.SetChannels(kc, use[0], use[1], use[2]);
                }
                else
                {
                    // Does nothing when kc is null or the furniture has no variations.
                    Recolour.ApplyChannelRules(kc, furn);
                }

                if (Plugin.Verbose.Value && kc != null)
                    Plugin.Logger.LogInfo($"[Diag] shop window for {Plugin.CleanName(furn)}: {Diagnostics.Swatches(kc)}");
            }
            catch (System.Exception ex) { Plugin.Logger.LogWarning($"[Recolour] couldn't adjust the shop's swatches: {ex.Message}"); }
        }
    }

    // While recolouring, the window's Place button is labelled for the target.
    [HarmonyPatch(typeof(MaterialKeyController), "UpdatePlacementText")]
    internal static class RecolourLabelPatch
    {
        private static void Postfix(MaterialKeyController __instance)
        {
            if (Recolour.Target == null || __instance.placementButton == null) return;
            TMP_Text label = __instance.placementButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = "Recolour " + Recolour.Target.Name;
        }
    }

    // The game's own apply, reached while a recolour is running: the window's
    // colours are saved onto the target and painted instead of placing.
    [HarmonyPatch(typeof(MaterialKeyController), "PlacementButton")]
    internal static class RecolourApplyPatch
    {
        private static bool Prefix(MaterialKeyController __instance)
        {
            RecolourTarget target = Recolour.Target;
            if (target == null) return true;

            Toolbox.MaterialKey key = __instance.matKey;
            if (key == null)
            {
                Plugin.Logger.LogWarning("[Recolour] the window has no colours to apply");
                // Returns without ending, so the recolour and the window stay open.
                return false;
            }
            // Apply saves and paints the window's colours; Cancel below then closes the window.
            Recolour.Apply(target, key);
            Plugin.Debug($"[Recolour] applied to {target.Name}: " +
                         $"main={key.mainColour} 1={key.colour1} 2={key.colour2} 3={key.colour3} dirt={key.grubiness}");
            // End must come before CancelButton. Otherwise the cancel postfix would still see the
            // target and restore the snapshot, undoing the colours just applied.
            Recolour.End("done");

            // Close the window through Cancel. The recolour has already ended,
            // so nothing is reverted.
            __instance.CancelButton();
            return false;
        }
    }

    // Live preview: while a recolour is running, repaint the object on every
    // change, not just on apply. The postfix covers each of the window's
    // functions that picks a new colour.
    [HarmonyPatch]
    internal static class RecolourLivePreviewPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(MaterialKeyController), "ChangeColourKey");
            yield return AccessTools.Method(typeof(MaterialKeyController), "OnNewColourSelect");
            yield return AccessTools.Method(typeof(MaterialKeyController), "OnGrubUpdate");
        }

        private static void Postfix(MaterialKeyController __instance)
        {
            // Nothing is painted before LoadKey has taken the snapshot, so Cancel always has the
            // true original colours to restore.
            if (Recolour.Target == null || !Recolour.KeyLoaded) return;
            Recolour.Paint(Recolour.Target, __instance.matKey);
        }
    }

    // Abandoning the recolour puts the original colours back on everything the
    // preview painted.
    [HarmonyPatch(typeof(MaterialKeyController), "CancelButton")]
    internal static class RecolourCancelPatch
    {
        /// <summary>
        /// This also runs when Apply closes the window. Target is already null then, so nothing is
        /// reverted.
        /// </summary>
        private static void Postfix() => Recolour.End("cancelled", revert: true);
    }

    // Per-frame work: pending item repaints, loading the window once it is
    // open, and giving up cleanly if it never shows or has been closed.
    public class RecolourUi : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this pointer constructor to create the injected MonoBehaviour.
        /// </summary>
        public RecolourUi(System.IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            // Queued repaints run every frame, whether or not a recolour is in progress.
            ItemColours.Update();
            FurnitureColours.Update();

            if (Recolour.Target == null) return;

            if (!Recolour.KeyLoaded)
            {
                // For example, a recolour started on frame 1000 that never loads is ended on frame
                // 1061.
                if (!Recolour.LoadKey() &&
                    UnityEngine.Time.frameCount - Recolour.StartFrame > 60)
                    Recolour.End("the Material window never opened; this item may have no colour options");
                return;
            }

            // Once the window is gone the recolour is over; otherwise every
            // later Place would keep recolouring instead of placing.
            InfoWindow w = PlayerApartmentController.Instance?.materialKeyWindow;
            // Closing the window other than through its Place button reverts the preview. After
            // Place, Target is already null and this is not reached.
            if (w == null || !w.gameObject.activeInHierarchy)
                Recolour.End("window closed", revert: true);
        }
    }
}
