namespace GraphicsOverdrive.Tune
{
    // One difference between what the session opened with and what would be saved.
    public sealed class TuneChange
    {
        /// <summary>
        /// Fields start as empty strings, so an unset one is never null.
        /// </summary>
        public string Section = "";
        public string Key = "";
        public string Before = "";
        public string Now = "";
        public bool NeedsRestart;
    }
}
