// Stand-in for the Unity engine's UI event system: the enabled EventSystem objects, the first of which is current.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();

        /// <summary>The event system that gets the pointer and keys: the first one enabled, or null.</summary>
        public static EventSystem current => s_systems.Count > 0 ? s_systems[0] : null;

        private void OnEnable()
        {
            if (!s_systems.Contains(this)) s_systems.Add(this);
        }

        private void OnDisable() => s_systems.Remove(this);

        internal static void ResetAll() => s_systems.Clear();
    }
}
