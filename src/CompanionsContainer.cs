/*
 * Decides who may open a companion's pack or a cargo container, and which items those packs
 * accept. Ownership is checked in two places: locally before Interact and TakeAll, and on the ZDO
 * owner when open and take-all requests arrive, where a refusal is still answered with false.
 * Companion inventories are marked once in a weak table. Only marked inventories are subject to
 * the blocklist and to invoker items, which are refused on every add path unless an inventory load
 * is in progress. Grid size comes from the companion's definition and grows whenever stored item
 * positions fall outside it, so loading never loses items to a smaller grid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;

namespace Companions;

internal static class CompanionsContainer
{
    internal const string DefaultBlockedOres =
        "BlackMetal, BlackMetalScrap, Bronze, BronzeScrap, CharredCogwheel, Copper, CopperOre, CopperScrap, " +
        "DragonEgg, DvergrNeedle, Flametal, FlametalNew, FlametalOre, FlametalOreNew, Gold, GoldOre, Iron, " +
        "IronOre, Ironpit, IronScrap, MechanicalSpring, Silver, SilverOre, Tin, TinOre";

    internal const string OpenResponseRpc = "RPC_OpenResponse";
    internal const string TakeAllResponseRpc = "RPC_TakeAllResponse";

    /// <summary>
    /// Holds the cargo owner's player id; 0 means the container is unclaimed and open to everyone.
    /// </summary>
    internal static readonly int CargoOwnerKey = "comp.cargoOwner".GetStableHashCode();
    internal static readonly int CargoOwnerPlatformKey = "comp.cargoOwnerPlatform".GetStableHashCode();

    /// <summary>
    /// Matching is case-insensitive, so iron and Iron are the same entry.
    /// </summary>
    private static readonly HashSet<string> Blocked = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are held weakly, so marking an inventory does not keep it alive after its container is
    /// gone. The marker carries no data; only membership matters.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, InventoryMarker> Inventories = new();

    // Message throttle: swaps and pickups can fire several times in one frame.
    private const float MessageRepeatDelay = 1f;
    private static float _lastMessageTime = float.MinValue;
    private static string? _lastMessageToken;

    // Nesting depth of inventory loads. Refusals in AllowAdd only apply while this is zero, so
    // loading a stored pack never drops its items.
    private static int _loadingDepth;

    internal static void ReloadBlocklist(string value)
    {
        Blocked.Clear();
        // Commas, semicolons, line breaks and tabs all separate entries. For example, "Iron;
        // copper" plus a newline and "Tin" yields Iron, copper and Tin, and blank pieces are
        // dropped. A null value just clears the list.
        string[] entries = (value ?? string.Empty).Split(new[] { ',', ';', '\n', '\r', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < entries.Length; ++i)
        {
            string name = entries[i].Trim();
            if (name.Length > 0) Blocked.Add(name);
        }
    }

    internal static void BeginLoad()
    {
        // This is a depth rather than a flag, so a nested load ending does not turn refusals back
        // on while an outer load is still running.
        ++_loadingDepth;
    }

    internal static void EndLoad()
    {
        --_loadingDepth;
    }

    internal static ZNetView? GetView(Component component)
    {
        // Gives null when the component is null or no view is found above it or on it.
        return component == null ? null : component.GetComponentInParent<ZNetView>() ?? component.GetComponent<ZNetView>();
    }

    internal static Container? FindContainer(Component component)
    {
        if (component == null) return null;

        // Looks on the component itself first, then up the hierarchy, then down it.
        Container? container = component.GetComponent<Container>();
        container ??= component.GetComponentInParent<Container>();
        container ??= component.GetComponentInChildren<Container>();
        return container;
    }

    internal static bool IsCompanionContainer(Container container)
    {
        if (container == null) return false;
        Character? character = container.GetComponentInParent<Character>();
        // A container belongs to a companion only if a Character above it is a companion.
        return character != null && CompanionsState.IsCompanion(character.gameObject);
    }

    internal static bool CanAccess(Humanoid character, Container container)
    {
        // Companion packs always need their owner; other containers follow the cargo rules in
        // IsCargoOwner.
        return IsCompanionContainer(container) ? CompanionsState.IsOwner(character, GetView(container))
            : IsCargoOwner(character, container);
    }

    internal static bool AllowsRequest(Container container, long playerId)
    {
        ZNetView? view = container.m_nview;
        // Only the instance that owns the ZDO enforces the rule; every other instance lets the
        // request through.
        if (view == null || !view.IsValid() || !view.IsOwner()) return true;

        ZDO zdo = view.GetZDO();
        if (IsCompanionContainer(container))
        {
            long owner = zdo.GetLong(CompanionsState.OwnerKey);
            // An unowned companion, with owner 0, is closed to everyone, while an unclaimed cargo
            // container below is open to everyone.
            return owner != 0L && owner == playerId;
        }

        long cargo = zdo.GetLong(CargoOwnerKey);
        return cargo == 0L || cargo == playerId;
    }

    internal static void RefreshOwnerPlatform(Humanoid character, Container container)
    {
        if (character is not Player player) return;
        ZNetView? view = GetView(container);
        if (view == null || !view.IsValid()) return;

        bool companion = IsCompanionContainer(container);
        // Companions and cargo keep owner and platform under separate key pairs, chosen by the
        // same test as IsCompanionContainer.
        CompanionsState.RefreshPlatform(
            view.GetZDO(),
            companion ? CompanionsState.OwnerKey : CargoOwnerKey,
            companion ? CompanionsState.OwnerPlatformKey : CargoOwnerPlatformKey,
            player.GetPlayerID(),
            CompanionsState.GetPlatformId(player));
    }

    internal static void Register(Container container)
    {
        // Marks the inventory once; the table refuses a second entry for the same key.
        Inventory? inventory = container != null ? container.GetInventory() : null;
        if (inventory != null && !Inventories.TryGetValue(inventory, out _))
            Inventories.Add(inventory, new InventoryMarker());
    }

    // Sizes the grid from the pet's definition, grown to fit the positions already stored in its ZDO.
    internal static void ApplySize(Container container, CompanionDefinition? definition = null)
    {
        if (container == null) return;
        ZDO? zdo = null;

        if (definition == null)
        {
            GameObject root = container.transform.root.gameObject;
            // Without a passed definition, only objects whose root carries CompanionIdentity are
            // resized, looked up by the root's prefab name. Stored positions are only consulted in
            // this branch.
            if (!root.TryGetComponent(out CompanionIdentity _)) return;
            definition = CompanionsRegistry.ForCompanion(Utils.GetPrefabName(root));
            ZNetView? view = GetView(container);
            zdo = view != null ? view.GetZDO() : null;
        }
        if (definition == null) return;

        int width = definition.ContainerWidth;
        int height = definition.ContainerHeight;
        // For example, a 5 by 4 definition with a stored item at column 6 becomes 7 wide and stays
        // 4 high.
        if (zdo != null) FitStoredItems(zdo, ref width, ref height);

        container.m_width = width;
        container.m_height = height;
    }

    // Before newer data is loaded, grows the grid so that no stored position falls outside it.
    internal static void EnsureCapacity(Container container)
    {
        if (container == null) return;

        Inventory inventory = container.m_inventory;
        ZNetView view = container.m_nview;
        if (inventory == null || view == null || !view.IsValid()) return;
        // Unmarked inventories keep their size.
        if (!Inventories.TryGetValue(inventory, out _)) return;

        ZDO zdo = view.GetZDO();
        // There is nothing new to load when the revision matches the last one loaded, and a
        // container in use is left alone.
        if (zdo.DataRevision == container.m_lastRevision || container.m_inUse) return;

        int width = inventory.m_width;
        int height = inventory.m_height;
        if (!FitStoredItems(zdo, ref width, ref height)) return;

        // Both the live inventory and the container fields change, so later rebuilds use the grown
        // size too.
        inventory.m_width = width;
        inventory.m_height = height;
        container.m_width = width;
        container.m_height = height;
    }

    internal static bool WouldSwap(ItemDrop.ItemData? itemAt, ItemDrop.ItemData item, int amount)
    {
        // A swap needs an occupied slot holding a different item, the whole stack being moved, and
        // two items that cannot merge. They cannot merge when their names differ, when the item
        // has quality levels and the qualities differ, or when the item in the slot does not
        // stack. Moving all 20 of a stack onto another item is a swap; moving 10 of them is not.
        return itemAt != null && !ReferenceEquals(itemAt, item) && item.m_stack == amount &&
            (itemAt.m_shared.m_name != item.m_shared.m_name ||
                (item.m_shared.m_maxQuality > 1 && itemAt.m_quality != item.m_quality) ||
                itemAt.m_shared.m_maxStackSize == 1);
    }

    // A swap pushes the displaced item back into the source; that half needs its own reading.
    internal static bool BlocksDrop(Inventory? target, Inventory? from, ItemDrop.ItemData? item, int amount, Vector2i position)
    {
        if (target == null || from == null || item == null) return false;
        if (IsBlocked(target, item)) return true;

        ItemDrop.ItemData? itemAt = target.GetItemAt(position.x, position.y);
        // The displaced item lands in the source inventory, so it is checked against that
        // inventory. Dragging a pack item onto a player slot that holds a blocked item would push
        // the blocked item into the pack.
        return WouldSwap(itemAt, item, amount) && IsBlocked(from, itemAt);
    }

    internal static bool IsBlocked(Inventory? inventory, ItemDrop.ItemData? item)
    {
        if (inventory == null || item == null || !Inventories.TryGetValue(inventory, out _)) return false;
        // Invoker items are refused in any marked inventory, even when the blocklist is empty.
        if (CompanionsRegistry.ForInvoker(item) != null) return true;
        if (Blocked.Count == 0) return false;

        string prefab = item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : string.Empty;
        // Names are tried in this order: drop prefab name, raw name token, the token without its
        // leading $ (so $item_x also matches item_x), localized text, and localized text with bold
        // and yellow colour tags removed.
        if (prefab.Length > 0 && Blocked.Contains(prefab)) return true;

        string name = item.m_shared != null ? item.m_shared.m_name : string.Empty;
        if (name.Length == 0) return false;
        if (Blocked.Contains(name)) return true;
        if (name[0] == '$' && Blocked.Contains(name.Substring(1))) return true;

        if (Localization.instance == null) return false;
        string localized = Localization.instance.Localize(name);
        if (string.IsNullOrEmpty(localized)) return false;
        string plain = localized.Replace("<b>", string.Empty).Replace("</b>", string.Empty)
            .Replace("<color=yellow>", string.Empty).Replace("</color>", string.Empty).Trim();
        return Blocked.Contains(localized) || Blocked.Contains(plain);
    }

    internal static bool AllowAdd(Inventory inventory, ItemDrop.ItemData item, ref bool result)
    {
        // While loading, the original add runs unchanged. On refusal, returning false skips the
        // patched method and leaves its result false.
        if (_loadingDepth == 0 && IsBlocked(inventory, item))
        {
            result = false;
            Show("$companions_msg_blocked_item");
            return false;
        }
        return true;
    }

    // Repeats of the same token within MessageRepeatDelay are dropped.
    internal static void Show(string token)
    {
        // A different token shows at once; the same token again within a second is dropped.
        if (token == _lastMessageToken && Time.time - _lastMessageTime < MessageRepeatDelay) return;

        MessageHud? hud = MessageHud.instance;
        if (hud == null) return;
        // The throttle is only recorded once a message is actually shown, so a call made while
        // there is no hud does not suppress the next one.
        _lastMessageToken = token;
        _lastMessageTime = Time.time;
        hud.ShowMessage(MessageHud.MessageType.Center, CompanionsLocalization.Localize(token));
    }

    private static bool IsCargoOwner(Humanoid character, Container container)
    {
        ZNetView? view = GetView(container);
        // No valid view or no cargo owner means open access. Once there is an owner, only a Player
        // whose id and platform match is let in.
        if (view == null || !view.IsValid()) return true;

        ZDO zdo = view.GetZDO();
        if (zdo.GetLong(CargoOwnerKey) == 0L) return true;
        return character is Player player &&
            CompanionsState.MatchesOwner(zdo, CargoOwnerKey, CargoOwnerPlatformKey,
                player.GetPlayerID(), CompanionsState.GetPlatformId(player));
    }

    // Reads the grid positions straight from the stored pack and grows width and height to fit them.
    private static bool FitStoredItems(ZDO zdo, ref int width, ref int height)
    {
        byte[]? data = zdo.GetByteArray(ZDOVars.s_items);
        // Returns false, leaving the sizes unchanged, when there is no stored pack.
        if (data == null || data.Length == 0) return false;

        Inventory probe = new(true);
        try { probe.Load(new ZPackage(data)); }
        // An unreadable pack leaves the grid as it is.
        catch { return false; }

        bool grown = false;
        List<ItemDrop.ItemData> items = probe.GetAllItems();
        for (int i = 0; i < items.Count; ++i)
        {
            Vector2i pos = items[i].m_gridPos;
            // The grid only ever grows: positions already inside it leave width and height as they
            // were.
            if (pos.x >= width) { width = pos.x + 1; grown = true; }
            if (pos.y >= height) { height = pos.y + 1; grown = true; }
        }
        return grown;
    }

    private sealed class InventoryMarker { }
}

// Sizes the grid before Awake builds the inventory, then registers pet inventories.
[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class Container_Awake_CompanionRegistration_Patch
{
    private static void Prefix(Container __instance)
    {
        CompanionsContainer.ApplySize(__instance);
    }

    private static void Postfix(Container __instance)
    {
        // Both registrations run only for companion containers, after Awake has created the
        // inventory they use.
        if (CompanionsContainer.IsCompanionContainer(__instance))
        {
            CompanionsContainer.Register(__instance);
            CompanionWeight.Register(__instance);
        }
    }
}

// Grows the grid before a pet inventory loads newer data.
[HarmonyPatch(typeof(Container), nameof(Container.Load))]
internal static class Container_Load_CompanionCapacity_Patch
{
    private static void Prefix(Container __instance)
    {
        CompanionsContainer.EnsureCapacity(__instance);
    }
}

// Refuses drops of blocked items onto the grid, and swaps that would push a blocked item back.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) })]
internal static class InventoryGrid_DropItem_Companion_Patch
{
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
    {
        Inventory inventory = __instance.GetInventory();
        // The invoker check runs first, so an item caught by both checks gets the unequip message.
        string? token = CompanionsInvoker.BlocksDrop(inventory, fromInventory, item, amount, pos) ? "$companions_msg_unequip_first"
            : CompanionsContainer.BlocksDrop(inventory, fromInventory, item, amount, pos) ? "$companions_msg_blocked_item" : null;
        if (token == null) return true;

        __result = false;
        CompanionsContainer.Show(token);
        return false;
    }
}

// Skipping Container.Interact on refusal leaves its in-use state untouched.
[HarmonyPatch(typeof(Container), nameof(Container.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
internal static class Container_Interact_CompanionOwnership_Patch
{
    private static bool Prefix(Container __instance, Humanoid character, ref bool __result)
    {
        if (CompanionsContainer.CanAccess(character, __instance))
        {
            // A successful open also refreshes the stored owner platform from the player who
            // opened it.
            CompanionsContainer.RefreshOwnerPlatform(character, __instance);
            return true;
        }

        __result = false;
        CompanionsContainer.Show("$companions_msg_owner_open");
        return false;
    }
}

[HarmonyPatch(typeof(Container), nameof(Container.TakeAll), new[] { typeof(Humanoid) })]
internal static class Container_TakeAll_CompanionOwnership_Patch
{
    private static bool Prefix(Container __instance, Humanoid character)
    {
        // A refusal skips TakeAll without setting its result.
        if (CompanionsContainer.CanAccess(character, __instance)) return true;

        CompanionsContainer.Show("$companions_msg_owner_take_all");
        return false;
    }
}

// A refused request is still answered, so the requester is not left waiting.
[HarmonyPatch(typeof(Container), "RPC_RequestOpen", new[] { typeof(long), typeof(long) })]
internal static class Container_RPC_RequestOpen_CompanionOwnership_Patch
{
    private static bool Prefix(Container __instance, long uid, long playerID)
    {
        if (CompanionsContainer.AllowsRequest(__instance, playerID)) return true;

        // Replies false to the requesting peer uid instead of running the original handler.
        __instance.m_nview.InvokeRPC(uid, CompanionsContainer.OpenResponseRpc, false);
        return false;
    }
}

[HarmonyPatch(typeof(Container), "RPC_RequestTakeAll", new[] { typeof(long), typeof(long) })]
internal static class Container_RPC_RequestTakeAll_CompanionOwnership_Patch
{
    private static bool Prefix(Container __instance, long uid, long playerID)
    {
        if (CompanionsContainer.AllowsRequest(__instance, playerID)) return true;

        // Take-all requests follow the same pattern with their own response RPC.
        __instance.m_nview.InvokeRPC(uid, CompanionsContainer.TakeAllResponseRpc, false);
        return false;
    }
}

// Adds made while an inventory loads are never refused.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage) })]
internal static class Inventory_Load_CompanionBlocklist_Patch
{
    private static void Prefix(out bool __state)
    {
        // __state is only true once Prefix has raised the depth. A finalizer runs even when Load
        // throws, so every BeginLoad is matched by exactly one EndLoad.
        __state = true;
        CompanionsContainer.BeginLoad();
    }

    private static void Finalizer(bool __state)
    {
        if (__state) CompanionsContainer.EndLoad();
    }
}

// The same for the two-argument overload.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage), typeof(bool) })]
internal static class Inventory_LoadVersioned_CompanionBlocklist_Patch
{
    private static void Prefix(out bool __state)
    {
        __state = true;
        CompanionsContainer.BeginLoad();
    }

    private static void Finalizer(bool __state)
    {
        if (__state) CompanionsContainer.EndLoad();
    }
}

// Blocked items are refused wherever an add is checked or made.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
internal static class Inventory_CanAddItem_CompanionBlocklist_Patch
{
    // All four add paths share AllowAdd, so a blocked item is refused whether the caller checks
    // first or adds directly.
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => CompanionsContainer.AllowAdd(__instance, item, ref __result);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
internal static class Inventory_AddItem_CompanionBlocklist_Patch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => CompanionsContainer.AllowAdd(__instance, item, ref __result);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
internal static class Inventory_AddItemAtPosition_CompanionBlocklist_Patch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => CompanionsContainer.AllowAdd(__instance, item, ref __result);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
internal static class Inventory_AddItemInternal_CompanionBlocklist_Patch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => CompanionsContainer.AllowAdd(__instance, item, ref __result);
}
