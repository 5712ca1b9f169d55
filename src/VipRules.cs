using System;
using System.Collections.Generic;
using System.Linq;
// Rules for VIP: level parse, perks, the kit, the prices and the packs.
namespace ValheimNPCs
{
    internal static class VipRules
    {
        // "бронза:500,серебро:1000,золото:1500" -> levels; slots - the number after the colon.
        internal static List<VipLevel> ParseLevels(string config)
        {
            List<VipLevel> levels = new List<VipLevel>();
            foreach (string part in (config ?? "").Split(','))
            {
                string[] kv = part.Split(':');
                // Empty parts, such as from a trailing comma, are skipped. A name with no number,
                // or with a bad number, gets 0 slots, and negative slots become 0.
                if (kv[0].Trim().Length == 0)
                {
                    continue;
                }

                int slots;
                levels.Add(new VipLevel { Name = kv[0].Trim(), Slots = kv.Length > 1 && int.TryParse(kv[1].Trim(), out slots) ? Math.Max(0, slots) : 0 });
            }

            // There is always at least one level, so Slots and KitOf can index level 1.
            if (levels.Count == 0)
            {
                levels.Add(new VipLevel { Name = "VIP" });
            }

            return levels;
        }

        // A description of each level for showing in Pixie: one config - "2:text|3:text" (1-based level).
        internal static void ParseDescriptions(List<VipLevel> levels, string config)
        {
            foreach (string part in (config ?? "").Split('|'))
            {
                int colon = part.IndexOf(':');
                int idx;
                // Only the first colon splits, so the text may contain colons. Indexes outside
                // 1..Count are ignored, and a later entry for the same level overwrites an earlier
                // one.
                if (colon > 0 && int.TryParse(part.Substring(0, colon).Trim(), out idx) && idx >= 1 && idx <= levels.Count)
                {
                    string desc = part.Substring(colon + 1).Trim();
                    if (desc.Length > 0)
                    {
                        levels[idx - 1].Desc = desc;
                    }
                }
            }
        }

