/*
 * Builds shadow-ray alpha masks for cutout materials and hands the native side a small id per
 * mask. MaskOf keys each request by texture and effective cutoff and queues a new Entry, then
 * returns whatever id is usable now. Tick starts GPU readbacks from that queue, at most
 * MaxInFlight at a time. Done packs the alpha bits and submits them, and Finish frees the render
 * texture and updates the shared counters. An Entry is re-captured, under a refilling budget, when
 * its texture's updateCount changes. Meanwhile the previous id is still returned.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
    // Reads a material's main texture back from the GPU and streams it as one bit per texel through go_rt_submit_alpha: bit set = the texel's alpha reaches the material's cutoff.
    internal static class RtAlphaMasks
    {
        /// <summary>
        /// Textures wider or taller than this are blitted into a render texture capped at 512 on
        /// each side.
        /// </summary>
        private const int MaxSize = 512;
        private const int MaxInFlight = 8;
        /// <summary>
        /// Token bucket for re-captures: it starts at 16, each re-capture spends 1, and it regains
        /// 1 per 60 seconds, capped at 16. For example, budget 0 with 30 s elapsed gives 0.5, so no
        /// re-capture; at 60 s it gives 1.0, which is allowed and leaves 0.
        /// </summary>
        private const float FollowBudget = 16f;
        private const float FollowRefillSeconds = 60f;
        private const float FollowMinInterval = 2f;

        /// <summary>
        /// Incremented in Start just before the readback request and decremented at the top of
        /// Done, so Tick never has more than MaxInFlight outstanding.
        /// </summary>
        private static int s_inFlight;
        internal static int Ready;
        internal static int Failed;
        internal static int Waiting;
        internal static bool NewlyReady;
        internal static int Recaptured;
        /// <summary>
        /// When set, a material that already has a good mask gets it back at once, and texture
        /// changes are never checked.
        /// </summary>
        internal static bool TestNoReread;

        /// <summary>
        /// Last ready mask id and tiling per material instance ID, used while a replacement is
        /// pending.
        /// </summary>
        private static readonly Dictionary<int, Good> s_lastGood = new Dictionary<int, Good>();
        /// <summary>
        /// Key is (texture instance ID, threshold in thousandths), e.g. 0.625 becomes 625, so
        /// materials sharing a texture and effective cutoff share one mask.
        /// </summary>
        private static readonly Dictionary<(int, int), Entry> s_entries = new Dictionary<(int, int), Entry>();
        private static readonly Queue<Entry> s_queue = new Queue<Entry>();
        /// <summary>
        /// Ids start at 1 because 0 is returned to mean "no mask".
        /// </summary>
        private static uint s_nextId = 1;

        /// <summary>
        /// Never blocks. It returns 0 until a readback has finished, with failed set only when no
        /// mask can be had.
        /// </summary>
        internal static uint MaskOf(Material m, out Vector4 st, out bool failed)
        {
            st = new Vector4(1f, 1f, 0f, 0f);
            failed = false;
            Texture tex = RtMaterials.MainTexture(m);
            // With no usable texture or no async readback support, it returns 0 with failed set
            // and identity tiling.
            if (tex == null || tex.width <= 0 || tex.height <= 0 || !SystemInfo.supportsAsyncGPUReadback)
            {
                failed = true;
                return 0;
            }

            int materialId = m.GetInstanceID();
            bool hasGood = s_lastGood.TryGetValue(materialId, out Good good);
            if (TestNoReread && hasGood)
            {
                st = good.st;
                return good.id;
            }

            Vector2 scale = m.mainTextureScale;
            Vector2 offset = m.mainTextureOffset;
            st = new Vector4(scale.x, scale.y, offset.x, offset.y);
            float cutoff = m.HasProperty("_Cutoff") ? m.GetFloat("_Cutoff") : 0.5f;
            float tint = m.HasProperty("_Color") ? m.color.a : 1f;
            // Texel alpha times tint alpha must reach the cutoff, so the texel threshold is cutoff
            // / tint. For example, 0.5 / 0.8 = 0.625. Tint is floored at 0.001 to avoid division
            // by zero.
            float threshold = Mathf.Clamp01(cutoff / Mathf.Max(tint, 0.001f));
            var key = (tex.GetInstanceID(), Mathf.RoundToInt(threshold * 1000f));
            // A changed updateCount later marks the stored mask as out of date.
            uint updates = tex.updateCount;
            float now = Time.unscaledTime;

            bool known = s_entries.TryGetValue(key, out Entry entry);
            if (!known)
            {
                entry = new Entry
                {
                    id = s_nextId++, state = State.Queued, tex = tex, threshold = threshold,
                    updates = updates, time = now, budget = FollowBudget
                };
                s_entries.Add(key, entry);
                s_queue.Enqueue(entry);
                Waiting++;
                // A material with a good mask now maps to a new key, for example a changed cutoff
                // or texture.
                if (hasGood)
                    Recaptured++;
            }
            else if (entry.updates != updates
                     && (entry.state == State.Ready || entry.state == State.Failed)
                     && now - entry.time >= FollowMinInterval)
            {
                // Refill is based on time since the entry was last queued; re-capture is tried at
                // most once per FollowMinInterval.
                float budget = Mathf.Min(FollowBudget, entry.budget + (now - entry.time) / FollowRefillSeconds);
                if (budget >= 1f)
                {
                    entry = new Entry
                    {
                        id = s_nextId++, state = State.Queued, tex = tex, threshold = threshold,
                        updates = updates, time = now, budget = budget - 1f,
                        staleId = entry.state == State.Ready ? entry.id : entry.staleId
                    };
                    s_entries[key] = entry;
                    s_queue.Enqueue(entry);
                    Waiting++;
                    Recaptured++;
                }
            }

            // Fallback order is fresh ready id, then stale id (with current tiling), then the
            // material's last good mask unless this key failed, then 0.
            if (entry.state == State.Ready)
            {
                s_lastGood[materialId] = new Good { id = entry.id, st = st };
                return entry.id;
            }
            if (entry.staleId != 0)
                return entry.staleId;
            if (entry.state != State.Failed && hasGood)
            {
                st = good.st;
                return good.id;
            }
            failed = entry.state == State.Failed;
            return 0;
        }

        internal static void Tick()
        {
            // Start is only reached from here, so queued entries wait until Tick is called.
            while (s_queue.Count > 0 && s_inFlight < MaxInFlight)
                Start(s_queue.Dequeue());
        }

        private static void Start(Entry e)
        {
            try
            {
                // A texture destroyed since queueing compares equal to null in Unity, so the entry
                // fails.
                if (e.tex == null)
                {
                    Finish(e, false);
                    return;
                }
                e.w = Mathf.Min(e.tex.width, MaxSize);
                e.h = Mathf.Min(e.tex.height, MaxSize);
                e.rt = new RenderTexture(e.w, e.h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                {
                    name = "GO RT alpha mask",
                    filterMode = FilterMode.Point
                };
                e.rt.Create();
                Graphics.Blit(e.tex, e.rt);
                // Set before the request so that the decrement at the top of Done always has a
                // matching increment.
                e.state = State.Pending;
                s_inFlight++;
                // Entry is a class, so this closure and s_entries share the same instance and
                // MaskOf sees the state Finish writes.
                AsyncGPUReadback.Request(e.rt, 0, TextureFormat.RGBA32, r => Done(e, r));
            }
            catch (Exception ex)
            {
                Plugin.LogInfo("[RayTracing] alpha mask of '" + (e.tex != null ? e.tex.name : "?") + "' not made: " + ex.Message);
                Finish(e, false);
            }
        }

        private static unsafe void Done(Entry e, AsyncGPUReadbackRequest r)
        {
            s_inFlight--;
            bool ok = false;
            try
            {
                if (!r.hasError)
                {
                    NativeArray<byte> data = r.GetData<byte>(0);
                    int count = e.w * e.h;
                    // RGBA32 needs 4 bytes per texel; shorter data leaves ok false and the entry
                    // fails.
                    if (data.Length >= count * 4)
                    {
                        // One uint per 32 texels, rounded up. For example, 512×512 needs 8192
                        // words and 100 texels need 4.
                        uint[] bits = new uint[(count + 31) / 32];
                        // The 0.001 stops float error from rounding exact steps up. For example,
                        // 0.2 × 255 = 51 gives limit 51, while 0.5 gives 127.499, which rounds up
                        // to 128.
                        byte limit = (byte)Mathf.Clamp(Mathf.CeilToInt(e.threshold * 255f - 0.001f), 0, 255);
                        int set = 0;
                        for (int i = 0; i < count; i++)
                        {
                            // Byte 3 of each texel is alpha; texel i sets bit i & 31 of word i >>
                            // 5.
                            if (data[i * 4 + 3] >= limit)
                            {
                                bits[i >> 5] |= 1u << (i & 31);
                                set++;
                            }
                        }
                        fixed (uint* p = bits)
                        {
                            ok = RtAbi.go_rt_submit_alpha(e.id, (uint)e.w, (uint)e.h, p) == 1;
                        }
                        // Logging stops once 40 masks have become ready.
                        if (ok && Ready < 40)
                        {
                            Plugin.LogInfo(string.Format("[RayTracing] alpha mask {0} '{1}' {2}x{3}: {4:F0}% of the texels cut shadow rays (threshold {5:0.###})",
                                e.id, e.tex.name, e.w, e.h, 100f * set / count, e.threshold));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.LogInfo("[RayTracing] alpha mask of '" + (e.tex != null ? e.tex.name : "?") + "' not made: " + ex.Message);
            }
            // Reached on success, error and exception alike, so the render texture is always freed
            // and the state leaves Pending.
            Finish(e, ok);
        }

        private static void Finish(Entry e, bool ok)
        {
            if (e.rt != null)
            {
                e.rt.Release();
                UnityEngine.Object.Destroy(e.rt);
                e.rt = null;
            }
            e.state = ok ? State.Ready : State.Failed;
            // Clamped at 0 so the counter never goes negative.
            Waiting = Math.Max(0, Waiting - 1);
            if (ok)
            {
                Ready++;
                NewlyReady = true;
                return;
            }
            Failed++;
        }

        private sealed class Entry
        {
            public uint id;
            public State state;
            public Texture tex;
            public float threshold;
            public int w;
            public int h;
            public RenderTexture rt;
            public uint updates;
            public float time;
            public float budget;
            public uint staleId;
        }

        private struct Good
        {
            public uint id;
            public Vector4 st;
        }

        /// <summary>
        /// Queued → Pending → Ready or Failed; an entry that fails before a request is made goes
        /// straight from Queued to Failed.
        /// </summary>
        private enum State : byte
        {
            Queued,
            Pending,
            Ready,
            Failed,
        }
    }
}
