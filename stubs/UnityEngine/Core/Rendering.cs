// Stand-in for the Unity engine: UnityEngine.Rendering (command buffers, GPU read-back, graphics buffers, settings enums).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates rendering types. A CommandBuffer records named actions, and Execute runs them in
    /// order. AsyncGPUReadback takes a texture's or buffer's bytes at request time; Tick completes
    /// the request one frame later and frees its memory on the frame after that. The other types
    /// hold settings or count calls.
    /// </summary>
    public enum CameraEvent
    {
        BeforeDepthTexture = 0, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture,
        BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass,
        BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque,
        BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects,
        AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares
    }

    public enum LightEvent
    {
        BeforeShadowMap = 0, AfterShadowMap, BeforeScreenspaceMask, AfterScreenspaceMask, BeforeShadowMapPass, AfterShadowMapPass
    }

    [Flags]
    public enum ShadowMapPass { PointlightPositiveX = 1, All = 0xFFFF }

    public enum BuiltinRenderTextureType
    {
        PropertyName = -4, BufferPtr = -3, RenderTexture = -2, BindableTexture = -1, None = 0, CurrentActive = 1,
        CameraTarget = 2, Depth = 3, DepthNormals = 4, ResolvedDepth = 5, PrepassNormalsSpec = 7, PrepassLight = 8,
        PrepassLightSpec = 9, GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14,
        MotionVectors = 15, GBuffer4 = 16, GBuffer5 = 17, GBuffer6 = 18, GBuffer7 = 19
    }

    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        internal BuiltinRenderTextureType m_Type;
        internal int m_NameID;
        internal Texture m_Texture;
        internal IntPtr m_BufferPointer;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { m_Type = type; m_NameID = -1; m_Texture = null; m_BufferPointer = IntPtr.Zero; }
        public RenderTargetIdentifier(int nameID) { m_Type = BuiltinRenderTextureType.PropertyName; m_NameID = nameID; m_Texture = null; m_BufferPointer = IntPtr.Zero; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { m_Type = tex is RenderTexture ? BuiltinRenderTextureType.RenderTexture : BuiltinRenderTextureType.BindableTexture; m_NameID = -1; m_Texture = tex; m_BufferPointer = IntPtr.Zero; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);

        public bool Equals(RenderTargetIdentifier other) => m_Type == other.m_Type && m_NameID == other.m_NameID && ReferenceEquals(m_Texture, other.m_Texture) && m_BufferPointer == other.m_BufferPointer;
        public override bool Equals(object obj) => obj is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => (int)m_Type * 31 + m_NameID;
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
        public override string ToString() => m_Texture != null ? "RT(" + m_Texture.name + ")" : m_Type == BuiltinRenderTextureType.PropertyName ? "ID(" + m_NameID + ")" : m_Type.ToString();
    }

    /// <summary>A list of rendering commands; the stand-in records them and runs them in order when executed.</summary>
    public class CommandBuffer : IDisposable
    {
        // One recorded command: its name (for listing) and what running it does.
        public readonly struct Command
        {
            public readonly string Name;
            internal readonly Action Run;
            internal Command(string name, Action run) { Name = name; Run = run; }
            public override string ToString() => Name;
        }

        private readonly List<Command> m_commands = new List<Command>();

        public string name { get; set; } = "";

        public CommandBuffer() { }

        public void Clear() => m_commands.Clear();
        public void Dispose() => m_commands.Clear();
        public void Release() => m_commands.Clear();

        private void Record(string what, Action run = null) => m_commands.Add(new Command(what, run));

        // Runs every command in order, as the GPU timeline would.
        internal void Execute()
        {
            foreach (Command c in m_commands.ToArray())
                c.Run?.Invoke();
        }

        public unsafe void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data)
        {
            Record("IssuePluginEventAndData(" + eventID + ")", () =>
            {
                if (callback == IntPtr.Zero) return;
                ((delegate* unmanaged[Cdecl]<int, IntPtr, void>)callback)(eventID, data);
            });
        }

        public void Blit(Texture source, RenderTargetIdentifier dest) => Record("Blit", () => Graphics.CopyPixels(source, dest.m_Texture));
        /// <summary>
        /// The material is ignored here and in the overload with a pass, and the pixels are copied
        /// straight across, while Unity draws the source through the material's shader.
        /// </summary>
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => Record("Blit", () => Graphics.CopyPixels(source, dest.m_Texture));
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Record("Blit", () => Graphics.CopyPixels(source.m_Texture, dest.m_Texture));
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => Record("Blit", () => Graphics.CopyPixels(source.m_Texture, dest.m_Texture));
        /// <summary>
        /// This and ClearRenderTarget record only a name, so running the buffer changes no target,
        /// unlike Unity.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier rt) => Record("SetRenderTarget");
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Record("ClearRenderTarget");
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Record("SetGlobalTexture", () => Shader.s_globalTextures[nameID] = value.m_Texture);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value, RenderTextureSubElement element) => SetGlobalTexture(nameID, value);
        public void BuildRayTracingAccelerationStructure(RayTracingAccelerationStructure accelerationStructure) =>
            Record("BuildRayTracingAccelerationStructure", () => accelerationStructure.Build());
        public void RequestAsyncReadback(Texture src, Action<AsyncGPUReadbackRequest> callback) =>
            Record("RequestAsyncReadback", () => AsyncGPUReadback.Request(src, callback));
    }

    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

    [Flags]
    public enum ShaderPropertyFlags { None = 0, HideInInspector = 1, PerRendererData = 2, NoScaleOffset = 4, Normal = 8, HDR = 16, Gamma = 32, NonModifiableTextureData = 64, MainTexture = 128, MainColor = 256 }

    public readonly struct LocalKeywordSpace
    {
        private readonly string[] m_names;
        internal LocalKeywordSpace(string[] names) { m_names = names; }
        public string[] keywordNames => (string[])(m_names ?? Array.Empty<string>()).Clone();
    }

    [Flags]
    public enum RayTracingSubMeshFlags { Disabled = 0, Enabled = 1, ClosestHitOnly = 2, UniqueAnyHitCalls = 4 }

    public struct AsyncGPUReadbackRequest
    {
        internal ReadbackJob m_job;

        public bool hasError => m_job == null || m_job.Error;

        /// <summary>
        /// layer is ignored; Unity returns the data of the given layer.
        /// </summary>
        public unsafe NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_job == null || !m_job.Done) throw new InvalidOperationException("Cannot access the data as it is not available");
            return m_job.View<T>();
        }
    }

    // One read-back in flight: the bytes are taken when asked and handed over on a later frame.
    internal sealed class ReadbackJob
    {
        internal byte[] Bytes;
        internal int Width, Height;
        internal bool Done, Error;
        internal int ReadyFrame;
        internal Action<AsyncGPUReadbackRequest> Callback;
        private IntPtr m_memory;

        internal unsafe NativeArray<T> View<T>() where T : struct
        {
            if (m_memory == IntPtr.Zero)
            {
                m_memory = (IntPtr)NativeMemory.AllocZeroed((nuint)Math.Max(1, Bytes.Length));
                Marshal.Copy(Bytes, 0, m_memory, Bytes.Length);
            }
            int size = Marshal.SizeOf<T>();
            return new NativeArray<T>((void*)m_memory, Bytes.Length / size, Allocator.None);
        }

        internal void Complete()
        {
            if (Done) return;
            Done = true;
            if (Callback != null)
            {
                try { Callback(new AsyncGPUReadbackRequest { m_job = this }); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal unsafe void FreeMemory()
        {
            if (m_memory != IntPtr.Zero) NativeMemory.Free((void*)m_memory);
            m_memory = IntPtr.Zero;
        }
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<ReadbackJob> s_pending = new List<ReadbackJob>();
        private static readonly List<ReadbackJob> s_finished = new List<ReadbackJob>();

        internal static void Reset()
        {
            s_pending.Clear();
            foreach (ReadbackJob j in s_finished) j.FreeMemory();
            s_finished.Clear();
        }

        private static AsyncGPUReadbackRequest Start(byte[] bytes, int w, int h, Action<AsyncGPUReadbackRequest> callback)
        {
            var job = new ReadbackJob { Bytes = bytes, Width = w, Height = h, Callback = callback, ReadyFrame = EngineLoop.FrameCount + 1 };
            s_pending.Add(job);
            return new AsyncGPUReadbackRequest { m_job = job };
        }

        // Answers the requests made on an earlier frame; frees the data handed over before.
        internal static void Tick()
        {
            foreach (ReadbackJob j in s_finished) j.FreeMemory();
            s_finished.Clear();
            foreach (ReadbackJob j in s_pending.ToArray())
            {
                if (j.ReadyFrame > EngineLoop.FrameCount) continue;
                s_pending.Remove(j);
                j.Complete();
                s_finished.Add(j);
            }
        }

        private static byte[] TextureBytes(Texture src, int mipIndex, TextureFormat format, out int w, out int h)
        {
            w = Math.Max(1, src.width >> mipIndex);
            h = Math.Max(1, src.height >> mipIndex);
            int bpp = TextureFormatInfo.BytesPerPixel(format);
            var bytes = new byte[w * h * bpp];
            // A texture whose pixels are known hands them over.
            Color32[] px = src.ReadPixels32(mipIndex);
            // When the stub holds no pixels, or not the right count of them for this size, the
            // bytes stay zero, whereas Unity reads the GPU's contents.
            if (px != null && px.Length == w * h) TextureFormatInfo.Encode(px, format, bytes);
            return bytes;
        }

        private static TextureFormat DefaultFormat(Texture src) =>
            src is Texture2D t2 ? t2.format : src is RenderTexture rt ? TextureFormatInfo.FromRenderTextureFormat(rt.format) : TextureFormat.RGBA32;

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            if (src == null) return Start(Array.Empty<byte>(), 0, 0, callback);
            byte[] b = TextureBytes(src, mipIndex, dstFormat, out int w, out int h);
            return Start(b, w, h, callback);
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) =>
            Request(src, mipIndex, src != null ? DefaultFormat(src) : TextureFormat.RGBA32, callback);

        public static AsyncGPUReadbackRequest Request(Texture src, Action<AsyncGPUReadbackRequest> callback) => Request(src, 0, callback);

        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback)
        {
            byte[] data = src != null ? (byte[])src.m_data.Clone() : Array.Empty<byte>();
            return Start(data, data.Length, 1, callback);
        }
    }

    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public enum GraphicsDeviceType
    {
        OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, Metal = 16, OpenGLCore = 17,
        Direct3D12 = 18, Vulkan = 21
    }

    public enum RenderingThreadingMode { Direct, SingleThreaded, MultiThreaded, LegacyJobified, NativeGraphicsJobs, NativeGraphicsJobsWithoutRenderThread }

    public enum BuiltinShaderType
    {
        DeferredShading = 0, DeferredReflections = 1, LegacyDeferredLighting = 2, ScreenSpaceShadows = 3,
        DepthNormals = 4, MotionVectors = 5, LightHalo = 6, LensFlare = 7
    }

    public enum BuiltinShaderMode { Disabled, UseBuiltin, UseCustom }

    public static class GraphicsSettings
    {
        private static readonly Dictionary<BuiltinShaderType, (BuiltinShaderMode mode, Shader shader)> s_shaders = new Dictionary<BuiltinShaderType, (BuiltinShaderMode, Shader)>();

        internal static void Reset()
        {
            s_shaders.Clear();
            lightsUseLinearIntensity = false;
            lightsUseColorTemperature = false;
        }

        public static bool lightsUseLinearIntensity { get; set; }
        public static bool lightsUseColorTemperature { get; set; }

        public static BuiltinShaderMode GetShaderMode(BuiltinShaderType type) =>
            s_shaders.TryGetValue(type, out var e) ? e.mode : BuiltinShaderMode.UseBuiltin;

        public static Shader GetCustomShader(BuiltinShaderType type) => s_shaders.TryGetValue(type, out var e) ? e.shader : null;
    }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum IndexFormat { UInt16, UInt32 }

    public enum VertexAttribute
    {
        Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices
    }

    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            bounds = default; baseVertex = 0; firstVertex = 0; vertexCount = 0;
        }
    }

    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        private float[] m_coefficients;

        private float[] C => m_coefficients ??= new float[27];

        /// <summary>
        /// Unity throws for rgb outside 0 to 2 or coefficient outside 0 to 8. Here the two are
        /// flattened as rgb*9+coefficient, so [0,9] reads [1,0], and before any value is set every
        /// index reads 0.
        /// </summary>
        public float this[int rgb, int coefficient]
        {
            get => m_coefficients == null ? 0f : m_coefficients[rgb * 9 + coefficient];
            set => C[rgb * 9 + coefficient] = value;
        }

        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++) if (this[i / 9, i % 9] != other[i / 9, i % 9]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is SphericalHarmonicsL2 s && Equals(s);
        public override int GetHashCode() => 0;
        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => a.Equals(b);
        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !a.Equals(b);
    }

    public sealed class RayTracingAccelerationStructure : IDisposable
    {
        public enum ManagementMode { Manual = 0, Automatic = 1 }

        [Flags]
        public enum RayTracingModeMask { Nothing = 0, Static = 2, DynamicTransform = 4, DynamicGeometry = 8, Everything = 14 }

        public struct Settings
        {
            public ManagementMode managementMode;
            public RayTracingModeMask rayTracingModeMask;
            public int layerMask;

            public Settings(ManagementMode sceneManagementMode, RayTracingModeMask vegetationMode, int layerMask)
            {
                managementMode = sceneManagementMode;
                rayTracingModeMask = vegetationMode;
                this.layerMask = layerMask;
            }
        }

        private readonly List<Renderer> m_instances = new List<Renderer>();
        private bool m_disposed;

        public Settings settings { get; }
        public int builds { get; private set; }

        public RayTracingAccelerationStructure() : this(new Settings(ManagementMode.Manual, RayTracingModeMask.Everything, -1)) { }

        public RayTracingAccelerationStructure(Settings settings)
        {
            // Ray tracing needs a device that supports it.
            if (!SystemInfo.supportsRayTracing) throw new InvalidOperationException("Ray tracing is not supported on this device.");
            this.settings = settings;
        }

        /// <summary>
        /// Only the renderer is kept; the sub-mesh flags, culling, mask and id are ignored, while
        /// Unity applies them to the instance.
        /// </summary>
        public int AddInstance(Renderer targetRenderer, RayTracingSubMeshFlags[] subMeshFlags, bool enableTriangleCulling = true, bool frontTriangleCounterClockwise = false, uint mask = 0xFF, uint id = 0xFFFFFFFF)
        {
            m_instances.Add(targetRenderer);
            return m_instances.Count - 1;
        }

        public uint GetInstanceCount() => (uint)m_instances.Count;

        /// <summary>
        /// A fixed 128 bytes per instance, so 3 instances give 384, not the real memory size Unity
        /// reports.
        /// </summary>
        public ulong GetSize() => (ulong)m_instances.Count * 128UL;

        public void Build() => builds++;

        public void Dispose() => m_disposed = true;
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void Reset()
        {
            beginCameraRendering = null;
            endCameraRendering = null;
        }

        internal static void RaiseBegin(Camera cam) => beginCameraRendering?.Invoke(default, cam);
        internal static void RaiseEnd(Camera cam) => endCameraRendering?.Invoke(default, cam);
    }
}

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64,
            Counter = 128, IndirectArguments = 256, Constant = 512
        }

        internal byte[] m_data;
        private bool m_valid = true;
        // A stable handle per buffer, standing in for the native buffer pointer.
        private static long s_nextHandle = 0x40000000;
        private readonly IntPtr m_handle = (IntPtr)System.Threading.Interlocked.Add(ref s_nextHandle, 16);

        public Target target { get; }
        public int count { get; }
        public int stride { get; }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("Attempting to create a zero length graphics buffer");
            this.target = target;
            this.count = count;
            this.stride = stride;
            m_data = new byte[(long)count * stride];
        }

        internal GraphicsBuffer(Target target, int count, int stride, byte[] data) : this(target, count, stride)
        {
            Buffer.BlockCopy(data, 0, m_data, 0, Math.Min(data.Length, m_data.Length));
        }

        public void Dispose() { m_valid = false; }

        public void Release() => Dispose();

        public IntPtr GetNativeBufferPtr() => m_valid ? m_handle : IntPtr.Zero;

        internal static void Copy(GraphicsBuffer source, GraphicsBuffer dest)
        {
            if (source == null || dest == null) return;
            Buffer.BlockCopy(source.m_data, 0, dest.m_data, 0, Math.Min(source.m_data.Length, dest.m_data.Length));
        }
    }
}
