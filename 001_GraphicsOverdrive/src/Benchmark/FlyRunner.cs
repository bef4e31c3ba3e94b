using System;
using System.Collections;
using UnityEngine;

namespace GraphicsOverdrive.Benchmark {
    /// <summary>
    /// The driver every pass of the benchmark shares. Starting a run means every pass takes the same route: it
    /// makes sure the benchmark world is loaded, fades to black, protects the character, parks the camera and
    /// only then lets the pass do its work.
    /// </summary>
    /// <remarks>
    /// The fade and the status text are drawn from OnGUI, not into the world, so they never enter a picture
    /// being measured. The character is kept protected and still, because a character that can be killed or
    /// pushed around under a running pass would throw the numbers away. Everything taken over is put back as
    /// it was.
    /// </remarks>
    internal abstract class FlyRunner : MonoBehaviour, IRunHost {
        /// <summary>
        /// Cleared only by the instance it points to, so a later runner is never unset by an
        /// earlier one.
        /// </summary>
        protected static FlyRunner s_instance;

        protected const float MaxFadeStep = 0.05f; // fraction of the full fade a second may travel
        protected const float LoadTimeout = 1800f; // seconds; a first start of a new world takes minutes

        public const float TourWeatherBlendSeconds = 40f;

        protected World m_world;

        /// <summary>
        /// Whatever the player had selected on the start menu before: which character and which world.
        /// </summary>
        protected BenchmarkWorld.MenuState m_menu;

        protected bool m_sessionStarted; // a session on the benchmark world has been started
        protected bool m_inWorld;        // the local player is in the benchmark world
        protected bool m_notOurs;        // a different world was loaded instead

        protected string m_abort;   // the player stopped it; restore everything, then finish
        protected string m_failure; // something went wrong; the reason

        protected IEnumerator m_driver;
        protected IEnumerator m_run;
        protected IEnumerator m_end;
        protected IDisposable m_held;

        protected float m_fade; // what is on screen now: 0 is the game, 1 is black
        protected float m_fadeTarget;
        protected float m_fadeSeconds = 0.5f;

        protected string m_line2 = "";
        protected string m_line3 = "";

        GUIStyle m_style;
        bool m_guiFailed;
        bool m_updateFailed;

        protected bool m_flying;
        protected Vector3 m_posePosition;
        protected float m_poseYaw;
        protected float m_posePitch;
        protected float m_poseRoll;

        TourShowcaseWorld m_showcase;

        protected abstract string Tag { get; }
        protected abstract string Title { get; } // what the run is, for the status line
        protected abstract string Subject { get; } // "The screenshot", "The camera path", ...
        protected abstract bool CreaturesOn { get; }

        protected abstract IEnumerator RunContent();
        protected abstract void Ended();
        protected abstract void EndedByDestroy();

        /// <summary>True while the run may be abandoned with Esc.</summary>
        protected virtual bool EscapeStops { get { return false; } }

        /// <summary>True while the player keeps the cursor and may move it over the run's own buttons.</summary>
        protected virtual bool FreeCursor { get { return false; } }

        /// <summary>True if the run keeps the live tweak overlay closed while it runs.</summary>
        protected virtual bool ClosesOverlay { get { return true; } }

        /// <summary>True if the run draws its own heading and lines of progress over the blackouts.</summary>
        protected virtual bool DrawsStatus { get { return true; } }

        /// <summary>How long the world may take to appear before the run is given up on.</summary>
        protected virtual float LoadLimit { get { return LoadTimeout; } }

        protected virtual void BeforeEnd() { }

        protected virtual void OnFailureBeforeRunning(string reason) { }

        protected static void Warn(string tag, string message) {
            Plugin.LogWarning("[" + tag + "] " + message);
        }

        protected void Warn(string message) { Warn(Tag, message); }

        protected void Info(string message) { Plugin.LogInfo("[" + Tag + "] " + message); }

        protected void StartDriver() {
            m_driver = Driver();
            StartCoroutine(m_driver);
        }

