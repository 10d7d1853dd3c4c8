// Stand-in for the game's network and save types (ZPackage, ZDO, ZDOMan, ZDOVars, ZNetView, ZNet), written
// from the plugin's calls; not the real game. One process, no server: the local peer and the peers named in
// the world file share one id space; a request to another peer's object is answered a frame later.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_stream = new MemoryStream(); m_writer = new BinaryWriter(m_stream); }
    /// <summary>
    /// A package built from bytes can only be read here, and one built empty can only be written;
    /// the game's package has both a reader and a writer in either case.
    /// </summary>
    public ZPackage(byte[] data) { m_stream = new MemoryStream(data, false); m_reader = new BinaryReader(m_stream); }
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() { m_writer?.Flush(); return m_stream.ToArray(); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly string s_items = "items", s_inUse = "inUse", s_fuel = "fuel", s_creator = "creator",
        s_creatorIndex = "creatorIndex", s_playerID = "playerID", s_queued = "queued", s_content = "content",
        s_ammo = "ammo", s_ammoType = "ammoType", s_enabled = "enabled";
}

// A networked object's typed values and its owner.
public class ZDO
{
    public ZDOID m_uid;
    long m_owner;
    public readonly SortedDictionary<string, object> m_values = new SortedDictionary<string, object>(StringComparer.Ordinal);

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string key, int value) => m_values[key] = value;
    public void Set(string key, long value) => m_values[key] = value;
    public void Set(string key, float value) => m_values[key] = value;
    public void Set(string key, bool value) => m_values[key] = value;
    public void Set(string key, string value) => m_values[key] = value;
    public void Set(string key, byte[] value) => m_values[key] = value;

    public int GetInt(string key, int defaultValue = 0) =>
        m_values.TryGetValue(key, out var v) ? v is int i ? i : v is bool b ? (b ? 1 : 0) : defaultValue : defaultValue;
    public long GetLong(string key, long defaultValue = 0) =>
        m_values.TryGetValue(key, out var v) ? v is long l ? l : v is int i ? i : defaultValue : defaultValue;
    public float GetFloat(string key, float defaultValue = 0) =>
        m_values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
    public bool GetBool(string key, bool defaultValue = false) =>
        m_values.TryGetValue(key, out var v) ? v is bool b ? b : v is int i ? i != 0 : defaultValue : defaultValue;
    public string GetString(string key, string defaultValue = "") =>
        m_values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    public byte[] GetByteArray(string key, byte[] defaultValue = null) =>
        m_values.TryGetValue(key, out var v) && v is byte[] b ? b : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    public static long s_sessionID = 1001;
    readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    uint m_next = 1;

    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_next++) };
        zdo.SetOwner(s_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    void Awake() { m_zdo = ZDOMan.instance.CreateNewZDO(); }
    void OnDestroy() { if (m_zdo != null) ZDOMan.instance.DestroyZDO(m_zdo); m_zdo = null; }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    // Sends a call to the peer that owns this object; it arrives on a later frame.
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (ZNet.instance) ZNet.instance.Send(this, target, method, parameters);
    }
}

public class PlayerHistoryEntry
{
    public long m_playerID;
    public string m_displayName;
}

public class World
{
    public long m_uid;
    public readonly List<PlayerHistoryEntry> m_playerHistory = new List<PlayerHistoryEntry>();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world = new World();

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    struct Call { public ZNetView View; public float Due; public string Method; public object[] Args; }
    readonly List<Call> m_queue = new List<Call>();
    // Seconds a peer takes to answer (the world file's "lag"); others answer on the next frame.
    public readonly Dictionary<long, float> m_peerLag = new Dictionary<long, float>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public long GetWorldUID() => m_world.m_uid;
    public World GetWorld() => m_world;

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (var p in Player.s_players)
            if (p && p.m_nview && p.m_nview.IsValid())
                list.Add(new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.m_nview.GetZDO().m_uid });
        return list;
    }

    internal void Send(ZNetView view, long target, string method, object[] args) =>
        m_queue.Add(new Call { View = view, Due = Time.time + (m_peerLag.TryGetValue(target, out var lag) ? lag : 0f), Method = method, Args = args });

    // Delivers the calls that are due to the object's owner, which is always handled here.
    void Update()
    {
        var calls = m_queue.FindAll(c => c.Due < Time.time);
        m_queue.RemoveAll(c => c.Due < Time.time);
        foreach (var call in calls)
        {
            if (!call.View || !call.View.IsValid()) continue;
            var container = call.View.GetComponent<Container>();
            // Only RPC_RequestOpen sent to an object with a Container is delivered, and calls to
            // any other method are dropped; the game dispatches every registered RPC by name.
            if (call.Method == "RPC_RequestOpen" && container) container.RPC_RequestOpen(ZDOMan.GetSessionID(), (long)call.Args[0]);
        }
    }
}
