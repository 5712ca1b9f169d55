/*
 * Each LateUpdate, if the player is missing, V.CanBuild is false or the inventory, minimap, menu
 * or any UiState window is open, it hides every tag and the tracker. Otherwise it places pooled
 * screen tags over NPCs within the label distance and rebuilds the quest tracker panel. Quest
 * marks and their colours are recomputed once a second into two dictionaries that the tag pass
 * only reads. Update toggles the tracker with its key. Hidden quest ids are stored as a
 * comma-separated config string and cached until that string changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    // World-space name tags + quest tracker HUD. Both hide while a menu or dialog is open.
    // Tracker: active quests, objective progress.
    internal class WorldOverlay : MonoBehaviour
    {
        /// <summary>
        /// These fields keep the last values written to the UI, so text, size and colour are set
        /// only when they change.
        /// </summary>
        private class Tag { public RectTransform Root; public TMP_Text Name, Mark;
            /// <summary>
            /// Size -1 and Alpha -1 never match real values, so a new tag gets everything applied
            /// on first use.
            /// </summary>
            public string ShownName, ShownMark; public Color NameColor, MarkColor; public int Size = -1; public float Alpha = -1f; }
        /// <summary>
        /// The n-th visible NPC each frame uses slot n; unused slots are deactivated, not
        /// destroyed.
        /// </summary>
        private readonly List<Tag> _pool = new List<Tag>();
        /// <summary>
        /// Filled only by RecomputeMarks; NPCs it skipped have no entry and fall back in
        /// UpdateTags.
        /// </summary>
        private readonly Dictionary<NpcComponent, Client.Mark> _marks = new Dictionary<NpcComponent, Client.Mark>();
        private readonly Dictionary<NpcComponent, Color> _markColors = new Dictionary<NpcComponent, Color>();
        /// <summary>
        /// NPC Uid to the Time.time of its last RegisterNpc call, used to space out repeats.
        /// </summary>
        private readonly Dictionary<string, float> _registered = new Dictionary<string, float>();
        private float _nextMarks;
        private RectTransform _canvasRt, _tracker;
        private TMP_Text _trackerText;
        private float _nextTracker;

        /// <summary>
        /// These are static, so the parsed set and its source string are shared by every instance.
        /// </summary>
        private static HashSet<string> _hidden = new HashSet<string>();
        private static string _hiddenRaw;

        private void Update()
        {
            if (Player.m_localPlayer == null) return;
            // An unbound key (MainKey None) never toggles, and nothing toggles while the player is
            // typing.
            if (Plugin.TrackerKey.Value.MainKey != KeyCode.None && Plugin.TrackerKey.Value.IsDown() && !UiState.Typing)
                Plugin.ShowTracker.Value = !Plugin.ShowTracker.Value;
        }
        private static bool Hidden => Player.m_localPlayer == null || !V.CanBuild
            || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || UiState.AnyOpen;

        private void LateUpdate()
        {
            if (Hidden)
            {
                // From 0 means every pooled tag.
                HideTags(0);
                if (_tracker != null) _tracker.gameObject.SetActive(false);
                return;
            }
            // The overlay canvas is cached once; tags and the tracker are parented to it.
            if (_canvasRt == null) _canvasRt = (RectTransform)V.Overlay;
            UpdateTags();
            UpdateTracker();
        }

        // ---- world tags ----------------------------------------------------------
        private Tag GetTag(int i)
        {
            // Entries whose object was destroyed are rebuilt in place.
            while (_pool.Count <= i || _pool[i].Root == null)
            {
                // The dead entry is removed so the new one is inserted at the same index.
                if (_pool.Count > i) _pool.RemoveAt(i);
                var root = V.Rect(_canvasRt, "NpcTag");
                root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
                // A bottom-centre pivot makes the tag rise above the projected head point.
                root.pivot = new Vector2(0.5f, 0f);
                root.sizeDelta = new Vector2(600, 80);
                // Both tags draw with the same scale; only the font size differs.
                var name = V.NameLabel(root, 22, Color.white);
                name.textWrappingMode = TextWrappingModes.NoWrap;
                name.overflowMode = TextOverflowModes.Overflow;
                var mark = V.Label(root, "", 46, V.Gold, TextAlignmentOptions.Bottom);
                mark.fontStyle = FontStyles.Bold; mark.outlineWidth = 0.3f;
                mark.outlineColor = new Color32(0, 0, 0, 230);
                // Both lines are anchored along the bottom edge of the tag; the mark is
                // placed above the name once its font size is known.
                foreach (var line in new[] { name.rectTransform, mark.rectTransform })
                { line.anchorMin = new Vector2(0f, 0f); line.anchorMax = new Vector2(1f, 0f); line.pivot = new Vector2(0.5f, 0f); }
                // The mark's 52 px box keeps its height; only its vertical position changes with
                // the name size.
                mark.rectTransform.sizeDelta = new Vector2(0, 52f);
                // Insert, not add: the rebuilt entry keeps its own index.
                _pool.Insert(i, new Tag { Root = root, Name = name, Mark = mark });
            }
            return _pool[i];
        }
        private void HideTags(int from)
        {
            for (int i = from; i < _pool.Count; i++)
                if (_pool[i].Root != null && _pool[i].Root.gameObject.activeSelf)
                    _pool[i].Root.gameObject.SetActive(false);
        }

        private void UpdateTags()
        {
            // With labels off, all tags hide but the tracker still updates.
            if (!Plugin.ShowLabels.Value) { HideTags(0); return; }
            var cam = Camera.main; if (cam == null) return;

            // Marks refresh once a second rather than every frame.
            if (Time.time > _nextMarks) { _nextMarks = Time.time + 1f; RecomputeMarks(); }
            float maxDist = Plugin.LabelDistance.Value;
            var me = Player.m_localPlayer.transform.position;
            int used = 0;
            foreach (var npc in NpcComponent.All)
            {
                if (npc == null || npc.Zdo == null) continue;
                float d = Vector3.Distance(me, npc.transform.position);
                if (d > maxDist) continue;
                // Head anchor — projecting the origin dropped the tag at the waist and left it hanging over the feet.
                var p = cam.WorldToScreenPoint(npc.transform.position + Vector3.up * npc.HeadHeight); if (p.z <= 0) continue;
                // A null camera is passed, as for a screen-space overlay canvas.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRt, p, null, out var lp)) continue;
                // Counting up here is what lets HideTags(used) below hide exactly the leftover
                // slots.
                var tag = GetTag(used++);
                if (!tag.Root.gameObject.activeSelf) tag.Root.gameObject.SetActive(true);
                tag.Root.anchoredPosition = lp;
                // Fades out over the last 4 m of the label distance, in steps of 0.05.
                float alpha = Mathf.Round(Mathf.Clamp01((maxDist - d) / 4f) * 20f) / 20f;

                string shown = npc.ShownName;
                if (shown != tag.ShownName) { tag.ShownName = shown; tag.Name.text = shown; }
                int size = npc.NameSize;
                if (size != tag.Size)
                {
                    tag.Size = size;
                    // The name box is 1.35 × the font size tall and the mark sits on top of it;
                    // size 22 puts the mark 29.7 px up.
                    float markHeight = size * 1.35f;
                    tag.Name.fontSize = size;
                    tag.Name.rectTransform.anchoredPosition = Vector2.zero;
                    tag.Name.rectTransform.sizeDelta = new Vector2(0, markHeight);
                    tag.Mark.rectTransform.anchoredPosition = new Vector2(0, markHeight);
                }
                Client.Mark s; _marks.TryGetValue(npc, out s);
                // Available shows "!", None shows nothing, and any other state shows "?".
                string mark = s == Client.Mark.Available ? "!" : s == Client.Mark.None ? "" : "?";
                if (mark != tag.ShownMark) { tag.ShownMark = mark; tag.Mark.text = mark; }
                // The role's own name colour carries onto the overlay label;
                // the quest mark keeps its own colour. Only re-applied on change.
                Color nameColor = npc.NameColor;
                Color markColor = _markColors.TryGetValue(npc, out var mc) ? mc : V.Gold;
                // Alpha moves in 0.05 steps, so Approximately only absorbs float noise.
                if (nameColor != tag.NameColor || markColor != tag.MarkColor || !Mathf.Approximately(alpha, tag.Alpha))
                {
                    tag.NameColor = nameColor; tag.MarkColor = markColor; tag.Alpha = alpha;
                    // Only the copies get the alpha; the cached colours stay opaque so the next
                    // comparison is like for like.
                    nameColor.a = alpha; markColor.a = alpha;
                    tag.Name.color = nameColor; tag.Mark.color = markColor;
                }
            }
            // Slots past the last one used this frame are hidden.
            HideTags(used);
        }

        private void RecomputeMarks()
        {
            // Clearing first means no marks at all while the client isn't ready.
            _marks.Clear(); _markColors.Clear();
            if (!Client.Ready || Player.m_localPlayer == null) return;
            var me = Player.m_localPlayer.transform.position;
            // Marks are computed 10 m past the label distance, so they are ready when an NPC comes
            // into label range.
            float reach = Plugin.LabelDistance.Value + 10f;
            // Only NPCs a little beyond the label distance get marks.
            foreach (var npc in NpcComponent.All)
            {
                if (npc == null || npc.Zdo == null) continue;
                if ((npc.transform.position - me).sqrMagnitude > reach * reach) continue;
                _marks[npc] = Client.MarkFor(npc.Uid, npc.Name, npc.Function, npc.QuestIds, out var colorHex);
                // If the colour string fails to parse, the mark falls back to gold.
                _markColors[npc] = ColorUtility.TryParseHtmlString(colorHex, out var c) ? c : V.Gold;
                // An admin announces unregistered NPCs in range, at most once every 10 s each.
                if (Client.IsAdmin && Client.NeedsRegister(npc))
                {
                    // The first sighting registers at once; repeats wait more than 10 s.
                    if (!_registered.TryGetValue(npc.Uid, out var at) || Time.time - at > 10f)
                    { _registered[npc.Uid] = Time.time; Client.RegisterNpc(npc); }
                }
            }
        }

        /// <summary>
        /// Ids are tracked by default; only those in the hidden set are excluded.
        /// </summary>
        internal static bool Tracked(string id) => !HiddenIds().Contains(id);
        internal static void SetTracked(string id, bool on)
        {
            var h = HiddenIds();
            // The cached set is changed in place and then written back, so the next HiddenIds call
            // reparses an equal set.
            if (on) h.Remove(id); else h.Add(id);
            Plugin.TrackerHidden.Value = string.Join(",", h);
        }
        // Reparsed only when the config string changes — this runs in LateUpdate, every frame.
        private static HashSet<string> HiddenIds()
        {
            // A null config value is treated as empty.
            var raw = Plugin.TrackerHidden.Value ?? "";
            if (raw == _hiddenRaw) return _hidden;
            _hiddenRaw = raw;
            // Entries are trimmed and blanks dropped, so " a, ,b" gives {a, b}.
            _hidden = new HashSet<string>(raw.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            return _hidden;
        }

        // ---- quest tracker -------------------------------------------------------
        private void UpdateTracker()
        {
            // The tracker needs the toggle on, a ready client, and either a daily event or at
            // least one active, tracked quest.
            bool any = Plugin.ShowTracker.Value && Client.Ready && (Client.EventDef != null || Client.Quests.Any(q => Client.IsActive(q) && Tracked(q.id)));
            if (!any) { if (_tracker != null) _tracker.gameObject.SetActive(false); return; }
            if (_tracker == null) BuildTracker();
            if (!_tracker.gameObject.activeSelf) _tracker.gameObject.SetActive(true);
            // Showing and hiding are instant, but the text is rebuilt only every 0.5 s.
            if (Time.time < _nextTracker) return;
            _nextTracker = Time.time + 0.5f;

            var sb = new StringBuilder();
            // The title also shows the journal key binding.
            sb.Append($"<color=#ffc040><size=22>{Translations.Get("tracker_title")}</size></color>" +
                      $"  <size=14><color=#a89878>({Plugin.JournalKey.Value})</color></size>\n");
            // The rotating daily event sits on top, with its real clock.
            var ev = Client.EventDef;
            if (ev != null)
            {
                sb.Append($"\n<b><color=#9AE3FF>{Translations.F("tracker_event", QuestText.Loc(ev.title))}</color></b>  " +
                          $"<size=14><color=#a89878>{QuestText.Time(Client.Event.endsAt - Client.Now)}</color></size>\n");
                // A player outside a guild gets one notice line and a finished event gets one done
                // line; only otherwise are the objectives listed.
                if (!Client.Event.inGuild)
                    sb.Append($"<size=16><color=#a89878>   {Translations.Get("tracker_event_no_guild")}</color></size>\n");
                else if (Client.Event.done)
                    sb.Append($"<size=16><color=#8cf073>   {Translations.Get("tracker_event_done")}</color></size>\n");
                else
                    for (int i = 0; i < ev.objectives.Count; i++)
                    {
                        // Progress is capped at the amount, so the count never reads past target
                        // (8/5 shows 5/5).
                        var eo = ev.objectives[i]; int ep = Mathf.Min(Client.EventProgress(i), eo.amount);
                        string ec = ep >= eo.amount ? "#8cf073" : "#d8cfbf";
                        sb.Append($"<size=16><color={ec}>   {QuestText.Objective(eo)}  {ep}/{eo.amount}</color></size>{BagHint(eo, ep)}\n");
                    }
                // How many have already finished the event.
                if (Client.Event.finishers.Count > 0)
                    sb.Append($"<size=14><color=#a89878>   {Translations.F("tracker_event_finishers", Client.Event.finishers.Count)}</color></size>\n");
            }
            // This uses the same filter as the visibility check above.
            foreach (var q in Client.Quests.Where(q => Client.IsActive(q) && Tracked(q.id)))
            {
                bool done = Client.IsComplete(q);
                // The title takes the kind colour while open and turns green once complete.
                Client.KindTag(q, out _, out var kindColor);
                sb.Append($"\n<b><color={(done ? "#8cf073" : kindColor)}>{QuestText.Loc(q.title)}</color></b>\n");
                // The objective currently in progress is marked.
                int cur = Client.Current(q);
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    // A negative cur means no current objective, so every objective is shown.
                    if (q.ordered && cur >= 0 && i > cur) break; // later chapters stay undisclosed
                    var o = q.objectives[i]; int progress = Mathf.Min(Client.Progress(q, i), o.amount);
                    string col = progress >= o.amount ? "#8cf073" : "#d8cfbf";
                    // Listening and finding carry no count: they are a state, not a number to climb.
                    string prog = o.IsTalk || o.IsExplore ? "" : $"  {progress}/{o.amount}";
                    string act = i == cur ? $"<color=#FFD54A>{Translations.Get("quest_now_short")}</color> " : "";
                    // Inventory hints are added only to guild quest objectives.
                    sb.Append($"<size=16><color={col}>   {act}{QuestText.Objective(o)}{prog}</color></size>{(q.guild ? BagHint(o, progress) : "")}\n");
                }
                // Once done, names where to hand in: the turn-in NPC when there is one,
                // the quest giver otherwise.
                if (done)
                {
                    // FirstTarget is applied to either field; when it gives nothing, no hand-in
                    // line is written.
                    string reportAt = !string.IsNullOrEmpty(q.turnInNpc) ? QuestRules.FirstTarget(q.turnInNpc)
                                      : QuestRules.FirstTarget(q.npc);
                    if (!string.IsNullOrEmpty(reportAt))
                        sb.Append($"<size=14><color=#FFD54A>   {Translations.F("toast_ready_at", reportAt)}</color></size>\n");
                }
            }
            // The text is assigned on every refresh, with no comparison against the old value.
            _trackerText.text = sb.ToString();
        }

        // While a collect objective is open, shows how many of the item are in the inventory.
        private static string BagHint(QuestObjective o, int cur)
        {
            // Objectives that aren't collect objectives, or are already met, get no hint.
            if (!o.IsCollect || cur >= o.amount) return "";
            int inBag = ItemUtil.Count(QuestRules.FirstTarget(o.target));
            // An empty bag adds no line.
            return inBag > 0 ? $"\n<size=13><color=#a89878>      {Translations.F("tracker_in_bag", inBag)}</color></size>" : "";
        }

        private void BuildTracker()
        {
            _tracker = V.Rect(_canvasRt, "QuestTracker");
            // Top-right anchor and pivot, so the panel grows left and down from its corner.
            _tracker.anchorMin = _tracker.anchorMax = new Vector2(1f, 1f);
            _tracker.pivot = new Vector2(1f, 1f);
            // Right edge, below the status icons.
            _tracker.anchoredPosition = new Vector2(-30f, -300f);
            // The height starts at 0; the fitter below sets it.
            _tracker.sizeDelta = new Vector2(380f, 0f);
            _tracker.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
            var lg = _tracker.gameObject.AddComponent<VerticalLayoutGroup>();
            lg.padding = new RectOffset(14, 14, 10, 12);
            lg.childControlWidth = lg.childControlHeight = true;
            lg.childForceExpandWidth = true; lg.childForceExpandHeight = false;
            // The layout group sizes the label, and the fitter sets the panel height to fit the
            // text.
            _tracker.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // This single label holds the whole tracker text.
            _trackerText = V.Label(_tracker, "", 18, V.TextColor, TextAlignmentOptions.TopLeft, true);
        }
    }
}
