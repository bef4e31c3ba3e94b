/*
 * Gives each test its own empty folder under the temp path, with helpers that turn slash-separated
 * relative paths into paths inside it, and deletes the folder when disposed.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GraphicsOverdrive.Tests
{
    /// <summary>A fresh game folder under the temp folder, run through the example's host.</summary>
    public sealed class GameFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "go-test-" + Guid.NewGuid().ToString("N"));

        public string File(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

        public string Read(string relative) => System.IO.File.ReadAllText(File(relative));

        public void Write(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File(relative)));
            System.IO.File.WriteAllText(File(relative), text);
        }

        public void Dispose()
        {
            // A folder that was never created throws DirectoryNotFoundException, an IOException,
            // so that case is ignored too.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
