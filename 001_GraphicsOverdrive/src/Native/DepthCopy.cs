/*
 * Loads an asset bundle embedded in the running assembly for the current platform and builds up to
 * six hidden materials from its shaders: depth copy, ray-traced shadows, lighting and water, and
 * the two FSR 1 passes. Reading any material property runs a single Load for all of them, and
 * later reads return whatever was built, which may be null. Each Why string is empty on success or
 * holds a reason otherwise, so callers can report why a feature is off. The bundle is unloaded
 * afterwards, but the materials made from it are kept.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace GraphicsOverdrive.Native
{
    // Bundle + material for the depth-buffer copy and the ray-tracing / FSR 1 shaders.
    internal static class DepthCopy
    {
        /// <summary>
        /// Looked up once so callers can set the "_GoSrcDepth" property by integer ID instead of by
        /// string.
        /// </summary>
        internal static readonly int SrcDepthId = Shader.PropertyToID("_GoSrcDepth");

        static Material s_material, s_rtMaterial, s_litMaterial, s_waterMaterial, s_fsr1Easu, s_fsr1Rcas;
        /// <summary>
        /// Set before Load runs, so a failed or partial load is never retried.
        /// </summary>
        static bool s_tried;

        /// <summary>
        /// Whichever getter is read first loads every material, not just its own.
        /// </summary>
        internal static Material Fsr1EasuMaterial { get { if (!s_tried) { s_tried = true; Load(); } return s_fsr1Easu; } }
        internal static Material Fsr1RcasMaterial { get { if (!s_tried) { s_tried = true; Load(); } return s_fsr1Rcas; } }
        internal static Material RtLightingMaterial { get { if (!s_tried) { s_tried = true; Load(); } return s_litMaterial; } }
        internal static Material RtWaterMaterial { get { if (!s_tried) { s_tried = true; Load(); } return s_waterMaterial; } }
        internal static Material RtShadowMaterial { get { if (!s_tried) { s_tried = true; Load(); } return s_rtMaterial; } }
        internal static Material Material { get { if (!s_tried) { s_tried = true; Load(); } return s_material; } }
        /// <summary>
        /// Empty both before the first load and after a successful one.
        /// </summary>
        internal static string Why { get; private set; } = "";
        internal static string RtWhy { get; private set; } = "";
        internal static string LitWhy { get; private set; } = "";
        internal static string Fsr1Why { get; private set; } = "";

        static void Load()
        {
            // Only Windows and Linux players get a bundle; the name becomes the resource suffix,
            // so the editor and all other platforms end up here with null.
            string os = Application.platform == RuntimePlatform.WindowsPlayer ? "windows"
                      : Application.platform == RuntimePlatform.LinuxPlayer ? "linux"
                      : null;
            // This return comes before the try, so no warning is logged for an unsupported
            // platform.
            if (os == null) { Why = "no depth-copy shader for " + Application.platform; RtWhy = "no shader for " + Application.platform; LitWhy = RtWhy; Fsr1Why = RtWhy; return; }
            AssetBundle bundle = null;
            try
            {
                byte[] data;
                using (Stream src = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("GraphicsOverdrive.Native.Bundles.depthcopy." + os))
                {
                    if (src == null) { Why = "depth-copy shader missing from the DLL"; RtWhy = Why; LitWhy = Why; Fsr1Why = "FSR 1 shaders missing from the DLL"; return; }
                    // Read may return fewer bytes than asked for, so the loop fills the buffer in
                    // chunks and stops early if the stream ends.
                    data = new byte[src.Length];
                    int off = 0;
                    while (off < data.Length)
                    {
                        int n = src.Read(data, off, data.Length - off);
                        if (n <= 0) break;
                        off += n;
                    }
                }
                bundle = AssetBundle.LoadFromMemory(data);
                if (bundle == null) { Why = "depth-copy shader bundle could not be loaded"; RtWhy = Why; LitWhy = Why; Fsr1Why = "FSR 1 shader bundle could not be loaded"; return; }

                // FSR 1 upscaler - an EASU and an RCAS pass.
                var easuSh = bundle.LoadAsset<Shader>("GraphicsOverdriveFsr1Easu");
                var rcasSh = bundle.LoadAsset<Shader>("GraphicsOverdriveFsr1Rcas");
                // Both passes are needed; if either is missing or unsupported, neither FSR
                // material is created.
                if (easuSh == null || rcasSh == null)
                    Fsr1Why = "FSR 1 shaders not found in the bundle";
                else if (!easuSh.isSupported || !rcasSh.isSupported)
                    Fsr1Why = "FSR 1 shaders cannot run on " + SystemInfo.graphicsDeviceType;
                else
                {
                    var m = new Material(easuSh); m.name = "GO FSR 1 upscaling";
                    // HideAndDontSave keeps the material out of the hierarchy, out of saved scenes
                    // and safe from unused-asset unloading.
                    m.hideFlags = HideFlags.HideAndDontSave; s_fsr1Easu = m;
                    var r = new Material(rcasSh); r.name = "GO FSR 1 sharpening";
                    r.hideFlags = HideFlags.HideAndDontSave; s_fsr1Rcas = r;
                    Fsr1Why = "";
                }

                var extLit = bundle.LoadAsset<Shader>("GraphicsOverdriveRtLighting");
                if (extLit == null || !extLit.isSupported)
                    LitWhy = extLit == null ? "ray-traced lighting shader not found in the bundle" : "ray-traced lighting shader cannot run on " + SystemInfo.graphicsDeviceType;
                else
                {
                    var lm = new Material(extLit); lm.name = "GO ray-traced lighting";
                    lm.hideFlags = HideFlags.HideAndDontSave; s_litMaterial = lm; LitWhy = "";
                }

                // The water reflections are drawn by a quad in front of the camera with this
                // material; without it they run after the transparent pass instead.
                var extWater = bundle.LoadAsset<Shader>("GraphicsOverdriveRtWater");
                // Water has no reason string, so when its shader is missing or unsupported the
                // material just stays null.
                if (extWater != null && extWater.isSupported)
                {
                    var wm = new Material(extWater); wm.name = "GO ray-traced water";
                    wm.hideFlags = HideFlags.HideAndDontSave; s_waterMaterial = wm;
                }

                var ext = bundle.LoadAsset<Shader>("GraphicsOverdriveRtShadow");
                if (ext == null || !ext.isSupported)
                    RtWhy = ext == null ? "ray-traced shadow shader not found in the bundle" : "ray-traced shadow shader cannot run on " + SystemInfo.graphicsDeviceType;
                else
                {
                    var m = new Material(ext); m.name = "GO ray-traced shadows";
                    m.hideFlags = HideFlags.HideAndDontSave; s_rtMaterial = m; RtWhy = "";
                }

                // Depth copy is built last, so its early return only skips the success log; the
                // other materials are already in place.
                var sh = bundle.LoadAsset<Shader>("GraphicsOverdriveDepthCopy");
                if (sh == null || !sh.isSupported)
                {
                    Why = sh == null ? "depth-copy shader not found in its bundle" : "depth-copy shader cannot run on " + SystemInfo.graphicsDeviceType;
                    return;
                }
                var mat = new Material(sh);
                mat.name = "GO depth copy";
                mat.hideFlags = HideFlags.HideAndDontSave;
                s_material = mat;
                Why = "";
                Plugin.LogInfo("[Native] Depth copy shader loaded (" + os + ", " + SystemInfo.graphicsDeviceType + ")");
            }
            catch (System.Exception e)
            {
                Why = "depth-copy shader failed to load: " + e.Message;
                // Reasons are overwritten only for features whose materials were not yet built
                // when the exception hit.
                if (s_rtMaterial == null) RtWhy = Why;
                if (s_litMaterial == null) LitWhy = Why;
                if (s_fsr1Easu == null) Fsr1Why = "FSR 1 shaders failed to load: " + e.Message;
            }
            finally
            {
                // Passing false frees the bundle but keeps the shaders and materials already
                // loaded from it alive.
                if (bundle != null) bundle.Unload(false);
                // Runs after the early returns inside the try too, so any depth-copy failure past
                // the platform check is logged once.
                if (Why.Length > 0) Plugin.LogWarning("[Native] " + Why);
            }
        }
    }
}
