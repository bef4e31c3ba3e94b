using System.Text;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>Names for what a tour records, shared between the plan and a measurement run.</summary>
    public static class TourLabels
    {
        public static string BiomeLabel(string biome)
        {
            if (string.IsNullOrEmpty(biome)) return "";
            // Kept as one word; SplitCamel would make it "Ash Lands".
            if (biome == "AshLands") return "Ashlands";
            return SplitCamel(biome);
        }

        /// <summary>
        /// Matched, ignoring case, against the text before the first underscore or space.
        /// </summary>
        private static readonly string[] AreaPrefixes =
        {
            "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Ocean",
            "Mistlands", "AshLands", "Ashlands", "DeepNorth", "Twilight", "Heath",
        };

        private static string AreaTag(string prefix)
        {
            switch (prefix.ToLowerInvariant())
            {
                case "mistlands":    return "mist";
                case "ashlands":     return "ash";
                case "twilight":
                case "deepnorth":    return "north";
                // Other areas are only lowercased, so BlackForest becomes "blackforest".
                default:             return prefix.ToLowerInvariant();
            }
        }

        /// <summary>
        /// A weather name tagged with an area, such as "Mistlands_Rain", is written out as "mist rain"
        /// when no biome is given, since the name alone does not say where it was measured.
        /// </summary>
        public static string WeatherLabel(string weather, string biome = null)
        {
            if (string.IsNullOrEmpty(weather)) return "";
            string rest = weather.Trim();
            string area = null;
            int cut = rest.IndexOfAny(new[] { '_', ' ' });
            // cut > 0, so a leading separator is not read as an empty area.
            if (cut > 0)
            {
                string head = rest.Substring(0, cut);
                foreach (string p in AreaPrefixes)
                {
                    if (head.Equals(p, System.StringComparison.OrdinalIgnoreCase))
                    {
                        area = AreaTag(p);
                        rest = rest.Substring(cut + 1);
                        break;
                    }
                }
            }

            string name = SplitCamel(rest.Replace('_', ' ')).ToLowerInvariant();
            // Catches an input already written as "ashrain"; "AshRain" has been split by
            // SplitCamel.
            if (name == "ashrain") name = "ash rain";
            name = name.Replace("snow storm", "snowstorm");

            // An area the label does not already start with is put back in front when no biome is given.
            if (area != null && string.IsNullOrEmpty(biome) && !name.StartsWith(area, System.StringComparison.Ordinal))
                name = area + " " + name;
            // For example, "Ashlands_AshRain" gives "ash rain": the name already starts with
            // "ash", so the area is not doubled.
            return name;
        }

        /// <summary>EikthyrStatue reads back as "Eikthyr Statue", prefabs and component types alike.</summary>
        public static string SplitCamel(string text)
        {
            var sb = new StringBuilder(text.Length + 4);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A space goes only between a lowercase letter and a capital, so runs of capitals
                // stay joined.
                if (i > 0 && char.IsUpper(c) && char.IsLower(text[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>"Troll Cave" reads back as "troll-cave", for a recording's file name.</summary>
        public static string Slug(string text)
        {
            var sb = new StringBuilder(text.Length);
            bool dash = false;
            foreach (char c in text)
            {
                // Each run of other characters becomes one dash, and none is written at the start;
                // a trailing one is trimmed.
                if (char.IsLetterOrDigit(c)) { sb.Append(char.ToLowerInvariant(c)); dash = false; }
                else if (!dash && sb.Length > 0) { sb.Append('-'); dash = true; }
            }
            return sb.ToString().TrimEnd('-');
        }
    }
}
