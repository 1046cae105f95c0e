/*
 * Once the inventory GUI wakes, makes sure the companion interact panel and radial menu exist,
 * then warms the radial menu cache.
 */
using HarmonyLib;

namespace Companions
{
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    public static class InventoryGuiAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            CompanionInteractPanel.EnsureInstance();
            CompanionRadialMenu.EnsureInstance();
            CompanionRadialMenu.WarmCache();
        }
    }
}
