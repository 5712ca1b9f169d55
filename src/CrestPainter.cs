/*
 * Paints guild crests onto capes and tints equipment for every player, polled from Update every
 * half second, or every frame while any background bake is still running. For each player it reads
 * the ZDO's cape, hood and per-slot tint strings, and on the start menu it reads the character's
 * custom data instead. Cape textures are baked on worker threads. Start queues a job under a
 * string key, and later polls reach Finish, which uploads the pixels into a cached Texture2D. Keys
 * that fail are never retried. Other pieces get a planar UV projection and a crest texture, and
 * Prune frees cached textures whose crest no CrestMark still uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace ValheimNPCs;

internal class CrestPainter : MonoBehaviour
{
    /// <summary>
    /// Harmony field refs read VisEquipment's private item-instance fields by name, giving the live
    /// lists and objects that the game currently shows for each slot.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ShoulderInstances = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestInstances = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegInstances = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> UtilityInstances = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_utilityItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightBackInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftBackInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftBackItemInstance");
    /// <summary>
    /// Reaches the character model held by FejdStartup, so MenuPreview can paint it while there is
    /// no network session.
    /// </summary>
    private static readonly AccessTools.FieldRef<FejdStartup, GameObject> MenuPlayer = AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_playerInstance");
    /// <summary>
    /// Time.time of the next poll. Kick sets it to 0 so the very next Update runs at once.
    /// </summary>
    private static float _next;
    /// <summary>
    /// One-entry cache for HoodHex. While _hoodCrest is still null, a null crest returns "" without
    /// parsing.
    /// </summary>
    private static string _hoodCrest, _hoodHex = "";
    /// <summary>
    /// Finished textures keyed "mirror:&lt;base&gt;|&lt;crest&gt;", "linen|&lt;crest&gt;" or
    /// "&lt;mesh name&gt;|&lt;crest&gt;". Prune relies on the crest following the first '|'.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Baked = new();
    /// <summary>
    /// Pending jobs by the same keys. Any entry makes Baking true.
    /// </summary>
    private static readonly Dictionary<string, Task<Color32[]>> BakeJobs = new();
    /// <summary>
    /// Keys whose bake threw or returned the wrong size. They stay here for the process lifetime,
    /// so the bake methods return null for them at once.
    /// </summary>
    private static readonly HashSet<string> FailedBakes = new();
    /// <summary>
    /// Style-texture bakes are 2048² made of 4×4 copies of a 512² tile.
    /// </summary>
    private const int BakeSize = 2048;
    /// <summary>
    /// LinenBake uses these to map the tile onto the linen cape's style texture.
    /// </summary>
    private const float LinenAspect = 0.45f;
    private const float LinenCenterU = 0.228f;
    private static readonly Rect LinenArea = new(0.0098f, 0.0098f, 0.304f, 0.98f);
    /// <summary>
    /// Side of the non-style mirror and UV bakes, and of every texture read back through Readable.
    /// </summary>
    private const int UvSize = 1024;
    private const float CapeSymbolV = 0.6f; // o símbolo fica um pouco acima do meio da capa
    private const float CapeSymbolScale = 0.82f; // um pouquinho menor que o das flâmulas
    private const float BannerSymbolScale = 1.12f;

    internal static void Kick() => _next = 0f;

    /// <summary>
    /// While Baking is true the time check is skipped, so pending jobs are polled each frame and
    /// their textures reach Finish without waiting half a second.
    /// </summary>
    private void Update()
    {
        // Duas vezes por segundo, ou a cada frame enquanto houver pintura em andamento
        if (Time.time < _next && !Baking) return;
        _next = Time.time + 0.5f;
        GuildCapeMirror.Register(ObjectDB.instance);
        MenuPreview();
        foreach (var p in Player.GetAllPlayers())
        {
            var zdo = p != null ? p.GetComponent<ZNetView>()?.GetZDO() : null;
            string preview = null;
            // The local function closes over preview, which is assigned below before any call. For
            // the local player's previewed slot it returns Looks.PreviewTint instead of the ZDO
            // value. With tinting off, every slot gets "".
            string Hex(string slot) => Looks.TintEnabled
                ? slot == preview ? Looks.PreviewTint : zdo.GetString("vnpc_tint_" + slot, "")
                : "";
            var ve = p != null ? p.GetComponent<VisEquipment>() : null;
            if (zdo == null || ve == null) continue;
            // Only the local player can have a preview slot.
            preview = p == Player.m_localPlayer ? Looks.PreviewSlot(p) : null;
            var cape = zdo.GetString("vnpc_cape", "");
            // Capa de guilda: as bainhas também levam o brasão
            if (cape.Length > 0 && Client.CrestsLoaded)
            {
                var crest = Client.CrestOf(cape);
                // bake: true routes to PaintCape. Each poll calls it, but it returns early once
                // its CrestMark shows the texture is still in place.
                foreach (var go in ShoulderInstances(ve) ?? new List<GameObject>())
                    if (go != null) Paint(go, crest, clothOnly: false, bake: true);
            }
            // Capa de guilda com capuz de mago e sem capacete no zdo: o capuz assume a cor de fundo
            // do brasão. Nos demais capacetes a tinta fica pro próprio capacete.
            var hoodOn = cape.Length > 0 && zdo.GetBool("vnpc_mhood", false)
                && zdo.GetInt(ZDOVars.s_helmetItem, 0) == 0;
            // A guild cape with the mage hood flag and no helmet item in the ZDO makes the hood
            // take the crest's background colour. Otherwise the helmet's own tint applies.
            Tint(hoodOn ? HoodHex(Client.CrestOf(cape)) : Hex("helmet"), HelmetInstance(ve));
            Tint(Hex("chest"), ChestInstances(ve));
            Tint(Hex("legs"), LegInstances(ve));
            // Shoulders only get a tint when no guild cape is set, so the crest texture painted
            // above is not tinted over.
            if (cape.Length == 0) Tint(Hex("shoulder"), ShoulderInstances(ve));
            Tint(Hex("utility"), UtilityInstances(ve));
            // The back-mounted instance shares the hand slot's tint.
            Tint(Hex("right"), RightInstance(ve), RightBackInstance(ve));
            Tint(Hex("left"), LeftInstance(ve), LeftBackInstance(ve));
        }
    }

    // No menu inicial não há zdo: o brasão vem dos dados do personagem
    private static void MenuPreview()
    {
        // Runs only on the start menu, meaning FejdStartup exists and ZNet does not.
        if (FejdStartup.instance == null || ZNet.instance != null) return;
        var go = MenuPlayer(FejdStartup.instance);
        var p = go != null ? go.GetComponent<Player>() : null;
        var ve = go != null ? go.GetComponent<VisEquipment>() : null;
        if (p == null || ve == null) return;
        // An empty or missing "vnpc_crest" value counts as no crest, which leaves the menu cape
        // unpainted.
        string crest = p.m_customData != null && p.m_customData.TryGetValue("vnpc_crest", out var c) && !string.IsNullOrEmpty(c) ? c : null;
        var look = Looks.ShoulderLook(p);
        // Capa de guilda: a bainha também leva o brasão como em jogo
        bool sheath = crest != null && Looks.IsGuildCape(look);
        if (sheath)
            foreach (var inst in ShoulderInstances(ve) ?? new List<GameObject>())
                if (inst != null) Paint(inst, crest, clothOnly: false, bake: true);
        // The hood is only recoloured when the cape is a guild cape carrying a crest.
        if (sheath && Looks.HasMageHood(look))
            Tint(HoodHex(crest), HelmetInstance(ve));
    }

    /// <summary>
    /// Update calls this twice a second per player, so the crest is parsed only when it differs
    /// from the last one seen.
    /// </summary>
    private static string HoodHex(string crest)
    {
        if (crest != _hoodCrest)
        {
            _hoodCrest = crest;
            _hoodHex = ColorUtility.ToHtmlStringRGB(Crest.Parse(crest).Bg);
        }

        return _hoodHex;
    }

    /// <summary>
    /// A null list, as an unfilled slot may give, is skipped. Null entries inside either overload
    /// are skipped too.
    /// </summary>
    private static void Tint(string hex, List<GameObject> list)
    {
        if (list == null) return;
        foreach (var go in list) if (go != null) TintMark.Apply(go, hex);
    }

    private static void Tint(string hex, params GameObject[] list)
    {
        foreach (var go in list) if (go != null) TintMark.Apply(go, hex);
    }

    /// <summary>
    /// True while any bake job exists, finished or not. Update runs each frame until Finish has
    /// removed them all.
    /// </summary>
    internal static bool Baking => BakeJobs.Count > 0;

    /// <summary>
    /// Called on each later request for a pending key. It returns null until the task completes,
    /// and only then removes the job.
    /// </summary>
    private static Texture2D Finish(string key, int size)
    {
        var job = BakeJobs[key];
        if (!job.IsCompleted) return null;
        BakeJobs.Remove(key);
        // A faulted or cancelled task counts as a failure, as does a pixel array that is not
        // size×size. For example, a style mirror bake must return 2048×2048 = 4,194,304 pixels.
        var px = job.Status == TaskStatus.RanToCompletion ? job.Result : null;
        if (px == null || px.Length != size * size)
        {
            FailedBakes.Add(key); // não tenta de novo
            Plugin.Log.LogWarning("Brasão da capa: não deu pra desenhar (" + job.Exception?.GetBaseException().Message + ")");
            return null;
        }
        // Prune only drops textures no CrestMark uses, so Baked can still grow past 8.
        if (Baked.Count >= 8) Prune();
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "ValheimNPCs crest cape", wrapMode = TextureWrapMode.Clamp };
        tex.SetPixels32(px);
        // Builds the mipmaps and marks the texture non-readable, so the CPU copy of the pixels is
        // released after upload.
        tex.Apply(true, true);
        Baked[key] = tex;
        return tex;
    }

    /// <summary>
    /// Bakes the crest into the UV area recorded for a registered cape base. style selects a tiled
    /// 2048² style texture, and otherwise a 1024² copy of the cape cloth is used with the crest
    /// drawn over it.
    /// </summary>
    private static Texture2D MirrorBake(string crest, GuildCapeMirror.Info info, bool style)
    {
        var key = "mirror:" + info.Base + "|" + crest;
        if (Baked.TryGetValue(key, out var done) && done != null) return done;
        // The expected size must match the branch the job took below: 2048 for style, 1024
        // otherwise.
        if (BakeJobs.ContainsKey(key)) return Finish(key, style ? BakeSize : UvSize);
        if (FailedBakes.Contains(key)) return null;
        // The painter delegate and the source texture readback are prepared here on the calling
        // thread. The task only touches arrays and the delegate.
        var sample = Crest.Painter(crest, info.Aspect, CapeSymbolV, CapeSymbolScale, -1);
        var area = info.Area;
        var back = style ? null : Readable(OriginalTexture(GuildCapeMirror.OriginalMeshName(info.Base)), UvSize);
        return Start(key, () =>
        {
            int size = BakeSize;
            Color32[] px;
            if (style)
            {
                // Um bloco de 512² com o brasão, repetido 4×4 na textura de estilo
                var tile = new Color32[512 * 512];
                // Each pixel centre is normalised into the crest area and clamped, so pixels
                // outside the area repeat the edge colour. With area.x=0.25 and width=0.5, x=255
                // gives (255.5/512-0.25)/0.5 ≈ 0.498.
                for (int y = 0; y < 512; y++)
                    for (int x = 0; x < 512; x++)
                        tile[y * 512 + x] = sample(Mathf.Clamp01(((x + 0.5f) / 512f - area.x) / area.width),
                            Mathf.Clamp01(((y + 0.5f) / 512f - area.y) / area.height));
                // Tile row r lands in output row cy*512+r at column cx*512. For example, cy=1,
                // cx=2, r=0 starts at index 512*2048+1024.
                px = new Color32[BakeSize * BakeSize];
                for (int cy = 0; cy < 4; cy++)
                    for (int cx = 0; cx < 4; cx++)
                        for (int r = 0; r < 512; r++)
                            Array.Copy(tile, r * 512, px, (cy * 512 + r) * BakeSize + cx * 512, 512);
            }
            else
            {
                // Sobre o pano original (ou transparente), pinta só a área do brasão com 2 px de folga
                size = UvSize;
                // Without the original cloth the pixels start as all zero, meaning transparent,
                // and only the crest box is drawn.
                px = back ?? new Color32[size * size];
                // The box is the area's pixel bounds plus 2 px, clamped to the texture. For
                // example, xMin=0.1 gives floor(102.4)-2 = 100.
                int x0 = Mathf.Max(0, Mathf.FloorToInt(area.xMin * size) - 2), x1 = Mathf.Min(size - 1, Mathf.CeilToInt(area.xMax * size) + 2);
                int y0 = Mathf.Max(0, Mathf.FloorToInt(area.yMin * size) - 2), y1 = Mathf.Min(size - 1, Mathf.CeilToInt(area.yMax * size) + 2);
                for (int j = y0; j <= y1; j++)
                    for (int i = x0; i <= x1; i++)
                        px[j * size + i] = sample(Mathf.Clamp01(((i + 0.5f) / size - area.x) / area.width),
                            Mathf.Clamp01(((j + 0.5f) / size - area.y) / area.height));
            }
            return px;
        });
    }

    /// <summary>
    /// Used for style-texture capes that have no mirror info. It tiles one 512² crest tile 4×4 like
    /// the style branch of MirrorBake.
    /// </summary>
    private static Texture2D LinenBake(string crest)
    {
        var key = "linen|" + crest;
        if (Baked.TryGetValue(key, out var done) && done != null) return done;
        if (BakeJobs.ContainsKey(key)) return Finish(key, BakeSize);
        if (FailedBakes.Contains(key)) return null;
        var paint = Crest.Painter(crest, LinenAspect, 0.5f, 1f, -1);
        return Start(key, () =>
        {
            var a = LinenArea;
            var tile = new Color32[512 * 512];
            // u from LinenArea's left edge up to LinenCenterU maps to painter u 0 to 0.5, and
            // everything right of the centre repeats u 0.5. x=60 gives (60.5/512-0.0098)/0.2182 ≈
            // 0.497, so 0.248.
            for (int y = 0; y < 512; y++)
                for (int x = 0; x < 512; x++)
                    tile[y * 512 + x] = paint(
                        0.5f * Mathf.Clamp01(((x + 0.5f) / 512f - a.x) / (LinenCenterU - a.x)),
                        Mathf.Clamp01(((y + 0.5f) / 512f - a.y) / a.height));
            var px = new Color32[BakeSize * BakeSize];
            for (int cy = 0; cy < 4; cy++)
                for (int cx = 0; cx < 4; cx++)
                    for (int r = 0; r < 512; r++)
                        Array.Copy(tile, r * 512, px, (cy * 512 + r) * BakeSize + cx * 512, 512);
            return px;
        });
    }

    /// <summary>
    /// Paints the crest by rasterising the mesh's UV triangles. Each covered texel is mapped back
    /// to its 3D position, and the crest is sampled by where that position sits in the mesh bounds.
    /// </summary>
    private static Texture2D UvBake(SkinnedMeshRenderer sk, string crest)
    {
        var shape = ShapeOf(sk);
        if (shape == null) return null;
        // The key uses the renderer's mesh name as is, while ShapeOf strips "(Clone)".
        var key = sk.sharedMesh.name + "|" + crest;
        if (Baked.TryGetValue(key, out var done) && done != null) return done;
        if (BakeJobs.ContainsKey(key)) return Finish(key, UvSize);
        if (FailedBakes.Contains(key)) return null;
        var data = Crest.Parse(crest);
        var paint = Crest.Painter(crest, shape.Aspect, CapeSymbolV, CapeSymbolScale, -1);
        return Start(key, () =>
        {
            // Fundo: o pano original; sem ele, a cor de fundo do brasão
            var px = new Color32[UvSize * UvSize];
            // shape.Original is copied, not reused, so it stays a clean background for later
            // crests on the same mesh.
            if (shape.Original != null) Array.Copy(shape.Original, px, px.Length); else
            {
                var bgc = (Color32)data.Bg;
                for (int i = 0; i < px.Length; i++) px[i] = bgc;
            }
            var b = shape.Box;
            // Só a maior peça da malha recebe o brasão, em ordem decrescente de x
            foreach (var t in Enumerable.Range(0, shape.Tris.Length / 3).Where(t => shape.Main[t]).OrderByDescending(t => shape.Verts[shape.Tris[t * 3]].x + shape.Verts[shape.Tris[t * 3 + 1]].x + shape.Verts[shape.Tris[t * 3 + 2]].x))
            {
                int i0 = shape.Tris[t * 3], i1 = shape.Tris[t * 3 + 1], i2 = shape.Tris[t * 3 + 2];
                Vector2 a = shape.Uvs[i0] * UvSize, bp = shape.Uvs[i1] * UvSize, cp = shape.Uvs[i2] * UvSize;
                // Twice the signed UV area. Its sign cancels in the weights below, so both
                // windings work.
                float area = (bp.x - a.x) * (cp.y - a.y) - (cp.x - a.x) * (bp.y - a.y);
                if (Mathf.Abs(area) < 1e-6f) continue; // triângulo degenerado no UV
                // UV bounding box widened by 1 px and clamped to the texture.
                int x0 = Mathf.Max(0, (int)Mathf.Min(a.x, Mathf.Min(bp.x, cp.x)) - 1), x1 = Mathf.Min(UvSize - 1, (int)Mathf.Max(a.x, Mathf.Max(bp.x, cp.x)) + 1);
                int y0 = Mathf.Max(0, (int)Mathf.Min(a.y, Mathf.Min(bp.y, cp.y)) - 1), y1 = Mathf.Min(UvSize - 1, (int)Mathf.Max(a.y, Mathf.Max(bp.y, cp.y)) + 1);
                for (int yy = y0; yy <= y1; yy++)
                    for (int xx = x0; xx <= x1; xx++)
                    {
                        float x = xx + 0.5f, y = yy + 0.5f;
                        // Barycentric weights of the texel centre. The -0.02 tolerance below also
                        // fills texels just past an edge, which closes seams between neighbouring
                        // triangles.
                        float wa = ((bp.x - x) * (cp.y - y) - (cp.x - x) * (bp.y - y)) / area;
                        float wb = ((cp.x - x) * (a.y - y) - (a.x - x) * (cp.y - y)) / area;
                        float wc = 1f - wa - wb;
                        if (wa < -0.02f || wb < -0.02f || wc < -0.02f) continue; // fora do triângulo, com tolerância de borda
                        Vector3 p = shape.Verts[i0] * wa + shape.Verts[i1] * wb + shape.Verts[i2] * wc;
                        // u runs along the bounds' x and v along the Up axis. FlipV turns v over
                        // when the mesh's UV v grows downward.
                        float u = Mathf.InverseLerp(b.min.x, b.max.x, p.x), v = Mathf.InverseLerp(b.min[shape.Up], b.max[shape.Up], p[shape.Up]);
                        px[yy * UvSize + xx] = paint(u, shape.FlipV ? 1f - v : v);
                    }
            }
            return px;
        });
    }

    /// <summary>
    /// Returns null. PaintCape then leaves its mark unchanged, so a later poll asks again and
    /// reaches Finish.
    /// </summary>
    private static Texture2D Start(string key, Func<Color32[]> work)
    {
        BakeJobs[key] = Task.Run(work);
        return null; // a textura sai no Finish, quando o trabalho terminar
    }
    /// <summary>
    /// Mesh data read once per cape mesh and shared by every UvBake of that mesh.
    /// </summary>
    private sealed class CapeShape
    {
        public Vector3[] Verts;
        public Vector2[] Uvs;
        public int[] Tris;
        public Bounds Box;
        public int Up;
        public bool FlipV; // o V do UV cresce contra o eixo de cima
        public float Aspect; // tamanho nativo da imagem, pra ela não sair achatada
        public bool[] Main; // triângulos da maior ilha da malha
        public Color32[] Original; // pano original, fundo de toda pintura da mesh
    }

    /// <summary>
    /// Keyed by the cleaned mesh name. Null entries record unreadable meshes so they are not read
    /// again.
    /// </summary>
    private static readonly Dictionary<string, CapeShape> Shapes = new();
    /// <summary>
    /// Original mesh mapped to its planar-UV copy, or to null when the original can't be read.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> Projected = new();
    /// <summary>
    /// Keyed by the projected copy, so a renderer already holding that copy is found here directly.
    /// </summary>
    private static readonly Dictionary<Mesh, float> Aspects = new();

    private static CapeShape ShapeOf(SkinnedMeshRenderer sk)
    {
        // The prefab's own mesh is preferred over the renderer's, when one matches the name.
        var name = sk.sharedMesh.name.Replace("(Clone)", "").Trim();
        if (Shapes.TryGetValue(name, out var known)) return known;
        CapeShape shape = null;
        var mesh = Original(name) ?? sk.sharedMesh;
        if (mesh.isReadable && mesh.vertexCount > 0 && mesh.uv.Length == mesh.vertexCount)
        {
            var verts = mesh.vertices;
            var uvs = mesh.uv;
            var box = mesh.bounds;
            // The taller of z and y is taken as up. x is always used as the width.
            int up = box.size.z >= box.size.y ? 2 : 1;
            // Sentido do V: covariância entre a altura do vértice e o v do UV
            double meanH = 0d, meanV = 0d, cov = 0d;
            // The sign of the covariance between vertex height and UV v decides FlipV. A negative
            // value means v falls as the cloth rises.
            for (int i = 0; i < verts.Length; i++)
            {
                meanH += verts[i][up];
                meanV += uvs[i].y;
            }
            meanH /= verts.Length;
            meanV /= verts.Length;
            for (int i = 0; i < verts.Length; i++)
                cov += (verts[i][up] - meanH) * (uvs[i].y - meanV);
            var tris = mesh.triangles;
            // Aspect is width over height clamped to 0.3–2. Width 1 and height 2 give 0.5, while
            // 0.2 and 2 give 0.1, raised to 0.3.
            shape = new CapeShape
            {
                Verts = verts,
                Uvs = uvs,
                Tris = tris,
                Box = box,
                Up = up,
                FlipV = cov < 0d,
                Aspect = Mathf.Clamp(box.size.x / Mathf.Max(0.0001f, box.size[up]), 0.3f, 2f),
                Main = MainPiece(verts, tris),
                Original = Readable(OriginalTexture(name), UvSize)
            };
        }
        else Plugin.Log.LogDebug("Capa da guilda: malha " + name + " não dá pra ler");
        // Unreadable meshes store null, so later calls return null without logging again.
        return Shapes[name] = shape;
    }

    // Maior ilha conexa da malha; vértices na mesma posição (costuras do UV) contam como um só
    private static bool[] MainPiece(Vector3[] verts, int[] tris)
    {
        // Union-find over vertices. Vertex positions equal after rounding to 1e-6 start in the
        // same set, so UV seams don't split a piece. The largest set by triangle count is returned
        // as one flag per triangle.
        var seen = new Dictionary<Vector3, int>();
        var root = new int[verts.Length];
        // Path halving: each step points a node at its grandparent, keeping the trees shallow.
        int Find(int a)
        {
            while (root[a] != a)
            {
                var next = root[root[a]];
                root[a] = next;
                a = next;
            }
            return a;
        }
        for (int i = 0; i < verts.Length; i++)
        {
            var pos = new Vector3(Mathf.Round(verts[i].x * 1e6f), Mathf.Round(verts[i].y * 1e6f), Mathf.Round(verts[i].z * 1e6f));
            if (!seen.TryGetValue(pos, out var first)) seen[pos] = first = i;
            root[i] = first;
        }
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            int r0 = Find(tris[i]), r1 = Find(tris[i + 1]), r2 = Find(tris[i + 2]);
            // r2 is looked up again because it may equal r1, which was just relinked to r0.
            root[r1] = r0;
            root[Find(r2)] = r0;
        }
        var sizes = new Dictionary<int, int>();
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            int r = Find(tris[i]);
            sizes[r] = sizes.TryGetValue(r, out var n) ? n + 1 : 1;
        }
        // An empty triangle list yields an empty mask.
        if (sizes.Count == 0) return new bool[0];
        int main = sizes.OrderByDescending(kv => kv.Value).First().Key;
        var result = new bool[tris.Length / 3];
        for (int t = 0; t < result.Length; t++) result[t] = Find(tris[t * 3]) == main;
        return result;
    }

    /// <summary>
    /// Scans the guild cape looks for the prefab whose main cloth uses this mesh name, and returns
    /// the _MainTex of its first material that has one.
    /// </summary>
    private static Texture OriginalTexture(string meshName)
    {
        foreach (var look in Looks.GuildCapeLooks())
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Looks.CapeBaseOf(look)) : null;
            var cloth = prefab != null ? GuildCapeMirror.MainCloth(prefab) : null;
            if (cloth == null || cloth.sharedMesh.name != meshName) continue;
            var mat = cloth.sharedMaterials.FirstOrDefault(m => m != null && m.HasProperty("_MainTex"));
            return mat != null ? mat.GetTexture("_MainTex") : null;
        }
        return null;
    }

    // Copia a textura pela GPU, já que a original não é legível na CPU
    private static Color32[] Readable(Texture tex, int size)
    {
        // The blit resamples to size×size, so any source resolution comes back as, for example, a
        // 1024² array for UvSize.
        if (tex == null) return null;
        var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        var copy = new Texture2D(size, size, TextureFormat.RGBA32, false);
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            copy.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
            copy.Apply();
            return copy.GetPixels32();
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Capa da guilda: textura original: " + e.Message);
            return null;
        }
        finally
        {
            // Runs on success and failure alike. It restores the active render texture, releases
            // the temporary one and destroys the readback texture.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Object.Destroy(copy);
        }
    }

    private static Mesh Original(string meshName)
    {
        foreach (var look in Looks.GuildCapeLooks())
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Looks.CapeBaseOf(look)) : null;
            var cloth = prefab != null ? GuildCapeMirror.MainCloth(prefab) : null;
            if (cloth != null && cloth.sharedMesh.name == meshName) return cloth.sharedMesh;
        }
        return null;
    }

    // O eixo mais comprido é o de cima; o segundo, o lado
    private static void Axes(Vector3 size, out int up, out int side)
    {
        // The longest axis is up and the second longest is the side. For size (0.2, 1.5, 0.8), up
        // is y and side is z.
        up = size.y >= size.x && size.y >= size.z ? 1 : size.x >= size.z ? 0 : 2;
        side = up == 0 ? (size.y >= size.z ? 1 : 2)
             : up == 1 ? (size.x >= size.z ? 0 : 2)
             : (size.x >= size.y ? 0 : 1);
    }

    /// <summary>
    /// Swaps the renderer's mesh for a copy whose UVs map the side and up axes linearly onto 0–1,
    /// so one crest image spans the piece. The out value is the copy's width/height.
    /// </summary>
    private static bool Project(Renderer r, out float aspect)
    {
        aspect = 1f;
        var sk = r as SkinnedMeshRenderer;
        var filter = sk == null ? r.GetComponent<MeshFilter>() : null;
        var orig = sk != null ? sk.sharedMesh : filter != null ? filter.sharedMesh : null;
        if (orig == null) return false;
        // After the swap the renderer holds the copy, so this lookup hits on repaint and no second
        // projection is made.
        if (Aspects.TryGetValue(orig, out aspect)) return true;
        if (!Projected.TryGetValue(orig, out var proj))
        {
            if (!orig.isReadable)
            {
                Plugin.Log.LogDebug("Brasão: malha " + orig.name + " não dá pra ler; fica sem brasão");
                Projected[orig] = null;
                return false;
            }
            proj = Object.Instantiate(orig);
            proj.name = orig.name + "_crest";
            var verts = orig.vertices;
            // Bounds start at the first vertex with zero size, so the origin is not included
            // unless the mesh reaches it.
            var bounds = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (var v in verts) bounds.Encapsulate(v);
            var size = bounds.size;
            Axes(size, out var up, out var side);
            var uvs = new Vector2[verts.Length];
            for (int i = 0; i < verts.Length; i++)
                uvs[i] = new Vector2((verts[i][side] - bounds.min[side]) / Mathf.Max(0.0001f, size[side]),
                                     (verts[i][up] - bounds.min[up]) / Mathf.Max(0.0001f, size[up]));
            proj.uv = uvs;
            Projected[orig] = proj;
            Aspects[proj] = size[side] / Mathf.Max(0.0001f, size[up]);
        }
        if (proj == null) return false;
        aspect = Aspects[proj];
        if (sk != null) sk.sharedMesh = proj; else filter.sharedMesh = proj;
        return true;
    }

    // clothOnly: só os renderers de pano (Cloth ou material de flâmula); numa peça sem nenhum deles,
    // pinta a peça inteira
    internal static void Paint(GameObject go, string crest, bool clothOnly, bool bake = false)
    {
        // Non-bake pieces keep a CrestMark so repeated calls with the same crest return at once.
        if (bake) { PaintCape(go, crest); return; }
        var mark = go.GetComponent<CrestMark>();
        if (mark != null && mark.Crest == crest) return; // já pintado com este brasão: não refaz (o loop repinta a 2 Hz)
        if (mark == null) mark = go.AddComponent<CrestMark>();
        // Pieces with CrestCloth children use their own texture size, aspect and shape, and are
        // marked only when every emblem and cloth is ready. Otherwise the mark is reset to null so
        // the next call retries.
        var cloths = go.GetComponentsInChildren<CrestCloth>(true);
        if (cloths.Length > 0)
        {
            // Peças com pano e emblemas próprios: só ficam marcadas quando tudo ficou pronto
            bool ready = true;
            foreach (var e in go.GetComponentsInChildren<CrestEmblem>(true)) ready &= e.Show(crest);
            foreach (var c in cloths)
            {
                var renderer = c.GetComponent<Renderer>();
                if (renderer == null) continue;
                var tex = Crest.TextureAsync(crest, c.TexSize, c.Aspect, 0.5f, BannerSymbolScale, c.Shape);
                if (tex == null) { ready = false; continue; }
                // Writing to renderer.material gives this renderer its own material instance.
                var mat = renderer.material;
                mat.SetTexture("_MainTex", tex);
                mat.mainTextureScale = Vector2.one;
                mat.mainTextureOffset = Vector2.zero;
                if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
                if (mat.HasProperty("_Color")) mat.color = Color.white;
            }
            mark.Crest = ready ? crest : null;
            return;
        }
        // The generic path marks first, so renderers whose projection fails are not retried for
        // this crest.
        mark.Crest = crest;
        // Particle renderers are left out by type name.
        var all = go.GetComponentsInChildren<Renderer>(true).Where(r => r.GetType().Name != "ParticleSystemRenderer").ToList();
        // Cloth pieces are those with a Cloth component or a material named with "banner". When
        // clothOnly is set but none match, every renderer is painted.
        var piece = all.Where(r => r.GetComponent("Cloth") != null || r.sharedMaterials.Any(m => m != null && m.name.ToLowerInvariant().Contains("banner"))).ToList();
        foreach (var r in clothOnly && piece.Count > 0 ? piece : all)
        {
            // Each painted renderer also loses its bump map and colour tint, so the crest shows
            // unshaded by them.
            var tex = Project(r, out var aspect) ? Crest.Texture(crest, 512, 512, aspect, 0.5f, BannerSymbolScale, -1) : null;
            if (tex == null) continue;
            foreach (var m in r.materials)
            {
                if (m == null) continue;
                if (m.HasProperty("_MainTex"))
                {
                    m.SetTexture("_MainTex", tex);
                    m.mainTextureScale = Vector2.one;
                    m.mainTextureOffset = Vector2.zero;
                }
                if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
                if (m.HasProperty("_Color")) m.color = Color.white;
            }
        }
    }

    private static void PaintCape(GameObject go, string crest)
    {
        var mark = go.GetComponent<CrestMark>() ?? go.AddComponent<CrestMark>();
        // Skips only while the cloth's material still holds the same baked texture. If that
        // texture is replaced, the cape is painted again.
        if (mark.Crest == crest && mark.Cloth != null && mark.Texture != null && mark.Cloth.sharedMaterial != null
            && mark.Cloth.sharedMaterial.GetTexture(mark.Property) == mark.Texture) return;
        var sk = mark.Cloth != null ? mark.Cloth : GuildCapeMirror.MainCloth(go);
        if (sk == null) return;
        // Capas com textura de estilo levam o brasão na _StyleTex; as demais, na _MainTex
        bool style = sk.sharedMaterials.Any(m => m != null && m.HasProperty("_StyleTex") && m.GetTexture("_StyleTex") != null);
        var info = GuildCapeMirror.InfoOf(sk.sharedMesh);
        // Registered mirror info takes priority. Without it, style capes use the linen bake and
        // the rest use the UV bake.
        var tex = info != null ? MirrorBake(crest, info, style) : style ? LinenBake(crest) : UvBake(sk, crest);
        // Null while a bake runs or after it failed. The mark stays as it was, so later polls
        // check again.
        if (tex == null) return;
        string prop = style ? "_StyleTex" : "_MainTex";
        foreach (var m in sk.materials)
        {
            if (m == null || !m.HasProperty(prop)) continue;
            m.SetTexture(prop, tex);
            if (m.HasProperty("_Color")) m.color = Color.white;
        }
        // These four fields are what the early-return check above compares against.
        mark.Crest = crest;
        mark.Cloth = sk;
        mark.Texture = tex;
        mark.Property = prop;
    }

    // Descarta as texturas cujo brasão nenhuma peça usa mais
    private static void Prune()
    {
        // Keeps each crest that any CrestMark still holds. A key's crest is the text after its
        // first '|', so "linen|X" yields X.
        var keep = new HashSet<string>(Object.FindObjectsByType<CrestMark>(FindObjectsSortMode.None).Select(m => m.Crest));
        foreach (var key in Baked.Keys.ToList())
            if (!keep.Contains(key.Substring(key.IndexOf('|') + 1)))
            {
                if (Baked[key] != null) Object.Destroy(Baked[key]);
                Baked.Remove(key);
            }
    }
}
