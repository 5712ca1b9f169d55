using System.Collections.Generic;
using System.Linq;
using System;
using BepInEx;
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using BepInEx.Configuration;

// Modelos do estandarte: o material do estandarte vanilla, o do wood_pole e o do
// iron_grate (o que não está na neve) são clonados e repintados em cor chapada.
namespace ValheimNPCs;

internal static partial class BannerModels
{
  private static Material _wood, _darkWood, _metal, _gold, _cloth, _metalSrc, _goldCloth;
  private static Dictionary<string, ModelPart> _parts;
  internal const float StandHeight = 3.4f;
  internal const float FlagPole = 10f;
  private const float FlagW = 4.4f;
  private const float FlagH = 2.8f;
  private const float FlagTop = 9.45f;

  // Pega o estandarte e o ferro do jogo e faz uma copia (uma por cor) bem pintada.
  internal static void Grab(ZNetScene zns, GameObject vanillaBanner)
  {
    List<Renderer> vRend = vanillaBanner != null
        ? vanillaBanner.GetComponentsInChildren<Renderer>(true)
            .Where(r => r.sharedMaterial != null).ToList()
        : new List<Renderer>();
    // The order of preference is a Cloth component, then a skinned renderer, then a material named
    // banner or cloth.
    Renderer cloth = vRend.FirstOrDefault(r => r.GetComponent("Cloth") != null)
        ?? vRend.FirstOrDefault(r => r is SkinnedMeshRenderer)
        ?? vRend.FirstOrDefault(r => r.sharedMaterial.name.ToLowerInvariant().Contains("banner"
            ) || r.sharedMaterial.name.ToLowerInvariant().Contains("cloth"));
    if (_cloth == null && cloth != null) _cloth = cloth.sharedMaterial;
    if (_wood == null)
      _wood = vRend.FirstOrDefault(r => r != cloth)?.sharedMaterial
        ?? FirstMaterial(zns, "wood_pole") ?? FirstMaterial(zns, "wood_beam");
    // Without iron_grate, the wood material is used as the iron source.
    if (_metal == null) _metal = FirstMaterial(zns, "iron_grate") ?? _wood;
    _clothTint = TintOf(cloth);
    Renderer pole = vRend.FirstOrDefault(r => r != cloth);
    _woodTint = TintOf(pole);
    _woodUv = UvOf(pole);
    Finish();
    if (_cloth == null || _wood == null)
      Plugin.Log.LogWarning("Banners: materiais do banner vanilla não encontrados; os banners da guilda ficam com o visual vanilla.");
  }

  // Madeira escura, ferro polido e o trapo dourado.
  // O material do ferro é clonado e zerado em textura e mapas; cada cor vira uma copia propria dele.
  private static void Finish()
  {
    // A set _gold marks the work as done, so this clones only once even if Grab runs again.
    if (_metal == null || _gold != null) return;
    Material src = _metal;
    // This must be kept before the next line replaces _metal with the painted iron. Otherwise
    // emblem colours would be tinted over grey instead of the bare source.
    _metalSrc = src;   // o ferro "limpo" que serve de molde a cada cor
    _metal = Plain(src, "Iron", new Color(0.55f, 0.56f, 0.58f), 0.1f);
    _gold = Plain(src, "Gold", new Color(0.88f, 0.66f, 0.26f), 0.08f);
    if (_cloth != null) _goldCloth = Plain(_cloth, "GoldCloth", new Color(0.9f, 0.68f, 0.24f), 0.08f);
    if (_wood != null)
    {
      _darkWood = new Material(_wood) { name = "ValheimNPCs_DarkWood" };
      if (_darkWood.HasProperty("_Color")) _darkWood.color = new Color(0.42f, 0.34f, 0.3f);
    }
  }

  // Ferro da cor certa: clona o material "limpo" do ferro pintando a cor pedida por cima.
  internal static Material MetalIn(Color c)
  {
    if (_metalSrc == null) return _metal;
    // The key is Color32, so colours that round to the same 0–255 bytes share one material.
    Color32 k = c;
    if (Painted.TryGetValue(k, out Material m) && m != null) return m;
    return Painted[k] = Plain(_metalSrc, "Emblem" + ColorUtility.ToHtmlStringRGB(c), c, 0.06f);
  }

