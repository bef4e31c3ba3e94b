// Stand-in for the Unity engine: the GUI event that OnGUI reads (Event.current) and its types.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        KeyUp = 5,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    public sealed class Event
    {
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
        }

        public static Event current
        {
            get => GuiState.Current;
        }

        /// <summary>Marks the event as taken; Layout and Repaint stay what they are.</summary>
        public void Use()
        {
            if (type == EventType.Layout || type == EventType.Repaint) return;
            type = EventType.Used;
        }
    }
}
