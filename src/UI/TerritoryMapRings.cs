/*
 * Keeps a pool of UI image rings under each minimap pin root and, every LateUpdate, places them
 * over territories that are placed and visible on the map and over active guild war zones.
 * Whenever Minimap.instance changes, LateUpdate re-reads both map images and pin roots through
 * Harmony's Traverse. Ready binds the game's conversion methods by reflection on its first call.
 * Draw converts each centre and an edge point to map pixels with Gui, skips rings too small or off
 * the image, and fills rings from index zero through Get and Set; Hide then deactivates whatever
 * the frame did not use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// <summary>
/// Draws every territory as a circle on the Minimap (large map and small map).
///
/// Each ring is rebuilt at the end of LateUpdate from the same conversion the game
/// uses for its own pins (WorldToMapPoint + MapPointToLocalGuiPos). The radius is
/// the distance between the centre and the point at +radius along x.
/// </summary>
internal class TerritoryMapRings : MonoBehaviour
{
    // -------------------------------------------------------------------- state
    private class MapView
    {
        public RawImage Image;
        public RectTransform Root;
        /// <summary>
        /// Pool of ring images, reused in index order every frame; entries past the number drawn
        /// are only deactivated, never destroyed here.
        /// </summary>
        public readonly List<Image> Rings = new();
    }

    private readonly MapView _large = new();
    private readonly MapView _small = new();
    private Minimap _minimap;

    /// <summary>Very soft circular area (outer ring + faint white centre), created by code.</summary>
    private static Sprite _area;

    private static readonly Color WarColor = new(1f, 0.25f, 0.2f, 0.95f);
    /// <summary>
    /// Static, so the warning about failed binding is logged once for all instances, not once per
    /// frame.
    /// </summary>
    private static bool _warned;

    private void LateUpdate()
    {
        Minimap map = Minimap.instance;
        if (map != _minimap)
        {
            _minimap = map;
            // Old rings are parented to the previous map's pin roots, so they are destroyed and
            // the references cleared before rebinding.
            Reset(_large);
            Reset(_small);
            if (map != null)
            {
                Traverse t = Traverse.Create(map);
                _large.Image = t.Field("m_mapImageLarge").GetValue<RawImage>();
                _large.Root = t.Field("m_pinRootLarge").GetValue<RectTransform>();
                _small.Image = t.Field("m_mapImageSmall").GetValue<RawImage>();
                _small.Root = t.Field("m_pinRootSmall").GetValue<RectTransform>();
            }
        }

        // Without a map, a local player or a ready client, every ring is hidden but kept for
        // reuse.
        if (map == null || Player.m_localPlayer == null || !Client.Ready)
        {
            Hide(_large, 0);
            Hide(_small, 0);
            return;
        }

        // Binding is attempted only once; if it failed, nothing is ever drawn and the warning
        // appears only the first time.
        if (!Ready())
        {
            if (!_warned) Plugin.Log.LogWarning("Minimap mudou: círculo dos territórios no mapa desativado.");
            _warned = true;
            return;
        }

        Draw(map, _large);
        Draw(map, _small);
    }

    // -------------------------------------------------------------------- sprite
    /// <summary>Very soft circular area: outer ring + faint white centre.</summary>
    private static Sprite AreaSprite()
    {
        if (_area != null) return _area;
        const int size = 256;
        Texture2D tex = new(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        Color[] pixels = new Color[size * size];
        float center = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // k is the pixel centre's distance from the texture centre as a fraction of the
                // radius: 0 in the middle, 1 at the edge, above 1 in the corners.
                float k = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(center, center)) /
                          center;
                float alpha;
                // Worked values: k = 0.5 gives 0.12, k = 0.9 gives 0.12 + 0.845² × 0.30 ≈ 0.33, k
                // just under 0.955 gives 0.42; from 0.955 to about 0.988 the alpha jumps to 0.95,
                // then falls to 0 at k = 1, which forms the visible rim.
                if (k > 1f)
                    alpha = 0f;
                else if (k > 0.955f)
                    alpha = Mathf.Clamp01((1f - k) / 0.012f) * 0.95f; // outer soft fade
                else
                    alpha = 0.12f + Mathf.Pow(Mathf.Clamp01((k - 0.6f) / 0.355f), 2f) * 0.30f; // centre
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        tex.SetPixels(pixels);
        tex.Apply();
        _area = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        return _area;
    }

    // ------------------------------------------------------- UpdateLocationPins
    private delegate void WorldToMapFn(Minimap map, Vector3 p, out float mx, out float my);

    private delegate Vector2 MapToGuiFn(Minimap map, float mx, float my, RawImage img);

    private static WorldToMapFn _worldToMap;
    private static MapToGuiFn _mapToGui;
    private static bool _tried;

    /// <summary>Finds a Minimap method by name and exact parameter types, public or not.</summary>
    private static System.Reflection.MethodInfo Find(string name, params Type[] args) =>
        typeof(Minimap).GetMethods(System.Reflection.BindingFlags.Instance
                                   | System.Reflection.BindingFlags.Static
                                   | System.Reflection.BindingFlags.Public
                                   | System.Reflection.BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == name && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args));

    /// <summary>Binds Minimap.WorldToMapPoint and MapPointToLocalGuiPos once; the lookup
    /// is only attempted a single time.</summary>
    internal static bool Ready()
    {
        if (_worldToMap == null && !_tried)
        {
            _tried = true;
            try
            {
                System.Reflection.MethodInfo worldToMap =
                    Find("WorldToMapPoint", typeof(Vector3), typeof(float).MakeByRefType(),
                        typeof(float).MakeByRefType());
                System.Reflection.MethodInfo mapToGui = Find("MapPointToLocalGuiPos", typeof(float), typeof(float),
                    typeof(RawImage));
                if (worldToMap != null && mapToGui != null)
                {
                    // A null target with an instance method gives an open delegate whose first
                    // argument becomes the instance; a signature mismatch throws and lands in the
                    // catch below.
                    _worldToMap = (WorldToMapFn)Delegate.CreateDelegate(typeof(WorldToMapFn), null, worldToMap);
                    _mapToGui = (MapToGuiFn)Delegate.CreateDelegate(typeof(MapToGuiFn), null, mapToGui);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Minimap: {e.Message}");
                _worldToMap = null;
                _mapToGui = null;
            }
        }

        // Both must be bound, because Gui calls them without null checks; callers have to see true
        // here first.
        return _worldToMap != null && _mapToGui != null;
    }

    /// <summary>Local GUI position (the map's own pixel space) of a world point.</summary>
    internal static Vector2 Gui(Minimap map, RawImage img, Vector3 world)
    {
        _worldToMap(map, world, out float mx, out float my);
        return _mapToGui(map, mx, my, img);
    }

    private void Draw(Minimap map, MapView view)
    {
        // An inactive image means that map view is closed, so its rings are hidden rather than
        // drawn.
        if (view.Image == null || view.Root == null || !view.Image.gameObject.activeInHierarchy)
        {
            Hide(view, 0);
            return;
        }

        // Counts rings filled this frame; territories and wars draw from the same index sequence.
        int used = 0;
        Rect area = new(Vector2.zero, view.Image.rectTransform.rect.size);

        // With this option off only the territory loop is skipped; war zones are still drawn.
        bool onMap = Plugin.ShowTerritoriesOnMap.Value;

        foreach (TerritoryData ter in Client.Territories)
        {
            if (!onMap || !ter.placed || !MapMarkers.VisibleOnMap(ter)) continue;
            Vector3 c = new(ter.x, ter.y, ter.z);
            Vector2 center = Gui(map, view.Image, c);
            // The pixel radius is the distance between the converted centre and a point one world
            // radius along +x, so it follows the current zoom; a radius that converts to 1.5 px is
            // skipped below.
            float r = Vector2.Distance(center, Gui(map, view.Image, c + new Vector3(ter.radius, 0, 0)));
            if (r < 2f) continue; // irrelevant at this zoom level (mini map)
            if (!Visible(area, center, r)) continue;
            Set(Get(view, used++), center, r, TerritoryBorders.ColorOf(ter));
        }

        foreach (GuildWar w in Client.Wars)
        {
            // Finished wars, wars without a zone and wars for which Client.MySide returns 0 are
            // not drawn.
            if (w.done || w.zoneRadius <= 0 || Client.MySide(w) == 0) continue;
            Vector3 c = new(w.zoneX, 0, w.zoneZ);
            Vector2 center = Gui(map, view.Image, c);
            float r = Vector2.Distance(center, Gui(map, view.Image, c + new Vector3(w.zoneRadius, 0, 0)));
            if (r < 2f || !Visible(area, center, r)) continue;
            Set(Get(view, used++), center, r, WarColor);
        }

        Hide(view, used);
    }

    /// <summary>Whether any part of the ring lies within the visible area.</summary>
    private static bool Visible(Rect area, Vector2 c, float r) =>
        c.x + r >= area.xMin && c.x - r <= area.xMax && c.y + r >= area.yMin && c.y - r <= area.yMax;

    // -------------------------------------------------------------- ring objects
    private static void Set(Image ring, Vector2 c, float r, Color color)
    {
        RectTransform rt = ring.rectTransform;
        // Writes only when the change exceeds 0.1 px (0.01 squared), so a map that is not moving
        // leaves the transform untouched.
        if ((rt.anchoredPosition - c).sqrMagnitude > 0.01f) rt.anchoredPosition = c;
        Vector2 size = new(r * 2f, r * 2f);
        if ((rt.sizeDelta - size).sqrMagnitude > 0.01f) rt.sizeDelta = size;
        ring.color = color;
    }

    private static Image Get(MapView view, int i)
    {
        // Grows the pool until index i exists; Draw asks for consecutive indices from 0, so this
        // adds at most one ring per call.
        while (view.Rings.Count <= i)
        {
            GameObject go = new("ValheimNPCs_TerritoryRing", typeof(RectTransform));
            go.transform.SetParent(view.Root, false);
            go.transform.SetAsFirstSibling(); // beneath all the other pins
            Image img = go.AddComponent<Image>();
            img.sprite = AreaSprite();
            img.raycastTarget = false; // the pin and the map behind keep receiving clicks
            RectTransform rt = img.rectTransform;
            // Anchoring at the parent's lower-left corner makes anchoredPosition an offset from
            // that corner, the same origin the culling rect in Draw uses.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            view.Rings.Add(img);
        }

        Image ring = view.Rings[i];
        if (!ring.gameObject.activeSelf) ring.gameObject.SetActive(true);
        return ring;
    }

    private static void Hide(MapView view, int from)
    {
        for (int i = from; i < view.Rings.Count; i++)
            if (view.Rings[i] != null && view.Rings[i].gameObject.activeSelf)
                view.Rings[i].gameObject.SetActive(false);
    }

    private static void Reset(MapView view)
    {
        foreach (Image ring in view.Rings)
            if (ring != null) Destroy(ring.gameObject);
        view.Rings.Clear();
        view.Image = null;
        view.Root = null;
    }
}
