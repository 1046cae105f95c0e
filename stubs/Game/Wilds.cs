// Stand-in for the game's water, fish and fishing, birds, creature and debris drops, plants,
// ragdolls, projectiles, stealth and the extra members of characters, items and pieces the
// companions' jobs read. Water stands at Physics.WaterLevel everywhere.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Gives the companions' jobs fixed answers and stored fields, plus small ZDO-backed helpers for
/// fishing floats, item pickup, dropping a piece's materials and repair.
/// </summary>
public class WaterVolume : MonoBehaviour { }

public partial class Floating
{
    /// <summary>The water surface at a point (-10000 where there is none).</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) => Physics.WaterLevel;
}

public partial class Fish
{
    public class BaitSetting { public ItemDrop m_bait; public float m_chance; }
    public string m_name = "Fish";
    public List<BaitSetting> m_baits = new List<BaitSetting>();
}

/// <summary>The line from a rod's tip to the float.</summary>
public class LineConnect : MonoBehaviour
{
    private ZDOID _peer;
    public void SetPeer(ZDOID zdoid) => _peer = zdoid;
}

public partial class FishingFloat
{
    private static readonly List<FishingFloat> s_all = new List<FishingFloat>();
    public LineConnect m_rodLine;
    private ZNetView m_nview;
    private Fish m_nibbler;
    private float m_nibbleTime;
    private float m_lineLength;
    private bool m_baitConsumed;
    private void Awake() { m_nview = GetComponent<ZNetView>(); s_all.Add(this); }
    private void OnDestroy() => s_all.Remove(this);
    public static List<FishingFloat> GetAllInstances() => s_all.Where(f => f != null).ToList();
    public string GetBait() => m_nview?.GetZDO()?.GetString(ZDOVars.s_bait) ?? "";
    /// <summary>The player whose rod cast the float.</summary>
    public Character GetOwner() => Player.GetPlayer(m_nview?.GetZDO()?.GetLong(ZDOVars.s_rodOwner) ?? 0L);
    public void Setup(Character owner, Vector3 velocity, float hookForce, ItemDrop.ItemData ammo)
    {
        ZDO zdo = m_nview?.GetZDO();
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_rodOwner, owner.GetZDOID().UserID);
        if (ammo != null && ammo.m_dropPrefab != null) zdo.Set(ZDOVars.s_bait, ammo.m_dropPrefab.name);
    }
    private void ReturnBait()
    {
        if (m_baitConsumed || !(GetOwner() is Player p)) return;
        GameObject bait = ZNetScene.instance?.GetPrefab(GetBait());
        if (bait != null) p.GetInventory().AddItem(bait, 1);
    }
}

public interface IMonoUpdater { }

public partial class RandomFlyingBird : IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);
}

public partial class CharacterDrop
{
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
    public List<Drop> m_drops = new List<Drop>();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class Plant
{
    public string m_name = "Plant";
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public partial class Ragdoll
{
    public bool m_dropItems = true;
    public Vector3 GetAverageBodyPosition() => transform.position;
}

public partial class Projectile
{
    public float m_gravity;
}

/// <summary>How lit a point is: full light everywhere in this world.</summary>
public class StealthSystem : MonoBehaviour
{
    public static StealthSystem instance;
    private void Awake() => instance = this;
    public float GetLightFactor(Vector3 point) => 1f;
}

public partial class VisEquipment
{
    private string _hair = "", _beard = "";
    private Vector3 _hairColor = Vector3.one;
    public void SetHairItem(string name) => _hair = name;
    public void SetBeardItem(string name) => _beard = name;
    public void SetHairColor(Vector3 color) => _hairColor = color;
}

public partial class PlayerController
{
    private bool TakeInput() => Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
}

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

public partial class Character
{
    public float m_jumpStaminaUsage = 10f;
    public float m_jumpForceForward = 2f;
    public float m_jumpForceTiredFactor = 0.7f;
    public float m_swimDepth = 2f;
    protected bool m_groundContact;
    protected float m_maxAirAltitude = -10000f;
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => weakspot != null ? weakspot.m_damageModifiers : m_damageModifiers;
    public float GetLiquidLevel() => Physics.WaterLevel;
    public bool InLiquid() => InWater();
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
}

public partial class Humanoid
{
    /// <summary>Picks a drop up into the bag; false when it does not fit.</summary>
    public virtual bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup() || !m_inventory.AddItem(drop.m_itemData.Clone())) return false;
        ZNetView nv = drop.GetComponent<ZNetView>();
        if (nv != null) nv.Destroy(); else Destroy(go);
        return true;
    }
}

