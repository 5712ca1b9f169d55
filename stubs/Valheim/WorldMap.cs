// Stand-in for the game Valheim (the map: pins, explored area, small and large map): written from the plug-in's calls, not from the game.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public enum MapMode { None, Small, Large }
    public class PinData
    {
        public string m_name = ""; public PinType m_type; public Sprite m_icon; public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize, m_animate; public long m_ownerID;
        public RectTransform m_uiElement; public Image m_iconElement; public TMP_Text m_nameElement;
    }
    public static Minimap instance;
    public GameObject m_smallRoot, m_largeRoot;
    public int m_textureSize = 256;
    public float m_pixelSize = 80f;
    public float m_exploreRadius = 100f;
    public float m_smallZoom = 0.05f;
    public MapMode m_mode = MapMode.Small;
    RawImage m_mapImageSmall, m_mapImageLarge;
    RectTransform m_pinRootSmall, m_pinRootLarge, m_smallMarker, m_largeMarker;
    BitArray m_explored;
    /// <summary>
    /// Unlike the game's large map, which zooms and pans, the large view here always shows the
    /// whole map; only the small view moves, following the player.
    /// </summary>
    Rect m_smallView = new Rect(0f, 0f, 1f, 1f), m_largeView = new Rect(0f, 0f, 1f, 1f);   // the part of the map (0..1) each image shows
    readonly List<PinData> m_pins = new List<PinData>();
    readonly List<PinData> m_playerPins = new List<PinData>();
    readonly Dictionary<PinData, float> m_pingTimes = new Dictionary<PinData, float>();

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        Build("small", 200f, out m_smallRoot, out m_mapImageSmall, out m_pinRootSmall, out m_smallMarker);
        Build("large", 800f, out m_largeRoot, out m_mapImageLarge, out m_pinRootLarge, out m_largeMarker);
        SetMapMode(MapMode.Small);
    }
    void Build(string name, float size, out GameObject root, out RawImage img, out RectTransform pins, out RectTransform marker)
    {
        root = GameUi.Rect(transform, name, size, size).gameObject;
        img = GameUi.Rect(root.transform, "map", size, size).gameObject.AddComponent<RawImage>();
        pins = GameUi.Rect(root.transform, "pin_root", size, size);
        marker = GameUi.Panel(root.transform, "player_marker", GameUi.Sprite("mapicon_player", Color.white), 16f, 16f).rectTransform;
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var p = Player.m_localPlayer;
        if (GameUi.Key(KeyCode.M) && !(Chat.instance != null && Chat.instance.HasFocus())) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        if (m_mode == MapMode.Large && GameUi.Key(KeyCode.Mouse2)) OnMapMiddleClick();
        if (p != null)
        {
            Vector3 pos = p.transform.position;
            Explore(pos, m_exploreRadius);
            WorldToMapPoint(pos, out float mx, out float my);
            m_smallView = new Rect(mx - m_smallZoom / 2f, my - m_smallZoom / 2f, m_smallZoom, m_smallZoom);
            m_smallMarker.anchoredPosition = MapPointToLocalGuiPos(mx, my, m_mapImageSmall);
            m_largeMarker.anchoredPosition = MapPointToLocalGuiPos(mx, my, m_mapImageLarge);
            UpdatePlayerPins(p);
        }
        var expired = new List<PinData>();
        foreach (var kv in m_pingTimes) if (Time.time > kv.Value) expired.Add(kv.Key);
        foreach (var pin in expired) { m_pingTimes.Remove(pin); RemovePin(pin); }
        UpdatePins();
    }

    /// <summary>Pins of the other players who share their position, from their positions.</summary>
    void UpdatePlayerPins(Player me)
    {
        var others = new List<Player>();
        foreach (var pl in Player.GetAllPlayers()) if (pl != null && pl != me && pl.IsPositionPublic()) others.Add(pl);
        while (m_playerPins.Count > others.Count) { DestroyPinMarker(m_playerPins[m_playerPins.Count - 1]); m_playerPins.RemoveAt(m_playerPins.Count - 1); }
        while (m_playerPins.Count < others.Count) m_playerPins.Add(new PinData { m_type = PinType.Player });
        for (int i = 0; i < others.Count; i++) { m_playerPins[i].m_name = others[i].GetPlayerName(); m_playerPins[i].m_pos = others[i].transform.position; }
    }

    /// <summary>Places each pin's marker (icon and name) on the large map where its world point falls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (var list in new[] { m_pins, m_playerPins })
            foreach (var pin in list)
            {
                if (pin.m_uiElement == null)
                {
                    // Markers are made only under the large map's pin root here, while the game
                    // also shows pins on the small map.
                    pin.m_uiElement = GameUi.Rect(m_pinRootLarge, "pin", pin.m_doubleSize ? 32f : 16f, pin.m_doubleSize ? 32f : 16f);
                    pin.m_iconElement = pin.m_uiElement.gameObject.AddComponent<Image>();
                    pin.m_iconElement.sprite = pin.m_icon != null ? pin.m_icon : GameUi.Sprite("mapicon_" + pin.m_type.ToString().ToLowerInvariant(), Color.white);
                    pin.m_nameElement = GameUi.Text(pin.m_uiElement, "Name", "");
                }
                if (pin.m_icon != null && pin.m_iconElement.sprite == null) pin.m_iconElement.sprite = pin.m_icon;
                if (pin.m_nameElement.text != pin.m_name) pin.m_nameElement.text = pin.m_name;
                WorldToMapPoint(pin.m_pos, out float mx, out float my);
                pin.m_uiElement.anchoredPosition = MapPointToLocalGuiPos(mx, my, m_mapImageLarge);
            }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }
    static void DestroyPinMarker(PinData pin) { if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject); pin.m_uiElement = null; pin.m_iconElement = null; pin.m_nameElement = null; }
    public List<PinData> GetPins() => m_pins;

    /// <summary>A middle click on the large map pings the spot for 8 seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapMiddleClick()
    {
        // The game sends a ping through the chat so that every player sees it; this stub only adds
        // a local Ping pin, and Update removes it once its 8 seconds have passed.
        Vector3 pos = ScreenToWorldPoint(ZInput.pointerPosition);
        var p = Player.m_localPlayer;
        m_pingTimes[AddPin(pos, PinType.Ping, p != null ? p.GetPlayerName() : "", false, false)] = Time.time + 8f;
    }

    // ---- map maths: the map covers m_textureSize * m_pixelSize metres centred on the world origin; map points run 0..1
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float size = m_textureSize * m_pixelSize;
        mx = p.x / size + 0.5f;
        my = p.z / size + 0.5f;
    }
    public Vector3 MapPointToWorld(float mx, float my)
    {
        float size = m_textureSize * m_pixelSize;
        return new Vector3((mx - 0.5f) * size, 0f, (my - 0.5f) * size);
    }
    /// <summary>The map point in the image's own pixels, counted from its lower-left corner.</summary>
    public Vector2 MapPointToLocalGuiPos(float mx, float my, RawImage img)
    {
        Rect uv = img == m_mapImageSmall ? m_smallView : m_largeView;
        Vector2 size = img.rectTransform.sizeDelta;
        return new Vector2((mx - uv.xMin) / uv.width * size.x, (my - uv.yMin) / uv.height * size.y);
    }
    /// <summary>A screen point over the large map (drawn centred on the screen) to the world point under it.</summary>
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        Vector2 size = m_mapImageLarge.rectTransform.sizeDelta;
        Rect uv = m_largeView;
        float lx = mousePos.x - (Screen.width - size.x) / 2f, ly = mousePos.y - (Screen.height - size.y) / 2f;
        return MapPointToWorld(uv.xMin + lx / size.x * uv.width, uv.yMin + ly / size.y * uv.height);
    }

    /// <summary>Marks the map pixels within radius of p as explored.</summary>
    public void Explore(Vector3 p, float radius)
    {
        // Only this bit array is marked. Unlike the game, no fog is drawn, and neither map image
        // is ever given a texture here.
        WorldToMapPoint(p, out float mx, out float my);
        int cx = (int)(mx * m_textureSize), cy = (int)(my * m_textureSize), r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    m_explored[y * m_textureSize + x] = true;
    }
    public bool IsExplored(Vector3 p)
    {
        WorldToMapPoint(p, out float mx, out float my);
        int x = (int)(mx * m_textureSize), y = (int)(my * m_textureSize);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_explored[y * m_textureSize + x];
    }
}
