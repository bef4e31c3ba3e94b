using System.Collections.Generic;
using GraphicsOverdrive.Benchmark;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// The tune's run export, written through the benchmark harness's own
    /// <see cref="RunRecorder"/> with a <c>tune</c> kind.
    /// </summary>
    internal static class TuneCsv
    {
        private static RunRecorder s_recorder;

        /// <summary>
        /// Open the export if none is open. When <paramref name="reuseFolder"/> is given, the
        /// recorder writes into that folder.
        /// </summary>
        public static void Begin(string label, string reuseFolder)
        {
            // While an export is open, a second Begin keeps it, and the new label and folder are
            // ignored.
            if (s_recorder != null) return;
            s_recorder = new RunRecorder("tune", label);
            if (!string.IsNullOrEmpty(reuseFolder)) s_recorder.UseFolder(reuseFolder);
        }

        /// <summary>Forget the open export.</summary>
        public static void Reset() => s_recorder = null;

        /// <summary>
        /// Write the notes and rows, replacing what the open export held, and return its folder.
        /// </summary>
        public static string Write(IReadOnlyList<TuneCsvRow> rows, string label, string reuseFolder,
            IReadOnlyList<string> notes)
        {
            Begin(label, reuseFolder);
            // Clearing rows and notes first makes a repeated Write replace the previous content
            // rather than add to it.
            s_recorder.Clear();
            s_recorder.ClearNotes();
            // Notes go in before the rows.
            foreach (string n in notes) s_recorder.AddNote(n);
            foreach (TuneCsvRow r in rows)
                s_recorder.AddResult(r.Info, r.Result, r.FramesSeconds, r.Fingerprint, "");
            s_recorder.Finish();
            // The recorder stays open after Finish until Reset, so later Writes go to the same
            // folder.
            return s_recorder.Folder;
        }
    }
}
