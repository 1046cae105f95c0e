// Stand-in for the game's creatures: Character, Humanoid, Player, the AI (BaseAI, MonsterAI,
// AnimalAI), Tameable, HitData and skills. Health, damage, death and movement toward a goal are
// real; animation and combat animation are not.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public DamageTypes Clone() => this;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost, DamageType.Lightning => m_lightning,
            DamageType.Poison => m_poison, _ => m_spirit
        };
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_ranged;
    public int m_toolTier;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance?.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public HitData Clone() => (HitData)MemberwiseClone();
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999
    }
    /// <summary>
    /// Nothing here ever writes this table, so every skill level reads 0 and every skill factor
    /// reads 0. In the game, skills are saved and rise with use.
    /// </summary>
    private readonly Dictionary<SkillType, float> _levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType skill) => _levels.TryGetValue(skill, out float l) ? l : 0f;
    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Character m_character;
    public int NameHash() => name.GetStableHashCode();
}

public class SE_Stats : StatusEffect
{
}

public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    private readonly Character _character;
    private readonly List<StatusEffect> _effects = new List<StatusEffect>();

    public SEMan(Character character) { _character = character; }
    public bool HaveStatusEffect(int nameHash) => _effects.Any(e => e.NameHash() == nameHash);
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());
    public StatusEffect GetStatusEffect(int nameHash) => _effects.FirstOrDefault(e => e.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => _effects;
}

