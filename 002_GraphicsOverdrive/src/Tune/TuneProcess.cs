using System.Runtime.InteropServices;

namespace GraphicsOverdrive.Tune;

/// <summary>External process identity on Linux and Windows, and the restart wait.</summary>
public sealed class TuneProcessInfo
{
    /// <summary>
    /// Every shown probe leaves Exe null when Alive is false.
    /// </summary>
    public bool Alive;
    /// <summary>The program file of the process, or null when it cannot be read (access, unsupported OS). Not comparable across an absent (null) and a present value: an unreadable image means "unknown", never "wrong program".</summary>
    public string Exe;
}

public sealed class TuneWaitResult
{
    public TuneWaitOutcome Outcome;
    /// <summary>
    /// Seconds is the elapsed time at the probe that decided the outcome.
    /// </summary>
    public double Seconds;
    public string Detail = "";
}

/// <summary>
/// Reads one external process. The platform is never a parameter at the call site: Process.GetProcessById().MainModule is used
/// on Windows, /proc/&lt;pid&gt;/exe on Linux. WaitForExit below takes the probe as a parameter instead, so its Linux and Windows paths can be
/// tested against a fake on the other operating system.
/// </summary>
public sealed class SystemProcessProbe : ITuneProcessProbe
{
    public TuneProcessInfo Probe(int pid)
        => TuneProcess.IsWindows ? ProbeWindows(pid) : ProbeLinux(pid);

    // /proc/<pid>/stat is "pid (comm-with-any-bytes) state ..."; the comm may itself hold ')', so the state is the field after the LAST ')'. Z = a zombie (gone for our purpose), X/x = dead.
    private static TuneProcessInfo ProbeLinux(int pid)
    {
        var directory = "/proc/" + pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string stat;
        // The read continues until Read returns 0 rather than trusting a length, because procfs
        // files report size 0.
        try { stat = TuneProcess.ReadSmallFile(directory + "/stat"); }
        catch (System.IO.FileNotFoundException) { return new TuneProcessInfo { Alive = false }; }
        catch (System.IO.DirectoryNotFoundException) { return new TuneProcessInfo { Alive = false }; }
        catch (System.Exception) { return new TuneProcessInfo { Alive = System.IO.Directory.Exists(directory) }; }
        int close = stat.LastIndexOf(')');
        // One space follows the last ')'. For "42 (a) b) S 1", the state is 'S'. Unreadable text
        // gives '?', which counts as alive.
        char state = close >= 0 && close + 2 < stat.Length ? stat[close + 2] : '?';
        if (state == 'Z' || state == 'X' || state == 'x') return new TuneProcessInfo { Alive = false };
        // Readlink returns null for a process it may not inspect. SameProgram treats that as
        // unknown, not as a different program.
        return new TuneProcessInfo { Alive = true, Exe = TuneProcess.Readlink(directory + "/exe") };
    }

    private static TuneProcessInfo ProbeWindows(int pid)
    {
        System.Diagnostics.Process process = null;
        try
        {
            process = System.Diagnostics.Process.GetProcessById(pid);
            // If HasExited throws, for example on access denied, the outer catch counts the
            // process as running.
            if (process.HasExited) return new TuneProcessInfo { Alive = false };
            string exe = null;
            try { exe = process.MainModule.FileName; } // the access-denied case: alive, but we cannot see Exe -- a denied module read stays "unknown program", never "we lost our game"
            catch (System.Exception) { /* access denied, or an architecture mismatch: the process is real, its program is unknown */ }
            return new TuneProcessInfo { Alive = true, Exe = exe };
        }
        catch (System.ArgumentException) { return new TuneProcessInfo { Alive = false }; }
        catch (System.Exception) { return new TuneProcessInfo { Alive = true }; } // cannot tell: counted as still running
        finally { process?.Dispose(); }
    }
}

/// <summary>Native process and C-string functions the core does not carry.</summary>
public static class TuneProcess
{
    /// <summary>
    /// The return type is ssize_t (-1 on error) and the size is size_t, hence nint and nuint.
    /// </summary>
    [DllImport("libc", EntryPoint = "readlink", SetLastError = true)] private static extern nint c_readlink(string path, byte[] buffer, nuint size);
    [DllImport("kernel32.dll", EntryPoint = "GetCommandLineW", CharSet = CharSet.Unicode)] private static extern nint c_GetCommandLineW();

    public static bool IsWindows => System.Environment.OSVersion.Platform == System.PlatformID.Win32NT;

    /// <summary>
    /// The Process object holds a handle, so it is disposed after reading Id.
    /// </summary>
    public static int OwnPid { get { using var p = System.Diagnostics.Process.GetCurrentProcess(); return p.Id; } }

    public static string OwnExe()
    {
        try
        {
            if (!IsWindows) return Readlink("/proc/self/exe");
            using var p = System.Diagnostics.Process.GetCurrentProcess();
            return p.MainModule.FileName;
        }
        catch (System.Exception) { return null; }
    }

