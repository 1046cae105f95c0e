// Stand-in for the game's classes as far as the summoned companions (CompanionsPlugin) reach them:
// flying creatures, crafting at a station, the equipment's look, wards, network peers, DLCs.
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public bool m_tamed;
    public float m_flyTurnSpeed = 12f;
    public Collider m_collider => GetComponent<Collider>();
}

public partial class Humanoid
{
    public bool InDodge() => false;

    /// <summary>Shows the equipped items on the body (nothing is drawn here).</summary>
    public void SetupEquipment() { }
}

public partial class Player
{
    /// <summary>Crafts an item at a station in reach, paying its recipe (the crafting window's work).</summary>
    public bool Craft(string name)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        Recipe recipe = prefab != null ? ObjectDB.instance.GetRecipe(prefab.GetComponent<ItemDrop>().m_itemData) : null;
        if (recipe == null) return false;
        if (recipe.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (!PayRequirements(recipe.m_resources)) return false;
        return m_inventory.AddItem(name, recipe.m_amount, 1, 0, GetPlayerID(), GetPlayerName()) != null;
    }
}

public partial class BaseAI
{
    public void ResetPatrolPoint() { }
}

public partial class ZNet
{
    public ZNetPeer GetPeer(ZRpc rpc) => _peers.Find(p => p.m_rpc == rpc);

    /// <summary>A peer tells which character is theirs.</summary>
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }
}

public partial class Floating
{
    public bool IsInTar() => false;
}

public partial class PrivateArea
{
    public static List<PrivateArea> m_allAreas => s_all;
    public ZNetView m_nview => GetComponent<ZNetView>();
    public Piece m_piece => GetComponent<Piece>();
}

public partial class InventoryGrid
{
    public RectTransform m_tooltipAnchor;
    public readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    public int m_width, m_height;
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public bool IsDLCInstalled(string name) => false;
}
