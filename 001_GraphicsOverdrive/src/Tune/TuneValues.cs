/*
 * Exposes the Test and Tune features through ITuneHost, with TuneHost.Current holding the instance
 * the rest of the code reads and RealTuneHost as its default. RealTuneHost owns no state of its
 * own: nearly every member forwards to a static class, TuneSession for the session and its saved
 * changes, TuneStats for measurements, TuneLoop for the repeated scene, AutoTune for automatic
 * tuning and TuneKnobs for the settings list. The few members that compute anything decide which
 * config entries need a restart and turn VRAM and frame-generation readings into plain numbers.
 * Assigning a different ITuneHost to Current replaces all of this behind one interface.
 */
using BepInEx.Configuration;
using System;

namespace GraphicsOverdrive.Tune
{
    public static class TuneHost
    {
        /// <summary>
        /// Settable, so another ITuneHost can replace the static-backed default; callers should
        /// read Current each time rather than keep a copy.
        /// </summary>
        public static ITuneHost Current { get; set; } = new RealTuneHost();
    }

    /// <summary>
    /// Since every value lives in static classes, any number of RealTuneHost instances share the
    /// same session, loop and measurements.
    /// </summary>
    public sealed class RealTuneHost : ITuneHost
    {
        // ---------------------------------------------------------- the session

        public bool IsActive => TuneSession.IsActive;
        public bool LoopRunning => TuneLoop.IsRunning;
        public string DisplayLabel => TuneSession.DisplayLabel;

        /// <summary>
        /// Returns false with reason filled in when the session cannot be started; the decision is
        /// made entirely by TuneSession.
        /// </summary>
        public bool CanEnter(out string reason)
        {
            return TuneSession.CanEnter(out reason);
        }

        public string EnterQuestion()
        {
            return TuneSession.EnterQuestion();
        }

        public bool Enter()
        {
            return TuneSession.Enter();
        }

        /// <summary>
        /// Counts changes that only take effect after the game restarts; RestartToApply is the path
        /// that acts on them.
        /// </summary>
        public int PendingRestartChanges => TuneSession.PendingRestartChanges;

        public System.Collections.Generic.IReadOnlyList<TuneChange> RestartChanges()
        {
            return TuneSession.RestartChanges();
        }

        public bool RestartToApply()
        {
            return TuneSession.RestartToApply();
        }

        public string EntryValue(string section, string key)
        {
            return TuneSession.EntryValue(section, key);
        }

        public System.Collections.Generic.IReadOnlyList<TuneChange> Changes()
        {
            return TuneSession.Changes();
        }

        public void Save(TuneSaveOptions options)
        {
            TuneSession.Save(options);
        }

        public void Abort()
        {
            TuneSession.Abort();
        }

        public bool CappedAsYouPlay
        {
            get => TuneSession.CappedAsYouPlay;
            set => TuneSession.CappedAsYouPlay = value;
        }

        public string Notice => TuneSession.Notice;

        public void DismissNotice()
        {
            TuneSession.DismissNotice();
        }

        public bool InTemporary => TuneSession.InTemporary;

        /// <summary>
        /// An entry needs a restart when it belongs to the "Native" config section or is exactly
        /// the TexturePackFit entry, compared by reference. A null entry is never restart-only, and
        /// a null TexturePackFit matches nothing.
        /// </summary>
        public bool IsRestartOnly(ConfigEntryBase entry)
        {
            return entry != null && (entry.Definition.Section == "Native"
                || (GraphicsConfig.TexturePackFit != null && entry == GraphicsConfig.TexturePackFit));
        }

        // ---------------------------------------------------- the measurements

        public float Fps => TuneStats.Fps;
        public float FrameMs => TuneStats.FrameMs;
        public float Low1Fps => TuneStats.Low1Fps;
        public float Low01Fps => TuneStats.Low01Fps;
        public int CopyFrameTimes(float[] into)
        {
            return TuneStats.CopyFrameTimes(into);
        }
        public float TargetFps => TuneStats.TargetFps;
        public System.Collections.Generic.IReadOnlyList<TuneSegmentRow> Table => TuneStats.Table;

        public float? CostMs(ConfigEntryBase entry)
        {
            return TuneStats.CostMs(entry);
        }

        public void HoldBefore(bool held)
        {
            TuneStats.HoldBefore(held);
        }

        public bool ShowingBefore => TuneStats.ShowingBefore;

        /// <summary>
        /// Passes false to GetProjection and converts the projection's fields to gigabytes for
        /// display.
        /// </summary>
        public void Vram(out float usedGB, out float budgetGB)
        {
            VramTracker.VramProjection p = VramTracker.GetProjection(false);
            // The part only the graphics driver holds, in GB; 0 until a driver reports at all.
            // Budget is the real allowance when a driver reports one, otherwise the total VRAM.
            usedGB = p.DetectedGpuDriverMB > 0f ? p.DetectedGpuDriverGB : 0f;
            // A reported budget of 8192 MB gives 8 GB; with no driver budget the total VRAM in GB
            // is used instead.
            budgetGB = p.DetectedGpuBudgetMB > 0f ? p.DetectedGpuBudgetMB / 1024f : VramTracker.TotalVramGB;
        }

