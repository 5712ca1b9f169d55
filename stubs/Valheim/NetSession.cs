// Stand-in for the game Valheim (the network session ZNet, networked objects ZNetView/ZNetScene/ZSyncTransform): written from the plug-in's calls, not from the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The admin list (`adminlist.txt` in the save folder: one id per line, # comments).</summary>
public class SyncedList
{
    readonly string m_path; readonly List<string> m_list = new();
    public SyncedList(string path) { m_path = path; Load(); }
    public void Load()
    {
        m_list.Clear();
        if (m_path != null && File.Exists(m_path))
            foreach (var l in File.ReadAllLines(m_path)) { var t = l.Trim(); if (t.Length > 0 && !t.StartsWith("#")) m_list.Add(t); }
    }
    public bool Contains(string id) => m_list.Contains(id);
    public void Add(string id) { if (Contains(id)) return; m_list.Add(id); if (m_path != null) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path))); File.WriteAllLines(m_path, m_list); } }
    public List<string> GetList() => new List<string>(m_list);
}

/// <summary>A player's platform identity (the id admins are listed by).</summary>
public class PlatformUserInfo { public string m_id = "", m_displayName = ""; }

/// <summary>
/// The session: a server (listen or dedicated) or a client, its peers, the world, the network time.
/// Start one with ZNet.StartServer (host) or ZNet.Connect (a client of another process); each frame it takes
/// in new connections (server), reads every peer's socket, routes what came in and replicates the changed ZDOs.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public class PlayerInfo { public string m_name = "", m_host = ""; public ZDOID m_characterID; public PlatformUserInfo m_userInfo = new(); public Vector3 m_position; public bool m_publicPosition = true; }

    // Session settings, set before the ZNet component is added (ZNet.StartServer).
    static bool s_server = true, s_dedicated; static string s_world = "Dedicated", s_saveFolder = ".", s_playerName = "";
    static long s_uid;
    /// <summary>Seconds of network time a new world starts at (morning of day 1 with EnvMan's day length).</summary>
    public static double s_startTime = 1200 * 1.25;

    readonly List<ZNetPeer> m_peers = new();
    SyncedList m_adminList;
    ZDOID m_characterID; double m_netTime; float m_timeSent = float.MinValue;

    /// <summary>Stand-in: the player id a name gives (stable across processes).</summary>
    public static long UidOf(string name) => ((long)(uint)(name ?? "").GetStableHashCode() << 8) + 1;
    /// <summary>Stand-in setup: the session this process is. A listen server has a local player named playerName.</summary>
    public static void Configure(string worldName, string saveFolder, bool server, bool dedicated, string playerName)
    {
        s_world = worldName; s_saveFolder = saveFolder ?? "."; s_server = server; s_dedicated = dedicated; s_playerName = playerName ?? "";
        s_uid = UidOf(dedicated ? "server:" + worldName : playerName);
    }
    static GameObject s_main, s_scene;
    /// <summary>The port a server listens on unless told otherwise.</summary>
    public const int DefaultPort = 2456;
    static double? s_joinTime; static uint s_nextUid;
    System.Net.Sockets.Socket m_listener; readonly List<ZSocketTcp> m_pending = new();
    readonly List<PlayerInfo> m_serverPlayers = new(); bool m_havePlayers;
    /// <summary>
    /// Stand-in setup: starts a world in this process as a server (listen server with a local player named
    /// playerName, or dedicated) with the scene's prefabs: ZNet, ZNetScene, ZoneSystem, EnvMan, DungeonDB,
    /// RandEventSystem, Pathfinding, and last Game (whose Start, which the plug-in follows, runs on the next frame).
    /// Clients of other processes join over TCP on 127.0.0.1:port (port 0: nobody can join, in-process peers only).
    /// </summary>
    public static GameObject StartServer(string worldName, string saveFolder, bool dedicated, string playerName, IEnumerable<GameObject> prefabs, int port = DefaultPort)
    {
        var listener = port > 0 ? ZSocketTcp.Listen(port) : null;   // throws when the port is taken
        Configure(worldName, saveFolder, true, dedicated, playerName);
        s_joinTime = null; s_nextUid = 0;
        Build(prefabs); instance.m_listener = listener;
        return s_main;
    }
    /// <summary>
    /// Stand-in setup: joins the server of another process on the loopback address (host must be 127.0.0.1 or
    /// another loopback address; anything else throws ArgumentException) as the player playerName, and makes the
    /// same scene objects as StartServer. Blocks until the server answers the handshake (the server's frame loop
    /// must be running); throws IOException when it refuses (name already playing) or does not answer in time.
    /// The world's name and time come from the server; saveFolder is this process's own folder.
    /// </summary>
    public static GameObject Connect(string host, int port, string playerName, string saveFolder, IEnumerable<GameObject> prefabs, float timeoutSeconds = 10f)
    {
        var sock = ZSocketTcp.Connect(host, port);
        long uid = UidOf(playerName);
        var hello = new ZPackage(); hello.Write("hello"); hello.Write(playerName ?? ""); hello.Write(uid); hello.Write(ZDOID.None); sock.Send(hello);
        var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        ZPackage m;
        while ((m = sock.Recv()) == null)
        {
            if (!sock.IsConnected() || DateTime.UtcNow > until) { sock.Close(); throw new IOException("The server at " + host + ":" + port + " did not answer"); }
            System.Threading.Thread.Sleep(5);
        }
        var kind = m.ReadString();
        if (kind != "welcome") { var why = kind == "refused" ? m.ReadString() : kind; sock.Close(); throw new IOException("The server refused to let " + playerName + " in: " + why); }
        long serverUid = m.ReadLong(); string world = m.ReadString(), serverName = m.ReadString(); double time = m.ReadDouble(); uint nextUid = m.ReadUInt();
        Configure(world, saveFolder, false, false, playerName);
        s_joinTime = time; s_nextUid = nextUid;
        Build(prefabs);
        instance.m_peers.Add(new ZNetPeer(sock, true) { m_uid = serverUid, m_playerName = serverName });
        return s_main;
    }
    static void Build(IEnumerable<GameObject> prefabs)
    {
        s_main = new GameObject("_GameMain");
        s_main.AddComponent<ZNet>();
        s_scene = ZNetScene.Create(prefabs ?? Array.Empty<GameObject>()).gameObject;
        s_main.AddComponent<ZoneSystem>(); s_main.AddComponent<EnvMan>(); s_main.AddComponent<DungeonDB>();
        s_main.AddComponent<RandEventSystem>(); s_main.AddComponent<Pathfinding>(); s_main.AddComponent<Game>();
    }
    /// <summary>Stand-in: leaves the world the game's way (the session objects are destroyed; ZNet.OnDestroy saves).</summary>
    public static void StopServer()
    {
        instance?.StopListening();   // the port is free at once, not at the end of the frame
        if (s_main != null) UnityEngine.Object.Destroy(s_main);
        if (s_scene != null) UnityEngine.Object.Destroy(s_scene);
        s_main = s_scene = null;
    }
    public static string GetSaveFolder() => s_saveFolder;
    public static string GetWorldFile() => Path.Combine(s_saveFolder, "worlds_local", s_world + ".zdos");

    void Awake()
    {
        instance = this;
        if (s_uid == 0L) s_uid = UidOf(s_playerName.Length > 0 ? s_playerName : "local");
        new ZDOMan(s_uid); new ZRoutedRpc(s_server);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>("RPC_Damage", Character.RPC_RoutedDamage);
        m_adminList = new SyncedList(Path.Combine(s_saveFolder, "adminlist.txt"));
        m_netTime = s_joinTime ?? s_startTime;
        ZDOMan.instance.SetNextUid(s_nextUid);
        if (s_server) ZDOMan.instance.Load(GetWorldFile());
    }
    void Update()
    {
        m_netTime += Time.deltaTime;   // a client's time is set to the server's every second
        if (m_listener != null)
        {
            for (ZSocketTcp s; (s = ZSocketTcp.Accept(m_listener)) != null;) m_pending.Add(s);
            foreach (var s in m_pending.ToList())
            {
                var m = s.Recv();
                if (m != null) { m_pending.Remove(s); if (m.ReadString() == "hello") Join(s, m); else s.Close(); }
                else if (!s.IsConnected()) m_pending.Remove(s);
            }
        }
        foreach (var peer in m_peers.ToList())
        {
            if (peer.m_socket == null) continue;
            for (ZPackage m; (m = peer.m_socket.Recv()) != null;) HandleMessage(peer, m);
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        if (ZDOMan.instance != null)
        {
            // The server replicates to every peer, a client sends what it owns to its server.
            var gone = ZDOMan.instance.m_destroyed.ToList(); ZDOMan.instance.m_destroyed.Clear();
            foreach (var peer in m_peers) if (peer.m_socket != null && (s_server || peer.m_server)) ZDOMan.instance.SendTo(peer, false, gone);
        }
        if (s_server && Time.time - m_timeSent >= 1f)
        {
            m_timeSent = Time.time;
            foreach (var peer in m_peers) { var m = new ZPackage(); m.Write("time"); m.Write(m_netTime); peer.m_socket?.Send(m); }
            SendPlayerList();
        }
    }
    /// <summary>The server's part of the handshake: the player's name, id and character; refused when that id already plays here.</summary>
    void Join(ZSocketTcp s, ZPackage hello)
    {
        string name = hello.ReadString(); long uid = hello.ReadLong(); var character = hello.ReadZDOID();
        string why = name.Length == 0 ? "no name" : uid == GetUID() || GetPeer(uid) != null ? "a player with the id of " + name + " is already here" : null;
        if (why != null) { var no = new ZPackage(); no.Write("refused"); no.Write(why); s.Send(no); s.Close(); return; }
        s.SetHostName(name);   // admins are listed by it
        uint next = 1;
        if (ZDOMan.instance != null) foreach (var z in ZDOMan.instance.GetAllZDOs()) if (z.m_uid.UserID == uid && z.m_uid.ID >= next) next = z.m_uid.ID + 1;
        var w = new ZPackage(); w.Write("welcome"); w.Write(GetUID()); w.Write(s_world); w.Write(s_dedicated ? "" : s_playerName); w.Write(m_netTime); w.Write(next); s.Send(w);
        AddPeer(new ZNetPeer(s, false) { m_uid = uid, m_playerName = name, m_characterID = character });
        Debug.Log($"{name} joined the world {s_world} ({s.GetHostName()}, id {uid})");
        SendPlayerList();
    }
    /// <summary>The server tells every client who plays (name, host name, character).</summary>
    void SendPlayerList()
    {
        if (!s_server || m_peers.Count == 0) return;
        var list = GetPlayerList();
        var m = new ZPackage(); m.Write("players"); m.Write(list.Count);
        foreach (var i in list) { m.Write(i.m_name); m.Write(i.m_host); m.Write(i.m_characterID); }
        foreach (var peer in m_peers) peer.m_socket?.Send(m);
    }
    void HandleMessage(ZNetPeer peer, ZPackage m)
    {
        switch (m.ReadString())
        {
            case "rpc":
                var data = new ZRoutedRpc.RoutedRPCData(); data.Deserialize(m);
                if (s_server) data.m_senderPeerID = peer.m_uid;        // a peer speaks only for itself
                ZRoutedRpc.instance?.Route(data, peer); break;
            case "zdo":
                var z = ZDOMan.instance?.Receive(m);
                if (z != null && s_server) peer.m_zdoSent[z.m_uid] = z.DataRevision;
                break;
            case "zdodel": ZDOMan.instance?.ReceiveDestroyed(m.ReadZDOID()); break;
            case "character": peer.m_characterID = m.ReadZDOID(); break;
            case "time": m_netTime = m.ReadDouble(); break;
            case "players":
                m_serverPlayers.Clear(); m_havePlayers = true;
                for (int n = m.ReadInt(); n > 0; n--) m_serverPlayers.Add(new PlayerInfo { m_name = m.ReadString(), m_host = m.ReadString(), m_characterID = m.ReadZDOID() });
                break;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (s_server && ZDOMan.instance != null) ZDOMan.instance.Save(GetWorldFile());
        foreach (var p in m_peers) p.m_socket?.Close();
        m_peers.Clear();
        StopListening();
        if (instance == this) { instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null; }
    }

    void StopListening() { foreach (var s in m_pending) s.Close(); m_pending.Clear(); m_listener?.Close(); m_listener = null; }
    /// <summary>Stand-in: an in-process peer joins this server. Its remote end (peer.m_remote) is what a test or a second player reads and writes.</summary>
    public ZNetPeer AddPeer(string playerName)
    {
        LocalSocket.Pair(playerName, s_playerName, out var serverEnd, out var remoteEnd);
        var peer = new ZNetPeer(serverEnd, false) { m_uid = UidOf(playerName), m_playerName = playerName, m_remote = remoteEnd };
        m_peers.Add(peer);
        if (ZDOMan.instance != null) ZDOMan.instance.SendTo(peer, true, Array.Empty<ZDOID>());
        return peer;
    }
    /// <summary>Stand-in: a peer over any transport (the TCP start uses this).</summary>
    public void AddPeer(ZNetPeer peer) { m_peers.Add(peer); if (s_server && ZDOMan.instance != null) ZDOMan.instance.SendTo(peer, true, Array.Empty<ZDOID>()); }
    /// <summary>Drops a peer. On the server the leaving player's objects that are not saved (its character) go too,
    /// and the server takes over the saved ones it owned.</summary>
    public void Disconnect(ZNetPeer peer)
    {
        peer.m_socket?.Close();
        if (!m_peers.Remove(peer)) return;
        if (peer.m_server) { Debug.Log("Disconnected from the server"); m_havePlayers = false; return; }
        if (s_server && ZDOMan.instance != null && peer.m_uid != 0L)
        {
            foreach (var z in ZDOMan.instance.GetAllZDOs())
                if (z.GetOwner() == peer.m_uid) { if (z.Persistent) z.SetOwner(GetUID()); else ZDOMan.instance.DestroyZDO(z); }
            Debug.Log($"{peer.m_playerName} left the world");
            SendPlayerList();
        }
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => s_server;
    public bool IsDedicated() => s_dedicated;
    public string GetWorldName() => s_world;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    ZNetPeer GetServerPeer() => s_server ? null : m_peers.FirstOrDefault(p => p.m_server);
    bool ListContainsId(SyncedList list, string id) => list.Contains(id);
    public string GetPlayerName() => s_playerName;
    public ZDOID GetCharacterID() => m_characterID;
    /// <summary>The local player's character object (set when the player spawns); a client tells its server.</summary>
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        if (!s_server) foreach (var p in m_peers) if (p.m_server) { var m = new ZPackage(); m.Write("character"); m.Write(id); p.m_socket.Send(m); }
    }
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!s_server && m_havePlayers) { foreach (var i in m_serverPlayers) list.Add(Info(i.m_name, i.m_host, i.m_characterID)); return list; }
        if (!s_dedicated) list.Add(Info(s_playerName, s_playerName, m_characterID));
        foreach (var p in m_peers) if (!p.m_server) list.Add(Info(p.m_playerName, p.m_socket?.GetHostName() ?? "", p.m_characterID));
        return list;
    }
    static PlayerInfo Info(string name, string host, ZDOID character)
    {
        var z = ZDOMan.instance?.GetZDO(character);
        return new PlayerInfo { m_name = name, m_host = host, m_characterID = character, m_userInfo = new PlatformUserInfo { m_id = host, m_displayName = name }, m_position = z != null ? z.GetPosition() : Vector3.zero };
    }
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public void SetNetTime(double t) => m_netTime = t;
}

