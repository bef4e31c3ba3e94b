using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive
{
    /// <summary>
    /// The world benchmark as the overlay's Engine tab shows it, over WorldBenchmark and the
    /// route, comparison and creature choices it keeps.
    /// </summary>
    internal static class WorldBenchmarkMenu
    {
        /// <summary>The main menu is up and no player is in a world.</summary>
        public static bool AtMainMenu()
        {
            return FejdStartup.instance != null && Player.m_localPlayer == null;
        }

        /// <summary>Whether the chosen comparison can start now; otherwise the reason why not.</summary>
        public static bool CanStart(out string reason)
        {
            return WorldBenchmark.CanStart(out reason);
        }

        public static bool WorldExists()
        {
            return WorldBenchmark.BenchmarkWorldExists;
        }

        /// <summary>The summary of the last finished run, "" before one.</summary>
        public static string LastSummary()
        {
            return WorldBenchmark.LastResultSummary ?? "";
        }

        /// <summary>How long a round of the chosen route takes, for every set of the chosen comparison.</summary>
        public static string RouteNote()
        {
            return WorldBenchmark.EstimateText(WorldBenchmark.SelectedRoute, WorldBenchmark.SelectedCompare);
        }

        /// <summary>Starts the benchmark with the choices made; true when the start was taken.</summary>
        public static bool StartClicked()
        {
            WorldBenchmark.Start(WorldBenchmark.SelectedRoute, WorldBenchmark.SelectedCompare, WorldBenchmark.SelectedCreatures);
            return WorldBenchmark.IsRunning;
        }

        /// <summary>Deletes the benchmark world and its character (the second click of the question).</summary>
        public static void DeleteConfirmed()
        {
            WorldBenchmark.DeleteBenchmarkWorld();
        }
    }
}
