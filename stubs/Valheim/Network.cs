// Stand-in for the game's one-peer network layer (ZDO, ZNet, ZNetView, ZNetScene), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
    public bool IsNone() => this == None;
}

/// <summary>A networked object's record: keyed values (string keys hash to the int keys), owner,
/// prefab hash and position. A record with a live ZNetView reads its position from that object.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    public readonly Dictionary<int, object> m_values = new();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() =>
        ZNetScene.m_instances.TryGetValue(this, out ZNetView view) && view ? view.transform.position : m_position;

    T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;
    public void Set<T>(int key, T value) => m_values[key] = value;
    public void Set<T>(string name, T value) => m_values[name.GetStableHashCode()] = value;
    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0) => Get(key, defaultValue);
    public bool GetBool(int key, bool defaultValue = false) => Get(key, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
}

/// <summary>Hands out the records by id. The one peer's session id owns what it makes.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; } = new();
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    uint m_nextUid = 1;

    /// <summary>
    /// Always 1 in this stub. The game's ZDOMan makes a random session id each run, so owner and
    /// creator ids made here can't be compared with ids from the game.
    /// </summary>
    public static long GetSessionID() => 1L;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new() { m_uid = new ZDOID(GetSessionID(), m_nextUid++), m_owner = GetSessionID(), m_prefab = prefabHash, m_position = position };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

/// <summary>Binary package for RPC arguments and stored blobs; reads start where the data starts.</summary>
public class ZPackage
{
    readonly MemoryStream m_stream = new();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(string value) => m_writer.Write(value ?? "");
    public void Write(int value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public void Write(ZDOID value) { m_writer.Write(value.UserID); m_writer.Write(value.ID); }
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public Vector3 ReadVector3() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public void Awake() => instance = this;
    /// <summary>
    /// Gives seconds since this Unity run started, so the value starts near zero on every launch.
    /// The game's ZNet gives network time, which the server keeps and saves with the world.
    /// </summary>
    public double GetTimeSeconds() => Time.timeAsDouble;
}

/// <summary>Makes its object's record when it wakes (prefab hash from the object's prefab name) and
/// dispatches RPCs at once on this one peer, the sender being the local session.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    [NonSerialized] public ZDO m_zdo;
    [NonSerialized] public bool m_released;
    [NonSerialized] public Dictionary<int, Action<long, object[]>> m_functions = new();

    public void Awake() => Init();
    // Other components may ask for the record while their Awake runs before this one's.
    void Init()
    {
        if (m_zdo != null || m_released || !gameObject.activeInHierarchy) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.m_instances[m_zdo] = this;
    }
    public void OnDestroy()
    {
        m_released = true;
        if (m_zdo == null) return;
        ZNetScene.m_instances.Remove(m_zdo);
        ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }
    public bool IsValid() { Init(); return m_zdo != null; }
    public ZDO GetZDO() { Init(); return m_zdo; }
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else { OnDestroy(); UnityEngine.Object.Destroy(gameObject); }
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0], (U)args[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0], (U)args[1], (V)args[2]);

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }
    /// <summary>Only this peer exists: a call to it or to everybody runs here at once, with each
    /// package copied as the wire would copy it; a call to any other peer goes nowhere.</summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID()) return;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> function)) return;
        function(ZDOMan.GetSessionID(), Array.ConvertAll(parameters, p => p is ZPackage package ? new ZPackage(package.GetArray()) : p));
    }
}

// Stand-in shorthands: a missing or destroyed view is neither valid nor owned.
static class ZNetViewChecks
{
    public static bool Valid(this ZNetView view) => view != null && view.IsValid();
    public static bool Owned(this ZNetView view) => view != null && view.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public static readonly Dictionary<ZDO, ZNetView> m_instances = new();
    public List<GameObject> m_prefabs = new();
    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name.GetStableHashCode());
    public GameObject FindInstance(ZDOID id) =>
        ZDOMan.instance.GetZDO(id) is ZDO zdo && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    public void Destroy(GameObject go)
    {
        go.GetComponent<ZNetView>()?.OnDestroy();
        UnityEngine.Object.Destroy(go);
    }
}

namespace Splatform
{
    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new();
    }
    public class DistributionPlatform
    {
        public PlatformUser LocalUser { get; } = new();
    }
    public class PlatformUser
    {
        public string PlatformUserID = "Local_1";
    }
}
