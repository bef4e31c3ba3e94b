/*
 * Drives the plug-in through scripted game sessions and checks what it shows and what it writes.
 * Each test makes a throwaway GameFolder and runs it, either step by step through GameRun.Running
 * or as a whole session through GameRun.Play. The steps are command strings such as "frames N",
 * "key F11", "click label", "type text" and "screen", and a "screen" step hands back a text dump
 * of the GUI that the asserts search for "| Kind \"text\"" lines. Results are read back from the
 * cfg file, the log, QualitySettings, Screen and the loaded Texture2D objects. WriteCfg, WritePack
 * and WritePngPack lay files into the folder before the run starts, because the plug-in and the
 * pack loaders read them at start-up.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using GameHost;
using UnityEngine;
using Xunit;

namespace GraphicsOverdrive.Tests
{
    /// <summary>
    /// The live overlay (F11), the FPS HUD (F10), the VRAM bar, and the texture packs, each through the example's host.
    /// </summary>
    public class OverlayTests
    {
        /// <summary>
        /// Reads the whole settings file again on each call, so every lookup sees what the plug-in
        /// has written so far.
        /// </summary>
        private static string Cfg(GameFolder game) => game.Read(GameRun.Cfg);

        private static string CfgValue(GameFolder game, string key)
        {
            // Multiline anchors make the pattern match one "key = value" line anywhere in the
            // file; with a key in two sections the first one wins. Trim drops a trailing '\r' from
            // CRLF files.
            Match m = Regex.Match(Cfg(game), "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline);
            // Returns null, not an empty string, when the key is absent, so asserts can tell a
            // missing key from a blank one.
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>A settings file of this version holding only the given lines (the rest take their defaults).</summary>
        private static void WriteCfg(GameFolder game, string section, params string[] lines)
        {
            // The header names version 1.2.3, the version the plug-in itself writes (see
            // SettingsTests), so the file reads as current. Keys are written bare, with no type or
            // default comments, and the file always ends with a newline.
            game.Write(GameRun.Cfg, "## Settings file was created by plugin GraphicsOverdrive v1.2.3\n## Plugin GUID: com.weldevex.graphicsoverdrive\n\n["
                + section + "]\n\n" + string.Join("\n", lines) + "\n");
        }

        // ---- the overlay ----

        [Fact]
        public void F11OpensTheBasicPageAndExpertShowsTheVramBarAndNineTabs()
        {
            // Both the folder and the running game are disposed at the end of the test, in reverse
            // order of creation.
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            // Three frames give the plug-in time to start before F11 opens the window, which comes
            // up on the Basic page on a fresh folder.
            string basic = run.Do("frames 3", "key F11", "screen");
            Assert.Contains("| Window \"⚡ GRAPHICS OVERDRIVE — Live Dial Suite\"", basic);
            Assert.Contains("| Label \"Basic: the main choices on one page. Expert: every dial, in tabs.\"", basic);
            Assert.Contains("| Button \"Balanced\"", basic);
            Assert.Contains("| Label \"Now: 1920 x 1080, windowed, 60 Hz.\"", basic);
            Assert.Contains("| Button \"❌ Close (F11)\"", basic);
            // The Basic page has neither the VRAM estimate nor the tab strip.
            Assert.DoesNotContain("Estimated peak", basic);
            Assert.DoesNotContain("🔦 Ray Tracing", basic);

            // Switching to Expert is saved at once as MenuMode, so the next F11 opens the window
            // in the same mode.
            string expert = run.Do("click Expert", "screen");
            Assert.Equal("Expert", CfgValue(game, "MenuMode"));
            // The device line is built from SystemInfo at run time, so the expected text follows
            // whatever device the engine reports.
            Assert.Contains("| Label \"🎮 " + SystemInfo.graphicsDeviceName + " [" + SystemInfo.graphicsDeviceType + "]\"", expert);
            Assert.Contains("| Label \"Status: Optimal (Safe)\"", expert);
            Assert.Contains("| Label \"Estimated peak: ", expert);
            Assert.Contains("| Label \"Headroom: ", expert);
            Assert.Contains("| Button \"▶ ⚡ Presets\"", expert);
            Assert.Contains("| Label \"Instant Quality Presets\"", expert);
            Assert.Contains("| Button \"🔄 Force Apply All Dials\"", expert);
            Assert.Contains("| Button \"❌ Close Overlay (F11)\"", expert);

            // Per tab: the text that the click step matches, the full button text, the page
            // header, and one row from that page that shows a default value (for example shadow
            // distance 220 and FOV 65).
            var tabs = new (string Click, string Tab, string Header, string Row)[]
            {
                ("SSR & AO", "🪞 SSR & AO", "Screen-Space Reflections & Ambient Occlusion", "Toggle \"  Enable Screen Space Reflections (SSR)\" = False"),
                ("Shadows", "💡 Shadows", "Shadows & Realtime Dynamic Lighting", "TextField \"num_ShadowDistance\" = 220"),
                ("Ray Tracing", "🔦 Ray Tracing", "Ray Tracing (experimental)", "Label \"RT Shadows:\""),
                ("Foliage", "🌲 Foliage", "Vegetation, Foliage & Geometry LOD", "TextField \"num_ClutterDistance\" = 60"),
                ("Water/VFX", "🌊 Water/VFX", "Water, Terrain & Atmosphere", "TextField \"num_WaterTessellation\" = 6"),
                ("Scaling", "🎯 Scaling", "Resolution Scaling & Texture Sharpness", "Label \"No texture packs detected\""),
                ("Camera", "🎨 Camera", "Post-Processing & Cinematic Camera", "TextField \"num_CameraFieldOfView\" = 65"),
                ("Engine", "⚙️ Engine", "Engine Latency & Streaming", "Label \"Overlay Key (this window)\""),
                ("Presets", "⚡ Presets", "Instant Quality Presets", "Label \"Active Profile: balanced  [Display: 1920x1080]\""),
            };
            foreach (var (click, tab, header, row) in tabs)
            {
                // Tabs are visited in list order within one running window, so each page is
                // reached from the page before it.
                string page = run.Do("click " + click, "screen");
                // The selected tab's button gains a "▶ " prefix; the others keep their plain text.
                Assert.Contains("| Button \"▶ " + tab + "\"", page);
                Assert.Contains("| Label \"" + header + "\"", page);
                Assert.Contains("| " + row, page);
                // The bar stays above every tab, with all nine tabs.
                Assert.Contains("| Label \"Status: Optimal (Safe)\"", page);
                // Matches on the tab text plus its closing quote, so each tab counts whether or
                // not it is the selected one.
                foreach (var other in tabs) Assert.Contains(other.Tab + "\"", page);
            }
        }

        [Fact]
        public void ToggleAndTypedNumbersReachTheCfg()
        {
            // Opens the Shadows page so that typed text lands in its focused shadow-distance
            // field.
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            run.Do("frames 3", "key F11", "click Expert", "click Shadows");

            // A float slider's field: typed, then Enter applies it.
            string typed = run.Do("type 300", "screen");
            // The typed text stays in the field and is not applied yet.
            Assert.Contains("| TextField \"num_ShadowDistance\" = 300 (focused)", typed);
            // The cfg still holds the default of 220 until Enter is pressed.
            Assert.Equal("220", CfgValue(game, "ShadowDistance"));
            // Enter, then one frame, writes the field's value through to the setting.
            run.Do("key Return", "frames 1");
            Assert.Equal("300", CfgValue(game, "ShadowDistance"));
            // A value beyond the range is clamped to it; text that is no number leaves the value as it was.
            run.Do("type 5000", "key Return", "frames 1");
            // 5000 is above the row's range and is stored as 800, the range's upper end.
            Assert.Equal("800", CfgValue(game, "ShadowDistance"));
            string rejected = run.Do("type far", "key Return", "frames 1", "screen");
            Assert.Equal("800", CfgValue(game, "ShadowDistance"));
            // After a rejected entry the field shows the stored value again, not the text that was
            // typed.
            Assert.Contains("| TextField \"num_ShadowDistance\" = 800", rejected);

            // A toggle.
            run.Do("click Realtime Reflection Probes", "frames 1");
            // The probes toggle starts true on a fresh file, so one click stores false.
            Assert.Equal("false", CfgValue(game, "RealtimeReflectionProbes"));

            // A whole-number row: rounded and clamped.
            run.Do("click Engine", "type 2.6", "key Return", "frames 1");
            // 2.6 on a whole-number row rounds to 3 before it is stored.
            Assert.Equal("3", CfgValue(game, "MaxQueuedFrames"));

            // A dial moved by hand makes the profile Custom.
            Assert.Contains("Custom", run.Do("click Presets", "screen"));
        }

        [Fact]
        public void RebindingTheOverlayKeyMakesTheNewKeyOpenIt()
        {
            // This test also reads the game's screenshot counter to see who handled F11.
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            run.Do("frames 3", "key F11");
            // The key that opened the window took no screenshot.
            Assert.Equal(0, global::Menu.ScreenshotsTaken);

            // The Engine page shows the overlay key as a button labelled with the key; clicking it
            // starts a key capture.
            string capturing = run.Do("click Expert", "click Engine", "click F11", "screen");
            Assert.Contains("| Button \"press a key… (Esc cancels)\"", capturing);
            // Esc cancels the capture and keeps the key.
            string cancelled = run.Do("key Escape", "screen");
            Assert.Contains("| Label \"Overlay Key (this window)\"", cancelled);
            Assert.Contains("| Button \"F11\"", cancelled);
            // Cancelling leaves the saved key as it was.
            Assert.Equal("F11", CfgValue(game, "LiveOverlayToggleKey"));

            // In capture mode the next key pressed, F8, becomes the key and is saved after one
            // frame.
            string bound = run.Do("click F11", "key F8", "frames 1", "screen");
            Assert.Contains("| Button \"F8\"", bound);
            Assert.Equal("F8", CfgValue(game, "LiveOverlayToggleKey"));
            // Rebinding does not close the window.
            Assert.Contains("Window \"⚡ GRAPHICS OVERDRIVE", bound);

            string closed = run.Do("click Close Overlay", "frames 1", "screen");
            Assert.DoesNotContain("GRAPHICS OVERDRIVE", closed);
            // The old key opens nothing now, and is the game's screenshot key again.
            string old = run.Do("key F11", "frames 1", "screen");
            Assert.DoesNotContain("GRAPHICS OVERDRIVE", old);
            // The counter rises from 0 to 1: with F11 unbound, the press goes through to the game.
            Assert.Equal(1, global::Menu.ScreenshotsTaken);
            string opened = run.Do("key F8", "frames 1", "screen");
            Assert.Contains("Window \"⚡ GRAPHICS OVERDRIVE", opened);
        }

        [Fact]
        public void ForceApplyPutsTheDialsBackAndCloseClosesTheWindow()
        {
            // Attaches an EventSystem so the test can watch the plug-in turn the game's UI input
            // off and on.
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            // The game's UI takes no clicks while the pointer is over the window.
            var ui = new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            run.Do("frames 3", "key F11", "click Expert", "click Engine");
            // The EventSystem is disabled while the overlay is open.
            Assert.False(ui.enabled);
            // With exclusive control off only Force Apply puts a changed value back.
            run.Do("click Exclusive control", "frames 3");
            Assert.Equal("false", CfgValue(game, "ExclusiveControl"));
            // These writes act as another mod's change; with exclusive control off nothing puts
            // them back on its own.
            QualitySettings.shadowDistance = 50f;
            QualitySettings.lodBias = 0.5f;

            run.Do("click Force Apply All Dials");
            // Force Apply writes the profile's values again: 220 for shadow distance and 2.5 for
            // LOD bias, the same values exclusive control restores in SettingsTests.
            Assert.Equal(220f, QualitySettings.shadowDistance);
            Assert.Equal(2.5f, QualitySettings.lodBias);

            string closed = run.Do("click Close Overlay", "frames 1", "screen");
            Assert.DoesNotContain("GRAPHICS OVERDRIVE", closed);
            // Closing the overlay turns the game's UI input back on.
            Assert.True(ui.enabled);
            // The basic page's Close too.
            string basic = run.Do("key F11", "click Basic", "screen");
            Assert.Contains("| Button \"❌ Close (F11)\"", basic);
            Assert.DoesNotContain("GRAPHICS OVERDRIVE", run.Do("click Close (F11)", "screen"));
        }

        [Fact]
        public void EscDuringADisplayTestRevertsItWithoutThePauseMenu()
        {
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            // "play" enters a world, so the game's pause menu is live; picking 1600x900 and
            // pressing Apply starts a display test.
            run.Do("frames 3", "play", "frames 3", "key F11", "click 1600x900");
            string question = run.Do("click Apply", "frames 1", "screen");
            Assert.Contains("| Label \"Keep this display setting?\"", question);
            // The new size is in effect while the keep-or-revert question is on screen.
            Assert.Equal(1600, Screen.width);

            // Esc during the test reverts to the previous 1920 x 1080 and is used up by the
            // plug-in.
            string reverted = run.Do("key Escape", "frames 1", "screen");
            Assert.Equal(1920, Screen.width);
            Assert.Equal(1080, Screen.height);
            // The pause menu did not open, so the game never saw that Esc.
            Assert.False(global::Menu.IsVisible());
            Assert.Contains("| Label \"Reverted to 1920 x 1080 (Esc).\"", reverted);
            Assert.Contains("[Display] Reverted to 1920 x 1080 Windowed (Esc).", GameRun.Log(game));

            // Without a display test Esc is the game's again.
            run.Do("key Escape", "frames 1");
            Assert.True(global::Menu.IsVisible());
        }

        // ---- the HUD ----

        [Fact]
        public void F10TogglesTheHudWithFpsFrameTimeLowsMemoryAndVram()
        {
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            // Twenty frames fill the HUD's samples; with every frame at 60 FPS (16.7 ms) the 1%
            // and 0.1% lows are 60 too.
            string hud = run.Do("frames 20", "screen");
            Assert.Contains("| Label \"60 FPS  (16.7 ms)\"", hud);
            Assert.Contains("| Label \"1% Low: 60  |  0.1%: 60\"", hud);
            // Memory varies by machine, so only its shape is checked; a render scale of 100% is
            // expected.
            Assert.Matches("\\| Label \"Mem: \\d+MB  \\|  Scale: 100%\"", hud);
            // The label reads "VRAM:" or "VRAM est.:" and the total is 8.0G.
            Assert.Matches("\\| Label \"VRAM( est\\.)?: [0-9.]+G / 8\\.0G", hud);

            // F10 hides the HUD at once and saves EnableFpsHud = false.
            string off = run.Do("key F10", "screen");
            Assert.DoesNotContain("FPS", off);
            Assert.Equal("false", CfgValue(game, "EnableFpsHud"));
            // After F10 again and two frames the HUD is back with the same text, and the setting
            // is true again.
            string on = run.Do("key F10", "frames 2", "screen");
            Assert.Contains("| Label \"60 FPS  (16.7 ms)\"", on);
            Assert.Equal("true", CfgValue(game, "EnableFpsHud"));

            // Its lines follow their switches.
            string fewer = run.Do("key F11", "click Expert", "click Engine", "click HUD: frame time", "click HUD: 1% / 0.1% lows",
                "click HUD: VRAM estimate", "frames 1", "screen");
            Assert.Contains("| Label \"60 FPS\"", fewer);
            Assert.DoesNotContain("1% Low", fewer);
            Assert.DoesNotContain("| Label \"VRAM", fewer);
            Assert.Contains("| Label \"Mem: ", fewer);
        }

        // ---- the VRAM bar ----

        private static float Number(string screen, string pattern)
        {
            // Fails the test with the pattern in the message rather than parsing an empty group.
            Match m = Regex.Match(screen, pattern);
            Assert.True(m.Success, "no match for " + pattern);
            // The invariant culture reads "." as the decimal point whatever the machine's locale.
            return float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void TheVramBarAndHealthFollowTheSettings()
        {
            using var game = new GameFolder();
            using var run = new GameRun.Running(game);
            // Forty frames let the estimate settle before it is read.
            string balanced = run.Do("frames 3", "key F11", "click Expert", "frames 40", "screen");
            // Balanced shadows are estimated at 55M, Ultra at 168M, so the estimated peak rises
            // with the preset.
            Assert.Contains("Shadows: 55M", balanced);
            float peakBalanced = Number(balanced, "Estimated peak: ([0-9.]+) GB");

            string ultra = run.Do("click Overdrive Ultra", "frames 40", "screen");
            Assert.Contains("Shadows: 168M", ultra);
            Assert.True(Number(ultra, "Estimated peak: ([0-9.]+) GB") > peakBalanced);

            // A texture pack's arrays fill the card (as a terrain pack does): the health is read
            // from the estimate, so it moves with the settings.
            var array = new Texture2DArray(4096, 4096, 56, TextureFormat.RGBA32, true);
            // One layer is 4096 × 4096 × 4 bytes = 64 MiB, and 56 layers are 3.5 GiB before mips;
            // 320 frames let the health reading take it in.
            string heavy = run.Do("frames 320", "screen");
            Assert.Contains("| Label \"Status: Moderate Load\"", heavy);
            // The same array stays in memory, but the lower Vanilla estimate brings the health
            // back to Optimal.
            string light = run.Do("click Vanilla", "frames 40", "screen");
            Assert.Contains("| Label \"Status: Optimal (Safe)\"", light);
            // Keeps the array referenced until here, so it cannot be collected before the two
            // health readings are taken.
            GC.KeepAlive(array);
        }

        // ---- texture packs ----

        private const string TerrainTiles = "BepInEx/plugins/HDTerrain/HDTerrainData/Terrain/";

        /// <summary>A PNG of the given size with some detail in it (made by the engine stand-in's encoder).</summary>
        private static byte[] Png(int size)
        {
            // Built without mips; the PNG is encoded from its pixels only.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var px = new Color32[size * size];
            // The (byte) casts wrap at 256, so a 1024 px image repeats its pattern every 256 px; a
            // 64 px image never wraps.
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    px[y * size + x] = new Color32((byte)x, (byte)y, (byte)(x ^ y), 255);
            tex.SetPixels32(px);
            tex.Apply();
            return tex.EncodeToPNG();
        }

        [Fact]
        public void APackInThePluginsFolderIsDetectedAndShownWithItsStatus()
        {
            // The tiles are written before any run, so the plug-in finds them while it scans at
            // start-up.
            using var game = new GameFolder();
            byte[] tile = Png(64);
            // Each tile comes with an "_n" file, six files in all, and the pack is reported as 3
            // tiles of 64 px.
            Directory.CreateDirectory(game.File(TerrainTiles));
            for (int i = 0; i < 3; i++)
            {
                File.WriteAllBytes(game.File(TerrainTiles + "terraintile" + i + ".png"), tile);
                File.WriteAllBytes(game.File(TerrainTiles + "terraintile" + i + "_n.png"), tile);
            }
            // Play runs a whole session from start to quit and returns the screen dumps; the
            // frames after the screen let the session go on before it quits and the log is read.
            string screen = GameRun.Play(game, "frames 3", "key F11", "click Expert", "click Scaling", "screen", "frames 600", "quit");
            Assert.Contains("| Label \"Texture packs: Badger's HD Terrain data (64 px tiles, 3 of them)\"", screen);
            Assert.Contains("[Textures] Texture packs: Badger's HD Terrain data (64 px tiles, 3 of them) | Unity texture memory", GameRun.Log(game));
        }

        private static long ChainBytes(int size)
        {
            // Sums a full mip chain stored in 4 × 4 blocks of 16 bytes each. For size 8: 2 × 2 ×
            // 16 = 64, then 16 for each of 4, 2 and 1, giving 112. For 2048 it is 5,592,432 bytes,
            // about 5.3 MiB.
            long total = 0;
            for (int s = size; ; s >>= 1)
            {
                // Math.Max keeps at least one block per side, so the levels of 2 px and 1 px still
                // cost 16 bytes each.
                total += (long)Math.Max(1, (s + 3) / 4) * Math.Max(1, (s + 3) / 4) * 16;
                // Checked after adding, so the 1 px level is counted; a size of 0 gives one block
                // of 16 bytes.
                if (s <= 1) return total;
            }
        }

        /// <summary>Installs a stand-in plug-in built beside the tests into the game's plug-ins folder.</summary>
        private static void InstallPlugin(GameFolder game, string name)
        {
            Directory.CreateDirectory(game.File("BepInEx/plugins/" + name));
            // Copies the DLL from the test output folder into its own folder under
            // BepInEx/plugins, named after itself.
            File.Copy(Path.Combine(AppContext.BaseDirectory, name + ".dll"), game.File("BepInEx/plugins/" + name + "/" + name + ".dll"));
        }

        /// <summary>The HD pack with its loader: the data file's directory of textures (name, size, data length), then their data.</summary>
        private static void WritePack(GameFolder game, params (string Name, int Size, long Length)[] entries)
        {
            // The loader plug-in has to be installed for its data file to be read.
            InstallPlugin(game, "HDValheimTextures");
            // Writing through the game folder creates the data folder first; the binary writer
            // then recreates the file empty.
            game.Write("BepInEx/plugins/HDValheimTexturesData/Textures.dat", "");
            using var w = new BinaryWriter(File.Create(game.File("BepInEx/plugins/HDValheimTexturesData/Textures.dat")));
            // The layout is a 4-byte ASCII tag, a zero byte and an int32 count. Each entry is a
            // NUL-terminated ASCII name, int32 width and height (both set to size), one byte of 1,
            // an int64 of 0 and an int64 data length. BinaryWriter writes all of these
            // little-endian.
            w.Write(Encoding.ASCII.GetBytes("BVTB"));
            w.Write((byte)0);
            w.Write(entries.Length);
            foreach (var (name, size, length) in entries)
            {
                w.Write(Encoding.ASCII.GetBytes(name));
                w.Write((byte)0);
                w.Write(size);
                w.Write(size);
                w.Write((byte)1);
                w.Write(0L);
                w.Write(length);
            }
            // Zero bytes follow, one block per entry in directory order, each exactly its declared
            // length, so the file's size agrees with its directory.
            foreach (var entry in entries) w.Write(new byte[entry.Length]);
        }

        /// <summary>
        /// Searches every loaded Texture2D, including ones in no scene, and returns null when none
        /// has that name.
        /// </summary>
        private static Texture2D Loaded(string name) => Array.Find(Resources.FindObjectsOfTypeAll<Texture2D>(), t => t.name == name);

        [Fact]
        public void ATextureLoadedAfterThePackIsFittedAsThePackFitSettingSays()
        {
            using var game = new GameFolder();
            // Data that is not the texture's full mip chain is left to the loader at full size.
            WritePack(game, ("rock_d", 2048, ChainBytes(2048)), ("wood_d", 2048, ChainBytes(2048) + 16));
            Texture2D rock, wood;
            using (var run = new GameRun.Running(game))
            {
                // The pack's loader loads its textures at the start, after this mod.
                run.Do("frames 3");
                // The textures are taken right after start-up; the width and mip checks below read
                // the same objects after fitting.
                rock = Loaded("rock_d");
                wood = Loaded("wood_d");
                string screen = run.Do("frames 200", "key F11", "click Expert", "click Scaling", "screen");
                // Max1024 halves the 2048 px texture to 1024, with 11 mips (1024, 512, … 1).
                Assert.Equal(1024, rock.width);
                Assert.Equal(11, rock.mipmapCount);
                Assert.Equal(2048, wood.width);
                string log = GameRun.Log(game);
                // Worked numbers: two full 2048 chains are about 2 × 5.33 = 10.7 MiB ("11 MB"),
                // and both at 1024 are about 2 × 1.33 = 2.7 MiB ("3 MB").
                Assert.Contains("[Textures] pack fit: Willybach's pack: 2 textures, 11 MB at full size, this GPU has 8.0 GB: textures above 1024 px load at 1024 px (3 MB) ([Resolution & AA] TexturePackFit = Max1024)", log);
                // Only rock_d was fitted: about 1.33 MiB instead of 5.33, logged as 1 MB instead
                // of 5 MB.
                Assert.Contains("[Textures] pack fit: 1 textures loaded at up to 1024 px: 1 MB instead of 5 MB (1 left at full size: their data was not a full mip chain)", log);
                Assert.Contains("Texture packs: Willybach's HD loader (HDValheimTextures) (texture data 11 MB + 0 MB) • fitted to this GPU: 1 textures loaded at up to 1024 px (1 MB instead of 5 MB)", screen);
                Assert.Contains("textures above 1024 px load at 1024 px (3 MB)\"", screen);
            }

            // With the fit Off the loader is left alone.
            using var off = new GameFolder();
            // Both entries are full chains here, so with the fit on both would qualify.
            WritePack(off, ("rock_d", 2048, ChainBytes(2048)), ("wood_d", 2048, ChainBytes(2048)));
            // This file holds only TexturePackFit; every other key takes its default.
            WriteCfg(off, "6 - Resolution & AA", "TexturePackFit = Off");
            using (var run = new GameRun.Running(off))
            {
                run.Do("frames 3");
                // With the fit Off the texture keeps its 2048 px.
                Assert.Equal(2048, Loaded("rock_d").width);
                Assert.Contains("[Textures] pack fit: Willybach's pack: 2 textures, 11 MB at full size, this GPU has 8.0 GB: it fits ([Resolution & AA] TexturePackFit = Off)", GameRun.Log(off));
            }
        }

        /// <summary>A PNG pack: its loader and one 1024 px file, with the saver set to Always.</summary>
        private static void WritePngPack(GameFolder game)
        {
            InstallPlugin(game, "CustomTextures");
            // CreateDirectory returns the folder's info, so the PNG is written straight into the
            // nested folder the loader reads.
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(game.File("BepInEx/plugins/CustomTextures/CustomTextures")).FullName, "wood_d.png"), Png(1024));
            // Replaces the whole settings file, which then holds only the saver setting.
            WriteCfg(game, "6 - Resolution & AA", "TextureSaver = Always");
        }

        [Fact]
        public void TheTextureSaverCompressesALoadedPackTexture()
        {
            using var game = new GameFolder();
            WritePngPack(game);
            using var run = new GameRun.Running(game);
            // One frame is enough for the loader to load wood_d.
            run.Do("frames 1");

            // The loader asks for a non-readable texture: the saver keeps it readable until it is compressed.
            Texture2D tex = Loaded("wood_d");
            // The loader asked for a non-readable texture, but it is still readable and
            // uncompressed here.
            Assert.True(tex.isReadable);
            Assert.Equal(TextureFormat.RGBA32, tex.format);
            // After 120 frames the texture is still uncompressed.
            run.Do("frames 120");
            // It waits for the loader to be done with it.
            Assert.Equal(TextureFormat.RGBA32, tex.format);
            // After 240 frames in all it is DXT5 and no longer readable.
            run.Do("frames 120");
            Assert.Equal(TextureFormat.DXT5, tex.format);
            Assert.False(tex.isReadable);
            // 1024 px RGBA32 with mips is about 5.33 MiB and the DXT5 chain about 1.33 MiB, hence
            // 4 MB saved.
            Assert.Contains("[Textures] saver: 1 textures compressed (4 MB saved", GameRun.Log(game));
        }

        [Fact]
        public void CompressNowCompressesWhatTheSaverLeftAlone()
        {
            using var game = new GameFolder();
            WritePngPack(game);
            using var run = new GameRun.Running(game);
            // "play" enters a world before the saver's delay has run, and 300 frames pass there.
            run.Do("frames 1", "play", "frames 300");
            // In a world the saver leaves the texture as it came.
            Texture2D tex = Loaded("wood_d");
            // Confirms the run is really in a world, the case in which the saver leaves textures
            // alone.
            Assert.NotNull(Player.m_localPlayer);
            Assert.Equal(TextureFormat.RGBA32, tex.format);

            string page = run.Do("key F11", "click Expert", "click Scaling", "screen");
            // The Scaling page counts the PNG-made texture at about 5 MB uncompressed.
            Assert.Contains("1 textures made from PNG files: 5 MB", page);
            Assert.Contains("| Button \"Compress PNG pack textures now (a short stall per texture)\"", page);
            // Ninety frames give the manual compression time to finish.
            string done = run.Do("click Compress PNG pack textures now", "frames 90", "screen");
            Assert.Equal(TextureFormat.DXT5, tex.format);
            // The page totals are updated after compression: 5 MB becomes 1 MB, 4 MB saved.
            Assert.Contains("1 textures made from PNG files: 1 MB (1 compressed, 4 MB saved)", done);
        }

        [Fact]
        public void OnAutoATextureLeftAloneWhileMemoryIsNotTightStaysReadyToCompress()
        {
            using var game = new GameFolder();
            WritePngPack(game);
            // Overwrites the file from WritePngPack, so the saver setting is Auto and not Always.
            WriteCfg(game, "6 - Resolution & AA", "TextureSaver = Auto");
            using var run = new GameRun.Running(game);
            // Textures in use reach a third of the card: Auto keeps the pack's textures readable.
            var big = new RenderTexture(16384, 16384, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            // Create allocates the texture on the device; without it the texture would not be
            // counted as in use.
            big.Create();
            run.Do("frames 250");
            Texture2D tex = Loaded("wood_d");
            // The log gives the reason the texture was skipped: video memory is not tight.
            Assert.Contains("1 left alone, 0 do not qualify (1 video memory is not tight)", GameRun.Log(game));
            Assert.True(tex.isReadable);

            // The manual button compresses the texture that Auto left readable.
            run.Do("key F11", "click Expert", "click Scaling", "click Compress PNG pack textures now", "frames 90");
            Assert.Equal(TextureFormat.DXT5, tex.format);
            // Frees the large render texture so it is not held after the test.
            big.Release();
        }
    }
}
