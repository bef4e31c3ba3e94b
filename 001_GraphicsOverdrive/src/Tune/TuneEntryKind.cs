namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// How a setting takes part in the session's measurements: live (it changes what is on screen
    /// at once), ignored, or only after a restart.
    /// </summary>
    public enum TuneEntryKind
    {
        Live,
        Ignored,
        RestartOnly
    }
}
