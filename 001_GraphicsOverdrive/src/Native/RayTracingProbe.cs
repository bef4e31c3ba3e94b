/*
 * Runs a one-shot ray tracing diagnostic spread over frames, driven by Tick through the Phase
 * values Waiting, NativeRequested, WaitingForWorld and Done. Each Tick does at most one phase
 * step. First comes a start delay, then device and Unity capability logging plus a native plugin
 * event, then periodic polling of the native status until it finishes or times out, and finally a
 * wait for a local player before the scene is counted and a Unity acceleration structure is built.
 * All state is static and shared between Tick, RunAgain and the DeviceSummary and Lines properties
 * the panel reads. Results go to the log and to s_lines, while s_verdict holds the one-line
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
    // Find out what our Vulkan device can do and what the game's scene is made of, before
    // writing any rendering code on top of it.
    //
    // Three things, in order:
    //  1. Ask the router what it turned on: the GPU, which ray tracing extensions and
    //     features the game's device enabled, and the small native probe, which builds a
    //     test acceleration structure on the game's own Vulkan device and traces rays at it.
    //  2. When there is a world, count the scene: meshes, triangles, skinned renderers,
    //     grass, terrain patches and the most used shaders.
    //  3. Unity's own acceleration structure API over the renderers around the player: how
    //     long the CPU calls take and the acceleration structure's size.
    public static class RayTracingProbe
    {
        /// <summary>
        /// Frames to wait after the first loaded Tick before reading device facts; RunAgain
        /// backdates s_firstFrame by this amount so a rerun skips the wait.
        /// </summary>
        private const int StartDelayFrames = 90;
        /// <summary>
        /// Counted from s_requestFrame; because the status is read only every five frames, the
        /// timeout note can land a few frames past 900.
        /// </summary>
        private const int NativeTimeoutFrames = 900;
        /// <summary>
        /// Seconds of unscaled time a local player must exist before the scene is counted.
        /// </summary>
        private const float WorldDelaySeconds = 15f;
        /// <summary>
        /// Radius in metres around the player; it is compared squared (3600) against renderer
        /// bounds centres.
        /// </summary>
        private const float NearDistance = 60f;

        /// <summary>
        /// Starts at Waiting, the enum's zero value; it becomes Done after the scene step or any
        /// exception, and only RunAgain moves it back.
        /// </summary>
        private static Phase s_phase;
        /// <summary>
        /// Frame on which Issue(2) was sent; the native timeout is measured from it.
        /// </summary>
        private static int s_requestFrame;
        /// <summary>
        /// Next frame on which the native status may be read; it throttles polling.
        /// </summary>
        private static int s_nextStatusFrame;
        /// <summary>
        /// Keeps the router-not-loaded note to one per session, since RunAgain does not reset it.
        /// </summary>
        private static bool s_notRunLogged;
        /// <summary>
        /// Reused for every plugin event: created on the first Issue and cleared before each use.
        /// </summary>
        private static CommandBuffer s_cb;

        // Unity's own acceleration structure, built over the scene around the player.
        private static RayTracingAccelerationStructure s_unityRtas;

        // It is disposed a few frames later (it has to be idle first).
        private static int s_disposeRtasFrame;

        // Set when the button is pressed.
        private static bool s_requested;

        /// <summary>
        /// Each of these is logged on its own line, checked against both the offered and the
        /// enabled extension sets.
        /// </summary>
        private static readonly string[] s_rtExtensions =
        {
            "VK_KHR_acceleration_structure",
            "VK_KHR_ray_query",
            "VK_KHR_ray_tracing_pipeline",
            "VK_KHR_deferred_host_operations",
            "VK_EXT_descriptor_indexing",
            "VK_KHR_buffer_device_address",
            "VK_KHR_spirv_1_4",
            "VK_KHR_shader_float_controls",
        };

        /// <summary>
        /// Looked up in the enabled_feat list; the panel summary pairs some of these with their
        /// extension.
        /// </summary>
        private static readonly string[] s_rtFeatures =
        {
            "accelerationStructure",
            "rayQuery",
            "rayTracingPipeline",
            "bufferDeviceAddress",
        };

        /// <summary>
        /// -1 means not yet set; Tick fills it on the first call that finds the router loaded.
        /// </summary>
        private static int s_firstFrame = -1;
        /// <summary>
        /// -1 means no player seen yet; it is reset whenever the player disappears, so the world
        /// delay restarts.
        /// </summary>
        private static float s_inWorldSince = -1f;
        private static readonly List<string> s_lines = new List<string>();
        /// <summary>
        /// Empty until LogNative runs, and DeviceSummary shows a hint while it is empty.
        /// </summary>
        private static string s_verdict = "";

        private enum Phase
        {
            Waiting,
            NativeRequested,
            WaitingForWorld,
            Done,
        }

        // From configuration and session memory: no Unity or device calls at all.
        public static bool Enabled => GraphicsConfig.NativeRayTracing != null &&
            GraphicsConfig.NativeRayTracing.Value;

        // The probe runs when asked for (the button, or with verbose logging), not every
        // time the feature is on.
        private static bool ProbeWanted => Enabled &&
            (s_requested ||
             (GraphicsConfig.VerboseLogging != null && GraphicsConfig.VerboseLogging.Value));

        // One line for the panel: the device, or why ray tracing is not available.
        public static string DeviceSummary
        {
            get
            {
                if (GraphicsConfig.NativeRayTracing == null)
                {
                    return "needs the Native Door";
                }
                // A non-empty reason from the bridge takes precedence, so a probe verdict is shown
                // only while the bridge reports no reason.
                string unavailable = NativeBridge.RtDeviceReason;
                if (unavailable.Length > 0)
                {
                    return unavailable;
                }
                return s_verdict.Length > 0
                    ? s_verdict
                    : "on the game's Vulkan device (the probe has not run: use the Run the probe button)";
            }
        }

        /// <summary>
        /// The result lines shown in the feature panel.
        /// </summary>
        public static IReadOnlyList<string> Lines => s_lines;

        /// <summary>
        /// The button's entry: run the probe again.
        /// </summary>
        public static void RunAgain()
        {
            // This makes ProbeWanted true even when verbose logging is off.
            s_requested = true;
            s_phase = Phase.Waiting;
            s_verdict = "";
            // Backdating lets the next Tick pass the start delay at once: at frame 1000
            // s_firstFrame becomes 910, and 1000 - 910 = 90 is not below 90.
            s_firstFrame = UnityEngine.Time.frameCount - StartDelayFrames;
            s_inWorldSince = -1f;
            s_lines.Clear();
        }

        public static void Tick()
        {
            // While the probe is not wanted, Tick does nothing at all, including the scheduled
            // disposal below.
            if (!ProbeWanted)
            {
                return;
            }
            try
            {
                // Runs before the bridge check and the phase switch, so a built acceleration
                // structure is released on schedule whatever the phase.
                DisposeUnityRtasWhenSafe();
                if (!NativeBridge.Loaded)
                {
                    if (!s_notRunLogged)
                    {
                        s_notRunLogged = true;
                        Note("not run: the router is not loaded (" + NativeBridge.Unavailable +
                            "). The probe needs the Native Door on.");
                    }
                    return;
                }
                // The start delay counts from the first Tick that finds the router loaded.
                if (s_firstFrame < 0)
                {
                    s_firstFrame = UnityEngine.Time.frameCount;
                }
                switch (s_phase)
                {
                    case Phase.Waiting:
                        if (UnityEngine.Time.frameCount - s_firstFrame < StartDelayFrames)
                        {
                            return;
                        }
                        // The device facts first, then the native test once, asynchronously.
                        LogDeviceAndUnity();
                        // Sent once; the native side works asynchronously and is polled in the
                        // next phase.
                        Issue(2);
                        s_requestFrame = UnityEngine.Time.frameCount;
                        // The first status read is a few frames in; after that, every five
                        // frames.
                        s_nextStatusFrame = UnityEngine.Time.frameCount + 2;
                        s_phase = Phase.NativeRequested;
                        break;
                    case Phase.NativeRequested:
                        // Event 3 is issued on every Tick in this phase, including the frames the
                        // status throttle below skips.
                        Issue(3);
                        if (UnityEngine.Time.frameCount < s_nextStatusFrame)
                        {
                            return;
                        }
                        // For example, a read at frame 500 schedules the next read for frame 505.
                        s_nextStatusFrame = UnityEngine.Time.frameCount + 5;
                        Dictionary<string, string> rt = NativeBridge.RayTracingStatus();
                        string st = Get(rt, "rt.state");
                        // These three states are final; any other state keeps polling until the
                        // timeout.
                        if (st == "done" || st == "failed" || st == "unavailable")
                        {
                            LogNative(rt);
                            s_phase = Phase.WaitingForWorld;
                        }
                        else if (UnityEngine.Time.frameCount - s_requestFrame > NativeTimeoutFrames)
                        {
                            // A timeout gives up on the native result but still moves on to the
                            // scene step.
                            Note($"native probe: no result after {NativeTimeoutFrames} frames (state '{st}', " +
                                Get(rt, "rt.why") + "). See router.log.");
                            s_phase = Phase.WaitingForWorld;
                        }
                        break;
                    case Phase.WaitingForWorld:
                        // The world needs time too: the delay is measured from when the mod
                        // saw a local player.
                        if (Player.m_localPlayer == null)
                        {
                            // Leaving the world resets the timer, so the full 15 seconds apply
                            // again after the player returns.
                            s_inWorldSince = -1f;
                            return;
                        }
                        if (s_inWorldSince < 0f)
                        {
                            // Unscaled time measures the delay in real seconds, unaffected by the
                            // game's time scale.
                            s_inWorldSince = UnityEngine.Time.unscaledTime;
                        }
                        if (UnityEngine.Time.unscaledTime - s_inWorldSince < WorldDelaySeconds)
                        {
                            return;
                        }
                        LogScene();
                        s_phase = Phase.Done;
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception ends the probe; output already written by that step stays in the
                // log and in Lines.
                Note("probe step failed: " + e.GetType().Name + ": " + e.Message);
                s_phase = Phase.Done;
            }
        }

        private static void Issue(int eventId)
        {
            if (s_cb == null)
            {
                s_cb = new CommandBuffer { name = "GraphicsOverdrive ray tracing probe" };
            }
            s_cb.Clear();
            // No data pointer is passed; only the event id reaches the native side.
            s_cb.IssuePluginEventAndData(NativeBridge.RenderEvent, eventId, IntPtr.Zero);
            Graphics.ExecuteCommandBuffer(s_cb);
        }

        private static void LogDeviceAndUnity()
        {
            // Refreshes the bridge's values before the LayerValue reads below.
            NativeBridge.Refresh();
            // Each layer value is a comma-separated list; an empty value yields a set holding only
            // the empty string, so every lookup below answers no.
            HashSet<string> enabled = new HashSet<string>(
                NativeBridge.LayerValue("enabled_ext").Split(','));
            HashSet<string> offered = new HashSet<string>(
                NativeBridge.LayerValue("offered_ext").Split(','));
            HashSet<string> features = new HashSet<string>(
                NativeBridge.LayerValue("enabled_feat").Split(','));
            Log($"GPU '{NativeBridge.DeviceName}' (vendor {NativeBridge.Vendor}), Vulkan " +
                $"{NativeBridge.LayerValue("driver_api")} on the GPU, the game asked for " +
                NativeBridge.LayerValue("app_api"));
            // What the driver offers, and which of it the game's device has enabled.
            foreach (string ext in s_rtExtensions)
            {
                Log($"  {ext}: GPU offers {YesNo(offered.Contains(ext))}, " +
                    $"enabled on the game's device {YesNo(enabled.Contains(ext))}");
            }
            Log("  feature bits enabled: " + string.Join(", ", s_rtFeatures.Select(f =>
                f + " " + YesNo(features.Contains(f)))));
            Log("  added by the layer this start: extensions [" +
                NativeBridge.LayerValue("injected_ext") + "], features [" +
                NativeBridge.LayerValue("injected_feat") + "]");
            Log("Unity's own ray tracing: supportsRayTracing " +
                YesNo(UnityEngine.SystemInfo.supportsRayTracing) + ", supportsRayTracingShaders " +
                YesNo(UnityEngine.SystemInfo.supportsRayTracingShaders) + ", " +
                $"supportsInlineRayTracing {YesNo(UnityEngine.SystemInfo.supportsInlineRayTracing)} " +
                $"({UnityEngine.SystemInfo.graphicsDeviceType}, {UnityEngine.SystemInfo.graphicsDeviceVersion})");
            // A capability counts only when both the extension and its feature bit are enabled;
            // either one alone gives no.
            bool acceleration = enabled.Contains("VK_KHR_acceleration_structure") &&
                features.Contains("accelerationStructure");
            bool rayQuery = enabled.Contains("VK_KHR_ray_query") &&
                features.Contains("rayQuery");
            s_lines.Add($"Game's device: acceleration structures {YesNo(acceleration)}, " +
                $"ray queries {YesNo(rayQuery)}, RT pipelines " +
                YesNo(enabled.Contains("VK_KHR_ray_tracing_pipeline") &&
                    features.Contains("rayTracingPipeline")));
            s_lines.Add("Unity's own ray tracing: " +
                YesNo(UnityEngine.SystemInfo.supportsRayTracing) + " (inline " +
                YesNo(UnityEngine.SystemInfo.supportsInlineRayTracing) + ")");
        }

        /// <summary>
        /// Turns the final native status into the verdict, detailed log lines and one panel line;
        /// Tick calls it only with done, failed or unavailable.
        /// </summary>
        private static void LogNative(Dictionary<string, string> rt)
        {
            string state = Get(rt, "rt.state");
            Log($"native probe: {state}: {Get(rt, "rt.why")}");
            // Unavailable returns early, so no limits, sizes or ray counts are logged for it.
            if (state == "unavailable")
            {
                s_verdict = "not available (" + Get(rt, "rt.why") + ")";
                s_lines.Add("Native ray tracing probe: unavailable (" + Get(rt, "rt.why") + ")");
                return;
            }
            if (state == "done")
            {
                s_verdict = "Yes, works (probe: " + Get(rt, "rt.rays") + " test rays correct)";
            }
            else
            {
                // Any state other than done that reaches here, which from Tick means failed, is
                // reported as a failure.
                s_verdict = $"enabled, but the probe FAILED ({Get(rt, "rt.why")})";
            }
            Log($"  limits: max instances {Get(rt, "rt.max_instance_count")}, max primitives " +
                $"{Get(rt, "rt.max_primitive_count")}, max geometries {Get(rt, "rt.max_geometry_count")}, " +
                $"recursion depth {Get(rt, "rt.max_ray_recursion_depth")}, scratch alignment " +
                Get(rt, "rt.min_scratch_alignment"));
            Log($"  test scene: BLAS {Get(rt, "rt.blas_bytes")} bytes, TLAS {Get(rt, "rt.tlas_bytes")} bytes, " +
                $"scratch {Get(rt, "rt.scratch_bytes")} bytes, recorded in {Get(rt, "rt.record_ms")} ms CPU");
            // The three expected-count denominators add up to 4096, the ray query count named in
            // the GPU time line.
            Log($"  rays: {Get(rt, "rt.rays")} cast, near hits ok {Get(rt, "rt.hits_near_ok")}/256, " +
                $"far hits ok {Get(rt, "rt.hits_far_ok")}/256, misses ok {Get(rt, "rt.misses_ok")}/3584, " +
                $"wrong {Get(rt, "rt.wrong")}, not written {Get(rt, "rt.unwritten")}" +
                (rt.ContainsKey("rt.first_wrong") ? ", first wrong: " + rt["rt.first_wrong"] : ""));
            // GPU timings are logged only when the native side reported them.
            if (rt.ContainsKey("rt.gpu_blas_build_us"))
            {
                Log($"  GPU time: BLAS build {Get(rt, "rt.gpu_blas_build_us")} us, TLAS build " +
                    $"{Get(rt, "rt.gpu_tlas_build_us")} us, 4096 ray queries {Get(rt, "rt.gpu_trace_us")} us");
            }
            // On success, a missing timing appears as '?' because it goes through Get.
            s_lines.Add(state == "done"
                ? "Native ray tracing probe: WORKS, " + Get(rt, "rt.rays") +
                    " rays correct (GPU: BLAS " + Get(rt, "rt.gpu_blas_build_us") + " us, trace " +
                    Get(rt, "rt.gpu_trace_us") + " us)"
                : "Native ray tracing probe: FAILED (" + Get(rt, "rt.why") + ")");
        }

        /// <summary>
        /// Counts the loaded scene around the local player, then, if Unity reports ray tracing
        /// support, builds a Unity acceleration structure over the nearby renderers and schedules
        /// its disposal.
        /// </summary>
        private static void LogScene()
        {
            // The same stopwatch first times the counting and is restarted later for the
            // acceleration structure step.
            Stopwatch clock = Stopwatch.StartNew();
            Vector3 player = Player.m_localPlayer.transform.position;
            MeshRenderer[] meshes = UnityEngine.Object.FindObjectsByType<MeshRenderer>(
                UnityEngine.FindObjectsSortMode.None);
            SkinnedMeshRenderer[] skinned = UnityEngine.Object.FindObjectsByType<SkinnedMeshRenderer>(
                UnityEngine.FindObjectsSortMode.None);
            int active = 0, visible = 0, near = 0, noMesh = 0;
            long triangles = 0, nearTriangles = 0;
            HashSet<Mesh> distinct = new HashSet<Mesh>();
            Dictionary<string, int> shaders = new Dictionary<string, int>();
            List<MeshRenderer> around = new List<MeshRenderer>();
            foreach (MeshRenderer mr in meshes)
            {
                // Null, disabled or inactive renderers are left out of every count.
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy)
                {
                    continue;
                }
                active++;
                if (mr.isVisible)
                {
                    visible++;
                }
                MeshFilter filter = mr.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                // A renderer without a mesh still counts as active, but adds no triangles, is
                // never near and is not counted toward shaders.
                if (mesh == null)
                {
                    noMesh++;
                    continue;
                }
                // Triangles are summed per renderer, so a mesh drawn by three renderers counts
                // three times, while distinct counts it once.
                long count = Triangles(mesh);
                triangles += count;
                distinct.Add(mesh);
                // The squared distance avoids a square root: a centre 50 m away gives 2500, below
                // 3600, so it counts as near.
                if ((mr.bounds.center - player).sqrMagnitude < NearDistance * NearDistance)
                {
                    near++;
                    nearTriangles += count;
                    around.Add(mr);
                }
                Material material = mr.sharedMaterial;
                string shaderName = material != null && material.shader != null
                    ? material.shader.name : "(none)";
                // A shader seen for the first time starts at 1; otherwise its count goes up by
                // one.
                shaders[shaderName] = shaders.TryGetValue(shaderName, out int c) ? c + 1 : 1;
            }
            int skinnedCount = 0;
            long skinnedTriangles = 0;
            foreach (SkinnedMeshRenderer smr in skinned)
            {
                // A skinned renderer without a shared mesh is skipped entirely rather than counted
                // the way noMesh counts mesh renderers.
                if (smr == null || !smr.enabled || !smr.gameObject.activeInHierarchy ||
                    smr.sharedMesh == null)
                {
                    continue;
                }
                skinnedCount++;
                skinnedTriangles += Triangles(smr.sharedMesh);
            }
            int patches = 0, nearPatches = 0;
            // Only entries that are Heightmap instances are counted, and those whose IsDistantLod
            // is false count as near.
            foreach (IMonoUpdater updater in Heightmap.Instances)
            {
                if (updater is Heightmap heightmap)
                {
                    patches++;
                    if (!heightmap.IsDistantLod)
                    {
                        nearPatches++;
                    }
                }
            }
            int grass = UnityEngine.Object.FindObjectsByType<InstanceRenderer>(
                UnityEngine.FindObjectsSortMode.None).Length;
            Log($"scene ({clock.ElapsedMilliseconds} ms to count): {active} active mesh renderers " +
                $"({visible} visible now, {near} within {NearDistance:0} m), {distinct.Count} distinct meshes, " +
                $"{triangles:N0} triangles ({nearTriangles:N0} within {NearDistance:0} m), " +
                $"{noMesh} renderers without a mesh filter");
            Log($"  moving geometry: {skinnedCount} skinned renderers ({skinnedTriangles:N0} triangles), " +
                $"{grass} instanced grass / clutter renderers (wind in the shader), " +
                $"{patches} terrain patches ({nearPatches} near, rebuilt on the CPU when the ground changes)");
            // Lists the ten shaders used by the most renderers, with their counts.
            Log("  most used shaders: " + string.Join(", ", shaders
                .OrderByDescending(kv => kv.Value)
                .Take(10)
                .Select(kv => kv.Key + " x" + kv.Value)));
            s_lines.Add(string.Format(
                "Scene: {0} mesh renderers, {1:N0} triangles, {2} skinned, {3} grass renderers, {4} terrain patches",
                active, triangles, skinnedCount, grass, patches));

            // Unity's own acceleration structure over the renderers around the player.
            if (!UnityEngine.SystemInfo.supportsRayTracing)
            {
                // Without Unity support no structure is created, so nothing is scheduled for
                // disposal.
                Log("Unity's own acceleration structure test skipped: " +
                    "Unity reports no ray tracing support on this device " +
                    "(ray tracing would have to be built natively).");
                return;
            }
            clock.Restart();
            // In Manual mode instances are added explicitly below and the build is requested
            // through a command buffer; the Everything mask and layer mask -1 admit all modes and
            // layers.
            s_unityRtas = new RayTracingAccelerationStructure(new RayTracingAccelerationStructure.Settings(
                RayTracingAccelerationStructure.ManagementMode.Manual,
                RayTracingAccelerationStructure.RayTracingModeMask.Everything,
                -1));
            int added = 0, refused = 0;
            string firstRefusal = "";
            // Only the renderers collected as near, and each of them has a mesh.
            foreach (MeshRenderer mr in around)
            {
                try
                {
                    // One flag per submesh, all set to Enabled, so every submesh goes into the
                    // structure.
                    RayTracingSubMeshFlags[] flags = new RayTracingSubMeshFlags[
                        mr.GetComponent<MeshFilter>().sharedMesh.subMeshCount];
                    for (int i = 0; i < flags.Length; ++i)
                    {
                        flags[i] = RayTracingSubMeshFlags.Enabled;
                    }
                    s_unityRtas.AddInstance(mr, flags);
                    ++added;
                }
                catch (Exception e)
                {
                    // A renderer that Unity rejects is counted and skipped; only the first failure
                    // message is kept for the log.
                    ++refused;
                    if (firstRefusal.Length == 0)
                    {
                        firstRefusal = e.GetType().Name + ": " + e.Message;
                    }
                }
            }
            // A one-off buffer that is released right after it is executed; the reused s_cb stays
            // reserved for plugin events.
            CommandBuffer cb = new CommandBuffer
            {
                name = "GraphicsOverdrive ray tracing probe (Unity)"
            };
            cb.BuildRayTracingAccelerationStructure(s_unityRtas);
            Graphics.ExecuteCommandBuffer(cb);
            cb.Release();
            Log($"Unity's own acceleration structure: {added} renderers added, {refused} refused" +
                (refused > 0 ? $" (first: {firstRefusal})" : "") +
                $", {s_unityRtas.GetInstanceCount()} instances, {s_unityRtas.GetSize():N0} bytes, " +
                $"{clock.ElapsedMilliseconds} ms CPU to add + submit the build");
            s_lines.Add($"Unity acceleration structure: {added} renderers, {s_unityRtas.GetSize():N0} bytes");
            // Disposal waits ten frames so the build submitted above can finish;
            // DisposeUnityRtasWhenSafe checks this on each wanted Tick.
            s_disposeRtasFrame = UnityEngine.Time.frameCount + 10;
        }

        private static void DisposeUnityRtasWhenSafe()
        {
            // Does nothing until a structure exists, and again after it has been released.
            if (s_unityRtas != null && UnityEngine.Time.frameCount >= s_disposeRtasFrame)
            {
                s_unityRtas.Dispose();
                s_unityRtas = null;
            }
        }

        /// <summary>
        /// Sums the index count divided by three over the triangle submeshes; a submesh with 36
        /// indices adds 12.
        /// </summary>
        private static long Triangles(Mesh mesh)
        {
            long total = 0;
            try
            {
                // Triangles only: line and point topologies are not geometry.
                for (int sub = 0; sub < mesh.subMeshCount; ++sub)
                {
                    if (mesh.GetTopology(sub) == MeshTopology.Triangles)
                    {
                        // Integer division drops any leftover indices that do not make a whole
                        // triangle.
                        total += mesh.GetIndexCount(sub) / 3u;
                    }
                }
            }
            catch (Exception)
            {
                // A mesh that cannot report its counts is left out of the sum.
            }
            return total;
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            // A missing key shows as '?' in log and panel text instead of throwing.
            return values.TryGetValue(key, out string value) ? value : "?";
        }

        private static string YesNo(bool value)
        {
            return value ? "yes" : "no";
        }

        private static void Log(string message)
        {
            // The prefix marks probe messages in the plugin log.
            Plugin.LogInfo("[RayTracing] " + message);
        }

        private static void Note(string message)
        {
            // Note reaches both the log and the panel lines, while Log alone reaches only the log.
            Log(message);
            s_lines.Add(message);
        }
    }
}
