/*
 * Serializable shop and order data: ShopItem describes what an NPC sells, ShopState holds the
 * changing stock and price history for one npc and prefab pair, and ShopView and ShopViewItem are
 * the combined shape sent for display. PlayerOrder and OrderFile hold standing player requests,
 * and ShopFileData wraps the list of shop states.
 */
using System;
using System.Collections.Generic;

namespace ValheimNPCs
{
    // One way an NPC sells you something.
    [Serializable]
    public class ShopItem
    {
        public string prefab = "";
        public int quality = 1;
        public long buy;
        public long sell;
        public int stock;
        public int restock = 1;
        /// <summary>
        /// Restock timing is a float count of minutes, 30 by default, while restock defaults to 1
        /// unit.
        /// </summary>
        public float restockMinutes = 30f;
        public string requires = "";
    }

    [Serializable]
    public class ShopState
    {
        /// <summary>
        /// A state record is keyed by the pair of npc and prefab, with no single id field.
        /// </summary>
        public string npc = "";
        public string prefab = "";
        /// <summary>
        /// Starts at -1 rather than 0, so an untouched record can be told apart from one whose
        /// stock has run out.
        /// </summary>
        public int stock = -1;
        public long lastRestock;
        public List<long> history = new List<long>();
        public long lastHistory;
    }

    [Serializable]
    public class ShopViewItem
    {
        public string prefab = "";
        public int quality = 1;
        public long buy;
        public long sell;
        public int stock;
        public int maxStock;
        /// <summary>
        /// sale and locked are separate flags, and unlock is a text field next to locked.
        /// </summary>
        public bool sale;
        public bool locked;
        public List<long> history = new List<long>();
        public string unlock = "";
    }

    [Serializable]
    public class ShopView
    {
        public string npc = "";
        public int salePercent;
        public bool showLocked = true;
        public List<ShopViewItem> items = new List<ShopViewItem>();
    }

    [Serializable]
    public class ShopFileData
    {
        public List<ShopState> shops = new List<ShopState>();
    }

    // A standing order: "whoever brings me this".
    [Serializable]
    public class PlayerOrder
    {
        public long id;
        public long ownerId;
        public string ownerName = "";
        public string prefab = "";
        public int amount = 1;
        public long reward;
        public string note = "";
        public long createdAt;
        /// <summary>
        /// Orders carry both createdAt and expiresAt as long timestamps, as Listing does.
        /// </summary>
        public long expiresAt;
    }

    [Serializable]
    public class OrderFile
    {
        public List<PlayerOrder> orders = new List<PlayerOrder>();
    }
}
