using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs;

/// What the game really spawns, read from the spawn lists, the events and the prefabs the
/// zones spawn things from.
///
/// Built a few milliseconds per frame, some time after the world loaded, and cached on disk
/// until the prefabs, the locations or the game version change.
internal class SpawnCatalog : MonoBehaviour {
    /// <summary>
    /// State of one background load, shared with the handler the game calls. Done is set only while
    /// the scan is still waiting; once Abandoned, the release falls to Loaded.
    /// </summary>
    private sealed class Pending {
        internal object Soft;
        internal MethodInfo Release;
        internal bool Done, Abandoned;

        internal void Loaded() {
            if (!Abandoned) { Done = true; return; }
            // The scan stopped waiting for this load, so nobody else releases it.
            try { Release.Invoke(Soft, null); } catch (Exception e) { Plugin.Log.LogDebug("Lista de criaturas: " + e.Message); }
        }
    }

    /// <summary>
    /// Seconds of real time a frame may spend on the scan: 0.004 is 4 ms.
    /// </summary>
    private const float FrameBudget = 0.004f;
    /// <summary>
    /// Seconds of game time between Begin and the first step.
    /// </summary>
    private const float StartDelay = 45f;

    private static HashSet<string> _found;
    private static IEnumerator _work;
    private static bool _ready, _failed, _hurry;
    private static float _startAt;
    /// <summary>
    /// Part of the cache stamp, so changing it makes every saved cache miss once.
    /// </summary>
    private const int ScanVersion = 2;
    /// <summary>
    /// A scan that finds fewer than 15 creatures counts as failed: nothing is cached and Spawns
    /// answers true for every list.
    /// </summary>
    private const int MinFound = 15;

