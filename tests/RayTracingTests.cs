using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GameHost;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GraphicsOverdrive.Tests
{
    public class RayTracingTests
    {
        private const string Marker = "BepInEx/cache/GraphicsOverdrive/rt-shadows-state.txt";

        // The "High" level of the overlay with reflections on water and the game's SSR switched on.
        private const string AllOn = "[Native Ray Tracing]\nSunShadows = Hybrid\nGlobalIllumination = Full\nReflections = true\n"
            + "WaterReflections = true\nPointLights = true\n\n[2 - Ray Tracing & AO]\nEnableScreenSpaceReflections = true\n";

        /// <summary>A new game folder with the native payload and the given settings written before the first start.</summary>
        private static GameFolder NewGame(string cfg)
        {
            var game = new GameFolder();
            Host.Prepare(game.Root);
            game.Write(GameRun.Cfg, cfg);
            return game;
        }

        private static string Run(StringWriter output, params string[] script)
        {
            foreach (string line in script) Host.Step(line, output);
            return output.ToString();
        }

        private static string Screen()
        {
            var output = new StringWriter();
            Host.Step("screen", output);
            return output.ToString();
        }

        private static int Count(string text, string part)
        {
            int n = 0;
            for (int at = text.IndexOf(part, StringComparison.Ordinal); at >= 0; at = text.IndexOf(part, at + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        private static AmplifyOcclusionEffect Ssao => CameraEffects.instance.GetComponent<AmplifyOcclusionEffect>();

        private static bool Ssr => CameraEffects.instance.GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>().profile.screenSpaceReflection.enabled;

        private static Light[] PointLights() =>
            UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.type == LightType.Point).ToArray();

        /// <summary>Records, each time the game camera renders, how many point lights Unity would light it with.</summary>
        private sealed class LightSpy
        {
            public readonly List<int> OnDuringRender = new List<int>();
            public LightSpy() { Camera.onPreRender += Seen; }
            private void Seen(Camera cam)
            {
                if (cam == Camera.main) OnDuringRender.Add(PointLights().Count(l => l.enabled));
            }
        }

        [Fact]
        public void InAWorldTheSceneReachesTheRouterEachFrameAndThePointLightsAreTakenOver()
        {
            using GameFolder game = NewGame(AllOn);
            Host.Launch(game.Root);
            try
            {
                var output = new StringWriter();
                Run(output, "frames 3", "key F11", "frames 1");
                Assert.Contains("| Label \"waiting for a world\"", Screen());
                Run(output, "key F11", "play");
                var spy = new LightSpy();
                Run(output, "frames 330", "key F11", "frames 1");
                string screen = Screen();
                string log = GameRun.Log(game);

                Assert.Contains("[RayTracing] on: shadows Hybrid, GI Full, reflections True, water True, point lights True", log);
                Assert.Contains("[RayTracing] first rays traced", log);
                Assert.Equal("active", game.Read(Marker).Trim());

                // The command buffers sit on the game camera and on the sun.
                Camera cam = Camera.main;
                Assert.Contains(cam.GetCommandBuffers(CameraEvent.BeforeReflections), b => b.name == "GraphicsOverdrive ray tracing (scene, rays, GI)");
                Assert.Contains(cam.GetCommandBuffers(CameraEvent.AfterLighting), b => b.name == "GraphicsOverdrive ray-traced point lights");
                Light sun = EnvMan.instance.m_dirLight;
                Assert.Contains(sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask), b => b.name == "GraphicsOverdrive ray-traced shadows (shadow mask)");

                // What the scene holds within the traced reach: every terrain cell, the rocks, trunks and leaf
                // cards within range + 30 m, and the player's skinned body; the leaves are traced with the one mask
                // of their texture.
                Vector3 at = cam.transform.position;
                float reach = 60f + 30f;
                int terrain = Heightmap.Instances.OfType<Heightmap>().Count(h => !h.IsDistantLod && h.isActiveAndEnabled);
                MeshRenderer[] casters = UnityEngine.Object.FindObjectsOfType<MeshRenderer>()
                    .Where(r => r.GetComponent<Heightmap>() == null && r.transform.root != cam.transform
                        && r.GetComponent<MeshFilter>()?.sharedMesh != null && r.bounds.SqrDistance(at) <= reach * reach).ToArray();
                int leaves = casters.Count(r => r.sharedMaterial.name == "beech_leaf");
                Assert.True(leaves > 0);
                Assert.Contains("running: " + (terrain + casters.Length + 1) + " objects traced (1 skinned: characters)", screen);
                Assert.Contains("leaves: " + leaves + " with 1 alpha masks", screen);
                // The materials reach the router too, with the tiles read from the leaves', the bark's and the
                // body's textures; the body's skinned vertices reach it each frame. The full line is logged 5 s
                // after the start.
                Assert.Matches(@"\[RayTracing\] shadows Hybrid, GI \+ reflections \+ water \+ 5 point lights .* records 5, materials [1-9]\d* \(3 tiles", log);
                Assert.Matches(@"router skin builds 1 refits [1-9]\d* refused 0", log);

                // Taken over: while the game camera renders, Unity lights none of the five torches and fires
                // near the start, and every one is back on after the frame.
                Assert.Equal(5, PointLights().Length);
                Assert.True(spy.OnDuringRender.Count > 200);
                Assert.All(spy.OnDuringRender.Skip(spy.OnDuringRender.Count - 100), n => Assert.Equal(0, n));
                Assert.All(PointLights(), l => Assert.True(l.enabled));
                Host.Step("quit", output);
            }
            finally
            {
                Host.Shutdown();
            }
            // A clean end leaves no crash marker behind.
            Assert.Equal("clean", game.Read(Marker).Trim());
        }

        [Fact]
        public void GiAndReflectionsTakeTheGamesAoAndSsrAndGiveThemBack()
        {
            using GameFolder game = NewGame(AllOn);
            Host.Launch(game.Root);
            try
            {
                var output = new StringWriter();
                Run(output, "frames 3", "play");
                var spy = new LightSpy();
                Run(output, "frames 60");
                Assert.False(Ssao.enabled);
                Assert.False(Ssr);
                Assert.Contains("[RayTracing] screen-space ambient occlusion off: the traced GI replaces it", GameRun.Log(game));

                // Low: sun shadows only. The game's AO and SSR come back, and the point lights are the game's.
                Run(output, "key F11", "frames 1", "click Low", "frames 2");
                Assert.True(Ssao.enabled);
                Assert.True(Ssr);
                int seen = spy.OnDuringRender.Count;
                Run(output, "frames 5");
                Assert.All(spy.OnDuringRender.Skip(seen), n => Assert.Equal(5, n));

                // Medium: GI (ambient occlusion) without reflections takes the AO again and leaves the SSR on.
                Run(output, "click Medium", "frames 3");
                Assert.False(Ssao.enabled);
                Assert.True(Ssr);
            }
            finally
            {
                Host.Shutdown();
            }
        }

        [Fact]
        public void ACrashMarkerLeftActiveSwitchesEverythingOffWithItsWarning()
        {
            using GameFolder game = NewGame(AllOn);
            game.Write(Marker, "active\n");
            string screen = GameRun.Play(game, "frames 3", "play", "frames 40", "key F11", "frames 1", "screen", "quit");
            string log = GameRun.Log(game);
            string why = "switched off: the game did not close cleanly last time while ray tracing ran (switch it on again to retry)";
            Assert.Contains("[Warning:GraphicsOverdrive] [RayTracing] " + why, log);
            Assert.DoesNotContain("[RayTracing] on:", log);
            Assert.Contains("| Label \"" + why + "\"", screen);
            string cfg = game.Read(GameRun.Cfg);
            foreach (string off in new[] { "SunShadows = Off", "GlobalIllumination = Off", "Reflections = false", "WaterReflections = false", "PointLights = false" })
                Assert.Contains("\n" + off, cfg);
            Assert.Equal("clean", game.Read(Marker).Trim());
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetRenderEvent();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RenderEvent(int eventId, IntPtr data);

        [Fact]
        public void AFailedRouterStateLatchesStoppedUntilASettingChanges()
        {
            using GameFolder game = NewGame(AllOn);
            Host.Launch(game.Root);
            IntPtr lib = IntPtr.Zero, block = Marshal.AllocHGlobal(64);
            try
            {
                var output = new StringWriter();
                Run(output, "frames 3", "play", "frames 40");
                Assert.Equal(1, Count(GameRun.Log(game), "[RayTracing] on:"));

                // The router is handed a frame block it cannot read (as from a mod built for another layout); it
                // reports itself failed until the next good frame, so the block follows every frame until a poll sees it.
                for (int i = 0; i < 64; i++) Marshal.WriteByte(block, i, 0);
                lib = NativeLibrary.Load(game.File("Game_Data/Plugins/x86_64/libgo_router.so"));
                var getEvent = Marshal.GetDelegateForFunctionPointer<GetRenderEvent>(NativeLibrary.GetExport(lib, "go_router_get_render_event"));
                var renderEvent = Marshal.GetDelegateForFunctionPointer<RenderEvent>(getEvent());
                for (int i = 0; i < 60 && !GameRun.Log(game).Contains("[RayTracing] stopped:"); i++)
                {
                    renderEvent(5, block);
                    Host.Step("frames 1", output);
                }
                string why = "frame block of 0 bytes, ABI 0; this router reads 2616 bytes, ABI 6";
                Assert.Contains("[RayTracing] stopped: " + why + " - the game's own shadows and lighting stay.", GameRun.Log(game));

                // It stays stopped while the settings are the same, and the game gets its AO back.
                Run(output, "frames 90", "key F11", "frames 1");
                Assert.Contains("| Label \"stopped: " + why + " (change a ray tracing setting to try again)\"", Screen());
                Assert.Equal(1, Count(GameRun.Log(game), "[RayTracing] on:"));
                Assert.True(Ssao.enabled);

                // A changed setting tries again.
                Run(output, "click Medium", "frames 3");
                Assert.Equal(2, Count(GameRun.Log(game), "[RayTracing] on:"));
                Assert.Contains("[RayTracing] on: shadows Hybrid, GI AmbientOcclusion", GameRun.Log(game));
            }
            finally
            {
                Host.Shutdown();
                Marshal.FreeHGlobal(block);
                if (lib != IntPtr.Zero) NativeLibrary.Free(lib);
            }
        }
    }
}
