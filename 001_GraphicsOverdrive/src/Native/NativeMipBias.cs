using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive.Native
{
    // Shifts texture mip bias while an upscaled frame renders below the output
    // resolution, so texture mip selection matches native rendering. Every
    // adopted texture keeps its original bias, which is restored when the
    // shift goes off.
    //
    // Textures are found by a full scan shortly after switching on, a slow
    // periodic rescan, a check against Unity's texture count, and
    // OnTextureLoaded for streamed loads. Scans are spread over frames.
    //
    // A mod-loaded texture whose bias already equals the shift is adopted
    // with an original of zero, so it does not take the shift twice.
    public static class NativeMipBias
    {
        // Original bias per adopted texture.
        private static readonly Dictionary<Texture, float> s_original = new Dictionary<Texture, float>();
        /// <summary>
        /// NaN means no shift is on; since NaN never compares equal, the first active Tick always
        /// applies.
        /// </summary>
        private static float s_applied = float.NaN;

        private const float RescanSeconds = 20f;
        // Upper bound per frame for adoption work: the full pass is spread
        // instead of landing in one frame.
        private const int TexturesPerFrame = 1500;
        /// <summary>
        /// Starts negative so the count check is not held back at startup.
        /// </summary>
        private static float s_lastScanAt = -100f;

        private static Texture[] s_scan;
        private static int s_scanIndex;
        private static float s_nextScan;
        // New textures are looked for by the cheap count query.
        private static ulong s_textureCount;
        private static float s_nextCountCheck;
        private const float CountRescanSeconds = 5f;

        public static void Tick(bool active, float bias)
        {
            // A bias within 0.001 of zero counts as off and restores every original.
            if (!active || Mathf.Abs(bias) < 0.001f)
            {
                if (s_original.Count > 0) RestoreAll();
                s_applied = float.NaN;
                return;
            }

            // Compared approximately, so float noise in the incoming bias does not trigger a
            // reapplication and rescan on every frame.
            if (!Mathf.Approximately(bias, s_applied))
            {
                // Re-apply from the originals so the old shift is not kept.
                s_applied = bias;
                foreach (var kv in s_original)
                    if (kv.Key != null) kv.Key.mipMapBias = kv.Value + bias;
                s_scan = null;              // a full rescan applies the new bias;
                s_nextScan = 0f;            // the periodic pass restarts immediately
            }

            if (s_scan == null)
            {
                float now = Time.unscaledTime;
                bool due = now >= s_nextScan;
                // The count query every two seconds, once the last full pass
                // is at least CountRescanSeconds old.
                if (!due && now >= s_nextCountCheck && now - s_lastScanAt >= CountRescanSeconds)
                {
                    s_nextCountCheck = now + 2f;
                    ulong count = Texture.nonStreamingTextureCount;
                    if (count != s_textureCount)
                    {
                        s_textureCount = count;
                        due = true;
                    }
                }
                if (due)
                {
                    s_nextScan = now + RescanSeconds;
                    s_lastScanAt = now;
                    // The count is re-read so a scan it triggered is not triggered again by the
                    // same change.
                    s_textureCount = Texture.nonStreamingTextureCount;
                    // Resources, not FindObjectsOfType: textures that are not
                    // attached to anything in the scene are found too.
                    s_scan = Resources.FindObjectsOfTypeAll<Texture>();
                    s_scanIndex = 0;
                    // Destroyed entries are dropped here so the originals map does not keep
                    // growing across scene loads.
                    PruneDestroyed();
                }
            }

            if (s_scan == null) return;

            // Spread over frames: the array is a snapshot, so destroyed
            // entries are skipped.
            int end = Mathf.Min(s_scan.Length, s_scanIndex + TexturesPerFrame);
            while (s_scanIndex < end)
            {
                Texture t = s_scan[s_scanIndex];
                // Only 2D textures and 2D arrays with more than one mip take part; a texture that
                // is already adopted is never shifted twice.
                if (t != null && (t is Texture2D || t is Texture2DArray)
                              && t.mipmapCount > 1 && !s_original.ContainsKey(t))
                    Adopt(t, bias, TexturePacks.IsLoadedByMod(t));
                s_scanIndex++;
            }
            if (s_scanIndex >= s_scan.Length) s_scan = null;
        }

        // See the header for why a mod-loaded texture is adopted at zero.
        private static void Adopt(Texture t, float bias, bool loadedByMod)
        {
            float orig = t.mipMapBias;
            // The match allows 0.0001 of slack. With a shift of -1, a mod texture already at -1 is
            // stored as 0 and stays at -1, not -2.
            float add = loadedByMod && Mathf.Abs(orig - bias) < 0.0001f ? 0f : orig;
            s_original[t] = add;
            t.mipMapBias = add + bias;
        }

        // Adopts a freshly loaded texture while the shift is on, so it does
        // not wait for the next scan.
        internal static void OnTextureLoaded(Texture2D t)
        {
            // Does nothing while the shift is off.
            if (float.IsNaN(s_applied) || Mathf.Abs(s_applied) < 0.001f
                || t == null || t.mipmapCount <= 1 || s_original.ContainsKey(t)) return;
            Adopt(t, s_applied, loadedByMod: true);
        }

        public static void RestoreAll()
        {
            foreach (var kv in s_original)
                if (kv.Key != null) kv.Key.mipMapBias = kv.Value;
            s_original.Clear();
            s_scan = null;
            // Clearing the applied bias makes the next active Tick reapply and rescan.
            s_applied = float.NaN;
        }

        private static void PruneDestroyed()
        {
            var dead = new List<Texture>();
            foreach (var t in s_original.Keys)
                if (t == null) dead.Add(t);
            foreach (var t in dead) s_original.Remove(t);
        }
    }
}
