namespace GraphicsOverdrive.Tune;

/// <summary>
/// The bytes that cross between the patcher (inside the real game process) and the wrapper (the process we start instead of the game), and
/// the external-process names. No I/O and no Unity: both callers read and write these exact bytes, so pure.
/// </summary>
public static class TuneProtocol
{
    // Environment variables the wrapper sets when it starts the game
    public const string EnvWaitPid = "GO_TUNE_WAIT_PID";
    /// <summary>
    /// The token ties one start to one sidecar. ReadSidecar uses the sidecar only when this
    /// variable matches its Session\Token, ignoring edge whitespace.
    /// </summary>
    public const string EnvToken = "GO_TUNE_TOKEN";
    public const string EnvWaitExe = "GO_TUNE_WAIT_EXE";
    public const string EnvWaitMax = "GO_TUNE_WAIT_MAX";

    // Files the restart wrapper leaves next to the game
    public const string SidecarFile = "GraphicsOverdrive/tune-native.cfg";
    /// <summary>
    /// BuildTimeoutMarker writes this marker. ParseTimeoutMarkerToken reads back only its token
    /// line.
    /// </summary>
    public const string TimeoutFile = "GraphicsOverdrive/tune-wait-timeout.txt";

    /// <summary>
    /// The record of the environment variables as they were before the patcher changed them, in the form <see cref="BuildOriginalEnv"/> writes
    /// and <see cref="ParseOriginalEnv"/> reads.
    /// </summary>
    public const string OriginalEnvFile = "original-env.txt";

    /// <summary>
    /// With a 60 s cap and a 100 ms poll, a wait makes about 600 probes after the first one. Sleep
    /// overshoot and probe time make it somewhat fewer.
    /// </summary>
    public const int WaitMaxSeconds = 60;
    public const int PollMilliseconds = 100;

    /// <summary>
    /// Both the writer and ReadSidecar use these names. Renaming one side makes every sidecar read
    /// as "the sidecar has no token".
    /// </summary>
    public const string SidecarSessionSection = "Session";
    public const string SidecarTokenKey = "Token";
    public const string SidecarNativeSection = "Native";

    /// <summary>A fresh restart token: hex, no separators.</summary>
    public static string NewToken() => System.Guid.NewGuid().ToString("N");

    /// <summary>True only for the same non-empty token.</summary>
    public static bool TokenMatches(string environmentToken, string fileToken)
        => !string.IsNullOrEmpty(environmentToken) && !string.IsNullOrEmpty(fileToken)
           && string.Equals(environmentToken.Trim(), fileToken.Trim(), System.StringComparison.Ordinal);

    // ---- the sidecar: a cfg file in the same key = value form as the main one ------------------------------------------------------------

    /// <summary>Session\Token holds the token; Native states the values this one restart shows.</summary>
    public static string BuildSidecar(string modVersion, string token,
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> nativeValues)
    {
        var builder = new System.Text.StringBuilder();
        // The header uses the prefix CfgSnapshot recognises, so "v1.2.0" is read back as version
        // "1.2.0".
        builder.Append("## Settings file was created by plugin GraphicsOverdrive v").Append(modVersion ?? "").Append('\n');
        builder.Append("## Test and Tune: the restart-only values of ONE start. A start without the restart token below ignores this file; the cfg is not changed.\n\n");
        builder.Append('[').Append(SidecarSessionSection).Append("]\n\n");
        builder.Append(SidecarTokenKey).Append(" = ").Append(token ?? "").Append("\n\n");
        builder.Append('[').Append(SidecarNativeSection).Append("]\n\n");
        if (nativeValues is not null)
        {
            // A value holding a line break would otherwise spill onto the next line, where Parse
            // could read it as another entry or a section. Each CR or LF becomes a space, so such
            // a value does not come back unchanged.
            foreach (var pair in nativeValues)
                builder.Append(OneLine(pair.Key)).Append(" = ").Append(OneLine(pair.Value)).Append('\n');
        }
        return builder.ToString();
    }

