// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour and their messages (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    /// <summary>
    /// Keeps every live Object in a static table keyed by id and gives objects Unity-style null
    /// semantics: a destroyed object compares equal to null and converts to false. A GameObject
    /// keeps its components in a list whose first entry is always its Transform. Adding,
    /// activating, enabling and destroying components go through Messages, which finds Awake,
    /// OnEnable, OnDisable, OnDestroy and the update methods by reflection and keeps the update
    /// list sorted by DefaultExecutionOrder. Instantiate goes through Cloner, which rebuilds the
    /// hierarchy and copies public or [SerializeField] fields, remapping references that point
    /// inside the copy. Only then does it run the new components' messages.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId = 1;
        internal static readonly SortedDictionary<int, Object> all = new();
        internal static Object[] Live() { var a = new Object[all.Count]; all.Values.CopyTo(a, 0); return a; }
        internal int id = nextId++;
        internal bool destroyed;
        string objName = "";
        public HideFlags hideFlags { get; set; }
        public Object() { all[id] = this; }
        internal void NewId() { id = nextId++; all[id] = this; }
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object o) => o is Object ob ? ob == this : o == null && destroyed;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";
        internal static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !Alive(a), bn = !Alive(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            Loop.pendingDestroy.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted.");
            else if (obj is Component c) c.DestroyComponent();
            else { obj.destroyed = true; all.Remove(obj.id); }
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.SetSceneTree(SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        // Scene objects, active only or also inactive; assets (prefabs, materials...) only when all is set.
        internal static IEnumerable<Object> Query(Type t, bool includeInactive, bool all = false)
        {
            foreach (var o in Live())
            {
                if (o.destroyed || !t.IsInstanceOfType(o)) continue;
                var g = o as GameObject ?? (o as Component)?.gameObject;
                if (all || g != null && (g.activeInHierarchy || includeInactive && g.scene.IsValid())) yield return o;
            }
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Query(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Query(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Query(type, false).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => (T)Query(typeof(T), false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)Query(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        internal Scene sceneRef;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when a tag that is not defined
        /// in the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            base.name = name;
            sceneRef = SceneManager.GetActiveScene();
            var tt = components?.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            var tr = (Transform)Activator.CreateInstance(tt);
            tr.go = this; this.components.Add(tr);
            if (components != null) foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public Transform transform => components.Count > 0 ? components[0] as Transform : null;
        public Scene scene => sceneRef;
        public bool activeSelf => active;
        public bool activeInHierarchy { get { for (var t = transform; t != null; t = t.parentT) if (!t.go.active) return false; return !destroyed; } }
        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            active = value;
            Messages.Refresh(this);
        }
        internal void SetSceneTree(Scene s) { sceneRef = s; foreach (Transform c in transform) c.go.SetSceneTree(s); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform.GetType() == type ? transform : ReplaceTransform(type);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this; components.Add(c);
            Messages.Added(c);
            return c;
        }
        Transform ReplaceTransform(Type type)
        {
            var old = transform; var nt = (Transform)Activator.CreateInstance(type);
            nt.go = this; nt.TakeOver(old); components[0] = nt; old.destroyed = true; all.Remove(old.id);
            return nt;
        }
        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var c in transform.children.ToArray()) foreach (var g in c.go.Tree(includeInactive)) yield return g;
        }
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in Tree(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        internal IEnumerable<GameObject> Up(bool includeInactive) { for (var t = transform; t != null; t = t.parentT) if (includeInactive || t.go.activeInHierarchy) yield return t.go; }
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var g in Up(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }


        public static GameObject Find(string name)
        {
            bool rootOnly = name.StartsWith("/"); var parts = name.Trim('/').Split('/');
            foreach (var o in Live())
            {
                if (o is not GameObject g || g.destroyed || g.name != parts[0] || !g.activeInHierarchy || (rootOnly && g.transform.parent != null)) continue;
                var t = parts.Length == 1 ? g.transform : g.transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }
        /// <summary>
        /// A tag that is not defined gives an empty array in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Query(typeof(GameObject), false).Cast<GameObject>().Where(g => g.tag == tag).ToArray();

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var c in transform.children.ToArray()) c.go.DestroyTree();
            foreach (var c in components.ToArray().Reverse()) if (c is not Transform) c.DestroyComponent();
            transform.SetParentRaw(null);
            destroyed = true; transform.destroyed = true; all.Remove(id); all.Remove(transform.id);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);

        internal bool awoken, notifiedEnabled, started;
        internal Action updateFn, lateFn, fixedFn;
        internal virtual bool EnabledFlag => true;
        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (notifiedEnabled) { notifiedEnabled = false; Messages.Call(this, "OnDisable"); }
            if (awoken) Messages.Call(this, "OnDestroy");
            destroyed = true; go?.components.Remove(this); all.Remove(id); Messages.scriptsDirty = true;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal override bool EnabledFlag => isEnabled;
        public bool enabled { get => isEnabled; set { if (isEnabled == value) return; isEnabled = value; if (go != null && !destroyed) Messages.RefreshOne(this); } }
        public bool isActiveAndEnabled => isEnabled && !destroyed && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            var co = new Coroutine(this, routine); routines.Add(co); Loop.coroutines.Add(co);
            co.Step(); return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in routines.ToArray()) c.Stop(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Call(so, "Awake"); Messages.Call(so, "OnEnable");
            return so;
        }
    }

    // Reflection-found messages and the active/enabled bookkeeping.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new();
        internal static readonly List<Component> scripts = new();
        internal static bool scriptsDirty;
        internal static MethodInfo Find(Type t, string name)
        {
            if (cache.TryGetValue((t, name), out var m)) return m;
            for (var b = t; b != null && b != typeof(Object); b = b.BaseType)
            {
                m = b.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethod);
                if (m != null) break;
            }
            return cache[(t, name)] = m;
        }
        internal static bool Has(Component c, string name) => Find(c.GetType(), name) != null;
        internal static object Call(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                var r = m.Invoke(target, null);
                // Here any parameterless message that returns IEnumerator is started as a
                // coroutine on a MonoBehaviour that is not destroyed, and that includes Awake and
                // OnEnable. Unity does this for Start and some event messages, but not for Awake
                // or OnEnable.
                if (r is IEnumerator e && target is MonoBehaviour mb && !mb.destroyed) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }
        internal static void Added(Component c)
        {
            if (c is MonoBehaviour && (Has(c, "Update") || Has(c, "LateUpdate") || Has(c, "FixedUpdate") || Has(c, "Start"))) { scripts.Add(c); scriptsDirty = true; }
            else c.started = true;
            RefreshOne(c);
        }
        internal static void RefreshOne(Component c)
        {
            if (c.destroyed || c.go == null) return;
            bool act = c.go.activeInHierarchy;
            if (act && !c.awoken) { c.awoken = true; Call(c, "Awake"); if (c.destroyed || c.go == null) return; act = c.go.activeInHierarchy; }
            bool now = act && c.EnabledFlag;
            if (now == c.notifiedEnabled) return;
            c.notifiedEnabled = now;
            if (!now && c is MonoBehaviour mb && !act) mb.StopAllCoroutines();
            Call(c, now ? "OnEnable" : "OnDisable");
        }
        internal static void Refresh(GameObject g)
        {
            foreach (var t in g.Tree(true).ToArray())
                foreach (var c in t.components.ToArray()) RefreshOne(c);
        }
        internal static int Order(Type t) => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        internal static Component[] Sorted()
        {
            if (scriptsDirty) { scripts.RemoveAll(c => c.destroyed); var s = scripts.OrderBy(c => Order(c.GetType())).ToList(); scripts.Clear(); scripts.AddRange(s); scriptsDirty = false; }
            return scripts.ToArray();
        }
    }

    // Instantiate: copies a hierarchy with its components, remapping references inside it.
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            var root = Build(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            var st = srcGo.transform; var rt = root.transform;
            rt.localScale = st.localScale;
            if (pos.HasValue) { rt.SetParent(parent, false); rt.SetPositionAndRotation(pos.Value, rot.Value); }
            else if (parent == null || worldStays) { rt.SetPositionAndRotation(st.position, st.rotation); if (parent != null) rt.SetParent(parent, true); }
            else { rt.localPosition = st.localPosition; rt.localRotation = st.localRotation; rt.SetParent(parent, false); }
            if (parent == null) root.SetSceneTree(SceneManager.GetActiveScene());
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            foreach (var (s, d) in pairs) if (d is not Transform) Messages.Added(d);
            return map[original];
        }
        static GameObject Build(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(src.name, src.transform.GetType());
            g.layer = src.layer; g.tag = src.tag; g.isStatic = src.isStatic; g.hideFlags = src.hideFlags;
            if (!src.activeSelf) g.SetActive(false);
            map[src] = g; map[src.transform] = g.transform; pairs.Add((src.transform, g.transform));
            var t = g.transform; t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            foreach (var c in src.components.Skip(1))
            {
                if (c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true); n.go = g; g.components.Add(n);
                map[c] = n; pairs.Add((c, n));
            }
            foreach (var ch in src.transform.children.ToArray()) { var cg = Build(ch.go, map, pairs); cg.transform.SetParentRaw(t); }
            return g;
        }
        static bool Skip(FieldInfo f)
        {
            var d = f.DeclaringType;
            if (d == typeof(Object) || d == typeof(Component) || d == typeof(MonoBehaviour) || d == typeof(Transform) || d == typeof(GameObject)) return true;
            if (f.IsStatic || f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType)) return true;
            if (d.Assembly == typeof(Object).Assembly) return false;
            return f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true));
        }
        internal static void CopyFields(object s, object d, Dictionary<Object, Object> map)
        {
            for (var t = s.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!Skip(f)) { var v = Copy(f.GetValue(s), map, 0); if (v != Keep) f.SetValue(d, v); }
        }
        static readonly object Keep = new();
        static object El(object e, Dictionary<Object, Object> map, int depth) { var c = Copy(e, map, depth + 1); return c == Keep ? e : c; }
        static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || depth > 8) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Array a) { var n = Array.CreateInstance(t.GetElementType(), a.Length); for (int i = 0; i < a.Length; i++) n.SetValue(El(a.GetValue(i), map, depth), i); return n; }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) { var n = (IList)Activator.CreateInstance(t); foreach (var e in (IList)v) n.Add(El(e, map, depth)); return n; }
            if (t.IsValueType) return v;
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(Type.EmptyTypes) != null) { var n = Activator.CreateInstance(t); CopyFields(v, n, map); return n; }
            return Keep;
        }
        static Object CloneAsset(Object original)
        {
            // Copying an asset here clones every field, serialized or not, and gives arrays and
            // List<T> fields new containers that hold the same elements. Unity copies only the
            // serialized data into a fresh instance, so non-serialized fields keep their initial
            // values there.
            var n = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
            n.NewId(); n.destroyed = false;
            n.name = original.name + "(Clone)";
            for (var t = n.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(n);
                    if (v is Array a) f.SetValue(n, a.Clone());
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)) { var c = (IList)Activator.CreateInstance(v.GetType()); foreach (var e in l) c.Add(e); f.SetValue(n, c); }
                }
            if (n is ScriptableObject) { Messages.Call(n, "Awake"); Messages.Call(n, "OnEnable"); }
            return n;
        }
    }
}
