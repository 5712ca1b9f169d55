/*
 * The quest giver's dialog is a single static panel that is built once and reused for every NPC.
 * It is redrawn from scratch by Refresh whenever the chosen quest, category, NPC reply or server
 * data version changes. Open resets the selection and asks the server for talk and state data.
 * Update closes the panel on distance, death or Escape, redraws when Client.Version moves, and
 * maps number keys onto _actions. Each Option call adds a clickable row and its callback together,
 * so the number printed on a row always matches its key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    // Quest giver dialog.
    // With few quests, all are listed directly; with many, the ones ready to turn in
    // stay on the first level and the rest are grouped by category on a second level.
    internal class QuestDialog : MonoBehaviour
    {
        /// <summary>
        /// Panel width in pixels; the height is left to the ContentSizeFitter added in Build.
        /// </summary>
        private const float Width = 1000f;

        /// <summary>
        /// NPC currently being talked to; non-null means the dialog is open, and Update does
        /// nothing while it is null.
        /// </summary>
        private static NpcComponent _npc;
        private static RectTransform _root;
        /// <summary>
        /// Column that holds the option rows, emptied on every Refresh.
        /// </summary>
        private static RectTransform _options;
        private static TMP_Text _name;
        private static TMP_Text _text;
        /// <summary>
        /// Option callbacks in display order; index i is fired by key i+1, so this list must be
        /// cleared together with _options.
        /// </summary>
        private static readonly List<Action> _actions = new List<Action>();

        private static string _quest;          // quest under discussion
        private static string _say;              // an NPC's answer, instead of the text
        private static float _openedAt;           // avoids closing with the opening key
        /// <summary>
        /// Client.Version seen by the last Refresh; Update redraws when the current version
        /// differs.
        /// </summary>
        private static int _lastVersion = -1;
        /// <summary>
        /// Up to 6 quests are listed flat; with 7 or more the start screen groups the ones that are
        /// not ready by category.
        /// </summary>
        private const int FlatLimit = 6;
        private static string _cat;              // null = start screen, or a category id
        /// <summary>
        /// Order in which category entries appear on the start screen; "" is the side-quest group
        /// and matches what CategoryOf returns.
        /// </summary>
        private static readonly string[] Categories = { "principal", "", "diaria", "guilda" };

        internal static bool IsOpen => _npc != null;

        /// <summary>
        /// Does nothing for a null NPC or when V.CanBuild is false. Otherwise it closes other UI,
        /// builds the panel on first use and resets the quest, category and reply so an earlier
        /// conversation does not leak in.
        /// </summary>
        internal static void Open(NpcComponent npc)
        {
            if (npc == null || !V.CanBuild) return;
            UiState.CloseAll();

            if (_root == null) Build();
            _npc = npc;
            _quest = null;
            _cat = null;
            _say = null;
            // Update ignores Escape for 0.2 seconds after this time.
            _openedAt = Time.time;
            _root.gameObject.SetActive(true);

            // Without a ready client, Refresh below shows the waiting screen instead of quests.
            if (Client.Ready)
            {
                Client.Send("talk", w => { w.Write(npc.Uid); w.Write(npc.Name); });
                Client.Send("state", null);
            }

            Refresh();
        }

        internal static void Close()
        {
            // The frame is recorded only if a dialog was actually open, so a second Close leaves
            // the first value in place.
            if (_npc != null) UiState.ClosedFrame = Time.frameCount;
            _npc = null;
            // The panel is hidden, not destroyed, so Build runs only once.
            if (_root != null) _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Closes when there is no local player, the player is dead, the NPC's ZDO is gone, the
        /// player is more than 8 units away, or Escape is pressed after the 0.2 s grace period.
        /// </summary>
        private void Update()
        {
            if (_npc == null) return;

            var me = Player.m_localPlayer;
            if (_root == null || me == null || me.IsDead() || _npc.Zdo == null
                || Vector3.Distance(me.transform.position, _npc.transform.position) > 8f
                || (Time.time - _openedAt > 0.2f && Input.GetKeyDown(KeyCode.Escape)))
            {
                Close();
                return;
            }

            // Progress arrived from the server: update.
            if (Client.Version != _lastVersion && !UiState.Typing) { Refresh(); return; }

            // While typing, no redraw and no number keys, so digits typed into a field do not pick
            // options.
            if (UiState.Typing) return;

            // Only the first nine options get keys, Alpha1..Alpha9 and Keypad1..Keypad9 by offset
            // i. It returns after the first match because the action may rebuild _actions.
            for (int i = 0; i < _actions.Count && i < 9; i++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                {
                    V.PlayClick();
                    _actions[i]();
                    return;
                }
            }
        }

        /// <summary>
        /// The panel is anchored at bottom centre, 150 px up. The vertical layout plus the fitter
        /// make it grow with the text and the number of options.
        /// </summary>
        private static void Build()
        {
            _root = V.Rect(V.Canvas, "ValheimNPCs_QuestDialog");
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0f);
            _root.pivot = new Vector2(0.5f, 0f);
            _root.anchoredPosition = new Vector2(0f, 150f);
            _root.sizeDelta = new Vector2(Width, 200f);
            V.WoodBackground(_root.gameObject.AddComponent<Image>());

            var layout = _root.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(34, 34, 22, 26);
            layout.spacing = 12;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            _root.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _name = V.Label(_root, "", 28f, V.Gold, TextAlignmentOptions.Left, false);

            var box = V.Box(_root, 14, 10f);
            _text = V.Label(box, "", 20f, V.TextColor, TextAlignmentOptions.TopLeft, true);
            _options = V.Column(box, 2f, 0);

            _root.gameObject.SetActive(false);
        }

        // An option: highlight, a light gold tint on hover and the number in gold.
        private static void Option(string text, Action action, bool enabled = true)
        {
            // Numbers start at 1, so the first row reads "1." and matches KeyCode.Alpha1 in
            // Update.
            int number = _actions.Count + 1;

            var opt = V.Rect(_options, "Option");
            var bg = opt.gameObject.AddComponent<Image>();
            bg.color = new Color(1f, 0.8f, 0.4f, 0f);

            var label = V.Label(opt, $"<color=#FFD54A>{number}.</color>  {text}", 19f, enabled ? V.TextColor : V.Muted, TextAlignmentOptions.Left, true);
            V.Stretch(label.rectTransform, 14f, 2f, 10f, 2f);

            // Row height is the label's preferred height at 880 px wide plus 8, with a floor of
            // 32. A 22 px single line gives 32; a 70 px three-line label gives 78.
            float height = Mathf.Max(32f, label.GetPreferredValues(label.text, 880f, 0f).y + 8f);
            V.Size(opt, -1f, height, -1f, -1f);

            var button = opt.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            var colors = button.colors;
            colors.normalColor = new Color(1, 1, 1, 0f);
            colors.highlightedColor = new Color(1, 1, 1, 0.16f);
            colors.pressedColor = new Color(1, 1, 1, 0.28f);
            // The selected tint equals the normal one, so a clicked row does not stay lit.
            colors.selectedColor = colors.normalColor;
            button.colors = colors;
            button.onClick.AddListener(() => action());
            V.ClickSound(button);

            // Added after the row is built, so this action's index is number - 1.
            _actions.Add(action);
        }

        /// <summary>
        /// Clears the options and callbacks, then picks one screen: waiting if the client is not
        /// ready, the quest screen if _quest resolves to a definition, otherwise the start screen.
        /// An id that no longer resolves falls back to the start screen.
        /// </summary>
        private static void Refresh()
        {
            if (_npc == null || _root == null) return;

            _lastVersion = Client.Version;
            _actions.Clear();
            V.Clear(_options, null);
            _name.text = _npc.Name;

            var def = _quest != null ? Client.Quest(_quest) : null;

            if (!Client.Ready) ShowWaiting();
            else if (def != null) ShowQuest(def);
            else ShowStart();

            // Forces the layout now so the fitted size is right in this same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        private static void ShowWaiting()
        {
            _text.text = Translations.Get("waiting_server");
            Option(Translations.Get("dlg_bye"), Close);
        }

        // ---------------- start screen ----------------

        // The group each quest falls into. Side quests keep "" (no kind),
        // but they still appear on the second screen.
        private static string CategoryOf(QuestDef def)
            => def.guild ? "guilda" : (def.kind ?? "");

        private static void ShowStart()
        {
            // A stored reply in _say wins over the NPC's own dialog, which wins over the default
            // text; literal "\n" escapes become line breaks.
            string say = string.IsNullOrEmpty(_say) ? _npc.Dialog : _say;
            if (string.IsNullOrEmpty(say)) say = Translations.Get("dialog_default");
            _text.text = QuestText.Loc(say.Replace("\\n", "\n"));

            var all = QuestsHere();

            // On the second screen, only the chosen group.
            if (_cat != null)
            {
                // On a category screen every quest shares the group, so the kind tag is dropped;
                // Back clears _cat to return.
                foreach (var def in all.Where(x => CategoryOf(x) == _cat)) QuestOption(def, false);
                Option(Translations.Get("btn_back"), () => { _cat = null; Refresh(); });
                return;
            }

            // Few quests: shows them all directly.
            if (all.Count <= FlatLimit) foreach (var def in all) QuestOption(def, true);
            else
            {
                // Many: the ready ones stay on the first level, the rest by category.
                var ready = all.Where(CanTurnInHere).ToList();
                // Ready quests stay on the first level even when grouping is used.
                foreach (var def in ready) QuestOption(def, true);

                foreach (var cat in Categories)
                {
                    // Ready quests are excluded here so they are not listed twice; categories left
                    // empty get no entry.
                    var items = all.Where(x => CategoryOf(x) == cat && !ready.Contains(x)).ToList();
                    if (items.Count > 0) CategoryOption(cat, items);
                }
            }

            // Goodbye is always the last option.
            Option(Translations.Get("dlg_bye"), Close);
        }

        /// <summary>
        /// Ready means active, accepted for turn-in by this NPC, and every objective complete.
        /// </summary>
        private static bool CanTurnInHere(QuestDef def)
            => Client.IsActive(def) && _npc.CanTurnIn(def) && Client.IsComplete(def);

        private static void CategoryOption(string cat, List<QuestDef> items)
        {
            // The group's colour comes from its first quest; callers only pass non-empty lists.
            Client.KindTag(items[0], out _, out var color);
            // The mark is [!] if any quest can be newly accepted, else [?] if any is in progress,
            // else [x]. The grey detail lists whichever of the two counts is non-zero.
            int news = items.Count(x => !Client.IsActive(x) && Client.CanAccept(x) == null);
            int doing = items.Count(Client.IsActive);

            string mark = news > 0 ? "<color=#FFD54A>[!]</color>" : doing > 0 ? "<color=#9a9a9a>[?]</color>" : "<color=#808080>[x]</color>";

            var info = new List<string>();
            if (news > 0) info.Add(Translations.F("dlg_cat_new", news));
            if (doing > 0) info.Add(Translations.F("dlg_cat_doing", doing));
            string detail = info.Count > 0 ? "  <size=85%><color=#c8bca8>(" + string.Join(" · ", info) + ")</color></size>" : "";

            // Any category other than the three named ones, including "", gets the side-quest
            // title.
            string title = cat == "principal" ? "dlg_cat_main" : cat == "diaria" ? "dlg_cat_daily" : cat == "guilda" ? "dlg_cat_guild" : "dlg_cat_side";
            Option($"{mark} <color={color}>{Translations.Get(title)}</color>{detail}", () => { _cat = cat; Refresh(); });
        }

        private static void QuestOption(QuestDef def, bool showKind)
        {
            // A row's state is checked in priority order: ready (green [?]), active (grey [?]),
            // acceptable ([!]), or blocked ([x] with its reason). Every row still opens the quest
            // screen; the blocked flag only mutes the text colour.
            Client.KindTag(def, out string kind, out string color);
            string label = showKind ? $"<color={color}>[{kind}]</color> {QuestText.Loc(def.title)}" : QuestText.Loc(def.title);

            bool active = Client.IsActive(def);

            if (CanTurnInHere(def))
            {
                Option($"<color=#8CF272>[?]</color> {label}", () => OpenQuest(def));
                return;
            }

            if (active)
            {
                Option($"<color=#9a9a9a>[?]</color> {label}", () => OpenQuest(def));
                return;
            }

            string err = Client.CanAccept(def);
            if (err == null) Option($"<color=#FFD54A>[!]</color> {label}", () => OpenQuest(def));
            else Option($"<color=#808080>[x] {QuestText.Loc(def.title)}  ({Reason(def, Client.State(def.id), err)})</color>", () => OpenQuest(def), enabled: false);
        }

        // Quests from this NPC, leaving out those already done.
        private static List<QuestDef> QuestsHere()
        {
            // A quest is kept if this NPC offers it, or if it is active and this NPC is its
            // turn-in or delivery point. Event quests, duplicates, finished ones and those whose
            // required quest was never done are dropped. The result is ranked ready 3, active 2,
            // acceptable 1, blocked 0, and the stable sort keeps Client.Quests order within a
            // rank.
            var list = new List<QuestDef>();
            foreach (var def in Client.Quests)
            {
                if (def.isEvent || list.Contains(def)) continue;

                bool active = Client.IsActive(def);
                bool here = _npc.Offers(def) || (active && ((!string.IsNullOrEmpty(def.turnInNpc) && _npc.Is(def.turnInNpc))
                    || Client.DeliversHere(def, _npc.Uid, _npc.Name)));

                if (!here) continue;
                if (!active && Client.CanAccept(def) == "msg_quest_done") continue;
                if (!active && !string.IsNullOrEmpty(def.requiredQuest) && (Client.State(def.requiredQuest)?.timesDone ?? 0) <= 0) continue;

                list.Add(def);
            }

            // ready ones stay on top
            return list.OrderByDescending(d => CanTurnInHere(d) ? 3 : Client.IsActive(d) ? 2
                : Client.CanAccept(d) == null ? 1 : 0).ToList();
        }

        /// <summary>
        /// Clearing _say stops an earlier NPC reply from replacing the quest description.
        /// </summary>
        private static void OpenQuest(QuestDef def) { _quest = def.id; _say = null; Refresh(); }
        private static void Back() { _quest = null; _say = null; Refresh(); }

        // ---------------- quest screen ----------------

        private static void ShowQuest(QuestDef def)
        {
            // Only a state whose status is QuestRules.Active counts as active, and complete is
            // never true otherwise.
            var st = Client.State(def.id);
            bool active = st != null && st.status == QuestRules.Active;
            bool complete = active && Client.IsComplete(def);

            Client.KindTag(def, out string kind, out string color);

            var sb = new StringBuilder();
            sb.Append($"<color={color}><size=80%>[{kind}]</size></color>  <color=#FFD54A><b>{QuestText.Loc(def.title)}</b></color>");

            if (active) sb.Append($"   <size=80%><color={(complete ? "#8CF272" : "#c8bca8")}>{Translations.Get(complete ? "status_ready" : "status_active")}</color></size>");

            // The text shown is the NPC's reply first, then the completion text once complete,
            // then the description.
            if (!string.IsNullOrEmpty(_say))
                sb.Append("\n<i>" + QuestText.Loc(_say.Replace("\\n", "\n")) + "</i>");
            else if (complete && !string.IsNullOrEmpty(def.completeText))
                sb.Append("\n<i>" + QuestText.Loc(def.completeText.Replace("\\n", "\n")) + "</i>");
            else if (!string.IsNullOrEmpty(def.description))
                sb.Append("\n" + QuestText.Loc(def.description.Replace("\\n", "\n")));

            sb.Append("\n<size=90%>");
            // When not active cur is -1, so no objective gets the current marker.
            int cur = active ? Client.Current(def) : -1;
            for (int i = 0; i < def.objectives.Count; i++)
            {
                var o = def.objectives[i];
                int cnt = Client.Progress(def, i);
                // Collect and skill objectives show counts even before acceptance. A done line is
                // marked ✔.
                bool showProg = active || o.IsCollect || o.IsSkill;
                bool done = showProg && cnt >= o.amount;
                bool locked = active && def.ordered && !Client.Unlocked(def, i);

                // Explore and talk objectives show no count. Otherwise the count is capped, so 12
                // of 10 reads 10/10; without progress the line reads x10.
                string extra = o.IsExplore || o.IsTalk ? "" : showProg ? $"  {Mathf.Min(cnt, o.amount)}/{o.amount}" : $"  x{o.amount}";
                string line = QuestText.Objective(o) + extra;
                string mark = done ? "✔" : i == cur ? "»" : "•";
                // Colour priority: done, then locked (ordered quest, step not unlocked), then
                // current, then default.
                string c = done ? "#8CF272" : locked ? "#8a8070" : i == cur ? "#FFD54A" : "#d8ccb4";
                sb.Append($"\n<color={c}>{mark} {line}</color>");
            }
            sb.Append("</size>");

            if (!def.guild && def.objectives.Any(o => o.IsCollect))
                sb.Append("\n<size=85%><color=#c8bca8>" + Translations.Get(Client.TakesItems(def) ? "dlg_items_taken" : "dlg_items_kept") + "</color></size>");

            // rewards
            var rewards = new List<string>();
            // A quality above 1 is appended as a star with the number.
            foreach (var r in def.rewardItems) rewards.Add($"{r.amount}x {ItemUtil.ItemName(r.prefab)}{(r.quality > 1 ? " ★" + r.quality : "")}");

            if (def.rewardCurrency > 0)
            {
                // The VIP percentage is not applied to guild quests. Integer maths truncates: 150
                // at 10% gives 150 + 1500/100 = 165, and 95 at 10% gives 95 + 9 = 104.
                int vipBonus = def.guild ? 0 : (Client.MyVip?.Reward ?? 0);
                long gold = def.rewardCurrency + def.rewardCurrency * vipBonus / 100;
                rewards.Add($"{gold} {ItemUtil.ItemName(Client.Currency)}" + (vipBonus > 0 ? $" <color=#FFD54A>(+{vipBonus}% VIP)</color>" : ""));
            }
            // XP and skill rewards are hidden for guild quests; the skill line also needs the
            // skill name to parse.
            if (def.rewardXp > 0 && !def.guild && LevelXp.Any) rewards.Add(Translations.F("reward_xp", def.rewardXp));
            if (def.rewardSkillLevels > 0 && !def.guild && Client.ParseSkill(def.rewardSkill, out _)) rewards.Add(Translations.F("reward_skill", def.rewardSkillLevels, Client.SkillName(def.rewardSkill)));

            if (rewards.Count > 0) sb.Append("\n<color=#f0cc85>" + Translations.Get("rewards") + ":</color> " + string.Join(", ", rewards));

            _text.text = sb.ToString();

            if (active) ActiveOptions(def, complete);
            else OfferOptions(def, st);
        }

        private static void ActiveOptions(QuestDef def, bool complete)
        {
            // After turning in, the completion text (or a thanks line) is stored as the reply and
            // the view returns to the start screen, where ShowStart displays it.
            if (complete && _npc.CanTurnIn(def))
            {
                Option("<color=#8CF272>" + Translations.Get("btn_turnin") + "</color>", () =>
                {
                    TurnIn(def);
                    _say = string.IsNullOrEmpty(def.completeText) ? Translations.Get("dlg_thanks") : def.completeText;
                    _quest = null;
                    Refresh();
                });
            }
            else if (!complete && !string.IsNullOrEmpty(def.turnInNpc) && !_npc.Is(def.turnInNpc))
            {
                // Tells the player where to turn in, only while incomplete and when another NPC is
                // the target.
                _text.text += "\n<size=85%><color=#c8bca8>" + Translations.F("turnin_at", QuestRules.FirstTarget(def.turnInNpc)) + "</color></size>";
            }

            if (Client.DeliversHere(def, _npc.Uid, _npc.Name))
                Option(Translations.Get("btn_deliver_items"), () => Client.Deliver(def, _npc.Uid, _npc.Name));

            Option(Translations.Get("btn_back"), Back);
            // Guild quests can only be abandoned by members with the ManageQuests right.
            if (!def.guild || Client.CanGuild(GuildRights.ManageQuests))
                Option("<color=#e08a7a>" + Translations.Get("btn_abandon") + "</color>", () =>
                {
                    // Returns to the list at once, without waiting for the server.
                    Client.Send("abandon", w => w.Write(def.id));
                    Back();
                });
        }

        private static void OfferOptions(QuestDef def, QuestState st)
        {
            // A blocked quest shows its reason and offers only Back.
            string err = Client.CanAccept(def);
            if (err != null)
            {
                _text.text += "\n<color=#e08a7a>" + Reason(def, st, err) + "</color>";
                Option(Translations.Get("btn_back"), Back);
                return;
            }

            // dialogue choices
            if (def.choices.Count > 0)
            {
                // Dialogue choices replace the accept and not-now buttons entirely.
                foreach (var c in def.choices)
                {
                    var choice = c;
                    Option(QuestText.Loc(c.text), () => Choose(def, choice));
                }
                return;
            }

            // Accepting closes the dialog straight after sending the request.
            Option(Translations.Get(def.guild ? "btn_accept_guild" : "btn_accept_story"), () =>
            {
                Client.Send("accept", w => w.Write(def.id));
                Close();
            });

            Option(Translations.Get("dlg_not_now"), Back);
        }

        /// <summary>
        /// Turns an error key from CanAccept into text. Cooldown shows the time left until the
        /// cooldown ends; race lists the first race condition's labels, or "?" if there is none;
        /// any other key is translated as is.
        /// </summary>
        internal static string Reason(QuestDef def, QuestState st, string err)
        {
            switch (err)
            {
                case "msg_quest_cooldown": return Translations.F("reason_cooldown", QuestText.Time(QuestRules.CooldownEnd(def, st) - Client.Now));
                case "msg_quest_locked": return Translations.Get("reason_locked");
                case "msg_quest_done": return Translations.Get("reason_done");
                case "msg_quest_max": return Translations.Get("reason_max");
                case "msg_quest_race":
                    var c = def.conditions.FirstOrDefault(x => RaceMods.IsRaceCondition(x.key));
                    return Translations.F("reason_race", c != null ? RaceMods.Labels(c.value) : "?");
                default: return Translations.Get(err);
            }
        }

        /// <summary>
        /// Checks completion again before sending. The mail flag is set when any reward item needs
        /// more room than ItemUtil.FreeSpace reports.
        /// </summary>
        private static void TurnIn(QuestDef def)
        {
            if (!Client.IsComplete(def)) { Client.Show(Translations.Get("msg_quest_incomplete")); return; }

            bool toMail = def.rewardItems.Any(r => ItemUtil.FreeSpace(r.prefab, r.quality) < r.amount);
            Client.Send("turnin", w => { w.Write(def.id); w.Write(toMail); });
        }

        /// <summary>
        /// An end choice closes the dialog. A reply shows its action text, minus the first
        /// character and trimmed, as the NPC's answer. Otherwise the action is read as a quest id,
        /// falling back to the current quest.
        /// </summary>
        private static void Choose(QuestDef def, QuestChoice c)
        {
            if (c.IsEnd) { Close(); return; }

            // a reply line: only shows the answer
            if (c.IsReply) { _say = c.action.Substring(1).Trim(); Refresh(); return; }

            var target = Client.Quest(c.action) ?? def;

            string err = Client.CanAccept(target);
            // A blocked target shows its reason as a message and keeps the dialog open.
            if (err != null) { Client.Show(Reason(target, Client.State(target.id), err)); return; }

            Client.Send("accept", w => w.Write(target.id));
            Close();
        }
    }
}
