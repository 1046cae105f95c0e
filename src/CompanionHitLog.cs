using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // Reports every hit a companion deals to its combat AI at the Character.Damage boundary.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class CompanionHitLog
    {
        /// <summary>
        /// Runs before the damage is applied.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            Character attacker = hit.GetAttacker();
            // Self-inflicted hits and hits with no attacker are not reported.
            if (attacker == null || attacker == __instance) return;
            // Only attackers with a CompanionCombatAI are notified.
            CompanionCombatAI ai = attacker.GetComponent<CompanionCombatAI>();
            if (ai != null) ai.NoteHit(__instance, hit);
        }
    }
}
