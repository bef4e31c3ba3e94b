using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace GraphicsOverdrive
{
    /// <summary>
    /// The field-of-view, zoom and screen-shake dials, and how they get to the game camera without fighting.
    ///
    /// Each dial is a slot that remembers the game's own value and what the mod last wrote. In Auto mode, a
    /// field that holds neither the game's value, the mod's last write nor the dial is taken to belong to
    /// another mod: Graphics Overdrive yields that field and leaves it alone until the dial itself is moved.
    /// On makes the dials always win; Off leaves the camera to the game and other mods, putting back the
    /// game's values where the mod's own still stand.
    /// </summary>
    public static class CameraDials
    {
        /// <summary>
        /// These indices select both s_slots and s_names and s_default, so all three arrays must
        /// keep this order.
        /// </summary>
        const int Fov = 0, Zoom = 1, Boat = 2, Shake = 3, Slots = 4;
        static readonly string[] s_names = { "Field of view", "Zoom limit on foot", "Zoom limit on a boat", "Screen shake" };
        /// <summary>
        /// These defaults are the "neutral" dial values in Keep, and they are also the assumed game
        /// values until a camera reports its own.
        /// </summary>
        static readonly float[] s_default = { 65f, 8f, 16f, 1f };
        static readonly Slot[] s_slots = Enumerable.Range(0, Slots).Select(i => new Slot { Game = s_default[i] }).ToArray();
        static GameCamera s_camera;
        static bool s_summaryLogged;

        static GraphicsConfig.CameraControlMode Mode
        {
            // With MasterEnable off the mode is always Off. A CameraControl entry that is not
            // bound yet counts as Auto.
            get { return !GraphicsConfig.MasterEnable.Value ? GraphicsConfig.CameraControlMode.Off : GraphicsConfig.CameraControl == null ? GraphicsConfig.CameraControlMode.Auto : GraphicsConfig.CameraControl.Value; }
        }
        /// <summary>
        /// Values within 0.001 count as equal, so float noise from the game does not look like
        /// another mod's write.
        /// </summary>
        static bool Near(float a, float b) { return Mathf.Abs(a - b) <= 0.001f; }

        /// <summary>The camera-dial status line: who sets which camera value.</summary>
        public static string StatusLine
        {
            get
            {
                GraphicsConfig.CameraControlMode mode = Mode;
                // The status is rebuilt only when a slot has changed or the mode has changed.
                // Every place that changes ownership must set s_statusDirty.
                if (s_statusDirty || mode != s_statusMode)
                {
                    s_statusDirty = false;
                    s_statusMode = mode;
                    s_status = BuildStatus(mode);
                }
                return s_status;
            }
        }
        static string s_status = "";
        static bool s_statusDirty = true;
        static GraphicsConfig.CameraControlMode s_statusMode;

        /// <summary>The plugins besides this one patching GameCamera (found once, for the mod's log). Empty when there are none.</summary>
        public static string OtherCameraMods { get { return s_otherMods ?? (s_otherMods = FindOtherCameraMods()); } }
        static string s_otherMods;

        // The values most recently logged while verbose logging is on.
        static Vector4 s_loggedVerbose = new Vector4(float.NaN, 0f, 0f, 0f);

        /// <summary>
        /// A camera dial in one place: the game's own value, what the mod last wrote,
        /// and the [7 - Post-FX &amp; Camera] dial value last seen.
        ///
        /// NaN means "nothing written here yet"; a release puts the game's value back only
        /// where the mod's own write still stands.
        /// </summary>
        sealed class Slot
        {
            public float Game;
            public float Written = float.NaN;
            public float Dial = float.NaN;
            public bool Yielding;
            public float Theirs;
            public bool Logged;
        }

        /// <summary>A camera dial a [7 - Post-FX &amp; Camera] preset may write (Zoom covers both zoom limits).</summary>
        internal enum PresetField { FieldOfView, Zoom, Shake }

        /// <summary>True when a [7 - Post-FX &amp; Camera] preset may write this camera dial.</summary>
        internal static bool PresetMayWrite(PresetField field)
        {
            // MasterEnable is not checked here, unlike in Mode; this reads CameraControl on its
            // own.
            GraphicsConfig.CameraControlMode mode = GraphicsConfig.CameraControl == null ? GraphicsConfig.CameraControlMode.Auto : GraphicsConfig.CameraControl.Value;
            if (mode == GraphicsConfig.CameraControlMode.Off)
                return false;
            if (mode == GraphicsConfig.CameraControlMode.On)
                return true;                        // the player asked for dials-always-win: presets may write too
            switch (field)
            {
                case PresetField.FieldOfView: return !s_slots[Fov].Yielding;
                // Zoom drives both the foot and the boat limits, so a yield on either one blocks
                // preset writes.
                case PresetField.Zoom: return !(s_slots[Zoom].Yielding || s_slots[Boat].Yielding);
                default: return !s_slots[Shake].Yielding;
            }
        }

        static string BuildStatus(GraphicsConfig.CameraControlMode mode)
        {
            string control = mode == GraphicsConfig.CameraControlMode.Off ? "Off" : mode == GraphicsConfig.CameraControlMode.On ? "On" : "Auto";
            if (mode == GraphicsConfig.CameraControlMode.Off)
                return control + ": Graphics Overdrive leaves the camera to the game and other mods";
            if (s_camera == null)
                return control + ": waiting for the game camera";
            var owned = new List<string>();
            var yielded = new List<string>();
            for (int i = 0; i < Slots; i++)
            {
                if (s_slots[i].Yielding) yielded.Add(s_names[i].ToLowerInvariant());
                else if (!float.IsNaN(s_slots[i].Written)) owned.Add(s_names[i].ToLowerInvariant());
            }
            string text = control + ": ";
            text += owned.Count > 0 ? "Graphics Overdrive sets the " + String.Join(", ", owned)
                : "no camera value is set by Graphics Overdrive (the dials sit at the game's own values)";
            if (yielded.Count > 0)
                text += "; another mod owns the " + String.Join(", ", yielded);
            return text;
        }

        /// <summary>The game camera was instantiated; records the game's own values without writing them.</summary>
        internal static void OnCameraAwake(GameCamera cam)
        {
            if (cam == null)
                return;
            Begin(cam);
            // Begin has just reset the slots to defaults. These lines then put the real game
            // values in their place, and nothing is written to the camera.
            s_slots[Fov].Game = cam.m_fov;
            s_slots[Zoom].Game = cam.m_maxDistance;
            s_slots[Boat].Game = cam.m_maxDistanceBoat;
            s_slots[Shake].Game = cam.m_shakeMovement;
        }

        /// <summary>Start tracking a (new or re-resolved) game camera as cleared ownership.</summary>
        static void Begin(GameCamera cam)
        {
            s_camera = cam;
            s_summaryLogged = false;
            s_statusDirty = true;
            foreach (Slot slot in s_slots)
            {
                // IndexOf by reference finds the slot's own index, because every Slot is a
                // separate instance.
                slot.Game = s_default[s_slots.ToList().IndexOf(slot)];   // reset; may be overwritten just after
                slot.Written = float.NaN;
                slot.Dial = float.NaN;
                slot.Yielding = false;
            }
        }

        /// <summary>Write the camera dials onto the game camera.</summary>
        internal static void Apply(GameCamera cam)
        {
            if (cam == null)
                return;
            // A new camera instance starts with cleared ownership. Writes recorded for the old
            // camera must not be compared against the new one.
            if (cam != s_camera)
                Begin(cam);

            GraphicsConfig.CameraControlMode mode = Mode;
            if (!s_summaryLogged)
                LogSummary(cam, mode);
            if (mode == GraphicsConfig.CameraControlMode.Off)
            {
                Release(cam);
                return;
            }

            // The field of view is left alone while it eases toward its target; a write rebases the
            // easing so the new value lands.
            bool fastMoving = cam.m_fovInertia > 0f && !Mathf.Approximately(cam.m_fovTarget, cam.m_fov);
            // A zero m_fovBase is left alone on purpose. Only a set base is rebased to the new
            // value.
            if (!fastMoving && Keep(Fov, ref cam.m_fov, GraphicsConfig.CameraFieldOfView.Value, mode) && cam.m_fovBase != 0f)
            {
                cam.m_fovBase = cam.m_fov;
                cam.m_fovTarget = cam.m_fov;
            }
            float zoom = GraphicsConfig.CameraMaxDistance.Value;
            Keep(Zoom, ref cam.m_maxDistance, zoom, mode);
            // The boat limit is always twice the foot dial. For example, a dial of 8 gives 16,
            // which is the boat default.
            Keep(Boat, ref cam.m_maxDistanceBoat, zoom * 2f, mode);
            Keep(Shake, ref cam.m_shakeMovement, GraphicsConfig.CameraShakeScale.Value, mode);

            if (GraphicsConfig.VerboseLogging.Value)
            {
                var now = new Vector4(cam.m_fov, cam.m_maxDistance, cam.m_maxDistanceBoat, cam.m_shakeMovement);
                // Logging happens only when one of the four values changes, not every frame.
                if (now != s_loggedVerbose)
                {
                    s_loggedVerbose = now;
                    Plugin.LogInfo($"[Camera] in force: field of view {now.x:0.#}, zoom {now.y:0.#} m (boat {now.z:0.#} m), shake {now.w:0.##}x; {StatusLine}");
                }
            }
        }

        /// <summary>
        /// Let the game's own values stand: every field where the mod's last write still stands is set
        /// back to the game's value, and all slots are cleared.
        /// </summary>
        internal static void Release(GameCamera cam)
        {
            // A camera that is not the tracked one was never written by this mod, so it has
            // nothing to restore.
            if (cam == null || cam != s_camera)
                return;
            if (ReleaseOne(Fov, ref cam.m_fov) && cam.m_fovBase != 0f)
            {
                // Rebase the easing so it does not ease back toward the released value.
                cam.m_fovBase = cam.m_fov;
                cam.m_fovTarget = cam.m_fov;
            }
            ReleaseOne(Zoom, ref cam.m_maxDistance);
            ReleaseOne(Boat, ref cam.m_maxDistanceBoat);
            ReleaseOne(Shake, ref cam.m_shakeMovement);
        }

        /// <summary>True when the field was put back to the game's value (the field must be rebased).</summary>
        static bool ReleaseOne(int i, ref float field)
        {
            Slot s = s_slots[i];
            bool restored = false;
            // Only a field that still holds the mod's own write is restored. A value set by the
            // game or another mod since then stays.
            if (!float.IsNaN(s.Written) && Near(field, s.Written))
            {
                field = s.Game;
                restored = true;
            }
            if (!float.IsNaN(s.Written) || s.Yielding)
                s_statusDirty = true;
            s.Written = float.NaN;
            s.Dial = float.NaN;
            s.Yielding = false;
            return restored;
        }

        /// <summary>
        /// Decide, per slot, whether the mod writes the field this frame. In Auto mode a field holding
        /// neither the mod's last write, the game's value nor the dial belongs to another mod, and is
        /// left alone until the player moves the dial. True when the field was written.
        /// </summary>
        static bool Keep(int i, ref float field, float want, GraphicsConfig.CameraControlMode mode)
        {
            Slot s = s_slots[i];
            float now = field;
            // The first call after Begin or a release has Dial as NaN, so that frame never counts
            // as "the dial moved".
            bool dialMoved = !float.IsNaN(s.Dial) && !Near(s.Dial, want);
            s.Dial = want;

            bool changedByUs = !float.IsNaN(s.Written) && Near(now, s.Written);
            // In On mode this branch is skipped, so the dial overwrites any value. In Auto mode, a
            // field equal to the game's value or the dial still counts as unowned.
            if (mode == GraphicsConfig.CameraControlMode.Auto && !changedByUs && !Near(now, s.Game) && !Near(now, want))
            {
                if (!s.Yielding)
                    Yield(i, now, s);
                s.Yielding = true;
                // A dial that moved wins for this frame. If the other mod writes again, the next
                // frame yields again, but without logging a second time.
                if (!dialMoved)
                    return false;     // don't talk over another mod until the dial moves
            }
            if (s.Yielding)
            {
                s.Yielding = false;     // the dial moved, or the field is a wish again: reclaim
                s_statusDirty = true;
            }

            // A dial at the game's own value means "don't touch it", and nothing else does: no write,
            // and no Written bookkeeping that a later yield would try to restore (writing the value
            // back would overrule whatever the game or another mod has since written).
            bool passNeutral = mode != GraphicsConfig.CameraControlMode.On && Near(want, s_default[i]);
            if (passNeutral && float.IsNaN(s.Written))
                return false;
            float fieldValue = passNeutral ? s.Game : want;     // a written pass ends at the game's value
            float written = passNeutral ? float.NaN : want;
            // NaN compares unequal to everything, so the status is marked dirty whenever Written
            // changes, including NaN to number and number to NaN, but not NaN to NaN.
            if (!Near(s.Written, written) && (!float.IsNaN(s.Written) || !float.IsNaN(written)))
                s_statusDirty = true;
            s.Written = written;
            // The field is not rewritten when it already holds the value. A false return tells
            // Apply that there is nothing to rebase.
            if (Near(now, fieldValue))
                return false;
            field = fieldValue;
            return true;
        }

        /// <summary>
        /// The first frame another mod's value stands: say so (their value, the game's own one,
        /// and the settings for holding the camera), and list the plugins that patch GameCamera.
        /// </summary>
        static void Yield(int i, float theirs, Slot s)
        {
            s.Theirs = theirs;
            s_statusDirty = true;
            // Logged is never cleared, not even by Begin, so each slot's message is logged at most
            // once per session.
            if (s.Logged)
                return;
            s.Logged = true;
            string ours = float.IsNaN(s.Written) ? "" : ", this mod's last value " + Fmt(i, s.Written);
            Plugin.LogInfo($"[Camera] {s_names[i]}: another mod set it to {Fmt(i, theirs)} (the game's own value is {Fmt(i, s.Game)}{ours}), so Graphics Overdrive leaves it to that mod. Moving the dial applies it once; [7 - Post-FX & Camera] CameraControl = On makes the dials always win, Off keeps this mod away from the camera. " +
                (OtherCameraMods.Length > 0 ? "Plugins that patch GameCamera: " + OtherCameraMods + "." : "No other plugin's patch on GameCamera was found (it may write the field from its own Update)."));
        }

        /// <summary>One dial value as the log prints it.</summary>
        static string Fmt(int i, float v)
        {
            if (i == Shake)
                return v.ToString("0.##") + "x";
            return (i == Fov ? v.ToString("0.#") + " degrees" : v.ToString("0.#") + " m");
        }

        /// <summary>Every plugin other than this one patching a GameCamera method, by Harmony owner id.</summary>
        static string FindOtherCameraMods()
        {
            try
            {
                var owners = new SortedSet<string>();
                foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                {
                    if (method.DeclaringType != typeof(GameCamera))
                        continue;
                    var info = Harmony.GetPatchInfo(method);
                    if (info == null)
                        continue;
                    foreach (string owner in info.Owners)
                    {
                        // This id is the mod's own Harmony owner. It is excluded so that only
                        // other plugins are listed.
                        if (owner != "com.weldevex.graphicsoverdrive")
                            owners.Add(owner);
                    }
                }
                return String.Join(", ", owners.Select(owner =>
                    Chainloader.PluginInfos.TryGetValue(owner, out var plugin) ? plugin.Metadata.Name + " (" + owner + ")" : owner));
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Camera] Could not list the plugins that patch GameCamera: " + ex.Message);
                return String.Empty;
            }
        }

        /// <summary>Log the dials and the game camera's surroundings (other enabled Unity cameras) for the mod's log.</summary>
        static void LogSummary(GameCamera cam, GraphicsConfig.CameraControlMode mode)
        {
            // This is set before the try, so a failing summary is not retried every frame.
            s_summaryLogged = true;
            try
            {
                var others = new List<string>();
                Camera self = cam.GetComponent<Camera>();
                var cams = new Camera[Camera.allCamerasCount];
                // The array is sized from allCamerasCount, and GetAllCameras returns how many
                // entries it filled. Only that many are read.
                for (int got = Camera.GetAllCameras(cams), i = 0; i < got; i++)
                {
                    Camera camera = cams[i];
                    if (camera == null || camera == self || camera == cam.m_skyCamera)
                        continue;
                    if (self != null && camera.transform.IsChildOf(self.transform))
                        continue;       // a camera parented under the game camera
                    others.Add($"{camera.name} (depth {camera.depth:0.#}, {(camera.targetTexture != null ? "texture " + camera.targetTexture.width + "x" + camera.targetTexture.height : "screen")}{(camera.CompareTag("MainCamera") ? ", tagged MainCamera" : "")})");
                }
                Plugin.LogInfo("[Camera] Game camera ready: CameraControl = " + mode + "; dials: field of view " + GraphicsConfig.CameraFieldOfView.Value.ToString("0.#") + ", zoom limit " + GraphicsConfig.CameraMaxDistance.Value.ToString("0.#") + " m, " +
                    "shake " + GraphicsConfig.CameraShakeScale.Value.ToString("0.##") + "x (the game's own: " + s_slots[Fov].Game.ToString("0.#") + ", " + s_slots[Zoom].Game.ToString("0.#") + " m, " + s_slots[Shake].Game.ToString("0.##") + "x; a dial at the game's value is never written). " +
                    (OtherCameraMods.Length > 0 ? "Plugins that patch GameCamera: " + OtherCameraMods + ". " : "No other plugin patches GameCamera. ") +
                    (others.Count > 0 ? "Other enabled cameras: " + String.Join("; ", others) + "." : "No other enabled camera."));
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("[Camera] Could not list the cameras around the game camera: " + ex.Message);
            }
        }
    }
}