    private static string OneLine(string s)
    {
        if (s == null) return "";
        return s.Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// The sidecar's snapshot, or null when it cannot be used: missing, this start has no token, the file has no Session\Token, or the tokens
    /// differ; <paramref name="why"/> says which.
    /// </summary>
    public static GraphicsOverdrive.Config.CfgSnapshot ReadSidecar(string path, string environmentToken, out string why)
    {
        why = "";
        if (path is null || !System.IO.File.Exists(path)) { why = "no sidecar"; return null; }
        // Load gives an empty snapshot for a file it cannot read, so fileToken is null and the "no
        // token" branch reports it.
        var snapshot = GraphicsOverdrive.Config.CfgSnapshot.Load(path);
        var fileToken = snapshot.GetValue(SidecarSessionSection, SidecarTokenKey);
        // The environment is checked before the file, so a start without a token reports that even
        // when the file is also tokenless.
        if (string.IsNullOrEmpty(environmentToken)) { why = "this start has no restart token"; return null; }
        if (string.IsNullOrEmpty(fileToken)) { why = "the sidecar has no token"; return null; }
        if (!TokenMatches(environmentToken, fileToken)) { why = "the restart token is not the sidecar's"; return null; }
        return snapshot;
    }

    // ---- the env-restore file: the record of what one process's variables were -------------------------------------------

    /// <summary>
    /// One line per variable: NAME, TAB, then "unset", or "set", TAB the value Base64-encoded in
    /// UTF-8 (so a tab or a newline inside an old value cannot break the file). <paramref name="originals"/> holds, per name, the old value or
    /// null for "was not set". The file starts with a header line "pid=&lt;number&gt;", so a stale file from another, earlier start cannot be mistaken
    /// for this process's.
    /// </summary>
    public static string BuildOriginalEnv(int pid, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> originals)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("# Graphics Overdrive: the environment variables the Native Door patcher changed in this process, as they were before it ran (Test and Tune puts these back when it restarts the game on Windows).\n");
        builder.Append("pid=").Append(pid.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        if (originals is not null)
        {
            foreach (var pair in originals)
            {
                // An empty name, or one holding a tab, CR, LF or '=', gets no line at all. It is
                // not restored later.
                if (string.IsNullOrEmpty(pair.Key) || pair.Key.IndexOfAny(['\t', '\n', '\r', '=']) >= 0) continue;
                builder.Append(pair.Key).Append('\t');
                // Null is written as "unset", while an empty string is written as "set" plus an
                // empty field. The two stay distinct when read back.
                if (pair.Value is null)
                    builder.Append("unset\n");
                else
                    builder.Append("set\t").Append(System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(pair.Value))).Append('\n');
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The record as (name, old value or null) pairs, in the file's order. Blank lines and "#" lines are skipped; an unknown second
    /// word or an undecodable value drops only that line. <paramref name="why"/> names what made no sense at all: no or an empty file, a missing
    /// or wrong pid header.
    /// </summary>
    public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> ParseOriginalEnv(string text, int expectedPid, out string why)
    {
        why = "";
        if (string.IsNullOrEmpty(text)) { why = "the file is empty"; return null; }
        var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
        bool headerOk = false;
        // Splitting on LF and trimming a trailing CR accepts both LF and CRLF files.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0 || line[0] == '#') continue;
            // The pid line may stand anywhere; entries before it are still collected. Any pid line
            // that does not match rejects the whole file.
            if (line.StartsWith("pid=", System.StringComparison.Ordinal))
            {
                // A pid that is not a number counts as a mismatch, and the reason quotes the text
                // as written.
                if (!int.TryParse(line.Substring(4).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var filePid) || filePid != expectedPid)
                {
                    why = "the file is from process " + line.Substring(4).Trim() + ", not " + expectedPid.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return null;
                }
                headerOk = true;
                continue;
            }
            var parts = line.Split('\t');
            // A line without a tab, or with an empty name, is dropped without a reason.
            if (parts.Length < 2 || parts[0].Length == 0) continue;
            if (parts[1] == "unset") result.Add(new System.Collections.Generic.KeyValuePair<string, string>(parts[0], null));
            else if (parts[1] == "set" && parts.Length >= 3)
            {
                // A "set" line with no third field never gets here and is dropped. An empty third
                // field decodes to "".
                try { result.Add(new System.Collections.Generic.KeyValuePair<string, string>(parts[0], System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(parts[2])))); }
                catch (System.FormatException) { /* one bad value is one line, the rest still undo */ }
            }
        }
        // Without a pid line the file is rejected, even when every entry line parsed.
        if (!headerOk) { why = "the file has no process number"; return null; }
        return result;
    }

    // ---- the timeout marker: "we gave up waiting" ---------------------------------------------------------------------------------------

    /// <summary>Written by the restart wrapper when its wait ended by the cap: the token it belonged to and how long it waited.</summary>
    public static string BuildTimeoutMarker(string token, int waitedPid, int seconds)
        => "token=" + token + "\n"
         + "pid=" + waitedPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
         + "seconds=" + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
         + "time=" + System.DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "\n";

    /// <summary>The token line of a marker, "" when there is none (an old, token-only marker is still read).</summary>
    public static string ParseTimeoutMarkerToken(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        foreach (var raw in text.Split('\n'))
        {
            // Trim also removes a CR, so CRLF markers read the same. The first token line wins.
            var line = raw.Trim();
            if (line.StartsWith("token=", System.StringComparison.Ordinal))
                return line.Substring(6).Trim();
        }
        return "";
    }
}