/// <summary>Ties a GameObject to its ZDO: Awake makes (or adopts) the ZDO, the owner writes it.</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO s_initZDO;
    public bool m_persistent, m_distant, m_syncInitialScale;
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = null;   // a clone of a live object starts without its original's ZDO
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent; m_zdo.Distant = m_distant; m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.m_hadInstance = true;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }
    void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo);
        // An object that is not saved with the world does not outlive its GameObject.
        if (!m_zdo.Persistent && m_zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);
}

/// <summary>The owner writes its transform into the ZDO; everybody else follows the ZDO.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale;
    ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var z = m_nview.GetZDO();
        if (z.IsOwner()) { if (m_syncPosition) z.SetPosition(transform.position); if (m_syncRotation) z.SetRotation(transform.rotation); if (m_syncScale) z.Set("scale", transform.localScale); }
        else { if (m_syncPosition) transform.position = z.GetPosition(); if (m_syncRotation) transform.rotation = z.GetRotation(); if (m_syncScale) transform.localScale = z.GetVec3("scale", transform.localScale); }
    }
}

/// <summary>The prefabs by name and hash, and the live object of every ZDO (made here when a ZDO has none yet).</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new(), m_nonNetViewPrefabs = new();
    Dictionary<int, GameObject> m_namedPrefabs = new();
    readonly Dictionary<ZDO, ZNetView> m_instances = new();

    /// <summary>Stand-in setup: the scene object with these prefabs; Awake (which the plug-in follows) runs once they are in.</summary>
    public static ZNetScene Create(IEnumerable<GameObject> prefabs)
    {
        var go = new GameObject("_NetScene"); go.SetActive(false);
        var zns = go.AddComponent<ZNetScene>();
        zns.m_prefabs.AddRange(prefabs.Where(p => p != null));
        go.SetActive(true);
        return zns;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs.Concat(m_nonNetViewPrefabs)) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    /// <summary>Leaving the world removes every networked object of the scene.</summary>
    void OnDestroy()
    {
        foreach (var v in m_instances.Values.ToList()) if (v != null) UnityEngine.Object.Destroy(v.gameObject);
        m_instances.Clear();
        if (instance == this) instance = null;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v.gameObject : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    /// <summary>Removes a networked object for everybody: its ZDO goes with it (when owned, or on the server).</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            var zdo = nv.GetZDO(); nv.ResetZDO(); m_instances.Remove(zdo);
            if (zdo.IsOwner() || (ZNet.instance != null && ZNet.instance.IsServer())) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
    /// <summary>Makes the object of every ZDO that never had one here (loaded or sent by another process) and removes objects whose ZDO is gone.</summary>
    void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (var zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (zdo.m_hadInstance || m_instances.ContainsKey(zdo)) continue;
            zdo.m_hadInstance = true;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) continue;
            ZNetView.s_initZDO = zdo;
            try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.s_initZDO = null; }
        }
        foreach (var kv in m_instances.ToList())
            if (!kv.Key.IsValid()) { m_instances.Remove(kv.Key); if (kv.Value != null) { kv.Value.ResetZDO(); UnityEngine.Object.Destroy(kv.Value.gameObject); } }
    }
}
