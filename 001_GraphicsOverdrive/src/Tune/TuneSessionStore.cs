using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    // Where the game reads and writes the session's file.
    public sealed class TuneSessionStore : ITuneSessionStore
    {
        private readonly string m_path;

        // Whether the session file survives JsonUtility in this Unity build, checked once when something first writes one.
        private static string s_selfCheckFailure;

        /// <summary>
        /// Serialises writes from every store in this process; it does nothing across processes.
        /// </summary>
        private static readonly object s_lock = new object();

        // The path defaults to a file under the BepInEx config folder; an explicit path is for callers and tests that want another.
        public TuneSessionStore(string path = null)
        {
            m_path = path ?? DefaultPath;
        }

        public static string DefaultPath
        {
            // The forward slash becomes the platform separator so the path is built the same way
            // on every OS.
            get { return Path.Combine(Paths.ConfigPath, "GraphicsOverdrive/tune-session.json".Replace('/', Path.DirectorySeparatorChar)); }
        }

        public string FilePath { get { return m_path; } }

        // The session if one is there to read. A damaged file is renamed aside, never overwritten, and the caller carries on as though no session was found; the error says where it was kept.
        public TuneSessionFile Read(out string error)
        {
            error = "";
            // A missing file means no session and no error.
            if (!File.Exists(m_path)) return null;
            string text;
            try { text = File.ReadAllText(m_path); }
            catch (Exception ex) { error = "could not read " + m_path + ": " + ex.Message; return null; }

            TuneSessionFile parsed = null;
            string problem = "";
            if (string.IsNullOrWhiteSpace(text)) problem = "the file is empty";
            else
            {
                try
                {
                    parsed = JsonUtility.FromJson<TuneSessionFile>(text);
                    if (parsed == null) problem = "the file holds no session";
                    else if (parsed.Version < 1 || parsed.Version > 1) problem = "version " + parsed.Version + " is not known";
                    else if (parsed.State != "pending" && parsed.State != "restarting" && parsed.State != "running" && parsed.State != "ended") problem = "state '" + parsed.State + "' is not known";
                }
                catch (Exception ex) { problem = ex.Message; }
            }
            if (problem.Length == 0) return parsed;

            // A UTC stamp to the second; a second failure within that second gets a numeric
            // suffix.
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            string aside = m_path + ".bad-" + stamp;
            // Suffixes run from -2 to -99; past that the last name is tried, and a failed move is
            // reported in the error.
            for (int i = 2; File.Exists(aside) && i < 100; ++i) aside = m_path + ".bad-" + stamp + "-" + i;
            try
            {
                File.Move(m_path, aside);
                error = "the session file was not readable (" + problem + "); it was kept as " + Path.GetFileName(aside);
            }
            catch (Exception ex) { error = "the session file was not readable (" + problem + ") and could not be moved aside: " + ex.Message; }
            return null;
        }

        // Write through a temporary file so a crash mid-write cannot
        // leave a truncated session behind. A write that fails throws and leaves nothing or the previous file.
        public void Write(TuneSessionFile file)
        {
            lock (s_lock)
            {
                // Checked once per process, and a failed check blocks every later write.
                if (s_selfCheckFailure == null)
                {
                    List<string> failures = SelfCheck();
                    s_selfCheckFailure = failures.Count == 0 ? "" : string.Join("; ", failures.ToArray());
                    if (s_selfCheckFailure.Length > 0) Plugin.LogError("[Tune] The session file does not survive JsonUtility here (" + s_selfCheckFailure + "): it is not written.");
                }
                if (s_selfCheckFailure.Length > 0) throw new InvalidOperationException("the session file cannot be written reliably here: " + s_selfCheckFailure);

                string json = JsonUtility.ToJson(file, true);
                string directory = Path.GetDirectoryName(m_path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                // The temporary file sits next to the target, so Replace and Move stay on the same
                // volume.
                string tmp = m_path + ".tmp";
                File.WriteAllText(tmp, json);
                // File.Replace needs an existing destination, so a first write moves instead.
                if (File.Exists(m_path)) File.Replace(tmp, m_path, null);
                else File.Move(tmp, m_path);
            }
        }

        public void Delete()
        {
            // Failures are logged, not thrown.
            try { if (File.Exists(m_path)) File.Delete(m_path); }
            catch (Exception ex) { Plugin.LogWarning("[Tune] Could not delete " + m_path + ": " + ex.Message); }
        }

        // Whether this Unity build serialises the session file, a sample covering every field and empty and odd input: plain public fields depend on the runtime, so it is
        // checked rather than assumed, and a session that silently came back empty would be a session that silently restored nothing.
        public static List<string> SelfCheck()
        {
            List<string> failures = new List<string>();
            try
            {
                TuneSessionFile sample = Sample();
                TuneSessionFile back = JsonUtility.FromJson<TuneSessionFile>(JsonUtility.ToJson(sample, true));
                if (back == null) { failures.Add("FromJson returned nothing"); return failures; }
                // Every public instance field is compared, so a new field is covered without
                // touching this check.
                System.Reflection.FieldInfo[] fields = typeof(TuneSessionFile).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                for (int i = 0; i < fields.Length; ++i)
                {
                    object expected = fields[i].GetValue(sample), actual = fields[i].GetValue(back);
                    List<string> e1 = expected as List<string>;
                    if (e1 != null)
                    {
                        List<string> e2 = actual as List<string>;
                        if (e2 == null || e2.Count != e1.Count) failures.Add(fields[i].Name + " has " + (e2 == null ? "nothing" : e2.Count.ToString()) + " rows, expected " + e1.Count);
                        else { for (int j = 0; j < e1.Count; ++j) if (e1[j] != e2[j]) { failures.Add(fields[i].Name + "[" + j + "] changed"); break; } }
                        continue;
                    }
                    if (!Equals(expected, actual)) failures.Add(fields[i].Name + " is " + (actual ?? "null") + ", expected " + expected);
                }
            }
            catch (Exception ex) { failures.Add("the check threw: " + ex.Message); }
            return failures;
        }

        /// <summary>
        /// Values differ from the defaults where they can, so a field that does not come back shows
        /// up; rows carry tabs, line breaks, backslashes, quotes, non-ASCII and empty values.
        /// </summary>
        internal static TuneSessionFile Sample()
        {
            TuneSessionFile f = new TuneSessionFile();
            f.State = "restarting";
            f.StateBeforeRestart = "running";
            f.Token = "0123456789abcdef0123456789abcdef";
            f.OwnerPid = 12345;
            f.OwnerExe = "/games/Valheim/valheim.x86_64";
            f.ModVersion = "1.2.0";
            f.CreatedUtc = "2026-10-11T12:00:00.0000000Z";
            f.UpdatedUtc = "2026-10-11T12:05:00.0000000Z";
            f.Notice = "a notice";
            f.Entry.Add(TuneRows.Encode(new string[] { "0 - Master", "CurrentPreset", "Balanced" }));
            f.Entry.Add(TuneRows.Encode(new string[] { "Native", "DeviceExtensions", "VK_KHR_push_descriptor,VK_KHR_synchronization2" }));
            f.Entry.Add(TuneRows.Encode(new string[] { "9 - Overlay", "Awkward", "tab\there, line\nbreak, back\\slash, \\t, \"quotes\", ünï ✓" }));
            f.Entry.Add(TuneRows.Encode(new string[] { "s", "empty", "" }));
            f.Changed.Add(TuneRows.Encode(new string[] { "0 - Master", "CurrentPreset", "Custom" }));
            f.Changed.Add(TuneRows.Encode(new string[] { "Native", "RayTracing", "false" }));
            f.Stash.Add(TuneRows.Encode(new string[] { "loop", "biome=Meadows;t=12.5" }));
            f.Stash.Add(TuneRows.Encode(new string[] { "numbers", "line one\nline two" }));
            f.CappedAsYouPlay = true;
            f.HasEntryDisplay = true;
            f.EntryWidth = 1920;
            f.EntryHeight = 1080;
            f.EntryMode = 3;
            f.EntryRefreshNum = 60000;
            f.EntryRefreshDen = 1001;
            f.EntryPrefWidth = 1920;
            f.EntryPrefHeight = 1080;
            f.EntryPrefMode = 3;
            f.EntryPrefUseNative = 0;
            f.DisplayRestoreDue = true;
            f.HasTargetDisplay = true;
            f.TargetWidth = 2560;
            f.TargetHeight = 1440;
            f.TargetMode = 1;
            f.TargetRefreshNum = 179940;
            f.TargetRefreshDen = 1000;
            f.TargetLabel = "2560 x 1440, 180 Hz";
            f.EntryFpsLimit = 144;
            f.EntryVsync = 1;
            return f;
        }
    }
}
