using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // ----------------------------------------------------------------------
    // Loot after kills.
    //
    // When a companion kills something, the kill point is queued here and
    // the companion walks over to pick up what the victim dropped. Picking
    // up is a Pickup() call on the companion, with the pack's weight and
    // fit checks. A run is abandoned when the companion or its owner gets
    // too far from the site, the pack is full, or it takes too long.
    // ----------------------------------------------------------------------
    public static class RENVOLOR_Loot
    {
        /// <summary>
        /// One queued or running loot run for a single kill site.
        /// </summary>
        private class Kill
        {
            public Vector3 Pos;
            public float Time;            // when it died
            public string Name;           // victim's name, for the log
            public bool SawDrop;          // something new dropped and the companion went for it
            public float LastDrop;        // when the last new drop was picked up
            public float NextBodyCheck;   // re-check whether there's still a body there
            public bool Body;             // a body was there last check - keep looking
            public float Start;           // when this run started
            public float LastDrive;       // last time the run was driven
            /// <summary>
            /// Instance IDs are used, so these sets only hold within the current session.
            /// </summary>
            public readonly HashSet<int> Before = new HashSet<int>();  // loot already lying there, never collect
            public readonly HashSet<int> Seen = new HashSet<int>();    // what was dropped, collected even after wandering off
            public readonly HashSet<int> Skipped = new HashSet<int>(); // drops given up on for this run
            public float ArrivedAt = -1f; // when it reached the site, -1 while still on the way
        }
        /// <summary>
        /// Per-companion run state, keyed by the CompanionAI instance ID.
        /// </summary>
        private class State
        {
            public Kill Current;
            public readonly List<Kill> Queue = new List<Kill>();
            public ItemDrop Target;
            public float TargetSince;
        }

        static readonly Dictionary<int, State> s_state = new Dictionary<int, State>();
        /// <summary>
        /// Shared scratch buffer. Overlaps beyond 128 colliders are silently dropped.
        /// </summary>
        static readonly Collider[] s_buf = new Collider[128];
        static int s_mask = -1;

        private static int Mask()
        {
            // The layer mask is looked up once and then cached. -1 marks it as not fetched yet.
            if (s_mask == -1)
                s_mask = LayerMask.GetMask("item");
            return s_mask;
        }
        private static float Radius()
        {
            // Each setting falls back to a default while the config entry is not bound.
            return ModConfig.LootRadius != null ? ModConfig.LootRadius.Value : 6f;
        }
        private static float Wait()
        {
            return ModConfig.LootWait != null ? ModConfig.LootWait.Value : 10f;
        }
        private static float MaxDist()
        {
            return ModConfig.LootMaxDistance != null ? ModConfig.LootMaxDistance.Value : 30f;
        }

        // Whether this companion is out collecting
        public static bool Active(UnityEngine.Component c)
        {
            CompanionAI ai = c != null ? c.GetComponent<CompanionAI>() : null;
            State st;
            return ai != null && s_state.TryGetValue(ai.GetInstanceID(), out st) && st.Current != null;
        }

        // The kill point, from the victim's death (the owner's side)
        public static void OnKill(CompanionSetup cs, Character victim)
        {
            // Players and companions never start a run.
            if (cs == null || victim == null || victim.IsPlayer()) return;
            if (victim.GetComponent<CompanionSetup>() != null) return;   // never for a companion
            OnKillAt(cs, victim.transform.position, victim.m_name, null);
        }

        // `before`: the loot already lying there when it died, null to take
        // the current contents
        public static void OnKillAt(CompanionSetup cs, Vector3 pos, string name, HashSet<int> before)
        {
            if (cs == null) return;
            if (ModConfig.LootKills != null && !ModConfig.LootKills.Value) return;
            CompanionAI ai = cs.GetComponent<CompanionAI>();
            if (ai == null) return;
            int k = ai.GetInstanceID();
            State st;
            if (!s_state.TryGetValue(k, out st))
            {
                st = new State();
                s_state[k] = st;
            }
            // Kills within 1 m of the current or a queued site count as the same kill, so a second
            // delivery is ignored.
            if (st.Current != null && Vector3.Distance(st.Current.Pos, pos) < 1f) return;  // duplicate delivery
            for (int i = 0; i < st.Queue.Count; i++)
                if (Vector3.Distance(st.Queue[i].Pos, pos) < 1f) return;
            Kill kill = new Kill { Pos = pos, Time = Time.time, Name = name };
            if (before != null) kill.Before.UnionWith(before);
            else kill.Before.UnionWith(ItemsAround(pos));
            // Drops the oldest kill, so the queue holds at most 7 entries after the add.
            if (st.Queue.Count > 6) st.Queue.RemoveAt(0);   // keep the queue short
            st.Queue.Add(kill);
        }

        // True while this companion is out collecting. `dt` is the AI
        // tick's delta time, passed on to the mover.
        public static bool Drive(CompanionAI ai, float dt)
        {
            if (ai == null) return false;
            State st;
            if (!s_state.TryGetValue(ai.GetInstanceID(), out st)) return false;
            // Start the next queued run. The Start and LastDrive times are stamped only now, so
            // the time spent waiting in the queue is not charged.
            if (st.Current == null)
            {
                if (st.Queue.Count == 0) return false;
                st.Current = st.Queue[0];
                st.Queue.RemoveAt(0);
                st.Target = null;
                st.Current.Start = Time.time;
                st.Current.LastDrive = Time.time;
                Log("Going to pick up what " + Loc(st.Current.Name) + " dropped ("
                    + Vector3.Distance(ai.transform.position, st.Current.Pos).ToString("F0") + " m away)");
            }
            Kill k = st.Current;

            // If the run was not driven for over half a second, slide its
            // elapsed time forward instead of charging it for the gap.
            if (Time.time - k.LastDrive > 0.5f)
            {
                // Example: a run that was last driven at t=20 and resumes at t=35 gets Start and
                // ArrivedAt moved 15 s later.
                float gap = Time.time - k.LastDrive;
                k.Start += gap;
                if (k.ArrivedAt >= 0f) k.ArrivedAt += gap;
                k.LastDrive = Time.time;
                LogDebug("back to what " + Loc(k.Name) + " dropped");
            }
            k.LastDrive = Time.time;
            CompanionSetup cs = ai.GetComponent<CompanionSetup>();
            Humanoid hum = ai.GetComponent<Humanoid>();
            Inventory inv = hum != null ? hum.GetInventory() : null;
            ZNetView nv = ai.GetComponent<ZNetView>();
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            string abandon = null;
            Vector3 me = ai.transform.position;
            // Checked in this order; the first reason that applies wins. The owner distance uses
            // the same limit without the 5 m slack.
            if (inv == null || zdo == null) abandon = "no pack";
            else if (!zdo.GetBool(CompanionSetup.AutoPickupHash, true)) abandon = "auto pickup is off";
            else if (Vector3.Distance(me, k.Pos) > MaxDist() + 5f) abandon = "too far away";
            else if (RENVOLOR_Owner.Of(cs) != null && cs != null && cs.GetFollow()
                     && ai.GetFollowTarget() == RENVOLOR_Owner.Go(cs)
                     && Vector3.Distance(RENVOLOR_Owner.Of(cs).transform.position, k.Pos) > MaxDist())
                abandon = "you've moved on";
            else if (inv.GetTotalWeight() >= CompanionTierData.MaxCarryWeight
                     || (inv.GetEmptySlots() == 0 && !RoomForAny(inv, k))) abandon = "pack is full";
            else if (Time.time - k.Start > Wait() + 25f) abandon = "took too long";
            if (abandon != null)
            {
                Finish(ai, st, "stopped picking up (" + abandon + ")");
                return false;
            }

            // Is there still a body near the site? A body that will drop
            // items counts as a reason to keep waiting, and its position
            // becomes the site.
            if (Time.time >= k.NextBodyCheck)
            {
                // The body scan walks every ragdoll in the scene, so it is throttled to once per
                // second.
                k.NextBodyCheck = Time.time + 1f;
                k.Body = false;
                try
                {
                    Ragdoll[] ragdolls = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None);
                    foreach (Ragdoll r in ragdolls)
                    {
                        if (r == null || !r.m_dropItems) continue;
                        Vector3 rp = r.GetAverageBodyPosition();
                        // Follows the body as it moves, so later searches centre on where it lies.
                        if (Vector3.Distance(rp, k.Pos) < Radius() + 3f) { k.Body = true; k.Pos = rp; break; }
                    }
                }
                catch { }
            }

            // Walk to and pick up the nearest take-able drop
            if (st.Target != null)
            {
                ZNetView targetView = st.Target.GetComponent<ZNetView>();
                // Drop the target if it has gone from the network, or after 12 s of chasing, so a
                // stuck target gets re-picked.
                if (targetView == null || !targetView.IsValid() || Time.time - st.TargetSince > 12f) st.Target = null;
            }
            if (st.Target == null)
            {
                st.Target = NextDrop(k, me, inv, ai.GetComponent<Character>());
                st.TargetSince = Time.time;
                // Picking a target counts as activity and holds off the drops-done check.
                if (st.Target != null) { k.SawDrop = true; k.LastDrop = Time.time; }
            }
            if (st.Target != null)
            {
                Vector3 tp = st.Target.transform.position;
                Vector2 flat = new Vector2(me.x - tp.x, me.z - tp.z);
                // Reach is tested on the horizontal plane, with its own vertical limit, so slopes
                // don't block the pickup.
                if (flat.magnitude <= 1.6f && Mathf.Abs(me.y - tp.y) <= 2f)
                {
                    string iname = st.Target.m_itemData != null ? st.Target.m_itemData.m_shared.m_name : "?";
                    int istack = st.Target.m_itemData != null ? st.Target.m_itemData.m_stack : 0;
                    if (!st.Target.CanPickup(true))
                    {
                        // Another client owns the drop. Ask for ownership and wait in place until
                        // CanPickup passes.
                        st.Target.RequestOwn();
                        ai.StopMoving();
                        return true;
                    }
                    st.Target.Load();
                    // Pickup() puts the item into the pack and removes the
                    // drop from the world
                    if (hum.Pickup(st.Target.gameObject, false, false))
                        LogDebug("  picked up " + Loc(iname) + " x" + istack);
                    // The target is cleared whether or not the pickup succeeded. A failed drop can
                    // be chosen again later.
                    k.LastDrop = Time.time;
                    st.Target = null;
                    return true;
                }
                RENVOLOR_Mover.Go(ai, dt, tp, 0.8f, true, "Loot");
                // A target whose route needs more swimming than the job allows is skipped for the
                // rest of the run.
                if (RENVOLOR_Mover.RouteSwim(ai) > RENVOLOR_Mover.JobSwim())
                {
                    LogDebug("  " + Loc(st.Target.m_itemData != null ? st.Target.m_itemData.m_shared.m_name : "?") + " is a long swim away - leaving it");
                    k.Skipped.Add(st.Target.GetInstanceID());
                    st.Target = null;
                    RENVOLOR_Mover.Release(ai);
                    return true;
                }
                if (RENVOLOR_Mover.GaveUp(ai))
                {
                    LogDebug("  can't get to " + Loc(st.Target.m_itemData != null ? st.Target.m_itemData.m_shared.m_name : "?") + " - leaving it");
                    k.Skipped.Add(st.Target.GetInstanceID());
                    st.Target = null;
                    RENVOLOR_Mover.Release(ai);
                }
                return true;
            }

            // Nothing to pick up right now - stand by where it died. If the
            // site is in deep water, stop at the nearest dry point instead.
            Vector3 site = DrySpot(ai.GetComponent<Character>(), me, k.Pos);
            Vector2 toSite = new Vector2(me.x - site.x, me.z - site.z);
            // Arrival is latched once, within 4 m on the horizontal plane, and is never reset
            // after that.
            if (k.ArrivedAt < 0f && toSite.magnitude <= 4f)
                k.ArrivedAt = Time.time;
            bool arrived = k.ArrivedAt >= 0f;

            // Finish when the drops are done (1.5 s idle with no body), when nothing dropped (2 s
            // after arriving and 8 s after the death, with no body), or when the wait after
            // arriving has run out.
            if ((k.SawDrop && Time.time - k.LastDrop > 1.5f && !k.Body)
                || (!k.SawDrop && !k.Body && arrived && Time.time - k.ArrivedAt > 2f && Time.time - k.Time > 8f)
                || (arrived && Time.time - k.ArrivedAt > Wait()))
            {
                Finish(ai, st, k.SawDrop ? "picked up everything" :
                    "nothing dropped (waited " + (Time.time - k.Time).ToString("F0") + " s after the kill)" + Around(k));
                return false;
            }
            if (!arrived)
            {
                RENVOLOR_Mover.Go(ai, dt, site, 2f, true, "Loot");
                if (RENVOLOR_Mover.GaveUp(ai))
                {
                    Finish(ai, st, "stopped picking up (can't get to the body)");
                    return false;
                }
                if (RENVOLOR_Mover.RouteSwim(ai) > RENVOLOR_Mover.JobSwim())
                {
                    Finish(ai, st, "stopped picking up (a long swim away)");
                    return false;
                }
            }
            else ai.StopMoving();
            return true;
        }

        /// <summary>
        /// When nothing else is queued, restores the stored action mode. A queued run starts on the
        /// next Drive.
        /// </summary>
        private static void Finish(CompanionAI ai, State st, string what)
        {
            LogDebug(what);
            st.Current = null;
            st.Target = null;
            ai.StopMoving();
            RENVOLOR_Mover.Release(ai);
            if (st.Queue.Count == 0)   // nothing else queued - back to the stored action mode
            {
                CompanionSetup cs = ai.GetComponent<CompanionSetup>();
                ZNetView nv = ai.GetComponent<ZNetView>();
                if (cs != null && nv != null && nv.GetZDO() != null)
                    cs.ApplyFollowMode(nv.GetZDO().GetInt(CompanionSetup.ActionModeHash, 0), true);
            }
        }

        // How many items around the site were already lying there before
        // the kill, for the log message
        private static string Around(Kill k)
        {
            // Uses twice the loot radius, so it counts more widely than the pickup search does.
            int n = Physics.OverlapSphereNonAlloc(k.Pos, Radius() * 2f, s_buf, Mask());
            int extra = 0;
            for (int i = 0; i < n && i < s_buf.Length; i++)
            {
                ItemDrop d = DropOf(s_buf[i]);
                if (d != null && k.Before.Contains(d.GetInstanceID())) extra++;
            }
            return extra > 0 ? " (" + extra + " item(s) nearby were already lying there before the kill)" : "";
        }

        // The nearest point to `p` that would not put the character in deep
        // water: walks from `p` towards `me` in half-metre steps and takes
        // the first dry point, standing by where it is if there is none
        private static Vector3 DrySpot(Character self, Vector3 me, Vector3 p)
        {
            if (!RENVOLOR_Water.WouldSwim(self, p)) return p;
            Vector3 away = me - p;
            away.y = 0f;
            float d = away.magnitude;
            // Standing almost on the wet point: stay where it is.
            if (d < 0.5f) return me;
            away /= d;
            // Only points strictly between p and me are tried. The first dry one is snapped to the
            // ground.
            for (float dist = 0.5f; dist < d; dist += 0.5f)
            {
                Vector3 c = p + away * dist;
                if (!RENVOLOR_Water.WouldSwim(self, c))
                {
                    c.y = RENVOLOR_Water.GroundAt(c);
                    return c;
                }
            }
            return me;          // wet all the way from here - stand by
        }

        // The item drops lying around a point now
        public static HashSet<int> ItemsAround(Vector3 pos)
        {
            HashSet<int> result = new HashSet<int>();
            // The widest net of all the searches (2r+2), so any pre-existing drop a later search
            // could reach is recorded.
            int n = Physics.OverlapSphereNonAlloc(pos, Radius() * 2f + 2f, s_buf, Mask());
            for (int i = 0; i < n && i < s_buf.Length; i++)
            {
                ItemDrop d = DropOf(s_buf[i]);
                if (d != null) result.Add(d.GetInstanceID());
            }
            return result;
        }

        // The ItemDrop behind a world item collider, if it is an auto-pickup
        // drop with a valid network view
        private static ItemDrop DropOf(Collider col)
        {
            if (col == null || col.attachedRigidbody == null) return null;
            ItemDrop d = col.attachedRigidbody.GetComponent<ItemDrop>();
            // Only auto-pickup drops that are live on the network count as loot.
            if (d == null || !d.m_autoPickup) return null;
            ZNetView nv = d.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return null;
            return d;
        }

        // Anything new at the site that the pack still has room for
        private static bool RoomForAny(Inventory inv, Kill k)
        {
            int n = Physics.OverlapSphereNonAlloc(k.Pos, Radius(), s_buf, Mask());
            for (int i = 0; i < n && i < s_buf.Length; i++)
            {
                ItemDrop d = DropOf(s_buf[i]);
                if (d == null || k.Before.Contains(d.GetInstanceID())) continue;
                if (d.m_itemData != null && inv.CanAddItem(d.m_itemData, 1)) return true;
            }
            return false;
        }

        // The nearest drop worth taking that didn't exist when the victim
        // died. The search radius doubles once the companion has arrived,
        // and drops already seen are followed up to the maximum distance
        private static ItemDrop NextDrop(Kill k, Vector3 me, Inventory inv, Character self)
        {
            // Example: with a radius of 6 it searches 6 m before arrival and 12 m after. Once any
            // drop has been seen, it searches MaxDist so a rolling drop can still be followed.
            float radius = k.ArrivedAt >= 0f ? Radius() * 2f : Radius();
            int n = Physics.OverlapSphereNonAlloc(k.Pos, k.Seen.Count > 0 ? MaxDist() : radius, s_buf, Mask());
            ItemDrop best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < n && i < s_buf.Length; i++)
            {
                ItemDrop d = DropOf(s_buf[i]);
                if (d == null) continue;
                int id = d.GetInstanceID();
                // Old loot, skipped drops and drops stuck in tar are never taken.
                if (k.Before.Contains(id) || k.Skipped.Contains(id) || d.InTar()) continue;
                if (!k.Seen.Contains(id) && Vector3.Distance(d.transform.position, k.Pos) > radius)
                    continue;
                if (RENVOLOR_Water.WouldSwim(self, d.transform.position))
                {
                    // Out in deep water - skip it for the rest of this run
                    k.Skipped.Add(id);
                    LogDebug("  " + Loc(d.m_itemData != null ? d.m_itemData.m_shared.m_name : "?") + " is in deep water - leaving it");
                    continue;
                }
                // Marked as seen before the fit checks, so a drop that does not fit still widens
                // later searches.
                k.Seen.Add(id);
                if (d.m_itemData == null) continue;
                if (!inv.CanAddItem(d.m_itemData, 1)) continue;
                // Uses the weight of the whole drop, so a stack that would go over the carry limit
                // is passed over.
                if (inv.GetTotalWeight() + d.m_itemData.GetWeight(-1) > CompanionTierData.MaxCarryWeight) continue;
                float dist = Vector3.Distance(me, d.transform.position);
                if (dist < bestDist) { bestDist = dist; best = d; }
            }
            return best;
        }

        private static string Loc(string s)
        {
            // Falls back to the raw token if localization is not ready or throws.
            try { return Localization.instance != null ? Localization.instance.Localize(s) : s; }
            catch { return s; }
        }
        private static void Log(string msg) { if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogInfo("[Loot] " + msg); }
        private static void LogDebug(string msg) { if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug("[Loot] " + msg); }
    }

    // ----------------------------------------------------------------------
    // Kills: when a companion lands the killing blow, its owner's client
    // queues the kill site for looting.
    // ----------------------------------------------------------------------
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class RENVOLOR_Loot_OnDeath_Patch
    {
        /// <summary>
        /// Runs before death handling, so the kill site is queued while the victim's loot has not
        /// spawned yet.
        /// </summary>
        static void Prefix(Character __instance, HitData ___m_lastHit)
        {
            try
            {
                Character attacker = ___m_lastHit != null ? ___m_lastHit.GetAttacker() : null;
                if (attacker == null) return;
                CompanionSetup cs = attacker.GetComponent<CompanionSetup>();
                if (cs == null) return;
                ZNetView anv = cs.GetComponent<ZNetView>();
                // Only the client that owns the companion queues the kill, so each kill is queued
                // once.
                if (anv == null || !anv.IsValid() || !anv.IsOwner()) return;   // only on the owner's client
                RENVOLOR_Loot.OnKill(cs, __instance);
            }
            catch (Exception ex)
            {
                // Errors are logged but not thrown, so death handling is never interrupted.
                if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogWarning("[Loot] " + ex.Message);
            }
        }
    }
}
