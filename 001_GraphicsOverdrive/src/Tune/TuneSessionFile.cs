using System;
using System.Collections.Generic;

namespace GraphicsOverdrive.Tune
{
    // Everything the session remembers between launches, kept in one small file.
    [Serializable]
    public sealed class TuneSessionFile
    {
        /// <summary>
        /// The store reads back only version 1; any other number makes it set the file aside as
        /// damaged.
        /// </summary>
        public int Version = 1;

        // pending: settings changed, nothing spawned yet. restarting: spawned, the new process still deciding. running: the new process owned and played it. ended: the session is over; a notice stays until a start consumes it.
        public string State = "pending";
        /// <summary>
        /// Where a failed spawn returns to; ToRestarting only ever writes pending or running here.
        /// </summary>
        public string StateBeforeRestart = "pending";

        /// <summary>
        /// Set while restarting and cleared by every other transition; a new process compares it
        /// with the token it was handed.
        /// </summary>
        public string Token = "";
        public int OwnerPid;
        public string OwnerExe = "";
        /// <summary>
        /// Round-trip ISO 8601 UTC text, as TuneFlow.Iso writes it.
        /// </summary>
        public string CreatedUtc = "";
        public string UpdatedUtc = "";
        public string ModVersion = "";

        public bool CappedAsYouPlay;
        public bool HasEntryDisplay;
        public int EntryWidth;
        public int EntryHeight;
        public int EntryRefreshNum;
        public int EntryRefreshDen;
        public int EntryMode = -1;
        public int EntryPrefWidth = -1;
        public int EntryPrefHeight = -1;
        public int EntryPrefMode = -1;
        public int EntryPrefUseNative = -1;
        public bool DisplayRestoreDue;
        public bool HasTargetDisplay;
        public int TargetWidth;
        public int TargetHeight;
        public int TargetMode = -1;
        public int TargetRefreshNum;
        public int TargetRefreshDen;
        public string TargetLabel = "";
        public int EntryFpsLimit = -2;
        public int EntryVsync = -1;

        // The graphics rows the session opened with.
        public List<string> Entry = new List<string>();

        // The graphics rows changed since the session opened.
        public List<string> Changed = new List<string>();

        // Key and value rows other parts of the session stashed.
        public List<string> Stash = new List<string>();

        // What a message in the game box is telling the player, empty when nothing is.
        public string Notice = "";
    }
}
