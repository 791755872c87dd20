using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace HangThatBasket
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "evravex.sod.hangthatbasket";
        public const string Name = "Hang That Basket";
        public const string Version = "1.2.1";

        internal static ManualLogSource Logger;
        internal static ConfigEntry<bool> Verbose;

        public override void Load()
        {
            Logger = Log;
            Verbose = Config.Bind("General", "VerboseLogging", false,
                "Log details about placement, recolouring and list pages. Handy for bug reports.");
            Placement.Bind(Config);
            Recolour.Bind(Config);
            Pagination.Bind(Config);

            // Applies every [HarmonyPatch] class in this assembly, including the page and
            // placement patches.
            new Harmony(Guid).PatchAll();

            // AddComponent registers the type with IL2CPP; each component needs its IntPtr
            // constructor.
            AddComponent<RecolourUi>();
            AddComponent<PaginationTracker>();

            Logger.LogInfo($"{Name} {Version} loaded. Force place: {Placement.ForcePlaceKey.Value}, " +
                           $"ignore restrictions: {Placement.IgnoreRestrictions.Value} " +
                           $"(toggle: {Placement.ToggleKey.Value}), recolour: {Recolour.Key.Value} + Place, " +
                           $"remember page: {Pagination.Enabled.Value}");
        }

        internal static void Debug(string message)
        {
            // Read on every call, so changing VerboseLogging takes effect without a restart.
            if (Verbose.Value) Logger.LogInfo(message);
        }

        // Cut the text at the first " (", dropping what ToString() appends after the name
        internal static string CleanName(Il2CppSystem.Object o)
        {
            if (o == null) return "null";
            string s = o.ToString();
            // Cuts "Chair (FurniturePreset)" to "Chair". With no " (" or one at index 0, the full
            // text is kept.
            int cut = s.IndexOf(" (");
            return cut > 0 ? s.Substring(0, cut) : s;
        }
    }

    internal static class Placement
    {
        internal static ConfigEntry<bool> IgnoreRestrictions;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<KeyCode> ForcePlaceKey;

        internal static void Bind(ConfigFile config)
        {
            IgnoreRestrictions = config.Bind("Placement", "IgnoreRestrictions", true,
                "Treat every spot as valid for 1x1 items, so a normal click places them, including on top of or inside other things. Needed for most wall and ceiling items.");

            ToggleKey = config.Bind("Placement", "ToggleIgnoreRestrictionsKey", KeyCode.F7,
                "While placing an item, press this to turn IgnoreRestrictions on or off.");

            ForcePlaceKey = config.Bind("Placement", "ForcePlaceKey", KeyCode.F8,
                "While placing a 1x1 item, press this to place it right where the preview is.");
        }

        // True only when every class the item covers is a 1x1. Anything bigger keeps the game's own checks.
        internal static bool IsOneByOne(FurniturePreset preset)
        {
            Il2CppSystem.Collections.Generic.List<FurnitureClass> classes = preset?.classes;
            if (classes == null || classes.Count == 0) return false;

            // Names are matched by prefix, so every class must start with "1x1".
            for (int i = 0; i < classes.Count; i++)
                if (!Plugin.CleanName(classes[i]).StartsWith("1x1")) return false;

            return true;
        }

        // Make the covered cells of a 1x1 item hold just its anchor cell. A list that already is the anchor,
        // or that has more than one cell, is left as it is.
        internal static void SyncCovers(PlayerApartmentController.FurniturePlacement fp)
        {
            if (fp.coversNodes == null) fp.coversNodes = new Il2CppSystem.Collections.Generic.List<NewNode>();

            Il2CppSystem.Collections.Generic.List<NewNode> covers = fp.coversNodes;

            // Compared by native pointer, since separate wrappers of one node aren't
            // reference-equal.
            if (covers.Count == 1 && covers[0] != null && covers[0].Pointer == fp.anchorNode.Pointer) return;
            if (covers.Count > 1) return;   // deliberately bigger: leave it alone

            covers.Clear();
            covers.Add(fp.anchorNode);
        }
    }

    [HarmonyPatch(typeof(PlayerApartmentController), nameof(PlayerApartmentController.Update))]
    internal static class PlacementUpdatePatch
    {
        static IntPtr lastPreset = IntPtr.Zero;
        static float lastPress = -10f;

        // Runs after the game's own check of the spot under the cursor. A click on a spot it allows
        // has placed the item and ended placement already.
        static void Postfix(PlayerApartmentController __instance)
        {
            PlayerApartmentController.FurniturePlacement fp = __instance.furnPlacement;
            if (fp == null || fp.preset == null || __instance.decoratingMode || !__instance.furniturePlacementMode) return;

            if (fp.preset.Pointer != lastPreset)
            {
                lastPreset = fp.preset.Pointer;
                Plugin.Debug($"[Placement] placing {Plugin.CleanName(fp.preset)}, 1x1: {Placement.IsOneByOne(fp.preset)}");
            }

            if (Input.GetKeyDown(Placement.ToggleKey.Value))
            {
                Placement.IgnoreRestrictions.Value = !Placement.IgnoreRestrictions.Value;
                Plugin.Logger.LogInfo($"Ignore restrictions: {(Placement.IgnoreRestrictions.Value ? "on" : "off")}");
            }

            if (!Placement.IsOneByOne(fp.preset)) return;

            bool force = Input.GetKeyDown(Placement.ForcePlaceKey.Value);
            bool refusedClick = Input.GetMouseButtonDown(0) && Placement.IgnoreRestrictions.Value;
            // One press never places twice: a second run in the same frame sees the same time.
            if ((!force && !refusedClick) || Time.time <= lastPress) return;

            lastPress = Time.time;
            // The guard anchors it at the node under the cursor and makes that its only covered cell.
            __instance.ExecutePlacement();
        }
    }

    // Last resort: never run the placement with nothing to place. The game takes the money at the end
    // no matter what; doing that with a null anchor is what loses you the item.
    [HarmonyPatch(typeof(PlayerApartmentController), nameof(PlayerApartmentController.ExecutePlacement))]
    internal static class ExecutePlacementGuard
    {
        static bool Prefix(PlayerApartmentController __instance)
        {
            PlayerApartmentController.FurniturePlacement fp = __instance.furnPlacement;
            // Outside plain furniture placement the game's method runs unchanged.
            if (fp == null || fp.preset == null || __instance.decoratingMode || !__instance.furniturePlacementMode) return true;

            // Falls back to the node under the cursor when the placement has no anchor.
            if (fp.anchorNode == null && __instance.placementNode != null) fp.anchorNode = __instance.placementNode;

            if (fp.anchorNode != null && Placement.IsOneByOne(fp.preset)) Placement.SyncCovers(fp);

            if (fp.anchorNode == null || fp.coversNodes == null || fp.coversNodes.Count == 0)
            {
                Plugin.Logger.LogWarning($"Blocked placing {Plugin.CleanName(fp.preset)}: the game would charge you and then lose the item");
                // Returning false skips the game's method, so nothing is charged and the item
                // stays unplaced.
                return false;
            }

            return true;
        }
    }
}
