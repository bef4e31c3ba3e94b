// Stand-in for the HD texture pack's loader plug-in (HDValheimTextures): at the start it makes and uploads every texture of the pack's data files.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace NS_HDValheimTextures
{
    [BepInPlugin("Badgers.HDValheimTextures", "HDValheimTextures", "1.0.0")]
    public class PackLoader : BaseUnityPlugin
    {
        private readonly List<Texture2D> m_textures = new List<Texture2D>();

        /// <summary>Loads the pack after every plug-in has started (the main menu's first frame).</summary>
        private void Start()
        {
            string dir = Path.Combine(Paths.PluginPath, "HDValheimTexturesData");
            Load(Path.Combine(dir, "Textures.dat"));
            Load(Path.Combine(dir, "OverrideTextures.dat"));
        }

        /// <summary>
        /// A data file: "BVTB", a zero byte, the texture count, then for every texture its name (ending in a zero byte), width,
        /// height, a byte and a 64-bit value this stand-in steps past, and the length of its data; the textures' DXT5 mip chains
        /// follow the directory in its order.
        /// </summary>
        private void Load(string path)
        {
            if (!File.Exists(path)) return;
            using (var br = new BinaryReader(File.OpenRead(path)))
            {
                if (br.ReadByte() != 'B' || br.ReadByte() != 'V' || br.ReadByte() != 'T' || br.ReadByte() != 'B' || br.ReadByte() != 0) return;
                int count = br.ReadInt32();
                var entries = new List<(string name, int width, int height, long length)>();
                for (int i = 0; i < count; i++)
                {
                    var name = new List<byte>();
                    for (byte b; (b = br.ReadByte()) != 0;) name.Add(b);
                    int width = br.ReadInt32(), height = br.ReadInt32();
                    br.ReadByte();
                    br.ReadInt64();
                    entries.Add((System.Text.Encoding.UTF8.GetString(name.ToArray()), width, height, br.ReadInt64()));
                }
                foreach (var (name, width, height, length) in entries)
                    m_textures.Add(Make(name, width, height, br.ReadBytes((int)length)));
                Logger.LogInfo(entries.Count + " textures loaded from " + path);
            }
        }

        /// <summary>Creates the texture at its size, then uploads its whole mip chain.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Texture2D Make(string name, int width, int height, byte[] data)
        {
            var tex = new Texture2D(width, height, TextureFormat.DXT5, true);
            tex.name = name;
            tex.LoadRawTextureData(data);
            tex.Apply(false, true);
            return tex;
        }
    }
}
