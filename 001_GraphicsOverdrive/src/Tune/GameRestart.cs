/*
 * Builds a plan for starting the game process again and, once armed, launches that plan when Unity
 * reports the application quitting. Prepare returns the PrepareOverride plan when one is set;
 * otherwise it assembles the plan from the running process: its executable, command line and
 * working directory, plus recorded original environment variables on Windows, or bytes read from
 * /proc/self elsewhere. Arm stores the plan, three callbacks and a deadline, and hooks
 * Application.quitting once. Tick, called repeatedly, cancels the arm after the deadline.
 * OnQuitting runs beforeSpawn, launches and counts the launch, reporting failures through
 * spawnFailed. QuitGame then triggers the quit.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    public static class GameRestart
    {
        /// <summary>
        /// When null, OnQuitting launches through TuneLaunchers.CreateDefault(), and Prepare on
        /// non-Windows systems first requires PosixSpawnLauncher.IsAvailable.
        /// </summary>
        public static IRelaunchLauncher Launcher;

        /// <summary>
        /// When set, Prepare returns its plan directly and skips every file and platform check.
        /// </summary>
        public static Func<string, RelaunchPlan> PrepareOverride;
        /// <summary>
        /// When set, QuitGame returns its result instead of quitting the game itself.
        /// </summary>
        public static Func<bool> QuitAction;

        private static RelaunchPlan s_plan;
        private static Action s_beforeSpawn;
        private static Action<Exception> s_spawnFailed;
        private static Action s_lapsed;
        /// <summary>
        /// Deadline in UTC; both Tick and OnQuitting compare it against DateTime.UtcNow.
        /// </summary>
        private static DateTime s_armedUntilUtc;
        /// <summary>
        /// Keeps repeated Arm calls from adding OnQuitting to Application.quitting more than once;
        /// OnQuitting clears it when it unsubscribes.
        /// </summary>
        private static bool s_subscribed;

        public static bool IsArmed { get; private set; }
        /// <summary>
        /// Incremented only after Launch returns without throwing.
        /// </summary>
        public static int SpawnCount { get; private set; }

        public static RelaunchPlan LastPlan { get { return s_plan; } }

        /// <summary>
        /// Throws InvalidOperationException when the executable or /proc data is missing or the
        /// default launcher cannot run, so callers must be ready to catch before they call Arm.
        /// </summary>
        public static RelaunchPlan Prepare(string token)
        {
            if (PrepareOverride != null)
            {
                s_plan = PrepareOverride(token);
                return s_plan;
            }

            int ourPid = TuneProcess.OwnPid;

            RelaunchPlan plan;
            if (TuneProcess.IsWindows)
            {
                plan = TuneRelaunch.BuildWindows(
                    TuneProcess.OwnExe(),
                    TuneProcess.WindowsCommandLine(),
                    ourPid,
                    token,
                    System.IO.Directory.GetCurrentDirectory(),
                    ReadPatcherOriginals());
                if (!System.IO.File.Exists(plan.WindowsExe))
                    throw new InvalidOperationException("the game's program file " + plan.WindowsExe + " is not there");
            }
            else
            {
                // The existence of /proc/self/cmdline serves as the test for a procfs that can
                // describe this process.
                if (!System.IO.File.Exists("/proc/self/cmdline"))
                    throw new InvalidOperationException("this system has no /proc/self, so the game cannot start itself again here");

                byte[] binary = TuneProcess.ReadlinkBytes("/proc/self/exe");
                if (binary == null)
                    throw new InvalidOperationException("the program of the game cannot be read from /proc/self/exe");

                byte[] cmdline = TuneProcess.ReadAllBytesToEnd("/proc/self/cmdline");
                byte[] environ = TuneProcess.ReadAllBytesToEnd("/proc/self/environ");

                plan = TuneRelaunch.BuildPosix(
                    binary, cmdline, environ, ourPid, token,
                    System.IO.Directory.GetCurrentDirectory());

                // The plan keeps the executable path as raw bytes; it is decoded as UTF-8 only for
                // this existence check.
                string exe = System.Text.Encoding.UTF8.GetString(plan.PosixExe);
                if (!System.IO.File.Exists(exe))
                    throw new InvalidOperationException("the game's program file " + exe + " is not there");

                // Without a replacement launcher the default spawn is used, so its own
                // requirements must be met here.
                string whyNot;
                if (Launcher == null && !PosixSpawnLauncher.IsAvailable(out whyNot))
                    throw new InvalidOperationException(whyNot);
            }

            s_plan = plan;
            return plan;
        }

        // The original environment variables the launcher recorded when it set the Vulkan
        // hook's variables. Absent when there is nothing to restore, never an invalid value.
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> ReadPatcherOriginals()
        {
            try
            {
                string path = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.CachePath, "GraphicsOverdrive"), "vulkan"), "original-env.txt");
                if (!System.IO.File.Exists(path))
                    return null;

                string reason;
                // The parser is given this process's id and returns null with a reason when the
                // file cannot be used; that reason is logged at info level and BuildWindows
                // receives null.
                var originals = TuneProtocol.ParseOriginalEnv(System.IO.File.ReadAllText(path), TuneProcess.OwnPid, out reason);
                if (originals == null)
                    Plugin.LogInfo("[Tune] original-env.txt is not used: " + reason + ".");
                return originals;
            }
            catch (Exception e)
            {
                // Any read or parse exception is logged and turned into null, so Prepare still
                // builds a plan.
                Plugin.LogWarning("[Tune] Could not read original-env.txt: " + e.Message);
                return null;
            }
        }

        // ----------  the kept-version handoff  ----------

        public static void Arm(RelaunchPlan plan, Action beforeSpawn, Action<Exception> spawnFailed, Action lapsed, TimeSpan window)
        {
            // A later Arm replaces the earlier plan, callbacks and deadline. With a 30 s window, a
            // quit within 30 s of this call launches and a later quit only invokes lapsed.
            s_plan = plan;
            s_beforeSpawn = beforeSpawn;
            s_spawnFailed = spawnFailed;
            s_lapsed = lapsed;
            s_armedUntilUtc = DateTime.UtcNow + window;
            IsArmed = true;

            if (!s_subscribed)
            {
                Application.quitting += OnQuitting;
                s_subscribed = true;
            }
        }

        /// <summary>
        /// Only clears the flag; the quitting handler stays subscribed and returns early.
        /// </summary>
        public static void Disarm()
        {
            IsArmed = false;
        }

        public static void Tick()
        {
            // The flag is cleared before lapsed runs, so each lapse invokes it at most once; any
            // exception it throws is logged.
            if (IsArmed && DateTime.UtcNow > s_armedUntilUtc)
            {
                IsArmed = false;
                Plugin.LogInfo("[Tune] The restart did not happen within " + ((int)TuneFlow.ArmWindow.TotalSeconds) + " s (the quit was called off): it is cancelled.");
                try { s_lapsed?.Invoke(); }
                catch (Exception e) { Plugin.LogWarning("[Tune] " + e.Message); }
            }
        }

        private static void OnQuitting()
        {
            // Unsubscribes first, whether armed or not, so the handler runs at most once per Arm.
            if (s_subscribed)
            {
                Application.quitting -= OnQuitting;
                s_subscribed = false;
            }
            if (!IsArmed)
                return;

            // Cleared before launching so that a second quitting event cannot launch again.
            IsArmed = false;
            try
            {
                // Catches a quit past the deadline even when Tick has not run since it passed.
                if (DateTime.UtcNow > s_armedUntilUtc)
                {
                    Plugin.LogInfo("[Tune] The game quit after the restart window: not restarting.");
                    s_lapsed?.Invoke();
                    return;
                }

                // An exception from beforeSpawn skips the launch and goes to the catch below.
                s_beforeSpawn?.Invoke();
                (Launcher ?? TuneLaunchers.CreateDefault()).Launch(s_plan);
                SpawnCount++;
                Plugin.LogInfo("[Tune] The game was started again for Test and Tune (" + s_plan.Describe() + ").");
            }
            catch (Exception e)
            {
                // Holds the message of the latest failure; starts empty and is not reset after a
                // successful launch.
                LastSpawnError = e.Message;
                Plugin.LogError("[Tune] The restart could not be started: " + e.Message);
                try { s_spawnFailed?.Invoke(e); }
                catch (Exception e2) { Plugin.LogWarning("[Tune] " + e2.Message); }
            }
        }

        public static string LastSpawnError { get; private set; } = "";

        public static bool QuitGame()
        {
            if (QuitAction != null)
                return QuitAction();
            try
            {
                // Inside a world the quit goes through the game menu's confirmation handler;
                // otherwise Application.Quit. True means the quit was requested, not that the
                // process has exited.
                if (Player.m_localPlayer != null && ZNet.instance != null && Menu.instance != null)
                {
                    Menu.instance.OnQuitYes();
                    return true;
                }
                Application.Quit();
                return true;
            }
            catch (Exception e)
            {
                Plugin.LogWarning("[Tune] Could not quit the game: " + e.Message);
                return false;
            }
        }
    }
}
