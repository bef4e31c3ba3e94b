/*
 * Runs the Test and Tune fly-by as a persistent Unity component: it plans a Full or Quick tour
 * from the local player's position, builds the showcase world and then drives a TuneScript until
 * it is stopped or fails. Launch creates the single runner, hands it to TuneLoop and then starts
 * the base driver. The first segment change marks the loop as running. When the run ends, Ended
 * and EndedByDestroy report back to TuneLoop whether a stop was requested and whether the loop
 * ever ran, and TuneLoop uses this to choose between the start's failure callback and aborting the
 * session.
 */
using System;
using System.Collections;
using GraphicsOverdrive.Benchmark;
using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// The FlyRunner for the fly-by, forever: plan the tour, loop it until told to stop.
    /// </summary>
    internal sealed class TuneLoopRunner : FlyRunner, ITuneExtras
    {
        /// <summary>
        /// Handed to the base class through LoadLimit; 270 seconds is four and a half minutes.
        /// </summary>
        const float LoadLimitSeconds = 270f;

        /// <summary>
        /// The state decoded from the stash, or null for a fresh start; it is passed into the
        /// TuneScript.
        /// </summary>
        TuneState m_resume;
        TuneScript m_script;
        /// <summary>
        /// Set on the first segment change and never cleared.
        /// </summary>
        bool m_wasRunning;
        /// <summary>
        /// Set only by RequestStop, before the abort.
        /// </summary>
        bool m_stopAsked;

        protected override string Tag { get { return "TuneLoop"; } }
        protected override string Title { get { return "Test and Tune"; } }
        protected override string Subject { get { return "The Test and Tune fly-by"; } }
        protected override bool EscapeStops { get { return false; } }
        protected override bool FreeCursor { get { return true; } }
        protected override bool ClosesOverlay { get { return false; } }
        /// <summary>
        /// The status is drawn only until TuneLoop is marked running, that is, while the tour is
        /// still loading.
        /// </summary>
        protected override bool DrawsStatus { get { return !TuneLoop.IsRunning; } }
        protected override float LoadLimit { get { return LoadLimitSeconds; } }
        protected override bool CreaturesOn { get { return TuneLoop.Controls.Creatures; } }
        protected override string StopHint { get { return ""; } }
        protected override string LoadingHint { get { return ""; } }

        public static void Launch(TuneState resume)
        {
            // Throws before any GameObject is created, so a second launch leaves nothing behind.
            if (s_instance != null) throw new InvalidOperationException("A fly-through runner exists already.");
            var host = new GameObject("GraphicsOverdrive.TuneLoop");
            UnityEngine.Object.DontDestroyOnLoad(host);
            var runner = host.AddComponent<TuneLoopRunner>();
            s_instance = runner;
            runner.m_resume = resume;
            // TuneLoop learns of the runner before the driver starts, so Loading is true and Stop
            // can reach it during planning.
            TuneLoop.RunnerAttached(runner);
            runner.StartDriver();
        }

        public void RequestStop(string reason)
        {
            // Setting the flag first lets Ended treat the end as requested, which means no failure
            // callback and no session abort.
            m_stopAsked = true;
            Abort(reason);
        }

        protected override IEnumerator RunContent()
        {
            // With no local player, planning starts from the world origin, and only x and z are
            // used.
            Vector3 origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            float t0 = Time.realtimeSinceStartup;
            // The match ignores case, and any value other than "Quick" gives the Full route.
            WorldRoute route = string.Equals(TuneLoop.Tour, "Quick",
                StringComparison.OrdinalIgnoreCase) ? WorldRoute.Quick : WorldRoute.Full;
            TourPlan plan = GameRoute.PlanTour(route, new Vector2(origin.x, origin.z));
            Info(string.Format("Planned the {0} tour in {1:F1} s.", route,
                Time.realtimeSinceStartup - t0));
            // Setting m_failure and ending here makes Ended report the message through
            // ReportFailure, because the loop never ran.
            if (plan.Track == null || plan.Sections.Count == 0)
            {
                m_failure = "No part of the benchmark world could be used for the fly-by.";
                yield break;
            }
            Info(plan.Describe());
            BuildShowcase(plan);
            // Thunder is on only when the control asks for it and reduced flashing lights is off.
            var route2 = new TuneRoute(plan, 0, TuneLoop.Controls.Thunder && !Settings.ReduceFlashingLights);
            m_script = new TuneScript(this, this, route2, TuneLoop.Controls, m_resume);
            m_script.SegmentChanged += OnSegmentChanged;
            TuneLoop.Attach(m_script);
            // Forwards each value the script yields, so the script's steps become this coroutine's
            // steps.
            foreach (object w in m_script.Run()) yield return w;
        }

        void OnSegmentChanged()
        {
            if (m_wasRunning) return;
            m_wasRunning = true;
            TuneLoop.MarkRunning();
        }

        protected override void UpdateInWorld(float dt)
        {
            // Once an abort or failure is recorded this check stops. Until then, the run is
            // aborted as soon as SessionActive answers false.
            if (m_abort != null || m_failure != null) return;
            Func<bool> active = TuneLoop.SessionActive;
            if (active != null && !active()) Abort("The Test and Tune session ended.");
        }

        protected override string Interference() { return null; }

        bool ITuneExtras.ReduceFlashingLights { get { return Settings.ReduceFlashingLights; } }

        void ITuneExtras.Stats(float unscaledDeltaTime, SegmentInfo segment, bool counts)
        {
            TuneStats.Frame(unscaledDeltaTime, segment, counts);
        }

        void ITuneExtras.SetCreatures(bool on)
        {
            WorldBenchmark.s_creaturesOff = !on;
        }

        protected override void Ended()
        {
            // A failure always wins, and an abort reason counts only when nobody asked to stop, so
            // a requested stop with no failure reports null.
            string problem = m_failure ?? (m_stopAsked ? null : m_abort);
            // A run that never reached its first segment and was not asked to stop answers the
            // start's failure callback, using the failure, then the abort reason, then a fixed
            // message.
            if (!m_wasRunning && !m_stopAsked) TuneLoop.ReportFailure(m_failure ?? m_abort ?? "The Test and Tune fly-by could not start.");
            TuneLoop.RunnerEnded(m_stopAsked, m_wasRunning, problem);
        }

        /// <summary>
        /// askedToStop is passed as true, so TuneLoop never aborts the session on this path.
        /// </summary>
        protected override void EndedByDestroy()
        {
            // The game is closing: this is only the bookkeeping.
            TuneLoop.RunnerEnded(true, m_wasRunning, "the game was closed");
        }
    }
}
