// Stand-in for the game's household pieces the companions' jobs use (beds, chairs, doors, ladders,
// fires, cooking stations, fermenters, beehives, smelters and their switches, wards, graves, cover,
// fire areas): plain fields; doors, ladders, switches, beds and graves act as in the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Bed : Hoverable, Interactable
{
    public string GetHoverText() => Localization.instance.Localize((GetOwner() != 0L ? GetOwnerName() + "'s bed" : "Bed") + "\n[<color=yellow><b>$KEY_Use</b></color>] Sleep");
    public string GetHoverName() => "Bed";
    public long GetOwner() => GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_owner) ?? 0L;
    public string GetOwnerName() => GetComponent<ZNetView>()?.GetZDO()?.GetString(ZDOVars.s_ownerName) ?? "";
    /// <summary>Whether it is the local player's spawn bed.</summary>
    public bool IsCurrent() => Game.instance != null && Game.instance.GetPlayerProfile().HaveCustomSpawnPoint()
        && Vector3.Distance(Game.instance.GetPlayerProfile().GetCustomSpawnPoint(), transform.position) < 1f;
    /// <summary>Claims the bed for the user and makes it their spawn point.</summary>
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player p)) return false;
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null || (GetOwner() != 0L && GetOwner() != p.GetPlayerID())) return false;
        zdo.Set(ZDOVars.s_owner, p.GetPlayerID());
        zdo.Set(ZDOVars.s_ownerName, p.GetPlayerName());
        Game.instance?.GetPlayerProfile().SetCustomSpawnPoint(transform.position);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class PlayerProfile
{
    private Vector3? _customSpawn;
    public void SetCustomSpawnPoint(Vector3 point) => _customSpawn = point;
    public bool HaveCustomSpawnPoint() => _customSpawn.HasValue;
    public Vector3 GetCustomSpawnPoint() => _customSpawn ?? Vector3.zero;
}

public partial class Chair
{
    public string m_name = "Chair";
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public bool m_inShip;
    private void Awake() { if (m_attachPoint == null) m_attachPoint = transform; }
    public bool IsInUse() => Player.GetAllPlayers().Any(p => p.IsAttached() && Vector3.Distance(p.transform.position, m_attachPoint.position) < 0.5f);
}

public partial class Door : Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_checkGuardStone = true;
    /// <summary>Opens a closed door (state 1), closes an open one (state 0); a locked door needs its key.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (hold || zdo == null) return false;
        if (m_keyItem != null && character.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return false;
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? 1 : 0);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}

public partial class Ladder : Interactable
{
    public Transform m_targetPos;
    public float m_useDistance = 2f;
    /// <summary>Climbs: the character is put at the ladder's top.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPos == null || Vector3.Distance(character.transform.position, transform.position) > m_useDistance) return false;
        character.transform.position = m_targetPos.position;
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A piece's use point (add ore, add fuel, take out): using it calls its callback.</summary>
public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public Callback m_onUse;
    public string m_hoverText = "";
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_hoverText;
}

public partial class Fireplace
{
    public string m_name = "Fire";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
}

public partial class CookingStation
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }
    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addFoodSwitch, m_addFuelSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public bool m_requireFire = true;
    public bool m_useFuel;
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    private bool IsFireLit() => Fireplace.GetAllInstances().Any(f => Vector3.Distance(f.transform.position, transform.position) < 1.5f);
}

public partial class Fireplace
{
    private static readonly List<Fireplace> s_all = new List<Fireplace>();
    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
    public static List<Fireplace> GetAllInstances() => s_all.Where(f => f != null).ToList();
}

public partial class Fermenter
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public int m_producedItems = 6; }
    public string m_name = "Fermenter";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
}

public partial class Beehive
{
    public string m_name = "Beehive";
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public Transform m_spawnPoint;
}

public partial class Smelter
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public string m_name = "Smelter";
    public Switch m_addOreSwitch, m_addWoodSwitch, m_emptyOreSwitch;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

/// <summary>A ward: who may use what inside its radius.</summary>
public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_all = new List<PrivateArea>();
    public float m_radius = 10f;
    public float m_hoverOffset = 1f;
    public CircleProjector m_areaMarker;
    public GameObject m_inRangeEffect, m_enabledEffect;
    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
    /// <summary>Whether the local player may act at the point: no ward covers it, or they own every ward that does.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // radius widens each ward's reach, but flash and wardCheck are ignored, and a ward admits
        // only its creator, while the game's wards also weigh whether the ward is enabled and
        // which players it permits.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return s_all.Where(a => a != null && Vector3.Distance(a.transform.position, point) < a.m_radius + radius)
            .All(a => a.GetComponent<Piece>() == null || a.GetComponent<Piece>().GetCreator() == me);
    }
}

public class CircleProjector : MonoBehaviour { }

public partial class TombStone : Hoverable, Interactable
{
    public GameObject m_floater;
    public float m_hoverOffset = 1f;
    public TMPro.TMP_Text m_worldText;
    private void Awake() { }
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => "Grave";
    /// <summary>Opens the grave's container.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && GetComponent<Container>() is Container c && c.Interact(character, hold, alt);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    private void Update() => UpdateDespawn();
    /// <summary>An emptied grave goes away.</summary>
    private void UpdateDespawn()
    {
        UpdateFloater(Time.deltaTime);
        Container c = GetComponent<Container>();
        ZNetView nv = GetComponent<ZNetView>();
        if (c != null && nv != null && nv.IsOwner() && c.GetInventory().NrOfItems() == 0 && !c.IsInUse()) nv.Destroy();
    }
    private void UpdateFloater(float dt) { }
    private void PositionCheck() { }
}

/// <summary>How much of the sky above a point is covered (no roofs stand in this world).</summary>
public static class Cover
{
    /// <summary>
    /// Always reports no cover and no roof, whereas the game measures how much of the sky is
    /// covered by casting rays.
    /// </summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        coverPercentage = 0f;
        underRoof = false;
    }
}

/// <summary>An area with an effect (heat, fire, ...).</summary>
public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    private static readonly List<EffectArea> s_all = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 2f;
    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_all.FirstOrDefault(a => a != null && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) < a.m_radius + radius);
}

public static class TerrainModifier
{
    private static bool s_triggerOnPlaced;
    public static void SetTriggerOnPlaced(bool trigger) => s_triggerOnPlaced = trigger;
}