public partial class Player
{
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public bool GetWalk() => m_walk;
    /// <summary>Under a roof: inside a dungeon or building interior in this world.</summary>
    public bool InShelter() => InInterior();
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
}

public partial class SEMan
{
    /// <summary>
    /// These bodies are empty, so jump stamina, speed and fall damage pass through unchanged in
    /// this stub, whereas the game's status effects adjust them.
    /// </summary>
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { }
    public void ModifyFallDamage(float baseDamage, ref float damage) { }
}

public partial class StatusEffect
{
    public Sprite m_icon;
}

public partial class BaseAI
{
    /// <summary>Whether the AI may use an item's attack (its target kind and when it may use it).</summary>
    public bool CanUseAttack(ItemDrop.ItemData item) => item != null && (m_character == null || !m_character.IsSwimming() || item.m_shared.m_aiWhenSwiming);
}

public partial class Attack
{
    public bool m_bowDraw;
    public string m_reloadAnimation = "";
    public float m_reloadStaminaDrain;
    public float m_reloadTime = 2f;
}

public partial class ItemDrop
{
    /// <summary>
    /// Always false in this stub, whereas the game reports whether the item lies in tar.
    /// </summary>
    public bool InTar() => false;
    /// <summary>Reads the item's state back from its ZDO.</summary>
    public void Load() { ZDO z = GetComponent<ZNetView>()?.GetZDO(); if (z != null) LoadFromZDO(m_itemData, z); }
    public void RequestOwn() => GetComponent<ZNetView>()?.ClaimOwnership();
}

public partial class InventoryGrid
{
    public System.Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
}

public partial class Piece
{
    public bool m_cultivatedGroundOnly;
    public bool CanBeRemoved() => m_canBeRemoved;
    /// <summary>Drops what it was built from (the recoverable part) where it stands.</summary>
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement r in m_resources)
            if (r.m_resItem != null && r.m_recover)
                ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID) => SetCreator(uid);
}

public interface IRemoved { void OnRemoved(); }

public partial class PieceTable
{
    public Skills.SkillType m_skill = Skills.SkillType.None;
}

public partial class Recipe
{
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

public partial class CraftingStation
{
    private bool m_haveFire = true;
    public void PokeInUse() { }
}

public partial class WearNTear
{
    public void OnPlaced() { }
    /// <summary>Mends to full health; false when it is already whole.</summary>
    public bool Repair()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null || zdo.GetFloat(ZDOVars.s_health, m_health) >= m_health) return false;
        zdo.Set(ZDOVars.s_health, m_health);
        return true;
    }
}

public partial class TreeBase { public GameObject m_logPrefab; }
public partial class TreeLog { public GameObject m_subLogPrefab; }
public partial class MineRock { public DropTable m_dropItems { get => m_dropWhenDestroyed; set => m_dropWhenDestroyed = value; } }
public partial class MineRock5 { public DropTable m_dropItems { get => m_dropWhenDestroyed; set => m_dropWhenDestroyed = value; } }

public partial class ZNet
{
    private readonly long _worldUID = 7394051L;
    public long GetWorldUID() => _worldUID;
}

public partial class ZoneSystem
{
    /// <summary>Where a named location lies (none are placed in this world).</summary>
    public bool GetLocationIcon(string name, out Vector3 pos) { pos = Vector3.zero; return false; }
}

/// <summary>Lifts a character touching it onto the ledge.</summary>
public partial class AutoJumpLedge
{
    public void OnTriggerStay(Collider collider)
    {
        Character c = collider != null ? collider.GetComponent<Character>() : null;
        if (c != null && c.GetMoveDir().sqrMagnitude > 0f) c.transform.position += Vector3.up * 0.5f;
    }
}
