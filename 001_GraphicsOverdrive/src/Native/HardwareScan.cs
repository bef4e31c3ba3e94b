/*
 * Parses a key=value text file left by the native layer and turns it into colour-marked lines for
 * the Details panel. Load clears all cached state and sorts each line by key into items, limits,
 * format flags, memory heaps or plain values. It then sets Available and hands the lines from
 * BuildLines to GpuCapabilities.HardwareScanLines. The public accessors read the same cached
 * collections, so they reflect the latest Load; before any Load or when the file is missing, they
 * return empty strings, -2 or -1. Read errors are logged and leave Available false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GraphicsOverdrive.Native
{
    /// <summary>
    /// Reads hardware-scan.txt, written by the native layer at game start: which
    /// Vulkan extensions, features, limits and formats the GPU offered, which of
    /// them were asked for and which switched on here. The same data fills the
    /// Details panel.
    /// </summary>
    public static class HardwareScan
    {
        /// <summary>
        /// One ext or feat line: Kind records which of the two keys it came from, and Group the
        /// panel section it is listed under.
        /// </summary>
        private sealed class Item
        {
            public string Group = "", Kind = "", Name = "";
            public int Offered; // 1 yes, 0 no, -1 unknown
            public bool Asked, Added;
        }

        private static readonly List<Item> s_items = new();
        /// <summary>
        /// Every key that is not one of the structured kinds; a repeated key keeps its last value.
        /// </summary>
        private static readonly Dictionary<string, string> s_values = new();
        /// <summary>
        /// Keys are "group|name" so AddGroup and Limits can select a group's entries by prefix;
        /// values stay unparsed strings.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> s_limits = new();
        private static readonly List<KeyValuePair<string, int>> s_formats = new();
        /// <summary>
        /// Raw heap fields, at least five; MemoryText reads size at index 1, a device-local flag at
        /// 2, budget at 3 and usage at 4.
        /// </summary>
        private static readonly List<string[]> s_heaps = new();

        public static bool Available { get; private set; }
        public static string Summary => Value("summary");
        public static string DeviceStep => Value("device_step");
        public static string RtSet => Value("rt_set");
        public static string Stage => Value("stage");

        /// <summary>
        /// Missing keys give an empty string, so callers test Length rather than null.
        /// </summary>
        public static string Value(string key) => s_values.TryGetValue(key, out string? value) ? value : "";

        /// <summary>Whether the GPU offered <paramref name="name"/> in the given group, or -2 when it is not listed.</summary>
        public static int Offered(string group, string name)
        {
            // Linear scan returning the first match; -2 for not listed is kept apart from an
            // item's own -1 for listed but unknown.
            foreach (Item item in s_items)
                if (item.Group == group && item.Name == name) return item.Offered;
            return -2;
        }

        /// <summary>-1 unknown, 0 none, more than 0 the number of graphics queues beyond the game's own.</summary>
        public static int SpareGraphicsQueues =>
            int.TryParse(Value("spare_graphics_queues"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : -1;

        public static void Load(string dir)
        {
            try
            {
                // Cleared first so a reload, or a start without a file, never mixes with an
                // earlier scan.
                s_items.Clear();
                s_values.Clear();
                s_limits.Clear();
                s_formats.Clear();
                s_heaps.Clear();
                Available = false;
                if (string.IsNullOrEmpty(dir)) return;
                string path = Path.Combine(dir, "hardware-scan.txt");
                if (!File.Exists(path))
                {
                    Plugin.LogInfo($"[Native] No hardware scan this start (the layer wrote none: {path})");
                    return;
                }
                foreach (string line in File.ReadAllLines(path))
                {
                    int separator = line.IndexOf('=');
                    // Skips lines with no '=' or an empty key; only the first '=' splits, so
                    // values may contain more.
                    if (separator <= 0) continue;
                    string key = line.Substring(0, separator);
                    string value = line.Substring(separator + 1);
                    string[] parts = value.Split('|');
                    switch (key)
                    {
                        case "ext":
                        case "feat":
                            // ext and feat lines need group|name|offered|asked|added, and shorter
                            // ones are dropped. Offered is 1 or 0 only for exactly "1" or "0" and
                            // -1 otherwise; Asked and Added are true only for "1".
                            if (parts.Length < 5) break;
                            s_items.Add(new Item { Group = parts[0], Kind = key, Name = parts[1],
                                Offered = parts[2] == "1" ? 1 : parts[2] == "0" ? 0 : -1,
                                Asked = parts[3] == "1", Added = parts[4] == "1" });
                            break;
                        case "limit":
                            if (parts.Length >= 3) s_limits.Add(new KeyValuePair<string, string>($"{parts[0]}|{parts[1]}", parts[2]));
                            break;
                        case "fmt":
                            if (parts.Length >= 3)
                                s_formats.Add(new KeyValuePair<string, int>($"{parts[0]}|{parts[1]}", parts[2] == "1" ? 1 : parts[2] == "0" ? 0 : -1));
                            break;
                        case "heap":
                            if (parts.Length >= 5) s_heaps.Add(parts);
                            break;
                        default:
                            s_values[key] = value;
                            break;
                    }
                }
                // The file counts as a scan only if it has a scan key, though its other lines
                // still fill the panel.
                Available = s_values.ContainsKey("scan");
                GpuCapabilities.HardwareScanLines = BuildLines();
                // Logs the layer's own summary when present, otherwise the number of items read.
                Plugin.LogInfo($"[Native] {(Summary.Length > 0 ? Summary : $"Hardware scan read ({s_items.Count} items)")}");
            }
            catch (Exception ex)
            {
                Available = false;
                Plugin.LogWarning($"[Native] Could not read the hardware scan: {ex.Message}");
            }
        }

        // Panel markup: gold headings, green for yes, red for no and refusals, grey for hints.
        private const string Gold = "#C8A865", Green = "#52E08D", Red = "#EF4444", Grey = "#8A7A5A";

        /// <summary>Lines for the Details panel, grouped by what they are, not in the order they arrive.</summary>
        private static List<string> BuildLines()
        {
            var lines = new List<string>();
            string driver = Value("driver").Length > 0 ? $", driver {Value("driver")}" : "";
            lines.Add($"<color={Gold}>Hardware scan (taken at game start):</color> {Value("gpu")}, Vulkan {Value("driver_api")} on the GPU (the game asks for {Value("app_api")}){driver}, {Value("offered_ext_count")} device extensions offered");
            // Only the value "reduced" is flagged; any other stage, including a missing one, reads
            // as a full start.
            string stage = Stage == "reduced" ? $"<color={Red}>reduced start</color> (the last start never reached its first frame)" : "full start";
            lines.Add($"<color={Gold}>Native Door:</color> {Describe("device_step")} • ray tracing set: {Describe("rt_set")} • {stage}");
            lines.Add($"<color={Grey}>Each item: offered by the GPU / asked for by the game / added by the layer.</color>");

            AddGroup(lines, "upscale", "Upscaling (FSR 3 / DLSS)");
            AddGroup(lines, "framegen", "Frame generation", SpareQueueText());
            AddGroup(lines, "rt", "Ray tracing");
            AddGroup(lines, "mesh", "Mesh shaders");
            AddGroup(lines, "bindless", "Bindless texturing");
            AddGroup(lines, "mdi", "Multi-draw indirect");
            AddGroup(lines, "texcomp", "Texture compression");
            AddGroup(lines, "vrs", "Fragment shading rate");
            AddGroup(lines, "memory", "Memory", MemoryText());
            return lines;
        }

        /// <summary>
        /// Known key and value pairs become fixed coloured text; any other value is shown as it
        /// stands, and an empty one as "unknown".
        /// </summary>
        private static string Describe(string key) => (key, Value(key)) switch
        {
            ("device_step", "full") => $"<color={Green}>full set</color> (upscaler, frame generation and ray tracing extensions on the game's device)",
            ("device_step", "base") => $"<color={Red}>without the ray tracing set</color> (the driver refused it)",
            ("device_step", "game") => $"<color={Red}>the game's own request</color> (the driver refused the layer's additions or none were wanted)",
            ("rt_set", "on") => $"<color={Green}>on</color>",
            ("rt_set", "not_requested") => "not requested (switched off in the settings, or a reduced start)",
            ("rt_set", "not_offered") => $"<color={Red}>not offered by this GPU or driver</color>",
            ("rt_set", "refused") => $"<color={Red}>refused by the driver</color>",
            var pair => pair.Item2.Length > 0 ? pair.Item2 : "unknown",
        };

        /// <summary>
        /// 1 is green yes, 0 is red no, and anything else, such as -1, is a grey question mark.
        /// </summary>
        private static string State(int offered) => offered switch
        {
            1 => $"<color={Green}>yes</color>",
            0 => $"<color={Red}>no</color>",
            _ => $"<color={Grey}>?</color>",
        };

        /// <summary>Whether <paramref name="i"/> was used: asked for by the game, or added by the layer.</summary>
        private static string Origin(Item i) => i.Added ? (i.Asked ? " (asked, added)" : " (added by the layer)") : (i.Asked ? " (the game asked)" : (i.Offered == 1 ? $" <color={Grey}>(not used)</color>" : ""));

        private static string Label(string name)
        {
            return name switch
            {
                "shaderStorageImageWriteWithoutFormat" => "storage image write w/o format",
                "shaderStorageImageReadWithoutFormat" => "storage image read w/o format",
                "shaderSampledImageArrayNonUniformIndexing" => "non-uniform sampled image indexing",
                "shaderSampledImageArrayDynamicIndexing" => "dynamic sampled image indexing",
                "descriptorBindingPartiallyBound" => "partially bound",
                "descriptorBindingVariableDescriptorCount" => "variable descriptor count",
                "descriptorBindingSampledImageUpdateAfterBind" => "update after bind",
                "runtimeDescriptorArray" => "runtime descriptor arrays",
                "pipelineFragmentShadingRate" => "per pipeline",
                "primitiveFragmentShadingRate" => "per primitive",
                "attachmentFragmentShadingRate" => "per attachment",
                "textureCompressionBC" => "BC (DXT / BC7)",
                "textureCompressionASTC_LDR" => "ASTC LDR",
                "textureCompressionETC2" => "ETC2",
                "textureCompressionASTC_HDR" => "ASTC HDR",
                _ => name.StartsWith("VK_", StringComparison.Ordinal) ? name.Substring(3) : name,
            };
        }

        /// <summary>
        /// One line per group in a fixed order: items, then formats, then grey limits, then the
        /// extra text, joined by bullets. A group with no entries still gets its title line.
        /// </summary>
        private static void AddGroup(List<string> lines, string group, string title, string extra = "")
        {
            var text = new System.Text.StringBuilder();
            text.Append($"<color={Gold}>{title}:</color> ");
            bool first = true;
            foreach (Item item in s_items)
            {
                if (item.Group != group) continue;
                if (!first) text.Append(" • ");
                first = false;
                text.Append($"{Label(item.Name)} {State(item.Offered)}{Origin(item)}");
            }
            foreach (KeyValuePair<string, int> format in s_formats)
            {
                // Matching on group plus "|" keeps a group name that is a prefix of another group
                // from taking its entries.
                if (!format.Key.StartsWith(group + "|", StringComparison.Ordinal)) continue;
                if (!first) text.Append(" • ");
                first = false;
                text.Append($"{format.Key.Substring(group.Length + 1)} {State(format.Value)}");
            }
            string limits = Limits(group);
            if (limits.Length > 0) text.Append($"{(first ? "" : " • ")}<color={Grey}>{limits}</color>");
            // A bullet goes before the extra text only when items, formats or limits precede it.
            if (extra.Length > 0) text.Append($"{(first && limits.Length == 0 ? "" : " • ")}{extra}");
            lines.Add(text.ToString());
        }

        private static string Limits(string group)
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, string> limit in s_limits)
            {
                if (!limit.Key.StartsWith(group + "|", StringComparison.Ordinal)) continue;
                string name = limit.Key.Substring(group.Length + 1);
                // Values at or above 4294967295, the largest 32-bit unsigned value, show as
                // "unlimited"; others get thousands separators, e.g. 65536 becomes "65,536".
                // Unparseable limits are left out.
                if (long.TryParse(limit.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                    parts.Add($"{name} {(value >= 4294967295L ? "unlimited" : value.ToString("N0", CultureInfo.InvariantCulture))}");
            }
            return string.Join(", ", parts.ToArray());
        }

        private static string SpareQueueText()
        {
            int spare = SpareGraphicsQueues;
            // An unknown count (-1) yields an empty string, so AddGroup appends nothing for it.
            return spare < 0 ? "" : $"spare queue for the presenter: {(spare > 0 ? $"<color={Green}>yes</color> ({spare})" : $"<color={Red}>no</color> (it shares the game's queue)")}";
        }

        private static string MemoryText()
        {
            var text = new System.Text.StringBuilder();
            foreach (string[] heap in s_heaps)
            {
                // A heap whose size does not parse is skipped; a budget or usage that fails to
                // parse stays 0.
                if (!long.TryParse(heap[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long size)) continue;
                long.TryParse(heap[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long budget);
                long.TryParse(heap[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out long usage);
                if (text.Length > 0) text.Append(" • ");
                text.Append(heap[2] == "1" ? "video memory " : "system memory ").Append(Gb(size));
                // The budget part appears only for a positive budget, and a negative usage is
                // shown as 0.
                if (budget > 0) text.Append(" (budget ").Append(Gb(budget)).Append(", used ").Append(Gb(usage < 0 ? 0 : usage)).Append(')');
            }
            // Shown only for a positive byte count; resizable BAR is reported on from 1 GiB (2^30
            // bytes) of CPU-writable video memory upward.
            if (long.TryParse(Value("host_visible_device_local_bytes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long visible) && visible > 0)
                text.Append(text.Length > 0 ? " • " : "").Append("the CPU can write ").Append(Gb(visible))
                    .Append(" of video memory (resizable BAR ").Append(visible >= 1024L * 1024L * 1024L ? $"<color={Green}>on</color>" : $"<color={Red}>off</color>").Append(')');
            return text.ToString();
        }

        /// <summary>
        /// Divides by 2^30 and keeps one decimal, e.g. 8589934592 bytes gives "8.0 GB".
        /// </summary>
        private static string Gb(long bytes) => (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
    }
}
