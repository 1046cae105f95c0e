// Stand-in for the game's build pieces, recipes, attacks and containers: a container keeps a real
// inventory in its ZDO and opens the plain inventory window; the window holds the player's and
// the container's grids.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StaticTarget : MonoBehaviour { }

public partial class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, All = 100 }
    [Flags] public enum UsageTagFlags { None = 0, Cooking = 1, Smelting = 2, Crafting = 4, Fermenting = 8, Farming = 16 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public bool m_canBeRemoved = true;
    public bool m_enabled = true;
    private ZNetView _nview;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(x => x != null && Vector3.Distance(x.transform.position, p) < radius));
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public long GetCreator() => _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long uid) => _nview?.GetZDO()?.Set(ZDOVars.s_creator, uid);
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public bool m_requiresReload;
    public bool m_consumeItem;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_attackRange = 1.5f;
    public Humanoid m_character;
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character != null ? m_character.GetEyePoint() : Vector3.zero;
        aimDir = m_character != null ? m_character.transform.forward : Vector3.forward;
    }
}

public class DropTable
{
    [Serializable]
    public struct DropData { public GameObject m_item; public int m_stackMin, m_stackMax; public float m_weight; public bool m_dontScale; }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool IsEmpty() => m_drops.Count == 0;
    /// <summary>The drops as items: each drawn prefab with its stack.</summary>
    public List<ItemDrop.ItemData> GetDropListItems() =>
        GetDropList().GroupBy(p => p).Select(g =>
        {
            ItemDrop.ItemData item = g.Key.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = g.Key;
            item.m_stack = g.Count();
            return item;
        }).ToList();

    public List<GameObject> GetDropList()
    {
        List<GameObject> list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n; i++)
        {
            // Each draw picks an entry uniformly and m_weight is never read, unlike the game's
            // drop table, which draws entries by weight; m_dontScale is ignored as well.
            DropData d = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            int stack = UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1);
            for (int s = 0; s < Math.Max(1, stack); s++) list.Add(d.m_item);
        }
        return list;
    }
}

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f, m_useDistance = 2f;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public EffectList m_craftItemEffects = new EffectList(), m_craftItemDoneEffects = new EffectList(), m_repairItemDoneEffects = new EffectList();
    private void Awake() { s_allStations.Add(this); if (m_roofCheckPoint == null) m_roofCheckPoint = transform; }
    private void OnDestroy() => s_allStations.Remove(this);
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.FirstOrDefault(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
    /// <summary>
    /// Always 1 in this stub, and checkExtensions is ignored, while the game's station gains a
    /// level for each extension built near it.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => 1;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Use");
    public string GetHoverName() => m_name;
    /// <summary>
    /// m_craftRequireRoof and m_craftRequireFire are never read here, so the station opens without
    /// a roof or fire; the game's station refuses to open and shows a message when a required roof
    /// or fire is missing.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p)) return false;
        InventoryGui.instance?.ShowCrafting(p, this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView _nview;
    private void Awake() => _nview = GetComponent<ZNetView>();
    public void Damage(HitData hit)
    {
        if (_nview == null || _nview.GetZDO() == null) return;
        float h = _nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        _nview.GetZDO().Set(ZDOVars.s_health, h);
        if (h <= 0f) Remove();
    }
    /// <summary>
    /// blockDrop is ignored and no resources are dropped, whereas the game's piece drops its build
    /// resources on removal unless blockDrop is set.
    /// </summary>
    public void Remove(bool blockDrop = false) { if (_nview != null) _nview.Destroy(); else Destroy(gameObject); }
    public float GetHealthPercentage() => _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health : 1f;
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    public uint m_lastRevision = uint.MaxValue;
    public bool m_inUse;
    public bool m_loading;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            if (!m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
            {
                foreach (GameObject item in m_defaultItems.GetDropList()) m_inventory.AddItem(item, 1);
                m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
            }
            Load();
        }
    }

    private void Update()
    {
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; m_nview?.GetZDO()?.Set(ZDOVars.s_inUse, inUse ? 1 : 0); }
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public long GetCreator() => m_piece != null ? m_piece.GetCreator() : 0L;

    public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;

    public string GetHoverText() => Localization.instance.Localize(m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        // m_checkGuardStone is never read, so a ward never stops the chest from opening here; the
        // game's container checks ward access first when that flag is set.
        if (!CheckAccess(player.GetPlayerID())) { character.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        RPC_RequestOpen(ZDOMan.GetSessionID(), player.GetPlayerID());
        return true;
    }

    /// <summary>The owner's side of opening (on this machine the request arrives at once).</summary>
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (IsInUse()) Player.GetPlayer(playerID)?.Message(MessageHud.MessageType.Center, "$msg_inuse");
        else InventoryGui.instance?.Show(this);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool TakeAll(Humanoid character)
    {
        if (!(character is Player p) || !CheckAccess(p.GetPlayerID())) return false;
        RPC_RequestTakeAll(ZDOMan.GetSessionID(), p.GetPlayerID());
        return true;
    }

    /// <summary>The owner's side of taking everything: it moves into the player's inventory.</summary>
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        Player p = Player.GetPlayer(playerID);
        if (p == null) return;
        foreach (ItemDrop.ItemData i in m_inventory.GetAllItems().ToList())
            if (p.GetInventory().AddItem(i.Clone())) m_inventory.RemoveItem(i);
    }

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
        if (m_autoDestroyEmpty && m_inventory.NrOfItems() == 0 && !m_inUse && m_nview != null) m_nview.Destroy();
    }

    public void Save()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public void Load()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        if (data == null || data.Length == 0) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }
}

