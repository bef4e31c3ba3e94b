// Stand-in for the Unity engine: the object model (Object with fake null, GameObject, Component, Behaviour, MonoBehaviour).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Models engine objects on one shared live list: each Object gets a rising id, and comparison
    /// treats a destroyed one as equal to null. GameObjects own their components and a Transform.
    /// Activating, adding and destroying them call Awake, OnEnable, OnDisable and OnDestroy by name
    /// through Messages. Destroy queues objects for ProcessPendingDestroys to remove at frame end,
    /// and Instantiate copies a whole hierarchy through CloneTree.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        // Every object alive in this run, in creation order.
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_nextId;

        private readonly int m_id;
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_destroyPending;

        public HideFlags hideFlags { get; set; }

        public Object()
        {
            m_id = ++s_nextId;
            s_live.Add(this);
        }

        internal static void ResetAll()
        {
            foreach (Object o in s_live) o.m_destroyed = true;
            s_live.Clear();
            s_nextId = 0;
        }

        internal virtual string NameCore() => m_name;
        internal virtual void SetNameCore(string value) => m_name = value ?? "";

        public string name
        {
            get { ThrowIfDestroyed(); return NameCore(); }
            set { ThrowIfDestroyed(); SetNameCore(value); }
        }

        internal void ThrowIfDestroyed()
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        public int GetInstanceID() => m_id;

        private static bool IsNull(Object o) => o is null || o.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn && yn) return true;
            if (xn || yn) return false;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_destroyed;
        }

        public override int GetHashCode() => m_id;

        public override string ToString() => m_destroyed ? "null" : NameCore() + " (" + GetType().FullName + ")";

        // ---- destruction ----

        internal static readonly List<(Object obj, float at)> s_pendingDestroy = new List<(Object, float)>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj.m_destroyPending && t <= 0f) return;
            if (t <= 0f) obj.m_destroyPending = true;
            s_pendingDestroy.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored here, so any object is destroyed at once; Unity refuses
        /// to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        // Runs the destroys whose time has come; called at the end of each frame.
        internal static void ProcessPendingDestroys()
        {
            if (s_pendingDestroy.Count == 0) return;
            float now = Time.time;
            var due = new List<Object>();
            for (int i = 0; i < s_pendingDestroy.Count; i++)
            {
                if (s_pendingDestroy[i].at <= now + 1e-6f)
                {
                    due.Add(s_pendingDestroy[i].obj);
                    s_pendingDestroy.RemoveAt(i);
                    i--;
                }
            }
            foreach (Object o in due)
                if (!IsNull(o)) o.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // Unity acts only on root objects and warns for a child, but this stub marks the root
            // of whatever it is given, so passing a child keeps its whole hierarchy alive.
            go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }

        // ---- instantiation ----

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Unlike Unity, the copy is made as a root and runs Awake and OnEnable before it is
            // parented, so these see no parent and run even when the new parent is inactive.
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null) go.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Unity places the copy before its Awake runs, but here Awake and OnEnable have
            // already run at the original's local pose when position and rotation are set.
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null) { go.transform.position = position; go.transform.rotation = rotation; }
            return copy;
        }

        public static Object Instantiate(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.CloneTree(go, null);
            if (original is Component c)
            {
                GameObject clone = GameObject.CloneTree(c.gameObject, null);
                int index = c.gameObject.m_components.IndexOf(c);
                return clone.m_components[index];
            }
            Object copy = original.CloneObject();
            copy.SetNameCore(original.NameCore() + "(Clone)");
            return copy;
        }

        // A shallow copy registered as a new live object.
        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.RegisterAsNew();
            return copy;
        }

        internal void RegisterAsNew()
        {
            typeof(Object).GetField(nameof(m_id), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, ++s_nextId);
            m_destroyed = false;
            m_destroyPending = false;
            s_live.Add(this);
        }

        // ---- finding ----

        internal static bool IsActiveObject(Object o)
        {
            if (o.m_destroyed) return false;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }

        internal static List<Object> Snapshot() => new List<Object>(s_live);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in s_live)
                if (o is T t && (includeInactive || IsActiveObject(o))) return t;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            s_live.Where(o => o is T && (includeInactive || IsActiveObject(o))).Cast<T>().ToArray();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    // Finds and calls the engine messages (Awake, Update, OnGUI...) that a script type declares, by name.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (s_cache)
            {
                if (s_cache.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                s_cache[(type, name)] = m;
                return m;
            }
        }

        internal static bool Has(Object target, string name) => Find(target.GetType(), name) != null;

        // Calls the message; an exception is logged and the loop goes on, as the engine does.
        internal static object Send(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_dontDestroyOnLoad;
        internal string m_scene;
        private Transform m_transform;

        [ThreadStatic] internal static GameObject s_constructing;

        /// <summary>
        /// Any string is accepted, unlike Unity, which throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any integer is kept, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            SetNameCore(name);
            m_scene = SceneManagement.SceneManager.s_activeScene;
            m_transform = (Transform)AttachNew(typeof(Transform), false);
        }

        public Transform transform => m_transform;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf) return false;
                Transform p = m_transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive) HierarchyActiveChanged(nowActive);
        }

        // Awake/OnEnable on activation, OnDisable on deactivation, for this object and its children.
        internal void HierarchyActiveChanged(bool nowActive)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (c is Behaviour b)
                {
                    if (nowActive)
                    {
                        b.EnsureAwake();
                        if (b.m_enabled && !b.m_enabledCalled) b.CallOnEnable();
                    }
                    else
                    {
                        if (b.m_enabledCalled) b.CallOnDisable();
                        if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                    }
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf) child.gameObject.HierarchyActiveChanged(nowActive);
        }

        internal Component AttachNew(Type type, bool runMessages)
        {
            GameObject previous = s_constructing;
            s_constructing = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            finally
            {
                s_constructing = previous;
            }
            c.m_gameObject = this;
            if (!m_components.Contains(c)) m_components.Add(c);
            if (runMessages && c is Behaviour b && activeInHierarchy)
            {
                b.EnsureAwake();
                if (!b.m_destroyed && b.m_enabled && !b.m_enabledCalled && activeInHierarchy) b.CallOnEnable();
            }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            ThrowIfDestroyed();
            if (componentType == typeof(Transform)) return m_transform;
            return AttachNew(componentType, true);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, c => { if (c is T t) list.Add(t); });
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        private static void CollectInChildren(GameObject go, bool includeInactive, Action<Component> add)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components) if (!c.m_destroyed) add(c);
            foreach (Transform child in go.m_transform.m_children) CollectInChildren(child.gameObject, includeInactive, add);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (Transform child in m_transform.m_children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray())
                c.DestroyComponent(wasActive);
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            MarkDestroyed();
        }

        // Copies a hierarchy: new objects and components with the public and serialized fields of the originals
        // (all fields of the engine's own components).
        internal static GameObject CloneTree(GameObject original, Transform parent)
        {
            var copy = new GameObject(parent == null ? original.NameCore() + "(Clone)" : original.NameCore());
            copy.tag = original.tag;
            copy.layer = original.layer;
            copy.m_activeSelf = original.m_activeSelf;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            var made = new List<Component>();
            foreach (Component c in original.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component n = copy.AttachNew(c.GetType(), false);
                CopyFields(c, n);
                made.Add(n);
            }
            foreach (Transform child in original.transform.m_children)
                CloneTree(child.gameObject, copy.transform);
            if (parent == null && copy.activeInHierarchy) copy.HierarchyActiveChanged(true);
            return copy;
        }

        // Values, text, objects and arrays of them; the engine's own lists and tables stay per object.
        private static bool Serialized(Type type)
            => type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
               || (type.IsArray && Serialized(type.GetElementType()));

        /// <summary>
        /// Public and [SerializeField] fields are copied by reference, so a List or a serializable
        /// class is shared by the original and the copy, and object fields still point into the
        /// original hierarchy. Unity gives the copy its own lists and classes and points references
        /// inside the hierarchy at the new objects.
        /// </summary>
        private static void CopyFields(Component from, Component to)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    // The engine's own components keep their serialized state (meshes, materials) in private fields.
                    if (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) f.SetValue(to, f.GetValue(from));
                    else if (t.Assembly == typeof(Component).Assembly && Serialized(f.FieldType))
                        f.SetValue(to, f.GetValue(from) is Array array ? array.Clone() : f.GetValue(from));
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public Component()
        {
            m_gameObject = GameObject.s_constructing;
        }

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        internal override string NameCore() => m_gameObject != null ? m_gameObject.NameCore() : base.NameCore();
        internal override void SetNameCore(string value)
        {
            if (m_gameObject != null) m_gameObject.SetNameCore(value);
            else base.SetNameCore(value);
        }

        public bool CompareTag(string tag) => m_gameObject.tag == tag;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type, bool includeInactive) => m_gameObject.GetComponentInParent(type, includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Unity logs an error when asked to destroy a Transform; this stub ignores the call
            // silently.
            if (this is Transform)
            {
                // A transform goes only with its object.
                return;
            }
            DestroyComponent(m_gameObject != null && m_gameObject.activeInHierarchy);
        }

        internal void DestroyComponent(bool wasActive)
        {
            if (m_destroyed) return;
            if (this is Behaviour b)
            {
                if (b.m_enabledCalled) b.CallOnDisable();
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                if (b.m_awoken) Messages.Send(b, "OnDestroy");
            }
            OnComponentDestroyed();
            m_gameObject?.m_components.Remove(this);
            MarkDestroyed();
        }

        internal virtual void OnComponentDestroyed() { }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken;
        internal bool m_enabledCalled;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy) return;
                if (value && !m_enabledCalled) { EnsureAwake(); CallOnEnable(); }
                else if (!value && m_enabledCalled) CallOnDisable();
            }
        }

        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal void EnsureAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            OnEngineAwake();
            Messages.Send(this, "Awake");
        }

        internal void CallOnEnable()
        {
            m_enabledCalled = true;
            OnEngineEnable();
            Messages.Send(this, "OnEnable");
        }

        internal void CallOnDisable()
        {
            m_enabledCalled = false;
            OnEngineDisable();
            Messages.Send(this, "OnDisable");
        }

        internal virtual void OnEngineAwake() { }
        internal virtual void OnEngineEnable() { }
        internal virtual void OnEngineDisable() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        internal readonly List<InvokeEntry> m_invokes = new List<InvokeEntry>();

        internal sealed class InvokeEntry
        {
            internal string Method;
            internal float At;
            internal float Repeat;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled && m_gameObject != null && !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + NameCore() + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            Coroutines.Register(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_coroutines.ToArray()) c.Stop();
            m_coroutines.Clear();
        }

        internal void RunInvokes()
        {
            if (m_invokes.Count == 0 || !isActiveAndEnabled) return;
            float now = Time.time;
            foreach (InvokeEntry e in m_invokes.ToArray())
            {
                if (e.At > now + 1e-6f || !m_invokes.Contains(e)) continue;
                if (e.Repeat > 0f) e.At += e.Repeat;
                else m_invokes.Remove(e);
                MethodInfo m = GetType().GetMethod(e.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                if (m_destroyed) return;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }
}
