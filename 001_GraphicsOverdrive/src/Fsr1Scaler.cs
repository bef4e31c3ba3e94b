/*
 * Replaces the game's own stretch of its low-resolution 3D image with an FSR 1 pass, but only when
 * the config picks FSR 1 and native backend 0 is selected. Tick re-decides this on every call.
 * Wanted checks the settings, FindCamera locates the game's UpscaledFrameBuffer and its camera,
 * and the game's render texture must be smaller than the screen. Apply then points each subscribed
 * scaler's RawImage at one of two things. Without sharpening it uses the game texture drawn with
 * the EASU material. With sharpening it uses an output-sized texture that OnPreCull fills through
 * EASU and that the UI draws with RCAS. Release undoes all of this whenever the conditions lapse,
 * after a failure, and on Shutdown.
 */
using System;
using GraphicsOverdrive.Native;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GraphicsOverdrive;

public static class Fsr1Scaler
{
    /// <summary>
    /// The game's buffer component. Once FindCamera finds it, it stays cached, so the scene search
    /// stops.
    /// </summary>
    private static UpscaledFrameBuffer ufb;
    /// <summary>
    /// The camera FindCamera wants the pass on. Cam below is the camera the command buffer is
    /// actually attached to, and Apply detaches from Cam before switching when the two differ.
    /// </summary>
    private static Camera wantCam;
    private static Camera Cam;
    private static CommandBuffer upscaleCb;
    /// <summary>
    /// True while upscaleCb is attached to Cam at AfterEverything. Detach clears it.
    /// </summary>
    private static bool upscaleAttached;
    /// <summary>
    /// Keeps OnPreCull from being added to Camera.onPreCull more than once.
    /// </summary>
    private static bool hooked;
    /// <summary>
    /// Set only by the catch in Tick and never cleared in this class. After one exception, Tick
    /// returns at once on every later call.
    /// </summary>
    private static bool failed;
    /// <summary>
    /// Output-sized target that holds the EASU result while sharpening. It is null when sharpening
    /// is off and after Release.
    /// </summary>
    private static RenderTexture mid;
    /// <summary>
    /// Unscaled time before which FindCamera won't search the scene again. This limits
    /// FindAnyObjectByType to about one call per second while nothing is found.
    /// </summary>
    private static float nextCameraSearch;

    public static bool IsActive { get; private set; }
    public static int RenderWidth { get; private set; }
    public static int RenderHeight { get; private set; }
    public static int OutputWidth { get; private set; }
    public static int OutputHeight { get; private set; }
    public static bool Sharpening { get; private set; }
    public static RenderTexture Upscaled => mid;

    /// <summary>
    /// False when the filter entry is null, when the filter isn't FSR1, or when any native backend
    /// other than 0 is selected.
    /// </summary>
    public static bool Chosen =>
        GraphicsConfig.UpscaleFilter != null
        && GraphicsConfig.UpscaleFilter.Value == GraphicsConfig.GameScalerFilter.FSR1
        && NativeUpscaler.SelectedBackend == 0;

    /// <summary>
    /// Both shader materials must exist. Otherwise Wanted reports the reason from Why.
    /// </summary>
    public static bool Available =>
        DepthCopy.Fsr1EasuMaterial != null &&
        DepthCopy.Fsr1RcasMaterial != null;

    public static string Why => DepthCopy.Fsr1Why;

    public static string StatusLine { get; private set; } = "";

    public enum Pick { Vanilla, Fsr1, Fsr3, Dlss }
    /// <summary>
    /// Backends 1 and 2 win over the filter setting. Any other value falls back to Chosen, which
    /// itself needs backend 0, so for example backend 3 reads as Vanilla.
    /// </summary>
    public static Pick Picked
    {
        get
        {
            switch (NativeUpscaler.SelectedBackend)
            {
                case 1: return Pick.Fsr3;
                case 2: return Pick.Dlss;
            }
            return Chosen ? Pick.Fsr1 : Pick.Vanilla;
        }
    }