        // The perks of each level from the comma-separated configs: the i-th value goes to the i-th level,
        // with fewer values the last one is repeated.
        internal static void ParsePerks(List<VipLevel> levels)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                VipLevel v = levels[i];
                v.ShopOff = Pct(PerLevel(Plugin.VipShopOff.Value, i, ','));
                v.AucTax = Pct(PerLevel(Plugin.VipAucTax.Value, i, ','));
                v.Listings = Int(PerLevel(Plugin.VipListings.Value, i, ','));
                v.Quests = Int(PerLevel(Plugin.VipQuests.Value, i, ','));
                v.Upkeep = Pct(PerLevel(Plugin.VipUpkeep.Value, i, ','));
                v.MailFree = Int(PerLevel(Plugin.VipMailFree.Value, i, ',')) > 0;
                v.Orders = Int(PerLevel(Plugin.VipOrders.Value, i, ','));
                // The reward perk is capped at 1000.
                v.Reward = Math.Min(1000, Int(PerLevel(Plugin.VipReward.Value, i, ',')));
                v.Travel = Pct(PerLevel(Plugin.VipTravel.Value, i, ','));
                v.NameStyle = Int(PerLevel(Plugin.VipNameStyle.Value, i, ',')) > 0;
                // The name style perk always brings the own color perk with it.
                v.OwnColor = v.NameStyle || Int(PerLevel(Plugin.VipOwnColor.Value, i, ',')) > 0;
                v.VaultOre = Int(PerLevel(Plugin.VipVaultOre.Value, i, ',')) > 0;
                // Kits are split per level by '|' because each kit lists its items with commas.
                v.Kit = PerLevel(Plugin.VipKit.Value, i, '|').Trim();
            }
        }

        private static string PerLevel(string config, int i, char sep)
        {
            string[] parts = (config ?? "").Split(sep);
            // With "10,20", level index 0 gets "10", and every index from 1 up gets "20".
            return parts.Length == 0 ? "" : parts[Math.Min(i, parts.Length - 1)].Trim();
        }

        /// <summary>
        /// Negative values and non-numbers read as 0. Pct also caps at 100.
        /// </summary>
        private static int Int(string s) { int v; return int.TryParse(s, out v) ? Math.Max(0, v) : 0; }
        private static int Pct(string s) { return Math.Min(100, Int(s)); }

        // Items of the level's kit not yet handed out (taken is the level whose kit the player already collected).
        internal static List<string> KitMissing(List<VipLevel> levels, int level, int taken)
        {
            List<string> now = KitOf(levels, level);
            if (taken <= 0)
            {
                return now;
            }

            List<string> had = KitOf(levels, taken);
            // Items are compared ignoring case, so an upgrade hands out only the difference. From
            // kit "Sword,Shield" to "Sword,Axe", only Axe is handed out.
            return now.Where(p => !had.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        private static List<string> KitOf(List<VipLevel> levels, int level)
        {
            if (levels.Count == 0 || level < 1)
            {
                return new List<string>();
            }

            // A level above the count uses the last level's kit.
            return (levels[Math.Min(level, levels.Count) - 1].Kit ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        // Price with a percent discount. 0 - no discount.
        internal static long Off(long price, int percent)
        {
            // Integer division rounds the discount down: 999 at 15% gives 999 - 149 = 850.
            return percent > 0 ? price - price * Math.Min(100, percent) / 100 : price;
        }

        // Lot income tax: server tax, reduced by the VIP perk.
        internal static int Tax(int saleTax, VipLevel vip)
        {
            // Server tax is clamped to 0..90 and then cut by the perk percent, truncated: 15 with
            // a perk of 50 gives 7.
            return Math.Max(0, Math.Min(90, saleTax)) * (100 - (vip != null ? vip.AucTax : 0)) / 100;
        }

        // Packs from the config, comma-separated: "дни:цена" (level 1) or "уровень:дни:цена".
        internal static List<VipPack> ParsePacks(string config, int maxLevel)
        {
            List<VipPack> list = new List<VipPack>();
            foreach (string part in (config ?? "").Split(','))
            {
                string[] kv = part.Split(':').Select(x => x.Trim()).ToArray();
                int a, b; long pr;
                // The days must be above 0. A price of 0 is allowed. Malformed entries are
                // dropped.
                if (kv.Length == 2 && int.TryParse(kv[0], out a) && long.TryParse(kv[1], out pr) && a > 0 && pr >= 0)
                {
                    list.Add(new VipPack { Level = 1, Days = a, Price = pr });
                }
                else if (kv.Length >= 3 && int.TryParse(kv[0], out a) && int.TryParse(kv[1], out b) && long.TryParse(kv[2], out pr) && b > 0 && pr >= 0)
                {
                    // The level is clamped into 1..maxLevel, and parts after the third are
                    // ignored.
                    list.Add(new VipPack { Level = Math.Max(1, Math.Min(maxLevel, a)), Days = b, Price = pr });
                }
            }

            return list;
        }

        // Conversion: the seconds left, scaled by the ratio of the cheapest per-day prices of the two levels.
        // Toward a pricier level the time shrinks; toward a cheaper one it never grows.
        internal static long ConvertLeft(List<VipPack> packs, int from, int to, long seconds)
        {
            double p1 = DayPrice(packs, from), p2 = DayPrice(packs, to);
            // With level 1 at 10 per day and level 2 at 20 per day, going 1 to 2 halves the
            // seconds, while going 2 to 1 keeps them (the ratio 2 is capped to 1). If either level
            // has no pack, the seconds stay unchanged.
            return (p1 > 0 && p2 > 0) ? (long)(seconds * Math.Min(1.0, p1 / p2)) : seconds;
        }

        private static double DayPrice(List<VipPack> packs, int level)
        {
            var offers = packs.Where(p => p.Level == level && p.Days > 0).ToList();
            // This is the cheapest rate of the level: 7 days for 70 and 30 days for 240 give
            // min(10, 8) = 8.
            return offers.Count == 0 ? 0 : offers.Min(p => (double)p.Price / p.Days);
        }

        internal static string LevelName(List<VipLevel> levels, int level)
        {
            return level >= 1 && level <= levels.Count ? levels[level - 1].Name : "VIP";
        }

        internal static int Slots(List<VipLevel> levels, bool vip, int level)
        {
            // A level above the count uses the last level's slots.
            return vip && level >= 1 ? levels[Math.Min(level, levels.Count) - 1].Slots : 0;
        }
    }
}
