/*
 * Turns queued mesh variants into uploads to the native router. For meshes whose CPU data is not
 * readable, it first fetches that data back from the GPU. Upload drains s_uploadQueue under a time
 * budget and calls UploadMesh, which either reads the mesh directly or asks GpuData for a cached
 * GpuMesh. GpuData starts asynchronous read-backs of the index buffer and one or two vertex
 * streams; each completion callback stores its data and calls Step, and the last one decodes
 * positions and UVs and marks the entry ready or failed. Upload retries a variant on later passes
 * until its read-back settles, then either sends its instances with the new key or takes them out
 * of the trace.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GraphicsOverdrive.Native
{
    internal static partial class RtScene
    {
        /// <summary>
        /// Text of the most recent refusal, as the mesh name in quotes followed by the router's
        /// reason; Clear resets it to empty.
        /// </summary>
        internal static string LastReject = "";

        // ------------------------------------------------------------ UPLOAD

        static void Upload()
        {
            // The stopwatch is restarted on every call, so the upload budget covers only this
            // call's work.
            if (s_uploadQueue.Count == 0) return;
            s_sw.Restart();
            // n caps the loop at one pass over the entries present at the start, so variants
            // rotated to the back while their read-back is pending are not tried again in the same
            // call.
            int n = s_uploadQueue.Count;
            while (s_uploadQueue.Count > 0 && n-- > 0 && s_sw.Elapsed.TotalMilliseconds < UploadBudgetMs)
            {
                var v = s_uploadQueue.Peek();
                // An entry whose instances all left range, or whose mesh was destroyed, is dropped
                // from the queue. The first case clears queued so the variant can be queued again;
                // the second is marked rejected, so Enter ignores it.
                if (v.refs <= 0 || v.mesh == null)
                {
                    s_uploadQueue.Dequeue();
                    v.queued = false;
                    if (v.mesh == null) v.rejected = true;
                    continue;
                }

                // A fresh key is taken for every attempt, so a re-upload of a changed mesh never
                // reuses the key its current instances still point at.
                ulong key = ++s_nextKey;
                int rc = UploadMesh(v, key, out string why);
                // -2 means the GPU read-back has not finished, or no read-back could be started
                // yet, so the variant goes to the back of the queue.
                if (rc == -2)
                {
                    s_uploadQueue.Enqueue(s_uploadQueue.Dequeue());
                    continue;
                }
                // -3 means the read-back failed for good. The mesh id is remembered in
                // s_nonReadable, and each live slot leaves and has its root gathered again;
                // GatherRoot then finds the id and gives those renderers proxy boxes instead.
                if (rc == -3) // not readable
                {
                    s_uploadQueue.Dequeue();
                    v.queued = false;
                    v.rejected = true;
                    if (s_nonReadable.Add(v.meshId)) SkippedNonReadable++;
                    // Leave removes the slot from v.live, so the live set is copied into the
                    // scratch list before it is walked.
                    s_dynamicScratch.Clear();
                    foreach (int i in v.live) s_dynamicScratch.Add(i);
                    foreach (int i in s_dynamicScratch)
                    {
                        var root = s_slots[i].root;
                        Leave(i);
                        if (root != null) QueueGather(root);
                    }
                    continue;
                }
                // -1 means the router asked to stop for this frame; the variant stays at the front
                // and is tried first next time.
                if (rc < 0) break;
                s_uploadQueue.Dequeue();
                v.queued = false;
                // Swapping the key and re-sending every live slot makes the new upload visible.
                // The old key is only queued for release, and Flush sends the queued instance ops
                // before the releases, so the instances move to the new mesh first.
                if (rc == 1)
                {
                    ulong old = v.key;
                    v.key = key;
                    v.dirty = false;
                    MeshesUploaded++;
                    foreach (int i in v.live) QueueSet(i);
                    if (old != 0) s_releases.Add(old);
                }
                else
                {
                    v.rejected = true;
                    MeshesRejected++;
                    LastReject = "'" + v.mesh.name + "': " + why;
                    // Only the first five refusals are logged; later ones still update LastReject
                    // and the counter.
                    if (MeshesRejected <= 5) Plugin.LogInfo("[RayTracing] mesh " + LastReject + " not traced (the game's shadow stays)");
                    s_dynamicScratch.Clear();
                    foreach (int i in v.live) s_dynamicScratch.Add(i);
                    foreach (int i in s_dynamicScratch) Leave(i);
                }
            }
        }

        /// <summary>
        /// Scratch lists reused by UploadMesh to build one mesh's index list and submesh table;
        /// each call clears them first and copies them to arrays before the native call.
        /// </summary>
        static readonly List<uint> s_upIndices = new List<uint>();
        static readonly List<RtAbi.RtSubmeshDesc> s_upSubmeshes = new List<RtAbi.RtSubmeshDesc>();

        // Hands one variant's mesh to the router under the key: positions, UVs where the mesh has
        // them, and the triangles of the included submeshes, each opaque or alpha-tested with its
        // mask. The data comes from the mesh itself, or from its GPU read-back when the mesh is not
        // readable. Returns 1 when uploaded, -2 while the read-back is on its way, -3 when the
        // mesh cannot be read, -1 when the router asks to stop for this frame, and 0 when it is
        // refused (why says why).
        static unsafe int UploadMesh(Variant v, ulong key, out string why)
        {
            // why stays empty for every return value other than 0.
            why = "";
            Mesh m = v.mesh;
            GpuMesh g = null;
            Vector3[] positions;
            Vector2[] uvs;
            if (m.isReadable)
            {
                positions = m.vertices;
                uvs = m.HasVertexAttribute(VertexAttribute.TexCoord0) ? m.uv : null;
            }
            else
            {
                // A null GpuMesh means the read-back limit was reached and none was started. Like
                // a read-back still pending, it returns -2 so Upload retries later.
                g = GpuData(m);
                if (g == null || (!g.ready && !g.failed)) return -2;
                if (g.failed) return -3;
                positions = g.positions;
                uvs = g.uvs;
            }
            // A mesh with no vertices, or a read-back that produced none, is refused with 0 rather
            // than retried.
            int n = positions != null ? positions.Length : 0;
            if (n == 0) { why = "no vertices"; return 0; }
            // A UV array shorter than the vertex count is dropped so the copy loop below never
            // reads past its end; the mesh is then sent without UVs.
            if (uvs != null && uvs.Length < n) uvs = null;

            s_upIndices.Clear();
            s_upSubmeshes.Clear();
            // At most 64 submeshes are considered because include and alphaBits are 64-bit masks
            // with one bit per submesh; the read-back path already stored at most 64.
            int submeshes = g != null ? g.subStart.Length : Math.Min(m.subMeshCount, 64);
            for (int i = 0; i < submeshes; i++)
            {
                // Skips submeshes missing from the variant's include mask and those that are not
                // triangle lists.
                if ((v.include & 1UL << i) == 0) continue;
                if ((g != null ? g.topology[i] : m.GetTopology(i)) != MeshTopology.Triangles) continue;
                int start = s_upIndices.Count;
                if (g != null)
                {
                    // Read-back indices are raw buffer values, so each gets its submesh's base
                    // vertex added to point into the shared vertex array; e.g. index 5 in a
                    // submesh with baseVertex 120 becomes 125.
                    for (int k = g.subStart[i], end = g.subStart[i] + g.subCount[i]; k < end; k++)
                        s_upIndices.Add((uint)(g.indices[k] + g.baseVertex[i]));
                }
                else
                {
                    foreach (int index in m.GetIndices(i)) s_upIndices.Add((uint)index);
                }
                // A submesh with fewer than 3 indices cannot form a triangle; its indices are
                // removed again so the next submesh's start stays contiguous.
                int count = s_upIndices.Count - start;
                if (count < 3)
                {
                    s_upIndices.RemoveRange(start, count);
                    continue;
                }
                // Alpha-tested submeshes carry the variant's mask id and texture scale/offset;
                // opaque ones get mask 0 and the identity scale/offset (1, 1, 0, 0).
                bool alpha = (v.alphaBits & 1UL << i) != 0;
                var sub = new RtAbi.RtSubmeshDesc
                {
                    indexStart = (uint)start,
                    indexCount = (uint)count,
                    flags = alpha ? RtAbi.GeomAlpha : RtAbi.GeomOpaque,
                    alphaMask = alpha ? v.maskIds[i] : 0u
                };
                Vector4 st = alpha ? v.st[i] : new Vector4(1f, 1f, 0f, 0f);
                sub.st[0] = st.x; sub.st[1] = st.y; sub.st[2] = st.z; sub.st[3] = st.w;
                s_upSubmeshes.Add(sub);
            }
            // No submesh survived, e.g. all included ones were lines or degenerate, so the mesh is
            // refused with 0.
            if (s_upSubmeshes.Count == 0) { why = "no triangles to trace"; return 0; }

            // Positions and UVs are flattened into packed float arrays of three and two floats per
            // vertex, so vertex i starts at 3*i and 2*i.
            var pos = new float[n * 3];
            for (int i = 0; i < n; i++) { pos[i * 3] = positions[i].x; pos[i * 3 + 1] = positions[i].y; pos[i * 3 + 2] = positions[i].z; }
            float[] uv = null;
            if (uvs != null)
            {
                uv = new float[n * 2];
                for (int i = 0; i < n; i++) { uv[i * 2] = uvs[i].x; uv[i * 2 + 1] = uvs[i].y; }
            }
            uint[] indices = s_upIndices.ToArray();
            RtAbi.RtSubmeshDesc[] subs = s_upSubmeshes.ToArray();

            int rc;
            // The pointers are valid only inside this block. When uv is null, its fixed pointer is
            // null and the descriptor carries no UVs.
            fixed (float* pp = pos)
            fixed (float* pu = uv)
            fixed (uint* pi = indices)
            fixed (RtAbi.RtSubmeshDesc* ps = subs)
            {
                var desc = new RtAbi.RtMeshDesc
                {
                    size = (uint)sizeof(RtAbi.RtMeshDesc),
                    vertexCount = (uint)n,
                    key = key,
                    positions = pp,
                    indices = pi,
                    indexCount = (uint)indices.Length,
                    submeshCount = (uint)subs.Length,
                    submeshes = ps,
                    uvs = pu
                };
                // The error buffer is zeroed first so the message read below ends at this call's
                // terminating zero rather than at leftover text.
                Array.Clear(s_err, 0, s_err.Length);
                rc = RtAbi.go_rt_submit_mesh(&desc, s_err, s_err.Length);
            }
            // 1 is success and any negative result is a request to stop for this frame; anything
            // else is a refusal whose reason may be in s_err.
            if (rc == 1) return 1;
            if (rc < 0) return -1;
            // The reason is decoded as UTF-8 up to the first zero byte, or over all 256 bytes when
            // there is none.
            int length = Array.IndexOf(s_err, (byte)0);
            why = System.Text.Encoding.UTF8.GetString(s_err, 0, length < 0 ? s_err.Length : length);
            if (why.Length == 0) why = "refused by the router";
            return 0;
        }

        /// <summary>
        /// Step can decode only 32- or 16-bit float attributes with at least two components; any
        /// other position format fails the read-back, and any other UV format leaves UVs out.
        /// </summary>
        static bool Supported(UnityEngine.Rendering.VertexAttributeFormat f, int dims)
        {
            return (f == UnityEngine.Rendering.VertexAttributeFormat.Float32
                || f == UnityEngine.Rendering.VertexAttributeFormat.Float16) && dims >= 2;
        }

        // ------------------------------------------------------------ GPU READBACK

        // Meshes whose CPU data is not readable still need a shadow caster: their index, position and UV
        // buffers are read back from the GPU, decoded into managed copies, and the mesh is ready once every
        // buffer has arrived.
        static readonly Dictionary<int, GpuMesh> s_gpuMeshes = new Dictionary<int, GpuMesh>();
        /// <summary>
        /// Counts GpuMesh entries whose read-backs were requested but have not all completed; Step
        /// lowers it when the last one arrives.
        /// </summary>
        static int s_gpuInFlight;

        static GpuMesh GpuData(Mesh m)
        {
            // Entries are cached by mesh instance id, failed ones included, so a mesh is read back
            // at most once until Clear empties the cache.
            int key = m.GetInstanceID();
            GpuMesh g;
            if (s_gpuMeshes.TryGetValue(key, out g)) return g;
            // Returning null rather than a failed entry when the limit is reached lets UploadMesh
            // retry this mesh later.
            if (s_gpuInFlight >= MaxGpuReadbacksInFlight) return null;

            g = new GpuMesh();
            // The entry is registered before any check, so every early Fail below is remembered as
            // well.
            s_gpuMeshes.Add(key, g);

            GraphicsBuffer ib = null, vb = null, uvb = null;
            try
            {
                if (!SystemInfo.supportsAsyncGPUReadback) { Fail(g, "no GPU read-back on this system"); return g; }
                g.vertexCount = m.vertexCount;
                int subs = Math.Min(m.subMeshCount, 64);
                // Submesh ranges, topology and base vertices are copied from the mesh now, because
                // ReadIndices and UploadMesh need them once the buffers arrive.
                g.subStart = new int[subs]; g.subCount = new int[subs]; g.topology = new MeshTopology[subs]; g.baseVertex = new int[subs];
                for (int i = 0; i < subs; i++)
                {
                    var sm = m.GetSubMesh(i);
                    g.subStart[i] = sm.indexStart; g.subCount[i] = sm.indexCount; g.topology[i] = sm.topology; g.baseVertex[i] = sm.baseVertex;
                }
                g.indexFormat = m.indexFormat;
                g.posStream = m.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position);
                g.posFormat = m.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position);
                g.posOffset = m.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position);
                g.posStride = m.GetVertexBufferStride(g.posStream);
                // Fails when there are no vertices, no position stream, or positions in a format
                // Supported rejects.
                if (g.vertexCount <= 0 || g.posStream < 0 || !Supported(g.posFormat, m.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.Position))) { Fail(g, "positions in " + g.posFormat); return g; }
                // UVs are read only when TexCoord0 exists in a supported format; otherwise
                // uvStream stays -1 and the mesh goes without UVs.
                if (m.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0)
                    && Supported(m.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.TexCoord0),
                                 m.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.TexCoord0)))
                {
                    g.uvStream = m.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.TexCoord0);
                    g.uvFormat = m.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.TexCoord0);
                    g.uvOffset = m.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.TexCoord0);
                    g.uvStride = m.GetVertexBufferStride(g.uvStream);
                }
                ib = m.GetIndexBuffer();
                vb = m.GetVertexBuffer(g.posStream);
                // A second vertex buffer is fetched only when the UVs live in another stream; when
                // they share the position stream, Step reads them out of posBytes.
                if (g.uvStream >= 0 && g.uvStream != g.posStream) uvb = m.GetVertexBuffer(g.uvStream);
                if (ib == null || vb == null) { Fail(g, "no GPU buffers"); return g; }
                // pending counts the callbacks still to come: 2 for indices and positions, 3 with
                // a separate UV stream.
                g.pending = uvb != null ? 3 : 2;
                s_gpuInFlight++;
                GpuReadbacksWaiting++;
                // The callbacks capture these copies. The originals are nulled after the requests
                // so the finally block does not dispose buffers the read-backs still use; each
                // callback disposes its own buffer.
                var ibk = ib; var vpk = vb; var vuk = uvb;
                // A failed read-back only marks the entry failed, and Step still runs so pending
                // and the in-flight counters go down.
                AsyncGPUReadback.Request(ibk, r => { if (r.hasError) Fail(g, "index read-back failed"); else ReadIndices(g, r); ibk.Dispose(); Step(g); });
                AsyncGPUReadback.Request(vpk, r => { if (r.hasError) Fail(g, "vertex read-back failed"); else g.posBytes = r.GetData<byte>().ToArray(); vpk.Dispose(); Step(g); });
                if (vuk != null) AsyncGPUReadback.Request(vuk, r => { if (r.hasError) Fail(g, "UV read-back failed"); else g.uvBytes = r.GetData<byte>().ToArray(); vuk.Dispose(); Step(g); });
                ib = vb = uvb = null;
            }
            catch (Exception e) { Fail(g, e.Message); }
            finally
            {
                // On early failures the buffers fetched so far are disposed here; after the
                // hand-off the variables are null and nothing is disposed.
                ib?.Dispose();
                vb?.Dispose();
                uvb?.Dispose();
            }
            return g;
        }

        /// <summary>
        /// Only the first failure is kept, so later calls on an already failed entry change neither
        /// why nor the counter.
        /// </summary>
        static void Fail(GpuMesh g, string why) { if (g.failed) return; g.failed = true; g.why = why; GpuReadbackFailed++; }
        static void ReadIndices(GpuMesh g, AsyncGPUReadbackRequest r)
        {
            int length = 0;
            // The buffer is read up to the furthest submesh end; e.g. submeshes at (0, 36) and
            // (36, 12) give 48 indices.
            for (int s = 0; s < g.subCount.Length; s++) length = Math.Max(length, g.subStart[s] + g.subCount[s]);
            var indices = new int[length];
            // 16-bit indices are widened to int, and 32-bit ones are read as int directly.
            if (g.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16)
            {
                var data = r.GetData<ushort>();
                if (data.Length < length) { Fail(g, "index buffer too short"); return; }
                for (int i = 0; i < length; i++) indices[i] = data[i];
            }
            else
            {
                var data = r.GetData<int>();
                if (data.Length < length) { Fail(g, "index buffer too short"); return; }
                for (int i = 0; i < length; i++) indices[i] = data[i];
            }
            g.indices = indices;
        }

        /// <summary>
        /// Builds a little-endian 16-bit half float from two bytes and converts it to float.
        /// </summary>
        static float Half(byte[] b, int at) { return Mathf.HalfToFloat((ushort)(b[at] | b[at + 1] << 8)); }
        static void Step(GpuMesh g)
        {
            // Every callback calls Step, but only the last one, which brings pending to 0, frees
            // the in-flight slot and decodes.
            if (--g.pending > 0) return;
            s_gpuInFlight = System.Math.Max(0, s_gpuInFlight - 1);
            GpuReadbacksWaiting = System.Math.Max(0, GpuReadbacksWaiting - 1);
            if (g.failed) return;
            try
            {
                int n = g.vertexCount;
                // The last vertex's attribute must fit in the buffer: e.g. 100 vertices with
                // stride 24, offset 0 and 32-bit floats need 99 * 24 + 0 + 12 = 2388 bytes.
                if (g.posBytes == null || g.posBytes.Length < (n - 1) * g.posStride + g.posOffset + (g.posFormat == UnityEngine.Rendering.VertexAttributeFormat.Float32 ? 12 : 6)) { Fail(g, "vertex buffer too short"); return; }
                g.positions = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    int at = i * g.posStride + g.posOffset;
                    g.positions[i] = g.posFormat == UnityEngine.Rendering.VertexAttributeFormat.Float32
                        ? new Vector3(BitConverter.ToSingle(g.posBytes, at), BitConverter.ToSingle(g.posBytes, at + 4), BitConverter.ToSingle(g.posBytes, at + 8))
                        : new Vector3(Half(g.posBytes, at), Half(g.posBytes, at + 2), Half(g.posBytes, at + 4));
                    // A position whose x is NaN or infinite fails the whole mesh, which Upload
                    // then handles as unreadable.
                    if (float.IsNaN(g.positions[i].x) || float.IsInfinity(g.positions[i].x)) { Fail(g, "vertex not finite"); return; }
                }
                // UVs come from posBytes when they share the position stream and from uvBytes
                // otherwise; a buffer too short for them leaves uvs null without failing.
                var uv = g.uvStream < 0 ? null : g.uvStream == g.posStream ? g.posBytes : g.uvBytes;
                if (uv != null && uv.Length >= (n - 1) * g.uvStride + g.uvOffset + (g.uvFormat == UnityEngine.Rendering.VertexAttributeFormat.Float32 ? 8 : 4))
                {
                    g.uvs = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        int at = i * g.uvStride + g.uvOffset;
                        g.uvs[i] = g.uvFormat == UnityEngine.Rendering.VertexAttributeFormat.Float32
                            ? new Vector2(BitConverter.ToSingle(uv, at), BitConverter.ToSingle(uv, at + 4))
                            : new Vector2(Half(uv, at), Half(uv, at + 2));
                    }
                }
                // The raw bytes are dropped once decoded, and ready is set last, so UploadMesh
                // sees either no data or complete data.
                g.posBytes = g.uvBytes = null;
                g.ready = true;
                GpuReadbacks++;
            }
            catch (Exception e) { Fail(g, e.Message); }
        }

        /// <summary>
        /// State of one mesh read-back: GpuData fills in the layout copied from the mesh, the
        /// callbacks add the raw data, Step adds the decoded arrays, and UploadMesh checks ready
        /// and failed as the final outcomes.
        /// </summary>
        sealed class GpuMesh
        {
            public int pending;
            public bool failed, ready;
            public string why = "";
            public int vertexCount;
            public Vector3[] positions; public Vector2[] uvs;
            public int[] indices; public int[] subStart, subCount; public MeshTopology[] topology;
            public UnityEngine.Rendering.IndexFormat indexFormat;
            /// <summary>
            /// uvStream -1 means no UVs are read.
            /// </summary>
            public int posStream, posOffset, posStride, uvStream = -1, uvOffset, uvStride;
            public UnityEngine.Rendering.VertexAttributeFormat posFormat, uvFormat;
            public byte[] posBytes, uvBytes;
            public int[] baseVertex;
        }
    }
}
