/*
 * Runs a small state machine, on the owning client only, that fills a companion's spare time. Each
 * frame Update asks Free whether anything else has a claim on him. Any claim ends idling through
 * Stop, while an unbroken free stretch as long as the configured delay starts it through Begin.
 * Once started, one activity runs at a time until it ends, fails or hits its time cap: an upkeep
 * chore, walking to a chair or sitting on the floor, wandering to a point or a station, or going
 * over to the owner or another companion. Each activity then hands back to Pause, and when the
 * pause runs out Next chooses again. The fields _until, _goal, _look and _chair are shared between
 * the Start and Update methods of whichever activity is current.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Companions
{
    // What a companion does when there is nothing else for him to do.
    public class IdleController : MonoBehaviour
    {
        /// <summary>
        /// Fetched once in Awake, and any of these may be null; the job controllers are only ever
        /// read through null-conditional checks in Free.
        /// </summary>
        private ZNetView _nview;
        private CompanionAI _ai;
        private CompanionSetup _setup;
        private Character _character;
        private CompanionTalk _talk;
        private CompanionRest _rest;
        private HarvestController _harvest;
        private SmeltController _smelt;
        private FarmController _farm;
        private CookController _cook;
        private HuntController _hunt;
        private FishController _fish;
        private UpkeepController _upkeep;
        private RepairController _gearRepair;
        private DoorHandler _door;


        /// <summary>
        /// Off means not idling, and Pause is a timed stand-still that ends in Next; each other
        /// value owns one activity, driven by Update's switch.
        /// </summary>
        private enum Act { Off, Pause, Chore, ToSeat, Seated, Wander, Social }
        private Act _act = Act.Off;
        private Vector3 _center;
        private float _until;                 // end of a pause, or hard cap on the rest of the doing
        /// <summary>
        /// A value of -1 means no free stretch has begun. Update resets it whenever Free fails, so
        /// the start delay counts only unbroken free time.
        /// </summary>
        private float _eligibleSince = -1f;
        /// <summary>
        /// The earliest time Next may ask upkeep for a chore; Begin sets it to zero, so the first
        /// choice after idling begins can try one at once.
        /// </summary>
        private float _nextChoreTry;
        private Chair _chair;
        private Vector3 _goal;
        private Vector3 _look;                // what to be looking at while standing around
        private Character _buddy;
        private bool _hasGoal;
        private float _nextChat;
        /// <summary>
        /// Starts far in the past so the first SayWhy passes its interval check early in a session:
        /// at Time.time 5 with an interval of 300, 5 - (-9999) = 10004, which is at least 300.
        /// </summary>
        private float _lastWhy = -9999f;

        public bool IsActive => _act != Act.Off;

        /// <summary>
        /// A missing config entry counts as enabled, and a missing radius falls back to 8 metres.
        /// </summary>
        private static bool On => ModConfig.IdleEnabled == null || ModConfig.IdleEnabled.Value;
        private static float Radius => ModConfig.IdleRadius?.Value ?? 8f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<CompanionAI>();
            _setup = GetComponent<CompanionSetup>();
            _character = GetComponent<Character>();
            _talk = GetComponent<CompanionTalk>();
            _rest = GetComponent<CompanionRest>();
            _harvest = GetComponent<HarvestController>();
            _smelt = GetComponent<SmeltController>();
            _farm = GetComponent<FarmController>();
            _cook = GetComponent<CookController>();
            _hunt = GetComponent<HuntController>();
            _fish = GetComponent<FishController>();
            _upkeep = GetComponent<UpkeepController>();
            _gearRepair = GetComponent<RepairController>();
            _door = GetComponent<DoorHandler>();
        }

        private int Mode()
        {
            // Reads the action mode from the networked ZDO, and gives 0 when there is no ZDO. Free
            // compares it with 4, Begin with ModeFollow, and SayWhy builds its speech key from it.
            ZDO z = _nview?.GetZDO();
            return z == null ? 0 : z.GetInt(CompanionSetup.ActionModeHash, 0);
        }


        // Whether it's safe and sensible to be idling at all right now.
        private bool Free(out string why)
        {
            // Checks run in order and return at the first one that blocks, so why names only that
            // first reason; Update hands it to Stop for the log.
            why = null;
            if (!On) { why = "idle behaviour off"; return false; }
            // the last order he was given - nothing should move him off it
            if (Mode() == 4) { why = "told to stay"; return false; }
            if (_ai.GetFollowTarget() != null || (_setup != null && _setup.GetFollow())) { why = "following"; return false; }
            if (_ai.IsInCombat || _character.IsSwimming() || _ai.IsOnShip) { why = "busy"; return false; }
            // an order that's queued
            if (RENVOLOR_JobRules.OrderPending(this)) { why = "an order"; return false; }
            if (RENVOLOR_ToolKeeper.IsBusy(this) || RENVOLOR_Loot.Active(this)) { why = "a trip"; return false; }
            if (_rest != null && (_rest.IsSleeping || _rest.IsNavigating || _rest.IsResting)) { why = "resting"; return false; }
            // talking to the player - the interact panel, or the radial menu he's opened himself
            if (CompanionInteractPanel.IsOpenFor(_setup) || CompanionRadialMenu.IsOpenFor(_setup)) { why = "being talked to"; return false; }

            // What matters is whether a job is active now, and not whether it is switched on.
            // Upkeep counts only when it is not the idle chore he is doing himself.
            bool chore = _act == Act.Chore && _upkeep != null && _upkeep.IdleChoreActive;
            // Without the chore exemption, the upkeep chore that Next starts would count as busy
            // upkeep and end itself on the very next frame.
            if (_harvest?.IsActive == true || _smelt?.IsActive == true || _farm?.IsActive == true
                || _cook?.IsActive == true || _hunt?.IsActive == true || _fish?.IsActive == true
                || _gearRepair?.IsActive == true || _door?.IsActive == true
                || (!chore && _upkeep?.IsActive == true))
            { why = "the job has work"; return false; }
            return true;
        }

        private void Update()
        {
            // Only the owner of the ZNetView drives idling, so the state machine runs on one
            // machine per companion.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            if (_ai == null || _character == null || _character.IsDead()) return;

            string why;
            if (!Free(out why))
            {
                // Any blocking frame restarts the start delay from zero.
                _eligibleSince = -1f;
                if (_act != Act.Off) Stop(why);
                return;
            }

            if (_act == Act.Off)
            {
                // With IdleStartAfter at 10 and free since time 100, Begin runs on the first frame
                // at or after time 110.
                if (_eligibleSince < 0f) _eligibleSince = Time.time;
                if (Time.time - _eligibleSince < (ModConfig.IdleStartAfter?.Value ?? 10f)) return;
                Begin();
                return;
            }

            switch (_act)
            {
                case Act.Pause: UpdatePause(); break;
                case Act.Chore:
                    // Once upkeep reports its idle chore as no longer active, a 3–6 s pause
                    // follows and Next chooses again.
                    if (_upkeep == null || !_upkeep.IdleChoreActive) Pause(3f, 6f);
                    break;
                case Act.ToSeat: UpdateToSeat(); break;
                case Act.Seated:
                    if (!RENVOLOR_Follow.IdleSeated(_ai) || Time.time >= _until) // sat down by hand, or had a rest
                    {
                        RENVOLOR_Follow.IdleStand(_ai, "had a rest");
                        Pause(2f, 5f);
                    }
                    break;
                case Act.Wander: UpdateWander(); break;
                case Act.Social: UpdateSocial(); break;
            }
        }

        // ---------------- core ----------------

        private void Begin()
        {
            // Home when home is somewhere around - wandering from his bed would be the
            // strangest thing going.
            _center = transform.position;
            // Only in follow mode, and only within 15 m: with home 12 m away he idles around home,
            // and at 20 m away he idles around where he stands.
            if (Mode() == CompanionSetup.ModeFollow && _setup != null && _setup.HasHomePosition()
                && Vector3.Distance(_setup.GetHomePosition(), transform.position) <= 15f)
                _center = _setup.GetHomePosition();

            Log("Nothing to do - idling around " + RENVOLOR_Mover.Fmt(_center));
            SayWhy();
            _nextChoreTry = 0f;
            Pause(1f, 3f);
        }

        private void Stop(string why)
        {
            // Undoes whatever the current state set up: the chore is stopped, the seat is left,
            // and the moving states are halted and released. Pause already stopped and released
            // him when it began.
            if (_act == Act.Chore && _upkeep != null) _upkeep.StopIdleChore();
            if (_act == Act.Seated || _act == Act.ToSeat) RENVOLOR_Follow.IdleStand(_ai, why);
            if (_act != Act.Pause && _act != Act.Chore)
            {
                _ai.StopMoving();
                RENVOLOR_Mover.Release(_ai);
            }
            LogDebug("Stopped idling (" + why + ")");
            // Clearing these leaves no target from the finished activity for the next Begin.
            _act = Act.Off;
            _chair = null;
            _buddy = null;
            _hasGoal = false;
        }

        private void Pause(float min, float max)
        {
            _act = Act.Pause;
            // For example, Pause(2f, 5f) at time 100 ends at a random time between 102 and 105.
            _until = Time.time + Random.Range(min, max);
            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            // He looks somewhere near at hand while standing still.
            Vector2 n = Random.insideUnitCircle.normalized * 4f;
            // Normalising to length 4 puts the look point 4 m away horizontally and 1.2 m up.
            _look = transform.position + new Vector3(n.x, 1.2f, n.y);
        }

        private void UpdatePause()
        {
            // Stopping every frame, not just in Pause, keeps anything else from moving him while
            // he stands.
            _ai.StopMoving();
            _ai.LookAtPoint(_look);
            if (Time.time < _until) return;
            Next();
        }

        // What follows a finished turn - a chore, somewhere to go, or just standing still.
        // A chore is only looked for every 20 seconds; otherwise wandering, sitting down or
        // going over to someone is picked at random, wandering twice as often.
        private void Next()
        {
            if (ModConfig.IdleChores == null || ModConfig.IdleChores.Value)
            {
                // The 20 s window is set before the attempt, so a failed chore search also waits
                // the full 20 s.
                if (_upkeep != null && Time.time >= _nextChoreTry)
                {
                    _nextChoreTry = Time.time + 20f;
                    if (_upkeep.StartIdleChore(_center, ModConfig.IdleChoreRadius?.Value ?? 15f))
                    {
                        _act = Act.Chore;
                        return;
                    }
                }
            }

            // Wander goes in twice, so with all three choices on the odds are wander 2/4, seat 1/4
            // and social 1/4; with nobody nearby they are 2/3 and 1/3.
            List<Act> options = new List<Act>();
            if (ModConfig.IdleWander == null || ModConfig.IdleWander.Value) { options.Add(Act.Wander); options.Add(Act.Wander); }
            if (ModConfig.IdleSit == null || ModConfig.IdleSit.Value) options.Add(Act.ToSeat);
            if (ModConfig.IdleSocialize == null || ModConfig.IdleSocialize.Value)
                if (FindBuddy() != null) options.Add(Act.Social);

            // With every choice off or unavailable he stands for 5–10 s, then Next runs again.
            if (options.Count == 0) { Pause(5f, 10f); return; }
            bool ok;
            switch (options[Random.Range(0, options.Count)])
            {
                case Act.Social: ok = StartSocial(); break;
                case Act.ToSeat: ok = StartSit(); break;
                default: ok = StartWander(); break;
            }
            // A Start that finds nowhere to go falls back to a short pause, so Next is tried again
            // rather than leaving a state with no target.
            if (!ok) Pause(3f, 6f);
        }

        // ---------------- sitting ----------------

        private bool StartSit()
        {
            // With no chair found he sits on the floor at once for 20–60 s. Otherwise _until
            // becomes a 20 s walking limit, and the sitting time is drawn only on arrival in
            // UpdateToSeat.
            _chair = RENVOLOR_Follow.IdleFindChair(_ai, _center, Radius);
            _until = Time.time + Random.Range(20f, 60f);
            if (_chair == null)
            {
                RENVOLOR_Follow.IdleSitFloor(_ai, transform.position + transform.forward);
                LogDebug("Sitting down for a bit");
                _act = Act.Seated;
                return true;
            }
            LogDebug("Going to sit on the " + _chair.m_name);
            _act = Act.ToSeat;
            _goal = _chair.m_attachPoint.position;
            _until = Time.time + 20f;   // a footstool across a hall isn't worth the trip
            return true;
        }

        private void UpdateToSeat()
        {
            // A chair destroyed, a missing attach point and an expired walking limit all end the
            // trip the same way.
            if (_chair == null || _chair.m_attachPoint == null || Time.time >= _until)
            {
                RENVOLOR_Follow.IdleStand(_ai, "couldn't get to the seat");
                Pause(2f, 4f);
                return;
            }
            // keep the seat his while he walks over
            RENVOLOR_Follow.IdleClaimChair(_ai, _chair);
            // Go is called every frame with that frame's delta time, and its true result is taken
            // as arrival.
            bool arrived = RENVOLOR_Mover.Go(_ai, Time.deltaTime, _chair.m_attachPoint.position, 0.8f, false, "Idle", RENVOLOR_Mover.SpeedWalk);
            // GaveUp is checked before arrival, so a give-up wins even on a frame where Go reports
            // arrival.
            if (RENVOLOR_Mover.GaveUp(_ai))
            {
                RENVOLOR_Follow.IdleStand(_ai, "couldn't get to the seat");
                Pause(2f, 4f);
            }
            else if (arrived)
            {
                RENVOLOR_Follow.IdleSit(_ai, _chair);
                _act = Act.Seated;
                _until = Time.time + Random.Range(20f, 60f);
            }
        }

        // ---------------- wandering ----------------

        private bool StartWander()
        {
            Vector3 at = transform.position;
            // About 40% of wanders try a station first; if none has a usable approach spot, the
            // random search below runs instead.
            if (Random.value < 0.4f && PickStation(out _goal, out _look))
            {
                _hasGoal = true;
            }
            else
            {
                _hasGoal = false;
                // Up to eight random points within Radius of _center are tested, and the first
                // that passes every check wins. Each ray starts 4 m above the sample and reaches
                // 10 m down, so ground from 4 m above to 6 m below _center's height can be found.
                for (int i = 0; i < 8 && !_hasGoal; i++)
                {
                    Vector2 d = Random.insideUnitCircle * Radius;
                    Vector3 p = _center + new Vector3(d.x, 0f, d.y);
                    RaycastHit hit;
                    if (!Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out hit, 10f,
                            LayerMask.GetMask("Default", "static_solid", "piece", "terrain")))
                        continue;
                    // A normal.y below 0.6 is a slope steeper than about 53 degrees.
                    if (hit.normal.y < 0.6f) continue;            // nowhere to stand
                    p = hit.point;

                    if (Mathf.Abs(p.y - at.y) > 3f) continue;     // up a cliff is not a walk
                    if (RENVOLOR_Water.WouldSwim(_character, p) || RENVOLOR_Mover.InFire(p)) continue;
                    // Points less than 2 m away aren't worth the walk.
                    if (Vector3.Distance(p, at) < 2f) continue;
                    if (!RENVOLOR_Mover.CanGetTo(at, p)) continue;     // Is the Path Clear?

                    _goal = p;
                    Vector3 ahead = p - at; ahead.y = 0f;
                    // The look point carries on 3 m past the goal, in the walking direction and at
                    // about head height.
                    _look = p + ahead.normalized * 3f + Vector3.up * 1.2f;
                    _hasGoal = true;
                }
            }
            if (!_hasGoal) return false;

            _act = Act.Wander;
            // After 25 s UpdateWander gives up on the walk, even short of the goal.
            _until = Time.time + 25f;
            return true;
        }


        /// <summary>
        /// One list is reused across calls and across companions; it is cleared before every fill.
        /// </summary>
        private static readonly List<Piece> s_pieces = new List<Piece>();

        // The crafting bench, the forge - somewhere there is actually something to look at
        private bool PickStation(out Vector3 stand, out Vector3 look)
        {
            stand = look = Vector3.zero;

            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(_center, Radius, s_pieces);
            List<Component> stations = new List<Component>();
            foreach (Piece p in s_pieces)
            {
                if (p == null) continue;
                // The first match in this order is taken, so a piece with both a crafting station
                // and a container counts as the station. Containers are also searched for in child
                // objects.
                Component c = (Component)p.GetComponent<CraftingStation>() ?? (Component)p.GetComponent<Smelter>()
                    ?? (Component)p.GetComponent<Fireplace>() ?? (Component)p.GetComponent<CookingStation>()
                    ?? (Component)p.GetComponent<Fermenter>() ?? (Component)p.GetComponent<Beehive>()
                    ?? (Component)p.GetComponentInChildren<Container>();   // chest, karve chest, stone cairn...
                if (c != null) stations.Add(c);
            }
            // Up to four random stations are tried. Each is removed after its try so none is
            // picked twice, and one with no approach spot from PickApproachPiece is skipped.
            for (int tries = 0; tries < 4 && stations.Count > 0; tries++)
            {
                Component c = stations[Random.Range(0, stations.Count)];
                stations.Remove(c);
                Vector3 spot;
                if (!RENVOLOR_Chests.PickApproachPiece(transform.position, c, out spot)) continue;
                stand = spot;
                // He looks at a point 0.8 m above the station's origin.
                look = c.transform.position + Vector3.up * 0.8f;
                return true;
            }
            return false;
        }

        private void UpdateWander()
        {
            if (RENVOLOR_Mover.Go(_ai, Time.deltaTime, _goal, 0.8f, false, "Idle", RENVOLOR_Mover.SpeedWalk))
            {
                Pause(4f, 9f);                                    // see the sights before choosing again
                _look = _look == Vector3.zero ? transform.position + transform.forward * 3f : _look;
                return;
            }
            // Giving up on the path or passing the 25 s cap ends the walk with a shorter pause.
            if (RENVOLOR_Mover.GaveUp(_ai) || Time.time >= _until) Pause(2f, 4f);
        }

        // ---------------- socialising ----------------

        private Character FindBuddy()
        {
            Vector3 at = transform.position;
            // With a Radius of 8 a buddy may be up to 16 m away, and must be less than 3 m higher
            // or lower.
            float limit = Radius * 2f;

            // The owner is preferred. Other companions are checked only when the owner is dead or
            // too far away, and the first one in AllCompanions order that is in range is taken,
            // not the nearest.
            Player owner = RENVOLOR_Owner.Of(this);
            if (owner != null && !owner.IsDead() && Vector3.Distance(at, owner.transform.position) <= limit
                && Mathf.Abs(owner.transform.position.y - at.y) < 3f)
                return owner;

            IReadOnlyList<CompanionSetup> all = CompanionSetup.AllCompanions;
            if (all == null) return null;
            foreach (CompanionSetup other in all)
            {
                if (other == null || other == _setup) continue;
                Character ch = other.GetComponent<Character>();
                if (ch == null || ch.IsDead()) continue;
                if (Vector3.Distance(at, ch.transform.position) > limit) continue;
                if (Mathf.Abs(ch.transform.position.y - at.y) >= 3f) continue;
                return ch;
            }
            return null;
        }

        private bool StartSocial()
        {
            _buddy = FindBuddy();
            if (_buddy == null) return false;
            LogDebug("Going over to " + _buddy.m_name);
            _act = Act.Social;
            // Socialising is capped at 15–30 s.
            _until = Time.time + Random.Range(15f, 30f);
            return true;
        }

        private void UpdateSocial()
        {
            // Range is measured from the idle centre, not from him, so a buddy who walks more than
            // twice Radius from that centre ends the visit.
            if (_buddy == null || _buddy.IsDead() || Time.time >= _until
                || Vector3.Distance(_center, _buddy.transform.position) > Radius * 2f)
            {
                Pause(2f, 5f);
                return;
            }

            Vector3 at = transform.position;
            Vector3 theirs = _buddy.transform.position;
            // He walks over until he is within 2.5 m, asking Go for 2 m. Closer than that, he
            // stops, releases the mover and faces a point 1.5 m above the buddy's feet.
            if (Vector3.Distance(at, theirs) > 2.5f)
            {
                RENVOLOR_Mover.Go(_ai, Time.deltaTime, theirs, 2f, false, "Idle", RENVOLOR_Mover.SpeedWalk);
                if (RENVOLOR_Mover.GaveUp(_ai)) Pause(2f, 4f);
                return;
            }

            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            _ai.LookAtPoint(theirs + Vector3.up * 1.5f);

            float interval = ModConfig.IdleSpeechInterval?.Value ?? 300f;
            if (interval > 0f && Time.time >= _nextChat)
            {
                _nextChat = Time.time + Mathf.Max(60f, interval * 0.5f);
                if (Random.value < 0.6f)
                    _talk?.Say(ModLocalization.Loc("hc_idle_chat_" + Random.Range(1, 7)), false);
            }
        }

        // A line about what he is doing, only after a while and only now and then - he should say
        // something about it, not narrate his day.
        private void SayWhy()
        {
            float interval = ModConfig.IdleSpeechInterval?.Value ?? 300f;
            // He speaks at most once per interval. A translation that comes back empty, or as the
            // key itself, means there is no line for this mode; then nothing is said and _lastWhy
            // stays as it was, so a later Begin may try again.
            if (interval <= 0f || Time.time - _lastWhy < interval || _talk == null) return;
            string key = "hc_idle_why_" + Mode();
            string line = ModLocalization.Loc(key);
            if (string.IsNullOrEmpty(line) || line == key) return;
            _lastWhy = Time.time;
            _talk.Say(line, false);
        }

        /// <summary>
        /// Both logs tag each message with the character's name, or "?" when there is no Character.
        /// </summary>
        private void Log(string msg) => CompanionsPlugin.Log?.LogInfo($"[Idle|{(_character != null ? _character.m_name : "?")}] {msg}");
        private void LogDebug(string msg) => CompanionsPlugin.Log?.LogDebug($"[Idle|{(_character != null ? _character.m_name : "?")}] {msg}");
    }
}
