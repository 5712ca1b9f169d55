/*
 * Serializable records for claimed areas: each TerritoryData carries its position, radius, flags,
 * permission masks, per-player access list and guild ids, and TerritoryFile wraps the list.
 * TerritorySize and TerritoryLevel are not marked Serializable and hold price, upkeep and radius
 * figures for sizes and upgrade levels.
 */
using System;
using System.Collections.Generic;

namespace ValheimNPCs
{
    // A claimed area.
    [Serializable]
    public class TerritoryData
    {
        public string id = "";
        public string name = "";
        public long ownerId;
        public string ownerName = "";
        public bool placed;
        public float x, y, z;
        public string size = "";
        /// <summary>
        /// radius defaults to 20 while baseRadius defaults to 0, so the two differ until something
        /// sets baseRadius.
        /// </summary>
        public float radius = 20f;
        public long createdAt;
        public long paidUntil;
        public bool free;
        public bool adminZone;
        public bool noPvp;
        public bool noDome;
        public bool breakable;
        public bool freeFuel;
        /// <summary>
        /// Permissions are stored as int values, for guild members and the public here, and per
        /// player in TerritoryAccess.perms.
        /// </summary>
        public int guildPerms;
        public int publicPerms;
        public bool overdue;
        public bool notified;
        public float baseRadius;
        public List<TerritoryAccess> players = new List<TerritoryAccess>();
        public List<string> seeds = new List<string>();
        public int level = 1;
        /// <summary>
        /// Guild ids are stored as longs here, while GuildData.id is a string.
        /// </summary>
        public List<long> guildIds = new List<long>();
    }

    [Serializable]
    public class TerritoryAccess
    {
        public long id;
        public string name = "";
        public int perms;
    }

    [Serializable]
    public class TerritoryFile
    {
        public List<TerritoryData> territories = new List<TerritoryData>();
    }

    public class TerritorySize
    {
        public string Name = "";
        public float Radius;
        public long Price;
        public long Upkeep;
    }

    public class TerritoryLevel
    {
        public int Level;
        public long Price;
        public float RadiusBonus;
        /// <summary>
        /// UpkeepCut is a float and Price a long, unlike the int fields in VipLevel.
        /// </summary>
        public float UpkeepCut;
    }
}
