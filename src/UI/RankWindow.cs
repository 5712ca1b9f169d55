/*
 * Three independent pieces of UI code share this file. A rankings window sends the server a "rank"
 * request for a category. It rebuilds its whole layout whenever Client.Version changes, and shows
 * rows only once Client.RankCat matches the requested category. An amount popup lets the user pick
 * between 1 and a maximum, then hands that number to a one-shot callback; its keyboard input only
 * works while something calls Tick each frame. A Steam avatar helper finds Steamworks by
 * reflection and resolves a player's Steam id from the server's player list. It returns null,
 * retrying at most every two seconds, until Steam has the picture, then caches a circle-cropped
 * texture for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    /// <summary>Rankings: players and guilds, each in several categories. Your own line is marked.</summary>
    internal class RankWindow : MonoBehaviour
    {
        /// <summary>
        /// Set by Open and cleared by Close; Update does nothing while it is false.
        /// </summary>
        internal static bool IsOpen;

        private static RectTransform _root;
        private static RectTransform _body;
        private static TMP_Text _title;
        /// <summary>
        /// The category key; its "p_" or "g_" prefix picks players or guilds. It keeps its value
        /// across closes, so reopening shows the last board viewed.
        /// </summary>
        private static string _cat = "p_overall";
        /// <summary>
        /// Starts at -1 so the first comparison with Client.Version triggers a rebuild; Rebuild
        /// stores the version it drew.
        /// </summary>
        private static int _lastVersion = -1;
        private static bool _guilds;

        /// <summary>
        /// Other windows are closed first. The window is built only on the first open and reused
        /// after that. Every open sends a fresh request for the current category.
        /// </summary>
        internal static void Open()
        {
            if (!V.CanBuild) return;
            UiState.CloseAll();
            if (_root == null)
            {
                _root = V.Window(V.Canvas, "ValheimNPCs_Rank", new Vector2(1000, 820), Vector2.zero, Close, out _title);
                _body = V.Body(_root);
            }
            _title.text = Translations.Get("rank_title");
            _root.gameObject.SetActive(true);
            IsOpen = true;
            Request(_cat);
        }

        internal static void Close()
        {
            // Stamps UiState.ClosedFrame only on a real open-to-closed change, so repeated Close
            // calls leave the stamp of the actual close.
            if (IsOpen) UiState.ClosedFrame = Time.frameCount;
            IsOpen = false;
            if (_root != null) _root.gameObject.SetActive(false);
        }

        /// <summary>Ask the server for a board.</summary>
        private static void Request(string cat)
        {
            // Clearing RankList and RankCat before sending makes Rebuild show the waiting text
            // until a reply for this category arrives. For example, switching to "g_level" sets
            // _guilds, and "" != "g_level" gives the waiting label.
            _cat = cat;
            _guilds = cat.StartsWith("g_", StringComparison.Ordinal);
            Client.RankList.Clear();
            Client.RankCat = "";
            Client.Send("rank", w => w.Write(cat));
            Rebuild();
        }

        private void Update()
        {
            if (!IsOpen) return;
            // Escape, a destroyed root or the loss of the local player each close the window.
            if (_root == null || Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // Polls the version number instead of listening for events; any change redraws
            // everything.
            if (Client.Version != _lastVersion) Rebuild();
        }

        /// <summary>
        /// Destroys and recreates the body on every call. The left column is 250 wide and holds the
        /// player/guild tabs and category buttons; the board fills the remaining width.
        /// </summary>
        private static void Rebuild()
        {
            _lastVersion = Client.Version;
            V.Clear(_body);

            RectTransform split = V.Row(_body, 12, -1);
            V.Size(split, -1f, -1f, -1f, 1f);
            var splitRow = split.GetComponent<HorizontalLayoutGroup>();
            splitRow.childForceExpandHeight = true;
            splitRow.childAlignment = TextAnchor.UpperLeft;

            // Category column
            RectTransform categories = V.Column(split, 6f);
            V.Size(categories, 250f, -1f, 0f, -1f);

            RectTransform tabs = V.Row(categories, 6, 40);
            V.Tab(tabs, Translations.Get("rank_players"), !_guilds, () => Request("p_overall"), 121f);
            V.Tab(tabs, Translations.Get("rank_guilds"), _guilds, () => Request("g_overall"), 121f);

            RectTransform catScroll = V.Scroll(categories, false, default, 200);
            // Only categories with the current mode's prefix are listed.
            foreach (string cat in Server.RankCategories.Where(c => c.StartsWith(_guilds ? "g_" : "p_")))
            {
                // Categories ending in "_rich" are skipped when Client.RankWealth is false.
                if (!Client.RankWealth && cat.EndsWith("_rich", StringComparison.Ordinal)) continue; // valuation is turned off
                // Local copy captured by the click lambda, so each button requests its own
                // category.
                string c = cat;
                Button button = V.Button(catScroll, Translations.Get("rank_" + c), () => Request(c), height: 38f);
                // Highlights the button of the category being shown.
                V.Mark(button, _cat == c);
                var cLabel = button.GetComponentInChildren<TMP_Text>();
                if (cLabel != null)
                {
                    cLabel.alignment = TextAlignmentOptions.Left;                 // text from the left
                    cLabel.margin = new Vector4(12, 0, 6, 0);                     // no longer glued to the edge
                    cLabel.overflowMode = TextOverflowModes.Truncate;             // long names cut off
                }
            }

            // Board
            RectTransform board = V.Column(split, 6f);
            V.Size(board, flexW: 1);
            V.Label(board, Translations.Get("rank_" + _cat), 24, V.Gold, TextAlignmentOptions.Left);

            RectTransform head = V.Row(board, 10, 26);
            head.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(12, 30, 0, 0);
            V.Size(V.Label(head, "#", 15, V.Muted, TextAlignmentOptions.Center), 56f);
            V.Size(V.Label(head, Translations.Get(_guilds ? "rank_col_guild" : "rank_col_player"), 15, V.Muted), flexW: 1);
            V.Size(V.Label(head, Translations.Get("rank_col_value"), 15, V.Muted, TextAlignmentOptions.Right), 170f);

            RectTransform list = V.Scroll(board, false, default, 300);
            // Rows appear only when the received category equals the requested one, so a late
            // reply for a previous category still shows as waiting.
            bool ready = Client.RankCat == _cat;
            if (!ready)
            {
                V.Label(list, Translations.Get("waiting_server"), 18, V.Muted, TextAlignmentOptions.Left);
            }
            else if (Client.RankList.Count == 0)
            {
                V.Label(list, Translations.Get("rank_empty"), 18, V.Muted, TextAlignmentOptions.Left);
            }
            else
            {
                for (int i = 0; i < Client.RankList.Count; i++)
                {
                    RankEntry e = Client.RankList[i];
                    // The first three rows are taller with larger text and a brown tint; the
                    // player's own row is tinted green instead, whatever its position.
                    bool top3 = i < 3;
                    RectTransform row = V.BoxRow(list, top3 ? 54f : 42f, 12);
                    Image bg = row.GetComponent<Image>();
                    if (e.Mine) { bg.color = new Color(0.25f, 0.45f, 0.15f, 0.45f); }
                    else if (top3) { bg.color = new Color(0.45f, 0.32f, 0.10f, 0.35f); }

                    // Gold, silver and bronze colours for places 1 to 3, one neutral colour for
                    // the rest.
                    string medal = i == 0 ? "#FFD54A" : i == 1 ? "#D8D8D8" : i == 2 ? "#E0995E" : "#a89878";
                    V.Size(V.Label(row, $"<color={medal}><b>{i + 1}º</b></color>", top3 ? 26 : 19,
                        V.TextColor, TextAlignmentOptions.Center), 56f);
                    RectTransform nameColumn = V.Column(row, 0f);
                    V.Size(nameColumn, flexW: 1);
                    // Guilds show the part of Extra before "·" ahead of the name.
                    string name = _guilds
                        ? e.Extra.Split('·')[0].Trim() + " " + e.Name
                        : (e.Extra + " " + Client.Styled(e.Name)).Trim();
                    V.Label(nameColumn, e.Mine ? "<color=#8CF272>" + name + "</color>" : name,
                        top3 ? 21 : 18, V.TextColor, TextAlignmentOptions.Left)
                        .overflowMode = TextOverflowModes.Truncate;
                    // Guild level over a second line, with the progress to the next.
                    if (_guilds && _cat == "g_level" && e.Extra.Contains("·"))
                    {
                        V.Label(nameColumn, e.Extra.Substring(e.Extra.IndexOf('·') + 1).Trim(), 14,
                            V.Muted, TextAlignmentOptions.Left);
                    }
                    V.Size(V.Label(row, Format(_cat, e.Value), top3 ? 21 : 18, V.Gold, TextAlignmentOptions.Right), 170f);
                }
            }

            RectTransform footer = V.Row(board, 8f, 34);
            if (ready)
            {
                string who = Translations.Get(_guilds ? "rank_my_guild" : "rank_me");
                // A positive RankMyPos counts as ranked; zero or below gives the not-ranked
                // message.
                string own = Client.RankMyPos > 0
                    ? Translations.F("rank_my_pos", who, Client.RankMyPos, Format(_cat, Client.RankMyValue))
                    : Translations.F("rank_not_ranked", who);
                V.Label(footer, own, 17, V.TextColor, TextAlignmentOptions.Left);
            }
            V.Flex(footer);
            V.Label(footer, Translations.Get("rank_hint"), 14, V.Muted, TextAlignmentOptions.Left);

            // Recalculates the layout now instead of at the end of the frame, so the new rows are
            // sized straight away.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        /// <summary>
        /// The order of the checks matters: "g_level" is tested before the "_overall" suffix.
        /// "p_explore" holds hundredths, so 4567 shows as "45.67%". Wealth and "p_sold" values get
        /// the currency item's name added; anything else is grouped with N0, so 12345 becomes
        /// "12,345" in English formatting.
        /// </summary>
        private static string Format(string cat, long value)
        {
            if (cat == "g_level")
                return Translations.F("g_level", value);
            if (cat.EndsWith("_overall", StringComparison.Ordinal))
                return Translations.F("rank_points", value.ToString("N0"));
            if (cat == "p_explore")
                return (value / 100f).ToString("0.00") + "%";
            if (cat.EndsWith("_rich", StringComparison.Ordinal) || cat == "p_sold")
                return $"{value:N0} {ItemUtil.ItemName(Client.Currency)}";
            return value.ToString("N0");
        }
    }

    /// <summary>A square with the item and its name, then a slider - the amount to take.</summary>
    internal static class SplitPopup
    {
        /// <summary>
        /// Full-screen dimming layer and parent of the panel; its active state is what IsOpen
        /// reports.
        /// </summary>
        private static RectTransform _blocker;
        private static RectTransform _panel;
        private static Image _icon;
        private static TMP_Text _name;
        private static TMP_Text _count;
        private static Slider _slider;
        /// <summary>
        /// Cleared by Close, so a callback fires at most once per Show.
        /// </summary>
        private static System.Action<int> _ok;

        internal static bool IsOpen
        {
            get { return _blocker != null && _blocker.gameObject.activeSelf; }
        }

        /// <summary>
        /// Ignores a max below 1 or a null callback. The slider starts at half the maximum, rounded
        /// down but never below 1: max 7 starts at 3, max 1 at 1.
        /// </summary>
        internal static void Show(Sprite icon, string name, int max, System.Action<int> ok)
        {
            if (max < 1 || ok == null) return;
            if (_blocker == null) Build();
            _ok = ok;

            _icon.sprite = icon;
            _icon.enabled = icon != null;
            _icon.color = Color.white;
            _name.text = name;
            _slider.minValue = 1;
            _slider.maxValue = max;
            _slider.wholeNumbers = true;
            // Setting the value without notification skips the slider listener, so the count label
            // is refreshed by hand on the next line.
            _slider.SetValueWithoutNotify(Mathf.Max(1, max / 2));
            UpdateCount();
            // Drawn after its siblings, so it sits above any window already open on the canvas.
            _blocker.SetAsLastSibling();                 // always on top of whoever called
            _blocker.gameObject.SetActive(true);
        }

        internal static void Close()
        {
            _ok = null;
            if (_blocker != null) _blocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Does nothing unless a caller runs it every frame. Enter confirms; the arrow keys step by
        /// one, and the slider keeps the value between 1 and max.
        /// </summary>
        internal static void Tick()
        {
            if (!IsOpen) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { Confirm(); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { _slider.value -= 1; return; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) _slider.value += 1;
        }

        private static void Confirm()
        {
            // The callback is copied first because Close nulls _ok. The popup is hidden before the
            // callback runs.
            var ok = _ok;
            int amount = Mathf.RoundToInt(_slider.value);
            Close();
            ok?.Invoke(amount);
        }

        private static void UpdateCount()
        {
            // Shows "3 / 7" for value 3 of maximum 7.
            _count.text = $"{Mathf.RoundToInt(_slider.value)} / {Mathf.RoundToInt(_slider.maxValue)}";
        }

        // ---------------------------------------------------------------- build

        private static void Build()
        {
            _blocker = V.Rect(V.Canvas, "ValheimNPCs_Split");
            V.Stretch(_blocker);
            _blocker.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.35f);
            // A click on the dimmed area cancels through Close.
            _blocker.gameObject.AddComponent<Button>().onClick.AddListener(Close);      // click outside = cancel

            _panel = V.Rect(_blocker, "Panel");
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.sizeDelta = new Vector2(440, 230);
            V.WoodBackground(_panel.gameObject.AddComponent<Image>());
            var layout = _panel.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(24, 24, 18, 20);
            layout.spacing = 12;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            RectTransform head = V.Row(_panel, 12, 56);
            _icon = V.Icon(head, null, 52);
            _name = V.Label(head, "", 22, V.Gold, TextAlignmentOptions.Left);
            V.Size(_name, flexW: 1);

            RectTransform bar = V.Row(_panel, 12, 30);
            // The change listener keeps the count label in step, including after arrow-key steps,
            // which set value and so notify.
            _slider = V.Slider(bar, 0, _ => UpdateCount(), 280);
            V.Size(_slider, flexW: 1);
            _count = V.Label(bar, "", 20, V.TextColor, TextAlignmentOptions.Right);
            V.Size(_count, 90f);

            RectTransform buttons = V.Row(_panel, 10, 40);
            V.Flex(buttons);
            V.Button(buttons, "OK", Confirm, 120, 38);
            V.Button(buttons, Translations.Get("btn_cancel"), Close, 140, 38);

            // Built hidden; only Show activates it.
            _blocker.gameObject.SetActive(false);
        }
    }

    /// <summary>Faces from Steam for the guild list. Only when Steam is actually there,
    /// through reflection, and only until its picture comes - the initial until then,
    /// never a crash when there's no Steam.</summary>
    internal static class SteamAvatars
    {
        /// <summary>
        /// Successfully loaded textures by Steam id; entries are never removed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ulong, Texture2D> Cache
            = new System.Collections.Generic.Dictionary<ulong, Texture2D>();
        /// <summary>
        /// Earliest Time.time at which another load attempt may run for each id.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ulong, float> NextTry
            = new System.Collections.Generic.Dictionary<ulong, float>();

        /// <summary>
        /// _looked makes the reflection lookup run once; _ok keeps its result, so a failed lookup
        /// is never retried.
        /// </summary>
        private static bool _looked, _ok;
        private static System.Reflection.ConstructorInfo _steamId;
        private static System.Reflection.MethodInfo _large, _request, _size, _rgba;

        /// <summary>The face of a guild's leader, by the name the server knows them - or by
        /// the Steam id it knows, which doesn't depend on who's online right now.</summary>
        internal static Texture2D For(string playerName, ulong steam)
        {
            // An explicit Steam id wins over a name lookup. After a miss, further calls return
            // null without touching Steam for two seconds: a failed try at t=10 blocks calls until
            // t=12. Exceptions are logged and count as a miss.
            if (!Init()) return null;
            ulong id = steam != 0ul ? steam : (string.IsNullOrEmpty(playerName) ? 0ul : SteamIdOf(playerName));
            if (id == 0ul) return null;
            Texture2D hit;
            if (Cache.TryGetValue(id, out hit)) return hit;
            float next;
            if (NextTry.TryGetValue(id, out next) && Time.time < next) return null;
            NextTry[id] = Time.time + 2f;                     // not once per frame
            try { hit = Load(id); }
            catch (Exception e) { Plugin.Log.LogDebug("Foto da Steam: " + e.Message); hit = null; }
            if (hit != null) { Cache[id] = hit; Plugin.Log.LogDebug("Foto da Steam de " + playerName + " carregada."); }
            return hit;                                       // null while Steam is still fetching
        }

        private static bool Init()
        {
            // The RequestUserInformation method is looked up but not required for _ok; Load calls
            // it only if it was found.
            if (_looked) return _ok;
            _looked = true;
            try
            {
                Type friends = SteamType("Steamworks.SteamFriends");
                Type utils = SteamType("Steamworks.SteamUtils");
                Type csteamId = SteamType("Steamworks.CSteamID");
                if (friends != null && utils != null && csteamId != null)
                {
                    _steamId = csteamId.GetConstructor(new[] { typeof(ulong) });
                    _large = friends.GetMethod("GetLargeFriendAvatar", new[] { csteamId });
                    _request = friends.GetMethod("RequestUserInformation", new[] { csteamId, typeof(bool) });
                    _size = utils.GetMethod("GetImageSize");
                    _rgba = utils.GetMethod("GetImageRGBA");
                    _ok = _steamId != null && _large != null && _size != null && _rgba != null;
                }
                Plugin.Log.LogInfo(_ok ? "Foto da Steam no grupo: ligada." : "Foto da Steam no grupo: Steam não encontrada (fica a inicial).");
            }
            catch (Exception e) { Plugin.Log.LogDebug("Foto da Steam: sem Steam (" + e.Message + ")"); }
            return _ok;
        }

        private static Type SteamType(string name)
        {
            // Scans every loaded assembly and returns the first type with that full name;
            // exceptions from GetType are swallowed.
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = asm.GetType(name, false); } catch { }
                if (t != null) return t;
            }
            return null;
        }

        private static readonly System.Collections.Generic.Dictionary<string, ulong> ByName
            = new System.Collections.Generic.Dictionary<string, ulong>();
        /// <summary>
        /// Starts at -10 so the first lookup always refreshes, since Time.time + 10 exceeds 3.
        /// </summary>
        private static float _namesAt = -10f;

        private static ulong SteamIdOf(string playerName)
        {
            // The server keeps the Steam id of whoever is online now - the name comes
            // from there, not from people standing near you.
            if (Time.time - _namesAt > 3f && ZNet.instance != null)
            {
                _namesAt = Time.time;
                ByName.Clear();
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                {
                    string id = PlatformId(info);
                    if (!string.IsNullOrEmpty(info.m_name) && id.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var m = System.Text.RegularExpressions.Regex.Match(id, @"\d{15,20}");
                        ulong sid;
                        if (m.Success && ulong.TryParse(m.Value, out sid)) ByName[info.m_name] = sid;
                    }
                }
                Player local = Player.m_localPlayer;
                if (local != null && !ByName.ContainsKey(local.GetPlayerName()))
                {
                    ulong? mine = MySteamId();
                    if (mine.HasValue && mine.Value != 0ul) ByName[local.GetPlayerName()] = mine.Value;
                }
            }
            ulong found;
            return ByName.TryGetValue(playerName, out found) ? found : 0ul;
        }

        // The platform user id of an online player, read by reflection.
        private static System.Reflection.FieldInfo _platformField;

        private static string PlatformId(ZNet.PlayerInfo info)
        {
            object user = info.m_userInfo;
            // The field is looked up once, on the first player's user-info type, and reused for
            // all later calls; a missing field gives "".
            if (_platformField == null) _platformField = user.GetType().GetField("m_id");
            return _platformField?.GetValue(user)?.ToString() ?? "";
        }

        private static ulong? MySteamId()
        {
            try
            {
                Type steamUser = SteamType("Steamworks.SteamUser");
                System.Reflection.MethodInfo m = steamUser?.GetMethod("GetSteamID", Type.EmptyTypes);
                object id = m == null ? null : m.Invoke(null, null);
                System.Reflection.FieldInfo field = id?.GetType().GetField("m_SteamID");
                // Reads the numeric id out of the CSteamID value; any failure along the way
                // returns null.
                return field == null ? default(ulong?) : (ulong)field.GetValue(id);
            }
            catch { return null; }
        }

        private static Texture2D Load(ulong id)
        {
            object csteam = _steamId.Invoke(new object[] { id });
            // A handle of 0 or below means Steam has no image yet. Load then asks Steam for the
            // user's information and returns null, so For retries after its two-second wait.
            int handle = (int)_large.Invoke(null, new[] { csteam });
            if (handle <= 0) { _request?.Invoke(null, new object[] { csteam, false }); return null; }

            // The width and height come back through the out-parameter slots of this array.
            object[] args = { handle, 0u, 0u };
            if (!(bool)_size.Invoke(null, args)) return null;
            int w = (int)(uint)args[1], h = (int)(uint)args[2];
            // Sizes above 1024 on either side are refused; a 184×184 image needs 184·184·4 =
            // 135424 bytes.
            if (w <= 0 || h <= 0 || w > 1024 || h > 1024) return null;

            byte[] raw = new byte[w * h * 4];
            if (!(bool)_rgba.Invoke(null, new object[] { handle, raw, raw.Length })) return null;
            return Round(raw, w, h);
        }

        /// <summary>RGBA with the border cut into a circle - rows come upside down.</summary>
        private static Texture2D Round(byte[] raw, int w, int h)
        {
            // Rows are flipped because source row h-1-yy becomes texture row yy. Alpha fades to
            // zero across the last pixel inside radius r. For 64×64, the centre is 31.5 and r is
            // 32, so corner pixel (0,0) at distance about 44.5 gets alpha 0 while pixels near the
            // centre keep their own alpha.
            var pixels = new Color32[w * h];
            float cx = (w - 1f) / 2f, cy = (h - 1f) / 2f, r = Mathf.Min(w, h) / 2f;
            for (int yy = 0; yy < h; yy++)
            {
                for (int xx = 0; xx < w; xx++)
                {
                    int i = ((h - 1 - yy) * w + xx) * 4;
                    float d = Mathf.Sqrt((xx - cx) * (xx - cx) + (yy - cy) * (yy - cy));
                    byte a = (byte)(Mathf.Clamp01(r - d) * raw[i + 3]);
                    pixels[yy * w + xx] = new Color32(raw[i], raw[i + 1], raw[i + 2], a);
                }
            }
            // No mipmaps, with clamped wrapping so the transparent edge does not repeat onto the
            // opposite side.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }
    }
}
