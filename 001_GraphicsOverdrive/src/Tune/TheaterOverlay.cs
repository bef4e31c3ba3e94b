/*
 * Draws and drives the Test and Tune overlay: a bottom strip of live frame numbers and tour
 * controls, three panels that slide up from it, and the leave dialogs, all through IMGUI in a
 * virtual coordinate space scaled from the screen. Update watches the host's Up state, resets the
 * UI when the loop starts, runs Leave when it stops, advances the slide clock, reads keys, and
 * switches the game's EventSystem off while the pointer is over the overlay. OnGUI calls
 * DrawFrame. On each Layout event, DrawFrame copies the host's values into one reused Snap and
 * freezes which panel and dialog are shown, so every later pass of that frame draws and hit-tests
 * the same layout. Strip controls write straight back to TuneHost.Current, while Save and Abort go
 * through dialogs that call the host and then show a Working screen. Static hooks (Clock,
 * ScreenSize, Probe, ReadRealInput, TestShift) let tests supply time, screen size, keys and
 * drawing without Unity's input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GraphicsOverdrive.Patches;
using GraphicsOverdrive.Presets;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GraphicsOverdrive.Tune;

/// <summary>
/// The theater chrome for Test and Tune: one bottom strip over the full screen (H hides it), three panels that
/// slide up out of it (Tab = settings drawer, A = Auto-tune, L = the loop table) and the leave dialogs (Esc).
/// Drawn with IMGUI in one screen space: point and click and type, no hotkeys required (B is the only
/// push-and-hold key). Never a gate: whatever it owns goes back to what it was the moment the loop is no longer up.
/// </summary>
public class TheaterOverlay : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
    /// </summary>
    public static TheaterOverlay Instance { get; private set; }

    /// <summary>True while Test and Tune is active and its loop is running.</summary>
    public static bool Up
    {
        get
        {
            // Any exception while reading the host counts as not up, so a missing or failing host
            // turns the overlay off instead of throwing into every caller of Up and
            // BlocksGameInput.
            try
            {
                ITuneHost host = TuneHost.Current;
                return host.IsActive && host.LoopRunning;
            }
            catch (Exception) { return false; }
        }
    }

    // Game input readers ask this one property: while the theater is up, the keys belong to it.
    public static bool BlocksGameInput => Up;

    /// <summary>The shared UI scale.</summary>
    internal static float UiScale(float screenWidth, float screenHeight)
    {
        // Width can only shrink the scale (it is capped at 1) while height can raise it: 1920x1080
        // gives max(1, 1) = 1, 3840x2160 gives max(1, 2) = 2, and 1024x768 gives max(0.8, 0.71) =
        // 0.8, which makes the virtual space 1280 units wide there.
        return Mathf.Max(Mathf.Min(1f, screenWidth / 1280f), screenHeight / 1080f);
    }

    /// <summary>
    /// Margin in virtual units, used around dialogs, around panels and at the strip's left edge.
    /// </summary>
    private const float M = 12f;
    /// <summary>The strip holds three rows of values.</summary>
    internal const float StripHeight = 148f;
    private const float SlideSeconds = 0.25f;      // wholesale time for either a panel or the strip
    private const float HintSeconds = 3f;          // the "H brings the strip back" note, then it fades
    private const float HintFadeSeconds = 0.8f;
    /// <summary>
    /// Panel widths in virtual units; SlotFinalRect clamps each one to the virtual width minus both
    /// margins.
    /// </summary>
    private const float DrawerWidth = 800f;
    private const float AutoTuneWidth = 660f;
    private const float TableWidth = 900f;

    // Clocks: the real ones, and injectable numbers for the tests.
    internal static Func<float> Clock = () => Time.unscaledTime;
    /// <summary>
    /// DrawFrame divides this by UiScale to get VirtualWidth and VirtualHeight.
    /// </summary>
    internal static Func<Vector2> ScreenSize = () => new Vector2(Screen.width, Screen.height);
    /// <summary>Tests only: every drawn control and its text, screen rect and style.</summary>
    internal static Action<string, Rect, string, GUIStyle> Probe;
    /// <summary>Tests only: when false the keys come from calls to KeyEvent instead of the Input system.</summary>
    internal static bool ReadRealInput = true;
    /// <summary>Tests only: draw the picture aimed this many virtual units off-screen, so a control's rectangle
    /// can be found without reimplementing the layout.</summary>
    internal static Vector2 TestShift = Vector2.zero;

    /// <summary>
    /// Shown at the strip's bottom right; the keys it names are the ones ReadKeys polls.
    /// </summary>
    internal const string KeyHints =
        "Tab settings · A Auto-tune · hold B: before · L loop · H hide · Esc";
    /// <summary>
    /// Shown in the strip's third row while Auto-tune is in one of its running states, when the
    /// tour controls are disabled.
    /// </summary>
    internal const string FlyLockedNote = "Auto-tune is flying: stop it to take the controls back.";

    /// <summary>
    /// _slot keeps its value after the panel is closed, so the closing slide still draws that
    /// panel's content until it is fully down.
    /// </summary>
    private enum Slot { None, Drawer, AutoTune, Table }
    /// <summary>
    /// EscAsk is the leave question, Save and Abort are its two paths, Aborted is the restart
    /// notice after an abort, and Working is the wait screen while the host saves or aborts.
    /// </summary>
    private enum Dialog { None, EscAsk, Save, Abort, Aborted, Working }

    /// <summary>
    /// The panel last chosen; only _slotOpen says whether it is meant to be open.
    /// </summary>
    private Slot _slot = Slot.None;
    /// <summary>
    /// The target of the slide: Tick moves _slideLinear toward 1 while this is true and toward 0
    /// while it is false.
    /// </summary>
    private bool _slotOpen;
    private float _slideLinear;                    // 0 closed .. 1 open; eased at draw
    private Dialog _dialog = Dialog.None;
    /// <summary>
    /// Hides both the strip and the panel; dialogs and the before badge still draw.
    /// </summary>
    private bool _hidden;
    /// <summary>
    /// Start of the 3-second hint clock read by HintAlphaAt.
    /// </summary>
    private float _hiddenAt;
    /// <summary>
    /// Mirrors whether HoldBefore(true) has been sent to the host, so ReleaseBHold sends the
    /// matching false only once.
    /// </summary>
    private bool _bHeld;
    /// <summary>
    /// Recomputed at the end of each DrawFrame; while true, KeyEvent ignores every hotkey except
    /// the release of B.
    /// </summary>
    private bool _textFocus;
    /// <summary>
    /// The Up value seen on the previous Update, compared against the current one to spot the loop
    /// starting and ending.
    /// </summary>
    private bool _wasUp;
    /// <summary>
    /// The EventSystem this overlay disabled, or null when it has disabled none; only this one is
    /// re-enabled later.
    /// </summary>
    private EventSystem _blockedEventSystem;
    /// <summary>What was on screen when the last layout event came: the other passes of the frame draw and
    /// hit-test the same layout, so a click is always checked against the rectangle that is drawn.</summary>
    private Dialog _drawDialog = Dialog.None;
    /// <summary>
    /// The panel, its on-screen flag and the hidden flag as captured at the last Layout event, read
    /// by every later pass of the frame.
    /// </summary>
    private Slot _drawSlot = Slot.None;
    private bool _drawSlotOn;
    private bool _drawHidden;

    /// <summary>
    /// Rects from the last draw in virtual units; PointerOverUi hit-tests against them, and tests
    /// read them to find controls.
    /// </summary>
    internal Rect LastStrip;
    internal Rect LastSlot;
    internal Rect LastDialog;
    /// <summary>
    /// Screen size divided by Scale, recomputed every DrawFrame; all layout code places controls in
    /// these units.
    /// </summary>
    internal float VirtualWidth;
    internal float VirtualHeight;

    /// <summary>
    /// Choices in the Save dialog; OpenDialog(Save) puts all four back to their defaults each time
    /// the dialog opens.
    /// </summary>
    private bool _saveAsPreset;
    private bool _saveLink;
    private bool _saveKeep = true;
    private string _saveName = "";
    /// <summary>
    /// Scroll positions of the Save and Abort dialogs' lists.
    /// </summary>
    private Vector2 _changesScroll;
    private Vector2 _biomeScroll;
    /// <summary>
    /// Clock time when the Working dialog opened; Tick measures its timeout from here.
    /// </summary>
    private float _workingAt;
    /// <summary>
    /// The sentence the Working dialog shows, set by whichever of Save or Abort started it.
    /// </summary>
    private string _workingText = "";
    /// <summary>Set once Abort is asked; Leave decides the acknowledgement screen, once the values are back.</summary>
    private bool _aborting;
    /// <summary>
    /// Null until the first DrawFrame, then the same instance is refilled at every Layout pass, so
    /// its arrays and its Frames buffer carry over from frame to frame.
    /// </summary>
    private Snap _snap;

    internal float SlideAmount
    {
        get
        {
            // Smoothstep: soft start, soft stop.
            float t = Mathf.Clamp01(_slideLinear);
            // Examples: a linear 0.25 eases to 0.156, 0.5 stays 0.5, and 0.75 eases to 0.844, so
            // the panel moves slowly at both ends of the slide.
            return t * t * (3f - 2f * t);
        }
    }

    internal bool Hidden => _hidden;
    internal bool BHeld => _bHeld;
    internal bool TextFocused => _textFocus;
    /// <summary>
    /// Reports None while a panel is sliding closed, because it reads _slotOpen and not
    /// SlideAmount.
    /// </summary>
    internal string OpenPanel => _slotOpen ? _slot.ToString() : "None";
    internal string OpenDialogName => _dialog.ToString();
    /// <summary>
    /// Read through Clock, so tests that move Clock see the fade.
    /// </summary>
    internal float HintAlpha => HintAlphaAt(Clock());

    private void Awake()
    {
        Instance = this;
        // Keeps the overlay object alive across scene loads, so state such as a pending Aborted
        // notice outlives a scene change.
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        // Releasing the hold and the EventSystem block here means that destroying the overlay
        // mid-loop leaves neither the before view nor a disabled game UI behind.
        ReleaseBHold();
        ReleaseUiBlock();
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // Up is read once, so the transition check and the rest of Update agree on it within one
        // frame.
        bool up = Up;
        if (up != _wasUp)
        {
            _wasUp = up;
            // A fresh loop always starts with no panel, no dialog and the strip shown; the loop
            // ending runs Leave, which may raise the Aborted notice.
            if (up) ResetUi();
            else Leave();
        }
        if (!up)
        {
            // Every frame without the loop re-enables any EventSystem still held, so the game's UI
            // cannot stay frozen after the loop.
            ReleaseUiBlock();
            return;
        }

        // Tick runs before the keys, so a panel opened by a key this frame starts sliding on the
        // next Tick.
        Tick();

        // The cursor: unlocked and shown while the theater is up, whatever the game asked for. Chased every frame
        // only while the flight is up; let go the moment it ends.
        if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        // Both checks avoid writing the cursor properties when they already have the wanted value.
        if (!Cursor.visible) Cursor.visible = true;

        // With ReadRealInput false the keyboard is ignored and tests call KeyEvent themselves.
        if (ReadRealInput) ReadKeys();
        // Runs after the keys, so a dialog opened by a key this frame already counts as
        // pointer-over-UI.
        UpdateUiBlock();
    }

    /// <summary>
    /// -1 means no previous tick, so the first Tick after a reset moves nothing instead of jumping
    /// by the whole time since the last loop.
    /// </summary>
    private float _lastTick = -1f;

    /// <summary>Back to the start: no panel, no dialog, the strip shown.</summary>
    private void ResetUi()
    {
        // Only layout state is cleared here; the B hold and the EventSystem block are released by
        // Leave and OnDestroy.
        _slot = Slot.None; _slotOpen = false; _slideLinear = 0f;
        _dialog = Dialog.None; _hidden = false; _lastTick = -1f;
    }

    private void Leave()
    {
        // Let go of anything this layer owns (the B hold; UI also closes). The loop's own teardown is the host's.
        ReleaseBHold();
        // Runs before ResetUi, whose dialog reset would otherwise wipe the Aborted notice that
        // Leave is about to set.
        ReleaseUiBlock();
        ResetUi();
        // After an abort the values are back by now. The acknowledgement screen belongs to the one case that has
        // something to say: settings that only come back with a restart. Everything else leaves instantly to the menu.
        if (_aborting && TuneHost.Current.PendingRestartChanges > 0) _dialog = Dialog.Aborted;
        // Cleared in both cases, so a later exit without an abort never shows the notice.
        _aborting = false;
    }

    /// <summary>One frame of time: the panel's slide and the Working dialog's safety end.</summary>
    internal void Tick()
    {
        float now = Clock();
        // The Max with 0 stops a clock that steps backwards (as a test clock can) from moving the
        // slide the wrong way.
        float dt = _lastTick < 0f ? 0f : Mathf.Max(0f, now - _lastTick);
        _lastTick = now;
        // The step is dt divided by 0.25 s: at 60 fps that is about 0.067 per frame, so a panel
        // opens or closes in about 15 frames.
        _slideLinear = Mathf.MoveTowards(_slideLinear, _slotOpen ? 1f : 0f, dt / SlideSeconds);
        // The Working dialog clears itself once more than 20 units of Clock time (TableRow's
        // value) have passed since it opened, even if the host never ends the loop.
        if (_dialog == Dialog.Working && now - _workingAt > TableRow) _dialog = Dialog.None;   // safeguard only
    }

    /// <summary>Keys, with the real Input system. No hotkey is required: every path has a button too.</summary>
    private void ReadKeys()
    {
        // Only Tab, A, B, L, H and Escape are polled, and each one goes through KeyEvent, the same
        // entry point the tests use.
        if (Input.GetKeyDown(KeyCode.Tab)) KeyEvent(KeyCode.Tab, true);
        if (Input.GetKeyDown(KeyCode.A)) KeyEvent(KeyCode.A, true);
        // B is the "before" hold: both the press and the release count.
        if (Input.GetKeyDown(KeyCode.B)) KeyEvent(KeyCode.B, true);
        // Without this release event the before view would stay on after B is let go.
        if (Input.GetKeyUp(KeyCode.B)) KeyEvent(KeyCode.B, false);
        if (Input.GetKeyDown(KeyCode.L)) KeyEvent(KeyCode.L, true);
        if (Input.GetKeyDown(KeyCode.H)) KeyEvent(KeyCode.H, true);
        if (Input.GetKeyDown(KeyCode.Escape)) KeyEvent(KeyCode.Escape, true);
    }

    internal void KeyEvent(KeyCode key, bool down)
    {
        // Keys do nothing while the loop is not up, including an Escape over the Aborted notice
        // shown on the menu.
        if (!Up) return;
        if (key == KeyCode.B)
        {
            // B is the "before" hold: repeated keydowns (a held key) never toggle anything.
            if (!down) { ReleaseBHold(); return; }
            // A new hold is refused while a text field has focus or Auto-tune is running, and
            // _bHeld turns a repeated keydown into a no-op.
            if (_bHeld || _textFocus || AutoRunning()) return;
            _bHeld = true;
            TuneHost.Current.HoldBefore(true);
            return;
        }
        // From here on only presses count, and none while a text field owns the keyboard, so
        // typing a name that contains A or L never toggles a panel.
        if (!down || _textFocus) return;
        switch (key)
        {
            case KeyCode.Tab:
                // The panel keys do nothing under a dialog or while the strip is hidden; a second
                // press of the same key closes its panel through TogglePanel.
                if (_dialog != Dialog.None || _hidden) return;
                TogglePanel(Slot.Drawer);
                break;
            case KeyCode.A:
                if (_dialog != Dialog.None || _hidden) return;
                TogglePanel(Slot.AutoTune);
                break;
            case KeyCode.L:
                if (_dialog != Dialog.None || _hidden) return;
                TogglePanel(Slot.Table);
                break;
            case KeyCode.H:
                // H is ignored under a dialog but works with a panel open; hiding leaves _slotOpen
                // as it was, so the panel returns with the strip.
                if (_dialog != Dialog.None) return;
                _hidden = !_hidden;
                // Restarting the clock at every toggle gives the hint its full 3 seconds each time
                // the strip is hidden.
                _hiddenAt = Clock();
                break;
            case KeyCode.Escape:
                OnEscape();
                break;
        }
    }

    private void OnEscape()
    {
        // Escape steps back one layer per press: hidden strip, then an open dialog, then an open
        // panel, and only then the leave question.
        if (_hidden) { _hidden = false; return; }   // a hidden strip comes back first
        switch (_dialog)
        {
            case Dialog.EscAsk:
            case Dialog.Save:
            case Dialog.Abort:
            case Dialog.Aborted:
                // Clearing keyboardControl takes focus from any dialog text field, so _textFocus
                // turns false at the next draw.
                _dialog = Dialog.None; GUIUtility.keyboardControl = 0; return;
            case Dialog.Working:
                // Escape never closes the Working dialog; only the loop ending or Tick's timeout
                // does.
                return;
        }
        if (_slotOpen) { _slotOpen = false; return; }
        // Reached only with nothing hidden, no dialog and no open panel.
        _dialog = Dialog.EscAsk;
    }

    private void TogglePanel(Slot slot)
    {
        // Pressing the key of the open panel closes it; pressing another panel's key swaps the
        // content at once, because _slideLinear is already at 1 and no slide runs.
        if (_slotOpen && _slot == slot) { _slotOpen = false; return; }
        _slot = slot;
        // Opening sets only the target; Tick does the sliding.
        _slotOpen = true;
    }

    /// <summary>Opens or closes the settings drawer while no dialog is up.</summary>
    public void ToggleDrawer() { if (_dialog == Dialog.None) { _hidden = false; TogglePanel(Slot.Drawer); } }
    /// <summary>Closes the drawer only (the embedded settings window's close button).</summary>
    public void CloseDrawer() { if (_slotOpen && _slot == Slot.Drawer) _slotOpen = false; }

    /// <summary>
    /// Clears _bHeld before calling the host, so a host that throws is logged once and never called
    /// again for this hold.
    /// </summary>
    private void ReleaseBHold()
    {
        if (!_bHeld) return;
        _bHeld = false;
        try { TuneHost.Current.HoldBefore(false); }
        catch (Exception e) { Plugin.LogWarning("[Tune] Could not release the before view: " + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>While Auto-tune measures or searches, the before hold refuses to start.</summary>
    private static bool AutoRunning()
    {
        // Only these four states count as running; in any other state the B hold may start.
        var s = TuneHost.Current.AutoState;
        return s == AutoTuneState.FindingSlowest || s == AutoTuneState.Measuring || s == AutoTuneState.Searching || s == AutoTuneState.Confirming;
    }

    /// <summary>True while the pointer is over the strip, the open panel or a dialog (rects from the last draw).</summary>
    private bool PointerOverUi()
    {
        // Guards the division below; Scale starts at 1 and is set by DrawFrame.
        if (Scale <= 0f) return false;
        // Input.mousePosition counts pixels from the bottom left, so y is flipped and both axes
        // are divided by Scale to reach the top-left virtual units of LastStrip and LastSlot. At
        // scale 2 on a 2160-pixel screen, pixel (200, 2100) becomes (100, 30).
        Vector2 m = new Vector2(Input.mousePosition.x / Scale,
            (Screen.height - Input.mousePosition.y) / Scale);
        // A dialog dims the whole screen, so with one up the pointer counts as over the UI
        // wherever it is.
        if (_dialog != Dialog.None) return true;
        if (_hidden) return false;
        // The panel rect counts only while the panel is at least partly slid out.
        return LastStrip.Contains(m) || (SlideAmount > 0f && LastSlot.Contains(m));
    }

    /// <summary>Stops clicks reaching the game's UI while the pointer is over the theater, restoring whatever it
    /// froze the moment the pointer leaves. Never a trap: when nothing of the theater is under the pointer the
    /// game has its mouse back.</summary>
    private void UpdateUiBlock()
    {
        // Leaving the overlay's area gives the game its UI back at once.
        if (!PointerOverUi()) { ReleaseUiBlock(); return; }
        EventSystem es = EventSystem.current;
        // Only an enabled EventSystem is taken, and only while none is already held, so the one
        // re-enabled later is always the one that was switched off.
        if (es != null && es.enabled && _blockedEventSystem == null)
        {
            es.enabled = false;
            _blockedEventSystem = es;
        }
    }

    private void ReleaseUiBlock()
    {
        // With nothing held this returns at once, which lets Update call it every frame while the
        // loop is down.
        if (_blockedEventSystem == null) return;
        _blockedEventSystem.enabled = true;
        _blockedEventSystem = null;
    }

    // ---- drawing ----------------------------------------------------------------------------------

    private void OnGUI()
    {
        // The acknowledgement of an abort stays over the menu until it is answered.
        if (!Up && _dialog != Dialog.Aborted) return;
        // Runs for every IMGUI event (Layout, Repaint, mouse and key), not once per frame.
        DrawFrame();
    }

    /// <summary>One pass of the picture (the tests draw it too, watching it through <see cref="Probe"/>).</summary>
    internal void DrawFrame()
    {
        Event ev = Event.current;

        // One coordinate space at every resolution the game supports.
        Vector2 screen = ScreenSize();
        // Recomputed each pass, so a change of resolution takes effect at once.
        Scale = UiScale(screen.x, screen.y);
        VirtualWidth = screen.x / Scale;
        VirtualHeight = screen.y / Scale;
        // Styles are built here because their field style copies GUI.skin, which is only usable
        // inside OnGUI.
        EnsureStyles();

        Matrix4x4 previousMatrix = GUI.matrix;
        int previousDepth = GUI.depth;
        // A virtual point p lands at pixel Scale × (p − TestShift), so a test shift moves the
        // whole picture without changing any layout rect.
        GUI.matrix = Matrix4x4.Scale(new Vector3(Scale, Scale, 1f))
            * Matrix4x4.Translate(new Vector3(-TestShift.x, -TestShift.y, 0f));
        // A lower GUI.depth draws over OnGUI callers whose depth is higher.
        GUI.depth = -100;
        try
        {
            // Layout events capture the state; every other pass stays on the captured state, so the drawn
            // controls and the hit-tested ones are the same rectangles no matter what runs between the passes.
            if (ev.type == EventType.Layout || _snap == null)
            {
                // Copying these four fields here means that a key or click between passes changes
                // what is shown only from the next frame's Layout.
                _drawDialog = _dialog;
                _drawSlot = _slot;
                // True while the panel is open and also while it is still sliding closed.
                _drawSlotOn = _slotOpen || SlideAmount > 0f;
                _drawHidden = _hidden;
                // TakeSnapshot reads _drawSlot and _drawDialog, which is why they are captured
                // first.
                _snap = TakeSnapshot();
            }
            // Runs before any control is drawn, so an Enter that ends a name field is used up
            // before the field can see it.
            HandleTextFocusKeys(ev);
            // A dialog takes every control under it: nothing in the strip or the panel may click while one is on
            // screen.
            bool dialogUp = _drawDialog != Dialog.None;
            // Saved so the disabled state set for a dialog is undone for the parts drawn after it.
            bool enabledBefore = GUI.enabled;
            // Without the loop (an abort's acknowledgement over the menu) there is no strip to show.
            if (!_drawHidden && Up)
            {
                // With a dialog up, every strip and panel control is disabled even though both are
                // still drawn under the dialog.
                GUI.enabled = enabledBefore && !dialogUp;
                // The panel is drawn before the strip.
                Guarded("panel", DrawSlot);
                Guarded("strip", DrawStrip);
                GUI.enabled = enabledBefore;
            }
            else
            {
                // Zeroed so PointerOverUi does not hit-test rects from an earlier frame.
                LastSlot = LastStrip = new Rect();
            }
            // The before badge is drawn even while the strip is hidden.
            Guarded("badge", DrawBadge);
            if (_drawHidden) Guarded("hint", DrawHiddenHint);
            // LastDialog is zeroed when no dialog is drawn.
            if (dialogUp) Guarded("dialog", DrawDialog); else LastDialog = new Rect();
            // Runs last, so it reads the focus as it stands after this pass's text fields have
            // handled the event.
            TrackTextFocus();
        }
        finally
        {
            // Restored in finally so another OnGUI drawn after this one never inherits the
            // overlay's scale or depth, even when ExitGUIException leaves early.
            GUI.depth = previousDepth;
            GUI.matrix = previousMatrix;
        }
    }

    /// <summary>A drawing fault is reported and the pass goes on.</summary>
    private void Guarded(string what, Action draw)
    {
        // ExitGUIException is Unity's own signal to end the current IMGUI pass and is passed on;
        // any other fault is reported through PatchGuard, and the remaining parts of the picture
        // still draw.
        try { draw(); }
        catch (ExitGUIException) { throw; }
        catch (Exception e) { PatchGuard.Report("Theater " + what, e); }
    }

    /// <summary>
    /// Control names given with SetNextControlName; IsTextName and the focus handling recognise
    /// fields by these exact strings.
    /// </summary>
    private const string FieldSaveName = "go_save_name";
    private const string FieldTarget = "go_tune_target";
    private const string FieldPresetName = "go_preset_name";

    /// <summary>
    /// True for the three fields drawn here and for the drawer's number fields, which carry the
    /// num_ prefix.
    /// </summary>
    private static bool IsTextName(string name)
        => !string.IsNullOrEmpty(name) && (name == FieldSaveName || name == FieldTarget
            || name == FieldPresetName || name.StartsWith(NumberControlPrefix, StringComparison.Ordinal));

    /// <summary>Which field owns the text keys right now, read in OnGUI.</summary>
    private void TrackTextFocus() => _textFocus = IsTextName(GUI.GetNameOfFocusedControl());

    /// <summary>
    /// Just the fields this class draws itself; number fields belong to LiveTweakOverlay and are
    /// dropped through it.
    /// </summary>
    private static bool OwnField(string name) => name == FieldSaveName || name == FieldTarget || name == FieldPresetName;

    /// <summary>Enter, or a click outside the field, gives the keyboard back; a click outside the drawer drops a
    /// number field's focus.</summary>
    private void HandleTextFocusKeys(Event ev)
    {
        // Uses the focus recorded at the end of the previous pass.
        if (!_textFocus) return;
        string name = GUI.GetNameOfFocusedControl();
        if (name.StartsWith(NumberControlPrefix, StringComparison.Ordinal))
        {
            // _drawerContent is the drawer rect from the last DrawDrawer, so clicks inside the
            // drawer leave number fields to the settings window.
            if (ev.type == EventType.MouseDown && !_drawerContent.Contains(ev.mousePosition))
            {
                LiveTweakOverlay overlay = LiveTweakOverlay.Instance;
                if (overlay != null) overlay.DropNumberFocus();
            }
            return;
        }
        if (!OwnField(name)) return;
        // Enter or keypad Enter gives the keyboard back and is used up, so nothing drawn after
        // this sees it.
        if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
        {
            GUIUtility.keyboardControl = 0;
            _textFocus = false;
            ev.Use();
            return;
        }
        // With no rect recorded yet for this field, any click drops its focus.
        if (ev.type == EventType.MouseDown
            && (!_fieldRects.TryGetValue(name, out Rect rect) || !rect.Contains(ev.mousePosition)))
        {
            GUIUtility.keyboardControl = 0;
            _textFocus = false;
        }
    }

    /// <summary>Alpha of the thin marker over the picture: the note's 3 s (fading over the last 0.8 s), or none.</summary>
    private float HintAlphaAt(float now)
    {
        // Alpha is 0 while the strip is shown.
        if (!_hidden) return 0f;
        float elapsed = now - _hiddenAt;
        // Outside 0..3 s the hint is gone, including a Clock that reads earlier than _hiddenAt.
        if (elapsed < 0f || elapsed >= HintSeconds) return 0f;
        float fadeStart = HintSeconds - HintFadeSeconds;
        // Fading starts at 2.2 s: at 2.6 s the alpha is 1 − 0.4 / 0.8 = 0.5, and at 3 s it is 0.
        return elapsed <= fadeStart ? 1f : 1f - (elapsed - fadeStart) / HintFadeSeconds;
    }

    // ---- dialogs ----------------------------------------------------------------------------------

    private void OpenDialog(Dialog dialog)
    {
        _dialog = dialog;
        // Opening any dialog drops keyboard focus, so a half-typed field elsewhere stops taking
        // keys.
        GUIUtility.keyboardControl = 0;
        if (dialog == Dialog.Save)
        {
            // Each Save opens as Custom with an empty name, no resolution link and the display
            // mode kept.
            _saveAsPreset = false; _saveName = "";
            _saveLink = false; _saveKeep = true;        // the display mode is kept unless unticked
            _changesScroll = _biomeScroll = Vector2.zero;
        }
        else if (dialog == Dialog.Abort) _changesScroll = Vector2.zero;
    }

    private Rect DialogRect(float width, float height)
    {
        // Clamped to the screen minus both margins, then centred: a 700x640 Save dialog on a
        // 1280x720 virtual screen keeps its size and sits at (290, 40).
        width = Mathf.Min(width, VirtualWidth - 2 * M);
        height = Mathf.Min(height, VirtualHeight - 2 * M);
        return new Rect((VirtualWidth - width) * 0.5f, (VirtualHeight - height) * 0.5f, width, height);
    }

    private void DrawDialog()
    {
        // The dim backdrop is drawn only on Repaint, since other passes draw nothing.
        if (Event.current.type == EventType.Repaint)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.50f);
            GUI.DrawTexture(new Rect(0, 0, VirtualWidth, VirtualHeight), Texture2D.whiteTexture);
            GUI.color = prev;
        }
        // Switches on the captured _drawDialog, so a button that changes _dialog this pass does
        // not swap the dialog halfway through a frame.
        switch (_drawDialog)
        {
            case Dialog.EscAsk: DrawEscAsk(); break;
            case Dialog.Save: DrawSave(); break;
            case Dialog.Abort: DrawAbort(); break;
            case Dialog.Aborted: DrawAborted(); break;
            case Dialog.Working: DrawWorking(); break;
        }
    }

    private void DrawEscAsk()
    {
        Rect r = DialogRect(560f, 150f);
        LastDialog = r;
        GUI.Box(r, GUIContent.none, _panelStyle);
        Lbl(new Rect(r.x + 16f, r.y + M, r.width - 32f, 24f), "Leave Test and Tune?", _headStyle);
        Lbl(new Rect(r.x + 16f, r.y + 38f, r.width - 32f, 18f), "Save keeps the settings you tuned. Abort puts everything back.", _smallStyle);
        // Three equal buttons across the inner width minus two 8-unit gaps: (560 − 32 − 16) / 3 ≈
        // 170.7 units each.
        float w = (r.width - 32f - 16f) / 3f;
        float y = r.y + r.height - 54f;
        if (Btn(new Rect(r.x + 16f, y, w, 38f), "Save", true)) OpenDialog(Dialog.Save);
        if (Btn(new Rect(r.x + 16f + w + 8f, y, w, 38f), "Abort")) OpenDialog(Dialog.Abort);
        // Keep testing just closes the question and leaves the loop running.
        if (Btn(new Rect(r.x + 16f + 2f * (w + 8f), y, w, 38f), "Keep testing")) _dialog = Dialog.None;
    }

    private static string Resolution(string displayLabel)
    {
        // A blank label falls back to the words "this resolution".
        if (string.IsNullOrWhiteSpace(displayLabel)) return "this resolution";
        int comma = displayLabel.IndexOf(',');
        // Keeps the text before the first comma: "2560x1440, Fullscreen" becomes "2560x1440"; with
        // no comma the whole label is kept, trimmed.
        return (comma > 0 ? displayLabel.Substring(0, comma) : displayLabel).Trim();
    }

    private static string ChangeLine(TuneChange change, bool reverse)
    {
        string name = TuneMenu.ChangeName(change);
        // The Save dialog lists before → now; the Abort dialog passes reverse, so each line reads
        // now → before, the value the abort brings back.
        string line = reverse ? name + ": " + change.Now + " → " + change.Before : name + ": " + change.Before + " → " + change.Now;
        // Lines for settings that need a restart get a rich-text marker, which the cell style
        // renders because richText is on.
        return change.NeedsRestart ? line + "  <color=#FB923C>(restart)</color>" : line;
    }

    /// <summary>The saved table folded per biome: one row each, averages over the segments, the starting point
    /// and the latest both kept so the dialog shows exactly what was tuned.</summary>
    internal struct BiomeRow
    {
        /// <summary>
        /// A value of 0 in any field means no segment of that biome had a sample for it.
        /// </summary>
        public string Biome;
        public float EntryAvg; public float EntryLow;
        public float NowAvg; public float NowLow;
    }

    /// <summary>
    /// Folds segment rows into one row per biome, in the order each biome first appears.
    /// </summary>
    internal static List<BiomeRow> ByBiome(IReadOnlyList<TuneSegmentRow> rows)
    {
        // The dictionary alone has no order, so this list keeps the order in which biomes first
        // appear.
        List<string> order = new List<string>();
        var acc = new Dictionary<string, float[]>();   // entry sum, entry low sum, entry count, now sum, now low sum, now count
        foreach (TuneSegmentRow row in rows)
        {
            if (row == null) continue;
            string scene = row.Scene ?? "";
            // The biome is the scene label up to the first " · ": "Plains · North" gives "Plains";
            // a label without it is used whole, and an empty result becomes "?".
            int dot = scene.IndexOf(" · ", StringComparison.Ordinal);
            string biome = (dot > 0 ? scene.Substring(0, dot) : scene).Trim();
            if (biome.Length == 0) biome = "?";
            if (!acc.TryGetValue(biome, out float[] sums)) { sums = new float[6]; acc[biome] = sums; order.Add(biome); }
            // Rows with a 0 average have not been flown with those settings and are left out of
            // the count, so they do not pull the average down. Entry rows of 60 and 0 average to
            // 60.
            if (row.EntryAvgFps > 0f)
            {
                sums[0] += row.EntryAvgFps; sums[1] += row.EntryLow1Fps; sums[2]++;
            }
            if (row.NowAvgFps > 0f)
            {
                // Each low is summed over the same rows as its average, so both are divided by one
                // count.
                sums[3] += row.NowAvgFps; sums[4] += row.NowLow1Fps; sums[5]++;
            }
        }
        var result = new List<BiomeRow>();
        foreach (string biome in order)
        {
            float[] s = acc[biome];
            result.Add(new BiomeRow
            {
                Biome = biome,
                EntryAvg = s[2] > 0f ? s[0] / s[2] : 0f, EntryLow = s[2] > 0f ? s[1] / s[2] : 0f,
                NowAvg = s[5] > 0f ? s[3] / s[5] : 0f, NowLow = s[5] > 0f ? s[4] / s[5] : 0f,
            });
        }
        return result;
    }

    /// <summary>Custom names only: built-in names are never saved to a file, and names that sanitise to
    /// nothing cannot be.</summary>
    internal static string NameProblem(string name)
    {
        // Null is treated as empty, and surrounding spaces are ignored.
        string typed = (name ?? "").Trim();
        if (typed.Length == 0) return "Type a name for the preset.";
        // Checked before sanitising, so a built-in name is refused even when it would sanitise to
        // something.
        if (GraphicPresets.IsBuiltInPresetName(typed)) return "That name belongs to a built-in preset. Pick another.";
        if (GraphicPresets.SanitizePresetName(typed).Length == 0) return "That name has no usable letters. Pick another.";
        // An empty string means the name is usable; callers compare its length with 0.
        return "";
    }

    private void DrawSave()
    {
        // Reads the snapshot for display; actions go to the live host.
        Snap s = _snap;
        ITuneHost host = TuneHost.Current;
        Rect r = DialogRect(700f, 640f);
        LastDialog = r;
        GUI.Box(r, GUIContent.none, _panelStyle);
        // GUILayout rects below are relative to this inner area, which is why recorded field rects
        // are shifted by inner.x and inner.y.
        Rect inner = new Rect(r.x + 16f, r.y + M, r.width - 32f, r.height - 2 * M);
        GUILayout.BeginArea(inner);
        try
        {
            GUILayout.Label("Save these settings?", _headStyle);
            GUILayout.Label(s.Changes.Length == 0
                ? "Nothing changed since you entered."
                : "What changes (now → after saving: the values you entered with → the values now)", NoteGui());
            // 18 units per line plus 6, kept between 30 and 150: 3 changes give 60, and 10 or more
            // give 150 with a scroll bar.
            _changesScroll = GUILayout.BeginScrollView(_changesScroll, GUILayout.Height(Mathf.Clamp(s.Changes.Length * 18f + 6f, 30f, 150f)));
            foreach (TuneChange change in s.Changes)
            {
                if (change != null) GUILayout.Label(ChangeLine(change, false), _cellStyle);
            }
            GUILayout.EndScrollView();
            GUILayout.Space(4f);
            GUILayout.Label("Frames per second by biome (average / 1% low), entered with → now", NoteGui());
            // The fold is recomputed on every pass from the snapshot table.
            var byBiome = ByBiome(s.Table);
            _biomeScroll = GUILayout.BeginScrollView(_biomeScroll, GUILayout.Height(Mathf.Clamp(byBiome.Count * 18f + 6f, 30f, 130f)));
            foreach (BiomeRow row in byBiome)
            {
                GUILayout.Label(row.Biome + ":  " + TableCell(row.EntryAvg, row.EntryLow) + "  →  " + TableCell(row.NowAvg, row.NowLow), _cellStyle);
            }
            if (byBiome.Count == 0) GUILayout.Label("The loop has not flown yet.", _cellStyle);
            GUILayout.EndScrollView();

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // The two buttons act as a pair of options: the chosen one is drawn in the highlighted
            // style.
            if (GUILayout.Button("Save as Custom", _saveAsPreset ? _btnStyle : _btnOnStyle, GUILayout.Height(28f), GUILayout.Width(180f))) _saveAsPreset = false;
            if (GUILayout.Button("Save as a new preset", _saveAsPreset ? _btnOnStyle : _btnStyle, GUILayout.Height(28f), GUILayout.Width(180f))) _saveAsPreset = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Preset name:", _labelStyle, GUILayout.Width(100f), GUILayout.Height(26f));
            bool enabledNow = GUI.enabled;
            // The name field can be edited only when saving as a new preset.
            GUI.enabled = enabledNow && _saveAsPreset;
            GUI.SetNextControlName("go_save_name");
            // The field takes at most 32 characters.
            _saveName = GUILayout.TextField(_saveName, 32, _fieldStyle, GUILayout.Width(300f), GUILayout.Height(26f));
            GUI.enabled = enabledNow;
            // GetLastRect has no real rect during Layout, so the field's rect is recorded only on
            // later passes.
            if (Event.current.type != EventType.Layout)
            {
                Rect last = GUILayoutUtility.GetLastRect();
                _fieldRects[FieldSaveName] = new Rect(inner.x + last.x, inner.y + last.y, last.width, last.height);
            }
            GUILayout.EndHorizontal();
            // The name is checked only for a new preset; Save as Custom never has a name problem.
            string problem = _saveAsPreset ? NameProblem(_saveName) : "";
            GUI.enabled = enabledNow && _saveAsPreset && problem.Length == 0;
            // Passing _saveLink && _saveAsPreset clears the link as soon as Custom is chosen, and
            // the toggle stays disabled while the name has a problem.
            _saveLink = GUILayout.Toggle(_saveLink && _saveAsPreset, "  Link it to " + Resolution(s.Display)
                + " (this resolution then uses it)");
            GUI.enabled = enabledNow;
            _saveKeep = GUILayout.Toggle(_saveKeep, "  Keep " + (s.Display.Length > 0 ? s.Display : "this display mode")
                + (_saveKeep ? "" : "  (the old display mode comes back)"));
            GUILayout.FlexibleSpace();

            // Saving waits while the before view is on or Auto-tune runs; the note below says
            // which one.
            bool waiting = s.InTemporary || Running(s.AutoState);
            string wait = waiting
                ? "Waiting for " + (Running(s.AutoState) ? "Auto-tune to finish" : "the before view to end") + "…"
                : problem;
            GUILayout.Label(wait.Length > 0 ? "<color=#E3B49B>" + wait + "</color>" : " ", NoteGui());
            GUILayout.BeginHorizontal();
            // The Save button is disabled while waiting or while the name has a problem, and the
            // click is checked again below.
            GUI.enabled = enabledNow && !waiting && problem.Length == 0;
            bool save = GUILayout.Button("Save", _btnOnStyle, GUILayout.Height(34f));
            GUI.enabled = enabledNow;
            bool cancel = GUILayout.Button("Cancel", _btnStyle, GUILayout.Height(34f));
            GUILayout.EndHorizontal();
            if (save && !waiting && problem.Length == 0)
            {
                TuneSaveOptions options = new TuneSaveOptions
                {
                    PresetName = _saveAsPreset ? _saveName.Trim() : null,
                    LinkToResolution = _saveAsPreset && _saveLink,
                    KeepDisplayMode = _saveKeep,
                };
                _workingText = "Saving your settings and going back to the main menu…";
                // Working is shown before the host is called; if Save throws, the dialog closes
                // and the loop keeps running.
                _dialog = Dialog.Working;
                _workingAt = Clock();
                try { host.Save(options); }
                catch (Exception e) { Plugin.LogWarning("[Tune] Save failed: " + e.GetType().Name + ": " + e.Message); _dialog = Dialog.None; }
            }
            else if (cancel) _dialog = Dialog.None;
        }
        finally
        {
            GUILayout.EndArea();
        }
    }

    private void DrawAbort()
    {
        Snap s = _snap;
        ITuneHost host = TuneHost.Current;
        int count = s.Changes.Length;
        // With no changes the dialog has no list and is drawn shorter.
        Rect r = DialogRect(640f, count == 0 ? 190f : 420f);
        LastDialog = r;
        GUI.Box(r, GUIContent.none, _panelStyle);
        GUILayout.BeginArea(new Rect(r.x + 16f, r.y + M, r.width - 32f, r.height - 2 * M));
        try
        {
            // "Throw away 1 change?" for one, "Throw away 3 changes?" for three.
            GUILayout.Label(count == 0 ? "Leave Test and Tune?" : string.Format("Throw away {0} change{1}?", count, count == 1 ? "" : "s"), _headStyle);
            if (count == 0)
            {
                GUILayout.Label("Nothing changed since you entered. Everything stays as it was.", NoteGui());
            }
            else
            {
                GUILayout.Label("Every value, the display mode and the frame cap go back as they were when you entered. Now → after the abort:", NoteGui());
                _changesScroll = GUILayout.BeginScrollView(_changesScroll, GUILayout.Height(Mathf.Clamp(count * 18f + 6f, 30f, 220f)));
                foreach (TuneChange change in s.Changes)
                {
                    if (change != null) GUILayout.Label(ChangeLine(change, true), _cellStyle);
                }
                GUILayout.EndScrollView();
            }
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            bool abort = GUILayout.Button(count == 0 ? "Leave" : string.Format("Throw away {0} change{1}", count, count == 1 ? "" : "s"), _btnOnStyle, GUILayout.Height(34f));
            bool keep = GUILayout.Button("Keep testing", _btnStyle, GUILayout.Height(34f));
            GUILayout.EndHorizontal();
            if (abort)
            {
                // Working is shown before the host is called; if Abort throws, the dialog closes
                // and _aborting stays false.
                _workingText = "Putting everything back and going to the main menu…";
                _dialog = Dialog.Working;
                _workingAt = Clock();
                try
                {
                    host.Abort();
                    // The values go back only after the fly-by has stopped, so Leave decides the acknowledgement
                    // screen.
                    _aborting = true;
                }
                catch (Exception e) { Plugin.LogWarning("[Tune] Abort failed: " + e.GetType().Name + ": " + e.Message); _dialog = Dialog.None; }
            }
            else if (keep) _dialog = Dialog.None;
        }
        finally
        {
            GUILayout.EndArea();
        }
    }

    private void DrawAborted()
    {
        Snap s = _snap;
        // The count comes from the host's pending-restart number, while the lines come from the
        // restart changes that TakeSnapshot copies while this dialog is drawn.
        int count = s.PendingRestart;
        var lines = TuneMenu.RestartLines(s.Changes);
        // Grows by 18 units per line: 3 lines give a 244-unit dialog, clamped to the screen by
        // DialogRect.
        Rect r = DialogRect(600f, 190f + lines.Count * 18f);
        LastDialog = r;
        GUI.Box(r, GUIContent.none, _panelStyle);
        GUILayout.BeginArea(new Rect(r.x + 16f, r.y + M, r.width - 32f, r.height - 2 * M));
        try
        {
            GUILayout.Label("Aborted. Everything is back.", _headStyle);
            GUILayout.Label(count == 1 ? "1 value that needs a restart goes back at the next start:" : count + " values that need a restart go back at the next start:", NoteGui());
            foreach (string line in lines) GUILayout.Label(line, _cellStyle);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            bool now = GUILayout.Button("Restart now", _btnOnStyle, GUILayout.Height(34f));
            bool later = GUILayout.Button("Later", _btnStyle, GUILayout.Height(34f));
            GUILayout.EndHorizontal();
            // Restart now leaves the dialog up; only Later closes it.
            if (now) { TuneMenu.RestartNowClicked(); }
            else if (later) _dialog = Dialog.None;
        }
        finally
        {
            GUILayout.EndArea();
        }
    }

    private void DrawWorking()
    {
        // The Working dialog has no buttons; it goes away when the loop ends or when Tick's
        // timeout clears it.
        Rect r = DialogRect(520f, 90f);
        LastDialog = r;
        GUI.Box(r, GUIContent.none, _panelStyle);
        Lbl(new Rect(r.x + 16f, r.y + 16f, r.width - 32f, 58f), _workingText, _titleStyle);
    }

    // ---- the strip, panels and the loop table -----------------------------------------------------

    /// <summary>The opening panel's final rect: above the strip, at most 60% of the screen tall.</summary>
    private Rect SlotFinalRect(float width, float stripTop)
    {
        // At most 60% of the screen and never above the top margin: with a 720-unit screen the
        // height is min(432, 560) = 432, so the panel spans 140 to 572.
        float height = Mathf.Min(VirtualHeight * 0.6f, stripTop - M);
        return new Rect(M, stripTop - height, Mathf.Min(width, VirtualWidth - 2 * M), height);
    }

    private void DrawSlot()
    {
        // Read live rather than from the snapshot, so the slide moves smoothly between Layout
        // events.
        float t = SlideAmount;
        // LastSlot is zeroed when no panel is drawn, so PointerOverUi ignores the panel area.
        if (!_drawSlotOn) { LastSlot = new Rect(); return; }
        float stripTop = VirtualHeight - StripHeight;
        float width = _drawSlot == Slot.Drawer ? DrawerWidth : _drawSlot == Slot.AutoTune ? AutoTuneWidth : TableWidth;
        Rect final = SlotFinalRect(width, stripTop);
        // The panel is pushed down by (1 − t) × (height + 2): at t = 0 its top is 2 units below
        // the strip's top, fully outside the clip group.
        Rect rect = new Rect(final.x, final.y + (1f - t) * (final.height + 2f), final.width, final.height);
        LastSlot = rect;
        // The group ends at the strip's top and clips what lies below, so the panel seems to rise
        // out of the strip; it starts at the origin, so coordinates inside stay the same.
        GUI.BeginGroup(new Rect(0f, 0f, VirtualWidth, stripTop));
        try
        {
            GUI.Box(rect, GUIContent.none, _panelStyle);
            switch (_drawSlot)
            {
                case Slot.Drawer: Lbl(new Rect(rect.x + M, rect.y + 4f, rect.width - 24f, 22f), "Settings", _headStyle); break;
                case Slot.AutoTune: Lbl(new Rect(rect.x + M, rect.y + 4f, rect.width - 24f, 22f), "Auto-tune", _headStyle); break;
                default: Lbl(new Rect(rect.x + M, rect.y + 4f, rect.width - 24f, 22f), "The loop", _headStyle); break;
            }
            Lbl(new Rect(rect.xMax - 232f, rect.y + 4f, 220f, 22f), _drawSlot == Slot.Drawer ? "Tab closes" : _drawSlot == Slot.AutoTune ? "A closes" : "L closes", _hintStyle);
            // Content sits below the 30-unit title row and inside 10-unit sides.
            Rect content = new Rect(rect.x + 10f, rect.y + 30f, rect.width - 20f, rect.height - 40f);
            switch (_drawSlot)
            {
                case Slot.Drawer: DrawDrawer(content); break;
                case Slot.AutoTune: DrawAutoTune(content); break;
                case Slot.Table: DrawTable(content); break;
            }
        }
        finally
        {
            GUI.EndGroup();
        }
    }

    /// <summary>The drawer's content rect, kept so a click outside it drops a number field's focus.</summary>
    private Rect _drawerContent;

    /// <summary>The settings drawer: the live settings window drawn inside the panel.</summary>
    private void DrawDrawer(Rect content)
    {
        // Stored on every draw for HandleTextFocusKeys; because the group starts at the origin, it
        // is in the same virtual units as mouse positions.
        _drawerContent = content;
        LiveTweakOverlay overlay = LiveTweakOverlay.Instance;
        if (overlay == null)
        {
            Lbl(content, "The settings window is not available.", _labelStyle);
            return;
        }
        // The settings themselves are drawn by LiveTweakOverlay into this rect.
        overlay.DrawEmbedded(content);
    }

    private GUIStyle _wrapStyle;
    private GUIStyle _noteGui;

    /// <summary>
    /// Built lazily from the base styles on first use and kept afterwards.
    /// </summary>
    private GUIStyle WrapStyle() => _wrapStyle ??= new GUIStyle(_labelStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft };
    private GUIStyle NoteGui() => _noteGui ??= new GUIStyle(_smallStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft };

    /// <summary>
    /// The same four running states as AutoRunning, taking the state from the snapshot instead of
    /// the host.
    /// </summary>
    private static bool Running(AutoTuneState state)
    {
        return state == AutoTuneState.FindingSlowest || state == AutoTuneState.Measuring
            || state == AutoTuneState.Searching || state == AutoTuneState.Confirming;
    }
    /// <summary>
    /// Virtual-space rects of the text fields, keyed by control name, for the click-outside check
    /// in HandleTextFocusKeys.
    /// </summary>
    private readonly Dictionary<string, Rect> _fieldRects = new Dictionary<string, Rect>();

    /// <summary>The control names of the drawer's number fields start with this.</summary>
    private const string NumberControlPrefix = "num_";
    private Vector2 _knobScroll;
    private Vector2 _proposalScroll;

    /// <summary>True while the target field is being typed in: the typed text is kept instead of being
    /// replaced by the current target.</summary>
    private bool _targetEditing;
    /// <summary>
    /// The target field's text, kept across passes so the field shows what is being typed.
    /// </summary>
    private string _targetText = "";

    /// <summary>
    /// One button per entry on the setup page; a button is shown as chosen when the host's cap is
    /// within 1 second of it.
    /// </summary>
    internal static readonly int[] TimeLimitMinutes = { 10, 20, 30, 45, 60 };
    /// <summary>
    /// Typed targets outside 10..1000 fps are not sent to the host.
    /// </summary>
    private const float TargetFieldMin = 10f;
    private const float TargetFieldMax = 1000f;
    /// <summary>
    /// Height kept for the rows above and below the knob list; the list gets the rest, at least 60
    /// units.
    /// </summary>
    private const float KnobListReservedHeight = 262f;

    private void DrawAutoTune(Rect content)
    {
        Snap s = _snap;
        GUILayout.BeginArea(content);
        try
        {
            // Exactly one page is drawn: the progress page while running, the proposal page in
            // Proposal, and the setup page for every other state.
            if (Running(s.AutoState))
            {
                DrawAutoRunning(s);
                return;
            }
            if (s.AutoState == AutoTuneState.Proposal)
            {
                DrawAutoProposal(s, content.width);
                return;
            }
            DrawAutoSetup(s, content);
        }
        finally
        {
            GUILayout.EndArea();
        }
    }

    /// <summary>The wait line: the engine's own estimate, followed by the time limit unless the estimate already
    /// names it.</summary>
    internal static string EstimateLine(string engineText, float limitSeconds)
    {
        // A null estimate counts as empty.
        string text = (engineText ?? "").Trim();
        // If the estimate already mentions the time limit, it is returned unchanged.
        if (text.Contains("time limit")) return text;
        // A 1800 s limit gives 30 min, and anything under 90 s gives 1 min: "About 12 min."
        // becomes "About 12 min. At most 30 min.".
        int minutes = Mathf.Max(1, Mathf.RoundToInt(limitSeconds / 60f));
        return (text.Length > 0 ? text + " " : "")
            + "At most " + minutes.ToString(CultureInfo.InvariantCulture) + " min.";
    }

    /// <summary>The setup page: the target, the time limit, the hold value and the knob locks.</summary>
    private void DrawAutoSetup(Snap s, Rect area)
    {
        ITuneHost host = TuneHost.Current;
        GUILayout.Label("Finds settings that hold your target frame rate. It tries them on the slowest place of the"
            + " loop, and nothing is kept until you press Keep.", WrapStyle());
        // The failure message is shown unless it is the same text as the blocker shown at the
        // bottom of the page.
        if (s.AutoState == AutoTuneState.Failed && s.AutoProgress != s.AutoBlocker)
        {
            GUILayout.Label("<color=#F87171>" + (s.AutoProgress.Length > 0 ? s.AutoProgress : "Auto-tune stopped.") + "</color>", WrapStyle());
        }
        GUILayout.Space(6f);

        float fps = s.Target;
        GUILayout.BeginHorizontal();
        GUILayout.Label("Target:", _labelStyle, GUILayout.Width(60f));
        // A preset button shows as chosen when the target is within half a frame per second of it.
        bool isRefresh = fps > 0f && Mathf.Abs(s.AutoTarget - fps) < 0.5f;
        bool isHalf = fps > 0f && Mathf.Abs(s.AutoTarget - fps * 0.5f) < 0.5f;
        // With no known refresh rate the button still draws but does nothing.
        if (GUILayout.Button(string.Format("Refresh rate ({0} fps)", Mathf.RoundToInt(fps)), isRefresh ? _btnOnStyle : _btnStyle, GUILayout.Height(26f), GUILayout.Width(190f)) && fps > 0f)
            host.AutoTargetFps = fps;
        if (GUILayout.Button(string.Format("Half of it ({0} fps)", Mathf.RoundToInt(fps * 0.5f)), isHalf ? _btnOnStyle : _btnStyle, GUILayout.Height(26f), GUILayout.Width(150f)) && fps > 0f)
            host.AutoTargetFps = Mathf.Round(fps * 0.5f);
        GUILayout.Label("or a number:", _smallStyle, GUILayout.Width(80f));
        // While not being edited, the field mirrors the host's target, rounded to a whole number.
        if (!_targetEditing) _targetText = Mathf.RoundToInt(s.AutoTarget).ToString(CultureInfo.InvariantCulture);
        GUI.SetNextControlName(FieldTarget);
        // The field takes at most 4 characters.
        string typed = GUILayout.TextField(_targetText, 4, _numberStyle, GUILayout.Width(52f), GUILayout.Height(24f));
        if (Event.current.type != EventType.Layout)
        {
            Rect fieldSeen = GUILayoutUtility.GetLastRect();
            _fieldRects[FieldTarget] = new Rect(area.x + fieldSeen.x, area.y + fieldSeen.y, fieldSeen.width, fieldSeen.height);
        }
        // Editing means the field has keyboard focus.
        bool editing = GUI.GetNameOfFocusedControl() == FieldTarget;
        if (typed != _targetText) { _targetText = typed; _targetEditing = true; }
        if (editing)
        {
            _targetEditing = true;
            // Each parsed value in range goes to the host as it is typed: typing 144 sends nothing
            // for "1", then 14, then 144.
            if (float.TryParse(_targetText, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                && value >= TargetFieldMin && value <= TargetFieldMax
                && !Mathf.Approximately(value, s.AutoTarget))
                host.AutoTargetFps = value;
        }
        else if (_targetEditing)
        {
            // Losing focus ends editing, so the next pass shows the host's value again.
            _targetEditing = false;
        }
        GUILayout.Label("fps", _smallStyle, GUILayout.Width(30f));
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Time limit:", _labelStyle, GUILayout.Width(60f));
        foreach (int minutes in TimeLimitMinutes)
        {
            float seconds = minutes * 60f;
            // Compared within 1 s because the cap is stored as seconds.
            if (GUILayout.Button(minutes + " min", Mathf.Abs(s.AutoCap - seconds) < 1f ? _btnOnStyle : _btnStyle, GUILayout.Height(26f), GUILayout.Width(70f)))
                host.AutoCapSeconds = seconds;
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Hold:", _labelStyle, GUILayout.Width(60f));
        if (GUILayout.Button("1% low (strict)", s.Hold == AutoTuneHold.Low1 ? _btnOnStyle : _btnStyle, GUILayout.Height(26f), GUILayout.Width(190f)))
            host.AutoHold = AutoTuneHold.Low1;
        if (GUILayout.Button("Average", s.Hold == AutoTuneHold.Average ? _btnOnStyle : _btnStyle, GUILayout.Height(26f), GUILayout.Width(150f)))
            host.AutoHold = AutoTuneHold.Average;
        GUILayout.EndHorizontal();

        GUILayout.Space(6f);
        GUILayout.Label("It may change these settings. Lock the ones it must leave alone:", _smallStyle);
        // At least 60 units tall even in a short panel.
        _knobScroll = GUILayout.BeginScrollView(_knobScroll, GUILayout.Height(Mathf.Max(60f, area.height - KnobListReservedHeight)));
        for (int i = 0; i < s.Knobs.Length; i++)
        {
            TuneKnob knob = s.Knobs[i];
            // Knobs without an entry are skipped without a row; the index still runs over all
            // knobs, so s.Locked[i] stays matched to s.Knobs[i].
            if (knob?.Entry == null) continue;
            GUILayout.BeginHorizontal();
            // The toggle shows the lock state from the snapshot, which is what the comparison
            // below checks against.
            bool fixedNow = GUILayout.Toggle(s.Locked[i], " Lock", GUILayout.Width(70f));
            GUILayout.Label(knob.Label.Length > 0 ? knob.Label : knob.Entry.Definition.Key, _labelStyle, GUILayout.Width(300f));
            GUILayout.Label(knob.Entry.GetSerializedValue(), _smallStyle);
            GUILayout.EndHorizontal();
            // The host is called only when the toggle differs from the snapshot.
            if (fixedNow != s.Locked[i]) host.SetLocked(knob.Entry.Definition.Section, knob.Entry.Definition.Key, fixedNow);
        }
        if (s.Knobs.Length == 0) GUILayout.Label("No settings to tune yet.", _smallStyle);
        GUILayout.EndScrollView();

        GUILayout.Space(6f);
        GUILayout.Label(EstimateLine(s.AutoEstimateText, s.AutoCap), NoteGui());
        GUILayout.BeginHorizontal();
        // A non-empty blocker is shown in colour next to the Start button.
        if (s.AutoBlocker.Length > 0) GUILayout.Label("<color=#E3B49B>" + s.AutoBlocker + "</color>", NoteGui(), GUILayout.MaxWidth(440f));
        GUILayout.FlexibleSpace();
        bool enabled = GUI.enabled;
        GUI.enabled = enabled && s.AutoBlocker.Length == 0;
        // Start is disabled while anything blocks a run, and the click is checked again on the
        // next line.
        bool go = GUILayout.Button(s.AutoState == AutoTuneState.Failed ? "Start again" : "Start", _btnOnStyle, GUILayout.Height(30f), GUILayout.Width(160f));
        GUI.enabled = enabled;
        if (go && s.AutoBlocker.Length == 0) host.AutoStart();
        GUILayout.EndHorizontal();
    }

    private void DrawAutoRunning(Snap s)
    {
        GUILayout.Label("Auto-tune is running.", _headStyle);
        // With no progress text the state's name is shown.
        GUILayout.Label(s.AutoProgress.Length > 0 ? s.AutoProgress : s.AutoState.ToString(), WrapStyle());
        GUILayout.Label("The fly-by keeps going. Settings switch at the start of a lap and never closer than 3"
            + " seconds apart; the settings that change the picture's brightness switch behind a fade.", NoteGui());
        GUILayout.Space(10f);
        // Stop calls the host; the page switches at the next snapshot, once the state is no longer
        // running.
        if (GUILayout.Button("Stop (back to the settings it started from)", _btnStyle, GUILayout.Height(30f), GUILayout.Width(330f)))
            TuneHost.Current.AutoStop();
    }

    private static string MsText(float ms)
    {
        // Gains under 0.05 ms round to "no gain": 1.26 gives "saves 1.3 ms", −0.3 gives "costs 0.3
        // ms", and 0.04 gives "no gain".
        if (ms >= 0.05f) return "saves " + ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
        if (ms <= -0.05f) return "costs " + (-ms).ToString("0.0", CultureInfo.InvariantCulture) + " ms";
        return "no gain";
    }

    private void DrawAutoProposal(Snap s, float width)
    {
        ITuneHost host = TuneHost.Current;
        GUILayout.Label("Auto-tune found these settings.", _headStyle);
        GUILayout.Label(string.Format("Target {0} fps, {1}, in the slowest place. Nothing is kept until you press Keep.",
            Mathf.RoundToInt(s.AutoTarget), s.Hold == AutoTuneHold.Low1 ? "1% low" : "average"), NoteGui());
        if (s.AutoProgress.Length > 0) GUILayout.Label(s.AutoProgress, NoteGui());
        GUILayout.Space(4f);
        _proposalScroll = GUILayout.BeginScrollView(_proposalScroll);
        GUILayout.Label("Now → After", _titleStyle);
        foreach (AutoTuneRow row in s.Proposal)
        {
            if (row == null) continue;
            GUILayout.BeginHorizontal();
            // The columns take 42% and 28% of the panel width; the gain column gets the rest.
            GUILayout.Label(row.Label.Length > 0 ? row.Label : row.Key, _labelStyle, GUILayout.Width(width * 0.42f));
            GUILayout.Label(row.Now + " → " + row.After, _labelStyle, GUILayout.Width(width * 0.28f));
            // A real gain is drawn in the good colour.
            GUILayout.Label(MsText(row.SavedMs), row.SavedMs >= 0.05f ? GoodStyle() : _smallStyle);
            GUILayout.EndHorizontal();
        }
        if (s.Proposal.Length == 0) GUILayout.Label("No change was needed.", _smallStyle);
        // The measured proof of the claim: what the proposal changes per segment, before → after.
        GUILayout.Space(8f);
        GUILayout.Label("Frames per second (average / 1% low), before → after", _titleStyle);
        foreach (TuneSegmentRow row in s.ProposalFps)
        {
            if (row == null) continue;
            GUILayout.BeginHorizontal();
            // The down triangle marks the slowest segment.
            GUILayout.Label(row.Slowest ? "▼ " + row.Scene : row.Scene, _labelStyle, GUILayout.Width(width * 0.5f));
            GUILayout.Label(TableCell(row.EntryAvgFps, row.EntryLow1Fps) + " → " + TableCell(row.NowAvgFps, row.NowLow1Fps), _labelStyle);
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        GUILayout.Space(6f);
        GUILayout.BeginHorizontal();
        // Keep and Discard only call the host; the page changes at the next snapshot.
        if (GUILayout.Button("Keep", _btnOnStyle, GUILayout.Height(32f))) host.AutoKeep();
        if (GUILayout.Button("Discard", _btnStyle, GUILayout.Height(32f))) host.AutoDiscard();
        GUILayout.EndHorizontal();
    }

    private GUIStyle _good;
    /// <summary>
    /// A copy of the small style in the good colour, built on first use.
    /// </summary>
    private GUIStyle GoodStyle() => _good ??= new GUIStyle(_smallStyle) { normal = { textColor = Good } };

    private Vector2 _tableScroll;
    /// <summary>
    /// Table row height; also reused by Tick's Working timeout and by the hidden hint's height.
    /// </summary>
    private const float TableRow = 20f;

    private void DrawTable(Rect content)
    {
        Snap s = _snap;
        const float slowW = 22f;
        const float valueW = 170f;
        // The name column takes what the marker and the two value columns leave: 880 units of
        // content give 880 − 22 − 340 − 18 = 500.
        float nameW = content.width - slowW - 2f * valueW - 18f;
        // One row per segment: the slow mark, the name, then entered with / now.
        Rect head = new Rect(content.x, content.y, content.width, 22f);
        // Headers sit outside the scroll view, so they stay in place while the rows scroll.
        Lbl(new Rect(head.x + slowW, head.y, nameW, head.height), "Scene", _titleStyle);
        Lbl(new Rect(head.x + slowW + nameW, head.y, valueW, head.height), "Entered with (avg / 1%)", _titleStyle);
        Lbl(new Rect(head.x + slowW + nameW + valueW, head.y, valueW, head.height), "Now (avg / 1%)", _titleStyle);
        // The body leaves 24 units for the header and one row's height for the footer line.
        Rect body = new Rect(content.x, content.y + 24f, content.width, content.height - 24f - TableRow);
        // 16 units are kept for the vertical scroll bar, and the viewport is as tall as the whole
        // table, so the bar matches every row even though only some are drawn.
        Rect viewport = new Rect(0, 0, body.width - 16f, Mathf.Max(body.height, s.Table.Length * TableRow));
        _tableScroll = GUI.BeginScrollView(body, _tableScroll, viewport);
        try
        {
            // Only the rows on screen get controls: the table grows with every lap.
            int first = Mathf.Clamp(Mathf.FloorToInt(_tableScroll.y / TableRow), 0, Mathf.Max(0, s.Table.Length - 1));
            int last = Mathf.Min(s.Table.Length, first + Mathf.CeilToInt(body.height / TableRow) + 2);
            for (int i = first; i < last; i++)
            {
                TuneSegmentRow row = s.Table[i];
                if (row == null) continue;
                // Rows keep their absolute position in the viewport, so skipping the others does
                // not move them.
                float y = i * TableRow;
                var style = row.Slowest ? SlowStyle() : _cellStyle;
                Cell("cell", new Rect(0f, y, slowW, TableRow), row.Slowest ? "▼" : "", style);
                Cell("cell", new Rect(slowW, y, nameW, TableRow), Fit(row.Scene, nameW - 6f, style), style);
                Cell("cell", new Rect(slowW + nameW, y, valueW, TableRow),
                    TableCell(row.EntryAvgFps, row.EntryLow1Fps), style);
                Cell("cell", new Rect(slowW + nameW + valueW, y, valueW, TableRow),
                    TableCell(row.NowAvgFps, row.NowLow1Fps), style);
            }
        }
        finally
        {
            GUI.EndScrollView();
        }
        // The footer is drawn below the scroll view at the bottom of the content.
        Lbl(new Rect(content.x, content.yMax - 18f, content.width, 18f),
            s.Table.Length == 0 ? "The loop has not flown a segment yet."
                : "▼ the slowest place now · \"-\" = not flown with those settings yet", _smallStyle);
    }

    /// <summary>Average / 1% low as one number pair; a segment with no sample yet shows "-" instead of 0/0.</summary>
    private static string TableCell(float avg, float low)
        => avg > 0f ? Mathf.RoundToInt(avg) + " / " + Mathf.RoundToInt(low) : "-";

    private GUIStyle _slow;
    /// <summary>
    /// A copy of the cell style in the bad colour for the slowest row, built on first use.
    /// </summary>
    private GUIStyle SlowStyle() => _slow ??= new GUIStyle(_cellStyle) { normal = { textColor = Bad } };

    private void Cell(string kind, Rect rect, string text, GUIStyle style)
    {
        // Tests see every cell's kind, rect, text and style before it is drawn.
        Probe?.Invoke(kind, rect, text, style);
        GUI.Label(rect, text, style);
    }

    // ---- the snapshot -----------------------------------------------------------------------------

    /// <summary>Everything one frame of drawing reads from the host, copied once per layout pass.</summary>
    internal sealed class Snap
    {
        public float Fps;
        public float FrameMs;
        public float Low1;
        public float Low01;
        public float Target;
        public float VramUsed;
        public float VramBudget;
        public float RtMs;
        public float FgReal;
        public float FgGen;
        public float Speed;
        public int FrameCount;
        public string Biome;
        public string Weather;
        public string Time;
        public string Height;
        public bool Capped;
        public bool Paused;
        public bool Stay;
        public bool Creatures;
        public bool Thunder;
        public bool Before;
        public bool InTemporary;
        public int PendingRestart;
        public AutoTuneState AutoState;
        public float AutoTarget;
        public float AutoEstimate;
        public float AutoCap;
        public AutoTuneHold Hold;
        /// <summary>
        /// A fixed buffer of 1024 frame times that the host fills in place, so a snapshot allocates
        /// no new buffer.
        /// </summary>
        public readonly float[] Frames = new float[1024];
        public string Scene = "";
        public string Display = "";
        public string[] Biomes = Array.Empty<string>();
        public string[] Weathers = Array.Empty<string>();
        public string AutoProgress = "";
        public TuneSegmentRow[] Table = Array.Empty<TuneSegmentRow>();
        public TuneChange[] Changes = Array.Empty<TuneChange>();
        public TuneKnob[] Knobs = Array.Empty<TuneKnob>();
        public bool[] Locked = Array.Empty<bool>();
        public AutoTuneRow[] Proposal = Array.Empty<AutoTuneRow>();
        public TuneSegmentRow[] ProposalFps = Array.Empty<TuneSegmentRow>();
        /// <summary>
        /// Empty means Auto-tune can start; anything else is shown and disables Start.
        /// </summary>
        public string AutoBlocker = "";
        public string AutoEstimateText = "";
    }

    private Snap TakeSnapshot()
    {
        ITuneHost host = TuneHost.Current;
        // Reuses the existing snapshot, so a field that is not refreshed below keeps its value
        // from an earlier snapshot.
        Snap s = _snap ?? new Snap();
        s.Fps = host.Fps;
        s.FrameMs = host.FrameMs;
        s.Low1 = host.Low1Fps;
        s.Low01 = host.Low01Fps;
        s.Target = host.TargetFps;
        // The host's count is clamped to 0..1024, so the graph never reads past the buffer.
        s.FrameCount = Mathf.Clamp(host.CopyFrameTimes(s.Frames), 0, s.Frames.Length);
        host.Vram(out s.VramUsed, out s.VramBudget);
        s.RtMs = host.RtGpuMs;
        host.FrameGen(out s.FgReal, out s.FgGen);
        s.Speed = host.Speed;
        s.Scene = host.SceneLabel ?? "";
        s.Display = host.DisplayLabel ?? "";
        s.Capped = host.CappedAsYouPlay;
        s.Paused = host.Paused;
        s.Stay = host.StayHere;
        s.Creatures = host.Creatures;
        s.Thunder = host.Thunder;
        s.Before = host.ShowingBefore;
        s.InTemporary = host.InTemporary;
        s.PendingRestart = host.PendingRestartChanges;
        s.Biome = host.Biome;
        s.Weather = host.Weather;
        s.Time = host.TimeOfDay;
        s.Height = host.Height;
        // The biome list is copied before the weathers, which depend on it when no biome is
        // picked.
        s.Biomes = ToArray<string>(host.Biomes);
        s.Weathers = WeatherChoices(host, s.Biome, s.Biomes);
        s.AutoState = host.AutoState;
        s.AutoProgress = host.AutoProgress ?? "";
        // The table and the change list are copied only while something on screen shows them.
        s.Table = (_drawSlotOn && _drawSlot == Slot.Table) || _drawDialog == Dialog.Save
            ? ToArray<TuneSegmentRow>(host.Table) : Array.Empty<TuneSegmentRow>();
        // Save and Abort get every change; the Aborted notice gets only the restart changes;
        // otherwise the list is empty.
        s.Changes = _drawDialog == Dialog.Save || _drawDialog == Dialog.Abort
            ? ToArray<TuneChange>(host.Changes()) : _drawDialog == Dialog.Aborted
            ? ToArray<TuneChange>(host.RestartChanges()) : Array.Empty<TuneChange>();
        // Auto-tune values are refreshed only while that panel is on screen, which is the only
        // time DrawAutoTune reads them.
        if (_drawSlotOn && _drawSlot == Slot.AutoTune)
        {
            s.AutoTarget = host.AutoTargetFps;
            s.Hold = host.AutoHold;
            s.AutoEstimate = host.AutoEstimateSeconds();
            s.AutoEstimateText = host.AutoEstimateText() ?? "";
            s.AutoCap = host.AutoCapSeconds;
            s.AutoBlocker = host.AutoBlocker ?? "";
            s.Knobs = ToArray<TuneKnob>(host.Knobs());
            // The lock array is replaced only when the knob count changes.
            if (s.Locked.Length != s.Knobs.Length) s.Locked = new bool[s.Knobs.Length];
            for (int i = 0; i < s.Knobs.Length; i++)
            {
                TuneKnob knob = s.Knobs[i];
                // A knob without an entry counts as unlocked.
                s.Locked[i] = knob?.Entry != null && host.IsLocked(knob.Entry.Definition.Section, knob.Entry.Definition.Key);
            }
            s.Proposal = ToArray<AutoTuneRow>(host.Proposal);
            s.ProposalFps = ToArray<TuneSegmentRow>(host.ProposalFps);
        }
        return s;
    }

    private static T[] ToArray<T>(IReadOnlyList<T> list)
    {
        // Null and empty lists both give an empty array, so drawing code can loop without null
        // checks.
        if (list == null || list.Count == 0) return Array.Empty<T>();
        T[] result = new T[list.Count];
        // Copies element by element into a new array, so the drawing loops in this frame index a
        // fixed array.
        for (int i = 0; i < result.Length; i++) result[i] = list[i];
        return result;
    }

    /// <summary>The weathers of the picked biome, or of every biome (each once) when none is picked.</summary>
    private static string[] WeatherChoices(ITuneHost host, string biome, string[] biomes)
    {
        // A picked biome gets its own weathers; an unknown biome whose list is null gives an empty
        // array.
        if (biome != null) return ToArray<string>(host.WeathersOf(biome));
        List<string> all = new List<string>();
        foreach (string b in biomes)
        {
            IReadOnlyList<string> weathers = host.WeathersOf(b);
            if (weathers == null) continue;
            foreach (string w in weathers)
            {
                // Each weather is added once, in the order first met: biomes with [rain, fog] and
                // [fog, snow] give rain, fog, snow.
                if (!all.Contains(w)) all.Add(w);
            }
        }
        return all.ToArray();
    }

    // ---- the strip itself -------------------------------------------------------------------------

    internal static readonly Dictionary<string, string> Tips = new Dictionary<string, string>
    {
        { "Pause", "Holds the camera still. Nothing is counted while it holds." },
        { "Next", "Flies to the next section at transit speed, with no cut. Pressed several times in a row: that many sections on." },
        { "Stay here", "Circles the current section until you press it again. No cut." },
        { "Biome", "Flies to that biome and circles it. All = the tour goes on." },
        { "Weather", "The weather blends to the pick over 40 s. All = each section's own weather, a different one each round." },
        { "Time", "Time moves smoothly to the picked time and holds there. Tour's own = the tour's schedule." },
        { "Height", "Ground is 4 m over the ground, low flight the tour's own height, high 70 m up." },
        { "Speed", "Flight speed. The numbers count at 1x only, and not while slowing for zones. Auto-tune needs 1x." },
        { "Creatures", "Creatures in the picture (off = the same picture every round)." },
        { "Thunder (lightning flashes)", "Lets lightning weathers into the tour. Lightning flashes the screen; never with the game's Reduce flashing lights on." },
    };

    /// <summary>
    /// Fixed choices for the strip; in the pickers, null stands for All or Tour's own.
    /// </summary>
    private static readonly float[] SpeedChoices = { 0.25f, 0.5f, 1f, 2f, 4f };
    private static readonly string[] TimeChoices = { "morning", "day", "dusk", "night" };
    private static readonly string[] HeightChoices = { "ground", "low-flight", "high" };

    /// <summary>
    /// Every rect of the strip, in virtual units, filled by LayoutStrip; the arrays hold the four
    /// pickers and the five speed buttons.
    /// </summary>
    internal struct StripRects
    {
        public Rect Strip;
        public Rect Fps;
        public Rect FpsCaption;
        public Rect Num1;
        public Rect Num2;
        public Rect Num3;
        public Rect Graph;
        public Rect Scene;
        public Rect Display;
        public Rect Caps;
        public Rect Pause;
        public Rect Next;
        public Rect Stay;
        public Rect SpeedCaption;
        public Rect Creatures;
        public Rect Thunder;
        public Rect Restart;
        public Rect Save;
        public Rect Abort;
        public Rect Progress;
        public Rect Hints;
        public Rect Locked;
        public Rect[] PickerCaption;
        public Rect[] PickerLeft;
        public Rect[] PickerValue;
        public Rect[] PickerRight;
        public Rect[] Speed;
    }

    /// <summary>The strip's layout: the numbers row, the tour controls row, the toggles and leave buttons row,
    /// then the hint line.</summary>
    internal StripRects LayoutStrip(bool restart)
    {
        float width = VirtualWidth;
        float height = VirtualHeight;
        StripRects r = new StripRects
        {
            PickerCaption = new Rect[4], PickerLeft = new Rect[4], PickerValue = new Rect[4], PickerRight = new Rect[4],
            Speed = new Rect[5],
        };
        // The strip spans the full width along the bottom of the virtual screen.
        r.Strip = new Rect(0f, height - StripHeight, width, StripHeight);
        float top = r.Strip.y;
        float row1 = top + 8f;
        float row2 = top + 68f;
        float row3 = top + 98f;
        float row4 = top + 130f;
        const float sceneW = 320f;
        // The scene column is pinned to the right edge, and the graph stretches between x = 480
        // and it.
        float sceneX = width - M - sceneW;
        r.Fps = new Rect(M, row1 - 2f, 150f, 44f);
        r.FpsCaption = new Rect(16f, row1 + 42f, 150f, 14f);
        r.Num1 = new Rect(170f, row1, 300f, 17f);
        r.Num2 = new Rect(170f, row1 + 18f, 300f, 17f);
        r.Num3 = new Rect(170f, row1 + 36f, 300f, 17f);
        const float graphX = 480f;
        // At least 120 units wide, even when the screen leaves less room.
        r.Graph = new Rect(graphX, row1, Mathf.Max(120f, sceneX - 10f - graphX), 54f);
        r.Scene = new Rect(sceneX, row1, sceneW, 34f);
        r.Display = new Rect(sceneX, row1 + 36f, 136f, 22f);
        r.Caps = new Rect(sceneX + 142f, row1 + 36f, sceneW - 142f, 22f);

        float x = M;
        r.Pause = new Rect(x, row2, 62f, 26f);
        x += 68f;
        r.Next = new Rect(x, row2, 54f, 26f);
        x += 60f;
        r.Stay = new Rect(x, row2, 84f, 26f);
        x += 100f;
        // Each picker is a caption, a left arrow, a value box and a right arrow, 188 units in all:
        // the four start at 240, 434, 628 and 822.
        for (int i = 0; i < 4; i++)
        {
            r.PickerCaption[i] = new Rect(x, row2 + 4f, 44f, 18f);
            r.PickerLeft[i] = new Rect(x + 44f, row2, 22f, 26f);
            r.PickerValue[i] = new Rect(x + 66f, row2, 100f, 26f);
            r.PickerRight[i] = new Rect(x + 166f, row2, 22f, 26f);
            // The gap is 6 units between pickers and 16 after the last one.
            x += 188f + (i < 3 ? 6f : 16f);
        }
        // The speed caption starts at 1026; the five 34-unit buttons then end at 1248, inside a
        // 1280-unit width.
        r.SpeedCaption = new Rect(x, row2 + 4f, 40f, 18f);
        x += 40f;
        for (int i = 0; i < 5; i++)
        {
            r.Speed[i] = new Rect(x, row2, 34f, 26f);
            x += 37f;
        }

        x = M;
        r.Creatures = new Rect(x, row3, 94f, 26f);
        x += 100f;
        r.Thunder = new Rect(x, row3, 214f, 26f);
        x += 228f;
        // With no pending restart the restart button gets an empty rect.
        r.Restart = restart ? new Rect(x, row3, 200f, 26f) : new Rect();
        const float lockedX = 554f;
        // The locked note fills the space up to the Save button: width − 760, so 520 units at a
        // 1280-unit width.
        r.Locked = new Rect(lockedX, row3, width - M - 88f - 6f - 88f - M - lockedX, 26f);
        r.Abort = new Rect(width - M - 88f, row3, 88f, 26f);
        r.Save = new Rect(width - M - 88f - 6f - 88f, row3, 88f, 26f);
        r.Hints = new Rect(width - M - 410f, row4, 410f, 14f);
        // The progress line ends 420 units short of the right edge, which leaves room for the key
        // hints.
        r.Progress = new Rect(M, row4, width - 24f - 420f, 14f);
        return r;
    }

    /// <summary>A host key as a label: dashes and underscores become spaces, the first letter is upper case.</summary>
    private static string Pretty(string value, string none = "All")
    {
        // Null or empty gives the fallback word, so null picks read "All" or "Tour's own".
        if (string.IsNullOrEmpty(value)) return none;
        string text = value.Replace('-', ' ').Replace('_', ' ');
        // "low-flight" becomes "Low flight": dashes and underscores turn into spaces, then only
        // the first letter is upper-cased.
        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    private void DrawStrip()
    {
        ITuneHost host = TuneHost.Current;
        Snap s = _snap;
        // The restart button takes room in the third row only when restarts are pending.
        StripRects r = LayoutStrip(s.PendingRestart > 0);
        LastStrip = r.Strip;
        GUI.Box(r.Strip, GUIContent.none, _panelStyle);

        // Frame numbers: readouts of the host's measured rates and spans.
        Color rateColor = s.Target <= 0f || s.Fps >= s.Target * 0.98f ? Good
            : s.Fps >= s.Target * 0.75f ? Warn : Bad;
        // The shared big style's colour is set on every draw, just before the number is drawn with
        // it.
        _bigStyle.normal.textColor = rateColor;
        Lbl(r.Fps, Mathf.RoundToInt(s.Fps).ToString(CultureInfo.InvariantCulture), _bigStyle);
        Lbl(r.FpsCaption, "FPS", _smallStyle);
        Lbl(r.Num1, string.Format("{0} ms · 1% low {1} · 0.1% low {2}",
            s.FrameMs.ToString("0.0", CultureInfo.InvariantCulture), Mathf.RoundToInt(s.Low1), Mathf.RoundToInt(s.Low01)), _labelStyle);
        // Used VRAM shows "-" when the host reports 0; the budget is always printed.
        string perf = "VRAM " + (s.VramUsed > 0f ? s.VramUsed.ToString("0.0", CultureInfo.InvariantCulture) : "-")
            + " / " + s.VramBudget.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        string rt = s.RtMs > 0f ? "RT " + s.RtMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms" : "RT off";
        Lbl(r.Num2, perf + " · " + rt, _labelStyle);
        Lbl(r.Num3, s.FgReal > 0f || s.FgGen > 0f
            ? string.Format("Frame gen {0} real + {1} generated", Mathf.RoundToInt(s.FgReal), Mathf.RoundToInt(s.FgGen))
            : "Frame generation off", _smallStyle);
        DrawGraph(r.Graph, s);
        Lbl(r.Scene, s.Scene.Length > 0 ? s.Scene : "-", _titleStyle);
        Lbl(r.Display, s.Display.Length > 0 ? s.Display : "-", _smallStyle);
        // The caps control shows as on when caps are lifted, and a click flips the host's setting.
        if (Tgl(r.Caps, s.Capped ? "capped as you play" : "frame caps lifted", !s.Capped)) host.CappedAsYouPlay = !s.Capped;

        // While Auto-tune runs, the tour controls are locked.
        bool busy = Running(s.AutoState);
        // Every tour control below is disabled while Auto-tune runs.
        if (Tgl(r.Pause, "Pause", s.Paused, Tips["Pause"], !busy)) host.Paused = !s.Paused;
        if (Btn(r.Next, "Next", false, !busy, Tips["Next"])) host.Next();
        if (Tgl(r.Stay, "Stay here", s.Stay, Tips["Stay here"], !busy)) host.StayHere = !s.Stay;

        // The lambda clears a weather pick that the new biome does not offer, so the weather
        // picker never points at a choice missing from its list.
        DrawPicker(0, r, "Biome", s.Biome, s.Biomes, v => { host.Biome = v;
            // A biome change drops a weather pick the new biome does not have.
            if (v != null && host.Weather != null && !Contains(host.WeathersOf(v), host.Weather)) host.Weather = null; }, !busy,
            v => Pretty(host.BiomeLabel(v), "All"));
        // The weather list follows the biome pick.
        DrawPicker(1, r, "Weather", s.Weather, s.Weathers, v => host.Weather = v, !busy, v => Pretty(host.WeatherLabel(v, s.Biome), "All"));
        // The weather label is looked up for the biome in the snapshot.
        DrawPicker(2, r, "Time", s.Time, TimeChoices, v => host.TimeOfDay = v, !busy, v => Pretty(v, "Tour's own"));
        DrawPicker(3, r, "Height", s.Height, HeightChoices, v => host.Height = v, !busy, v => Pretty(v, "Tour's own"));
        Lbl(r.SpeedCaption, "Speed", _smallStyle);
        for (int i = 0; i < SpeedChoices.Length; i++)
        {
            // The speed that matches the host's speed is drawn highlighted; the labels read 0.25,
            // 0.5, 1, 2 and 4.
            if (Btn(r.Speed[i], SpeedChoices[i].ToString("0.##", CultureInfo.InvariantCulture), Mathf.Approximately(s.Speed, SpeedChoices[i]), !busy, Tips["Speed"]))
                host.Speed = SpeedChoices[i];
        }
        if (Tgl(r.Creatures, "Creatures", s.Creatures, Tips["Creatures"], !busy)) host.Creatures = !s.Creatures;
        if (Tgl(r.Thunder, "Thunder (lightning flashes)", s.Thunder, Tips["Thunder (lightning flashes)"], !busy)) host.Thunder = !s.Thunder;
        if (busy) Lbl(r.Locked, FlyLockedNote, LockedStyle());
        // The restart button appears only while the host has pending restart changes.
        if (s.PendingRestart > 0 && Btn(r.Restart, string.Format("Restart to apply ({0})", s.PendingRestart), true)) host.RestartToApply();
        // Save and Abort in the strip open their dialogs directly, without the Escape question.
        if (Btn(r.Save, "Save")) OpenDialog(Dialog.Save);
        if (Btn(r.Abort, "Abort")) OpenDialog(Dialog.Abort);

        // The bottom line: Auto-tune's progress while it has a state, otherwise the hovered control's tip.
        if (s.AutoState != AutoTuneState.Idle) Lbl(r.Progress, "Auto-tune: " + (s.AutoProgress.Length > 0 ? s.AutoProgress : s.AutoState.ToString()), _smallStyle);
        else if (GUI.tooltip.Length > 0) Lbl(r.Progress, GUI.tooltip, _smallStyle);
        // The key hints are always drawn, whatever the progress line shows.
        Lbl(r.Hints, KeyHints, _hintStyle);
    }

    /// <summary>
    /// Uses string equality; a null list counts as not containing the value.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> list, string value)
    {
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++) if (list[i] == value) return true;
        return false;
    }

    private GUIStyle _lockedStyle;
    private GUIStyle LockedStyle() => _lockedStyle ??= new GUIStyle(_hintStyle) { alignment = TextAnchor.MiddleLeft };

    private void DrawPicker(int index, StripRects r, string caption, string current, IReadOnlyList<string> choices, Action<string> set, bool enabled, Func<string, string> label)
    {
        Lbl(r.PickerCaption[index], caption, _smallStyle);
        // Position 0 stands for null, and position i + 1 for choices[i].
        int count = choices.Count + 1;                 // every choice, plus null (All / Tour's own)
        // A current value not found in the list is treated as null, so the arrows then step from
        // All.
        int at = 0;
        if (current != null)
            for (int i = 0; i < choices.Count; i++) if (choices[i] == current) { at = i + 1; break; }
        // Every caption passed in must be a key of Tips; a missing key throws, and Guarded reports
        // it and ends the strip's drawing for that pass.
        string tip = Tips[caption];
        // Left from null goes to the last choice, left from the first choice goes back to null,
        // and otherwise one back: with three choices, null → choices[2].
        if (Btn(r.PickerLeft[index], "<", false, enabled && choices.Count > 0, tip))
            set(at == 1 ? (string)null : at == 0 ? choices[choices.Count - 1] : choices[at - 2]);
        // Time and Height say "Tour's own" for null; Biome and Weather say "All".
        string text = current == null ? Pretty(null, caption == "Time" || caption == "Height" ? "Tour's own" : "All") : label(current);
        Probe?.Invoke("label", r.PickerValue[index], text, _btnStyle);
        GUI.Box(r.PickerValue[index], GUIContent.none, _panelStyle);
        GUI.Label(r.PickerValue[index], Content(Fit(text, r.PickerValue[index].width - 8f, _labelStyle), tip), CenterLabel());
        // Right from the last choice wraps to null; from null (position 0) it gives choices[0].
        if (Btn(r.PickerRight[index], ">", false, enabled && choices.Count > 0, tip))
            set(at == count - 1 ? (string)null : choices[at]);
    }

    private GUIStyle CenterLabel() => _centerLabel ??= new GUIStyle(_labelStyle) { alignment = TextAnchor.MiddleCenter };

    private GUIStyle _centerLabel;
    /// <summary>
    /// Pixels per virtual unit from UiScale, recomputed each DrawFrame; PointerOverUi divides by
    /// it.
    /// </summary>
    internal float Scale = 1f;

    /// <summary>The graph's gridline sits at the target; its top at 1.1x the worst frame (at least 2x the target),
    /// and no taller than 6x the target (so a light frame in a heavy scene still reads).</summary>
    internal static void GraphScale(float targetFps, float peakMs, out float targetMs, out float topMs)
    {
        // Without a target the grid line sits at 16.7 ms.
        targetMs = targetFps > 0f ? 1000f / targetFps : 16.7f;
        // At a 60 fps target the top is clamped between 33.3 and 100 ms: a 25 ms peak gives 33.3,
        // a 60 ms peak gives 66, and a 120 ms peak gives 100.
        topMs = Mathf.Clamp(peakMs * 1.1f, targetMs * 2f, targetMs * 6f);
    }

    private void DrawGraph(Rect rect, Snap s)
    {
        // The probe is reported on every pass, even though the graph itself is drawn only on
        // Repaint.
        Probe?.Invoke("graph", rect, "", null);
        if (Event.current.type != EventType.Repaint) return;
        GUI.Box(rect, GUIContent.none, _panelStyle);
        float peak = 0f;
        // The peak covers every stored frame, even those too many to show.
        for (int i = 0; i < s.FrameCount; i++) peak = Mathf.Max(peak, s.Frames[i]);
        GraphScale(s.Target, peak, out float targetMs, out float topMs);
        Rect inner = new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f);
        // At most one bar per unit of width, and only the newest frames: a 300-unit graph with
        // 1024 frames shows the latest 300, one unit wide each.
        int shown = Mathf.Min(s.FrameCount, Mathf.Max(1, Mathf.FloorToInt(inner.width)));
        Color prev = GUI.color;
        if (shown > 0)
        {
            float barW = inner.width / shown;
            for (int i = 0; i < shown; i++)
            {
                // Indexes from the end of the buffer, so the newest frame is the rightmost bar.
                float ms = s.Frames[s.FrameCount - shown + i];
                float h = Mathf.Clamp01(ms / topMs) * inner.height;
                // At or under the target the bar is good, up to 1.5 times the target it is a
                // warning, and beyond that it is bad.
                GUI.color = ms <= targetMs ? Good : ms <= targetMs * 1.5f ? Warn : Bad;
                // Bars are at least one unit wide and one unit tall, so a very fast frame still
                // shows.
                GUI.DrawTexture(new Rect(inner.x + i * barW, inner.yMax - h, Mathf.Max(1f, barW), Mathf.Max(1f, h)),
                    Texture2D.whiteTexture);
            }
        }
        // The target gridline (16.7 ms at 60, 33.3 at 30, or the 1000/fps of any other rate): where the bars
        // "are supposed to" end.
        float lineY = inner.yMax - Mathf.Clamp01(targetMs / topMs) * inner.height;
        GUI.color = Gold;
        GUI.DrawTexture(new Rect(inner.x, lineY, inner.width, 1f), Texture2D.whiteTexture);
        GUI.color = prev;
        // The target label sits just above the line, but never above the graph's top.
        GUI.Label(new Rect(inner.xMax - 90f, Mathf.Max(inner.y, lineY - 14f), 88f, 14f),
            s.Target.ToString("0", CultureInfo.InvariantCulture) + " fps", HintRight());
    }

    private GUIStyle _hintRight;
    /// <summary>
    /// A smaller copy of the hint style in gold, for the graph's target label, built on first use.
    /// </summary>
    private GUIStyle HintRight() => _hintRight ??= new GUIStyle(_hintStyle) { fontSize = 10, normal = { textColor = Gold } };

    private void DrawBadge()
    {
        // The badge depends only on the snapshot's Before flag, so it also draws while the strip
        // is hidden.
        if (_snap == null || !_snap.Before) return;
        Rect r = new Rect(VirtualWidth * 0.5f - 190f, M, 380f, 30f);
        Probe?.Invoke("label", r, "The settings you entered with", _badgeStyle);
        GUI.Label(r, "The settings you entered with", _badgeStyle);
    }

    private void DrawHiddenHint()
    {
        // The hint draws only while HintAlphaAt is above 0, so it is gone 3 seconds after the
        // strip is hidden.
        float alpha = HintAlphaAt(Clock());
        if (alpha <= 0f) return;
        Color prev = GUI.color;
        // Tinting GUI.color fades the label, and the previous colour is restored afterwards.
        GUI.color = new Color(1f, 1f, 1f, alpha);
        Rect r = new Rect(M, VirtualHeight - 30f, 220f, TableRow);
        Probe?.Invoke("label", r, "H shows the strip", _smallStyle);
        GUI.Label(r, "H shows the strip", _smallStyle);
        GUI.color = prev;
    }

    // ---- visual style (gold on dark panels) -------------------------------------------------------

    private static readonly Color Gold = new Color(0.96f, 0.82f, 0.35f);
    /// <summary>
    /// The palette: Good, Warn and Bad colour the numbers, graph bars and markers; the others
    /// colour text.
    /// </summary>
    private static readonly Color Parchment = new Color(0.94f, 0.90f, 0.82f);
    private static readonly Color AntiqueGold = new Color(0.78f, 0.66f, 0.40f);
    private static readonly Color Good = new Color(0.40f, 0.88f, 0.56f);
    private static readonly Color Warn = new Color(0.98f, 0.66f, 0.28f);
    private static readonly Color Bad = new Color(0.96f, 0.36f, 0.36f);
    private static readonly Color Dim = new Color(0.62f, 0.56f, 0.44f);

    private GUIStyle _panelStyle;
    private GUIStyle _labelStyle;
    private GUIStyle _smallStyle;
    private GUIStyle _bigStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _headStyle;
    private GUIStyle _btnStyle;
    private GUIStyle _btnOnStyle;
    private GUIStyle _hintStyle;
    private GUIStyle _fieldStyle;
    private GUIStyle _numberStyle;
    private GUIStyle _badgeStyle;
    private GUIStyle _cellStyle;
    /// <summary>
    /// Textures made by Bordered; EnsureStyles rebuilds everything when the panel texture is gone.
    /// </summary>
    private Texture2D m_texPanel;
    private Texture2D m_texButton;
    private Texture2D m_texHover;
    private Texture2D m_texActive;
    private Texture2D m_texField;
    private Texture2D m_texBadge;

    private static Texture2D Bordered(Color fill, Color border)
    {
        // An 8x8 texture with a 1-pixel border; the 2-pixel RectOffset borders in EnsureStyles
        // keep that edge from stretching while the middle scales.
        const int size = 8;
        // HideAndDontSave keeps the texture out of the scene and out of scene unloads; point
        // filtering keeps the edge sharp when the texture is stretched.
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = (x == 0 || y == 0 || x == size - 1 || y == size - 1) ? border : fill;
        t.SetPixels(pixels);
        // Apply uploads the pixels to the GPU texture; before it, nothing set here shows.
        t.Apply();
        return t;
    }

    private void EnsureStyles()
    {
        // The Unity null check on m_texPanel also catches a texture destroyed by the engine, which
        // triggers a full rebuild.
        if (_panelStyle != null && m_texPanel != null) return;
        m_texPanel = Bordered(new Color(0.015f, 0.015f, 0.025f, 0.94f), new Color(0.85f, 0.68f, 0.28f, 0.55f));
        m_texButton = Bordered(new Color(0.05f, 0.06f, 0.09f, 0.95f), new Color(0.85f, 0.68f, 0.28f, 0.40f));
        m_texHover = Bordered(new Color(0.10f, 0.12f, 0.18f, 0.98f), new Color(0.96f, 0.82f, 0.35f, 0.9f));
        m_texActive = Bordered(new Color(0.16f, 0.14f, 0.08f, 0.98f), new Color(0.96f, 0.82f, 0.35f, 1f));
        m_texField = Bordered(new Color(0.04f, 0.04f, 0.06f, 0.97f), new Color(0.85f, 0.68f, 0.28f, 0.55f));
        m_texBadge = Bordered(new Color(0.10f, 0.08f, 0.02f, 0.96f), new Color(0.96f, 0.82f, 0.35f, 1f));

        _panelStyle = new GUIStyle { border = new RectOffset(2, 2, 2, 2) };
        _panelStyle.normal.background = m_texPanel;

        _labelStyle = Text(12, Parchment, FontStyle.Normal, TextAnchor.MiddleLeft);
        _smallStyle = Text(11, AntiqueGold, FontStyle.Normal, TextAnchor.MiddleLeft);
        _hintStyle = Text(11, Dim, FontStyle.Normal, TextAnchor.MiddleRight);
        _bigStyle = Text(38, Good, FontStyle.Bold, TextAnchor.MiddleLeft);
        _titleStyle = Text(13, Gold, FontStyle.Bold, TextAnchor.UpperLeft);
        _titleStyle.wordWrap = true;
        _headStyle = Text(14, Gold, FontStyle.Bold, TextAnchor.MiddleLeft);
        _cellStyle = Text(11, Parchment, FontStyle.Normal, TextAnchor.MiddleLeft);
        _badgeStyle = Text(14, Gold, FontStyle.Bold, TextAnchor.MiddleCenter);
        _badgeStyle.border = new RectOffset(2, 2, 2, 2);
        _badgeStyle.normal.background = m_texBadge;

        _btnStyle = Text(11, Parchment, FontStyle.Bold, TextAnchor.MiddleCenter);
        _btnStyle.normal.background = m_texButton;
        _btnStyle.hover.background = m_texHover;
        _btnStyle.active.background = m_texActive;
        _btnStyle.hover.textColor = Gold;
        _btnStyle.active.textColor = Gold;
        _btnStyle.border = new RectOffset(2, 2, 2, 2);
        _btnStyle.padding = new RectOffset(4, 4, 2, 2);
        // The on-style copies the button and uses the active texture and gold text in its normal
        // and hover states, so a chosen option looks pressed.
        _btnOnStyle = new GUIStyle(_btnStyle);
        _btnOnStyle.normal.background = m_texActive;
        _btnOnStyle.hover.background = m_texActive;
        _btnOnStyle.normal.textColor = Gold;
        _btnOnStyle.hover.textColor = Gold;

        // Starts from the skin's text field so caret and selection behaviour stay; only looks and
        // font size change.
        _fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
        // All eight states get the same texture and text colour, so the field looks alike whatever
        // its state, apart from the gold text set next for focus.
        foreach (var state in new[] { _fieldStyle.normal, _fieldStyle.hover, _fieldStyle.active, _fieldStyle.focused, _fieldStyle.onNormal, _fieldStyle.onHover, _fieldStyle.onActive, _fieldStyle.onFocused })
        {
            state.background = m_texField;
            state.textColor = Parchment;
        }
        _fieldStyle.focused.textColor = Gold;
        _fieldStyle.border = new RectOffset(2, 2, 2, 2);
        _fieldStyle.padding = new RectOffset(5, 5, 2, 2);
        // The number style is the field style with centred text, used for the target field.
        _numberStyle = new GUIStyle(_fieldStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
    }

    private static GUIStyle Text(int size, Color color, FontStyle fontStyle, TextAnchor anchor)
    {
        // Rich text is on so the <color> tags in dialog lines render, and clipping cuts text at
        // the control's edge.
        return new GUIStyle
        {
            fontSize = size,
            fontStyle = fontStyle,
            alignment = anchor,
            richText = true,
            clipping = TextClipping.Clip,
            normal = { textColor = color },
        };
    }

    private void Lbl(Rect rect, string text, GUIStyle style)
    {
        // Tests see every label's kind, rect, text and style before it is drawn.
        Probe?.Invoke("label", rect, text, style);
        GUI.Label(rect, text, style);
    }

    /// <summary>
    /// One clickable button. <paramref name="tip"/> is what hovering the control shows below the strip.
    /// </summary>
    private bool Btn(Rect rect, string text, bool on = false, bool enabled = true, string tip = null)
    {
        bool was = GUI.enabled;
        // Disabled here when either the surrounding state or the argument says so, and put back
        // afterwards so the next control is not affected.
        GUI.enabled = was && enabled;
        Probe?.Invoke("button", rect, text, on ? _btnOnStyle : _btnStyle);
        bool clicked = GUI.Button(rect, tip == null ? new GUIContent(text) : Content(text, tip), on ? _btnOnStyle : _btnStyle);
        GUI.enabled = was;
        // A click on a disabled control never counts, whatever GUI.Button returned.
        return clicked && enabled;
    }

    private GUIContent Content(string text, string tip)
    {
        // Keyed by text and tooltip joined by a control character, so each pair gets one
        // GUIContent that is reused on every pass.
        string key = text + "\u0001" + tip;
        // The cache grows by one entry for each new pair, such as the picker values that change as
        // the tour moves.
        if (!m_contents.TryGetValue(key, out GUIContent content)) m_contents[key] = content = new GUIContent(text, tip);
        return content;
    }

    /// <summary>
    /// A toggle is a button drawn in the on style while on; the caller flips the host value when it
    /// returns true.
    /// </summary>
    private bool Tgl(Rect rect, string text, bool on, string tip = null, bool enabled = true) => Btn(rect, text, on, enabled, tip);
    private readonly Dictionary<string, GUIContent> m_contents = new Dictionary<string, GUIContent>();

    private static string Fit(string text, float width, GUIStyle style)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Text that already fits is returned unchanged.
        if (style.CalcSize(new GUIContent(text)).x <= width) return text;
        string cut = text;
        while (cut.Length > 1 && style.CalcSize(new GUIContent(cut + "…")).x > width) cut = cut.Substring(0, cut.Length - 1);
        return cut + "…";
    }
}
