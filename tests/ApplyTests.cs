/*
 * Drives a scripted game session against a throwaway game folder and checks that the mod's
 * graphics dials reach the game, go back off, and hold against later changes. A test may first
 * write the mod's config with WriteCfg, then starts GameRun.Running and hands Do a list of
 * commands: frames to advance, play to enter a world, key presses, clicks on labelled controls,
 * typed numbers, and screen, whose text dump Do returns. The commands run in the order given, so a
 * click only works once the page that shows it is open. Assertions then read the session's engine
 * and game singletons, playerprefs.json, the config file and the log from GameRun.Log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using GameHost;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.UI;
using Xunit;

namespace GraphicsOverdrive.Tests
{
    /// <summary>Applying the dials to the game, the spawn patches, display, frame pacing, FSR 1 and the diagnostics.</summary>
    public class ApplyTests
    {
        // The variables the native door sets. Each game start is a new process in the real world; here the launches
        // share one, so each launch starts without them (in .NET and in libc, where the router reads them).
        private static void WriteCfg(GameFolder game, string body) =>
            game.Write(GameRun.Cfg, "## Settings file was created by plugin GraphicsOverdrive v1.2.3\n## Plugin GUID: com.weldevex.graphicsoverdrive\n\n"
                + "[0 - Master]\nCurrentPreset = Custom\n\n" + body);

        /// <summary>Runs the game's SetEnv for its default environment at noon and reads the fog it leaves (the fog patch runs after it).</summary>
        private static float FogAfterSetEnv()
        {
            // SetEnv is not public, so it is found by reflection; if its name or parameter list
            // changes, GetMethod returns null and the Invoke throws, failing every test that reads
            // fog. The default environment goes in both environment slots, followed by 1 and the
            // 0.5 of noon.
            object env = EnvMan.instance.GetDefaultEnv();
            typeof(EnvMan).GetMethod("SetEnv", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(EnvMan.instance, new[] { env, env, 1f, 0.5f });
            return RenderSettings.fogDensity;
        }

        /// <summary>
        /// Reads the shared material of the volume's surface renderer, which is where the tests
        /// expect the tessellation float _Tess to be written.
        /// </summary>
        private static Material WaterMaterial(WaterVolume water) => water.m_waterSurface.sharedMaterial;

        /// <summary>
        /// The prefs file maps each key to an object with a type and a value, as Saved in the
        /// startup guard test writes it; a missing key throws KeyNotFoundException and a value that
        /// is not a whole number also throws, so an absent pref fails the test instead of reading
        /// as 0.
        /// </summary>
        private static int Pref(GameFolder game, string key) =>
            JsonDocument.Parse(game.Read("playerprefs.json")).RootElement.GetProperty(key).GetProperty("value").GetInt32();

        [Fact]
        public void InAWorldTheDialsAndForceApplyReachTheGameAndTheMasterSwitchHandsThemBack()
        {
            using var game = new GameFolder();
            // Every dial is set to something other than the game's own value (lights 80/30 against
            // 40/20, grass 100 against 80, field of view 80 against 65), so each later assertion
            // shows which side set the value.
            WriteCfg(game, "[2 - Ray Tracing & AO]\nAOIntensity = 2\nAORadius = 3\n\n"
                + "[3 - Shadows & Lighting]\nPointLightDistance = 80\nPointLightShadowDistance = 30\n\n"
                + "[4 - LOD & Streaming]\nLodBias = 4\n\n"
                + "[5 - Foliage & Clutter]\nClutterDistance = 100\nClutterDensityScale = 2\n\n"
                + "[7 - Post-FX & Camera]\nOverrideBloom = true\nBloomIntensity = 1.7\nSunShaftsIntensity = 1.4\nCameraFieldOfView = 80\n\n"
                + "[8 - Water, Smoke & Spirits]\nSmokePuffSize = 6\nSpiritVfxIntensity = 2\n\n"
                + "[8 - Water, Terrain & Atmosphere]\nWaterTessellation = 12\nTerrainTessellation = 10\nFogDensityScale = 0.5\n");
            using var s = new GameRun.Running(game);
            // Three menu frames, then play loads a world, and twenty frames let the spawn patches
            // and the first apply run before anything is read.
            s.Do("frames 3", "play", "frames 20");
            GameCamera cam = GameCamera.instance;
            PostProcessingBehaviour post = CameraEffects.instance.GetComponent<PostProcessingBehaviour>();
            // The new world's camera, its effects and the grass carry the dials within a few frames, with no click.
            Assert.Equal(80f, GameCamera.instance.m_fov);
            Assert.Equal(1.7f, post.profile.bloom.settings.bloom.intensity);
            Assert.Equal(100f, ClutterSystem.instance.m_distance);
            AmplifyOcclusionEffect ao = CameraEffects.instance.GetComponent<AmplifyOcclusionEffect>();
            // The fog read here already includes FogDensityScale 0.5, so dividing by it recovers
            // the game's own density: if SetEnv left 0.004, the read is 0.002 and gameFog is
            // 0.004. Later reads are compared with gameFog * 0.5 while the dial holds and with
            // gameFog once the master switch is off.
            float gameFog = FogAfterSetEnv() / 0.5f;
            // The bloom intensity of the game's default profile settings is the value that master
            // off must restore.
            float gameBloom = BloomModel.Settings.defaultSettings.bloom.intensity;

            // A dial changed in the overlay (the first field of the Shadows tab is the sun shadow distance), then Force Apply.
            s.Do("key F11", "click Expert", "click Shadows", "type 400", "click Force Apply");
            Assert.Equal(400f, QualitySettings.shadowDistance);
            Assert.Equal(4f, QualitySettings.lodBias);
            Assert.NotEmpty(LightLod.m_lights);
            Assert.All(LightLod.m_lights, l => { Assert.Equal(80f, l.m_lightDistance); Assert.Equal(30f, l.m_shadowDistance); });
            Assert.Equal(1.7f, post.profile.bloom.settings.bloom.intensity);
            Assert.Equal(2f, ao.Intensity);
            Assert.Equal(3f, ao.Radius);
            Assert.Equal(1.4f, CameraEffects.instance.GetComponent<SunShafts>().sunShaftIntensity);
            Assert.Equal(100f, ClutterSystem.instance.m_distance);
            Assert.Equal(2f, ClutterSystem.instance.m_amountScale);
            Assert.Equal(6f, SmokeRenderer.Instance.m_smokeBallSize);
            ParticleIntensityScaler[] scalers = UnityEngine.Object.FindObjectsOfType<ParticleIntensityScaler>();
            Assert.NotEmpty(scalers);
            // Each scaler's intensity must be its own base times SpiritVfxIntensity 2, compared to
            // 3 decimal places, so a base of 0.8 must read 1.6.
            Assert.All(scalers, v => Assert.Equal(v.m_baseIntensity * 2f, v.intensity, 3));
            Assert.NotEmpty(WaterVolume.Instances);
            Assert.All(WaterVolume.Instances, w => Assert.Equal(12f, WaterMaterial(w).GetFloat("_Tess")));
            // Distant LOD chunks are left out because the terrain dial leaves them at the game's
            // tessellation, as the late heightmap test shows.
            Heightmap[] near = Heightmap.Instances.OfType<Heightmap>().Where(h => !h.IsDistantLod).ToArray();
            Assert.NotEmpty(near);
            Assert.All(near, h => Assert.Equal(10f, h.m_materialInstance.GetFloat("_Tess")));
            // SetEnv and the fog patch compute the fog again, and after Force Apply it must still
            // be scaled by 0.5, to 6 decimal places.
            Assert.Equal(gameFog * 0.5f, FogAfterSetEnv(), 6);
            Assert.Equal(80f, cam.m_fov);

            // A second apply works from the game's values again: nothing compounds.
            s.Do("click Force Apply");
            Assert.All(LightLod.m_lights, l => Assert.Equal(80f, l.m_lightDistance));
            Assert.Equal(2f, ao.Intensity);

            // Master switch off (Engine tab): the graphics go back to the game's own values.
            s.Do("click Engine", "click Graphics Overdrive on", "frames 2");
            // 40/20, shadow distance 120, grass 80 and field of view 65 are the game's own values
            // in this host; the lod bias is compared with the game's active settings instead of a
            // fixed number.
            Assert.All(LightLod.m_lights, l => { Assert.Equal(40f, l.m_lightDistance); Assert.Equal(20f, l.m_shadowDistance); });
            GraphicsSettingsState own = GraphicsSettingsManager.Instance.ActiveSettings;
            Assert.Equal(120f, QualitySettings.shadowDistance);
            Assert.Equal(own.m_lodBias, QualitySettings.lodBias);
            Assert.Equal(gameBloom, post.profile.bloom.settings.bloom.intensity);
            Assert.Equal(80f, ClutterSystem.instance.m_distance);
            Assert.Equal(gameFog, FogAfterSetEnv(), 6);
            Assert.Equal(65f, cam.m_fov);
            Assert.Contains("Master switch off: the game's own graphics values were restored", GameRun.Log(game));
        }

        [Fact]
        public void ALightWaterVolumeOrHeightmapThatAppearsAfterTheApplyGetsTheDialsThroughItsPatch()
        {
            using var game = new GameFolder();
            WriteCfg(game, "[3 - Shadows & Lighting]\nPointLightDistance = 80\nPointLightShadowDistance = 30\n\n"
                + "[8 - Water, Terrain & Atmosphere]\nTerrainTessellation = 10\n");
            using var s = new GameRun.Running(game);
            // In the world the water tessellation (the first field of the Water/VFX tab) is set to 20 and applied.
            s.Do("frames 3", "play", "frames 10", "key F11", "click Expert", "click Water/VFX", "type 20", "click Force Apply");

            // A light whose own distances are 10 m / 5 m: vanilla times the dial's factor (80/40, 30/20).
            var torch = new GameObject("late torch");
            // The object stays inactive while the light's own distances are set, so the spawn
            // patch sees 10 and 5 when it is activated, giving the 20 and 7.5 checked below.
            torch.SetActive(false);
            LightLod light = torch.AddComponent<LightLod>();
            light.m_lightDistance = 10f;
            light.m_shadowDistance = 5f;
            torch.SetActive(true);
            Assert.Equal(20f, light.m_lightDistance);
            Assert.Equal(7.5f, light.m_shadowDistance);

            // The surface child, with its renderer and Water material, must exist before
            // AddComponent<WaterVolume>, because on an active object the component's patch runs
            // during that call and reads the material then.
            var water = new GameObject("late water");
            var surface = new GameObject("WaterSurface");
            surface.transform.SetParent(water.transform, false);
            surface.AddComponent<MeshFilter>();
            surface.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Water")) { name = "Water" };
            WaterVolume volume = water.AddComponent<WaterVolume>();
            Assert.Equal(20f, WaterMaterial(volume).GetFloat("_Tess"));

            Heightmap heightmap = new GameObject("late terrain").AddComponent<Heightmap>();
            Assert.Equal(10f, heightmap.m_materialInstance.GetFloat("_Tess"));

            // A distant LOD chunk is left at the game's value.
            var far = new GameObject("late distant terrain");
            // The object is inactive again so that m_isDistantLod is true before the patch runs;
            // such a chunk keeps 4, the game's tessellation.
            far.SetActive(false);
            Heightmap lod = far.AddComponent<Heightmap>();
            lod.m_isDistantLod = true;
            far.SetActive(true);
            Assert.Equal(4f, lod.m_materialInstance.GetFloat("_Tess"));

            // Another mod writes the tessellation afterwards: the next frame puts the dials back (exclusive control).
            WaterMaterial(volume).SetFloat("_Tess", 3f);
            heightmap.m_materialInstance.SetFloat("_Tess", 3f);
            // One frame is enough for both values to be back and for both systems to be logged.
            s.Do("frames 1");
            Assert.Equal(20f, WaterMaterial(volume).GetFloat("_Tess"));
            Assert.Equal(10f, heightmap.m_materialInstance.GetFloat("_Tess"));
            string log = GameRun.Log(game);
            Assert.Contains("[Exclusive control] Water surface (tessellation / ripples / refraction): was changed, GraphicsOverdrive's values are back", log);
            Assert.Contains("[Exclusive control] Terrain (tessellation): was changed, GraphicsOverdrive's values are back", log);
        }

        [Fact]
        public void OneGrassChangeRebuildsTheGrassWithinASecond()
        {
            using var game = new GameFolder();
            using var s = new GameRun.Running(game);
            // Opening the Foliage tab and then waiting 60 frames lets the loaded world's grass
            // renderers exist before they are captured.
            s.Do("frames 3", "play", "key F11", "click Expert", "click Foliage", "frames 60");
            InstanceRenderer[] grass = UnityEngine.Object.FindObjectsOfType<InstanceRenderer>();
            Assert.NotEmpty(grass);
            // The first field of the Foliage tab is the grass distance.
            s.Do("type 100", "key Return", "frames 40");
            Assert.Equal(100f, ClutterSystem.instance.m_distance);
            // g == null uses UnityEngine.Object's equality, which counts a destroyed object as
            // null, so this passes only when every renderer captured before the change was
            // destroyed for the rebuild.
            Assert.All(grass, g => Assert.True(g == null));
        }

        [Fact]
        public void TheGamesOwnApplyIsFollowedByTheDials()
        {
            using var game = new GameFolder();
            using var s = new GameRun.Running(game);
            s.Do("frames 3", "play", "frames 20");
            // Light limits and grass distance as the dials left them after loading; no config is
            // written, so these come from the default dials.
            int lights = LightLod.m_lightLimit, shadows = LightLod.m_shadowLimit;
            float distance = ClutterSystem.instance.m_distance;
            // VSync Off saves through the game's graphics settings, which apply the game's own light limits and grass.
            s.Do("key F11", "click Off", "frames 2");
            Assert.False(GraphicsSettingsManager.Instance.ActiveSettings.m_presentSettings.m_vsync);
            // Two frames later the dials have been put back on top of the game's own apply, so the
            // limits and the grass match the values captured before it.
            Assert.Equal(lights, LightLod.m_lightLimit);
            Assert.Equal(shadows, LightLod.m_shadowLimit);
            Assert.Equal(distance, ClutterSystem.instance.m_distance);
        }

        [Fact]
        public void CameraDialsYieldToAnotherModAndGiveBackOnlyTheirOwnValues()
        {
            using var game = new GameFolder();
            // Only the camera dials are set: field of view 80 and shake 0.5, against the game's 65
            // and 1.
            WriteCfg(game, "[7 - Post-FX & Camera]\nCameraFieldOfView = 80\nCameraShakeScale = 0.5\n");
            using var s = new GameRun.Running(game);
            s.Do("frames 3", "play", "frames 10", "key F11", "click Expert", "click Force Apply");
            GameCamera cam = GameCamera.instance;
            Assert.Equal(80f, cam.m_fov);
            Assert.Equal(0.5f, cam.m_shakeMovement);

            // Another mod sets the field of view: Auto leaves it to that mod, and says so once.
            cam.m_fov = 95f;
            // Force Apply now finds a field of view it did not set, keeps 95, and logs the game's
            // own 65 beside it.
            s.Do("click Force Apply");
            Assert.Equal(95f, cam.m_fov);
            Assert.Contains("[Camera] Field of view: another mod set it to 95 degrees (the game's own value is 65", GameRun.Log(game));

            // Master off: the shake the mod still holds goes back to the game's; the other mod's field of view stays.
            s.Do("click Engine", "click Graphics Overdrive on", "frames 1");
            Assert.Equal(1f, cam.m_shakeMovement);
            Assert.Equal(95f, cam.m_fov);
        }

        [Fact]
        public void DisplayApplyAsksAndKeepSavesWhileRevertAndTheTimeOutPutTheOldModeBack()
        {
            using var game = new GameFolder();
            using var s = new GameRun.Running(game);
            // Do returns the text of the last screen command; the new mode is already on screen
            // while the question waits.
            string question = s.Do("frames 3", "key F11", "click 1600x900", "click Fullscreen", "click Apply", "screen");
            Assert.Contains("Keep this display setting?", question);
            Assert.Contains("1600 x 900 fullscreen is on screen now.", question);
            Assert.Equal((1600, 900, FullScreenMode.FullScreenWindow), (Screen.width, Screen.height, Screen.fullScreenMode));

            // Keep writes the mode to playerprefs.json; Fullscreen mode 1 is FullScreenWindow's
            // value in Unity's FullScreenMode enum, and Windowed is 3, as the startup guard test
            // uses.
            s.Do("click Keep");
            Assert.Equal(1600, Pref(game, "Screenmanager Resolution Width"));
            Assert.Equal(900, Pref(game, "Screenmanager Resolution Height"));
            Assert.Equal(1, Pref(game, "Screenmanager Fullscreen mode"));
            Assert.Equal(0, Pref(game, "Screenmanager Resolution Use Native"));

            s.Do("click 1366x768", "click Windowed", "click Apply");
            Assert.Equal((1366, 768, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));
            // Revert goes back to the last kept mode, 1600 x 900 fullscreen, not to the host's
            // starting mode.
            s.Do("click Revert");
            Assert.Equal((1600, 900, FullScreenMode.FullScreenWindow), (Screen.width, Screen.height, Screen.fullScreenMode));

            // After 300 frames the unanswered 1920 x 1080 is still shown; 320 more frames pass the
            // 10 s answer time and the mode reverts on its own.
            s.Do("click 1920x1080", "click Apply", "frames 300");
            Assert.Equal((1920, 1080), (Screen.width, Screen.height));
            string late = s.Do("frames 320", "screen");
            Assert.Equal((1600, 900, FullScreenMode.FullScreenWindow), (Screen.width, Screen.height, Screen.fullScreenMode));
            Assert.Contains("Reverted to 1600 x 900 (no answer in 10 s).", late);
            // Only Keep saved: the prefs file still holds the kept mode.
            Assert.Equal(1600, Pref(game, "Screenmanager Resolution Width"));
            string log = GameRun.Log(game);
            Assert.Contains("(you chose Revert)", log);
        }

        [Fact]
        public void VsyncAndTheFrameLimitReachTheGameSettings()
        {
            using var game = new GameFolder();
            using var s = new GameRun.Running(game);
            // The first Off on the Basic page is VSync's; the first number field is the FPS limit.
            s.Do("frames 3", "key F11", "click Off", "type 90", "key Return", "frames 1");
            GraphicsSettingsState set = GraphicsSettingsManager.Instance.ActiveSettings;
            Assert.False(set.m_presentSettings.m_vsync);
            Assert.Equal(90, set.m_presentSettings.m_fpsLimit);
            // With VSync off in the game settings, Unity's vSyncCount is 0 as well, so the frame
            // limit is what paces frames.
            Assert.Equal(0, QualitySettings.vSyncCount);
            s.Do("play", "frames 5");
            Assert.Equal(90, Application.targetFrameRate);

            // A limit under 30 is saved as 30.
            s.Do("type 20", "key Return", "frames 1");
            Assert.Equal(30, GraphicsSettingsManager.Instance.ActiveSettings.m_presentSettings.m_fpsLimit);
            Assert.Equal(30, Application.targetFrameRate);
        }

        [Fact]
        public void FramePacingCapsTheLimitWithFrameGenerationOn()
        {
            using var game = new GameFolder();
            // The first start lays out the native payload and turns the game's Vsync off.
            GameRun.Play(game, "frames 3", "key F11", "click Off", "frames 1", "quit");
            // This is the config the plugin wrote during that first start; the text replace needs
            // its exact FrameGeneration = Off line, which the Contains check confirms first.
            string cfg = game.Read(GameRun.Cfg);
            Assert.Contains("FrameGeneration = Off", cfg);
            game.Write(GameRun.Cfg, cfg.Replace("FrameGeneration = Off", "FrameGeneration = FSR3"));

            using var s = new GameRun.Running(game);
            // A second start in the same folder reads FrameGeneration = FSR3; ten frames let the
            // pacing be set.
            s.Do("frames 10");
            // 60 Hz, even pacing: the game renders at most half of the shown 60 fps.
            Assert.Equal(30, Application.targetFrameRate);
            Assert.Contains("frame generation on, one frame halfway, up to 60 fps shown, half refresh off, Vsync off: the game renders at most 30 fps", GameRun.Log(game));
        }

        [Fact]
        public void PacedFramesQueueTwoWithoutTheGuardPuttingTheSettingBack()
        {
            using var game = new GameFolder();
            // The config asks for 1 queued frame, but with paced frames the mod uses 2; after 60
            // frames the Engine tab shows 2, with no note that a guard restored the config's
            // value.
            WriteCfg(game, "[4 - LOD & Streaming]\nMaxQueuedFrames = 1\n");
            using var s = new GameRun.Running(game);
            string engine = s.Do("frames 3", "key F11", "click Expert", "click Engine", "frames 60", "screen");
            Assert.Equal(2, QualitySettings.maxQueuedFrames);
            Assert.Contains("queued frames 2", engine);
            Assert.DoesNotContain("Put back: Max queued frames", engine);
        }

        [Fact]
        public void WithTheMasterSwitchOffNeitherThePacingNorTheRenderScaleApplies()
        {
            using var game = new GameFolder();
            // Written without WriteCfg, so the Master section holds MasterEnable = false; every
            // other section asks for something that would show if applied: 3 queued frames, half
            // refresh rate (a 30 fps limit at 60 Hz) and a 67 % render scale.
            game.Write(GameRun.Cfg, "[0 - Master]\nMasterEnable = false\n\n[4 - LOD & Streaming]\nMaxQueuedFrames = 3\n\n[Display]\nHalfRefreshRate = true\n\n[6 - Resolution & AA]\nCustomRenderScalePercent = 67\n");
            using var s = new GameRun.Running(game);
            s.Do("frames 10");
            Assert.NotEqual(30, Application.targetFrameRate);
            Assert.NotEqual(3, QualitySettings.maxQueuedFrames);

            // A new window size leaves the 3D view to the game's own setting, which is full size.
            s.Do("play", "frames 3");
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            s.Do("frames 2");
            // A disabled RawImage on the scaler means no scaled-down view is drawn.
            Assert.False(UnityEngine.Object.FindObjectsOfType<FrameBufferScaler>().Single().GetComponent<RawImage>().enabled);
        }

        [Fact]
        public void TheStartupGuardReplacesASavedSizeThatIsNotADisplayMode()
        {
            // Writes prefs holding a 1700 x 950 size with the given fullscreen mode: 1 is
            // FullScreenWindow, 3 is Windowed.
            static void Saved(GameFolder game, int mode) => game.Write("playerprefs.json",
                "{\"Screenmanager Resolution Width\": {\"type\": \"int\", \"value\": 1700}, \"Screenmanager Resolution Height\": {\"type\": \"int\", \"value\": 950},"
                + " \"Screenmanager Fullscreen mode\": {\"type\": \"int\", \"value\": " + mode + "}, \"Screenmanager Resolution Use Native\": {\"type\": \"int\", \"value\": 0}}");

            using (var game = new GameFolder())
            {
                Saved(game, 1);
                using (var s = new GameRun.Running(game)) s.Do("frames 20");
                // 1700 x 950 is not among the host display's modes, so the guard replaces it with
                // 2560 x 1440 and logs why.
                Assert.Equal((2560, 1440), (Screen.width, Screen.height));
                Assert.Contains("-> not a mode of this display: 2560x1440 set", GameRun.Log(game));
            }

            // Windowed, any size is fine; and the setting off leaves a fullscreen size alone.
            using (var game = new GameFolder())
            {
                Saved(game, 3);
                using (var s = new GameRun.Running(game)) s.Do("frames 2");
                Assert.Equal((1700, 950), (Screen.width, Screen.height));
                Assert.Contains("-> windowed: any size is fine", GameRun.Log(game));
            }
            using (var game = new GameFolder())
            {
                Saved(game, 1);
                WriteCfg(game, "[Display]\nFixUnsupportedResolution = false\n");
                using (var s = new GameRun.Running(game)) s.Do("frames 2");
                Assert.Equal((1700, 950), (Screen.width, Screen.height));
                Assert.Contains("-> off ([Display] FixUnsupportedResolution = false)", GameRun.Log(game));
            }
        }

        [Fact]
        public void Fsr1WithARenderScaleUnder100PutsItsMaterialOnTheScalerImageAndTakesItOffAgain()
        {
            using var game = new GameFolder();
            // Only the 67 % render scale comes from the config; FSR 1 itself is switched on later
            // from the Scaling tab.
            WriteCfg(game, "[6 - Resolution & AA]\nCustomRenderScalePercent = 67\n");
            using var s = new GameRun.Running(game);
            s.Do("frames 3", "play", "frames 10");
            RawImage image = UnityEngine.Object.FindObjectsOfType<FrameBufferScaler>().Single().GetComponent<RawImage>();
            Assert.DoesNotContain("GO FSR 1", image.material.name);

            string on = s.Do("key F11", "click Expert", "click Scaling", "click FSR 1", "frames 2", "screen");
            // 67 % of 1920 x 1080 is 1286.4 x 723.6, reported as 1287 x 724; at 1600 x 900 it
            // comes out exactly at 1072 x 603.
            Assert.Contains("Running: FSR 1 scales 1287x724 to 1920x1080", on);
            Assert.Equal("GO FSR 1 sharpening", image.material.name);
            Assert.Equal("GO FSR 1 upscaled", image.texture.name);

            // A new window size makes the game create a new frame texture: FSR 1 follows it.
            string resized = s.Do("click 1600x900", "click Apply", "click Keep", "frames 2", "screen");
            Assert.Contains("Running: FSR 1 scales 1072x603 to 1600x900", resized);
            Assert.Equal("GO FSR 1 sharpening", image.material.name);

            // Choosing the Vanilla preset turns FSR 1 off: the image loses the sharpening material
            // and the upscaled texture.
            s.Do("click Vanilla", "frames 2");
            Assert.DoesNotContain("GO FSR 1", image.material.name);
            Assert.NotEqual("GO FSR 1 upscaled", image.texture.name);
            string log = GameRun.Log(game);
            Assert.Contains("[FSR 1] on: 1287x724 to 1920x1080", log);
            Assert.Contains("[FSR 1] off", log);
        }

        [Fact]
        public void Fsr1AtFullRenderScaleStaysOff()
        {
            using var game = new GameFolder();
            // FSR 1 is chosen, but the render scale is left at 100, so the Scaling tab reports it
            // as waiting and its material never goes on.
            WriteCfg(game, "[6 - Resolution & AA]\nUpscaleFilter = FSR1\n");
            using var s = new GameRun.Running(game);
            string screen = s.Do("frames 3", "play", "frames 70", "key F11", "click Expert", "click Scaling", "frames 1", "screen");
            Assert.Contains("Not running: FSR 1 waits for a 3D render scale below 100 (it only scales up)", screen);
            Assert.DoesNotContain("GO FSR 1", UnityEngine.Object.FindObjectsOfType<FrameBufferScaler>().Single().GetComponent<RawImage>().material.name);
        }

        [Fact]
        public void TheGpuRowsShowAndTheShaderDumpWritesItsLogLines()
        {
            using var game = new GameFolder();
            using var s = new GameRun.Running(game);
            string engine = s.Do("frames 3", "key F11", "click Expert", "click Engine", "frames 1", "screen");
            // The expected labels are built from SystemInfo, so they match whatever device the
            // session reports.
            Assert.Contains("Label \"Graphics API: " + SystemInfo.graphicsDeviceType + " (" + SystemInfo.graphicsDeviceVersion + ")\"", engine);
            Assert.Contains("Label \"GPU: " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsDeviceVendor + "), " + SystemInfo.graphicsMemorySize + " MB\"", engine);
            Assert.Contains("Label \"Display: 1920x1080 at 60 Hz, Windowed\"", engine);
            // With no config, the pacing row shows limit 60, vsync 1 and 2 queued frames.
            Assert.Contains("Label \"Frame pacing: limit 60, vsync 1, queued frames 2\"", engine);

            // In the menu there is nothing to dump yet.
            s.Do("click Dump water", "frames 1");
            Assert.Contains("[Diagnostics] No live Water material found. Load into a world first.", GameRun.Log(game));

            // F11 closes the overlay before play; after the world loads it is opened again, and
            // Dump water is clicked once more, this time with live materials.
            s.Do("key F11", "play", "frames 10", "key F11", "click Dump water", "frames 1");
            string log = GameRun.Log(game);
            Assert.Contains("[Diagnostics] Water material 'Water (Instance)' uses shader 'Custom/Water'", log);
            // With no water dial set, the dump lists the game's own tessellation of 6.
            Assert.Contains("    _Tess (Float) = 6", log);
            Assert.Contains("[Diagnostics] Terrain material 'Terrain (Instance)' uses shader 'Custom/Heightmap'", log);
        }
    }
}
