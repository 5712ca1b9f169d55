// Stand-in for the game Valheim (the look of the few prefabs whose meshes and materials the plug-in reads: the capes'
// cloth, the banner's pole and cloth, the wood pole's and iron grate's material). Made in code; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public static class Models
{
    /// A material whose _MainTex is a small texture of one colour (the pixels are kept) and _Color white.
    static Material Material(string name, Color color)
    {
        var tex = new Texture2D(16, 16) { name = name + "_d" }; var px = new Color[256];
        for (int i = 0; i < px.Length; i++) px[i] = color;
        tex.SetPixels(px); tex.Apply();
        var mat = new Material(Shader.Find("Custom/Piece")) { name = name };
        mat.SetTexture("_MainTex", tex); mat.color = Color.white;
        return mat;
    }

    /// A cloth under the parent: a skinned 5x5 grid hanging from its top edge (x side, y up; u runs with -x, v with y),
    /// with a Cloth and its own material (named after the parent).
    public static void Cloth(Transform parent, Color color, Vector3 bottom, float width, float height)
    {
        var go = new GameObject("cloth"); go.transform.SetParent(parent, false);
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        for (int y = 0; y <= 4; y++) for (int x = 0; x <= 4; x++) { v.Add(bottom + new Vector3(width / 2f - x * width / 4f, y * height / 4f, 0f)); uv.Add(new Vector2(x / 4f, y / 4f)); }
        for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) { int i = y * 5 + x; t.AddRange(new[] { i, i + 5, i + 1, i + 1, i + 5, i + 6 }); }
        var mesh = new Mesh { name = parent.name + "_cloth" }; mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
        var sk = go.AddComponent<SkinnedMeshRenderer>(); sk.sharedMesh = mesh; sk.sharedMaterial = Material(parent.name + "_mat", color);
        go.AddComponent<Cloth>();
    }

    /// A solid part under the parent: a box mesh (MeshFilter + MeshRenderer) with a material of that name.
    public static void Solid(Transform parent, string material, Color color, Vector3 center, Vector3 size)
    {
        var go = new GameObject("model"); go.transform.SetParent(parent, false);
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        for (int i = 0; i < 8; i++) { v.Add(center + Vector3.Scale(size / 2f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))); uv.Add(new Vector2(i & 1, (i >> 1) & 1)); }
        foreach (var f in new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }) t.Add(f);
        var mesh = new Mesh { name = parent.name + "_mesh" }; mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = Material(material, color);
    }
}
