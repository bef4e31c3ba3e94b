using System;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// The tune's session controls: plain state, with <see cref="Version"/> advancing on every
    /// change.
    /// </summary>
    public sealed class TuneControls
    {
        /// <summary>The slow-motion floor (four times slower).</summary>
        public const float MinSpeed = 0.25f;

        /// <summary>The speed-up ceiling.</summary>
        public const float MaxSpeed = 4f;

        private bool m_paused;
        private bool m_stayHere;
        private bool m_creatures;
        private bool m_thunder;
        private string m_biome;
        private string m_weather;
        private string m_timeOfDay;
        private string m_height;
        /// <summary>
        /// 1 is normal speed, the value Reset and a NaN assignment give.
        /// </summary>
        private float m_speed = 1f;

        /// <summary>The pause/play toggle.</summary>
        public bool Paused
        {
            get => m_paused;
            set { if (m_paused != value) { m_paused = value; Version++; } }
        }

        /// <summary>Hold the player's place.</summary>
        public bool StayHere
        {
            get => m_stayHere;
            set { if (m_stayHere != value) { m_stayHere = value; Version++; } }
        }

        /// <summary>Hold the creatures still.</summary>
        public bool Creatures
        {
            get => m_creatures;
            set { if (m_creatures != value) { m_creatures = value; Version++; } }
        }

        /// <summary>Hold thunder for the session.</summary>
        public bool Thunder
        {
            get => m_thunder;
            set { if (m_thunder != value) { m_thunder = value; Version++; } }
        }

        /// <summary>The simulation speed, clamped to <see cref="MinSpeed"/>..<see cref="MaxSpeed"/>; NaN means 1.</summary>
        public float Speed
        {
            get => m_speed;
            set
            {
                // Examples: 10 becomes 4, 0.1 becomes 0.25, NaN becomes 1, and infinities clamp to
                // the nearest bound.
                float v = float.IsNaN(value) ? 1f : Math.Max(MinSpeed, Math.Min(MaxSpeed, value));
                // The tolerance keeps float noise from counting as a change and advancing Version.
                if (Math.Abs(m_speed - v) > 0.000001f) { m_speed = v; Version++; }
            }
        }

        /// <summary>The pending single-step presses (at most 64).</summary>
        public int NextPresses { get; private set; }

        /// <summary>
        /// Presses past 64 are dropped. Version still advances on every press, so each press is
        /// seen as a change.
        /// </summary>
        public void PressNext() { if (NextPresses < 64) NextPresses++; Version++; }

        /// <summary>Consume the pending advance after applying it.</summary>
        public void ConsumeNext() { if (NextPresses > 0) { NextPresses = 0; Version++; } }

        /// <summary>The biome to force for the session, or null to leave it alone.</summary>
        public string Biome
        {
            get => m_biome;
            // Null and "" both normalise to null, so switching between them does not count as a
            // change.
            set { var v = Norm(value); if (m_biome != v) { m_biome = v; Version++; } }
        }

        /// <summary>The weather to hold for the session, or null to leave it alone.</summary>
        public string Weather
        {
            get => m_weather;
            set { var v = Norm(value); if (m_weather != v) { m_weather = v; Version++; } }
        }

        /// <summary>The time of day to set for the session, or null to leave the clock alone.</summary>
        public string TimeOfDay
        {
            get => m_timeOfDay;
            set { var v = Norm(value); if (m_timeOfDay != v) { m_timeOfDay = v; Version++; } }
        }

        /// <summary>The viewpoint height to use for the session, or null to leave the player where they are.</summary>
        public string Height
        {
            get => m_height;
            set { var v = Norm(value); if (m_height != v) { m_height = v; Version++; } }
        }

        /// <summary>Advances on every change to the controls.</summary>
        public int Version { get; private set; }

        /// <summary>Put every control back to the tune's entry default.</summary>
        public void Reset()
        {
            m_paused = m_stayHere = m_creatures = m_thunder = false;
            m_speed = 1f;
            m_biome = m_weather = m_timeOfDay = m_height = null;
            NextPresses = 0;
            // Writes the fields directly, bypassing the setters' change checks, and advances
            // Version even when every control was already at its default.
            Version++;
        }

        /// <summary>An empty value counts as unset.</summary>
        private static string Norm(string v) => string.IsNullOrEmpty(v) ? null : v;
    }
}
