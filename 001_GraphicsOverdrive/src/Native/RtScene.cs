/*
 * Keeps the per-frame bookkeeping between the game scene and the native ray tracer. Tick receives
 * the camera position and range. It finds candidate roots through physics sweeps and terrain cells
 * and walks their renderers into slots under a time budget. It then moves a slice of slots in or
 * out of range, checks static ones for movement, forgets stale roots, releases idle meshes and
 * ends with uploads. SubmitFrame turns the queued instance changes and skinned vertex copies into
 * native calls for one frame id, and DisposeSkinWrappers has to run after that frame has rendered.
 * All state lives in static collections shared across the partial class, and Begin must run before
 * Tick does anything, while End or a new Begin wipes it through Clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace GraphicsOverdrive.Native
{
    /// <summary>
    /// Keeps the native ray tracing engine informed about what is around the player.
    ///
    ///  GATHER. Every root (the top of a hierarchy) that has a collider in a swept physics layer near the
    ///  player, and every terrain cell, gets its renderers walked: each mesh becomes a variant that may be
    ///  uploaded, each instance gets a category and mask, and submeshes whose material cannot be traced go
    ///  into a proxy box instead. The walk is rate limited and runs again for a root every few seconds, so
    ///  props that appear later are picked up.
    ///
    ///  MEMBERSHIP. Each frame a slice of the remembered renderers is measured from the camera and moved
    ///  between "traced" and "not". Leaving is hysteretic. Leaving does not free its mesh, the mesh stays
    ///  under a reference count and is released when it has been unused for the idle time.
    ///
    ///  PUBLISHING. Static instances are checked a slice at a time and become dynamic once they keep
    ///  moving; dynamic ones are compared every frame against what was last sent, and the queued changes
    ///  are flushed to the native side with the frame.
    ///
    ///  SKINNED. A skinned renderer with bones, no cloth component and a traceable material is traced as
    ///  skinned. Unity Cloth, MagicaCloth-rewritten renderers and non-readable skinned meshes that failed
    ///  to upload are proxied.
    /// </summary>
    internal static partial class RtScene
    {
        /// <summary>
        /// Current sizes of the root list, the upload queue and the variant list.
        /// </summary>
        internal static int RootCount { get { return s_rootList.Count; } }
        internal static int UploadsWaiting { get { return s_uploadQueue.Count; } }
        internal static int MeshCount { get { return s_variantList.Count; } }

        /// <summary>
        /// Instances, Proxies and Skinned rise in Enter and fall in Leave, so they count slots
        /// currently in range, the last two being subsets of the first.
        /// </summary>
        internal static int Instances;
        internal static int Proxies;
        internal static int Skinned;
        /// <summary>
        /// Time of the last SubmitSkinned loop that had live skinned slots, in microseconds, and a
        /// running count of skinned renderers whose vertex buffer came back null.
        /// </summary>
        internal static double SkinFetchUs;
        internal static int SkinFetchNull;
        /// <summary>
        /// Counts each mesh id the first time it is added to s_nonReadable.
        /// </summary>
        internal static int SkippedNonReadable;
        // Meshes that are not CPU-readable are read back from the GPU; these count those read-backs.
        internal static int GpuReadbacks;
        /// <summary>
        /// Read-backs requested but not yet finished, and those that failed; Step and Fail keep
        /// them current.
        /// </summary>
        internal static int GpuReadbacksWaiting;
        internal static int GpuReadbackFailed;

        /// <summary>
        /// Meshes accepted and refused by the router since the last Clear.
        /// </summary>
        internal static int MeshesUploaded;
        internal static int MeshesRejected;

        /// <summary>
        /// Terrain turns each renderer placed here into a terrain root, the same way it handles
        /// heightmap cells.
        /// </summary>
        internal static readonly List<MeshRenderer> TestTerrain = new List<MeshRenderer>();

        /// <summary>
        /// Range and camera position as passed to the last Tick; 60 applies only before the first
        /// one.
        /// </summary>
        static float s_range = 60f;
        static bool s_active;
        static Vector3 s_cam;

        /// <summary>
        /// Layer masks built by Begin: layers traced in full, layers that only get proxy boxes, the
        /// effect layer (-1 when the project has none), and the union of all three used by the
        /// physics sweep.
        /// </summary>
        static int s_layerMask;
        static int s_proxyLayerMask;
        static int s_effectLayer = -1;
        static int s_sweepMask;
        /// <summary>
        /// Seconds between sweeps and between terrain scans, the base delay before a root is walked
        /// again, how long an unreferenced mesh stays uploaded, and how long an unseen root is
        /// kept.
        /// </summary>
        const float SweepInterval = .5f;
        const float TerrainInterval = .5f;
        const float RegatherSeconds = 8f;
        const float MeshIdleRelease = 20f;
        const float ForgetSeconds = 30f;
        /// <summary>
        /// Roots with more renderers than this are not traced at all. The two budgets are per-frame
        /// milliseconds for gathering and uploading. ValidatePerFrame and DeadRootsPerFrame cap the
        /// slots and roots checked each frame, and MoveEpsilon is the per-element tolerance used by
        /// Same.
        /// </summary>
        const int MaxRenderersPerRoot = 8000;
        const double GatherBudgetMs = 1;
        const double UploadBudgetMs = 2;
        const int ValidatePerFrame = 256;
        const int DeadRootsPerFrame = 256;
        const float MoveEpsilon = .0001f;

        const float ProxyPad = .1f;
        /// <summary>
        /// Added to every dimension of a proxy box, so a flat part 0 m thick still becomes a 0.2 m
        /// slab.
        /// </summary>
        const float ProxyMinSize = .2f;

        /// <summary>
        /// CasterMargin extends the range within which ordinary geometry enters the trace;
        /// TerrainReach does the same for terrain cells, further out.
        /// </summary>
        internal const float CasterMargin = 30f;
        internal const float TerrainReach = 200f;

        // Category values shared with the native side.
        const byte CategoryTerrain = 1;
        const byte CategoryStatic = 2;
        const byte CategoryVegetation = 3;
        const byte CategoryDynamic = 4;
        const byte CategoryProxy = 5;
        const byte CategorySkinned = 6;

        /// <summary>
        /// ClassOf's verdicts: left out, traced as is, traced as bark (vegetation category),
        /// replaced by a proxy box, or traced with an alpha mask.
        /// </summary>
        enum MatClass : byte { Excluded, Opaque, Bark, Cutout, Alpha }

        /// <summary>
        /// Limits how many meshes can have GPU read-backs in flight; beyond it GpuData returns null
        /// and Upload retries the mesh later.
        /// </summary>
        const int MaxGpuReadbacksInFlight = 16;

        // Each upload gets a fresh key, so releasing an old key never frees a newer upload of the same mesh.
        static ulong s_nextKey;

        /// <summary>
        /// A hierarchy root found by the sweep, or a terrain cell, keyed by its transform's
        /// instance id. seenAt is refreshed whenever a sweep or terrain scan finds it again,
        /// nextGather schedules its next walk, and slots lists every slot made for its renderers.
        /// </summary>
        sealed class Root
        {
            public Transform t;
            public int id;
            public bool gatherQueued;
            public bool terrain;
            /// <summary>
            /// dynamic is set when the hierarchy has a Rigidbody or Animator, or later by
            /// MakeDynamic, and its instances are then compared every frame. character marks
            /// ragdoll or Character roots, whose renderers are traced on any layer and withdrawn
            /// while invisible.
            /// </summary>
            public bool dynamic;
            public bool character;
            public Heightmap heightmap;
            public MeshRenderer testTerrain;
            public float nextGather;
            public float seenAt;
            public readonly List<int> slots = new List<int>();
        }

        /// <summary>
        /// One uploadable unit: a mesh with a chosen set of submeshes and masks, shared by every
        /// slot that draws it the same way. refs and live track the slots currently in range, and
        /// key is the native key of the current upload, 0 when there is none.
        /// </summary>
        sealed class Variant
        {
            public Mesh mesh;
            public int meshId;
            public ulong include;
            public bool terrain;
            /// <summary>
            /// Filled from the skinned flag that KeepOrAdd passes to GetVariant, so a mesh used
            /// both skinned and unskinned gets two variants.
            /// </summary>
            public bool topology;
            public ulong key;
            /// <summary>
            /// queued means it sits in s_uploadQueue, so it is not enqueued twice. rejected marks a
            /// mesh that was refused or unreadable and is never entered again. dirty is set by
            /// MeshChanged.
            /// </summary>
            public bool queued;
            public bool rejected;
            public bool dirty;
            /// <summary>
            /// When set, QueueSet adds bit 2 to the flags it sends.
            /// </summary>
            public bool flip;
            public int refs;
            /// <summary>
            /// Time at which refs last dropped to 0; ReleaseIdle frees the upload 20 s after it.
            /// </summary>
            public float idleSince;
            public readonly HashSet<int> live = new HashSet<int>();

            // Alpha-tested submeshes: which submeshes carry a mask, the mask ids and texture scale/offset per
            // submesh, and a signature over them so variants that differ only in their masks do not share a
            // cache entry.
            public ulong alphaBits;
            public uint[] maskIds;
            public Vector4[] st;
            public ulong alphaSig;
        }

        /// <summary>
        /// State of one renderer or one proxy box, stored by value in s_slots and changed through
        /// ref locals so edits land in the array.
        /// </summary>
        struct Slot
        {
            public bool used;
            public Renderer renderer;
            public Transform transform;
            public Root root;
            public Variant variant;
            /// <summary>
            /// mask, flags and category travel with every set op; masks used here are 1 for
            /// terrain, 2 static, 4 vegetation, 8 dynamic or skinned and 16 proxy.
            /// </summary>
            public byte mask;
            public byte flags;
            public byte category;
            /// <summary>
            /// inRange means entered and counted in refs. sentKey is the key of the last set op, 0
            /// when nothing is on the native side. sent is the matrix last sent, compared against
            /// to detect movement.
            /// </summary>
            public bool inRange;
            public ulong sentKey;
            public Matrix4x4 sent;
            public Bounds bounds;          // world bounds
            /// <summary>
            /// Number of moves Validate saw within ten seconds of each other, and the time of the
            /// last one.
            /// </summary>
            public int moves; public float lastMove;
            public bool proxy;             // a box standing in for submeshes whose material cannot be traced
            public bool skinned;
            /// <summary>
            /// Set while a character renderer is invisible and its instance has been removed.
            /// </summary>
            public bool hidden;
            /// <summary>
            /// The slot's own copy of a skinned vertex buffer and its native pointer; the copy is
            /// remade when the source size changes and freed by ReleaseCopy.
            /// </summary>
            public GraphicsBuffer copy;
            public IntPtr copyPtr;
            public bool aabb;              // box over the renderer's current world bounds
            public Matrix4x4 local;        // proxy box shape in the renderer's space
            public uint matSet;            // id of the submitted material set
        }

        /// <summary>
        /// Slots below s_slotHigh have been handed out at least once. Freed ones go on s_freeSlots
        /// and are reused before the array grows, doubling each time.
        /// </summary>
        static Slot[] s_slots = new Slot[1024];
        static int s_slotHigh;
        static readonly Stack<int> s_freeSlots = new Stack<int>();

        /// <summary>
        /// Roots by id for lookup, plus a list for cursor-based slices; ForgetRoot reorders the
        /// list by swap-removal.
        /// </summary>
        static readonly Dictionary<int, Root> s_roots = new Dictionary<int, Root>();
        static readonly List<Root> s_rootList = new List<Root>();
        /// <summary>
        /// Roots waiting to be walked; Root.gatherQueued keeps each one in it at most once.
        /// </summary>
        static readonly Queue<Root> s_gatherQueue = new Queue<Root>();
        /// <summary>
        /// Variants by (mesh id, include mask, skinned flag, alpha signature).
        /// </summary>
        static readonly Dictionary<(int, ulong, bool, ulong), Variant> s_variants = new Dictionary<(int, ulong, bool, ulong), Variant>();
        static readonly List<Variant> s_variantList = new List<Variant>();
        static readonly Queue<Variant> s_uploadQueue = new Queue<Variant>();
        /// <summary>
        /// Mesh ids whose data could not be read; GatherRoot gives their renderers proxy boxes
        /// instead.
        /// </summary>
        static readonly HashSet<int> s_nonReadable = new HashSet<int>();
        /// <summary>
        /// Material class by material instance id; Clear leaves it as is.
        /// </summary>
        static readonly Dictionary<int, MatClass> s_matClass = new Dictionary<int, MatClass>();

        /// <summary>
        /// Non-skinned in-range slots on dynamic roots or with live-bounds boxes, compared every
        /// frame by UpdateDynamic. The scratch list holds copies of sets that change while they are
        /// walked.
        /// </summary>
        static readonly HashSet<int> s_dynamicLive = new HashSet<int>();
        static readonly List<int> s_dynamicScratch = new List<int>();

        /// <summary>
        /// Instance ops collected during the frame; Flush submits the first s_opCount and resets
        /// it, and the array doubles when full.
        /// </summary>
        static RtAbi.RtInstanceOp[] s_ops = new RtAbi.RtInstanceOp[1024];
        static int s_opCount;

        /// <summary>
        /// Skinned records built by SubmitSkinned, the in-range skinned slots, and the vertex
        /// buffer wrappers fetched this frame that await disposal.
        /// </summary>
        static RtAbi.RtSkinned[] s_skin = new RtAbi.RtSkinned[64];
        static int s_skinCount;
        static readonly HashSet<int> s_skinLive = new HashSet<int>();
        static readonly List<GraphicsBuffer> s_skinWrappers = new List<GraphicsBuffer>();
        /// <summary>
        /// Root ids on the effect layer found to have no Ragdoll, skipped later without a component
        /// lookup; the set is emptied once it passes 8192 entries.
        /// </summary>
        static readonly HashSet<int> s_notRagdoll = new HashSet<int>();
        /// <summary>
        /// Mesh keys to release at the next Flush.
        /// </summary>
        static readonly List<ulong> s_releases = new List<ulong>();

        /// <summary>
        /// NaN makes the first distance test in Sweep fail, so the first Tick always counts as
        /// moved and sweeps.
        /// </summary>
        static Vector3 s_lastSweepPos = new Vector3(float.NaN, 0, 0);
        /// <summary>
        /// Result buffer for the sweep; a full buffer is taken as a sign that colliders were cut
        /// off.
        /// </summary>
        static readonly Collider[] s_colliders = new Collider[4096];
        static readonly List<Renderer> s_renderers = new List<Renderer>();
        static readonly List<LODGroup> s_lodGroups = new List<LODGroup>();
        /// <summary>
        /// Ids of the current LOD group's first-level renderers, and ids of renderers that appear
        /// only in later levels.
        /// </summary>
        static readonly HashSet<int> s_lod0 = new HashSet<int>();
        static readonly HashSet<int> s_lodExcluded = new HashSet<int>();
        static readonly List<Material> s_mats = new List<Material>();
        /// <summary>
        /// During GatherRoot, maps Key(renderer, proxy) of the root's existing slots to their
        /// index; s_keep collects the slots that the walk confirmed or created.
        /// </summary>
        static readonly Dictionary<long, int> s_byRenderer = new Dictionary<long, int>();
        static readonly HashSet<int> s_keep = new HashSet<int>();
        /// <summary>
        /// Roots whose alpha masks were not settled; they are walked again once RtAlphaMasks
        /// reports new masks.
        /// </summary>
        static readonly HashSet<Root> s_maskWaiters = new HashSet<Root>();
        /// <summary>
        /// Material set ids by hash of their material id list; ids start at 1 because 0 means no
        /// set.
        /// </summary>
        static readonly Dictionary<ulong, uint> s_matSets = new Dictionary<ulong, uint>();
        static readonly List<uint> s_setIds = new List<uint>();
        static uint s_nextMatSet = 1;
        /// <summary>
        /// Per-submesh mask ids and scale/offset written by Classify and cloned into a new variant;
        /// only entries whose bit is in alphaBits are meaningful.
        /// </summary>
        static readonly uint[] s_maskIds = new uint[64];
        static readonly Vector4[] s_st = new Vector4[64];
        /// <summary>
        /// Next run times for the sweep, the terrain scan and idle release, and round-robin cursors
        /// for membership, validation, dead roots and re-gathering.
        /// </summary>
        static float s_nextSweep, s_nextTerrain, s_nextIdleCheck;
        static int s_memberCursor, s_validateCursor, s_deadCursor, s_regatherCursor;
        /// <summary>
        /// Each of the two large-case messages is logged once; Clear does not reset these flags.
        /// </summary>
        static bool s_overflowLogged;
        static bool s_bigRootLogged;

        /// <summary>
        /// Receives a zero-terminated reason from the router when it refuses a mesh.
        /// </summary>
        static readonly byte[] s_err = new byte[256];
        static readonly Stopwatch s_sw = new Stopwatch();
        /// <summary>
        /// Shader property ids for the cull mode and alpha cutoff that ClassOf reads.
        /// </summary>
        static readonly int s_cullId = Shader.PropertyToID("_Cull");
        static readonly int s_cutoffId = Shader.PropertyToID("_Cutoff");

        // Unit box mesh that proxies stand on.
        static Mesh s_cube;

        // ------------------------------------------------------------ LIFETIME

        internal static void Begin()
        {
            // Clear runs first, so a Begin after an earlier session starts from nothing.
            Clear();
            s_layerMask = BuildLayerMask(out string excluded);
            s_proxyLayerMask = BuildProxyLayerMask(out string proxied);
            s_effectLayer = LayerMask.NameToLayer("effect");
            // The sweep also covers the effect layer so ragdolls on it can be found; Consider
            // turns such colliders into roots only when a Ragdoll is present.
            s_sweepMask = s_layerMask | s_proxyLayerMask | (s_effectLayer >= 0 ? 1 << s_effectLayer : 0);
            s_active = true;
            Plugin.LogInfo($"[RayTracing] scene tracking on: physics layers 0x{s_layerMask:x8} traced (left out: {excluded}), 0x{s_proxyLayerMask:x8} proxy boxes only ({proxied})");
        }

        internal static void End()
        {
            s_active = false;
            Clear();
        }

        static void Clear()
        {
            s_roots.Clear();
            s_rootList.Clear();
            s_gatherQueue.Clear();
            s_variants.Clear();
            s_variantList.Clear();
            s_uploadQueue.Clear();
            s_nonReadable.Clear();
            s_gpuMeshes.Clear();
            s_gpuInFlight = 0;
            GpuReadbacks = GpuReadbacksWaiting = GpuReadbackFailed = 0;
            s_dynamicLive.Clear();
            s_maskWaiters.Clear();
            for (int i = 0; i < s_slotHigh; i++) ReleaseCopy(ref s_slots[i]);
            s_skinLive.Clear();
            DisposeSkinWrappers();
            s_notRagdoll.Clear();
            Array.Clear(s_slots, 0, s_slots.Length);
            s_slotHigh = 0;
            s_freeSlots.Clear();
            s_opCount = 0;
            s_releases.Clear();
            s_nextSweep = s_nextTerrain = s_nextIdleCheck = 0;
            s_lastSweepPos = new Vector3(float.NaN, 0, 0);
            s_memberCursor = s_validateCursor = s_deadCursor = s_regatherCursor = 0;
            s_flushFailed = false;
            Instances = 0;
            Proxies = 0;
            Skinned = 0;
            s_skinCount = 0;
            SkippedNonReadable = 0;
            MeshesUploaded = 0;
            MeshesRejected = 0;
            LastReject = "";
        }

        static int BuildLayerMask(out string excluded)
        {
            string[] names =
            {
                "UI", "Ignore Raycast", "TransparentFX", "Water", "WaterVolume", "character", "character_net",
                "character_ghost", "character_noenv", "character_trigger", "hitbox", "effect", "ghost", "smoke",
                "InstanceRenderer", "skybox", "viewblock", "terrain", "item", "weapon", "projectile", "camera",
                "blocker", "pathblocker", "Default_small_trigger"
            };
            // Starts from every layer and clears each listed one that exists; names the project
            // does not define are skipped. Example: if only "Water" existed, as layer 4, the mask
            // would be all bits but 0x10.
            int mask = -1;
            var left = new List<string>();
            foreach (string name in names)
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer < 0) continue;
                mask &= ~(1 << layer);
                left.Add(name + "=" + layer);
            }
            excluded = string.Join(", ", left);
            return mask;
        }

        static int BuildProxyLayerMask(out string proxied)
        {
            // Character and item layers get proxy boxes only; proxied reads "none" when none of
            // them exist.
            int mask = 0;
            var used = new List<string>();
            foreach (string name in new[] { "character", "character_net", "character_ghost", "character_noenv", "item" })
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer < 0) continue;
                mask |= 1 << layer;
                used.Add(name + "=" + layer);
            }
            proxied = used.Count > 0 ? string.Join(", ", used) : "none";
            return mask;
        }

        internal static void Tick(Vector3 camera, float range)
        {
            // Nothing runs before Begin or after End.
            if (!s_active) return;
            float now = Time.unscaledTime;
            s_cam = camera;
            s_range = range;
            // Masks and materials advance first, so NewlyReady reflects this frame before roots
            // are walked again.
            RtAlphaMasks.Tick();
            RtMaterials.Tick();
            if (RtAlphaMasks.NewlyReady)
            {
                RtAlphaMasks.NewlyReady = false;
                // Every root that had an alpha material without a settled mask is walked again now
                // that masks have arrived.
                foreach (var root in s_maskWaiters) QueueGather(root);
                s_maskWaiters.Clear();
            }
            // Order matters: new roots are found, walked into slots and moved in range, which
            // queues uploads, then checked for movement and age. Upload runs last so variants
            // queued by Enter this frame can upload at once.
            Sweep(now);
            Terrain(now);
            Gather(now);
            Membership(now);
            Validate(now);
            DeadRoots(now);
            ReleaseIdle(now);
            Upload();
        }

        internal static void SubmitFrame(ulong frameId)
        {
            if (!s_active) return;
            // UpdateDynamic must run before Flush so its ops go out with this frame's id.
            UpdateDynamic();
            Flush(frameId);
            SubmitSkinned(frameId);
        }

        // ------------------------------------------------------------ GATHER

        static void Sweep(float now)
        {
            // A sweep runs at most every 0.5 s unless the camera moved a tenth of the range (at
            // least 4 m); with range 60 that is 6 m.
            float step = Mathf.Max(4f, s_range * .1f);
            bool moved = !(Vector3.SqrMagnitude(s_cam - s_lastSweepPos) < step * step);
            if (now < s_nextSweep && !moved) return;
            s_nextSweep = now + SweepInterval;
            s_lastSweepPos = s_cam;
            // With range 60 the radius is (60 + 30) * 1.1 = 99 m.
            float radius = (s_range + CasterMargin) * 1.1f;
            int n = Physics.OverlapSphereNonAlloc(s_cam, radius, s_colliders, s_sweepMask, QueryTriggerInteraction.Ignore);
            Consider(n, now);
            // A full buffer may have dropped colliders, so the space is searched again as eight
            // boxes, one per octant, each reaching one radius out from the camera along each axis,
            // which together cover the cube around the sphere.
            if (n < s_colliders.Length) return;

            if (!s_overflowLogged)
            {
                s_overflowLogged = true;
                Plugin.LogInfo($"[RayTracing] scene: more than {s_colliders.Length} colliders within {radius:0} m, searching octant by octant");
            }
            float half = radius * .5f;
            for (int o = 0; o < 8; o++)
            {
                // Bits 0, 1 and 2 of o pick the sign on x, y and z; with radius 99 each box centre
                // sits 49.5 m out on each axis, with half size 49.5 m.
                var center = s_cam + new Vector3((o & 1) != 0 ? half : -half, (o & 2) != 0 ? half : -half, (o & 4) != 0 ? half : -half);
                Consider(Physics.OverlapBoxNonAlloc(center, new Vector3(half, half, half), s_colliders,
                    Quaternion.identity, s_sweepMask, QueryTriggerInteraction.Ignore), now);
            }
        }

        /// <summary>
        /// Turns the first n sweep hits into roots keyed by their topmost transform.
        /// </summary>
        static void Consider(int n, float now)
        {
            for (int i = 0; i < n; i++)
            {
                var collider = s_colliders[i];
                // Each buffer entry is cleared as it is read, so the shared array holds no
                // references between sweeps.
                s_colliders[i] = null;
                if (collider == null) continue;
                var t = collider.transform.root;
                int id = t.GetInstanceID();
                Root root;
                // A known root only has seenAt refreshed; walking it again is left to Gather's
                // schedule.
                if (s_roots.TryGetValue(id, out root)) { root.seenAt = now; continue; }

                bool ragdoll = false;
                // Effect-layer hits make a root only when that root has a Ragdoll; roots without
                // one are remembered in s_notRagdoll and skipped next time.
                if (collider.gameObject.layer == s_effectLayer)
                {
                    if (s_notRagdoll.Contains(id)) continue;
                    ragdoll = t.GetComponent<Ragdoll>() != null;
                    if (!ragdoll)
                    {
                        if (s_notRagdoll.Count > 8192) s_notRagdoll.Clear();
                        s_notRagdoll.Add(id);
                        continue;
                    }
                }
                // dynamic searches inactive children too, so any Rigidbody or Animator in the
                // hierarchy counts.
                root = new Root
                {
                    t = t, id = id, seenAt = now,
                    dynamic = t.GetComponentInChildren<Rigidbody>(true) != null || t.GetComponentInChildren<Animator>(true) != null
                };
                // Ragdolls count as characters, so their renderers are traced whatever their
                // layer.
                root.character = ragdoll || t.GetComponent<Character>() != null;
                s_roots.Add(id, root);
                s_rootList.Add(root);
                QueueGather(root);
            }
        }

        /// <summary>
        /// Every 0.5 s registers terrain roots for the TestTerrain renderers and for each active,
        /// non-distant Heightmap, keyed by their own transform rather than the hierarchy root.
        /// </summary>
        static void Terrain(float now)
        {
            if (now < s_nextTerrain) return;
            s_nextTerrain = now + TerrainInterval;
            for (int i = 0; i < TestTerrain.Count; i++)
            {
                var renderer = TestTerrain[i];
                if (renderer == null) continue;
                int id = renderer.transform.GetInstanceID();
                Root root;
                if (s_roots.TryGetValue(id, out root)) { root.seenAt = now; continue; }
                root = new Root { t = renderer.transform, id = id, seenAt = now, terrain = true, testTerrain = renderer };
                s_roots.Add(id, root);
                s_rootList.Add(root);
                QueueGather(root);
            }
            foreach (IMonoUpdater updater in Heightmap.Instances)
            {
                var hm = updater as Heightmap;
                // Distant-LOD and inactive cells are skipped; a known cell that later turns
                // distant is forgotten by DeadRoots.
                if (hm == null || hm.IsDistantLod || !hm.isActiveAndEnabled) continue;
                int id = hm.transform.GetInstanceID();
                Root root;
                if (s_roots.TryGetValue(id, out root)) { root.seenAt = now; continue; }
                root = new Root { t = hm.transform, id = id, seenAt = now, terrain = true, heightmap = hm };
                s_roots.Add(id, root);
                s_rootList.Add(root);
                QueueGather(root);
            }
        }

        static void QueueGather(Root root)
        {
            // A root is queued at most once; Gather clears the flag when it dequeues it.
            if (root.gatherQueued) return;
            root.gatherQueued = true;
            s_gatherQueue.Enqueue(root);
        }

        static void Gather(float now)
        {
            s_sw.Restart();
            if (s_rootList.Count > 0)
            {
                // Four roots per frame are visited round-robin and those past nextGather are
                // queued again, so with 400 roots each is checked every 100 frames.
                for (int i = 0; i < 4; i++)
                {
                    var root = s_rootList[s_regatherCursor++ % s_rootList.Count];
                    if (now >= root.nextGather) QueueGather(root);
                }
            }
            // Walks queued roots until 1 ms has passed; roots forgotten since they were queued are
            // skipped.
            while (s_gatherQueue.Count > 0 && s_sw.Elapsed.TotalMilliseconds < GatherBudgetMs)
            {
                var root = s_gatherQueue.Dequeue();
                root.gatherQueued = false;
                if (s_roots.ContainsKey(root.id)) GatherRoot(root, now);
            }
        }

        static void GatherRoot(Root root, float now)
        {
            // A destroyed root transform forgets the root and frees its slots.
            if (root.t == null) { ForgetRoot(root); return; }
            // The next walk is staggered by the low three id bits: an id whose low bits are 101
            // waits 8 + 5 * 0.25 = 9.25 s.
            root.nextGather = now + RegatherSeconds + (root.id & 7) * .25f;
            // Reset before Classify runs, which sets it when an alpha mask may still arrive.
            s_rootWaits = false;

            // Existing slots are indexed by renderer and proxy bit, so the walk keeps them instead
            // of making new ones.
            s_byRenderer.Clear();
            foreach (int i in root.slots)
                if (s_slots[i].renderer != null) s_byRenderer[Key(s_slots[i].renderer, s_slots[i].proxy)] = i;
            s_keep.Clear();

            if (root.terrain)
            {
                var renderer = root.heightmap != null ? root.heightmap.GetComponent<MeshRenderer>() : root.testTerrain;
                var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                // Terrain needs an enabled renderer with a readable mesh, or the cell is retried
                // after 1 s; its one slot uses submesh 0, mask 1, flags 1 and the terrain
                // category.
                if (renderer != null && filter != null && filter.sharedMesh != null && renderer.enabled && filter.sharedMesh.isReadable)
                    KeepOrAdd(root, renderer, filter.sharedMesh, 1, 1, 1, CategoryTerrain, true);
                else
                    root.nextGather = now + 1f;
            }
            else
            {
                root.t.GetComponentsInChildren(false, s_renderers);
                // With too many renderers the list is emptied, so no slot is kept and every
                // existing slot of this root is freed below.
                if (s_renderers.Count > MaxRenderersPerRoot)
                {
                    if (!s_bigRootLogged)
                    {
                        s_bigRootLogged = true;
                        Plugin.LogInfo($"[RayTracing] scene: '{root.t.name}' has {s_renderers.Count} renderers, more than {MaxRenderersPerRoot}: left to the game's shadows");
                    }
                    s_renderers.Clear();
                }

                // Only the first LOD is traced; renderers that appear only in later LODs are left out.
                s_lodExcluded.Clear();
                root.t.GetComponentsInChildren(false, s_lodGroups);
                foreach (var group in s_lodGroups)
                {
                    // Groups with a single level are ignored, and a renderer shared by LOD 0 and a
                    // later level stays traced.
                    LOD[] lods = group.GetLODs();
                    if (lods.Length < 2) continue;
                    s_lod0.Clear();
                    foreach (var r in lods[0].renderers)
                        if (r != null) s_lod0.Add(r.GetInstanceID());
                    for (int l = 1; l < lods.Length; l++)
                        foreach (var r in lods[l].renderers)
                            if (r != null && !s_lod0.Contains(r.GetInstanceID())) s_lodExcluded.Add(r.GetInstanceID());
                }
                s_lodGroups.Clear();

                foreach (var r in s_renderers)
                {
                    // Skips disabled renderers, those that cast no shadow, static-batched ones and
                    // those found only in later LODs.
                    if (r == null || !r.enabled || r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off
                        || r.isPartOfStaticBatch || s_lodExcluded.Contains(r.GetInstanceID())) continue;
                    var go = r.gameObject;
                    int layerBit = 1 << go.layer;
                    // Characters are traceable on any layer. Otherwise a renderer on a proxy layer
                    // only gets boxes, and any other untraced layer is left out.
                    bool traceable = root.character || (layerBit & s_layerMask) != 0;
                    if (!traceable && (layerBit & s_proxyLayerMask) == 0) continue;

                    var skin = r as SkinnedMeshRenderer;
                    if (skin != null)
                    {
                        Mesh mesh = skin.sharedMesh;
                        // A skinned renderer is traced as skinned when some submesh has a usable
                        // material and it has bones and no Unity Cloth; a non-readable mesh
                        // qualifies until its read-back has failed.
                        ulong include = mesh != null ? ClassifySkinned(skin, mesh) : 0;
                        bool traced = include != 0 && skin.bones.Length != 0 && !HasUnityCloth(skin);
                        if (traced && (mesh.isReadable || !s_nonReadable.Contains(mesh.GetInstanceID())))
                        {
                            // Skinned slots use mask 8 and flags 4, and InstanceMatrix places them
                            // at the root bone.
                            KeepOrAdd(root, r, mesh, include, 8, 4, CategorySkinned, false, true);
                            continue;
                        }
                        // With no bones or with a cloth component the renderer gets a box over its
                        // live world bounds. When it would be traced but its mesh is known
                        // unreadable, it gets the same box, and the mesh is counted once in
                        // SkippedNonReadable.
                        if (include != 0 && !traced)
                            AddProxy(root, r, Matrix4x4.identity, true);
                        else if (include != 0)
                        {
                            if (s_nonReadable.Add(mesh.GetInstanceID())) SkippedNonReadable++;
                            AddProxy(root, r, Matrix4x4.identity, true);
                        }
                    }
                    else if (r is MeshRenderer && go.GetComponent<Heightmap>() == null)
                    {
                        // Objects with a Heightmap are excluded above because terrain roots handle
                        // them.
                        var filter = go.GetComponent<MeshFilter>();
                        Mesh mesh = filter != null ? filter.sharedMesh : null;
                        if (mesh == null) continue;

                        // On character roots, a renderer under the cloth type that MagicaRewritten
                        // looks up gets one box over its whole mesh.
                        if (root.character && MagicaRewritten(r))
                        {
                            AddProxy(root, r, SubmeshBox(mesh, ulong.MaxValue), false);
                            continue;
                        }

                        // Classify splits the submeshes into traced ones (the return value) and
                        // box ones (cutout).
                        ulong include = Classify(r, mesh, out bool bark, out ulong cutout, out ulong alphaBits, out ulong alphaSig);
                        // On proxy-only layers every traced submesh joins the box instead.
                        if (!traceable)
                        {
                            cutout |= include;
                            alphaBits = 0;
                            include = 0;
                        }
                        else if (include != 0 && !mesh.isReadable && s_nonReadable.Contains(mesh.GetInstanceID()))
                        {
                            cutout |= include;
                            alphaBits = 0;
                            include = 0;
                        }
                        if (include != 0)
                        {
                            // Dynamic roots get mask 8 and the dynamic category. Bark or masked
                            // alpha submeshes get mask 4 and vegetation. Everything else gets mask
                            // 2 and static.
                            byte mask = (byte)(root.dynamic ? 8 : bark || alphaBits != 0 ? 4 : 2);
                            byte category = root.dynamic ? CategoryDynamic : bark || alphaBits != 0 ? CategoryVegetation : CategoryStatic;
                            KeepOrAdd(root, r, mesh, include, mask, 0, category, false, false, alphaBits, alphaSig);
                        }
                        // Submeshes that cannot be traced share one box over their combined
                        // bounds, in a separate slot keyed with the proxy bit, so one renderer can
                        // have both a traced slot and a box.
                        if (cutout != 0)
                            AddProxy(root, r, SubmeshBox(mesh, cutout), false);
                    }
                }
                s_renderers.Clear();
            }

            // The root is walked again when RtAlphaMasks reports new masks.
            if (s_rootWaits) s_maskWaiters.Add(root);

            // The loop runs backwards so RemoveAt does not shift entries still to be checked;
            // every slot this walk did not confirm is freed, which also removes its instance.
            for (int n = root.slots.Count - 1; n >= 0; n--)
            {
                int slot = root.slots[n];
                if (s_keep.Contains(slot)) continue;
                FreeSlot(slot);
                root.slots.RemoveAt(n);
            }
        }

        /// <summary>
        /// Packs a renderer id with a proxy bit: id 500 gives 1000 for its mesh slot and 1001 for
        /// its box.
        /// </summary>
        static long Key(Renderer r, bool proxy)
        {
            return (long)r.GetInstanceID() << 1 | (proxy ? 1L : 0L);
        }

        static void KeepOrAdd(Root root, Renderer r, Mesh mesh, ulong include, byte mask, byte flags, byte category,
            bool terrain, bool skinned = false, ulong alphaBits = 0, ulong alphaSig = 0)
        {
            int existing;
            // An existing slot is kept when mesh, include mask, skinned flag and alpha signature
            // all match; only mask, category, bounds and material set are refreshed.
            if (s_byRenderer.TryGetValue(Key(r, false), out existing))
            {
                ref var s = ref s_slots[existing];
                if (s.variant != null && s.variant.mesh == mesh && s.variant.include == include
                    && s.skinned == skinned && s.variant.alphaSig == alphaSig)
                {
                    s.mask = mask;
                    s.category = category;
                    // Static roots cache bounds here, while dynamic ones are measured by live
                    // bounds in Membership.
                    if (!root.dynamic) s.bounds = r.bounds;
                    uint set = MaterialSetOf(r, mesh, include, terrain);
                    // A changed material set is sent again right away when the slot is live.
                    if (set != s.matSet)
                    {
                        s.matSet = set;
                        if (s.inRange) QueueSet(existing);
                    }
                    s_keep.Add(existing);
                    return;
                }
            }

            // Otherwise a new slot is made. Any old slot for the same renderer is not in s_keep
            // and is freed at the end of GatherRoot.
            var v = GetVariant(mesh, include, terrain, skinned, alphaBits, alphaSig);
            // A rejected variant gets no slot.
            if (v.rejected) return;
            if (skinned)
            {
                var skin = (SkinnedMeshRenderer)r;
                // Lets SubmitSkinned copy the renderer's skinned vertex buffer with
                // Graphics.CopyBuffer.
                if ((skin.vertexBufferTarget & GraphicsBuffer.Target.CopySource) == 0)
                    skin.vertexBufferTarget |= GraphicsBuffer.Target.CopySource;
            }

            int slot = AllocSlot();
            ref var n = ref s_slots[slot];
            n.used = true;
            n.renderer = r;
            n.transform = r.transform;
            n.root = root;
            n.variant = v;
            n.mask = mask;
            n.flags = flags;
            n.category = category;
            // New slots start out of range, and Membership enters them once they are close enough.
            n.inRange = false;
            n.sentKey = 0;
            n.bounds = r.bounds;
            n.moves = 0;
            n.proxy = false;
            n.skinned = skinned;
            n.hidden = false;
            n.aabb = false;
            n.local = Matrix4x4.identity;
            n.matSet = MaterialSetOf(r, mesh, include, terrain);
            root.slots.Add(slot);
            s_keep.Add(slot);
        }

        /// <summary>
        /// Hashes the material ids of the submeshes UploadMesh keeps (included triangle lists with
        /// at least 3 indices) into one set id registered with the router.
        /// </summary>
        static unsafe uint MaterialSetOf(Renderer r, Mesh mesh, ulong include, bool terrain)
        {
            s_setIds.Clear();
            int submeshes = Math.Min(mesh.subMeshCount, 64);
            if (!terrain) r.GetSharedMaterials(s_mats);
            for (int i = 0; i < submeshes; i++)
            {
                if ((include & 1UL << i) == 0) continue;
                var sm = mesh.GetSubMesh(i);
                // Terrain uses one fixed id per submesh, and a submesh without a material gets 0.
                if (sm.topology == MeshTopology.Triangles && sm.indexCount >= 3)
                    s_setIds.Add(terrain ? RtMaterials.TerrainId : i < s_mats.Count ? RtMaterials.IdOf(s_mats[i]) : 0u);
            }
            s_mats.Clear();
            if (s_setIds.Count == 0) return 0;

            // An FNV-1a style hash over the ids, its seed mixed with the list length in the top
            // byte.
            ulong hash = 1469598103934665603UL ^ (ulong)s_setIds.Count << 56;
            foreach (uint id in s_setIds) hash = (hash ^ id) * 1099511628211UL;
            uint set;
            // Equal lists reuse their id, so each set is submitted to the router once.
            if (s_matSets.TryGetValue(hash, out set)) return set;

            set = s_nextMatSet++;
            uint[] ids = s_setIds.ToArray();
            fixed (uint* p = ids)
            {
                // On refusal the method returns 0 and caches nothing, so a later call tries again
                // under a new id.
                if (RtAbi.go_rt_submit_material_set(set, p, (uint)ids.Length) != 1) return 0;
            }
            s_matSets.Add(hash, set);
            return set;
        }

        static void AddProxy(Root root, Renderer r, in Matrix4x4 local, bool aabb)
        {
            int existing;
            if (s_byRenderer.TryGetValue(Key(r, true), out existing))
            {
                ref var s = ref s_slots[existing];
                // An existing box is refreshed in place; a change of shape or of the live-bounds
                // mode is sent again at once when in range.
                bool changed = !Same(in s.local, in local) || s.aabb != aabb;
                s.local = local;
                s.aabb = aabb;
                if (!root.dynamic && !aabb) s.bounds = r.bounds;
                if (changed && s.inRange)
                {
                    s.sent = InstanceMatrix(in s);
                    QueueSet(existing);
                }
                s_keep.Add(existing);
                return;
            }

            // All boxes share one variant built on the unit cube mesh, with submesh 0 included.
            if (s_cube == null) s_cube = MakeCube();
            var v = GetVariant(s_cube, 1, false);
            if (v.rejected) return;

            int slot = AllocSlot();
            ref var n = ref s_slots[slot];
            n.used = true;
            n.renderer = r;
            n.transform = r.transform;
            n.root = root;
            n.variant = v;
            // Boxes use mask 16, the proxy category and no material set.
            n.mask = 16;
            n.flags = 0;
            n.category = CategoryProxy;
            n.inRange = false;
            n.sentKey = 0;
            n.bounds = r.bounds;
            n.moves = 0;
            n.proxy = true;
            n.skinned = false;
            n.hidden = false;
            n.aabb = aabb;
            n.local = local;
            n.matSet = 0;
            root.slots.Add(slot);
            s_keep.Add(slot);
        }

        // The box over the selected submeshes (the whole mesh if none has a size), padded so that
        // tiny or flat parts still cast.
        static Matrix4x4 SubmeshBox(Mesh mesh, ulong bits)
        {
            // Submeshes with zero-size bounds are skipped. Example: one selected submesh of size
            // (2, 0, 1) centred at the origin gives a box of size (2.2, 0.2, 1.2) there.
            bool any = false;
            Bounds box = default;
            int submeshes = Math.Min(mesh.subMeshCount, 64);
            for (int i = 0; i < submeshes; i++)
            {
                if ((bits & 1UL << i) == 0) continue;
                Bounds b = mesh.GetSubMesh(i).bounds;
                if (b.size == Vector3.zero) continue;
                if (any) box.Encapsulate(b);
                else box = b;
                any = true;
            }
            // When no selected submesh has a size, the whole mesh bounds are used.
            if (!any) box = mesh.bounds;
            return Matrix4x4.TRS(box.center, Quaternion.identity,
                Vector3.Max(box.size + ProxyMinSize * Vector3.one, ProxyMinSize * Vector3.one));
        }

        static Mesh MakeCube()
        {
            var mesh = new Mesh { name = "GO RT proxy box", hideFlags = HideFlags.HideAndDontSave };
            var vertices = new Vector3[8];
            // Bits 0, 1 and 2 of i choose -0.5 or +0.5 on x, y and z, giving a unit cube around
            // the origin that proxy matrices scale to the box size.
            for (int i = 0; i < 8; i++)
                vertices[i] = new Vector3((i & 1) != 0 ? .5f : -.5f, (i & 2) != 0 ? .5f : -.5f, (i & 4) != 0 ? .5f : -.5f);
            mesh.vertices = vertices;
            // The 36 indices form two triangles on each of the six faces.
            mesh.triangles = new[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        // ------------------------------------------------------------ MATERIALS

        static ulong ClassifySkinned(Renderer r, Mesh mesh)
        {
            // Every triangle submesh with a non-excluded material counts, so alpha and cutout
            // materials are included here, unlike in Classify; submeshes beyond the material count
            // are ignored.
            r.GetSharedMaterials(s_mats);
            int submeshes = Math.Min(Math.Min(mesh.subMeshCount, 64), s_mats.Count);
            ulong include = 0;
            for (int i = 0; i < submeshes; i++)
                if (mesh.GetTopology(i) == MeshTopology.Triangles && ClassOf(s_mats[i]) != MatClass.Excluded)
                    include |= 1UL << i;
            s_mats.Clear();
            return include;
        }

        /// <summary>
        /// True when at least one material is not Excluded.
        /// </summary>
        static bool CastsWithMaterials(Renderer r)
        {
            r.GetSharedMaterials(s_mats);
            bool casts = false;
            foreach (var m in s_mats) casts |= ClassOf(m) != MatClass.Excluded;
            s_mats.Clear();
            return casts;
        }

        // Sorts a material into what is traced as is, traced with its alpha mask, proxied by a box, or left
        // out; the result is cached per material.
        static MatClass ClassOf(Material m)
        {
            // Null materials are excluded, and results are cached by material instance id, so each
            // material is classified once.
            if (m == null) return MatClass.Excluded;
            int key = m.GetInstanceID();
            MatClass cached;
            if (s_matClass.TryGetValue(key, out cached)) return cached;

            string name = m.shader != null ? m.shader.name : "";
            int queue = m.renderQueue;
            // Missing properties default to back-face culling and a zero cutoff; the cutoff is
            // only logged.
            float cull = m.HasProperty(s_cullId) ? m.GetFloat(s_cullId) : 2; // 2 = Back
            float cutoff = m.HasProperty(s_cutoffId) ? m.GetFloat(s_cutoffId) : 0;

            MatClass result;
            string why;
            // Render queues above 2500 count as transparent and are left out before any shader
            // name is checked.
            if (queue > 2500) { result = MatClass.Excluded; why = "transparent"; }
            else if (Has(name, "Water") || Has(name, "Cloud") || Has(name, "Sky") || Has(name, "ShadowBlob")
                || Has(name, "Particle") || Has(name, "Yggdrasil"))
            { result = MatClass.Excluded; why = "water, sky or effect"; }
            else if (name == "Custom/Vegetation")
            {
                // In the vegetation shader, culled faces or "bark" in the material name mean bark.
                // Two-sided leaves with a main texture use their alpha mask, and those without one
                // become boxes.
                if (cull != 0) { result = MatClass.Bark; why = "bark"; }
                else if (Has(m.name, "bark")) { result = MatClass.Bark; why = "bark (two-sided)"; }
                else if (RtMaterials.MainTexture(m) != null) { result = MatClass.Alpha; why = "leaves (two-sided cards): traced with their alpha mask"; }
                else { result = MatClass.Cutout; why = "leaves without a texture: proxy box"; }
            }
            else if (queue >= 2450 || m.IsKeywordEnabled("_ALPHATEST_ON"))
            {
                if (RtMaterials.MainTexture(m) != null) { result = MatClass.Alpha; why = "alpha-tested: traced with its alpha mask"; }
                else { result = MatClass.Cutout; why = "alpha-tested without a texture: proxy box"; }
            }
            else { result = MatClass.Opaque; why = "opaque"; }

            s_matClass[key] = result;
            // The first 60 classifications are logged, and all of them when verbose logging is on.
            if (s_matLogged++ < 60 || GraphicsConfig.VerboseLogging.Value)
                Plugin.LogInfo($"[RayTracing] material '{m.name}' shader '{name}' queue {queue} cull {cull:0} cutoff {cutoff:0.##} -> {why}");
            return result;
        }
        /// <summary>
        /// Set by Classify during one GatherRoot when an alpha mask may still arrive.
        /// </summary>
        static bool s_rootWaits;
        static int s_matLogged;
        /// <summary>
        /// Case-insensitive substring test.
        /// </summary>
        static bool Has(string s, string part) { return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0; }

        static ulong Classify(Renderer r, Mesh mesh, out bool bark, out ulong cutout,
            out ulong alphaBits, out ulong alphaSig)
        {
            bark = false; cutout = 0; alphaBits = 0; alphaSig = 0;
            r.GetSharedMaterials(s_mats);
            int submeshes = Math.Min(mesh.subMeshCount, 64);
            // An alpha-tested submesh can only be traced with its mask if the mesh has UVs.
            bool uvs = mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0);
            ulong traced = 0;
            // Submeshes beyond the renderer's material count are not classified.
            submeshes = Math.Min(submeshes, s_mats.Count);
            for (int i = 0; i < submeshes; i++)
            {
                if (mesh.GetTopology(i) != MeshTopology.Triangles) continue;
                var m = s_mats[i];
                MatClass c = ClassOf(m);
                if (c == MatClass.Alpha)
                {
                    // Without a mask this submesh goes into the proxy box; if the mask may still arrive, the
                    // root is gathered again once masks are ready.
                    var st = new Vector4(1, 1, 0, 0);
                    // Without UVs no mask is requested and the box is final. With UVs, MaskOf
                    // returns the mask id, the scale/offset and whether the answer is final.
                    bool settled = !uvs;
                    uint mask = uvs ? RtAlphaMasks.MaskOf(m, out st, out settled) : 0;
                    // Mask 0 makes the submesh a box for now, and the root waits for masks unless
                    // that answer is final. Otherwise the submesh is traced with its mask, and the
                    // mask and submesh index are folded into alphaSig.
                    if (mask == 0) { cutout |= 1UL << i; s_rootWaits |= uvs && !settled; }
                    else { traced |= 1UL << i; alphaBits |= 1UL << i; s_maskIds[i] = mask; s_st[i] = st; alphaSig = (alphaSig ^ (mask * 0x9e3779b97f4a7c15UL + (uint)i)) * 1099511628211UL; }
                }
                else if (c == MatClass.Cutout) cutout |= 1UL << i;
                // Opaque and bark submeshes are traced; bark also sets the out flag that picks the
                // vegetation category.
                if (c == MatClass.Opaque || c == MatClass.Bark)
                {
                    traced |= 1UL << i;
                    bark |= c == MatClass.Bark;
                }
            }
            s_mats.Clear();
            return traced;
        }

        static Variant GetVariant(Mesh mesh, ulong include, bool terrain, bool topology = false,
            ulong alphaBits = 0, ulong alphaSig = 0)
        {
            // The classification travels with the variant rather than only with the material, so two
            // renderers of the same mesh that differ in which alpha texture goes where do not share one
            // mask list.
            int key = mesh.GetInstanceID();
            Variant v;
            if (s_variants.TryGetValue((key, include, topology, alphaSig), out v)) return v;
            v = new Variant { mesh = mesh, meshId = key, include = include, terrain = terrain,
                topology = topology, alphaBits = alphaBits, alphaSig = alphaSig };
            // The scratch arrays are cloned because the next Classify overwrites them.
            if (alphaBits != 0) { v.maskIds = (uint[])s_maskIds.Clone(); v.st = (Vector4[])s_st.Clone(); }
            s_variants.Add((key, include, topology, alphaSig), v);
            s_variantList.Add(v);
            return v;
        }

        // ------------------------------------------------------------ slots

        static int AllocSlot()
        {
            // Freed slots are reused first; otherwise the next index is taken, doubling the array
            // when full.
            if (s_freeSlots.Count > 0) return s_freeSlots.Pop();
            if (s_slotHigh == s_slots.Length) Array.Resize(ref s_slots, s_slots.Length * 2);
            return s_slotHigh++;
        }

        static void FreeSlot(int slot)
        {
            // Leave runs first, so the native instance is removed and the variant's refs drop
            // before the slot is wiped.
            if (s_slots[slot].inRange) Leave(slot);
            ReleaseCopy(ref s_slots[slot]);
            // Resetting to default clears used, so the cursors skip the slot until it is reused.
            s_slots[slot] = default;
            s_freeSlots.Push(slot);
        }

        /// <summary>
        /// Frees every slot of the root, removes the root from the lookup, and swap-removes it from
        /// the list.
        /// </summary>
        static void ForgetRoot(Root root)
        {
            foreach (int s in root.slots) FreeSlot(s);
            root.slots.Clear();
            s_roots.Remove(root.id);
            int at = s_rootList.IndexOf(root);
            if (at >= 0) { s_rootList[at] = s_rootList[s_rootList.Count - 1]; s_rootList.RemoveAt(s_rootList.Count - 1); }
        }

        // ------------------------------------------------------------ MEMBERSHIP

        static void Membership(float now)
        {
            int count = s_slotHigh;
            if (count == 0) return;
            // Checks max(1500, count / 6) slots per frame, but no more than exist: with 12000
            // slots that is 2000, so every slot is seen every 6 frames.
            int budget = Math.Min(count, Math.Max(1500, count / 6));
            // With range 60, ordinary geometry enters within 90 m and leaves beyond 99 m (1.21 =
            // 1.1 squared); terrain enters within 260 m and leaves beyond 286 m.
            float casterReach = s_range + CasterMargin;
            float terrainReach = s_range + TerrainReach;
            float casterSqr = casterReach * casterReach;
            // Leaving is further out than entering, so geometry at the edge of the circle is not dropped
            // and added again as the camera moves.
            float casterDropSqr = casterReach * casterReach * 1.21f;
            float terrainSqr = terrainReach * terrainReach;
            float terrainDropSqr = terrainReach * terrainReach * 1.21f;

            for (int i = 0; i < budget; i++)
            {
                // The unsigned cast keeps the modulo non-negative after the cursor wraps past
                // int.MaxValue.
                int slot = (int)((uint)s_memberCursor++ % (uint)count);
                ref var s = ref s_slots[slot];
                if (!s.used) continue;
                // A destroyed renderer frees its slot and drops it from its root.
                if (s.renderer == null) { RemoveFromRoot(slot); continue; }

                bool terrain = s.variant != null && s.variant.terrain;
                // Dynamic, live-box and skinned slots are measured by live bounds and the others
                // by cached bounds; SqrDistance is 0 when the camera is inside.
                float dist = (s.root.dynamic || s.aabb || s.skinned ? s.renderer.bounds : s.bounds).SqrDistance(s_cam);
                if (!s.inRange && dist <= (terrain ? terrainSqr : casterSqr)) Enter(slot);
                else if (s.inRange && dist > (terrain ? terrainDropSqr : casterDropSqr)) Leave(slot);
            }
        }

        static void RemoveFromRoot(int slot)
        {
            var root = s_slots[slot].root;
            FreeSlot(slot);
            if (root != null)
            {
                root.slots.Remove(slot);
            }
        }

        /// <summary>
        /// Counts the slot as live, adds it to the per-frame lists and queues the variant's first
        /// upload.
        /// </summary>
        static void Enter(int i)
        {
            ref var s = ref s_slots[i];
            var v = s.variant;
            if (v == null || v.rejected) return;

            s.inRange = true;
            v.refs++;
            v.live.Add(i);
            Instances++;
            if (s.proxy) Proxies++;
            if (s.skinned) { Skinned++; s_skinLive.Add(i); }
            else if (s.root.dynamic || s.aabb) s_dynamicLive.Add(i);
            // A variant without an upload is queued once. Until it has a key, QueueSet sends
            // nothing, and when the key arrives Upload sets every live slot.
            if (v.key == 0 && !v.queued) { v.queued = true; s_uploadQueue.Enqueue(v); }
            // The matrix is stored before QueueSet, which sends s.sent.
            s.sent = InstanceMatrix(in s);
            QueueSet(i);
        }

        static Matrix4x4 InstanceMatrix(in Slot s)
        {
            // A skinned renderer is placed at its root bone, or at its own transform when it has none.
            if (s.skinned)
            {
                var skin = (SkinnedMeshRenderer)s.renderer;
                var root = skin.rootBone != null ? skin.rootBone : s.transform;
                return Matrix4x4.TRS(root.position, root.rotation, Vector3.one);
            }
            if (s.aabb)
            {
                // A box over the renderer's current world bounds, padded like the other proxies.
                Bounds b = s.renderer.bounds;
                return Matrix4x4.TRS(b.center, Quaternion.identity,
                    Vector3.Max(b.size + ProxyMinSize * Vector3.one, ProxyMinSize * Vector3.one));
            }
            // Proxy boxes combine the renderer's transform with their local box, while ordinary
            // meshes use the transform alone.
            return s.proxy ? s.transform.localToWorldMatrix * s.local : s.transform.localToWorldMatrix;
        }

        static void Leave(int i)
        {
            ref var s = ref s_slots[i];
            if (!s.inRange) return;
            s.inRange = false;
            Instances--;
            if (s.proxy) Proxies--;
            if (s.skinned) Skinned--;
            s_dynamicLive.Remove(i);
            s_skinLive.Remove(i);
            var v = s.variant;
            if (v != null)
            {
                v.refs--;
                v.live.Remove(i);
                // When the last user leaves, the idle clock starts for ReleaseIdle.
                if (v.refs <= 0) v.idleSince = Time.unscaledTime;
            }
            // A remove op goes out only when a set was sent and hiding has not already withdrawn
            // it.
            if (s.sentKey != 0 && !s.hidden)
                QueueOp(i, 2, default, 0);
            s.sentKey = 0;
            s.hidden = false;
        }

        // ------------------------------------------------------------ VALIDATION

        static void Validate(float now)
        {
            int count = s_slotHigh;
            if (count == 0) return;
            // Up to 256 slots per frame are checked round-robin, and only in-range static
            // instances with a plain transform qualify.
            int budget = Math.Min(count, ValidatePerFrame);
            for (int n = 0; n < budget; n++)
            {
                int i = s_validateCursor++ % count;
                ref var s = ref s_slots[i];
                if (!s.used || !s.inRange || s.root.dynamic || s.aabb || s.skinned
                    || s.transform == null || s.renderer == null) continue;

                var m = InstanceMatrix(in s);
                // Every element unchanged within MoveEpsilon means there is nothing to send.
                if (Same(in m, in s.sent)) continue;
                s.sent = m;
                s.bounds = s.renderer.bounds;
                QueueSet(i);
                // A static instance that moves again within ten seconds makes its whole root dynamic.
                s.moves = now - s.lastMove < 10 ? s.moves + 1 : 1;
                s.lastMove = now;
                if (s.moves >= 2) MakeDynamic(s.root);
            }
        }

        static void MakeDynamic(Root root)
        {
            // Runs once per root. Proxies keep mask 16, other slots switch to mask 8 and the
            // dynamic category, and in-range non-skinned slots join s_dynamicLive.
            if (root.dynamic) return;
            root.dynamic = true;
            foreach (int i in root.slots)
            {
                ref var s = ref s_slots[i];
                if (!s.proxy) { s.mask = 8; s.category = CategoryDynamic; }
                if (s.inRange && !s.skinned) s_dynamicLive.Add(i);
            }
        }

        // ------------------------------------------------------------ DYNAMIC UPDATE

        static void UpdateDynamic()
        {
            if (s_dynamicLive.Count == 0) return;
            // The set is copied first because RemoveFromRoot can remove entries from s_dynamicLive
            // while it is walked.
            s_dynamicScratch.Clear();
            foreach (int i in s_dynamicLive) s_dynamicScratch.Add(i);
            foreach (int i in s_dynamicScratch)
            {
                ref var s = ref s_slots[i];
                if (!s.used || !s.inRange) continue;
                if (s.transform == null || s.renderer == null) { RemoveFromRoot(i); continue; }

                // A character renderer that Unity no longer draws is removed from the trace until it is
                // visible again.
                if (s.root.character && !s.proxy)
                {
                    bool visible = s.renderer.isVisible;
                    if (!visible && !s.hidden)
                    {
                        // Only a slot with a sent key has a native instance to remove.
                        if (s.sentKey != 0) QueueOp(i, 2, default, 0);
                        s.hidden = true;
                        continue;
                    }
                    if (!visible) continue;
                    if (s.hidden)
                    {
                        s.hidden = false;
                        // On becoming visible again, the current matrix is sent at once.
                        s.sent = InstanceMatrix(in s);
                        QueueSet(i);
                        continue;
                    }
                }

                // Other dynamic instances are sent again only when their matrix changed beyond
                // MoveEpsilon.
                var m = InstanceMatrix(in s);
                if (Same(in m, in s.sent)) continue;
                s.sent = m;
                QueueSet(i);
            }
        }

        static readonly Stopwatch s_skinSw = new Stopwatch();

        // Every live skinned instance hands over its deformed vertices each frame: the renderer's
        // skinned vertex buffer is copied into the slot's own buffer, which the router reads to
        // rebuild the mesh, placed at the root bone. The wrappers of the renderers' buffers are
        // kept until the frame has rendered (DisposeSkinWrappers).
        static unsafe void SubmitSkinned(ulong frameId)
        {
            // Records are rebuilt from zero every frame.
            s_skinCount = 0;
            if (s_skinLive.Count == 0) return;
            s_skinSw.Restart();
            foreach (int i in s_skinLive)
            {
                ref var s = ref s_slots[i];
                // Nothing is sent before the mesh is uploaded, nor while the character is hidden.
                if (!s.used || s.sentKey == 0 || s.hidden || s.renderer == null) continue;
                var skin = (SkinnedMeshRenderer)s.renderer;
                Mesh mesh = skin.sharedMesh;
                // The fetched vertex buffer wrapper is kept in s_skinWrappers and disposed after
                // the frame.
                GraphicsBuffer vb = mesh != null ? skin.GetVertexBuffer() : null;
                if (vb == null) { SkinFetchNull++; continue; }
                s_skinWrappers.Add(vb);
                // The slot's copy is remade when the source's count or stride changes, e.g. after
                // the mesh is swapped.
                if (s.copy == null || s.copy.count != vb.count || s.copy.stride != vb.stride)
                {
                    ReleaseCopy(ref s);
                    s.copy = new GraphicsBuffer(GraphicsBuffer.Target.Raw | GraphicsBuffer.Target.CopyDestination, vb.count, vb.stride);
                    s.copyPtr = s.copy.GetNativeBufferPtr();
                }
                Graphics.CopyBuffer(vb, s.copy);

                if (s_skinCount == s_skin.Length) Array.Resize(ref s_skin, s_skin.Length * 2);
                ref var rec = ref s_skin[s_skinCount++];
                rec = default;
                // Each record carries the root-bone matrix, the copy's native pointer, the
                // uploaded mesh key and the position offset within each vertex of the given
                // stride.
                var m = InstanceMatrix(in s);
                rec.rows[0] = m.m00; rec.rows[1] = m.m01; rec.rows[2] = m.m02; rec.rows[3] = m.m03;
                rec.rows[4] = m.m10; rec.rows[5] = m.m11; rec.rows[6] = m.m12; rec.rows[7] = m.m13;
                rec.rows[8] = m.m20; rec.rows[9] = m.m21; rec.rows[10] = m.m22; rec.rows[11] = m.m23;
                rec.vertexBuffer = s.copyPtr;
                rec.meshKey = s.sentKey;
                rec.slot = (uint)i;
                rec.vertexCount = (uint)mesh.vertexCount;
                rec.stride = (uint)vb.stride;
                rec.positionOffset = (uint)mesh.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position);
            }
            // Milliseconds times 1000 gives microseconds.
            SkinFetchUs = s_skinSw.Elapsed.TotalMilliseconds * 1000.0;
            if (s_skinCount == 0) return;
            fixed (RtAbi.RtSkinned* recs = s_skin)
                RtAbi.go_rt_submit_skinned(recs, (uint)s_skinCount, frameId);
        }

        internal static void DisposeSkinWrappers()
        {
            // Disposes every wrapper fetched by SubmitSkinned; called once the frame has rendered.
            foreach (var w in s_skinWrappers) w.Dispose();
            s_skinWrappers.Clear();
        }

        static void ReleaseCopy(ref Slot s)
        {
            // With no copy, only the pointer is cleared.
            if (s.copy != null) { s.copy.Release(); s.copy = null; }
            s.copyPtr = IntPtr.Zero;
        }

        static Type s_magicaType;
        static Type s_clothType;
        static bool s_magicaLooked, s_clothLooked;

        static bool HasUnityCloth(Renderer r)
        {
            // The type is looked up by name once; without the cloth module it is null and no
            // renderer counts as cloth.
            if (!s_clothLooked) { s_clothLooked = true; s_clothType = Type.GetType("UnityEngine.Cloth, UnityEngine.ClothModule"); }
            return s_clothType != null && r.GetComponent(s_clothType) != null;
        }

        // MagicaCloth owns the vertex positions, so a character renderer it rewrites is traced as a box over
        // its mesh rather than as a silhouette that cannot bend.
        static bool MagicaRewritten(Renderer r)
        {
            // Looked up by name once; the component search includes parents and inactive
            // components.
            if (!s_magicaLooked) { s_magicaLooked = true; s_magicaType = Type.GetType("MagicaCloth2.MagicaCloth, MagicaClothV2"); }
            return s_magicaType != null && r.GetComponentInParent(s_magicaType, true) != null;
        }

        /// <summary>
        /// Set when the router accepts fewer instance ops than Flush sent; only Clear resets it.
        /// </summary>
        internal static bool FlushFailed => s_flushFailed;
        static bool s_flushFailed;
        /// <summary>
        /// Compares the twelve elements of the top three rows, each within 0.0001; the bottom row
        /// is not compared.
        /// </summary>
        static bool Same(in Matrix4x4 a, in Matrix4x4 b)
        {
            return Mathf.Abs(a.m03 - b.m03) < MoveEpsilon && Mathf.Abs(a.m13 - b.m13) < MoveEpsilon
                && Mathf.Abs(a.m23 - b.m23) < MoveEpsilon && Mathf.Abs(a.m00 - b.m00) < MoveEpsilon
                && Mathf.Abs(a.m01 - b.m01) < MoveEpsilon && Mathf.Abs(a.m02 - b.m02) < MoveEpsilon
                && Mathf.Abs(a.m10 - b.m10) < MoveEpsilon && Mathf.Abs(a.m11 - b.m11) < MoveEpsilon
                && Mathf.Abs(a.m12 - b.m12) < MoveEpsilon && Mathf.Abs(a.m20 - b.m20) < MoveEpsilon
                && Mathf.Abs(a.m21 - b.m21) < MoveEpsilon && Mathf.Abs(a.m22 - b.m22) < MoveEpsilon;
        }

        // ------------------------------------------------------------ SLOW MAINTENANCE

        static void DeadRoots(float now)
        {
            // Checks up to 256 roots per frame; with range 60, a root must be farther than (60 +
            // 30) * 1.5 = 135 m to be forgotten.
            int count = Math.Min(s_rootList.Count, DeadRootsPerFrame);
            float reach = (s_range + CasterMargin) * 1.5f;
            for (int n = 0; n < count && s_rootList.Count > 0; n++)
            {
                int i = s_deadCursor++ % s_rootList.Count;
                var root = s_rootList[i];
                // A destroyed transform forgets the root at once.
                if (root.t == null)
                {
                    ForgetRoot(root);
                    continue;
                }

                // A root is forgotten once it has not been seen for a while and is far from the camera; a
                // terrain root whose cell is gone or has become a distant LOD is forgotten at once.
                if (!root.terrain || root.testTerrain != null || (root.heightmap != null && !root.heightmap.IsDistantLod))
                {
                    if (now - root.seenAt <= ForgetSeconds) continue;
                    if ((root.t.position - s_cam).sqrMagnitude <= reach * reach) continue;
                }
                ForgetRoot(root);
            }
        }

        /// <summary>
        /// Runs once a second. Example: a variant whose last slot left at 100 s loses its upload at
        /// the first check from 120 s on. Its entry is removed only once the mesh is destroyed and
        /// the variant is not queued.
        /// </summary>
        static void ReleaseIdle(float now)
        {
            if (now < s_nextIdleCheck) return;
            s_nextIdleCheck = now + 1f;
            for (int i = s_variantList.Count - 1; i >= 0; i--)
            {
                var v = s_variantList[i];
                if (v.refs > 0 || now - v.idleSince < MeshIdleRelease) continue;
                // The key is released at the next Flush and then cleared, so a later Enter queues
                // a fresh upload.
                if (v.key != 0) { s_releases.Add(v.key); v.key = 0; }
                if (!v.queued && v.mesh == null)
                {
                    s_variants.Remove((v.meshId, v.include, v.topology, v.alphaSig));
                    s_variantList[i] = s_variantList[s_variantList.Count - 1];
                    s_variantList.RemoveAt(s_variantList.Count - 1);
                }
            }
        }

        // ------------------------------------------------------------ NOTIFICATIONS

        internal static void MeshChanged(Mesh mesh)
        {
            // Walks every variant of the changed mesh. Referenced ones are marked dirty and queued
            // again, and unreferenced ones drop their upload so the next Enter uploads the new
            // data.
            if (!s_active || mesh == null) return;
            int id = mesh.GetInstanceID();
            foreach (var v in s_variantList)
            {
                if (v.meshId != id) continue;
                if (v.refs > 0)
                {
                    v.dirty = true;
                    if (!v.queued) { v.queued = true; s_uploadQueue.Enqueue(v); }
                }
                else if (v.key != 0)
                {
                    s_releases.Add(v.key);
                    v.key = 0;
                }
            }
        }

        internal static void RootChanged(Transform t)
        {
            if (!s_active || t == null) return;
            Root root;
            // The change is mapped to its hierarchy root, which is walked again through the gather
            // queue; unknown roots are ignored.
            if (s_roots.TryGetValue(t.root.GetInstanceID(), out root)) QueueGather(root);
        }
    }
}
