// Stand-in for Unity (the player loop, Time, Input, Instantiate's copy): written from the plug-in's calls, not from Unity.
// `Engine` is stand-in only: the host drives frames with Engine.Frame(dt) and clears the world with Engine.Reset().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    /// <summary>
    /// Simulates Unity's clock, key input and player loop, driven by the host through Engine.Frame.
    /// When a behaviour is attached to an active object, Sync gives it Awake and then OnEnable.
    /// Each Frame advances Time, runs Start once and then Update, due Invokes, ordinary coroutines,
    /// LateUpdate, the canvas callback and end-of-frame coroutines, in that order. After that it
    /// destroys objects whose delay has run out, drops destroyed behaviours and clears the input
    /// that lasts one frame. Cloner first copies the object tree and then the field values, and
    /// only then syncs the tree, so Awake and OnEnable see copied fields.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        // Simulated: advances with the frames the host runs, so waits are deterministic.
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new(), up = new(), once = new();
        /// <summary>Stand-in: the key is down (and held) for the next frame only.</summary>
        public static void Press(KeyCode k) { down.Add(k); held.Add(k); once.Add(k); }
        /// <summary>Stand-in: the key is held until Release.</summary>
        public static void Hold(KeyCode k) { if (held.Add(k)) down.Add(k); once.Remove(k); }
        public static void Release(KeyCode k) { if (held.Remove(k)) up.Add(k); once.Remove(k); }
        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        internal static void EndFrame()
        {
            down.Clear(); up.Clear();
            foreach (var k in once) if (held.Remove(k)) up.Add(k);
            once.Clear();
        }
        internal static void Clear() { held.Clear(); down.Clear(); up.Clear(); once.Clear(); }
    }

    public static class Engine
    {
        [ThreadStatic] internal static GameObject Pending;
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();
        internal class Inv { public MonoBehaviour Owner; public string Method; public float Due, Rate; }
        internal static readonly List<Inv> Invokes = new();
        static readonly List<(Object o, float due)> destroyQueue = new();

        // ---- messages found by name, cached per type ----
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        internal static MethodInfo Find(Type t, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((t, name), out var m)) return m;
                for (var k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return methods[(t, name)] = m;
            }
        }
        internal static void Send(MonoBehaviour b, string name)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return;
            try { var r = m.Invoke(b, null); if (r is IEnumerator e && !b._destroyed) StartCoroutine(b, e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // ---- creation and lifecycle ----
        internal static Component Create(Type type, GameObject go)
        {
            var prev = Pending; Pending = go;
            try { return (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { Pending = prev; }
        }
        internal static void Attach(GameObject go, Component c)
        {
            c._go = go; go._comps.Add(c);
            if (c is MonoBehaviour mb) Behaviours.Add(mb);
        }
        internal static RectTransform MakeRect(GameObject go)
        {
            if (go.transform is RectTransform r) return r;
            var old = go.transform; var rt = (RectTransform)Create(typeof(RectTransform), go);
            rt._go = go; go._comps[0] = rt;
            rt._lp = old._lp; rt._lr = old._lr; rt._ls = old._ls; rt._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            foreach (var ch in old._children) { ch._parent = rt; rt._children.Add(ch); }
            old._destroyed = true; Object.Live.Remove(old);
            return rt;
        }
        /// <summary>Brings a behaviour's Awake/OnEnable/OnDisable in line with its active and enabled state.</summary>
        internal static void Sync(Component c, bool fresh)
        {
            if (c is not Behaviour b || b._destroyed || c._go == null) return;
            var active = c._go.activeInHierarchy;
            var mb = b as MonoBehaviour;
            if (active && !b._awoken) { b._awoken = true; if (mb != null) Send(mb, "Awake"); if (b._destroyed) return; }
            var want = active && b._enabled;
            if (want && !b._live) { b._live = true; if (mb != null) Send(mb, "OnEnable"); }
            else if (!want && b._live) { b._live = false; if (mb != null) Send(mb, "OnDisable"); }
            if (!active && mb != null) foreach (var co in Coroutines) if (co.Owner == mb) co.Done = true;
        }
        internal static void SyncTree(GameObject go)
        {
            foreach (var c in go._comps.ToArray()) Sync(c, false);
            foreach (var ch in go.transform._children.ToArray()) SyncTree(ch.gameObject);
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object o, float t) => destroyQueue.Add((o, Time.time + t));
        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            // Passing a Transform here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform component and logs an error instead.
            if (o is Transform tr) o = tr.gameObject;
            if (o is GameObject go)
            {
                var all = go.Tree(true).ToList();
                foreach (var g in all) foreach (var b in g._comps.OfType<Behaviour>()) if (b._live) { b._live = false; if (b is MonoBehaviour mb) Send(mb, "OnDisable"); }
                foreach (var g in all) foreach (var b in g._comps.OfType<MonoBehaviour>().ToArray()) if (b._awoken && !b._destroyed) { b._awoken = false; Send(b, "OnDestroy"); }
                go.transform._parent?._children.Remove(go.transform);
                go.transform._parent = null;
                foreach (var g in all) { foreach (var c in g._comps) Kill(c); Kill(g); }
            }
            else if (o is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b._live) { b._live = false; if (b is MonoBehaviour mb) Send(mb, "OnDisable"); }
                    if (b is MonoBehaviour m2 && b._awoken) { b._awoken = false; Send(m2, "OnDestroy"); }
                }
                c._go?._comps.Remove(c);
                Kill(c);
            }
            else Kill(o);
        }
        static void Kill(Object o)
        {
            o._destroyed = true; Object.Live.Remove(o);
            if (o is MonoBehaviour mb) { Invokes.RemoveAll(i => i.Owner == mb); foreach (var co in Coroutines) if (co.Owner == mb) co.Done = true; }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            var co = new Coroutine { Owner = owner }; co.Stack.Push(e);
            Step(co);
            if (!co.Done) Coroutines.Add(co);
            return co;
        }
        static bool Ready(Coroutine co)
        {
            switch (co.Wait)
            {
                case WaitForSeconds w: return Time.time >= w.Seconds;
                case WaitForSecondsRealtime w: return Time.unscaledTime >= w.Seconds;
                case WaitUntil w: return w.P();
                case WaitWhile w: return !w.P();
                case Coroutine c: return c.Done;
                default: return true;
            }
        }
        static void Step(Coroutine co)
        {
            while (!co.Done)
            {
                if (co.Stack.Count == 0) { co.Done = true; return; }
                var e = co.Stack.Peek(); bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); co.Done = true; return; }
                if (!more) { co.Stack.Pop(); continue; }
                var y = e.Current;
                switch (y)
                {
                    case IEnumerator inner: co.Stack.Push(inner); continue;
                    // deadlines are stored as absolute times in fresh instructions so a shared instance stays reusable
                    case WaitForSeconds w: co.Wait = new WaitForSeconds(Time.time + w.Seconds); return;
                    case WaitForSecondsRealtime w: co.Wait = new WaitForSecondsRealtime(Time.unscaledTime + w.Seconds); return;
                    default: co.Wait = y; return;
                }
            }
        }
        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co.Done || co.Owner == null) { co.Done = true; continue; }
                if ((co.Wait is WaitForEndOfFrame) != endOfFrame) continue;
                if (Ready(co)) Step(co);
            }
            Coroutines.RemoveAll(c => c.Done);
        }

        /// <summary>Runs one frame: Start (once), Update, Invoke, coroutines, LateUpdate, then queued Destroy.</summary>
        public static void Frame(float dt = 1f / 60)
        {
            Time.unscaledDeltaTime = dt; Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt; Time.time += Time.deltaTime; Time.frameCount++;
            var list = Behaviours.ToArray();
            foreach (var b in list) if (b._live && !b._started && !b._destroyed) { b._started = true; Send(b, "Start"); }
            foreach (var b in list) if (b._live && b._started && !b._destroyed) Send(b, "Update");
            foreach (var i in Invokes.ToArray())
            {
                if (i.Due > Time.time || !Invokes.Contains(i)) continue;
                if (i.Owner == null || !i.Owner._live) { if (i.Owner == null) Invokes.Remove(i); continue; }
                if (i.Rate >= 0) i.Due += Math.Max(i.Rate, 1e-4f); else Invokes.Remove(i);
                Send(i.Owner, i.Method);
            }
            RunCoroutines(false);
            foreach (var b in list) if (b._live && b._started && !b._destroyed) Send(b, "LateUpdate");
            Canvas.RaiseWillRenderCanvases();
            RunCoroutines(true);
            var now = destroyQueue.Where(d => d.due <= Time.time).ToList();
            destroyQueue.RemoveAll(d => d.due <= Time.time);
            foreach (var d in now) DestroyNow(d.o);
            Behaviours.RemoveAll(b => b._destroyed);
            Input.EndFrame();
        }
        /// <summary>Runs frames for the given number of seconds.</summary>
        public static void Run(float seconds, float dt = 1f / 60) { for (float t = 0; t < seconds - 1e-6f; t += dt) Frame(dt); }

        /// <summary>Destroys every object (tests).</summary>
        public static void Reset()
        {
            foreach (var g in Object.Live.OfType<GameObject>().Where(g => !g._destroyed && g.transform._parent == null).ToList())
                try { DestroyNow(g); } catch (Exception e) { Debug.LogException(e); }
            foreach (var o in Object.Live.ToList()) o._destroyed = true;
            Object.Live.Clear(); Behaviours.Clear(); Coroutines.Clear(); Invokes.Clear(); destroyQueue.Clear();
            Input.Clear();
        }
    }

    /// <summary>Instantiate: copies a GameObject with its components, their fields and its children.</summary>
    static class Cloner
    {
        const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        static readonly object Keep = new();
        sealed class RefEq : IEqualityComparer<object> { public static readonly RefEq I = new(); public new bool Equals(object a, object b) => ReferenceEquals(a, b); public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component) return original.CloneAsset();
            var srcGo = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<object, object>(RefEq.I);
            var made = new List<(Component src, Component dst)>();
            var root = CopyTree(srcGo, map, made);
            root.name = srcGo.name + "(Clone)";
            var rt = root.transform;
            if (parent != null)
            {   // attached without lifecycle: Awake/OnEnable run once the fields are copied
                Vector3 p = srcGo.transform.position; Quaternion r = srcGo.transform.rotation;
                rt._parent = parent; parent._children.Add(rt);
                if (worldStays) { rt.rotation = r; rt.position = p; }
            }
            if (pos.HasValue) rt.position = pos.Value;
            if (rot.HasValue) rt.rotation = rot.Value;
            foreach (var (src, dst) in made) CopyFields(src, dst, map);
            Engine.SyncTree(root);
            return original is Component ? (Object)map[original] : root;
        }
        static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> made)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go._activeSelf = src.activeSelf;
            map[src] = go;
            var t = go.transform; var st = src.transform;
            if (st is RectTransform srt) { var r = Engine.MakeRect(go); r.CopyRect(srt); t = r; }
            t._lp = st._lp; t._lr = st._lr; t._ls = st._ls;
            map[st] = t;
            foreach (var c in src._comps)
            {
                if (c is Transform || c._destroyed) continue;
                var d = Engine.Create(c.GetType(), go); Engine.Attach(go, d);
                if (c is Behaviour b) ((Behaviour)d)._enabled = b._enabled;
                map[c] = d; made.Add((c, d));
            }
            foreach (var ch in st._children)
            {
                var cg = CopyTree(ch.gameObject, map, made);
                cg.transform._parent = t; t._children.Add(cg.transform);
            }
            return go;
        }
        static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var f)) return f;
                var l = new List<FieldInfo>();
                for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                {
                    if (k == typeof(MonoBehaviour) || k == typeof(Behaviour) || k == typeof(Component) || k == typeof(Object)) break;
                    l.AddRange(k.GetFields(F));
                }
                return fieldCache[t] = l.ToArray();
            }
        }
        /// <summary>
        /// Copies every instance field declared below the engine base classes, including private
        /// fields without SerializeField and instances of non-serializable classes. Unity's
        /// Instantiate copies only serialized fields, so in Unity any other field keeps the value
        /// its initializer gives the new object.
        /// </summary>
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = Copy(f.GetValue(src), map);
                if (!ReferenceEquals(v, Keep)) f.SetValue(dst, v);
            }
        }
        // Unity's rules, plainly: scene objects are remapped to their copies, plain data is copied deeply,
        // events, delegates and System collections other than lists and arrays keep the new object's own value.
        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (v is string || t.IsPrimitive || t.IsEnum || t.IsValueType) return v;
            // A UnityEvent keeps the copy's own newly built instance, so listeners set on the
            // original are not carried over. Unity serializes a UnityEvent's persistent listeners
            // and copies them with the object.
            if (v is Delegate || v is Events.UnityEventBase) return Keep;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length); map[v] = na;
                for (int i = 0; i < a.Length; i++) { var e = Copy(a.GetValue(i), map); na.SetValue(ReferenceEquals(e, Keep) ? a.GetValue(i) : e, i); }
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t); map[v] = nl;
                foreach (var x in (IList)v) { var e = Copy(x, map); nl.Add(ReferenceEquals(e, Keep) ? x : e); }
                return nl;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return Keep;
            object n;
            try { n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(t, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t); }
            catch { return v; }
            map[v] = n;
            CopyFields(v, n, map);
            return n;
        }
    }
}
