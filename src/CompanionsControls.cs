/*
 * Turns the companion key bindings into actions and hover hints. Each local-player frame, Update
 * matches the follow/stay and open-chest shortcuts against the hovered companion. Tameable hover
 * text is replaced by a cached hint list that only the owner sees. Tameable.Interact is rerouted
 * so that gamepad use falls through to vanilla and alt-use opens the companion's container. Labels
 * and the hover cache are static and last until InvalidateLabels clears them.
 */
using BepInEx.Configuration;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Companions;

internal static class CompanionsControls
{
    internal const string LimeColor = "#ADFF2F";
    private const float HoverCacheSeconds = 0.25f;
    private static string _callLabel;
    private static string _followStayLabel;
    private static string _openChestLabel;
    private static Tameable _hoverTameable;
    private static bool _hoverGamepad;
    private static float _hoverUntil;
    private static string _hoverText = string.Empty;

    /// <summary>
    /// Each binding falls back to its default while the config entry does not exist.
    /// </summary>
    internal static KeyboardShortcut CallKey => CompanionsPlugin.CallKey?.Value ?? CompanionsDefaults.CallKey;
    private static KeyboardShortcut FollowStayKey => CompanionsPlugin.FollowStayKey?.Value ?? CompanionsDefaults.FollowStayKey;
    private static KeyboardShortcut OpenChestKey => CompanionsPlugin.OpenChestKey?.Value ?? CompanionsDefaults.OpenChestKey;
    private static CompanionSelectModifier SelectModifier => CompanionsPlugin.SelectModifier?.Value ?? CompanionsDefaults.SelectModifier;
    /// <summary>
    /// Labels are built on first use and kept until InvalidateLabels. An unbound key yields an
    /// empty label, which hides its hint line.
    /// </summary>
    internal static string CallLabel => _callLabel ??= Label(CallKey);
    internal static string FollowStayLabel => _followStayLabel ??= Label(FollowStayKey);
    internal static string OpenChestLabel => _openChestLabel ??= Label(OpenChestKey);
    /// <summary>
    /// Any value other than Ctrl or Shift is treated as Alt, as in IsSelectModifierHeld.
    /// </summary>
    internal static string SelectModifierLabel => SelectModifier switch { CompanionSelectModifier.Ctrl => "Ctrl", CompanionSelectModifier.Shift => "Shift", _ => "Alt" };

    internal static void InvalidateLabels()
    {
        _callLabel = null;
        _followStayLabel = null;
        _openChestLabel = null;
        _hoverTameable = null;
        // Clearing the cached target forces the next GetHoverText to rebuild with the new labels,
        // even inside the cache window.
        _hoverText = string.Empty;
    }

