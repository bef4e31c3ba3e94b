// Stand-in for the game's play classes: the main menu (FejdStartup), the in-game menu, the game session with its character, the player and its controller, the game camera and its effects, the HUD parts (map, chat, console, messages, inventory) and achievements.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.PostProcessing;

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

/// <summary>The game's cursor wrapper.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get { return Cursor.lockState; }
        set { Cursor.lockState = value; }
    }

    public static void Show()
    {
        Cursor.visible = true;
    }

    public static void Hide()
    {
        Cursor.visible = false;
    }
}

/// <summary>The game's text entry popup.</summary>
public static class TextInput
{
    private static bool s_visible;

    /// <summary>
    /// Nothing here ever sets s_visible, so IsVisible is always false in this stub. The game's text
    /// entry reports true while it is open.
    /// </summary>
    public static bool IsVisible() => s_visible;

    public static void Hide() { s_visible = false; }
}

/// <summary>The game's modal popup.</summary>
public static class UnifiedPopup
{
    private static bool s_visible;

    /// <summary>
    /// Nothing here ever sets s_visible, so this stub always reports no popup, unlike the game's
    /// popup.
    /// </summary>
    public static bool IsVisible() => s_visible;

    public static void Hide() { s_visible = false; }
}

/// <summary>The raven that shows the tutorial texts.</summary>
public static class Raven
{
    public static bool m_tutorialsEnabled = true;
}

public enum PlayerStatType
{
    BiomesFound = 4
}

/// <summary>The platform's achievements and stats.</summary>
public static class Achievements
{
    /// <summary>
    /// This stub only keeps stats and unlocked ids in memory for the run. Nothing reaches the
    /// platform's achievement service, as it does in the game.
    /// </summary>
    private static readonly Dictionary<string, uint> s_stats = new Dictionary<string, uint>();
    private static readonly HashSet<string> s_unlocked = new HashSet<string>();


    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AchievementStatIncrementEvent(PlayerStatType stat, uint amount)
    {
        AchievementStatIncrementEvent(stat.ToString(), amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AchievementStatIncrementEvent(string statName, uint amount)
    {
        s_stats.TryGetValue(statName, out uint value);
        s_stats[statName] = value + amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AchievementStatSetEvent(PlayerStatType stat, uint value)
    {
        s_stats[stat.ToString()] = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AchievementEvent(string id)
    {
        s_unlocked.Add(id);
    }

    internal static void ResetStatics()
    {
        s_stats.Clear();
        s_unlocked.Clear();
    }
}

/// <summary>The main menu: its panels, the camera flying between its markers, and the start of a world.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainCamera;
    public Transform m_cameraMarkerStart;
    public Transform m_cameraMarkerMain;
    public Transform m_cameraMarkerCharacter;
    public Transform m_cameraMarkerGame;
    public Transform m_cameraMarkerSaves;
    public Transform m_cameraMarkerCredits;
    public GameObject m_mainMenu;
    public GameObject m_selectCharacterPanel;
    public GameObject m_startGamePanel;
    public GameObject m_creditsPanel;
    public GameObject m_loading;
    public bool m_startingWorld;
    public float m_cameraMoveSpeed = 1.5f;

    private int m_transitionFrame = -1;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private void Update()
    {
        UpdateCamera(Time.deltaTime);
        if (m_transitionFrame >= 0 && Time.frameCount > m_transitionFrame)
        {
            m_transitionFrame = -1;
            GameStandIn.LoadMainScene();
        }
    }

    /// <summary>The marker of the panel that is showing.</summary>
    private Transform CurrentMarker()
    {
        if (m_selectCharacterPanel != null && m_selectCharacterPanel.activeSelf) return m_cameraMarkerCharacter;
        if (m_startGamePanel != null && m_startGamePanel.activeSelf) return m_cameraMarkerGame;
        if (m_creditsPanel != null && m_creditsPanel.activeSelf) return m_cameraMarkerCredits;
        if (m_mainMenu != null && m_mainMenu.activeSelf) return m_cameraMarkerMain;
        return m_cameraMarkerStart;
    }

    /// <summary>Moves the menu camera towards the marker of the showing panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Transform marker = CurrentMarker();
        if (m_mainCamera == null || marker == null) return;
        Transform camera = m_mainCamera.transform;
        float t = Mathf.Clamp01(dt * m_cameraMoveSpeed);
        camera.position = Vector3.Lerp(camera.position, marker.position, t);
        camera.rotation = Quaternion.Slerp(camera.rotation, marker.rotation, t);
    }

    public void ShowPanel(GameObject panel)
    {
        foreach (GameObject p in new[] { m_mainMenu, m_selectCharacterPanel, m_startGamePanel, m_creditsPanel })
        {
            if (p != null) p.SetActive(p == panel);
        }
    }

    public void OnCharacterStart() => ShowPanel(m_selectCharacterPanel);

    public void OnWorldStart() => ShowPanel(m_startGamePanel);

    /// <summary>Shows the loading screen and loads the world scene on the next frame.</summary>
    public void TransitionToMainScene()
    {
        if (m_loading != null) m_loading.SetActive(true);
        m_startingWorld = true;
        m_transitionFrame = Time.frameCount;
    }
}

/// <summary>The in-game menu (Esc).</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    /// <summary>Screenshots taken with the screenshot key this run.</summary>
    public static int ScreenshotsTaken { get; private set; }

    public const KeyCode ScreenshotKey = KeyCode.F11;

    internal static void ResetStatics()
    {
        ScreenshotsTaken = 0;
    }

    private void Update()
    {
        if (Input.GetKeyDown(ScreenshotKey))
        {
            ScreenshotsTaken++;
            Debug.Log("Screenshot " + ScreenshotsTaken + " taken (" + Screen.width + "x" + Screen.height + ")");
        }
        if (Game.instance == null || Settings.instance != null || !Input.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) Hide();
        else Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }

    /// <summary>Quits the game; in a world the character and the world are saved first.</summary>
    public void OnQuitYes()
    {
        m_visible = false;
        if (Game.instance != null) Game.instance.Logout(true, false);
        Application.Quit();
    }
}

/// <summary>The game session in a world: the character's profile, the player's spawn, saving and logging out.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static string m_profileFilename = "";
    public static FileHelpers.FileSource m_profileFileSource = FileHelpers.FileSource.Local;
    public static string m_serverOptionsSummary = "";

