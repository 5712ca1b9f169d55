using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    /// <summary>The other party members' vitals: one row each, a round medallion
    /// with their portrait or initial beside a plate carrying the name, health and
    /// stamina. Everything is drawn locally from what Client.Party carries.</summary>
    internal class PartyHud : MonoBehaviour
    {
        // The Valheim health bar's own red.

        static readonly Color HpColor = new Color(0.72f, 0.10f, 0.07f);
        static readonly Color HpLow = new Color(0.95f, 0.25f, 0.10f);
        static readonly Color TrailColor = new Color(1f, 0.85f, 0.70f, 0.55f);
        static readonly Color StColor = new Color(0.95f, 0.72f, 0.18f);
        static readonly Color NameGold = new Color(0.93f, 0.82f, 0.55f);
        static readonly Color Muted = new Color(0.55f, 0.52f, 0.47f);
        static readonly Color Back = new Color(0.06f, 0.04f, 0.03f, 0.90f);
        static readonly Color Edge = new Color(0f, 0f, 0f, 0.85f);
        static readonly Color Iron = new Color(0.10f, 0.085f, 0.07f);
        static readonly Color Bronze = new Color(0.62f, 0.47f, 0.27f);
        static readonly Color Inner = new Color(0.07f, 0.055f, 0.045f);

        const float Medal = 58f;
        const float PlateX = 40f;
        const float PlateW = 186f;
        const float PlateH = 50f;
        const float BarH = 13f;
        const float StH = 6f;
        const float Gap = 6f;
        const float Width = 226f;

        const float RowH = Medal;

        RectTransform _root;
        readonly List<Row> _rows = new List<Row>();
        int _shown;

        // Ctrl and a click on the rows drags them; the position is kept in pixels
        // from the top left corner and the rows stack down from it.
        bool _dragging;
        Vector2 _grab;
        Vector2 _dragPos;
        Canvas _canvas;

        static Sprite _medal;
        static Sprite _plate;

        static bool Hidden =>
            Player.m_localPlayer == null || !V.CanBuild || !Client.Ready || !Plugin.ShowPartyHud.Value
            || Menu.IsVisible() || Hud.IsUserHidden() || Minimap.IsOpen();

        void LateUpdate()
        {
            // The local player is left out; their own HUD already shows their vitals.
            int shown = 0;
            if (!Hidden)
                foreach (Client.PartyMember m in Client.Party)
                {
                    // The local player is skipped here, so their own row never takes a slot.
                    if (m.Id == Client.MyId) continue;
                    PartyHud.Row r = GetRow(shown);
                    Fill(r, m);
                    shown++;
                }
            // Rows left over from members who are gone are hidden.
            for (int i = shown; i < _rows.Count; i++)
                if (_rows[i].Root != null && _rows[i].Root.gameObject.activeSelf) _rows[i].Root.gameObject.SetActive(false);
            _shown = shown;
            if (_root == null) return;
            bool show = shown > 0;
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
            // A drag is dropped when the rows go away, so it cannot carry on when they come back.
            if (!show) { _dragging = false; return; }
            Drag();
            // During a drag the unsaved position is used, so the rows follow the mouse before
            // anything is stored.
            Vector2 p = _dragging ? _dragPos : new Vector2(Plugin.PartyHudX.Value, Plugin.PartyHudY.Value);
            // The anchor is the top left corner and y grows upwards, so the distance down is
            // negated.
            _root.anchoredPosition = new Vector2(p.x, -p.y);
        }

        /// <summary>
        /// The keys are read both through Unity's Input and through ZInput.
        /// </summary>
        static bool Ctrl =>
            Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            || ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);

        /// <summary>Ctrl and a left click on the rows starts a drag; letting go of
        /// the button stores the new position in the settings.</summary>
        void Drag()
        {
            if (_canvas == null) _canvas = _root.GetComponentInParent<Canvas>();
            // The scale turns screen pixels into canvas units and back.
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            Vector2 m = Input.mousePosition;
            if (_dragging)
            {
                // The settings are written only on release, not on every frame of the drag.
                if (!Input.GetMouseButton(0)) { _dragging = false; Plugin.PartyHudX.Value = _dragPos.x; Plugin.PartyHudY.Value = _dragPos.y; return; }
                // Taking the grab offset away keeps the rows under the same point of the cursor,
                // and dividing by the scale turns screen pixels back into canvas units.
                Vector2 corner = (m - _grab) / Mathf.Max(0.01f, scale);
                Vector2 area = ((RectTransform)_root.parent).rect.size;
                // Kept on screen by the top of the column, not the whole stack.
                _dragPos = new Vector2(Mathf.Round(Mathf.Clamp(corner.x, 0, Mathf.Max(0, area.x - PartyHud.Width))),
                                       Mathf.Round(Mathf.Clamp(area.y - corner.y, 0, Mathf.Max(0, area.y - 20))));
                return;
            }
            // A drag starts only while the cursor is free, so Ctrl and a click during normal play
            // do nothing here.
            if (!Cursor.visible || !Ctrl || !Input.GetMouseButtonDown(0)) return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, m, null, out local)) return;
            // This relies on _shown from this frame's LateUpdate.
            float h = _shown * (RowH + Gap);
            // Local points are measured from the top left pivot, so the rows cover x 0 to Width
            // and y 0 down to minus h. The height also takes in the gap under the last row.
            if (local.x < 0 || local.x > Width || local.y > 0 || local.y < -h) return;
            _dragging = true;
            _dragPos = new Vector2(Plugin.PartyHudX.Value, Plugin.PartyHudY.Value);
            // The saved position counts down from the top, the mouse counts up from the bottom in
            // screen pixels. With scale 2, X 20, Y 100 and a parent 540 high, the corner is at
            // (40, 880); a click at (60, 870) keeps a grab offset of (20, -10).
            _grab = m - new Vector2(Plugin.PartyHudX.Value, ((RectTransform)_root.parent).rect.height - Plugin.PartyHudY.Value) * scale;
        }

        static void Fill(Row r, Client.PartyMember m)
        {
            // Only rows in use are turned on; LateUpdate hides the rest.
            if (!r.Root.gameObject.activeSelf) r.Root.gameObject.SetActive(true);
            // The texts are only rewritten when what they show has changed.
            bool led = m.Id == Client.PartyLeader, down = m.Online && m.MaxHp > 0 && m.Hp <= 0;
            int hp = Mathf.CeilToInt(m.Hp), max = Mathf.CeilToInt(m.MaxHp);
            // Online, leader and down take the low three bits and the rounded health sits above
            // them; times 31 plus the max folds it all into one number. An online leader at 25 of
            // 40 gives (3 | 200) * 31 + 40 = 6333.
            int key = ((m.Online ? 1 : 0) | (led ? 2 : 0) | (down ? 4 : 0) | hp << 3) * 31 + max;
            string name = DisplayName(m);
            if (key != r.ShownKey || r.Shown != name) { r.ShownKey = key; r.Shown = name;
            // Long names are cut at sixteen characters.
            string cut = name.Length > 18 ? name.Substring(0, 16) + "..." : name;
            // Styling is applied only to an uncut name of an online member.
            r.Name.text = m.Online && cut == name ? Client.Styled(name) : cut;
            r.Name.color = !m.Online ? Muted : led ? new Color(1, 0.84f, 0.30f) : NameGold;
            r.Initial.text = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
            r.Initial.color = !m.Online ? Muted : led ? new Color(1, 0.84f, 0.30f) : NameGold;
            r.MedalImg.color = !m.Online ? new Color(0.55f, 0.55f, 0.55f)
                               : led ? new Color(1.25f, 1.10f, 0.70f) : Color.white;
            r.Value.text = !m.Online ? Translations.Get("party_offline")
                           : down ? "<color=#FFB0A0>" + Translations.Get("party_dead") + "</color>"
                           : max > 0 ? hp + " / " + max : hp.ToString();
            }
            // Their Steam avatar in the medallion; the initial shows while there is none.
            Texture2D face = SteamAvatars.For(name, m.Steam);
            if (r.Photo.texture != face) r.Photo.texture = face;
            bool photo = face != null;
            if (r.Photo.enabled != photo) r.Photo.enabled = photo;
            if (r.Initial.enabled == photo) r.Initial.enabled = !photo;
            // Dimmed while they are offline.
            Color c = m.Online ? Color.white : new Color(0.45f, 0.45f, 0.45f);
            if (photo && r.Photo.color != c) r.Photo.color = c;
            float fullHp = m.Online && m.MaxHp > 0 ? Mathf.Clamp01(m.Hp / m.MaxHp) : 0f;
            float fullSt = m.Online && m.MaxSt > 0 ? Mathf.Clamp01(m.St / m.MaxSt) : 0f;
            // Minus one marks a row never filled, so its first values show at once instead of
            // sliding up from empty.
            if (r.ShownHp < 0) r.ShownHp = r.ShownTrail = fullHp;
            // The red drains to the new level in half a second; the trail behind it
            // follows slowly. Stamina slides to its level.
            r.ShownHp = Mathf.MoveTowards(r.ShownHp, fullHp, Time.deltaTime * 2f);
            // The trail never sits below the red: after healing it jumps up with it, and after
            // damage it drops at 0.35 a second, so a full bar drains in about three seconds.
            r.ShownTrail = r.ShownTrail < r.ShownHp ? r.ShownHp : Mathf.MoveTowards(r.ShownTrail, r.ShownHp, Time.deltaTime * 0.35f);
            r.ShownSt = r.ShownSt < 0 ? fullSt : Mathf.MoveTowards(r.ShownSt, fullSt, Time.deltaTime * 2.5f);
            Bar(r.Hp, r.ShownHp);
            Bar(r.Trail, r.ShownTrail);
            Bar(r.St, r.ShownSt);
            // Under thirty percent the health bar pulses.
            r.HpImg.color = fullHp < 0.3f ? Color.Lerp(PartyHud.HpColor, PartyHud.HpLow, Mathf.PingPong(Time.time * 2f, 1f)) : PartyHud.HpColor;
        }

        static void Bar(RectTransform rt, float fill)
        {
            // Anchors, not width, so the fill is right at any size.
            if (Mathf.Abs(rt.anchorMax.x - fill) > 0.0005f) rt.anchorMax = new Vector2(fill, 1);
        }

        static string DisplayName(Client.PartyMember m)
        {
            if (!string.IsNullOrWhiteSpace(m.Name)) return m.Name;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == m.Id) return m.Name = p.GetPlayerName();
            Client.OnlinePlayer o = Client.OnlinePlayers.Find(x => x.Id == m.Id);
            if (o != null && !string.IsNullOrWhiteSpace(o.Name)) return m.Name = o.Name;
            // Players out of range are not loaded; their name is found through the
            // player list and their character's ZDO instead.
            if (ZNet.instance != null && ZDOMan.instance != null)
                foreach (ZNet.PlayerInfo q in ZNet.instance.GetPlayerList())
                {
                    ZDO z = ZDOMan.instance.GetZDO(q.m_characterID);
                    if (z != null && z.GetLong(ZDOVars.s_playerID, 0) == m.Id && !string.IsNullOrWhiteSpace(q.m_name))
                        return m.Name = q.m_name;
                }
            // The placeholder is not stored, so the lookup is tried again on the next frame.
            return "?";
        }

        Row GetRow(int i)
        {
            if (_root == null)
            {
                _root = V.Rect(V.Overlay, "ValheimNPCs_PartyHud");
                _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0, 1);
                _root.sizeDelta = new Vector2(Width, 0);
            }
            while (_rows.Count <= i) _rows.Add(Build(_rows.Count));
            // A row whose object was destroyed is built again in the same place in the list.
            if (_rows[i].Root == null) _rows[i] = Build(i);
            // Each row sits 64 pixels under the one before it, so the third one is at minus 128.
            _rows[i].Root.anchoredPosition = new Vector2(0, -i * (RowH + Gap));
            return _rows[i];
        }

        Row Build(int index)
        {
            Row r = new Row();
            r.Root = V.Rect(_root, "Member" + index);
            r.Root.anchorMin = r.Root.anchorMax = r.Root.pivot = new Vector2(0, 1);
            r.Root.sizeDelta = new Vector2(Width, Medal);

            // The plate first, so everything it carries draws above it.
            RectTransform plate = Box(r.Root, "Plate", PlateX, (Medal - PlateH) / 2, PlateW, PlateH);
            Sprite(plate, PartyHud.PlateSprite, Color.white);

            RectTransform name = Box(plate, "Name", 24, 5, PlateW - 32, 17);
            r.Name = PartyHud.Text(name, TextAlignmentOptions.Left, 16);
            RectTransform hp = Box(plate, "Health", 24, 24, PlateW - 32, PartyHud.BarH);
            Paint(hp, PartyHud.Back);
            Border(hp);
            r.Trail = PartyHud.Fill(hp, PartyHud.TrailColor);
            r.Hp = PartyHud.Fill(hp, PartyHud.HpColor);
            r.HpImg = r.Hp.GetComponent<Image>();
            PartyHud.Shine(r.Hp);
            r.Value = PartyHud.Text(hp, TextAlignmentOptions.Right, 11);
            r.Value.rectTransform.offsetMax = new Vector2(-4, 0);
            r.Value.color = new Color(1f, 0.95f, 0.88f);

            // The stamina bar starts 2 pixels under the 13 pixel health bar and ends at 45, inside
            // the plate's 50.
            RectTransform stamina = Box(plate, "Stamina", 24, 24 + PartyHud.BarH + 2, PlateW - 32, PartyHud.StH);
            Paint(stamina, PartyHud.Back);
            Border(stamina);
            r.St = PartyHud.Fill(stamina, PartyHud.StColor);
            PartyHud.Shine(r.St);

            // The medallion last, so it draws over the plate's edge.
            RectTransform medallion = Box(r.Root, "Medal", 0, 0, Medal, Medal);
            r.MedalImg = PartyHud.Sprite(medallion, PartyHud.MedalSprite, Color.white);
            r.Initial = PartyHud.Text(medallion, TextAlignmentOptions.Center, 26);

            // The avatar, inside the medallion's frame; hidden until there is one.
            RectTransform photo = Box(medallion, "Photo", 0.12f * Medal, 0.12f * Medal, 0.76f * Medal, 0.76f * Medal);
            r.Photo = photo.gameObject.AddComponent<RawImage>();
            r.Photo.raycastTarget = false;
            r.Photo.enabled = false;
            return r;
        }

        static RectTransform Box(Transform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rt = V.Rect(parent, name);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>A coloured block that fills whatever it is made a child of.</summary>
        static RectTransform Fill(Transform parent, Color color)
        {
            RectTransform rt = V.Rect(parent, "Fill");
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(1, 1); rt.offsetMax = new Vector2(0, -1);
            Paint(rt, color);
            return rt;
        }

        /// <summary>The bar's own light: a faint highlight over the top half only.</summary>
        static void Shine(Transform bar)
        {
            RectTransform shine = V.Rect(bar, "Shine");
            shine.anchorMin = new Vector2(0, 0.5f); shine.anchorMax = Vector2.one;
            shine.offsetMin = shine.offsetMax = Vector2.zero;
            Paint(shine, new Color(1f, 1f, 1f, 0.14f));
        }

        /// <summary>A one-pixel dark edge, like the game's own panels.</summary>
        static void Border(RectTransform rt)
        {
            Outline o = rt.gameObject.AddComponent<Outline>();
            o.effectColor = Edge;
            o.effectDistance = new Vector2(1, -1);
            o.useGraphicAlpha = false;
        }

        static void Paint(RectTransform rt, Color color)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        static Image Sprite(RectTransform rt, Sprite sprite, Color color)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // A sprite with a border is sliced, so its frame does not stretch.
            img.type = sprite.border.sqrMagnitude > 0 ? Image.Type.Sliced : Image.Type.Simple;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        static TMP_Text Text(Transform parent, TextAlignmentOptions align, float size)
        {
            TMP_Text t = V.Label(parent, "", size, Color.white, align, false);
            RectTransform rt = t.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            t.overflowMode = TextOverflowModes.Overflow;
            t.outlineWidth = 0.25f;
            t.outlineColor = new Color32(0, 0, 0, 230);
            return t;
        }

        /// <summary>
        /// The textures are made once and shared by every row.
        /// </summary>
        static Sprite MedalSprite => _medal != null ? _medal : (_medal = PartyHud.BuildMedal());
        static Sprite PlateSprite => _plate != null ? _plate : (_plate = PartyHud.BuildPlate());

        /// <summary>A round medallion: iron rim, bronze ring, dark inside.</summary>
        static Sprite BuildMedal()
        {
            const int n = 128;
            Texture2D tex = PartyHud.NewTex(n);
            Color[] px = new Color[n * n];
            Vector2 sun = new Vector2(-0.55f, 0.83f);
            float mid = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    Vector2 d = new Vector2(x - mid, y - mid);
                    float r = d.magnitude;
                    // Facet runs from minus one on the shadowed side to one on the side facing the
                    // light at the upper left, shading the rings as if raised.
                    float facet = Vector2.Dot(r > 0.001f ? d / r : Vector2.zero, sun);
                    Color c;
                    if (r > 59f) c = Iron * (0.9f + 0.25f * facet);                                    // the outside wall
                    else if (r > 51f) { float wall = Mathf.Sin(Mathf.InverseLerp(51f, 59f, r) * Mathf.PI); c = Bronze * (0.55f + 0.35f * wall + 0.3f * facet); }
                    else if (r > 48f) c = Iron * (0.8f - 0.3f * facet);                                // shadow under the gilding
                    else c = Color.Lerp(new Color(0.15f, 0.115f, 0.085f), Inner, r / 48f) * (1f - 0.25f * facet * r / 48f);
                    // Full alpha up to a radius of 62.5 and nothing past 63.5, which softens the
                    // rim over one pixel and leaves the corners clear.
                    c.a = Mathf.Clamp01(mid - r);
                    px[y * n + x] = c;
                }
            tex.SetPixels(px); tex.Apply();
            return UnityEngine.Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100);
        }

        /// <summary>The plate behind the medallion: iron edge, bronze band, dark
        /// face, with rounded corners.</summary>
        static Sprite BuildPlate()
        {
            const int n = 48;
            Texture2D tex = PartyHud.NewTex(n);
            Color[] px = new Color[n * n];
            for (int py = 0; py < n; py++)
                for (int x = 0; x < n; x++)
                {
                    // Dx and dy are how far a pixel lies into one of the 7 pixel corner squares;
                    // inside one, the edge distance is taken to the rounded arc.
                    float dx = Mathf.Max(7 - x, x - (n - 8), 0), dy = Mathf.Max(7 - py, py - (n - 8), 0);
                    float corner = 7 - Mathf.Sqrt(dx * dx + dy * dy);
                    float edge = Mathf.Min(Mathf.Min(x, n - 1 - x), Mathf.Min(py, n - 1 - py));
                    if (dx > 0 && dy > 0) edge = Mathf.Min(edge, corner);
                    float shade = py / (n - 1f);
                    Color c;
                    if (edge < 1.5f) c = Iron;
                    else if (edge < 3.5f) c = Bronze * (0.6f + 0.45f * shade);
                    else if (edge < 4.5f) c = Iron * 0.8f;
                    else c = Color.Lerp(new Color(0.085f, 0.07f, 0.055f), new Color(0.16f, 0.13f, 0.1f), shade);
                    // The arc fades out over one pixel, and the whole plate is a little
                    // see-through.
                    c.a = (dx > 0 && dy > 0 ? Mathf.Clamp01(corner + 0.5f) : 1f) * 0.94f;
                    px[py * n + x] = c;
                }
            tex.SetPixels(px); tex.Apply();
            // Four corners kept whole; the middle of each side alone stretches.
            return UnityEngine.Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, new Vector4(10, 10, 10, 10));
        }

        static Texture2D NewTex(int n)
        {
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            // Clamping stops bilinear sampling from pulling the opposite edge into the rim.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        class Row
        {
            public RectTransform Root, Hp, Trail, St;
            public Image HpImg, MedalImg;
            public RawImage Photo;
            public TMP_Text Name, Value, Initial;
            public string Shown;
            public float ShownHp = -1, ShownTrail = -1, ShownSt = -1;
            // What is on the bar now, in numbers rather than in ways of writing them.
            public int ShownKey = int.MinValue;
        }
    }
}
