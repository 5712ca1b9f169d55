/*
 * Builds banner pieces at runtime from generated cloth and named model parts. The stand, flag and
 * wall builders each make one holder child under the piece. Cloth or FlagCloth builds a
 * double-sided cloth grid plus a fringe, and ClothObject turns both into a cloth mesh that gets a
 * CrestCloth. Kit merges the named parts into one mesh per material. The stand and flag builders
 * then clear placement flags, remove every existing collider and add their own boxes, while the
 * wall builder sizes and turns everything from the bounds it is given. The static tints, wood UV
 * rectangle and materials are read during each build, so they must be set before any builder runs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNPCs;

// Meshes for the banner models: a standing banner on its pole, a flag on its own
// tall mast with a rope, and a banner hung from a rail on a wall. The cloth is built
// here as real geometry with a fringe; the hardware comes from the model parts.
internal static partial class BannerModels
{
    // Falls back to the shared wood when no dark wood is available.
    private static Material DarkWood => _darkWood != null ? _darkWood : _wood;

    /// <summary>
    /// Adds an emblem child at center, scaled so one unit spans the ring's diameter (radius 0.186
    /// gives scale 0.372). Its MeshFilter is left without a mesh here, its metal renderer starts
    /// hidden, and the tip object from the caller's Kit is handed to its CrestEmblem.
    /// </summary>
    private static void Emblem(Transform holder, Vector3 center, float ringRadius, GameObject tip)
    {
        var em = new GameObject("Emblem");
        em.transform.SetParent(holder, false);
        em.transform.localPosition = center;
        em.transform.localScale = Vector3.one * ringRadius * 2f;
        em.AddComponent<MeshFilter>();
        var r = em.AddComponent<MeshRenderer>();
        r.sharedMaterial = _metal;
        // Starts hidden.
        r.enabled = false;
        em.AddComponent<CrestEmblem>().Tip = tip;
    }

    /// <summary>
    /// All generated geometry goes under this one child. With worldPositionStays false it starts at
    /// the piece's local origin, and BuildWall moves and turns it afterwards.
    /// </summary>
    private static Transform Holder(GameObject go)
    {
        var h = new GameObject("ValheimNPCs_Model").transform;
        h.SetParent(go.transform, false);
        return h;
    }

    private static Color _woodTint = Color.white;         // tint on the wood
    private static Color _clothTint = Color.white;        // tint on the cloth

    // The whole texture.
    private static readonly Rect FullUv = new Rect(0, 0, 1, 1);
    /// <summary>
    /// Sub-rectangle of the wood texture that Kit.Into squeezes part UVs into; it defaults to the
    /// whole texture.
    /// </summary>
    private static Rect _woodUv = FullUv;

    // Tinted materials by colour.
    private static readonly Dictionary<Color32, Material> Painted = new();

    /// <summary>
    /// V, N and Uv are parallel per-vertex arrays, and Idx holds triangle indices into them, which
    /// Kit.Add offsets when it merges parts.
    /// </summary>
    private class ModelPart
    {
        public Vector3[] V, N;
        public Vector2[] Uv;
        public int[] Idx;
    }

    /// <summary>
    /// Collects transformed copies of any number of parts into one vertex and triangle list, so
    /// each material ends up as a single mesh. Add calls chain, and Into is called once at the end.
    /// </summary>
    private class Kit
    {
        private readonly List<Vector3> _v = new(), _n = new();
        private readonly List<Vector2> _uv = new();
        private readonly List<int> _t = new();

        internal Kit Add(string part, Matrix4x4 m)
        {
            var p = Model(part);
            // A missing part is skipped and the kit is returned unchanged, so a chain of Add calls
            // carries on; if nothing was added, Into later returns null.
            if (p == null)
            {
                return this;
            }

            // Shifts this part's indices past the vertices already collected. After a 40-vertex
            // part, this part's local index 3 becomes 43.
            var baseIndex = _v.Count;
            // Normals transform by the inverse transpose: still vertical under a
            // mirror or a squash.
            var nm = m.inverse.transpose;
            for (var a = 0; a < p.V.Length; a++)
            {
                _v.Add(m.MultiplyPoint3x4(p.V[a]));
                _n.Add(nm.MultiplyVector(p.N[a]).normalized);
                _uv.Add(p.Uv[a]);
            }

            foreach (var a in p.Idx)
            {
                _t.Add(baseIndex + a);
            }

            return this;
        }

        /// <summary>
        /// The identity matrix places the part exactly as it is stored.
        /// </summary>
        internal Kit Add(string part) => Add(part, Matrix4x4.identity);

        internal GameObject Into(Transform holder, string name, Material mat, Color tint, Rect area)
        {
            // With nothing added no object is made. The Tip results in BuildStand and BuildFlag go
            // straight to Emblem, so an absent tip part leaves the emblem's Tip null.
            if (_v.Count == 0)
            {
                return null;
            }

            var mesh = new Mesh { name = "ValheimNPCs_Banner" + name };
            // 16-bit indices cannot address more than 65535 vertices, so large merged meshes
            // switch to 32-bit indices.
            if (_v.Count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            mesh.SetVertices(_v);
            mesh.SetNormals(_n);
            // The tint is written into the colour of every vertex, not set on the material.
            mesh.SetColors(Enumerable.Repeat(tint, _v.Count).ToList());
            // Maps each part UV into the given area. For example, (0.5, 0.5) into the area (0.25,
            // 0, 0.5, 0.5) gives (0.5, 0.25).
            mesh.SetUVs(0, _uv.Select(t => new Vector2(area.x + (t.x * area.width),
                                                       area.y + (t.y * area.height))).ToList());
            mesh.SetTriangles(_t, 0);
            // Tangents are derived from the normals and UVs, so those must be set before this
            // call.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var go = new GameObject(name);
            go.transform.SetParent(holder, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }
    }

    /// <summary>
    /// Fringe along a cloth edge: a short hanging quad at each edge point and a thin
    /// band joining it to the next, each written for both faces.
    /// </summary>
    private static List<int> Fringe(List<Vector3> v, List<Vector2> uv, List<Vector3> edge,
                                    List<Vector2> edgeUv, List<Vector3> hang)
    {
        // Only the fringe triangle indices are returned. Vertices and UVs go onto the caller's own
        // lists, so these indices already point into the cloth's vertex list.
        var t = new List<int>();
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub)
        {
            // Front, then the same four corners restated for the back.
            var s = v.Count;
            // Eight vertices per quad. Slots 0–3 form the front with winding (0,1,2)(0,2,3); slots
            // 4–7 repeat the corners with the reverse winding, so the quad shows from both sides
            // even with back faces culled. ua goes on a and d, ub on b and c.
            v.AddRange(new[] { a, b, c, d, a, b, c, d });
            uv.AddRange(new[] { ua, ub, ub, ua, ua, ub, ub, ua });
            t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3,
                               s + 4, s + 6, s + 5, s + 4, s + 7, s + 6 });
        }

        for (var a = 0; a < edge.Count; a++)
        {
            var p = edge[a];
            // The strand's width follows the line between its two neighbours, clamped at the ends
            // so the first point uses edge[1] − edge[0]. Normalised and scaled by 0.005, this
            // gives a 1 cm strand lying along the edge.
            var halfWidth = (edge[Mathf.Min(a + 1, edge.Count - 1)] - edge[Mathf.Max(a - 1, 0)]).normalized * 0.005f;
            // Each tassel is 85% to 115% of its hang vector. The Perlin noise sampled at a × 0.7
            // makes neighbouring lengths differ smoothly, and the result is the same on every
            // build.
            var tassel = hang[a] * (0.85f + (0.3f * Mathf.PerlinNoise(a * 0.7f, 0.3f)));
            // Both UVs are edgeUv[a], so the whole strand takes the cloth colour from one spot on
            // the edge.
            Quad(p - halfWidth, p + halfWidth, p + halfWidth + tassel, p - halfWidth + tassel, edgeUv[a], edgeUv[a]);
            if (a + 1 < edge.Count)
            {
                var c = edge[a + 1];
                // The band joining this point to the next reaches from 30% of thick above the edge
                // line to a full thick below it along the hang direction, about 1.56 cm deep.
                // Because it links consecutive points, it also turns the corners of the flag's
                // edge path.
                var thick = hang[a].normalized * 0.012f;
                Quad(p - (thick * 0.3f), c - (thick * 0.3f), c + thick, p + thick,
                     edgeUv[a], edgeUv[a + 1]);
            }
        }

        return t;
    }

    // The cloth mesh: the fringe goes on a second submesh with the gold cloth
    // material when there is one.
    private static GameObject ClothObject(Transform holder, string name, List<Vector3> verts,
                                          List<Vector2> uvs, List<int> cloth, List<int> fringe)
    {
        var mesh = new Mesh { name = name };
        if (verts.Count > 65000)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        mesh.SetVertices(verts);
        mesh.SetColors(Enumerable.Repeat(_clothTint, verts.Count).ToList());
        mesh.SetUVs(0, uvs);
        // The fringe gets its own submesh only when a gold cloth material exists. Otherwise its
        // vertices stay in the mesh but no triangle uses them, so no fringe is drawn.
        var trimmed = _goldCloth != null && fringe.Count > 0;
        mesh.subMeshCount = trimmed ? 2 : 1;
        mesh.SetTriangles(cloth, 0);
        if (trimmed)
        {
            mesh.SetTriangles(fringe, 1);
        }

        // Normals come from the triangles. Each face has its own vertices, so front and back get
        // opposite normals instead of an averaged one.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        var go = new GameObject("Cloth");
        go.transform.SetParent(holder, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Material order follows the submesh order: cloth for submesh 0, gold for the fringe in
        // submesh 1.
        go.AddComponent<MeshRenderer>().sharedMaterials = trimmed
            ? new[] { _cloth, _goldCloth }
            : new[] { _cloth };
        return go;
    }

    // The flag: a double-sided grid beside the mast, fringed on its three free edges.
    private static void FlagCloth(Transform holder)
    {
        var V = new List<Vector3>();
        var Uv = new List<Vector2>();
        var Tr = new List<int>();

        // Each face is a 17 × 27 vertex grid (459 vertices), giving 918 for both faces before the
        // fringe is appended.
        for (var side = 0; side < 2; side++)
        {
            var st = V.Count;
            // The back face sits 6 mm behind the front so the two faces do not fight in depth.
            float z = side == 0 ? 0f : -0.006f;
            for (var r = 0; r <= 16; r++)
            {
                for (var c = 0; c <= 26; c++)
                {
                    float x = c / 26f, hv = r / 16f;
                    // x runs from 0.14 to 0.14 + FlagW, leaving a 0.14 gap on the mast side; y
                    // runs from FlagTop down FlagH.
                    V.Add(new Vector3(0.14f + (x * FlagW), FlagTop - (hv * FlagH), z));
                    // The faces take opposite U so the image is not mirrored when seen from the
                    // far side.
                    Uv.Add(new Vector2(side == 0 ? 1f - x : x, 1f - hv));
                }
            }

            for (var r = 0; r < 16; r++)
            {
                for (var c = 0; c < 26; c++)
                {
                    // Rows are 27 vertices apart, so i + 1 is to the right, i + 27 below and i +
                    // 28 below-right.
                    var i = st + (r * 27) + c;
                    if (side == 0)
                    {
                        Tr.AddRange(new[] { i, i + 1, i + 27, i + 1, i + 28, i + 27 });
                    }
                    else
                    {
                        // Reverse winding for the back face, matching its mirrored side.
                        Tr.AddRange(new[] { i, i + 27, i + 1, i + 1, i + 27, i + 28 });
                    }
                }
            }
        }

        // The fringe runs along the top, the free end and the bottom.
        var edge = new List<Vector3>();
        var edgeUv = new List<Vector2>();
        var hang = new List<Vector3>();
        void Edge(float x, float y, Vector3 dir)
        {
            edge.Add(new Vector3(x, y, 0f));
            // Maps an edge point back into the front face's UVs, using the same 1 − x mirror. The
            // corner (0.14, FlagTop) gives U 1, V 1.
            edgeUv.Add(new Vector2(1f - ((x - 0.14f) / FlagW), 1f - ((FlagTop - y) / FlagH)));
            hang.Add(dir);
        }

        const float step = 0.035f;
        // x0 starts 0.1 beyond the cloth's mast-side edge at 0.14, so the top and bottom fringes
        // stop short of the mast. x1 is the free end.
        const float x0 = 0.24000001f, x1 = 0.14f + FlagW;
        // The three runs go along the top toward the free end, down the free end, then back along
        // the bottom, making one continuous edge path for Fringe.
        for (var x = x0; x <= x1; x += step)
        {
            // Top tassels point upward, those on the free end outward, and those on the bottom
            // downward.
            Edge(x, FlagTop, new Vector3(0.01f, 0.14f, 0f));
        }
        for (var h = FlagTop; h >= FlagTop - FlagH; h -= step)
        {
            Edge(x1, h, new Vector3(0.16f, -0.02f, 0f));
        }
        for (var x = x1; x >= x0; x -= step)
        {
            Edge(x, FlagTop - FlagH, new Vector3(0.01f, -0.16f, 0f));
        }

        var go = ClothObject(holder, "ValheimNPCs_FlagCloth", V, Uv, Tr,
                             Fringe(V, Uv, edge, edgeUv, hang));
        var cloth = go.AddComponent<CrestCloth>();
        cloth.Aspect = 1.5714287f; cloth.Shape = 0; cloth.Flag = true;
        // For the flag, CrestCloth measures each vertex by (x − Root) / Length, which is 0 at the
        // mast-side edge and 1 at the free end. Range 160 is the camera distance within which it
        // animates.
        cloth.Root = 0.14f; cloth.Length = FlagW; cloth.TexSize = 1024;
        cloth.Range = 160f;
    }

    // A double-sided banner cloth hanging from its top edge, its bottom edge shaped
    // by the cut, fringed along the bottom.
    private static void Cloth(Transform holder, float width, float height, float top, float z,
                              System.Func<float, float> cut, int shape, float x0 = 0f)
    {
        var V = new List<Vector3>();
        var Uv = new List<Vector2>();
        var Tr = new List<int>();

        for (var side = 0; side < 2; side++)
        {
            var st = V.Count;
            float faceZ = side == 0 ? 0f : -0.004f;
            // Each face is a 23 × 13 vertex grid, 23 rows down and 13 columns across.
            for (var r = 0; r <= 22; r++)
            {
                for (var c = 0; c <= 12; c++)
                {
                    float x = c / 12f, hv = r / 22f;
                    // The column's bottom height is top − height + cut(x). The rows are spread
                    // evenly from top down to it, so a raised hem squeezes the column rather than
                    // clipping it.
                    float low = top - height + cut.Invoke(x);
                    float h = Mathf.Lerp(top, low, hv);
                    // Columns are centred on x0: column 0 sits at x0 − width/2 and column 12 at x0
                    // + width/2.
                    V.Add(new Vector3(x0 + ((x - 0.5f) * width), h, z + faceZ));
                    // V is the height above the uncut bottom divided by height. The texture keeps
                    // a fixed scale, and the part of the image below the hem is simply left
                    // unused.
                    Uv.Add(new Vector2(side == 0 ? 1f - x : x, (h - (top - height)) / height));
                }
            }

            for (var r = 0; r < 22; r++)
            {
                for (var c = 0; c < 12; c++)
                {
                    var i0 = st + (r * 13) + c;
                    // i3 = i0 + 13 is the vertex below and i4 the one below-right, since rows are
                    // 13 apart.
                    int i1 = i0, i2 = i0 + 1, i3 = i0 + 12 + 1, i4 = i0 + 12 + 2;
                    if (side == 0)
                    {
                        Tr.AddRange(new[] { i1, i2, i3, i2, i4, i3 });
                    }
                    else
                    {
                        Tr.AddRange(new[] { i1, i3, i2, i2, i3, i4 });
                    }
                }
            }
        }

        // The fringe, a step along the cloth's bottom edge per vertex.
        var edge = new List<Vector3>();
        var edgeUv = new List<Vector2>();
        var hang = new List<Vector3>();
        // Steps of 0.016 / width in x give one strand per 1.6 cm. For width 1.1 that is about 69
        // points, from x = 0 to just under 1.
        for (float x = 0f; x <= 1.0001f; x += 0.016f / width)
        {
            edge.Add(new Vector3(x0 + ((x - 0.5f) * width), top - height + cut.Invoke(x), z));
            // V = cut(x) / height matches the grid's V on the hem.
            edgeUv.Add(new Vector2(1f - x, cut.Invoke(x) / height));
            hang.Add(new Vector3(0f, -0.075f, 0f));
        }

        var go = ClothObject(holder, "ValheimNPCs_BannerCloth", V, Uv, Tr,
                             Fringe(V, Uv, edge, edgeUv, hang));
        var cloth = go.AddComponent<CrestCloth>();
        // CrestCloth uses Top and Height to make the ripple grow toward the hem, scaling it by
        // ((Top − y) / Height)².
        cloth.Aspect = width / height; cloth.Shape = shape; cloth.Top = top; cloth.Height = height;
    }

    // The banner built standing: the cloth hangs below the top of its pole.
    internal static void BuildStand(GameObject go)
    {
        var h = Holder(go);
        const float bannerTop = StandHeight - 0.32f;
        const float bannerH = 1.9f;
        //  the bottom edge rises toward the middle.
        Cloth(h, 1.1f, bannerH, bannerTop, 0.105000004f, x => (1 - Mathf.Abs((x * 2f) - 1f)) * bannerH * 0.2f, 2);

        new Kit().Add("stand.wood").Into(h, "Wood", DarkWood, _woodTint, _woodUv);
        new Kit().Add("stand.metal").Into(h, "Metal", _metal, Color.white, FullUv);
        new Kit().Add("stand.gold").Into(h, "Gold", _gold, Color.white, FullUv);
        var tip = new Kit().Add("stand_tip.gold").Into(h, "Tip", _gold, Color.white, FullUv);
        Emblem(h, new Vector3(0f, 3.7800002f, 0f), 0.186f, tip);

        Grounded(go);
        // The search includes inactive children and the piece itself. DestroyImmediate removes
        // them at once, before the replacement boxes are added.
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            Object.DestroyImmediate(c);
        }

        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1.7f, 0f);
        box.size = new Vector3(0.18f, StandHeight, 0.18f);

        // Its own box over the fabric, 0.1 forward off the pole.
        var cl = new GameObject("ClothCollider");
        cl.transform.SetParent(go.transform, false);
        // The cloth box takes the piece's layer so it is hit like the piece's own collider.
        cl.layer = go.layer;
        var cb = cl.AddComponent<BoxCollider>();
        // Centred halfway down the cloth (bannerTop − 0.95) and 0.1 forward, matching the 1.1 ×
        // 1.9 cloth.
        cb.center = new Vector3(0f, bannerTop - (bannerH * 0.5f), 0.1f);
        cb.size = new Vector3(1.1f, bannerH, 0.04f);
    }

    // The banner built flying, on its own mast.
    internal static void BuildFlag(GameObject go)
    {
        var h = Holder(go);
        FlagCloth(h);
        new Kit().Add("flag.wood").Into(h, "Wood", DarkWood, _woodTint, _woodUv);
        new Kit().Add("flag.metal").Into(h, "Metal", _metal, Color.white, FullUv);
        new Kit().Add("flag.gold").Into(h, "Gold", _gold, Color.white, FullUv);
        new Kit().Add("flag.rope").Into(h, "Rope", _wood, _woodTint, _woodUv);
        var tip = new Kit().Add("flag_tip.gold").Into(h, "Tip", _gold, Color.white, FullUv);
        Emblem(h, new Vector3(0f, 10.54f, 0f), 0.356f, tip);

        Grounded(go);
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            Object.DestroyImmediate(c);
        }

        // The mast and its foot.
        var box = go.AddComponent<BoxCollider>();
        // The mast box spans 0 to FlagPole, and the foot box spans 0 to 0.72 at 1.1 wide.
        box.center = new Vector3(0f, FlagPole * 0.5f, 0f);
        box.size = new Vector3(0.3f, FlagPole, 0.3f);
        var foot = go.AddComponent<BoxCollider>();
        foot.center = new Vector3(0f, 0.36f, 0f);
        foot.size = new Vector3(1.1f, 0.72f, 1.1f);
    }

    /// <summary>
    /// The wall build: dark wood rod along the top, metal rings along it, gold
    /// fittings at its ends, the cloth hanging below.
    /// </summary>
    internal static void BuildWall(GameObject go, Bounds b)
    {
        // When the bounds are deeper in z than in x, the holder is turned 90° and the depth is
        // used as the width.
        var sideways = b.size.z > b.size.x;
        // The width is clamped to 0.8–2: bounds 3 wide give 2, and 0.5 wide give 0.8.
        var width = Mathf.Clamp(sideways ? b.size.z : b.size.x, 0.8f, 2f);
        var plate = b.max.y;
        var drop = b.min.y;

        var h = Holder(go);
        // The holder is centred on the bounds horizontally only; heights use b.max.y and b.min.y
        // directly.
        h.localPosition = new Vector3(b.center.x, 0f, b.center.z);
        if (sideways)
        {
            h.localRotation = Quaternion.Euler(0f, 90f, 0f);
        }

        float west = -width * 0.5f, east = width * 0.5f;
        // The cloth spans from 0.3 inside the west end to 0.08 inside the east end, so it is
        // off-centre on the rod. At width 1, eyeW = −0.2 and eyeE = 0.42, giving a 0.62-wide cloth
        // centred at 0.11.
        float eyeW = west + 0.3f, eyeE = east - 0.08f;
        float cord = plate - 0.04f;

        float railFrom = west + 0.03f;
        // The rod part starts at railFrom, and its x scale is the rod length, width − 0.03.
        var kit = new Kit().Add("wall_rod.wood", Matrix4x4.TRS(
            new Vector3(railFrom, cord, 0f), Quaternion.identity,
            new Vector3(east - west - 0.03f, 1f, 1f)));

        var iron = new Kit().Add("wall_fixed.metal", Matrix4x4.Translate(new Vector3(west, cord, 0f)));
        var brass = new Kit()
            .Add("wall_fixed.gold", Matrix4x4.Translate(new Vector3(west, cord, 0f)))
            .Add("wall_finial.gold", Matrix4x4.Translate(new Vector3(east, cord, 0f)));

        // Six rings spread along the rod.
        const int rings = 6;
        for (var a = 0; a < rings; a++)
        {
            // a / 5 steps through 0, 0.2 … 1, so the first and last rings sit 0.02 inside the
            // cloth's ends.
            float x = Mathf.Lerp(eyeW + 0.02f, eyeE - 0.02f, a / (float)(rings - 1));
            iron.Add("ring_x.metal", Matrix4x4.Translate(new Vector3(x, cord, 0f)));
        }

        // The cloth hangs from just below the rod down to the bottom of the bounds.
        var clothTop = cord - 0.04f;
        // The cloth is at least 0.8 tall, so it can hang below b.min.y when the bounds are short.
        float clothH = Mathf.Max(0.8f, clothTop - drop);
        Cloth(h, eyeE - eyeW, clothH, clothTop, 0.035f,
              x => Mathf.Abs((x * 2f) - 1f) * clothH * 0.18f, 1,
              (eyeW + eyeE) * 0.5f);

        kit.Into(h, "Wood", DarkWood, _woodTint, _woodUv);
        iron.Into(h, "Metal", _metal, Color.white, FullUv);
        brass.Into(h, "Gold", _gold, Color.white, FullUv);
    }

    /// <summary>Clears the piece's placement restrictions.</summary>
    private static void Grounded(GameObject go)
    {
        // Pieces without a Piece component are left as they are.
        var p = go.GetComponent<Piece>();
        if (p == null)
        {
            return;
        }

        p.m_notOnFloor = false;
        p.m_inCeilingOnly = false;
        p.m_notOnWood = false;
        p.m_notOnTiltingSurface = false;
        p.m_groundPiece = false;
        p.m_groundOnly = false;
    }

    /// <summary>A small drawn icon: 2 the flag, 1 the standing banner, else the wall banner.</summary>
    internal static Sprite Icon(int kind)
    {
        // Row-major buffer with row 0 at the bottom, as SetPixels expects, so v grows upward.
        var px = new Color[64 * 64];
        var wood = new Color(0.45f, 0.3f, 0.16f, 1f);
        var gold = new Color(0.85f, 0.68f, 0.25f, 1f);
        var red = new Color(0.62f, 0.12f, 0.1f, 1f);
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                // Each pixel is sampled at its centre.
                float u = (x + 0.5f) / 64f, v = (y + 0.5f) / 64f;
                var c = Color.clear;
                // Later tests overwrite earlier ones, so the cloth is drawn over the mast and the
                // diamond over the cloth.
                if (kind == 2)
                {
                    // Mast, foot, tip and a waving cloth with a gold diamond.
                    if (Mathf.Abs(u - 0.2f) < 0.03f && v < 0.93f)
                    {
                        c = wood;
                    }
                    if (v < 0.07f && Mathf.Abs(u - 0.2f) < 0.12f)
                    {
                        c = wood;
                    }
                    if (v >= 0.93f && v < 0.99f && Mathf.Abs(u - 0.2f) < ((0.99f - v) * 0.7f) + 0.01f)
                    {
                        c = gold;
                    }
                    var wave = Mathf.Sin(u * 9f) * 0.03f;
                    if (u > 0.24f && u < 0.95f && v < 0.9f + wave && v > 0.5f + wave)
                    {
                        c = red;
                    }
                    // The diamond is drawn only where red cloth was already painted, and it
                    // follows the wave.
                    if (c == red && Mathf.Abs(u - 0.6f) + Mathf.Abs(v - 0.7f - wave) < 0.1f)
                    {
                        c = gold;
                    }
                }
                else if (kind == 1)
                {
                    // Pole, cross bar, tip and a cloth notched from below.
                    if (Mathf.Abs(u - 0.5f) < 0.035f && v < 0.9f)
                    {
                        c = wood;
                    }
                    if (Mathf.Abs(v - 0.8f) < 0.025f && Mathf.Abs(u - 0.5f) < 0.33f)
                    {
                        c = wood;
                    }
                    if (v >= 0.9f && v < 0.99f && Mathf.Abs(u - 0.5f) < (0.99f - v) * 0.6f)
                    {
                        c = gold;
                    }
                    // The notch peaks at 0.14 at u = 0.5, so the cloth's bottom edge is 0.34 in
                    // the middle and 0.2 at the sides.
                    var notch = (1f - Mathf.Abs((((u - 0.2f) / 0.6f) * 2f) - 1f)) * 0.14f;
                    if (u > 0.2f && u < 0.8f && v < 0.77f && v > 0.2f + notch)
                    {
                        c = red;
                    }
                }
                else
                {
                    // Rod, gold ends and a cloth pointed at the bottom.
                    if (Mathf.Abs(v - 0.88f) < 0.03f && Mathf.Abs(u - 0.5f) < 0.4f)
                    {
                        c = wood;
                    }
                    if (Mathf.Abs(v - 0.88f) < 0.05f && Mathf.Abs(Mathf.Abs(u - 0.5f) - 0.42f) < 0.04f)
                    {
                        c = gold;
                    }
                    // Here the offset is zero at the centre, so the bottom reaches 0.06 in the
                    // middle and 0.2 at the sides.
                    var point = Mathf.Abs((((u - 0.2f) / 0.6f) * 2f) - 1f) * 0.14f;
                    if (u > 0.2f && u < 0.8f && v < 0.85f && v > 0.06f + point)
                    {
                        c = red;
                    }
                }

                // A gold diamond in the middle of the banners' cloth.
                if (kind != 2 && c == red && Mathf.Abs(u - 0.5f) < 0.09f && Mathf.Abs(v - 0.5f) < 0.09f &&
                    Mathf.Abs(u - 0.5f) + Mathf.Abs(v - 0.5f) < 0.11f)
                {
                    c = gold;
                }

                px[(y * 64) + x] = c;
            }
        }

        // The texture has no mipmaps, so the icon is sampled only at full size.
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "ValheimNPCs banner icon" };
        tex.SetPixels(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }
}
