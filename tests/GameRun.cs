using System.IO;
using GameHost;

namespace GraphicsOverdrive.Tests
{
    /// <summary>Launches the game on a folder through the example's host, runs script lines, and ends the game.</summary>
    public static class GameRun
    {
        public static string Play(GameFolder game, params string[] script)
        {
            var output = new StringWriter();
            Host.Launch(game.Root);
            try
            {
                foreach (string line in script)
                    if (!Host.Step(line, output)) break;
            }
            finally
            {
                Host.Shutdown();
            }
            return output.ToString();
        }

        public static string Log(GameFolder game) => game.Read("BepInEx/LogOutput.log");

        public const string Cfg = "BepInEx/config/com.weldevex.graphicsoverdrive.cfg";
    }
}
