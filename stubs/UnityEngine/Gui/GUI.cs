// Stand-in for the Unity engine: IMGUI controls with explicit rects; each drawn control records one screen line and buttons answer the scripted click.
using System;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled
        {
            get => GuiState.Enabled;
            set => GuiState.Enabled = value;
        }

        public static Color color
        {
            get => GuiState.Color;
            set => GuiState.Color = value;
        }

        public static int depth
        {
            get => GuiState.Depth;
            set => GuiState.Depth = value;
        }

        public static Matrix4x4 matrix
        {
            get => GuiState.Matrix;
            set => GuiState.Matrix = value;
        }

        public static GUISkin skin => GuiState.Skin ??= GUISkin.CreateDefault();

        /// <summary>The tooltip of the control under the mouse, drawn earlier in this pass.</summary>
        public static string tooltip
        {
            get => GuiState.Tooltip ?? "";
        }

        public static void SetNextControlName(string name) => GuiState.NextControlName = name;

        /// <summary>The name given to the control that has the keyboard, or "".</summary>
        public static string GetNameOfFocusedControl() => GuiState.NameOf(GuiState.KeyboardControl);

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            GuiState.TrackTooltip(position, content);
            string shown = GuiState.Shown(content != null ? content.text : "", style);
            if (shown.Length > 0) GuiState.Record("Label " + GuiState.Quote(shown));
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GuiState.TrackTooltip(position, content);
            string shown = GuiState.Shown(content != null ? content.text : "", style);
            // A box with no text is a backdrop, like a drawn texture: it prints nothing.
            if (shown.Length > 0) GuiState.Record("Box " + GuiState.Quote(shown));
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GuiState.NextId();
            string shown = GuiState.Shown(content != null ? content.text : "", style);
            GuiState.TrackTooltip(position, content);
            GuiState.Record("Button " + GuiState.Quote(shown));
            return GuiState.Clickable(id, position, shown);
        }

        /// <summary>Draws a texture tinted by GUI.color; it prints no line.</summary>
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>A window: its title is recorded, then its function draws the contents inside the rect.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            GuiState.Record("Window " + GuiState.Quote(GuiState.Shown(text, style)));
            GuiState.BeginArea(clientRect, style != null ? style.padding : null);
            bool wasEnabled = GuiState.Enabled;
            try
            {
                func?.Invoke(id);
            }
            finally
            {
                GuiState.EndArea();
                GuiState.Enabled = wasEnabled;
            }
            return clientRect;
        }

        /// <summary>The title strip a player drags the window by; the script never drags, so the window stays.</summary>
        public static void DragWindow(Rect position) { }

        public static void BeginGroup(Rect position) => GuiState.PushOrigin(new Vector2(position.x, position.y));

        public static void EndGroup() => GuiState.PopOrigin();

        /// <summary>A scrolled group: the view rect is drawn at the position, moved by the scroll offset.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            GuiState.PushOrigin(new Vector2(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y));
            return scrollPosition;
        }

        public static void EndScrollView() => GuiState.PopOrigin();
    }

    public static class GUIUtility
    {
        /// <summary>Id of the control that has the keyboard (0: none).</summary>
        public static int keyboardControl
        {
            get => GuiState.KeyboardControl;
            set => GuiState.KeyboardControl = value;
        }

        /// <summary>Id of the control the mouse holds (0: none).</summary>
        public static int hotControl
        {
            get => GuiState.HotControl;
        }

        public static string systemCopyBuffer { get; set; } = "";

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GuiState.ToScreen(guiPoint);
    }

    /// <summary>Thrown to leave the GUI pass at once; the driver ends the pass quietly.</summary>
    public sealed class ExitGUIException : Exception
    {
    }
}
