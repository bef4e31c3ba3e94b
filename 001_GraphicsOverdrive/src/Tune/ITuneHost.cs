/*
 * Declares everything the tuning screen reads or drives, so the screen works only through
 * whichever host TuneHost.Current holds. The members fall into four groups, marked below: the
 * session and its restarts, the live measurements, the repeating fly-by and its scene, and
 * Auto-tune.
 */
using BepInEx.Configuration;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// What the tuning screen asks of its host: the session, the measurements, the fly-by and its
    /// scene, and Auto-tune. <see cref="RealTuneHost"/> forwards every member to the live classes;
    /// <see cref="TuneHost.Current"/> holds the one in use.
    /// </summary>
    public interface ITuneHost
    {
        // ---------------------------------------------------------- the session

        bool IsActive { get; }
        bool LoopRunning { get; }
        string DisplayLabel { get; }
        bool CanEnter(out string reason);
        string EnterQuestion();
        /// <summary>
        /// True when the game is on its way to restart; TuneMenu.ConfirmedEnter returns it once the
        /// player has confirmed EnterQuestion.
        /// </summary>
        bool Enter();
        /// <summary>
        /// Counts values changed since this process started that only a restart brings in; TuneMenu
        /// words a count of exactly 1 in the singular.
        /// </summary>
        int PendingRestartChanges { get; }
        /// <summary>
        /// TuneMenu.RestartLines skips null entries and keeps only those whose NeedsRestart is set.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<TuneChange> RestartChanges();
        /// <summary>
        /// TuneMenu calls this only while IsActive. On true it stops there; on false it still
        /// returns without a plain restart, because the session is active.
        /// </summary>
        bool RestartToApply();
        string EntryValue(string section, string key);
        System.Collections.Generic.IReadOnlyList<TuneChange> Changes();
        void Save(TuneSaveOptions options);
        void Abort();
        bool CappedAsYouPlay { get; set; }
        /// <summary>
        /// TuneMenu shows this ahead of its own plain-restart notice, and its DismissNotice clears
        /// both.
        /// </summary>
        string Notice { get; }
        void DismissNotice();
        bool InTemporary { get; }
        bool IsRestartOnly(ConfigEntryBase entry);

        // ---------------------------------------------------- the measurements

        float Fps { get; }
        float FrameMs { get; }
        float Low1Fps { get; }
        float Low01Fps { get; }
        int CopyFrameTimes(float[] into);
        float TargetFps { get; }
        System.Collections.Generic.IReadOnlyList<TuneSegmentRow> Table { get; }
        float? CostMs(ConfigEntryBase entry);
        void HoldBefore(bool held);
        bool ShowingBefore { get; }
        void Vram(out float usedGB, out float budgetGB);
        float RtGpuMs { get; }
        void FrameGen(out float realFps, out float generatedFps);

        // ------------------------------------------- the repetition and the scene

        bool Paused { get; set; }
        bool StayHere { get; set; }
        void Next();
        float Speed { get; set; }
        bool Creatures { get; set; }
        bool Thunder { get; set; }
        string Biome { get; set; }
        string Weather { get; set; }
        string TimeOfDay { get; set; }
        string Height { get; set; }
        System.Collections.Generic.IReadOnlyList<string> Biomes { get; }
        System.Collections.Generic.IReadOnlyList<string> WeathersOf(string biome);
        string SceneLabel { get; }
        string BiomeLabel(string biome);
        string WeatherLabel(string env, string biome);

        // ------------------------------------------------------- the automatic one

        float AutoTargetFps { get; set; }
        AutoTuneHold AutoHold { get; set; }
        AutoTuneState AutoState { get; }
        bool AutoRunning { get; }
        string AutoBlocker { get; }
        float AutoCapSeconds { get; set; }
        string AutoProgress { get; }
        float AutoEstimateSeconds();
        string AutoEstimateText();
        bool IsLocked(string section, string key);
        void SetLocked(string section, string key, bool locked);
        void AutoStart();
        void AutoStop();
        System.Collections.Generic.IReadOnlyList<AutoTuneRow> Proposal { get; }
        System.Collections.Generic.IReadOnlyList<TuneSegmentRow> ProposalFps { get; }
        void AutoKeep();
        void AutoDiscard();
        /// <summary>
        /// TuneMenu.ChangeName matches a change to a knob by the entry's section and key. It uses
        /// the knob's Label when it is not empty, and falls back to the key if this call throws.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<TuneKnob> Knobs();
    }
}
