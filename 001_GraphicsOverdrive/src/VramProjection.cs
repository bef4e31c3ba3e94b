namespace GraphicsOverdrive
{
    using System;
    using GraphicsOverdrive.Native;
    using UnityEngine;
    using UnityEngine.PostProcessing;

    /// <summary>
    /// Detects hardware GPU VRAM specifications and estimates the dynamic resident VRAM footprint
    /// of all modded resources, post-processing buffers, shadow maps, and runtime assets.
    /// </summary>
    public static class VramTracker
    {
        private static float s_lastUpdateTime = -10f;
        private const float UpdateIntervalSeconds = 0.5f;
        private static VramProjection s_cachedProjection;

        // Hardware specifications
        public static string GpuName { get; private set; } = "Detecting GPU...";
        public static string GpuVendor { get; private set; } = "Unknown";
        public static string GraphicsApi { get; private set; } = "Unknown";
        public static string DriverVersion { get; private set; } = "Unknown";
        public static int TotalVramMB { get; private set; } = 4096; // Default safe baseline (4GB)
        public static int MaxTextureSize { get; private set; } = 8192;
        public static bool SupportsCompute { get; private set; } = true;
        public static float TotalVramGB => TotalVramMB / 1024.0f;

        static VramTracker()
        {
            // Runs on the first access to any VramTracker member, so the properties hold
            // Unity-reported values before anything reads them.
            DetectHardware();
        }

        /// <summary>
        /// Detects local GPU hardware specs from Unity graphics telemetry.
        /// </summary>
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

                // Unity can report 0 for the memory size; 4096 keeps the usage percentages and
                // ratios from dividing by zero.
                if (TotalVramMB <= 0)
                {
                    // Fallback to conservative 4GB estimate if Unity reports zero
                    TotalVramMB = 4096;
                }

                // Cleanup name strings
                if (!string.IsNullOrEmpty(GpuName))
                {
                    // Removes the trademark marks so the header stays short; a name without them
                    // is left unchanged.
                    GpuName = GpuName.Replace("(TM)", "").Replace("(R)", "").Trim();
                }
            }
            catch (Exception ex)
            {
                // Only the name and memory are reset; the other specs keep whatever had been
                // assigned before the throw.
                GpuName = "Generic GPU";
                TotalVramMB = 4096;
                Plugin.LogWarning($"[VramTracker] Error detecting hardware telemetry: {ex.Message}");
            }
        }

        /// <summary>
        /// Projection result structure containing both reported real-time VRAM and configuration-based projections.
        /// </summary>
        public struct VramProjection
        {
            // Reported Real-Time VRAM (Native Driver Allocation)
            public float DetectedGpuDriverMB;
            public float DetectedGpuDriverGB;
            public float DetectedGpuBudgetMB;
            // Memory allocated by the Unity runtime: not VRAM, but the RAM side
            // that the VRAM number alone never shows
            public float DetectedSystemRamMB;
            public float DetectedSystemRamGB;

            // VRAM Breakdown Categories (Megabytes)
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

            // Aggregates
            public float ProjectedTotalMB;
            public float ProjectedTotalGB;
            public float ProjectedHeadroomMB;
            public float ProjectedHeadroomGB;
            public float ProjectedUsagePercent;
            public float ActiveUsagePercent;
            public VramHealthStatus HealthStatus;
        }

        /// <summary>
        /// Health threshold statuses for VRAM utilization.
        /// </summary>
        public enum VramHealthStatus
        {
            /// <summary>
            /// Safe (under 65% utilization).
            /// </summary>
            Optimal,

            /// <summary>
            /// Busy (65% - 85% utilization).
            /// </summary>
            Moderate,

            /// <summary>
            /// Overloaded (85% - 95% utilization).
            /// </summary>
            Heavy,

            /// <summary>
            /// Over-allocated (over 95% utilization, risk of crashing/swapping).
            /// </summary>
            Critical
        }

        /// <summary>
        /// Calculates the VRAM projection based on current settings and graphics parameters.
        /// </summary>
        /// <param name="forceRefresh">If true, recalculates immediately, bypassing the 0.5s cache.</param>
        /// <returns>A VramProjection struct mapping memory metrics and configuration allocations.</returns>
        public static VramProjection GetProjection(bool forceRefresh = false)
        {
            float currentTime = Time.unscaledTime;
            // The cache applies only after a first real update: s_lastUpdateTime starts at -10 and
            // the "> 0" test also skips the cache while Time.unscaledTime is still 0, so calls at
            // startup always recompute.
            if (!forceRefresh && s_lastUpdateTime > 0 && currentTime - s_lastUpdateTime < UpdateIntervalSeconds)
            {
                return s_cachedProjection;
            }
            // Stamped before the work so a throw further down still counts as an update for the
            // next half second; the cached struct then stays the previous one.
            s_lastUpdateTime = currentTime;

            VramProjection p = new VramProjection();

            // 1. Graphics driver and runtime memory telemetry from the Unity profiler
            try
            {
                long driverBytes = UnityEngine.Profiling.Profiler.GetAllocatedMemoryForGraphicsDriver();
                // Bytes to MB: 2,147,483,648 bytes / 1,048,576 = 2048 MB. A zero or negative
                // report is treated as "no reading" and later switches the HUD to the
                // estimate-only line.
                p.DetectedGpuDriverMB = driverBytes > 0 ? driverBytes / (1024.0f * 1024.0f) : 0f;
                p.DetectedGpuDriverGB = p.DetectedGpuDriverMB / 1024.0f;

                // Telemetry readout only: what the Unity runtime holds in RAM
                long managedBytes = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
                p.DetectedSystemRamMB = managedBytes > 0 ? managedBytes / (1024.0f * 1024.0f) : 0f;
                p.DetectedSystemRamGB = p.DetectedSystemRamMB / 1024.0f;
            }
            catch
            {
                // Only the driver figures are reset here; the RAM fields keep whatever was written
                // before the throw, or stay 0.
                p.DetectedGpuDriverMB = 0f;
                p.DetectedGpuDriverGB = 0f;
            }

            // Native video memory telemetry, when available, replaces the driver figure
            if (NativeBridge.TryGetVideoMemory(out float dxgiUsedMB, out float dxgiBudgetMB))
            {
                // The native used and budget values replace the profiler figure, so every later
                // use of DetectedGpuDriverMB, including ActiveUsagePercent and the HUD, reflects
                // the native reading when it is available.
                p.DetectedGpuDriverMB = dxgiUsedMB;
                p.DetectedGpuDriverGB = dxgiUsedMB / 1024.0f;
                // The budget is non-zero only on this path, and the health rating reads it only
                // when it is above zero.
                p.DetectedGpuBudgetMB = dxgiBudgetMB;
            }

            // Baseline: texture memory currently resident (vanilla plus any texture packs)
            float baseTextureMB = 1250f;
            try
            {
                ulong currentTextureMemoryBytes = Texture.currentTextureMemory;
                if (currentTextureMemoryBytes > 0)
                {
                    // Kept only when Unity reports a non-zero figure; otherwise the 1250 MB guess
                    // stands.
                    baseTextureMB = currentTextureMemoryBytes / (1024.0f * 1024.0f);
                }
            }
            catch
            {
                // Fallback to default estimate
            }

            // Texture array memory: each texture pack reports its own array bytes
            TexturePacks.Refresh();
            // Refresh runs first so the array and mod-load figures below come from the same
            // snapshot.
            p.TextureArraysMB = TexturePacks.ArrayBytes / (1024.0f * 1024.0f);

            // Texture loads by other mods are reported as well: they share the same VRAM
            p.LoadedByModsMB = TexturePacks.LoadedByModsBytes / (1024.0f * 1024.0f);
            p.LoadedByModsCount = TexturePacks.LoadedByModsCount;

            // Mod-loaded textures are reported but not added here or to the total, so they never
            // move the health rating.
            p.TexturesAndAnisoMB = baseTextureMB + p.TextureArraysMB;

            // Resolution scaling
            int width = Screen.width > 0 ? Screen.width : 1920;
            int height = Screen.height > 0 ? Screen.height : 1080;
            // Render scale is a percentage: 150 gives 1.5, and a 1920x1080 screen then renders
            // 2880x1620, about 4.67 million pixels.
            float renderScale = GraphicsConfig.CustomRenderScalePercent != null ? GraphicsConfig.CustomRenderScalePercent.Value / 100.0f : 1.0f;
            float renderedW = width * renderScale;
            float renderedH = height * renderScale;
            float renderedPixels = renderedW * renderedH;

            // 2. Render Scale & G-Buffers
            float gBufferBytesPerPixel = 40.0f; // 16B deferred G-buffers + 24B post-processing FX buffers
            // At 1920x1080 and 100% scale: 2,073,600 px * 40 B = about 79.1 MB.
            float renderScaleAndGBuffersBytes = renderedPixels * gBufferBytesPerPixel;
            p.RenderScaleAndGBuffersMB = renderScaleAndGBuffersBytes / (1024.0f * 1024.0f);

            // 3. Shadows & Point Lights
            float baseShadowRes;
            ShadowResolution shadowRes = GraphicsConfig.ShadowMapResolution != null ? GraphicsConfig.ShadowMapResolution.Value : ShadowResolution.High;
            switch (shadowRes)
            {
                case ShadowResolution.VeryHigh: baseShadowRes = 4096.0f; break;
                case ShadowResolution.High: baseShadowRes = 2048.0f; break;
                case ShadowResolution.Medium: baseShadowRes = 1024.0f; break;
                default: baseShadowRes = 512.0f; break;
            }
            // Sun shadows: resolution * resolution * 4 bytes
            float shadowBytes = baseShadowRes * baseShadowRes * 4.0f;
            int pointLightShadowLimit = GraphicsConfig.PointLightShadowLimit != null ? GraphicsConfig.PointLightShadowLimit.Value : 16;
            // A negative limit means unlimited; projecting it as 16 lights keeps the estimate
            // finite (16 * 6.5 = 104 MB).
            if (pointLightShadowLimit < 0) pointLightShadowLimit = 16; // unlimited counts as 16 for VRAM projection

            // Each point shadow is a cube (6 faces) at 512x512px * 4 bytes/px = ~1.05 MB / face = ~6.5 MB / light
            float pointShadowBytes = pointLightShadowLimit * 6.5f * (1024.0f * 1024.0f);
            float shadowsAndLightsBytes = shadowBytes + pointShadowBytes;
            p.ShadowsAndLightsMB = shadowsAndLightsBytes / (1024.0f * 1024.0f);

            // 4. Post-Processing FX & Ray Tracing
            float postFxBytes = 25.0f * (1024.0f * 1024.0f); // 25 MB baseline FX buffers & LUTs
            if (GraphicsConfig.EnableScreenSpaceReflections != null && GraphicsConfig.EnableScreenSpaceReflections.Value)
            {
                float ssrTargetPixels = renderedPixels;
                if (GraphicsConfig.SSRQuality != null && GraphicsConfig.SSRQuality.Value != ScreenSpaceReflectionModel.SSRResolution.High)
                {
                    // Any SSR setting other than High projects a quarter-pixel buffer: 2,073,600
                    // px * 0.25 * 24 B = about 11.9 MB, against about 47.5 MB at High.
                    ssrTargetPixels *= 0.25f; // 0.25x downscale reflection buffers
                }
                float ssrBytes = ssrTargetPixels * 24.0f;
                postFxBytes += ssrBytes;
            }
            if (GraphicsConfig.AOFullResolution != null && GraphicsConfig.AOFullResolution.Value)
            {
                // 1920x1080 at full resolution: 2,073,600 * 12 B = about 23.7 MB; the
                // half-resolution branch gives about 5.9 MB.
                postFxBytes += (renderedPixels * 12.0f); // full-res R16 + R8 ping-pong double buffering
            }
            else
            {
                postFxBytes += (renderedPixels * 3.0f); // half-res temporary buffers
            }
            if (GraphicsConfig.SunShaftsIntensity != null && GraphicsConfig.SunShaftsIntensity.Value > 0)
            {
                postFxBytes += 16.0f * (1024.0f * 1024.0f); // sun radial mask / bloom downsampling buffers (~16 MB)
            }
            p.PostFxAndRayTracingMB = postFxBytes / (1024.0f * 1024.0f);

            // 5. Dynamic Water & Vertex FX (fixed baseline)
            float waterAndVfxMB = 25f + 28f;
            p.WaterAndVfxMB = waterAndVfxMB;

            // 6. Clutter & LOD Meshes (Scales simulated meshes metric radius)
            float clutterDist = GraphicsConfig.ClutterDistance != null ? GraphicsConfig.ClutterDistance.Value : 45f;
            float density = GraphicsConfig.ClutterDensityScale != null ? GraphicsConfig.ClutterDensityScale.Value : 1.5f;
            // Linear in both settings around the defaults 45 m and 1.5, which give 45 MB. Doubling
            // both gives 180 MB; the clamp keeps it within 25-400 MB.
            float clutterMeshMB = Mathf.Clamp((clutterDist / 45f) * (density / 1.5f) * 45f, 25f, 400f); // Clutter mesh VRAM (25-400 MB)
            float lodOffset = GraphicsConfig.LodBias != null ? GraphicsConfig.LodBias.Value : 2.0f;
            // A bias of 2 gives 65 MB and 4 gives 130 MB; a bias of 0 still counts the 30 MB
            // floor.
            float lodMeshMB = Mathf.Clamp((lodOffset / 2.0f) * 65f, 30f, 480f); // LOD mesh transition VRAM (30-480 MB)
            p.ClutterAndLodMeshesMB = clutterMeshMB + lodMeshMB;

            float streamBufferMB = GraphicsConfig.AsyncUploadBufferSizeMB != null ? GraphicsConfig.AsyncUploadBufferSizeMB.Value : 64f;
            // Reported on its own line and left out of ProjectedTotalMB.
            p.StreamingBufferMB = streamBufferMB;

            // Project Totals
            p.ProjectedTotalMB = p.TexturesAndAnisoMB + p.RenderScaleAndGBuffersMB + p.ShadowsAndLightsMB + p.PostFxAndRayTracingMB + p.WaterAndVfxMB + p.ClutterAndLodMeshesMB;
            p.ProjectedTotalGB = p.ProjectedTotalMB / 1024.0f;

            // Health Status & Headroom
            p.ProjectedHeadroomMB = Mathf.Max(0f, TotalVramMB - p.ProjectedTotalMB);
            p.ProjectedHeadroomGB = p.ProjectedHeadroomMB / 1024.0f;
            // Clamped to 100%, while the health rating below uses the unclamped ratio. TotalVramMB
            // is never 0 because detection replaces values of 0 or less with 4096.
            p.ProjectedUsagePercent = Mathf.Clamp01(p.ProjectedTotalMB / TotalVramMB) * 100f;
            p.ActiveUsagePercent = Mathf.Clamp01(p.DetectedGpuDriverMB / TotalVramMB) * 100f;

            // Usage ratio for health status. Using the worse of the estimate and
            // the driver signal when a driver budget is known
            float ratio = p.ProjectedTotalMB / TotalVramMB;
            if (p.DetectedGpuBudgetMB > 0f)
            {
                // Takes whichever is worse, the estimate or the driver's used/budget. For example,
                // 3000/8192 = 0.37 from the estimate against 5000/6000 = 0.83 from the driver
                // gives Moderate.
                ratio = Mathf.Max(ratio, p.DetectedGpuDriverMB / p.DetectedGpuBudgetMB);
            }
            // The lower bounds are inclusive: exactly 0.65 is Moderate and exactly 0.95 is
            // Critical.
            if (ratio < 0.65f)
            {
                p.HealthStatus = VramHealthStatus.Optimal;
            }
            else if (ratio < 0.85f)
            {
                p.HealthStatus = VramHealthStatus.Moderate;
            }
            else if (ratio < 0.95f)
            {
                p.HealthStatus = VramHealthStatus.Heavy;
            }
            else
            {
                p.HealthStatus = VramHealthStatus.Critical;
            }

            s_cachedProjection = p;
            return p;
        }

        /// <summary>
        /// Returns a formatted string for the HUD / Header metrics display line.
        /// </summary>
        public static string GetHudFormattedString()
        {
            var p = GetProjection();
            // The 0.5 s cache means the HUD and the header can read the same snapshot within a
            // frame.
            if (p.DetectedGpuDriverMB > 0)
            {
                return string.Format("VRAM: {0:F1}G / {1:F1}G ({2:F0}%) [est. {3:F1}G]", p.DetectedGpuDriverGB, TotalVramGB, p.ActiveUsagePercent, p.ProjectedTotalGB);
            }
            return string.Format("VRAM est.: {0:F1}G / {1:F1}G ({2:F0}%)", p.ProjectedTotalGB, TotalVramGB, p.ProjectedUsagePercent);
        }

        /// <summary>
        /// Returns a formatted GPU metrics string for the UI Header.
        /// </summary>
        public static string GetHeaderFormattedString()
        {
            var p = GetProjection();
            if (p.DetectedGpuDriverMB > 0)
            {
                return string.Format("{0} [{1}] — Active: {2:F1} GB | Est. peak: {3:F1} GB / {4:F1} GB ({5:F0}%)", GpuName, GraphicsApi, p.DetectedGpuDriverGB, p.ProjectedTotalGB, TotalVramGB, p.ProjectedUsagePercent);
            }
            return string.Format("{0} [{1}] — Estimated peak VRAM: {2:F1} GB / {3:F1} GB ({4:F0}%)", GpuName, GraphicsApi, p.ProjectedTotalGB, TotalVramGB, p.ProjectedUsagePercent);
        }

        /// <summary>
        /// Gets the matching Unity color for a given health status.
        /// </summary>
        public static Color GetStatusColor(VramHealthStatus status)
        {
            switch (status)
            {
                case VramHealthStatus.Optimal:
                    return new Color(0.32f, 0.88f, 0.55f); // Emerald / Green
                case VramHealthStatus.Moderate:
                    return new Color(0.96f, 0.80f, 0.30f); // Amber / Yellow
                case VramHealthStatus.Heavy:
                    return new Color(0.98f, 0.56f, 0.22f); // Orange
                case VramHealthStatus.Critical:
                // Any value outside the enum is also drawn as Critical red.
                default:
                    return new Color(0.95f, 0.30f, 0.30f); // Red
            }
        }

        /// <summary>
        /// Gets the matching hex string for a given health status.
        /// </summary>
        public static string GetStatusColorHex(VramHealthStatus status)
        {
            switch (status)
            {
                case VramHealthStatus.Optimal:
                    return "#52E08D"; // Green
                case VramHealthStatus.Moderate:
                    return "#F5D058"; // Yellow
                case VramHealthStatus.Heavy:
                    return "#FB923C"; // Orange
                case VramHealthStatus.Critical:
                // Kept in step with GetStatusColor by hand; the two tables are separate.
                default:
                    return "#F87171"; // Red
            }
        }
    }
}
