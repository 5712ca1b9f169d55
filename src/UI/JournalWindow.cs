/*
 * Keeps a quest journal window whose layout is built once and then redrawn from static state. Open
 * creates _root and _body lazily and must run before any Rebuild. Update toggles the window with
 * the configured key and redraws it whenever _dirty is set or Client.Version changes. Rebuild
 * clears the body and recreates the tabs, the quest list and, through BuildDetail, the detail
 * panel. Button callbacks mostly just set _dirty, so the redraw happens on the next Update instead
 * of inside the click handler.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// <summary>
/// Quest journal. Left: quests grouped by Active/Available/Completed.
/// Right: description, objectives with live progress, rewards and a button to mark on the
/// map what you should do next.
/// </summary>
internal class JournalWindow : MonoBehaviour
{
    internal static bool IsOpen;

    /// <summary>
    /// Created on the first Open and only hidden by Close, never destroyed here, so later openings
    /// reuse the same objects.
    /// </summary>
    private static RectTransform _root, _body;
    private static TMP_Text _title;
    /// <summary>
    /// Being static, the chosen tab and quest survive closing and reopening; a null _selected means
    /// the first quest of the page is shown.
    /// </summary>
    private static Page _page = Page.Active;
    private static string _selected;
    /// <summary>
    /// Open and most click handlers set this flag; Update then calls Rebuild, which clears it and
    /// stores the version it drew in _lastVersion.
    /// </summary>
    private static bool _dirty;
    private static int _lastVersion = -1;

    private enum Page { Active, Available, Done }

    internal static void Open()
    {
        // Does nothing while V.CanBuild or Client.Ready is false; otherwise UiState.CloseAll runs
        // before this window is shown.
        if (!V.CanBuild || !Client.Ready) return;
        UiState.CloseAll();
        if (_root == null)
        {
            _root = V.Window(V.Canvas, "ValheimNPCs_Journal", new Vector2(1180f, 780f), Vector2.zero, Close, out _title);
            _body = V.Body(_root);
        }
        _title.text = Translations.Get("journal_title");
        _root.gameObject.SetActive(true);
        IsOpen = true;
        // Forces a Rebuild on the next Update even when Client.Version has not changed since the
        // last draw.
        _dirty = true;
    }

    internal static void Close()
    {
        // ClosedFrame is updated only when the window was actually open, so calling Close on a
        // closed window leaves it untouched.
        if (IsOpen) UiState.ClosedFrame = Time.frameCount;
        IsOpen = false;
        if (_root != null) _root.gameObject.SetActive(false);
    }

    private void Update()
    {
        // The key opens the window only when no other UI is open, but it can always close this
        // window; it is ignored while typing or while the inventory or minimap is visible.
        if (Player.m_localPlayer != null && Plugin.JournalKey.Value.IsDown()
            && !UiState.Typing && (IsOpen || !UiState.AnyOpen)
            && !InventoryGui.IsVisible() && !Minimap.IsOpen())
        {
            if (IsOpen) Close(); else Open();
            // Returning right after the toggle leaves the first redraw of a freshly opened window
            // to the next frame.
            return;
        }
        if (!IsOpen) return;
        if (_root == null || Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }

        if (Client.Version != _lastVersion) _dirty = true;
        // While UiState.Typing is true the rebuild waits, and _dirty stays set, so it runs once
        // typing stops.
        if (_dirty && !UiState.Typing) Rebuild();
    }

    /// <summary>Quests shown on each page.</summary>
    private static List<QuestDef> ListFor(Page page)
    {
        // Event quests are left off every page. Active sorts completed quests first, because true
        // orders before false when descending. Done needs no active instance and a timesDone above
        // zero, where a missing state counts as 0. Available needs a quest that is not hidden, a
        // null result from CanAccept, and an NPC offering it, sorted principal 0, others 1, diaria
        // 2. A repeatable quest can therefore show on both Done and Available.
        var all = Client.Quests.Where(q => !q.isEvent).ToList();
        return page switch
        {
            Page.Active => all.Where(Client.IsActive).OrderByDescending(Client.IsComplete).ToList(),
            Page.Done => all.Where(q => !Client.IsActive(q) && (Client.State(q.id)?.timesDone ?? 0) > 0).ToList(),
            _ => all.Where(q => !Client.IsActive(q) && !q.hidden && Client.CanAccept(q) == null && Giver(q) != null)
                .OrderBy(q => q.kind == "principal" ? 0 : q.kind == "diaria" ? 2 : 1).ToList()
        };
    }

    /// <summary>
    /// Returns the first NPC in Client.Npcs that offers the quest, or null when none does.
    /// </summary>
    private static NpcInfo Giver(QuestDef def) =>
        Client.Npcs.FirstOrDefault(n => Client.Offers(def, n.uid, n.name, n.QuestIds));

    /// <summary>
    /// Matches the target against an NPC's name or its uid; a null or empty target gives null
    /// without a search.
    /// </summary>
    private static NpcInfo NpcNamed(string target) =>
        string.IsNullOrEmpty(target) ? null
            : Client.Npcs.FirstOrDefault(n => QuestRules.Match(target, n.name) || QuestRules.Match(target, n.uid));

    /// <summary>Where to send the player for the quest's current state.</summary>
    private static bool Where(QuestDef def, out Vector3 pos, out string label)
    {
        // Three cases: a quest not yet accepted points to its giver, a complete one points to its
        // turn-in NPC, and otherwise the first open step is used. Example: step 0 done, step 1 a
        // talk whose NPC is not in Client.Npcs, step 2 an explore at (50, 80) gives (50, 0, 80).
        pos = Vector3.zero;
        label = "";
        if (!Client.IsActive(def))                                       // not yet accepted: find the giver
        {
            var g = Giver(def);
            if (g == null) return false;
            pos = new Vector3(g.x, g.y, g.z);
            label = g.name;
            return true;
        }
        if (Client.IsComplete(def))                                      // ready to turn in
        {
            // Uses the first target of turnInNpc when that is set, else def.npc, and falls back to
            // the giver when no NPC matches.
            var t = NpcNamed(string.IsNullOrEmpty(def.turnInNpc) ? def.npc : QuestRules.FirstTarget(def.turnInNpc))
                    ?? Giver(def);
            if (t == null) return false;
            pos = new Vector3(t.x, t.y, t.z);
            label = t.name;
            return true;
        }
        for (int i = 0; i < def.objectives.Count; i++)                   // first unfinished step
        {
            var o = def.objectives[i];
            // Finished or locked steps are skipped. A step that is neither explore, talk nor
            // deliver, or whose NPC is not found, also falls through to the next step.
            if (Client.Done(def, i) || !Client.Unlocked(def, i)) continue;
            if (o.IsExplore)
            {
                // Explore objectives carry only x and z, so the height is 0.
                pos = new Vector3(o.x, 0f, o.z);
                label = string.IsNullOrEmpty(o.target) ? Translations.Get("qe_place") : o.target;
                return true;
            }
            var npc = o.IsTalk ? NpcNamed(QuestRules.FirstTarget(o.target)) : o.IsDeliver ? NpcNamed(o.npc) : null;
            if (npc != null) { pos = new Vector3(npc.x, npc.y, npc.z); label = npc.name; return true; }
        }
        return false;
    }

    private static void Rebuild()
    {
        _dirty = false;
        _lastVersion = Client.Version;
        V.Clear(_body, _page.ToString());

        var tabs = V.Row(_body, 6f, 40f);
        foreach (Page p in System.Enum.GetValues(typeof(Page)))
        {
            // Choosing a tab clears _selected, so the new page opens on its first quest.
            var page = p;
            // Each rebuild calls ListFor for all three pages to get the counts, and once more for
            // the current page.
            int count = ListFor(p).Count;
            V.Tab(tabs, $"{Translations.Get("journal_" + p.ToString().ToLowerInvariant())} ({count})",
                _page == p, () => { _page = page; _selected = null; _dirty = true; }, 230f);
        }
        V.Flex(tabs);
        // Lets you hide the on-screen tracker without losing the quest.
        V.Mark(V.Button(tabs, Translations.Get(Plugin.ShowTracker.Value ? "btn_tracker_on" : "btn_tracker_off"),
            () => { Plugin.ShowTracker.Value = !Plugin.ShowTracker.Value; _dirty = true; }, 260f, 38f),
            Plugin.ShowTracker.Value);

        var content = V.Row(_body, 10f, -1f);
        V.Size(content, flexW: -1f, flexH: 1f);
        var hl = content.GetComponent<HorizontalLayoutGroup>();
        hl.childAlignment = TextAnchor.UpperLeft;
        hl.childForceExpandHeight = true;

        var left = V.Column(content, 4f);
        V.Size(left, w: 400f, flexW: 0f);
        var list = V.Scroll(left);

        var right = V.Column(content, 6f);
        V.Size(right, flexW: 1f);

        var quests = ListFor(_page);
        if (quests.Count == 0)
            V.Label(list, Translations.Get("journal_empty_" + _page.ToString().ToLowerInvariant()), 17f, V.Muted);

        // Falls back to the first quest when the selected id is not on this page; an empty page
        // leaves sel null and no detail panel is built.
        var sel = quests.Find(q => q.id == _selected) ?? quests.FirstOrDefault();
        foreach (var def in quests)
        {
            Client.KindTag(def, out var tag, out var color);
            string mark = Client.IsActive(def) && Client.IsComplete(def) ? " <color=#8CF272>✔</color>" : "";
            var id = def.id;
            // dimmed when an active quest is not tracked
            bool shown = !Client.IsActive(def) || WorldOverlay.Tracked(id);
            string line = shown
                ? $"{QuestText.Loc(def.title)}{mark}"
                : $"<color=#9a8f80>{QuestText.Loc(def.title)}</color> <size=70%><color=#9a8f80>{Translations.Get("journal_off_list")}</color></size>{mark}";
            var b = V.Button(list, $"<color={color}><size=75%>[{tag}]</size></color> {line}",
                () => { _selected = id; _dirty = true; }, -1f, 42f);
            var t = b.GetComponentInChildren<TMP_Text>();
            if (t != null)
            {
                t.alignment = TextAlignmentOptions.Left;
                t.overflowMode = TextOverflowModes.Truncate;
            }
            V.Mark(b, def == sel);
        }

        if (sel != null) BuildDetail(right, sel);
        // Runs the layout pass immediately so the new rows have their sizes in this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
    }

    private static void BuildDetail(Transform parent, QuestDef def)
    {
        bool active = Client.IsActive(def);
        bool complete = active && Client.IsComplete(def);
        Client.KindTag(def, out var kind, out var color);
        var box = V.Box(V.Scroll(parent), 14, 6f);

        var top = V.Row(box, 8f, 26f);
        V.Label(top, $"<color={color}>{kind.ToUpperInvariant()}</color>", 16f, V.TextColor, TextAlignmentOptions.Left, false);
        V.Flex(top);
        if (active)
            V.Label(top, Translations.Get(complete ? "status_ready" : "status_active"), 17f,
                complete ? V.Green : V.Gold, TextAlignmentOptions.Left, false);

        V.Label(box, QuestText.Loc(def.title), 28f, V.Gold, TextAlignmentOptions.Left);
        if (!string.IsNullOrEmpty(def.description))
            V.Label(box, $"<i>{QuestText.Loc(def.description.Replace("\\n", "\n"))}</i>", 18f, V.TextColor);

        V.Space(box, h: 6f);
        V.Label(box, Translations.Get(def.ordered ? "quest_steps" : "quest_objectives"), 17f, V.Muted,
            TextAlignmentOptions.Left, false);
        // -1 for a quest that is not active, so no objective gets the "now" prefix.
        int current = active ? Client.Current(def) : -1;
        for (int i = 0; i < def.objectives.Count; i++)
        {
            var o = def.objectives[i];
            int p = Client.Progress(def, i);
            // Example: on a quest that is not active, a collect objective with amount 10 and
            // progress 4 shows "4/10". A talk objective shows no counter at all, and any other
            // kind shows "x10". Progress 12 shows "10/10" because of Mathf.Min.
            bool counted = active || o.IsCollect || o.IsSkill;   // explore/visit/talk stay "[ ]" until done
            bool done = counted && p >= o.amount;
            var r = V.Row(box, 8f, 32f);
            var icon = Client.ObjectiveIcon(o);
            if (icon != null) V.Icon(r, icon, 28f);
            var text = QuestText.Objective(o);
            if (i == current) text = $"<color=#FFD54A>{Translations.Get("quest_now_short")}</color> {text}";
            V.Size(V.Label(r, text, 17f, done ? V.Green : V.TextColor, TextAlignmentOptions.Left, false), flexW: 1f);
            if (!o.IsTalk && !o.IsExplore)
                V.Label(r, counted ? $"{Mathf.Min(p, o.amount)}/{o.amount}" : $"x{o.amount}", 17f,
                    done ? V.Green : V.Gold, TextAlignmentOptions.Right, false);
        }

        string reward = QuestText.Rewards(def, Client.Currency);
        if (!string.IsNullOrEmpty(reward))
        {
            V.Space(box, h: 6f);
            V.Label(box, Translations.Get("rewards"), 17f, V.Muted, TextAlignmentOptions.Left, false);
            V.Label(box, reward, 17f, V.TextColor);
        }

        // actions
        var act = V.Row(parent, 8f, 44f);
        // The map button stores pos and whereLabel as they were when the panel was built; a
        // rebuild recomputes them.
        if (Where(def, out var pos, out var whereLabel))
        {
            V.Label(act, Translations.F("journal_where", whereLabel), 17f, V.Muted, TextAlignmentOptions.Left, false);
            V.Flex(act);
            V.Button(act, Translations.Get("btn_journal_map"), () =>
            {
                MapMarkers.QuestTarget = pos;
                MapMarkers.QuestTargetName = $"{QuestText.Loc(def.title)}: {whereLabel}";
                Client.Show(Translations.F("msg_journal_marked", whereLabel));
            }, 210f, 42f);
        }
        else V.Flex(act);
        if (active)
        {
            bool tracked = WorldOverlay.Tracked(def.id);
            // The click flips the value read at build time, then sets _dirty so the label and mark
            // are redrawn.
            V.Mark(V.Button(act, Translations.Get(tracked ? "btn_track_on" : "btn_track_off"),
                () => { WorldOverlay.SetTracked(def.id, !tracked); _dirty = true; }, 190f, 42f), tracked);
        }
        if (MapMarkers.QuestTarget.HasValue)
            V.Button(act, Translations.Get("btn_journal_unmark"), () =>
            {
                MapMarkers.QuestTarget = null;
                _dirty = true;
            }, 170f, 42f);
        // Guild quests can be abandoned only with the ManageQuests rank. The click only sends the
        // request and does not set _dirty itself.
        if (active && (!def.guild || Client.CanGuild(GuildRanks.ManageQuests)))
            V.Button(act, Translations.Get("btn_abandon"), () =>
                Client.Send("abandon", w => w.Write(def.id)), 150f, 42f);
    }
}
