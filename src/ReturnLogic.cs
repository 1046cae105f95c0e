/*
 * Brings a player's Follow-mode companions back after a respawn and, while the player is dead,
 * lets them trail another nearby player. OnPlayerDeath sets OwnerDead. OnPlayerRespawnFrom clears
 * it, lists the companions owned by the local player and hands each one to Trigger. Trigger marks
 * a return as active, forces Follow on, and either re-targets the AI or starts a grace timer when
 * the companion is beyond chase range. Tick reads that shared per-instance state for one
 * companion: it ends the return once the companion is close, keeps re-pointing it at mid range,
 * and after the grace period calls DoTeleportRecall. Game members are reached by reflection, and
 * the handles are cached in static fields on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Companions
{
    // After the owner respawns, companions in Follow mode are pointed back
    // at the player. A companion still too far away after a grace period
    // is teleported near the player.
    internal static class ReturnLogic
    {
        /// <summary>
        /// Keyed by Unity instance id; true means a return is in progress for that companion.
        /// Trigger sets it, and Tick clears it once the companion is within ReturnDistance.
        /// </summary>
        private static readonly Hashtable _active = new Hashtable();
        /// <summary>
        /// Holds the Follow flag captured by the first Trigger of a return. Tick restores it when
        /// the return ends, and a missing entry restores false.
        /// </summary>
        private static readonly Hashtable _prevFollow = new Hashtable();
        /// <summary>
        /// Holds the Time.time at which a companion was first seen beyond MaxChaseDistance. The
        /// entry is removed whenever the companion comes back within that range, so the grace
        /// period restarts after each approach.
        /// </summary>
        private static readonly Hashtable _pendingSince = new Hashtable();
        /// <summary>
        /// Used only while engaged; a fight whose target can't be read is dropped as if the target
        /// were farther than this.
        /// </summary>
        private const float CloseRange = 4.0f;    // a target closer than this is not abandoned
        private const float ReturnDistance = 18.0f; // stand down once back within this
        // Past this, the companion is waited on and recalled by teleport
        // once the grace period has passed.
        private const float MaxChaseDistance = 60.0f;
        /// <summary>
        /// Measured with Time.time from the first out-of-range sighting. Example: a companion first
        /// seen 70m away at Time.time 100 is recalled on the first Tick at or after 187, provided
        /// it never came within 60m in between.
        /// </summary>
        private const float TeleportGraceSeconds = 87f;
        // Search radius around the player for the teleport destination.
        private const float TeleportRadius = 30.0f;
        // How long the map marker stays hidden after a teleport.
        private const float PinHideSeconds = 4.0f;

        // True between the local player's death and the next respawn hook.
        internal static bool OwnerDead;

        // While the owner is dead, a Follow-mode companion may follow
        // another player within this distance.
        private const float PartyFollowRadius = 40.0f;
        /// <summary>
        /// True once TickPartyFollow has pointed a companion at an ally. Trigger and Tick reset it,
        /// so a later death can pick an ally again.
        /// </summary>
        private static readonly Hashtable _partyFollowActive = new Hashtable(); // by instance id

        /// <summary>
        /// DoTeleportRecall picks one entry at random after a teleport.
        /// </summary>
        private static readonly string[] _greetings = new string[] { "I've been looking for you!", "There you are!", "Finally found you!" };
        private static readonly System.Random _rng = new System.Random();

        private static int _logs;

        /// <summary>
        /// These reflection handles are resolved lazily from the first object seen and then reused
        /// for every later companion.
        /// </summary>
        private static System.Reflection.MethodInfo _getFollowM;
        private static System.Reflection.MethodInfo _setFollowM;
        private static System.Reflection.MethodInfo _setFollowTargetM;
        private static System.Reflection.MethodInfo _isEngagedM;
        private static System.Reflection.MethodInfo _disengageM;
        private static System.Reflection.PropertyInfo _targetCreatureProp;

        // Companion enumeration and ownership lookup for the respawn hook.
        private static Type _setupType;
        private static System.Reflection.MethodInfo _allCompanionsM;
        private static Type _interactType;
        /// <summary>
        /// When IsOwned can't be resolved, every enumerated companion is treated as owned.
        /// </summary>
        private static System.Reflection.MethodInfo _isOwnedM;

        // Follow-mode lookup and teleport recall.
        private static System.Reflection.FieldInfo _nviewField;
        private static System.Reflection.FieldInfo _actionModeHashField;
        private static System.Reflection.MethodInfo _getZdoM;
        private static System.Reflection.MethodInfo _zdoGetIntM;
        private static System.Reflection.MethodInfo _isOwnerM;
        private static Type _managerType;
        private static System.Reflection.MethodInfo _findSpawnPosM;
        private static System.Reflection.MethodInfo _hidePinM;
        private static System.Reflection.FieldInfo _talkField;
        private static System.Reflection.MethodInfo _sayM;

        /// <summary>
        /// Reads the companion's action mode from its ZDO, under the key held in the static
        /// ActionModeHash field; mode 0 counts as Follow. An unresolvable member, a null view or
        /// ZDO, or an exception also yields true, so a companion counts as following unless its
        /// mode is positively known to differ.
        /// </summary>
        private static bool IsInFollowMode(Component setupComp)
        {
            try
            {
                Type t = setupComp.GetType();
                if (_nviewField == null)
                    _nviewField = t.GetField("_nview", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_actionModeHashField == null)
                    _actionModeHashField = t.GetField("ActionModeHash", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (_nviewField == null || _actionModeHashField == null)
                    // Couldn't resolve - treat as Follow mode.
                    return true;
                object nview = _nviewField.GetValue(setupComp);
                if (nview == null) return true;
                if (_getZdoM == null)
                    _getZdoM = nview.GetType().GetMethod("GetZDO", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_getZdoM == null) return true;
                object zdo = _getZdoM.Invoke(nview, null);
                if (zdo == null) return true;
                // ActionModeHash is a static field, so it is read with a null instance.
                int hash = (int)_actionModeHashField.GetValue(null);
                if (_zdoGetIntM == null)
                    _zdoGetIntM = zdo.GetType().GetMethod("GetInt", new Type[] { typeof(int), typeof(int) });
                if (_zdoGetIntM == null) return true;
                // A missing key reads as 0, so a companion that never stored a mode counts as
                // Follow.
                int mode = (int)_zdoGetIntM.Invoke(zdo, new object[] { hash, 0 });
                return mode == 0;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Writes through the plugin logger, which may be null, and drops every message after the
        /// first 60 calls.
        /// </summary>
        private static void Log(string s) { if (_logs < 60) { _logs++; CompanionsPlugin.Log?.LogInfo(s); } }

        /// <summary>
        /// Uses a fixed source label, which appears only in log lines.
        /// </summary>
        internal static void OnPlayerRespawn()
        {
            OnPlayerRespawnFrom("OnSpawned");
        }

        // Marks the owner as dead when the local player dies.
        internal static void OnPlayerDeath(Player instance)
        {
            try
            {
                // Deaths of other players are ignored; only the local player's death turns on
                // party following in Tick.
                if (instance == null || instance != Player.m_localPlayer) return;
                OwnerDead = true;
                Log("[Return] owner died - Follow-mode companions may fall in with a nearby ally until respawn");
            }
            catch (Exception) { }
        }

        internal static void OnPlayerRespawnFrom(string source)
        {
            try
            {
                // Cleared before any early return, so party following stops on the next Tick even
                // if the companion lookup below fails.
                OwnerDead = false;
                Log("[Return] " + source + ": respawn hook fired");
                Player p = Player.m_localPlayer;
                if (p == null) { Log("[Return] " + source + ": skipped - Player.m_localPlayer is null"); return; }
                GameObject playerGO = p.gameObject;
                string ownerId = p.GetPlayerID().ToString();

                // Type.GetType with a namespace-qualified name and no assembly name resolves only
                // types in the calling assembly or the core library. A null result aborts the
                // whole hook.
                if (_setupType == null) _setupType = Type.GetType("Companions.CompanionSetup");
                if (_setupType == null) { Log("[Return] " + source + ": skipped - CompanionSetup type not found"); return; }
                if (_allCompanionsM == null)
                    _allCompanionsM = _setupType.GetMethod("get_AllCompanions", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (_allCompanionsM == null) { Log("[Return] " + source + ": skipped - get_AllCompanions not found"); return; }
                IEnumerable all = _allCompanionsM.Invoke(null, null) as IEnumerable;
                if (all == null) { Log("[Return] " + source + ": skipped - AllCompanions returned null"); return; }

                if (_interactType == null) _interactType = Type.GetType("Companions.CompanionInteract");
                if (_interactType != null && _isOwnedM == null)
                    _isOwnedM = _interactType.GetMethod("IsOwned", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                // Counts are only used to tell "no companions" apart from
                // "none owned by this player" in the log.
                int total = 0, owned = 0;
                foreach (object o in all)
                {
                    total++;
                    Component setupComp = o as Component;
                    if (setupComp == null) continue;
                    // Defaults to true, so a missing IsOwned method or a failing call lets the
                    // companion through.
                    bool isOurs = true;
                    try
                    {
                        if (_isOwnedM != null) isOurs = (bool)_isOwnedM.Invoke(null, new object[] { setupComp, ownerId });
                    }
                    catch (Exception) { }
                    if (!isOurs) continue;
                    owned++;
                    Trigger(setupComp, playerGO);
                }
                if (total == 0) Log("[Return] " + source + ": AllCompanions was empty (0 found)");
                else if (owned == 0) Log("[Return] " + source + ": found " + total + " companion(s), none owned by this player (ownerId=" + ownerId + ")");
            }
            catch (Exception ex) { Log("[Return] " + source + " failed: " + ex.Message); }
        }

        /// <summary>
        /// Starts or refreshes a return for one companion. It stops unless both the ZDO action mode
        /// and GetFollow say Follow. It then forces Follow on and either starts the grace timer
        /// when the companion is beyond MaxChaseDistance, or clears the timer, re-targets the AI at
        /// playerGO and may drop a fight. A repeat call during a return keeps the first saved
        /// Follow flag and any timer already running.
        /// </summary>
        internal static void Trigger(Component setupComp, GameObject playerGO)
        {
            try
            {
                if (setupComp == null || playerGO == null) return;

                if (!IsInFollowMode(setupComp))
                {
                    Log("[Return] skipped for \"" + setupComp.name + "\" - not currently set to Follow, left alone");
                    return;
                }
                // Second gate: the companion's own Follow flag must be on too.
                CompanionSetup setup = setupComp as CompanionSetup;
                if (setup != null && !setup.GetFollow())
                {
                    Log("[Return] skipped for \"" + setupComp.name + "\" - Follow is off, left alone");
                    return;
                }
                int id = setupComp.GetInstanceID();
                // A return overrides any ally-following set up while the owner was dead.
                _partyFollowActive[id] = false;
                Type t = setupComp.GetType();
                if (_getFollowM == null)
                    _getFollowM = t.GetMethod("GetFollow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_setFollowM == null)
                    _setFollowM = t.GetMethod("SetFollow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // Remember the Follow flag only when a return isn't already
                // in progress, so repeated triggers keep the original value.
                bool madeActive = _active[id] == null || !(bool)_active[id];
                if (madeActive)
                {
                    bool wasFollow = false;
                    try { if (_getFollowM != null) wasFollow = (bool)_getFollowM.Invoke(setupComp, null); }
                    catch (Exception) { }
                    _prevFollow[id] = wasFollow;
                }
                _active[id] = true;
                // Follow is forced on for the duration of the return; Tick puts the saved value
                // back when it ends.
                try { if (_setFollowM != null) _setFollowM.Invoke(setupComp, new object[] { true }); }
                catch (Exception) { }

                // Stays at MaxValue when there is no local player, which sends the companion down
                // the out-of-range path. The distance is measured to the local player rather than
                // to playerGO.
                float distance = float.MaxValue;
                try
                {
                    Player p = Player.m_localPlayer;
                    if (p != null)
                        distance = Vector3.Distance(setupComp.transform.position, p.transform.position);
                }
                catch (Exception) { }

                // Example: at 75m the timer starts and Trigger returns without re-targeting; at
                // exactly 60m the code below runs.
                if (distance > MaxChaseDistance)
                {
                    // Too far to chase - start the grace timer; Tick
                    // teleports them once it has elapsed.
                    if (_pendingSince[id] == null) _pendingSince[id] = Time.time;
                    Log("[Return] \"" + setupComp.name + "\" is " + distance.ToString("F0") + "m away - beyond safe chase range, waiting to walk in or be recalled.");
                    return;
                }

                // Leaving a stale start time here would let Tick teleport as soon as the companion
                // drifted out of range again.
                _pendingSince.Remove(id);
                // Point the companion's AI at the respawned player.
                Component earlyAi = setupComp.GetComponent("CompanionAI");
                if (earlyAi != null)
                {
                    if (_setFollowTargetM == null)
                        _setFollowTargetM = earlyAi.GetType().GetMethod("SetFollowTarget", BindingFlags.Instance | BindingFlags.Public);
                    try { if (_setFollowTargetM != null) _setFollowTargetM.Invoke(earlyAi, new object[] { playerGO }); } catch (Exception) {}
                }

                // Drop a current fight unless the target is right next to
                // the companion.
                bool disengaged = false;
                Component combatAi = setupComp.GetComponent("CompanionCombatAI");
                if (combatAi != null)
                {
                    System.Type combatType = combatAi.GetType();
                    if (_isEngagedM == null)
                        _isEngagedM = combatType.GetMethod("get_IsEngaged", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    bool engaged = false;
                    try { if (_isEngagedM != null) engaged = (bool)_isEngagedM.Invoke(combatAi, null); }
                    catch (Exception) { }
                    if (engaged)
                    {
                        if (_targetCreatureProp == null)
                            _targetCreatureProp = combatType.GetProperty("TargetCreature", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        Character tgt = null;
                        try { if (_targetCreatureProp != null) tgt = _targetCreatureProp.GetValue(combatAi, null) as Character; }
                        catch (Exception) { }
                        bool clearTarget = true;
                        if (tgt != null)
                            clearTarget = Vector3.Distance(setupComp.transform.position, tgt.transform.position) > CloseRange;
                        if (clearTarget)
                        {
                            if (_disengageM == null)
                                _disengageM = combatType.GetMethod("Disengage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            // disengaged is set only when Disengage returns without throwing.
                            try { if (_disengageM != null) { _disengageM.Invoke(combatAi, null); disengaged = true; } }
                            catch (Exception) { }
                        }
                    }
                }
                Log("[Return] triggered for \"" + setupComp.name + "\"" + (disengaged ? " - disengaged current fight (safe)" : ""));
            }
            catch (Exception e) { Log("[Return] Trigger failed: " + e.Message); }
        }

        // While the owner is dead, points a Follow-mode companion at the
        // closest other player within PartyFollowRadius.
        private static void TickPartyFollow(Component setupComp, int id)
        {
            try
            {
                // Once re-pointed, leave it alone until the flag is reset.
                if (_partyFollowActive[id] != null && (bool)_partyFollowActive[id]) return;
                Vector3 pos = setupComp.transform.position;
                System.Collections.Generic.List<Player> all = Player.GetAllPlayers();
                if (all == null) return;
                Player best = null;
                float bestDist = PartyFollowRadius;
                for (int i = 0; i < all.Count; i++)
                {
                    Player candidate = all[i];
                    if (candidate == null || candidate == Player.m_localPlayer) continue;
                    float d = Vector3.Distance(pos, candidate.transform.position);
                    // A distance equal to the current best is accepted, so on a tie the later
                    // player in the list wins. Starting bestDist at the radius makes the 40m limit
                    // inclusive.
                    if (d > bestDist) continue;
                    bestDist = d;
                    best = candidate;
                }
                if (best == null) return;

                // Set before the AI lookup, so a companion without CompanionAI is still marked and
                // isn't searched again.
                _partyFollowActive[id] = true;
                Component ai = setupComp.GetComponent("CompanionAI");
                if (ai != null)
                {
                    if (_setFollowTargetM == null)
                        _setFollowTargetM = ai.GetType().GetMethod("SetFollowTarget", BindingFlags.Instance | BindingFlags.Public);
                    try { if (_setFollowTargetM != null) _setFollowTargetM.Invoke(ai, new object[] { best.gameObject }); } catch (Exception) { }
                }
                Log("[Return] \"" + setupComp.name + "\" - owner is dead, tagging along with \"" + best.name + "\" until they respawn.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Updates one companion. It first handles ally following while the owner is dead. Then,
        /// only during a return, it acts on the distance to the local player: within ReturnDistance
        /// it ends the return, within MaxChaseDistance it re-targets, and beyond that it runs the
        /// grace timer and finally the teleport.
        /// </summary>
        internal static void Tick(Component setupComp)
        {
            try
            {
                if (setupComp == null) return;
                int id = setupComp.GetInstanceID();
                object activeEntry = _active[id];
                bool active = activeEntry != null && (bool)activeEntry;

                // Owner dead and no return in progress: follow a nearby ally.
                if (OwnerDead && !active && IsInFollowMode(setupComp))
                    TickPartyFollow(setupComp, id);
                else
                {
                    // Outside the party-follow case the ally-follow flag is reset, so a later
                    // death can pick an ally afresh.
                    object partyFollowEntry = _partyFollowActive[id];
                    if (partyFollowEntry != null && (bool)partyFollowEntry)
                        _partyFollowActive[id] = false;
                }

                // Everything below only runs while a return is in progress.
                object aActive = _active[id];
                if (aActive == null || !(bool)aActive) return;

                Player p = Player.m_localPlayer;
                if (p == null) return;
                // Example: at 12m the return ends, at 40m the AI is re-targeted, and at 90m the
                // timer runs.
                float dist = Vector3.Distance(setupComp.transform.position, p.transform.position);

                // Back in range - stand down and restore the previous
                // Follow flag and the stored action mode.
                if (dist <= ReturnDistance)
                {
                    // Clearing active makes later Tick calls skip this block and lets the next
                    // Trigger save a fresh Follow flag.
                    _active[id] = false;
                    _pendingSince.Remove(id);
                    bool wasFollow = false;
                    object savedFollow = _prevFollow[id];
                    // A missing saved value restores Follow as off.
                    if (savedFollow != null) wasFollow = (bool)savedFollow;
                    if (_setFollowM == null)
                        _setFollowM = setupComp.GetType().GetMethod("SetFollow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    try { if (_setFollowM != null) _setFollowM.Invoke(setupComp, new object[] { wasFollow }); }
                    catch (Exception) { }

                    CompanionSetup setup = setupComp as CompanionSetup;
                    ZDO zdo = setup != null ? setup.GetComponent<ZNetView>()?.GetZDO() : null;
                    if (setup != null && zdo != null)
                        setup.ApplyFollowMode(zdo.GetInt(CompanionSetup.ActionModeHash, 0), true);
                    Log("[Return] back in range (" + dist.ToString("F1") + "m) for \"" + setupComp.name + "\" - resuming normal behavior.");
                    return;
                }

                // Within chase range - clear any grace timer and keep
                // re-pointing at the player.
                if (dist <= MaxChaseDistance)
                {
                    _pendingSince.Remove(id);
                    Component ai = setupComp.GetComponent("CompanionAI");
                    // Without an AI component there is nothing to re-point, and the return stays
                    // active.
                    if (ai == null) return;
                    if (_setFollowTargetM == null)
                        _setFollowTargetM = ai.GetType().GetMethod("SetFollowTarget", BindingFlags.Instance | BindingFlags.Public);
                    try { if (_setFollowTargetM != null) _setFollowTargetM.Invoke(ai, new object[] { p.gameObject }); }
                    catch (Exception) { }
                    return;
                }

                // Too far - start the grace timer, then teleport once it
                // has elapsed.
                object pendingEntry = _pendingSince[id];
                if (pendingEntry == null)
                {
                    // The first out-of-range Tick only starts the timer, so the teleport can
                    // happen at the earliest on a later call.
                    _pendingSince[id] = Time.time;
                    return;
                }
                float pending = (float)pendingEntry;
                // Example: with the timer started at 200, a Tick at 286.9 waits and a Tick at
                // 287.0 teleports.
                if (Time.time - pending < TeleportGraceSeconds) return;

                DoTeleportRecall(setupComp, p, id);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves a companion whose network object this client owns to a spot near the player and
        /// writes that spot into its ZDO. It then hides the companion's map marker for
        /// PinHideSeconds, re-targets its AI and has it say a random greeting. The return stays
        /// active, so Tick ends it once the companion is within ReturnDistance.
        /// </summary>
        private static void DoTeleportRecall(Component setupComp, Player p, int id)
        {
            // Clear the pending timer first so Tick doesn't retry every
            // frame if something below fails.
            _pendingSince.Remove(id);
            try
            {
                System.Type t = setupComp.GetType();
                if (_nviewField == null)
                    _nviewField = t.GetField("_nview", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Resolved here as well, because a recall can run before IsInFollowMode has cached
                // the field.
                object nview = _nviewField != null ? _nviewField.GetValue(setupComp) : null;

                // Only the owner of the companion's network object moves it.
                bool isOwner = true;
                if (nview != null)
                {
                    if (_isOwnerM == null)
                        _isOwnerM = nview.GetType().GetMethod("IsOwner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    try { if (_isOwnerM != null) isOwner = (bool)_isOwnerM.Invoke(nview, null); }
                    catch (Exception) { }
                }
                // A client that isn't the owner just returns. Because the timer is already cleared
                // and the return is still active, the next out-of-range Tick starts a fresh 87
                // second wait.
                if (!isOwner) return;

                // Use CompanionManager.FindSpawnPosition near the player if
                // available; otherwise land on the player's position.
                if (_managerType == null) _managerType = Type.GetType("Companions.CompanionManager");
                Vector3 spot = p.transform.position;
                if (_managerType != null)
                {
                    if (_findSpawnPosM == null)
                        _findSpawnPosM = _managerType.GetMethod("FindSpawnPosition",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // FindSpawnPosition gets the player position and TeleportRadius. If it can't
                    // be found or it throws, the spot stays on the player.
                    try { if (_findSpawnPosM != null) spot = (Vector3)_findSpawnPosM.Invoke(null, new object[] { p.transform.position, TeleportRadius }); }
                    catch (Exception) { }
                }
                // The transform here, and the ZDO position below, are both set to the same spot.
                setupComp.transform.position = spot;

                if (nview != null)
                {
                    if (_getZdoM == null)
                        _getZdoM = nview.GetType().GetMethod("GetZDO", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    try
                    {
                        object zdo = _getZdoM != null ? _getZdoM.Invoke(nview, null) : null;
                        if (zdo != null)
                        {
                            // Looked up on every recall rather than cached; without a
                            // SetPosition(Vector3) method only the transform is moved.
                            System.Reflection.MethodInfo setPos = zdo.GetType().GetMethod("SetPosition", new Type[] { typeof(Vector3) });
                            if (setPos != null) setPos.Invoke(zdo, new object[] { spot });
                        }
                    }
                    catch (Exception) { }
                }

                if (_hidePinM == null)
                    _hidePinM = t.GetMethod("HidePinFor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try { if (_hidePinM != null) _hidePinM.Invoke(setupComp, new object[] { PinHideSeconds }); } catch (Exception) { }

                // Re-point the AI at the player and say a greeting.
                Component ai = setupComp.GetComponent("CompanionAI");
                if (ai != null)
                {
                    if (_setFollowTargetM == null)
                        _setFollowTargetM = ai.GetType().GetMethod("SetFollowTarget", BindingFlags.Instance | BindingFlags.Public);
                    try { if (_setFollowTargetM != null) _setFollowTargetM.Invoke(ai, new object[] { p.gameObject }); }
                    catch (Exception) { }

                    if (_talkField == null)
                        _talkField = ai.GetType().GetField("_talk", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object talk = _talkField != null ? _talkField.GetValue(ai) : null;
                    if (talk != null)
                    {
                        if (_sayM == null)
                            _sayM = talk.GetType().GetMethod("Say", new Type[] { typeof(string), typeof(bool) });
                        // Next(3) yields 0, 1 or 2, one index per greeting.
                        string phrase = _greetings[_rng.Next(_greetings.Length)];
                        try { if (_sayM != null) _sayM.Invoke(talk, new object[] { phrase, false }); }
                        catch (Exception) { }
                    }
                }

                Log("[Return] \"" + setupComp.name + "\" was unreachable too long (" + TeleportGraceSeconds.ToString("F0") + "s) - recalled to near the player and walking in.");
            }
            catch (Exception e) { Log("[Return] teleport recall failed: " + e.Message); }
        }
    }
}
