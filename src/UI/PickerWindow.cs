using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    // Item / creature / skill / boss grid with search. A category set can be passed as
    // tabs that switch in place. Parented to the game canvas.
    internal class PickerWindow : MonoBehaviour
    {
        internal static bool IsOpen;
        static RectTransform _root;
        static RectTransform _body, _grid;
        static TMP_Text _title, _hover;
        static List<Option> _options = new List<Option>();
        static string _search = "";
        static string _hint = " ";
        static Action<string> _onPick;
        static List<KeyValuePair<string, Func<List<Option>>>> _tabs;
        static int _tab;

        // Prefabs skipped entirely. Variants are ranked after the base creature so the base
        // stays the grouping's first pick. Matched as substring, case-insensitive.
        static readonly string[] SkipCreature = {"sleeping", "ragdoll"};
        static readonly string[] VariantCreature = {"summoned", "friendly", "tame", "event", "tutorial", "hildir", "noarcher", "_nochest", "spawn"};

        internal readonly static string[][] Bosses = {
            new[] {"defeated_eikthyr", "$enemy_eikthyr"},
            new[] {"defeated_gdking", "$enemy_gdking"},
            new[] {"defeated_bonemass", "$enemy_bonemass"},
            new[] {"defeated_dragon", "$enemy_dragon"},
            new[] {"defeated_goblinking", "$enemy_goblinking"},
            new[] {"defeated_queen", "$enemy_seekerqueen"},
            new[] {"defeated_fader", "$enemy_fader"}
        };

        // tabs = the whole category set, switchable in place. A single-tab category hides
        // its tab row. onPick receives the chosen key ("" when cleared).
        internal static void Open(string title, List<KeyValuePair<string, Func<List<Option>>>> tabs,
            Action<string> onPick, int start = 0)
        {
            // Null or empty tabs open nothing, and onPick is never called.
            if (tabs == null || tabs.Count == 0) return;
            // An out-of-range start is clamped, so start 5 with 3 tabs opens tab 2.
            _tab = Mathf.Clamp(start, 0, tabs.Count - 1);
            Show(title, tabs[_tab].Value?.Invoke(), onPick, tabs);
        }

        internal static void Open(string title, List<Option> options, Action<string> onPick)
        {
            Show(title, options, onPick, null);
        }

        static void Show(string title, List<Option> options, Action<string> onPick, List<KeyValuePair<string, Func<List<Option>>>> tabs)
        {
            // When building is not allowed, nothing changes, not even _tabs.
            if (!V.CanBuild) return;
            _tabs = tabs;
            // The window is built once and reused; later opens only refresh its contents.
            if (_root == null)
            {
                _root = V.Window(V.Canvas, "ValheimNPCs_Picker",
                    new Vector2(900, 720), new Vector2(0, 0), Close, out _title);
                _body = V.Body(_root);
            }
            // The picker is drawn above the other panels on the canvas.
            _root.SetAsLastSibling();
            _root.gameObject.SetActive(true);
            IsOpen = true;
            // A null list becomes empty so Fill can always enumerate it.
            _options = options ?? new List<Option>();
            _onPick  = onPick;
            _search  = "";
            _title.text = title;
            Build();
        }

        // Placeholder for creature cells whose icon is rendered later. A clear sprite keeps
        // the slot's own frame instead of an empty icon.
        static Sprite _blank;
        static Sprite Blank
        {
            get
            {
                // A single transparent 1x1 sprite is created on first use and shared by every
                // cell.
                if (_blank != null) return _blank;
                var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                t.SetPixel(0, 0, new Color(0, 0, 0, 0));
                t.Apply();
                _blank = Sprite.Create(t, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                return _blank;
            }
        }

        internal static void Close()
        {
            // Only an open-to-closed change records the frame, so repeated Close calls leave
            // ClosedFrame where it was.
            if (IsOpen) UiState.ClosedFrame = Time.frameCount;
            IsOpen = false;
            if (_root != null) _root.gameObject.SetActive(false);
        }

        // A UI panel like the others: Escape and leaving the game close it.
        void Update()
        {
            if (!IsOpen) return;
            // The picker closes on Escape, when the local player leaves, or when the window object
            // has been destroyed.
            if (_root == null || Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape))
                Close();
        }

        static void Build()
        {
            // Each build replaces the tab row, the search input and the grid, so _hover and _grid
            // are reassigned below.
            V.Clear(_body);

            if (_tabs != null && _tabs.Count > 1)
            {
                var tabRow = V.Row(_body, 8, 40);
                for (int i = 0; i < _tabs.Count; i++)
                {
                    // The loop variable is shared by every lambda. Without this copy, each tab's
                    // click would see the final value, _tabs.Count, and index past the list.
                    int idx = i;
                    V.Tab(tabRow, _tabs[i].Key, i == _tab, () =>
                    {
                        // Clicking the active tab keeps the current search and grid instead of
                        // resetting them.
                        if (_tab == idx) return;
                        _tab = idx;
                        _options = _tabs[idx].Value?.Invoke() ?? new List<Option>();
                        _search = "";
                        Build();
                    }, 200f);
                }
                V.Flex(tabRow);
            }

            var search = V.Row(_body, 8, 40);
            V.Label(search, Translations.Get("search"), 18, align: TextAlignmentOptions.MidlineLeft);
            V.Input(search, "", v => { _search = v; Fill(); }, 300f, 36f);
            V.Flex(search);
            V.Button(search, Translations.Get("none"), () => Pick(""));

            _hover = V.Label(_body, " ", 17, V.Gold);
            V.Size(_hover, h: 24);

            _grid = V.Scroll(_body, true, new Vector2(104, 124));

            Fill();
            // This lays out the new rows now rather than on the next frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        // Long lists are capped to keep a build snappy; search narrows them, and the hover
        // line says how many are hidden.
        const int MaxShown = 600;

        static void Fill()
        {
            V.Clear(_grid);
            _hover.text = " ";
            var q = _search.Trim();
            // An empty query keeps every option. Otherwise an option matches when its label or its
            // key contains the query, ignoring case.
            var all = _options.Where(o => q.Length == 0 || o.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          o.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // The hint is kept so that moving off a cell restores it. For example, 750 matches
            // with a cap of 600 report 150 hidden, and 600 or fewer show a blank line.
            _hint = all.Count > MaxShown ? Translations.F("picker_more", all.Count - MaxShown) : " ";
            _hover.text = _hint;
            foreach (var opt in all.Take(MaxShown))
            {
                var o = opt;
                // Blank goes only to creature options still waiting on a render. Other options
                // without an icon pass null.
                var btn = V.ItemCell(_grid, o.Icon ?? (o.Creature != null ? Blank : null), o.Label, false,
                    () => Pick(o.Key),
                    on => _hover.text = on
                        ? o.Label.Replace("\n", "  ") + "  <color=#a89878><size=14>(" + ShortKey(o.Key) + ")</size></color>"
                        : _hint);
                if (o.Icon == null && o.Creature != null) // in-game render, async, may never land
                {
                    var img = btn.transform.Find("Icon")?.GetComponent<Image>();
                    if (img != null)
                        CreatureIcons.Request(o.Creature, sprite =>
                        {
                            // Unity reports a destroyed Image as null. If Fill or Build cleared
                            // the grid before the render landed, the sprite is dropped.
                            if (img == null) return;
                            img.sprite = sprite;
                            img.color = Color.white;
                        });
                }
            }
        }

        // A grouped creature keys as one entry per prefab; show those rather than a run of the same name.
        static string ShortKey(string key)
        {
            var ids = key.Split(',');
            // A grouped key such as "Greyling,Greyling_tame,Greyling_event" shows as "Greyling
            // +2". A key without a comma is returned unchanged.
            return ids.Length <= 1 ? key : $"{key.Substring(0, key.IndexOf(','))} +{ids.Length - 1}";
        }

        /// <summary>
        /// The window is closed before the callback runs so that a callback which opens another
        /// picker is not hidden again by this Close. The callback is read first and invoked with
        /// the key, which is "" for the clear button.
        /// </summary>
        static void Pick(string key)
        {
            var cb = _onPick;
            Close();
            cb?.Invoke(key);
        }

        // ----- Collectors -----

        internal static List<Option> Items()
        {
            var list = new List<Option>();
            if (ObjectDB.instance == null) return list;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var go in ObjectDB.instance.m_items)
            {
                // Duplicate prefab names, ignoring case, keep the first entry.
                if (go == null || !seen.Add(go.name)) continue;
                // 'Customization' entries (a beard, a hair style) are not real items, and
                // HammerNPC is the mod's own tool.
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData.m_shared.m_itemType.ToString() == "Customization" || go.name == "HammerNPC") continue;

                list.Add(new Option { Key = go.name, Label = ItemUtil.ItemName(go.name), Icon = ItemUtil.Icon(go.name) });
            }
            return list.OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Skill entries from the local player. Key is the enum name.
        internal static List<Option> Skills()
        {
            var list = new List<Option>();
            var player = Player.m_localPlayer;
            var skills = player != null ? player.GetSkills()?.m_skills : null;
            if (skills == null) return list;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in skills)
            {
                // None and values with no enum name are skipped. ToString on an undefined value
                // would give a number rather than a name.
                if (def == null || def.m_skill == global::Skills.SkillType.None || !Enum.IsDefined(typeof(global::Skills.SkillType), def.m_skill)) continue;
                var key = def.m_skill.ToString();
                if (!seen.Add(key)) continue;
                list.Add(new Option { Key = key, Label = Client.SkillName(key), Icon = def.m_icon });
            }
            return list.OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The icon behind an enum name, for the skill card that only has the name to hand.
        internal static Sprite SkillIcon(string name)
        {
            if (!Client.ParseSkill(name, out var id)) return null;
            var skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills()?.m_skills : null;
            return skills?.FirstOrDefault(d => d != null && d.m_skill == id)?.m_icon;
        }

        internal static List<Option> Pieces(bool plants)
        {
            var list = new List<Option>();
            if (ZNetScene.instance == null) return list;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null || !seen.Add(go.name)) continue;
                var piece = go.GetComponent<Piece>();
                // Pieces without an icon are left out.
                if (piece == null || piece.m_icon == null) continue;
                // With plants set, only prefabs carrying Plant are listed; otherwise those prefabs
                // are excluded.
                if ((go.GetComponent<Plant>() != null) != plants) continue;
                // Localise so a $ name shows as its translation, not the raw token.
                list.Add(new Option { Key = go.name, Label = QuestText.Loc(piece.m_name), Icon = piece.m_icon });
            }
            return list.OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal static List<Option> Guilds()
        {
            return Client.GuildList.OrderBy(g => g.name).Select(g =>
            {
                return new Option
                {
                    Key = g.name,
                    Label = "<color=" + Client.SafeColor(g.color, "#9AE3FF") + ">[" + (string.IsNullOrEmpty(g.tag) ? g.name : g.tag) + "]</color> " + g.name
                };
            }).ToList();
        }

        // Tags from the player tags and the admin player list; the first colour seen wins.
        internal static List<Option> Tags()
        {
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Client.Tags.Values)
                if (!string.IsNullOrEmpty(p.Tag) && !found.ContainsKey(p.Tag)) found[p.Tag] = p.Color;
            foreach (var p in Client.AdminPlayers)
                if (!string.IsNullOrEmpty(p.tag) && !found.ContainsKey(p.tag)) found[p.tag] = p.tagColor;
            return found.OrderBy(kv => kv.Key).Select(kv =>
                new Option { Key = kv.Key, Label = "<color=" + Client.SafeColor(kv.Value, "#FFFFFF") + ">[" + kv.Key + "]</color>" }).ToList();
        }

        // Every known race; the ones already in selected are marked, and the source mod is
        // shown when more than one race mod is active.
        internal static List<Option> Races(string selected)
        {
            // Held keys are canonicalised so that they compare against the catalog's keys.
            var held = new HashSet<string>(RaceMods.Keys(selected).Select(RaceMods.Canon), StringComparer.OrdinalIgnoreCase);
            bool many = RaceMods.Active.Count() > 1;
            return RaceMods.All().Select(r => new Option
            {
                Key = r.Key,
                Label = (held.Contains(r.Key) ? "◆ " : "") + r.Label + (many ? "\n<size=10><color=#a89878>" + r.Mod.Name + "</color></size>" : ""),
                Icon = r.Icon
            }).ToList();
        }

        // Creatures that carry Tameable, for the one element that only works on those.
        internal static List<Option> Tameables()
        {
            // With group off, each key is one prefab name, which GetPrefab can resolve; a
            // comma-joined key would not. When the scene is missing, Creatures returns an empty
            // list and GetPrefab is never reached.
            return Creatures(group: false, spawning: true).Where(o =>
                ZNetScene.instance.GetPrefab(o.Key)?.GetComponent<Tameable>() != null).ToList();
        }

        static int VariantRank(string prefab)
        {
            foreach (var v in VariantCreature)
                if (prefab.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            return 0;
        }

        // spawning: keep only the creatures the spawn catalog accepts.
        internal static List<Option> Creatures(bool group = true, bool spawning = false)
        {
            var raw = new List<Option>();
            if (ZNetScene.instance == null) return raw;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                // The mod's own NPC prefab and Player characters never appear as creatures.
                if (go == null || go.name == "ValheimNPC" || !seen.Add(go.name)) continue;
                if (SkipCreature.Any(x => go.name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                var ch = go.GetComponent<Character>();
                if (ch == null || ch is Player) continue;
                if (spawning && !SpawnCatalog.Spawns(go.name)) continue;
                // A handful of stock mobs name themselves with a '$' token, which ships
                // untranslated and so shows raw - localise it like the piece and item names.
                var name = QuestText.Loc(ch.m_name);
                // Creatures whose localised name is blank are dropped.
                if (string.IsNullOrWhiteSpace(name)) continue;

                Sprite icon = null;
                var cd = go.GetComponent<CharacterDrop>();
                // The icon comes from the first drop whose prefab name starts with "Trophy",
                // compared case-sensitively.
                var trophy = cd != null ? cd.m_drops.FirstOrDefault(x => x.m_prefab != null && x.m_prefab.name.StartsWith("Trophy", StringComparison.Ordinal)) : null;
                if (trophy != null) icon = ItemUtil.Icon(trophy.m_prefab.name);

                raw.Add(new Option { Key = go.name, Label = name.Trim(), Icon = icon, Creature = icon == null ? go.name : null });
            }

            // Variants share their base creature's name, which read as the same mob listed
            // over and over, so each name becomes one entry.
            var list = new List<Option>();
            foreach (var grp in raw.GroupBy(o => o.Label, StringComparer.OrdinalIgnoreCase))
            {
                // The order is non-variant prefabs first, then the shorter key, then alphabetical.
                // This puts the base creature at index 0, which gives the label and the first id
                // in the joined key.
                var sorted = grp.OrderBy(o => VariantRank(o.Key)).ThenBy(o => o.Key.Length).ThenBy(o => o.Key, StringComparer.OrdinalIgnoreCase).ToList();
                var first = sorted[0];
                // If the base has no trophy icon, the group borrows one from any member.
                var icon = first.Icon ?? sorted.Select(o => o.Icon).FirstOrDefault(i => i != null);
                list.Add(new Option
                {
                    Key = group ? string.Join(",", sorted.Select(o => o.Key)) : first.Key,
                    Label = first.Label,
                    Icon = icon,
                    // No icon anywhere in the group: a creature name the async render can draw.
                    Creature = icon == null ? first.Key : null
                });
            }
            return list.OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal static List<Option> Npcs()
        {
            // Only NPCs with a Zdo count. Names that differ only in case are listed once.
            var names = NpcComponent.All.Where(n => n != null && n.Zdo != null).Select(n => n.Name).Distinct(StringComparer.OrdinalIgnoreCase);
            return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Select(n => new Option { Key = n, Label = n }).ToList();
        }

        // Every other quest, for the prerequisite picker.
        internal static List<Option> QuestList(string exceptId)
        {
            var list = new List<Option>();
            // The quest being edited is excluded, matching the id without regard to case.
            foreach (var q in Client.Quests.Where(q => !string.Equals(q.id, exceptId, StringComparison.OrdinalIgnoreCase)))
                list.Add(new Option { Key = q.id, Label = QuestText.Loc(q.title) });
            return list.OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The seven stock bosses, keyed by their defeated_ global keys.
        internal static List<Option> BossList()
        {
            // The icon map uses the same keys as Bosses; a boss missing from it gets no icon.
            var icons = new Dictionary<string, string> {
                {"defeated_eikthyr", "TrophyEikthyr"}, {"defeated_gdking", "TrophyTheElder"},
                {"defeated_bonemass", "TrophyBonemass"}, {"defeated_dragon", "TrophyDragonQueen"},
                {"defeated_goblinking", "TrophyGoblinKing"}, {"defeated_queen", "TrophySeekerQueen"},
                {"defeated_fader", "TrophyFader"}
            };
            return Bosses.Select(b => new Option
            {
                Key = b[0],
                Label = QuestText.Loc(b[1]),
                Icon = icons.TryGetValue(b[0], out var t) ? ItemUtil.Icon(t) : null
            }).ToList();
        }

        internal static string BossName(string key)
        {
            // Matching is exact and case-sensitive. An unknown key is returned as it was given.
            var b = Bosses.FirstOrDefault(x => x[0] == key);
            return b == null ? key : QuestText.Loc(b[1]);
        }

        internal class Option
        {
            public string Key;
            public string Label;
            public Sprite Icon;
            public string Creature;  // no icon anywhere: a creature name to render in game
        }
    }
}
