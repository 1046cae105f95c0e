/*
 * Static helpers for a companion's held tool. They find the weapon whose durability matters,
 * restore the loadout when a tool breaks, clear the left hand before a new tool, and swap an
 * unequipped tool for an identical one from inventory. Each method takes the companion's Humanoid,
 * reads any needed components from it, and returns early on null input.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Broken-tool / unequip-and-swap equip logic for companions.
    /// </summary>
    public static class RENVOLOR_Equip
    {
        // ------------------------------------------------------------------
        // The item whose durability is tracked: the current weapon, if equipped.
        // ------------------------------------------------------------------
        public static ItemDrop.ItemData DurabilityItem(Humanoid h)
        {
            ItemDrop.ItemData tool = h != null ? h.GetCurrentWeapon() : null;
            // A weapon that is reported but not marked equipped on h also yields null, so null
            // means there is nothing to track.
            if (tool == null || !h.IsItemEquiped(tool)) return null;
            return tool;
        }

        // ------------------------------------------------------------------
        //   when a tool or weapon break, restore your original loadout
        // ------------------------------------------------------------------
        public static void OnToolBroke(Humanoid h)
        {
            // Any exception is caught and ignored, so the caller carries on even if restoring
            // fails.
            try
            {
                if (h == null) return;
                HarvestController hc = h.GetComponent<HarvestController>();
                // The loadout is restored first, so the inventory sync below runs against the
                // restored gear.
                if (hc != null) hc.RestoreLoadout();

                CompanionSetup cs = h.GetComponent<CompanionSetup>();
                // Auto-equip is re-enabled before syncing, so the sync may equip items again.
                if (cs != null) { cs.SuppressAutoEquip = false; cs.SyncEquipmentToInventory(); }
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------
        //   keep a shield or torch in the left hand unless the new item
        //   needs both hands
        // ------------------------------------------------------------------
        public static void ClearLeftFor(Humanoid h, ItemDrop.ItemData left, ItemDrop.ItemData tool)
        {
            if (h == null || left == null) return;
            // Bows count as two-handed here along with both two-handed weapon types.
            bool toolNeedsBothHands = tool != null && tool.m_shared != null
                && (tool.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || tool.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    || tool.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
            bool leftIsOffhand = left.m_shared != null
                && (left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                    || left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch);
            // A shield or torch stays when a one-handed axe or a null tool comes in, but goes for
            // a bow; any other left-hand item is always unequipped.
            if (!toolNeedsBothHands && leftIsOffhand) return;
            h.UnequipItem(left, false);
        }

        // ------------------------------------------------------------------
        //   unequip the old tool, then equip an unequipped inventory item with
        //   the same prefab/quality/variant so the same item stays equipped.
        // ------------------------------------------------------------------
        public static void SwapOrUnequip(Humanoid h, List<ItemDrop.ItemData> items, ItemDrop.ItemData old)
        {
            if (h == null || old == null) return;
            ItemDrop.ItemData replacement = null;
            try
            {
                // Without a drop prefab there is no name to match, so the old tool is only
                // unequipped.
                string oldName = old.m_dropPrefab != null ? old.m_dropPrefab.name : null;
                if (oldName != null && items != null)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        ItemDrop.ItemData it = items[i];
                        // Skipping the old item and anything already equipped ensures the
                        // replacement is a separate copy.
                        if (it == null || it == old || it.m_equipped || it.m_dropPrefab == null) continue;
                        // The first match in list order wins.
                        if (it.m_dropPrefab.name == oldName && it.m_quality == old.m_quality
                            && it.m_variant == old.m_variant)
                        { replacement = it; break; }
                    }
                }
            }
            catch { replacement = null; }

            h.UnequipItem(old, false);
            // A match at zero durability is not equipped when its item uses durability, so the
            // companion is left without that tool.
            if (replacement != null && (!replacement.m_shared.m_useDurability || replacement.m_durability > 0f))
            {
                h.EquipItem(replacement, false);
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogDebug("[Setup] Inventory reloaded - kept \"" + replacement.m_shared.m_name + "\" equipped");
            }
        }
    }
}
