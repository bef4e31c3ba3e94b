using System;
using System.Collections.Generic;

namespace GraphicsOverdrive.Patches
{
    /// <summary>
    /// Where the patches report what they caught. Each patch name is logged the first time it fails
    /// and not again, so a patch that fails every frame does not flood the log. Nothing is rethrown:
    /// the game's own method and the next frames go on.
    /// </summary>
    public static class PatchGuard
    {
        private static readonly HashSet<string> s_reported = new HashSet<string>();

        public static void Report(string patch, Exception ex)
        {
            // HashSet.Add is false for a name already reported.
            if (!s_reported.Add(patch ?? "")) return;
            Plugin.LogError("[GraphicsOverdrive] '" + patch + "' failed (later failures of it are not logged): " + ex);
        }
    }
}
