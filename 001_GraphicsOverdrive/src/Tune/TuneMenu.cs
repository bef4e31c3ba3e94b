using System;
using System.Collections.Generic;
using GraphicsOverdrive.Tune;

namespace GraphicsOverdrive
{
    /// <summary>
    /// The Test and Tune block of the settings window and the theater's restart lines: a thin front
    /// over <see cref="TuneHost.Current"/>. The one thing it does itself is "Restart now" outside a
    /// running session (after Save or Abort left values that only a restart brings in): the game
    /// then restarts plainly, without a session.
    /// </summary>
    public static class TuneMenu
    {
        /// <summary>
        /// The notice of a plain restart that could not be started; the host's notice comes first.
        /// </summary>
        private static string s_notice;

        /// <summary>
        /// The offer to enter stands whenever no session runs; inside one the window is the
        /// session's own drawer.
        /// </summary>
        public static bool Offered { get { return !TuneHost.Current.IsActive; } }

        public static bool CanEnter(out string reason)
        {
            return TuneHost.Current.CanEnter(out reason);
        }

        public static string Notice { get { return TuneHost.Current.Notice ?? s_notice; } }

        /// <summary>Values changed since this process started that only a restart brings in.</summary>
        public static int PendingRestart { get { return TuneHost.Current.PendingRestartChanges; } }

        public static string RestartText()
        {
            int n = PendingRestart;
            return n == 1
                ? "1 changed value takes effect after a restart:"
                : n + " changed values take effect after a restart:";
        }

        /// <summary>One line per value that <see cref="PendingRestart"/> counts.</summary>
        public static List<string> RestartLines()
        {
            var changes = new List<TuneChange>(TuneHost.Current.RestartChanges());
            return RestartLines(changes.ToArray());
        }

        /// <summary>One line per given change that needs a restart: its name, then before → now.</summary>
        public static List<string> RestartLines(TuneChange[] changes)
        {
            var lines = new List<string>();
            if (changes == null) return lines;
            foreach (TuneChange c in changes)
                if (c != null && c.NeedsRestart)
                    lines.Add(ChangeName(c) + ": " + c.Before + " → " + c.Now);
            return lines;
        }

        /// <summary>The knob's label when the setting is one of the tuning knobs, else its key.</summary>
        public static string ChangeName(TuneChange change)
        {
            if (change == null) return "";
            try
            {
                foreach (TuneKnob knob in TuneHost.Current.Knobs())
                    if (knob != null && knob.Entry != null && knob.Label.Length > 0
                        && knob.Entry.Definition.Section == change.Section && knob.Entry.Definition.Key == change.Key)
                        return knob.Label;
            }
            catch (Exception) { }
            return change.Key;
        }

        public static string Question()
        {
            return TuneHost.Current.EnterQuestion();
        }

        public static void DismissNotice()
        {
            s_notice = null;
            TuneHost.Current.DismissNotice();
        }

        /// <summary>
        /// In a running session the restart goes back into it (RestartToApply); otherwise the game
        /// quits and starts again without a session.
        /// </summary>
        public static void RestartNowClicked()
        {
            ITuneHost host = TuneHost.Current;
            if (host.IsActive && host.RestartToApply()) return;
            if (host.IsActive || GameRestart.IsArmed) return;
            RelaunchPlan plan;
            try { plan = GameRestart.Prepare(TuneProtocol.NewToken()); }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] The game cannot restart itself here: " + ex.Message);
                s_notice = "The game could not restart itself. Close the game and start it again to apply the changes.";
                return;
            }
            GameRestart.Arm(plan, null,
                delegate (Exception ex) { s_notice = "The game could not be started again: " + ex.Message + " Start the game again to apply the changes."; },
                null, TuneFlow.ArmWindow);
            if (!GameRestart.QuitGame())
            {
                GameRestart.Disarm();
                s_notice = "The game could not quit to restart. Close the game and start it again to apply the changes.";
            }
        }

        /// <summary>The player confirmed the question: true when the game is on its way to restart.</summary>
        public static bool ConfirmedEnter()
        {
            return TuneHost.Current.Enter();
        }

        public static bool Active { get { return TuneHost.Current.IsActive; } }

        public static bool AutoRunning { get { return TuneHost.Current.AutoRunning; } }
    }
}
