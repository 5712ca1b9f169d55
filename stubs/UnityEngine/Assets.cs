// Stand-in for Unity (textures, sprites, materials, shaders, meshes, asset bundles): written from the plug-in's calls,
// not from Unity. Data holders: they keep what is set; textures keep their pixels; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's texture, sprite, shader, material, mesh and asset-bundle classes as plain
    /// data holders. Textures hold a Color32 array laid out row by row (y * width + x), which pixel
    /// reads, pixel writes, ReadPixels and Graphics.Blit all share. Nothing reaches a GPU.
    /// </summary>
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        internal int _w, _h; internal Color32[] _px = Array.Empty<Color32>();
        public virtual int width { get => _w; set => _w = value; }
        public virtual int height { get => _h; set => _h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        internal void Alloc(int w, int h) { _w = Math.Max(0, w); _h = Math.Max(0, h); _px = new Color32[_w * _h]; }
        internal override Object CloneAsset() { var c = (Texture)base.CloneAsset(); c._px = (Color32[])_px.Clone(); return c; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat; Alloc(width, height);
            if (mipChain) { int m = 1, s = Math.Max(width, height); while (s > 1) { s >>= 1; m++; } mipmapCount = m; }
        }
        /// <summary>
        /// This is always true here, while in Unity a texture imported without read/write access is
        /// not readable.
        /// </summary>
        public bool isReadable => true;
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, whatever wrapMode says,
        /// while Unity clamps or repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _w == 0 || _h == 0 ? default : (Color)_px[Mathf.Clamp(y, 0, _h - 1) * _w + Mathf.Clamp(x, 0, _w - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = c; }
        public Color[] GetPixels() => _px.Select(c => (Color)c).ToArray();
        public Color[] GetPixels(int x, int y, int bw, int bh)
        {
            var r = new Color[bw * bh];
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) r[j * bw + i] = _px[(y + j) * _w + x + i];
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])_px.Clone();
        public void SetPixels(Color[] colors) { if (colors.Length < _px.Length) throw new ArgumentException("Array size must be at least width*height"); for (int i = 0; i < _px.Length; i++) _px[i] = colors[i]; }
        public void SetPixels(int x, int y, int bw, int bh, Color[] colors) { for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) _px[(y + j) * _w + x + i] = colors[j * bw + i]; }
        public void SetPixels32(Color32[] colors) { if (colors.Length < _px.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, _px, _px.Length); }
        /// <summary>
        /// Apply does nothing here because the pixel array is the only store. In Unity it uploads
        /// to the GPU, and makeNoLongerReadable drops the CPU copy, which this stub ignores.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int width, int height) { Alloc(width, height); return true; }
        /// <summary>
        /// Both Reinitialize forms ignore mipChain and leave mipmapCount as it was, unlike Unity,
        /// which sets up the mip chain anew.
        /// </summary>
        public bool Reinitialize(int width, int height, TextureFormat f, bool mipChain) { format = f; Alloc(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        /// <summary>Copies a block of the active render texture (black when none is active: nothing is drawn).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                SetPixel(destX + i, destY + j, src != null ? src.At((int)source.x + i, (int)source.y + j) : new Color32(0, 0, 0, 255));
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Alloc(width, height); this.depth = depth; this.format = format; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// A new texture is always made here and readWrite is ignored, while Unity reuses temporary
        /// textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture rt) { if (rt != null) Destroy(rt); }
        internal Color32 At(int x, int y) => x >= 0 && y >= 0 && x < _w && y < _h ? _px[y * _w + x] : default;
        internal void Fill(Color c) { Color32 k = c; for (int i = 0; i < _px.Length; i++) _px[i] = k; }
    }

    public static class Graphics
    {
        /// <summary>Copies the source pixels into the destination, scaled (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null destination makes this stub return, where Unity draws to the screen, and the
            // source's filterMode is ignored.
            if (source == null || dest == null || source._w == 0 || source._h == 0) return;
            for (int y = 0; y < dest._h; y++) for (int x = 0; x < dest._w; x++)
                dest._px[y * dest._w + x] = source._px[(y * source._h / dest._h) * source._w + x * source._w / dest._w];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new();
        /// <summary>Every shader name is known: the stand-in draws nothing, so each name gets one shader object.</summary>
        public static Shader Find(string name) { if (!known.TryGetValue(name, out var s) || s == null) known[name] = s = new Shader { name = name }; return s; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source.props) props[kv.Key] = kv.Value; mainTextureOffset = source.mainTextureOffset; mainTextureScale = source.mainTextureScale; }
        public Shader shader { get; set; }
        /// <summary>
        /// True only for a name set on this material or on the one it was copied from, while Unity
        /// asks the shader, so shader properties never set still count there.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name);
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetColor(string name, Color c) => props[name] = c;
        public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float f) => props[name] = f;
        public Texture GetTexture(string name) => props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture t) => props[name] = t;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)" };
    }

    public sealed class Mesh : Object
    {
        Vector3[] _v = Array.Empty<Vector3>(), _n = Array.Empty<Vector3>(); Vector2[] _uv = Array.Empty<Vector2>(); Color[] _c = Array.Empty<Color>();
        List<int[]> _sub = new() { Array.Empty<int>() };
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => _v.Length;
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Color[] colors { get => (Color[])_c.Clone(); set => _c = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public int[] triangles { get => _sub.SelectMany(t => t).ToArray(); set { _sub = new() { (int[])value.Clone() }; RecalculateBounds(); } }
        public int subMeshCount { get => _sub.Count; set { while (_sub.Count < value) _sub.Add(Array.Empty<int>()); if (value >= 1 && _sub.Count > value) _sub.RemoveRange(value, _sub.Count - value); } }
        public void SetVertices(List<Vector3> v) => _v = v.ToArray();
        public void SetNormals(List<Vector3> n) => _n = n.ToArray();
        public void SetColors(List<Color> c) => _c = c.ToArray();
        /// <summary>
        /// UV channels other than 0 are dropped here, while Unity stores the other channels too.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _sub[submesh] = (int[])t.Clone(); RecalculateBounds(); }
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero); foreach (var p in _v) b.Encapsulate(p); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (var t in _sub) for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(_v[t[i + 1]] - _v[t[i]], _v[t[i + 2]] - _v[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }
        /// <summary>Tangents only matter to lighting, which the stand-in does not do.</summary>
        public void RecalculateTangents() { }
        internal override Object CloneAsset() { var m = (Mesh)base.CloneAsset(); m._sub = _sub.Select(t => (int[])t.Clone()).ToList(); return m; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class AssetBundle : Object
    {
        /// <summary>Unity's bundle format cannot be read by the stand-in: no bundle loads.</summary>
        public static AssetBundle LoadFromFile(string path) => null;
        public T[] LoadAllAssets<T>() where T : Object => Array.Empty<T>();
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new(Color.white, 0), new(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new(1, 0), new(1, 1) };
        public Color Evaluate(float t)
        {
            static float Lerp<K>(K[] keys, float t, Func<K, float> time, Func<K, float> val)
            {
                if (keys.Length == 0) return 1;
                if (t <= time(keys[0])) return val(keys[0]);
                for (int i = 1; i < keys.Length; i++) if (t <= time(keys[i])) return Mathf.Lerp(val(keys[i - 1]), val(keys[i]), Mathf.InverseLerp(time(keys[i - 1]), time(keys[i]), t));
                return val(keys[keys.Length - 1]);
            }
            return new Color(Lerp(colorKeys, t, k => k.time, k => k.color.r), Lerp(colorKeys, t, k => k.time, k => k.color.g), Lerp(colorKeys, t, k => k.time, k => k.color.b), Lerp(alphaKeys, t, k => k.time, k => k.alpha));
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
}
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Null, Direct3D11, Vulkan }
    public enum AmbientMode { Skybox, Trilight, Flat, Custom }
}
namespace UnityEngine.TextCore.LowLevel { public enum GlyphRenderMode { SDFAA } }
