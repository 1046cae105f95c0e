/*
 * Runs after Character.OnJump to charge the jump cost to a non-player companion's
 * CompanionStamina, but only on the instance whose ZNetView owns the object.
 */
using HarmonyLib;
using UnityEngine;
namespace Companions
{
    [HarmonyPatch(typeof(Character), "OnJump")]
    public static class RENVOLOR_JumpStamina_Patch
    {
        static void Postfix(Character __instance)
        {
            try {
                if (!__instance || __instance is Player) return;
                var cs = __instance.GetComponent<CompanionStamina>();
                if (!cs) return;
                var zn = __instance.GetComponent<ZNetView>();
                // Skipping non-owners keeps each jump from being charged once per client.
                if (!zn || !zn.IsOwner()) return;
                cs.UseStamina(RENVOLOR_Jump.Cost(__instance));
            } catch (System.Exception e) { if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug($"[Jump] {e.Message}"); }
        }
    }
}