    internal static bool IsSelectModifierHeld() => SelectModifier switch
    {
        CompanionSelectModifier.Ctrl => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl),
        CompanionSelectModifier.Shift => ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift),
        _ => ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt)
    };

    internal static bool IsPressed(KeyboardShortcut key)
    {
        // A shortcut fires on the frame its main key goes down while all of its listed modifiers
        // are held. Other held keys are not checked, so a plain binding also fires alongside a
        // modified one. KeyCode.None means unbound and never fires.
        if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey)) return false;
        foreach (KeyCode modifier in key.Modifiers)
            if (!ZInput.GetKey(modifier)) return false;
        return true;
    }

    internal static void Update(Player player)
    {
        // Keyboard only; gamepad use reaches companions through the Interact patch below.
        if (ZInput.IsGamepadActive()) return;
        KeyboardShortcut openChest = OpenChestKey;
        KeyboardShortcut followStay = FollowStayKey;
        bool chest = IsPressed(openChest);
        bool behavior = IsPressed(followStay);
        if (!chest && !behavior) return;
        if (!player.TakeInput() || Hud.InRadial()) return;
        GameObject hover = player.GetHoverObject();
        Tameable tameable = hover != null ? hover.GetComponentInParent<Tameable>() : null;
        if (tameable == null || !CompanionsState.IsCompanion(tameable.gameObject)) return;
        ZNetView view = CompanionsContainer.GetView(tameable);
        if (!CompanionsState.IsOwner(player, view)) return;
        if (!view.IsOwner()) view.ClaimOwnership();

        // When both bindings fire at once, the one with more modifiers wins; a tie goes to the chest.
        if (chest && behavior)
        {
            // Example: with the chest on Ctrl+E and follow/stay on E, pressing Ctrl+E fires both.
            // The counts are 1 and 0, so only the chest opens.
            if (ModifierCount(openChest) < ModifierCount(followStay)) chest = false; else behavior = false;
        }
        if (chest)
        {
            Container crate = CompanionsContainer.FindContainer(tameable);
            if (crate != null) crate.Interact(player, false, false);
        }
        else if (behavior)
        {
            tameable.Command(player, true);
        }
    }

    private static int ModifierCount(KeyboardShortcut key)
    {
        int n = 0;
        foreach (KeyCode _ in key.Modifiers) n++;
        return n;
    }

    internal static string GetHoverText(Tameable tameable)
    {
        bool gamepad = ZInput.IsGamepadActive();
        float now = Time.time;
        // Reuses the last text for 0.25 seconds while the same companion is hovered in the same
        // input mode. ReferenceEquals compares identity without Unity's destroyed-object rule.
        if (ReferenceEquals(tameable, _hoverTameable) && gamepad == _hoverGamepad && now < _hoverUntil) return _hoverText;
        _hoverTameable = tameable;
        _hoverGamepad = gamepad;
        _hoverUntil = now + HoverCacheSeconds;
        _hoverText = BuildHoverText(tameable, CompanionsState.IsOwner(Player.m_localPlayer, CompanionsContainer.GetView(tameable)), gamepad);
        return _hoverText;
    }

    private static string Label(KeyboardShortcut key) => key.MainKey == KeyCode.None ? string.Empty : key.ToString();

    private static string BuildHoverText(Tameable tameable, bool owner, bool gamepad)
    {
        string text = tameable.GetHoverName();
        // Non-owners see only the name, with no control hints.
        if (!owner) return text;

        StringBuilder builder = new StringBuilder(text);

        // On gamepad the hints are localized input tokens; on keyboard they are the binding
        // labels, and an empty label skips its line.
        string leftHint = gamepad ? "$KEY_Use" : FollowStayLabel;
        if (leftHint.Length > 0)
        {
            builder.Append('\n').Append(Localization.instance.Localize("[<color=yellow><b>" + leftHint + "</b></color>] "))
                .Append(CompanionsLocalization.Localize("$companions_hover_follow_stay"));
        }

        string rightHint = gamepad
            ? (ZInput.IsNonClassicFunctionality() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use")
            : OpenChestLabel;
        // The open-chest line appears only when the companion has a container.
        if (rightHint.Length > 0 && CompanionsContainer.FindContainer(tameable) != null)
        {
            builder.Append('\n').Append(Localization.instance.Localize("[<color=yellow><b>" + rightHint + "</b></color>] "))
                .Append(CompanionsLocalization.Localize("$companions_hover_open_chest"));
        }

        string callHint = CallLabel;
        if (callHint.Length > 0)
        {
            // The call line appears in either input mode whenever the call key is bound, with its
            // description tinted LimeColor.
            builder.Append('\n').Append("[<color=yellow><b>" + callHint + "</b></color>] ")
                .Append("<color=" + LimeColor + ">").Append(CompanionsLocalization.Localize("$companions_hover_call")).Append("</color>");
        }

        return builder.ToString();
    }

}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
[HarmonyPriority(Priority.Last)]
internal static class Tameable_GetHoverText_CompanionInteraction_Patch
{
    private static void Postfix(Tameable __instance, ref string __result)
    {
        // Priority.Last makes this postfix run after the others, so the companion text replaces
        // whatever they produced.
        if (__instance == null || !CompanionsState.IsCompanion(__instance.gameObject)) return;
        __result = CompanionsControls.GetHoverText(__instance);
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
[HarmonyPriority(Priority.Last)]
internal static class Tameable_Interact_CompanionInteraction_Patch
{
    private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        if (__instance == null || user == null || !CompanionsState.IsCompanion(__instance.gameObject)) return true;
        // Returning false skips the vanilla interaction, and __result stays false unless a
        // container is opened.
        __result = false;
        ZNetView view = CompanionsContainer.GetView(__instance);
        if (!CompanionsState.IsOwner(user, view)) return false;
        if (!view.IsOwner()) view.ClaimOwnership();
        // Keyboard use stops here because Update handles the key bindings.
        if (!ZInput.IsGamepadActive()) return false;
        if (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true)) return false;
        // Plain gamepad use falls through to vanilla Tameable.Interact; alt-use opens the
        // companion's container instead.
        if (!alt) return true;
        Container crate = CompanionsContainer.FindContainer(__instance);
        if (crate == null) return false;
        __result = crate.Interact(user, hold, false);
        return false;
    }
}