public class EffectList
{
    [Serializable]
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; public bool m_attach; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>
    /// Spawns each enabled prefab at the base position and rotation only. The parent, scale,
    /// variant, source and m_attach are all ignored, whereas the game parents attached effects and
    /// applies the scale.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null).Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public partial class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    protected static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public bool m_flying;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f, m_swimSpeed = 2f, m_flyFastSpeed = 12f, m_flySlowSpeed = 5f;
    public float m_acceleration = 1f, m_jumpForce = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList(), m_critHitEffects = new EffectList(), m_backstabHitEffects = new EffectList(), m_deathEffects = new EffectList();
    public Transform m_eye;
    public GameObject m_head;
    public HitData m_lastHit;
    public Vector3 m_moveDir;
    public bool m_run;
    public bool m_walk;
    public Vector3 m_lookDir = Vector3.forward;
    public Rigidbody m_body;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected int m_level = 1;
    protected bool m_dead;
    protected float m_staggerUntil;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        if (m_eye == null) m_eye = transform;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            if (zdo.GetFloat(ZDOVars.s_maxHealth, -1f) < 0f) SetMaxHealth(m_health);
            m_level = zdo.GetInt(ZDOVars.s_level, 1);
        }
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>
    /// Moves the transform directly by speed times the fixed step, with no rigidbody physics,
    /// acceleration or collision, unlike the game's movement.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        if (m_dead) return;
        float dt = Time.fixedDeltaTime;
        if (m_moveDir.sqrMagnitude > 0.0001f)
        {
            float speed = m_flying ? (m_run ? m_flyFastSpeed : m_flySlowSpeed) : m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
            Vector3 step = m_moveDir.normalized * speed * dt;
            Vector3 pos = transform.position + step;
            if (!m_flying) pos.y = Mathf.Max(pos.y, Physics.GroundHeight);
            transform.position = pos;
            transform.rotation = Quaternion.LookRotation(new Vector3(m_moveDir.x, 0f, m_moveDir.z).sqrMagnitude > 0f ? new Vector3(m_moveDir.x, 0f, m_moveDir.z) : transform.forward);
        }
        m_nview?.GetZDO()?.SetPosition(transform.position);
    }

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public virtual bool IsTamed() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview?.GetZDO()?.Set(ZDOVars.s_tamed, tamed);
    public bool IsBoss() => m_boss;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public BaseAI GetBaseAI() => m_baseAI != null ? m_baseAI : m_baseAI = GetComponent<BaseAI>();
    public SEMan GetSEMan() => m_seman ??= new SEMan(this);
    public Faction GetFaction() => m_faction;
    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        m_nview?.GetZDO()?.Set(ZDOVars.s_level, level);
        m_onLevelSet?.Invoke(level);
    }

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public void SetHealth(float health)
    {
        health = Mathf.Min(health, GetMaxHealth());
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_health, health); else m_health = health;
        if (health <= 0f && !m_dead) OnDeath();
    }
    public float GetMaxHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public void SetMaxHealth(float health)
    {
        m_nview?.GetZDO()?.Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }
    public float GetHealthPercentage() => GetHealth() / Mathf.Max(1f, GetMaxHealth());
    /// <summary>
    /// showText is ignored here, while the game shows heal text when it is set.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (!m_dead && hp > 0f) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth())); }
    public virtual bool IsDead() => m_dead;

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }

    /// <summary>
    /// Subtracts the raw total damage with no resistances from m_damageModifiers, no blocking and
    /// no armour. The game applies all of these before taking health.
    /// </summary>
    protected virtual void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null) return;
        float damage = hit.GetTotalDamage();
        m_lastHit = hit;
        if (hit.m_staggerMultiplier > 0f && damage > GetMaxHealth() * 0.4f) Stagger(hit.m_dir);
        SetHealth(GetHealth() - damage);
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
    }

    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        m_onDeath?.Invoke();
        if (!IsPlayer())
        {
            if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject);
        }
    }

    /// <summary>
    /// Only sets a one-second timer. The direction is ignored and no push or animation follows,
    /// unlike the game's stagger.
    /// </summary>
    public void Stagger(Vector3 forceDirection) => m_staggerUntil = Time.time + 1f;
    public bool IsStaggering() => Time.time < m_staggerUntil;

    public virtual string GetHoverText() => TryGetComponent(out Tameable tameable) ? tameable.GetHoverText() : Localization.instance.Localize(m_name);
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public Vector3 GetHeadPoint() => m_head != null ? m_head.transform.position : transform.position + Vector3.up * 1.8f;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    /// <summary>
    /// Radius and height are fixed in this stub, where the game reads them from the character's
    /// collider.
    /// </summary>
    public float GetRadius() => 0.5f;
    public float GetHeight() => 1.8f;
    public virtual bool InInterior() => transform.position.y > 4000f;
    public static bool InInterior(Transform t) => t.position.y > 4000f;
    public static bool InInterior(Vector3 position) => position.y > 4000f;
    public bool IsSwimming() => transform.position.y < Physics.WaterLevel - 1f;
    public bool InWater() => transform.position.y < Physics.WaterLevel;
    public bool IsOnGround() => m_flying || transform.position.y <= Physics.GroundHeight + 0.05f;
    public bool IsFlying() => m_flying;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0f;
    public bool IsTeleporting() => m_teleporting;
    protected bool m_teleporting;
    public virtual bool InCutscene() => false;
    public virtual bool IsCrouching() => false;
    public float GetStealthFactor() => 1f;
    public Ship GetStandingOnShip() => null;
    public virtual bool IsAttached() => false;
    public bool InAttack() => false;
    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public void UpdateGroundContact(float dt) { }
    public void OnJump() { }
    /// <summary>
    /// Applies no force, because OnJump is empty, unlike the game's jump.
    /// </summary>
    public void Jump(bool force = false) => OnJump();
    public void TeleportTo(Vector3 pos, Quaternion rot) { transform.position = pos; transform.rotation = rot; }
}

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem, m_hiddenRightItem;
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop.ItemData m_unarmedWeapon;
    public VisEquipment m_visEquipment;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public override void OnDestroy() => base.OnDestroy();

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? m_unarmedWeapon;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Torch: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData i in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem })
            UnequipItem(i, false);
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        if (drop != null) drop.OnPlayerDrop();
        return true;
    }

    /// <summary>
    /// Only reports whether a weapon is at hand; no attack starts, unlike the game's animated
    /// attack with hit detection. Blows land here only through Player.MeleeHit.
    /// </summary>
    public override bool StartAttack(Character target, bool secondaryAttack) => GetCurrentWeapon() != null;
    public virtual bool IsTeleportable() => m_inventory.GetAllItems().All(i => i.m_shared.m_teleportable);
    /// <summary>
    /// Always true, so a weapon never needs reloading in this stub, unlike the game's crossbows.
    /// </summary>
    public bool IsWeaponLoaded() => true;
    public void ResetLoadedWeapon() { }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long _playerID;
    private string _playerName = "Player";
    private readonly HashSet<string> _uniques = new HashSet<string>();
    private readonly HashSet<string> m_trophies = new HashSet<string>();
    /// <summary>What the player looks at (set by the host's look action).</summary>
    public GameObject m_hovering;
    public float m_stamina = 100f;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        _playerID = GetZDOID().UserID != 0 ? GetZDOID().UserID : 1L;
    }

    public override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public void Update()
    {
        if (m_teleporting) UpdateTeleport(Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p != null && p.GetPlayerID() == playerID);

    public override bool IsPlayer() => true;
    public long GetPlayerID() => _playerID;
    public void SetPlayerID(long playerID, string name)
    {
        _playerID = playerID;
        _playerName = name;
        m_nview?.GetZDO()?.Set(ZDOVars.s_playerID, playerID);
        m_nview?.GetZDO()?.Set(ZDOVars.s_playerName, name);
    }
    public string GetPlayerName() => _playerName;
    public override string GetHoverName() => _playerName;
    public GameObject GetHoverObject() => m_hovering;
    public bool TakeInput() => !Console.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible();
    public bool HaveUniqueKey(string name) => _uniques.Contains(name);
    public void UnlockTrophy(string name) => m_trophies.Add(name);
    public override void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    public Skills GetSkills() => GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    public override float GetSkillFactor(Skills.SkillType skill) => GetSkills().GetSkillFactor(skill);
    public bool IsSleeping() => false;
    public override bool InCutscene() => false;
    public bool InIntro() => false;
    public bool IsTeleportable(bool p) => IsTeleportable();

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// autoequip and autoPickupDelay are ignored here, while the game can equip a picked-up item.
    /// </summary>
    public override bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup()) return false;
        if (!m_inventory.AddItem(drop.m_itemData.Clone())) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack);
        ZNetView nv = drop.GetComponent<ZNetView>();
        if (nv != null) nv.Destroy(); else Destroy(go);
        return true;
    }

    /// <summary>Builds a piece of the hammer's table at a point, paying its resources.</summary>
    public bool PlacePiece(string name, Vector3 point)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Find(p => p != null && p.name == name);
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null) return false;
        if (!PayRequirements(piece.m_resources)) return false;
        GameObject go = Instantiate(prefab, point, Quaternion.identity);
        go.GetComponent<Piece>().SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(point, Quaternion.identity);
        return true;
    }

    /// <summary>Takes a piece's or recipe's resources from the inventory; with any of them short, says so and takes nothing.</summary>
    private bool PayRequirements(Piece.Requirement[] resources)
    {
        foreach (Piece.Requirement r in resources)
            if (m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        foreach (Piece.Requirement r in resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        return true;
    }

    /// <summary>
    /// The move happens on the next Update, without the game's wait for the destination area to
    /// load. distantTeleport is ignored.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTarget = pos;
        m_teleportRotation = rot;
        return true;
    }

    private Vector3 m_teleportTarget;
    private Quaternion m_teleportRotation;

    public void UpdateTeleport(float dt)
    {
        transform.position = m_teleportTarget;
        transform.rotation = m_teleportRotation;
        m_teleporting = false;
    }

    public override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        CreateTombStone();
        m_onDeath?.Invoke();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        if (this == m_localPlayer) Game.instance?.RequestRespawn(10f);
    }

    /// <summary>What the player carries, worn items too, goes into a grave where it fell.</summary>
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        GameObject grave = Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), GetCenterPoint(), transform.rotation);
        grave.GetComponent<Container>().GetInventory().MoveAll(m_inventory);
    }

    /// <summary>A melee blow on the target with the current weapon, bare hands without one, as the game's attack lands it.</summary>
    public void MeleeHit(Character target)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        HitData hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - transform.position).normalized };
        hit.m_damage = weapon != null ? weapon.GetDamage() : new HitData.DamageTypes { m_blunt = 2f };
        hit.m_skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed;
        hit.SetAttacker(this);
        target.Damage(hit);
    }

    /// <summary>Brings a dead player back (the game's respawn).</summary>
    public void OnSpawned(bool spawnValkyrie)
    {
        m_dead = false;
        SetHealth(GetMaxHealth());
    }

    public void OnRespawn() => OnSpawned(false);
}
