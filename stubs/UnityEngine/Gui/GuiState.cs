// Stand-in for the Unity engine: the IMGUI state of one OnGUI pass (event, ids, focus, groups, layout cursor, scripted click and typing, screen lines).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    internal static class GuiState
    {
        // ---- event and control ids ----
        internal static Event Current;
        internal static int IdBase;
        internal static int IdCounter;
        internal static string NextControlName;
        internal static readonly Dictionary<int, string> ControlNames = new Dictionary<int, string>();
        internal static int KeyboardControl;
        internal static int HotControl;

        // ---- drawing state ----
        internal static bool Enabled = true;
        internal static Color Color = new Color(1f, 1f, 1f, 1f);
        internal static int Depth;
        internal static Matrix4x4 Matrix = Matrix4x4.identity;
        internal static string Tooltip = "";
        internal static GUISkin Skin;

        // ---- screen lines of the frame being drawn ----
        internal static readonly List<string> Lines = new List<string>();

        // ---- the mouse, in GUI screen pixels (y down from the top) ----
        internal static Vector2 ScreenMouse;

        // ---- the scripted click of this frame ----
        internal static string ClickText;          // what the script asked for, null when no click is pending
        internal static bool Locating;             // the Layout pass before the MouseDown looks for the target
        internal static int LocateRank;            // best rank found so far (lower is better)
        internal static string TargetLabel;        // label of the located control
        internal static int TargetOccurrence;      // which control with that label (0 = the first)
        internal static Vector2 TargetPoint;       // its centre on the screen
        internal static bool PressArmed;           // MouseDown went to the target; MouseUp fires it
        internal static readonly Dictionary<string, int> LabelSeen = new Dictionary<string, int>();

        // ---- coordinate groups (areas, windows, groups, scroll views) ----
        private static readonly List<Vector2> s_origins = new List<Vector2>();
        internal static Vector2 Origin = new Vector2(0f, 0f);

        // ---- layout ----
        internal sealed class LayoutGroup
        {
            public bool Horizontal;
            public float X, Y, Width, Height;   // in the current coordinate space
            public float CursorX, CursorY;      // advance along the group
            public float Extent;                // size across the group
            public bool OwnsOrigin;             // an area or scroll view: ends with its coordinate group
            public Rect ScrollRect;             // the rect reserved for a scroll view in its parent
        }
        private static readonly List<LayoutGroup> s_groups = new List<LayoutGroup>();
        internal static Rect LastRect;

        /// <summary>Clears everything (the host's Reset between runs).</summary>
        internal static void ResetAll()
        {
            Current = null;
            IdBase = IdCounter = 0;
            NextControlName = null;
            ControlNames.Clear();
            KeyboardControl = HotControl = 0;
            Enabled = true;
            Color = new Color(1f, 1f, 1f, 1f);
            Depth = 0;
            Matrix = Matrix4x4.identity;
            Tooltip = "";
            Skin = null;
            Lines.Clear();
            ScreenMouse = new Vector2(0f, 0f);
            ClickText = null;
            Locating = false;
            TargetLabel = null;
            PressArmed = false;
            LabelSeen.Clear();
            s_origins.Clear();
            Origin = new Vector2(0f, 0f);
            s_groups.Clear();
            LastRect = new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>Starts one behaviour's OnGUI call: fresh ids, the whole screen as the layout root.</summary>
        internal static void BeginPass(int idBase, Event ev)
        {
            Current = ev;
            IdBase = idBase;
            IdCounter = 0;
            NextControlName = null;
            Enabled = true;
            Color = new Color(1f, 1f, 1f, 1f);
            Matrix = Matrix4x4.identity;
            Tooltip = "";
            s_origins.Clear();
            Origin = new Vector2(0f, 0f);
            s_groups.Clear();
            s_groups.Add(new LayoutGroup { X = 0f, Y = 0f, Width = Screen.width, Height = Screen.height });
            LastRect = new Rect(0f, 0f, 0f, 0f);
        }

        internal static bool IsRepaint => Current != null && Current.type == EventType.Repaint;

        // ---- ids and names ----

        internal static int NextId()
        {
            int id = IdBase + (++IdCounter);
            if (NextControlName != null)
            {
                ControlNames[id] = NextControlName;
                NextControlName = null;
            }
            else
            {
                ControlNames.Remove(id);
            }
            return id;
        }

        internal static string NameOf(int id) => id != 0 && ControlNames.TryGetValue(id, out string name) ? name : "";

        // ---- coordinates ----

        internal static void PushOrigin(Vector2 offset)
        {
            s_origins.Add(Origin);
            Origin = new Vector2(Origin.x + offset.x, Origin.y + offset.y);
        }

        internal static void PopOrigin()
        {
            if (s_origins.Count == 0) return;
            Origin = s_origins[s_origins.Count - 1];
            s_origins.RemoveAt(s_origins.Count - 1);
        }

        /// <summary>A point of the current group on the screen (through GUI.matrix: scale and translation).</summary>
        internal static Vector2 ToScreen(Vector2 p)
        {
            float x = p.x + Origin.x, y = p.y + Origin.y;
            Matrix4x4 m = Matrix;
            return new Vector2(m.m00 * x + m.m01 * y + m.m03, m.m10 * x + m.m11 * y + m.m13);
        }

        /// <summary>A screen point in the current group's coordinates.</summary>
        internal static Vector2 FromScreen(Vector2 s)
        {
            Matrix4x4 m = Matrix;
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (Math.Abs(det) < 1e-12f) return new Vector2(s.x - Origin.x, s.y - Origin.y);
            float dx = s.x - m.m03, dy = s.y - m.m13;
            float x = (m.m11 * dx - m.m01 * dy) / det;
            float y = (-m.m10 * dx + m.m00 * dy) / det;
            return new Vector2(x - Origin.x, y - Origin.y);
        }

        internal static Vector2 LocalMouse => FromScreen(ScreenMouse);

        // ---- layout ----

        private static LayoutGroup Top => s_groups.Count > 0 ? s_groups[s_groups.Count - 1] : null;

        private static void EnsureRoot()
        {
            if (s_groups.Count == 0)
                s_groups.Add(new LayoutGroup { X = 0f, Y = 0f, Width = Screen.width, Height = Screen.height });
        }

        /// <summary>Places one control of the given natural size at the running cursor of the current group.</summary>
        internal static Rect Reserve(Vector2 natural, GUIStyle style, GUILayoutOption[] options, bool stretchWidth)
        {
            EnsureRoot();
            LayoutGroup g = Top;
            RectOffset margin = style != null ? style.margin : null;
            float ml = margin != null ? margin.left : 0f, mr = margin != null ? margin.right : 0f;
            float mt = margin != null ? margin.top : 0f, mb = margin != null ? margin.bottom : 0f;

            float width = -1f, height = -1f;
            float minW = 0f, maxW = float.MaxValue, minH = 0f, maxH = float.MaxValue;
            bool? expandW = null;
            if (options != null)
            {
                foreach (GUILayoutOption o in options)
                {
                    if (o == null) continue;
                    switch (o.kind)
                    {
                        case GUILayoutOption.Kind.Width: width = o.value; break;
                        case GUILayoutOption.Kind.Height: height = o.value; break;
                        case GUILayoutOption.Kind.MinWidth: minW = o.value; break;
                        case GUILayoutOption.Kind.MaxWidth: maxW = o.value; break;
                        case GUILayoutOption.Kind.MinHeight: minH = o.value; break;
                        case GUILayoutOption.Kind.MaxHeight: maxH = o.value; break;
                        case GUILayoutOption.Kind.ExpandWidth: expandW = o.value != 0f; break;
                    }
                }
            }
            if (width < 0f && style != null && style.fixedWidth > 0f) width = style.fixedWidth;
            if (width < 0f)
            {
                bool stretch = expandW ?? (stretchWidth && (style == null || style.stretchWidth));
                float available = g.Horizontal ? g.Width - g.CursorX : g.Width;
                width = stretch && !g.Horizontal ? available - ml - mr : natural.x;
                if (expandW == true && g.Horizontal) width = Math.Max(natural.x, available - ml - mr);
            }
            width = Math.Max(minW, Math.Min(maxW, width));
            if (height < 0f && style != null && style.fixedHeight > 0f) height = style.fixedHeight;
            if (height < 0f) height = natural.y;
            height = Math.Max(minH, Math.Min(maxH, height));

            Rect r = Place(g, width, height, ml, mr, mt, mb);
            LastRect = r;
            return r;
        }

        private static Rect Place(LayoutGroup g, float width, float height, float ml, float mr, float mt, float mb)
        {
            Rect r;
            if (g.Horizontal)
            {
                r = new Rect(g.X + g.CursorX + ml, g.Y + mt, width, height);
                g.CursorX += ml + width + mr;
                g.Extent = Math.Max(g.Extent, mt + height + mb);
            }
            else
            {
                r = new Rect(g.X + ml, g.Y + g.CursorY + mt, width, height);
                g.CursorY += mt + height + mb;
                g.Extent = Math.Max(g.Extent, ml + width + mr);
            }
            return r;
        }

        internal static void Space(float pixels)
        {
            EnsureRoot();
            LayoutGroup g = Top;
            if (g.Horizontal) g.CursorX += pixels; else g.CursorY += pixels;
        }

        /// <summary>Opens a row at the cursor of the current group.</summary>
        internal static void BeginRow(GUILayoutOption[] options)
        {
            EnsureRoot();
            LayoutGroup parent = Top;
            float x = parent.Horizontal ? parent.X + parent.CursorX : parent.X;
            float y = parent.Horizontal ? parent.Y : parent.Y + parent.CursorY;
            float w = parent.Horizontal ? parent.Width - parent.CursorX : parent.Width;
            float h = parent.Horizontal ? parent.Height : parent.Height - parent.CursorY;
            if (options != null)
                foreach (GUILayoutOption o in options)
                {
                    if (o == null) continue;
                    if (o.kind == GUILayoutOption.Kind.Width) w = o.value;
                    else if (o.kind == GUILayoutOption.Kind.Height) h = o.value;
                }
            s_groups.Add(new LayoutGroup { Horizontal = true, X = x, Y = y, Width = w, Height = h });
        }

        internal static void EndRow()
        {
            if (s_groups.Count <= 1) return;
            LayoutGroup g = Top;
            s_groups.RemoveAt(s_groups.Count - 1);
            LayoutGroup parent = Top;
            float w = g.Horizontal ? g.CursorX : g.Extent;
            float h = g.Horizontal ? g.Extent : g.CursorY;
            if (!parent.Horizontal) w = Math.Max(w, g.Width);
            LastRect = Place(parent, w, h, 0f, 0f, 0f, 0f);
        }

        /// <summary>Opens a new coordinate group with its own layout column (GUILayout.BeginArea, a window's contents).</summary>
        internal static void BeginArea(Rect rect, RectOffset padding)
        {
            PushOrigin(new Vector2(rect.x, rect.y));
            s_groups.Add(new LayoutGroup
            {
                X = padding != null ? padding.left : 0f,
                Y = padding != null ? padding.top : 0f,
                Width = rect.width - (padding != null ? padding.horizontal : 0f),
                Height = rect.height - (padding != null ? padding.vertical : 0f),
                OwnsOrigin = true,
            });
        }

        internal static void EndArea()
        {
            // Rows left open inside the area close with it.
            while (s_groups.Count > 1 && !Top.OwnsOrigin) s_groups.RemoveAt(s_groups.Count - 1);
            if (s_groups.Count > 1) s_groups.RemoveAt(s_groups.Count - 1);
            PopOrigin();
        }

        /// <summary>A layout scroll view: a rect in the current group, then a column scrolled by the position.</summary>
        internal static void BeginScrollArea(Vector2 scroll, GUILayoutOption[] options)
        {
            EnsureRoot();
            LayoutGroup parent = Top;
            float remaining = parent.Horizontal ? parent.Height : parent.Height - parent.CursorY;
            if (float.IsInfinity(remaining) || remaining <= 0f) remaining = 200f;
            Rect r = Reserve(new Vector2(parent.Horizontal ? 200f : parent.Width, remaining), null, options, true);
            PushOrigin(new Vector2(r.x - scroll.x, r.y - scroll.y));
            s_groups.Add(new LayoutGroup
            {
                X = 0f, Y = 0f, Width = r.width, Height = float.PositiveInfinity,
                OwnsOrigin = true, ScrollRect = r,
            });
        }

        internal static void EndScrollArea()
        {
            while (s_groups.Count > 1 && !Top.OwnsOrigin) s_groups.RemoveAt(s_groups.Count - 1);
            Rect r = Top.ScrollRect;
            if (s_groups.Count > 1) s_groups.RemoveAt(s_groups.Count - 1);
            PopOrigin();
            LastRect = r;
        }

        // ---- text ----

        /// <summary>The text a style shows: rich-text tags are not printed when the style reads them.</summary>
        internal static string Shown(string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (style == null || !style.richText || text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i && IsTag(text.Substring(i + 1, end - i - 1)))
                    {
                        i = end + 1;
                        continue;
                    }
                }
                sb.Append(text[i]);
                i++;
            }
            return sb.ToString();
        }

        private static bool IsTag(string inner)
        {
            string t = inner.StartsWith("/", StringComparison.Ordinal) ? inner.Substring(1) : inner;
            int eq = t.IndexOf('=');
            string name = (eq >= 0 ? t.Substring(0, eq) : t).Trim().ToLowerInvariant();
            return name == "b" || name == "i" || name == "color" || name == "size" || name == "material" || name == "quad";
        }

        internal static string Quote(string text) => "\"" + (text ?? "").Replace("\n", "\\n").Replace("\r", "") + "\"";

        internal static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Records one screen line in the Repaint pass.</summary>
        internal static void Record(string line)
        {
            if (!IsRepaint) return;
            if (!Enabled) line += " (disabled)";
            Lines.Add(line);
        }

        internal static void TrackTooltip(Rect rect, GUIContent content)
        {
            if (content == null || string.IsNullOrEmpty(content.tooltip)) return;
            if (rect.Contains(LocalMouse)) Tooltip = content.tooltip;
        }

        // ---- the scripted click ----

        /// <summary>
        /// One button or toggle: during the Layout pass before a scripted click it offers itself as the target
        /// (an exact label before a partial one, an enabled control before a disabled one); the MouseDown pass
        /// presses the target and the MouseUp pass releases it, which is the one pass that reports the click.
        /// </summary>
        internal static bool Clickable(int id, Rect rect, string label)
        {
            Event ev = Current;
            if (ev == null || ClickText == null) return false;
            label = label ?? "";
            int seen = LabelSeen.TryGetValue(label, out int n) ? n : 0;
            LabelSeen[label] = seen + 1;

            if (Locating && ev.type == EventType.Layout)
            {
                if (label.IndexOf(ClickText, StringComparison.Ordinal) < 0) return false;
                int rank = (label.Trim() == ClickText.Trim() ? 0 : 1) + (Enabled ? 0 : 2);
                if (rank < LocateRank)
                {
                    LocateRank = rank;
                    TargetLabel = label;
                    TargetOccurrence = seen;
                    TargetPoint = ToScreen(rect.center);
                }
                return false;
            }
            if (TargetLabel == null || label != TargetLabel || seen != TargetOccurrence) return false;
            if (ev.type == EventType.MouseDown)
            {
                if (!Enabled) return false;
                HotControl = id;
                PressArmed = true;
                ev.Use();
                return false;
            }
            if (ev.type == EventType.MouseUp && PressArmed)
            {
                PressArmed = false;
                HotControl = 0;
                if (!Enabled) return false;
                ev.Use();
                return true;
            }
            return false;
        }

        /// <summary>A text field: the scripted typing replaces its text when it has the keyboard, or when nothing has
        /// it and this is the first field drawn in the typing pass.</summary>
        internal static string TextField(int id, Rect rect, string text, int maxLength)
        {
            Event ev = Current;
            if (ev == null || ev.typed == null || ev.type != EventType.KeyDown || !Enabled) return text;
            if (KeyboardControl == 0) KeyboardControl = id;
            if (KeyboardControl != id) return text;
            string typed = ev.typed;
            if (maxLength > 0 && typed.Length > maxLength) typed = typed.Substring(0, maxLength);
            ev.Use();
            return typed;
        }
    }
}
