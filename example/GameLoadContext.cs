using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace GameHost
{
    /// <summary>
    /// Loads the mod's assemblies from the game folder, as the loader does, and answers
    /// DllImport("go_router") with the copy in &lt;Game&gt;_Data/Plugins/x86_64, where the game finds
    /// its native plug-ins. Everything else (engine, game, loader, Harmony) is shared with the host.
    /// </summary>
    public sealed class GameLoadContext : AssemblyLoadContext
    {
        private readonly string[] folders;
        private readonly string nativeDir;

        public GameLoadContext(string nativeDir, params string[] folders) : base("game", true)
        {
            this.nativeDir = nativeDir;
            this.folders = folders;
        }

        protected override Assembly Load(AssemblyName name)
        {
            foreach (string folder in folders)
            {
                string path = Path.Combine(folder, name.Name + ".dll");
                if (File.Exists(path)) return LoadFromAssemblyPath(path);
            }
            return null;
        }

        protected override IntPtr LoadUnmanagedDll(string name)
        {
            string path = Path.Combine(nativeDir, "lib" + name + ".so");
            return File.Exists(path) ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
        }
    }
}