    private static readonly MethodInfo LoadedMethod =
        typeof(Pending).GetMethod("Loaded", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Filled lazily per component type, including types with no references, so each type is
    /// reflected once.
    /// </summary>
    private static readonly Dictionary<Type, RefField[]> Fields = new Dictionary<Type, RefField[]>();

    // A reflection field whose value is either one GameObject or an array or list of them,
    // and - for a list of configuration classes - the members of each one that hold a
    // GameObject, and the enable flag that says whether the entry is used.
    private sealed class RefField {
        internal FieldInfo Field, Enabled;
        internal FieldInfo[] Inner;
    }

    private static string CacheFile => Path.Combine(Plugin.Folder, "cache", "criaturas.txt");

    /// Started once the world is loaded. Nothing waits for it - a list asked for before it
    /// is ready answers "spawns", and that is the safe default.
    internal static void Begin() {
        // Returns early when a scan already ran, is running or cannot start yet, so it is harmless
        // to call again later.
        if (_ready || _failed || _work != null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
        // A cache hit sets _ready itself, and no scanning object is created.
        if (LoadCache()) return;
        _found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _hurry = false;
        _startAt = Time.time + StartDelay;
        _work = Work();
        var o = new GameObject("ValheimNPCs_SpawnCatalog");
        DontDestroyOnLoad(o);
        o.AddComponent<SpawnCatalog>();
    }

    /// yes when the game can spawn one of the creatures in this list - a list of prefab keys
    /// separated by commas.
    internal static bool Spawns(string keys) {
        if (!_ready) {
            // Asked for before the scan finished: it is finished here and now, without
            // waiting for background loads.
            Begin();
            // Set after Begin, because Begin resets _hurry. Hurrying ends any wait for a
            // background load and makes later prefabs load blocking.
            _hurry = true;
            while (_work != null) Step();
        }
        // Still not ready means the scan failed or could not start. Both cases, and an empty list,
        // answer true.
        if (!_ready || string.IsNullOrEmpty(keys)) return true;
        // Keys are trimmed and compared ignoring case, as the set was built.
        foreach (var k in keys.Split(','))
            if (_found.Contains(k.Trim())) return true;
        return false;
    }

    private void Update() {
        // Also reached when Spawns finished the scan synchronously.
        if (_work == null) {
            // Finished or failed - leave nothing running on a persistent object.
            Destroy(gameObject);
            return;
        }
        if (Time.time < _startAt) return;
        float until = Time.realtimeSinceStartup + FrameBudget;
        while (_work != null && Time.realtimeSinceStartup < until) Step();
    }

    private static void Step() {
        bool more;
        // Any exception from a step ends the whole scan as failed.
        try { more = _work.MoveNext(); }
        catch (Exception e) { Fail(e.Message); return; }
        if (more) return;

        _work = null;
        if (_found.Count < MinFound) { Fail($"só {_found.Count} criaturas encontradas"); return; }
        _ready = true;
        // The cache is written only after a scan that succeeded.
        SaveCache();
        Plugin.Log.LogInfo($"{_found.Count} criaturas encontradas no jogo.");
    }

    private static void Fail(string why) {
        Plugin.Log.LogWarning("Lista de criaturas do jogo: " + why + ". As listas de missão mostram todas as criaturas.");
        _work = null;
        // Safe to drop, because Spawns reads _found only when _ready is set.
        _found = null;
        _failed = true;
    }

    private static IEnumerator Work() {
        // Spawn systems - every loaded list and the ones the zone control carries.
        var lists = new HashSet<SpawnSystemList>(Resources.FindObjectsOfTypeAll<SpawnSystemList>());
        var zoneCtrl = ZoneSystem.instance.m_zoneCtrlPrefab;
        var spawnSystem = zoneCtrl != null ? zoneCtrl.GetComponent<SpawnSystem>() : null;
        if (spawnSystem != null && spawnSystem.m_spawnLists != null) lists.UnionWith(spawnSystem.m_spawnLists);
        foreach (var list in lists) {
            if (list == null || list.m_spawners == null) continue;
            foreach (var data in list.m_spawners) {
                if (data == null || !data.m_enabled || data.m_devDisabled) continue;
                Add(data.m_prefab);
            }
        }
        yield return null;

        // Random events.
        if (RandEventSystem.instance != null && RandEventSystem.instance.m_events != null)
            foreach (var ev in RandEventSystem.instance.m_events) {
                if (ev == null || !ev.m_enabled || ev.m_devDisabled || ev.m_spawn == null) continue;
                foreach (var data in ev.m_spawn) {
                    if (data == null || !data.m_enabled || data.m_devDisabled) continue;
                    Add(data.m_prefab);
                }
            }
        yield return null;

        // Every location and dungeon room is read the same way: its prefab is loaded, scanned
        // and released, one at a time across frames.
        var locPrefab = AccessTools.Field(typeof(ZoneSystem.ZoneLocation), "m_prefab");
        // Copied first, because the scan yields mid-loop and the collection could change across
        // frames.
        foreach (var loc in ZoneSystem.instance.m_locations.ToList())
        if (loc != null && loc.m_enable && loc.m_quantity > 0) {
            var scan = ScanSoft(locPrefab?.GetValue(loc));
            while (scan.MoveNext()) yield return null;
            yield return null;
        }
        var roomPrefab = AccessTools.Field(typeof(DungeonDB.RoomData), "m_prefab");
        var rooms = DungeonDB.GetRooms();
        if (rooms != null)
        foreach (var room in rooms.ToList()) {
            if (room == null || !room.m_enabled) continue;
            var scan = ScanSoft(roomPrefab?.GetValue(room));
            while (scan.MoveNext()) yield return null;
            yield return null;
        }

        // What a prefab spawns on its own: spawn abilities and eggs.
        int n = 0;
        foreach (var go in ZNetScene.instance.m_prefabs.ToList()) {
            if (go != null) {
                foreach (var sa in go.GetComponentsInChildren<SpawnAbility>(true))
                    if (sa.m_spawnPrefab != null) foreach (var p in sa.m_spawnPrefab) Add(p);
                foreach (var eg in go.GetComponentsInChildren<EggGrow>(true))
                    Add(eg.m_grownPrefab);
            }
            // Yields once every 40 prefabs.
            if (++n % 40 == 0) yield return null;
        }
        // Offspring and grown forms only come from creatures already found, so they come last,
        // repeated until nothing new is added.
        var pairs = new List<KeyValuePair<string, GameObject>>();
        foreach (var go in ZNetScene.instance.m_prefabs) {
            if (go == null) continue;
            var proc = go.GetComponent<Procreation>();
            if (proc != null) pairs.Add(new KeyValuePair<string, GameObject>(go.name, proc.m_offspring));
            var grow = go.GetComponent<Growup>();
            if (grow != null) {
                pairs.Add(new KeyValuePair<string, GameObject>(go.name, grow.m_grownPrefab));
                if (grow.m_altGrownPrefabs != null)
                    foreach (var alt in grow.m_altGrownPrefabs)
                        if (alt != null) pairs.Add(new KeyValuePair<string, GameObject>(go.name, alt.m_prefab));
            }
        }
        // Repeated until a pass adds nothing. A pair can only add once its parent is found, and
        // the set only grows, so the loop ends.
        for (bool added = true; added;) {
            added = false;
            foreach (var pr in pairs)
                if (pr.Value != null && _found.Contains(pr.Key) && Add(pr.Value)) added = true;
        }
    }

    private static bool Add(GameObject go) {
        // Only prefabs with a Character count, and the player prefab never does. Returns true only
        // for a name not seen before.
        if (go == null || go.GetComponent<Character>() == null || go.GetComponent<Player>() != null) return false;
        return _found.Add(Utils.GetPrefabName(go));
    }

    /// A handler of whatever signature the game's delegate has - the types are read from the
    /// method rather than written down. null when that is not possible - the reader falls
    /// back to the blocking load.
    private static Delegate Handler(Type handlerType, Pending p) {
        var invoke = handlerType.GetMethod("Invoke");
        if (invoke == null || invoke.ReturnType != typeof(void)) return null;
        var ps = invoke.GetParameters().Select(x => Expression.Parameter(x.ParameterType)).ToArray();
        // The handler ignores its arguments and only calls p.Loaded. A delegate returning a value
        // is refused above.
        return Expression.Lambda(handlerType, Expression.Call(Expression.Constant(p), LoadedMethod), ps).Compile();
    }

    // Any soft asset reference with the members IsValid, Load, Release and Asset - the
    // locations and the dungeon rooms are stored this way. They are read by reflection, and
    // a background LoadAsync is used when the reference has one.
    private static IEnumerator ScanSoft(object soft) {
        if (soft == null) yield break;
        var t = soft.GetType();
        // Also stops when there is no IsValid property, since null is not true.
        if (t.GetProperty("IsValid")?.GetValue(soft) is not true) yield break;
        var load = t.GetMethod("Load", Type.EmptyTypes);
        var release = t.GetMethod("Release", Type.EmptyTypes);
        if (load == null || release == null) yield break;

        var loadAsync = t.GetMethods().FirstOrDefault(m => m.Name == "LoadAsync" && m.GetParameters().Length == 1);
        // When hurrying, the background load is never started.
        if (!_hurry && loadAsync != null) {
            var p = new Pending { Soft = soft, Release = release };
            Delegate handler = null;
            try { handler = Handler(loadAsync.GetParameters()[0].ParameterType, p); }
            catch (Exception e) { Plugin.Log.LogDebug("Lista de criaturas, sem carregamento em segundo plano: " + e.Message); }
            if (handler != null) {
                loadAsync.Invoke(soft, new object[] { handler });
                // Waited for at most thirty seconds.
                float until = Time.realtimeSinceStartup + 30f;
                while (!p.Done && !_hurry && Time.realtimeSinceStartup < until) yield return null;
                if (p.Done) { ScanAsset(soft, t, release); yield break; }
                // After giving up the wait, the blocking load below scans it anyway.
                p.Abandoned = true;  // the reference stays with Loaded, which releases it
            }
        }
        load.Invoke(soft, null);
        ScanAsset(soft, t, release);
    }


    /// <summary>
    /// A failure in one prefab is logged and skipped rather than failing the scan. The release runs
    /// either way.
    /// </summary>
    private static void ScanAsset(object soft, Type t, MethodInfo release) {
        try {
            if (t.GetProperty("Asset")?.GetValue(soft) is GameObject go) Scan(go);
        } catch (Exception e) {
            Plugin.Log.LogDebug("Lista de criaturas, local pulado: " + e.Message);
        }
        finally { release.Invoke(soft, null); }
    }

    private static void Scan(GameObject root) {
        // Inactive children are included.
        foreach (var tr in root.GetComponentsInChildren<Transform>(true)) {
            if (tr.GetComponent<Character>() != null) Add(tr.gameObject);

            // And every field one of its components carries that holds one prefab, a list or
            // array of them, or a list of configuration entries that hold them.
            foreach (var c in tr.GetComponents<MonoBehaviour>()) {
                // Null entries and Character components are skipped.
                if (c == null || c is Character) continue;
                foreach (var rf in RefFields(c.GetType())) Collect(rf, c);
            }
        }
    }

    private static RefField[] RefFields(Type type) {
        if (Fields.TryGetValue(type, out var cached)) return cached;
        var found = new List<RefField>();
        // Walks the base classes up to MonoBehaviour. DeclaredOnly keeps an inherited field from
        // being listed twice.
        for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
            var ft = f.FieldType;

            // One prefab, and a list or array of them.
            if (ft == typeof(GameObject) || ft == typeof(GameObject[]) || ft == typeof(List<GameObject>)) {
                found.Add(new RefField { Field = f });
                continue;
            }

            // A list or array of configuration classes - each entry carries the reference
            // next to settings of its own.
            var elem = ft.IsArray ? ft.GetElementType()
                     : ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) ? ft.GetGenericArguments()[0] : null;
            // Only plain classes count. A Unity object element is a reference itself, not a
            // configuration entry.
            if (elem == null || !elem.IsClass || typeof(UnityEngine.Object).IsAssignableFrom(elem)) continue;
            // Only public GameObject fields of the entry are read.
            var inner = elem.GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => x.FieldType == typeof(GameObject)).ToArray();
            if (inner.Length == 0) continue;
            var en = elem.GetField("m_enabled", BindingFlags.Instance | BindingFlags.Public);
            // The enable flag is used only when it is a bool field named m_enabled.
            found.Add(new RefField { Field = f, Inner = inner, Enabled = en != null && en.FieldType == typeof(bool) ? en : null });
        }
        return Fields[type] = found.ToArray();
    }

    private static void Collect(RefField rf, object owner) {
        var v = rf.Field.GetValue(owner);
        if (v == null) return;
        if (rf.Inner == null) {
            if (v is GameObject g) Add(g);
            else if (v is IEnumerable<GameObject> many) foreach (var x in many) Add(x);
            return;
        }
        foreach (var x in (System.Collections.IEnumerable)v) {
            if (x == null) continue;
            // Entries whose enable flag is false are skipped.
            if (rf.Enabled != null && !(bool)rf.Enabled.GetValue(x)) continue;
            foreach (var inner in rf.Inner) Add(inner.GetValue(x) as GameObject);
        }
    }

    // Everything that decides what can spawn: the prefabs (a mod can add one at any time)
    // and each location's own prefab and enable flag. The game version too.
    private static string Stamp() {
        // The hash depends on order and may wrap around on overflow. The prefab count is kept
        // separately in the stamp.
        int h = 17;
        foreach (var go in ZNetScene.instance.m_prefabs)
            if (go != null) h = h * 31 + StringExtensionMethods.GetStableHashCode(go.name);
        foreach (var loc in ZoneSystem.instance.m_locations)
            if (loc != null)
                h = h * 31 + StringExtensionMethods.GetStableHashCode(loc.m_prefabName ?? "")
                           + (loc.m_enable ? 1 : 0);
        // Format is gameVersion|ScanVersion|prefabCount|hash, for example "x|2|1500|-8123".
        return $"{Version.GetVersionString()}|{ScanVersion}|{ZNetScene.instance.m_prefabs.Count}|{h}";
    }

    private static bool LoadCache() {
        try {
            if (!File.Exists(CacheFile)) return false;
            var lines = File.ReadAllLines(CacheFile);
            // The first line must equal the current stamp exactly, or the whole file is ignored.
            if (lines.Length == 0 || lines[0] != Stamp()) return false;
            // Blank lines are dropped, and names are matched ignoring case, as in a fresh scan.
            _found = new HashSet<string>(lines.Skip(1).Where(l => l.Length > 0), StringComparer.OrdinalIgnoreCase);
            _ready = true;
            return true;
        }
        catch (Exception e) { Plugin.Log.LogDebug("Cache de criaturas: " + e.Message); return false; }
    }

    private static void SaveCache() {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            // Sorted, so an unchanged result writes an identical file.
            File.WriteAllLines(CacheFile, new[] { Stamp() }.Concat(_found.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
        }
        catch (Exception e) { Plugin.Log.LogDebug("Cache de criaturas: " + e.Message); }
    }
}
