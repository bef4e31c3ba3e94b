/*
 * Reports whether a process id is alive and, where it can be read, which executable it runs. On
 * Linux it reads the state field of /proc/<pid>/stat and the exe link; on Windows it asks Process.
 * A missing /proc entry or an unknown id counts as dead, while other read errors lean toward
 * alive.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace GraphicsOverdrive.Tune
{
    public sealed class TuneProcessInfo
    {
        /// <summary>The process exists and is not a zombie.</summary>
        public bool Alive;
        /// <summary>Null when it could not be read.</summary>
        public string Exe;
    }

    public sealed class TuneWaitResult
    {
        public TuneWaitOutcome Outcome;
        public string Detail = "";
        public double Seconds;
    }

    /// <summary>
    /// Tells whether a process is alive and which executable it runs. Linux reads /proc;
    /// Windows asks <see cref="Process"/>.
    /// </summary>
    public sealed class SystemProcessProbe : ITuneProcessProbe
    {
        /// <summary>
        /// Dispatches on TuneProcess.IsWindows.
        /// </summary>
        public TuneProcessInfo Probe(int pid)
        {
            return TuneProcess.IsWindows ? ProbeWindows(pid) : ProbeLinux(pid);
        }

        static TuneProcessInfo ProbeLinux(int pid)
        {
            // Invariant culture keeps the digits plain ASCII in the path.
            string dir = "/proc/" + pid.ToString(CultureInfo.InvariantCulture);
            string stat;
            // A missing file or directory means the process is gone. Any other read error reports
            // alive only if the /proc directory still exists.
            try { stat = TuneProcess.ReadSmallFile(dir + "/stat"); }
            catch (FileNotFoundException) { return new TuneProcessInfo { Alive = false }; }
            catch (DirectoryNotFoundException) { return new TuneProcessInfo { Alive = false }; }
            catch (Exception) { return new TuneProcessInfo { Alive = Directory.Exists(dir) }; }

            // comm may contain spaces and parentheses, so read past the last ')'.
            int close = stat.LastIndexOf(')');
            // The line reads "pid (comm) S ...", so the state sits two characters past the last
            // ')'. For "12 (a b) S 1", ')' is at index 6 and the state is 'S' at index 8. A line
            // too short for that gives '?', which counts as alive.
            char state = close >= 0 && close + 2 < stat.Length ? stat[close + 2] : '?';
            // Z is a zombie, and X or x is a dead process.
            if (state == 'Z' || state == 'X' || state == 'x')
                return new TuneProcessInfo { Alive = false };
            return new TuneProcessInfo { Alive = true, Exe = TuneProcess.Readlink(dir + "/exe") };
        }

        static TuneProcessInfo ProbeWindows(int pid)
        {
            Process p = null;
            try
            {
                // GetProcessById throws ArgumentException for an id with no process, which is
                // reported as dead. Any other exception reports alive with no executable.
                p = Process.GetProcessById(pid);
                if (p.HasExited) return new TuneProcessInfo { Alive = false };
                string exe = null;
                // Reading MainModule can throw for a process this one may not inspect; the process
                // still counts as alive, with Exe left null.
                try { exe = p.MainModule.FileName; } catch (Exception) { }
                return new TuneProcessInfo { Alive = true, Exe = exe };
            }
            catch (ArgumentException) { return new TuneProcessInfo { Alive = false }; }
            catch (Exception) { return new TuneProcessInfo { Alive = true }; }
            finally { if (p != null) p.Dispose(); }
        }
    }
}
