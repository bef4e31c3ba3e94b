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
    public enum TransparencySortMode { Default, Perspective, Orthographic, CustomAxis }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum MixedLightingMode { IndirectOnly = 0, Shadowmask = 2, Subtractive = 1 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum LODFadeMode { None, CrossFade, SpeedTree }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public struct LightBakingOutput
    {
        public int probeOcclusionLightIndex;
        public int occlusionMaskChannel;
        public LightmapBakeType lightmapBakeType;
        public MixedLightingMode mixedLightingMode;
        public bool isBaked;
    }

    public struct RenderBuffer { }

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

        public static Camera[] allCameras => Enabled().ToArray();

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
        public int targetDisplay { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool forceIntoRenderTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public TransparencySortMode transparencySortMode { get; set; }
        public OpaqueSortMode opaqueSortMode { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool usePhysicalProperties { get; set; }
        public bool stereoEnabled => false;
        public float stereoSeparation { get; set; } = 0.022f;
        public bool clearStencilAfterLightingPass { get; set; }
        public Vector2 lensShift { get; set; }
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);
        public float focalLength { get; set; } = 50f;

        public int pixelWidth => (int)(TargetWidth * rect.width);
        public int pixelHeight => (int)(TargetHeight * rect.height);
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        private int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get => new Rect(rect.x * TargetWidth, rect.y * TargetHeight, pixelWidth, pixelHeight);
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }

        private float? m_aspect;
        public float aspect
        {
            get => m_aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_aspect = value;
        }
        public void ResetAspect() => m_aspect = null;

        public Matrix4x4 projectionMatrix
        {
            get => m_projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_projection = value;
        }

        public Matrix4x4 nonJitteredProjectionMatrix { get => projectionMatrix; set { } }
        public bool useJitteredProjectionMatrixForTransparentRendering { get; set; } = true;

        public void ResetProjectionMatrix() => m_projection = null;

        public Matrix4x4 worldToCameraMatrix
        {
            get => m_worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
            set => m_worldToCamera = value;
        }

        public void ResetWorldToCameraMatrix() => m_worldToCamera = null;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Matrix4x4 previousViewProjectionMatrix => projectionMatrix * worldToCameraMatrix;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector4 clip = projectionMatrix * (Vector4)(worldToCameraMatrix.MultiplyPoint3x4(position));
            clip.w = 0f;
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 p = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            if (Math.Abs(p.w) < 1e-12f) return new Vector3(0.5f, 0.5f, -view.z);
            return new Vector3((p.x / p.w + 1f) * 0.5f, (p.y / p.w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth + pixelRect.x, v.y * pixelHeight + pixelRect.y, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float ndcX = position.x * 2f - 1f, ndcY = position.y * 2f - 1f;
            Vector3 local;
            if (orthographic)
                local = new Vector3(ndcX * orthographicSize * aspect, ndcY * orthographicSize, position.z);
            else
            {
                float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                local = new Vector3(ndcX * tan * aspect * position.z, ndcY * tan * position.z, position.z);
            }
            return transform.TransformPoint(local);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) =>
            ViewportToWorldPoint(new Vector3((position.x - pixelRect.x) / Math.Max(1, pixelWidth), (position.y - pixelRect.y) / Math.Max(1, pixelHeight), position.z));

        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / Math.Max(1, pixelWidth), position.y / Math.Max(1, pixelHeight), position.z);

        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 origin = orthographic ? near : transform.position;
            return new Ray(origin, near - transform.position == Vector3.zero ? transform.forward : (orthographic ? transform.forward : near - origin));
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        public static float FieldOfViewToFocalLength(float fieldOfView, float sensorSize) => sensorSize * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public static float FocalLengthToFieldOfView(float focalLength, float sensorSize) => 2f * Mathf.Atan(sensorSize * 0.5f / focalLength) * Mathf.Rad2Deg;
        public static float VerticalToHorizontalFieldOfView(float verticalFieldOfView, float aspectRatio) =>
            2f * Mathf.Atan(Mathf.Tan(verticalFieldOfView * 0.5f * Mathf.Deg2Rad) * aspectRatio) * Mathf.Rad2Deg;
        public static float HorizontalToVerticalFieldOfView(float horizontalFieldOfView, float aspectRatio) =>
            2f * Mathf.Atan(Mathf.Tan(horizontalFieldOfView * 0.5f * Mathf.Deg2Rad) / aspectRatio) * Mathf.Rad2Deg;

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            depth = other.depth; fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; targetTexture = other.targetTexture;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; rect = other.rect;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; depthTextureMode = other.depthTextureMode; renderingPath = other.renderingPath;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        // ---- command buffers ----

        public int commandBufferCount => m_buffers.Values.Sum(l => l.Count);

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new NullReferenceException("buffer is null");
            if (!m_buffers.TryGetValue(evt, out List<CommandBuffer> list)) m_buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void AddCommandBufferAsync(CameraEvent evt, CommandBuffer buffer, ComputeQueueType queueType) => AddCommandBuffer(evt, buffer);

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (m_buffers.TryGetValue(evt, out List<CommandBuffer> list)) list.RemoveAll(b => ReferenceEquals(b, buffer));
        }

        public void RemoveCommandBuffers(CameraEvent evt) => m_buffers.Remove(evt);

        public void RemoveAllCommandBuffers() => m_buffers.Clear();

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            m_buffers.TryGetValue(evt, out List<CommandBuffer> list) ? list.ToArray() : Array.Empty<CommandBuffer>();

        // ---- rendering ----

        public void Render() => RenderNow();

        public void RenderWithShader(Shader shader, string replacementTag) => RenderNow();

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

    public enum ComputeQueueType { Default, Background, Urgent }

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
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public int shadowCustomResolution { get; set; } = -1;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public float[] layerShadowCullDistances { get; set; }
        public int cullingMask { get; set; } = -1;
        public int renderingLayerMask { get; set; } = 1;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime, isBaked = false };
        public LightmapBakeType lightmapBakeType { get => bakingOutput.lightmapBakeType; set { LightBakingOutput b = bakingOutput; b.lightmapBakeType = value; bakingOutput = b; } }
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
        public bool useBoundingSphereOverride { get; set; }
        public Vector4 boundingSphereOverride { get; set; }
        public bool useShadowMatrixOverride { get; set; }
        public Matrix4x4 shadowMatrixOverride { get; set; }

        public int commandBufferCount => m_buffers.Values.Sum(l => l.Count);

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => AddCommandBuffer(evt, buffer, ShadowMapPass.All);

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

        public void RemoveCommandBuffers(LightEvent evt) => m_buffers.Remove(evt);

        public void RemoveAllCommandBuffers() => m_buffers.Clear();

        public CommandBuffer[] GetCommandBuffers(LightEvent evt) =>
            m_buffers.TryGetValue(evt, out List<CommandBuffer> list) ? list.ToArray() : Array.Empty<CommandBuffer>();

        public void Reset() { }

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

        public static Light[] GetLights(LightType type, int layer) =>
            s_lights.Where(l => l != null && l.isActiveAndEnabled && l.type == type && (l.cullingMask & (1 << layer)) != 0).ToArray();
    }

    public sealed class Flare : Object { }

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
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public bool isPartOfStaticBatch { get; internal set; }
        public bool isVisible => m_enabled && gameObject != null && gameObject.activeInHierarchy && !forceRenderingOff;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;
        public Transform probeAnchor { get; set; }
        public bool staticShadowCaster { get; set; }
        public RayTracingMode rayTracingMode { get; set; } = RayTracingMode.DynamicTransform;

        internal virtual Mesh RenderMesh => null;

        public virtual Bounds localBounds
        {
            get { Mesh m = RenderMesh; return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero); }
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

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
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

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++)
                    if (m_materials[i] != null && !m_materials[i].m_instanceOf(this)) m_materials[i] = MakeInstance(m_materials[i]);
                return (Material[])m_materials.Clone();
            }
            set => sharedMaterials = value;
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

        public void GetMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(materials);
        }

        public void SetSharedMaterials(List<Material> materials) => sharedMaterials = materials.ToArray();

        public void SetMaterials(List<Material> materials) => sharedMaterials = materials.ToArray();

        private MaterialPropertyBlock m_block;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties;
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => m_block = properties;
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(m_block);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => dest.CopyFrom(m_block);
        public bool HasPropertyBlock() => m_block != null && !m_block.isEmpty;

        public void ResetBounds() { }
        public void ResetLocalBounds() { }
    }

    public enum RayTracingMode { Off, Static, DynamicTransform, DynamicGeometry }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        public int subMeshStartIndex => 0;
        public float scaleInLightmap { get; set; } = 1f;
        public ReceiveGI receiveGI { get; set; }
        public bool stitchLightmapSeams { get; set; }

        internal override Mesh RenderMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public enum ReceiveGI { Lightmaps = 1, LightProbes }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool forceMatrixRecalculationPerRender { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;

        internal override Mesh RenderMesh => sharedMesh;

        private Bounds? m_localBounds;
        public override Bounds localBounds
        {
            get => m_localBounds ?? base.localBounds;
            set => m_localBounds = value;
        }

        // The skinned vertices: with no animation here, the mesh's own positions.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.CopyFrom(sharedMesh);
        }

        public GraphicsBuffer GetVertexBuffer()
        {
            if (sharedMesh == null || !isVisible) return null;
            return sharedMesh.GetVertexBuffer(0);
        }

        public GraphicsBuffer GetPreviousVertexBuffer() => GetVertexBuffer();

        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_mesh;

        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }

        // The filter's own copy of the mesh, made on first use.
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !ReferenceEquals(m_mesh.m_ownerFilter, this))
                {
                    Mesh copy = Object.Instantiate(m_mesh);
                    copy.m_ownerFilter = this;
                    m_mesh = copy;
                }
                return m_mesh;
            }
            set => m_mesh = value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public bool isEmpty => m_values.Count == 0;
        public void Clear() => m_values.Clear();
        public void SetFloat(string name, float value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;
        public void SetVector(string name, Vector4 value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_values[nameID] = value;
        public void SetTexture(string name, Texture value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public float GetFloat(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is float f ? f : 0f;
        public Color GetColor(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Color c ? c : default;
        public Vector4 GetVector(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Vector4 c ? c : default;
        public Texture GetTexture(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_values.Clear();
            if (other == null) return;
            foreach (var kv in other.m_values) m_values[kv.Key] = kv.Value;
        }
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
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(m_properties[propertyIndex].name);
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_properties[propertyIndex].type;
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) =>
            m_properties[propertyIndex].name == "_MainTex" ? ShaderPropertyFlags.MainTexture : m_properties[propertyIndex].name == "_Color" ? ShaderPropertyFlags.MainColor : ShaderPropertyFlags.None;
        public string GetPropertyDescription(int propertyIndex) => m_properties[propertyIndex].name;
        public int FindPropertyIndex(string propertyName) => m_properties.FindIndex(p => p.name == propertyName);
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(m_keywordNames.ToArray());

        // Every shader a name asks for exists in the stand-in: the first request makes it, later ones find it.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Object o in s_live)
                if (o is Shader s && s.NameCore() == name) return s;
            return new Shader { name = name };
        }

        public bool isSupported => !m_destroyed;
        public int maximumLOD { get; set; } = int.MaxValue;
        public int renderQueue { get; internal set; } = 2000;
        public int passCount => 1;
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
        public static void SetGlobalInt(string name, int value) => s_globals[PropertyToID(name)] = (float)value;
        public static void SetGlobalInt(int nameID, int value) => s_globals[nameID] = (float)value;
        public static void SetGlobalVector(string name, Vector4 value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => s_globals[PropertyToID(name)] = (Vector4)value;
        public static void SetGlobalColor(int nameID, Color value) => s_globals[nameID] = (Vector4)value;
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_globals[nameID] = value;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => s_globals[PropertyToID(name)] = values.Clone();
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_globals[nameID] = values.Clone();
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => s_globals[nameID] = values.ToArray();
        public static void SetGlobalFloatArray(string name, float[] values) => s_globals[PropertyToID(name)] = values.Clone();
        public static void SetGlobalFloatArray(int nameID, float[] values) => s_globals[nameID] = values.Clone();
        public static void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) => s_globals[nameID] = values.Clone();
        public static void SetGlobalBuffer(int nameID, GraphicsBuffer value) => s_globals[nameID] = value;
        public static Vector4[] GetGlobalVectorArray(int nameID) => s_globals.TryGetValue(nameID, out object v) ? v as Vector4[] : null;
        public static void SetGlobalTexture(string name, Texture value) => s_globalTextures[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => s_globalTextures[nameID] = value;
        public static float GetGlobalFloat(string name) => s_globals.TryGetValue(PropertyToID(name), out object v) && v is float f ? f : 0f;
        public static float GetGlobalFloat(int nameID) => s_globals.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public static int GetGlobalInt(string name) => (int)GetGlobalFloat(name);
        public static Vector4 GetGlobalVector(string name) => s_globals.TryGetValue(PropertyToID(name), out object v) && v is Vector4 f ? f : Vector4.zero;
        public static Vector4 GetGlobalVector(int nameID) => s_globals.TryGetValue(nameID, out object v) && v is Vector4 f ? f : Vector4.zero;
        public static Color GetGlobalColor(string name) => GetGlobalVector(name);
        public static Matrix4x4 GetGlobalMatrix(string name) => s_globals.TryGetValue(PropertyToID(name), out object v) && v is Matrix4x4 f ? f : Matrix4x4.identity;
        public static Texture GetGlobalTexture(string name) => s_globalTextures.TryGetValue(PropertyToID(name), out Texture t) ? t : null;
        public static Texture GetGlobalTexture(int nameID) => s_globalTextures.TryGetValue(nameID, out Texture t) ? t : null;
        public static void EnableKeyword(string keyword) => s_globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => s_globalKeywords.Contains(keyword);
        public static void WarmupAllShaders() { }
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
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int passCount => 1;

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

        public bool HasProperty(string name) => m_values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_values.ContainsKey(nameID);
        public bool HasFloat(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is float;
        public bool HasColor(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Vector4;
        public bool HasVector(string name) => HasColor(name);
        public bool HasTexture(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && (v == null || v is TextureSlot);
        public bool HasInt(string name) => HasFloat(name);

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
        public void SetInt(string name, int value) => Put(Shader.PropertyToID(name), (float)value, ShaderPropertyType.Int);
        public void SetInt(int nameID, int value) => Put(nameID, (float)value, ShaderPropertyType.Int);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public void SetColor(string name, Color value) => Put(Shader.PropertyToID(name), (Vector4)value, ShaderPropertyType.Color);
        public void SetColor(int nameID, Color value) => Put(nameID, (Vector4)value, ShaderPropertyType.Color);
        public void SetVector(string name, Vector4 value) => Put(Shader.PropertyToID(name), value, ShaderPropertyType.Vector);
        public void SetVector(int nameID, Vector4 value) => Put(nameID, value, ShaderPropertyType.Vector);
        public void SetMatrix(string name, Matrix4x4 value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => m_values[nameID] = value;
        public void SetTexture(string name, Texture value) => Slot(Shader.PropertyToID(name), true).Texture = value;
        public void SetTexture(int nameID, Texture value) => Slot(nameID, true).Texture = value;
        public void SetTextureScale(string name, Vector2 value) => Slot(Shader.PropertyToID(name), true).Scale = value;
        public void SetTextureOffset(string name, Vector2 value) => Slot(Shader.PropertyToID(name), true).Offset = value;
        public void SetFloatArray(string name, float[] values) => m_values[Shader.PropertyToID(name)] = values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => m_values[Shader.PropertyToID(name)] = values.Clone();
        public void SetBuffer(string name, GraphicsBuffer value) => m_values[Shader.PropertyToID(name)] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInteger(string name) => GetInt(name);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_values.TryGetValue(nameID, out object v) && v is Vector4 c ? (Color)c : new Color(0f, 0f, 0f, 0f);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_values.TryGetValue(nameID, out object v) && v is Vector4 c ? c : Vector4.zero;
        public Matrix4x4 GetMatrix(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Matrix4x4 m ? m : Matrix4x4.identity;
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

        public string[] GetTexturePropertyNames() => GetTexturePropertyNameIDs().Select(Shader.IdToName).ToArray();

        public void GetTexturePropertyNames(List<string> outNames)
        {
            outNames.Clear();
            outNames.AddRange(GetTexturePropertyNames());
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var kv in mat.m_values)
                m_values[kv.Key] = kv.Value is TextureSlot s ? new TextureSlot { Texture = s.Texture, Scale = s.Scale, Offset = s.Offset } : kv.Value;
            m_keywords.Clear();
            foreach (string k in mat.m_keywords) m_keywords.Add(k);
        }

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) =>
            tag == "RenderType" ? (renderQueue >= 3000 ? "Transparent" : renderQueue >= 2450 ? "TransparentCutout" : "Opaque") : defaultValue;
        public void SetOverrideTag(string tag, string val) { }
        public bool SetPass(int pass) => true;
        public int FindPass(string passName) => 0;
        public void Lerp(Material start, Material end, float t) { }
    }

    public static class Graphics
    {
        public static RenderBuffer activeColorBuffer => default;
        public static RenderBuffer activeDepthBuffer => default;

        // A copy of the known pixels of one texture into a render texture, resampled to its size.
        internal static void CopyPixels(Texture source, Texture dest)
        {
            if (!(dest is RenderTexture rt) || dest == null) return;
            if (!rt.IsCreated()) rt.Create();
            Color32[] px = source != null ? source.ReadPixels32(0) : null;
            if (px == null) return;
            rt.WritePixels(TextureFormatInfo.Resample(px, source.width, source.height, rt.width, rt.height));
        }

        public static void Blit(Texture source, RenderTexture dest) => CopyPixels(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => CopyPixels(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => CopyPixels(source, dest);
        public static void Blit(Texture source, Material mat) { }
        public static void Blit(Texture source, Material mat, int pass) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => CopyPixels(source, dest);

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (dst is RenderTexture) CopyPixels(src, dst);
            else if (dst is Texture2D d && src is Texture2D s && s.width == d.width && s.height == d.height && s.format == d.format)
                Buffer.BlockCopy(s.m_data, 0, d.m_data, 0, Math.Min(s.m_data.Length, d.m_data.Length));
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => CopyTexture(src, dst);

        public static bool ConvertTexture(Texture input, Texture output)
        {
            CopyPixels(input, output);
            return true;
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer?.Execute();

        public static void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest) => GraphicsBuffer.Copy(source, dest);

        public static void ExecuteCommandBufferAsync(CommandBuffer buffer, ComputeQueueType queueType) => buffer?.Execute();

        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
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

        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => m_lods.Length;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public static float crossFadeAnimationDuration { get; set; } = 0.5f;

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = lods != null ? (LOD[])lods.Clone() : Array.Empty<LOD>();
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }

    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem m_ps;
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public float simulationSpeed { get => m_ps.m_simulationSpeed; set => m_ps.m_simulationSpeed = value; }
            public bool playOnAwake { get => m_ps.m_playOnAwake; set => m_ps.m_playOnAwake = value; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ps;
            public bool enabled { get => m_ps.m_emissionEnabled; set => m_ps.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
            public float rateOverTimeMultiplier { get => m_ps.m_rateOverTime.constant; set => m_ps.m_rateOverTime = new MinMaxCurve(value); }
            public MinMaxCurve rateOverDistance { get => m_ps.m_rateOverDistance; set => m_ps.m_rateOverDistance = value; }
            public float rateOverDistanceMultiplier { get => m_ps.m_rateOverDistance.constant; set => m_ps.m_rateOverDistance = new MinMaxCurve(value); }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public float constantMin;
            public float constantMax;
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        internal int m_maxParticles = 1000;
        internal bool m_loop = true;
        internal float m_duration = 5f;
        internal float m_simulationSpeed = 1f;
        internal bool m_playOnAwake = true;
        internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        internal MinMaxCurve m_startSize = new MinMaxCurve(1f);
        internal MinMaxCurve m_startLifetime = new MinMaxCurve(5f);
        internal MinMaxCurve m_startSpeed = new MinMaxCurve(5f);
        internal bool m_emissionEnabled = true;
        internal MinMaxCurve m_rateOverTime = new MinMaxCurve(10f);
        internal MinMaxCurve m_rateOverDistance = new MinMaxCurve(0f);
        private bool m_playing = true;

        public MainModule main => new MainModule { m_ps = this };
        public EmissionModule emission => new EmissionModule { m_ps = this };
        public bool isPlaying => m_playing;
        public bool isStopped => !m_playing;
        public bool isEmitting => m_playing && m_emissionEnabled;
        public int particleCount => m_playing ? Math.Min(m_maxParticles, (int)(m_rateOverTime.constant * m_startLifetime.constant)) : 0;
        public void Play() => m_playing = true;
        public void Play(bool withChildren) => m_playing = true;
        public void Stop() => m_playing = false;
        public void Stop(bool withChildren) => m_playing = false;
        public void Pause() => m_playing = false;
        public void Clear() { }
        public void Emit(int count) { }
        public void Simulate(float t) { }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float minParticleSize { get; set; }
        public Mesh mesh { get; set; }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    // ---- physics: overlap queries against the colliders' bounds ----

    public class Collider : Component
    {
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public PhysicMaterial sharedMaterial { get; set; }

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

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class PhysicMaterial : Object { }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        private readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => m_params.TryGetValue(name, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[name] = value;
        public float GetFloat(string name) => m_params.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_params[name] = value;
        public void SetTrigger(string name) => m_params[name] = true;
        public void Play(string stateName) { }
        public void Update(float deltaTime) { }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void AddForce(Vector3 force) { }
        public void AddForce(Vector3 force, ForceMode mode) { }
        public void Sleep() { }
        public void WakeUp() { }
        public bool IsSleeping() => false;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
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

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The box is taken axis-aligned around its rotated corners.
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return Fill(Live(mask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)), results);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) =>
            OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            direction = direction.normalized;
            float best = maxDistance;
            bool hit = false;
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                if (RayBox(origin, direction, c.bounds, out float t) && t <= best)
                {
                    best = t;
                    hit = true;
                    hitInfo = new RaycastHit { point = origin + direction * t, distance = t, collider = c, normal = -direction };
                }
            }
            return hit;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t)
        {
            float tmin = 0f, tmax = float.MaxValue;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) { t = 0f; return false; }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) { t = 0f; return false; }
            }
            t = tmin;
            return true;
        }

        public static void SyncTransforms() { }
    }
}
