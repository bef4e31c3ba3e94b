/*
 * Reads the GPU's identity and total VRAM once from Unity's SystemInfo, then builds an estimate of
 * video memory by category from the screen size and the GraphicsConfig values, alongside live
 * readings from the Profiler, Texture.currentTextureMemory and a native query. GetProjection
 * caches its result for half a second unless forceRefresh is passed. The HUD and header string
 * methods call it, so they share that cache. The health status comes from the projected share of
 * total VRAM, or from the live used/budget ratio when that is higher. The colour helpers map each
 * status to a display colour.
 */
using System;
using UnityEngine;
using UnityEngine.Profiling;

namespace GraphicsOverdrive
{
    /// <summary>
    /// VRAM telemetry and footprint projection.
    /// Detects the active GPU, its total VRAM capacity, and projects
    /// VRAM usage from the current graphics configuration.
    /// </summary>
    public static class VramTracker
    {
        /// <summary>
        /// Bands for the ratio computed in GetProjection: below 0.65, below 0.85, below 0.95, and
        /// everything from 0.95 up, with no upper cap.
        /// </summary>
        public enum VramHealthStatus
        {
            Optimal,  // < 65% usage
            Moderate, // 65% - 85% usage
            Heavy,    // 85% - 95% usage
            Critical  // > 95% usage
        }

        /// <summary>
        /// One snapshot of measured and estimated memory, in MB unless a name says GB or Percent;
        /// GetProjection fills it and then reuses it while it is cached.
        /// </summary>
        public struct VramProjection
        {
            public float DetectedGpuDriverMB;
            public float DetectedGpuDriverGB;
            public float DetectedGpuBudgetMB;
            public float DetectedSystemRamMB;
            public float DetectedSystemRamGB;

            /// <summary>
            /// ProjectedTotalMB sums TexturesAndAniso, RenderScaleAndGBuffers, ShadowsAndLights,
            /// PostFxAndRayTracing, WaterAndVfx and ClutterAndLodMeshes.
            /// </summary>
            public float TexturesAndAnisoMB;
            public float TextureArraysMB;
            public float LoadedByModsMB;
            public int LoadedByModsCount;
            public float RenderScaleAndGBuffersMB;
            public float ShadowsAndLightsMB;
            public float PostFxAndRayTracingMB;
            public float WaterAndVfxMB;
            public float ClutterAndLodMeshesMB;
            public float StreamingBufferMB;

            public float ProjectedTotalMB;
            public float ProjectedTotalGB;
            public float ProjectedHeadroomMB;
            public float ProjectedHeadroomGB;
            /// <summary>
            /// Both percentages are clamped to 0–100, while the ratio that picks HealthStatus is
            /// not clamped.
            /// </summary>
            public float ProjectedUsagePercent;
            public float ActiveUsagePercent;

            public VramHealthStatus HealthStatus;
        }

        public static string GpuName { get; private set; } = "Detecting GPU...";
        public static string GpuVendor { get; private set; } = "Unknown";
        public static string GraphicsApi { get; private set; } = "Unknown";
        public static string DriverVersion { get; private set; } = "Unknown";

        /// <summary>
        /// Divisor for every percentage and ratio. DetectHardware falls back to 4096 when the
        /// reading is zero or less, or when detection throws, so the value stays positive.
        /// </summary>
        public static int TotalVramMB { get; private set; } = 4096;
        public static float TotalVramGB => TotalVramMB / 1024f;

        public static int MaxTextureSize { get; private set; } = 8192;
        public static bool SupportsCompute { get; private set; } = true;

        /// <summary>
        /// Detection runs once, before the first member of the class is used.
        /// </summary>
        static VramTracker()
        {
            DetectHardware();
        }

        // The projection is recomputed at most twice a second.
        private const float UpdateIntervalSeconds = 0.5f;
        /// <summary>
        /// Starts below zero, so the cache check in GetProjection fails and the first call always
        /// computes.
        /// </summary>
        private static float s_lastUpdateTime = -10f;
        private static VramProjection s_cachedProjection;

