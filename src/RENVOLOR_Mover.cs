using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Holds no instance data. All state lives in the static dictionaries below, keyed by the
    /// companion game object's instance id, so one copy of this logic serves every companion.
    /// </summary>
    public static class RENVOLOR_Mover
    {
        /// <summary>
        /// Everything one companion's movement remembers between frames. All times are Time.time
        /// values. "Next..." fields hold the earliest time a throttled check may run again, and
        /// "...Until" fields are deadlines after which a mode lapses. Get creates an entry lazily,
        /// and nothing here ever removes it.
        /// </summary>
        private class MoveState
        {
            /// <summary>
            /// Name of the system driving the current Go. A different tag makes GoInner treat the
            /// call as a new target, and Reset keeps a ladder in progress only when the tag is
            /// unchanged.
            /// </summary>
            public string Tag = "";
            /// <summary>
            /// Goal is what the caller asked for. Dest is what Plan last routed to, which can be a
            /// detour point or the spot in front of a route door instead of the goal.
            /// </summary>
            public Vector3 Goal, Dest;
            /// <summary>
            /// Arrival radius from the last Go call, measured flat; the height check is a separate
            /// 1.5 m.
            /// </summary>
            public float Dist;
            /// <summary>
            /// Set while the companion crouches. It blocks gap and water leaps and makes stuck hops
            /// wait longer.
            /// </summary>
            public bool Quiet;
            /// <summary>
            /// Route corners from the pathfinder. When there is no route, or the companion goes
            /// straight, this holds only the single point Dest.
            /// </summary>
            public readonly List<Vector3> Path = new List<Vector3>();
            /// <summary>
            /// Index of the corner being walked to; it only moves forward between plans.
            /// </summary>
            public int Corner;
            public float NextPlan;
            /// <summary>
            /// Partial means the last plan ended short of Dest or found nothing. MainPartial keeps
            /// that result only from plans toward the real goal, not detours or doors, and it gates
            /// the ladder and climb-out searches.
            /// </summary>
            public bool PathOk, Partial, MainPartial;
            /// <summary>
            /// The smallest remaining route distance seen. Best covers the current leg and drives
            /// the progress clock. MainBest covers the route to the goal, and a drop of more than
            /// 1.5 m restarts the unstick steps.
            /// </summary>
            public float Best, MainBest;
            /// <summary>
            /// Last time the remaining distance improved by the required margin; NoProgressTime is
            /// measured from it.
            /// </summary>
            public float ProgressTime;
            /// <summary>
            /// Together with Anchor: when and where the companion last moved more than 0.6 m. Idle
            /// time is now minus AnchorTime.
            /// </summary>
            public float AnchorTime;
            public Vector3 Anchor;
            /// <summary>
            /// Next step of the Unstick escalation; 99 sends it straight to giving up.
            /// </summary>
            public int UnstickStep;
            /// <summary>
            /// Number of full escalation rounds through step 4 since the route last improved by
            /// more than 1.5 m.
            /// </summary>
            public int Passes;
            /// <summary>
            /// A short scripted move. While now is before StepUntil, GoInner steers along StepDir
            /// (running if StepRun is set) and skips everything else.
            /// </summary>
            public float StepUntil;
            public Vector3 StepDir;
            public bool StepRun;
            /// <summary>
            /// A temporary waypoint that Plan routes to instead of the goal until it is reached or
            /// DetourUntil passes.
            /// </summary>
            public bool HasDetour;
            public Vector3 Detour;
            public float DetourUntil;
            /// <summary>
            /// Set by the last Unstick step; GoInner halts until a new target arrives or 15 s pass
            /// after GaveUpAt.
            /// </summary>
            public bool GaveUp;
            public float GaveUpAt;
            /// <summary>
            /// Time of the last Go call. Queries compare against it to tell whether some system is
            /// driving the companion right now.
            /// </summary>
            public float LastGo;
            /// <summary>
            /// Earliest time for the next periodic debug line from Log and from some of Plan's
            /// messages.
            /// </summary>
            public float NextLog;
            public float NextDoorSearch;
            public float NextDoorPeek;
            /// <summary>
            /// Throttles for leaps, water scans, straight-line refusal logs and small hops.
            /// NoDirectUntil blocks straight-line mode for a while after it dead-ended.
            /// </summary>
            public float NextJump, NextWaterPeek, NextLineLog, NextHop, NoDirectUntil;
            /// <summary>
            /// A closed door that Plan chose to walk to and open, with the spot in front of it that
            /// serves as Dest meanwhile.
            /// </summary>
            public Door RouteDoor;
            public Vector3 RouteDoorSpot;
            /// <summary>
            /// WaitStamina makes GoInner stand on the bank until NeedStamina is reached. TooTired
            /// is Plan's flag that the swim ahead costs more than the current stamina and no dry
            /// way exists.
            /// </summary>
            public bool WaitStamina, TooTired;
            public float NeedStamina, WaitStart, NoWaitUntil;
            /// <summary>
            /// The nearest standable spot found while swimming without a full route; it is
            /// refreshed every 0.5 s.
            /// </summary>
            public Vector3 Shore;
            public bool HasShore;
            public float NextShore, NextDive;
            /// <summary>
            /// Walking mirrors the last SetWalk value, so SetWalk is only called on a change.
            /// NewLeg asks GoInner to take the next remaining distance as the new baseline.
            /// </summary>
            public bool Walking, NewLeg;
            public float NextStartSearch;
            /// <summary>
            /// The door most recently opened from a route. For 30 s the door search skips it, so
            /// the companion does not head straight back to it.
            /// </summary>
            public Door LastRouteDoor;
            public float LastRouteDoorAt;
            public float RouteSwim; // metres I'd have to swim on the way
            /// <summary>
            /// Direction and time of the last water leap. The time starts at -99 so the first check
            /// never counts as recent.
            /// </summary>
            public Vector3 LastWaterJumpDir;
            public float LastWaterJumpAt = -99f;
            /// <summary>
            /// Hop-up attempts for this goal, capped at six in TryHopUp.
            /// </summary>
            public int HopUpTries;
            /// <summary>
            /// Going down a ladder: DescendTop is where to stand at the top, DescendUntil is when
            /// to give up.
            /// </summary>
            public bool DescendLadder;
            public float DescendUntil;
            public Vector3 DescendTop;
            /// <summary>
            /// ClimbLadder: Climb is working a ladder, not a slope. ClimbAuto: the ladder has an
            /// auto-jump ledge whose facing is known. LadderPending: still walking to the foot or
            /// to the top before the ladder part starts.
            /// </summary>
            public bool ClimbLadder, ClimbAuto, LadderPending;
            /// <summary>
            /// ClimbDir is the horizontal facing used into the ladder, and ClimbBase is the floor
            /// spot at its foot (at the bottom, for descents).
            /// </summary>
            public Vector3 ClimbDir, ClimbBase;
            /// <summary>
            /// ClimbStartY and ClimbStartAt record where the climb began; ClimbBottomY is the
            /// lowest point of the ladder's bounds.
            /// </summary>
            public float ClimbStartY, ClimbStartAt, ClimbBottomY;
            public float NextEdgeLog;
            /// <summary>
            /// ClimbVia/ClimbViaUntil hold a floor waypoint round an obstacle on the way to the
            /// foot. ClimbFootBest/ClimbFootAt track the closest approach to the foot and when it
            /// last improved.
            /// </summary>
            public float ClimbViaUntil, ClimbFootBest, ClimbFootAt;
            /// <summary>
            /// When and which way the companion faced while waiting to settle at a ladder top. A
            /// ClimbFaceAt older than ClimbStartAt means no facing was chosen for this climb yet.
            /// </summary>
            public float ClimbFaceAt;
            public Vector3 ClimbFace;
            /// <summary>
            /// The ladder chain being run, the index of the current ladder, and the hop count on
            /// it.
            /// </summary>
            public List<LadderStep> Chain;
            public int ChainIdx, ChainJumps;
            /// <summary>
            /// OnChain: RunChain owns movement. ChainDown picks RunChainDown. PendingDown says
            /// which direction PendingChain was planned for.
            /// </summary>
            public bool OnChain, ChainDown, PendingDown;
            /// <summary>
            /// Auto-jump ledges of the ladder being climbed, used to find the spot inside its
            /// trigger.
            /// </summary>
            public AutoJumpLedge[] ClimbLedges;
            /// <summary>
            /// Per-ladder clocks of a chain, reset by ChainStepReset at each new ladder: last
            /// height gain, best height, jump and push timers, and rest deadline.
            /// </summary>
            public float ChainProgressAt, ChainBestY, ChainJumpAt, ChainPushAt, ChainRestUntil;
            public float ChainFootBest, ChainFootAt, ChainViaUntil;
            /// <summary>
            /// Floor waypoints round obstacles on the way to a chain foot or a climb foot.
            /// </summary>
            public Vector3 ChainVia, ClimbVia;
            /// <summary>
            /// A planned chain that starts once the companion reaches ClimbBase (going up) or
            /// DescendTop (going down).
            /// </summary>
            public List<LadderStep> PendingChain;
            /// <summary>
            /// ClimbJumps counts jumps onto a walk-in ladder. ClimbLadderId is the id of the bottom
            /// ladder of its stack, as LadderBounds reports it.
            /// </summary>
            public int ClimbJumps, ClimbLadderId;
            /// <summary>
            /// Ladder ids already chosen for this goal, so the search does not pick the same one
            /// again until a climb finishes.
            /// </summary>
            public readonly HashSet<int> LadderClimbsTried = new HashSet<int>();
            public float NextLadderClimbSearch, NextLadderLog;
            public Ladder UseLadder;
            /// <summary>
            /// A ladder with a use interaction that the companion walks to. LadderUntil ends the
            /// attempt, and NextLadderSearch throttles TryLadder.
            /// </summary>
            public float LadderUntil, NextLadderSearch;
            /// <summary>
            /// Last spot where a full route to the goal was found while standing on dry ground.
            /// Climb targets prefer it when it is higher, and Rescue returns the companion to it.
            /// </summary>
            public Vector3 GoodPos;
            public float GoodAt;
            public bool HasGood;
            /// <summary>
            /// Climb-out and ladder-climb clocks. ClimbTop is the target point, and ClimbTried
            /// lists the climb-out tops already used, so FindClimb skips anything within 3 m of
            /// them.
            /// </summary>
            public float ClimbUntil, ClimbBestY, ClimbProgressAt, NextClimbJump, ClimbRestUntil;
            public Vector3 ClimbTop;
            public int ClimbTries;
            public readonly List<Vector3> ClimbTried = new List<Vector3>();
            /// <summary>
            /// Per ladder id, x counts climbs and y holds the time of the first one;
            /// NoteLadderClimb reads it.
            /// </summary>
            public readonly Dictionary<int, Vector2> LadderUses = new Dictionary<int, Vector2>();
            /// <summary>
            /// Usable ladders already used for this goal; Reset clears it unless a ladder is still
            /// in progress.
            /// </summary>
            public readonly HashSet<Ladder> LaddersUsed = new HashSet<Ladder>();
            /// <summary>
            /// The route was replaced by a straight line to Dest that is walked with hops. Unstick
            /// turns it off at a dead end.
            /// </summary>
            public bool Direct;
            /// <summary>
            /// A doorway being crossed square-on. PassSide is the sign, along the door's forward
            /// axis, of the side the companion started on.
            /// </summary>
            public Door PassDoor;
            public float PassSide;
            /// <summary>
            /// Throttle for the doorway search in DoorwayLine.
            /// </summary>
            public float NextDoorwayCheck;
        }

        /// <summary>
        /// One MoveState per companion game object instance id. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, MoveState> s_states = new Dictionary<int, MoveState>();
        /// <summary>
        /// One door opened by a companion and when. Tick closes it once the companion is clear of
        /// it.
        /// </summary>
        private class Opened { public Door Door; public float At; }
        /// <summary>
        /// Doors each companion opened, keyed by its game object instance id.
        /// </summary>
        private static readonly Dictionary<int, List<Opened>> s_opened = new Dictionary<int, List<Opened>>();

        /// <summary>
        /// One ladder of a chain. Dir is the horizontal direction from Foot into the ladder. Foot
        /// is the floor spot to start from, and TopSpot is the landing for descents on the side
        /// opposite Foot. Bottom and Top are the bounds heights, Run is the horizontal depth from
        /// Foot to the far face, and LinedUp is set once the approach from in front is settled.
        /// </summary>
        internal class LadderStep
        {
            public Vector3 Foot, Dir, TopSpot;
            public float Bottom, Top, Run;
            public int Id;
            public bool LinedUp;
        }

        /// <summary>
        /// A finished upward chain that other climbs may reuse until Until.
        /// </summary>
        private class KnownChain { public List<LadderStep> Steps; public float Until; }

        /// <summary>
        /// Breadth-first search node for RouteDoor. Door and First index s_doors, Side is -1 or 1
        /// along the door's forward axis, Depth counts doors passed, and Len is the walked path
        /// length up to the last door.
        /// </summary>
        private class DoorNode
        {
            public int Door, Side, Depth, First;
            public Vector3 FirstSpot;
            public float Len;
        }

        /// <summary>
        /// Standing-still anchor for FollowWatch, kept apart from MoveState's own.
        /// </summary>
        private class FollowAnchor { public Vector3 Anchor; public float AnchorTime; }

        /// <summary>
        /// Shared scratch lists for path queries; each caller clears one before filling it.
        /// </summary>
        private static readonly List<Vector3> s_tmp = new List<Vector3>();
        private static readonly List<Vector3> s_tmp2 = new List<Vector3>();
        /// <summary>
        /// Filled by Piece.GetAllPiecesInRadius in RouteDoor.
        /// </summary>
        private static readonly List<Piece> s_pieces = new List<Piece>();
        /// <summary>
        /// Character query buffer for AnyCharacterIn; only the first 16 hits are seen.
        /// </summary>
        private static readonly Collider[] s_cols = new Collider[16];
        /// <summary>
        /// Door query buffer shared by the door searches, with room for 512 colliders.
        /// </summary>
        private static readonly Collider[] s_doorCols = new Collider[512];
        /// <summary>
        /// Terrain layer index. FindClimb lets terrain rise more than 1 m between its 1 m samples,
        /// but not other surfaces.
        /// </summary>
        private static readonly int s_terrainLayer = LayerMask.NameToLayer("terrain");
        /// <summary>
        /// Path buffer that TryStartLadderClimb uses to check that a ladder foot can be walked to.
        /// </summary>
        private static readonly List<Vector3> s_ladderPath = new List<Vector3>();
        /// <summary>
        /// Ladder id mapped to the time until which every companion skips that ladder.
        /// </summary>
        private static readonly Dictionary<int, float> s_badLadders = new Dictionary<int, float>();
        /// <summary>
        /// Finished upward chains shared by all companions: each is kept 15 minutes after its last
        /// use, with at most 20 kept.
        /// </summary>
        private static readonly List<KnownChain> s_knownChains = new List<KnownChain>();
        /// <summary>
        /// Per-companion fire state: last log time, when standing in fire began, and the last leap
        /// out.
        /// </summary>
        private static readonly Dictionary<int, float> s_fireLog = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> s_fireSince = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> s_fireJump = new Dictionary<int, float>();
        /// <summary>
        /// Door instance id mapped to the time until which no companion tries to close that leaf
        /// again.
        /// </summary>
        private static readonly Dictionary<int, float> s_leafClosed = new Dictionary<int, float>();
        /// <summary>
        /// Candidate doors that RouteDoor collects and sorts.
        /// </summary>
        private static readonly List<Door> s_doors = new List<Door>();
        /// <summary>
        /// Idle anchors for FollowWatch, per companion instance id.
        /// </summary>
        private static readonly Dictionary<int, FollowAnchor> s_follow = new Dictionary<int, FollowAnchor>();

        /// <summary>
        /// -1 means the layer mask below has not been built yet.
        /// </summary>
        private static int s_mask = -1;

        // Anything a companion can walk or stand on - pieces, rock, terrain and vehicles.
        private static int Mask()
        {
            if (s_mask == -1)
            {
                s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain", "vehicle");
            }
            return s_mask;
        }

        /// <summary>
        /// Returns this companion's state, creating it on first use. Only GoInner calls it; the
        /// queries use Peek, so asking about a companion never creates state for it.
        /// </summary>
        private static MoveState Get(Component c)
        {
            if (c == null) return null;
            MoveState s;
            if (!s_states.TryGetValue(c.gameObject.GetInstanceID(), out s)) { s = new MoveState(); s_states[c.gameObject.GetInstanceID()] = s; }
            return s;
        }

        /// <summary>
        /// Like Get but never creates an entry: returns null for a companion that has never been
        /// driven.
        /// </summary>
        private static MoveState Peek(Component c)
        {
            if (c == null) return null;
            MoveState s;
            return s_states.TryGetValue(c.gameObject.GetInstanceID(), out s) ? s : null;
        }

        /// <summary>
        /// Debug-level log line, skipped when the plugin logger is missing.
        /// </summary>
        private static void Dbg(string msg)
        {
            if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug(msg);
        }

        /// <summary>
        /// Formats a position with one decimal, for example (12.3, 4.0, -7.5).
        /// </summary>
        public static string Fmt(Vector3 v)
        {
            return "(" + v.x.ToString("F1") + ", " + v.y.ToString("F1") + ", " + v.z.ToString("F1") + ")";
        }

        /// <summary>
        /// Horizontal distance that ignores height: from (0,0,0) to (3,10,4) it is 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>
        /// True while Go ran within the last 0.3 s, which means this mover is driving the companion
        /// right now.
        /// </summary>
        public static bool OwnsMovement(Component c)
        {
            MoveState s = Peek(c);
            return s != null && Time.time - s.LastGo < 0.3f;
        }

        /// <summary>
        /// True after Unstick's last step. It is cleared by a fresh target, by the 15 s retry or by
        /// Release.
        /// </summary>
        public static bool GaveUp(CompanionAI ai)
        {
            MoveState s = Peek(ai);
            return s != null && s.GaveUp;
        }

        /// <summary>
        /// Reports a partial route only while Go is live and no detour is running, because during a
        /// detour Partial describes the detour leg, not the route to the goal.
        /// </summary>
        public static bool RoutePartial(CompanionAI ai)
        {
            MoveState s = Peek(ai);
            return s != null && Time.time - s.LastGo < 0.5f && s.Partial && !s.HasDetour;
        }

        /// <summary>
        /// Swim distance setting from config; 20 when the config entry is missing.
        /// </summary>
        public static float JobSwim()
        {
            return ModConfig.JobSwim == null ? 20f : ModConfig.JobSwim.Value;
        }

        /// <summary>
        /// Metres of water on the current route as Plan measured it, or 0 when Go is not live.
        /// </summary>
        public static float RouteSwim(CompanionAI ai)
        {
            MoveState s = Peek(ai);
            return s != null && Time.time - s.LastGo < 0.5f ? s.RouteSwim : 0f;
        }

        /// <summary>
        /// Remaining distance along the current route, or 0 when Go is not live or no route was
        /// found.
        /// </summary>
        public static float RouteLength(CompanionAI ai)
        {
            MoveState s = Peek(ai);
            return s != null && Time.time - s.LastGo < 0.5f && s.PathOk && s.Path.Count > 0
                ? Remaining(s, ai.transform.position) : 0f;
        }

        /// <summary>
        /// True while Go is live (within 1 s) and any climb, pending ladder, descent, scripted step
        /// or chain is active.
        /// </summary>
        public static bool OnTheWayUp(CompanionAI ai)
        {
            MoveState s = Peek(ai);
            float now = Time.time;
            return s != null && now - s.LastGo < 1f
                && (now < s.ClimbUntil || s.LadderPending || s.DescendLadder || now < s.StepUntil || s.OnChain);
        }

        /// <summary>
        /// True while a ladder chain is running and Go ran within the last second.
        /// </summary>
        public static bool OnLadderChain(CompanionAI ai)
        {
            MoveState s = Peek(ai);
            return s != null && s.OnChain && Time.time - s.LastGo < 1f;
        }

        /// <summary>
        /// True unless the companion gave up or has not got closer for 10 s.
        /// </summary>
        public static bool Progressing(CompanionAI ai)
        {
            MoveState s = Peek(ai);
            float secs = 10f;
            return s != null && !s.GaveUp && Time.time - s.ProgressTime < secs;
        }

        /// <summary>
        /// Reports 11 s once given up and 0 otherwise; it does not measure actual stuck time.
        /// </summary>
        public static float StuckSeconds(CompanionAI ai)
        {
            return GaveUp(ai) ? 11f : 0f;
        }

        /// <summary>
        /// True while Go is live, the companion has not given up, and it got closer within the last
        /// 10 s.
        /// </summary>
        public static bool KeepAlive(Component c)
        {
            MoveState s = Peek(c);
            return s != null && !s.GaveUp && Time.time - s.LastGo < 0.5f && Time.time - s.ProgressTime < 10f;
        }

        /// <summary>
        /// Stops driving the companion. Setting LastGo to 0 makes every liveness window expire, and
        /// the next Go counts as a fresh target because more than 2 s have passed. Walk mode is
        /// turned off if this mover set it.
        /// </summary>
        public static void Release(CompanionAI ai)
        {
            MoveState s = Peek(ai);
            if (s == null) return;
            s.LastGo = 0;
            s.GaveUp = false;
            s.Path.Clear();
            s.HasDetour = false;
            s.RouteDoor = null;
            Character c = ai.GetComponent<Character>();
            if (c != null && s.Walking) { c.SetWalk(false); s.Walking = false; }
        }

        // Call every fixed frame while a system wants a companion somewhere; the system then
        // does nothing about movement. Returns true once they are there.
        public static bool Go(CompanionAI ai, float dt, Vector3 goal, float dist, bool allowRun, string tag)
        {
            // Same as the overload below with automatic speed.
            return Go(ai, dt, goal, dist, allowRun, tag, SpeedAuto);
        }

        // speed: 0 = auto, 1 = walk, 2 = jog, 3 = run.
        public static bool Go(CompanionAI ai, float dt, Vector3 goal, float dist, bool allowRun, string tag, int speed)
        {
            // Any exception inside GoInner is caught and logged as a warning at most once per 30
            // s. That limit is shared with Tick through s_nextErr, and the frame then reports not
            // arrived.
            if (ai == null) return false;
            try { return GoInner(ai, goal, dist, allowRun, tag ?? "", speed); }
            catch (Exception e)
            {
                if (CompanionsPlugin.Log != null && Time.time >= s_nextErr) { s_nextErr = Time.time + 30; CompanionsPlugin.Log.LogWarning("[Move] " + e.Message); }
                return false;
            }
        }
        private static float s_nextErr;
        /// <summary>
        /// GoInner calls Unstick after 2.5 s standing still or 8 s without getting closer.
        /// </summary>
        public const float StillTime = 2.5f, NoProgressTime = 8f;
        // Go()'s speed values.
        public const int SpeedAuto = 0, SpeedWalk = 1, SpeedJog = 2, SpeedRun = 3;
        /// <summary>
        /// Tag for following. A moving follow target does not restart the stuck clocks, time
        /// without getting closer is ignored, and no route door is searched for.
        /// </summary>
        public const string FollowTag = "Follow";
        /// <summary>
        /// Set once per GoInner call before AdvanceCorner, so corner skipping can ignore height
        /// differences while swimming.
        /// </summary>
        private static bool s_swimming;
        /// <summary>
        /// Climb-out tries per goal, the largest rise one climb-out aims for, and jumps allowed
        /// onto a walk-in ladder.
        /// </summary>
        private const int ClimbMaxTries = 3;
        private const float ClimbMaxRise = 10f;
        private const int LadderJumpTries = 4;
        /// <summary>
        /// Reason HopLine last refused a straight line, or null; Plan puts it in its log.
        /// </summary>
        private static string s_hopWhy;

        /// <summary>
        /// One frame of movement. Order matters: first bookkeeping of a new or moved goal and the
        /// progress clocks, then modes that take over the whole frame (ladder chain, climb,
        /// descent, scripted step, fire, stamina wait, ladders), then doors, and finally steering
        /// toward the next corner with leaps, edge stops and hops. Unstick runs when the clocks run
        /// out. Returns true only when the companion is within dist flat and 1.5 m in height of the
        /// goal.
        /// </summary>
        private static bool GoInner(CompanionAI ai, Vector3 goal, float dist, bool allowRun, string tag, int speed)
        {
            float now = Time.time;
            MoveState s = Get(ai);
            Character c = ai.GetComponent<Character>();
            Vector3 pos = ai.transform.position;
            // New target only when it genuinely moved.
            float move = Vector3.Distance(goal, s.Goal);
            // A goal counts as new when it moved more than 4 m, when Go was not called for 2 s, or
            // when the tag changed. For example, a follow target that moves 3 m per call keeps the
            // current route and clocks.
            bool fresh = move > 4f || now - s.LastGo > 2f || s.Tag != tag;
            if (s.GaveUp && now - s.GaveUpAt > 15f) fresh = true; // waited long enough - another try
            if (fresh) Reset(s, goal, pos, now, tag);
            else if (now - s.LastGo > 0.5f || (move > 1.5f && tag != FollowTag))
            {
                // It stopped trying meanwhile - that's rest, not a cause to give up on a stuck one.
                s.AnchorTime = now; s.Anchor = pos;
                // Best is cleared so that the next remaining distance becomes the new baseline. A
                // gap in calls or a moved goal is not counted as a failure to get closer, and
                // StepUntil = 0 cancels any scripted step.
                s.ProgressTime = now; s.Best = float.MaxValue; s.StepUntil = 0;
                if (move > 1.5f)
                {
                    // ...and a new target is worth a fresh look at the route too, not just the stuck work.
                    s.MainBest = float.MaxValue; s.UnstickStep = 0; s.Passes = 0; s.GaveUp = false;
                }
            }
            else if (move > 1.5f && !s.HasDetour && s.RouteDoor == null)
            {
                // The goal moved between 1.5 and 4 m while the companion is on its main route:
                // replan this frame.
                s.NextPlan = 0;
            }
            else if (!s.HasDetour && s.RouteDoor == null
                && Vector3.Distance(goal, s.Dest) > 1.5f && s.NextPlan > now + 0.7f)
            {
                // The goal has drifted more than 1.5 m from the planned Dest: bring the next
                // replan forward to within 0.3 s instead of waiting out the up to 1 s that Plan
                // set.
                s.NextPlan = Mathf.Min(s.NextPlan, now + 0.3f);
            }
            s.LastGo = now;
            s.Goal = goal;
            s.Dist = dist;
            CompanionStamina st = ai.GetComponent<CompanionStamina>();
            // Crouching companions count as quiet for the rest of this frame.
            s.Quiet = st != null && st.IsCrouching;

            // Arrived. For example, with dist 2, a companion 1.8 m away flat and 1 m below the
            // goal is there, so it halts and true is returned.
            if (Flat(pos, goal) <= dist && Mathf.Abs(pos.y - goal.y) <= 1.5f)
            {
                Halt(ai, c, s);
                return true;
            }
            if (s.GaveUp)
            {
                Halt(ai, c, s);
                return false;
            }
            // With no Character, or in the middle of an attack, nothing moves this frame but the
            // state is kept.
            if (c == null || c.InAttack()) return false;
            // Plan runs when its time is due or there is nothing to follow, and also as soon as
            // another step sets NextPlan to 0.
            if (now >= s.NextPlan || s.Path.Count == 0) Plan(ai, c, s, pos, now);
            s_swimming = c.IsSwimming();
            AdvanceCorner(s, pos);

            // Progress = getting closer to the goal via the route, not distance travelled.
            float remain = Remaining(s, pos);
            // A new leg starts its own baseline, so a longer leg after a detour does not look like
            // lost progress.
            if (s.NewLeg) { s.NewLeg = false; s.Best = remain; }
            // Only an improvement of more than 0.75 m counts. For example, with Best 20 a remain
            // of 19.3 resets the progress clock, but 19.5 does not.
            if (remain < s.Best - 0.75f) { s.Best = remain; s.ProgressTime = now; }
            if (!s.HasDetour && s.RouteDoor == null && remain < s.MainBest - 1.5f)
            {
                s.MainBest = remain; s.UnstickStep = 0; s.Passes = 0;
            }
            // Anchor = standing still - any movement clearly beyond step jitter resets it.
            if (Vector3.Distance(pos, s.Anchor) > 0.6f) { s.Anchor = pos; s.AnchorTime = now; }
            // Periodic debug line, at most every 3 s.
            Log(s, pos, remain, now, c);
            // A ladder chain owns the frame. If RunChain ends it, movement continues below within
            // this same frame.
            if (s.OnChain)
            {
                RunChain(ai, c, s, pos, now, tag);
                if (s.OnChain) return false;
            }
            // A climb (ladder or slope) owns the frame until ClimbUntil.
            if (now < s.ClimbUntil)
            {
                Climb(ai, c, s, pos, now, tag);
                return false;
            }
            // Descend only starts once the companion stands at the top (LadderPending cleared). If
            // DescendUntil passes first, that ladder is marked bad for 300 s and normal walking
            // resumes.
            if (s.DescendLadder && !s.LadderPending)
            {
                if (now < s.DescendUntil)
                {
                    Descend(ai, c, s, pos, now, tag);
                    return false;
                }
                // Ladder itself is the problem here.
                MarkBadLadder(s.ClimbLadderId, now, 300);
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] couldn't get down the ladder (got to " + Fmt(pos) + ")");
                s.DescendLadder = false;
            }
            // Scripted steps from hops, leaps and sidesteps run uninterrupted until they expire.
            if (now < s.StepUntil) { Steer(ai, c, s, s.StepDir, s.StepRun, false); return false; }
            // Standing in fire overrides everything below, because EscapeFire returns true
            // whenever the companion is on fire ground.
            if (EscapeFire(ai)) return false;
            // Waiting on a bank for stamina ends when enough is regained (no new wait for 30 s) or
            // after 40 s (no new wait for 60 s). Plan only asks for a wait once NoWaitUntil has
            // passed.
            if (s.WaitStamina)
            {
                if (Stamina(ai) >= s.NeedStamina)
                {
                    s.WaitStamina = false; s.TooTired = false; s.NoWaitUntil = now + 30;
                    s.NextPlan = 0; Dbg("[Move|" + tag + "] rested enough to swim across");
                }
                else if (now - s.WaitStart > 40)
                {
                    // Gave up waiting after 40 s: swims anyway. Plan cannot ask for another wait
                    // for 60 s.
                    s.WaitStamina = false; s.TooTired = false; s.NoWaitUntil = now + 60;
                    Dbg("[Move|" + tag + "] waited long enough - swimming across");
                }
                else
                {
                    Halt(ai, c, s);
                    s.ProgressTime = now; s.AnchorTime = now; // Waiting for a swim isn't stuck.
                    return false;
                }
            }
            // The cast to object also catches a ladder that Unity has destroyed, which == reports
            // as null. UseLadderNow then still runs and clears the stale reference.
            if (s.UseLadder != null || (object)s.UseLadder != null)
            {
                if (UseLadderNow(ai, c, s, pos, now, tag)) return false;
                // Didn't get on (blocked path) - the walk carries on and hunts another.
                if (s.UseLadder == null) { s.HasDetour = false; Plan(ai, c, s, pos, now); }
            }
            else if (s.MainPartial && !s.HasDetour && s.RouteDoor == null && !c.IsSwimming() && now >= s.NextLadderSearch && s.Goal.y > pos.y + 2)
            {
                // Goal more than 2 m above and the main route partial: a ladder with a use
                // interaction is preferred. TryLadder only sets a detour to it, so walking
                // continues below. Only when none is found is a walk-in ladder climb tried, and
                // only that returns early.
                if (!TryLadder(ai, s, pos, now, tag) && now >= s.NextLadderClimbSearch && TryStartLadderClimb(ai, c, s, pos, now, tag))
                {
                    return false;
                }
            }
            else if (s.MainPartial && !s.HasDetour && !s.DescendLadder && s.RouteDoor == null && !c.IsSwimming() && now >= s.NextLadderClimbSearch && s.Goal.y < pos.y - 2
                && TryLadderDown(ai, c, s, pos, now, tag))
            {
                // Goal more than 2 m below with a partial main route: TryLadderDown chose a ladder
                // down, either starting a chain or setting a walk to its top.
                return false;
            }
            if (s.LadderPending)
            {
                if (s.DescendLadder && Flat(pos, s.DescendTop) < 1 && Mathf.Abs(pos.y - s.DescendTop.y) < 1.5f)
                {
                    // Reached the top spot: the walk there ends, and the descent (or a planned
                    // chain of at least two ladders) begins.
                    s.LadderPending = false;
                    s.HasDetour = false;
                    // Clock starts at the top, not the route.
                    s.DescendUntil = now + 10f;
                    if (s.PendingChain != null && s.PendingDown && s.PendingChain.Count >= 2)
                    {
                        StartChain(s, s.PendingChain, 0, pos, now, tag, true);
                        s.PendingChain = null;
                        return false;
                    }
                    if (CompanionsPlugin.Log != null)
                        CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] at the top of the ladder - going down");
                    return false;
                }
                if (!s.DescendLadder && Flat(pos, s.ClimbBase) < 1 && Mathf.Abs(pos.y - s.ClimbBase.y) < 1.5f)
                {
                    // Reached the ladder foot: either the planned chain starts, or a single
                    // walk-in climb starts with a 20 s deadline that Climb works through.
                    s.LadderPending = false;
                    s.HasDetour = false;
                    if (s.PendingChain != null && !s.PendingDown && s.PendingChain.Count >= 2)
                    {
                        StartChain(s, s.PendingChain, 0, pos, now, tag, false);
                        s.PendingChain = null;
                        return false;
                    }
                    s.ClimbLadder = true;
                    s.ClimbStartY = pos.y;
                    s.ClimbStartAt = now;
                    s.ClimbJumps = 0;
                    s.ClimbViaUntil = 0;
                    s.ClimbFootBest = float.MaxValue;
                    s.ClimbFootAt = now;
                    s.ClimbUntil = now + 20f;
                    s.ClimbBestY = pos.y;
                    s.ClimbProgressAt = now;
                    s.NextClimbJump = 0;
                    // Counts this climb; a ladder climbed four times within 120 s is set aside for
                    // 180 s.
                    NoteLadderClimb(s, now, tag);
                    if (CompanionsPlugin.Log != null)
                        CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] at the foot of the ladder - climbing");
                    return false;
                }
                // Walked (or were walked) off the route before getting to the foot - the planned
                // path beats marching back here.
                if (!s.DescendLadder && pos.y < s.ClimbBase.y - 1.5f && c.IsOnGround())
                {
                    // Dropping more than 1.5 m below the foot while on the ground means the walk
                    // to the ladder is lost, so ladder searches are reopened and the route is
                    // replanned.
                    s.LadderPending = false;
                    s.HasDetour = false;
                    s.NextLadderClimbSearch = 0;
                    s.NextPlan = 0;
                    if (CompanionsPlugin.Log != null)
                        CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] fell off on the way to the ladder (now at " + Fmt(pos) + ") - looking again");
                    Plan(ai, c, s, pos, now); // One scan, not a frame of the walk without a path.
                }
                else if (now > s.DetourUntil || !s.HasDetour)
                {
                    // The walk to the ladder timed out - give up on it, don't loop.
                    s.LadderPending = false;
                    // The walk to the ladder ran out of time, so the ladder is marked bad for 120
                    // s and the route is replanned.
                    s.HasDetour = false;
                    MarkBadLadder(s.ClimbLadderId, now, 120);
                    if (CompanionsPlugin.Log != null)
                        CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] couldn't get to the " + (s.DescendLadder ? "top of the ladder at " + Fmt(s.DescendTop) : "foot of the ladder at " + Fmt(s.ClimbBase)));
                    s.DescendLadder = false;
                    Plan(ai, c, s, pos, now);
                }
            }
            else if (s.HasDetour && s.UseLadder == null && (Flat(pos, s.Detour) < 1 || now > s.DetourUntil))
            {
                // Detour reached within 1 m flat, or its time ran out: plan toward whatever comes
                // next (route door spot or goal). A ladder detour is left alone here because
                // UseLadderNow handles it.
                s.HasDetour = false; Plan(ai, c, s, pos, now);
            }
            if (s.RouteDoor != null)
            {
                // Someone opened the route door meanwhile, so it is no longer needed and the route
                // is replanned.
                if (!DoorClosed(s.RouteDoor))
                {
                    s.RouteDoor = null; Plan(ai, c, s, pos, now);
                }
                else if (RENVOLOR_Nav.DoorDist(pos, s.RouteDoor.transform.position) <= 2.2f)
                {
                    // Within 2.2 m of the route door (by DoorDist): open it. The vector from the
                    // approach spot to the door points through the doorway, so a 5 s detour is set
                    // 1.8 m past the door on the far side. The frame ends halted so the door has
                    // time to swing.
                    Vector3 wp = s.RouteDoor.transform.position;
                    Vector3 side = wp - s.RouteDoorSpot;
                    side.y = 0;
                    OpenDoor(ai, c, s.RouteDoor, tag);
                    s.LastRouteDoor = s.RouteDoor;
                    s.LastRouteDoorAt = now;
                    if (side.sqrMagnitude > 0.01f)
                    {
                        // Carry through to the route spot.
                        s.HasDetour = true;
                        s.Detour = wp + side.normalized * 1.8f;
                        s.DetourUntil = now + 5;
                    }
                    s.RouteDoor = null;
                    s.NextPlan = 0;
                    Halt(ai, c, s);
                    return false;
                }
            }
            Vector3 corner = NextCorner(s, pos);
            {
                // Swimming without a full route: head for the shore spot FindShore picks,
                // refreshed every 0.5 s.
                if ((c.IsSwimming()) && (!s.PathOk || s.Partial))
                {
                    if (now >= s.NextShore)
                    {
                        s.NextShore = now + 0.5f;
                        s.HasShore = FindShore(c, pos, goal, out s.Shore);
                    }
                    if (s.HasShore)
                    {
                        corner = s.Shore;
                    }
                }
            }
            if (!c.IsSwimming())
            {
                // On land, a doorway on the route bends the target so the companion crosses it
                // square-on.
                corner = DoorwayLine(s, pos, corner, now, tag);
            }
            // Every 0.4 s, look up to 2.5 m toward the corner at chest height. A closed door there
            // is opened and the companion halts, looking again after 0.15 s while it stays shut.
            if (now >= s.NextDoorPeek)
            {
                s.NextDoorPeek = now + 0.4f;
                Door blk = DoorAhead(pos, corner);
                if (blk != null)
                {
                    OpenDoor(ai, c, blk, tag);
                    if (DoorClosed(blk)) s.NextDoorPeek = now + 0.15f;
                    Halt(ai, c, s);
                    return false;
                }
                // An open leaf in the way - close it.
                Door blkLeaf = OpenLeafAhead(pos, corner);
                // After more than a second standing still, any open leaf within 2 m counts, not
                // only one on the line ahead.
                if (blkLeaf == null && now - s.AnchorTime > 1) blkLeaf = OpenDoorNear(pos, 2f);
                if (blkLeaf != null)
                {
                    CloseDoor(ai, c, blkLeaf, tag);
                    s.NextDoorPeek = now + 0.15f;
                    Halt(ai, c, s);
                    return false;
                }
            }
            Vector3 dir = corner - pos;
            dir.y = 0;
            // Within 0.2 m of the current corner (0.04 is 0.2 squared), move on to the next one
            // unless it is the last.
            if (dir.sqrMagnitude < 0.04f && s.Corner < s.Path.Count - 1)
            {
                s.Corner++;
                corner = NextCorner(s, pos);
                dir = corner - pos;
                dir.y = 0;
            }
            if (dir.sqrMagnitude < 0.0001f)
            {
                // Nowhere left to go - the path runs out at your feet but the goal isn't there.
                Halt(ai, c, s);
                if (now - s.AnchorTime >= StillTime) Unstick(ai, c, s, pos, s.Goal, now, tag, now - s.AnchorTime, now - s.ProgressTime);
                return false;
            }
            // The direction is horizontal and unit length from here on, so the leap and jump
            // speeds below are in metres per second.
            dir.Normalize();
            // Water ahead is checked at most every 0.2 s, and only on dry ground when no leap is
            // cooling down.
            if (!c.IsSwimming() && c.IsOnGround() && now >= s.NextJump && now >= s.NextWaterPeek)
            {
                s.NextWaterPeek = now + 0.2f;
                if (TryWaterJump(ai, c, s, pos, dir, now, tag)) return false;
            }
            // Gaps are leapt only in straight-line mode, where Plan's HopLine already accepted
            // them. The scripted run for 0.6 s keeps the companion pushing forward through the
            // jump.
            if (s.Direct && !s.Quiet && !c.IsSwimming() && c.IsOnGround() && now >= s.NextJump && GapAhead(c, pos, dir))
            {
                Leap(ai, c, dir, 6.5f);
                s.NextJump = now + 1.2f;
                s.StepDir = dir; s.StepRun = true; s.StepUntil = now + 0.6f;
                Dbg("[Move|" + tag + "] jumping the gap at " + Fmt(pos + dir * 0.8f));
                return false;
            }
            if (InFire(pos + dir * 0.8f) && !InFire(goal))
            {
                // headed into fire - hop over if there's floor past it, else find a way out.
                Vector3 exitDir;
                // A hop over fire is only tried when the spot 2.5 m ahead is free of fire and has
                // floor within 1.2 m below; at most one hop per second.
                if (c.IsOnGround() && now >= s.NextHop && !InFire(pos + dir * 2.5f) && !DropAhead(pos, dir, 2.5f, 1.2f))
                {
                    s.NextHop = now + 1;
                    ai.transform.rotation = Quaternion.LookRotation(dir);
                    c.Jump(false);
                    Rigidbody rb = ai.GetComponent<Rigidbody>();
                    if (rb != null) { Vector3 v = rb.linearVelocity; v.x = dir.x * 6; v.z = dir.z * 6; rb.linearVelocity = v; }
                    s.StepDir = dir; s.StepRun = true; s.StepUntil = now + 0.6f;
                    Dbg("[Move|" + tag + "] jumping over a fire at " + Fmt(pos + dir * 1.2f));
                    return false;
                }
                // Otherwise steer along the first nearby direction FireExit finds free of fire and
                // drops; if none, the direction stays as it was.
                if (FireExit(pos, dir, out exitDir)) dir = exitDir;
            }
            // Never walk off a cliff - stop at the edge.
            float edge;
            // Edges are checked 0.7 m ahead only on dry ground. A companion standing at an edge
            // long enough gets the Unstick escalation.
            if (!c.IsSwimming() && c.IsOnGround() && LedgeAhead(pos, dir, 0.7f, out edge))
            {
                Halt(ai, c, s);
                if (now >= s.NextEdgeLog) { s.NextEdgeLog = now + 5; Dbg("[Move|" + tag + "] stopping at the edge at " + Fmt(pos + dir * 0.7f) + " (" + edge.ToString("F1") + "m down)"); }
                if (now - s.AnchorTime >= StillTime) Unstick(ai, c, s, pos, s.Goal, now, tag, now - s.AnchorTime, now - s.ProgressTime);
                return false;
            }
            // Pace: run only when running is allowed and more than WorkRunDistance (default 25 m)
            // remains, walk within 2.5 m of the end. The speed argument overrides this. For
            // example, with 30 m left and allowRun, auto speed runs, SpeedJog neither runs nor
            // walks, and SpeedRun runs regardless of distance.
            float runAt = ModConfig.WorkRunDistance == null ? 25f : ModConfig.WorkRunDistance.Value;
            bool run = allowRun && runAt > 0 && remain > runAt;
            bool walk = remain < 2.5f;
            if (speed == SpeedWalk)
            {
                run = false;
                walk = true;
            }
            else if (speed == SpeedJog)
            {
                run = false;
                walk = false;
            }
            else if (speed == SpeedRun)
            {
                run = allowRun;
                walk = false;
            }

            Steer(ai, c, s, dir, run, walk);
            // Small steps in the way are hopped with a 4 m/s push. Straight-line mode hops at
            // once, quiet companions wait 1.5 s standing still, and others wait 0.5 s. The next
            // hop waits 0.6 s.
            if (now >= s.NextHop && c.IsOnGround() && !c.InAttack() && !c.IsSwimming())
            {
                if ((s.Quiet ? now - s.AnchorTime > 1.5f : s.Direct || now - s.AnchorTime > 0.5f)
                    && StepAhead(pos, dir))
                {
                    s.NextHop = now + 0.6f;
                    ai.transform.rotation = Quaternion.LookRotation(dir);
                    c.Jump(false);
                    Rigidbody rb = ai.GetComponent<Rigidbody>();
                    if (rb != null) { Vector3 v = rb.linearVelocity; v.x = dir.x * 4; v.z = dir.z * 4; rb.linearVelocity = v; }
                }
            }
            float idle = now - s.AnchorTime;
            float noProgress = now - s.ProgressTime;
            if (tag == FollowTag)
            {
                noProgress = 0; // Only stuck-counts while standing still - not while walking to a spot that keeps moving.
            }
            // Unstick gets the current corner as its target, not the goal, so side steps and hops
            // are relative to the way the route leads.
            if (idle >= StillTime || noProgress >= NoProgressTime) Unstick(ai, c, s, pos, corner, now, tag, idle, noProgress);
            return false;
        }

        // New target (or a new leg): fresh clocks, best-effort path to where we're going.
        private static void Reset(MoveState s, Vector3 goal, Vector3 pos, float now, string tag)
        {
            // A ladder already under way survives a new goal that still needs it.
            bool useLive = s.UseLadder != null && s.Tag == tag && now <= s.LadderUntil && goal.y > pos.y + 1.5f;
            // Each "live" flag keeps one ladder mode through the reset only for the same tag and
            // only while the new goal still lies in that mode's direction: more than 1.5 m above
            // for climbs, below for descents. A pending walk must also still be within its
            // deadline. Everything else ends below.
            bool climbLive = s.ClimbLadder && s.Tag == tag && now < s.ClimbUntil && goal.y > pos.y + 1.5f;
            bool pendLive = s.LadderPending && s.Tag == tag && now <= s.DetourUntil
                && (s.DescendLadder ? goal.y < pos.y - 1.5f : goal.y > pos.y + 1.5f);
            bool descLive = s.DescendLadder && s.Tag == tag && (pendLive || now < s.DescendUntil) && goal.y < pos.y - 1;
            bool chainLive = s.OnChain && s.Tag == tag
                && (s.ChainDown ? goal.y < pos.y - 1 : goal.y > pos.y + 1);
            // Saved before the wholesale clear so that a surviving mode can be restored
            // afterwards.
            float savDescUntil = s.DescendUntil;
            Vector3 savDescTop = s.DescendTop;
            float savClimbUntil = s.ClimbUntil;
            float savBestY = s.ClimbBestY, savProg = s.ClimbProgressAt, savStartY = s.ClimbStartY;
            float savStartAt = s.ClimbStartAt, savBottom = s.ClimbBottomY, savDetour = s.DetourUntil;
            Vector3 savTop = s.ClimbTop, savDir = s.ClimbDir, savBase = s.ClimbBase;
            bool savAuto = s.ClimbAuto;
            int savId = s.ClimbLadderId;
            Ladder savUseLadder = s.UseLadder;
            float savLadderUntil = s.LadderUntil;

            // Clears the route, the clocks and every escalation counter. Passes, MainBest,
            // ClimbTries and HopUpTries start over, so a new goal gets the whole unstick sequence
            // again.
            s.Goal = goal;
            s.Dest = goal;
            s.Tag = tag;
            s.Path.Clear();
            s.Corner = 0;
            s.NextPlan = 0;
            s.PathOk = false;
            s.Partial = false;
            s.Best = float.MaxValue;
            s.ProgressTime = now;
            s.AnchorTime = now;
            s.Anchor = pos;
            s.UnstickStep = 0;
            s.StepUntil = 0;
            s.HasDetour = false;
            s.GaveUp = false;
            s.RouteDoor = null;
            s.WaitStamina = false;
            s.PassDoor = null;
            s.TooTired = false;
            s.MainBest = float.MaxValue;
            s.Passes = 0;
            s.HasShore = false;
            s.NextShore = 0;
            s.NextDoorSearch = 0;
            s.NextLog = now + 1;
            s.NextStartSearch = 0;
            s.ClimbUntil = 0;
            s.ClimbTries = 0;
            s.ClimbTried.Clear();
            s.ClimbRestUntil = 0;
            s.Direct = false;
            s.UseLadder = null;
            s.LadderUntil = 0;
            s.NextLadderSearch = 0;
            s.ClimbLadder = false;
            s.NextLadderClimbSearch = 0;
            s.LadderClimbsTried.Clear();
            s.HopUpTries = 0;
            s.LadderPending = false;
            // A chain survives only while the new goal is still in its direction. A pending chain
            // survives only with its pending walk.
            if (!chainLive) s.OnChain = false;
            if (!pendLive) s.PendingChain = null;
            // The climb geometry is needed both by an active climb and by a walk still on its way
            // to the foot or top.
            if (climbLive || pendLive)
            {
                s.ClimbTop = savTop;
                s.ClimbDir = savDir;
                s.ClimbBase = savBase;
                s.ClimbAuto = savAuto;
                s.ClimbLadderId = savId;
                s.ClimbStartY = savStartY;
                s.ClimbStartAt = savStartAt;
                s.ClimbBottomY = savBottom;
            }
            if (climbLive)
            {
                s.ClimbLadder = true;
                s.ClimbUntil = savClimbUntil;
                s.ClimbBestY = savBestY;
                s.ClimbProgressAt = savProg;
            }
            // Descent is cleared first and restored only when live; a pending descent counts as
            // live.
            s.DescendLadder = false;
            s.DescendUntil = 0;
            if (descLive)
            {
                s.DescendLadder = true;
                s.DescendUntil = savDescUntil;
                s.DescendTop = savDescTop;
                s.ClimbBase = savBase;
                s.ClimbDir = savDir;
                s.ClimbLadderId = savId;
            }
            // A pending walk gets its detour back, aimed at the top for a descent or at the foot
            // for a climb, with its original deadline.
            if (pendLive)
            {
                s.LadderPending = true;
                s.HasDetour = true;
                s.Detour = s.DescendLadder ? savDescTop : savBase;
                s.DetourUntil = savDetour;
            }
            // A usable ladder still within LadderUntil keeps its detour. Otherwise the list of
            // used ladders is cleared so the new goal may use them again.
            if (useLive)
            {
                s.UseLadder = savUseLadder;
                s.LadderUntil = savLadderUntil;
                s.HasDetour = true;
                s.Detour = savUseLadder.transform.position;
                s.DetourUntil = savLadderUntil;
            }
            else s.LaddersUsed.Clear();
        }

        // The goal is well above us: walk to a nearby usable ladder whose top gets us closer and use it.
        private static bool TryLadder(CompanionAI ai, MoveState s, Vector3 pos, float now, string tag)
        {
            // Throttled to every 2 s, and skipped when a ladder is already chosen or the goal is
            // less than 1.5 m up.
            s.NextLadderSearch = now + 2;
            if (s.UseLadder != null || s.Goal.y < pos.y + 1.5f) return false;
            Ladder best = null;
            float bestScore = float.MaxValue;
            float goalDist = Vector3.Distance(pos, s.Goal);
            // Scans every Ladder in the scene; the throttle above limits how often this happens.
            Ladder[] all = UnityEngine.Object.FindObjectsByType<Ladder>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                Ladder lad = all[i];
                if (lad == null || lad.m_targetPos == null || s.LaddersUsed.Contains(lad)) continue;
                Vector3 from = lad.transform.position;
                Vector3 topPos = lad.m_targetPos.position;
                // A candidate must start within 25 m flat and 3 m in height of the companion, and
                // its top must be at least 1.5 m higher.
                if (Flat(pos, from) > 25 || Mathf.Abs(from.y - pos.y) > 3 || topPos.y < pos.y + 1.5f) continue;
                float past = Vector3.Distance(topPos, s.Goal);
                if (past > goalDist - 2) continue; // Its top has to get us closer to the goal.
                // Score is the walk to the ladder plus the distance from its top to the goal. For
                // example, 10 m away with a top 5 m from the goal scores 15, and the lowest score
                // wins.
                float score = Vector3.Distance(pos, from) + past;
                if (score < bestScore) { bestScore = score; best = lad; }
            }
            if (best == null) return false;
            // Only sets a 20 s detour to the ladder. UseLadderNow triggers it once the companion
            // is within use distance.
            s.UseLadder = best;
            s.LadderUntil = now + 20;
            s.HasDetour = true;
            s.Detour = best.transform.position;
            s.DetourUntil = s.LadderUntil;
            s.NextPlan = 0;
            s.StepUntil = 0;
            s.ClimbUntil = 0;
            if (CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] " + (s.Goal.y - pos.y).ToString("F1") + "m below where it needs to be - going up the ladder at " + Fmt(best.transform.position));
            return true;
        }

        // Walks up to the ladder gameobject and triggers its "Use Ladder" interaction -
        // the game handles getting onto it and climbing.
        private static bool UseLadderNow(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            // A missing or expired ladder is dropped, and the caller replans.
            Ladder lad = s.UseLadder;
            if (lad == null || now > s.LadderUntil)
            {
                if (s.UseLadder != null || (object)s.UseLadder != null) Dbg("[Move|" + tag + "] couldn't get to the ladder");
                s.UseLadder = null;
                return false;
            }
            // Must be within the ladder's use distance, less 0.1 m, before interacting.
            if (Vector3.Distance(pos, lad.transform.position) >= lad.m_useDistance - 0.1f) return false;
            Humanoid h = c as Humanoid;
            if (h == null) { s.UseLadder = null; return false; }
            // The ladder's own interaction moves the companion; LaddersUsed stops the same ladder
            // being chosen again for this goal.
            lad.Interact(h, false, false);
            s.LaddersUsed.Add(lad);
            s.UseLadder = null;
            s.HasDetour = false;
            s.NextPlan = 0;
            // The position changes in one jump, so the route, progress baselines and idle anchor
            // are all restarted from the new spot.
            s.Path.Clear();
            s.UnstickStep = 0;
            s.Passes = 0;
            s.MainBest = float.MaxValue;
            s.Best = float.MaxValue;
            s.ProgressTime = now;
            s.AnchorTime = now;
            s.Anchor = ai.transform.position;
            if (CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] went up the ladder to " + Fmt(ai.transform.position));
            return true;
        }

        /// <summary>
        /// Stops movement and turns off walk mode if this mover had turned it on.
        /// </summary>
        private static void Halt(CompanionAI ai, Character c, MoveState s)
        {
            ai.StopMoving();
            if (c != null && s.Walking) { c.SetWalk(false); s.Walking = false; }
        }

        // Track run/walk transitions explicitly.
        private static void Steer(CompanionAI ai, Character c, MoveState s, Vector3 dir, bool run, bool walk)
        {
            // SetWalk is called only when the wanted mode changes. A walking companion never runs.
            if (walk != s.Walking) { c.SetWalk(walk); s.Walking = walk; }
            ai.MoveTowards(dir, run && !walk);
        }

        // ---------------------------------------------------------------- planning

        private static void Plan(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now)
        {
            // The next regular replan is in 1 s, and the route is rebuilt from scratch.
            s.NextPlan = now + 1;
            s.Path.Clear();
            s.Corner = 0;
            // Route to the detour if there is one, else to the spot in front of a route door, else
            // to the goal.
            Vector3 dest = s.HasDetour ? s.Detour : s.RouteDoor != null ? s.RouteDoorSpot : s.Goal;
            // Dest moved by more than 1.5 m, so this is a new leg: the progress clock restarts and
            // GoInner rebases Best.
            if (Vector3.Distance(dest, s.Dest) > 1.5f) { s.NewLeg = true; s.ProgressTime = now; }
            s.Dest = dest;
            s.RouteSwim = 0;
            // No route at all: follow a single point straight at Dest and mark it partial. For the
            // main route this also sets MainPartial, which opens the ladder and climb searches.
            if (!GetPath(pos, dest, s.Path, RENVOLOR_CompanionNavMesh.AgentOrHumanoid, false) || s.Path.Count == 0)
            {
                s.PathOk = false; s.Partial = true; s.Path.Clear(); s.Path.Add(dest);
                if (!s.HasDetour && s.RouteDoor == null) s.MainPartial = true;
                // From the main route, on land, at most every 2 s: look one or two steps away for
                // a spot that does have a route, and make it a 3 s detour.
                bool findStart = !s.HasDetour && s.RouteDoor == null && !c.IsSwimming() && now >= s.NextStartSearch;
                if (findStart)
                {
                    s.NextStartSearch = now + 2;
                    Vector3 startAt;
                    if (FindRouteStart(pos, dest, out startAt))
                    {
                        s.HasDetour = true;
                        s.Detour = startAt;
                        s.DetourUntil = now + 3;
                        s.Path.Clear();
                        s.Path.Add(startAt);
                        Dbg("[Move|" + s.Tag + "] no route from " + Fmt(pos) + " - stepping to " + Fmt(startAt) + " to find one");
                    }
                }
            }
            else
            {
                // A route counts as full only when it ends within 1.5 m flat and 2.2 m in height
                // of Dest. For example, ending 1 m away but 3 m below is partial.
                s.PathOk = true;
                Vector3 end = s.Path[s.Path.Count - 1];
                s.Partial = Flat(end, dest) > 1.5f || Mathf.Abs(end.y - dest.y) > 2.2f;
                if (!s.HasDetour && s.RouteDoor == null)
                {
                    s.MainPartial = s.Partial;
                    // Remembers this spot as a good one for climbs and Rescue, but only when the
                    // main route is full and the companion is on the ground, not swimming.
                    if (!s.Partial && c.IsOnGround() && !c.IsSwimming()) { s.GoodPos = pos; s.GoodAt = now; s.HasGood = true; }
                }
                s.TooTired = false;
                // The route may cross water - see how much and whether a dry way round is worth it.
                if (!c.IsSwimming())
                {
                    // How much of the route is water, measured before deciding whether to walk
                    // round.
                    float swim = RENVOLOR_Water.SwimMeters(c, pos, s.Path, 60f);
                    s.RouteSwim = swim;
                    if (swim > 0.5f)
                    {
                        s_tmp.Clear();
                        float wetLen = PathLength(pos, s.Path);
                        // A dry route must reach the destination fully to be worth comparing.
                        if (GetPath(pos, dest, s_tmp, Pathfinding.AgentType.HumanoidAvoidWater, true))
                        {
                            float dryLen = PathLength(pos, s_tmp);
                            float extra = ModConfig.DryDetour == null ? 30f : ModConfig.DryDetour.Value;
                            // The dry way is taken when it is at most 1.5 times the wet length
                            // plus DryDetour (default 30). For example, a 40 m wet route accepts a
                            // dry way of up to 90 m.
                            if (dryLen <= wetLen * 1.5f + extra)
                            {
                                s.Path.Clear();
                                s.Path.AddRange(s_tmp);
                                s.Partial = false;
                                swim = 0;
                                s.RouteSwim = 0;
                                if (now >= s.NextLog)
                                    Dbg("[Move|" + s.Tag + "] going round the water (" + dryLen.ToString("F0") + "m) instead of swimming (" + wetLen.ToString("F0") + "m)");
                            }
                            else if (now >= s.NextLog)
                            {
                                Dbg("[Move|" + s.Tag + "] swimming: the dry way is " + dryLen.ToString("F0") + "m against " + wetLen.ToString("F0") + "m");
                            }
                        }
                    }
                    if (swim > 0.5f)
                    {
                        // Stamina needed is the swim cost times 1.25 plus 5, capped at 90% of
                        // maximum. For example, a cost of 40 needs 55, but with a maximum of 50 it
                        // needs 45.
                        float need = RENVOLOR_Water.SwimStamina(c, swim) * 1.25f + 5;
                        // Never ask for more than it can hold.
                        float maxStam = MaxStamina(ai);
                        if (maxStam > 0) need = Mathf.Min(need, maxStam * 0.9f);
                        // Too tired to swim now: a dry way round is taken even if much longer.
                        // Without one, TooTired makes TryWaterJump stop at the bank to wait.
                        if (now >= s.NoWaitUntil && Stamina(ai) < need)
                        {
                            s_tmp.Clear();
                            if (GetPath(pos, dest, s_tmp, Pathfinding.AgentType.HumanoidAvoidWater, true))
                            {
                                s.Path.Clear();
                                s.Path.AddRange(s_tmp);
                                s.Partial = false;
                                if (now >= s.NextLog)
                                    Dbg("[Move|" + s.Tag + "] too tired to swim " + swim.ToString("F0") + "m - going around the water");
                            }
                            else
                            {
                                // No dry way round - wait on the bank, then swim anyway.
                                s.TooTired = true;
                                s.NeedStamina = need;
                            }
                        }
                    }
                }
            }
            // Straight-line mode is decided afresh on every plan, only for the main route on land
            // and after NoDirectUntil.
            bool wasDirect = s.Direct;
            s.Direct = false;
            if (!s.HasDetour && s.RouteDoor == null && !c.IsSwimming() && now >= s.NoDirectUntil)
            {
                float straight = Vector3.Distance(pos, dest), steps = Remaining(s, pos);
                int hops = 0;
                s_hopWhy = null;
                // Walk round only when the detour is clearly worse in metres, not when there's any extra at all.
                bool detourMuch = s.Partial || steps > straight * 1.6f + 6;
                // The line is only tested within 25 m. Between 2 m longer and much longer, the
                // straight way is taken only if it has at least one hop (checked below).
                bool line = straight < 25 && (detourMuch || steps > straight + 2) && HopLine(pos, dest, out hops, c);
                if (!line && straight < 25 && detourMuch && s_hopWhy != null && now >= s.NextLineLog)
                {
                    // Say why the straight way was refused.
                    s.NextLineLog = now + 15;
                    Dbg("[Move|" + s.Tag + "] taking the " + steps.ToString("F0") + "m way round, not straight (" + straight.ToString("F0") + "m): " + s_hopWhy);
                }
                // Replaces the route with the single point Dest. The route now counts as full, and
                // swimming stops counting.
                if (line && (detourMuch || hops > 0))
                {
                    if (!wasDirect)
                        Dbg("[Move|" + s.Tag + "] going straight to " + Fmt(dest) + " (" + hops + " step(s) to hop) instead of "
                            + (s.Partial ? "no route" : "a " + steps.ToString("F0") + "m way round"));
                    s.Path.Clear();
                    s.Path.Add(dest);
                    s.Corner = 0;
                    s.PathOk = true;
                    s.Partial = false;
                    s.MainPartial = false;
                    s.Direct = true;
                    s.RouteSwim = 0;
                }
            }
            // Nothing reaches? Maybe it's behind a closed door - head there and open it.
            if (s.Partial && s.Tag != FollowTag && s.RouteDoor == null && !s.HasDetour && now >= s.NextDoorSearch)
            {
                s.NextDoorSearch = now + 4;
                Door skip = now - s.LastRouteDoorAt < 30 ? s.LastRouteDoor : null;
                Vector3 sp;
                Door route = RouteDoor(pos, dest, out sp, skip);
                if (route != null)
                {
                    s.RouteDoor = route;
                    s.RouteDoorSpot = sp;
                    s.NextPlan = 0;
                    if (CompanionsPlugin.Log != null)
                        Dbg("[Move|" + s.Tag + "] no way through - heading for the closed " + route.m_name + " at " + Fmt(route.transform.position));
                }
                else if (!c.IsSwimming())
                {
                    // Still nothing - a drop, gap or water might need hopping.
                    Vector3 bridge;
                    // No door either: walk to a reachable spot near the goal from which a straight
                    // hop line gets there. The deadline is 10 s plus half its distance, so 12 m
                    // gives 16 s.
                    if (FindHopBridge(pos, dest, out bridge) && Flat(pos, bridge) > 1)
                    {
                        s.HasDetour = true;
                        s.Detour = bridge;
                        s.DetourUntil = now + 10 + Flat(pos, bridge) * 0.5f;
                        s.NextPlan = 0;
                        if (CompanionsPlugin.Log != null)
                            Dbg("[Move|" + s.Tag + "] no route to " + Fmt(dest) + " - going to " + Fmt(bridge) + " to hop the rest");
                    }
                }
            }
        }

        /// <summary>
        /// Length of the polyline from 'from' through every point of path.
        /// </summary>
        private static float PathLength(Vector3 from, List<Vector3> path)
        {
            float d = 0;
            Vector3 prev = from;
            for (int i = 0; i < path.Count; i++) { d += Vector3.Distance(prev, path[i]); prev = path[i]; }
            return d;
        }

        /// <summary>
        /// Clears path first. Returns false when there is no Pathfinding instance, the query fails
        /// or it returns no points.
        /// </summary>
        private static bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, Pathfinding.AgentType agent, bool requireFull)
        {
            path.Clear();
            return Pathfinding.instance != null && Pathfinding.instance.GetPath(from, to, path, agent, requireFull, true, false) && path.Count > 0;
        }

        /// <summary>
        /// Skips every corner within 0.6 m flat and 1.6 m in height (any height while swimming),
        /// but never past the last one, so the index always stays inside the path.
        /// </summary>
        private static void AdvanceCorner(MoveState s, Vector3 pos)
        {
            while (s.Corner < s.Path.Count - 1 && Flat(pos, s.Path[s.Corner]) < 0.6f && (s_swimming || Mathf.Abs(pos.y - s.Path[s.Corner].y) < 1.6f)) s.Corner++;
        }

        /// <summary>
        /// At the last corner within 0.8 m, Dest is returned instead. When a partial route stops
        /// short, the companion then keeps walking straight at Dest.
        /// </summary>
        private static Vector3 NextCorner(MoveState s, Vector3 pos)
        {
            if (s.Path.Count == 0) return s.Dest;
            int i = Mathf.Clamp(s.Corner, 0, s.Path.Count - 1);
            if (i == s.Path.Count - 1 && Flat(pos, s.Path[i]) < 0.8f) return s.Dest;
            return s.Path[i];
        }

        /// <summary>
        /// Straight-line sum from pos through the remaining corners, plus the gap from the path end
        /// to Dest when partial. For example, 3 m and 4 m of legs with the end 2 m short gives 9.
        /// </summary>
        private static float Remaining(MoveState s, Vector3 pos)
        {
            if (s.Path.Count == 0) return Vector3.Distance(pos, s.Dest);
            float d = 0;
            Vector3 prev = pos;
            for (int i = Mathf.Clamp(s.Corner, 0, s.Path.Count - 1); i < s.Path.Count; i++)
            {
                d += Vector3.Distance(prev, s.Path[i]); prev = s.Path[i];
            }
            if (s.Partial) d += Vector3.Distance(prev, s.Dest);
            return d;
        }

        // Stuck: try the ways out one after another, one step per call.
        private static void Unstick(CompanionAI ai, Character c, MoveState s, Vector3 pos, Vector3 target, float now, string tag, float still, float noCloser)
        {
            // The reason text for logs: standing still takes priority over time without getting
            // closer.
            string why = still >= StillTime ? "standing still " + still.ToString("F0") + "s" : "no closer for " + noCloser.ToString("F0") + "s";
            // The idle anchor is reset and the progress clock set back 4 s, so the next call comes
            // after another 2.5 s standing still or 4 s more without getting closer.
            s.AnchorTime = now;
            s.Anchor = pos;
            s.ProgressTime = now - 4;
            // A dead end in straight-line mode only switches back to the planned route, and
            // straight-line mode is blocked for 20 s.
            if (s.Direct)
            {
                // Dead end - hand over to the planner for a while instead of retrying it immediately.
                s.Direct = false;
                s.NoDirectUntil = now + 20;
                s.NextPlan = 0;
                Dbg("[Move|" + tag + "] couldn't get through going straight at " + Fmt(pos) + " - taking the route");
                return;
            }
            // Post-increment: this call runs the current step and the next call runs the following
            // one.
            int step = s.UnstickStep++;
            Vector3 dir = target - pos;
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f) dir = ai.transform.forward;
            dir.Normalize();
            // Only on the first step, the targeted escapes are tried in order: use a ladder, climb
            // a walk-in ladder, hop up, go down a ladder, drop down, climb out. Any success
            // restarts the escalation at 0.
            if (step == 0 && TryLadder(ai, s, pos, now, tag)) { s.UnstickStep = 0; return; }
            if (step == 0 && TryStartLadderClimb(ai, c, s, pos, now, tag)) { s.UnstickStep = 0; return; }
            if (step == 0 && TryHopUp(ai, c, s, pos, now, tag)) { s.UnstickStep = 0; return; }
            if (step == 0 && TryLadderDown(ai, c, s, pos, now, tag)) { s.UnstickStep = 0; return; }
            if (step == 0 && TryDropDown(ai, c, s, pos, now, tag)) { s.UnstickStep = 0; return; }
            if (step == 0 && TryStartClimb(ai, c, s, pos, now, tag, why)) { s.UnstickStep = 0; return; }
            // The escalation: 0 opens or closes a door or steps back to the left, 1 hops, 2 steps
            // back to the right, 3 hops, 4 tries a side detour or hops, 5 hops and then restarts,
            // or goes on to giving up after two full rounds.
            switch (step)
            {
                case 0:
                    {
                        // A usable closed door within 2.6 m is opened, and a replan follows 0.6 s
                        // later.
                        Door near = DoorNear(pos, 2.6f);
                        if (near != null)
                        {
                            OpenDoor(ai, c, near, tag);
                            s.NextPlan = now + 0.6f;
                            break;
                        }
                        // Open leaf in the way -> close.
                        Door leaf = OpenLeafAhead(pos, target) ?? OpenDoorNear(pos, StillTime);
                        if (leaf != null)
                        {
                            CloseDoor(ai, c, leaf, tag);
                            s.NextPlan = now + 0.6f;
                            break;
                        }
                        Sidestep(ai, c, s, pos, dir, now, tag, why, true);
                    }
                    break;
                case 1:
                    Hop(ai, c, s, pos, dir, now, tag, why);
                    break;
                case 2:
                    Sidestep(ai, c, s, pos, dir, now, tag, why, false);
                    break;
                case 3:
                    Hop(ai, c, s, pos, dir, now, tag, why);
                    break;
                case 4:
                    // A third round at step 4 forces step 99, and the recursive call goes straight
                    // to giving up.
                    if (++s.Passes > 2) { s.UnstickStep = 99; Unstick(ai, c, s, pos, target, now, tag, still, noCloser); break; }
                    Vector3 det;
                    // A side detour gets 6 s, and Plan routes there on this frame's replan.
                    if (FindDetour(pos, s.Goal, dir, out det))
                    {
                        s.HasDetour = true;
                        s.Detour = det;
                        s.DetourUntil = now + 6;
                        s.NextPlan = 0;
                        Dbg("[Move|" + tag + "] stuck (" + why + ") at " + Fmt(pos) + " - trying another way via " + Fmt(det));
                        break;
                    }
                    Hop(ai, c, s, pos, dir, now, tag, why);
                    break;
                case 5:
                    Hop(ai, c, s, pos, dir, now, tag, why);
                    // After the second round (Passes of 2), step 6 is next, which gives up;
                    // otherwise the round starts again at 0.
                    s.UnstickStep = s.Passes >= 2 ? 6 : 0;
                    break;
                default:
                    // Giving up halts the companion. Rescue may then put it back on the last good
                    // spot.
                    s.GaveUp = true; s.GaveUpAt = now;
                    Halt(ai, c, s);
                    if (CompanionsPlugin.Log != null)
                        CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] couldn't get to " + Fmt(s.Goal) + " from " + Fmt(pos) + " - giving up");
                    Rescue(ai, c, s, pos, now, tag);
                    break;
            }
        }

        /// <summary>
        /// Picks a 1.2 s walking step: first back and 45° to one side, then back and 45° to the
        /// other, then straight back, each only when clear and without a drop. The last resort is
        /// straight sideways unless both sides drop, in which case it is a zero vector and the
        /// companion stands.
        /// </summary>
        private static void Sidestep(CompanionAI ai, Character c, MoveState s, Vector3 pos, Vector3 dir, float now, string tag, string why, bool leftFirst)
        {
            Vector3 back = -dir;
            Vector3 l = Quaternion.Euler(0, -45, 0) * back;
            Vector3 r = Quaternion.Euler(0, 45, 0) * back;
            Vector3 first = leftFirst ? l : r;
            Vector3 second = leftFirst ? r : l;
            Vector3 side = Quaternion.Euler(0, 90, 0) * dir;
            if (DropAhead(pos, side, 1.5f, 1.2f)) side = DropAhead(pos, -side, 1.5f, 1.2f) ? Vector3.zero : -side;
            Vector3 sd = SafeClear(pos, first) ? first : SafeClear(pos, second) ? second : SafeClear(pos, back) ? back : side;
            s.StepDir = sd;
            s.StepRun = false;
            s.StepUntil = now + 1.2f;
            Dbg("[Move|" + tag + "] stuck (" + why + ") at " + Fmt(pos) + " - stepping back to the side");
        }

        /// <summary>
        /// True while a climb deadline is running and Go is live.
        /// </summary>
        public static bool Climbing(CompanionAI ai)
        {
            MoveState s = Peek(ai);
            return s != null && Time.time < s.ClimbUntil && Time.time - s.LastGo < 0.5f;
        }

        // ---------------------------------------------------------------- ladders

        // Counts climbs of the same ladder; one that keeps bringing us back is left alone for a while.
        private static void NoteLadderClimb(MoveState s, float now, string tag)
        {
            Vector2 use; // x = climbs, y = time of the first one
            // A climb more than 120 s after the first counted one starts a fresh count. The fourth
            // climb within the window sets the ladder aside for 180 s and forgets its count.
            if (!s.LadderUses.TryGetValue(s.ClimbLadderId, out use) || now - use.y > 120f) use = new Vector2(0, now);
            use.x++;
            s.LadderUses[s.ClimbLadderId] = use;
            if (use.x >= 4)
            {
                MarkBadLadder(s.ClimbLadderId, now, 180);
                s.LadderUses.Remove(s.ClimbLadderId);
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] this ladder keeps ending up back where it started - leaving it for a few minutes");
            }
        }

        /// <summary>
        /// Id 0 means no ladder was recorded and is ignored. The mark applies to every companion.
        /// </summary>
        private static void MarkBadLadder(int id, float now, float secs)
        {
            if (id != 0) s_badLadders[id] = now + secs;
        }

        /// <summary>
        /// True while the ladder id is marked and its time has not passed.
        /// </summary>
        private static bool BadLadder(int id, float now)
        {
            float until;
            return s_badLadders.TryGetValue(id, out until) && now < until;
        }

        /// <summary>
        /// The object that counts as the ladder for a collider: its Piece if it has one. Otherwise
        /// the nearest of up to four ancestors named like a ladder or holding an auto-jump ledge,
        /// rejected if its own bounds are over 14 m tall or over 4 m wide in both x and z.
        /// </summary>
        private static GameObject LadderRoot(Collider col, out Piece piece)
        {
            piece = col.GetComponentInParent<Piece>();
            if (piece != null) return piece.gameObject;
            Transform t = col.transform;
            for (int i = 0; i < 4 && t != null; i++, t = t.parent)
            {
                if (t.name.ToLowerInvariant().Contains("ladder") || t.GetComponentInChildren<AutoJumpLedge>(true) != null)
                {
                    Bounds b;
                    if (!OwnBounds(t.gameObject, out b) || b.size.y > 14f || (b.size.x > 4f && b.size.z > 4f)) return null;
                    return t.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// A ladder is anything whose root, collider or piece name contains "ladder", or whose root
        /// holds an auto-jump ledge.
        /// </summary>
        private static bool IsLadder(GameObject root, Piece piece, Collider col)
        {
            string names = root.name + " " + (col != null ? col.gameObject.name : "") + " " + (piece != null ? piece.m_name : "");
            return names.ToLowerInvariant().Contains("ladder") || root.GetComponentInChildren<AutoJumpLedge>(true) != null;
        }

        /// <summary>
        /// Combined bounds of enabled colliders. Triggers count only when they belong to an
        /// auto-jump ledge. Returns false when there are none.
        /// </summary>
        private static bool OwnBounds(GameObject root, out Bounds b)
        {
            b = default(Bounds);
            bool any = false;
            foreach (Collider col in root.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled) continue;
                if (col.isTrigger && col.GetComponentInParent<AutoJumpLedge>() == null) continue;
                if (!any) { b = col.bounds; any = true; }
                else b.Encapsulate(col.bounds);
            }
            return any;
        }

        // Bounds of a ladder together with the ladders stacked straight above and below it;
        // id ends up as the bottom one's.
        private static Bounds LadderBounds(GameObject root, out int id)
        {
            // Starts with the root's own id and bounds. Pass 0 climbs up the stack and pass 1 goes
            // down it, each adding at most eight more ladders.
            id = root.GetInstanceID();
            Bounds all;
            if (!OwnBounds(root, out all)) return all;
            HashSet<int> seen = new HashSet<int> { id };
            for (int pass = 0; pass < 2; pass++)
            {
                Bounds cur = all;
                GameObject last = root;
                for (int n = 0; n < 8; n++)
                {
                    // Ladders are searched for within 1 m of the current top (going up) or bottom
                    // (going down), at the centre of the bounds.
                    float y = pass == 0 ? cur.max.y : cur.min.y;
                    GameObject next = null;
                    Bounds nextB = default(Bounds);
                    foreach (Collider col in Physics.OverlapSphere(new Vector3(cur.center.x, y, cur.center.z), 1f, Mask(), QueryTriggerInteraction.Collide))
                    {
                        if (col == null) continue;
                        Piece piece;
                        GameObject other = LadderRoot(col, out piece);
                        Bounds ob;
                        if (other == null || seen.Contains(other.GetInstanceID()) || !IsLadder(other, piece, col)
                            || !OwnBounds(other, out ob) || Flat(ob.center, cur.center) > 0.8f) continue;
                        // A ladder joins when its centre is within 0.8 m flat. Going up, its
                        // bottom must be between 1.5 m below and 0.8 m above the current top;
                        // going down, its top must be between 0.8 m below and 1.5 m above the
                        // current bottom.
                        bool joins = pass == 0
                            ? ob.min.y > cur.max.y - 1.5f && ob.min.y < cur.max.y + 0.8f
                            : ob.max.y < cur.min.y + 1.5f && ob.max.y > cur.min.y - 0.8f;
                        if (joins) { next = other; nextB = ob; break; }
                    }
                    if (next == null) break;
                    seen.Add(next.GetInstanceID());
                    all.Encapsulate(nextB);
                    cur = nextB;
                    last = next;
                }
                // The id becomes the bottom ladder's, so every ladder of a stack reports the same
                // id.
                if (pass == 1) id = last.GetInstanceID();
            }
            return all;
        }

        // Floor spot in front of the ladder's foot, and whether there's head room to stand there.
        private static bool LadderFoot(Bounds b, Vector3 f, out Vector3 spot, out bool room)
        {
            // half is the bounds' depth along f. For example, with f = (1,0,0) and x extent 0.5
            // the first spot is 1.2 m back from the centre, in the direction opposite f.
            float half = Mathf.Abs(f.x) * b.extents.x + Mathf.Abs(f.z) * b.extents.z;
            Vector3 bottom = new Vector3(b.center.x, b.min.y, b.center.z);
            spot = bottom - f * (half + 0.7f);
            room = true;
            RaycastHit hit;
            bool found = false;
            // Tries several distances back from the ladder and takes the first with floor within
            // 0.6 m above to 0.6 m below the ladder's bottom.
            foreach (float back in new float[] { 0.7f, 0.4f, 1f, 1.3f })
            {
                Vector3 p = bottom - f * (half + back);
                if (Physics.Raycast(new Vector3(p.x, b.min.y + 0.6f, p.z), Vector3.down, out hit, 1.2f, Mask()))
                {
                    spot = new Vector3(p.x, hit.point.y, p.z);
                    found = true;
                    break;
                }
            }
            // No floor at those distances: drop the 0.7 m spot onto whatever is up to 5 m below,
            // failing if there is nothing.
            if (!found)
            {
                if (!Physics.Raycast(spot + Vector3.up * 0.6f, Vector3.down, out hit, 5f, Mask())) return false;
                spot.y = hit.point.y;
            }
            // Checks for head room at the spot and 0.3 m toward the ladder. Any non-ladder
            // collider within 2 m above clears room.
            for (float step = 0f; step <= 0.31f && room; step += 0.3f)
            {
                foreach (RaycastHit over in Physics.RaycastAll(spot + f * step + Vector3.up * 0.3f, Vector3.up, 2f, Mask(), QueryTriggerInteraction.Ignore))
                {
                    Piece piece;
                    GameObject root = LadderRoot(over.collider, out piece);
                    if (root == null || !IsLadder(root, piece, over.collider)) { room = false; break; }
                }
            }
            return true;
        }

        /// <summary>
        /// True when floor lies under the horizontal line from a to b. Sphere casts run every 0.2 m
        /// from 0.6 m above the higher end to 1 m below the lower end, and two misses in a row
        /// fail.
        /// </summary>
        private static bool FloorAlong(Vector3 a, Vector3 b)
        {
            Vector3 dir = b - a;
            dir.y = 0;
            float len = dir.magnitude;
            if (len < 0.05f) return true;
            dir /= len;
            int misses = 0;
            for (float d = 0.2f; d <= len + 0.01f; d += 0.2f)
            {
                Vector3 p = a + dir * Mathf.Min(d, len);
                float top = Mathf.Max(a.y, b.y) + 0.6f;
                RaycastHit hit;
                if (Physics.SphereCast(new Vector3(p.x, top, p.z), 0.25f, Vector3.down, out hit, top - (Mathf.Min(a.y, b.y) - 1f), Mask())) misses = 0;
                else if (++misses >= 2) return false;
            }
            return true;
        }

        /// <summary>
        /// Searches rings of 0.6, 1.05 and 1.5 m in 16 directions for a floor spot within 0.6 m of
        /// the companion's height. It keeps the spot with the shortest two-leg walk whose legs both
        /// have floor.
        /// </summary>
        private static bool FindFloorVia(Vector3 pos, Vector3 target, out Vector3 via)
        {
            via = Vector3.zero;
            float best = float.MaxValue;
            for (float r = 0.6f; r <= 1.51f; r += 0.45f)
            {
                for (int i = 0; i < 16; i++)
                {
                    Vector3 p = pos + Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward * r;
                    RaycastHit hit;
                    if (!Physics.SphereCast(new Vector3(p.x, pos.y + 1f, p.z), 0.25f, Vector3.down, out hit, 1.8f, Mask())
                        || Mathf.Abs(hit.point.y - pos.y) > 0.6f) continue;
                    p.y = hit.point.y;
                    float len = Flat(pos, p) + Flat(p, target);
                    if (len < best && FloorAlong(pos, p) && FloorAlong(p, target)) { best = len; via = p; }
                }
            }
            return best < float.MaxValue;
        }

        private static LadderStep MakeStep(Bounds b, Vector3 foot, Vector3 dir, int id, GameObject root)
        {
            // Run is how far the far face of the bounds lies beyond the foot along dir.
            float half = Mathf.Abs(dir.x) * b.extents.x + Mathf.Abs(dir.z) * b.extents.z;
            Vector3 far = new Vector3(b.center.x, foot.y, b.center.z) + dir * half;
            float run = Vector3.Dot(new Vector3(far.x - foot.x, 0, far.z - foot.z), dir);
            Vector3 zone;
            // When the auto-jump trigger has a standable spot, the foot moves there and the run
            // shrinks by as much. The run is never less than 0.5 m.
            if (LiftZoneEdge(root != null ? root.GetComponentsInChildren<AutoJumpLedge>(true) : null, foot, dir, out zone))
            {
                run -= Vector3.Dot(new Vector3(zone.x - foot.x, 0, zone.z - foot.z), dir);
                foot = zone;
            }
            return new LadderStep { Foot = foot, Dir = dir, Bottom = b.min.y, Top = b.max.y, Run = Mathf.Max(run, 0.5f), Id = id };
        }

        // Ladders reachable one from the top of the other, up towards needY.
        private static List<LadderStep> PlanChain(GameObject first, Bounds firstB, int firstId, Vector3 firstFoot, Vector3 firstDir, float needY)
        {
            // The chain starts with the given ladder and adds up to 12 more while its top is still
            // more than 0.8 m below needY.
            List<LadderStep> chain = new List<LadderStep> { MakeStep(firstB, firstFoot, firstDir, firstId, first) };
            HashSet<int> used = new HashSet<int> { firstId };
            Bounds cur = firstB;
            Vector3 dir = firstDir;
            for (int n = 0; n < 12 && cur.max.y < needY - 0.8f; n++)
            {
                float half = Mathf.Abs(dir.x) * cur.extents.x + Mathf.Abs(dir.z) * cur.extents.z;
                // The exit point at the top of the current ladder, on the far side along its
                // facing.
                Vector3 top = new Vector3(cur.center.x, cur.max.y, cur.center.z) + dir * half;
                LadderStep next = null;
                Bounds nextB = default(Bounds);
                float best = float.MaxValue;
                HashSet<int> seen = new HashSet<int>();
                foreach (Collider col in Physics.OverlapSphere(top, 5f, Mask()))
                {
                    if (col == null || col.isTrigger) continue;
                    Piece piece;
                    GameObject root = LadderRoot(col, out piece);
                    if (root == null || !seen.Add(root.GetInstanceID()) || !IsLadder(root, piece, col)) continue;
                    AutoJumpLedge ledge = root.GetComponentInChildren<AutoJumpLedge>(true);
                    if (ledge == null) continue;
                    int id;
                    Bounds lb = LadderBounds(root, out id);
                    // A next ladder must be new to the chain, must have an auto-jump ledge, and
                    // must reach at least 1 m above the current top.
                    if (used.Contains(id) || lb.max.y < cur.max.y + 1f) continue;
                    Vector3 face = ledge.transform.forward;
                    face.y = 0;
                    if (face.sqrMagnitude < 0.01f) continue;
                    face.Normalize();
                    Vector3 foot;
                    bool room;
                    // Its foot must be within 1 m of the current top's height and 4.5 m flat of
                    // the exit point. The closest foot wins.
                    if (!LadderFoot(lb, face, out foot, out room) || Mathf.Abs(foot.y - cur.max.y) > 1f || Flat(foot, top) > 4.5f) continue;
                    float d = Flat(foot, top);
                    if (d < best)
                    {
                        best = d;
                        next = MakeStep(lb, foot, face, id, root);
                        nextB = lb;
                    }
                }
                if (next == null) break;
                chain.Add(next);
                used.Add(next.Id);
                cur = nextB;
                dir = next.Dir;
            }
            return chain;
        }

        /// <summary>
        /// True when nothing other than ladder parts lies between 0.3 m above the spot and the
        /// given height.
        /// </summary>
        private static bool HeadRoom(Vector3 spot, float height)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(spot + Vector3.up * 0.3f, Vector3.up, height - 0.3f, Mask(), QueryTriggerInteraction.Ignore))
            {
                Piece piece;
                GameObject root = LadderRoot(hit.collider, out piece);
                if (root == null || !IsLadder(root, piece, hit.collider)) return false;
            }
            return true;
        }

        // The nearest floor spot inside a ladder's auto-jump trigger, with head room, in front of the foot.
        private static bool LiftZoneEdge(AutoJumpLedge[] ledges, Vector3 foot, Vector3 dir, out Vector3 zone)
        {
            // zone stays at foot when nothing is found.
            zone = foot;
            if (ledges == null) return false;
            Vector3 from = foot + Vector3.up * 0.5f;
            float best = float.MaxValue;
            bool found = false;
            foreach (AutoJumpLedge ledge in ledges)
            {
                if (ledge == null) continue;
                foreach (Collider col in ledge.GetComponentsInChildren<Collider>(true))
                {
                    if (col == null || !col.isTrigger) continue;
                    Vector3 near = col.ClosestPoint(from);
                    float d = Vector3.Distance(near, from);
                    // Only the closest trigger within 3 m of a point 0.5 m above the foot is kept.
                    if (d >= best || d > 3f) continue;
                    // Samples from 0.2 m behind to 1.2 m ahead of that trigger point along dir,
                    // taking the first floor within 0.6 m of the foot's height that has 2.2 m of
                    // head room.
                    for (float along = -0.2f; along <= 1.21f; along += 0.2f)
                    {
                        Vector3 p = new Vector3(near.x, foot.y, near.z) + dir * along;
                        RaycastHit hit;
                        if (!Physics.SphereCast(p + Vector3.up * 1f, 0.25f, Vector3.down, out hit, 2f, Mask())
                            || Mathf.Abs(hit.point.y - foot.y) > 0.6f) continue;
                        p.y = hit.point.y;
                        if (HeadRoom(p, 2.2f))
                        {
                            best = d;
                            zone = p;
                            found = true;
                            break;
                        }
                    }
                }
            }
            return found;
        }

        private static void StartChain(MoveState s, List<LadderStep> chain, int idx, Vector3 pos, float now, string tag, bool down = false)
        {
            // Starting a chain ends every other ladder mode, because RunChain must be the only one
            // driving.
            s.Chain = chain;
            s.ChainIdx = idx;
            s.OnChain = true;
            s.ChainDown = down;
            // LinedUp is cleared because steps may be reused from s_knownChains by another climb.
            foreach (LadderStep step in chain) step.LinedUp = false;
            s.DescendLadder = false;
            s.DescendUntil = 0;
            s.ClimbLadder = false;
            s.ClimbUntil = 0;
            s.LadderPending = false;
            s.HasDetour = false;
            s.StepUntil = 0;
            ChainStepReset(s, pos, now);
            if (CompanionsPlugin.Log == null) return;
            if (down)
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] going down a chain of " + (chain.Count - idx) + " ladders to " + chain[chain.Count - 1].Bottom.ToString("F1") + " (first top " + Fmt(chain[idx].TopSpot) + ")");
            else
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] climbing a chain of " + (chain.Count - idx) + " ladders up to " + chain[chain.Count - 1].Top.ToString("F1") + " (first foot " + Fmt(chain[idx].Foot) + ")");
        }

        /// <summary>
        /// Fresh clocks for the current ladder of a chain.
        /// </summary>
        private static void ChainStepReset(MoveState s, Vector3 pos, float now)
        {
            s.ChainProgressAt = now;
            s.ChainBestY = pos.y;
            s.ChainJumps = 0;
            s.ChainJumpAt = 0;
            s.ChainPushAt = 0;
            s.ChainFootBest = float.MaxValue;
            s.ChainFootAt = now;
            s.ChainViaUntil = 0;
            s.ChainRestUntil = 0;
        }

        /// <summary>
        /// Reopens both ladder searches, forces a replan and restarts the unstick escalation, so
        /// the normal walk takes over from where the chain left the companion.
        /// </summary>
        private static void EndChain(MoveState s, float now)
        {
            s.LadderClimbsTried.Clear();
            s.OnChain = false;
            s.NextPlan = 0;
            s.UnstickStep = 0;
            s.Passes = 0;
            s.MainBest = float.MaxValue;
            s.ProgressTime = now;
            s.AnchorTime = now;
            s.NextLadderClimbSearch = 0;
            s.NextLadderSearch = 0;
        }

        private static bool UseKnownChain(MoveState s, Vector3 pos, float needY, float now, string tag)
        {
            // Drops expired chains, then starts the first known chain with a ladder whose foot is
            // within 1 m in height and 3 m flat of the companion. Only chains ending at least 1.5
            // m above are used, and the climb starts from that ladder.
            s_knownChains.RemoveAll(k => now > k.Until);
            foreach (KnownChain known in s_knownChains)
            {
                for (int i = 0; i < known.Steps.Count; i++)
                {
                    LadderStep step = known.Steps[i];
                    if (BadLadder(step.Id, now) || Mathf.Abs(step.Foot.y - pos.y) > 1f || Flat(pos, step.Foot) > 3f
                        || known.Steps[known.Steps.Count - 1].Top < pos.y + 1.5f) continue;
                    StartChain(s, known.Steps, i, pos, now, tag, false);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reusing the same list refreshes its 15 minute life. A new one is appended, and the
        /// oldest is dropped past 20.
        /// </summary>
        private static void RememberChain(List<LadderStep> chain, float now)
        {
            foreach (KnownChain known in s_knownChains)
            {
                if ((object)known.Steps == (object)chain) { known.Until = now + 900f; return; }
            }
            s_knownChains.Add(new KnownChain { Steps = chain, Until = now + 900f });
            if (s_knownChains.Count > 20) s_knownChains.RemoveAt(0);
        }

        private static void RunChain(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            // An empty or finished chain simply ends.
            if (s.Chain == null || s.ChainIdx >= s.Chain.Count) { EndChain(s, now); return; }
            if (s.ChainDown) { RunChainDown(ai, c, s, pos, now, tag); return; }
            LadderStep step = s.Chain[s.ChainIdx];
            Vector3 fromFoot = pos - step.Foot;
            fromFoot.y = 0;
            float drop;
            // Over the top: the foot was reached (best within 0.6 m), the companion is within 1.2
            // m of the top, and it has either moved past the far face by more than 0.3 m or has an
            // edge 0.6 m ahead.
            bool overTop = s.ChainFootBest <= 0.6f && pos.y > step.Top - 1.2f
                && (Vector3.Dot(fromFoot, step.Dir) > step.Run + 0.3f || LedgeAhead(pos, step.Dir, 0.6f, out drop));
            // In the air over the top, stop pushing so the companion lands instead of going past
            // the landing.
            if (overTop && !c.IsOnGround()) { Halt(ai, c, s); return; }
            if (c.IsOnGround())
            {
                // The ladder counts as done on the ground when within 0.3 m of its top, over the
                // top, or within 0.8 m of it with no height gain for 1.2 s.
                if (pos.y >= step.Top - 0.3f || overTop || (pos.y >= step.Top - 0.8f && now - s.ChainProgressAt > 1.2f))
                {
                    s.ChainIdx++;
                    ChainStepReset(s, pos, now);
                    // The last ladder is done. The chain is remembered for reuse, and a short
                    // walking step carries the companion off the top unless an edge lies ahead.
                    if (s.ChainIdx >= s.Chain.Count)
                    {
                        RememberChain(s.Chain, now);
                        if (CompanionsPlugin.Log != null)
                            CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] up the ladders at " + Fmt(pos));
                        EndChain(s, now);
                        float edge;
                        if (!LedgeAhead(pos, step.Dir, 0.7f, out edge))
                        {
                            s.StepDir = step.Dir;
                            s.StepRun = false;
                            s.StepUntil = now + 0.5f;
                        }
                        return;
                    }
                    step = s.Chain[s.ChainIdx];
                    Dbg("[Move|" + tag + "] next ladder (" + (s.ChainIdx + 1) + "/" + s.Chain.Count + "), foot at " + Fmt(step.Foot));
                }
            }
            // More than 1 m below the current foot on the ground means a fall. The companion
            // resumes at any ladder whose foot is at its height within 6 m, otherwise the chain
            // ends.
            if (c.IsOnGround() && pos.y < step.Foot.y - 1f)
            {
                for (int i = 0; i < s.Chain.Count; i++)
                {
                    if (Mathf.Abs(s.Chain[i].Foot.y - pos.y) < 1f && Flat(pos, s.Chain[i].Foot) < 6f)
                    {
                        s.ChainIdx = i;
                        ChainStepReset(s, pos, now);
                        if (CompanionsPlugin.Log != null)
                            CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] fell off the ladders - back on at ladder " + (i + 1) + "/" + s.Chain.Count);
                        return;
                    }
                }
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] fell off the ladders (now at " + Fmt(pos) + ") - looking again");
                EndChain(s, now);
                return;
            }
            // Rising by 0.1 m counts as progress and clears the hop count.
            if (pos.y > s.ChainBestY + 0.1f) { s.ChainBestY = pos.y; s.ChainProgressAt = now; s.ChainJumps = 0; }
            float footDist = Flat(pos, step.Foot);
            // Getting 0.15 m closer to the foot also counts, but only by backdating the progress
            // clock to at most 2 s ago.
            if (pos.y < step.Foot.y + 1f && footDist < s.ChainFootBest - 0.15f)
            {
                s.ChainFootBest = footDist;
                s.ChainFootAt = now;
                s.ChainProgressAt = Mathf.Max(s.ChainProgressAt, now - 2f);
            }
            // On the ladder means reached the foot (or stalled within 1.2 m of it for a second)
            // and now more than 0.25 m above it.
            bool onIt = (s.ChainFootBest <= 0.6f || (now - s.ChainFootAt > 1f && footDist < 1.2f)) && pos.y > step.Foot.y + 0.25f;
            Vector3 dir = step.Dir;
            float maxStam = MaxStamina(ai);
            // On a landing with stamina under 15%: rest up to 8 s, ending early once it reaches
            // 40%. Progress clocks are held meanwhile so the rest is not counted as stuck.
            if (!onIt && maxStam > 0 && c.IsOnGround())
            {
                float stam = Stamina(ai);
                if (now >= s.ChainRestUntil && stam < maxStam * 0.15f)
                {
                    s.ChainRestUntil = now + 8f;
                    Dbg("[Move|" + tag + "] getting my breath back on the landing (" + (stam / maxStam * 100f).ToString("F0") + "% stamina)");
                }
                if (now < s.ChainRestUntil)
                {
                    if (stam >= maxStam * 0.4f) s.ChainRestUntil = 0;
                    else
                    {
                        Halt(ai, c, s);
                        s.ChainProgressAt = now;
                        s.ChainFootAt = now;
                        return;
                    }
                }
            }
            if (!onIt)
            {
                bool closeEnough = now - s.ChainFootAt > 1f && footDist < 1.2f;
                // Still more than 0.45 m from the foot: walk there unless the approach has stalled
                // close by.
                if (footDist > 0.45f && !closeEnough)
                {
                    // Come at the foot from straight in front of the ladder where there's floor for it.
                    Vector3 aim = step.Foot;
                    Vector3 behind = step.Foot - step.Dir * 0.8f;
                    Vector3 toFoot = step.Foot - pos;
                    toFoot.y = 0;
                    if (!step.LinedUp)
                    {
                        // In line means the foot lies within about 37° of the ladder's facing (dot
                        // above 0.8). A floor spot 0.8 m in front of the foot that is not a ladder
                        // part is used as an intermediate aim; once in line, without that floor or
                        // at it, the approach is settled.
                        bool inLine = toFoot.sqrMagnitude < 0.01f || Vector3.Dot(toFoot.normalized, step.Dir) > 0.8f;
                        RaycastHit hit;
                        bool floor = Physics.SphereCast(behind + Vector3.up * 1f, 0.25f, Vector3.down, out hit, 2f, Mask())
                            && Mathf.Abs(hit.point.y - step.Foot.y) < 0.6f;
                        if (floor)
                        {
                            Piece piece;
                            GameObject root = LadderRoot(hit.collider, out piece);
                            if (root != null && IsLadder(root, piece, hit.collider)) floor = false;
                        }
                        if (inLine || !floor || Flat(pos, behind) < 0.4f) step.LinedUp = true;
                        else aim = behind;
                    }
                    // A floor waypoint found earlier is followed for up to 3 s; otherwise a new
                    // one is searched for when the straight way has no floor.
                    if (now < s.ChainViaUntil && Flat(pos, s.ChainVia) > 0.35f) aim = s.ChainVia;
                    else
                    {
                        Vector3 via;
                        if (!FloorAlong(pos, aim) && FindFloorVia(pos, aim, out via))
                        {
                            s.ChainVia = via;
                            s.ChainViaUntil = now + 3f;
                            aim = via;
                        }
                    }
                    dir = aim - pos;
                    dir.y = 0;
                    if (dir.sqrMagnitude < 0.0001f) dir = step.Dir;
                }
            }
            dir.Normalize();
            // No height gain for 6 s fails this ladder for 120 s and ends the chain.
            if (now - s.ChainProgressAt > 6f)
            {
                MarkBadLadder(step.Id, now, 120f);
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] stuck on ladder " + (s.ChainIdx + 1) + "/" + s.Chain.Count + " at " + Fmt(pos) + " - looking again");
                EndChain(s, now);
                return;
            }
            float edgeDrop;
            // Off the ladder, the companion never walks over an edge 0.5 m ahead.
            if (!onIt && c.IsOnGround() && LedgeAhead(pos, dir, 0.5f, out edgeDrop))
            {
                Halt(ai, c, s);
                if (now >= s.NextEdgeLog)
                {
                    s.NextEdgeLog = now + 5f;
                    Dbg("[Move|" + tag + "] edge ahead on the ladders at " + Fmt(pos + dir * 0.5f) + " (" + edgeDrop.ToString("F1") + "m down) - not stepping off");
                }
                return;
            }
            // Turns at up to 540° per second, and walks at jog pace into the ladder.
            ai.transform.rotation = Quaternion.RotateTowards(ai.transform.rotation, Quaternion.LookRotation(dir), 540f * Time.deltaTime);
            Steer(ai, c, s, dir, false, false);
            // At or on the foot: after pushing without progress for 2.5 s on the ladder, or 0.8 s
            // at the foot, hop with a 2.5 m/s push. The hop is skipped when tired (under 20%) or
            // near an edge, at most once a second, and the seventh hop fails the ladder.
            if (onIt || footDist <= 0.45f || (now - s.ChainFootAt > 1f && footDist < 1.2f))
            {
                if (s.ChainPushAt <= 0) s.ChainPushAt = now;
                float pushing = now - Mathf.Max(s.ChainPushAt, s.ChainProgressAt);
                bool tired = maxStam > 0 && Stamina(ai) < maxStam * 0.2f;
                float down;
                bool ledgeNear = LedgeAhead(pos, dir, 0.8f, out down) || LedgeAhead(pos, dir, 1.6f, out down);
                float wait = onIt ? 2.5f : 0.8f;
                if (pushing > wait && !tired && !ledgeNear && c.IsOnGround() && now >= s.ChainJumpAt)
                {
                    if (++s.ChainJumps > 6)
                    {
                        MarkBadLadder(step.Id, now, 120f);
                        if (CompanionsPlugin.Log != null)
                            CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] couldn't get up ladder " + (s.ChainIdx + 1) + "/" + s.Chain.Count + " - looking again");
                        EndChain(s, now);
                        return;
                    }
                    c.Jump(false);
                    Rigidbody rb = ai.GetComponent<Rigidbody>();
                    if (rb != null) { Vector3 v = rb.linearVelocity; v.x = dir.x * 2.5f; v.z = dir.z * 2.5f; rb.linearVelocity = v; }
                    s.ChainJumpAt = now + 1f;
                    Dbg("[Move|" + tag + "] stuck at ladder " + (s.ChainIdx + 1) + "/" + s.Chain.Count + " - hopping (" + s.ChainJumps + ")");
                }
            }
        }

        private static LadderStep DownStep(Bounds b, Vector3 f, int id)
        {
            // TopSpot is 0.5 m beyond the far face of the bounds, on the side opposite the foot,
            // lowered onto floor found within 1 m of the ladder top.
            float half = Mathf.Abs(f.x) * b.extents.x + Mathf.Abs(f.z) * b.extents.z;
            Vector3 top = new Vector3(b.center.x, b.max.y, b.center.z) + f * (half + 0.5f);
            RaycastHit hit;
            if (Physics.SphereCast(top + Vector3.up * 1f, 0.25f, Vector3.down, out hit, 2.2f, Mask()) && Mathf.Abs(hit.point.y - b.max.y) < 1f)
                top.y = hit.point.y;
            Vector3 foot;
            bool room;
            // Without floor in front, the foot falls back to 0.7 m in front of the bounds at the
            // bottom height.
            if (!LadderFoot(b, f, out foot, out room))
                foot = new Vector3(b.center.x, b.min.y, b.center.z) - f * (half + 0.7f);
            return new LadderStep { Foot = foot, TopSpot = top, Dir = f, Bottom = b.min.y, Top = b.max.y, Id = id };
        }

        private static List<LadderStep> PlanChainDown(Bounds firstB, int firstId, Vector3 firstF, float needY)
        {
            // Adds up to 12 more ladders downward while the current bottom is more than 0.8 m
            // above needY.
            List<LadderStep> chain = new List<LadderStep> { DownStep(firstB, firstF, firstId) };
            HashSet<int> used = new HashSet<int> { firstId };
            Bounds cur = firstB;
            for (int n = 0; n < 12 && cur.min.y > needY + 0.8f; n++)
            {
                Vector3 foot = chain[chain.Count - 1].Foot;
                LadderStep next = null;
                Bounds nextB = default(Bounds);
                float best = float.MaxValue;
                HashSet<int> seen = new HashSet<int>();
                foreach (Collider col in Physics.OverlapSphere(foot, 5f, Mask()))
                {
                    if (col == null || col.isTrigger) continue;
                    Piece piece;
                    GameObject root = LadderRoot(col, out piece);
                    if (root == null || !seen.Add(root.GetInstanceID()) || !IsLadder(root, piece, col)) continue;
                    AutoJumpLedge ledge = root.GetComponentInChildren<AutoJumpLedge>(true);
                    if (ledge == null) continue;
                    int id;
                    Bounds lb = LadderBounds(root, out id);
                    // The next ladder must be new, reach at least 1 m lower, and have its top
                    // within 1.2 m of the current bottom.
                    if (used.Contains(id) || lb.min.y > cur.min.y - 1f || Mathf.Abs(lb.max.y - cur.min.y) > 1.2f) continue;
                    Vector3 face = ledge.transform.forward;
                    face.y = 0;
                    if (face.sqrMagnitude < 0.01f) continue;
                    LadderStep cand = DownStep(lb, face.normalized, id);
                    // Its top landing must be within 4.5 m flat of the previous foot, and the
                    // closest landing wins.
                    float d = Flat(cand.TopSpot, foot);
                    if (d > 4.5f || d >= best) continue;
                    best = d;
                    next = cand;
                    nextB = lb;
                }
                if (next == null) break;
                chain.Add(next);
                used.Add(next.Id);
                cur = nextB;
            }
            return chain;
        }

        private static void RunChainDown(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            LadderStep step = s.Chain[s.ChainIdx];
            // Within 0.6 m of the bottom on the ground: this ladder is done and the next one
            // begins.
            if (pos.y <= step.Bottom + 0.6f && c.IsOnGround())
            {
                s.ChainIdx++;
                ChainStepReset(s, pos, now);
                if (s.ChainIdx >= s.Chain.Count)
                {
                    if (CompanionsPlugin.Log != null)
                        CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] down the ladders at " + Fmt(pos));
                    EndChain(s, now);
                    return;
                }
                step = s.Chain[s.ChainIdx];
                Dbg("[Move|" + tag + "] next ladder down (" + (s.ChainIdx + 1) + "/" + s.Chain.Count + "), top at " + Fmt(step.TopSpot));
            }
            // More than 1 m below the bottom on the ground: continue with any later ladder whose
            // top is at this height, otherwise end the chain.
            if (c.IsOnGround() && pos.y < step.Bottom - 1f)
            {
                for (int i = s.ChainIdx + 1; i < s.Chain.Count; i++)
                {
                    if (Mathf.Abs(s.Chain[i].Top - pos.y) < 1.2f)
                    {
                        s.ChainIdx = i;
                        ChainStepReset(s, pos, now);
                        if (CompanionsPlugin.Log != null)
                            CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] slipped down the ladders - carrying on from ladder " + (i + 1) + "/" + s.Chain.Count);
                        return;
                    }
                }
                EndChain(s, now);
                return;
            }
            // Dropping 0.3 m counts as progress.
            if (pos.y < s.ChainBestY - 0.3f) { s.ChainBestY = pos.y; s.ChainProgressAt = now; }
            Vector3 aim = step.Foot;
            // Near the top, walk to TopSpot first until within 0.45 m or without getting closer
            // for a second. After that, and at any lower height, aim at the foot.
            if (pos.y > step.Top - 0.5f)
            {
                float topDist = Flat(pos, step.TopSpot);
                if (topDist < s.ChainFootBest - 0.15f)
                {
                    s.ChainFootBest = topDist;
                    s.ChainFootAt = now;
                    s.ChainProgressAt = Mathf.Max(s.ChainProgressAt, now - 2f);
                }
                if (!(s.ChainFootBest <= 0.45f || now - s.ChainFootAt > 1f))
                {
                    aim = step.TopSpot;
                    if (now < s.ChainViaUntil && Flat(pos, s.ChainVia) > 0.35f) aim = s.ChainVia;
                    else
                    {
                        Vector3 via;
                        if (!FloorAlong(pos, step.TopSpot) && FindFloorVia(pos, step.TopSpot, out via))
                        {
                            s.ChainVia = via;
                            s.ChainViaUntil = now + 3f;
                            aim = via;
                        }
                    }
                }
            }
            Vector3 dir = aim - pos;
            dir.y = 0;
            // Within 0.2 m of the aim, move against the ladder's facing, toward the foot's side.
            if (dir.sqrMagnitude < 0.04f) dir = -step.Dir;
            dir.Normalize();
            // No descent for 6 s fails this ladder for 120 s and ends the chain.
            if (now - s.ChainProgressAt > 6f)
            {
                MarkBadLadder(step.Id, now, 120f);
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] stuck going down ladder " + (s.ChainIdx + 1) + "/" + s.Chain.Count + " at " + Fmt(pos) + " - looking again");
                EndChain(s, now);
                return;
            }
            ai.transform.rotation = Quaternion.RotateTowards(ai.transform.rotation, Quaternion.LookRotation(dir), 540f * Time.deltaTime);
            Steer(ai, c, s, dir, false, false);
        }

        // Which way to face at the top of a ladder: toward the foot of the next one close by, else the goal.
        private static Vector3 NextFootDir(MoveState s, Vector3 pos)
        {
            // Default is the flat direction to the goal; a zero vector is returned when both it
            // and any foot direction are tiny.
            Vector3 dir = s.Goal - pos;
            dir.y = 0;
            float best = float.MaxValue;
            HashSet<int> seen = new HashSet<int>();
            foreach (Collider col in Physics.OverlapSphere(pos, 3.5f, Mask()))
            {
                if (col == null || col.isTrigger) continue;
                Piece piece;
                GameObject root = LadderRoot(col, out piece);
                if (root == null || !seen.Add(root.GetInstanceID()) || !IsLadder(root, piece, col)) continue;
                AutoJumpLedge ledge = root.GetComponentInChildren<AutoJumpLedge>(true);
                if (ledge == null) continue;
                int id;
                Bounds lb = LadderBounds(root, out id);
                // Only another ladder within 3.5 m that reaches at least 1 m higher and has a foot
                // at this height counts; the nearest foot wins.
                if (id == s.ClimbLadderId || lb.max.y < pos.y + 1f) continue;
                Vector3 face = ledge.transform.forward;
                face.y = 0;
                Vector3 foot;
                bool room;
                if (face.sqrMagnitude < 0.01f || !LadderFoot(lb, face.normalized, out foot, out room) || Mathf.Abs(foot.y - pos.y) > 1f) continue;
                float d = Flat(pos, foot);
                if (d < best)
                {
                    best = d;
                    dir = foot - pos;
                    dir.y = 0;
                    if (dir.sqrMagnitude < 0.04f) dir = face;
                }
            }
            return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.zero;
        }

        // Climb a ladder piece (or a chain of them) by walking into it, for ladders without a use interaction.
        private static bool TryStartLadderClimb(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            // Throttled to every 2 s. Needs dry ground and no climb already running.
            s.NextLadderClimbSearch = now + 2f;
            if (c.IsSwimming() || !c.IsOnGround() || now < s.ClimbUntil) return false;
            // Aim for the good spot's height when it is at least 1.5 m up and within 40 m,
            // otherwise for the goal's height.
            float needY = s.HasGood && s.GoodPos.y > pos.y + 1.5f && Vector3.Distance(pos, s.GoodPos) < 40f ? s.GoodPos.y : s.Goal.y;
            if (needY < pos.y + 1.5f) return false;
            // A remembered chain starting here is used before scanning.
            if (UseKnownChain(s, pos, needY, now, tag)) return true;
            // Every collider within 14 m of a point 2 m above the companion is a candidate.
            Collider[] cols = Physics.OverlapSphere(pos + Vector3.up * 2f, 14f, Mask());
            GameObject best = null;
            Bounds bestB = default(Bounds);
            float bestScore = float.MaxValue;
            int bestId = 0;
            HashSet<int> seen = new HashSet<int>();
            foreach (Collider col in cols)
            {
                if (col == null || col.isTrigger) continue;
                Piece piece;
                GameObject root = LadderRoot(col, out piece);
                if (root == null || !seen.Add(root.GetInstanceID()) || !IsLadder(root, piece, col)) continue;
                int id;
                Bounds lb = LadderBounds(root, out id);
                // A root whose stack id was already reached through another piece of the same
                // stack is skipped.
                if (!seen.Add(id) && id != root.GetInstanceID()) continue;
                // Skips ladders already tried for this goal, marked bad, or whose top is not at
                // least 1 m above the companion.
                if (s.LadderClimbsTried.Contains(id) || BadLadder(id, now) || lb.max.y < pos.y + 1f) continue;
                // past weighs the distance from the ladder top to the goal plus twice the height
                // mismatch. For example, a top 3 m flat from the goal and 2 m below needY gives 7.
                float past = Flat(new Vector3(lb.center.x, lb.max.y, lb.center.z), s.Goal) + 2f * Mathf.Abs(needY - lb.max.y);
                float score;
                AutoJumpLedge ledge = root.GetComponentInChildren<AutoJumpLedge>(true);
                Vector3 face = ledge != null ? ledge.transform.forward : Vector3.zero;
                face.y = 0;
                Vector3 foot;
                bool room;
                if (face.sqrMagnitude > 0.01f && LadderFoot(lb, face.normalized, out foot, out room))
                {
                    // With a ledge facing, the foot must be within 1 m of the companion's height.
                    // A ladder starting more than 0.4 m above its foot needs head room and may
                    // start at most 2 m up.
                    if (Mathf.Abs(foot.y - pos.y) > 1f) continue;
                    float under = lb.min.y - foot.y;
                    if (under > 0.4f && (!room || under > 2f)) continue;
                    float walk = Flat(pos, foot);
                    // A foot more than 3 m away must be reachable by a route ending within 1 m of
                    // it, and the route length then replaces the flat distance.
                    if (walk > 3f)
                    {
                        if (!GetPath(pos, foot, s_ladderPath, RENVOLOR_CompanionNavMesh.AgentOrHumanoid, false)) continue;
                        Vector3 end = s_ladderPath[s_ladderPath.Count - 1];
                        if (Flat(end, foot) > 1f || Mathf.Abs(end.y - foot.y) > 1f) continue;
                        walk = PathLength(pos, s_ladderPath);
                    }
                    // Each metre the ladder starts above 0.4 m over its foot adds 2 to the score.
                    score = walk + past + 2f * Mathf.Max(0f, under - 0.4f);
                }
                else
                {
                    // Without a ledge facing, the ladder may start at most 2.2 m up. Each metre
                    // above 0.5 m adds 5, on top of the flat distance to its centre.
                    if (lb.min.y > pos.y + 2.2f) continue;
                    score = Flat(pos, lb.center) + past + 5f * Mathf.Max(0f, lb.min.y - pos.y - 0.5f);
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    best = root;
                    bestB = lb;
                    bestId = id;
                }
            }
            // None found: at most every 30 s, log up to eight tall things within 6 m to help tell
            // why.
            if (best == null)
            {
                if (now >= s.NextLadderLog)
                {
                    s.NextLadderLog = now + 30f;
                    HashSet<string> tall = new HashSet<string>();
                    foreach (Collider col in cols)
                    {
                        if (col == null || col.bounds.max.y <= pos.y + 2f || Flat(pos, col.bounds.center) >= 6f) continue;
                        Piece owner = col.GetComponentInParent<Piece>();
                        string name = owner != null ? owner.gameObject.name
                            : (col.transform.parent != null ? col.transform.parent.name + "/" : "") + col.gameObject.name;
                        tall.Add(name.Replace("(Clone)", ""));
                        if (tall.Count >= 8) break;
                    }
                    Dbg("[Move|" + tag + "] " + (needY - pos.y).ToString("F1") + "m below where it needs to be and no ladder found (tall things close by: " + string.Join(", ", tall) + ")");
                }
                return false;
            }
            s.LadderClimbsTried.Add(bestId);
            Vector3 climbDir = bestB.center - pos;
            climbDir.y = 0;
            if (climbDir.sqrMagnitude < 0.04f) { climbDir = s.Goal - pos; climbDir.y = 0; }
            if (climbDir.sqrMagnitude < 0.04f) climbDir = ai.transform.forward;
            AutoJumpLedge lift = best.GetComponentInChildren<AutoJumpLedge>(true);
            s.ClimbAuto = false;
            // With an auto-jump ledge, the climb faces the way the ledge faces and starts from the
            // floor spot in front of its foot.
            if (lift != null)
            {
                Vector3 liftFace = lift.transform.forward;
                liftFace.y = 0;
                if (liftFace.sqrMagnitude > 0.01f)
                {
                    liftFace.Normalize();
                    climbDir = liftFace;
                    s.ClimbAuto = true;
                    Vector3 baseSpot;
                    bool baseRoom;
                    if (LadderFoot(bestB, liftFace, out baseSpot, out baseRoom)) s.ClimbBase = baseSpot;
                    else
                    {
                        float half = Mathf.Abs(liftFace.x) * bestB.extents.x + Mathf.Abs(liftFace.z) * bestB.extents.z;
                        s.ClimbBase = new Vector3(bestB.center.x, bestB.min.y, bestB.center.z) - liftFace * (half + 0.7f);
                    }
                }
            }
            s.ClimbDir = climbDir.normalized;
            s.ClimbLedges = best.GetComponentsInChildren<AutoJumpLedge>(true);
            Vector3 zone;
            // The starting spot moves inside the ledge's trigger when a standable spot with head
            // room is found there.
            if (s.ClimbAuto && LiftZoneEdge(s.ClimbLedges, s.ClimbBase, s.ClimbDir, out zone)) s.ClimbBase = zone;
            s.ClimbLadderId = bestId;
            s.ClimbBottomY = bestB.min.y;
            // ClimbTop is capped at 0.5 m above needY, so Climb stops once high enough, not at the
            // top of a taller ladder.
            s.ClimbTop = new Vector3(bestB.center.x, Mathf.Min(bestB.max.y, needY + 0.5f), bestB.center.z);
            List<LadderStep> chain = s.ClimbAuto ? PlanChain(best, bestB, bestId, s.ClimbBase, s.ClimbDir, needY) : null;
            // A planned chain of at least two ladders starts at once when the companion is already
            // within 3 m flat and 1 m in height of the foot.
            if (chain != null && chain.Count >= 2 && Flat(pos, s.ClimbBase) <= 3f && Mathf.Abs(pos.y - s.ClimbBase.y) <= 1f)
            {
                StartChain(s, chain, 0, pos, now, tag, false);
                return true;
            }
            s.PendingChain = chain != null && chain.Count >= 2 ? chain : null;
            s.PendingDown = false;
            // Further away, the companion first walks to the foot as a 15 s detour. GoInner's
            // pending check then starts the climb or the chain there.
            if (s.ClimbAuto && (Flat(pos, s.ClimbBase) > 3f || Mathf.Abs(pos.y - s.ClimbBase.y) > 1f))
            {
                // Walk to the foot first.
                s.LadderPending = true;
                s.HasDetour = true;
                s.Detour = s.ClimbBase;
                s.DetourUntil = now + 15f;
                s.NextPlan = 0;
                s.StepUntil = 0;
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] " + (needY - pos.y).ToString("F1") + "m below where it needs to be - heading for the ladder "
                        + best.name.Replace("(Clone)", "") + ", foot at " + Fmt(s.ClimbBase) + ", top at " + bestB.max.y.ToString("F1"));
                return true;
            }
            // Close enough, or no known foot: the single climb starts here with a 20 s deadline.
            s.ClimbLadder = true;
            s.ClimbStartY = pos.y;
            s.ClimbStartAt = now;
            s.ClimbJumps = 0;
            s.ClimbViaUntil = 0;
            s.ClimbFootBest = float.MaxValue;
            s.ClimbFootAt = now;
            NoteLadderClimb(s, now, tag);
            s.ClimbTop = new Vector3(bestB.center.x, Mathf.Min(bestB.max.y, needY + 0.5f), bestB.center.z);
            s.ClimbUntil = now + 20f;
            s.ClimbBestY = pos.y;
            s.ClimbProgressAt = now;
            s.NextClimbJump = 0;
            s.StepUntil = 0;
            s.HasDetour = false;
            if (CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] " + (needY - pos.y).ToString("F1") + "m below where it needs to be - climbing the ladder "
                    + best.name.Replace("(Clone)", "") + " at " + Fmt(bestB.center) + " (" + Flat(pos, bestB.center).ToString("F1") + "m away)");
            return true;
        }

        // At the top of a ladder: step or jump onto the floor beyond it.
        private static void LadderTopHop(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            // Aims for the good spot when it is no more than 1 m below and within 40 m, otherwise
            // for the goal.
            Vector3 target = s.HasGood && s.GoodPos.y > pos.y - 1f && Vector3.Distance(pos, s.GoodPos) < 40f ? s.GoodPos : s.Goal;
            Vector3 toTarget = target - pos;
            toTarget.y = 0;
            Vector3[] dirs = toTarget.sqrMagnitude > 0.04f ? new Vector3[] { s.ClimbDir, toTarget.normalized } : new Vector3[] { s.ClimbDir };
            // Jump height from the jump speed, v² / 2g, with 15% margin. For example, a jump force
            // of 8 with gravity 20 gives 1.6 m, used as 1.36 m.
            float jumpUp = c.m_jumpForce * c.m_jumpForce / (2f * Mathf.Max(1f, -Physics.gravity.y)) * 0.85f;
            foreach (Vector3 dir in dirs)
            {
                // Looks 0.8 to 3 m out, first along the climb direction and then toward the
                // target. A landing may be from 0.5 m below up to jump height, and may be higher
                // than 0.4 m only when the target is above.
                for (float on = 0.8f; on <= 3.01f; on += 0.4f)
                {
                    Vector3 p = pos + dir * on;
                    RaycastHit hit;
                    if (!Physics.Raycast(new Vector3(p.x, pos.y + jumpUp + 1.5f, p.z), Vector3.down, out hit, jumpUp + 3f, Mask())) continue;
                    float up = hit.point.y - pos.y;
                    if (up < -0.5f || up > jumpUp) continue;
                    if (up > 0.4f && target.y < pos.y + 1f) continue;
                    // A landing needs 1.6 m clear above it, floor continuing 0.5 m further within
                    // 0.4 m of its height, and must be within jump reach.
                    if (Physics.Raycast(new Vector3(p.x, hit.point.y + 0.1f, p.z), Vector3.up, 1.6f, Mask())) continue;
                    RaycastHit beyond;
                    Vector3 q = p + dir * 0.5f;
                    if (!Physics.Raycast(new Vector3(q.x, hit.point.y + 1f, q.z), Vector3.down, out beyond, 1.5f, Mask())
                        || Mathf.Abs(beyond.point.y - hit.point.y) > 0.4f || RENVOLOR_Jump.Reach(c, dir, up) < on) continue;
                    // A low landing within 1.3 m is simply walked onto. Anything else is leapt to,
                    // unless an edge lies 1 m past it.
                    if (up < 0.4f && on <= 1.3f)
                    {
                        s.StepDir = dir;
                        s.StepRun = false;
                        s.StepUntil = now + 0.5f;
                        if (CompanionsPlugin.Log != null)
                            CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] stepping off the top of the ladder onto " + Fmt(hit.point) + " (" + on.ToString("F1") + "m on)");
                        return;
                    }
                    float landDrop;
                    if (!LedgeAhead(hit.point, dir, 1f, out landDrop))
                    {
                        RENVOLOR_Jump.Leap(ai, c, dir);
                        s.StepDir = dir;
                        s.StepRun = true;
                        s.StepUntil = now + 0.6f;
                        if (CompanionsPlugin.Log != null)
                            CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] jumping from the top of the ladder onto " + Fmt(hit.point) + " (" + up.ToString("F1") + "m up, " + on.ToString("F1") + "m on)");
                        return;
                    }
                }
            }
            // No landing found: try hopping up a ledge. Otherwise walk forward for 0.5 s, or halt
            // if an edge is 0.7 m ahead.
            if (TryHopUp(ai, c, s, pos, now, tag)) return;
            float edge;
            if (LedgeAhead(pos, s.ClimbDir, 0.7f, out edge)) { Halt(ai, c, s); return; }
            s.StepDir = s.ClimbDir;
            s.StepRun = false;
            s.StepUntil = now + 0.5f;
        }

        private static bool TryLadderDown(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            // Throttled to every 2 s, only on dry ground and with no descent already under way.
            s.NextLadderClimbSearch = now + 2f;
            if (c.IsSwimming() || !c.IsOnGround() || s.DescendLadder || s.LadderPending) return false;
            float above = pos.y - s.Goal.y;
            if (above < 1.5f) return false;
            Collider[] cols = Physics.OverlapSphere(pos, 14f, Mask());
            HashSet<int> seen = new HashSet<int>();
            float bestScore = float.MaxValue;
            GameObject best = null;
            int bestId = 0;
            Vector3 bestTop = Vector3.zero, bestFoot = Vector3.zero, bestDir = Vector3.zero;
            Bounds bestB = default(Bounds);
            bool bestAuto = false;
            foreach (Collider col in cols)
            {
                if (col == null || col.isTrigger) continue;
                Piece piece;
                GameObject root = LadderRoot(col, out piece);
                if (root == null || !seen.Add(root.GetInstanceID()) || !IsLadder(root, piece, col)) continue;
                AutoJumpLedge ledge = root.GetComponentInChildren<AutoJumpLedge>(true);
                int id;
                Bounds lb = LadderBounds(root, out id);
                if (!seen.Add(id) && id != root.GetInstanceID()) continue;
                // The ladder top must be between 1.5 m below and 1.2 m above the companion, its
                // bottom at least 1.5 m lower. Its bottom must also end up less than above minus 1
                // m from the goal's height: for example, 6 m above the goal needs a bottom within
                // 5 m of it.
                if (BadLadder(id, now) || lb.max.y < pos.y - 1.5f || lb.max.y > pos.y + 1.2f || lb.min.y > pos.y - 1.5f
                    || Mathf.Abs(lb.min.y - s.Goal.y) > above - 1f) continue;
                // Without a ledge, the facing is taken as the direction toward the ladder's
                // centre.
                Vector3 face = ledge != null ? ledge.transform.forward : lb.center - pos;
                face.y = 0;
                if (face.sqrMagnitude < 0.01f) continue;
                face.Normalize();
                float half = Mathf.Abs(face.x) * lb.extents.x + Mathf.Abs(face.z) * lb.extents.z;
                // The top spot is at the companion's height 0.6 m past the bounds on the facing
                // side; the foot is 0.7 m past on the other side at the bottom.
                Vector3 top = new Vector3(lb.center.x, pos.y, lb.center.z) + face * (half + 0.6f);
                Vector3 foot = new Vector3(lb.center.x, lb.min.y, lb.center.z) - face * (half + 0.7f);
                // Score is the walk to the top plus the height mismatch at the bottom, and the
                // lowest wins.
                float score = Flat(pos, top) + Mathf.Abs(lb.min.y - s.Goal.y);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = root;
                    bestId = id;
                    bestTop = top;
                    bestFoot = foot;
                    bestDir = face;
                    bestB = lb;
                    bestAuto = ledge != null;
                }
            }
            if (best == null) return false;
            List<LadderStep> chain = bestAuto ? PlanChainDown(bestB, bestId, bestDir, s.Goal.y) : null;
            // A chain of at least two ladders starts at once within 3 m flat and 1 m in height of
            // its first top; otherwise it waits in PendingChain.
            if (chain != null && chain.Count >= 2)
            {
                if (Flat(pos, chain[0].TopSpot) <= 3f && Mathf.Abs(pos.y - chain[0].TopSpot.y) < 1f)
                {
                    StartChain(s, chain, 0, pos, now, tag, true);
                    return true;
                }
                s.PendingChain = chain;
                s.PendingDown = true;
            }
            else
            {
                s.PendingChain = null;
                s.PendingDown = false;
            }
            s.DescendLadder = true;
            s.DescendTop = bestTop;
            s.ClimbBase = bestFoot;
            s.ClimbDir = bestDir;
            s.ClimbLadderId = bestId;
            s.StepUntil = 0;
            s.ClimbUntil = 0;
            // More than 1 m from the top, the companion first walks there with a 15 s deadline;
            // otherwise the 10 s descent starts now.
            if (Flat(pos, bestTop) > 1f)
            {
                s.LadderPending = true;
                s.HasDetour = true;
                s.Detour = bestTop;
                s.DetourUntil = now + 15f;
                s.NextPlan = 0;
            }
            else s.DescendUntil = now + 10f;
            if (CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] " + above.ToString("F1") + "m above where it needs to be - going down the ladder " + best.name.Replace("(Clone)", "") + " (top at " + Fmt(bestTop) + ")");
            return true;
        }

        private static void Descend(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            // Down within 1 m of the foot's height: the descent is over and the walk restarts with
            // fresh clocks.
            if (pos.y <= s.ClimbBase.y + 1f)
            {
                s.DescendLadder = false;
                s.DescendUntil = 0;
                s.NextPlan = 0;
                s.UnstickStep = 0;
                s.Passes = 0;
                s.MainBest = float.MaxValue;
                s.ProgressTime = now;
                s.AnchorTime = now;
                s.Anchor = pos;
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] went down the ladder to " + Fmt(pos));
                return;
            }
            // Steers toward the foot, and at the foot walks against the ladder's facing. The
            // rotation is set directly so the companion faces the way it moves.
            Vector3 dir = s.ClimbBase - pos;
            dir.y = 0;
            if (dir.sqrMagnitude < 0.09f) dir = -s.ClimbDir;
            dir.Normalize();
            ai.transform.rotation = Quaternion.LookRotation(dir);
            Steer(ai, c, s, dir, false, false);
        }

        // ---------------------------------------------------------------- climbing out

        private static bool TryStartClimb(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag, string why)
        {
            // Only for a partial main route, on dry ground, and at most three climbs per goal.
            if (!s.MainPartial || c.IsSwimming() || !c.IsOnGround() || s.ClimbTries >= ClimbMaxTries) return false;
            float needY = s.HasGood && s.GoodPos.y > pos.y + 1.5f && Vector3.Distance(pos, s.GoodPos) < 40f ? s.GoodPos.y : s.Goal.y;
            if (needY < pos.y + 1.5f) return false;
            // A climb aims no more than 10 m up from here.
            needY = Mathf.Min(needY, pos.y + ClimbMaxRise);
            Vector3 top;
            float steep;
            if (!FindClimb(s, pos, needY, out top, out steep)) return false;
            s.ClimbTries++;
            s.ClimbTried.Add(top);
            s.ClimbTop = top;
            // A climb-out gets 15 s; Climb ends it early when progress stops.
            s.ClimbUntil = now + 15f;
            s.ClimbBestY = pos.y;
            s.ClimbProgressAt = now;
            s.NextClimbJump = 0;
            s.StepUntil = 0;
            s.HasDetour = false;
            if (CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] stuck (" + why + ") " + (needY - pos.y).ToString("F1") + "m below where it needs to be at " + Fmt(pos)
                    + " - climbing out at " + Fmt(top) + " (steepest step " + steep.ToString("F1") + "m, try " + s.ClimbTries + ")");
            return true;
        }

        // Walks 16 rays outward and picks the gentlest one that rises to needY without big steps (terrain may be steeper).
        private static bool FindClimb(MoveState s, Vector3 pos, float needY, out Vector3 top, out float steep)
        {
            // Each of the 16 directions is walked in 1 m steps out to 16 m, with a downward ray at
            // each step.
            top = Vector3.zero;
            steep = 0;
            float best = float.MaxValue;
            int mask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
            for (int i = 0; i < 16; i++)
            {
                Vector3 dir = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
                float lastY = pos.y;
                float steepest = 0;
                for (int m = 1; m <= 16; m++)
                {
                    Vector3 p = pos + dir * m;
                    RaycastHit hit;
                    // A direction ends at a missing hit or water at least 1 m deep.
                    if (!Physics.Raycast(new Vector3(p.x, needY + 4f, p.z), Vector3.down, out hit, needY + 4f - (pos.y - 3f), mask)
                        || RENVOLOR_Water.DepthAt(hit.point) >= 1f) break;
                    float rise = hit.point.y - lastY;
                    // It also ends at a fall of more than 1.5 m, a rise of more than 1 m on
                    // anything but terrain, or any rise over 6 m.
                    if (rise < -1.5f || (rise > 1f && hit.collider.gameObject.layer != s_terrainLayer) || rise > 6f) break;
                    if (rise > steepest) steepest = rise;
                    lastY = hit.point.y;
                    // Reaching within 0.5 m of needY gives a candidate 0.75 m further on. Score is
                    // 3 times the steepest rise plus 0.1 per metre: a steepest rise of 0.8 at 6 m
                    // scores 3.0. Spots within 3 m of earlier tries are skipped.
                    if (hit.point.y >= needY - 0.5f)
                    {
                        Vector3 spot = hit.point + dir * 0.75f;
                        bool tried = false;
                        foreach (Vector3 t in s.ClimbTried)
                        {
                            if (Flat(t, spot) < 3f) { tried = true; break; }
                        }
                        float score = steepest * 3f + m * 0.1f;
                        if (!tried && score < best)
                        {
                            best = score;
                            top = spot;
                            steep = steepest;
                        }
                        break;
                    }
                }
            }
            return best < float.MaxValue;
        }

        private static void Climb(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            Vector3 dir = s.ClimbTop - pos;
            dir.y = 0;
            // Rising 0.3 m counts as progress and clears the jump count.
            if (pos.y > s.ClimbBestY + 0.3f)
            {
                s.ClimbBestY = pos.y;
                s.ClimbProgressAt = now;
                s.ClimbJumps = 0;
            }
            bool atTop = pos.y >= s.ClimbTop.y - 0.6f;
            // At an auto-jump ladder's top while height still rose within the last 0.5 s, the
            // ledge is still lifting. On the ground the companion waits, turning toward the next
            // ladder's foot once per climb.
            if (atTop && s.ClimbLadder && s.ClimbAuto && pos.y < s.ClimbTop.y + 0.3f && now - s.ClimbProgressAt < 0.5f)
            {
                // Still being lifted - wait for it to settle, facing the next ladder.
                if (c.IsOnGround())
                {
                    Halt(ai, c, s);
                    if (s.ClimbFaceAt < s.ClimbStartAt)
                    {
                        s.ClimbFaceAt = now;
                        s.ClimbFace = NextFootDir(s, pos);
                    }
                    if (s.ClimbFace.sqrMagnitude > 0.01f)
                        ai.transform.rotation = Quaternion.RotateTowards(ai.transform.rotation, Quaternion.LookRotation(s.ClimbFace), 360f * Time.deltaTime);
                    return;
                }
                atTop = false;
            }
            bool toFoot = false;
            // Dropping more than 1 m below the climb start on the ground means the ladder was
            // lost, so the climb ends and the searches reopen.
            if (s.ClimbLadder && pos.y < s.ClimbStartY - 1f && c.IsOnGround())
            {
                s.ClimbUntil = 0;
                s.ClimbLadder = false;
                s.NextPlan = 0;
                s.UnstickStep = 0;
                s.NextLadderClimbSearch = 0;
                s.ProgressTime = now;
                s.AnchorTime = now;
                s.Anchor = pos;
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] fell off on the way to the ladder (now at " + Fmt(pos) + ") - looking again");
                return;
            }
            // For auto-jump ladders, walk to the foot first. The first 6 s insist on getting
            // within 0.6 m, later 1.2 m is enough, and stalling for 1.5 s gives up on reaching it
            // exactly.
            if (s.ClimbLadder && !atTop)
            {
                dir = s.ClimbDir;
                float footDist = Flat(pos, s.ClimbBase);
                if (footDist < s.ClimbFootBest - 0.15f)
                {
                    s.ClimbFootBest = footDist;
                    s.ClimbFootAt = now;
                }
                bool stalled = now - s.ClimbFootAt > 1.5f;
                if (s.ClimbAuto && !stalled && pos.y < s.ClimbBase.y + 0.8f && (footDist > 1.2f || (footDist > 0.6f && now - s.ClimbStartAt < 6f)))
                {
                    // Get to the foot first.
                    Vector3 toBase = s.ClimbBase - pos;
                    toBase.y = 0;
                    dir = toBase;
                    toFoot = true;
                    // A floor waypoint is followed until within 0.35 m or for 3 s; a new one is
                    // searched for only when the straight way lacks floor.
                    if (now < s.ClimbViaUntil)
                    {
                        Vector3 toVia = s.ClimbVia - pos;
                        toVia.y = 0;
                        if (toVia.magnitude < 0.35f) s.ClimbViaUntil = 0;
                        else dir = toVia;
                    }
                    else if (!FloorAlong(pos, s.ClimbBase))
                    {
                        Vector3 via;
                        if (FindFloorVia(pos, s.ClimbBase, out via))
                        {
                            s.ClimbVia = via;
                            s.ClimbViaUntil = now + 3f;
                            Vector3 round = via - pos;
                            round.y = 0;
                            dir = round;
                            Dbg("[Move|" + tag + "] going round by " + Fmt(via) + " to the foot of the ladder, keeping to the floor");
                        }
                        else
                        {
                            // No floor way to the foot at all: this climb ends and another ladder
                            // can be chosen.
                            s.ClimbUntil = 0;
                            s.ClimbLadder = false;
                            s.NextPlan = 0;
                            s.UnstickStep = 0;
                            Halt(ai, c, s);
                            s.ProgressTime = now;
                            s.AnchorTime = now;
                            s.Anchor = pos;
                            if (CompanionsPlugin.Log != null)
                                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] no floor all the way to the foot of the ladder at " + Fmt(s.ClimbBase) + " - trying another");
                            return;
                        }
                    }
                    // During the first 8 s the progress clock is kept at most 4 s old, so walking
                    // to the foot does not trip the 5 s no-progress limit.
                    if (now - s.ClimbStartAt < 8f) s.ClimbProgressAt = Mathf.Max(s.ClimbProgressAt, now - 4f);
                }
            }
            // Done at the top, or at a slope climb's target within 0.5 m flat.
            if (atTop || (!toFoot && dir.sqrMagnitude < 0.25f))
            {
                s.ClimbUntil = 0;
                s.NextPlan = 0;
                s.UnstickStep = 0;
                s.Passes = 0;
                s.MainBest = float.MaxValue;
                s.ProgressTime = now;
                s.AnchorTime = now;
                s.Anchor = pos;
                bool wasLadder = s.ClimbLadder;
                // A ladder that reached its top having risen less than 1 m did not help and is set
                // aside for 300 s.
                if (wasLadder && atTop && pos.y - s.ClimbStartY < 1f) MarkBadLadder(s.ClimbLadderId, now, 300f);
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] " + (atTop ? (wasLadder ? "climbed the ladder" : "climbed out") : "reached the climb spot") + " at " + Fmt(pos));
                s.ClimbLadder = false;
                if (wasLadder && atTop)
                {
                    s.LadderClimbsTried.Clear();
                    // After a ladder top, another ladder is climbed straight away if the goal is
                    // still over 1.5 m up; otherwise the companion steps or jumps onto the floor
                    // beyond.
                    if (s.Goal.y > pos.y + 1.5f && c.IsOnGround() && TryStartLadderClimb(ai, c, s, pos, now, tag)) return;
                    LadderTopHop(ai, c, s, pos, now, tag);
                    s.NextLadderClimbSearch = 0;
                    s.NextLadderSearch = 0;
                }
                return;
            }
            dir.Normalize();
            float maxStam = MaxStamina(ai);
            // Under 15% stamina on the ground: rest at least 5 s, until 60%. The deadline is kept
            // at least 6 s ahead so the rest does not end the climb.
            if (maxStam > 0 && (now < s.ClimbRestUntil || Stamina(ai) < maxStam * 0.15f) && c.IsOnGround())
            {
                // Catch breath before going on.
                if (now >= s.ClimbRestUntil) s.ClimbRestUntil = now + 5f;
                if (Stamina(ai) >= maxStam * 0.6f) s.ClimbRestUntil = 0;
                Halt(ai, c, s);
                s.ClimbProgressAt = now;
                s.ClimbUntil = Mathf.Max(s.ClimbUntil, now + 6f);
                return;
            }
            // No height gain for 5 s ends the climb. The idle clock is set back by StillTime so
            // Unstick runs on the next frame, and a ladder is set aside for 300 s.
            if (now - s.ClimbProgressAt > 5f)
            {
                s.ClimbUntil = 0;
                s.AnchorTime = now - StillTime;
                s.UnstickStep = 0;
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] couldn't " + (s.ClimbLadder ? "get up the ladder" : "climb out") + " at " + Fmt(s.ClimbTop) + " (got to " + Fmt(pos) + ")");
                if (s.ClimbLadder) MarkBadLadder(s.ClimbLadderId, now, 300f);
                s.ClimbLadder = false;
                return;
            }
            ai.transform.rotation = Quaternion.LookRotation(dir);
            // Slopes are climbed at a run, ladders at a jog.
            Steer(ai, c, s, dir, !s.ClimbLadder, false);
            if (s.ClimbLadder && s.ClimbAuto)
            {
                // A ladder starting more than 0.4 m above the feet needs jumping at once;
                // otherwise the companion waits 2 s without progress first.
                bool high = s.ClimbBottomY > pos.y + 0.4f;
                if (toFoot || (!high && now - s.ClimbProgressAt < 2f)) return;
                if (c.IsOnGround() && now >= s.NextClimbJump)
                {
                    bool onIt = pos.y > s.ClimbStartY + 0.8f;
                    // After four jumps the ladder is set aside for 120 s, and Unstick runs next
                    // frame.
                    if (s.ClimbJumps >= LadderJumpTries)
                    {
                        s.ClimbUntil = 0;
                        s.AnchorTime = now - StillTime;
                        s.UnstickStep = 0;
                        s.NextPlan = 0;
                        MarkBadLadder(s.ClimbLadderId, now, 120f);
                        if (CompanionsPlugin.Log != null)
                            CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] couldn't get " + (onIt ? "further up" : "onto") + " the ladder at " + Fmt(s.ClimbBase)
                                + " after " + s.ClimbJumps + " jumps (its bottom is " + (s.ClimbBottomY - s.ClimbStartY).ToString("F1") + "m up, best "
                                + (s.ClimbBestY - s.ClimbStartY).ToString("F1") + "m) - trying another way");
                        s.ClimbLadder = false;
                        return;
                    }
                    c.Jump(false);
                    Rigidbody rb = ai.GetComponent<Rigidbody>();
                    // Jumps at most every 1.2 s with a 3 m/s push into the ladder.
                    if (rb != null) { Vector3 v = rb.linearVelocity; v.x = dir.x * 3f; v.z = dir.z * 3f; rb.linearVelocity = v; }
                    s.NextClimbJump = now + 1.2f;
                    s.ClimbJumps++;
                    Dbg("[Move|" + tag + "] jumping " + (onIt ? "up the ladder" : "onto the ladder") + " (try " + s.ClimbJumps + "/" + LadderJumpTries
                        + (high ? ", its bottom is " + (s.ClimbBottomY - pos.y).ToString("F1") + "m up" : "") + ")");
                }
                return;
            }
            // On a slope, jump when the ground 0.9 m ahead is more than 0.4 m higher or when
            // horizontal speed has fallen under 1 m/s, with a 5 m/s push, at most every 0.3 s.
            if (c.IsOnGround() && now >= s.NextClimbJump)
            {
                Vector3 vel = c.GetVelocity();
                vel.y = 0;
                RaycastHit hit;
                if ((Physics.Raycast(pos + dir * 0.9f + Vector3.up * 3f, Vector3.down, out hit, 4f, Mask()) && hit.point.y > pos.y + 0.4f) || vel.magnitude < 1f)
                {
                    c.Jump(false);
                    Rigidbody rb = ai.GetComponent<Rigidbody>();
                    if (rb != null) { Vector3 v = rb.linearVelocity; v.x = dir.x * 5f; v.z = dir.z * 5f; rb.linearVelocity = v; }
                    s.NextClimbJump = now + 0.3f;
                }
            }
        }

        // Trapped well below the last spot a full route was found from - put them back there.
        private static void Rescue(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            // Only with a good spot known, a partial main route, and not swimming or in combat.
            if (!s.HasGood || !s.MainPartial || c.IsSwimming() || ai.IsInCombat) return;
            // The companion must be at least 2 m below the good spot, within 40 m of it, and the
            // spot under 5 minutes old.
            if (pos.y > s.GoodPos.y - 2f || Vector3.Distance(pos, s.GoodPos) > 40f || now - s.GoodAt > 300f) return;
            if (CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] trapped at " + Fmt(pos) + " (" + (s.GoodPos.y - pos.y).ToString("F1") + "m below the last good spot) - moving back to " + Fmt(s.GoodPos));
            ai.RENVOLOR_PlaceAt(s.GoodPos);
            // The good spot is used once; Reset restarts the route from it.
            s.HasGood = false;
            Reset(s, s.Goal, s.GoodPos, now, tag);
        }

        // ---------------------------------------------------------------- straight lines, gaps and hops

        private static bool HopLine(Vector3 from, Vector3 to, out int hops)
        {
            // Without a Character, jump reach and stamina are not checked, and water counts as
            // deep beyond 0.8 m.
            return HopLine(from, to, out hops, null);
        }

        // Can the straight line be walked, hopping small steps and gaps? Sets s_hopWhy when not.
        private static bool HopLine(Vector3 from, Vector3 to, out int hops, Character c)
        {
            // Lines shorter than 1.5 m are refused.
            hops = 0;
            s_hopWhy = null;
            float maxDrop = ModConfig.MaxDrop == null ? 3f : ModConfig.MaxDrop.Value;
            float maxGap = ModConfig.JumpGap == null ? 1.5f : ModConfig.JumpGap.Value;
            Vector3 dir = to - from;
            dir.y = 0;
            float len = dir.magnitude;
            if (len < 1.5f) return false;
            dir /= len;
            Vector3 last = from;
            float gap = 0;
            // Samples every 0.5 m, casting down from 1.5 m above the last floor height.
            for (float d = 0.5f; d <= len + 0.01f; d += 0.5f)
            {
                Vector3 p = from + dir * Mathf.Min(d, len);
                RaycastHit hit;
                bool ground = Physics.Raycast(new Vector3(p.x, last.y + 1.5f, p.z), Vector3.down, out hit, 2f + maxDrop, Mask());
                float rise = ground ? hit.point.y - last.y : -100f;
                // No floor, or a drop beyond MaxDrop, adds 0.5 m of gap. With the default 1.5 m,
                // three such samples in a row are allowed and the fourth fails.
                if (!ground || rise < -maxDrop)
                {
                    gap += 0.5f;
                    if (gap > maxGap) { s_hopWhy = "a drop or gap at " + Fmt(p); return false; }
                    continue;
                }
                if (gap > 0)
                {
                    // Past a gap, the far side must be no more than 0.3 m higher and within jump
                    // reach (plus 0.25 m), with stamina for the jump; each crossed gap counts one
                    // hop.
                    if (rise > 0.3f) { s_hopWhy = "the far side of the gap at " + Fmt(p) + " is too high"; return false; }
                    if (c != null && (!RENVOLOR_Jump.CanAfford(c) || gap + 0.25f > RENVOLOR_Jump.Reach(c, dir, rise)))
                    {
                        s_hopWhy = "the gap at " + Fmt(p) + " is too wide to jump" + (RENVOLOR_Jump.CanAfford(c) ? "" : " (out of stamina)");
                        return false;
                    }
                    hops++;
                    gap = 0;
                }
                // A rise of more than 1.1 m fails, deep water fails, and anything at 1.4 m height
                // between samples fails.
                if (rise > 1.1f) { s_hopWhy = "a step too high at " + Fmt(p); return false; }
                if (c != null ? RENVOLOR_Water.WouldSwim(c, hit.point) : RENVOLOR_Water.DepthAt(hit.point) > 0.8f)
                {
                    s_hopWhy = "deep water at " + Fmt(p);
                    return false;
                }
                if (Physics.Linecast(last + Vector3.up * 1.4f, hit.point + Vector3.up * 1.4f, Mask()))
                {
                    s_hopWhy = "something in the way at " + Fmt(p);
                    return false;
                }
                // A rise of more than 0.35 m counts as a hop.
                if (rise > 0.35f) hops++;
                last = hit.point;
            }
            // The line must end on floor within 1 m of the target's height, with no more than 10
            // hops in all.
            if (gap > 0) { s_hopWhy = "it ends over a drop"; return false; }
            if (Mathf.Abs(last.y - to.y) > 1f) { s_hopWhy = "it doesn't end up at the target's height"; return false; }
            return hops <= 10;
        }

        private static bool GapAhead(Character c, Vector3 pos, Vector3 dir)
        {
            // Floor within MaxDrop 0.6 m ahead means there is no gap.
            float maxDrop = ModConfig.MaxDrop == null ? 3f : ModConfig.MaxDrop.Value;
            float maxGap = ModConfig.JumpGap == null ? 1.5f : ModConfig.JumpGap.Value;
            RaycastHit hit;
            if (Physics.Raycast(pos + dir * 0.6f + Vector3.up * 1.5f, Vector3.down, out hit, 1.5f + maxDrop, Mask())) return false;
            // The first floor found out to the JumpGap setting plus 1 m must be no more than 0.3 m
            // higher, not deep water, affordable and within reach. Reach is cut by 20% when an
            // edge is 0.6 m ahead.
            for (float d = 1f; d <= maxGap + 1f; d += 0.5f)
            {
                if (!Physics.Raycast(pos + dir * d + Vector3.up * 1.5f, Vector3.down, out hit, 1.5f + maxDrop, Mask())) continue;
                float reach = RENVOLOR_Jump.Reach(c, dir, hit.point.y - pos.y);
                float edge;
                if (LedgeAhead(pos, dir, 0.6f, out edge)) reach *= 0.8f;
                return hit.point.y < pos.y + 0.3f && RENVOLOR_Water.DepthAt(hit.point) < 0.8f && RENVOLOR_Jump.CanAfford(c) && d <= reach;
            }
            return false;
        }

        /// <summary>
        /// A step 0.35 to 1.3 m high at 0.7 m ahead counts. So does something in the way at knee
        /// height within 0.7 m with 1 m clear at head height.
        /// </summary>
        private static bool StepAhead(Vector3 pos, Vector3 dir)
        {
            RaycastHit hit;
            if (Physics.Raycast(pos + dir * 0.7f + Vector3.up * 2f, Vector3.down, out hit, 2.5f, Mask())
                && hit.point.y > pos.y + 0.35f && hit.point.y < pos.y + 1.3f) return true;
            return Physics.Raycast(pos + Vector3.up * 0.4f, dir, 0.7f, Mask()) && !Physics.Raycast(pos + Vector3.up * 1.4f, dir, 1f, Mask());
        }

        // ---------------------------------------------------------------- fire

        public static bool InFire(Vector3 p)
        {
            // Tests a point 0.3 m above p against burning areas within 0.3 m; any exception counts
            // as no fire.
            try
            {
                return EffectArea.IsPointInsideArea(p + Vector3.up * 0.3f, EffectArea.Type.Burning, 0.3f) != null;
            }
            catch
            {
                return false;
            }
        }

        private static bool FireExit(Vector3 pos, Vector3 prefer, out Vector3 dir)
        {
            // Starting from the preferred direction, the search alternates sides in 45° steps: 0,
            // -45, 45, -90, 90, -135, 135 and -180, at 1.5, 2.5 and 3.5 m.
            dir = Vector3.zero;
            prefer.y = 0;
            if (prefer.sqrMagnitude < 0.01f) prefer = Vector3.forward;
            prefer.Normalize();
            for (float r = 1.5f; r <= 3.6f; r++)
            {
                for (int i = 0; i < 8; i++)
                {
                    float angle = (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 45f;
                    Vector3 d = Quaternion.Euler(0, angle, 0) * prefer;
                    if (!InFire(pos + d * r) && !DropAhead(pos, d, 1f, 1.2f)) { dir = d; return true; }
                }
            }
            return false;
        }

        private static bool SafeSpot(Vector3 pos, out Vector3 spot)
        {
            // Searches rings of 1.5, 2.25, 3, 3.75 and 4.5 m in 12 directions for floor within 1.2
            // m of the companion's height. The spot must be free of fire, furniture and water over
            // 0.5 m, with a clear capsule from 0.5 to 1.6 m above it.
            spot = pos;
            for (float r = 1.5f; r <= 5f; r += 0.75f)
            {
                for (int i = 0; i < 12; i++)
                {
                    RaycastHit hit;
                    if (!Physics.Raycast(pos + Quaternion.Euler(0, i * 30f, 0) * Vector3.forward * r + Vector3.up * 2f, Vector3.down, out hit, 4f, Mask())) continue;
                    if (Mathf.Abs(hit.point.y - pos.y) > 1.2f || InFire(hit.point) || RENVOLOR_Chests.IsFurniture(hit.collider)
                        || RENVOLOR_Water.DepthAt(hit.point) > 0.5f) continue;
                    if (Physics.CheckCapsule(hit.point + Vector3.up * 0.5f, hit.point + Vector3.up * 1.6f, 0.3f, Mask())) continue;
                    spot = hit.point;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true whenever the companion stands in fire on the ground, so GoInner leaves
        /// movement to it for that frame even when no way out exists.
        /// </summary>
        public static bool EscapeFire(CompanionAI ai)
        {
            if (ai == null) return false;
            Character c = ai.GetComponent<Character>();
            int id = ai.gameObject.GetInstanceID();
            if (c == null || c.IsAttached() || c.IsDead()) return false;
            Vector3 pos = ai.transform.position;
            // Leaving the fire forgets when it started.
            if (!InFire(pos)) { s_fireSince.Remove(id); return false; }
            if (!c.IsOnGround()) return false;
            float now = Time.time;
            float since;
            if (!s_fireSince.TryGetValue(id, out since)) { since = now; s_fireSince[id] = now; }
            Vector3 exit;
            bool canExit = FireExit(pos, ai.transform.forward, out exit);
            float logged;
            if (!s_fireLog.TryGetValue(id, out logged) || now - logged > 10f)
            {
                s_fireLog[id] = now;
                Dbg("[Move] standing in a fire at " + Fmt(pos) + " - " + (canExit ? "stepping out" : "no clear way out"));
            }
            Vector3 safe;
            // After 3 s still in fire, the companion is placed on a safe spot nearby.
            if (now - since > 3f && SafeSpot(pos, out safe))
            {
                ai.RENVOLOR_PlaceAt(safe);
                s_fireSince.Remove(id);
                Dbg("[Move] still in the fire after 3s (stuck in it?) - moved to " + Fmt(safe));
                return true;
            }
            float jumped;
            // After 1 s in fire, leap out along the exit direction, at most every 1.2 s; in
            // between, run toward the exit.
            if (canExit && now - since > 1f && (!s_fireJump.TryGetValue(id, out jumped) || now - jumped > 1.2f))
            {
                s_fireJump[id] = now;
                RENVOLOR_Jump.Leap(ai, c, exit);
                Dbg("[Move] jumping out of the fire");
                return true;
            }
            if (canExit) ai.MoveTowards(exit, true);
            return true;
        }

        // ---------------------------------------------------------------- edges and clearance

        private static bool LedgeAhead(Vector3 pos, Vector3 dir, float dist, out float drop)
        {
            // A floor within MaxDrop below the point means no ledge. Nothing within 60 m reports a
            // 60 m drop. Water at least 1 m deep below is not a ledge.
            drop = 0;
            float maxDrop = ModConfig.MaxDrop == null ? 3f : ModConfig.MaxDrop.Value;
            Vector3 p = pos + dir.normalized * dist;
            RaycastHit hit;
            if (Physics.SphereCast(p + Vector3.up * 1f, 0.25f, Vector3.down, out hit, 1f + maxDrop, Mask())) return false;
            if (!Physics.Raycast(p + Vector3.up * 1f, Vector3.down, out hit, 60f, Mask())) { drop = 60f; return true; }
            if (RENVOLOR_Water.DepthAt(hit.point) >= 1f) return false;
            drop = pos.y - hit.point.y;
            return drop > maxDrop;
        }

        /// <summary>
        /// True when there is no floor within maxDrop below the point, or it lies under water at
        /// least 1 m deep. A zero direction is never a drop.
        /// </summary>
        public static bool DropAhead(Vector3 pos, Vector3 dir, float dist, float maxDrop)
        {
            dir.y = 0;
            if (dir.sqrMagnitude < 0.0001f) return false;
            RaycastHit hit;
            if (!Physics.Raycast(pos + dir.normalized * dist + Vector3.up * 1.5f, Vector3.down, out hit, 1.5f + maxDrop, Mask())) return true;
            return RENVOLOR_Water.DepthAt(hit.point) >= 1f;
        }

        /// <summary>
        /// Hops forward with a 4 m/s push and runs on for 0.7 s. When swimming, in the air or
        /// facing a drop, it sidesteps instead.
        /// </summary>
        private static void Hop(CompanionAI ai, Character c, MoveState s, Vector3 pos, Vector3 dir, float now, string tag, string why)
        {
            if (c.IsSwimming() || !c.IsOnGround() || DropAhead(pos, dir, 1.5f, 1.2f))
            {
                Sidestep(ai, c, s, pos, dir, now, tag, why, true);
                return;
            }
            ai.transform.rotation = Quaternion.LookRotation(dir);
            c.Jump(false);
            Rigidbody rb = ai.GetComponent<Rigidbody>();
            if (rb != null) { Vector3 v = rb.linearVelocity; v.x = dir.x * 4f; v.z = dir.z * 4f; rb.linearVelocity = v; }
            s.StepDir = dir;
            s.StepRun = true;
            s.StepUntil = now + 0.7f;
            Dbg("[Move|" + tag + "] stuck (" + why + ") at " + Fmt(pos) + " - jumping toward " + Fmt(pos + dir * 2f));
        }

        /// <summary>
        /// Clear for 1.5 m.
        /// </summary>
        private static bool Clear(Vector3 pos, Vector3 dir)
        {
            return Clear(pos, dir, 1.5f);
        }

        /// <summary>
        /// Clear, and no drop of more than 1.2 m at 1.5 m.
        /// </summary>
        private static bool SafeClear(Vector3 pos, Vector3 dir)
        {
            return Clear(pos, dir) && !DropAhead(pos, dir, 1.5f, 1.2f);
        }

        /// <summary>
        /// Clear means nothing at knee height along the way and floor at the end no more than 1.2 m
        /// below, not under water at least 1 m deep.
        /// </summary>
        private static bool Clear(Vector3 pos, Vector3 dir, float dist)
        {
            if (Physics.Raycast(pos + Vector3.up * 0.5f, dir, dist, Mask())) return false;
            RaycastHit hit;
            if (!Physics.Raycast(pos + dir * dist + Vector3.up * 1.5f, Vector3.down, out hit, 4f, Mask())) return false;
            if (hit.point.y < pos.y - 1.2f) return false;
            return RENVOLOR_Water.DepthAt(hit.point) < 1f;
        }

        // Well above the goal: step off a safe drop that lands closer to its height.
        private static bool TryDropDown(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            // Only on dry ground and only when at least 1.5 m above the goal.
            if (c.IsSwimming() || !c.IsOnGround()) return false;
            Vector3 goal = s.Goal;
            float above = pos.y - goal.y;
            if (above < 1.5f) return false;
            // The largest drop allowed is the smaller of the StuckDrop setting (default 8 m) and
            // the safe fall height reported by CompanionFallDamagePatch.SafeDrop.
            float maxDrop = Mathf.Min(ModConfig.StuckDrop == null ? 8f : ModConfig.StuckDrop.Value, CompanionFallDamagePatch.SafeDrop(c, 0.3f));
            float flat = Flat(pos, goal);
            float best = float.MaxValue;
            Vector3 bestDir = Vector3.zero, land = Vector3.zero;
            float bestOn = 0;
            for (int i = 0; i < 16; i++)
            {
                Vector3 dir = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
                if (!Clear(pos, dir, 1f)) continue;
                // Each clear direction is scanned 0.6 to 3 m out, and the first spot at least 1.2
                // m lower ends it. Too far a fall, deep water or moving more than 4 m further from
                // the goal ends it without a candidate.
                for (float on = 0.6f; on <= 3.01f; on += 0.3f)
                {
                    Vector3 p = pos + dir * on;
                    RaycastHit hit;
                    if (!Physics.Raycast(new Vector3(p.x, pos.y + 1f, p.z), Vector3.down, out hit, maxDrop + 1.5f, Mask()))
                    {
                        if (on > 0.6f) break;
                        continue;
                    }
                    float fall = pos.y - hit.point.y;
                    if (fall < 1.2f) continue;
                    if (fall > maxDrop || RENVOLOR_Water.DepthAt(hit.point) > 1f) break;
                    float left = Flat(hit.point, goal);
                    if (left > flat + 4f) break;
                    // Score favours landing near the goal's height, then closeness, then a short
                    // fall. For example, 1 m off in height, 5 m away, with a 3 m fall scores 4.1.
                    float score = Mathf.Abs(hit.point.y - goal.y) * 2f + left * 0.3f + fall * 0.2f;
                    if (score < best)
                    {
                        best = score;
                        bestDir = dir;
                        land = hit.point;
                        bestOn = on;
                    }
                    break;
                }
            }
            // The drop must improve the height difference by more than 1 m.
            if (bestDir == Vector3.zero || Mathf.Abs(land.y - goal.y) > above - 1f) return false;
            ai.transform.rotation = Quaternion.LookRotation(bestDir);
            Rigidbody rb = ai.GetComponent<Rigidbody>();
            if (rb != null) { Vector3 v = rb.linearVelocity; v.x = bestDir.x * 3f; v.z = bestDir.z * 3f; rb.linearVelocity = v; }
            s.StepDir = bestDir;
            s.StepRun = false;
            // The push is 3 m/s, and the scripted step lasts longer for further spots: 0.5 s plus
            // 0.3 s per metre, so 1.8 m gives 1.04 s.
            s.StepUntil = now + 0.5f + bestOn * 0.3f;
            if (CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] " + above.ToString("F1") + "m above where it needs to be - dropping down to " + Fmt(land) + " (" + (pos.y - land.y).ToString("F1") + "m)");
            return true;
        }

        // A little below the goal: jump up onto a ledge within jumping height.
        private static bool TryHopUp(CompanionAI ai, Character c, MoveState s, Vector3 pos, float now, string tag)
        {
            // Only on dry ground, and at most six hop-ups per goal.
            if (c.IsSwimming() || !c.IsOnGround() || s.HopUpTries >= 6) return false;
            Vector3 target = s.HasGood && s.GoodPos.y > pos.y + 0.5f && Vector3.Distance(pos, s.GoodPos) < 40f ? s.GoodPos : s.Goal;
            float below = target.y - pos.y;
            // The target must be 0.5 to 6 m above and within 15 m flat.
            if (below < 0.5f || below > 6f || Flat(pos, target) > 15f) return false;
            float jumpUp = c.m_jumpForce * c.m_jumpForce / (2f * Mathf.Max(1f, -Physics.gravity.y)) * 0.85f;
            Vector3 toTarget = target - pos;
            toTarget.y = 0;
            Vector3 ahead = toTarget.sqrMagnitude > 0.04f ? toTarget.normalized : ai.transform.forward;
            float best = float.MinValue;
            float bestOn = 0;
            Vector3 bestDir = Vector3.zero, land = Vector3.zero;
            // Twelve directions in 30° steps from the target direction, each scanned 0.6 to 2.6 m
            // out for the first ledge.
            for (int i = 0; i < 12; i++)
            {
                Vector3 dir = Quaternion.Euler(0, i * 30f, 0) * ahead;
                for (float on = 0.6f; on <= 2.61f; on += 0.4f)
                {
                    Vector3 p = pos + dir * on;
                    RaycastHit hit;
                    if (!Physics.Raycast(new Vector3(p.x, pos.y + jumpUp + 1f, p.z), Vector3.down, out hit, jumpUp + 1.5f, Mask())) continue;
                    float up = hit.point.y - pos.y;
                    // A ledge must be 0.4 m up to jump height, flat enough (surface normal y at
                    // least 0.6), have 1.2 m head room, and be within reach.
                    if (up < 0.4f || up > jumpUp || hit.normal.y < 0.6f) continue;
                    if (Physics.Raycast(new Vector3(p.x, hit.point.y + 0.1f, p.z), Vector3.up, 1.2f, Mask()) || RENVOLOR_Jump.Reach(c, dir, up) < on) continue;
                    // Highest landing wins, less 0.004 per degree off the target direction, so a
                    // 90° turn costs the same as 0.36 m of height.
                    float score = hit.point.y - Vector3.Angle(dir, ahead) * 0.004f;
                    if (score > best)
                    {
                        best = score;
                        bestDir = dir;
                        land = hit.point;
                        bestOn = on;
                    }
                    break;
                }
            }
            if (bestDir == Vector3.zero) return false;
            s.HopUpTries++;
            RENVOLOR_Jump.Leap(ai, c, bestDir);
            s.StepDir = bestDir;
            s.StepRun = true;
            s.StepUntil = now + 0.6f;
            if (CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogInfo("[Move|" + tag + "] " + below.ToString("F1") + "m below where it needs to be - jumping up onto " + Fmt(land)
                    + " (" + (land.y - pos.y).ToString("F1") + "m up, " + bestOn.ToString("F1") + "m on)");
            return true;
        }

        // No route from here: a nearby spot a step or two away that has one (a full one preferred).
        private static bool FindRouteStart(Vector3 pos, Vector3 goal, out Vector3 start)
        {
            // Two rings, 1.5 and 2.5 m, in eight directions; the outer ring is searched only when
            // the inner found no full route.
            start = Vector3.zero;
            float best = float.MaxValue;
            bool bestFull = false;
            for (int ring = 1; ring <= 2; ring++)
            {
                float r = ring == 1 ? 1.5f : 2.5f;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 dir = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
                    if (!Clear(pos, dir, r)) continue;
                    RaycastHit hit;
                    Vector3 p = pos + dir * r;
                    if (!Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out hit, 4f, Mask())) continue;
                    p = hit.point;
                    s_tmp.Clear();
                    if (!GetPath(p, goal, s_tmp, RENVOLOR_CompanionNavMesh.AgentOrHumanoid, false)) continue;
                    Vector3 end = s_tmp[s_tmp.Count - 1];
                    // A full route ends within 1.5 m flat and 2.2 m in height of the goal. A full
                    // one always beats a partial one, and among equals the shorter wins, with a
                    // partial route's remaining straight gap added.
                    bool full = Flat(end, goal) <= 1.5f && Mathf.Abs(end.y - goal.y) <= 2.2f;
                    float len = r + PathLength(p, s_tmp);
                    if (!full) len += Vector3.Distance(end, goal);
                    if ((full && !bestFull) || (full == bestFull && len < best))
                    {
                        best = len;
                        bestFull = full;
                        start = p;
                    }
                }
                if (bestFull) break;
            }
            return best < float.MaxValue;
        }

        private static bool FindDetour(Vector3 pos, Vector3 goal, Vector3 dir, out Vector3 det)
        {
            // Tries points 4 m to each side and then 7 m, each 1.5 m back, and takes the first
            // with a full route whose end is at least 2 m away.
            det = Vector3.zero;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            for (int i = 0; i < 4; i++)
            {
                float off = (i < 2 ? 4f : 7f) * (i % 2 == 0 ? 1f : -1f);
                Vector3 p = pos + side * off - dir * 1.5f;
                s_tmp.Clear();
                if (GetPath(pos, p, s_tmp, RENVOLOR_CompanionNavMesh.AgentOrHumanoid, true))
                {
                    det = s_tmp[s_tmp.Count - 1];
                    if (Flat(det, pos) >= 2f) return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- water

        private static bool TryWaterJump(CompanionAI ai, Character c, MoveState s, Vector3 pos, Vector3 dir, float now, string tag)
        {
            // Scans 0.5 to 6 m ahead. wetAt is the first spot deeper than JumpWaterDepth; if none
            // appears within 1.5 m, no water is close. dryAt is the first spot after that
            // shallower than the smaller of JumpWaterDepth and 0.3. deep records water over the
            // swim limit.
            float swimDepth = RENVOLOR_Water.SwimLimit(c);
            float jumpDepth = ModConfig.JumpWaterDepth == null ? 0.3f : ModConfig.JumpWaterDepth.Value;
            float jumpWidth = ModConfig.JumpWaterWidth == null ? 3f : ModConfig.JumpWaterWidth.Value;
            float wetAt = -1f;
            float dryAt = -1f;
            bool deep = false;
            for (float d = 0.5f; d <= 6f; d += 0.5f)
            {
                float depth = RENVOLOR_Water.DepthAt(pos + dir * d);
                if (wetAt < 0)
                {
                    if (depth > jumpDepth) wetAt = d;
                    else if (d > 1.5f) return false;
                }
                else if (depth < Mathf.Min(jumpDepth, 0.3f))
                {
                    dryAt = d;
                    break;
                }
                if (wetAt >= 0 && depth > swimDepth) deep = true;
            }
            if (wetAt < 0) return false;
            // Not within 6 s of the last leap in a direction more than about 107° away from it
            // (dot below -0.3).
            if (now - s.LastWaterJumpAt < 6f && Vector3.Dot(dir, s.LastWaterJumpDir) < -0.3f)
            {
                // Don't jump straight back over what we just crossed.
                s.NextWaterPeek = now + 1f;
                return false;
            }
            float landY = dryAt > 0 ? RENVOLOR_Water.GroundAt(pos + dir * dryAt) : pos.y;
            // Leap the whole stretch when it is no wider than JumpWaterWidth, the far side is less
            // than 1 m higher and within reach, and stamina allows. For example, wet at 1 m and
            // dry at 3 m is 2 m wide.
            if (!s.Quiet && dryAt > 0 && dryAt - wetAt <= jumpWidth && landY < pos.y + 1f && RENVOLOR_Jump.CanAfford(c) && dryAt <= RENVOLOR_Jump.Reach(c, dir, landY - pos.y))
            {
                Leap(ai, c, dir, 6.5f);
                s.NextJump = now + 0.8f;
                s.StepDir = dir;
                s.StepRun = true;
                s.StepUntil = now + 0.6f;
                s.LastWaterJumpDir = dir;
                s.LastWaterJumpAt = now;
                Dbg("[Move|" + tag + "] jumping the " + (deep ? "stream" : "shallow water") + " at " + Fmt(pos + dir * wetAt));
                return true;
            }
            // From the bank, with a quarter of stamina spare, leap as far as reach allows (at
            // least 2 m, at most 6 m) onto ground that is not swimming depth, under 0.5 m higher
            // and not more than MaxDrop lower.
            if (!s.Quiet && wetAt <= 1.5f && RENVOLOR_Jump.HasSpare(c, 0.25f))
            {
                float reach = RENVOLOR_Jump.Reach(c, dir, 0f);
                if (reach >= 2f)
                {
                    Vector3 land = pos + dir * Mathf.Min(reach, 6f);
                    float ground = RENVOLOR_Water.GroundAt(land);
                    float maxDrop = ModConfig.MaxDrop == null ? 3f : ModConfig.MaxDrop.Value;
                    if (!RENVOLOR_Water.WouldSwim(c, land) && ground < pos.y + 0.5f && ground > pos.y - maxDrop)
                    {
                        Leap(ai, c, dir, 6.5f);
                        s.NextJump = now + 0.8f;
                        s.StepDir = dir;
                        s.StepRun = true;
                        s.StepUntil = now + 0.6f;
                        s.LastWaterJumpDir = dir;
                        s.LastWaterJumpAt = now;
                        Dbg("[Move|" + tag + "] jumping as far across the water as it can (lands at " + Fmt(land) + ")");
                        return true;
                    }
                }
            }
            // Shallow water is simply walked through; the next scan is a second later.
            if (!deep)
            {
                s.NextWaterPeek = now + 1f;
                return false;
            }
            // Too tired at the bank: stop and wait for stamina, which GoInner handles from the
            // next frame.
            if (s.TooTired && wetAt <= 1.5f)
            {
                s.WaitStamina = true;
                s.WaitStart = now;
                Halt(ai, c, s);
                Dbg("[Move|" + tag + "] too tired to swim across - waiting on the bank");
                return true;
            }
            // No far side within 6 m, the bank within 1 m and more than 3 m of swimming on the
            // route: dive in, at most every 20 s.
            if (dryAt < 0 && now >= s.NextDive && wetAt <= 1f && !s.WaitStamina && s.RouteSwim > 3f)
            {
                Leap(ai, c, dir, 5f);
                s.NextJump = now + 1.5f;
                s.NextDive = now + 20f;
                s.StepDir = dir;
                s.StepRun = true;
                s.StepUntil = now + 0.6f;
                Dbg("[Move|" + tag + "] diving in at " + Fmt(pos + dir * wetAt));
                return true;
            }
            return false;
        }

        private static void Leap(CompanionAI ai, Character c, Vector3 dir, float speed)
        {
            // The speed argument is not passed on; RENVOLOR_Jump.Leap decides the leap.
            RENVOLOR_Jump.Leap(ai, c, dir);
        }

        // While swimming without a route: the closest spot around where we can stand, leaning toward the goal.
        private static bool FindShore(Character c, Vector3 pos, Vector3 goal, out Vector3 best)
        {
            // Rings of 3, 5, 8 and 12 m in 16 directions.
            best = Vector3.zero;
            float bestScore = float.MaxValue;
            bool found = false;
            float swimDepth = RENVOLOR_Water.SwimLimit(c);
            float[] rings = { 3f, 5f, 8f, 12f };
            for (int ring = 0; ring < rings.Length; ring++)
            {
                for (int i = 0; i < 16; i++)
                {
                    float r = rings[ring];
                    float angle = i * 22.5f * Mathf.Deg2Rad;
                    Vector3 p = pos + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * r;
                    float level = RENVOLOR_Water.WaterLevel(p);
                    // A level below -1000 means no water there, so the companion's own height is
                    // used.
                    if (level < -1000f) level = pos.y;
                    float ground = RENVOLOR_Water.GroundAt(new Vector3(p.x, level + 0.5f, p.z));
                    // Standable means water shallower than the swim limit less 0.3 m and ground no
                    // more than 1 m above the surface. Score is ring radius plus 0.6 of the
                    // distance to the goal.
                    if (level - ground > swimDepth - 0.3f || ground - level > 1f) continue;
                    float score = r + Vector3.Distance(new Vector3(p.x, ground, p.z), goal) * 0.6f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = new Vector3(p.x, ground, p.z);
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// 0 when there is no CompanionStamina; callers treat 0 as no stamina limits.
        /// </summary>
        private static float MaxStamina(Component c)
        {
            CompanionStamina st = c.GetComponent<CompanionStamina>();
            return st != null ? st.MaxStamina : 0f;
        }

        /// <summary>
        /// 999 when there is no stamina component or no maximum, so every stamina check passes.
        /// </summary>
        private static float Stamina(Component c)
        {
            CompanionStamina st = c.GetComponent<CompanionStamina>();
            return st != null && st.MaxStamina > 0f ? st.Stamina : 999f;
        }

        // ---------------------------------------------------------------- doors

        private static bool DoorClosed(Door d)
        {
            // Closed means the networked "state" value is 0. A null door, or one without a valid
            // ZNetView, counts as not closed.
            if (d == null) return false;
            ZNetView nv = d.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt("state", 0) == 0;
        }

        /// <summary>
        /// Whether DoorHandler accepts it as a closed door to use; any exception counts as no.
        /// </summary>
        private static bool Usable(Door d)
        {
            try
            {
                return d != null && DoorHandler.IsValidClosedDoor(d);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The nearest usable closed door around a point 1 m up, by DoorDist, accepted within range
        /// plus 0.5 m.
        /// </summary>
        private static Door DoorNear(Vector3 pos, float range)
        {
            int n = Physics.OverlapSphereNonAlloc(pos + Vector3.up, range, s_doorCols, LayerMask.GetMask("piece", "piece_nonsolid", "Default"));
            Door best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Door d = s_doorCols[i] != null ? s_doorCols[i].GetComponentInParent<Door>() : null;
                if (!Usable(d)) continue;
                float dist = RENVOLOR_Nav.DoorDist(pos, d.transform.position);
                if (dist < bestDist) { bestDist = dist; best = d; }
            }
            return bestDist <= range + 0.5f ? best : null;
        }

        /// <summary>
        /// Looks from 1 m up toward the target at up to 2.5 m; the ray ends 1 m above the higher of
        /// the target and the companion.
        /// </summary>
        private static Door DoorAhead(Vector3 pos, Vector3 target)
        {
            Vector3 from = pos + Vector3.up * 1f;
            Vector3 to = new Vector3(target.x, Mathf.Max(target.y, pos.y) + 1f, target.z) - from;
            float len = Mathf.Min(to.magnitude, 2.5f);
            if (len < 0.2f) return null;
            RaycastHit hit;
            if (!Physics.Raycast(from, to.normalized, out hit, len, LayerMask.GetMask("piece", "Default"))) return null;
            Door d = hit.collider != null ? hit.collider.GetComponentInParent<Door>() : null;
            return Usable(d) ? d : null;
        }

        // Go through a doorway on the route square-on: line up in front of it, then head straight through.
        private static Vector3 DoorwayLine(MoveState s, Vector3 pos, Vector3 target, float now, string tag)
        {
            // A doorway is searched for every 0.4 s while none is being crossed.
            if (s.PassDoor == null && now >= s.NextDoorwayCheck)
            {
                s.NextDoorwayCheck = now + 0.4f;
                float side;
                Door found = DoorwayOnRoute(s, pos, out side);
                if (found != null)
                {
                    s.PassDoor = found;
                    s.PassSide = side;
                    Dbg("[Move|" + tag + "] lining up with the " + found.m_name + " at " + Fmt(found.transform.position));
                }
            }
            Door door = s.PassDoor;
            if (door == null) return target;
            ZNetView nv = door.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                s.PassDoor = null;
                return target;
            }
            Vector3 at = door.transform.position;
            Vector3 fwd = door.transform.forward;
            fwd.y = 0;
            if (fwd.sqrMagnitude < 0.01f)
            {
                s.PassDoor = null;
                return target;
            }
            fwd.Normalize();
            Vector3 off = pos - at;
            off.y = 0;
            // depth is the distance in front of the door on the side the companion started on.
            // across is the sideways offset from the door's centre.
            float depth = Vector3.Dot(off, fwd) * s.PassSide;
            float across = Vector3.Dot(off, new Vector3(fwd.z, 0, -fwd.x));
            // Past the door by 0.9 m, more than 5 m away or 2.5 m off in height: the doorway is
            // done, and the route is replanned.
            if (depth < -0.9f || off.magnitude > 5f || Mathf.Abs(pos.y - at.y) > 2.5f)
            {
                // Through, or wandered off - done with this doorway.
                s.PassDoor = null;
                s.NextDoorwayCheck = now + 1f;
                s.NextPlan = 0;
                return target;
            }
            Vector3 approach = fwd * s.PassSide;
            // Still in front and more than 0.25 m off-centre, aim at a point straight in front
            // between 0.8 and 1.4 m out. For example, at depth 2 and 0.6 m off it aims 1.4 m in
            // front of the door.
            if (depth > 0.35f && Mathf.Abs(across) > 0.25f)
            {
                Vector3 front = at + approach * Mathf.Clamp(depth, 0.8f, 1.4f);
                return new Vector3(front.x, pos.y, front.z);
            }
            // Centred, or already close: aim 1.4 m beyond the door on the far side, at the
            // companion's own height.
            Vector3 beyond = at - approach * 1.4f;
            return new Vector3(beyond.x, pos.y, beyond.z);
        }

        // The nearest door whose doorway the next few metres of the route pass through; side = which side we're on.
        private static Door DoorwayOnRoute(MoveState s, Vector3 pos, out float side)
        {
            // Only doors within 5 m of a point 1 m up and within 2.5 m in height are considered.
            side = 0;
            if (s.Path.Count == 0) return null;
            int n = Physics.OverlapSphereNonAlloc(pos + Vector3.up, 5f, s_doorCols, LayerMask.GetMask("piece", "piece_nonsolid", "Default"));
            Door best = null;
            float bestLen = float.MaxValue;
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < n; i++)
            {
                Door d = s_doorCols[i] != null ? s_doorCols[i].GetComponentInParent<Door>() : null;
                if (d == null || !seen.Add(d.GetInstanceID())) continue;
                Vector3 at = d.transform.position;
                if (Mathf.Abs(at.y - pos.y) > 2.5f) continue;
                Vector3 fwd = d.transform.forward;
                fwd.y = 0;
                if (fwd.sqrMagnitude < 0.01f) continue;
                fwd.Normalize();
                Vector3 prev = pos;
                float walked = 0;
                // Follows at most the next 6 m of route from the current corner.
                for (int k = Mathf.Clamp(s.Corner, 0, s.Path.Count - 1); k < s.Path.Count && walked < 6f; k++)
                {
                    Vector3 next = s.Path[k];
                    float before = Vector3.Dot(new Vector3(prev.x - at.x, 0, prev.z - at.z), fwd);
                    float after = Vector3.Dot(new Vector3(next.x - at.x, 0, next.z - at.z), fwd);
                    // A leg crosses the door's plane when its ends lie on opposite sides or it
                    // ends on the plane. The crossing point is interpolated by the distances to
                    // the plane.
                    if (before * after < 0f || Mathf.Abs(after) < 0.05f)
                    {
                        float t = Mathf.Abs(before) / Mathf.Max(0.001f, Mathf.Abs(before) + Mathf.Abs(after));
                        Vector3 cross = Vector3.Lerp(prev, next, t);
                        Vector3 off = cross - at;
                        off.y = 0;
                        // It must cross within 1.3 m of the door and start more than 0.5 m before
                        // the plane. The door crossed soonest along the route wins, and side
                        // records which side the route starts on.
                        if (off.magnitude <= 1.3f && Mathf.Abs(before) > 0.5f)
                        {
                            float len = walked + Vector3.Distance(prev, cross);
                            if (len < bestLen)
                            {
                                bestLen = len;
                                best = d;
                                side = Mathf.Sign(before);
                            }
                        }
                        break;
                    }
                    walked += Vector3.Distance(prev, next);
                    prev = next;
                }
            }
            return best;
        }

        // An open door leaf in the way ahead that we may close.
        private static Door OpenLeafAhead(Vector3 pos, Vector3 target)
        {
            // Looks up to 1.6 m toward the target at three heights.
            Vector3 dir = target - pos;
            dir.y = 0;
            float len = Mathf.Min(dir.magnitude, 1.6f);
            if (len < 0.2f) return null;
            Vector3 n = dir.normalized;
            float[] heights = { 0.5f, 1f, 1.5f };
            for (int i = 0; i < heights.Length; i++)
            {
                RaycastHit hit;
                if (!Physics.Raycast(pos + Vector3.up * heights[i], n, out hit, len, LayerMask.GetMask("piece", "Default", "piece_nonsolid"))) continue;
                Door d = hit.collider != null ? hit.collider.GetComponentInParent<Door>() : null;
                // Only an open door without a key, with access allowed by PrivateArea.CheckAccess,
                // and not closed by a companion within the last 8 s.
                if (d == null || DoorClosed(d) || d.m_keyItem != null) continue;
                if (d.m_checkGuardStone && !PrivateArea.CheckAccess(d.transform.position, 0f, false, false)) continue;
                float until;
                if (s_leafClosed.TryGetValue(d.GetInstanceID(), out until) && Time.time < until) continue;
                return d;
            }
            return null;
        }

        private static Door OpenDoorNear(Vector3 pos, float range)
        {
            // Same rules as OpenLeafAhead, but any direction, picking the door whose collider is
            // nearest to a point 1 m up.
            int n = Physics.OverlapSphereNonAlloc(pos + Vector3.up, range, s_doorCols, LayerMask.GetMask("piece", "piece_nonsolid", "Default"));
            Door best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider col = s_doorCols[i];
                Door d = col != null ? col.GetComponentInParent<Door>() : null;
                if (d == null || DoorClosed(d) || d.m_keyItem != null) continue;
                if (d.m_checkGuardStone && !PrivateArea.CheckAccess(d.transform.position, 0f, false, false)) continue;
                float until;
                if (s_leafClosed.TryGetValue(d.GetInstanceID(), out until) && Time.time < until) continue;
                float dist = Vector3.Distance(pos + Vector3.up, col.ClosestPoint(pos + Vector3.up));
                if (dist < bestDist) { bestDist = dist; best = d; }
            }
            return best;
        }

        private static void CloseDoor(CompanionAI ai, Character c, Door d, string tag)
        {
            if (d == null || DoorClosed(d)) return;
            // The door is marked for 8 s even if closing fails, so it is not tried again every
            // frame. The whole map is cleared once it passes 200 entries.
            s_leafClosed[d.GetInstanceID()] = Time.time + 8f;
            if (s_leafClosed.Count > 200) s_leafClosed.Clear();
            Vector3 look = d.transform.position - ai.transform.position;
            look.y = 0;
            if (look.sqrMagnitude > 0.01f) ai.transform.rotation = Quaternion.LookRotation(look.normalized);
            Humanoid h = c as Humanoid;
            bool done = false;
            try
            {
                done = h != null && d.Interact(h, false, false);
            }
            catch
            {
                done = false;
            }
            Dbg("[Move|" + tag + "] " + (done ? "closed" : "couldn't close") + " the " + d.m_name + " at " + Fmt(d.transform.position) + " - it was open towards us and in the way");
        }

        /// <summary>
        /// True when the goal can be reached by a straight hop line, a hop bridge or a route door;
        /// see CanGetTo.
        /// </summary>
        public static bool ReachableViaDoor(Vector3 pos, Vector3 goal)
        {
            return CanGetTo(pos, goal);
        }

        // Closed doors near the goal, searched breadth-first up to three doors deep: the first door of the
        // shortest chain that ends with a route to the goal, and the spot to walk to in front of it.
        private static Door RouteDoor(Vector3 pos, Vector3 goal, out Vector3 spot, Door skip)
        {
            // Collects usable closed doors from pieces within 35 m of the goal, and within 20 m of
            // the companion too when the goal is more than 20 m away.
            spot = Vector3.zero;
            s_doors.Clear();
            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(goal, 35f, s_pieces);
            if (Flat(pos, goal) > 20f) Piece.GetAllPiecesInRadius(pos, 20f, s_pieces);
            for (int i = 0; i < s_pieces.Count; i++)
            {
                Piece piece = s_pieces[i];
                Door d = piece != null ? piece.GetComponentInChildren<Door>() : null;
                if (Usable(d) && d != skip && !s_doors.Contains(d)) s_doors.Add(d);
            }
            if (s_doors.Count == 0) return null;
            Vector3 mid = (pos + goal) * 0.5f;
            // Keeps the eight doors nearest the midpoint between companion and goal.
            s_doors.Sort((d1, d2) => Vector3.Distance(d1.transform.position, mid).CompareTo(Vector3.Distance(d2.transform.position, mid)));
            if (s_doors.Count > 8) s_doors.RemoveRange(8, s_doors.Count - 8);
            // At most 120 path queries in all. queued marks each door side (two slots per door) so
            // it is entered only once.
            int budget = 120;
            bool[] queued = new bool[s_doors.Count * 2];
            Queue<DoorNode> open = new Queue<DoorNode>();
            for (int i = 0; i < s_doors.Count; i++)
            {
                // Depth 1: each side of each door whose front can be walked to fully from the
                // companion.
                for (int side = -1; side <= 1; side += 2)
                {
                    if (budget-- <= 0) break;
                    Vector3 end;
                    float len;
                    if (ToDoor(pos, s_doors[i], side, out end, out len))
                    {
                        queued[i * 2 + (side > 0 ? 1 : 0)] = true;
                        open.Enqueue(new DoorNode { Door = i, Side = side, Depth = 1, First = i, FirstSpot = end, Len = len });
                    }
                }
            }
            Door best = null;
            float bestLen = float.MaxValue;
            int bestDepth = 99;
            while (open.Count > 0 && budget > 0)
            {
                DoorNode node = open.Dequeue();
                // Nodes come out in depth order, so nothing deeper than the shallowest solution is
                // explored.
                if (node.Depth > bestDepth) break;
                Door door = s_doors[node.Door];
                // The spot 1.4 m through the door, on the side opposite the one it was reached
                // from.
                Vector3 past = door.transform.position - door.transform.forward * (1.4f * node.Side);
                s_tmp2.Clear();
                budget--;
                if (GetPath(past, goal, s_tmp2, Pathfinding.AgentType.Humanoid, false))
                {
                    Vector3 last = s_tmp2[s_tmp2.Count - 1];
                    // A route from there ending within 2 m flat and 2.2 m in height of the goal
                    // solves it. Among solutions the shortest walk plus straight distance from
                    // door to goal wins, and the first door of that chain is returned.
                    if (Flat(last, goal) <= 2f && Mathf.Abs(last.y - goal.y) <= 2.2f)
                    {
                        float total = node.Len + Vector3.Distance(door.transform.position, goal);
                        if (total < bestLen)
                        {
                            bestLen = total;
                            best = s_doors[node.First];
                            spot = node.FirstSpot;
                            bestDepth = node.Depth;
                        }
                        continue;
                    }
                }
                // Otherwise the search goes through other doors, three doors deep at most.
                if (node.Depth >= 3) continue;
                for (int j = 0; j < s_doors.Count && budget > 0; j++)
                {
                    if (j == node.Door) continue;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        int slot = j * 2 + (side > 0 ? 1 : 0);
                        if (queued[slot]) continue;
                        Vector3 end;
                        float len;
                        if (budget-- > 0 && ToDoor(past, s_doors[j], side, out end, out len))
                        {
                            queued[slot] = true;
                            open.Enqueue(new DoorNode { Door = j, Side = side, Depth = node.Depth + 1, First = node.First, FirstSpot = node.FirstSpot, Len = node.Len + len });
                        }
                    }
                }
            }
            return best;
        }

        private static bool ToDoor(Vector3 from, Door d, int side, out Vector3 end, out float len)
        {
            // A full route to the spot 1.4 m in front of the door on the given side, which must
            // end within 2.2 m of the door by DoorDist.
            end = Vector3.zero;
            len = 0;
            Vector3 at = d.transform.position;
            Vector3 front = at + d.transform.forward * (1.4f * side);
            s_tmp.Clear();
            if (!GetPath(from, front, s_tmp, Pathfinding.AgentType.Humanoid, true)) return false;
            end = s_tmp[s_tmp.Count - 1];
            if (RENVOLOR_Nav.DoorDist(end, at) > 2.2f) return false;
            len = PathLength(from, s_tmp);
            return true;
        }

        // A reachable spot around the goal from which a straight hop line gets there.
        public static bool FindHopBridge(Vector3 pos, Vector3 goal, out Vector3 bridge)
        {
            // Rings of 3 to 20 m around the goal, 12 directions each, with floor found within 12 m
            // below a point 1.5 m over the goal's height and no water over 0.8 m.
            bridge = Vector3.zero;
            float best = float.MaxValue;
            int checks = 0;
            float[] rings = { 3f, 6f, 10f, 15f, 20f };
            for (int r = 0; r < rings.Length; r++)
            {
                for (int i = 0; i < 12; i++)
                {
                    Vector3 dir = Quaternion.Euler(0, i * 30f, 0) * Vector3.forward;
                    Vector3 p = goal + dir * rings[r];
                    RaycastHit hit;
                    if (!Physics.Raycast(new Vector3(p.x, goal.y + 1.5f, p.z), Vector3.down, out hit, 12f, Mask()) || RENVOLOR_Water.DepthAt(hit.point) > 0.8f) continue;
                    Vector3 start = hit.point;
                    int hops;
                    if (!HopLine(start, goal, out hops)) continue;
                    // After 24 spots with a valid hop line, each direction stops at its first
                    // valid one, which bounds the path queries.
                    if (checks++ >= 24) break;
                    s_tmp.Clear();
                    if (!GetPath(pos, start, s_tmp, RENVOLOR_CompanionNavMesh.AgentOrHumanoid, true)) continue;
                    Vector3 end = s_tmp[s_tmp.Count - 1];
                    // The route to the spot must be full and end within 1 m flat and 1.2 m in
                    // height. The shortest route plus ring radius wins, and the first ring with
                    // any result ends the search.
                    if (Flat(end, start) > 1f || Mathf.Abs(end.y - start.y) > 1.2f) continue;
                    float len = PathLength(pos, s_tmp) + rings[r];
                    if (len < best)
                    {
                        best = len;
                        bridge = start;
                    }
                }
                if (best < float.MaxValue) break;
            }
            return best < float.MaxValue;
        }

        public static bool CanGetTo(Vector3 pos, Vector3 goal)
        {
            // Cheapest checks first: a straight hop line within 25 m, then a hop bridge, then a
            // route door. Any exception counts as unreachable.
            try
            {
                Vector3 bridge;
                int hops;
                if (Flat(pos, goal) < 25f && HopLine(pos, goal, out hops)) return true;
                if (FindHopBridge(pos, goal, out bridge)) return true;
                return RouteDoor(pos, goal, out bridge, null) != null;
            }
            catch
            {
                return false;
            }
        }

        private static void OpenDoor(CompanionAI ai, Character c, Door d, string tag)
        {
            // Turns to face the door and opens it. Only a successful opening is recorded, so Tick
            // later closes it behind the companion.
            if (d == null || !DoorClosed(d)) return;
            Vector3 look = d.transform.position - ai.transform.position;
            look.y = 0;
            if (look.sqrMagnitude > 0.01f) ai.transform.rotation = Quaternion.LookRotation(look.normalized);
            Humanoid h = c as Humanoid;
            bool done = false;
            try
            {
                done = h != null && d.Interact(h, false, false);
            }
            catch
            {
                done = false;
            }
            if (!done)
            {
                Dbg("[Move|" + tag + "] couldn't open " + d.m_name);
                return;
            }
            int id = ai.gameObject.GetInstanceID();
            List<Opened> list;
            if (!s_opened.TryGetValue(id, out list))
            {
                list = new List<Opened>();
                s_opened[id] = list;
            }
            list.Add(new Opened { Door = d, At = Time.time });
            Dbg("[Move|" + tag + "] opened " + d.m_name + " at " + Fmt(d.transform.position));
        }

        // Per frame: drop walk mode once nobody drives us, and close doors we opened once we're clear of them.
        public static void Tick(Component cs, CompanionAI ai)
        {
            // Both components must exist; exceptions are logged at most once per 30 s, sharing the
            // limit with Go.
            if (cs == null || ai == null) return;
            try
            {
                MoveState s = Peek(ai);
                // Walk mode left on from Go is turned off once Go has not run for 0.5 s.
                if (s != null && s.Walking && Time.time - s.LastGo > 0.5f)
                {
                    Character ch = ai.GetComponent<Character>();
                    if (ch != null) ch.SetWalk(false);
                    s.Walking = false;
                }
                List<Opened> list;
                if (!s_opened.TryGetValue(ai.gameObject.GetInstanceID(), out list) || list.Count == 0) return;
                Vector3 pos = ai.transform.position;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    Opened o = list[i];
                    // Entries are dropped when the door is gone, already closed, or was opened
                    // over 60 s ago.
                    if (o.Door == null || DoorClosed(o.Door) || Time.time - o.At > 60f)
                    {
                        list.RemoveAt(i);
                        continue;
                    }
                    // A door is left open for 1.5 s after opening, while the companion is within
                    // 3.5 m flat and 3 m in height, and while it is unsticking or on a detour
                    // within 8 m.
                    if (Time.time - o.At < 1.5f) continue;
                    Vector3 at = o.Door.transform.position;
                    if (Flat(pos, at) < 3.5f && Mathf.Abs(pos.y - at.y) < 3f) continue;
                    if (s != null && Time.time - s.LastGo < 0.5f && (s.UnstickStep > 0 || s.HasDetour) && Flat(pos, at) < 8f) continue;
                    // It is also left open while the local player is within 2.5 m or any character
                    // stands within 1.2 m of the door. The entry is removed after the attempt even
                    // if closing fails.
                    if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, at) < 2.5f) continue;
                    if (AnyCharacterIn(at, 1.2f)) continue;
                    Humanoid h = ai.GetComponent<Humanoid>();
                    try
                    {
                        if (h != null) o.Door.Interact(h, false, false);
                    }
                    catch
                    {
                    }
                    Dbg("[Move] closed " + o.Door.m_name + " behind us");
                    list.RemoveAt(i);
                }
            }
            catch (Exception e)
            {
                if (CompanionsPlugin.Log != null && Time.time >= s_nextErr) { s_nextErr = Time.time + 30; CompanionsPlugin.Log.LogWarning("[Move] " + e.Message); }
            }
        }

        private static bool AnyCharacterIn(Vector3 p, float r)
        {
            // Only the first 16 colliders on the character layers are checked.
            int n = Physics.OverlapSphereNonAlloc(p, r, s_cols, LayerMask.GetMask("character", "character_net", "character_ghost"));
            for (int i = 0; i < n; i++)
            {
                if (s_cols[i] != null && s_cols[i].GetComponentInParent<Character>() != null) return true;
            }
            return false;
        }

        // Following: stuck out of sight of the target for 15s - catch up.
        public static void FollowWatch(CompanionAI ai, GameObject target)
        {
            try
            {
                // Runs only when the FollowStuckTeleport setting is on.
                if (ai == null || target == null || ModConfig.FollowStuckTeleport == null || !ModConfig.FollowStuckTeleport.Value) return;
                float now = Time.time;
                int id = ai.gameObject.GetInstanceID();
                FollowAnchor f;
                if (!s_follow.TryGetValue(id, out f))
                {
                    f = new FollowAnchor { Anchor = ai.transform.position, AnchorTime = now };
                    s_follow[id] = f;
                }
                Vector3 pos = ai.transform.position;
                Vector3 to = target.transform.position;
                // Being within 10 m of the target, moving 1.5 m, or fighting restarts the 15 s
                // count.
                if (Vector3.Distance(pos, to) < 10f || Vector3.Distance(pos, f.Anchor) > 1.5f || ai.IsInCombat)
                {
                    f.Anchor = pos;
                    f.AnchorTime = now;
                    return;
                }
                if (now - f.AnchorTime < 15f) return;
                // The anchor is reset before the sight check, so a target still in view starts a
                // new 15 s count instead of teleporting.
                f.Anchor = pos;
                f.AnchorTime = now;
                if (CanSee(pos, to)) return;
                if (CompanionsPlugin.Log != null)
                    CompanionsPlugin.Log.LogInfo("[Move|Follow] stuck for 15s out of sight at " + Fmt(pos) + " - catching up");
                ai.TeleportToFollowTarget();
            }
            catch
            {
            }
        }

        public static bool CanSee(Vector3 a, Vector3 b)
        {
            // Line of sight between eye heights 1.6 m up, blocked by default, static, piece and
            // terrain colliders.
            return !Physics.Linecast(a + Vector3.up * 1.6f, b + Vector3.up * 1.6f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"));
        }

        private static void Log(MoveState s, Vector3 pos, float remain, float now, Character c)
        {
            // Runs at most every 3 s. The route is "none", "partial" or "full" with its corner
            // count, followed by door, detour, swimming and stuck details.
            if (now < s.NextLog || CompanionsPlugin.Log == null) return;
            s.NextLog = now + 3f;
            float still = now - s.AnchorTime;
            float noCloser = now - s.ProgressTime;
            string route = !s.PathOk ? "none" : (s.Partial ? "partial" : "full") + " (" + s.Path.Count + " corners)";
            CompanionsPlugin.Log.LogDebug("[Move|" + s.Tag + "] at " + Fmt(pos) + " -> " + Fmt(s.Goal) + " " + remain.ToString("F1") + "m left, route=" + route
                + (s.RouteDoor != null ? ", via door" : "")
                + (s.HasDetour ? ", detour" : "")
                + (c.IsSwimming() ? ", swimming" : "")
                + (noCloser > 3f ? ", no closer for " + noCloser.ToString("F0") + "s" : "")
                + (still > 2f ? ", standing still " + still.ToString("F0") + "s" : "")
                + (s.UnstickStep > 0 ? ", unstuck step " + s.UnstickStep : ""));
        }
    }
}
