/*
 * Builds an admin panel for starting monster hunts and for listing existing ones. Every form value
 * is kept as raw text in static fields, so it survives each call of the rebuild callback, which
 * clears and redraws the whole panel. Input callbacks write into those fields, and only Start
 * parses and clamps them before sending a "hunt_start" message. Each running hunt in the list gets
 * a button that sends "hunt_cancel" with that hunt's id.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI {
    static class AdminHunts {
        /// <summary>
        /// The fields keep exactly what was typed and are only converted in Start, so leftover or
        /// invalid text stays visible after a rebuild.
        /// </summary>
        static string _prefab = "Troll", _reward = "300", _px = "", _pz = "";
        static string _mmoLevel = "", _xpMin = "", _xpMax = "", _count = "1";
        static string _hours = "2", _minutes = "0", _seconds = "0", _hp = "0", _dmg = "0", _def = "0", _scale = "1";
        /// <summary>
        /// Set only by the star tabs to 0, 1 or 2 and sent to the server unchanged.
        /// </summary>
        static int _stars;

        internal static void Build(RectTransform panel, Action rebuild) {
            V.Clear(panel);
            // When there is no local player the panel stays empty, so Start, which reads that
            // player's position, can't be reached.
            if (Player.m_localPlayer == null) return;

            var start = V.Box(panel, 12, 6);
            V.Label(start, Translations.Get("admin_hunt_new"), 20, V.Gold, TextAlignmentOptions.Left);

            // Row 1: creature + stars + count.
            var row = V.Row(start, 8, 40);
            V.Size(V.Label(row, Translations.Get("admin_hunt_creature"), 17, null, TextAlignmentOptions.Left), w: 130);
            // The picker callback stores a null choice as an empty string, which brings back the
            // "choose..." label on the next rebuild.
            V.Button(row, string.IsNullOrEmpty(_prefab) ? Translations.Get("qe_choose") + "..." : QuestText.CreatureName(_prefab),
                () => PickerWindow.Open(Translations.Get("qe_pick_creature"), PickerWindow.Creatures(false, true), k => { _prefab = k ?? ""; rebuild(); }), 280, 38);
            V.Space(row, 16);
            V.Label(row, Translations.Get("admin_hunt_stars"), 17, null, TextAlignmentOptions.Left);
            for (int k = 0; k <= 2; k++) {
                // Each lambda needs its own copy of the loop value; capturing k directly would
                // give every tab the value it has after the loop ends.
                int stars = k;
                V.Tab(row, stars == 0 ? Translations.Get("admin_hunt_no_stars") : new string('★', stars), _stars == stars, () => { _stars = stars; rebuild(); }, stars == 0 ? 110 : 70);
            }
            V.Space(row, 16);
            V.Label(row, Translations.Get("admin_hunt_count"), 17, null, TextAlignmentOptions.Left);
            // The field allows only two characters, but Start still clamps the count to 1..50.
            Number(row, _count, v => _count = v, 70, 2);
            V.Flex(row);

            // Row 2: MMO level range.
            var row2 = V.Row(start, 8, 40);
            V.Size(V.Label(row2, Translations.Get("admin_hunt_mmo_level"), 17, null, TextAlignmentOptions.Left), w: 130);
            Number(row2, _mmoLevel, v => _mmoLevel = v, 100, 4);
            V.Space(row2, 16);
            V.Label(row2, Translations.Get("admin_hunt_xp"), 17, null, TextAlignmentOptions.Left);
            Number(row2, _xpMin, v => _xpMin = v, 150, 10);
            V.Label(row2, "–", 17, null, TextAlignmentOptions.Left);
            Number(row2, _xpMax, v => _xpMax = v, 150, 10);
            V.Flex(row2);

            // Row 3: HP / damage / defense and scale.
            var row3 = V.Row(start, 8, 40);
            V.Size(V.Label(row3, Translations.Get("admin_hunt_hp"), 17, null, TextAlignmentOptions.Left), w: 130);
            Number(row3, _hp, v => _hp = v, 70, 3);
            V.Space(row3, 12);
            V.Label(row3, Translations.Get("admin_hunt_dmg"), 17, null, TextAlignmentOptions.Left);
            Number(row3, _dmg, v => _dmg = v, 70, 3);
            V.Space(row3, 12);
            V.Label(row3, Translations.Get("admin_hunt_def"), 17, null, TextAlignmentOptions.Left);
            Number(row3, _def, v => _def = v, 70, 3);
            V.Space(row3, 12);
            V.Label(row3, Translations.Get("admin_hunt_scale"), 17, null, TextAlignmentOptions.Left);
            // Scale uses a decimal field instead of Number; Start accepts either a comma or a dot
            // in it.
            V.Input(row3, _scale, v => _scale = v, 70, 36, false, 4).contentType = TMP_InputField.ContentType.DecimalNumber;
            V.Flex(row3);

            // Row 4: duration and reward.
            var row4 = V.Row(start, 8, 40);
            V.Size(V.Label(row4, Translations.Get("admin_hunt_time"), 17, null, TextAlignmentOptions.Left), w: 130);
            Number(row4, _hours, v => _hours = v, 60, 3);
            V.Label(row4, "h", 17, V.Muted, TextAlignmentOptions.Left);
            Number(row4, _minutes, v => _minutes = v, 60, 2);
            V.Label(row4, "min", 17, V.Muted, TextAlignmentOptions.Left);
            Number(row4, _seconds, v => _seconds = v, 60, 2);
            V.Label(row4, "s", 17, V.Muted, TextAlignmentOptions.Left);
            V.Space(row4, 16);
            V.Label(row4, Translations.F("admin_hunt_reward", ItemUtil.ItemName(Client.Currency)), 17, null, TextAlignmentOptions.Left);
            Number(row4, _reward, v => _reward = v, 140, 9);
            V.Flex(row4);

            // Empty position fields are kept as empty strings; Start then passes the player's
            // position to V.PosOr as the fallback.
            V.PosFields(start, _px, _pz, (x, z) => { _px = x; _pz = z; }, rebuild);
            V.Label(start, Translations.Get("admin_hunt_hint"), 15, V.Muted, TextAlignmentOptions.Left, true);

            var act = V.Row(start, 8, 44);
            V.Flex(act);
            V.Mark(V.Button(act, Translations.Get("btn_hunt_start"), Start, 260, 42), on: true);

            // Hunts, newest first, with the running ones on top.
            var list = V.Box(panel, 12, 4);
            V.Label(list, Translations.Get("admin_hunt_list"), 20, V.Gold, TextAlignmentOptions.Left);
            // Sorting by the done flag puts false first, so running hunts come before finished
            // ones, and each group is ordered by newest startedAt.
            var hunts = Client.Hunts.OrderBy(x => x.done).ThenByDescending(x => x.startedAt).ToList();
            if (hunts.Count == 0) V.Label(list, Translations.Get("admin_hunt_none"), 16, V.Muted, TextAlignmentOptions.Left);
            foreach (var h in hunts) {
                var r = V.Row(list, 8, 40);
                // A finished hunt with no killer name counts as escaped. For a running hunt, the
                // remaining time is floored at zero and then divided by 60.
                string state = h.done
                    ? string.IsNullOrEmpty(h.killerName)
                        ? Translations.Get("hunt_escaped")
                        : Translations.F("hunt_killed_by", h.killerName)
                    : Translations.F("hunt_left", Math.Max(0, h.endsAt - Client.Now) / 60);
                // Pack size and kills so far.
                string pack = h.Count > 1 ? string.Format(" x{0} ({1}/{2})", h.Count, h.killed?.Count ?? 0, h.Count) : "";
                // MMO level, when one was set.
                string mmo = h.mmoLevel >= 0 ? "  ·  " + Translations.F("admin_hunt_lv", h.mmoLevel) : "";
                // The {6:0} and {7:0} formats show the coordinates rounded to whole numbers.
                V.Label(r, string.Format("{0} {1}{2}{3}  ·  {4} {5}  ·  {6:0}, {7:0}  ·  {8}",
                    QuestText.CreatureName(h.prefab), Stars(h.level), pack, mmo, h.reward, ItemUtil.ItemName(Client.Currency),
                    h.x, h.z, state), 17, null, TextAlignmentOptions.Left);
                V.Flex(r);
                if (!h.done) {
                    // The id is copied to a local so the cancel lambda keeps this hunt's id.
                    string id = h.id;
                    V.Button(r, Translations.Get("btn_cancel"),
                        () => Client.Send("hunt_cancel", w => w.Write(id)), 130, 38);
                }
            }
        }

        static void Number(Transform row, string value, Action<string> set, float width, int limit) {
            // Limits each input to integer content and at most limit characters.
            V.Input(row, value, v => set(v), width, 36, false, limit).contentType = TMP_InputField.ContentType.IntegerNumber;
        }

        // Tolerant of empty/garbage input — every optional field defaults to the safe value.
        static int Int(string s, int min, int max, int fallback) {
            // Null becomes empty and is trimmed. Text that fails to parse, including empty text or
            // numbers too large for an int, returns the fallback. Anything else is clamped, so
            // Int("75", 0, 59, 0) returns 59.
            return int.TryParse((s ?? "").Trim(), out int v) ? Mathf.Clamp(v, min, max) : fallback;
        }

        static long Long(string s) {
            // Unparseable text and negative values both become 0.
            return long.TryParse((s ?? "").Trim(), out long v) ? Math.Max(0, v) : 0;
        }

        static void Start() {
            var pos = V.PosOr(_px, _pz, Player.m_localPlayer.transform.position);
            // Each part is clamped separately, so 2 h, 90 min, 0 s becomes 2*3600 + 59*60 = 10740
            // seconds.
            long seconds = Int(_hours, 0, 9999, 0) * 3600L + Int(_minutes, 0, 59, 0) * 60L + Int(_seconds, 0, 59, 0);
            string prefab = _prefab;
            int stars = _stars;
            // Empty/invalid level → -1, a non-MMO hunt.
            int mmo = string.IsNullOrEmpty((_mmoLevel ?? "").Trim()) ? -1 : Int(_mmoLevel, 0, 9999, -1);
            long xpMin = Math.Min(Long(_xpMin), 9999999999), xpMax = Math.Min(Long(_xpMax), 9999999999);
            // Inverted bounds are fixed by raising the maximum, so min 500 and max 100 are sent as
            // 500 and 500.
            if (xpMax < xpMin) xpMax = xpMin;
            int count = Int(_count, 1, 50, 1);
            int hp = Int(_hp, 0, 100, 0), dmg = Int(_dmg, 0, 100, 0), def = Int(_def, 0, 100, 0);
            // The parse uses the invariant culture after commas are swapped for dots, so "1,5"
            // gives 1.5. The result is clamped to 0.5..2, and a failed parse gives 1.
            float scale = float.TryParse((_scale ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float s) ? Mathf.Clamp(s, 0.5f, 2f) : 1f;
            long reward = Long(_reward);
            // The receiver must read the values in this same order: prefab, stars, mmo, xpMin,
            // xpMax, count, seconds, hp, dmg, def, scale, reward, then x, y, z.
            Client.Send("hunt_start", w => { w.Write(prefab); w.Write(stars); w.Write(mmo); w.Write(xpMin); w.Write(xpMax);
                w.Write(count); w.Write(seconds); w.Write(hp); w.Write(dmg); w.Write(def); w.Write(scale); w.Write(reward);
                w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); });
        }

        static string Stars(int level) {
            // Levels up to 1 show the normal label; above that the list shows level minus one
            // stars, so level 3 gives "★★".
            return level <= 1 ? Translations.Get("admin_hunt_normal") : new string('★', level - 1);
        }
    }
}