        public float RtGpuMs => GraphicsOverdrive.Native.RtShadows.GpuMsPerFrame;

        /// <summary>
        /// Both outputs are 0 while frame generation is inactive, so callers can test for zero
        /// instead of checking a separate flag.
        /// </summary>
        public void FrameGen(out float realFps, out float generatedFps)
        {
            bool active = GraphicsOverdrive.Native.NativeUpscaler.FrameGenActive;
            realFps = active ? GraphicsOverdrive.Native.NativeUpscaler.FrameGenRealFps : 0f;
            generatedFps = active ? GraphicsOverdrive.Native.NativeUpscaler.FrameGenGeneratedFps : 0f;
        }

        // ------------------------------------------- the repetition and the scene

        public bool Paused { get => TuneLoop.Paused; set => TuneLoop.Paused = value; }
        /// <summary>
        /// Like the other scene members below, a plain get/set onto TuneLoop; any validation of the
        /// values happens there.
        /// </summary>
        public bool StayHere { get => TuneLoop.StayHere; set => TuneLoop.StayHere = value; }
        public void Next()
        {
            TuneLoop.Next();
        }

        public float Speed { get => TuneLoop.Speed; set => TuneLoop.Speed = value; }
        public bool Creatures { get => TuneLoop.Creatures; set => TuneLoop.Creatures = value; }
        public bool Thunder { get => TuneLoop.Thunder; set => TuneLoop.Thunder = value; }
        public string Biome { get => TuneLoop.Biome; set => TuneLoop.Biome = value; }
        public string Weather { get => TuneLoop.Weather; set => TuneLoop.Weather = value; }
        public string TimeOfDay { get => TuneLoop.TimeOfDay; set => TuneLoop.TimeOfDay = value; }
        public string Height { get => TuneLoop.Height; set => TuneLoop.Height = value; }
        public System.Collections.Generic.IReadOnlyList<string> Biomes => TuneLoop.Biomes;
        /// <summary>
        /// Returns TuneLoop's list for the given biome, suited to a weather choice that depends on
        /// the chosen biome.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> WeathersOf(string biome)
        {
            return TuneLoop.WeathersOf(biome);
        }

        public string SceneLabel => TuneLoop.SceneLabel;
        public string BiomeLabel(string biome)
        {
            return TuneLoop.BiomeLabel(biome);
        }
        public string WeatherLabel(string env, string biome)
        {
            return TuneLoop.WeatherLabel(env, biome);
        }

        // ------------------------------------------------------- the automatic one

        public float AutoTargetFps { get => AutoTune.TargetFps; set => AutoTune.TargetFps = value; }
        public AutoTuneHold AutoHold { get => AutoTune.Hold; set => AutoTune.Hold = value; }
        public AutoTuneState AutoState => AutoTune.State;
        public bool AutoRunning => AutoTune.IsRunning;
        public string AutoBlocker => AutoTune.Blocker;
        /// <summary>
        /// Writes straight into AutoTune.Options, so the new cap applies to whatever reads those
        /// options next.
        /// </summary>
        public float AutoCapSeconds { get => AutoTune.Options.CapSeconds; set => AutoTune.Options.CapSeconds = value; }
        public string AutoProgress => AutoTune.Progress;

        public float AutoEstimateSeconds()
        {
            return AutoTune.EstimateSeconds();
        }

        public string AutoEstimateText()
        {
            return AutoTune.EstimateText();
        }

        public bool IsLocked(string section, string key)
        {
            return AutoTune.IsLocked(section, key);
        }
        public void SetLocked(string section, string key, bool locked)
        {
            AutoTune.SetLocked(section, key, locked);
        }

        public void AutoStart()
        {
            AutoTune.Start();
        }

        public void AutoStop()
        {
            AutoTune.Stop();
        }

        /// <summary>
        /// Proposal and ProposalFps hold the result of an automatic run; AutoKeep and AutoDiscard
        /// act on that result.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<AutoTuneRow> Proposal => AutoTune.Proposal;
        public System.Collections.Generic.IReadOnlyList<TuneSegmentRow> ProposalFps => AutoTune.ProposalFps;

        public void AutoKeep()
        {
            AutoTune.Keep();
        }

        public void AutoDiscard()
        {
            AutoTune.Discard();
        }

        /// <summary>
        /// Returns TuneKnobs.All() unchanged.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<TuneKnob> Knobs()
        {
            return TuneKnobs.All();
        }
    }
}
