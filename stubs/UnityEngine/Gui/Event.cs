// Stand-in for the Unity engine: the GUI event that OnGUI reads (Event.current) and its types.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12,
    }

    public sealed class Event
    {
        public Event() { }

        internal Event(EventType type) { this.type = type; }

        public EventType type { get; set; }

        public KeyCode keyCode { get; set; }

        public char character { get; set; }

        /// <summary>The text the script types in this event's pass (null for every other event).</summary>
        internal string typed;

        /// <summary>The mouse in the coordinates of the group being drawn.</summary>
        public Vector2 mousePosition
        {
            get => GuiState.LocalMouse;
            set => GuiState.ScreenMouse = GuiState.ToScreen(value);
        }

        public static Event current
        {
            get => GuiState.Current;
            set => GuiState.Current = value;
        }

        /// <summary>Marks the event as taken; Layout and Repaint stay what they are.</summary>
        public void Use()
        {
            if (type == EventType.Layout || type == EventType.Repaint) return;
            type = EventType.Used;
        }
    }
}
