/*
 * Watches companions that this client owns and has set to follow, doing work at most once per
 * second. For each one it records the point where it stood and the time since then. A companion
 * counts as stuck when it stays within 1 m of that point for 10 s while it is more than 10 m from
 * the local player and not in combat. Tick then passes it once to Report, which writes a single
 * warning with its name, job mode, active task controllers, AI state and rest state. Tracking
 * state lives in the shared s_track dictionary and is dropped as soon as a companion stops
 * qualifying.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    // Diagnostic: logs ONLY when a following companion is stuck — i.e. it's in the follow state but hasn't moved for
    // several seconds while the player has walked away, with the cause.
    // Diagnosis only; gameplay unchanged.
    public static class RENVOLOR_Diag
    {
        /// <summary>
        /// Earliest Time.time at which Tick does work again; it starts at zero, so the first call
        /// runs.
        /// </summary>
        private static float s_next;

        /// <summary>
        /// Meant to be called repeatedly; the check at the top limits real work to one pass per
        /// second of game time, so each 10 s threshold spans about ten passes.
        /// </summary>
        public static void Tick()
        {
            float now = Time.time;
            if (now < s_next) return;
            s_next = now + 1f;

            Player lp = Player.m_localPlayer;
            var all = CompanionSetup.AllCompanions;
            // With no local player or no companion list there is nothing to measure against, so
            // all tracking is reset and timers start over once both exist again.
            if (lp == null || all == null) { s_track.Clear(); return; }
            Vector3 pPos = lp.transform.position;

            for (int i = 0; i < all.Count; i++)
            {
                CompanionSetup cs = all[i];
                if (cs == null) continue;
                int id = cs.GetInstanceID();

                ZNetView nv = cs.GetComponent<ZNetView>();
                // Only companions owned here, flagged to follow and whose synced action mode
                // equals ModeFollow are tracked; any other companion loses its entry, so it later
                // restarts from a fresh anchor.
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || !cs.GetFollow() || nv.GetZDO().GetInt(CompanionSetup.ActionModeHash, 0) != CompanionSetup.ModeFollow)
                {
                    s_track.Remove(id); // no longer in the follow-and-stand state → forget it
                    continue;
                }

                Vector3 pos = cs.transform.position;
                float dist = Vector3.Distance(pos, pPos);

                Track t;
                if (!s_track.TryGetValue(id, out t))
                {
                    // A first sighting only records the anchor; judging starts on the next pass.
                    t = new Track { Anchor = pos, Since = now };
                    s_track[id] = t;
                    continue;
                }

                // moved (or player caught up) → just reset the timer
                CompanionAI aiNow = cs.GetComponent<CompanionAI>();
                bool inCombat = aiNow != null && aiNow.IsInCombat;
                // Movement is measured against the anchor, not against last pass's position, so
                // drift that totals under 1 m keeps the timer running. Example: player 25 m away,
                // companion 0.4 m from its anchor, not fighting, so none of the three conditions
                // hold and the timer keeps counting.
                if (dist <= 10f || Vector3.Distance(pos, t.Anchor) > 1.0f || inCombat)
                {
                    // Track is a class, so these assignments change the stored entry without
                    // writing it back to the dictionary.
                    t.Anchor = pos; t.Since = now; t.Logged = false;
                    continue;
                }

                // stuck and far, not in combat: logged once after 10s.
                if (!t.Logged && now - t.Since >= 10f)
                {
                    // Logged stops a long stall from being reported every second; it clears only
                    // when the reset branch above runs.
                    t.Logged = true;
                    Report(cs, nv, pos, dist, now - t.Since);
                }
            }
        }

        /// <summary>
        /// The whole body is wrapped so that a failing lookup produces a short failure warning
        /// instead of an exception escaping into Tick.
        /// </summary>
        private static void Report(CompanionSetup cs, ZNetView nv, Vector3 pos, float dist, float stuckFor)
        {
            try
            {
                string name = "Companion";
                Character ch = cs.GetComponent<Character>();
                if (ch != null && !string.IsNullOrEmpty(ch.m_name)) name = ch.m_name;

                // -1 marks a missing ZDO, which keeps it apart from the 0 default used when the
                // key is absent.
                int jobMode = nv.GetZDO() == null ? -1 : nv.GetZDO().GetInt(CompanionSetup.ActionModeHash, 0);

                CompanionAI ai = cs.GetComponent<CompanionAI>();
                CompanionRest rest = cs.GetComponent<CompanionRest>();
                string active = "";
                // Each active controller appends its label with a trailing space, which Trim
                // removes later; several labels can appear together.
                if (Active(cs.GetComponent<HarvestController>())) active += "harvest ";
                if (Active(cs.GetComponent<SmeltController>())) active += "smelt ";
                if (Active(cs.GetComponent<FarmController>())) active += "farm ";
                if (Active(cs.GetComponent<FishController>())) active += "fish ";
                if (Active(cs.GetComponent<CookController>())) active += "cook ";
                if (Active(cs.GetComponent<RepairController>())) active += "repair-gear ";
                if (Active(cs.GetComponent<UpkeepController>())) active += "repair-restock ";
                if (active.Length == 0) active = "none";

                string aiInfo = ai != null
                    ? "followTarget=" + ai.RENVOLOR_DiagFollowName() + " foundPath=" + ai.RENVOLOR_DiagFoundPath() + " inCombat=" + ai.IsInCombat + " recoveringTombstone=" + ai.IsRecoveringTombstone
                    : "no AI";
                string restInfo = rest != null
                    ? "sleeping=" + rest.IsSleeping + " navigatingToRest=" + rest.IsNavigating + " sittingOrResting=" + rest.IsResting
                    : "no rest";

                CompanionsPlugin.Log?.LogWarning("[Diag] \"" + name + "\" is set to follow but hasn't moved for "
                    + stuckFor.ToString("F0") + "s (you are " + dist.ToString("F0") + "m away) at " + pos
                    + ". jobMode=" + jobMode + " activeTask=" + active.Trim() + " " + aiInfo + " " + restInfo);
            }
            catch (Exception ex)
            {
                CompanionsPlugin.Log?.LogWarning("[Diag] report failed: " + ex.Message);
            }
        }

        /// <summary>
        /// One overload per controller type; each treats a missing component as inactive.
        /// </summary>
        private static bool Active(HarvestController c) { return c != null && c.IsActive; }
        private static bool Active(SmeltController c) { return c != null && c.IsActive; }
        private static bool Active(FarmController c) { return c != null && c.IsActive; }
        private static bool Active(FishController c) { return c != null && c.IsActive; }
        private static bool Active(CookController c) { return c != null && c.IsActive; }
        private static bool Active(RepairController c) { return c != null && c.IsActive; }
        private static bool Active(UpkeepController c) { return c != null && c.IsActive; }

        /// <summary>
        /// Keyed by Unity instance ID, so each entry belongs to one companion object.
        /// </summary>
        private static readonly Dictionary<int, Track> s_track = new Dictionary<int, Track>();

        private class Track
        {
            public Vector3 Anchor;
            public float Since;
            public bool Logged;
        }
    }
}
