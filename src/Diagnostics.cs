/*
 * Logs the saved colour key, the Material window's visible swatches, and each renderer's material,
 * colour-map channels and colour slots. Dump strings these together for one piece of furniture,
 * taking the preset's variation channels from Recolour and the renderers from FurnitureTarget.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HangThatBasket
{
    // The [Diag] lines that verbose logging writes when a recolour or the shop's window loads.
    internal static class Diagnostics
    {
        internal static void Key(string label, Toolbox.MaterialKey key)
        {
            // A null key logs "none" and returns before any colour field is read.
            if (key == null) { Plugin.Logger.LogInfo($"[Diag] {label}: none"); return; }
            Plugin.Logger.LogInfo($"[Diag] {label}: main={key.mainColour} 1={key.colour1} 2={key.colour2} " +
                                  $"3={key.colour3} dirt={key.grubiness} material={Plugin.CleanName(key.baseMaterial)}");
        }

        // Which of the window's four swatches are shown, with the colours it holds for them.
        internal static string Swatches(MaterialKeyController kc)
        {
            // kc.matKey may be null. In that case, ?. leaves each shown swatch's colour blank
            // after its label.
            Toolbox.MaterialKey k = kc.matKey;
            var shown = new List<string>();
            if (Shown(kc.mainColourButton)) shown.Add($"main {k?.mainColour}");
            if (Shown(kc.colour1Button)) shown.Add($"1 {k?.colour1}");
            if (Shown(kc.colour2Button)) shown.Add($"2 {k?.colour2}");
            if (Shown(kc.colour3Button)) shown.Add($"3 {k?.colour3}");
            return shown.Count == 0 ? "no swatches" : string.Join(", ", shown);
        }

        /// <summary>
        /// A null button counts as hidden. activeSelf ignores whether a parent object is inactive.
        /// </summary>
        private static bool Shown(ButtonController b) => b != null && b.gameObject.activeSelf;

        internal static void Renderer(MeshRenderer r)
        {
            Material m = r.sharedMaterial;
            if (m == null) { Plugin.Logger.LogInfo($"[Diag] renderer {r.name}: no material"); return; }
            // A null result from Mask.Channels is logged as "none". Otherwise, entries 0 to 2 are
            // printed as swatches 1 to 3.
            bool[] used = Mask.Channels(m);
            string map = used == null ? "none" : $"1={used[0]} 2={used[1]} 3={used[2]}";
            var colours = new List<string>();
            // Only slots the material has are listed, so a missing slot is left out rather than
            // logged with a default colour.
            foreach (string prop in new[] { "_BaseColor", "_Color1", "_Color2", "_Color3" })
                if (m.HasProperty(prop)) colours.Add($"{prop}={m.GetColor(prop)}");
            Plugin.Logger.LogInfo($"[Diag] renderer {r.name}: material {m.name}, colour map {map}, {string.Join(" ", colours)}");
        }

        // The furniture's dump, the twin of ItemTarget.Dump; a failure is only logged.
        internal static void Dump(FurnitureLocation loc, MaterialKeyController kc)
        {
            try
            {
                var target = new FurnitureTarget(loc);
                FurniturePreset p = loc.furniture;
                Plugin.Logger.LogInfo($"[Diag] ==== furniture {target.Name} ====");
                // Without a preset, the share and variation line is skipped, but the key, the
                // window and the renderers are still logged.
                if (p != null)
                {
                    bool[] v = Recolour.VariationChannels(p);
                    string variations = v == null ? "none" : $"1={v[0]} 2={v[1]} 3={v[2]}";
                    Plugin.Logger.LogInfo($"[Diag] share={p.shareColours} inheritFromDecor={p.inheritColouringFromDecor} variations: {variations}");
                }
                Key("saved colours", loc.matKey);
                Plugin.Logger.LogInfo($"[Diag] window: {Swatches(kc)}");
                foreach (var r in target.Renderers())
                    Renderer(r);
            }
            catch (System.Exception ex) { Plugin.Logger.LogWarning($"[Diag] dump failed: {ex.Message}"); }
        }
    }
}
