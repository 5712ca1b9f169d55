// Stand-in for the game Valheim (game systems and world: Game, ZoneSystem, EnvMan, locations, spawn lists, events,
// pathfinding, localization, helpers): written from the plug-in's calls, not from the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A deterministic string hash (the same in every process and run).</summary>
    public static int GetStableHashCode(this string str)
    {
        // FNV-1a over the UTF-16 code units.
        unchecked { uint h = 2166136261; foreach (char c in str) { h ^= c; h *= 16777619; } return (int)h; }
    }
}

public static class Utils
{
    /// <summary>The prefab name of an object: its name up to "(Clone)" or any other parenthesis.</summary>
    public static string GetPrefabName(string name) { int i = name.IndexOf('('); return (i >= 0 ? name.Substring(0, i) : name).Trim(); }
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static Camera GetMainCamera() => UnityEngine.Object.FindObjectOfType<Camera>();
}

public static class Version
{
    public static string GetVersionString() => "0.0.1-standin";
}

public enum GlobalKeys { NoBuildCost, NoCraftCost, PlayerDamage, EnemyDamage, WorldLevel, TeleportAll, NoMap, Preset }

/// <summary>The game's texts: "$token" words looked up in the selected language's table.</summary>
public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    string m_language = "English";
    // The words of the stand-in's own pieces and messages and of the bosses the plug-in names (items and creatures add theirs as they are made).
    readonly Dictionary<string, string> m_words = new()
    {
        ["piece_guardstone"] = "Ward", ["piece_banner01"] = "Banner", ["piece_woodpole"] = "Wood pole", ["piece_irongrate"] = "Iron grate",
        ["piece_workbench"] = "Workbench", ["piece_firepit"] = "Campfire", ["piece_chestwood"] = "Chest", ["piece_chair"] = "Chair",
        ["piece_bed"] = "Bed", ["piece_bathtub"] = "Hot tub", ["piece_trainingdummy"] = "Training dummy", ["piece_archerytarget"] = "Archery target",
        ["piece_woodfloor"] = "Wood floor", ["piece_woodladder"] = "Wood ladder",
        ["piece_wooddoor"] = "Wood door", ["piece_portal"] = "Portal", ["piece_cookingstation"] = "Cooking station", ["piece_sapling_carrot"] = "Carrot sapling",
        ["msg_added"] = "Added", ["msg_crafted"] = "Crafted", ["msg_bought"] = "Bought", ["msg_spawnpointset"] = "Spawn point set",
        ["msg_missingrequirement"] = "Missing requirements", ["inventory_full"] = "Inventory full", ["msg_notenoughcoins"] = "Not enough coins",
        ["msg_noroom"] = "No room",
        ["enemy_eikthyr"] = "Eikthyr", ["enemy_gdking"] = "The Elder", ["enemy_bonemass"] = "Bonemass", ["enemy_goblinking"] = "Yagluth",
    };
    static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    public string GetSelectedLanguage() => m_language;
    /// <summary>Stand-in: the host sets the game's language.</summary>
    public void SetLanguage(string language) { m_language = string.IsNullOrEmpty(language) ? "English" : language; }
    public void AddWord(string key, string text) => m_words[key.TrimStart('$')] = text;
    /// <summary>Replaces every known $token; unknown tokens stay as written.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out var w) ? w : m.Value);
    }
    public string Localize(string text, params string[] words)
    {
        var s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }
    readonly HashSet<object> m_cached = new();
    /// <summary>Stops re-localizing that text component (the label was set by code).</summary>
    public void RemoveTextFromCache(object text) => m_cached.Remove(text);
}

/// <summary>A text component whose $token label follows the language.</summary>
public class Localize : MonoBehaviour {}

/// <summary>A lazily loaded asset reference (locations and dungeon rooms keep their prefab so).</summary>
public class SoftReference<T> where T : UnityEngine.Object
{
    public T m_asset; int m_loads;
    public SoftReference(T asset) { m_asset = asset; }
    public bool IsValid => m_asset != null;
    public bool IsLoaded => m_loads > 0;
    public T Asset => m_loads > 0 ? m_asset : null;
    public void Load() => m_loads++;
    public void Release() { if (m_loads > 0) m_loads--; }
}

/// <summary>A location placed in the world (the start temple, dungeons...).</summary>
public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new();
    public float m_exteriorRadius = 20f, m_interiorRadius;
    void OnEnable() => s_allLocations.Add(this);
    void OnDisable() => s_allLocations.Remove(this);
}

