/*
 * Runs a graphics stress test on the main menu scene and shows a scorecard at the end.
 * RequestBenchmarkConfirmation builds a camera route from the scene's markers and opens a
 * confirmation modal while Settings navigation is blocked. ConfirmStart snapshots and applies the
 * settings, then presses OK on Settings. Update polls CheckPendingSettings until that window is
 * gone, and BeginRun then hides the menu panels and starts a RunRecorder. Each frame, TickRun
 * feeds frame times to the recorder, advances legs and moves the camera. StopBenchmark puts back
 * the camera, the panels and the settings snapshot, and either scores or discards the recording;
 * OnGUI draws the modals, the HUD and notices from shared flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GraphicsOverdrive.Benchmark
{
    /// <summary>
    /// Graphics stress test on the main menu scene. It glides the menu camera between the camera
    /// markers the scene already has and records frame times for every leg. At the end it shows a
    /// scorecard.
    ///
    /// The menu scene is lightweight, so the FPS it reports is not what a world run on the same
    /// machine will show. The numbers are only good for comparing presets on one PC.
    /// </summary>
    public class BenchmarkController : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake. Static callers such as RequestBenchmarkConfirmation reach the component
        /// through it and do nothing when it is null.
        /// </summary>
        public static BenchmarkController Instance { get; private set; }
        /// <summary>
        /// True from BeginRun until StopBenchmark. While it is set, Update hands each frame to
        /// TickRun and skips the modal handling.
        /// </summary>
        public static bool IsRunning { get; private set; }

        /// <summary>Whether no world is loaded and the menu scene with its main camera exists.</summary>
        public static bool IsAvailable =>
            Player.m_localPlayer == null &&
            FejdStartup.instance != null &&
            FejdStartup.instance.m_mainCamera != null;

        // Sampled time spent on each leg before the camera moves on to the next one.
        private const float LegSeconds = 3.5f;

        // How long to wait for Settings to close after OK before the start is given up.
        private const float SettingsCloseTimeout = 6f;

        // Seconds between samples of the VRAM estimate.
        private const float VramSampleInterval = 0.5f;
        // Settle time before every leg after the first.
        private const float ContinueSettleSeconds = 0.05f;
        /// <summary>
        /// A run that completes with fewer overall frames than this is discarded instead of scored.
        /// </summary>
        private const int MinScoredFrames = 30;

        /// <summary>
        /// Label written into every leg's SegmentInfo; all legs share it because the run keeps the
        /// player's current settings.
        /// </summary>
        private const string SetName = "current";

        /// <summary>
        /// The menu main camera's transform, taken in BeginRun. It is null outside a run, and
        /// TickRun aborts if it becomes null during one.
        /// </summary>
        private Transform m_cameraTransform;
        /// <summary>
        /// Pose saved in BeginRun and written back to the camera by StopBenchmark, whether the run
        /// completed or aborted.
        /// </summary>
        private Vector3 m_originalPos;
        private Quaternion m_originalRot;

        /// <summary>
        /// Index of the current leg. Leg i goes from m_route[i] to m_route[(i + 1) % count], so N
        /// stops give N legs and the last leg returns to the first stop.
        /// </summary>
        private int m_currentStage = 0;
        /// <summary>
        /// Sum of unscaled frame times, used only for the HUD; leg changes and camera motion follow
        /// the recorder's sampled time.
        /// </summary>
        private float m_elapsed = 0f;
        /// <summary>
        /// Duration of the latest frame, from which the HUD derives its live FPS.
        /// </summary>
        private float m_lastFrameSeconds = 0f;

        /// <summary>
        /// Countdown to the next VRAM sample. It starts at zero, so the first TickRun samples at
        /// once.
        /// </summary>
        private float m_vramTimer = 0f;
        /// <summary>
        /// Highest projected VRAM in MB during the run; the HUD and results divide it by 1024 to
        /// show GB.
        /// </summary>
        private float m_peakVramMb = 0f;

        /// <summary>
        /// Created per run in BeginRun, set to null after Finish or Discard, so a null value means
        /// nothing is being recorded.
        /// </summary>
        private RunRecorder m_recorder;
        /// <summary>
        /// Returned by SettingsSequence.Snapshot in ConfirmStart. Disposing it puts the watched
        /// settings back, and ReleaseSnapshot does that at most once.
        /// </summary>
        private IDisposable m_snapshot;
        /// <summary>
        /// Preset name captured at BeginRun so the result names the preset the run started with.
        /// </summary>
        private string m_profileForRun = "";

        // The confirmation and results modals are drawn from OnGUI. Settings navigation is blocked
        // while the confirmation is shown. It is released one frame after the confirmation closes,
        // unless a run is still waiting for Settings to close.
        private static bool s_showConfirmModal = false;
        /// <summary>
        /// Number of legs found when the confirmation was requested, shown in the confirmation
        /// text.
        /// </summary>
        private static int s_previewLegs = 0;
        /// <summary>
        /// Zero means no release is scheduled. Otherwise it holds the frame from which Update
        /// unblocks Settings navigation.
        /// </summary>
        private static int s_unblockSettingsFrame = 0;
        /// <summary>
        /// Set while waiting for Settings to close after OK. Unscaled time is used, so the timeout
        /// still runs if the time scale is zero.
        /// </summary>
        private bool m_startPending = false;
        private float m_startPendingSince = 0f;

        /// <summary>
        /// Shown after a scored run; m_lastResult keeps the last scored result until the next one
        /// replaces it.
        /// </summary>
        private bool m_showResultsModal = false;
        private BenchmarkResult m_lastResult = null;
        /// <summary>
        /// Notice text and its remaining seconds. Update clears the text once the countdown reaches
        /// zero.
        /// </summary>
        private string m_statusNotice = "";
        private float m_statusNoticeTimer = 0f;
        /// <summary>
        /// These are set only by a run that completes and is scored; aborted or discarded runs
        /// leave the earlier values.
        /// </summary>
        public static string LastResultsFolder { get; private set; } = "";
        public static string LastSummary { get; private set; } = "";

        // Disabled while the mouse is over an open modal, so clicks do not reach the menu UI
        // behind it. It is enabled again when the mouse leaves the modal and on destroy.
        private EventSystem m_blockedEventSystem;

        // Button background textures.
        private Texture2D btnNormalTex;
        /// <summary>
        /// Created lazily by InitStyles with HideAndDontSave, so OnDestroy destroys them
        /// explicitly.
        /// </summary>
        private Texture2D btnHoverTex;

        /// <summary>
        /// Built on the first OnGUI call that has something to draw, then reused.
        /// </summary>
        private GUIStyle m_hudTextStyle;
        private GUIStyle m_modalHeaderStyle;
        private GUIStyle m_modalSubHeaderStyle;
        private GUIStyle m_modalRowStyle;
        private GUIStyle m_modalBtnStyle;

        /// <summary>
        /// ModalRect centres boxes of these sizes, and UpdateUiBlock hit-tests the same rects, so
        /// drawing and click blocking stay aligned.
        /// </summary>
        private const float ConfirmWidth = 580f, ConfirmHeight = 300f;
        private const float ResultsWidth = 620f;

        /// <summary>
        /// A copy of a marker's position and rotation taken when the route is built, so later
        /// movement of the marker does not change a route already built.
        /// </summary>
        private struct RouteStop
        {
            public string Name;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Ordered tour stops. BuildRoute rebuilds it both for the confirmation and again at
        /// BeginRun.
        /// </summary>
        private readonly List<RouteStop> m_route = new List<RouteStop>();
        /// <summary>
        /// Only panels this run turned off, so RestoreMenuPanels turns on no panel that was already
        /// hidden.
        /// </summary>
        private readonly List<GameObject> m_hiddenPanels = new List<GameObject>();

        /// <summary>
        /// One leg's figures on the scorecard, copied from the recorder's segment results.
        /// </summary>
        public class StageResult
        {
            public string Name;
            public int FrameCount;
            public float AverageFps;
            public float Percent1LowFps;
        }

        /// <summary>
        /// Overall run figures from the recorder's FrameStats, plus the score and tier from
        /// CalculateResults.
        /// </summary>
        public class BenchmarkResult
        {
            public DateTime Timestamp;
            public string PresetName;
            public string GpuName;
            public string GraphicsApi;
            public string Resolution;
            public string FrameCapNote;
            public float DurationSeconds;
            public int TotalFrames;
            public float AverageFps;
            public float MinFps;
            public float MaxFps;
            public float Percent1LowFps;
            public float Percent01LowFps;
            public float FrameTimeDeviationMs;
            public float P99Ms;
            public int Hitches;
            public float EstPeakVramGB;
            public int Score;
            public string Tier;
            public string ResultsFolder = "";
            /// <summary>
            /// Filled in the recorder's segment order, which is leg order.
            /// </summary>
            public readonly List<StageResult> Stages = new List<StageResult>();
        }

        /// <summary>
        /// A later instance's Awake replaces Instance. DontDestroyOnLoad keeps the component alive
        /// across scene loads, so Update can cancel modals when a world loads.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Puts the settings back, re-enables any event system this component disabled, and frees
        /// the two textures.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseSnapshot();
            ReleaseUiBlock();
            if (btnNormalTex != null) Destroy(btnNormalTex);
            if (btnHoverTex != null) Destroy(btnHoverTex);
        }

        /// <summary>
        /// Builds the route and shows the confirmation of the menu scene stress test. When the
        /// test cannot run here, it shows a notice instead.
        /// </summary>
        public static void RequestBenchmarkConfirmation()
        {
            // A request made while a run is in progress is refused.
            if (IsRunning) return;

            // Inside a world, or without a menu camera, only a notice is shown, and only when an
            // instance exists to draw it.
            if (!IsAvailable)
            {
                Instance?.SetStatusNotice("The stress test runs on the main menu scene. Leave the world and open Settings from the main menu.");
                return;
            }

            if (Instance == null) return;

            // The route is built before the user is asked, so the confirmation can show the
            // number of legs.
            Instance.BuildRoute();
            // Two distinct stops are the minimum for a tour: they give two legs, A to B and B back
            // to A.
            s_previewLegs = Instance.m_route.Count;
            if (s_previewLegs < 2)
            {
                Instance.SetStatusNotice("The menu scene has no camera viewpoints to tour, so the stress test cannot run.");
                return;
            }

            // Resetting the scheduled release keeps an earlier pending unblock from lifting the
            // new block while the modal is open.
            s_showConfirmModal = true;
            s_unblockSettingsFrame = 0;
            SetSettingsBlocked(true);
        }

        private static void SetSettingsBlocked(bool blocked)
        {
            Settings settings = Settings.instance;
            if (settings != null)
            {
                settings.BlockNavigation(blocked);
            }
        }

        /// <summary>
        /// The release is deferred, so Settings stays blocked for the rest of the frame in which
        /// the modal closed.
        /// </summary>
        private static void CloseConfirmModal()
        {
            s_showConfirmModal = false;
            // Update releases the Settings block on the next frame.
            s_unblockSettingsFrame = Time.frameCount + 1;
        }

        /// <summary>
        /// The snapshot is taken before ApplyAll so it holds the values from before the run.
        /// Settings is then closed with OK, and the run starts only once that window is gone.
        /// Without an open Settings window the run starts at once.
        /// </summary>
        private void ConfirmStart()
        {
            s_showConfirmModal = false;
            // The world or menu is gone, so the block is released on the next frame instead of
            // starting a run.
            if (!IsAvailable)
            {
                s_unblockSettingsFrame = Time.frameCount + 1;
                return;
            }

            // Any leftover snapshot is put back first, so replacing m_snapshot does not drop a
            // pending restore.
            ReleaseSnapshot();
            m_snapshot = SettingsSequence.Snapshot();
            GraphicsController.ApplyAll();

            Settings settings = Settings.instance;
            if (settings == null)
            {
                BeginRun();
                return;
            }

            // CheckPendingSettings, called from Update, watches for Settings.instance to become
            // null and then calls BeginRun.
            m_startPending = true;
            m_startPendingSince = Time.unscaledTime;
            settings.OnOk();
        }

        /// <summary>
        /// Order matters here: the notice timer, then the running tick (which owns Escape during a
        /// run), then world cancellation, then the deferred unblock, modal Escape, the pending
        /// start, and finally the click block.
        /// </summary>
        private void Update()
        {
            if (m_statusNoticeTimer > 0f)
            {
                m_statusNoticeTimer -= Time.unscaledDeltaTime;
                if (m_statusNoticeTimer <= 0f) m_statusNotice = "";
            }

            // Returning here keeps Escape from closing modals during a run; TickRun uses it to
            // abort instead.
            if (IsRunning)
            {
                TickRun();
                return;
            }

            // No modal runs inside a world, so loading a world cancels whatever was in progress.
            bool inWorld = Player.m_localPlayer != null;
            if (inWorld)
            {
                CancelModals();
                return;
            }

            // While a start is pending, the block is kept, because Settings is still closing from
            // the OK press. CheckPendingSettings lifts it on timeout.
            if (s_unblockSettingsFrame > 0 && Time.frameCount >= s_unblockSettingsFrame)
            {
                s_unblockSettingsFrame = 0;
                if (!m_startPending) SetSettingsBlocked(false);
            }

            // The confirmation takes priority: one Escape closes it, and the results modal closes
            // only when no confirmation is open.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (s_showConfirmModal)
                {
                    CloseConfirmModal();
                }
                else if (m_showResultsModal)
                {
                    m_showResultsModal = false;
                }
            }

            CheckPendingSettings();
            UpdateUiBlock();
        }

        /// <summary>
        /// Closes every modal and drops a pending start without recording anything. It also puts
        /// the settings back and frees the menu's event system.
        /// </summary>
        private void CancelModals()
        {
            // The scheduled unblock is cleared along with the modals, and the pending start is
            // dropped before the snapshot is restored.
            s_showConfirmModal = false;
            s_unblockSettingsFrame = 0;
            m_showResultsModal = false;
            m_startPending = false;

            ReleaseSnapshot();
            ReleaseUiBlock();
        }

        /// <summary>
        /// Begins the run once the Settings window that ConfirmStart closed with OK is gone. If it
        /// has not closed within SettingsCloseTimeout, the start is given up.
        /// </summary>
        private void CheckPendingSettings()
        {
            if (!m_startPending) return;

            // A null Settings.instance is taken to mean the window has closed, so the run begins
            // in that same frame.
            if (Settings.instance == null)
            {
                m_startPending = false;
                BeginRun();
                return;
            }

            // Example: pending since 10.0 s; at 16.1 s the gap of 6.1 s exceeds 6 s, so the
            // snapshot is put back, Settings is unblocked and a notice explains it.
            if (Time.unscaledTime - m_startPendingSince > SettingsCloseTimeout)
            {
                m_startPending = false;
                ReleaseSnapshot();
                SetSettingsBlocked(false);
                SetStatusNotice("The Settings window did not close, so the stress test was not started.");
            }
        }

        /// <summary>
        /// Called from Update once per frame during a run. Any exit path here goes through
        /// StopBenchmark, which restores the camera, panels and settings.
        /// </summary>
        private void TickRun()
        {
            try
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    StopBenchmark(true);
                    return;
                }

                // Abort if the camera was destroyed, the menu is gone, or a local player exists,
                // which means a world has loaded.
                if (m_cameraTransform == null || FejdStartup.instance == null || Player.m_localPlayer != null)
                {
                    StopBenchmark(true);
                    return;
                }

                // Unscaled time keeps the frame times independent of the game's time scale.
                float dt = Time.unscaledDeltaTime;
                m_elapsed += dt;
                m_lastFrameSeconds = dt;
                m_recorder.Frame(dt);

                // With a 0.5 s interval and 16 ms frames, VRAM is projected about every 31 frames;
                // only the highest value is kept.
                m_vramTimer -= dt;
                if (m_vramTimer <= 0f)
                {
                    m_vramTimer = VramSampleInterval;
                    float peak = VramTracker.GetProjection(false).ProjectedTotalMB;
                    if (peak > m_peakVramMb) m_peakVramMb = peak;
                }

                // A leg ends on the sampled time it actually accrued, not on wall clock.
                if (m_recorder.SampledSeconds >= LegSeconds)
                {
                    // EndSegment closes the finished leg before the index moves on. When the index
                    // reaches the stop count, every leg has been recorded and the run ends
                    // unaborted.
                    m_recorder.EndSegment();
                    m_currentStage++;

                    if (m_currentStage >= m_route.Count)
                    {
                        StopBenchmark(false);
                        return;
                    }

                    // Later legs begin with a 0.05 s settle; the first leg is begun in BeginRun
                    // without a settle argument.
                    m_recorder.BeginSegment(LegInfo(m_currentStage), ContinueSettleSeconds);
                }

                // Runs after any leg switch, so the pose is computed for the leg that is now
                // current.
                MoveCamera();
            }
            catch (Exception ex)
            {
                Plugin.LogError($"[Benchmark] Run failed and was aborted: {ex}");
                StopBenchmark(true);
            }
        }

        /// <summary>
        /// Null markers are skipped, so a missing viewpoint shortens the route instead of failing.
        /// </summary>
        private static void AddStop(List<RouteStop> stops, string name, Transform marker)
        {
            if (marker == null) return;

            // A marker at the position and rotation of an earlier stop is skipped instead of
            // being listed twice.
            foreach (RouteStop stop in stops)
            {
                Vector3 positionDelta = stop.Position - marker.position;
                float rotationAngle = Quaternion.Angle(stop.Rotation, marker.rotation);
                // 0.25 squared units is 0.5 units of distance. Example: a marker 0.4 units away
                // and turned 3° is a duplicate; one 0.6 units away is kept.
                if (positionDelta.sqrMagnitude < 0.25f && rotationAngle < 5f) return;
            }

            stops.Add(new RouteStop { Name = name, Position = marker.position, Rotation = marker.rotation });
        }

        /// <summary>
        /// Orders up to six stops greedily by straight-line distance. Example: Main at x=0, others
        /// at x=10 and x=3; the tour goes 0 → 3 → 10, because 9 &lt; 100 in squared distance.
        /// </summary>
        private void BuildRoute()
        {
            m_route.Clear();
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null) return;

            // The menu's five camera viewpoints plus the intro marker.
            List<RouteStop> markers = new List<RouteStop>(6);
            AddStop(markers, "Main", fejd.m_cameraMarkerMain);
            AddStop(markers, "Character", fejd.m_cameraMarkerCharacter);
            AddStop(markers, "Start game", fejd.m_cameraMarkerGame);
            AddStop(markers, "Saves", fejd.m_cameraMarkerSaves);
            AddStop(markers, "Credits", fejd.m_cameraMarkerCredits);
            AddStop(markers, "Intro", fejd.m_cameraMarkerStart);
            // With no markers, the route stays empty and the callers' check for at least two stops
            // rejects it.
            if (markers.Count == 0) return;

            // The tour begins at the first marker. From there it walks to whichever remaining
            // marker is nearest (a nearest-neighbour path).
            m_route.Add(markers[0]);
            markers.RemoveAt(0);
            while (markers.Count > 0)
            {
                Vector3 last = m_route[m_route.Count - 1].Position;
                int bestIndex = 0;
                float best = float.MaxValue;
                for (int i = 0; i < markers.Count; i++)
                {
                    float d = (markers[i].Position - last).sqrMagnitude;
                    // Strict less-than keeps the earlier marker on a distance tie.
                    if (d < best)
                    {
                        best = d;
                        bestIndex = i;
                    }
                }
                m_route.Add(markers[bestIndex]);
                markers.RemoveAt(bestIndex);
            }
        }

        /// <summary>
        /// The modulo wraps the last leg back to the first stop. Example: with stops A, B, C, index
        /// 2 gives "C -&gt; A".
        /// </summary>
        private string StageName(int index) =>
            $"{m_route[index].Name} -> {m_route[(index + 1) % m_route.Count].Name}";

        /// <summary>
        /// The leg's recorded position is its starting stop.
        /// </summary>
        private SegmentInfo LegInfo(int index) => new SegmentInfo
        {
            Name = StageName(index),
            SettingsSet = SetName,
            Position = m_route[index].Position
        };

        /// <summary>
        /// Example: 0.875 s of 3.5 s gives 0.25, which SmoothStep turns into 3(0.25)² − 2(0.25)³ ≈
        /// 0.156, so motion eases in and out instead of moving at constant speed.
        /// </summary>
        private void MoveCamera()
        {
            int from = m_currentStage;
            int to = (m_currentStage + 1) % m_route.Count;

            // The accrued time only reaches the leg length at its end, so it clamps to [0, 1]
            // and the camera holds at the destination instead of overshooting on a late frame.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((float)(m_recorder.SampledSeconds / LegSeconds)));
            m_cameraTransform.SetPositionAndRotation(
                Vector3.Lerp(m_route[from].Position, m_route[to].Position, t),
                Quaternion.Slerp(m_route[from].Rotation, m_route[to].Rotation, t));
        }

        /// <summary>
        /// Records only panels that are active, so a restore turns back on exactly what was
        /// visible.
        /// </summary>
        private void HidePanel(GameObject panel)
        {
            if (panel != null && panel.activeSelf)
            {
                panel.SetActive(false);
                m_hiddenPanels.Add(panel);
            }
        }

        /// <summary>
        /// The list is cleared first so panels from an earlier run are not restored again.
        /// </summary>
        private void HideMenuPanels()
        {
            m_hiddenPanels.Clear();
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null) return;

            // Otherwise, whichever panel the menu was showing would cover the camera tour for
            // its whole length.
            HidePanel(fejd.m_mainMenu);
            HidePanel(fejd.m_selectCharacterPanel);
            HidePanel(fejd.m_startGamePanel);
        }

        /// <summary>
        /// Destroyed panels are skipped; the list is emptied so a second call does nothing.
        /// </summary>
        private void RestoreMenuPanels()
        {
            foreach (GameObject panel in m_hiddenPanels)
            {
                if (panel != null) panel.SetActive(true);
            }
            m_hiddenPanels.Clear();
        }

        /// <summary>
        /// Fails quietly if the menu is gone by the time Settings closes, putting the snapshot back
        /// so settings do not stay altered.
        /// </summary>
        private void BeginRun()
        {
            if (!IsAvailable)
            {
                ReleaseSnapshot();
                return;
            }

            // The route is rebuilt from the markers as they are now rather than reusing the
            // confirmation's route.
            BuildRoute();
            if (m_route.Count < 2)
            {
                ReleaseSnapshot();
                SetStatusNotice("The menu scene has no camera viewpoints to tour, so the stress test cannot run.");
                return;
            }

            m_cameraTransform = FejdStartup.instance.m_mainCamera.transform;
            m_originalPos = m_cameraTransform.position;
            m_originalRot = m_cameraTransform.rotation;

            // Per-run state is reset so figures from an earlier run do not carry over.
            m_currentStage = 0;
            m_elapsed = 0f;
            m_lastFrameSeconds = 0f;
            m_vramTimer = 0f;
            m_peakVramMb = 0f;
            m_showResultsModal = false;

            // Empty when no preset config exists; CalculateResults then reads the preset again.
            m_profileForRun = GraphicsConfig.CurrentPreset != null ? GraphicsConfig.CurrentPreset.Value : "";
            // Invariant culture fixes the decimal point. Example: six legs give "6 legs of 3.5 s
            // after a 1.5 s settle".
            m_recorder = new RunRecorder("menu",
                string.Format(CultureInfo.InvariantCulture, "Main menu camera tour: {0} legs of {1:F1} s after a {2:F1} s settle, with the player's current settings", m_route.Count, LegSeconds, 1.5f));
            m_recorder.BeginSegment(LegInfo(0));

            // IsRunning is set last, so TickRun only ever sees a run that is fully set up.
            HideMenuPanels();
            LiveTweakOverlay.IsOpen = false;
            IsRunning = true;

            // Places the camera on the first stop before the first measured frame.
            MoveCamera();
            Plugin.LogInfo($"[Benchmark] Menu scene stress test started: {m_route.Count} legs of {LegSeconds.ToString("F1", CultureInfo.InvariantCulture)}s, profile '{m_profileForRun}'.");
        }

        /// <summary>
        /// The IsRunning guard makes repeated calls do nothing. IsRunning is cleared before the
        /// restore work, so a failure below cannot re-enter TickRun.
        /// </summary>
        public void StopBenchmark(bool aborted)
        {
            if (!IsRunning) return;

            // The frame-cap note matters only for a scored run, so aborted runs skip it.
            string capNote = aborted ? "" : DescribeFrameCap();
            IsRunning = false;

            if (m_cameraTransform != null)
            {
                m_cameraTransform.SetPositionAndRotation(m_originalPos, m_originalRot);
            }
            m_cameraTransform = null;
            RestoreMenuPanels();

            try
            {
                if (aborted)
                {
                    DiscardRecording();
                    SetStatusNotice("Stress test aborted, nothing was recorded.");
                    Plugin.LogInfo("[Benchmark] Aborted, no result recorded.");
                    return;
                }

                // The overall frame count decides whether the run is scored: under 30 frames, it
                // is discarded.
                FrameStats overall = m_recorder.Overall();
                if (overall.Frames < MinScoredFrames)
                {
                    DiscardRecording();
                    SetStatusNotice("The stress test ended before enough frames were recorded, nothing was recorded.");
                    return;
                }

                // CalculateResults reads m_recorder.Results, so it has to run before Finish and
                // before the recorder is cleared.
                m_lastResult = CalculateResults(capNote, overall);
                m_recorder.AddNote("Scene: the main menu scene, much lighter than a world; only compare runs on this machine and resolution.");
                m_recorder.AddNote($"Rating: {PlainText(m_lastResult.Tier)}  |  Score: {m_lastResult.Score} pts (average FPS x100 + 1% low FPS x50)");
                m_recorder.AddNote("Estimated peak video memory: " + m_lastResult.EstPeakVramGB.ToString("F2", CultureInfo.InvariantCulture) + " GB (an estimate, see the overlay's VRAM tab)");

                // Finish returns the summary text; the folder is read afterwards, then the
                // recorder is dropped so DiscardRecording has nothing left to act on.
                LastSummary = m_recorder.Finish();
                LastResultsFolder = m_recorder.Folder;
                m_lastResult.ResultsFolder = m_recorder.Folder;
                m_recorder = null;

                m_showResultsModal = true;
                Plugin.LogInfo($"[Benchmark] Complete: {m_lastResult.AverageFps:F1} FPS average, {m_lastResult.Percent1LowFps:F1} FPS 1% low, score {m_lastResult.Score}.");
            }
            finally
            {
                // The watched settings are put back however the run ended.
                ReleaseSnapshot();
            }
        }

        /// <summary>
        /// Drops everything up to the first space. Example: "👑 EXCELLENT (100+ FPS)" becomes
        /// "EXCELLENT (100+ FPS)"; text with no space, or null, comes back unchanged.
        /// </summary>
        private static string PlainText(string tier)
        {
            int space = (tier ?? "").IndexOf(' ');
            return space >= 0 ? tier.Substring(space + 1) : tier;
        }

        /// <summary>Throws away the current recording.</summary>
        private void DiscardRecording()
        {
            // Does nothing when no recorder is active.
            if (m_recorder == null) return;

            m_recorder.Discard();
            m_recorder = null;
        }

        /// <summary>
        /// Puts the watched settings back to what the player had before the test took them over.
        /// The reference is cleared first, so a second call does nothing.
        /// </summary>
        private void ReleaseSnapshot()
        {
            // The field is cleared before Dispose, so a second call, or a failure inside Dispose,
            // cannot restore twice; failures are logged and swallowed so stopping continues.
            IDisposable snapshot = m_snapshot;
            m_snapshot = null;
            if (snapshot == null) return;

            try
            {
                snapshot.Dispose();
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Benchmark] Putting the settings back failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: 6 legs give 1.5 + 6 × 3.5 + 5 × 0.05 = 22.75 s, shown as 23. Zero legs give
        /// just the 1.5 s settle.
        /// </summary>
        private static float PlannedSeconds(int legs)
        {
            return 1.5f +
                   legs * LegSeconds +
                   Mathf.Max(0, legs - 1) * ContinueSettleSeconds;
        }

        /// <summary>
        /// V-Sync is checked first; the frame-rate note appears only when V-Sync is off and a
        /// positive target frame rate is set.
        /// </summary>
        private static string DescribeFrameCap()
        {
            if (QualitySettings.vSyncCount > 0) return "V-Sync is on, so the numbers cannot exceed the display refresh rate.";
            if (Application.targetFrameRate > 0) return $"A {Application.targetFrameRate} FPS limit is active, so the numbers cannot exceed it.";
            return "";
        }

        /// <summary>
        /// Max FPS comes from the shortest frame and min FPS from the longest. Example: MinMs 5
        /// gives 200 FPS, and MaxMs 40 gives 25 FPS; a zero frame time gives 0.
        /// </summary>
        private BenchmarkResult CalculateResults(string capNote, FrameStats overall)
        {
            BenchmarkResult result = new BenchmarkResult
            {
                Timestamp = DateTime.Now,
                PresetName = string.IsNullOrEmpty(m_profileForRun) ? GraphicsConfig.CurrentPreset.Value : m_profileForRun,
                GpuName = VramTracker.GpuName,
                GraphicsApi = VramTracker.GraphicsApi,
                Resolution = string.Format("{0}x{1}", Screen.width, Screen.height),
                FrameCapNote = capNote,
                TotalFrames = overall.Frames,
                DurationSeconds = (float)overall.TotalSeconds,
                EstPeakVramGB = m_peakVramMb / 1024f,
                AverageFps = (float)overall.AvgFps,
                MaxFps = overall.MinMs > 0.0 ? (float)(1000.0 / overall.MinMs) : 0f,
                MinFps = overall.MaxMs > 0.0 ? (float)(1000.0 / overall.MaxMs) : 0f,
                Percent1LowFps = (float)overall.Low1Fps,
                Percent01LowFps = (float)overall.Low01Fps,
                P99Ms = (float)overall.P99Ms,
                Hitches = overall.Hitches,
                FrameTimeDeviationMs = (float)overall.StdDevMs
            };

            // Example: 60 FPS average with a 45 FPS 1% low gives 6000 + 2250 = 8250 points.
            result.Score = Mathf.RoundToInt(result.AverageFps * 100f + result.Percent1LowFps * 50f);

            // Thresholds are inclusive: exactly 55.0 FPS rates GOOD, and 54.9 rates PLAYABLE.
            if (result.AverageFps >= 100f) result.Tier = "👑 EXCELLENT (100+ FPS)";
            else if (result.AverageFps >= 75f) result.Tier = "⚔️ VERY GOOD (75+ FPS)";
            else if (result.AverageFps >= 55f) result.Tier = "🛡️ GOOD (55+ FPS)";
            else if (result.AverageFps >= 40f) result.Tier = "🌲 PLAYABLE (40+ FPS)";
            else result.Tier = "⚠️ LOW (under 40 FPS)";

            foreach (SegmentResult segment in m_recorder.Results)
            {
                result.Stages.Add(new StageResult
                {
                    Name = segment.Info.Name,
                    FrameCount = segment.Frames,
                    AverageFps = segment.AvgFps,
                    Percent1LowFps = segment.Low1Fps
                });
            }

            return result;
        }

        /// <summary>
        /// Replaces any current notice and restarts its 4-second countdown, which Update runs in
        /// unscaled time.
        /// </summary>
        public void SetStatusNotice(string msg)
        {
            m_statusNotice = msg;
            m_statusNoticeTimer = 4f;
        }

        /// <summary>
        /// Example: on 1920×1080, a 580×300 box sits at x 670, y 390.
        /// </summary>
        private static Rect ModalRect(float width, float height) =>
            new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);

        /// <summary>
        /// Example: 6 legs, a cap note and a folder give 380 + 132 + 24 + 36 = 572, capped at 20
        /// pixels less than the screen height.
        /// </summary>
        private float ResultsHeight() => Mathf.Min(380f +
            22f * m_lastResult.Stages.Count +
            (string.IsNullOrEmpty(m_lastResult.FrameCapNote) ? 0f : 24f) +
            (string.IsNullOrEmpty(m_lastResult.ResultsFolder) ? 0f : 36f), Screen.height - 20f);

        /// <summary>
        /// Keeps the game's current event system disabled while the mouse is over an open
        /// modal. This stops clicks on the modal from also landing on the menu behind it.
        /// </summary>
        private void UpdateUiBlock()
        {
            bool insideModal = false;
            // Input measures Y from the bottom and GUI rects from the top, so Y is flipped.
            // Example: on a 1080-pixel screen, mouse y 100 becomes 980.
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (s_showConfirmModal)
            {
                insideModal = ModalRect(ConfirmWidth, ConfirmHeight).Contains(mouse);
            }
            else if (m_showResultsModal && m_lastResult != null)
            {
                insideModal = ModalRect(ResultsWidth, ResultsHeight()).Contains(mouse);
            }

            if (!insideModal)
            {
                ReleaseUiBlock();
                return;
            }

            EventSystem current = EventSystem.current;
            // The system is captured only once and only if enabled, so ReleaseUiBlock never turns
            // on one that was already off.
            if (current != null && current.enabled && m_blockedEventSystem == null)
            {
                current.enabled = false;
                m_blockedEventSystem = current;
            }
        }

        /// <summary>
        /// Re-enables only the event system that UpdateUiBlock disabled, then forgets it.
        /// </summary>
        private void ReleaseUiBlock()
        {
            if (m_blockedEventSystem == null) return;
            m_blockedEventSystem.enabled = true;
            m_blockedEventSystem = null;
        }

        /// <summary>
        /// Builds a 1-pixel frame. Example: 6×6 gives an outer ring of 20 border pixels around 16
        /// fill pixels, stored row by row at y × w + x.
        /// </summary>
        private static Texture2D MakeBordered(int w, int h, Color fill, Color border)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = x == 0 || x == w - 1 || y == 0 || y == h - 1 ? border : fill;
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private void InitStyles()
        {
            // Rebuilding the textures also clears the button style so it is rebuilt against the
            // new textures.
            if (btnNormalTex == null || btnHoverTex == null)
            {
                // Gold-bordered slate button backgrounds.
                btnNormalTex = MakeBordered(6, 6, new Color(0.06f, 0.07f, 0.10f, 0.9f), new Color(0.85f, 0.68f, 0.28f, 0.4f));
                btnHoverTex = MakeBordered(6, 6, new Color(0.12f, 0.14f, 0.20f, 0.95f), new Color(0.96f, 0.82f, 0.35f, 0.9f));
                m_modalBtnStyle = null;
            }

            if (m_hudTextStyle == null)
            {
                m_hudTextStyle = new GUIStyle();
                m_hudTextStyle.fontSize = 13;
                m_hudTextStyle.fontStyle = FontStyle.Bold;
                m_hudTextStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_hudTextStyle.alignment = TextAnchor.MiddleCenter;
                m_hudTextStyle.richText = true;
            }

            if (m_modalHeaderStyle == null)
            {
                m_modalHeaderStyle = new GUIStyle();
                m_modalHeaderStyle.fontSize = 15;
                m_modalHeaderStyle.fontStyle = FontStyle.Bold;
                m_modalHeaderStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_modalHeaderStyle.alignment = TextAnchor.MiddleCenter;
                m_modalHeaderStyle.richText = true;
            }

            if (m_modalSubHeaderStyle == null)
            {
                m_modalSubHeaderStyle = new GUIStyle();
                m_modalSubHeaderStyle.fontSize = 11;
                m_modalSubHeaderStyle.fontStyle = FontStyle.Bold;
                m_modalSubHeaderStyle.normal.textColor = new Color(0.78f, 0.66f, 0.40f);
                m_modalSubHeaderStyle.richText = true;
            }

            if (m_modalRowStyle == null)
            {
                m_modalRowStyle = new GUIStyle();
                m_modalRowStyle.fontSize = 11;
                m_modalRowStyle.normal.textColor = new Color(0.94f, 0.90f, 0.82f);
                m_modalRowStyle.richText = true;
                m_modalRowStyle.wordWrap = true;
            }

            if (m_modalBtnStyle == null)
            {
                m_modalBtnStyle = new GUIStyle();
                m_modalBtnStyle.normal.background = btnNormalTex;
                m_modalBtnStyle.hover.background = btnHoverTex;
                // A 2-pixel border keeps the textures' edges unstretched when a button scales the
                // 6×6 texture.
                m_modalBtnStyle.border = new RectOffset(2, 2, 2, 2);
                m_modalBtnStyle.fontSize = 12;
                m_modalBtnStyle.fontStyle = FontStyle.Bold;
                m_modalBtnStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_modalBtnStyle.hover.textColor = Color.white;
                m_modalBtnStyle.alignment = TextAnchor.MiddleCenter;
            }
        }

        /// <summary>
        /// Returns early when nothing is on screen. Draw order puts the notice first, then the
        /// confirmation, the HUD and the results, so later items draw over earlier ones.
        /// </summary>
        private void OnGUI()
        {
            if (!IsRunning && !s_showConfirmModal && !m_showResultsModal && string.IsNullOrEmpty(m_statusNotice)) return;

            InitStyles();

            if (!string.IsNullOrEmpty(m_statusNotice))
            {
                Rect noticeRect = new Rect((Screen.width - 640f) / 2f, 60f, 640f, 36f);
                DrawNjordBox(noticeRect, 0.96f);
                GUI.Label(noticeRect, m_statusNotice, m_hudTextStyle);
            }

            // The confirmation and results are drawn only when no run is active, while the HUD is
            // drawn only during one.
            if (s_showConfirmModal && !IsRunning)
            {
                DrawConfirmModal();
            }

            if (IsRunning)
            {
                DrawRunHud();
            }

            if (m_showResultsModal && m_lastResult != null && !IsRunning)
            {
                DrawResultsModal();
            }
        }

        /// <summary>
        /// Content is inset 24 pixels horizontally and 18 vertically inside the box. Start goes
        /// through ConfirmStart; Cancel closes and schedules the unblock.
        /// </summary>
        private void DrawConfirmModal()
        {
            Rect box = ModalRect(ConfirmWidth, ConfirmHeight);
            DrawNjordBox(box, 0.99f);

            GUILayout.BeginArea(new Rect(box.x + 24f, box.y + 18f, box.width - 48f, box.height - 36f));

            GUILayout.Label("🔥 MENU SCENE GRAPHICS STRESS TEST 🔥", m_modalHeaderStyle);
            GUILayout.Space(6);
            GUILayout.Label("<b>Run the stress test?</b>", m_modalSubHeaderStyle);
            GUILayout.Space(8);

            GUILayout.Label($"🎬 <b>Route:</b> the camera tours the viewpoints of the main menu scene ({s_previewLegs} legs of {LegSeconds:F1} s after a {1.5f:F1} s settle, about {PlannedSeconds(s_previewLegs):F0} s in total) while frame times are recorded.", m_modalRowStyle);
            GUILayout.Space(4);
            GUILayout.Label("💾 <b>Settings:</b> your current settings are used as they are and put back exactly when the run ends or is aborted, so your profile does not change. Settings closes as if you pressed OK.", m_modalRowStyle);
            GUILayout.Space(4);
            GUILayout.Label("ℹ️ <b>Scope:</b> only the menu scene is measured. It is far lighter than a world, so use it to compare presets on this PC, not to predict in-game FPS.", m_modalRowStyle);
            GUILayout.Space(4);
            GUILayout.Label("🛡️ <b>Abort:</b> press <color=#F87171><b>[ESC]</b></color> at any time. An aborted run records nothing.", m_modalRowStyle);

            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("🔥 START STRESS TEST", m_modalBtnStyle, GUILayout.Height(38f)))
            {
                ConfirmStart();
            }
            GUILayout.Space(12);
            if (GUILayout.Button("✕ Cancel", m_modalBtnStyle, GUILayout.Height(38f)))
            {
                CloseConfirmModal();
            }
            GUILayout.EndHorizontal();

            GUILayout.EndArea();
        }

        private void DrawRunHud()
        {
            // Two lines: status, then timer.
            Rect hudRect = new Rect((Screen.width - 720f) / 2f, 16f, 720f, 68f);
            DrawNjordBox(hudRect, 0.97f);

            // Example: a 0.02 s frame shows 50 FPS; zero before the first tick avoids division by
            // zero.
            float currentFps = m_lastFrameSeconds > 0f ? (1f / m_lastFrameSeconds) : 0f;
            int stages = m_route.Count;
            // "Finishing" covers an index past the last leg, and Mathf.Min keeps the leg number
            // from exceeding the total.
            string stageLabel = m_currentStage >= 0 && m_currentStage < stages
                ? StageName(m_currentStage)
                : "Finishing";
            // Leg 1 shows that it is waiting until the recorder has settled.
            if (m_recorder != null && m_currentStage == 0 && !m_recorder.Settled) stageLabel += " (getting ready)";
            string titleStr = $"<b>🔥 MENU SCENE STRESS TEST</b>  |  Leg <color=#F5D058>{Mathf.Min(m_currentStage + 1, stages)}/{stages}: {stageLabel}</color>";
            string timerStr = $"FPS: <color=#52E08D>{currentFps:F0}</color>  |  Est. VRAM peak: <color=#F5D058>{m_peakVramMb / 1024f:F1}G</color>  |  Elapsed: <color=#C8A865>{m_elapsed:F1}s / {PlannedSeconds(stages):F0}s</color>  |  <color=#F87171>[ESC] abort</color>";

            GUI.Label(new Rect(hudRect.x, hudRect.y + 7f, hudRect.width, 24f), titleStr, m_hudTextStyle);
            GUI.Label(new Rect(hudRect.x, hudRect.y + 35f, hudRect.width, 24f), timerStr, m_hudTextStyle);
        }

        /// <summary>
        /// Layout is header, system lines, per-leg rows, overall figures and then buttons;
        /// ResultsHeight sizes the box for the stage count and the optional lines.
        /// </summary>
        private void DrawResultsModal()
        {
            BenchmarkResult res = m_lastResult;

            Rect box = ModalRect(ResultsWidth, ResultsHeight());
            DrawNjordBox(box, 0.98f);

            GUILayout.BeginArea(new Rect(box.x + 22f, box.y + 14f, box.width - 44f, box.height - 28f));

            GUILayout.Label("👑 MENU SCENE STRESS TEST SCORECARD 👑", m_modalHeaderStyle);
            GUILayout.Space(2);
            GUILayout.Label($"<b>Rating:</b> <color=#F5D058>{res.Tier}</color>   |   <b>Score:</b> <color=#52E08D>{res.Score} pts</color>", m_modalHeaderStyle);
            GUILayout.Space(6);

            GUILayout.Label($"🎮 <b>GPU:</b> {res.GpuName} [{res.GraphicsApi}]  |  <b>Preset:</b> <color=#F5D058>{res.PresetName}</color>", m_modalRowStyle);
            GUILayout.Label($"🖥️ <b>Scene:</b> main menu at {res.Resolution}  |  <b>Tested:</b> {res.TotalFrames} frames across {res.DurationSeconds:F1}s", m_modalRowStyle);
            if (!string.IsNullOrEmpty(res.FrameCapNote))
            {
                GUILayout.Label("<color=#FB923C>⚠ " + res.FrameCapNote + "</color>", m_modalRowStyle);
            }

            GUILayout.Space(8);
            GUILayout.Label("━━━━  PER-LEG FPS  ━━━━", m_modalSubHeaderStyle);
            GUILayout.Space(2);

            foreach (StageResult stage in res.Stages)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"<b>{stage.Name}</b>", m_modalRowStyle, GUILayout.Width(190f));
                GUILayout.Label($"Avg: <color=#52E08D><b>{stage.AverageFps:F1} FPS</b></color>", m_modalRowStyle, GUILayout.Width(140f));
                GUILayout.Label($"1% Low: <color=#F5D058>{stage.Percent1LowFps:F1} FPS</color>", m_modalRowStyle, GUILayout.Width(140f));
                GUILayout.Label($"<size=10><color=#C8A865>{stage.FrameCount}f</color></size>", m_modalRowStyle);
                GUILayout.EndHorizontal();
                GUILayout.Space(1);
            }

            GUILayout.Space(8);
            GUILayout.Label("━━━━  OVERALL  ━━━━", m_modalSubHeaderStyle);
            GUILayout.Space(2);

            GUILayout.Label($"🎯 <b>Average:</b> <color=#52E08D><b>{res.AverageFps:F1} FPS</b></color>  |  <b>Min/Max:</b> {res.MinFps:F0} / {res.MaxFps:F0} FPS", m_modalRowStyle);
            GUILayout.Label($"📊 <b>1% Low:</b> <color=#F5D058>{res.Percent1LowFps:F1} FPS</color>  |  <b>0.1% Low:</b> <color=#F87171>{res.Percent01LowFps:F1} FPS</color>", m_modalRowStyle);
            GUILayout.Label($"📈 <b>Frame-time deviation:</b> {res.FrameTimeDeviationMs:F2} ms  |  💾 <b>Est. peak VRAM:</b> <color=#38BDF8>{res.EstPeakVramGB:F2} GB</color>", m_modalRowStyle);
            GUILayout.Label($"⏱️ <b>p99 frame time:</b> {res.P99Ms:F1} ms  |  <b>Hitches:</b> {res.Hitches} (frames longer than twice the middle frame time of their leg)", m_modalRowStyle);
            if (!string.IsNullOrEmpty(res.ResultsFolder))
            {
                // Only the last folder name is shown, appended to the benchmark path text.
                GUILayout.Label($"📁 <b>Saved:</b> results.csv and summary.txt in BepInEx/config/GraphicsOverdrive/Benchmarks/{Path.GetFileName(res.ResultsFolder)}", m_modalRowStyle);
            }

            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();
            // Builds a single line with the score, tier, per-leg figures and system details for
            // pasting elsewhere.
            if (GUILayout.Button("📋 Copy Results", m_modalBtnStyle, GUILayout.Height(32f)))
            {
                string stagesData = "";
                foreach (StageResult stage in res.Stages)
                {
                    stagesData += $"{stage.Name}: {stage.AverageFps:F1} FPS (1% low {stage.Percent1LowFps:F1}) | ";
                }
                GUIUtility.systemCopyBuffer = $"[GraphicsOverdrive] Menu stress test: score {res.Score} | {res.Tier} | average {res.AverageFps:F1} FPS (1% low {res.Percent1LowFps:F1}) | {stagesData}est. peak VRAM {res.EstPeakVramGB:F1}G | {res.PresetName} on {res.GpuName} at {res.Resolution}";
                SetStatusNotice("Copied the results to the clipboard.");
            }
            if (GUILayout.Button("✕ Close", m_modalBtnStyle, GUILayout.Height(32f)))
            {
                m_showResultsModal = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.EndArea();
        }

        /// <summary>
        /// GUI.color tints the white texture for the fill and then for the border, and is put back
        /// afterwards so later GUI draws are unaffected.
        /// </summary>
        private void DrawNjordBox(Rect rect, float bgAlpha)
        {
            Color previousColor = GUI.color;

            // Background
            GUI.color = new Color(0.015f, 0.015f, 0.025f, bgAlpha);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);

            // Gold border
            GUI.color = new Color(0.85f, 0.68f, 0.28f, 0.75f);

            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - 1f, rect.width, 1f), Texture2D.whiteTexture);
            // The side strips start 1 pixel lower and are 2 pixels shorter, so they do not overlap
            // the top and bottom strips.
            GUI.DrawTexture(new Rect(rect.x, rect.y + 1f, 1f, rect.height - 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - 1f, rect.y + 1f, 1f, rect.height - 2f), Texture2D.whiteTexture);

            GUI.color = previousColor;
        }
    }
}
