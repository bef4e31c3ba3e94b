using System;
using System.IO;

namespace GraphicsOverdrive.Native
{
    /// <summary>
    /// Keeps Smooth Motion from holding up the game when it stops before the menu.
    ///
    /// The plugin reads BepInEx/config/GraphicsOverdrive/smooth-motion.txt:
    ///   pending  once the main menu has been up for a few seconds this start,
    ///            it becomes menu
    ///   menu     this start's menus showed after the choice
    ///   retry    "Try Smooth Motion again at the next start" was used
    /// </summary>
    public static class SmoothMotionGuard
    {
        public const string GuardFile = "GraphicsOverdrive/smooth-motion.txt";

        /// <summary>Smooth Motion state held at launch, read from the environment; empty when none</summary>
        public static string Held { get; private set; } = "";

        /// <summary>Smooth Motion was held at launch with no recorded decision: show the prompt</summary>
        public static bool AsksForChoice => Held.Length > 0 && s_choice.Length == 0;

        /// <summary>One-line note for the menu while forced off, null otherwise.</summary>
        public static string Note
        {
            get
            {
                // No note once the player turned it off this session, and none when nothing was
                // held.
                if (Held.Length == 0 || s_choice == "off")
                    return null;

                // Retry is checked before Held, so the note changes as soon as it is picked,
                // though this start stays off.
                if (s_choice == "retry")
                    return "Smooth Motion will be tried again at the next start. If that start stops before the main menu again, it is left off again.";

                // Only the held value "crashed" gets the this-start wording; any other non-empty
                // value gets the still-off wording.
                return Held == "crashed"
                    ? "Smooth Motion is off for this start: the last start with it stopped before the main menu. Smooth Motion can crash the game at start."
                    : "Smooth Motion is still off: an earlier start with it stopped before the main menu. Smooth Motion can crash the game at start.";
            }
        }

        public static void Init()
        {
            // A missing variable becomes empty, so Held is never null and length checks suffice.
            Held = Environment.GetEnvironmentVariable("GO_NATIVE_SM_HELD") ?? "";
            if (Held.Length > 0)
                Plugin.LogWarning("[Native] " + Note + " Both menus can try it again at the next start or turn it off.");
        }

        /// <summary>Forces it off at every start and remembers it across them (config menu)</summary>
        public static void TurnOff()
        {
            GraphicsConfig.NativeFrameGeneration.Value = GraphicsConfig.FrameGenChoice.Off;
            // Setting s_choice ends the prompt (AsksForChoice) and the note for this session.
            s_choice = "off";
        }

        /// <summary>Tries it again at the next start (config menu)</summary>
        public static void TryAgainNextStart()
        {
            // Writing comes first; s_choice then stops the prompt for this session.
            Write(GuardPath(), "retry");
            s_choice = "retry";
        }

        public static string PathOverride;

        /// <summary>Called every frame; once the main menu has been up for a few seconds, a pending state becomes menu.</summary>
        public static void Tick()
        {
            if (s_menuChecked)
                return;

            // -1 means the menu has not been seen yet; unscaledTime is never negative.
            if (s_menuSeenAt < 0f)
            {
                if (MenuUp())
                    s_menuSeenAt = UnityEngine.Time.unscaledTime;
                return;
            }

            // Unscaled time, so a paused or slowed time scale does not stretch the wait.
            if (UnityEngine.Time.unscaledTime - s_menuSeenAt < MenuSeconds)
                return;

            // Set before the file is touched, so the check runs at most once per start, even when
            // reading or writing fails.
            s_menuChecked = true;
            var path = GuardPath();

            // The start went past the menu: Smooth Motion goes back to being left where it is
            if (Read(path) == "pending")
                Write(path, "menu");
        }

        private static string GuardPath()
        {
            // GuardFile uses '/'; it becomes the platform separator before being joined onto the
            // config folder.
            return PathOverride ?? Path.Combine(BepInEx.Paths.ConfigPath,
                SmoothMotionGuard.GuardFile.Replace('/', Path.DirectorySeparatorChar));
        }

        private static string Read(string path)
        {
            try
            {
                // The first "state=" line wins; a missing file or a read error gives empty.
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                        if (line.StartsWith("state=", StringComparison.Ordinal))
                            return line.Substring(6).Trim();
            }
            catch { }
            return "";
        }

        private static void Write(string path, string state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Overwrites the whole file: the state line plus a UTC round-trip timestamp.
                File.WriteAllText(path, "state=" + state + "\ntime=" + DateTime.UtcNow.ToString("o") + "\n");
            }
            catch (Exception e) { Plugin.LogWarning("[Native] Could not write " + GuardFile + ": " + e.Message); }
        }

        private const float MenuSeconds = 5f;

        public static Func<bool> MenuUp = () => FejdStartup.instance != null;

        private static float s_menuSeenAt = -1f;
        private static bool s_menuChecked;
        private static string s_choice = "";
    }
}
