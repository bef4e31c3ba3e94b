using System;
using HarmonyLib;
using UnityEngine;

namespace GraphicsOverdrive.Patches
{
    // The engine calls the texture pack loaders go through: the pack fit makes a texture smaller
    // as it is created and loads only its smaller mips, and the texture saver sees every image
    // a loader decodes.
    public static class TexturePackPatches
    {
        [HarmonyPatch(typeof(Texture2D), MethodType.Constructor, new[] { typeof(int), typeof(int), typeof(TextureFormat), typeof(bool) })]
        public static class Patch_Texture2D_Ctor
        {
            // Width and height are the first two arguments; the fit may lower them before the
            // texture is made.
            [HarmonyPrefix]
            public static void Prefix(Texture2D __instance, ref int __0, ref int __1)
            {
                try { TexturePacks.FitOnCreate(__instance, ref __0, ref __1); }
                catch (Exception e) { PatchGuard.Report("Texture2D constructor (texture pack fit)", e); }
            }
        }

        [HarmonyPatch(typeof(Texture2D), nameof(Texture2D.LoadRawTextureData), new[] { typeof(byte[]) })]
        public static class Patch_Texture2D_LoadRawTextureData
        {
            // False skips the engine's load: the fit already loaded the smaller mips.
            [HarmonyPrefix]
            public static bool Prefix(Texture2D __instance, byte[] __0)
            {
                try { return !TexturePacks.FitOnLoadRaw(__instance, __0); }
                catch (Exception e) { PatchGuard.Report("Texture2D.LoadRawTextureData (texture pack fit)", e); return true; }
            }
        }

        [HarmonyPatch(typeof(ImageConversion), nameof(ImageConversion.LoadImage), new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })]
        public static class Patch_ImageConversion_LoadImage
        {
            // The loader's markNonReadable (third argument) is turned off while the saver wants
            // the texture readable; the state carries what the loader asked for and whether it
            // was turned.
            [HarmonyPrefix]
            public static void Prefix(ref bool __2, out (bool wantNonReadable, bool flipped) __state)
            {
                __state = (__2, false);
                try
                {
                    if (__2 && TexturePacks.KeepReadable())
                    {
                        __2 = false;
                        __state.flipped = true;
                    }
                }
                catch (Exception e) { PatchGuard.Report("ImageConversion.LoadImage (texture saver, prefix)", e); }
            }

            [HarmonyPostfix]
            public static void Postfix(Texture2D __0, bool __result, (bool wantNonReadable, bool flipped) __state)
            {
                if (!__result) return;
                try { TexturePacks.OnLoaded(__0, __state.flipped, __state.wantNonReadable); }
                catch (Exception e) { PatchGuard.Report("ImageConversion.LoadImage (texture saver)", e); }
            }
        }
    }
}
