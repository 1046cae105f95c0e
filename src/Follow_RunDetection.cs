/*
 * After a BaseAI follow step, flags a companion's stamina component as running when the followed
 * object is more than 10 units away, and clears the flag when there is no target.
 */
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class Follow_RunDetection
    {
        private static void Postfix(BaseAI __instance, GameObject go)
        {
            if (!(__instance is CompanionAI)) return;

            CompanionStamina stamina = __instance.GetComponent<CompanionStamina>();
            if (stamina == null) return;

            if (go == null)
            {
                stamina.IsRunning = false;
                return;
            }

            float distance = Vector3.Distance(go.transform.position, __instance.transform.position);
            // A target 12 units away sets running; one exactly 10 away does not.
            stamina.IsRunning = distance > 10f;
        }
    }
}