        /// <summary>Detect active display adapter topology and spec telemetry.</summary>
        public static void DetectHardware()
        {
            try
            {
                GpuName = SystemInfo.graphicsDeviceName;
                GpuVendor = SystemInfo.graphicsDeviceVendor;
                GraphicsApi = SystemInfo.graphicsDeviceType.ToString();
                DriverVersion = SystemInfo.graphicsDeviceVersion;

                TotalVramMB = SystemInfo.graphicsMemorySize;
                MaxTextureSize = SystemInfo.maxTextureSize;
                SupportsCompute = SystemInfo.supportsComputeShaders;

                // Fallback if driver reports 0 or undetectable VRAM
                if (TotalVramMB <= 0)
                {
                    TotalVramMB = 4096;
                }

                // Clean up string artifacts in GPU Name
                if (!string.IsNullOrEmpty(GpuName))
                {
                    GpuName = GpuName.Replace("(TM)", "").Replace("(R)", "").Trim();
                }
            }
            catch (Exception e)
            {
                // A failure keeps whatever identity strings were already set, replaces the name
                // and resets the capacity to the default.
                GpuName = "Generic GPU";
                TotalVramMB = 4096;
                Plugin.LogWarning($"[VramTracker] Error detecting hardware telemetry: {e.Message}");
            }
        }

