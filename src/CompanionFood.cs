/*
 * A companion eats like a player: at most every five seconds, each empty or expired slot takes the
 * first food in its inventory that no active slot already holds, removes one of it, and keeps it
 * for the burn time.
 */
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// What a companion has eaten: like a player it has a few food slots, each filled from its bag
    /// when empty and used up after the food's burn time.
    /// </summary>
    public class CompanionFood : MonoBehaviour
    {
        public const int MaxFoodSlots = 3;

        public struct Food
        {
            public string ItemPrefabName;
            public float Until;
            /// <summary>
            /// A default slot, with no prefab name, is never active.
            /// </summary>
            public bool IsActive => !string.IsNullOrEmpty(ItemPrefabName) && Time.time < Until;
        }

        private readonly Food[] _foods = new Food[MaxFoodSlots];
        private float _nextMeal;

        public Food GetFood(int slot) => _foods[slot];

        private void Update()
        {
            if (Time.time < _nextMeal) return;
            // The next check is scheduled before the dead test, so a dead companion is also
            // checked only every five seconds.
            _nextMeal = Time.time + 5f;
            Humanoid h = GetComponent<Humanoid>();
            if (h == null || h.IsDead()) return;
            for (int i = 0; i < MaxFoodSlots; i++)
            {
                if (_foods[i].IsActive) continue;
                foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
                {
                    // With only honey in the bag, slot 0 takes honey and slots 1 and 2 stay empty.
                    if (it.m_shared.m_food <= 0f || it.m_dropPrefab == null || Eating(it.m_dropPrefab.name)) continue;
                    // A burn time of 30 seconds still lasts 60.
                    _foods[i] = new Food { ItemPrefabName = it.m_dropPrefab.name, Until = Time.time + Mathf.Max(60f, it.m_shared.m_foodBurnTime) };
                    h.GetInventory().RemoveItem(it, 1);
                    break;
                }
            }
        }

        private bool Eating(string prefab)
        {
            foreach (Food f in _foods)
                if (f.IsActive && f.ItemPrefabName == prefab) return true;
            return false;
        }
    }
}
