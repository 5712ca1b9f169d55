// Stand-in for the game Valheim (network: packages, ZDOs, peers, routed RPCs): written from the plug-in's calls, not from the game.
// Transport: every peer has an ISocket that carries whole ZPackages (one message each, first a string kind:
// "rpc" = a routed RPC, "zdo" = a ZDO's data, "zdodel" = a destroyed ZDO; ZNet adds "hello"/"welcome"/"refused",
// "character", "time", "players"). In-process peers use LocalSocket; other processes ZSocketTcp (NetTcp.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>A binary writer/reader over one byte buffer.</summary>
public class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer; BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8); m_reader = new BinaryReader(m_stream, Encoding.UTF8); }
    public ZPackage(string base64) : this() { Load(Convert.FromBase64String(base64 ?? "")); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public void Load(byte[] data) { Clear(); m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public void Write(int v) => m_writer.Write(v); public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v); public void Write(ulong v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v); public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v); public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { v ??= Array.Empty<byte>(); m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public int ReadInt() => m_reader.ReadInt32(); public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64(); public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle(); public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean(); public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    /// <summary>Writes one RPC argument by its runtime type (stand-in helper for ZRoutedRpc).</summary>
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break; case uint v: Write(v); break; case long v: Write(v); break; case ulong v: Write(v); break;
            case float v: Write(v); break; case double v: Write(v); break; case bool v: Write(v); break; case byte v: Write(v); break;
            case string v: Write(v); break; case byte[] v: Write(v); break; case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break; case Quaternion v: Write(v); break; case ZDOID v: Write(v); break; case Vector2i v: Write(v); break;
            case null: throw new ArgumentNullException("RPC argument");
            default: throw new ArgumentException("RPC argument of type " + o.GetType() + " is not supported");
        }
    }
    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt(); if (t == typeof(uint)) return ReadUInt(); if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong(); if (t == typeof(float)) return ReadSingle(); if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool(); if (t == typeof(byte)) return ReadByte(); if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray(); if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3(); if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID(); if (t == typeof(Vector2i)) return ReadVector2i();
        throw new ArgumentException("RPC argument of type " + t + " is not supported");
    }
}

/// <summary>A zone (sector) coordinate.</summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

/// <summary>The id of a ZDO: the session that made it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static readonly ZDOID None = default;
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID v && Equals(v);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Hashes of the ZDO keys the game itself writes.</summary>
public static class ZDOVars
{
    static int H(string s) => s.GetStableHashCode();
    public static readonly int s_playerID = H("playerID"), s_playerName = H("playerName"), s_creator = H("creator"), s_fuel = H("fuel"),
        s_modelIndex = H("ModelIndex"), s_skinColor = H("SkinColor"), s_hairColor = H("HairColor"),
        s_beardItem = H("BeardItem"), s_hairItem = H("HairItem"), s_helmetItem = H("HelmetItem"), s_chestItem = H("ChestItem"),
        s_legItem = H("LegItem"), s_shoulderItem = H("ShoulderItem"), s_shoulderItemVariant = H("ShoulderItemVariant"),
        s_utilityItem = H("UtilityItem"), s_trinketItem = H("TrinketItem"), s_rightItem = H("RightItem"),
        s_leftItem = H("LeftItem"), s_leftItemVariant = H("LeftItemVariant");
}

