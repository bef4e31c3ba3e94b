/*
 * Captures where the tuning sequence stands (segment name, round, an optional position U) together
 * with the TuneControls settings. From copies controls in and ApplyTo copies them back out. Encode
 * writes a versioned "go1;key=value;..." string, and TryDecode rebuilds a state from it, skipping,
 * clamping or defaulting any value it cannot parse.
 */
using System;
using System.Globalization;
using System.Text;

namespace GraphicsOverdrive.Tune
{
    // The sequence's place, as text this process wrote itself. It holds no path and no assembly type, only names and numbers, so the relaunch reads it without trusting it with anything.
    public sealed class TuneState
    {
        public const string StashKey = "loop";

        /// <summary>
        /// Leading tag of every encoded string; TryDecode rejects text whose first field differs,
        /// so changing it makes every earlier stamp unreadable.
        /// </summary>
        private const string Version = "go1";

        public string Segment = "";
        public int Round;
        /// <summary>
        /// -1 means no position: Encode omits the u field, and TryDecode keeps -1 unless it reads a
        /// finite non-negative number.
        /// </summary>
        public float U = -1f;

        public bool Paused;
        public bool StayHere;
        public float Speed = 1f;
        public bool Creatures;
        public bool Thunder;

        public string Biome;
        public string Weather;
        public string TimeOfDay;
        public string Height;

        /// <summary>
        /// U stays -1 here unless the caller sets it afterwards.
        /// </summary>
        public static TuneState From(TuneControls c, string segmentName, int round)
        {
            TuneState state = new TuneState();
            state.Segment = segmentName ?? "";
            state.Round = round;
            state.Paused = c.Paused;
            state.StayHere = c.StayHere;
            state.Creatures = c.Creatures;
            state.Thunder = c.Thunder;
            state.Speed = c.Speed;
            state.Biome = c.Biome;
            state.Weather = c.Weather;
            state.TimeOfDay = c.TimeOfDay;
            state.Height = c.Height;
            return state;
        }

        /// <summary>
        /// Writes back only the controls; Segment, Round and U are left for the caller.
        /// </summary>
        public void ApplyTo(TuneControls c)
        {
            c.Paused = Paused;
            c.StayHere = StayHere;
            c.Creatures = Creatures;
            c.Thunder = Thunder;
            c.Speed = Speed;
            c.Biome = Biome;
            c.Weather = Weather;
            c.TimeOfDay = TimeOfDay;
            c.Height = Height;
        }

        /// <summary>
        /// Example: Segment "a;b", Round 3, U -1 and default controls give
        /// go1;seg=a%3Bb;round=3;paused=0;stay=0;speed=1;creatures=0;thunder=0;biome=;weather=;time=;height=.
        /// </summary>
        public string Encode()
        {
            StringBuilder b = new StringBuilder(160);
            b.Append(Version);
            Add(b, "seg", Segment);
            Add(b, "round", Round.ToString(CultureInfo.InvariantCulture));
            if (U >= 0f) Add(b, "u", U.ToString("0.#", CultureInfo.InvariantCulture));
            Add(b, "paused", Paused ? "1" : "0");
            Add(b, "stay", StayHere ? "1" : "0");
            Add(b, "speed", Speed.ToString("0.###", CultureInfo.InvariantCulture));
            Add(b, "creatures", Creatures ? "1" : "0");
            Add(b, "thunder", Thunder ? "1" : "0");
            // Null is written as empty and TryDecode reads empty back as null, so null
            // round-trips.
            Add(b, "biome", Biome ?? "");
            Add(b, "weather", Weather ?? "");
            Add(b, "time", TimeOfDay ?? "");
            Add(b, "height", Height ?? "");
            return b.ToString();
        }

        // false for anything that is not a stamp this build wrote, so an old file from another build cannot be misread onto the wrong names; an unreadable value reads as missing.
        public static bool TryDecode(string text, out TuneState state)
        {
            state = null;
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(';');
            if (parts.Length == 0 || parts[0] != Version) return false;

            TuneState s = new TuneState();
            for (int i = 1; i < parts.Length; ++i)
            {
                int eq = parts[i].IndexOf('=');
                // Fields without '=' or with an empty key are skipped, and unknown keys fall
                // through the switch, so added fields do not break this reader; a repeated key
                // keeps its last value.
                if (eq <= 0) continue;
                string key = parts[i].Substring(0, eq);
                string value = Unescape(parts[i].Substring(eq + 1));
                switch (key)
                {
                    case "seg": s.Segment = value; break;
                    // An unparseable round becomes 0, because int.TryParse writes 0 on failure.
                    case "round": int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Round); if (s.Round < 0) s.Round = 0; break;
                    case "u": float u; if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out u) && !float.IsNaN(u) && !float.IsInfinity(u) && u >= 0f) s.U = u; break;
                    case "paused": s.Paused = value == "1"; break;
                    case "stay": s.StayHere = value == "1"; break;
                    case "creatures": s.Creatures = value == "1"; break;
                    case "thunder": s.Thunder = value == "1"; break;
                    case "speed":
                        float speed;
                        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out speed) || float.IsNaN(speed) || float.IsInfinity(speed)) break;
                        // Clamped to 0.25 to 4, so 10 reads as 4; an unparseable or non-finite
                        // value keeps the default 1.
                        s.Speed = Math.Max(0.25f, Math.Min(4f, speed));
                        break;
                    case "biome": s.Biome = value.Length > 0 ? value : null; break;
                    case "weather": s.Weather = value.Length > 0 ? value : null; break;
                    case "time": s.TimeOfDay = value.Length > 0 ? value : null; break;
                    case "height": s.Height = value.Length > 0 ? value : null; break;
                }
            }
            state = s;
            return true;
        }

        private static void Add(StringBuilder sb, string key, string value)
        {
            sb.Append(';').Append(key).Append('=').Append(Escape(value));
        }

        private static string Escape(string v)
        {
            if (v.IndexOf(';') < 0 && v.IndexOf('=') < 0 && v.IndexOf('%') < 0) return v;
            // '%' goes first so the '%' inside %3B and %3D is not escaped again; "50%;x" becomes
            // "50%25%3Bx".
            return v.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");
        }

        private static string Unescape(string v)
        {
            if (v.IndexOf('%') < 0) return v;
            // %25 is undone last, so the literal text %3B, stored as %253B, comes back as %3B and
            // not ';'.
            return v.Replace("%3B", ";").Replace("%3D", "=").Replace("%25", "%");
        }
    }
}