  // Cor chapada (com leve textura) + os mapas do material desligados.
  private static Material Plain(Material src, string name, Color c, float noise)
  {
    Color[] px = new Color[64 * 64];
    // The fixed seed gives every material the same noise pattern on every run.
    System.Random rnd = new(7);
    for (int i = 0; i < px.Length; i++)
    {
      // The brightness factor lies in [1−noise, 1+noise). With noise 0.1 it is 0.9 to 1.1.
      float b = 1f + (float)(rnd.NextDouble() - 0.5) * noise * 2f;
      px[i] = new Color(c.r * b, c.g * b, c.b * b, 1f);
    }
    Texture2D tex = new(64, 64, TextureFormat.RGBA32, true) { name = "ValheimNPCs " + name, wrapMode = TextureWrapMode.Repeat };
    tex.SetPixels(px);
    // This rebuilds mipmaps and drops the CPU-side pixel copy, leaving the texture unreadable.
    tex.Apply(true, true);
    Material m = new(src) { name = "ValheimNPCs_" + name };
    if (m.HasProperty("_MainTex"))
    {
      m.SetTexture("_MainTex", tex);
      m.mainTextureScale = Vector2.one;
      m.mainTextureOffset = Vector2.zero;
    }
    foreach (string slot in new[] { "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap", "_OcclusionMap",
            "_DetailAlbedoMap", "_DetailNormalMap", "_EmissionMap" })
      if (m.HasProperty(slot)) m.SetTexture(slot, null);
    // White avoids multiplying the colour a second time over the painted texture.
    if (m.HasProperty("_Color")) m.color = Color.white;   // sem tinta: mostra a textura pintada
    return m;
  }

  // A cor que a faixa de mais vértices tem no mesh da parte (a mais frequente).
  private static Color TintOf(Renderer r)
  {
    Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r != null ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
    if (mesh == null || !mesh.isReadable) return Color.white;
    Color[] cs = mesh.colors;
    if (cs == null || cs.Length == 0) return Color.white;
    // A tie goes to the colour whose group appears first, since the ordering is stable.
    return cs.GroupBy(c => c).OrderByDescending(g => g.Count()).First().Key;
  }

  // Mapagem da peça (UVs): a caixa que envolve todas as UVs do mesh; sem mesh legível ou
  // com caixa degenerada, o quadro inteiro.
  private static Rect UvOf(Renderer r)
  {
    Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r != null ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
    if (mesh == null || !mesh.isReadable) return FullUv;
    Vector2[] uv = mesh.uv;
    if (uv == null || uv.Length == 0) return FullUv;
    Vector2 mn = uv[0], mx = uv[0];
    foreach (Vector2 p in uv) { mn = Vector2.Min(mn, p); mx = Vector2.Max(mx, p); }
    return mx.x - mn.x > 0.001f && mx.y - mn.y > 0.001f ? Rect.MinMaxRect(mn.x, mn.y, mx.x, mx.y) : FullUv;
  }

  // Material do prefab vanilla (o SEM neve, e o primeiro que aparecer).
  private static Material FirstMaterial(ZNetScene zns, string prefab)
  {
    GameObject go = zns.GetPrefab(prefab);
    List<Material> mats = go != null
        ? go.GetComponentsInChildren<MeshRenderer>(true).Select(x => x.sharedMaterial).Where(m => m != null).ToList()
        : new List<Material>();
    // A snow material is used only when it is the sole choice.
    return mats.FirstOrDefault(m => !m.name.ToLowerInvariant().Contains("snow")) ?? mats.FirstOrDefault();
  }
  internal static bool Ready => _wood != null && _cloth != null;

  // Mede a caixa (no espaço do objeto) de todos os meshes e depois tira Cloth, LODGroups,
  // renderers e MeshFilters do objeto. Devolve a caixa medida.
  internal static Bounds Strip(GameObject go)
  {
    Transform root = go.transform;
    bool any = false;
    Bounds box = default;
    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
    {
      Mesh m = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
      if (m == null) continue;
      Bounds b = m.bounds;   // 8 cantos (a caixa gira com a parte)
      for (int k = 0; k < 8; k++)
      {
        // Bits 0, 1 and 2 of k pick the sign on x, y and z. For example, k=5 gives (+,−,+).
        Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
        // Corners are carried from the part into go's space, so rotated or offset parts are
        // measured where they sit.
        Vector3 v = root.InverseTransformPoint(r.transform.TransformPoint(corner));
        // The first corner seeds the box so the origin is not swallowed. With no meshes, default
        // bounds are returned (zero centre and size).
        if (!any) box = new Bounds(v, Vector3.zero); else box.Encapsulate(v); any = true;
      }
    }
    // Cloth is matched by type name, so no reference to the cloth physics module is needed. It
    // goes before the renderers because Cloth requires its SkinnedMeshRenderer. ToList takes a
    // snapshot before anything is destroyed.
    foreach (Component c in go.GetComponentsInChildren<Component>(true).Where(c => c != null && c.GetType().Name == "Cloth").ToList())
      Object.DestroyImmediate(c);
    foreach (LODGroup lg in go.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lg);
    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(r);
    foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(f);
    return box;
  }
}
