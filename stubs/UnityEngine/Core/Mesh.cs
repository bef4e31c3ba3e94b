// Stand-in for the Unity engine: Mesh (vertices, triangles, sub-meshes, vertex layout and GPU buffers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = Array.Empty<Vector3>();
        private Vector3[] m_normals = Array.Empty<Vector3>();
        private Vector4[] m_tangents = Array.Empty<Vector4>();
        private Color[] m_colors = Array.Empty<Color>();
        private readonly Vector4[][] m_uvs = new Vector4[8][];
        private readonly int[] m_uvDims = new int[8];
        private readonly List<int[]> m_indices = new List<int[]> { Array.Empty<int>() };
        private readonly List<SubMeshDescriptor> m_subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        private Bounds m_bounds;
        private bool m_readable = true;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => m_readable;
        public int vertexCount => m_vertices.Length;
        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count < value) { m_subMeshes.Add(new SubMeshDescriptor(0, 0)); m_indices.Add(Array.Empty<int>()); }
                while (m_subMeshes.Count > value && m_subMeshes.Count > 0) { m_subMeshes.RemoveAt(m_subMeshes.Count - 1); m_indices.RemoveAt(m_indices.Count - 1); }
                LayoutIndices();
            }
        }
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;

        private bool CanRead(string what)
        {
            if (m_readable) return true;
            Debug.LogError("Not allowed to access " + what + " on mesh '" + NameCore() + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        private void CheckWritable()
        {
            if (!m_readable) throw new UnityException("Mesh '" + NameCore() + "' is not readable; its data can't be changed from scripts.");
        }

        public Vector3[] vertices
        {
            get => CanRead("vertices") ? (Vector3[])m_vertices.Clone() : Array.Empty<Vector3>();
            set { CheckWritable(); m_vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>(); RecalculateBounds(); }
        }

        public Vector3[] normals
        {
            get => CanRead("normals") ? (Vector3[])m_normals.Clone() : Array.Empty<Vector3>();
            set { CheckWritable(); m_normals = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>(); }
        }

        private Vector2[] GetUV2(int channel) =>
            !CanRead("uv") || m_uvs[channel] == null ? Array.Empty<Vector2>() : m_uvs[channel].Select(v => new Vector2(v.x, v.y)).ToArray();

        private void SetUV2(int channel, Vector2[] uvs)
        {
            CheckWritable();
            m_uvs[channel] = uvs == null || uvs.Length == 0 ? null : uvs.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray();
            m_uvDims[channel] = 2;
        }

        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }

        public int[] triangles
        {
            get
            {
                if (!CanRead("triangles")) return Array.Empty<int>();
                var all = new List<int>();
                for (int i = 0; i < m_indices.Count; i++)
                    if (m_subMeshes[i].topology == MeshTopology.Triangles) all.AddRange(m_indices[i].Select(x => x + m_subMeshes[i].baseVertex));
                return all.ToArray();
            }
            set
            {
                CheckWritable();
                m_indices.Clear();
                m_subMeshes.Clear();
                m_indices.Add(value != null ? (int[])value.Clone() : Array.Empty<int>());
                m_subMeshes.Add(new SubMeshDescriptor(0, 0, MeshTopology.Triangles));
                // When the mesh has more than 65535 vertices, this stub switches indexFormat to
                // UInt32 by itself as triangles are assigned, unlike Unity, which keeps the format
                // the caller chose.
                if (m_vertices.Length > 65535) indexFormat = IndexFormat.UInt32;
                LayoutIndices();
            }
        }

        // Index start of each sub-mesh follows the one before; bounds and vertex ranges follow the indices.
        private void LayoutIndices()
        {
            int start = 0;
            for (int i = 0; i < m_subMeshes.Count; i++)
            {
                SubMeshDescriptor d = m_subMeshes[i];
                int[] idx = m_indices[i];
                d.indexStart = start;
                d.indexCount = idx.Length;
                if (idx.Length > 0)
                {
                    int lo = idx.Min() + d.baseVertex, hi = idx.Max() + d.baseVertex;
                    d.firstVertex = lo;
                    d.vertexCount = hi - lo + 1;
                    var b = new Bounds(SafeVertex(lo), Vector3.zero);
                    foreach (int k in idx) b.Encapsulate(SafeVertex(k + d.baseVertex));
                    d.bounds = b;
                }
                else
                {
                    d.firstVertex = 0; d.vertexCount = 0; d.bounds = default;
                }
                m_subMeshes[i] = d;
                start += idx.Length;
            }
        }

        private Vector3 SafeVertex(int i) => i >= 0 && i < m_vertices.Length ? m_vertices[i] : Vector3.zero;

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored in this stub, so every attribute is dropped, unlike Unity,
        /// which keeps the vertex attribute layout when the argument is true. Here the layout is
        /// rebuilt from whichever arrays are non-empty, so nothing of it survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            CheckWritable();
            m_vertices = Array.Empty<Vector3>();
            m_normals = Array.Empty<Vector3>();
            m_tangents = Array.Empty<Vector4>();
            m_colors = Array.Empty<Color>();
            for (int i = 0; i < 8; i++) m_uvs[i] = null;
            m_indices.Clear();
            m_subMeshes.Clear();
            m_indices.Add(Array.Empty<int>());
            m_subMeshes.Add(new SubMeshDescriptor(0, 0));
            m_bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
            LayoutIndices();
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int s = 0; s < m_indices.Count; s++)
            {
                if (m_subMeshes[s].topology != MeshTopology.Triangles) continue;
                int[] idx = m_indices[s];
                int bv = m_subMeshes[s].baseVertex;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i] + bv, b = idx[i + 1] + bv, c = idx[i + 2] + bv;
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        // ---- list and array accessors ----

        public int[] GetIndices(int submesh) => GetIndices(submesh, true);

        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            CheckSub(submesh);
            if (!CanRead("indices")) return Array.Empty<int>();
            int bv = applyBaseVertex ? m_subMeshes[submesh].baseVertex : 0;
            return m_indices[submesh].Select(x => x + bv).ToArray();
        }

        private void CheckSub(int submesh)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
        }

        public uint GetIndexCount(int submesh) { CheckSub(submesh); return (uint)m_indices[submesh].Length; }
        public MeshTopology GetTopology(int submesh) { CheckSub(submesh); return m_subMeshes[submesh].topology; }
        public SubMeshDescriptor GetSubMesh(int index) { CheckSub(index); return m_subMeshes[index]; }

        // ---- vertex layout: one interleaved stream in attribute order ----

        private List<(VertexAttribute attr, VertexAttributeFormat format, int dim)> Layout()
        {
            var l = new List<(VertexAttribute, VertexAttributeFormat, int)>();
            if (m_vertices.Length > 0) l.Add((VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
            if (m_normals.Length > 0) l.Add((VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (m_tangents.Length > 0) l.Add((VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (m_colors.Length > 0) l.Add((VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (int i = 0; i < 8; i++)
                if (m_uvs[i] != null) l.Add((VertexAttribute.TexCoord0 + i, VertexAttributeFormat.Float32, Math.Max(2, m_uvDims[i])));
            return l;
        }

        public bool HasVertexAttribute(VertexAttribute attr) => Layout().Any(a => a.attr == attr);

        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            foreach (var a in Layout()) if (a.attr == attr) return a.dim;
            return 0;
        }

        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr)
        {
            foreach (var a in Layout()) if (a.attr == attr) return a.format;
            return VertexAttributeFormat.Float32;
        }

        public int GetVertexAttributeStream(VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;

        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int offset = 0;
            foreach (var a in Layout())
            {
                if (a.attr == attr) return offset;
                offset += a.dim * 4;
            }
            return -1;
        }

        public int GetVertexBufferStride(int stream) => stream == 0 ? Layout().Sum(a => a.dim * 4) : 0;

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || m_vertices.Length == 0) return null;
            var layout = Layout();
            int stride = GetVertexBufferStride(0);
            var data = new byte[stride * m_vertices.Length];
            var f = new float[4];
            for (int v = 0; v < m_vertices.Length; v++)
            {
                int o = v * stride;
                foreach (var a in layout)
                {
                    Vector4 val = a.attr switch
                    {
                        VertexAttribute.Position => (Vector4)m_vertices[v],
                        VertexAttribute.Normal => v < m_normals.Length ? (Vector4)m_normals[v] : Vector4.zero,
                        VertexAttribute.Tangent => v < m_tangents.Length ? m_tangents[v] : Vector4.zero,
                        VertexAttribute.Color => v < m_colors.Length ? (Vector4)m_colors[v] : Vector4.zero,
                        _ => m_uvs[a.attr - VertexAttribute.TexCoord0] is Vector4[] uv && v < uv.Length ? uv[v] : Vector4.zero
                    };
                    for (int k = 0; k < a.dim; k++)
                    {
                        BitConverter.TryWriteBytes(new Span<byte>(data, o, 4), val[k]);
                        o += 4;
                    }
                }
            }
            return new GraphicsBuffer(vertexBufferTarget, m_vertices.Length, stride, data);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int total = m_indices.Sum(i => i.Length);
            if (total == 0) return null;
            int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var data = new byte[total * size];
            int o = 0;
            foreach (int[] idx in m_indices)
                foreach (int i in idx)
                {
                    if (size == 2) BitConverter.TryWriteBytes(new Span<byte>(data, o, 2), (ushort)i);
                    else BitConverter.TryWriteBytes(new Span<byte>(data, o, 4), i);
                    o += size;
                }
            return new GraphicsBuffer(indexBufferTarget, total, size, data);
        }

        internal void CopyFrom(Mesh other)
        {
            m_vertices = (Vector3[])other.m_vertices.Clone();
            m_normals = (Vector3[])other.m_normals.Clone();
            m_tangents = (Vector4[])other.m_tangents.Clone();
            m_colors = (Color[])other.m_colors.Clone();
            for (int i = 0; i < 8; i++) { m_uvs[i] = (Vector4[])other.m_uvs[i]?.Clone(); m_uvDims[i] = other.m_uvDims[i]; }
            m_indices.Clear();
            m_indices.AddRange(other.m_indices.Select(a => (int[])a.Clone()));
            m_subMeshes.Clear();
            m_subMeshes.AddRange(other.m_subMeshes);
            m_bounds = other.m_bounds;
            indexFormat = other.indexFormat;
            m_readable = true;
        }

        internal override Object CloneObject()
        {
            var copy = new Mesh();
            copy.CopyFrom(this);
            copy.m_readable = m_readable;
            return copy;
        }
    }
}