    private PlayerProfile m_playerProfile;
    private bool m_shuttingDown;
    private bool m_toStartScene;
    private int m_logoutFrame = -1;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_profileFilename = filename ?? "";
        m_profileFileSource = fileSource;
    }

    public static bool IsPaused() => instance != null && Menu.IsVisible();

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(m_profileFilename, m_profileFileSource);
        if (!m_playerProfile.Load()) m_playerProfile.SetName(m_profileFilename);
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private void Update()
    {
        if (m_shuttingDown)
        {
            if (m_toStartScene && Time.frameCount > m_logoutFrame) GameStandIn.LeaveWorld();
            return;
        }
        if (Player.m_localPlayer == null) SpawnPlayerWhenReady();
    }

    /// <summary>The character appears at its logout point in this world, or at the start, once the ground there is loaded.</summary>
    private void SpawnPlayerWhenReady()
    {
        ZoneSystem zones = ZoneSystem.instance;
        ZNet net = ZNet.instance;
        if (zones == null || net == null || !zones.LocationsGenerated) return;
        World world = net.GetWorld();
        Vector3 point = world != null && m_playerProfile.TryGetLogoutPoint(world.m_uid, out Vector3 logout) ? logout : zones.GetSpawnPoint();
        net.SetReferencePosition(point);
        if (!zones.IsZoneLoaded(point)) return;
        GameStandIn.SpawnPlayer(point);
        m_playerProfile.m_firstSpawn = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        Player player = Player.m_localPlayer;
        World world = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
        if (setLogoutPoint && player != null && world != null) m_playerProfile.SetLogoutPoint(world.m_uid, player.transform.position);
        m_playerProfile.Save();
    }

    /// <summary>Saves (when asked) and leaves the world; back at the main menu on the next frame unless the game is quitting.</summary>
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save)
        {
            SavePlayerProfile(true);
            if (ZNet.instance != null) ZNet.instance.SaveWorld(true);
        }
        m_toStartScene = changeToStartScene;
        m_logoutFrame = Time.frameCount;
    }
}

/// <summary>Anything the player controls: the local character.</summary>
public class Player : Character
{
    public static Player m_localPlayer;

    public bool m_debugFly;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;

