/*
 * Serializable war records between two guilds, each with scores, stakes, allies, mercenaries,
 * capture points, banners and peace terms, with WarFile as the list wrapper. Sides are coded 1 for
 * attacker and 2 for defender, as in WarPoint.owner. Normalize replaces null lists, and null
 * peaceFrom, with empty ones so the side and membership checks below can read them directly.
 */
using System;
using System.Collections.Generic;

namespace ValheimNPCs
{
    // A guild dispute.
    [Serializable]
    public class GuildWar
    {
        public string id = "";
        public string attackerId = "";
        public string attackerName = "";
        public string defenderId = "";
        public string defenderName = "";
        public int attackerScore;
        public int defenderScore;
        public long startedAt;
        public long endsAt;
        public List<long> victims = new List<long>();
        public string winnerId = "";
        public long pot;
        public long attackerStake;
        public long defenderStake;
        public long attackerGain;
        public long defenderGain;
        public float zoneX, zoneZ, zoneRadius;
        public bool done;
        public int attackerKills;
        public int defenderKills;
        public long prepUntil;
        public bool live;
        public List<long> attackerMembers = new List<long>();
        public List<long> defenderMembers = new List<long>();
        public List<WarPoint> points = new List<WarPoint>();
        public List<string> attackerAllies = new List<string>();
        public List<string> defenderAllies = new List<string>();
        public List<string> attackerAllyNames = new List<string>();
        public List<string> defenderAllyNames = new List<string>();
        public List<WarMerc> mercs = new List<WarMerc>();
        public float aBannerX, aBannerZ, dBannerX, dBannerZ;
        public long aBannerDown, dBannerDown;   // 0 standing, otherwise when it fell
        public string peaceFrom = "";            // who is offering, "" when nobody is
        public long peaceAmount;
        public bool peace;                        // a truce, not a surrender
        public float aCapture, dCapture;

        internal bool Involves(string guildId)
        {
            // Only the two main guild ids count here; allies are not included, unlike in
            // SideOfGuild.
            return !string.IsNullOrEmpty(guildId) && (attackerId == guildId || defenderId == guildId);
        }

        internal int SideOfGuild(string guildId)
        {
            // Null or empty ids give 0. The attacker side, including its allies, is checked first,
            // so a guild listed on both sides returns 1.
            if (string.IsNullOrEmpty(guildId))
            {
                return 0;
            }
            if (attackerId == guildId || (attackerAllies != null && attackerAllies.Contains(guildId)))
            {
                return 1;
            }
            return defenderId == guildId || (defenderAllies != null && defenderAllies.Contains(guildId))
                ? 2
                : 0;
        }

        /// <summary>
        /// Any side other than 1, including 0, returns the defender's name.
        /// </summary>
        internal string SideName(int side) { return side == 1 ? attackerName : defenderName; }

        internal void Normalize()
        {
            // Only the list fields and peaceFrom are repaired; the other string fields keep
            // whatever value they have, null included.
            if (victims == null) victims = new List<long>();
            if (points == null) points = new List<WarPoint>();
            if (attackerAllies == null) attackerAllies = new List<string>();
            if (defenderAllies == null) defenderAllies = new List<string>();
            if (attackerAllyNames == null) attackerAllyNames = new List<string>();
            if (defenderAllyNames == null) defenderAllyNames = new List<string>();
            if (mercs == null) mercs = new List<WarMerc>();
            if (attackerMembers == null) attackerMembers = new List<long>();
            if (defenderMembers == null) defenderMembers = new List<long>();
            if (peaceFrom == null) peaceFrom = "";
        }

        internal string EnemyOf(string guildId)
        {
            // Returns the defender for the attacker id and the attacker for any other id, so an
            // unrelated guild id also yields attackerId.
            return attackerId == guildId ? defenderId : attackerId;
        }

        internal bool InZone(float x, float z)
        {
            // A radius of 0 or less means no zone limit. Otherwise squared distances are compared:
            // with a zone at (0, 0) and radius 10, the point (6, 8) gives 100 <= 100 and counts as
            // inside.
            return zoneRadius <= 0f || ((x - zoneX) * (x - zoneX) + (z - zoneZ) * (z - zoneZ)) <= zoneRadius * zoneRadius;
        }
    }

    [Serializable]
    public class WarFile
    {
        public List<GuildWar> wars = new List<GuildWar>();
    }

    [Serializable]
    public class WarPoint
    {
        public float x;
        public float z;
        public int owner;     // 0 none, 1 attacker, 2 defender
    }

    // A member the guild hired for the fight.
    [Serializable]
    public class WarMerc
    {
        public long id;
        public string name = "";
        public int side;
    }
}
