/*
 * Lets an admin who can build edit quest definitions in a window with a filtered quest list on the
 * left and a form on the right. All state is static: Open builds the window once, picks the NPC or
 * event mode, and loads either a new quest or a working copy of an existing one into _edit.
 * RebuildForm redraws the whole form from _edit, and each tab, picker or button changes _edit and
 * then calls RebuildForm again. Save checks _edit, sends it as JSON through Client.Send and, when
 * an NPC is attached, adds the quest to that NPC's list in NpcEditor. Update closes the window on
 * Escape or when the player is gone, and rebuilds the list whenever Client.Version changes.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;

namespace ValheimNPCs.UI
{
    // Editor de missões: lista na esquerda, formulário detalhado na direita.
    internal class QuestEditorWindow : MonoBehaviour
    {
        /// <summary>
        /// Set by Open and cleared by Close; Update does nothing while it is false.
        /// </summary>
        internal static bool IsOpen;

        /// <summary>
        /// Built once by Build and then reused; a null _root means Build has not run yet, and
        /// Update closes the window in that case.
        /// </summary>
        private static RectTransform _root;
        private static RectTransform _list;
        private static RectTransform _form;
        private static RectTransform _bottom;
        private static TMP_Text _title;

        /// <summary>
        /// Working copy that every form callback writes into; only Save sends it, and Edit or
        /// NewQuest replace it.
        /// </summary>
        private static QuestDef _edit;
        private static NpcComponent _npc;
        /// <summary>
        /// Armed by the first click on delete and cleared each time BuildBottom redraws the bar.
        /// </summary>
        private static bool _confirmDelete;
        /// <summary>
        /// True until the first successful Save; while set, the delete button is hidden and no list
        /// entry is highlighted as current.
        /// </summary>
        private static bool _isNew;
        private static bool _events;     // editando a LISTA de eventos, sem NPC
        /// <summary>
        /// Starts at -1 so the first Update sees a different Client.Version (unless that version is
        /// -1) and rebuilds the list.
        /// </summary>
        private static int _lastVersion = -1;

        /// <summary>
        /// Order matters: ObjectiveRow falls back to index 0, "kill", when an objective's type is
        /// not in the array.
        /// </summary>
        private static readonly string[] Types = { "kill", "collect", "deliver", "talk", "explore", "skill", "craft", "build", "cook", "plant", "harvest", "fish", "tame" };
        /// <summary>
        /// Used for guild and event quests; compared with Types it leaves out deliver, explore and
        /// skill.
        /// </summary>
        private static readonly string[] GroupTypes = { "kill", "collect", "talk", "craft", "build", "cook", "plant", "harvest", "fish", "tame" };

        /// <summary>
        /// Opens for one NPC; a null def starts a new quest instead of loading one.
        /// </summary>
        internal static void Open(NpcComponent npc, QuestDef def)
        {
            Open(npc, def, false);
        }

        /// <summary>
        /// Opens with no NPC in event mode, starting on a new event quest.
        /// </summary>
        internal static void OpenEvents()
        {
            Open(null, null, true);
        }

        /// <summary>
        /// Returns silently when the client is not admin or cannot build; otherwise closes other
        /// UI, builds lazily, sets the title, then loads the quest.
        /// </summary>
        private static void Open(NpcComponent npc, QuestDef def, bool events)
        {
            if (!Client.IsAdmin || !V.CanBuild) return;
            UiState.CloseAll();
            _events = events;
            _npc = npc;
            if (_root == null) Build();
            _root.gameObject.SetActive(true);
            IsOpen = true;
            _title.text = npc != null ? Translations.F("qe_title_npc", npc.Name) : Translations.Get(events ? "qe_title_events" : "qe_title");
            // Must run after Build, because NewQuest and Edit write into _form and _bottom.
            if (def == null) NewQuest(); else Edit(def, false);
            RebuildList();
        }

        /// <summary>
        /// Update ignores Escape on the frame stored in UiState.ClosedFrame, so storing the frame
        /// here keeps the same key press from also closing another window.
        /// </summary>
        internal static void Close()
        {
            if (IsOpen) UiState.ClosedFrame = Time.frameCount;
            IsOpen = false;
            if (_root != null) _root.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!IsOpen) return;
            // Escape is left to PickerWindow while it is open, so closing a picker does not also
            // close the editor.
            if (_root == null || Player.m_localPlayer == null || (Input.GetKeyDown(KeyCode.Escape) && !PickerWindow.IsOpen && UiState.ClosedFrame != Time.frameCount))
            {
                Close();
                return;
            }
            // Deferred while UiState.Typing is set; _lastVersion stays stale, so the rebuild runs
            // on the first frame after typing stops.
            if (Client.Version != _lastVersion && !UiState.Typing) RebuildList();
        }

        /// <summary>
        /// Lays out a 1280×900 window: a fixed 320-wide left column holding the new-quest button
        /// and the scrolling list, and a flexible right column holding the scrolling form and a
        /// 46-high bottom bar.
        /// </summary>
        private static void Build()
        {
            _root = V.Window(V.Canvas, "ValheimNPCs_QuestEditor", new Vector2(1280f, 900f), Vector2.zero, Close, out _title);
            _title.text = Translations.Get("qe_title");

            Transform body = V.Body(_root);
            RectTransform split = V.Row(body, 12f);
            V.Size(split, -1f, -1f, -1f, 1f);
            HorizontalLayoutGroup hg = split.GetComponent<HorizontalLayoutGroup>();
            hg.childAlignment = TextAnchor.UpperLeft;
            hg.childForceExpandHeight = true;

            RectTransform left = V.Column(split, 6f);
            V.Size(left, 320f, -1f, 0f, -1f);
            V.Button(left, "+ " + Translations.Get("qe_new"), () => { NewQuest(); RebuildList(); }, height: 40f);
            _list = V.Scroll(left);

            RectTransform right = V.Column(split, 6f);
            V.Size(right, -1f, -1f, 1f, -1f);
            _form = V.Scroll(right);
            _bottom = V.Row(right, 8f, 46f);
        }

        /// <summary>
        /// Lists quests by mode. For an NPC it shows non-event quests whose id is in the NPC's
        /// quest list, or whose npc field matches the NPC's name or uid. In event mode it shows
        /// only event quests, and otherwise all quests. The result is sorted by localized title,
        /// ignoring case.
        /// </summary>
        private static void RebuildList()
        {
            // Recorded before rebuilding so Update does not rebuild again for the same version.
            _lastVersion = Client.Version;
            V.Clear(_list);
            IEnumerable<QuestDef> all = Client.Quests;
            if (_npc != null && _npc.Zdo != null)
            {
                // While NpcEditor is editing this same NPC, its unsaved quest list is used instead
                // of the one stored on the component.
                List<string> ids = NpcEditor.Target == _npc ? NpcEditor.Quests : _npc.QuestIds;
                all = all.Where(q => !q.isEvent && (ids.Any(x => string.Equals(x, q.id, StringComparison.OrdinalIgnoreCase)) ||
                                                    (!string.IsNullOrEmpty(q.npc) && (QuestRules.Match(q.npc, _npc.Name) || QuestRules.Match(q.npc, _npc.Uid)))));
            }
            else if (_events)
            {
                all = all.Where(q => q.isEvent);
            }

            foreach (QuestDef q in all.OrderBy(q => QuestText.Loc(q.title), StringComparer.OrdinalIgnoreCase))
            {
                QuestDef def = q;
                Button b = V.Button(_list, QuestText.Loc(q.title), () => Edit(def, false), height: 40f);
                TMP_Text label = b.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.alignment = TextAlignmentOptions.Left;
                // Highlights the quest being edited, matching id without case, but only once it
                // has been saved.
                V.Mark(b, _edit != null && !_isNew && string.Equals(_edit.id, q.id, StringComparison.OrdinalIgnoreCase));
            }

            // An empty filter result shows a hint rather than a blank column.
            if (_list.childCount == 0) V.Label(_list, Translations.Get("editor_no_quests"), 16f, V.Muted, TextAlignmentOptions.TopLeft, true);
        }

        // ---------- base ----------

        private static void NewQuest()
        {
            // The id is "q_" plus the first 8 hex digits of a new GUID, 10 characters in all. The
            // owner npc is set only for NPC mode and never for events. The single kill objective
            // has an empty target, so Save drops it unless a target is picked.
            Edit(new QuestDef
            {
                id = "q_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                title = Translations.Get("qe_new_title"),
                isEvent = _events,
                npc = _npc != null && !_events ? _npc.Name : "",
                objectives = new List<QuestObjective> { new QuestObjective { type = "kill", amount = 1 } }
            }, true);
        }

        /// <summary>
        /// Works on an instance rebuilt from the serialized def, so form changes land in _edit and
        /// not in the definition the list was built from.
        /// </summary>
        private static void Edit(QuestDef def, bool isNew)
        {
            _edit = Json.Deserialize<QuestDef>(Json.Serialize(def, false));
            _edit.Normalize();
            _isNew = isNew;
            RebuildForm();
            // New quests skip the list rebuild here; callers such as the new-quest button and Open
            // rebuild it themselves.
            if (!isNew) RebuildList();
        }

        private static void Section(string key)
        {
            V.Label(_form, Translations.Get(key), 22f, V.Gold, TextAlignmentOptions.Left, false);
        }

        private static void Hint(string key)
        {
            V.Label(_form, Translations.Get(key), 15f, V.Muted, TextAlignmentOptions.TopLeft, true);
        }

        /// <summary>
        /// Trims and parses with the invariant culture, falling back to def on failure; for example
        /// " 42 " gives 42, while "4,2" or "" gives def.
        /// </summary>
        private static int ParseInt(string s, int def)
        {
            int v;
            return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        // ---------- formulário ----------

        private static void RebuildForm()
        {
            QuestDef q = _edit;
            V.Clear(_form);
            V.Clear(_bottom);

            Section("qe_name");
            V.Input(_form, q.title, v => q.title = v, height: 38f, limit: 60);

            Section("qe_offer_text");
            Hint("qe_offer_hint");
            V.Input(_form, q.description, v => q.description = v, height: 110f, multiline: true, limit: 1500);

            Section("qe_done_text");
            V.Input(_form, q.completeText, v => q.completeText = v, height: 70f, multiline: true, limit: 800);

            // Kind only applies to solo, non-event quests. Any stored value other than "principal"
            // or "diaria" shows as the side tab.
            if (!q.guild && !q.isEvent)
            {
                Section("qe_kind");
                RectTransform kindRow = V.Row(_form, 8f, 40f);
                V.Tab(kindRow, Translations.Get("kind_side"), q.kind != "principal" && q.kind != "diaria", () => { q.kind = ""; RebuildForm(); });
                V.Tab(kindRow, Translations.Get("kind_main"), q.kind == "principal", () => { q.kind = "principal"; RebuildForm(); });
                // Daily forces repeatable and, if no cooldown is set, a 24-hour one.
                V.Tab(kindRow, Translations.Get("kind_daily"), q.kind == "diaria", () => { q.kind = "diaria"; q.repeatable = true; if (q.cooldownHours <= 0f) q.cooldownHours = 24f; RebuildForm(); });
            }

            Section("qe_objectives");
            RectTransform order = V.Row(_form, 8f, 40f);
            V.Tab(order, Translations.Get("qe_any_order"), !q.ordered, () => { q.ordered = false; RebuildForm(); });
            V.Tab(order, Translations.Get("qe_in_order"), q.ordered, () => { q.ordered = true; RebuildForm(); });
            for (int i = 0; i < q.objectives.Count; i++) ObjectiveRow(q.objectives[i]);
            // The take-items row exists only when some objective is a collect; takeItems 0 means
            // default, 1 means take and 2 means keep.
            if (q.objectives.Any(o => o.IsCollect))
            {
                Section("qe_take");
                RectTransform take = V.Row(_form, 8f, 40f);
                V.Tab(take, Translations.Get("qe_take_default"), q.takeItems == 0, () => { q.takeItems = 0; RebuildForm(); });
                V.Tab(take, Translations.Get("qe_take_yes"), q.takeItems == 1, () => { q.takeItems = 1; RebuildForm(); });
                V.Tab(take, Translations.Get("qe_take_no"), q.takeItems == 2, () => { q.takeItems = 2; RebuildForm(); });
                Hint("qe_take_hint");
            }
            V.Button(V.Row(_form, 8f, 40f), "+ " + Translations.Get("qe_add_objective"), delegate { q.objectives.Add(new QuestObjective { type = "kill", amount = 1 }); RebuildForm(); }, height: 38f);

            Section("qe_rewards");
            foreach (QuestReward r in q.rewardItems.ToList()) RewardRow(r);
            // Cancelling the picker (empty key) adds nothing; a picked item starts at amount 1,
            // quality 1.
            V.Button(V.Row(_form, 8f, 40f), "+ " + Translations.Get("qe_add_reward"), () => PickerWindow.Open(Translations.Get("qe_pick_item"), PickerWindow.Items(), key => { if (string.IsNullOrEmpty(key)) return; q.rewardItems.Add(new QuestReward { prefab = key, amount = 1, quality = 1 }); RebuildForm(); }), height: 38f);
            RectTransform currencyRow = V.Row(_form, 8f, 40f);
            V.Label(currencyRow, Translations.F("qe_currency", ItemUtil.ItemName(Client.Currency)), 18f, null, TextAlignmentOptions.Left);
            // Non-numeric input becomes 0 and negatives are raised to 0.
            V.Input(currencyRow, q.rewardCurrency.ToString(), v => q.rewardCurrency = Math.Max(0, ParseInt(v, 0)), width: 140f, height: 36f, limit: 9).contentType = TMP_InputField.ContentType.IntegerNumber;
            // The XP row is shown only when LevelXp.Any is true.
            if (LevelXp.Any)
            {
                RectTransform xp = V.Row(_form, 8f, 40f);
                V.Label(xp, Translations.Get("qe_xp"), 18f, null, TextAlignmentOptions.Left);
                V.Input(xp, q.rewardXp.ToString(), v => q.rewardXp = Math.Max(0, ParseInt(v, 0)), width: 140f, height: 36f, limit: 9).contentType = TMP_InputField.ContentType.IntegerNumber;
            }
            RectTransform skillRow = V.Row(_form, 8f, 40f);
            V.Label(skillRow, Translations.Get("qe_skillup"), 18f, null, TextAlignmentOptions.Left);
            // Choosing a skill with no levels set bumps the levels to 1; the redraw comes from
            // SkillButton's picker callback after this setter runs.
            SkillButton(skillRow, q.rewardSkill, new Action<string>(key =>
            {
                q.rewardSkill = key ?? "";
                if (!string.IsNullOrEmpty(q.rewardSkill) && q.rewardSkillLevels <= 0) q.rewardSkillLevels = 1;
            }));
            V.Label(skillRow, Translations.Get("qe_levels"), 17f, null, TextAlignmentOptions.Left);
            // Clamped to 0..100, so "250" becomes 100.
            V.Input(skillRow, q.rewardSkillLevels.ToString(), v => q.rewardSkillLevels = Mathf.Clamp(ParseInt(v, 0), 0, 100), width: 70f, height: 36f, limit: 3).contentType = TMP_InputField.ContentType.IntegerNumber;
            // The ✕ button is the only way to clear the reward skill, because SkillButton ignores
            // an empty pick.
            if (!string.IsNullOrEmpty(q.rewardSkill)) V.Button(skillRow, "✕", () => { q.rewardSkill = ""; q.rewardSkillLevels = 0; RebuildForm(); }, width: 40f, height: 38f);

            Section("qe_requirements");
            // Missão anterior e chefe escolhidos na tela, exibindo o nome da missão e do chefe reais.
            RectTransform questRow = V.Row(_form, 8f, 40f);
            V.Size(V.Label(questRow, Translations.Get("qe_req_quest"), 18f, null, TextAlignmentOptions.Left), 220f);
            // If the prerequisite id is not found among the client quests, the button shows the
            // raw id run through QuestText.Loc.
            QuestDef prereq = Client.Quest(q.requiredQuest);
            V.Button(questRow, string.IsNullOrEmpty(q.requiredQuest) ? Translations.Get("qe_nothing_f") : QuestText.Loc(prereq != null ? prereq.title : q.requiredQuest),
                () => PickerWindow.Open(Translations.Get("qe_req_quest"), PickerWindow.QuestList(q.id), key => { q.requiredQuest = key ?? ""; RebuildForm(); }), width: 360f, height: 38f);
            RectTransform bossRow = V.Row(_form, 8f, 40f);
            V.Size(V.Label(bossRow, Translations.Get("qe_req_boss"), 18f, null, TextAlignmentOptions.Left), 220f);
            V.Button(bossRow, string.IsNullOrEmpty(q.requiredGlobalKey) ? Translations.Get("qe_nothing_m") : PickerWindow.BossName(q.requiredGlobalKey),
                () => PickerWindow.Open(Translations.Get("qe_req_boss"), PickerWindow.BossList(), key => { q.requiredGlobalKey = key ?? ""; RebuildForm(); }), width: 360f, height: 38f);

            // Exigência de raça, escolhida entre as raças aplicáveis a NPCs sem digitar o id da condição.
            // Sem raças disponíveis, a linha não aparece.
            if (RaceMods.Any)
            {
                // Reads the first race condition, if any, as the current comma-style selection
                // passed to RaceMods.
                QuestCondition racaCond = q.conditions.FirstOrDefault(c => RaceMods.IsRaceCondition(c.key));
                string current = (racaCond != null ? racaCond.value : null) ?? "";
                RectTransform raceRow = V.Row(_form, 8f, 40f);
                V.Size(V.Label(raceRow, Translations.Get("qe_req_race"), 18f, null, TextAlignmentOptions.Left), 220f);
                // Shows "any race" when the current value yields no race keys.
                V.Button(raceRow, RaceMods.Keys(current).Count == 0 ? Translations.Get("race_any") : RaceMods.Labels(current),
                    () => PickerWindow.Open(Translations.Get("race_pick"), PickerWindow.Races(current), key =>
                    {
                        // An empty pick clears the race requirement; otherwise RaceMods.Toggle
                        // adds or removes the key. All race conditions are then replaced by at
                        // most one "raca" condition holding the combined value.
                        string next = string.IsNullOrEmpty(key) ? "" : RaceMods.Toggle(current, key);
                        q.conditions.RemoveAll(c => RaceMods.IsRaceCondition(c.key));
                        if (next.Length > 0) q.conditions.Add(new QuestCondition { key = "raca", value = next });
                        RebuildForm();
                    }), width: 360f, height: 38f);
                Hint("race_hint");
            }

            Section("qe_repeat");
            RectTransform rep = V.Row(_form, 8f, 40f);
            V.Tab(rep, Translations.Get("qe_once"), !q.repeatable, () => { q.repeatable = false; RebuildForm(); });
            // Turning repeat on supplies a 24-hour cooldown when none is set.
            V.Tab(rep, Translations.Get("qe_repeats"), q.repeatable, () => { q.repeatable = true; if (q.cooldownHours <= 0f) q.cooldownHours = 24f; RebuildForm(); });
            if (q.repeatable)
            {
                V.Space(rep, 16f);
                V.Label(rep, Translations.Get("qe_every"), 18f, null, TextAlignmentOptions.Left);
                V.Input(rep, q.cooldownHours.ToString("0.##", CultureInfo.InvariantCulture), v =>
                {
                    float f;
                    // A comma is accepted as the decimal mark, so "1,5" gives 1.5. Negatives
                    // become 0, and unparsable text leaves the previous value.
                    if (float.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) q.cooldownHours = Mathf.Max(0f, f);
                }, width: 90f, height: 36f, limit: 6).contentType = TMP_InputField.ContentType.DecimalNumber;
                V.Label(rep, Translations.Get("qe_hours"), 18f, null, TextAlignmentOptions.Left);
                // Preset buttons for 1, 12 and 24 hours; 168 is shown with the week label instead
                // of "168h".
                foreach (float h in new float[] { 1f, 12f, 24f, 168f })
                {
                    float fh = h;
                    V.Button(rep, fh >= 168f ? Translations.Get("qe_week") : string.Format("{0}h", fh), () => { q.cooldownHours = fh; RebuildForm(); }, width: 80f, height: 38f);
                }
            }
            if (q.repeatable) Hint("qe_repeat_hint");

            Section("qe_who");
            RectTransform party = V.Row(_form, 8f, 40f);
            // The three tabs are exclusive: event clears guild and guild clears event. Switching
            // also changes which objective types ObjectiveRow offers on the next redraw.
            V.Tab(party, Translations.Get("qe_solo"), !q.guild && !q.isEvent, () => { q.guild = false; q.isEvent = false; RebuildForm(); });
            V.Tab(party, Translations.Get("qe_guild"), q.guild && !q.isEvent, () => { q.guild = true; q.isEvent = false; RebuildForm(); });
            V.Tab(party, Translations.Get("qe_event"), q.isEvent, () => { q.isEvent = true; q.guild = false; RebuildForm(); });
            if (q.guild) Hint("qe_guild_hint");
            if (q.isEvent) Hint("qe_event_hint");

            Section("qe_turnin");
            RectTransform turnInRow = V.Row(_form, 8f, 40f);
            // Typed names are trimmed; the picker writes its key as-is, or an empty string on
            // cancel.
            V.Input(turnInRow, q.turnInNpc, v => q.turnInNpc = v.Trim(), width: 300f, height: 36f, limit: 40);
            V.Button(turnInRow, Translations.Get("qe_choose"), () => PickerWindow.Open(Translations.Get("qe_turnin"), PickerWindow.Npcs(), key => { q.turnInNpc = key ?? ""; RebuildForm(); }));
            Hint("qe_turnin_hint");

            // Dialog extras (pool, hidden, choices, conditions) are drawn only for solo, non-event
            // quests.
            if (!q.guild && !q.isEvent) BuildDialog(q);

            BuildBottom();
            // Forces the layout so the scroll content takes its new size in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        private static void BuildDialog(QuestDef q)
        {
            // extras de diálogo
            Section("qe_extra");
            RectTransform extraRow = V.Row(_form, 8f, 40f);
            // Each button flips its flag and redraws; V.Mark shows the current state.
            V.Mark(V.Button(extraRow, Translations.Get("qe_pool"), () => { q.pool = !q.pool; RebuildForm(); }, width: 260f), q.pool);
            V.Mark(V.Button(extraRow, Translations.Get("qe_hidden"), () => { q.hidden = !q.hidden; RebuildForm(); }, width: 260f), q.hidden);
            V.Flex(extraRow);
            Hint("qe_extra_hint");

            Section("qe_choices");
            foreach (QuestChoice c in q.choices.ToList())
            {
                RectTransform row = V.BoxRow(_form, 48f, 8);
                QuestChoice choice = c;
                V.Input(row, c.text, v => choice.text = v, height: 36f, limit: 80);
                V.Label(row, "→", 20f, V.Gold, TextAlignmentOptions.Left);
                // An action can be typed or picked from the quest list; a new choice defaults its
                // action to this quest's own id.
                V.Input(row, c.action, v => choice.action = v.Trim(), width: 230f, height: 36f, limit: 300);
                V.Button(row, Translations.Get("qe_choose"), () => PickerWindow.Open(Translations.Get("qe_pick_quest"), PickerWindow.QuestList(""), key => { choice.action = key ?? ""; RebuildForm(); }), width: 110f);
                V.Button(row, "X", () => { q.choices.Remove(choice); RebuildForm(); }, width: 44f, height: 38f);
            }
            V.Button(V.Row(_form, 8f, 40f), "+ " + Translations.Get("qe_add_choice"), delegate { q.choices.Add(new QuestChoice { text = Translations.Get("qe_choice_default"), action = q.id }); RebuildForm(); }, height: 38f);
            Hint("qe_choices_hint");

            // condições da missão. As raças têm editor próprio, acima.
            Section("qe_conditions");
            // Race conditions are hidden here only when RaceMods.Any is true; without race mods
            // they appear as plain key/value rows.
            foreach (QuestCondition c in q.conditions.Where(c => !RaceMods.Any || !RaceMods.IsRaceCondition(c.key)).ToList())
            {
                RectTransform row = V.BoxRow(_form, 48f);
                QuestCondition cond = c;
                // Keys are passed through QuestFiles.Key as they are typed.
                V.Input(row, c.key, v => cond.key = QuestFiles.Key(v), width: 200f, height: 36f, limit: 30);
                V.Input(row, c.value, v => cond.value = v.Trim(), height: 36f, limit: 80);
                V.Button(row, "X", () => { q.conditions.Remove(cond); RebuildForm(); }, width: 44f, height: 38f);
            }
            // New conditions start with key "dado" and an empty value.
            V.Button(V.Row(_form, 8f, 40f), "+ " + Translations.Get("qe_add_condition"), delegate { q.conditions.Add(new QuestCondition { key = "dado", value = "" }); RebuildForm(); }, height: 38f);
            Hint("qe_conditions_hint");
        }

        // ---------- objetivos ----------

        private static void ObjectiveRow(QuestObjective o)
        {
            QuestDef q = _edit;
            RectTransform row = V.BoxRow(_form, 52f);
            // Guild and event quests offer only GroupTypes.
            string[] types = q.guild || q.isEvent ? GroupTypes : Types;
            // A type missing from the offered list gives -1, which is raised to 0, so the button
            // shows the "kill" label while o.type itself is unchanged.
            int i = Math.Max(0, Array.IndexOf(types, o.type));
            V.Button(row, Translations.Get("qe_type_" + types[i]), () => PickerWindow.Open(Translations.Get("qe_pick_type"), types.Select(t => new PickerWindow.Option { Key = t, Label = Translations.Get("qe_type_" + t) }).ToList(), key =>
            {
                // Picking the same type or cancelling changes nothing. A real change resets
                // target, npc and amount to 1, and an explore objective also gets radius 20.
                if (string.IsNullOrEmpty(key) || key == o.type) return;
                o.type = key; o.target = o.npc = ""; o.amount = 1;
                if (o.IsExplore) o.radius = 20f;
                RebuildForm();
            }), width: 140f);

            if (o.IsTalk)
            {
                NpcField(row, o.target, v => o.target = v);
            }
            else if (o.IsExplore)
            {
                V.Input(row, o.target, v => o.target = v.Trim(), width: 160f, height: 36f, limit: 40);
                V.Button(row, Translations.Get("qe_here"), () =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null) return;
                    // Stores the player's x and z rounded to whole units, so 123.6 becomes 124,
                    // and fills in a default place name when the target is empty.
                    o.x = Mathf.Round(player.transform.position.x); o.z = Mathf.Round(player.transform.position.z);
                    if (string.IsNullOrEmpty(o.target)) o.target = Translations.Get("qe_place");
                    RebuildForm();
                }, width: 90f);
                V.Coords(row, o.x, o.z, (x, z) => { o.x = x; o.z = z; }, 76f);
                V.Label(row, Translations.Get("qe_radius"), 17f, null, TextAlignmentOptions.Left);
                // Radius is at least 3, and unparsable input becomes 20; for example "1" gives 3.
                V.Input(row, o.radius.ToString("0", CultureInfo.InvariantCulture), v => o.radius = Mathf.Max(3f, ParseInt(v, 20)), width: 70f, height: 36f, limit: 4).contentType = TMP_InputField.ContentType.IntegerNumber;
            }
            else if (o.IsSkill)
            {
                SkillButton(row, o.target, key => o.target = key ?? "");
            }
            else
            {
                // Targets may be a comma-separated list; the button shows the first one followed
                // by " +" when there are more.
                string key = QuestRules.FirstTarget(o.target);   // vários alvos? mostra o primeiro
                // Kill and tame targets are creatures and get no icon; build and plant targets use
                // piece icons, and all others use item icons.
                bool creature = o.IsKill || o.type == "tame";
                bool piece = o.type == "build" || o.type == "plant";
                if (!creature) V.Icon(row, piece ? QuestText.PieceIcon(key) : ItemUtil.Icon(key), 40f);
                string shown = string.IsNullOrEmpty(key) ? Translations.Get("qe_choose") + "..." :
                    QuestText.TargetName(o, key) + (o.target.Contains(",") ? " +" : "");
                // The picker's source follows the type: creatures for kill, tameables for tame,
                // plantable or buildable pieces for plant and build, and items for the rest.
                V.Button(row, shown, () => PickerWindow.Open(Translations.Get(creature ? "qe_pick_creature" : piece ? "qe_pick_piece" : "qe_pick_item"),
                    o.IsKill ? PickerWindow.Creatures(true, true) : o.type == "tame" ? PickerWindow.Tameables() : piece ? PickerWindow.Pieces(o.type == "plant") : PickerWindow.Items(),
                    picked => { o.target = picked ?? ""; RebuildForm(); }), width: 300f);
            }

            // Talk and explore have no amount; skill objectives use this field as the level. The
            // value is at least 1.
            if (!o.IsTalk && !o.IsExplore)
            {
                V.Label(row, Translations.Get(o.IsSkill ? "qe_level" : "qe_amount"), 17f, null, TextAlignmentOptions.Left);
                V.Input(row, o.amount.ToString(), v => o.amount = Math.Max(1, ParseInt(v, 1)), width: 70f, height: 36f, limit: 5).contentType = TMP_InputField.ContentType.IntegerNumber;
            }
            V.Flex(row);
            V.Button(row, "X", () => { q.objectives.Remove(o); RebuildForm(); }, width: 44f, height: 38f);

            // entrega: quem recebe, digitado ou escolhido da lista.
            if (o.IsDeliver)
            {
                // Drawn as a second row, with a 140 spacer that matches the width of the type
                // button above.
                RectTransform deliverRow = V.BoxRow(_form, 46f);
                V.Space(deliverRow, 140f);
                V.Label(deliverRow, Translations.Get("qe_to"), 17f, null, TextAlignmentOptions.Left);
                NpcField(deliverRow, o.npc, v => o.npc = v, 300f);
                V.Flex(deliverRow);
            }
        }

        /// <summary>
        /// Pairs a free-text NPC name with a picker. Typed text is trimmed and not redrawn, while a
        /// pick (empty on cancel) redraws the form.
        /// </summary>
        private static void NpcField(Transform row, string value, Action<string> set, float width = 260f, float button = 110f)
        {
            V.Input(row, value, v => set(v.Trim()), width: width, height: 36f, limit: 40);
            V.Button(row, Translations.Get("qe_choose"), () => PickerWindow.Open(Translations.Get("qe_pick_npc"), PickerWindow.Npcs(), key => { set(key ?? ""); RebuildForm(); }), width: button);
        }

        /// <summary>
        /// Shows the skill's icon and name when current parses as a skill, "choose..." when it is
        /// empty, and the raw text followed by " ?" otherwise. An empty pick is ignored, so this
        /// button never clears a skill.
        /// </summary>
        private static void SkillButton(Transform row, string current, Action<string> set)
        {
            Skills.SkillType t;
            bool parsed = Client.ParseSkill(current, out t);
            Sprite icon = parsed ? PickerWindow.SkillIcon(current) : null;
            if (icon != null) V.Icon(row, icon, 40f);
            string shown = parsed ? Client.SkillName(current) : string.IsNullOrEmpty(current) ? Translations.Get("qe_choose") + "..." : current + " ?";
            V.Button(row, shown, () => PickerWindow.Open(Translations.Get("qe_pick_skill"), PickerWindow.Skills(),
                key => { if (string.IsNullOrEmpty(key)) return; set(key); RebuildForm(); }), width: 240f);
        }

        /// <summary>
        /// Amount is at least 1 and quality is clamped to 1..10. Cancelling the item picker keeps
        /// the prefab but still redraws.
        /// </summary>
        private static void RewardRow(QuestReward r)
        {
            RectTransform row = V.BoxRow(_form, 52f);
            V.Icon(row, ItemUtil.Icon(r.prefab), 40f);
            QuestDef q = _edit;
            V.Button(row, ItemUtil.ItemName(r.prefab), () => PickerWindow.Open(Translations.Get("qe_pick_item"), PickerWindow.Items(),
                key => { if (!string.IsNullOrEmpty(key)) r.prefab = key; RebuildForm(); }), width: 300f);
            V.Label(row, Translations.Get("qe_amount"), 17f, null, TextAlignmentOptions.Left);
            V.Input(row, r.amount.ToString(), v => r.amount = Math.Max(1, ParseInt(v, 1)), width: 80f, height: 36f, limit: 5).contentType = TMP_InputField.ContentType.IntegerNumber;
            V.Label(row, Translations.Get("qe_level"), 17f, null, TextAlignmentOptions.Left);
            V.Input(row, r.quality.ToString(), v => r.quality = Mathf.Clamp(ParseInt(v, 1), 1, 10), width: 60f, height: 36f, limit: 2).contentType = TMP_InputField.ContentType.IntegerNumber;
            V.Flex(row);
            V.Button(row, "X", () => { q.rewardItems.Remove(r); RebuildForm(); }, width: 44f, height: 38f);
        }

        // ---------- salvar ----------

        private static void BuildBottom()
        {
            V.Clear(_bottom);
            // A freshly drawn delete button shows the plain label, so delete starts unarmed again.
            _confirmDelete = false;
            // Save is always drawn marked so it stands out.
            V.Mark(V.Button(_bottom, Translations.Get("btn_save"), Save, width: 200f, height: 44f), true);
            V.Flex(_bottom);
            // Sends "reload" with no payload.
            V.Button(_bottom, Translations.Get("btn_reload_files"), () => Client.Send("reload", null), height: 44f);
            // voltar ao NPC só faz sentido quando ele existe. A lista de eventos não tem NPC nenhum.
            if (_npc != null && _npc.Zdo != null) V.Button(_bottom, Translations.Get("qe_back"), () => ConfigWindow.Open(_npc), height: 44f);
            // Delete is offered only for quests that have already been saved.
            if (!_isNew)
            {
                Button del = null;
                del = V.Button(_bottom, Translations.Get("qe_delete"), delegate
                {
                    // The first click only arms the delete, and the second one sends it. Drawing
                    // the bottom bar clears _confirmDelete.
                    if (!_confirmDelete) { _confirmDelete = true; V.SetLabel(del, Translations.Get("btn_delete_confirm")); V.Mark(del, true); return; }
                    // The id is read before NewQuest replaces _edit.
                    string id = _edit.id;
                    Client.Send("quest_delete", w => w.Write(id));
                    // Also drops the quest from NpcEditor's list when NpcEditor is editing this
                    // NPC; the quest list itself refreshes through Update once Client.Version
                    // changes.
                    if (_npc != null && NpcEditor.Target == _npc)
                    {
                        NpcEditor.Quests.RemoveAll(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
                        NpcEditor.SaveInfo(true);
                    }
                    NewQuest();
                }, width: 220f, height: 44f);
            }
        }

        /// <summary>
        /// Trims the title and drops objectives without a target from _edit itself, so they are
        /// gone even if a check then fails. It needs a title and at least one objective, fills in
        /// the owner NPC if missing, and sends the quest as JSON.
        /// </summary>
        private static void Save()
        {
            QuestDef q = _edit;
            q.title = (q.title ?? "").Trim();
            q.objectives.RemoveAll(o => string.IsNullOrEmpty(o.target));
            if (q.title.Length == 0) { Client.Show(Translations.Get("qe_err_title")); return; }
            if (q.objectives.Count == 0) { Client.Show(Translations.Get("qe_err_objective")); RebuildForm(); return; }
            // Owner falls back to the current NPC's name only for non-event quests.
            if (_npc != null && !q.isEvent && string.IsNullOrEmpty(q.npc)) q.npc = _npc.Name;

            string body = Json.Serialize(q, false);
            Client.Send("quest_save", w => w.Write(body));

            if (_npc != null && _npc.Zdo != null && !q.isEvent)
            {
                // Loads this NPC into NpcEditor if it is editing another one, so the id is added
                // to the right list.
                if (NpcEditor.Target != _npc) NpcEditor.Load(_npc);
                if (!NpcEditor.Quests.Any(x => string.Equals(x, q.id, StringComparison.OrdinalIgnoreCase))) NpcEditor.Quests.Add(q.id);
                // Assigns RoleQuest, replacing the previous value rather than combining with it.
                NpcEditor.Roles = NpcComponent.RoleQuest;
                NpcEditor.SaveInfo(true);
            }
            // From here on the quest counts as saved, so the redrawn bar shows delete and the list
            // highlights it.
            _isNew = false;
            BuildBottom();
            RebuildList();
        }
    }
}
