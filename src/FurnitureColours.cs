using System;
using System.Collections.Generic;
using UnityEngine;

namespace HangThatBasket
{
    // Recolour for furniture. When an object streams back in from a saved game,
    // the first colours applied may not stick. Rather than chase that, check
    // after it spawns: if the renderers we can see don't carry the saved
    // colours, paint them.
    internal static class FurnitureColours
    {
        // Paint checks that were deferred because the mesh wasn't there yet
        // when the spawn event fired. They wait a couple of frames for the
        // mesh the location is about to instantiate.
        private static readonly List<(FurnitureLocation loc, int due, int expire)> pending = new List<(FurnitureLocation, int, int)>();

        // Only objects that actually take a colouring from their key. Plenty
        // of furniture doesn't, and painting those would just force colour
        // tinting onto materials that don't support it.
        internal static void Queue(FurnitureLocation loc)
        {
            FurniturePreset preset = loc?.furniture;
            if (preset == null || loc.matKey == null) return;
            // Skip presets that neither share colours nor inherit them from decor; the key gives
            // them no colouring.
            if (preset.shareColours == FurniturePreset.ShareColours.none && !preset.inheritColouringFromDecor) return;
            int n = Time.frameCount;
            // Checked from two frames later, dropped after 300. Queued at frame 1000, it is
            // checked from 1002 and given up after 1300.
            pending.Add((loc, n + 2, n + 300));
        }

        internal static void Update()
        {
            int now = Time.frameCount;
            // Walks backwards so RemoveAt doesn't shift entries not yet visited.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var p = pending[i];
                if (now < p.due) continue;
                if (p.loc == null || now > p.expire) { pending.RemoveAt(i); continue; }
                // Stays queued and is retried each frame until it spawns or expires.
                if (p.loc.spawnedObject == null) continue; // not spawned yet
                // Removed before checking, so a check that throws isn't retried every frame.
                pending.RemoveAt(i);
                try { Check(p.loc); }
                catch (Exception e) { Plugin.Debug("[Recolour] spawn check failed: " + e.Message); }
            }
        }

        private static void Check(FurnitureLocation loc)
        {
            var key = loc.matKey;
            if (key == null) return; // never coloured, nothing to do

            var tgt = new FurnitureTarget(loc);
            var rs = tgt.Renderers();

            bool bad = false;
            foreach (var r in rs)
            {
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                var m = r.sharedMaterial;
                var used = Mask.Channels(m);
                if (used == null) continue;
                for (int i = 0; i < 3 && !bad; i++)
                {
                    var want = i == 0 ? key.colour1 : i == 1 ? key.colour2 : key.colour3;
                    // Zero alpha in the key means that slot has no saved colour.
                    if (!used[i] || want.a <= 0f) continue;
                    string prop = "_Color" + (i + 1);
                    if (!m.HasProperty(prop)) continue;
                    var now = m.GetColor(prop);
                    // Sum of RGB differences, alpha ignored. Saved (0.5,0.5,0.5) against
                    // (0.51,0.505,0.5) sums to 0.015 and counts as a match.
                    if (Mathf.Abs(now.r - want.r) + Mathf.Abs(now.g - want.g) + Mathf.Abs(now.b - want.b) > 0.02f)
                        bad = true;
                }
                // One mismatched slot on any active renderer is enough to repaint.
                if (bad) break;
            }
            if (!bad) return;

            Recolour.Paint(tgt, key);
            Plugin.Debug($"[Recolour] re-applied saved colours to {tgt.Name} (id {loc.id})");
        }
    }
}