    /// <summary>
    /// Fsr3 and Dlss only change the Scaler choice and leave the filter untouched. Vanilla and Fsr1
    /// reset the Scaler to Vanilla and then set the filter to Game or FSR1.
    /// </summary>
    public static void Choose(Pick pick)
    {
        switch (pick)
        {
            case Pick.Fsr3:
                if (GraphicsConfig.Scaler != null)
                    GraphicsConfig.Scaler.Value = GraphicsConfig.ScalerChoice.FSR3;
                return;
            case Pick.Dlss:
                if (GraphicsConfig.Scaler != null)
                    GraphicsConfig.Scaler.Value = GraphicsConfig.ScalerChoice.DLSS;
                return;
        }

        if (GraphicsConfig.Scaler != null)
            GraphicsConfig.Scaler.Value = GraphicsConfig.ScalerChoice.Vanilla;
        GraphicsConfig.UpscaleFilter.Value =
            pick == Pick.Fsr1 ? GraphicsConfig.GameScalerFilter.FSR1 : GraphicsConfig.GameScalerFilter.Game;
    }

    /// <summary>
    /// Each call decides from scratch. When a condition fails, Release runs and the reason becomes
    /// StatusLine, so switching the pass off needs no separate call.
    /// </summary>
    public static void Tick()
    {
        if (failed || GraphicsConfig.UpscaleFilter == null) return;

        try
        {
            RenderTexture game = null;
            string why;
            bool want = Wanted(out why);
            if (want && !FindCamera()) { want = false; why = "FSR 1 waits for the game camera"; }
            if (want)
            {
                game = GameFrameBuffer.RenderTextureOf(ufb);
                // FSR 1 only enlarges. A game texture as wide or as tall as the screen turns the
                // pass off, for example 1920x1080 on a 1920x1080 screen, or 1920x900 on the same
                // screen.
                if (game == null || game.width >= Screen.width || game.height >= Screen.height)
                {
                    want = false;
                    why = "FSR 1 waits for a 3D render scale below 100 (it only scales up)";
                }
            }

            if (want) Apply(game);
            else
            {
                Release();
                StatusLine = why;
            }
        }
        catch (Exception e)
        {
            // Latching off keeps a lasting error from repeating on every call. Release is wrapped
            // so that a second exception can't escape the handler.
            failed = true;
            try { Release(); } catch (Exception) { }
            StatusLine = "FSR 1 failed: " + e.Message;
            Plugin.LogWarning("[FSR 1] " + e + " - the game's own stretch takes over again.");
        }
    }

