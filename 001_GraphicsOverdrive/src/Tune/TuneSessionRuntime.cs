using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GraphicsOverdrive.Benchmark;
using GraphicsOverdrive.Config;
using GraphicsOverdrive.Presets;
using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    public static partial class TuneSession
    {
        // ---------- query surface (the UI reads exactly this) ----------
        public static bool IsActive { get { return s_active; } }
        /// <summary>
        /// False from Save on, so Save's write and later ones reach the cfg.
        /// </summary>
        public static bool HoldsConfigSaves { get { return s_active && !s_released; } }

        // The mode the session runs or will run in; "" when it is not known.
        public static string DisplayLabel
        {
            get
            {
                if (s_active && s_file != null && s_file.TargetLabel.Length > 0) return s_file.TargetLabel;
                TuneMode mode;
                // Outside a session the planned mode is re-read at most every 2 seconds.
                return PlannedMode(out mode) ? mode.Label : "";
            }
        }

        public static bool CanEnter(out string reason)
        {
            reason = "";
            if (s_active) { reason = "Test and Tune is running already."; return false; }
            // GameRestart.IsArmed also blocks entry when a restart armed elsewhere is pending.
            if (s_entering || GameRestart.IsArmed) { reason = "Test and Tune is starting: the game is restarting."; return false; }
            if (BenchmarkController.IsRunning) { reason = "The graphics stress test is running: stop it first (Esc)."; return false; }
            if (WorldBenchmark.IsRunning) { reason = "The world benchmark is running: stop it first."; return false; }
            return true;
        }

        public static string EnterQuestion()
        {
            var mode = DisplayLabel;
            var target = mode.Length > 0 ? " at " + mode : "";
            // A local player means a world is loaded, so the quit saves it first.
            bool inWorld = Player.m_localPlayer != null;
            return "Valheim restarts into Test and Tune" + target + ": an endless fly-by of the benchmark world with every setting live. "
                + "Nothing is kept until you press Save; Abort or a crash puts everything back. Your worlds and characters are not touched."
                + (inWorld ? " The game saves your world and character first, as when you quit." : "");
        }

        public static bool Enter()
        {
            string reason;
            if (!CanEnter(out reason)) { SetNotice(reason); return false; }
            try
            {
                // Save the settings as they are before the session starts.
                try { Plugin.Instance.Config.Save(); }
                catch (Exception ex) { Plugin.LogWarning("[Tune] Could not save the settings before the session: " + ex.Message); }
                var session = TuneFlow.NewPending("1.2.3", DateTime.UtcNow);
                // The entry snapshot is taken after the save, so it matches the cfg on disk when
                // that save succeeded.
                FillEntry(session);
                string token = TuneProtocol.NewToken();
                RelaunchPlan plan = null;
                string planWhy = "";
                // A Prepare failure is kept and reported only after the file is written.
                try { plan = GameRestart.Prepare(token); }
                catch (Exception ex) { planWhy = ex.Message; }
                // The file is written even without a plan, so a manual start can find it after
                // StartAgainNotice.
                try { Store.Write(session); }
                catch (Exception ex)
                {
                    Plugin.LogWarning("[Tune] The session file could not be written: " + ex.Message);
                    SetNotice("Test and Tune could not write its session file, so it did not start. " + ex.Message);
                    return false;
                }
                if (plan == null)
                {
                    Plugin.LogWarning("[Tune] The game cannot restart itself here: " + planWhy);
                    SetNotice(StartAgainNotice);
                    return false;
                }
                s_pendingFile = session;
                s_entering = true;
                GameRestart.Arm(plan, delegate { BeforeSpawn(token); }, SpawnFailedAtQuit, RestartLapsed, TuneFlow.ArmWindow);
                EnsureDriver();
                RaiseChanged();
                // Quitting failed: the restart, the pending file and the file on disk are all
                // undone.
                if (!GameRestart.QuitGame())
                {
                    GameRestart.Disarm();
                    s_entering = false;
                    s_pendingFile = null;
                    Store.Delete();
                    SetNotice("Test and Tune could not quit the game to restart it. Nothing was changed.");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] Enter failed: " + ex);
                // Any throw ends entering and asks for a manual start.
                s_entering = false;
                SetNotice(StartAgainNotice);
                return false;
            }
        }

        // ---------- the change flow ----------
        // Rows that differ from the process-start snapshot AND need a restart.
        public static int PendingRestartChanges { get { return ComputeRestartChanges().Count; } }

        // The rows PendingRestartChanges counts, each from its process-start value to its value now.
        public static IReadOnlyList<TuneChange> RestartChanges() { return ComputeRestartChanges(); }

        public static bool RestartToApply()
        {
            // Refused while ending, while a restart is armed, or under a temporary switch.
            if (!s_active || s_ending || s_entering || s_temporary > 0) return false;
            try
            {
                string token = TuneProtocol.NewToken();
                RelaunchPlan plan;
                // Prepare runs first so a failure changes nothing.
                try { plan = GameRestart.Prepare(token); }
                catch (Exception ex)
                {
                    Plugin.LogWarning("[Tune] The game cannot restart itself here: " + ex.Message);
                    SetNotice("Test and Tune could not restart the game by itself. Nothing was changed; close Valheim and start it again to apply the changes (Test and Tune is lost then).");
                    return false;
                }
                // The file holds the current changes before the restart is armed; BeforeSpawn
                // flushes again at spawn.
                FlushNow();
                s_entering = true;
                GameRestart.Arm(plan, delegate { BeforeSpawn(token); }, SpawnFailedAtQuit, RestartLapsed, TuneFlow.ArmWindow);
                RaiseChanged();
                if (!GameRestart.QuitGame())
                {
                    // Quitting failed: the session goes on with nothing changed.
                    GameRestart.Disarm();
                    s_entering = false;
                    SetNotice("Test and Tune could not quit the game to restart it.");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] Restart to apply failed: " + ex);
                s_entering = false;
                return false;
            }
        }

        public static string EntryValue(string section, string key)
        {
            string value;
            // Null for an unknown key and outside a session, where s_entry is empty.
            return s_entry != null && s_entry.TryGetValue(TuneRows.Id(section, key), out value) ? value : null;
        }

        public static IReadOnlyList<TuneChange> Changes() { return ComputeChanges(); }

        // ---------- end actions ----------
        // Save: persist what is on screen and end; KeepDisplayMode keeps the
        // in-session target display mode; a chosen preset name saves the
        // settings as that preset, optionally linked to the resolution.
        public static void Save(TuneSaveOptions options)
        {
            if (!s_active || s_ending) return;
            // Under a temporary switch the cfg shows the switch's own value:
            // Save is ignored until the switch ends.
            if (s_temporary > 0) { Plugin.LogWarning("[Tune] Save ignored: a temporary switch (the before view or a probe) is still active."); return; }
            // Null options mean the defaults.
            if (options == null) options = new TuneSaveOptions();
            s_ending = true;
            GameRestart.Disarm(); // a session write must never turn into a relaunch
            s_entering = false;
            // Decided before any work so the end path uses the same answer.
            bool restoreDisplay = !options.KeepDisplayMode && s_file != null && s_file.HasEntryDisplay;
            try
            {
                // The preset is saved before the cfg.
                var presetStatus = "";
                var presetName = string.IsNullOrWhiteSpace(options.PresetName) ? null : options.PresetName.Trim();
                if (presetName != null)
                {
                    // A built-in name is never overwritten; the cfg save still goes ahead.
                    if (GraphicPresets.IsBuiltInPresetName(presetName))
                        presetStatus = "'" + presetName + "' is the name of a built-in preset, so the settings were saved as Custom.";
                    else
                    {
                        if (!GraphicPresets.SaveCustomPreset(presetName))
                            presetStatus = "The preset '" + presetName + "' could not be saved; the settings were saved as Custom.";
                        else if (options.LinkToResolution)
                            GraphicPresets.SaveResolutionPreset(GraphicPresets.SanitizePresetName(presetName));
                    }
                }

                var saveChanges = new List<MigrationChange>();
                foreach (var change in ComputeChanges())
                    saveChanges.Add(new MigrationChange { Section = change.Section, Key = change.Key, OldValue = change.Before, NewValue = change.Now });
                // The migration log gets the same diff the session shows.
                ConfigMigrator.RecordSave("", saveChanges);
                // s_released lifts the hold for the rest of the session; the window below lets
                // this one write through.
                s_released = true;
                s_allowCfgWrite = true; // the ONLY way anything of the session reaches the cfg file
                try { Plugin.Instance.Config.Save(); s_cfgWritesBySave++; }
                finally { s_allowCfgWrite = false; }
                // The diff is still against the entry snapshot, so it counts what was written.
                Plugin.LogInfo("[Tune] Save: " + ComputeChanges().Count + " changed value(s) written to the cfg" + (presetName != null ? ", preset '" + presetName + "'" : "") + ".");
                if (options.KeepDisplayMode && s_file != null && s_file.HasTargetDisplay) TuneDisplay.KeepTarget(TuneDisplay.TargetOf(s_file));
                if (presetStatus.Length > 0) SetNotice(presetStatus);

                if (s_file != null)
                {
                    if (restoreDisplay)
                    {
                        // The window reverts at the next loaded menu, so the
                        // session file becomes the ended record until then.
                        TuneFlow.ToEnded(s_file, "", true, DateTime.UtcNow);
                        Store.Write(s_file);
                    }
                    else Store.Delete();
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] Save failed: " + ex.Message);
                // The window is already closed; the session stays active and can be saved or
                // aborted again.
                s_released = false; s_ending = false;
                SetNotice("Test and Tune could not save the settings: " + ex.Message + " Nothing was changed; the session goes on.");
                return;
            }
            // The fly-by is stopped only after a successful save.
            StopLoopThen(delegate { FinishEnd(restoreDisplay, ""); });
        }

        public static void Abort()
        {
            // Nothing active is the end state an Escape press expects.
            if (!s_active || s_ending) return;
            s_ending = true;
            GameRestart.Disarm();
            s_entering = false;
            // Values go back only after the fly-by has stopped.
            StopLoopThen(delegate { RestoreEntryValues(); FinishEnd(s_file != null && s_file.HasEntryDisplay, ""); });
        }

        public static bool CappedAsYouPlay
        {
            get { return s_capped; }
            set
            {
                // Outside a session the choice is only remembered; FillEntry records it at Enter.
                if (s_capped == value) return;
                s_capped = value;
                // During a session caps follow at once and the file is flushed later.
                if (s_active) { TuneCaps.SetLifted(!s_capped); MarkDirty(); }
                RaiseChanged();
            }
        }

        // The user-facing notice, or null; cleared by DismissNotice.
        public static string Notice { get { return s_notice; } }

        public static void DismissNotice()
        {
            if (s_notice == null) return;
            s_notice = null;
            try
            {
                var f = s_noticeFile;
                s_noticeFile = null;
                // While a session runs its file is left alone.
                if (f != null && !s_active)
                {
                    // The file stays only while a display restore is still due, with its notice
                    // cleared; otherwise it is deleted.
                    if (f.DisplayRestoreDue) { f.Notice = ""; Store.Write(f); } else Store.Delete();
                }
            }
            catch (Exception ex) { Plugin.LogWarning("[Tune] " + ex.Message); }
            RaiseChanged();
        }

        // State-change notification for the UI. Lazily derived state is not
        // announced: readers poll that.
        public static event Action Changed
        {
            add { s_changedEvent += value; }
            remove { s_changedEvent -= value; }
        }

        private static event Action s_changedEvent;

        // ---------- state stash (session-wide) ----------
        public static void SetStash(string key, string value)
        {
            if (!s_active || key == null) return;
            if (value == null)
            {
                // A null value removes the key; removing an absent key changes nothing.
                if (!s_stash.Remove(key)) return;
            }
            else
            {
                string old;
                // An unchanged value does not mark the file dirty.
                if (s_stash.TryGetValue(key, out old) && old == value) return;
                s_stash[key] = value;
            }
            MarkDirty();
        }

        public static string GetStash(string key)
        {
            string value;
            return s_active && key != null && s_stash.TryGetValue(key, out value) ? value : null;
        }

        // ---------- temporary programmatic switches (probes / before view) ----------
        // While a temporary switch is active, settings writes count as preset
        // writes, preset records are held and the flush is skipped; a
        // relaunch never starts under a switch.
        public static bool InTemporary { get { return s_temporary > 0; } }

        public static void BeginTemporary()
        {
            // Nested switches share one hold, taken by the outermost.
            if (s_temporary++ == 0)
            {
                GraphicsConfig.BeginPresetWrite();
                s_temporaryRecordHold = GraphicPresets.HoldPresetRecord();
            }
        }

        public static void EndTemporary()
        {
            // An unbalanced End is ignored.
            if (s_temporary == 0) return;
            if (--s_temporary == 0)
            {
                GraphicsConfig.EndPresetWrite();
                var held = s_temporaryRecordHold; s_temporaryRecordHold = null;
                if (held != null) held.Dispose();
                s_changesDirty = true; // settings may have followed the resolution back
                // The flush skipped during the switch may run now.
                MarkDirty();
                RaiseChanged();
            }
        }

        // ---------- test seams (only the test target may call these) ----------
        // Resets every static bit of session state without filesystem or
        // environment side effects, so successive tests see a clean slate.
        public static void TestReset()
        {
            while (s_temporary > 0) EndTemporary();
            // Disarmed before the state is cleared so no armed restart outlives the test.
            GameRestart.Disarm();
            TuneCaps.SetLifted(false);
            s_booted = false; s_active = false;
            ReleaseRecordHold();
            s_released = false; s_ending = false; s_entering = false;
            // A save window the test left open would leak past the next test.
            s_allowCfgWrite = false;
            s_file = null; s_pendingFile = null; s_notice = null; s_noticeFile = null; s_restoreFile = null;
            s_entry = new Dictionary<string, string>(StringComparer.Ordinal);
            s_processStart = new Dictionary<string, string>(StringComparer.Ordinal);
            s_stash = new Dictionary<string, string>(StringComparer.Ordinal);
            s_changes = new List<TuneChange>();
            s_changesDirty = true; s_dirty = false; s_raisePending = false;
            s_phase = Phase.None; s_stopFinish = null;
            s_blockedWrites = 0; s_cfgWritesBySave = 0; s_capped = false;
            // The planned mode is re-read on its next use.
            s_plannedAt = -100f;
        }

        public static int CfgWritesBySave { get { return s_cfgWritesBySave; } }

        // The state the session file holds, or null when there is none.
        public static string FileState
        {
            get { return s_file != null ? s_file.State : (s_pendingFile != null ? s_pendingFile.State : null); }
        }

        public static void TestTick() { Tick(); }
        public static void TestFlush() { FlushNow(); }

        // When set, replaces the main-menu test (for tests).
        public static Func<bool> MainMenuProbe;

        private static bool AtMainMenu()
        {
            if (MainMenuProbe != null) return MainMenuProbe();
            // The main menu is up and no player is in a world.
            return FejdStartup.instance != null && Player.m_localPlayer == null;
        }

        // ---------- the per-second tick ----------
        public static string PhaseName
        {
            get
            {
                switch (s_phase)
                {
                    case Phase.WaitingForMenu: return "waiting for the menu";
                    case Phase.ApplyingDisplay: return "applying the display";
                    case Phase.StartingLoop: return "starting the fly-by";
                    case Phase.Running: return "running";
                    default: return "none";
                }
            }
        }

        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            GameRestart.Tick();

            // The stop report did not arrive in time; the continuation clears s_stopFinish itself.
            if (s_stopFinish != null && now > s_stopDeadline)
            {
                Plugin.LogWarning("[Tune] The fly-by did not report that it stopped within " + (int)StopWaitSeconds + " s: the session ends anyway.");
                s_stopFinish();
            }

            if (s_active && !s_ending) TickSession(now);

            // A pending display restore runs once the main menu is reachable.
            if (s_restoreFile != null && AtMainMenu() && now - s_bootRealtime > MenuSettleSeconds)
            {
                var f = s_restoreFile;
                s_restoreFile = null;
                TuneDisplay.Restore(f, true);
                // The restore is done; the file stays only while it carries the shown notice.
                f.DisplayRestoreDue = false;
                try { if (s_notice != null && f == s_noticeFile) Store.Write(f); else Store.Delete(); }
                catch (Exception ex) { Plugin.LogWarning("[Tune] " + ex.Message); }
            }

            // Dirty flush (at most once a second).
            if (s_active && s_dirty && s_temporary == 0 && now - s_lastFlush >= FlushSeconds) FlushNow();
            // Raises a Changed deferred by OnSettingChanged.
            if (s_raisePending) RaiseChanged();
        }

        private static void TickSession(float now)
        {
            switch (s_phase)
            {
                case Phase.WaitingForMenu:
                    if (AtMainMenu() && now - s_bootRealtime > MenuSettleSeconds)
                    {
                        var target = TuneDisplay.TargetOf(s_file);
                        // Apply the session's display mode first when it is
                        // not reached yet.
                        if (target.Valid && !TuneDisplay.Reached(target) && TuneDisplay.Apply(target))
                        {
                            s_phase = Phase.ApplyingDisplay; s_phaseAt = now;
                        }
                        else StartLoop();
                    }
                    break;
                case Phase.ApplyingDisplay:
                    // Waits at most 6 s for the mode, then starts anyway.
                    if (TuneDisplay.Reached(TuneDisplay.TargetOf(s_file)) || now - s_phaseAt > DisplayWaitSeconds) StartLoop();
                    break;
                case Phase.StartingLoop:
                    if (TuneLoop.IsRunning) { s_phase = Phase.Running; Plugin.LogInfo("[Tune] The fly-by runs."); }
                    break;
            }

            // A session whose fly-by has not started in time ends.
            if (s_active && !s_ending && s_phase != Phase.Running && s_phase != Phase.None && now - s_bootRealtime > StartTimeoutSeconds)
                FailSession("the fly-by did not start within " + (int)(StartTimeoutSeconds / 60f) + " minutes.");
        }

        private static void StartLoop()
        {
            var target = TuneDisplay.TargetOf(s_file);
            // The readout aims at the desktop's refresh rate when it is known.
            double hz = DisplayBasics.Host.Desktop.refreshRateRatio.value;
            // Above 1 Hz the desktop rate is known: 143.9 reads as 144.
            if (hz > 1d) TuneStats.TargetFps = (float)Math.Round(hz);
            else SetTargetFps(target);
            s_phase = Phase.StartingLoop;
            try
            {
                TuneLoop.Start(delegate(string reason)
                {
                    if (!s_active || s_ending) return; // the stop already owns the end of the flow
                    // The fly-by ended on its own: the session cannot go on.
                    FailSession(string.IsNullOrWhiteSpace(reason) ? "the fly-by could not start." : reason.Trim());
                });
            }
            catch (Exception ex)
            {
                // A throwing Start ends the session unless an end is already under way.
                if (s_active && !s_ending) FailSession("the fly-by could not start (" + ex.Message + ").");
            }
        }
    }
}
