/*
 * When an equipped item moves to a different inventory, finds the companion whose Humanoid owns
 * the source inventory, unequips the item there, clears its equipped flag and logs it.
 */
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    public static class RENVOLOR_EquipMove
    {
        internal static void UnequipIfFromCompanion(Inventory target, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // Moves within one inventory and items that are not equipped need no action.
            if (item == null || fromInventory == null || target == fromInventory || !item.m_equipped) return;
            var all = CompanionSetup.AllCompanions;
            if (all == null) return;
            foreach (CompanionSetup companion in all)
            {
                if (companion == null) continue;
                Humanoid h = companion.GetComponent<Humanoid>();
                if (h == null || h.GetInventory() != fromInventory) continue;
                h.UnequipItem(item, false);
                item.m_equipped = false;
                CompanionsPlugin.Log.LogInfo($"[Inventory] Unequipped \"{item.m_shared.m_name}\" as it left the companion's inventory");
                // The search stops at the first companion whose inventory matches.
                return;
            }
        }
    }
}
