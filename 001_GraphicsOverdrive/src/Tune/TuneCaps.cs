using System;
using BepInEx.Configuration;
using GraphicsOverdrive.Patches;
using HarmonyLib;
using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// The game's own frame caps, lifted for a tune.
    ///
    /// <para>
    /// Frame rate: while lifted, <see cref="PresentManager.GetLimitedFrameRate"/> answers -1.
    /// </para>
    ///
    /// <para>
    /// Vsync: every value passed to <see cref="PresentManager.SetVSyncEnabled"/> is recorded as
    /// the game's choice and, while lifted, replaced with false. Lifting also clears the
    /// manager's stored Vsync field; putting the caps back writes the recorded value into it.
    /// </para>
    ///
    /// <para>
    /// Configuration: <see cref="TuneSession.AllowsConfigWrite(ConfigFile)"/> decides whether a
    /// settings-file write goes through.
    /// </para>
    /// </summary>
    public static class TuneCaps
    {
        /// <summary>True while the tune lift stands.</summary>
        public static bool Lifted { get; private set; }

        /// <summary>The Vsync value the game last chose.</summary>
        private static bool s_gameVsync;
        /// <summary>
        /// Stays false until the game has chosen Vsync or a lift has read the field. A restore
        /// writes the field back only when this is true, so a restore before any reading leaves the
        /// manager's field as it is.
        /// </summary>
        private static bool s_gameVsyncKnown;

        /// <summary>The manager's stored Vsync field (resolved once).</summary>
        private static AccessTools.FieldRef<PresentManager, bool> s_vsyncField;

        /// <summary>Test seam: stands in for <c>GraphicsSettingsManager.m_presentManager</c>. Null in the real game.</summary>
        public static Func<PresentManager> ManagerProbe;

        /// <summary>Lift the game's frame caps for a tune, or put them back.</summary>
        public static void SetLifted(bool lift)
        {
            // A repeat call with the same state does nothing. A second lift would otherwise record
            // the false it wrote itself as the game's choice.
            if (Lifted == lift)
            {
                return;
            }
            // Set before the manager is reached, so both patches follow the new state even when
            // the field cannot be reached and the catch below only logs.
            Lifted = lift;
            try
            {
                PresentManager manager = FindManager();
                if (manager != null)
                {
                    if (s_vsyncField == null)
                    {
                        // Resolved on first use. If this throws, the field stays null and the next
                        // call tries again.
                        s_vsyncField = AccessTools.FieldRefAccess<PresentManager, bool>("m_setVSyncEnabled");
                    }
                    // A reference into the manager's own field, so the writes below change the
                    // manager's stored value directly.
                    ref bool field = ref s_vsyncField(manager);
                    if (lift)
                    {
                        // Keep the game's value for the restore, then switch Vsync off.
                        s_gameVsync = field;
                        s_gameVsyncKnown = true;
                        field = false;
                    }
                    else if (s_gameVsyncKnown)
                    {
                        // Put the game's recorded value back.
                        field = s_gameVsync;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Tune] Could not reach the game's Vsync switch: " + ex.Message);
            }
            Plugin.LogInfo("[Tune] Frame caps " + (lift
                ? "lifted for the session (the game's FPS limit, Vsync and Overdrive's limiter)"
                : "back as the game and the settings have them") + ".");
        }

        private static PresentManager FindManager()
        {
            if (ManagerProbe != null)
            {
                return ManagerProbe();
            }
            GraphicsSettingsManager settings = GraphicsSettingsManager.Instance;
            // With no settings instance there is no manager, and SetLifted then only flips Lifted.
            return settings == null
                ? null
                : AccessTools.Field(typeof(GraphicsSettingsManager), "m_presentManager")?.GetValue(settings) as PresentManager;
        }

        /// <summary>The postfix on <c>PresentManager.GetLimitedFrameRate</c>: the game's one answer → -1 while lifted.</summary>
        internal static void AfterLimit(ref int result)
        {
            if (Lifted)
            {
                // The game's computed limit is discarded, whatever it was.
                result = -1;
            }
        }

        /// <summary>The prefix on <c>PresentManager.SetVSyncEnabled</c></summary>
        internal static void BeforeSetVsync(ref bool value)
        {
            // Record the game's own intent first, so the restore writes what it chose.
            s_gameVsync = value;
            // Recorded whether or not the caps are lifted, so a later restore writes the game's
            // latest choice.
            s_gameVsyncKnown = true;
            if (Lifted)
            {
                value = false;
            }
        }

        /// <summary>What the game last chose for Vsync (<paramref name="known"/> false if it has not chosen).</summary>
        internal static bool GameVsync(out bool known)
        {
            known = s_gameVsyncKnown;
            return s_gameVsync;
        }
    }

    [HarmonyPatch(typeof(PresentManager), "GetLimitedFrameRate")]
    public static class Patch_Tune_GetLimitedFrameRate
    {
        /// <summary>
        /// Priority.Last runs this after other postfixes, so none of them can overwrite the -1.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        public static void Postfix(ref int __result)
        {
            try { TuneCaps.AfterLimit(ref __result); }
            catch (Exception ex) { PatchGuard.Report("PresentManager.GetLimitedFrameRate (Test and Tune)", ex); }
        }
    }

    [HarmonyPatch(typeof(PresentManager), "SetVSyncEnabled")]
    public static class Patch_Tune_SetVSyncEnabled
    {
        [HarmonyPrefix]
        public static void Prefix(ref bool value)
        {
            try { TuneCaps.BeforeSetVsync(ref value); }
            catch (Exception ex) { PatchGuard.Report("PresentManager.SetVSyncEnabled (Test and Tune)", ex); }
        }
    }

    /// <summary>
    /// Lets <see cref="TuneSession.AllowsConfigWrite(ConfigFile)"/> hold a <c>ConfigFile.Save()</c>
    /// call; the write goes through if that check fails.
    /// </summary>
    [HarmonyPatch(typeof(ConfigFile), "Save")]
    public static class Patch_Tune_ConfigFileSave
    {
        [HarmonyPrefix]
        public static bool Prefix(ConfigFile __instance)
        {
            // Returning false skips the original Save. If the check throws, the write goes ahead.
            try { return TuneSession.AllowsConfigWrite(__instance); }
            catch (Exception ex) { PatchGuard.Report("ConfigFile.Save (Test and Tune)", ex); return true; }
        }
    }
}
