using UnityEngine;
using System.Collections.Generic;

namespace HangThatBasket
{
    // Items whose colours this mod keeps: they have saved colours and their
    // preset does not use its own colour settings.
    internal static class ItemColours
    {
        /// <summary>
        /// False for a null item, key or preset. Otherwise true if any of the four saved channels
        /// has an alpha above zero.
        /// </summary>
        internal static bool Ours(Interactable it)
        {
            Toolbox.MaterialKey mk = it?.mk;
            InteractablePreset p = it?.preset;
            if (mk == null || p == null || p.useOwnColourSettings) return false;
            return mk.mainColour.a > 0f || mk.colour1.a > 0f
                || mk.colour2.a > 0f || mk.colour3.a > 0f;
        }

        // What an item is showing right now, with alpha marking the channels
        // in use. Channels not in use are left absent. The colours come from
        // the item's renderers rather than its saved key.
        internal static Toolbox.MaterialKey Current(Interactable it)
        {
            var target = new ItemTarget(it);
            List<MeshRenderer> rr = target.Renderers();
            // Returns null when usage can't be read from the renderers or none has a material.
            bool[] use = Mask.Usage(rr, true);

            // The colours are read from the first material found.
            Material m = null;
            foreach (MeshRenderer r in rr)
                if (r != null && r.sharedMaterial != null) { m = r.sharedMaterial; break; }

            if (use == null || m == null) return null;

            var v = new Toolbox.MaterialKey();
            // The main channel is always marked in use.
            v.mainColour = Opaque(m, "_BaseColor", true);
            v.colour1 = Opaque(m, "_Color1", use[0]);
            v.colour2 = Opaque(m, "_Color2", use[1]);
            v.colour3 = Opaque(m, "_Color3", use[2]);
            // Renderers give only colours, so material and dirt come from the saved key. Without a
            // saved key they keep their defaults.
            if (it.mk != null)
            {
                v.baseMaterial = it.mk.baseMaterial;
                v.grubiness = it.mk.grubiness;
            }
            return v;
        }

        private static Color Opaque(Material m, string prop, bool use)
        {
            // Alpha 0 marks an unused channel. A used one is forced to alpha 1, so it reads as in
            // use even if the shader stores alpha 0.
            if (!use) return new Color(0f, 0f, 0f, 0f);
            Color c = m.HasProperty(prop) ? m.GetColor(prop) : Color.white;
            c.a = 1f;
            return c;
        }

        // Called when the game has just rebuilt an item's mesh. The saved
        // colours are painted twice, two frames and sixty frames later, in
        // case the item's material is not ready yet at first.
        private static readonly List<(Interactable item, int due)> pending
            = new List<(Interactable, int)>();

        internal static void Queue(Interactable it)
        {
            // Checked again when each repaint falls due, since the item may change in between.
            if (!Ours(it)) return;
            // Repeated calls are not merged: queueing twice gives four repaints.
            pending.Add((it, Time.frameCount + 2));
            pending.Add((it, Time.frameCount + 60));
        }

        internal static void Update()
        {
            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var (it, due) = pending[i];
                if (Time.frameCount < due) continue;
                pending.RemoveAt(i);
                if (it == null || it.spawnedObject == null) continue;
                if (!Ours(it)) continue;
                // Paints the saved key, not what the item currently shows.
                Recolour.Paint(new ItemTarget(it), it.mk);
                Plugin.Debug($"[Recolour] re-applied saved colours to {Plugin.CleanName(it.preset)}");
            }
        }
    }
}
