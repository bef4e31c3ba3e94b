using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// The abstract run script. It owns <em>when</em> things happen; the host owns
    /// <em>how</em>. Every piece of the game it uses is reached through the host.
    /// </summary>
    public abstract class FlyScript
    {
        public const float FadeOutSeconds = 0.5f;
        public const float FadeInSeconds = 0.5f;
        public const float SetFadeSeconds = 0.5f;
        public const float WeatherSettleSeconds = 1f;
        public const float SettingsSettleSeconds = 0.6f;
        public const float PresetSwitchSettleSeconds = 3f;
        public const float AreaTimeoutSeconds = 25f;
        public const float PassAreaTimeoutSeconds = 12f;
        public const float TeleportTimeoutSeconds = 240f;
        public const float StopWaitsForTeleportSeconds = 15f;
        public const float BlockerGiveUpSeconds = 20f;
        public const int MaxAttempts = 3;
        /// <summary>
        /// Fades are waited on until they reach this value, so a fade that stops a hair below 1
        /// still counts as black.
        /// </summary>
        public const float BlackEnough = 0.998f;

        protected FlyScript(IRunHost host) { m_host = host; }

        /// <summary>The host.</summary>
        protected readonly IRunHost m_host;

        protected bool Stopping => m_host.Stopping;

        /// <summary>What the status line shows under the headline.</summary>
        protected virtual string Footer() { return ""; }

        /// <summary>The longest a stop waits for a teleport.</summary>
        protected virtual float StopTeleportWaitSeconds => StopWaitsForTeleportSeconds;

        /// <summary>Fade to black over `seconds` and wait until it is actually dark.</summary>
        protected IEnumerable Blackout(float seconds)
        {
            m_host.FadeTo(1f, seconds);
            // There is no timeout; only a stop ends this wait early.
            while (m_host.Fade < BlackEnough)
            {
                if (Stopping) yield break;
                yield return null;
            }
        }

        /// <summary>Coroutine-friendly pause: returns after `seconds` of run time.</summary>
        protected IEnumerable Wait(float seconds)
        {
            // This sums host frame time, so the pause follows run time. A stop ends it early.
            float t = 0f;
            while (t < seconds)
            {
                if (Stopping) yield break;
                t += m_host.DeltaTime;
                yield return null;
            }
        }

        /// <summary>Called when an emergency cut begins.</summary>
        protected virtual void OnEmergency() { }

        /// <summary>
        /// Emergency cut: the zones ahead did not load. Skip the flight far ahead
        /// behind a fade so the pass keeps going instead of freezing.
        /// </summary>
        protected IEnumerable EmergencyCut(Tune.TourDirector dir)
        {
            OnEmergency();
            // This value is used only in the warning text.
            float wait = 60f;
            float skip = EmergencySkipMeters;
            m_host.Warn(string.Format(
                "The zones ahead did not load for {0:F0} s: the tour skips {1:F0} m ahead behind a fade (emergency cut).",
                wait, skip));
            foreach (var _ in Blackout(EmergencyFadeSeconds)) yield return _;
            // On a stop the skip is not made.
            if (Stopping) yield break;
            dir.SkipAhead(skip);
            // The screen is held black for the fade time after the skip before fading back in.
            foreach (var _ in Wait(EmergencyFadeSeconds)) yield return _;
            m_host.FadeTo(0f, EmergencyFadeSeconds);
        }

        public const float EmergencyFadeSeconds = 0.5f;
        public const float EmergencySkipMeters = 400f;

        /// <summary>
        /// Waits (bounded) for the game to report the area around `position` as
        /// loaded; warns and goes on after `timeout`, and ends early on a stop.
        /// </summary>
        protected IEnumerable WaitAreaReady(Vector3 position, float timeout = 25f)
        {
            // Readiness is checked before the first yield, so an area that is already loaded
            // returns without waiting a frame.
            for (float t0 = m_host.Now; ; )
            {
                if (m_host.AreaReady(position)) break;
                if (Stopping) break;
                if (m_host.Now - t0 > timeout)
                {
                    m_host.Warn(string.Format(
                        "The area at ({0:F0}, {1:F0}) was not fully loaded after {2:F0} s; going on.",
                        position.x, position.z, timeout));
                    break;
                }
                yield return null;
            }
        }
    }
}
