/*
 * Formats benchmark results as comma-separated text: fixed column headers, quoted text fields,
 * culture-independent numbers, and rows joined with commas, ending with CRLF.
 */
using System.Collections.Generic;
using System.Globalization;

namespace GraphicsOverdrive.Benchmark
{
    // Plain string handling for the result rows.
    public static class CsvText
    {
        public const string NewLine = "\r\n";

        public static readonly string[] ResultColumns = new[]
        {
            "Name", "Biome", "Weather", "TimeOfDay", "Height", "SettingsSet",
            "PosX", "PosY", "PosZ",
            "Frames", "AvgMs", "MedianMs", "P95Ms", "P99Ms", "MaxMs",
            "AvgFps", "Low1Fps", "Low01Fps", "Hitches",
            "VramUsedGB", "VramBudgetGB", "RtGpuMs",
            "FgRealFps", "FgGeneratedFps",
        };

        /// <summary>
        /// Always quotes and doubles inner quotes: He said "hi" becomes "He said ""hi""", and null
        /// or empty becomes a pair of quote marks.
        /// </summary>
        public static string Quote(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "\"\"";
            }
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        public static string Number(double value, string format)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                // A missing number must not become 0 (a real value).
                return "";
            }
            // Invariant culture keeps a dot as the decimal separator, so no number can contain a
            // comma that splits a column.
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string Integer(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string Row(IEnumerable<string> fields)
        {
            // Fields are joined as given, so text must pass through Quote first.
            return string.Join(",", fields);
        }

        public static string HeaderRow()
        {
            return string.Join(",", ResultColumns);
        }
    }
}
