/*
 * Runs the game's sun shadows and traced lighting through a native router, one rendered frame at a
 * time. Tick calls Wanted to decide whether the feature should run, switches it on or off, follows
 * the game camera and sun, sizes the render textures and polls the router's status into StatusLine
 * and Summary. Activate hooks Camera.onPreCull, onPreRender and onPostRender and attaches command
 * buffers to the camera and the light; the callbacks act only for the tracked camera. Deactivate
 * detaches all of it and sets s_stopping, so StopStep can end the stop over the following frames.
 * Fail stores the settings key, which keeps the feature off until a setting changes. A marker file
 * reads "active" while tracing runs and "clean" after a normal stop, so the next start can switch
 * the settings off after an unclean exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GraphicsOverdrive.Native
{
    public static partial class RtShadows
    {
        /// <summary>
        /// The full status text. Poll builds it while running; while inactive, Tick sets it to the
        /// reason from Wanted.
        /// </summary>
        public static string StatusLine { get; private set; } = "";
        /// <summary>
        /// The short form of the status, shown where a single line fits. It stays "off" until the
        /// first Tick runs.
        /// </summary>
        public static string Summary { get; private set; } = "off";
        /// <summary>
        /// Set by Activate and cleared by Deactivate and Shutdown. Every camera callback and Tick's
        /// per-frame work returns early while it is false.
        /// </summary>
        public static bool Active { get; private set; }

        // While on, the game's own screen-space reflections are held off (see KeepReplacedEffects).
        public static bool ReflectionsActive
        {
            get { return Active && s_reflOn; }
        }

        /// <summary>
        /// True only while running and while the GI is drawing. KeepReplacedEffects reads it to
        /// decide whether the game's ambient occlusion stays off.
        /// </summary>
        public static bool GiActive
        {
            get { return Active && s_giOn; }
        }

        /// <summary>
        /// Becomes false as soon as Active does, because Deactivate clears s_lightsOn as well.
        /// </summary>
        public static bool PointLightsActive
        {
            get { return Active && s_lightsOn; }
        }

        /// <summary>
        /// Becomes false as soon as Active does, because Deactivate clears s_waterOn as well.
        /// </summary>
        public static bool WaterActive
        {
            get { return Active && s_waterOn; }
        }

        /// <summary>
        /// The reason passed to Fail. Wanted shows it for as long as the settings still match
        /// s_failedKey.
        /// </summary>
        static string s_failure = "";
        /// <summary>
        /// The router's own reason, set by Poll when the state is "unavailable". While it is
        /// non-empty, Wanted refuses to start, whatever the settings are.
        /// </summary>
        static string s_unavailable = "";
        /// <summary>
        /// Set by CheckCrashMarker. Wanted shows it while every feature is off, and clears it the
        /// first time any feature is wanted again.
        /// </summary>
        static string s_offReason = "";
        /// <summary>
        /// The frame of the last scene submit. OnPreCull submits at most once per frame even if the
        /// camera culls more than once; Activate resets it to -1.
        /// </summary>
        static int s_lastSubmitFrame = -1;

        // Whether the sun is casting right now.
        static bool s_lastLightCasts = true;

        // A camera to use instead of the game's, for the offscreen test.
        internal static Camera TestCamera;

        // A light to use instead of the sun, for the offscreen test.
        internal static Light TestLight;

        // Set while the offscreen test renders: no world, player or device check is needed then.
        internal static bool TestMode;

        // The router's numbers, as of the last poll.
        static Dictionary<string, string> s_status = new Dictionary<string, string>();

        // Why the lighting is not drawing, empty when it is.
        static string s_litWhy = "";

        // The test case's wind.
        internal static Vector4 TestWind;

        /// <summary>
        /// The frame in which the history texture was last recorded. -10 means there is none, and
        /// Activate and new lighting textures reset it to that.
        /// </summary>
        static int s_histFrame = -10;
        /// <summary>
        /// When set, OnPostRender stores the current frame in s_histFrame.
        /// </summary>
        static bool s_histRecorded;

        static nint s_stampBefore;
        static nint s_stampAfter;

        // Whether the screen-space reflections and ambient occlusion were taken by the ray tracing, so
        // the log gets one line when it starts doing that, not a line every frame.
        static bool s_ssrTaken;
        /// <summary>
        /// Does for the AmplifyOcclusionEffect component what s_ssrTaken does for reflections: the
        /// log gets one line, and the component is switched back on only once.
        /// </summary>
        static bool s_aoTaken;

        // The game's ambient occlusion is a post-processing effect, one per camera, not the component
        // Ssao.cs manages globally. Turning the traced GI on turns it off on the camera (the old saved
        // state goes back with the GI setting), because its darkening under every object is multiplied
        // with the traced occlusion and showed as a dark outline around things.
        static bool s_ppAoTaken;
        /// <summary>
        /// Whether the camera's post-processing AO was enabled when it was taken. It is only set to
        /// true at that moment, and it is put back, then cleared, when the GI goes off.
        /// </summary>
        static bool s_ppAoWas;

        /// <summary>
        /// The number of frame blocks in the native ring. NextBlock cycles through them in order.
        /// </summary>
        const int RingSize = 4;

        const float AnchorCell = 64f;
        const uint MemoryCapMB = 1024u;
        const uint MaxBuildTriangles = 250000u;
        const float NormalBias = 0.02f;
        const float NormalBiasPerM = 0.002f;
        const float FadeStart = 0.85f;
        const float GiRayLength = 64f;
        const float AoRayLength = 32f;
        const float ReflRayLength = 200f;
        const float ReflMinSmoothness = 0.4f;

        /// <summary>
        /// The tracing radius in metres, clamped to 20..150. A setting of 300 gives 150 and a
        /// setting of 10 gives 20. It is used for scene gathering, point lights and the status
        /// text.
        /// </summary>
        static float Range =>
            Mathf.Clamp(GraphicsConfig.RtRangeMeters.Value, 20, 150);

        /// <summary>
        /// Any sun shadow mode other than Off counts as wanted.
        /// </summary>
        static bool ShadowsWanted => GraphicsConfig.RtSunShadows.Value != GraphicsConfig.RtShadowMode.Off;

        // The lighting features behind the ray tracing setting.
        static bool GiWanted =>
            GraphicsConfig.RtGlobalIllumination != null &&
            GraphicsConfig.RtGlobalIllumination.Value != GraphicsConfig.RtGiMode.Off;

        /// <summary>
        /// Entries that are not bound count as off, so these checks never touch a null setting.
        /// </summary>
        static bool ReflWanted =>
            GraphicsConfig.RtReflections != null && GraphicsConfig.RtReflections.Value;

        static bool LightsWanted =>
            GraphicsConfig.RtPointLights != null && GraphicsConfig.RtPointLights.Value;

        static bool WaterWanted =>
            GraphicsConfig.RtWaterReflections != null && GraphicsConfig.RtWaterReflections.Value;

        /// <summary>
        /// Any one of the four features is enough. This decides whether EnsureTextures keeps the
        /// reduced-size lighting textures.
        /// </summary>
        static bool LightingWanted => GiWanted || ReflWanted || LightsWanted || WaterWanted;

        // Screen pixels per lighting pixel along each side (the menu setting): 1, 2 or 4.
        static int Scale
        {
            // A null setting, or any value other than Full or Quarter, gives 2. At 2, a 1920 x
            // 1080 camera gets 960 x 540 lighting textures.
            get
            {
                if (GraphicsConfig.RtLightingResolution != null)
                {
                    if (GraphicsConfig.RtLightingResolution.Value == GraphicsConfig.RtResolution.Full)
                    {
                        return 1;
                    }

                    if (GraphicsConfig.RtLightingResolution.Value == GraphicsConfig.RtResolution.Quarter)
                    {
                        return 4;
                    }
                }

                return 2;
            }
        }

        /// <summary>
        /// The scale the lighting textures were last made with. LightingReady divides by this, not
        /// by the current setting, so a changed setting is only seen once EnsureTextures has remade
        /// the textures.
        /// </summary>
        static int s_texScale = 2;

        /// <summary>
        /// Shader property IDs are looked up once. DetachLight sets _GoFarParams to zero when it
        /// lets go of the light.
        /// </summary>
        static readonly int s_shadowCopyId = Shader.PropertyToID("_GoShadowCopy");
        static readonly int s_shadowMatsId = Shader.PropertyToID("_GoShadowMats");
        static readonly int s_copySizeId = Shader.PropertyToID("_GoCopySize");
        static readonly int s_farParamsId = Shader.PropertyToID("_GoFarParams");
        static readonly int s_farCascadesId = Shader.PropertyToID("_GoFarCascades");

        /// <summary>
        /// Its summary is added to the status line in Poll. Activate resets it and tells it to
        /// ignore the player in test mode.
        /// </summary>
        static readonly DepthChecker s_depthCheck = new DepthChecker("[RayTracing]");

        // Called every rendered frame, with the switches applied.
        public static void Tick()
        {
            if (GraphicsConfig.RtSunShadows == null)      // settings not bound
            {
                return;
            }

            // Whatever this module turned off has to come back this frame even when the settings ask
            // for it to stay off: the game would otherwise shade the world without its own lighting.
            RtLights.Restore();

            try
            {
                // The crash marker is checked once, on the first Tick with bound settings. It runs
                // before Wanted, so settings switched off here already count in this frame.
                if (!s_startupChecked)
                {
                    s_startupChecked = true;
                    CheckCrashMarker();
                }

                // A stop begun by Deactivate goes on here, one step per frame, until it is done.
                if (s_stopping)
                {
                    StopStep();
                }

                string why;
                // Activate and Deactivate run only when the wanted state differs from the current
                // one, so each runs once per change.
                bool wanted = Wanted(out why);
                if (wanted && !Active)
                {
                    Activate();
                }
                else if (!wanted && Active)
                {
                    Deactivate(why);
                }

                // While inactive, both status texts are the reason, for example "waiting for a
                // world".
                if (!Active)
                {
                    StatusLine = why;
                    Summary = why;
                    return;
                }

                Camera cam = FindCamera();
                // The command buffers move to the new camera. DetachCamera must run before the
                // assignment, because it removes them from the old s_cam and then sets s_cam to
                // null.
                if (cam != s_cam)
                {
                    DetachCamera();
                    s_cam = cam;
                    AttachCamera();
                }

                Light light = FindLight();
                // Same order as for the camera: the buffers come off the old sun before s_light is
                // replaced.
                if (light != s_light)
                {
                    DetachLight();
                    s_light = light;
                    AttachLight();
                }

                bool lightingWanted = LightingWanted;
                // Texture sizes follow the camera's pixel size every frame. EnsureTextures returns
                // at once when nothing changed.
                EnsureTextures(s_cam.pixelWidth, s_cam.pixelHeight, lightingWanted, Scale);

                // Held every frame: the game re-enables its own screen-space reflections itself when its
                // graphics settings change, even while the traced ones are drawing.
                KeepReplacedEffects();

                // The scene, from the game's own renderers every frame (see RtScene). GPU work and the
                // readbacks behind it take several frames, so none of that blocks this.
                RtScene.Tick(s_cam.transform.position, Range);
                // A refused scene update stops everything through Fail, and the status poll is
                // skipped for this frame.
                if (RtScene.FlushFailed)
                {
                    Fail("the router refused scene updates (its queue was full)");
                    return;
                }

                // Polls every PollSeconds of unscaled time, so pausing or a changed time scale
                // does not change the rate.
                if (Time.unscaledTime >= s_nextPoll)
                {
                    Poll();
                }
            }
            catch (Exception e)
            {
                // An exception only leads to Fail while running. While inactive it is swallowed,
                // and the next Tick tries again.
                if (Active)
                {
                    Fail("unexpected error: " + e.Message);
                }
            }
        }

        // Lets go of the cameras, the light and the hooks when the mod is unloaded.
        public static void Shutdown()
        {
            // Restores the lights first, then lets go of the camera, the light and the scene, and
            // unhooks the callbacks. Every exception is swallowed, so unloading always finishes.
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

                // Writes "clean" only when the settings are bound, so a normal unload is not taken
                // for a crash at the next start.
                if (GraphicsConfig.RtSunShadows != null)
                {
                    WriteMarker("clean");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// These record which traced features drew, as Poll lists them. Deactivate clears all of
        /// them at once.
        /// </summary>
        static bool s_giOn;
        static bool s_reflOn;
        static bool s_lightsOn;
        static bool s_waterOn;

        // The ambient light as AmbientSH writes it.
        static readonly Vector4[] s_sh = new Vector4[7];

        // The ring position: the router takes a new one, so the readback can be up to three frames late
        // without touching a buffer the GPU can still be copying from.
        static unsafe RtAbi.RtFrameBlock* NextBlock()
        {
            // The offset is (counter % 4) * blockSize. A counter of 5 gives slot 1, which is
            // s_blocks + blockSize. The modulo is taken on the ulong before the cast, so the slot
            // always stays within 0..3.
            IntPtr block = IntPtr.Add(s_blocks, (int)(s_blockCounter % RingSize) * s_blockSize);
            s_blockCounter++;
            return (RtAbi.RtFrameBlock*)block;
        }

        static readonly CommandBuffer[] s_litCbs = new CommandBuffer[4];

        // The point lights' composite on the GPU, in milliseconds.
        internal static float LightsCompositeMs()
        {
            // The router reports microseconds, so "1250" gives 1.25 ms. A missing or unparseable
            // entry gives 0, and so does lights off.
            if (!s_lightsOn) return 0f;
            return Float(s_status, "rt2.gpu.composite_us") / 1000f;
        }

        static void OnPreCull(Camera cam)
        {
            // Fires for every camera. Any camera but the tracked one has the point light changes
            // suspended while it culls, and OnPostRender resumes them.
            if (cam != s_cam)
            {
                RtLights.Suspend();
                return;
            }

            // Only the first cull of the tracked camera in a frame submits the scene.
            if (!Active || cam == null || Time.frameCount == s_lastSubmitFrame)
            {
                return;
            }

            s_lastSubmitFrame = Time.frameCount;
            try
            {
                RtScene.SubmitFrame((ulong)Time.frameCount);
                // The point lights are prepared only when they are wanted and LightingReady
                // confirms that the shader and the textures match the camera.
                RtLights.BeforeRender(s_cam.transform.position, Range, LightsWanted && LightingReady(cam));
            }
            catch (System.Exception e)
            {
                // The lights are put back before Fail, so the game never renders with them half
                // changed.
                RtLights.Restore();
                Fail("scene update failed: " + e.Message);
            }
        }

        static void OnPreRender(Camera cam)
        {
            if (!Active || cam == null || cam != s_cam)
            {
                return;
            }

            try
            {
                RecordFrame(cam);
            }
            catch (Exception e)
            {
                // Every buffer is emptied, so nothing that was recorded before the exception runs
                // this frame.
                s_camCb?.Clear();
                s_lightCb?.Clear();
                s_litCb?.Clear();
                s_finalCb?.Clear();
                RtLights.Restore();
                Fail("frame setup failed: " + e.Message);
            }
        }

        static void OnPostRender(Camera cam)
        {
            // For the tracked camera the frame is over: the light's buffer is emptied, the skin
            // wrappers go, the lights are restored and the history frame is noted.
            if (cam != null && cam == s_cam)
            {
                s_lightCb?.Clear();
                RtScene.DisposeSkinWrappers();
                RtLights.Restore();
                if (s_histRecorded)
                {
                    s_histFrame = Time.frameCount;
                }
            }
            else
            {
                // Every other camera: put back what was suspended for its culling.
                RtLights.Resume();
            }
        }

        // True when it is worth recording the lighting work for this camera: the lighting shader is
        // there, the camera renders HDR, and the textures the lit pass reads exist at this size.
        static bool LightingReady(Camera cam)
        {
            // Rounds up like EnsureTextures does: a 1921-pixel width at scale 2 gives (1921 + 1) /
            // 2 = 961. The check fails while the textures are sized for another scale or another
            // camera size.
            int div = s_texScale;
            int hw = (cam.pixelWidth + div - 1) / div, hh = (cam.pixelHeight + div - 1) / div;
            return DepthCopy.RtLightingMaterial != null && cam.allowHDR &&
                   s_norm != null && s_norm.width == hw && s_norm.height == hh &&
                   s_normPtr != IntPtr.Zero && s_histPtr != IntPtr.Zero && s_giPtr != IntPtr.Zero &&
                   s_reflPtr != IntPtr.Zero && s_waterPtr != IntPtr.Zero && s_lvisPtr != IntPtr.Zero;
        }

        // The water level for the offscreen test (the test world has no zone system).
        internal static float TestWaterLevel = float.NaN;

        /// <summary>
        /// NaN when there is no zone system outside the test.
        /// </summary>
        static float WaterLevel()
        {
            if (TestMode)
            {
                return TestWaterLevel;
            }

            ZoneSystem zs = ZoneSystem.instance;
            return zs != null ? zs.m_waterLevel : float.NaN;
        }

        static float WaterTime()
        {
            // The private field is looked up by reflection only once. If reading it throws, it is
            // dropped and the fallback below is used from then on.
            if (!s_waterTimeLooked)
            {
                s_waterTimeLooked = true;
                s_waterTimeField = typeof(WaterVolume).GetField("s_waterTime",
                    BindingFlags.Static | BindingFlags.NonPublic);
            }

            try
            {
                if (s_waterTimeField != null)
                {
                    return (float)s_waterTimeField.GetValue(null);
                }
            }
            catch (System.Exception)
            {
                s_waterTimeField = null;
            }

            // The fallback is the network day time in seconds, or Unity's scaled time when there
            // is no ZNet.
            return ZNet.instance != null ? (float)ZNet.instance.GetWrappedDayTimeSeconds() : Time.time;
        }

        static FieldInfo s_waterTimeField;
        static bool s_waterTimeLooked;

        // The water's wave directions.
        static readonly Vector2[] s_waveDirs =
        {
            new Vector2(1.0312f, 0.312f).normalized, new Vector2(1.0312f, 0.312f).normalized,
            new Vector2(-0.123f, 1.12f).normalized, new Vector2(0.423f, 0.124f).normalized,
            new Vector2(0.123f, -0.64f).normalized, new Vector2(-0.523f, -0.64f).normalized,
            new Vector2(0.223f, 0.74f).normalized, new Vector2(0.923f, -0.24f).normalized,
            new Vector2(-0.323f, 0.44f).normalized, new Vector2(0.5312f, -0.812f).normalized,
        };

        // The light's colour the way the game's own lighting uses it: in linear space when the project
        // is, and with the intensity and the colour temperature.
        static Color LightColour(Light l)
        {
            // With linear intensity, the colour is made linear first and then multiplied: a
            // channel of 0.5 at intensity 2 gives about 0.214 * 2 = 0.43. Otherwise the product is
            // made linear: 1.0 stays 1.0.
            Color c = l.color * l.intensity;
            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                c = GraphicsSettings.lightsUseLinearIntensity ? l.color.linear * l.intensity : c.linear;
            }

            if (l.useColorTemperature && GraphicsSettings.lightsUseColorTemperature)
            {
                // Applied only when both the light and the project use colour temperature, the
                // same condition the game's lighting uses.
                c *= Mathf.CorrelatedColorTemperatureToRGB(l.colorTemperature);
            }

            return c;
        }

        // The ambient light as three degree-one spherical harmonics and a constant (a = DC, b = y, c =
        // z, d = x) in the final pass's space, in gamma space. The projection is linear, so a scene
        // with sources other than the sky sums into the same SH. A flat ambient becomes no directions.
        static void AmbientSH(Vector4[] o)
        {
            bool lin = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // A flat ambient puts its colour into the constant term only. All other coefficients
            // are zero, and o[6] keeps w = 1.
            if (RenderSettings.ambientMode == AmbientMode.Flat)
            {
                Color flat = lin ? RenderSettings.ambientLight.linear : RenderSettings.ambientLight;
                o[0] = new Vector4(0, 0, 0, flat.r);
                o[1] = new Vector4(0, 0, 0, flat.g);
                o[2] = new Vector4(0, 0, 0, flat.b);
                o[3] = o[4] = o[5] = Vector4.zero;
                o[6] = new Vector4(0, 0, 0, 1);
                return;
            }

            SphericalHarmonicsL2 p = RenderSettings.ambientProbe;
            // A per-channel scale that is 1 in a linear project. In a gamma project it brings the
            // whole channel to gamma space.
            float[] lambda = { 1.0f, 1.0f, 1.0f };
            for (int c = 0; c < 3; c++)
            {
                // The packing matches Unity's SHAr/SHBr/SHC shader constants: o[c] holds
                // coefficients 3, 1 and 2 with the constant, o[3 + c] holds 4, 5, three times 6,
                // and 7, and o[6] holds 8 for each channel.
                float dc = p[c, 0] - p[c, 6];
                if (!lin && dc > 1e-6f)
                {
                    // The constant 0.5 becomes about 0.735 in gamma, so lambda is about 1.47 and
                    // every term of that channel grows by it. At or below 1e-6 the division is
                    // skipped and lambda stays 1.
                    lambda[c] = Mathf.LinearToGammaSpace(dc) / dc;
                }

                o[c] = new Vector4(p[c, 3], p[c, 1], p[c, 2], dc) * lambda[c];
                o[3 + c] = new Vector4(p[c, 4], p[c, 5], 3f * p[c, 6], p[c, 7]) * lambda[c];
            }

            o[6] = new Vector4(p[0, 8] * lambda[0], p[1, 8] * lambda[1], p[2, 8] * lambda[2], 1f);
        }

        // What it costs: the GPU work is in the router's own numbers, the rest is the scene built for
        // it on the CPU.
        static void Poll()
        {
            // The next poll is scheduled before anything else, so an early return below still
            // waits the full interval.
            s_nextPoll = Time.unscaledTime + PollSeconds;
            s_status = NativeBridge.RtStatus();

            string state = Get(s_status, "rt2.state");
            // Unavailable is not a failure: Deactivate runs without a failed key, and
            // s_unavailable keeps Wanted refusing from then on.
            if (state == "unavailable")
            {
                s_unavailable = Get(s_status, "rt2.why");
                Plugin.LogWarning("[RayTracing] not available: " + s_unavailable);
                Deactivate("not available: " + s_unavailable);
                return;
            }

            // A router failure goes through Fail, so it stays off until a ray tracing setting
            // changes.
            if (state == "failed")
            {
                Fail(Get(s_status, "rt2.why"));
                return;
            }

            // Logged once per activation, because Activate resets s_tracedOnce. Either shadow
            // traces or lit frames count.
            if (!s_tracedOnce && (Long(s_status, "rt2.traces") + Long(s_status, "rt2.lit.frames")) > 0)
            {
                s_tracedOnce = true;
                Plugin.LogInfo("[RayTracing] first rays traced");
            }

            // Router timings arrive in microseconds and are shown in milliseconds. Missing keys
            // count as 0.
            float traceMs = Float(s_status, "rt2.gpu.trace_us") / 1000f;
            float buildMs = (Float(s_status, "rt2.gpu.blas_us") + Float(s_status, "rt2.gpu.tlas_us")) / 1000f;
            float lightMs = (Float(s_status, "rt2.gpu.light_us") + Float(s_status, "rt2.gpu.filter_us")) / 1000f
                            + LightsCompositeMs();
            GraphicsConfig.RtShadowMode mode = GraphicsConfig.RtSunShadows.Value;
            string modeText = mode == GraphicsConfig.RtShadowMode.RtOnly ? "RT only"
                              : mode == GraphicsConfig.RtShadowMode.Hybrid ? "Hybrid"
                              : mode == GraphicsConfig.RtShadowMode.On ? "On" : "off";

            // The features that drew are listed first. A wanted feature that did not draw shows
            // why only when no general lighting reason is set in s_litWhy.
            List<string> taken = new List<string>();
            if (s_giOn)
            {
                taken.Add(GraphicsConfig.RtGlobalIllumination.Value == GraphicsConfig.RtGiMode.AmbientOcclusion
                              ? "AO" : "GI");
            }

            if (s_reflOn)
            {
                taken.Add("reflections");
            }

            if (s_waterOn)
            {
                taken.Add("water");
            }
            else if (WaterWanted && s_litWhy.Length == 0)
            {
                taken.Add("no water here");
            }

            if (s_lightsOn)
            {
                taken.Add(RtLights.Taken + " point lights"
                          + (LightsCompositeMs() > 0 ? " (" + LightsCompositeMs().ToString("F2") + " ms to light them)" : ""));
            }
            else if (LightsWanted && s_litWhy.Length == 0)
            {
                taken.Add("no point lights near");
            }

            // With GI at full resolution, for example, this gives "GI at full resolution". With
            // nothing drawing but lighting wanted, it is "lighting " plus the reason; otherwise it
            // is empty.
            string lightingText = taken.Count > 0
                                ? string.Join(" + ", taken) + " at " +
                                  GraphicsConfig.RtLightingResolution.Value.ToString().ToLowerInvariant() +
                                  " resolution"
                                : (LightingWanted ? "lighting " + s_litWhy : "");

            // Traced objects are all instances minus proxies. In Hybrid mode the proxies are
            // listed on their own, as the ones shaded by the game's shadow.
            string line = "shadows " + modeText +
                          (lightingText.Length > 0 ? ", " + lightingText : "") +
                          ", " + state + ": " + (RtScene.Instances - RtScene.Proxies) + " objects traced" +
                          (RtScene.Skinned > 0 ? " (" + RtScene.Skinned + " skinned: characters)" : "") +
                          ", range " + Range.ToString("0") + " m" +
                          (mode == GraphicsConfig.RtShadowMode.Hybrid
                              ? " • " + RtScene.Proxies + " not traced (the game's shadow)"
                              : "") +
                          (Long(s_status, "rt2.instances.pending") > 0
                              ? " (" + Get(s_status, "rt2.instances.pending") + " waiting for their mesh)"
                              : "") +
                          " • " + Get(s_status, "rt2.meshes") + " meshes, " +
                          Long(s_status, "rt2.tris").ToString("N0") + " triangles" +
                          " • " + (Long(s_status, "rt2.mem.total_bytes") / (1024f * 1024f)).ToString("F0") + " MB" +
                          " • GPU " + traceMs.ToString("F2") + " ms shadows + " + lightMs.ToString("F2") +
                          " ms lighting + " + buildMs.ToString("F2") + " ms scene" +
                          (s_farOn ? " • far field on" : "");
            // Each of the extra parts below is added only when it has something non-zero to show.
            if (s_depthCheck.Summary.Length > 0)
            {
                line += " • " + s_depthCheck.Summary;
            }

            if (RtAlphaMasks.Ready + RtAlphaMasks.Waiting > 0)
            {
                line += " • leaves: " + Get(s_status, "rt2.alpha.instances") + " with " +
                        RtAlphaMasks.Ready + " alpha masks" +
                        (RtAlphaMasks.Waiting > 0 ? " (" + RtAlphaMasks.Waiting + " being made)" : "");
            }

            if (RtScene.GpuReadbacks + RtScene.GpuReadbacksWaiting > 0)
            {
                line += " • " + RtScene.GpuReadbacks + " meshes read from the GPU" +
                        (RtScene.GpuReadbacksWaiting > 0 ? " (" + RtScene.GpuReadbacksWaiting + " waiting)" : "");
            }

            if (RtScene.SkippedNonReadable > 0)
            {
                line += " • " + RtScene.SkippedNonReadable + " meshes not traceable";
            }

            // Set from the sun's casting state. With shadows wanted but the sun not casting, the
            // status says so instead of looking broken.
            if (ShadowsWanted && !s_lastLightCasts)
            {
                line += " • the sun casts no shadows right now";
            }

            StatusLine = line;
            // The short form totals the three GPU timings into one figure per frame.
            Summary = "shadows " + modeText +
                      (lightingText.Length > 0 ? ", " + lightingText : "") +
                      ", " + state + ", " + (RtScene.Instances - RtScene.Proxies) + " objects, " +
                      (Long(s_status, "rt2.mem.total_bytes") / (1024f * 1024f)).ToString("F0") + " MB, " +
                      (traceMs + lightMs + buildMs).ToString("F2") + " ms per frame";

            // The long diagnostic line goes to the log at most every LogSeconds. The first one
            // comes five seconds after Activate.
            if (Time.unscaledTime >= s_nextLog)
            {
                s_nextLog = Time.unscaledTime + LogSeconds;
                Plugin.LogInfo("[RayTracing] " + line +
                               " • roots " + RtScene.RootCount + ", meshes known " + RtScene.MeshCount +
                               ", uploads waiting " + RtScene.UploadsWaiting +
                               ", rejected " + RtScene.MeshesRejected +
                               ", router CPU " + (Float(s_status, "rt2.cpu.event_us") / 1000f).ToString("F2") +
                               " ms, shadow max " +
                               (Float(s_status, "rt2.gpu.trace_us_max") / 1000f).ToString("F2") + " ms" +
                               " • lighting: rays " + (Float(s_status, "rt2.gpu.light_us") / 1000f).ToString("F2") +
                               " ms (max " + (Float(s_status, "rt2.gpu.light_us_max") / 1000f).ToString("F2") + ")" +
                               ", filter " + (Float(s_status, "rt2.gpu.filter_us") / 1000f).ToString("F2") +
                               " ms, point light composite " + LightsCompositeMs().ToString("F2") + " ms (" + RtLights.Taken + " lights), " +
                               Get(s_status, "rt2.lit.size") + ", frames " + Get(s_status, "rt2.lit.frames") +
                               ", skipped " + Get(s_status, "rt2.lit.skipped") +
                               ", records " + Get(s_status, "rt2.records") +
                               ", materials " + Get(s_status, "rt2.mat.count") +
                               " (" + RtMaterials.Ready + " tiles, " + RtMaterials.Waiting + " waiting, " +
                               RtMaterials.Failed + " without), material sets " + Get(s_status, "rt2.mat.sets") +
                               ", unknown " + Get(s_status, "rt2.mat.unknown") +
                               ", swaying " + Get(s_status, "rt2.sway.instances") +
                               ", read back from the GPU " + RtScene.GpuReadbacks + " (" +
                               RtScene.GpuReadbacksWaiting + " waiting, " + RtScene.GpuReadbackFailed + " failed), " +
                               "re-read after texture changes: " + RtMaterials.Recaptured + " materials, " +
                               RtAlphaMasks.Recaptured + " masks" +
                               " • skinned " + RtScene.Skinned +
                               " (in the TLAS " + Get(s_status, "rt2.instances.skinned") + ")" +
                               ", fetch " + RtScene.SkinFetchUs.ToString("F0") + " us/frame" +
                               ", no buffer " + RtScene.SkinFetchNull +
                               ", router skin builds " + Get(s_status, "rt2.skin.builds") +
                               " refits " + Get(s_status, "rt2.skin.refits") +
                               " refused " + Get(s_status, "rt2.skin.refused") +
                               " access failed " + Get(s_status, "rt2.skin.access_failed"));
            }
        }

        /// <summary>
        /// A missing key shows as "?" in the status text.
        /// </summary>
        static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : "?";
        }

        /// <summary>
        /// Missing or unparseable values give 0. The invariant culture means the router's numbers
        /// parse the same in any locale.
        /// </summary>
        static long Long(Dictionary<string, string> d, string key)
        {
            string v;
            long n;
            return d.TryGetValue(key, out v) &&
                   long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                       ? n : 0;
        }

        /// <summary>
        /// Like Long, with decimals allowed: "12.5" parses as 12.5 under every locale, and anything
        /// unreadable gives 0.
        /// </summary>
        static float Float(Dictionary<string, string> d, string key)
        {
            string v;
            float n;
            return d.TryGetValue(key, out v) &&
                   float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n)
                       ? n : 0f;
        }

        #region Touching the game only while up

        // What a frame needs that only exists while the ray tracing runs: created with it, sized from
        // the camera that draws, kept as long as their size is unchanged, and let go with it.
        internal static RenderTexture s_depth, s_vis, s_norm, s_hist, s_gi, s_refl, s_water, s_lvis;
        /// <summary>
        /// Native pointers from GetNativeTexturePtr, taken once when each texture is made. The
        /// release methods reset them to zero, and LightingReady treats zero as missing.
        /// </summary>
        static nint s_depthPtr, s_visPtr, s_normPtr, s_histPtr, s_giPtr, s_reflPtr, s_waterPtr, s_lvisPtr;
        /// <summary>
        /// Goes up by one every time EnsureTextures makes or drops a texture.
        /// </summary>
        static uint s_texGen;
        static Camera s_cam;
        static Light s_light;
        /// <summary>
        /// Cached once found. FindCamera searches for it at most once a second.
        /// </summary>
        static UpscaledFrameBuffer s_ufb;
        static float s_nextCameraSearch;

        static CommandBuffer s_camCb;
        static CommandBuffer s_lightCb;
        static CommandBuffer s_litCb;
        static CommandBuffer s_finalCb;
        static CommandBuffer s_waterCb;
        static CommandBuffer s_stopCb;
        static CommandBuffer s_shadowMapCb;
        static CommandBuffer s_matsCb;
        static RenderTexture s_shadowCopy;
        static RenderTexture s_shadowMats;
        static bool s_farOn;

        static nint s_blocks;
        static int s_blockSize;
        static ulong s_blockCounter;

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

        /// <summary>
        /// A zero or negative size changes nothing, so existing textures are kept.
        /// </summary>
        static void EnsureTextures(int w, int h, bool lighting, int scale)
        {
            if (w <= 0 || h <= 0)
            {
                return;
            }

            // The full-size textures are fine when the depth copy matches the camera and the
            // visibility texture exists.
            bool basics = s_depth != null && s_depth.width == w && s_depth.height == h && s_vis != null;
            int hw = (w + scale - 1) / scale, hh = (h + scale - 1) / scale;
            bool half = s_norm != null && s_norm.width == hw && s_norm.height == hh && s_hist != null &&
                        s_gi != null && s_refl != null && s_water != null && s_lvis != null && s_texScale == scale;
            // Returns only when nothing needs to change. With lighting off and the lighting
            // textures still present, it goes on so ReleaseHalf can drop them.
            if (basics && (half || !lighting) && (lighting || s_norm == null))
            {
                return;
            }

            // A new camera size remakes both full-size textures. ReleaseFull drops the far-field
            // shadow copies too, so they get remade later.
            if (!basics)
            {
                ReleaseFull();
                s_depth = MakeRt(w, h, RenderTextureFormat.RFloat, "GO RT depth copy");
                s_vis = MakeRt(w, h, RenderTextureFormat.RGFloat, "GO RT shadow visibility");
                s_depthPtr = s_depth.GetNativeTexturePtr();
                s_visPtr = s_vis.GetNativeTexturePtr();
            }

            if (!lighting)
            {
                // The lighting is off: its textures are let go.
                ReleaseHalf();
            }
            else if (!half)
            {
                // The lighting textures are always remade as a set at the new scale. The history
                // frame goes back to -10, so history from the old textures is never used.
                ReleaseHalf();
                s_texScale = scale;
                s_norm = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT normal pack");
                s_hist = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT history");
                s_gi = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT global illumination");
                s_refl = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT reflections");
                s_water = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT water reflections");
                s_water.filterMode = FilterMode.Bilinear;   // smoothed along the surface
                s_lvis = MakeRt(hw, hh, RenderTextureFormat.ARGBHalf, "GO RT point light visibility");
                s_normPtr = s_norm.GetNativeTexturePtr();
                s_histPtr = s_hist.GetNativeTexturePtr();
                s_giPtr = s_gi.GetNativeTexturePtr();
                s_reflPtr = s_refl.GetNativeTexturePtr();
                s_waterPtr = s_water.GetNativeTexturePtr();
                s_lvisPtr = s_lvis.GetNativeTexturePtr();
                s_histFrame = -10;
            }

            // Runs for any change, including a release when lighting was turned off.
            s_texGen++;
        }

        static RenderTexture MakeRt(int w, int h, RenderTextureFormat format, string name)
        {
            // No depth buffer, linear values, and random write so GPU writes can go into it. Point
            // filtering and clamping keep every pixel exact at the edges.
            RenderTexture rt = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear);
            rt.name = name;
            rt.enableRandomWrite = true;
            rt.filterMode = FilterMode.Point;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Frees the GPU memory, destroys the object and nulls the caller's field. A null field is
        /// left as it is.
        /// </summary>
        static void Release(ref RenderTexture rt)
        {
            if (rt != null)
            {
                rt.Release();
                Object.Destroy(rt);
                rt = null;
            }
        }

        /// <summary>
        /// Also drops the far-field shadow copies, which EnsureShadowCopies makes again when
        /// needed.
        /// </summary>
        static void ReleaseFull()
        {
            Release(ref s_depth);
            Release(ref s_vis);
            Release(ref s_shadowCopy);
            Release(ref s_shadowMats);
            s_depthPtr = s_visPtr = IntPtr.Zero;
        }

        const int PassDepth = 0;
        const int PassMin = 1;
        const int PassReplace = 2;
        const int PassShadowCopy = 3;
        const int PassShadowMats = 4;

        const int LitPack = 0;
        const int LitHistory = 1;
        const int LitGi = 2;
        const int LitLights = 3;
        const int LitReflect = 4;
        const int LitSpecOcc = 5;
        const int LitWater = 6;
        const int LitWaterGlare = 7;

        // The copy of the game's shadow map and its cascade data, for the far field.
        const int ShadowCopySize = 2048;
        const float FarMargin = 1f;

        /// <summary>
        /// Both textures are made once, when first needed, and kept until ReleaseFull. The shadow
        /// map copy is 2048 x 2048 single floats.
        /// </summary>
        static void EnsureShadowCopies()
        {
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

        /// <summary>
        /// All six lighting textures go together, and their native pointers are reset to zero.
        /// </summary>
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
        #endregion

        #region Starting and stopping

        static bool s_hooked;

        /// <summary>
        /// Activate sets it to true on every start.
        /// </summary>
        static bool s_resetPending;

        /// <summary>
        /// All ray tracing settings in one string, such as "On|80|Off|True|False|False|Full". Fail
        /// stores it, and Wanted compares against it to tell whether anything changed since the
        /// failure.
        /// </summary>
        static string SettingsKey()
        {
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                                 GraphicsConfig.RtSunShadows.Value, GraphicsConfig.RtRangeMeters.Value,
                                 GraphicsConfig.RtGlobalIllumination.Value, ReflWanted, LightsWanted, WaterWanted,
                                 GraphicsConfig.RtLightingResolution.Value);
        }

        // Whether the ray tracing should run now, and if not, why.
        static bool Wanted(out string why)
        {
            // Checks run in order and the first failing one gives the reason. With everything off,
            // a crash-marker reason takes precedence over plain "Off".
            if (!ShadowsWanted && !LightingWanted)
            {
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

            // The device check is skipped in test mode.
            string device = NativeBridge.RtDeviceReason;
            if (!TestMode && device.Length > 0)
            {
                why = device;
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

            // The test has no local player, so the world check is skipped there.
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

            // The shadow and lighting buffers hook deferred camera events, so any other rendering
            // path is refused.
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

            // While the settings are unchanged since a failure, it stays off. Any change drops the
            // key, and this call goes on to allow a retry.
            if (s_failedKey != null)
            {
                if (s_failedKey == SettingsKey())
                {
                    why = "stopped: " + s_failure + " (change a ray tracing setting to try again)";
                    return false;
                }

                s_failedKey = null;
            }

            why = "";
            return true;
        }

        /// <summary>
        /// The test camera wins. Without the game frame buffer, the controller camera is used;
        /// otherwise the camera behind the upscaled frame buffer, or the one on the same object.
        /// </summary>
        static Camera FindCamera()
        {
            if (TestCamera != null)
            {
                return TestCamera;
            }

            if (!GameFrameBuffer.Available)
            {
                return GameFrameBuffer.ControllerCamera();
            }

            // The scene-wide search runs at most once a second while nothing has been found.
            if (s_ufb == null && Time.unscaledTime >= s_nextCameraSearch)
            {
                s_nextCameraSearch = Time.unscaledTime + 1f;
                s_ufb = Object.FindAnyObjectByType<UpscaledFrameBuffer>();
            }

            if (s_ufb == null)
            {
                return null;
            }

            Camera cam = GameFrameBuffer.CameraOf(s_ufb);
            return cam != null ? cam : s_ufb.GetComponent<Camera>();
        }

        /// <summary>
        /// The test light wins; otherwise the environment's directional light, or null while there
        /// is none.
        /// </summary>
        static Light FindLight()
        {
            if (TestLight != null)
            {
                return TestLight;
            }

            EnvMan env = EnvMan.instance;
            return env != null ? env.m_dirLight : null;
        }

        // Whether the light casts shadows the game draws.
        static bool LightCasts(Light light)
        {
            // All conditions must hold: enabled, shadows not None, not forced to vertex lighting,
            // shadows on in the quality settings, and an intensity above 0.0001.
            return light != null && light.isActiveAndEnabled && light.shadows != LightShadows.None &&
                   light.renderMode != LightRenderMode.ForceVertex &&
                   QualitySettings.shadows != ShadowQuality.Disable && light.intensity > 0.0001f;
        }

        static string s_failedKey;

        /// <summary>
        /// The key is recorded before Deactivate, so Wanted refuses on the next Tick. When already
        /// inactive, only the reason and the key change.
        /// </summary>
        static void Fail(string reason)
        {
            s_failure = reason;
            s_failedKey = SettingsKey();
            Plugin.LogWarning("[RayTracing] stopped: " + reason + " - the game's own shadows and lighting stay.");
            if (Active)
            {
                Deactivate("stopped: " + reason);
            }
        }

        const float PollSeconds = 0.5f;
        const float LogSeconds = 30f;

        static float s_nextPoll;
        static float s_nextLog;

        static bool s_stopping;
        static int s_stopFrames;

        /// <summary>
        /// Per-start state is reset first. The block ring, the hooks and the command buffers are
        /// made once and kept across stops; then the camera and light are attached, the scene
        /// begins and the marker says "active".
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

            if (s_blocks == IntPtr.Zero)
            {
                // The block size comes from the ABI struct and needs unsafe code. Four blocks are
                // allocated in unmanaged memory.
                s_blockSize = sizeof(RtAbi.RtFrameBlock);
                s_blocks = Marshal.AllocHGlobal(s_blockSize * RingSize);
            }

            // Hooks are added only once, so the callbacks never run twice per event.
            if (!s_hooked)
            {
                Camera.onPreCull += OnPreCull;
                Camera.onPreRender += OnPreRender;
                Camera.onPostRender += OnPostRender;
                s_hooked = true;
            }

            if (s_camCb == null)
            {
                s_camCb = new CommandBuffer { name = "GraphicsOverdrive ray tracing (scene, rays, GI)" };
            }

            if (s_lightCb == null)
            {
                s_lightCb = new CommandBuffer { name = "GraphicsOverdrive ray-traced shadows (shadow mask)" };
            }

            if (s_litCb == null)
            {
                s_litCb = new CommandBuffer { name = "GraphicsOverdrive ray-traced point lights" };
            }

            if (s_finalCb == null)
            {
                s_finalCb = new CommandBuffer { name = "GraphicsOverdrive ray-traced reflections + history" };
            }

            if (s_waterCb == null)
            {
                s_waterCb = new CommandBuffer { name = "GraphicsOverdrive ray-traced water reflections" };
            }

            if (s_shadowMapCb == null)
            {
                s_shadowMapCb = new CommandBuffer
                {
                    name = "GraphicsOverdrive copy of the game's shadow map (far field)"
                };
            }

            if (s_matsCb == null)
            {
                s_matsCb = new CommandBuffer { name = "GraphicsOverdrive cascade data of the game's shadow map (far field)" };
            }

            // Wanted has just checked that both exist, so attaching and the log line below have a
            // camera and a light.
            s_cam = FindCamera();
            s_light = FindLight();
            AttachCamera();
            AttachLight();

            RtScene.Begin();
            // Written before any GPU work, so a hang after this point leaves "active" for the next
            // start to find.
            WriteMarker("active");
            StatusLine = "starting";
            Summary = "starting";
            Plugin.LogInfo("[RayTracing] on: shadows " + GraphicsConfig.RtSunShadows.Value +
                           ", GI " + GraphicsConfig.RtGlobalIllumination.Value + ", reflections " + ReflWanted +
                           ", water " + WaterWanted + ", point lights " + LightsWanted + ", lighting resolution " +
                           GraphicsConfig.RtLightingResolution.Value + ", sway " +
                           GraphicsConfig.RtVegetationSway.Value + ", range " + Range.ToString("0") + " m, " +
                           "camera " + s_cam.pixelWidth + "x" + s_cam.pixelHeight + " (" + s_cam.actualRenderingPath +
                           ", HDR " + s_cam.allowHDR + ", target " +
                           (s_cam.targetTexture != null ? s_cam.targetTexture.width + "x" + s_cam.targetTexture.height + " " + s_cam.targetTexture.format : "screen") + "), " +
                           "sun shadows " + s_light.shadows + ", strength " + s_light.shadowStrength.ToString("0.##") +
                           ", quality " + QualitySettings.shadows + ", distance " +
                           QualitySettings.shadowDistance.ToString("0") + " m, " +
                           "reversed Z " + SystemInfo.usesReversedZBuffer + ", UV starts at top " +
                           SystemInfo.graphicsUVStartsAtTop + ", rendering threads " +
                           SystemInfo.renderingThreadingMode + ", colour space " + QualitySettings.activeColorSpace +
                           ", linear light intensity " + GraphicsSettings.lightsUseLinearIntensity + ", ambient " +
                           RenderSettings.ambientMode);
        }

        // Keeps the game's screen-space reflections off while the traced reflections are on, and its
        // ambient occlusion off while the traced GI is on: both would draw on the same surfaces. The
        // game re-enables its own screen-space reflections when its graphics settings change, so this
        // runs every frame.
        static void KeepReplacedEffects()
        {
            // Without the game's camera effects there is nothing to hold off or restore.
            CameraEffects ce = CameraEffects.instance;
            if (ce == null)
            {
                return;
            }

            PostProcessingBehaviour pp = ce.GetComponent<PostProcessingBehaviour>();
            if (pp != null && pp.profile != null)
            {
                if (ReflectionsActive)
                {
                    if (pp.profile.screenSpaceReflection.enabled)
                    {
                        pp.profile.screenSpaceReflection.enabled = false;
                    }

                    // Logged only on the first frame it is taken, not every time the game turns it
                    // back on.
                    if (!s_ssrTaken)
                    {
                        Plugin.LogInfo("[RayTracing] screen-space reflections off: the traced reflections " +
                                       "replace them");
                    }

                    s_ssrTaken = true;
                }
                else if (s_ssrTaken)
                {
                    // Goes back to the mod's own reflection setting, not to the state it had when
                    // taken.
                    pp.profile.screenSpaceReflection.enabled = GraphicsConfig.EnableScreenSpaceReflections.Value;
                    s_ssrTaken = false;
                }

                // Taken only while it is enabled. The saved flag is set once, at the moment it is
                // first taken.
                if (GiActive && pp.profile.ambientOcclusion.enabled)
                {
                    if (!s_ppAoTaken)
                    {
                        s_ppAoWas = true;
                        Plugin.LogInfo("[RayTracing] post-processing ambient occlusion off: the traced GI " +
                                       "replaces it");
                    }

                    pp.profile.ambientOcclusion.enabled = false;
                    s_ppAoTaken = true;
                }
                else if (!GiActive && s_ppAoTaken)
                {
                    // The setting goes back as it was.
                    pp.profile.ambientOcclusion.enabled = s_ppAoWas;
                    s_ppAoTaken = false;
                    s_ppAoWas = false;
                }
            }

            AmplifyOcclusionEffect ao = ce.GetComponent<AmplifyOcclusionEffect>();
            if (ao != null)
            {
                if (GiActive)
                {
                    if (ao.enabled)
                    {
                        ao.enabled = false;
                    }

                    if (!s_aoTaken)
                    {
                        Plugin.LogInfo("[RayTracing] screen-space ambient occlusion off: the traced GI " +
                                       "replaces it");
                    }

                    s_aoTaken = true;
                }
                else if (s_aoTaken)
                {
                    s_aoTaken = false;
                    GraphicsSettingsManager gs = GraphicsSettingsManager.Instance;
                    // Comes back on when there is no settings manager, or when the game's SSAO
                    // setting is non-zero.
                    ao.enabled = gs == null || gs.ActiveSettings.m_ssao != 0;
                }
            }
        }

        static void Deactivate(string reason)
        {
            // Active goes false first, so KeepReplacedEffects below finds every feature off and
            // gives the game its reflections and occlusion back.
            Active = false;
            RtLights.Restore();
            DetachCamera();
            DetachLight();
            RtScene.End();
            s_farOn = s_lightsOn = s_reflOn = s_giOn = false;
            KeepReplacedEffects();

            // With the router loaded, the stop finishes over the next frames.
            s_stopping = NativeBridge.Loaded;
            s_stopFrames = 0;

            StatusLine = reason;
            Summary = reason;
            WriteMarker("clean");
            Plugin.LogInfo("[RayTracing] off: " + reason);
        }

        /// <summary>
        /// Each buffer runs at its own deferred event: the tracing before reflections, the point
        /// lights after lighting, the reflections and history after the final pass, and the water
        /// after forward alpha.
        /// </summary>
        static void AttachCamera()
        {
            if (s_cam == null)
            {
                return;
            }

            if (s_camCb != null)
            {
                s_cam.AddCommandBuffer(CameraEvent.BeforeReflections, s_camCb);
            }

            if (s_litCb != null)
            {
                s_cam.AddCommandBuffer(CameraEvent.AfterLighting, s_litCb);
            }

            if (s_finalCb != null)
            {
                s_cam.AddCommandBuffer(CameraEvent.AfterFinalPass, s_finalCb);
            }

            if (s_waterCb != null)
            {
                s_cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, s_waterCb);
            }
        }

        /// <summary>
        /// Buffers come off the same events they were added to. They are emptied even without a
        /// camera, and s_cam ends null.
        /// </summary>
        static void DetachCamera()
        {
            if (s_cam != null)
            {
                if (s_camCb != null)
                {
                    s_cam.RemoveCommandBuffer(CameraEvent.BeforeReflections, s_camCb);
                }

                if (s_litCb != null)
                {
                    s_cam.RemoveCommandBuffer(CameraEvent.AfterLighting, s_litCb);
                }

                if (s_finalCb != null)
                {
                    s_cam.RemoveCommandBuffer(CameraEvent.AfterFinalPass, s_finalCb);
                }

                if (s_waterCb != null)
                {
                    s_cam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, s_waterCb);
                }
            }

            s_camCb?.Clear();
            s_litCb?.Clear();
            s_finalCb?.Clear();
            s_waterCb?.Clear();
            s_cam = null;
        }

        /// <summary>
        /// The shadow-mask buffer runs after the screen-space mask, the map copy after the shadow
        /// map, and the cascade data before the mask.
        /// </summary>
        static void AttachLight()
        {
            if (s_light != null && s_lightCb != null)
            {
                s_light.AddCommandBuffer(LightEvent.AfterScreenspaceMask, s_lightCb);
            }

            // The game's shadow map copy, after the game's own cascade passes have filled it.
            if (s_light != null && s_shadowMapCb != null)
            {
                s_light.AddCommandBuffer(LightEvent.AfterShadowMap, s_shadowMapCb);
            }

            if (s_light != null && s_matsCb != null)
            {
                s_light.AddCommandBuffer(LightEvent.BeforeScreenspaceMask, s_matsCb);
            }
        }

        /// <summary>
        /// Besides removing and emptying the buffers, it zeroes the far-field parameters, so
        /// shaders stop reading a copy from a detached light.
        /// </summary>
        static void DetachLight()
        {
            if (s_light != null && s_lightCb != null)
            {
                s_light.RemoveCommandBuffer(LightEvent.AfterScreenspaceMask, s_lightCb);
            }

            if (s_light != null && s_shadowMapCb != null)
            {
                s_light.RemoveCommandBuffer(LightEvent.AfterShadowMap, s_shadowMapCb);
            }

            if (s_light != null && s_matsCb != null)
            {
                s_light.RemoveCommandBuffer(LightEvent.BeforeScreenspaceMask, s_matsCb);
            }

            s_lightCb?.Clear();
            s_shadowMapCb?.Clear();
            s_matsCb?.Clear();
            Shader.SetGlobalVector(s_farParamsId, Vector4.zero);
            s_light = null;
        }

        /// <summary>
        /// Ends a stop: every full-size and reduced-size texture is released.
        /// </summary>
        static void FinishStop()
        {
            s_stopping = false;
            ReleaseFull();
            ReleaseHalf();
        }
        #endregion

        #region Crash marker

        // A GPU hang inside the ray tracing ends the game without any chance to clean up. So a marker
        // file says "active" while it runs and "clean" once it stops normally; found "active" at the
        // next start, the ray tracing settings are switched off until they are switched on again.

        static bool s_startupChecked;
        static bool s_tracedOnce;

        /// <summary>
        /// Kept under BepInEx's cache folder, in the mod's own subfolder.
        /// </summary>
        static string MarkerPath =>
            Path.Combine(Paths.CachePath, "GraphicsOverdrive", "rt-shadows-state.txt");

        /// <summary>
        /// A leftover "active" switches the features off only if any was still wanted. "clean" is
        /// written afterwards in every case, so the next start does not repeat this.
        /// </summary>
        static void CheckCrashMarker()
        {
            try
            {
                string path = MarkerPath;
                if (File.Exists(path) && File.ReadAllText(path).Trim() == "active")
                {
                    // Any lighting feature counts: the failure is in the ray tracing, and whichever of
                    // them was on is the one to leave off until it is switched on again.
                    if (ShadowsWanted || LightingWanted)
                    {
                        // Every ray tracing feature goes off together, and s_offReason tells the
                        // player why.
                        GraphicsConfig.RtSunShadows.Value = GraphicsConfig.RtShadowMode.Off;
                        if (GraphicsConfig.RtGlobalIllumination != null)
                        {
                            GraphicsConfig.RtGlobalIllumination.Value = GraphicsConfig.RtGiMode.Off;
                        }

                        if (GraphicsConfig.RtReflections != null)
                        {
                            GraphicsConfig.RtReflections.Value = false;
                        }

                        if (GraphicsConfig.RtWaterReflections != null)
                        {
                            GraphicsConfig.RtWaterReflections.Value = false;
                        }

                        if (GraphicsConfig.RtPointLights != null)
                        {
                            GraphicsConfig.RtPointLights.Value = false;
                        }

                        s_offReason = "switched off: the game did not close cleanly last time while ray " +
                                      "tracing ran (switch it on again to retry)";
                        Plugin.LogWarning("[RayTracing] " + s_offReason);
                    }
                }

                WriteMarker("clean");
            }
            catch (Exception e)
            {
                // An unreadable marker is logged, and the settings stay as they are.
                Plugin.LogWarning("[RayTracing] crash marker not readable: " + e.Message);
            }
        }

        /// <summary>
        /// Makes the folder if needed and writes the state with a newline, which the check trims.
        /// Any error is ignored, so a write failure never stops tracing.
        /// </summary>
        static void WriteMarker(string state)
        {
            try
            {
                string path = MarkerPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, state + "\n");
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