/// <summary>One networked object's data: owner, prefab, position, rotation and typed values by key hash.</summary>
public class ZDO
{
    public ZDOID m_uid;
    long m_owner; int m_prefab; Vector3 m_position; Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true, m_hadInstance;
    public bool Persistent, Distant;
    /// <summary>Grows on every change; replication sends a ZDO again when it grew.</summary>
    public uint DataRevision;
    readonly Dictionary<int, int> m_ints = new(); readonly Dictionary<int, float> m_floats = new(); readonly Dictionary<int, long> m_longs = new();
    readonly Dictionary<int, string> m_strings = new(); readonly Dictionary<int, Vector3> m_vec3 = new();
    readonly Dictionary<int, Quaternion> m_quats = new(); readonly Dictionary<int, byte[]> m_bytes = new();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }
    void Changed() => DataRevision++;
    static int K(string name) => name.GetStableHashCode();
    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; Changed(); } }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int hash) { if (m_prefab != hash) { m_prefab = hash; Changed(); } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) { if (m_position != p) { m_position = p; Changed(); } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion r) { if (m_rotation != r) { m_rotation = r; Changed(); } }
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    static void Put<T>(Dictionary<int, T> d, int key, T v, ZDO z) { if (d.TryGetValue(key, out var old) && EqualityComparer<T>.Default.Equals(old, v)) return; d[key] = v; z.Changed(); }
    public void Set(string name, int v) => Set(K(name), v); public void Set(int hash, int v) => Put(m_ints, hash, v, this);
    public void Set(int hash, int v, bool okForNotOwner) => Set(hash, v);
    public void Set(string name, float v) => Set(K(name), v); public void Set(int hash, float v) => Put(m_floats, hash, v, this);
    public void Set(string name, long v) => Set(K(name), v); public void Set(int hash, long v) => Put(m_longs, hash, v, this);
    public void Set(string name, string v) => Set(K(name), v); public void Set(int hash, string v) => Put(m_strings, hash, v ?? "", this);
    public void Set(string name, bool v) => Set(K(name), v); public void Set(int hash, bool v) => Set(hash, v ? 1 : 0);
    public void Set(string name, Vector3 v) => Set(K(name), v); public void Set(int hash, Vector3 v) => Put(m_vec3, hash, v, this);
    public void Set(string name, Quaternion v) => Set(K(name), v); public void Set(int hash, Quaternion v) => Put(m_quats, hash, v, this);
    public void Set(string name, byte[] v) => Set(K(name), v); public void Set(int hash, byte[] v) { m_bytes[hash] = v; Changed(); }
    static T Get<T>(Dictionary<int, T> d, int key, T def) => d.TryGetValue(key, out var v) ? v : def;
    public int GetInt(string name, int defaultValue = 0) => GetInt(K(name), defaultValue); public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(K(name), defaultValue); public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(K(name), defaultValue); public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(K(name), defaultValue); public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(K(name), defaultValue); public bool GetBool(int hash, bool defaultValue = false) => Get(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(K(name), defaultValue); public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3, hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(K(name), defaultValue); public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(m_quats, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(K(name), defaultValue); public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_bytes, hash, defaultValue);

    /// <summary>Writes the whole ZDO (for replication and the world file).</summary>
    public void Serialize(ZPackage p)
    {
        p.Write(m_uid); p.Write(m_owner); p.Write(m_prefab); p.Write(m_position); p.Write(m_rotation); p.Write(Persistent); p.Write(Distant); p.Write(DataRevision);
        p.Write(m_ints.Count); foreach (var kv in m_ints) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_floats.Count); foreach (var kv in m_floats) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_longs.Count); foreach (var kv in m_longs) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_strings.Count); foreach (var kv in m_strings) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_vec3.Count); foreach (var kv in m_vec3) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_quats.Count); foreach (var kv in m_quats) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_bytes.Count); foreach (var kv in m_bytes) { p.Write(kv.Key); p.Write(kv.Value); }
    }
    /// <summary>Reads what Serialize wrote, replacing this ZDO's data (the id is read first by the caller).</summary>
    public void Deserialize(ZPackage p)
    {
        m_owner = p.ReadLong(); m_prefab = p.ReadInt(); m_position = p.ReadVector3(); m_rotation = p.ReadQuaternion();
        Persistent = p.ReadBool(); Distant = p.ReadBool(); DataRevision = p.ReadUInt();
        m_ints.Clear(); for (int n = p.ReadInt(); n > 0; n--) m_ints[p.ReadInt()] = p.ReadInt();
        m_floats.Clear(); for (int n = p.ReadInt(); n > 0; n--) m_floats[p.ReadInt()] = p.ReadSingle();
        m_longs.Clear(); for (int n = p.ReadInt(); n > 0; n--) m_longs[p.ReadInt()] = p.ReadLong();
        m_strings.Clear(); for (int n = p.ReadInt(); n > 0; n--) m_strings[p.ReadInt()] = p.ReadString();
        m_vec3.Clear(); for (int n = p.ReadInt(); n > 0; n--) m_vec3[p.ReadInt()] = p.ReadVector3();
        m_quats.Clear(); for (int n = p.ReadInt(); n > 0; n--) m_quats[p.ReadInt()] = p.ReadQuaternion();
        m_bytes.Clear(); for (int n = p.ReadInt(); n > 0; n--) m_bytes[p.ReadInt()] = p.ReadByteArray();
    }
}

