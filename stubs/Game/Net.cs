// Stand-in for the game's network layer on one machine that is both server and client: ZDO is a
// real key-value store, ZPackage really writes and reads, ZNetView and ZRoutedRpc deliver calls
// locally.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// String hashes key every ZDO value and every registered call, and ZDOMan must be constructed
/// before any ZNetView wakes, since Awake creates no ZDO while no instance exists.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>The game's stable string hash (same value on every run).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public static long NullUser = 0L;
    public static long UnknownFormerUser = -1L;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public ObjectType Type;
    public bool Persistent = true;
    public uint DataRevision;
    public uint OwnerRevision;
    private long _owner;
    private int _prefab;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 pos) => _position = pos;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rot) => _rotation = rot;
    public long GetOwner() => _owner;
    public void SetOwner(long uid) { if (_owner != uid) SetOwnerInternal(uid); }
    public void SetOwnerInternal(long uid) { _owner = uid; OwnerRevision++; }
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
    public bool HasOwner() => _owner != 0L;

    private void Put(int hash, object value) { _values[hash] = value; DataRevision++; }
    private T Read<T>(int hash, T def) => _values.TryGetValue(hash, out object v) && v is T t ? t : def;

    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);
    public void Set(int hash, ZDOID id) { Put(hash, id.UserID); Put(hash + 1, (long)id.ID); }
    /// <summary>
    /// Only the pair's Key is used, with the id part at Key + 1, whereas the game's ZDO writes the
    /// two halves under the pair's Key and Value.
    /// </summary>
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) => Set(hashPair.Key, id);

    public float GetFloat(string name, float def = 0f) => Read(name.GetStableHashCode(), def);
    public float GetFloat(int hash, float def = 0f) => Read(hash, def);
    public int GetInt(string name, int def = 0) => Read(name.GetStableHashCode(), def);
    public int GetInt(int hash, int def = 0) => Read(hash, def);
    public bool GetBool(string name, bool def = false) => GetBool(name.GetStableHashCode(), def);
    public bool GetBool(int hash, bool def = false) => _values.TryGetValue(hash, out object v) && v is int i ? i != 0 : def;
    public long GetLong(string name, long def = 0L) => Read(name.GetStableHashCode(), def);
    public long GetLong(int hash, long def = 0L) => Read(hash, def);
    public string GetString(string name, string def = "") => Read(name.GetStableHashCode(), def);
    public string GetString(int hash, string def = "") => Read(hash, def);
    public Vector3 GetVec3(string name, Vector3 def) => Read(name.GetStableHashCode(), def);
    public Vector3 GetVec3(int hash, Vector3 def) => Read(hash, def);
    public byte[] GetByteArray(string name, byte[] def = null) => Read(name.GetStableHashCode(), def);
    public byte[] GetByteArray(int hash, byte[] def = null) => Read(hash, def);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public ZDOID GetZDOID(int hash) => new ZDOID(Read(hash, 0L), (uint)Read(hash + 1, 0L));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair) => GetZDOID(hashPair.Key);

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(_values.Count);
        foreach (KeyValuePair<int, object> kv in _values)
        {
            pkg.Write(kv.Key);
            switch (kv.Value)
            {
                case float f: pkg.Write((byte)0); pkg.Write(f); break;
                case int i: pkg.Write((byte)1); pkg.Write(i); break;
                case long l: pkg.Write((byte)2); pkg.Write(l); break;
                case string s: pkg.Write((byte)3); pkg.Write(s); break;
                case Vector3 v: pkg.Write((byte)4); pkg.Write(v); break;
                case Quaternion q: pkg.Write((byte)5); pkg.Write(q); break;
                case byte[] b: pkg.Write((byte)6); pkg.Write(b); break;
            }
        }
    }

    public void Deserialize(ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadByte())
            {
                case 0: _values[key] = pkg.ReadSingle(); break;
                case 1: _values[key] = pkg.ReadInt(); break;
                case 2: _values[key] = pkg.ReadLong(); break;
                case 3: _values[key] = pkg.ReadString(); break;
                case 4: _values[key] = pkg.ReadVector3(); break;
                case 5: _values[key] = pkg.ReadQuaternion(); break;
                case 6: _values[key] = pkg.ReadByteArray(); break;
            }
        }
        DataRevision++;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint _nextId;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(s_sessionID, ++_nextId), position, prefabHash);

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        ZDO zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) HandleDestroyedZDO(zdo.m_uid); }
    public void HandleDestroyedZDO(ZDOID uid) => m_objectsByID.Remove(uid);

    /// <summary>
    /// Gathers every match in a single call and reports done at once, whereas the game scans a
    /// share of the world per call and returns false until it has finished.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index == 0) zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = 1;
        return true;
    }

    /// <summary>
    /// Sends nothing in this stub, unlike the game, which queues the ZDO for that peer.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
    /// <summary>
    /// Always true in this stub, while the game checks the position against that peer's active
    /// area.
    /// </summary>
    public bool IsInPeerActiveArea(Vector3 pos, long peer) => true;
}

