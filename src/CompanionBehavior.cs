/*
 * Keeps a registry of live companion markers, keyed by GameObject, and uses it to make companions
 * untouchable and harmless. Harmony prefixes skip damage, attack starts, alerts and aggravation
 * for any character found in the registry. A postfix clears hostility in both directions. Markers
 * register in Awake and unregister in OnDestroy, so Find only reports objects whose marker is
 * still live.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions;

public sealed class CompanionBehavior : MonoBehaviour
{
    /// <summary>
    /// Shared by every patch and keyed by the host GameObject, so a later marker on the same object
    /// replaces the earlier entry.
    /// </summary>
    private static readonly Dictionary<GameObject, CompanionBehavior> Instances = new Dictionary<GameObject, CompanionBehavior>();

    internal static CompanionBehavior Find(Component component)
    {
        // The count check lets hot patched paths skip the lookup when no companion exists. The
        // behavior != null test uses Unity's overloaded comparison to reject entries whose
        // component was destroyed.
        if (Instances.Count == 0 || component == null) return null;
        CompanionBehavior behavior;
        return Instances.TryGetValue(component.gameObject, out behavior) && behavior != null ? behavior : null;
    }

    private void Awake()
    {
        Instances[gameObject] = this;
    }

    private void OnDestroy()
    {
        CompanionBehavior behavior;
        // Removes the entry only while it still points at this instance, so destroying a replaced
        // marker does not unregister the marker that replaced it.
        if (Instances.TryGetValue(gameObject, out behavior) && behavior == this) Instances.Remove(gameObject);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) })]
internal static class Character_Damage_CompanionInvulnerability_Patch
{
    private static bool Prefix(Character __instance)
    {
        // A companion refuses every hit.
        return CompanionBehavior.Find(__instance) == null;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.StartAttack), new[] { typeof(Character), typeof(bool) })]
internal static class Character_StartAttack_CompanionPacifism_Patch
{
    private static bool Prefix(Character __instance) => CompanionBehavior.Find(__instance) == null;
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Alert))]
internal static class BaseAI_Alert_CompanionPacifism_Patch
{
    private static bool Prefix(BaseAI __instance) => CompanionBehavior.Find(__instance) == null;
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetAlerted), new[] { typeof(bool) })]
internal static class BaseAI_SetAlerted_CompanionPacifism_Patch
{
    // Only raising the alert is blocked; SetAlerted(false) still runs, so a companion can leave an
    // alerted state.
    private static bool Prefix(BaseAI __instance, bool alert) => !alert || CompanionBehavior.Find(__instance) == null;
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetAggravated), new[] { typeof(bool), typeof(BaseAI.AggravatedReason) })]
internal static class BaseAI_SetAggravated_CompanionPacifism_Patch
{
    private static bool Prefix(BaseAI __instance, bool aggro) => !aggro || CompanionBehavior.Find(__instance) == null;
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character) })]
internal static class BaseAI_IsEnemy_CompanionPacifism_Patch
{
    private static void Postfix(BaseAI __instance, Character other, ref bool __result)
    {
        if (!__result || __instance == null || other == null) return;
        // Turns a true result into false when either the observer or the target is a companion; a
        // false result is never changed.
        if (CompanionBehavior.Find(__instance) != null || CompanionBehavior.Find(other) != null) __result = false;
    }
}
