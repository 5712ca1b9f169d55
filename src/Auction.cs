/*
 * Holds the expiry sentinel and serializable records for auction listings, placed quest-giver NPCs
 * and NPC templates, plus WorldData, which gathers players, guilds, listings, NPCs, events,
 * territories, shops, orders, wars and hunts in one object. Expiry.IsNever is a plain threshold
 * test, and NpcInfo.QuestIds is the only parsing step, turning a comma-separated string into a
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimNPCs
{
    public static class Expiry
    {
        // Anything at or past this humanises as "never".
        public const long Never = 9000000000000L;

        /// <summary>
        /// The test is &gt;= rather than ==, so any later timestamp such as Never + 1 also counts
        /// as never.
        /// </summary>
        public static bool IsNever(long expiresAt)
        {
            return expiresAt >= Never;
        }
    }

    [Serializable]
    public class Listing
    {
        public long id;
        public long sellerId;
        public string sellerName = "";
        public string item = "";
        public string prefab = "";
        public string itemName = "";
        public int stack = 1;
        public int quality = 1;
        public long price;
        /// <summary>
        /// Compared against Expiry.Never by IsNever; a value at or past that constant means no
        /// expiry.
        /// </summary>
        public long expiresAt;
    }

    [Serializable]
    public class WorldData
    {
        /// <summary>
        /// nextId starts at 1, so 0 never appears as an id taken from this counter.
        /// </summary>
        public long nextId = 1;
        public List<PlayerData> players = new List<PlayerData>();
        public List<GuildData> guilds = new List<GuildData>();
        public List<Listing> listings = new List<Listing>();
        public List<NpcInfo> npcs = new List<NpcInfo>();
        public EventFile events = new EventFile();
        public List<TerritoryData> territories = new List<TerritoryData>();
        public List<ShopState> shops = new List<ShopState>();
        public List<PlayerOrder> orders = new List<PlayerOrder>();
        public List<GuildWar> wars = new List<GuildWar>();
        public List<Hunt> hunts = new List<Hunt>();
    }

    // A quest giver the admins placed.
    [Serializable]
    public class NpcInfo
    {
        public string uid = "";
        public string name = "";
        public float x, y, z, rot;
        public int function;
        public string quests = "";     // comma separated ids
        public string dialog = "";
        public string access = "";
        public string look = "";
        public string travel = "";

        /// <summary>
        /// Null quests yields an empty list. Empty pieces are dropped before trimming, so
        /// whitespace-only pieces survive as empty strings: " a, ,b," splits into " a", " ", "b"
        /// and then becomes "a", "", "b".
        /// </summary>
        internal List<string> QuestIds
        {
            get
            {
                return (quests ?? "").Split(new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries).Select(delegate (string q) { return q.Trim(); }).ToList();
            }
        }
    }

    // The posts administrators can place around the world.
    [Serializable]
    public class NpcTemplate
    {
        public string id = "";
        public string name = "";
        public int function;
        public string dialog = "";
        public string access = "";
        public string quests = "";
        public string look = "";
        public string travel = "";
        public string icon = "";
    }

    [Serializable]
    public class TemplateFile
    {
        public List<NpcTemplate> templates = new List<NpcTemplate>();
    }
}
