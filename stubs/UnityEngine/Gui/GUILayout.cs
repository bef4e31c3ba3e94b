// Stand-in for the Unity engine: automatic-layout IMGUI controls placed by a running cursor; each records one screen line in the Repaint pass.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        private static Rect Place(GUIContent content, GUIStyle style, GUILayoutOption[] options, bool stretch)
        {
            Vector2 natural = style.CalcSize(content);
            Rect r = GuiState.Reserve(natural, style, options, stretch);
            // A wrapping style grows to the lines its width gives, unless a height is fixed.
            if (style.wordWrap && !HasHeight(options) && style.fixedHeight <= 0f)
            {
                float h = style.CalcHeight(content, r.width);
                if (h > r.height)
                {
                    GuiState.Space(h - r.height);
                    r = new Rect(r.x, r.y, r.width, h);
                    GuiState.LastRect = r;
                }
            }
            return r;
        }

        private static bool HasHeight(GUILayoutOption[] options)
        {
            if (options == null) return false;
            foreach (GUILayoutOption o in options)
                if (o != null && o.kind == GUILayoutOption.Kind.Height) return true;
            return false;
        }

        // ---- labels ----

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = Place(content, style, options, true);
            GUI.Label(r, content, style);
        }

        // ---- buttons and toggles ----

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = Place(content, style, options, true);
            return GUI.Button(r, content, style);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, new GUIContent(text), GUI.skin.toggle, options);

        /// <summary>A check box: the scripted click flips it in the pass that reports the click.</summary>
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Vector2 natural = style.CalcSize(content);
            // Room for the box in front of the text.
            Rect r = GuiState.Reserve(new Vector2(natural.x + 18f, System.Math.Max(natural.y, 16f)), style, options, true);
            int id = GuiState.NextId();
            string shown = GuiState.Shown(content != null ? content.text : "", style);
            GuiState.TrackTooltip(r, content);
            GuiState.Record("Toggle " + GuiState.Quote(shown) + " = " + (value ? "True" : "False"));
            return GuiState.Clickable(id, r, shown) ? !value : value;
        }

        // ---- text fields ----

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);

        /// <summary>A one-line field: it shows the text given, or what the script typed into it.</summary>
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            text ??= "";
            Rect r = GuiState.Reserve(style.CalcSize(new GUIContent(text.Length > 0 ? text : " ")), style, options, true);
            int id = GuiState.NextId();
            string result = GuiState.TextField(id, r, text, maxLength);
            string name = GuiState.NameOf(id);
            GuiState.Record("TextField " + GuiState.Quote(name) + " = " + result
                + (GuiState.KeyboardControl == id ? " (focused)" : ""));
            return result;
        }

        // ---- sliders ----

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => HorizontalSlider(value, leftValue, rightValue, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);

        /// <summary>A slider: the script does not drag, so it answers the value it was given.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            GuiState.Reserve(new Vector2(100f, slider.fixedHeight > 0f ? slider.fixedHeight : 12f), slider, options, true);
            GuiState.NextId();
            GuiState.Record("HorizontalSlider = " + GuiState.Number(value));
            return value;
        }

        // ---- spacing and groups ----

        public static void Space(float pixels) => GuiState.Space(pixels);

        /// <summary>Flexible room; the running cursor gives it no size.</summary>
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiState.BeginRow(options);

        public static void EndHorizontal() => GuiState.EndRow();

        public static void BeginArea(Rect screenRect) => GuiState.BeginArea(screenRect, null);

        public static void EndArea() => GuiState.EndArea();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GuiState.BeginScrollArea(scrollPosition, options);
            // The position always comes back unchanged because this stub takes no scroll input.
            // Unity returns it moved after the user drags the bars or turns the wheel.
            return scrollPosition;
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            // The two bar flags and the three styles are ignored here and no scroll bars are
            // drawn. Unity uses them to decide when to show the bars and how to style them and the
            // background.
            GuiState.BeginScrollArea(scrollPosition, options);
            return scrollPosition;
        }

        public static void EndScrollView() => GuiState.EndScrollArea();
    }

    public static class GUILayoutUtility
    {
        /// <summary>The rect of the last control (or group) laid out.</summary>
        public static Rect GetLastRect() => GuiState.LastRect;

        public static Rect GetRect(float width, float height) => GuiState.Reserve(new Vector2(width, height), null, null, false);
    }
}