/// <summary>Which sectors around a sector a search covers: the near square and a distant ring.</summary>
public class SimulationDistance
{
    public int m_area, m_distantArea; public bool m_all;
    /// <param name="all">true: every ZDO counts; false: only persistent ones.</param>
    public SimulationDistance(int area, int distantArea, bool all) { m_area = area; m_distantArea = distantArea; m_all = all; }
}

/// <summary>All ZDOs of this process, by id. The server replicates them to every peer (ZNet.Update).</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    public static long GetSessionID() => s_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    internal readonly List<ZDOID> m_destroyed = new();

    public ZDOMan(long sessionID) { instance = this; s_sessionID = sessionID; }
    /// <summary>Stand-in: the next running number (a client gets it from its server, past what it made there before).</summary>
    internal void SetNextUid(uint next) { if (next > m_nextUid) m_nextUid = next; }
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position); zdo.SetPrefab(prefabHash); zdo.SetOwner(s_sessionID);
        m_objectsByID[id] = zdo; return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false; m_destroyed.Add(zdo.m_uid);
    }
    public int NrOfObjects() => m_objectsByID.Count;
    public List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var z in m_objectsByID.Values)
        {
            if (!area.m_all && !z.Persistent) continue;
            var s = z.GetSector(); int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= area.m_area) sectorObjects.Add(z);
            else if (distantSectorObjects != null && d <= area.m_area + area.m_distantArea) distantSectorObjects.Add(z);
        }
    }
    /// <summary>Adds the ZDOs of that prefab in steps of 256 ZDOs from index; true once every ZDO was seen.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = m_objectsByID.Values.ToList();
        int end = Math.Min(all.Count, index + 256);
        for (; index < end; index++) if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }

    /// <summary>Takes in a ZDO another process sent ("zdo" message body); newer data wins.</summary>
    internal ZDO Receive(ZPackage p)
    {
        var id = p.ReadZDOID();
        var incoming = new ZDO(id, Vector3.zero); incoming.Deserialize(p);
        if (!m_objectsByID.TryGetValue(id, out var zdo)) { m_objectsByID[id] = incoming; return incoming; }
        if (zdo.IsOwner() && incoming.GetOwner() == zdo.GetOwner()) return zdo;   // our own changes stay ours
        uint old = zdo.DataRevision;
        var pkg = new ZPackage(); incoming.Serialize(pkg); pkg.SetPos(0); pkg.ReadZDOID(); zdo.Deserialize(pkg);
        zdo.DataRevision = Math.Max(old + 1, zdo.DataRevision);   // newer than anything sent before, so it goes on to the others
        return zdo;
    }
    internal void ReceiveDestroyed(ZDOID id) { if (m_objectsByID.TryGetValue(id, out var z)) { m_objectsByID.Remove(id); z.m_valid = false; m_destroyed.Add(id); } }

    /// <summary>Sends every ZDO whose revision grew since the last send to that peer, and the destroyed ones.</summary>
    /// <param name="everything">false: leaves out what the peer owns (its own changes); a client sends only what it owns.</param>
    internal void SendTo(ZNetPeer peer, bool everything, IEnumerable<ZDOID> destroyed)
    {
        bool server = ZNet.instance == null || ZNet.instance.IsServer();
        foreach (var id in destroyed) { var m = new ZPackage(); m.Write("zdodel"); m.Write(id); peer.m_socket.Send(m); peer.m_zdoSent.Remove(id); }
        foreach (var z in m_objectsByID.Values)
        {
            if (!server && !z.IsOwner()) continue;
            if (!everything && z.GetOwner() == peer.m_uid) continue;   // the peer made these changes itself
            if (peer.m_zdoSent.TryGetValue(z.m_uid, out var rev) && rev == z.DataRevision) continue;
            peer.m_zdoSent[z.m_uid] = z.DataRevision;
            var m = new ZPackage(); m.Write("zdo"); z.Serialize(m); peer.m_socket.Send(m);
        }
    }

    /// <summary>Writes every persistent ZDO to a file (stand-in world save).</summary>
    public void Save(string path)
    {
        var p = new ZPackage(); var list = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        p.Write(list.Count); foreach (var z in list) z.Serialize(p);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllBytes(path, p.GetArray());
    }
    /// <summary>Reads a file Save wrote; ZNetScene then makes the objects for the loaded ZDOs.</summary>
    public void Load(string path)
    {
        if (!File.Exists(path)) return;
        var p = new ZPackage(File.ReadAllBytes(path));
        for (int n = p.ReadInt(); n > 0; n--)
        {
            var z = new ZDO(p.ReadZDOID(), Vector3.zero); z.Deserialize(p);
            z.SetOwner(s_sessionID); m_objectsByID[z.m_uid] = z;
            if (z.m_uid.UserID == s_sessionID && z.m_uid.ID >= m_nextUid) m_nextUid = z.m_uid.ID + 1;
        }
    }
}

