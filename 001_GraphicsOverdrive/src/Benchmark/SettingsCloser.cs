/*
 * An iterator that asks an open settings window to confirm, then yields null on each step while
 * the window stays open. If the window is still open once the timeout has passed, it reports the
 * failure through a callback and stops.
 */
using System;
using System.Collections;

namespace GraphicsOverdrive.Benchmark
{
    public static class SettingsCloser
    {
        public static IEnumerable Close(ISettingsWindow window, Func<float> now,
            float timeoutSeconds, Action<string> fail)
        {
            if (window == null || !window.Open) yield break;

            window.BlockNavigation(true);
            // Ok is pressed only when no save has already started, so a save already in progress
            // is not triggered a second time.
            if (!window.SaveStarted) window.Ok();

            float t0 = now();
            while (window.Open)
            {
                if (now() - t0 > timeoutSeconds)
                {
                    // Navigation is unblocked here only on timeout, before the failure is
                    // reported.
                    window.BlockNavigation(false);
                    fail("The Settings window did not close, so the benchmark was not started.");
                    yield break;
                }
                yield return null;
            }
        }
    }
}
