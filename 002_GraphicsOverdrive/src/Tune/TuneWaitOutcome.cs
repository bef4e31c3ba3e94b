namespace GraphicsOverdrive.Tune;

/// <summary>How the restart wait for the old game process ended; any other value counts as a time-out.</summary>
public enum TuneWaitOutcome
{
    AlreadyGone,
    AnotherProgram,
    Gone,
    TimedOut,
}

/// <summary>Reads one external process; SystemProcessProbe reads the real one, a test hands in its own.</summary>
public interface ITuneProcessProbe
{
    TuneProcessInfo Probe(int pid);
}
