using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// <summary>Arrows on the edge of the small minimap pointing to the quest target and to online party members
/// that lie beyond the map's view, each with its distance.
///
/// Drawn on the parent of the map's own pins, so they move along with the map.</summary>
internal class MinimapArrows : MonoBehaviour
{
    private RectTransform _root;
    private RawImage _image;
    private Minimap _minimap;
    private readonly List<Arrow> _arrows = [];
    private static readonly Color QuestColor = new(1f, 0.82f, 0.25f);

    private void LateUpdate()
    {
        int used = 0;
        var player = Player.m_localPlayer;
        var map = Minimap.instance;
        if (map != _minimap)
        {
            // The map was rebuilt or closed - the arrows built on the old one are not the map's any more.
            _minimap = map;
            foreach (var a in _arrows) if (a.Root != null) Destroy(a.Root.gameObject);
            _arrows.Clear();
            _root = null;
            _image = null;
            if (map != null)
            {
                var tr = Traverse.Create(map);
                _image = tr.Field("m_mapImageSmall").GetValue<RawImage>();
                _root = tr.Field("m_pinRootSmall").GetValue<RectTransform>();
            }
        }
        // When any of these fail, used stays 0 and the loop below hides every arrow.
        if (player != null && map != null && Client.Ready && Plugin.ShowMapMarkers.Value
            && _image != null && _root != null && _image.gameObject.activeInHierarchy
            && TerritoryMapRings.Ready())
        {
            var me = player.transform.position;
            // The quest's own map flag when there is one - otherwise the nearest marked point of that quest.
            Vector3? quest = QuestTarget(me);
            if (quest != null) Place(ref used, map, me, quest.Value, QuestColor);
            foreach (var m in Client.Party)
                if (m.Id != Client.MyId && m.Online && m.HasPos)
                    Place(ref used, map, me, m.Pos, MapMarkers.PartyColor);
        }
        // Arrows not placed this frame are hidden, not destroyed, so Get can reuse them later.
        for (int i = used; i < _arrows.Count; i++)
            if (_arrows[i].Root != null && _arrows[i].Root.gameObject.activeSelf)
                _arrows[i].Root.gameObject.SetActive(false);
    }

    /// <summary>The quest target when one is set - otherwise the nearest of the quest points. Only the nearest:
    /// several points would be several arrows and no sign of where to go.</summary>
    private static Vector3? QuestTarget(Vector3 from)
    {
        if (MapMarkers.QuestTarget != null) return MapMarkers.QuestTarget;
        if (MapMarkers.QuestPoints.Count == 0) return null;
        var best = MapMarkers.QuestPoints[0].Key;
        // Squared lengths in the XZ plane give the same order as the real distances without a
        // square root, and height is ignored.
        float bestD = Flat(best - from).sqrMagnitude;
        for (int i = 1; i < MapMarkers.QuestPoints.Count; i++)
        {
            float d = Flat(MapMarkers.QuestPoints[i].Key - from).sqrMagnitude;
            if (d < bestD) { bestD = d; best = MapMarkers.QuestPoints[i].Key; }
        }
        return best;
    }

    private static Vector2 Flat(Vector3 v) => new(v.x, v.z);

    private void Place(ref int used, Minimap map, Vector3 me, Vector3 target, Color color)
    {
        var from = TerritoryMapRings.Gui(map, _image, me);
        var to = TerritoryMapRings.Gui(map, _image, target);
        var size = _image.rectTransform.rect.size;
        // The arrow ring's radius is half the smaller side less 12, so a 200×180 image gives 78.
        // Zero or less leaves no room for arrows.
        float r = Mathf.Min(size.x, size.y) * 0.5f - 12f;
        var d = to - from;
        // A target inside the ring is already on the visible map and gets no arrow.
        if (r <= 0f || d.magnitude <= r) return;
        d.Normalize();

        var a = Get(used++);
        a.Root.anchoredPosition = from + d * r;
        // The sprite's tip points up (+y), while Atan2 measures from +x, hence the 90° turn.
        a.Icon.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - 90f);
        a.Img.color = color;

        float meters = Flat(target - me).magnitude;
        // This key decides when the text is rebuilt: whole metres below 1 km, tenths of a km
        // above. The 100000 offset keeps the two ranges apart, so 1234 m gives 100012.
        int shown = meters >= 1000f ? 100000 + Mathf.RoundToInt(meters / 100f) : Mathf.RoundToInt(meters);
        if (shown != a.Shown)
        {
            a.Shown = shown;
            a.Text.text = meters >= 1000f ? $"{meters / 1000f:0.0} km" : $"{meters:0} m";
        }
        a.Text.color = color;
        a.Text.rectTransform.anchoredPosition = -d * 18f; // the text sits away from the map's edge
    }

    private Arrow Get(int i)
    {
        while (_arrows.Count <= i)
        {
            var root = V.Rect(_root, "ValheimNPCs_Arrow");
            // Zero anchors make anchoredPosition count from the parent's lower-left corner.
            root.anchorMin = root.anchorMax = Vector2.zero;
            root.sizeDelta = new Vector2(20f, 20f);
            var icon = V.Rect(root, "Icon");
            icon.sizeDelta = new Vector2(16f, 16f);
            var img = icon.gameObject.AddComponent<Image>();
            img.sprite = ArrowSprite();
            img.raycastTarget = false;
            var text = V.Label(root, "", 11f, Color.white, TextAlignmentOptions.Center, false);
            text.rectTransform.sizeDelta = new Vector2(60f, 14f);
            text.outlineWidth = 0.3f;
            text.outlineColor = new Color32(0, 0, 0, 230);
            _arrows.Add(new Arrow { Root = root, Icon = icon, Img = img, Text = text });
        }
        var a = _arrows[i];
        if (!a.Root.gameObject.activeSelf) a.Root.gameObject.SetActive(true);
        // As the last sibling, the arrow draws over the map's own pins under the same parent.
        a.Root.SetAsLastSibling();
        return a;
    }

    private static Sprite _sprite;

    /// <summary>An outlined arrowhead - a dark one behind the white the image is tinted to, so the colour reads
    /// against the map.</summary>
    private static Sprite ArrowSprite()
    {
        // The sprite is built once and shared by every instance through the static field.
        if (_sprite != null) return _sprite;
        const int n = 32;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        var px = new Color[n * n];
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            // Rows 3 to 29 span the triangle, which has a half-width of 13 px at its base. The
            // fill is inset 3 px and cut at both ends, which leaves the dark rim.
            float v = (y - 3f) / (n - 6f);        // 1 at the tip, 0 at the base
            float half = (1f - v) * (n - 6f) * 0.5f;
            float adx = Mathf.Abs(x + 0.5f - n * 0.5f);
            bool outline = v >= 0f && v <= 1f && adx <= half;
            bool fill = v >= 0.12f && v <= 0.88f && adx <= half - 3f;
            px[y * n + x] = fill ? Color.white : outline ? new Color(0.1f, 0.08f, 0.06f) : Color.clear;
        }
        tex.SetPixels(px);
        tex.Apply();
        return _sprite = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f);
    }

    private class Arrow
    {
        public RectTransform Root, Icon;
        public Image Img;
        public TMP_Text Text;
        /// <summary>
        /// -1 never equals a real key, so the first Place always writes the text.
        /// </summary>
        public int Shown = -1;
    }
}
