using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// A point flying a route in the air. It holds a position on a track, a speed that may only grow as
    /// fast as its acceleration allows, a height that glides rather than snaps, and a heading. The view's
    /// heading is never taken straight from the direction of travel, so it turns smoothly rather than the
    /// instant the line changes.
    /// </summary>
    public sealed class TourFlight
    {
        public const float MaxAccel = 3f;
        public const float MaxDecel = 4f;
        public const float HeightSmoothSeconds = 0.9f;
        public const float MaxVertical = 12f;

        /// <summary>Leaning into a corner, degrees.</summary>
        public const float BaseTiltDegrees = 6f;

        /// <summary>The fastest the view's heading may swing, how fast the nose may tip and how fast the
        /// view may bank, in degrees per second.</summary>
        public const float MaxYawAimRate = 12f;
        public const float MaxPitchRate = 6f;
        public const float MaxRollRate = 5f;

        public const float GravityBank = 9.81f;

        /// <summary>How quickly the gap between the line and the track's heading is closed.</summary>
        public const float HeadingFixSeconds = 0.3f;

        public TourTrack Track { get; private set; }
        /// <summary>
        /// Held as a double; only U rounds it to float.
        /// </summary>
        private double m_u;
        private float m_headFix;
        public float U => (float)m_u;
        public float Speed { get; private set; }
        public float Height { get; private set; }
        private float m_vy;

        public float VerticalSpeed => m_vy;

        /// <summary>Where the view is pointing, in radians, measured the way Unity's yaw is.</summary>
        public float Yaw { get; private set; }

        /// <summary>Nose up or down, radians.</summary>
        public float Pitch { get; private set; }

        /// <summary>Banking into the corners, radians.</summary>
        public float Roll { get; private set; }

        private float m_aim;
        private float m_pitchBase;
        private float m_roll;

        /// <summary>The heading the line actually runs, which may differ from <see cref="Yaw"/>.</summary>
        public float LineHeading { get; private set; }

        /// <summary>Set the frame this section was passed its last point, so the next one may start.</summary>
        public bool EndReached { get; private set; }

        /// <summary>How far past the section's end this frame's travel went.</summary>
        public float Overshoot { get; private set; }

        public Vector3 Position => new Vector3(X, Height, Z);
        public float X { get; private set; }
        public float Z { get; private set; }

        /// <summary>Sets a flight going on a track at a speed, held level at a height.</summary>
        public void Place(TourTrack track, float u, float height, float speed)
        {
            Track = track;
            m_u = track.WrapD(u);
            Height = height;
            Speed = speed;
            m_vy = 0;
            m_headFix = 0;
            m_aim = 0;
            m_roll = 0;
            EndReached = false;
            Overshoot = 0;
            var p = track.PositionAtD(m_u);
            X = p.x; Z = p.y;
            LineHeading = track.HeadingAtD(m_u);
            Yaw = LineHeading;
            // 0.10471976 rad is 6°, the pitch Step aims at in level flight.
            Pitch = 0.10471976f;
            m_pitchBase = Pitch;
            Roll = 0;
        }

        /// <summary>Swaps the track the flight runs on, keeping the position on it.</summary>
        public void Follow(TourTrack track, float u, float advance = 0)
        {
            Track = track;
            // What was overshot is carried into the new track.
            m_u = track.WrapD((double)u + Mathf.Max(0, advance));
            EndReached = false;
            Overshoot = 0;
            // With no advance, X and Z keep their place from the old track.
            if (advance > 0)
            {
                var p = track.PositionAtD(m_u);
                X = p.x; Z = p.y;
            }

            // The view turns by the angle between the old line and the new one at this point, so priming
            // the new line does not read as a swing taken at once.
            float turn = track.HeadingAtD(m_u) - LineHeading;
            while (turn > Mathf.PI) turn -= Mathf.PI * 2f;
            while (turn < -Mathf.PI) turn += Mathf.PI * 2f;
            // Negating the turn makes trackHeading plus m_headFix equal the old LineHeading, so
            // the next Step's turn starts near 0. For example, an old line at 0.2 rad and a new
            // track at 0.5 rad give -0.3, about -0.11 after 0.3 s.
            m_headFix = -turn;
            Yaw = LineHeading + m_aim;
        }

        public void ForceSpeed(float speed) { Speed = Mathf.Max(0, speed); }

        public void Step(float dt, float targetSpeed, float targetHeight, float aim, float maxDecel = MaxDecel)
        {
            if (Track == null || dt <= 0) return;

            // Speeding up is capped by MaxAccel and slowing down by the caller's maxDecel; a
            // negative target is read as 0.
            float wanted = targetSpeed > Speed ? MaxAccel : maxDecel;
            Speed = Mathf.MoveTowards(Speed, Mathf.Max(0, targetSpeed), wanted * dt);

            double adv = m_u + (double)Speed * dt;
            Overshoot = 0;
            // On an open track, travel stops at Length and the excess goes to Overshoot.
            // EndReached then stays set until Place or Follow.
            if (!Track.Closed && adv >= Track.Length)
            {
                Overshoot = (float)(adv - Track.Length);
                adv = Track.Length;
                EndReached = true;
            }
            m_u = Track.Closed ? Track.WrapD(adv) : adv;
            var pos = Track.PositionAtD(m_u);
            X = pos.x; Z = pos.y;

            float trackHeading = Track.HeadingAtD(m_u);

            // The gap left when the line changed fades away, and the line turns by what remains of the
            // difference to the track's heading.
            m_headFix *= Mathf.Exp(-dt / HeadingFixSeconds);
            float turn = trackHeading + m_headFix - LineHeading;
            while (turn > Mathf.PI) turn -= Mathf.PI * 2f;
            while (turn < -Mathf.PI) turn += Mathf.PI * 2f;
            // The turn actually made, in radians per second, used by the banking below.
            float turnRate = turn / dt;
            LineHeading += turn;

            // Height glides, and the vertical speed it glides at is read back for the nose.
            float prevH = Height;
            Height = Mathf.SmoothDamp(Height, targetHeight, ref m_vy, HeightSmoothSeconds, MaxVertical, dt);
            // The change actually made this frame, not SmoothDamp's own velocity.
            float vy = (Height - prevH) / dt;

            // 12° per second in radians, the same rate as MaxYawAimRate.
            float maxYaw = 0.20943952f * dt;
            m_aim = Mathf.MoveTowards(m_aim, aim, maxYaw);
            Yaw = LineHeading + m_aim;
            // Below 1 m/s the climb angle is ignored. For example, speed 20 and vy -4 give about
            // 0.197 rad.
            float drop = Speed > 1f ? Mathf.Atan2(-vy, Speed) : 0;

            // The nose tips a little above level at cruise and follows the climb or dip it flies.
            float targetPitch = Mathf.Clamp(0.10471976f + drop * 0.3f, -0.10471976f, 0.2443461f);
            // Eases toward the target with a 1.2 s time constant, then moves at most 6° per
            // second. The target is held between -6° and 14°.
            float kp = 1f - Mathf.Exp(-dt / 1.2f);
            float want = Mathf.Lerp(m_pitchBase, targetPitch, kp);
            float maxPitch = 0.10471976f * dt;
            m_pitchBase = Mathf.MoveTowards(m_pitchBase, want, maxPitch);
            Pitch = m_pitchBase;

            // The banking takes the turn the line is actually making.
            const float gravity = 9.81f;
            // v·ω/g, the tangent of a level turn's bank angle. For example, 16 m/s at 0.2 rad/s
            // gives 0.326, about 18°, halved to 9°, then clamped to 8°.
            float bank = Speed * turnRate / gravity;
            // 0.13962634 rad is 8°.
            float wantRoll = Mathf.Clamp(Mathf.Atan(bank) * 0.5f, -0.13962634f, 0.13962634f);
            // A 1 s time constant, then at most 5° per second.
            float kr = 1f - Mathf.Exp(-dt / 1f);
            float wantMeasured = Mathf.Lerp(m_roll, wantRoll, kr);
            float maxRoll = 0.08726646f * dt;
            m_roll = Mathf.MoveTowards(m_roll, wantMeasured, maxRoll);
            Roll = -m_roll;
        }
    }
}
