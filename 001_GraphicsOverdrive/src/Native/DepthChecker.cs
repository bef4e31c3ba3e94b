using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
    /// <summary>
    /// Checks a copy of the scene depth now and then: it is read back from the GPU, and the
    /// summary says whether it holds a scene at all and whether the depth under the player
    /// matches the player's distance from the camera (upright or upside down). The verdict is
    /// logged under the tag whenever it changes.
    /// </summary>
    internal sealed class DepthChecker
    {
        private const float IntervalSeconds = 2f;
        // Half the side of the square of texels searched around the player's pixel.
        private const int Reach = 2;

        private readonly string m_tag;
        private float m_next;
        private bool m_pending;
        private int m_generation;
        private string m_verdict = "";

        /// <summary>Skips the player comparison (no player, for example in tests).</summary>
        public bool IgnorePlayer;

        /// <summary>Empty until the first read-back has been judged.</summary>
        public string Summary { get; private set; } = "";

        public DepthChecker(string tag)
        {
            m_tag = tag;
        }

        public void Reset()
        {
            Summary = "";
            m_verdict = "";
            m_next = 0f;
            m_pending = false;
            // A read-back still on its way belongs to the old session and is dropped.
            m_generation++;
        }

        /// <summary>
        /// Adds a read-back of the depth copy to the command buffer, at most every two seconds
        /// and one at a time. Call after the copy has been recorded.
        /// </summary>
        public void Sample(CommandBuffer cb, RenderTexture depth, Camera cam)
        {
            if (cb == null || depth == null || cam == null || m_pending) return;
            if (Time.unscaledTime < m_next || !SystemInfo.supportsAsyncGPUReadback) return;
            m_next = Time.unscaledTime + IntervalSeconds;

            // Where the player stands in this frame's view, and how far in front of the camera.
            bool player = false;
            Vector3 view = Vector3.zero;
            if (!IgnorePlayer && Player.m_localPlayer != null)
            {
                view = cam.WorldToViewportPoint(Player.m_localPlayer.transform.position + Vector3.up);
                player = view.z > cam.nearClipPlane && view.x > 0f && view.x < 1f && view.y > 0f && view.y < 1f;
            }
            float near = cam.nearClipPlane, far = cam.farClipPlane;
            bool reversed = SystemInfo.usesReversedZBuffer;
            int w = depth.width, h = depth.height, generation = m_generation;
            m_pending = true;
            cb.RequestAsyncReadback(depth, request =>
            {
                if (generation != m_generation) return;
                m_pending = false;
                if (request.hasError) { Judge("depth check: the read-back failed"); return; }
                var data = request.GetData<float>();
                if (data.Length < w * h) { Judge("depth check: the read-back was short"); return; }
                Judge(Verdict(data.ToArray(), w, h, near, far, reversed, player, view, out string numbers), numbers);
            });
        }

        private static string Verdict(float[] d, int w, int h, float near, float far, bool reversed,
            bool player, Vector3 view, out string numbers)
        {
            numbers = "";
            float farValue = reversed ? 0f : 1f;
            float first = d[0];
            bool uniform = true;
            int covered = 0;
            for (int i = 0; i < w * h; i++)
            {
                if (d[i] != first) uniform = false;
                if (Math.Abs(d[i] - farValue) > 1e-6f) covered++;
            }
            // One value everywhere: nothing of the scene reached the copy.
            if (uniform) return "depth check: the copy holds no scene (one value everywhere)";
            numbers = $" ({100f * covered / (w * h):0}% of the view has geometry)";
            if (!player) return "depth check: scene depth present";

            int x = Mathf.Clamp((int)(view.x * w), 0, w - 1);
            int y = Mathf.Clamp((int)(view.y * h), 0, h - 1);
            float upright = Nearest(d, w, h, x, y, near, far, reversed);
            float flipped = Nearest(d, w, h, x, h - 1 - y, near, far, reversed);
            float expected = view.z;
            // The player is a body, not a point: a quarter of its distance, at least a metre.
            float tolerance = Mathf.Max(1f, expected * 0.25f);
            numbers += $" (player at {expected:0.0} m reads {upright:0.0} m, {flipped:0.0} m mirrored)";
            if (Mathf.Abs(upright - expected) <= tolerance) return "depth check: ok";
            if (Mathf.Abs(flipped - expected) <= tolerance) return "depth check: the copy is upside down";
            return "depth check: the depth under the player does not match its distance";
        }

        // The nearest eye distance in the square around (x, y).
        private static float Nearest(float[] d, int w, int h, int x, int y, float near, float far, bool reversed)
        {
            float best = float.MaxValue;
            for (int j = Math.Max(0, y - Reach); j <= Math.Min(h - 1, y + Reach); j++)
                for (int i = Math.Max(0, x - Reach); i <= Math.Min(w - 1, x + Reach); i++)
                    best = Mathf.Min(best, EyeDepth(d[j * w + i], near, far, reversed));
            return best;
        }

        // Device depth (0..1, reversed or not) to the distance in front of the camera.
        private static float EyeDepth(float raw, float near, float far, bool reversed)
        {
            float d = reversed ? 1f - raw : raw;
            return near * far / (far - d * (far - near));
        }

        private void Judge(string verdict, string numbers = "")
        {
            Summary = verdict + numbers;
            if (verdict == m_verdict) return;
            m_verdict = verdict;
            Plugin.LogInfo(m_tag + " " + Summary);
        }
    }
}
