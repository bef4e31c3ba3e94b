using GraphicsOverdrive.Benchmark;
using HarmonyLib;
using UnityEngine;

namespace GraphicsOverdrive.Patches
{
    // === Automatic camera ===
    // The world streams around ZNet's reference position, not around the camera
    // transform. During a camera takeover two points are hijacked:
    //  1) ZNet.SetReferencePosition(pos) - the incoming position is replaced
    //     with WorldBenchmark.CameraPosition.
    //  2) GameCamera.LateUpdate - skipped so the benchmark keeps control of
    //     the camera transform.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
    public static class WbPatch_GameCamera_LateUpdate
    {
        /// <summary>
        /// In every prefix here, returning false skips the original method and true runs it. The
        /// catch paths return true, so a failing check leaves the stock behaviour in place.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix()
        {
            // Skipping the stock LateUpdate stops it from overwriting the transform the benchmark
            // positions. If the flag read throws, the stock camera runs again for that frame.
            try { return !WorldBenchmark.CameraTakeover; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark GameCamera.LateUpdate", e); return true; }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetReferencePosition))]
    public static class WbPatch_ZNet_SetReferencePosition
    {
        [HarmonyPrefix]
        public static void Prefix(ref Vector3 pos)
        {
            try
            {
                // The ref parameter is replaced before the original runs, so ZNet receives the
                // benchmark camera position instead of the caller's. When the takeover is off, the
                // incoming position passes through unchanged.
                if (WorldBenchmark.CameraTakeover)
                    pos = WorldBenchmark.CameraPosition;
            }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark ZNet.SetReferencePosition", e); }
        }
    }

    // World and character files stay untouched during a benchmark: ZNet.SaveWorld
    // and Game.SavePlayerProfile are skipped while the respective flags are set.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
    public static class WbPatch_ZNet_SaveWorld
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            // This uses BlockWorldSave, a separate flag from the BlockSaves that guards the
            // profile save. The world save and the profile save can therefore be blocked
            // independently.
            try { return !WorldBenchmark.BlockWorldSave; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark ZNet.SaveWorld", e); return true; }
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
    public static class WbPatch_Game_SavePlayerProfile
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            // Here the profile save is gated by BlockSaves, not BlockWorldSave.
            try { return !WorldBenchmark.BlockSaves; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Game.SavePlayerProfile", e); return true; }
        }
    }

    // The in-game menu is not opened during a benchmark session.
    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    public static class WbPatch_Menu_Show
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.ActiveSession; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Menu.Show", e); return true; }
        }
    }

    // === Automatic player ===
    // Player.TakeInput gates movement and action input: returning false while
    // game input is blocked keeps the player from walking or acting while the
    // benchmark drives the camera.
    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    public static class WbPatch_Player_TakeInput
    {
        [HarmonyPrefix]
        public static bool Prefix(ref bool __result)
        {
            try
            {
                if (!WorldBenchmark.BlockGameInput) return true;
                // __result must be set before returning false. Once the original is skipped,
                // callers read this value, so they see "no input" rather than an unset result.
                __result = false; return false;
            }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Player.TakeInput", e); return true; }
        }
    }

    // PlayerController reads movement input through its own TakeInput(bool);
    // it is blocked under the same flag.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput), typeof(bool))]
    public static class WbPatch_PlayerController_TakeInput
    {
        /// <summary>
        /// typeof(bool) selects the TakeInput(bool) overload, so only that signature is patched.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(ref bool __result)
        {
            try
            {
                if (!WorldBenchmark.BlockGameInput) return true;
                __result = false; return false;
            }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark PlayerController.TakeInput", e); return true; }
        }
    }

