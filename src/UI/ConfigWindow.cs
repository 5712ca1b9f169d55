/*
 * Draws and runs an admin panel for one NPC inside a single canvas window that is made once and
 * then reused. Open loads the NPC into NpcEditor, and the rest of the file reads and edits it
 * through NpcEditor. Rebuild clears the body and draws the chosen page again from the current
 * state. Most button handlers change state and then call Rebuild, so the UI is redrawn rather than
 * patched. Life, body and race changes go through SetLife, which claims the NPC and writes its
 * ZDO. Routes go through SaveTravel, quest giver changes are sent as "quest_save", and Update
 * closes the panel or redraws it when client data changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    /// <summary>
    /// Admin panel for one NPC. Two pages: General (what it is and what it answers with) and
    /// Life (where it stands, when, and what it does there).
    /// </summary>
    internal class ConfigWindow : MonoBehaviour
    {
        /// <summary>
        /// True from Open until Close. Update does nothing while it is false.
        /// </summary>
        internal static bool IsOpen;

        /// <summary>
        /// Made on the first Open and kept afterwards. Close only hides it.
        /// </summary>
        private static RectTransform _root;
        /// <summary>
        /// The container that Rebuild clears and fills again on every redraw.
        /// </summary>
        private static RectTransform _body;

        private static TMP_Text _title;
        /// <summary>
        /// Set again on each Rebuild, so OnDelete relabels the button that is on screen now.
        /// </summary>
        private static Button _deleteButton;

        /// <summary>
        /// The Client.Version seen at the last Rebuild. Update compares against it to find out
        /// whether client data changed since the page was drawn.
        /// </summary>
        private static int _lastVersion = -1;
        /// <summary>
        /// The first delete press arms it and the second press deletes. Open and each Rebuild reset
        /// it.
        /// </summary>
        private static bool _confirmDelete;

        /// <summary>
        /// This is static, so the chosen page stays chosen across Close and Open, even when the
        /// panel opens for a different NPC.
        /// </summary>
        private static bool _lifePage;
        /// <summary>
        /// Holds the typed place name across redraws. It is cleared once a place has been added
        /// with it.
        /// </summary>
        private static string _placeName = "";

        /// <summary>The price of a new route.</summary>
        private const long DefaultTravelPrice = 100;

        /// <summary>
        /// Width of the left-hand labels. It is also used as a button width and passed to V.Scroll
        /// in BuildQuests.
        /// </summary>
        private const float LabelW = 120;

        /// <summary>
        /// Nothing opens unless the local client is admin, the NPC and its ZDO exist, and
        /// V.CanBuild holds.
        /// </summary>
        internal static void Open(NpcComponent npc)
        {
            if (!Client.IsAdmin || npc == null || npc.Zdo == null || !V.CanBuild) return;

            // The NPC and dress windows are closed first. NpcEditor.Load has to run before
            // Rebuild, because every row reads its values from NpcEditor.
            NpcWindow.Close();
            DressWindow.Close();
            NpcEditor.Load(npc);

            // The window and body are created only once, then shown again on later opens.
            if (_root == null)
            {
                _root = V.Window(V.Canvas, "ValheimNPCs_ConfigWindow", new Vector2(880, 870), Vector2.zero, Close, out _title);
                _body = V.Body(_root);
            }
            _root.gameObject.SetActive(true);
            IsOpen = true;
            // A freshly opened panel never starts with delete already armed.
            _confirmDelete = false;
            Rebuild();
        }

        internal static void Close()
        {
            // The closing frame is stored only when the panel was actually open, so calling Close
            // again does not overwrite it.
            if (IsOpen) UiState.ClosedFrame = Time.frameCount;
            IsOpen = false;
            if (_root != null) _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// This is the only instance member; everything else is static. It runs only on an object
        /// that carries this component.
        /// </summary>
        private void Update()
        {
            if (!IsOpen) return;

            var player = Player.m_localPlayer;
            // The panel closes when it or the player is missing, when NpcEditor no longer has a
            // valid target, when Escape is pressed, or when the player is more than 30 m from the
            // NPC. For example, a player 31 m away closes it.
            if (_root == null || player == null || !NpcEditor.Valid || Input.GetKeyDown(KeyCode.Escape) ||
                Vector3.Distance(player.transform.position, NpcEditor.Target.transform.position) > 30f)
            {
                Close();
                return;
            }

            // The redraw is held back while the user is typing, so a field is not rebuilt under
            // the cursor. The version still differs afterwards, so the redraw happens on a later
            // frame once typing stops.
            if (Client.Version != _lastVersion && !UiState.Typing) Rebuild();
        }

        /// <summary>
        /// Builds a template from the editor's current values. A blank or whitespace-only name
        /// becomes "NPC", and the quest ids are joined with commas.
        /// </summary>
        private static void SaveTemplate()
        {
            if (!NpcEditor.Valid) return;

            // SaveInfo runs before the template is read, so the template and the NPC hold the same
            // values.
            NpcEditor.SaveInfo(true);
            Client.SaveTemplate(new NpcTemplate
            {
                name = NpcEditor.Name.Trim().Length > 0 ? NpcEditor.Name.Trim() : "NPC",
                function = NpcEditor.Roles,
                dialog = NpcEditor.Dialog,
                access = NpcEditor.Access ?? "",
                quests = string.Join(",", NpcEditor.Quests),
                look = NpcEditor.LookOf(NpcEditor.Target.Zdo),
                travel = NpcEditor.Target.Travel,
                icon = TemplateIcons.CaptureFace(NpcEditor.Target)
            });
        }

        /// <summary>
        /// Draws the whole panel from scratch. The General page ends in an action row and a footer;
        /// the Life page ends in its own save row.
        /// </summary>
        private static void Rebuild()
        {
            // The snapshot is taken before anything is drawn. A redraw caused by a click therefore
            // also counts as catching up with the version.
            _lastVersion = Client.Version;
            V.Clear(_body, _lifePage ? "life" : "general");

            // The title shows the editor name as it is at this redraw. Typing in the name field
            // does not change it until Save or the next Rebuild.
            _title.text = Translations.F("config_title", NpcEditor.Name);

            // Each tab sets the page flag and redraws. Clicking the tab that is already active
            // still redraws.
            var tabs = V.Row(_body, 6, 40);
            V.Tab(tabs, Translations.Get("cfg_page_general"), !_lifePage, delegate { _lifePage = false; Rebuild(); });
            V.Tab(tabs, Translations.Get("cfg_page_life"), _lifePage, delegate { _lifePage = true; Rebuild(); });

            // The Life page returns early, so none of the General rows below are drawn for it.
            if (_lifePage)
            {
                BuildLife();
                var lifeActions = V.Row(_body, 8, 44);
                V.Mark(V.Button(lifeActions, Translations.Get("btn_save"), delegate { NpcEditor.SaveInfo(false); }, 180, 44), true);
                V.Button(lifeActions, Translations.Get("btn_save_template"), SaveTemplate, 230, 44);
                V.Flex(lifeActions);
                // The layout is forced now, so the new rows get their sizes in this frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
                return;
            }

            // Name, with its size beside it; the colour follows on its own row.
            var nameRow = V.Row(_body, 8, 40);
            V.Size(V.Label(nameRow, Translations.Get("lbl_name"), 18, V.Gold), LabelW);
            // Each change writes NpcEditor.Name directly, up to 40 characters, without a redraw.
            V.Size(V.Input(nameRow, NpcEditor.Name, delegate(string v) { NpcEditor.Name = v; }, limit: 40), -1, -1, 1);
            BuildNameStyle(nameRow);

            // The buttons below set Roles to one value and compare by equality, so exactly one
            // function is marked at a time. The value 0 means no function.
            V.Label(_body, Translations.Get("lbl_function"), 19, V.Gold);
            // One function per NPC, picked from the list.
            var roles = V.Row(_body, 6, 40);
            FunctionButton(roles, 0, "role_none");
            FunctionButton(roles, NpcComponent.RoleQuest, "role_quest");
            FunctionButton(roles, NpcComponent.RoleBank, "role_bank");
            FunctionButton(roles, NpcComponent.RoleAuction, "role_auction");
            FunctionButton(roles, NpcComponent.RoleMail, "role_mail");

            roles = V.Row(_body, 6, 40);
            FunctionButton(roles, NpcComponent.RoleVip, "role_vip");
            FunctionButton(roles, NpcComponent.RoleGuild, "role_guild");
            FunctionButton(roles, NpcComponent.RoleRank, "role_rank");
            FunctionButton(roles, NpcComponent.RoleTerritory, "role_territory");
            FunctionButton(roles, NpcComponent.RoleShop, "role_shop");

            roles = V.Row(_body, 6, 40);
            FunctionButton(roles, NpcComponent.RoleBoard, "role_board");
            FunctionButton(roles, NpcComponent.RoleTravel, "role_travel");
            FunctionButton(roles, NpcComponent.RoleTransmog, "role_transmog");
            FunctionButton(roles, NpcComponent.RoleGuard, "role_guard");

            // The hint is added to the third button row. It shows the file name built from the
            // trimmed NPC name through Storage.SafeName, plus ".txt".
            if (NpcEditor.Roles == NpcComponent.RoleShop)
                V.Label(roles, Translations.F("cfg_shop_hint", Storage.SafeName(NpcEditor.Name.Trim()) + ".txt"), 15, V.Muted, TextAlignmentOptions.Left, true);

            // The body row is always drawn. The race row appears only when RaceMods.Any is true.
            BodyRow();
            if (RaceMods.Any) RaceRow();

            // Access is one string: "" for everyone, "vip", or one of the prefixes "tag:",
            // "guild:" or "race:" followed by a value.
            var accessRow = V.Row(_body, 6, 40);
            V.Size(V.Label(accessRow, Translations.Get("lbl_access"), 18, V.Gold), LabelW);
            AccessButton(accessRow, "", "access_all");
            AccessButton(accessRow, "vip", "access_vip");
            PrefixAccess(accessRow, "tag:", "access_tag");
            PrefixAccess(accessRow, "guild:", "access_guild");
            if (RaceMods.Any) PrefixAccess(accessRow, "race:", "access_race");

            // For a tag or guild rule, a text field shows the part after the prefix. Each edit
            // trims it and puts the prefix back; for example, "guild:Wolves" shows "Wolves".
            foreach (var prefix in new[] { "tag:", "guild:" })
            {
                if (!NpcEditor.Access.StartsWith(prefix)) continue;
                // A local copy of the prefix, captured by the field, search and picker delegates
                // below.
                var pre = prefix;
                var input = V.Input(accessRow, NpcEditor.Access.Substring(pre.Length), delegate(string v) { NpcEditor.Access = pre + v.Trim(); }, -1, 36, false, 24);
                V.Size(input, -1, -1, 1);
                // The guild list is requested while it is empty, so the guild picker has entries.
                // The request is sent on every redraw until the list arrives.
                if (pre == "guild:" && Client.GuildList.Count == 0) Client.Send("g_list");
                // The picker's choice replaces the value after the prefix. An empty key is ignored
                // and leaves Access as it was.
                V.Button(accessRow, Translations.Get("btn_search"), delegate {
                    PickerWindow.Open(Translations.Get(pre == "guild:" ? "access_guild" : "access_tag"), pre == "guild:" ? PickerWindow.Guilds() : PickerWindow.Tags(),
                        delegate(string key) { if (string.IsNullOrEmpty(key)) return; NpcEditor.Access = pre + key; Rebuild(); });
                }, LifeLabelW, 36);
            }
            // A race rule keeps a set of races after "race:". Each pick toggles one race in that
            // set, and an empty key empties the set down to bare "race:".
            if (NpcEditor.Access.StartsWith("race:", StringComparison.Ordinal))
            {
                // 5 is the length of "race:".
                var races = NpcEditor.Access.Substring(5);
                V.Size(V.Button(accessRow, RaceMods.Keys(races).Count == 0 ? Translations.Get("race_pick") + "..." : RaceMods.Labels(races),
                    delegate { PickerWindow.Open(Translations.Get("race_pick"), PickerWindow.Races(races), delegate(string key) {
                        NpcEditor.Access = "race:" + (string.IsNullOrEmpty(key) ? "" : RaceMods.Toggle(races, key));
                        Rebuild();
                    }); }), -1, -1, 1);
            }

            // This row is taller and aligned to the top, so the label sits level with the first
            // line of the multi-line dialog field.
            var talkRow = V.Row(_body, 8, 86);
            talkRow.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
            V.Size(V.Label(talkRow, Translations.Get("lbl_dialog"), 18, V.Gold), LabelW);
            // Dialog is capped at 2000 characters and written to NpcEditor on each change.
            V.Size(V.Input(talkRow, NpcEditor.Dialog, delegate(string v) { NpcEditor.Dialog = v; }, height: 86, multiline: true, limit: 2000), -1, -1, 1);

            // Only the quest and travel functions add a section. Otherwise a flexible spacer takes
            // the space, so the action rows sit lower.
            if (NpcEditor.Roles == NpcComponent.RoleQuest) BuildQuests();
            else if (NpcEditor.Roles == NpcComponent.RoleTravel) BuildTravel();
            else V.Flex(_body);

            var actions = V.Row(_body, 8, 40);
            // Moves the NPC to a spot in front of the player and turns it toward the player.
            // "Face" below keeps the position and only turns it.
            V.Button(actions, Translations.Get("btn_bring"), delegate { var spot = NpcEditor.InFrontOfPlayer(); NpcEditor.Move(spot, NpcEditor.FacePlayer(spot)); });
            V.Button(actions, Translations.Get("btn_face"), delegate { var t = NpcEditor.Target.transform; NpcEditor.Move(t.position, NpcEditor.FacePlayer(t.position)); });
            // Turns the NPC 15 degrees around the vertical axis in either direction, through
            // Rotate.
            V.Button(actions, "<< 15°", delegate { Rotate(-15); }, 90);
            V.Button(actions, "15° >>", delegate { Rotate(15); }, 90);
            V.Flex(actions);
            // The editor is saved before the dress window takes the NPC over.
            V.Button(actions, Translations.Get("btn_go_dress"), delegate { NpcEditor.SaveInfo(true); DressWindow.Open(NpcEditor.Target); });

            var footer = V.Row(_body, 8, 44);
            // Save also refreshes the title, which otherwise keeps the name from the last redraw.
            V.Mark(V.Button(footer, Translations.Get("btn_save"), delegate { NpcEditor.SaveInfo(false); _title.text = Translations.F("config_title", NpcEditor.Name); }, 180, 44), true);
            V.Button(footer, Translations.Get("btn_save_template"), SaveTemplate, 230, 44);
            V.Flex(footer);
            V.Size(V.Label(footer, "ID: " + NpcEditor.Target.Uid, 14, V.Muted), 110);
            // Each redraw replaces the button, and the unarmed state it starts in is matched by
            // the reset below.
            _deleteButton = V.Button(footer, Translations.Get("btn_delete"), OnDelete, 200, 44);
            // A freshly drawn button shows the plain label, so delete starts unarmed again.
            _confirmDelete = false;

            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        /// <summary>
        /// The button is marked only when Access equals the value exactly. A click sets that value
        /// and redraws.
        /// </summary>
        private static void AccessButton(Transform parent, string value, string key)
        {
            V.Mark(V.Button(parent, Translations.Get(key), delegate { NpcEditor.Access = value; Rebuild(); }, 105, 38), NpcEditor.Access == value);
        }

        /// <summary>
        /// The button is marked for any Access that starts with the prefix. A click sets the bare
        /// prefix only when another kind of rule is active, so clicking the active button keeps a
        /// value such as "tag:smiths".
        /// </summary>
        private static void PrefixAccess(Transform parent, string prefix, string key)
        {
            V.Mark(V.Button(parent, Translations.Get(key), delegate { if (!NpcEditor.Access.StartsWith(prefix)) NpcEditor.Access = prefix; Rebuild(); }, 105, 38),
                NpcEditor.Access.StartsWith(prefix));
        }

        /// <summary>One button in the function picker. <paramref name="role"/> is a function flag.</summary>
        private static void FunctionButton(Transform parent, int role, string key)
        {
            // Clicking the function that is already active does nothing. Any other click sets the
            // role, saves at once and redraws, so the section for that role appears.
            V.Mark(V.Button(parent, Translations.Get(key), delegate {
                if (NpcEditor.Roles == role) return;
                NpcEditor.Roles = role;
                NpcEditor.SaveInfo(true);
                Rebuild();
            }, 150, 38), NpcEditor.Roles == role);
        }

        /// <summary>
        /// The route list. A place is the spot the admin stands on; an NPC is picked from the
        /// other travelling NPCs.
        /// </summary>
        private static void BuildTravel()
        {
            // The route is parsed again from the NPC on every draw. All edits below change this
            // list and pass it to SaveTravel, which writes it and redraws.
            var dests = TravelRules.Parse(NpcEditor.Target.Travel);

            var head = V.Row(_body, 8, 40);
            V.Label(head, Translations.Get("lbl_travel"), 19, V.Gold);
            V.Flex(head);
            V.Button(head, "+ " + Translations.Get("btn_travel_npc"), AddTravelNpc, 220, 38);

            var addPlace = V.Row(_body, 8, 40);
            V.Size(V.Label(addPlace, Translations.Get("lbl_travel_place"), 17, V.Muted), 150);
            V.Input(addPlace, _placeName, delegate(string v) { _placeName = v; }, -1, 36, false, 40);
            // Adds the spot where the player stands, with the player's facing and the default
            // price. If no name was typed, it is numbered from the count; with two routes it gets
            // number 3.
            V.Button(addPlace, "+ " + Translations.Get("btn_travel_here"), delegate {
                var player = Player.m_localPlayer;
                if (player == null) return;
                var name = _placeName.Trim();
                if (name.Length == 0) name = Translations.F("travel_place_n", dests.Count + 1);
                var t = player.transform;
                dests.Add(new TravelDest { name = name, x = t.position.x, y = t.position.y, z = t.position.z,
                    rot = t.eulerAngles.y, price = DefaultTravelPrice });
                _placeName = "";
                SaveTravel(dests);
            }, 230, 38);

            // The rows scroll; the two lines above stay put.
            var list = V.Scroll(_body, false, default, 100);

            if (dests.Count == 0)
                V.Label(list, Translations.Get("travel_edit_none"), 17, V.Muted, TextAlignmentOptions.TopLeft, true);

            // Each route row shows its name and kind. Only places get coordinate fields. Every row
            // has a price field, a move-up button and a remove button.
            for (var i = 0; i < dests.Count; i++)
            {
                var d = dests[i];
                // The row's own index, kept separately from the loop counter for the delegates of
                // this row.
                var index = i;

                var row = V.BoxRow(list, 50, 8);
                var name = V.Column(row);
                V.Size(name, -1, -1, 1);
                V.Label(name, Client.TravelName(d), 19, V.TextColor);
                V.Label(name, Translations.Get(d.IsNpc ? "travel_kind_npc" : "travel_kind_place"), 14, V.Muted);

                // Only places have coordinates. Editing x or z recomputes y from the ground height
                // at the new point.
                if (!d.IsNpc) V.Coords(row, d.x, d.z, delegate(float x, float z) {
                    dests[index].x = x;
                    dests[index].z = z;
                    dests[index].y = V.GroundY(x, z);
                    SaveTravel(dests);
                }, 66);

                V.Label(row, Translations.Get("lbl_price"), 16, V.Muted);
                // The price field has no change handler. The value is taken only when editing
                // ends.
                var price = V.Input(row, d.price.ToString(), null, 110, 34, false, 9);
                price.contentType = TMP_InputField.ContentType.IntegerNumber;
                // Text that does not parse gives 0, and negative numbers are raised to 0. For
                // example, "-5" and "abc" both become 0.
                price.onEndEdit.AddListener(v => { long.TryParse(v, out var p); dests[index].price = Math.Max(0L, p); SaveTravel(dests); });

                // Reverse(index - 1, 2) swaps the row with the one above it; for index 2, entries
                // 1 and 2 change places. The first row does not move.
                V.Button(row, "▲", delegate { if (index == 0) return; dests.Reverse(index - 1, 2); SaveTravel(dests); }, 44);
                V.Button(row, Translations.Get("btn_remove"), delegate { dests.RemoveAt(index); SaveTravel(dests); }, LabelW);
            }
        }

        /// <summary>Adds another travelling NPC as a destination.</summary>
        private static void AddTravelNpc()
        {
            // The choices are other known travel NPCs that are not in this route yet, sorted by
            // name regardless of case.
            var have = TravelRules.Parse(NpcEditor.Target.Travel);
            var options = Client.Npcs
                .Where(n => n.function == NpcComponent.RoleTravel && n.uid != NpcEditor.Target.Uid && !have.Exists(d => d.npc == n.uid))
                .Select(n => new PickerWindow.Option { Key = n.uid, Label = n.name })
                .OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no candidates, a message is shown and no picker opens.
            if (options.Count == 0)
            {
                Client.Show(Translations.Get("msg_travel_no_npcs"));
                return;
            }

            PickerWindow.Open(Translations.Get("btn_travel_npc"), options, delegate(string key) {
                if (string.IsNullOrEmpty(key) || NpcEditor.Target == null) return;

                // The route is parsed again when the pick is made, not taken from the list above.
                // If the client no longer knows the NPC, the name is left empty.
                var dest = TravelRules.Parse(NpcEditor.Target.Travel);
                var npc = Client.Npcs.Find(n => n.uid == key);
                dest.Add(new TravelDest { npc = key, name = npc?.name ?? "", price = DefaultTravelPrice });
                SaveTravel(dest);
            });
        }

        /// <summary>Writes the route list, registers this NPC with the client again and redraws.</summary>
        private static void SaveTravel(List<TravelDest> dests)
        {
            // If NpcEditor.Claim returns false, nothing is written and nothing is redrawn.
            if (!NpcEditor.Claim()) return;

            NpcEditor.Target.Zdo.Set("vnpc_travel", TravelRules.Write(dests));
            Client.RegisterNpc(NpcEditor.Target);
            Rebuild();
        }

        /// <summary>
        /// The life page: where the NPC stands by day, where it goes at night, how far it
        /// wanders, its daily hours, what it does on the spot and how it greets a player. Every
        /// change writes the ZDO and redraws.
        /// </summary>
        private static void BuildLife()
        {
            // Every value on this page is read from the NPC's ZDO at draw time, and every button
            // writes it back through SetLife.
            var zdo = NpcEditor.Target.Zdo;
            var npc = NpcEditor.Target;

            // The page scrolls: it is taller than many screens.
            var page = V.Box(V.Scroll(_body, false, default, 300), 14, 6);

            V.Label(page, Translations.Get("life_spots"), 19, V.Gold);

            // A zero vector means "no day spot". Clearing writes zero, and any check against zero
            // treats a spot exactly at the world origin as unset.
            var day = zdo.GetVec3("vnpc_daypos", Vector3.zero);
            SpotRow(page, "life_day", day != Vector3.zero, day,
                p => SetLife(z => z.Set("vnpc_daypos", p)), () => SetLife(z => z.Set("vnpc_daypos", Vector3.zero)), "life_day_unset");

            // The night spot has a separate flag. Clearing it resets only the flag and keeps the
            // stored position. Setting a night spot also pins the day spot to the NPC's current
            // position if the day spot is unset.
            var hasNight = zdo.GetInt("vnpc_hasnight", 0) == 1;
            SpotRow(page, "life_night", hasNight, zdo.GetVec3("vnpc_nightpos", Vector3.zero),
                p => SetLife(z => { z.Set("vnpc_nightpos", p); z.Set("vnpc_hasnight", 1);
                    if (z.GetVec3("vnpc_daypos", Vector3.zero) == Vector3.zero) z.Set("vnpc_daypos", npc.transform.position); }),
                () => SetLife(z => z.Set("vnpc_hasnight", 0)), "life_night_unset");

            var wanderRow = V.Row(page, 8, 40);
            V.Size(V.Label(wanderRow, Translations.Get("life_wander"), 17), LifeLabelW);
            // Wander distance moves in steps of 2 m between 0 and 40, and 0 means the NPC stays
            // put. From 38, "+" gives 40, and it stays 40. Raising it also pins an unset day spot,
            // as setting a night spot does.
            var wander = zdo.GetFloat("vnpc_wander", 0f);
            V.Button(wanderRow, "-", delegate { SetLife(z => z.Set("vnpc_wander", Mathf.Max(0f, wander - 2f))); }, 40);
            V.Size(V.Label(wanderRow, wander <= 0f ? Translations.Get("life_stay") : $"{wander:0} m", 17, V.TextColor, TextAlignmentOptions.Center), 110);
            V.Button(wanderRow, "+", delegate { SetLife(z => { z.Set("vnpc_wander", Mathf.Min(40f, wander + 2f));
                if (z.GetVec3("vnpc_daypos", Vector3.zero) == Vector3.zero) z.Set("vnpc_daypos", npc.transform.position); }); }, 40);
            V.Flex(wanderRow);

            // Hours.
            V.Space(page, -1, 10);
            V.Label(page, Translations.Get("life_hours"), 19, V.Gold);
            // Opening and closing hours are stored as whole hours. Equal values mean always open;
            // for example, 0 and 0, or 5 and 5.
            var open = zdo.GetInt("vnpc_open", 0);
            var close = zdo.GetInt("vnpc_close", 0);
            var hourRow = V.Row(page, 8, 40);
            HourPicker(hourRow, "life_open", open, v => SetLife(z => z.Set("vnpc_open", v)));
            V.Space(hourRow, 20);
            HourPicker(hourRow, "life_close", close, v => SetLife(z => z.Set("vnpc_close", v)));
            V.Flex(hourRow);
            var presetRow = V.Row(page, 8, 38);
            // Each preset is marked when the stored hours match it. "Always" is marked for any
            // pair where opening and closing are equal.
            Preset(presetRow, "life_preset_always", open == close, 0, 0);
            Preset(presetRow, "life_preset_day", open == 6 && close == 18, 6, 18);
            Preset(presetRow, "life_preset_night", open == 18 && close == 6, 18, 6);
            Preset(presetRow, "life_preset_late", open == 8 && close == 22, 8, 22);
            V.Flex(presetRow);
            V.Label(page, open == close ? Translations.Get("life_always") : Translations.F("life_hours_hint", open.ToString("00"), close.ToString("00")), 15, V.Muted, TextAlignmentOptions.Left, true);

            // A guard keeps a radius or a territory instead of going anywhere on its own.
            string idle, greet;
            // The section depends on the component's Function: a guard gets area settings, and
            // every other NPC gets the automatic-activity settings.
            if (npc.Function == NpcComponent.RoleGuard)
            {
                V.Space(page, -1, 10);
                V.Label(page, Translations.Get("life_guard"), 19, V.Gold);

                // Guard area 0 is a radius and 1 is a territory. The radius moves in steps of 5 m
                // between 5 and 60, starting from the value NpcLife.GuardRadius reports.
                var area = zdo.GetInt("vnpc_garea", 0);
                var range = NpcLife.GuardRadius(zdo);
                var areaRow = V.Row(page, 8, 40);
                V.Size(V.Label(areaRow, Translations.Get("life_guard_area"), 17), LifeLabelW);
                V.Mark(V.Button(areaRow, Translations.Get("life_guard_radius"), delegate { SetLife(z => z.Set("vnpc_garea", 0)); }, 150), area == 0);
                V.Mark(V.Button(areaRow, Translations.Get("life_guard_terr"), delegate { SetLife(z => z.Set("vnpc_garea", 1)); }, 150), area == 1);
                V.Space(areaRow, 16);
                V.Button(areaRow, "-", delegate { SetLife(z => z.Set("vnpc_gradius", Mathf.Max(5f, range - 5f))); }, 40);
                V.Size(V.Label(areaRow, $"{range:0} m", 17, V.TextColor, TextAlignmentOptions.Center), 60);
                V.Button(areaRow, "+", delegate { SetLife(z => z.Set("vnpc_gradius", Mathf.Min(60f, range + 5f))); }, 40);
                V.Flex(areaRow);

                // The territory is looked up at the day spot, or at the current position if there
                // is none. The hint turns gold when territory mode is chosen and no territory is
                // found there.
                var hasTerritory = Client.TerritoryAt(day != Vector3.zero ? day : npc.transform.position) != null;
                V.Label(page, Translations.Get(area == 1 && !hasTerritory ? "life_guard_noterr" : "life_guard_hint"),
                    15, area == 1 && !hasTerritory ? V.Gold : V.Muted, TextAlignmentOptions.Left, true);
            }
            else
            {
                // Where it goes on its own, and how far it looks for one. The counts are how the
                // admin sees why the NPC decided there was nothing to do.
                V.Space(page, -1, 10);
                V.Label(page, Translations.Get("life_auto"), 19, V.Gold);

                // Auto mode is stored as 0 or 1. Its radius defaults to 10 m and moves in steps of
                // 2 between 4 and 30.
                var auto = zdo.GetInt("vnpc_auto", 0) == 1;
                var autoRange = zdo.GetFloat("vnpc_autor", 10f);
                var autoRow = V.Row(page, 8, 40);
                V.Mark(V.Button(autoRow, Translations.Get(auto ? "life_auto_on" : "life_auto_off"), delegate { SetLife(z => z.Set("vnpc_auto", auto ? 0 : 1)); }, 140), auto);
                V.Space(autoRow, 16);
                V.Label(autoRow, Translations.Get("life_auto_radius"), 17);
                V.Button(autoRow, "-", delegate { SetLife(z => z.Set("vnpc_autor", Mathf.Max(4f, autoRange - 2f))); }, 40);
                V.Size(V.Label(autoRow, $"{autoRange:0} m", 17, V.TextColor, TextAlignmentOptions.Center), 60);
                V.Button(autoRow, "+", delegate { SetLife(z => z.Set("vnpc_autor", Mathf.Min(30f, autoRange + 2f))); }, 40);
                V.Flex(autoRow);

                // Things are counted around the day spot, or around the current position when no
                // day spot is set.
                var home = day != Vector3.zero ? day : npc.transform.position;
                NpcLife.CountNearby(home, autoRange, out var players, out var children, out var feast, out var enemies);
                V.Label(page, Translations.F("life_auto_found", players, children, feast, enemies), 16,
                    players + children + feast + enemies > 0 ? V.TextColor : V.Muted, TextAlignmentOptions.Left, true);

                // What it found and what it does with it.
                var life = npc.GetComponent<NpcLife>();
                // An explanation appears only with auto mode on and an NpcLife component present.
                // It is centred on the night spot when there is one and NpcLife.IsOpen is false,
                // and on home otherwise.
                if (auto && life != null)
                    V.Label(page, life.Explain(zdo, hasNight && !NpcLife.IsOpen(zdo) ? zdo.GetVec3("vnpc_nightpos", home) : home, autoRange), 16, V.Gold, TextAlignmentOptions.Left, true);

                V.Label(page, Translations.Get(auto ? "life_auto_hint" : "life_auto_hint_off"), 15, V.Muted, TextAlignmentOptions.Left, true);
            }

            // What it does on the spot.
            V.Space(page, -1, 10);
            V.Label(page, Translations.Get("life_idle"), 19, V.Gold);
            idle = zdo.GetString("vnpc_idle", "");
            // The idle choices are laid out six to a row. IdleKeys[i] is read for each index of
            // NpcLife.Idles, so the two arrays must line up entry by entry, and IdleKeys must be
            // at least as long.
            for (var from = 0; from < NpcLife.Idles.Length; from += 6)
            {
                var idleRow = V.Row(page, 6, 38);
                for (var i = from; i < Math.Min(from + 6, NpcLife.Idles.Length); i++)
                {
                    var anim = NpcLife.Idles[i];
                    // The animation is copied into a local so each button stores its own choice.
                    // The stored value is compared directly to mark the current one.
                    V.Mark(V.Button(idleRow, Translations.Get(IdleKeys[i]), delegate { SetLife(z => z.Set("vnpc_idle", anim)); }, 112, 36), idle == anim);
                }
            }

            // The greeting and what accompanies it.
            V.Space(page, -1, 10);
            V.Label(page, Translations.Get("life_greet"), 19, V.Gold);
            // The greeting is written straight to the ZDO, trimmed, after a claim, and without a
            // redraw, so typing is not interrupted.
            V.Input(page, zdo.GetString("vnpc_greet", ""), delegate(string v) { if (NpcEditor.Claim()) NpcEditor.Target.Zdo.Set("vnpc_greet", v.Trim()); }, -1, 38, false, 120);
            V.Label(page, Translations.Get("life_greet_hint"), 15, V.Muted, TextAlignmentOptions.Left, true);

            V.Space(page, -1, 6);
            V.Label(page, Translations.Get("life_greet_anim"), 19, V.Gold);
            greet = zdo.GetString("vnpc_greetanim", "");
            // The same six-per-row layout as the idles. GreetKeys must line up with
            // NpcLife.GreetAnims.
            for (var from = 0; from < NpcLife.GreetAnims.Length; from += 6)
            {
                var anim = V.Row(page, 6, 38);
                for (var i = from; i < Math.Min(from + 6, NpcLife.GreetAnims.Length); i++)
                {
                    var greeting = NpcLife.GreetAnims[i];
                    V.Mark(V.Button(anim, Translations.Get(GreetKeys[i]), delegate { SetLife(z => z.Set("vnpc_greetanim", greeting)); }, 112, 36), greet == greeting);
                }
            }
            V.Label(page, Translations.Get("life_greet_anim_hint"), 15, V.Muted, TextAlignmentOptions.Left, true);
        }

        /// <summary>One spot, where it is, and the three ways to change it.</summary>
        private static void SpotRow(Transform box, string label, bool set, Vector3 pos, Action<Vector3> onSet, Action onClear, string unsetKey)
        {
            // When a spot is set, its x and z can be edited, and y is taken from the ground at the
            // new point. "X" can be pressed only while the spot is set.
            var row = V.Row(box, 8, 40);
            V.Size(V.Label(row, Translations.Get(label), 17), LifeLabelW);

            if (set) V.Coords(row, pos.x, pos.z, (x, z) => onSet(new Vector3(x, V.GroundY(x, z), z)), 64);
            else V.Label(row, Translations.Get(unsetKey), 14, V.Muted);
            V.Flex(row);

            V.Button(row, Translations.Get("life_here_npc"), delegate { onSet(NpcEditor.Target.transform.position); }, LabelW);
            // Sets the spot to the admin's own position, where "NPC" above uses the NPC's current
            // position.
            V.Button(row, Translations.Get("life_here_me"), delegate { onSet(Player.m_localPlayer.transform.position); }, LabelW);
            V.Button(row, "X", onClear, 40).interactable = set;
        }

        /// <summary>
        /// Writes both hours in one SetLife call, so the NPC is claimed once and the page redraws
        /// once.
        /// </summary>
        private static void Preset(Transform row, string key, bool on, int open, int close)
        {
            V.Mark(V.Button(row, Translations.Get(key), delegate { SetLife(z => { z.Set("vnpc_open", open); z.Set("vnpc_close", close); }); }, 140, 36), on);
        }

        /// <summary>
        /// Hours wrap around: "-" from 0 gives (0 + 23) % 24 = 23, and "+" from 23 gives 0.
        /// </summary>
        private static void HourPicker(Transform row, string key, int value, Action<int> set)
        {
            V.Label(row, Translations.Get(key), 17);
            V.Button(row, "-", delegate { set((value + 23) % 24); }, 40);
            V.Size(V.Label(row, value.ToString("00") + "h", 18, V.TextColor, TextAlignmentOptions.Center), 60);
            V.Button(row, "+", delegate { set((value + 1) % 24); }, 40);
        }

        /// <summary>
        /// What the NPC looks like: a creature or an item prefab in place of the human body,
        /// and a size.
        /// </summary>
        private static void BodyRow()
        {
            // An empty vnpc_body means the human body. Otherwise the prefab is looked up and shown
            // by its creature name or item name, followed by the prefab name. Scale is clamped to
            // NpcBody's range for display.
            var zdo = NpcEditor.Target.Zdo;
            var current = zdo.GetString("vnpc_body", "");
            var scale = Mathf.Clamp(zdo.GetFloat("vnpc_scale", 1f), NpcBody.MinScale, NpcBody.MaxScale);

            var prefab = current.Length > 0 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(current) : null;
            var creature = prefab != null ? prefab.GetComponent<Character>() : null;
            var body = creature != null ? QuestText.Loc(creature.m_name) + " (" + current + ")" : NpcBody.IsItem(prefab) ? ItemUtil.ItemName(current) + " (" + current + ")" : Translations.Get("body_human");

            var row = V.Row(_body, 6, 40);
            V.Size(V.Label(row, Translations.Get("lbl_body"), 18, V.Gold), LabelW);
            // The picker has two tabs whose lists are built only when asked for. The creatures tab
            // starts with a "human" entry whose key is empty. The picker opens on the items tab
            // when the current body is an item.
            V.Button(row, body, delegate {
                var tabs = new List<KeyValuePair<string, Func<List<PickerWindow.Option>>>>
                {
                    new KeyValuePair<string, Func<List<PickerWindow.Option>>>(Translations.Get("body_tab_creatures"), delegate {
                        var list = new List<PickerWindow.Option> { new PickerWindow.Option { Key = "", Label = Translations.Get("body_human") } };
                        // Only creatures with a visual the body can use.
                        list.AddRange(PickerWindow.Creatures(false, false).Where(o => NpcBody.VisualOf(ZNetScene.instance.GetPrefab(o.Key)) != null));
                        return list;
                    }),
                    new KeyValuePair<string, Func<List<PickerWindow.Option>>>(Translations.Get("body_tab_items"), delegate {
                        return PickerWindow.Items().Where(o => NpcBody.IsItem(ZNetScene.instance.GetPrefab(o.Key))).ToList();
                    })
                };
                // A null key is stored as "", which is the human body.
                PickerWindow.Open(Translations.Get("body_pick"), tabs, delegate(string key) { SetLife(z => z.Set("vnpc_body", key ?? "")); }, NpcBody.IsItem(prefab) ? 1 : 0);
            }, 280);
            V.Space(row, 16);
            V.Label(row, Translations.Get("lbl_scale"), 17);
            // Each press moves the scale by 0.1 and rounds to one decimal within NpcBody's limits.
            // For example, 1.0 becomes Round(11.0) / 10 = 1.1.
            V.Button(row, "-", delegate { SetLife(z => z.Set("vnpc_scale", Mathf.Max(NpcBody.MinScale, Mathf.Round((scale - 0.1f) * 10f) / 10f))); }, 40);
            V.Size(V.Label(row, $"{scale:0.0}x", 17, V.TextColor, TextAlignmentOptions.Center), 56);
            V.Button(row, "+", delegate { SetLife(z => z.Set("vnpc_scale", Mathf.Min(NpcBody.MaxScale, Mathf.Round((scale + 0.1f) * 10f) / 10f))); }, 40);
            V.Flex(row);
            // The hint appears only when a custom body is set.
            if (current.Length > 0) V.Label(_body, Translations.Get("body_hint"), 15, V.Muted, TextAlignmentOptions.Left, true);
        }

        /// <summary>The NPC's race, with the skin and hair colours that race gives it.</summary>
        private static void RaceRow()
        {
            // The button shows the stored race, or "none" when it is empty.
            var zdo = NpcEditor.Target.Zdo;
            var race = zdo.GetString("vnpc_race", "");

            var row = V.Row(_body, 6, 40);
            V.Size(V.Label(row, Translations.Get("lbl_race"), 18, V.Gold), LabelW);
            V.Button(row, race.Length == 0 ? Translations.Get("race_none") : RaceMods.Label(race), delegate {
                PickerWindow.Open(Translations.Get("race_pick"), PickerWindow.Races(race), delegate(string key) {
                    // Skin starts as white (one), and hair starts as the stored hair colour. Both
                    // go by ref to RaceMods.Colors. The results are written to the ZDO and copied
                    // into NpcEditor, so a later SaveInfo carries the same colours.
                    SetLife(z => {
                        z.Set("vnpc_race", key ?? "");
                        var skin = Vector3.one;
                        var hair = z.GetVec3(ZDOVars.s_hairColor, Vector3.one);
                        RaceMods.Colors(NpcEditor.Target.gameObject, key, ref skin, ref hair);
                        z.Set(ZDOVars.s_skinColor, skin);
                        z.Set(ZDOVars.s_hairColor, hair);
                        NpcEditor.Skin = skin;
                        NpcEditor.HairColor = hair;
                    });
                });
            }, 280);
            V.Flex(row);
        }

        /// <summary>
        /// Every life, body and race edit passes through here. If the claim fails, the change is
        /// dropped and the page is not redrawn.
        /// </summary>
        private static void SetLife(Action<ZDO> change)
        {
            if (!NpcEditor.Claim()) return;
            change(NpcEditor.Target.Zdo);
            Rebuild();
        }

        /// <summary>Name size and colour.</summary>
        private static void BuildNameStyle(Transform row)
        {
            // The size controls go at the end of the name row. The colour gets a new row after it.
            V.Label(row, Translations.Get("lbl_name_size"), 16, V.Muted);
            V.Button(row, "-", delegate { ChangeSize(-2); }, 40);
            V.Size(V.Label(row, NpcEditor.NameSize.ToString(), 18, V.TextColor, TextAlignmentOptions.Center), 36);
            V.Button(row, "+", delegate { ChangeSize(2); }, 40);
            // Resets size and colour to their defaults, applies them to the NPC at once and
            // redraws.
            V.Button(row, Translations.Get("btn_default"), delegate { NpcEditor.NameSize = NpcComponent.DefaultNameSize; NpcEditor.NameColor = ""; NpcEditor.ApplyNameStyle(); Rebuild(); }, 110);

            // The colour as an RGB field, not a palette: any shade, and the line shows it.
            var colorRow = V.Row(_body, 6, 40);
            V.Size(V.Label(colorRow, Translations.Get("lbl_name_color"), 18, V.Gold), LabelW);
            // A colour change is applied at once, without a redraw.
            V.RgbPicker(colorRow, NpcEditor.NameColor, hex => { NpcEditor.NameColor = hex; NpcEditor.ApplyNameStyle(); }, 100, null);
            V.Flex(colorRow);
        }

        /// <summary>
        /// Name size moves in steps of 2 within NpcComponent's limits, and each step is applied to
        /// the NPC at once.
        /// </summary>
        private static void ChangeSize(int delta)
        {
            NpcEditor.NameSize = Mathf.Clamp(NpcEditor.NameSize + delta, NpcComponent.MinNameSize, NpcComponent.MaxNameSize);
            NpcEditor.ApplyNameStyle();
            Rebuild();
        }

        // ---------------------------------------------------------------- quests

        private static void BuildQuests()
        {
            // A new quest is opened in the quest editor with no definition, after the editor has
            // been saved.
            var createRow = V.Row(_body, 8, 40);
            V.Label(createRow, Translations.Get("lbl_npc_quests"), 19, V.Gold);
            V.Flex(createRow);
            V.Button(createRow, "+ " + Translations.Get("btn_new_quest"), delegate {
                NpcEditor.SaveInfo(true);
                QuestEditorWindow.Open(NpcEditor.Target, null);
            }, -1, 38);
            V.Button(createRow, Translations.Get("btn_add_existing"), AddExisting, -1, 38);

            // Flexible space, scrolling only when the list is long: it gets its own place.
            var list = V.Scroll(_body, false, default, LabelW);

            var mine = Mine();
            if (mine.Count == 0) V.Label(list, Translations.Get("npc_no_quests"), 17, V.Muted, TextAlignmentOptions.TopLeft, true);

            foreach (var quest in mine)
            {
                var q = quest;
                var row = V.BoxRow(list, 50, 8);
                V.Label(row, QuestText.Loc(q.title), 19);
                if (q.repeatable) V.Label(row, "<size=14>(" + Translations.Get("qe_repeats") + ")</size>", 15, V.Muted);
                V.Flex(row);
                // The editor is saved before the quest editor takes over.
                V.Button(row, Translations.Get("btn_edit"), delegate { NpcEditor.SaveInfo(true); QuestEditorWindow.Open(NpcEditor.Target, q); }, LabelW);
                V.Button(row, Translations.Get("btn_remove"), delegate {
                    // The id is removed regardless of case. If the quest also names this NPC as
                    // its giver, the giver is cleared as well; otherwise Mine would list the quest
                    // again.
                    NpcEditor.Quests.RemoveAll(x => string.Equals(x, q.id, StringComparison.OrdinalIgnoreCase));
                    if (Owned(q)) SetQuestNpc(q, "");
                    NpcEditor.SaveInfo(true);
                    Rebuild();
                }, LabelW);
            }
        }

        /// <summary>
        /// What this NPC offers: the ids it holds, then any quest that names it as its giver even
        /// if the id is not in its list.
        /// </summary>
        private static List<QuestDef> Mine()
        {
            // Ids that Client.Quest cannot resolve are dropped. Non-event quests that name this
            // NPC are then appended, skipping any already in the list.
            var list = NpcEditor.Quests.Select(Client.Quest).Where(q => q != null).ToList();
            foreach (var quest in Client.Quests)
                if (!quest.isEvent && !list.Contains(quest) && Owned(quest)) list.Add(quest);
            return list;
        }

        /// <summary>
        /// A quest with no giver belongs to no NPC. Otherwise its giver may match either this NPC's
        /// name or its uid.
        /// </summary>
        private static bool Owned(QuestDef q)
        {
            return NpcEditor.Target != null && !string.IsNullOrEmpty(q.npc) &&
                (QuestRules.Match(q.npc, NpcEditor.Target.Name) || QuestRules.Match(q.npc, NpcEditor.Target.Uid));
        }

        /// <summary>Changes a quest's giver, which is how the definition holds the answer to "who offers this".</summary>
        private static void SetQuestNpc(QuestDef q, string npc)
        {
            // The serialize and deserialize round trip makes a copy, so the client's own
            // definition is not changed. Only the copy, with the new giver, is sent.
            var updated = Json.Deserialize<QuestDef>(Json.Serialize(q, false));
            updated.npc = npc;
            var json = Json.Serialize(updated, false);
            Client.Send("quest_save", w => w.Write(json));
        }

        /// <summary>
        /// Offers every non-event quest that this NPC does not already offer. Picking one adds its
        /// id and makes this NPC its giver by name.
        /// </summary>
        private static void AddExisting()
        {
            var mine = Mine();
            var options = Client.Quests.Where(q => !q.isEvent && !mine.Contains(q))
                .Select(q => new PickerWindow.Option { Key = q.id, Label = QuestText.Loc(q.title) })
                .OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList();

            PickerWindow.Open(Translations.Get("btn_add_existing"), options, delegate(string key) {
                if (string.IsNullOrEmpty(key)) return;
                NpcEditor.Quests.Add(key);
                var quest = Client.Quest(key);
                // Taking on an existing quest also makes this NPC its giver on the definition.
                if (quest != null && NpcEditor.Target != null) SetQuestNpc(quest, NpcEditor.Target.Name);
                NpcEditor.SaveInfo(true);
                Rebuild();
            });
        }

        /// <summary>
        /// The yaw is added on top of the current rotation, and the position stays the same.
        /// </summary>
        private static void Rotate(float deg)
        {
            var t = NpcEditor.Target.transform;
            NpcEditor.Move(t.position, t.rotation * Quaternion.Euler(0, deg, 0));
        }

        // ---------------------------------------------------------------- delete

        private static void OnDelete()
        {
            // The first press only relabels and marks the button. A second press deletes, unless a
            // redraw has disarmed it in between.
            if (!_confirmDelete)
            {
                _confirmDelete = true;
                V.SetLabel(_deleteButton, Translations.Get("btn_delete_confirm"));
                V.Mark(_deleteButton, true);
                return;
            }

            // The NPC is deleted and the panel closes.
            NpcEditor.Delete();
            Close();
        }

        // ---------------------------------------------------------------- life

        private const float LifeLabelW = 130;

        /// <summary>The idle animations an admin can pick from.</summary>
        private static readonly string[] IdleKeys = { "idle_none", "idle_sit", "idle_relax", "idle_kneel", "idle_rest", "idle_dance", "idle_vibe", "idle_point", "idle_cheer", "idle_flex", "idle_wave", "idle_headbang" };

        /// <summary>The greeting gestures an admin can pick from.</summary>
        private static readonly string[] GreetKeys = { "idle_none", "idle_wave", "greet_bow", "greet_thumbsup", "greet_comehere", "idle_cheer", "idle_point", "greet_laugh", "greet_blowkiss", "idle_flex", "greet_challenge", "greet_toast" };
    }
}
