// Stand-in for the game's items: ItemDrop with its ItemData and SharedData, and an Inventory that
// really adds, stacks, removes, weighs and grids items and saves to a package.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }
        public enum AiTarget { Enemy, FriendHurt, Friend }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public float m_blockPower, m_timedBlockBonus = 1.5f;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState;
            public AiTarget m_aiTargetType;
            public float m_aiAttackRange = 2f;
            public bool m_aiWhenSwiming = true;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public PieceTable m_buildPieces;
            public Sprite[] m_icons = new Sprite[0];
            public int m_toolTier;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsEquipable() => IsEquipableType(m_shared.m_itemType);
        private static bool IsEquipableType(ItemType t) =>
            t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft ||
            t == ItemType.Bow || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs ||
            t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow ||
            m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch;
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        /// <summary>
        /// Only the shared name comes back, where the game builds a full tooltip with the item's
        /// description and stats.
        /// </summary>
        public string GetTooltip() => m_shared.m_name;
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        if (string.IsNullOrEmpty(m_itemData.m_shared.m_name)) m_itemData.m_shared.m_name = "$item_" + Utils.GetPrefabName(gameObject).ToLowerInvariant();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(gameObject)) ?? ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);
    public static List<ItemDrop> GetInstances() => s_instances.FindAll(i => i != null);

    /// <summary>
    /// Fixed to true with autoPickupDelay ignored, while the game holds off pickup for a short time
    /// after an item is dropped.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => true;
    public void OnPlayerDrop() { }
    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize); Save(); }
    public void Save() { ZDO z = m_nview != null ? m_nview.GetZDO() : null; if (z != null) SaveToZDO(m_itemData, z); }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_durability, item.m_durability);
        zdo.Set(ZDOVars.s_stack, item.m_stack);
        zdo.Set(ZDOVars.s_quality, item.m_quality);
        zdo.Set(ZDOVars.s_variant, item.m_variant);
        zdo.Set(ZDOVars.s_crafterID, item.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, item.m_crafterName);
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat(ZDOVars.s_durability, item.m_durability);
        item.m_stack = zdo.GetInt(ZDOVars.s_stack, item.m_stack);
        item.m_quality = zdo.GetInt(ZDOVars.s_quality, item.m_quality);
        item.m_variant = zdo.GetInt(ZDOVars.s_variant, item.m_variant);
        item.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, item.m_crafterID);
        item.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, item.m_crafterName);
    }

    /// <summary>Drops an item into the world as a new instance of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name) + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] Pick up";
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => user is Player p && p.Pickup(gameObject);
    public bool UseItem(Humanoid user, ItemData item) => false;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private string _name;
    public int m_width, m_height;
    private float _totalWeight;
    public Sprite m_bkg;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { _name = name; m_bkg = bkg; m_width = w; m_height = h; }
    /// <summary>A scratch inventory without a size limit (for reading a stored pack).</summary>
    public Inventory(bool unlimited) : this("", null, 8, unlimited ? 1024 : 4) { }

    public string GetName() => _name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int h) { m_height = h; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public int NrOfItems() => _items.Count;
    public int GetEmptySlots() => m_width * m_height - _items.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public bool IsTeleportable(bool teleportAll = false) => teleportAll || _items.All(i => i.m_shared.m_teleportable);
    public float GetTotalWeight() => _totalWeight;
    public void UpdateTotalWeight() => _totalWeight = _items.Sum(i => i.GetWeight());
    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);
    public bool ContainsItemByName(string name) => _items.Any(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItemAt(int x, int y) => _items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        _items.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));
    /// <summary>
    /// matchPrefabName is ignored, so the first ammo, non-equipable ammo or consumable with that
    /// ammo type is returned.
    /// </summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        _items.FirstOrDefault(i => (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) && i.m_shared.m_ammoType == ammoName);

    /// <summary>
    /// matchWorldLevel is ignored, so stacks of every world level count toward the total.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        _items.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public int FindFreeStackSpace(string name, float worldLevel) =>
        _items.Where(i => i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return d != null && CanAddItem(d.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
        return free + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Adds an item, filling partial stacks first, then empty slots; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
            foreach (ItemDrop.ItemData s in _items.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel).ToList())
            {
                int put = Math.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
                if (put <= 0) continue;
                s.m_stack += put;
                left -= put;
                if (left == 0) break;
            }
        while (left > 0)
        {
            ItemDrop.ItemData part = left == item.m_stack && !_items.Contains(item) ? item : item.Clone();
            part.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            part.m_gridPos = FindEmptySlot();
            _items.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool updateWeight = true)
    {
        ItemDrop.ItemData part = item.Clone();
        part.m_stack = amount;
        if (GetItemAt(x, y) != null) return AddItem(part);
        part.m_gridPos = new Vector2i(x, y);
        _items.Add(part);
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isAutoPickup = false)
    {
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        return AddItem(item) ? item : null;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!_items.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!_items.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) _items.Remove(item);
        Changed();
        return true;
    }

    /// <summary>
    /// worldLevelBased is ignored, so matching stacks of any world level are drawn down in list
    /// order until amount is met.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in _items.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) _items.Remove(i);
            if (amount <= 0) break;
        }
        Changed();
    }

    public void RemoveAll() { _items.Clear(); Changed(); }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (amount <= 0 || !fromInventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        AddItem(item, amount, x, y);
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
            if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(_items.Count % Math.Max(1, m_width), _items.Count / Math.Max(1, m_width));
    }

    public void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(_items.Count);
        foreach (ItemDrop.ItemData i in _items)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID);
            pkg.Write(i.m_crafterName);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_pickedUp);
        }
    }

    /// <summary>
    /// ignoreVersion is ignored, and Load reads the version number and drops it, so no older layout
    /// is converted as the game does.
    /// </summary>
    public void Load(ZPackage pkg, bool ignoreVersion) => Load(pkg);

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int n = pkg.ReadInt();
        _items.Clear();
        for (int k = 0; k < n; k++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> data = new Dictionary<string, string>();
            int c = pkg.ReadInt();
            for (int j = 0; j < c; j++) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = data;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            _items.Add(item);
        }
        Changed();
    }
}
