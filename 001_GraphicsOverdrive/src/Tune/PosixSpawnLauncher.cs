/*
 * Starts a program through libc's posix_spawn, copying the plan's path, argument list and
 * environment into unmanaged NUL-terminated strings and null-terminated pointer arrays, and
 * freeing them all once the call returns. Before spawning, Launch marks every open descriptor
 * above 2 close-on-exec by listing /proc/self/fd, so the new program's exec drops them.
 * IsAvailable checks the entry point by spawning a path that cannot exist and accepting only error
 * 2. LastPid holds the child's id after a successful launch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// Starts the game with libc's <c>posix_spawn</c> instead of Mono's <c>Process.Start</c>.
    /// The difference matters only for a <b>restart</b>, and it is the whole point of that
    /// button.
    ///
    /// The game already links libc, so the symbol needs no native library of ours.
    /// </summary>
    public sealed class PosixSpawnLauncher : IRelaunchLauncher
    {
        /// <summary>
        /// posix_spawn returns its error number directly instead of setting errno, which is why the
        /// return code is checked and SetLastError is off.
        /// </summary>
        [DllImport("libc", EntryPoint = "posix_spawn", SetLastError = false)]
        static extern int c_posix_spawn(out int pid, IntPtr path, IntPtr fileActions, IntPtr attr, IntPtr argv, IntPtr envp);

        // Every descriptor opened without FD_CLOEXEC would survive into the new game, so
        // the flag is set on all of them before the spawn.
        [DllImport("libc", EntryPoint = "fcntl", SetLastError = false)]
        static extern int c_fcntl(int fd, int cmd, int arg);

        const int F_SETFD = 2, FD_CLOEXEC = 1;

        /// <summary>
        /// Zero until a launch succeeds; a failed spawn leaves the previous value.
        /// </summary>
        public int LastPid { get; private set; }

        /// <summary>
        /// Returns false with the reason in why for any other return code, and for any exception
        /// the call raises, such as a missing library or entry point.
        /// </summary>
        public static bool IsAvailable(out string why)
        {
            why = "";
            IntPtr probe = IntPtr.Zero, argv = IntPtr.Zero, envp = IntPtr.Zero;
            try
            {
                probe = AllocString(Encoding.UTF8.GetBytes("/nonexistent/go-tune-probe"));
                // Each one-slot array holds only its terminating null pointer, so the probe passes
                // an empty argument list and an empty environment.
                argv = Marshal.AllocHGlobal(IntPtr.Size);
                envp = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(argv, IntPtr.Zero);
                Marshal.WriteIntPtr(envp, IntPtr.Zero);
                // No file actions and no attributes; the child's pid is discarded.
                int rc = c_posix_spawn(out _, probe, IntPtr.Zero, IntPtr.Zero, argv, envp);
                // ENOENT: the symbol ran and the child half failed. That is all we need.
                if (rc == 2) return true;
                why = "posix_spawn answered " + rc + " to a probe (expected 2)";
                return false;
            }
            catch (Exception e)
            {
                why = "posix_spawn is not available: " + e.Message;
                return false;
            }
            finally
            {
                // A zero pointer marks an allocation that never happened, so only the blocks
                // actually obtained are freed.
                if (probe != IntPtr.Zero) Marshal.FreeHGlobal(probe);
                if (argv != IntPtr.Zero) Marshal.FreeHGlobal(argv);
                if (envp != IntPtr.Zero) Marshal.FreeHGlobal(envp);
            }
        }

        public void Launch(RelaunchPlan plan)
        {
            if (plan == null || plan.Windows)
                throw new ArgumentException("not a POSIX restart plan");
            // An empty PosixExe or an empty PosixArgv throws before any descriptor flag is changed
            // or any memory is allocated.
            if (plan.PosixExe == null || plan.PosixExe.Length == 0 || plan.PosixArgv.Count == 0)
                throw new InvalidOperationException("the restart plan has no program or no arguments");

            // The close-on-exec flags stay set on this process's descriptors after the spawn as
            // well.
            CloseDescriptorsOnExec();

            // Nothing here has to outlive this method.
            var allocated = new List<IntPtr>();
            try
            {
                // Every block goes through allocated, so the finally frees everything obtained so
                // far, even when a later allocation throws.
                IntPtr path = Track(allocated, AllocString(plan.PosixExe));
                IntPtr argv = AllocStringArray(plan.PosixArgv, allocated);
                IntPtr envp = AllocStringArray(plan.PosixEnv, allocated);

                int pid;
                // With null file actions and attributes, the child inherits every descriptor not
                // marked close-on-exec and sees only the environment in PosixEnv.
                int rc = c_posix_spawn(out pid, path, IntPtr.Zero, IntPtr.Zero, argv, envp);
                if (rc != 0)
                    throw new InvalidOperationException(
                        "posix_spawn failed for " + Encoding.UTF8.GetString(plan.PosixExe)
                        + " (error " + rc + ")");
                LastPid = pid;
            }
            finally
            {
                foreach (IntPtr p in allocated) Marshal.FreeHGlobal(p);
            }
        }

        /// <summary>
        /// Returns p unchanged, so an allocation and its registration fit in one expression.
        /// </summary>
        static IntPtr Track(List<IntPtr> list, IntPtr p) { list.Add(p); return p; }

        /// <summary>
        /// Copies the bytes and appends a zero byte, so three bytes take a four-byte block. A zero
        /// byte inside the data ends the C string at that point.
        /// </summary>
        static IntPtr AllocString(byte[] bytes)
        {
            IntPtr p = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            Marshal.WriteByte(p, bytes.Length, 0);
            return p;
        }

        /// <summary>
        /// The array is registered before its strings, so it is freed too if a string allocation
        /// throws. For two items on a 64-bit process it takes 24 bytes: pointers at offsets 0 and
        /// 8, and null at 16.
        /// </summary>
        static IntPtr AllocStringArray(List<byte[]> items, List<IntPtr> allocated)
        {
            IntPtr array = Marshal.AllocHGlobal(IntPtr.Size * (items.Count + 1));
            allocated.Add(array);
            for (int i = 0; i < items.Count; i++)
            {
                IntPtr s = Track(allocated, AllocString(items[i]));
                Marshal.WriteIntPtr(array, i * IntPtr.Size, s);
            }
            Marshal.WriteIntPtr(array, items.Count * IntPtr.Size, IntPtr.Zero);
            return array;
        }

        static void CloseDescriptorsOnExec()
        {
            try
            {
                foreach (string entry in Directory.GetFileSystemEntries("/proc/self/fd"))
                {
                    int fd;
                    // Entries that are not numbers are skipped, and so are descriptors 0 to 2, so
                    // the child keeps the same standard input, output and error.
                    if (!int.TryParse(Path.GetFileName(entry), out fd) || fd <= 2) continue; // keep stdio
                    // The return value is ignored, so a descriptor that closed after the listing
                    // is simply passed over.
                    c_fcntl(fd, F_SETFD, FD_CLOEXEC);
                }
            }
            catch (Exception) { /* best effort */ }
        }
    }
}
