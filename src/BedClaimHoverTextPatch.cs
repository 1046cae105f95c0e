using HarmonyLib;

namespace Companions
{
    // Bed hover text: a bed claimed for a companion reads as that companion's bed.
    [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
    public static class BedClaimHoverTextPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Bed __instance, ref string __result)
        {
            // Zero means no player owns the bed.
            System.Int64 owner = CompanionRest.GetBedOwnerSafe(__instance);
            if (owner != 0L)
            {
                string claim = CompanionRest.RENVOLOR_GetBedClaimName(__instance);
                // bed owned by the local player but not their current spawn bed: show the claim
                if (claim != null && Player.m_localPlayer != null
                    && Player.m_localPlayer.GetPlayerID() == owner && !__instance.IsCurrent())
                {
                    // Only the first line is replaced; everything from the first newline on, such
                    // as the interaction hints, is kept.
                    int nl = __result.IndexOf('\n');
                    __result = claim + "'s Bed" + (nl >= 0 ? __result.Substring(nl) : "");
                }
                // Owned beds never fall through to the ownerless claim lookup below.
                return;
            }
            // ownerless bed with a live claim: reads as that companion's bed
            string name = CompanionRest.RENVOLOR_GetBedClaimName(__instance);
            // Falls back to the name cached under the bed's instance ID.
            if (name != null ||
                CompanionRest._bedClaimNames.TryGetValue(__instance.GetInstanceID(), out name))
                __result = name + "'s Bed";
        }
    }
}
