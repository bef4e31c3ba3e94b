using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// One environment's weather as chosen by the game: its score and whether it
    /// lists a lightning thunder effect.
    /// </summary>
    public sealed class EnvChoice
    {
        public float ClearScore;
        public bool Lightning;
        // The environment's fog, darkness, wetness and sun angle.
        public bool AlwaysDark;
        public bool Wet;
        public string Name = "";
        /// <summary>
        /// These defaults remain when no setup was found and WithFacts is never called.
        /// </summary>
        public float FogDay = 0.003f, FogMorning = 0.01f, FogEvening = 0.01f, FogNight = 0.01f;
        public float SunAngle = 45f;

        public EnvChoice(string name, float clearScore, bool lightning = false)
        {
            Name = name; ClearScore = clearScore; Lightning = lightning;
        }

        public EnvChoice WithFacts(float fogDay, float fogMorning, float fogEvening,
            float fogNight, bool alwaysDark, bool wet, float sunAngle)
        {
            FogDay = fogDay; FogMorning = fogMorning; FogEvening = fogEvening; FogNight = fogNight;
            AlwaysDark = alwaysDark; Wet = wet; SunAngle = sunAngle;
            // Returns this so it can be chained onto the constructor.
            return this;
        }

        /// <summary>The fog the game itself uses for a moment of the day.</summary>
        public float FogAt(double dayFraction)
        {
            double n, d, m, e;
            TourClock.Weights(dayFraction, out n, out d, out m, out e);
            // A TourClock-weighted blend of the four fog densities.
            return (float)(n * FogNight + d * FogDay + m * FogMorning + e * FogEvening);
        }

        /// <summary>How far a camera sees through it.</summary>
        public float VisibilityAt(double dayFraction)
        {
            // The 1e-4 floor avoids division by zero: fog 0.01 gives 173, and zero fog gives
            // 17300.
            return 1.73f / Mathf.Max(1e-4f, FogAt(dayFraction));
        }

        /// <summary>Dark or wet.</summary>
        public bool Gloomy { get { return AlwaysDark || Wet; } }
    }
}