/// <summary>A connection that carries whole packages.</summary>
public interface ISocket
{
    bool IsConnected(); void Send(ZPackage pkg); ZPackage Recv(); string GetHostName(); void Close();
}

/// <summary>In-process socket: one end of a pair; what one end sends the other receives.</summary>
public class LocalSocket : ISocket
{
    readonly Queue<ZPackage> m_inbox = new(); LocalSocket m_other; string m_hostName; bool m_open = true;
    public LocalSocket(string hostName) { m_hostName = hostName; }
    /// <summary>Two connected ends: a (the server's end, host name of the remote) and b (the remote's end).</summary>
    public static void Pair(string remoteHost, string serverHost, out LocalSocket a, out LocalSocket b)
    { a = new LocalSocket(remoteHost); b = new LocalSocket(serverHost); a.m_other = b; b.m_other = a; }
    public bool IsConnected() => m_open && m_other != null && m_other.m_open;
    public void Send(ZPackage pkg) { if (IsConnected()) m_other.m_inbox.Enqueue(new ZPackage(pkg.GetArray())); }
    public ZPackage Recv() => m_inbox.Count > 0 ? m_inbox.Dequeue() : null;
    public int Pending() => m_inbox.Count;
    public string GetHostName() => m_hostName;
    public void Close() => m_open = false;
}

/// <summary>A connected peer as the server (or a client, for its server) sees it.</summary>
public class ZNetPeer
{
    public long m_uid; public string m_playerName = ""; public ZDOID m_characterID; public Vector3 m_refPos;
    public ISocket m_socket; public bool m_server;
    /// <summary>Stand-in: for an in-process peer, the remote's end of its socket (what a test reads and writes).</summary>
    public LocalSocket m_remote;
    internal readonly Dictionary<ZDOID, uint> m_zdoSent = new();
    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_server = server; }
    public bool IsReady() => m_uid != 0L && m_socket != null && m_socket.IsConnected();
    /// <summary>Stand-in (in-process peer): the remote player sends a routed RPC; the server routes it on its next frame.</summary>
    public void RemoteInvoke(long target, string method, params object[] args) => m_remote.Send(ZRoutedRpc.Message(m_uid, target, method, args));
    /// <summary>Stand-in (in-process peer): the routed RPCs that reached the remote player since the last call (ZDO and time messages are skipped).</summary>
    public List<ZRoutedRpc.RoutedRPCData> RemoteReceived()
    {
        var list = new List<ZRoutedRpc.RoutedRPCData>();
        for (ZPackage m; (m = m_remote.Recv()) != null;)
            if (m.ReadString() == "rpc") { var d = new ZRoutedRpc.RoutedRPCData(); d.Deserialize(m); list.Add(d); }
        return list;
    }
}

