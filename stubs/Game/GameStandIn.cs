// Stand-in for the game's scenes: builds the main menu and the world scene as the game's scene files would, and starts a world from the menu as a player does.
using System;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameStandIn
{
    public const string MenuScene = "start";
    public const string WorldScene = "main";
    public const string DefaultCharacter = "player";
    public const string DefaultWorld = "World";

    /// <summary>Loads the main menu scene: the menu with its camera markers and panels, the menu camera with its effects,
    /// a menu fire, and (once per run) the game's graphics settings manager.</summary>
    public static void OpenMainMenu()
    {
        if (GraphicsSettingsManager.Instance == null)
        {
            // A new run of the game (after the engine's boot): nothing of an earlier run stays.
            ResetStatics();
            new GameObject("GraphicsSettingsManager").AddComponent<GraphicsSettingsManager>();
        }
        SceneManager.LoadScene(MenuScene);

        var markers = new GameObject("CameraMarkers");
        Transform start = Marker(markers, "CameraMarkerStart", new Vector3(0f, 40f, -60f), new Vector3(10f, 0f, 0f));
        Transform main = Marker(markers, "CameraMarkerMain", new Vector3(0f, 3f, -12f), new Vector3(5f, 0f, 0f));
        Transform character = Marker(markers, "CameraMarkerCharacter", new Vector3(4f, 2f, -5f), new Vector3(8f, -30f, 0f));
        Transform game = Marker(markers, "CameraMarkerGame", new Vector3(-6f, 4f, -8f), new Vector3(12f, 35f, 0f));
        Transform saves = Marker(markers, "CameraMarkerSaves", new Vector3(-10f, 6f, 4f), new Vector3(15f, 90f, 0f));
        Transform credits = Marker(markers, "CameraMarkerCredits", new Vector3(8f, 12f, 10f), new Vector3(25f, 200f, 0f));

        GameObject camera = MakeMainCamera("Main Camera", MenuProfile(), false);
        camera.transform.position = start.position;
        camera.transform.rotation = start.rotation;
        MakeFrameBufferImage();

        var sun = new GameObject("Directional Light");
        Light light = sun.AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = 0.6f;
        light.shadows = LightShadows.Soft;
        sun.transform.rotation = Quaternion.Euler(30f, 200f, 0f);

        var campfire = new GameObject("MenuFire");
        campfire.transform.position = new Vector3(0f, 0f, 0f);
        GameObject fire = ZNetScene.MakeTorch("fire_light", campfire.transform, Vector3.zero);
        fire.AddComponent<LightLod>();

        var menuRoot = new GameObject("GuiRoot");
        GameObject mainMenu = Panel(menuRoot, "MainMenu", true);
        GameObject selectCharacter = Panel(menuRoot, "SelectCharacter", false);
        GameObject startGame = Panel(menuRoot, "StartGame", false);
        GameObject creditsPanel = Panel(menuRoot, "Credits", false);
        GameObject loading = Panel(menuRoot, "Loading", false);
        menuRoot.AddComponent<Menu>();

        var startup = new GameObject("FejdStartup");
        startup.SetActive(false);
        FejdStartup fejd = startup.AddComponent<FejdStartup>();
        fejd.m_mainCamera = camera;
        fejd.m_cameraMarkerStart = start;
        fejd.m_cameraMarkerMain = main;
        fejd.m_cameraMarkerCharacter = character;
        fejd.m_cameraMarkerGame = game;
        fejd.m_cameraMarkerSaves = saves;
        fejd.m_cameraMarkerCredits = credits;
        fejd.m_mainMenu = mainMenu;
        fejd.m_selectCharacterPanel = selectCharacter;
        fejd.m_startGamePanel = startGame;
        fejd.m_creditsPanel = creditsPanel;
        fejd.m_loading = loading;
        startup.SetActive(true);
    }

    /// <summary>Starts a world from the main menu as a player would: the last character (or a new one), the last world
    /// (or a new one), then the start of the world.</summary>
    public static void Play()
    {
        FejdStartup menu = FejdStartup.instance;
        if (menu == null) throw new InvalidOperationException("The main menu is not showing.");

        menu.OnCharacterStart();
        string profileName = PlatformPrefs.GetString("profile", "");
        if (profileName.Length == 0 || !PlayerProfile.HaveProfile(profileName))
        {
            profileName = DefaultCharacter;
            if (!PlayerProfile.HaveProfile(profileName))
            {
                var profile = new PlayerProfile(profileName, FileHelpers.FileSource.Local);
                profile.SetName("Player");
                profile.Save();
            }
        }
        Game.SetProfile(profileName, FileHelpers.FileSource.Local);
        PlatformPrefs.SetString("profile", profileName);

        menu.OnWorldStart();
        string worldName = PlatformPrefs.GetString("world", "");
        World world = null;
        if (worldName.Length > 0 && SaveSystem.TryGetSaveByName(worldName, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted)
        {
            world = World.LoadWorld(save);
            if (world != null && world.m_dataError != World.SaveDataError.None) world = null;
        }
        if (world == null) world = World.GetCreateWorld(DefaultWorld, FileHelpers.FileSource.Local);
        PlatformPrefs.SetString("world", world.m_name);
        PlatformPrefs.Save();

        ZNet.SetServer(true, false, false, world.m_name, "", world);
        ZNet.ResetServerHost();
        menu.TransitionToMainScene();
    }

    /// <summary>The world scene, loaded when the menu's transition ends: the session objects, the world camera and its
    /// effects, the frame buffer's image and the distant terrain. The zones and the character follow over the next frames.</summary>
    internal static void LoadMainScene()
    {
        SceneManager.LoadScene(WorldScene);

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Game>();
        main.AddComponent<ClutterSystem>();
        main.AddComponent<SmokeRenderer>();
        main.AddComponent<SpawnSystem>();
        main.SetActive(true);

        var gui = new GameObject("_GameGui");
        var hudRoot = new GameObject("HudRoot");
        hudRoot.transform.SetParent(gui.transform, false);
        gui.SetActive(false);
        Hud hud = gui.AddComponent<Hud>();
        hud.m_rootObject = hudRoot;
        gui.AddComponent<Menu>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Console>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<InventoryGui>();
        gui.SetActive(true);

        GameObject camera = MakeMainCamera("Main Camera", WorldProfile(), true);
        camera.transform.position = new Vector3(0f, 60f, -10f);
        MakeFrameBufferImage();

        var distant = new GameObject("DistantTerrain");
        distant.SetActive(false);
        Heightmap lod = distant.AddComponent<Heightmap>();
        lod.m_isDistantLod = true;
        lod.m_width = 16;
        lod.m_scale = 256f;
        distant.SetActive(true);
    }

    /// <summary>Puts the local character into the world at that point.</summary>
    internal static Player SpawnPlayer(Vector3 point)
    {
        var go = new GameObject("Player");
        go.transform.position = point;
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.position = point;
        go.AddComponent<BoxCollider>();
        // The character's body: one skinned mesh on the character's bones, with its textured material.
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        SkinnedMeshRenderer skin = visual.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = BoxMesh("body", new Vector3(0.6f, 1.8f, 0.4f));
        skin.rootBone = go.transform;
        skin.bones = new[] { go.transform, visual.transform };
        skin.sharedMaterial = new Material(Shader.Find("Custom/Player")) { name = "PlayerMaterial" };
        skin.sharedMaterial.SetTexture("_MainTex", MipmappedTexture("body_d", new Color32(150, 110, 80, 255), new Color32(90, 60, 40, 255)));
        Player player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        if (GameCamera.instance != null)
        {
            GameCamera.instance.transform.position = point + new Vector3(0f, 2.5f, -4f);
        }
        return player;
    }

    /// <summary>A box standing on its base, with UVs.</summary>
    private static Mesh BoxMesh(string name, Vector3 size)
    {
        var vertices = new Vector3[8];
        var uvs = new Vector2[8];
        for (int i = 0; i < 8; i++)
        {
            vertices[i] = new Vector3(((i & 1) - 0.5f) * size.x, ((i >> 1) & 1) * size.y, (((i >> 2) & 1) - 0.5f) * size.z);
            uvs[i] = new Vector2(i & 1, (i >> 1) & 1);
        }
        var mesh = new Mesh { name = name, vertices = vertices, uv = uvs };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A texture with its whole mip chain, as the game's own textures come: a check of two colours.</summary>
    internal static Texture2D MipmappedTexture(string name, Color32 a, Color32 b)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = name };
        var pixels = new Color32[64 * 64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (i % 64 / 8 + i / 512) % 2 == 0 ? a : b;
        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>After a logout: the world scene goes and the main menu comes back.</summary>
    internal static void LeaveWorld()
    {
        OpenMainMenu();
    }

    private static Transform Marker(GameObject parent, string name, Vector3 position, Vector3 euler)
    {
        var marker = new GameObject(name);
        marker.transform.SetParent(parent.transform, false);
        marker.transform.position = position;
        marker.transform.rotation = Quaternion.Euler(euler);
        return marker.transform;
    }

    private static GameObject Panel(GameObject parent, string name, bool active)
    {
        var panel = new GameObject(name);
        panel.transform.SetParent(parent.transform, false);
        panel.SetActive(active);
        return panel;
    }

    /// <summary>The game's main camera: post-processing with its profile, ambient occlusion, the camera effects, the
    /// frame buffer and (in a world) the game camera with its sky camera.</summary>
    private static GameObject MakeMainCamera(string name, PostProcessingProfile profile, bool world)
    {
        var go = new GameObject(name);
        go.tag = "MainCamera";
        go.SetActive(false);
        Camera camera = go.AddComponent<Camera>();
        camera.fieldOfView = 65f;
        camera.nearClipPlane = 0.1f;
        camera.farClipPlane = 6000f;
        if (world)
        {
            var sky = new GameObject("SkyCamera");
            sky.transform.SetParent(go.transform, false);
            Camera skyCamera = sky.AddComponent<Camera>();
            skyCamera.depth = camera.depth - 1f;
            skyCamera.fieldOfView = camera.fieldOfView;
        }
        PostProcessingBehaviour post = go.AddComponent<PostProcessingBehaviour>();
        post.profile = profile;
        go.AddComponent<AmplifyOcclusionEffect>();
        go.AddComponent<SunShafts>();
        go.AddComponent<CameraEffects>();
        go.AddComponent<UpscaledFrameBuffer>();
        if (world) go.AddComponent<GameCamera>();
        go.SetActive(true);
        return go;
    }

    /// <summary>The UI image that shows the frame buffer when the 3D view renders at another resolution.</summary>
    private static void MakeFrameBufferImage()
    {
        var image = new GameObject("FrameBufferImage");
        image.SetActive(false);
        // The image is drawn on the game's UI canvas.
        var canvas = new GameObject("FrameBufferCanvas");
        canvas.AddComponent<Canvas>();
        image.transform.SetParent(canvas.transform, false);
        image.AddComponent<RawImage>();
        image.AddComponent<FrameBufferScaler>();
        image.SetActive(true);
    }

    private static PostProcessingProfile MenuProfile()
    {
        PostProcessingProfile profile = ScriptableObject.CreateInstance<PostProcessingProfile>();
        profile.name = "MenuPostProcessing";
        profile.antialiasing.enabled = true;
        profile.bloom.enabled = true;
        profile.colorGrading.enabled = true;
        profile.vignette.enabled = true;
        return profile;
    }

    private static PostProcessingProfile WorldProfile()
    {
        PostProcessingProfile profile = ScriptableObject.CreateInstance<PostProcessingProfile>();
        profile.name = "GamePostProcessing";
        profile.antialiasing.enabled = true;
        profile.bloom.enabled = true;
        profile.colorGrading.enabled = true;
        profile.chromaticAberration.enabled = false;
        profile.motionBlur.enabled = false;
        profile.eyeAdaptation.enabled = true;
        profile.vignette.enabled = true;
        profile.screenSpaceReflection.enabled = false;
        profile.ambientOcclusion.enabled = false;
        return profile;
    }

    /// <summary>Clears the game's own static state of an earlier run in this process.</summary>
    private static void ResetStatics()
    {
        Heightmap.ResetStatics();
        WaterVolume.ResetStatics();
        LightLod.ResetStatics();
        ParticleIntensityScaler.ResetStatics();
        UpscaledFrameBuffer.ResetStatics();
        SaveSystem.ResetStatics();
        AltBiomeWorldData.ResetStatics();
        Achievements.ResetStatics();
        Menu.ResetStatics();
        ZNet.ResetStatics();
        WorldGenerator.Deinitialize();
        ZSteamMatchmaking.instance = null;
        Raven.m_tutorialsEnabled = true;
        TextInput.Hide();
        UnifiedPopup.Hide();
        Game.SetProfile("", FileHelpers.FileSource.Local);
        Game.m_serverOptionsSummary = "";
        Player.m_localPlayer = null;
    }
}