public class ZPackage
{
    private MemoryStream _stream = new MemoryStream();
    private BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage() { _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _writer.Write(data); _stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public byte[] GetArray() { _writer.Flush(); return _stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)_stream.Length;
    public void Clear() { _stream.SetLength(0); _stream.Position = 0; }

    public void Write(int v) => _writer.Write(v);
    public void Write(uint v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(ulong v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(double v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(byte v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(Vector2i v) { _writer.Write(v.x); _writer.Write(v.y); }
    public void Write(Quaternion q) { _writer.Write(q.x); _writer.Write(q.y); _writer.Write(q.z); _writer.Write(q.w); }
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }

    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public byte ReadByte() => _reader.ReadByte();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
}

/// <summary>Named remote calls of one object; on this machine every call is delivered at once.</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    internal ZDO m_zdo;
    private readonly Dictionary<int, Delegate> _rpcs = new Dictionary<int, Delegate>();
    public static bool m_forceDisableInit;
    /// <summary>Around making an object only for its ZDO: the caller destroys the object, the ZDO stays (nothing else differs here).</summary>
    public static void StartGhostInit() { }
    public static void FinishGhostInit() { }

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        string prefab = Utils.GetPrefabName(gameObject);
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.Type = m_type;
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() { ZDOMan.instance?.DestroyZDO(m_zdo); UnityEngine.Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Unregister(string name) => _rpcs.Remove(name.GetStableHashCode());

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZNetView.Everybody, method, parameters);
    /// <summary>
    /// targetID is ignored: the handler registered on this view runs at once on this machine, where
    /// the game routes the call to the chosen peers. A name with no handler does nothing.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (_rpcs.TryGetValue(method.GetStableHashCode(), out Delegate d)) ZRoutedRpc.Deliver(d, parameters);
    }

    public const long Everybody = 0L;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public Action<long> m_onNewPeer;

    /// <summary>
    /// The server flag is ignored here, unlike the game, which uses it to decide how calls are
    /// routed.
    /// </summary>
    public ZRoutedRpc(bool server) { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B, K, M>(string name, Action<long, T, U, V, B, K, M> f) => m_functions[name.GetStableHashCode()] = f;
    public long GetServerPeerID() => ZDOMan.GetSessionID();

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
    /// <summary>
    /// targetPeerID is ignored: any registered handler runs here at once instead of being sent to
    /// the chosen peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate d)) Deliver(d, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetView view = zdo != null ? ZNetScene.instance?.FindInstance(zdo) : null;
        view?.InvokeRPC(targetPeerID, methodName, parameters);
    }

    /// <summary>Calls a handler as a remote call would: the sender is this machine, packages arrive unread.</summary>
    internal static void Deliver(Delegate d, object[] parameters)
    {
        object[] args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        try { d.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException); }
    }
}

public class ZRpc
{
    /// <summary>
    /// Both bodies are empty in this stub: nothing is sent and no handler is kept, unlike the
    /// game's ZRpc, which talks to a connected peer.
    /// </summary>
    public void Invoke(string method, params object[] parameters) { }
    public void Register<T>(string name, Action<ZRpc, T> f) { }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZRpc m_rpc = new ZRpc();
    public ZDOID m_characterID;
    public bool IsReady() => true;
}
