/*
 * Harmony patches that carry the companion weight limit into existing behaviour. Commands from an
 * overweight companion's owner are skipped, and the container weight label shows the companion's
 * total against its limit. The weight icon is attached to a companion's enemy hud when that hud is
 * first built.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace Companions;

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Command), new System.Type[] { typeof(Humanoid), typeof(bool) })]
internal static class Tameable_Command_CompanionWeight_Patch
{
    // An overweight pet neither follows nor sits; its owner is only told why.
    private static bool Prefix(Tameable __instance, Humanoid user)
    {
        if (!CompanionsState.IsCompanion(__instance.gameObject)) return true;

        ZNetView? view = CompanionsContainer.GetView(__instance);
        if (view == null || !view.IsValid() || !CompanionsState.IsOwner(user, view)) return true;
        if (!CompanionWeight.IsOverweight(view.GetZDO())) return true;

        // Only the local player sees the message. Returning false skips the original command for
        // any owner, local or remote.
        if (ReferenceEquals(user, Player.m_localPlayer))
            CompanionsContainer.Show("$companions_msg_overweight");
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainerWeight))]
internal static class InventoryGui_UpdateContainerWeight_Companion_Patch
{
    // Shares the formula with the player's weight text and shows the pet's limit.
    private static void Postfix(InventoryGui __instance)
    {
        Container? container = __instance.m_currentContainer;
        if (!CompanionWeight.Enabled || container == null || !CompanionsContainer.IsCompanionContainer(container)) return;

        ZNetView? view = CompanionsContainer.GetView(container);
        CompanionDefinition? definition = view != null && view.IsValid()
            ? CompanionsRegistry.ForCompanion(view.GetZDO()) : null;
        if (definition == null) return;

        float weight = container.GetInventory().GetTotalWeight();
        string text = Mathf.CeilToInt(weight).ToString();
        // For example, a total of 120.3 against a limit of 100 shows as 121/100, with the 121 in
        // red; both numbers are rounded up.
        if (weight > definition.MaxCarryWeight) text = $"<color=red>{text}</color>";
        __instance.m_containerWeight.text = $"{text}/{Mathf.CeilToInt(definition.MaxCarryWeight)}";
    }
}

[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud), new System.Type[] { typeof(Character), typeof(bool) })]
internal static class EnemyHud_ShowHud_CompanionWeight_Patch
{
    // The icon is attached only when the hud is first created.
    private static void Prefix(EnemyHud __instance, Character c, out bool __state)
    {
        // True only when no hud existed for this character before ShowHud ran, so the Postfix
        // attaches the icon at most once per hud.
        __state = !__instance.m_huds.ContainsKey(c);
    }

    private static void Postfix(EnemyHud __instance, Character c, bool __state)
    {
        // Characters without a CompanionWeight component get no icon.
        if (!__state || !__instance.m_huds.TryGetValue(c, out EnemyHud.HudData hud)) return;

        (c.GetComponent<CompanionWeight>())?.AttachHud(hud.m_name.rectTransform);
    }
}