        /// <summary>Project current VRAM footprint based on active visual settings.</summary>
        public static VramProjection GetProjection(bool forceRefresh = false)
        {
            float now = Time.unscaledTime;
            // A cached result is returned only when the last time is positive and under 0.5 s has
            // passed. Example: a projection computed at 10.0 s is reused at 10.3 s and recomputed
            // at 10.5 s.
            if (!forceRefresh && s_lastUpdateTime > 0f && (now - s_lastUpdateTime) < UpdateIntervalSeconds)
            {
                return s_cachedProjection;
            }
            s_lastUpdateTime = now;

            // Every field starts at zero, so an absent or failed reading below shows as 0.
            var proj = new VramProjection();

            // 0. Detected live driver video memory
            try
            {
                long gpuMemoryBytes = Profiler.GetAllocatedMemoryForGraphicsDriver();
                if (gpuMemoryBytes > 0)
                {
                    // Bytes become MB by dividing by 1,048,576 (1024²); the same conversion is
                    // used throughout.
                    proj.DetectedGpuDriverMB = gpuMemoryBytes / 1048576.0f;
                    proj.DetectedGpuDriverGB = proj.DetectedGpuDriverMB / 1024.0f;
                }
                else
                {
                    proj.DetectedGpuDriverMB = 0f;
                    proj.DetectedGpuDriverGB = 0f;
                }

                long systemRamBytes = Profiler.GetTotalAllocatedMemoryLong();
                if (systemRamBytes > 0)
                {
                    proj.DetectedSystemRamMB = systemRamBytes / 1048576.0f;
                    proj.DetectedSystemRamGB = proj.DetectedSystemRamMB / 1024.0f;
                }
                else
                {
                    proj.DetectedSystemRamMB = 0f;
                    proj.DetectedSystemRamGB = 0f;
                }
            }
            catch
            {
                proj.DetectedGpuDriverMB = 0f;
                proj.DetectedGpuDriverGB = 0f;
            }

            // Native video memory query, when available
            if (Native.NativeBridge.TryGetVideoMemory(out float vramUsedMB, out float vramBudgetMB))
            {
                // A successful native query overrides the Profiler figure. It is the only place
                // the budget is set, so the budget stays 0 otherwise.
                proj.DetectedGpuDriverMB = vramUsedMB;
                proj.DetectedGpuDriverGB = vramUsedMB / 1024f;
                proj.DetectedGpuBudgetMB = vramBudgetMB;
            }

            // Resident texture memory; when Unity reports none, a 1250 MB
            // estimate stands in.
            float measuredTexturesMB = 1250f;
            try
            {
                ulong textureMemoryBytes = Texture.currentTextureMemory;
                if (textureMemoryBytes > 0)
                {
                    measuredTexturesMB = textureMemoryBytes / 1048576.0f;
                }
            }
            catch { /* keep the estimate */ }

            // Texture-pack arrays are added to the resident texture figure.
            TexturePacks.Refresh();
            // TexturePacks.Refresh runs just before these reads, so the byte counts are current
            // for this projection.
            proj.TextureArraysMB = TexturePacks.ArrayBytes / 1048576.0f;
            proj.LoadedByModsMB = TexturePacks.LoadedByModsBytes / 1048576.0f;
            proj.LoadedByModsCount = TexturePacks.LoadedByModsCount;

            proj.TexturesAndAnisoMB = measuredTexturesMB + proj.TextureArraysMB;

            // 2. Render Scale & Screen Buffers
            int screenWidth = Screen.width > 0 ? Screen.width : 1920;
            int screenHeight = Screen.height > 0 ? Screen.height : 1080;

            // The percent setting becomes a factor: 75 gives 0.75. With no setting, the native
            // resolution is used.
            float renderScale = GraphicsConfig.CustomRenderScalePercent != null ? GraphicsConfig.CustomRenderScalePercent.Value / 100.0f : 1.0f;

            // Both axes are scaled, so memory grows with the square of the factor: 1920×1080 at
            // 0.75 gives 1440×810 = 1,166,400 pixels.
            float activeWidth = screenWidth * renderScale;
            float activeHeight = screenHeight * renderScale;
            float pixels = activeWidth * activeHeight;

            // ~40 bytes per pixel for screen-sized render targets
            float renderMem = pixels * 40.0f;
            // At 1920×1080 and scale 1.0: 2,073,600 pixels × 40 = 82,944,000 bytes, about 79.1 MB.
            proj.RenderScaleAndGBuffersMB = renderMem / 1048576.0f;

            // 3. Shadow Maps & Point Light Shadows
            ShadowResolution shadowRes = GraphicsConfig.ShadowMapResolution != null ? GraphicsConfig.ShadowMapResolution.Value : ShadowResolution.High;
            float shadowMapSize;
            // Any other enum value, Low included, gets 512.
            switch (shadowRes)
            {
                case ShadowResolution.VeryHigh: shadowMapSize = 4096.0f; break;
                case ShadowResolution.High: shadowMapSize = 2048.0f; break;
                case ShadowResolution.Medium: shadowMapSize = 1024.0f; break;
                default: shadowMapSize = 512.0f; break;
            }
            // For High: 2048² × 4 = 16,777,216 bytes = 16 MB before point lights are added.
            float shadowMem = shadowMapSize * shadowMapSize * 4.0f; // 4 bytes per texel

            int plLimit = GraphicsConfig.PointLightShadowLimit != null ? GraphicsConfig.PointLightShadowLimit.Value : 16;
            if (plLimit < 0) plLimit = 16; // unlimited resolves to standard 16
            // The default of 16 lights adds 104 MB, so High totals 120 MB.
            shadowMem += plLimit * 6.5f * 1048576.0f; // ~6.5 MB per shadowmapped point light

            proj.ShadowsAndLightsMB = shadowMem / 1048576.0f;

            // 4. Screen-Space Reflections & Post-Processing
            float postFxMem = 25.0f * 1048576.0f; // base post-processing buffers (~25MB)
            if (GraphicsConfig.EnableScreenSpaceReflections != null && GraphicsConfig.EnableScreenSpaceReflections.Value)
            {
                float ssrPixels = pixels;
                if (GraphicsConfig.SSRQuality != null && GraphicsConfig.SSRQuality.Value != UnityEngine.PostProcessing.ScreenSpaceReflectionModel.SSRResolution.High)
                {
                    // A quarter of the pixels. At 1080p, full-resolution SSR is 2,073,600 × 24 ≈
                    // 47.5 MB, and reduced it is ≈ 11.9 MB.
                    ssrPixels *= 0.25f; // Half/Low resolution
                }
                float ssrMem = ssrPixels * 24.0f;
                postFxMem += ssrMem;
            }

            // AO
            if (GraphicsConfig.AOFullResolution != null && GraphicsConfig.AOFullResolution.Value)
            {
                // At 1080p this is about 23.7 MB at full resolution, against 5.9 MB at half
                // resolution.
                postFxMem += pixels * 12.0f; // full-res AO
            }
            else
            {
                postFxMem += pixels * 3.0f; // half-res AO
            }

            // A flat 16 MB is added whenever sun shafts have any positive intensity.
            if (GraphicsConfig.SunShaftsIntensity != null && GraphicsConfig.SunShaftsIntensity.Value > 0)
            {
                postFxMem += 16.0f * 1048576.0f;
            }

            proj.PostFxAndRayTracingMB = postFxMem / 1048576.0f;

            // 5. Water & VFX
            float waterMem = 53.0f * 1048576.0f;
            // A fixed 53 MB, whatever the settings are.
            proj.WaterAndVfxMB = waterMem / 1048576.0f;

            // 6. World Density Clutter & LOD Mesh Buffers
            float clutterDist = GraphicsConfig.ClutterDistance != null ? GraphicsConfig.ClutterDistance.Value : 45f;
            float densityScale = GraphicsConfig.ClutterDensityScale != null ? GraphicsConfig.ClutterDensityScale.Value : 1.5f;

            // Linear in both values relative to 45 and 1.5: distance 90 at density 1.5 gives 2 × 1
            // × 45 = 90 MB. The result is held to 25–400 MB.
            float grassMem = Mathf.Clamp((clutterDist / 45f) * (densityScale / 1.5f) * 45.0f, 25f, 400f); // density model
            // An LOD bias of 2 gives 65 MB and 4 gives 130 MB. A bias of 0.5 gives 16.25, which is
            // raised to the 30 MB floor; the ceiling is 480 MB.
            float lodMem = Mathf.Clamp((GraphicsConfig.LodBias != null ? GraphicsConfig.LodBias.Value : 2f) / 2f * 65f, 30f, 480f);

            proj.ClutterAndLodMeshesMB = grassMem + lodMem;

            // Async streaming buffer
            proj.StreamingBufferMB = GraphicsConfig.AsyncUploadBufferSizeMB != null ? GraphicsConfig.AsyncUploadBufferSizeMB.Value : 64f;

            // Summing total
            proj.ProjectedTotalMB = proj.TexturesAndAnisoMB +
                                    proj.RenderScaleAndGBuffersMB +
                                    proj.ShadowsAndLightsMB +
                                    proj.PostFxAndRayTracingMB +
                                    proj.WaterAndVfxMB +
                                    proj.ClutterAndLodMeshesMB;

            proj.ProjectedTotalGB = proj.ProjectedTotalMB / 1024f;
            // Headroom never goes negative; a projection over capacity reports 0.
            proj.ProjectedHeadroomMB = Mathf.Max(0f, TotalVramMB - proj.ProjectedTotalMB);
            proj.ProjectedHeadroomGB = proj.ProjectedHeadroomMB / 1024f;

            // Example: 10,000 MB projected on 8192 MB is clamped to 100%.
            proj.ProjectedUsagePercent = Mathf.Clamp01(proj.ProjectedTotalMB / TotalVramMB) * 100f;
            proj.ActiveUsagePercent = Mathf.Clamp01(proj.DetectedGpuDriverMB / TotalVramMB) * 100f;

            // Determine Status (from projected peak or detected usage against the budget)
            float footprintRatio = proj.ProjectedTotalMB / TotalVramMB;

            // If a budget is known, take the higher of projection and detected usage
            if (proj.DetectedGpuBudgetMB > 0)
            {
                // Applies only when the native query supplied a budget, and the worse of the two
                // ratios wins. Example: a projection of 6000 of 8192 is 0.73 (Moderate), but 6800
                // used of a 7000 budget is 0.97, so the status is Critical.
                footprintRatio = Mathf.Max(footprintRatio, (proj.DetectedGpuDriverMB / proj.DetectedGpuBudgetMB));
            }

            // Each threshold is an exclusive upper bound: exactly 0.65 is Moderate, and exactly
            // 0.95 is Critical.
            if (footprintRatio < 0.65f)
            {
                proj.HealthStatus = VramHealthStatus.Optimal;
            }
            else if (footprintRatio < 0.85f)
            {
                proj.HealthStatus = VramHealthStatus.Moderate;
            }
            else if (footprintRatio < 0.95f)
            {
                proj.HealthStatus = VramHealthStatus.Heavy;
            }
            else
            {
                proj.HealthStatus = VramHealthStatus.Critical;
            }

            // Stored even on a forced refresh, so later unforced calls reuse it for 0.5 s.
            s_cachedProjection = proj;
            return proj;
        }

