/*
 * Builds the admin territory page from scratch on every rebuild, holding all in-progress input in
 * static fields so typed values survive the redraw. Build draws the create form and then one row
 * per known territory, nearest first. Each row can expand into the editor (Settings), zone
 * permissions, switches and a seed list. Every action only sends a named message through
 * Client.Send, and most buttons call the supplied rebuild callback to redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    // Admin territory management.
    //  • Create a zone or a player's territory at your position (or typed coordinates).
    //  • Any territory: jump / move / delete, edit name, owner, radius and position.
    //  • Zones: public permissions and PvP; all: dome, breakable, free fuel and seed list.
    internal static class AdminTerritories
    {
        /// <summary>
        /// Index into Client.TerritorySizes; a value equal to the list's count means Custom.
        /// </summary>
        private static int _size;
        /// <summary>
        /// _open and _confirm hold the id of the single territory currently expanded or awaiting
        /// delete confirmation, or "" for none.
        /// </summary>
        private static string _owner = "", _radius = "30", _open = "", _confirm = "";
        private static string _px = "", _pz = ""; // manual placement / move coordinates
        // Public permissions of the open zone, seeded from the zone once.
        private static int  _zonePerms = -1;
        // Details editor fields (territory being edited details for).
        private static string _editFor = "", _eName = "", _eOwner = "", _eRadius = "", _eX = "", _eZ = "";

        /// <summary>
        /// The panel is cleared and redrawn whole, so any input that must survive a rebuild has to
        /// live in the static fields.
        /// </summary>
        internal static void Build(RectTransform panel, Action rebuild)
        {
            V.Clear(panel);
            var me = Player.m_localPlayer;
            if (me == null) return;

            var top = V.Row(panel);
            V.Flex(top);
            V.Button(top, Translations.Get("btn_admin_my_territories"), TerritoryWindow.Open);

            var box = V.Box(panel);
            V.Label(box, Translations.Get("admin_terr_create"), 20, V.Gold);
            var row = V.Row(box);
            V.Label(row, Translations.Get("admin_terr_owner"));
            V.Input(row, _owner, v => _owner = v, 260f).onEndEdit.AddListener(_ => rebuild());
            // An owner that is blank after trimming creates an admin zone instead of a player
            // territory.
            bool zone = string.IsNullOrEmpty(_owner.Trim());

            // Preset picker cycles through each configured size, then Custom. Zones always use
            // the typed radius.
            var sizes  = Client.TerritorySizes;
            // With three sizes, pressing the picker steps _size through 0, 1, 2, 3 (Custom) and
            // back to 0.
            bool custom = zone || sizes.Count == 0 || _size >= sizes.Count;
            if (!zone && sizes.Count > 0)
            {
                // Clamps a stale index, for example after the size list shrank, to at most Custom.
                _size = Mathf.Clamp(_size, 0, sizes.Count);
                V.Button(row, custom ? Translations.Get("admin_terr_custom")
                                     : $"{sizes[_size].Name} ({sizes[_size].Radius:0} m)",
                    () => { _size = (_size + 1) % (sizes.Count + 1); rebuild(); }, 240f);
            }
            if (custom)
            {
                V.Label(row, Translations.Get("admin_terr_radius"));
                V.Input(row, _radius, v => _radius = v, 90f, 36, false, 4).contentType = TMP_InputField.ContentType.DecimalNumber;
            }
            V.Flex(row);
            var createB = V.Button(row, Translations.Get(zone ? "btn_terr_zone_here" : "btn_terr_give_here"), () =>
            {
                // Typed X/Z from the position fields win over the player's own position.
                var at = V.PosOr(_px, _pz, me.transform.position);
                // A comma is turned into a dot so both decimal styles parse. If parsing fails, radius
                // stays 0.
                float.TryParse((_radius ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture,
                               out float radius);
                // The size name is "" for Custom, and the radius is sent either way, floored at 5
                // m; an unparsable radius becomes 0 and is sent as 5. Coordinates go out as x, z,
                // y.
                Client.Send("terr_admin_create", w => { w.Write(_owner.Trim());
                                                        w.Write(custom ? "" : sizes[_size].Name);
                                                        w.Write(Mathf.Max(5f, radius));
                                                        w.Write(at.x); w.Write(at.z); w.Write(at.y); });
            }, 260f, 40f);
            V.Mark(createB, true);

            V.PosFields(box, _px, _pz, (x, z) => { _px = x; _pz = z; }, rebuild);

            V.Label(box, Translations.Get("admin_terr_hint"), 15, V.Muted, TextAlignmentOptions.MidlineLeft, true);

            // Management list.
            var myPos = me.transform.position;
            // Sorts by horizontal distance only, since the player's own height is used for each
            // territory. Unplaced territories get float.MaxValue and end up last.
            var all = Client.Territories.OrderBy(t => !t.placed ? float.MaxValue : (new Vector3(t.x, myPos.y, t.z) - myPos).sqrMagnitude).ToList();
            V.Label(panel, Translations.F("admin_terr_all", all.Count), 20, V.Gold);
            if (all.Count == 0) V.Label(panel, "-", 17, V.Muted);
            foreach (var t in all) Row(panel, t, myPos, rebuild);
        }

        private static void Row(RectTransform panel, TerritoryData t, Vector3 pos, Action rebuild)
        {
            // Each territory gets its own box so the editor can open underneath its header row.
            var box = V.Box(panel, 10, 4);
            var row = V.Row(box);
            string owner = t.adminZone ? "<color=#FFD54A>" + Translations.Get("terr_admin_zone") + "</color>" : t.ownerName;
            string dist  = t.placed ? Mathf.RoundToInt(Vector3.Distance(new Vector3(t.x, pos.y, t.z), pos)) + " m"
                                    : Translations.Get("admin_terr_not_placed");
            string tag   = t.overdue   ? " <color=#ff7766>" + Translations.Get("terr_unprotected") + "</color>"
                         : t.free      ? " <color=#8CF272>" + Translations.Get("admin_terr_free") + "</color>" : "";
            V.Label(row, $"<b>{t.name}</b>  <color=#999>{owner} · {t.radius:0} m · {dist}</color>{tag}");
            V.Flex(row);
            // The id is copied into a local for the button callbacks below.
            var id = t.id;
            if (t.placed) V.Button(row, Translations.Get("btn_terr_goto"), () =>
                Player.m_localPlayer?.TeleportTo(new Vector3(t.x, t.y + 1f, t.z),
                    Player.m_localPlayer.transform.rotation, true), 100f);
            V.Button(row, Translations.Get("btn_terr_move_here"), () =>
            {
                // Uses typed coordinates if present, else the player's position; this message
                // writes x, y, z, unlike the create message.
                var at = V.PosOr(_px, _pz, Player.m_localPlayer.transform.position);
                Client.Send("terr_place", w => { w.Write(id); w.Write(at.x); w.Write(at.y); w.Write(at.z); });
            }, 150f);
            if (!t.adminZone) // a player's own permissions via the player's own window
                V.Button(row, Translations.Get("btn_terr_owner_settings"), () => TerritoryWindow.OpenFor(id), 150f);
            // Toggling also resets the zone permissions and the editor fields, so the next
            // territory opened is reseeded from its own data.
            V.Button(row, Translations.Get(_open == id ? "btn_close_short" : "btn_terr_edit"), () =>
                { _open = _open == id ? "" : id; _zonePerms = -1; _editFor = ""; rebuild(); }, 120f);
            // Delete takes two clicks: the first stores the id and redraws the button as Confirm,
            // the second clears it and sends the abandon message.
            bool confirm = _confirm == id;
            V.Button(row, Translations.Get(confirm ? "btn_confirm" : "btn_terr_delete"), () =>
            {
                if (!confirm) { _confirm = id; rebuild(); return; }
                _confirm = "";
                Client.Send("terr_abandon", w => w.Write(id));
            }, confirm ? 200f : 120f);

            // Only the expanded territory draws the editor and settings below.
            if (_open != id) return;
            Settings(box, t);
            if (t.adminZone)
            {
                // Keeps clicked permission toggles across rebuilds instead of resetting them to
                // the zone's stored value.
                if (_zonePerms < 0) _zonePerms = t.publicPerms; // seed the toggles from the zone once
                TerritoryWindow.PermRow(box, Translations.Get("terr_everyone"), _zonePerms, p => { _zonePerms = p; rebuild(); });
                var saveRow = V.Row(box);
                V.Tab(saveRow, Translations.Get(t.noPvp ? "admin_terr_pvp_off" : "admin_terr_pvp_on"), t.noPvp,
                      () => Client.Send("terr_admin_pvp", w => { w.Write(id); w.Write(!t.noPvp); }), 220f);
                V.Flex(saveRow);
                V.Button(saveRow, Translations.Get("btn_save"), () =>
                {
                    Client.Send("terr_edit", w =>
                    {
                        // Writes id, the unchanged name, 0 and the edited public permissions.
                        w.Write(id); w.Write(t.name); w.Write(0); w.Write(_zonePerms);
                    });
                }, 160f);
            }
            var switches = V.Row(box);
            // Each switch sends the opposite of the territory's current flag, so it needs
            // refreshed data to show the new state.
            V.Tab(switches, Translations.Get(t.noDome ? "admin_terr_dome_off" : "admin_terr_dome_on"), !t.noDome,
                  () => Client.Send("terr_admin_dome", w => { w.Write(id); w.Write(!t.noDome); }), 220f);
            // The breakable switch only shows when the server makes pieces indestructible.
            if (Client.Indestructible)
                V.Tab(switches, Translations.Get(t.breakable ? "admin_terr_break_on" : "admin_terr_break_off"),
                      !t.breakable, () => Client.Send("terr_admin_breakable", w => { w.Write(id); w.Write(!t.breakable); }), 260f);
            else
                V.Label(switches, Translations.Get("admin_terr_break_cfg"), 15, V.Muted);
            // The fuel switch, like the others, writes the id and then the negated current flag.
            V.Tab(switches, Translations.Get(t.freeFuel ? "admin_terr_fuel_on" : "admin_terr_fuel_off"), t.freeFuel,
                  () => Client.Send("terr_admin_fuel", w => { w.Write(id); w.Write(!t.freeFuel); }), 300f);
            V.Flex(switches);

            // Seed list.
            var seedRow = V.Row(box, 6f, 40f);
            V.Label(seedRow, Translations.Get("admin_terr_seeds"));
            // An empty list shows the default-seeds hint.
            if (t.seeds.Count == 0) V.Label(seedRow, Translations.Get("admin_terr_seeds_default"), 15, V.Muted);
            // Iterates a copy, and each remove button sends the full list without that seed rather
            // than a single removal.
            foreach (var seed in t.seeds.ToList())
            {
                string k = seed;
                V.Button(seedRow, TerritoryWindow.SeedName(k) + "  X", () =>
                    SendSeeds(id, t.seeds.Where(x => x != k)), -1f, 38f);
            }
            V.Flex(seedRow);
            V.Button(seedRow, Translations.Get("btn_terr_add_seed"), () =>
                PickerWindow.Open(Translations.Get("admin_terr_seeds"), SeedOptions(), key =>
                {
                    // Empty picks and seeds already present are ignored, so no duplicates are
                    // sent.
                    if (string.IsNullOrEmpty(key) || t.seeds.Contains(key)) return;
                    SendSeeds(id, t.seeds.Concat(new[] { key }));
                }), 180f);
        }

        // Edit the selected territory's settings (name, owner, radius, position) — input + Apply.
        private static void Settings(RectTransform box, TerritoryData t)
        {
            // Fields are copied from the territory only when a different territory is edited, so
            // unsaved typing persists through rebuilds.
            var id = t.id;
            if (_editFor != id)
            {
                _editFor   = id;
                _eName     = t.name;
                _eOwner    = t.adminZone ? "" : t.ownerName;
                _eRadius   = Mathf.RoundToInt(t.radius).ToString();
                _eX        = t.placed ? Mathf.RoundToInt(t.x).ToString() : "";
                _eZ        = t.placed ? Mathf.RoundToInt(t.z).ToString() : "";
            }

            var row = V.Row(box, 8f, 40f);
            V.Label(row, Translations.Get("admin_terr_name"));
            V.Input(row, _eName, v => _eName = v, 300f, 36, false, 32);
            if (!t.adminZone) { V.Label(row, Translations.Get("admin_terr_owner_edit")); V.Input(row, _eOwner, v => _eOwner = v, 220f); }
            V.Flex(row);

            var locRow = V.Row(box, 8f, 40f);
            V.Label(locRow, Translations.Get("admin_terr_radius"));
            V.Input(locRow, _eRadius, v => _eRadius = v, 80f, 36, false, 3).contentType = TMP_InputField.ContentType.DecimalNumber;
            // Nudge buttons apply at once instead of waiting for Apply: with radius 498, +10
            // clamps to 500, sets the field to 500 and sends the name unchanged, a blank owner and
            // NaN for x and z.
            foreach (int d in new[] { -10, -1, 1, 10 })
            {
                int nudge = d;
                V.Button(locRow, nudge > 0 ? "+" + nudge : nudge.ToString(), () =>
                { float r = Mathf.Clamp(t.radius + nudge, 5f, 500f);
                  _eRadius = Mathf.RoundToInt(r).ToString(); SendSet(t, t.name, "", r, float.NaN, 0, float.NaN); }, 60f);
            }
            V.Label(locRow, "X");
            V.Input(locRow, _eX, v => _eX = v, 90f, 36, false, 7).contentType = TMP_InputField.ContentType.DecimalNumber;
            V.Label(locRow, "Z");
            V.Input(locRow, _eZ, v => _eZ = v, 90f, 36, false, 7).contentType = TMP_InputField.ContentType.DecimalNumber;
            V.Flex(locRow);
            V.Mark(V.Button(locRow, Translations.Get("btn_terr_apply"), () =>
            {
                float.TryParse((_eRadius ?? "").Replace(',', '.'), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out float r);
                float x = float.NaN, z = float.NaN, y = 0f;
                // A position is sent only if both fields parse as whole numbers and the territory
                // is unplaced or differs from its rounded position; with x 120.4, typing 120
                // counts as unchanged and NaN is sent.
                if (int.TryParse(_eX.Trim(), out int typedX) && int.TryParse(_eZ.Trim(), out int typedZ)
                    && (!t.placed || typedX != Mathf.RoundToInt(t.x) || typedZ != Mathf.RoundToInt(t.z)))
                { x = typedX; z = typedZ; y = V.GroundY(typedX, typedZ); }
                // Sends the edited name and owner; the radius is parsed the same way as in the
                // create form.
                SendSet(t, _eName, _eOwner, r, x, y, z);
            }, 160f), true);
        }

        /// <summary>
        /// Writes id, name, owner, radius, x, y, z in that order, turning null strings into "".
        /// </summary>
        private static void SendSet(TerritoryData t, string name, string owner, float radius, float x, float y, float z)
            => Client.Send("terr_admin_set", w => { w.Write(t.id); w.Write(name ?? ""); w.Write(owner ?? "");
                                                    w.Write(radius); w.Write(x); w.Write(y); w.Write(z); });

        /// <summary>
        /// Sends the complete replacement list as one comma-joined string, which is "" when the
        /// list is empty.
        /// </summary>
        private static void SendSeeds(string id, IEnumerable<string> seeds)
        {
            string csv = string.Join(",", seeds);
            Client.Send("terr_admin_seeds", w => { w.Write(id); w.Write(csv); });
        }

        // Plants from every item's build-piece table, as icon rows for the picker.
        private static List<PickerWindow.Option> SeedOptions()
        {
            // Returns an empty list if the object database is not loaded yet.
            var list = new List<PickerWindow.Option>();
            var seen = new HashSet<string>();
            if (ObjectDB.instance == null) return list;
            foreach (var go in ObjectDB.instance.m_items)
            {
                // Only items that carry a build-piece table are scanned.
                var pieceTable = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (pieceTable == null) continue;
                foreach (var p in pieceTable.m_pieces)
                    if (p != null && p.GetComponent<Plant>() != null && seen.Add(p.name))
                    { // displayed with the in-game icon + localized name
                      var piece = p.GetComponent<Piece>();
                      list.Add(new PickerWindow.Option
                      { Key = p.name, Label = piece != null ? QuestText.Loc(piece.m_name) : p.name,
                        Icon = piece != null ? piece.m_icon : null });
                    }
            }
            // Pieces are deduplicated by prefab name, and the options are sorted by their
            // displayed label.
            return list.OrderBy(o => o.Label).ToList();
        }
    }
}
