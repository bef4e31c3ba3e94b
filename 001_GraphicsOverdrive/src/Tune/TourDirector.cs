using System;
using System.Collections.Generic;
using UnityEngine;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// The camera's part of the fly-by: it places the benchmark's own TourFlight
    /// along the planned track.
    ///
    /// Kinds of motion:
    ///   - The track. The run's loop; the camera follows it at the plan's speed
    ///     and height.
    ///   - The connector. When a loop is entered or left, or a shortcut is taken,
    ///     the course turns onto an arc that joins the target track, and the
    ///     camera carries on along the target from the arc's exit point.
    ///   - Seeking. Moving along the track to a chosen stop.
    ///     Speed is sqrt(arrival^2 + 2aD): it uses exactly the room that is left.
    ///   - The biome loop, and the probe circle flown for measurements.
    /// </summary>
    public sealed class TourDirector
    {
        public enum Mode { Tour, Seek, Connect, Loop, Probe }

        /// <summary>Speed while moving to a chosen stop.</summary>
        public const float SeekSpeed = 46f;
        /// <summary>The lateral acceleration allowed on a curve.</summary>
        public const float SeekBrake = 3.5f;
        public const float SeekPastStart = 2f;
        public const float ArriveMeters = 0.6f;
        /// <summary>The shortest arc along which the camera leaves the track
        /// and the shortest on which it returns to it. Not less than five
        /// seconds of flying at the current speed.</summary>
        public const float ConnectMinAhead = 160f;
        /// <summary>The shortest an arc from the track back to the track may be.</summary>
        public const float ShortcutMinAhead = 120f;
        /// <summary>The distance within which stops draw the camera's aim.</summary>
        public const float ShortcutWindow = 240f;
        /// <summary>The shortcut's top speed when the ground below is high :
        /// the camera slows and meets the track over a real distance.</summary>
        public const float LandSeekSpeed = 32f;
        /// <summary>The smallest radius of an arc along which the course turns onto or off
        /// a track.</summary>
        public const float ConnectMinRadius = 80f;
        public const float ZoneLookMeters = 90f;      // the nearest point ahead that must have its terrain ready
        public const float ZoneSlowFactor = 0.2f;
        public const float ZoneStallSeconds = 60f;
        public const float SettleSeconds = 1.5f;      // clock not moving / weather not moving : the window may count
        public const float WeatherBlendSeconds = 40f;
        public const float FastBlendSeconds = 8f;
        public const float PauseDecel = 10f;
        public const float SpeedFactorRate = 1.5f;    // the speed scale chases its setting at this rate
        public const float MaxAimDegrees = 38f;
        /// <summary>The lower bound of the fog height allowance.</summary>
        public const float OffLineOverheadSeconds = 12f;

        /// <summary>The fog allowance, from the weather shown at the given
        /// time of day.</summary>
        public static float FogHeightCapOf(EnvChoice e, double dayFraction)
        {
            // Without a weather the allowance is 1000, so TargetHeight lowers nothing. Visibility
            // 100 gives 30, held within 12 to 40.
            return e == null ? 1000f : Mathf.Clamp(0.3f * e.VisibilityAt(dayFraction),
                    OffLineOverheadSeconds, WeatherBlendSeconds);
        }

        private float FogHeightCap()
        {
            return FogHeightCapOf(m_plan.FindEnv(m_weatherApplied), m_clock);
        }

        public const float ProbeMaxEntrySpeed = 27f;
        public const float ProbeApproachSpeed = 22f;  // a stop ahead of an armed probe

        private readonly IRunHost m_host;
        private readonly TuneRoute m_route;
        private readonly TourPlan m_plan;
        private readonly TuneControls m_controls;
        private readonly TourFlight m_flight = new TourFlight();
        private readonly int[] m_sectionSegment;

        private Mode m_mode;
        private TourTrack m_track;                 // what the flight currently reads : the camera point or a connector
        private float m_sMain;                     // the place on the main track, whatever the mode
        private float m_prevU;
        private bool m_started;

        // where the camera is going to : a requested segment
        private GoToRequest m_goto;
        private bool m_seekFromGoto;               // that Seek is the request's : finishing it answers the request
        private float m_seekRemaining;

        // seek
        private float m_seekU = -1f;
        private bool m_connectFast;   // a short jump that cuts across the track

        // connector
        private TourTrack m_after;
        private float m_afterU;
        private Mode m_afterMode;

        // probe
        private TourTrack m_probeTrack;
        private float m_probeClock;
        private bool m_probeActive;

        // stalls, dwelling
        private float m_stall, m_settle;
        private int m_stayLocked = -1, m_loopSection = -1;

        // presentation
        private double m_clock;
        private string m_weatherApplied;
        private int m_round;
        private float m_speedFactor = 1f, m_run = 1f, m_zone = 1f;
        private int m_segIndex = -1;

        public event Action SegmentChanged;
        public event Action LoopCompleted;

        /// <summary>While true, the fly-by does not move or settle. Unlike
        /// Paused, it does not stop the camera during a probe.</summary>
        public bool Hold;

        public TourDirector(IRunHost host, TuneRoute route, TuneControls controls)
        {
            m_host = host;
            m_route = route;
            m_plan = route.Plan;
            m_controls = controls;
            m_sectionSegment = new int[m_plan.Sections.Count];
            RefreshSectionSegments();
        }

        private void RefreshSectionSegments()
        {
            // When several segments share a section, the highest index is kept. Sections with no
            // segment keep 0.
            for (int i = 0; i < m_route.All.Count; i++)
                if (m_route.All[i].Section != null)
                    m_sectionSegment[m_route.All[i].Section.Index] = i;
        }

        public TourPlan Plan { get { return m_plan; } }
        public TuneRoute Route { get { return m_route; } }
        public Mode CurrentMode { get { return m_mode; } }
        public float U { get { return m_flight.U; } }

        public float SMain { get { return m_sMain; } }
        public float Speed { get { return m_flight.Speed; } }
        public Vector3 Position { get { return m_flight.Position; } }
        public float Yaw { get { return m_flight.Yaw; } }
        public float Pitch { get { return m_flight.Pitch; } }
        public float Roll { get { return m_flight.Roll; } }
        public float VerticalSpeed { get { return m_flight.VerticalSpeed; } }
        public int Round { get { return m_round; } }
        public double DayFraction { get { return m_clock; } }
        public float LastConnectorRadius { get; private set; } = float.MaxValue;
        public float ZoneFactor { get { return m_zone; } }
        public float StallSeconds { get { return m_stall; } }
        public bool Stalled { get { return m_stall > ZoneStallSeconds; } }
        public bool Counting { get; private set; }
        public int SegmentIndex { get { return m_segIndex; } }
        public TuneSegment Segment { get { return m_segIndex < 0 ? null : m_route.All[m_segIndex]; } }
        public int Connectors { get; private set; }
        public bool Probing { get { return m_probeActive; } }
        public float ProbeClock { get { return m_probeClock; } }
        /// <summary>
        /// This is true while a request is pending, even during a connector.
        /// </summary>
        public bool Seeking { get { return m_mode == Mode.Seek || m_goto != null; } }
        public bool Looping { get { return m_mode == Mode.Loop || (m_mode == Mode.Connect && m_afterMode == Mode.Loop); } }
        public string WeatherNow { get { return m_weatherApplied ?? ""; } }

        // ------------------------------------------------------------- control

        public void Begin(float u, int round = 0)
        {
            m_round = Math.Max(0, round);
            TourTrack t = m_plan.Track;
            u = t.Wrap(u);
            m_track = t;
            m_sMain = u;
            m_prevU = u;
            m_mode = Mode.Tour;
            Vector2 p = t.PositionAt(u);
            float ground = m_host.GroundHeight(p.x, p.y);
            // The start height is at least 8 m above the ground.
            float y = Mathf.Max(m_plan.YPlanAt(u), ground + 8f);
            m_flight.Place(t, u, y, m_plan.SpeedAt(u));
            string w = DesiredWeather();
            // Time and weather are set at once at the start, not blended.
            m_clock = AdjustForWeather(ScheduleTime(u), w);
            m_host.SetDayFraction(m_clock);
            m_host.SetWeatherInstant(w);
            m_weatherApplied = w;
            m_host.TakeCamera(m_flight.Position, m_flight.Yaw);
            m_host.SetPose(m_flight.Position, m_flight.Yaw, m_flight.Pitch, m_flight.Roll);
            m_started = true;
            m_segIndex = -1;
            m_goto = null;
            m_seekU = -1f;
            m_stall = 0f;
            m_settle = 0f;
            m_probeActive = false;
            Counting = false;
            UpdateSegment(first: true);
        }

        public void GoTo(TuneSegment segment, Action<bool> arrived)
        {
            // A pending request is answered false before it is replaced.
            if (m_goto != null)
            {
                Action<bool> done = m_goto.Arrived;
                m_goto = null;
                SafeInvoke(done, false);
            }
            // A null segment cancels everything and answers false.
            if (segment == null) { CancelGoTo(); SafeInvoke(arrived, false); return; }
            m_goto = new GoToRequest { Segment = segment, Arrived = arrived };
        }

        /// <summary>
        /// Drops a pending request, telling its caller it did not arrive, and
        /// ends the seek it started.
        /// </summary>
        public void CancelGoTo()
        {
            if (m_goto != null)
            {
                Action<bool> done = m_goto.Arrived;
                m_goto = null;
                SafeInvoke(done, false);
            }
            if (m_mode == Mode.Seek && m_seekFromGoto)
            {
                m_mode = Mode.Tour; m_seekU = -1f; m_seekFromGoto = false;
                m_sMain = m_flight.U;   // the clock is re-stamped; the camera keeps its place
            }
        }

        /// <summary>
        /// The camera is in the segment and actually moving through it :
        /// not seeking and not on a shortcut.
        /// </summary>
        public bool IsInSegment(TuneSegment segment)
        {
            return segment != null && m_started && m_segIndex >= 0 &&
                   ReferenceEquals(m_route.All[m_segIndex], segment) &&
                   m_mode != Mode.Seek && !(m_mode == Mode.Connect && m_connectFast);
        }

        /// <summary>
        /// A handler must not abort the fly-by's update : a subscriber that
        /// throws is reported, and the tour goes on.
        /// </summary>
        private void SafeInvoke(Action<bool> a, bool v)
        {
            if (a == null) return;
            try { a(v); }
            catch (Exception ex) { m_host.Warn("A callback of the fly-by failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        private void SafeInvoke(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception ex) { m_host.Warn("A callback of the fly-by failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        public int CurrentSectionIndex()
        {
            TourLeg leg = m_plan.LegAt(m_sMain);
            if (leg.IsSection) return leg.SectionIndex;
            // A leg between sections belongs to its FromSection for the first half and to its
            // ToSection after that.
            float half = Mathf.Max(1f, leg.EndU - leg.StartU) * 0.5f;
            return (m_sMain - leg.StartU < half) ? leg.FromSection : leg.ToSection;
        }

        private int SectionOfBiome(string biome)
        {
            if (string.IsNullOrEmpty(biome)) return -1;
            int best = -1;
            float bestAhead = float.MaxValue;
            foreach (TourSection s in m_plan.Sections)
            {
                if (string.Equals(s.Biome.ToString(), biome, StringComparison.OrdinalIgnoreCase))
                {
                    // Picks the section of that biome nearest ahead of the current place.
                    float a = m_plan.Track.Ahead(m_sMain, s.StartU);
                    if (a < bestAhead) { bestAhead = a; best = s.Index; }
                }
            }
            return best;
        }

        // ------------------------------------------------------------- stepping

        public void Step(float dt)
        {
            if (!m_started || dt <= 0f) return;
            // A long frame is cut to 0.25 s so a hitch cannot throw the camera far along the
            // track.
            dt = Mathf.Min(dt, 0.25f);
            float desiredFactor = Mathf.Clamp(m_controls.Speed, 0.25f, 4f);
            // At 1.5 per second, a change from 1 to 4 takes 2 s.
            m_speedFactor = Mathf.MoveTowards(m_speedFactor, desiredFactor, SpeedFactorRate * dt);   // it never jumps
            bool stopped = m_controls.Paused || Hold;
            // on a probe the camera is not the one being stopped
            if (m_probeActive) stopped = false;
            // The run factor ramps over half a second. Counting needs it back at 1, so
            // measurements resume only after a pause has fully ended.
            m_run = Mathf.MoveTowards(m_run, stopped ? 0f : 1f, 2f * dt);   // starting runs back up rather than starting from rest

            // Requests are left waiting during a probe and are taken up on the first step after
            // it.
            if (!m_probeActive)
                Reconcile();
            UpdateZone(dt);

            float target = TargetSpeed(), height = TargetHeight(), aim = Aim();
            // When stopped, the camera brakes at PauseDecel instead of the usual 4.
            m_flight.Step(dt, stopped ? 0f : target, height, aim, stopped ? PauseDecel : 4f);
            AfterMove();
            m_host.SetPose(m_flight.Position, m_flight.Yaw, m_flight.Pitch, m_flight.Roll);

            UpdateSchedule(dt);
            UpdateSegment(first: false);
            UpdateCounting(dt, target, stopped);
            if (m_probeActive) m_probeClock += dt;
        }

        private void Reconcile()
        {
            if (m_mode == Mode.Connect) return;   // the connector has a target already

            // a place the player asked for : a requested segment, the next
            // section or a biome's section
            float wanted = -1f; bool goToDest = false;
            // The target lies SeekPastStart metres past the segment's start, so arrival lands
            // inside it and not on its boundary.
            if (m_goto != null) { wanted = m_goto.Segment.StartU + SeekPastStart; goToDest = true; }
            else if (m_controls.NextPresses > 0)
            {
                int n = m_controls.NextPresses, total = m_plan.Sections.Count;
                // While seeking, presses count from the section being sought, so repeated presses
                // keep stepping further along. The index wraps past the last section.
                int from = m_mode == Mode.Seek && m_seekU >= 0f
                        ? SectionIndexAtU(m_seekU)
                        : (m_plan.LegAt(m_sMain).IsSection ? m_plan.LegAt(m_sMain).SectionIndex : m_plan.LegAt(m_sMain).FromSection);
                wanted = m_plan.Sections[(from + n) % total].StartU + SeekPastStart;
                // In a biome loop the press is kept. LeaveLoop runs first, and once the connector
                // ends in Tour the same press is served from the track.
                if (m_mode != Mode.Loop) m_controls.ConsumeNext();
                // in a biome loop a press is not spent : the loop is left
                // first, and the press is served from the track
            }
            else if (!string.IsNullOrEmpty(m_controls.Biome))
            {
                int wantedSec = SectionOfBiome(m_controls.Biome);
                if (wantedSec >= 0 && (!InSection(wantedSec) || (m_mode != Mode.Loop && m_mode != Mode.Tour)))
                {
                    // A new biome target is set only when no seek is already running, so a running
                    // seek is not replaced.
                    if (m_seekU < 0f) wanted = m_plan.Sections[wantedSec].StartU + SeekPastStart;
                }
            }

            if (wanted >= 0f)
            {
                if (m_mode == Mode.Loop)
                {
                    LeaveLoop();
                    return;
                }
                // Without a pending request, a Tour move is made as a shortcut rather than a seek.
                // The arc meets the track ShortcutMinAhead metres before the section's start.
                if (!goToDest && m_mode == Mode.Tour) { BeginShortcut(wanted - SeekPastStart); return; }
                m_seekU = wanted;
                m_seekFromGoto = goToDest;
                // The distance left is stored so AfterMove can detect a wrap past the stop.
                m_seekRemaining = m_plan.Track.Ahead(m_flight.U, m_seekU);
                if (m_mode == Mode.Tour) m_mode = Mode.Seek;
                return;
            }
            // While seeking, loops are neither entered nor left.
            if (m_mode == Mode.Seek) return;   // it visits the stop and continues

            int wantedLoop = -1;
            if (!string.IsNullOrEmpty(m_controls.Biome))
            {
                int s = SectionOfBiome(m_controls.Biome);
                if (s >= 0 && InSection(s)) wantedLoop = s;
            }
            else if (m_controls.StayHere)
            {
                // Stay-here locks the section current at the first step and keeps it until the
                // setting is cleared.
                if (m_stayLocked < 0) m_stayLocked = CurrentSectionIndex();
                wantedLoop = m_stayLocked;
            }
            else m_stayLocked = -1;

            // This also leaves the loop when no loop is wanted any more (-1).
            if (m_mode == Mode.Loop && wantedLoop != m_loopSection) { LeaveLoop(); return; }
            if (m_mode == Mode.Tour && wantedLoop >= 0) EnterLoop(wantedLoop);
        }

        private bool InSection(int index)
        {
            TourSection s = m_plan.Sections[index];
            return m_plan.Track.Ahead(s.StartU, m_sMain) <= (s.EndU - s.StartU);
        }

        /// <summary> Which section a place on the route belongs to : a leg's own
        /// section, or the section a leg between sections leads to. </summary>
        private int SectionIndexAtU(float u)
        {
            TourLeg leg = m_plan.LegAt(u);
            return leg.IsSection ? leg.SectionIndex : leg.ToSection;
        }

        // -------------------------------------------------------- loop transitions

        private void EnterLoop(int section)
        {
            TourSection s = m_plan.Sections[section];
            // A section without a loop is not entered. Reconcile then tries again on every step
            // while the biome is chosen.
            if (s.Loop == null) return;
            m_loopSection = section;
            float u = s.Loop.NearestU(m_flight.Position.x, m_flight.Position.z, 0f, 0f);
            ConnectTo(s.Loop, u, Mode.Loop);
            // While looping, the place on the main track is pinned to the section's middle, so the
            // clock, weather and segment stay on that section's span.
            m_sMain = (s.StartU + s.EndU) * 0.5f;   // the clock stays on the section's own span
        }

        private void LeaveLoop()
        {
            TourTrack t = m_plan.Track;
            TourSection s = m_loopSection >= 0 ? m_plan.Sections[m_loopSection] : null;
            float hint = s != null ? (s.StartU + s.EndU) * 0.5f : m_sMain;
            // The rejoin point is searched near the section's middle within a 1500 m window, not
            // over the whole track.
            float u = t.NearestU(m_flight.Position.x, m_flight.Position.z, hint, 1500f);
            m_loopSection = -1;
            ConnectTo(t, u, Mode.Tour);
        }

        private void BeginShortcut(float targetU)
        {
            TourTrack t = m_plan.Track;
            ConnectTo(t, t.Wrap(targetU - ShortcutMinAhead), Mode.Tour, fast: true);
        }

        private void ConnectTo(TourTrack target, float uNear, Mode after, bool fast = false)
        {
            // The arc must be at least five seconds long at the current speed. At 40 m/s that is
            // max(160, 200) = 200 m.
            float min = fast ? ShortcutMinAhead : Mathf.Max(ConnectMinAhead, m_flight.Speed * 5f);
            float atSpeed = fast ? Mathf.Min(m_flight.Speed, 24f) : m_flight.Speed;   // a shortcut's turn is sized for a capped speed
            // The arc radius is at least v²/SeekBrake. A shortcut capped at 24 m/s needs 576 / 3.5
            // ≈ 165 m, while at 10 m/s the 80 m floor applies.
            float minRadius = Mathf.Max(ConnectMinRadius, atSpeed * atSpeed / SeekBrake);
            TourTrack c = TourSpline.Connector(new Vector2(m_flight.X, m_flight.Z), m_flight.LineHeading,
                                               target, uNear, min, minRadius, out float exitU, out float radius,
                                               fast ? 360f : 0f);
            m_connectFast = fast;
            Connectors++;
            // This stores the reciprocal of the returned radius, and float.MaxValue when the
            // radius is near zero.
            LastConnectorRadius = radius > 1e-5f ? 1f / radius : float.MaxValue;

            m_after = target;
            m_afterU = exitU;
            m_afterMode = after;
            m_track = c;
            m_flight.Follow(c, 0f, 0f);
            m_mode = Mode.Connect;
        }

        private Mode m_probeSavedMode;

        public void WantProbe(bool on) { m_probeWanted = on; }

        public float ProbeLap { get { return m_probeLap; } }

        public bool WantsToMove { get { return m_goto != null || m_controls.NextPresses > 0 || !string.IsNullOrEmpty(m_controls.Biome) || m_controls.StayHere; } }

        /// <summary>
        /// Flies a circle to the left of the current heading, one lap taking
        /// lapSeconds at the probe's speed. Refused during a connector, during
        /// another probe, or when the camera is too fast.
        /// </summary>
        /// <param name="leadSeconds">Time before the probe clock reaches zero,
        /// on top of the time the speed needs to settle.</param>
        public bool BeginProbe(float lapSeconds, float leadSeconds = 0f)
        {
            if (m_probeActive || m_mode == Mode.Connect) return false;
            if (m_flight.Speed > ProbeMaxEntrySpeed) return false;
            float speed = Mathf.Clamp(m_flight.Speed, 8f, 24f);
            float settle = Mathf.Abs(speed - m_flight.Speed);
            // Settling uses 3 m/s² to speed up and 4 m/s² to slow down, plus 0.3 s. Entering at 27
            // m/s with the speed capped at 24 takes 3/4 + 0.3 = 1.05 s.
            float settleTime = settle > 0.5f ? settle / (speed > m_flight.Speed ? 3f : 4f) + 0.3f : 0f;
            float perim = speed * lapSeconds;
            // The radius comes from one lap at the probe speed. A 30 s lap at 20 m/s is 600 m,
            // giving r ≈ 95.5 m.
            float r = perim / (2f * Mathf.PI);
            float h = m_flight.LineHeading;
            Vector2 fwd = new Vector2(Mathf.Sin(h), Mathf.Cos(h));
            Vector2 left = new Vector2(Mathf.Cos(h), -Mathf.Sin(h));
            Vector2 center = new Vector2(m_flight.X, m_flight.Z) + left * r;   // left relative to the direction of travel
            // The circle has at least 96 points, and never more than 1.5 m apart.
            int n = Mathf.Max(96, Mathf.CeilToInt(perim / 1.5f));
            var pts = new List<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                float a = (i * 2f * Mathf.PI) / n;
                // At a = 0 the point is center − left·r, which is the camera's own position, and
                // the points run forward from there. The probe therefore starts where the camera
                // is and in the direction it is heading.
                pts.Add(center + r * (-left * Mathf.Cos(a) + fwd * Mathf.Sin(a)));
            }
            m_probeTrack = new TourTrack(pts, closed: true, step: 1.5f);
            m_probeSpeed = speed;
            m_probeActive = true;
            m_probeLap = lapSeconds;
            // The probe clock starts negative, so it reaches zero only once the speed has settled
            // and the lead time has passed.
            m_probeClock = -leadSeconds - settleTime;

            m_track = m_probeTrack;
            m_flight.Follow(m_probeTrack, 0f, 0f);
            // The mode before the probe is kept so EndProbe can rejoin a loop or resume a seek.
            m_probeSavedMode = m_mode;
            m_mode = Mode.Probe;
            return true;
        }

        public void EndProbe()
        {
            if (!m_probeActive) return;
            m_probeActive = false;
            // rejoin the loop or the track from the nearest point, by a connector
            TourTrack t = m_plan.Track;
            if (m_probeSavedMode == Mode.Loop && m_loopSection >= 0)
            {
                TourSection s = m_plan.Sections[m_loopSection];
                float u = s.Loop.NearestU(m_flight.X, m_flight.Z, 0f, 0f);
                ConnectTo(s.Loop, u, Mode.Loop);
            }
            else
            {
                float hint = m_sMain;
                float u = t.NearestU(m_flight.X, m_flight.Z, hint, 1500f);
                // A seek resumes after the probe only if it still has a target. Otherwise the
                // camera rejoins the plain tour.
                ConnectTo(t, u, m_probeSavedMode == Mode.Seek && m_seekU >= 0f ? Mode.Seek : Mode.Tour);
            }
        }

        private float m_probeSpeed, m_probeLap;
        private bool m_probeWanted;
        private void AfterMove()
        {
            TourTrack t = m_plan.Track;

            if (m_mode == Mode.Connect && m_flight.EndReached)
            {
                m_track = m_after;
                // Distance flown past the connector's end is carried onto the target track, so the
                // camera does not stop at the join.
                m_flight.Follow(m_after, m_afterU, m_flight.Overshoot);
                m_mode = m_afterMode;
                m_connectFast = false;
                if (m_mode == Mode.Tour || m_mode == Mode.Seek)
                {
                    m_sMain = m_flight.U;
                    m_prevU = m_flight.U;
                    if (m_mode == Mode.Seek) m_seekRemaining = t.Ahead(m_flight.U, m_seekU);
                }
            }

            if (m_mode == Mode.Tour || m_mode == Mode.Seek)
            {
                float u = m_flight.U;
                m_sMain = u;
                // The place on the main track drops by more than half its length only when it
                // wraps past the end, so this counts one completed round. A short backward move
                // along the track does not count.
                if (m_prevU - u > t.Length * 0.5f) { m_round++; SafeInvoke(LoopCompleted); }
                m_prevU = u;
            }

            if (m_mode == Mode.Seek)
            {
                float ahead = t.Ahead(m_flight.U, m_seekU);
                // When the distance left grows by more than half the track length in one step, the
                // stop is taken as passed, since it now lies almost a whole lap ahead. The seek
                // then ends as if it had arrived, rather than flying another lap.
                bool backward = ahead > m_seekRemaining + (t.Length * 0.5f);
                m_seekRemaining = ahead;
                if (ahead < ArriveMeters || backward)
                {
                    m_mode = Mode.Tour;
                    m_seekU = -1f;
                    if (m_seekFromGoto && m_goto != null)
                    {
                        Action<bool> done = m_goto.Arrived;
                        m_goto = null;
                        // notify inside the same step : the callback may check
                        // that the segment really is the target's
                        UpdateSegment(first: false);
                        SafeInvoke(done, true);
                    }
                    m_seekFromGoto = false;
                }
            }
        }

        // ----------------------------------------------------------------- speed

        /// <summary>
        /// The highest speed the track's curvature around a point allows.
        /// </summary>
        private static float TurnCap(TourTrack t, float u)
        {
            float k = 0f;
            // Curvature is sampled 8 m behind, at and 8 m ahead, and the strongest is kept, so a
            // sharp spot between samples still slows the camera.
            for (int i = -1; i <= 1; i++) k = Mathf.Max(k, Mathf.Abs(t.CurvatureAt(u + i * 8f)));
            // Corner speed is sqrt(lateral acceleration / curvature). A 100 m radius (k = 0.01)
            // gives sqrt(350) ≈ 18.7 m/s. Near-straight track returns 200, and the result is held
            // within 6 to 200.
            return k <= 1e-4f ? 200f : Mathf.Clamp(Mathf.Sqrt(SeekBrake / k), 6f, 200f);
        }

        /// <summary>
        /// The highest speed that approaching each point ahead allows, braking
        /// in time.
        /// </summary>
        private static float BrakedCap(Func<float, float> capAt, float u, float lookMeters)
        {
            float best = float.MaxValue;
            for (float a = 0f; a <= lookMeters; a += 20f)
            {
                float cap = capAt(u + a);
                // A stop with cap c lying a metres ahead allows sqrt(c² + 6.4a), which means
                // braking at 3.2 m/s². For example, cap 10 at 100 m ahead allows sqrt(100 + 640) ≈
                // 27.2 m/s. Points are sampled every 20 m.
                best = Mathf.Min(best, Mathf.Sqrt(cap * cap + 6.4f * a));
            }
            return best;
        }

        private float CurveCap(TourTrack t, float u) { return BrakedCap(x => TurnCap(t, x), u, 300f); }

        /// <summary>
        /// Seeking speed : what the distance left allows so the brake ends at the
        /// stop's own speed, and what the route allows ahead.
        /// </summary>
        private float SeekTarget(float u, float remaining, float seekU)
        {
            float arrive = m_plan.SpeedAt(seekU);
            float distance = Mathf.Sqrt(arrive * arrive + 2f * SeekBrake * remaining);
            float ahead = BrakedCap(x => m_plan.CapAt(x), u, 360f);
            // A seek is never slower than the plan's own speed at that place, except where braking
            // for the stop or for a cap ahead requires it.
            return Mathf.Max(Mathf.Min(SeekSpeed, distance, ahead), Mathf.Min(m_plan.SpeedAt(u), distance, ahead));
        }

        /// <summary>
        /// How long the trip to a segment takes at the route's own
        /// speeds. -1 where there is no segment or the tour has not begun.
        /// </summary>
        public float EstimateTripSeconds(TuneSegment segment)
        {
            if (segment == null || !m_started) return -1f;
            // on the track, the trip is simulated from the camera's own place
            bool weaving = m_mode == Mode.Tour || m_mode == Mode.Seek;
            // Only Tour reports zero. A seek already in the segment is still timed to its target.
            if (m_segIndex >= 0 && ReferenceEquals(m_route.All[m_segIndex], segment) && m_mode == Mode.Tour) return 0f;   // already there
            TourTrack t = m_plan.Track;
            float target = segment.StartU + SeekPastStart;
            float u = weaving ? m_flight.U : m_sMain;
            float speed = m_flight.Speed;
            float before = 0f;
            if (!weaving)
            {
                // Off the track : the rest of the connector, or an allowance for
                // the way back, comes first.
                speed = Mathf.Max(speed, 8f);
                before = (m_mode == Mode.Connect)
                       ? Mathf.Max(0f, m_track.Length - m_flight.U) / speed
                       : 12f;
                speed = Mathf.Max(speed, m_plan.SpeedAt(u));
            }
            double seconds = 0;
            float remaining = t.Ahead(u, target);
            int guard = 0;
            // Simulation runs in 0.25 s steps with the same 3 and 4 m/s² rates. The guard stops it
            // after 200000 steps.
            while (remaining > ArriveMeters && guard++ < 200000)
            {
                float want = SeekTarget(u, remaining, target);
                float acc = want > speed ? 3f : 4f;
                speed = Mathf.MoveTowards(speed, want, acc * 0.25f);
                float step = Mathf.Max(speed, 0.5f) * 0.25f;
                u = t.Wrap(u + step);
                remaining -= step;
                seconds += 0.25;
            }
            return (float)seconds + before;
        }

        private float TargetSpeed()
        {
            float s;
            switch (m_mode)
            {
                case Mode.Seek:
                    s = SeekTarget(m_flight.U, Mathf.Max(0f, m_plan.Track.Ahead(m_flight.U, m_seekU)), m_seekU);
                    break;
                case Mode.Loop:
                    s = Mathf.Min((m_loopSection >= 0 ? m_plan.Sections[m_loopSection].MeanSpeed : 16f)
                                  * m_speedFactor, CurveCap(m_track, m_flight.U));
                    break;
                case Mode.Connect:
                    if (m_connectFast)
                    {
                        // a shortcut spends what is left of its run the way a seek
                        // does, so the exit meets the track's own speed
                        float cruise = m_plan.SpeedAt(m_afterU);
                        float remaining = Mathf.Max(0f, m_track.Length - m_flight.U);
                        float withBrake = Mathf.Sqrt(cruise * cruise + 2f * SeekBrake * remaining);
                        // over high ground the shortcut is flown slower
                        float top = m_host.GroundHeight(m_flight.X, m_flight.Z) > 31f ? LandSeekSpeed : SeekSpeed;
                        s = Mathf.Min(top * m_speedFactor, withBrake, CurveCap(m_track, m_flight.U));
                        // The shortcut's speed is floored at the track speed at its exit, unless
                        // braking for the exit needs less.
                        s = Mathf.Max(s, Mathf.Min(m_plan.SpeedAt(m_afterU), withBrake));
                    }
                    else s = Mathf.Min(m_plan.SpeedAt(m_sMain) * m_speedFactor, CurveCap(m_track, m_flight.U));
                    break;
                case Mode.Probe:
                    // The zone factor and the probe-wanted cap do not apply to the probe's own
                    // speed.
                    return m_probeSpeed;   // the probe's own speed, set at BeginProbe
                default:
                    s = Mathf.Min(m_plan.SpeedAt(m_flight.U) * m_speedFactor, BrakedCap(x => m_plan.CapAt(x), m_flight.U, 360f));
                    break;
            }
            s *= m_zone;
            // while a probe is wanted, the camera is kept slow until it begins
            if (m_probeWanted && m_mode != Mode.Probe) s = Mathf.Min(s, ProbeApproachSpeed);
            return s;
        }

        private float TargetHeight()
        {
            float x = m_flight.X, z = m_flight.Z;
            float ground = m_host.GroundHeight(x, z);
            // what the terrain ahead will top out at, so the camera climbs
            // before getting there rather than chasing it late
            float gHz = Mathf.Max(WeatherBlendSeconds, m_flight.Speed * 3f);
            ground = Mathf.Max(ground, m_host.GroundHeight(x + Mathf.Sin(m_flight.LineHeading) * gHz * 0.5f,
                                                        z + Mathf.Cos(m_flight.LineHeading) * gHz * 0.5f));
            ground = Mathf.Max(ground, m_host.GroundHeight(x + Mathf.Sin(m_flight.LineHeading) * gHz,
                                                        z + Mathf.Cos(m_flight.LineHeading) * gHz));
            string pos = m_controls.Height;
            float target;
            if (m_mode == Mode.Tour || m_mode == Mode.Seek)
                target = Mathf.Max(m_plan.YPlanAt(m_flight.U), ground + 8f);
            else if (m_mode == Mode.Connect && m_connectFast)
            {
                float rise = ground;
                for (int i = 1; i <= 6; i++)
                {
                    // The connector is sampled six times ahead at steps of 0.7·max(v, 12). At 20
                    // m/s that gives 14 m to 84 m.
                    Vector2 p = m_track.PositionAt(m_flight.U + Mathf.Max(m_flight.Speed, OffLineOverheadSeconds) * (i * 0.7f));
                    rise = Mathf.Max(rise, m_host.GroundHeight(p.x, p.y));
                }
                target = rise + Mathf.Max(20f, m_plan.ClearAt(m_sMain));
            }
            else
                target = ground + Mathf.Max(8f, m_plan.ClearAt(m_sMain));

            float floor = Mathf.Max(8f, m_plan.FloorAt(m_flight.U));
            target = Mathf.Max(target, ground + floor);

            // the clearance above the ground is reduced by the fog allowance
            float want = (m_mode == Mode.Tour || m_mode == Mode.Seek) ? m_plan.ClearAt(m_flight.U) : Mathf.Max(20f, m_plan.ClearAt(m_sMain));
            // The clearance above the fog allowance is taken off the height. With clearance 60 and
            // allowance 30, the camera flies 30 m lower, but never below ground plus floor.
            float cap = Mathf.Max(0f, want - FogHeightCap());
            if (cap > 0f)
            {
                target = Mathf.Max(ground + floor, target - cap);
                if (m_mode == Mode.Tour || m_mode == Mode.Seek) target = Mathf.Max(target, m_plan.YFloorAt(m_flight.U));
            }

            // Ground height is floor metres up when the floor exceeds 8, and otherwise 4 m up.
            if (string.Equals(pos, "ground", StringComparison.OrdinalIgnoreCase)) return ground + Mathf.Max(4f, floor > 8f ? floor : 4f);
            if (string.Equals(pos, "high", StringComparison.OrdinalIgnoreCase)) return target + 70f;
            return target;
        }

        /// <summary>
        /// The strongest turn of the view towards a stop of the current
        /// section within reach, in radians.
        /// </summary>
        private float Aim()
        {
            if (m_mode != Mode.Tour && m_mode != Mode.Loop) return 0f;
            TourSection section = m_plan.Sections[m_mode == Mode.Loop && m_loopSection >= 0 ? m_loopSection : CurrentSectionIndex()];
            float aim = 0f;
            foreach (TourStop st in section.Stops)
            {
                if (st.Kind == TourStopKind.Camera || st.Kind == TourStopKind.Sea) continue;
                float dx = st.X - m_flight.X, dz = st.Z - m_flight.Z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > ShortcutWindow || d < 8f) continue;
                float bearing = Mathf.Atan2(dx, dz);
                float off = Mathf.DeltaAngle(m_flight.LineHeading * Mathf.Rad2Deg, bearing * Mathf.Rad2Deg);
                // Aim strength is 0 at 240 m and full at 140 m or closer. Stops under 8 m away are
                // ignored.
                float strength = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ShortcutWindow - d) / 100f));
                float a = Mathf.Clamp(off, -MaxAimDegrees, MaxAimDegrees) * strength;
                if (Mathf.Abs(a) > Mathf.Abs(aim)) aim = a;
            }
            return aim * Mathf.Deg2Rad;
        }

        // ------------------------------------------------------ zone availability

        private void UpdateZone(float dt)
        {
            // The look distance is 80 + 0.8v, held within 90 to 130. It is 90 at rest, 104 at 30
            // m/s and 130 from 62.5 m/s.
            float look = Mathf.Clamp(ConnectMinRadius + 0.8f * m_flight.Speed, ZoneLookMeters, 130f);
            Vector2 far = m_track.PositionAt(m_flight.U + look);
            Vector2 mid = m_track.PositionAt(m_flight.U + look * 0.5f);
            bool ready = m_host.ZoneLoaded(far.x, far.y) && m_host.ZoneLoaded(mid.x, mid.y);
            float wanted = ready ? 1f : ZoneSlowFactor;
            // Slowing from 1 to 0.2 takes 0.8 s, and recovering takes 1.6 s.
            m_zone = Mathf.MoveTowards(m_zone, wanted, (ready ? 0.5f : 1f) * dt);
            // Stall time counts only when fully slowed and not paused. After ZoneStallSeconds the
            // camera reports Stalled.
            if (!ready && m_zone <= ZoneSlowFactor + 0.01f && !m_controls.Paused && !Hold) m_stall += dt;
            else if (ready) m_stall = 0f;
        }

        public void SkipAhead(float meters)
        {
            m_stall = 0f;
            TourTrack t = m_track;
            // Closed tracks wrap, and open ones stop at their end.
            float to = t.Closed ? t.Wrap(m_flight.U + meters) : Mathf.Min(t.Length, m_flight.U + meters);
            m_flight.Place(t, to, m_flight.Height, m_flight.Speed);
            if (m_mode == Mode.Tour || m_mode == Mode.Seek) { m_sMain = m_flight.U; m_prevU = m_flight.U; }
            // After a skip the speed starts from the slow factor and ramps up as the terrain
            // loads.
            m_zone = ZoneSlowFactor;
            m_settle = 0f;          // the leap itself must not count
        }

        // --------------------------------------------------------- presentation

        private double ScheduleTime(float u)
        {
            // look ahead on the track : the time must already have changed when
            // the stop is reached, not later
            float ahead = m_mode == Mode.Tour || m_mode == Mode.Seek
                        ? Mathf.Clamp(Mathf.Max(m_flight.Speed, PauseDecel) * 18f, 150f, 900f) : 0f;
            TourLeg leg = m_plan.LegAt(u + ahead);
            double t = leg.TimeFraction;
            if (m_mode == Mode.Loop && m_loopSection >= 0)
            {
                float sunAngle = m_plan.Sections[m_loopSection].SunAngle;
                float elevation = TourSun.Elevation(t, sunAngle);
                // In a loop, a sun elevation just above the horizon (-3° to 25°) is moved to 0.36
                // or 0.64.
                if (elevation > -3f && elevation <= 25f)
                    t = t < 0.5 ? 0.36f : 0.64f;
            }
            return t;
        }

        private double AdjustForWeather(double baseTime, string env)
        {
            EnvChoice e = m_plan.FindEnv(env);
            if (e == null || !e.Gloomy) return baseTime;
            float elevationAtEvening = TourSun.Elevation(baseTime, e.SunAngle);
            // Gloomy weather with the sun above -3° is shown at 0.5.
            bool wouldDusken = elevationAtEvening > -3f;
            if (!wouldDusken) return baseTime;
            return 0.5;
        }

        /// <summary>
        /// A named time of day, or -1 where the setting names none.
        /// -1 gives the schedule the choice, so 0 stays reachable.
        /// </summary>
        public static double TimeFractionOf(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "morning": return 0.3f;
                case "day": return 0.5;
                case "dusk": return 0.69f;
                case "night": return 0.95f;
                default: return -1;
            }
        }

        private string DesiredWeather()
        {
            // A chosen weather is used unless it is a thunderstorm and the run forbids thunder.
            if (!string.IsNullOrEmpty(m_controls.Weather) && (m_route.ThunderAllowed || !IsLightning(m_controls.Weather)))
                return m_controls.Weather;
            int seg = m_segIndex >= 0 ? m_segIndex : m_route.IndexAt(m_sMain);
            if (m_mode == Mode.Tour || m_mode == Mode.Seek) seg = m_route.IndexAt(m_flight.U);
            return m_route.All[seg].Weather;
        }

        private void UpdateSchedule(float dt)
        {
            double target;
            double named = TimeFractionOf(m_controls.TimeOfDay);
            if (named >= 0) target = named;
            else
            {
                bool playheadOnTrack = m_mode == Mode.Tour || m_mode == Mode.Seek;
                double baseTime = ScheduleTime(playheadOnTrack ? m_flight.U : m_sMain);
                target = AdjustForWeather(baseTime, DesiredWeather());
            }
            m_clock = TourClock.Approach(m_clock, target, dt);
            m_host.SetDayFraction(m_clock);

            string wanted = DesiredWeather();
            if (wanted != m_weatherApplied)
            {
                // a run can forbid thunder : leaving a lightning weather is
                // then a correction, made with a faster blend
                bool fleeing = m_weatherApplied != null && IsLightning(m_weatherApplied) && !m_route.ThunderAllowed;
                m_weatherApplied = wanted;
                m_host.BlendWeather(wanted, fleeing ? FastBlendSeconds : WeatherBlendSeconds);
            }
        }

        /// <summary> Whether an environment is a thunderstorm, looked up among
        /// the route's own sections. </summary>
        private bool IsLightning(string env)
        {
            foreach (TourSection s in m_plan.Sections)
                foreach (EnvChoice e in s.Weathers)
                    if (e.Lightning && string.Equals(e.Name, env, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private void UpdateSegment(bool first)
        {
            int index;
            switch (m_mode)
            {
                case Mode.Tour:
                case Mode.Seek:
                    index = m_route.IndexAt(m_flight.U);
                    break;
                case Mode.Loop:
                    // the segment where the biome actually starts, not its middle
                    index = m_loopSection >= 0 ? m_sectionSegment[m_loopSection] : m_segIndex;
                    break;
                case Mode.Connect:
                    // A shortcut reports the segment at its exit point.
                    index = m_connectFast ? m_route.IndexAt(m_afterU) : (m_segIndex >= 0 ? m_segIndex : m_route.IndexAt(m_sMain));
                    break;
                default:
                    // mid-probe : the probe belongs to the segment it started in
                    index = m_segIndex >= 0 ? m_segIndex : m_route.IndexAt(m_sMain);
                    break;
            }
            if (index != m_segIndex)
            {
                m_segIndex = index;
                // The first call sets the index without raising SegmentChanged.
                if (!first) SafeInvoke(SegmentChanged);
            }
        }

        // ---------------------------------------------------------- counting

        private void UpdateCounting(float dt, float targetSpeed, bool holding)
        {
            string pos = m_controls.Height ?? "";
            // Any manual weather, time or height setting keeps measurements from counting.
            bool moving = !string.IsNullOrEmpty(m_controls.Weather) || !string.IsNullOrEmpty(m_controls.TimeOfDay)
                       || string.Equals(pos, "ground", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(pos, "high", StringComparison.OrdinalIgnoreCase);
            bool settled = (m_mode == Mode.Tour || m_mode == Mode.Loop) && !holding && !m_probeActive && !m_probeWanted && !moving
                        && Mathf.Abs(m_controls.Speed - 1f) < 0.001f && Mathf.Abs(m_speedFactor - 1f) < 0.001f
                        && m_zone >= 0.999f
                        && Mathf.Abs(m_flight.Speed - targetSpeed) <= 0.1f * Mathf.Max(1f, targetSpeed) + 0.5f
                        && m_run >= 0.999f && m_host.Fade <= 0.001f;
            m_settle = settled ? m_settle + dt : 0f;
            // Counting starts only after SettleSeconds of continuously settled steps.
            Counting = settled && m_settle >= SettleSeconds;
        }

        /// <summary>
        /// Restarts the settle time before counting may begin again.
        /// </summary>
        public void RestartSettle() { m_settle = 0f; }

        private sealed class GoToRequest
        {
            public TuneSegment Segment;
            public Action<bool> Arrived;
        }
    }
}
