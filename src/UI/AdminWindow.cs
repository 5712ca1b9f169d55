/*
 * Builds and runs an in-game admin panel with tabbed pages. The Players page edits each player's
 * tag, tag colour and VIP status, the Templates page deletes templates with a two-click confirm,
 * and the Events page starts, schedules and lists events; the remaining tabs are drawn by separate
 * builder classes. All state is static. Build creates the widget tree once, Open shows it and
 * sends the admin_players and ev_view messages, and RebuildAll redraws pages from Client's cached
 * data. Update toggles the window with the admin key, closes it on Escape, and redraws whenever
 * Client.Version changes while nobody is typing.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    // Janela de admin: etiqueta por jogador (com cor), VIP, busca,
    // lista de templates, eventos e as demais abas de configuração.
    internal class AdminWindow : MonoBehaviour
    {
        /// <summary>
        /// Only one page is visible at a time. The tab order on screen comes from RebuildTabs, not
        /// from the order of this enum.
        /// </summary>
        private enum Page { Players, Templates, Events, Territories, Hunts, Npcs, Quests, Guilds, Server }

        /// <summary>
        /// Set by Open and Close, and checked by Update before it handles Escape or version-driven
        /// redraws.
        /// </summary>
        internal static bool IsOpen;

        /// <summary>
        /// Created once in Build and reused on every later open. Each Clear and rebuild replaces
        /// only their children.
        /// </summary>
        private static RectTransform _root, _list, _detail, _tabs, _split, _tplPanel, _tplList, _evPanel,
            _terrPanel, _huntPanel, _npcPanel, _questPanel, _guildPanel, _srvPanel;
        private static Page _page = Page.Players;
        /// <summary>
        /// An empty string means nothing is chosen: no template is armed for deletion and no event
        /// quest is picked.
        /// </summary>
        private static string _confirmTpl = "", _evQuest = "";
        /// <summary>
        /// Kept as raw text typed by the admin. They are only parsed or sent when a start or
        /// schedule button is pressed.
        /// </summary>
        private static string _evHours = "2", _evTime = "20:00";
        /// <summary>
        /// The day button cycles this through -1, 0, 1 … 6 and back to -1.
        /// </summary>
        private static int _evDay = -1;   // -1 = todos os dias
        /// <summary>
        /// True after the first click on the stop button, so that the second click actually sends
        /// ev_stop.
        /// </summary>
        private static bool _confirmStop;
        private static TMP_Text _title;
        /// <summary>
        /// These are edit buffers for the selected player. They are loaded from the player when its
        /// list entry is clicked and are not reset after saving.
        /// </summary>
        private static string _search = "", _tag = "", _color = "#FFFFFF";
        private static long _selected;     // playerId
        /// <summary>
        /// RebuildDetail compares this to the shown player's id, so the chosen VIP level survives
        /// redraws of the same player.
        /// </summary>
        private static long _vipLevelFor;  // nivel mostrado foi escolhido para esse jogador?
        private static int _vipLevel = 1;
        /// <summary>
        /// RebuildList stores Client.Version here, and Update redraws only when the two differ.
        /// </summary>
        private static int _lastVersion = -1;
        private static TMP_Text _preview;

        /// <summary>
        /// Does nothing unless the client is an admin and V.CanBuild is true. Other UI is closed
        /// first, and both two-click confirmations are disarmed.
        /// </summary>
        internal static void Open()
        {
            if (!Client.IsAdmin || !V.CanBuild) return;
            UiState.CloseAll();
            if (_root == null) Build();
            _root.gameObject.SetActive(true);
            IsOpen = true;
            // The data requested here is not awaited. The version check in Update redraws the
            // pages once Client.Version changes.
            Client.Send("admin_players", null);
            Client.Send("ev_view", null);
            _confirmTpl = "";
            _confirmStop = false;
            RebuildAll();
        }

        /// <summary>
        /// The player, template and event pages are rebuilt even while hidden. The other tabs are
        /// built only when active and receive RebuildAll so they can trigger a full redraw.
        /// </summary>
        private static void RebuildAll()
        {
            RebuildTabs();
            RebuildList();
            RebuildDetail();
            RebuildTemplates();
            RebuildEvents();
            if (_page == Page.Territories) AdminTerritories.Build(_terrPanel, RebuildAll);
            if (_page == Page.Hunts) AdminHunts.Build(_huntPanel, RebuildAll);
            if (_page == Page.Npcs) AdminNpcs.Build(_npcPanel, RebuildAll);
            if (_page == Page.Quests) AdminQuests.Build(_questPanel, RebuildAll);
            if (_page == Page.Guilds) AdminGuilds.Build(_guildPanel, RebuildAll);
            if (_page == Page.Server) AdminServer.Build(_srvPanel);
        }

        internal static void Close()
        {
            // ClosedFrame is set only on a real close. Update uses it to ignore an Escape press
            // from the same frame.
            if (IsOpen) UiState.ClosedFrame = Time.frameCount;
            IsOpen = false;
            if (_root != null) _root.gameObject.SetActive(false);
        }

        private void Update()
        {
            // The key needs a local player and no text field in focus. The return keeps a toggle
            // from also being processed as Escape in that frame.
            if (Player.m_localPlayer != null && Plugin.AdminKey.Value.IsDown() && !UiState.Typing)
            {
                if (IsOpen) Close();
                else if (Client.IsAdmin) Open();   // tecla não faz nada se não for admin
                return;
            }
            if (!IsOpen) return;
            // UiState.ClosedFrame: na abertura pela tecla, o ESC do jogo fecha o menu dele no mesmo instante.
            if (_root == null || Player.m_localPlayer == null || (Input.GetKeyDown(KeyCode.Escape) && !PickerWindow.IsOpen) && UiState.ClosedFrame != Time.frameCount)
            {
                // Because && binds tighter than ||, Escape closes the window only when the picker
                // is not open and the press did not come in the frame recorded in ClosedFrame. A
                // missing root or missing local player closes it unconditionally.
                Close();
                return;
            }
            // Redraws are skipped while typing because RebuildAll clears and recreates the input
            // fields being edited.
            if (Client.Version != _lastVersion && !UiState.Typing) RebuildAll();
        }

        /// <summary>
        /// Makes a 1500x800 window with Close as its close callback and captures the title text.
        /// The body holds the tab row, a split row with the search list and detail box, then every
        /// other page panel as siblings whose visibility RebuildTabs switches.
        /// </summary>
        private static void Build()
        {
            _root = V.Window(V.Canvas, "ValheimNPCs_Admin",
                new Vector2(1500, 800), Vector2.zero, Close, out _title);
            RectTransform body = V.Body(_root);

            _tabs = V.Row(body, spacing: 8, height: 42);

            RectTransform split = V.Row(body, spacing: 12);
            _split = split;
            // flexH 1 lets the split row take the remaining window height, and the forced child
            // height stretches both columns to it.
            V.Size(split, flexH: 1);
            HorizontalLayoutGroup sg = split.GetComponent<HorizontalLayoutGroup>();
            sg.childAlignment = TextAnchor.UpperLeft;
            sg.childForceExpandHeight = true;

            // Lista de jogadores (esquerda)
            RectTransform col = V.Column(split, spacing: 6);
            V.Size(col, w: 380);
            RectTransform searchRow = V.Row(col, spacing: 8, height: 40);
            V.Label(searchRow, Translations.Get("search"), 17, align: TextAlignmentOptions.Left);
            // Each change of the search text redraws only the list, not the detail pane.
            V.Input(searchRow, "", v => { _search = v; RebuildList(); }, -1, 36, false, 30, false);
            _list = V.Scroll(col);

            // Detalhes (direita)
            _detail = V.Box(split, 16, 8);
            // The list column is fixed at 380 wide, and the detail box absorbs all the remaining
            // width.
            V.Size(_detail, flexW: 1);

            // Página de templates (catálogo completo + apagar)
            _tplPanel = V.Column(body, spacing: 8);
            V.Size(_tplPanel, flexH: 1);
            V.Label(_tplPanel, Translations.Get("admin_tpl_help"), 17, V.Muted, TextAlignmentOptions.Left, true);
            _tplList = V.Scroll(_tplPanel);

            // Página de eventos
            _evPanel = V.Scroll(body);
            // Página de territórios
            _terrPanel = V.Scroll(body);
            // Página de caça
            _huntPanel = V.Scroll(body);
            // Página de NPCs
            _npcPanel = V.Scroll(body);
            // Aba de missões
            _questPanel = V.Scroll(body);
            // Guildas
            _guildPanel = V.Scroll(body);
            // Configuração do servidor
            _srvPanel = V.Scroll(body);
        }

        // --------------------- abas / página ---------------------

        private static void RebuildTabs()
        {
            // Tabs are recreated on every rebuild so that the active highlight and the template
            // count stay current.
            V.Clear(_tabs);
            PageTab(Page.Players, Translations.Get("admin_tab_players"), -1);
            PageTab(Page.Templates, Translations.F("admin_tab_templates", Client.Templates.Count), -1);
            PageTab(Page.Npcs, Translations.Get("admin_tab_npcs"), -1);
            PageTab(Page.Quests, Translations.Get("admin_tab_quests"), -1);
            PageTab(Page.Events, Translations.Get("admin_tab_events"), -1);
            PageTab(Page.Guilds, Translations.Get("admin_tab_guilds"), -1);
            PageTab(Page.Territories, Translations.Get("admin_tab_territories"), -1);
            PageTab(Page.Hunts, Translations.Get("admin_tab_hunts"), -1);
            PageTab(Page.Server, Translations.Get("admin_tab_server"), -1);

            // Exactly one page is shown. The pages created with V.Scroll are toggled through their
            // grandparent, which is the object that has to be hidden, not the content node stored
            // in the field.
            _split.gameObject.SetActive(_page == Page.Players);
            _tplPanel.gameObject.SetActive(_page == Page.Templates);
            _evPanel.parent.parent.gameObject.SetActive(_page == Page.Events);
            _terrPanel.parent.parent.gameObject.SetActive(_page == Page.Territories);
            _huntPanel.parent.parent.gameObject.SetActive(_page == Page.Hunts);
            _npcPanel.parent.parent.gameObject.SetActive(_page == Page.Npcs);
            _questPanel.parent.parent.gameObject.SetActive(_page == Page.Quests);
            _guildPanel.parent.parent.gameObject.SetActive(_page == Page.Guilds);
            _srvPanel.parent.parent.gameObject.SetActive(_page == Page.Server);
        }

        private static void PageTab(Page page, string label, float width)
        {
            // The window title follows whichever tab is active at the time the tabs are built.
            if (_page == page) _title.text = Translations.F("admin_title", label);
            // A tab click switches the page and redraws everything, which also runs the builder of
            // the newly active tab.
            V.Tab(_tabs, label, _page == page, () => { _page = page; RebuildAll(); }, width);
        }

        // --------------------- eventos ---------------------

        private static string DayName(int day) => Translations.Get("day_" + (day < 0 ? "all" : day.ToString()));
        /// <summary>
        /// If the id is unknown to Client.Quest, the raw id is shown instead of a title.
        /// </summary>
        private static string QuestTitle(string id) { var q = Client.Quest(id); return q == null ? id : QuestText.Loc(q.title); }

        /// <summary>
        /// Draws three sections in order: the running event with its stop button, the start and
        /// schedule form, and then the schedule list and history.
        /// </summary>
        private static void RebuildEvents()
        {
            V.Clear(_evPanel);
            EventView ev = Client.Event;

            var running = V.Box(_evPanel, 12, 4);
            // A null EventDef is treated as no running event. The time left is ev.endsAt minus
            // Client.Now, formatted by QuestText.Time.
            var active = Client.EventDef;
            if (active == null)
            {
                V.Label(running, Translations.Get("admin_ev_none"), 19, V.Muted, TextAlignmentOptions.Left);
            }
            else
            {
                RectTransform head = V.Row(running, spacing: 8, height: 34);
                V.Label(head, Translations.F("tracker_event", QuestText.Loc(active.title)), 22, V.Gold, TextAlignmentOptions.Left);
                V.Flex(head);
                V.Label(head, Translations.F("g_event_left", QuestText.Time(ev.endsAt - Client.Now)), 17, V.Muted, TextAlignmentOptions.Left);
                // The first click arms the button and redraws so it reads as a confirm button. The
                // second click disarms it and sends ev_stop, and the label catches up on the next
                // rebuild.
                V.Button(head, Translations.Get(_confirmStop ? "btn_confirm" : "btn_ev_stop"),
                    delegate { if (!_confirmStop) { _confirmStop = true; RebuildEvents(); return; }
                        _confirmStop = false; Client.Send("ev_stop", null); }, 200, 38);
                V.Label(running, ev.finishers.Count == 0 ? Translations.Get("admin_ev_no_finishers")
                    : Translations.F("g_event_finishers", string.Join(", ", ev.finishers)),
                    17, V.TextColor, TextAlignmentOptions.Left, true);
            }

            var start = V.Box(_evPanel, 12, 6);
            V.Label(start, Translations.Get("admin_ev_start_title"), 20, V.Gold, TextAlignmentOptions.Left);
            RectTransform r1 = V.Row(start, spacing: 8, height: 40);
            V.Label(r1, Translations.Get("admin_ev_quest"), 18, align: TextAlignmentOptions.Left);
            V.Button(r1, string.IsNullOrEmpty(_evQuest) ? Translations.Get("admin_ev_pick") : QuestTitle(_evQuest),
                delegate {
                    // The picker offers only quests with isEvent set, sorted case-insensitively by
                    // their localized title. A null key clears the selection.
                    PickerWindow.Open(Translations.Get("admin_ev_quest"),
                        Client.Quests.Where(q => q.isEvent).Select(q => new PickerWindow.Option { Key = q.id, Label = QuestText.Loc(q.title) })
                            .OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList(),
                        key => { _evQuest = key ?? ""; RebuildEvents(); });
                }, 340, 38);
            V.Label(r1, Translations.Get("admin_ev_hours"), 18, align: TextAlignmentOptions.Left);
            // The DecimalNumber content type restricts what can be typed. The text is still parsed
            // and checked in CheckForm.
            TMP_InputField hoursBox = V.Input(r1, _evHours, v => _evHours = v, 90, 36, false, 5, false);
            hoursBox.contentType = TMP_InputField.ContentType.DecimalNumber;
            V.Flex(r1);
            V.Button(r1, Translations.Get("admin_ev_edit_quests"), QuestEditorWindow.OpenEvents, 260, 38);

            RectTransform r2 = V.Row(start, spacing: 8, height: 44);
            Button run = V.Button(r2, Translations.Get("btn_ev_start"), delegate {
                // The start message carries the quest id and then the parsed hours as a float, in
                // that order.
                if (!CheckForm(out float h)) return;
                Client.Send("ev_start", w => { w.Write(_evQuest); w.Write(h); });
            }, 220, 42);
            V.Mark(run, true);
            // Starting is disabled while an event is active, but scheduling remains available.
            run.interactable = active == null; // já há um evento rodando
            V.Space(r2, 30);
            V.Label(r2, Translations.Get("admin_ev_or"), 18, V.Muted, TextAlignmentOptions.Left);
            // Example: a value of 6 wraps to -1 (all days), and -1 then goes to 0.
            V.Button(r2, DayName(_evDay), delegate { _evDay = _evDay >= 6 ? -1 : _evDay + 1; RebuildEvents(); }, 170, 42);
            V.Label(r2, Translations.Get("admin_ev_at"), 18, align: TextAlignmentOptions.Left);
            // The time is only trimmed here. It is sent as text without any format check.
            V.Input(r2, _evTime, v => _evTime = v.Trim(), 90, 36, false, 5, false);
            V.Button(r2, Translations.Get("btn_ev_schedule"), delegate {
                if (!CheckForm(out float h)) return;
                // The field order is quest id, day (-1 to 6), time text and hours. The same
                // CheckForm validation applies as for starting.
                Client.Send("ev_sched_add", w => { w.Write(_evQuest); w.Write(_evDay); w.Write(_evTime); w.Write(h); });
            }, 180, 42);
            V.Label(start, Translations.Get("admin_ev_hint"), 15, V.Muted, TextAlignmentOptions.Left, true);

            V.Label(_evPanel, Translations.Get("admin_ev_schedules"), 20, V.Gold, TextAlignmentOptions.Left);
            if (ev == null || ev.schedules.Count == 0) V.Label(_evPanel, Translations.Get("admin_ev_no_schedules"), 17, V.Muted, TextAlignmentOptions.Left);
            else foreach (EventSchedule s in ev.schedules)
            {
                // The id is copied into a local variable so that each remove button's closure
                // sends its own schedule's id.
                string id = s.id;
                RectTransform row = V.BoxRow(_evPanel, 48, 8);
                // The hours use the invariant format 0.#. For example, 2.5 shows as 2.5, 2 shows
                // as 2, and 1.04 shows as 1.
                V.Label(row, $"<color=#FFD54A>{DayName(s.day)} {s.time}</color>   {QuestTitle(s.quest)}   <color=#999>{Translations.F("admin_ev_duration", s.hours.ToString("0.#", CultureInfo.InvariantCulture))}</color>",
                    18, align: TextAlignmentOptions.Left);
                V.Flex(row);
                V.Button(row, Translations.Get("btn_remove"), delegate { Client.Send("ev_sched_del", w => w.Write(id)); }, 130, 38);
            }

            V.Label(_evPanel, Translations.Get("admin_ev_history"), 20, V.Gold, TextAlignmentOptions.Left);
            if (ev == null || ev.history.Count == 0) V.Label(_evPanel, "-", 17, V.Muted, TextAlignmentOptions.Left);
            else for (int i = ev.history.Count - 1; i >= 0; i--)
            {
                EventResult h = ev.history[i];
                // startedAt is taken as Unix seconds and shown in local time as day/month
                // hour:minute.
                string date = DateTimeOffset.FromUnixTimeSeconds(h.startedAt).ToLocalTime().ToString("dd/MM HH:mm");
                string who = h.finishers.Count == 0 ? Translations.Get("admin_ev_no_finishers") : string.Join(", ", h.finishers);
                V.Label(_evPanel, $"<color=#999>{date}</color>  <color=#FFD54A>{QuestText.Loc(h.title)}</color>  {who}", 17, V.TextColor, TextAlignmentOptions.Left, true);
            }
            // Forces the layout to be recalculated immediately, so the freshly created rows get
            // their sizes in this same frame.
            if (_root != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        // valida missão + duração para agendar/iniciar
        private static bool CheckForm(out float hours)
        {
            hours = 0;
            // The picked quest must still be known to the client, not just non-empty.
            if (string.IsNullOrEmpty(_evQuest) || Client.Quest(_evQuest) == null)
            {
                Client.Show(Translations.Get("admin_ev_pick"));
                return false;
            }
            // Commas are turned into dots, so "1,5" parses as 1.5 under the invariant culture.
            // Text such as "0", "-2" or "abc" is rejected with a message.
            if (!float.TryParse(_evHours.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out hours) || hours <= 0)
            {
                Client.Show(Translations.Get("msg_ev_bad_hours"));
                return false;
            }
            return true;
        }

        // --------------------- templates (catálogo completo) ---------------------

        private static void RebuildTemplates()
        {
            V.Clear(_tplList);
            // An empty catalog shows a single notice and skips the layout rebuild.
            if (Client.Templates.Count == 0)
            {
                V.Label(_tplList, Translations.Get("admin_tpl_empty"), 18, V.Muted, TextAlignmentOptions.Left);
                return;
            }
            // Rows are sorted by name case-insensitively, so "alpha" comes before "Beta".
            foreach (NpcTemplate t in Client.Templates.OrderBy(t => t.name, StringComparer.OrdinalIgnoreCase))
            {
                NpcTemplate tpl = t;
                RectTransform row = V.BoxRow(_tplList, 52, 8);
                V.Size(V.Label(row, t.name, 20, V.Gold, TextAlignmentOptions.Left), w: 360);
                V.Label(row, Translations.Get(NpcHammer.RoleKey(t.function)), 17, V.Muted, TextAlignmentOptions.Left);
                // The template's quests are a comma-separated list with empty entries ignored. For
                // example, "a,,b" counts as 2 and an empty string counts as 0.
                int questCount = string.IsNullOrEmpty(t.quests) ? 0 : t.quests.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length;
                if (questCount > 0) V.Label(row, Translations.F("admin_tpl_quests", questCount), 17, V.Muted, TextAlignmentOptions.Left);
                V.Flex(row);
                // Only one template can be armed at a time. Clicking another template's delete
                // button moves the arming to it instead of deleting anything.
                bool confirm = _confirmTpl == t.id;
                V.Button(row, Translations.Get(confirm ? "btn_delete_confirm" : "btn_delete"), delegate {
                    if (_confirmTpl != tpl.id) { _confirmTpl = tpl.id; RebuildTemplates(); return; }
                    // The second click disarms the button and deletes through
                    // Client.DeleteTemplate. The row disappears only after the catalog is rebuilt.
                    _confirmTpl = ""; Client.DeleteTemplate(tpl.id);
                }, confirm ? 260 : 160, 40);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selected id is no longer in the
        /// current admin player list.
        /// </summary>
        private static PlayerData Selected => Client.AdminPlayers.FirstOrDefault(p => p.id == _selected);

        // --------------------- lista ---------------------

        private static string VipText(PlayerData p)
        {
            // An expired or zero vipUntil counts as no VIP. Otherwise the text shows the level
            // name, the expiry date and the time remaining.
            if (p.vipUntil <= Client.Now) return Translations.Get("admin_vip_off");
            var until = DateTimeOffset.FromUnixTimeSeconds(p.vipUntil).ToLocalTime();
            return VipRules.LevelName(Client.VipLevels, p.vipLevel) + "  ·  "
                + Translations.F("admin_vip_on", until.ToString("dd/MM/yyyy"), QuestText.Time(p.vipUntil - Client.Now));
        }

        private static void RebuildList()
        {
            // Storing the version here means a list rebuild also marks the current data as drawn
            // for the check in Update.
            _lastVersion = Client.Version;
            V.Clear(_list);
            string q = _search.Trim();
            // The search is a case-insensitive substring match on the name. An empty or
            // whitespace-only search shows every player.
            var filtered = Client.AdminPlayers.Where(p => q.Length == 0 || p.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            foreach (PlayerData d in filtered)
            {
                PlayerData player = d;
                string label = d.name;
                if (!string.IsNullOrEmpty(d.tag)) label = "<color=" + Client.SafeColor(d.tagColor, "#FFFFFF") + ">[" + d.tag + "]</color> " + label;
                // The star is added after the tag, so it ends up in front. An active VIP tagged
                // "Mod" appears as ★ [Mod] Name.
                if (d.vipUntil > Client.Now) label = "<color=" + Client.SafeColor(Client.VipColor, "#FFD54A") + ">★</color> " + label;

                Button b = V.Button(_list, label, delegate {
                    // Selecting a player reloads the tag and colour buffers, which discards
                    // unsaved edits. The list is then redrawn to move the highlight, and the
                    // detail pane is redrawn for the new player.
                    _selected = player.id;
                    _tag = player.tag ?? "";
                    _color = string.IsNullOrEmpty(player.tagColor) ? "#FFFFFF" : player.tagColor;
                    RebuildList();
                    RebuildDetail();
                }, height: 40);
                TMP_Text txt = b.GetComponentInChildren<TMP_Text>(true);
                if (txt != null) txt.alignment = TextAlignmentOptions.Left;
                V.Mark(b, d.id == _selected);
            }
        }

        // --------------------- detalhe ---------------------

        private static void RebuildDetail()
        {
            V.Clear(_detail);
            PlayerData p = Selected;
            if (p == null)
            {
                V.Label(_detail, Translations.Get("admin_pick"), 19, V.Muted, TextAlignmentOptions.Left);
                return;
            }

            V.Label(_detail, p.name, 28, V.Gold, TextAlignmentOptions.Left);

            V.Label(_detail, Translations.Get("admin_tag"), 19, V.Gold, TextAlignmentOptions.Left);
            // Typing here updates only the preview text. Nothing is sent until a save button is
            // pressed.
            V.Input(_detail, _tag, v => { _tag = v; UpdatePreview(p); }, -1, 38, false, 24, false);

            V.Label(_detail, Translations.Get("admin_color"), 19, V.Gold, TextAlignmentOptions.Left);
            V.RgbPicker(_detail, _color, c => { _color = c; UpdatePreview(p); }, 130);

            RectTransform prevRow = V.Row(_detail, 8, 36);
            V.Label(prevRow, Translations.Get("admin_preview"), 17, V.Muted, TextAlignmentOptions.Left);
            _preview = V.Label(prevRow, "", 22, align: TextAlignmentOptions.Left);
            UpdatePreview(p);

            RectTransform save = V.Row(_detail, 8, 44);
            long id = p.id;
            V.Mark(V.Button(save, Translations.Get("btn_save_tag"), delegate {
                // The message carries the player id, the trimmed tag and the colour, in that
                // order.
                Client.Send("admin_set_tag", w => { w.Write(id); w.Write(_tag.Trim()); w.Write(_color); });
            }, 200, 42), true);
            V.Button(save, Translations.Get("btn_clear_tag"), delegate {
                // The local tag is emptied but _color is kept. The preview refreshes only on the
                // next rebuild.
                _tag = "";
                Client.Send("admin_set_tag", w => { w.Write(id); w.Write(""); w.Write(""); });
            }, 180, 42);

            // --- VIP: nivel primeiro, depois o tempo ---
            V.Space(_detail, h: 10);
            V.Label(_detail, Translations.Get("admin_vip"), 19, V.Gold, TextAlignmentOptions.Left);
            Color state = p.vipUntil > Client.Now ? V.Green : V.Muted;
            V.Label(_detail, VipText(p), 18, state, TextAlignmentOptions.Left);

            // The level is reset only when a different player is shown. It is clamped to the range
            // 1 to the number of levels, with at least 1. With 3 levels, a stored level of 0
            // becomes 1 and a stored level of 5 becomes 3.
            if (_vipLevelFor != id)
            {
                _vipLevelFor = id;
                _vipLevel = Mathf.Clamp(p.vipLevel, 1, Math.Max(1, Client.VipLevels.Count));
            }
            RectTransform levelRow = V.Row(_detail, 8, 40);
            V.Label(levelRow, Translations.Get("admin_vip_level"), 17, align: TextAlignmentOptions.Left);
            // Buttons are numbered from 1, and button i shows the name of VipLevels[i-1].
            for (int i = 1; i <= Client.VipLevels.Count; i++)
            {
                int lv = i;
                V.Mark(V.Button(levelRow, Client.VipLevels[i - 1].Name, delegate { _vipLevel = lv; RebuildDetail(); }, 120, 38), _vipLevel == lv);
            }

            RectTransform vip = V.Row(_detail, 8, 44);
            // Each preset sends the player id, the number of days and the chosen level.
            foreach (int days in new[] { 7, 30, 90, 365 })
            {
                int d = days;
                V.Button(vip, Translations.F("btn_vip_days", d), delegate {
                    Client.Send("admin_vip", w => { w.Write(id); w.Write(d); w.Write(_vipLevel); });
                }, 110, 42);
            }
            V.Button(vip, Translations.Get("btn_vip_remove"), delegate {
                // Removal reuses the same message with 0 days and level 1.
                Client.Send("admin_vip", w => { w.Write(id); w.Write(0); w.Write(1); });
            }, 150, 42);

            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        /// <summary>
        /// Builds the preview as the VIP tag (when VIP is active and a VIP tag is set), then the
        /// edited tag in its colour, then the name in VIP colour when VIP is active. An active VIP
        /// with VIP tag "VIP" and tag "Mod" shows [VIP] [Mod] Name.
        /// </summary>
        private static void UpdatePreview(PlayerData p)
        {
            if (_preview == null) return;
            string pre = "";
            if (p.vipUntil > Client.Now && !string.IsNullOrEmpty(Client.VipTag))
                pre += "<color=" + Client.SafeColor(Client.VipColor, "#FFD54A") + ">[" + Client.VipTag + "]</color> ";
            if (!string.IsNullOrEmpty(_tag.Trim()))
                pre += "<color=" + Client.SafeColor(_color, "#FFFFFF") + ">[" + _tag.Trim() + "]</color> ";
            pre += p.vipUntil > Client.Now ? "<color=" + Client.SafeColor(Client.VipColor, "#FFD54A") + ">" + p.name + "</color>" : p.name;
            _preview.text = pre;
        }
    }
}
