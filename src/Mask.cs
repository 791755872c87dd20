using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace HangThatBasket
{
    // Which colour slots an object's renderers actually use, read off their
    // red/green/blue colour maps. Black in a channel means that slot isn't
    // used, so colours chosen for it stay out of the varieties.
    internal static class Mask
    {
        /// <summary>
        /// A slot counts as used if any renderer's map uses it. Null when no renderer has a
        /// readable colour map, so callers can tell unknown from unused. Quiet suppresses the log.
        /// </summary>
        internal static bool[] Usage(IEnumerable<MeshRenderer> renderers, bool quiet = false)
        {
            bool[] result = null;
            foreach (var r in renderers)
            {
                var u = Channels(r == null ? null : r.sharedMaterial);
                if (u == null) continue;
                if (result == null) result = new bool[3];
                for (int i = 0; i < 3; i++) result[i] |= u[i];
            }
            if (result != null && !quiet) Plugin.Debug($"[Recolour] colour map: 1={result[0]} 2={result[1]} 3={result[2]}");
            return result;
        }

        // Which slots that colouring applies. Used where a component only ever
        // paints the slots it was told about, so only those are touched.
        internal static bool[] Restrict(bool[] used, bool[] allowed)
        {
            // Changes used in place and returns the same array; if either is null, used comes back
            // untouched.
            if (used == null || allowed == null) return used;
            for (int i = 0; i < 3; i++) used[i] &= allowed[i];
            return used;
        }

        internal static bool[] Channels(Material m)
        {
            if (m == null || !m.HasProperty("_ColourMap")) return null;
            var tex = m.GetTexture("_ColourMap");
            if (tex == null) return null;
            var ptr = tex.Pointer;
            // Cached by native texture pointer, so a map shared by many materials is read once.
            // Failed reads return null and aren't cached, so they are retried.
            if (cache.TryGetValue(ptr, out var cached)) return cached;
            var result = Read(tex);
            if (result != null) cache[ptr] = result;
            return result;
        }

        // Downscale before reading so a 4k map doesn't stall. On the GPU, no
        // CPU-side texture decompression involved.
        private static bool[] Read(Texture tex)
        {
            // Each side clamped to 16–256: a 4096×2048 map is read at 256×256, an 8×8 one at
            // 16×16.
            int w = Mathf.Clamp(tex.width, 16, 256), h = Mathf.Clamp(tex.height, 16, 256);
            // Linear here and in the Texture2D, so map values are compared without sRGB
            // conversion.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var prev = RenderTexture.active;
            Texture2D read = null;
            try
            {
                Graphics.Blit(tex, rt);
                // ReadPixels copies from the active render texture, so this must come first; the
                // finally restores the previous one and frees the textures even on failure.
                RenderTexture.active = rt;
                read = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
                read.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                read.Apply();
                var pixels = read.GetPixels();
                var used = new bool[3];
                // A set channel lands well above 0.25, black and unused around 0.
                foreach (var c in pixels)
                {
                    // A single pixel over the threshold marks the slot used.
                    if (c.r > 0.25f) used[0] = true;
                    if (c.g > 0.25f) used[1] = true;
                    if (c.b > 0.25f) used[2] = true;
                }
                return used;
            }
            catch (System.Exception e)
            {
                Plugin.Debug("[Recolour] couldn't read colour map " + tex.name + ": " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                if (read != null) Object.Destroy(read);
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // Try to give empty-but-required slots a colour from the renderers
        // themselves. Copies the slot's _Color property off the first renderer
        // whose colour map uses that slot. Returns whether anything got a colour.
        internal static bool FillEmpty(Toolbox.MaterialKey key, bool[] used, IEnumerable<MeshRenderer> renderers)
        {
            bool changed = false;
            for (int i = 0; i < 3; i++)
            {
                if (!used[i]) continue;
                if (Get(key, i).a > 0) continue;
                string prop = "_Color" + (i + 1);
                foreach (var r in renderers)
                {
                    var m = r == null ? null : r.sharedMaterial;
                    var u = Channels(m);
                    if (u == null || !u[i]) continue;
                    if (!m.HasProperty(prop)) continue;
                    var c = m.GetColor(prop);
                    // Alpha forced to 1 so the slot now counts as set wherever alpha above zero is
                    // tested.
                    c.a = 1f;
                    Set(key, i, c);
                    changed = true;
                    // The first renderer in order whose map uses the slot wins.
                    break;
                }
            }
            return changed;
        }

        private static readonly Dictionary<System.IntPtr, bool[]> cache = new Dictionary<System.IntPtr, bool[]>();

        private static Color Get(Toolbox.MaterialKey k, int i) => i == 0 ? k.colour1 : i == 1 ? k.colour2 : k.colour3;

        private static void Set(Toolbox.MaterialKey k, int i, Color c)
        {
            // Any index other than 0 or 1 writes colour3.
            if (i == 0) k.colour1 = c; else if (i == 1) k.colour2 = c; else k.colour3 = c;
        }
    }
}