/// <summary>The world's zones: ground heights (WorldGenerator's), locations, global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;
    public class ZoneLocation { public string m_prefabName = ""; public SoftReference<GameObject> m_prefab; public bool m_enable = true; public int m_quantity = 1; public float m_exteriorRadius = 20f, m_interiorRadius; }
    public class LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
    public List<ZoneLocation> m_locations = new();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new();
    public GameObject m_zoneCtrlPrefab;
    readonly HashSet<string> m_globalKeys = new();

    void Awake()
    {
        instance = this;
        // The world generator's part: the start temple at the world's centre.
        var start = new ZoneLocation { m_prefabName = "StartTemple", m_exteriorRadius = 20f };
        m_locations.Add(start);
        m_locationInstances[GetZone(Vector3.zero)] = new LocationInstance { m_location = start, m_position = new Vector3(0f, WorldGenerator.FlatHeight, 0f), m_placed = true };
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public bool GetGroundHeight(Vector3 p, out float height) { height = WorldGenerator.GetFlatHeight(p.x, p.z); return true; }
    public float GetGroundHeight(Vector3 p) => WorldGenerator.GetFlatHeight(p.x, p.z);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
}

/// <summary>Terrain heights: the stand-in world is flat, but for one lake of 100 m radius round (-1000, 0).</summary>
public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();
    /// <summary>The height of the flat ground (2 above ZoneSystem's water level); the lake's bottom is 10 below the water.</summary>
    public static float FlatHeight = 32f;
    internal static float GetFlatHeight(float x, float z) => new Vector2(x + 1000f, z).magnitude < 100f ? FlatHeight - 12f : FlatHeight;
    public float GetHeight(float wx, float wy) => GetFlatHeight(wx, wy);
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public class RoomData { public SoftReference<GameObject> m_prefab; public bool m_enabled = true; }
    public List<RoomData> m_rooms = new();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public static List<RoomData> GetRooms() => instance != null ? instance.m_rooms : null;
}

/// <summary>What a zone spawns: lists of creatures.</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData { public string m_name = ""; public GameObject m_prefab; public bool m_enabled = true, m_devDisabled; public int m_maxSpawned = 1; public float m_spawnInterval = 100f; }
    public List<SpawnSystemList> m_spawnLists = new();
}
public class SpawnSystemList : MonoBehaviour { public List<SpawnSystem.SpawnData> m_spawners = new(); }

/// <summary>Random events (raids) and where they can take place.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>The points an event can start at: where the given players stand on dry ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Vector3> GetValidEventPoints(RandomEvent ev, List<Player> characters)
    {
        var list = new List<Vector3>();
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        foreach (var p in characters)
            if (p != null && (ZoneSystem.instance == null || ZoneSystem.instance.GetGroundHeight(p.transform.position) > water)) list.Add(p.transform.position);
        return list;
    }
    /// <summary>The console's randomevent: an event starts at one of the valid points around the players (logged), else none.</summary>
    public void StartRandomEvent()
    {
        var ev = m_events.Where(e => e.m_enabled).OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
        var points = ev != null ? GetValidEventPoints(ev, Player.GetAllPlayers()) : new List<Vector3>();
        if (points.Count == 0) { Debug.Log("Random event " + ev?.m_name + ": no place found"); return; }
        var at = points[UnityEngine.Random.Range(0, points.Count)];
        Debug.Log(FormattableString.Invariant($"Random event {ev.m_name} starts at {at.x:0} {at.z:0}"));
    }
}
public class RandomEvent { public string m_name = ""; public bool m_enabled = true, m_devDisabled; public List<SpawnSystem.SpawnData> m_spawn = new(); }

/// <summary>Time of day from the network time.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public float m_windIntensity = 0.5f;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    public float GetDayFraction() => (float)(Now % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => (int)(Now / m_dayLengthSec);
    public bool IsDay() { float f = GetDayFraction(); return f >= 0.25f && f < 0.75f; }
    public bool IsNight() => !IsDay();
    public float GetWindIntensity() => m_windIntensity;
}

/// <summary>Paths over the flat ground: a straight line.</summary>
public class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance;
    public enum AgentType { Humanoid, TrollSize, HugeSize, Wolf, GoblinBruteSize }
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        // the navmesh is the ground: a point up on a floor (higher than a step) is off it
        if (from.y > WorldGenerator.GetFlatHeight(from.x, from.z) + 1f || to.y > WorldGenerator.GetFlatHeight(to.x, to.z) + 1f) return false;
        var a = from; a.y = WorldGenerator.GetFlatHeight(a.x, a.z); var b = to; b.y = WorldGenerator.GetFlatHeight(b.x, b.z);
        path.Add(a); path.Add(b);
        return true;
    }
}

/// <summary>The running game: started by the host, followed by the plug-in (Start).</summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public bool m_firstSpawn = true;
    /// <summary>Stand-in: how often the player profile was saved.</summary>
    public int m_profileSaves;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
    void OnDestroy() { if (instance == this) instance = null; }
    public void SavePlayerProfile(bool setLogoutPoint, bool closingSession) => m_profileSaves++;
}

/// <summary>The start menu (exists before a world is joined).</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    GameObject m_playerInstance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}