/// <summary>
/// RPCs routed by peer id: to one peer, or to everybody (ZRoutedRpc.Everybody). The sender's id goes along.
/// On the server a message for another peer is forwarded over that peer's socket; a client sends
/// everything not for itself to the server.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    public class RoutedRPCData
    {
        public long m_msgID, m_senderPeerID, m_targetPeerID; public ZDOID m_targetZDO; public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();
        public void Serialize(ZPackage p) { p.Write(m_msgID); p.Write(m_senderPeerID); p.Write(m_targetPeerID); p.Write(m_targetZDO); p.Write(m_methodHash); p.Write(m_parameters); }
        public void Deserialize(ZPackage p) { m_msgID = p.ReadLong(); m_senderPeerID = p.ReadLong(); m_targetPeerID = p.ReadLong(); m_targetZDO = p.ReadZDOID(); m_methodHash = p.ReadInt(); m_parameters = p.ReadPackage(); }
        /// <summary>Stand-in: the registered name of the method (any process registered it), or null.</summary>
        public string MethodName => s_names.TryGetValue(m_methodHash, out var n) ? n : null;
    }
    readonly bool m_server; long m_rpcMsgID;
    readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();
    static readonly Dictionary<int, string> s_names = new();

    public ZRoutedRpc(bool server) { instance = this; m_server = server; }
    long MyId => ZDOMan.GetSessionID();

    void Add(string name, Action<long, ZPackage> f) { int h = name.GetStableHashCode(); m_functions[h] = f; s_names[h] = name; }
    public void Register(string name, Action<long> f) => Add(name, (s, p) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, p) => f(s, (T)p.ReadObject(typeof(T))));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (s, p) => { var a = (T)p.ReadObject(typeof(T)); f(s, a, (U)p.ReadObject(typeof(U))); });
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, (s, p) => { var a = (T)p.ReadObject(typeof(T)); var b = (U)p.ReadObject(typeof(U)); f(s, a, b, (V)p.ReadObject(typeof(V))); });
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => Add(name, (s, p) => { var a = (T)p.ReadObject(typeof(T)); var b = (U)p.ReadObject(typeof(U)); var c = (V)p.ReadObject(typeof(V)); f(s, a, b, c, (W)p.ReadObject(typeof(W))); });
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Stand-in helper: the routed-RPC message a peer with id sender would send (for in-process peers and tests).</summary>
    public static ZPackage Message(long sender, long target, string methodName, params object[] parameters)
    {
        var data = Data(sender, target, methodName, parameters);
        var m = new ZPackage(); m.Write("rpc"); data.Serialize(m); return m;
    }
    static RoutedRPCData Data(long sender, long target, string methodName, object[] parameters)
    {
        var data = new RoutedRPCData { m_senderPeerID = sender, m_targetPeerID = target, m_methodHash = methodName.GetStableHashCode() };
        s_names[data.m_methodHash] = methodName;
        foreach (var o in parameters) data.m_parameters.WriteObject(o);
        return data;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = Data(MyId, targetPeerID, methodName, parameters); data.m_msgID = ++m_rpcMsgID;
        Route(data, null);
    }

    /// <summary>Delivers here and/or passes on. from: the peer the message came in from (null when made here).</summary>
    internal void Route(RoutedRPCData data, ZNetPeer from)
    {
        var net = ZNet.instance;
        var peers = net != null ? net.GetPeers() : new List<ZNetPeer>();
        if (m_server)
        {
            if (data.m_targetPeerID == Everybody) { foreach (var p in peers) if (p != from) Send(p, data); Handle(data); }
            else if (data.m_targetPeerID == MyId) Handle(data);
            else { var p = net?.GetPeer(data.m_targetPeerID); if (p != null) Send(p, data); }
        }
        else if (from != null || data.m_targetPeerID == MyId) Handle(data);
        else
        {
            foreach (var p in peers) if (p.m_server) Send(p, data);
            if (data.m_targetPeerID == Everybody) Handle(data);
        }
    }
    static void Send(ZNetPeer peer, RoutedRPCData data)
    {
        if (peer.m_socket == null) return;
        var m = new ZPackage(); m.Write("rpc"); data.Serialize(m); peer.m_socket.Send(m);
    }
    void Handle(RoutedRPCData data)
    {
        if (!m_functions.TryGetValue(data.m_methodHash, out var f)) return;
        f(data.m_senderPeerID, new ZPackage(data.m_parameters.GetArray()));
    }
}
