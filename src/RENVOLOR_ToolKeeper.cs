/*
 * Keeps each companion supplied with the item kinds its job mode lists in KindsFor, using a
 * per-companion State kept in a static dictionary keyed by the CompanionSetup instance id. Tick
 * runs TickOne for every companion, and when no trip is active TickOne makes at most one decision
 * a second. It returns borrowed items the job no longer needs, puts away carried items at home,
 * takes a broken tool to a crafting station, or fetches the best matching item from a nearby
 * chest, and each of these sets State.Phase through StartTrip or StartStationTrip. While Phase is
 * non-zero, UpdateTrip or UpdateStationTrip advances the trip every tick, Drive moves the
 * companion toward State.Goal, and EndTrip resets Phase and reapplies the follow mode. The
 * borrowed list is also written to the companion's ZDO by Save and read back once by Load.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Companions
{
    /// Fetches the tools a companion's job needs from nearby chests, puts borrowed ones back when
    /// the job no longer needs them, takes broken tools to a repair station, and at home puts away
    /// whatever it carries that it didn't come with.
    public static class RENVOLOR_ToolKeeper
    {
        /// <summary>
        /// Item kind codes used throughout. Kind 0 marks an unload trip. Return cooldowns are
        /// stored under the negated kind, so a fetch cooldown and a return cooldown for the same
        /// kind never overwrite each other.
        /// </summary>
        private const int K_AXE = 1, K_PICK = 2, K_BOW = 3, K_ARROW = 4, K_CULT = 5,
                          K_ROD = 6, K_BAIT = 7, K_HAMMER = 8, K_FOOD = 9;

        /// <summary>
        /// Radius for chest and station searches around home or the companion. The same value is
        /// also added to Time.time as a 30-second cooldown in several places.
        /// </summary>
        private const float SearchRadius = 30f;
        /// <summary>
        /// Compared against RENVOLOR_Nav.ReachDist to the station; chest trips use
        /// RENVOLOR_Chests.InReach instead.
        /// </summary>
        private const float UseDist = 2.5f;
        /// <summary>
        /// Seconds allowed since TripStart. Combat pushes TripStart forward, so time spent fighting
        /// is not counted.
        /// </summary>
        private const float TripTimeout = 150f;
        /// <summary>
        /// Seconds without getting 0.5 closer than BestDist. This counts as stuck only if
        /// RENVOLOR_Mover also reports no progress.
        /// </summary>
        private const float NoProgressTimeout = 45f;

        /// <summary>
        /// Record of one borrowed stack. Count is how many are still owed, and Chest is the
        /// position of the chest it came from, which is searched within 1.5 units when the stack
        /// goes back.
        /// </summary>
        private class Entry
        {
            public int Kind;
            public string Prefab;
            public int Count;
            public Vector3 Chest;
        }

        /// <summary>
        /// All trip, waiting and unloading state for one companion. It is created lazily by TickOne
        /// and never recreated, so cooldowns and refusals persist for the session.
        /// </summary>
        private class State
        {
            /// <summary>
            /// Set once Load has filled Borrowed from the ZDO, so the saved string is parsed only
            /// on the first tick.
            /// </summary>
            public bool Loaded;
            /// <summary>
            /// -999 means no mode has been seen yet, so the first tick records the mode instead of
            /// treating it as a job change.
            /// </summary>
            public int LastMode = -999;
            public readonly List<Entry> Borrowed = new List<Entry>();
            // 0 none, 1 fetching, 2 returning, 3 putting things away, 4 repairing.
            public int Phase;
            /// <summary>
            /// Target chest for phases 1 to 3. It is null during a station trip (phase 4), which
            /// uses Station instead.
            /// </summary>
            public Container Chest;
            /// <summary>
            /// Kind being fetched, returned or repaired; 0 during an unload trip, so its failure
            /// cooldown lands on key 0.
            /// </summary>
            public int Kind;
            public string Prefab;
            /// <summary>
            /// The Borrowed entry being returned in phase 2. It is null for every other phase, and
            /// UpdateTrip reads it to know how many to hand back.
            /// </summary>
            public Entry ReturnEntry;
            public float TripStart;
            public float NextDecide;
            public float NextSpeak;
            /// <summary>
            /// Keyed by kind for fetches and by -kind for returns. Each value is the time until
            /// which that kind is skipped.
            /// </summary>
            public readonly Dictionary<int, float> KindCooldown = new Dictionary<int, float>();
            /// <summary>
            /// Closest distance reached on this trip. It starts at MaxValue so the first measured
            /// distance always counts as progress.
            /// </summary>
            public float BestDist;
            public float LastProgress;
            public float NextTripLog;
            /// <summary>
            /// Where Drive walks the companion while NeedMove is true.
            /// </summary>
            public Vector3 Goal;
            public bool NeedMove;
            public bool WasFighting;
            /// <summary>
            /// True only when Goal came from RENVOLOR_Chests.PickApproach. Only then can reaching
            /// Goal count as arrived without InReach.
            /// </summary>
            public bool HasSpot;
            public float NextSpotPick;
            public CraftingStation Station;
            // A job tool is missing or broken with home too far - follow until back near home.
            public int WaitKind;
            /// <summary>
            /// Set when a job item is missing or broken while the companion is beyond HomeRange.
            /// WaitKind holds the kind that triggered it, and it blocks new decisions until the
            /// companion is near home or has the item again.
            /// </summary>
            public bool WaitHome;
            public float NextWaitSpeak;
            public float NextFollowFix;
            /// <summary>
            /// Per kind, the time until which a failed repair trip is not retried, so the chest
            /// search is used instead.
            /// </summary>
            public readonly Dictionary<int, float> RepairFailUntil = new Dictionary<int, float>();
            // Putting away what it carries once at home.
            public bool UnloadPending;
            /// <summary>
            /// UnloadActive marks an unload sequence in progress for IsBusy. UnloadTrips caps one
            /// pending unload at 10 trips.
            /// </summary>
            public bool UnloadActive;
            public int UnloadTrips;
            /// <summary>
            /// Items are first tagged as the companion's own on its first tick.
            /// </summary>
            public bool TagInit;
            public float NextUnloadSpeak;
            /// <summary>
            /// Kinds the player took away through the panel. These are never fetched again until
            /// the job mode changes.
            /// </summary>
            public readonly HashSet<int> Refused = new HashSet<int>();
            public bool PanelOpen;
            /// <summary>
            /// Kinds owned when the panel opened; null whenever the panel is closed.
            /// </summary>
            public HashSet<int> PanelHad;
            /// <summary>
            /// Previous tick's at-home result, used to detect the moment the companion arrives
            /// home.
            /// </summary>
            public bool WasAtHome;
        }

        /// <summary>
        /// One State per companion instance id, shared by every static method here.
        /// </summary>
        private static readonly Dictionary<int, State> s_state = new Dictionary<int, State>();
        /// <summary>
        /// The companion currently being ticked. UsableChest passes it when no companion is given,
        /// so chest checks made during TickOne apply to that companion.
        /// </summary>
        private static Component s_current;
        /// <summary>
        /// ZDO key under which Save stores the borrowed list.
        /// </summary>
        private static readonly int BorrowHash = "HC_Borrowed".GetStableHashCode();

        /// <summary>
        /// Reports true while a trip is running, an unload sequence is active, or the companion is
        /// waiting to get back home. Companions that TickOne has never seen always report false.
        /// </summary>
        public static bool IsBusy(Component c)
        {
            if (c == null) return false;
            CompanionSetup cs = c.GetComponent<CompanionSetup>();
            if (cs == null) return false;
            State st;
            return s_state.TryGetValue(cs.GetInstanceID(), out st) && (st.Phase != 0 || st.UnloadActive || st.WaitHome);
        }

        // Settling down at home - empty the bags first.
        public static void RequestUnload(CompanionSetup cs)
        {
            // Only acts for a companion with a home that is within AtHomeRange of it; AtHome alone
            // would also pass when there is no home.
            if (cs == null || !cs.HasHomePosition() || !AtHome(cs)) return;
            State st;
            // Needs the State that TickOne creates, and does nothing while an unload is already
            // pending or a trip is underway.
            if (!s_state.TryGetValue(cs.GetInstanceID(), out st) || st.UnloadPending || st.Phase != 0) return;
            Humanoid h = cs.GetComponent<Humanoid>();
            Inventory inv = h != null ? h.GetInventory() : null;
            ZNetView nv = cs.GetComponent<ZNetView>();
            // The job mode comes from the ZDO and falls back to 0 when there is no ZDO.
            int mode = (nv == null || nv.GetZDO() == null) ? 0 : nv.GetZDO().GetInt(CompanionSetup.ActionModeHash, 0);
            // Marks the unload as pending only when at least one stack qualifies; the next
            // decision pass then starts the trips.
            if (inv == null || UnloadList(cs, st, inv, mode).Count == 0) return;
            st.UnloadPending = true;
            st.UnloadTrips = 0;
            // Clears the decision throttle so the next TickOne decides at once instead of up to a
            // second later.
            st.NextDecide = 0f;
            LogDebug("Settling down near home - emptying bags first");
        }

        /// <summary>
        /// Returns true when it took control of the AI this call: either RENVOLOR_Mover.EscapeFire
        /// handled it, or a trip is active. Returns false otherwise, leaving the AI to its normal
        /// behaviour.
        /// </summary>
        public static bool Drive(CompanionAI ai, float dt)
        {
            if (ai == null) return false;
            if (RENVOLOR_Mover.EscapeFire(ai)) return true;
            CompanionSetup cs = ai.GetComponent<CompanionSetup>();
            if (cs == null) return false;
            State st;
            if (!s_state.TryGetValue(cs.GetInstanceID(), out st) || st.Phase == 0) return false;
            // Clears any follow target so following does not pull the companion away from the trip
            // goal.
            if (ai.GetFollowTarget() != null) ai.SetFollowTarget(null);
            // Phase 4 passes the "Repair" label to the mover, and every chest trip passes "Tools".
            // Once UpdateTrip clears NeedMove, the companion is held still instead.
            if (st.NeedMove) RENVOLOR_Mover.Go(ai, dt, st.Goal, 0.6f, true, st.Phase == 4 ? "Repair" : "Tools");
            else ai.StopMoving();
            return true;
        }

        /// <summary>
        /// Does nothing without a local player. Each companion is ticked inside its own try block.
        /// </summary>
        public static void Tick()
        {
            IReadOnlyList<CompanionSetup> all = CompanionSetup.AllCompanions;
            if (all == null || Player.m_localPlayer == null) return;
            float now = Time.time;
            float dt = Time.deltaTime;
            for (int i = 0; i < all.Count; i++)
            {
                CompanionSetup cs = all[i];
                if (cs == null) continue;
                try { TickOne(cs, now, dt); }
                catch (Exception ex)
                {
                    // An exception aborts only this companion's tick. It sets Phase to 0 so the
                    // failed trip is not resumed, and the loop carries on with the rest.
                    State st;
                    if (s_state.TryGetValue(cs.GetInstanceID(), out st)) st.Phase = 0;
                    if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogWarning("[Tools] " + ex.Message);
                }
            }
        }

        // ---------------------------------------------------------------- decisions

        private static void TickOne(CompanionSetup cs, float now, float dt)
        {
            // Only the ZDO owner runs this logic, so exactly one client decides for each
            // companion.
            ZNetView nv = cs.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO zdo = nv.GetZDO();
            Humanoid hum = cs.GetComponent<Humanoid>();
            CompanionAI ai = cs.GetComponent<CompanionAI>();
            if (zdo == null || hum == null || ai == null || hum.IsDead()) return;

            int id = cs.GetInstanceID();
            // Set before any chest lookup so that UsableChest checks chests for this companion.
            s_current = cs;
            State st;
            if (!s_state.TryGetValue(id, out st)) { st = new State(); s_state[id] = st; }
            if (!st.Loaded) { Load(st, zdo); st.Loaded = true; }

            int mode = zdo.GetInt(CompanionSetup.ActionModeHash, 0);
            Inventory inv = hum.GetInventory();
            if (inv == null) return;
            // These helpers run on every owner tick, even when no trip or decision happens.
            RENVOLOR_Crossbow.Tick(hum);
            RENVOLOR_Mover.Tick(cs, ai);
            RENVOLOR_Follow.Tick(cs, ai);

            // While the companion's panel is open, every Keepable item is tagged as its own each
            // tick. Gear the player hands over through the panel is therefore kept rather than
            // unloaded at home.
            if (!st.TagInit || CompanionInteractPanel.IsOpenFor(cs)) { st.TagInit = true; TagOwn(inv); }

            if (st.LastMode == -999) st.LastMode = mode;
            // Any job change makes it empty its bags at home and clears refusals. It also cancels
            // a running fetch whose kind the new job does not list.
            if (mode != st.LastMode)
            {
                st.UnloadPending = true;
                st.UnloadTrips = 0;
                st.Refused.Clear();
                LogDebug("Job changed (" + st.LastMode + " -> " + mode + ") - will empty bags at home");
                if (st.Phase == 1 && !NeedsKind(mode, st.Kind))
                {
                    Log("Not fetching " + KindName(st.Kind) + " any more - the job changed");
                    EndTrip(cs, st, ai, mode);
                }
            }
            st.LastMode = mode;

            // Taking one of the job's tools away through the panel means it shouldn't fetch
            // another one for this job.
            bool panel = CompanionInteractPanel.IsOpenFor(cs);
            // On the tick the panel opens, it snapshots which non-consumable job kinds are held.
            if (panel && !st.PanelOpen) st.PanelHad = OwnedKinds(inv, mode);
            else if (!panel && st.PanelOpen && st.PanelHad != null)
            {
                // On the tick the panel closes, every snapshotted kind that is no longer held
                // joins Refused. HashSet.Add returns false for a kind already refused, so each
                // refusal is logged once.
                HashSet<int> ownedNow = OwnedKinds(inv, mode);
                foreach (int kind in st.PanelHad)
                    if (!ownedNow.Contains(kind) && st.Refused.Add(kind))
                    {
                        string n = KindName(kind);
                        // Strips the article from KindName's text, turning "an axe" into "axe" and
                        // "a fishing rod" into "fishing rod".
                        n = n.StartsWith("an ") ? n.Substring(3) : n.StartsWith("a ") ? n.Substring(2) : n;
                        Log("You took its " + n + " - it won't fetch another for this job");
                        if (st.Phase == 1 && st.Kind == kind) EndTrip(cs, st, ai, mode);
                    }
                st.PanelHad = null;
            }
            st.PanelOpen = panel;

            bool atHome = cs.HasHomePosition() && AtHome(cs);
            // On the tick the companion comes within AtHomeRange of home, an unload is queued.
            // This happens in follow mode, in mode 7 always, or in another job that KeepsFollow
            // while follow is on, and only when something qualifies and no trip is running.
            if (atHome && !st.WasAtHome)
                if (mode == CompanionSetup.ModeFollow || (RENVOLOR_JobRules.KeepsFollow(mode) && (mode == 7 || cs.GetFollow())))
                    if (!st.UnloadPending && st.Phase == 0 && UnloadList(cs, st, inv, mode).Count > 0)
                    {
                        st.UnloadPending = true;
                        st.UnloadTrips = 0;
                        LogDebug("Back home - will empty bags");
                    }
            st.WasAtHome = atHome;

            // Active trips advance on every tick and skip the one-second decision throttle below.
            if (st.Phase != 0) { UpdateTrip(cs, st, ai, hum, inv, zdo, mode, now, dt); return; }
            if (now < st.NextDecide) return;
            if (RENVOLOR_JobRules.OtherOrder(cs)) return;
            st.NextDecide = now + 1f;            // a decision reads the whole bag - not every frame

            CompanionRest rest = cs.GetComponent<CompanionRest>();
            // Never starts a trip while resting is sleeping or navigating, or while in combat.
            if (rest != null) { if (rest.IsSleeping || rest.IsNavigating) return; }
            if (ai.IsInCombat) return;

            bool nearHome = NearHome(cs);

            // A job tool was missing away from home - it follows the owner, and this picks the
            // job back up once it is back near home or has the tool again.
            if (st.WaitHome)
            {
                // The wait ends once the companion is back within HomeRange, restoring the job's
                // follow mode before deciding.
                if (nearHome)
                {
                    st.WaitHome = false;
                    LogDebug("Back near home - sorting out the missing tool");
                    cs.ApplyFollowMode(mode, true);
                }
                else
                {
                    // While away, it re-points the follow target at the owner at most every 2
                    // seconds, and only if it has drifted.
                    if (now >= st.NextFollowFix && RENVOLOR_Owner.Of(cs) != null && ai.GetFollowTarget() != RENVOLOR_Owner.Go(cs))
                    {
                        st.NextFollowFix = now + 2f;
                        ai.SetFollowTarget(RENVOLOR_Owner.Go(cs));
                    }
                    // Keeps waiting while the job still lists the kind and no usable one is
                    // carried. If the item reappears, or the job no longer needs it, the wait ends
                    // here instead.
                    if (NeedsKind(mode, st.WaitKind) && BestInInventory(inv, st.WaitKind, null) == null) return;
                    st.WaitHome = false;
                    cs.ApplyFollowMode(mode, true);
                }
            }

            // AtHomeRange never exceeds HomeRange, so this block runs only within AtHomeRange of
            // home, or always when there is no home. Returning borrowed items is tried before
            // unloading.
            if (nearHome && AtHome(cs))
            {
                // Borrowed tools the job no longer needs go back at home.
                for (int i = 0; i < st.Borrowed.Count; i++)
                {
                    // Entries for kinds the current job still lists are kept. At most one return
                    // trip starts per decision.
                    Entry e = st.Borrowed[i];
                    if (NeedsKind(mode, e.Kind)) continue;
                    ItemDrop.ItemData held = FindByPrefab(inv, e.Prefab);
                    // The item is no longer carried, so its entry is dropped and saved. i-- keeps
                    // the loop from skipping the next entry after RemoveAt.
                    if (held == null) { st.Borrowed.RemoveAt(i); Save(st, zdo); i--; continue; }
                    float cd;
                    if (st.KindCooldown.TryGetValue(-e.Kind, out cd) && now < cd) continue;
                    // Prefers the chest the item came from, found within 1.5 units with room for
                    // the whole stack and reachable. Otherwise it takes the nearest chest with
                    // room around the companion.
                    Container chest = FindChestByPos(e.Chest, held);
                    if (chest != null && !RENVOLOR_Chests.CanReach(cs.transform.position, chest)) chest = null;
                    if (chest == null) chest = FindChestWithRoom(cs.transform.position, held);
                    // With no chest available, returning that kind is paused for 30 seconds under
                    // its negated key.
                    if (chest == null) { st.KindCooldown[-e.Kind] = now + SearchRadius; Log("Nowhere to put back borrowed \"" + e.Prefab + "\" - keeping it for now"); continue; }
                    StartTrip(cs, st, ai, 2, chest, e.Kind, e.Prefab, e, now);
                    return;
                }
                // Unloading is only tried when no return trip started. With nothing pending, any
                // unload sequence is marked finished.
                if (st.UnloadPending)
                {
                    if (TryStartUnload(cs, st, ai, inv, mode, now)) return;
                }
                else st.UnloadActive = false;
            }

            // Modes without an entry in KindsFor need nothing, so the decision ends here.
            int[] need = KindsFor(mode);
            if (need == null) return;

            // KindsFor lists a bow before arrows and a rod before bait. The launcher found earlier
            // in this loop is what ammo is matched against, and ammo is skipped when no launcher
            // is held.
            ItemDrop.ItemData launcher = null;
            for (int i = 0; i < need.Length; i++)
            {
                // A kind counts as present only when a non-broken matching item is carried.
                // Example: in mode 9 with a rod held, launcher becomes that rod and bait must
                // share its ammo type.
                int kind = need[i];
                if (st.Refused.Contains(kind)) continue;
                ItemDrop.ItemData have = BestInInventory(inv, kind, launcher);
                if (have != null)
                {
                    if (kind == K_BOW || kind == K_ROD) launcher = have;
                    continue;
                }
                if (kind == K_ARROW || kind == K_BAIT)
                {
                    if (launcher == null) continue;   // no launcher to use it with
                }
                float cool;
                if (st.KindCooldown.TryGetValue(kind, out cool) && now < cool) continue;

                // A broken tool of this kind, if it carries one.
                ItemDrop.ItemData broken = BrokenOfKind(inv, kind, launcher);

                // Away from home, modes 7 and 15 and stamina food are simply skipped. Every other
                // missing kind switches to waiting for home below.
                if (!nearHome && mode == 7) continue;
                if (!nearHome && mode == 15) continue;
                if (!nearHome && kind == K_FOOD) continue;            // stocks up at home, not out in a field

                if (!nearHome)
                {
                    // A broken tool can only be fixed at a station near home - follow the owner
                    // until back there.
                    st.WaitHome = true;
                    // Records the kind and makes the companion follow the owner. Speech is limited
                    // to once every 120 seconds, and the return stops the decision for this tick.
                    st.WaitKind = kind;
                    Log((broken != null ? "\"" + broken.m_shared.m_name + "\" broke" : "Needs " + KindName(kind)) + " and home is too far - following until we're back");
                    if (now >= st.NextWaitSpeak)
                    {
                        st.NextWaitSpeak = now + 120f;
                        if (broken != null) SpeakBroke(cs, kind);
                        else Speak(cs, kind);
                    }
                    if (RENVOLOR_Owner.Of(cs) != null) ai.SetFollowTarget(RENVOLOR_Owner.Go(cs));
                    return;
                }

                // A broken tool goes to a repair station first, unless a repair trip for this
                // kind failed a short while ago.
                float failed;
                // A repair trip that failed recently is skipped, so a broken tool goes straight to
                // the chest search.
                bool skipFetch = st.RepairFailUntil.TryGetValue(kind, out failed) && now < failed;
                if (broken != null && !skipFetch)
                {
                    // Picks the station closest to the companion among those within SearchRadius
                    // of home that can repair the item.
                    CraftingStation stn = FindRepairStation(cs, broken);
                    if (stn != null) { StartStationTrip(cs, st, ai, stn, kind, broken, now); return; }
                    LogDebug("No station near home can repair \"" + broken.m_shared.m_name + "\" - looking for another in the chests");
                }

                // The chest search is centred on home when there is one, while reachability is
                // checked from the companion's own position.
                Container chest;
                ItemDrop.ItemData found;
                chest = FindBestInChests(cs.HasHomePosition() ? cs.GetHomePosition() : cs.transform.position, cs.transform.position, kind, launcher, out found);
                // If no chest has the kind, it is not searched again for 60 seconds and the loop
                // moves on to the next kind. With a broken copy in hand, the companion follows the
                // owner if it has no follow target.
                if (chest == null) { st.KindCooldown[kind] = now + 60f;
                    if (broken != null)
                    {
                        Log("\"" + broken.m_shared.m_name + "\" is broken and there's no other in the chests - following you");
                        if (now >= st.NextSpeak) { SpeakBroke(cs, kind); st.NextSpeak = now + 120f; }
                        if (RENVOLOR_Owner.Of(cs) != null && ai.GetFollowTarget() == null) ai.SetFollowTarget(RENVOLOR_Owner.Go(cs));
                    }
                    else
                    {
                        Log("Needs " + KindName(kind) + " for this job and couldn't find one in nearby chests");
                        if (now >= st.NextSpeak) { Speak(cs, kind); st.NextSpeak = now + 60f; }
                    }
                    continue; }
                // If the found item would not fit, this kind is retried after 30 seconds.
                if (!RoomFor(inv, found, kind)) { st.KindCooldown[kind] = now + SearchRadius; Log("No room to carry " + KindName(kind)); continue; }
                // The prefab name can be null when the item has no drop prefab. UpdateTrip then
                // takes the name from whatever it actually picks up.
                StartTrip(cs, st, ai, 1, chest, kind, found.m_dropPrefab != null ? found.m_dropPrefab.name : null, null, now);
                return;
            }
        }

        /// <summary>
        /// Starts a chest trip for phases 1 to 3. Progress tracking is reset so the first distance
        /// measured counts as progress and the timeouts start from now.
        /// </summary>
        private static void StartTrip(CompanionSetup cs, State st, CompanionAI ai, int phase, Container chest, int kind, string prefab, Entry entry, float now)
        {
            st.Phase = phase;
            st.Chest = chest;
            st.Kind = kind;
            st.Prefab = prefab;
            st.ReturnEntry = entry;
            st.TripStart = now;
            st.BestDist = float.MaxValue;
            st.LastProgress = now;
            st.NextTripLog = now + 5f;
            PickSpot(cs, st, chest, now);
            st.NeedMove = true;
            st.WasFighting = false;
            // Drops the follow target and releases the mover, so a previous walk does not carry
            // over into this trip.
            ai.SetFollowTarget(null);
            RENVOLOR_Mover.Release(ai);
            Log((phase == 3 ? "Going to put away \"" + prefab + "\" and anything that stacks with it" : phase == 1 ? "Going to fetch " + KindName(kind) + " (\"" + prefab + "\")" : "Going to put back " + KindName(kind) + " (\"" + prefab + "\")") +
                " at a chest " + Vector3.Distance(cs.transform.position, chest.transform.position).ToString("F0") + "m away");
        }

        /// <summary>
        /// Leaves Borrowed, the cooldowns and the unload flags alone. ApplyFollowMode restores the
        /// job's normal follow behaviour.
        /// </summary>
        private static void EndTrip(CompanionSetup cs, State st, CompanionAI ai, int mode)
        {
            st.Phase = 0;
            st.Chest = null;
            st.Station = null;
            st.ReturnEntry = null;
            st.NeedMove = false;
            ai.StopMoving();
            RENVOLOR_Mover.Release(ai);
            cs.ApplyFollowMode(mode, true);     // give the companion back to the follow loop
        }

        /// <summary>
        /// Returns a point 1.2 units from the chest, on the horizontal line toward the companion
        /// and at the chest's height. Example: me (5,3,0) and chest (0,0,0) give (1.2,0,0). Within
        /// 0.1 horizontally, the chest position itself is returned.
        /// </summary>
        private static Vector3 ApproachPoint(Vector3 me, Vector3 cp)
        {
            Vector3 from = me - cp;
            from.y = 0f;
            if (from.sqrMagnitude <= 0.01f) return cp;
            return cp + from.normalized * 1.2f;
        }

        /// <summary>
        /// Re-picking is throttled to every 4 seconds. If PickApproach finds no spot, the straight
        /// approach point is used and HasSpot stays false.
        /// </summary>
        private static void PickSpot(CompanionSetup cs, State st, Container chest, float now)
        {
            st.NextSpotPick = now + 4f;
            Vector3 spot;
            if (RENVOLOR_Chests.PickApproach(cs.transform.position, chest, out spot))
            {
                st.Goal = spot;
                st.HasSpot = true;
                return;
            }
            st.Goal = ApproachPoint(cs.transform.position, chest.transform.position);
            st.HasSpot = false;
        }

        // Fetch, put back borrowed, or put things away at home. The same walk and fighting
        // handling underneath all three.
        private static void UpdateTrip(CompanionSetup cs, State st, CompanionAI ai, Humanoid hum, Inventory inv, ZDO zdo, int mode, float now, float dt)
        {
            // Station trips have their own handler.
            if (st.Phase == 4) { UpdateStationTrip(cs, st, ai, inv, mode, now, dt); return; }

            // During combat the timers are shifted and BestDist is cleared, so neither timeout
            // fires from the fight and progress is re-measured afterwards.
            if (ai.IsInCombat)
            {
                st.TripStart += dt;        // don't count the fight against the trip
                st.LastProgress = now;
                st.BestDist = float.MaxValue;
                if (!st.WasFighting) { st.WasFighting = true; LogDebug("Trip paused - fighting"); }
                return;
            }
            if (st.WasFighting) { st.WasFighting = false; LogDebug("Trip resumed after the fight"); }

            // With no chest the distance reads 0, and the check below ends the trip as "chest
            // gone".
            float dist = st.Chest != null ? Vector3.Distance(cs.transform.position, st.Chest.transform.position) : 0f;
            // Progress needs a gain of at least 0.5. Example: with BestDist 10, reaching 9.6 does
            // not count, while 9.4 does and resets LastProgress.
            if (dist < st.BestDist - 0.5f) { st.BestDist = dist; st.LastProgress = now; }

            // Stuck means either the mover gave up while walking, or 45 seconds passed without
            // progress while the mover also reports none.
            bool stuck = (st.NeedMove && RENVOLOR_Mover.GaveUp(ai)) ||
                         (now - st.LastProgress > NoProgressTimeout && !RENVOLOR_Mover.Progressing(ai));
            if (st.Chest == null || stuck || now - st.TripStart > TripTimeout)
            {
                // Any failure pauses the kind for 60 seconds: under kind for a fetch, under -kind
                // for a return, and under key 0 for an unload.
                st.KindCooldown[st.Phase == 1 ? st.Kind : -st.Kind] = now + 60f;
                Log("Gave up on the chest trip (" + (st.Chest == null ? "chest gone" : stuck ? "couldn't get any closer, " + dist.ToString("F1") + "m away" : "took too long") + ")");
                EndTrip(cs, st, ai, mode);
                return;
            }
            if (now >= st.NextTripLog)
            {
                st.NextTripLog = now + 5f;
                LogDebug("Walking to chest: " + dist.ToString("F1") + "m left");
            }

            Vector3 cp = st.Chest.transform.position;
            Vector3 me = cs.transform.position;
            // Arrival at the spot allows 1 unit horizontally and 1.5 vertically, and applies only
            // to spots from PickApproach.
            bool atSpot = st.HasSpot && new Vector2(me.x - st.Goal.x, me.z - st.Goal.z).magnitude <= 1f && Mathf.Abs(me.y - st.Goal.y) <= 1.5f;
            bool inReach = RENVOLOR_Chests.InReach(me, st.Chest);
            // Neither at the spot nor within reach: it keeps walking and refreshes the spot every
            // 4 seconds.
            if (!atSpot && !inReach)
            {
                if (now >= st.NextSpotPick) PickSpot(cs, st, st.Chest, now);
                st.NeedMove = true;
                return;
            }
            // At the spot but still out of reach and too far - keep closing in.
            if (!inReach && dist > 4.5f) { st.NeedMove = true; return; }

            // Reached here either in reach, or at the spot within 4.5 units of the chest.
            st.NeedMove = false;
            ai.StopMoving();
            ai.LookAtPoint(cp);

            // If the chest is in use elsewhere, the trip ends with a 30-second pause for this
            // kind.
            if (RENVOLOR_Chests.InUse(st.Chest))
            {
                st.KindCooldown[st.Phase == 1 ? st.Kind : -st.Kind] = now + SearchRadius;
                Log("Someone has the chest open - trying again later");
                EndTrip(cs, st, ai, mode);
                return;
            }
            // Claims the chest before touching its inventory and plays the interact animation.
            RENVOLOR_Chests.Claim(st.Chest);
            cs.GetComponent<ZSyncAnimation>()?.SetTrigger("interact");

            Inventory cinv = st.Chest.GetInventory();
            if (cinv == null) { EndTrip(cs, st, ai, mode); return; }

            // An unload trip puts away every stack that stacks with the trip's prefab or already
            // sits in this chest, not just the one that chose the chest.
            if (st.Phase == 3)
            {
                int put = Deposit(cs, st, inv, cinv);
                Log("Put away " + put + " item stack(s) in a chest");
            }
            else if (st.Phase == 1)
            {
                // Arrows and bait have to match the launcher it carries.
                ItemDrop.ItemData launcher = st.Kind == K_ARROW ? BestInInventory(inv, K_BOW, null) : st.Kind == K_BAIT ? BestInInventory(inv, K_ROD, null) : null;
                // The chest's contents are re-scored on arrival, so the item taken can differ from
                // the one seen when the trip was chosen. The launcher is looked up again here from
                // what is carried now.
                ItemDrop.ItemData found = BestIn(cinv, st.Kind, launcher);
                if (found != null && RoomFor(inv, found, st.Kind))
                {
                    string prefab = found.m_dropPrefab != null ? found.m_dropPrefab.name : st.Prefab;
                    int got = found.m_stack;
                    // Food is taken five at a time. Example: a stack of 12 puts a 5-item clone in
                    // the bag, and RemoveItem leaves 7 in the chest.
                    if (st.Kind == K_FOOD && found.m_stack > 5)
                    {
                        // Only a few at a time - taking the whole food chest would leave the
                        // chest empty for whoever put that food there for a reason.
                        ItemDrop.ItemData part = found.Clone();
                        // Only removed from the chest when AddItem accepted the clone.
                        part.m_stack = 5;
                        got = 5;
                        if (inv.AddItem(part)) cinv.RemoveItem(found, 5);
                    }
                    else inv.MoveItemToThis(cinv, found);
                    // Recorded as borrowed only if the prefab is now actually in the inventory,
                    // with the count taken and this chest's position.
                    if (FindByPrefab(inv, prefab) != null)
                    {
                        st.Borrowed.Add(new Entry { Kind = st.Kind, Prefab = prefab, Count = got, Chest = cp });
                        Save(st, zdo);
                        Log("Borrowed " + got + "x \"" + prefab + "\" for the job");
                    }
                }
                else
                {
                    // If the item is gone from the chest or there is no room, fetching this kind
                    // pauses for 60 seconds.
                    st.KindCooldown[st.Kind] = now + 60f;
                    Log("The " + KindName(st.Kind) + " was gone from the chest");
                }
            }
            else
            {
                Entry e = st.ReturnEntry;
                int left = e != null ? e.Count : 0;
                // Moves up to Count items back, stack by stack. Example: Count 20 with held stacks
                // of 15 and 10 moves the 15 whole and leaves 5. It then splits the 10, adding a
                // 5-item clone to the chest and removing 5 from the bag.
                while (e != null && left > 0)
                {
                    ItemDrop.ItemData held = FindByPrefab(inv, e.Prefab);
                    if (held == null) break;
                    if (held.m_stack <= left)
                    {
                        int was = held.m_stack;
                        // Stops as soon as the chest cannot take a whole stack, leaving the rest
                        // owed.
                        if (!cinv.CanAddItem(held, was)) break;
                        cinv.MoveItemToThis(inv, held);
                        // If the same item object is still in the bag, the move was not complete,
                        // so the loop stops instead of counting it as returned.
                        if (FindSame(inv, held)) break;
                        left -= was;
                    }
                    else
                    {
                        ItemDrop.ItemData part = held.Clone();
                        part.m_stack = left;
                        if (!cinv.CanAddItem(part, left)) break;
                        cinv.AddItem(part);
                        inv.RemoveItem(held, left);
                        left = 0;
                    }
                }
                if (e != null)
                {
                    // The entry is finished when everything owed went back, or when none of that
                    // prefab is carried any more.
                    if (left <= 0 || FindByPrefab(inv, e.Prefab) == null)
                    {
                        st.Borrowed.Remove(e);
                        Save(st, zdo);
                        Log("Put back \"" + e.Prefab + "\"");
                    }
                    else
                    {
                        // Otherwise the remaining count is saved, and this return pauses for 30
                        // seconds.
                        e.Count = left;
                        Save(st, zdo);
                        st.KindCooldown[-e.Kind] = now + SearchRadius;
                        Log("Chest full - kept " + left + "x \"" + e.Prefab + "\" for now");
                    }
                }
            }
            // Every path through the arrival step ends the trip, whatever it achieved.
            EndTrip(cs, st, ai, mode);
        }

        // ------------------------------------------------------------------ home trips

        // How far from home the companion still goes back for job tools and repairs.
        public static float HomeRange()
        {
            // Falls back to 60 when the config entry is not bound.
            return ModConfig.HomeTripRange != null ? ModConfig.HomeTripRange.Value : 60f;
        }

        public static float AtHomeRange()
        {
            // The at-home radius is capped at 25 and never exceeds HomeRange. Example: HomeRange
            // 60 gives 25, while HomeRange 15 gives 15.
            return Mathf.Min(25f, HomeRange());
        }

        public static bool AtHome(CompanionSetup cs)
        {
            // Counts as at home when there is no companion or no home position. Callers that need
            // a real home check HasHomePosition first.
            return cs == null || !cs.HasHomePosition() || Vector3.Distance(cs.transform.position, cs.GetHomePosition()) <= AtHomeRange();
        }

        public static bool NearHome(CompanionSetup cs)
        {
            return cs == null || !cs.HasHomePosition() || Vector3.Distance(cs.transform.position, cs.GetHomePosition()) <= HomeRange();
        }

        // ------------------------------------------------------------------ repairs

        private static ItemDrop.ItemData BrokenOfKind(Inventory inv, int kind, ItemDrop.ItemData launcher)
        {
            // Ammo and food never count as broken. Only items that use durability and have reached
            // 0 or less qualify, and the first match in inventory order is returned.
            if (kind == K_ARROW || kind == K_BAIT || kind == K_FOOD) return null;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (it == null || it.m_shared == null || !it.m_shared.m_useDurability || it.m_durability > 0f) continue;
                if (IsKind(it, kind, launcher)) return it;
            }
            return null;
        }

        private static CraftingStation FindRepairStation(CompanionSetup cs, ItemDrop.ItemData item)
        {
            // Stations are searched within SearchRadius of home; the winner is the nearest to the
            // companion itself.
            Vector3 center = cs.HasHomePosition() ? cs.GetHomePosition() : cs.transform.position;
            CraftingStation best = null;
            float bestDist = float.MaxValue;
            List<CraftingStation> stations = RENVOLOR_Chests.Stations(center, SearchRadius);
            for (int i = 0; i < stations.Count; i++)
            {
                CraftingStation stn = stations[i];
                bool can;
                // An exception from the repair check is treated as "cannot repair here", so one
                // bad station does not abort the search.
                try { can = RepairController.CanRepairAt(stn, item); } catch { can = false; }
                if (!can) continue;
                float d = Vector3.Distance(cs.transform.position, stn.transform.position);
                if (d < bestDist) { bestDist = d; best = stn; }
            }
            return best;
        }

        /// <summary>
        /// Sets up phase 4. Chest is cleared and there is no PickApproach spot, so the goal is the
        /// straight approach point 1.2 units in front of the station.
        /// </summary>
        private static void StartStationTrip(CompanionSetup cs, State st, CompanionAI ai, CraftingStation stn, int kind, ItemDrop.ItemData item, float now)
        {
            st.Phase = 4;
            st.Station = stn;
            st.Chest = null;
            st.Kind = kind;
            st.Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            st.ReturnEntry = null;
            st.TripStart = now;
            st.BestDist = float.MaxValue;
            st.LastProgress = now;
            st.NextTripLog = now + 5f;
            st.WasFighting = false;
            st.Goal = ApproachPoint(cs.transform.position, stn.transform.position);
            st.NeedMove = true;
            st.HasSpot = false;
            ai.SetFollowTarget(null);
            RENVOLOR_Mover.Release(ai);
            Log("Going to repair \"" + item.m_shared.m_name + "\" at " + stn.m_name + " " + Vector3.Distance(cs.transform.position, stn.transform.position).ToString("F0") + "m away");
        }

        private static void UpdateStationTrip(CompanionSetup cs, State st, CompanionAI ai, Inventory inv, int mode, float now, float dt)
        {
            // Combat is handled as in chest trips, shifting the timers and re-measuring progress
            // afterwards.
            if (ai.IsInCombat)
            {
                st.TripStart += dt;
                st.LastProgress = now;
                st.BestDist = float.MaxValue;
                return;
            }
            if (st.Station == null) { Log("The station is gone"); EndTrip(cs, st, ai, mode); return; }
            Vector3 me = cs.transform.position;
            Vector3 sp = st.Station.transform.position;
            // Distance for progress and arrival comes from RENVOLOR_Nav.ReachDist, not
            // straight-line distance.
            float dist = RENVOLOR_Nav.ReachDist(me, sp);
            if (dist < st.BestDist - 0.5f) { st.BestDist = dist; st.LastProgress = now; }
            bool stuck = (st.NeedMove && RENVOLOR_Mover.GaveUp(ai)) ||
                          (now - st.LastProgress > NoProgressTimeout && !RENVOLOR_Mover.Progressing(ai));
            // On failure the repair is barred for 300 seconds while the kind cooldown drops to 2
            // seconds. The next decision after that therefore goes to the chest search instead.
            if (stuck || now - st.TripStart > TripTimeout)
            {
                // Don't retry repairing this kind for a while - look for another in the chests.
                st.RepairFailUntil[st.Kind] = now + 300f;
                // Short, so the chest search starts right away.
                st.KindCooldown[st.Kind] = now + 2f;
                Log("Gave up on the repair trip (" + dist.ToString("F1") + "m away) - looking for another in the chests");
                EndTrip(cs, st, ai, mode);
                return;
            }

            // UseDist uses RENVOLOR_Nav.ReachDist rather than straight distance, unlike the chest
            // trips.
            if (dist > UseDist) { st.NeedMove = true; return; }
            // On arrival it restores every damaged durable item in the bag that this station can
            // repair, not only the broken tool that started the trip.
            st.NeedMove = false;
            ai.StopMoving();
            int repaired = 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (it == null || it.m_shared == null || !it.m_shared.m_useDurability || it.m_durability >= it.GetMaxDurability()) continue;
                bool can;
                try { can = RepairController.CanRepairAt(st.Station, it); } catch { can = false; }
                if (!can) continue;
                it.m_durability = it.GetMaxDurability();
                repaired++;
            }
            // The effect plays only when something was repaired. Any exception from it is
            // swallowed, so the trip still ends.
            try
            {
                if (repaired > 0 && st.Station.m_repairItemDoneEffects != null)
                    st.Station.m_repairItemDoneEffects.Create(sp, Quaternion.identity);
            }
            catch { }
            Log("Repaired " + repaired + " item(s) at " + st.Station.m_name);
            EndTrip(cs, st, ai, mode);
        }

        /// <summary>
        /// Axe and pickaxe have their own lines, and every other kind uses the generic broken-tool
        /// line.
        /// </summary>
        private static void SpeakBroke(CompanionSetup cs, int kind)
        {
            CompanionTalk talk = cs.GetComponent<CompanionTalk>();
            if (talk == null) return;
            string key = kind == K_PICK ? "hc_speech_broke_pickaxe" :
                         kind == K_AXE ? "hc_speech_broke_axe" :
                         "hc_speech_broke_tool";
            talk.Say(ModLocalization.Loc(key), false);
        }

        // ---------------------------------------------------------------- unloading

        // Item types it keeps when it came with them.
        private static bool Keepable(ItemDrop.ItemData it)
        {
            // Equipment, tools, weapons, ammo and consumables can be kept as the companion's own.
            // All other types, such as materials, fall to default and are always unloaded.
            if (it == null || it.m_shared == null) return false;
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                case ItemDrop.ItemData.ItemType.Trinket:
                case ItemDrop.ItemData.ItemType.Consumable:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Custom data key marking an item as the companion's own, with the value "1".
        /// </summary>
        private const string OwnKey = "HC_Own";

        /// <summary>
        /// Marks every Keepable item currently in the bag. Items added later stay untagged unless
        /// the panel is open at the time.
        /// </summary>
        private static void TagOwn(Inventory inv)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (!Keepable(it)) continue;
                if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                it.m_customData[OwnKey] = "1";
            }
        }

        /// <summary>
        /// True only for the exact "1" marker.
        /// </summary>
        private static bool IsOwn(ItemDrop.ItemData it)
        {
            string s;
            return it.m_customData != null && it.m_customData.TryGetValue(OwnKey, out s) && s == "1";
        }

        /// <summary>
        /// Equipped items always stay. So do tagged Keepable items and any stack whose prefab name
        /// matches a borrowed entry, which goes back on its own trip. In mode 8, prefabs listed in
        /// FarmController's seed map also stay.
        /// </summary>
        private static bool ShouldUnload(CompanionSetup cs, State st, ItemDrop.ItemData it, int mode)
        {
            if (it == null || it.m_dropPrefab == null || it.m_equipped) return false;
            // What it came with stays with it.
            if (Keepable(it) && IsOwn(it)) return false;
            string n = it.m_dropPrefab.name;
            for (int i = 0; i < st.Borrowed.Count; i++)          // borrowed as a job tool - its own trip gives it back
                if (st.Borrowed[i].Prefab == n) return false;
            if (mode == 8 && FarmController.s_seedToPlant != null && FarmController.s_seedToPlant.ContainsKey(n)) return false;   // seed being planted
            return true;
        }

        /// <summary>
        /// Builds a new list of every stack ShouldUnload accepts, in inventory order. Callers use
        /// Count == 0 to mean nothing to put away.
        /// </summary>
        private static List<ItemDrop.ItemData> UnloadList(CompanionSetup cs, State st, Inventory inv, int mode)
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
                if (ShouldUnload(cs, st, all[i], mode)) list.Add(all[i]);
            return list;
        }

        /// <summary>
        /// Starts one unload trip to the first stack that has a suitable chest. Deposit then also
        /// moves everything that stacks into that chest, so later calls pick up what remains.
        /// </summary>
        private static bool TryStartUnload(CompanionSetup cs, State st, CompanionAI ai, Inventory inv, int mode, float now)
        {
            Vector3 me = cs.transform.position;
            bool hasHome = cs.HasHomePosition();
            Vector3 home = hasHome ? cs.GetHomePosition() : me;
            // Beyond AtHomeRange it stops without clearing UnloadPending, so the unload resumes on
            // the next visit home.
            if (hasHome && Vector3.Distance(me, home) > AtHomeRange()) { st.UnloadActive = false; return false; }
            List<ItemDrop.ItemData> list = UnloadList(cs, st, inv, mode);
            // Ends the unload when the bag is clear or after 10 trips, which stops endless trips
            // when chests keep refusing items.
            if (list.Count == 0 || st.UnloadTrips >= 10)
            {
                if (list.Count > 0) Log("Couldn't find room for everything - keeping " + list.Count + " stack(s) for now");
                st.UnloadPending = false;
                st.UnloadActive = false;
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                ItemDrop.ItemData it = list[i];
                Container chest = ChestFor(home, me, it);
                if (chest == null) continue;
                st.UnloadActive = true;
                st.UnloadTrips++;
                if (now >= st.NextUnloadSpeak)
                {
                    st.NextUnloadSpeak = now + 120f;
                    CompanionTalk talk = cs.GetComponent<CompanionTalk>();
                    if (talk != null) talk.Say(ModLocalization.Loc("hc_speech_unload"), false);
                }
                // Kind 0 with the stack's prefab name. Deposit uses that prefab to decide what
                // stacks with the trip.
                StartTrip(cs, st, ai, 3, chest, 0, it.m_dropPrefab.name, null, now);
                return true;
            }
            // Reached when no stack has any chest. Pending is cleared, so it will not retry until
            // the next arrival or job change.
            Log("No chest near home has room for what I'm carrying - keeping " + list.Count + " stack(s)");
            st.UnloadPending = false;
            st.UnloadActive = false;
            return false;
        }

        // A chest that already holds the same item wins; otherwise the nearest one with room.
        private static Container ChestFor(Vector3 home, Vector3 me, ItemDrop.ItemData it)
        {
            // The first pass considers only chests already holding this prefab. The second runs
            // only when that found nothing, so bestDist is still MaxValue there. Both require room
            // for the whole stack and reachability from the companion.
            string prefab = it.m_dropPrefab.name;
            Container pick = null;
            float bestDist = float.MaxValue;
            List<Container> near = RENVOLOR_Chests.Near(home, SearchRadius);
            for (int i = 0; i < near.Count; i++)
            {
                Container c = near[i];
                if (!UsableChest(c)) continue;
                Inventory inv = c.GetInventory();
                if (FindByPrefab(inv, prefab) == null) continue;
                if (!inv.CanAddItem(it, it.m_stack)) continue;
                float d = Vector3.Distance(me, c.transform.position);
                if (d >= bestDist || !RENVOLOR_Chests.CanReach(me, c)) continue;
                bestDist = d;
                pick = c;
            }
            if (pick != null) return pick;

            for (int i = 0; i < near.Count; i++)
            {
                Container c = near[i];
                if (!UsableChest(c)) continue;
                if (!c.GetInventory().CanAddItem(it, it.m_stack)) continue;
                float d = Vector3.Distance(me, c.transform.position);
                if (d >= bestDist || !RENVOLOR_Chests.CanReach(me, c)) continue;
                bestDist = d;
                pick = c;
            }
            return pick;
        }

        /// <summary>
        /// Re-reads the job mode, because the unload list depends on it. A stack counts as put away
        /// only if it fully left the bag.
        /// </summary>
        private static int Deposit(CompanionSetup cs, State st, Inventory inv, Inventory cinv)
        {
            int mode = cs.GetComponent<ZNetView>() != null && cs.GetComponent<ZNetView>().GetZDO() != null
                     ? cs.GetComponent<ZNetView>().GetZDO().GetInt(CompanionSetup.ActionModeHash, 0) : 0;
            List<ItemDrop.ItemData> list = UnloadList(cs, st, inv, mode);
            int did = 0;
            for (int i = 0; i < list.Count; i++)
            {
                ItemDrop.ItemData it = list[i];
                string prefab = it.m_dropPrefab.name;
                // A stack qualifies if it has the trip's prefab or the chest already holds that
                // prefab.
                bool same = prefab == st.Prefab || FindByPrefab(cinv, prefab) != null;
                if (!same) continue;
                if (!cinv.CanAddItem(it, it.m_stack)) continue;
                cinv.MoveItemToThis(inv, it);
                // If the item object is still in the bag, the move was partial and it is not
                // counted.
                if (FindSame(inv, it)) continue;
                did++;
                LogDebug("  Put away \"" + prefab + "\" x" + it.m_stack);
            }
            return did;
        }

        // -------------------------------------------------------------- per job

        private static int[] KindsFor(int mode)
        {
            // Order matters: a bow comes before arrows and a rod before bait, so TickOne finds the
            // launcher before matching ammo to it. Modes not listed return null.
            switch (mode)
            {
                case 1: return new int[] { K_AXE };
                case 2:
                case 3: return new int[] { K_PICK };
                case 7: return new int[] { K_BOW, K_ARROW };
                case 8: return new int[] { K_CULT };
                case 9: return new int[] { K_ROD, K_BAIT, K_FOOD };
                case 15: return new int[] { K_HAMMER };
                default: return null;
            }
        }

        /// <summary>
        /// Only non-consumable kinds are recorded, so arrows, bait or food used up while the panel
        /// was open are never taken as refused.
        /// </summary>
        private static HashSet<int> OwnedKinds(Inventory inv, int mode)
        {
            HashSet<int> set = new HashSet<int>();
            int[] needs = KindsFor(mode);
            if (needs == null || inv == null) return set;
            for (int i = 0; i < needs.Length; i++)
            {
                if (needs[i] == K_ARROW || needs[i] == K_BAIT || needs[i] == K_FOOD) continue;
                if (BestInInventory(inv, needs[i], null) != null) set.Add(needs[i]);
            }
            return set;
        }

        /// <summary>
        /// False for every kind when the mode has no KindsFor entry.
        /// </summary>
        private static bool NeedsKind(int mode, int kind)
        {
            int[] needs = KindsFor(mode);
            if (needs == null) return false;
            for (int i = 0; i < needs.Length; i++) if (needs[i] == kind) return true;
            return false;
        }

        /// <summary>
        /// Includes the article. TickOne strips "a " or "an " when it needs the bare name.
        /// </summary>
        private static string KindName(int kind)
        {
            switch (kind)
            {
                case K_AXE: return "an axe";
                case K_PICK: return "a pickaxe";
                case K_BOW: return "a bow";
                case K_ARROW: return "arrows";
                case K_CULT: return "a cultivator";
                case K_ROD: return "a fishing rod";
                case K_BAIT: return "bait";
                case K_HAMMER: return "a hammer";
                case K_FOOD: return "stamina food";
            }
            return "a tool";
        }

        /// <summary>
        /// Only axe, pickaxe and arrows have a "need" line; every other kind says nothing.
        /// </summary>
        private static void Speak(CompanionSetup cs, int kind)
        {
            string key = null;
            switch (kind)
            {
                case K_AXE: key = "hc_speech_need_axe"; break;
                case K_PICK: key = "hc_speech_need_pickaxe"; break;
                case K_ARROW: key = "hc_speech_need_arrows"; break;
                default: return;
            }
            CompanionTalk talk = cs.GetComponent<CompanionTalk>();
            if (talk != null) talk.Say(ModLocalization.Loc(key), false);
        }

        // ------------------------------------------------------------------ scoring

        private static bool IsKind(ItemDrop.ItemData it, int kind, ItemDrop.ItemData launcher)
        {
            // Axes and pickaxes must be weapon or tool types with the matching damage and no build
            // table, which keeps build tools with damage values out. Ammo must share the
            // launcher's non-empty ammo type and is never matched without a launcher.
            if (it == null || it.m_shared == null) return false;
            ItemDrop.ItemData.SharedData s = it.m_shared;
            switch (kind)
            {
                case K_AXE:
                    return s.m_damages.m_chop > 0f && IsWeapon(s) && s.m_buildPieces == null;
                case K_PICK:
                    return s.m_damages.m_pickaxe > 0f && IsWeapon(s) && s.m_buildPieces == null;
                case K_BOW:
                    return s.m_itemType == ItemDrop.ItemData.ItemType.Bow && s.m_animationState != ItemDrop.ItemData.AnimationState.FishingRod;
                case K_ROD:
                    return s.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod;
                case K_ARROW:
                case K_BAIT:
                    return s.m_itemType == ItemDrop.ItemData.ItemType.Ammo && launcher != null &&
                           !string.IsNullOrEmpty(s.m_ammoType) && s.m_ammoType == launcher.m_shared.m_ammoType;
                case K_CULT:
                    return HasPlantPiece(s.m_buildPieces);
                case K_HAMMER:
                    return s.m_buildPieces != null && s.m_buildPieces.name != null && s.m_buildPieces.name.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0;
                case K_FOOD:
                    // Food that gives at least as much stamina as health.
                    return s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && s.m_foodStamina > 0f && s.m_foodStamina >= s.m_food;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Hand-held types that can carry chop or pickaxe damage.
        /// </summary>
        private static bool IsWeapon(ItemDrop.ItemData.SharedData s)
        {
            return s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                   s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || s.m_itemType == ItemDrop.ItemData.ItemType.Tool;
        }

        /// <summary>
        /// True when the build table holds at least one piece with a Plant component.
        /// </summary>
        private static bool HasPlantPiece(PieceTable pt)
        {
            if (pt == null || pt.m_pieces == null) return false;
            for (int i = 0; i < pt.m_pieces.Count; i++)
            {
                GameObject go = pt.m_pieces[i];
                if (go != null && go.GetComponent<Plant>() != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Tier outweighs quality, which outweighs damage and then durability fraction. Example:
        /// tier 2, quality 1, chop 40 at 50 of 100 durability gives 20000 + 1000 + 40 + 0.5 =
        /// 21040.5. Ammo scores by stack size and food by stamina.
        /// </summary>
        private static float Score(ItemDrop.ItemData it, int kind)
        {
            if (kind == K_ARROW || kind == K_BAIT) return it.m_stack;
            if (kind == K_FOOD) return it.m_shared.m_foodStamina;
            ItemDrop.ItemData.SharedData s = it.m_shared;
            float dmg = kind == K_PICK ? s.m_damages.m_pickaxe : kind == K_AXE ? s.m_damages.m_chop : 0f;
            return s.m_toolTier * 10000f + it.m_quality * 1000f + dmg + it.m_durability / Mathf.Max(1f, s.m_maxDurability);
        }

        /// <summary>
        /// Broken items are skipped. On equal scores the first in inventory order wins, since only
        /// a strictly higher score replaces it. Returns null when nothing matches.
        /// </summary>
        private static ItemDrop.ItemData BestIn(Inventory inv, int kind, ItemDrop.ItemData launcher)
        {
            ItemDrop.ItemData best = null;
            float bestScore = float.MinValue;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (!IsKind(it, kind, launcher)) continue;
                if (it.m_shared.m_useDurability && it.m_durability <= 0f) continue;
                float sc = Score(it, kind);
                if (sc <= bestScore) continue;
                bestScore = sc;
                best = it;
            }
            return best;
        }

        /// <summary>
        /// Same search as BestIn, used for the companion's own bag.
        /// </summary>
        private static ItemDrop.ItemData BestInInventory(Inventory inv, int kind, ItemDrop.ItemData launcher)
        {
            return BestIn(inv, kind, launcher);
        }

        /// <summary>
        /// Returns the first stack whose drop prefab name matches exactly. A null or empty name
        /// always returns null.
        /// </summary>
        private static ItemDrop.ItemData FindByPrefab(Inventory inv, string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) return it;
            }
            return null;
        }

        /// <summary>
        /// Whether that item object is still in the inventory's item list. Callers use this after a
        /// move to detect one that did not complete.
        /// </summary>
        private static bool FindSame(Inventory inv, ItemDrop.ItemData it)
        {
            return inv.GetAllItems().Contains(it);
        }

        /// <summary>
        /// Food needs room for one item, since it is taken five at a time. Ammo needs room for the
        /// whole stack, and a tool needs a free slot.
        /// </summary>
        private static bool RoomFor(Inventory inv, ItemDrop.ItemData it, int kind)
        {
            if (kind == K_FOOD) return inv.CanAddItem(it, 1);
            if (kind == K_ARROW || kind == K_BAIT) return inv.CanAddItem(it, it.m_stack);
            return inv.HaveEmptySlot();
        }

        // ------------------------------------------------------------------ chests

        internal static bool UsableChest(Container c, Component who = null)
        {
            // With no companion given, s_current is used, which is the companion TickOne is
            // handling.
            return RENVOLOR_Chests.Usable(c, who ?? s_current);
        }

        // Tries the best chests in order, skipping ones it can't get next to; if none looks
        // reachable, the best one is tried anyway.
        private static Container FindBestInChests(Vector3 center, Vector3 me, int kind, ItemDrop.ItemData launcher, out ItemDrop.ItemData found)
        {
            // Each chest's best item is scored minus 0.01 per unit of distance from the centre, so
            // distance only breaks near ties. Example: equal items 10 and 30 units away score 0.1
            // and 0.3 lower.
            found = null;
            List<KeyValuePair<float, Container>> scored = new List<KeyValuePair<float, Container>>();
            List<Container> chests = RENVOLOR_Chests.Near(center, SearchRadius);
            for (int i = 0; i < chests.Count; i++)
            {
                Container c = chests[i];
                if (!UsableChest(c)) continue;
                ItemDrop.ItemData b = BestIn(c.GetInventory(), kind, launcher);
                if (b == null) continue;
                scored.Add(new KeyValuePair<float, Container>(Score(b, kind) - Vector3.Distance(center, c.transform.position) * 0.01f, c));
            }
            if (scored.Count == 0) return null;
            // Sorted highest first; the first chest reachable from the companion is returned.
            scored.Sort(delegate(KeyValuePair<float, Container> x, KeyValuePair<float, Container> y) { return y.Key.CompareTo(x.Key); });
            for (int i = 0; i < scored.Count; i++)
            {
                Container c = scored[i].Value;
                if (RENVOLOR_Chests.CanReach(me, c))
                {
                    found = BestIn(c.GetInventory(), kind, launcher);
                    return c;
                }
                Log("Can't reach the chest at " + RENVOLOR_Chests.Fmt(c.transform.position) + " (no clear spot next to it) - trying another");
            }
            ItemDrop.ItemData fb;
            // If none is reachable, the top-scored chest is returned anyway, and UpdateTrip's
            // stuck checks end that trip if it cannot be reached.
            Container fbc = scored[0].Value;
            fb = BestIn(fbc.GetInventory(), kind, launcher);
            Log("No chest with " + KindName(kind) + " looks reachable - trying the best one anyway");
            found = fb;
            return fbc;
        }

        private static Container FindChestByPos(Vector3 pos, ItemDrop.ItemData it)
        {
            // Looks within 1.5 units of the saved position and takes the first usable chest with
            // room for the whole stack. It does not check reachability; the caller does.
            List<Container> near = RENVOLOR_Chests.Near(pos, 1.5f);
            for (int i = 0; i < near.Count; i++)
            {
                Container c = near[i];
                if (!UsableChest(c)) continue;
                if (c.GetInventory().CanAddItem(it, it.m_stack)) return c;
            }
            return null;
        }

        /// <summary>
        /// Prefers the nearest reachable chest with room. If none is reachable, it returns the
        /// nearest with room anyway; with no room anywhere it returns null.
        /// </summary>
        private static Container FindChestWithRoom(Vector3 center, ItemDrop.ItemData it)
        {
            Container pick = null;
            Container room = null;
            float pickDist = float.MaxValue;
            float roomDist = float.MaxValue;
            List<Container> all = RENVOLOR_Chests.Near(center, SearchRadius);
            for (int i = 0; i < all.Count; i++)
            {
                Container c = all[i];
                if (!UsableChest(c)) continue;
                if (!c.GetInventory().CanAddItem(it, it.m_stack)) continue;
                float d = Vector3.Distance(center, c.transform.position);
                if (d < roomDist) { roomDist = d; room = c; }
                if (d >= pickDist || !RENVOLOR_Chests.CanReach(center, c)) continue;
                pickDist = d;
                pick = c;
            }
            return pick != null ? pick : room;
        }

        // --------------------------------------------------------------- saving

        private static void Load(State st, ZDO zdo)
        {
            // Entries are separated by ';' and fields by '|' as kind|prefab|count|x|y|z, with
            // coordinates parsed in invariant culture. Entries with fewer than six fields, or that
            // fail to parse, are dropped silently.
            st.Borrowed.Clear();
            string s = zdo.GetString(BorrowHash, "");
            if (string.IsNullOrEmpty(s)) return;
            string[] parts = s.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string[] f = parts[i].Split('|');
                if (f.Length < 6) continue;
                try
                {
                    st.Borrowed.Add(new Entry
                    {
                        Kind = int.Parse(f[0]), Prefab = f[1], Count = int.Parse(f[2]),
                        Chest = new Vector3(float.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture), float.Parse(f[4], System.Globalization.CultureInfo.InvariantCulture), float.Parse(f[5], System.Globalization.CultureInfo.InvariantCulture))
                    });
                }
                catch { }
            }
        }

        private static void Save(State st, ZDO zdo)
        {
            // Rewrites the whole list on every call in the format Load reads, with coordinates to
            // two decimals. An empty list saves an empty string.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < st.Borrowed.Count; i++)
            {
                Entry e = st.Borrowed[i];
                if (sb.Length > 0) sb.Append(';');
                sb.Append(e.Kind).Append('|').Append(e.Prefab).Append('|').Append(e.Count).Append('|')
                  .Append(e.Chest.x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append('|')
                  .Append(e.Chest.y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append('|')
                  .Append(e.Chest.z.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            }
            zdo.Set(BorrowHash, sb.ToString());
        }

        private static void LogDebug(string msg)
        {
            // Debug-level output, prefixed so tool messages can be picked out of the log.
            if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug("[Tools] " + msg);
        }

        private static void Log(string msg)
        {
            // Info-level output with the same prefix; nothing is written when the plugin log is
            // not set.
            if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogInfo("[Tools] " + msg);
        }
    }
}
