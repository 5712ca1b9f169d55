/*
 * Every half second, keeps the territory markers around the local player in step with
 * Client.Territories. Each placed territory within its radius plus 30 gets a ring: a new
 * CircleProjector that copies the ward's area marker settings and uses a segment recoloured for
 * that territory. A ring is rebuilt only when its rounded position, radius or colour changes, and
 * it is destroyed once out of range. Territories within their radius plus 60 that do not set
 * noDome get a hidden ShieldGenerator, registered by reflection with the game's shield dome
 * effect, whose gradient texture is swapped for this mod's. Flash stamps hit times that SetDome
 * forwards. Static dictionaries keep dome generators, hit times and recoloured segments for reuse.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs.UI
{
    // Territory markers near the local player: the ward's dotted circle, recoloured per
    // territory (yellow for admin zones, blue for own or permitted land, red otherwise),
    // and a dome drawn through the game's shield dome effect.
    internal class TerritoryBorders : MonoBehaviour
    {
        /// <summary>
        /// Go is the ring's object; Key is the position, radius and colour signature it was built
        /// with.
        /// </summary>
        private class Border
        {
            public GameObject Go;
            public string Key;
        }

        /// <summary>
        /// Extra distance beyond a territory's radius within which its ring is shown.
        /// </summary>
        private const float Near = 30f;

        private readonly Dictionary<string, Border> _borders =
            new Dictionary<string, Border>();
        /// <summary>
        /// Per territory id, the hidden ShieldGenerator the dome effect uses to tell one dome from
        /// another.
        /// </summary>
        private static readonly Dictionary<string, ShieldGenerator> DomeKeys =
            new Dictionary<string, ShieldGenerator>();

        // Time of the last hit per territory, passed to the dome effect.
        private static readonly Dictionary<string, float> DomeHit =
            new Dictionary<string, float>();

        // Domes this mod has registered with the shield dome effect.
        private static readonly HashSet<string> Domes = new HashSet<string>();

        /// <summary>
        /// Recoloured segment copies keyed by hex RGB colour.
        /// </summary>
        private static readonly Dictionary<string, GameObject> SegmentPrefabs =
            new Dictionary<string, GameObject>();

        // The dome gradient: red at the bottom, blending into yellow, yellow up to
        // YellowTo, then the game's own gradient.
        private static readonly Color DomeRed = new Color(1f, 0.20f, 0.12f);
        private static readonly Color DomeYellow = new Color(1f, 0.82f, 0.12f);
        /// <summary>
        /// Band edges are fractions of the texture width; with 256 pixels, 0–76 are red, 77–92
        /// blend, 93–153 are yellow and 154 onward follow the game's gradient.
        /// </summary>
        private const float RedTo = 0.30f;
        private const float YellowFrom = 0.36f;
        private const float YellowTo = 0.60f;
        private static Texture2D _gradient;
        private static ShieldDomeImageEffect _fx;

        /// <summary>
        /// Time of the next refresh.
        /// </summary>
        private float _next;
        /// <summary>
        /// The effect's private methods, found once by reflection.
        /// </summary>
        private static MethodInfo _setDome, _removeDome;
        /// <summary>
        /// Inactive parent shared by dome generators and segment copies; whichever needs it first
        /// creates it.
        /// </summary>
        private static GameObject _holder;

        // Yellow for an admin zone, blue for own or permitted land, red otherwise.
        internal static Color ColorOf(TerritoryData t)
        {
            if (t.adminZone)
                return new Color(1f, 0.82f, 0.3f);
            // Any nonzero permission set counts as permitted land.
            if (t.ownerId == Client.MyId || TerritoryRules.PermsOf(t, Client.MyId) != 0)
                return new Color(0.4f, 0.8f, 1f);
            return new Color(1f, 0.42f, 0.36f);
        }

        private void Update()
        {
            // Throttles both rings and domes to two refreshes a second.
            if (Time.time < _next)
                return;
            _next = Time.time + 0.5f;

            UpdateDomes();

            Player p = Player.m_localPlayer;
            var present = new HashSet<string>();
            // Without the ward prefab, or with the setting off, nothing is marked present and the
            // loop below removes every ring.
            if (p != null && Client.Ready && Plugin.ShowTerritoryBorder.Value && Ward() != null)
            {
                Vector3 me = p.transform.position;
                foreach (TerritoryData t in Client.Territories)
                {
                    if (!t.placed)
                        continue;
                    float dx = me.x - t.x, dz = me.z - t.z;
                    float reach = t.radius + Near;
                    // Horizontal distance only, compared squared: radius 20 gives reach 50, and a
                    // player 40 away on x and 30 on z is at exactly 50, so the ring is still
                    // shown.
                    if (dx * dx + dz * dz > reach * reach)
                        continue;
                    present.Add(t.id);
                    Color c = ColorOf(t);
                    // Rounding to 0.1 ignores tiny drifts, while a colour change such as newly
                    // granted permission gives a new key.
                    string key = string.Format("{0:0.0}|{1:0.0}|{2:0.0}|{3}", t.x, t.z, t.radius,
                        ColorUtility.ToHtmlStringRGB(c));
                    Border b;
                    if (_borders.TryGetValue(t.id, out b) && b.Key == key && b.Go != null)
                        continue;
                    // A stale ring, or one whose object is already gone, is replaced.
                    if (b?.Go != null)
                        Destroy(b.Go);
                    GameObject go = Create(new Vector3(t.x, t.y, t.z), t.radius, c);
                    // Create returns null while no segment is available; nothing is stored, and
                    // the next refresh tries again.
                    if (go != null)
                        _borders[t.id] = new Border { Go = go, Key = key };
                }
            }

            // Iterates over a copy because entries are removed during the loop.
            foreach (string id in new List<string>(_borders.Keys))
                if (!present.Contains(id))
                {
                    if (_borders[id].Go != null)
                        Destroy(_borders[id].Go);
                    _borders.Remove(id);
                }
        }

        // Records a hit on a territory and refreshes its dome when it is shown.
        internal static void Flash(string territoryId)
        {
            // The hit time is kept even when the dome is not shown, so the next SetDome passes it
            // on.
            DomeHit[territoryId] = Time.time;
            TerritoryData t = Client.Territories.Find(x => x.id == territoryId);
            // Only domes already registered are refreshed at once.
            if (t != null && Domes.Contains(territoryId))
                SetDome(t);
        }

        // The value passed to the dome effect for a territory's gradient position.
        private static float DomeShade(TerritoryData t)
        {
            // Read against the gradient bands, 0.48 falls in yellow, 0.15 in red and 1 at the top
            // of the game's own part.
            if (t.adminZone)
                return 0.48f;
            if (t.ownerId == Client.MyId || TerritoryRules.PermsOf(t, Client.MyId) != 0)
                return 1f;
            return 0.15f;
        }

        // The game's shield dome effect, with its private SetShieldData and RemoveShield
        // looked up once; null when any of them is missing.
        private static ShieldDomeImageEffect Effect()
        {
            // First the static field on ShieldGenerator, then a scene search that includes
            // inactive objects.
            if (_fx == null)
                _fx = Traverse.Create(typeof(ShieldGenerator))
                    .Field("m_shieldDomeEffect").GetValue<ShieldDomeImageEffect>();
            if (_fx == null)
                _fx = UnityEngine.Object.FindAnyObjectByType<ShieldDomeImageEffect>(
                    FindObjectsInactive.Include);
            if (_setDome == null)
                _setDome = AccessTools.Method(typeof(ShieldDomeImageEffect), "SetShieldData");
            if (_removeDome == null)
                _removeDome = AccessTools.Method(typeof(ShieldDomeImageEffect), "RemoveShield");
            // With either method missing, null is returned and every caller skips domes.
            return _setDome != null && _removeDome != null ? _fx : null;
        }

        // One dome per territory in range; removed when it leaves range or domes are
        // hidden.
        private static void UpdateDomes()
        {
            ShieldDomeImageEffect fx = Effect();
            Player p = Player.m_localPlayer;
            var present = new HashSet<string>();
            if (fx != null && p != null && Client.Ready && Plugin.ShowTerritoryDome.Value)
            {
                Vector3 me = p.transform.position;
                foreach (TerritoryData t in Client.Territories)
                {
                    if (!t.placed || t.noDome)
                        continue;
                    float dx = me.x - t.x, dz = me.z - t.z;
                    // Domes appear from farther out than rings: radius plus 60.
                    float reach = t.radius + 60f;
                    if (dx * dx + dz * dz > reach * reach)
                        continue;
                    present.Add(t.id);
                    SetDome(t);
                }
            }
            foreach (string id in new List<string>(Domes))
                if (!present.Contains(id))
                {
                    Domes.Remove(id);
                    // The generator stays in DomeKeys, so SetDome reuses it if the territory comes
                    // back into range.
                    if (fx != null && DomeKeys.TryGetValue(id, out ShieldGenerator sg)
                        && sg != null)
                        _removeDome.Invoke(fx, new object[] { sg });
                }
        }

        private static void SetDome(TerritoryData t)
        {
            ShieldDomeImageEffect fx = Effect();
            if (fx == null)
                return;
            // One generator per territory id; a destroyed one is replaced.
            if (!DomeKeys.TryGetValue(t.id, out ShieldGenerator sg) || sg == null)
            {
                if (_holder == null)
                {
                    _holder = new GameObject("ValheimNPCs_BorderSegments");
                    // Under an inactive holder the generators' own Unity callbacks do not run;
                    // they serve only as keys.
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                var go = new GameObject("Dome_" + t.id);
                go.transform.SetParent(_holder.transform, false);
                sg = go.AddComponent<ShieldGenerator>();
                DomeKeys[t.id] = sg;
            }
            // Checked on every call, since PaintGradient returns early when the effect already
            // uses this mod's texture.
            PaintGradient(fx);
            // Zero when the territory was never hit.
            DomeHit.TryGetValue(t.id, out float flash);
            // Arguments: generator key, centre, radius, gradient position and last hit time.
            _setDome.Invoke(fx, new object[]
            {
                sg, new Vector3(t.x, t.y, t.z), t.radius, DomeShade(t), flash
            });
            Domes.Add(t.id);
        }

        // Puts this mod's gradient texture into the dome effect, building it once from
        // the red and yellow bands and the effect's own gradient above them.
        private static void PaintGradient(ShieldDomeImageEffect fx)
        {
            if (fx == null)
                return;
            Traverse texField = Traverse.Create(fx).Field("m_gradientTex");
            // Nothing to do when the effect already holds this mod's texture.
            if (_gradient != null && texField.GetValue<Texture2D>() == _gradient)
                return;
            if (_gradient == null)
            {
                // The game's gradient is sampled only for the part above YellowTo.
                var original = Traverse.Create(fx).Field("m_shieldColorGradient").GetValue<Gradient>();
                const int W = 256;
                _gradient = new Texture2D(W, 1, TextureFormat.RGBA32, false)
                {
                    name = "ValheimNPCs dome gradient",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Point,
                };
                for (int i = 0; i < W; i++)
                {
                    // Runs from 0 to 255/256 across the texture.
                    float t = (float)i / W;
                    Color c;
                    if (t < RedTo)
                        c = DomeRed;
                    else if (t < YellowFrom)
                        c = Color.Lerp(DomeRed, DomeYellow, (t - RedTo) / (YellowFrom - RedTo));
                    else if (t < YellowTo)
                        c = DomeYellow;
                    else
                        c = original != null ? original.Evaluate(t) : new Color(0.4f, 0.75f, 1f);
                    _gradient.SetPixel(i, 0, c);
                }
                _gradient.Apply();
            }
            // Set again whenever the effect's field holds some other texture.
            texField.SetValue(_gradient);
        }

        // The dotted circle projector of the ward prefab (`m_areaMarker`); null without
        // the prefab.
        private static CircleProjector Ward()
        {
            // The ward's prefab from the network scene, when the scene exists.
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("guard_stone") : null;
            var privateArea = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
            return privateArea != null
                ? Traverse.Create(privateArea).Field("m_areaMarker").GetValue<CircleProjector>()
                : null;
        }

        // A dotted circle around `center` with the given radius: a new projector with the
        // ward projector's settings and a segment recoloured to `color`.
        internal static GameObject Create(Vector3 center, float radius, Color color)
        {
            CircleProjector wardProj = Ward();
            GameObject segment = wardProj != null
                ? SegmentPrefab(Traverse.Create(wardProj).Field("m_prefab").GetValue<GameObject>(), color)
                : null;
            if (segment == null)
                return null;
            var border = new GameObject("ValheimNPCs_TerritoryBorder");
            border.transform.position = center;
            CircleProjector proj = border.AddComponent<CircleProjector>();

            Traverse src = Traverse.Create(wardProj);
            Traverse dst = Traverse.Create(proj);
            // Only fields that exist on the ward projector are copied.
            foreach (string f in new[] { "m_speed", "m_turns", "m_start", "m_sliceLines", "m_mask" })
                if (src.Field(f).FieldExists())
                    dst.Field(f).SetValue(src.Field(f).GetValue());

            dst.Field("m_radius").SetValue(radius);
            // About two segments per unit of radius, clamped: radius 10 gives 40, radius 50 gives
            // 100, radius 200 gives 360.
            dst.Field("m_nrOfSegments").SetValue(Mathf.Clamp(Mathf.RoundToInt(radius * 2f), 40, 360));
            // Points at the cached recoloured segment instead of the ward's own.
            dst.Field("m_prefab").SetValue(segment);
            return border;
        }

        // The segment recoloured once per colour and kept under an inactive holder.
        private static GameObject SegmentPrefab(GameObject original, Color color)
        {
            if (original == null)
                return null;
            // Hex RGB ignores alpha, so colours differing only in alpha share one segment.
            string key = ColorUtility.ToHtmlStringRGB(color);
            if (SegmentPrefabs.TryGetValue(key, out GameObject hit) && hit != null)
                return hit;
            if (_holder == null)
            {
                _holder = new GameObject("ValheimNPCs_BorderSegments");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            // The copy lives under the inactive holder, so it stays hidden.
            GameObject go = Instantiate(original, _holder.transform, false);
            go.name = "Segment_" + key;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.materials)
                {
                    if (m.HasProperty("_Color"))
                        m.color = new Color(color.r, color.g, color.b, m.color.a);
                    if (m.HasProperty("_EmissionColor"))
                    {
                        Color e = m.GetColor("_EmissionColor");
                        // The new emission takes the brightest channel of the old one, at least
                        // 0.6: an emission of (0.2, 1.5, 0.3) gives the colour times 1.5.
                        float top = Mathf.Max(0.6f, Mathf.Max(e.r, Mathf.Max(e.g, e.b)));
                        m.SetColor("_EmissionColor", color * top);
                    }
                }
            SegmentPrefabs[key] = go;
            return go;
        }
    }
}
