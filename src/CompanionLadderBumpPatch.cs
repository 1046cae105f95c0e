using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // AutoJumpLedge lifts anything touching it onto the ledge. Companions only get lifted
    // when they are actually moving toward the ledge's forward direction.
    [HarmonyPatch(typeof(AutoJumpLedge), nameof(AutoJumpLedge.OnTriggerStay))]
    internal static class CompanionLadderBumpPatch
    {
        private static bool Prefix(AutoJumpLedge __instance, Collider collider)
        {
            try
            {
                if (collider == null || __instance == null) return true;
                Character c = collider.GetComponent<Character>();
                // Players and non-companions keep the vanilla behaviour.
                if (c == null || c.IsPlayer() || c.GetComponent<CompanionSetup>() == null)
                    return true;
                Vector3 move = c.GetMoveDir();
                move.y = 0f;
                Vector3 forward = __instance.transform.forward;
                forward.y = 0f;
                // standing still or an undefined ledge direction: no bump
                if (move.sqrMagnitude < 0.0025f || forward.sqrMagnitude < 0.01f)
                    return false;
                move.Normalize();
                // not heading along the ledge: no bump
                if (Vector3.Dot(move, forward.normalized) < 0.5f)
                    return false;
                // The flattened, normalized direction is written back before the vanilla lift
                // runs.
                c.SetMoveDir(move);
                return true;
            }
            catch { return true; }
        }
    }
}
