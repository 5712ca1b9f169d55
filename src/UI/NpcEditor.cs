/*
 * Keeps one static editing state for a single NPC and moves its appearance and info between that
 * state and the NPC's ZDO. Load and ReadLook fill the fields and the shared Slot objects from a
 * ZDO. ApplyLook, ApplyNameStyle, SaveInfo, Move and Delete write back; each first calls Claim and
 * does nothing when there is no valid target. LookOf and ApplyLookString turn a ZDO's look into a
 * semicolon-separated string and back, and ApplyLookVis puts that string onto a separate
 * VisEquipment through reflection. Options builds and caches the item choices offered for each
 * slot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNPCs.UI
{
    /// <summary>
    /// Holds the NPC being edited and everything about its APPEARANCE.
    /// </summary>
    internal static class NpcEditor
    {
        /// <summary>
        /// Filled by Load and written back by SaveInfo; Access is stored as "" when null.
        /// </summary>
        internal static string Name = "", Dialog = "", Access = "";
        internal static string NameColor = "";
        /// <summary>
        /// A value equal to NpcComponent.DefaultNameSize is written to the ZDO as 0.
        /// </summary>
        internal static int NameSize = NpcComponent.DefaultNameSize;

        /// <summary>
        /// Colour vectors; Vector3.one is also the fallback used whenever a colour is read from a
        /// ZDO.
        /// </summary>
        internal static Vector3 Skin = Vector3.one;
        internal static Vector3 HairColor = Vector3.one;
        internal static int Model = 0;

        /// <summary>
        /// ZDO key that InitDefaults sets to 1.
        /// </summary>
        internal const string KInit = "vnpc_init";

        /// <summary>
        /// One equipment position. Hash is the ZDO key for the item's prefab hash, and VariantHash
        /// is the key for its variant, or 0 when the slot has none. Types lists the item type names
        /// that Options accepts, and Prefix marks hair and beard, whose choices are matched by name
        /// prefix. Value and Variant hold the editor's current choice, and Options caches the
        /// choice list.
        /// </summary>
        internal class Slot
        {
            public string Key;
            public int Hash, VariantHash;
            public string[] Types;
            public string Prefix;
            public string Value = "";
            public int Variant;
            public List<string> Options;
        }

        private static Slot[] _slots;
        internal static Slot[] Slots
        {
            get
            {
                // Built once on first access and then shared, so Value, Variant and cached Options
                // carry over between NPCs until ReadLook overwrites them. Dropping the "slot_"
                // prefix gives the token used in look strings; for example, "slot_cape" becomes
                // "cape".
                return _slots ?? (_slots = new[]
                {
                    new Slot { Key = "slot_hair",    Hash = ZDOVars.s_hairItem,     Types = new[] { "Customization" }, Prefix = "Hair" },
                    new Slot { Key = "slot_beard",   Hash = ZDOVars.s_beardItem,    Types = new[] { "Customization" }, Prefix = "Beard" },
                    new Slot { Key = "slot_helmet",  Hash = ZDOVars.s_helmetItem,   Types = new[] { "Helmet" } },
                    new Slot { Key = "slot_chest",   Hash = ZDOVars.s_chestItem,    Types = new[] { "Chest" } },
                    new Slot { Key = "slot_legs",    Hash = ZDOVars.s_legItem,      Types = new[] { "Legs" } },
                    new Slot { Key = "slot_cape",    Hash = ZDOVars.s_shoulderItem, VariantHash = ZDOVars.s_shoulderItemVariant, Types = new[] { "Shoulder" } },
                    new Slot { Key = "slot_utility", Hash = ZDOVars.s_utilityItem,  Types = new[] { "Utility" } },
                    new Slot { Key = "slot_trinket", Hash = ZDOVars.s_trinketItem,  Types = new[] { "Trinket" } },
                    new Slot { Key = "slot_right",   Hash = ZDOVars.s_rightItem,    Types = new[] { "OneHandedWeapon", "TwoHandedWeapon", "Torch", "Tool" } },
                    new Slot { Key = "slot_left",    Hash = ZDOVars.s_leftItem,     VariantHash = ZDOVars.s_leftItemVariant, Types = new[] { "Shield", "Bow", "TwoHandedWeaponLeft", "Torch" } },
                });
            }
        }

        internal static bool Valid { get { return Target != null && Target.Zdo != null; } }

        /// <summary>
        /// Set by Load and cleared by Delete; Valid also needs its ZDO.
        /// </summary>
        internal static NpcComponent Target;

        /// <summary>Puts the editor on an NPC, reading everything it currently has.</summary>
        internal static void Load(NpcComponent npc)
        {
            // Target is assigned before the null check, so Load(null) clears it. An NPC without a
            // ZDO becomes the target, but Valid stays false and the fields keep their old values.
            Target = npc;
            var z = npc != null ? npc.Zdo : null;
            if (z == null) return;

            Name        = npc.Name;
            Dialog      = npc.Dialog;
            Roles       = npc.Function;
            Access      = npc.Access;
            NameSize    = npc.NameSize;
            NameColor   = z.GetString("vnpc_namecolor", "");
            // Cleared first so quests from the previously loaded NPC do not linger.
            Quests.Clear();
            Quests.AddRange(npc.QuestIds);

            ReadLook(z);
        }

        private static void ReadLook(ZDO z)
        {
            Model      = z.GetInt(ZDOVars.s_modelIndex, 0);
            Skin       = z.GetVec3(ZDOVars.s_skinColor, Vector3.one);
            HairColor  = z.GetVec3(ZDOVars.s_hairColor, Vector3.one);

            foreach (var s in Slots)
            {
                // An empty hash reads back as "". An unknown hash reads back as its number, so
                // ApplyLook keeps the stored item.
                int h     = z.GetInt(s.Hash, 0);
                s.Value   = NameOf(h);
                if (s.Value.Length == 0 && h != 0) s.Value = h.ToString();
                // Slots without a variant key always hold variant 0.
                s.Variant = s.VariantHash != 0 ? z.GetInt(s.VariantHash, 0) : 0;
            }
        }

        /// <summary>
        /// The whole look as one string.
        /// </summary>
        internal static string LookOf(ZDO z)
        {
            // A null ZDO gives "", which ParseLook rejects.
            if (z == null) return "";

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            string V3(Vector3 v) => v.x.ToString("0.###", inv) + "," +
                                    v.y.ToString("0.###", inv) + "," + v.z.ToString("0.###", inv);

            // Model, skin and hair always come first, and ParseLook relies on those three
            // positions. An example result is
            // "0;1,1,1;0.45,0.3,0.18;hair=Hair1:0;chest=ArmorRagsChest:0".
            var part = new List<string>();
            part.Add(z.GetInt(ZDOVars.s_modelIndex, 0).ToString());
            part.Add(V3(z.GetVec3(ZDOVars.s_skinColor, Vector3.one)));
            part.Add(V3(z.GetVec3(ZDOVars.s_hairColor, Vector3.one)));
            foreach (var s in Slots)
            {
                var name = NameOf(z.GetInt(s.Hash, 0));
                // Empty or unknown item hashes are left out, so applying this string later clears
                // those slots.
                if (name.Length == 0) continue;
                int variant = s.VariantHash != 0 ? z.GetInt(s.VariantHash, 0) : 0;
                part.Add(s.Key.Substring(5) + "=" + name + ":" + variant);
            }

            int nameSize = z.GetInt("vnpc_namesize", 0);
            string nameColor = z.GetString("vnpc_namecolor", "");
            // The label entry is only written when it differs from the defaults; a stored size of
            // 0 means the default size.
            if (nameSize > 0 || nameColor.Length > 0) part.Add("label=" + nameSize + "|" + nameColor);

            string body = z.GetString("vnpc_body", "");
            float scale = z.GetFloat("vnpc_scale", 1f);
            if (body.Length > 0 || !Mathf.Approximately(scale, 1f)) part.Add("body=" + body + "|" + scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

            string race = z.GetString("vnpc_race", "");
            // ParseLook cuts each entry at ':' into a name and a variant, so any ':' in the race
            // is swapped for '|' here, and ApplyLookString swaps it back.
            if (race.Length > 0) part.Add("race=" + race.Replace(':', '|'));

            return string.Join(";", part);
        }

        internal static bool ParseLook(string look, out int model, out Vector3 skin, out Vector3 hair,
            out Dictionary<string, KeyValuePair<string, int>> items)
        {
            model = 0;
            skin = hair = Vector3.one;
            items = new Dictionary<string, KeyValuePair<string, int>>();
            // On null, empty or short input the outputs keep these defaults and the result is
            // false.
            if (string.IsNullOrEmpty(look)) return false;

            var p = look.Split(';');
            // Anything with fewer than three parts (model, skin and hair) is rejected.
            if (p.Length < 3) return false;

            // A model that fails to parse stays 0.
            int.TryParse(p[0], out model);
            skin = ParseV3(p[1], Vector3.one);
            hair = ParseV3(p[2], Vector3.one);

            for (int i = 3; i < p.Length; i++)
            {
                int cut = p[i].IndexOf('=');
                // Entries without '=' or with an empty key are skipped. A repeated key overwrites
                // the earlier one.
                if (cut <= 0) continue;
                var key = p[i].Substring(0, cut);
                var parts = p[i].Substring(cut + 1).Split(':');
                // For example, "cape=CapeWolf:2" gives key "cape" with ("CapeWolf", 2), and
                // "label=0|" gives ("0|", 0) because no ':' is present.
                int variant = parts.Length > 1 && int.TryParse(parts[1], out int v) ? v : 0;
                items[key] = new KeyValuePair<string, int>(parts[0], variant);
            }
            return true;
        }

        private static Vector3 ParseV3(string s, Vector3 fallback)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var p = (s ?? "").Split(',');
            // Exactly three comma-separated components are needed; otherwise the fallback is used.
            if (p.Length != 3) return fallback;
            return float.TryParse(p[0], System.Globalization.NumberStyles.Float, inv, out float x) &&
                   float.TryParse(p[1], System.Globalization.NumberStyles.Float, inv, out float y) &&
                   float.TryParse(p[2], System.Globalization.NumberStyles.Float, inv, out float z)
                ? new Vector3(x, y, z)
                : fallback;
        }

        internal static void ApplyLookString(ZDO z, string look)
        {
            if (z == null || !ParseLook(look, out int model, out Vector3 skin, out Vector3 hair,
                out var items)) return;

            z.Set(ZDOVars.s_modelIndex, model);
            z.Set(ZDOVars.s_skinColor, skin);
            z.Set(ZDOVars.s_hairColor, hair);

            foreach (var s in Slots)
            {
                var key  = s.Key.Substring(5);
                // A slot that is missing from the string, or whose prefab ItemUtil.Prefab does not
                // find, is cleared to 0. ApplyLook differs: it keeps unknown items.
                bool has = items.TryGetValue(key, out var it) && ItemUtil.Prefab(it.Key) != null;
                z.Set(s.Hash, has ? it.Key.GetStableHashCode() : 0);
                if (s.VariantHash != 0) z.Set(s.VariantHash, has ? it.Value : 0);
            }

            // Unlike slots, a missing body, race or label entry leaves the stored value as it was.
            if (items.TryGetValue("body", out var body))
            {
                // For example, "X|1.25" stores body "X" and scale 1.25. A missing or unparsable
                // scale gives 1.
                var p = body.Key.Split('|');
                z.Set("vnpc_body", p[0]);
                z.Set("vnpc_scale", p.Length > 1 && float.TryParse(p[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float scale) ? scale : 1f);
            }

            if (items.TryGetValue("race", out var race))
                z.Set("vnpc_race", race.Key.Replace('|', ':'));

            if (items.TryGetValue("label", out var label))
            {
                var p = label.Key.Split('|');
                // For example, "0|" stores name size 0 and name colour "".
                z.Set("vnpc_namesize", int.TryParse(p[0], out int nameSize) ? nameSize : 0);
                z.Set("vnpc_namecolor", p.Length > 1 ? p[1] : "");
            }
        }

        /// <summary>
        /// Applies a look to a THROWAWAY visual, never to the NPC.
        /// </summary>
        internal static void ApplyLookVis(VisEquipment vis, string look)
        {
            if (vis == null || !ParseLook(look, out int model, out Vector3 skin, out Vector3 hair,
                out var items)) return;

            // Any exception is logged at debug level, and the setters after the failing one are
            // skipped.
            try
            {
                vis.SetModel(model);
                vis.SetSkinColor(skin);
                vis.SetHairColor(hair);

                // Pairs each VisEquipment setter name with its look-string token. Trinket has no
                // pair, so it is not shown on the visual.
                var pairs = new[]
                {
                    new[] { "SetHairItem", "hair" }, new[] { "SetBeardItem", "beard" },
                    new[] { "SetHelmetItem", "helmet" }, new[] { "SetChestItem", "chest" },
                    new[] { "SetLegItem", "legs" }, new[] { "SetShoulderItem", "cape" },
                    new[] { "SetUtilityItem", "utility" }, new[] { "SetRightItem", "right" },
                    new[] { "SetLeftItem", "left" },
                };
                foreach (var m in pairs)
                {
                    bool has = items.TryGetValue(m[1], out var it) && ItemUtil.Prefab(it.Key) != null;
                    // An unknown or missing item is passed as "" with variant 0, which empties
                    // that part of the visual.
                    CallVis(vis, m[0], has ? it.Key : "", has ? it.Value : 0);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Visual do fantasma: " + ex.Message);
            }
        }

        /// <summary>
        /// Calls a VisEquipment method, guessing the extra parameters.
        /// </summary>
        internal static void CallVis(VisEquipment vis, string method, string prefab, int variant)
        {
            // Picks the overload with the most parameters among public and non-public instance
            // methods of that name. If no method has that name, nothing happens.
            var candidates = typeof(VisEquipment).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Where(x => x.Name == method)
                .OrderByDescending(x => x.GetParameters().Length);
            var m = candidates.FirstOrDefault();
            if (m == null) return;

            var ps = m.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                var t = ps[i].ParameterType;
                var nm = ps[i].Name.ToLowerInvariant();
                // The first parameter is the item: the prefab name if it takes a string, otherwise
                // its stable hash, with 0 for an empty name. Other parameters are matched by name
                // ("variant", "quality" set to 1) or get their type's default.
                if (i == 0)                       args[i] = t == typeof(string) ? prefab : (object)(string.IsNullOrEmpty(prefab) ? 0 : prefab.GetStableHashCode());
                else if (nm.Contains("variant"))  args[i] = variant;
                else if (nm.Contains("quality"))  args[i] = 1;
                else args[i] = t.IsValueType ? System.Activator.CreateInstance(t) : null;
            }
            // Exceptions from Invoke are not caught here; ApplyLookVis catches them.
            m.Invoke(vis, args);
        }

        /// <summary>
        /// The prefab name of whatever item has that hash, if it is known.
        /// </summary>
        private static string NameOf(int hash)
        {
            // Returns "" for hash 0 and while ObjectDB.instance is not available.
            if (hash == 0 || ObjectDB.instance == null) return "";
            var p = ObjectDB.instance.GetItemPrefab(hash);
            return p != null ? p.name : "";
        }

        internal static bool Claim()
        {
            // Every writer calls this first, so ownership is claimed before any ZDO value is set.
            if (!Valid) return false;
            Target.NView.ClaimOwnership();
            return true;
        }

        /// <summary>
        /// Writes the whole look to the NPC's ZDO.
        /// </summary>
        internal static void ApplyLook()
        {
            if (!Claim()) return;

            var z = Target.Zdo;
            z.Set(ZDOVars.s_modelIndex, Model);
            z.Set(ZDOVars.s_skinColor, Skin);
            z.Set(ZDOVars.s_hairColor, HairColor);
            foreach (var s in Slots)
            {
                bool has = !string.IsNullOrEmpty(s.Value) && ItemUtil.Prefab(s.Value) != null;
                if (!has && !string.IsNullOrEmpty(s.Value)) continue;   // do not erase items not installed
                z.Set(s.Hash, has ? s.Value.GetStableHashCode() : 0);
                // The variant is written even when the slot is being cleared to 0.
                if (s.VariantHash != 0) z.Set(s.VariantHash, s.Variant);
            }
        }

        /// <summary>
        /// Push the name tag style and colour to the ZDO.
        /// </summary>
        internal static void ApplyNameStyle()
        {
            if (!Claim()) return;
            // The same default-to-0 rule as SaveInfo, so LookOf only emits a label entry for a
            // non-default style.
            Target.Zdo.Set("vnpc_namesize", NameSize == NpcComponent.DefaultNameSize ? 0 : NameSize);
            Target.Zdo.Set("vnpc_namecolor", NameColor ?? "");
        }

        internal static void SaveInfo(bool silent = false)
        {
            if (!Claim()) return;
            var z = Target.Zdo;
            // Only the stored name is trimmed; the Name field keeps its spaces.
            z.Set("vnpc_name", Name.Trim());
            z.Set("vnpc_roles", Roles);
            z.Set("vnpc_dialog", Dialog);
            z.Set("vnpc_quests", string.Join(",", Quests));
            z.Set("vnpc_access", Access ?? "");
            z.Set("vnpc_namesize", NameSize == NpcComponent.DefaultNameSize ? 0 : NameSize);
            z.Set("vnpc_namecolor", NameColor ?? "");
            // Passing silent suppresses the saved message, but the NPC is still registered.
            if (!silent) Client.Show(Translations.Get("msg_saved"));
            Client.RegisterNpc(Target);     // rename on the map without waiting
        }

        /// <summary>
        /// First use: default name, hair, beard and rags.
        /// </summary>
        internal static void InitDefaults(ZDO z)
        {
            // Hair colour is a brown vector (0.45, 0.30, 0.18) instead of the white fallback.
            z.Set(KInit, 1);
            z.Set("vnpc_name", Translations.Get("default_name"));
            z.Set(ZDOVars.s_modelIndex, 0);
            z.Set(ZDOVars.s_skinColor, Vector3.one);
            z.Set(ZDOVars.s_hairColor, new Vector3(0.45f, 0.30f, 0.18f));
            SetItem(z, ZDOVars.s_hairItem, "Hair1");
            SetItem(z, ZDOVars.s_beardItem, "Beard1");
            SetItem(z, ZDOVars.s_chestItem, "ArmorRagsChest");
            SetItem(z, ZDOVars.s_legItem, "ArmorRagsLegs");
        }

        private static void SetItem(ZDO z, int hash, string prefab)
        {
            // Prefabs that ItemUtil.Prefab does not find are skipped, leaving that slot unset.
            if (ItemUtil.Prefab(prefab) != null) z.Set(hash, prefab.GetStableHashCode());
        }

        internal static void Move(Vector3 pos, Quaternion rot)
        {
            if (!Claim()) return;
            // Both the live transform and the ZDO are updated, so the move shows at once and is
            // also stored.
            Target.transform.SetPositionAndRotation(pos, rot);
            Target.Zdo.SetPosition(pos);
            Target.Zdo.SetRotation(rot);
            // Keep the daytime position in step if one is set.
            if (Target.Zdo.GetVec3("vnpc_daypos", Vector3.zero) != Vector3.zero)
                Target.Zdo.Set("vnpc_daypos", pos);
            // Re-registered so the new position is used immediately.
            Client.RegisterNpc(Target);
        }

        /// <summary>
        /// For "place on ground" while editing: ahead of the builder, on top of
        /// the terrain or a floor — not underground.
        /// </summary>
        internal static Vector3 InFrontOfPlayer()
        {
            var player = Player.m_localPlayer;
            var t = player.transform;
            // 2.5 units ahead of the player. The ray starts 4 units above that point and reaches
            // 12 units down, so it finds ground from 4 above to 8 below; a miss returns the
            // unadjusted point.
            var pos = t.position + t.forward * 2.5f;
            if (Physics.Raycast(pos + Vector3.up * 4f, Vector3.down, out var hit, 12f,
                LayerMask.GetMask("Default", "static", "terrain", "piece", "Default_small")))
                pos = hit.point;
            return pos;
        }

        internal static Quaternion FacePlayer(Vector3 from)
        {
            var player = Player.m_localPlayer;
            var dir = player.transform.position - from;
            // Height difference is dropped so only the yaw turns.
            dir.y = 0f;
            // Within 0.1 units horizontally (squared length 0.01) no direction can be taken, so
            // the target's current rotation, or identity, is used.
            return dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir) : (Valid ? Target.transform.rotation : Quaternion.identity);
        }

        internal static void Delete()
        {
            if (!Claim()) return;
            // Unregistered before the object is destroyed, while Target.Uid is still readable.
            Client.UnregisterNpc(Target.Uid);
            ZNetScene.instance.Destroy(Target.gameObject);
            // Nulling Target makes Valid false, so later writes do nothing.
            Target = null;
        }

        /// <summary>
        /// The possible prefabs for a slot.
        /// </summary>
        internal static List<string> Options(Slot s)
        {
            // Only a non-empty list counts as cached, so an empty result (for example, before
            // ObjectDB exists) is rebuilt on the next call.
            if (s.Options != null && s.Options.Count > 0) return s.Options;
            var list = new List<string>();
            var o = ObjectDB.instance;
            if (o != null)
            {
                // Prefab names that some recipe produces.
                var craft = new HashSet<string>(o.m_recipes
                    .Where(r => r != null && r.m_item != null).Select(r => r.m_item.gameObject.name));

                // One prefab per display name, preferring craftable ones
                var best = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

                foreach (var go in o.m_items)
                {
                    if (go == null) continue;
                    var drop = go.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    var shared = drop.m_itemData.m_shared;
                    // Item types are compared as enum names against the slot's Types.
                    if (!s.Types.Contains(shared.m_itemType.ToString())) continue;

                    if (s.Prefix != null)
                    {
                        // hair/beard: the selection is recognised by the prefix
                        if (go.name.StartsWith(s.Prefix, System.StringComparison.Ordinal) && !list.Contains(go.name))
                            list.Add(go.name);
                        continue;
                    }
                    // Items without a first icon are left out of non-prefix slots.
                    if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) continue;

                    string pretty = ItemUtil.ItemName(go.name);
                    // The first item wins a display name, unless it is not craftable and a later
                    // one is.
                    if (!best.TryGetValue(pretty, out string cur) ||
                        (!craft.Contains(cur) && craft.Contains(go.name)))
                        best[pretty] = go.name;
                }
                list.AddRange(best.Values);
            }
            // Sorted by display name, ignoring case, whatever the source.
            list.Sort((a, b) => string.Compare(ItemUtil.ItemName(a), ItemUtil.ItemName(b), System.StringComparison.OrdinalIgnoreCase));
            s.Options = list;
            return list;
        }

        internal static int Roles;

        internal static void Equip(Slot s, string prefab)
        {
            // Null is treated as "", which clears the slot.
            s.Value = prefab ?? "";    // "" removes
            // The variant is reset, and the change is written to the NPC right away.
            s.Variant = 0;
            ApplyLook();
        }

        internal static readonly List<string> Quests = new List<string>();

        /// <summary>
        /// Copies the look from *your* character.
        /// </summary>
        internal static void CopyMyLook()
        {
            // Reads the local player's ZDO into the editor, replacing model, colours and every
            // slot, then writes the result to the target.
            var view = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            ReadLook(zdo);
            ApplyLook();
        }

        /// <summary>
        /// Clears the whole gear.
        /// </summary>
        internal static void ClearGear()
        {
            foreach (var s in Slots)
            {
                // Hair and beard slots are kept; only gear is cleared.
                if (s.Prefix != null) continue;
                s.Value = "";
                s.Variant = 0;
            }
            ApplyLook();
        }
    }
}
