using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace GraphicsOverdrive
{
    /// <summary>
    /// A single live instance is expected: Awake stores itself in Instance, keeps its GameObject
    /// across scene loads and adds the drawer component beside itself. Every GUI pass reads and
    /// writes the instance fields below.
    /// </summary>
    public class LiveTweakOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and read by the static hooks. While it is still null, SyncSliderBuffers
        /// returns at once and does nothing.
        /// </summary>
        public static LiveTweakOverlay Instance { get; private set; }

        /// <summary>
        /// True while the overlay owns the escape key this frame (key capture, the display question):
        /// the game's own pause handler must leave it alone. Time.frameCount rather than a flag
        /// cleared later, so the order in which the handlers run does not matter.
        /// </summary>
        internal static bool OwnsEsc => Time.frameCount - s_escOwnedFrame <= 1;
        /// <summary>
        /// Starts far in the past so nothing owns Esc before the first mark: at frame 0 the
        /// difference is 0 - (-100) = 100, well over 1. Once Update stores frame 500 here, OwnsEsc
        /// holds for frames 500 and 501 and lets go from 502.
        /// </summary>
        private static int s_escOwnedFrame = -100;

        /// <summary>
        /// Keeps a slider reading the value the game actually has. Something else may change that
        /// value underneath, and a field still showing the old one invites putting that old value
        /// straight back. The field being typed in is left alone.
        /// </summary>
        public static void SyncSliderBuffers()
        {
            var overlay = Instance;
            // Called from GraphicsConfig.OnSettingsChanged, which can fire before any overlay
            // exists. In that case there are no buffers to refresh.
            if (overlay == null)
            {
                return;
            }
            // The text of the field being typed in is read out before the clear, so the user's
            // half-typed entry survives.
            var focused = overlay.m_focusedField;
            string focusedText = null;
            if (focused != null)
            {
                overlay.m_sliderTextBuffers.TryGetValue(focused, out focusedText);
            }
            // Every other buffer is dropped. On their next pass, DrawFloatSlider and DrawIntRow
            // see the key missing and refill it from the entry's current value.
            overlay.m_sliderTextBuffers.Clear();
            // The focused key is put back only if it had text. A focused key with no buffer stays
            // absent and is rebuilt like the rest.
            if (focused != null && focusedText != null)
            {
                overlay.m_sliderTextBuffers[focused] = focusedText;
            }
        }

        /// <summary>Frame in which the overlay key was last pressed, or -1.</summary>
        public static int ToggleFrame { get; private set; } = -1;
        /// <summary>
        /// Settable from anywhere. Update sets it false when the master switch is off, DrawWindow
        /// does so after a drawing failure, and the test and benchmark starters do so once their
        /// runs are requested.
        /// </summary>
        public static bool IsOpen { get; set; } = false;

        /// <summary>
        /// Only the 30,30 position lasts: FitWindowRect rewrites the width and height on every
        /// OnGUI pass, to at most 720 by 780.
        /// </summary>
        private Rect m_windowRect = new Rect(30, 30, 710, 770);

        /// <summary>
        /// Index into m_tabNames. DrawExpertWindow switches on this same index, so the array order
        /// and the switch cases must stay in step.
        /// </summary>
        private int m_selectedTab = 0;
        /// <summary>
        /// LatchBenchmark and LatchStressTest find the engine page by the substring "Engine" in its
        /// title. Renaming that entry would silently stop both from refreshing.
        /// </summary>
        private readonly string[] m_tabNames = new string[]
        {
            "⚡ Presets",
            "🪞 SSR & AO",
            "💡 Shadows",
            "🔦 Ray Tracing",
            "🌲 Foliage",
            "🌊 Water/VFX",
            "🎯 Scaling",
            "🎨 Camera",
            "⚙️ Engine"
        };
        /// <summary>
        /// With nine tabs the bar has (9 + 5 - 1) / 5 = 2 rows: five tabs above and four below.
        /// </summary>
        private const int TabsPerRow = 5;
        /// <summary>
        /// Shared by both pages. It is reset to the top when the page mode changes, so a switch
        /// never opens partway down the other page.
        /// </summary>
        private Vector2 m_scrollPos = Vector2.zero;

        // User-editable slider text buffers
        private readonly Dictionary<string, string> m_sliderTextBuffers = new Dictionary<string, string>();

        // Custom preset name input buffer
        private string m_customPresetInput = "";
        /// <summary>
        /// Status shown after a save, load or delete. It is cleared when the tab changes, when the
        /// mode changes or when a Basic preset is picked.
        /// </summary>
        private string m_presetStatusMsg = "";
        /// <summary>
        /// Chooses the status colour on the Presets tab: green when true, red when false.
        /// </summary>
        private bool m_presetStatusOk = true;
        /// <summary>
        /// A cached list of saved preset names. Null means the list is read again from
        /// Presets.GraphicPresets the next time a page that shows it is drawn.
        /// </summary>
        private List<string> m_presetNames;

        // Styling elements
        private GUIStyle m_winStyle;
        /// <summary>
        /// Tab buttons share the frosted button textures; the active tab swaps in the pressed
        /// texture through m_tabBtnActiveStyle.
        /// </summary>
        private GUIStyle m_tabBtnStyle;
        private GUIStyle m_tabBtnActiveStyle;
        private GUIStyle m_headerStyle;
        private GUIStyle m_subHeaderStyle;
        private GUIStyle m_labelStyle;
        private GUIStyle m_subLabelStyle;
        private GUIStyle m_valueStyle;
        private GUIStyle m_vramHeaderStyle;

        private GUIStyle m_textFieldStyle;
        private GUIStyle m_numInputStyle;
        private GUIStyle m_unitStyle;
        private GUIStyle m_btnStyle;
        private GUIStyle m_presetBtnStyle;
        private GUIStyle m_choiceStyle;
        private GUIStyle m_choiceOnStyle;
        private GUIStyle m_noteStyle;
        private GUIStyle m_noticeHeadStyle;

        /// <summary>
        /// Used for every float and int slider, so the number fields after them line up in one
        /// column across all rows.
        /// </summary>
        private const float SliderWidth = 200f;

        // Frosted glass button panels
        private Texture2D m_btnNormalTex;
        /// <summary>
        /// Made by MakeBorderedTexture as 8 x 8 panels with a one-pixel outline. The button styles'
        /// 2-pixel border keeps that outline from being stretched.
        /// </summary>
        private Texture2D m_btnHoverTex;
        private Texture2D m_btnActiveTex;

        // VRAM Telemetry Gauge Meter
        private Texture2D m_meterBgTex;
        /// <summary>
        /// 1 x 1 solid colours, stretched over the meter's rectangles by GUI.DrawTexture.
        /// </summary>
        private Texture2D m_meterActiveTex;
        private Texture2D m_meterProjTex;
        private Texture2D m_meterWarnTex;
        private Texture2D m_meterCritTex;
        private Texture2D m_meterBorderTex;

        // Text field backgrounds
        private Texture2D m_tbNormalTex;
        /// <summary>
        /// Kept for the text field styles. InitStyles builds both textures only while
        /// m_textFieldStyle is still null.
        /// </summary>
        private Texture2D m_tbFocusedTex;

        private void Awake()
        {
            // Overwritten on each Awake, so the last instance created is the one the static hooks
            // reach.
            Instance = this;
            // The drawer component lives on the same GameObject and is added only when it is
            // missing, so a second Awake never stacks a duplicate.
            if (GetComponent<Tune.TheaterOverlay>() == null)
            {
                gameObject.AddComponent<Tune.TheaterOverlay>();
            }
            // Start from the saved mode so the first Layout does not count as a switch.
            m_layoutBasic = m_drewBasic = BasicMode.IsBasic;
            // Each subscription made here is undone in OnDestroy. Without that, a destroyed
            // overlay would keep receiving the events.
            GraphicsConfig.OnSettingsChanged += SyncSliderBuffers;
            Config.ConfigMigrator.NoticeChanged += OnNoticeChanged;
            // The overlay survives scene changes, which is also why its textures are marked
            // HideAndDontSave in the texture makers.
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            // Unhooked in the same pair as in Awake, so a replaced instance leaves no handler
            // behind.
            GraphicsConfig.OnSettingsChanged -= SyncSliderBuffers;
            Config.ConfigMigrator.NoticeChanged -= OnNoticeChanged;
            // If the overlay dies while it holds the game's EventSystem switched off, this
            // switches it back on. Otherwise the game's UI would stay unable to take clicks.
            ReleaseUiBlock();
        }

        private void OnNoticeChanged()
        {
            // A new notice starts at the top of its scrolled list instead of at the old list's
            // offset.
            m_noticeScroll = Vector2.zero;
        }

        private void OnApplicationQuit()
        {
            // A display test left unanswered must not stay in place after a quit.
            DisplayBasics.Revert("the game was closed before you answered");
        }

        /// <summary>
        /// Runs every frame, whether or not the window is open and whatever the master switch says.
        /// The display-test steps at the top must keep running even when the rest of the overlay is
        /// off.
        /// </summary>
        private void Update()
        {
            // Runs however the mod is switched off: a display test started this session must not
            // strand the user because the master switch went off before it was over.
            DisplayBasics.Tick();
            // A pending display test has a hotkey-free way back: Esc.
            if (DisplayBasics.Confirming || m_keyCapture != null)
            {
                // Marking this frame makes OwnsEsc true for this frame and the next, covering both
                // a pending display question and a key being captured.
                s_escOwnedFrame = Time.frameCount;
            }
            // Esc during a display test reverts at once, without waiting for the countdown and
            // without any hotkey.
            if (DisplayBasics.Confirming && Input.GetKeyDown(KeyCode.Escape))
            {
                DisplayBasics.Revert("Esc");
            }
            // With the master switch off, the window is closed and the click block is released.
            // The early return also means the hotkey cannot reopen the window.
            if (!GraphicsConfig.MasterEnable.Value)
            {
                if (IsOpen)
                {
                    IsOpen = false;
                }
                ReleaseUiBlock();
                return;
            }

            // Bind: toggle live window. A key being captured must not also toggle the window,
            // so toggling waits while one is pending.
            if (m_keyCapture == null && Input.GetKeyDown(GraphicsConfig.LiveOverlayToggleKey.Value))
            {
                // Guarded by the key-capture check above, so the key being bound cannot also
                // toggle the window.
                ToggleWindow();
            }

            // Keep cursor visible and unlocked while the overlay is open
            if (IsOpen)
            {
                // Each property is written only when it differs, so the cursor is left alone while
                // it is already free.
                if (Cursor.lockState != CursorLockMode.None)
                {
                    Cursor.lockState = CursorLockMode.None;
                }
                if (!Cursor.visible)
                {
                    Cursor.visible = true;
                }
            }

            // Keep the world's clicks away while the pointer is over this window.
            UpdateUiBlock();
        }

        private void ToggleWindow()
        {
            // Stamped before any early return. A press that goes to the drawer, or is swallowed by
            // a pending display question, still records its frame.
            ToggleFrame = Time.frameCount;
            // While the drawer is up, the same key belongs to the drawer, and this window's open
            // state does not change.
            if (Tune.TheaterOverlay.Up)
            {
                // The drawer is up: the key opens and closes that instead of this window.
                Tune.TheaterOverlay.Instance?.ToggleDrawer();
                return;
            }
            // A display test's own question is the way out until the player has answered it.
            if (DisplayBasics.Confirming)
            {
                // While a display test waits for its answer, the key does nothing. The question's
                // buttons and Esc are the only ways out.
                return;
            }
            // Any armed delete question is dropped on every toggle, so reopening never shows a
            // half-confirmed delete.
            m_deleteAsked = false;
            if (IsOpen)
            {
                // Closing applies the number being typed but leaves keyboard focus as it is.
                CommitTypedValue(dropFocus: false);
            }
            else
            {
                // Opening starts from live values: any queued display change and FPS draft are
                // dropped.
                DisplayBasics.ClearPending();
                m_fpsDraft = -1;
                // A preset may have arrived since the last look: the list is read again.
                m_presetNames = null;
            }
            // Flipped only after the commit or reset above, so those steps see the window in its
            // old state.
            IsOpen = !IsOpen;
        }

        // The page mode, latched in Layout so both GUI passes of a frame draw the same page.
        private bool m_layoutBasic = true;
        /// <summary>
        /// The mode the page was last drawn in. When Layout latches a different mode,
        /// DrawWindowContents resets the scroll position, the preset list and the status message.
        /// </summary>
        private bool m_drewBasic = true;

        // Latched in Layout, like the page mode.
        private bool m_layoutQuestion;
        /// <summary>
        /// Whether the update notice is drawn this frame; set by LatchNotice in Layout.
        /// </summary>
        private bool m_layoutNotice;
        /// <summary>
        /// Scroll position of the notice list when it has more than six lines. OnNoticeChanged puts
        /// it back to the top.
        /// </summary>
        private Vector2 m_noticeScroll;

        // The benchmark world's delete button has been pressed once and waits for its confirmation.
        private bool m_deleteAsked;

        // The FPS limit being dragged or typed, -1 when none.
        private int m_fpsDraft = -1;

        // A number field applies only when it lets go, so a value typed in is never applied while it
        // is still half-typed.
        private string m_focusedField;
        /// <summary>
        /// The field's apply action, captured by DrawNumberField. It is cleared before it is
        /// called, so it runs at most once per entry.
        /// </summary>
        private Action<string> m_focusedCommit;
        /// <summary>
        /// The IMGUI keyboard control id of the field. A focus change elsewhere is noticed by
        /// comparing GUIUtility.keyboardControl against it.
        /// </summary>
        private int m_focusedControl;
        /// <summary>
        /// Stored in screen coordinates, so one test works both in the window and in the drawer.
        /// </summary>
        private Rect m_focusedRect;

        // Disabled while the pointer is over the window, so clicks there stay away from the game's UI.
        private UnityEngine.EventSystems.EventSystem m_blockedEventSystem;

        private bool PointerOverWindow(Vector2 mouse, float screenHeight)
        {
            // Input.mousePosition counts y from the bottom of the screen and GUI rectangles count
            // it from the top, so y is flipped. On a 1080-pixel screen, a mouse at y = 1000 sits
            // at GUI y = 80, inside a window placed at y = 30 that is 780 high.
            return IsOpen && m_windowRect.Contains(new Vector2(mouse.x, screenHeight - mouse.y));
        }

        private void UpdateUiBlock()
        {
            // As soon as the pointer leaves the window, or the window closes, whatever was blocked
            // is switched back on.
            if (!PointerOverWindow(Input.mousePosition, Screen.height))
            {
                ReleaseUiBlock();
                return;
            }
            var system = UnityEngine.EventSystems.EventSystem.current;
            // Only a system that is enabled is taken. While one is held, no other is switched off,
            // and ReleaseUiBlock re-enables only the one that was held.
            if (system != null && system.enabled && m_blockedEventSystem == null)
            {
                system.enabled = false;
                m_blockedEventSystem = system;
            }
        }

        private void ReleaseUiBlock()
        {
            // Nothing is held, so there is nothing to restore. This makes the call safe to repeat
            // every frame.
            if (m_blockedEventSystem == null)
            {
                return;
            }
            m_blockedEventSystem.enabled = true;
            m_blockedEventSystem = null;
        }

        private Texture2D MakeSolidTexture(int w, int h, Color col)
        {
            // No mipmaps, because the texture is only drawn at GUI scale.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Kept across scene loads and asset unloads, which would otherwise leave the styles
            // built from it without a background.
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Point filtering and clamping keep a stretched 1-pixel fill from blending with its
            // neighbours at the edges.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Filled in one SetPixels call and uploaded once with Apply; the texture never changes
            // afterwards.
            Color[] pixels = new Color[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = col;
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private Texture2D MakeBorderedTexture(int w, int h, Color fill, Color border)
        {
            // Built the same way as MakeSolidTexture, but with a one-pixel outline ring in a
            // second colour.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Kept across scene loads and asset unloads, which would otherwise leave the styles
            // built from it without a background.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // The four edges take the border colour. For an 8 x 8 texture that is 28
                    // border pixels around a 6 x 6 fill of 36 pixels.
                    if (x == 0 || x == w - 1 || y == 0 || y == h - 1)
                        pixels[y * w + x] = border;
                    else
                        pixels[y * w + x] = fill;
                }
            }
            // Pixels are laid out row by row as y * w + x, the order SetPixels expects.
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private void InitStyles()
        {
            // Frosted glass buttons
            if (m_btnNormalTex == null)
            {
                // Each texture is created only while its field is still null, so calling
                // InitStyles on every GUI pass costs nothing after the first one.
                m_btnNormalTex = MakeBorderedTexture(8, 8, new Color(0.05f, 0.06f, 0.09f, 0.92f), new Color(0.85f, 0.68f, 0.28f, 0.40f));
            }
            if (m_btnHoverTex == null)
            {
                m_btnHoverTex = MakeBorderedTexture(8, 8, new Color(0.10f, 0.12f, 0.18f, 0.98f), new Color(0.96f, 0.82f, 0.35f, 0.90f));
            }
            if (m_btnActiveTex == null)
            {
                m_btnActiveTex = MakeBorderedTexture(8, 8, new Color(0.16f, 0.14f, 0.08f, 0.98f), new Color(0.96f, 0.82f, 0.35f, 1.00f));
            }

            // VRAM Gauge fill/track/border textures
            if (m_meterBgTex == null)
            {
                // The meter textures are single pixels; DrawVramTelemetryBar stretches them to
                // each rectangle it fills.
                m_meterBgTex = MakeSolidTexture(1, 1, new Color(0.06f, 0.07f, 0.10f, 0.95f));
            }
            if (m_meterActiveTex == null)
            {
                m_meterActiveTex = MakeSolidTexture(1, 1, new Color(0.25f, 0.75f, 0.95f, 0.95f)); // Sky Blue Core
            }
            if (m_meterProjTex == null)
            {
                m_meterProjTex = MakeSolidTexture(1, 1, new Color(0.96f, 0.82f, 0.35f, 0.95f));   // Elite Gold Projected Surcharge
            }
            if (m_meterWarnTex == null)
            {
                m_meterWarnTex = MakeSolidTexture(1, 1, new Color(0.98f, 0.56f, 0.22f, 0.95f));   // Warning Orange Surcharge
            }
            if (m_meterCritTex == null)
            {
                m_meterCritTex = MakeSolidTexture(1, 1, new Color(0.95f, 0.30f, 0.30f, 0.95f));   // Crimson Red Surcharge
            }
            if (m_meterBorderTex == null)
            {
                m_meterBorderTex = MakeSolidTexture(1, 1, new Color(0.85f, 0.68f, 0.28f, 0.60f)); // Gold border
            }

            // Every background is null, so GUI.Window draws only the title text. The backdrop and
            // gold frame are painted by OnGUI at the same rectangle, just before the window call.
            if (m_winStyle == null)
            {
                m_winStyle = new GUIStyle();
                m_winStyle.normal.background = null;
                m_winStyle.hover.background = null;
                m_winStyle.active.background = null;
                m_winStyle.focused.background = null;
                m_winStyle.onNormal.background = null;
                m_winStyle.onHover.background = null;
                m_winStyle.onActive.background = null;
                m_winStyle.onFocused.background = null;
                
                m_winStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_winStyle.onNormal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_winStyle.fontSize = 13;
                m_winStyle.fontStyle = FontStyle.Bold;
                m_winStyle.alignment = TextAnchor.UpperCenter;
                // The top padding of 32 leaves room for the title and for the separator line that
                // OnGUI draws 26 pixels down.
                m_winStyle.padding = new RectOffset(16, 16, 32, 16);
                m_winStyle.border = new RectOffset(0, 0, 0, 0);
            }

            if (m_btnStyle == null)
            {
                // The border of 2 matches the one-pixel outline of the 8 x 8 textures, so the
                // outline keeps its width however large the button is.
                m_btnStyle = new GUIStyle();
                m_btnStyle.normal.background = m_btnNormalTex;
                m_btnStyle.hover.background = m_btnHoverTex;
                m_btnStyle.active.background = m_btnActiveTex;
                m_btnStyle.border = new RectOffset(2, 2, 2, 2);
                m_btnStyle.padding = new RectOffset(8, 8, 4, 4);
                m_btnStyle.fontSize = 11;
                m_btnStyle.fontStyle = FontStyle.Bold;
                m_btnStyle.normal.textColor = new Color(0.94f, 0.90f, 0.82f);
                m_btnStyle.hover.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_btnStyle.active.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_btnStyle.alignment = TextAnchor.MiddleCenter;
                m_btnStyle.richText = true;
            }

            // Larger padding and font than the standard button: each preset button holds a title
            // line plus a smaller description line.
            if (m_presetBtnStyle == null)
            {
                m_presetBtnStyle = new GUIStyle();
                m_presetBtnStyle.normal.background = m_btnNormalTex;
                m_presetBtnStyle.hover.background = m_btnHoverTex;
                m_presetBtnStyle.active.background = m_btnActiveTex;
                m_presetBtnStyle.border = new RectOffset(2, 2, 2, 2);
                m_presetBtnStyle.padding = new RectOffset(10, 10, 6, 6);
                m_presetBtnStyle.fontSize = 12;
                m_presetBtnStyle.fontStyle = FontStyle.Bold;
                m_presetBtnStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_presetBtnStyle.hover.textColor = Color.white;
                m_presetBtnStyle.active.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_presetBtnStyle.alignment = TextAnchor.MiddleCenter;
                m_presetBtnStyle.richText = true;
            }

            if (m_tabBtnStyle == null)
            {
                m_tabBtnStyle = new GUIStyle();
                m_tabBtnStyle.normal.background = m_btnNormalTex;
                m_tabBtnStyle.hover.background = m_btnHoverTex;
                m_tabBtnStyle.active.background = m_btnActiveTex;
                m_tabBtnStyle.border = new RectOffset(2, 2, 2, 2);
                m_tabBtnStyle.fontSize = 11;
                m_tabBtnStyle.fontStyle = FontStyle.Bold;
                m_tabBtnStyle.fixedHeight = 28;
                m_tabBtnStyle.normal.textColor = new Color(0.78f, 0.66f, 0.40f);
                m_tabBtnStyle.hover.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_tabBtnStyle.alignment = TextAnchor.MiddleCenter;
            }

            if (m_tabBtnActiveStyle == null)
            {
                // Copies the normal tab style, so m_tabBtnStyle must be built first. Only the
                // background and text colour change.
                m_tabBtnActiveStyle = new GUIStyle(m_tabBtnStyle);
                m_tabBtnActiveStyle.normal.background = m_btnActiveTex;
                m_tabBtnActiveStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_tabBtnActiveStyle.alignment = TextAnchor.MiddleCenter;
            }

            // Rich text is on in the label styles, because the drawing code embeds color and size
            // tags in many of its strings.
            if (m_headerStyle == null)
            {
                m_headerStyle = new GUIStyle();
                m_headerStyle.fontSize = 15;
                m_headerStyle.fontStyle = FontStyle.Bold;
                m_headerStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_headerStyle.margin = new RectOffset(0, 0, 8, 4);
                m_headerStyle.richText = true;
            }

            if (m_subHeaderStyle == null)
            {
                m_subHeaderStyle = new GUIStyle();
                m_subHeaderStyle.fontSize = 13;
                m_subHeaderStyle.fontStyle = FontStyle.Bold;
                m_subHeaderStyle.normal.textColor = new Color(0.78f, 0.66f, 0.40f);
                m_subHeaderStyle.margin = new RectOffset(0, 0, 10, 4);
                m_subHeaderStyle.richText = true;
            }

            if (m_labelStyle == null)
            {
                m_labelStyle = new GUIStyle();
                m_labelStyle.fontSize = 12;
                m_labelStyle.normal.textColor = new Color(0.94f, 0.90f, 0.82f);
                m_labelStyle.alignment = TextAnchor.MiddleLeft;
                m_labelStyle.richText = true;
            }

            if (m_subLabelStyle == null)
            {
                m_subLabelStyle = new GUIStyle();
                m_subLabelStyle.fontSize = 11;
                m_subLabelStyle.normal.textColor = new Color(0.78f, 0.66f, 0.40f);
                m_subLabelStyle.alignment = TextAnchor.MiddleLeft;
                m_subLabelStyle.richText = true;
            }

            if (m_valueStyle == null)
            {
                m_valueStyle = new GUIStyle();
                m_valueStyle.fontSize = 12;
                m_valueStyle.fontStyle = FontStyle.Bold;
                m_valueStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_valueStyle.alignment = TextAnchor.MiddleRight;
                m_valueStyle.richText = true;
            }

            if (m_vramHeaderStyle == null)
            {
                m_vramHeaderStyle = new GUIStyle();
                m_vramHeaderStyle.fontSize = 12;
                m_vramHeaderStyle.fontStyle = FontStyle.Bold;
                m_vramHeaderStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_vramHeaderStyle.alignment = TextAnchor.MiddleLeft;
                m_vramHeaderStyle.richText = true;
            }

            if (m_textFieldStyle == null)
            {
                // Both field textures are made inside the same null check as the style, so each is
                // created once.
                Texture2D tfNormal = MakeBorderedTexture(6, 6, new Color(0.04f, 0.04f, 0.06f, 0.95f), new Color(0.85f, 0.68f, 0.28f, 0.50f));
                Texture2D tfFocus = MakeBorderedTexture(6, 6, new Color(0.08f, 0.08f, 0.12f, 0.98f), new Color(0.96f, 0.82f, 0.35f, 0.90f));
                m_tbNormalTex = tfNormal;
                m_tbFocusedTex = tfFocus;
                
                // Starts from the skin's own text field, so it keeps IMGUI's caret and selection
                // behaviour. It reads GUI.skin, so it is built only inside a GUI pass.
                m_textFieldStyle = new GUIStyle(GUI.skin.textField);
                m_textFieldStyle.normal.background = tfNormal;
                m_textFieldStyle.hover.background = tfNormal;
                m_textFieldStyle.active.background = tfFocus;
                m_textFieldStyle.focused.background = tfFocus;
                m_textFieldStyle.onNormal.background = tfNormal;
                m_textFieldStyle.onHover.background = tfNormal;
                m_textFieldStyle.onActive.background = tfFocus;
                m_textFieldStyle.onFocused.background = tfFocus;
                
                m_textFieldStyle.border = new RectOffset(1, 1, 1, 1);
                m_textFieldStyle.padding = new RectOffset(4, 4, 2, 2);
                m_textFieldStyle.fontSize = 12;
                m_textFieldStyle.normal.textColor = new Color(0.94f, 0.90f, 0.82f);
                m_textFieldStyle.hover.textColor = Color.white;
                m_textFieldStyle.focused.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_textFieldStyle.active.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_textFieldStyle.alignment = TextAnchor.MiddleLeft;
            }

            if (m_numInputStyle == null)
            {
                // The number inputs beside sliders: a copy of the text field style, centred and
                // slightly smaller.
                m_numInputStyle = new GUIStyle(m_textFieldStyle);
                m_numInputStyle.alignment = TextAnchor.MiddleCenter;
                m_numInputStyle.fontSize = 11;
                m_numInputStyle.fontStyle = FontStyle.Bold;
            }

            if (m_unitStyle == null)
            {
                m_unitStyle = new GUIStyle();
                m_unitStyle.fontSize = 11;
                m_unitStyle.normal.textColor = new Color(0.78f, 0.66f, 0.40f);
                m_unitStyle.alignment = TextAnchor.MiddleLeft;
            }

            if (m_choiceStyle == null)
            {
                // Choice buttons reuse the button textures. The "on" copy below shows the pressed
                // texture even at rest and on hover, so the current pick stands out.
                m_choiceStyle = new GUIStyle(m_btnStyle);
                m_choiceStyle.fontSize = 12;
                m_choiceStyle.margin = new RectOffset(2, 2, 2, 2);
            }

            if (m_choiceOnStyle == null)
            {
                m_choiceOnStyle = new GUIStyle(m_choiceStyle);
                m_choiceOnStyle.normal.background = m_btnActiveTex;
                m_choiceOnStyle.hover.background = m_btnActiveTex;
                m_choiceOnStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_choiceOnStyle.hover.textColor = new Color(0.96f, 0.82f, 0.35f);
            }

            if (m_noteStyle == null)
            {
                // Wrapped copy of the dim sub-label style, used by DrawNote for long explanations.
                m_noteStyle = new GUIStyle(m_subLabelStyle);
                m_noteStyle.wordWrap = true;
            }

            if (m_noticeHeadStyle == null)
            {
                m_noticeHeadStyle = new GUIStyle(m_subHeaderStyle);
                m_noticeHeadStyle.wordWrap = true;
                m_noticeHeadStyle.margin = new RectOffset(0, 0, 4, 2);
            }
        }

        private void OnGUI()
        {
            // When the overlay is closed, we do nothing and allow regular control
            if (!IsOpen || !GraphicsConfig.MasterEnable.Value || Tune.TheaterOverlay.Up)
            {
                // Closing the window, or handing over to the drawer, cancels any key being
                // captured, so a later open does not still wait for a key.
                m_keyCapture = null;
                return;
            }

            Event e = Event.current;

            // A bind being captured takes the next key as its answer: Esc leaves it unchanged.
            if (m_keyCapture != null && e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
            {
                // Handled before anything is drawn, so the captured key never reaches a control. A
                // KeyDown that carries only a character has KeyCode.None and is skipped by the
                // condition above.
                if (e.keyCode != KeyCode.Escape)
                {
                    m_keyCapture.Value = e.keyCode;
                }
                m_keyCapture = null;
                // The event is used up, so no field or button behind it reacts to the same key.
                e.Use();
            }

            // Must run before any style is used this pass; it builds only the pieces still
            // missing.
            InitStyles();

            // Fits the rectangle before anything is drawn, so the backdrop, frame and window all
            // use the same corrected bounds.
            FitWindowRect(Screen.width, Screen.height);

            // Custom dim backdrop behind the glass panel
            var prevCol = GUI.color;
            // Backdrop and frame are drawn outside the window, in screen space, at the window's
            // rectangle, because m_winStyle draws no background of its own.
            GUI.color = new Color(0.015f, 0.015f, 0.025f, 0.98f);
            GUI.DrawTexture(m_windowRect, Texture2D.whiteTexture);
            GUI.color = new Color(0.85f, 0.68f, 0.28f, 0.75f);
            // gold border
            GUI.DrawTexture(new Rect(m_windowRect.x, m_windowRect.y, m_windowRect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(m_windowRect.x, m_windowRect.y + m_windowRect.height - 1, m_windowRect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(m_windowRect.x, m_windowRect.y + 1, 1, m_windowRect.height - 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(m_windowRect.x + m_windowRect.width - 1, m_windowRect.y + 1, 1, m_windowRect.height - 2), Texture2D.whiteTexture);

            GUI.color = new Color(0.85f, 0.68f, 0.28f, 0.40f);
            // The faint separator under the title, at the same 26-pixel height as the drag strip
            // in DrawWindowContents.
            GUI.DrawTexture(new Rect(m_windowRect.x + 8, m_windowRect.y + 26, m_windowRect.width - 16, 1), Texture2D.whiteTexture);
            // GUI.color is restored before the window call, so the tint does not spill into the
            // panel's content.
            GUI.color = prevCol;

            // The rectangle returned is stored back, which is how a drag in the title strip moves
            // the window.
            m_windowRect = GUI.Window(88992, m_windowRect, DrawWindow, "⚡ GRAPHICS OVERDRIVE — Live Dial Suite", m_winStyle);
        }

        /// <summary>
        /// Fits the panel to the screen and keeps it inside the screen's edges.
        /// </summary>
        private void FitWindowRect(float screenWidth, float screenHeight)
        {
            // The size is capped at 720 x 780 and shrinks to leave 10 pixels each side on small
            // screens. On a 1280 x 720 screen the panel becomes 720 x 700.
            m_windowRect.width = Mathf.Min(720f, screenWidth - 20f);
            m_windowRect.height = Mathf.Min(780f, screenHeight - 20f);
            // x may go from 10 to screen width - width - 10. On 1280 that is 10 to 550. Mathf.Max
            // keeps the upper bound at 10 or above when the panel fills the screen.
            m_windowRect.x = Mathf.Clamp(m_windowRect.x, 10, Mathf.Max(10f, screenWidth - m_windowRect.width - 10f));
            // Same bound for y: on a 720-high screen with a 700-high panel, both bounds are 10, so
            // the panel is pinned to y = 10.
            m_windowRect.y = Mathf.Clamp(m_windowRect.y, 10, Mathf.Max(10f, screenHeight - m_windowRect.height - 10f));
        }

        private void DrawWindow(int windowID)
        {
            // The window recovers from its own failure: an exception escaping this callback ends
            // the GUI pass, so the error is reported and the window closed instead.
            try
            {
                DrawWindowContents();
            }
            catch (ExitGUIException)
            {
                // IMGUI uses ExitGUIException to end a pass on purpose, so it is passed on and not
                // reported as a failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is reported under the overlay's name and closes the window.
                // Otherwise the same exception would be raised again on every later pass.
                Patches.PatchGuard.Report("Live overlay", ex);
                IsOpen = false;
            }
        }

        private void DrawWindowContents()
        {
            Event e = Event.current;
            // Ending a number entry is checked before anything is drawn, so the field's own
            // control sees the result within this pass.
            if (m_focusedField != null)
            {
                if (e.type == EventType.KeyDown
                    && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter
                        || e.character == '\n' || e.character == '\r'))
                {
                    // Enter commits the value, releases the keyboard and uses up the event, so the
                    // text field does not also receive the key.
                    CommitTypedValue(dropFocus: true);
                    e.Use();
                }
                // A press anywhere outside the field ends the entry.
                else if (e.type == EventType.MouseDown && !m_focusedRect.Contains(GUIUtility.GUIToScreenPoint(e.mousePosition)))
                {
                    CommitTypedValue(dropFocus: true);
                }
                // Escape (or any other way out of the box) ends the entry and applies what was typed.
                else if (GUIUtility.keyboardControl != m_focusedControl)
                {
                    CommitTypedValue(dropFocus: false);
                }
            }

            GUILayout.Space(4);

            // Every latch runs only in the Layout event. The other events of the same frame read
            // the latched fields, so both passes create the same controls in the same order.
            if (e.type == EventType.Layout)
            {
                m_layoutQuestion = DisplayBasics.Confirming;
                m_layoutBasic = BasicMode.IsBasic;
                LatchNotice();
                LatchBenchmark();
                LatchTune();
                LatchSession();
                // LatchSession also decides m_readOnly, which the pages below read to lock their
                // controls.
                LatchStressTest();
                // Mode switches are taken from BasicMode.IsBasic here. The page jumps to the top
                // and drops the preset list and status that belonged to the other page.
                if (m_layoutBasic != m_drewBasic)
                {
                    m_drewBasic = m_layoutBasic;
                    m_scrollPos = Vector2.zero;
                    m_presetNames = null;
                    m_presetStatusMsg = "";
                }
            }

            // A pending display question replaces the whole page, so nothing but its two answers
            // and Esc can be used.
            if (m_layoutQuestion)
            {
                DrawDisplayQuestion();
            }
            else
            {
                DrawModeSwitch();
                GUILayout.Space(6);
                // m_readOnly can only be true inside the drawer, since LatchSession requires
                // m_embedded.
                if (m_readOnly)
                {
                    // Leading the panel, where the eye falls first: a silent dead window reads as broken.
                    DrawNote("Auto-tune is running: settings are locked until it stops.");
                }
                if (m_layoutNotice)
                {
                    DrawUpdateNotice();
                }
                // The Test and Tune block belongs to the window only; in the drawer, the session
                // itself is what is shown.
                if (!m_embedded)
                {
                    DrawTuneBlock();
                }

                if (m_layoutBasic)
                {
                    DrawBasicWindow();
                }
                else
                {
                    DrawExpertWindow();
                }
            }

            // A docked drawer has no title bar to drag.
            if (!m_embedded)
            {
                // The drag strip is the 26-pixel title band across the full width, matching the
                // separator OnGUI draws.
                GUI.DragWindow(new Rect(0, 0, m_windowRect.width, 26f));
            }
        }

        // Height of the scrolled notice list: a long list scrolls rather than pushing the buttons
        // below it out of the panel.
        private const float NoticeListHeight = 110f;
        /// <summary>
        /// Shared height of the choice buttons and of their labels, so a row of buttons and its
        /// label line up.
        /// </summary>
        private const float ChoiceHeight = 30f;

        /// <summary>
        /// Latched copies of the notice, filled by LatchNotice. They stay from the last pending
        /// notice, but are drawn only while m_layoutNotice is true.
        /// </summary>
        private string m_noticeHeading = "";
        private string[] m_noticeLines = new string[0];

        private void LatchNotice()
        {
            // Nothing is copied while no notice is pending. The heading and lines are read once
            // per Layout, not once per event.
            m_layoutNotice = UpdateNoticeMenu.Pending;
            if (!m_layoutNotice)
            {
                return;
            }
            m_noticeHeading = UpdateNoticeMenu.Heading();
            // Copied into an array, so the line count cannot change between the Layout and Repaint
            // passes of the same frame.
            m_noticeLines = UpdateNoticeMenu.Lines().ToArray();
        }

        private void DrawUpdateNotice()
        {
            GUILayout.Label(m_noticeHeading, m_noticeHeadStyle);
            // A long list must not push the window off the screen.
            if (m_noticeLines.Length > 6)
            {
                m_noticeScroll = GUILayout.BeginScrollView(m_noticeScroll, false, false,
                    GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none,
                    GUILayout.Height(NoticeListHeight));
                foreach (var line in m_noticeLines)
                {
                    GUILayout.Label(line, m_noteStyle);
                }
                GUILayout.EndScrollView();
            }
            else
            {
                foreach (var line in m_noticeLines)
                {
                    GUILayout.Label(line, m_noteStyle);
                }
            }
            GUILayout.BeginHorizontal();
            // The two clicks are acted on once the rows are drawn.
            bool undo = GUILayout.Button("Undo", m_choiceStyle, GUILayout.Height(ChoiceHeight));
            bool keep = GUILayout.Button("OK", m_choiceOnStyle, GUILayout.Height(ChoiceHeight));
            GUILayout.EndHorizontal();
            DrawNote("Undo puts the old values back. OK keeps the new ones.");
            GUILayout.Space(6);
            if (undo)
            {
                // Undo is checked first; only one button can be clicked in a single event, so the
                // order never picks between two clicks.
                UpdateNoticeMenu.Undo();
            }
            else if (keep)
            {
                UpdateNoticeMenu.Dismiss();
            }
        }

        /// <summary>
        /// The strings start empty, so the Length checks in DrawBenchmarkBlock never meet a null
        /// before the first latch.
        /// </summary>
        private BenchmarkView m_bench = new BenchmarkView { Reason = "", Summary = "" };

        private void LatchBenchmark()
        {
            // Refreshed only while the Expert page shows the Engine tab. Elsewhere m_bench keeps
            // its last values and is not drawn.
            if (m_layoutBasic || m_selectedTab < 0 || m_selectedTab >= m_tabNames.Length
                    || !m_tabNames[m_selectedTab].Contains("Engine"))
            {
                return;
            }
            m_bench.AtMenu = WorldBenchmarkMenu.AtMainMenu();
            // Start availability and its reason are asked only at the main menu. The && skips the
            // call, and the reason it would fill, everywhere else.
            m_bench.CanStart = m_bench.AtMenu
                && WorldBenchmarkMenu.CanStart(out m_bench.Reason);
            if (!m_bench.AtMenu)
            {
                // Away from the menu the reason is blanked, since DrawBenchmarkBlock then shows
                // its own "from the main menu" note instead.
                m_bench.Reason = "";
            }
            m_bench.Exists = m_bench.AtMenu && WorldBenchmarkMenu.WorldExists();
            // The summary is read only at the menu. Elsewhere it is empty, so the "Last world
            // benchmark" label is not drawn.
            m_bench.Summary = m_bench.AtMenu ? WorldBenchmarkMenu.LastSummary() : "";
            // A world that is gone must not leave a stale armed question behind.
            if (!m_bench.Exists)
            {
                // Without a world there is nothing to delete, so a delete question armed earlier
                // is dropped.
                m_deleteAsked = false;
            }
            m_bench.Asked = m_bench.Exists && m_deleteAsked;
        }

        /// <summary>
        /// Snapshot of the benchmark state, taken in Layout so that both passes of a frame draw the
        /// same rows.
        /// </summary>
        private struct BenchmarkView
        {
            public bool AtMenu;
            public bool CanStart;
            public bool Exists;
            public bool Asked;
            public string Reason;
            public string Summary;
        }

        private void DrawExpertWindow()
        {
            // === VRAM PROJECTION CONTROL BAR ===
            DrawVramTelemetryBar();

            GUILayout.Space(6);

            // === CUSTOM PERMANENT 2-ROW WRAP-AROUND TAB BAR ===
            DrawCustomTabBar();

            GUILayout.Space(8);

            // === SCROLLABLE TAB CONTENT ===
            m_scrollPos = GUILayout.BeginScrollView(
                m_scrollPos,
                false,
                false,
                GUIStyle.none,
                GUI.skin.verticalScrollbar,
                GUIStyle.none);

            // A running tune locks every page.
            bool savedGui = GUI.enabled;
            if (m_readOnly)
            {
                GUI.enabled = false;
            }
            // The cases follow m_tabNames' order. An index outside 0 to 8 draws an empty content
            // area.
            switch (m_selectedTab)
            {
                case 0:
                    DrawPresetsTab();
                    break;
                case 1:
                    DrawReflectionsAndAoTab();
                    break;
                case 2:
                    DrawShadowsTab();
                    break;
                case 3:
                    DrawRayTracingTab();
                    break;
                case 4:
                    DrawFoliageTab();
                    break;
                case 5:
                    DrawWaterAndVfxTab();
                    break;
                case 6:
                    DrawResolutionAndTexturesTab();
                    break;
                case 7:
                    DrawPostFxTab();
                    break;
                case 8:
                    DrawEngineTab();
                    break;
            }
            GUI.enabled = savedGui;

            GUILayout.EndScrollView();

            GUILayout.Space(8);

            // === FOOTER BUTTONS ===
            GUILayout.BeginHorizontal();
            // The force-apply button is disabled while a run owns the settings. The close button
            // after it stays usable.
            bool applyEnabled = GUI.enabled;
            GUI.enabled = applyEnabled && !m_readOnly;
            bool apply = GUILayout.Button("🔄 Force Apply All Dials", m_btnStyle, GUILayout.Height(ChoiceHeight));
            GUI.enabled = applyEnabled;
            if (apply)
            {
                // Reapplies every setting at once, whatever changed since.
                GraphicsController.ApplyAll();
            }
            if (GUILayout.Button(m_embedded ? "❌ Close (Tab)" : "❌ Close Overlay (F11)", m_btnStyle, GUILayout.Height(ChoiceHeight)))
            {
                // Closes the drawer when embedded, the window otherwise; CloseContent decides.
                CloseContent();
            }
            GUILayout.EndHorizontal();
        }

        private void DrawCustomTabBar()
        {
            // The panel padding is 16 on each side. At 720 wide that leaves 688, and each tab gets
            // Floor(688 / 5) = 137 pixels.
            float innerWidth = PanelWidth - 32; // 16px padding on both sides
            float tabWidth = Mathf.Floor(innerWidth / TabsPerRow);

            // Row layout: 5 tabs per row
            int rowCount = (m_tabNames.Length + TabsPerRow - 1) / TabsPerRow;

            for (int r = 0; r < rowCount; r++)
            {
                GUILayout.BeginHorizontal();
                for (int c = 0; c < TabsPerRow; c++)
                {
                    // Row-major index: row 1, column 3 is tab 8. Cells past the last tab in the
                    // second row are simply left out.
                    int tabIdx = r * TabsPerRow + c;
                    if (tabIdx < m_tabNames.Length)
                    {
                        bool isActive = (m_selectedTab == tabIdx);
                        GUIStyle st = isActive ? m_tabBtnActiveStyle : m_tabBtnStyle;
                        
                        if (GUILayout.Button((isActive ? "▶ " : "") + m_tabNames[tabIdx], st, GUILayout.Width(tabWidth)))
                        {
                            // Changing tab drops the preset status, the preset list and any armed
                            // delete question, so none of them carries over to another page.
                            m_selectedTab = tabIdx;
                            m_presetStatusMsg = "";
                            m_presetNames = null;
                            m_deleteAsked = false;
                        }
                    }
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// The two pages, up where the eye starts: basic has the main choices, expert has every dial.
        /// </summary>
        private void DrawModeSwitch()
        {
            // Writes MenuMode directly. The page itself changes at the next Layout, when
            // BasicMode.IsBasic is latched into m_layoutBasic.
            DrawChoices("Menu mode:", NoticeListHeight, GraphicsConfig.MenuMode,
                (GraphicsConfig.MenuModeChoice.Basic, "Basic", 120),
                (GraphicsConfig.MenuModeChoice.Expert, "Expert", 120));
            if (m_layoutBasic)
            {
                DrawNote("Basic: the main choices on one page. Expert: every dial, in tabs.");
            }
        }

        /// <summary>
        /// One scrolling page, no tabs: the handful of things a player actually picks. The close
        /// button is outside the scroll, as it is on the tab page.
        /// </summary>
        private void DrawBasicWindow()
        {
            // Same scroll state as the Expert page; it is reset to the top when the mode changes.
            m_scrollPos = GUILayout.BeginScrollView(
                m_scrollPos,
                false,
                false,
                GUIStyle.none,
                GUI.skin.verticalScrollbar,
                GUIStyle.none);

            // A running tune disables every section below. The saved state is restored before the
            // close button, so the button stays clickable.
            bool savedGui = GUI.enabled;
            if (m_readOnly)
            {
                GUI.enabled = false;
            }
            // Sections are drawn top to bottom in this fixed order. Each section decides by itself
            // whether it appears.
            DrawBasicPresets();
            DrawBasicDisplay();
            DrawBasicScaler();
            DrawBasicFrameGeneration();
            DrawBasicRayTracing();
            DrawBasicHud();
            DrawBasicMasterSwitch();
            GUI.enabled = savedGui;

            GUILayout.EndScrollView();

            GUILayout.Space(8);

            // The close label names the key that closes the current host: Tab for the drawer, F11
            // for the window.
            if (GUILayout.Button(m_embedded ? "❌ Close (Tab)" : "❌ Close (F11)",
                m_btnStyle, GUILayout.Height(ChoiceHeight)))
            {
                CloseContent();
            }
        }

        /// <summary>A page's introduction or caution, in wrapped, dimmer type.</summary>
        private void DrawNote(string text)
        {
            GUILayout.Label(text, m_noteStyle);
        }

        /// <summary>
        /// Built-in presets, in a fixed order: id, button title, short label and description.
        /// </summary>
        private static readonly (string Id, string Title, string Label, string Describes)[] BuiltInPresets =
        {
            ("vanilla", "🛡️ Vanilla", "Vanilla",
                "The game's own values: 150m shadows, 45m grass, TAA, StableFit shadows."),
            ("balanced", "⚔️ Balanced Fidelity (recommended starting point)", "Balanced",
                "220m shadows, 60m grass at the game's density, full-res AO, 2.5x LOD, SSR off."),
            ("high", "👑 High Fidelity", "High",
                "320m shadows (4096px), 80m grass, half-res SSR, High AO, 3.5x LOD."),
            ("ultra", "🔥 Overdrive Ultra", "Ultra",
                "480m shadows, 4096px maps, 105m grass, 256-step SSR, VeryHigh AO, "
                + "5.0x LOD, unlimited torch shadows."),
            ("ssrt", "🌟 SSRT (maximum quality)", "SSRT",
                "700m shadows, 512-step full-res SSR, 130m grass, 7.5x LOD. Very heavy on the GPU."),
        };

        private void DrawBasicPresets()
        {
            // Built-in buttons show on one row and saved presets in rows of four below. Any click
            // is held until all rows are drawn.
            GUILayout.Label("Presets", m_headerStyle);
            // Compared case-insensitively with every button, so "High" and "high" mark the same
            // button as current.
            string active = GraphicsConfig.CurrentPreset.Value;
            // The preset picked this pass, applied once the rows are drawn.
            string blur = null;
            // Set only by a saved-preset pick. It chooses LoadCustomPreset over ApplyPreset once
            // the rows are drawn.
            bool blurPreservesFps = false;

            GUILayout.BeginHorizontal();
            foreach (var p in BuiltInPresets)
            {
                bool on = string.Equals(active, p.Id, StringComparison.OrdinalIgnoreCase);
                // Clicking the preset that is already current does nothing, because of the
                // trailing && !on.
                if (GUILayout.Button(p.Label, on ? m_choiceOnStyle : m_choiceStyle, GUILayout.Height(34f))
                    && !on)
                {
                    blur = p.Id;
                }
            }
            GUILayout.EndHorizontal();

            if (m_presetNames == null)
            {
                // Read once and cached. A null set by the delete, save, tab or mode paths makes
                // the next pass read it again.
                m_presetNames = Presets.GraphicPresets.GetCustomPresetNames();
            }
            // Four names per row: seven saved presets make a row of four and a row of three.
            for (int i = 0; i < m_presetNames.Count; i += 4)
            {
                GUILayout.BeginHorizontal();
                for (int c = i; c < i + 4; c++)
                {
                    // The empty cells pad a short last row to four slots.
                    if (c >= m_presetNames.Count)
                    {
                        GUILayout.Label("", m_labelStyle, GUILayout.Height(ChoiceHeight), GUILayout.ExpandWidth(true));
                        continue;
                    }
                    bool on = string.Equals(active, m_presetNames[c], StringComparison.OrdinalIgnoreCase);
                    if (GUILayout.Button(m_presetNames[c], on ? m_choiceOnStyle : m_choiceStyle,
                            GUILayout.Height(ChoiceHeight))
                        && !on)
                    {
                        blur = m_presetNames[c];
                        blurPreservesFps = true;
                    }
                }
                GUILayout.EndHorizontal();
            }

            // Applied after every row is drawn, so the preset list cannot change in the middle of
            // a pass.
            if (blur != null)
            {
                m_presetStatusMsg = "";
                if (!blurPreservesFps)
                {
                    // Built-in presets go through ApplyPreset with saveResolution, which also
                    // links them to the current display.
                    Presets.GraphicPresets.ApplyPreset(blur, saveResolution: true);
                }
                else if (!Presets.GraphicPresets.LoadCustomPreset(blur))
                {
                    // A saved preset that cannot be loaded leaves a red status line under the
                    // page. Its display link is not written.
                    m_presetStatusMsg =
                        $"Could not load '{blur}' (see the BepInEx log).";
                }
                else
                {
                    // Linked to this display as ApplyPreset does, so the next start applies it again.
                    Presets.GraphicPresets.SaveResolutionPreset(blur);
                }
            }

            // The default text holds for any name that is neither a built-in id nor "Custom", such
            // as a user's saved preset.
            string note = "Your saved preset.";
            foreach (var p in BuiltInPresets)
            {
                if (string.Equals(active, p.Id, StringComparison.OrdinalIgnoreCase))
                {
                    note = p.Describes;
                }
            }
            // "Custom" is checked last, after the built-in ids, so its text wins.
            if (string.Equals(active, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                note = "Custom: you changed a setting since the last preset. "
                    + "Pick a preset to go back to its values.";
            }
            DrawNote(note);
            if (!string.IsNullOrEmpty(m_presetStatusMsg))
            {
                // The status is tinted red on this page; there is no green success text here.
                DrawNote($"<color=#EF4444>{m_presetStatusMsg}</color>");
            }
        }

        // --- Basic page: the Scaling tab and this page share one set of display controls ---

        private void DrawBasicDisplay()
        {
            GUILayout.Label("Display", m_headerStyle);
            // The Scaling tab calls the same group with basic false, so both pages change one set
            // of display controls.
            DrawDisplayGroup(basic: true);
        }

        private void DrawBasicScaler()
        {
            GUILayout.Label("Scaler", m_headerStyle);
            // The pick goes through Fsr1Scaler.Choose; ScalerPicks offers only the scalers this
            // start can run.
            DrawChoiceRow("Scaler:", NoticeListHeight, Fsr1Scaler.Picked, Fsr1Scaler.Choose, inert: null,
                ScalerPicks());
            // While no native scaler is in use, only status lines follow, in the order the checks
            // below allow.
            if (VanillaScalerActive())
            {
                if (Fsr1Scaler.Picked == Fsr1Scaler.Pick.Fsr1)
                {
                    DrawNote(Fsr1StatusText());
                    DrawNote(Fsr1ModesNote);
                }
                // A null Scaler entry means the native options were never created, so there is no
                // native status to show.
                if (GraphicsConfig.Scaler == null)
                {
                    return;
                }
                // The native bridge did not load: its reason is shown and nothing native is
                // offered.
                if (!Native.NativeBridge.Loaded)
                {
                    DrawNote($"{Native.NativeOptions.UpscalerNames}: {Native.NativeBridge.Unavailable}");
                    return;
                }
                // The native status is shown only once a native scaler has been chosen but is not
                // usable.
                if (GraphicsConfig.Scaler.Value != GraphicsConfig.ScalerChoice.Vanilla)
                {
                    DrawNote(ScalerStatusText());
                }
            }
            else
            {
                // A native scaler is in use: its quality modes are listed, filtered to what it can
                // render at the current size.
                DrawChoices("Mode:", NoticeListHeight, GraphicsConfig.UpscalerQuality,
                    UpscalerModeOptions(Native.NativeUpscaler.SelectedBackend));
                // Only backend 1 takes the render scale dial. Backend 2 keeps its quality modes
                // alone.
                if (Fsr3ScalerActive())
                {
                    DrawRenderScale();
                    DrawNote(FsrScaleNote());
                }
                DrawNote(ScalerStatusText());
            }
        }

        private void DrawBasicFrameGeneration()
        {
            // A null entry means frame generation was never offered this start, so the whole
            // section is left out.
            if (GraphicsConfig.NativeFrameGeneration == null)
            {
                return;
            }
            GUILayout.Label("Frame generation", m_headerStyle);
            DrawChoices("Frame gen:", NoticeListHeight, GraphicsConfig.NativeFrameGeneration,
                FrameGenOptions());

            if (SmoothMotionMenu.Offered)
            {
                DrawNote("Smooth Motion can crash the game at start (seen on Linux with a large mod pack). If a start stops before the main menu, the next start leaves it off and asks you.");
            }
            // The limit row appears only while frame generation is on. Its top is at least 60:
            // with a 144 Hz display it runs 0 to 144, with 50 Hz it runs 0 to 60.
            if (GraphicsConfig.FrameGenLimit != null
                && GraphicsConfig.NativeFrameGeneration.Value != GraphicsConfig.FrameGenChoice.Off)
            {
                DrawIntSlider("Frame Gen Limit (0 = display rate)",
                    GraphicsConfig.FrameGenLimit, 0, Mathf.Max(60, DisplayPacing.DisplayHz),
                    " fps");
            }
            DrawNote(FrameGenStatusText());
        }

        /// <summary>
        /// One row of levels instead of the separate ray tracing toggles; any other combination of
        /// them shows as Custom.
        /// </summary>
        private void DrawBasicRayTracing()
        {
            // Without the ray tracing feature the section is skipped entirely rather than shown
            // with dead buttons.
            if (!BasicMode.RtOffered)
            {
                // The row does nothing without its feature: a dead choice reads as a broken one.
                return;
            }
            GUILayout.Label("Ray tracing", m_headerStyle);
            var current = BasicMode.CurrentRtLevel();
            var options = new List<(BasicMode.RtLevel Level, string Text, float Width)>();
            // One button per level, all 80 pixels wide, in BasicMode.Levels order.
            foreach (var level in BasicMode.Levels)
            {
                options.Add((level, BasicMode.Label(level), 80f));
            }
            // Custom is added only while the current settings match no level. It is marked inert,
            // so it shows as a statement and cannot be picked.
            if (current == BasicMode.RtLevel.Custom)
            {
                options.Add((current, BasicMode.Label(current), 80f));
            }
            DrawChoiceRow("Level:", NoticeListHeight, current, BasicMode.ApplyRtLevel,
                inert: l => l == BasicMode.RtLevel.Custom, options.ToArray());
            DrawNote($"{BasicMode.Label(current)}: {BasicMode.Describe(current)}.");
            // The native status is shown only when it has something other than "Off" to say.
            if (Native.RtShadows.StatusLine != "Off")
            {
                DrawNote(Native.RtShadows.StatusLine);
            }
        }

        /// <summary>
        /// The performance HUD on or off from the Basic page; its hotkey is set on the Expert page.
        /// </summary>
        private void DrawBasicHud()
        {
            GUILayout.Label("Performance HUD", m_headerStyle);
            // Writes EnableFpsHud, the same entry as the HUD toggles on the Engine and Scaling
            // pages.
            DrawChoices("On screen:", NoticeListHeight, GraphicsConfig.EnableFpsHud, (true, "On", 100), (false, "Off", 100));
            DrawNote("Its hotkey shows and hides it (set in Expert mode).");
        }

        /// <summary>
        /// The whole mod off and on from here too.
        /// </summary>
        private void DrawBasicMasterSwitch()
        {
            GUILayout.Label("Graphics Overdrive", m_headerStyle);
            // Turning this off makes Update close the window in the next frame, as the note below
            // says.
            DrawChoices("Switched:", NoticeListHeight, GraphicsConfig.MasterEnable,
                (true, "On", 100), (false, "Off", 100));
            DrawNote("Off = the game's own values everywhere; this window closes.");
        }

        // Resolution, window mode, vsync and the frame limit.
        private void DrawDisplayGroup(bool basic)
        {
            // An empty reason means display changes are allowed. A non-empty one disables the
            // resolution buttons, the window choice and the present settings.
            string locked = DisplayBasics.Host.BlockedReason;
            bool savedGui = GUI.enabled;
            var current = DisplayBasics.Current;
            var queued = DisplayBasics.Pending;
            // Shows the live state; the buttons below show the queued one.
            DrawNote($"Now: {current.Width} x {current.Height}, "
                + $"{(current.Window == DisplayBasics.WindowChoice.Fullscreen ? "fullscreen" : "windowed")}, {DisplayPacing.DisplayHz} Hz.");

            GUI.enabled = savedGui && locked.Length == 0;
            // The sizes offered depend on the queued window mode, so switching between fullscreen
            // and windowed can change the list.
            var modes = DisplayBasics.Offered(queued.Window);
            // Buttons are 104 wide plus margins, so 110 is allowed for each. At 720 the row holds
            // Floor(650 / 110) = 5. Max keeps at least one per row on a very narrow panel.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((PanelWidth - 70f) / 110f));
            int pickedWidth = 0;
            int pickedHeight = 0;
            for (int start = 0; start < modes.Count; start += perRow)
            {
                GUILayout.BeginHorizontal();
                for (int j = start; j < Mathf.Min(modes.Count, start + perRow); j++)
                {
                    // The highlighted size is the queued one, not the one on screen.
                    bool on = modes[j].width == queued.Width && modes[j].height == queued.Height;
                    var st = on ? m_choiceOnStyle : m_choiceStyle;
                    if (GUILayout.Button($"{modes[j].width}x{modes[j].height}", st,
                            GUILayout.Height(26f), GUILayout.Width(104f)) && !on)
                    {
                        // A zero width means nothing was picked this pass; a real display mode is
                        // never zero wide.
                        pickedWidth = modes[j].width;
                        pickedHeight = modes[j].height;
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            if (modes.Count == 0)
            {
                DrawNote("The display lists no modes.");
            }
            // Commit after the list closes, so no row is drawn with a different count.
            if (pickedWidth > 0)
            {
                // Only the pending selection changes here. The screen changes when Apply is
                // pressed.
                DisplayBasics.SelectResolution(pickedWidth, pickedHeight);
            }

            // Large buttons on the Basic page, radio toggles on the Expert page, both writing
            // through DisplayBasics.SelectWindow.
            DrawOneOf(basic, "Window:", NoticeListHeight, queued.Window, DisplayBasics.SelectWindow,
                (DisplayBasics.WindowChoice.Fullscreen, "Fullscreen", 100),
                (DisplayBasics.WindowChoice.Windowed, "Windowed", 100));
            if (queued.Window == DisplayBasics.WindowChoice.Fullscreen
                && DisplayBasics.HiddenInFullscreen > 0)
            {
                DrawNote("Fullscreen skips the sizes of another shape than the display: with frame generation on they crashed the game's graphics driver. As a window every size is offered.");
            }

            // The reason string is filled whether or not it is shown. It is shown only when there
            // is a pending change that cannot be applied.
            bool canApply = DisplayBasics.CanApply(out string reason);
            GUI.enabled = savedGui && canApply;
            // The button names the pending target when there is one. It is highlighted only while
            // applying is possible.
            if (GUILayout.Button(DisplayBasics.HasPendingChange ? $"Apply {queued}" : "Apply",
                    canApply ? m_choiceOnStyle : m_choiceStyle, GUILayout.Height(32f)))
            {
                DisplayBasics.Apply();
            }
            // Restored straight after the button, so the notes below are not greyed.
            GUI.enabled = savedGui;
            // A lock reason takes precedence over the apply reason: only one of the two notes is
            // shown.
            if (locked.Length > 0)
            {
                DrawNote(locked);
            }
            else if (!canApply && DisplayBasics.HasPendingChange)
            {
                DrawNote(reason);
            }

            // Vsync and the frame limit are the game's own settings and need the game to hold them.
            GUILayout.Space(4);
            // Vsync and the frame limit exist only once the game's own graphics settings can be
            // read. Until then the note below stands in for both rows.
            if (DisplayBasics.TryGetPresent(out int backBuffers, out bool vsync))
            {
                // The present settings are locked by the same reason as the resolution buttons.
                GUI.enabled = savedGui && locked.Length == 0;
                DrawOneOf(basic, "VSync:", NoticeListHeight, vsync, DisplayBasics.SetVsync,
                    (true, "On", 60), (false, "Off", 60));
                DrawFpsLimitRow(backBuffers);
                GUI.enabled = savedGui;
            }
            else
            {
                DrawNote("Vsync and the FPS limit show once the game's graphics settings are loaded.");
            }
            // On the Basic page the render scale sits here while no native scaler runs. The Expert
            // page places it among the scaler controls instead.
            if (basic && VanillaScalerActive())
            {
                DrawRenderScale();
            }
            // The outcome of the last display change, empty until one has been made.
            if (DisplayBasics.LastResult.Length > 0)
            {
                DrawNote(DisplayBasics.LastResult);
            }
        }

        private void DrawOneOf<T>(bool big, string label, float labelWidth, T current,
            Action<T> pick, params (T Value, string Text, float Width)[] options)
        {
            // Both branches draw a row and call pick only after that row has closed.
            if (big)
            {
                DrawChoiceRow(label, labelWidth, current, pick, inert: null, options);
                return;
            }
            DrawRadioChoice(label, labelWidth, current, pick, options);
        }

        /// <summary>
        /// The game's own FPS limit in fps, typeable, with 361 as its "unlimited".
        /// </summary>
        private void DrawFpsLimitRow(int fps)
        {
            // While a drag or typed value is pending, the row shows it rather than the game's
            // current limit.
            int shown = m_fpsDraft >= 0 ? m_fpsDraft : fps;
            const string key = "Display.FpsLimit";
            string text = shown.ToString(CultureInfo.InvariantCulture);
            // Refreshed every pass unless the user is typing here. The value lives in the game,
            // not in a ConfigEntry, so SyncSliderBuffers never refreshes it.
            if (m_focusedField != key
                && (!m_sliderTextBuffers.TryGetValue(key, out var held) || held != text))
            {
                m_sliderTextBuffers[key] = text;
            }
            // The key is not a config key, so DrawIntRow gets no entry and shows no session note
            // for this row.
            DrawIntRow("FPS limit (361 = unlimited)", key, () => shown, v =>
            {
                // Each change first moves the draft. The game's limit is set only when no control
                // is being dragged.
                shown = v;
                m_fpsDraft = v;
                // A drag applies once it lets go, a typed value once it is complete.
                if (GUIUtility.hotControl == 0)
                {
                    ApplyFpsDraft();
                }
            }, 30, 361, shown >= 361 ? "unlimited" : " fps");
            // A drag that ended since the last pass is applied here.
            if (m_fpsDraft >= 0 && GUIUtility.hotControl == 0)
            {
                ApplyFpsDraft();
            }
        }

        /// <summary>
        /// Hands the pending FPS limit to the game, once.
        /// </summary>
        private void ApplyFpsDraft()
        {
            // The draft is cleared before the game is called, so each pending value is handed over
            // exactly once, even if SetFpsLimit throws.
            int value = m_fpsDraft;
            m_fpsDraft = -1;
            if (value >= 0)
            {
                DisplayBasics.SetFpsLimit(value);
            }
        }

        private void DrawDisplayQuestion()
        {
            GUILayout.Space(24);
            GUILayout.Label("Keep this display setting?", m_headerStyle);
            // DisplayBasics.Pending formats itself, as in the Apply button's label.
            GUILayout.Label($"{DisplayBasics.Pending} is on screen now.", m_labelStyle);
            // The countdown is rounded up, so 4.2 seconds left reads "5 s" and the number never
            // shows 0 while time remains.
            GUILayout.Label(
                $"It goes back by itself in {Mathf.CeilToInt(DisplayBasics.Remaining)} s "
                    + "if you do not answer (Esc goes back at once).",
                m_labelStyle);
            GUILayout.Space(14);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Keep", m_choiceOnStyle, GUILayout.Height(46f)))
            {
                DisplayBasics.Keep();
            }
            if (GUILayout.Button("Revert", m_choiceStyle, GUILayout.Height(46f)))
            {
                DisplayBasics.Revert("you chose Revert");
            }
            GUILayout.EndHorizontal();
        }

        private void DrawVramTelemetryBar()
        {
            // The projection is recalculated on every draw, across both passes of a frame.
            VramTracker.VramProjection proj = VramTracker.GetProjection(false);
            string statusHex = VramTracker.GetStatusColorHex(proj.HealthStatus);
            
            string modInfo = string.Format("🎮 <color=#F5D058>{0}</color> <color=#C8A865>[{1}]</color>", VramTracker.GpuName, VramTracker.GraphicsApi);
            string statusText;
            // The health status picks the status text here and the projected bar's colour below.
            // Any status not named falls to the critical text.
            switch (proj.HealthStatus)
            {
                case VramTracker.VramHealthStatus.Optimal: statusText = "<color=#52E08D>Optimal (Safe)</color>"; break;
                case VramTracker.VramHealthStatus.Moderate: statusText = "<color=#F5D058>Moderate Load</color>"; break;
                case VramTracker.VramHealthStatus.Heavy: statusText = "<color=#FB923C>Heavy VRAM Pressure</color>"; break;
                default: statusText = "<color=#F87171>Critical / OOM Risk</color>"; break;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(modInfo, m_vramHeaderStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label("Status: " + statusText, m_vramHeaderStyle);
            GUILayout.EndHorizontal();

            GUILayout.Space(2);

            // The meter takes the panel's inner width and is 14 pixels high; the border is one
            // pixel and the track is drawn inside it.
            Rect meterRect = GUILayoutUtility.GetRect(PanelWidth - 32, 14f);
            GUI.DrawTexture(meterRect, m_meterBorderTex);
            Rect innerRect = new Rect(meterRect.x + 1, meterRect.y + 1, meterRect.width - 2, meterRect.height - 2);
            GUI.DrawTexture(innerRect, m_meterBgTex);

            float totalVramMB = VramTracker.TotalVramMB;
            // Both fractions are clamped to the 0 to 1 range. On an 8192 MB card, 3072 MB in use
            // gives 0.375, and a 9000 MB projection fills the bar at 1.0.
            float activeBarFrac = Mathf.Clamp01(proj.DetectedGpuDriverMB / totalVramMB);
            float projectedBarFrac = Mathf.Clamp01(proj.ProjectedTotalMB / totalVramMB);

            // Critical shows red, Heavy orange, anything else gold.
            Texture2D projTex = (proj.HealthStatus == VramTracker.VramHealthStatus.Critical) ? m_meterCritTex :
                                (proj.HealthStatus == VramTracker.VramHealthStatus.Heavy) ? m_meterWarnTex : m_meterProjTex;

            // The projected bar is drawn first and the in-use bar over it, so the projected colour
            // shows only beyond what is already in use.
            if (projectedBarFrac > 0)
            {
                GUI.DrawTexture(new Rect(innerRect.x, innerRect.y, innerRect.width * projectedBarFrac, innerRect.height), projTex);
            }
            if (activeBarFrac > 0)
            {
                GUI.DrawTexture(new Rect(innerRect.x, innerRect.y, innerRect.width * activeBarFrac, innerRect.height), m_meterActiveTex);
            }

            GUILayout.Space(2);

            GUILayout.BeginHorizontal();
            // When the driver reports no usage, the card's total capacity is shown instead.
            if (proj.DetectedGpuDriverMB > 0)
            {
                GUILayout.Label(string.Format("Active: <color=#38BDF8>{0:F1} GB</color>", proj.DetectedGpuDriverGB), m_subLabelStyle);
            }
            else
            {
                GUILayout.Label(string.Format("Capacity: <color=#F0E6D2>{0:F1} GB</color>", VramTracker.TotalVramGB), m_subLabelStyle);
            }

            GUILayout.FlexibleSpace();
            // The same status colour marks the estimate and its percentage.
            GUILayout.Label(string.Format("Estimated peak: <color={0}>{1:F1} GB</color> / {2:F1} GB (<color={0}>{3:F0}%</color>)", 
                statusHex, proj.ProjectedTotalGB, VramTracker.TotalVramGB, proj.ProjectedUsagePercent), m_subLabelStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(string.Format("Headroom: <color=#52E08D>{0:F1} GB Free</color>", proj.ProjectedHeadroomGB), m_subLabelStyle);
            GUILayout.EndHorizontal();

            // Per-category figures in MB. The upload buffer is system memory, as its label says.
            GUILayout.Label(string.Format("<size=10><color=#C8A865>Textures: {0:F0}M  |  G-Buffers: {1:F0}M  |  Shadows: {2:F0}M  |  SSR/AO: {3:F0}M  |  Water/FX: {4:F0}M  |  Foliage: {5:F0}M  |  Upload buffer (RAM): {6:F0}M</color></size>", 
                proj.TexturesAndAnisoMB, proj.RenderScaleAndGBuffersMB, proj.ShadowsAndLightsMB, proj.PostFxAndRayTracingMB, proj.WaterAndVfxMB, proj.ClutterAndLodMeshesMB, proj.StreamingBufferMB), m_subLabelStyle);
        }

        private void DrawPresetsTab()
        {
            GUILayout.Label("Instant Quality Presets", m_headerStyle);
            GUILayout.Label("Select a curated profile to instantly tune all dials (sliders move in real time):", m_labelStyle);
            GUILayout.Space(8);

            // A small gap separates the buttons, but none comes before the first.
            for (int i = 0; i < BuiltInPresets.Length; i++)
            {
                if (i > 0)
                {
                    GUILayout.Space(4);
                }
                var p = BuiltInPresets[i];
                if (GUILayout.Button(p.Title + "\n<size=10><color=#C8A865>" + p.Describes + "</color></size>", m_presetBtnStyle, GUILayout.Height(42)))
                {
                    // Applied at once, with the same display linking as on the Basic page.
                    Presets.GraphicPresets.ApplyPreset(p.Id, true);
                }
            }

            GUILayout.Space(10);
            GUILayout.Label("Active Profile: <color=#F5D058>" + GraphicsConfig.CurrentPreset.Value + "</color>  <size=11><color=#C8A865>[Display: "+Presets.GraphicPresets.GetCurrentResolutionKey()+"]</color></size>", m_subHeaderStyle);
            DrawToggle("Switch profile with the display resolution (the one last chosen there)", GraphicsConfig.AutoApplyResolutionPresets);
            if (!string.IsNullOrWhiteSpace(GraphicsConfig.ResolutionPresetsMap.Value))
            {
                // The stored map is shown with readable separators: "a:b;c:d" becomes "a → b  •  c
                // → d".
                GUILayout.Label("Linked per display: " + GraphicsConfig.ResolutionPresetsMap.Value.Replace(";", "  •  ").Replace(":", " → "), m_subLabelStyle);
            }

            GUILayout.Space(14);
            GUILayout.Label("Custom Presets (Save & Load)", m_headerStyle);
            GUILayout.Label("Save your current fine-tuned dials into named custom profiles:", m_labelStyle);
            GUILayout.Space(6);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Preset Name:", m_labelStyle, GUILayout.Width(95));
            GUI.SetNextControlName("go_preset_name");
            // The name is limited to 32 characters by the text field itself.
            m_customPresetInput = GUILayout.TextField(m_customPresetInput, 32, m_textFieldStyle, GUILayout.Height(26));
            if (GUILayout.Button("💾 Save Preset", m_btnStyle, GUILayout.Width(115), GUILayout.Height(26)))
            {
                string typed = m_customPresetInput.Trim();
                // A name made only of spaces saves nothing and sets no status.
                if (!string.IsNullOrWhiteSpace(typed))
                {
                    // The saved file name may differ from what was typed. The status and the
                    // display link use this sanitised form, while the save itself gets the typed
                    // text.
                    string shown = Presets.GraphicPresets.SanitizePresetName(typed);
                    m_presetStatusOk = Presets.GraphicPresets.SaveCustomPreset(typed);
                    m_presetStatusMsg = m_presetStatusOk
                        ? $"Saved preset '{shown}'."
                        : $"Could not save '{shown}' (built-in name or a file error, see the BepInEx log).";
                    if (m_presetStatusOk)
                    {
                        m_customPresetInput = "";
                        // The display is linked to the preset only after a successful save.
                        Presets.GraphicPresets.SaveResolutionPreset(shown);
                    }
                    // The list must show this save.
                    m_presetNames = null;
                }
            }
            GUILayout.EndHorizontal();

            if (!string.IsNullOrEmpty(m_presetStatusMsg))
            {
                GUILayout.Space(2);
                GUILayout.Label($"<color={(m_presetStatusOk ? "#52E08D" : "#EF4444")}>{m_presetStatusMsg}</color>", m_subLabelStyle);
            }

            // Read once, when a page showing the list needs it.
            if (m_presetNames == null)
            {
                m_presetNames = Presets.GraphicPresets.GetCustomPresetNames();
            }
            // A local reference: a delete below sets the field to null while this pass still needs
            // the list it started with.
            var presetNames = m_presetNames;
            if (presetNames.Count > 0)
            {
                GUILayout.Space(8);
                GUILayout.Label("Saved Custom Profiles (Click to Load):", m_subHeaderStyle);
                foreach (var pName in presetNames)
                {
                    GUILayout.BeginHorizontal();
                    bool isCurrent = string.Equals(GraphicsConfig.CurrentPreset.Value, pName, StringComparison.OrdinalIgnoreCase);
                    if (GUILayout.Button((isCurrent ? "▶ " : "📁 ") + pName, m_btnStyle, GUILayout.Height(28)))
                    {
                        m_presetStatusOk = Presets.GraphicPresets.LoadCustomPreset(pName);
                        if (m_presetStatusOk) Presets.GraphicPresets.SaveResolutionPreset(pName);
                        m_presetStatusMsg = m_presetStatusOk
                            ? $"Loaded preset '{pName}'."
                            : $"Could not load '{pName}' (see the BepInEx log).";
                    }
                    if (GUILayout.Button("✕", m_btnStyle, GUILayout.Width(32), GUILayout.Height(28)))
                    {
                        m_presetStatusOk = Presets.GraphicPresets.DeleteCustomPreset(pName);
                        m_presetStatusMsg = m_presetStatusOk
                            ? $"Deleted preset '{pName}'."
                            : $"Could not delete '{pName}'.";
                        // The row has left the list: it is read again on the next pass.
                        m_presetNames = null;
                        // The row's horizontal group is closed before returning, so the layout
                        // groups stay balanced. The caller closes the scroll view as usual.
                        GUILayout.EndHorizontal();
                        // Nothing past the row may be drawn once the list it came from is gone.
                        return;
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.Space(2);
                }
            }
        }

        private void DrawReflectionsAndAoTab()
        {
            GUILayout.Label("Screen-Space Reflections & Ambient Occlusion", m_headerStyle);

            GUILayout.Label("Raymarched Reflections (SSR)", m_subHeaderStyle);
            // The SSR dials below appear only while SSR is on. A note explains when ray-traced
            // reflections take over instead.
            DrawToggle("Enable Screen Space Reflections (SSR)", GraphicsConfig.EnableScreenSpaceReflections);
            if (Native.RtShadows.ReflectionsActive)
            {
                GUILayout.Label(
                    "Ray-traced reflections are on (Shadows tab): they replace SSR while they run.",
                    m_subLabelStyle);
            }
            if (GraphicsConfig.EnableScreenSpaceReflections.Value)
            {
                // Each slider's min and max here are fallbacks: DrawFloatSlider and DrawIntSlider
                // use the entry's own acceptable range when it has one.
                DrawRadioRow("Resolution Quality:", 180f, GraphicsConfig.SSRQuality,
                    (ScreenSpaceReflectionModel.SSRResolution.High, "High (Native)", 120),
                    (ScreenSpaceReflectionModel.SSRResolution.Low, "Low (Half)", 120));
                DrawIntSlider("Ray Iteration Steps", GraphicsConfig.SSRIterationCount, 16, 1024, " steps");
                DrawIntSlider("Ray Coarse Step Size", GraphicsConfig.SSRStepSize, 1, 8, " (log2)");
                DrawFloatSlider("Max Tracing Distance", GraphicsConfig.SSRMaxDistance, 10, 300, "m");
                DrawFloatSlider("Reflection Brightness", GraphicsConfig.SSRReflectionMultiplier, 0.1f, 2f, "x");
                DrawFloatSlider("Reflection Blur", GraphicsConfig.SSRReflectionBlur, 0.1f, 4f, "");
                DrawToggle("Reflect Backfaces (More accurate reflections)", GraphicsConfig.SSRReflectBackfaces);
            }

            GUILayout.Space(10);
            GUILayout.Label("Amplify Occlusion (screen-space AO)", m_subHeaderStyle);
            if (Native.RtShadows.GiActive)
            {
                GUILayout.Label(
                    "Ray-traced global illumination is on (Shadows tab): it replaces this AO while it runs.",
                    m_subLabelStyle);
            }
            // The labels are short forms of the sample levels, each 65 pixels wide.
            DrawRadioRow("AO Sample Count:", 150, GraphicsConfig.AOSampleCount, 
                (AmplifyOcclusion.SampleCountLevel.Low, "Low", 65), 
                (AmplifyOcclusion.SampleCountLevel.Medium, "Med", 65), 
                (AmplifyOcclusion.SampleCountLevel.High, "High", 65), 
                (AmplifyOcclusion.SampleCountLevel.VeryHigh, "Ultra", 65));
            DrawToggle("Full Native Resolution (Disable Downsampling)", GraphicsConfig.AOFullResolution);
            DrawFloatSlider("AO Shadow Intensity Multiplier", GraphicsConfig.AOIntensity, 0.1f, 3.0f, "x");
            DrawFloatSlider("AO Contact Radius", GraphicsConfig.AORadius, 0.2f, 6.0f, "m");
            DrawFloatSlider("AO Power Exponent", GraphicsConfig.AOPowerExponent, 0.5f, 3.5f, "");
        }

        private void DrawShadowsTab()
        {
            GUILayout.Label("Shadows & Realtime Dynamic Lighting", m_headerStyle);
            // The shadow dials write their entries directly. The ranges given are fallbacks, as on
            // the other tabs.
            DrawFloatSlider("Sun/Moon Shadow Distance", GraphicsConfig.ShadowDistance, 50, 800, " m");
            DrawRadioRow("Shadow Map Resolution:", 180, GraphicsConfig.ShadowMapResolution, 
                (ShadowResolution.Medium, "Med (1K)", 80), 
                (ShadowResolution.High, "High (2K)", 85), 
                (ShadowResolution.VeryHigh, "Ultra (4K)", 90));
            // The cascade choice stores the cascade count itself, 2 or 4.
            DrawRadioRow("Shadow Cascades:", 180, GraphicsConfig.ShadowCascades, 
                (2, "2 cascades", 95), 
                (4, "4 cascades", 95));
            DrawRadioRow("Shadow Projection:", 180, GraphicsConfig.ShadowProjectionMode,
                (ShadowProjection.CloseFit, "Close Fit (sharper)", 140),
                (ShadowProjection.StableFit, "Stable Fit (no shimmer)", 160));
            DrawFloatSlider("Shadow Near Plane Offset", GraphicsConfig.ShadowNearPlaneOffset, 0.1f, 10f, " m");

            GUILayout.Space(8);
            GUILayout.Label("Point Lights & Torches", m_subHeaderStyle);
            // The note appears only while ray-traced point lights run. It tells that the dials
            // below then reach only the lights beyond the traced ones.
            if (Native.RtShadows.PointLightsActive)
            {
                GUILayout.Label(
                    "Ray-traced point lights replace the game's drawing and shadow maps of the 32 nearest lights while they run: these dials apply to the others.",
                    m_subLabelStyle);
            }
            DrawFloatSlider("Torch Light Range (Vanilla 40m)", GraphicsConfig.PointLightDistance, 20, 200, " m");
            DrawFloatSlider("Torch Soft Shadow Range", GraphicsConfig.PointLightShadowDistance, 10, 120, " m");
            // A limit of -1 means no limit, as the label says; the slider's range starts there.
            DrawIntSlider("Torch Light Count Limit (-1=Unlim)", GraphicsConfig.PointLightLimit, -1, 200, "");
            DrawIntSlider("Torch Shadow Limit (-1=Unlim)", GraphicsConfig.PointLightShadowLimit, -1, 32, "");
            DrawIntSlider("Forward Pixel Light Limit", GraphicsConfig.PixelLightCount, 4, 32, " lights");
            DrawToggle("Realtime Reflection Probes", GraphicsConfig.RealtimeReflectionProbes);
        }

        private void DrawRayTracingTab()
        {
            GUILayout.Label("Ray Tracing (experimental)", m_headerStyle);
            // A null entry means the native layer could not be offered this start. The tab shows
            // why and stops.
            if (GraphicsConfig.NativeRayTracing == null)
            {
                GUILayout.Label($"Ray tracing needs the Native Door: {Native.NativeBridge.Unavailable}", m_noteStyle);
                return;
            }

            GUILayout.Label("Hardware", m_subHeaderStyle);
            DrawToggle("Hardware ray tracing on the game's device (the switch for everything on this tab)", GraphicsConfig.NativeRayTracing);
            // Empty when the switch and this start's device agree, so nothing is shown.
            string deviceNote = HardwareRayTracingNote();
            if (deviceNote.Length > 0)
            {
                GUILayout.Label(deviceNote, m_noteStyle);
            }
            // The probe's lines are listed, or a hint to run it when there are none yet.
            if (Native.RayTracingProbe.Enabled)
            {
                foreach (var line in Native.RayTracingProbe.Lines)
                {
                    GUILayout.Label(line, m_subLabelStyle);
                }
                if (Native.RayTracingProbe.Lines.Count == 0)
                {
                    GUILayout.Label("The ray tracing probe has not run this session: press the button below (it also runs by itself with verbose logging on).", m_subLabelStyle);
                }
                // The button is created only when the bridge is loaded, because the && skips it
                // otherwise.
                if (Native.NativeBridge.Loaded
                    && GUILayout.Button("Run the ray tracing probe again (details in BepInEx/LogOutput.log)", m_btnStyle, GUILayout.Height(26f)))
                {
                    Native.RayTracingProbe.RunAgain();
                }
            }

            // The rest of the tab needs the ray-traced shadow entries. A null entry ends the tab
            // after the hardware section.
            if (GraphicsConfig.RtSunShadows == null)
            {
                return;
            }
            GUILayout.Space(8);
            GUILayout.Label("Sun & Moon Shadows", m_subHeaderStyle);
            DrawRadioRow("RT Shadows:", NoticeListHeight, GraphicsConfig.RtSunShadows, 
                (GraphicsConfig.RtShadowMode.Off, "Off", 50), 
                (GraphicsConfig.RtShadowMode.On, "On (adds)", 95), 
                (GraphicsConfig.RtShadowMode.Hybrid, "Hybrid (RT + game's)", 160),
                (GraphicsConfig.RtShadowMode.RtOnly, "RT only", 80));
            // The far shadows option matters only where the game's own shadows are mixed in or
            // replaced.
            if (GraphicsConfig.RtSunShadows.Value == GraphicsConfig.RtShadowMode.Hybrid || GraphicsConfig.RtSunShadows.Value == GraphicsConfig.RtShadowMode.RtOnly)
            {
                if (GraphicsConfig.RtFarShadows != null)
                {
                    DrawToggle("Far shadows: the game's shadow where something that is not traced blocks the sun", GraphicsConfig.RtFarShadows);
                }
            }

            GUILayout.Space(8);
            GUILayout.Label("Lighting", m_subHeaderStyle);
            DrawRadioRow("RT GI (replaces SSAO):", 160, GraphicsConfig.RtGlobalIllumination, 
                (GraphicsConfig.RtGiMode.Off, "Off", 50), 
                (GraphicsConfig.RtGiMode.AmbientOcclusion, "AO only", 80), 
                (GraphicsConfig.RtGiMode.Full, "Full (sky + bounce)", 150));
            // Strength and sparkle limit are shown only while global illumination is on.
            if (GraphicsConfig.RtGlobalIllumination.Value != GraphicsConfig.RtGiMode.Off)
            {
                DrawFloatSlider("RT GI Strength (0 = game's ambient)", GraphicsConfig.RtGiStrength, 0f, 2f, "");
                DrawFloatSlider("RT GI Sparkle Limit (lower = fewer sparkles, 0 = off)", GraphicsConfig.RtGiSparkleLimit, 0f, 32f, " x");
            }
            DrawToggle("Ray-Traced Reflections (replaces SSR)", GraphicsConfig.RtReflections);
            DrawNote("Mirror-smooth surfaces show every light as a soft glow, and the lights light what the reflection sees, even with Point lights off.");
            DrawToggle("Ray-Traced Water Reflections (sea, lakes)", GraphicsConfig.RtWaterReflections);
            DrawNote("The sea and lakes mirror the shore, ships and mountains, and every light as a soft glow, even with Point lights off.");
            DrawToggle("Ray-Traced Point Lights (torches, fires)", GraphicsConfig.RtPointLights);
            DrawNote("Ray-traced soft shadows from torches and fires. With Reflections, Water reflections or Global illumination on, the lights also light what those rays see, even with this off.");
            if (GraphicsConfig.RtPointLights.Value)
            {
                DrawFloatSlider("RT Point Light Softness (0 = sharp)", GraphicsConfig.RtPointLightSoftness, 0f, 3f, "");
                DrawFloatSlider("RT Point Light Strength (1 = the game's own)", GraphicsConfig.RtPointLightStrength, 0f, 2f, " x");
            }
            // The trail clip applies to global illumination and point lights, so it shows while
            // either is on.
            if (GraphicsConfig.RtGlobalIllumination.Value != GraphicsConfig.RtGiMode.Off || GraphicsConfig.RtPointLights.Value)
            {
                DrawFloatSlider("RT Trail Clip (lower = shorter trails behind moving things, 0 = off)", GraphicsConfig.RtTrailClip, 0f, 8f, "");
            }
            // Any lighting feature on brings the resolution choice. This flag also opens the
            // traced-scene section below.
            bool needLighting = GraphicsConfig.RtGlobalIllumination.Value != GraphicsConfig.RtGiMode.Off || GraphicsConfig.RtReflections.Value
                || GraphicsConfig.RtWaterReflections.Value || GraphicsConfig.RtPointLights.Value;
            if (needLighting)
            {
                DrawRadioRow("RT Lighting Resolution:", 160, GraphicsConfig.RtLightingResolution,
                    (GraphicsConfig.RtResolution.Full, "Full", 60), (GraphicsConfig.RtResolution.Half, "Half", 60),
                    (GraphicsConfig.RtResolution.Quarter, "Quarter (4K)", 110));
            }
            // The traced-scene settings show whenever anything is traced: sun shadows or any
            // lighting feature.
            if (GraphicsConfig.RtSunShadows.Value != GraphicsConfig.RtShadowMode.Off || needLighting)
            {
                GUILayout.Space(8);
                GUILayout.Label("Traced Scene", m_subHeaderStyle);
                DrawToggle("Ray-Traced Trees Sway With The Wind", GraphicsConfig.RtVegetationSway);
                DrawIntSlider("Ray-Traced Range", GraphicsConfig.RtRangeMeters, 20, 150, " m");
            }
            GUILayout.Space(8);
            // The native status line always ends the tab.
            GUILayout.Label(Native.RtShadows.StatusLine, m_noteStyle);
        }

        /// <summary>
        /// Whether the hardware switch and the game's own device agree this start; empty when they do.
        /// </summary>
        private static string HardwareRayTracingNote()
        {
            // Without the bridge there is no device state to compare, so no note is given.
            if (!Native.NativeBridge.Loaded)
            {
                return "";
            }
            // The device counts as having ray tracing when the enabled-extensions list contains
            // the ray-query extension name, matched as an exact substring.
            bool applied = Native.NativeBridge.LayerValue("enabled_ext")
                .IndexOf("VK_KHR_ray_query", StringComparison.Ordinal) >= 0;
            // Switch on and applied, or switch off and not applied: the two agree and no note is
            // shown.
            if (GraphicsConfig.NativeRayTracing.Value == applied)
            {
                return "";
            }
            // The two mismatches each say which way the next start will go.
            return applied
                ? "Switched off, but the game's device still has ray tracing from this start: it goes at the next game start."
                : "Switched on, but this start did not enable ray tracing on the game's device: it comes with the next game start.";
        }

        private void DrawFoliageTab()
        {
            GUILayout.Label("Vegetation, Foliage & Geometry LOD", m_headerStyle);
            // Grass distance and density, then the LOD dials; all ranges are fallbacks to the
            // entry metadata.
            DrawFloatSlider("Grass Draw Distance (Vanilla 45m)", GraphicsConfig.ClutterDistance, 30f, 160f, " m");
            DrawFloatSlider("Grass Density Multiplier", GraphicsConfig.ClutterDensityScale, 0.2f, 3f, " x");

            GUILayout.Space(8);
            GUILayout.Label("Mesh Quality & LOD Bias (HWTL)", m_subHeaderStyle);
            DrawFloatSlider("Mesh LOD Bias (less pop-in)", GraphicsConfig.LodBias, 0.5f, 10f, " x");
            DrawIntSlider("Max LOD Level (0=Full Detail)", GraphicsConfig.MaximumLodLevel, 0, 3, "");
            DrawToggle("Smooth LOD Crossfade Dithering", GraphicsConfig.EnableLodCrossFade);
            DrawIntSlider("Particle Raycast Budget", GraphicsConfig.ParticleRaycastBudget, 1024, 16384, "");
        }

        private void DrawWaterAndVfxTab()
        {
            GUILayout.Label("Water, Terrain & Atmosphere", m_headerStyle);
            // The tessellation dials need the game's own tessellation setting, so its state is
            // shown first.
            GUILayout.Label(WorldSurfaceDials.VanillaTessellationActive
                ? "<color=#52E08D>Tessellation is ON</color> (the game's own Graphics setting)"
                : "<color=#EF4444>Tessellation is OFF</color> - turn on \"Tessellation\" in the game's Graphics settings, the tessellation dials need it", m_subLabelStyle);

            GUILayout.Label("Water Surface (Custom/Water shader)", m_subHeaderStyle);
            DrawFloatSlider("Water Tessellation (vanilla 4)", GraphicsConfig.WaterTessellation, 1f, 32f, "");
            DrawFloatSlider("Water Ripple Strength", GraphicsConfig.WaterRippleStrength, 0.25f, 4f, " x");
            DrawFloatSlider("Water Refraction Strength", GraphicsConfig.WaterRefractionStrength, 0f, 3f, " x");

            GUILayout.Space(8);
            GUILayout.Label("Nearby Terrain (Custom/Heightmap shader)", m_subHeaderStyle);
            DrawFloatSlider("Terrain Tessellation (vanilla 4)", GraphicsConfig.TerrainTessellation, 1f, 32f, "");
            // A non-null dials note is a warning and is shown tinted orange.
            if (WorldSurfaceDials.DialsNote != null)
            {
                DrawNote("<color=#FB923C>" + WorldSurfaceDials.DialsNote + "</color>");
            }

            GUILayout.Space(8);
            GUILayout.Label("Atmosphere", m_subHeaderStyle);
            DrawFloatSlider("Fog Density Multiplier", GraphicsConfig.FogDensityScale, 0f, 3f, " x");

            GUILayout.Space(8);
            GUILayout.Label("Campfire & Chimney Smoke", m_subHeaderStyle);
            DrawFloatSlider("Smoke Puff Size (vanilla 4 m)", GraphicsConfig.SmokePuffSize, 0.5f, 10f, " m");

            GUILayout.Space(8);
            GUILayout.Label("Upgraded Weapon & Armor Glow", m_subHeaderStyle);
            DrawFloatSlider("Glow Particle Multiplier", GraphicsConfig.SpiritVfxIntensity, 0f, 3f, " x");
        }

        private void DrawResolutionAndTexturesTab()
        {
            GUILayout.Label("Resolution Scaling & Texture Sharpness", m_headerStyle);

            GUILayout.Label("Display", m_subHeaderStyle);
            // The same display group as the Basic page, drawn with the compact radio rows.
            DrawDisplayGroup(basic: false);

            GUILayout.Space(8);
            // Scaler, frame generation and pacing all come from DrawScalerControls.
            DrawScalerControls();

            GUILayout.Space(8);
            GUILayout.Label("Texture Resolution & Mipmap Sharpening", m_subHeaderStyle);
            DrawToggle("Force Max Native Texture Resolution (1:1 Uncapped)", GraphicsConfig.ForceMaxTextureResolution);

            GUILayout.Space(8);
            GUILayout.Label("Anisotropic Filtering", m_subHeaderStyle);
            DrawRadioRow("Anisotropic:", 150, GraphicsConfig.AnisotropicMode, 
                (AnisotropicFiltering.Disable, "Off", 60), 
                (AnisotropicFiltering.Enable, "On", 60), 
                (AnisotropicFiltering.ForceEnable, "Forced on", 95));
            DrawToggle("Soft Particles (Depth faded particles)", GraphicsConfig.SoftParticles);

            GUILayout.Space(6);
            GUILayout.Label("Texture Packs", m_subHeaderStyle);
            DrawNote(TexturePacks.StatusLine);
            DrawRadioRow("Pack fit:", 150, GraphicsConfig.TexturePackFit,
                (GraphicsConfig.TexturePackFitChoice.Off, "Off", 55),
                (GraphicsConfig.TexturePackFitChoice.Auto, "Auto", 62),
                (GraphicsConfig.TexturePackFitChoice.Max4096, "4096", 62),
                (GraphicsConfig.TexturePackFitChoice.Max2048, "2048", 62),
                (GraphicsConfig.TexturePackFitChoice.Max1024, "1024", 62),
                (GraphicsConfig.TexturePackFitChoice.Max512, "512", 55));
            // The fit note is followed by the loader's own status, or by a fixed line when the
            // loader is absent.
            DrawNote("The default is 1024 px on every system: Brannoch's HD pack then takes about "
                + "4.6 GB of video memory on Vulkan (26.6 GB at full size for its HIGHER tier). Auto: "
                + "on Linux and Proton, where a pack that does not fit cannot load, its biggest textures "
                + "are loaded smaller only as far as this GPU needs; a pack that fits, and any pack on "
                + "Windows, is left alone. 4096, 2048, 1024 or 512 = no texture larger than that, on "
                + "every system. Off = the loader is left alone. Restart the game after a change.\n"
                + (TexturePacks.FitNote ?? "Pack fit: Brannoch's loader (HDValheimTextures) is not installed"));
            DrawRadioRow("Texture saver:", 150, GraphicsConfig.TextureSaver,
                (GraphicsConfig.TextureSaverChoice.Off, "Off", 70),
                (GraphicsConfig.TextureSaverChoice.Auto, "Auto", 80),
                (GraphicsConfig.TextureSaverChoice.Always, "Always", 90));
            DrawNote("PNG texture packs load uncompressed (4096 x 4096 = 85 MB each). The saver compresses them to a "
                + "quarter, in the menu and on loading screens only. Slightly lossy; packs that ship compressed "
                + "textures are left alone. Auto = only when video memory is tight.");
            // The saver's size and quality dials appear only while the saver is not Off.
            if (GraphicsConfig.TextureSaver.Value != GraphicsConfig.TextureSaverChoice.Off)
            {
                DrawIntSlider("Texture Saver: Smallest Texture", GraphicsConfig.TextureSaverMinSize, 256, 8192, " px");
                DrawRadioRow("Saver quality:", 150, GraphicsConfig.TextureSaverQuality,
                    (GraphicsConfig.TextureSaverQualityChoice.Fast, "Fast", 80),
                    (GraphicsConfig.TextureSaverQualityChoice.High, "High (cleaner, slower)", 190));
            }
            // The compress button is offered only once mods have loaded pack textures.
            if (TexturePacks.LoadedByModsCount > 0)
            {
                if (GUILayout.Button("Compress PNG pack textures now (a short stall per texture)", m_btnStyle, GUILayout.Height(26f)))
                {
                    TexturePacks.CompressNow();
                }
            }
        }

        /// <summary>The scalers this start can offer.</summary>
        private static (Fsr1Scaler.Pick, string, float)[] ScalerPicks()
        {
            // Vanilla is always offered first; the other picks are added only when this start can
            // run them.
            var rows = new List<(Fsr1Scaler.Pick, string, float)>();
            rows.Add((Fsr1Scaler.Pick.Vanilla, "Vanilla", 80));
            // The first-generation scaler needs no native layer: only its own availability
            // decides.
            if (Fsr1Scaler.Available)
            {
                rows.Add((Fsr1Scaler.Pick.Fsr1, "FSR 1", 80));
            }
            // FSR 3 (backend 1) only exists through the Native Door.
            if (GraphicsConfig.Scaler != null && IsUsable(1))
            {
                // The null check comes first, so IsUsable is never asked when the native options
                // do not exist.
                rows.Add((Fsr1Scaler.Pick.Fsr3, "FSR 3", 80));
            }
            // DLSS is backend 2.
            if (GraphicsConfig.Scaler != null && Native.NativeOptions.OfferNvidiaOptions
                && IsUsable(2))
            {
                // Backend 2 is added only when the native options allow it and the backend is
                // usable.
                rows.Add((Fsr1Scaler.Pick.Dlss, "DLSS", 80));
            }
            return rows.ToArray();
        }

        // Only the modes the backend can render at the current output size are offered.
        private static (GraphicsConfig.UpscalerQualityMode, string, float)[] UpscalerModeOptions(int backend)
        {
            var options = new List<(GraphicsConfig.UpscalerQualityMode, string, float)>();
            // Six quality modes in a fixed order. Backend 2 renames the native mode to its own
            // name.
            foreach (var (mode, label) in new[]
                     {
                         (GraphicsConfig.UpscalerQualityMode.NativeAA, backend == 2 ? "DLAA" : "Native AA"),
                         (GraphicsConfig.UpscalerQualityMode.UltraQuality, "Ultra Q"),
                         (GraphicsConfig.UpscalerQualityMode.Quality, "Quality"),
                         (GraphicsConfig.UpscalerQualityMode.Balanced, "Balanced"),
                         (GraphicsConfig.UpscalerQualityMode.Performance, "Perf"),
                         (GraphicsConfig.UpscalerQualityMode.UltraPerformance, "Ultra Perf"),
                     })
            {
                int renderWidth, renderHeight;
                // The size a mode must reach is the screen times the output scale. A 2560 x 1440
                // screen at 150% asks for 3840 x 2160.
                float scale = GraphicsConfig.UpscalerOutputScalePercent.Value / 100f;
                int outW = Mathf.RoundToInt(Screen.width * scale);
                int outH = Mathf.RoundToInt(Screen.height * scale);
                // A mode is listed only when the bridge can give a render size for it at that
                // output. The computed size itself is not used here.
                if (Native.NativeBridge.TryRenderSize(backend, (int)mode, outW, outH,
                        out renderWidth, out renderHeight))
                {
                    options.Add((mode, label, 86));
                }
            }
            // The list may come back empty when no mode fits.
            return options.ToArray();
        }

        private static (GraphicsConfig.FrameGenChoice, string, float)[] FrameGenOptions()
        {
            // The backend 2 choice needs both the native options' consent and a device vendor ID
            // of 0x10DE.
            bool nvidia = Native.NativeOptions.OfferNvidiaOptions && SystemInfo.graphicsDeviceVendorID == 0x10DE;
            // Off is always offered, so the list is never empty and the current Off value can
            // always be shown.
            var options = new List<(GraphicsConfig.FrameGenChoice, string, float)>
                { (GraphicsConfig.FrameGenChoice.Off, "Off", 60) };
            if (SmoothMotionMenu.Offered)
            {
                options.Add((GraphicsConfig.FrameGenChoice.NvidiaSmoothMotion, "NV Smooth Motion", 140));
            }
            // Backend 1's frame generation is offered whenever the bridge is loaded.
            if (Native.NativeBridge.Loaded)
            {
                options.Add((GraphicsConfig.FrameGenChoice.FSR3, "FSR 3", 70));
            }
            // Offered when either the upscaler or the frame generator has a backend 2.
            if (nvidia && (Native.NativeBridge.GetBackend(2) != null
                           || Native.NativeBridge.FrameGen.Backends.ContainsKey(2)))
            {
                options.Add((GraphicsConfig.FrameGenChoice.DLSS, "DLSS", 70));
            }
            return options.ToArray();
        }

        private static bool VanillaScalerActive()
        {
            // A native scaler counts as in use only when its config exists, its backend is not 0
            // and the bridge reports that backend usable. Any other case means vanilla.
            int backend = Native.NativeUpscaler.SelectedBackend;
            return GraphicsConfig.Scaler == null || backend == 0
                || !IsUsable(backend);
        }

        /// <summary>
        /// The "3D Render Scale" dial itself.
        /// </summary>
        private void DrawRenderScale()
        {
            // The same dial sits on both pages; the entry's metadata range overrides 20 to 200
            // when present.
            DrawIntSlider("3D Render Scale (lower = faster)",
                GraphicsConfig.CustomRenderScalePercent, 20, 200, " %");
        }

        /// <summary>
        /// Whether FSR 3 (backend 1) is the scaler actually in use.
        /// </summary>
        private static bool Fsr3ScalerActive()
        {
            // Backend 1 counts only when it is the selected backend and is actually usable.
            return !VanillaScalerActive()
                && Native.NativeUpscaler.SelectedBackend == 1;
        }

        /// <summary>
        /// With FSR 3 either the render scale or the mode sets the render size, and the one that
        /// wins is said.
        /// </summary>
        private static string FsrScaleNote()
        {
            // A positive custom percent overrides the quality mode, and the note says so. Zero or
            // below means the mode decides the render size.
            int percent = Native.NativeUpscaler.CustomScalePercent;
            return percent > 0
                ? $"FSR 3 renders at {percent}% of its output size; the mode is not used. Set the render scale to 100% to use the mode."
                : "With FSR 3 the mode sets the render size. A render scale below 100% replaces the mode.";
        }

        /// <summary>
        /// Whether the native upscaler is running, and its status line.
        /// </summary>
        private static string ScalerStatusText()
        {
            // The prefix says whether the upscaler is running; the bridge's line says why or how.
            string line = Native.NativeUpscaler.IsActive ? "Running: " : "Not running: ";
            return line + Native.NativeUpscaler.StatusLine;
        }

        /// <summary>
        /// FSR 1's own status line: whether it is available and whether it is running.
        /// </summary>
        private static string Fsr1StatusText()
        {
            // When the scaler is unavailable, its reason is shown, whatever else is set.
            if (!Fsr1Scaler.Available)
            {
                return "FSR 1 is not available: " + Fsr1Scaler.Why;
            }
            return Fsr1Scaler.IsActive
                ? "Running: FSR 1 scales " + Fsr1Scaler.StatusLine
                : "Not running: " + Fsr1Scaler.StatusLine;
        }

        /// <summary>
        /// FSR 1's own dials and status, shown only while FSR 1 is the picked scaler.
        /// </summary>
        private void DrawFsr1Controls()
        {
            // Nothing is drawn unless the first-generation scaler is the current pick.
            if (Fsr1Scaler.Picked != Fsr1Scaler.Pick.Fsr1)
            {
                return;
            }
            DrawFloatSlider("FSR 1 Sharpening (0 = off)", GraphicsConfig.Fsr1Sharpness, 0f, 1f, "");
            GUILayout.Label(Fsr1StatusText(), m_noteStyle);
            GUILayout.Label(Fsr1ModesNote, m_noteStyle);
        }

        /// <summary>
        /// The render-scale percentages of AMD's four quality modes, shown as guidance for the
        /// render scale dial.
        /// </summary>
        private const string Fsr1ModesNote = "FSR 1 works on every graphics card. AMD's modes as render scale: "
            + "77% Ultra Quality, 67% Quality, 59% Balanced, 50% Performance.";

        private static string FrameGenStatusText()
        {
            // Off is reported first. A running generator is reported before a pending request, so
            // the most settled state wins.
            var choice = GraphicsConfig.NativeFrameGeneration.Value;
            if (choice == GraphicsConfig.FrameGenChoice.Off)
            {
                return "Off.";
            }
            if (Native.NativeUpscaler.FrameGenActive)
            {
                return "Running: " + Native.NativeUpscaler.FrameGenStatusLine;
            }
            // The driver-side mode can be requested without the bridge reporting it as active.
            // That case gets its own line.
            if (choice == GraphicsConfig.FrameGenChoice.NvidiaSmoothMotion
                && Native.NativeUpscaler.SmoothMotionRequested)
            {
                return "Requested from the NVIDIA driver (the driver generates the frames).";
            }
            return "Not running: " + Native.NativeUpscaler.FrameGenStatusLine;
        }

        /// <summary>
        /// The scaler choice and the dials of the scaler in use, then frame generation and pacing.
        /// </summary>
        private void DrawScalerControls()
        {
            // The radio form of the scaler pick, with the same options as the Basic page's button
            // row.
            DrawRadioChoice("Scaler:", NoticeListHeight, Fsr1Scaler.Picked, Fsr1Scaler.Choose, ScalerPicks());

            // With no native options at all, only the vanilla dials, the first-generation scaler
            // and pacing are shown.
            if (GraphicsConfig.Scaler == null)
            {
                DrawRenderScale();
                DrawFsr1Controls();
                DrawRefreshRate();
                return;
            }
            int backend = Native.NativeUpscaler.SelectedBackend;
            // No native scaler is in use. If the bridge failed to load, its start-up switch is
            // offered here along with the reason.
            if (VanillaScalerActive())
            {
                DrawRenderScale();
                DrawFsr1Controls();
                if (!Native.NativeBridge.Loaded)
                {
                    // A scaler needs the Native Door: its switch is offered where the scaler is picked.
                    DrawToggle($"Native Door for {Native.NativeOptions.UpscalerNames}"
                        + " (read when the game starts)", GraphicsConfig.NativeEnabled);
                    DrawNote($"{Native.NativeOptions.UpscalerNames}: {Native.NativeBridge.Unavailable}");
                }
                DrawSmoothMotionToggle();
                DrawRefreshRate();
                return;
            }

            // A native scaler is running: its modes, filtered to those it can render at the
            // current output size.
            DrawRadioRow("Mode:", NoticeListHeight, GraphicsConfig.UpscalerQuality,
                UpscalerModeOptions(backend));
            // FSR 3 (backend 1) takes the render scale; DLSS keeps its own modes.
            if (backend == 1)
            {
                DrawRenderScale();
                DrawNote(FsrScaleNote());
            }
            // Output above 100% renders and scales to more than the screen, then down to it.
            DrawIntSlider("Output Scale (SSAA >100%)", GraphicsConfig.UpscalerOutputScalePercent,
                100, 200, " %");
            // Sharpening belongs to backend 1; every other backend gets the model choice instead.
            if (backend == 1)
            {
                DrawFloatSlider("FSR 3 Sharpening (0 = off)", GraphicsConfig.UpscalerSharpness,
                    0f, 1f, "");
            }
            else
            {
                DrawRadioRow("DLSS Model:", NoticeListHeight, GraphicsConfig.DlssPreset,
                    (GraphicsConfig.DlssPresetChoice.Default, "Auto", 70),
                    (GraphicsConfig.DlssPresetChoice.K, "K", 50),
                    (GraphicsConfig.DlssPresetChoice.J, "J", 50),
                    (GraphicsConfig.DlssPresetChoice.L, "L", 50),
                    (GraphicsConfig.DlssPresetChoice.M, "M", 50));
                GUILayout.Label("DLSS is a trademark of NVIDIA Corporation. Uses the NVIDIA DLSS SDK. "
                    + "Not endorsed by NVIDIA.", m_subLabelStyle);
            }
            DrawRadioRow("Mip Bias:", NoticeListHeight, GraphicsConfig.UpscalerMipBias,
                (GraphicsConfig.MipBiasChoice.Auto, "Auto", 70),
                (GraphicsConfig.MipBiasChoice.Manual, "Manual", 80),
                (GraphicsConfig.MipBiasChoice.Off, "Off", 60));
            // The manual bias value is shown only in Manual mode.
            if (GraphicsConfig.UpscalerMipBias.Value == GraphicsConfig.MipBiasChoice.Manual)
            {
                DrawFloatSlider("Manual Mip Bias", GraphicsConfig.UpscalerMipBiasManual,
                    -3f, 1f, "");
            }
            GUILayout.Label(ScalerStatusText(), m_noteStyle);
            DrawSmoothMotionToggle();
            DrawRefreshRate();
        }

        /// <summary>
        /// Frame generation's own controls, shown whichever scaler is in use.
        /// </summary>
        private void DrawSmoothMotionToggle()
        {
            // Without the frame generation entry, this section and its diagnostics are left out.
            if (GraphicsConfig.NativeFrameGeneration == null)
            {
                return;
            }
            GUILayout.Space(8);
            // On a reduced start the reason is shown in orange before the frame generation choice.
            if (Native.NativeBridge.DoorStage == "reduced")
            {
                // The player learns why upscaling and frame generation are off this start.
                GUILayout.Label(
                    $"<color=#FB923C>This start was a reduced one: {Native.NativeBridge.DoorStageNote}</color>",
                    m_noteStyle);
            }
            GUILayout.Label("Frame Generation", m_subHeaderStyle);
            DrawRadioRow("Frame Gen:", NoticeListHeight, GraphicsConfig.NativeFrameGeneration,
                FrameGenOptions());
            if (SmoothMotionMenu.Offered)
            {
                DrawNote("Smooth Motion can crash the game at start (seen on Linux with a large mod pack). If a start stops before the main menu, the next start leaves it off and asks you.");
            }
            DrawNote(FrameGenStatusText());
            if (GraphicsConfig.NativeFrameGenPreload != null)
            {
                DrawToggle("Frame generation ready at start: no restart to switch it on",
                    GraphicsConfig.NativeFrameGenPreload);
                // A warning appears only when preload is on, the bridge is loaded and the
                // presenter is missing. It says the presenter arrives at the next start.
                if (GraphicsConfig.NativeFrameGenPreload.Value
                    && Native.NativeBridge.Loaded
                    && !Native.NativeBridge.FgPresenterLoaded)
                {
                    DrawNote("The frame generation layer is not loaded in this session: "
                        + "it comes with the next game start.");
                }
            }

            var fgChoice = GraphicsConfig.NativeFrameGeneration.Value;
            // The two native generators need their own pass, and with it the frame recorder below.
            bool needsPass = fgChoice == GraphicsConfig.FrameGenChoice.FSR3
                || fgChoice == GraphicsConfig.FrameGenChoice.DLSS;
            // The sharp-HUD option exists only for backend 1's frame generation.
            if (GraphicsConfig.FrameGenHudless != null
                && fgChoice == GraphicsConfig.FrameGenChoice.FSR3)
            {
                DrawToggle("Keep the HUD sharp (HUD from real frames; FSR 3 scaler at 100%)",
                    GraphicsConfig.FrameGenHudless);
            }
            if (needsPass)
            {
                // Off by default; the status line says what the last recording did.
                bool record = GUILayout.Toggle(Native.FrameCapture.Enabled,
                    $"  Diagnostics: record {24} frames for the developer "
                    + "(while you turn the camera)");
                // FrameCapture.Enabled is written only when the toggle actually changed.
                if (record != Native.FrameCapture.Enabled)
                {
                    Native.FrameCapture.Enabled = record;
                }
                if (Native.FrameCapture.Status.Length > 0)
                {
                    GUILayout.Label($"    {Native.FrameCapture.Status}", m_subLabelStyle);
                }
            }
        }

        private void DrawRefreshRate()
        {
            // Pacing needs both entries; if either is missing, the section is left out.
            if (GraphicsConfig.FrameGenLimit == null || GraphicsConfig.HalfRefreshRate == null)
            {
                return;
            }
            GUILayout.Space(8);
            GUILayout.Label("Frame Pacing", m_subHeaderStyle);
            // The limit's upper end follows the display rate, with at least 60.
            DrawIntSlider("Frame Gen Limit (0 = display rate)", GraphicsConfig.FrameGenLimit,
                0, Mathf.Max(60, DisplayPacing.DisplayHz), " fps");
            if (GraphicsConfig.FrameGenPacing != null)
            {
                DrawRadioRow("FG Pacing:", NoticeListHeight, GraphicsConfig.FrameGenPacing,
                    (GraphicsConfig.FrameGenPacingMode.Even2x, "Even 2x", 90),
                    (GraphicsConfig.FrameGenPacingMode.Fill, "Fill (for a steady frame rate)", 200));
            }
            DrawToggle("Half refresh rate (the game renders at most half; frame generation fills in the rest)",
                GraphicsConfig.HalfRefreshRate);
            if (GraphicsConfig.FixUnsupportedResolution != null)
            {
                DrawToggle("Fix a resolution this monitor does not offer (at game start)",
                    GraphicsConfig.FixUnsupportedResolution);
            }
            DrawToggle("FPS HUD on screen", GraphicsConfig.EnableFpsHud);

            // The advice line is shown only when it has text.
            GUILayout.Label(DisplayPacing.StatusText(false), m_noteStyle);
            if (DisplayPacing.AdviceText(false).Length > 0)
            {
                GUILayout.Label(DisplayPacing.AdviceText(false), m_noteStyle);
            }
            // What the last resolution fix did, empty until one was made this session.
            if (DisplayResolutionGuard.LastAction.Length > 0)
            {
                GUILayout.Label(DisplayResolutionGuard.LastAction, m_noteStyle);
            }
        }

        private static bool IsUsable(int backend)
        {
            // A backend the bridge does not know counts as unusable.
            var info = Native.NativeBridge.GetBackend(backend);
            return info != null && info.Usable;
        }

        private void DrawPostFxTab()
        {
            GUILayout.Label("Post-Processing & Cinematic Camera", m_headerStyle);

            GUILayout.Label("Camera Controls", m_subHeaderStyle);
            // The camera dials follow the Camera control mode; its status line and explanation
            // come right after.
            DrawFloatSlider("Camera Field of View (FOV)", GraphicsConfig.CameraFieldOfView, 40, 110, " °");
            DrawFloatSlider("Max 3rd-Person Zoom Distance", GraphicsConfig.CameraMaxDistance, 3, 35, " m");
            DrawFloatSlider("Screen Shake Intensity", GraphicsConfig.CameraShakeScale, 0, 2f, " x");
            DrawRadioRow("Camera control:", 150, GraphicsConfig.CameraControl,
                (GraphicsConfig.CameraControlMode.Auto, "Auto", 80),
                (GraphicsConfig.CameraControlMode.On, "On", 70),
                (GraphicsConfig.CameraControlMode.Off, "Off", 70));
            DrawNote(CameraDials.StatusLine);
            DrawNote("Auto: a value another mod has set stays that mod's (first-person, zoom and camera mods "
                + "keep working); moving a dial applies it once. On: your dials always win. "
                + "Off: Graphics Overdrive never touches the camera, and presets leave these dials alone.");

            GUILayout.Space(6);
            GUILayout.Label("Anti-Aliasing", m_subHeaderStyle);
            // No label: the anti-aliasing choices fill the row from the left edge.
            DrawRadioRow(null, 0f, GraphicsConfig.AAMode,
                (GraphicsConfig.AntiAliasingMode.Off, "Off", 70),
                (GraphicsConfig.AntiAliasingMode.FXAA, "FXAA", 75),
                (GraphicsConfig.AntiAliasingMode.TAA, "TAA (Temporal)", 130));
            DrawToggle("Custom AA Tuning (FXAA preset / TAA parameters)", GraphicsConfig.OverrideAaTuning);
            // With custom tuning on, FXAA shows its quality presets and every other mode,
            // including Off, shows the TAA dials.
            if (GraphicsConfig.OverrideAaTuning.Value)
            {
                if (GraphicsConfig.AAMode.Value == GraphicsConfig.AntiAliasingMode.FXAA)
                {
                    DrawRadioRow("FXAA Quality:", 120, GraphicsConfig.FxaaQuality,
                        (AntialiasingModel.FxaaPreset.ExtremePerformance, "XPerf", 88),
                        (AntialiasingModel.FxaaPreset.Performance, "Perf", 88),
                        (AntialiasingModel.FxaaPreset.Default, "Default", 88),
                        (AntialiasingModel.FxaaPreset.Quality, "Quality", 88),
                        (AntialiasingModel.FxaaPreset.ExtremeQuality, "XQuality", 88));
                }
                else
                {
                    DrawFloatSlider("TAA Sharpening", GraphicsConfig.TaaSharpen, 0, 3f, "");
                    DrawFloatSlider("TAA Still-Pixel Blend", GraphicsConfig.TaaStationaryBlending, 0, 0.99f, "");
                    DrawFloatSlider("TAA Motion Blend (ghosting)", GraphicsConfig.TaaMotionBlending, 0, 0.99f, "");
                    DrawFloatSlider("TAA Jitter Spread", GraphicsConfig.TaaJitterSpread, 0.1f, 1f, "");
                }
            }

            GUILayout.Space(6);
            GUILayout.Label("Chromatic Aberration & Motion Blur", m_subHeaderStyle);
            DrawToggle("Override Chromatic Aberration strength", GraphicsConfig.OverrideChromaticAberration);
            // Each override switch reveals its dials only while it is on.
            if (GraphicsConfig.OverrideChromaticAberration.Value)
                DrawFloatSlider("Chromatic Aberration", GraphicsConfig.ChromaticAberrationIntensity, 0, 1, "");
            DrawToggle("Override Motion Blur", GraphicsConfig.OverrideMotionBlur);
            if (GraphicsConfig.OverrideMotionBlur.Value)
            {
                DrawFloatSlider("Shutter Angle", GraphicsConfig.MotionBlurShutterAngle, 0, 360, " °");
                DrawIntSlider("Sample Count", GraphicsConfig.MotionBlurSampleCount, 4, 32, "");
                DrawFloatSlider("Frame Blending", GraphicsConfig.MotionBlurFrameBlending, 0, 1, "");
            }

            GUILayout.Space(6);
            GUILayout.Label("Color Grading & Tonemapping", m_subHeaderStyle);
            DrawToggle("Override Color Grading", GraphicsConfig.OverrideColorGrading);
            if (GraphicsConfig.OverrideColorGrading.Value)
            {
                DrawRadioRow("Tonemapper:", 120, GraphicsConfig.TonemapperMode, 
                    (ColorGradingModel.Tonemapper.ACES, "ACES (Filmic)", 120), 
                    (ColorGradingModel.Tonemapper.Neutral, "Neutral", 100));
                DrawFloatSlider("Post Exposure", GraphicsConfig.PostExposureEV, -2, 2, " EV");
                DrawFloatSlider("Contrast", GraphicsConfig.ColorContrast, 0.5f, 2f, " x");
                DrawFloatSlider("Saturation", GraphicsConfig.ColorSaturation, 0, 2, " x");
                DrawFloatSlider("Color Temperature", GraphicsConfig.ColorTemperature, -50, 50, " K");
            }

            GUILayout.Space(6);
            GUILayout.Label("Bloom & Sun Shafts", m_subHeaderStyle);
            DrawToggle("Override Bloom", GraphicsConfig.OverrideBloom);
            if (GraphicsConfig.OverrideBloom.Value)
            {
                DrawFloatSlider("Bloom Intensity", GraphicsConfig.BloomIntensity, 0, 2, "");
                DrawFloatSlider("Bloom Threshold", GraphicsConfig.BloomThreshold, 0.1f, 2f, "");
                DrawFloatSlider("Bloom Soft Knee", GraphicsConfig.BloomSoftKnee, 0, 1, "");
                DrawFloatSlider("Bloom Radius", GraphicsConfig.BloomRadius, 1, 7, "");
            }
            // The sun shaft dials have no override switch and are always shown.
            DrawFloatSlider("Sun Shafts God-Rays Intensity", GraphicsConfig.SunShaftsIntensity, 0, 3, " x");
            DrawFloatSlider("Sun Shafts Blur Radius", GraphicsConfig.SunShaftsBlurRadius, 0.5f, 6, "");
        }

        private void DrawEngineTab()
        {
            GUILayout.Label("Engine Latency & Streaming", m_headerStyle);
            // The latency and streaming dials use metadata ranges when present, like every other
            // slider.
            DrawIntSlider("Max Queued Frames (1=Lowest)", GraphicsConfig.MaxQueuedFrames, 1, 3, " frames");
            DrawIntSlider("Async Texture Upload Buffer", GraphicsConfig.AsyncUploadBufferSizeMB, 4, 256, " MB");
            DrawIntSlider("Async Upload Time Slice", GraphicsConfig.AsyncUploadTimeSliceMS, 1, 32, " ms");
            DrawRadioRow("Background Loading:", 150, GraphicsConfig.BackgroundLoadingPriority, 
                (GraphicsConfig.LoadingPriority.Default, "Game", 70), 
                (GraphicsConfig.LoadingPriority.Low, "Low", 70), 
                (GraphicsConfig.LoadingPriority.BelowNormal, "BelowNormal", 105), 
                (GraphicsConfig.LoadingPriority.Normal, "Normal", 70), 
                (GraphicsConfig.LoadingPriority.High, "High", 70));

            GUILayout.Space(10);
            GUILayout.Label("Graphics API & GPU Capabilities (read-only)", m_subHeaderStyle);
            // The capability lines are read on every draw of this tab.
            foreach (var line in GpuCapabilities.GetLines())
            {
                GUILayout.Label(line, m_noteStyle);
            }
            // The hardware scan may be null or empty; in both cases its heading is left out.
            var scan = GpuCapabilities.HardwareScanLines;
            if (scan != null && scan.Count > 0)
            {
                GUILayout.Space(10);
                GUILayout.Label("Hardware scan", m_subHeaderStyle);
                foreach (var line in scan)
                {
                    GUILayout.Label(line, m_noteStyle);
                }
            }

            GUILayout.Space(10);
            GUILayout.Label("Other Graphics Mods", m_subHeaderStyle);
            DrawToggle(
                "Exclusive control (Overdrive's values win, doubled effects removed)",
                GraphicsConfig.ExclusiveControl);
            string others = SettingsGuard.OtherGraphicsMods;
            // Names the other mods that patch the game's graphics code, or says that none do.
            GUILayout.Label(others.Length > 0
                ? "Also patching the game's graphics code: " + others
                : "No other mod patches the game's graphics code.",
                m_noteStyle);
            // Each setting that was put back is listed with the number of times it happened.
            foreach (var kv in SettingsGuard.Corrections)
            {
                GUILayout.Label($"Put back: {kv.Key} ({kv.Value}x)", m_subLabelStyle);
            }

            GUILayout.Space(10);
            GUILayout.Label("Diagnostics", m_subHeaderStyle);
            DrawToggle("Verbose Diagnostics Logging", GraphicsConfig.VerboseLogging);
            if (GUILayout.Button("Dump water & terrain shader properties to the BepInEx log", m_btnStyle, GUILayout.Height(26f)))
            {
                WorldSurfaceDials.DumpToLog();
            }
            // The stress test and the benchmark sit under the diagnostics heading and manage their
            // own availability.
            DrawStressTestButton();
            DrawBenchmarkBlock();

            // The native layer's start-up options exist only when its entry was created.
            if (GraphicsConfig.NativeInject != null)
            {
                GUILayout.Space(10);
                GUILayout.Label("Native Door (advanced, next game start)", m_subHeaderStyle);
                DrawToggle("Switch on its GPU features (diagnostics: off loads the layer but adds nothing)",
                    GraphicsConfig.NativeInject);
                // The log level is stored as a string, so the radio values are "0", "1" and "2".
                DrawRadioRow("Layer Log:", 150, GraphicsConfig.NativeLayerLogLevel,
                    ("0", "0 errors", 90),
                    ("1", "1 normal", 90),
                    ("2", "2 detail", 90));
                GUILayout.Label($"Device extensions: {GraphicsConfig.NativeDeviceExtensions.Value}", m_noteStyle);
                GUILayout.Label($"Features: {GraphicsConfig.NativeFeatures.Value}", m_noteStyle);
                GUILayout.Label("(edit both lists in BepInEx/config/com.weldevex.graphicsoverdrive.cfg, section [Native])", m_subLabelStyle);
            }

            GUILayout.Space(10);
            GUILayout.Label("Performance HUD & Hotkeys", m_subHeaderStyle);
            DrawToggle("FPS / Performance HUD", GraphicsConfig.EnableFpsHud);
            // The key is bound by the next key pressed, handled in OnGUI.
            DrawKeyRow("HUD Key", GraphicsConfig.FpsHudToggleKey);
            // The HUD's layout options show only while the HUD is on.
            if (GraphicsConfig.EnableFpsHud.Value)
            {
                DrawRadioRow("HUD Corner:", 150, GraphicsConfig.FpsHudPosition,
                    (GraphicsConfig.HudCorner.TopRight, "Top right", 95),
                    (GraphicsConfig.HudCorner.TopLeft, "Top left", 90),
                    (GraphicsConfig.HudCorner.BottomRight, "Bottom right", 110),
                    (GraphicsConfig.HudCorner.BottomLeft, "Bottom left", 105));
                DrawToggle("HUD: frame time (ms)", GraphicsConfig.FpsHudShowFrameTime);
                DrawToggle("HUD: 1% / 0.1% lows", GraphicsConfig.FpsHudShowLows);
                DrawToggle("HUD: memory and render scale", GraphicsConfig.FpsHudShowMemory);
                DrawToggle("HUD: VRAM estimate", GraphicsConfig.FpsHudShowVram);
                DrawFloatSlider("HUD Text Scale", GraphicsConfig.FpsHudTextScale, 0.7f, 2f, " x");
                DrawFloatSlider("HUD Background Opacity", GraphicsConfig.FpsHudBackgroundAlpha, 0f, 1f, "");
            }
            // This rebinds the hotkey Update watches for to open and close this window.
            DrawKeyRow("Overlay Key (this window)", GraphicsConfig.LiveOverlayToggleKey);

            GUILayout.Space(10);
            GUILayout.Label("Master Switch", m_subHeaderStyle);
            // Off closes this window from Update in the next frame.
            DrawToggle("Graphics Overdrive on (off = the game's own values everywhere; this window closes)",
                GraphicsConfig.MasterEnable);
            DrawToggle("Follow updated defaults", GraphicsConfig.FollowUpdatedDefaults);
            DrawNote("After an update, settings you never changed take the new defaults. "
                + "Settings you changed always stay.");
        }

        // The Test and Tune offer, its questions and notices, latched in Layout.
        private struct TuneView
        {
            /// <summary>
            /// Snapshot of the Test and Tune state, latched in Layout. The draw pass therefore
            /// never asks TuneMenu in the middle of a frame.
            /// </summary>
            public bool Offered;
            public bool CanEnter;
            public bool Asked;
            public bool SmAsks;
            public bool Restart;
            public string SmNote;
            public string Notice;
            public string Reason;
            public string Question;
            public string RestartText;
            public string[] RestartLines;
        }

        /// <summary>
        /// Strings and lines start non-null, so drawing before the first latch finds nothing
        /// missing.
        /// </summary>
        private TuneView m_tune = new TuneView { Reason = "", Question = "", RestartText = "", RestartLines = new string[0] };
        /// <summary>
        /// The user's own click on "Test and Tune", kept between frames. m_tune.Asked is its
        /// latched copy.
        /// </summary>
        private bool m_tuneAsked;

        private void LatchTune()
        {
            // Latched on every Layout, even when the block is not drawn: the drawer is not the
            // only reader of these fields.
            m_tune.Offered = TuneMenu.Offered;
            // CanEnter is asked only while the offer stands, and only then does it fill the
            // reason.
            m_tune.CanEnter = m_tune.Offered && TuneMenu.CanEnter(out m_tune.Reason);
            if (!m_tune.Offered)
            {
                m_tune.Reason = "";
            }
            m_tune.SmNote = SmoothMotionMenu.Note;
            // The retry and turn-off buttons need both a note and a pending question.
            m_tune.SmAsks = m_tune.SmNote != null && SmoothMotionMenu.AsksForChoice;
            m_tune.Notice = TuneMenu.Notice;
            m_tune.Restart = TuneMenu.PendingRestart > 0;
            m_tune.RestartText = m_tune.Restart ? TuneMenu.RestartText() : "";
            // An empty array when no restart is pending, so the draw loop needs no null check.
            m_tune.RestartLines = m_tune.Restart ? TuneMenu.RestartLines().ToArray() : Array.Empty<string>();

            // When the offer goes away, a question asked earlier is forgotten, so it cannot come
            // back later.
            if (!m_tune.Offered)
            {
                m_tuneAsked = false;
            }
            m_tune.Asked = m_tuneAsked && m_tune.Offered;
            m_tune.Question = m_tune.Asked ? TuneMenu.Question() : "";
        }

        private void DrawTuneBlock()
        {
            if (m_tune.SmNote != null)
            {
                DrawNote(m_tune.SmNote);
                if (m_tune.SmAsks)
                {
                    GUILayout.BeginHorizontal();
                    bool retry = GUILayout.Button("Try it again at the next start", m_choiceStyle,
                        GUILayout.Height(ChoiceHeight));
                    bool settle = GUILayout.Button("Turn it off", m_choiceStyle,
                        GUILayout.Height(ChoiceHeight));
                    GUILayout.EndHorizontal();
                    // The two buttons are read first and acted on after the row has closed.
                    if (retry)
                    {
                        SmoothMotionMenu.TryAgainNextStart();
                    }
                    else if (settle)
                    {
                        SmoothMotionMenu.TurnItOff();
                    }
                }
                GUILayout.Space(4);
            }
            if (m_tune.Notice != null)
            {
                DrawNote(m_tune.Notice);
                // The notice stays until its OK is pressed.
                if (GUILayout.Button("OK", m_choiceOnStyle, GUILayout.Height(ChoiceHeight)))
                {
                    TuneMenu.DismissNotice();
                }
                GUILayout.Space(4);
            }
            if (m_tune.Restart)
            {
                DrawNote(m_tune.RestartText);
                foreach (var line in m_tune.RestartLines)
                {
                    DrawNote(line);
                }
                // The restart button shows only while TuneMenu has a pending restart.
                if (GUILayout.Button("Restart now", m_choiceOnStyle, GUILayout.Height(ChoiceHeight)))
                {
                    TuneMenu.RestartNowClicked();
                }
                GUILayout.Space(4);
            }
            if (!m_tune.Offered)
            {
                return;
            }
            if (!m_tune.Asked)
            {
                bool saved = GUI.enabled;
                // The button is disabled while entering is not possible; the reason replaces the
                // description below it.
                GUI.enabled = saved && m_tune.CanEnter;
                bool ask = GUILayout.Button("Test and Tune", m_btnStyle, GUILayout.Height(ChoiceHeight));
                GUI.enabled = saved;
                DrawNote(m_tune.CanEnter
                    ? "An endless fly-by of a test world with every setting live and measured. "
                        + "The game restarts into it, and asks first."
                    : m_tune.Reason);
                if (ask)
                {
                    // The question appears from the next Layout, when m_tune.Asked picks up this
                    // flag.
                    m_tuneAsked = true;
                }
            }
            else
            {
                DrawNote(m_tune.Question);
                GUILayout.BeginHorizontal();
                bool go = GUILayout.Button("Restart into Test and Tune", m_choiceOnStyle,
                    GUILayout.Height(34f));
                bool nope = GUILayout.Button("Cancel", m_choiceStyle, GUILayout.Height(34f));
                GUILayout.EndHorizontal();
                if (go)
                {
                    // The question is dropped before the attempt, so a refusal does not leave it
                    // open. The window closes only when entering actually started.
                    m_tuneAsked = false;
                    if (TuneMenu.ConfirmedEnter())
                    {
                        IsOpen = false;
                    }
                }
                else if (nope)
                {
                    m_tuneAsked = false;
                }
            }
            GUILayout.Space(4);
        }

        // The binding being recorded (see DrawKeyRow).
        private BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> m_keyCapture;

        private void DrawKeyRow(string label, BepInEx.Configuration.ConfigEntry<KeyCode> entry)
        {
            GUILayout.BeginHorizontal();
            // The button shows the current key, or the prompt while this entry is the one being
            // captured.
            GUILayout.Label(label, m_labelStyle, GUILayout.Width(230f));
            bool capturing = m_keyCapture == entry;
            if (GUILayout.Button(capturing ? "press a key… (Esc cancels)" : entry.Value.ToString(),
                    m_btnStyle, GUILayout.Width(220f), GUILayout.Height(24f)))
            {
                // A click toggles capture for this entry. Clicking another row's button moves
                // capture to that entry.
                m_keyCapture = capturing ? null : entry;
            }
            DrawSessionNote(entry);
            GUILayout.EndHorizontal();
            GUILayout.Space(2);
        }

        private void DrawRadioRow<T>(string label, float labelWidth, BepInEx.Configuration.ConfigEntry<T> entry,
            params (T Value, string Text, float Width)[] options)
        {
            // Writes the entry on a pick and passes it on as the note source, so session notes
            // show on config-backed radio rows.
            DrawRadioChoice(label, labelWidth, entry.Value, v => entry.Value = v, entry, options);
        }

        /// <summary>
        /// One pick among the options, drawn through GUILayout.Toggle so its clickable width is
        /// exactly its own, however many options share the row.
        /// </summary>
        private void DrawRadioChoice<T>(string label, float labelWidth, T current, Action<T> pick,
            params (T Value, string Text, float Width)[] options)
        {
            // No note source: rows not tied to an entry draw no session note.
            DrawRadioChoice(label, labelWidth, current, pick, null, options);
        }

        /// <summary>
        /// The same, with the entry whose session note goes at the end of the row.
        /// </summary>
        private void DrawRadioChoice<T>(string label, float labelWidth, T current, Action<T> pick,
            BepInEx.Configuration.ConfigEntryBase note,
            params (T Value, string Text, float Width)[] options)
        {
            GUILayout.BeginHorizontal();
            if (!string.IsNullOrEmpty(label))
                GUILayout.Label(label, m_labelStyle, GUILayout.Width(labelWidth));
            // A pick only replaces the local value while the row draws; the pick callback runs
            // after EndHorizontal.
            T picked = current;
            foreach (var (value, text, width) in options)
            {
                bool on = EqualityComparer<T>.Default.Equals(current, value);
                // Clicking the option that is already on returns false, and the && !on skips it
                // anyway. The current value can therefore only be replaced, never cleared.
                if (GUILayout.Toggle(on, text, GUILayout.Width(width))
                    && !on)
                {
                    picked = value;
                }
            }
            DrawSessionNote(note);
            GUILayout.EndHorizontal();
            // pick is called only when the value really changed, so a row drawn with no click
            // writes nothing.
            if (!EqualityComparer<T>.Default.Equals(picked, current))
            {
                pick(picked);
            }
        }

        private void DrawChoices<T>(string label, float labelWidth,
            BepInEx.Configuration.ConfigEntry<T> entry, params (T Value, string Text, float Width)[] options)
        {
            // The config-backed form: the entry is the value, the setter and the note source.
            DrawChoiceRow(label, labelWidth, entry.Value, v => entry.Value = v, null, entry, options);
        }

        /// <summary>
        /// Buttons rather than Toggles for choices that are not on/off states: a labelled Toggle's
        /// click target is its whole row.
        /// </summary>
        private void DrawChoiceRow<T>(string label, float labelWidth, T current, Action<T> pick,
            Func<T, bool> inert, params (T Value, string Text, float Width)[] options)
        {
            // The unlabelled overload with no note source.
            DrawChoiceRow(label, labelWidth, current, pick, inert, null, options);
        }

        /// <summary>
        /// The same, with the entry whose session note goes at the end of the row.
        /// </summary>
        private void DrawChoiceRow<T>(string label, float labelWidth, T current, Action<T> pick,
            Func<T, bool> inert, BepInEx.Configuration.ConfigEntryBase note, params (T Value, string Text, float Width)[] options)
        {
            GUILayout.BeginHorizontal();
            if (!string.IsNullOrEmpty(label))
                GUILayout.Label(label, m_labelStyle, GUILayout.Width(labelWidth), GUILayout.Height(ChoiceHeight));
            // Same deferred pick as the radio rows: the change is applied once the row has closed.
            T picked = current;
            foreach (var (value, text, width) in options)
            {
                bool on = EqualityComparer<T>.Default.Equals(current, value);
                var st = on ? m_choiceOnStyle : m_choiceStyle;
                // An option that cannot be picked reads as a statement, not a button.
                if (inert != null && inert(value))
                {
                    // An inert option is drawn as a label in the same style, so it looks like a
                    // choice but takes no click.
                    GUILayout.Label(text, st, GUILayout.Height(ChoiceHeight));
                    continue;
                }
                // A click on the current option is ignored, so re-picking never calls pick.
                if (GUILayout.Button(text, st, GUILayout.Height(ChoiceHeight)) && !on)
                {
                    picked = value;
                }
            }
            DrawSessionNote(note);
            GUILayout.EndHorizontal();
            if (!EqualityComparer<T>.Default.Equals(picked, current))
            {
                pick(picked);
            }
        }

        /// <summary>
        /// Formats a number for the field: at most two decimals with a culture-invariant dot,
        /// whatever the locale.
        /// </summary>
        private static string FormatNumber(float value)
        {
            // Examples: 2.5 gives "2.5", 0.333 gives "0.33", 3 gives "3". The dot stays a dot
            // whatever the locale.
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A numeric input beside a slider: rows are draggable yet still settable to an exact
        /// value. The typed text is applied when the field lets go.
        /// </summary>
        private void DrawNumberField(string key, Action<string> commit)
        {
            // The control is named after the key, so GUI.GetNameOfFocusedControl can tell which
            // field has focus.
            string controlName = "num_" + key;
            GUI.SetNextControlName(controlName);
            // The buffer must already exist for this key; every caller fills it before drawing the
            // field.
            string typed = GUILayout.TextField(m_sliderTextBuffers[key], m_numInputStyle, GUILayout.Width(52f), GUILayout.Height(20f));
            // Only a real change is written, so the buffer keeps the typed text between passes.
            if (typed != m_sliderTextBuffers[key])
            {
                m_sliderTextBuffers[key] = typed;
            }

            // Only the focused field is tracked.
            if (GUI.GetNameOfFocusedControl() != controlName)
            {
                return;
            }
            // Focus moved straight from one number field to another. The one left is applied
            // before this one takes over.
            if (m_focusedField != key)
            {
                // Switching between number fields applies the one left first.
                CommitTypedValue(dropFocus: false);
            }
            m_focusedField = key;
            m_focusedCommit = commit;
            // Recorded so that DrawWindowContents can see focus leave, and so that
            // CommitTypedValue releases only its own control.
            m_focusedControl = GUIUtility.keyboardControl;
            // The rectangle is read only in real events; during Layout, GetLastRect does not
            // return the field's final position.
            if (Event.current.type != EventType.Layout && Event.current.type != EventType.Used)
            {
                // Screen space, so a click anywhere can be tested against it.
                var field = GUILayoutUtility.GetLastRect();
                var min = GUIUtility.GUIToScreenPoint(field.position);
                var max = GUIUtility.GUIToScreenPoint(field.position + field.size);
                m_focusedRect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            }
        }

        /// <summary>
        /// Ends the number entry and applies what was typed, releasing the keyboard.
        /// </summary>
        internal void DropNumberFocus()
        {
            // Lets callers outside this class end the entry, applying the value and releasing the
            // keyboard.
            CommitTypedValue(dropFocus: true);
        }

        private void CommitTypedValue(bool dropFocus)
        {
            var field = m_focusedField;
            var commit = m_focusedCommit;
            // Both fields are cleared before commit runs, so a commit that reaches this method
            // again finds nothing to apply.
            m_focusedField = null;
            m_focusedCommit = null;
            // Keyboard focus is released only if it is still on this field; a focus that already
            // moved elsewhere is left alone.
            if (dropFocus && GUIUtility.keyboardControl == m_focusedControl)
            {
                GUIUtility.keyboardControl = 0;
            }
            // Nothing happens unless a field, its action and its buffer all exist.
            if (field != null && commit != null && m_sliderTextBuffers.TryGetValue(field, out string text))
            {
                commit(text);
            }
        }

        private static string NumberText(string text)
        {
            // Trims spaces and turns a comma into a dot, so " 2,5 " parses as 2.5. "1,000" becomes
            // "1.000", which reads as 1.
            return text.Trim().Replace(',', '.');
        }

        private void DrawFloatSlider(string label, ConfigEntry<float> entry, float min, float max, string unit)
        {
            // Bounds from the setting's metadata when present: the range lives in one place.
            if (entry.Description.AcceptableValues is AcceptableValueRange<float> range)
            {
                // The entry's acceptable range replaces the arguments, so the slider and the typed
                // clamp follow the setting's own bounds.
                min = range.MinValue;
                max = range.MaxValue;
            }

            // Filled from the current value when missing, which is how rows refill after
            // SyncSliderBuffers clears them.
            if (!m_sliderTextBuffers.ContainsKey(entry.Definition.Key))
            {
                m_sliderTextBuffers[entry.Definition.Key] = FormatNumber(entry.Value);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(label, m_labelStyle, GUILayout.Width(230));
            
            // A move under 0.001 counts as no move, so float noise from the slider does not
            // rewrite the entry every pass.
            float prev = entry.Value;
            float cur = GUILayout.HorizontalSlider(prev, min, max, GUILayout.Width(SliderWidth));
            if (Mathf.Abs(cur - prev) > 0.001f)
            {
                entry.Value = cur;
                // The field is rewritten from the stored value, in case the entry adjusted what it
                // was given.
                m_sliderTextBuffers[entry.Definition.Key] = FormatNumber(entry.Value);
            }

            GUILayout.Space(6);

            DrawNumberField(entry.Definition.Key, text =>
            {
                if (float.TryParse(NumberText(text), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float typed))
                {
                    // Typed values are clamped to the range: "500" on a 10 to 300 dial stores 300.
                    // Text that does not parse leaves the entry as it was.
                    entry.Value = Mathf.Clamp(typed, min, max);
                }
                // Re-display the applied (clamped, normalised) value, rejected input included.
                m_sliderTextBuffers[entry.Definition.Key] = FormatNumber(entry.Value);
            });

            GUILayout.Label(unit, m_unitStyle, GUILayout.Width(60));
            // The unit label comes before the session note, so the notes line up after the units.
            DrawSessionNote(entry);
            GUILayout.EndHorizontal();
            GUILayout.Space(2);
        }

        private void DrawIntSlider(string label, ConfigEntry<int> entry, int min, int max, string unit)
        {
            // Metadata first: see DrawFloatSlider.
            if (entry.Description.AcceptableValues is AcceptableValueRange<int> range)
            {
                // Same metadata-first rule as the float slider.
                min = range.MinValue;
                max = range.MaxValue;
            }
            // Config-backed ints go through the general int row, with the entry as note source.
            DrawIntRow(label, entry.Definition.Key, () => entry.Value, v => entry.Value = v, min, max, unit, entry);
        }

        private void DrawIntRow(string label, string key, Func<int> get, Action<int> set, int min, int max,
            string unit, BepInEx.Configuration.ConfigEntryBase note = null)
        {
            // Read once per pass. The slider and the field both start from this value.
            int value = get();

            // A missing buffer is refilled from the current value, in invariant digits.
            if (!m_sliderTextBuffers.ContainsKey(key))
            {
                m_sliderTextBuffers[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(label, m_labelStyle, GUILayout.Width(230));

            // The slider's float is rounded to the nearest int; a change is only noticed when the
            // rounded value differs.
            int cur = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(SliderWidth)));
            if (cur != value)
            {
                set(cur);
                // The field shows what get returns after the set, so a setter that adjusts its
                // input shows the stored result.
                m_sliderTextBuffers[key] = get().ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            GUILayout.Space(6);

            DrawNumberField(key, text =>
            {
                // Parsed as double, then clamped and rounded. Math.Round rounds halves to even:
                // "12.6" gives 13 but "2.5" gives 2. "1e9" is clamped to the top of the range.
                if (double.TryParse(NumberText(text), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double typed))
                {
                    set((int)System.Math.Round(System.Math.Max(min, System.Math.Min(max, typed))));
                }
                // Re-display the applied (clamped, rounded) value, rejected input included.
                m_sliderTextBuffers[key] = get().ToString(System.Globalization.CultureInfo.InvariantCulture);
            });

            GUILayout.Label(unit, m_unitStyle, GUILayout.Width(60));
            DrawSessionNote(note);
            GUILayout.EndHorizontal();
            GUILayout.Space(2);
        }

        private void DrawToggle(string label, ConfigEntry<bool> entry)
        {
            // Only during a session does the toggle get a row of its own, so its note can sit
            // beside it.
            if (m_sessionRows)
            {
                // During a run the session note sits beside the toggle.
                GUILayout.BeginHorizontal();
            }
            bool change = GUILayout.Toggle(entry.Value, "  " + label);
            if (m_sessionRows)
            {
                DrawSessionNote(entry);
                GUILayout.EndHorizontal();
            }
            // The entry is written only on a real change, so drawing alone never writes.
            if (change != entry.Value)
            {
                entry.Value = change;
            }
        }

        /// <summary>
        /// The panel's width: the window's, or the drawer's area plus the window's padding.
        /// </summary>
        private float PanelWidth => m_embedded ? m_embeddedWidth + 32 : m_windowRect.width;

        /// <summary>Leaves the open content, the overlay window or the drawer.</summary>
        private void CloseContent()
        {
            // Each host closes its own way: the drawer is asked to close, and the window just
            // clears IsOpen.
            if (m_embedded)
            {
                Tune.TheaterOverlay.Instance?.CloseDrawer();
            }
            else
            {
                IsOpen = false;
            }
        }

        /// <summary>
        /// The content without its window, drawn inside the Tab drawer's area.
        /// </summary>
        internal void DrawEmbedded(Rect area)
        {
            // Styles are built here too, since the drawer can draw before the window ever has.
            InitStyles();
            // Set only for the length of this call. Every helper that checks m_embedded sees
            // drawer mode during it, and the finally block resets it.
            m_embedded = true;
            m_embeddedWidth = area.width;
            try
            {
                GUILayout.BeginArea(area);
                try
                {
                    DrawWindowContents();
                }
                finally
                {
                    // The area is closed even when the content throws, so IMGUI's groups stay
                    // balanced.
                    GUILayout.EndArea();
                }
            }
            catch (ExitGUIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A drawer failure is reported under its own name and closes the drawer, so it is
                // not raised again on every pass.
                Patches.PatchGuard.Report("Theater drawer", ex);
                Tune.TheaterOverlay.Instance?.CloseDrawer();
            }
            finally
            {
                m_embedded = false;
            }
        }

        #region session rows
        //
        // During a Test and Tune run the drawer's rows carry a short note: the value the run began
        // with, what the setting saves or costs, and whether it needs a restart.

        /// <summary>On while the drawer shows a Test and Tune session.</summary>
        private bool m_sessionRows;

        /// <summary>
        /// Set by DrawEmbedded for the length of one call; PanelWidth and the close labels read it.
        /// </summary>
        private bool m_embedded;
        private float m_embeddedWidth;
        private GUIStyle m_sessionNoteStyle;
        /// <summary>
        /// Every session note gets the same fixed width and is clipped to it.
        /// </summary>
        private const float SessionNoteWidth = 200f;

        private void EnsureSessionStyle()
        {
            // Built once, and only after m_unitStyle exists, since it starts from a copy of that
            // style.
            if (m_sessionNoteStyle != null || m_unitStyle == null) return;
            m_sessionNoteStyle = new GUIStyle(m_unitStyle);
            m_sessionNoteStyle.fontSize = 10;
            m_sessionNoteStyle.normal.textColor = new Color(0.52f, 0.86f, 0.62f);
            m_sessionNoteStyle.clipping = TextClipping.Clip;
            m_sessionNoteStyle.alignment = TextAnchor.MiddleLeft;
        }

        private void LatchSession()
        {
            // Notes show only in the drawer while a session is active. The cache is emptied on
            // each Layout, so notes are rebuilt once per frame.
            m_sessionRows = m_embedded && TuneMenu.Active;
            m_noteCache.Clear();
            bool running = m_embedded && TuneMenu.AutoRunning;
            // When an automatic run starts, a half-typed value is dropped rather than applied.
            if (running && !m_readOnly)
            {
                DiscardTypedValue();
            }
            // From here on, m_readOnly locks both pages and disables the force-apply button.
            m_readOnly = running;
        }

        /// <summary>
        /// Drops the number entry in progress without applying it.
        /// </summary>
        private void DiscardTypedValue()
        {
            // The entry is dropped without its commit. The keyboard is released only when it is
            // still on the field.
            if (m_focusedField == null) return;
            if (GUIUtility.keyboardControl == m_focusedControl) GUIUtility.keyboardControl = 0;
            m_focusedField = null;
            m_focusedCommit = null;
        }

        /// <summary>The running state, latched in Layout.</summary>
        private bool m_readOnly;

        /// <summary>
        /// The note of one row, shown during a session.
        /// </summary>
        private void DrawSessionNote(BepInEx.Configuration.ConfigEntryBase entry)
        {
            // Rows outside a session, or with no entry, draw nothing extra.
            if (!m_sessionRows || entry == null) return;
            EnsureSessionStyle();
            GUILayout.Label(SessionNote(entry), m_sessionNoteStyle, GUILayout.Width(SessionNoteWidth));
        }

        /// <summary>
        /// The note for one entry, cached until the next Layout pass.
        /// </summary>
        internal string SessionNote(BepInEx.Configuration.ConfigEntryBase entry)
        {
            // One note per entry per frame, since several passes of a frame draw the same rows.
            if (m_noteCache.TryGetValue(entry, out string cached))
            {
                return cached;
            }
            string note = BuildSessionNote(entry);
            m_noteCache[entry] = note;
            return note;
        }

        /// <summary>
        /// Keyed by the entry itself and cleared by LatchSession.
        /// </summary>
        private readonly Dictionary<BepInEx.Configuration.ConfigEntryBase, string> m_noteCache
            = new Dictionary<BepInEx.Configuration.ConfigEntryBase, string>();

        private static string BuildSessionNote(BepInEx.Configuration.ConfigEntryBase entry)
        {
            try
            {
                // Any failure in reading the host, including no current host, falls to the catch
                // and gives an empty note.
                var host = Tune.TuneHost.Current;
                var words = new List<string>(3);
                string begun = host.EntryValue(entry.Definition.Section, entry.Definition.Key);
                // "was" appears only when the run's starting value really differs from the current
                // one, compared by ValuesDiffer.
                if (begun != null && ValuesDiffer(begun, entry.GetSerializedValue()))
                {
                    words.Add($"was {begun}");
                }
                float? cost = host.CostMs(entry);
                if (cost != null)
                {
                    // Differences under 0.05 ms read as "no gain". A cost of 0.34 reads "saves 0.3
                    // ms", and -0.12 reads "costs 0.1 ms".
                    words.Add(cost.Value >= 0.05f
                        ? $"saves {cost.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms"
                        : cost.Value <= -0.05f
                            ? $"costs {(-cost.Value).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms"
                            : "no gain");
                }
                if (host.IsRestartOnly(entry))
                {
                    words.Add("restart");
                }
                // The parts are joined with a middle dot, for example "was 1.5 · saves 0.3 ms ·
                // restart". With nothing to say, the note is empty.
                return string.Join(" · ", words);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static bool ValuesDiffer(string a, string b)
        {
            // Identical text never differs. Otherwise two numbers are compared with a relative
            // tolerance, and any non-number counts as different.
            if (string.Equals(a, b, StringComparison.Ordinal)) return false;
            // Numbers are compared numerically: "1" against "1.0" is no news.
            return !(float.TryParse(a, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float x)
                && float.TryParse(b, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float y))
                || Mathf.Abs(x - y) > 0.0001f * Mathf.Max(1f, Mathf.Abs(x));
        }
        #endregion
        #region stress test
        //
        // A camera tour of the main menu scene, started from the Engine tab.

        private string[] m_stressLines = Array.Empty<string>();

        private void LatchStressTest()
        {
            // Results are read only while the Expert page shows the Engine tab; elsewhere the last
            // lines are kept.
            if (!m_layoutBasic && m_selectedTab >= 0 && m_selectedTab < m_tabNames.Length
                    && m_tabNames[m_selectedTab].Contains("Engine"))
            {
                m_stressLines = StressTestMenu.ResultLines().ToArray();
            }
        }

        /// <summary>
        /// Menu-only, like the benchmark: the test runs in the main menu scene.
        /// </summary>
        private void DrawStressTestButton()
        {
            GUILayout.Space(6);
            // Unlike the benchmark block, the menu check is made live here, not latched.
            bool atMenu = WorldBenchmarkMenu.AtMainMenu();
            bool saved = GUI.enabled;
            // The button is disabled away from the menu, and the note below says why.
            GUI.enabled = saved && atMenu;
            bool run = GUILayout.Button("Run the menu scene stress test", m_btnStyle,
                GUILayout.Height(26f));
            GUI.enabled = saved;

            DrawNote(atMenu
                ? "Camera tour of the main menu scene · your settings are put back afterwards · Esc aborts"
                : "Available from the main menu: leave your world first.");
            // The results of the last run show under the button, once there are any.
            if (m_stressLines.Length != 0)
            {
                GUILayout.Label("Last stress test", m_subLabelStyle);
                foreach (var line in m_stressLines)
                {
                    DrawNote(line);
                }
            }

            if (run)
            {
                // The request is made first, then the window closes so the tour can run
                // unobstructed.
                StressTestMenu.Request();
                IsOpen = false;
            }
        }
        #endregion

        #region world benchmark
        //
        // A flight through the benchmark world, started from the main menu.

        private void DrawBenchmarkBlock()
        {
            GUILayout.Space(10);
            GUILayout.Label("World Benchmark", m_subHeaderStyle);
            // Away from the menu, only the note is shown. Every setting and button below needs the
            // menu.
            if (!m_bench.AtMenu)
            {
                DrawNote("World benchmark: start it from the main menu (leave your world first).");
                return;
            }

            DrawNote("World benchmark: one continuous flight through the biomes of its own "
                + "benchmark world, with no cut between places");
            DrawNote("It flies one continuous tour round after round until you press Esc; every "
                + "finished round is written to the results file.");
            // These choices write straight into WorldBenchmark's selected fields, which are read
            // when the benchmark starts.
            DrawRadioChoice("Route:", NoticeListHeight, Benchmark.WorldBenchmark.SelectedRoute,
                v => Benchmark.WorldBenchmark.SelectedRoute = v,
                (Benchmark.WorldRoute.Quick, "Quick", 70f),
                (Benchmark.WorldRoute.Full, "Full", 70f));
            DrawNote(WorldBenchmarkMenu.RouteNote());
            DrawRadioChoice("Compare:", NoticeListHeight, Benchmark.WorldBenchmark.SelectedCompare,
                v => Benchmark.WorldBenchmark.SelectedCompare = v,
                (Benchmark.CompareMode.CurrentOnly, "Current settings", 150f),
                (Benchmark.CompareMode.CurrentAndPresets, "Current + every built-in preset", 260f));
            if (BasicMode.RtOffered)
            {
                // The third compare option gets a row of its own with a blank label, so it lines
                // up under "Compare:".
                DrawRadioChoice(" ", NoticeListHeight, Benchmark.WorldBenchmark.SelectedCompare,
                    v => Benchmark.WorldBenchmark.SelectedCompare = v,
                    (Benchmark.CompareMode.CurrentAndRtLevels, "Current + each ray tracing level", 260f));
            }
            else
            {
                DrawNote("\"Current + each ray tracing level\" is not offered: ray tracing is not "
                    + "available at this start (the Native Door is off, or this GPU has no ray tracing).");
            }
            DrawRadioChoice("Creatures:", NoticeListHeight, Benchmark.WorldBenchmark.SelectedCreatures, v =>
                Benchmark.WorldBenchmark.SelectedCreatures = v,
                (false, "Off", 70), (true, "On", 70));

            bool saved = GUI.enabled;
            // The button is disabled without a latched start permission; the latched reason shows
            // in its place.
            GUI.enabled = saved && m_bench.CanStart;
            bool start = GUILayout.Button("Start the world benchmark", m_btnStyle, GUILayout.Height(ChoiceHeight));
            GUI.enabled = saved;
            if (!m_bench.CanStart)
            {
                DrawNote(m_bench.Reason);
            }
            // StartClicked runs only when the button was pressed. The window closes only if the
            // start went ahead.
            if (start && WorldBenchmarkMenu.StartClicked())
            {
                IsOpen = false;
            }

            if (m_bench.Exists)
            {
                // Deleting takes two steps: the first click arms the question, and the next pass
                // shows Delete and Cancel.
                if (!m_bench.Asked)
                {
                    if (GUILayout.Button("Delete benchmark world", m_btnStyle, GUILayout.Height(26f)))
                    {
                        m_deleteAsked = true;
                    }
                }
                else
                {
                    DrawNote("Delete the benchmark world and its character? Your own worlds and "
                        + "characters are not touched.");
                    GUILayout.BeginHorizontal();
                    bool go = GUILayout.Button("Delete", m_choiceStyle, GUILayout.Height(34f));
                    bool nope = GUILayout.Button("Cancel", m_choiceOnStyle, GUILayout.Height(34f));
                    GUILayout.EndHorizontal();
                    if (go)
                    {
                        // The question is cleared before the delete, so it cannot still be open
                        // once the world is gone.
                        m_deleteAsked = false;
                        WorldBenchmarkMenu.DeleteConfirmed();
                    }
                    else if (nope)
                    {
                        m_deleteAsked = false;
                    }
                }
            }

            // The summary latched at the menu; empty text means no benchmark has finished yet.
            if (m_bench.Summary.Length > 0)
            {
                GUILayout.Label("Last world benchmark", m_subLabelStyle);
                DrawNote(m_bench.Summary);
            }
        }
        #endregion
    }
}
