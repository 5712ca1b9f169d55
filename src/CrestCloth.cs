using UnityEngine;

namespace ValheimNPCs;

/// <summary>
/// Cloth movement for the banners. A hanging banner ripples: two sine waves
/// across its face, growing toward its lower edge. The flag swings from its mast,
/// the free end trailing and dropping less as the wind rises. It displaces its own
/// copy of the mesh vertices, only while visible and within range.
/// </summary>
internal class CrestCloth : MonoBehaviour
{
    public float        Top, Height = 1f, Aspect = 0.5f, Length = 1f, Range = 60f;
    public int          Shape, TexSize = 512;
    public bool         Flag;
    public float        Root;
    private Mesh        _mesh;
    private Vector3[]   _base, _now;
    private float       _next, _phase;

    private Renderer _renderer;
    void Start()
    {
        var mf = GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null)
        {
            return;
        }

        // A private copy, so the deformation leaves the shared mesh alone. OnDestroy frees it.
        _mesh = Instantiate(mf.sharedMesh);
        mf.sharedMesh = _mesh;
        _base = _mesh.vertices;
        // Each frame is built from the rest pose in _base, so motion never builds up.
        _now = (Vector3[])_base.Clone();
        var bounds = _mesh.bounds;
        // Moving vertices pass the rest bounds, and these bounds drive culling. The flag swings
        // further, so it gets more room.
        bounds.Expand(Flag ? 1.2f : 0.3f);
        _mesh.bounds = bounds;
        // Position-based, so neighbouring banners move out of step. C# % keeps the sign, so this
        // lies in (-10, 10).
        _phase = (transform.position.x * 0.37f + transform.position.z * 0.53f) % 10f;
    }

    void Update()
    {
        // Skips headless runs, and any object Start left without a mesh.
        if (_mesh == null || Plugin.IsHeadless || Time.time < _next)
        {
            return;
        }

        // About 30 Hz.
        _next = Time.time + (1 / 30f);
        if (_renderer == null)
        {
            _renderer = GetComponent<Renderer>();
        }

        // Off screen nothing animates.
        if ((_renderer != null) && !_renderer.isVisible)
        {
            return;
        }

        var cam = Utils.GetMainCamera();
        var center = _renderer != null ? _renderer.bounds.center : transform.position;
        // With no camera the distance counts as infinite, which is out of range.
        var dsq = cam != null ? (cam.transform.position - center).sqrMagnitude : float.MaxValue;

        // Out of range, nothing moves.
        if (dsq > (Range * Range))
        {
            return;
        }

        // Full rate up close; slower further away.
        var detail = dsq < (25 * 25);
        if (!detail)
        {
            _next = Time.time + (dsq < (60 * 60) ? 1 / 12f : 1 / 5f);
        }

        var t = Time.time + _phase;

        if (Flag)
        {
            var env = EnvMan.instance;
            // Wind intensity 0 gives 0.55, intensity 1 gives 1.45. Without EnvMan the value is 1.
            var windswing = env != null ? 0.55f + (env.GetWindIntensity() * 0.9f) : 1f;
            for (var i = 0; i < _base.Length; i++)
            {
                var o = _base[i];
                // 0 at the mast root, 1 at the free end. Sway scales by it, so the root stays
                // still.
                float farX = Mathf.Clamp01((o.x - Root) / Length);
                // The phase falls with farX, so waves travel out from the mast. The sag at the
                // free end, 0.35 / windswing, is about 0.64 in calm and 0.24 at full wind.
                var sway = ((Mathf.Sin((t * 2.6f) - (farX * 6.5f)) * 0.22f) +
                            (Mathf.Sin((t * 4.3f) - (farX * 12f) + (o.y * 1.4f)) * 0.06f)) * farX * windswing;
                // The free end pulls toward the mast as it swings and sags less in
                // stronger wind.
                _now[i] = new Vector3(o.x - (Mathf.Abs(sway) * 0.2f), o.y - ((farX * farX * 0.35f) / windswing), o.z + sway);
            }
        }
        else
        {
            for (var i = 0; i < _base.Length; i++)
            {
                var o = _base[i];
                // 0 at Top, 1 at Top - Height, then squared, so the bottom moves most.
                var far = Mathf.Clamp01((Top - o.y) / Height);
                far *= far;
                var sw = (Mathf.Sin((t * 1.7f) + (o.x * 2.4f) + (o.y * 1.3f)) * 0.07f) +
                         (Mathf.Sin((t * 3.3f) + (o.x * 5.1f)) * 0.018f);
                // Only z moves, by at most about 0.088.
                _now[i] = new Vector3(o.x, o.y, o.z + (sw * far));
            }
        }

        _mesh.vertices = _now;

        // Normals are recomputed only up close.
        if (detail)
        {
            // Further out, the normals keep their last computed values.
            _mesh.RecalculateNormals();
        }
    }

    void OnDestroy()
    {
        if (_mesh != null)
        {
            Destroy(_mesh);
        }
    }
}
