namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// Where the session's file lives. Read gives null and an empty error when there is no file;
    /// the error is never null. Write may throw. Delete never throws: it is called unguarded.
    /// </summary>
    public interface ITuneSessionStore
    {
        string FilePath { get; }
        TuneSessionFile Read(out string error);
        void Write(TuneSessionFile file);
        void Delete();
    }
}
