// Stand-in for the Unity engine: keyboard, mouse and cursor state, fed by the example's script through ScriptedInput.
namespace UnityEngine
{
    public static class Input
    {
        /// <summary>True in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => ScriptedInput.IsDown(key);

        /// <summary>True in the frame the key came up.</summary>
        public static bool GetKeyUp(KeyCode key) => ScriptedInput.IsUp(key);

        /// <summary>True while the key is held.</summary>
        public static bool GetKey(KeyCode key) => ScriptedInput.IsHeld(key);

        /// <summary>The mouse in screen pixels, y counted up from the bottom.</summary>
        public static Vector3 mousePosition
        {
            get
            {
                Vector2 m = GuiState.ScreenMouse;
                return new Vector3(m.x, Screen.height - m.y, 0f);
            }
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        internal static void Reset()
        {
            visible = true;
            lockState = CursorLockMode.None;
        }
    }
}
