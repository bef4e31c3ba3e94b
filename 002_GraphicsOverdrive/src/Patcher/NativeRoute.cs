/*
 * Copies the platform's router library from the patcher's native folder into Unity's native
 * plug-in folder, then publishes these values through the caller's setEnv callback: the router's
 * path, a log path, a data folder and a list of add-on backend folders. Install checks the payload
 * against an optional .sha256 sidecar before placing anything, and it skips the copy when the
 * target already has the same hash. Every outcome or exception is reported through note rather
 * than thrown. Remove deletes the placed router from the same location. FindAddonDirs keeps a
 * patcher folder only when it holds backends and all of them match their own sidecars.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace GraphicsOverdrive.Patcher
{
    /// <summary>
    /// Puts the native router next to UnityPlayer and hands the BepInEx
    /// plugins the paths they need, before they load. Router only; a broken
    /// setup is skipped, Unity and BepInEx start normally.
    /// </summary>
    internal static class NativeRoute
    {
        private static string RouterFileName
        {
            // Windows uses the .dll name, and every other platform uses the lib-prefixed .so form.
            // Install and Remove both build the target from this, so they always agree on the
            // file.
            get { return IsWindows ? "go_router.dll" : "libgo_router.so"; }
        }

        private static string BackendPrefix
        {
            get { return IsWindows ? "go_backend_" : "libgo_backend_"; }
        }

        private static string LibExtension
        {
            get { return IsWindows ? ".dll" : ".so"; }
        }

        private static bool IsWindows
        {
            // Any platform other than Win32NT counts as non-Windows here, which selects the .so
            // names and ':' as the list separator.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        private static string UnityPluginDir
        {
            get
            {
                // Derived from the Managed folder's parent plus Plugins/x86_64, so
                // Game_Data/Managed gives Game_Data/Plugins/x86_64.
                return Path.Combine(
                    Path.Combine(Path.GetDirectoryName(Paths.ManagedPath), "Plugins"),
                    "x86_64");
            }
        }

        internal static void Install(
            string patcherDir, string platformDir, string workDir,
            Action<string> note, Action<string, string> setEnv)
        {
            try
            {
                string source = Path.Combine(Path.Combine(Path.Combine(patcherDir, "native"),
                    platformDir), RouterFileName);
                if (!File.Exists(source))
                {
                    note("Router not installed: payload missing (" + source + ")");
                    return;
                }

                string digest = NativeFiles.Sha256Hex(source);
                // A missing sidecar yields null and skips the check, so only a sidecar that is
                // present and differs (compared case-insensitively) blocks the install.
                string sidecar = NativeFiles.ReadSha256File(source + ".sha256");
                if (sidecar != null
                    && !string.Equals(sidecar, digest, StringComparison.OrdinalIgnoreCase))
                {
                    note("Router not installed: payload hash mismatch");
                    return;
                }

                // 1. Place the router where Unity loads native plug-ins.
                string unityDir = UnityPluginDir;
                string target = Path.Combine(unityDir, RouterFileName);
                // The hash decides, not mere existence, so a router from a different build already
                // at the target is replaced.
                bool placed = File.Exists(target)
                    && string.Equals(NativeFiles.Sha256Hex(target), digest,
                        StringComparison.OrdinalIgnoreCase);
                if (placed)
                {
                    note("Router already in place: " + target);
                }
                else
                {
                    Directory.CreateDirectory(unityDir);
                    // The copy goes to a temporary name first, so the target is only swapped once
                    // a full copy exists; overwrite=true reuses a temp file left by an earlier
                    // failed run.
                    string temp = target + ".go-tmp";
                    File.Copy(source, temp, true);
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(temp, target);
                    note("Router installed: " + target);
                }

                // 2. Tell the plugins where everything is.
                string data = Path.Combine(workDir, "router-data");
                Directory.CreateDirectory(data);

                // These are only set after placement succeeds; an exception earlier leaves all
                // four variables unset.
                setEnv("GO_ROUTER_LIB", target);
                setEnv("GO_ROUTER_LOG", Path.Combine(workDir, "router.log"));
                setEnv("GO_ROUTER_DATA", data);
                string addonDirs = FindAddonDirs(platformDir, note);   // the add-on folders
                setEnv("GO_ADDON_DIRS", addonDirs);
                note("Router add-on folders: " + (addonDirs.Length == 0 ? "none" : addonDirs));
            }
            catch (Exception ex)
            {
                // Every exception, including IO and permission failures, ends here so that the
                // game start is not affected.
                note("Router not installed (ignored, the game starts normally): " + ex.Message);
            }
        }

        internal static void Remove(Action<string> note)
        {
            try
            {
                // Uses the same path as Install, so only a router placed there is deleted.
                string target = Path.Combine(UnityPluginDir, RouterFileName);
                if (File.Exists(target))
                {
                    File.Delete(target);
                    note("Router removed from " + target + " (native mode is off)");
                }
            }
            catch (Exception ex)
            {
                note("Router could not be removed: " + ex.Message);
            }
        }

        // Every BepInEx/patchers/<folder>/native/<platform dir> that has backends.
        private static string FindAddonDirs(string platformDir, Action<string> note)
        {
            List<string> usable = new List<string>();
            if (Directory.Exists(Paths.PatcherPluginPath))
            {
                foreach (string mod in Directory.GetDirectories(Paths.PatcherPluginPath))
                {
                    string candidate = Path.Combine(Path.Combine(mod, "native"), platformDir);
                    if (!Directory.Exists(candidate)) continue;

                    // any requires at least one matching backend file. clean turns false on the
                    // first mismatch, but the loop goes on so that each bad backend is noted.
                    bool any = false;
                    bool clean = true;
                    foreach (string backend in Directory.GetFiles(candidate,
                        BackendPrefix + "*" + LibExtension))
                    {
                        any = true;
                        string sidecar = NativeFiles.ReadSha256File(backend + ".sha256");
                        if (sidecar != null
                            && !string.Equals(sidecar, NativeFiles.Sha256Hex(backend),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            clean = false;
                            note("Add-on skipped, hash mismatch: " + backend);
                        }
                    }
                    if (any && clean) usable.Add(candidate);
                }
            }
            // Uses the platform's path-list separator, for example "a;b" on Windows. With no
            // usable folders the result is an empty string, which Install logs as none.
            return string.Join(IsWindows ? ";" : ":", usable.ToArray());
        }
    }
}
