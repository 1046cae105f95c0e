using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // Companions in the Crouching set report as crouching (unless swimming) and get a
    // stealth factor from the light level and their sneak skill.
    public static class CompanionSneak
    {
        internal static readonly HashSet<Character> Crouching = new HashSet<Character>();

        [HarmonyPatch(typeof(Character), nameof(Character.IsCrouching))]
        private static class IsCrouching_Patch
        {
            private static void Postfix(Character __instance, ref bool __result)
            {
                // This can only turn a false result into true. A vanilla crouch is never cleared,
                // and swimming companions never crouch.
                if (!__result && Crouching.Count > 0 && Crouching.Contains(__instance) &&
                    !__instance.IsSwimming())
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetStealthFactor))]
        private static class GetStealthFactor_Patch
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                if (Crouching.Count == 0 || !Crouching.Contains(__instance)) return;
                // 0.5-1.0 from dark to full light unskilled, 0.2-0.6 at full sneak skill
                float light = 1f;
                try
                {
                    // Without a stealth system, or if the lookup throws, full light (1) is
                    // assumed.
                    if (StealthSystem.instance != null)
                        light = StealthSystem.instance.GetLightFactor(__instance.GetCenterPoint());
                }
                catch { }
                float sneakSkill = __instance.GetSkillFactor(Skills.SkillType.Sneak);
                // Worked examples: light 1 with skill 0 gives 1.0, light 0 with skill 1 gives 0.2,
                // and light 1 with skill 0.5 gives 0.8.
                __result = Mathf.Clamp01(Mathf.Lerp(0.5f + light * 0.5f, 0.2f + light * 0.4f, sneakSkill));
            }
        }
    }
}
