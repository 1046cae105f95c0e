/*
 * Connects job modes with follow and pending orders for a companion. The action mode is read from
 * the companion's ZDO, and pending orders are gathered from the AI, door, rest and repair
 * components. OnJobSet turns follow off for jobs that do not keep it and stores a ZDO flag, so
 * clearing the job turns follow back on. FollowSetByPlayer clears that flag, so a later job change
 * does not restore follow on its own.
 */
using HarmonyLib;

namespace Companions
{
    public static class RENVOLOR_JobRules
    {
        public static bool HasJob(CompanionSetup cs)
        {
            if (cs == null) return false;
            ZNetView view = cs.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // A missing view or ZDO reads as no job.
            return zdo != null && zdo.GetInt(CompanionSetup.ActionModeHash, 0) != (int)Companions.Mode.None;
        }

        public static bool OrderPending(UnityEngine.Component c)
        {
            if (OtherOrder(c)) return true;
            RepairController repair = c != null ? c.GetComponent<RepairController>() : null;
            // A direct repair counts on top of the orders checked by OtherOrder.
            return repair != null && repair.IsDirect;
        }

        public static bool OtherOrder(UnityEngine.Component c)
        {
            if (c == null) return false;
            CompanionAI ai = c.GetComponent<CompanionAI>();
            if (ai != null && (ai.PendingMoveTarget.HasValue || ai.PendingCartAttach != null
                || ai.PendingDepositContainer != null || ai.IsRecoveringTombstone || ai.IsBoardingShip)) return true;
            DoorHandler door = c.GetComponent<DoorHandler>();
            if (door != null && door.IsActive) return true;
            CompanionRest rest = c.GetComponent<CompanionRest>();
            return rest != null && rest.IsDirectedOrder;
        }

        public static bool IsJobMode(int mode)
        {
            // Talk is not a job even though it is not None.
            return mode != (int)Companions.Mode.None && mode != (int)Companions.Mode.Talk;
        }

        public static bool KeepsFollow(int mode)
        {
            // Turret, Home, Guard, Patrol and Tend leave follow as it is.
            return mode == (int)Companions.Mode.Turret || mode == (int)Companions.Mode.Home
                || mode == (int)Companions.Mode.Guard || mode == (int)Companions.Mode.Patrol
                || mode == (int)Companions.Mode.Tend;
        }

        public static void FollowSetByPlayer(CompanionSetup cs)
        {
            ZNetView view = cs != null ? cs.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo != null && zdo.GetBool(FollowPausedHash, false))
                zdo.Set(FollowPausedHash, false);
        }

        public static void OnJobSet(CompanionSetup cs, int mode)
        {
            if (cs == null) return;
            ZNetView view = cs.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (mode != (int)Companions.Mode.None)
            {
                // Follow is paused only when it was on, so the flag marks follow that this code
                // turned off.
                if (!KeepsFollow(mode) && cs.GetFollow())
                {
                    cs.SetFollow(false);
                    if (zdo != null) zdo.Set(FollowPausedHash, true);
                    if (CompanionsPlugin.Log != null)
                        CompanionsPlugin.Log.LogDebug("[Jobs] Job " + mode + " picked - Follow turned off");
                }
            }
            else if (zdo != null && zdo.GetBool(FollowPausedHash, false))
            {
                // Follow comes back only if this code paused it.
                zdo.Set(FollowPausedHash, false);
                cs.SetFollow(true);
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogDebug("[Jobs] Job turned off - Follow back on");
            }
        }

        /// <summary>
        /// A stable hash, so the key matches across sessions and clients.
        /// </summary>
        private static readonly int FollowPausedHash = "HC_FollowPausedByJob".GetStableHashCode();
    }
}
