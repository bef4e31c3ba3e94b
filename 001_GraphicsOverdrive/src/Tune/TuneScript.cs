using System;
using System.Collections;
using System.Collections.Generic;
using GraphicsOverdrive.Benchmark;
using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    // The fly-by itself, as a script: it loops the route, turning the world's levers for
    // whatever segment it is over. The tuner drives it — choosing what to measure, when to
    // switch, what to fade.
    //
    //  - GoTo: flies from wherever the camera is to a segment.
    //  - Probe: settles on the segment the camera is over, then times N laps of it,
    //    recording the frame times of each.
    // A stall outside a probe is handled as an emergency cut.
    public sealed class TuneScript : FlyScript
    {
        public const float SettleSeconds = 1.5f;
        public const float MinLapSeconds = 3.5f;
        public const int MinProbeFrames = 5;
        public const float MaxProbeExtensionSeconds = 20f;
        public const float MinSwitchGapSeconds = 3f;
        public const float ProbeGraceSeconds = 2f;
        public const float SwitchHoldSeconds = 0.2f;
        public const float StartAreaTimeoutSeconds = 40f;
        /// <summary>
        /// The sixth crash ends the fly-by, because m_crashes counts over the whole run and is
        /// never reset.
        /// </summary>
        public const int MaxRecoveries = 5;

        readonly IRunHost m_host;
        readonly ITuneExtras m_extras;
        readonly TuneRoute m_route;
        readonly TuneControls m_controls;
        TourDirector m_dir;
        bool m_creaturesApplied;
        int m_crashes;
        /// <summary>
        /// -1 means no saved distance. Loop then falls back to m_startName, and then to the loop's
        /// start.
        /// </summary>
        float m_startU = -1f;
        string m_startName;
        bool m_ended;
        bool m_started;
        /// <summary>
        /// These -1 sentinels match no real version or round.
        /// </summary>
        int m_savedVersion = -1;
        string m_savedSegment;
        int m_savedRound = -1;
        public const float PositionSaveSeconds = 5f;
        /// <summary>
        /// Far in the past, so the throttle is due at once.
        /// </summary>
        float m_savedAt = -100f;
        int m_round;
        int m_emergencies;

        public event Action SegmentChanged;
        public event Action LoopCompleted;
        public Action<string> StateChanged;

        public TuneScript(IRunHost host, ITuneExtras extras, TuneRoute route, TuneControls controls,
                          TuneState resume = null) : base(host)
        {
            m_host = host;
            m_extras = extras;
            m_route = route;
            m_controls = controls;
            // Resume from the saved position rather than from the loop's start.
            if (resume != null)
            {
                m_startName = resume.Segment;
                m_startU = resume.U;
                // A negative saved round starts at round zero.
                m_round = Math.Max(0, resume.Round);
            }
        }

        public TuneRoute Route { get { return m_route; } }
        public TourDirector Director { get { return m_dir; } }

        // The segment the camera is over, once the fly-by has started.
        public SegmentInfo CurrentSegment
        {
            get
            {
                TuneSegment seg = Segment;
                // Null while the director exists but the start area is still loading.
                if (seg == null || !m_started) return null;
                return seg.Info(m_controls.Creatures);
            }
        }

        public TuneSegment Segment { get { return m_dir != null ? m_dir.Segment : null; } }
        public string SceneLabel { get { return Segment != null ? Segment.Label : ""; } }
        /// <summary>
        /// Before the director exists, this is the resumed round.
        /// </summary>
        public int Round { get { return m_dir != null ? m_dir.Round : m_round; } }
        public bool Flying { get { return m_started && m_dir != null; } }
        public bool CountsNow { get { return m_dir != null && m_started && m_dir.Counting; } }
        public bool Ended { get { return m_ended; } }
        public int Emergencies { get { return m_emergencies; } }

        // Lightning needs the player's consent: off while reduce-flashing-lights is on.
        bool LightningAllowed { get { return m_controls.Thunder && !m_extras.ReduceFlashingLights; } }

        // Every segment of the route.
        public List<TuneSegment> Visible() { return m_route.All; }

        public List<SegmentInfo> SegmentInfos()
        {
            var list = new List<SegmentInfo>();
            foreach (TuneSegment seg in m_route.All) list.Add(seg.Info(m_controls.Creatures));
            return list;
        }

        // Biomes with something to measure, in the loop's own order.
        public List<string> Biomes()
        {
            var list = new List<string>();
            foreach (TourSection sec in m_route.Plan.Sections)
            {
                string b = sec.Biome.ToString();
                if (!list.Contains(b)) list.Add(b);
            }
            return list;
        }

        // The weathers a biome's sections allow under the current lightning setting.
        public List<string> WeathersOf(string biome)
        {
            var list = new List<string>();
            foreach (TourSection sec in m_route.Plan.Sections)
            {
                if (!string.Equals(sec.Biome.ToString(), biome, StringComparison.OrdinalIgnoreCase)) continue;
                // Goes by the lightning setting last applied to the route, which UpdateThunder
                // brings in line each frame.
                foreach (EnvChoice w in TuneRoute.AllowedWeathers(sec, m_route.ThunderAllowed))
                {
                    // Empty weather names, as from a section without weathers, are left out.
                    if (w.Name.Length > 0 && !list.Contains(w.Name)) list.Add(w.Name);
                }
            }
            return list;
        }

        // Flies to a segment and holds there; arrived(true) once the camera is there.
        // GoTo may name either of the segment's names. An empty name cancels any GoTo
        // in flight; an unknown name or a fly-by that is not running answers false.
        public void GoTo(string segmentName, Action<bool> arrived)
        {
            if (Stopping || m_ended || m_dir == null) { Invoke(arrived, false); return; }
            TuneSegment seg = m_route.Find(segmentName);
            if (seg == null)
            {
                if (string.IsNullOrEmpty(segmentName)) m_dir?.CancelGoTo();
                Invoke(arrived, false);
                return;
            }
            // Already there: the earlier GoTo is dropped and arrived(true) comes at once. Before
            // the fly-by has started, a GoTo is always flown instead.
            if (m_started && m_dir.IsInSegment(seg)) { m_dir.CancelGoTo(); Invoke(arrived, true); return; }
            m_dir.GoTo(seg, arrived);
        }

        // Stops everything.
        public void Cancel()
        {
            m_dir?.CancelGoTo();
            CancelProbe();
            // m_ended is set before the switches are flushed. A FadeSwitch issued from one of
            // their callbacks therefore runs at once instead of queueing.
            m_ended = true;
            CancelSwitches();
        }

        // Calls a callback inside the fly-by frame, and a callback's own exception is
        // not the fly-by's — the frame keeps running, announced, rather than dying mid-fly.
        void Invoke(Action<bool> a, bool value)
        {
            if (a == null) return;
            try { a(value); }
            catch (Exception e) { m_host.Warn("A callback of the fly-by failed: " + e.GetType().Name + ": " + e.Message); }
        }

        // The same for the events: one handler throwing must not keep the others from
        // their event.
        void Raise(Action e)
        {
            if (e == null) return;
            foreach (Delegate d in e.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch (Exception x) { m_host.Warn("A listener of the fly-by failed: " + x.GetType().Name + ": " + x.Message); }
            }
        }

        public IEnumerable Run()
        {
            m_extras.SetCreatures(m_controls.Creatures);
            m_creaturesApplied = m_controls.Creatures;
            while (!Stopping)
            {
                // C# forbids a yield return inside a try that has a catch, so the loop is stepped
                // by hand to catch its exceptions.
                IEnumerator inner = Loop().GetEnumerator();
                bool crashed = false;
                while (true)
                {
                    bool more;
                    try { more = inner.MoveNext(); }
                    catch (Exception e)
                    {
                        m_host.Warn(string.Format("The fly-by hit a problem and starts over from where it was: {0}", e));
                        crashed = true;
                        break;
                    }
                    if (!more) break;
                    // Feed runs on every frame the loop yields, the start-area wait included.
                    Feed();
                    yield return null;
                }
                if (!crashed) break;
                // MaxRecoveries restarts are allowed over the whole run; the next crash ends it.
                if (++m_crashes > MaxRecoveries) { m_host.Fail("The fly-by stopped after repeated problems (see the log)."); break; }
                // Any probe in progress is answered, and the loop restarts from where the
                // director last was.
                CancelProbe();
                m_dir?.CancelGoTo();
                // The restart resumes at the director's distance and round, and m_startU takes
                // precedence over the name in Loop.
                if (m_dir != null) { m_startU = m_dir.SMain; m_round = m_dir.Round; }
                m_startName = null;
                m_started = false;
                // The view goes black for the restart. Loop fades it back in once the start area
                // is ready.
                m_host.FadeTo(1f, 0.5f);
                yield return null;
            }
            // Every exit, whether by stop, failure or the crash limit, goes through Cancel, so
            // queued probes and switches are answered.
            Cancel();
        }

        IEnumerable Loop()
        {
            TourPlan plan = m_route.Plan;
            float startU = 0f;
            // A saved distance wins over a saved name. An unknown name starts at distance zero.
            if (m_startU >= 0f) startU = m_startU;
            else if (m_startName != null)
            {
                TuneSegment start = m_route.Find(m_startName);
                if (start != null) startU = start.StartU;
            }
            // On this failure m_dir stays null and the loop ends without an exception, so Run
            // stops rather than retrying.
            if (plan.Track == null || plan.Sections.Count == 0) { m_host.Fail("No part of the benchmark world could be used for the fly-by."); yield break; }
            // A fresh director is made on each start and restart. Its events are wired to this
            // one's and reach listeners through Raise.
            m_dir = new TourDirector(m_host, m_route, m_controls);
            m_dir.SegmentChanged += () => { Raise(SegmentChanged); };
            m_dir.LoopCompleted += () => { Raise(LoopCompleted); };
            // Called before Begin, so the segments carry the weathers of the current lightning
            // setting.
            UpdateThunder();
            m_dir.Begin(startU, m_round);
            m_host.Status(m_dir.Segment != null ? m_dir.Segment.Label : "", "");
            foreach (object step in WaitAreaReady(m_dir.Position, StartAreaTimeoutSeconds)) yield return step;
            if (Stopping) yield break;
            m_started = true;
            // Forced, so the first settled position is saved even when nothing else changed.
            SaveState(true);
            Raise(SegmentChanged);
            m_host.FadeTo(0f, 0.5f);
            while (true)
            {
                if (Stopping) break;
                UpdateThunder();
                float dt = m_host.DeltaTime;
                // The director steps first, so switches and probes below see this frame's position
                // and probe clock.
                m_dir.Step(dt);
                StepSwitch();
                string scene = Segment != null ? Segment.Label : "";
                m_host.Status(scene, "");
                // One probe at a time; a queued request is started on this same frame.
                if (m_probeIter != null || m_probeReq != null)
                {
                    // A request is turned into the running probe on the frame it is first seen.
                    if (m_probeIter == null) m_probeIter = RunProbe().GetEnumerator();
                    if (!m_probeIter.MoveNext()) m_probeIter = null;
                }
                // A stall while probing is not an emergency.
                if (m_dir.Stalled && !m_dir.Probing) { foreach (object emergency in EmergencyCut(m_dir)) yield return emergency; if (Stopping) break; }
                SaveState(false);
                yield return null;
            }
        }

        protected override void OnEmergency() { m_emergencies++; }

        void UpdateThunder()
        {
            bool allow = LightningAllowed;
            // Rebuild replaces every TuneSegment in All but keeps the weather round.
            if (allow != m_route.ThunderAllowed) m_route.Rebuild(m_route.WeatherRound, allow);
        }

        void Feed()
        {
            if (m_controls.Creatures != m_creaturesApplied)
            {
                m_creaturesApplied = m_controls.Creatures;
                m_extras.SetCreatures(m_controls.Creatures);
                // The settle restarts, so frames right after the creature change are not counted.
                m_dir?.RestartSettle();
            }
            TrackClear();
            SegmentInfo cs = CurrentSegment;
            // Stats count a frame only while the director counts and no probe is timing it.
            m_extras.Stats(m_host.DeltaTime, cs, cs != null && m_dir.Counting && !m_dir.Probing);
        }

        // On the first settle of a fly-by, whenever the settings, segment or round change,
        // and at a throttled rate otherwise.
        void SaveState(bool force)
        {
            if (StateChanged == null || m_dir == null) return;
            // Always the plain name, whichever variant is flown.
            string s = Segment != null ? Segment.Plain.Name : (m_startName ?? "");
            bool due = m_host.Now - m_savedAt >= PositionSaveSeconds;
            // Skipped unless forced, the throttle is due, or the settings version, segment or
            // round changed. The throttle alone still saves every PositionSaveSeconds, which keeps
            // U current.
            if (!force && !due && m_savedVersion == m_controls.Version && m_savedSegment == s && m_savedRound == m_dir.Round) return;
            m_savedAt = m_host.Now;
            m_savedVersion = m_controls.Version;
            m_savedSegment = s;
            m_savedRound = m_dir.Round;
            try
            {
                TuneState st = TuneState.From(m_controls, s, m_dir.Round);
                st.U = m_dir.SMain;
                StateChanged(st.Encode());
            }
            catch (Exception e) { m_host.Warn("Saving the position of the fly-by failed: " + e.GetType().Name + ": " + e.Message); }
        }

        protected override string Footer() { return ""; }

        // ---- Probing -------------------------------------------------------------------

        class ProbeRequest
        {
            public int Laps;
            public float Lap;
            public bool Fade;
            public Action<int> AtLapStart;
            public Action<int, float[]> Measured;
            public Action<bool> Done;
            public bool Answered;
        }

        ProbeRequest m_probeReq;
        ProbeRequest m_activeProbe;
        IEnumerator m_probeIter;
        bool m_probeRunning;

        // Measures the segment the camera is currently over: N timed laps of it.
        // atLapStart is called with a lap's index before that lap is flown, measured with
        // the lap's frame times after it. done(true) once all laps are timed; done(false)
        // when a probe is already queued or running, or the fly-by is no longer running.
        //
        // fadeSwitches fades each lap's switch out of and back into view behind a black
        // frame: the fade-out begins FadeSwitchOutSeconds before the lap boundary, the
        // switch is installed once the view is black, and frames are only recorded once
        // the fade is fully back in and the settle has passed.
        public void Probe(int laps, float lapSeconds, bool fadeSwitches, Action<int> atLapStart, Action<int, float[]> measured, Action<bool> done)
        {
            // A request is refused while another is queued or running, and done(false) comes at
            // once.
            if (Stopping || m_ended || laps < 1 || m_probeRunning || m_probeReq != null)
                { Invoke(done, false); return; }

            m_probeReq = new ProbeRequest
            {
                Laps = laps,
                Lap = lapSeconds,
                Fade = fadeSwitches,
                AtLapStart = atLapStart,
                Measured = measured,
                Done = done
            };
        }

        void Answer(ProbeRequest r, bool ok)
        {
            // Answered makes done fire at most once, even when the cancel and end paths both reach
            // the same request.
            if (r == null || r.Answered) return;
            r.Answered = true;
            Invoke(r.Done, ok);
        }

        // Answers any queued or running probe with failure and releases the director.
        void CancelProbe()
        {
            ProbeRequest queued = m_probeReq;
            m_probeReq = null;
            Answer(queued, false);
            Answer(m_activeProbe, false);
            m_activeProbe = null;
            m_probeRunning = false;
            m_probeIter = null;
            m_dir?.WantProbe(false);
            if (m_dir != null && m_dir.Probing) m_dir.EndProbe();
        }

        // Since when the fade has been fully out; -1 while it is not. Only a request with
        // Fade set waits for a clear stretch before it begins.
        float m_clearSince = -1f;

        void TrackClear()
        {
            // A fade at or below 0.002 counts as fully clear. m_clearSince keeps the first clear
            // moment until the fade rises again.
            if (m_host.Fade <= 0.002f)
            {
                if (m_clearSince < 0f) m_clearSince = m_host.Now;
            }
            else m_clearSince = -1f;
        }

        // Waits for the director to begin a probe, then times N laps over the segment,
        // recording the frame times of each.
        IEnumerable RunProbe()
        {
            ProbeRequest req = m_probeReq;
            m_probeReq = null;
            m_activeProbe = req;
            m_probeRunning = true;

            // A lap is never shorter than MinLapSeconds: a 2 s request flies 3.5 s laps.
            float lap = Mathf.Max(MinLapSeconds, req.Lap);
            // The lead keeps the first boundary roughly this far ahead of the probe clock, so a
            // fade has room before it.
            float lead = req.Fade ? FadeSwitchInSeconds : 0f;

            // When a previous probe's grace handed over a director still probing, the director's
            // lap is kept and the request's lap is ignored.
            if (!m_dir.Probing)
            {
                float waited = 0f;
                while (true)
                {
                    TrackClear();
                    // A fading probe also waits until the view has been clear for
                    // FadeSwitchGapSeconds.
                    bool clearEnough = !req.Fade
                        || (m_clearSince >= 0f && m_host.Now - m_clearSince >= FadeSwitchGapSeconds);
                    // WantProbe is asserted on every waiting frame and withdrawn on every way out.
                    m_dir.WantProbe(true);
                    if (clearEnough && m_dir.BeginProbe(lap, lead))
                    {
                        m_dir.WantProbe(false);
                        break;
                    }
                    if (Stopping || m_ended) { m_dir.WantProbe(false); EndProbe(req, false); yield break; }
                    waited += m_host.DeltaTime;
                    // Gives up after 120 s of frame time without a lap start.
                    if (waited > 120f) { m_dir.WantProbe(false); m_host.Warn("The probe could not start: the camera never came onto a lap."); EndProbe(req, false); yield break; }
                    yield return null;
                }
            }
            else lap = m_dir.ProbeLap;

            // The first boundary is the next whole multiple of the lap at or after clock plus
            // lead, with 0.1 s slack. Example: lap 4, lead 0.5, clock 2.5: ceil(2.9 / 4) * 4 = 4;
            // at clock 3.7: ceil(4.1 / 4) * 4 = 8.
            float boundary = Mathf.Max(0f, Mathf.Ceil((m_dir.ProbeClock + lead - 0.1f) / lap) * lap);

            var frames = new List<float>(2048);
            int lapIndex = 0;
            // 0 = before the switch for lapIndex, 1 = black held after the switch,
            // 2 = fade-in + settle + measure.
            int phase = 0;
            bool fadeStarted = false;
            float switchedAt = 0f;
            float lapStartClock = 0f;
            while (lapIndex < req.Laps)
            {
                if (Stopping) { EndProbe(req, false); yield break; }
                TrackClear();
                float t = m_host.Now;
                float clk = m_dir.ProbeClock;
                float dt = m_host.DeltaTime;
                float ms = dt * 1000f;
                bool morePhases;
                // Phases chain within one frame: a finished lap falls straight into the next lap's
                // phase 0, so a boundary reached on that frame is not missed.
                do
                {
                    morePhases = false;
                    switch (phase)
                    {
                        case 0:
                            // The fade-out completes by the boundary.
                            if (req.Fade && !fadeStarted && clk >= boundary - FadeSwitchOutSeconds)
                            {
                                m_host.FadeTo(1f, FadeSwitchOutSeconds);
                                fadeStarted = true;
                            }
                            if (clk >= boundary)
                            {
                                // A fade not yet black enough waits for another frame.
                                if (!req.Fade || m_host.Fade >= BlackEnough)
                                {
                                    lapStartClock = clk;
                                    frames.Clear();
                                    try { req.AtLapStart?.Invoke(lapIndex); }
                                    catch (Exception e) { m_host.Warn("The settings switch of a probe failed: " + e.GetType().Name + ": " + e.Message); }
                                    // Without a fade, the lap goes straight to measuring.
                                    if (req.Fade) { switchedAt = t; phase = 1; }
                                    else phase = 2;
                                }
                            }
                            break;
                        case 1:
                            if (t - switchedAt >= SwitchHoldSeconds)
                            {
                                m_host.FadeTo(0f, FadeSwitchInSeconds);
                                phase = 2;
                            }
                            break;
                        case 2:
                            // Measuring starts SettleSeconds after the boundary, or after the
                            // actual switch when waiting for black made it late.
                            float measureFrom = Mathf.Max(boundary, lapStartClock) + SettleSeconds;
                            // With a fade, the measured part ends FadeSwitchOutSeconds early,
                            // where the next fade-out begins. Example: boundary 8, lap 4, measured
                            // from 9.5 to 11.5.
                            float lapEnd = boundary + lap - (req.Fade ? FadeSwitchOutSeconds : 0f);
                            float prevClk = clk - dt;
                            // A frame that lands past the lap end is still recorded while
                            // the lap has fewer than MinProbeFrames frames; the lap is then
                            // extended until it has them, or by MaxProbeExtensionSeconds
                            // at most.
                            bool extended = clk > lapEnd + 0.0001f;
                            // A frame counts only when its whole span, from prevClk on, lies after
                            // measureFrom, and only while the view is fully clear.
                            if (prevClk >= measureFrom - 0.0001f && m_host.Fade <= 0.002f)
                            {
                                if (clk <= lapEnd + 0.0001f || (extended && frames.Count < MinProbeFrames))
                                    frames.Add(ms);
                            }
                            if (clk >= lapEnd)
                            {
                                // A lap ends with at least MinProbeFrames frames, or with whatever
                                // it has once MaxProbeExtensionSeconds have passed beyond lapEnd,
                                // possibly none.
                                if (frames.Count >= MinProbeFrames || clk >= lapEnd + MaxProbeExtensionSeconds)
                                {
                                    float[] done = frames.ToArray();
                                    try { req.Measured?.Invoke(lapIndex, done); }
                                    catch (Exception e) { m_host.Warn("The numbers of a probe's lap could not be taken: " + e.GetType().Name + ": " + e.Message); }
                                    lapIndex++;
                                    // The next boundary is at least one lap on, and later when the
                                    // clock overran. Example: boundary 8, lap 4, lead 0.5: clk
                                    // 11.6 gives 12; clk 30 gives max(12, ceil(30.4 / 4) * 4) =
                                    // 32.
                                    boundary = Mathf.Max(boundary + lap, Mathf.Ceil((clk + lead - 0.1f) / lap) * lap);
                                    fadeStarted = false;
                                    phase = 0;
                                    morePhases = lapIndex < req.Laps;
                                }
                            }
                            break;
                    }
                } while (morePhases);
                if (lapIndex >= req.Laps) break;
                yield return null;
            }

            // done(true) comes before the grace, so the caller can queue the next probe from
            // inside it.
            m_probeRunning = false;
            m_activeProbe = null;
            Answer(req, true);

            // A grace for the caller to queue the next probe or issue a GoTo before the
            // director leaves probing.
            float graceStart = m_host.Now;
            // The grace ends early when a request arrives or the director wants to move.
            while (m_probeReq == null && m_host.Now - graceStart < ProbeGraceSeconds)
            {
                if (Stopping) yield break;
                if (m_dir.WantsToMove) break;
                yield return null;
            }
            // The next probe takes over from here.
            if (m_probeReq != null) yield break;

            // Only with nothing queued does the director leave probing.
            m_dir.EndProbe();
        }

        void EndProbe(ProbeRequest req, bool ok)
        {
            m_probeRunning = false;
            m_activeProbe = null;
            if (m_dir != null && m_dir.Probing) m_dir.EndProbe();
            Answer(req, ok);
        }

        // ---- Fade switching ------------------------------------------------------------
        //
        // A settings change behind a fade: the view fades out, the change happens while
        // black, and the scene comes up under the new settings.

        public const float FadeSwitchOutSeconds = 0.5f;
        public const float FadeSwitchInSeconds = 0.5f;
        public const float FadeSwitchHoldSeconds = 0.5f;
        public const float FadeSwitchGapSeconds = 3f;

        // One switch at a time; further requests wait in the queue.
        class SwitchRequest
        {
            public Action AtBlack;
            public Action Done;
            public bool BlackRun;
        }

        SwitchRequest m_switchNow;
        int m_switchPhase;
        float m_switchAt;
        readonly Queue<SwitchRequest> m_switches = new Queue<SwitchRequest>();

        public void FadeSwitch(Action atBlack, Action done)
        {
            var req = new SwitchRequest { AtBlack = atBlack, Done = done };
            // Without a running fly-by there is no fade: the change and then done run at once.
            if (Stopping || m_ended || !m_started || m_dir == null)
            {
                RunBlack(req);
                RunSwitchDone(req);
                return;
            }
            m_switches.Enqueue(req);
        }

        // A switch's change runs exactly once.
        void RunBlack(SwitchRequest r)
        {
            if (r.BlackRun) return;
            r.BlackRun = true;
            try { r.AtBlack?.Invoke(); }
            catch (Exception e) { m_host.Warn("The settings switch behind a fade failed: " + e.GetType().Name + ": " + e.Message); }
        }

        // A switch's callback throwing is announced and does not stop the fade machinery.
        void RunSwitchDone(SwitchRequest r)
        {
            try { r.Done?.Invoke(); }
            catch (Exception e) { m_host.Warn("The callback after a settings switch behind a fade failed: " + e.GetType().Name + ": " + e.Message); }
        }

        // A fly-by that ends mid-switch must still run them: their callers wait on
        // them.
        void CancelSwitches()
        {
            if (m_switchNow != null)
            {
                SwitchRequest now = m_switchNow;
                m_switchNow = null;
                RunBlack(now);
                RunSwitchDone(now);
            }
            while (m_switches.Count > 0)
            {
                SwitchRequest req = m_switches.Dequeue();
                RunBlack(req);
                RunSwitchDone(req);
            }
        }

        // Drives switches around the fly-by's own frame.
        void StepSwitch()
        {
            if (m_switchNow == null)
            {
                if (m_switches.Count == 0) return;
                // Never while a fading probe is queued or running, while another fade is
                // in progress, or before the view has been clear for FadeSwitchGapSeconds.
                if ((m_activeProbe != null && m_activeProbe.Fade)
                    || (m_probeReq != null && m_probeReq.Fade)
                    || m_host.Fade > 0.002f
                    || m_clearSince < 0f
                    || m_host.Now - m_clearSince < FadeSwitchGapSeconds) return;

                // The fade-out starts on the frame the switch is taken; the change waits for
                // BlackEnough.
                m_switchNow = m_switches.Dequeue();
                m_switchPhase = 0;
                m_host.FadeTo(1f, FadeSwitchOutSeconds);
                return;
            }
            switch (m_switchPhase)
            {
                case 0:
                    if (m_host.Fade >= BlackEnough)
                    {
                        RunBlack(m_switchNow);
                        m_switchAt = m_host.Now;
                        m_switchPhase = 1;
                    }
                    break;
                case 1:
                    if (m_host.Now - m_switchAt >= FadeSwitchHoldSeconds)
                    {
                        m_host.FadeTo(0f, FadeSwitchInSeconds);
                        m_switchPhase = 2;
                    }
                    break;
                default:
                    // done runs only once the view is fully clear again. The next switch then
                    // waits a further FadeSwitchGapSeconds.
                    if (m_host.Fade <= 0.002f)
                    {
                        SwitchRequest req = m_switchNow;
                        m_switchNow = null;
                        RunSwitchDone(req);
                    }
                    break;
            }
        }

        // ---- Queries the panel asks ------------------------------------------------------

        public float RoundSeconds
        {
            get
            {
                TourPlan plan = m_route != null ? m_route.Plan : null;
                // Zero for a loop without a track.
                return plan != null && plan.Track != null ? plan.TotalSeconds : 0f;
            }
        }

        // Cancels the GoTo in flight.
        public void CancelGoTo() { m_dir?.CancelGoTo(); }

        // The length of a segment's leg in seconds; -1 for an unknown segment.
        public float SegmentSeconds(string segmentName)
        {
            TuneRoute rt = m_route;
            TuneSegment seg = rt != null ? rt.Find(segmentName) : null;
            // A leg's seconds, the same for both variants of a segment.
            return seg != null ? seg.Leg.Seconds : -1f;
        }

        // The director's estimate of how long flying from here to this segment would take.
        // -1 when the fly-by has not started or the segment is unknown.
        public float TripSeconds(string segmentName)
        {
            if (m_dir == null || !m_started) return -1f;
            TuneSegment seg = m_route.Find(segmentName);
            return seg != null ? m_dir.EstimateTripSeconds(seg) : -1f;
        }
    }
}
