/*
 * Holds the territory rules that need no game scene: parsing size and level lists from
 * comma-separated config, computing radius and upkeep for a level, flat circle tests, and
 * combining permission bits. Permissions are single-bit flags OR-ed into an int, and Everything is
 * the union of AllPerms. ParseLevels returns levels sorted by number, and Next and Current depend
 * on that order to pick the first higher level and the last reached one. Every geometry test
 * ignores height and skips unplaced territories.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

// Pure territory rules: config parsing, level perks, geometry and permissions. No game scene is needed here.
namespace ValheimNPCs
{
    internal static class TerritoryRules
    {
        /// <summary>
        /// Each permission is a distinct bit, so sets combine with | and are tested with &amp;; the
        /// 17 flags fill bits 0 to 16.
        /// </summary>
        internal const int PBuild = 1 << 0, PTerrain = 1 << 1, PPlant = 1 << 2, PChest = 1 << 3, PDoor = 1 << 4,
            PUse = 1 << 5, PPickup = 1 << 6, PRemove = 1 << 7,
            PDamage = 1 << 8, PHarvest = 1 << 9, PCraft = 1 << 10, PBed = 1 << 11, PPortal = 1 << 12, PDecor = 1 << 13,
            PDrop = 1 << 14, PGather = 1 << 15, PAnimals = 1 << 16;

        // Every permission, in the order they are listed.
        internal static readonly int[] AllPerms = { PBuild, PRemove, PDamage, PTerrain, PGather,
            PPlant, PHarvest, PChest, PDoor, PCraft, PUse, PBed, PPortal, PDecor, PPickup, PDrop, PAnimals };

        /// <summary>
        /// Recomputed on every access; with bits 0 to 16 set it equals 131071.
        /// </summary>
        internal static int Everything { get { return AllPerms.Aggregate(0, (a, b) => a | b); } }

        /// <summary>
        /// Keyed by the bit's numeric value, e.g. PChest (8) gives "tperm_8".
        /// </summary>
        internal static string PermKey(int perm) { return "tperm_" + perm; }

        /// <summary>
        /// Entries are name:radius:price with optional upkeep. Entries with fewer than three
        /// fields, a bad or non-positive radius, or a bad price are skipped, and negative price or
        /// upkeep becomes 0. Example: "Small:20:500:10" gives radius 20, price 500 and upkeep 10.
        /// </summary>
        internal static List<TerritorySize> ParseSizes(string config)
        {
            var list = new List<TerritorySize>();
            foreach (string part in (config ?? "").Split(','))
            {
                string[] p = part.Split(':');
                if (p.Length < 3 || !float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float r)
                    || r <= 0 || !long.TryParse(p[2].Trim(), out long price)) continue;
                long up = p.Length > 3 && long.TryParse(p[3].Trim(), out long u) ? u : 0;
                list.Add(new TerritorySize { Name = p[0].Trim(), Radius = r, Price = Math.Max(0L, price), Upkeep = Math.Max(0L, up) });
            }
            return list;
        }

        /// <summary>
        /// Entries are level:price with optional radius bonus and upkeep cut, both in percent.
        /// Levels below 2 are skipped, the bonus is floored at 0 and the cut is clamped to 0–100.
        /// Example: "3:1000:25:10".
        /// </summary>
        internal static List<TerritoryLevel> ParseLevels(string config)
        {
            var list = new List<TerritoryLevel>();
            foreach (string part in (config ?? "").Split(','))
            {
                string[] p = part.Split(':');
                if (p.Length < 2 || !int.TryParse(p[0].Trim(), out int lvl) || lvl < 2
                    || !long.TryParse(p[1].Trim(), out long price)) continue;
                float bonus = p.Length > 2 && float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float b) ? b : 0f;
                float cut = p.Length > 3 && float.TryParse(p[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float c) ? c : 0f;
                list.Add(new TerritoryLevel { Level = lvl, Price = Math.Max(0L, price), RadiusBonus = Mathf.Max(0f, bonus), UpkeepCut = Mathf.Clamp(cut, 0f, 100f) });
            }
            return list.OrderBy(l => l.Level).ToList();
        }

        internal static TerritoryLevel Next(List<TerritoryLevel> levels, int current)
        {
            // A current level below 1 counts as 1; the result is null when no higher level exists.
            // Example: levels 2 and 3 with current 0 give level 2.
            return levels.FirstOrDefault(l => l.Level > System.Math.Max(1, current));
        }

        internal static TerritoryLevel Current(List<TerritoryLevel> levels, int current)
        {
            // Null below the lowest listed level, e.g. level 1, so no perk applies there.
            return levels.LastOrDefault(l => l.Level <= current);
        }

        internal static float RadiusAt(float baseRadius, List<TerritoryLevel> levels, int level)
        {
            // Example: base 20 with a 25% bonus gives 25; with no reached level the base is
            // unchanged.
            return baseRadius * (1f + (Current(levels, level)?.RadiusBonus ?? 0f) / 100f);
        }

        internal static long UpkeepAt(long upkeep, List<TerritoryLevel> levels, int level)
        {
            // Example: upkeep 10 with a 25% cut gives 7.5, which rounds to 8.
            return (long)System.Math.Round(upkeep * (1f - (Current(levels, level)?.UpkeepCut ?? 0f) / 100f));
        }

        internal static bool Inside(TerritoryData t, Vector3 pos)
        {
            if (!t.placed) return false;                                   // an unplaced tower has no claim anywhere
            float dx = pos.x - t.x, dz = pos.z - t.z;
            // A point exactly on the edge counts as inside.
            return dx * dx + dz * dz <= t.radius * t.radius;               // flat: build height is irrelevant
        }

        // Admin zones beat player ones, so organiser land stays protected even under a player claim.
        internal static TerritoryData At(IEnumerable<TerritoryData> all, Vector3 pos)
        {
            // An admin zone is returned at once; otherwise the first player territory in
            // enumeration order wins.
            TerritoryData hit = null;
            foreach (var t in all)
                if (Inside(t, pos))
                {
                    if (t.adminZone) return t;
                    if (hit == null) hit = t;
                }
            return hit;
        }

        // Placed territories whose edge lies within the given radius of the position.
        internal static IEnumerable<TerritoryData> Touching(IEnumerable<TerritoryData> all, Vector3 pos, float radius)
        {
            foreach (var t in all)
            {
                if (!t.placed) continue;
                float dx = pos.x - t.x, dz = pos.z - t.z;
                float reach = t.radius + radius;
                if (dx * dx + dz * dz <= reach * reach) yield return t;
            }
        }

        internal static bool Overlaps(IEnumerable<TerritoryData> all, float x, float z, float radius, string ignoreId)
        {
            foreach (var t in all)
            {
                // The territory whose id equals ignoreId is never tested.
                if (!t.placed || t.id == ignoreId) continue;
                float dx = x - t.x, dz = z - t.z, reach = radius + t.radius;
                // Strict comparison: circles whose edges only touch do not overlap.
                if (dx * dx + dz * dz < reach * reach) return true;
            }
            return false;
        }

        // No territory or an overdue one restricts nothing; the owner of a player territory may do everything.
        // Otherwise the public, per-player and guild permissions add up.
        internal static int PermsOf(TerritoryData t, long playerId)
        {
            // An overdue admin zone also restricts nothing.
            if (t == null || t.overdue) return Everything;
            // Owning an admin zone grants nothing extra; its owner goes through the same bits as
            // everyone else.
            if (!t.adminZone && t.ownerId == playerId) return Everything;
            int perms = t.publicPerms;
            var access = t.players.Find(x => x.id == playerId);
            if (access != null) perms |= access.perms;
            // Guild membership is looked up by the same player id.
            if (t.guildIds.Contains(playerId)) perms |= t.guildPerms;
            return perms;
        }

        // Empty means "anything"; otherwise an exact (case-insensitive) prefab name.
        internal static bool SeedAllowed(TerritoryData t, string prefab, string configDefault)
        {
            // A non-empty territory list replaces the config default entirely; the default drops
            // blank entries. Example: "Carrot, Turnip" allows "carrot".
            var list = t != null && t.seeds.Count > 0
                ? t.seeds
                : (configDefault ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            return list.Count == 0 || list.Any(s => string.Equals(s, prefab, StringComparison.OrdinalIgnoreCase));
        }
    }
}
