// Stand-in for the Unity engine: the frame driver (EngineLoop), PlayerPrefs, JsonUtility, scenes, Profiler, AssetBundle and Display.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Runs the engine for the example host: Boot once per game start, then one RunFrame per frame.</summary>
    public static class EngineLoop
    {
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }
        public static int FrameCount { get; private set; }

        private static float s_fixedAccumulator;

        /// <summary>Clears every object and engine state of an earlier run in this process and sets up the game folder.</summary>
        public static void Boot(string gameRoot, string processName)
        {
            gameRoot = Path.GetFullPath(gameRoot);
            Object.ResetAll();
            Object.s_pendingDestroy.Clear();
            Coroutines.Reset();
            Camera.ResetStatics();
            Light.ResetStatics();
            Shader.ResetStatics();
            Texture.ResetStatics();
            RenderTexture.ResetStatics();
            AsyncGPUReadback.Reset();
            GraphicsSettings.Reset();
            RenderPipelineManager.Reset();
            SceneManagement.SceneManager.Reset();
            Random.Reset();
            LayerNames.Reset();
            AssetBundle.ResetStatics();
            Physics.ResetStatics();
            LODGroup.crossFadeAnimationDuration = 0.5f;
            Debug.unityLogger.logEnabled = true;
            Time.Reset();
            QualitySettings.Reset();
            RenderSettings.Reset();
            Application.Reset(gameRoot, processName);
            Directory.CreateDirectory(Application.persistentDataPath);
            PlayerPrefs.Open(Path.Combine(gameRoot, "playerprefs.json"));
            Screen.Reset();
            Screen.ApplySavedPrefs();
            ScriptedInput.Reset();
            QuitRequested = false;
            ExitCode = 0;
            FrameCount = 0;
            s_fixedAccumulator = 0f;
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.s_live)
                if (o is MonoBehaviour mb && mb.isActiveAndEnabled) list.Add(mb);
            return list;
        }

        private static void Call(List<MonoBehaviour> list, string message, bool startedOnly)
        {
            foreach (MonoBehaviour mb in list)
            {
                if (mb.m_destroyed || !mb.isActiveAndEnabled) continue;
                if (startedOnly && !mb.m_started) continue;
                Messages.Send(mb, message);
            }
        }

        /// <summary>One frame: input, Start, Update, coroutines, LateUpdate, each enabled camera, OnGUI, end of frame, then Time advances by 1/60 s.</summary>
        public static void RunFrame()
        {
            ScriptedInput.BeginFrame();
            AsyncGPUReadback.Tick();

            // Start for every behaviour that has not had it, before its first Update.
            foreach (MonoBehaviour mb in LiveBehaviours())
            {
                if (mb.m_started || mb.m_destroyed || !mb.isActiveAndEnabled) continue;
                mb.m_started = true;
                Messages.Send(mb, "Start");
            }

            List<MonoBehaviour> running = LiveBehaviours();

            s_fixedAccumulator += Time.deltaTime;
            while (s_fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                Call(running, "FixedUpdate", true);
            }

            Call(running, "Update", true);
            Coroutines.RunUpdatePhase();
            Call(LiveBehaviours(), "LateUpdate", true);

            foreach (Camera cam in Camera.Enabled())
                if (cam != null && cam.isActiveAndEnabled) cam.RenderNow();

            var gui = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (Messages.Has(mb, "OnGUI")) gui.Add(mb);
            GuiDriver.RunOnGUI(gui);
            ScriptedInput.EndFrame();

            Coroutines.RunEndOfFramePhase();
            // Pending destroys are carried out only after the cameras have rendered and the
            // end-of-frame coroutines have run, so an object destroyed in Update still shows in
            // this frame's rendering; Unity destroys such objects after the update loop but before
            // rendering.
            Object.ProcessPendingDestroys();

            Time.Advance();
            FrameCount = Time.frameCount;
        }
    }

    internal static class LayerNames
    {
        internal static readonly string[] Names = new string[32];

        internal static void Reset()
        {
            Array.Clear(Names, 0, Names.Length);
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
        }
    }

    /// <summary>Player preferences, kept as JSON in the game folder.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        private static string s_path;

        internal static void Open(string path)
        {
            s_path = path;
            s_values.Clear();
            if (!File.Exists(path)) return;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Object || !p.Value.TryGetProperty("type", out JsonElement t) || !p.Value.TryGetProperty("value", out JsonElement v)) continue;
                    switch (t.GetString())
                    {
                        case "int": s_values[p.Name] = v.GetInt32(); break;
                        case "float": s_values[p.Name] = v.GetSingle(); break;
                        case "string": s_values[p.Name] = v.GetString() ?? ""; break;
                    }
                }
            }
            catch (JsonException e)
            {
                Debug.LogWarning("PlayerPrefs: " + path + " could not be read: " + e.Message);
            }
        }

        public static void SetInt(string key, int value) => s_values[key] = value;
        public static void SetFloat(string key, float value) => s_values[key] = value;
        public static void SetString(string key, string value) => s_values[key] = value ?? "";

        public static int GetInt(string key, int defaultValue) => s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => s_values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue) => s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static bool HasKey(string key) => s_values.ContainsKey(key);
        public static void DeleteKey(string key) => s_values.Remove(key);

        public static void Save()
        {
            if (s_path == null) return;
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                foreach (KeyValuePair<string, object> kv in s_values.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    w.WriteStartObject(kv.Key);
                    switch (kv.Value)
                    {
                        case int i: w.WriteString("type", "int"); w.WriteNumber("value", i); break;
                        case float f: w.WriteString("type", "float"); w.WriteNumber("value", f); break;
                        default: w.WriteString("type", "string"); w.WriteString("value", (string)kv.Value); break;
                    }
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(s_path));
            File.WriteAllBytes(s_path, ms.ToArray());
        }
    }

    /// <summary>JSON of the serializable fields of plain classes and structs (public, or private with [SerializeField]).</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsArray || IsList(t)) throw new ArgumentException("JSON must represent an object type.");
            var sb = new StringBuilder();
            WriteObject(sb, obj, t, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Activator.CreateInstance(type, true);
            using JsonDocument doc = Parse(json);
            return ReadObject(doc.RootElement, target, type);
        }

        private static JsonDocument Parse(string json)
        {
            try
            {
                return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        // The fields JsonUtility sees, base class first.
        private static List<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (Type k = t; k != null && k != typeof(object) && k != typeof(Object) && k != typeof(ValueType); k = k.BaseType)
            {
                if (k == typeof(MonoBehaviour) || k == typeof(Behaviour) || k == typeof(Component) || k == typeof(ScriptableObject)) break;
                chain.Insert(0, k);
            }
            var fields = new List<FieldInfo>();
            foreach (Type k in chain)
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || f.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!Serializable(f.FieldType)) continue;
                    fields.Add(f);
                }
            return fields;
        }

        private static bool IsEngineStruct(Type t) =>
            t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) || t == typeof(Quaternion) || t == typeof(Color) ||
            t == typeof(Color32) || t == typeof(Rect) || t == typeof(Bounds) || t == typeof(Matrix4x4);

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || IsEngineStruct(t)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && !IsList(t.GetElementType()) && Serializable(t.GetElementType());
            if (IsList(t)) { Type e = t.GetGenericArguments()[0]; return !e.IsArray && !IsList(e) && Serializable(e); }
            if (t.IsGenericType || t.IsAbstract || t.IsInterface || t == typeof(decimal) || t == typeof(DateTime)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && (t.IsValueType || t.IsClass);
        }

        private static void Indent(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n');
            sb.Append(' ', depth * 4);
        }

        private static void WriteObject(StringBuilder sb, object obj, Type t, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            if (IsEngineStruct(t))
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Indent(sb, pretty, depth + 1);
                    WriteString(sb, f.Name.StartsWith("m_") ? f.Name : f.Name);
                    sb.Append(pretty ? ": " : ":");
                    WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
                }
            }
            else
            {
                foreach (FieldInfo f in Fields(t))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Indent(sb, pretty, depth + 1);
                    WriteString(sb, f.Name);
                    sb.Append(pretty ? ": " : ":");
                    WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
                }
            }
            if (!first) Indent(sb, pretty, depth);
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t == typeof(float)) { WriteFloat(sb, (float)v); return; }
            if (t == typeof(double)) { WriteDouble(sb, (double)v); return; }
            if (t == typeof(char)) { sb.Append((int)(char)v); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                int id = v is Object o && o != null ? o.GetInstanceID() : 0;
                sb.Append(pretty ? "{\"instanceID\": " : "{\"instanceID\":").Append(id).Append('}');
                return;
            }
            if (t.IsArray || IsList(t))
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = v as IList;
                sb.Append('[');
                if (items != null && items.Count > 0)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Indent(sb, pretty, depth + 1);
                        WriteValue(sb, items[i], e, pretty, depth + 1);
                    }
                    Indent(sb, pretty, depth);
                }
                sb.Append(']');
                return;
            }
            // A nested serializable class is written even when null, as a default object.
            if (v == null) v = Activator.CreateInstance(t, true);
            WriteObject(sb, v, t, pretty, depth);
        }

        private static void WriteFloat(StringBuilder sb, float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f)) { sb.Append(f.ToString(CultureInfo.InvariantCulture) is var s && float.IsNaN(f) ? "NaN" : f > 0 ? "Infinity" : "-Infinity"); return; }
            sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void WriteDouble(StringBuilder sb, double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append(double.IsNaN(d) ? "NaN" : d > 0 ? "Infinity" : "-Infinity"); return; }
            sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private static object ReadObject(JsonElement e, object target, Type t)
        {
            if (e.ValueKind != JsonValueKind.Object) return target;
            if (IsEngineStruct(t))
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (e.TryGetProperty(f.Name, out JsonElement fv)) f.SetValue(target, ReadValue(fv, f.FieldType, f.GetValue(target)));
                return target;
            }
            foreach (FieldInfo f in Fields(t))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement fv)) continue;
                object current = f.GetValue(target);
                object value = ReadValue(fv, f.FieldType, current);
                if (value != null || !f.FieldType.IsValueType) f.SetValue(target, value);
            }
            return target;
        }

        private static object ReadValue(JsonElement e, Type t, object current)
        {
            try
            {
                if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? current : e.GetRawText();
                if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
                if (t.IsEnum)
                {
                    if (e.ValueKind == JsonValueKind.Number) return Enum.ToObject(t, e.GetInt64());
                    if (e.ValueKind == JsonValueKind.String && Enum.TryParse(t, e.GetString(), out object ev)) return ev;
                    return current;
                }
                if (t == typeof(float) || t == typeof(double))
                {
                    double d = e.ValueKind == JsonValueKind.Number ? e.GetDouble()
                        : e.ValueKind == JsonValueKind.String ? ParseSpecial(e.GetString()) : Convert.ToDouble(current);
                    return t == typeof(float) ? (object)(float)d : d;
                }
                if (t == typeof(char)) return e.ValueKind == JsonValueKind.Number ? (char)e.GetInt32() : current;
                if (t.IsPrimitive)
                {
                    if (e.ValueKind != JsonValueKind.Number) return current;
                    if (e.TryGetInt64(out long l)) return Convert.ChangeType(l, t, CultureInfo.InvariantCulture);
                    return Convert.ChangeType(Math.Truncate(e.GetDouble()), t, CultureInfo.InvariantCulture);
                }
                if (typeof(Object).IsAssignableFrom(t))
                {
                    if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("instanceID", out JsonElement id))
                    {
                        int want = id.GetInt32();
                        foreach (Object o in Object.s_live) if (o.GetInstanceID() == want && t.IsInstanceOfType(o)) return o;
                    }
                    return null;
                }
                if (t.IsArray || IsList(t))
                {
                    Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    if (e.ValueKind != JsonValueKind.Array) return current;
                    var items = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray())
                    {
                        object seed = et.IsValueType ? Activator.CreateInstance(et) : et == typeof(string) ? "" : typeof(Object).IsAssignableFrom(et) ? null : Activator.CreateInstance(et, true);
                        items.Add(ReadValue(item, et, seed));
                    }
                    if (t.IsArray)
                    {
                        Array arr = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        return arr;
                    }
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (object o in items) list.Add(o);
                    return list;
                }
                object target = current ?? Activator.CreateInstance(t, true);
                return ReadObject(e, target, t);
            }
            catch (FormatException)
            {
                return current;
            }
            catch (OverflowException)
            {
                return current;
            }
        }

        private static double ParseSpecial(string s) =>
            s == "NaN" ? double.NaN : s == "Infinity" ? double.PositiveInfinity : s == "-Infinity" ? double.NegativeInfinity
            : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;
    }

    /// <summary>Asset bundles: any loaded bundle answers LoadAsset with a new object of the asked type and name.</summary>
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private readonly List<Object> m_assets = new List<Object>();
        private bool m_unloaded;

        private AssetBundle() { }

        internal static void ResetStatics() => s_loaded.Clear();

        /// <summary>
        /// In this stub, any non-null byte array gives a bundle without its contents being read;
        /// Unity's LoadFromMemory parses the data and returns null when the data is not a valid
        /// bundle.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            var b = new AssetBundle { name = "bundle" + binary.Length };
            s_loaded.Add(b);
            return b;
        }

        private Object Make(string name, Type type)
        {
            foreach (Object o in m_assets)
                if (o != null && type.IsInstanceOfType(o) && o.NameCore() == name) return o;
            Object made;
            if (type == typeof(Shader) || type == typeof(Object)) made = Shader.Find(name);
            else if (type == typeof(Material)) made = new Material(Shader.Find(name));
            else if (type == typeof(Texture2D) || type == typeof(Texture)) made = new Texture2D(4, 4);
            else if (type == typeof(GameObject)) made = new GameObject(name);
            else made = (Object)Activator.CreateInstance(type, true);
            made.SetNameCore(name);
            m_assets.Add(made);
            return made;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        /// <summary>
        /// In this stub, any non-empty name yields an asset of the requested type, made on first
        /// request and reused after that; Unity returns null when the bundle holds no asset of that
        /// name and type.
        /// </summary>
        public Object LoadAsset(string name, Type type)
        {
            if (m_unloaded || string.IsNullOrEmpty(name)) return null;
            return Make(name, type);
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            m_unloaded = true;
            s_loaded.Remove(this);
            if (unloadAllLoadedObjects)
                foreach (Object o in m_assets) if (o != null) DestroyImmediate(o);
            m_assets.Clear();
            DestroyImmediate(this);
        }
    }

    public class Display
    {
        private static readonly Display s_main = new Display();
        public static Display main => s_main;
        /// <summary>
        /// In this stub, the size is always 1920 by 1080; Unity reports the native resolution of
        /// the actual monitor.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private readonly string m_name;
        internal Scene(string name) { m_name = name; }

        public GameObject[] GetRootGameObjects()
        {
            string n = m_name;
            return Object.s_live.OfType<GameObject>()
                .Where(g => g.transform.parent == null && (g.m_dontDestroyOnLoad ? n == "DontDestroyOnLoad" : g.m_scene == n)).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_name == b.m_name;
        public static bool operator !=(Scene a, Scene b) => a.m_name != b.m_name;
        public override bool Equals(object obj) => obj is Scene s && s.m_name == m_name;
        public override int GetHashCode() => m_name?.GetHashCode() ?? 0;
    }

    /// <summary>Scenes by name: loading one destroys the objects of the scene before, except those kept with DontDestroyOnLoad.</summary>
    public static class SceneManager
    {
        internal static string s_activeScene = "";
        internal static readonly List<string> s_buildScenes = new List<string>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static void Reset()
        {
            s_activeScene = "";
            s_buildScenes.Clear();
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }

        public static Scene GetActiveScene() => new Scene(s_activeScene);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        /// <summary>
        /// This stub loads at once: the old roots are destroyed and the events fire before the call
        /// returns. Any name is accepted and added to the build list. Unity finishes the load in
        /// the next frame, and it logs an error for a scene that is not in the build settings.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!s_buildScenes.Contains(sceneName)) s_buildScenes.Add(sceneName);
            Scene old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject root in old.GetRootGameObjects()) Object.DestroyImmediate(root);
                sceneUnloaded?.Invoke(old);
                s_activeScene = sceneName;
                activeSceneChanged?.Invoke(old, GetActiveScene());
            }
            sceneLoaded?.Invoke(new Scene(sceneName), mode);
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // The engine's graphics memory: textures, texture arrays and render targets.
        public static long GetAllocatedMemoryForGraphicsDriver() => (long)Texture.Resident(true);

        /// <summary>
        /// In this stub, the total is the managed GC heap plus resident texture memory; Unity's
        /// value counts the memory held by its native allocators.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false) + GetAllocatedMemoryForGraphicsDriver();
    }
}
