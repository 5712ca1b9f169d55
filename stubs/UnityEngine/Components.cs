// Stand-in for Unity (renderers, camera, light, animator, colliders, physics queries): written from the plug-in's calls,
// not from Unity. Data holders that keep what is set; physics answers over the live colliders' boxes; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's renderers, camera, light, animator, colliders and physics queries. The
    /// components only keep what is set. Every physics query tests the axis-aligned world box of
    /// each enabled live collider on a masked layer, not the collider's real shape.
    /// </summary>
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox, SolidColor, Depth, Nothing }
    public enum RenderingPath { UsePlayerSettings, VertexLit, Forward, DeferredShading }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float, Int, Bool, Trigger }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Renderer : Component
    {
        Material[] _mats = Array.Empty<Material>(); readonly HashSet<Material> _own = new();
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        /// <summary>Nothing is drawn: a renderer counts as seen while it is enabled on an active object.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        // the first read of material(s) gives this renderer its own copies, as in Unity
        Material Own(int i) { var m = _mats[i]; if (m != null && !_own.Contains(m)) { m = new Material(m) { name = m.name + " (Instance)" }; _own.Add(m); _mats[i] = m; } return m; }
        public Material material { get => _mats.Length > 0 ? Own(0) : null; set => sharedMaterial = value; }
        public Material[] materials { get { for (int i = 0; i < _mats.Length; i++) Own(i); return (Material[])_mats.Clone(); } set => sharedMaterials = value; }
        internal virtual Bounds LocalBounds => default;
        /// <summary>
        /// A renderer type with no local bounds, such as LineRenderer here, gets a zero-size box at
        /// its transform's position, while Unity's bounds cover what the renderer draws.
        /// </summary>
        public Bounds bounds => Physics.WorldBox(transform, LocalBounds);
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { if (sharedMesh != null && !_own) { sharedMesh = Instantiate(sharedMesh); _own = true; } return sharedMesh; } set { sharedMesh = value; _own = true; } }
        bool _own;
    }
    public class MeshRenderer : Renderer { internal override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default; }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }
    /// <summary>Cloth simulation: a marker on a cape's or banner's skinned cloth (nothing moves).</summary>
    public class Cloth : Component { }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds => sprite != null ? sprite.bounds : default;
    }
    public class LineRenderer : Renderer
    {
        Vector3[] _p = Array.Empty<Vector3>();
        public int positionCount { get => _p.Length; set => Array.Resize(ref _p, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) => _p[i] = p;
        public Vector3 GetPosition(int i) => _p[i];
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }
    public class LODGroup : Component { }

    public class Camera : Behaviour
    {
        public static Camera main => Object.LiveOf<Camera>(false).FirstOrDefault(c => c._enabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        float? _aspect;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1); set => _aspect = value; }
        /// <summary>Nothing is drawn: a solid-colour clear fills the target, other clears leave it.</summary>
        public void Render() { if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor); }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            float hx, hy;
            if (orthographic) { hy = orthographicSize; hx = hy * aspect; return new Vector3((l.x / hx + 1) * 0.5f * pixelWidth, (l.y / hy + 1) * 0.5f * pixelHeight, l.z); }
            hy = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z; hx = hy * aspect;
            if (Mathf.Abs(l.z) < 1e-6f) return new Vector3(0, 0, l.z);
            return new Vector3((l.x / hx + 1) * 0.5f * pixelWidth, (l.y / hy + 1) * 0.5f * pixelHeight, l.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class RuntimeAnimatorController : Object { public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>(); }
    public class AnimatorControllerParameter { public string name = ""; public AnimatorControllerParameterType type; }
    public class Animator : Behaviour
    {
        readonly Dictionary<string, float> _f = new(); readonly Dictionary<string, int> _i = new(); readonly Dictionary<string, bool> _b = new(); readonly HashSet<string> _t = new();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? Array.Empty<AnimatorControllerParameter>();
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1;
        /// <summary>
        /// These setters accept any name, even one missing from the controller's parameters, while
        /// Unity warns and ignores such a name.
        /// </summary>
        public void SetFloat(string name, float v) => _f[name] = v;
        public float GetFloat(string name) => _f.TryGetValue(name, out var v) ? v : 0;
        public void SetInteger(string name, int v) => _i[name] = v;
        public void SetBool(string name, bool v) => _b[name] = v;
        public bool GetBool(string name) => _b.TryGetValue(name, out var v) && v;
        public void SetTrigger(string name) => _t.Add(name);
        public void ResetTrigger(string name) => _t.Remove(name);
        public Vector3 lookAtPosition { get; private set; }
        public float lookAtWeight { get; private set; }
        public void SetLookAtPosition(Vector3 p) => lookAtPosition = p;
        /// <summary>
        /// Only weight is kept here; the body, head, eyes and clamp weights are ignored.
        /// </summary>
        public void SetLookAtWeight(float weight, float bodyWeight = 0, float headWeight = 1, float eyesWeight = 0, float clampWeight = 0.5f) => lookAtWeight = weight;
        /// <summary>An animation step: pending triggers are consumed (no clips are played).</summary>
        public void Update(float deltaTime) => _t.Clear();
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => default;
        public Bounds bounds => Physics.WorldBox(transform, LocalBounds);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.RayBox(ray.origin, ray.direction, maxDistance, this, out hit);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new(center, size);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1;
        /// <summary>
        /// The capsule stands as the box around it for every query. With radius 0.5, height 2 and
        /// direction 1 the box is 1 × 2 × 1, so its corners count as hits where Unity's rounded
        /// capsule does not.
        /// </summary>
        internal override Bounds LocalBounds { get { var s = Vector3.one * radius * 2; s[direction] = Mathf.Max(height, radius * 2); return new Bounds(center, s); } }
    }
    public class Joint : Component { }
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        /// <summary>Unity's built-in layers and the layers the game's objects use (named by the plug-in).</summary>
        static readonly string[] names = {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "static", "static_solid", "piece_nonsolid", "vehicle",
            "Default_small", "item", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        public static int NameToLayer(string name) { if (string.IsNullOrEmpty(name)) return -1; return Array.IndexOf(names, name); }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers { get; set; } = true;
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            if (t == null) return local;
            var w = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            var e = local.extents;
            for (int i = 0; i < 8; i++) w.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return w;
        }
        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) => Object.LiveOf<Collider>(false).Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
            && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));
        /// <summary>
        /// A ray that starts inside the box hits it at distance 0 with a zero normal, since tmin
        /// stays 0 and axis stays -1. Unity's raycasts do not detect a collider the ray starts
        /// inside.
        /// </summary>
        internal static bool RayBox(Vector3 o, Vector3 d, float max, Collider c, out RaycastHit hit)
        {
            hit = default; var b = c.bounds; float tmin = 0, tmax = max; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i]; if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Mathf.Min(tmax, t2); if (tmin > tmax) return false;
            }
            var n = Vector3.zero; if (axis >= 0) n[axis] = -Mathf.Sign(d[axis]);
            hit = new RaycastHit { point = o + d * tmin, distance = tmin, normal = n, collider = c };
            return true;
        }
        static bool SphereBox(Vector3 p, float r, Bounds b) { var q = Vector3.Max(b.min, Vector3.Min(b.max, p)); return (q - p).sqrMagnitude <= r * r; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default; bool any = false; var d = direction.normalized;
            foreach (var c in Live(layerMask, q)) if (RayBox(origin, d, maxDistance, c, out var h) && (!any || h.distance < hit.distance)) { hit = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Live(layerMask, q).Any(c => SphereBox(position, radius, c.bounds));
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Spheres spaced along the segment are tested instead of the swept shape. A 3-unit
            // segment with radius 0.5 gives n = 6, so seven spheres, and a box in the gaps between
            // them can be missed where Unity's exact test hits.
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(start, end) / Mathf.Max(radius, 0.05f)));
            return Live(layerMask, q).Any(c => { var b = c.bounds; for (int i = 0; i <= n; i++) if (SphereBox(Vector3.Lerp(start, end, (float)i / n), radius, b)) return true; return false; });
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int k = 0;
            foreach (var c in Live(layerMask, q)) { if (k >= results.Length) break; if (SphereBox(position, radius, c.bounds)) results[k++] = c; }
            return k;
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Clear, Return, Pause, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        BackQuote, Minus, Equals, LeftBracket, RightBracket, Backslash, Semicolon, Quote, Comma, Period, Slash,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public static class Application
    {
        /// <summary>Stand-in: the host sets it (true on a dedicated server) before the plug-in loads.</summary>
        public static bool isBatchMode { get; set; }
    }
    public static class SystemInfo
    {
        /// <summary>
        /// Outside batch mode the device is always reported as Vulkan, whatever device Unity would
        /// find.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => Application.isBatchMode ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }
    public static class Screen
    {
        /// <summary>Stand-in: the screen the text renderer stands for; the host may change it.</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
    public static class RenderSettings
    {
        public static float ambientIntensity { get; set; } = 1;
        public static Color ambientLight { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static bool fog { get; set; }
    }
    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOf<T>(true).ToArray();
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : Attribute { public int order; public DefaultExecutionOrderAttribute(int order) { this.order = order; } }
}