        /// <summary>HUD string for VRAM usage.</summary>
        public static string GetHudFormattedString()
        {
            var proj = GetProjection();
            // With a live driver reading, the measured form is shown with the estimate in
            // brackets; without one, only the estimate and its projected percentage are shown.
            if (proj.DetectedGpuDriverMB > 0)
            {
                return $"VRAM: {proj.DetectedGpuDriverGB:F1}G / {TotalVramGB:F1}G ({proj.ActiveUsagePercent:F0}%) [est. {proj.ProjectedTotalGB:F1}G]";
            }
            return $"VRAM est.: {proj.ProjectedTotalGB:F1}G / {TotalVramGB:F1}G ({proj.ProjectedUsagePercent:F0}%)";
        }

        public static string GetHeaderFormattedString()
        {
            // Uses the same cache and branching as the HUD string, with the GPU name and graphics
            // API in front.
            var proj = GetProjection();
            if (proj.DetectedGpuDriverMB > 0)
            {
                return $"{GpuName} [{GraphicsApi}] — Active: {proj.DetectedGpuDriverGB:F1} GB | Est. peak: {proj.ProjectedTotalGB:F1} GB / {TotalVramGB:F1} GB ({proj.ProjectedUsagePercent:F0}%)";
            }
            return $"{GpuName} [{GraphicsApi}] — Estimated peak VRAM: {proj.ProjectedTotalGB:F1} GB / {TotalVramGB:F1} GB ({proj.ProjectedUsagePercent:F0}%)";
        }

        // Color helper
        public static Color GetStatusColor(VramHealthStatus status)
        {
            // Unlisted enum values fall through to the Critical colour; GetStatusColorHex follows
            // the same mapping.
            switch (status)
            {
                case VramHealthStatus.Optimal:
                    return new Color(0.32f, 0.88f, 0.55f); // Mint/Vibrant emerald
                case VramHealthStatus.Moderate:
                    return new Color(0.96f, 0.80f, 0.30f); // Amber/Golden
                case VramHealthStatus.Heavy:
                    return new Color(0.98f, 0.56f, 0.22f); // Orange
                case VramHealthStatus.Critical:
                default:
                    return new Color(0.95f, 0.30f, 0.30f); // Red/Crimson
            }
        }

        public static string GetStatusColorHex(VramHealthStatus status)
        {
            switch (status)
            {
                case VramHealthStatus.Optimal:
                    return "#52E08D";
                case VramHealthStatus.Moderate:
                    return "#F5D058";
                case VramHealthStatus.Heavy:
                    return "#FB923C";
                case VramHealthStatus.Critical:
                default:
                    return "#F87171";
            }
        }
    }
}
