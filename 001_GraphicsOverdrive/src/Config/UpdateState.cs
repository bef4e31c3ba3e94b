using System;
using System.Collections.Generic;

namespace GraphicsOverdrive.Config
{
    /// <summary>Everything the mod remembers between launches. POCO for the JSON helper.</summary>
    [Serializable]
    public class UpdateState
    {
        /// <summary>True once the upgrade notice was acknowledged.</summary>
        public bool NoticeDismissed;

        /// <summary>Plugin version the files on disk belong to.</summary>
        public string Version = "";

        /// <summary>Named preset the config was stamped with ("" = custom file, no preset identity).</summary>
        public string PresetBase = "";

        /// <summary>Preset content version the stamp was taken with.</summary>
        public string PresetVersion = "";

        /// <summary>The applied preset values.</summary>
        public string PresetSnapshotJson = "";

        /// <summary>Per setting verdicts of the last migration.</summary>
        public List<MigrationChange> LastReport = new List<MigrationChange>();
        /// <summary>
        /// Field names here are the JSON keys and match case-sensitively on load. Renaming a field
        /// orphans its stored value, so the field keeps its initializer.
        /// </summary>
        public string ReportVersion = "";

        /// <summary>Backup produced by the last content migration.</summary>
        public string BackupFile = "";

        /// <summary>Headline of the update notice.</summary>
        public string NoticeTitle = "";
    }

    /// <summary>One migrated setting.</summary>
    [Serializable]
    public class MigrationChange
    {
        /// <summary>
        /// Each LastReport entry is rebuilt through the parameterless constructor, so a key missing
        /// from an entry keeps its "" default. Entries that are not JSON objects are dropped from
        /// the list.
        /// </summary>
        public string Section = "";
        public string Key = "";
        public string OldValue = "";
        public string NewValue = "";
        /// <summary>Why the value changed, shown to the user.</summary>
        public string Reason = "";
    }
}
