/*
 * Before the inventory GUI hides, saves and deselects the companion panel's name field, but only
 * while that field has focus.
 */
using HarmonyLib;

namespace Companions
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    public static class InventoryGuiHidePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            CompanionInteractPanel panel = CompanionInteractPanel.Instance;
            if (panel != null && panel.IsNameInputFocused)
                panel.SaveAndDeselectName();
        }
    }
}
