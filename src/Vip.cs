/*
 * Data for VIP levels, purchase packs and personal or guild vault storage. VipLevel and VipPack
 * are not marked Serializable, while VaultSlot and VaultView are.
 */
using System;
using System.Collections.Generic;

namespace ValheimNPCs
{
    // Everything a VIP level buys.
    public class VipLevel
    {
        /// <summary>
        /// The int fields are separate per-level amounts; the bool fields switch single features on
        /// or off.
        /// </summary>
        public string Name = "";
        public string Desc = "";
        public int Slots;
        public string Kit = "";
        public int ShopOff;
        public int AucTax;
        public int Listings;
        public int Quests;
        public int Upkeep;
        public int Orders;
        public bool MailFree;
        public bool OwnColor;
        public bool NameStyle;
        public int Reward;
        public int Travel;
        public bool VaultOre;
    }

    [Serializable]
    public class VaultSlot
    {
        /// <summary>
        /// slot is an explicit index, so a vault list can hold gaps rather than rely on list order.
        /// </summary>
        public int slot;
        public string prefab = "";
        public int quality = 1;
        public int stack = 1;
        public int maxStack = 1;
        public string item = "";      // flattened for display
    }

    [Serializable]
    public class VaultView
    {
        /// <summary>
        /// One view shape serves both vault kinds, with guild telling them apart.
        /// </summary>
        public bool guild;
        public int size;
        public List<VaultSlot> slots = new List<VaultSlot>();
    }

    public class VipPack
    {
        public int Level;
        public int Days;
        public long Price;
    }
}