    private bool m_godMode;
    private bool m_ghostMode;
    private Vector3 m_moveDir;
    private bool m_run;
    private readonly HashSet<Heightmap.Biome> m_knownBiomes = new HashSet<Heightmap.Biome>();

    public bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public void SetGhostMode(bool ghostmode) { m_ghostMode = ghostmode; }

    private void OnDestroy()
    {
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    /// <summary>Whether the player's keys reach the character: not while a menu, the map, chat, console or inventory has them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !Menu.IsVisible() && !Minimap.IsOpen() && !InventoryGui.IsVisible() && !global::Console.IsVisible()
            && !(Chat.instance != null && Chat.instance.HasFocus()) && !TextInput.IsVisible() && !UnifiedPopup.IsVisible()
            && Settings.instance == null && !Game.IsPaused();
    }

    public void SetControls(Vector3 moveDir, bool run)
    {
        m_moveDir = moveDir;
        m_run = run;
    }

    /// <summary>
    /// This stub moves the transform directly, snapped to terrain height and kept no lower than 1.5
    /// below water level. It has no physics, collision, stamina or jumping, whereas the game's
    /// character moves through its Rigidbody.
    /// </summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_moveDir.sqrMagnitude > 0f)
        {
            Vector3 pos = transform.position + m_moveDir.normalized * ((m_run ? m_runSpeed : m_walkSpeed) * dt);
            if (!m_debugFly && WorldGenerator.instance != null) pos.y = Mathf.Max(WorldGenerator.instance.GetHeight(pos.x, pos.z), ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel - 1.5f : pos.y);
            transform.position = pos;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null) body.position = pos;
        }
        if (!ReferenceEquals(m_localPlayer, this)) return;
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
        FoundBiome();
    }

    /// <summary>A biome the character sets foot in for the first time is announced.</summary>
    private void FoundBiome()
    {
        if (WorldGenerator.instance == null) return;
        Vector3 p = transform.position;
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(p.x, p.z);
        if (!m_knownBiomes.Add(biome)) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowBiomeFoundMsg("$biome_" + biome.ToString().ToLowerInvariant(), true);
        Achievements.AchievementStatIncrementEvent(PlayerStatType.BiomesFound, 1u);
    }
}

/// <summary>Reads the player's keys and moves the character.</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look)
    {
        if (m_character == null || !m_character.TakeInput()) return false;
        return !look || Cursor.lockState == CursorLockMode.Locked;
    }

    /// <summary>
    /// This stub reads only the fixed W, A, S, D and Left Shift keys through Unity's Input. The
    /// game's controller reads rebindable bindings and gamepads, and also handles jumping,
    /// crouching, attacks and other actions.
    /// </summary>
    private void Update()
    {
        if (m_character == null) return;
        if (!TakeInput(false))
        {
            m_character.SetControls(Vector3.zero, false);
            return;
        }
        Vector3 forward = GameCamera.instance != null ? GameCamera.instance.transform.forward : Vector3.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0f ? forward.normalized : Vector3.forward;
        Vector3 right = new Vector3(forward.z, 0f, -forward.x);
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += forward;
        if (Input.GetKey(KeyCode.S)) move -= forward;
        if (Input.GetKey(KeyCode.D)) move += right;
        if (Input.GetKey(KeyCode.A)) move -= right;
        m_character.SetControls(move, Input.GetKey(KeyCode.LeftShift));
    }
}

