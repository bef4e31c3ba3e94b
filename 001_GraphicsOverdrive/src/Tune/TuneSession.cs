/*
 * Runs a settings trial that survives a game restart, with its state in a session file read and
 * written through Store. Boot reads that file once per process and lets TuneFlow.DecideBoot choose
 * one outcome: start the session, end a crashed or stale one, or queue a notice and a display
 * restore for the main menu. While a session is active, live cfg changes are compared with the
 * snapshot taken at entry, and dirty state is flushed to the session file at most once a second.
 * Every end runs through StopLoopThen and then FinishEnd, which resets the shared static state.
 * BeforeSpawn has to run before the relaunched child starts.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GraphicsOverdrive.Benchmark;
using GraphicsOverdrive.Config;
using GraphicsOverdrive.Presets;
using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    // "Test and Tune": the game restarts into an endless fly-by of the world
    // benchmark with every Hidden setting live and the HUD on; Save writes
    // what is on screen and ends, Abort (or a crash) puts everything back.
    public static partial class TuneSession
    {
        /// <summary>
        /// Shown after a relaunch could not be spawned or prepared, so the user starts the game
        /// again and the session file picks the session up.
        /// </summary>
        public const string StartAgainNotice = "Start Valheim again: Test and Tune starts by itself.";
        /// <summary>
        /// Set by EndCrashed and by Boot's failure path. It is stored in the ended session file so
        /// the next menu can show it.
        /// </summary>
        public const string CrashNotice = "Test and Tune ended without Save: your settings are as before the session.";
        public const string SessionFile = "GraphicsOverdrive/tune-session.json";

        /// <summary>
        /// Realtime seconds StopLoopThen waits for the fly-by's stop report before Tick runs the
        /// pending finish anyway.
        /// </summary>
        private const float StopWaitSeconds = 20f;
        /// <summary>
        /// Measured from s_bootRealtime, which only StartSession sets. In a process without a
        /// session it stays 0, so this counts from process start.
        /// </summary>
        private const float MenuSettleSeconds = 3f;
        /// <summary>
        /// Longest time ApplyingDisplay waits for the target mode before the loop starts anyway.
        /// </summary>
        private const float DisplayWaitSeconds = 6f;
        /// <summary>
        /// If the session has not reached Running this long after s_bootRealtime, it fails. The
        /// message shows 300 / 60 = 5 minutes.
        /// </summary>
        private const float StartTimeoutSeconds = 300f;
        /// <summary>
        /// Minimum gap between dirty flushes. It is also the retry gap after a failed write,
        /// because FlushNow stamps s_lastFlush either way.
        /// </summary>
        private const float FlushSeconds = 1f;

        /// <summary>
        /// Created on first use by Store; tests can replace it through the setter.
        /// </summary>
        private static ITuneSessionStore s_store;
        /// <summary>
        /// s_file belongs to the session running in this process. s_pendingFile is the one Enter
        /// wrote before the relaunch that will run it.
        /// </summary>
        private static TuneSessionFile s_file;
        private static TuneSessionFile s_pendingFile;
        private static bool s_booted;
        private static bool s_active;
        /// <summary>
        /// Set by Save just before the cfg write, so HoldsConfigSaves turns false for the rest of
        /// the end.
        /// </summary>
        private static bool s_released;
        /// <summary>
        /// Guards against a second end and stops FlushNow from rewriting a file that is being
        /// retired.
        /// </summary>
        private static bool s_ending;
        /// <summary>
        /// True while a relaunch is armed; CanEnter and RestartToApply refuse while it is set.
        /// </summary>
        private static bool s_entering;
        /// <summary>
        /// Only true around the Config.Save call inside Save; AllowsConfigWrite lets writes through
        /// while it is set.
        /// </summary>
        private static bool s_allowCfgWrite;
        private static bool s_capped;
        private static string s_notice;
        /// <summary>
        /// The file whose notice is showing; DismissNotice rewrites or deletes it.
        /// </summary>
        private static TuneSessionFile s_noticeFile;
        /// <summary>
        /// A file whose display restore waits for the main menu; Tick consumes it once.
        /// </summary>
        private static TuneSessionFile s_restoreFile;
        private static bool s_dirty;
        private static float s_lastFlush;
        /// <summary>
        /// Set by OnSettingChanged so Tick raises Changed once per tick instead of once per
        /// setting.
        /// </summary>
        private static bool s_raisePending;
        /// <summary>
        /// Nesting depth of BeginTemporary/EndTemporary; anything above zero blocks flushes, Save
        /// and relaunches.
        /// </summary>
        private static int s_temporary;
        private static IDisposable s_recordHold;
        private static IDisposable s_temporaryRecordHold;
        private static bool s_subscribedToConfig;
        /// <summary>
        /// Counts refused cfg writes; only the first refusal is logged.
        /// </summary>
        private static int s_blockedWrites;
        private static int s_cfgWritesBySave;
        /// <summary>
        /// The pending end continuation from StopLoopThen; Tick calls it once StopWaitSeconds have
        /// passed.
        /// </summary>
        private static Action s_stopFinish;
        private static float s_stopDeadline;
        private static TuneMode s_plannedMode;
        private static bool s_plannedKnown;
        private static Phase s_phase;
        private static float s_bootRealtime;
        private static float s_phaseAt;

        /// <summary>
        /// Keyed by TuneRows.Id: s_entry holds the entry snapshot, s_processStart holds restart
        /// keys as this process began, and s_stash holds session-wide key/value pairs.
        /// </summary>
        private static Dictionary<string, string> s_entry = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> s_processStart = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> s_stash = new Dictionary<string, string>(StringComparer.Ordinal);
        private static List<TuneChange> s_changes = new List<TuneChange>();
        /// <summary>
        /// Starts dirty so the first ComputeChanges call builds the list.
        /// </summary>
        private static bool s_changesDirty = true;
        /// <summary>
        /// Read once when the type is initialised and passed to every TuneFlow.NeedsRestart call.
        /// </summary>
        private static readonly bool s_presenterPreloaded = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GO_FG_LAYER_LIB"));
        /// <summary>
        /// Starts far in the past so the first PlannedMode call always reads the target.
        /// </summary>
        private static float s_plannedAt = -100f;

        /// <summary>
        /// A session start steps through WaitingForMenu, then ApplyingDisplay only when a mode
        /// switch was started, then StartingLoop and Running. None means no session.
        /// </summary>
        private enum Phase
        {
            None,
            WaitingForMenu,
            ApplyingDisplay,
            StartingLoop,
            Running
        }

        public static ITuneSessionStore Store
        {
            get { return s_store ?? (s_store = new TuneSessionStore(null)); }
            set { s_store = value; }
        }

        /// <summary>
        /// Null until the plugin instance exists, so every reader checks for null.
        /// </summary>
        private static ConfigFile Cfg => Plugin.Instance != null ? Plugin.Instance.Config : null;

        private static string ConfigFolderFile(string relative)
        {
            // For example, "GraphicsOverdrive/tune-native.cfg" becomes a path under the config
            // folder with the platform's separator.
            return System.IO.Path.Combine(BepInEx.Paths.ConfigPath,
                relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        // ---------- boot ----------
        // Everything read here is the pre-session truth. The validity test
        // that picks the right path is DecideBoot.
        public static void Boot()
        {
            // Only the first call per process reads the session file.
            if (s_booted) return;
            s_booted = true;
            try { BootCore(); }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] The session start failed: " + ex);
                // A failure after the session went live puts the entry values back and ends in
                // place. Each step has its own try so one failure does not skip the other.
                if (s_active)
                {
                    try { RestoreEntryValues(); } catch (Exception) { }
                    try { EndInPlace(CrashNotice); } catch (Exception) { }
                }
            }
        }

        private static void BootCore()
        {
            string why;
            TuneSessionFile file = Store.Read(out why);
            // Read reports problems through why even when it still returns a file.
            if (why.Length > 0) Plugin.LogWarning("[Tune] " + why);
            if (file == null)
            {
                // Unknown file ⇒ no session ⇒ stale markers must not linger
                // (they can carry the token of a past session).
                DeleteQuietly(ConfigFolderFile("GraphicsOverdrive/tune-wait-timeout.txt"));
                DeleteQuietly(ConfigFolderFile("GraphicsOverdrive/tune-native.cfg"));
                return;
            }
            var d = TuneFlow.DecideBoot(file, new TuneFlow.BootFacts
            {
                EnvToken = System.Environment.GetEnvironmentVariable("GO_TUNE_TOKEN") ?? "",
                MyPid = TuneProcess.OwnPid,
                NowUtc = DateTime.UtcNow,
                OwnerAlive = OwnerAlive(file),
                TimeoutMarkerToken = ReadTimeoutMarkerToken()
            });
            Plugin.LogInfo("[Tune] Session file: state " + file.State + " -> " + d.Action + " (" + d.Why + ").");
            switch (d.Action)
            {
                case TuneFlow.BootAction.Nothing:
                    // State "ended" with no restore due: nothing to say,
                    // so never leave the file behind.
                    if (file.State == "ended") Store.Delete();
                    break;
                // An empty stored notice becomes null, so nothing shows, but a due display restore
                // is still queued.
                case TuneFlow.BootAction.ShowNotice:
                    // Pick the notice up and show it once the menu is there.
                    s_noticeFile = file;
                    s_notice = file.Notice.Length > 0 ? file.Notice : null;
                    if (file.DisplayRestoreDue)
                    {
                        s_restoreFile = file;
                        // The first restore call passes false; the second, with true, comes from
                        // Tick once the main menu is up.
                        TuneDisplay.Restore(file, false);
                        EnsureDriver();
                    }
                    RaiseChanged();
                    break;
                // A stale session is dropped without a notice, together with its native sidecar.
                case TuneFlow.BootAction.EndStale:
                    Store.Delete();
                    DeleteQuietly(ConfigFolderFile("GraphicsOverdrive/tune-native.cfg"));
                    break;
                case TuneFlow.BootAction.EndCrashed:
                    EndCrashed(file);
                    break;
                case TuneFlow.BootAction.Enter:
                    StartSession(file, true);
                    break;
                case TuneFlow.BootAction.EnterManual:
                    StartSession(file, false);
                    break;
                // Another live process owns the file, so it is left untouched.
                case TuneFlow.BootAction.IgnoreOwnerAlive:
                    break;
            }
        }

        private static bool OwnerAlive(TuneSessionFile f)
        {
            // A missing pid or a failed probe counts as dead. A live pid only counts when the
            // executable matches too, so a reused pid of another program is not taken as the
            // owner.
            if (f.OwnerPid <= 0) return false;
            try
            {
                var info = new SystemProcessProbe().Probe(f.OwnerPid);
                return info.Alive && TuneProcess.SameProgram(info.Exe, f.OwnerExe, TuneProcess.IsWindows);
            }
            catch (Exception) { return false; }
        }

        private static string ReadTimeoutMarkerToken()
        {
            try
            {
                var p = ConfigFolderFile("GraphicsOverdrive/tune-wait-timeout.txt");
                // Empty when the marker is absent or unreadable.
                return System.IO.File.Exists(p) ? TuneProtocol.ParseTimeoutMarkerToken(System.IO.File.ReadAllText(p)) : "";
            }
            catch (Exception) { return ""; }
        }

        private static void DeleteQuietly(string path)
        {
            try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch (Exception) { }
        }

        private static void EndCrashed(TuneSessionFile file)
        {
            DeleteQuietly(ConfigFolderFile("GraphicsOverdrive/tune-native.cfg"));
            DeleteQuietly(ConfigFolderFile("GraphicsOverdrive/tune-wait-timeout.txt"));
            // No cfg values are put back here: the cfg was held during the session, so only the
            // display may need restoring.
            bool restoreDisplay = file.HasEntryDisplay;
            TuneFlow.ToEnded(file, CrashNotice, restoreDisplay, DateTime.UtcNow);
            s_noticeFile = file;
            s_notice = CrashNotice;
            // If this write fails, the notice still shows in this process but is not recorded.
            try { Store.Write(file); } catch (Exception ex) { Plugin.LogWarning("[Tune] The ended session could not be recorded: " + ex.Message); }
            if (restoreDisplay)
            {
                s_restoreFile = file;
                TuneDisplay.Restore(file, false);
                EnsureDriver();
            }
            Plugin.LogInfo("[Tune] The last Test and Tune session ended without Save (its process is gone). The cfg was not written during it: nothing to take back.");
            RaiseChanged();
        }

        // ---------- session start (token-valid or hand-edited token) ----------
        private static void StartSession(TuneSessionFile file, bool tokenValid)
        {
            // Markers from the previous process are consumed, so a later boot never sees their
            // token again.
            DeleteQuietly(ConfigFolderFile("GraphicsOverdrive/tune-native.cfg"));
            DeleteQuietly(ConfigFolderFile("GraphicsOverdrive/tune-wait-timeout.txt"));
            // Whatever notice was pending is superseded by this start; it must
            // never resurface in the menu of a later plain launch.
            file.Notice = "";
            s_file = file;
            s_entry = TuneRows.ToMap(file.Entry);
            s_active = true;
            TakeRecordHold();
            s_released = false;
            s_ending = false;
            s_entering = false;
            // Restart-only baseline before the session rows are applied.
            var restartSnap = SnapshotRestartOnly();
            int rows = ApplyRows(file.Changed);
            // After a token-valid restart, the applied values are what this process launched with,
            // so they form the baseline instead.
            s_processStart = tokenValid ? SnapshotRestartOnly() : restartSnap;
            s_stash = TuneRows.ToKeyValueMap(file.Stash);
            s_capped = file.CappedAsYouPlay;
            // Records this process as owner, which a later boot checks through OwnerAlive.
            TuneFlow.ToRunning(file, TuneProcess.OwnPid, TuneProcess.OwnExe(), DateTime.UtcNow);
            Store.Write(file);
            // WaitingForMenu and s_bootRealtime start the settle delay and the start timeout that
            // TickSession checks.
            s_phase = Phase.WaitingForMenu;
            s_bootRealtime = Time.realtimeSinceStartup;
            s_changesDirty = true;
            SubscribeToConfig();
            EnsureDriver();
            if (!s_capped) TuneCaps.SetLifted(true);
            // A first readout target; StartLoop may replace it with the desktop rate.
            SetTargetFps(TuneDisplay.TargetOf(file));
            Plugin.LogInfo("[Tune] Test and Tune session started (" + (tokenValid ? "by its restart" : "by hand") + "): "
                + rows + " session value(s) applied in memory, " + s_stash.Count + " stash key(s), display "
                + (file.TargetLabel.Length > 0 ? file.TargetLabel : "unknown") + ", frame caps "
                + (s_capped ? "kept" : "lifted") + ".");
            RaiseChanged();
        }

        // The record hold lasts for the whole session.
        private static void TakeRecordHold()
        {
            // A second start does not stack holds while one is already held.
            if (s_recordHold == null) s_recordHold = GraphicPresets.HoldPresetRecord();
        }

        private static void ReleaseRecordHold()
        {
            // The field is cleared before Dispose, so a throwing Dispose cannot leave a stale hold
            // behind.
            var held = s_recordHold;
            s_recordHold = null;
            if (held != null) held.Dispose();
        }

        private static ConfigEntryBase Find(string section, string key)
        {
            var cfg = Cfg;
            if (cfg == null) return null;
            var def = new ConfigDefinition(section, key);
            // Null when there is no cfg or the section/key pair is unknown.
            return cfg.ContainsKey(def) ? cfg[def] : null;
        }

        private static List<string[]> SnapshotAll()
        {
            var rows = new List<string[]>();
            foreach (var entry in Entries())
                rows.Add(new[] { entry.Definition.Section, entry.Definition.Key, entry.GetSerializedValue() });
            return rows;
        }

        private static IEnumerable<ConfigEntryBase> Entries()
        {
            var cfg = Cfg;
            if (cfg == null) yield break;
            // ConfigFile is enumerated through its dictionary interface to reach every entry.
            IDictionary<ConfigDefinition, ConfigEntryBase> all = cfg;
            foreach (var entry in all.Values) yield return entry;
        }

        // Native.FrameGeneration counts as a restart key of its own.
        private static bool IsRestartKey(string section, string key)
        {
            return TuneFlow.NeedsRestart(section, key, "a", "b", true)
                || (section == "Native" && key == "FrameGeneration");
        }

        private static Dictionary<string, string> SnapshotRestartOnly()
        {
            // Only keys IsRestartKey accepts are recorded, as serialized strings keyed by
            // TuneRows.Id.
            var snap = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in Entries())
                if (IsRestartKey(entry.Definition.Section, entry.Definition.Key))
                    snap[TuneRows.Id(entry.Definition.Section, entry.Definition.Key)] = entry.GetSerializedValue();
            return snap;
        }

        private static int ApplyRows(IEnumerable<string> rows)
        {
            int changed = 0;
            // Writes are bracketed as preset writes; the finally ends the bracket even if a row
            // throws.
            GraphicsConfig.BeginPresetWrite();
            try
            {
                foreach (var encoded in rows)
                {
                    var row = TuneRows.Decode(encoded, 3);
                    var entry = Find(row[0], row[1]);
                    // Unknown keys and values that already match are skipped and not counted. For
                    // example, rows of one unknown key, one equal value and one differing value
                    // return 1.
                    if (entry == null || entry.GetSerializedValue() == row[2]) continue;
                    // A value the entry rejects is logged and the loop goes on with the next row.
                    try { entry.SetSerializedValue(row[2]); changed++; }
                    catch (Exception ex) { Plugin.LogWarning("[Tune] Could not set [" + row[0] + "] " + row[1] + " to '" + row[2] + "': " + ex.Message); }
                }
            }
            finally { GraphicsConfig.EndPresetWrite(); }
            return changed;
        }

        private static void RestoreEntryValues()
        {
            if (s_file == null) return;
            // Reapplying the entry snapshot changes only values that moved, so n is the number
            // actually put back.
            int n = ApplyRows(s_file.Entry);
            s_changesDirty = true;
            Plugin.LogInfo("[Tune] " + n + " value(s) put back to what they were at entry.");
        }

        // ---------- session state ----------
        private static void FillEntry(TuneSessionFile f)
        {
            foreach (var row in SnapshotAll())
                f.Entry.Add(TuneRows.Encode(new[] { row[0], row[1], row[2] }));
            f.CappedAsYouPlay = s_capped;
            TuneDisplay.RecordEntry(f);
            TuneMode target;
            if (TuneDisplay.TryTarget(out target)) TuneDisplay.RecordTarget(f, target);
            int mode;
            bool vsync;
            // The entry frame limit and vsync come from DisplayBasics when it can report them,
            // otherwise from Unity's current settings. Vsync is stored as 1 or 0.
            if (DisplayBasics.TryGetPresent(out mode, out vsync))
            {
                f.EntryFpsLimit = mode;
                f.EntryVsync = vsync ? 1 : 0;
            }
            else
            {
                f.EntryFpsLimit = Application.targetFrameRate;
                f.EntryVsync = QualitySettings.vSyncCount > 0 ? 1 : 0;
            }
        }

        private static void FillChanged(TuneSessionFile f)
        {
            // Rebuilt from scratch on each flush, so undone changes drop out of the file.
            f.Changed.Clear();
            foreach (var c in ComputeChanges())
                f.Changed.Add(TuneRows.Encode(new[] { c.Section, c.Key, c.Now }));
        }

        // Compared against the entry snapshot taken for this session: a
        // change that ended undone is not a change any more.
        private static IReadOnlyList<TuneChange> ComputeChanges()
        {
            // The cached list is reused until a setting change, a restore, the end of a temporary
            // switch or FinishEnd marks it dirty.
            if (!s_changesDirty) return s_changes;
            var result = new List<TuneChange>();
            // An empty entry map, as after FinishEnd, yields no changes.
            if (s_file != null && s_entry.Count > 0)
            {
                foreach (var d in TuneFlow.Changes(s_file.Entry, SnapshotAll()))
                    result.Add(new TuneChange
                    {
                        Section = d.Section, Key = d.Key, Before = d.Before, Now = d.Now,
                        NeedsRestart = TuneFlow.NeedsRestart(d.Section, d.Key, d.Before, d.Now, s_presenterPreloaded)
                    });
            }
            s_changes = result;
            s_changesDirty = false;
            return result;
        }

        // Each restart key whose value differs from this process's start: start value before, the
        // value now after.
        private static List<TuneChange> ComputeRestartChanges()
        {
            var changes = new List<TuneChange>();
            // Only keys in the process-start snapshot are checked, and TuneFlow decides from both
            // values whether the difference needs a restart.
            if (s_processStart.Count == 0 || Cfg == null) return changes;
            foreach (var entry in Entries())
            {
                var id = TuneRows.Id(entry.Definition.Section, entry.Definition.Key);
                string start;
                if (!s_processStart.TryGetValue(id, out start)) continue;
                var now = entry.GetSerializedValue();
                if (now != start && TuneFlow.NeedsRestart(entry.Definition.Section, entry.Definition.Key, start, now, s_presenterPreloaded))
                    changes.Add(new TuneChange { Section = entry.Definition.Section, Key = entry.Definition.Key, Before = start, Now = now, NeedsRestart = true });
            }
            return changes;
        }

        private static void SubscribeToConfig()
        {
            // Subscribes once and stays subscribed after a session ends; the handler only marks
            // dirty while a session is active.
            if (s_subscribedToConfig || Cfg == null) return;
            Cfg.SettingChanged += OnSettingChanged;
            s_subscribedToConfig = true;
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            s_changesDirty = true;
            s_raisePending = true;
            if (s_active) MarkDirty();
        }

        private static void MarkDirty()
        {
            s_dirty = true;
        }

        // ---------- flush / spawn ----------
        // Under a temporary switch never write: the flush would capture the
        // switch's value as the session's own.
        private static void FlushNow()
        {
            // Nothing is written while ending, under a temporary switch, or without an active
            // session file.
            if (!s_active || s_ending || s_file == null || s_temporary > 0) return;
            FillChanged(s_file);
            s_file.Stash.Clear();
            // The stash is rewritten as encoded key/value rows on every flush.
            foreach (var kv in s_stash) s_file.Stash.Add(TuneRows.Encode(new[] { kv.Key, kv.Value }));
            s_file.CappedAsYouPlay = s_capped;
            s_file.UpdatedUtc = TuneFlow.Iso(DateTime.UtcNow);
            try { Store.Write(s_file); s_dirty = false; s_lastFlush = Time.realtimeSinceStartup; }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] The session file could not be written: " + ex.Message);
                s_lastFlush = Time.realtimeSinceStartup; // retry after a while, not every tick
            }
        }

        // Called by the relaunch, synchronously before the child exists:
        // records the fresh generation token and writes the native settings
        // the child needs at launch.
        private static void BeforeSpawn(string token)
        {
            var file = s_active ? s_file : s_pendingFile;
            if (file == null) throw new InvalidOperationException("there is no session to restart");
            // Flushed first so the restarting record carries the latest changed rows.
            if (s_active) FlushNow();
            TuneFlow.ToRestarting(file, token, TuneProcess.OwnPid, TuneProcess.OwnExe(), DateTime.UtcNow);
            Store.Write(file);

            var env = new List<System.Collections.Generic.KeyValuePair<string, string>>();
            // Only Native-section changes go into the sidecar, tagged with the new token. With
            // none, any old sidecar is deleted so it cannot apply in the child.
            if (s_active)
                foreach (var change in ComputeChanges())
                    if (change.Section == "Native")
                        env.Add(new System.Collections.Generic.KeyValuePair<string, string>(change.Key, change.Now));
            var sidecar = ConfigFolderFile("GraphicsOverdrive/tune-native.cfg");
            if (env.Count > 0)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(sidecar));
                System.IO.File.WriteAllText(sidecar, TuneProtocol.BuildSidecar("1.2.3", token, env));
            }
            else DeleteQuietly(sidecar);
            DeleteQuietly(ConfigFolderFile("GraphicsOverdrive/tune-wait-timeout.txt"));
        }

        private static void SpawnFailedAtQuit(Exception ex)
        {
            // Marks the spawn as failed in whichever file is current and asks the user to start
            // the game again.
            var file = s_active ? s_file : s_pendingFile;
            if (file == null) return;
            try { TuneFlow.SpawnFailed(file, DateTime.UtcNow); Store.Write(file); }
            catch (Exception ex2) { Plugin.LogWarning("[Tune] " + ex2.Message); }
            s_entering = false;
            SetNotice(StartAgainNotice);
        }

        // The armed restart lapsed: a pending session this process still
        // owned goes away with s_entering.
        private static void RestartLapsed()
        {
            s_entering = false;
            // An active session simply goes on. Only a pending file this process wrote for Enter
            // is removed.
            if (!s_active)
            {
                s_pendingFile = null;
                Store.Delete();
                DeleteQuietly(ConfigFolderFile("GraphicsOverdrive/tune-native.cfg"));
            }
            RaiseChanged();
        }

        // ---------- ending ----------
        // Stops the fly-by and runs the continuation after its end report;
        // the report is bounded so a dead loop cannot strand the session.
        private static void StopLoopThen(Action finish)
        {
            // The stop report and Tick's deadline can both call once; done makes sure the first
            // caller runs finish and the second does nothing.
            bool done = false;
            Action once = delegate
            {
                if (done) return;
                done = true;
                s_stopFinish = null;
                try { finish(); } catch (Exception ex) { Plugin.LogWarning("[Tune] Finishing the session failed: " + ex); }
            };
            s_stopFinish = once;
            s_stopDeadline = Time.realtimeSinceStartup + StopWaitSeconds;
            // If Stop throws, there will be no report, so the continuation runs at once.
            try { TuneLoop.Stop(once); }
            catch (Exception ex) { Plugin.LogWarning("[Tune] Stopping the fly-by failed: " + ex.Message); once(); }
        }

        // After the fly-by has stopped: put the display back if asked,
        // retire the file, and optionally show a notice in the next main
        // menu (crash/stale cases).
        private static void FinishEnd(bool restoreDisplay, string notice)
        {
            var file = s_file;
            // Frame caps return whatever the session did.
            TuneCaps.SetLifted(false);
            if (restoreDisplay && file != null && file.HasEntryDisplay)
            {
                TuneDisplay.Restore(file, true);
                // Save wrote the file as ended only for this restore; once the display is back,
                // nothing is left to keep.
                if (file.State == "ended" && file.Notice.Length == 0) Store.Delete();
            }
            // With a notice, the file becomes the ended record so the next menu can show it.
            // Without one, a file not yet ended is deleted.
            if (notice.Length > 0)
            {
                SetNotice(notice);
                if (file != null) { TuneFlow.ToEnded(file, notice, false, DateTime.UtcNow);
                    try { Store.Write(file); s_noticeFile = file; } catch (Exception ex) { Plugin.LogWarning("[Tune] " + ex.Message); } }
            }
            else if (file != null && file.State != "ended") Store.Delete();

            // All session state is reset, leaving CanEnter free to start a new session.
            s_active = false;
            ReleaseRecordHold();
            s_ending = false;
            s_released = false;
            s_entering = false;
            s_pendingFile = null;
            s_stash.Clear();
            s_file = null;
            s_entry = new Dictionary<string, string>(StringComparer.Ordinal);
            s_changes = new List<TuneChange>();
            s_changesDirty = true;
            s_dirty = false;
            s_phase = Phase.None;
            Plugin.LogInfo("[Tune] Test and Tune session over.");
            RaiseChanged();
        }

        // Give up in place: restore and notice, no relaunch.
        private static void EndInPlace(string notice)
        {
            if (!s_active) return;
            s_ending = true;
            // Disarmed first so an armed relaunch cannot fire after the values go back.
            GameRestart.Disarm();
            RestoreEntryValues();
            FinishEnd(s_file != null && s_file.HasEntryDisplay, notice);
        }

        // Ends the session in place after a failure. FailSession takes a
        // human reason and makes it end as a sentence.
        internal static void FailSession(string reason)
        {
            // Null becomes empty, and a period is added unless the text already ends in ., ! or ?.
            // For example, "no world" becomes "no world." while "failed!" stays as it is.
            reason = (reason ?? "").Trim();
            if (reason.Length > 0 && ".!?".IndexOf(reason[reason.Length - 1]) < 0) reason += ".";
            Plugin.LogWarning("[Tune] The session cannot go on: " + reason);
            EndInPlace("Test and Tune could not start: " + reason + " Your settings are as before the session.");
        }

        // ---------- menu notice ----------
        private static void SetNotice(string text)
        {
            // Null or empty clears the notice.
            s_notice = string.IsNullOrEmpty(text) ? null : text;
            RaiseChanged();
        }

        // Notifies the listeners of Changed; a failing listener is logged.
        private static void RaiseChanged()
        {
            // Cleared first, so Tick does not raise again for changes this call already announced.
            s_raisePending = false;
            try
            {
                var handler = s_changedEvent;
                if (handler != null) handler();
            }
            catch (Exception ex) { Plugin.LogWarning("[Tune] A listener of TuneSession.Changed failed: " + ex.Message); }
        }

        // ---------- the planned mode ----------
        // The planned mode before Start, re-read at most every 2 seconds.
        private static bool PlannedMode(out TuneMode mode)
        {
            float now = Time.realtimeSinceStartup;
            // A read at 10 s caches the result until 12 s; the next call after that reads again.
            if (now - s_plannedAt > 2f) { s_plannedAt = now; s_plannedKnown = TuneDisplay.TryTarget(out s_plannedMode); }
            mode = s_plannedMode;
            return s_plannedKnown;
        }

        // The readout aims at the target's refresh rate, or at the display's
        // when the target has none.
        private static void SetTargetFps(TuneMode mode)
        {
            double hz = mode.Hz;
            // A rate below 1 Hz counts as none, and the display rate is used instead. For example,
            // 59.94 Hz rounds to 60.
            if (hz < 1d) hz = DisplayPacing.DisplayHz;
            TuneStats.TargetFps = (float)Math.Round(hz);
        }

        // While the session holds the cfg, writes of it are turned away
        // unless Save lets them through.
        internal static bool AllowsConfigWrite(ConfigFile file)
        {
            // Any other ConfigFile, a session that is not holding the cfg, or Save's write window
            // all pass.
            if (!HoldsConfigSaves || Cfg == null || !ReferenceEquals(file, Cfg) || s_allowCfgWrite) return true;
            if (s_blockedWrites++ == 0)
                Plugin.LogInfo("[Tune] A write of the cfg was turned away: nothing reaches it until Save.");
            return false;
        }

        public static int BlockedCfgWrites { get { return s_blockedWrites; } }

        /// <summary>
        /// Adds at most one TuneSessionDriver to the plugin's object, and does nothing before the
        /// plugin exists.
        /// </summary>
        private static void EnsureDriver()
        {
            if (Plugin.Instance == null) return;
            if (Plugin.Instance.gameObject.GetComponent<TuneSessionDriver>() == null)
                Plugin.Instance.gameObject.AddComponent<TuneSessionDriver>();
        }
    }
}
