/*
 * Inventory helpers that count, find, move and consume items by name, matching each item by its
 * drop prefab name or, in the counting and consuming helpers, by its shared name when it has no
 * drop prefab.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Companions
{
    internal static class RENVOLOR_Items
    {
        internal static int CountItemInInventory(Inventory inv, string prefabName)
        {
            int count = 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                // An item with a drop prefab is matched only by that prefab's name; matching
                // stacks are summed, so stacks of 5 and 3 give 8.
                string p = items[i].m_dropPrefab?.name ?? items[i].m_shared?.m_name;
                if (p == prefabName)
                    count += items[i].m_stack;
            }
            return count;
        }
        internal static ItemDrop.ItemData FindItemByPrefab(Inventory inv, string prefabName)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // Unlike the other helpers, items without a drop prefab never match here.
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_dropPrefab != null && items[i].m_dropPrefab.name == prefabName)
                    return items[i];
            return null;
        }
        // Move exactly one unit of `item` from source to destination, works for
        // stacked and unstacked items alike
        internal static bool TransferOne(Inventory source, Inventory dest, ItemDrop.ItemData item)
        {
            // A one-unit copy is added first and the source loses a unit only once that add
            // succeeds, so a full destination leaves the source unchanged.
            ItemDrop.ItemData single = item.Clone();
            single.m_stack = 1;
            if (!dest.CanAddItem(single, 1)) return false;
            if (!dest.AddItem(single)) return false;
            source.RemoveItem(item, 1);
            return true;
        }
        internal static bool ConsumeOneFromInventory(Inventory inv, string prefabName)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                string p = items[i].m_dropPrefab?.name ?? items[i].m_shared?.m_name;
                if (p != prefabName) continue;
                // Takes one unit from the first matching stack only.
                inv.RemoveItem(items[i], 1);
                return true;
            }
            return false;
        }

    }
}
