using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HangThatBasket
{
    // What a recolour edits, with the steps that differ from one kind of target to another.
    internal abstract class RecolourTarget
    {
        internal abstract string Name { get; }
        internal abstract Toolbox.MaterialKey SavedKey { get; }

        internal abstract List<MeshRenderer> Renderers();
        internal abstract void Save(Toolbox.MaterialKey own);
        internal abstract void OpenWindow(PlayerApartmentController pac, Toolbox.MaterialKey key);
        internal abstract void ChannelRules(MaterialKeyController kc);

        // null when the game doesn't support channel variations for this surface
        internal virtual bool[] Allowed() { return null; }

        internal abstract void Dump(MaterialKeyController kc);

        /// <summary>
        /// Merges the listed renderers with all child renderers, each once by native pointer.
        /// </summary>
        protected static List<MeshRenderer> Collect(Il2CppSystem.Collections.Generic.List<MeshRenderer> listed, GameObject root)
        {
            List<MeshRenderer> r = new List<MeshRenderer>();

            if (listed != null)
            {
                // Skip empty slots in the listed renderers.
                for (int i = 0; i < listed.Count; i++)
                    if (listed[i] != null) r.Add(listed[i]);
            }

            if (root == null) return r;

            // Spawned clones under the object (such as items stored on or in it) are left out, so
            // recolouring doesn't repaint them too.
            Il2CppArrayBase<MeshRenderer> all = root.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                MeshRenderer mr = all[i];
                if (mr == null || r.Exists(t => t.Pointer == mr.Pointer)) continue;
                if (IsStoredItem(mr.transform, root.transform)) continue;
                r.Add(mr);
            }

            return r;
        }

        // The save only writes rooms that are flagged edited, the game sets this when the
        // player places or removes something; without it the recolour is dropped on save
        protected static void MarkEdited(NewRoom room)
        {
            if (room != null && !room.decorEdit)
            {
                room.decorEdit = true;
                Plugin.Debug($"[Recolour] marked {Plugin.CleanName(room)} as edited so it saves");
            }
        }

        private static bool IsStoredItem(Transform t, Transform root)
        {
            // Checks every transform from the renderer up to, but not including, root. A renderer
            // outside root is walked all the way to the scene top.
            while (t != null && t != root)
            {
                if (t.name.EndsWith("(Clone)")) return true;
                t = t.parent;
            }
            return false;
        }
    }

    internal sealed partial class FurnitureTarget : RecolourTarget
    {
        internal readonly FurnitureLocation Loc;

        internal FurnitureTarget(FurnitureLocation loc) { Loc = loc; }

        internal override string Name => Loc?.furniture != null ? Plugin.CleanName(Loc.furniture) : "unknown";
        internal override Toolbox.MaterialKey SavedKey => Loc.matKey;

        internal override List<MeshRenderer> Renderers()
        {
            return Collect(Loc.meshes, Loc.spawnedObject);
        }

        internal override void Save(Toolbox.MaterialKey own)
        {
            // Uses the placement room when the anchor node or its room is missing; room can still
            // be null.
            NewRoom room = Loc.anchorNode?.room ?? PlayerApartmentController.Instance?.furnPlacementRoom;

            PinSharedItems(room);

            Loc.matKey = own;

            MarkEdited(room);
        }

        internal override void OpenWindow(PlayerApartmentController pac, Toolbox.MaterialKey key)
        {
            pac.OpenOrUpdateMaterialWindow(Loc.furniture, key, null);
        }

        internal override void ChannelRules(MaterialKeyController kc)
        {
            Recolour.ApplyChannelRules(kc, Loc.furniture);
        }

        internal override bool[] Allowed()
        {
            return Recolour.VariationChannels(Loc.furniture);
        }

        internal override void Dump(MaterialKeyController kc)
        {
            Diagnostics.Dump(Loc, kc);
        }
    }
}
