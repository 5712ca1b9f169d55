using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    // Kicks the crest painter whenever the shoulder or helmet visual changes.
    [HarmonyPatch]
    internal static class CrestKickPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[]
            { "SetShoulderEquipped", "SetHelmetEquipped" })
            {
                var m = AccessTools.Method(typeof(VisEquipment), name);
                // Only bool-returning methods qualify, since the postfix reads __result as a bool.
                if (m != null && m.ReturnType == typeof(bool)) yield return m;
            }
        }

        /// <summary>
        /// Nothing is patched on a headless server, nor when neither method exists.
        /// </summary>
        private static bool Prepare() => !Plugin.IsHeadless && TargetMethods().Any();

        private static void Postfix(bool __result)
        {
            // Kicks only when the patched call returns true.
            if (__result) CrestPainter.Kick();
        }
    }

    // Tints an object's materials: materials with an HSV grade get a grade relative to
    // their texture's mean colour, the others have their _Color multiplied.
    internal class TintMark : MonoBehaviour
    {
        /// <summary>
        /// Untinted state of one material. Every tint is applied to these values, so tints never
        /// compound.
        /// </summary>
        private struct Original
        {
            public Material Mat;
            public Color Color;
            public Color Average;             // mean texture colour, for the HSV targeting
            public bool Hsv;                  // tinted through HSV, not _Color
            public float Hue, Saturation, Value;  // the untinted grade
        }

        private string _hex = "";
        private readonly List<Original> _original = new List<Original>();
        private static readonly Dictionary<int, Color> Averages = new Dictionary<int, Color>();

        internal static void Apply(GameObject go, string hex)
        {
            hex = hex ?? "";
            // The originals are captured once, on the first non-empty tint; later calls reuse
            // them.
            var mark = go.GetComponent<TintMark>();
            if (mark == null)
            {
                // Clearing an object that was never tinted adds nothing.
                if (hex.Length == 0) return;
                mark = go.AddComponent<TintMark>();
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // glow, not geometry — skip the particle renderers
                    if (r.GetType().Name == "ParticleSystemRenderer") continue;
                    // Renderer.materials hands out per-renderer instances, so the tint does not
                    // reach materials shared with other objects.
                    foreach (var m in r.materials)
                    {
                        if (m == null) continue;
                        var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                        bool hsv = tex != null && m.HasProperty("_Hue") &&
                            m.HasProperty("_Saturation") && m.HasProperty("_Value");
                        // Materials with neither an HSV grade nor _Color are left out.
                        if (!hsv && !m.HasProperty("_Color")) continue;
                        mark._original.Add(new Original {
                            Mat = m, Color = m.HasProperty("_Color") ? m.color : Color.white,
                            Average = hsv ? Average(tex) : Color.white,
                            Hsv = hsv, Hue = hsv ? m.GetFloat("_Hue") : 0f,
                            Saturation = hsv ? m.GetFloat("_Saturation") : 0f,
                            Value = hsv ? m.GetFloat("_Value") : 0f,
                        });
                    }
                }
            }
            // The same hex again is a no-op.
            if (mark._hex == hex) return;
            mark._hex = hex;
            // A value that is not six characters, or does not parse, counts as white.
            Color tint = hex.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex, out var c)
                ? c : Color.white;
            Color.RGBToHSV(tint, out float th, out float ts, out float tv);
            foreach (var orig in mark._original)
            {
                if (orig.Mat == null) continue;
                if (orig.Hsv)
                {
                    // The chosen hue is applied as a wrapped delta from the texture's own
                    // mean hue, so the cloth's colours shift by the same amount whatever
                    // the base.
                    float hue = orig.Hue, sat = orig.Saturation, val = orig.Value;
                    // An empty hex restores the stored grade.
                    if (hex.Length != 0)
                    {
                        Color.RGBToHSV(orig.Average, out float ah, out float a_s, out float av);
                        float d = th - ah;
                        // Example: chosen hue 0.9 against a mean hue of 0.1 gives 0.8, wrapped to
                        // -0.2.
                        if (d > 0.5f) d -= 1f;      // the short way round the hue circle
                        if (d < -0.5f) d += 1f;
                        hue = d;
                        // saturation and value as deltas from the base as well
                        sat = Mathf.Clamp(ts - a_s, -1f, 1f);
                        // Example: chosen value 0.4 on a mean value of 0.7 gives -0.3.
                        val = Mathf.Clamp(tv - av, -1f, 1f);
                    }
                    orig.Mat.SetFloat("_Hue", hue);
                    orig.Mat.SetFloat("_Saturation", sat);
                    orig.Mat.SetFloat("_Value", val);
                    continue;
                }
                if (!orig.Mat.HasProperty("_Color")) continue;
                // Multiplies the stored colour and keeps its alpha: (1, 0.5, 0.5) under tint (0.5,
                // 1, 1) gives (0.5, 0.5, 0.5). An empty hex restores the stored colour.
                orig.Mat.color = hex.Length == 0 ? orig.Color
                    : new Color(orig.Color.r * tint.r, orig.Color.g * tint.g, orig.Color.b * tint.b, orig.Color.a);
            }
        }

        // Mean colour of a texture, weighted by alpha; cached per texture.
        private static Color Average(Texture tex)
        {
            int id = tex.GetInstanceID();
            // Cached by texture instance id, with no eviction.
            if (Averages.TryGetValue(id, out var cached)) return cached;
            // ReadPixels reads from the active render texture, so the previous one is saved here
            // and restored in finally.
            var prev = RenderTexture.active;
            // Blitting into 64 by 64 caps the read at 4096 pixels, whatever the texture size.
            var rt = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var average = Color.gray;
            Texture2D tmp = null;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                tmp = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tmp.ReadPixels(new Rect(0, 0, 64, 64), 0, 0);
                var pixels = tmp.GetPixels();
                float rr = 0, gg = 0, bb = 0, w = 0;
                foreach (var p in pixels)
                {
                    // Pixels with alpha at or below 0.05 carry no weight.
                    float pw = p.a > 0.05f ? p.a : 0f;
                    rr += p.r * pw; gg += p.g * pw; bb += p.b * pw; w += pw;
                }
                // With 4096 pixels the threshold is a total weight of 409.6.
                if (w < pixels.Length * 0.1f)   // mostly transparent: unweighted mean
                {
                    rr = gg = bb = 0;
                    foreach (var p in pixels) { rr += p.r; gg += p.g; bb += p.b; }
                    w = pixels.Length;
                }
                average = new Color(rr / w, gg / w, bb / w, 1f);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (tmp != null) Object.Destroy(tmp);
            }
            Averages[id] = average;
            return average;
        }
    }

    // Marks a crest mesh pass: the crest, the cloth renderer and the texture property
    // the crest is painted into.
    internal class CrestMark : MonoBehaviour
    {
        internal string Crest;
        internal SkinnedMeshRenderer Cloth;
        internal Texture Texture;
        /// <summary>
        /// The texture property painted when none is set.
        /// </summary>
        internal string Property = "_MainTex";
    }
}
