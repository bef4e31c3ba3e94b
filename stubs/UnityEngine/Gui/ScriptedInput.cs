// Stand-in for the Unity engine: keyboard, mouse and screen driven by the example's script, and the driver that runs OnGUI with the frame's events.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class ScriptedInput
    {
        private enum Kind { Press, Hold, Release, Click, Type }

        private struct Entry
        {
            public Kind Kind;
            public KeyCode Key;
            public string Text;
        }

        /// <summary>One GUI event of the frame, in the order the script asked for it.</summary>
        internal struct Planned
        {
            public EventType Type;
            public KeyCode Key;
            public char Character;
            public string Typed;
            public string Click;
        }

        private static readonly List<Entry> s_pending = new List<Entry>();
        private static readonly List<Planned> s_events = new List<Planned>();
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_releaseNext = new HashSet<KeyCode>();
        private static string[] s_screen = new string[0];

        /// <summary>Down in the next frame, up in the frame after.</summary>
        public static void PressKey(KeyCode key) => s_pending.Add(new Entry { Kind = Kind.Press, Key = key });

        /// <summary>Down in the next frame and held until ReleaseKey.</summary>
        public static void HoldKey(KeyCode key) => s_pending.Add(new Entry { Kind = Kind.Hold, Key = key });

        public static void ReleaseKey(KeyCode key) => s_pending.Add(new Entry { Kind = Kind.Release, Key = key });

        /// <summary>Clicks, in the next frame, the button or toggle whose label contains the text (an exact label first).</summary>
        public static void Click(string labelPart) => s_pending.Add(new Entry { Kind = Kind.Click, Text = labelPart ?? "" });

        /// <summary>Types the text, in the next frame, into the text field that has the keyboard, or the next one drawn.</summary>
        public static void Type(string text) => s_pending.Add(new Entry { Kind = Kind.Type, Text = text ?? "" });

        /// <summary>Every control drawn in the last frame, one line each: kind, label, value.</summary>
        public static IReadOnlyList<string> ScreenLines => s_screen;

        internal static bool IsDown(KeyCode key) => s_down.Contains(key);
        internal static bool IsUp(KeyCode key) => s_up.Contains(key);
        internal static bool IsHeld(KeyCode key) => s_held.Contains(key);
        internal static IReadOnlyList<Planned> FrameEvents => s_events;

        /// <summary>Starts a frame: last frame's pressed keys come up, the asked-for keys go down, clicks and typing wait
        /// for the GUI passes.</summary>
        public static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            s_events.Clear();
            foreach (KeyCode key in s_releaseNext)
                if (s_held.Remove(key)) KeyUp(key);
            s_releaseNext.Clear();
            foreach (Entry e in s_pending)
            {
                switch (e.Kind)
                {
                    case Kind.Press:
                        s_held.Add(e.Key);
                        KeyDown(e.Key);
                        s_releaseNext.Add(e.Key);
                        break;
                    case Kind.Hold:
                        if (s_held.Add(e.Key)) KeyDown(e.Key);
                        s_releaseNext.Remove(e.Key);
                        break;
                    case Kind.Release:
                        if (s_held.Remove(e.Key)) KeyUp(e.Key);
                        s_releaseNext.Remove(e.Key);
                        break;
                    case Kind.Click:
                        s_events.Add(new Planned { Type = EventType.MouseDown, Click = e.Text });
                        s_events.Add(new Planned { Type = EventType.MouseUp, Click = e.Text });
                        break;
                    case Kind.Type:
                        s_events.Add(new Planned { Type = EventType.KeyDown, Key = KeyCode.None, Typed = e.Text });
                        break;
                }
            }
            s_pending.Clear();
            GuiState.Lines.Clear();
        }

        private static void KeyDown(KeyCode key)
        {
            s_down.Add(key);
            s_events.Add(new Planned { Type = EventType.KeyDown, Key = key, Character = CharOf(key) });
        }

        private static void KeyUp(KeyCode key)
        {
            s_up.Add(key);
            s_events.Add(new Planned { Type = EventType.KeyUp, Key = key });
        }

        private static char CharOf(KeyCode key)
        {
            if (key >= KeyCode.A && key <= KeyCode.Z) return (char)key;
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return (char)key;
            if (key == KeyCode.Space) return ' ';
            return '\0';
        }

        /// <summary>Ends a frame: the lines drawn become the screen, the frame's key edges and events are gone.</summary>
        public static void EndFrame()
        {
            s_screen = GuiState.Lines.ToArray();
            GuiState.Lines.Clear();
            s_down.Clear();
            s_up.Clear();
            s_events.Clear();
        }

        /// <summary>Clears all input and GUI state (a new run in the same process).</summary>
        public static void Reset()
        {
            s_pending.Clear();
            s_events.Clear();
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            s_releaseNext.Clear();
            s_screen = new string[0];
            GuiState.ResetAll();
            GuiDriver.ResetIds();
            Cursor.Reset();
            GUIUtility.systemCopyBuffer = "";
            UnityEngine.EventSystems.EventSystem.ResetAll();
        }
    }

    public static class GuiDriver
    {
        private static readonly Dictionary<Type, MethodInfo> s_onGui = new Dictionary<Type, MethodInfo>();
        private static readonly Dictionary<MonoBehaviour, int> s_idBases = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);

        internal static void ResetIds() => s_idBases.Clear();

        /// <summary>
        /// Runs the GUI of one frame: for each event the script asked for (keys, typing, a click's MouseDown and
        /// MouseUp) and then for Repaint, a Layout pass and the event's pass over every behaviour's OnGUI. The Layout
        /// pass before a click finds the control the click aims at and moves the mouse onto it.
        /// </summary>
        public static void RunOnGUI(IList<MonoBehaviour> behaviours)
        {
            var list = new List<MonoBehaviour>();
            if (behaviours != null)
                foreach (MonoBehaviour b in behaviours)
                    if (b != null && OnGuiOf(b.GetType()) != null) list.Add(b);

            var planned = new List<ScriptedInput.Planned>(ScriptedInput.FrameEvents);
            planned.Add(new ScriptedInput.Planned { Type = EventType.Repaint });
            foreach (ScriptedInput.Planned p in planned)
            {
                bool mouseDown = p.Type == EventType.MouseDown && p.Click != null;
                if (mouseDown)
                {
                    GuiState.ClickText = p.Click;
                    GuiState.Locating = true;
                    GuiState.LocateRank = int.MaxValue;
                    GuiState.TargetLabel = null;
                    GuiState.PressArmed = false;
                }
                RunPass(list, new Event(EventType.Layout));
                if (mouseDown)
                {
                    GuiState.Locating = false;
                    if (GuiState.TargetLabel != null) GuiState.ScreenMouse = GuiState.TargetPoint;
                }
                RunPass(list, new Event(p.Type) { keyCode = p.Key, character = p.Character, typed = p.Typed });
                if (p.Type == EventType.MouseUp)
                {
                    GuiState.ClickText = null;
                    GuiState.TargetLabel = null;
                    if (GuiState.PressArmed) GuiState.HotControl = 0;
                    GuiState.PressArmed = false;
                }
            }
            GuiState.Current = null;
        }

        private static void RunPass(List<MonoBehaviour> list, Event ev)
        {
            GuiState.LabelSeen.Clear();
            bool input = ev.type != EventType.Layout && ev.type != EventType.Repaint;
            foreach (MonoBehaviour b in list)
            {
                // A used input event goes no further.
                if (input && ev.type == EventType.Used) break;
                if (b == null || !b.isActiveAndEnabled) continue;
                GuiState.BeginPass(IdBaseOf(b), ev);
                try
                {
                    OnGuiOf(b.GetType()).Invoke(b, null);
                }
                catch (TargetInvocationException e) when (e.InnerException is ExitGUIException)
                {
                }
                catch (TargetInvocationException e)
                {
                    // Logged, and the pass goes on with the next behaviour, as the engine does.
                    Debug.LogException(e.InnerException ?? e);
                }
            }
            GuiState.Current = ev;
        }

        private static int IdBaseOf(MonoBehaviour b)
        {
            if (!s_idBases.TryGetValue(b, out int id))
            {
                id = (s_idBases.Count + 1) * 100000;
                s_idBases[b] = id;
            }
            return id;
        }

        private static MethodInfo OnGuiOf(Type type)
        {
            if (s_onGui.TryGetValue(type, out MethodInfo method)) return method;
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            s_onGui[type] = method;
            return method;
        }
    }
}
