/*
 * Reaches CompanionSetup's AllCompanions getter, its RestoreFollowTarget method and CompanionAI's
 * IgnorePlayerCollision by name through reflection, caching each MethodInfo in a static field once
 * found. A failure on one companion is swallowed so the loop goes on; any other failure is logged,
 * up to 20 lines in all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Companions
{
    /// <summary>What to do after the player respawns: every companion restores its follow target and
    /// ignores player collision again, then the return check runs.</summary>
    internal static class RespawnHooks
    {
        static int _logs;
        static Type _setupType;
        static MethodInfo _allCompanionsM, _restoreFollowTargetM, _ignoreCollisionM;

        internal static void FullRestore()
        {
            try
            {
                // A type name without an assembly is looked up only in the calling assembly and
                // the core library.
                if (_setupType == null) _setupType = Type.GetType("Companions.CompanionSetup");
                // If the type or the getter can't be found, the method returns before the return
                // check at the end runs.
                if (_setupType == null) return;
                if (_allCompanionsM == null)
                    _allCompanionsM = _setupType.GetMethod("get_AllCompanions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (_allCompanionsM == null) return;
                if (_restoreFollowTargetM == null)
                    _restoreFollowTargetM = _setupType.GetMethod("RestoreFollowTarget", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var all = _allCompanionsM.Invoke(null, null) as IEnumerable;
                // A null or non-enumerable result also skips the return check.
                if (all == null) return;
                foreach (var c in all)
                {
                    try { if (_restoreFollowTargetM != null) _restoreFollowTargetM.Invoke(c, null); } catch (Exception) { }
                    var comp = c as Component;
                    if (comp == null) continue;
                    var ai = comp.GetComponent("CompanionAI") as Component;
                    if (ai == null) continue;
                    // Resolved from the first CompanionAI found and reused for every later one.
                    if (_ignoreCollisionM == null)
                        _ignoreCollisionM = ai.GetType().GetMethod("IgnorePlayerCollision", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    try { if (_ignoreCollisionM != null) _ignoreCollisionM.Invoke(ai, null); } catch (Exception) { }
                }
                ReturnLogic.OnPlayerRespawnFrom("OnRespawn");
            }
            catch (Exception e) { Log("[Respawn] FullRestore failed: " + e.Message); }
        }

        static void Log(string s) { if (_logs++ < 20) CompanionsPlugin.Log?.LogInfo(s); }
    }
}
