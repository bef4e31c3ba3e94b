using BepInEx.Bootstrap;
using GraphicsOverdrive.Presentation;
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
  // Upscaling and frame generation through the native router. A command buffer on the game camera
  // feeds the color, depth and motion images; the status of the router and of the presenter is
  // polled about once a second. A failure switches the backend off and shows the error; Vanilla
  // then runs the game's own scaler.
  public static partial class NativeUpscaler
  {
    public static bool IsActive { get; private set; }
    public static bool FrameGenActive { get; private set; }
    public static string StatusLine { get; private set; } = "";
    public static string FrameGenStatusLine { get; private set; } = "";
    public static string HudlessReason { get; private set; } = "";

    public static float FrameGenRealFps { get; private set; }
    public static float FrameGenGeneratedFps { get; private set; }

    // The size the upscaler is rendering at, as measured from the camera's color texture.
    public static int RenderWidth { get; private set; }
    public static int RenderHeight { get; private set; }

    public static int OutputWidth { get; private set; }
    public static int OutputHeight { get; private set; }

    /// <summary>
    /// The feed runs while either backend is on; both share its depth and motion inputs.
    /// </summary>
    private static bool FeedWanted => IsActive || FrameGenActive;

    // 0 = none (Vanilla), 1 = FSR 3, 2 = DLSS.
    public static int SelectedBackend
    {
      get
      {
        if (GraphicsConfig.Scaler == null) return 0;
        switch (GraphicsConfig.Scaler.Value)
        {
          case GraphicsConfig.ScalerChoice.FSR3: return 1;
          case GraphicsConfig.ScalerChoice.DLSS: return 2;
          default: return 0;
        }
      }
    }

    // 0 = none, 1 = FSR 3, 2 = DLSS.
    public static int SelectedFrameGen
    {
      get
      {
        if (GraphicsConfig.NativeFrameGeneration == null) return 0;
        switch (GraphicsConfig.NativeFrameGeneration.Value)
        {
          case GraphicsConfig.FrameGenChoice.FSR3: return 1;
          case GraphicsConfig.FrameGenChoice.DLSS: return 2;
          default: return 0;
        }
      }
    }

    // Set in the environment when NVIDIA Smooth Motion was requested for this session.
    public static bool SmoothMotionRequested =>
      Environment.GetEnvironmentVariable("NVPRESENT_ENABLE_SMOOTH_MOTION") == "1";

    private static UpscaledFrameBuffer s_ufb;
    private static Camera s_cam;
    private static CommandBuffer s_cb;
    private static RenderTexture s_color, s_depth, s_motion, s_output;
    private static RenderTexture s_hudless;
    private static nint s_colorPtr, s_depthPtr, s_motionPtr, s_outputPtr, s_hudlessPtr;
    private static nint s_blocks;
    private static int s_blockSize, s_frame;
    private static bool s_hooked;
    private static DepthTextureMode s_savedDepthMode;
    private static Vector3 s_lastPos;
    private static Quaternion s_lastRot;

    // Camera cuts: a jump in position or a turn faster than a person can turn.
    private const float CutDistance = 8f, CutAngle = 50f;
    private static bool s_haveLast;
    private static Matrix4x4 s_prevViewProj;
    private static bool s_havePrevViewProj;

    private static float s_nextPoll, s_nextCameraSearch;
    private static string s_failedKey, s_fgFailedKey, s_activeKey;
    private static bool s_stopPending, s_stopIssued;
    private static bool s_ready;
    private static int s_warmup, s_issuedFrames;
    private static bool s_swapPending;
    private static long s_fgLastReal, s_fgLastGenerated;
    private static float s_nextShapeCheck, s_nextIdlePoll, s_fgLastTime;
    private static string s_failure = "", s_fgFailure = "", s_shapeProblem = "";

    private const string GameCodeChanged =
      "the game's 3D-resolution code has changed (Graphics Overdrive needs an update)";
    /// <summary>
    /// Bits of FrameParams.flags; the frame generation bits in FgFlag start at bit 8, so the two
    /// sets do not overlap.
    /// </summary>
    private const uint FlagReset = 1u, FlagDepthInverted = 4u;

    private const uint FgFlagInputsFlipY = 1u << 8, FgFlagHudlessFlipY = 1u << 10;
    private const int RingSize = 4;

    #region Lifecycle

    // Run every frame from GraphicsController: brings the feed and the wanted backend up to date.
    public static void Tick()
    {
      if (GraphicsConfig.Scaler == null) return; // setting defaults not bound yet

      try
      {
        // While frame generation is off, the presenter's state is refreshed every two seconds.
        if (!FrameGenActive && NativeBridge.FgPresenterLoaded &&
            Time.unscaledTime >= s_nextIdlePoll)
        {
          s_nextIdlePoll = Time.unscaledTime + 2f;
          NativeBridge.RefreshFrameGen();
        }

        // The teardown waits until the stop has been issued on the render side, so the command
        // buffer is not released while it is still being used.
        if (s_stopPending && s_stopIssued) FinishStop();

        string key = SettingsKey();
        // A setting change shows in the status line shortly after.
        if (IsActive && key != s_activeKey) s_nextPoll = Time.unscaledTime + 0.25f;
        s_activeKey = key;

        bool wanted = WantedUpscaler(out string why);
        bool wantedFg = WantedFrameGen(out string whyFg);

        if ((wanted | wantedFg) && !FindCamera())
        {
          // The patcher is on but the camera is not up yet (early frames).
          if (wanted) { wanted = false; why = "waiting for the game camera"; }
          if (wantedFg) { wantedFg = false; whyFg = "waiting for the game camera"; }
        }

        if (wanted && !IsActive) ActivateUpscaler();
        else if (!wanted && IsActive) DeactivateUpscaler(why);

        if (wantedFg && !FrameGenActive) ActivateFrameGen();
        else if (!wantedFg && FrameGenActive) DeactivateFrameGen(whyFg);

        if (!IsActive) StatusLine = why;   // the backend's reason only while it is the visible state
        if (!FrameGenActive) FrameGenStatusLine = whyFg;

        // Without an active backend the feed detaches: at once when the camera is gone, otherwise
        // once the pending stop has been issued.
        if (!FeedWanted)
        {
          // With the camera gone, nothing is left to render the stop, so the feed is torn down at
          // once. With the camera still there, the stop is only marked and FinishStop runs on a
          // later tick, after s_stopIssued is set.
          if (s_cb != null && (s_cam == null)) FinishStop();
          else if (s_cb != null && !s_stopPending) { s_stopPending = true; s_stopIssued = false; }
          NativeMipBias.Tick(active: false, 0f);
          return;
        }
        if (!EnsureFeed()) return;

        // The sizes follow the window (the upscaler output can also be larger than the window).
        if (IsActive)
        {
          UpdateSizes();
          // UpdateSizes can call Fail, which deactivates the upscaler; with frame generation also
          // off, nothing is left to feed this tick.
          if (!FeedWanted) return; // UpdateSizes failed -> upscaler deactivated
        }

        // Runs after UpdateSizes so the textures are sized from this frame's output size.
        s_ready = EnsureTextures();

        if (s_swapPending)
        {
          s_swapPending = false;
          // The swap waits until EnsureTextures has reallocated s_output, so the raw images always
          // point at the current texture.
          SwapRawImages(); // on the main thread, frame-synchronous
          s_nextPoll = 0f;
        }

        if (Time.unscaledTime >= s_nextPoll) Poll();

        NativeMipBias.Tick(IsActive, IsActive ? CurrentMipBias() : 0f);
      }
      catch (Exception ex)
      {
        // Never let the feed break the game loop.
        if (IsActive) Fail("unexpected error: " + ex.Message);
        if (FrameGenActive) FailFrameGen("unexpected error: " + ex.Message);
      }
    }

    public static void Shutdown()
    {
      if (IsActive) DeactivateUpscaler("shutting down");
      if (FrameGenActive) DeactivateFrameGen("shutting down");
      FinishStop();
      if (s_hooked) { Camera.onPreCull -= OnPreCull; Camera.onPostRender -= OnPostRender; s_hooked = false; }
      if (s_blocks != IntPtr.Zero) { Marshal.FreeHGlobal(s_blocks); s_blocks = IntPtr.Zero; }
    }

    private static string SettingsKey()
    {
      // Only the scaler settings are in this key, so frame generation changes never clear an
      // upscaler failure.
      return
        $"{GraphicsConfig.Scaler.Value}|{GraphicsConfig.UpscalerQuality.Value}|" +
        $"{GraphicsConfig.UpscalerOutputScalePercent.Value}|{GraphicsConfig.DlssPreset.Value}|" +
        $"{CustomScalePercent}";
    }

    // 0 = a mode from the quality setting; 20..99 = a custom render scale in percent of the output.
    public static int CustomScalePercent
    {
      get
      {
        if (SelectedBackend != 1 || GraphicsConfig.CustomRenderScalePercent == null) return 0;
        // Values of 100 or more mean no custom scale (0); anything from 99 down is clamped into
        // 20..99. For example, 10 becomes 20.
        int p = GraphicsConfig.CustomRenderScalePercent.Value;
        if (p >= 100) return 0;
        return Mathf.Clamp(p, 20, 99);
      }
    }

    public static string ModeLabel => CustomScalePercent > 0
      ? $"render scale {CustomScalePercent}%"
      : GraphicsConfig.UpscalerQuality.Value.ToString();

    private static string FrameGenKey() => $"{GraphicsConfig.NativeFrameGeneration.Value}";

    // Which upscaler is wanted (and what to show while it is not active).
    private static bool WantedUpscaler(out string why)
    {
      int backend = SelectedBackend;
      if (backend == 0) { why = "Vanilla scaling (the game's own scaler)"; return false; }
      if (!GraphicsConfig.MasterEnable.Value)
        { why = "Graphics Overdrive is switched off"; return false; }
      if (!GameFrameBuffer.Available) { why = GameCodeChanged; return false; }
      if (!NativeBridge.Loaded) { why = $"{NativeOptions.UpscalerNames} unavailable: {NativeBridge.Unavailable}"; return false; }
      var info = NativeBridge.GetBackend(backend);
      if (info == null) { why = backend == 2 ? "DLSS is not installed (the optional DLSS add-on)" : "FSR 3 is missing from the router"; return false; }
      if (!info.Usable) { why = $"{info.Name} cannot run on this PC: {info.Why}"; return false; }
      if (s_failedKey != null)
      {
        if (s_failedKey == SettingsKey()) { why = $"{info.Name} stopped: {s_failure} (change a scaler setting to try again)"; return false; }
        // Any change to SettingsKey clears the failure, so a retry needs a settings change and a
        // failed mode is not reopened every frame.
        s_failedKey = null; // the user changed the settings: try again
      }
      why = "";
      return true;
    }

    // Which frame generation is wanted. Smooth Motion is the driver's business, not ours.
    private static bool WantedFrameGen(out string why)
    {
      var choice = GraphicsConfig.NativeFrameGeneration.Value;
      if (choice == GraphicsConfig.FrameGenChoice.Off) { why = "off"; return false; }
      if (choice == GraphicsConfig.FrameGenChoice.NvidiaSmoothMotion)
      {
        why = SmoothMotionRequested
          ? "NVIDIA Smooth Motion: requested from the NVIDIA driver this session"
          : "NVIDIA Smooth Motion: applies at the next game start";
        return false;
      }

      if (!GraphicsConfig.MasterEnable.Value)
        { why = "Graphics Overdrive is switched off"; return false; }
      if (!GameFrameBuffer.Available) { why = GameCodeChanged; return false; }
      if (!NativeBridge.Loaded) { why = $"needs the Native Door: {NativeBridge.Unavailable}"; return false; }
      if (!NativeBridge.FgPresenterLoaded) { why = FrameGenLayerReason(); return false; }
      if (!FrameGenActive)
      {
        // The display shape is checked at most twice a second.
        if (Time.unscaledTime >= s_nextShapeCheck)
        {
          s_nextShapeCheck = Time.unscaledTime + 0.5f;
          s_shapeProblem = DisplayResolutionGuard.FrameGenShapeProblem();
        }

        if (s_shapeProblem.Length > 0) { why = s_shapeProblem; return false; }
      }

      int backend = SelectedFrameGen;
      string name = backend == 2 ? "DLSS Frame Generation" : "FSR 3 frame generation";
      if (DepthCopy.Material == null)
        { why = $"{name} needs the scene's depth: {DepthCopy.Why}"; return false; }
      if (NativeBridge.FrameGen.Backends.TryGetValue(backend, out var info) && !info.Usable)
        { why = $"{name} cannot run on this PC: {info.Why}"; return false; }
      if (s_fgFailedKey != null)
      {
        if (s_fgFailedKey == FrameGenKey()) { why = $"{name} stopped: {s_fgFailure} (pick another frame generation setting to try again)"; return false; }
        s_fgFailedKey = null;
      }

      why = "";
      return true;
    }

    // Why the frame generation layer is not loaded in this session.
    private static string FrameGenLayerReason()
    {
      if (NativeBridge.DoorStage == "reduced")
        return $"needs a game restart: this start was a reduced one ({NativeBridge.DoorStageNote})";
      if (SmoothMotionRequested)
        return "needs a game restart: NVIDIA Smooth Motion (the driver's own frame generation) was on at game start";
      if (GraphicsConfig.NativeFrameGenPreload != null && !GraphicsConfig.NativeFrameGenPreload.Value)
        return "needs a game restart: the frame generation layer was not loaded at game start ([Native] FrameGenPreload is off)";
      return "needs a game restart: the frame generation layer is not loaded this session (details: patcher.log in BepInEx/cache/GraphicsOverdrive/vulkan)";
    }
    #endregion

    #region Feed

    // The upscaler's camera is the one that renders into the game's own buffer. Searched on demand
    // (rate-limited; the buffer appears and disappears with the scene).
    private static bool FindCamera()
    {
      if (!GameFrameBuffer.Available) return false;
      // FindAnyObjectByType scans the whole scene, so the search runs at most once a second while
      // the buffer is missing.
      if (s_ufb == null && Time.unscaledTime >= s_nextCameraSearch)
      {
        s_nextCameraSearch = Time.unscaledTime + 1f;
        s_ufb = UnityEngine.Object.FindAnyObjectByType<UpscaledFrameBuffer>();
      }

      if (s_ufb == null) return false;
      var cam = GameFrameBuffer.CameraOf(s_ufb);
      var target = cam != null ? cam : s_ufb.GetComponent<Camera>();
      if (target == null) return false;

      // The old feed is torn down before the new camera is taken, so the command buffer and depth
      // mode are never left on a camera that is no longer used.
      if (s_cam != null && target != s_cam) FinishStop(); // a new camera (scene change): new feed
      return true;
    }

    private static void Fail(string reason)
    {
      s_failure = reason;
      // The failure is tied to the exact settings it happened under; WantedUpscaler refuses to
      // restart until SettingsKey differs.
      s_failedKey = SettingsKey();
      Plugin.LogWarning($"[Upscaler] {reason} - the game's own scaler takes over again.");
      if (IsActive) DeactivateUpscaler(reason);
    }

    private static void FailFrameGen(string reason)
    {
      s_fgFailure = reason;
      // The same as Fail, keyed to the frame generation choice only, so scaler changes do not
      // retry frame generation.
      s_fgFailedKey = FrameGenKey();
      Plugin.LogWarning($"[FrameGen] {reason} - frame generation stops.");
      if (FrameGenActive) DeactivateFrameGen(reason);
    }

    private static void ActivateUpscaler()
    {
      IsActive = true;
      s_ready = false; // the textures are registered anew
      // Math.Max keeps a longer warm-up that is already running; it is never cut short when both
      // backends start together.
      s_warmup = Math.Max(s_warmup, 2);
      s_issuedFrames = 0;
      s_swapPending = false;
      s_haveLast = false; // no cut judgement across a session boundary
      s_nextPoll = Time.unscaledTime + 1f;
      StatusLine = $"{NativeBridge.GetBackend(SelectedBackend)?.Name} {ModeLabel}: starting";

      UpdateSizes();
      // Asks for the settings to be applied again, so the game's own scaler stops sizing the
      // buffer; UpdateSizes now sets TargetVertical.
      GraphicsController.RequestApply(); // the render-target size is ours now (no FSR 1 remapping)
      Plugin.LogInfo($"[Upscaler] {NativeBridge.GetBackend(SelectedBackend)?.Name} {ModeLabel} on: output {OutputWidth}x{OutputHeight}, output scale {GraphicsConfig.UpscalerOutputScalePercent.Value}%");
    }

    private static void DeactivateUpscaler(string reason)
    {
      IsActive = false;
      s_swapPending = false;
      StatusLine = reason;

      // The adjusted projection belongs to the upscaled rendering only.
      if (s_cam != null) s_cam.ResetProjectionMatrix();

      // The raw images are pointed back at the game's texture before s_output is released, so no
      // UI image is left on a destroyed texture.
      RestoreRawImages();
      Release(ref s_output, ref s_outputPtr);

      Release(ref s_hudless, ref s_hudlessPtr);
      // s_color is the game's own buffer: only the reference is dropped, since destroying it would
      // break the game's rendering.
      s_color = null; s_colorPtr = IntPtr.Zero; // the game's own texture, not released here

      GraphicsController.RestoreRenderScale();
      GraphicsController.RequestApply();
      NativeMipBias.RestoreAll();
      Plugin.LogInfo($"[Upscaler] off: {reason}");
    }

    private static void ActivateFrameGen()
    {
      FrameGenActive = true;
      // The textures are registered anew for the frame generation.
      s_ready = false;
      s_warmup = Math.Max(s_warmup, 2);
      s_havePrevViewProj = false;
      s_haveLast = false;
      s_fgLastTime = 0f;
      s_nextPoll = Time.unscaledTime + 1f;
      FrameGenStatusLine = $"{(SelectedFrameGen == 2 ? "DLSS Frame Generation" : "FSR 3 frame generation")}: starting";
      Plugin.LogInfo($"[FrameGen] {GraphicsConfig.NativeFrameGeneration.Value} on");
    }

    private static void DeactivateFrameGen(string reason)
    {
      FrameGenActive = false;
      FrameGenRealFps = 0f;
      FrameGenGeneratedFps = 0f;
      FrameGenStatusLine = reason;
      HudlessReason = "";
      // The HUD-less input is only wanted with frame generation on, so it is released here
      // together with the other frame generation state.
      Release(ref s_hudless, ref s_hudlessPtr);
      Plugin.LogInfo($"[FrameGen] off: {reason}");
    }

    // Attaches the command buffer to the game camera and allocates the parameter blocks.
    private static bool EnsureFeed()
    {
      if (s_cb != null && s_cam != null)
      {
        // A feed that was waiting to stop is needed again: keep it.
        s_stopPending = false;
        // The flags are set again on every tick because the game may reset the camera's depth mode
        // while the feed stays attached.
        s_cam.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
        return true;
      }

      // Clears anything left of an earlier feed (a previous camera or a half-finished stop) before
      // the command buffer is attached to the current camera.
      FinishStop();
      var cam = GameFrameBuffer.CameraOf(s_ufb);
      s_cam = cam != null ? cam : s_ufb.GetComponent<Camera>();
      if (s_cam == null) return false;

      if (s_blocks == IntPtr.Zero)
      {
        s_blockSize = Marshal.SizeOf<FrameParams>();
        // One block per frame in flight, RingSize of them, so the native side can still be reading
        // a frame's parameters while the next frame's block is written. The memory lives until
        // Shutdown and is reused by every later feed.
        s_blocks = Marshal.AllocHGlobal(s_blockSize * RingSize);
      }

      // The mode is saved before the flags are added, so FinishStop can tell the bits that were
      // the camera's own from the ones the feed set.
      s_savedDepthMode = s_cam.depthTextureMode;
      s_cam.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors; // scene depth + motion

      s_ready = false;
      s_warmup = 2;
      s_frame = 0;

      s_cb = new CommandBuffer { name = "GraphicsOverdrive native feed" };
      // After everything the camera renders.
      s_cam.AddCommandBuffer(CameraEvent.AfterEverything, s_cb);

      DepthCheck.Reset();
      _ = DepthCopy.Material; // build the copy up front

      if (!s_hooked) { Camera.onPreCull += OnPreCull; Camera.onPostRender += OnPostRender; s_hooked = true; }
      return true;
    }

    // Detaches the command buffer, restores the camera's depth mode and releases the feed's own
    // textures.
    private static void FinishStop()
    {
      s_stopPending = false; s_stopIssued = false;

      if (s_cb != null)
      {
        if (s_cam != null)
        {
          // Only the depth and motion flags that this feed added are cleared; any of them the
          // camera already had in s_savedDepthMode stay set, so another user of the depth texture
          // keeps it.
          s_cam.RemoveCommandBuffer(CameraEvent.AfterEverything, s_cb);
          s_cam.depthTextureMode &= ~((DepthTextureMode.Depth | DepthTextureMode.MotionVectors) & ~s_savedDepthMode);
        }

        s_cb.Release(); s_cb = null;
      }

      s_cam = null;
      DepthCheck.Reset();
      Release(ref s_depth, ref s_depthPtr);
      Release(ref s_motion, ref s_motionPtr);
      Release(ref s_output, ref s_outputPtr);
      Release(ref s_hudless, ref s_hudlessPtr);
      s_color = null; s_colorPtr = IntPtr.Zero;
    }
    #endregion

    #region Textures

    private static void Release(ref RenderTexture rt, ref IntPtr ptr)
    {
      if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
      rt = null; ptr = IntPtr.Zero;
    }

    // Upscaler factor times output scale, from the window size.
    private static void UpdateSizes()
    {
      // The output scale is kept between 100 and 200 percent, so the output is never smaller than
      // the window. At 150% and a 1920x1080 window the output is 2880x1620.
      float outputScale = Mathf.Clamp(GraphicsConfig.UpscalerOutputScalePercent.Value, 100, 200) / 100f;
      int outW = Mathf.RoundToInt(Screen.width * outputScale);
      int outH = Mathf.RoundToInt(Screen.height * outputScale);

      int quality = (int)GraphicsConfig.UpscalerQuality.Value;
      int customPercent = CustomScalePercent;
      int renderH;
      if (customPercent > 0)
      {
        // The render height is at least 16 pixels. For example, a 1620-pixel output at 67% gives
        // RoundToInt(1085.4) = 1085.
        renderH = Mathf.Max(16, Mathf.RoundToInt(outH * customPercent / 100f)); // width follows the render target
      }
      else if (!NativeBridge.TryRenderSize(SelectedBackend, quality, outW, outH, out _, out renderH))
      {
        Fail($"{NativeBridge.GetBackend(SelectedBackend)?.Name} offers no {GraphicsConfig.UpscalerQuality.Value} mode at {outW}x{outH}");
        return;
      }

      OutputWidth = outW;
      OutputHeight = outH;

      // The game's own buffer renders at the wanted height.
      GameFrameBuffer.AutoTarget = false; // never let FSR 1 chase the (output scaled) window
      // The target is only written when it changes, so the game does not rebuild its buffer every
      // frame.
      if ((int)GameFrameBuffer.TargetVertical != renderH)
        GameFrameBuffer.TargetVertical = (uint)renderH;
    }

    // Keeps the feed's textures at the resolution the game renders and the router outputs.
    // Returns false while something needed is missing (the register then waits).
    private static bool EnsureTextures()
    {
      if (s_cam == null) return false;

      int rw = s_cam.pixelWidth, rh = s_cam.pixelHeight;

      if (IsActive)
      {
        var color = s_ufb != null ? GameFrameBuffer.RenderTextureOf(s_ufb) : null; // tracks RequestTexture
        if (color == null || OutputWidth <= 0) return false;

        // This is a reference comparison. The native pointer is fetched again only when the game
        // hands out a new texture, for example after a scale change.
        if ((object)color != (object)s_color)
        {
          s_color = color;
          s_colorPtr = color.GetNativeTexturePtr();
        }
        rw = color.width; rh = color.height;
        RenderWidth = rw; RenderHeight = rh;

        // The raw images are only re-pointed when a new output texture exists and frames have
        // already been issued; before the first frame the game's image stays visible.
        if (Ensure(ref s_output, ref s_outputPtr, OutputWidth, OutputHeight, RenderTextureFormat.ARGBHalf, output: true, "GO upscaled", RenderTextureReadWrite.Linear) && s_issuedFrames > 0)
          s_swapPending = true; // our own texture needs the raw images
      }

      if (HudlessWanted) // the image-only input of the HUD interpolation
        Ensure(ref s_hudless, ref s_hudlessPtr, OutputWidth, OutputHeight, RenderTextureFormat.ARGB32, output: false, "GO HUD-less", RenderTextureReadWrite.Default);
      else
        Release(ref s_hudless, ref s_hudlessPtr);

      if (rw <= 0 || rh <= 0) return false;

      Ensure(ref s_depth, ref s_depthPtr, rw, rh, RenderTextureFormat.RFloat, false, "GO depth copy");
      Ensure(ref s_motion, ref s_motionPtr, rw, rh, RenderTextureFormat.RGHalf, false, "GO motion copy");

      // Registration waits for every native pointer the active backends need. The color and output
      // pointers are only needed while the upscaler runs.
      bool registerable = s_depthPtr != IntPtr.Zero && s_motionPtr != IntPtr.Zero
                          && (!IsActive || (s_colorPtr != IntPtr.Zero && s_outputPtr != IntPtr.Zero));
      return registerable;
    }

    // Creates the texture anew when its size changed; returns whether it did.
    private static bool Ensure(ref RenderTexture rt, ref IntPtr ptr, int w, int h, RenderTextureFormat format, bool output, string name, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Linear)
    {
      // Only a size change makes a new texture. The format, flags and name of an existing texture
      // of the same size are kept as they are.
      if (rt != null && rt.width == w && rt.height == h) return false;
      Release(ref rt, ref ptr);

      // An output larger than the window is drawn smaller on screen, so it gets mips and trilinear
      // filtering. An output exactly the window's size is sampled with point filtering, 1:1. Other
      // output sizes use bilinear filtering.
      bool shrinking = output && (w > Screen.width || h > Screen.height); // larger than the window: mips for the down-sample
      bool ours = output && w == Screen.width && h == Screen.height;       // 100%: point sample matches

      rt = new RenderTexture(w, h, 0, format, readWrite)
      {
        name = name,
        enableRandomWrite = output,
        useMipMap = shrinking,
        autoGenerateMips = false,
        filterMode = shrinking ? FilterMode.Trilinear : ours ? FilterMode.Point : FilterMode.Bilinear,
        wrapMode = TextureWrapMode.Clamp
      };
      rt.Create();
      ptr = rt.GetNativeTexturePtr();
      return true;
    }

    // Puts the upscaled image onto every registered raw image (the 3D camera's view). All on the
    // main thread.
    private static void SwapRawImages()
    {
      if (s_ufb == null || s_output == null || !IsActive) return;
      foreach (var scaler in GameFrameBuffer.Subscribers(s_ufb))
      {
        var raw = scaler != null ? GameFrameBuffer.RawImageOf(scaler) : null;
        if (raw != null) raw.texture = s_output;
      }
    }

    private static void RestoreRawImages()
    {
      if (s_ufb == null) return;
      foreach (var scaler in GameFrameBuffer.Subscribers(s_ufb))
      {
        var raw = scaler != null ? GameFrameBuffer.RawImageOf(scaler) : null;
        if (raw != null && s_output != null && raw.texture == s_output)
          raw.texture = GameFrameBuffer.RenderTextureOf(s_ufb);
      }
    }

    // Called from GraphicsController when the game builds a new scaler (scale change): the new
    // image must not flash at its own resolution before we take it back.
    public static void OnScalerBufferCreated(FrameBufferScaler scaler)
    {
      // Only once the upscaler has issued frames; before that, the game's own image stays visible.
      if (!IsActive || s_issuedFrames <= 0 || s_output == null || scaler == null) return;
      var raw = GameFrameBuffer.RawImageOf(scaler);
      if (raw != null) raw.texture = s_output;
    }

    private static void CopyDepth(RenderTexture target)
    {
      var material = DepthCopy.Material;
      if (material != null)
      {
        // The copy material samples the depth of the target.
        s_cb.SetGlobalTexture(DepthCopy.SrcDepthId, target, RenderTextureSubElement.Depth);
        // The material reads the depth bound at SrcDepthId just before the blit, so the source
        // given to Blit is unused.
        s_cb.Blit(BuiltinRenderTextureType.None, s_depth, material, 0);
      }
      else
      {
        // No copy material: clear to far so nothing streaks. The far value follows
        // SystemInfo.usesReversedZBuffer.
        s_cb.SetRenderTarget(s_depth);
        // The depth is cleared through the color channel of the RFloat target. With a reversed Z
        // buffer the far value is 0 (clear); otherwise it is 1 (white).
        s_cb.ClearRenderTarget(clearDepth: false, clearColor: true, SystemInfo.usesReversedZBuffer ? Color.clear : Color.white);
      }
    }

    #endregion

    #region Per frame messages

    /// <summary>
    /// The layout of the block read by the native router. Fields must not be reordered or resized
    /// without the native side changing too, and size carries Marshal.SizeOf so the reader can
    /// check it.
    /// </summary>
    private unsafe struct FrameParams
    {
      public uint size, backend;
      public nint color, depth, motion, output;
      public uint renderW, renderH, outW, outH;
      public float jitterX, jitterY, mvScaleX, mvScaleY;
      public float sharpness, frameTimeMs, nearPlane, farPlane;
      public float fovY, exposure;
      public uint flags, quality, preset, reserved;
      public uint fgBackend, fgFlags;
      public float aspect;
      public fixed float viewToClip[16], clipToView[16], clipToPrevClip[16], prevClipToClip[16];
      public fixed float cameraPos[3], cameraUp[3], cameraRight[3], cameraForward[3];
      public uint fgReserved;
      public nint hudless;
      public float fgTargetFps;
      public uint fgConfigFlags;
    }

    // The HUD-less input only with FSR 3 frame generation on top of the FSR 3 upscaler at 100%
    // output scale.
    private static bool HudlessWanted =>
      FrameGenActive && SelectedFrameGen == 1
      && (GraphicsConfig.FrameGenHudless?.Value ?? false)
      && IsActive && SelectedBackend == 1
      && OutputWidth == Screen.width && OutputHeight == Screen.height;

    // Whether the HUD-less input can be handed over this frame; why names the reason when not.
    private static bool HudlessThisFrame(out string why)
    {
      why = "";
      if (!(GraphicsConfig.FrameGenHudless?.Value ?? false)) { why = "switched off"; return false; }
      if (SelectedFrameGen != 1) { why = "only FSR 3 frame generation can keep it"; return false; }
      if (!IsActive || SelectedBackend != 1) { why = "needs FSR 3 as the scaler"; return false; }
      if (OutputWidth != Screen.width || OutputHeight != Screen.height) { why = "needs output scale 100%"; return false; }
      // A mipmapped output means the output is larger than the window, so the HUD-less image
      // cannot match it pixel for pixel.
      if (s_output == null || s_hudless == null || s_hudlessPtr == IntPtr.Zero || s_output.useMipMap
          || s_output.width != s_hudless.width || s_output.height != s_hudless.height)
        { why = "starting"; return false; }

      var scalers = s_ufb != null ? GameFrameBuffer.Subscribers(s_ufb) : null;
      if (s_issuedFrames == 0 || scalers == null) { why = "starting"; return false; }

      // Every visible 3D view must show our output unchanged.
      int visible = 0;
      foreach (var scaler in scalers)
      {
        var raw = scaler != null ? GameFrameBuffer.RawImageOf(scaler) : null;
        if (raw == null || !raw.isActiveAndEnabled || raw.canvas == null || !raw.canvas.isActiveAndEnabled) continue;
        if (raw.texture != s_output) { why = "the screen does not show the upscaled image yet"; return false; }
        // Any tint, crop or custom material means the screen shows something other than s_output
        // as it is, so the HUD-less image would not line up with it.
        if (raw.color != Color.white || raw.uvRect != new Rect(0f, 0f, 1f, 1f) || raw.material != raw.defaultMaterial)
          { why = "the game draws the 3D view tinted, cropped or with another material"; return false; }
        visible++;
      }

      // With every 3D view hidden there is nothing for the HUD-less image to stand in for.
      if (visible == 0) { why = "no visible 3D view"; return false; }
      return true;
    }

    private static unsafe void PutMatrix(float* dst, Matrix4x4 m) { for (int i = 0; i < 16; i++) dst[i] = m[i]; }
    private static unsafe void PutVector(float* dst, Vector3 v) { dst[0] = v.x; dst[1] = v.y; dst[2] = v.z; }

    // The next block of the ring: the router may still read the blocks of the frames before.
    private static unsafe FrameParams* NextBlock()
    {
      var p = (FrameParams*)(s_blocks + (s_frame % RingSize) * s_blockSize);
      s_frame++;
      *p = default;
      p->size = (uint)s_blockSize;
      return p;
    }

    // Before the game camera culls: jitters its projection for the upscaler and records this
    // frame's feed into the command buffer (it runs after everything the camera renders): the
    // depth and motion copies, the upscale, the HUD-less copy and the frame generation feed, all
    // with this frame's block.
    private static unsafe void OnPreCull(Camera cam)
    {
      if (cam == null || cam != s_cam || s_cb == null || s_blocks == IntPtr.Zero) return;
      try
      {
        s_cb.Clear();

        // A pending stop sends one block without a backend, so the router lets go of the
        // textures; Tick tears the feed down once it has been issued.
        if (s_stopPending)
        {
          if (!s_stopIssued)
          {
            FrameParams* stop = NextBlock();
            s_cb.IssuePluginEventAndData(NativeBridge.RenderEvent, NativeBridge.EventUpscale, (IntPtr)stop);
            s_cb.IssuePluginEventAndData(NativeBridge.RenderEvent, NativeBridge.EventFeedFrameGen, (IntPtr)stop);
            s_stopIssued = true;
          }
          return;
        }

        if (!FeedWanted || !s_ready) return;
        var target = cam.targetTexture != null ? cam.targetTexture : s_ufb != null ? GameFrameBuffer.RenderTextureOf(s_ufb) : null;
        if (target == null) return;

        // The first frames after a start only let the camera make its depth and motion images.
        if (s_warmup > 0) { s_warmup--; return; }

        bool upscale = IsActive && s_colorPtr != IntPtr.Zero && s_outputPtr != IntPtr.Zero;
        int rw = upscale ? RenderWidth : s_depth.width, rh = upscale ? RenderHeight : s_depth.height;
        int ow = upscale ? OutputWidth : rw, oh = upscale ? OutputHeight : rh;

        // OnPostRender put the projection back after the last frame, so this is the plain one.
        Matrix4x4 proj = cam.projectionMatrix;
        float jx = 0f, jy = 0f;
        if (upscale)
        {
          // A Halton (2, 3) sequence of 8 x (output / render)^2 phases, in render pixels.
          float ratio = ow / (float)Mathf.Max(1, rw);
          int phases = Mathf.Max(8, Mathf.CeilToInt(8f * ratio * ratio));
          int index = s_frame % phases + 1;
          jx = Halton(index, 2) - 0.5f;
          jy = Halton(index, 3) - 0.5f;
          Matrix4x4 jittered = proj;
          jittered.m02 += jx * 2f / rw;
          jittered.m12 += jy * 2f / rh;
          cam.projectionMatrix = jittered;
        }

        // A camera cut (or the first frame) starts the history anew.
        Vector3 pos = cam.transform.position;
        Quaternion rot = cam.transform.rotation;
        bool reset = s_issuedFrames == 0 || !s_haveLast
          || Vector3.Distance(pos, s_lastPos) > CutDistance || Quaternion.Angle(rot, s_lastRot) > CutAngle;
        s_lastPos = pos; s_lastRot = rot; s_haveLast = true;

        Matrix4x4 viewProj = proj * cam.worldToCameraMatrix;
        Matrix4x4 prev = s_havePrevViewProj && !reset ? s_prevViewProj : viewProj;
        Matrix4x4 clipToPrevClip = prev * viewProj.inverse;
        s_prevViewProj = viewProj;
        s_havePrevViewProj = true;

        CopyDepth(target);
        s_cb.Blit(BuiltinRenderTextureType.MotionVectors, s_motion);
        DepthCheck.Sample(s_cb, s_depth, cam);

        bool hudless = false;
        if (FrameGenActive)
        {
          hudless = HudlessThisFrame(out string hudWhy);
          HudlessReason = hudWhy;
        }

        FrameParams* p = NextBlock();
        p->backend = upscale ? (uint)SelectedBackend : 0u;
        p->color = upscale ? s_colorPtr : 0;
        p->depth = s_depthPtr;
        p->motion = s_motionPtr;
        p->output = upscale ? s_outputPtr : 0;
        p->renderW = (uint)rw; p->renderH = (uint)rh;
        p->outW = (uint)ow; p->outH = (uint)oh;
        p->jitterX = jx; p->jitterY = jy;
        // The motion vectors are in UV units, current minus previous; the router wants pixels.
        p->mvScaleX = -rw; p->mvScaleY = -rh;
        p->sharpness = GraphicsConfig.UpscalerSharpness.Value;
        p->frameTimeMs = Time.unscaledDeltaTime * 1000f;
        p->nearPlane = cam.nearClipPlane; p->farPlane = cam.farClipPlane;
        p->fovY = cam.fieldOfView * Mathf.Deg2Rad;
        p->exposure = 1f;
        p->flags = (reset ? FlagReset : 0u) | (SystemInfo.usesReversedZBuffer ? FlagDepthInverted : 0u);
        p->quality = (uint)GraphicsConfig.UpscalerQuality.Value;
        p->preset = (uint)GraphicsConfig.DlssPreset.Value;
        p->fgBackend = FrameGenActive ? (uint)SelectedFrameGen : 0u;
        p->fgFlags = SystemInfo.graphicsUVStartsAtTop ? FgFlagInputsFlipY | (hudless ? FgFlagHudlessFlipY : 0u) : 0u;
        p->aspect = cam.aspect;
        PutMatrix(p->viewToClip, proj);
        PutMatrix(p->clipToView, proj.inverse);
        PutMatrix(p->clipToPrevClip, clipToPrevClip);
        PutMatrix(p->prevClipToClip, clipToPrevClip.inverse);
        PutVector(p->cameraPos, pos);
        PutVector(p->cameraUp, cam.transform.up);
        PutVector(p->cameraRight, cam.transform.right);
        PutVector(p->cameraForward, cam.transform.forward);
        p->hudless = hudless ? s_hudlessPtr : 0;
        p->fgTargetFps = DisplayPacing.FrameGenTargetFps;
        p->fgConfigFlags = (DisplayPacing.FillActive ? NativeBridge.FgCfgFill : 0u) | (hudless ? NativeBridge.FgCfgHudless : 0u);

        // Both sides get every frame; a backend of 0 tells the side that is off (or just went off)
        // to let go of its textures.
        s_cb.IssuePluginEventAndData(NativeBridge.RenderEvent, NativeBridge.EventUpscale, (IntPtr)p);
        // The HUD-less image is the upscaled 3D view before the UI is drawn over it.
        if (hudless) s_cb.Blit(s_output, s_hudless);
        s_cb.IssuePluginEventAndData(NativeBridge.RenderEvent, NativeBridge.EventFeedFrameGen, (IntPtr)p);

        // After the first upscaled frame the raw images can show the output (Tick swaps them).
        if (upscale && s_issuedFrames == 0) s_swapPending = true;
        s_issuedFrames++;

        FrameCapture.OnFrame(s_cb, s_depth, s_motion, upscale ? s_output : null, cam.transform.forward,
          FormattableString.Invariant($"jitter {jx:F4} {jy:F4} reset {(reset ? 1 : 0)} render {rw}x{rh} output {ow}x{oh} near {cam.nearClipPlane:F3} far {cam.farClipPlane:F1} fovY {cam.fieldOfView:F2}"));
      }
      catch (Exception ex)
      {
        // Never let the feed break the camera.
        if (IsActive) Fail("unexpected error: " + ex.Message);
        if (FrameGenActive) FailFrameGen("unexpected error: " + ex.Message);
      }
    }

    private static void OnPostRender(Camera cam)
    {
      // Undo the adjusted projection after the game camera has rendered.
      if (IsActive && cam != null && cam == s_cam)
        cam.ResetProjectionMatrix();
    }

    private static void Poll()
    {
      s_nextPoll = Time.unscaledTime + 1f;

      if (IsActive)
      {
        NativeBridge.Refresh();
        if (NativeBridge.State == "failed")
          Fail(string.IsNullOrEmpty(NativeBridge.Error) ? "the router reported a failure" : NativeBridge.Error);
        else
        {
          string label = NativeBridge.GetBackend(SelectedBackend)?.Name ?? "?";
          string chain = $"{RenderWidth}x{RenderHeight} -> {OutputWidth}x{OutputHeight}";
          if (OutputWidth != Screen.width || OutputHeight != Screen.height)
            chain += $" -> {Screen.width}x{Screen.height}";
          StatusLine = $"{label} {ModeLabel}: {chain}, {NativeBridge.LastRecordMs:F2} ms CPU" + DepthText();
        }
      }

      if (FrameGenActive)
      {
        NativeBridge.RefreshFrameGen();
        var fg = NativeBridge.FrameGen;
        string bname = SelectedFrameGen == 2 ? "DLSS Frame Generation" : "FSR 3 frame generation";

        if (fg.State == "failed") { FailFrameGen(string.IsNullOrEmpty(fg.Why) ? "the presenter reported a failure" : fg.Why); return; }

        // Real and generated presents per second since the last poll.
        float now = Time.unscaledTime, dt = now - s_fgLastTime;
        // The first poll after a start only records the counters. Intervals of 0.2 s or less are
        // skipped, to avoid rates that jump around from tiny intervals.
        if (s_fgLastTime > 0f && dt > 0.2f)
        {
          float real = (fg.PresentsReal - s_fgLastReal) / dt, gen = (fg.PresentsGenerated - s_fgLastGenerated) / dt;
          FrameGenRealFps = real; FrameGenGeneratedFps = gen;
          // Which orientation the depth and motion inputs reach the backend in.
          string up = fg.InputsUpright == null ? " • presenter too old to turn depth/motion upright"
            : fg.InputsUpright.Value ? " • depth/motion upright" : " • depth/motion as stored (diagnostics)";
          string pace = fg.Pacing == "fill" ? $" • fills up to {fg.TargetFps:F0} fps, real frames first"
            : fg.Pacing == "fill_unsupported" ? " • one frame halfway (fill pacing is FSR 3 only)"
            : fg.Pacing == "half" ? " • one frame halfway" : "";
          FrameGenStatusLine = fg.State == "running" && real > 0.5f
            ? $"{bname}: {real:F0} rendered + {gen:F0} generated = {real + gen:F0} fps shown" + pace + HudText(fg) + up + DepthText()
            : $"{bname}: {fg.State}" + (string.IsNullOrEmpty(fg.Why) ? "" : $" ({fg.Why})");
        }
        // The counters are saved even when no rate was shown, so the next interval starts from
        // this poll.
        s_fgLastTime = now; s_fgLastReal = fg.PresentsReal; s_fgLastGenerated = fg.PresentsGenerated;
      }
    }

    private static string DepthText()
      => DepthCopy.Material == null ? $" • no scene depth: {DepthCopy.Why}" : DepthCheck.Summary.Length > 0 ? $" • {DepthCheck.Summary}" : "";

    private static string HudText(NativeBridge.FrameGenReport fg)
    {
      if (fg.Hudless == "on") return " • HUD from the real frames";
      if (fg.Hudless == "failed" || fg.Hudless == "fallback")
        return $" • HUD interpolated: {(string.IsNullOrEmpty(fg.HudlessWhy) ? fg.Hudless : fg.HudlessWhy)}";
      if (HudlessReason.Length > 0) return $" • HUD interpolated: {HudlessReason}";
      return fg.Hudless.Length > 0 ? $" • HUD-less input {fg.Hudless}" : "";
    }

    // Mip bias: the manual value, or log2 of render width over output width, minus one.
    private static float CurrentMipBias()
    {
      var mode = GraphicsConfig.UpscalerMipBias.Value;
      if (mode == GraphicsConfig.MipBiasChoice.Manual)
        return GraphicsConfig.UpscalerMipBiasManual.Value;
      if (mode == GraphicsConfig.MipBiasChoice.Off || RenderWidth <= 0 || OutputWidth <= 0)
        return 0f;
      // For example, a 1280 render width at a 2560 output width gives log2(0.5) - 1 = -2.
      return Mathf.Log(RenderWidth / (float)OutputWidth, 2f) - 1f;
    }

    // Halton sequence value of index in base b.
    private static float Halton(int index, int b)
    {
      float f = 1f, r = 0f;
      // For example, Halton(3, 2) = 0.75 and Halton(1, 3) = 1/3. Index 0 gives 0.
      while (index > 0) { f /= b; r += f * (index % b); index /= b; }
      return r;
    }
    #endregion
  }
}
