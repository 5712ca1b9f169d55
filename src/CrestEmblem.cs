/*
 * Turns an NPC's crest symbol into a thin relief mesh and shows it. Show parses the crest and
 * applies the symbol's mesh with a metal material, or shows Tip when there is no mesh. TryMesh
 * keeps one mesh per symbol in static dictionaries. The first request starts Build on a background
 * task and returns false; a later call collects the finished arrays and creates the Mesh. Build
 * extrudes the 0.5 contour of a height field from Crest.SymbolField, and P maps grid points into
 * local space.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimNPCs
{
    // Emblema de um NPC: o símbolo do crest como escultura plana em alto-relevo, geometria construída por código.
    internal class CrestEmblem : MonoBehaviour
    {
        /// <summary>
        /// Tip is also shown when a build failed or produced no triangles, because both cases cache
        /// a null mesh.
        /// </summary>
        public GameObject Tip; // aparece quando o NPC ainda não tem emblema

        /// <summary>
        /// A null entry records a symbol with no geometry or a failed build, so that symbol is
        /// never built again.
        /// </summary>
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// A job is removed as soon as a call sees it completed, and its result moves to Meshes.
        /// Only TryMesh touches either dictionary.
        /// </summary>
        private static readonly Dictionary<string, Task<Geo>> Jobs = new Dictionary<string, Task<Geo>>();

        private string _symbol;
        private Color _color;
        private bool _set;

        /// <summary>
        /// Returns false while the mesh is still building and leaves the current emblem as it is,
        /// so the caller must try again later. A repeat call with the same symbol and color returns
        /// true without touching any component.
        /// </summary>
        internal bool Show(string crest)
        {
            var data = Crest.Parse(crest);
            string symbol = data.Symbol ?? "";
            if (_set && symbol == _symbol && data.SymColor == _color) return true;
            if (!TryMesh(symbol, out Mesh mesh)) return false;
            _set = true;
            _symbol = symbol;
            _color = data.SymColor;
            GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = GetComponent<MeshRenderer>();
            // A null mesh (no symbol, empty geometry or failed build) hides the renderer, and Tip
            // takes its place.
            r.enabled = mesh != null;
            if (mesh != null) r.sharedMaterial = BannerModels.MetalIn(data.SymColor);
            if (Tip != null) Tip.SetActive(mesh == null);
            return true;
        }

        /// <summary>
        /// Returns true once the answer is known, even if it is a null mesh, and false while a
        /// build is pending.
        /// </summary>
        private static bool TryMesh(string symbol, out Mesh mesh)
        {
            mesh = null;
            if (string.IsNullOrEmpty(symbol)) return true; // sem emblema
            if (Meshes.TryGetValue(symbol, out mesh)) return true;
            if (Jobs.TryGetValue(symbol, out Task<Geo> job))
            {
                if (!job.IsCompleted) return false;
                Jobs.Remove(symbol);
                Geo geo = job.Status == TaskStatus.RanToCompletion ? job.Result : null;
                if (geo == null) Plugin.Log.LogWarning($"Emblema do símbolo {symbol}: {job.Exception?.GetBaseException().Message}");
                else if (geo.V.Length > 0)
                {
                    // Vertices are never shared between triangles, so the count can pass 65535,
                    // the limit of 16-bit indices.
                    mesh = new Mesh { name = "ValheimNPCs_Emblem_" + symbol, indexFormat = IndexFormat.UInt32 };
                    mesh.vertices = geo.V;
                    mesh.normals = geo.N;
                    // Because P mirrors x, u runs opposite to the field's x: field x = 0 gives u =
                    // 1.
                    mesh.uv = geo.V.Select(q => new Vector2(q.x + 0.5f, q.y + 0.5f)).ToArray(); // 0..1
                    mesh.colors = Enumerable.Repeat(Color.white, geo.V.Length).ToArray();
                    mesh.triangles = geo.T;
                    mesh.RecalculateTangents(); // Standard normalmap precisa de tangente — sem isto fica plano
                    mesh.RecalculateBounds();
                }
                Meshes[symbol] = mesh;
                return true;
            }
            Crest.Preload(); // aquece o cache na thread principal
            // Build only fills plain arrays on a pool thread, because Unity's Mesh API has to be
            // used on the main thread.
            Jobs[symbol] = Task.Run(() => Build(symbol));
            return false;
        }

        private sealed class Geo
        {
            public Vector3[] V;
            public Vector3[] N;
            public int[] T;
        }

        // Cada célula do campo de altura vira triângulos no plano da frente e no de trás; a borda do símbolo
        // ganha paredes laterais que ligam os dois planos. Os vértices ficam normalizados em -0.5..0.5.
        private static Geo Build(string symbol)
        {
            // The field has W = G + 1 samples per row and is read row-major as f[y * W + x].
            const int G = 112;
            float[] f = Crest.SymbolField(symbol, G);
            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var t = new List<int>();
            if (f == null) return new Geo { V = new Vector3[0], N = new Vector3[0], T = new int[0] };
            const int W = G + 1;
            // Each triangle gets three new vertices sharing one flat normal. The index order is
            // chosen so the face's cross product points along that normal, whatever order the
            // caller used.
            System.Action<Vector3, Vector3, Vector3, Vector3> tri = (a, b, c, normal) =>
            {
                int i = v.Count;
                v.Add(a); v.Add(b); v.Add(c); nrm.Add(normal); nrm.Add(normal); nrm.Add(normal);
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) >= 0) t.AddRange(new[] { i, i + 1, i + 2 });
                else t.AddRange(new[] { i, i + 2, i + 1 });
            };
            // Emits triangle a, b, c twice: once at zf facing +z and once at zb facing -z.
            System.Action<Vector2, Vector2, Vector2, float, float> quad = (a, b, c, zf, zb) =>
            {
                tri(P(a, zf), P(b, zf), P(c, zf), Vector3.forward);
                tri(P(a, zb), P(b, zb), P(c, zb), Vector3.back);
            };
            // Células inteiramente acima do corte são agrupadas em corridas horizontais; só as demais
            // passam pelo recorte do contorno dentro da célula.
            System.Func<int, int, bool> cheia = (cx, y) => f[y * W + cx] >= 0.5f && f[y * W + cx + 1] >= 0.5f && f[(y + 1) * W + cx + 1] >= 0.5f && f[(y + 1) * W + cx] >= 0.5f;
            const float threshold = 0.5f;
            const float frontZ = 0.04f;
            const float backZ = -0.04f;
            var pts = new List<Vector2>(8);
            var tocado = new List<bool>(8);
            var cantos = new Vector2[4];
            var valores = new float[4];

            for (int py = 0; py < G; py++)
            {
                for (int px = 0; px < G; px++)
                {
                    if (cheia(px, py))
                    {
                        // Example: if cells 10..14 of a row are full, the rectangle spans x
                        // 10..15. px becomes 14, so the loop resumes at 15. Full cells need no
                        // walls, because the contour cannot cross them.
                        int qx = px;
                        while (qx + 1 < G && cheia(qx + 1, py)) qx++;
                        var a = new Vector2(px, py);
                        var b = new Vector2(qx + 1, py);
                        var c = new Vector2(qx + 1, py + 1);
                        var d = new Vector2(px, py + 1);
                        quad(a, b, c, frontZ, backZ);
                        quad(a, c, d, frontZ, backZ);
                        px = qx;
                        continue;
                    }

                    cantos[0] = new Vector2(px, py);
                    cantos[1] = new Vector2(px + 1, py);
                    cantos[2] = new Vector2(px + 1, py + 1);
                    cantos[3] = new Vector2(px, py + 1);
                    valores[0] = f[py * W + px];
                    valores[1] = f[py * W + px + 1];
                    valores[2] = f[(py + 1) * W + px + 1];
                    valores[3] = f[(py + 1) * W + px];
                    pts.Clear(); tocado.Clear();
                    for (int i = 0; i < 4; i++)
                    {
                        int j = (i + 1) % 4;
                        bool inside = valores[i] >= threshold;
                        bool nextInside = valores[j] >= threshold;
                        if (inside) { pts.Add(cantos[i]); tocado.Add(false); }
                        // The two ends of a crossing edge lie on opposite sides of 0.5, so their
                        // values differ and the division is never by zero. Example: going from 0.2
                        // to 0.8 gives t = 0.5, the midpoint of the edge.
                        if (inside != nextInside) { pts.Add(Vector2.Lerp(cantos[i], cantos[j], (threshold - valores[i]) / (valores[j] - valores[i]))); tocado.Add(true); }
                    }
                    // This only happens when every corner is outside. With only corner 0 inside,
                    // pts holds corner 0, the 0-1 crossing and the 3-0 crossing; the fan below
                    // draws that polygon.
                    if (pts.Count < 3) continue;
                    for (int i = 1; i + 1 < pts.Count; i++)
                    {
                        quad(pts[0], pts[i], pts[i + 1], frontZ, backZ);
                    }
                    for (int i = 0; i < pts.Count; i++)
                    {
                        int j = (i + 1) % pts.Count;
                        if (!tocado[i] || !tocado[j]) continue; // não é trecho de contorno
                        // In that example, only the pair from the 0-1 crossing to the 3-0 crossing
                        // forms a wall. The wall joins the front plane to the back plane.
                        Vector3 a1 = P(pts[i], frontZ), b1 = P(pts[j], frontZ), b0 = P(pts[j], backZ), a0 = P(pts[i], backZ);
                        // coord lies within 0..1 of the cell, and it weights the bilinear gradient
                        // below.
                        Vector2 coord = (pts[i] + pts[j]) * 0.5f - cantos[0];
                        // dfx is the change along x and dfy the change along y, so (dfx, dfy) is the
                        // field gradient at the edge midpoint.
                        float dfx = Mathf.Lerp(valores[1] - valores[0], valores[2] - valores[3], coord.y);
                        float dfy = Mathf.Lerp(valores[3] - valores[0], valores[2] - valores[1], coord.x);
                        Vector2 centro = cantos[0] + coord;
                        Vector3 n = Vector3.Cross(b1 - a1, Vector3.forward).normalized;
                        if (Vector3.Dot(n, P(centro - new Vector2(dfx, dfy).normalized * 0.25f, 0) - P(centro, 0)) < 0) n = -n; // voltada para fora do símbolo
                        tri(a1, b1, b0, n);
                        tri(a1, b0, a0, n);
                    }
                }
            }
            return new Geo { V = v.ToArray(), N = nrm.ToArray(), T = t.ToArray() };
        }

        /// <summary>
        /// The 112 here must match G in Build, or the vertices fall outside -0.5..0.5.
        /// </summary>
        private static Vector3 P(Vector2 p, float z)
        {
            // Mirrors x and maps 0..112 to -0.5..0.5, so p.x = 0 becomes 0.5. tri's normal check
            // absorbs the flipped winding.
            return new Vector3(-(p.x / 112f - 0.5f), p.y / 112f - 0.5f, z);
        }
    }
}