        void Update() {
            WorldBenchmark.Tick();

            try {
                // The fade moves whether or not the simulation is paused: starting and ending happen while it is.
                float dt = Time.unscaledDeltaTime;
                // Each frame moves the fade by at most min(dt, 0.05) / max(0.05, m_fadeSeconds).
                // With 0.5 s and 60 fps that is 0.0167 / 0.5 ≈ 0.033 a frame, so black in about
                // half a second. A 2 s hitch counts as 0.05 and moves it only 0.1, so a stall
                // never jumps the fade. A fade length of 0 still divides by 0.05.
                m_fade = Mathf.MoveTowards(m_fade, m_fadeTarget, Mathf.Min(dt, MaxFadeStep) / Mathf.Max(MaxFadeStep, m_fadeSeconds));

                if (EscapeStops && m_abort == null && m_failure == null && Input.GetKeyDown(KeyCode.Escape))
                    Abort("Stopped with Esc.");

                if (ClosesOverlay && LiveTweakOverlay.IsOpen)
                    LiveTweakOverlay.IsOpen = false;

                if (m_sessionStarted)
                    CheckSession();

                if (!m_inWorld)
                    return;

                // The HUD stays hidden while the character is protected, even if the game shows it again.
                if (m_savedValid && Hud.instance != null)
                    Hud.instance.m_userHidden = true;

                UpdateInWorld(dt);
                UpdateShowcase();

                if (m_flying) {
                    // The character is dragged along with the camera each frame, so whatever
                    // follows the player stays with the view.
                    WorldBenchmark.s_cameraPos = m_posePosition;
                    MovePlayer(m_posePosition);
                }
            } catch (Exception ex) {
                // Only the first exception is logged, but Update keeps running every frame
                // afterwards.
                if (!m_updateFailed) {
                    m_updateFailed = true;
                    // Deliberately non-fatal: this is an interface frame. Dying here just costs the run.
                    Plugin.LogWarning("[" + Tag + "] Update failed (further errors hidden): " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        protected virtual void UpdateInWorld(float dt) { }

        /// <summary>
        /// Sets the fire avenues of the plan up as local visuals: nothing of them is saved or sent.
        /// </summary>
        protected void BuildShowcase(TourPlan plan) {
            try {
                ZNetScene scene = ZNetScene.instance;
                m_showcase = TourShowcaseWorld.Create(plan, new GameTourWorld(), delegate(string name) {
                    return scene != null ? scene.GetPrefab(name) : null;
                });
                Info(string.Format("Fire avenues: {0} avenue(s), {1} fires, torches and braziers set up as local visuals ({2} lights, {3} particle systems), {4} left out; {5} network components (none: nothing is saved or sent).",
                    m_showcase.Avenues, m_showcase.Placed, m_showcase.Lights, m_showcase.ParticleSystems, m_showcase.Skipped, m_showcase.NetworkComponents()));
                foreach (string problem in m_showcase.Problems)
                    Warn("Fire avenues: " + problem + ".");
            } catch (Exception ex) {
                Warn("The fire avenues could not be set up: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the fire avenues around the camera; the ground height is given only where a zone is loaded.
        /// </summary>
        private void UpdateShowcase() {
            if (m_showcase == null || m_showcase.Destroyed)
                return;
            ZoneSystem zones = ZoneSystem.instance;
            m_showcase.Update(m_posePosition, delegate(float x, float z) {
                Vector3 pos = new Vector3(x, 0f, z);
                float h;
                // NaN stands for no height, and the ground is read only where a zone is loaded.
                if (zones == null || !zones.IsZoneLoaded(pos) || !zones.GetGroundHeight(pos, out h))
                    return float.NaN;
                return h;
            });
        }

        private void DestroyShowcase() {
            if (m_showcase == null)
                return;
            try {
                m_showcase.Destroy();
                Info("The fire avenues are gone.");
            } catch (Exception ex) {
                Warn("Removing the fire avenues failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            m_showcase = null;
        }

        void LateUpdate() {
            if (ClosesOverlay && LiveTweakOverlay.IsOpen)
                LiveTweakOverlay.IsOpen = false;

            if (!m_inWorld)
                return;

            try {
                if (FreeCursor) {
                    if (Cursor.lockState != CursorLockMode.None)
                        ZCursor.LockState = CursorLockMode.None;
                    if (!Cursor.visible)
                        ZCursor.Show();
                }
                else if (m_flying && Cursor.visible) {
                    ZCursor.Hide();
                }

                if (!m_flying)
                    return;

                var gc = GameCamera.instance;
                if (gc != null) {
                    gc.transform.position = m_posePosition;
                    // The pose angles are in radians; Quaternion.Euler takes degrees, in pitch,
                    // yaw, roll order. A yaw of π/2 faces 90°.
                    gc.transform.rotation = Quaternion.Euler(m_posePitch * Mathf.Rad2Deg, m_poseYaw * Mathf.Rad2Deg, m_poseRoll * Mathf.Rad2Deg);
                    // Both cameras get the same field of view, so the sky and the world line up.
                    if (gc.m_camera != null)
                        gc.m_camera.fieldOfView = gc.m_fov;
                    if (gc.m_skyCamera != null)
                        gc.m_skyCamera.fieldOfView = gc.m_fov;
                }
            } catch (Exception ex) {
                Warn("placing the camera failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        void MovePlayer(Vector3 pos) {
            Player p = Player.m_localPlayer;
            // A teleport in progress is left to finish; the character is moved again on the next
            // frame.
            if (p == null || p.IsTeleporting())
                return;
            p.transform.position = pos;
            if (m_body != null) {
                // The rigidbody's own position, or FixedUpdate would put the character back where it was.
                m_body.position = pos;
                m_body.linearVelocity = Vector3.zero;
                m_body.angularVelocity = Vector3.zero;
            }
        }

        Rigidbody m_body;

        bool m_savedValid;
        bool m_savedGod;
        bool m_savedGhost;
        bool m_savedDebugFly;
        bool m_savedDetect;
        bool m_savedDebugTime;
        bool m_savedHudHidden;
        bool m_savedTutorials;
        float m_savedDebugTimeValue;
        string m_savedDebugEnv = "";
        float m_savedTransition = 2f;

        void CheckSession() {
            ZNet net = ZNet.instance;
            // Identity, not a name match: any other world object counts as not ours.
            bool ours = ReferenceEquals(ZNet.World, m_world);
            string why = WorldBenchmark.EvaluateSession(net != null, net != null && net.IsServer(), ZNet.IsOpenServer(), net != null ? net.GetPeers().Count : 0, ours);
            if (why == null)
                return;
            if (!ours)
                m_notOurs = true; // do not touch a server that was never ours
            Abort(why);
        }

        protected void Abort(string reason) {
            // The first reason wins; later stops neither replace it nor log again.
            if (m_abort != null)
                return;
            m_abort = reason;
            Plugin.LogInfo("[" + Tag + "] Stopping: " + reason);
        }

        void OnGUI() {
            // Only Repaint events draw. When no run is active the overlay is still drawn until the
            // fade has dropped below 0.001, so the fade back after the end stays visible.
            if (m_guiFailed || Event.current.type != EventType.Repaint || !WorldBenchmark.IsRunning && m_fade <= 0.001f)
                return;

            try {
                // Above the game's interface, under nothing: this is the screen until the run is over.
                GUI.depth = -32000;
                // Eases the linear fade value, so the black ramps in and out softly at both ends.
                float a = Mathf.SmoothStep(0f, 1f, m_fade);
                if (a > 0.001f) {
                    Color was = GUI.color;
                    GUI.color = new Color(0f, 0f, 0f, a);
                    GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                    GUI.color = was;
                }
                if (WorldBenchmark.IsRunning && DrawsStatus)
                    DrawText(a);
            } catch (Exception ex) {
                // One failure switches off the fade and the text for the rest of this object's
                // life, instead of throwing every frame.
                m_guiFailed = true;
                Plugin.LogWarning("[" + Tag + "] The status text failed and was switched off: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        void DrawText(float blackness) {
            // .NETFramework 4.8 is C# 7.3, which has no null-coalescing assignment.
            if (m_style == null) {
                m_style = new GUIStyle(GUI.skin.label) {
                    richText = false,
                    wordWrap = true,
                    alignment = TextAnchor.UpperLeft
                };
                m_style.normal.textColor = Color.white;
            }

            // Integer division: at 1080 px high the size is 1080 / 55 = 19, kept within 13 to 30.
            // Lines are then at most 19 × 40 = 760 px wide, and the backdrop is 19 × 3.9 ≈ 74 px
            // high.
            int size = Mathf.Clamp(Screen.height / 55, 13, 30);
            m_style.fontSize = size;
            float x = 16f;
            float y = 14f;
            float width = Mathf.Min(Screen.width - 2 * x, size * 40f);
            Rect backdrop = new Rect(x - 6f, y - 4f, width + 12f, size * 3.9f);
            Color was = GUI.color;
            // The backdrop is 0.45 opaque over the game and vanishes as the screen goes black,
            // where the white text already stands out.
            GUI.color = new Color(0f, 0f, 0f, 0.45f * (1f - blackness));
            GUI.DrawTexture(backdrop, Texture2D.whiteTexture);
            GUI.color = was;
            GUI.Label(new Rect(x, y, width, size * 1.4f), Title, m_style);
            GUI.Label(new Rect(x, y + size * 1.3f, width, size * 1.4f), m_line2, m_style);
            GUI.Label(new Rect(x, y + size * 2.6f, width, size * 1.4f), m_line3, m_style);
        }

        // The sea level of the world, or the game's usual one while no zone system exists.
        protected static float WaterLevel() {
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        }

        // The terrain where it has been built, and the generator's height where it has not.
        static float GroundAt(float x, float z) {
            ZoneSystem zs = ZoneSystem.instance;
            float h;
            if (zs != null && zs.GetGroundHeight(new Vector3(x, 0f, z), out h))
                return h;
            // With neither a zone system nor a generator the ground is taken as 0.
            return WorldGenerator.instance != null ? (float)WorldGenerator.instance.GetHeight(x, z) : 0f;
        }

        /// <summary>
        /// yield return may not stand in a try block that has a catch, so each MoveNext is wrapped
        /// by hand and the yield sits outside. Whether Run finishes, breaks or throws, EndRun
        /// always runs afterwards.
        /// </summary>
        IEnumerator Driver() {
            IEnumerator run = m_run = Run();
            while (true) {
                object step;
                try {
                    if (!run.MoveNext())
                        break;
                    step = run.Current;
                } catch (Exception ex) {
                    // A throw anywhere in Run, including inside RunContent, ends up here and
                    // becomes the failure the run reports.
                    m_failure = Subject + " hit a problem: " + ex.Message;
                    Plugin.LogError(string.Format("[{0}] {1}", Tag, ex));
                    break;
                }
                yield return step;
            }
            // From here on only the ending is live; OnDestroy disposes whichever enumerator is
            // still set.
            m_run = null;

            IEnumerator end = m_end = EndRun();
            while (true) {
                object step;
                try {
                    if (!end.MoveNext())
                        break;
                    step = end.Current;
                } catch (Exception ex) {
                    // Already putting things back; nothing left to do with the failure but say so.
                    Plugin.LogError(string.Format("[{0}] Putting things back hit a problem: {1}", Tag, ex));
                    break;
                }
                yield return step;
            }
        }

        protected void SetLines(string line2, string line3) {
            ((IRunHost)this).Status(line2, line3);
        }

        /// <summary>Waits until the condition holds, giving up after the timeout. Always returns in time.</summary>
        protected static IEnumerable WaitFor(Func<bool> done, float timeout) {
            float t0 = Time.unscaledTime;
            while (!done() && Time.unscaledTime - t0 < timeout)
                yield return null;
        }

        IEnumerator Run() {
            SetLines("Starting...", StopHint);
            yield return null;
            yield return null;

            // A settings window still open would be painted over; close it and wait until it is really gone
            // before fading or parking anything.
            foreach (object step in CloseSettingsWindow())
                yield return step;
            // A settings window that cannot be closed ends the run before anything is faded or
            // loaded.
            if (Stopping)
                yield break;
            if (ClosesOverlay)
                LiveTweakOverlay.IsOpen = false;

            if (!BenchmarkWorld.TryPrepare(out m_world, out string why)) {
                m_failure = why;
                yield break;
            }
            if (Stopping)
                yield break;

            SetLines("Starting the benchmark world...", StopHint + " The first start of a new world takes a few minutes.");
            m_fadeTarget = 1f;
            m_fadeSeconds = 0.5f;
            // Goes on after 5 s even if the screen is not fully black yet.
            foreach (object step in WaitFor(() => m_fade >= 0.998f, 5f))
                yield return step;
            if (Stopping)
                yield break;

            // Remembered now, while the player is still on their own ground, and not a moment later: a
            // selection changed during the load below would otherwise be the one that ends up saved.
            m_menu = BenchmarkWorld.CaptureMenuState();
            WorldBenchmark.s_world = m_world;
            // Set before the session begins, so Update watches the load through CheckSession and
            // the end puts the menu selection back even if the load fails.
            m_sessionStarted = true;
            BenchmarkWorld.BeginSession(m_world);
            Info("Started the session in \"" + m_world.m_name + "\" (seed \"" + m_world.m_seedName + "\"), local single player, server not opened.");

            foreach (object step in WaitForWorld())
                yield return step;
            // WaitForWorld sets a failure on every way out that leaves the player outside the
            // world.
            if (!m_inWorld)
                yield break;
            // A stop requested during the load is only acted on here, once the world is in and can
            // be left through a proper logout.
            if (Stopping)
                yield break;

            PrepareSession();
            foreach (object step in CacheWorld())
                yield return step;
            // Pumped by hand inside Run so an exception from the pass reaches Driver's catch, not
            // just this loop.
            IEnumerator content = RunContent();
            while (content.MoveNext())
                yield return content.Current;
        }

        IEnumerable CacheWorld() {
            ZNet net = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            // Runs at most once per start and only on a world this run owns whose locations are
            // generated; otherwise nothing is saved.
            if (net == null || zs == null || m_world == null || m_world.m_needsDB || !zs.LocationsGenerated || m_notOurs)
                yield break;

            float t0 = Time.realtimeSinceStartup;
            try {
                WorldBenchmark.s_cacheSave = true;
                net.Save(true, false, false);
                Info(string.Format("Saved the new benchmark world once, after {0:F1} s: its {1} locations are kept, so the next start does not place them again.", Time.realtimeSinceStartup - t0, zs.m_locationInstances.Count));
            } catch (Exception ex) {
                Warn("Saving the new benchmark world's locations failed (every start places them again): " + ex.GetType().Name + ": " + ex.Message);
            } finally {
                // Cleared even when the save throws, so the flag is raised only for the length of
                // this one save.
                WorldBenchmark.s_cacheSave = false;
            }
            yield return null;
        }

        protected virtual string StopHint {
            get {
                return "Esc stops it.";
            }
        }

        /// <summary>
        /// Closes the game's own settings window if it is open or on its way, and waits until it is really
        /// gone.
        /// </summary>
        IEnumerable CloseSettingsWindow() {
            // Only the first failure is kept; a later one never replaces an earlier reason.
            return SettingsCloser.Close(new GameSettingsWindow(), () => Time.unscaledTime, 6f, delegate (string reason) {
                if (m_failure == null)
                    m_failure = reason;
            });
        }

        /// <summary>
        /// Presents the game's settings window through the contract the closer uses, and only wraps it. The
        /// window being absent is a condition the contract reports rather than an exception.
        /// </summary>
        sealed class GameSettingsWindow : ISettingsWindow {
            public bool Open { get { return Settings.instance != null; } }
            public bool SaveStarted { get { return Settings.instance != null && Settings.instance.m_tabsToSave > 0; } }
            public void BlockNavigation(bool block) {
                Settings settings = Settings.instance;
                if (settings != null)
                    settings.BlockNavigation(block);
            }
            public void Ok() {
                Settings settings = Settings.instance;
                if (settings != null)
                    settings.OnOk();
            }
        }

        IEnumerable WaitForWorld() {
            float t0 = Time.unscaledTime;
            while (true) {
                if (m_notOurs) {
                    // The reason CheckSession gave is preferred over the generic one.
                    m_failure = m_abort ?? "A different world was loaded.";
                    yield break;
                }
                if (Player.m_localPlayer != null && Game.instance != null && ZNet.instance != null) {
                    m_inWorld = true;
                    Vector3 where = Player.m_localPlayer.transform.position;
                    Info(string.Format("The benchmark world has loaded after {0:F0} s; the character is at ({1:F0}, {2:F0}, {3:F0}).",
                        Time.unscaledTime - t0, where.x, where.y, where.z));
                    yield break;
                }

                float elapsed = Time.unscaledTime - t0;
                SetLines(elapsed < 20f ? "Starting the benchmark world..." : "Loading the benchmark world. The first start builds its map, so it takes a while.",
                    m_abort != null ? "Stopping as soon as the world has loaded." : LoadingHint);
                if (elapsed > LoadLimit) {
                    // 1800 s / 60 is reported as 30 minutes.
                    m_failure = "The benchmark world did not load in " + (int)(LoadLimit / 60f) + " minutes.";
                    yield break;
                }

                FejdStartup fejd = FejdStartup.instance;
                // After 20 s with no game, no network, the start screen idle and no loading screen
                // shown, the start is taken as failed rather than waiting out the full limit.
                if (elapsed > 20f && Game.instance == null && ZNet.instance == null && fejd != null && !fejd.m_startingWorld
                    && !(fejd.m_loading != null && fejd.m_loading.activeSelf)) {
                    m_failure = "The world did not start.";
                    yield break;
                }

                yield return null;
            }
        }

        protected virtual string LoadingHint {
            get {
                return "Esc stops it once the world has loaded.";
            }
        }

        /// <summary>
        /// Called in the same frame that WaitForWorld saw the local player, so p is not null here.
        /// </summary>
        void PrepareSession() {
            Player p = Player.m_localPlayer;
            EnvMan em = EnvMan.instance;
            m_body = p.GetComponent<Rigidbody>();

            m_savedGod = p.InGodMode();
            m_savedGhost = p.InGhostMode();
            m_savedDebugFly = p.m_debugFly;
            // With no rigidbody this stays true, and RestoreSession touches detectCollisions only
            // when a body exists.
            m_savedDetect = m_body == null || m_body.detectCollisions;
            m_savedDebugTime = em != null && em.m_debugTimeOfDay;
            m_savedDebugTimeValue = em != null ? em.m_debugTime : 0.5f;
            m_savedDebugEnv = em != null ? (em.m_debugEnv ?? "") : "";
            m_savedTransition = em != null ? em.m_transitionDuration : 2f;
            m_savedHudHidden = Hud.instance != null && Hud.instance.m_userHidden;
            // The game's own tutorials put a raven over the screen; tutorial text is off for the whole pass
            // and put back afterwards.
            m_savedTutorials = Raven.m_tutorialsEnabled;
            // Set after every value is captured and before anything is changed. RestoreSession
            // writes nothing back unless it is set, and Update re-hides the HUD only while it is.
            m_savedValid = true;

            p.SetGodMode(true);
            p.SetGhostMode(true);
            p.m_debugFly = true;
            if (m_body != null)
                m_body.detectCollisions = false;
            Raven.m_tutorialsEnabled = false;

            if (Hud.instance != null)
                Hud.instance.m_userHidden = true;

            Info("Character protected (god, ghost and debug flight on, no collisions), HUD hidden, tutorial ravens off, creatures " + (CreaturesOn ? "on" : "off") + ".");
            try {
                // The game's own account of how much of the world a session keeps loaded around the camera.
                // Read, never set.
                SimulationDistance d = ZoneSystem.instance.m_simulationDistance;
                Info(string.Format("Game context: simulation distance near {0}, far {1}{2}; it sets how much of the world is loaded around the camera.",
                    d.NearSimulationDistance, d.FarSimulationDistance, d.IsClassic ? " (classic)" : ""));
            } catch (Exception ex) {
                Warn("could not read the simulation distance: " + ex.Message);
            }
        }

        /// <summary>
        /// Puts everything PrepareSession changed back, whether the run ended normally or not, and is safe to
        /// call more than once.
        /// </summary>
        void RestoreSession() {
            // The camera is released even when nothing was saved, for example when the load never
            // finished.
            m_flying = false;
            WorldBenchmark.s_cameraActive = false;

            if (!m_savedValid)
                return;
            // Cleared before restoring, so a second call does nothing and a throw partway through
            // is not retried.
            m_savedValid = false;

            try {
                EnvMan em = EnvMan.instance;
                if (em != null) {
                    // The forced environment is cleared first, then the remembered debug
                    // environment and blend length go back.
                    em.SetForceEnvironment("");
                    em.m_debugEnv = m_savedDebugEnv;
                    em.m_transitionDuration = m_savedTransition;
                    em.m_debugTimeOfDay = m_savedDebugTime;
                    em.m_debugTime = m_savedDebugTimeValue;
                }
            } catch (Exception ex) {
                Warn("restoring the weather failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            try {
                Player p = Player.m_localPlayer;
                if (p != null) {
                    p.SetGodMode(m_savedGod);
                    p.SetGhostMode(m_savedGhost);
                    p.m_debugFly = m_savedDebugFly;
                    if (m_body != null)
                        m_body.detectCollisions = m_savedDetect;
                }
                if (Hud.instance != null)
                    Hud.instance.m_userHidden = m_savedHudHidden;
                Raven.m_tutorialsEnabled = m_savedTutorials;
            } catch (Exception ex) {
                Warn("restoring the character failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        protected void ReleaseSettings() {
            // Taken and cleared before Dispose, so a second call or a throwing Dispose never
            // disposes it twice.
            IDisposable held = m_held;
            m_held = null;
            if (held == null)
                return;
            try { held.Dispose(); } catch (Exception ex) { Warn("putting the settings back failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        IEnumerator EndRun() {
            try {
                BeforeEnd();
            } catch (Exception ex) {
                Plugin.LogError(string.Format("[{0}] Ending the run failed: {1}", Tag, ex));
            }

            // Black again before anything is put back, so the change is not seen.
            if (m_inWorld) {
                SetLines("Putting things back ...", "");
                m_fadeTarget = 1f;
                m_fadeSeconds = 0.5f;
                foreach (object step in WaitFor(() => m_fade >= 0.998f, 5f))
                    yield return step;
            }

            DestroyShowcase();
            ReleaseSettings();
            RestoreSession();

            // Logs out only from a session this run started and that is still active; a world that
            // was never ours is left alone.
            if (m_inWorld && !m_notOurs && Game.instance != null && WorldBenchmark.ActiveSession) {
                SetLines("Leaving the benchmark world ...", "");
                Info("Logging out of the benchmark world.");
                Game.instance.Logout(true, true);
                m_fadeTarget = 0f;
                m_fadeSeconds = 0.6f;
                // 300 s is the 5 minutes the warning below names.
                foreach (object step in WaitFor(() => Game.instance == null && FejdStartup.instance != null, 300f))
                    yield return step;
                if (Game.instance != null || FejdStartup.instance == null)
                    Warn("The game did not return to the main menu in 5 minutes.");
                // Half a second on the menu before the selection is put back.
                float settle = 0f;
                while (settle < 0.5f) {
                    yield return null;
                    settle += Time.unscaledDeltaTime;
                }
            }

            // Back to the player's own selection.
            if (m_sessionStarted && !m_notOurs) {
                try {
                    if (BenchmarkWorld.RestoreMenuState(m_menu))
                        Warn("The remembered character or world selection had changed during the run and was put back.");
                } catch (Exception ex) {
                    Warn("Restoring the menu selection failed: " + ex.Message);
                }
            }

            m_fadeTarget = 0f;
            m_fadeSeconds = 0.6f;
            BenchmarkWorld.ForgetProbe();
            Ended();

            // 0.7 s covers the 0.6 s fade back to the game before the object and its overlay are
            // destroyed.
            float t = 0f;
            while (t < 0.7f) {
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            Cleanup();
        }

        protected void Cleanup() {
            if (s_instance == this)
                s_instance = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Disposing an iterator runs its pending finally blocks, so a save cut short still clears
        /// s_cacheSave. Each step below may repeat what EndRun already did: DestroyShowcase,
        /// ReleaseSettings and RestoreSession each do nothing the second time.
        /// </summary>
        void OnDestroy() {
            if (s_instance == this)
                s_instance = null;
            if (WorldBenchmark.IsRunning) {
                try {
                    (m_run as IDisposable)?.Dispose();
                    (m_end as IDisposable)?.Dispose();
                    m_run = m_end = null;
                    DestroyShowcase();
                    ReleaseSettings();
                    RestoreSession();
                    if (m_sessionStarted && !m_notOurs && m_menu != null)
                        BenchmarkWorld.RestoreMenuState(m_menu);
                } catch (Exception ex) {
                    Warn("cleaning up failed: " + ex.GetType().Name + ": " + ex.Message);
                }
                EndedByDestroy();
            }
        }

        protected bool Stopping => m_abort != null || m_failure != null;

        float IRunHost.Now => Time.unscaledTime;
        float IRunHost.DeltaTime => Time.unscaledDeltaTime;
        float IRunHost.Fade => m_fade;
        bool IRunHost.Stopping => Stopping;
        Vector3 IRunHost.CameraPosition => m_posePosition;
        void IRunHost.FadeTo(float target, float seconds) { m_fadeTarget = target; m_fadeSeconds = seconds; }
        void IRunHost.Status(string line2, string line3) {
            // Null becomes empty, so the labels and the shared status line never hold null.
            m_line2 = line2 ?? "";
            m_line3 = line3 ?? "";
            WorldBenchmark.StatusLine = m_line2;
        }

        void IRunHost.Log(string message) => Info(message);
        void IRunHost.Warn(string message) => Warn(message);
        /// <summary>
        /// Only the first failure is kept.
        /// </summary>
        void IRunHost.Fail(string reason) { if (m_failure == null) m_failure = reason; }
        string IRunHost.Interference() => Interference();

        protected virtual string Interference() {
            // Null means nothing is in the way; the first open window found gives the message.
            if (Minimap.IsOpen())
                return "Close the map to go on.";
            if (InventoryGui.IsVisible())
                return "Close the inventory to go on.";
            if (global::Console.IsVisible())
                return "Close the console to go on.";
            if (Chat.instance != null && Chat.instance.HasFocus())
                return "Close the chat to go on.";
            if (TextInput.IsVisible() || UnifiedPopup.IsVisible())
                return "Close the open window to go on.";
            return null;
        }

        void IRunHost.TakeCamera(Vector3 position, float yaw) {
            m_posePosition = position;
            m_poseYaw = yaw;
            m_posePitch = 0f;
            m_poseRoll = 0f;
            WorldBenchmark.s_cameraPos = position;
            WorldBenchmark.s_cameraActive = true;
            m_flying = true;
            MovePlayer(position);
            // The world loads what is around the reference point.
            if (ZNet.instance != null)
                ZNet.instance.SetReferencePosition(position);
            // The weather blend is the game's to run; the tour gives it its own length.
            EnvMan envMan = EnvMan.instance;
            if (envMan != null)
                envMan.m_transitionDuration = TourWeatherBlendSeconds;
        }

        void IRunHost.SetPose(Vector3 position, float yaw, float pitch, float roll) {
            m_posePosition = position;
            m_poseYaw = yaw;
            m_posePitch = pitch;
            m_poseRoll = roll;
        }

        void IRunHost.ReleaseCamera() {
            m_flying = false;
            WorldBenchmark.s_cameraActive = false;
        }

        float IRunHost.GroundHeight(float x, float z) => GroundAt(x, z);
        bool IRunHost.ZoneLoaded(float x, float z) {
            ZoneSystem zones = ZoneSystem.instance;
            return zones != null && zones.IsZoneLoaded(new Vector3(x, 0f, z));
        }
        bool IRunHost.AreaReady(Vector3 pos) {
            ZoneSystem zones = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            return zones != null && scene != null && zones.IsActiveAreaLoaded() && zones.IsZoneLoaded(pos) &&
                scene.IsAreaReady(pos);
        }
        void IRunHost.SetDayFraction(double fraction) {
            EnvMan em = EnvMan.instance;
            if (em == null) return;
            // The debug flag hands the time of day to the value below until RestoreSession
            // restores both.
            em.m_debugTimeOfDay = true;
            em.m_debugTime = (float)fraction;
        }
        void IRunHost.SetWeatherInstant(string weather) {
            EnvMan em = EnvMan.instance;
            if (em == null) return;
            // The game's own debug override: the scheduled blend is skipped and the environment is put in
            // straight away.
            em.ForceInstantEnvironmentSwitch();
            em.m_debugEnv = weather ?? "";
            em.SetForceEnvironment("");
            // The wet look follows the new environment at once rather than after a blend.
            EnvSetup env = string.IsNullOrEmpty(weather) ? em.GetCurrentEnvironment() : em.GetEnv(weather);
            // The wet shader value is set straight to 1 or 0 for the new environment; with no
            // weather given, the current environment decides.
            Shader.SetGlobalFloat("_Wet", env != null && env.m_isWet ? 1f : 0f);
        }
        void IRunHost.BlendWeather(string weather, float seconds) {
            EnvMan em = EnvMan.instance;
            if (em == null) return;
            // No instant switch: this one rides the game's own interpolation so a road can be sampled through it.
            em.m_transitionDuration = Mathf.Max(1f, seconds);
            em.m_debugEnv = weather ?? "";
        }
        bool IRunHost.ReduceFlashingLights => Settings.ReduceFlashingLights;
    }
}
