using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace GraphicsOverdrive
{
    /// <summary>
    /// Loads the plugin's own image assets. The embedded corner ribbon PNG is used when present; otherwise a
    /// procedural stand-in is drawn.
    /// </summary>
    public static class AssetLoader
    {
        /// <summary>
        /// Both caches live for the whole session: the first call fills them, and later calls
        /// return the same objects, so callers must never destroy them.
        /// </summary>
        static Texture2D s_cornerRibbonTex;
        static Sprite s_cornerRibbonSprite;

        /// <summary>Sprite for the corner ribbon, pivoted at its top-left corner.</summary>
        public static Sprite GetCornerRibbonSprite()
        {
            if (s_cornerRibbonSprite != null)
                return s_cornerRibbonSprite;
            Texture2D tex = GetCornerRibbonTexture();
            if (tex != null)
            {
                // The pivot (0, 1) is the rect's top-left corner, so the ribbon hangs down and
                // right from the point where it is placed.
                s_cornerRibbonSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0f, 1f));
                // HideAndDontSave keeps the sprite through scene loads and stops Unity from
                // unloading it as an unused asset.
                s_cornerRibbonSprite.hideFlags = HideFlags.HideAndDontSave;
            }
            return s_cornerRibbonSprite;
        }

        /// <summary>
        /// The ribbon texture: the embedded image decoded via UnityEngine.ImageConversion. If it's missing or fails
        /// to load, a procedural 180×180 stand-in so the card still renders something.
        /// </summary>
        public static Texture2D GetCornerRibbonTexture()
        {
            if (s_cornerRibbonTex != null)
                return s_cornerRibbonTex;

            // Any failure inside LoadEmbeddedTexture comes back as null, so this line always ends
            // with a texture, either the embedded one or the drawn one.
            s_cornerRibbonTex = LoadEmbeddedTexture("GraphicsOverdrive.weldevex_red_ribbon.png");
            if (s_cornerRibbonTex == null)
                s_cornerRibbonTex = CreateFallbackRibbon();
            s_cornerRibbonTex.hideFlags = HideFlags.HideAndDontSave;
            return s_cornerRibbonTex;
        }

        /// <summary>
        /// Decodes a PNG/JPG embedded in the plugin DLL via ImageConversion.LoadImage, from whichever of
        /// UnityEngine.ImageConversionModule / UnityEngine happens to host it in these Unity builds.
        /// </summary>
        static Texture2D LoadEmbeddedTexture(string resourceName)
        {
            Texture2D tex = null;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null; // resource not embedded in this build
                    byte[] bytes;
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        bytes = ms.ToArray();
                    }

                    // ImageConversion is reached by reflection under both assembly names, so one
                    // DLL builds and runs whichever of the two assemblies holds the type.
                    Type imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                                               ?? Type.GetType("UnityEngine.ImageConversion, UnityEngine");
                    MethodInfo loadImage = imageConversionType?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                    if (loadImage == null)
                        return null;

                    // LoadImage replaces the 2x2 placeholder's size and format with those of the
                    // decoded image.
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if ((bool)loadImage.Invoke(null, new object[] { tex, bytes }))
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                        return tex;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"[AssetLoader] Could not load embedded resource '{resourceName}': {ex.Message}");
            }
            // Reached when decoding fails or throws; the half-made texture is destroyed so that no
            // empty texture stays behind.
            if (tex != null)
                UnityEngine.Object.Destroy(tex);
            return null;
        }

        /// <summary>
        /// Last-resort stand-in: a hard-cut diagonal band in flat colors (deep red with gold edges) on a
        /// transparent square.
        /// </summary>
        static Texture2D CreateFallbackRibbon()
        {
            const int size = 180;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color red = new Color(0.55f, 0.05f, 0.08f, 0.95f);
            Color gold = new Color(0.85f, 0.68f, 0.25f, 1f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The band covers 80 <= x + y <= 150. Four-pixel gold edges sit at 80..84 and
                    // 146..150, and red fills 85..145.
                    int d = x + y; // position along the diagonal
                    if (d < 80 || d > 150)
                        tex.SetPixel(x, y, clear);
                    else if (d <= 84 || d >= 146)
                        tex.SetPixel(x, y, gold); // a touch of gold at the edges of the band
                    else
                        tex.SetPixel(x, y, red);
                }
            }
            // SetPixel only changes the CPU copy; Apply uploads the pixels so that the texture can
            // be drawn.
            tex.Apply();
            return tex;
        }
    }
}