    public static void Shutdown()
    {
        try { Release(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Checks the conditions in order and returns the first reason found. When FSR 1 isn't chosen
    /// at all, the reason stays empty.
    /// </summary>
    private static bool Wanted(out string why)
    {
        why = "";
        if (!Chosen) return false;
        if (!GraphicsConfig.MasterEnable.Value)
        { why = "Graphics Overdrive is switched off"; return false; }
        if (!GameFrameBuffer.Available)
        { why = "the game's 3D-resolution code has changed"; return false; }
        if (NativeUpscaler.IsActive)
        { why = "FSR 1 waits for the other scaler to stop"; return false; }
        if (!Available)
        { why = Why; return false; }
        return true;
    }

    private static bool FindCamera()
    {
        // Searches only while no buffer is cached and the one-second pause has passed.
        if (ufb == null && Time.unscaledTime >= nextCameraSearch)
        {
            nextCameraSearch = Time.unscaledTime + 1f;
            ufb = UnityEngine.Object.FindAnyObjectByType<UpscaledFrameBuffer>();
        }
        if (ufb == null) return false;

        Camera camera = GameFrameBuffer.CameraOf(ufb);
        // Prefers the camera stored in the game's buffer and falls back to a Camera on the same
        // object.
        wantCam = camera != null ? camera : ufb.GetComponent<Camera>();
        return wantCam != null;
    }

    /// <summary>
    /// Writes _GoSrcSize as (w, h, 1/w, 1/h), so 1280x720 gives (1280, 720, 1/1280, 1/720). Writes
    /// _GoParams as (1 if the colour space is linear, sharpen flag, the inverse of that flag, 0).
    /// </summary>
    private static void SetSource(Material easu, int width, int height, bool sharpen)
    {
        easu.SetVector(SrcSizeId, new Vector4(width, height, 1f / width, 1f / height));
        easu.SetVector(ParamsId, new Vector4(
            QualitySettings.activeColorSpace == ColorSpace.Linear ? 1f : 0f,
            sharpen ? 1f : 0f,
            sharpen ? 0f : 1f,
            0f));
    }

    private static void Apply(RenderTexture rt)
    {
        Material easu = DepthCopy.Fsr1EasuMaterial;
        Material rcas = DepthCopy.Fsr1RcasMaterial;
        float sharpness = Mathf.Clamp01(GraphicsConfig.Fsr1Sharpness.Value);
        // Sharpness at or below 0.0005 counts as off. That drops the intermediate texture and lets
        // the UI draw the game texture through EASU directly.
        bool sharpen = sharpness > 0.0005f;

        int outW = Screen.width, outH = Screen.height;
        SetSource(easu, rt.width, rt.height, sharpen);

        if (sharpen)
        {
            // Re-created only when missing or when the screen size no longer matches, for example
            // after a resolution change.
            if (mid == null || mid.width != outW || mid.height != outH)
            {
                ReleaseMid();
                // Uses 10-bit colour channels when the platform supports them and 8-bit otherwise.
                RenderTextureFormat format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB2101010)
                    ? RenderTextureFormat.ARGB2101010
                    : RenderTextureFormat.ARGB32;
                mid = new RenderTexture(outW, outH, 0, format, RenderTextureReadWrite.Linear)
                {
                    name = "GO FSR 1 upscaled",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false,
                    hideFlags = HideFlags.HideAndDontSave
                };
                mid.Create();
            }
            rcas.SetVector(SrcSizeId, new Vector4(outW, outH, 1f / outW, 1f / outH));
            // The second component maps sharpness s to 2^(-2(1 - s)). So s = 1 gives 1, s = 0.5
            // gives 0.5, and s close to 0 approaches 0.25.
            rcas.SetVector(ParamsId, new Vector4(
                QualitySettings.activeColorSpace == ColorSpace.Linear ? 1f : 0f,
                Mathf.Pow(2f, -2f * (1f - sharpness)),
                1f,
                0f));
        }
        else
        {
            ReleaseMid();
        }

        // Removes the buffer from the old camera before switching. Otherwise it would stay
        // attached there and upscaleAttached would no longer describe Cam.
        if (Cam != wantCam)
        {
            Detach();
            Cam = wantCam;
        }
        if (upscaleCb == null)
            upscaleCb = new CommandBuffer { name = "GO FSR 1 upscale" };
        // Attaching happens once per camera. The buffer's contents are rebuilt in OnPreCull.
        if (!upscaleAttached)
        {
            Cam.AddCommandBuffer(CameraEvent.AfterEverything, upscaleCb);
            upscaleAttached = true;
        }
        if (!hooked) { Camera.onPreCull += OnPreCull; hooked = true; }

        // Saved so the log line is written only when the pass turns on, not on every Apply.
        bool was = IsActive;
        IsActive = true;
        // Sharpening must be set before Show runs, because Show reads it to choose mid and RCAS
        // over the game texture and EASU.
        Sharpening = sharpen;
        RenderWidth = rt.width; RenderHeight = rt.height;
        OutputWidth = outW; OutputHeight = outH;

        foreach (FrameBufferScaler scaler in GameFrameBuffer.Subscribers(ufb))
            Show(scaler, rt);

        StatusLine = rt.width + "x" + rt.height + " to " + outW + "x" + outH + (sharpen ? "" : ", sharpening off");

        if (!was)
            Plugin.LogInfo(string.Format(
                "[FSR 1] on: {0} ({1})",
                StatusLine, SystemInfo.graphicsDeviceType));
    }

    private static void Show(FrameBufferScaler scaler, RenderTexture rt)
    {
        RawImage image = scaler != null ? GameFrameBuffer.RawImageOf(scaler) : null;
        if (image == null) return;

        Texture texture = Sharpening ? mid : rt;
        Material material = Sharpening ? DepthCopy.Fsr1RcasMaterial : DepthCopy.Fsr1EasuMaterial;
        if (!ReferenceEquals(image.texture, texture))
            image.texture = texture;
        if (!ReferenceEquals(image.material, material))
            image.material = material;
    }

    /// <summary>
    /// Re-applies the pass to one scaler that has just received a new buffer. It refreshes the EASU
    /// source size and the reported render size from the game's current texture. If that texture is
    /// no longer smaller than the screen, it only strips this class's material from the image.
    /// </summary>
    public static void OnScalerBufferCreated(FrameBufferScaler scaler)
    {
        if (!IsActive || ufb == null || scaler == null) return;

        RenderTexture game = GameFrameBuffer.RenderTextureOf(ufb);
        if (game == null || game.width >= Screen.width || game.height >= Screen.height)
        {
            RawImage image = GameFrameBuffer.RawImageOf(scaler);
            if (image != null && Ours(image.material))
                image.material = null;
            return;
        }

        SetSource(DepthCopy.Fsr1EasuMaterial, game.width, game.height, Sharpening);
        RenderWidth = game.width;
        RenderHeight = game.height;
        Show(scaler, game);
    }

    private static void OnPreCull(Camera cam)
    {
        // Runs for every camera's cull, so it filters to Cam. The buffer is cleared first, so a
        // stale blit never runs once sharpening or the pass is off.
        if (upscaleCb == null || cam == null || cam != Cam) return;
        upscaleCb.Clear();
        if (!IsActive || !Sharpening || mid == null) return;

        RenderTexture source = cam.targetTexture;
        Material easu = DepthCopy.Fsr1EasuMaterial;
        if (source == null || easu == null) return;

        // The camera's target can differ from the texture Apply last saw, so the EASU source size
        // is set again from it.
        SetSource(easu, source.width, source.height, true);
        // Draws the camera's low-resolution target through EASU into mid, which the RawImage then
        // shows with RCAS.
        upscaleCb.Blit(source, (RenderTargetIdentifier)mid, easu);
    }

    private static bool Ours(Material material) =>
        material != null
        && (ReferenceEquals(material, DepthCopy.Fsr1EasuMaterial)
            || ReferenceEquals(material, DepthCopy.Fsr1RcasMaterial));

    private static void Detach()
    {
        if (upscaleAttached && Cam != null && upscaleCb != null)
            Cam.RemoveCommandBuffer(CameraEvent.AfterEverything, upscaleCb);
        upscaleAttached = false;
        Cam = null;
    }

    private static void ReleaseMid()
    {
        if (mid == null) return;
        mid.Release();
        UnityEngine.Object.Destroy(mid);
        mid = null;
    }

    /// <summary>
    /// Order matters here. The image loop compares textures against mid, so ReleaseMid must run
    /// after it. Images lose their material and get the game's texture back only if they still hold
    /// this class's ones.
    /// </summary>
    private static void Release()
    {
        Detach();

        if (hooked) { Camera.onPreCull -= OnPreCull; hooked = false; }

        if (upscaleCb != null) upscaleCb.Clear();

        if (IsActive && ufb != null)
        {
            RenderTexture game = GameFrameBuffer.RenderTextureOf(ufb);
            foreach (FrameBufferScaler scaler in GameFrameBuffer.Subscribers(ufb))
            {
                RawImage image = scaler != null ? GameFrameBuffer.RawImageOf(scaler) : null;
                if (image == null) continue;
                if (Ours(image.material))
                    image.material = null;
                if (mid != null && ReferenceEquals(image.texture, mid))
                    image.texture = game;
            }
        }

        ReleaseMid();

        if (IsActive)
            Plugin.LogInfo("[FSR 1] off");

        IsActive = false;
        Sharpening = false;
    }

    private static readonly int SrcSizeId = Shader.PropertyToID("_GoSrcSize");
    private static readonly int ParamsId = Shader.PropertyToID("_GoParams");
}
