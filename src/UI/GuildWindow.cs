/*
 * Draws and drives the guild window, a single static panel that is torn down and rebuilt whenever
 * something changes rather than updated in place. Open creates the window once, picks the tab and
 * calls Rebuild. Update toggles the window with the configured key, closes it on Escape, and sets
 * _dirty when Client.Version or the guild chat count moves. Rebuild then dispatches to one Build
 * method for the current tab. Form text, the chosen tab and the pending confirmation live in
 * static fields, so they survive each rebuild. Every action ends in a Client.Send command string,
 * some preceded by a SplitPayment/TakeFromBag payment and some by ConfirmButton's two-click gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    /// <summary>
    /// A MonoBehaviour only so that Update runs each frame; every other member is static, so the
    /// fields describe one shared window and the static builders can reach them from button
    /// callbacks.
    /// </summary>
    internal class GuildWindow : MonoBehaviour
    {
        /// <summary>
        /// Set true only in Open and false only in Close; Update returns early while it is false,
        /// so no rebuilds happen while the window is hidden.
        /// </summary>
        internal static bool IsOpen;

        /// <summary>
        /// _root is created once in Open and then only shown or hidden; _body is the container each
        /// Rebuild refills.
        /// </summary>
        static RectTransform _root, _body;
        static TMP_Text _title;
        /// <summary>
        /// Kept between openings, so reopening returns to the last tab; Open overrides it to Shop
        /// when opened from an NPC and moves it off Shop otherwise.
        /// </summary>
        static Tab _tab = Tab.Members;
        /// <summary>
        /// _dirty is a rebuild request that Update honours on the next frame in which the player is
        /// not typing; _fromNpc decides whether the Shop tab and the guild creation form are
        /// offered.
        /// </summary>
        static bool _fromNpc, _dirty;
        /// <summary>
        /// Snapshots of Client.Version and the chat count at the last rebuild; the -1 start makes
        /// sure they differ from any real count before the first Rebuild records them.
        /// </summary>
        static int _lastVersion = -1, _lastChat = -1;
        /// <summary>
        /// _motd, _tag and _color are editable copies of the guild's settings, refilled only when
        /// _formGuild changes; _confirm holds the id of the ConfirmButton waiting for its second
        /// click, with "" meaning none.
        /// </summary>
        static string _motd, _tag, _color, _confirm = "";
        /// <summary>
        /// Text typed into the create, invite and chat inputs, kept here because each rebuild makes
        /// new input fields that are seeded from these values.
        /// </summary>
        static string _newName = "", _newTag = "", _newColor = "#9AE3FF", _invite = "", _chat = "";
        /// <summary>
        /// Id of the guild whose settings were last copied into the form; Open resets it so that
        /// every opening reloads the form from fresh guild data.
        /// </summary>
        static string _formGuild = "";
        /// <summary>
        /// Makes BuildNoGuild send "g_list" once per opening instead of on every rebuild; Open
        /// resets it.
        /// </summary>
        static bool _askedList;
        static string _applyText = "";
        /// <summary>
        /// Form copy of the recruiting switch, sent only when Save is pressed in the settings tab.
        /// </summary>
        static bool _recruiting = true;
        // Diplomacy / wars state.
        static string _peaceAmount = "0", _mercName = "";
        /// <summary>
        /// _hoursGuild stores the key built in WarHoursBox from the guild id and its current hours,
        /// so the hour inputs are refilled only when those values change.
        /// </summary>
        static string _hourFrom = "", _hourTo = "", _hoursGuild = "";
        /// <summary>
        /// Starts false, so the war guide is collapsed until the player expands it.
        /// </summary>
        static bool _warGuideOpen;
        /// <summary>
        /// Thumbnail sprites keyed by the serialized crest string; Thumb fills it and empties it
        /// once it grows past 400 entries.
        /// </summary>
        static readonly Dictionary<string, Sprite> Thumbs = new Dictionary<string, Sprite>();
        // Crest designer state.
        static Crest.Data _crest;
        /// <summary>
        /// "guild id|crest string" that _crest was last parsed from; a new value discards any
        /// unsaved edits.
        /// </summary>
        static string _crestFor = "";
        /// <summary>
        /// Allocated on the first BuildCrest and reused afterwards, refilled by Crest.Fill on every
        /// rebuild and on every colour or size change.
        /// </summary>
        static Texture2D _preview;
        /// <summary>
        /// The RawImage made by the latest BuildCrest; RefreshPreview points it back at _preview
        /// after each redraw.
        /// </summary>
        static RawImage _previewImage;

        internal static void Open(bool fromNpc)
        {
            // When V.CanBuild is false, Open returns before touching any state, so the window
            // stays closed and its tab is left unchanged.
            if (!V.CanBuild) return;
            // UiState.CloseAll runs before this window is shown.
            UiState.CloseAll();
            if (_root == null)
            {
                // The window is built only on the first opening and its Close callback is wired to
                // Close; later openings reuse it and only change its contents.
                _root = V.Window(V.Canvas, "ValheimNPCs_Guild", new Vector2(1180, 800),
                    Vector2.zero, Close, out _title);
                _body = V.Body(_root);
            }

            _fromNpc = fromNpc;
            // Opening from an NPC always lands on the Shop tab; a normal opening leaves the
            // remembered tab alone unless it is Shop, which needs the NPC context.
            if (fromNpc) _tab = Tab.Shop;
            else if (_tab == Tab.Shop) _tab = Tab.Members;
            // The three resets together mean a reopened window has no armed confirmation, reloads
            // the settings form and asks again for the guild list.
            _confirm = "";
            _formGuild = "";
            _askedList = false;
            _root.gameObject.SetActive(true);
            IsOpen = true;

            // Skipped when the client is not ready; Rebuild then shows the waiting label instead
            // of guild contents.
            if (Client.Ready) Client.Send("g_view");
            Rebuild();
        }

        internal static void Close()
        {
            // UiState.ClosedFrame is written only when the window really was open, so calling
            // Close on a hidden window does not change it.
            if (IsOpen) UiState.ClosedFrame = Time.frameCount;
            IsOpen = false;
            if (_root != null) _root.gameObject.SetActive(false);
        }

        void Update()
        {
            // The guild key opens the window only when no text field has focus, no other UI is
            // open, and the inventory and map are closed; when the window is already open, the
            // same key closes it.
            if (Player.m_localPlayer != null && Plugin.GuildKey.Value.IsDown() &&
                !UiState.Typing && (IsOpen || !UiState.AnyOpen) &&
                !InventoryGui.IsVisible() && !Minimap.IsOpen())
            {
                if (IsOpen) Close(); else Open(false);
                // Returns straight away; Open has already rebuilt, so no second rebuild is needed
                // this frame.
                return;
            }
            if (!IsOpen) return;
            // The window also closes if its root has gone, if the local player no longer exists,
            // or on Escape.
            if (_root == null || Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // Any change to the client's data version or the number of chat lines marks the window
            // for a rebuild.
            if (Client.Version != _lastVersion || Client.GuildChat.Count != _lastChat) _dirty = true;
            // While the player is typing the rebuild waits, so the focused input is not replaced
            // mid-edit; _dirty stays set and the rebuild runs on the first frame typing stops.
            if (_dirty && !UiState.Typing) Rebuild();
        }

        static void Rebuild()
        {
            // The flag and both counters are reset before any drawing, so a change that arrives
            // during this rebuild still differs from the recorded values and triggers another
            // rebuild.
            _dirty = false;
            _lastVersion = Client.Version;
            _lastChat = Client.GuildChat.Count;
            // The Chat tab passes a key that contains the frame number, so it differs on every
            // rebuild, while other tabs pass their tab name, which stays the same between rebuilds
            // of one tab.
            V.Clear(_body, _tab == Tab.Chat ? "chat" + Time.frameCount : _tab.ToString());

            var tabs = V.Row(_body, 8f, 36f);
            V.Flex(tabs);
            // The Shop button appears only when the window was opened from an NPC and the player
            // is in a guild, and it is marked while Shop is selected.
            if (_fromNpc && Client.MyGuild != null)
                V.Mark(V.Button(tabs, Translations.Get("btn_guild_shop"), () => { _tab = Tab.Shop; _dirty = true; }, 200f, 36f), _tab == Tab.Shop);
            V.Button(tabs, Translations.Get("btn_ranking"), RankWindow.Open, 180f, 36f);

            var g = Client.MyGuild;
            // Without a guild the title is a plain translated string; with one it is the guild's
            // Shown text in brackets, coloured by the guild colour passed through SafeColor with a
            // default, followed by the name.
            _title.text = g == null
                ? Translations.Get("g_title")
                : "<color=" + Client.SafeColor(g.color, "#9AE3FF") + ">[" + g.Shown + "]</color> " + g.name;

            if (!Client.Ready)
            {
                V.Label(_body, Translations.Get("waiting_server"), 18f, V.Muted, TextAlignmentOptions.Left);
            }
            else if (g == null)
            {
                BuildNoGuild();
            }
            else
            {
                // The settings copies are loaded only when the guild id differs from the last one
                // loaded, so unsaved edits in Settings survive rebuilds caused by server updates.
                if (_formGuild != g.id)
                {
                    _formGuild = g.id;
                    _motd = g.motd ?? "";
                    _tag = g.tag ?? "";
                    _color = g.color ?? "#9AE3FF";
                    _recruiting = g.recruiting;
                }

                BuildHeader(g);

                // A guest only gets the members, the chat and the shop.
                if (Client.GuestOnly && _tab != Tab.Members && _tab != Tab.Chat && _tab != Tab.Shop) _tab = Tab.Members;

                // The tab row is drawn after the guest check above, so a guest sees only Members
                // and Chat here.
                var row = V.Row(_body, 6f, 40f);
                TabButton(row, Tab.Members, "g_tab_members");
                TabButton(row, Tab.Chat, "g_tab_chat");
                if (!Client.GuestOnly)
                {
                    TabButton(row, Tab.Quests, "g_tab_quests");
                    TabButton(row, Tab.Bank, "g_tab_bank");
                    TabButton(row, Tab.War, "g_tab_war");
                    // The Allies tab appears if the host allows any allies or if the guild already
                    // has some, so existing alliances stay visible and breakable even when the
                    // allowed count is zero.
                    if (Client.WarMaxAllies > 0 || Client.MyGuild.allies.Count > 0)
                        TabButton(row, Tab.Allies, "g_tab_allies");
                    TabButton(row, Tab.Crest, "g_tab_crest");
                    TabButton(row, Tab.Ranks, "g_tab_ranks");
                    TabButton(row, Tab.Settings, "g_tab_settings");
                }

                switch (_tab)
                {
                    case Tab.Members: BuildMembers(g); break;
                    case Tab.Chat: BuildChat(); break;
                    case Tab.Quests: BuildQuests(g); break;
                    case Tab.Bank: BuildBank(g); break;
                    case Tab.War: BuildWar(g); break;
                    case Tab.Allies: BuildAllies(g); break;
                    case Tab.Crest: BuildCrest(g); break;
                    case Tab.Shop: BuildGuildShop(g); break;
                    case Tab.Ranks: BuildRanks(g); break;
                    case Tab.Settings: BuildSettings(g); break;
                }
            }

            // Layout is forced before reading the scroll view so the new contents are measured in
            // this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
            var scroll = _body.GetComponentInChildren<ScrollRect>();
            // On the Chat tab the scroll view is set to 0, the bottom of a Unity ScrollRect, so
            // the newest lines are visible after each rebuild.
            if (scroll != null && _tab == Tab.Chat) scroll.verticalNormalizedPosition = 0f;
        }

        private enum Tab { Members, Chat, Quests, Bank, War, Allies, Crest, Ranks, Settings, Shop }

        static void TabButton(Transform parent, Tab tab, string key)
        {
            // Switching tabs disarms any pending confirmation, and both War and Allies send
            // "g_list" first because both draw from Client.GuildList.
            V.Tab(parent, Translations.Get(key), _tab == tab, () => { _tab = tab; _confirm = ""; if (tab == Tab.War || tab == Tab.Allies) Client.Send("g_list"); _dirty = true; }, 114f);
        }

        // Fights cost real coins out of the bag — declaring one is never for free.
        static void DeclareWar(string targetId)
        {
            long bag;
            // Only the part of WarCost not covered by Client.Balance(Currency, true) is asked of
            // SplitPayment, floored at zero: with a cost of 500 and a balance of 300 it asks for
            // 200; with a balance of 800 it asks for 0.
            if (!Client.SplitPayment(Math.Max(0, Client.WarCost - Client.Balance(Client.Currency, true)), out bag, 0)) { Client.Show(Translations.Get("msg_no_funds")); return; }
            // The bag amount from SplitPayment is taken locally first and then sent with the
            // declaration, so the request carries what was removed.
            Client.TakeFromBag(bag);
            Client.Send("g_war_declare", w => { w.Write(targetId); w.Write(bag); });
        }

        // Matches the attacker's stake in a war declared on your guild.
        static void StakeWar(string warId, long cost)
        {
            long bag;
            // Same payment path as DeclareWar, but the amount comes from the war card: the
            // attacker's stake, or the pot when no attacker stake is recorded.
            if (!Client.SplitPayment(Math.Max(0, cost - Client.Balance(Client.Currency, true)), out bag, 0)) { Client.Show(Translations.Get("msg_no_funds")); return; }
            Client.TakeFromBag(bag);
            Client.Send("g_war_stake", w => { w.Write(warId); w.Write(bag); });
        }

        // How a war actually works, in one glance. Collapsed by default — it takes room.
        static void WarGuide(Transform content, string coin)
        {
            // The header and the show/hide button are always drawn; the steps below are added only
            // while _warGuideOpen is true.
            var box = V.Box(content, 12, 6f);

            var head = V.Row(box, 8f, 40f);
            V.Label(head, Translations.Get("war_guide_title"), 20f, V.Gold, TextAlignmentOptions.Left);
            V.Flex(head);
            // The toggle calls Rebuild directly rather than setting _dirty, so the guide opens or
            // closes on the same click without waiting for Update.
            V.Button(head, Translations.Get(_warGuideOpen ? "war_guide_hide" : "war_guide_show"),
                () => { _warGuideOpen = !_warGuideOpen; Rebuild(); }, 160f, 38f);

            // Each step adds a gold title label and a wrapped body label to the guide box.
            void Step(string title, string text)
            {
                V.Label(box, title, 17f, new Color(1f, 0.84f, 0.45f), TextAlignmentOptions.Left);
                V.Label(box, text, 15f, V.TextColor, TextAlignmentOptions.Left, wrap: true);
            }

            if (!_warGuideOpen) return;

            Step(Translations.Get("war_g1_t"), Translations.F("war_g1", new object[] { Client.WarCost, coin }));
            Step(Translations.Get("war_g2_t"), Translations.F("war_g2", new object[] { Mathf.RoundToInt(Client.WarZoneRadius) }));
            Step(Translations.Get("war_g3_t"), Translations.F("war_g3", new object[] { Client.WarPrepMinutes }));

            var pts = new StringBuilder();
            pts.Append(Translations.F("war_g4_kill", new object[] { Client.WarPtsKill, Client.WarSameVictim }));
            pts.Append("\n" + Translations.F("war_g4_leader", new object[] { Client.WarPtsLeader }));
            pts.Append("\n" + Translations.F("war_g4_banner", new object[] { Client.WarPtsBanner, Client.WarBannerSeconds, Client.WarBannerDown }));
            // The extra scoring lines for capture points and the smaller-guild bonus appear only
            // when the host has set those values above zero.
            if (Client.WarPoints > 0) pts.Append("\n" + Translations.F("war_g4_point", new object[] { Client.WarPoints, Client.WarPtsPoint }));
            if (Client.WarPtsSmaller > 0) pts.Append("\n" + Translations.F("war_g4_smaller", new object[] { Client.WarPtsSmaller }));
            Step(Translations.Get("war_g4_t"), pts.ToString());

            Step(Translations.Get("war_g5_t"), Translations.Get(Client.WarRespawn ? "war_g5_respawn" : "war_g5"));

            // Starts with duration and bonus, then adds the title, truce and minimum-kill
            // sentences only when those settings are in use; the title needs both a name and a
            // positive day count.
            var g6 = Translations.F("war_g6", new object[] { Server.DurationText(Client.WarMinutes), Client.WarBonus });
            if (!string.IsNullOrEmpty(Client.WarTitle) && Client.WarTitleDays > 0)
                g6 += " " + Translations.F("war_g6_title", new object[] { Client.WarTitle, Client.WarTitleDays });
            if (Client.WarTruceDays > 0) g6 += " " + Translations.F("war_g6_truce", new object[] { Client.WarTruceDays });
            if (Client.WarMinKills > 0) g6 += " " + Translations.F("war_g6_min", new object[] { Client.WarMinKills });
            Step(Translations.Get("war_g6_t"), g6);

            var g7 = Translations.Get("war_g7");
            // The mercenary sentence appears only when mercenaries are allowed at all.
            if (Client.WarMaxMercs > 0) g7 += " " + Translations.F("war_g7_mercs", new object[] { Client.WarMaxMercs, Client.WarMercPercent });
            Step(Translations.Get("war_g7_t"), g7);
        }

        // Your guild's wars, who is staked into them, and the standing declaration.
        static void BuildWar(GuildData g)
        {
            // The DeclareWar right gates every action in this tab (declaring, staking,
            // surrendering, peace, joining and hiring); without it the lists are still drawn.
            var can = Client.CanGuild(GuildRights.DeclareWar);
            var content = V.Scroll(_body, false, default, 120f);
            var coin = ItemUtil.ItemName(Client.Currency);

            // Wars that are still running and in which SideOfGuild puts this guild on a side; they
            // get full cards above the guide.
            var mine = Client.Wars.Where(w => !w.done && w.SideOfGuild(g.id) != 0).ToList();
            var boxCurrent = V.Box(content, 12, 6f);
            V.Label(boxCurrent, Translations.Get("war_active"), 20f, V.Gold, TextAlignmentOptions.Left);
            if (mine.Count == 0) V.Label(boxCurrent, Translations.Get("war_none"), 17f, V.Muted, TextAlignmentOptions.Left);
            foreach (var w in mine) WarCard(boxCurrent, g, w, can, coin);

            WarGuide(content, coin);
            WarHoursBox(content, g, can);

            var boxDeclare = V.Box(content, 12, 6f);
            V.Label(boxDeclare, Translations.F("war_declare_title", new object[] { Client.WarCost, coin, Server.DurationText(Client.WarMinutes) }),
                20f, V.Gold, TextAlignmentOptions.Left);
            if (Client.WarPrepMinutes > 0)
                V.Label(boxDeclare, Translations.F("war_prep_note", new object[] { Client.WarPrepMinutes }), 15f, V.Muted, TextAlignmentOptions.Left);
            if (!can) V.Label(boxDeclare, Translations.Get("war_no_perm"), 16f, V.Muted, TextAlignmentOptions.Left);

            // Every other guild; those already at war with yours, allied or under truce are marked.
            var targets = Client.GuildList.Where(b => b.id != g.id).ToList();
            // Targets are every listed guild except this one, so an empty list means no other
            // guild has been received yet.
            if (targets.Count == 0) V.Label(boxDeclare, Translations.Get("g_browse_empty"), 16f, V.Muted, TextAlignmentOptions.Left);
            foreach (var b in targets)
            {
                var row = V.Row(boxDeclare, 8f, 40f);
                // The target's war hours are shown only when both ends are set and differ; a
                // negative or equal pair means no restriction, matching WarHoursBox.
                var hours = b.warFrom >= 0 && b.warTo >= 0 && b.warFrom != b.warTo
                    ? "  ·  " + Translations.F("war_hours_short", new object[] { b.warFrom, b.warTo })
                    : "";
                V.Label(row,
                    "<color=" + Client.SafeColor(b.color, "#9AE3FF") + ">[" + (string.IsNullOrEmpty(b.tag) ? b.name : b.tag)
                    + "]</color> " + b.name + "  <size=80%><color=#9a9a9a>" + Translations.F("g_level", new object[] { b.level })
                    + " · " + b.members + hours + "</color></size>", 18f, null, TextAlignmentOptions.Left);
                V.Flex(row);
                var other = b.id;
                var trucing = b.truceUntil > Client.Now;
                // Each target gets one status, checked in this order: already at war with this
                // guild, ally, under truce, or else a declare button if the player has the right.
                // The truce hours are rounded up, so 5,400 seconds left shows as 2.
                if (mine.Any(w => w.Involves(b.id))) V.Label(row, Translations.Get("war_at_war"), 16f, new Color(1f, 0.5f, 0.45f), TextAlignmentOptions.Left);
                else if (g.allies.Contains(b.id)) V.Label(row, Translations.Get("ally_tag"), 16f, new Color(0.55f, 0.95f, 0.45f), TextAlignmentOptions.Left);
                else if (trucing) V.Label(row, Translations.F("war_truce_until", new object[] { Math.Ceiling((b.truceUntil - Client.Now) / 3600.0) }), 16f, V.Muted, TextAlignmentOptions.Left);
                else if (can)
                    ConfirmButton(row, "war_" + other, Translations.Get("btn_war_declare"), () => DeclareWar(other), 170f);
            }

            // Wars fought by exactly one of your allies, which your guild can join.
            var joinable = Client.Wars.Where(w => !w.done && w.SideOfGuild(g.id) == 0 &&
                (g.allies.Contains(w.attackerId) ^ g.allies.Contains(w.defenderId))).ToList();
            // The exclusive-or above keeps only wars where exactly one side is an ally, leaving
            // out wars between two allies and wars with no ally in them.
            if (joinable.Count > 0)
            {
                var boxJoin = V.Box(content, 12, 6f);
                V.Label(boxJoin, Translations.Get("war_join_title"), 20f, V.Gold, TextAlignmentOptions.Left);
                foreach (var w in joinable)
                {
                    var row = V.Row(boxJoin, 8f, 40f);
                    // The ally's name goes on the join button, so the player can see whose side
                    // they would join.
                    var ally = g.allies.Contains(w.attackerId) ? w.attackerName : w.defenderName;
                    V.Label(row, w.attackerName + "  x  " + w.defenderName, 18f, null, TextAlignmentOptions.Left);
                    V.Flex(row);
                    var warId = w.id;
                    // Players without the right still see the joinable war listed, just without a
                    // button.
                    if (!can) continue;
                    ConfirmButton(row, "join_" + warId, Translations.F("btn_war_join", new object[] { ally }), () =>
                    {
                        Client.Send("g_war_join", wr => wr.Write(warId));
                    }, 260f);
                }
            }

            // Finished wars are sorted by end time with the latest first, and the history box is
            // left out completely when there are none.
            var done = Client.Wars.Where(w => w.done).OrderByDescending(w => w.endsAt).ToList();
            if (done.Count == 0) return;
            var boxHistory = V.Box(content, 12, 4f);
            V.Label(boxHistory, Translations.Get("war_history"), 20f, V.Gold, TextAlignmentOptions.Left);
            foreach (var w in done)
            {
                // Peace takes precedence over a result; otherwise an empty winner id reads as a
                // draw, and a winner id is turned into the attacker or defender name.
                var result = w.peace ? Translations.Get("war_peace")
                    : string.IsNullOrEmpty(w.winnerId) ? Translations.Get("war_draw") : Translations.F("war_winner", new object[] { w.winnerId == w.attackerId ? w.attackerName : w.defenderName });
                // The coin gain is shown only for the side this guild fought on; for wars it was
                // not part of, the gain is 0 and no suffix is added.
                var gain = w.attackerId == g.id ? w.attackerGain : w.defenderId == g.id ? w.defenderGain : 0;
                var what = gain > 0 ? "  ·  " + Translations.F("war_gain", new object[] { gain, coin }) : "";
                V.Label(boxHistory, string.Format("{0} {1} x {2} {3}  ·  {4}{5}",
                    w.attackerName, w.attackerScore, w.defenderScore, w.defenderName, result, what), 16f, V.TextColor, TextAlignmentOptions.Left);
            }
        }

        // One standing war: the score, who put coin in, who is in the fight, and how to pull out.
        static void WarCard(Transform box, GuildData g, GuildWar w, bool can, string coin)
        {
            // Side 1 is the attacker, and every other value is read as defending, so scores, kills
            // and names are all mirrored to put this guild first.
            var mySide = w.SideOfGuild(g.id);
            var inIt = w.Involves(g.id);
            var iAttack = mySide == 1;
            var score = iAttack ? w.attackerScore : w.defenderScore;
            var theirScore = iAttack ? w.defenderScore : w.attackerScore;
            var enemy = iAttack ? w.defenderName : w.attackerName;
            // Seconds until the war ends, clamped at zero so a war past its end shows 0 h 0 min.
            var left = Math.Max(0, w.endsAt - Client.Now);

            var card = V.Box(box, 10, 4f);
            var head = V.Row(card, 10f, 44f);

            var names = V.Column(head, 2f);
            V.Size(names, flexW: 1);
            V.Label(names, Translations.F("war_vs", new object[] { iAttack ? w.attackerName : w.defenderName, enemy }), 20f, V.TextColor, TextAlignmentOptions.Left);
            // Preparation minutes are rounded up by integer division: 61 seconds left gives (61 +
            // 59) / 60 = 2, and exactly 60 gives 1. After preparation the state is live or paused.
            var state = Client.Now < w.prepUntil
                ? ("<color=#FFD54A>" + Translations.F("war_status_prep", new object[] { (w.prepUntil - Client.Now + 59) / 60 }) + "</color>")
                : (w.live ? "<color=#FF8A7A>" + Translations.Get("war_status_live") + "</color>"
                    : "<color=#c8bca8>" + Translations.Get("war_status_paused") + "</color>");
            // The remaining seconds are split into hours and minutes: 5,000 seconds gives 1 hour
            // and 23 minutes.
            V.Label(names, state + "  ·  " + Translations.F("war_left", new object[] { left / 3600, left % 3600 / 60 })
                + "  ·  " + Translations.F("war_pot", new object[] { w.pot, coin }), 15f, V.Muted, TextAlignmentOptions.Left);

            // Green when ahead, red when behind, gold when tied.
            var c = score > theirScore ? "#8CF272" : score < theirScore ? "#ff8a7a" : "#FFD54A";
            V.Label(head, string.Format("<color={0}>{1} x {2}</color>", c, score, theirScore), 30f, V.TextColor, TextAlignmentOptions.Center);

            var kills = iAttack ? w.attackerKills : w.defenderKills;
            var enemyKills = iAttack ? w.defenderKills : w.attackerKills;
            V.Label(card, Translations.F("war_kills", new object[] { kills, enemyKills }), 15f, V.Muted, TextAlignmentOptions.Left);

            // Once the defender has staked, both stakes are shown; otherwise only the attacker's,
            // using the pot when the attacker stake is zero.
            var stakes = w.defenderStake > 0 ? Translations.F("war_staked_both", new object[] { w.attackerStake, w.defenderStake, coin })
                : Translations.F("war_staked_one", new object[] { w.attackerName, w.attackerStake > 0 ? w.attackerStake : w.pot, coin });
            V.Label(card, stakes, 15f, V.Muted, TextAlignmentOptions.Left, wrap: true);

            // Missing ally or mercenary lists are replaced by empty ones, so the joins below need
            // no null checks.
            var ourAllies = (iAttack ? w.attackerAllyNames : w.defenderAllyNames) ?? new List<string>();
            var theirAllies = (iAttack ? w.defenderAllyNames : w.attackerAllyNames) ?? new List<string>();
            var mercs = w.mercs ?? new List<WarMerc>();
            // Mercenaries on this guild's side are those whose side equals mySide; all the others
            // count as the enemy's.
            var ourMercs = string.Join(", ", mercs.Where(m => m.side == mySide).Select(m => m.name));
            var theirMercs = string.Join(", ", mercs.Where(m => m.side != mySide).Select(m => m.name));

            // The joined mercenary names form a single extra entry after the ally names, added
            // only when there is at least one mercenary.
            if (ourAllies.Count > 0 || ourMercs.Length > 0)
                V.Label(card, Translations.F("war_our_help", new object[] { string.Join(", ", ourAllies.Concat(ourMercs.Length > 0 ? new[] { ourMercs } : new string[0])) }),
                    15f, new Color(0.55f, 0.95f, 0.45f), TextAlignmentOptions.Left, wrap: true);
            if (theirAllies.Count > 0 || theirMercs.Length > 0)
                V.Label(card, Translations.F("war_their_help", new object[] { string.Join(", ", theirAllies.Concat(theirMercs.Length > 0 ? new[] { theirMercs } : new string[0])) }),
                    15f, new Color(1f, 0.55f, 0.5f), TextAlignmentOptions.Left, wrap: true);

            // Where the fight is.
            var zone = V.Row(card, 8f, 38f);
            // The zone line and its map button appear only for a positive radius; the button
            // stores the zone centre (y set to 0) and a label as MapMarkers' quest target.
            if (w.zoneRadius > 0)
            {
                V.Label(zone, Translations.F("war_zone", new object[] { Mathf.RoundToInt(w.zoneX), Mathf.RoundToInt(w.zoneZ), Mathf.RoundToInt(w.zoneRadius) }),
                    15f, new Color(1f, 0.55f, 0.5f), TextAlignmentOptions.Left);
                var spot = new Vector3(w.zoneX, 0f, w.zoneZ);
                var spotPin = Translations.F("war_zone_pin", new object[] { w.attackerName, w.defenderName });
                V.Button(zone, Translations.Get("btn_journal_map"), () =>
                {
                    MapMarkers.QuestTarget = spot;
                    MapMarkers.QuestTargetName = spotPin;
                    Client.Show(Translations.F("msg_journal_marked", new object[] { spotPin }));
                }, -1, 34f);
            }
            V.Flex(zone);

            // The rest of the card holds actions, and it is drawn only for players with the right
            // whose guild Involves the war.
            if (!(can && inIt)) return;

            var warId = w.id;

            // The defender has to match the attacker's coin.
            if (mySide != 1 && w.defenderStake <= 0)
            {
                // Any side other than attacker that has not staked yet gets a stake button for the
                // attacker's stake, or for the pot when that is zero.
                var cost = w.attackerStake > 0 ? w.attackerStake : w.pot;
                ConfirmButton(zone, "stake_" + warId, Translations.F("btn_war_stake", new object[] { cost }),
                    () => StakeWar(warId, cost), 170f);
            }
            // Surrender needs a second click and sends only the war id.
            ConfirmButton(zone, "surrender_" + warId, Translations.Get("btn_war_surrender"), () =>
            {
                Client.Send("g_war_surrender", w2 => w2.Write(warId));
            }, 150f);

            var peace = V.Row(card, 8f, 38f);
            // A peace offer from the other guild shows accept and decline; an offer from this
            // guild shows as pending; with no offer, the player can propose an amount.
            if (!string.IsNullOrEmpty(w.peaceFrom) && w.peaceFrom != g.id)
            {
                V.Label(peace, Translations.F("war_peace_offer_in", new object[] { enemy, w.peaceAmount, coin }), 16f, V.Gold, TextAlignmentOptions.Left);
                V.Flex(peace);
                ConfirmButton(peace, "peace_yes_" + warId, Translations.Get("btn_accept"), () => PeaceAnswer(warId, true), 140f);
                // Only accepting needs confirmation; declining goes out on the first click.
                V.Button(peace, Translations.Get("btn_decline"), () => PeaceAnswer(warId, false), 140f, 38f);
            }
            else if (w.peaceFrom == g.id)
            {
                V.Label(peace, Translations.F("war_peace_offer_out", new object[] { w.peaceAmount, coin }), 16f, V.Muted, TextAlignmentOptions.Left);
            }
            else
            {
                V.Label(peace, Translations.Get("war_peace_label"), 16f, null, TextAlignmentOptions.Left);
                // Digits only, up to 9 characters, so the typed amount fits in a long.
                V.Input(peace, _peaceAmount, v => _peaceAmount = v, 120f, 34f, limit: 9).contentType = TMP_InputField.ContentType.IntegerNumber;
                V.Label(peace, coin, 15f, V.Muted, TextAlignmentOptions.Left);
                V.Flex(peace);
                ConfirmButton(peace, "peace_" + warId, Translations.Get("btn_war_peace"), () =>
                {
                    long amount;
                    // If the text does not parse, amount stays 0, and a parsed negative is raised
                    // to 0, so the request never carries a value below zero.
                    long.TryParse(_peaceAmount.Trim(), out amount);
                    Client.Send("g_war_peace", w2 => { w2.Write(warId); w2.Write(Math.Max(0L, amount)); });
                }, 180f);
            }

            // Mercenaries, up to the host's cap, paid with a share of the cut.
            if (Client.WarMaxMercs <= 0) return;
            // This row is drawn only when the host allows mercenaries, since the return above ends
            // the card otherwise.
            var mercBox = V.Row(card, 8f, 38f);
            V.Label(mercBox, Translations.F("war_merc_label", new object[] { Client.WarMercPercent }), 16f, null, TextAlignmentOptions.Left);
            V.Input(mercBox, _mercName, v => _mercName = v, 200f, 34f, limit: 40);
            V.Flex(mercBox);
            V.Button(mercBox, Translations.Get("btn_war_merc"), () =>
            {
                var merc = _mercName.Trim();
                // A blank or whitespace-only name sends nothing; the name stays in the field after
                // sending.
                if (merc.Length == 0) return;
                Client.Send("g_war_merc", w2 => { w2.Write(warId); w2.Write(merc); });
            }, 180f, 38f);
        }

        static void PeaceAnswer(string warId, bool yes)
        {
            // Answers the other guild's peace offer with a yes or no flag; no confirmation is
            // asked for.
            Client.Send("g_war_peace_answer", w => { w.Write(warId); w.Write(yes); });
        }

        // The hours in which the guild can be at war.
        static void WarHoursBox(Transform content, GuildData g, bool can)
        {
            // The key joins the guild id with both hours, so the inputs are refilled only when the
            // stored hours change; a negative hour shows as an empty field.
            var key = g.id + g.warFrom + ":" + g.warTo;
            if (_hoursGuild != key)
            {
                _hoursGuild = key;
                _hourFrom = g.warFrom >= 0 ? g.warFrom.ToString() : "";
                _hourTo = g.warTo >= 0 ? g.warTo.ToString() : "";
            }

            var box = V.Box(content, 12, 6f);
            V.Label(box, Translations.Get("war_hours_title"), 20f, V.Gold, TextAlignmentOptions.Left);

            // A negative end, or equal ends, means the guild can be fought at any hour; otherwise
            // the window is shown next to the player's local clock time.
            var any = g.warFrom < 0 || g.warTo < 0 || g.warFrom == g.warTo;
            V.Label(box, any
                ? Translations.Get("war_hours_any")
                : Translations.F("war_hours_now", new object[] { g.warFrom, g.warTo, DateTime.Now.ToString("HH:mm") }),
                16f, V.TextColor, TextAlignmentOptions.Left, wrap: true);

            // The guild's own truce is shown to every member, rounded up to whole hours like the
            // targets' truces.
            if (g.truceUntil > Client.Now)
                V.Label(box, Translations.F("war_truce_mine", new object[] { Math.Ceiling((g.truceUntil - Client.Now) / 3600.0) }),
                    16f, new Color(0.55f, 0.95f, 0.45f), TextAlignmentOptions.Left);

            // Members without the right see the hours and truce but no editing row.
            if (!can) return;

            var row = V.Row(box, 8f, 40f);
            V.Label(row, Translations.Get("war_hours_from"), 17f, null, TextAlignmentOptions.Left);
            V.Input(row, _hourFrom, v => _hourFrom = v, 70f, 34f, limit: 2).contentType = TMP_InputField.ContentType.IntegerNumber;
            V.Label(row, Translations.Get("war_hours_to"), 17f, null, TextAlignmentOptions.Left);
            V.Input(row, _hourTo, v => _hourTo = v, 70f, 34f, limit: 2).contentType = TMP_InputField.ContentType.IntegerNumber;
            V.Label(row, "h", 17f, V.Muted, TextAlignmentOptions.Left);
            V.Flex(row);
            V.Button(row, Translations.Get("btn_save"), () =>
            {
                int from, to;
                // A field that does not parse becomes -1, the same value the "any" button sends,
                // so clearing one field and saving lifts the restriction.
                from = int.TryParse(_hourFrom.Trim(), out var f) ? f : -1;
                to = int.TryParse(_hourTo.Trim(), out var t) ? t : -1;
                Client.Send("g_war_hours", w => { w.Write(from); w.Write(to); });
            }, 130f, 38f);
            V.Button(row, Translations.Get("btn_war_hours_any"), () =>
            {
                Client.Send("g_war_hours", w => { w.Write(-1); w.Write(-1); });
            }, 170f, 38f);
        }

        // Who your guild is allied to, who has asked to be, and the guilds you can ask.
        static void BuildAllies(GuildData g)
        {
            // Alliances use the same DeclareWar right as wars.
            var can = Client.CanGuild(GuildRights.DeclareWar);
            var content = V.Scroll(_body, false, default, 120f);
            AlliesBox(content, g, can);

            var box = V.Box(content, 12, 6f);
            V.Label(box, Translations.Get("ally_others"), 20f, V.Gold, TextAlignmentOptions.Left);
            if (!can) V.Label(box, Translations.Get("ally_no_perm"), 16f, V.Muted, TextAlignmentOptions.Left);

            // Every guild that is neither this one nor already an ally is listed, including those
            // with a pending ask.
            var others = Client.GuildList.Where(b => b.id != g.id && !g.allies.Contains(b.id)).ToList();
            if (others.Count == 0) V.Label(box, Translations.Get("g_browse_empty"), 16f, V.Muted, TextAlignmentOptions.Left);
            foreach (var b in others)
            {
                var row = V.Row(box, 8f, 40f);
                V.Label(row, "<color=" + Client.SafeColor(b.color, "#9AE3FF") + ">[" + (string.IsNullOrEmpty(b.tag) ? b.name : b.tag) +
                    "]</color> " + b.name + "  <size=80%><color=#9a9a9a>" + Translations.F("g_level", new object[] { b.level }) +
                    " · " + b.members + "</color></size>", 18f, null, TextAlignmentOptions.Left);
                V.Flex(row);
                var other = b.id;
                // A guild currently at war with this one gets the at-war label instead of an ask
                // button.
                var atWar = Client.Wars.Any(w => !w.done && w.Involves(g.id) && w.Involves(b.id));
                if (atWar) V.Label(row, Translations.Get("war_at_war"), 16f, new Color(1f, 0.5f, 0.45f), TextAlignmentOptions.Left);
                else if (can && g.allies.Count < Client.WarMaxAllies)
                    V.Button(row, Translations.Get("btn_ally_ask"), () => Client.Send("g_ally_ask", w => w.Write(other)), 170f, 38f);
            }
        }

        /// <summary>
        /// Lists current allies, with a confirmed break button, then incoming requests with accept
        /// and decline; all buttons need the right, while the names are shown to everyone.
        /// </summary>
        static void AlliesBox(Transform content, GuildData g, bool can)
        {
            var box = V.Box(content, 12, 6f);
            // The title shows the current ally count against the host's maximum.
            V.Label(box, Translations.F("ally_title", new object[] { g.allies.Count, Client.WarMaxAllies }), 20f, V.Gold, TextAlignmentOptions.Left);
            V.Label(box, Translations.Get("ally_hint"), 15f, V.Muted, TextAlignmentOptions.Left, wrap: true);

            // The current allies, then the guilds asking to be one.
            foreach (var id in g.allies.ToList())
            {
                // Ally names come from GuildList via GuildName, so a guild missing from the last
                // list shows as "?".
                var row = V.Row(box, 8f, 38f);
                V.Label(row, GuildName(id), 18f, new Color(0.55f, 0.95f, 0.45f), TextAlignmentOptions.Left);
                V.Flex(row);
                var other = id;
                if (!can) continue;
                ConfirmButton(row, "ally_break_" + id, Translations.Get("btn_ally_break"), () => Client.Send("g_ally_break", w => w.Write(other)), 170f);
            }
            foreach (var id in g.allyAsks.ToList())
            {
                var row = V.Row(box, 8f, 38f);
                V.Label(row, Translations.F("ally_asked_by", new object[] { GuildName(id) }), 18f, V.Gold, TextAlignmentOptions.Left);
                V.Flex(row);
                // Incoming requests are answered on one click, unlike breaking an alliance, which
                // goes through ConfirmButton.
                if (!can) continue;
                var other = id;
                V.Button(row, Translations.Get("btn_accept"), () => Client.Send("g_ally_answer", w => { w.Write(other); w.Write(true); }), 140f, 38f);
                V.Button(row, Translations.Get("btn_decline"), () => Client.Send("g_ally_answer", w => { w.Write(other); w.Write(false); }), 140f, 38f);
            }
        }

        /// <summary>
        /// Looks the id up in the last received guild list and returns "?" when it is not there.
        /// </summary>
        static string GuildName(string id)
        {
            var found = Client.GuildList.Find(b => b.id == id);
            return found != null ? found.name : "?";
        }

        // A second, deliberate click before anything is given up or given away.
        static void ConfirmButton(Transform parent, string id, string label, Action action, float width)
        {
            // The first click stores this id in _confirm and marks a rebuild, which redraws the
            // button as "confirm" and widens it to at least 200 (120 becomes 200, 220 stays 220);
            // the second click clears _confirm and runs the action. Arming another button replaces
            // the id, and tab changes and Open clear it, so ids must be unique per window, as in
            // "kick" plus member id.
            var sure = _confirm == id;
            V.Button(parent, sure ? Translations.Get("btn_confirm") : label, () =>
            {
                if (_confirm != id) { _confirm = id; _dirty = true; }
                else { _confirm = ""; action(); }
            }, sure ? Mathf.Max(width, 200f) : width, 38f);
        }

        /// <summary>
        /// With no guild, shows mercenary offers, then either the creation form (only when opened
        /// from an NPC) or a hint, then invites and the browsable guild list.
        /// </summary>
        static void BuildNoGuild()
        {
            V.Label(_body, Translations.Get("g_none"), 22f, V.Gold, TextAlignmentOptions.Left);

            // Offers to fight as a mercenary in another guild's war.
            foreach (var inv in Client.MercInvites.ToList())
            {
                var box = V.Box(_body, 12, 6f);
                V.Label(box, Translations.F("war_merc_invite", new object[] { inv.Guild, inv.Enemy, inv.Percent }),
                    18f, V.Gold, TextAlignmentOptions.Left, wrap: true);
                var r = V.Row(box, 8f, 40f);
                V.Flex(r);
                var invite = inv;
                // Each button captures its own copy of the invite, so every row answers its own
                // offer.
                V.Button(r, Translations.Get("btn_accept"), () => Client.AnswerMerc(invite, true), 160f, 38f);
                V.Button(r, Translations.Get("btn_decline"), () => Client.AnswerMerc(invite, false), 160f, 38f);
            }

            if (_fromNpc)
            {
                var create = V.Box(_body, 14, 6f);
                V.Label(create, Translations.Get("g_create_title"), 21f, V.Gold, TextAlignmentOptions.Left);

                var row = V.Row(create, 8f, 40f);
                V.Size(V.Label(row, Translations.Get("g_name"), 18f, null, TextAlignmentOptions.Left), 140f);
                V.Input(row, _newName, v => _newName = v, 360f, 36f, limit: 24);
                V.Space(row, 20f);
                V.Size(V.Label(row, Translations.Get("g_tag"), 18f, null, TextAlignmentOptions.Left), 90f);
                V.Input(row, _newTag, v => _newTag = v, 120f, 36f, limit: 5);

                // Declared as null before the colour picker, whose callback captures it; it is
                // assigned a few lines below, so later colour picks update the preview text in
                // place without a rebuild.
                TMP_Text newPreview = null;
                var colorRow = V.Row(create, 6f, 40f);
                V.Size(V.Label(colorRow, Translations.Get("g_color"), 18f, null, TextAlignmentOptions.Left), 140f);
                V.RgbPicker(colorRow, _newColor, c => { _newColor = c; if (newPreview != null) newPreview.text = Preview(_newTag.Trim(), _newName.Trim(), _newColor); }, 150f);
                V.Flex(colorRow);

                var previewRow = V.Row(create, 8f, 44f);
                newPreview = V.Label(previewRow, Preview(_newTag.Trim(), _newName.Trim(), _newColor), 19f,
                    null, TextAlignmentOptions.Left);
                V.Flex(previewRow);
                // The price suffix appears only when creating a guild costs something.
                var cost = Client.GuildCost > 0 ? string.Format(" ({0} {1})", Client.GuildCost, ItemUtil.ItemName(Client.Currency)) : "";
                V.Mark(V.Button(previewRow, Translations.Get("btn_g_create") + cost, () =>
                {
                    long bag;
                    // The full GuildCost goes through SplitPayment; on failure a no-funds message
                    // is shown and nothing is sent. The name and tag are trimmed when sent, the
                    // colour is sent as picked.
                    if (!Client.SplitPayment(Client.GuildCost, out bag, 0)) { Client.Show(Translations.Get("msg_no_funds")); return; }
                    Client.TakeFromBag(bag);
                    Client.Send("g_create", w => { w.Write(_newName.Trim()); w.Write(_newTag.Trim()); w.Write(_newColor); w.Write(bag); });
                }, 320f, 42f), true);

                // The hint takes GuildMembersBase as its value.
                V.Label(create, Translations.F("g_create_hint", new object[] { Client.GuildMembersBase }), 16f, V.Muted, TextAlignmentOptions.Left, wrap: true);
            }
            else
            {
                V.Label(_body, Translations.Get("g_none_hint"), 18f, V.Muted, TextAlignmentOptions.Left, wrap: true);
            }

            var content = V.Scroll(_body, false, default, 120f);

            // Invites come first — they are someone's answer.
            if (Client.MyInvites.Count > 0)
            {
                // Invites addressed to the player are listed above the browse list.
                V.Label(content, Translations.Get("g_invites"), 20f, V.Gold, TextAlignmentOptions.Left);
                foreach (var inv in Client.MyInvites) InviteRow(content, inv);
            }

            // The list is asked for on the first rebuild of each opening; after that only the
            // refresh button sends "g_list" again.
            if (!_askedList)
            {
                _askedList = true;
                Client.Send("g_list");
            }
            var browse = V.Row(content, 8f, 40f);
            V.Label(browse, Translations.Get("g_browse"), 20f, V.Gold, TextAlignmentOptions.Left);
            V.Flex(browse);
            V.Label(browse, Translations.Get("g_apply_msg"), 16f, V.Muted, TextAlignmentOptions.Left);
            // One apply message is shared by every guild row and sent, trimmed, with whichever
            // apply button is pressed.
            V.Input(browse, _applyText, v => _applyText = v, 340f, 36f, false, 200);
            V.Button(browse, Translations.Get("btn_refresh"), () => Client.Send("g_list"), 140f, 38f);

            if (Client.GuildList.Count == 0) V.Label(content, Translations.Get("g_browse_empty"), 17f, V.Muted, TextAlignmentOptions.Left);
            foreach (var b in Client.GuildList) BrowseRow(content, b);
        }

        /// <summary>
        /// One guild in the browse list: the bracket shows its tag, or its name when the tag is
        /// empty, followed by its level, members against maximum, and its leader when known.
        /// </summary>
        static void BrowseRow(Transform parent, GuildBrief b)
        {
            var box = V.Box(parent, 10, 2f);
            var row = V.Row(box, 10f, 34f);
            V.Label(row, "<color=" + Client.SafeColor(b.color, "#9AE3FF") + ">[" + (string.IsNullOrEmpty(b.tag) ? b.name : b.tag) + "]</color> " + b.name,
                20f, null, TextAlignmentOptions.Left);
            V.Label(row, "<color=#999>" + Translations.F("g_level", new object[] { b.level }) + " · " + Translations.F("g_members_count", new object[] { b.members, b.maxMembers }) +
                (string.IsNullOrEmpty(b.leader) ? "" : " · " + Translations.F("g_leader_name", new object[] { b.leader })) + "</color>", 16f, null, TextAlignmentOptions.Left);
            V.Flex(row);

            var guildId = b.id;
            // Only one status shows, in this order: an application already sent (with cancel), not
            // recruiting, full (members at or above the maximum), or an apply button.
            if (b.applied)
            {
                V.Label(row, Translations.Get("g_applied"), 16f, V.Green, TextAlignmentOptions.Left);
                V.Button(row, Translations.Get("btn_cancel"), () => Client.Send("g_apply_cancel", w => w.Write(guildId)), 130f, 38f);
            }
            else if (!b.recruiting)
            {
                V.Label(row, Translations.Get("g_closed"), 16f, V.Muted, TextAlignmentOptions.Left);
            }
            else if (b.members >= b.maxMembers)
            {
                V.Label(row, Translations.Get("g_full"), 16f, V.Muted, TextAlignmentOptions.Left);
            }
            else
            {
                V.Mark(V.Button(row, Translations.Get("btn_g_apply"), () =>
                    Client.Send("g_apply", w => { w.Write(guildId); w.Write(_applyText.Trim()); }), 180f, 38f), true);
            }

            if (!string.IsNullOrEmpty(b.motd))
                V.Label(box, b.motd.Replace("\\n", " "), 15f, V.Muted, TextAlignmentOptions.Left, wrap: true);
        }

        static void InviteRow(Transform parent, GuildInvite inv)
        {
            var box = V.BoxRow(parent, 56f, 8);
            // A guest invite states GuestHours; a member invite uses a plain label. Accept and
            // decline each send "g_answer" with the guild id and a flag.
            var kind = inv.guest ? Translations.F("g_invite_guest", new object[] { Client.GuestHours }) : Translations.Get("g_invite_member");
            V.Label(box, "<color=#FFD54A>" + inv.name + "</color>  " + kind +
                "  <color=#999>(" + Translations.F("g_invited_by", new object[] { inv.by }) + ")</color>", 18f, null, TextAlignmentOptions.Left);
            V.Flex(box);
            var guildId = inv.guildId;
            V.Mark(V.Button(box, Translations.Get("btn_accept"), () => Client.Send("g_answer", w => { w.Write(guildId); w.Write(true); }), 130f, 38f), true);
            V.Button(box, Translations.Get("btn_decline"), () => Client.Send("g_answer", w => { w.Write(guildId); w.Write(false); }), 130f, 38f);
        }

        static string Preview(string tag, string name, string color)
        {
            // Shows the tag in the chosen colour, or the name when the tag is empty, followed by
            // the local player's name, which is blank when there is no local player.
            var shown = string.IsNullOrEmpty(tag) ? name : tag;
            return Translations.Get("admin_preview") + "  <color=" + Client.SafeColor(color, "#9AE3FF") + ">[" + shown + "]</color> " +
                Player.m_localPlayer?.GetPlayerName();
        }

        // ==================================================================
        // In a guild
        // ==================================================================

        static void BuildHeader(GuildData g)
        {
            // A level line with XP against the next level's need (or a max-level note), member
            // count against the level's cap, and then either the guest's time left with a leave
            // button or the player's rank, then the message of the day.
            var box = V.Box(_body, 12, 4f);
            var row = V.Row(box, 16f, 32f);
            V.Label(row, Translations.F("g_level", new object[] { g.level }), 22f, V.Gold, TextAlignmentOptions.Left);
            var needed = GuildRules.XpForNext(g.level, Client.GuildXpBase);
            V.Label(row, g.level >= Client.GuildMaxLevel
                    ? Translations.Get("g_level_max")
                    : Translations.F("g_xp", new object[] { g.xp, needed }),
                18f, null, TextAlignmentOptions.Left);
            V.Label(row, Translations.F("g_members_count", new object[] { g.members.Count, GuildRules.MaxMembers(g.level, Client.GuildMembersBase, Client.GuildMembersPerLevel) }),
                18f, null, TextAlignmentOptions.Left);
            V.Flex(row);
            if (Client.GuestOnly)
            {
                // Seconds left of guest access, formatted by QuestText.Time.
                var left = Client.View.guestUntil - Client.Now;
                V.Label(row, Translations.F("g_guest_until", new object[] { QuestText.Time(left) }), 18f, V.Green, TextAlignmentOptions.Left);
                ConfirmButton(row, "leave_guest", Translations.Get("btn_g_leave_guest"), () => Client.Send("g_leave_guest"), 170f);
            }
            else
            {
                var me = Client.MeInGuild;
                if (me != null) V.Label(row, Translations.Get(GuildRules.RankKey(me.rank)), 18f, V.Gold, TextAlignmentOptions.Left);
            }

            // A literal backslash-n in the stored text is turned into a real line break here.
            if (!string.IsNullOrEmpty(g.motd))
                V.Label(box, g.motd.Replace("\\n", "\n"), 18f, V.TextColor, TextAlignmentOptions.TopLeft, wrap: true);
        }

        static void BuildMembers(GuildData g)
        {
            var me = Client.MeInGuild;

            // Members, applications, guests and pending invites scroll; the invite box stays below.
            var content = V.Scroll(_body, false, default, 200f);

            // Highest rank first, then online before offline, then name without regard to case.
            foreach (var m in g.members.OrderByDescending(x => x.rank).ThenByDescending(x => x.online).ThenBy(x => x.name, StringComparer.OrdinalIgnoreCase))
                MemberRow(content, g, me, m);

            // Applications appear only to non-guests with the Invite right, oldest first.
            if (!Client.GuestOnly && g.applications.Count > 0 && Client.CanGuild(GuildRights.Invite))
            {
                V.Label(content, Translations.F("g_applications", new object[] { g.applications.Count }), 19f, V.Gold, TextAlignmentOptions.Left);
                foreach (var app in g.applications.OrderBy(x => x.at))
                {
                    var appId = app.id;
                    var box = V.BoxRow(content, -1f, 8);
                    // The application time is Unix seconds shown in local time as day/month
                    // hours:minutes.
                    var when = DateTimeOffset.FromUnixTimeSeconds(app.at).ToLocalTime().ToString("dd/MM HH:mm");
                    var msg = string.IsNullOrEmpty(app.text) ? "" : "\n<size=15><color=#ccc>\"" + app.text + "\"</color></size>";
                    V.Label(box, app.name + "  <color=#999><size=14>" + when + "</size></color>" + msg, 18f, V.TextColor, TextAlignmentOptions.Left, wrap: true);
                    V.Flex(box);
                    V.Mark(V.Button(box, Translations.Get("btn_accept"), () => Client.Send("g_app_answer", w => { w.Write(appId); w.Write(true); }), 130f, 38f), true);
                    V.Button(box, Translations.Get("btn_decline"), () => Client.Send("g_app_answer", w => { w.Write(appId); w.Write(false); }), 130f, 38f);
                }
            }

            // Guests whose time has not run out yet.
            var guests = g.guests.Where(x => x.until > Client.Now).ToList();
            // Expired guests are filtered out on the client, so a guest disappears on the first
            // rebuild after the time runs out.
            if (guests.Count > 0)
            {
                V.Label(content, Translations.Get("g_guests"), 19f, V.Gold, TextAlignmentOptions.Left);
                foreach (var guest in guests)
                {
                    var box = V.BoxRow(content, 48f, 8);
                    V.Label(box, guest.name + "  <color=#999>" + Translations.F("g_guest_left", new object[] { QuestText.Time(guest.until - Client.Now), guest.by }) + "</color>",
                        18f, null, TextAlignmentOptions.Left);
                    V.Flex(box);
                    // Removing guests needs InviteGuests, not Invite.
                    if (Client.CanGuild(GuildRights.InviteGuests))
                        V.Button(box, Translations.Get("btn_remove"), () => Client.Send("g_guest_remove", w => w.Write(guest.id)), 130f, 38f);
                }
            }

            // Guests see the members and guest list but not pending invites or the invite row.
            if (Client.GuestOnly) return;

            if (g.invites.Count > 0)
            {
                V.Label(content, Translations.Get("g_pending"), 19f, V.Gold, TextAlignmentOptions.Left);
                foreach (var inv in g.invites)
                {
                    var box = V.BoxRow(content, 48f, 8);
                    var kind = inv.guest ? Translations.Get("g_as_guest") : Translations.Get("g_as_member");
                    V.Label(box, inv.name + "  <color=#999>" + kind + " · " + Translations.F("g_invited_by", new object[] { inv.by }) + "</color>", 18f, null, TextAlignmentOptions.Left);
                    V.Flex(box);
                    // Either invite right is enough to cancel any pending invite, whether it is
                    // for a member or a guest.
                    if (Client.CanGuild(GuildRights.Invite) || Client.CanGuild(GuildRights.InviteGuests))
                        V.Button(box, Translations.Get("btn_cancel"), () => Client.Send("g_cancel_invite", w => w.Write(inv.id)), 130f, 38f);
                }
            }

            var canInvite = Client.CanGuild(GuildRights.Invite);
            var canGuest = Client.CanGuild(GuildRights.InviteGuests);
            // The invite row is added to _body after the scroll view, so it stays below the list;
            // each button appears only for its own right.
            if (!canInvite && !canGuest) return;
            var row = V.Row(_body, 8f, 42f);
            V.Label(row, Translations.Get("g_invite_player"), 18f, null, TextAlignmentOptions.Left);
            V.Input(row, _invite, v => _invite = v, 300f, 36f, limit: 40);
            if (canInvite) V.Button(row, Translations.Get("btn_g_invite"), () => Invite(false), 160f, 38f);
            if (canGuest) V.Button(row, Translations.F("btn_g_invite_guest", new object[] { Client.GuestHours }), () => Invite(true), 260f, 38f);
        }

        static void Invite(bool guest)
        {
            var name = _invite.Trim();
            // An empty name sends nothing; after sending, the field is cleared and a rebuild is
            // flagged so the new input shows empty.
            if (name.Length == 0) return;
            Client.Send("g_invite", w => { w.Write(name); w.Write(guest); });
            _invite = "";
            _dirty = true;
        }

        /// <summary>
        /// Draws one member with an online dot, rank and contribution, and adds management buttons
        /// based on the viewer's rank and rights.
        /// </summary>
        static void MemberRow(Transform parent, GuildData g, GuildMember me, GuildMember m)
        {
            var box = V.BoxRow(parent, 50f, 8);

            var name = V.Label(box, (m.online ? "<color=#8CF272>●</color> " : "<color=#666>●</color> ") + Client.Styled(m.name),
                19f, m.online ? V.TextColor : V.Muted, TextAlignmentOptions.Left);
            V.Size(name, 300f);
            V.Size(V.Label(box, Translations.Get(GuildRules.RankKey(m.rank)), 18f, m.rank == GuildRules.Leader ? V.Gold : V.TextColor, TextAlignmentOptions.Left), 160f);
            V.Label(box, Translations.F("g_contributed", new object[] { m.contributed }), 16f, V.Muted, TextAlignmentOptions.Left);
            V.Flex(box);

            // No buttons are drawn on the player's own row, or when the player is not found among
            // the members.
            if (me == null || m.id == me.id) return;
            var memberId = m.id;
            // Promote and demote both need the Promote right and a target ranked below the player.
            var canMod = GuildRules.Can(g, me, GuildRights.Promote) && m.rank < me.rank;

            // Promotion stops one rank below the player and never goes above rank 2: a rank 3
            // player can raise a rank 1 member to 2, but a rank 2 player cannot raise a rank 1
            // member.
            if (canMod && m.rank + 1 < me.rank && m.rank < 2)
                V.Button(box, "▲ " + Translations.Get("btn_g_promote"), () => SetRank(memberId, m.rank + 1), 150f, 38f);
            if (canMod && m.rank > 0)
                V.Button(box, "▼ " + Translations.Get("btn_g_demote"), () => SetRank(memberId, m.rank - 1), 150f, 38f);
            // Kicking uses its own right and the same lower-rank rule, and needs a second click.
            if (GuildRules.Can(g, me, GuildRights.Kick) && m.rank < me.rank)
                ConfirmButton(box, "kick" + memberId, Translations.Get("btn_g_kick"), () => Client.Send("g_kick", w => w.Write(memberId)), 120f);
            // Only the leader sees the hand-over button, for any other member, behind a
            // confirmation.
            if (me.rank == GuildRules.Leader)
                ConfirmButton(box, "lead" + memberId, Translations.Get("btn_g_make_leader"), () => Client.Send("g_leader", w => w.Write(memberId)), 150f);
        }

        static void SetRank(long id, int rank)
        {
            // Sends the member id and the new rank.
            Client.Send("g_rank", w => { w.Write(id); w.Write(rank); });
        }

        static void BuildChat()
        {
            var content = V.Scroll(_body, false, default, 300f);
            // Lines are drawn as received, oldest at the top; Rebuild then scrolls to the bottom.
            if (Client.GuildChat.Count == 0) V.Label(content, Translations.Get("g_chat_empty"), 17f, V.Muted, TextAlignmentOptions.Left);
            foreach (var line in Client.GuildChat)
                V.Label(content, line, 18f, V.TextColor, TextAlignmentOptions.Left, wrap: true);

            var row = V.Row(_body, 8f, 42f);
            // Pressing Enter in the field and the send button both go through SendChat.
            V.Input(row, _chat, v => _chat = v, -1, 38f, limit: 300).onSubmit.AddListener(_ => SendChat());
            V.Button(row, Translations.Get("btn_send"), SendChat, 140f, 38f);
            V.Label(_body, Translations.Get("g_chat_hint"), 15f, V.Muted, TextAlignmentOptions.Left);
        }

        static void SendChat()
        {
            // Whitespace-only text is ignored, but the text that is sent is not trimmed.
            if (string.IsNullOrEmpty(_chat.Trim())) return;
            Client.SendGuildChat(_chat);
            _chat = "";
            // Clearing _chat and flagging a rebuild redraws the input empty on the next frame the
            // player is not typing.
            _dirty = true;
        }

        /// <summary>
        /// Shows the server event first, then each of the guild's active quests with progress per
        /// objective and contribute buttons for item objectives.
        /// </summary>
        static void BuildQuests(GuildData g)
        {
            V.Label(_body, Translations.F("g_quests_hint", new object[] { Client.GuildMaxQuests }), 16f, V.Muted, TextAlignmentOptions.Left, wrap: true);

            var content = V.Scroll(_body, false, default, 120f);

            BuildEvent(content);

            // The guild's active quests.
            var active = g.quests.Where(q => q.status == QuestRules.Active).ToList();
            // Only quests in the Active status are listed; a quest whose definition Client.Quest
            // cannot find is skipped silently.
            if (active.Count == 0) V.Label(content, Translations.Get("g_no_quests"), 18f, V.Muted, TextAlignmentOptions.Left);
            foreach (var inGuild in active)
            {
                var def = Client.Quest(inGuild.id);
                if (def == null) continue;

                var box = V.Box(content, 12, 4f);
                var head = V.Row(box, 8f, 30f);
                V.Label(head, QuestText.Loc(def.title), 22f, V.Gold, TextAlignmentOptions.Left);
                V.Flex(head);
                V.Label(head, Translations.F("g_helpers", new object[] { inGuild.helpers.Count }), 16f, V.Muted, TextAlignmentOptions.Left);

                for (var i = 0; i < def.objectives.Count; i++)
                {
                    var obj = def.objectives[i];
                    // An objective beyond the stored progress counts as 0, and the count shown is
                    // capped at the target amount.
                    var done = i < inGuild.progress.Count ? inGuild.progress[i] : 0;
                    var row = V.Row(box, 8f, 34f);
                    V.Label(row, string.Format("   • {0}   {1}/{2}", QuestText.Objective(obj), Mathf.Min(done, obj.amount), obj.amount),
                        17f, done >= obj.amount ? V.Green : V.TextColor, TextAlignmentOptions.Left);
                    // Unfinished collect objectives get a button showing what can be handed in
                    // now, the smaller of what the player holds and what is still needed: holding
                    // 30 with 40 of 50 done shows 10. It is disabled when the player has none.
                    if (obj.IsCollect && done < obj.amount)
                    {
                        V.Flex(row);
                        var index = i;
                        var have = ItemUtil.Count(QuestRules.FirstTarget(obj.target));
                        var btn = V.Button(row, Translations.F("btn_g_contribute", new object[] { Mathf.Min(have, obj.amount - done) }), () => Contribute(def, index), 200f, 34f);
                        btn.interactable = have > 0;
                    }
                }
                V.Label(box, Translations.Get("rewards") + ": " + QuestText.Rewards(def, Client.Currency) +
                    "  <color=#999>" + Translations.Get("g_reward_rule") + "</color>", 16f, V.Gold, TextAlignmentOptions.Left, wrap: true);
            }
        }

        // The server-wide event, shown above the guild's quests.
        static void BuildEvent(Transform list)
        {
            // Returns at once when no event is running; a finished event shows a done line instead
            // of its objectives.
            var def = Client.EventDef;
            if (def == null) return;
            var ev = Client.Event;

            var box = V.Box(list, 12, 4f);
            var head = V.Row(box, 8f, 30f);
            V.Label(head, Translations.F("tracker_event", new object[] { QuestText.Loc(def.title) }), 22f, new Color(0.6f, 0.9f, 1f), TextAlignmentOptions.Left);
            V.Flex(head);
            V.Label(head, Translations.F("g_event_left", new object[] { QuestText.Time(ev.endsAt - Client.Now) }), 16f, V.Muted, TextAlignmentOptions.Left);

            if (!string.IsNullOrEmpty(def.description))
                V.Label(box, QuestText.Loc(def.description.Replace("\\n", "\n")), 17f, V.TextColor, TextAlignmentOptions.TopLeft, wrap: true);

            if (ev.done)
            {
                V.Label(box, Translations.Get("tracker_event_done"), 18f, V.Green, TextAlignmentOptions.Left);
            }
            else
            {
                for (var i = 0; i < def.objectives.Count; i++)
                {
                    var obj = def.objectives[i];
                    var done = Client.EventProgress(i);
                    var row = V.Row(box, 8f, 34f);
                    V.Label(row, string.Format("   • {0}   {1}/{2}", QuestText.Objective(obj), Mathf.Min(done, obj.amount), obj.amount),
                        17f, done >= obj.amount ? V.Green : V.TextColor, TextAlignmentOptions.Left);
                    if (obj.IsCollect && done < obj.amount)
                    {
                        V.Flex(row);
                        var index = i;
                        var have = ItemUtil.Count(QuestRules.FirstTarget(obj.target));
                        var btn = V.Button(row, Translations.F("btn_g_contribute", new object[] { Mathf.Min(have, obj.amount - done) }),
                            () => Client.EventContribute(index), 200f, 34f);
                        btn.interactable = have > 0;
                    }
                }
            }

            V.Label(box, Translations.Get("rewards") + ": " + QuestText.Rewards(def, Client.Currency) +
                    "  <color=#999>" + Translations.Get("g_event_reward_rule") + "</color>", 16f, V.Gold, TextAlignmentOptions.Left, wrap: true);

            // Finishers are listed only when there are any.
            if (ev.finishers.Count > 0)
                V.Label(box, Translations.F("g_event_finishers", new object[] { string.Join(", ", ev.finishers) }), 16f, V.Muted, TextAlignmentOptions.Left, wrap: true);
        }

        /// <summary>
        /// Recomputes everything at click time from the current quest state and inventory instead
        /// of using the values the button was drawn with, so a stale button hands in only what is
        /// still needed. With 40 of 50 done and 30 held, 10 items are removed locally and 10 is
        /// sent.
        /// </summary>
        static void Contribute(QuestDef def, int index)
        {
            var obj = def.objectives[index];
            var state = Client.GuildQuestState(def.id);
            var done = state != null && index < state.progress.Count ? state.progress[index] : 0;
            var item = QuestRules.FirstTarget(obj.target);
            var amount = Mathf.Min(ItemUtil.Count(item), obj.amount - done);
            if (amount <= 0) return;
            ItemUtil.Remove(item, amount);
            Client.Send("g_contrib", w => { w.Write(def.id); w.Write(index); w.Write(amount); });
        }

        // The guild's coffers and what happened to them, newest first.
        static void BuildBank(GuildData g)
        {
            // The balance row shows one icon and amount per stored item, or a dash when the bank
            // is empty.
            var balance = V.Row(_body, 12f, 40f);
            V.Label(balance, Translations.Get("g_bank_balance"), 19f, V.Gold, TextAlignmentOptions.Left);
            if (g.bank.Count == 0) V.Label(balance, "-", 18f, V.Muted, TextAlignmentOptions.Left);
            foreach (var entry in g.bank)
            {
                V.Icon(balance, ItemUtil.Icon(entry.prefab), 32f);
                V.Label(balance, string.Format("{0}", entry.amount), 19f, null, TextAlignmentOptions.Left);
            }
            V.Flex(balance);

            V.Label(_body, Translations.Get("g_bank_hint"), 16f, V.Muted, TextAlignmentOptions.Left, wrap: true);
            V.Label(_body, Translations.Get("g_log"), 19f, V.Gold, TextAlignmentOptions.Left);
            var log = V.Scroll(_body, false, default, 120f);
            // The log is walked from its last entry back to its first, so the most recently added
            // entry is on top.
            for (var i = g.log.Count - 1; i >= 0; i--)
                V.Label(log, Client.GuildLogText(g.log[i]), 16f, V.TextColor, TextAlignmentOptions.Left, wrap: true);
        }

        // What each rank below the leader may do; only the leader can change it.
        static void BuildRanks(GuildData g)
        {
            // Ranks 2, 1 and 0 each show every permission as a toggle; only the leader's toggles
            // are clickable, and the leader's own box just states that it has all rights.
            var leader = Client.MeInGuild?.rank == GuildRules.Leader;
            V.Label(_body, Translations.Get(leader ? "g_ranks_hint" : "g_ranks_view"), 16f, V.Muted, TextAlignmentOptions.Left, wrap: true);
            var content = V.Scroll(_body, false, default, 120f);

            for (var rank = 2; rank >= 0; rank--)
            {
                var r = rank;
                // A rank with no stored mask counts as having no permissions.
                var perms = r < g.rankPerms.Count ? g.rankPerms[r] : 0;
                var box = V.Box(content, 10, 4f);
                V.Label(box, Translations.Get(GuildRules.RankKey(r)), 20f, V.Gold, TextAlignmentOptions.Left);
                var row = V.Row(box, 6f, 40f);
                var inRow = 0;
                foreach (var perm in GuildRules.AllPerms)
                {
                    // Four toggles per row, then a new row is started.
                    if (inRow == 4)
                    {
                        row = V.Row(box, 6f, 40f);
                        inRow = 0;
                    }
                    inRow++;
                    var p = perm;
                    var on = (perms & p) != 0;
                    // Each click sends the rank's mask with this one bit flipped, based on the
                    // mask captured when the window was drawn: a mask of 0101 with bit 0100 on
                    // becomes 0001.
                    V.Tab(row, (on ? "✔ " : "✖ ") + Translations.Get(GuildRules.PermKey(p)), on, () =>
                        Client.Send("g_perms", w => { w.Write(r); w.Write(on ? perms & ~p : perms | p); }), 240f).interactable = leader;
                }
            }

            var top = V.Box(content, 10, 4f);
            V.Label(top, Translations.Get(GuildRules.RankKey(GuildRules.Leader)), 20f, V.Gold, TextAlignmentOptions.Left);
            V.Label(top, Translations.Get("g_leader_all"), 17f, V.Muted, TextAlignmentOptions.Left);
        }

        // Message of the day, tag, colour and recruiting, then leaving or disbanding.
        static void BuildSettings(GuildData g)
        {
            // Without EditInfo the fields are read-only and the colour picker and Save are left
            // out; the preview and leave or disband buttons are shown either way.
            var can = Client.CanGuild(GuildRights.EditInfo);
            var box = V.Box(_body, 14, 6f);
            V.Label(box, Translations.Get("g_motd"), 19f, V.Gold, TextAlignmentOptions.Left);
            V.Input(box, _motd, v => _motd = v, -1, 110f, true, 300).readOnly = !can;

            var tagRow = V.Row(box, 8f, 40f);
            V.Size(V.Label(tagRow, Translations.Get("g_tag"), 18f, null, TextAlignmentOptions.Left), 140f);
            V.Input(tagRow, _tag, v => _tag = v, 140f, 36f, limit: 5).readOnly = !can;

            TMP_Text preview = null;
            if (can)
            {
                var colorRow = V.Row(box, 6f, 40f);
                V.Size(V.Label(colorRow, Translations.Get("g_color"), 18f, null, TextAlignmentOptions.Left), 140f);
                // The preview label is assigned after this picker is built, so colour changes
                // rewrite its text in place; tag edits show in it on the next rebuild.
                V.RgbPicker(colorRow, _color, c => { _color = c; if (preview != null) preview.text = Preview(_tag.Trim(), g.name, _color); }, 150f);
                V.Flex(colorRow);
            }

            var recruitRow = V.Row(box, 8f, 40f);
            V.Size(V.Label(recruitRow, Translations.Get("g_recruiting"), 18f, null, TextAlignmentOptions.Left), 220f);
            // The recruiting tabs change only the local copy and redraw; nothing is sent until
            // Save.
            var open = V.Tab(recruitRow, Translations.Get("g_recruit_open"), _recruiting, () => { _recruiting = true; _dirty = true; }, 160f);
            var closed = V.Tab(recruitRow, Translations.Get("g_recruit_closed"), !_recruiting, () => { _recruiting = false; _dirty = true; }, 160f);
            open.interactable = closed.interactable = can;

            var previewRow = V.Row(box, 8f, 44f);
            preview = V.Label(previewRow, Preview(_tag.Trim(), g.name, _color), 19f, null, TextAlignmentOptions.Left);
            V.Flex(previewRow);
            if (can)
                V.Mark(V.Button(previewRow, Translations.Get("btn_save"), () =>
                    Client.Send("g_info", w => { w.Write(_motd ?? ""); w.Write((_tag ?? "").Trim()); w.Write(_color ?? ""); w.Write(_recruiting); }), 180f, 42f), true);

            V.Flex(_body);
            var leaveRow = V.Row(_body, 8f, 44f);
            V.Flex(leaveRow);
            var me = Client.MeInGuild;
            var isLeader = me != null && me.rank == GuildRules.Leader;
            // Non-leaders can leave; a leader can leave only when they are the last member; only
            // the leader can disband. Both need a second click.
            if (!isLeader || g.members.Count == 1)
                ConfirmButton(leaveRow, "leave", Translations.Get("btn_g_leave"), () => Client.Send("g_leave"), 200f);
            if (isLeader)
                ConfirmButton(leaveRow, "disband", Translations.Get("btn_g_disband"), () => Client.Send("g_disband"), 220f);
        }

        // The guild's crest, its cape and its banners.
        static void BuildGuildShop(GuildData g)
        {
            // Leadership here means being the guild's leader id and not a guest; the crest texture
            // comes from Client.CrestOf for this guild.
            var leader = g.leader == Client.MyId && !Client.GuestOnly;
            var coin = ItemUtil.ItemName(Client.Currency);
            var crest = Client.CrestOf(g.id);
            var content = V.Scroll(_body, false, default, 120f);

            var hero = V.Row(content, 16f, 170f);
            var image = V.Rect(hero, "Preview");
            V.Size(image, 160f, 160f);
            image.gameObject.AddComponent<RawImage>().texture = Crest.Texture(crest, 128, 128, 1f, 0.5f, 1f, -1);
            var words = V.Column(hero, 6f);
            V.Size(words, flexW: 1);
            V.Label(words, Translations.Get("shop_guild_title"), 22f, V.Gold, TextAlignmentOptions.Left);
            V.Label(words, Translations.Get(string.IsNullOrEmpty(g.crest) ? "shop_guild_no_crest" : "shop_guild_hint"),
                15f, V.Muted, TextAlignmentOptions.Left, wrap: true);
            // The edit button switches to the Crest tab and is shown only to the leader.
            if (leader) V.Mark(V.Button(words, Translations.Get("btn_crest_edit"), () => { _tab = Tab.Crest; _dirty = true; }, 220f, 40f), true);

            // The guild cape, bought by each member for themselves.
            var capeBox = V.Box(content, 12, 6f);
            // Each member buys the cape for themselves: owned shows a note, guests get a note
            // instead, and otherwise buying goes through SplitPayment for GuildCapeCost before
            // "g_cape_buy" carries the bag amount.
            var cape = V.Row(capeBox, 8f, 44f);
            V.Icon(cape, Crest.IconOf("CapeLinen"), 40f);
            V.Label(cape, Translations.F("crest_cape", new object[] { Client.GuildCapeCost, coin }), 17f, V.TextColor, TextAlignmentOptions.Left, wrap: true);
            V.Flex(cape);
            if (Looks.GuildCapeOwned)
                V.Label(cape, Translations.Get("crest_cape_owned"), 15f, new Color(0.55f, 0.95f, 0.45f), TextAlignmentOptions.Left);
            else if (Client.GuestOnly)
                V.Label(cape, Translations.Get("crest_cape_guest"), 15f, V.Muted, TextAlignmentOptions.Left);
            else V.Button(cape, Translations.Get("btn_buy"), () =>
            {
                long bag;
                if (!Client.SplitPayment(Client.GuildCapeCost, out bag, 0)) { Client.Show(Translations.Get("msg_no_funds")); return; }
                Client.TakeFromBag(bag);
                Client.Send("g_cape_buy", w => w.Write(bag));
            }, 140f, 38f);

            var banner = V.Row(V.Box(content, 12, 6f), 8f, 44f);
            // Falls back to no icon when the banner prefab or its Piece is missing.
            V.Icon(banner, GuildBannerPiece.Prefab != null ? GuildBannerPiece.Prefab.GetComponent<Piece>()?.m_icon : null, 40f);
            // Banners count as unlocked when the guild has any banner credits; only the leader can
            // buy, and the request is sent without a local payment.
            var unlocked = g.bannerCredits > 0;
            V.Label(banner, unlocked
                    ? Translations.Get("crest_banner_unlocked")
                    : Translations.F("crest_banners", new object[] { Client.GuildBannerCost, coin }),
                17f, V.TextColor, TextAlignmentOptions.Left, wrap: true);
            V.Flex(banner);
            if (unlocked)
                V.Label(banner, Translations.Get("crest_cape_owned"), 15f, new Color(0.55f, 0.95f, 0.45f), TextAlignmentOptions.Left);
            else if (leader)
                V.Button(banner, Translations.Get("btn_buy"), () => Client.Send("g_banner_buy"), 140f, 38f);
            else
                V.Label(banner, Translations.Get("shop_guild_leader_only"), 15f, V.Muted, TextAlignmentOptions.Left);
        }

        // ==================================================================
        // The designer
        // ==================================================================

        static void BuildCrest(GuildData g)
        {
            // The crest is reparsed only when the guild or its saved crest string changes, so
            // edits survive rebuilds until a new crest arrives or Reset is pressed.
            var leader = g.leader == Client.MyId && !Client.GuestOnly;
            if (_crestFor != g.id + "|" + g.crest)
            {
                _crestFor = g.id + "|" + g.crest;
                _crest = Crest.Parse(g.crest);
            }

            // The leader sees her tools and the preview side by side; a member gets the preview alone.
            RectTransform content;
            // The leader gets a fixed-width tool column with the preview beside a stretching
            // scroll view of options; a member gets one scroll view with the preview and text in a
            // row.
            RectTransform tools;
            if (leader)
            {
                var row = V.Row(_body, 14f, -1f);
                V.Size(row, -1, -1, flexH: 1);
                var horizontal = row.GetComponent<HorizontalLayoutGroup>();
                horizontal.childAlignment = TextAnchor.UpperLeft;
                horizontal.childForceExpandHeight = true;

                tools = V.Column(row, 8f);
                V.Size(tools, 200f, flexW: 0);
                content = V.Scroll(row, false, default, 120f);
                V.Size(content.GetComponentInParent<ScrollRect>(), flexW: 1);
            }
            else
            {
                content = V.Scroll(_body, false, default, 120f);
                tools = V.Row(content, 16f, 210f);
            }

            // The preview texture is made once at 192 by 192 and refilled from the current edit on
            // each rebuild.
            if (_preview == null)
            {
                _preview = new Texture2D(192, 192, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            }
            Crest.Fill(_preview, CrestText);
            var imageRect = V.Rect(tools, "Preview");
            V.Size(imageRect, 200f, 200f);
            // A new RawImage is added on every rebuild, and the field keeps only the latest so
            // RefreshPreview updates the one on screen.
            _previewImage = imageRect.gameObject.AddComponent<RawImage>();
            _previewImage.texture = _preview;

            var labels = V.Column(tools, 6f);
            if (!leader) V.Size(labels, flexW: 1);
            V.Label(labels, Translations.Get("crest_title"), 22f, V.Gold, TextAlignmentOptions.Left);
            V.Label(labels, Translations.Get(leader ? "crest_hint_leader" : "crest_hint_member"),
                15f, V.Muted, TextAlignmentOptions.Left, wrap: true);
            V.Label(labels, Translations.Get("crest_buy_at_npc"), 15f, V.Muted, TextAlignmentOptions.Left, wrap: true);

            // Members stop after the preview and text; the editing controls below are for the
            // leader only.
            if (!leader) return;

            // Background.
            var bgBox = V.Box(content, 12, 6f);
            V.Label(bgBox, Translations.Get("crest_bg"), 19f, V.Gold, TextAlignmentOptions.Left);
            var bgHex = "#" + ColorUtility.ToHtmlStringRGB(_crest.Bg);
            // An unparsable colour leaves the old one unchanged; the preview is redrawn in place
            // without a rebuild, unlike pattern and symbol picks, which set _dirty so the grid's
            // selection marks are redrawn.
            Action<string> onBgColor = hex => { Color c; if (ColorUtility.TryParseHtmlString(hex, out c)) _crest.Bg = c; RefreshPreview(); };
            V.RgbPicker(bgBox, bgHex, onBgColor, 120f);

            // Patterns (the field).
            var patBox = V.Box(content, 12, 6f);
            V.Label(patBox, Translations.Get("crest_pattern"), 19f, V.Gold, TextAlignmentOptions.Left);
            var patGrid = Grid(patBox, new Vector2(84f, 104f));
            foreach (var p in Crest.Patterns)
            {
                var pattern = p;
                // Each pattern sample uses the current colours and no symbol, so changing a colour
                // produces new crest strings and new cached thumbnails.
                var sample = new Crest.Data { Bg = _crest.Bg, PatColor = _crest.PatColor, SymColor = _crest.SymColor, Pattern = pattern, Symbol = "" };
                V.ItemCell(patGrid, Thumb(Crest.Write(sample)), Translations.Get("crest_p_" + pattern),
                    _crest.Pattern == pattern, () => { _crest.Pattern = pattern; _dirty = true; }, null);
            }
            V.Label(patBox, Translations.Get("crest_pattern_color"), 16f, null, TextAlignmentOptions.Left);
            var patHex = "#" + ColorUtility.ToHtmlStringRGB(_crest.PatColor);
            Action<string> onPatternColor = hex => { Color c; if (ColorUtility.TryParseHtmlString(hex, out c)) _crest.PatColor = c; RefreshPreview(); };
            V.RgbPicker(patBox, patHex, onPatternColor, 120f);

            // Symbol.
            var symBox = V.Box(content, 12, 6f);
            V.Label(symBox, Translations.Get("crest_symbol"), 19f, V.Gold, TextAlignmentOptions.Left);
            var symGrid = Grid(symBox, new Vector2(84f, 104f));
            // The first cell is "no symbol", chosen when the symbol is empty.
            V.ItemCell(symGrid, null, Translations.Get("crest_symbol_none"), string.IsNullOrEmpty(_crest.Symbol), () => { _crest.Symbol = ""; _dirty = true; }, null);
            foreach (var s in Crest.Symbols)
            {
                var symbol = s;
                // Symbol samples use a fixed background, the plain pattern and the largest size,
                // so only the symbol colour follows the edit.
                var sample = new Crest.Data { Bg = new Color(0.16f, 0.12f, 0.09f), Pattern = "plain", PatColor = Color.black, Symbol = symbol, SymColor = _crest.SymColor, Size = Crest.MaxSize };
                V.ItemCell(symGrid, Thumb(Crest.Write(sample)), Translations.Get("crest_s_" + symbol),
                    _crest.Symbol == symbol, () => { _crest.Symbol = symbol; _dirty = true; }, null);
            }

            var sizeRow = V.Row(symBox, 10f, 26f);
            V.Size(V.Label(sizeRow, Translations.Get("crest_symbol_size"), 16f, null, TextAlignmentOptions.Left), 150f);
            var sizeValue = V.Label(sizeRow, Mathf.RoundToInt(_crest.SymbolSize * 100f) + "%", 16f, V.Gold, TextAlignmentOptions.Left);
            // The slider position maps the stored size into the MinSize–MaxSize range and back by
            // rounding: if those were 20 and 100, a slider at 0.5 would store 60 and show 60%.
            V.Slider(sizeRow, Mathf.InverseLerp(Crest.MinSize, Crest.MaxSize, _crest.SymbolSize * 100f), v =>
            {
                _crest.Size = Mathf.RoundToInt(Mathf.Lerp(Crest.MinSize, Crest.MaxSize, v));
                sizeValue.text = _crest.Size + "%";
                RefreshPreview();
            }, 320f);
            V.Label(symBox, Translations.Get("crest_symbol_color"), 16f, null, TextAlignmentOptions.Left);
            var symHex = "#" + ColorUtility.ToHtmlStringRGB(_crest.SymColor);
            Action<string> onSymbolColor = hex => { Color c; if (ColorUtility.TryParseHtmlString(hex, out c)) _crest.SymColor = c; RefreshPreview(); };
            V.RgbPicker(symBox, symHex, onSymbolColor, 120f);

            // Save.
            var actions = V.Row(content, 8f, 46f);
            V.Flex(actions);
            // Reset reparses the saved crest and discards the edits.
            V.Button(actions, Translations.Get("btn_crest_reset"), () => { _crest = Crest.Parse(g.crest); _dirty = true; }, 180f, 42f);
            // Save sends the current edit serialized by Crest.Write.
            V.Mark(V.Button(actions, Translations.Get("btn_crest_save"),
                () => Client.Send("g_crest", w => w.Write(CrestText)), 220f, 42f), true);
        }

        /// <summary>
        /// Serializes the current edit on every read, so it always matches _crest.
        /// </summary>
        static string CrestText
        {
            get { return Crest.Write(_crest); }
        }

        static void RefreshPreview()
        {
            // Before the first BuildCrest there is no texture and nothing is drawn.
            if (_preview == null) return;
            Crest.Fill(_preview, CrestText);
            if (_previewImage != null) _previewImage.texture = _preview;
        }

        /// <summary>
        /// A grid of fixed-size cells with 6-pixel gaps, wrapping to the width it is given.
        /// </summary>
        static RectTransform Grid(Transform parent, Vector2 cell)
        {
            var rect = V.Rect(parent, "Grid");
            var grid = rect.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = cell;
            grid.spacing = new Vector2(6f, 6f);
            grid.constraint = GridLayoutGroup.Constraint.Flexible;
            return rect;
        }

        // A small preview of a crest, made once and kept until the cache overfills.
        static Sprite Thumb(string crest)
        {
            // A cached sprite is reused unless Unity has destroyed it. Past 400 entries every
            // cached texture and sprite is destroyed and the cache emptied, then a 72-pixel
            // texture is filled from the crest string, wrapped in a centred sprite and stored
            // under that string.
            Sprite sprite;
            if (Thumbs.TryGetValue(crest, out sprite) && sprite != null) return sprite;
            if (Thumbs.Count > 400)
            {
                foreach (var made in Thumbs.Values) if (made != null) { Destroy(made.texture); Destroy(made); }
                Thumbs.Clear();
            }

            var size = 72;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "ValheimNPCs crest thumb" };
            Crest.Fill(texture, crest);
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            return Thumbs[crest] = sprite;
        }
    }
}
