/*
 * Draws an in-game settings window with Unity's immediate-mode GUI; its controls write straight
 * into BepInEx config entries and call into the graphics, display and preset helpers. Update opens
 * and closes the window on the configured key, keeps the cursor free while it is open, and
 * switches off the scene's EventSystem while the pointer is over it. OnGUI paints the backdrop and
 * hands drawing to GUI.Window, which calls DrawWindow and then DrawWindowContents. On each Layout
 * event DrawWindowContents chooses between the display question, the Basic page and the tabbed
 * Expert page, and keeps that choice for the events that follow so the control counts match.
 * Number fields hold typed text in m_sliderTextBuffers and apply it through CommitTypedValue on
 * Enter, on a click elsewhere or on a focus change, while SyncSliderBuffers, hooked to
 * GraphicsConfig.OnSettingsChanged, empties those buffers so they refill from the current values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using GraphicsOverdrive.Native;
using GraphicsOverdrive.Patches;
using GraphicsOverdrive.Presets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.PostProcessing;

namespace GraphicsOverdrive
{
    /// <summary>
    /// Overlay class for real-time tweaking of all post-processing and graphics
    /// settings, plus VRAM/headroom telemetry and performance HUD.
    /// </summary>
    public class LiveTweakOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the most recently woken overlay, so a second overlay would take it over.
        /// SyncSliderBuffers reads it and does nothing while it is still null, which lets the
        /// settings event fire before any overlay exists.
        /// </summary>
        public static LiveTweakOverlay Instance { get; private set; }
        /// <summary>True while the dial window is on screen.</summary>
        public static bool IsOpen { get; set; } = false;

        /// <summary>
        /// While the pointer is over the window, the game's event system is switched off so the
        /// clicks do not reach the menus behind it.
        /// </summary>
        private void UpdateUiBlock()
        {
            // PointerOverWindow also returns false while the window is closed, so closing the
            // window lifts the block on the next Update even when the pointer has not moved.
            if (!PointerOverWindow(Input.mousePosition, Screen.height))
            {
                ReleaseUiBlock();
                return;
            }
            EventSystem es = EventSystem.current;
            // Only one event system is held at a time: the null check on m_blockedEventSystem
            // keeps the stored reference from being overwritten, so the system switched off here
            // is the one ReleaseUiBlock turns back on. A system that is already disabled is not
            // taken, so a system that other code switched off is never switched on again by this
            // class.
            if (es != null && es.enabled && m_blockedEventSystem == null)
            {
                es.enabled = false;
                m_blockedEventSystem = es;
            }
        }

        /// <summary>Switches the event system that UpdateUiBlock turned off back on.</summary>
        private void ReleaseUiBlock()
        {
            // With nothing held this returns at once, which keeps the per-frame calls from Update
            // and the call from OnDestroy cheap.
            if (m_blockedEventSystem == null)
            {
                return;
            }
            m_blockedEventSystem.enabled = true;
            // Clearing the reference lets UpdateUiBlock take the current event system again the
            // next time the pointer comes back over the window.
            m_blockedEventSystem = null;
        }

        /// <summary>
        /// Shared by the float and integer rows so their columns line up: a 230 px label, the 200
        /// px slider, 6 px of space, the 52 px number field and a 60 px unit label make each row
        /// about 548 px wide, which fits inside the 720 px window with its padding.
        /// </summary>
        private const float SliderWidth = 200f;

        /// <summary>
        /// Index into m_tabNames and into the switch in DrawExpertWindow, 0 to 8. It is changed
        /// only by the tab buttons and is kept while the window is closed and opened again.
        /// </summary>
        private int m_selectedTab = 0;
        /// <summary>Tabs laid out in rows of five, drawn as rows of plain buttons.</summary>
        private const int TabsPerRow = 5;

        /// <summary>
        /// Only the position matters after the first draw: FitWindowRect replaces the width and
        /// height on every OnGUI call, and the x and y of 30 are then clamped to keep the window on
        /// screen. GUI.Window writes a dragged position back here.
        /// </summary>
        private Rect m_windowRect = new Rect(30f, 30f, 710f, 770f);
        /// <summary>
        /// One scroll position is shared by the Basic scroll view and every Expert tab.
        /// DrawWindowContents resets it to zero only when the menu mode changes.
        /// </summary>
        private Vector2 m_scrollPos = Vector2.zero;
        /// <summary>
        /// The styles start null and are built once by InitStyles inside OnGUI. Several of them
        /// copy GUI.skin, which Unity only lets code read during a GUI event.
        /// </summary>
        private GUIStyle m_winStyle;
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

        // Textures for inner custom button/meter fills and borders
        private Texture2D m_btnNormalTex;
        /// <summary>
        /// Built on first use by InitStyles and reused for every draw. The null checks build a
        /// texture again if Unity has destroyed it.
        /// </summary>
        private Texture2D m_btnHoverTex;
        private Texture2D m_btnActiveTex;
        /// <summary>
        /// The meter textures are 1x1 pixel; GUI.DrawTexture stretches each one over its whole
        /// rectangle, and point filtering keeps the colour flat.
        /// </summary>
        private Texture2D m_meterBgTex;
        private Texture2D m_meterActiveTex;
        private Texture2D m_meterProjTex;
        private Texture2D m_meterWarnTex;
        private Texture2D m_meterCritTex;
        private Texture2D m_meterBorderTex;
        /// <summary>
        /// Created in the same block as m_textFieldStyle, so they are made once, together with that
        /// style.
        /// </summary>
        private Texture2D m_tbNormalTex;
        private Texture2D m_tbFocusedTex;

        /// <summary>
        /// The order must match the cases of the switch in DrawExpertWindow: entry n draws case n.
        /// With TabsPerRow at 5, these nine names lay out as a row of five and a row of four.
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

        // Buffers for decimal typing to prevent cursor freeze while typing
        private readonly Dictionary<string, string> m_sliderTextBuffers = new Dictionary<string, string>();

        // Buffer for custom preset name input field
        private string m_customPresetInput = "";
        // Status line under the custom preset list (save/load feedback)
        private string m_presetStatusMsg = "";
        /// <summary>
        /// Picks green or red for the status line on the Presets tab. The Basic page ignores this
        /// flag and always shows its message in red.
        /// </summary>
        private bool m_presetStatusOk = true;

        // For the custom keybind assignment capture
        private ConfigEntry<KeyCode> m_keyCapture;

        /// <summary>
        /// The display question is on screen instead of the whole window. Refreshed during layout,
        /// where the number of visible controls must match between the layout pass and the rest.
        /// </summary>
        private bool m_layoutQuestion;
        /// <summary>Last mode the window drew: a mode change resets the scroll position.</summary>
        private bool m_drewBasic = true;
        /// <summary>
        /// The value of BasicMode.IsBasic captured during the last Layout pass. The Repaint and
        /// input events after it use this copy, so a mode change made by a click cannot change
        /// which controls are drawn between layout and repaint.
        /// </summary>
        private bool m_layoutBasic = true;

        // Deferred application of typed values inside a focused number field (committed on focus loss)
        private string m_focusedField;
        /// <summary>
        /// The apply action built by DrawFloatSlider or DrawIntRow for the focused field; it holds
        /// that row's entry and range. CommitTypedValue calls it at most once and clears it.
        /// </summary>
        private Action<string> m_focusedCommit;
        /// <summary>
        /// The keyboard control id the focused number field had. DrawWindowContents compares it
        /// with GUIUtility.keyboardControl to see when the focus has moved, and CommitTypedValue
        /// checks it before clearing the focus, so another control's focus is not taken away.
        /// </summary>
        private int m_focusedControl;
        /// <summary>The screen position of the number field being edited.</summary>
        private Rect m_focusedRect;
        /// <summary>
        /// The event system UpdateUiBlock switched off, or null. ReleaseUiBlock is the only place
        /// that switches it back on.
        /// </summary>
        private EventSystem m_blockedEventSystem;
        /// <summary>The custom preset names the lists were last drawn from.</summary>
        private List<string> m_presetNames;

        /// <summary>
        /// Used for every choice row, the Basic preset grid and the bottom buttons, so those
        /// controls share one height.
        /// </summary>
        private const float ChoiceHeight = 30f;

        /// <summary>
        /// Shown under the scaler row on both the Basic and the Expert page while the FSR 1 pick is
        /// the chosen scaler.
        /// </summary>
        private const string Fsr1ModesNote =
            "FSR 1 works on every graphics card. AMD's modes as render scale: "
            + "77% Ultra Quality, 67% Quality, 59% Balanced, 50% Performance.";

        /// <summary>The FPS field's value waiting to be applied, -1 when none is.</summary>
        private int m_fpsDraft = -1;

        /// <summary>
        /// Name is the key passed to GraphicPresets.ApplyPreset and compared, ignoring case, with
        /// GraphicsConfig.CurrentPreset. Label and Hint make up the Expert preset buttons, and
        /// Caption and Hint are used on the Basic page. A preset added here appears on both pages.
        /// </summary>
        private static readonly (string Name, string Label, string Caption, string Hint)[] BuiltInPresets =
        {
            ("vanilla",  "🛡️ Vanilla",        "Vanilla",
                "The game's own values: 150m shadows, 45m grass, TAA, StableFit shadows."),
            ("balanced", "⚔️ Balanced Fidelity (recommended starting point)",        "Balanced",
                "220m shadows, 60m grass, full-res AO, 2.5x LOD, 1-frame queue, SSR off."),
            ("high",     "👑 High Fidelity",  "High",
                "320m shadows (4096px), 80m grass, half-res SSR, High AO, 3.5x LOD."),
            ("ultra",    "🔥 Overdrive Ultra", "Ultra",
                "480m shadows, 4096px maps, 105m grass, 256-step SSR, VeryHigh AO, 5.0x LOD, unlimited torch shadows."),
            ("ssrt",     "🌟 SSRT (maximum quality)",        "SSRT",
                "700m shadows, 512-step full-res SSR, 130m grass, 7.5x LOD. Very heavy on the GPU.")
        };

        /// <summary>The frame on which the toggle key was last pressed.</summary>
        public static int ToggleFrame { get; private set; } = -1;

        /// <summary>
        /// Sets up the single overlay when its object wakes.
        /// </summary>
        private void Awake()
        {
            // A later overlay replaces this reference, and the static helpers then talk to that
            // one.
            Instance = this;
            // Both fields start from the current mode, so the first Layout pass sees no mode
            // change and does not reset the scroll position or the preset list.
            m_layoutBasic = m_drewBasic = BasicMode.IsBasic;
            // A static handler, removed again in OnDestroy, so a destroyed overlay is no longer
            // called.
            GraphicsConfig.OnSettingsChanged += SyncSliderBuffers;
            // The overlay outlives scene loads, and so do its open state, its buffers and the
            // event subscription.
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Runs on every settings change, so the number fields following a slider stay in step.
        /// </summary>
        public static void SyncSliderBuffers()
        {
            // Emptying the buffers makes each DrawFloatSlider or DrawIntRow refill its field from
            // the setting on its next draw, through the ContainsKey check. For example, a preset
            // that sets the shadow distance to 220 empties the buffer, and the next draw writes
            // "220".
            LiveTweakOverlay overlay = Instance;
            if (overlay == null)
            {
                return;
            }
            // A field holding a value being typed keeps its buffer: replacing it mid-type would
            // throw the player's own digits away.
            string focused = overlay.m_focusedField;
            // Stays null when the focused field has no buffer yet; in that case nothing is put
            // back after the clear.
            string heldDigits = null;
            if (focused != null)
            {
                // The focused field's digits are read before the clear so they can be restored
                // right after it.
                overlay.m_sliderTextBuffers.TryGetValue(focused, out heldDigits);
            }
            // All other fields, including the FPS limit field, drop their text here and take the
            // current values again when next drawn.
            overlay.m_sliderTextBuffers.Clear();
            if (focused != null && heldDigits != null)
            {
                // Only the field being typed in keeps its text. For example, "14" typed on the way
                // to "140" survives a setting changed somewhere else.
                overlay.m_sliderTextBuffers[focused] = heldDigits;
            }
        }

        /// <summary>
        /// Undoes what Awake and UpdateUiBlock set up, so a destroyed overlay leaves no handler
        /// behind and no event system switched off.
        /// </summary>
        private void OnDestroy()
        {
            // Without this the static event would keep calling the handler after the overlay is
            // gone.
            GraphicsConfig.OnSettingsChanged -= SyncSliderBuffers;
            // Turns the game's event system back on if the pointer was over the window when the
            // overlay was destroyed; otherwise the menus would stay unresponsive.
            ReleaseUiBlock();
        }

        /// <summary>
        /// A game closed while the display question is open reverts the display change.
        /// </summary>
        private void OnApplicationQuit()
        {
            // Called on every quit. The text is the reason DisplayBasics is given for the revert.
            DisplayBasics.Revert("the game was closed before you answered");
        }

        private void Update()
        {
            // Runs first and before the master switch check, so the display question keeps
            // counting down even while the rest of the overlay is off.
            DisplayBasics.Tick();
            // Esc answers the display question with a revert.
            if (DisplayBasics.Confirming && Input.GetKeyDown(KeyCode.Escape))
            {
                DisplayBasics.Revert("Esc");
            }
            // With the master switch off the window is closed and any UI block is lifted. The
            // return also skips the toggle key, so the window cannot be opened until MasterEnable
            // is true again.
            if (!GraphicsConfig.MasterEnable.Value)
            {
                if (IsOpen) IsOpen = false;
                ReleaseUiBlock();
                return;
            }

            // While a key binding is being captured the toggle key is not read here, so pressing
            // it is taken by OnGUI as the new binding instead of closing the window.
            if (m_keyCapture == null && Input.GetKeyDown(GraphicsConfig.LiveOverlayToggleKey.Value))
            {
                ToggleWindow();
            }

            // An open window keeps the cursor free and visible.
            if (IsOpen && Cursor.lockState != CursorLockMode.None)
            {
                Cursor.lockState = CursorLockMode.None;
            }
            // Visibility is restored the same way, because a free but hidden cursor could not be
            // used to reach the window.
            if (IsOpen && !Cursor.visible)
            {
                Cursor.visible = true;
            }

            // Runs after the toggle, so a window closed by the key in this frame lifts its block
            // in the same frame.
            UpdateUiBlock();
        }

        /// <summary>Opens or closes the dial window, keeping its state and never during the display question.</summary>
        private void ToggleWindow()
        {
            // Recorded before the Confirming check, so key presses during the display question
            // still update ToggleFrame, even though the window does not change.
            ToggleFrame = Time.frameCount;
            // During the display question the window cannot be opened or closed, because the
            // window is what shows the question.
            if (DisplayBasics.Confirming)
            {
                return;
            }
            // On closing, the focused number field applies its typed text, so a value typed
            // without Enter is not lost. The focus itself is left alone.
            if (IsOpen)
            {
                // A field still holding focus applies what was typed on the way out.
                CommitTypedValue(dropFocus: false);
            }
            else
            {
                // On opening, display choices that were never applied are cleared, an old FPS
                // draft is dropped, and the custom preset list is read from disk again on the next
                // draw.
                DisplayBasics.ClearPending();
                m_fpsDraft = -1;
                m_presetNames = null;
            }
            // The flip happens only after the commit above, so the commit still sees the old
            // state.
            IsOpen = !IsOpen;
        }

        /// <summary>True while the pointer is on the window, where the mouse belongs to the overlay.</summary>
        private bool PointerOverWindow(Vector2 mouse, float screenHeight)
        {
            // Input.mousePosition counts y from the bottom of the screen and GUI rects count from
            // the top, so y is flipped. For example, on a 1080 px screen a mouse at y 1000 becomes
            // GUI y 80, which lies inside a window spanning y 30 to 800.
            return IsOpen && m_windowRect.Contains(new Vector2(mouse.x, screenHeight - mouse.y));
        }

        /// <summary>
        /// Builds a texture of one colour, used for the meter fills.
        /// </summary>
        private Texture2D MakeSolidTexture(int w, int h, Color col)
        {
            // RGBA32 without mipmaps, so the colour is never blended with a smaller copy.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // HideAndDontSave keeps the texture out of the scene hierarchy and from being unloaded
            // with a scene, so it lasts as long as the overlay does.
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Point filtering with clamping keeps a stretched 1x1 texture flat right up to the
            // edges.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[w * h];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = col;
            }
            tex.SetPixels(pixels);
            // Apply uploads the pixel array to the GPU; without it SetPixels would change only the
            // CPU copy.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds a texture with a one-pixel frame around a filled centre, for buttons and text
        /// fields.
        /// </summary>
        private Texture2D MakeBorderedTexture(int w, int h, Color fill, Color border)
        {
            // Set up the same way as MakeSolidTexture: RGBA32, no mipmaps, hidden, point filtered
            // and clamped.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Any pixel in the first or last row or column belongs to the frame. For an
                    // 8x8 texture that is 8 * 4 - 4 = 28 frame pixels and 36 fill pixels.
                    if (x == 0 || x == w - 1 || y == 0 || y == h - 1)
                    {
                        // Pixels are stored row after row, so the pixel at (x, y) sits at y * w +
                        // x.
                        pixels[y * w + x] = border;
                    }
                    else
                    {
                        pixels[y * w + x] = fill;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Called on every OnGUI. Each block runs only while its field is null, so the textures and
        /// styles are built once and then reused.
        /// </summary>
        private void InitStyles()
        {
            // Three button states share one gold frame colour at rising alpha, 0.4, 0.9 and 1, so
            // hover and press make the frame brighter.
            if (m_btnNormalTex == null) m_btnNormalTex = MakeBorderedTexture(8, 8, new Color(0.05f, 0.06f, 0.09f, 0.92f), new Color(0.85f, 0.68f, 0.28f, 0.4f));
            if (m_btnHoverTex == null) m_btnHoverTex = MakeBorderedTexture(8, 8, new Color(0.10f, 0.12f, 0.18f, 0.98f), new Color(0.96f, 0.82f, 0.35f, 0.9f));
            if (m_btnActiveTex == null) m_btnActiveTex = MakeBorderedTexture(8, 8, new Color(0.16f, 0.14f, 0.08f, 0.98f), new Color(0.96f, 0.82f, 0.35f, 1f));
            if (m_meterBgTex == null) m_meterBgTex = MakeSolidTexture(1, 1, new Color(0.06f, 0.07f, 0.10f, 0.95f));
            if (m_meterActiveTex == null) m_meterActiveTex = MakeSolidTexture(1, 1, new Color(0.25f, 0.75f, 0.95f, 0.95f));
            if (m_meterProjTex == null) m_meterProjTex = MakeSolidTexture(1, 1, new Color(0.96f, 0.82f, 0.35f, 0.95f));
            if (m_meterWarnTex == null) m_meterWarnTex = MakeSolidTexture(1, 1, new Color(0.98f, 0.56f, 0.22f, 0.95f));
            if (m_meterCritTex == null) m_meterCritTex = MakeSolidTexture(1, 1, new Color(0.95f, 0.30f, 0.30f, 0.95f));
            if (m_meterBorderTex == null) m_meterBorderTex = MakeSolidTexture(1, 1, new Color(0.85f, 0.68f, 0.28f, 0.6f));

            // The window style carries only the text and padding; the backdrop, frame and
            // separator are painted by OnGUI before GUI.Window draws.
            if (m_winStyle == null)
            {
                m_winStyle = new GUIStyle();
                // The dark backdrop, gold outline border and title line are painted by OnGUI before
                // GUI.Window draws DrawWindow. The GUIStyle's backgrounds stay empty so the painted
                // backdrop is the only one visible.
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
                // The top padding of 32 px keeps the contents below the 26 px title area and the
                // separator line painted at y + 26.
                m_winStyle.padding = new RectOffset(16, 16, 32, 16);
                m_winStyle.border = new RectOffset(0, 0, 0, 0);
            }

            if (m_btnStyle == null)
            {
                m_btnStyle = new GUIStyle();
                m_btnStyle.normal.background = m_btnNormalTex;
                m_btnStyle.hover.background = m_btnHoverTex;
                m_btnStyle.active.background = m_btnActiveTex;
                // A border of 2 makes Unity keep two pixels on each edge unstretched, the
                // one-pixel frame plus one pixel of fill, when the 8x8 texture is scaled to the
                // button size.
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
                m_tabBtnStyle.fixedHeight = 28f;
                m_tabBtnStyle.normal.textColor = new Color(0.78f, 0.66f, 0.40f);
                m_tabBtnStyle.hover.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_tabBtnStyle.alignment = TextAnchor.MiddleCenter;
            }

            if (m_tabBtnActiveStyle == null)
            {
                // Copied from the tab style, then given the pressed texture as its normal
                // background, so the selected tab looks held down.
                m_tabBtnActiveStyle = new GUIStyle(m_tabBtnStyle);
                m_tabBtnActiveStyle.normal.background = m_btnActiveTex;
                m_tabBtnActiveStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_tabBtnActiveStyle.alignment = TextAnchor.MiddleCenter;
            }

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

            // The two textures are created inside this block so they are made once, together with
            // the style.
            if (m_textFieldStyle == null)
            {
                Texture2D normalTex = m_tbNormalTex = MakeBorderedTexture(6, 6, new Color(0.04f, 0.04f, 0.06f, 0.95f), new Color(0.85f, 0.68f, 0.28f, 0.5f));
                Texture2D focusedTex = m_tbFocusedTex = MakeBorderedTexture(6, 6, new Color(0.08f, 0.08f, 0.12f, 0.98f), new Color(0.96f, 0.82f, 0.35f, 0.9f));

                // Copying GUI.skin.textField keeps Unity's text field behaviour, such as the
                // cursor and selection, and then replaces how it looks.
                m_textFieldStyle = new GUIStyle(GUI.skin.textField);
                m_textFieldStyle.normal.background = normalTex;
                m_textFieldStyle.hover.background = normalTex;
                m_textFieldStyle.active.background = focusedTex;
                m_textFieldStyle.focused.background = focusedTex;
                m_textFieldStyle.onNormal.background = normalTex;
                m_textFieldStyle.onHover.background = normalTex;
                m_textFieldStyle.onActive.background = focusedTex;
                m_textFieldStyle.onFocused.background = focusedTex;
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
                // The number fields take the text field look, centred, in a smaller bold font.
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

            // The row pickers: the fonts as the buttons around them, the selected one tinted.
            if (m_choiceStyle == null)
            {
                // Derived from the button style so choice rows match the buttons around them; the
                // margin adds a small gap between neighbours.
                m_choiceStyle = new GUIStyle(m_btnStyle);
                m_choiceStyle.fontSize = 12;
                m_choiceStyle.margin = new RectOffset(2, 2, 2, 2);
            }
            if (m_choiceOnStyle == null)
            {
                // Hover also uses the pressed texture, so the selected choice does not change its
                // look when the pointer moves over it.
                m_choiceOnStyle = new GUIStyle(m_choiceStyle);
                m_choiceOnStyle.normal.background = m_btnActiveTex;
                m_choiceOnStyle.hover.background = m_btnActiveTex;
                m_choiceOnStyle.normal.textColor = new Color(0.96f, 0.82f, 0.35f);
                m_choiceOnStyle.hover.textColor = new Color(0.96f, 0.82f, 0.35f);
            }
            if (m_noteStyle == null)
            {
                // The note style wraps, because notes hold long explanations that would otherwise
                // run past the window edge.
                m_noteStyle = new GUIStyle(m_subLabelStyle);
                m_noteStyle.wordWrap = true;
            }
        }

        /// <summary>
        /// Draws the window each GUI event and handles key-binding capture, which must see the raw
        /// key events.
        /// </summary>
        private void OnGUI()
        {
            // A closed or disabled window cancels any key capture, so opening it later does not
            // start out waiting for a key.
            if (!IsOpen || !GraphicsConfig.MasterEnable.Value)
            {
                m_keyCapture = null;
                return;
            }

            // Keybind listener check
            Event e = Event.current;
            // Capture acts only on KeyDown. Unity also sends KeyDown events that carry only a
            // character and keyCode None, and the check below skips those. Esc cancels the
            // capture; any other key, the toggle key included, becomes the new binding.
            if (m_keyCapture != null && e.type == EventType.KeyDown)
            {
                if (e.keyCode != KeyCode.None)
                {
                    if (e.keyCode == KeyCode.Escape)
                    {
                        m_keyCapture = null;
                    }
                    else
                    {
                        m_keyCapture.Value = e.keyCode;
                        m_keyCapture = null;
                    }
                    // Consuming the event keeps the key from reaching a text field or button drawn
                    // later in this event.
                    e.Use();
                }
            }

            // The styles must exist before anything is drawn, and they can only be built inside a
            // GUI event.
            InitStyles();

            // Runs on every event, so a resolution change shrinks or moves the window before it is
            // painted.
            FitWindowRect(Screen.width, Screen.height);

            // Saved so the tint used for the backdrop and frame can be undone before GUI.Window
            // draws text.
            Color previousColor = GUI.color;

            // Dark graphite backdrop
            GUI.color = new Color(0.015f, 0.015f, 0.025f, 0.98f);
            // Texture2D.whiteTexture tinted by GUI.color gives a solid fill without a texture of
            // its own.
            GUI.DrawTexture(m_windowRect, Texture2D.whiteTexture);

            // Gold outline border
            GUI.color = new Color(0.85f, 0.68f, 0.28f, 0.75f);
            // Four one-pixel strips: top, bottom, left and right. The side strips start one pixel
            // lower and are two pixels shorter, so they do not draw over the corners the top and
            // bottom strips already cover.
            GUI.DrawTexture(new Rect(m_windowRect.x, m_windowRect.y, m_windowRect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(m_windowRect.x, m_windowRect.y + m_windowRect.height - 1f, m_windowRect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(m_windowRect.x, m_windowRect.y + 1f, 1f, m_windowRect.height - 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(m_windowRect.x + m_windowRect.width - 1f, m_windowRect.y + 1f, 1f, m_windowRect.height - 2f), Texture2D.whiteTexture);

            // Inner title separator line
            GUI.color = new Color(0.85f, 0.68f, 0.28f, 0.4f);
            // The separator sits at y + 26, the height of the drag area at the end of
            // DrawWindowContents, so it marks the bottom of the draggable title.
            GUI.DrawTexture(new Rect(m_windowRect.x + 8f, m_windowRect.y + 26f, m_windowRect.width - 16f, 1f), Texture2D.whiteTexture);

            // Restore the GUI color so GUI.Window title and content text rendering is unaffected
            GUI.color = previousColor;

            // The fixed id lets Unity recognise this window from one frame to the next. The
            // returned rect carries any drag, so the window keeps its new position.
            m_windowRect = GUI.Window(88992, m_windowRect, DrawWindow, "⚡ GRAPHICS OVERDRIVE — Live Dial Suite", m_winStyle);
        }

        /// <summary>Sizes the window for the screen and keeps it on the screen.</summary>
        private void FitWindowRect(float screenWidth, float screenHeight)
        {
            // For example, on a 1280x720 screen the width is min(720, 1260) = 720 and the height
            // min(780, 700) = 700. x is clamped to 10..550 and y to 10..max(10, 10), which is 10.
            m_windowRect.width = Mathf.Min(720f, screenWidth - 20f);
            m_windowRect.height = Mathf.Min(780f, screenHeight - 20f);
            // Mathf.Max keeps the upper bound at least 10, so on a screen narrower than the window
            // plus margins the clamp still has a valid range and pins the window to the left edge.
            m_windowRect.x = Mathf.Clamp(m_windowRect.x, 10f, Mathf.Max(10f, screenWidth - m_windowRect.width - 10f));
            m_windowRect.y = Mathf.Clamp(m_windowRect.y, 10f, Mathf.Max(10f, screenHeight - m_windowRect.height - 10f));
        }

        private void DrawWindow(int windowID)
        {
            // Guards the window's drawing, so an exception does not repeat on every GUI event.
            try
            {
                DrawWindowContents();
            }
            catch (ExitGUIException)
            {
                // Unity throws ExitGUIException to end the current GUI event early, and it must
                // reach Unity's own handler.
                throw; // Unity's own GUI control flow
            }
            catch (Exception exception)
            {
                // Any other exception is reported once and closes the window, so the same failure
                // does not fire again on every event. The UI block is lifted by Update on the next
                // frame.
                PatchGuard.Report("Live overlay", exception);
                IsOpen = false;
            }
        }

        /// <summary>
        /// Handles number-field commits, chooses the page to draw and makes the title bar
        /// draggable.
        /// </summary>
        private void DrawWindowContents()
        {
            // Enter commits a focused number field. The event is consumed so the box loses its
            // keyboard focus.
            Event enter = Event.current;
            // Commit checks run only while a number field holds typed text.
            if (m_focusedField != null)
            {
                // Both the key code and the character are tested, because Unity can report Enter
                // in either field depending on the event.
                if (enter.type == EventType.KeyDown &&
                    (enter.keyCode == KeyCode.Return || enter.keyCode == KeyCode.KeypadEnter ||
                     enter.character == '\n' || enter.character == '\r'))
                {
                    CommitTypedValue(dropFocus: true);
                    // Consuming the event keeps the Enter from reaching the text field, which has
                    // just lost its focus.
                    enter.Use();
                }
                // A click outside the field applies the typed value.
                else if (enter.type == EventType.MouseDown &&
                         !m_focusedRect.Contains(GUIUtility.GUIToScreenPoint(enter.mousePosition)))
                {
                    // m_focusedRect is stored in screen coordinates, so the mouse position is
                    // converted the same way before the test. A click inside the field leaves the
                    // typing as it is.
                    CommitTypedValue(dropFocus: true);
                }
                // The keyboard focus moved to another control.
                else if (GUIUtility.keyboardControl != m_focusedControl)
                {
                    // The focus moved to another control by Tab or a click. The typed value is
                    // applied, but the focus is not cleared, so the control that took it keeps it.
                    CommitTypedValue(dropFocus: false);
                }
            }

            GUILayout.Space(4);
            // Read during layout only, so the layout pass and the rest draw the same controls.
            if (enter.type == EventType.Layout)
            {
                // Each GUI cycle starts with a Layout event. Values read here hold for the Repaint
                // and input events that follow, so GUILayout sees the same controls in each pass;
                // a mismatch between the passes makes Unity report layout errors.
                m_layoutQuestion = DisplayBasics.Confirming;
                m_layoutBasic = BasicMode.IsBasic;
                // A mode change starts the new page at the top, reads the preset list again and
                // clears the old status message.
                if (m_layoutBasic != m_drewBasic)
                {
                    m_drewBasic = m_layoutBasic;
                    m_scrollPos = Vector2.zero;
                    m_presetNames = null;
                    m_presetStatusMsg = "";
                }
            }
            // While a display change waits for an answer, the question takes over the whole window
            // and no settings are drawn.
            if (m_layoutQuestion)
            {
                DrawDisplayQuestion();
            }
            else
            {
                DrawModeSwitch();
                GUILayout.Space(6);
                if (m_layoutBasic)
                {
                    DrawBasicWindow();
                }
                else
                {
                    DrawExpertWindow();
                }
            }

            // The title bar drags the window
            GUI.DragWindow(new Rect(0, 0, m_windowRect.width, 26));
        }

        /// <summary>The tabs, the dial pages and the apply/close row: the window's body in Expert mode.</summary>
        private void DrawExpertWindow()
        {
            // Header & Telemetry
            DrawVramTelemetryBar();

            // Telemetry is drawn above the tabs, so it stays in view on every Expert tab.
            GUILayout.Space(6);

            DrawCustomTabBar();

            GUILayout.Space(8);

            // GUIStyle.none hides the horizontal scrollbar and the background; only the standard
            // vertical scrollbar is kept.
            m_scrollPos = GUILayout.BeginScrollView(m_scrollPos, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);

            // Values outside 0 to 8 match no case and leave the scroll area empty.
            switch (m_selectedTab)
            {
                case 0: DrawPresetsTab(); break;
                case 1: DrawReflectionsAndAoTab(); break;
                case 2: DrawShadowsTab(); break;
                case 3: DrawRayTracingTab(); break;
                case 4: DrawFoliageTab(); break;
                case 5: DrawWaterAndVfxTab(); break;
                case 6: DrawResolutionAndTexturesTab(); break;
                case 7: DrawPostFxTab(); break;
                case 8: DrawEngineTab(); break;
            }

            GUILayout.EndScrollView();

            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("🔄 Force Apply All Dials", m_btnStyle, GUILayout.Height(ChoiceHeight)))
            {
                // Pushes every current setting into the game again, whether or not it changed.
                GraphicsController.ApplyAll();
            }
            if (GUILayout.Button("❌ Close Overlay (F11)", m_btnStyle, GUILayout.Height(ChoiceHeight)))
            {
                // Closing through this button only clears IsOpen; Update lifts the UI block on its
                // next run.
                IsOpen = false;
            }
            GUILayout.EndHorizontal();
        }

        private void DrawCustomTabBar()
        {
            // Tabs in reading rows of TabsPerRow, each row's buttons the same width
            float tabW = Mathf.Floor((m_windowRect.width - 32f) / TabsPerRow);
            // Each row covers indices row * 5 up to the next multiple of five or the end of the
            // list. For a 720 px window each button is floor(688 / 5) = 137 px wide; nine tabs
            // give indices 0 to 4, then 5 to 8, where last = min(9, 10) = 9.
            for (int row = 0; row * TabsPerRow < m_tabNames.Length; row++)
            {
                GUILayout.BeginHorizontal();
                int last = Mathf.Min(m_tabNames.Length, (row + 1) * TabsPerRow);
                for (int t = row * TabsPerRow; t < last; t++)
                {
                    bool active = m_selectedTab == t;
                    GUIStyle style = active ? m_tabBtnActiveStyle : m_tabBtnStyle;
                    // The selected tab is marked by the arrow prefix as well as by its pressed
                    // style.
                    if (GUILayout.Button((active ? "▶ " : "") + m_tabNames[t], style, GUILayout.Width(tabW)))
                    {
                        // A tab change clears the status message and makes the preset list be read
                        // from disk again the next time it is drawn.
                        m_selectedTab = t;
                        m_presetStatusMsg = "";
                        m_presetNames = null;
                    }
                }
                GUILayout.EndHorizontal();
            }
        }

        private void DrawModeSwitch()
        {
            // This writes GraphicsConfig.MenuMode; the page itself switches when the next Layout
            // pass reads BasicMode.IsBasic.
            DrawChoices("Menu mode:", 110f, GraphicsConfig.MenuMode,
                (GraphicsConfig.MenuModeChoice.Basic, "Basic", 120f),
                (GraphicsConfig.MenuModeChoice.Expert, "Expert", 120f));
            // Uses the value captured at layout, so the note appears or disappears in step with
            // the page.
            if (m_layoutBasic)
            {
                DrawNote("Basic: the main choices on one page. Expert: every dial, in tabs.");
            }
        }

        /// <summary>The Basic page: the main choices in one scroll view, then the close button.</summary>
        private void DrawBasicWindow()
        {
            // Shares m_scrollPos with the Expert page; DrawWindowContents resets it when the mode
            // changes.
            m_scrollPos = GUILayout.BeginScrollView(m_scrollPos, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);
            // The sections appear in this order on the Basic page, top to bottom.
            DrawBasicPresets();
            DrawBasicDisplay();
            DrawBasicScaler();
            DrawBasicFrameGeneration();
            DrawBasicRayTracing();
            DrawBasicHud();
            DrawBasicMasterSwitch();
            GUILayout.EndScrollView();

            GUILayout.Space(8);
            if (GUILayout.Button("❌ Close (F11)", m_btnStyle, GUILayout.Height(ChoiceHeight)))
            {
                IsOpen = false;
            }
        }

        private void DrawNote(string text) =>
            GUILayout.Label(text, m_noteStyle);

        /// <summary>The Basic page's presets: the built-in ones in one row, the saved ones in rows of four.</summary>
        private void DrawBasicPresets()
        {
            // Shows the built-in presets in one row and the saved ones in rows of four, then
            // applies any click after both are drawn.
            GUILayout.Label("Presets", m_headerStyle);
            string current = GraphicsConfig.CurrentPreset.Value;
            // The click is held until both lists are drawn, so every button in this pass is drawn
            // against the same current preset.
            string picked = null;
            bool pickedCustom = false;

            GUILayout.BeginHorizontal();
            foreach (var preset in BuiltInPresets)
            {
                bool selected = string.Equals(current, preset.Name, StringComparison.OrdinalIgnoreCase);
                // Clicking the preset that is already selected does nothing.
                if (GUILayout.Button(preset.Caption, selected ? m_choiceOnStyle : m_choiceStyle, GUILayout.Height(34f))
                    && !selected)
                {
                    picked = preset.Name;
                }
            }
            GUILayout.EndHorizontal();

            // The list is read from disk only when it is null: on opening the window, on a tab or
            // mode change, and after a save or delete.
            if (m_presetNames == null)
            {
                m_presetNames = GraphicPresets.GetCustomPresetNames();
            }
            // Rows of four. For example, six saved presets make rows starting at 0 and 4; the
            // second row holds two buttons and two empty cells.
            for (int row = 0; row < m_presetNames.Count; row += 4)
            {
                GUILayout.BeginHorizontal();
                for (int i = row; i < row + 4; i++)
                {
                    if (i >= m_presetNames.Count)
                    {
                        // Empty cells keep the last row's buttons as wide as the others
                        GUILayout.Label("", m_labelStyle, GUILayout.Height(ChoiceHeight), GUILayout.ExpandWidth(true));
                        continue;
                    }
                    bool selected = string.Equals(current, m_presetNames[i], StringComparison.OrdinalIgnoreCase);
                    if (GUILayout.Button(m_presetNames[i], selected ? m_choiceOnStyle : m_choiceStyle,
                            GUILayout.Height(ChoiceHeight)) && !selected)
                    {
                        picked = m_presetNames[i];
                        pickedCustom = true;
                    }
                }
                GUILayout.EndHorizontal();
            }

            // A built-in pick goes through ApplyPreset with true as its second argument; a saved
            // pick goes through LoadCustomPreset, and a false result leaves an error line below.
            if (picked != null)
            {
                // A click clears the old message first, so a success leaves no stale error.
                m_presetStatusMsg = "";
                if (!pickedCustom)
                {
                    GraphicPresets.ApplyPreset(picked, true);
                }
                else if (!GraphicPresets.LoadCustomPreset(picked))
                {
                    m_presetStatusMsg = "Could not load '" + picked + "' (see the BepInEx log).";
                }
            }

            // Used when the current preset is neither a built-in nor "Custom".
            string hint = "Your saved preset.";
            foreach (var preset in BuiltInPresets)
            {
                // The loop does not stop at the first match; if two names matched, the later hint
                // would be shown.
                if (string.Equals(current, preset.Name, StringComparison.OrdinalIgnoreCase))
                {
                    hint = preset.Hint;
                }
            }
            // "Custom" is tested after the built-ins, so its explanation takes precedence.
            if (string.Equals(current, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                hint = "Custom: you changed a setting since the last preset. Pick a preset to go back to its values.";
            }
            DrawNote(hint);
            if (!string.IsNullOrEmpty(m_presetStatusMsg))
            {
                // The Basic page shows only load failures here, so the message is always red.
                DrawNote("<color=#EF4444>" + m_presetStatusMsg + "</color>");
            }
        }

        private void DrawBasicDisplay()
        {
            GUILayout.Label("Display", m_headerStyle);
            // True draws the display section with large buttons, the Basic look.
            DrawDisplayGroup(true);
        }

        private void DrawBasicScaler()
        {
            GUILayout.Label("Scaler", m_headerStyle);
            // Offers only the scalers ScalerPicks finds usable; Fsr1Scaler.Choose receives a click
            // on a different one.
            DrawChoiceRow("Scaler:", 110f, Fsr1Scaler.Picked, Fsr1Scaler.Choose, null, ScalerPicks());
            // While no native backend is selected and usable, the page shows only notes and
            // returns without the mode row.
            if (VanillaScalerActive())
            {
                if (Fsr1Scaler.Picked == Fsr1Scaler.Pick.Fsr1)
                {
                    DrawNote(Fsr1StatusText());
                    DrawNote(Fsr1ModesNote);
                }
                // With no Scaler entry the native options do not exist, so there is nothing more
                // to describe.
                if (GraphicsConfig.Scaler == null)
                {
                    return;
                }
                // The native bridge failed to load; its reason is shown and the status line is
                // skipped.
                if (!NativeBridge.Loaded)
                {
                    DrawNote(NativeOptions.UpscalerNames + ": " + NativeBridge.Unavailable);
                    return;
                }
                // With the scaler set to Off there is no running status worth showing.
                if (GraphicsConfig.Scaler.Value != GraphicsConfig.UpscalerChoice.Off)
                {
                    DrawNote(ScalerStatusText());
                }
                return;
            }
            // A usable native backend is active: only the modes UpscalerModeOptions can render at
            // the current output size are offered.
            DrawChoices("Mode:", 110f, GraphicsConfig.UpscalerQuality, UpscalerModeOptions(NativeUpscaler.SelectedBackend));
            // Only backend 1 uses the render scale, which replaces its mode below 100%, as
            // FsrScaleNote explains.
            if (Fsr3ScalerActive())
            {
                DrawRenderScale();
                DrawNote(FsrScaleNote());
            }
            DrawNote(ScalerStatusText());
        }

        private void DrawBasicFrameGeneration()
        {
            // A null entry means frame generation is not on offer, so the whole section is left
            // out.
            if (GraphicsConfig.NativeFrameGeneration == null)
            {
                return;
            }
            GUILayout.Label("Frame generation", m_headerStyle);
            DrawChoices("Frame gen:", 110f, GraphicsConfig.NativeFrameGeneration, FrameGenOptions());
            // The limit matters only while frame generation is on.
            if (GraphicsConfig.FrameGenLimit != null
                && GraphicsConfig.NativeFrameGeneration.Value != GraphicsConfig.FrameGenChoice.Off)
            {
                // The slider's top is the display rate but never below 60. For example, a 144 Hz
                // display gives 0 to 144 and a 50 Hz display gives 0 to 60.
                DrawIntSlider("Frame Gen Limit (0 = display rate)", GraphicsConfig.FrameGenLimit, 0,
                    Mathf.Max(60, DisplayPacing.DisplayHz), " fps");
            }
            DrawNote(FrameGenStatusText());
        }

        private void DrawBasicRayTracing()
        {
            // The section is hidden when BasicMode says ray tracing is not offered.
            if (!BasicMode.RtOffered)
            {
                return;
            }
            GUILayout.Label("Ray tracing", m_headerStyle);
            BasicMode.RtLevel level = BasicMode.CurrentRtLevel();
            // Every level from BasicMode.Levels becomes an 80 px choice.
            var options = new List<(BasicMode.RtLevel value, string caption, float width)>();
            foreach (BasicMode.RtLevel each in BasicMode.Levels)
            {
                options.Add((each, BasicMode.Label(each), 80f));
            }
            // Custom shows only while it is the current level, and cannot be picked
            if (level == BasicMode.RtLevel.Custom)
            {
                // Custom is listed only while it is the current level, so the row can show it as
                // selected; the inert test below draws it as a label that cannot be clicked.
                options.Add((level, BasicMode.Label(level), 80f));
            }
            DrawChoiceRow("Level:", 110f, level, BasicMode.ApplyRtLevel,
                each => each == BasicMode.RtLevel.Custom, options.ToArray());
            DrawNote(BasicMode.Label(level) + ": " + BasicMode.Describe(level) + ".");
            // The status is shown only when it reads something other than "Off".
            if (RtShadows.StatusLine != "Off")
            {
                DrawNote(RtShadows.StatusLine);
            }
        }

        private void DrawBasicHud()
        {
            GUILayout.Label("Performance HUD", m_headerStyle);
            // Writes GraphicsConfig.EnableFpsHud directly; the same entry has a toggle on the
            // Expert Engine tab and in Frame Pacing.
            DrawChoices("On screen:", 110f, GraphicsConfig.EnableFpsHud,
                (true, "On", 100f), (false, "Off", 100f));
            DrawNote("Its hotkey shows and hides it (set in Expert mode).");
        }

        private void DrawBasicMasterSwitch()
        {
            GUILayout.Label("Graphics Overdrive", m_headerStyle);
            // Choosing Off sets MasterEnable to false, and the next Update closes the window, as
            // the note says.
            DrawChoices("Switched:", 110f, GraphicsConfig.MasterEnable,
                (true, "On", 100f), (false, "Off", 100f));
            DrawNote("Off = the game's own values everywhere; this window closes.");
        }

        /// <summary>
        /// The display section shared by both pages; basic picks big choice buttons over radio
        /// toggles.
        /// </summary>
        private void DrawDisplayGroup(bool basic)
        {
            // An empty reason means nothing blocks the display controls; any other text disables
            // them and is shown below.
            string blocked = DisplayBasics.Host.BlockedReason;
            // Saved so each later GUI.enabled change also respects an outer disable and can be
            // restored at the end.
            bool wasEnabled = GUI.enabled;
            // Current is what the screen shows now; Pending is what the buttons edit until Apply
            // is pressed.
            DisplayBasics.Choice current = DisplayBasics.Current;
            DisplayBasics.Choice pending = DisplayBasics.Pending;
            DrawNote(string.Format("Now: {0} x {1}, {2}, {3} Hz.", current.Width, current.Height,
                current.Window == DisplayBasics.WindowChoice.Fullscreen ? "fullscreen" : "windowed",
                DisplayPacing.DisplayHz));

            // The size buttons and window mode row are greyed out while a reason blocks them.
            GUI.enabled = wasEnabled && blocked.Length == 0;
            // The sizes the display offers for the pending window mode, as rows of buttons
            List<Resolution> sizes = DisplayBasics.Offered(pending.Window);
            // For example, a 720 px window gives floor(650 / 110) = 5 buttons per row (104 px each
            // plus margins). Mathf.Max keeps at least one per row on a very narrow window.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((m_windowRect.width - 70f) / 110f));
            int pickedWidth = 0;
            int pickedHeight = 0;
            for (int row = 0; row < sizes.Count; row += perRow)
            {
                GUILayout.BeginHorizontal();
                for (int i = row; i < Mathf.Min(sizes.Count, row + perRow); i++)
                {
                    // The highlighted size follows the pending choice, not the current screen.
                    bool selected = sizes[i].width == pending.Width && sizes[i].height == pending.Height;
                    GUIStyle style = selected ? m_choiceOnStyle : m_choiceStyle;
                    if (GUILayout.Button(string.Format("{0}x{1}", sizes[i].width, sizes[i].height), style,
                            GUILayout.Height(26f), GUILayout.Width(104f)) && !selected)
                    {
                        pickedWidth = sizes[i].width;
                        pickedHeight = sizes[i].height;
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            if (sizes.Count == 0)
            {
                DrawNote("The display lists no modes.");
            }
            // A width above zero marks a click; the choice is passed to DisplayBasics only after
            // all rows are drawn.
            if (pickedWidth > 0)
            {
                DisplayBasics.SelectResolution(pickedWidth, pickedHeight);
            }

            // Large buttons on the Basic page, radio toggles on the Expert page.
            DrawOneOf(basic, "Window:", 110f, pending.Window, DisplayBasics.SelectWindow,
                (DisplayBasics.WindowChoice.Fullscreen, "Fullscreen", 100f),
                (DisplayBasics.WindowChoice.Windowed, "Windowed", 100f));
            // Explains why the fullscreen list can be shorter than the windowed one.
            if (pending.Window == DisplayBasics.WindowChoice.Fullscreen && DisplayBasics.HiddenInFullscreen > 0)
            {
                DrawNote("Fullscreen skips the sizes of another shape than the display: with frame generation on they crashed the game's graphics driver. As a window every size is offered.");
            }

            // The reason text is kept for the note below; the non-short-circuit & evaluates both
            // operands, and the result is the same as with &&.
            bool canApply = DisplayBasics.CanApply(out string why);
            GUI.enabled = wasEnabled & canApply;
            // Tinted while a change waits for its Apply
            if (GUILayout.Button(DisplayBasics.HasPendingChange ? string.Format("Apply {0}", pending) : "Apply",
                    canApply ? m_choiceOnStyle : m_choiceStyle, GUILayout.Height(32f)))
            {
                // The button's caption names the pending choice while a change waits, and its tint
                // shows when Apply can be used.
                DisplayBasics.Apply();
            }
            // Restored before the notes, so they are never drawn greyed out.
            GUI.enabled = wasEnabled;
            // A blocking reason takes precedence; the CanApply reason is shown only when a change
            // is actually waiting.
            if (blocked.Length > 0)
            {
                DrawNote(blocked);
            }
            else if (!canApply && DisplayBasics.HasPendingChange)
            {
                DrawNote(why);
            }

            GUILayout.Space(4f);
            // VSync and the FPS limit are drawn only once DisplayBasics can read them; until then
            // a note takes their place.
            if (DisplayBasics.TryGetPresent(out int fps, out bool vsync))
            {
                GUI.enabled = wasEnabled && blocked.Length == 0;
                DrawOneOf(basic, "VSync:", 110f, vsync, DisplayBasics.SetVsync,
                    (true, "On", 60f), (false, "Off", 60f));
                DrawFpsLimitRow(fps);
                GUI.enabled = wasEnabled;
            }
            else
            {
                DrawNote("Vsync and the FPS limit show once the game's graphics settings are loaded.");
            }
            // On the Basic page the render scale belongs to this section; on the Expert page
            // DrawScalerControls draws it.
            if (basic && VanillaScalerActive())
            {
                DrawRenderScale();
            }
            // The outcome of the last apply, keep or revert, stays in view.
            if (DisplayBasics.LastResult.Length > 0)
            {
                DrawNote(DisplayBasics.LastResult);
            }
        }

        /// <summary>Large choice buttons on the Basic page, radio toggles in Expert.</summary>
        private void DrawOneOf<T>(bool big, string label, float labelWidth, T current, Action<T> pick,
            params (T value, string caption, float width)[] options)
        {
            // Only the look changes; both paths call pick once with a newly chosen value.
            if (big)
            {
                DrawChoiceRow(label, labelWidth, current, pick, null, options);
                return;
            }
            DrawRadioChoice(label, labelWidth, current, pick, options);
        }

        /// <summary>
        /// The frame-rate limit as a slider and number box. A value is applied once no control is
        /// being dragged, so a slider drag does not apply every value it passes.
        /// </summary>
        private void DrawFpsLimitRow(int fps)
        {
            // The FPS limit is not a config entry, so its buffer uses this fixed key.
            string key = "Display.FpsLimit";
            // -1 marks no draft; a pending draft is shown in place of the game's value, so the
            // slider does not jump back while it waits.
            int shown = m_fpsDraft >= 0 ? m_fpsDraft : fps;
            string buffered = shown.ToString(CultureInfo.InvariantCulture);
            // While the field holds the focus its buffer must not lose the typing
            if (m_focusedField != key)
            {
                // While the field is not focused, its buffer follows the shown value on every
                // draw, so a limit changed elsewhere appears at once; it is written only when the
                // text differs.
                if (!m_sliderTextBuffers.TryGetValue(key, out string held) || held != buffered)
                {
                    m_sliderTextBuffers[key] = buffered;
                }
            }
            // The setter updates the local shown, so DrawIntRow's buffer refresh, which calls the
            // getter, reads the new value in the same draw.
            DrawIntRow("FPS limit (361 = unlimited)", key, () => shown, v =>
                {
                    shown = v;
                    m_fpsDraft = v;
                    // A hotControl of 0 means no slider is being dragged, so a typed or clicked
                    // value is applied at once; during a drag only the draft moves.
                    if (GUIUtility.hotControl == 0)
                    {
                        ApplyFpsDraft();
                    }
                },
                30, 361, shown >= 361 ? "unlimited" : " fps");
            // A draft left by a drag is applied on the first draw after the mouse is released. For
            // example, dragging from 60 to 144 updates m_fpsDraft at each step and calls
            // SetFpsLimit(144) once.
            if (m_fpsDraft >= 0 && GUIUtility.hotControl == 0)
            {
                ApplyFpsDraft();
            }
        }

        /// <summary>Applies the frame-rate box's pending value.</summary>
        private void ApplyFpsDraft()
        {
            // The draft is cleared before SetFpsLimit runs, so anything that draws again during
            // the call finds no draft to apply a second time.
            int apply = m_fpsDraft;
            m_fpsDraft = -1;
            if (apply >= 0)
            {
                DisplayBasics.SetFpsLimit(apply);
            }
        }

        /// <summary>The question shown after a display change: keep it, or go back.</summary>
        private void DrawDisplayQuestion()
        {
            // Drawn in place of the whole window while DisplayBasics.Confirming was true at the
            // last layout.
            GUILayout.Space(24f);
            GUILayout.Label("Keep this display setting?", m_headerStyle);
            GUILayout.Label(string.Format("{0} is on screen now.", DisplayBasics.Pending), m_labelStyle);
            // Rounded up, so 4.2 seconds left reads as 5 and the count does not reach 0 early.
            GUILayout.Label(string.Format("It goes back by itself in {0} s if you do not answer (Esc goes back at once).",
                Mathf.CeilToInt(DisplayBasics.Remaining)), m_labelStyle);
            GUILayout.Space(14f);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Keep", m_choiceOnStyle, GUILayout.Height(46f)))
            {
                // Keep and Revert both end the question; the normal page returns on the next
                // Layout pass.
                DisplayBasics.Keep();
            }
            if (GUILayout.Button("Revert", m_choiceStyle, GUILayout.Height(46f)))
            {
                DisplayBasics.Revert("you chose Revert");
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>GPU name, VRAM health, the usage meter and the per-category estimate.</summary>
        private void DrawVramTelemetryBar()
        {
            // False is passed as GetProjection's argument; the projection supplies every figure in
            // this bar.
            VramTracker.VramProjection projection = VramTracker.GetProjection(false);
            string statusColor = VramTracker.GetStatusColorHex(projection.HealthStatus);
            string gpuLine = "🎮 <color=#F5D058>" + VramTracker.GpuName + "</color> <color=#C8A865>[" + VramTracker.GraphicsApi + "]</color>";
            string status;
            // Any status other than the three named ones shows the critical text.
            switch (projection.HealthStatus)
            {
                case VramTracker.VramHealthStatus.Optimal:
                    status = "<color=#52E08D>Optimal (Safe)</color>";
                    break;
                case VramTracker.VramHealthStatus.Moderate:
                    status = "<color=#F5D058>Moderate Load</color>";
                    break;
                case VramTracker.VramHealthStatus.Heavy:
                    status = "<color=#FB923C>Heavy VRAM Pressure</color>";
                    break;
                default:
                    status = "<color=#F87171>Critical / OOM Risk</color>";
                    break;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(gpuLine, m_vramHeaderStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label("Status: " + status, m_vramHeaderStyle);
            GUILayout.EndHorizontal();

            GUILayout.Space(2f);
            // Reserves a 14 px strip through GUILayout, then paints into it directly.
            Rect meter = GUILayoutUtility.GetRect(m_windowRect.width - 32f, 14f);
            GUI.DrawTexture(meter, m_meterBorderTex);
            // The inner rect is inset by one pixel on each side, so the border texture shows as a
            // frame.
            Rect inner = new Rect(meter.x + 1f, meter.y + 1f, meter.width - 2f, meter.height - 2f);
            GUI.DrawTexture(inner, m_meterBgTex);

            float total = VramTracker.TotalVramMB;
            // Both fractions are clamped to 0..1, so an estimate above capacity fills the bar and
            // stops. For example, with 8192 MB total, 3072 MB active gives 0.375 and a 6144 MB
            // estimate gives 0.75.
            float activeFraction = Mathf.Clamp01(projection.DetectedGpuDriverMB / total);
            float projectedFraction = Mathf.Clamp01(projection.ProjectedTotalMB / total);
            // The estimate bar is coloured by health: red when critical, orange when heavy, gold
            // otherwise.
            Texture2D projectedTex = projection.HealthStatus == VramTracker.VramHealthStatus.Critical ? m_meterCritTex
                : projection.HealthStatus == VramTracker.VramHealthStatus.Heavy ? m_meterWarnTex
                : m_meterProjTex;
            // The estimate is drawn first and the active reading over it, so the coloured part
            // beyond the blue is the predicted extra.
            if (projectedFraction > 0f)
            {
                GUI.DrawTexture(new Rect(inner.x, inner.y, inner.width * projectedFraction, inner.height), projectedTex);
            }
            if (activeFraction > 0f)
            {
                GUI.DrawTexture(new Rect(inner.x, inner.y, inner.width * activeFraction, inner.height), m_meterActiveTex);
            }

            GUILayout.Space(2f);
            GUILayout.BeginHorizontal();
            // The active figure is shown only when the driver reports one; otherwise the card's
            // capacity takes its place.
            if (projection.DetectedGpuDriverMB > 0f)
            {
                GUILayout.Label(string.Format("Active: <color=#38BDF8>{0:F1} GB</color>", projection.DetectedGpuDriverGB), m_subLabelStyle);
            }
            else
            {
                GUILayout.Label(string.Format("Capacity: <color=#F0E6D2>{0:F1} GB</color>", VramTracker.TotalVramGB), m_subLabelStyle);
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(string.Format("Estimated peak: <color={0}>{1:F1} GB</color> / {2:F1} GB (<color={3}>{4:F0}%</color>)",
                statusColor, projection.ProjectedTotalGB, VramTracker.TotalVramGB, statusColor, projection.ProjectedUsagePercent), m_subLabelStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(string.Format("Headroom: <color=#52E08D>{0:F1} GB Free</color>", projection.ProjectedHeadroomGB), m_subLabelStyle);
            GUILayout.EndHorizontal();

            // The per-category estimate in MB, matching the fields of the projection.
            GUILayout.Label(string.Format("<size=10><color=#C8A865>Textures: {0:F0}M  |  G-Buffers: {1:F0}M  |  Shadows: {2:F0}M  |  SSR/AO: {3:F0}M  |  Water/FX: {4:F0}M  |  Foliage: {5:F0}M  |  Upload buffer (RAM): {6:F0}M</color></size>",
                projection.TexturesAndAnisoMB, projection.RenderScaleAndGBuffersMB, projection.ShadowsAndLightsMB,
                projection.PostFxAndRayTracingMB, projection.WaterAndVfxMB, projection.ClutterAndLodMeshesMB,
                projection.StreamingBufferMB), m_subLabelStyle);
        }

        private void DrawPresetsTab()
        {
            GUILayout.Label("Instant Quality Presets", m_headerStyle);
            GUILayout.Label("Select a curated profile to instantly tune all dials (sliders move in real time):", m_labelStyle);
            GUILayout.Space(8f);

            // A gap goes between buttons but not before the first.
            for (int i = 0; i < BuiltInPresets.Length; i++)
            {
                if (i > 0)
                {
                    GUILayout.Space(4f);
                }
                // One button holds the label and, on a second line, a smaller hint, which is why
                // it is 42 px tall.
                if (GUILayout.Button(BuiltInPresets[i].Label + "\n<size=10><color=#C8A865>" + BuiltInPresets[i].Hint + "</color></size>",
                        m_presetBtnStyle, GUILayout.Height(42f)))
                {
                    // The same call the Basic page uses, with the same second argument.
                    GraphicPresets.ApplyPreset(BuiltInPresets[i].Name, true);
                }
            }

            GUILayout.Space(10f);
            GUILayout.Label("Active Profile: <color=#F5D058>" + GraphicsConfig.CurrentPreset.Value + "</color>  <size=11><color=#C8A865>[Display: "
                + GraphicPresets.GetCurrentResolutionKey() + "]</color></size>", m_subHeaderStyle);
            DrawToggle("Switch profile with the display resolution (the one last chosen there)", GraphicsConfig.AutoApplyResolutionPresets);
            // The map is shown only when set; for example "a:b;c:d" reads as "a → b  •  c → d".
            if (!string.IsNullOrWhiteSpace(GraphicsConfig.ResolutionPresetsMap.Value))
            {
                GUILayout.Label("Linked per display: " + GraphicsConfig.ResolutionPresetsMap.Value.Replace(";", "  •  ").Replace(":", " → "), m_subLabelStyle);
            }

            GUILayout.Space(14f);
            GUILayout.Label("Custom Presets (Save & Load)", m_headerStyle);
            GUILayout.Label("Save your current fine-tuned dials into named custom profiles:", m_labelStyle);
            GUILayout.Space(6f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Preset Name:", m_labelStyle, GUILayout.Width(95f));
            // The field accepts at most 32 characters.
            m_customPresetInput = GUILayout.TextField(m_customPresetInput, 32, m_textFieldStyle, GUILayout.Height(26f));
            if (GUILayout.Button("💾 Save Preset", m_btnStyle, GUILayout.Width(115f), GUILayout.Height(26f)))
            {
                // A blank or all-space name is ignored and leaves no message.
                string name = m_customPresetInput.Trim();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The message shows the cleaned name SanitizePresetName returns, while
                    // SaveCustomPreset receives the trimmed input.
                    string savedName = GraphicPresets.SanitizePresetName(name);
                    m_presetStatusOk = GraphicPresets.SaveCustomPreset(name);
                    m_presetStatusMsg = m_presetStatusOk
                        ? "Saved preset '" + savedName + "'."
                        : "Could not save '" + savedName + "' (built-in name or a file error, see the BepInEx log).";
                    if (m_presetStatusOk)
                    {
                        // The name stays after a failure, so it can be corrected and saved again.
                        m_customPresetInput = "";
                    }
                    // The list is read again on the next draw, so a new preset appears.
                    m_presetNames = null;
                }
            }
            GUILayout.EndHorizontal();

            if (!string.IsNullOrEmpty(m_presetStatusMsg))
            {
                GUILayout.Space(2f);
                GUILayout.Label("<color=" + (m_presetStatusOk ? "#52E08D" : "#EF4444") + ">" + m_presetStatusMsg + "</color>", m_subLabelStyle);
            }

            // Filled here if a save, delete or tab change cleared it earlier in this draw.
            if (m_presetNames == null)
            {
                m_presetNames = GraphicPresets.GetCustomPresetNames();
            }
            if (m_presetNames.Count > 0)
            {
                GUILayout.Space(8f);
                GUILayout.Label("Saved Custom Profiles (Click to Load):", m_subHeaderStyle);
                foreach (string name in m_presetNames)
                {
                    GUILayout.BeginHorizontal();
                    // The arrow marks the preset named by CurrentPreset, compared without regard
                    // to case.
                    bool current = string.Equals(GraphicsConfig.CurrentPreset.Value, name, StringComparison.OrdinalIgnoreCase);
                    if (GUILayout.Button((current ? "▶ " : "📁 ") + name, m_btnStyle, GUILayout.Height(28f)))
                    {
                        m_presetStatusOk = GraphicPresets.LoadCustomPreset(name);
                        m_presetStatusMsg = m_presetStatusOk ? "Loaded preset '" + name + "'." : "Could not load '" + name + "' (see the BepInEx log).";
                    }
                    if (GUILayout.Button("✕", m_btnStyle, GUILayout.Width(32f), GUILayout.Height(28f)))
                    {
                        // After a delete the row is closed so BeginHorizontal and EndHorizontal
                        // stay paired, and the method returns; the rest of the list is skipped for
                        // this event and read again from disk on the next draw.
                        m_presetStatusOk = GraphicPresets.DeleteCustomPreset(name);
                        m_presetStatusMsg = m_presetStatusOk ? "Deleted preset '" + name + "'." : "Could not delete '" + name + "'.";
                        m_presetNames = null;
                        GUILayout.EndHorizontal();
                        return;
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.Space(2f);
                }
            }
        }

        private void DrawReflectionsAndAoTab()
        {
            GUILayout.Label("Screen-Space Reflections & Ambient Occlusion", m_headerStyle);

            GUILayout.Label("Raymarched Reflections (SSR)", m_subHeaderStyle);
            DrawToggle("Enable Screen Space Reflections (SSR)", GraphicsConfig.EnableScreenSpaceReflections);
            // Only informs; the SSR dials below stay editable either way.
            if (RtShadows.ReflectionsActive)
            {
                GUILayout.Label("Ray-traced reflections are on (Shadows tab): they replace SSR while they run.", m_subLabelStyle);
            }
            // The SSR detail dials are drawn only while SSR is enabled.
            if (GraphicsConfig.EnableScreenSpaceReflections.Value)
            {
                DrawRadioRow("Resolution Quality:", 180f, GraphicsConfig.SSRQuality,
                    (ScreenSpaceReflectionModel.SSRResolution.High, "High (Native)", 120f),
                    (ScreenSpaceReflectionModel.SSRResolution.Low, "Low (Half)", 120f));
                // The 16 to 1024 range applies only when the entry declares no range of its own;
                // DrawIntSlider prefers the entry's AcceptableValueRange.
                DrawIntSlider("Ray Iteration Steps", GraphicsConfig.SSRIterationCount, 16, 1024, " steps");
                DrawIntSlider("Ray Coarse Step Size", GraphicsConfig.SSRStepSize, 1, 8, " (log2)");
                DrawFloatSlider("Max Tracing Distance", GraphicsConfig.SSRMaxDistance, 10f, 300f, "m");
                DrawFloatSlider("Reflection Brightness", GraphicsConfig.SSRReflectionMultiplier, 0.1f, 2f, "x");
                DrawFloatSlider("Reflection Blur", GraphicsConfig.SSRReflectionBlur, 0.1f, 4f, "");
                DrawToggle("Reflect Backfaces (More accurate reflections)", GraphicsConfig.SSRReflectBackfaces);
            }

            GUILayout.Space(10f);
            GUILayout.Label("Amplify Occlusion (screen-space AO)", m_subHeaderStyle);
            if (RtShadows.GiActive)
            {
                GUILayout.Label("Ray-traced global illumination is on (Shadows tab): it replaces this AO while it runs.", m_subLabelStyle);
            }
            // Each toggle shows one AmplifyOcclusion sample level; a click stores that level in
            // AOSampleCount.
            DrawRadioRow("AO Sample Count:", 150f, GraphicsConfig.AOSampleCount,
                (AmplifyOcclusion.SampleCountLevel.Low, "Low", 65f),
                (AmplifyOcclusion.SampleCountLevel.Medium, "Med", 65f),
                (AmplifyOcclusion.SampleCountLevel.High, "High", 65f),
                (AmplifyOcclusion.SampleCountLevel.VeryHigh, "Ultra", 65f));
            DrawToggle("Full Native Resolution (Disable Downsampling)", GraphicsConfig.AOFullResolution);
            DrawFloatSlider("AO Shadow Intensity Multiplier", GraphicsConfig.AOIntensity, 0.1f, 3f, "x");
            DrawFloatSlider("AO Contact Radius", GraphicsConfig.AORadius, 0.2f, 6f, "m");
            DrawFloatSlider("AO Power Exponent", GraphicsConfig.AOPowerExponent, 0.5f, 3.5f, "");
        }

        private void DrawShadowsTab()
        {
            GUILayout.Label("Shadows & Realtime Dynamic Lighting", m_headerStyle);
            // As with every slider here, the passed range gives way to the entry's own declared
            // range.
            DrawFloatSlider("Sun/Moon Shadow Distance", GraphicsConfig.ShadowDistance, 50f, 800f, " m");
            DrawRadioRow("Shadow Map Resolution:", 180f, GraphicsConfig.ShadowMapResolution,
                (ShadowResolution.Medium, "Med (1K)", 80f),
                (ShadowResolution.High, "High (2K)", 85f),
                (ShadowResolution.VeryHigh, "Ultra (4K)", 90f));
            DrawRadioRow("Shadow Cascades:", 180f, GraphicsConfig.ShadowCascades,
                (2, "2 cascades", 95f),
                (4, "4 cascades", 95f));
            DrawRadioRow("Shadow Projection:", 180f, GraphicsConfig.ShadowProjectionMode,
                (ShadowProjection.CloseFit, "Close Fit (sharper)", 140f),
                (ShadowProjection.StableFit, "Stable Fit (no shimmer)", 160f));
            DrawFloatSlider("Shadow Near Plane Offset", GraphicsConfig.ShadowNearPlaneOffset, 0.1f, 10f, " m");

            GUILayout.Space(8f);
            GUILayout.Label("Point Lights & Torches", m_subHeaderStyle);
            if (RtShadows.PointLightsActive)
            {
                GUILayout.Label("Ray-traced point lights replace the game's drawing and shadow maps of the 32 nearest lights while they run: these dials apply to the others.", m_subLabelStyle);
            }
            DrawFloatSlider("Torch Light Range (Vanilla 40m)", GraphicsConfig.PointLightDistance, 20f, 200f, " m");
            DrawFloatSlider("Torch Soft Shadow Range", GraphicsConfig.PointLightShadowDistance, 10f, 120f, " m");
            // Both limits reach -1, which the labels name unlimited.
            DrawIntSlider("Torch Light Count Limit (-1=Unlim)", GraphicsConfig.PointLightLimit, -1, 200, "");
            DrawIntSlider("Torch Shadow Limit (-1=Unlim)", GraphicsConfig.PointLightShadowLimit, -1, 32, "");
            DrawIntSlider("Forward Pixel Light Limit", GraphicsConfig.PixelLightCount, 4, 32, " lights");
            DrawToggle("Realtime Reflection Probes", GraphicsConfig.RealtimeReflectionProbes);
        }

        private void DrawRayTracingTab()
        {
            GUILayout.Label("Ray Tracing (experimental)", m_headerStyle);
            // A null entry means the native features were not set up in this session; the tab then
            // shows only the bridge's reason.
            if (GraphicsConfig.NativeRayTracing == null)
            {
                GUILayout.Label("Ray tracing needs the Native Door: " + NativeBridge.Unavailable, m_noteStyle);
                return;
            }

            GUILayout.Label("Hardware", m_subHeaderStyle);
            DrawToggle("Hardware ray tracing on the game's device (the switch for everything on this tab)", GraphicsConfig.NativeRayTracing);
            // An empty string means the switch matches what the device was started with, so no
            // note is needed.
            string hardwareNote = HardwareRayTracingNote();
            if (hardwareNote.Length > 0)
            {
                GUILayout.Label(hardwareNote, m_noteStyle);
            }
            // The probe's lines are shown only when the probe is enabled; an empty list gets a
            // hint on how to run it.
            if (RayTracingProbe.Enabled)
            {
                foreach (string line in RayTracingProbe.Lines)
                {
                    GUILayout.Label(line, m_subLabelStyle);
                }
                if (RayTracingProbe.Lines.Count == 0)
                {
                    GUILayout.Label("The ray tracing probe has not run this session: press the button below (it also runs by itself with verbose logging on).", m_subLabelStyle);
                }
                // The short-circuit && keeps the button from being drawn at all while the bridge
                // is not loaded.
                if (NativeBridge.Loaded && GUILayout.Button("Run the ray tracing probe again (details in BepInEx/LogOutput.log)", m_btnStyle, GUILayout.Height(26f)))
                {
                    RayTracingProbe.RunAgain();
                }
            }
            // Without the sun shadow entry the rest of the tab's entries are not set up either, so
            // the tab ends here.
            if (GraphicsConfig.RtSunShadows == null)
            {
                return;
            }

            GUILayout.Space(8f);
            GUILayout.Label("Sun & Moon Shadows", m_subHeaderStyle);
            DrawRadioRow("RT Shadows:", 110f, GraphicsConfig.RtSunShadows,
                (GraphicsConfig.RtShadowMode.Off, "Off", 50f),
                (GraphicsConfig.RtShadowMode.On, "On (adds)", 95f),
                (GraphicsConfig.RtShadowMode.Hybrid, "Hybrid (RT + game's)", 160f),
                (GraphicsConfig.RtShadowMode.RtOnly, "RT only", 80f));
            // The far shadow option only makes sense when traced shadows replace or join the
            // game's ones, in Hybrid or RtOnly.
            if (GraphicsConfig.RtSunShadows.Value == GraphicsConfig.RtShadowMode.Hybrid
                || GraphicsConfig.RtSunShadows.Value == GraphicsConfig.RtShadowMode.RtOnly)
            {
                if (GraphicsConfig.RtFarShadows != null)
                {
                    DrawToggle("Far shadows: the game's shadow where something that is not traced blocks the sun", GraphicsConfig.RtFarShadows);
                }
            }

            GUILayout.Space(8f);
            GUILayout.Label("Lighting", m_subHeaderStyle);
            DrawRadioRow("RT GI (replaces SSAO):", 160f, GraphicsConfig.RtGlobalIllumination,
                (GraphicsConfig.RtGiMode.Off, "Off", 50f),
                (GraphicsConfig.RtGiMode.AmbientOcclusion, "AO only", 80f),
                (GraphicsConfig.RtGiMode.Full, "Full (sky + bounce)", 150f));
            // Strength is drawn only while global illumination is on in some form.
            if (GraphicsConfig.RtGlobalIllumination.Value != GraphicsConfig.RtGiMode.Off)
            {
                DrawFloatSlider("RT GI Strength (0 = game's ambient)", GraphicsConfig.RtGiStrength, 0f, 2f, "");
            }
            DrawToggle("Ray-Traced Reflections (replaces SSR)", GraphicsConfig.RtReflections);
            DrawToggle("Ray-Traced Water Reflections (sea, lakes)", GraphicsConfig.RtWaterReflections);
            DrawToggle("Ray-Traced Point Lights (torches, fires)", GraphicsConfig.RtPointLights);
            if (GraphicsConfig.RtPointLights.Value)
            {
                DrawFloatSlider("RT Point Light Softness (0 = sharp)", GraphicsConfig.RtPointLightSoftness, 0f, 3f, "");
                DrawFloatSlider("RT Point Light Strength (1 = the game's own)", GraphicsConfig.RtPointLightStrength, 0f, 2f, " x");
            }
            // Any of these four traced effects uses the lighting resolution, so the row appears
            // when at least one is on.
            bool tracesLighting = GraphicsConfig.RtGlobalIllumination.Value != GraphicsConfig.RtGiMode.Off
                || GraphicsConfig.RtReflections.Value
                || GraphicsConfig.RtWaterReflections.Value
                || GraphicsConfig.RtPointLights.Value;
            if (tracesLighting)
            {
                DrawRadioRow("RT Lighting Resolution:", 160f, GraphicsConfig.RtLightingResolution,
                    (GraphicsConfig.RtResolution.Full, "Full", 60f),
                    (GraphicsConfig.RtResolution.Half, "Half", 60f),
                    (GraphicsConfig.RtResolution.Quarter, "Quarter (4K)", 110f));
            }
            // The traced-scene settings apply to shadows as well as lighting, so either one brings
            // them up.
            if (GraphicsConfig.RtSunShadows.Value != GraphicsConfig.RtShadowMode.Off || tracesLighting)
            {
                GUILayout.Space(8f);
                GUILayout.Label("Traced Scene", m_subHeaderStyle);
                DrawToggle("Ray-Traced Trees Sway With The Wind", GraphicsConfig.RtVegetationSway);
                DrawIntSlider("Ray-Traced Range", GraphicsConfig.RtRangeMeters, 20, 150, " m");
            }

            GUILayout.Space(8f);
            GUILayout.Label(RtShadows.StatusLine, m_noteStyle);
        }

        /// <summary>Says when the ray tracing switch differs from what the game's device was started with.</summary>
        private static string HardwareRayTracingNote()
        {
            // Without the bridge there is no layer to ask, so no note is shown.
            if (!NativeBridge.Loaded)
            {
                return "";
            }
            // Searches the layer's "enabled_ext" value with an ordinal comparison for the ray
            // query extension name, to learn what the device was started with.
            bool enabledOnDevice = NativeBridge.LayerValue("enabled_ext").IndexOf("VK_KHR_ray_query", StringComparison.Ordinal) >= 0;
            // The switch and the device agree, so nothing needs explaining.
            if (GraphicsConfig.NativeRayTracing.Value == enabledOnDevice)
            {
                return "";
            }
            // The two mismatches differ only in which way the change waits for the next start.
            if (!enabledOnDevice)
            {
                return "Switched on, but this start did not enable ray tracing on the game's device: it comes with the next game start.";
            }
            return "Switched off, but the game's device still has ray tracing from this start: it goes at the next game start.";
        }

        private void DrawFoliageTab()
        {
            GUILayout.Label("Vegetation, Foliage & Geometry LOD", m_headerStyle);
            // The label gives the vanilla value of 45 m as a reference point.
            DrawFloatSlider("Grass Draw Distance (Vanilla 45m)", GraphicsConfig.ClutterDistance, 30f, 160f, " m");
            DrawFloatSlider("Grass Density Multiplier", GraphicsConfig.ClutterDensityScale, 0.2f, 3f, " x");

            GUILayout.Space(8f);
            GUILayout.Label("Mesh Quality & LOD Bias (HWTL)", m_subHeaderStyle);
            DrawFloatSlider("Mesh LOD Bias (less pop-in)", GraphicsConfig.LodBias, 0.5f, 10f, " x");
            // 0 means full detail, as the label says.
            DrawIntSlider("Max LOD Level (0=Full Detail)", GraphicsConfig.MaximumLodLevel, 0, 3, "");
            DrawToggle("Smooth LOD Crossfade Dithering", GraphicsConfig.EnableLodCrossFade);
            DrawIntSlider("Particle Raycast Budget", GraphicsConfig.ParticleRaycastBudget, 1024, 16384, "");
        }

        private void DrawWaterAndVfxTab()
        {
            GUILayout.Label("Water, Terrain & Atmosphere", m_headerStyle);
            // The first part of each text is green or red by whether the game's own tessellation
            // is on, which the tessellation dials depend on.
            GUILayout.Label(WorldSurfaceDials.VanillaTessellationActive
                ? "<color=#52E08D>Tessellation is ON</color> (the game's own Graphics setting)"
                : "<color=#EF4444>Tessellation is OFF</color> - turn on \"Tessellation\" in the game's Graphics settings, the tessellation dials need it",
                m_subLabelStyle);

            GUILayout.Label("Water Surface (Custom/Water shader)", m_subHeaderStyle);
            DrawFloatSlider("Water Tessellation (vanilla 4)", GraphicsConfig.WaterTessellation, 1f, 32f, "");
            DrawFloatSlider("Water Ripple Strength", GraphicsConfig.WaterRippleStrength, 0.25f, 4f, " x");
            DrawFloatSlider("Water Refraction Strength", GraphicsConfig.WaterRefractionStrength, 0f, 3f, " x");

            GUILayout.Space(8f);
            GUILayout.Label("Nearby Terrain (Custom/Heightmap shader)", m_subHeaderStyle);
            DrawFloatSlider("Terrain Tessellation (vanilla 4)", GraphicsConfig.TerrainTessellation, 1f, 32f, "");
            // A null note means there is nothing to warn about.
            if (WorldSurfaceDials.DialsNote != null)
            {
                DrawNote("<color=#FB923C>" + WorldSurfaceDials.DialsNote + "</color>");
            }

            GUILayout.Space(8f);
            GUILayout.Label("Atmosphere", m_subHeaderStyle);
            DrawFloatSlider("Fog Density Multiplier", GraphicsConfig.FogDensityScale, 0f, 3f, " x");

            GUILayout.Space(8f);
            GUILayout.Label("Campfire & Chimney Smoke", m_subHeaderStyle);
            DrawFloatSlider("Smoke Puff Size (vanilla 4 m)", GraphicsConfig.SmokePuffSize, 0.5f, 10f, " m");

            GUILayout.Space(8f);
            GUILayout.Label("Upgraded Weapon & Armor Glow", m_subHeaderStyle);
            DrawFloatSlider("Glow Particle Multiplier", GraphicsConfig.SpiritVfxIntensity, 0f, 3f, " x");
        }

        private void DrawResolutionAndTexturesTab()
        {
            GUILayout.Label("Resolution Scaling & Texture Sharpness", m_headerStyle);

            GUILayout.Label("Display", m_subHeaderStyle);
            // False draws the display section with radio toggles, the Expert look.
            DrawDisplayGroup(false);

            GUILayout.Space(8f);
            // The scaler, frame generation and frame pacing controls all come from here on the
            // Expert page.
            DrawScalerControls();

            GUILayout.Space(8f);
            GUILayout.Label("Texture Resolution & Mipmap Sharpening", m_subHeaderStyle);
            DrawToggle("Force Max Native Texture Resolution (1:1 Uncapped)", GraphicsConfig.ForceMaxTextureResolution);

            GUILayout.Space(8f);
            GUILayout.Label("Anisotropic Filtering", m_subHeaderStyle);
            DrawRadioRow("Anisotropic:", 150f, GraphicsConfig.AnisotropicMode,
                (AnisotropicFiltering.Disable, "Off", 60f),
                (AnisotropicFiltering.Enable, "On", 60f),
                (AnisotropicFiltering.ForceEnable, "Forced on", 95f));
            DrawToggle("Soft Particles (Depth faded particles)", GraphicsConfig.SoftParticles);

            GUILayout.Space(6f);
            GUILayout.Label("Texture Packs", m_subHeaderStyle);
            DrawNote(TexturePacks.StatusLine);
            DrawRadioRow("Pack fit:", 150f, GraphicsConfig.TexturePackFit,
                (GraphicsConfig.TexturePackFitChoice.Off, "Off", 55f),
                (GraphicsConfig.TexturePackFitChoice.Auto, "Auto", 62f),
                (GraphicsConfig.TexturePackFitChoice.Max4096, "4096", 62f),
                (GraphicsConfig.TexturePackFitChoice.Max2048, "2048", 62f),
                (GraphicsConfig.TexturePackFitChoice.Max1024, "1024", 62f),
                (GraphicsConfig.TexturePackFitChoice.Max512, "512", 55f));
            // Texture pack fit is read at game start, as the note itself says.
            DrawNote("Halvard's HD pack loads every texture into video memory at the main menu (26.6 GB for its HIGHER tier). Auto: on Linux and Proton, where a pack that does not fit cannot load, its biggest textures are loaded smaller, only as far as needed; a pack that fits, and any pack on Windows, is left alone. A number = no texture larger than that, on every system. Restart the game after a change.\n"
                + (TexturePacks.FitNote ?? "Pack fit: Halvard's loader (HDValheimTextures) is not installed"));
            DrawRadioRow("Texture saver:", 150f, GraphicsConfig.TextureSaver,
                (GraphicsConfig.TextureSaverChoice.Off, "Off", 70f),
                (GraphicsConfig.TextureSaverChoice.Auto, "Auto", 80f),
                (GraphicsConfig.TextureSaverChoice.Always, "Always", 90f));
            DrawNote("PNG texture packs load uncompressed (4096 x 4096 = 85 MB each). The saver compresses them to a quarter, in the menu and on loading screens only. Slightly lossy; packs that ship compressed textures are left alone. Auto = only when video memory is tight.");
            // The saver's detail dials appear only while it is not Off.
            if (GraphicsConfig.TextureSaver.Value != GraphicsConfig.TextureSaverChoice.Off)
            {
                DrawIntSlider("Texture Saver: Smallest Texture", GraphicsConfig.TextureSaverMinSize, 256, 8192, " px");
                DrawRadioRow("Saver quality:", 150f, GraphicsConfig.TextureSaverQuality,
                    (GraphicsConfig.TextureSaverQualityChoice.Fast, "Fast", 80f),
                    (GraphicsConfig.TextureSaverQualityChoice.High, "High (cleaner, slower)", 190f));
            }
            // The short-circuit && keeps the button hidden until at least one pack texture has
            // been loaded by a mod.
            if (TexturePacks.LoadedByModsCount > 0
                && GUILayout.Button("Compress PNG pack textures now (a short stall per texture)", m_btnStyle, GUILayout.Height(26f)))
            {
                TexturePacks.CompressNow();
            }
        }

        /// <summary>The scalers this game start can run.</summary>
        private static (Fsr1Scaler.Pick value, string caption, float width)[] ScalerPicks()
        {
            // Vanilla is always on offer; the others are added only when this game start can run
            // them.
            var picks = new List<(Fsr1Scaler.Pick value, string caption, float width)>
            {
                (Fsr1Scaler.Pick.Vanilla, "Vanilla", 80f)
            };
            if (Fsr1Scaler.Available)
            {
                picks.Add((Fsr1Scaler.Pick.Fsr1, "FSR 1", 80f));
            }
            // Backend 1 needs the Scaler entry and a usable backend as reported by the bridge.
            if (GraphicsConfig.Scaler != null && IsUsable(1))
            {
                picks.Add((Fsr1Scaler.Pick.Fsr3, "FSR 3", 80f));
            }
            // Backend 2 also needs the NativeOptions offer flag for that vendor.
            if (GraphicsConfig.Scaler != null && NativeOptions.OfferNvidiaOptions && IsUsable(2))
            {
                picks.Add((Fsr1Scaler.Pick.Dlss, "DLSS", 80f));
            }
            return picks.ToArray();
        }

        /// <summary>The quality modes the backend can render at the current output size.</summary>
        private static (GraphicsConfig.UpscalerQualityMode value, string caption, float width)[] UpscalerModeOptions(int backend)
        {
            var options = new List<(GraphicsConfig.UpscalerQualityMode value, string caption, float width)>();
            // Only the NativeAA caption depends on the backend: DLAA for backend 2, Native AA
            // otherwise.
            var modes = new (GraphicsConfig.UpscalerQualityMode mode, string caption)[]
            {
                (GraphicsConfig.UpscalerQualityMode.NativeAA, backend == 2 ? "DLAA" : "Native AA"),
                (GraphicsConfig.UpscalerQualityMode.UltraQuality, "Ultra Q"),
                (GraphicsConfig.UpscalerQualityMode.Quality, "Quality"),
                (GraphicsConfig.UpscalerQualityMode.Balanced, "Balanced"),
                (GraphicsConfig.UpscalerQualityMode.Performance, "Perf"),
                (GraphicsConfig.UpscalerQualityMode.UltraPerformance, "Ultra Perf")
            };
            foreach ((GraphicsConfig.UpscalerQualityMode mode, string caption) in modes)
            {
                // The output size includes the output scale. For example, 150% on a 1920x1080
                // screen asks for 2880x1620.
                float outputScale = GraphicsConfig.UpscalerOutputScalePercent.Value / 100f;
                // A mode is offered only when the bridge can give a render size for it at this
                // output size; the size itself is not used here.
                if (NativeBridge.TryRenderSize(backend, (int)mode,
                        Mathf.RoundToInt(Screen.width * outputScale), Mathf.RoundToInt(Screen.height * outputScale),
                        out int renderWidth, out int renderHeight))
                {
                    options.Add((mode, caption, 86f));
                }
            }
            return options.ToArray();
        }

        /// <summary>The frame generation choices this system offers.</summary>
        private static (GraphicsConfig.FrameGenChoice value, string caption, float width)[] FrameGenOptions()
        {
            // Both the offer flag and the device's vendor ID must match before the vendor-specific
            // choices are added.
            bool nvidia = NativeOptions.OfferNvidiaOptions && SystemInfo.graphicsDeviceVendorID == 0x10DE;
            var options = new List<(GraphicsConfig.FrameGenChoice value, string caption, float width)>
            {
                (GraphicsConfig.FrameGenChoice.Off, "Off", 60f)
            };
            // The driver-side option is offered only on the Linux player.
            if (nvidia && Application.platform == RuntimePlatform.LinuxPlayer)
            {
                options.Add((GraphicsConfig.FrameGenChoice.NvidiaSmoothMotion, "NV Smooth Motion", 140f));
            }
            // The native bridge's own frame generation needs only the bridge.
            if (NativeBridge.Loaded)
            {
                options.Add((GraphicsConfig.FrameGenChoice.FSR3, "FSR 3", 70f));
            }
            if (nvidia)
            {
                // Either the upscaler backend or a frame generation backend with id 2 is enough to
                // offer it.
                if (NativeBridge.GetBackend(2) != null || NativeBridge.FrameGen.Backends.ContainsKey(2))
                {
                    options.Add((GraphicsConfig.FrameGenChoice.DLSS, "DLSS", 70f));
                }
            }
            return options.ToArray();
        }

        private static bool VanillaScalerActive()
        {
            // True when there is no native scaler entry, backend 0 is selected, or the selected
            // backend is not usable; in each case the vanilla controls are shown.
            int backend = NativeUpscaler.SelectedBackend;
            return GraphicsConfig.Scaler == null || backend == 0 || !IsUsable(backend);
        }

        private void DrawRenderScale()
        {
            DrawIntSlider("3D Render Scale (lower = faster)", GraphicsConfig.CustomRenderScalePercent, 20, 200, " %");
        }

        private static bool Fsr3ScalerActive()
        {
            // Backend 1 counts only while it is actually usable.
            return !VanillaScalerActive() && NativeUpscaler.SelectedBackend == 1;
        }

        private static string FsrScaleNote()
        {
            // Zero or below means no custom scale is set and the mode decides the render size. For
            // example, 75 reads "FSR 3 renders at 75% of its output size".
            int percent = NativeUpscaler.CustomScalePercent;
            if (percent <= 0)
            {
                return "With FSR 3 the mode sets the render size. A render scale below 100% replaces the mode.";
            }
            return string.Format("FSR 3 renders at {0}% of its output size; the mode is not used. Set the render scale to 100% to use the mode.", percent);
        }

        private static string ScalerStatusText()
        {
            // The prefix tells whether the scaler runs now, and the status line explains why or
            // why not.
            return (NativeUpscaler.IsActive ? "Running: " : "Not running: ") + NativeUpscaler.StatusLine;
        }

        private static string Fsr1StatusText()
        {
            // Unavailability is checked first, so its reason is shown before any running state.
            if (!Fsr1Scaler.Available)
            {
                return "FSR 1 is not available: " + Fsr1Scaler.Why;
            }
            if (!Fsr1Scaler.IsActive)
            {
                return "Not running: " + Fsr1Scaler.StatusLine;
            }
            return "Running: FSR 1 scales " + Fsr1Scaler.StatusLine;
        }

        private void DrawFsr1Controls()
        {
            // The sharpening and notes only apply while the FSR 1 pick is chosen.
            if (Fsr1Scaler.Picked != Fsr1Scaler.Pick.Fsr1)
            {
                return;
            }
            DrawFloatSlider("FSR 1 Sharpening (0 = off)", GraphicsConfig.Fsr1Sharpness, 0f, 1f, "");
            GUILayout.Label(Fsr1StatusText(), m_noteStyle);
            GUILayout.Label(Fsr1ModesNote, m_noteStyle);
        }

        private static string FrameGenStatusText()
        {
            GraphicsConfig.FrameGenChoice choice = GraphicsConfig.NativeFrameGeneration.Value;
            // Off is reported at once, without asking the upscaler.
            if (choice == GraphicsConfig.FrameGenChoice.Off)
            {
                return "Off.";
            }
            if (NativeUpscaler.FrameGenActive)
            {
                return "Running: " + NativeUpscaler.FrameGenStatusLine;
            }
            // The driver-side option has no running state of its own here; a request sent to the
            // driver is reported instead.
            if (choice == GraphicsConfig.FrameGenChoice.NvidiaSmoothMotion && NativeUpscaler.SmoothMotionRequested)
            {
                return "Requested from the NVIDIA driver (the driver generates the frames).";
            }
            return "Not running: " + NativeUpscaler.FrameGenStatusLine;
        }

        private void DrawScalerControls()
        {
            // The Expert version of the Basic scaler row, drawn as radio toggles.
            DrawRadioChoice("Scaler:", 110f, Fsr1Scaler.Picked, Fsr1Scaler.Choose, ScalerPicks());
            // Without a Scaler entry only the vanilla controls and frame pacing exist.
            if (GraphicsConfig.Scaler == null)
            {
                DrawRenderScale();
                DrawFsr1Controls();
                DrawRefreshRate();
                return;
            }

            int backend = NativeUpscaler.SelectedBackend;
            // The native scaler is not in use, so the vanilla render scale and the FSR 1 controls
            // are shown instead.
            if (VanillaScalerActive())
            {
                DrawRenderScale();
                DrawFsr1Controls();
                // The bridge toggle appears only while the bridge is not loaded; it is read at
                // game start, so it shows together with the reason the bridge is missing.
                if (!NativeBridge.Loaded)
                {
                    DrawToggle("Native Door for " + NativeOptions.UpscalerNames + " (read when the game starts)", GraphicsConfig.NativeEnabled);
                    GUILayout.Label(NativeOptions.UpscalerNames + ": " + NativeBridge.Unavailable, m_noteStyle);
                }
                DrawSmoothMotionToggle();
                DrawRefreshRate();
                return;
            }

            // The same filtered modes as on the Basic page, as radio toggles.
            DrawRadioRow("Mode:", 110f, GraphicsConfig.UpscalerQuality, UpscalerModeOptions(backend));
            // Backend 1 takes the render scale, with the note on how it overrides the mode.
            if (backend == 1)
            {
                DrawRenderScale();
                GUILayout.Label(FsrScaleNote(), m_noteStyle);
            }
            // Values above 100% make the upscaler output larger than the screen, which then goes
            // into UpscalerModeOptions' size check.
            DrawIntSlider("Output Scale (SSAA >100%)", GraphicsConfig.UpscalerOutputScalePercent, 100, 200, " %");
            // Backend 1 gets a sharpening slider; every other usable backend reaching this point
            // gets the model row instead.
            if (backend == 1)
            {
                DrawFloatSlider("FSR 3 Sharpening (0 = off)", GraphicsConfig.UpscalerSharpness, 0f, 1f, "");
            }
            else
            {
                DrawRadioRow("DLSS Model:", 110f, GraphicsConfig.DlssPreset,
                    (GraphicsConfig.DlssPresetChoice.Default, "Auto", 70f),
                    (GraphicsConfig.DlssPresetChoice.K, "K", 50f),
                    (GraphicsConfig.DlssPresetChoice.J, "J", 50f),
                    (GraphicsConfig.DlssPresetChoice.L, "L", 50f),
                    (GraphicsConfig.DlssPresetChoice.M, "M", 50f));
                GUILayout.Label("DLSS is a trademark of NVIDIA Corporation. Uses the NVIDIA DLSS SDK. Not endorsed by NVIDIA.", m_subLabelStyle);
            }
            DrawRadioRow("Mip Bias:", 110f, GraphicsConfig.UpscalerMipBias,
                (GraphicsConfig.MipBiasChoice.Auto, "Auto", 70f),
                (GraphicsConfig.MipBiasChoice.Manual, "Manual", 80f),
                (GraphicsConfig.MipBiasChoice.Off, "Off", 60f));
            // The manual bias slider is shown only while Manual is chosen.
            if (GraphicsConfig.UpscalerMipBias.Value == GraphicsConfig.MipBiasChoice.Manual)
            {
                DrawFloatSlider("Manual Mip Bias", GraphicsConfig.UpscalerMipBiasManual, -3f, 1f, "");
            }
            DrawToggle("Diagnostics: flip motion vectors X", GraphicsConfig.UpscalerFlipMotionX);
            DrawToggle("Diagnostics: flip motion vectors Y", GraphicsConfig.UpscalerFlipMotionY);
            GUILayout.Label(ScalerStatusText(), m_noteStyle);
            DrawSmoothMotionToggle();
            DrawRefreshRate();
        }

        private void DrawSmoothMotionToggle()
        {
            // Without the frame generation entry this whole block is left out.
            if (GraphicsConfig.NativeFrameGeneration == null)
            {
                return;
            }
            GUILayout.Space(8f);
            // Compares the bridge's stage text with "reduced" and, on a match, warns why some
            // features may be missing.
            if (NativeBridge.DoorStage == "reduced")
            {
                GUILayout.Label("<color=#FB923C>This start was a reduced one: " + NativeBridge.DoorStageNote + "</color>", m_noteStyle);
            }
            GUILayout.Label("Frame Generation", m_subHeaderStyle);
            DrawRadioRow("Frame Gen:", 110f, GraphicsConfig.NativeFrameGeneration, FrameGenOptions());
            GUILayout.Label(FrameGenStatusText(), m_noteStyle);
            if (GraphicsConfig.NativeFrameGenPreload != null)
            {
                DrawToggle("Frame generation ready at start: no restart to switch it on", GraphicsConfig.NativeFrameGenPreload);
                // Warns when preload is on but its layer did not load this session.
                if (GraphicsConfig.NativeFrameGenPreload.Value && NativeBridge.Loaded && !NativeBridge.FgPresenterLoaded)
                {
                    GUILayout.Label("The frame generation layer is not loaded in this session: it comes with the next game start.", m_noteStyle);
                }
            }

            GraphicsConfig.FrameGenChoice choice = GraphicsConfig.NativeFrameGeneration.Value;
            // True for the two choices the bridge generates itself; the diagnostics below apply
            // only to them.
            bool ownFrameGen = choice == GraphicsConfig.FrameGenChoice.FSR3 || choice == GraphicsConfig.FrameGenChoice.DLSS;
            // The HUD option applies only to the FSR 3 choice.
            if (GraphicsConfig.FrameGenHudless != null && choice == GraphicsConfig.FrameGenChoice.FSR3)
            {
                DrawToggle("Keep the HUD sharp (HUD from real frames; FSR 3 scaler at 100%)", GraphicsConfig.FrameGenHudless);
            }
            if (GraphicsConfig.FrameGenUprightInputs != null && ownFrameGen)
            {
                DrawToggle("Diagnostics: depth + motion upright (leave on; off = the old ghosting)", GraphicsConfig.FrameGenUprightInputs);
            }
            if (GraphicsConfig.FrameGenOldDepthCopy != null && ownFrameGen)
            {
                DrawToggle("Diagnostics: old depth copy (leave off; on = the old ghosting)", GraphicsConfig.FrameGenOldDepthCopy);
            }
            if (GraphicsConfig.FrameGenPlayerMotionVectors != null && ownFrameGen)
            {
                DrawToggle("Diagnostics: own motion vectors for your character", GraphicsConfig.FrameGenPlayerMotionVectors);
            }
            if (ownFrameGen)
            {
                // FrameCapture.Enabled is not a config entry, so the toggle writes to it only when
                // the value changes.
                bool capture = GUILayout.Toggle(FrameCapture.Enabled,
                    string.Format("  Diagnostics: record {0} frames for the developer (while you turn the camera)", 24));
                if (capture != FrameCapture.Enabled)
                {
                    FrameCapture.Enabled = capture;
                }
                if (FrameCapture.Status.Length > 0)
                {
                    GUILayout.Label("    " + FrameCapture.Status, m_subLabelStyle);
                }
            }
        }

        private void DrawRefreshRate()
        {
            // Both entries must exist; otherwise the frame pacing section is left out.
            if (GraphicsConfig.FrameGenLimit == null || GraphicsConfig.HalfRefreshRate == null)
            {
                return;
            }
            GUILayout.Space(8f);
            GUILayout.Label("Frame Pacing", m_subHeaderStyle);
            // The same display-rate based range as on the Basic page.
            DrawIntSlider("Frame Gen Limit (0 = display rate)", GraphicsConfig.FrameGenLimit, 0, Mathf.Max(60, DisplayPacing.DisplayHz), " fps");
            if (GraphicsConfig.FrameGenPacing != null)
            {
                DrawRadioRow("FG Pacing:", 110f, GraphicsConfig.FrameGenPacing,
                    (GraphicsConfig.FrameGenPacingMode.Even2x, "Even 2x", 90f),
                    (GraphicsConfig.FrameGenPacingMode.Fill, "Fill (for a steady frame rate)", 200f));
            }
            DrawToggle("Half refresh rate (the game renders at most half; frame generation fills in the rest)", GraphicsConfig.HalfRefreshRate);
            if (GraphicsConfig.FixUnsupportedResolution != null)
            {
                DrawToggle("Fix a resolution this monitor does not offer (at game start)", GraphicsConfig.FixUnsupportedResolution);
            }
            DrawToggle("FPS HUD on screen", GraphicsConfig.EnableFpsHud);
            GUILayout.Label(DisplayPacing.StatusText(false), m_noteStyle);
            // The last action of the resolution guard is shown only when there is one.
            if (DisplayResolutionGuard.LastAction.Length > 0)
            {
                GUILayout.Label(DisplayResolutionGuard.LastAction, m_noteStyle);
            }
        }

        private static bool IsUsable(int backend)
        {
            // A backend the bridge does not know about counts as not usable.
            NativeBridge.BackendInfo info = NativeBridge.GetBackend(backend);
            return info != null && info.Usable;
        }

        private void DrawPostFxTab()
        {
            GUILayout.Label("Post-Processing & Cinematic Camera", m_headerStyle);

            GUILayout.Label("Camera Controls", m_subHeaderStyle);
            DrawFloatSlider("Camera Field of View (FOV)", GraphicsConfig.CameraFieldOfView, 40f, 110f, " °");
            DrawFloatSlider("Max 3rd-Person Zoom Distance", GraphicsConfig.CameraMaxDistance, 3f, 35f, " m");
            DrawFloatSlider("Screen Shake Intensity", GraphicsConfig.CameraShakeScale, 0f, 2f, " x");
            // The dials above stay drawn in every mode; CameraDials decides how they are applied.
            DrawRadioRow("Camera control:", 150f, GraphicsConfig.CameraControl,
                (GraphicsConfig.CameraControlMode.Auto, "Auto", 80f),
                (GraphicsConfig.CameraControlMode.On, "On", 70f),
                (GraphicsConfig.CameraControlMode.Off, "Off", 70f));
            DrawNote(CameraDials.StatusLine);
            DrawNote("Auto: a value another mod has set stays that mod's (first-person, zoom and camera mods keep working); moving a dial applies it once. On: your dials always win. Off: Graphics Overdrive never touches the camera, and presets leave these dials alone.");

            GUILayout.Space(6f);
            GUILayout.Label("Anti-Aliasing", m_subHeaderStyle);
            // A null label draws no label cell; DrawRadioChoice skips it.
            DrawRadioRow(null, 0f, GraphicsConfig.AAMode,
                (GraphicsConfig.AntiAliasingMode.Off, "Off", 70f),
                (GraphicsConfig.AntiAliasingMode.FXAA, "FXAA", 75f),
                (GraphicsConfig.AntiAliasingMode.TAA, "TAA (Temporal)", 130f));
            DrawToggle("Custom AA Tuning (FXAA preset / TAA parameters)", GraphicsConfig.OverrideAaTuning);
            // With tuning on, FXAA shows its preset row; any other mode, Off included, shows the
            // TAA sliders.
            if (GraphicsConfig.OverrideAaTuning.Value)
            {
                if (GraphicsConfig.AAMode.Value == GraphicsConfig.AntiAliasingMode.FXAA)
                {
                    DrawRadioRow("FXAA Quality:", 120f, GraphicsConfig.FxaaQuality,
                        (AntialiasingModel.FxaaPreset.ExtremePerformance, "XPerf", 88f),
                        (AntialiasingModel.FxaaPreset.Performance, "Perf", 88f),
                        (AntialiasingModel.FxaaPreset.Default, "Default", 88f),
                        (AntialiasingModel.FxaaPreset.Quality, "Quality", 88f),
                        (AntialiasingModel.FxaaPreset.ExtremeQuality, "XQuality", 88f));
                }
                else
                {
                    DrawFloatSlider("TAA Sharpening", GraphicsConfig.TaaSharpen, 0f, 3f, "");
                    DrawFloatSlider("TAA Still-Pixel Blend", GraphicsConfig.TaaStationaryBlending, 0f, 0.99f, "");
                    DrawFloatSlider("TAA Motion Blend (ghosting)", GraphicsConfig.TaaMotionBlending, 0f, 0.99f, "");
                    DrawFloatSlider("TAA Jitter Spread", GraphicsConfig.TaaJitterSpread, 0.1f, 1f, "");
                }
            }

            GUILayout.Space(6f);
            GUILayout.Label("Chromatic Aberration & Motion Blur", m_subHeaderStyle);
            DrawToggle("Override Chromatic Aberration strength", GraphicsConfig.OverrideChromaticAberration);
            // The strength slider appears only while the override is on; the same holds for the
            // motion blur, colour grading and bloom dials below.
            if (GraphicsConfig.OverrideChromaticAberration.Value)
            {
                DrawFloatSlider("Chromatic Aberration", GraphicsConfig.ChromaticAberrationIntensity, 0f, 1f, "");
            }
            DrawToggle("Override Motion Blur", GraphicsConfig.OverrideMotionBlur);
            if (GraphicsConfig.OverrideMotionBlur.Value)
            {
                DrawFloatSlider("Shutter Angle", GraphicsConfig.MotionBlurShutterAngle, 0f, 360f, " °");
                DrawIntSlider("Sample Count", GraphicsConfig.MotionBlurSampleCount, 4, 32, "");
                DrawFloatSlider("Frame Blending", GraphicsConfig.MotionBlurFrameBlending, 0f, 1f, "");
            }

            GUILayout.Space(6f);
            GUILayout.Label("Color Grading & Tonemapping", m_subHeaderStyle);
            DrawToggle("Override Color Grading", GraphicsConfig.OverrideColorGrading);
            if (GraphicsConfig.OverrideColorGrading.Value)
            {
                DrawRadioRow("Tonemapper:", 120f, GraphicsConfig.TonemapperMode,
                    (ColorGradingModel.Tonemapper.ACES, "ACES (Filmic)", 120f),
                    (ColorGradingModel.Tonemapper.Neutral, "Neutral", 100f));
                DrawFloatSlider("Post Exposure", GraphicsConfig.PostExposureEV, -2f, 2f, " EV");
                DrawFloatSlider("Contrast", GraphicsConfig.ColorContrast, 0.5f, 2f, " x");
                DrawFloatSlider("Saturation", GraphicsConfig.ColorSaturation, 0f, 2f, " x");
                DrawFloatSlider("Color Temperature", GraphicsConfig.ColorTemperature, -50f, 50f, " K");
            }

            GUILayout.Space(6f);
            GUILayout.Label("Bloom & Sun Shafts", m_subHeaderStyle);
            DrawToggle("Override Bloom", GraphicsConfig.OverrideBloom);
            if (GraphicsConfig.OverrideBloom.Value)
            {
                DrawFloatSlider("Bloom Intensity", GraphicsConfig.BloomIntensity, 0f, 2f, "");
                DrawFloatSlider("Bloom Threshold", GraphicsConfig.BloomThreshold, 0.1f, 2f, "");
                DrawFloatSlider("Bloom Soft Knee", GraphicsConfig.BloomSoftKnee, 0f, 1f, "");
                DrawFloatSlider("Bloom Radius", GraphicsConfig.BloomRadius, 1f, 7f, "");
            }
            // The sun shaft dials have no override switch and are always drawn.
            DrawFloatSlider("Sun Shafts God-Rays Intensity", GraphicsConfig.SunShaftsIntensity, 0f, 3f, " x");
            DrawFloatSlider("Sun Shafts Blur Radius", GraphicsConfig.SunShaftsBlurRadius, 0.5f, 6f, "");
        }

        private void DrawEngineTab()
        {
            GUILayout.Label("Engine Latency & Streaming", m_headerStyle);
            // The queue accepts 1 to 3 frames unless the entry declares its own range.
            DrawIntSlider("Max Queued Frames (1=Lowest)", GraphicsConfig.MaxQueuedFrames, 1, 3, " frames");
            DrawIntSlider("Async Texture Upload Buffer", GraphicsConfig.AsyncUploadBufferSizeMB, 4, 256, " MB");
            DrawIntSlider("Async Upload Time Slice", GraphicsConfig.AsyncUploadTimeSliceMS, 1, 32, " ms");
            DrawRadioRow("Background Loading:", 150f, GraphicsConfig.BackgroundLoadingPriority,
                (GraphicsConfig.LoadingPriority.Default, "Game", 70f),
                (GraphicsConfig.LoadingPriority.Low, "Low", 70f),
                (GraphicsConfig.LoadingPriority.BelowNormal, "BelowNormal", 105f),
                (GraphicsConfig.LoadingPriority.Normal, "Normal", 70f),
                (GraphicsConfig.LoadingPriority.High, "High", 70f));

            GUILayout.Space(10f);
            GUILayout.Label("Graphics API & GPU Capabilities (read-only)", m_subHeaderStyle);
            // Read-only lines, listed again on every draw.
            foreach (string line in GpuCapabilities.GetLines())
            {
                GUILayout.Label(line, m_noteStyle);
            }
            IReadOnlyList<string> scanLines = GpuCapabilities.HardwareScanLines;
            // The scan lines may be null or empty, and then the section is left out.
            if (scanLines != null && scanLines.Count > 0)
            {
                GUILayout.Space(10f);
                GUILayout.Label("Hardware scan", m_subHeaderStyle);
                foreach (string line in scanLines)
                {
                    GUILayout.Label(line, m_noteStyle);
                }
            }

            GUILayout.Space(10f);
            GUILayout.Label("Other Graphics Mods", m_subHeaderStyle);
            DrawToggle("Exclusive control (Overdrive's values win, doubled effects removed)", GraphicsConfig.ExclusiveControl);
            string otherMods = SettingsGuard.OtherGraphicsMods;
            GUILayout.Label(otherMods.Length > 0
                ? "Also patching the game's graphics code: " + otherMods
                : "No other mod patches the game's graphics code.", m_noteStyle);
            // Each entry names a setting put back and how many times it happened.
            foreach (KeyValuePair<string, int> correction in SettingsGuard.Corrections)
            {
                GUILayout.Label(string.Format("Put back: {0} ({1}x)", correction.Key, correction.Value), m_subLabelStyle);
            }

            GUILayout.Space(10f);
            GUILayout.Label("Diagnostics", m_subHeaderStyle);
            DrawToggle("Verbose Diagnostics Logging", GraphicsConfig.VerboseLogging);
            if (GUILayout.Button("Dump water & terrain shader properties to the BepInEx log", m_btnStyle, GUILayout.Height(26f)))
            {
                WorldSurfaceDials.DumpToLog();
            }

            // A null entry means the native options were not set up, so the whole section is left
            // out.
            if (GraphicsConfig.NativeInject != null)
            {
                GUILayout.Space(10f);
                GUILayout.Label("Native Door (advanced, next game start)", m_subHeaderStyle);
                DrawToggle("Switch on its GPU features (diagnostics: off loads the layer but adds nothing)", GraphicsConfig.NativeInject);
                // The layer log level is a string entry, so the choices are the strings "0", "1"
                // and "2".
                DrawRadioRow("Layer Log:", 150f, GraphicsConfig.NativeLayerLogLevel,
                    ("0", "0 errors", 90f),
                    ("1", "1 normal", 90f),
                    ("2", "2 detail", 90f));
                GUILayout.Label("Device extensions: " + GraphicsConfig.NativeDeviceExtensions.Value, m_noteStyle);
                GUILayout.Label("Features: " + GraphicsConfig.NativeFeatures.Value, m_noteStyle);
                GUILayout.Label("(edit both lists in BepInEx/config/com.weldevex.graphicsoverdrive.cfg, section [Native])", m_subLabelStyle);
            }

            GUILayout.Space(10f);
            GUILayout.Label("Performance HUD & Hotkeys", m_subHeaderStyle);
            DrawToggle("FPS / Performance HUD", GraphicsConfig.EnableFpsHud);
            // Clicking makes OnGUI wait for the next key for this binding.
            DrawKeyRow("HUD Key", GraphicsConfig.FpsHudToggleKey);
            // The HUD layout options appear only while the HUD is on.
            if (GraphicsConfig.EnableFpsHud.Value)
            {
                DrawRadioRow("HUD Corner:", 150f, GraphicsConfig.FpsHudPosition,
                    (GraphicsConfig.HudCorner.TopRight, "Top right", 95f),
                    (GraphicsConfig.HudCorner.TopLeft, "Top left", 90f),
                    (GraphicsConfig.HudCorner.BottomRight, "Bottom right", 110f),
                    (GraphicsConfig.HudCorner.BottomLeft, "Bottom left", 105f));
                DrawToggle("HUD: frame time (ms)", GraphicsConfig.FpsHudShowFrameTime);
                DrawToggle("HUD: 1% / 0.1% lows", GraphicsConfig.FpsHudShowLows);
                DrawToggle("HUD: memory and render scale", GraphicsConfig.FpsHudShowMemory);
                DrawToggle("HUD: VRAM estimate", GraphicsConfig.FpsHudShowVram);
                DrawFloatSlider("HUD Text Scale", GraphicsConfig.FpsHudTextScale, 0.7f, 2f, " x");
                DrawFloatSlider("HUD Background Opacity", GraphicsConfig.FpsHudBackgroundAlpha, 0f, 1f, "");
            }
            // Rebinding this key changes what Update listens for on the next frame.
            DrawKeyRow("Overlay Key (this window)", GraphicsConfig.LiveOverlayToggleKey);

            GUILayout.Space(10f);
            GUILayout.Label("Master Switch", m_subHeaderStyle);
            // Turning this off closes the window on the next Update, and the toggle key stays
            // ignored until the switch is on again.
            DrawToggle("Graphics Overdrive on (off = the game's own values everywhere; this window closes)", GraphicsConfig.MasterEnable);
        }

        /// <summary>A key binding row: clicking the button waits for the next key press.</summary>
        private void DrawKeyRow(string label, ConfigEntry<KeyCode> entry)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, m_labelStyle, GUILayout.Width(230f));
            // Compared by reference, so only the row whose entry is being captured shows the
            // prompt.
            bool capturing = m_keyCapture == entry;
            if (GUILayout.Button(capturing ? "press a key… (Esc cancels)" : entry.Value.ToString(), m_btnStyle,
                    GUILayout.Width(220f), GUILayout.Height(24f)))
            {
                // A second click on the same row cancels the capture; a click on another row moves
                // the capture there.
                m_keyCapture = capturing ? null : entry;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(2f);
        }

        private void DrawRadioRow<T>(string label, float labelWidth, ConfigEntry<T> entry,
            params (T value, string caption, float width)[] options)
        {
            // Wraps a config entry as the current value and a setter, so DrawRadioChoice works for
            // entries and plain values alike.
            DrawRadioChoice(label, labelWidth, entry.Value, v => entry.Value = v, options);
        }

        /// <summary>One labelled row of radio toggles; the pick is applied after the row is drawn.</summary>
        private void DrawRadioChoice<T>(string label, float labelWidth, T current, Action<T> pick,
            params (T value, string caption, float width)[] options)
        {
            GUILayout.BeginHorizontal();
            if (!string.IsNullOrEmpty(label))
            {
                GUILayout.Label(label, m_labelStyle, GUILayout.Width(labelWidth));
            }
            // The pick is collected during drawing and passed on once, after EndHorizontal, so the
            // callback's side effects cannot change this row while it is drawn.
            T picked = current;
            foreach ((T value, string caption, float width) in options)
            {
                bool selected = EqualityComparer<T>.Default.Equals(current, value);
                // GUILayout.Toggle returns true for the selected option too, so !selected keeps it
                // from being picked again; clicking the selected toggle returns false, so a choice
                // cannot be cleared, only replaced.
                if (GUILayout.Toggle(selected, caption, GUILayout.Width(width)) && !selected)
                {
                    picked = value;
                }
            }
            GUILayout.EndHorizontal();
            // The callback runs only for a real change, so entries are not rewritten and their
            // change events do not fire on every redraw.
            if (!EqualityComparer<T>.Default.Equals(picked, current))
            {
                pick(picked);
            }
        }

        private void DrawChoices<T>(string label, float labelWidth, ConfigEntry<T> entry,
            params (T value, string caption, float width)[] options)
        {
            // The config-entry form of DrawChoiceRow, with no inert choices.
            DrawChoiceRow(label, labelWidth, entry.Value, v => entry.Value = v, null, options);
        }

        /// <summary>
        /// One labelled row whose value is picked from a row of plain buttons, the selected one
        /// tinted. Choices marked inert show as labels and cannot be picked.
        /// </summary>
        private void DrawChoiceRow<T>(string label, float labelWidth, T current, Action<T> pick,
            Func<T, bool> inert, params (T value, string caption, float width)[] options)
        {
            GUILayout.BeginHorizontal();
            if (!string.IsNullOrEmpty(label))
            {
                GUILayout.Label(label, m_labelStyle,
                    GUILayout.Width(labelWidth), GUILayout.Height(ChoiceHeight));
            }
            T picked = current;
            foreach ((T value, string caption, float width) in options)
            {
                bool selected = EqualityComparer<T>.Default.Equals(current, value);
                GUIStyle style = selected ? m_choiceOnStyle : m_choiceStyle;
                // Inert choices are drawn as labels in the same style, so they can show as
                // selected but never be clicked.
                if (inert != null && inert(value))
                {
                    GUILayout.Label(caption, style, GUILayout.Height(ChoiceHeight));
                }
                else if (GUILayout.Button(caption, style, GUILayout.Height(ChoiceHeight)) && !selected)
                {
                    picked = value;
                }
            }
            GUILayout.EndHorizontal();
            // As with the radio rows, the pick is applied once, after the row, and only when it
            // changes the value.
            if (!EqualityComparer<T>.Default.Equals(picked, current))
            {
                pick(picked);
            }
        }

        /// <summary>How a value is written back out, independent of the locale.</summary>
        private static string FormatNumber(float value)
        {
            // Up to two decimals, trailing zeros dropped, and always a dot: 220 shows as "220",
            // 0.5 as "0.5", 0.333 as "0.33".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A slider's number field. The typed text is kept in its buffer while the field has the
        /// focus and applied by CommitTypedValue when the focus leaves or Enter is pressed.
        /// </summary>
        private void DrawNumberField(string key, Action<string> commit)
        {
            // A control name unique to each row's key lets GetNameOfFocusedControl tell which
            // number field has the focus.
            string controlName = "num_" + key;
            GUI.SetNextControlName(controlName);
            // Indexes the buffer directly, so the caller must have created it first;
            // DrawFloatSlider and DrawIntRow do that before drawing.
            string edited = GUILayout.TextField(m_sliderTextBuffers[key], m_numInputStyle,
                GUILayout.Width(52f), GUILayout.Height(20f));
            // Every keystroke goes only into the buffer; the setting changes only when
            // CommitTypedValue runs.
            if (edited != m_sliderTextBuffers[key])
            {
                m_sliderTextBuffers[key] = edited;
            }
            // An unfocused field registers nothing and keeps its text until a slider move or a
            // sync replaces it.
            if (GUI.GetNameOfFocusedControl() != controlName)
            {
                return;
            }
            // When the focus jumps straight from one number field to another, the first one's
            // typing is applied before this one takes over.
            if (m_focusedField != key)
            {
                CommitTypedValue(dropFocus: false);
            }
            m_focusedField = key;
            m_focusedCommit = commit;
            // Recorded on each draw while focused, so the checks in DrawWindowContents compare
            // against the field's current id.
            m_focusedControl = GUIUtility.keyboardControl;
            // The field's place is only known outside the layout pass.
            if (Event.current.type != EventType.Layout && Event.current.type != EventType.Used)
            {
                // GetLastRect has no real position during the Layout pass, and none is wanted for
                // a used event. The rect is converted to screen coordinates because the click test
                // in DrawWindowContents uses screen points.
                Rect measured = GUILayoutUtility.GetLastRect();
                m_focusedRect = new Rect(GUIUtility.GUIToScreenPoint(measured.position), measured.size);
            }
        }

        /// <summary>
        /// Applies the focused number field's text through its commit action, optionally taking
        /// the keyboard focus away from it.
        /// </summary>
        private void CommitTypedValue(bool dropFocus)
        {
            // The focus fields are cleared before the commit runs. If setting the value raises
            // GraphicsConfig.OnSettingsChanged, SyncSliderBuffers then sees no focused field and
            // clears every buffer, and the commit rewrites this field's buffer afterwards.
            string field = m_focusedField;
            Action<string> commit = m_focusedCommit;
            m_focusedField = null;
            m_focusedCommit = null;
            // The focus is taken away only if this field still has it, so a control that already
            // took the focus keeps it.
            if (dropFocus && GUIUtility.keyboardControl == m_focusedControl)
            {
                GUIUtility.keyboardControl = 0;
            }
            // Nothing is applied when no field was focused or its buffer no longer exists.
            if (field != null && commit != null && m_sliderTextBuffers.TryGetValue(field, out string text))
            {
                commit(text);
            }
        }

        private static string NumberText(string text)
        {
            // Accepts a comma as the decimal mark, so "1,5" parses as 1.5 under the invariant
            // culture; text such as "1,234.5" becomes "1.234.5" and fails to parse, which leaves
            // the setting unchanged.
            return text.Trim().Replace(',', '.');
        }

        /// <summary>A labelled float slider paired with a live editable number field that exposes exact decimal precision.</summary>
        private void DrawFloatSlider(string label, ConfigEntry<float> entry, float min, float max, string unit)
        {
            // An entry's declared range replaces the passed bounds, so the slider and the typed
            // clamp follow the config's own limits.
            if (entry.Description.AcceptableValues is AcceptableValueRange<float> range)
            {
                min = range.MinValue;
                max = range.MaxValue;
            }

            string key = entry.Definition.Key;
            // The buffer is created only when missing, so typed text survives redraws until a sync
            // or slider move replaces it.
            if (!m_sliderTextBuffers.ContainsKey(key))
            {
                m_sliderTextBuffers[key] = FormatNumber(entry.Value);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(label, m_labelStyle, GUILayout.Width(230f));

            // The slider always shows the setting, not the buffer, so it moves at once when
            // something else changes the value.
            float sliderVal = GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.Width(SliderWidth));
            // The 0.001 tolerance keeps tiny float differences from the slider from rewriting the
            // setting on every draw.
            if (Mathf.Abs(sliderVal - entry.Value) > 0.001f)
            {
                entry.Value = sliderVal;
                m_sliderTextBuffers[key] = FormatNumber(entry.Value);
            }

            // Editable precision text field next to the slider track
            GUILayout.Space(6f);
            DrawNumberField(key, text =>
            {
                // Parsed with the invariant culture, then clamped. For example, with a range of 50
                // to 800, typing "500" sets 500 and "900" sets 800; text that cannot be parsed
                // keeps the old value.
                if (float.TryParse(NumberText(text), NumberStyles.Float, CultureInfo.InvariantCulture, out float typed))
                {
                    entry.Value = Mathf.Clamp(typed, min, max);
                }
                // Writes back what the setting holds, so a clamp shows at once
                m_sliderTextBuffers[key] = FormatNumber(entry.Value);
            });

            GUILayout.Label(unit, m_unitStyle, GUILayout.Width(60f));
            GUILayout.EndHorizontal();
            GUILayout.Space(2f);
        }

        /// <summary>Labelled integer slider paired with a live editable, clean whole-number input field.</summary>
        private void DrawIntSlider(string label, ConfigEntry<int> entry, int min, int max, string unit)
        {
            // The same range rule as for floats: a declared AcceptableValueRange wins over the
            // passed bounds.
            if (entry.Description.AcceptableValues is AcceptableValueRange<int> range)
            {
                min = range.MinValue;
                max = range.MaxValue;
            }

            // The key is the entry's config key, so each setting keeps its own buffer.
            DrawIntRow(label, entry.Definition.Key, () => entry.Value, v => entry.Value = v, min, max, unit);
        }

        /// <summary>An integer slider row backed by an arbitrary accessor (the FPS limit is not a config entry).</summary>
        private void DrawIntRow(string label, string key, Func<int> get, Action<int> set,
            int min, int max, string unit)
        {
            // Read once, so the slider and the change check below compare against the same value.
            int value = get();
            if (!m_sliderTextBuffers.ContainsKey(key))
            {
                // Whole numbers are written with the invariant culture, matching how they are
                // parsed back.
                m_sliderTextBuffers[key] = value.ToString(CultureInfo.InvariantCulture);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(label, m_labelStyle, GUILayout.Width(230f));

            // The slider works in floats and is rounded to the nearest whole number; only a
            // different whole number counts as a change.
            int sliderVal = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(SliderWidth)));
            if (sliderVal != value)
            {
                set(sliderVal);
                // The buffer is refilled through the getter after set, so it shows whatever the
                // setter stored rather than the raw slider value.
                m_sliderTextBuffers[key] = get().ToString(CultureInfo.InvariantCulture);
            }

            GUILayout.Space(6f);
            DrawNumberField(key, text =>
            {
                // Parsed as a double so decimals are accepted, then clamped and rounded. For
                // example, "60.6" becomes 61, and Math.Round's default rounding to even turns
                // "60.5" into 60.
                if (double.TryParse(NumberText(text), NumberStyles.Float, CultureInfo.InvariantCulture, out double typed))
                {
                    set((int)Math.Round(Math.Max((double)min, Math.Min((double)max, typed))));
                }
                // Written back from the getter after every commit attempt, so a clamp or a
                // rejected text shows the real value at once.
                m_sliderTextBuffers[key] = get().ToString(CultureInfo.InvariantCulture);
            });

            GUILayout.Label(unit, m_unitStyle, GUILayout.Width(60f));
            GUILayout.EndHorizontal();
            GUILayout.Space(2f);
        }

        /// <summary>Custom styled toggle switch field.</summary>
        private void DrawToggle(string label, ConfigEntry<bool> entry)
        {
            // The leading spaces separate the label from the toggle box.
            bool val = GUILayout.Toggle(entry.Value, "  " + label);
            // The entry is written only on a change, so its change event does not fire on every
            // redraw.
            if (val != entry.Value)
            {
                entry.Value = val;
            }
        }
    }
}
