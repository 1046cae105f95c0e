/*
 * Empties companion cargo into spawned crates. When a companion dies, the owning peer moves its
 * container's items into crates at its center. DropLoaded does the same for every loaded companion
 * of a player. DropStoredInventory works from a companion's saved ZDO item data without a live
 * object. Crates are tagged with the owner id and platform when an owner is set, and are then
 * handed to CompanionsTracker.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions;

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class Character_OnDeath_CompanionDeathDrop_Patch
{
    /// <summary>
    /// Runs as a prefix so the container is read before vanilla death handling; only the network
    /// owner spawns crates.
    /// </summary>
    private static void Prefix(Character __instance)
    {
        if (__instance == null || !CompanionsState.IsCompanion(__instance.gameObject)) return;
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        Container source = __instance.GetComponentInChildren<Container>();
        if (source != null) CompanionsDeathDrop.DropInventory(source, __instance.GetCenterPoint());
    }
}

internal static class CompanionsDeathDrop
{
    internal static void DropLoaded(Player owner)
    {
        // CompanionsState.CollectLoaded fills the shared Loaded list, which is cleared again at
        // the end.
        CompanionsState.CollectLoaded(owner, null, Loaded);
        for (int i = 0; i < Loaded.Count; ++i)
        {
            ZNetView view = Loaded[i];
            if (!view.IsOwner()) view.ClaimOwnership();
            Container source = CompanionsContainer.FindContainer(view);
            if (source != null) DropInventory(source, view.transform.position);
        }
        Loaded.Clear();
    }

    internal static void DropInventory(Container source, Vector3 position)
    {
        Inventory cargo = source.GetInventory();
        // Nothing spawns for an empty or missing inventory, or when no crate prefab is available.
        if (cargo == null || cargo.NrOfItems() == 0) return;
        GameObject prefab = FindDropPrefab();
        if (prefab == null) return;
        ZNetView sourceView = CompanionsContainer.GetView(source);
        ZDO sourceZdo = sourceView != null && sourceView.IsValid() ? sourceView.GetZDO() : null;
        long owner = sourceZdo != null ? sourceZdo.GetLong(CompanionsState.OwnerKey) : 0L;
        string platform = sourceZdo != null ? sourceZdo.GetString(CompanionsState.OwnerPlatformKey) : string.Empty;
        // Each crate takes what fits through MoveAll, and another crate spawns while stacks
        // remain. For example, 40 stacks into a 32-slot crate leave 8 or fewer for a second crate.
        while (cargo.NrOfItems() > 0)
        {
            int itemsBeforeSpawn = cargo.NrOfItems();
            GameObject drop = Object.Instantiate(prefab, GetDropPosition(position), Random.rotation);
            Container crate = drop.GetComponentInChildren<Container>();
            if (crate == null)
            {
                DestroyDrop(drop);
                return;
            }
            ZNetView dropView = drop.GetComponent<ZNetView>();
            if (owner != 0 && dropView != null && dropView.IsValid())
            {
                SetCargoOwner(dropView.GetZDO(), owner, platform);
                CompanionsTracker.Observe(dropView.GetZDO());
            }
            crate.GetInventory().MoveAll(cargo);
            // A crate that took nothing would make the loop endless, so that crate is destroyed
            // and the remaining items stay in the source.
            if (cargo.NrOfItems() >= itemsBeforeSpawn) { DestroyDrop(drop); return; }
        }
    }

    internal static void DropStoredInventory(ZDO zdo)
    {
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        GameObject prefab = FindDropPrefab();
        Container layout = prefab != null ? prefab.GetComponentInChildren<Container>() : null;
        // The prefab's Container layout sets the size of each chunk.
        if (items == null || items.Length == 0 || prefab == null || layout == null) return;

        Inventory cargo = new Inventory(true);
        try { cargo.Load(new ZPackage(items)); }
        catch { return; }
        if (cargo.NrOfItems() == 0) return;

        long owner = zdo.GetLong(CompanionsState.OwnerKey);
        string platform = zdo.GetString(CompanionsState.OwnerPlatformKey);
        Vector3 position = zdo.GetPosition();
        while (cargo.NrOfItems() > 0)
        {
            Inventory chunk = new Inventory(layout.m_name, layout.m_bkg, layout.m_width, layout.m_height);
            chunk.MoveAll(cargo);
            if (chunk.NrOfItems() == 0) break;
            // A chunk that fails to spawn is moved back into cargo and the loop stops, so those
            // items are written back to the companion.
            if (SpawnStoredCrate(prefab, GetDropPosition(position), chunk, owner, platform)) continue;
            cargo.MoveAll(chunk);
            break;
        }

        ZPackage remaining = new ZPackage();
        cargo.Save(remaining);
        // Whatever remains, which is empty after full success, is saved back with its recomputed
        // total weight so the stored items and weight stay in step.
        zdo.Set(ZDOVars.s_items, remaining.GetArray());
        cargo.UpdateTotalWeight();
        zdo.Set(CompanionWeight.TotalWeightKey, cargo.GetTotalWeight());
    }

    private static bool SpawnStoredCrate(GameObject prefab, Vector3 position, Inventory cargo, long owner, string platform)
    {
        GameObject drop = null;
        ZDO dropZdo = null;
        // The crate is instantiated between StartGhostInit and FinishGhostInit, and its GameObject
        // is destroyed in every case. Items and owner go into its ZDO, and success depends only on
        // whether that ZDO was obtained.
        ZNetView.StartGhostInit();
        try
        {
            drop = Object.Instantiate(prefab, position, Random.rotation);
            ZNetView view = drop.GetComponent<ZNetView>();
            dropZdo = view != null ? view.GetZDO() : null;
            if (dropZdo != null)
            {
                ZPackage packed = new ZPackage();
                cargo.Save(packed);
                dropZdo.Set(ZDOVars.s_items, packed.GetArray());
                if (owner != 0) SetCargoOwner(dropZdo, owner, platform);
            }
        }
        finally
        {
            ZNetView.FinishGhostInit();
            if (drop != null) Object.Destroy(drop);
        }
        if (dropZdo == null) return false;
        CompanionsTracker.Observe(dropZdo);
        return true;
    }

    private static void SetCargoOwner(ZDO zdo, long owner, string platform)
    {
        zdo.Set(CompanionsContainer.CargoOwnerKey, owner);
        if (platform.Length > 0) zdo.Set(CompanionsContainer.CargoOwnerPlatformKey, platform);
    }

    private static Vector3 GetDropPosition(Vector3 position)
    {
        Vector3 offset = Random.insideUnitSphere;
        // Mirrors the offset into the upper half so crates never start below the drop point; for
        // example, (0.3,-0.5,0.2) becomes (0.3,0.5,0.2).
        offset.y = Mathf.Abs(offset.y);
        return position + offset;
    }

    private static void DestroyDrop(GameObject drop)
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(drop); else Object.Destroy(drop);
    }

    private static GameObject FindDropPrefab()
    {
        if (ZNetScene.instance == null) return null;
        // Returns null when no scene is loaded or the cargo crate asset is absent, which makes
        // every drop method return early.
        GameObject prefab = CompanionsAssets.HasCargoCrate ? ZNetScene.instance.GetPrefab(CompanionsAssets.CargoCratePrefab) : null;
        return prefab;
    }

    private static readonly List<ZNetView> Loaded = new List<ZNetView>();
}
