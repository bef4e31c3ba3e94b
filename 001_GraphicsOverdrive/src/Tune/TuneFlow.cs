using System;
using System.Collections.Generic;
using System.Globalization;

namespace GraphicsOverdrive.Tune
{
    // The session's decisions, with every fact handed in: what a new process decides about the file it finds, which changes carry which consequence.
    public static class TuneFlow
    {
        // A pending session older than this stops being restored from.
        public static readonly TimeSpan PendingMaxAge = TimeSpan.FromMinutes(30.0);

        public static readonly TimeSpan ArmWindow = TimeSpan.FromMinutes(2.0);

        public static string Iso(DateTime utc)
        {
            // The "o" format keeps every tick and a trailing Z, which ParseIso reads back exactly.
            return utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        // As a fallback on a stamp that cannot be read, the time handed in instead of midnight January 1: an unreadable stamp reading as never-written would expire the session the next time anything looks.
        public static DateTime ParseIso(string text, DateTime fallback)
        {
            DateTime parsed;
            // A stamp with no zone is taken as UTC, and the result always comes back as UTC.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) return parsed;
            return fallback;
        }

        public static TuneSessionFile NewPending(string modVersion, DateTime now)
        {
            TuneSessionFile file = new TuneSessionFile();
            file.State = "pending";
            file.StateBeforeRestart = "pending";
            file.ModVersion = modVersion ?? "";
            file.CreatedUtc = Iso(now);
            file.UpdatedUtc = Iso(now);
            return file;
        }

        // Record the spawn before it happens, so the new process finds it.
        public static void ToRestarting(TuneSessionFile f, string token, int ownerPid, string ownerExe, DateTime now)
        {
            // Anything but running records pending, so a restart begun from restarting or ended
            // falls back to pending.
            f.StateBeforeRestart = f.State == "running" ? "running" : "pending";
            f.State = "restarting";
            f.Token = token ?? "";
            f.OwnerPid = ownerPid;
            f.OwnerExe = ownerExe ?? "";
            f.UpdatedUtc = Iso(now);
        }

        // The spawn could not happen: the session is back to what it was, and the token is cleared so nothing lingers that would read as a pending restart.
        public static void SpawnFailed(TuneSessionFile f, DateTime now)
        {
            // Only pending or running come back here, whatever state the file held before.
            f.State = f.StateBeforeRestart == "running" ? "running" : "pending";
            f.Token = "";
            f.UpdatedUtc = Iso(now);
        }

        /// <summary>
        /// The new process takes ownership; the token is cleared so a later launch carrying the
        /// same token cannot enter again.
        /// </summary>
        public static void ToRunning(TuneSessionFile f, int pid, string exe, DateTime now)
        {
            f.State = "running";
            f.StateBeforeRestart = "running";
            f.Token = "";
            f.OwnerPid = pid;
            f.OwnerExe = exe ?? "";
            f.UpdatedUtc = Iso(now);
        }

        // The session is over. The notice and whether the display still wants a restore are kept for the next launch.
        public static void ToEnded(TuneSessionFile f, string notice, bool displayRestoreDue, DateTime now)
        {
            // Entry rows, display fields and StateBeforeRestart stay; only Changed and Stash are
            // cleared.
            f.State = "ended";
            f.Token = "";
            f.Notice = notice ?? "";
            f.DisplayRestoreDue = displayRestoreDue;
            f.Changed.Clear();
            f.Stash.Clear();
            f.UpdatedUtc = Iso(now);
        }

        public enum BootAction { Nothing, ShowNotice, Enter, EnterManual, EndCrashed, EndStale, IgnoreOwnerAlive }

        public sealed class BootFacts
        {
            public int MyPid;
            public DateTime NowUtc;
            public bool OwnerAlive;
            public string EnvToken = "";

            public string TimeoutMarkerToken = "";
        }

        public sealed class BootDecision
        {
            public BootAction Action;
            public string Why = "";
        }

        // The decision over a session file a new process finds at startup.
        public static BootDecision DecideBoot(TuneSessionFile f, BootFacts facts)
        {
            BootDecision decision = new BootDecision();
            if (f == null) { decision.Action = BootAction.Nothing; decision.Why = "no session file"; return decision; }

            // A dead owner, or one that is this process, counts as no other owner, so the session
            // can be ended or taken over.
            bool ownerIsOther = facts.OwnerAlive && f.OwnerPid != facts.MyPid;
            switch (f.State)
            {
                case "ended":
                    // A notice is shown when there is text or a display restore is still due;
                    // otherwise there is nothing left to do.
                    if (!string.IsNullOrEmpty(f.Notice) || f.DisplayRestoreDue) { decision.Action = BootAction.ShowNotice; decision.Why = "the session ended"; }
                    else { decision.Action = BootAction.Nothing; decision.Why = "the session ended"; }
                    return decision;

                case "pending":
                    // Strictly older than the limit: last updated 31 minutes ago ends it, exactly
                    // 30 still enters. An unreadable stamp falls back to now and reads as fresh.
                    if ((facts.NowUtc - ParseIso(f.UpdatedUtc, facts.NowUtc)) > TuneFlow.PendingMaxAge) { decision.Action = BootAction.EndStale; decision.Why = "pending for more than " + PendingMaxAge.TotalMinutes + " minutes"; return decision; }
                    decision.Action = BootAction.EnterManual; decision.Why = "the session was entered and is waiting for a start"; return decision;

                case "restarting":
                    // The token check comes before the owner check, so the spawned process enters
                    // even while the old one is still exiting.
                    if (TuneProtocol.TokenMatches(facts.EnvToken, f.Token)) { decision.Action = BootAction.Enter; decision.Why = "the restart token matches"; return decision; }
                    if (ownerIsOther) { decision.Action = BootAction.IgnoreOwnerAlive; decision.Why = "the process that started the restart (" + f.OwnerPid + ") is still running"; return decision; }
                    // Only a non-empty token counts, so an empty marker never matches a file
                    // without a token.
                    if (!string.IsNullOrEmpty(f.Token) && string.Equals(facts.TimeoutMarkerToken, f.Token, StringComparison.Ordinal)) { decision.Action = BootAction.EnterManual; decision.Why = "the restarted process gave up waiting for the old one and quit, so the session is still waiting for a start"; return decision; }
                    decision.Action = BootAction.EndCrashed; decision.Why = "the restarted process never took the session over (it crashed or was killed before the mod started)"; return decision;

                case "running":
                    if (ownerIsOther) { decision.Action = BootAction.IgnoreOwnerAlive; decision.Why = "process " + f.OwnerPid + " runs the session"; return decision; }
                    decision.Action = BootAction.EndCrashed; decision.Why = "the process that ran the session (" + f.OwnerPid + ") is gone without Save or Abort"; return decision;

                default:
                    // Read rejects unknown states, so this arm is reached only by a file handed in
                    // some other way.
                    decision.Action = BootAction.EndStale; decision.Why = "unknown state '" + f.State + "'"; return decision;
            }
        }

        // One difference between what the session opened with and what would be saved.
        public sealed class Diff { public string Section; public string Key; public string Before; public string Now; }

        // Every current row whose value differs from the one the session opened with; rows the session did not open with are skipped.
        public static List<Diff> Changes(IEnumerable<string> entryRows, IEnumerable<string[]> current)
        {
            Dictionary<string, string> entry = TuneRows.ToMap(entryRows);
            List<Diff> diffs = new List<Diff>();
            foreach (string[] row in current)
            {
                string before;
                // Each current row needs at least three fields; rows the session did not open with
                // are skipped.
                if (!entry.TryGetValue(TuneRows.Id(row[0], row[1]), out before)) continue;
                // Ordinal: "On" against "on" counts as a change.
                if (string.Equals(before, row[2], StringComparison.Ordinal)) continue;
                Diff diff = new Diff();
                diff.Section = row[0];
                diff.Key = row[1];
                diff.Before = before;
                diff.Now = row[2];
                diffs.Add(diff);
            }
            return diffs;
        }

        // Whether a single change only takes effect after the game restarts. FrameGeneration depends on the two values it toggles between and on whether the presenter was preloaded at start.
        public static bool NeedsRestart(string section, string key, string before, string now, bool presenterPreloadedAtStart)
        {
            if (string.Equals(section, "Native", StringComparison.Ordinal))
            {
                switch (key)
                {
                    case "Enabled":
                    case "DeviceExtensions":
                    case "Features":
                    case "Inject":
                    case "LayerLogLevel":
                    case "RayTracing":
                    case "FrameGenPreload":
                        return true;
                    case "FrameGeneration":
                        // Case-insensitive, so "off" and "OFF" match too.
                        if (string.Equals(before, "NvidiaSmoothMotion", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(now, "NvidiaSmoothMotion", StringComparison.OrdinalIgnoreCase)) return true;
                        // With the presenter not preloaded, Off to anything needs a restart, while
                        // anything to Off does not.
                        return !presenterPreloadedAtStart
                            && string.Equals(before, "Off", StringComparison.OrdinalIgnoreCase);
                    default:
                        return false;
                }
            }

            // The section name must match exactly, including its number prefix.
            return string.Equals(section, "6 - Resolution & AA", StringComparison.Ordinal)
                && string.Equals(key, "TexturePackFit", StringComparison.Ordinal);
        }
    }
}
