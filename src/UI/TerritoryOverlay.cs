/*
 * Each frame while a local player exists and the client is ready, the banner fade is advanced, the
 * territory the player stands in is checked twice a second, and a ground ring is drawn around the
 * player for a pending territory, green if the spot is allowed and red if not. Rings are
 * LineRenderers kept in a dictionary by id and recycled through a free stack. Ids added to _wanted
 * during a frame keep their rings, and all others are released back to the pool. The banner is
 * built on first use, shown by CheckEnter on entering or leaving and faded out by UpdateBanner.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// <summary>
/// Marking territories in the world: a coloured circle at ground level for the
/// previewed territory, and a legible banner when entering or leaving one.
/// Nothing is drawn for the map: TerritoryMapRings does that.
///
/// Built on Unity's LineRenderer, pressed against the ground.
/// </summary>
internal class TerritoryOverlay : MonoBehaviour
{
    private const int Segments = 72;

    private class Ring
    {
        public LineRenderer Line;
        public string Key;
        public float Next;
    }

    /// <summary>
    /// Active rings by id; every id placed in _wanted this frame also has an entry here.
    /// </summary>
    private readonly Dictionary<string, Ring> _rings = new();
    private readonly Stack<Ring> _free = new();

    private Material _material;
    /// <summary>
    /// Id of the territory the player was in at the last check, or null when outside all of them.
    /// </summary>
    private string _inside;
    private float _nextCheck;

    private float _nextPoi;
    private bool _poiBlocked;

    // banner --------------------------------------------------------------
    private RectTransform _banner;
    private CanvasGroup _bannerGroup;
    private TMP_Text _bannerTitle;
    private TMP_Text _bannerSub;
    private float _bannerStart = -100f;
    private float _bannerHold;

    private readonly HashSet<string> _wanted = new();
    private readonly List<string> _keys = new();

    // -------------------------------------------------------------------- loop
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !Client.Ready)
        {
            HideAll();
            // Cleared so the first check after the player returns treats any territory as a fresh
            // entry.
            _inside = null;
            return;
        }

        Vector3 pos = player.transform.position;

        UpdateBanner();

        if (Time.time >= _nextCheck)
        {
            _nextCheck = Time.time + 0.5f;
            CheckEnter(pos);
        }

        _wanted.Clear();

        TerritoryData pending = TerritoryWindow.Pending;
        if (pending != null)
        {
            // the zone check sweeps the whole circle and decides whether this centre
            // is usable at all, which is what turns the preview red
            if (Time.time >= _nextPoi)
            {
                _nextPoi = Time.time + 0.5f;
                _poiBlocked = !Client.IsAdmin &&
                              TerritoryPoi.Blocker(pos.x, pos.z, pending.radius).Kind != TerritoryPoi.Kind.None;
            }

            // Admins always get green; others need no blocking point of interest and no overlap
            // reported by TerritoryRules.Overlaps for the pending radius.
            bool free = Client.IsAdmin
                        || (!_poiBlocked &&
                            !TerritoryRules.Overlaps(Client.Territories, pos.x, pos.z, pending.radius, pending.id));
            _wanted.Add("_preview");
            // The preview follows the player's position, and with no key passed the ring is
            // re-sampled on every call.
            Draw("_preview", pos,
                pending.radius, free ? new Color(0.50f, 1.00f, 0.50f, 0.90f) : new Color(1.00f, 0.30f, 0.30f, 0.90f));
        }

        // nothing dropped → nothing to tidy
        if (_rings.Count == _wanted.Count) return;

        // _wanted is always a subset of the _rings keys, so equal counts mean nothing needs
        // releasing; the keys are copied into the reused list because removing from a Dictionary
        // while enumerating it throws.
        _keys.Clear();
        _keys.AddRange(_rings.Keys);
        foreach (string key in _keys)
            if (!_wanted.Contains(key))
                Release(key);
    }

    // --------------------------------------------------------------- presence
    private void CheckEnter(Vector3 pos)
    {
        TerritoryData now = Client.TerritoryAt(pos);
        string id = now?.id;
        if (id == _inside) return;

        // The previous territory is looked up again by id; if it has since left the list, no
        // leaving banner is shown.
        TerritoryData was = _inside != null
            ? Client.Territories.Find(x => x.id == _inside)
            : null;
        _inside = id;

        // _inside is already updated, so turning the banner option back on later does not replay
        // old transitions.
        if (!Plugin.ShowTerritoryBanner.Value) return;

        // Entering shows the new territory for 4 s even when coming straight from another; the
        // leaving banner appears only when the player is now outside every territory, for 2 s.
        if (now != null) ShowBanner(now.name, Subtitle(now), 4f);
        else if (was != null)
            ShowBanner(was.name, "<color=#c8bca8>" + Translations.Get("terr_banner_leaving") + "</color>", 2f);
    }

    private static string Subtitle(TerritoryData t)
    {
        string s;
        if (t.adminZone)
        {
            s = "<color=#FFD54A>" + Translations.Get("terr_admin_zone") + "</color>";
            if (t.noPvp) s += "  ·  " + Translations.Get("terr_banner_nopvp");
        }
        else if (t.ownerId == Client.MyId)
        {
            s = "<color=#8CF272>" + Translations.Get("terr_banner_yours") + "</color>";
        }
        else
        {
            // Full rights only when the permissions equal TerritoryRules.Everything; any other
            // non-zero value counts as partial.
            int perms = TerritoryRules.PermsOf(t, Client.MyId);
            string rights = perms == TerritoryRules.Everything ? "<color=#8CF272>" + Translations.Get("terr_banner_full") + "</color>" :
                perms != 0 ? "<color=#9AE3FF>" + Translations.Get("terr_banner_partial") + "</color>" : "<color=#ff8a7a>" + Translations.Get("terr_banner_none") + "</color>";
            s = Translations.F("terr_banner_owner", t.ownerName) + "  ·  " + rights;
        }

        // tell plainly that the territory is overdue
        if (t.overdue) s += "\n<color=#ff7766>" + Translations.Get("terr_unprotected") + "</color>";
        return s;
    }

    private void ShowBanner(string title, string sub, float hold)
    {
        if (_banner == null) BuildBanner();
        // V.CanBuild may refuse, leaving _banner null; the banner is then skipped and building is
        // tried again on the next call.
        if (_banner == null) return;
        _bannerTitle.text = title;
        _bannerSub.text = sub;
        _bannerStart = Time.time;
        _bannerHold = hold;
        _banner.gameObject.SetActive(true);
    }

    private void BuildBanner()
    {
        if (!V.CanBuild) return;

        _banner = V.Rect(V.Overlay, "ValheimNPCs_TerritoryBanner");
        _banner.anchorMin = _banner.anchorMax = new Vector2(0.5f, 1f);
        _banner.pivot = new Vector2(0.5f, 1f);
        // Anchored at the top centre of the overlay, 170 px down, 1000 by 130 px.
        _banner.anchoredPosition = new Vector2(0, -170);
        _banner.sizeDelta = new Vector2(1000, 130);
        _bannerGroup = _banner.gameObject.AddComponent<CanvasGroup>();
        _bannerGroup.blocksRaycasts = false;
        _bannerGroup.interactable = false;

        // very soft shading, no frame
        RectTransform shade = V.Rect(_banner, "Shade");
        V.Stretch(shade, 120, 10, 120, 10);
        Image shadeImg = shade.gameObject.AddComponent<Image>();
        shadeImg.color = new Color(0, 0, 0, 0.28f);
        shadeImg.raycastTarget = false;

        _bannerTitle = V.Label(_banner, "", 46, V.Gold, TextAlignmentOptions.Bottom);
        _bannerTitle.outlineWidth = 0.2f;
        _bannerTitle.outlineColor = new Color32(0, 0, 0, 220);
        V.Stretch(_bannerTitle.rectTransform, 0, 0, 0, 58);
        _bannerTitle.alignment = TextAlignmentOptions.Bottom;

        RectTransform line = V.Rect(_banner, "Line");
        line.anchorMin = new Vector2(0.18f, 0.5f);
        line.anchorMax = new Vector2(0.82f, 0.5f);
        line.sizeDelta = new Vector2(0, 2);
        line.anchoredPosition = new Vector2(0, -4);
        Image lineImg = line.gameObject.AddComponent<Image>();
        lineImg.color = new Color(V.Gold.r, V.Gold.g, V.Gold.b, 0.6f);
        lineImg.raycastTarget = false;

        _bannerSub =
            V.Label(_banner, "", 22, Color.white, TextAlignmentOptions.Top, true);
        _bannerSub.outlineWidth = 0.2f;
        _bannerSub.outlineColor = new Color32(0, 0, 0, 220);
        V.Stretch(_bannerSub.rectTransform, 0, 72, 0, 0);
        _bannerSub.alignment = TextAlignmentOptions.Top;

        _banner.gameObject.SetActive(false);
    }

    private void UpdateBanner()
    {
        if (_banner == null || !_banner.gameObject.activeSelf) return;
        float age = Time.time - _bannerStart;
        // Fades in over 0.4 s, holds for _bannerHold, then fades out over 1 s; with a hold of 4,
        // age 0.2 gives 0.5, age 2 gives 1, age 4.9 gives 0.5 and age 5.4 gives 0, which hides it.
        float alpha = age < 0.4f
            ? age / 0.4f
            : age < 0.4f + _bannerHold
                ? 1f
                : 1f - (age - 0.4f - _bannerHold);
        // An open UI window ends the banner at once instead of pausing it.
        if (alpha <= 0f || UiState.AnyOpen)
        {
            _banner.gameObject.SetActive(false);
            return;
        }

        _bannerGroup.alpha = alpha;
    }

    // -------------------------------------------------------------- the ring
    private void Draw(string id, Vector3 center, float radius, Color color, string key = null)
    {
        if (!_rings.TryGetValue(id, out Ring ring))
        {
            ring = _free.Count > 0 ? _free.Pop() : NewRing();
            ring.Key = null; // empty but fresh: it always gets drawn below
            ring.Line.gameObject.SetActive(true);
            _rings[id] = ring;
        }

        // Colour is applied on every call, so the preview can switch between green and red even
        // when its points are not redrawn.
        ring.Line.startColor = ring.Line.endColor = color;

        // A ring with an unchanged key is only redrawn every 3 s; without a key it is
        // redrawn every call.
        if (key != null && ring.Key == key && Time.time < ring.Next) return;
        ring.Key = key;
        ring.Next = Time.time + 3f;

        for (int i = 0; i < Segments; i++)
        {
            float a = i * Mathf.PI * 2f / Segments;
            Vector3 p = new(center.x + Mathf.Cos(a) * radius, center.y, center.z + Mathf.Sin(a) * radius);
            // pressed against the terrain
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground))
                p.y = ground;
            p.y += 0.25f; // just above the ground
            ring.Line.SetPosition(i, p);
        }
    }

    private Ring NewRing()
    {
        if (_material == null)
        {
            // Looked up once and shared by every ring; the second shader is used only when the
            // first is not found.
            Shader shader = Shader.Find("Sprites/Default") ??
                            Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            _material = new Material(shader);
        }

        GameObject go = new("ValheimNPCs_TerritoryRing");
        DontDestroyOnLoad(go);
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        // loop joins the last point back to the first, which closes the circle with exactly
        // Segments points.
        lr.loop = true;
        lr.positionCount = Segments;
        lr.widthMultiplier = 0.18f;
        lr.material = _material;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return new Ring { Line = lr };
    }

    private void Release(string id)
    {
        Ring ring = _rings[id];
        _rings.Remove(id);
        ring.Line.gameObject.SetActive(false);
        _free.Push(ring);
    }

    private void HideAll()
    {
        // Iterates over a copy because Release removes entries from _rings.
        foreach (string key in new List<string>(_rings.Keys)) Release(key);
    }
}
