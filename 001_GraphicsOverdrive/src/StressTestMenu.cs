using System;
using System.Collections.Generic;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive
{
    /// <summary>
    /// The menu scene stress test as the overlay's Engine tab shows it: the button that asks for
    /// it and the lines of the last run's summary.
    /// </summary>
    internal static class StressTestMenu
    {
        /// <summary>Asks for the test: the controller shows its confirmation, or a notice when it cannot run here.</summary>
        public static void Request()
        {
            BenchmarkController.RequestBenchmarkConfirmation();
        }

        /// <summary>The last run's summary, one line per row, and the folder its results were written to; none before a run.</summary>
        public static IEnumerable<string> ResultLines()
        {
            string summary = BenchmarkController.LastSummary ?? "";
            foreach (string line in summary.Replace("\r\n", "\n").Split('\n'))
            {
                if (line.Trim().Length > 0) yield return line.TrimEnd();
            }
            if (summary.Length > 0 && !string.IsNullOrEmpty(BenchmarkController.LastResultsFolder))
            {
                yield return "Saved in " + BenchmarkController.LastResultsFolder;
            }
        }
    }
}
