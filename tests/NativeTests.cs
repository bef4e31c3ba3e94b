/*
 * Runs the game through the host in fresh folders and checks the native side by what it leaves
 * behind: overlay screen dumps returned by GameRun.Play, the game log, the .cfg, cache files,
 * installed libraries and environment variables. Configure spends one start writing the .cfg and
 * then edits keys, so the next starts read those values. Play runs a script up to its quit step,
 * while Running and Launch/Step/Shutdown keep one game alive across several commands. State files
 * and the log carry results from one start to the next.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using GameHost;
using Xunit;

namespace GraphicsOverdrive.Tests
{
    /// <summary>
    /// The native side through the host: the door's verdict in the overlay, the router, the FSR 3 /
    /// DLSS upscaler, frame generation with its frame capture, the ray tracing probe and the
    /// smooth-motion guard.
    /// </summary>
    public class NativeTests
    {
        /// <summary>
        /// Where the door installs its router library; whether the file exists shows whether the
        /// door opened.
        /// </summary>
        private const string Router = "Game_Data/Plugins/x86_64/libgo_router.so";
        /// <summary>
        /// State file of the smooth-motion guard; its first line starts with state=pending, retry
        /// or menu as starts go by.
        /// </summary>
        private const string Guard = "BepInEx/config/GraphicsOverdrive/smooth-motion.txt";
        private const string Vulkan = "BepInEx/cache/GraphicsOverdrive/vulkan/";

        // A first start writes the whole .cfg; then the given keys get the given values.
        private static void Configure(GameFolder game, params (string Key, string Value)[] values)
        {
            GameRun.Play(game, "quit");
            string cfg = game.Read(GameRun.Cfg);
            foreach (var (key, value) in values)
                cfg = Regex.Replace(cfg, "^" + Regex.Escape(key) + " = .*$", key + " = " + value, RegexOptions.Multiline);
            game.Write(GameRun.Cfg, cfg);
        }

        private static string[] ExpertTab(string tab, params string[] then)
        {
            // Waits three frames, presses F11, clicks Expert and then the tab, leaving two frames
            // after each step.
            var script = new System.Collections.Generic.List<string> { "frames 3", "key F11", "frames 2", "click Expert", "frames 2", "click " + tab, "frames 2" };
            script.AddRange(then);
            // quit always comes last, so the caller's steps run on the open tab first.
            script.Add("quit");
            return script.ToArray();
        }

        [Fact]
        public void ShutDoorIsExplainedInTheOverlayAndItsSwitchOpensItNextStart()
        {
            // No payload: the door stays away, the native settings are never bound, and the
            // Ray Tracing tab says why.
            using (var bare = new GameFolder())
            {
                Directory.CreateDirectory(bare.Root);
                string screen = GameRun.Play(bare, ExpertTab("Ray Tracing", "screen"));
                Assert.Contains("Ray tracing needs the Native Door: the native door patcher is not installed", screen);
                Assert.Contains("[Native] FSR 3 not available: the native door patcher is not installed", GameRun.Log(bare));
                Assert.DoesNotContain("[Native Scaler]", bare.Read(GameRun.Cfg));
            }

            // Switched off in the .cfg: the router the first start installed is removed, the
            // Scaling tab offers the switch with the door's reason, and switching it on opens the
            // door at the next start.
            using var game = new GameFolder();
            Configure(game, ("Enabled", "false"));
            // Configure's first start installed the router; the edited .cfg is read only by the
            // start after it.
            Assert.True(File.Exists(game.File(Router)));
            string off = GameRun.Play(game, ExpertTab("Scaling", "screen", "click Native Door for FSR 3", "frames 1"));
            // The toggle reads False because this dump is taken before the click.
            Assert.Contains("Native Door for FSR 3 (read when the game starts)\" = False", off);
            Assert.Contains("FSR 3: native door off: switched off in the config ([Native] Enabled = false)", off);
            Assert.DoesNotContain("Toggle \"FSR 3\"", off);
            Assert.False(File.Exists(game.File(Router)));
            // The leading newline makes this match a line that begins with Enabled.
            Assert.Contains("\nEnabled = true", game.Read(GameRun.Cfg));

            // Substring(seen) keeps only what the next start appends, so the first start's lines
            // can't satisfy the check.
            int seen = GameRun.Log(game).Length;
            GameRun.Play(game, "frames 2", "quit");
            Assert.True(File.Exists(game.File(Router)));
            Assert.Contains("[Native] Router loaded (state idle, GPU 'stand-in renderer (no GPU)') | FSR 3: usable", GameRun.Log(game).Substring(seen));
        }

        [Fact]
        public void Fsr3TurnsOnFromTheOverlayAndVanillaHandsTheScaleBack()
        {
            using var game = new GameFolder();
            // One start picks the upscaler, waits 40 frames, dumps the screen, switches to
            // Vanilla, waits again and dumps a second screen into the same string.
            string screen = GameRun.Play(game, ExpertTab("Scaling", "click FSR 3", "frames 40", "screen", "click Vanilla", "frames 40", "screen"));
            string log = GameRun.Log(game);
            Assert.Contains("[Native] Router loaded", log);
            Assert.Contains("[Upscaler] FSR 3 Quality on: output 1920x1080, output scale 100%", log);
            Assert.Contains("[Upscaler] off: Vanilla scaling (the game's own scaler)", log);

            // While it runs the game renders at the mode's size (the HUD shows the render target),
            // and the status line names the chain; Vanilla puts the game's own scale back.
            int on = screen.IndexOf("Running: FSR 3 Quality: 1280x720 -> 1920x1080", StringComparison.Ordinal);
            int scaled = screen.IndexOf("Scale: FSR 3 Quality 1280x720", StringComparison.Ordinal);
            int back = screen.LastIndexOf("Scale: 100%", StringComparison.Ordinal);
            // back > scaled makes the 100% line come from the second dump, after the scaled one.
            Assert.True(on >= 0 && scaled >= 0 && back > scaled, screen);
            Assert.Contains("Toggle \"Quality\" = True", screen);
            // Everything after the first scaled line must lack the running line, so that line must
            // precede it in the first dump and be gone from the second.
            Assert.DoesNotContain("Running: FSR 3", screen.Substring(scaled + 1));
            Assert.Contains("Scaler = Vanilla", game.Read(GameRun.Cfg));
        }

        [Fact]
        public void Fsr3ShiftsTheMipBiasOfTheWorldsTexturesAndVanillaPutsItBack()
        {
            using var game = new GameFolder();
            // Running keeps the game alive between Do calls, so the test can read Unity objects
            // while the upscaler is on.
            using var run = new GameRun.Running(game);
            run.Do("frames 3", "play", "frames 60", "key F11", "click Expert", "click Scaling", "click FSR 3", "frames 40");
            // Searches every loaded material, inactive ones included; First throws if none is
            // named beech_bark.
            UnityEngine.Texture bark = System.Linq.Enumerable.First(UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Material>(), m => m.name == "beech_bark").mainTexture;
            // Auto: log2 of the render width over the output width, minus one.
            Assert.Equal(Math.Log(1280.0 / 1920.0, 2.0) - 1.0, bark.mipMapBias, 3);
            run.Do("click Vanilla", "frames 2");
            Assert.Equal(0f, bark.mipMapBias);
        }

        [Fact]
        public void SwitchingTheModOffWhileFsr3RunsHandsTheRenderSizeBackToTheGame()
        {
            using var game = new GameFolder();
            Configure(game, ("CustomRenderScalePercent", "67"));
            using var run = new GameRun.Running(game);
            run.Do("frames 3", "play", "frames 60", "key F11", "click Expert", "click Scaling", "click FSR 3", "frames 40");
            run.Do("click Engine", "click Graphics Overdrive on", "frames 5");
            // Single demands exactly one FrameBufferScaler, and its RawImage must end up disabled.
            Assert.False(System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsOfType<FrameBufferScaler>()).GetComponent<UnityEngine.UI.RawImage>().enabled);
        }

        [Fact]
        public void DlssIsNotOfferedWithoutTheAddOnNorOnADeviceThatCannotRunIt()
        {
            using var game = new GameFolder();
            // Both the scaler and frame generation ask for the add-on's backend.
            Configure(game, ("Scaler", "DLSS"), ("FrameGeneration", "DLSS"));

            // Without the add-on the router has no DLSS backend.
            string screen = GameRun.Play(game, "frames 3", "key F11", "frames 2", "screen", "quit");
            Assert.Contains("Not running: DLSS is not installed (the optional DLSS add-on)", screen);
            Assert.DoesNotContain("Button \"DLSS\"", screen);
            // The .cfg description names one upscaler here and both once the add-on file exists.
            Assert.Contains("Native Door for FSR 3 upscaling", game.Read(GameRun.Cfg));

            // With it, both names are used and the router reports the backend, which this device
            // cannot run: still neither choice is offered.
            game.Write("BepInEx/patchers/GraphicsOverdrive.Dlss/native/linux-x64/libgo_backend_dlss.so", "");
            screen = GameRun.Play(game, "frames 3", "key F11", "frames 2", "screen", "quit");
            string log = GameRun.Log(game);
            Assert.Contains("Router add-on folders: " + game.File("BepInEx/patchers/GraphicsOverdrive.Dlss/native/linux-x64"), log);
            Assert.Contains("| FSR 3: usable | DLSS: not usable (needs an NVIDIA GeForce RTX GPU", log);
            Assert.Contains("Not running: DLSS cannot run on this PC: needs an NVIDIA GeForce RTX GPU", screen);
            Assert.Contains("Not running: DLSS Frame Generation cannot run on this PC", screen);
            Assert.DoesNotContain("Button \"DLSS\"", screen);
            Assert.DoesNotContain("NV Smooth Motion", screen);
            Assert.Contains("Native Door for FSR 3 / DLSS upscaling", game.Read(GameRun.Cfg));
        }

        [Fact]
        public void FrameGenerationFeedsTheRouterAndRecordsTwentyFourFrames()
        {
            using var game = new GameFolder();
            // FSR 3 at 20% keeps the recorded images small.
            Configure(game, ("FrameGeneration", "FSR3"), ("Scaler", "FSR3"), ("CustomRenderScalePercent", "20"));
            var output = new StringWriter();
            // Launch keeps the game running so Step can feed it one command at a time; Shutdown
            // sits in finally, so a failing assertion still ends the run.
            Host.Launch(game.Root);
            try
            {
                Assert.Contains("backend=fsr3", game.Read(Vulkan + "fg.cfg"));
                Assert.Contains("VK_LAYER_WELDEVEX_frame_generation", Environment.GetEnvironmentVariable("VK_INSTANCE_LAYERS"));
                foreach (string line in ExpertTab("Scaling", "frames 130", "screen", "click record 24 frames"))
                    if (line != "quit") Host.Step(line, output);
                string status = output.ToString();
                Assert.Contains("Running: FSR 3 frame generation: 60 rendered + 60 generated = 120 fps shown", status);
                Assert.Contains("HUD from the real frames", status);

                // A 3 s countdown, up to 20 s for the camera to turn, 24 frames, then the files.
                bool done = false;
                // At most 400 rounds of ten frames, 4000 frames, which is about 67 s at 60
                // rendered frames per second, well past the 23 s the countdown, turn and frames
                // need.
                for (int i = 0; i < 400 && !done; i++)
                {
                    var screen = new StringWriter();
                    Host.Step("frames 10", screen);
                    Host.Step("screen", screen);
                    done = screen.ToString().Contains("done: 24 frames in ");
                }
                Assert.True(done);
            }
            finally
            {
                Host.Shutdown();
            }
            string[] takes = Directory.GetDirectories(game.File("BepInEx/cache/GraphicsOverdrive"), "capture-*");
            Assert.Single(takes);
            // Three files per recorded frame plus one more: 24 x 3 + 1 = 73.
            Assert.Equal(24 * 3 + 1, Directory.GetFiles(takes[0]).Length);
            // Four bytes per pixel: depth at render size is 384 x 216 x 4 = 331,776 bytes, and the
            // upscaled image at output size is 1920 x 1080 x 4 = 8,294,400 bytes.
            Assert.Equal(384 * 216 * 4, new FileInfo(Path.Combine(takes[0], "f23_depth.raw")).Length);
            Assert.Equal(1920 * 1080 * 4, new FileInfo(Path.Combine(takes[0], "f00_upscaled.raw")).Length);
            string[] frames = File.ReadAllLines(Path.Combine(takes[0], "params.txt"));
            // Frames are numbered from 0, so the last params line belongs to frame 23.
            Assert.StartsWith("frame 23 jitter ", frames[frames.Length - 1]);
            Assert.Contains("render 384x216 output 1920x1080", frames[frames.Length - 1]);
            Assert.Contains("[FrameGen] Recording done: 24 frames in " + takes[0], GameRun.Log(game));
        }

        [Fact]
        public void RayTracingProbeRunsAgainToItsResult()
        {
            using var game = new GameFolder();
            string screen = GameRun.Play(game, ExpertTab("Ray Tracing", "screen", "click Run the ray tracing probe again", "frames 100", "screen"));
            // The result must appear after the not-yet-run line, so it comes from the probe
            // started by the click.
            int first = screen.IndexOf("The ray tracing probe has not run this session", StringComparison.Ordinal);
            int result = screen.IndexOf("Native ray tracing probe: WORKS, ", StringComparison.Ordinal);
            Assert.True(first >= 0 && result > first, screen);
            Assert.Contains("Game's device: acceleration structures yes, ray queries yes, RT pipelines yes", screen);
            string log = GameRun.Log(game);
            Assert.Contains("[RayTracing] native probe: done: ", log);
            // The near, far and miss checks cover 256 + 256 + 3584 = 4096 rays.
            Assert.Matches(@"rays: \d+ cast, near hits ok \d+/256, far hits ok \d+/256, misses ok \d+/3584, wrong \d+", log);
        }

        [Fact]
        public void RayTracingProbeReportsADeviceWithoutTheExtensions()
        {
            // With the layer adding nothing, the device lacks ray tracing and the probe says so.
            using var game = new GameFolder();
            Configure(game, ("Inject", "false"));
            string screen = GameRun.Play(game, ExpertTab("Ray Tracing", "click Run the ray tracing probe again", "frames 100", "screen"));
            Assert.Contains("Switched on, but this start did not enable ray tracing on the game's device", screen);
            Assert.Contains("Game's device: acceleration structures no, ray queries no, RT pipelines no", screen);
            Assert.Contains("Native ray tracing probe: unavailable (the layer adds no extensions this start (inject is off))", screen);
        }

        [Fact]
        public void SmoothMotionPendingStartAsksAndTryAgainRequestsItNextStart()
        {
            using var game = new GameFolder();
            Configure(game, ("FrameGeneration", "NvidiaSmoothMotion"));
            // A two-frame start quits long before five seconds of menu, so it ends still pending,
            // which marks a start that stopped early.
            GameRun.Play(game, "frames 2", "quit");
            Assert.Equal("1", Environment.GetEnvironmentVariable("NVPRESENT_ENABLE_SMOOTH_MOTION"));
            Assert.StartsWith("state=pending", game.Read(Guard));

            // The start with it stopped before the menu: this one leaves it off and asks.
            string screen = GameRun.Play(game, "frames 3", "key F11", "frames 2", "screen", "click Try it again at the next start", "frames 2", "screen", "quit");
            Assert.Contains("NVIDIA Smooth Motion left off this start", GameRun.Log(game));
            Assert.Contains("Smooth Motion is off for this start: the last start with it stopped before the main menu.", screen);
            Assert.Contains("Button \"Turn it off\"", screen);
            Assert.Contains("Smooth Motion will be tried again at the next start.", screen);
            // After Try again the state is retry, so the next start sets the driver variable
            // again.
            Assert.StartsWith("state=retry", game.Read(Guard));

            // The next start asks the driver again; past five seconds of menu it counts as a good start.
            GameRun.Play(game, "frames 320", "quit");
            Assert.Equal("1", Environment.GetEnvironmentVariable("NVPRESENT_ENABLE_SMOOTH_MOTION"));
            Assert.StartsWith("state=menu", game.Read(Guard));
            screen = GameRun.Play(game, "frames 3", "key F11", "frames 2", "screen", "quit");
            Assert.DoesNotContain("Smooth Motion is off", screen);
            // After a good start the feature is requested without asking, and this short start
            // leaves the state at pending again.
            Assert.StartsWith("state=pending", game.Read(Guard));
        }

        [Fact]
        public void SmoothMotionTurnOffSwitchesItOffForGood()
        {
            using var game = new GameFolder();
            Configure(game, ("FrameGeneration", "NvidiaSmoothMotion"));
            GameRun.Play(game, "frames 2", "quit");
            // Two short starts in a row: the second finds the first still pending and holds the
            // feature off, which is reported as crashed.
            GameRun.Play(game, "frames 2", "quit");
            Assert.Equal("crashed", Environment.GetEnvironmentVariable("GO_NATIVE_SM_HELD"));

            // Held again (the answer was never given): the still-off wording; Turn it off ends it.
            string screen = GameRun.Play(game, "frames 3", "key F11", "frames 2", "screen", "click Turn it off", "frames 2", "screen", "quit");
            Assert.Contains("Smooth Motion is still off: an earlier start with it stopped before the main menu.", screen);
            Assert.DoesNotContain("Try it again", screen.Substring(screen.LastIndexOf("| Window", StringComparison.Ordinal)));
            Assert.Contains("FrameGeneration = Off", game.Read(GameRun.Cfg));

            // The next start reads FrameGeneration = Off, deletes the guard file and leaves the
            // driver variable unset.
            GameRun.Play(game, "frames 2", "quit");
            Assert.False(File.Exists(game.File(Guard)));
            Assert.Null(Environment.GetEnvironmentVariable("NVPRESENT_ENABLE_SMOOTH_MOTION"));
        }
    }
}
