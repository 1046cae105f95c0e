/*
 * Drives a companion that follows a player, frame by frame. Update first refreshes the player's
 * PlayerTrack through Track, then UpdateInner chooses one course: hold a seat, walk the player's
 * recorded footsteps when the two are on different levels, chase a spot around the player or a
 * point on the player's trail, or idle once the player stands still. Per-companion State and
 * per-player PlayerTrack sit in static dictionaries keyed by instance id. Companions following the
 * same player use these to space their spots, queue on the trail and avoid each other's chairs.
 * Tick runs beside Update and stands a seated companion up, while the Idle* methods let idle
 * orders reuse the same chair search and seating. A State counts as live only while Update keeps
 * stamping LastUpdate; a gap of more than 0.5 s resets most of it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// Keeps a companion close to the player it follows: a spot beside the
    /// player, the player's trail when no spot is reachable, the player's own
    /// footsteps when they are on another level, and - indoors, after the player
    /// has stood still for a while - a free seat or the floor.
    ///
    /// A seated companion stands up again on combat, new orders, a trip, repairs,
    /// resting, or when the player moves off.
    public static class RENVOLOR_Follow
    {
        /// <summary>
        /// One State per companion, keyed by the companion GameObject's instance id. Crowded, Rank
        /// and ChairTaken scan every entry to coordinate companions that share a target.
        /// </summary>
        static readonly Dictionary<int, State> s_states = new Dictionary<int, State>();
        /// <summary>
        /// One PlayerTrack per followed player, keyed by the player GameObject's instance id, so
        /// every companion following that player reads the same trail and footsteps.
        /// </summary>
        static readonly Dictionary<int, PlayerTrack> s_tracks = new Dictionary<int, PlayerTrack>();
        /// <summary>
        /// Scratch list that FindChair fills. It is cleared at the start of each call, so its
        /// contents are only meaningful during that call.
        /// </summary>
        static readonly List<Piece> s_pieces = new List<Piece>();
        /// <summary>
        /// Cached layer masks. The value -1 means the mask is not built yet; GroundMask and LosMask
        /// build them on first use.
        /// </summary>
        static int s_ground = -1;
        static int s_los = -1;
        /// <summary>
        /// Time before which further exception warnings from Update and Tick are suppressed, so a
        /// repeating error is logged at most once every 30 s.
        /// </summary>
        static float s_nextErr;

        /// <summary>
        /// Follow, idle, seat and footstep-path state for one companion; it persists between
        /// frames.
        /// </summary>
        class State
        {
            /// <summary>
            /// Instance id of the player this state was built for; a change of target resets the
            /// state in UpdateInner.
            /// </summary>
            public int TargetId;
            public bool HasSpot;
            /// <summary>
            /// True when the companion walks a point on the player's trail (TrailPoint) instead of
            /// its own offset spot.
            /// </summary>
            public bool Trail;
            /// <summary>
            /// Angle in degrees, Radius in metres and SpotDy as ground height relative to the
            /// player. SpotXZ rebuilds the spot from these every frame around the player's current
            /// position and heading, so the spot moves with the player.
            /// </summary>
            public float Angle;
            public float Radius;
            public float SpotDy;
            /// <summary>
            /// Times after which PickSpot may choose a fresh spot and after which the current spot
            /// is re-tested for ground and line of sight.
            /// </summary>
            public float NextPick;
            public float NextCheck;
            public Vector3 Spot;
            /// <summary>
            /// Latch set when the companion starts catching up. The moving branch of UpdateInner
            /// never clears it; only the idle setup does.
            /// </summary>
            public bool Moving;
            /// <summary>
            /// Time of the last follow update. Owns, Crowded, Rank, ChairTaken and Tick all judge
            /// whether this state is stale from it.
            /// </summary>
            public float LastUpdate;
            /// <summary>
            /// Idle wandering: IdleAnchor is where the companion settled, IdleGoal the point it is
            /// walking to, and NextIdle when the next idle action is chosen.
            /// </summary>
            public bool HasIdle;
            public bool IdleMoving;
            public Vector3 IdleAnchor;
            public Vector3 IdleGoal;
            public float NextIdle;
            /// <summary>
            /// Set once the regroup walk has run during the current stop; cleared as soon as the
            /// player moves again.
            /// </summary>
            public bool Regrouped;
            /// <summary>
            /// Seconds the player must stand still indoors before the companion tries to sit;
            /// rolled at random between 5 and 10.
            /// </summary>
            public float SettleDelay;
            /// <summary>
            /// Settle asks the tool keeper to unload once per stop and waits on UnloadAskedAt
            /// before it sits.
            /// </summary>
            public bool UnloadAsked;
            public float UnloadAskedAt;
            /// <summary>
            /// Chair being walked to or sat in. ChairUntil is the deadline for reaching it,
            /// ChairFailUntil a cooldown after a failed attempt, and NextChairLook throttles the
            /// search.
            /// </summary>
            public Chair Chair;
            public bool GoingToChair;
            public float ChairUntil;
            public float ChairFailUntil;
            public float NextChairLook;
            /// <summary>
            /// Seated flags. SitPlayerPos is where the player stood at sit-down, and Tick measures
            /// how far the player has moved from it.
            /// </summary>
            public bool SitChair;
            public bool SitFloor;
            public Vector3 SitPlayerPos;
            public string ChairAnim;
            /// <summary>
            /// Colliders whose collisions with the companion's capsule were switched off while
            /// seated; they are restored and cleared on standing up.
            /// </summary>
            public Collider[] ChairCols;
            /// <summary>
            /// True when an idle order, not follow settling, seated the companion; Tick then
            /// applies only the idle rules.
            /// </summary>
            public bool IdleSeat;
            /// <summary>
            /// Footstep-path following. PathIdx indexes track.Steps and is shifted down by Track
            /// whenever the oldest step is dropped. PathApproach means the companion is still
            /// walking to the first step. NoPathUntil is a retry cooldown.
            /// </summary>
            public bool OnPath;
            public bool PathApproach;
            public int PathIdx;
            public float PathProgressAt;
            public float NoPathUntil;
            public float PathJumpAt;
            public float NextPathLog;
        }

        /// <summary>
        /// Motion record for one player, updated at most once per frame by Track.
        /// </summary>
        class PlayerTrack
        {
            /// <summary>
            /// Smoothed horizontal unit heading of the player. Spots are placed by rotating this
            /// vector.
            /// </summary>
            public Vector3 Travel;
            public Vector3 LastPos;
            /// <summary>
            /// Smoothed horizontal speed in metres per second.
            /// </summary>
            public float Speed;
            /// <summary>
            /// Refreshed to the current time whenever speed exceeds 0.6, so now minus StillSince is
            /// how long the player has stood still.
            /// </summary>
            public float StillSince;
            /// <summary>
            /// Start of the current move. It is set only after a stop of more than 1 s, so brief
            /// pauses do not restart it.
            /// </summary>
            public float MovingSince;
            public float NextIndoorCheck;
            /// <summary>
            /// Shelter state, refreshed every 0.5 s. Only the local player ever counts as indoors.
            /// </summary>
            public bool Indoors;
            /// <summary>
            /// Trail keeps positions at least 0.75 m apart horizontally, capped at 40. Steps keeps
            /// positions at least 0.35 m apart in 3D, capped at 400.
            /// </summary>
            public readonly List<Vector3> Trail = new List<Vector3>();
            public readonly List<Vector3> Steps = new List<Vector3>();
            /// <summary>
            /// Frame number of the last update, so several companions following one player cause
            /// only one update per frame.
            /// </summary>
            public int Frame = -1;
        }

        static int GroundMask()
        {
            if (s_ground == -1)
                s_ground = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" });
            return s_ground;
        }

        /// <summary>
        /// Line-of-sight mask; unlike the ground mask it leaves out Default_small and vehicle.
        /// </summary>
        static int LosMask()
        {
            if (s_los == -1)
                s_los = LayerMask.GetMask(new string[] { "Default", "static_solid", "piece", "terrain" });
            return s_los;
        }

        static void Dbg(string msg)
        {
            if (CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogDebug("[Follow] " + msg);
        }

        /// <summary>
        /// Horizontal distance, ignoring height. For example, (0,0,0) to (3,10,4) gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>
        /// Follow radius: the indoor or outdoor config value, or 4 and 10 m when the config entry
        /// is absent.
        /// </summary>
        static float MaxDist(PlayerTrack track)
        {
            if (track.Indoors)
                return ModConfig.FollowIndoorDistance != null ? ModConfig.FollowIndoorDistance.Value : 4f;
            return ModConfig.FollowMaxDistance != null ? ModConfig.FollowMaxDistance.Value : 10f;
        }

        /// <summary>
        /// Returns the companion's State and creates it on first use. Peek below never creates one
        /// and returns null for a null component.
        /// </summary>
        static State Get(Component c)
        {
            int id = c.gameObject.GetInstanceID();
            State st;
            if (!s_states.TryGetValue(id, out st))
            {
                st = new State();
                s_states[id] = st;
            }
            return st;
        }

        static State Peek(Component c)
        {
            State st;
            if (c == null || !s_states.TryGetValue(c.gameObject.GetInstanceID(), out st))
                return null;
            return st;
        }

        /// True while this follow logic is driving the companion.
        public static bool Owns(Component c)
        {
            // Live means updated within the last 0.5 s, the same window UpdateInner uses to decide
            // whether to reset state.
            State st = Peek(c);
            return st != null && Time.time - st.LastUpdate < 0.5f;
        }

        /// Per-frame record of the player's heading, speed, trail and footsteps.
        static PlayerTrack Track(GameObject target)
        {
            int id = target.GetInstanceID();
            float now = Time.time;
            PlayerTrack track;
            if (!s_tracks.TryGetValue(id, out track))
            {
                // A newly seen player starts as just-stopped, with the heading taken from its
                // facing, or world forward when it faces straight up or down.
                track = new PlayerTrack { StillSince = now, LastPos = target.transform.position };
                Vector3 fwd = target.transform.forward;
                fwd.y = 0f;
                track.Travel = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                s_tracks[id] = track;
            }
            // The first call in a frame does the update; later calls in the same frame return the
            // cached result.
            if (track.Frame == Time.frameCount)
                return track;
            track.Frame = Time.frameCount;

            Vector3 pos = target.transform.position;
            Vector3 step = pos - track.LastPos;
            step.y = 0f;
            track.LastPos = pos;
            // A horizontal jump of more than 8 m in one frame is treated as a teleport. Both
            // histories are cleared and the jump is not counted as speed.
            if (step.magnitude > 8f)
            {
                // teleported - the old trail leads nowhere
                track.Trail.Clear();
                track.Steps.Clear();
                step = Vector3.zero;
            }
            // The 1 ms floor keeps the division finite. The displacement then becomes a velocity.
            float dt = Mathf.Max(Time.deltaTime, 0.001f);
            step /= dt;
            // Exponential smoothing. At 60 fps the blend factor is about 0.133, so speed closes
            // roughly 13% of the gap each frame.
            track.Speed = Mathf.Lerp(track.Speed, step.magnitude, Mathf.Clamp01(dt * 8f));
            if (track.Speed > 0.6f)
            {
                // MovingSince is restamped only when the player had been still for over 1 s before
                // this movement.
                if (now - track.StillSince > 1f)
                    track.MovingSince = now;
                track.StillSince = now;
                // The heading turns gradually toward the velocity, about 4% of the way per frame
                // at 60 fps, so spots do not swing on every sidestep.
                Vector3 dir = Vector3.Slerp(track.Travel, step.sqrMagnitude > 0.0001f ? step.normalized : track.Travel, Mathf.Clamp01(dt * 2.5f));
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.0001f)
                    track.Travel = dir.normalized;
            }
            if (track.Steps.Count == 0 || Vector3.Distance(pos, track.Steps[track.Steps.Count - 1]) > 0.35f)
            {
                track.Steps.Add(pos);
                // When the oldest step is dropped, every companion following this player has its
                // PathIdx lowered by one so it still points at the same position.
                if (track.Steps.Count > 400)
                {
                    track.Steps.RemoveAt(0);
                    foreach (State s in s_states.Values)
                        if (s.TargetId == id && s.PathIdx > 0)
                            s.PathIdx--;
                }
            }
            if (track.Trail.Count == 0 || Flat(pos, track.Trail[track.Trail.Count - 1]) > 0.75f)
            {
                track.Trail.Add(pos);
                if (track.Trail.Count > 40)
                    track.Trail.RemoveAt(0);
            }
            if (now >= track.NextIndoorCheck)
            {
                track.NextIndoorCheck = now + 0.5f;
                Player player = target.GetComponent<Player>();
                // Only the local player is tested for shelter; any other player is treated as
                // outdoors.
                track.Indoors = player != null && player == Player.m_localPlayer && player.InShelter();
            }
            return track;
        }

        /// <summary>
        /// Returns false when the target is not a player or when the update threw; true means this
        /// logic drove the companion this frame.
        /// </summary>
        public static bool Update(CompanionAI ai, GameObject target, float dt)
        {
            if (ai == null || target == null || target.GetComponent<Player>() == null)
                return false;
            try
            {
                UpdateInner(ai, target, dt);
                return true;
            }
            catch (Exception e)
            {
                if (CompanionsPlugin.Log != null && Time.time >= s_nextErr)
                {
                    s_nextErr = Time.time + 30f;
                    CompanionsPlugin.Log.LogWarning("[Follow] " + e.Message);
                }
                return false;
            }
        }

        static void UpdateInner(CompanionAI ai, GameObject target, float dt)
        {
            float now = Time.time;
            State st = Get(ai);
            PlayerTrack track = Track(target);
            Player who = target.GetComponent<Player>();

            Character me = ai.GetComponent<Character>();
            Vector3 me2 = ai.transform.position;
            Vector3 pp = target.transform.position;
            float maxD = MaxDist(track);

            CompanionSetup cs = ai.GetComponent<CompanionSetup>();
            bool wander = cs == null || cs.GetWander();
            // Horizontal distance normally, but full 3D distance once the heights differ by more
            // than 3 m. For example, 4 m below and 3 m across gives 5.
            float sep = Mathf.Abs(me2.y - pp.y) > 3f ? Vector3.Distance(me2, pp) : Flat(me2, pp);
            int id = target.GetInstanceID();
            // Counts as a level change when the heights differ by more than 2.5 m and neither the
            // companion nor the player is swimming.
            bool stairs = Mathf.Abs(me2.y - pp.y) > 2.5f && !me.IsSwimming() && !who.IsSwimming();
            bool climbing = RENVOLOR_Mover.OnTheWayUp(ai);
            // After a gap of more than 0.5 s or a new target, state is rebuilt. The Moving latch
            // starts true only if the companion is already beyond the follow radius.
            if (now - st.LastUpdate > 0.5f || st.TargetId != id)
            {
                st.HasSpot = false;
                st.Moving = sep > maxD;
                st.HasIdle = false;
                st.IdleMoving = false;
                st.Regrouped = false;
                st.UnloadAsked = false;
                st.GoingToChair = false;
                st.Chair = null;
                st.SettleDelay = UnityEngine.Random.Range(5f, 10f);
            }
            st.LastUpdate = now;
            st.TargetId = id;

            // Already taken a seat - hold it; Tick decides when to get up.
            if (st.SitChair || st.SitFloor)
            {
                ai.StopMoving();
                if (st.SitChair)
                    Pin(ai, st);
                return;
            }

            // The footstep path takes priority over spot following whenever it applies.
            if (WalkPlayerPath(ai, st, track, me, me2, pp, now, dt, stairs))
                return;

            float standing = now - track.StillSince;

            // The player moved within the last second: chase a spot or trail point, and cancel any
            // idle, regroup or chair walk in progress.
            if (standing < 1f)
            {
                // You just moved on
                st.Regrouped = false;
                st.UnloadAsked = false;
                st.HasIdle = false;
                st.IdleMoving = false;
                if (st.GoingToChair)
                    ReleaseChair(st);
                // Because && binds tighter than ||, a spot is re-picked when there is none, or
                // when its timer is due and the companion either wanders or is in trail mode. A
                // non-wandering companion keeps its spot until the check below fails.
                if (!st.HasSpot || now >= st.NextPick && (wander || st.Trail))
                    PickSpot(ai, st, track, pp, maxD, false, 0f);
                else if (now >= st.NextCheck)
                {
                    // Can I still see the spot?
                    st.NextCheck = now + 1f;
                    // Once a second, trail mode always tries for a real spot again; otherwise the
                    // spot is re-picked if its ground or the player's sight of it is lost.
                    Vector3 g;
                    if (st.Trail || !Ground(SpotXZ(st, track, pp), pp, out g) || !Los(pp, g))
                        PickSpot(ai, st, track, pp, maxD, false, 0f);
                    else
                        st.SpotDy = g.y - pp.y; // track the floor
                }

                Vector3 goal = Goal(ai, st, track, pp, id);
                float d = Flat(me2, goal);
                // Hurry means the player started moving under 1.5 s ago or the companion is within
                // 2.5 m and not swimming. It blocks starting to move for distance reasons, but a
                // level change or climbing starts movement regardless.
                bool hurry = now - track.MovingSince < 1.5f || sep < 2.5f && !me.IsSwimming();
                if (!st.Moving && ((!hurry && (d > (track.Indoors ? 2.5f : 4f) || sep > maxD || me.IsSwimming()) || stairs) || climbing))
                    st.Moving = true;
                if (st.Moving)
                {
                    // The companion aims past its spot along the player's heading, by the player's
                    // speed clamped to 1.5–8 m; at speed 5 that is 5 m ahead. In trail mode it
                    // aims at the trail point itself.
                    Vector3 to = st.Trail ? goal : goal + track.Travel * Mathf.Max(1.5f, Mathf.Min(track.Speed, 8f));
                    int pace = Pace(who, d, sep, maxD);
                    // Drops one pace when the companion is within 2 m of its spot and more than
                    // 0.5 m ahead of it along the player's heading, so it does not overrun.
                    if (!st.Trail && d < 2f && Vector3.Dot(me2 - goal, track.Travel) > 0.5f && pace > 1)
                        pace--;
                    RENVOLOR_Mover.Go(ai, dt, to, 0.3f, true, "Follow", pace);
                    // Switches to the player's trail when the route is only partial, when the
                    // route swim reported exceeds 1, or when the route is over 1.8 times the
                    // straight distance plus 8 m (10 m straight means over 26 m of route). Each
                    // switch holds the trail for 4–6 s before a spot is tried again.
                    if (!st.Trail && RENVOLOR_Mover.RoutePartial(ai) && sep > 3f)
                    {
                        st.Trail = true;
                        st.NextPick = now + 4f;
                        st.NextCheck = now + 4f;
                    }
                    if (!st.Trail && !who.IsSwimming() && !me.IsSwimming() && RENVOLOR_Mover.RouteSwim(ai) > 1f)
                    {
                        st.Trail = true;
                        st.NextPick = now + 6f;
                        st.NextCheck = now + 6f;
                    }
                    if (!st.Trail && sep > 3f && RENVOLOR_Mover.RouteLength(ai) > Flat(me2, to) * 1.8f + 8f)
                    {
                        st.Trail = true;
                        st.NextPick = now + 6f;
                        st.NextCheck = now + 6f;
                    }
                    if (RENVOLOR_Mover.GaveUp(ai))
                        ai.RENVOLOR_FollowFallback(target, dt);
                }
                else
                    ai.StopMoving();
                ai.RENVOLOR_SetCrouch(who.IsCrouching());
                return;
            }

            ai.RENVOLOR_SetCrouch(who.IsCrouching());

            // The player stands still, but the companion is out of range, swimming, on another
            // level or climbing. It catches up to a spot capped at 0.6 of the radius and re-picks
            // one if the current radius exceeds 0.7 of the radius.
            if (sep > maxD || me.IsSwimming() || stairs || climbing)
            {
                if (!st.HasSpot || st.Radius > maxD * 0.7f)
                    PickSpot(ai, st, track, pp, maxD, false, maxD * 0.6f);
                Vector3 to = Goal(ai, st, track, pp, id);
                st.Moving = true;
                st.HasIdle = false;
                st.IdleMoving = false;
                // Pace 3 when more than 6 m beyond the follow radius, otherwise 2.
                RENVOLOR_Mover.Go(ai, dt, to, 1f, true, "Follow", sep > maxD + 6f ? 3 : 2);
                if (RENVOLOR_Mover.GaveUp(ai))
                {
                    // If the mover gives up, the fallback is used only when the companion is truly
                    // out of range or swimming; a level-change case just stops.
                    if (sep > maxD || me.IsSwimming())
                        ai.RENVOLOR_FollowFallback(target, dt);
                    else
                        ai.StopMoving();
                }
                return;
            }
            // Switching to idle anchors the companion where it stands; the first idle action comes
            // 3–6 s later.
            if (st.Moving || !st.HasIdle)
            {
                st.Moving = false;
                ai.StopMoving();
                st.HasIdle = true;
                st.IdleAnchor = me2;
                st.IdleMoving = false;
                st.NextIdle = now + UnityEngine.Random.Range(3f, 6f);
            }

            // Idle: regroup, settle in, wander slightly, or stand still.
            if (ModConfig.FollowRegroup != null && ModConfig.FollowRegroup.Value && !st.Regrouped && standing >= ModConfig.FollowRegroupTime.Value)
            {
                st.Regrouped = true;
                PickSpot(ai, st, track, pp, maxD, true, 0f);
                st.IdleGoal = Goal(ai, st, track, pp, id);
                st.IdleAnchor = st.IdleGoal;
                st.IdleMoving = true;
                Dbg(me.m_name + " regrouping after " + standing.ToString("F0") + "s");
            }

            // Indoors, after SettleDelay seconds of standing, the companion tries to sit; Settle
            // returns true when it took control this frame.
            if (track.Indoors && !st.IdleMoving && ModConfig.FollowSitIndoors != null && ModConfig.FollowSitIndoors.Value && standing >= st.SettleDelay && me.IsOnGround() && !me.IsSwimming() && Settle(ai, st, me, pp, maxD, dt, now))
                return;

            if (!wander && !st.IdleMoving)
            {
                ai.StopMoving();
                return;
            }
            // An idle walk is slow (pace 1, 0.6 m tolerance). On arrival or give-up the companion
            // faces the player's head height and waits 6–14 s.
            if (st.IdleMoving)
            {
                bool arrived = RENVOLOR_Mover.Go(ai, dt, st.IdleGoal, 0.6f, false, "Follow", 1);
                if (arrived || RENVOLOR_Mover.GaveUp(ai))
                {
                    st.IdleMoving = false;
                    st.NextIdle = now + UnityEngine.Random.Range(6f, 14f);
                    RENVOLOR_Mover.Release(ai);
                    ai.LookAtPoint(pp + Vector3.up * 1.5f);
                }
                return;
            }

            // Standing by the player - turn to them now and then
            ai.StopMoving();
            // Every 6–14 s there is a 65% chance to step to a point within 1 m (indoors) or 2 m of
            // the anchor; otherwise the companion just looks at the player.
            if (now >= st.NextIdle)
            {
                st.NextIdle = now + UnityEngine.Random.Range(6f, 14f);
                Vector3 spot;
                if (UnityEngine.Random.value >= 0.35f && IdlePoint(ai, st, pp, maxD, track.Indoors ? 1f : 2f, id, out spot))
                {
                    st.IdleGoal = spot;
                    st.IdleMoving = true;
                }
                else
                    ai.LookAtPoint(pp + Vector3.up * 1.5f);
            }
        }

        /// With the player on another level, walk the player's own recorded
        /// footsteps instead of the pathfinder's route.
        static bool WalkPlayerPath(CompanionAI ai, State st, PlayerTrack track, Character me, Vector3 at, Vector3 pp, float now, float dt, bool offLevel)
        {
            List<Vector3> steps = track.Steps;
            // Once on the path, the companion stays in path mode until it is within 1.2 m of the
            // player's height, a lower bar than the 2.5 m that starts it.
            if (st.OnPath && !me.IsSwimming() && Mathf.Abs(at.y - pp.y) > 1.2f)
                offLevel = true;
            // Path mode is left when the levels match, the companion swims, fewer than 3 steps
            // exist, or the newest step is over 1.5 m from the player's current height.
            if (!offLevel || me.IsSwimming() || steps.Count < 3 || Mathf.Abs(steps[steps.Count - 1].y - pp.y) > 1.5f)
            {
                if (st.OnPath)
                    EndPath(st, "");
                return false;
            }

            if (!st.OnPath)
            {
                // A path is started only after the cooldown, and only when the mover's own route
                // is partial, has given up or is on the way up, and not on a ladder chain.
                if (now < st.NoPathUntil)
                    return false;
                if (!RENVOLOR_Mover.RoutePartial(ai) && !RENVOLOR_Mover.GaveUp(ai) && !RENVOLOR_Mover.OnTheWayUp(ai))
                    return false;
                if (RENVOLOR_Mover.OnLadderChain(ai))
                    return false;

                // Searches newest-first, skipping the newest step, for a step on the companion's
                // level within 1.5 m. Failing that, it takes the newest step on its level within
                // 12 m.
                int start = -1;
                float startD = 0f;
                for (int i = steps.Count - 2; i >= 0; i--)
                {
                    if (Mathf.Abs(steps[i].y - at.y) <= 0.5f && Flat(at, steps[i]) <= 1.5f)
                    {
                        start = i;
                        startD = Flat(at, steps[i]);
                        break;
                    }
                }
                if (start < 0)
                {
                    for (int i = steps.Count - 2; i >= 0; i--)
                    {
                        if (Mathf.Abs(steps[i].y - at.y) > 0.5f)
                            continue;
                        float d = Flat(at, steps[i]);
                        if (d > 12f)
                            continue;
                        start = i;
                        startD = d;
                        break;
                    }
                }
                if (start < 0)
                {
                    if (now >= st.NextPathLog)
                    {
                        st.NextPathLog = now + 15f;
                        Dbg(me.m_name + " can't follow your path: none of your last " + steps.Count.ToString() + " steps is on its level within 12 m (came by portal, or the path is older than that)");
                    }
                    return false;
                }
                st.OnPath = true;
                st.PathIdx = start;
                st.PathProgressAt = now;
                // A start step more than 1 m away is first reached with the mover's pathfinding
                // before steering step by step.
                st.PathApproach = startD > 1f;
                RENVOLOR_Mover.Release(ai);
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Follow] " + me.m_name + " is " + Mathf.Abs(pp.y - at.y).ToString("F1") + "m " + (pp.y > at.y ? "below" : "above") + " you - following your path (" + (steps.Count - start).ToString() + " steps, starting " + startD.ToString("F1") + "m away)");
            }

            // Steps can shrink when old entries are dropped, so the index is kept in range.
            if (st.PathIdx >= steps.Count)
                st.PathIdx = steps.Count - 1;

            if (st.PathApproach)
            {
                Vector3 first = steps[st.PathIdx];
                if (Flat(at, first) < 0.6f && Mathf.Abs(at.y - first.y) < 1f)
                {
                    st.PathApproach = false;
                    st.PathProgressAt = now;
                    RENVOLOR_Mover.Release(ai);
                }
                else
                {
                    RENVOLOR_Mover.Go(ai, dt, first, 0.4f, true, "Follow", 2);
                    // The approach is abandoned if the mover gives up or 15 s pass without
                    // reaching the first step; path mode then waits 10 s.
                    if (RENVOLOR_Mover.GaveUp(ai) || now - st.PathProgressAt > 15f)
                    {
                        EndPath(st, "couldn't get to where your path starts");
                        st.NoPathUntil = now + 10f;
                        RENVOLOR_Mover.Release(ai);
                        return false;
                    }
                    return true;
                }
            }

            // Advances past each step the companion stands on (within 0.5 m, and not more than 1 m
            // below it).
            while (st.PathIdx < steps.Count - 1 && Flat(at, steps[st.PathIdx]) < 0.5f && at.y > steps[st.PathIdx].y - 1f)
            {
                st.PathIdx++;
                st.PathProgressAt = now;
            }
            // Scans up to 10 steps ahead, farthest first, so a companion that cut a corner jumps
            // to the latest step it is already on.
            for (int i = Mathf.Min(st.PathIdx + 10, steps.Count - 1); i > st.PathIdx; i--)
            {
                if (Flat(at, steps[i]) < 0.6f && Mathf.Abs(at.y - steps[i].y) < 0.8f)
                {
                    st.PathIdx = i;
                    st.PathProgressAt = now;
                    break;
                }
            }

            Vector3 next = steps[st.PathIdx];
            // If the current step is over 2.5 m above the grounded companion, it has fallen off
            // the path.
            if (at.y < next.y - 2.5f && me.IsOnGround())
            {
                EndPath(st, "fell off your path");
                st.NoPathUntil = now + 3f;
                return false;
            }
            // Six seconds without reaching a new step ends the path with a 15 s cooldown.
            if (now - st.PathProgressAt > 6f)
            {
                EndPath(st, "stuck on your path at " + next.ToString("F1"));
                st.NoPathUntil = now + 15f;
                return false;
            }

            Vector3 dir = next - at;
            dir.y = 0f;
            // Within 0.2 m of the step (0.04 squared), the direction toward the following step is
            // used instead, so the heading does not flip.
            if (dir.sqrMagnitude < 0.04f && st.PathIdx < steps.Count - 1)
            {
                dir = steps[st.PathIdx + 1] - next;
                dir.y = 0f;
            }
            if (dir.sqrMagnitude < 0.0001f)
                dir = ai.transform.forward;
            dir.Normalize();

            // Before heading down, a ray 0.7 m ahead checks for ground no farther below than the
            // safe drop reported by CompanionFallDamagePatch.SafeDrop.
            if (me.IsOnGround() && next.y < at.y - 1f)
            {
                float drop = CompanionFallDamagePatch.SafeDrop(me, 0.3f);
                if (!Physics.Raycast(at + dir * 0.7f + Vector3.up * 1f, Vector3.down, 1f + drop, GroundMask()))
                {
                    ai.StopMoving();
                    EndPath(st, "you went down a drop of more than " + drop.ToString("F1") + "m there - too far for me");
                    st.NoPathUntil = now + 15f;
                    return false;
                }
            }

            // Path walking steers the body directly, not through the mover: face the step and run
            // toward it.
            ai.transform.rotation = Quaternion.LookRotation(dir);
            me.SetWalk(false);
            ai.MoveTowards(dir, false);

            // Jumps at most once a second, only toward a step over 0.6 m higher and after over 1 s
            // without progress. The jump is skipped when the ground 0.6 m ahead already rises more
            // than 0.5 m above the step.
            if (next.y > at.y + 0.6f && me.IsOnGround() && now >= st.PathJumpAt && now - st.PathProgressAt > 1f)
            {
                RaycastHit hit;
                Vector3 ahead = at + dir * 0.6f;
                bool tooHigh = Physics.Raycast(new Vector3(ahead.x, at.y + 2.5f, ahead.z), Vector3.down, out hit, 3f, GroundMask()) && hit.point.y > next.y + 0.5f;
                if (!tooHigh)
                    me.Jump(false);
                st.PathJumpAt = now + 1f;
            }

            if (now >= st.NextPathLog)
            {
                st.NextPathLog = now + 3f;
                Dbg(me.m_name + " on your path: step " + st.PathIdx.ToString() + "/" + (steps.Count - 1).ToString() + " at " + next.ToString("F1") + ", me " + at.ToString("F1"));
            }
            return true;
        }

        /// <summary>
        /// An empty reason ends the path silently.
        /// </summary>
        static void EndPath(State st, string why)
        {
            st.OnPath = false;
            st.PathApproach = false;
            if (why.Length > 0 && CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogInfo("[Follow] stopped following your path: " + why);
        }

        /// <summary>
        /// Returns a pace level of 1–3 for RENVOLOR_Mover.Go. It is 3 when far behind; otherwise it
        /// matches the player's gait (run 3, crouch or walk 1, else 2) plus one if the spot is over
        /// 3 m away, so a walking player with the spot 5 m off gives 2.
        /// </summary>
        static int Pace(Player p, float dSpot, float distP, float maxD)
        {
            if (distP > maxD + 4f || dSpot > 8f)
                return 3;
            int pace = p.IsRunning() ? 3 : (p.IsCrouching() || p.GetWalk() ? 1 : 2);
            if (dSpot > 3f && pace < 3)
                pace++;
            return pace;
        }

        static Vector3 SpotXZ(State st, PlayerTrack track, Vector3 pp)
        {
            // Rotates the player's heading by Angle about the vertical and scales it by Radius.
            // With heading +z, Angle 90 and Radius 3, the spot is 3 m to the player's +x side.
            Vector3 spot = pp + Quaternion.Euler(0f, st.Angle, 0f) * track.Travel * st.Radius;
            spot.y = pp.y + st.SpotDy;
            return spot;
        }

        static Vector3 Goal(CompanionAI ai, State st, PlayerTrack track, Vector3 pp, int targetId)
        {
            // Trail-mode companions queue behind the player: rank 0 at 2 m of trail, rank 1 at 3.5
            // m, and so on.
            if (st.Trail)
                return TrailPoint(track, pp, 2f + Rank(ai, targetId) * 1.5f);
            st.Spot = SpotXZ(st, track, pp);
            return st.Spot;
        }

        /// <summary>
        /// Anywhere gives a full circle. Otherwise, on a random side: 15% at 20–60°, 30% at 60–100°
        /// and 55% at 100–170° from the heading, so the spot is never within 20° straight ahead.
        /// </summary>
        static float RandomAngle(bool anywhere)
        {
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            if (anywhere)
                return UnityEngine.Random.Range(0f, 360f);
            float roll = UnityEngine.Random.value;
            if (roll < 0.15f)
                return side * UnityEngine.Random.Range(20f, 60f);
            if (roll < 0.45f)
                return side * UnityEngine.Random.Range(60f, 100f);
            return side * UnityEngine.Random.Range(100f, 170f);
        }

        static bool PickSpot(CompanionAI ai, State st, PlayerTrack track, Vector3 pp, float maxD, bool regroup, float maxRadius)
        {
            float now = Time.time;
            float minR, maxR;
            // Regroup uses 1.5–2.5 m indoors or 2–4 m outdoors. Otherwise the band is minR up to
            // 0.7 of the follow radius, for example 3–7 m outdoors with radius 10.
            if (regroup)
            {
                minR = track.Indoors ? 1.5f : 2f;
                maxR = track.Indoors ? 2.5f : 4f;
            }
            else
            {
                minR = track.Indoors ? 1.5f : 3f;
                maxR = Mathf.Max(minR + 0.5f, maxD * 0.7f);
            }
            // A positive maxRadius caps the upper bound but never below minR; for example, 3–7
            // with cap 6 becomes 3–6.
            if (maxRadius > 0f)
                maxR = Mathf.Max(minR, Mathf.Min(maxR, maxRadius));
            float spacing = track.Indoors ? 1.5f : 3f;
            int targetId = st.TargetId;
            // Ten random tries; the first with walkable ground, no other companion's spot within
            // the spacing, and visible from the player wins.
            for (int i = 0; i < 10; i++)
            {
                float angle = RandomAngle(regroup);
                float radius = UnityEngine.Random.Range(minR, maxR);
                Vector3 g;
                if (Ground(pp + Quaternion.Euler(0f, angle, 0f) * track.Travel * radius, pp, out g) && !Crowded(ai, targetId, g, spacing) && Los(pp, g))
                {
                    st.Angle = angle;
                    st.Radius = radius;
                    st.SpotDy = g.y - pp.y;
                    st.Spot = g;
                    st.HasSpot = true;
                    st.Trail = false;
                    st.NextPick = now + UnityEngine.Random.Range(10f, 25f);
                    st.NextCheck = now + 1f;
                    return true;
                }
            }
            // no spot free - walk in the player's trail
            st.HasSpot = true;
            st.Trail = true;
            st.NextPick = now + 3f;
            st.NextCheck = now + 1f;
            return false;
        }

        static bool Ground(Vector3 w, Vector3 pp, out Vector3 g)
        {
            g = w;
            RaycastHit hit;
            // Casts down from 2.5 m above the player's height for 6 m, so only surfaces between
            // 2.5 m above and 3.5 m below the player are found.
            if (!Physics.Raycast(new Vector3(w.x, pp.y + 2.5f, w.z), Vector3.down, out hit, 6f, GroundMask()))
                return false;
            // Rejects slopes with a normal y under 0.6 (steeper than about 53°), ground over 2.5 m
            // from the player's height, water deeper than 1 and fire.
            if (hit.normal.y < 0.6f || Mathf.Abs(hit.point.y - pp.y) > 2.5f)
                return false;
            if (RENVOLOR_Water.DepthAt(hit.point) > 1f)
                return false;
            if (RENVOLOR_Mover.InFire(hit.point))
                return false;
            g = hit.point;
            return true;
        }

        static bool Los(Vector3 from, Vector3 to)
        {
            // Sight line from the player's eye height (1.6 m) to 1 m above the point.
            return !Physics.Linecast(from + Vector3.up * 1.6f, to + Vector3.up * 1f, LosMask());
        }

        static bool Crowded(CompanionAI ai, int targetId, Vector3 g, float spacing)
        {
            int me = ai.gameObject.GetInstanceID();
            float now = Time.time;
            foreach (KeyValuePair<int, State> kv in s_states)
            {
                State other = kv.Value;
                // Only companions updated within 2 s, following the same player and holding a real
                // spot (not trail mode) block a point.
                if (kv.Key != me && other.TargetId == targetId && now - other.LastUpdate <= 2f && other.HasSpot && !other.Trail && Flat(g, other.Spot) < spacing)
                    return true;
            }
            return false;
        }

        static int Rank(CompanionAI ai, int targetId)
        {
            int me = ai.gameObject.GetInstanceID();
            int rank = 0;
            float now = Time.time;
            foreach (KeyValuePair<int, State> kv in s_states)
            {
                // Counts live trail-mode companions of the same player with a smaller instance id,
                // so each gets a different queue slot.
                if (kv.Key != me && kv.Key < me && kv.Value.TargetId == targetId && kv.Value.Trail && now - kv.Value.LastUpdate < 2f)
                    rank++;
            }
            return rank;
        }

        static Vector3 TrailPoint(PlayerTrack track, Vector3 pp, float back)
        {
            // Walks back from the player along the trail, adding segment lengths, and returns the
            // first point at least back metres away. For example, with the newest point 0.5 m off
            // and 1 m gaps, back 3.5 returns the fourth-newest point.
            float walked = 0f;
            Vector3 prev = pp;
            for (int i = track.Trail.Count - 1; i >= 0; i--)
            {
                walked += Vector3.Distance(prev, track.Trail[i]);
                prev = track.Trail[i];
                if (walked >= back)
                    return track.Trail[i];
            }
            // With no trail, the point is straight behind the player along the heading; a short
            // trail returns its oldest point.
            if (track.Trail.Count <= 0)
                return pp - track.Travel * back;
            return track.Trail[0];
        }

        static bool IdlePoint(CompanionAI ai, State st, Vector3 pp, float maxD, float range, int targetId, out Vector3 g)
        {
            g = Vector3.zero;
            // Six random points within range of the anchor. A point must be 1.2 m to the follow
            // radius from the player, clear of other spots by 1.2 m and visible from the anchor.
            for (int i = 0; i < 6; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * range;
                if (Ground(st.IdleAnchor + new Vector3(r.x, 0f, r.y), pp, out g))
                {
                    float d = Flat(g, pp);
                    if (d <= maxD && d >= 1.2f && !Crowded(ai, targetId, g, 1.2f) && Los(st.IdleAnchor, g))
                        return true;
                }
            }
            return false;
        }

        static bool Settle(CompanionAI ai, State st, Character me, Vector3 pp, float maxD, float dt, float now)
        {
            CompanionSetup cs = ai.GetComponent<CompanionSetup>();
            // Only companions whose setup reports CanWearArmor ever settle.
            if (cs == null || !cs.CanWearArmor())
                return false;

            // The first call of a stop asks the tool keeper to unload and returns false. Sitting
            // waits at least 2.5 s and until the keeper and any repair are idle.
            if (!st.UnloadAsked)
            {
                st.UnloadAsked = true;
                st.UnloadAskedAt = now;
                RENVOLOR_ToolKeeper.RequestUnload(cs);
                return false;
            }
            if (now - st.UnloadAskedAt < 2.5f || RENVOLOR_ToolKeeper.IsBusy(cs))
                return false;
            RepairController rc = ai.GetComponent<RepairController>();
            if (rc != null && rc.IsActive)
                return false;

            // Already heading for a seat
            if (st.GoingToChair)
            {
                // A chair walk is abandoned when the chair is gone or taken, 15 s have passed or
                // the mover gave up; no chair is tried again for 20 s.
                if (st.Chair == null || ChairTaken(st.Chair, ai) || now > st.ChairUntil || RENVOLOR_Mover.GaveUp(ai))
                {
                    ReleaseChair(st);
                    st.ChairFailUntil = now + 20f;
                    RENVOLOR_Mover.Release(ai);
                }
                else
                {
                    Vector3 seat = st.Chair.m_attachPoint.position;
                    // Within 1.3 m of the attach point, the companion sits.
                    if (Vector3.Distance(ai.transform.position, seat) < 1.3f)
                    {
                        SitInChair(ai, st, st.Chair, pp);
                    }
                    else
                    {
                        // Walk to it
                        RENVOLOR_Mover.Go(ai, dt, seat, 0.9f, false, "Follow", 1);
                    }
                    return true;
                }
            }
            // Searches every 3 s, within 1.5 m beyond the follow radius around the player. A newly
            // found chair returns true, and walking starts on the next call.
            if (now >= st.ChairFailUntil && now >= st.NextChairLook)
            {
                st.NextChairLook = now + 3f;
                Chair ch = FindChair(ai, pp, maxD + 1.5f);
                if (ch != null)
                {
                    st.Chair = ch;
                    st.GoingToChair = true;
                    st.ChairUntil = now + 15f;
                    Dbg(me.m_name + " heading for " + ch.m_name + " at " + RENVOLOR_Mover.Fmt(ch.m_attachPoint.position));
                    return true;
                }
            }

            // No chair - sit on the floor if close enough
            if (Flat(ai.transform.position, pp) <= maxD)
            {
                SitOnFloor(ai, st, pp);
                return true;
            }
            return false;
        }

        static bool ChairTaken(Chair ch, CompanionAI self)
        {
            // A chair counts as taken if it lacks an attach point, reports itself in use (an
            // exception there counts as free), or another companion updated within 5 s is sitting
            // in it or heading for it.
            if (ch == null || ch.m_attachPoint == null)
                return true;
            try
            {
                if (ch.IsInUse())
                    return true;
            }
            catch { }
            int me = self.gameObject.GetInstanceID();
            float now = Time.time;
            foreach (KeyValuePair<int, State> kv in s_states)
            {
                if (kv.Key == me)
                    continue;
                State st = kv.Value;
                if (st.Chair != ch)
                    continue;
                if ((!st.SitChair && !st.GoingToChair) || now - st.LastUpdate >= 5f)
                    continue;
                return true;
            }
            return false;
        }

        static Chair FindChair(CompanionAI ai, Vector3 pp, float range)
        {
            s_pieces.Clear();
            // Gathers pieces near the player and checks every Chair component on them.
            Piece.GetAllPiecesInRadius(pp, range, s_pieces);
            Vector3 at = ai.transform.position;
            Chair best = null;
            float bestD = float.MaxValue;
            for (int p = 0; p < s_pieces.Count; p++)
            {
                Piece piece = s_pieces[p];
                if (piece == null)
                    continue;
                Chair[] chairs = piece.GetComponentsInChildren<Chair>();
                for (int c = 0; c < chairs.Length; c++)
                {
                    Chair ch = chairs[c];
                    if (ch == null || ch.m_inShip || ch.m_attachPoint == null)
                        continue;
                    Vector3 seat = ch.m_attachPoint.position;
                    // Skips ship chairs and seats more than 2 m from the player's height or beyond
                    // range horizontally.
                    if (Mathf.Abs(seat.y - pp.y) > 2f || Flat(seat, pp) > range)
                        continue;
                    // somebody already in it, or another companion claimed it
                    if (ChairTaken(ch, ai))
                        continue;
                    RaycastHit hit;
                    // The player must see the seat. A hit on the chair's own piece does not count
                    // as blocking.
                    if (Physics.Linecast(pp + Vector3.up * 1.6f, seat + Vector3.up * 1.2f, out hit, LosMask()))
                    {
                        if (hit.collider.GetComponentInParent<Piece>() != piece)
                            continue;
                    }
                    // Picks the free chair nearest the companion in 3D.
                    float d = Vector3.Distance(at, seat);
                    if (d < bestD)
                    {
                        bestD = d;
                        best = ch;
                    }
                }
            }
            return best;
        }

        /// Sit in the chair: pin the body to the attach point, ignore the chair's
        /// colliders so the pinned body isn't wedged in it and flung off, and use
        /// the chair's own animation parameter.
        static void SitInChair(CompanionAI ai, State st, Chair ch, Vector3 pp)
        {
            RENVOLOR_Mover.Release(ai);
            ai.StopMoving();
            st.GoingToChair = false;
            st.SitChair = true;
            st.SitPlayerPos = pp;
            st.ChairAnim = ch.m_attachAnimation;
            Piece pc = ch.GetComponentInParent<Piece>();
            // Collects colliders from the whole piece when the chair belongs to one, otherwise
            // from the chair itself.
            st.ChairCols = pc != null ? pc.GetComponentsInChildren<Collider>() : ch.GetComponentsInChildren<Collider>();
            IgnoreChair(ai, st, true);
            Pin(ai, st);
            ZSyncAnimation za = ai.GetComponent<ZSyncAnimation>();
            if (za != null && !string.IsNullOrEmpty(st.ChairAnim))
                za.SetBool(st.ChairAnim, true);
            SetResting(ai, true);
            Dbg(ai.GetComponent<Character>().m_name + " sat down on " + ch.m_name);
        }

        /// Holds the body on the seat's attach point.
        static void Pin(CompanionAI ai, State st)
        {
            // Runs every frame while seated, from UpdateInner or Tick. Gravity stays off until
            // StandUp turns it back on.
            if (st.Chair == null || st.Chair.m_attachPoint == null)
                return;
            Transform seat = st.Chair.m_attachPoint;
            ai.transform.position = seat.position;
            ai.transform.rotation = seat.rotation;
            Rigidbody body = ai.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                body.position = seat.position;
                body.linearVelocity = Vector3.zero;
                body.useGravity = false;
            }
        }

        static void IgnoreChair(CompanionAI ai, State st, bool ignore)
        {
            // Needs the companion's CapsuleCollider. Restoring collisions also forgets the list,
            // so it is applied only once.
            Collider body = ai.GetComponent<CapsuleCollider>();
            if (body == null || st.ChairCols == null)
                return;
            for (int i = 0; i < st.ChairCols.Length; i++)
                if (st.ChairCols[i] != null)
                    Physics.IgnoreCollision(body, st.ChairCols[i], ignore);
            if (!ignore)
                st.ChairCols = null;
        }

        /// No seat about - sit down on the floor facing the player.
        static void SitOnFloor(CompanionAI ai, State st, Vector3 pp)
        {
            RENVOLOR_Mover.Release(ai);
            ai.StopMoving();
            // Faces the given point horizontally; a point under 0.1 m away leaves the rotation as
            // is.
            Vector3 face = pp - ai.transform.position;
            face.y = 0f;
            if (face.sqrMagnitude > 0.01f)
                ai.transform.rotation = Quaternion.LookRotation(face.normalized);
            st.SitFloor = true;
            st.SitPlayerPos = pp;
            ZSyncAnimation za = ai.GetComponent<ZSyncAnimation>();
            if (za != null)
            {
                za.SetTrigger("emote_sit");
                za.SetBool("emote_sit", true);
            }
            SetResting(ai, true);
            Dbg(ai.GetComponent<Character>().m_name + " sat down on the floor");
        }

        /// <summary>
        /// Sets CompanionStamina's resting flag.
        /// </summary>
        static void SetResting(CompanionAI ai, bool on)
        {
            CompanionStamina stamina = ai.GetComponent<CompanionStamina>();
            if (stamina != null)
                stamina.IsResting = on;
        }

        /// <summary>
        /// Drops only the claim; it does not move the companion or touch the mover.
        /// </summary>
        static void ReleaseChair(State st)
        {
            st.GoingToChair = false;
            st.Chair = null;
        }

        /// Where to put the body when getting up from a seat: a level, free spot
        /// beside it that isn't a fire or another piece of furniture.
        /// False = no such spot found.
        internal static bool StandSpot(Vector3 seat, Vector3 fwd, Vector3 right, out Vector3 spot)
        {
            spot = seat;
            fwd.y = 0f;
            right.y = 0f;

            // Six directions are tried, front first and straight back last, each at 0.8 m out and
            // then in 0.4 m steps up to 1.6 m.
            Vector3[] around = new Vector3[]
            {
                fwd, right, -right,
                (fwd + right).normalized, (fwd - right).normalized,
                -fwd,
            };

            int mask = GroundMask();
            for (int a = 0; a < around.Length; a++)
            {
                if (around[a].sqrMagnitude < 0.01f)
                    continue;
                for (float d = 0.8f; d <= 1.6f; d += 0.4f)
                {
                    Vector3 top = seat + around[a].normalized * d + Vector3.up * 1f;
                    RaycastHit hit;
                    // A ray from 1 m above reaches ground up to 1.5 m below the seat. The spot is
                    // rejected if steep, more than 0.3 m above the seat, a fireplace, furniture or
                    // on fire.
                    if (!Physics.Raycast(top, Vector3.down, out hit, 2.5f, mask))
                        continue;
                    if (hit.normal.y <= 0.6f)
                        continue;
                    if (hit.point.y > seat.y + 0.3f)
                        continue;
                    if (hit.collider.GetComponentInParent<Fireplace>() != null)
                        continue;
                    if (RENVOLOR_Chests.IsFurniture(hit.collider))
                        continue;
                    if (RENVOLOR_Mover.InFire(hit.point))
                        continue;

                    // not a sliver between two stools
                    if (Physics.CheckCapsule(hit.point + Vector3.up * 0.6f, hit.point + Vector3.up * 1.6f, 0.3f, mask))
                        continue;

                    // The spot is lifted 5 cm so the body is not placed inside the ground.
                    spot = hit.point + Vector3.up * 0.05f;
                    return true;
                }
            }
            spot = seat;
            return false;
        }

        /// <summary>
        /// keepAnim leaves the floor emote and the resting flag on, for when resting takes over the
        /// companion. A chair seat always has its animation cleared.
        /// </summary>
        static void StandUp(CompanionAI ai, State st, bool keepAnim, string why)
        {
            ZSyncAnimation anim = ai.GetComponent<ZSyncAnimation>();
            if (st.SitChair)
            {
                if (anim != null && !string.IsNullOrEmpty(st.ChairAnim))
                    anim.SetBool(st.ChairAnim, false);

                Rigidbody body = ai.GetComponent<Rigidbody>();
                Vector3 target = ai.transform.position;
                if (st.Chair != null && st.Chair.m_attachPoint != null)
                {
                    Transform seat = st.Chair.m_attachPoint;
                    Vector3 outside;
                    // Prefers a free spot beside the seat; failing that, the chair's own detach
                    // offset is used.
                    if (StandSpot(seat.position, seat.forward, seat.right, out outside))
                    {
                        target = outside;
                    }
                    else
                    {
                        target = seat.TransformPoint(st.Chair.m_detachOffset);
                    }
                }

                ai.transform.position = target;
                IgnoreChair(ai, st, false);

                if (body != null && !body.isKinematic)
                {
                    body.useGravity = true;
                    body.position = target;
                    body.linearVelocity = Vector3.zero;
                }
            }
            if (st.SitFloor)
            {
                // Stand up animation
                if (!keepAnim && anim != null)
                {
                    anim.SetTrigger("emote_stop");
                    anim.SetBool("emote_sit", false);
                }
            }

            // Every seat and idle flag is cleared. UnloadAsked clears too, so the next settle asks
            // for an unload again, and a new 5–10 s settle delay is rolled.
            if (!keepAnim)
                SetResting(ai, false);

            Dbg(ai.GetComponent<Character>().m_name + " got up (" + why + ")");
            st.SitChair = false;
            st.SitFloor = false;
            st.Chair = null;
            st.GoingToChair = false;
            st.IdleSeat = false;
            st.UnloadAsked = false;
            st.HasIdle = false;
            st.IdleMoving = false;
            st.SettleDelay = UnityEngine.Random.Range(5f, 10f);
        }

        /// Idle orders ask whether a chair is near - same search and the same
        /// "free" test the follow settle uses.
        internal static Chair IdleFindChair(CompanionAI ai, Vector3 center, float range)
        {
            return FindChair(ai, center, range);
        }

        /// Idle orders start walking to a chair they found, over the same walk the
        /// follow settle uses.
        internal static void IdleClaimChair(CompanionAI ai, Chair ch)
        {
            // Stamps LastUpdate because Tick drops a chair walk whose state is more than 0.5 s
            // old.
            State st = Get(ai);
            st.Chair = ch;
            st.GoingToChair = true;
            st.LastUpdate = Time.time;
        }

        /// Idle orders sit the companion straight down in a chair; the seat is
        /// held until the idle order releases it.
        internal static void IdleSit(CompanionAI ai, Chair ch)
        {
            State st = Get(ai);
            st.Chair = ch;
            st.LastUpdate = Time.time;
            // The companion's own position stands in for the player position recorded at sit-down.
            SitInChair(ai, st, ch, ai.transform.position);
            st.IdleSeat = true;
        }

        internal static void IdleSitFloor(CompanionAI ai, Vector3 face)
        {
            State st = Get(ai);
            // The given point is what the companion faces and is also recorded as SitPlayerPos.
            SitOnFloor(ai, st, face);
            st.IdleSeat = true;
        }

        /// True while seated because an idle order asked, not by follow settling.
        internal static bool IdleSeated(CompanionAI ai)
        {
            State st = Peek(ai);
            return st != null && st.IdleSeat && (st.SitChair || st.SitFloor);
        }

        internal static void IdleStand(CompanionAI ai, string why)
        {
            State st = Peek(ai);
            if (st == null)
                return;
            // Stands up only from a seat an idle order gave; otherwise only a pending chair walk
            // is dropped.
            if (st.IdleSeat && (st.SitChair || st.SitFloor))
                StandUp(ai, st, false, why);
            else if (st.GoingToChair)
                ReleaseChair(st);
            st.IdleSeat = false;
        }

        /// Seat upkeep: drops a stale walk to a chair, keeps a seated body pinned,
        /// and stands it up when something else needs the companion.
        public static void Tick(CompanionSetup cs, CompanionAI ai)
        {
            if (cs == null || ai == null)
                return;
            try
            {
                State st = Peek(ai);
                if (st == null)
                    return;
                // A chair walk whose follow updates stopped over 0.5 s ago is dropped.
                if (st.GoingToChair && Time.time - st.LastUpdate > 0.5f)
                    ReleaseChair(st);
                if (!st.SitChair && !st.SitFloor)
                    return;

                string why = null;
                bool keepAnim = false;

                // For an idle seat, only combat or sleeping or navigating rest end it. A held
                // chair refreshes LastUpdate, so Owns stays true and other companions see the
                // chair as taken.
                if (st.IdleSeat)
                {
                    // an idle order sat her down - the follow tests don't apply
                    CompanionRest resting = cs.GetComponent<CompanionRest>();
                    if (ai.IsInCombat)
                        StandUp(ai, st, false, "fight");
                    else if (resting != null && (resting.IsSleeping || resting.IsNavigating))
                        StandUp(ai, st, st.SitFloor, "resting");
                    else if (st.SitChair)
                    {
                        Pin(ai, st);
                        st.LastUpdate = Time.time;
                    }
                    return;
                }

                GameObject target = ai.GetFollowTarget();
                CompanionRest rest = cs.GetComponent<CompanionRest>();
                RepairController repair = cs.GetComponent<RepairController>();
                ZNetView nview = cs.GetComponent<ZNetView>();
                // Action mode read from the ZDO; 0, also used when no ZDO exists, does not count
                // as new orders.
                int mode = nview != null && nview.GetZDO() != null ? nview.GetZDO().GetInt(CompanionSetup.ActionModeHash, 0) : 0;

                // The first matching reason wins: rest, another target, combat, new orders, tool
                // trip, repairs, no follow update for over 1 s, then the player moving.
                if (rest != null && (rest.IsResting || rest.IsSleeping || rest.IsNavigating))
                {
                    why = "resting";
                    keepAnim = st.SitFloor;
                }
                else if (target == null || target.GetInstanceID() != st.TargetId)
                    why = "not following";
                else if (ai.IsInCombat)
                    why = "fight";
                else if (mode != 0 && !RENVOLOR_JobRules.KeepsFollow(mode))
                    why = "new orders";
                else if (RENVOLOR_ToolKeeper.IsBusy(cs))
                    why = "trip";
                else if (repair != null && repair.IsActive)
                    why = "repairs";
                else if (Time.time - st.LastUpdate > 1f)
                    why = "busy";
                else
                {
                    PlayerTrack track;
                    bool indoors = s_tracks.TryGetValue(st.TargetId, out track) && track.Indoors;
                    float away = Flat(target.transform.position, st.SitPlayerPos);
                    // The player moving off means more than 2.5 m from the sit-down spot indoors,
                    // or more than 1 m outdoors.
                    if (away > 2.5f || (!indoors && away > 1f))
                        why = "player moved";
                }

                // With no reason to get up, a chair-seated body is re-pinned here too.
                if (why != null)
                    StandUp(ai, st, keepAnim, why);
                else if (st.SitChair)
                    Pin(ai, st);
            }
            catch (Exception e)
            {
                if (CompanionsPlugin.Log != null && Time.time >= s_nextErr)
                {
                    s_nextErr = Time.time + 30f;
                    CompanionsPlugin.Log.LogWarning("[Follow] " + e.Message);
                }
            }
        }
    }
}
