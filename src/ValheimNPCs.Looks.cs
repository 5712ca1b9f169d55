/*
 * Keeps a per-item transmog look and tint in the item's customData, and mirrors what other players
 * need onto the local player's ZDO. Tick grows the wardrobe from the inventory every three seconds
 * and re-syncs the cape, tint and crest marks. Buy and BuyTint take payment, remember one pending
 * request and message the server; Confirmed and TintConfirmed apply the value only when the reply
 * names the same look or hex. Set ends in Refresh, which re-runs the game's SetupVisEquipment so
 * the transmog postfix redraws, then CapeMark updates the guild cape id and mage hood flag. A
 * preview overrides the shown look of one item without touching its stored data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    // Transmog for basic equipment. The chosen visual is stored as a prefab name in
    // item customData, independent of the item's own stats and name.
    internal static class Looks
    {
        internal const string Key = "ValheimNPCs.Look";
        // Guild cape: a wardrobe name rather than a prefab name; HashOf maps it onto
        // the base cape or the guild's mirrored cape.
        internal const string GuildCape = "@guildcape";
        // The base cape a @guildcape entry renders; the wardrobe name may also carry the
        // base after a colon (:CapeLox).
        internal const string CapeBase = "CapeLinen";
        /// <summary>
        /// IsGuildCape accepts this through its colon prefix, CapeBaseOf draws it as CapeBase and
        /// HasMageHood counts it as hooded, but it is not in GuildCapes, so ValidGuildCape rejects
        /// it.
        /// </summary>
        private const string OldGuildHood = "@guildcape:hood";
        // Suffix of a guild cape that comes with the mage hood.
        internal const string HoodSuffix = "+hood";
        internal const string HoodPrefix = "@hood:";
        internal const string HoodHelmet = "HelmetMage";
        /// <summary>
        /// ZDO bool that CapeMark keeps equal to HasMageHood of the shown shoulder look.
        /// </summary>
        internal const string ZdoMageHood = "vnpc_mhood";
        // Wardrobe name for drawing nothing at all: hashes to 0.
        internal const string Hidden = "@none";
        /// <summary>
        /// ZDO string holding the guild id while a guild cape is shown by a non-guest member,
        /// otherwise the empty string.
        /// </summary>
        internal const string ZdoCape = "vnpc_cape";
        /// <summary>
        /// Key in the player's own customData where MenuCrest keeps the guild crest.
        /// </summary>
        internal const string ProfileCrest = "vnpc_crest";

        // Colour tint per item, stored as a six-digit hex in item customData.
        internal const string TintKey = "ValheimNPCs.Tint";
        /// <summary>
        /// Prefix of the per-slot ZDO key; the slot name is appended, e.g. "vnpc_tint_helmet".
        /// </summary>
        internal const string ZdoTint = "vnpc_tint_";
        // Tint slots, in the order SlotItems returns the items.
        internal static readonly string[] TintSlots = { "helmet", "chest", "legs", "shoulder", "utility", "right", "left" };
        /// <summary>
        /// While false, TintMark writes an empty string to every slot key whatever tints the items
        /// hold.
        /// </summary>
        internal static readonly bool TintEnabled = false;
        /// <summary>
        /// Case-insensitive set of prefab names, replaced by ReadWardrobe and grown by Tick.
        /// </summary>
        internal static readonly HashSet<string> Wardrobe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static bool GuildCapeOwned;
        /// <summary>
        /// Starts at zero, so the first Tick scans at once.
        /// </summary>
        private static float _nextScan;

        /// <summary>
        /// Starts far in the past, so the five-second guard in Buy cannot match before a first
        /// request.
        /// </summary>
        private static float _pendingAt = -100f;
        /// <summary>
        /// One outstanding transmog and one outstanding tint request; replies are matched by the
        /// string alone.
        /// </summary>
        private static ItemDrop.ItemData _pendingItem;
        private static ItemDrop.ItemData _pendingTintItem;
        private static string _pendingLook;
        private static string _pendingTint;

        internal static bool IsGuildCape(string look) => look != null &&
            (look == GuildCape || look == "@guildcape+hood" ||
             look.StartsWith("@guildcape:", StringComparison.Ordinal));

        // The base cape a guild cape look draws; the hood suffix plays no part in it.
        internal static string CapeBaseOf(string look)
        {
            // Trace: "@guildcape:CapeOdin+hood" leaves ":CapeOdin+hood", loses the suffix to
            // ":CapeOdin", then the colon to "CapeOdin"; "@guildcape+hood" ends empty and falls
            // back to CapeBase.
            if (look == null || look == OldGuildHood ||
                !look.StartsWith(GuildCape, StringComparison.Ordinal)) return CapeBase;
            string rest = look.Substring(GuildCape.Length);
            if (rest.EndsWith(HoodSuffix, StringComparison.Ordinal))
                rest = rest.Substring(0, rest.Length - HoodSuffix.Length);
            if (rest.StartsWith(":", StringComparison.Ordinal)) rest = rest.Substring(1);
            return rest.Length > 0 ? rest : CapeBase;
        }

        // Whether a look arrives with the mage hood, old value included.
        internal static bool HasMageHood(string look) => IsHoodLook(look) ||
            (IsGuildCape(look) &&
             (look.EndsWith(HoodSuffix, StringComparison.Ordinal) || look == OldGuildHood));

        internal static bool ValidGuildCape(string look) =>
            look == GuildCape || GuildCapeLooks().Contains(look);

        /// <summary>
        /// Returns the list itself, so a caller that changes it also changes what ValidGuildCape
        /// accepts.
        /// </summary>
        internal static List<string> GuildCapeLooks() => GuildCapes;

        internal static bool IsHoodLook(string look) => look != null &&
            look.StartsWith(HoodPrefix, StringComparison.Ordinal) && look.Length > HoodPrefix.Length;

        internal static string HoodCapeOf(string look) => look.Substring(HoodPrefix.Length);

        internal static List<string> HoodLooks() => HoodCapes;

        /// <summary>
        /// Exact membership in the four hood names.
        /// </summary>
        internal static bool ValidHoodLook(string look) => HoodCapes.Contains(look);

        private static readonly List<string> GuildCapes = new List<string> {
            GuildCape,
            GuildCape + ":CapeLox",
            GuildCape + ":CapeOdin",
            GuildCape + ":CapeAsh",
            // The upgraded guild cape: the base cape plus the mage hood.
            GuildCape + "+hood",
            GuildCape + ":CapeLox" + HoodSuffix,
            GuildCape + ":CapeOdin" + HoodSuffix,
            GuildCape + ":CapeAsh" + HoodSuffix,
        };
        private static readonly List<string> HoodCapes = new List<string> {
            "@hood:CapeLinen", "@hood:CapeLox", "@hood:CapeOdin", "@hood:CapeAsh",
        };

        /// <summary>
        /// The pending look and tint strings stay; a late reply matching them then finds the
        /// pending item null and is dropped.
        /// </summary>
        internal static void Reset()
        {
            Wardrobe.Clear();
            GuildCapeOwned = false;
            _pendingItem = null;
            _pendingTintItem = null;
            PreviewItem = null;
            PreviewTint = null;
            PreviewLook = null;
        }

        /// <summary>
        /// Field order must match the server's packet: five ints, a count, then that many prefab
        /// names. The wardrobe is replaced, not merged.
        /// </summary>
        internal static void ReadWardrobe(ZPackage pkg)
        {
            Client.TransmogVipLevel = pkg.ReadInt();
            Client.TransmogCost = pkg.ReadInt();
            Client.GuildCapeCost = pkg.ReadInt();
            Client.GuildBannerCost = pkg.ReadInt();
            Client.TintCost = pkg.ReadInt();
            Wardrobe.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) Wardrobe.Add(pkg.ReadString());
        }

        /// <summary>
        /// Only the length is checked, not that the six characters are hex digits.
        /// </summary>
        internal static string TintOf(ItemDrop.ItemData item)
        {
            string value;
            if (item?.m_customData == null ||
                !item.m_customData.TryGetValue(TintKey, out value) || value.Length != 6)
                return null;
            return value;
        }

        /// <summary>
        /// Hidden on an item that cannot be hidden, such as a weapon, counts as no look, so the
        /// game's own visual stays.
        /// </summary>
        internal static string LookOf(ItemDrop.ItemData item)
        {
            string value;
            if (item?.m_customData == null ||
                !item.m_customData.TryGetValue(Key, out value) ||
                string.IsNullOrEmpty(value) || (value == Hidden && !CanHide(item))) return null;
            return value;
        }

        /// <summary>
        /// Types that can take a look; a drop prefab is required because the wardrobe stores its
        /// name.
        /// </summary>
        internal static bool HasLook(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_dropPrefab == null) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow: return true;
            }
            return false;
        }

        // A wardrobe name must resolve to another prefab of the same type, and a weapon
        // to one of the same skill. Hiding fits wherever the item can be hidden; guild
        // capes and hoods fit the shoulder slot only.
        internal static bool Fits(ItemDrop.ItemData item, string look)
        {
            // Precondition: item and its m_shared are non-null, as HasLook ensures; the shoulder
            // test below reads them unchecked.
            if (look == Hidden) return CanHide(item);
            if (IsGuildCape(look) || IsHoodLook(look))
                return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
            // The look must name a known item prefab other than the item's own.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(look) : null;
            ItemDrop.ItemData other = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (other?.m_shared == null || prefab.name == item.m_dropPrefab.name) return false;
            if (other.m_shared.m_itemType != item.m_shared.m_itemType) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility: return true;
            }
            // Weapons, shields and bows must also share the skill, so a sword cannot wear the look
            // of a one-handed weapon with another skill.
            return other.m_shared.m_skillType == item.m_shared.m_skillType;
        }

        // The wardrobe grows item by item: a scan every three seconds sends the newly
        // seen prefabs to the server.
        internal static void Tick(float now)
        {
            // Throttles the scan to once every three seconds.
            if (now < _nextScan) return;
            _nextScan = now + 3f;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            var added = new List<string>();
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                // HashSet.Add is true only for a new name, so each prefab is reported once, all in
                // one comma-joined message.
                if (HasLook(item) && Wardrobe.Add(item.m_dropPrefab.name))
                    added.Add(item.m_dropPrefab.name);
            }
            if (added.Count > 0)
                Client.Send("tm_seen", w => w.Write(string.Join(",", added)));
            // Each scan also re-syncs the cape marks, tint keys and crest.
            CapeMark(p);
            TintMark(p);
            MenuCrest(p);
        }

        private static void MenuCrest(Player p)
        {
            if (p.m_customData == null) return;
            // Writes the crest only for a non-guest member once crests are loaded; it is removed
            // only when the client is ready and has no guild, and other states leave the entry as
            // it is.
            if (Client.MyGuild != null && !Client.GuestOnly && Client.CrestsLoaded)
            {
                p.m_customData[ProfileCrest] = Client.CrestOf(Client.MyGuild.id);
                return;
            }
            if (Client.Ready && Client.View != null && Client.MyGuild == null)
                p.m_customData.Remove(ProfileCrest);
        }

        internal static string ShoulderLook(Player p) =>
            p == null ? null : ShownLook(ShoulderRef(p));

        /// <summary>
        /// Order matches TintSlots; each hand falls back to its hidden item when nothing is held.
        /// </summary>
        internal static ItemDrop.ItemData[] SlotItems(Player p) => new ItemDrop.ItemData[] {
            HelmetRef(p), ChestRef(p), LegsRef(p), ShoulderRef(p), UtilityRef(p),
            RightRef(p) ?? HiddenRightRef(p), LeftRef(p) ?? HiddenLeftRef(p),
        };

        internal static void TintMark(Player p)
        {
            ZDO zdo = p.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            ItemDrop.ItemData[] items = SlotItems(p);
            for (int i = 0; i < TintSlots.Length; i++)
            {
                string hex = TintEnabled ? (TintOf(items[i]) ?? "") : "";
                // Writes only a changed value, so repeated scans send no ZDO updates.
                if (zdo.GetString(ZdoTint + TintSlots[i], "") != hex)
                    zdo.Set(ZdoTint + TintSlots[i], hex);
            }
        }

        internal static void BuyTint(ItemDrop.ItemData item, string hex)
        {
            // The bag share is taken locally before the server replies; a new request overwrites
            // the pending tint.
            if (!Client.SplitPayment(Client.TintCost, out long fromBag))
            {
                Client.Show(Translations.Get("msg_no_funds"));
                return;
            }
            Client.TakeFromBag(fromBag);
            _pendingTintItem = item;
            _pendingTint = hex;
            Client.Send("tm_tint", w =>
            {
                w.Write(hex);
                w.Write(fromBag);
            });
        }

        internal static void TintConfirmed(string hex)
        {
            ItemDrop.ItemData item = _pendingTintItem;
            // A reply for another tint leaves the pending request in place.
            if (hex != _pendingTint) return;
            // Cleared next, so one matching reply settles one request whether or not it is accepted below.
            _pendingTintItem = null;
            Player p = Player.m_localPlayer;
            // The item must still be in the inventory.
            if (item == null || p == null || !p.GetInventory().ContainsItem(item)) return;
            SetTint(item, hex);
            Client.Show(Translations.Get("msg_tint_done"));
        }

        internal static void ClearTint(ItemDrop.ItemData item)
        {
            SetTint(item, null);
        }

        /// <summary>
        /// An empty or null hex removes the key; unlike Set, no redraw is made, only the ZDO tint
        /// keys are re-synced.
        /// </summary>
        private static void SetTint(ItemDrop.ItemData item, string hex)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(hex)) item.m_customData.Remove(TintKey);
            else item.m_customData[TintKey] = hex;
            Player p = Player.m_localPlayer;
            if (p != null) TintMark(p);
            Client.Version++;
        }

        internal static void CapeMark(Player p)
        {
            ZDO zdo = p.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            // ShownLook counts a preview, so previewing a guild cape sets the guild id.
            string shown = ShownLook(ShoulderRef(p));
            string guild = IsGuildCape(shown) && Client.MyGuild != null && !Client.GuestOnly
                ? Client.MyGuild.id : "";
            if (zdo.GetString(ZdoCape, "") != guild) zdo.Set(ZdoCape, guild);
            // The mage hood rides the cape; a change makes the helmet rebuild.
            bool worn = HasMageHood(shown);
            if (zdo.GetBool(ZdoMageHood, false) != worn)
            {
                zdo.Set(ZdoMageHood, worn);
                ResetHelmet(p.GetComponent<VisEquipment>());
            }
        }

        internal static void Buy(ItemDrop.ItemData item, string look)
        {
            // One request per item and look within five seconds.
            if (_pendingItem == item && _pendingLook == look && Time.time - _pendingAt < 5f) return;
            if (!Client.SplitPayment(Client.TransmogCost, out long fromBag))
            {
                Client.Show(Translations.Get("msg_no_funds"));
                return;
            }
            // Payment is taken before the request is recorded and sent.
            Client.TakeFromBag(fromBag);
            _pendingItem = item;
            _pendingLook = look;
            _pendingAt = Time.time;
            Client.Send("tm_apply", w => { w.Write(look); w.Write(fromBag); });
        }

        internal static void Confirmed(string look)
        {
            ItemDrop.ItemData item = _pendingItem;
            // A reply for another look leaves the pending request in place.
            if (look != _pendingLook) return;
            // Cleared next, so one matching reply settles one request, accepted or not.
            _pendingItem = null;
            Player p = Player.m_localPlayer;
            if (item == null || p == null || !p.GetInventory().ContainsItem(item)) return;
            Set(item, look);
            Client.Show(Translations.Get("msg_tm_done"));
        }

        /// <summary>
        /// Removing the look key and redrawing shows the item's own visual again.
        /// </summary>
        internal static void Clear(ItemDrop.ItemData item)
        {
            Set(item, null);
        }

        // Only armour slots may be drawn as nothing.
        internal static bool CanHide(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_dropPrefab == null) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility: return true;
            }
            return false;
        }

        /// <summary>
        /// Items that cannot be hidden are ignored without a message.
        /// </summary>
        internal static void Hide(ItemDrop.ItemData item)
        {
            if (CanHide(item)) Set(item, Hidden);
        }

        /// <summary>
        /// Creates customData if absent; an empty or null look removes the key.
        /// </summary>
        private static void Set(ItemDrop.ItemData item, string look)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(look)) item.m_customData.Remove(Key);
            else item.m_customData[Key] = look;
            Refresh();
        }

        // Forget the cached helmet hash so the next update rebuilds the helmet.
        internal static void ResetHelmet(VisEquipment vis)
        {
            if (vis != null) CurrentHelmet(vis) = -1;
        }

        /// <summary>
        /// If no redraw happens (no local player, no VisEquipment, or SetupVisEquipment not found),
        /// the tint keys and Client.Version are left untouched.
        /// </summary>
        internal static void Refresh()
        {
            Player p = Player.m_localPlayer;
            if (!Redraw(p)) return;
            TintMark(p);
            Client.Version++;
        }

        private static bool Redraw(Player p)
        {
            var vis = p != null ? p.GetComponent<VisEquipment>() : null;
            if (vis == null || SetupVis == null) return false;
            // Running the game's own setup fires TransmogVisPatch.Postfix, which swaps each slot
            // for its shown look.
            SetupVis.Invoke(p, new object[] { vis, false });
            CapeMark(p);
            return true;
        }

        internal static string ShownLook(ItemDrop.ItemData item)
        {
            // The preview overrides only the previewed item, and only while PreviewLook is set;
            // otherwise the stored look applies.
            return item != null && item == PreviewItem && PreviewLook != null
                ? PreviewLook : LookOf(item);
        }

        /// <summary>
        /// Preview state, set by Preview and cleared by Reset or ClearPreview.
        /// </summary>
        internal static ItemDrop.ItemData PreviewItem;
        internal static string PreviewLook;
        internal static string PreviewTint;

        // The tint slot of the previewed item.
        internal static string PreviewSlot(Player p)
        {
            // Null when nothing with a tint is previewed, or when the previewed item is not in a
            // slot.
            if (PreviewItem == null || PreviewTint == null) return null;
            int i = Array.IndexOf(SlotItems(p), PreviewItem);
            return i >= 0 ? TintSlots[i] : null;
        }

        internal static void Preview(ItemDrop.ItemData item, string look, string tint)
        {
            // Redraws when the look changes, or when the item changes while a look is previewed; a
            // tint-only change keeps the redraw off but still kicks the crest painter.
            bool redraw = PreviewLook != look ||
                          (PreviewItem != item && PreviewLook != null);
            PreviewItem = item;
            PreviewLook = look;
            PreviewTint = tint;
            if (redraw) Redraw(Player.m_localPlayer);
            CrestPainter.Kick();
        }

        internal static void ClearPreview()
        {
            // Skips the call when nothing is previewed; otherwise Preview redraws only if a look
            // was shown.
            if (PreviewItem != null || PreviewLook != null || PreviewTint != null)
                Preview(null, null, null);
        }

        // The item hash a look draws with.
        internal static int HashOf(string look)
        {
            // Hidden draws nothing with hash 0. "@guildcape:CapeLox" gives the hash of "CapeLox"
            // with no guild or as a guest, and the guild's mirrored cape otherwise.
            if (look == Hidden) return 0;
            // A hood look draws the cape named after the prefix.
            if (IsHoodLook(look))
                return StringExtensionMethods.GetStableHashCode(HoodCapeOf(look));
            if (IsGuildCape(look))
            {
                if (Client.MyGuild == null || Client.GuestOnly)
                    return StringExtensionMethods.GetStableHashCode(CapeBaseOf(look));
                return GuildCapeMirror.HashOf(CapeBaseOf(look));
            }
            return StringExtensionMethods.GetStableHashCode(look);
        }

        /// <summary>
        /// Accessors into Humanoid's private slot fields, shared by SlotItems, CapeMark and
        /// ShoulderLook.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegsRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        /// <summary>
        /// Redraw checks this for null before invoking it.
        /// </summary>
        private static readonly MethodInfo SetupVis =
            AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
        /// <summary>
        /// ResetHelmet writes -1 here, so the cached hash no longer matches the helmet.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> CurrentHelmet =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
    }
}
