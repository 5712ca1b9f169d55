/*
 * Decides whether a circular claim at a flat x/z position would come too close to a point of
 * interest, and returns a Hit that names the first blocker found and its kind. Blocker widens the
 * claim radius by the configured gap and refreshes the ore and ignore word lists from config. It
 * then checks world locations and scans nearby sector objects only when no location matched. The
 * word lists and the per-prefab kind cache are static state shared by every call, and Refresh
 * empties the cache whenever either list text changes. Message and MessageKey turn a Hit's kind
 * into text or a translation key, and give null for no hit.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// A claim may not be placed near a generated world location, an ore deposit or a creature spawner.
// Built pieces, items and creatures never count.
namespace ValheimNPCs
{
    internal static class TerritoryPoi
    {
        /// <summary>
        /// Both config strings joined as Refresh last saw them; null until the first call, so the
        /// first Refresh always rebuilds the lists.
        /// </summary>
        private static string _words;

        /// <summary>
        /// Returns default (Kind.None, null Name) when the rule is off or nothing is near. Example:
        /// radius 20 and gap 30 search a reach of 50 around (x, z).
        /// </summary>
        internal static Hit Blocker(float x, float z, float radius)
        {
            float gap = Plugin.TerritoryPoiDistance.Value;                                 // a negative value turns this rule off
            if (gap < 0f) return default;

            Refresh();                                                                     // lists may change and gating must follow it

            // Height is zeroed because every distance test here uses only x and z.
            Vector3 centre = new Vector3(x, 0f, z);
            Hit hit = Location(centre, radius + gap);
            // When both kinds are near, a location is reported rather than an ore deposit or
            // spawner.
            return hit.Kind != Kind.None ? hit : Objects(centre, radius + gap);
        }

        private static void Refresh()
        {
            // The key joins both lists, so a change to either one triggers a rebuild.
            string key = Plugin.TerritoryOreWords.Value + "|" + Plugin.TerritoryPoiIgnore.Value;
            if (key == _words) return;                                                     // lists have not changed
            _words = key;
            _ore = Split(Plugin.TerritoryOreWords.Value);
            _ignore = Split(Plugin.TerritoryPoiIgnore.Value);
            KindByPrefab.Clear();                                                          // names may mean something different now
        }

        /// <summary>
        /// Trims and lowercases each entry and drops blank ones; null input gives an empty array.
        /// Example: " Copper, ,TIN " becomes ["copper", "tin"].
        /// </summary>
        private static string[] Split(string csv)
        {
            var words = new List<string>();
            foreach (string part in (csv ?? "").Split(','))
                if (part.Trim().Length > 0) words.Add(part.Trim().ToLowerInvariant());
            return words.ToArray();
        }

        /// <summary>
        /// Matches by substring and ignores case, since the words were lowercased in Split; an
        /// empty ignore list ignores nothing.
        /// </summary>
        private static bool Ignored(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            foreach (string word in _ignore)
                if (n.Contains(word)) return true;
            return false;
        }

        // Generated world locations: first the zone system's location instances, then the loaded Location components.
        private static Hit Location(Vector3 center, float reach)
        {
            var zone = ZoneSystem.instance;
            if (zone != null && zone.m_locationInstances != null)
            {
                foreach (ZoneSystem.LocationInstance instance in zone.m_locationInstances.Values)
                {
                    var location = instance.m_location;
                    if (location == null || Ignored(location.m_prefabName)) continue;
                    // Every location counts as at least 8 wide, so a tiny or zero exterior radius
                    // still gets a margin. Example: reach 50 and exterior radius 3 give 58.
                    float reachOf = reach + Mathf.Max(location.m_exteriorRadius, 8f);
                    var offset = new Vector2(instance.m_position.x - center.x, instance.m_position.z - center.z);
                    // Squared lengths are compared, so no square root is needed.
                    if (offset.sqrMagnitude < reachOf * reachOf)
                        return new Hit { Kind = Kind.Location, Name = location.m_prefabName };
                }
            }

            // If the value read is not an enumerable, such as null, the search ends with no hit.
            object found = Traverse.Create(typeof(Location)).Field("s_allLocations").GetValue();
            if (!(found is System.Collections.IEnumerable all)) return default;
            foreach (object entry in all)
            {
                var location = entry as Location;
                if (location == null) continue;
                // Here the name comes from the GameObject, while the instance list above uses
                // m_prefabName.
                string name = Utils.GetPrefabName(location.gameObject);
                if (Ignored(name)) continue;
                float reachOf = reach + Mathf.Max(location.m_exteriorRadius, 8f);
                Vector3 at = location.transform.position;
                var offset = new Vector2(at.x - center.x, at.z - center.z);
                if (offset.sqrMagnitude < reachOf * reachOf)
                    return new Hit { Kind = Kind.Location, Name = name };
            }
            return default;
        }

        // Nearby objects from the sector data: ore deposits and creature spawners.
        private static readonly Dictionary<int, Kind> KindByPrefab = new Dictionary<int, Kind>();
        /// <summary>
        /// Both lists are reused between calls and cleared before each search; only Near is read
        /// afterwards.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>();
        private static readonly List<ZDO> Far = new List<ZDO>();
        private static string[] _ore = new string[0];
        private static string[] _ignore = new string[0];

        private static Hit Objects(Vector3 center, float reach)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return default;     // no world scene loaded

            Near.Clear();
            // The reach is counted in steps of 64, rounded up, plus one. Example: reach 50 gives 2
            // and reach 130 gives 4.
            int zones = Mathf.CeilToInt(reach / 64f) + 1;
            Far.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center),
                new SimulationDistance(zones, 0, true), Near, Far);

            float reach2 = reach * reach;
            foreach (ZDO zdo in Near)
            {
                if (zdo == null || !zdo.IsValid()) continue;                // a sector can still list one that was removed
                Vector3 at = zdo.GetPosition();
                var offset = new Vector2(at.x - center.x, at.z - center.z);
                if (offset.sqrMagnitude >= reach2) continue;                // sectors are square; keep only the circle
                // The first match in Near's order is returned, which is not necessarily the
                // nearest one.
                Kind kind = KindOf(zdo.GetPrefab(), out string name);
                if (kind != Kind.None) return new Hit { Kind = kind, Name = name };
            }
            return default;
        }

        // The kind of each prefab is looked up once and cached.
        private static Kind KindOf(int hash, out string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            name = prefab != null ? prefab.name : "";
            if (KindByPrefab.TryGetValue(hash, out Kind known)) return known;

            Kind kind = Kind.None;
            // Pieces, items, characters and ignored names are rejected before any spawner or ore
            // test.
            if (prefab != null
                && prefab.GetComponent<Piece>() == null
                && prefab.GetComponent<ItemDrop>() == null
                && prefab.GetComponent<Character>() == null
                && !Ignored(name))
            {
                // The spawner test comes first, so a spawner whose name contains an ore word is
                // reported as a Spawner.
                if (prefab.GetComponent<SpawnArea>() != null || prefab.GetComponent<CreatureSpawner>() != null)
                    kind = Kind.Spawner;
                else
                {
                    string low = name.ToLowerInvariant();
                    // Ore words match anywhere in the name, so "copper" also matches longer names
                    // that contain it.
                    foreach (string word in _ore)
                        if (low.Contains(word)) { kind = Kind.Ore; break; }
                }
            }
            KindByPrefab[hash] = kind;                                                     // no-match answer is cached too
            return kind;
        }

        /// <summary>
        /// Returns text already translated for the local player, with null for Kind.None.
        /// </summary>
        internal static string Message(Hit hit)
        {
            switch (hit.Kind)
            {
                case Kind.Location: return Translations.Get("msg_terr_poi_location");
                case Kind.Ore: return Translations.Get("msg_terr_poi_ore");
                case Kind.Spawner: return Translations.Get("msg_terr_poi_spawner");
                default: return null;
            }
        }

        // The translation key only, so each player who sees the message gets it in their own language.
        internal static string MessageKey(Hit hit)
        {
            switch (hit.Kind)
            {
                case Kind.Location: return "msg_terr_poi_location";
                case Kind.Ore: return "msg_terr_poi_ore";
                case Kind.Spawner: return "msg_terr_poi_spawner";
                default: return null;
            }
        }

        /// <summary>
        /// A default Hit has Kind.None because None is the enum's first, zero-valued member.
        /// </summary>
        internal struct Hit { public Kind Kind; public string Name; }
        internal enum Kind { None, Location, Ore, Spawner }
    }
}
