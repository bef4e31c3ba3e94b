namespace GraphicsOverdrive.Benchmark
{
    /// <summary>The game's own settings window, as the closer sees it.</summary>
    public interface ISettingsWindow
    {
        bool Open { get; }
        bool SaveStarted { get; }
        void BlockNavigation(bool block);
        void Ok();
    }
}
