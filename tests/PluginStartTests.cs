using Xunit;

namespace GraphicsOverdrive.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void FirstStartWritesEverySectionAndOpensTheOverlay()
        {
            using var game = new GameFolder();
            string screen = GameRun.Play(game, "frames 5", "key F11", "frames 2", "screen", "quit");
            string cfg = game.Read(GameRun.Cfg);
            Assert.StartsWith("## Settings file was created by plugin GraphicsOverdrive v1.2.3", cfg);
            foreach (string section in new[] { "[0 - Master]", "[1 - Performance HUD]", "[2 - Ray Tracing & AO]", "[Native]" })
                Assert.Contains(section, cfg);
            Assert.Contains("Harmony patches applied", GameRun.Log(game));
            Assert.Contains("GRAPHICS OVERDRIVE", screen);
            Assert.Contains("Button \"Balanced\"", screen);
        }
    }
}
