// Stand-in for a PNG texture pack loader plug-in (CustomTextures): at the start it decodes the PNG files of its CustomTextures folder into textures on world materials.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CustomTextures
{
    [BepInPlugin("aedenthorn.CustomTextures", "CustomTextures", "1.0.0")]
    public class CustomTexturesPlugin : BaseUnityPlugin
    {
        private readonly List<Material> m_materials = new List<Material>();

        /// <summary>Loads the folder beside the plug-in after every plug-in has started (the main menu's first frame): each
        /// file becomes a texture, asked for without a CPU copy, on a world material of its own.</summary>
        private void Start()
        {
            string dir = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "CustomTextures");
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.png", SearchOption.AllDirectories))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file), true)) continue;
                var material = new Material(Shader.Find("Standard")) { name = name };
                material.mainTexture = tex;
                m_materials.Add(material);
            }
            Logger.LogInfo(m_materials.Count + " textures loaded from " + dir);
        }
    }
}
