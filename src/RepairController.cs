using UnityEngine;

namespace Companions
{
    /// <summary>Repairing its gear at a crafting station (on its own, or told to).</summary>
    public class RepairController : MonoBehaviour
    {
        /// <summary>Walking to a station to repair.</summary>
        public bool IsActive { get; private set; }
        /// <summary>The repair was ordered by the player rather than started by itself.</summary>
        public bool IsDirect { get; private set; }

        /// <summary>Whether the station can repair the item: the item's recipe is made there, at this station level.</summary>
        public static bool CanRepairAt(CraftingStation station, ItemDrop.ItemData item)
        {
            if (station == null || item == null || !item.m_shared.m_canBeReparied) return false;
            Recipe recipe = ObjectDB.instance?.GetRecipe(item);
            if (recipe == null || recipe.m_craftingStation == null) return false;
            return recipe.m_craftingStation.m_name == station.m_name && station.GetLevel() >= recipe.GetRequiredStationLevel(item.m_quality);
        }
    }
}
