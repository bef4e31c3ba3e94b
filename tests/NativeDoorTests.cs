/*
 * Runs the native door patcher through the host in fresh folders and judges it by the router it
 * copies, the patcher and game logs, and the status variables it leaves in the process
 * environment. Preload is one start: Prepare fills the folder, then the patchers run in a new
 * context. Calling Preload again on the same folder is a later start that reads whatever state
 * file the earlier start left behind.
 */
using System;
using System.IO;
using GameHost;
using Xunit;

namespace GraphicsOverdrive.Tests
{
    public class NativeDoorTests
    {
        private const string Log = "BepInEx/cache/GraphicsOverdrive/vulkan/patcher.log";

        private static void Preload(GameFolder game)
        {
            Host.Prepare(game.Root);
            Host.RunPatchers(Host.NewContext());
        }

        [Fact]
        public void OpensWithThePayloadAndCopiesTheRouter()
        {
            using var game = new GameFolder();
            Preload(game);
            Assert.True(File.Exists(game.File("Game_Data/Plugins/x86_64/libgo_router.so")));
            Assert.Equal("active", Environment.GetEnvironmentVariable("GO_NATIVE_STATUS"));
            Assert.Contains("Native Vulkan layer activated", game.Read(Log));
            Assert.Contains("VK_LAYER_WELDEVEX_graphics_overdrive", Environment.GetEnvironmentVariable("VK_INSTANCE_LAYERS"));
        }

        [Fact]
        public void StaysShutWithoutThePayload()
        {
            using var game = new GameFolder();
            Directory.CreateDirectory(game.Root);
            Preload(game);
            Assert.False(File.Exists(game.File("Game_Data/Plugins/x86_64/libgo_router.so")));
            Assert.Contains("Native door not available", game.Read("BepInEx/LogOutput.log"));
        }

        [Fact]
        public void StaysShutWhenSwitchedOffInTheConfig()
        {
            using var game = new GameFolder();
            Host.Prepare(game.Root);
            // Written between Prepare and RunPatchers, so this start's patcher already reads
            // Enabled = false.
            game.Write("BepInEx/config/com.weldevex.graphicsoverdrive.cfg", "[Native]\nEnabled = false\n");
            Host.RunPatchers(Host.NewContext());
            Assert.Equal("off: switched off in the config ([Native] Enabled = false)", Environment.GetEnvironmentVariable("GO_NATIVE_STATUS"));
        }

        [Fact]
        public void ReducesAfterOneEarlyEndAndTurnsSafeAfterTwo()
        {
            using var game = new GameFolder();
            string state = "BepInEx/cache/GraphicsOverdrive/vulkan/state.txt";
            Preload(game);
            // Writing a mid-start stage into the state file makes the previous start look as if it
            // ended early, and one such early end gives the reduced stage.
            game.Write(state, "state=instance_created\n");
            Preload(game);
            Assert.Equal("reduced", Environment.GetEnvironmentVariable("GO_NATIVE_STAGE"));
            // A second early end, at a later stage, makes two in a row and switches the next start
            // to safe mode.
            game.Write(state, "state=swapchain_requested\n");
            Preload(game);
            Assert.StartsWith("not active: safe mode: 2 native starts", Environment.GetEnvironmentVariable("GO_NATIVE_STATUS"));
        }
    }
}