/// <summary>The third-person camera behind the player, with its field of view, zoom limits and shake.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;
    public float m_fovBase;
    public float m_fovTarget;
    public float m_fovInertia;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_distance = 4f;
    public float m_height = 1.6f;
    public float m_shakeMovement = 1f;
    public float m_smoothness = 0.1f;
    public Camera m_camera;
    public Camera m_skyCamera;

    private float m_shakeIntensity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        Transform sky = transform.Find("SkyCamera");
        if (sky != null) m_skyCamera = sky.GetComponent<Camera>();
        m_fovBase = m_fov;
        m_fovTarget = m_fov;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    /// <summary>Follows the local player from behind, at the zoom distance, with the field of view and shake.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        // This camera has no mouse look, zoom input or collision: it sits behind the player's
        // facing at m_distance. The game's camera is turned and zoomed by the player and is kept
        // from passing through terrain and obstacles.
        float dt = Time.deltaTime;
        UpdateMouseCapture();
        if (m_fovInertia > 0f) m_fov = Mathf.MoveTowards(m_fov, m_fovTarget, m_fovInertia * dt);
        if (m_camera != null) m_camera.fieldOfView = m_fov;
        if (m_skyCamera != null) m_skyCamera.fieldOfView = m_fov;

        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        Vector3 head = player.transform.position + Vector3.up * m_height;
        Vector3 forward = player.transform.forward;
        Vector3 wanted = head - forward * m_distance + Vector3.up * 0.5f;
        transform.position = Vector3.Lerp(transform.position, wanted, Mathf.Clamp01(dt / Mathf.Max(0.001f, m_smoothness)));
        transform.rotation = Quaternion.LookRotation(head - transform.position);
        if (m_shakeIntensity > 0f)
        {
            float shake = m_shakeIntensity * m_shakeMovement;
            transform.position += new Vector3(Mathf.Sin(Time.time * 50f), Mathf.Cos(Time.time * 43f), 0f) * (shake * 0.05f);
            m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt * 2f);
        }
    }

    /// <summary>In a world with no menu open the cursor is locked and hidden; otherwise it is free.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
        ZCursor.LockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        if (capture) ZCursor.Hide();
        else ZCursor.Show();
    }
}

/// <summary>The camera's effects: post-processing and ambient occlusion switched as the game's graphics settings say.</summary>
public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    private PostProcessingBehaviour m_postProcessing;
    private AmplifyOcclusionEffect m_ssao;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_postProcessing = GetComponent<PostProcessingBehaviour>();
        m_ssao = GetComponent<AmplifyOcclusionEffect>();
        ApplySettings();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public void ApplySettings()
    {
        GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
        if (manager == null) return;
        GraphicsSettingsState s = manager.ActiveSettings;
        if (m_ssao != null) m_ssao.enabled = s.m_ssao != SSAO.Off;
        if (m_postProcessing != null && m_postProcessing.profile != null)
        {
            PostProcessingProfile profile = m_postProcessing.profile;
            profile.antialiasing.enabled = s.m_antiAliasing;
            profile.bloom.enabled = s.m_bloom;
            profile.motionBlur.enabled = s.m_motionBlur;
            profile.chromaticAberration.enabled = s.m_chromaticAberration;
        }
    }
}

/// <summary>The sun shafts (god rays) image effect on the game's camera: their strength and blur radius.</summary>
public class SunShafts : MonoBehaviour
{
    /// <summary>
    /// This stub only holds the two values and draws nothing. The standard image effect of this
    /// name renders the shafts in OnRenderImage.
    /// </summary>
    public float sunShaftIntensity = 1f;
    public float sunShaftBlurRadius = 3f;
}

/// <summary>The HUD; the player can hide it.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    public GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private void Update()
    {
        if (m_rootObject != null && m_rootObject.activeSelf == m_userHidden) m_rootObject.SetActive(!m_userHidden);
    }
}

/// <summary>The map: small in the corner or large over the screen (M).</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public static Minimap instance;
    private MapMode m_mode = MapMode.Small;

    public MapMode Mode => m_mode;

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && Input.GetKeyDown(KeyCode.Escape)) SetMapMode(MapMode.Small);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
    }
}

/// <summary>The chat window (Enter opens it for typing).</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;
    private bool m_focused;

    public bool HasFocus() => m_focused;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Only the focus is tracked here: no text is typed, sent or shown, unlike the game's chat.
        if (m_focused && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return))) m_focused = false;
        else if (!m_focused && Input.GetKeyDown(KeyCode.Return) && Player.m_localPlayer != null) m_focused = true;
    }
}

/// <summary>The developer console (F5).</summary>
public class Console : MonoBehaviour
{
    public static Console instance;
    private bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape)) m_visible = false;
    }
}

/// <summary>The big messages in the middle of the screen.</summary>
public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public readonly List<string> m_biomeFoundQueue = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        // Nothing is drawn, playStinger is ignored, and queued texts are never removed. The game
        // shows the message on screen.
        m_biomeFoundQueue.Add(text);
    }
}

/// <summary>The inventory (Tab).</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (m_visible && (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape))) Hide();
        else if (!m_visible && Input.GetKeyDown(KeyCode.Tab) && Player.m_localPlayer.TakeInput()) Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }
}
