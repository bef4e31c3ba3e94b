/*
 * Records the depth, motion and upscaled textures of consecutive frames as raw files, plus a
 * params.txt of per-frame numbers, into a folder under the BepInEx cache path. Setting Enabled
 * starts a countdown. OnFrame then waits for the camera to turn or for a timeout, queues GPU
 * readbacks into the caller's command buffer and appends one params line per frame. Readback
 * callbacks copy the bytes and hand each file write to the thread pool, and s_outstanding counts
 * the pending work. Tick ends the take once that count reaches zero and releases the conversion
 * texture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
    /// <summary>
    /// Records frames to a folder under the BepInEx cache directory: the raw
    /// depth, motion and upscaled textures of each frame, plus a params.txt with
    /// the numbers each frame was produced with.
    /// </summary>
    public static class FrameCapture
    {
        /// <summary>
        /// Frames in a full take; indices are written with two digits, f00 to f23.
        /// </summary>
        public const int Frames = 24;
        private const float CountdownSeconds = 3.0f;
        private const float WaitSeconds = 20.0f;
        /// <summary>
        /// A frame counts as turning when the camera's facing moves at least this many degrees per
        /// second; TurnFrames such frames in a row start the recording.
        /// </summary>
        private const float TurnDegreesPerSecond = 20.0f;
        private const int TurnFrames = 3;

        /// <summary>
        /// Order of a take: Off, Countdown, WaitingForTurn, Recording, Writing, then Off again;
        /// only Tick moves Writing back to Off.
        /// </summary>
        private enum State { Off, Countdown, WaitingForTurn, Recording, Writing }
        private static State s_state = State.Off;
        public static bool Enabled
        {
            get => s_state != State.Off;
            set
            {
                // Both switching on and off are ignored while Writing, so a take whose files are
                // still pending can neither restart nor be cut short.
                if (value == Enabled || s_state == State.Writing) return;
                if (value)
                {
                    // Resets everything a previous take left; emptying s_params lets Begin's
                    // header start the new file.
                    s_state = State.Countdown;
                    s_until = Time.realtimeSinceStartup + CountdownSeconds;
                    s_haveForward = false;
                    s_turnFrames = 0;
                    s_queued = 0;
                    s_errors = 0;
                    s_dir = "";
                    s_params.Length = 0;
                    Status = $"close the menu, then turn the camera around your character: {Frames} frames are recorded while it turns";
                }
                else
                {
                    // Stopping early keeps what was recorded: with frames queued, params.txt is
                    // written now and Writing lets Tick wait for the pending files; with none, the
                    // take just ends.
                    Status = s_queued > 0 ? $"stopped after {s_queued} frames: {s_dir}" : "";
                    if (s_queued > 0)
                    {
                        File.WriteAllText(Path.Combine(s_dir, "params.txt"), s_params.ToString());
                        s_state = State.Writing;
                    }
                    else Stop();
                }
            }
        }
        public static string Status { get; private set; } = "";
        private static float s_until;
        private static Vector3 s_lastForward;
        private static bool s_haveForward;
        private static int s_turnFrames;

        private static string s_dir = "";
        // Cleared, not replaced, between takes.
        private static readonly StringBuilder s_params = new();
        private static int s_queued;
        /// <summary>
        /// Readbacks requested but not yet written or failed; it changes on render callbacks and
        /// pool threads, hence Interlocked and Volatile.
        /// </summary>
        private static int s_outstanding;
        private static int s_errors;
        private static RenderTexture? s_screenCopy;

        /// <summary>
        /// Called once per tick: finishes a take once every requested readback
        /// has been written.
        /// </summary>
        public static void Tick()
        {
            // s_outstanding drops only after a file is closed or a readback has failed, so zero
            // means every file of the take is finished.
            if (s_state != State.Writing || Volatile.Read(ref s_outstanding) > 0) return;
            int failed = Volatile.Read(ref s_errors);
            // A take stopped early keeps the "stopped after" status set by Enabled; only a full
            // take gets a done message.
            if (s_queued == Frames)
                Status = failed == 0 ? $"done: {Frames} frames in {s_dir}" : $"done, {failed} of the reads or writes failed: {s_dir}";
            Plugin.LogInfo($"[FrameGen] Recording {Status}");
            Stop();
        }

        private static void Stop()
        {
            s_state = State.Off;
            if (s_screenCopy != null)
            {
                s_screenCopy.Release();
                UnityEngine.Object.Destroy(s_screenCopy);
                s_screenCopy = null;
            }
        }

        // The textures made this frame and where the camera was pointing, read
        // together. Facing is read for every frame while waiting for the turn.
        internal static void OnFrame(CommandBuffer cb, RenderTexture depth, RenderTexture? motion, RenderTexture? upscaled, Vector3 cameraForward, string numbers)
        {
            if (s_state == State.Off || s_state == State.Writing) return;
            float now = Time.realtimeSinceStartup;
            try
            {
                if (s_state == State.Countdown)
                {
                    // The countdown leaves time to close the menu; when it ends, the same frame
                    // goes straight on to the turn check.
                    if (now < s_until) return;
                    s_state = State.WaitingForTurn;
                    s_until = now + WaitSeconds;
                    Status = "waiting for the camera to turn...";
                }
                if (s_state == State.WaitingForTurn)
                {
                    // Angular speed since the previous frame, e.g. 0.5 degrees in 1/60 s gives 30
                    // degrees per second, which counts as turning. The first frame has no previous
                    // facing and counts as 0. The 0.001 floor avoids dividing by a zero delta
                    // time.
                    float degreesPerSecond = s_haveForward ? Vector3.Angle(s_lastForward, cameraForward) / Mathf.Max(Time.unscaledDeltaTime, 0.001f) : 0.0f;
                    s_lastForward = cameraForward;
                    s_haveForward = true;
                    // Any slower frame resets the run, so only TurnFrames consecutive fast frames
                    // count as a turn.
                    s_turnFrames = degreesPerSecond >= TurnDegreesPerSecond ? s_turnFrames + 1 : 0;
                    // Recording starts on a sustained turn or, failing that, once the WaitSeconds
                    // deadline has passed.
                    if (s_turnFrames < TurnFrames && now < s_until) return;
                    // The frame that triggers Begin is itself recorded as frame 0.
                    if (!Begin(depth, motion, upscaled)) return;
                    if (s_turnFrames < TurnFrames) Status = $"recording (no camera turn in {WaitSeconds:0} s: recorded anyway)...";
                }
                // Post-increment: frame is this frame's index and s_queued becomes the count so
                // far.
                int frame = s_queued++;
                Request(cb, depth, frame, "depth");
                Request(cb, motion, frame, "motion");
                if (upscaled != null)
                {
                    RenderTexture from = upscaled;
                    // Begin makes the copy only when the upscaled texture is not ARGB32; blitting
                    // into it earlier in the same command buffer makes the readback, and so the
                    // file, ARGB32.
                    if (s_screenCopy != null)
                    {
                        cb.Blit(upscaled, s_screenCopy);
                        from = s_screenCopy;
                    }
                    Request(cb, from, frame, "upscaled");
                }
                s_params.Append("frame ").Append(frame).Append(' ').Append(numbers).Append('\n');
                // After the last frame params.txt is written and OnFrame ignores further frames
                // until Tick ends the take.
                if (s_queued == Frames)
                {
                    File.WriteAllText(Path.Combine(s_dir, "params.txt"), s_params.ToString());
                    s_state = State.Writing;
                    Status = "writing...";
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the take at once, without writing params.txt.
                Stop();
                Status = $"failed: {ex.Message}";
                Plugin.LogWarning($"[FrameGen] Recording failed: {ex.Message}");
            }
        }

        private static bool Begin(RenderTexture depth, RenderTexture? motion, RenderTexture? upscaled)
        {
            // Without async readback nothing can be read, so the take ends before any folder is
            // made.
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                Stop();
                Status = "not possible here: this graphics API cannot read frames back";
                return false;
            }
            // The folder name has second resolution, so two takes started within the same second
            // share a folder.
            s_dir = Path.Combine(Paths.CachePath, "GraphicsOverdrive", "capture-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(s_dir);
            if (upscaled != null && upscaled.format != RenderTextureFormat.ARGB32)
            {
                s_screenCopy = new RenderTexture(upscaled.width, upscaled.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { name = "GO recording copy" };
                s_screenCopy.Create();
            }

            // What every frame below was produced from.
            s_params.Append("# GraphicsOverdrive frame capture, ").Append(SystemInfo.graphicsDeviceType)
                .Append(", uvStartsAtTop=").Append(SystemInfo.graphicsUVStartsAtTop ? 1 : 0)
                .Append(", reversedZ=").Append(SystemInfo.usesReversedZBuffer ? 1 : 0)
                .Append(", screen=").Append(Screen.width).Append('x').Append(Screen.height)
                .Append(", turnSeen=").Append(s_turnFrames >= TurnFrames ? 1 : 0)
                .Append('\n');
            Describe("depth", depth);
            Describe("motion", motion);
            // Describes the texture that is actually read back, so the header matches the bytes in
            // the upscaled files.
            Describe("upscaled", s_screenCopy != null ? s_screenCopy : upscaled);
            s_state = State.Recording;
            Status = "recording...";
            return true;
        }

        private static void Describe(string what, RenderTexture? rt)
        {
            if (rt != null)
                s_params.Append("# ").Append(what).Append(' ').Append(rt.width).Append('x').Append(rt.height).Append(' ').Append(rt.graphicsFormat).Append('\n');
        }

        private static void Request(CommandBuffer cb, RenderTexture? rt, int frame, string what)
        {
            if (rt == null) return;
            // E.g. frame 7 of the depth texture goes to f07_depth.raw.
            string path = Path.Combine(s_dir, $"f{frame:00}_{what}.raw");
            // Counted before the request, so Tick cannot see zero while this readback is still
            // pending.
            Interlocked.Increment(ref s_outstanding);
            // Reading the data is fast, writing it is what would pause rendering,
            // so it is handed to the pool and the memory is kept valid until it
            // has been written.
            cb.RequestAsyncReadback(rt, request =>
            {
                // On success the decrement is left to WriteOut, after the file is closed; on
                // failure it happens here, so each request decrements exactly once.
                if (request.hasError || !CopyOut(request.GetData<byte>(), path))
                {
                    Interlocked.Increment(ref s_errors);
                    Interlocked.Decrement(ref s_outstanding);
                }
            });
        }

        private static unsafe bool CopyOut(NativeArray<byte> data, string path)
        {
            long length = data.Length;
            // The bytes are copied to 16-byte-aligned persistent memory that outlives this
            // callback and is freed by WriteOut; a failed allocation is reported as an error by
            // the caller.
            void* memory = UnsafeUtility.Malloc(length, 16, Allocator.Persistent);
            if ((nint)memory == 0) return false;
            UnsafeUtility.MemCpy(memory, NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(data), length);
            // A pointer cannot cross into the lambda; the address can.
            IntPtr buffer = (IntPtr)memory;
            ThreadPool.QueueUserWorkItem(_ => WriteOut(buffer, length, path));
            return true;
        }

        private static unsafe void WriteOut(IntPtr buffer, long length, string path)
        {
            try
            {
                using var source = new UnmanagedMemoryStream((byte*)(void*)buffer, length);
                using var output = new FileStream(path, FileMode.Create, FileAccess.Write);
                // Streams the buffer to disk in 1 MiB (1 << 20) chunks.
                source.CopyTo(output, 1 << 20);
            }
            catch (Exception)
            {
                Interlocked.Increment(ref s_errors);
            }
            finally
            {
                // Freeing in finally also covers failed writes; the decrement comes last, so Tick
                // only finishes after the memory is freed and the file closed.
                UnsafeUtility.Free((void*)buffer, Allocator.Persistent);
                Interlocked.Decrement(ref s_outstanding);
            }
        }
    }
}
