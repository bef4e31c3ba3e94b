/*
 * Fixes the names, paths and text formats both sides of a Test and Tune restart agree on, and
 * builds and parses each file. The writers and readers come in pairs: BuildSidecar and
 * ReadSidecar, BuildTimeoutMarker and ParseTimeoutMarkerToken, BuildOriginalEnv and
 * ParseOriginalEnv. The reading side accepts a sidecar only when its token equals the token in
 * this start's environment, and accepts the original environment only when its pid line names the
 * expected process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GraphicsOverdrive.Config;

namespace GraphicsOverdrive.Tune
{
    // Everything Test and Tune says to the game across a restart: an
    // environment variable for the process number and the token, one sidecar
    // cfg for the values, one timeout marker and the previous environment in
    // files.
    public static class TuneProtocol
    {
        public const string EnvWaitPid = "GO_TUNE_WAIT_PID";
        public const string EnvToken = "GO_TUNE_TOKEN";
        public const string EnvWaitExe = "GO_TUNE_WAIT_EXE";
        public const string EnvWaitMax = "GO_TUNE_WAIT_MAX";

        public const string SidecarFile = "GraphicsOverdrive/tune-native.cfg";
        public const string TimeoutFile = "GraphicsOverdrive/tune-wait-timeout.txt";
        public const string OriginalEnvFile = "original-env.txt";

        /// <summary>
        /// At these values a wait polls about 600 times, 60 s divided by 100 ms.
        /// </summary>
        public const int WaitMaxSeconds = 60;
        public const int PollMilliseconds = 100;

        public const string SidecarSessionSection = "Session";
        public const string SidecarTokenKey = "Token";
        public const string SidecarNativeSection = "Native";

        public static string NewToken()
        {
            // The "N" format is 32 hex digits without hyphens, so the token fits in an environment
            // variable and on one cfg line without escaping.
            return Guid.NewGuid().ToString("N");
        }

        public static bool TokenMatches(string environmentToken, string fileToken)
        {
            // Both sides are trimmed, so a trailing space or newline from a file or the
            // environment still matches; null or empty on either side never matches.
            return !string.IsNullOrEmpty(environmentToken) && !string.IsNullOrEmpty(fileToken)
                && string.Equals(environmentToken.Trim(), fileToken.Trim(), StringComparison.Ordinal);
        }

        // the sidecar: a small cfg next to the game's configuration.  One line
        // per restart-only value; the Token names this start.
        public static string BuildSidecar(string modVersion, string token, IEnumerable<KeyValuePair<string, string>> nativeValues)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("## Settings file was created by plugin GraphicsOverdrive v").Append(modVersion ?? "").Append('\n');
            sb.Append("## Test and Tune: the restart-only values of ONE start. A start without the restart token below ignores this file; the cfg is not changed.\n\n");
            sb.Append('[').Append(SidecarSessionSection).Append("]\n\n");
            // A null token is written as an empty value, which ReadSidecar then rejects as "the
            // sidecar has no token".
            sb.Append(SidecarTokenKey).Append(" = ").Append(token ?? "").Append("\n\n");
            sb.Append('[').Append(SidecarNativeSection).Append("]\n\n");
            if (nativeValues != null)
                foreach (KeyValuePair<string, string> entry in nativeValues)
                    sb.Append(OneLine(entry.Key)).Append(" = ").Append(OneLine(entry.Value)).Append('\n');
            return sb.ToString();
        }

        private static string OneLine(string s)
        {
            return (s ?? "").Replace("\r", " ").Replace("\n", " ");
        }

        // the sidecar, parsed; null unless it belongs to this restart
        public static CfgSnapshot ReadSidecar(string path, string environmentToken, out string why)
        {
            why = "";
            if (path == null || !File.Exists(path))
            {
                why = "no sidecar";
                return null;
            }
            // The file is loaded before the checks; the reasons are tested in this order: the
            // start's token, the sidecar's token, then their match.
            CfgSnapshot snapshot = CfgSnapshot.Load(path);
            string token = snapshot.GetValue(SidecarSessionSection, SidecarTokenKey);
            if (string.IsNullOrEmpty(environmentToken))
            {
                why = "this start has no restart token";
                return null;
            }
            if (string.IsNullOrEmpty(token))
            {
                why = "the sidecar has no token";
                return null;
            }
            if (!TokenMatches(environmentToken, token))
            {
                why = "the restart token is not the sidecar's";
                return null;
            }
            return snapshot;
        }

        public static string BuildTimeoutMarker(string token, int waitedPid, int seconds)
        {
            // Each field is a key=value line; numbers use the invariant culture and the time is
            // UTC in the round-trip "o" format.
            return "token=" + token + "\npid=" + waitedPid.ToString(CultureInfo.InvariantCulture)
                 + "\nseconds=" + seconds.ToString(CultureInfo.InvariantCulture)
                 + "\ntime=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\n";
        }

        // the previous environment: one block of lines, so a failed restart
        // can put back what the patcher changed.  Values are base64, so any
        // character of a value survives.
        public static string BuildOriginalEnv(int pid, IEnumerable<KeyValuePair<string, string>> originals)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# Graphics Overdrive: the environment variables the Native Door patcher changed in this process, as they were before it ran (Test and Tune puts these back when it restarts the game on Windows).\n");
            sb.Append("pid=").Append(pid.ToString(CultureInfo.InvariantCulture)).Append('\n');
            if (originals != null)
                foreach (KeyValuePair<string, string> entry in originals)
                {
                    // Keys holding a tab, CR, LF or '=' are skipped, so every written line splits
                    // back into the same columns.
                    if (string.IsNullOrEmpty(entry.Key) || entry.Key.IndexOfAny(new char[] { '\t', '\n', '\r', '=' }) >= 0)
                        continue;
                    sb.Append(entry.Key).Append('\t');
                    // A null value records that the variable did not exist before; a value "a b"
                    // is written as "set" and base64 "YSBi".
                    if (entry.Value == null)
                        sb.Append("unset\n");
                    else
                        sb.Append("set\t").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(entry.Value))).Append('\n');
                }
            return sb.ToString();
        }

        public static List<KeyValuePair<string, string>> ParseOriginalEnv(string text, int expectedPid, out string why)
        {
            why = "";
            if (string.IsNullOrEmpty(text))
            {
                why = "the file is empty";
                return null;
            }
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            bool sawPid = false;
            string[] lines = text.Split('\n');
            foreach (string raw in lines)
            {
                // Trimming CR lets files with CRLF line ends parse the same as LF-only files.
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#')
                    continue;
                if (line.StartsWith("pid=", StringComparison.Ordinal))
                {
                    // a missing number (empty, "pid=", "pid= ") is not this process
                    int pid;
                    // Every pid line is checked, and one mismatch rejects the whole file even when
                    // entries have already been parsed.
                    if (!int.TryParse(line.Substring(4).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid) || pid != expectedPid)
                    {
                        why = "the file is from process " + line.Substring(4).Trim() + ", not " + expectedPid.ToString(CultureInfo.InvariantCulture);
                        return null;
                    }
                    sawPid = true;
                    continue;
                }
                string[] cols = line.Split('\t');
                // Lines with fewer than two columns or an empty name are skipped.
                if (cols.Length < 2 || cols[0].Length == 0)
                    continue;
                if (cols[1] == "unset")
                    result.Add(new KeyValuePair<string, string>(cols[0], null));
                else if (cols[1] == "set" && cols.Length >= 3)
                {
                    // A value that is not valid base64 drops only that entry; the other entries
                    // are kept.
                    try { result.Add(new KeyValuePair<string, string>(cols[0], Encoding.UTF8.GetString(Convert.FromBase64String(cols[2])))); }
                    catch (FormatException) { }
                }
            }
            // Without any pid line the parsed entries are discarded, so the file is never applied
            // to an unnamed process.
            if (!sawPid) { why = "the file has no process number"; return null; }
            return result;
        }

        // the token of a timeout marker (whitespace-tolerant line separators)
        public static string ParseTimeoutMarkerToken(string text)
        {
            // Empty or null text gives "" rather than null, and so does text without a token line.
            if (string.IsNullOrEmpty(text))
                return "";
            foreach (string raw in text.Split('\n'))
            {
                // Each line is trimmed, and the first line starting with "token=" gives the
                // result.
                string line = raw.Trim();
                if (line.StartsWith("token=", StringComparison.Ordinal))
                    return line.Substring(6).Trim();
            }
            return "";
        }
    }
}
