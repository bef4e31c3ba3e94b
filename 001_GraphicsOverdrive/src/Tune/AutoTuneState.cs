namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// Where an Auto-tune run stands. Idle is the default: a run starts only from it.
    /// </summary>
    public enum AutoTuneState
    {
        Idle = 0,
        FindingSlowest,
        Measuring,
        Searching,
        Confirming,
        Proposal,
        Failed
    }

    /// <summary>
    /// Which number Auto-tune holds at the target: the 1% low or the average FPS.
    /// </summary>
    public enum AutoTuneHold
    {
        Low1,
        Average
    }
}
