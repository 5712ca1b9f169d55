/*
 * Serializable bounty records and the HuntFile list that holds them. Count reads count but never
 * goes below 1.
 */
using System;
using System.Collections.Generic;

namespace ValheimNPCs
{
    // A bounty.
    [Serializable]
    public class Hunt
    {
        public string id = "";
        public string prefab = "";
        public int level = 1;
        public float x, y, z;
        public long reward;
        public long startedAt;
        public long endsAt;
        public string killerName = "";
        public bool done;
        public bool spawned;
        public long xpMin, xpMax;
        public int hp, dmg, def;
        public int count = 1;
        public List<int> killed = new List<int>();
        public int mmoLevel = -1;
        public float scale = 1f;
        /// <summary>
        /// Clamps to at least 1, so a count of 0 or -3 reads as 1, while 4 stays 4.
        /// </summary>
        internal int Count { get { return Math.Max(1, count); } }
    }

    [Serializable]
    public class HuntFile
    {
        public List<Hunt> hunts = new List<Hunt>();
    }
}
