/*
 * Forces Hud.InRadial to report true while the starter companion, config or home zone panel is
 * visible, so callers of InRadial treat these panels like an open radial.
 */
using HarmonyLib;

namespace Companions
{
    [HarmonyPatch(typeof(Hud), nameof(Hud.InRadial))]
    internal static class InRadial_BlockForStarterPanel
    {
        private static void Postfix(ref bool __result)
        {
            // A true result is left as it is; the panels can only turn false into true.
            if (__result) return;

            StarterCompanionPanel starterPanel = StarterCompanionPanel.Instance;
            if (starterPanel != null && starterPanel.IsVisible)
            {
                __result = true;
                return;
            }

            ConfigPanel configPanel = ConfigPanel.Instance;
            if (configPanel != null && configPanel.IsVisible)
            {
                __result = true;
                return;
            }

            HomeZonePanel homeZonePanel = HomeZonePanel.Instance;
            if (homeZonePanel != null && homeZonePanel.IsVisible)
            {
                __result = true;
            }
        }
    }
}
