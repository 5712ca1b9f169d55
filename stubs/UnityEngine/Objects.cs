// Stand-in for Unity (UnityEngine object model: Object, GameObject, Component, Behaviour, MonoBehaviour):
// written from the plug-in's calls, not from Unity. Lifecycle messages are found by name (cached per type).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        internal static readonly HashSet<Object> Live = new();
        readonly int _id = ++s_nextId;
        internal bool _destroyed;
        string _name = "";
        public Object() { Live.Add(this); }
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && _destroyed);
        public override int GetHashCode() => _id;

        static bool Dead(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (!Dead(o)) Engine.QueueDestroy(o, t); }
        public static void DestroyImmediate(Object o) => DestroyImmediate(o, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, so any live object is
        /// destroyed at once; Unity, when it is false, refuses to destroy assets and reports an
        /// error.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowDestroyingAssets) { if (!Dead(o)) Engine.DestroyNow(o); }
        /// <summary>
        /// This stub's body is empty and does nothing; Unity keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, position, rotation);
        // Non-GameObject objects (meshes, materials, textures...) are copied field by field; subclasses deepen the copy.
        internal virtual Object CloneAsset() { var c = (Object)MemberwiseClone(); c.Rebirth(); c._name = _name + "(Clone)"; return c; }
        internal void Rebirth() { typeof(Object).GetField(nameof(_id), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, ++s_nextId); _destroyed = false; Live.Add(this); }

        static bool InScene(Object o) => o is GameObject g ? g.activeInHierarchy : o is Component c ? c.gameObject != null && c.gameObject.activeInHierarchy : true;
        internal static IEnumerable<T> LiveOf<T>(bool includeInactive) where T : Object => Live.OfType<T>().Where(o => !o._destroyed && (includeInactive || InScene(o)));
        public static T[] FindObjectsOfType<T>() where T : Object => LiveOf<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => LiveOf<T>(includeInactive).ToArray();
        public static T FindObjectOfType<T>() where T : Object => LiveOf<T>(false).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Sorted(LiveOf<T>(false), sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => Sorted(LiveOf<T>(inactive == FindObjectsInactive.Include), sort);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive = FindObjectsInactive.Exclude) where T : Object => LiveOf<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => LiveOf<T>(false).OrderBy(o => o._id).FirstOrDefault();
        static T[] Sorted<T>(IEnumerable<T> e, FindObjectsSortMode s) where T : Object => s == FindObjectsSortMode.InstanceID ? e.OrderBy(o => o._id).ToArray() : e.ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _comps = new();
        internal bool _activeSelf = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            base.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            Engine.Attach(this, rect ? new RectTransform() : new Transform());
            if (components != null) foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        public Transform transform => _comps.Count > 0 ? (Transform)_comps[0] : null;
        public GameObject gameObject => this;
        /// <summary>
        /// This stub stores any value; Unity accepts only layers 0 to 31 and reports an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any string as a tag, and CompareTag below is a plain string
        /// comparison; Unity reports an error for a tag that is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_destroyed && (transform?.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            _activeSelf = value;
            Engine.SyncTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// This stub never checks DisallowMultipleComponent, so a second instance of such a type is
        /// always added; Unity refuses it and returns null.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform)) return Engine.MakeRect(this);
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 }) if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = Engine.Create(type, this);
            Engine.Attach(this, c);
            Engine.Sync(c, true);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in _comps) if (c is T t && !c._destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in _comps) if (!c._destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in _comps) if (!c._destroyed && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _comps.Where(c => !c._destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform._children.ToArray()) foreach (var g in ch.gameObject.Tree(includeInactive)) yield return g;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in Tree(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { foreach (var g in Tree(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; } return null; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) l.AddRange(t.gameObject.GetComponents<T>());
            return l.ToArray();
        }
        public static GameObject Find(string name)
        {
            // This stub matches only active root objects by exact name; Unity's Find searches
            // active objects at any depth and treats '/' in the name as a hierarchy path.
            foreach (var g in LiveOf<GameObject>(false)) if (g.transform.parent == null) { if (g.name == name) return g; }
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t2) { m_Type0 = t; m_Type1 = t2; }
    }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }

    public class Component : Object
    {
        internal GameObject _go;
        public Component() { _go = Engine.Pending; }
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public string tag { get => _go.tag; set => _go.tag = value; }
        public bool CompareTag(string t) => _go.CompareTag(t);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public Component GetComponent(string type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _go.GetComponents(results);
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true, _awoken, _live, _started;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; Engine.Sync(this, false); } }
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new(); internal MonoBehaviour Owner; internal object Wait; internal bool Done;
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float Seconds; public WaitForSecondsRealtime(float seconds) { Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitUntil : YieldInstruction { internal Func<bool> P; public WaitUntil(Func<bool> predicate) { P = predicate; } }
    public sealed class WaitWhile : YieldInstruction { internal Func<bool> P; public WaitWhile(Func<bool> predicate) { P = predicate; } }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine c) { if (c != null) c.Done = true; }
        public void Invoke(string methodName, float time) => Engine.Invokes.Add(new Engine.Inv { Owner = this, Method = methodName, Due = Time.time + time, Rate = -1 });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.Invokes.Add(new Engine.Inv { Owner = this, Method = methodName, Due = Time.time + time, Rate = repeatRate });
        public void CancelInvoke() => Engine.Invokes.RemoveAll(i => i.Owner == this);
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.Error.WriteLine("Error: " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }
}
