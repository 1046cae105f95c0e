using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Set the Action Mode (wheel) to Hunt and the companion goes after wild game on its own.
    ///
    /// Nothing here invents a way for a character to attack another. Once a suitable animal is in
    /// range, CompanionCombatAI is handed that animal and drives the same combat AI the wheel's
    /// other combat modes use - which already pursues, swings, blocks and dodges.
    ///
    /// The bag is finite, so hunting only runs while the pack has room; when it is full the catch
    /// is taken home and unloaded first. Hunting stops as soon as the mode is changed.
    /// </summary>
    public class HuntController : MonoBehaviour
    {
        /// <summary>
        /// Returning has no case of its own in Update's switch; it falls through to UpdateIdle,
        /// which walks back to the anchor and still scans for game on the same frame.
        /// </summary>
        private enum HuntState { Idle, Hunting, Returning, GoingHome, Birding }
        private const float ScanInterval = 2f;

        private ZNetView     _nview;
        private CompanionAI      _ai;
        private CompanionCombatAI  _combatAI;
        private CompanionSetup   _setup;
        private Character      _character;
        private Humanoid       _humanoid;

        private HuntState _state = HuntState.Idle;
        private float     _scanTimer;

        // The animal being hunted
        private Character _prey;
        private float     _nextSwapCheck;
        private Vector3   _lastPreyPos;
        private string    _preyName;
        private bool      _wasChasing;

        // Hunting around the anchor. A follower hunts around its owner
        private Vector3 _anchor;
        private bool    _hasAnchor;
        private bool    _wasFollow;

        // Going home to unload
        private float _nextUnloadTry;
        private float _nextNothingLog;
        private float _nextFullLog;
        private float _nextCount;

        // Random flying birds - they land now and then and lift off again, so a landed one is
        // shot from a distance with a bow.
        private RandomFlyingBird _bird;
        private string           _birdName;
        private Vector3          _birdPos;
        private float             _birdSince;
        private float             _nextShot;
        private float             _noBowUntil;
        private HashSet<int>      _birdBefore;
        private const float BirdShotRange = 30f;    // stop and shoot inside this
        // Set while a bow was equipped here for a bird, so auto-equip is held off until it's done
        private bool     _birdBowOut;

        public bool IsActive => GetMode() == 7 && _state != HuntState.Idle;

        /// <summary>The Action Mode (wheel) changed.</summary>
        public void NotifyActionModeChanged()
        {
            ReleaseBirdBow();
            // HuntMode is cleared directly, and _nextCount is zeroed so the next hunt starts from
            // fresh counts.
            if (_combatAI != null && _combatAI.HuntMode) _combatAI.HuntMode = false;
            _state  = HuntState.Idle;
            _prey   = null;
            _scanTimer  = 0f;
            _hasAnchor  = false;
            _nextCount  = 0f;
        }

        private int GetMode()
        {
            ZDO zdo = _nview?.GetZDO();
            // With no ZDO this yields 0, so nothing hunts. A missing mode key reads as follow.
            return zdo != null ? zdo.GetInt(CompanionSetup.ActionModeHash, CompanionSetup.ModeFollow) : 0;
        }

        private void Awake()
        {
            _nview     = GetComponent<ZNetView>();
            _ai        = GetComponent<CompanionAI>();
            _combatAI  = GetComponent<CompanionCombatAI>();
            _setup     = GetComponent<CompanionSetup>();
            _character = GetComponent<Character>();
            _humanoid  = GetComponent<Humanoid>();
        }

        private void Update()
        {
            // Only the network owner drives the hunt; other clients keep their state untouched.
            if (_nview == null || !_nview.IsOwner() || _setup == null || _ai == null || _combatAI == null)
                return;
            if (CompanionRest.RENVOLOR_ShouldPauseWork(this)) return;

            // Leaving the hunt mode releases a borrowed bow and hands the target back every frame
            // until Idle.
            if (GetMode() != 7)
            {
                ReleaseBirdBow();
                if (_state != HuntState.Idle || _prey != null)
                {
                    if (_combatAI.HuntMode) _combatAI.HuntMode = false;
                    _state = HuntState.Idle;
                    _prey  = null;
                }
                _hasAnchor = false;
                return;
            }

            bool follow = _setup.GetFollow();
            // A change in follow resets the anchor. Walks back to the anchor or home are abandoned
            // because they aimed at the old centre.
            if (follow != _wasFollow)
            {
                _wasFollow = follow;
                _hasAnchor = false;
                if (_state == HuntState.Returning || _state == HuntState.GoingHome) Stop();
            }
            if (!follow && !_hasAnchor)
            {
                _hasAnchor = true;
                // Home becomes the anchor only when already near it; otherwise the current spot is
                // used. It is fixed until the anchor is reset.
                bool homed = _setup.HasHomePosition() && RENVOLOR_ToolKeeper.NearHome(_setup);
                _anchor = homed ? _setup.GetHomePosition() : transform.position;
                Log("Hunting around " + (homed ? "home" : "here") + " " + RENVOLOR_Mover.Fmt(_anchor)
                    + ", up to " + Range(false).ToString("F0") + " m out");
            }

            // Doing something else - fetching, looting, an order or an open menu - comes first.
            if (RENVOLOR_ToolKeeper.IsBusy(this) || RENVOLOR_Loot.Active(this) || RENVOLOR_JobRules.OrderPending(this)
                || CompanionInteractPanel.IsOpenFor(_setup) || CompanionRadialMenu.IsOpenFor(_setup)) return;

            switch (_state)
            {
                case HuntState.Hunting:   UpdateHunting(follow); break;
                case HuntState.Birding:   UpdateBirding(follow); break;
                case HuntState.GoingHome: UpdateGoingHome(follow); break;
                default:                  UpdateIdle(follow); break;
            }
        }

        /// <summary>How far out to look for game.</summary>
        private float Range(bool follow)
        {
            return follow ? (ModConfig.HuntFollowRange?.Value ?? 25f)
                          : (ModConfig.HuntRange?.Value       ?? 40f);
        }

        /// <summary>Where the hunting is centred - round the player, or round home / the anchor.</summary>
        private Vector3 Center(bool follow)
        {
            if (follow && RENVOLOR_Owner.Of(this) != null) return RENVOLOR_Owner.Of(this).transform.position;
            return _hasAnchor ? _anchor : transform.position;
        }

        private void Stop()
        {
            ReleaseBirdBow();
            _state = HuntState.Idle;
            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            _setup.ApplyFollowMode(7, true);
        }

        // ----------------------------------------------------------- looking for something to hunt

        private void UpdateIdle(bool follow)
        {
            // A fight outranks a hunt. If the companion is already engaged with whatever
            // attacked it, finish that before going looking for deer
            if (_combatAI.IsEngaged) return;

            if (_state == HuntState.Returning)
            {
                if (Vector3.Distance(transform.position, _anchor) <= 5f || follow) Stop();
                else
                {
                    RENVOLOR_Mover.Go(_ai, Time.deltaTime, _anchor, 4f, true, "Hunt");
                    // When the way back fails, the current spot becomes the anchor so the return
                    // isn't attempted again.
                    if (RENVOLOR_Mover.GaveUp(_ai))
                    {
                        Log("Can't get back to the hunting spot - hunting from here");
                        _anchor = transform.position;
                        Stop();
                    }
                }
            }

            // Scans run every 2 s. Done and EndBird set the timer to 1 s so the next target is
            // looked for sooner.
            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f) return;
            _scanTimer = ScanInterval;

            // A full pack blocks hunting entirely. Only when not following and already near home
            // is the catch taken home; otherwise nothing is hunted until the pack empties.
            if (PackFull())
            {
                // No space for another hide - unload first if we're at home. Otherwise head home;
                // the unload runs when we arrive.
                if (!follow && _setup.HasHomePosition() && RENVOLOR_ToolKeeper.NearHome(_setup))
                {
                    if (RENVOLOR_ToolKeeper.AtHome(_setup))
                    {
                        if (Time.time >= _nextUnloadTry)
                        {
                            // Set before the request, so a failed unload is retried at most once a
                            // minute.
                            _nextUnloadTry = Time.time + 60f;
                            Log("Pack is full - putting the catch away");
                            RENVOLOR_ToolKeeper.RequestUnload(_setup);
                            // Zero forces a recount on the next scan, so the unloaded catch shows
                            // up in the chest counts.
                            _nextCount = 0f;
                        }
                    }
                    else if (Time.time >= _nextUnloadTry)
                    {
                        Log("Pack is full - taking the catch home");
                        _state = HuntState.GoingHome;
                        RENVOLOR_Mover.Release(_ai);
                    }
                    return;
                }
                if (Time.time >= _nextFullLog)
                {
                    _nextFullLog = Time.time + 120f;
                    Log(follow ? "Pack is full - keeping the catch until we're home"
                               : "Pack is full and home is too far - not hunting until it's emptied");
                }
                return;
            }

            // Just after a spear throw the companion stays unarmed until the spear is back
            if (RENVOLOR_SpearThrow.UnarmedAfterThrow(_ai, _humanoid)) return;

            Character prey = FindPrey(follow, out string why);

            // Birds are only tried when no animal qualified.
            if (prey == null && StartBird(follow)) return;

            if (prey == null)
            {
                if (Time.time >= _nextNothingLog)
                {
                    _nextNothingLog = Time.time + 60f;
                    LogDebug("Nothing to hunt" + (why != null ? " (" + why + ")" : ""));
                }
                // Only from Idle, so an ongoing walk back isn't restarted. A follower has no
                // anchor to return to.
                if (!follow && _state == HuntState.Idle && Vector3.Distance(transform.position, _anchor) > 10f)
                {
                    LogDebug("Heading back to the hunting spot");
                    _state = HuntState.Returning;
                    RENVOLOR_Mover.Release(_ai);
                }
                return;
            }

            // Let the combat AI take it from here. HuntMode stays off when the stance won't allow it
            _combatAI.EngagePrey(prey);
            // EngagePrey leaves HuntMode off when the stance forbids hunting; nothing is stored
            // and the state stays as it was.
            if (!_combatAI.HuntMode)
            {
                if (Time.time >= _nextNothingLog)
                {
                    _nextNothingLog = Time.time + 60f;
                    Log("Can't hunt with the Passive stance");
                }
                return;
            }

            _prey        = prey;
            _preyName    = prey.m_name;
            _lastPreyPos = prey.transform.position;
            _wasChasing  = true;
            _state       = HuntState.Hunting;
            RENVOLOR_Mover.Release(_ai);
            Log("Going after " + Loc(prey.m_name) + " (" + Vector3.Distance(transform.position, prey.transform.position).ToString("F0") + " m away)"
                + NeedText(PrefabName(prey)));
        }

        // ------------------------------------------------------------------ chasing one

        private void UpdateHunting(bool follow)
        {
            Character prey = _prey;
            bool gone = prey == null || prey.GetComponent<ZNetView>() == null || !prey.GetComponent<ZNetView>().IsValid();
            // Death is checked only while the object is still valid, so a despawned animal yields
            // no loot.
            if (!gone && (prey.GetHealth() <= 0f || prey.IsDead()))
            {
                // Its drops are where it fell
                LogDebug(Loc(_preyName) + " is down");
                RENVOLOR_Loot.OnKill(_setup, prey);
                Done();
                return;
            }
            if (gone)
            {
                LogDebug(Loc(_preyName) + " is gone");
                Done();
                return;
            }

            _lastPreyPos = prey.transform.position;

            // Something else took the companion's attention - its own fight outranks a hunt
            if (_combatAI.IsEngaged && _combatAI.TargetCreature != null && _combatAI.TargetCreature != prey)
            {
                _wasChasing = false;
                return;
            }
            if (!_combatAI.IsEngaged || _combatAI.TargetCreature != prey)
            {
                // Lost it, or the combat AI gave it up
                if (_wasChasing)
                {
                    LogDebug("Lost " + Loc(_preyName) + " - leaving it for a while");
                    Skip(prey, 60f);
                }
                Done();
                return;
            }
            _wasChasing = true;

            float switchBy = ModConfig.HuntSwitchCloserBy?.Value ?? 5f;
            // Switching is only considered before the first hit lands, and at most every
            // ScanInterval (2 s). With a share of 0.6 and switchBy 5, prey 30 m off gives way to
            // one under 18 m; prey 10 m off only to one under 5 m, since both tests must pass.
            if (switchBy > 0f && Time.time >= _nextSwapCheck && !_combatAI.HasAttackedTarget)
            {
                _nextSwapCheck = Time.time + ScanInterval;
                Character other = FindPrey(follow, out _);
                if (other != null && other != prey)
                {
                    float dNow   = Vector3.Distance(transform.position, prey.transform.position);
                    float dOther = Vector3.Distance(transform.position, other.transform.position);
                    if (dOther < dNow * (ModConfig.HuntSwitchShare?.Value ?? 0.6f) && (dNow - dOther) > switchBy)
                    {
                        _combatAI.EngagePrey(other);
                        // The switch is only recorded when the combat AI really took the new
                        // target and stayed in hunt mode.
                        if (_combatAI.HuntMode && _combatAI.TargetCreature == other)
                        {
                            Log("Going for a closer " + Loc(other.m_name) + " (" + dOther.ToString("F0")
                                + " m) instead of the " + Loc(_preyName) + " " + dNow.ToString("F0") + " m away");
                            _prey        = other;
                            _preyName    = other.m_name;
                            _lastPreyPos = other.transform.position;
                            return;
                        }
                    }
                }
            }

            // Follow it a little further than the hunt radius once it's running
            float escapeDistance = Range(follow) + (ModConfig.HuntChaseExtra?.Value ?? 15f);
            // Distance is measured from the hunt centre, not from the companion. With a range of
            // 40 and an extra of 15, the prey escapes once it is more than 55 m from the centre.
            if (Vector3.Distance(prey.transform.position, Center(follow)) > escapeDistance)
            {
                Log(Loc(_preyName) + " got away");
                Skip(prey, 60f);
                _combatAI.Disengage();
                Done();
            }
        }

        private void Done()
        {
            // Disengage only while the combat AI is still in hunt mode, so a fight it took over is
            // left running.
            if (_combatAI.HuntMode) _combatAI.Disengage();
            _prey      = null;
            _state     = HuntState.Idle;
            _scanTimer = 1f;
            _nextCount = 0f;
        }

        // ------------------------------------------------------------- random flying birds

        /// <summary>Goes after a landed random flying bird.</summary>
        private bool StartBird(bool follow)
        {
            // After no ready bow was found, birds are ignored for 60 s rather than rechecked every
            // scan.
            if (!(ModConfig.HuntBirds?.Value ?? true) || Time.time < _noBowUntil || _humanoid == null) return false;

            Vector3 center = Center(follow), here = transform.position;
            float   range  = Range(follow);
            RandomFlyingBird best = null;
            float    bestDist = float.MaxValue;
            foreach (IMonoUpdater u in RandomFlyingBird.Instances)
            {
                if (!(u is RandomFlyingBird bird) || bird == null || !Landed(bird)) continue;
                Vector3 p = bird.transform.position;
                // Must be within hunt range of the centre and also within 40 m of the companion
                // itself.
                if (Vector3.Distance(p, center) > range || Vector3.Distance(p, here) > 40f) continue;
                if (_skip.TryGetValue(bird.GetInstanceID(), out float until) && Time.time < until) continue;

                string prefab = BirdPrefab(bird);
                if (!HuntCatalog.CanHuntBird(prefab) || !NeedsBirdDrop(prefab) || RENVOLOR_Water.WouldSwim(_character, p)) continue;
                float d = Vector3.Distance(here, p);
                if (d < bestDist) { bestDist = d; best = bird; }
            }
            if (best == null) return false;

            // Needs a bow with ammo. None -> leave birds alone for a while
            if (WeaponLogic.FindReadyBow(_humanoid, null) == null)
            {
                _noBowUntil = Time.time + 60f;
                LogDebug("A bird has landed nearby, but there's no bow or crossbow with ammo to shoot it");
                return false;
            }

            _bird       = best;
            _birdName   = BirdPrefab(best);
            _birdPos    = best.transform.position;
            // Snapshot of the items lying round the bird before it is shot, handed to OnKillAt
            // once it is down.
            _birdBefore = RENVOLOR_Loot.ItemsAround(_birdPos);
            _birdSince  = Time.time;
            _state      = HuntState.Birding;
            RENVOLOR_Mover.Release(_ai);
            Log("Going after a " + _birdName + " that landed " + bestDist.ToString("F0") + " m away"
                + NeedText(_birdName));
            return true;
        }

        private void UpdateBirding(bool follow)
        {
            // Combat outranks the hunt
            if (_combatAI.IsEngaged) { EndBird(); return; }

            ZNetView znv = _bird != null ? _bird.GetComponent<ZNetView>() : null;
            // An object that is gone or no longer valid is taken as brought down; its drops are
            // looked for at the last known position, and _birdBefore tells them apart from items
            // already lying there.
            if (_bird == null || znv == null || !znv.IsValid())
            {
                // Brought down - collect it like any animal
                LogDebug("Got the " + _birdName);
                RENVOLOR_Loot.OnKillAt(_setup, _birdPos, _birdName, _birdBefore);
                EndBird();
                _nextCount = 0f;
                return;
            }
            _birdPos = _bird.transform.position;

            // BirdShotRange (30) doubles here as a time limit in seconds: more than 30 s after
            // StartBird ends the attempt, and the bird is then skipped for 30 s.
            if (!Landed(_bird) || Time.time - _birdSince > BirdShotRange)
            {
                // Flew off, or has been down too long to be practical
                LogDebug("The " + _birdName + (Landed(_bird) ? " - taking too long" : " flew off"));
                _skip[_bird.GetInstanceID()] = Time.time + BirdShotRange;
                EndBird();
                return;
            }

            // A bird wants a ranged weapon; equip a ready bow if the current weapon isn't one
            ItemDrop.ItemData weapon = _humanoid.GetCurrentWeapon();
            // A weapon counts as ranged if it is a bow or its AI attack range is over 10 m;
            // anything else gets a ready bow equipped.
            if (weapon == null || (weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow
                                && weapon.m_shared.m_aiAttackRange <= 10f))
            {
                ItemDrop.ItemData bow = WeaponLogic.FindReadyBow(_humanoid, null);
                if (bow == null) { _noBowUntil = Time.time + 60f; EndBird(); return; }
                // Keep auto-equip from swapping the bow away while the bird is being shot
                if (_setup != null) { _setup.SuppressAutoEquip = true; _birdBowOut = true; }
                _humanoid.EquipItem(bow, true);
            }

            // Get within range and in sight of it
            Vector3 self    = transform.position;
            Vector3 aim     = _birdPos + Vector3.up * 0.25f;   // it sits low
            float   dist    = Vector3.Distance(self, _birdPos);
            // The move stops 24 m out, inside the 30 m shot range, so arriving ends the approach.
            // Sight is checked from about eye height to just above the bird.
            if (dist > BirdShotRange || !RENVOLOR_Mover.CanSee(self + Vector3.up * 1.6f, aim))
            {
                RENVOLOR_Mover.Go(_ai, Time.deltaTime, _birdPos, 24f, true, "Hunt", 2);
                // A route that fails, or needs more swimming than jobs allow, puts the bird on the
                // skip list for 120 s.
                if (RENVOLOR_Mover.GaveUp(_ai) || RENVOLOR_Mover.RouteSwim(_ai) > RENVOLOR_Mover.JobSwim())
                {
                    LogDebug("Can't get a shot at the " + _birdName + (RENVOLOR_Mover.RouteSwim(_ai) > RENVOLOR_Mover.JobSwim() ? " without a long swim" : "") + " - leaving it");
                    _skip[_bird.GetInstanceID()] = Time.time + 120f;
                    EndBird();
                }
                return;
            }

            // Stop and turn to face the bird before shooting
            _ai.StopMoving();
            _ai.LookAtPoint(aim);
            // One shot at most every 1.5 s, never mid-attack, and only once the companion faces
            // the aim point.
            if (Time.time < _nextShot || _character.InAttack() || !_ai.IsLookingAtPoint(aim, 3f, false)) return;
            _nextShot = Time.time + 1.5f;

            // Clear the weapon's draw flag for the attack call so the shot goes off at once,
            // then put it back.
            Attack attack = _humanoid.GetCurrentWeapon()?.m_shared?.m_attack;
            // The draw flag belongs to the weapon's shared attack data, not to this call, so it
            // has to be put back straight after StartAttack or every later shot with that weapon
            // skips the draw.
            bool savedBowDraw = attack != null && attack.m_bowDraw;
            if (savedBowDraw) attack.m_bowDraw = false;
            bool fired = _character.StartAttack(null, false);
            if (savedBowDraw) attack.m_bowDraw = true;
            LogDebug((fired ? "Shooting at the " : "Couldn't shoot at the ") + _birdName + " ("
                     + dist.ToString("F0") + " m, " + (_humanoid.GetCurrentWeapon()?.m_shared?.m_name ?? "no weapon") + ")");
        }

        /// <summary>After a bow was equipped for a bird, lets auto-equip take over again and
        /// syncs the equipment back.</summary>
        private void ReleaseBirdBow()
        {
            if (!_birdBowOut || _setup == null) return;
            _birdBowOut = false;
            _setup.SuppressAutoEquip = false;
            _setup.SyncEquipmentToInventory();
        }

        /// <summary>Stop shooting. The companion goes back to doing what it was doing.</summary>
        private void EndBird()
        {
            ReleaseBirdBow();
            _ai.RENVOLOR_SetCrouch(false);
            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            _bird   = null;
            _state  = HuntState.Idle;
            _scanTimer = 1f;
        }

        /// <summary>Whether a random flying bird has come down to the ground.</summary>
        private static bool Landed(RandomFlyingBird bird)
        {
            Vector3 p = bird.transform.position;
            // Landed means within 0.8 m of the ground below it.
            return p.y - RENVOLOR_Water.GroundAt(p) < 0.8f;
        }

        /// <summary>The prefab a flying bird was spawned from, via the ZDO's prefab hash, or its
        /// object name without the "(Clone)" suffix.</summary>
        private static string BirdPrefab(RandomFlyingBird bird)
        {
            ZNetView znv = bird.GetComponent<ZNetView>();
            ZDO zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab != null) return prefab.name;
            string n = bird.gameObject.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i >= 0 ? n.Substring(0, i).Trim() : n;
        }

        private bool NeedsBirdDrop(string prefab)
        {
            return NeedsDrop(prefab, ModConfig.HuntFeatherTarget?.Value ?? 100);
        }

        private void UpdateGoingHome(bool follow)
        {
            // Combat first - never abandon a fight to walk home
            if (_combatAI.IsEngaged) return;

            // Switching to follow, or losing the home, drops the trip.
            if (follow || !_setup.HasHomePosition()) { Stop(); return; }

            // Setting _nextUnloadTry keeps the Idle branch from asking for a second unload right
            // after this one.
            if (RENVOLOR_ToolKeeper.AtHome(_setup))
            {
                _nextUnloadTry = Time.time + 60f;
                Log("Home - putting the catch away");
                RENVOLOR_ToolKeeper.RequestUnload(_setup);
                _nextCount = 0f;
                Stop();
                return;
            }

            RENVOLOR_Mover.Go(_ai, Time.deltaTime, _setup.GetHomePosition(), 4f, true, "Hunt");
            if (RENVOLOR_Mover.GaveUp(_ai))
            {
                Log("Can't find the way home with the catch - trying again later");
                _nextUnloadTry = Time.time + 60f;
                Stop();
            }
        }

        // --------------------------------------------------------------------- the bag

        private bool PackFull()
        {
            Inventory inv = _humanoid?.GetInventory();
            if (inv == null) return false;
            // With a carry limit of 300 and a share of 0.9, the pack counts as full at 270, or
            // when no slot is empty.
            float share = ModConfig.HuntBagFull?.Value ?? 0.9f;   // leave room for a fight's loot
            return inv.GetEmptySlots() == 0 || inv.GetTotalWeight() >= CompanionTierData.MaxCarryWeight * share;
        }

        // ------------------------------------------------------------------ what's worth it

        private void Skip(Character c, float seconds)
        {
            if (c == null) return;
            // Past 100 entries the whole skip list is dropped, including skips still running.
            if (_skip.Count > 100) _skip.Clear();
            _skip[c.GetInstanceID()] = Time.time + seconds;
        }

        private readonly Dictionary<string, int> _meatCount = new Dictionary<string, int>();
        private readonly Dictionary<int, float>  _skip      = new Dictionary<int, float>();

        private Character FindPrey(bool follow, out string why)
        {
            why = null;
            Vector3 center = Center(follow);
            float   range  = Range(follow);
            Vector3 here   = transform.position;
            // Following, the companion may reach range + 10 (25 gives 35); otherwise range +
            // HuntChaseExtra (40 + 15 gives 55). Game must be inside both this and the range round
            // the centre.
            float   chaseRange = follow ? range + 10f : range + (ModConfig.HuntChaseExtra?.Value ?? 15f);

            RefreshCounts(follow);

            Character best = null;
            float bestDist = float.MaxValue;
            int total = 0, tooMuch = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == _character)                                 continue;
                if (c.GetHealth() <= 0f || c.IsDead())                            continue;
                if (Vector3.Distance(c.transform.position, center) > range)       continue;
                if (Vector3.Distance(c.transform.position, here) > chaseRange)    continue;
                if (_skip.TryGetValue(c.GetInstanceID(), out float until) && Time.time < until) continue;

                string prefab = PrefabName(c);
                if (!HuntCatalog.CanHunt(c, prefab)) continue;
                // total counts huntable game, tooMuch the part whose drops are already stocked.
                // Game skipped only for a swim is in total but not in tooMuch, which is what
                // yields "only out of reach".
                total++;
                if (!NeedsMeat(prefab)) { tooMuch++; continue; }
                if (RENVOLOR_Water.WouldSwim(_character, c.transform.position)) continue;

                float d = Vector3.Distance(here, c.transform.position);
                if (d < bestDist) { bestDist = d; best = c; }
            }

            if (best == null)
                why = total == 0 ? "no game within " + range.ToString("F0") + " m"
                                 : (tooMuch == total ? "enough meat in store" : "only out of reach");
            return best;
        }

        private bool NeedsMeat(string prefab) { return NeedsDrop(prefab, ModConfig.HuntMeatTarget?.Value ?? 100); }

        /// <summary>Whether the store is short of anything this one drops on death.</summary>
        private bool NeedsDrop(string prefab, int dflt)
        {
            List<string> drops = HuntCatalog.MeatsOf(prefab);
            if (drops == null || drops.Count == 0) return false;
            foreach (string drop in drops)
            {
                int target = HuntCatalog.Target(prefab, drop, dflt);
                // A target of zero or less means no limit, so any animal dropping this item is
                // always worth hunting.
                if (target <= 0) return true;                       // no limit for this one
                int have;
                // A drop with no count yet is treated as none in store. One short drop is enough
                // to make the animal worth it.
                if (!_meatCount.TryGetValue(drop, out have) || have < target) return true;
            }
            return false;
        }

        private string NeedText(string prefab)
        {
            // Birds are measured against the feather target, everything else against the meat
            // target.
            int dflt = HuntCatalog.CanHuntBird(prefab) ? (ModConfig.HuntFeatherTarget?.Value ?? 100)
                                                       : (ModConfig.HuntMeatTarget?.Value ?? 100);
            List<string> drops = HuntCatalog.MeatsOf(prefab);
            if (drops == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (string drop in drops)
            {
                int target = HuntCatalog.Target(prefab, drop, dflt);
                int have;
                _meatCount.TryGetValue(drop, out have);
                sb.Append(sb.Length == 0 ? " - " : ", ").Append(CookController.Name(drop))
                  .Append(' ').Append(have).Append('/').Append(target > 0 ? target.ToString() : "no limit");
            }
            return sb.ToString();
        }

        /// <summary>Counts the companion's bag and the chests in reach - meat already in store is
        /// meat she doesn't need to hunt for.</summary>
        private void RefreshCounts(bool follow)
        {
            // Counts are rebuilt at most every 15 s; setting _nextCount to 0 forces a rebuild.
            if (Time.time < _nextCount) return;
            _nextCount = Time.time + 15f;
            _meatCount.Clear();

            Inventory own = _humanoid?.GetInventory();
            if (own != null) Add(own);

            Vector3 near; float range;
            // With a home, chests within the home range count; otherwise chests within 25 m of the
            // companion (following) or the anchor.
            if (_setup.HasHomePosition()) { near = _setup.GetHomePosition(); range = RENVOLOR_ToolKeeper.HomeRange(); }
            else                          { near = follow ? transform.position : Center(follow); range = 25f; }
            foreach (Container ch in RENVOLOR_Chests.Near(near, range))
            {
                Inventory inv = ch?.GetInventory();
                if (inv != null) Add(inv);
            }
        }

        private void Add(Inventory inv)
        {
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                string n = it?.m_dropPrefab?.name;
                // Only items whose drop prefab the catalog calls meat are counted; stacks of the
                // same prefab add up.
                if (n == null || !HuntCatalog.IsMeat(n)) continue;
                int have;
                _meatCount.TryGetValue(n, out have);
                _meatCount[n] = have + it.m_stack;
            }
        }

        /// <summary>The prefab name the object was spawned from. The ZDO prefab hash gives the
        /// unsuffixed name; otherwise the object name is used without its "(Clone)" suffix.</summary>
        internal static string PrefabName(Character c)
        {
            ZNetView znv = c.GetComponent<ZNetView>();
            ZDO zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab != null) return prefab.name;

            string n = c.gameObject.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i >= 0 ? n.Substring(0, i).Trim() : n;
        }

        /// <summary>
        /// Falls back to the raw name when no localization is loaded or it throws.
        /// </summary>
        private static string Loc(string s) { try { return Localization.instance != null ? Localization.instance.Localize(s) : s; } catch { return s; } }

        private static void Log(string msg) { CompanionsPlugin.Log?.LogInfo("[Hunt] " + msg); }
        private static void LogDebug(string msg) { CompanionsPlugin.Log?.LogDebug("[Hunt] " + msg); }
    }
}