    /// <summary>readlink(2) via libc: the target path as bytes converted to text, or null on any failure. String buffers would NUL-truncate a path; a byte buffer cannot truncate.</summary>
    public static string Readlink(string path)
    {
        var bytes = ReadlinkBytes(path);
        return bytes is null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>The same libc readlink into a 4096-byte buffer: the returned bytes, or null on any failure.</summary>
    public static byte[] ReadlinkBytes(string path)
    {
        try
        {
            var buffer = new byte[4096];
            // readlink does not NUL-terminate, and count is the number of bytes stored. Zero or -1
            // both give null.
            long count = (long)c_readlink(path, buffer, (nuint)(uint)buffer.Length);
            if (count <= 0) return null;
            var trimmed = new byte[count];
            System.Array.Copy(buffer, trimmed, (int)count);
            return trimmed;
        }
        catch (System.Exception) { return null; }
    }

    public static string WindowsCommandLine()
    {
        try
        {
            // The pointer belongs to the process and is not freed. Off Windows, the missing
            // kernel32 throws, and the .NET command line is used instead.
            nint ptr = c_GetCommandLineW();
            if (ptr != System.IntPtr.Zero) return Marshal.PtrToStringUni(ptr);
        }
        catch (System.Exception) { /* fall through */ }
        return System.Environment.CommandLine;
    }

    public static string ReadSmallFile(string path) => System.Text.Encoding.UTF8.GetString(ReadAllBytesToEnd(path));

    /// <summary>Read-to-the-end with a shared open; throws whatever the file system throws (missing, unreadable).</summary>
    public static byte[] ReadAllBytesToEnd(string path)
    {
        // FileShare.ReadWrite lets the read go ahead while another process holds the file open for
        // writing.
        using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, 4096, useAsync: false);
        using var memory = new System.IO.MemoryStream();
        var buffer = new byte[4096];
        int n;
        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) memory.Write(buffer, 0, n);
        return memory.ToArray();
    }

    /// <summary>"/path/game (deleted)" -> "/path/game": the kernel appends this when the running file was replaced underneath it -- never a reason to call one program another.</summary>
    public static string StripDeleted(string exe)
    {
        // Only one trailing " (deleted)" is removed.
        if (exe == null || !exe.EndsWith(" (deleted)", System.StringComparison.Ordinal)) return exe;
        return exe.Substring(0, exe.Length - " (deleted)".Length);
    }

    /// <summary>Whether two program paths name one program, on this OS. False only on a known difference; null/"" on either side means "unknown" and is counted as the same.</summary>
    public static bool SameProgram(string a, string b, bool windows)
    {
        // An unknown program counts as the same, so a denied or failed read never ends a wait
        // early.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return true;
        a = StripDeleted(a);
        b = StripDeleted(b);
        // On Windows, "C:/g/Game.exe" equals "c:\g\game.exe". On Linux the comparison is
        // byte-exact.
        if (windows) return string.Equals(a.Replace('/', '\\'), b.Replace('/', '\\'), System.StringComparison.OrdinalIgnoreCase);
        return string.Equals(a, b, System.StringComparison.Ordinal);
    }

    /// <summary>The real thing: Stopwatch + Thread.Sleep + the real probe, and an optional progress note.</summary>
    public static TuneWaitResult WaitForExit(int pid, string expectedExe, System.TimeSpan max, System.TimeSpan poll, System.Action<string> note)
    {
        // The stopwatch starts before the first probe, so Seconds counts from this call.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        return WaitForExit(pid, expectedExe, max, poll, new SystemProcessProbe(),
            elapsed: () => watch.Elapsed,
            sleep: d => System.Threading.Thread.Sleep(d),
            note: note,
            windows: IsWindows);
    }

    /// <summary>
    /// Watches one external game process: one immediate probe, then a probe every <paramref name="poll"/> until <paramref name="max"/> has passed.
    /// <list type="bullet">
    /// <item>not running at the first probe: "AlreadyGone"; running another program at the first probe: "AnotherProgram" (the number was reused)</item>
    /// <item>exited later, or its number now runs another program: "Gone"</item>
    /// <item>still there after the cap: "TimedOut"</item>
    /// </list>
    /// </summary>
    public static TuneWaitResult WaitForExit(int pid, string expectedExe, System.TimeSpan max, System.TimeSpan poll,
        ITuneProcessProbe probe, System.Func<System.TimeSpan> elapsed,
        System.Action<System.TimeSpan> sleep, System.Action<string> note, bool windows)
    {
        var first = probe.Probe(pid);
        if (!first.Alive)
            return new TuneWaitResult { Outcome = TuneWaitOutcome.AlreadyGone, Seconds = elapsed().TotalSeconds,
                Detail = "process " + pid + " is not running" };
        // A different program at the very first probe means the id was reused before the wait
        // began.
        if (!SameProgram(first.Exe, expectedExe, windows))
            return new TuneWaitResult { Outcome = TuneWaitOutcome.AnotherProgram, Seconds = elapsed().TotalSeconds,
                Detail = "process " + pid + " runs " + first.Exe + ", not " + expectedExe + " (the number was reused)" };
        note?.Invoke("waiting for process " + pid + (first.Exe is not null ? " (" + first.Exe + ")" : "") + " to exit, up to " + System.Math.Round(max.TotalSeconds) + " s");
        System.TimeSpan now;
        // The loop always sleeps and probes at least once, even when max is zero. Elapsed is read
        // after the probe, so an exit seen on the last probe counts as Gone.
        do
        {
            sleep(poll);
            var probed = probe.Probe(pid);
            now = elapsed();
            if (!probed.Alive)
                return new TuneWaitResult { Outcome = TuneWaitOutcome.Gone, Seconds = now.TotalSeconds, Detail = "process " + pid + " exited" };
            // A program change after a good first probe means the game left and its id was reused,
            // so the result is Gone, not AnotherProgram.
            if (!SameProgram(probed.Exe, expectedExe, windows))
                return new TuneWaitResult { Outcome = TuneWaitOutcome.Gone, Seconds = now.TotalSeconds, Detail = "process " + pid + " is gone (its number belongs to " + probed.Exe + " now)" };
        } while (now < max);
        // Seconds can exceed max by up to one poll plus one probe.
        return new TuneWaitResult { Outcome = TuneWaitOutcome.TimedOut, Seconds = now.TotalSeconds,
            Detail = "process " + pid + " was still running after " + System.Math.Round(now.TotalSeconds) + " s" };
    }
}
