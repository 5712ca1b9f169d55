/*
 * Builds the mod's windows and widgets (panels, rows, labels, buttons, inputs, item slots, scroll
 * lists, sliders, a colour picker) on two overlay canvases of its own, styled with fonts, sprites,
 * colours, a button and a click sound borrowed from the game's inventory GUI and enemy HUD.
 * LoadAssets fills cached static fields lazily and is called from Canvas, Overlay, Font, NameLabel
 * and WoodBackground; Label, Input, ItemCell and Slot only read those caches, so one of those
 * entry points has to have run first for the game's look. Button needs either a template kept by
 * KeepButtonTemplate or a live InventoryGui. Scroll offsets survive rebuilds: Clear saves them,
 * every new Scroll queues itself through KeepScroll, and ApplyScrolls restores them just before
 * the canvases render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// Builds our UI from Valheim's own visual pieces, taken from the live HUD: fonts, title text,
/// the wood panel, slot frames, the take-all button and its click sound.
internal static class V
{
    /// <summary>
    /// Not readonly: LoadAssets replaces it with the game's recipe-title colour when that colour is
    /// gold-like (red above 0.8, blue below 0.6). Label picks the title template by comparing
    /// against Gold, so a colour copied before that swap no longer selects it.
    /// </summary>
    internal static Color Gold = new Color(1f, 0.75f, 0.25f);
    internal static readonly Color TextColor = new Color(0.96f, 0.92f, 0.84f);
    internal static readonly Color Muted = new Color(0.75f, 0.7f, 0.6f);
    internal static readonly Color Green = new Color(0.55f, 0.95f, 0.45f);
    internal static readonly Color BoxColor = new Color(0f, 0f, 0f, 0.38f);

    /// <summary>
    /// These caches stay null until LoadAssets finds their source; every user checks for null and
    /// falls back.
    /// </summary>
    private static TMP_FontAsset _font;
    private static TMP_Text _titleTpl;     // gold recipe title
    private static TMP_Text _bodyTpl;      // recipe description, for bodies
    private static TMP_Text _nameTpl;      // floating NPC nameplate
    private static Sprite _wood;
    private static Sprite _slotBg;
    /// <summary>
    /// Both canvases are made on first access and then reused.
    /// </summary>
    private static GameObject _canvas;
    private static GameObject _overlay;
    /// <summary>
    /// Sound prefab found lazily by PlayClick, since the inventory may not exist when buttons are
    /// wired.
    /// </summary>
    private static GameObject _clickSfx;
    /// <summary>
    /// Time of the last slow search in LoadAssets. Starting at -100 lets the first call pass the
    /// 10-second gate, because any startup time minus -100 is at least 100.
    /// </summary>
    private static float _slowLookup = -100f;
    /// <summary>
    /// A non-positive value means not cached yet; ScrollSpeed stores its result here once the
    /// inventory exists.
    /// </summary>
    private static float _scrollSpeed = -1f;

    /// Either Shift key, through the game's input and Unity's
    internal static bool Shift => (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true))
                                  || UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);

    /// <summary>
    /// Adds the sound as one more listener. Button calls this after it replaces onClick, so the
    /// sound isn't lost with the template's listeners.
    /// </summary>
    internal static void ClickSound(Button b)
    {
        if (b != null) b.onClick.AddListener(PlayClick);
    }

    /// Plays the click sound borrowed from the inventory's own Take All button
    internal static void PlayClick()
    {
        // The prefab is looked up until found, so clicks made before the inventory exists stay
        // silent and a later click tries again.
        if (_clickSfx == null && InventoryGui.instance != null && InventoryGui.instance.m_takeAllButton != null)
        {
            var s = InventoryGui.instance.m_takeAllButton.GetComponent<ButtonSfx>();
            _clickSfx = s != null ? s.m_sfxPrefab : null;
        }
        // Each click spawns a new instance of the prefab.
        if (_clickSfx != null) UnityEngine.Object.Instantiate(_clickSfx);
    }

    /// The game's wood panel - sliced when the sprite has a border, plain otherwise; a dark brown fill
    /// while the sprite isn't found
    internal static void WoodBackground(Image bg)
    {
        // Loading first gives this call a chance to find the wood sprite, within the 10-second
        // search gate.
        LoadAssets();
        if (_wood != null)
        {
            bg.sprite = _wood;
            // A sprite with a border is sliced so its frame keeps its thickness at any window
            // size. A zero border gets Simple instead.
            bg.type = _wood.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
            // White leaves the sprite untinted.
            bg.color = Color.white;
            return;
        }
        // Only the colour is set here, so a window built before the sprite was found stays brown
        // until it is built again.
        bg.color = new Color(0.22f, 0.15f, 0.09f, 0.97f);
    }

    // ---- Assets ----------------------------------------------------------------
    internal static TMP_FontAsset Font { get { LoadAssets(); return _font; } }

    /// An X / Z coordinate row that applies a value once its box is left
    internal static void Coords(Transform row, float x, float z, Action<float, float> onChange, float width = 80f)
    {
        // Both closures share these, so each commit reports the latest value of both axes. They
        // start unrounded: with x = 10.4 and z = 5, committing 8 in the Z box reports (10.4, 8).
        float cx = x, cz = z;
        foreach (var ax in new[] { "X", "Z" })
        {
            bool isX = ax == "X";
            Label(row, ax, 16f, Muted, align: TextAlignmentOptions.Left);
            // No onValueChanged handler, so nothing fires per keystroke. Values are reported only
            // from onEndEdit below, with at most 7 characters.
            var f = Input(row, Mathf.RoundToInt(isX ? x : z).ToString(), null, width, 34f, limit: 7);
            f.contentType = TMP_InputField.ContentType.IntegerNumber;
            f.onEndEdit.AddListener(v =>
            {
                // An empty box or anything that isn't an int is ignored and reports nothing.
                if (!int.TryParse(v, out int nv)) return;
                if (isX) cx = nv; else cz = nv;
                onChange(cx, cz);
            });
        }
    }

    /// A position row: X / Z boxes and a button that fills in the player's current spot
    internal static void PosFields(Transform parent, string x, string z, Action<string, string> onChange, Action rebuild)
    {
        // Unlike Coords, this row keeps strings and reports on every keystroke through
        // onValueChanged.
        var r = Row(parent, 8f, 40f);
        Label(r, Translations.Get("lbl_position"), 17f, align: TextAlignmentOptions.Left);
        // Shared by both boxes' handlers so each change reports the pair.
        string cx = x, cz = z;
        foreach (var ax in new[] { "X", "Z" })
        {
            bool isX = ax == "X";
            Label(r, ax, 16f, Muted, align: TextAlignmentOptions.Left);
            Input(r, isX ? x : z, v => { if (isX) cx = v; else cz = v; onChange(cx, cz); }, 90f, 34f, limit: 7)
                .contentType = TMP_InputField.ContentType.IntegerNumber;
        }
        // Without a local player the button does nothing. Otherwise it reports the rounded player
        // position, e.g. (123.6, -40.2) becomes ("124", "-40"). This code doesn't update the
        // boxes, so the caller's rebuild has to redraw them with the new values.
        Button(r, Translations.Get("btn_here"), () =>
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            onChange(Mathf.RoundToInt(p.transform.position.x).ToString(), Mathf.RoundToInt(p.transform.position.z).ToString());
            rebuild();
        }, 90f, 38f);
        Label(r, Translations.Get("lbl_position_hint"), 15f, Muted, align: TextAlignmentOptions.Left);
        // Pushes the widgets before it to the left.
        Flex(r);
    }

    /// The point on the ground at the typed X / Z, or the fallback when either box isn't a number
    internal static Vector3 PosOr(string x, string z, Vector3 fallback)
    {
        // Both boxes must hold an int after trimming; null counts as empty. ("  12 ", "-40") gives
        // X 12 and Z -40, while "12.5" or "" returns the fallback unchanged.
        if (!int.TryParse((x ?? "").Trim(), out int px) || !int.TryParse((z ?? "").Trim(), out int pz)) return fallback;
        return new Vector3(px, GroundY(px, pz), pz);
    }

    /// Always above the terrain or water at that X/Z - a spawn point inside a mountain or submerged helps nobody
    internal static float GroundY(float x, float z)
    {
        // Only X and Z of this point matter for the lookups below.
        var p = new Vector3(x, 0f, z);
        // The game's own ground height is returned as is when ZoneSystem can give one.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float gy)) return gy;
        // Otherwise the generated terrain height, or 0 without a world generator, is raised to the
        // water level (30 when ZoneSystem is missing) plus 0.5. Terrain 25 with water 30 gives
        // 30.5; terrain 42 gives 42.5.
        float terrain = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return Mathf.Max(terrain, water) + 0.5f;
    }

    /// <summary>
    /// Button falls back to the live take-all button when no template was kept, and this reports
    /// whether that fallback exists. It doesn't look at the kept template.
    /// </summary>
    internal static bool CanBuild => InventoryGui.instance != null && InventoryGui.instance.m_takeAllButton != null;

    /// <summary>
    /// Scroll sensitivity for every list built by Scroll.
    /// </summary>
    private static float ScrollSpeed
    {
        get
        {
            // Once cached, the game's lists are never scanned again.
            if (_scrollSpeed > 0f) return _scrollSpeed;
            // The fastest sensitivity among the game's own scroll lists, with a floor of 400
            float best = 0f;
            // Scans every ScrollRect under the inventory, including inactive ones.
            if (InventoryGui.instance != null)
                foreach (var s in InventoryGui.instance.GetComponentsInChildren<ScrollRect>(true))
                    if (s != null) best = Mathf.Max(best, s.scrollSensitivity);
            if (InventoryGui.instance == null) return 400f; // don't cache a guess from before the game is in
            // Game lists at 250 give 400; a list at 600 gives 600.
            _scrollSpeed = Mathf.Max(best, 400f);
            // Logged once, when the value is cached.
            Plugin.Log.LogDebug($"Rolagem das janelas: {_scrollSpeed} (jogo: {best})");
            return _scrollSpeed;
        }
    }

    // ---- Scroll persistence ----------------------------------------------------
    // Clear saves the offsets of the scroll lists under the parent it empties, keyed by their path of
    // child indices below it. Lists rebuilt under that parent in the same frame get their offset back
    // in willRenderCanvases, after the layout has been rebuilt.
    private sealed class SavedScroll
    {
        /// <summary>
        /// Frame of the Clear that saved this entry. KeepScroll only matches entries from the
        /// current frame.
        /// </summary>
        public int Frame;
        /// <summary>
        /// The screen tag given to Clear; null means untagged.
        /// </summary>
        public string Screen;
        /// <summary>
        /// Content offsets keyed by PathOf below the cleared parent.
        /// </summary>
        public readonly Dictionary<string, float> Offsets = new Dictionary<string, float>();
    }
    /// <summary>
    /// Keyed by the instance ID of the parent passed to Clear.
    /// </summary>
    private static readonly Dictionary<int, SavedScroll> Saved = new Dictionary<int, SavedScroll>();
    /// <summary>
    /// Each new list paired with the cleared ancestor whose offsets apply to it; drained by
    /// ApplyScrolls.
    /// </summary>
    private static readonly List<KeyValuePair<ScrollRect, Transform>> PendingScrolls = new List<KeyValuePair<ScrollRect, Transform>>();

    /// <summary>
    /// Records the scroll positions of lists under a parent that is about to be emptied, so lists
    /// rebuilt there this frame can find their offset.
    /// </summary>
    private static void SaveScrolls(Transform t, string screen)
    {
        // The parent's instance ID identifies it across frames while it lives.
        int key = t.GetInstanceID();
        Saved.TryGetValue(key, out var prev);
        // Different screens don't share index paths - old saved offsets from another screen must not apply.
        var entry = new SavedScroll { Frame = Time.frameCount, Screen = screen };
        // Offsets are gathered only when there is no earlier entry, the call is untagged, or the
        // tag matches the previous one. Clearing a parent saved under "a" with tag "b" stores an
        // empty entry tagged "b", and only the next "b" clear collects offsets again.
        if (prev == null || screen == null || prev.Screen == screen)
        {
            ScrollBuf.Clear();
            // Only active lists are gathered. The buffer is reused between calls.
            t.GetComponentsInChildren(false, ScrollBuf);
            // A list is kept only if it is scrolled down more than half a unit (a list at the top
            // needs no restoring) and its ScrollSeen marker reports a frame within the last two,
            // i.e. it was recently on screen.
            foreach (var s in ScrollBuf)
                if (s != null && s.content != null && s.content.anchoredPosition.y > 0.5f
                    && s.TryGetComponent<ScrollSeen>(out var seen) && seen.Frame >= Time.frameCount - 2)
                    entry.Offsets[PathOf(s.transform, t)] = s.content.anchoredPosition.y;
        }
        // An untagged entry with nothing saved is dropped. A tagged entry is kept even when empty
        // so its screen tag is remembered.
        if (entry.Offsets.Count == 0 && screen == null) Saved.Remove(key);
        else Saved[key] = entry;
        // Above 256 entries, untagged ones older than 5 frames are pruned. Tagged entries are
        // never removed here.
        if (Saved.Count > 256)
        {
            var stale = new List<int>();
            foreach (var kv in Saved) if (kv.Value.Screen == null && kv.Value.Frame < Time.frameCount - 5) stale.Add(kv.Key);
            foreach (int k in stale) Saved.Remove(k);
        }
    }

    /// <summary>
    /// Builds the route from root down to t as child indices counting only active siblings, e.g.
    /// "0/2/" for the third active child of root's first active child. Counting active children
    /// only matters because Clear deactivates old children that are destroyed later in the frame;
    /// the new lists then get the same indices the old ones had when saved.
    /// </summary>
    private static string PathOf(Transform t, Transform root)
    {
        var sb = new System.Text.StringBuilder();
        // If t is not under root, the walk runs to the top of the hierarchy.
        for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
        {
            int i = 0;
            var par = cur.parent;
            if (par != null)
                for (int j = 0; j < par.childCount; j++)
                {
                    var c = par.GetChild(j);
                    if (c == cur) break;
                    if (c.gameObject.activeSelf) i++;
                }
            sb.Insert(0, i.ToString() + "/");
        }
        return sb.ToString();
    }

    /// Called as the last step of every ScrollRect build - when an ancestor was cleared this frame with
    /// saved offsets, the list is queued and its offset applied once the layout has happened
    private static void KeepScroll(ScrollRect sr)
    {
        // The nearest ancestor with offsets saved this frame wins; only one queue entry is made
        // per list.
        for (Transform? p = sr.transform.parent; p != null; p = p.parent)
            if (Saved.TryGetValue(p.GetInstanceID(), out var s) && s.Frame == Time.frameCount && s.Offsets.Count > 0)
            {
                PendingScrolls.Add(new KeyValuePair<ScrollRect, Transform>(sr, p));
                // The handler is subscribed once and stays subscribed; the flag prevents a second
                // subscription.
                if (!_scrollHooked) { _scrollHooked = true; UnityEngine.Canvas.willRenderCanvases += ApplyScrolls; }
                return;
            }
    }

    private static bool _scrollHooked;
    private static readonly List<ScrollRect> ScrollBuf = new List<ScrollRect>();

    /// <summary>
    /// Runs before every canvas render and does nothing while the queue is empty.
    /// </summary>
    private static void ApplyScrolls()
    {
        if (PendingScrolls.Count == 0) return;
        // The queue is copied and cleared first, so lists queued while this runs wait for the next
        // call instead of changing the list being iterated.
        var pending = new List<KeyValuePair<ScrollRect, Transform>>(PendingScrolls);
        PendingScrolls.Clear();
        var done = new HashSet<Transform>();
        foreach (var p in pending)
        {
            var sr = p.Key;
            var parent = p.Value;
            // Lists or parents destroyed since queuing are skipped, along with lists missing their
            // parts.
            if (sr == null || parent == null || sr.content == null || sr.viewport == null) continue;
            // The path is recomputed now and must match a saved one; lists with no saved offset
            // are left at the top.
            if (!Saved.TryGetValue(parent.GetInstanceID(), out var s) || !s.Offsets.TryGetValue(PathOf(sr.transform, parent), out float y)) continue;
            // Rebuild once per parent, not per scroll list
            if (done.Add(parent) && parent is RectTransform rootRt) LayoutRebuilder.ForceRebuildLayoutImmediate(rootRt);
            // The furthest reachable offset, never negative. With content 900 tall and viewport
            // 400, max is 500, so a saved 650 lands at 500 when the list got shorter.
            float max = Mathf.Max(0f, sr.content.rect.height - sr.viewport.rect.height);
            var pos = sr.content.anchoredPosition;
            pos.y = Mathf.Clamp(y, 0f, max);
            sr.content.anchoredPosition = pos;
            // Stops any leftover inertia from moving the list off the restored offset.
            sr.velocity = Vector2.zero;
        }
    }

    // ---- Composition -----------------------------------------------------------

    private static GameObject MakeCanvas(string name, int order)
    {
        // A standalone screen-space overlay canvas that can receive clicks.
        var go = new GameObject(name, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        var c = go.GetComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = order;
        var s = go.GetComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // The reference size is divided by the UI scale setting, floored at 0.5. A setting of 1.25
        // gives 1536x864, so everything draws 1.25 times larger; 0.2 is treated as 0.5, giving
        // 3840x2160.
        s.referenceResolution = new Vector2(1920f, 1080f) / Mathf.Max(0.5f, Plugin.UiScale.Value);
        // A value of 1 scales by screen height only.
        s.matchWidthOrHeight = 1f;
        return go;
    }

    /// Parent for everything we build - a ScreenSpaceOverlay canvas of our own, on top of the game UI
    internal static Transform Canvas
    {
        // Each access also runs LoadAssets, which is how building on this canvas brings in the
        // game's fonts and sprites.
        get
        {
            LoadAssets();
            // Sort order 1000 puts it above the game's own UI.
            if (_canvas == null) _canvas = MakeCanvas("ValheimNPCs_Canvas", 1000);
            return _canvas.transform;
        }
    }

    /// Canvas for HUD overlays (e.g. combat toasts) — never blocks clicks behind it.
    internal static Transform Overlay
    {
        get
        {
            LoadAssets();
            if (_overlay == null)
            {
                // Sort order 1; its raycaster is destroyed so it never takes clicks.
                _overlay = MakeCanvas("ValheimNPCs_Overlay", 1);
                UnityEngine.Object.Destroy(_overlay.GetComponent<GraphicRaycaster>());
            }
            return _overlay.transform;
        }
    }

    /// <summary>
    /// SetParent with false keeps the new rect's local values, so it is placed relative to its
    /// parent.
    /// </summary>
    internal static RectTransform Rect(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>
    /// Insets from each edge of the parent. Right and top are negated because offsetMax is measured
    /// from the top-right corner: Stretch(rt, 10, 6, 10, 6) gives offsetMin (10, 6) and offsetMax
    /// (-10, -6).
    /// </summary>
    internal static void Stretch(RectTransform rt, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Negative arguments leave that setting alone. A fixed size sets both preferred and minimum so
    /// layouts can't squeeze the element. An existing LayoutElement is reused.
    /// </summary>
    internal static LayoutElement Size(Component c, float w = -1f, float h = -1f, float flexW = -1f, float flexH = -1f)
    {
        var le = c.GetComponent<LayoutElement>();
        if (le == null) le = c.gameObject.AddComponent<LayoutElement>();
        if (w >= 0f) { le.preferredWidth = w; le.minWidth = w; }
        if (h >= 0f) { le.preferredHeight = h; le.minHeight = h; }
        if (flexW >= 0f) le.flexibleWidth = flexW;
        if (flexH >= 0f) le.flexibleHeight = flexH;
        return le;
    }

    /// <summary>
    /// Fixed-size empty gap inside a layout.
    /// </summary>
    internal static void Space(Transform parent, float w = -1f, float h = -1f)
    {
        Size(Rect(parent, "Space"), w, h, -1f, -1f);
    }

    /// <summary>
    /// Flexible width 1 makes it take whatever width the row has left.
    /// </summary>
    internal static void Flex(Transform parent)
    {
        // Absorbs leftover width inside a row
        Size(Rect(parent, "Flex"), -1f, -1f, 1f, -1f);
    }

    /// Saves the scroll offsets below it, then deactivates and destroys every child - they're rebuilt
    /// from data whenever a window refreshes, and Destroy only happens at the end of the frame.
    internal static void Clear(Transform t, string screen = null)
    {
        // Null is a no-op.
        if (t == null) return;
        // Saving must come first: SaveScrolls only sees active lists, and the loop below
        // deactivates them.
        SaveScrolls(t, screen);
        for (int i = t.childCount - 1; i >= 0; i--)
        {
            var c = t.GetChild(i).gameObject;
            // Deactivating right away hides the children now and takes them out of layouts and out
            // of PathOf's sibling counts for the rest of the frame.
            c.SetActive(false);
            UnityEngine.Object.Destroy(c);
        }
    }

    // ---- Widgets ---------------------------------------------------------------

    internal static RectTransform Window(Transform canvas, string name, Vector2 size, Vector2 offset,
        Action onClose, out TMP_Text title)
    {
        // Centred on its canvas with the given size, shifted by offset.
        var root = Rect(canvas, name);
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
        root.sizeDelta = size;
        root.anchoredPosition = offset;

        var bg = root.gameObject.AddComponent<Image>();
        WoodBackground(bg);

        var col = root.gameObject.AddComponent<VerticalLayoutGroup>();
        // Padding is 26 left and right, 18 top, 24 bottom.
        col.padding = new RectOffset(26, 26, 18, 24);
        col.spacing = 8f;
        col.childControlWidth = col.childControlHeight = true;
        col.childForceExpandWidth = true;
        col.childForceExpandHeight = false;

        // The title starts empty; callers set it through the out parameter.
        title = Label(root, "", 30f, Gold, TextAlignmentOptions.Center);
        Size(title, h: 42f);

        // The close button is kept out of the column and pinned 16 in from the right and 14 down
        // from the top. Button has already added the LayoutElement this reads.
        var close = Button(root, "X", onClose, 44f, 38f);
        close.GetComponent<LayoutElement>().ignoreLayout = true;
        var cr = (RectTransform)close.transform;
        cr.anchorMin = cr.anchorMax = cr.pivot = new Vector2(1f, 1f);
        cr.sizeDelta = new Vector2(44f, 38f);
        cr.anchoredPosition = new Vector2(-16f, -14f);
        return root;
    }

    /// <summary>
    /// A column that takes the window's remaining height.
    /// </summary>
    internal static RectTransform Body(Transform parent)
    {
        var r = Column(parent, 8f);
        Size(r, flexH: 1f);
        return r;
    }

    /// <summary>
    /// Children fill its width and keep their own heights.
    /// </summary>
    internal static RectTransform Column(Transform parent, float spacing = 6f, int pad = 0)
    {
        var r = Rect(parent, "Column");
        var v = r.gameObject.AddComponent<VerticalLayoutGroup>();
        v.spacing = spacing;
        v.padding = new RectOffset(pad, pad, pad, pad);
        v.childControlWidth = v.childControlHeight = true;
        v.childForceExpandWidth = true;
        v.childForceExpandHeight = false;
        return r;
    }

    /// <summary>
    /// Children stay left-aligned at their own widths; a positive height fixes the row's height.
    /// </summary>
    internal static RectTransform Row(Transform parent, float spacing = 8f, float height = -1f)
    {
        var r = Rect(parent, "Row");
        var h = r.gameObject.AddComponent<HorizontalLayoutGroup>();
        h.spacing = spacing;
        h.childAlignment = TextAnchor.MiddleLeft;
        h.childControlWidth = h.childControlHeight = true;
        h.childForceExpandWidth = h.childForceExpandHeight = false;
        if (height > 0f) Size(r, h: height);
        return r;
    }

    /// <summary>
    /// A padded column on a translucent black backing.
    /// </summary>
    internal static RectTransform Box(Transform parent, int pad = 10, float spacing = 4f)
    {
        var r = Column(parent, spacing, pad);
        r.gameObject.AddComponent<Image>().color = BoxColor;
        return r;
    }

    /// <summary>
    /// A row on the same backing, padded 4 above and below.
    /// </summary>
    internal static RectTransform BoxRow(Transform parent, float height, int pad = 8)
    {
        var r = Row(parent, 10f, height);
        r.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(pad, pad, 4, 4);
        r.gameObject.AddComponent<Image>().color = BoxColor;
        return r;
    }

    /// <summary>
    /// The shared text builder. It uses only the cached fonts and templates; it doesn't load them
    /// itself.
    /// </summary>
    internal static TMP_Text Label(Transform parent, string text, float size = 18f, Color? color = null,
        TextAlignmentOptions align = TextAlignmentOptions.Left, bool wrap = false)
    {
        var r = Rect(parent, "Text");
        // Set up while inactive, so the style is in place before the text is first enabled
        r.gameObject.SetActive(false);
        var t = r.gameObject.AddComponent<TextMeshProUGUI>();

        // The cached font is used only if LoadAssets has already found it.
        if (_font != null) t.font = _font;
        // Text drawn in Gold copies the game's title text; any other colour copies the body text.
        CopyStyle(t, color.HasValue && color.Value == Gold ? _titleTpl : _bodyTpl);
        t.fontSize = size;
        t.color = color ?? TextColor;
        t.alignment = align;
        t.richText = true;
        t.raycastTarget = false;
        // Wrapping text flows onto new lines; otherwise it stays on one line and is cut with an
        // ellipsis.
        t.textWrappingMode = wrap ? TMPro.TextWrappingModes.Normal : TMPro.TextWrappingModes.NoWrap;
        t.overflowMode = wrap ? TMPro.TextOverflowModes.Overflow : TMPro.TextOverflowModes.Ellipsis;
        t.text = text;
        // Single-line labels get a minimum height of 1.2 times the font size, rounded up: size 18
        // gives 22. Wrapping labels get no LayoutElement here.
        if (!wrap) r.gameObject.AddComponent<LayoutElement>().minHeight = Mathf.Ceil(size * 1.2f);
        r.gameObject.SetActive(true);
        return t;
    }

    /// Takes the font and its material from one of the game's texts
    private static void CopyStyle(TMP_Text t, TMP_Text tpl)
    {
        // Without a usable template the label keeps what Label set.
        if (tpl == null || tpl.font == null) return;
        t.font = tpl.font;
        if (tpl.fontSharedMaterial != null) t.fontSharedMaterial = tpl.fontSharedMaterial;
    }

    /// <summary>
    /// Text styled like the game's floating nameplates.
    /// </summary>
    internal static TMP_Text NameLabel(Transform parent, float size, Color color)
    {
        // Runs the asset search so the nameplate template can be found by this call.
        LoadAssets();
        var t = Label(parent, "", size, color, align: TextAlignmentOptions.Bottom);
        if (_nameTpl != null)
        {
            CopyStyle(t, _nameTpl);
            // The template's bold or other style is copied along with its font.
            t.fontStyle = _nameTpl.fontStyle;
        }
        else
        {
            // No nameplate template: bold with a dark outline
            t.fontStyle = FontStyles.Bold;
            // Fallback look: bold with a mostly opaque black outline.
            t.outlineWidth = 0.22f;
            t.outlineColor = new Color32(0, 0, 0, 220);
        }
        return t;
    }

    // A DontDestroyOnLoad copy of the take-all button, made while the real one still exists.
    // Cloning it lazily at click time finds the scene gone instead.
    private static Button _buttonTpl;
    /// <summary>
    /// Inactive holder that keeps the template hidden and, being DontDestroyOnLoad, across scene
    /// loads.
    /// </summary>
    private static GameObject _tplHolder;
    /// <summary>
    /// The InventoryGui whose button was copied last.
    /// </summary>
    private static InventoryGui _tplOwner;

    internal static void KeepButtonTemplate(InventoryGui gui)
    {
        // Skipped when there's no button or this GUI was already copied.
        if (gui == null || gui.m_takeAllButton == null || _tplOwner == gui) return;
        if (_tplHolder == null) { _tplHolder = new GameObject("ValheimNPCs_Templates"); _tplHolder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_tplHolder); }
        // A new InventoryGui replaces the previous copy.
        if (_buttonTpl != null) UnityEngine.Object.Destroy(_buttonTpl.gameObject);
        _buttonTpl = UnityEngine.Object.Instantiate(gui.m_takeAllButton, _tplHolder.transform, false);
        _tplOwner = gui;
    }

    // A clone of the inventory's take-all button with our own label and handler, stripped of its
    // gamepad hint and of its Localize.
    internal static Button Button(Transform parent, string label, Action onClick, float width = -1f, float height = 38f)
    {
        // With no kept template this reads the live inventory, which then has to exist; CanBuild
        // tells whether it does.
        var src = _buttonTpl != null ? _buttonTpl : InventoryGui.instance.m_takeAllButton;
        var b = UnityEngine.Object.Instantiate(src, parent, false);
        b.name = "Button";
        // Clones of the template come from an inactive holder, so they're activated.
        b.gameObject.SetActive(true);
        b.interactable = true;
        // A fresh event drops every listener the original carried.
        b.onClick = new Button.ButtonClickedEvent();
        // A null handler is allowed and just does nothing besides the sound.
        b.onClick.AddListener(() => onClick?.Invoke());
        ClickSound(b);
        // The gamepad hint object is removed along with the component.
        foreach (var gp in b.GetComponentsInChildren<UIGamePad>(true))
        {
            if (gp.m_hint != null) UnityEngine.Object.Destroy(gp.m_hint);
            UnityEngine.Object.Destroy(gp);
        }
        // Localize would write the template's own label back over ours
        foreach (var loc in b.GetComponentsInChildren<Localize>(true))
            UnityEngine.Object.DestroyImmediate(loc);
        var txt = b.GetComponentInChildren<TMP_Text>(true);
        if (txt != null)
        {
            // The label is dropped from the game's localization cache before its text is replaced.
            Localization.instance.RemoveTextFromCache(txt);
            txt.text = label;
            txt.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            txt.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        }
        // Without a width the button fits its label, 90 at least
        if (width < 0f && txt != null) width = Mathf.Max(90f, txt.GetPreferredValues(label).x + 36f);
        Size(b, width, height);
        return b;
    }

    /// Sets the text of a button's label
    internal static void SetLabel(Button b, string label)
    {
        // A null button or one without text is ignored.
        var t = b != null ? b.GetComponentInChildren<TMP_Text>(true) : null;
        if (t != null) t.text = label;
    }

    /// A toggle you can see is on - a tinted button reads as selected, the untinted ones don't
    internal static void Mark(Button b, bool on)
    {
        if (b == null) return;
        // On: a gold tint on the button image and Gold text. Off: white image and normal text.
        if (b.image != null) b.image.color = on ? new Color(1f, 0.82f, 0.45f) : Color.white;
        var t = b.GetComponentInChildren<TMP_Text>(true);
        if (t != null) t.color = on ? Gold : TextColor;
    }

    /// <summary>
    /// A button marked at creation; callers re-mark it with Mark when the selection changes.
    /// </summary>
    internal static Button Tab(Transform parent, string label, bool on, Action onClick, float width = -1f)
    {
        var b = Button(parent, label, onClick, width, 38f);
        Mark(b, on);
        return b;
    }

    internal static TMP_InputField Input(Transform parent, string value, Action<string> onChange,
        float width = -1f, float height = 36f, bool multiline = false, int limit = 0, bool readOnly = false)
    {
        var root = Rect(parent, "Input");
        // Built while inactive so the field is first enabled with all its parts assigned.
        root.gameObject.SetActive(false);
        var img = root.gameObject.AddComponent<Image>();
        img.color = new Color(0f, 0f, 0f, 0.6f);

        var area = Rect(root, "TextArea");
        // The text sits 10 in from the sides and 6 from top and bottom. The mask clips it as the
        // field scrolls long text.
        Stretch(area, 10f, 6f, 10f, 6f);
        area.gameObject.AddComponent<RectMask2D>();

        var txt = Label(area, "", 18f, TextColor, multiline ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left, multiline);
        // Label turns raycasts off, so they're turned back on here for clicks on the text.
        txt.raycastTarget = true;
        Stretch(txt.rectTransform, 0f, 0f, 0f, 0f);

        var f = root.gameObject.AddComponent<TMP_InputField>();
        f.textViewport = area;
        f.textComponent = txt;
        if (_font != null) f.fontAsset = _font;
        f.pointSize = 18f;
        f.lineType = multiline ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
        // 0 means no limit.
        f.characterLimit = limit;
        f.readOnly = readOnly;
        f.customCaretColor = true;
        f.caretColor = Gold;
        f.selectionColor = new Color(1f, 0.75f, 0.25f, 0.35f);

        f.targetGraphic = img;
        // The starting text is set before the listener is added, so it doesn't report a change.
        f.text = value ?? "";
        if (onChange != null) f.onValueChanged.AddListener(v => onChange(v));

        root.gameObject.SetActive(true);
        // Without a width the box gets flexible width 1 and fills the row; with one, its width is
        // fixed.
        Size(root, width, height, width < 0f ? 1f : -1f);
        return f;
    }

    /// <summary>
    /// A fixed square holding the sprite at its own aspect ratio.
    /// </summary>
    internal static Image Icon(Transform parent, Sprite sprite, float size)
    {
        var r = Rect(parent, "Icon");
        var img = r.gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.preserveAspect = true;
        img.raycastTarget = false;
        // Without a sprite an Image draws a white square, so it's made transparent instead
        img.color = sprite != null ? Color.white : new Color(0f, 0f, 0f, 0f);
        Size(r, size, size);
        return img;
    }

    /// A clickable cell on the game's slot frame: icon at the top, name below it, a gold fill when selected
    internal static Button ItemCell(Transform parent, Sprite icon, string name, bool selected, Action onClick, Action<bool> onHover)
    {
        var cell = Rect(parent, "Cell");
        var bg = cell.gameObject.AddComponent<Image>();
        if (_slotBg != null)
        {
            bg.sprite = _slotBg;                  // the game's own item-slot frame
            bg.type = _slotBg.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        }
        // Selected cells get a gold-brown fill, others a dark one.
        bg.color = selected ? new Color(0.62f, 0.42f, 0.16f, 0.95f)
                            : new Color(0.10f, 0.075f, 0.05f, 0.8f);

        var b = cell.gameObject.AddComponent<Button>();
        b.targetGraphic = bg;
        var cb = b.colors;
        cb.normalColor = Color.white;            // multiplied over every state; tint lives on bg only
        cb.highlightedColor = new Color(1.6f, 1.4f, 1.1f);
        cb.pressedColor = new Color(0.8f, 0.7f, 0.5f);
        // A multiplier of 2 lets the highlight tint brighten the fill instead of only darkening
        // it.
        cb.colorMultiplier = 2f;
        b.colors = cb;
        b.onClick.AddListener(() => onClick?.Invoke());
        ClickSound(b);

        // The icon is 58 square, hung 8 below the cell's top edge.
        const float img = 58f;
        var ir = Rect(cell, "Icon");
        ir.pivot = new Vector2(0.5f, 1f);
        ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 1f);
        ir.sizeDelta = new Vector2(img, img);
        ir.anchoredPosition = new Vector2(0f, -8f);
        var icImg = ir.gameObject.AddComponent<Image>();
        icImg.sprite = icon;
        icImg.preserveAspect = true;
        icImg.raycastTarget = false;
        if (icon == null) icImg.color = new Color(0f, 0f, 0f, 0f);   // see Icon(): no white squares, ever

        // Auto-sized to fit long names into the cell
        var lbl = Label(cell, name, 13f, selected ? new Color(0.16f, 0.1f, 0.04f) : TextColor, icon != null ? TextAlignmentOptions.Top : TextAlignmentOptions.Center, true);
        lbl.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        lbl.enableAutoSizing = true;
        lbl.fontSizeMin = 9f;
        lbl.fontSizeMax = 13f;
        // With an icon the text starts 64 from the top (58 + 6); without one, 6.
        Stretch(lbl.rectTransform, 4f, icon != null ? img + 6f : 6f, 4f, 2f);

        // The hover callback is handed to a HoverHandler on the cell.
        if (onHover != null) cell.gameObject.AddComponent<HoverHandler>().OnHover = onHover;
        return b;
    }

    /// An inventory-style slot: icon, stack count bottom right, quality top left and an optional note across it.
    /// Without a click handler it can't be pressed.
    internal static Button Slot(Transform parent, Sprite icon, int stack, int quality, bool dim, Action onClick, Action<bool> onHover, string note = null)
    {
        var slot = Rect(parent, "Slot");
        var bg = slot.gameObject.AddComponent<Image>();
        if (_slotBg != null)
        {
            bg.sprite = _slotBg;
            bg.type = _slotBg.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        }
        // The same dark fill as an unselected ItemCell.
        bg.color = new Color(0.10f, 0.075f, 0.05f, 0.8f);

        var b = slot.gameObject.AddComponent<Button>();
        b.targetGraphic = bg;
        var cb = b.colors;
        cb.highlightedColor = new Color(1.6f, 1.4f, 1.1f);
        cb.pressedColor = new Color(0.8f, 0.7f, 0.5f);
        cb.colorMultiplier = 2f;
        b.colors = cb;
        // Without a handler the slot is not interactable, so it shows no hover or press tint and
        // plays no sound.
        if (onClick != null)
        {
            b.onClick.AddListener(() => onClick());
            ClickSound(b);
        }
        else b.interactable = false;

        // No icon means no icon object at all.
        if (icon != null)
        {
            var ir = Rect(slot, "Icon");
            Stretch(ir, 6f, 6f, 6f, 6f);
            var icImg = ir.gameObject.AddComponent<Image>();
            icImg.sprite = icon;
            icImg.preserveAspect = true;
            icImg.raycastTarget = false;
            // Dimmed icons are drawn at 35% opacity.
            if (dim) icImg.color = new Color(1f, 1f, 1f, 0.35f);
        }
        // A single item shows no count.
        if (stack > 1)
            Stretch(Label(slot, stack.ToString(), 15f, Color.white, TextAlignmentOptions.BottomRight).rectTransform, 3f, 3f, 5f, 2f);
        // Quality 1 or less shows no number.
        if (quality > 1)
            Stretch(Label(slot, quality.ToString(), 14f, Gold, TextAlignmentOptions.TopLeft).rectTransform, 5f, 2f, 3f, 3f);
        if (!string.IsNullOrEmpty(note))
        {
            // A note darkens the slot further and lays pale gold text over it.
            bg.color = new Color(0.05f, 0.04f, 0.03f, 0.55f);
            Stretch(Label(slot, note, 12f, new Color(1f, 0.84f, 0.3f, 0.75f), TextAlignmentOptions.Center).rectTransform, 2f, 2f, 2f, 2f);
        }

        // Wired the same way as in ItemCell.
        if (onHover != null) slot.gameObject.AddComponent<HoverHandler>().OnHover = onHover;
        return b;
    }

    /// <summary>
    /// Returns the content rect, not the list itself; callers add their rows to it.
    /// </summary>
    internal static RectTransform Scroll(Transform parent, bool grid = false, Vector2 cell = default, float minHeight = 120f)
    {
        var r = Rect(parent, "Scroll");
        // Takes the remaining height but never less than minHeight.
        Size(r, flexH: 1f).minHeight = minHeight;
        // A barely-there backing so there's something to hit-test even when the rows are sparse
        r.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);

        var sr = r.gameObject.AddComponent<ScrollRect>();
        sr.horizontal = false;
        sr.vertical = true;
        sr.movementType = ScrollRect.MovementType.Clamped;
        // Every list gets the speed computed by ScrollSpeed.
        sr.scrollSensitivity = ScrollSpeed;

        var viewport = Rect(r, "Viewport");
        // The 18 right inset leaves room for the 10-wide scrollbar placed 4 in from the edge.
        Stretch(viewport, 4f, 4f, 18f, 4f);
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f); // near-invisible, enough to raycast

        var content = Rect(viewport, "Content");
        // Top-anchored with a top pivot, so anchoredPosition.y is the scroll distance down from
        // the top; SaveScrolls and ApplyScrolls read and write this value.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;

        if (grid)
        {
            var g = content.gameObject.AddComponent<GridLayoutGroup>();
            // Grid cells take the given size; the default is zero when none is passed.
            g.cellSize = cell;
            g.spacing = new Vector2(6f, 6f);
            g.padding = new RectOffset(4, 4, 4, 4);
        }
        else
        {
            var v = content.gameObject.AddComponent<VerticalLayoutGroup>();
            v.spacing = 6f;
            v.padding = new RectOffset(4, 4, 4, 4);
            v.childControlWidth = v.childControlHeight = true;
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
        }
        // The content grows to its children's height, which gives the list something to scroll.
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var sb = Rect(r, "Scrollbar");
        sb.anchorMin = new Vector2(1f, 0f);
        sb.anchorMax = new Vector2(1f, 1f);
        sb.pivot = new Vector2(1f, 0.5f);
        // -8 makes the bar 4 shorter than the list at each end.
        sb.sizeDelta = new Vector2(10f, -8f);
        sb.anchoredPosition = new Vector2(-4f, 0f);
        sb.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
        var sliding = Rect(sb, "Sliding"); Stretch(sliding);
        var handle = Rect(sliding, "Handle"); Stretch(handle);
        var himg = handle.gameObject.AddComponent<Image>();
        himg.color = new Color(0.8f, 0.6f, 0.3f, 0.9f);
        var bar = sb.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle;
        bar.targetGraphic = himg;
        // Matches the content moving up as the list scrolls down.
        bar.direction = Scrollbar.Direction.BottomToTop;

        sr.viewport = viewport;
        sr.content = content;
        sr.verticalScrollbar = bar;
        sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        // Lets SaveScrolls tell whether this list was on screen
        r.gameObject.AddComponent<ScrollSeen>();
        // Restoring is deferred to willRenderCanvases because the content has no height until
        // layout runs.
        KeepScroll(sr);
        return content;
    }

    /// A horizontal slider that reports back as you drag it
    internal static Slider Slider(Transform parent, float value, Action<float> onChange, float width)
    {
        // Fixed width, 22 tall.
        var root = Rect(parent, "Slider");
        Size(root, width, 22f);

        // Background and fill are inset 7 from top and bottom, leaving an 8-high track inside the
        // 22.
        var bg = Rect(root, "Background"); Stretch(bg, 0f, 7f, 0f, 7f);
        bg.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
        var fillArea = Rect(root, "FillArea"); Stretch(fillArea, 0f, 7f, 0f, 7f);
        var fill = Rect(fillArea, "Fill");
        fill.sizeDelta = Vector2.zero;
        fill.gameObject.AddComponent<Image>().color = new Color(0.85f, 0.6f, 0.25f, 1f);
        // The 6 inset keeps the handle's centre on the track at 0 and 1.
        var handleArea = Rect(root, "HandleArea"); Stretch(handleArea, 6f, 0f, 6f, 0f);
        var handle = Rect(handleArea, "Handle");
        handle.sizeDelta = new Vector2(12f, 0f);
        var himg = handle.gameObject.AddComponent<Image>();
        himg.color = new Color(1f, 0.9f, 0.7f, 1f);

        var s = root.gameObject.AddComponent<Slider>();
        s.fillRect = fill;
        s.handleRect = handle;
        s.targetGraphic = himg;
        s.minValue = 0f;
        s.maxValue = 1f;
        // Values outside 0..1 are clamped before display.
        s.value = Mathf.Clamp01(value);
        // Reports on every change while dragging.
        s.onValueChanged.AddListener(v => onChange?.Invoke(v));
        return s;
    }

    /// R/G/B sliders with their 0-255 values, a swatch of the colour and a hex box. The sliders update
    /// the hex box and a valid 7-character hex moves the sliders; both report the colour as "#RRGGBB".
    internal static void RgbPicker(Transform parent, string hex, Action<string> onChange, float sliderWidth = 120f, Color? fallback = null)
    {
        // Unparseable or empty text starts from the fallback, white when none is given.
        var start = ParseHtml(hex ?? "", fallback ?? Color.white);
        // The current colour, shared by all the slider and hex-box handlers.
        var rgb = new[] { start.r, start.g, start.b };
        var row = Row(parent, 6f, 36f);
        var sliders = new Slider[3];
        var values = new TMP_Text[3];
        var names = new[] { "R", "G", "B" };
        var tints = new[] { new Color(0.9f, 0.3f, 0.3f), new Color(0.35f, 0.85f, 0.35f), new Color(0.35f, 0.55f, 1f) };
        // The swatch object is made first so the slider handlers can capture it; it is moved to
        // the end of the row later.
        var swatchRt = Rect(row, "Swatch");
        // Null until the hex box exists, hence the ?. in the slider handler.
        TMP_InputField input = null;
        // Formats the current channels as "#RRGGBB", e.g. (1, 0, 0) gives "#FF0000".
        Func<string> toHex = () => "#" + ColorUtility.ToHtmlStringRGB(new Color(rgb[0], rgb[1], rgb[2]));
        for (int i = 0; i < 3; i++)
        {
            // Copied per loop pass so each handler keeps its own channel.
            int axis = i;
            Size(Label(row, names[i], 16f, tints[i]), 16f);
            sliders[i] = Slider(row, rgb[i], v =>
            {
                rgb[axis] = v;
                values[axis].text = Mathf.RoundToInt(v * 255f).ToString();
                // The Image is fetched when the handler runs, because it is only added after the
                // sliders are built.
                swatchRt.GetComponent<Image>().color = new Color(rgb[0], rgb[1], rgb[2]);
                // Without-notify keeps the hex box's own handler from running on this change.
                input?.SetTextWithoutNotify(toHex());
                onChange?.Invoke(toHex());
            }, sliderWidth);
            if (sliders[i].fillRect != null) sliders[i].fillRect.GetComponent<Image>().color = tints[i];
            // The number beside each slider is the channel scaled to 0-255, rounded: 0.5 shows
            // 128.
            values[i] = Label(row, Mathf.RoundToInt(rgb[i] * 255f).ToString(), 15f, Muted);
            Size(values[i], 32f);
        }
        // Moved behind the three slider groups so it sits just before the hex box.
        swatchRt.SetAsLastSibling();
        Size(swatchRt, 34f, 28f);
        var swatch = swatchRt.gameObject.AddComponent<Image>();
        swatch.color = new Color(rgb[0], rgb[1], rgb[2]);
        input = Input(row, toHex(), v =>
        {
            v = (v ?? "").Trim();
            // A missing # is added: "ff8800" becomes "#ff8800".
            if (v.Length > 0 && v[0] != '#') v = "#" + v;
            // Only a full 7-character form is accepted; "#f80" is ignored while typing even if it
            // would parse.
            if (v.Length != 7 || !ColorUtility.TryParseHtmlString(v, out var c)) return;
            rgb[0] = c.r; rgb[1] = c.g; rgb[2] = c.b;
            for (int k = 0; k < 3; k++)
            {
                // Without-notify stops each slider from firing its own handler and reporting three
                // more changes.
                sliders[k].SetValueWithoutNotify(rgb[k]);
                values[k].text = Mathf.RoundToInt(rgb[k] * 255f).ToString();
            }
            swatch.color = c;
            onChange?.Invoke(toHex());
        }, 100f, 34f, limit: 7);
    }

    /// <summary>
    /// Falls back when the text doesn't parse as an HTML colour.
    /// </summary>
    private static Color ParseHtml(string hex, Color fallback)
        => ColorUtility.TryParseHtmlString(hex, out var c) ? c : fallback;

    // ---- Game UI pieces, cloned from the live HUD ------------------------------

    /// Picks up the game's templates: font and title from the crafting panel's recipe name, body text
    /// from its description, the slot frame from the inventory grid. The nameplate and the wood panel
    /// are searched for at most every 10 seconds until found.
    private static void LoadAssets()
    {
        // Runs on many calls, so each step is a cheap null check that stops once its asset is
        // found.
        var gui = InventoryGui.instance;
        if (_font == null && gui != null && gui.m_recipeName != null)
        {
            // The font comes from the crafting panel's recipe-name text.
            _font = gui.m_recipeName.font;
        }
        if (_titleTpl == null && gui != null)
        {
            _titleTpl = gui.m_recipeName;
            // Gold is taken from the game only when that text looks gold (red above 0.8, blue
            // below 0.6).
            if (_titleTpl != null && _titleTpl.color.r > 0.8f && _titleTpl.color.b < 0.6f) Gold = _titleTpl.color;
        }
        // Reads the private field by name through Harmony's Traverse; the recipe name stands in
        // when it returns null.
        if (_bodyTpl == null && gui != null) _bodyTpl = Traverse.Create(gui).Field("m_recipeDecription").GetValue<TMP_Text>() ?? gui.m_recipeName;
        // The slot frame is the first Image's sprite in the player grid's element prefab.
        if (_slotBg == null && gui != null && gui.m_playerGrid != null)
            _slotBg = (gui.m_playerGrid.m_elementPrefab != null
                       ? gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<Image>(true) : null)?.sprite;
        // The slow searches stop once both assets are found; until then they run at most every 10
        // seconds. A first call at 3 s searches (3 - (-100) = 103), a call at 8 s is skipped (5 <
        // 10), and one at 14 s searches again.
        if ((_nameTpl != null && _wood != null) || Time.realtimeSinceStartup - _slowLookup < 10f) return;
        _slowLookup = Time.realtimeSinceStartup;
        if (_nameTpl == null && EnemyHud.instance != null)
        {
            var eh = Traverse.Create(EnemyHud.instance);
            // Reads the player HUD prefab first, then the general one, both private fields.
            var hud = eh.Field("m_baseHudPlayer").GetValue<GameObject>() ?? eh.Field("m_baseHud").GetValue<GameObject>();
            if (hud != null)
            {
                var name = hud.transform.Find("Name");
                // A child named "Name" is preferred; otherwise the first text anywhere in the HUD,
                // inactive included.
                _nameTpl = name != null ? name.GetComponent<TMP_Text>() : hud.GetComponentInChildren<TMP_Text>(true);
            }
        }
        // The first name in the list that is found wins.
        if (_wood == null) _wood = FindSprite("woodpanel_trophys", "woodpanel_settings", "woodpanel_playerinventory");
    }

    private static Sprite FindSprite(params string[] names)
    {
        // Lists every loaded Sprite, not only those in the scene, which is why LoadAssets limits
        // how often this runs.
        var all = Resources.FindObjectsOfTypeAll<Sprite>();
        foreach (var n in names)
        {
            // Names are checked in the order given, so earlier names take priority.
            var s = all.FirstOrDefault(x => x != null && x.name == n);
            if (s != null) return s;
        }
        return null;
    }
}
