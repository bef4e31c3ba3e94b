namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// Starts the game again from a <see cref="RelaunchPlan"/>. Launch throws when the new process
    /// cannot be started (GameRestart turns that into its notice); LastPid is the process number of
    /// the last one started.
    /// </summary>
    public interface IRelaunchLauncher
    {
        int LastPid { get; }
        void Launch(RelaunchPlan plan);
    }
}
