/*
 * Travel destinations and their JSON round trip. Write turns a list into a TravelFile string, and
 * Parse reads one back, with empty text standing for an empty list in both directions.
 */
using System;
using System.Collections.Generic;

namespace ValheimNPCs
{
    // A place the travel post takes you. Either a post already placed, or coordinates.
    [Serializable]
    public class TravelDest
    {
        public string name = "";
        public string npc = "";
        public float x, y, z, rot;
        public long price;

        /// <summary>
        /// A destination counts as an NPC one whenever npc is non-empty; its coordinates are still
        /// present but unused by this check.
        /// </summary>
        internal bool IsNpc { get { return !string.IsNullOrEmpty(npc); } }
    }

    [Serializable]
    public class TravelFile
    {
        public List<TravelDest> dests = new List<TravelDest>();
    }

    internal static class TravelRules
    {
        /// <summary>
        /// Every failure ends in an empty list: null or empty text, a null file or list, and any
        /// exception thrown while deserializing. Null entries in the list are dropped.
        /// </summary>
        internal static List<TravelDest> Parse(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return new List<TravelDest>();
            }
            try
            {
                TravelFile file = Json.Deserialize<TravelFile>(json);
                return file == null || file.dests == null
                    ? new List<TravelDest>()
                    : file.dests.FindAll(delegate (TravelDest d) { return d != null; });
            }
            catch
            {
                return new List<TravelDest>();
            }
        }

        internal static string Write(List<TravelDest> list)
        {
            // A null or empty list writes "", which Parse reads back as an empty list.
            return list == null || list.Count == 0
                ? ""
                : Json.Serialize(new TravelFile { dests = list }, false);
        }
    }
}