public class InventoryElement : MonoBehaviour
{
    public int m_pos;
    public Vector2i m_gridPos;
    public UnityEngine.UI.Image m_icon;
    public UnityEngine.UI.Text m_amount;
    public Vector2i Position => m_gridPos;
    public void Initialize(int x, int y) { m_gridPos = new Vector2i(x, y); }
}

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public RectTransform m_gridRoot;
    public GameObject m_elementPrefab;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    private Inventory _inventory;

    private void Awake()
    {
        m_gridRoot = (RectTransform)new GameObject("Root", typeof(RectTransform)).transform;
        m_gridRoot.SetParent(transform, false);
    }

    public Inventory GetInventory() => _inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        _inventory = inventory;
        UpdateGui(player, dragItem);
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (_inventory == null) return;
        foreach (Transform t in m_gridRoot) Destroy(t.gameObject);
        m_elements.Clear();
        m_width = _inventory.GetWidth();
        m_height = _inventory.GetHeight();
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                GameObject go = new GameObject("Element", typeof(RectTransform));
                go.transform.SetParent(m_gridRoot, false);
                UIInputHandler handler = go.AddComponent<UIInputHandler>();
                go.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => OnLeftDown(handler));
                InventoryElement e = go.AddComponent<InventoryElement>();
                e.Initialize(x, y);
                m_elements.Add(e);
                ItemDrop.ItemData item = _inventory.GetItemAt(x, y);
                e.m_amount = go.AddComponent<UnityEngine.UI.Text>();
                e.m_amount.text = item != null ? Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "") : "";
            }
    }

    public ItemDrop.ItemData GetItem(Vector2i pos) => _inventory?.GetItemAt(pos.x, pos.y);

    public void OnLeftDown(UIInputHandler clickHandler)
    {
        InventoryElement e = clickHandler.GetComponent<InventoryElement>();
        if (e == null || !InventoryGui.IsVisible()) return;
        Modifier mod = Input.GetKey(KeyCode.LeftShift) ? Modifier.Move : Input.GetKey(KeyCode.LeftControl) ? Modifier.Split : Modifier.Select;
        m_onSelected?.Invoke(this, GetItem(e.m_gridPos), e.m_gridPos, mod);
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        _inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.GetTooltip());
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public InventoryGrid ContainerGrid => m_containerGrid;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public CraftingStation m_currentStation;
    public UnityEngine.UI.Text m_containerWeight;
    private bool _visible;

    private void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform, false);
        m_containerGrid = new GameObject("ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        m_containerGrid.transform.SetParent(transform, false);
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerWeight = new GameObject("ContainerWeight", typeof(RectTransform)).AddComponent<UnityEngine.UI.Text>();
        m_containerWeight.transform.SetParent(m_containerGrid.transform, false);
        m_playerGrid.gameObject.SetActive(false);
        m_containerGrid.gameObject.SetActive(false);
        m_containerGrid.m_onSelected = OnSelectedItem;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance._visible;
    /// <summary>The frame on which the window last closed (Escape closes it before the menu would open).</summary>
    public static int ClosedFrame = -1;

    private void Update()
    {
        if (_visible && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))) { Hide(); ClosedFrame = Time.frameCount; }
        if (_visible && m_currentContainer != null) UpdateContainerWeight();
    }

    public void Show(Container container, int activeGroup = 1)
    {
        _visible = true;
        m_playerGrid.gameObject.SetActive(true);
        m_containerGrid.gameObject.SetActive(container != null);
        Player p = Player.m_localPlayer;
        if (container != null)
        {
            m_currentContainer = container;
            container.SetInUse(true);
            container.m_openEffects.Create(container.transform.position, container.transform.rotation);
            m_containerGrid.UpdateInventory(container.GetInventory(), p, null);
            UpdateContainerWeight();
            GameOutput.Show("Window", container.m_name + ": " + string.Join(", ", container.GetInventory().GetAllItems().Select(i => Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack))
                + " (" + container.GetInventory().GetWidth() + "x" + container.GetInventory().GetHeight() + ")");
        }
        if (p != null) m_playerGrid.UpdateInventory(p.GetInventory(), p, null);
    }

    public void ShowCrafting(Player player, CraftingStation station)
    {
        m_currentStation = station;
        Show(null);
    }

    public void Hide()
    {
        if (!_visible) return;
        CloseContainer();
        m_currentStation = null;
        _visible = false;
        m_playerGrid.gameObject.SetActive(false);
        m_containerGrid.gameObject.SetActive(false);
    }

    public void CloseContainer()
    {
        if (m_currentContainer == null) return;
        m_currentContainer.SetInUse(false);
        m_currentContainer.m_closeEffects.Create(m_currentContainer.transform.position, m_currentContainer.transform.rotation);
        m_currentContainer = null;
    }

    /// <summary>
    /// An empty body in this stub: m_containerWeight is never filled, while the game's window shows
    /// the open container's total weight there.
    /// </summary>
    public void UpdateContainerWeight() { }

    /// <summary>A click on a slot: with Move, the item goes to the other grid.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player p = Player.m_localPlayer;
        // Only Move (a shift-click) does anything here; Select and Split clicks are dropped. The
        // game's window uses them to pick up a whole stack or split one for dragging.
        if (item == null || p == null || m_currentContainer == null || mod != InventoryGrid.Modifier.Move) return;
        Inventory from = grid == m_playerGrid ? p.GetInventory() : m_currentContainer.GetInventory();
        Inventory to = grid == m_playerGrid ? m_currentContainer.GetInventory() : p.GetInventory();
        to.MoveItemToThis(from, item);
        m_playerGrid.UpdateInventory(p.GetInventory(), p, null);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), p, null);
    }

}