    // The inventory is not opened while game input is blocked.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    public static class WbPatch_InventoryGui_Show
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.BlockGameInput; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark InventoryGui.Show", e); return true; }
        }
    }

    // === Map / chat / console ===
    // While game input is blocked the large map cannot be opened and chat and
    // console do not update.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    public static class WbPatch_Minimap_SetMapMode
    {
        [HarmonyPrefix]
        public static bool Prefix(Minimap.MapMode mode)
        {
            // Only a switch to MapMode.Large is refused. Other modes still pass through while
            // input is blocked, so the map can still leave the large view.
            try { return !WorldBenchmark.BlockGameInput || mode != Minimap.MapMode.Large; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Minimap.SetMapMode", e); return true; }
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.Update))]
    public static class WbPatch_Chat_Update
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.BlockGameInput; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Chat.Update", e); return true; }
        }
    }

    [HarmonyPatch(typeof(Console), nameof(Console.Update))]
    public static class WbPatch_Console_Update
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.BlockGameInput; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Console.Update", e); return true; }
        }
    }

    // GameCamera.UpdateMouseCapture is where the stock camera locks the cursor.
    // With FreeCursor set, the cursor is kept unlocked and visible instead.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
    public static class WbPatch_GameCamera_UpdateMouseCapture
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try
            {
                if (!WorldBenchmark.FreeCursor) return true;
                // Both the Unity cursor and the game's ZCursor wrapper are set. Setting only one
                // would let the other side keep the cursor locked or hidden.
                UnityEngine.Cursor.lockState = CursorLockMode.None;
                UnityEngine.Cursor.visible = true;
                // A failure in the ZCursor calls is swallowed here. The Unity-level unlock above
                // still stands, and the stock capture stays skipped.
                try { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); } catch { }
                // Skipping the original stops the stock capture logic from locking the cursor
                // again on this call.
                return false;
            }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark GameCamera.UpdateMouseCapture", e); return true; }
        }
    }

    // === Session hardening ===
    // A benchmark session never opens a server.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OpenServer))]
    public static class WbPatch_ZNet_OpenServer
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.ActiveSession; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark ZNet.OpenServer", e); return true; }
        }
    }

    // No biome-found banner during a benchmark session.
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowBiomeFoundMsg))]
    public static class WbPatch_MessageHud_ShowBiomeFoundMsg
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.ActiveSession; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark MessageHud.ShowBiomeFoundMsg", e); return true; }
        }
    }

    // Achievement and stat events are skipped during a benchmark session.
    [HarmonyPatch(typeof(Achievements), nameof(Achievements.AchievementStatIncrementEvent), typeof(PlayerStatType), typeof(uint))]
    public static class WbPatch_Achievements_StatIncrement
    {
        /// <summary>
        /// The stat overload and the string overload are separate methods. Each needs its own patch
        /// with explicit parameter types, or one of them would still record events.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.ActiveSession; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Achievements.AchievementStatIncrementEvent(stat)", e); return true; }
        }
    }

    // String-named stat callers use a separate overload.
    [HarmonyPatch(typeof(Achievements), nameof(Achievements.AchievementStatIncrementEvent), typeof(string), typeof(uint))]
    public static class WbPatch_Achievements_StatIncrementByName
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.ActiveSession; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Achievements.AchievementStatIncrementEvent(name)", e); return true; }
        }
    }

    [HarmonyPatch(typeof(Achievements), nameof(Achievements.AchievementStatSetEvent))]
    public static class WbPatch_Achievements_StatSet
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.ActiveSession; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Achievements.AchievementStatSetEvent", e); return true; }
        }
    }

    [HarmonyPatch(typeof(Achievements), nameof(Achievements.AchievementEvent))]
    public static class WbPatch_Achievements_Unlock
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.ActiveSession; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark Achievements.AchievementEvent", e); return true; }
        }
    }

    // === Peaceful world ===
    // While BlockCreatures is set, spawns from SpawnSystem, CreatureSpawner and
    // SpawnArea are all skipped.
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
    public static class WbPatch_SpawnSystem_Spawn
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try { return !WorldBenchmark.BlockCreatures; }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark SpawnSystem.Spawn", e); return true; }
        }
    }

    // CreatureSpawner reports no spawned object when blocked.
    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
    public static class WbPatch_CreatureSpawner_Spawn
    {
        [HarmonyPrefix]
        public static bool Prefix(ref ZNetView __result)
        {
            try
            {
                if (!WorldBenchmark.BlockCreatures) return true;
                // A null __result means callers see no spawned object. It must be set because the
                // original is skipped.
                __result = null; return false;
            }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark CreatureSpawner.Spawn", e); return true; }
        }
    }

    // SpawnArea.SpawnOne returns false when blocked.
    [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SpawnOne))]
    public static class WbPatch_SpawnArea_SpawnOne
    {
        [HarmonyPrefix]
        public static bool Prefix(ref bool __result)
        {
            try
            {
                if (!WorldBenchmark.BlockCreatures) return true;
                // false tells SpawnArea callers that nothing was spawned this time.
                __result = false; return false;
            }
            catch (System.Exception e) { PatchGuard.Report("WorldBenchmark SpawnArea.SpawnOne", e); return true; }
        }
    }
}
