using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
    // Ray-traced shadows and lighting through the native router, chosen by the ray tracing
    // settings. Command buffers on the game camera and on the sun feed the router and apply
    // its results; when tracing stops, the game's own shadows and lighting stay.
    public static partial class RtShadows
    {
        /// <summary>
        /// When set, FindCamera and FindLight return these in place of the game's camera and sun.
        /// </summary>
        internal static UnityEngine.Camera TestCamera;
        internal static UnityEngine.Light TestLight;
        /// <summary>
        /// Skips the device-reason and local-player checks in Wanted, makes the depth checker
        /// ignore the player, and makes WaterLevel and the wind read the test values below.
        /// </summary>
        internal static bool TestMode;
        /// <summary>
        /// NaN means no water level, so RecordFrame leaves water reflections off.
        /// </summary>
        internal static float TestWaterLevel = float.NaN;
        internal static Vector4 TestWind;
        /// <summary>
        /// ORed into the frame block's giMode after the mode bits.
        /// </summary>
        internal static uint TestGiFilterBits;
        /// <summary>
        /// When true, GameFog reports fog as off: density and start 0, end 1e9.
        /// </summary>
        internal static bool TestNoReflectionFog;

        // ---------------------------------------------------------------- surface

        const int RingSize = 4;

        /// <summary>
        /// Seconds between router status polls in Poll, and between the long log lines Poll writes.
        /// </summary>
        const float PollSeconds = 0.5f;
        const float LogSeconds = 30;

        /// <summary>
        /// Pass indices into DepthCopy.RtShadowMaterial: depth copy into s_depth, the two
        /// composites into the sun's screen-space mask (On uses PassMin, Hybrid and RtOnly
        /// PassReplace), then the two far-field copies.
        /// </summary>
        const int PassDepth = 0;
        const int PassMin = 1;
        const int PassReplace = 2;
        const int PassShadowCopy = 3;
        const int PassShadowMats = 4;
        /// <summary>
        /// Side of the square RFloat copy of the game's shadow map; also passed to shaders as
        /// _GoCopySize.
        /// </summary>
        const int ShadowCopySize = 2048;
        /// <summary>
        /// Metres by which the far field begins inside TracedEnd.
        /// </summary>
        const float FarMargin = 1f;

        // Lit pass indices.
        const int LitPack = 0;
        /// <summary>
        /// Further pass indices into DepthCopy.RtLightingMaterial; RecordFrame blits every one of
        /// them under its own conditions.
        /// </summary>
        const int LitHistory = 1;
        const int LitGi = 2;
        const int LitLights = 3;
        const int LitReflect = 4;
        const int LitSpecOcc = 5;
        const int LitWater = 6;
        const int LitWaterGlare = 7;
        /// <summary>
        /// Grid size in metres for the anchor RecordFrame subtracts from positions. Example: camera
        /// x = 130 gives floor(130 / 64) * 64 = 128, so the router gets x = 2.
        /// </summary>
        const float AnchorCell = 64f;
        /// <summary>
        /// Sent unchanged in every frame block as memoryCapMB and maxBuildTriangles.
        /// </summary>
        const uint MemoryCapMB = 1024;
        const uint MaxBuildTriangles = 250000;
        // Along the normal, plus a little more per metre from the camera.
        const float NormalBias = 0.02f;
        /// <summary>
        /// Both go unchanged into the frame block; NormalBias is also the least distance of the
        /// water quad in front of the camera.
        /// </summary>
        const float NormalBiasPerM = 0.002f;
        // Traced shadows end a little beyond the configured range.
        const float FadeBeyond = 1.15f;
        /// <summary>
        /// Ray lengths in metres: Full GI uses GiRayLength, every other GI mode AoRayLength.
        /// </summary>
        const float GiRayLength = 64f;
        const float AoRayLength = 32f;
        /// <summary>
        /// ReflRayLength and ReflMinSmoothness go both into the frame block and into _GoReflParams,
        /// so router and shader get the same values.
        /// </summary>
        const float ReflRayLength = 200f;
        const float ReflMinSmoothness = 0.4f;

        /// <summary>
        /// Looked up by reflection once; s_waterTimeLooked keeps a failed lookup from repeating,
        /// and a read that throws sets the field back to null so WaterTime falls back.
        /// </summary>
        static FieldInfo s_waterTimeField;    // private static WaterVolume.s_waterTime
        static bool s_waterTimeLooked;

        /// <summary>
        /// s_depth and s_vis are at camera resolution; the other six are at the lighting resolution
        /// (camera size divided by s_texScale) and exist only while lighting is wanted.
        /// </summary>
        internal static RenderTexture s_depth;
        internal static RenderTexture s_vis;
        internal static RenderTexture s_norm;
        internal static RenderTexture s_hist;
        internal static RenderTexture s_gi;
        internal static RenderTexture s_refl;
        internal static RenderTexture s_water;
        internal static RenderTexture s_lvis;
        /// <summary>
        /// Native handles of the textures above, handed to the router in each frame block; zeroed
        /// whenever their texture is released, which LightingReady checks.
        /// </summary>
        static IntPtr s_depthPtr;
        static IntPtr s_visPtr;
        static IntPtr s_normPtr;
        static IntPtr s_histPtr;
        static IntPtr s_giPtr;
        static IntPtr s_reflPtr;
        static IntPtr s_waterPtr;
        static IntPtr s_lvisPtr;
        /// <summary>
        /// Raised each time EnsureTextures gets past its early return, and sent as texGeneration so
        /// each frame block says which texture set it refers to.
        /// </summary>
        static uint s_texGen;

        /// <summary>
        /// The camera and sun the command buffers are currently attached to; Tick swaps them when
        /// FindCamera or FindLight returns another object.
        /// </summary>
        static Camera s_cam;
        static Light s_light;
        /// <summary>
        /// Cached frame buffer component; FindCamera searches for it at most once per second while
        /// it is null.
        /// </summary>
        static UpscaledFrameBuffer s_ufb;
        static float s_nextCameraSearch;
        /// <summary>
        /// Created once in Activate and reused; RecordFrame clears and refills them every frame.
        /// The camera takes s_camCb, s_litCb, s_finalCb and s_waterCb, the sun takes s_lightCb,
        /// s_shadowMapCb and s_matsCb.
        /// </summary>
        static CommandBuffer s_camCb;
        static CommandBuffer s_lightCb;
        static CommandBuffer s_litCb;
        static CommandBuffer s_finalCb;
        static CommandBuffer s_waterCb;
        /// <summary>
        /// Used only by StopStep, which executes it at once instead of attaching it to a camera.
        /// </summary>
        static CommandBuffer s_stopCb;
        static CommandBuffer s_shadowMapCb;
        static CommandBuffer s_matsCb;
        /// <summary>
        /// Made by EnsureShadowCopies when the far field is first on; ReleaseFull drops them with
        /// the full-resolution textures.
        /// </summary>
        static RenderTexture s_shadowCopy;
        static RenderTexture s_shadowMats;
        /// <summary>
        /// True for a frame that composites the game's shadow map beyond the traced range.
        /// </summary>
        static bool s_farOn;
        /// <summary>
        /// Unmanaged ring of RingSize frame blocks, allocated on the first Activate. Its address is
        /// passed to the render thread, so each slot is reused only every fourth submission.
        /// </summary>
        static IntPtr s_blocks;
        static int s_blockSize;
        /// <summary>
        /// Counts every block handed out; NextBlock takes it modulo RingSize to choose the slot.
        /// </summary>
        static ulong s_blockCounter;
        /// <summary>
        /// The camera callbacks stay subscribed across Deactivate and check Active themselves; only
        /// Shutdown removes them.
        /// </summary>
        static bool s_hooked;
        /// <summary>
        /// Set by Activate so the next frame block carries FlagReset exactly once.
        /// </summary>
        static bool s_resetPending;
        /// <summary>
        /// SettingsKey at the time of the last Fail; while it still matches, Wanted refuses to
        /// start.
        /// </summary>
        static string s_failedKey;
        /// <summary>
        /// Next unscaled times for Poll and for its long log line.
        /// </summary>
        static float s_nextPoll;
        static float s_nextLog;
        /// <summary>
        /// A stop is in progress; StopStep runs once per tick and counts its steps in s_stopFrames.
        /// </summary>
        static bool s_stopping;
        static int s_stopFrames;
        /// <summary>
        /// CheckCrashMarker runs only on the first Tick that finds the config bound.
        /// </summary>
        static bool s_startupChecked;
        /// <summary>
        /// Full-view quad that draws the water reflections in the transparent queue; its renderer
        /// is enabled only while OnPreCull runs for the game camera with water wanted.
        /// </summary>
        static GameObject s_waterQuad;
        static MeshRenderer s_waterRenderer;

        /// <summary>
        /// Reads RtSunShadows without a null check; Tick returns before any use when that setting
        /// is not bound yet.
        /// </summary>
        static bool ShadowsWanted { get { return GraphicsConfig.RtSunShadows.Value != GraphicsConfig.RtShadowMode.Off; } }
        static bool GiWanted { get { return GraphicsConfig.RtGlobalIllumination != null && GraphicsConfig.RtGlobalIllumination.Value != GraphicsConfig.RtGiMode.Off; } }
        static bool ReflWanted { get { return GraphicsConfig.RtReflections != null && GraphicsConfig.RtReflections.Value; } }
        static bool LightsWanted { get { return GraphicsConfig.RtPointLights != null && GraphicsConfig.RtPointLights.Value; } }
        static bool WaterWanted { get { return GraphicsConfig.RtWaterReflections != null && GraphicsConfig.RtWaterReflections.Value; } }
        /// <summary>
        /// True when any traced lighting feature is switched on, whether or not its textures are
        /// ready.
        /// </summary>
        static bool LightingWanted { get { return GiWanted || ReflWanted || LightsWanted || WaterWanted; } }

        /// <summary>
        /// Divisor for the lighting textures: Full 1, Quarter 4, anything else (or no setting) 2.
        /// Example: 1920x1080 at 2 gives 960x540.
        /// </summary>
        static int Scale
        {
            get
            {
                if (GraphicsConfig.RtLightingResolution == null)
                    return 2;
                return GraphicsConfig.RtLightingResolution.Value == GraphicsConfig.RtResolution.Full ? 1
                    : GraphicsConfig.RtLightingResolution.Value == GraphicsConfig.RtResolution.Quarter ? 4 : 2;
            }
        }

        /// <summary>
        /// True from Activate to Deactivate; the camera callbacks and status getters all test it
        /// first.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Each of these is true only while tracing is active and the last recorded frame turned
        /// that feature on.
        /// </summary>
        public static bool ReflectionsActive { get { return Active && s_reflOn; } }
        public static bool GiActive { get { return Active && s_giOn; } }
        public static bool PointLightsActive { get { return Active && s_lightsOn; } }
        public static bool WaterActive { get { return Active && s_waterOn; } }
        /// <summary>
        /// Set to the refusal reason while inactive, and rebuilt by Poll while active.
        /// </summary>
        public static string StatusLine { get; private set; } = "";
        public static string Summary { get; private set; } = "off";

        // The game's fog for the traced rays: colour + density, the sun's fog colour + start,
        // the sun direction + end.
        internal static void GameFog(out Vector4 f0, out Vector4 f1, out Vector4 f2)
        {
            // When fog is off, or forced off for tests, density and start become 0 and end 1e9, so
            // the traced rays see no fog.
            bool fogOn = RenderSettings.fog && !TestNoReflectionFog;
            Color fogColour = RenderSettings.fogColor.linear;
            Vector4 sunFog = Shader.GetGlobalVector(s_sunFogColorId);
            Vector4 sunDir4 = Shader.GetGlobalVector(s_sunDirId);
            Vector3 sunDir = new Vector3(sunDir4.x, sunDir4.y, sunDir4.z);
            // A zero-length sun direction would normalize to garbage, so it falls back to straight
            // up.
            sunDir = sunDir.sqrMagnitude > 1e-8f ? sunDir.normalized : Vector3.up;
            f0 = new Vector4(fogColour.r, fogColour.g, fogColour.b, fogOn ? Mathf.Max(RenderSettings.fogDensity, 0f) : 0f);
            // Each sun fog channel is clamped at zero before Pow, then raised to 2.2 to bring it
            // to linear light like the fog colour above.
            f1 = new Vector4(Mathf.Pow(Mathf.Max(sunFog.x, 0f), 2.2f), Mathf.Pow(Mathf.Max(sunFog.y, 0f), 2.2f),
                Mathf.Pow(Mathf.Max(sunFog.z, 0f), 2.2f), fogOn ? RenderSettings.fogStartDistance : 0f);
            f2 = new Vector4(sunDir.x, sunDir.y, sunDir.z, fogOn ? RenderSettings.fogEndDistance : 1e9f);
        }

        /// <summary>
        /// Clamped to 20..150 m. Example: 100 m gives TracedEnd 115 m and FadeStart 1 / 1.15, about
        /// 0.87, so the fade begins at 100 of the 115 m.
        /// </summary>
        static float Range { get { return Mathf.Clamp(GraphicsConfig.RtRangeMeters.Value, 20f, 150f); } }
        internal static float TracedEnd { get { return Range * FadeBeyond; } }
        // Where the shader's fade begins, as a fraction of the traced end.
        internal static float FadeStart { get { return 1f / FadeBeyond; } }

        /// <summary>
        /// The scale the lighting textures were actually built with; LightingReady and the frame
        /// block use it rather than Scale, so a changed setting does not mismatch textures still
        /// waiting to be rebuilt.
        /// </summary>
        static int s_texScale = 2;
        static readonly int s_shadowCopyId = Shader.PropertyToID("_GoShadowCopy");
        static readonly int s_shadowMatsId = Shader.PropertyToID("_GoShadowMats");
        static readonly int s_copySizeId = Shader.PropertyToID("_GoCopySize");
        static readonly int s_farParamsId = Shader.PropertyToID("_GoFarParams");
        static readonly int s_farCascadesId = Shader.PropertyToID("_GoFarCascades");
        /// <summary>
        /// s_failure is the last Fail reason; once Poll sets s_unavailable, Wanted refuses with it;
        /// s_offReason is the crash-marker message shown while everything is off.
        /// </summary>
        static string s_failure = "";
        static string s_unavailable = "";
        static string s_offReason = "";
        /// <summary>
        /// Frame of the last scene submission, so several cameras in one frame submit only once.
        /// </summary>
        static int s_lastSubmitFrame = -1;
        // Whether the game's sun casts shadows right now.
        static bool s_lastLightCasts = true;
        /// <summary>
        /// Frame whose history texture was recorded; -10 can never equal frameCount - 1, so the
        /// next frame treats the history as invalid.
        /// </summary>
        static int s_histFrame = -10;
        /// <summary>
        /// The router's last status, replaced by each Poll; GpuMsPerFrame and LightsCompositeMs
        /// read it between polls.
        /// </summary>
        static Dictionary<string, string> s_status = new Dictionary<string, string>();
        /// <summary>
        /// Samples the copied depth each frame; its Summary is appended to the status line.
        /// </summary>
        static readonly DepthChecker s_depthCheck = new DepthChecker("[RayTracing]");
        /// <summary>
        /// Seven SH vectors, refilled by AmbientSH every frame and reused to avoid allocating.
        /// </summary>
        static readonly Vector4[] s_sh = new Vector4[7];
        static readonly CommandBuffer[] s_litCbs = new CommandBuffer[4];
        static readonly int s_tmpId = Shader.PropertyToID("_GoRtTemp");
        static readonly int s_normId = Shader.PropertyToID("_GoNormalTex");
        static readonly int s_giId = Shader.PropertyToID("_GoGiTex");
        static readonly int s_reflId = Shader.PropertyToID("_GoReflTex");
        static readonly int s_halfId = Shader.PropertyToID("_GoHalfSize");
        static readonly int s_fullId = Shader.PropertyToID("_GoFullSize");
        static readonly int s_invVpId = Shader.PropertyToID("_GoInvVP");
        static readonly int s_camPosId = Shader.PropertyToID("_GoCamPos");
        static readonly int s_camFwdId = Shader.PropertyToID("_GoCamFwd");
        static readonly int s_shId = Shader.PropertyToID("_GoSH");
        static readonly int s_giParamsId = Shader.PropertyToID("_GoGiParams");
        static readonly int s_reflParamsId = Shader.PropertyToID("_GoReflParams");
        static readonly int s_lightPosId = Shader.PropertyToID("_GoLightPos");
        static readonly int s_lightColorId = Shader.PropertyToID("_GoLightColor");
        static readonly int s_lightDirId = Shader.PropertyToID("_GoLightDir");
        static readonly int s_lightExtraId = Shader.PropertyToID("_GoLightExtra");
        static readonly int s_lightCountId = Shader.PropertyToID("_GoLightCount");
        static readonly int s_lightModelId = Shader.PropertyToID("_GoLightModel");
        static readonly int s_scaleId = Shader.PropertyToID("_GoScale");
        static readonly int s_waterTexId = Shader.PropertyToID("_GoWaterTex");
        static readonly int s_waterId = Shader.PropertyToID("_GoWater");
        static readonly int s_lightVisId = Shader.PropertyToID("_GoLightVisTex");
        static readonly int s_fog0Id = Shader.PropertyToID("_GoFog0");
        static readonly int s_fog1Id = Shader.PropertyToID("_GoFog1");
        static readonly int s_fog2Id = Shader.PropertyToID("_GoFog2");
        static readonly int s_sunFogColorId = Shader.PropertyToID("_SunFogColor");
        static readonly int s_sunDirId = Shader.PropertyToID("_SunDir");

        // ---------------------------------------------------------------- tick (main thread)

        public static void Tick()
        {
            // The config is not bound yet.
            if (GraphicsConfig.RtSunShadows == null)
                return;
            RtLights.Restore();   // after an exception between pre-cull and the event
            try
            {
                // The marker is checked before Wanted, so settings it switches off already count
                // this tick.
                if (!s_startupChecked)
                {
                    s_startupChecked = true;
                    CheckCrashMarker();
                }

                // If Wanted turns tracing back on this same tick, Activate clears s_stopping and
                // the remaining stop steps are dropped.
                if (s_stopping)
                {
                    StopStep();
                }

                string why;
                // Activation and deactivation happen only on a change of Wanted; while inactive,
                // the refusal reason becomes both status strings.
                bool wanted = Wanted(out why);
                if (wanted && !Active)
                    Activate();
                else if (!wanted && Active)
                    Deactivate(why);

                if (!Active)
                {
                    StatusLine = why;
                    Summary = why;
                    return;
                }

                // Detach runs before the assignment because DetachCamera and DetachLight work on,
                // and then null, the stored object.
                Camera cam = FindCamera();
                if (cam != s_cam)
                {
                    DetachCamera();
                    s_cam = cam;
                    AttachCamera();
                }

                Light light = FindLight();
                if (light != s_light)
                {
                    DetachLight();
                    s_light = light;
                    AttachLight();
                }

                // Runs every tick; it returns at once when sizes, scale and lighting need still
                // match.
                EnsureTextures(s_cam.pixelWidth, s_cam.pixelHeight, LightingWanted, Scale);
                KeepReplacedEffects();
                // Feeds the scene around the camera out to the configured range; a refused flush
                // stops tracing at once.
                RtScene.Tick(s_cam.transform.position, Range);

                if (RtScene.FlushFailed)
                {
                    Fail("the router refused scene updates (its queue was full)");
                    return;
                }

                // The router status is read only every PollSeconds.
                if (Time.unscaledTime >= s_nextPoll)
                    Poll();
            }
            catch (Exception ex)
            {
                // Errors are turned into a Fail only while active; otherwise they are dropped.
                if (Active)
                    Fail("unexpected error: " + ex.Message);
            }
        }

        public static void Shutdown()
        {
            // Order: lights back to the game, buffers off camera and sun, scene ended, callbacks
            // removed, then the marker set to clean so the next launch does not treat this exit as
            // a crash. Exceptions are swallowed.
            try
            {
                RtLights.Restore();
                if (Active)
                {
                    Active = false;
                    DetachCamera();
                    DetachLight();
                    RtScene.End();
                }

                if (s_hooked)
                {
                    Camera.onPreCull -= OnPreCull;
                    Camera.onPreRender -= OnPreRender;
                    Camera.onPostRender -= OnPostRender;
                    s_hooked = false;
                }

                if (GraphicsConfig.RtSunShadows != null)
                    WriteMarker("clean");
            }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------- lifecycle

        static string SettingsKey()
        {
            // Same settings, same refusal: the stop is remembered until one of
            // them changes (Wanted compares this key).
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|",
                GraphicsConfig.RtSunShadows.Value, GraphicsConfig.RtRangeMeters.Value,
                GraphicsConfig.RtGlobalIllumination.Value, ReflWanted, LightsWanted, WaterWanted) +
                string.Format("{0}", GraphicsConfig.RtLightingResolution.Value);
        }

        /// <summary>
        /// The checks run in order and the first one that fails gives the reason. Example: with a
        /// world loaded but the camera rendering forward, the result is false with the
        /// rendering-path message.
        /// </summary>
        static bool Wanted(out string why)
        {
            if (!ShadowsWanted && !LightingWanted)
            {
                // The crash-marker message stays shown while everything is off; as soon as any
                // feature is wanted it is cleared.
                why = s_offReason.Length > 0 ? s_offReason : "Off";
                return false;
            }
            s_offReason = "";
            if (!GraphicsConfig.MasterEnable.Value)
            {
                why = "Graphics Overdrive is switched off";
                return false;
            }
            if (!NativeBridge.Loaded)
            {
                why = "needs the Native Door: " + NativeBridge.Unavailable;
                return false;
            }
            string deviceWhy = NativeBridge.RtDeviceReason;
            // In TestMode a device reason from the bridge is ignored.
            if (!TestMode && deviceWhy.Length > 0)
            {
                why = deviceWhy;
                return false;
            }
            if (s_unavailable.Length > 0)
            {
                why = "not available: " + s_unavailable;
                return false;
            }
            if (!RtAbi.LayoutMatches)
            {
                why = "the mod's and the router's data layouts differ (reinstall Graphics Overdrive)";
                return false;
            }
            if (DepthCopy.RtShadowMaterial == null)
            {
                why = "shader missing: " + DepthCopy.RtWhy;
                return false;
            }
            if (!TestMode && Player.m_localPlayer == null)
            {
                why = "waiting for a world";
                return false;
            }
            Camera cam = FindCamera();
            if (cam == null)
            {
                why = "waiting for the game camera";
                return false;
            }
            // Only deferred shading is accepted, since the passes attach to deferred camera events
            // such as BeforeReflections and AfterLighting.
            if (cam.actualRenderingPath != RenderingPath.DeferredShading)
            {
                why = "the game camera does not render deferred (" + cam.actualRenderingPath + ")";
                return false;
            }
            if (FindLight() == null)
            {
                why = "waiting for the sun";
                return false;
            }
            // A failure blocks only the settings it happened with: an identical key refuses, any
            // change clears it and lets tracing start again.
            if (s_failedKey != null)
            {
                if (s_failedKey == SettingsKey())
                {
                    why = "stopped: " + s_failure + " (change a ray tracing setting to try again)";
                    return false;
                }
                s_failedKey = null;   // a setting changed: try again
            }
            why = "";
            return true;
        }

        /// <summary>
        /// Order: test camera; the controller camera when the game's frame buffer cannot be used;
        /// otherwise the camera of the cached frame buffer component, or the camera on the same
        /// object.
        /// </summary>
        static Camera FindCamera()
        {
            if (TestCamera != null)
                return TestCamera;
            if (!GameFrameBuffer.Available)
                return GameFrameBuffer.ControllerCamera();
            // The scene-wide search runs at most once per second while nothing is cached.
            if (s_ufb == null && Time.unscaledTime >= s_nextCameraSearch)
            {
                s_nextCameraSearch = Time.unscaledTime + 1f;
                s_ufb = UnityEngine.Object.FindAnyObjectByType<UpscaledFrameBuffer>();
            }
            if (s_ufb == null)
                return null;
            Camera cam = GameFrameBuffer.CameraOf(s_ufb);
            return cam != null ? cam : s_ufb.GetComponent<Camera>();
        }

        static Light FindLight()
        {
            if (TestLight != null)
                return TestLight;
            // The sun is EnvMan's directional light, or null before EnvMan exists.
            EnvMan env = EnvMan.instance;
            return env != null ? env.m_dirLight : null;
        }

        // Whether the sun actually casts shadows right now.
        static bool LightCasts(Light light)
        {
            // All must hold: the light is enabled, it has shadows, it is not vertex-lit, shadows
            // are not disabled in quality settings, and its intensity is above 1e-4.
            return light != null && light.isActiveAndEnabled &&
                   light.shadows != LightShadows.None && light.renderMode != LightRenderMode.ForceVertex &&
                   QualitySettings.shadows != ShadowQuality.Disable && light.intensity > 1e-4f;
        }

        /// <summary>
        /// Saves the reason and the current settings key before deactivating, so Wanted keeps
        /// refusing with that reason until a ray tracing setting changes.
        /// </summary>
        static void Fail(string reason)
        {
            s_failure = reason;
            s_failedKey = SettingsKey();
            Plugin.LogWarning("[RayTracing] stopped: " + reason + " - the game's own shadows and lighting stay.");
            if (Active)
                Deactivate("stopped: " + reason);
        }

        /// <summary>
        /// Resets per-activation state, allocates the block ring and command buffers once, hooks
        /// the camera callbacks once, attaches to camera and sun, and begins the scene. The first
        /// poll waits 1 s and the first long log 5 s.
        /// </summary>
        static unsafe void Activate()
        {
            Active = true;
            s_resetPending = true;
            s_tracedOnce = false;
            s_stopping = false;
            s_nextPoll = Time.unscaledTime + 1f;
            s_nextLog = Time.unscaledTime + 5f;
            s_lastSubmitFrame = -1;
            s_histFrame = -10;
            s_depthCheck.Reset();
            s_depthCheck.IgnorePlayer = TestMode;
            // The ring holds RingSize blocks of the block struct's unmanaged size.
            if (s_blocks == IntPtr.Zero)
            {
                s_blockSize = sizeof(RtAbi.RtFrameBlock);
                s_blocks = Marshal.AllocHGlobal(s_blockSize * RingSize);
            }
            if (!s_hooked)
            {
                Camera.onPreCull += OnPreCull;
                Camera.onPreRender += OnPreRender;
                Camera.onPostRender += OnPostRender;
                s_hooked = true;
            }
            if (s_camCb == null)
                s_camCb = new CommandBuffer { name = "GraphicsOverdrive ray tracing (scene, rays, GI)" };
            if (s_lightCb == null)
                s_lightCb = new CommandBuffer { name = "GraphicsOverdrive ray-traced shadows (shadow mask)" };
            if (s_litCb == null)
                s_litCb = new CommandBuffer { name = "GraphicsOverdrive ray-traced point lights" };
            if (s_finalCb == null)
                s_finalCb = new CommandBuffer { name = "GraphicsOverdrive ray-traced reflections + history" };
            if (s_waterCb == null)
                s_waterCb = new CommandBuffer { name = "GraphicsOverdrive ray-traced water reflections" };
            if (s_shadowMapCb == null)
                s_shadowMapCb = new CommandBuffer { name = "GraphicsOverdrive copy of the game's shadow map (far field)" };
            if (s_matsCb == null)
                s_matsCb = new CommandBuffer { name = "GraphicsOverdrive cascade data of the game's shadow map (far field)" };
            // Wanted has just found both non-null, so the log line below can read them.
            s_cam = FindCamera();
            s_light = FindLight();
            AttachCamera();
            AttachLight();
            RtScene.Begin();
            // Written while tracing runs; if the game dies before Deactivate or Shutdown writes
            // clean, CheckCrashMarker switches tracing off at the next launch.
            WriteMarker("active");
            StatusLine = "starting";
            Summary = "starting";
            Plugin.LogInfo("[RayTracing] on: shadows " + GraphicsConfig.RtSunShadows.Value
                + ", GI " + GraphicsConfig.RtGlobalIllumination.Value
                + ", reflections " + ReflWanted
                + ", water " + WaterWanted
                + ", point lights " + LightsWanted
                + ", lighting resolution " + GraphicsConfig.RtLightingResolution.Value
                + ", sway " + GraphicsConfig.RtVegetationSway.Value
                + ", range " + Range.ToString("0") + " m, camera "
                + s_cam.pixelWidth + "x" + s_cam.pixelHeight + " (" + s_cam.actualRenderingPath
                + ", HDR " + s_cam.allowHDR + ", target "
                + (s_cam.targetTexture != null ? s_cam.targetTexture.width + "x" + s_cam.targetTexture.height
                   + " " + s_cam.targetTexture.format : "screen") + "), "
                + "sun shadows " + s_light.shadows + ", strength " + s_light.shadowStrength.ToString("0.##")
                + ", quality " + QualitySettings.shadows + ", distance "
                + QualitySettings.shadowDistance.ToString("0") + " m, reversed Z "
                + SystemInfo.usesReversedZBuffer + ", UV starts at top "
                + SystemInfo.graphicsUVStartsAtTop + ", rendering threads "
                + SystemInfo.renderingThreadingMode + ", colour space "
                + QualitySettings.activeColorSpace + ", linear light intensity "
                + UnityEngine.Rendering.GraphicsSettings.lightsUseLinearIntensity + ", ambient " + RenderSettings.ambientMode);
        }

        /// <summary>
        /// Called every tick and from Deactivate. While a traced feature replaces an effect, that
        /// effect is switched off; when the feature stops, the effect is restored. SSR returns to
        /// its config value, post-processing AO to what it was, and Amplify SSAO follows the game's
        /// SSAO setting.
        /// </summary>
        static void KeepReplacedEffects()
        {
            CameraEffects effects = CameraEffects.instance;
            if (effects == null)
                return;

            UnityEngine.PostProcessing.PostProcessingBehaviour pp = effects.GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>();
            if (pp != null && pp.profile != null)
            {
                // The taken flag makes the log line appear once per takeover and lets the restore
                // run only after this code switched SSR off.
                bool ssrWasOn = ReflectionsActive;
                if (ssrWasOn)
                {
                    if (pp.profile.screenSpaceReflection.enabled)
                        pp.profile.screenSpaceReflection.enabled = false;
                    if (!s_ssrTaken)
                        Plugin.LogInfo("[RayTracing] screen-space reflections off: the traced reflections replace them");
                    s_ssrTaken = true;
                }
                else if (s_ssrTaken)
                {
                    s_ssrTaken = false;
                    pp.profile.screenSpaceReflection.enabled = GraphicsConfig.EnableScreenSpaceReflections.Value;
                }
                // s_ppAoWas records only that AO was on when taken, so a restore cannot enable AO
                // the user had off.
                if (GiActive && pp.profile.ambientOcclusion.enabled)
                {
                    if (!s_ppAoTaken)
                    {
                        s_ppAoWas = true;
                        Plugin.LogInfo("[RayTracing] post-processing ambient occlusion off: the traced GI replaces it");
                    }
                    pp.profile.ambientOcclusion.enabled = false;
                    s_ppAoTaken = true;
                }
                else if (!GiActive && s_ppAoTaken)
                {
                    s_ppAoTaken = false;
                    pp.profile.ambientOcclusion.enabled = s_ppAoWas;
                    s_ppAoWas = false;
                }
            }

            AmplifyOcclusionEffect ssao = effects.GetComponent<AmplifyOcclusionEffect>();
            if (ssao != null)
            {
                // Restoring asks the game's settings: Amplify SSAO comes back unless its SSAO
                // setting is Off, and also when there is no settings manager.
                if (GiActive)
                {
                    if (ssao.enabled)
                        ssao.enabled = false;
                    if (!s_aoTaken)
                        Plugin.LogInfo("[RayTracing] screen-space ambient occlusion off: the traced GI replaces it");
                    s_aoTaken = true;
                }
                else if (s_aoTaken)
                {
                    s_aoTaken = false;
                    GraphicsSettingsManager mgr = GraphicsSettingsManager.Instance;
                    ssao.enabled = mgr == null || mgr.ActiveSettings.m_ssao != SSAO.Off;
                }
            }
        }

        /// <summary>
        /// Active goes false first so the callbacks ignore the game camera; the feature flags are
        /// cleared before KeepReplacedEffects so it restores the game's effects.
        /// </summary>
        static void Deactivate(string reason)
        {
            Active = false;
            RtLights.Restore();
            DetachCamera();
            DetachLight();
            RtScene.End();
            s_giOn = false;
            s_reflOn = false;
            s_lightsOn = false;
            s_farOn = false;
            s_hitLightsOn = false;
            KeepReplacedEffects();
            // Settled only after the router confirmed its shutdown.
            s_stopping = NativeBridge.Loaded;
            s_stopFrames = 0;
            StatusLine = reason;
            Summary = reason;
            // A clean stop must not look like a crash at the next launch.
            WriteMarker("clean");
            Plugin.LogInfo("[RayTracing] off: " + reason);
        }

        /// <summary>
        /// Scene and rays before reflections, point lights and GI after lighting, reflections and
        /// history after the final pass, water after forward alpha.
        /// </summary>
        static void AttachCamera()
        {
            if (s_cam == null)
                return;
            if (s_camCb != null)
                s_cam.AddCommandBuffer(CameraEvent.BeforeReflections, s_camCb);
            if (s_litCb != null)
                s_cam.AddCommandBuffer(CameraEvent.AfterLighting, s_litCb);
            if (s_finalCb != null)
                s_cam.AddCommandBuffer(CameraEvent.AfterFinalPass, s_finalCb);
            if (s_waterCb != null)
                s_cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, s_waterCb);
        }

        /// <summary>
        /// Removes the buffers from the old camera, clears them even when there is no camera, and
        /// hides the water quad.
        /// </summary>
        static void DetachCamera()
        {
            if (s_cam != null)
            {
                if (s_camCb != null)
                    s_cam.RemoveCommandBuffer(CameraEvent.BeforeReflections, s_camCb);
                if (s_litCb != null)
                    s_cam.RemoveCommandBuffer(CameraEvent.AfterLighting, s_litCb);
                if (s_finalCb != null)
                    s_cam.RemoveCommandBuffer(CameraEvent.AfterFinalPass, s_finalCb);
                if (s_waterCb != null)
                    s_cam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, s_waterCb);
            }
            s_camCb?.Clear();
            s_litCb?.Clear();
            s_finalCb?.Clear();
            s_waterCb?.Clear();
            if (s_waterRenderer != null)
                s_waterRenderer.enabled = false;
            s_cam = null;
        }

        // The water quad needs its material.
        static bool WaterQuadUsable { get { return DepthCopy.RtWaterMaterial != null && !TestWaterAfterAlpha; } }

        internal static bool TestWaterAfterAlpha;

        // A quad just in front of the game camera, filling its view.
        static void PlaceWaterQuad(Camera cam)
        {
            // The quad is rebuilt when missing or when it belongs to another camera, and then
            // sized every call for the camera's current clip plane, field of view and aspect.
            if (s_waterQuad == null || s_waterRenderer == null || s_waterQuad.transform.parent != cam.transform)
            {
                // A quad left from a previous camera goes.
                if (s_waterQuad != null)
                    UnityEngine.Object.Destroy(s_waterQuad);
                GameObject go = new GameObject("GraphicsOverdrive RT water (queue 2950)");
                go.hideFlags = HideFlags.DontSave;
                s_waterQuad = go;
                s_waterQuad.transform.SetParent(cam.transform, false);
                // The quad takes the lowest layer the camera renders, so the camera draws it; with
                // an empty culling mask it stays on layer 0.
                int layer = 0;
                for (int l = 0; l < 32; l++)
                {
                    if ((cam.cullingMask & (1 << l)) != 0)
                    {
                        layer = l;
                        break;
                    }
                }
                s_waterQuad.layer = layer;
                // Unit quad from -1 to 1 facing the camera; the huge bounds keep it from being
                // frustum-culled.
                Mesh mesh = new Mesh
                {
                    name = "GO RT water quad",
                    hideFlags = HideFlags.DontSave,
                    vertices = new[]
                    {
                        new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f),
                        new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f)
                    },
                    triangles = new[] { 0, 2, 1, 0, 3, 2 },
                    normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
                    bounds = new Bounds(Vector3.zero, Vector3.one * 100000f)
                };
                s_waterQuad.AddComponent<MeshFilter>().sharedMesh = mesh;
                s_waterRenderer = s_waterQuad.AddComponent<MeshRenderer>();
                s_waterRenderer.sharedMaterial = DepthCopy.RtWaterMaterial;
                s_waterRenderer.shadowCastingMode = ShadowCastingMode.Off;
                s_waterRenderer.receiveShadows = false;
                s_waterRenderer.lightProbeUsage = LightProbeUsage.Off;
                s_waterRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                s_waterRenderer.allowOcclusionWhenDynamic = false;
                // OnPreCull enables it only for a frame that wants it.
                s_waterRenderer.enabled = false;
            }
            // Example: near plane 0.3, vertical fov 60 and aspect 16:9 give zOff 0.45, half height
            // 0.45 * tan 30 * 1.25, about 0.325, and half width 0.325 * 1.78 * 1.25, about 0.72, a
            // quarter beyond each edge of the view.
            float zOff = Mathf.Max(cam.nearClipPlane * 1.5f, NormalBias);
            float halfH = zOff * Mathf.Tan(0.5f * cam.fieldOfView * Mathf.Deg2Rad) * 1.25f;
            s_waterQuad.transform.localPosition = new Vector3(0f, 0f, zOff);
            s_waterQuad.transform.localRotation = Quaternion.identity;
            s_waterQuad.transform.localScale = new Vector3(
                halfH * Mathf.Max(cam.aspect, 0.1f) * 1.25f, halfH, 1f);
        }

        /// <summary>
        /// Traced shadows after the screen-space mask, the far-field copy after the shadow map,
        /// cascade data before the mask.
        /// </summary>
        static void AttachLight()
        {
            if (s_light != null && s_lightCb != null)
                s_light.AddCommandBuffer(LightEvent.AfterScreenspaceMask, s_lightCb);
            if (s_light != null && s_shadowMapCb != null)
                s_light.AddCommandBuffer(LightEvent.AfterShadowMap, s_shadowMapCb);
            if (s_light != null && s_matsCb != null)
                s_light.AddCommandBuffer(LightEvent.BeforeScreenspaceMask, s_matsCb);
        }

        /// <summary>
        /// The far-field parameters are zeroed so shaders stop using a copy this light no longer
        /// refreshes.
        /// </summary>
        static void DetachLight()
        {
            if (s_light != null && s_lightCb != null)
                s_light.RemoveCommandBuffer(LightEvent.AfterScreenspaceMask, s_lightCb);
            if (s_light != null && s_shadowMapCb != null)
                s_light.RemoveCommandBuffer(LightEvent.AfterShadowMap, s_shadowMapCb);
            if (s_light != null && s_matsCb != null)
                s_light.RemoveCommandBuffer(LightEvent.BeforeScreenspaceMask, s_matsCb);
            s_lightCb?.Clear();
            s_shadowMapCb?.Clear();
            s_matsCb?.Clear();
            Shader.SetGlobalVector(s_farParamsId, Vector4.zero);
            s_light = null;
        }

        // ---------------------------------------------------------------- textures (main thread)

        static RenderTexture MakeRt(int w, int h, RenderTextureFormat format, string name)
        {
            // No depth buffer, linear, random write so the router can write into it, point
            // filtered and clamped.
            RenderTexture rt = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear);
            rt.name = name;
            rt.enableRandomWrite = true;
            rt.filterMode = FilterMode.Point;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Full-resolution textures follow the camera size; lighting textures are rounded up, so
        /// 1921 at scale 2 gives 961. Either set is rebuilt on its own, and s_texGen goes up on any
        /// rebuild or release.
        /// </summary>
        static void EnsureTextures(int w, int h, bool lighting, int scale)
        {
            // A zero-sized camera leaves every texture as it is.
            if (w <= 0 || h <= 0)
                return;
            bool fullOk = s_depth != null && s_depth.width == w && s_depth.height == h && s_vis != null;
            int hw = (w + scale - 1) / scale, hh = (h + scale - 1) / scale;
            bool halfOk = s_norm != null && s_norm.width == hw && s_norm.height == hh
                && s_hist != null && s_gi != null && s_refl != null && s_water != null
                && s_lvis != null && s_texScale == scale;
            // Returns only when the full set fits, the lighting set fits or is not needed, and the
            // lighting set exists exactly when lighting is wanted; a set left over after lighting
            // is switched off fails the last test.
            if (fullOk && (halfOk || !lighting) && (lighting == (s_norm != null)))
                return;

            // ReleaseFull also drops the far-field copies; EnsureShadowCopies makes them again
            // when needed.
            if (!fullOk)
            {
                ReleaseFull();
                s_depth = MakeRt(w, h, RenderTextureFormat.RFloat, "GO RT depth copy");
                s_vis = MakeRt(w, h, RenderTextureFormat.RGFloat, "GO RT shadow visibility");
                s_depthPtr = s_depth.GetNativeTexturePtr();
                s_visPtr = s_vis.GetNativeTexturePtr();
            }

            if (!lighting)
            {
                ReleaseHalf();
            }
            else if (!halfOk)
            {
                ReleaseHalf();
                s_texScale = scale;
                s_norm = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT normal pack");
                s_hist = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT history");
                s_gi = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT global illumination");
                s_refl = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT reflections");
                s_water = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT water reflections");
                // The only lighting texture sampled with bilinear filtering.
                s_water.filterMode = FilterMode.Bilinear;
                s_lvis = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT point light visibility");
                s_normPtr = s_norm.GetNativeTexturePtr();
                s_histPtr = s_hist.GetNativeTexturePtr();
                s_giPtr = s_gi.GetNativeTexturePtr();
                s_reflPtr = s_refl.GetNativeTexturePtr();
                s_waterPtr = s_water.GetNativeTexturePtr();
                s_lvisPtr = s_lvis.GetNativeTexturePtr();
                // Fresh textures: the next lit pass must build, never reproject.
                s_histFrame = -10;
            }
            s_texGen++;
        }

        /// <summary>
        /// Frees the GPU memory, destroys the object and nulls the caller's field; a null field is
        /// ignored.
        /// </summary>
        static void Release(ref RenderTexture rt)
        {
            if (rt == null)
                return;
            rt.Release();
            UnityEngine.Object.Destroy(rt);
            rt = null;
        }

        static void ReleaseFull()
        {
            Release(ref s_depth);
            Release(ref s_vis);
            Release(ref s_shadowCopy);
            Release(ref s_shadowMats);
            s_depthPtr = s_visPtr = IntPtr.Zero;
        }

        // The far-field buffers, made when first needed.
        static void EnsureShadowCopies()
        {
            // Each buffer is made on its own when missing; the cascade buffer is a 16x2 float
            // texture.
            if (s_shadowCopy == null)
            {
                s_shadowCopy = new RenderTexture(ShadowCopySize, ShadowCopySize, 0, RenderTextureFormat.RFloat,
                    RenderTextureReadWrite.Linear);
                s_shadowCopy.name = "GO RT game shadow map copy";
                s_shadowCopy.filterMode = FilterMode.Point;
                s_shadowCopy.wrapMode = TextureWrapMode.Clamp;
                s_shadowCopy.Create();
            }
            if (s_shadowMats == null)
            {
                s_shadowMats = new RenderTexture(16, 2, 0, RenderTextureFormat.ARGBFloat,
                    RenderTextureReadWrite.Linear);
                s_shadowMats.name = "GO RT game shadow cascades";
                s_shadowMats.filterMode = FilterMode.Point;
                s_shadowMats.wrapMode = TextureWrapMode.Clamp;
                s_shadowMats.Create();
            }
        }

        static void ReleaseHalf()
        {
            Release(ref s_norm);
            Release(ref s_hist);
            Release(ref s_gi);
            Release(ref s_refl);
            Release(ref s_water);
            Release(ref s_lvis);
            s_lvisPtr = s_waterPtr = s_reflPtr = s_giPtr = s_histPtr = s_normPtr = IntPtr.Zero;
        }

        /// <summary>
        /// Ends the stop and releases every texture.
        /// </summary>
        static void FinishStop()
        {
            s_stopping = false;
            ReleaseFull();
            ReleaseHalf();
        }

        // One step of a stop, once per tick. The first sends the router a frame block without
        // FlagEnabled, so it drops the scene and lets go of the textures; once the blocks still in
        // the ring have passed and the router no longer reports itself running, the textures go.
        static unsafe void StopStep()
        {
            // The stop block is zeroed, so its flags lack FlagEnabled; it is executed immediately
            // rather than waiting for a camera.
            if (s_stopFrames == 0 && s_blocks != IntPtr.Zero)
            {
                if (s_stopCb == null)
                    s_stopCb = new CommandBuffer { name = "GraphicsOverdrive ray tracing stop" };
                RtAbi.RtFrameBlock* b = NextBlock();
                *b = default;
                b->size = (uint)s_blockSize;
                b->abi = RtAbi.Abi;
                b->frameId = (ulong)Time.frameCount;
                s_stopCb.Clear();
                s_stopCb.IssuePluginEventAndData(NativeBridge.RenderEvent, NativeBridge.EventRtFrame, (IntPtr)b);
                Graphics.ExecuteCommandBuffer(s_stopCb);
            }
            // Ticks 1 to RingSize only count, so every block still in the ring has passed; from
            // then on each tick checks the router state until it is no longer running.
            s_stopFrames++;
            if (s_stopFrames <= RingSize)
                return;
            // Get returns "?" for a missing key, which also ends the stop.
            if (Get(NativeBridge.RtStatus(), "rt2.state") != "running")
                FinishStop();
        }

        // ---------------------------------------------------------------- camera callbacks

        static unsafe RtAbi.RtFrameBlock* NextBlock()
        {
            // Example: counter 5 picks slot 5 % 4 = 1, one block size past the start.
            IntPtr p = s_blocks + (int)(s_blockCounter % RingSize) * s_blockSize;
            s_blockCounter++;
            return (RtAbi.RtFrameBlock*)p;
        }

        /// <summary>
        /// Runs for every camera. The game camera places and shows the water quad, submits the
        /// scene once per frame and picks the point-light mode; every other camera hides the quad
        /// and suspends the light changes, which OnPostRender resumes.
        /// </summary>
        static void OnPreCull(Camera cam)
        {
            bool quadActive = cam != null && cam == s_cam && Active && WaterWanted && WaterQuadUsable;
            if (quadActive)
            {
                try { PlaceWaterQuad(cam); }
                catch (Exception ex)
                {
                    quadActive = false;
                    Plugin.LogWarning("[RayTracing] the water quad could not be placed: " + ex.Message);
                }
            }
            // Any camera but the game camera, or a failed placement, hides the quad.
            if (s_waterRenderer != null)
                s_waterRenderer.enabled = quadActive;

            if (cam != s_cam)
            {
                RtLights.Suspend();
                return;
            }
            // Only one submission per frame, even when the game camera culls twice.
            if (!Active || cam == null || Time.frameCount == s_lastSubmitFrame)
                return;
            s_lastSubmitFrame = Time.frameCount;   // also on failure: do not retry every camera
            try
            {
                RtScene.SubmitFrame((ulong)Time.frameCount);
                // The lit path is not ready, so point lights are left alone. Traced point lights
                // suppress the game's lights, and other traced lighting only asks for ListOnly.
                RtLights.Mode mode = !LightingReady(cam) ? RtLights.Mode.Off
                    : LightsWanted ? RtLights.Mode.TakeOver
                    : LightingWanted ? RtLights.Mode.ListOnly : RtLights.Mode.Off;
                // The mode and the camera position decide which nearby lights are listed or taken
                // over for this frame.
                RtLights.BeforeRender(cam.transform.position, Range, mode);
            }
            catch (Exception ex)
            {
                // Lights go back to the game before Fail deactivates.
                RtLights.Restore();
                Fail("scene update failed: " + ex.Message);
            }
        }

        // Game camera only.
        static void OnPreRender(Camera cam)
        {
            // Any error while recording clears the buffers so no half-recorded pass runs, gives
            // the lights back and stops tracing with Fail.
            if (!Active || cam == null || cam != s_cam)
                return;
            try
            {
                RecordFrame(cam);
            }
            catch (Exception ex)
            {
                s_camCb?.Clear();
                s_lightCb?.Clear();
                s_litCb?.Clear();
                s_finalCb?.Clear();
                RtLights.Restore();
                Fail("frame setup failed: " + ex.Message);
            }
        }

        static void OnPostRender(Camera cam)
        {
            // For the game camera the shadow pass is cleared, skin wrappers disposed and lights
            // restored; a recorded history makes this frame's history valid for the next one.
            // Other cameras resume the lights OnPreCull suspended.
            if (cam != null && cam == s_cam)
            {
                s_lightCb?.Clear();
                RtScene.DisposeSkinWrappers();
                RtLights.Restore();
                if (s_histRecorded)
                {
                    s_histFrame = Time.frameCount;   // this frame's history is usable
                    return;
                }
                return;
            }
            RtLights.Resume();
        }

        // The lit path needs every texture sized for this camera.
        static bool LightingReady(Camera cam)
        {
            // Uses the scale the textures were built with. Example: 1920x1080 with s_texScale 2
            // needs s_norm at 960x540, a lighting shader, HDR on the camera and every lighting
            // handle set.
            int scale = s_texScale;
            int hw = (cam.pixelWidth + scale - 1) / scale, hh = (cam.pixelHeight + scale - 1) / scale;
            return DepthCopy.RtLightingMaterial != null && cam.allowHDR && s_norm != null
                && s_norm.width == hw && s_norm.height == hh
                && s_normPtr != IntPtr.Zero && s_histPtr != IntPtr.Zero
                && s_giPtr != IntPtr.Zero && s_reflPtr != IntPtr.Zero
                && s_waterPtr != IntPtr.Zero && s_lvisPtr != IntPtr.Zero;
        }

        static readonly int s_visId = Shader.PropertyToID("_GoVisTex");
        static readonly int s_rtDepthId = Shader.PropertyToID("_GoDepthTex");
        static readonly int s_histId = Shader.PropertyToID("_GoHistTex");
        static readonly int s_wind1Id = Shader.PropertyToID("_GlobalWind1");
        static readonly int s_wind2Id = Shader.PropertyToID("_GlobalWind2");
        static readonly int s_windAlphaId = Shader.PropertyToID("_GlobalWindAlpha");
        static readonly int s_waveFactorBigId = Shader.PropertyToID("_WaveFactorBig");

        /// <summary>
        /// Copies into unmanaged block fields; the Matrix4x4 indexer runs in column-major order, so
        /// the 16 floats are columns one after another.
        /// </summary>
        static unsafe void Put(float* dst, Matrix4x4 m) { for (int i = 0; i < 16; i++) dst[i] = m[i]; }
        static unsafe void Put(float* dst, Vector3 v) { dst[0] = v.x; dst[1] = v.y; dst[2] = v.z; }
        static unsafe void Put(float* dst, Vector4 v) { dst[0] = v.x; dst[1] = v.y; dst[2] = v.z; dst[3] = v.w; }

        // The game camera's frame, recorded just before it renders: what the traced lighting does
        // this frame, the frame block the router traces from (issued as EventRtFrame after the
        // scene depth is copied), the shader inputs, and the passes on the camera and the sun.
        static unsafe void RecordFrame(Camera cam)
        {
            // Every buffer is cleared first, so an early return leaves nothing from the last frame
            // to run and submits no frame block.
            s_camCb.Clear();
            s_lightCb.Clear();
            s_litCb.Clear();
            s_finalCb.Clear();
            s_waterCb.Clear();
            s_shadowMapCb.Clear();
            s_matsCb.Clear();
            s_histRecorded = false;
            if (s_depth == null || s_vis == null || s_light == null)
                return;

            int w = s_depth.width, h = s_depth.height;
            Vector3 camPos = cam.transform.position, camFwd = cam.transform.forward;
            GraphicsConfig.RtShadowMode sm = GraphicsConfig.RtSunShadows.Value;
            GraphicsConfig.RtGiMode gi = GraphicsConfig.RtGlobalIllumination.Value;
            // Checked every frame, since the game can change the sun's shadows at any time.
            s_lastLightCasts = LightCasts(s_light);
            bool shadows = ShadowsWanted && s_lastLightCasts;

            // What the traced lighting does this frame.
            bool lighting = LightingWanted && LightingReady(cam);
            s_litWhy = !LightingWanted || lighting ? ""
                : DepthCopy.RtLightingMaterial == null ? "shader missing: " + DepthCopy.LitWhy
                : !cam.allowHDR ? "needs HDR on the game camera" : "waiting for its textures";
            float waterLevel = WaterLevel();
            float waterTime = WaterTime();
            s_giOn = lighting && GiWanted;
            s_reflOn = lighting && ReflWanted;
            // Point lights count only when RtLights actually took over at least one.
            s_lightsOn = lighting && LightsWanted && RtLights.Taken > 0;
            // Water only with a known water level within the traced range of the camera.
            s_waterOn = lighting && WaterWanted && !float.IsNaN(waterLevel) && Mathf.Abs(camPos.y - waterLevel) < TracedEnd;
            // The lights listed (not taken over) still light what the rays hit.
            s_hitLightsOn = lighting && RtLights.Listed > 0 && (s_giOn || s_reflOn || s_waterOn);
            // Beyond the traced range the game's shadow map fills in (Hybrid and RtOnly).
            s_farOn = shadows && GraphicsConfig.RtFarShadows.Value && sm != GraphicsConfig.RtShadowMode.On;

            // ---- the frame block
            RtAbi.RtFrameBlock* b = NextBlock();
            *b = default;
            // The router gets the struct size and the ABI number in every block.
            b->size = (uint)s_blockSize;
            b->abi = RtAbi.Abi;
            b->frameId = (ulong)Time.frameCount;
            // FlagEnabled is set in every frame block built here; only StopStep's block lacks it.
            uint flags = RtAbi.FlagEnabled;
            if (s_resetPending) { flags |= RtAbi.FlagReset; s_resetPending = false; }
            if (shadows) flags |= RtAbi.FlagShadows;
            // Platform facts so the router reads depth and rows the way this graphics API stores
            // them.
            if (SystemInfo.usesReversedZBuffer) flags |= RtAbi.FlagReversedZ;
            if (SystemInfo.graphicsUVStartsAtTop) flags |= RtAbi.FlagFlipY;
            if (s_giOn) flags |= RtAbi.FlagGi;
            if (s_reflOn) flags |= RtAbi.FlagReflect;
            if (s_lightsOn) flags |= RtAbi.FlagLights;
            if (s_waterOn) flags |= RtAbi.FlagWater;
            if (GraphicsConfig.RtVegetationSway.Value) flags |= RtAbi.FlagSway;
            // A light model above 0.5 selects the toon flag.
            if (RtLights.LightModel > 0.5f) flags |= RtAbi.FlagToon;
            b->flags = flags;
            b->memoryCapMB = MemoryCapMB;
            b->maxBuildTriangles = MaxBuildTriangles;

            // Positions go to the router relative to the camera's 64 m cell, so they stay precise
            // in floats far from the world origin.
            double ax = Math.Floor(camPos.x / AnchorCell) * AnchorCell;
            double ay = Math.Floor(camPos.y / AnchorCell) * AnchorCell;
            double az = Math.Floor(camPos.z / AnchorCell) * AnchorCell;
            b->anchor[0] = ax; b->anchor[1] = ay; b->anchor[2] = az;
            Vector3 anchor = new Vector3((float)ax, (float)ay, (float)az);

            b->depthTexture = s_depthPtr;
            b->visTexture = s_visPtr;
            b->texGeneration = s_texGen;
            b->width = (uint)w;
            b->height = (uint)h;
            // Only instances in the traced mask cast traced shadows.
            b->cullMask = RtAbi.MaskTraced;
            // In Hybrid a ray that hits a proxy box keeps the game's own shadow there.
            b->proxyMask = sm == GraphicsConfig.RtShadowMode.Hybrid ? RtAbi.MaskProxy : 0u;
            // Inverting viewProj * Translate(anchor) maps clip space straight to anchor-relative
            // positions, so the router never needs large world coordinates.
            Matrix4x4 viewProj = cam.projectionMatrix * cam.worldToCameraMatrix;
            Put(b->clipToAnchored, (viewProj * Matrix4x4.Translate(anchor)).inverse);
            Put(b->cameraPos, camPos - anchor);
            b->range = Range;
            // A directional light shines along its forward axis, so the direction toward it is the
            // negated forward.
            Put(b->toLight, -s_light.transform.forward);
            // Rays reach past the fade end by the caster margin.
            b->rayLength = TracedEnd + RtScene.CasterMargin;
            // Example: shadow strength 0.8 gives 0.2 for fully shadowed pixels.
            b->shadowValue = 1f - s_light.shadowStrength;
            b->normalBias = NormalBias;
            b->normalBiasPerM = NormalBiasPerM;
            b->fadeStart = FadeStart;

            // Each light is 16 floats: position (anchored) and range, colour and radius,
            // direction and outer cone, inner cone, near plane, spot, flags.
            int lights = s_lightsOn || s_hitLightsOn ? Math.Min(RtLights.Count, RtAbi.MaxLights) : 0;
            b->lightCount = (uint)lights;
            for (int i = 0; i < lights; i++)
            {
                float* l = b->lights + i * 16;
                Put(l, RtLights.Position[i] - anchor);
                l[3] = RtLights.Range[i];
                l[4] = RtLights.Colour[i].r; l[5] = RtLights.Colour[i].g; l[6] = RtLights.Colour[i].b;
                l[7] = RtLights.Radius[i];
                Put(l + 8, RtLights.Direction[i]);
                l[11] = RtLights.CosOuter[i];
                l[12] = RtLights.CosInner[i];
                l[13] = RtLights.NearPlane[i];
                // The last float holds the flag bits unconverted, written through a uint pointer.
                l[14] = RtLights.Spot[i] ? RtAbi.LightSpot : RtAbi.LightPoint;
                ((uint*)l)[15] = RtLights.Flags[i];
            }

            b->normalTexture = s_normPtr;
            b->historyTexture = s_histPtr;
            b->giTexture = s_giPtr;
            b->reflTexture = s_reflPtr;
            // Zero when no lighting textures exist.
            b->halfWidth = s_norm != null ? (uint)s_norm.width : 0u;
            b->halfHeight = s_norm != null ? (uint)s_norm.height : 0u;
            b->frameIndex = (uint)Time.frameCount;
            // The history is usable only when the last frame recorded it.
            b->historyValid = s_histFrame == Time.frameCount - 1 ? 1u : 0u;
            Color sun = LightColour(s_light);
            b->sunColor[0] = sun.r; b->sunColor[1] = sun.g; b->sunColor[2] = sun.b;
            // Full GI traces 64 m, AO 32 m.
            b->giRayLength = gi == GraphicsConfig.RtGiMode.Full ? GiRayLength : AoRayLength;
            // Seven SH vectors, 28 floats, shared with the shaders through _GoSH below.
            AmbientSH(s_sh);
            for (int k = 0; k < 7; k++)
                Put(b->sh + k * 4, s_sh[k]);
            b->reflMinSmoothness = ReflMinSmoothness;
            b->reflRayLength = ReflRayLength;
            // Softness is clamped to 0..3; without the setting the scale is 1.
            b->lightRadiusScale = GraphicsConfig.RtPointLightSoftness != null ? Mathf.Clamp(GraphicsConfig.RtPointLightSoftness.Value, 0f, 3f) : 1f;
            Put(b->cameraForward, camFwd);
            b->lightMask = RtAbi.MaskTraced;
            b->lightScale = (uint)s_texScale;
            // 0 when GI is off.
            b->giMode = (gi == GraphicsConfig.RtGiMode.Full ? RtAbi.GiFull : gi == GraphicsConfig.RtGiMode.AmbientOcclusion ? RtAbi.GiAo : 0u)
                | TestGiFilterBits;

            // The wind and the waves as the game's shaders get them, so the traced trees and water
            // move like the drawn ones.
            b->swayTime = Time.time;
            Put(b->wind1, TestMode ? TestWind : Shader.GetGlobalVector(s_wind1Id));
            Put(b->wind2, Shader.GetGlobalVector(s_wind2Id));
            b->windAlpha = Shader.GetGlobalFloat(s_windAlphaId);
            b->waterLevel = waterLevel;
            b->waterTexture = s_waterPtr;
            b->waterTime = waterTime;
            b->waveFactorBig = Shader.GetGlobalFloat(s_waveFactorBigId);
            // Each direction takes two floats, so the ten directions fill twenty.
            for (int k = 0; k < s_waveDirs.Length; k++)
            {
                b->waveDirs[k * 2] = s_waveDirs[k].x;
                b->waveDirs[k * 2 + 1] = s_waveDirs[k].y;
            }
            b->lightVisTexture = s_lvisPtr;

            // ---- shader inputs
            Shader.SetGlobalVector(s_fullId, new Vector4(w, h, 1f / w, 1f / h));
            if (s_norm != null)
                Shader.SetGlobalVector(s_halfId, new Vector4(s_norm.width, s_norm.height, 1f / s_norm.width, 1f / s_norm.height));
            // Scale, its reciprocal, the traced end and the fade start as a fraction of it.
            Shader.SetGlobalVector(s_scaleId, new Vector4(s_texScale, 1f / s_texScale, TracedEnd, FadeStart));
            // In world space, unlike the anchored matrix in the frame block.
            Shader.SetGlobalMatrix(s_invVpId, viewProj.inverse);
            Shader.SetGlobalVector(s_camPosId, new Vector4(camPos.x, camPos.y, camPos.z, 1f));
            Shader.SetGlobalVector(s_camFwdId, new Vector4(camFwd.x, camFwd.y, camFwd.z, 0f));
            Shader.SetGlobalVectorArray(s_shId, s_sh);
            Shader.SetGlobalVector(s_giParamsId, new Vector4(GraphicsConfig.RtGiStrength.Value,
                GraphicsConfig.RtGiSparkleLimit.Value, GraphicsConfig.RtTrailClip.Value, s_giOn ? 1f : 0f));
            Shader.SetGlobalVector(s_reflParamsId, new Vector4(ReflMinSmoothness, ReflRayLength, s_reflOn ? 1f : 0f, s_waterOn ? 1f : 0f));
            Shader.SetGlobalVectorArray(s_lightPosId, RtLights.ShaderPos);
            Shader.SetGlobalVectorArray(s_lightColorId, RtLights.ShaderColor);
            Shader.SetGlobalVectorArray(s_lightDirId, RtLights.ShaderDir);
            Shader.SetGlobalVectorArray(s_lightExtraId, RtLights.ShaderExtra);
            // The shaders light nothing when the lights were not taken over.
            Shader.SetGlobalFloat(s_lightCountId, s_lightsOn ? RtLights.Count : 0);
            Shader.SetGlobalFloat(s_lightModelId, RtLights.LightModel);
            GameFog(out Vector4 fog0, out Vector4 fog1, out Vector4 fog2);
            Shader.SetGlobalVector(s_fog0Id, fog0);
            Shader.SetGlobalVector(s_fog1Id, fog1);
            Shader.SetGlobalVector(s_fog2Id, fog2);
            Shader.SetGlobalVector(s_waterId, new Vector4(waterLevel, waterTime, s_waterOn ? 1f : 0f, 0f));
            Shader.SetGlobalTexture(s_rtDepthId, s_depth);
            Shader.SetGlobalTexture(s_visId, s_vis);
            // The lighting textures are bound only when they exist and fit this camera.
            if (lighting)
            {
                Shader.SetGlobalTexture(s_normId, s_norm);
                Shader.SetGlobalTexture(s_histId, s_hist);
                Shader.SetGlobalTexture(s_giId, s_gi);
                Shader.SetGlobalTexture(s_reflId, s_refl);
                Shader.SetGlobalTexture(s_waterTexId, s_water);
                Shader.SetGlobalTexture(s_lightVisId, s_lvis);
            }

            // ---- the camera: scene depth, the normal pack, then the router traces
            Material shadowMat = DepthCopy.RtShadowMaterial;
            Material litMat = DepthCopy.RtLightingMaterial;
            // A camera rendering into a texture has its depth bound as the depth pass's source.
            if (cam.targetTexture != null)
                s_camCb.SetGlobalTexture(DepthCopy.SrcDepthId, cam.targetTexture, RenderTextureSubElement.Depth);
            // Order in the buffer: copy depth, sample it, pack normals, then the router's event,
            // so the router reads finished inputs on the render thread.
            s_camCb.Blit(BuiltinRenderTextureType.None, s_depth, shadowMat, PassDepth);
            s_depthCheck.Sample(s_camCb, s_depth, cam);
            if (lighting)
                s_camCb.Blit(BuiltinRenderTextureType.None, s_norm, litMat, LitPack);
            s_camCb.IssuePluginEventAndData(NativeBridge.RenderEvent, NativeBridge.EventRtFrame, (IntPtr)b);

            // ---- the sun: the traced visibility goes into its screen-space shadow mask (On keeps
            // the darker of both, Hybrid and RtOnly replace it within the range)
            if (shadows)
                s_lightCb.Blit(BuiltinRenderTextureType.None, BuiltinRenderTextureType.CurrentActive, shadowMat,
                    sm == GraphicsConfig.RtShadowMode.On ? PassMin : PassReplace);
            // The copy runs right after the game's shadow map is drawn and the cascade data just
            // before the mask; the parameters tell the shaders where each field begins.
            if (s_farOn)
            {
                EnsureShadowCopies();
                s_shadowMapCb.Blit(BuiltinRenderTextureType.CurrentActive, s_shadowCopy, shadowMat, PassShadowCopy);
                s_matsCb.Blit(BuiltinRenderTextureType.None, s_shadowMats, shadowMat, PassShadowMats);
                Shader.SetGlobalTexture(s_shadowCopyId, s_shadowCopy);
                Shader.SetGlobalTexture(s_shadowMatsId, s_shadowMats);
                Shader.SetGlobalVector(s_copySizeId, new Vector4(ShadowCopySize, ShadowCopySize, 1f / ShadowCopySize, 1f / ShadowCopySize));
                // The far field starts a little inside the traced end, so the two overlap.
                Shader.SetGlobalVector(s_farParamsId, new Vector4(1f, TracedEnd - FarMargin, QualitySettings.shadowDistance, 0f));
                // The cascade count and shadow distance at the time of recording.
                Shader.SetGlobalVector(s_farCascadesId, new Vector4(QualitySettings.shadowCascades, QualitySettings.shadowDistance, 0f, 0f));
            }
            else
                Shader.SetGlobalVector(s_farParamsId, Vector4.zero);

            // ---- the traced lighting
            if (!lighting)
                return;
            // GI, point lights and specular occlusion go on after deferred lighting; reflections
            // and the history after the final pass.
            if (s_giOn)
                s_litCb.Blit(BuiltinRenderTextureType.None, BuiltinRenderTextureType.CameraTarget, litMat, LitGi);
            if (s_lightsOn)
                s_litCb.Blit(BuiltinRenderTextureType.None, BuiltinRenderTextureType.CameraTarget, litMat, LitLights);
            if (s_giOn)
                s_litCb.Blit(BuiltinRenderTextureType.None, BuiltinRenderTextureType.CameraTarget, litMat, LitSpecOcc);
            if (s_reflOn)
                s_finalCb.Blit(BuiltinRenderTextureType.None, BuiltinRenderTextureType.CameraTarget, litMat, LitReflect);
            // This frame's lighting is kept for the next frame to build on.
            s_finalCb.Blit(BuiltinRenderTextureType.None, s_hist, litMat, LitHistory);
            // OnPostRender reads this to accept the history for the next frame.
            s_histRecorded = true;
            // Without the water quad the water reflections go on after the transparent pass.
            if (s_waterOn && !WaterQuadUsable)
            {
                // Without the quad, water and its glare are drawn over the finished transparent
                // pass.
                s_waterCb.Blit(BuiltinRenderTextureType.None, BuiltinRenderTextureType.CameraTarget, litMat, LitWater);
                s_waterCb.Blit(BuiltinRenderTextureType.None, BuiltinRenderTextureType.CameraTarget, litMat, LitWaterGlare);
            }
        }

        // ---------------------------------------------------------------- globals

        static float WaterLevel()
        {
            // NaN when there is no zone system, which keeps water off.
            if (TestMode)
                return TestWaterLevel;
            ZoneSystem zones = ZoneSystem.instance;
            return zones != null ? zones.m_waterLevel : float.NaN;
        }

        // Wave directions of the water.
        static readonly Vector2[] s_waveDirs =
        {
            new Vector2(1.0312f, 0.3120f).normalized,
            new Vector2(1.0312f, 0.3120f).normalized,
            new Vector2(-0.1230f, 1.1200f).normalized,
            new Vector2(0.4230f, 0.1240f).normalized,
            new Vector2(0.1230f, -0.6400f).normalized,
            new Vector2(-0.5230f, -0.6400f).normalized,
            new Vector2(0.2230f, 0.7400f).normalized,
            new Vector2(0.9230f, -0.2400f).normalized,
            new Vector2(-0.3230f, 0.4400f).normalized,
            new Vector2(0.5312f, -0.8120f).normalized
        };

        /// <summary>
        /// Prefers the game's private water clock so traced waves match the drawn ones; without it
        /// uses the wrapped day time, or Time.time before the network exists.
        /// </summary>
        static float WaterTime()
        {
            if (!s_waterTimeLooked)
            {
                s_waterTimeLooked = true;
                s_waterTimeField = typeof(WaterVolume).GetField("s_waterTime",
                    BindingFlags.NonPublic | BindingFlags.Static);
            }
            try
            {
                if (s_waterTimeField != null)
                    return (float)s_waterTimeField.GetValue(null);
            }
            catch (Exception) { s_waterTimeField = null; }
            return ZNet.instance != null
                ? (float)ZNet.instance.GetWrappedDayTimeSeconds()
                : Time.time;
        }

        // ---------------------------------------------------------------- lighting pass inputs

        // A light's shader colour: colour * intensity in the active colour space,
        // then the colour temperature when the project uses it.
        static Color LightColour(Light l)
        {
            // In a linear project with linear intensity, the colour is converted first and then
            // scaled; otherwise the whole product is converted. Example: grey 0.5 at intensity 2
            // gives about 0.43 the first way and 1.0 the second.
            Color c = l.color * l.intensity;
            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
                c = UnityEngine.Rendering.GraphicsSettings.lightsUseLinearIntensity ? l.color.linear * l.intensity : c.linear;
            // The temperature tint multiplies the result only when the light and the project both
            // use it.
            if (l.useColorTemperature && UnityEngine.Rendering.GraphicsSettings.lightsUseColorTemperature)
                c *= Mathf.CorrelatedColorTemperatureToRGB(l.colorTemperature);
            return c;
        }

        // The ambient light as seven SH vectors.
        static void AmbientSH(Vector4[] o)
        {
            // Flat ambient puts the colour in the constant terms with every other term zero; other
            // modes pack the ambient probe's nine coefficients per channel into seven vectors,
            // with the last vector's w fixed at 1.
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            if (RenderSettings.ambientMode == AmbientMode.Flat)
            {
                // Flat: the ambient colour alone.
                Color c = linear ? RenderSettings.ambientLight.linear : RenderSettings.ambientLight;
                o[0] = new Vector4(0f, 0f, 0f, c.r);
                o[1] = new Vector4(0f, 0f, 0f, c.g);
                o[2] = new Vector4(0f, 0f, 0f, c.b);
                o[3] = o[4] = o[5] = Vector4.zero;
                o[6] = new Vector4(0f, 0f, 0f, 1f);
                return;
            }
            // Otherwise the ambient probe, rescaled to gamma space in a gamma project.
            SphericalHarmonicsL2 probe = RenderSettings.ambientProbe;
            float[] coefMul = { 1f, 1f, 1f };
            for (int c = 0; c < 3; c++)
            {
                // The constant term less coefficient 6, which goes tripled into the second vector.
                float tail = probe[c, 0] - probe[c, 6];
                // A gamma project rescales each channel by the gamma-to-linear ratio of its
                // constant term. Example: 0.2 maps to about 0.48, a factor of about 2.4; near-zero
                // terms keep factor 1 to avoid dividing by zero.
                if (!linear && tail > 1e-6f)
                    coefMul[c] = Mathf.LinearToGammaSpace(tail) / tail;
                o[c] = new Vector4(probe[c, 3], probe[c, 1], probe[c, 2], tail) * coefMul[c];
                o[3 + c] = new Vector4(probe[c, 4], probe[c, 5], 3f * probe[c, 6], probe[c, 7]) * coefMul[c];
            }
            o[6] = new Vector4(probe[0, 8] * coefMul[0], probe[1, 8] * coefMul[1], probe[2, 8] * coefMul[2], 1f);
        }

        // ---------------------------------------------------------------- poll + log

        static void Poll()
        {
            // Rescheduled first, so an early return still waits PollSeconds for the next poll.
            s_nextPoll = Time.unscaledTime + PollSeconds;
            s_status = NativeBridge.RtStatus();
            string state = Get(s_status, "rt2.state");

            // Unavailable is remembered in s_unavailable and blocks Wanted from then on; failed
            // goes through Fail and blocks only the current settings.
            if (state == "unavailable")
            {
                s_unavailable = Get(s_status, "rt2.why");
                Plugin.LogWarning("[RayTracing] not available: " + s_unavailable);
                Deactivate("not available: " + s_unavailable);
                return;
            }
            if (state == "failed")
            {
                Fail(Get(s_status, "rt2.why"));
                return;
            }

            // Logged once per activation, on the first poll that shows shadow traces or lit
            // frames.
            if (!s_tracedOnce && Long(s_status, "rt2.traces") + Long(s_status, "rt2.lit.frames") > 0)
            {
                s_tracedOnce = true;
                Plugin.LogInfo("[RayTracing] first rays traced");
            }

            // Router timings are in microseconds: 2500 becomes 2.5 ms, and a missing key counts as
            // 0.
            float traceMs = Float(s_status, "rt2.gpu.trace_us") / 1000f;
            float sceneMs = (Float(s_status, "rt2.gpu.blas_us") + Float(s_status, "rt2.gpu.tlas_us")) / 1000f;
            float litMs = (Float(s_status, "rt2.gpu.light_us") + Float(s_status, "rt2.gpu.filter_us")) / 1000f;
            // The point light composite counts as lighting.
            float compositeMs = LightsCompositeMs();
            litMs += compositeMs;
            GraphicsConfig.RtShadowMode sm = GraphicsConfig.RtSunShadows.Value;
            // The mode as the status line shows it.
            string shadowStr = sm == GraphicsConfig.RtShadowMode.RtOnly ? "RT only"
                : sm == GraphicsConfig.RtShadowMode.Hybrid ? "Hybrid" : sm == GraphicsConfig.RtShadowMode.On ? "On" : "off";
            List<string> lightingDesc = new List<string>();
            if (s_giOn)
                lightingDesc.Add(GraphicsConfig.RtGlobalIllumination.Value == GraphicsConfig.RtGiMode.AmbientOcclusion ? "AO" : "GI");
            if (s_reflOn)
                lightingDesc.Add("reflections");
            if (s_waterOn)
                lightingDesc.Add("water");
            else if (WaterWanted && s_litWhy.Length == 0)
                lightingDesc.Add("no water here");
            if (s_lightsOn)
                lightingDesc.Add(RtLights.Taken + " point lights"
                    + (compositeMs > 0f ? " (" + compositeMs.ToString("F2") + " ms to light them)" : ""));
            else if (LightsWanted && s_litWhy.Length == 0)
                lightingDesc.Add("no point lights near");
            if (s_hitLightsOn)
                lightingDesc.Add(RtLights.Listed + " lights in reflections");
            // Either the active features at their resolution, or the reason lighting is waiting,
            // or nothing when no lighting is wanted.
            string lighting = lightingDesc.Count > 0
                ? string.Join(" + ", lightingDesc) + " at " + GraphicsConfig.RtLightingResolution.Value.ToString().ToLowerInvariant() + " resolution"
                : (LightingWanted ? "lighting " + s_litWhy : "");
            // Traced objects are instances less proxies; in Hybrid the proxies are listed as
            // keeping the game's shadow.
            string line = "shadows " + shadowStr + (lighting.Length > 0 ? ", " + lighting : "")
                + ", " + state + ": " + (RtScene.Instances - RtScene.Proxies)
                + " objects traced"
                + (RtScene.Skinned > 0
                    ? " (" + RtScene.Skinned + " skinned: characters)" : "")
                + ", range " + Range.ToString("0") + " m"
                + (sm == GraphicsConfig.RtShadowMode.Hybrid
                    ? " • " + RtScene.Proxies + " not traced (the game's shadow)" : "");
            line += Long(s_status, "rt2.instances.pending") > 0
                ? " (" + Get(s_status, "rt2.instances.pending") + " waiting for their mesh)" : "";
            // Memory in MB is total bytes over 1048576.
            line += " • " + Get(s_status, "rt2.meshes") + " meshes, "
                + Long(s_status, "rt2.tris").ToString("N0") + " triangles • "
                + (Long(s_status, "rt2.mem.total_bytes") / 1048576f).ToString("F0") + " MB"
                + " • GPU " + traceMs.ToString("F2") + " ms shadows + " + litMs.ToString("F2") + " ms lighting"
                + " + " + sceneMs.ToString("F2") + " ms scene"
                + (s_farOn ? " • far field on" : "");
            if (s_depthCheck.Summary.Length > 0)
                line += " • " + s_depthCheck.Summary;
            if (RtAlphaMasks.Ready + RtAlphaMasks.Waiting > 0)
                line += " • leaves: " + Get(s_status, "rt2.alpha.instances") + " with "
                    + RtAlphaMasks.Ready + " alpha masks"
                    + (RtAlphaMasks.Waiting > 0 ? " (" + RtAlphaMasks.Waiting + " being made)" : "");
            if (RtScene.GpuReadbacks + RtScene.GpuReadbacksWaiting > 0)
                line += " • " + RtScene.GpuReadbacks + " meshes read from the GPU"
                    + (RtScene.GpuReadbacksWaiting > 0 ? " (" + RtScene.GpuReadbacksWaiting + " waiting)" : "");
            if (RtScene.SkippedNonReadable > 0)
                line += " • " + RtScene.SkippedNonReadable + " meshes not traceable";
            // Tells the user why shadows are wanted but not drawn.
            if (ShadowsWanted && !s_lastLightCasts)
                line += " • the sun casts no shadows right now";
            StatusLine = line;
            // A shorter form for places with little room, summing shadow, lighting and scene
            // milliseconds.
            Summary = "shadows " + shadowStr
                + (lighting.Length > 0 ? ", " + lighting : "")
                + ", " + state + ", " + (RtScene.Instances - RtScene.Proxies) + " objects, "
                + (Long(s_status, "rt2.mem.total_bytes") / 1048576f).ToString("F0") + " MB, "
                + (traceMs + litMs + sceneMs).ToString("F2") + " ms per frame";

            // The long diagnostic line is written to the log every LogSeconds.
            if (Time.unscaledTime >= s_nextLog)
            {
                s_nextLog = Time.unscaledTime + LogSeconds;
                Plugin.LogInfo("[RayTracing] " + line + " • roots " + RtScene.RootCount + ", meshes known "
                    + RtScene.MeshCount + ", uploads waiting " + RtScene.UploadsWaiting + ", rejected "
                    + RtScene.MeshesRejected + ", router CPU "
                    + (Float(s_status, "rt2.cpu.event_us") / 1000f).ToString("F2") + " ms, shadow max "
                    + (Float(s_status, "rt2.gpu.trace_us_max") / 1000f).ToString("F2") + " ms"
                    + " • lighting: rays " + (Float(s_status, "rt2.gpu.light_us") / 1000f).ToString("F2")
                    + " ms (max " + (Float(s_status, "rt2.gpu.light_us_max") / 1000f).ToString("F2")
                    + "), filter " + (Float(s_status, "rt2.gpu.filter_us") / 1000f).ToString("F2")
                    + " ms, point light composite " + compositeMs.ToString("F2") + " ms ("
                    + RtLights.Taken + " lights), "
                    + Get(s_status, "rt2.lit.size") + ", frames "
                    + Get(s_status, "rt2.lit.frames") + ", skipped "
                    + Get(s_status, "rt2.lit.skipped") + ", records " + Get(s_status, "rt2.records")
                    + ", materials " + Get(s_status, "rt2.mat.count") + " (" + RtMaterials.Ready
                    + " tiles, " + RtMaterials.Waiting + " waiting, " + RtMaterials.Failed + " without), material sets "
                    + Get(s_status, "rt2.mat.sets") + ", unknown " + Get(s_status, "rt2.mat.unknown")
                    + ", swaying " + Get(s_status, "rt2.sway.instances")
                    + ", read back from the GPU " + RtScene.GpuReadbacks + " (" + RtScene.GpuReadbacksWaiting
                    + " waiting, " + RtScene.GpuReadbackFailed + " failed)"
                    + ", re-read after texture changes: " + RtMaterials.Recaptured + " materials, " + RtAlphaMasks.Recaptured + " masks"
                    + " • skinned " + RtScene.Skinned + " (in the TLAS " + Get(s_status, "rt2.instances.skinned")
                    + "), fetch " + RtScene.SkinFetchUs.ToString("F0") + " us/frame, no buffer " + RtScene.SkinFetchNull
                    + ", router skin builds " + Get(s_status, "rt2.skin.builds")
                    + " refits " + Get(s_status, "rt2.skin.refits")
                    + " refused " + Get(s_status, "rt2.skin.refused")
                    + " access failed " + Get(s_status, "rt2.skin.access_failed"));
            }
        }

        // ---------------------------------------------------------------- frame state

        static string s_litWhy = "";   // why the lighting found nothing to do
        /// <summary>
        /// Whether the first-rays message has been logged since Activate.
        /// </summary>
        static bool s_tracedOnce;
        static bool s_giOn, s_reflOn, s_lightsOn, s_waterOn;   // what this frame's lighting does
        static bool s_histRecorded;    // did this frame's lit pass record the history?
        /// <summary>
        /// Listed, not taken over, lights that the traced GI, reflections or water see in their
        /// hits.
        /// </summary>
        static bool s_hitLightsOn;
        static IntPtr s_stampBefore, s_stampAfter;
        /// <summary>
        /// Whether KeepReplacedEffects switched off SSR, Amplify SSAO or post-processing AO, and
        /// whether that AO was on before.
        /// </summary>
        static bool s_ssrTaken, s_aoTaken;
        static bool s_ppAoTaken, s_ppAoWas;

        // GPU milliseconds of the point light composite.
        internal static float LightsCompositeMs()
        {
            // Zero unless lights were taken over in the last frame.
            if (!s_lightsOn)
                return 0f;
            return Float(s_status, "rt2.gpu.composite_us") / 1000f;
        }

        // GPU milliseconds of the last frame from everything this class drives.
        public static float GpuMsPerFrame
        {
            get
            {
                // Zero while inactive; otherwise the sum of the last poll's timings, so it can lag
                // by up to PollSeconds.
                if (!Active)
                    return 0f;
                return (Float(s_status, "rt2.gpu.trace_us") + Float(s_status, "rt2.gpu.light_us")
                    + Float(s_status, "rt2.gpu.filter_us") + Float(s_status, "rt2.gpu.blas_us")
                    + Float(s_status, "rt2.gpu.tlas_us")) / 1000f + LightsCompositeMs();
            }
        }

        // ---------------------------------------------------------------- small helpers

        static string Get(Dictionary<string, string> d, string key)
        {
            // "?" marks a missing key in status text.
            string v;
            return d.TryGetValue(key, out v) ? v : "?";
        }

        /// <summary>
        /// Missing or unparsable values count as 0; invariant culture keeps parsing independent of
        /// the user's locale.
        /// </summary>
        static long Long(Dictionary<string, string> d, string key)
        {
            string v;
            long r;
            return d.TryGetValue(key, out v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : 0;
        }

        static float Float(Dictionary<string, string> d, string key)
        {
            string v;
            float r;
            return d.TryGetValue(key, out v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : 0f;
        }

        // If the game died while ray tracing was running, the next launch switches it off.
        static string MarkerPath { get { return Path.Combine(Paths.CachePath, "GraphicsOverdrive", "rt-shadows-state.txt"); } }

        /// <summary>
        /// Only an "active" marker while some feature is wanted switches every traced feature off
        /// and explains why; the marker is then set to clean, so the check fires once.
        /// </summary>
        static void CheckCrashMarker()
        {
            try
            {
                string path = MarkerPath;
                if (File.Exists(path) && File.ReadAllText(path).Trim() == "active" &&
                    (ShadowsWanted || LightingWanted))
                {
                    GraphicsConfig.RtSunShadows.Value = GraphicsConfig.RtShadowMode.Off;
                    if (GraphicsConfig.RtGlobalIllumination != null)
                        GraphicsConfig.RtGlobalIllumination.Value = GraphicsConfig.RtGiMode.Off;
                    if (GraphicsConfig.RtReflections != null)
                        GraphicsConfig.RtReflections.Value = false;
                    if (GraphicsConfig.RtWaterReflections != null)
                        GraphicsConfig.RtWaterReflections.Value = false;
                    if (GraphicsConfig.RtPointLights != null)
                        GraphicsConfig.RtPointLights.Value = false;
                    s_offReason = "switched off: the game did not close cleanly last time while ray tracing ran"
                        + " (switch it on again to retry)";
                    Plugin.LogWarning("[RayTracing] " + s_offReason);
                }
                // Written clean whatever was found, until Activate writes active again.
                WriteMarker("clean");
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[RayTracing] crash marker not readable: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the folder as needed; failures are ignored so a marker problem never stops
        /// tracing.
        /// </summary>
        static void WriteMarker(string state)
        {
            try
            {
                string path = MarkerPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, state + "\n");
            }
            catch (Exception) { }
        }
    }
}
