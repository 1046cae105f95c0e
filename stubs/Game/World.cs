// Stand-in for the game's world singletons (ZNet, ZNetScene, ObjectDB, ZoneSystem, Game, Utils,
// ZDOVars) and StandInWorld, which the host uses to build a world of plain prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Runs a world on one machine. ZNet always acts as the server, and its clock starts an hour in and
/// counts up from when it starts. ZNet's Awake also creates the ZDO manager and routed RPC when
/// they are missing. ZNetScene maps stable name hashes to prefabs and ZDOs to their views, and
/// ZoneSystem and Game give fixed ground, no blocking and unscaled drops.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_rodOwner = "rodOwner".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_bait = "Bait".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public static class Utils
{
    /// <summary>The prefab name of an instance: its name without "(Clone)" and what follows.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
}

public partial class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
        public CrossNetworkUserInfo m_userInfo;
    }

    public struct CrossNetworkUserInfo
    {
        public Splatform.PlatformUserID m_id;
        public string m_displayName;
    }

    public static ZNet instance;
    /// <summary>Whether this machine is a dedicated server (no local player).</summary>
    public static bool Dedicated;
    private double _time;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan(1000L + new System.Random().Next(1, 1000000));
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(true);
    }

    public void Update() => _time += Time.deltaTime;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Always true in this stub, whereas the game answers true only on the machine that hosts the
    /// world.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => Dedicated;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(_time + 3600);
    public double GetTimeSeconds() => _time + 3600;
    public List<ZNetPeer> GetPeers() => _peers;
    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(p => p.m_uid == uid);
    public long GetServerPeerID() => ZDOMan.GetSessionID();
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    public List<PlayerInfo> GetPlayerList() =>
        Player.GetAllPlayers().Select(p => new PlayerInfo
        {
            m_name = p.GetPlayerName(),
            m_characterID = p.GetZDOID(),
            m_userInfo = new CrossNetworkUserInfo { m_id = new Splatform.PlatformUserID("Steam_" + p.GetPlayerID()), m_displayName = p.GetPlayerName() },
            m_publicPosition = true,
            m_position = p.transform.position
        }).ToList();

    public List<ZDO> GetAllCharacterZDOS() =>
        Player.GetAllPlayers().Select(p => p.GetComponent<ZNetView>()?.GetZDO()).Where(z => z != null).ToList();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> _instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (ZNetView v in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (v.GetZDO() != null) AddInstance(v.GetZDO(), v);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        int hash = prefab.name.GetStableHashCode();
        if (!m_namedPrefabs.ContainsKey(hash)) m_prefabs.Add(prefab);
        m_namedPrefabs[hash] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) && p != null ? p : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => _instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => _instances.Remove(zdo);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && _instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id))?.gameObject;
    /// <summary>
    /// Every point and zone counts as loaded and active in this stub, whereas the game checks the
    /// zones around the reference point.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public static bool InActiveArea(Vector2i zone, Vector3 refPoint) => true;
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => true;

    /// <summary>Makes the instance of a ZDO that has none yet (its prefab, at its position).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_forceDisableInit = true;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_forceDisableInit = false;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) { view.m_zdo = zdo; AddInstance(zdo, view); }
        return go;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) { RemoveInstance(view.GetZDO()); ZDOMan.instance?.DestroyZDO(view.GetZDO()); }
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public enum GlobalKeys { NoWorkbench, NoBuildCost, NoCraftCost, PlayerDamage, EnemyDamage, WorldLevel, Preset }

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = Physics.WaterLevel;
    private readonly HashSet<string> _globalKeys = new HashSet<string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(string name) => _globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public float GetGroundHeight(Vector3 p) => Physics.GroundHeight;
    public bool GetGroundHeight(Vector3 p, out float height) { height = Physics.GroundHeight; return true; }
    /// <summary>
    /// Never blocked in this stub, whereas the game checks for objects standing at the point.
    /// </summary>
    public bool IsBlocked(Vector3 p) => false;
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public static float m_moveStaminaRate = 1f;
    private readonly PlayerProfile _profile = new PlayerProfile();

    private void Awake() => instance = this;
    private void Start() { if (Player.m_localPlayer != null) Player.m_localPlayer.OnSpawned(false); }
    private void OnDestroy() { if (instance == this) instance = null; }

    private float _respawnAt = -1f;
    /// <summary>The dead local player spawns again at the start point (the origin) after the delay.</summary>
    public void RequestRespawn(float delay) => _respawnAt = Time.time + delay;
    private void Update()
    {
        if (_respawnAt < 0f || Time.time < _respawnAt || Player.m_localPlayer == null) return;
        _respawnAt = -1f;
        Player.m_localPlayer.transform.position = Vector3.zero;
        Player.m_localPlayer.OnSpawned(false);
    }

    public PlayerProfile GetPlayerProfile() => _profile;
    public void SavePlayerProfile(bool setLogoutPoint, bool force = false) => _profile.Save();
    /// <summary>
    /// Returns the amount unchanged in this stub, whereas the game can scale drops by its world
    /// settings.
    /// </summary>
    public int ScaleDrops(GameObject drop, int amount) => amount;
}

public partial class PlayerProfile
{
    public int Saves;
    public string m_playerName = "Player";
    public void Save() => Saves++;
    public string GetName() => m_playerName;
    public long GetPlayerID() => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
}
