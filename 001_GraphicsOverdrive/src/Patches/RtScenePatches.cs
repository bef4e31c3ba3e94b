/*
 * Tells RtScene about geometry changes while ray-traced shadows are active: rebuilt terrain meshes
 * and updated rock meshes are reported, and for rocks the root transform is reported as well.
 */
using System;
using HarmonyLib;
using UnityEngine;
using GraphicsOverdrive.Native;

namespace GraphicsOverdrive.Patches
{
    public static class RtScenePatches
    {
        [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
        public static class Patch_Heightmap_RebuildRenderMesh
        {
            [HarmonyPostfix]
            public static void Postfix(Heightmap __instance)
            {
                // The check comes before any component lookup, so there is no extra work while ray
                // tracing is off.
                if (!RtShadows.Active)
                {
                    return;
                }
                try
                {
                    MeshFilter filter = __instance.GetComponent<MeshFilter>();
                    if (filter != null)
                    {
                        RtScene.MeshChanged(filter.sharedMesh);
                    }
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("Heightmap.RebuildRenderMesh", ex);
                }
            }
        }

        [HarmonyPatch(typeof(MineRock5), "UpdateMesh")]
        public static class Patch_MineRock5_UpdateMesh
        {
            [HarmonyPostfix]
            public static void Postfix(MineRock5 __instance)
            {
                if (!RtShadows.Active)
                {
                    return;
                }
                try
                {
                    MeshFilter filter = __instance.GetComponent<MeshFilter>();
                    if (filter != null)
                    {
                        RtScene.MeshChanged(filter.sharedMesh);
                    }
                    // The transform is reported even when no MeshFilter was found.
                    RtScene.RootChanged(__instance.transform);
                }
                catch (Exception ex)
                {
                    PatchGuard.Report("MineRock5.UpdateMesh", ex);
                }
            }
        }
    }
}
