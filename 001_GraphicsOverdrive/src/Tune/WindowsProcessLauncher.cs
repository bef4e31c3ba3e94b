/*
 * Starts the game on Windows with Process.Start, taking the program, arguments and working
 * directory from the plan and editing the child's environment: the plan's removals, then its
 * additions, then removing two restart-wait variables. TuneLaunchers picks this launcher or the
 * posix_spawn one by platform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// Starts the game with <c>Process.Start</c>. Windows needs none of the workarounds the
    /// POSIX path has.
    /// </summary>
    public sealed class WindowsProcessLauncher : IRelaunchLauncher
    {
        public int LastPid { get; private set; }

        public void Launch(RelaunchPlan plan)
        {
            if (plan == null || !plan.Windows) throw new ArgumentException("not a Windows restart plan");

            // UseShellExecute must be false for the EnvironmentVariables edits to apply. An empty
            // working directory falls back to the current one.
            var psi = new ProcessStartInfo(plan.WindowsExe, plan.WindowsArguments)
            {
                UseShellExecute = false,
                WorkingDirectory = string.IsNullOrEmpty(plan.WorkingDirectory)
                    ? Directory.GetCurrentDirectory()
                    : plan.WorkingDirectory
            };
            // Removals run before additions, so a name in both lists ends up with the added value.
            foreach (string name in plan.WindowsEnvironmentRemovals)
                if (psi.EnvironmentVariables.ContainsKey(name))
                    psi.EnvironmentVariables.Remove(name);
            foreach (KeyValuePair<string, string> pair in plan.WindowsEnvironmentAdditions)
                psi.EnvironmentVariables[pair.Key] = pair.Value;
            // A successor must never inherit the restart wait this process may be in.
            foreach (string name in new[] { "GO_TUNE_WAIT_EXE", "GO_TUNE_WAIT_MAX" })
                if (psi.EnvironmentVariables.ContainsKey(name))
                    psi.EnvironmentVariables.Remove(name);

            // Disposing the Process object only releases this process's handle; the child keeps
            // running.
            using (Process p = Process.Start(psi))
            {
                if (p == null) throw new InvalidOperationException("Process.Start returned nothing for " + plan.WindowsExe);
                LastPid = p.Id;
            }
        }
    }

    public static class TuneLaunchers
    {
        public static IRelaunchLauncher CreateDefault()
        {
            // Only Win32NT selects the Windows launcher; every other platform value gets
            // posix_spawn.
            return Environment.OSVersion.Platform == PlatformID.Win32NT
                ? (IRelaunchLauncher)new WindowsProcessLauncher()
                : new PosixSpawnLauncher();
        }
    }
}
