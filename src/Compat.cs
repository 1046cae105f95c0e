/*
 * Keeps companions out of other mods' creature-level code. Apply looks up each listed
 * "Type:Method" name and adds SkipCompanions as a Harmony prefix, which cancels the call when any
 * argument is a companion's component. CompatPatches separately holds companions at level one.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Companions;

/// <summary>
/// Listed methods of other mods are skipped whenever a companion is among their arguments.
/// </summary>
internal static class Compat
{
    private static readonly string[] Targets =
    {
        "PassiveTree.CreatureRarity:Give",
        "PassiveTree.RarityRoll:RollStars",
        "PassiveTree.RarityRoll:Sync",
        "StarLevelSystem.modules.CreatureSetup.CreatureSetupQueue:Enqueue",
    };

    private static bool _done;

    public static void Apply(Harmony h)
    {
        // The flag is set before patching, so a target that failed is not retried on a later call.
        if (_done) return;
        _done = true;
        MethodInfo skip = typeof(Compat).GetMethod("SkipCompanions", BindingFlags.Static | BindingFlags.NonPublic);
        foreach (string target in Targets)
        {
            try
            {
                MethodInfo m = HarmonyLib.AccessTools.Method(target, null, null);
                // AccessTools.Method gives null when the type is not loaded, and that target is
                // passed over without a log line.
                if (m == null) continue;
                h.Patch(m, prefix: new HarmonyMethod(skip));
                Plugin.Log.LogInfo("Companions excluded from " + target + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not exclude companions from " + target + ": " + e.Message); }
        }
    }

    private static bool SkipCompanions(object[] __args)
    {
        if (__args == null) return true;
        foreach (object a in __args)
            if (a is UnityEngine.Component c && c != null && c.GetComponent<Companion>() != null) return false;
        return true;
    }
}

/// <summary>A companion never gets a level above one.</summary>
internal static class CompatPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "SetLevel")]
    private static void SetLevel(Character __instance, ref int level)
    {
        // Example: a request for level 3 on a companion becomes 1, while levels of one or below
        // pass through unchanged.
        if (level > 1 && __instance.GetComponent<Companion>() != null) level = 1;
    }
}
