using System;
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

        /// <summary>A launched game kept running between script lines, so a test can look at the scene or act as the game in between.</summary>
        public sealed class Running : IDisposable
        {
            public Running(GameFolder game)
            {
                try { Host.Launch(game.Root); }
                catch { Host.Shutdown(); throw; }
            }

            /// <summary>Runs the script lines and returns what they printed.</summary>
            public string Do(params string[] lines)
            {
                var output = new StringWriter();
                foreach (string line in lines) Host.Step(line, output);
                return output.ToString();
            }

            public void Dispose() => Host.Shutdown();
        }

        public static string Log(GameFolder game) => game.Read("BepInEx/LogOutput.log");

        public const string Cfg = "BepInEx/config/com.weldevex.graphicsoverdrive.cfg";
    }
}
