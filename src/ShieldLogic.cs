/*
 * Chooses which shield a companion holding a one-handed weapon should carry. SelectShield ranks
 * the usable shields in the inventory twice, by parry bonus and by block power. It then uses
 * health and the count of nearby alerted enemies to pick one, with thresholds from ModConfig or
 * fixed defaults. A per-character record of the last category suppresses repeat picks while a
 * shield is already held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Companions
{
    internal static class ShieldLogic
    {
        /// <summary>
        /// Holds the last category string, "parry" or "block", for each character instance id.
        /// </summary>
        private static Hashtable _lastCategory = new Hashtable();
        private static int _logs;

        private static MethodInfo _getLeftItemMethod;

        // Picks a shield for a companion holding a one-handed weapon: the
        // best parry shield normally, the best block shield when low on
        // health or facing several alerted enemies. Returns null when
        // nothing needs to change.
        internal static ItemDrop.ItemData SelectShield(Humanoid h, Character self)
        {
            try
            {
                if (h == null || self == null) return null;
                ItemDrop.ItemData weapon = h.GetCurrentWeapon();
                if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
                    return null;
                Inventory inv = h.GetInventory();
                if (inv == null) return null;

                // The -1 start is below any real stat, so a shield with 0 bonus or power can still
                // be picked. The strict comparison keeps the first of two equal shields.
                ItemDrop.ItemData bestTimed = null, bestPower = null;
                float bestTimedVal = -1f, bestPowerVal = -1f;
                List<ItemDrop.ItemData> all = inv.GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDrop.ItemData it = all[i];
                    if (it == null || it.m_shared == null) continue;
                    if (!it.IsEquipable()) continue;
                    if (!Usable(it)) continue;
                    if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) continue;
                    if (it.m_shared.m_timedBlockBonus > bestTimedVal) { bestTimedVal = it.m_shared.m_timedBlockBonus; bestTimed = it; }
                    if (it.m_shared.m_blockPower > bestPowerVal) { bestPowerVal = it.m_shared.m_blockPower; bestPower = it; }
                }
                if (bestTimed == null && bestPower == null) return null;

                float hp = h.GetHealthPercentage();
                int nearby = CountNearbyEnemies(self, 15f);
                bool retreat = hp < RetreatPct() || nearby >= MultiAttackerCount();
                // Example: shield A has parry bonus 2 and block power 10, and shield B has 1.5 and
                // 30. Normally A is chosen as parry. Below the health threshold, or with 3 alerted
                // enemies within 15m, B is chosen as block.
                ItemDrop.ItemData chosen = retreat ? (bestPower ?? bestTimed) : (bestTimed ?? bestPower);
                // When one shield is best in both stats, the category is block either way. It then
                // never changes, and once a shield is held later calls return null.
                string cat = chosen == bestPower ? "block" : "parry";

                ItemDrop.ItemData current = GetLeftItemViaReflection(h);
                bool alreadyEquipped = current != null && current.m_shared != null && current.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

                int id = self.GetInstanceID();
                // With a shield already equipped, skip when the category
                // hasn't changed since the last pick.
                if (alreadyEquipped)
                {
                    object lc = _lastCategory[id];
                    if (lc != null && (string)lc == cat) return null;
                }
                // Recorded before the caller equips anything.
                _lastCategory[id] = cat;

                Log(string.Format("[Shield] -> {0} ({1}) hp={2:F0}% alertedNearby={3} (retreat<{4:F0}% or nearby>={5})",
                    chosen.m_shared.m_name, cat, hp * 100f, nearby, RetreatPct() * 100f, MultiAttackerCount()));
                return chosen;
            }
            catch (Exception) { return null; }
        }

        private static void Log(string s) { if (_logs < 60) { _logs++; CompanionsPlugin.Log?.LogInfo(s); } }

        /// <summary>
        /// Returns the health fraction below which retreat applies, where 0.30 means 30%; it falls
        /// back to 0.30 when the setting is unavailable.
        /// </summary>
        private static float RetreatPct()
        {
            try { if (ModConfig.HealthRetreatPct != null) return ModConfig.HealthRetreatPct.Value; }
            catch (Exception) { }
            return 0.30f;
        }

        /// <summary>
        /// Returns the alerted-enemy count that triggers retreat, falling back to 3 when the
        /// setting is unavailable.
        /// </summary>
        private static int MultiAttackerCount()
        {
            try { if (ModConfig.ShieldMultiAttackerCount != null) return ModConfig.ShieldMultiAttackerCount.Value; }
            catch (Exception) { }
            return 3;
        }

        /// <summary>
        /// Counts living, hostile, alerted characters within range, inclusive. An exception returns
        /// the count reached so far.
        /// </summary>
        private static int CountNearbyEnemies(Character self, float range)
        {
            int count = 0;
            try
            {
                List<Character> all = Character.GetAllCharacters();
                for (int i = 0; i < all.Count; i++)
                {
                    Character o = all[i];
                    if (o == null || o == self || o.IsDead()) continue;
                    if (!BaseAI.IsEnemy(self, o)) continue;
                    BaseAI ai = o.GetBaseAI();
                    if (ai == null || !ai.IsAlerted()) continue;
                    if (Vector3.Distance(self.transform.position, o.transform.position) <= range) count++;
                }
            }
            catch (Exception) { }
            return count;
        }

        private static ItemDrop.ItemData GetLeftItemViaReflection(Humanoid h)
        {
            if (_getLeftItemMethod == null)
                _getLeftItemMethod = typeof(Humanoid).GetMethod("GetLeftItem",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (_getLeftItemMethod == null) return null;
            // An exception thrown here is caught by SelectShield, which then returns null.
            return (ItemDrop.ItemData)_getLeftItemMethod.Invoke(h, null);
        }

        private static bool Usable(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            // Items without durability are always usable; other items need durability above zero.
            return !it.m_shared.m_useDurability || it.m_durability > 0f;
        }
    }
}
