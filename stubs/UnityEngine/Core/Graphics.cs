// Stand-in for the Unity engine: Camera, Light, renderers, Mesh, Material, Shader, Graphics, LOD groups, particles and colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public struct LightBakingOutput
    {
        public LightmapBakeType lightmapBakeType;
        public bool isBaked;
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        internal static readonly List<Camera> s_cameras = new List<Camera>();
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> m_buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        private Matrix4x4? m_projection;
        private Matrix4x4? m_worldToCamera;

        internal static void ResetStatics()
        {
            onPreCull = null;
            onPreRender = null;
            onPostRender = null;
            s_cameras.Clear();
            current = null;
        }

        internal override void OnEngineEnable()
        {
            if (!s_cameras.Contains(this)) s_cameras.Add(this);
        }

        internal override void OnEngineDisable() => s_cameras.Remove(this);

        internal override void OnComponentDestroyed() => s_cameras.Remove(this);

        // The enabled cameras of active objects, in depth order.
        internal static List<Camera> Enabled() =>
            s_cameras.Where(c => c != null && c.isActiveAndEnabled).OrderBy(c => c.depth).ToList();

        public static Camera main
        {
            get
            {
                foreach (Camera c in Enabled())
                    if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera current { get; internal set; }

        public static int allCamerasCount => Enabled().Count;

        public static int GetAllCameras(Camera[] cameras)
        {
            List<Camera> all = Enabled();
            int n = Math.Min(all.Count, cameras.Length);
            for (int i = 0; i < n; i++) cameras[i] = all[i];
            return n;
        }

        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// For UsePlayerSettings this stub always reports DeferredShading, whereas Unity works out
        /// the path from the project's graphics settings and what the hardware supports.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath;

        public int pixelWidth => (int)(TargetWidth * rect.width);
        public int pixelHeight => (int)(TargetHeight * rect.height);
        private int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        private float? m_aspect;
        public float aspect
        {
            get => m_aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_aspect = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get => m_projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_projection = value;
        }

        public void ResetProjectionMatrix() => m_projection = null;

        public Matrix4x4 worldToCameraMatrix
        {
            get => m_worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
            set => m_worldToCamera = value;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector4 clip = projectionMatrix * (Vector4)(worldToCameraMatrix.MultiplyPoint3x4(position));
            clip.w = 0f;
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 p = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            if (Math.Abs(p.w) < 1e-12f) return new Vector3(0.5f, 0.5f, -view.z);
            return new Vector3((p.x / p.w + 1f) * 0.5f, (p.y / p.w + 1f) * 0.5f, -view.z);
        }

        // ---- command buffers ----

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new NullReferenceException("buffer is null");
            if (!m_buffers.TryGetValue(evt, out List<CommandBuffer> list)) m_buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (m_buffers.TryGetValue(evt, out List<CommandBuffer> list)) list.RemoveAll(b => ReferenceEquals(b, buffer));
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            m_buffers.TryGetValue(evt, out List<CommandBuffer> list) ? list.ToArray() : Array.Empty<CommandBuffer>();

        // ---- rendering ----

        // One render of this camera: pre-cull callbacks and messages, the command buffers in event order, post-render callbacks and messages.
        internal void RenderNow()
        {
            if (m_destroyed) return;
            Camera previous = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                SendToScripts("OnPreCull");
                if (m_destroyed) return;
                RenderPipelineManager.RaiseBegin(this);
                onPreRender?.Invoke(this);
                SendToScripts("OnPreRender");
                foreach (CameraEvent evt in Enum.GetValues(typeof(CameraEvent)).Cast<CameraEvent>().OrderBy(e => EventOrder(e)))
                {
                    if (m_destroyed) return;
                    if (evt == CameraEvent.BeforeLighting || evt == CameraEvent.BeforeForwardOpaque) Light.RunShadowBuffers(this);
                    foreach (CommandBuffer cb in GetCommandBuffers(evt)) cb.Execute();
                }
                if (m_destroyed) return;
                SendRenderImage();
                onPostRender?.Invoke(this);
                SendToScripts("OnPostRender");
                RenderPipelineManager.RaiseEnd(this);
            }
            finally
            {
                current = previous;
            }
        }

        // The order in which the built-in deferred path reaches the events.
        private static int EventOrder(CameraEvent e)
        {
            switch (e)
            {
                case CameraEvent.BeforeDepthTexture: return 0;
                case CameraEvent.AfterDepthTexture: return 1;
                case CameraEvent.BeforeDepthNormalsTexture: return 2;
                case CameraEvent.AfterDepthNormalsTexture: return 3;
                case CameraEvent.BeforeGBuffer: return 4;
                case CameraEvent.AfterGBuffer: return 5;
                case CameraEvent.BeforeReflections: return 6;
                case CameraEvent.AfterReflections: return 7;
                case CameraEvent.BeforeLighting: return 8;
                case CameraEvent.AfterLighting: return 9;
                case CameraEvent.BeforeFinalPass: return 10;
                case CameraEvent.AfterFinalPass: return 11;
                case CameraEvent.BeforeForwardOpaque: return 12;
                case CameraEvent.AfterForwardOpaque: return 13;
                case CameraEvent.BeforeImageEffectsOpaque: return 14;
                case CameraEvent.AfterImageEffectsOpaque: return 15;
                case CameraEvent.BeforeSkybox: return 16;
                case CameraEvent.AfterSkybox: return 17;
                case CameraEvent.BeforeForwardAlpha: return 18;
                case CameraEvent.AfterForwardAlpha: return 19;
                case CameraEvent.BeforeHaloAndLensFlares: return 20;
                case CameraEvent.AfterHaloAndLensFlares: return 21;
                case CameraEvent.BeforeImageEffects: return 22;
                case CameraEvent.AfterImageEffects: return 23;
                default: return 24;
            }
        }

        private void SendToScripts(string message)
        {
            foreach (Component c in gameObject.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed && mb.isActiveAndEnabled) Messages.Send(mb, message);
        }

        // OnRenderImage(source, destination) of the camera's scripts, chained through temporary targets.
        private void SendRenderImage()
        {
            foreach (Component c in gameObject.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed || !mb.isActiveAndEnabled) continue;
                System.Reflection.MethodInfo m = FindRenderImage(mb.GetType());
                if (m == null) continue;
                RenderTexture src = RenderTexture.GetTemporary(pixelWidth, pixelHeight, 24);
                try { m.Invoke(mb, new object[] { src, targetTexture }); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                finally { RenderTexture.ReleaseTemporary(src); }
            }
        }

        private static readonly Dictionary<Type, System.Reflection.MethodInfo> s_renderImage = new Dictionary<Type, System.Reflection.MethodInfo>();

        private static System.Reflection.MethodInfo FindRenderImage(Type t)
        {
            lock (s_renderImage)
            {
                if (s_renderImage.TryGetValue(t, out var m)) return m;
                for (Type k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                {
                    m = k.GetMethod("OnRenderImage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly,
                        null, new[] { typeof(RenderTexture), typeof(RenderTexture) }, null);
                    if (m != null) break;
                }
                s_renderImage[t] = m;
                return m;
            }
        }
    }

    public class Light : Behaviour
    {
        internal static readonly List<Light> s_lights = new List<Light>();
        private readonly Dictionary<LightEvent, List<CommandBuffer>> m_buffers = new Dictionary<LightEvent, List<CommandBuffer>>();

        internal static void ResetStatics() => s_lights.Clear();

        internal override void OnEngineEnable()
        {
            if (!s_lights.Contains(this)) s_lights.Add(this);
        }

        internal override void OnEngineDisable() => s_lights.Remove(this);

        internal override void OnComponentDestroyed() => s_lights.Remove(this);

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime, isBaked = false };

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => AddCommandBuffer(evt, buffer, ShadowMapPass.All);

        /// <summary>
        /// The shadowPassMask argument is ignored here: every buffer added to a LightEvent runs for
        /// all shadow passes, unlike Unity, which runs it only for the passes the mask selects.
        /// </summary>
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer, ShadowMapPass shadowPassMask)
        {
            if (buffer == null) throw new NullReferenceException("buffer is null");
            if (!m_buffers.TryGetValue(evt, out List<CommandBuffer> list)) m_buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (m_buffers.TryGetValue(evt, out List<CommandBuffer> list)) list.RemoveAll(b => ReferenceEquals(b, buffer));
        }

        public CommandBuffer[] GetCommandBuffers(LightEvent evt) =>
            m_buffers.TryGetValue(evt, out List<CommandBuffer> list) ? list.ToArray() : Array.Empty<CommandBuffer>();

        // The shadow passes of the enabled shadow-casting lights, run for each camera before its lighting.
        internal static void RunShadowBuffers(Camera cam)
        {
            foreach (Light l in s_lights.ToArray())
            {
                if (l == null || !l.isActiveAndEnabled || l.shadows == LightShadows.None || QualitySettings.shadows == ShadowQuality.Disable) continue;
                foreach (LightEvent evt in new[] { LightEvent.BeforeShadowMap, LightEvent.BeforeShadowMapPass, LightEvent.AfterShadowMapPass, LightEvent.AfterShadowMap })
                    foreach (CommandBuffer cb in l.GetCommandBuffers(evt)) cb.Execute();
                if (l.type == LightType.Directional)
                    foreach (LightEvent evt in new[] { LightEvent.BeforeScreenspaceMask, LightEvent.AfterScreenspaceMask })
                        foreach (CommandBuffer cb in l.GetCommandBuffers(evt)) cb.Execute();
            }
        }
    }

    public class Renderer : Component
    {
        internal Material[] m_materials = Array.Empty<Material>();
        private bool m_enabled = true;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool isPartOfStaticBatch { get; internal set; }
        public bool isVisible => m_enabled && gameObject != null && gameObject.activeInHierarchy && !forceRenderingOff;

        internal virtual Mesh RenderMesh => null;

        public virtual Bounds localBounds
        {
            get { Mesh m = RenderMesh; return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero); }
            // Setting localBounds on a plain Renderer does nothing in this stub, and the getter
            // always derives it from the mesh. Unity instead keeps the assigned value as an
            // override. Only SkinnedMeshRenderer here stores what it is given.
            set { }
        }

        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
            // Assigning world bounds is ignored here. The getter always recomputes them from
            // localBounds and the transform, while Unity keeps the assigned bounds as an override.
            set { }
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new[] { value };
                else m_materials[0] = value;
            }
        }

        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                if (m_materials.Length == 0) return null;
                Material m = m_materials[0];
                if (m != null && !m.m_instanceOf(this))
                {
                    m = MakeInstance(m);
                    m_materials[0] = m;
                }
                return m;
            }
            set => sharedMaterial = value;
        }

        private Material MakeInstance(Material source)
        {
            var copy = new Material(source) { name = source.name + " (Instance)" };
            copy.m_owner = this;
            return copy;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_materials);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh RenderMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;

        internal override Mesh RenderMesh => sharedMesh;

        private Bounds? m_localBounds;
        public override Bounds localBounds
        {
            get => m_localBounds ?? base.localBounds;
            set => m_localBounds = value;
        }

        // The skinned vertices: with no animation here, the mesh's own positions.

        public GraphicsBuffer GetVertexBuffer()
        {
            if (sharedMesh == null || !isVisible) return null;
            return sharedMesh.GetVertexBuffer(0);
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_mesh;

        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }

        // The filter's own copy of the mesh, made on first use.
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_idNames = new List<string>();
        internal static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
        internal static readonly Dictionary<int, Texture> s_globalTextures = new Dictionary<int, Texture>();
        private static readonly HashSet<string> s_globalKeywords = new HashSet<string>();

        internal static void ResetStatics()
        {
            s_globals.Clear();
            s_globalTextures.Clear();
            s_globalKeywords.Clear();
            globalMaximumLOD = int.MaxValue;
        }

        internal Shader() { }

        // The properties and keywords the shader declares: whatever its materials have been given.
        private readonly List<(string name, ShaderPropertyType type)> m_properties = new List<(string, ShaderPropertyType)>();
        private readonly List<string> m_keywordNames = new List<string>();

        internal void Declare(string name, ShaderPropertyType type)
        {
            foreach (var p in m_properties) if (p.name == name) return;
            m_properties.Add((name, type));
        }

        internal void DeclareKeyword(string keyword)
        {
            if (!m_keywordNames.Contains(keyword)) m_keywordNames.Add(keyword);
        }

        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int propertyIndex) => m_properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_properties[propertyIndex].type;
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) =>
            m_properties[propertyIndex].name == "_MainTex" ? ShaderPropertyFlags.MainTexture : m_properties[propertyIndex].name == "_Color" ? ShaderPropertyFlags.MainColor : ShaderPropertyFlags.None;
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(m_keywordNames.ToArray());

        // Every shader a name asks for exists in the stand-in: the first request makes it, later ones find it.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Object o in s_live)
                if (o is Shader s && s.NameCore() == name) return s;
            // Unity returns null when no shader of that name is available. This stub never does so
            // for a non-empty name.
            return new Shader { name = name };
        }

        public bool isSupported => !m_destroyed;
        public int maximumLOD { get; set; } = int.MaxValue;
        public int renderQueue { get; internal set; } = 2000;
        public static int globalMaximumLOD { get; set; } = int.MaxValue;

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (name == null) name = "";
                if (s_ids.TryGetValue(name, out int id)) return id;
                id = s_idNames.Count;
                s_ids[name] = id;
                s_idNames.Add(name);
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_ids) return id >= 0 && id < s_idNames.Count ? s_idNames[id] : null;
        }

        public static void SetGlobalFloat(string name, float value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => s_globals[nameID] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals[nameID] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_globals[nameID] = value;
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_globals[nameID] = values.Clone();
        public static void SetGlobalTexture(int nameID, Texture value) => s_globalTextures[nameID] = value;
        public static float GetGlobalFloat(int nameID) => s_globals.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public static Vector4 GetGlobalVector(int nameID) => s_globals.TryGetValue(nameID, out object v) && v is Vector4 f ? f : Vector4.zero;
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        private Shader m_shader;
        private int m_renderQueue = -1;
        internal Renderer m_owner;

        internal bool m_instanceOf(Renderer r) => ReferenceEquals(m_owner, r);

        public Material(Shader shader)
        {
            m_shader = shader;
            SetNameCore(shader != null ? shader.NameCore() : "");
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_shader = source.m_shader;
            SetNameCore(source.NameCore());
            CopyPropertiesFromMaterial(source);
            m_renderQueue = source.m_renderQueue;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        internal override Object CloneObject()
        {
            var copy = new Material(this);
            return copy;
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : m_shader != null ? m_shader.renderQueue : 2000; set => m_renderQueue = value; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public string[] shaderKeywords
        {
            get => m_keywords.ToArray();
            set
            {
                m_keywords.Clear();
                if (value != null) foreach (string k in value) m_keywords.Add(k);
            }
        }

        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); m_shader?.DeclareKeyword(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); m_shader?.DeclareKeyword(keyword); }
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        /// <summary>
        /// True only once a value has been set on this material. In Unity it is true for any
        /// property the shader declares, even one this material never set.
        /// </summary>
        public bool HasProperty(string name) => m_values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_values.ContainsKey(nameID);

        private sealed class TextureSlot
        {
            internal Texture Texture;
            internal Vector2 Scale = Vector2.one;
            internal Vector2 Offset = Vector2.zero;
        }

        private TextureSlot Slot(int id, bool create)
        {
            if (m_values.TryGetValue(id, out object v) && v is TextureSlot s) return s;
            if (!create) return null;
            s = new TextureSlot();
            m_values[id] = s;
            Declare(id, ShaderPropertyType.Texture);
            return s;
        }

        private void Declare(int id, ShaderPropertyType type)
        {
            string n = Shader.IdToName(id);
            if (n != null) m_shader?.Declare(n, type);
        }

        private void Put(int id, object value, ShaderPropertyType type)
        {
            m_values[id] = value;
            Declare(id, type);
        }

        public void SetFloat(string name, float value) => Put(Shader.PropertyToID(name), value, ShaderPropertyType.Float);
        public void SetFloat(int nameID, float value) => Put(nameID, value, ShaderPropertyType.Float);
        public void SetColor(string name, Color value) => Put(Shader.PropertyToID(name), (Vector4)value, ShaderPropertyType.Color);
        public void SetVector(int nameID, Vector4 value) => Put(nameID, value, ShaderPropertyType.Vector);
        public void SetTexture(string name, Texture value) => Slot(Shader.PropertyToID(name), true).Texture = value;
        public void SetTextureScale(string name, Vector2 value) => Slot(Shader.PropertyToID(name), true).Scale = value;
        public void SetTextureOffset(string name, Vector2 value) => Slot(Shader.PropertyToID(name), true).Offset = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset property reads as 0 here. Unity returns the default value declared in the
        /// shader.
        /// </summary>
        public float GetFloat(int nameID) => m_values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_values.TryGetValue(nameID, out object v) && v is Vector4 c ? (Color)c : new Color(0f, 0f, 0f, 0f);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_values.TryGetValue(nameID, out object v) && v is Vector4 c ? c : Vector4.zero;
        public Texture GetTexture(string name) => Slot(Shader.PropertyToID(name), false)?.Texture;
        public Texture GetTexture(int nameID) => Slot(nameID, false)?.Texture;
        public Vector2 GetTextureScale(string name) => Slot(Shader.PropertyToID(name), false)?.Scale ?? Vector2.one;
        public Vector2 GetTextureOffset(string name) => Slot(Shader.PropertyToID(name), false)?.Offset ?? Vector2.zero;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public int[] GetTexturePropertyNameIDs() => m_values.Where(kv => kv.Value is TextureSlot).Select(kv => kv.Key).ToArray();

        public void GetTexturePropertyNameIDs(List<int> outNames)
        {
            outNames.Clear();
            outNames.AddRange(GetTexturePropertyNameIDs());
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var kv in mat.m_values)
                m_values[kv.Key] = kv.Value is TextureSlot s ? new TextureSlot { Texture = s.Texture, Scale = s.Scale, Offset = s.Offset } : kv.Value;
            m_keywords.Clear();
            foreach (string k in mat.m_keywords) m_keywords.Add(k);
        }
    }

    public static class Graphics
    {
        // A copy of the known pixels of one texture into a render texture, resampled to its size.
        internal static void CopyPixels(Texture source, Texture dest)
        {
            // A null or non-RenderTexture destination makes this do nothing. In Unity, a Blit to a
            // null destination draws to the screen.
            if (!(dest is RenderTexture rt) || dest == null) return;
            if (!rt.IsCreated()) rt.Create();
            Color32[] px = source != null ? source.ReadPixels32(0) : null;
            if (px == null) return;
            rt.WritePixels(TextureFormatInfo.Resample(px, source.width, source.height, rt.width, rt.height));
        }

        public static void Blit(Texture source, RenderTexture dest) => CopyPixels(source, dest);

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer?.Execute();

        public static void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest) => GraphicsBuffer.Copy(source, dest);
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = Array.Empty<LOD>();

        public static float crossFadeAnimationDuration { get; set; } = 0.5f;

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }

    public class ParticleSystem : Component
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    // ---- physics: overlap queries against the colliders' bounds ----

    public class Collider : Component
    {
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Assigning position moves the transform at once in this stub. In Unity, setting
        /// Rigidbody.position moves the body, and the transform follows only after the next physics
        /// step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static void ResetStatics()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
            autoSyncTransforms = false;
            queriesHitTriggers = true;
        }
        public static bool autoSyncTransforms { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;

        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Object o in Object.Snapshot())
            {
                if (!(o is Collider c) || c.m_destroyed || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) continue;
                yield return c;
            }
        }

        private static int Fill(IEnumerable<Collider> hits, Collider[] results)
        {
            int n = 0;
            foreach (Collider c in hits)
            {
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The box is taken axis-aligned around its rotated corners.
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            // Both sides are axis-aligned boxes enclosing the real shapes. Unity tests the
            // oriented box against exact collider geometry, so this stub can report more hits.
            return Fill(Live(mask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)), results);
        }
    }
}
