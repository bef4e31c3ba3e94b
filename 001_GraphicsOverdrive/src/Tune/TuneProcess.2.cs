/*
 * Finds out which program and command line this process runs, reads small files whole, and waits
 * for an earlier process to end before a restarted one goes on. The public WaitForExit wires the
 * real process probe, a stopwatch and Thread.Sleep into the second overload, which takes the
 * probe, clock and sleep as parameters and holds all the decisions. Program identity is compared
 * by SameProgram, which ignores a " (deleted)" suffix, ignores case and slash direction on
 * Windows, and treats an unknown program on either side as a match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GraphicsOverdrive.Tune
{
    public static class TuneProcess
    {
        public static bool IsWindows
        {
            // Win32NT covers the NT-based Windows versions; every other platform takes the POSIX
            // paths, such as reading /proc/self/exe.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        public static int OwnPid
        {
            // The Process object is disposed as soon as Id is read, so each read of the property
            // queries the process again.
            get { using (Process proc = Process.GetCurrentProcess()) { return proc.Id; } }
        }

        // the program of this process; null when it cannot be found out
        public static string OwnExe()
        {
            try
            {
                // Any exception here, including MainModule failing, becomes null, which
                // SameProgram then treats as an unknown program that matches anything.
                if (!IsWindows)
                    return Readlink("/proc/self/exe");
                using (Process proc = Process.GetCurrentProcess())
                {
                    return proc.MainModule.FileName;
                }
            }
            catch (Exception) { return null; }
        }

        public static string Readlink(string path)
        {
            byte[] bytes = ReadlinkBytes(path);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        // returns null when the path is missing or cannot be read; a returned
        // link may end in " (deleted)" -- the running binary was replaced.
        public static byte[] ReadlinkBytes(string path)
        {
            try
            {
                byte[] buffer = new byte[4096];
                // readlink returns the number of bytes written without a terminating NUL, or -1 on
                // error, so copying exactly that many bytes gives the path; a 20-byte path returns
                // 20 and a 20-byte array.
                nint length = c_readlink(path, buffer, (UIntPtr)(uint)buffer.Length);
                // Both -1 and 0 give null; a missing libc throws DllNotFoundException, which the
                // catch also turns into null.
                if ((long)length <= 0)
                    return null;
                byte[] result = new byte[(int)length];
                Array.Copy(buffer, result, (int)length);
                return result;
            }
            catch (Exception) { return null; }
        }

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        private static extern nint c_readlink(string path, byte[] buffer, UIntPtr size);

        // On Windows: asks the OS for the real command line of this
        // process (GetCommandLineW); falls back to Environment.CommandLine.
        public static string WindowsCommandLine()
        {
            try
            {
                // The pointer refers to a buffer the process owns, so it is read into a string and
                // not freed.
                nint ptr = c_GetCommandLineW();
                if (ptr != IntPtr.Zero)
                    return Marshal.PtrToStringUni(ptr);
            }
            catch (Exception) { }
            // Reached when the pointer is null or when the call itself throws, for example where
            // kernel32 cannot be loaded.
            return Environment.CommandLine;
        }

        [DllImport("kernel32.dll", EntryPoint = "GetCommandLineW", CharSet = CharSet.Unicode)]
        private static extern nint c_GetCommandLineW();

        // whole file as text
        public static string ReadSmallFile(string path)
        {
            return Encoding.UTF8.GetString(ReadAllBytesToEnd(path));
        }

        public static byte[] ReadAllBytesToEnd(string path)
        {
            // FileShare.ReadWrite lets the file open while another writer holds it; reading until
            // Read returns 0 instead of trusting the length also works for /proc files, which
            // report a length of 0.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (MemoryStream mem = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    mem.Write(buffer, 0, read);
                return mem.ToArray();
            }
        }

        // a path of a program that was replaced while it ran ends in
        // " (deleted)"; the program itself is the running one.
        public static string StripDeleted(string exe)
        {
            const string deleted = " (deleted)";
            if (exe == null || !exe.EndsWith(deleted, StringComparison.Ordinal))
                return exe;
            // "/usr/bin/game (deleted)" becomes "/usr/bin/game"; the comparison is ordinal, so
            // only the exact suffix is removed.
            return exe.Substring(0, exe.Length - deleted.Length);
        }

        // same program? empty on either side means: unknown, do not fail then.
        public static bool SameProgram(string a, string b, bool windows)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return true;
            a = StripDeleted(a);
            b = StripDeleted(b);
            if (windows)
                return string.Equals(a.Replace('/', '\\'), b.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        // wait until the process number no longer names the expected
        // program, or the time is up.
        public static TuneWaitResult WaitForExit(int pid, string expectedExe, TimeSpan max, TimeSpan poll, Action<string> note)
        {
            // The stopwatch starts before the first probe, so Seconds in every result counts from
            // this call.
            Stopwatch watch = Stopwatch.StartNew();
            return WaitForExit(pid, expectedExe, max, poll, new SystemProcessProbe(),
                () => watch.Elapsed, Thread.Sleep, note, IsWindows);
        }

        public static TuneWaitResult WaitForExit(int pid, string expectedExe, TimeSpan max, TimeSpan poll,
            ITuneProcessProbe probe, Func<TimeSpan> elapsed, Action<TimeSpan> sleep, Action<string> note, bool windows)
        {
            // The first probe decides without sleeping: a dead process gives AlreadyGone, and a
            // live one running another program gives AnotherProgram.
            TuneProcessInfo first = probe.Probe(pid);
            if (!first.Alive)
                return new TuneWaitResult { Outcome = TuneWaitOutcome.AlreadyGone, Seconds = elapsed().TotalSeconds,
                    Detail = "process " + pid + " is not running" };
            if (!SameProgram(first.Exe, expectedExe, windows))
                return new TuneWaitResult { Outcome = TuneWaitOutcome.AnotherProgram, Seconds = elapsed().TotalSeconds,
                    Detail = "process " + pid + " runs " + first.Exe + ", not " + expectedExe + " (the number was reused)" };
            if (note != null)
                note("waiting for process " + pid + (first.Exe != null ? " (" + first.Exe + ")" : "") + " to exit, up to " + Math.Round(max.TotalSeconds) + " s");
            while (true)
            {
                // The sleep comes before each probe, and the deadline is checked only after both
                // exit checks, so a process seen gone in the same poll as the deadline reports
                // Gone, not TimedOut.
                sleep(poll);
                TuneProcessInfo now = probe.Probe(pid);
                TimeSpan waited = elapsed();
                if (!now.Alive)
                    return new TuneWaitResult { Outcome = TuneWaitOutcome.Gone, Seconds = waited.TotalSeconds,
                        Detail = "process " + pid + " exited" };
                // A different program under the number during the wait means the expected one
                // exited and the number was reused, so this reports Gone rather than
                // AnotherProgram.
                if (!SameProgram(now.Exe, expectedExe, windows))
                    return new TuneWaitResult { Outcome = TuneWaitOutcome.Gone, Seconds = waited.TotalSeconds,
                        Detail = "process " + pid + " is gone (its number belongs to " + now.Exe + " now)" };
                if (waited >= max)
                    return new TuneWaitResult { Outcome = TuneWaitOutcome.TimedOut, Seconds = waited.TotalSeconds,
                        Detail = "process " + pid + " was still running after " + Math.Round(waited.TotalSeconds) + " s" };
            }
        }
    }
}
