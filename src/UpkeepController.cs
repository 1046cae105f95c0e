using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Homesteading while a companion is on HOLD - the flip side of guarding. After
    /// setting up around a base it will: repair own pieces that are taking damage
    /// (needs the hammer in the pack), refuel hearths, fires, torches and bath tubs
    /// below a level (fuel is fetched from the nearest chest when the pack has none),
    /// collect honey, sort items of the same kind into one chest when others are in
    /// range, tidy partly-used stacks together, and build or take down item piles.
    /// It stops when you give it any other order, and says so when there is nothing to do.
    /// </summary>
    public class UpkeepController : MonoBehaviour
    {
        private const string Tag = "Upkeep";
        private enum Step { Idle, Repair, FuelFetch, Fuel, SortTake, SortPut, Tidy, Stow, PileTake, PileBuild, PileDown, PileCollect, Hive, HiveCollect, Home }

        /// <summary>
        /// What it has taken out of the chests, counted by kind. Whatever it does not
        /// use gets put back before it settles into watching again - so someone asking
        /// for its help never finds their chest missing three spears.
        /// </summary>
        private readonly Dictionary<string, int> _carried = new Dictionary<string, int>();

        /// <summary>
        /// One kind of stackable pile. <see cref="Item"/> is the prefab name of the item a
        /// pile costs, <see cref="Shared"/> its shared name, which inventories count it by.
        /// </summary>
        private sealed class PileKind
        {
            public string Item;
            public string Shared;
            public int Cost;
            public GameObject Prefab;
            public readonly List<Piece> Piles = new List<Piece>();
        }

        private static readonly List<Piece> s_pieces = new List<Piece>();

        private ZNetView _nview;
        private CompanionAI _ai;
        private CompanionCombatAI _combatAI;
        private CompanionSetup _setup;
        private Humanoid _humanoid;
        private Character _character;
        private CompanionStamina _stamina;
        private CompanionTalk _talk;
        private RepairController _gearRepair;

        /// <summary>After an order, the work waits until this time.</summary>
        private float _orderHoldUntil;

        /// <summary>Working as an off-duty chore rather than on a hold order.</summary>
        private bool _idleChore;
        /// <summary>The chore's ring size, given by whoever started it.</summary>
        private float _idleRange;

        internal bool IdleChoreActive => _idleChore;

        /// <summary>Starts the off-duty chore around <paramref name="center"/>: repair what is hurt, top up fires, collect honey,
        /// then put back what was carried. False when it is already busy or there is nothing to do in range; then nothing changes.</summary>
        internal bool StartIdleChore(Vector3 center, float range)
        {
            // Refuses while the hold round itself is running (the same mode value IsActive checks)
            // or while any step is still in progress, so a chore never takes over half-done work.
            if (_idleChore || GetMode() == 15 || _step != Step.Idle) return false;
            _idleChore = true;
            _idleRange = range;
            _atHome = false;
            _anchor = center;
            _hasAnchor = true;
            // The order sets priority: repairs come before fuel, and fuel before honey. Because of
            // the short-circuit, only the first plan that finds work sets the step and the anchor
            // it uses.
            if (PlanRepair() || PlanFuel() || PlanHoney())
            {
                return true;
            }
            // Nothing to do: the anchor is dropped again, so a later hold round chooses its own
            // centre instead of keeping this one.
            _idleChore = false;
            _hasAnchor = false;
            return false;
        }

        /// <summary>Ends the chore early: stops the interrupted work and asks for what was carried to be unloaded.</summary>
        internal void StopIdleChore()
        {
            if (!_idleChore) return;
            Stop();
            EndIdleChore();
            // An unload is asked for only while something taken from a chest is still on the
            // books.
            if (_carried.Count > 0) RENVOLOR_ToolKeeper.RequestUnload(_setup);
        }

        /// <summary>Idle-chore bookkeeping: its state and ring must not cling once the chore is over.</summary>
        private void EndIdleChore()
        {
            PutHammerAway();
            _idleChore = false;
            _hasAnchor = false;
            _step = Step.Idle;
        }

        /// <summary>
        /// Active only while the hold mode is set and a step other than Idle is running. An idle
        /// companion on hold counts as inactive.
        /// </summary>
        public bool IsActive => GetMode() == 15 && _step != Step.Idle;
        private int GetMode() { ZDO z = _nview?.GetZDO(); return z == null ? 0 : z.GetInt(CompanionSetup.ActionModeHash, 0); }

        private float _scanTimer;
        private Step _step = Step.Idle;
        private float _stepStart;
        private float _nextAct;
        private float _nextSpotPick;
        private bool _hasSpot;
        private Vector3 _spot;
        private bool _hasAnchor;
        private Vector3 _anchor;
        private bool _atHome;          // true = goes home when idle; false = keeps doing rounds where it worked, shortest way back
        private WearNTear _piece;
        private Fireplace _fire;
        private Container _chest;
        private Container _target;
        private Container _open;
        private string _key;
        private int _amount;
        private bool _holdingHammer;
        /// <summary>
        /// Instance id mapped to the time until which that piece, fire, hive or chest is left
        /// alone.
        /// </summary>
        private readonly Dictionary<int, float> _skip = new Dictionary<int, float>();
        private bool _idleSaid;
        private float _lastSpeech;
        private float _nextWaitLog;
        private float _nextNothingLog;
        private string _lastBlocker;
        private bool _arrived;
        private float _arrivedAt;
        private Beehive _hive;
        private Vector3 _hiveAt;
        /// <summary>
        /// Drops that were already lying by the hive before extracting, so only the honey that
        /// comes out is picked up.
        /// </summary>
        private HashSet<int> _dropsBefore = new HashSet<int>();
        private string _honey;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>(); _ai = GetComponent<CompanionAI>(); _combatAI = GetComponent<CompanionCombatAI>();
            _setup = GetComponent<CompanionSetup>(); _humanoid = GetComponent<Humanoid>(); _character = GetComponent<Character>();
            _stamina = GetComponent<CompanionStamina>();
            _talk = GetComponent<CompanionTalk>();
            _gearRepair = GetComponent<RepairController>();
        }

        /// <summary>Switching between guard and upkeep restarts the round.</summary>
        public void NotifyActionModeChanged()
        {
            Stop();
            _hasAnchor = false;
            _scanTimer = 0f;
            _idleSaid = false;
        }

        private void Update()
        {
            // Only the owner of the network view drives the work, so two clients never both act
            // for one companion.
            if (_nview == null || !_nview.IsOwner() || _ai == null || _humanoid == null || _setup == null) return;

            // The chest is released while resting, so it is not left marked in use for players.
            if (CompanionRest.RENVOLOR_ShouldPauseWork(this))
            {
                CloseChest();
                return;
            }

            // Neither on hold nor on a chore: the hammer goes away and the anchor is forgotten, so
            // the next round anchors afresh.
            if (GetMode() != 15 && !_idleChore)
            {
                if (_step != Step.Idle || _holdingHammer) Stop();
                _hasAnchor = false;
                return;
            }

            if (!_hasAnchor)
            {
                _hasAnchor = true;
                // The anchor is chosen once per round: home when it has one and stands near it,
                // otherwise where it stands now.
                _atHome = _setup.HasHomePosition() && RENVOLOR_ToolKeeper.NearHome(_setup);
                _anchor = _atHome ? _setup.GetHomePosition() : transform.position;
                Log("Repair and Restock around " + (_atHome ? "home " : "here ") + RENVOLOR_Mover.Fmt(_anchor) + ", up to " + Range().ToString("F0") + " m out");
            }

            // While a menu for this companion is open it stands still and does no work.
            if (CompanionInteractPanel.IsOpenFor(_setup) || CompanionRadialMenu.IsOpenFor(_setup))
            {
                _ai.StopMoving();
                return;
            }

            if (_combatAI != null && _combatAI.IsEngaged)
            {
                if (_step != Step.Idle) { LogDebug("A fight - stopping " + _step + " for now"); Stop(); }
                return;
            }

            // tools and chests have priority over this - wait until they are done
            if (RENVOLOR_ToolKeeper.IsBusy(this) || RENVOLOR_Loot.Active(this)) return;

            // it was ordered somewhere else: that wins, and it comes back once it has been where it went for a while
            if (RENVOLOR_JobRules.OrderPending(this))
            {
                if (_step != Step.Idle || _holdingHammer) { LogDebug("Following an order - " + _step + " waits"); Stop(); }
                // Refreshed every frame while the order is pending, so the wait counts from when
                // the order ends. With the default, work resumes 30 s after that.
                _orderHoldUntil = Time.time + (ModConfig.UpkeepOrderWait?.Value ?? 30f);
                return;
            }
            if (Time.time < _orderHoldUntil) return;

            // repairs its own equipment first - gear and its homestead are one job
            if (_gearRepair != null && _gearRepair.IsActive)
            {
                if (_step != Step.Idle || _holdingHammer) { LogDebug("Repairing its gear first - " + _step + " waits"); Stop(); }
                return;
            }

            // off-duty chore: once the planned work is done, put back what was carried and stop
            if (_idleChore && _step == Step.Idle)
            {
                // A chore ends only once nothing is left to put back. While PlanStow keeps
                // entering Stow, the step is not Idle and this branch waits.
                if (!PlanStow()) EndIdleChore();
                return;
            }

            switch (_step)
            {
                case Step.Repair: UpdateRepair(); return;
                case Step.FuelFetch: case Step.SortTake: case Step.SortPut: case Step.Tidy: case Step.Stow: case Step.PileTake: UpdateChest(); return;
                case Step.PileBuild: UpdatePileBuild(); return;
                case Step.PileDown: UpdatePileDown(); return;
                case Step.PileCollect: UpdatePileCollect(); return;
                case Step.Hive: UpdateHive(); return;
                case Step.HiveCollect: UpdateHiveCollect(); return;
                case Step.Fuel: UpdateFuel(); return;
                case Step.Home: UpdateHome(); return;
                default: UpdateIdle(); return;
            }
        }

        #region Rounds

        /// <summary>
        /// A chore uses the ring it was given. Otherwise the home range is used at home and the
        /// away radius elsewhere (30 m by default).
        /// </summary>
        private float Range() => _idleChore ? _idleRange : (_atHome ? RENVOLOR_ToolKeeper.HomeRange() : (ModConfig.UpkeepAwayRadius?.Value ?? 30f));

        /// <summary>The middle of the round - the anchor set when the round started.</summary>
        private Vector3 Center() => _anchor;

        private static float Reach => ModConfig.UpkeepReach?.Value ?? 4.5f;

        /// <summary>Time between two actions on the same job.</summary>
        private static float WorkTime => ModConfig.UpkeepWorkTime?.Value ?? 1f;

        /// <summary>Time spent getting to one thing before leaving it.</summary>
        private static float GiveUp => ModConfig.UpkeepGiveUp?.Value ?? 90f;

        private void UpdateIdle()
        {
            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f) return;
            // Plans run only every scan interval (5 s by default), not every frame.
            _scanTimer = ModConfig.UpkeepScanInterval?.Value ?? 5f;

            // The order is priority: the first plan that finds work wins and the rest are not
            // asked this scan.
            bool work = PlanRepair() || PlanFuel() || PlanHoney() || PlanStow() || PlanPiles() || PlanSort();
            // The hammer stays out only for steps that swing it.
            if (_step != Step.Repair && _step != Step.PileTake && _step != Step.PileBuild && _step != Step.PileDown) PutHammerAway();
            if (work) { _idleSaid = false; return; }

            if (!_idleSaid)
            {
                _idleSaid = true;
                Log("Nothing to repair, restock or sort right now");
                Say("hc_speech_upkeep_nothing");
            }
            else if (Time.time >= _nextNothingLog)
            {
                _nextNothingLog = Time.time + 120f;
                LogDebug("Still nothing to do");
            }

            // After drifting more than 10 m from the centre (or beyond the home range when at
            // home) it walks back, even with nothing to do.
            if (Vector3.Distance(transform.position, Center()) > (_atHome ? RENVOLOR_ToolKeeper.AtHomeRange() : 10f)) Enter(Step.Home);
        }

        /// <summary>
        /// Enter resets the step clock, the action timer and the arrival state, but not _spot,
        /// which some steps set themselves.
        /// </summary>
        private void Enter(Step s) { _step = s; _stepStart = Time.time; _nextAct = 0f; _hasSpot = false; _nextSpotPick = 0f; _arrived = false; _arrivedAt = 0f; RENVOLOR_Mover.Release(_ai); }

        private void Stop()
        {
            _pile = null;
            _downPile = null;
            CloseChest();
            PutHammerAway();
            _step = Step.Idle; _piece = null; _fire = null; _chest = null; _target = null; _key = null;
            // After an interruption the next scan comes in 1 s rather than a full interval.
            _scanTimer = 1f;
            _ai?.StopMoving();
            if (_ai != null) RENVOLOR_Mover.Release(_ai);
        }

        /// <summary>The whole pass is over - back to watching, and look again after the timer says so.</summary>
        private void Done(string why)
        {
            if (!string.IsNullOrEmpty(why)) LogDebug(why);
            CloseChest();
            _step = Step.Idle;
            _piece = null; _fire = null; _chest = null; _target = null; _key = null;
            // A pass that ends normally looks again almost at once (0.3 s), so chained jobs follow
            // each other quickly.
            _scanTimer = 0.3f;
            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
        }

        private void Skip(Component c, float seconds, string why)
        {
            // The skip is recorded before Done clears the current target, and Done ends the pass.
            if (c != null) _skip[c.GetInstanceID()] = Time.time + seconds;
            Done(why);
        }

        /// <summary>
        /// True only while the skip time has not yet run out. Expired entries stay in the map but
        /// no longer count.
        /// </summary>
        private bool Skipped(Component c) => c != null && _skip.TryGetValue(c.GetInstanceID(), out float t) && Time.time < t;

        #endregion

        #region Plans

        /// <summary>The nearest damaged player-built piece in range that may be repaired.</summary>
        private bool PlanRepair()
        {
            // A missing setting counts as on.
            if (ModConfig.UpkeepRepair != null && !ModConfig.UpkeepRepair.Value) return false;
            // Without a working hammer no repair is planned at all.
            if (Hammer() == null) return false;

            float threshold = ModConfig.UpkeepRepairBelow?.Value ?? 1f;
            // With the no-workbench world setting, pieces can be repaired without a station nearby.
            bool everywhere = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            Vector3 me = transform.position;
            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(Center(), Range(), s_pieces);

            // Pieces with no crafting station in range cannot be repaired; counting them
            // keeps the log from reading as "nothing to do".
            WearNTear best = null;
            float bestDist = float.MaxValue;
            int noStation = 0;
            for (int i = 0; i < s_pieces.Count; i++)
            {
                Piece p = s_pieces[i];
                if (p == null || !p.IsPlacedByPlayer()) continue;
                WearNTear w = p.GetComponent<WearNTear>();
                if (w == null || Skipped(w)) continue;
                // The threshold is capped at 0.9999 so a setting of 1 still passes over full
                // pieces. This matches the "already repaired" check in UpdateRepair.
                if (w.GetHealthPercentage() >= Mathf.Min(threshold, 0.9999f)) continue;
                Vector3 at = p.transform.position;
                // Checked at the piece's position here and again from where it stands before
                // swinging.
                if (!everywhere && p.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(p.m_craftingStation.m_name, at) == null)
                {
                    noStation++;
                    continue;
                }
                // Pieces under a ward it has no access to are not chosen.
                if (!PrivateArea.CheckAccess(at, 0f, false, false)) continue;
                float d = Vector3.Distance(me, at);
                if (d < bestDist) { bestDist = d; best = w; }
            }

            if (best == null)
            {
                // Logged at most every 120 s, so a base with unrepairable damage does not flood
                // the log.
                if (noStation > 0 && Time.time >= _nextWaitLog)
                {
                    _nextWaitLog = Time.time + 120f;
                    Log(noStation + " damaged piece(s) have no crafting station in range - a player couldn't repair those either");
                }
                return false;
            }

            _piece = best;
            Log("Repairing " + PieceName(best) + " (" + (best.GetHealthPercentage() * 100f).ToString("F0") + "%, " + bestDist.ToString("F0") + " m away)");
            if (Time.time - _lastSpeech > 120f) Say("hc_speech_homestead_repair");
            Enter(Step.Repair);
            return true;
        }

        private void UpdateRepair()
        {
            if (_piece == null || !_piece.GetComponent<ZNetView>().IsValid()) { Done("The piece is gone"); return; }
            // Another player or a previous swing may have finished it.
            if (_piece.GetHealthPercentage() >= 0.9999f) { Done(PieceName(_piece) + " is already repaired"); return; }

            ItemDrop.ItemData hammer = Hammer();
            if (hammer == null) { PutHammerAway(); Done("No working hammer any more - repairs wait until there is one"); return; }

            Vector3 me = transform.position;
            // The reach and the visibility test are one question, answered together with the point to aim at.
            Vector3 aim;
            // PieceInReach also fills _lastBlocker, which the give-up message below names.
            if (!PieceInReach(me, _piece, out aim))
            {
                // The give-up time counts from entering the step, not from arriving.
                if (Time.time - _stepStart > GiveUp) { Skip(_piece, 300f, "Couldn't get within reach of " + PieceName(_piece) + " - leaving it for now"); return; }
                if (!Approach(_piece.transform.position, _piece)) { Skip(_piece, 300f, "No way to get to " + PieceName(_piece) + " - leaving it for now"); return; }
                // Standing at the spot and still unable to reach: it gets 3 s there before the
                // piece is skipped for 5 minutes.
                if (_arrived)
                {
                    if (_arrivedAt == 0f) _arrivedAt = Time.time;
                    else if (Time.time - _arrivedAt > 3f)
                        Skip(_piece, 300f, "Can't see or reach " + PieceName(_piece) + " from where it can stand" + (_lastBlocker != null ? " (" + _lastBlocker + " is in the way)" : " (too far)") + " - leaving it for now");
                }
                else _arrivedAt = 0f;
                return;
            }

            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);

            if (!_humanoid.IsItemEquiped(hammer))
            {
                // Auto-equip is held off so the setup does not swap the hammer back out.
                // PutHammerAway lifts this again.
                _setup.SuppressAutoEquip = true;
                _holdingHammer = true;
                _humanoid.EquipItem(hammer, true);
                // The first swing waits 0.6 s after equipping.
                _nextAct = Time.time + 0.6f;
                return;
            }

            _ai.LookAtPoint(aim);
            // It swings only when the timer has run out, it is not mid-attack, and it faces the
            // aim within 15 degrees.
            if (Time.time < _nextAct || _character.InAttack() || !_ai.IsLookingAtPoint(aim, 15f, false)) return;

            Piece piece = _piece.GetComponent<Piece>();
            // A player needs the piece's crafting station in range of where they stand to repair it;
            // the same holds here unless the world lets pieces be repaired without one.
            bool everywhere = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            if (!everywhere && piece != null && piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, me) == null)
            {
                Skip(_piece, 300f, "No " + RENVOLOR_List.Local(piece.m_craftingStation.m_name) + " in range of where it can stand to repair " + PieceName(_piece));
                return;
            }
            // no repairs under someone else's ward
            if (!PrivateArea.CheckAccess(_piece.transform.position, 0f, false, false))
            {
                Skip(_piece, 600f, "A ward blocks repairing " + PieceName(_piece));
                return;
            }
            // Out of stamina it waits rather than giving up. The clock keeps running, but the
            // reach branch above is not taken here.
            float cost = SwingStamina(hammer);
            if (_stamina != null && _stamina.Stamina < cost)
            {
                if (Time.time >= _nextWaitLog) { _nextWaitLog = Time.time + 20f; LogDebug("Catching its breath before the next swing (" + _stamina.Stamina.ToString("F0") + "/" + cost.ToString("F0") + " stamina)"); }
                return;
            }

            // The timer is set before Repair, so a refused repair still waits one work time before
            // trying again.
            _nextAct = Time.time + WorkTime;
            if (!_piece.Repair()) return;   // the game refused
            string anim = hammer.m_shared.m_attack?.m_attackAnimation;
            GetComponent<ZSyncAnimation>()?.SetTrigger(!string.IsNullOrEmpty(anim) ? anim : "swing_hammer");
            if (piece != null) piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, _character.GetZDOID());
            _stamina?.UseStamina(cost);
            // Durability drains as a player's swing would. For example, a drain of 1 at rate 1
            // takes 1 off, and it never goes below 0.
            if (hammer.m_shared.m_useDurability) hammer.m_durability = Mathf.Max(0f, hammer.m_durability - hammer.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            Log("Repaired " + PieceName(_piece));
            _piece = null;
            _step = Step.Idle;
            // A short timer, so the next repair is found without waiting a full scan.
            _scanTimer = 0.2f;                // straight on to the next one
            // The next repair is planned straight away while the hammer is still in hand. Only
            // when there is none does the hammer go away and the line get said.
            if (!PlanRepair()) { PutHammerAway(); Say("hc_speech_homestead_repaired"); }   // only once nothing is left to repair
        }

        /// <summary>
        /// The stamina one hammer swing costs: the attack's stamina, lowered by up to half
        /// with the companion's skill in the build table's skill.
        /// </summary>
        private float SwingStamina(ItemDrop.ItemData hammer)
        {
            // Example: 10 stamina with a skill factor of 0.5 gives 10 - 10*0.5*0.5 = 7.5. A skill
            // factor of 1 halves the cost.
            float s = hammer.m_shared.m_attack != null ? hammer.m_shared.m_attack.m_attackStamina : 0f;
            PieceTable table = hammer.m_shared.m_buildPieces;
            if (table != null && table.m_skill != Skills.SkillType.None)
                s -= s * 0.5f * _character.GetSkillFactor(table.m_skill);
            return Mathf.Max(0f, s);
        }

        /// <summary>The working hammer in the pack with the most durability - repair and pile building both need it.</summary>
        private ItemDrop.ItemData Hammer()
        {
            Inventory inv = _humanoid.GetInventory();
            if (inv == null) return null;
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                ItemDrop.ItemData.SharedData sh = item?.m_shared;
                if (sh?.m_buildPieces == null || sh.m_buildPieces.name == null) continue;
                // A hammer is any item whose build table's name contains "Hammer", in any case.
                if (sh.m_buildPieces.name.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Broken tools that use durability are passed over.
                if (sh.m_useDurability && item.m_durability <= 0f) continue;
                if (best == null || item.m_durability > best.m_durability) best = item;
            }
            return best;
        }

        /// <summary>Nothing of its own to do any more, so the hammer goes back in the pack.</summary>
        private void PutHammerAway()
        {
            if (!_holdingHammer || _humanoid == null) return;
            _holdingHammer = false;
            Inventory inv = _humanoid.GetInventory();
            if (inv != null)
            {
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    if (item?.m_shared?.m_buildPieces != null && _humanoid.IsItemEquiped(item)) _humanoid.UnequipItem(item, true);
            }
            if (_setup != null && _setup.SuppressAutoEquip)
            {
                _setup.SuppressAutoEquip = false;
                _setup.SyncEquipmentToInventory();
            }
        }

        /// <summary>
        /// Whether a point of the piece's colliders is within reach of the eye with a clear
        /// line to it. Both the nearest point and the centre of each collider are tried, and
        /// the nearest one that can be hit is the aim. What blocked the view is remembered
        /// for the log.
        /// </summary>
        private bool PieceInReach(Vector3 feet, WearNTear w, out Vector3 aim)
        {
            // The eye is taken 1.6 m above the feet.
            Vector3 eye = feet + Vector3.up * 1.6f;
            aim = w.transform.position;
            float best = float.MaxValue;
            bool found = false;
            _lastBlocker = null;
            foreach (Collider col in w.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled || col.isTrigger) continue;
                // Nearest point and centre: a roof whose edge is within reach still passed when
                // someone stood under the middle - now both have to clear the gap.
                Vector3 near = col.ClosestPoint(eye);
                Vector3 mid = col.bounds.center;
                for (int i = 0; i < 2; i++)
                {
                    Vector3 p = i == 0 ? near : mid;
                    float d = Vector3.Distance(eye, p);
                    // Points beyond reach, or no nearer than the best so far, are not ray-tested.
                    if (d > Reach || d >= best) continue;
                    // Closer than 1.5 m counts as reachable without a line test. Only the first
                    // blocker seen is kept.
                    if (d < 1.5f || Clear(eye, p, w, out string blocker)) { best = d; aim = p; found = true; }
                    else if (_lastBlocker == null) _lastBlocker = blocker;
                }
            }
            return found;
        }

        // ----- restocking fires -----

        private bool PlanFuel()
        {
            if (ModConfig.UpkeepRestock != null && !ModConfig.UpkeepRestock.Value) return false;
            float below = ModConfig.UpkeepFuelBelow?.Value ?? 0.8f;
            Inventory inv = _humanoid.GetInventory();
            Vector3 me = transform.position;
            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(Center(), Range(), s_pieces);

            Fireplace best = null;
            float bestDist = float.MaxValue;
            bool bestInPack = false;
            Container bestChest = null;
            // Fuel kinds with no source this pass, so the chest search is not repeated for every
            // fire that burns them.
            HashSet<string> missing = new HashSet<string>();

            for (int i = 0; i < s_pieces.Count; i++)
            {
                Fireplace f = s_pieces[i] != null ? s_pieces[i].GetComponent<Fireplace>() : null;
                // Fires that cannot be refilled, never run out, or have no fuel item are left out.
                if (f == null || !f.m_canRefill || f.m_infiniteFuel || f.m_fuelItem == null || f.m_maxFuel <= 0f) continue;
                if (Skipped(f) || !RefuelOn(f)) continue;
                ZNetView z = f.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) continue;
                // Compared as a fraction: with the default 0.8, a fire with max 10 is topped up
                // below 8.
                if (Fuel(f) / f.m_maxFuel >= below) continue;

                string needed = f.m_fuelItem.m_itemData.m_shared.m_name;
                // Counted by shared name in the pack.
                bool inPack = inv.CountItems(needed, -1, true) > 0;
                Container chest = null;
                if (!inPack)
                {
                    if (missing.Contains(needed)) continue;
                    chest = ChestWith(needed);
                    if (chest == null) { missing.Add(needed); continue; }
                }

                // A fire that needs a chest trip scores 20 m extra. A pack fire 25 m away (25)
                // beats a chest fire 10 m away (30).
                float score = Vector3.Distance(me, f.transform.position) + (inPack ? 0f : 20f);   // the pack wins ties, it is already on its back
                if (score < bestDist) { bestDist = score; best = f; bestInPack = inPack; bestChest = chest; }
            }

            if (best == null)
            {
                if (missing.Count > 0 && Time.time >= _nextWaitLog)
                {
                    _nextWaitLog = Time.time + 120f;
                    Log("Fires need fuel but there's none in the pack or the chests: " + string.Join(", ", Locals(missing)));
                }
                return false;
            }

            _fire = best;
            string shared = best.m_fuelItem.m_itemData.m_shared.m_name;
            int need = Need(best);
            if (Time.time - _lastSpeech > 120f) Say("hc_speech_homestead_refuel");
            if (bestInPack)
            {
                Log("Topping up " + PieceName(best) + " (" + Fuel(best).ToString("F1") + "/" + best.m_maxFuel.ToString("F0") + ") with " + RENVOLOR_List.Local(shared) + " from the pack");
                Enter(Step.Fuel);
            }
            else
            {
                // It fetches enough to fill the fire whole, counted at this moment.
                _chest = bestChest; _key = shared; _amount = need;
                Log("Fetching " + need + " " + RENVOLOR_List.Local(shared) + " from a chest for " + PieceName(best) + " (" + Fuel(best).ToString("F1") + "/" + best.m_maxFuel.ToString("F0") + ")");
                Enter(Step.FuelFetch);
            }
            return true;
        }

        /// <summary>Which structures get refuelled at all - each kind has its own setting.</summary>
        private static bool RefuelOn(Fireplace f)
        {
            // Matched on the prefab name in this order, so a name containing both "hearth" and
            // "fire_pit" uses the hearth setting.
            string n = Utils.GetPrefabName(f.gameObject).ToLowerInvariant();
            ConfigEntry<bool> switchOn;
            if (n.Contains("hearth")) switchOn = ModConfig.RefuelHearths;
            else if (n.Contains("brazier")) switchOn = ModConfig.RefuelBraziers;
            else if (n.Contains("groundtorch")) switchOn = ModConfig.RefuelStandingTorches;
            else if (n.Contains("walltorch") || n.Contains("sconce")) switchOn = ModConfig.RefuelWallTorches;
            else if (n.Contains("bathtub") || n.Contains("hottub")) switchOn = ModConfig.RefuelHotTubs;
            else if (n.Contains("fire_pit") || n.Contains("firepit") || n.Contains("bonfire") || n.Contains("campfire")) switchOn = ModConfig.RefuelFires;
            else switchOn = ModConfig.RefuelOther;
            // A missing setting means refuel.
            return switchOn == null || switchOn.Value;
        }

        private static float Fuel(Fireplace f)
        {
            ZNetView z = f.GetComponent<ZNetView>();
            return z != null && z.IsValid() ? z.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        }

        /// <summary>
        /// Whole units short of full, rounded down. Max 10 with 3.4 in gives 6.
        /// </summary>
        private static int Need(Fireplace f) => Mathf.Max(0, Mathf.FloorToInt(f.m_maxFuel - Fuel(f)));

        private void UpdateFuel()
        {
            if (_fire == null || !_fire.GetComponent<ZNetView>().IsValid()) { Done("The fire is gone"); return; }

            Inventory inv = _humanoid.GetInventory();
            string fuel = _fire.m_fuelItem.m_itemData.m_shared.m_name;
            // Rounded up, so 9.2 of 10 already counts as full and the last fraction is not topped
            // up.
            int fuelNow = Mathf.CeilToInt(Fuel(_fire));

            if (fuelNow >= _fire.m_maxFuel)
            {
                Log(PieceName(_fire) + " is full");
                Say("hc_speech_homestead_stoked");
                Done(null);
                return;
            }
            // Checked before walking, so it never sets out without fuel.
            if (inv.CountItems(fuel, -1, true) <= 0) { Done("Out of " + RENVOLOR_List.Local(fuel) + " for " + PieceName(_fire)); return; }

            Vector3 me = transform.position;
            Vector3 point = _fire.transform.position + Vector3.up * 0.3f;
            if (!PointInReach(me, point, _fire))
            {
                if (Time.time - _stepStart > GiveUp) { Skip(_fire, 300f, "Couldn't get within reach of " + PieceName(_fire) + " - leaving it for now"); return; }
                if (!Approach(_fire.transform.position, _fire)) { Skip(_fire, 300f, "No way to get to " + PieceName(_fire) + " - leaving it for now"); return; }
                if (!_arrived) _arrivedAt = 0f;
                else if (_arrivedAt == 0f) _arrivedAt = Time.time;
                else if (Time.time - _arrivedAt > 3f)
                    Skip(_fire, 300f, "Can't reach " + PieceName(_fire) + " from where it can stand - leaving it for now");
                return;
            }

            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            _ai.LookAtPoint(point);
            if (Time.time < _nextAct || !_ai.IsLookingAtPoint(point, 20f, false)) return;

            // Fuel goes in faster than repairs: 0.6 of the work time per unit.
            _nextAct = Time.time + WorkTime * 0.6f;
            ZNetView z = _fire.GetComponent<ZNetView>();
            // Ownership is claimed only when nobody owns the fire.
            if (!z.HasOwner()) z.ClaimOwnership();
            GetComponent<ZSyncAnimation>()?.SetTrigger("interact");
            // One unit per action. The carried count drops by one, so burned fuel is not owed back
            // to a chest.
            inv.RemoveItem(fuel, 1, -1, true);
            Took(fuel, -1);
            z.InvokeRPC("RPC_AddFuel");
        }

        // ----- sorting and tidying -----

        /// <summary>
        /// One kind of item across the chests: its name, and how many of it each chest holds.
        /// </summary>
        private sealed class Stock
        {
            public string Name;
            public readonly Dictionary<Container, int> Count = new Dictionary<Container, int>();
        }

        /// <summary>
        /// Moves stuff between chests, one kind at a time: when an item is stored in more
        /// than one chest in range, it goes to the chest that already has the most, as long
        /// as that chest can take it. With nothing to move, part-stacks in one chest are merged.
        /// </summary>
        private bool PlanSort()
        {
            if (ModConfig.UpkeepSort != null && !ModConfig.UpkeepSort.Value) return false;
            // A missing list setting means every item is allowed.
            RENVOLOR_List allow = RENVOLOR_List.Get(ModConfig.UpkeepSortItems?.Value ?? "*");
            bool gear = ModConfig.UpkeepSortGear?.Value ?? false;

            List<Container> chests = Chests();
            Dictionary<string, Stock> stock = new Dictionary<string, Stock>();
            Container bestPartial = null;
            string partialKey = null;

            foreach (Container c in chests)
            {
                Dictionary<string, int> partial = new Dictionary<string, int>();
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                {
                    if (!Sortable(it, allow, gear)) continue;
                    string key = Key(it);
                    if (!stock.TryGetValue(key, out Stock st)) { st = new Stock { Name = it.m_shared.m_name }; stock[key] = st; }
                    st.Count.TryGetValue(c, out int n);
                    st.Count[c] = n + it.m_stack;
                    if (it.m_shared.m_maxStackSize > 1 && it.m_stack < it.m_shared.m_maxStackSize)
                    {
                        partial.TryGetValue(key, out int p);
                        partial[key] = p + 1;
                        // The first chest found with two or more part-stacks of one key is the
                        // merge job when nothing needs moving.
                        if (p + 1 >= 2 && bestPartial == null) { bestPartial = c; partialKey = key; }   // tidied while walking past
                    }
                }
            }

            Vector3 me = transform.position;
            Vector3 anchor = Center();

            // the cheapest move: the chest that already holds most of an item is the one everything else goes to
            Container from = null, to = null;
            string move = null;
            float bestDist = float.MaxValue;
            foreach (KeyValuePair<string, Stock> kv in stock)
            {
                // Only items stored in two or more chests need moving.
                if (kv.Value.Count.Count < 2) continue;
                Container target = null;
                int best = -1;
                float tieDist = 0f;
                foreach (KeyValuePair<Container, int> e in kv.Value.Count)
                {
                    float d = Vector3.Distance(anchor, e.Key.transform.position);
                    // The chest with the biggest count is the target, with ties going to the one
                    // nearer the round's centre.
                    if (e.Value > best || (e.Value == best && d < tieDist)) { best = e.Value; target = e.Key; tieDist = d; }
                }
                // When the target is full of other things, this item is not moved at all this
                // pass.
                if (!RoomIn(target, kv.Key)) continue;
                foreach (KeyValuePair<Container, int> e in kv.Value.Count)
                {
                    if (e.Key == target) continue;
                    // both legs: where it is now, and where it ends up
                    float d = Vector3.Distance(me, e.Key.transform.position) + Vector3.Distance(e.Key.transform.position, target.transform.position);
                    if (d >= bestDist) continue;
                    bestDist = d; from = e.Key; to = target; move = kv.Key;
                }
            }

            if (from != null)
            {
                _chest = from; _target = to; _key = move;
                string name = stock[move].Name;
                Log("Sorting: " + stock[move].Count[from] + " " + RENVOLOR_List.Local(name) + " from the chest at " + RENVOLOR_Mover.Fmt(from.transform.position) + " to the one with the most (" + stock[move].Count[to] + ") at " + RENVOLOR_Mover.Fmt(to.transform.position));
                if (Time.time - _lastSpeech > 300f) Say("hc_speech_homestead_tidy");
                Enter(Step.SortTake);
                return true;
            }

            if (bestPartial != null)
            {
                _chest = bestPartial; _key = partialKey;
                Log("Merging part-stacks of " + RENVOLOR_List.Local(stock[partialKey].Name) + " in the chest at " + RENVOLOR_Mover.Fmt(bestPartial.transform.position));
                Enter(Step.Tidy);
                return true;
            }
            return false;
        }

        private static bool Sortable(ItemDrop.ItemData it, RENVOLOR_List allow, bool gear)
        {
            if (it?.m_shared == null || it.m_dropPrefab == null) return false;
            // Unstackable items (gear) are sorted only when the gear setting is on.
            if (it.m_shared.m_maxStackSize <= 1 && !gear) return false;
            // matched by prefab name, shared name and local name
            return allow.Allows(it.m_dropPrefab.name, it.m_shared.m_name, RENVOLOR_List.Local(it.m_shared.m_name));
        }

        /// <summary>
        /// Stock key: name, quality, world level and variant - items that share it may
        /// stack together.
        /// </summary>
        private static string Key(ItemDrop.ItemData it)
            => it.m_shared.m_name + "|" + it.m_quality + "|" + it.m_worldLevel + "|" + it.m_variant;

        private static bool RoomIn(Container c, string key)
        {
            Inventory inv = c.GetInventory();
            // Any empty slot counts as room, whatever the item.
            if (inv.GetEmptySlots() > 0) return true;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (Key(it) == key && it.m_stack < it.m_shared.m_maxStackSize) return true;
            return false;
        }

        /// <summary>The usable chests in range of the round that are not being skipped.</summary>
        private List<Container> Chests()
        {
            List<Container> result = new List<Container>();
            foreach (Container c in RENVOLOR_Chests.Near(Center(), Range()))
                if (!Skipped(c) && RENVOLOR_Chests.Usable(c, this)) result.Add(c);
            return result;
        }

        /// <summary>The nearest chest holding at least one of an item family, by shared name. Null means nowhere.</summary>
        private Container ChestWith(string sharedName)
        {
            Container best = null;
            float d = float.MaxValue;
            Vector3 me = transform.position;
            foreach (Container c in Chests())
            {
                if (c.GetInventory().CountItems(sharedName, -1, true) <= 0) continue;
                float dd = Vector3.Distance(me, c.transform.position);
                if (dd < d) { d = dd; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Puts back what it took out of the chests and still carries - what a fire fetch
        /// or a chest job did not use up.
        /// </summary>
        private bool PlanStow()
        {
            if (_carried.Count == 0) return false;
            Inventory inv = _humanoid.GetInventory();
            // The keys are copied, because entries are removed during the loop.
            foreach (string key in new List<string>(_carried.Keys))
            {
                // Entries already used up, or no longer in the pack, are forgotten.
                if (_carried[key] <= 0 || CountKey(inv, key) <= 0) { _carried.Remove(key); continue; }
                Container chest = StowChest(key);
                // With no chest that has room, it moves on to the next kind. The item stays on the
                // books.
                if (chest == null)
                {
                    if (Time.time >= _nextWaitLog) { _nextWaitLog = Time.time + 120f; Log("No chest with room for the leftover " + RENVOLOR_List.Local(NameOf(key)) + " - keeping it for now"); }
                    continue;
                }
                _chest = chest; _key = key;
                LogDebug("Putting the leftover " + Mathf.Min(_carried[key], CountKey(inv, key)) + " " + RENVOLOR_List.Local(NameOf(key)) + " back");
                Enter(Step.Stow);
                return true;
            }
            return false;
        }

        /// <summary>The chest with the most already of an item that still has room for it - where leftovers go back to.</summary>
        private Container StowChest(string key)
        {
            Container best = null;
            int bestN = -1;
            float bestD = float.MaxValue;
            Vector3 me = transform.position;
            foreach (Container c in Chests())
            {
                if (!RoomIn(c, key)) continue;
                int n = CountKey(c.GetInventory(), key);
                float d = Vector3.Distance(me, c.transform.position);
                if (n > bestN || (n == bestN && d < bestD)) { bestN = n; best = c; bestD = d; }
            }
            return best;
        }

        /// <summary>The plain name back out of a stock key - what chests and logs are read in.</summary>
        private static string NameOf(string key)
        {
            int i = key.IndexOf('|');
            return i < 0 ? key : key.Substring(0, i);
        }

        private static int CountKey(Inventory inv, string key)
        {
            int n = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // A key without '|' is a plain shared name (fuel, honey and pile items are
                // recorded that way) and matches every quality and variant.
                if (Key(it) == key || (key.IndexOf('|') < 0 && it.m_shared.m_name == key)) n += it.m_stack;
            }
            return n;
        }

        /// <summary>Taken out of a chest - the count that later has to go back.</summary>
        private void Took(string key, int n)
        {
            // Negative n pays back. A count at or below zero drops the entry, so _carried never
            // holds zero or negative counts.
            _carried.TryGetValue(key, out int have);
            have += n;
            if (have <= 0) _carried.Remove(key);
            else _carried[key] = have;
        }

        // ----- what goes on inside a chest -----

        /// <summary>Walks to the chest of the current step, opens it, and does that step's moving of items.</summary>
        private void UpdateChest()
        {
            // Only SortPut works on the target chest. Every other chest step uses the source.
            Container chest = _step == Step.SortPut ? _target : _chest;
            if (chest == null || chest.GetInventory() == null || !chest.GetComponent<ZNetView>().IsValid()) { Done("The chest is gone"); return; }

            Vector3 me = transform.position;
            if (!RENVOLOR_Chests.InReach(me, chest))
            {
                if (Time.time - _stepStart > GiveUp) { Skip(chest, 300f, "Couldn't get within reach of the chest at " + RENVOLOR_Mover.Fmt(chest.transform.position) + " - leaving it for now"); return; }
                // The standing spot is picked again every 4 s. When a new pick fails, the old spot
                // is kept.
                if (!_hasSpot || Time.time >= _nextSpotPick)
                {
                    _nextSpotPick = Time.time + 4f;
                    if (RENVOLOR_Chests.PickApproach(me, chest, out Vector3 spot)) { _spot = spot; _hasSpot = true; }
                    else if (!_hasSpot) { Skip(chest, 300f, "No spot to stand by the chest at " + RENVOLOR_Mover.Fmt(chest.transform.position)); return; }
                }
                RENVOLOR_Nav.Move(_ai, Time.deltaTime, _spot, 0.6f, true, Tag);
                if (RENVOLOR_Mover.GaveUp(_ai)) Skip(chest, 300f, "Couldn't get to the chest at " + RENVOLOR_Mover.Fmt(chest.transform.position));
                return;
            }

            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            _ai.LookAtPoint(chest.transform.position);
            // _nextAct of 0 means it has just arrived. When the chest will not open, it is left
            // alone for 30 s.
            if (_nextAct == 0f && !RENVOLOR_Chests.Open(chest)) { Skip(chest, 30f, "Someone is using the chest"); return; }
            if (_nextAct == 0f)
            {
                _open = chest;
                // The chest stays open at least 0.5 s before anything moves.
                _nextAct = Time.time + Mathf.Max(0.5f, WorkTime);
                GetComponent<ZSyncAnimation>()?.SetTrigger("interact");
                return;
            }
            if (Time.time < _nextAct) return;

            Inventory bag = _humanoid.GetInventory();
            Inventory inv = chest.GetInventory();
            switch (_step)
            {
                case Step.PileTake:
                    PileTaken(chest, inv, bag);
                    return;
                case Step.FuelFetch:
                {
                    // At least one is fetched, even when Need came out as zero.
                    int taken = Move(inv, bag, _key, true, Mathf.Max(1, _amount));
                    Took(_key, taken);
                    CloseChest(chest);
                    if (taken <= 0) { Skip(chest, 120f, "No " + RENVOLOR_List.Local(_key) + " to take after all"); return; }
                    Log("Took " + taken + " " + RENVOLOR_List.Local(_key) + " from the chest");
                    // Done clears _fire, so it is kept aside and put back for the Fuel step.
                    Fireplace fire = _fire;
                    Done(null);
                    if (fire != null) { _fire = fire; Enter(Step.Fuel); }
                    return;
                }
                case Step.SortTake:
                {
                    // The whole of that exact key is taken, limited only by weight and room in the
                    // pack.
                    int taken = Move(inv, bag, _key, false, int.MaxValue);
                    Took(_key, taken);
                    CloseChest(chest);
                    if (taken <= 0) { Skip(chest, 60f, "Nothing to take after all (no room in the pack, or it's gone)"); return; }
                    LogDebug("Took " + taken + " " + RENVOLOR_List.Local(NameOf(_key)) + " to carry over");
                    _chest = null;
                    Enter(Step.SortPut);
                    return;
                }
                case Step.SortPut:
                case Step.Stow:
                {
                    // Only what was borrowed and is still in the pack goes in. Items of its own
                    // are never put away here.
                    int want = Mathf.Min(_carried.TryGetValue(_key, out int have) ? have : 0, CountKey(bag, _key));
                    // Plain-name keys are matched by name, full keys by the whole key.
                    int put = Move(bag, inv, _key, _key.IndexOf('|') < 0, want);
                    Took(_key, -put);
                    Merge(inv, _key);
                    CloseChest(chest);
                    Log((_step == Step.Stow ? "Put back " : "Sorted ") + put + " " + RENVOLOR_List.Local(NameOf(_key)) + " into the chest at " + RENVOLOR_Mover.Fmt(chest.transform.position) + (put < want ? " (" + (want - put) + " didn't fit - they go in another chest)" : ""));
                    // A chest that took only part is passed over for 60 s, so the next Stow plan
                    // picks another one.
                    if (put < want) _skip[chest.GetInstanceID()] = Time.time + 60f;
                    Done(null);
                    return;
                }
                case Step.Tidy:
                {
                    int merged = Merge(inv, _key);
                    CloseChest(chest);
                    LogDebug("Merged " + merged + " part-stack(s)");
                    // A chest where nothing could be merged is left for 5 minutes, so the same
                    // Tidy is not planned every scan.
                    if (merged == 0) _skip[chest.GetInstanceID()] = Time.time + 300f;
                    if (Time.time - _lastSpeech > 300f) Say("hc_speech_homestead_tidied");
                    Done(null);
                    return;
                }
                default:
                    Done(null);
                    return;
            }
        }

        /// <summary>Lets go of the chest it has open, if any.</summary>
        private void CloseChest(Container c = null)
        {
            if (_open != null)
            {
                // Failures while letting go are ignored. _open is cleared in any case.
                try { _open.SetInUse(false); } catch { }
            }
            _open = null;
        }

        /// <summary>
        /// Moves up to <paramref name="max"/> of things matching into <paramref name="to"/>.
        /// Only the companion's own inventory is given a weight check; the slot check is the
        /// game's. Stacks are split when only part of one fits.
        /// </summary>
        private int Move(Inventory from, Inventory to, string key, bool byName, int max)
        {
            // Only a move into its own pack is limited by carry weight.
            bool intoPack = ReferenceEquals(to, _humanoid.GetInventory());
            int moved = 0;
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(from.GetAllItems()))
            {
                if (moved >= max) break;
                if (byName ? it.m_shared.m_name != key : Key(it) != key) continue;

                int cap = Mathf.Min(it.m_stack, max - moved);
                if (intoPack)
                {
                    float w = it.m_shared.m_weight;
                    float left = CompanionTierData.MaxCarryWeight - to.GetTotalWeight();
                    // Example: 30 weight left and 4 per item allows floor(30/4) = 7.
                    if (w > 0f) cap = Mathf.Min(cap, Mathf.FloorToInt(left / w));
                }
                while (cap > 0 && !to.CanAddItem(it, cap)) cap--;   // slot checks need a real stack
                if (cap <= 0) break;

                // A clone carries the moved part. It is removed from the source only after AddItem
                // succeeds, so a failed add loses nothing.
                ItemDrop.ItemData taken = it.Clone();
                taken.m_stack = cap;
                if (!to.AddItem(taken)) break;
                from.RemoveItem(it, cap);
                moved += cap;
            }
            return moved;
        }

        /// <summary>Joins part-stacks of an item together. Returns how many moves it made.</summary>
        private static int Merge(Inventory inv, string key)
        {
            int merged = 0;
            // At most 32 moves per call, so the loop ends even if a move changes nothing.
            for (int guard = 0; guard < 32; guard++)
            {
                ItemDrop.ItemData target = null;
                int partials = 0;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it.m_shared.m_maxStackSize <= 1 || it.m_stack >= it.m_shared.m_maxStackSize) continue;
                    if (key.IndexOf('|') < 0 ? it.m_shared.m_name != key : Key(it) != key) continue;
                    partials++;
                    if (target == null || it.m_stack < target.m_stack) target = it;  // the smallest is taken out and added back, so it joins the others
                }
                // Fewer than two part-stacks means nothing left to join.
                if (partials < 2) break;
                ItemDrop.ItemData clone = target.Clone();
                inv.RemoveItem(target);
                inv.AddItem(clone);
                merged++;
            }
            return merged;
        }

        #endregion

        #region Walking to something and reaching it

        /// <summary>
        /// Walks towards a point that can be stood at next to the piece it is for, and
        /// picks a fresh spot now and then (there can be other companions in the way).
        /// </summary>
        private bool Approach(Vector3 target, Component piece)
        {
            Vector3 me = transform.position;
            if (!_hasSpot || Time.time >= _nextSpotPick)
            {
                _nextSpotPick = Time.time + 4f;
                if (RENVOLOR_Chests.PickApproachPiece(me, piece, out Vector3 spot)) { _spot = spot; _hasSpot = true; }
                else if (!_hasSpot) { _spot = target; _hasSpot = true; }
            }
            // Arrived counts within 1.5 m when aiming at the thing itself, and within 0.6 m for a
            // chosen standing spot.
            _arrived = RENVOLOR_Nav.Move(_ai, Time.deltaTime, _spot, _spot == target ? 1.5f : 0.6f, true, Tag);
            return !RENVOLOR_Mover.GaveUp(_ai);
        }

        /// <summary>Within 4 m of the eye, with a clear line past everything except the thing itself.</summary>
        private static bool PointInReach(Vector3 feet, Vector3 point, Component target)
        {
            Vector3 eye = feet + Vector3.up * 1.6f;
            float d = Vector3.Distance(eye, point);
            // A fixed 4 m here, not the Reach setting used for pieces.
            return d <= 4f && (d < 1.5f || Clear(eye, point, target));
        }

        /// <summary>
        /// Nothing solid in the way between the eye and the point. Pieces count unless they are
        /// the one being worked on; characters, small things and anything right at the point
        /// do not.
        /// </summary>
        private static bool Clear(Vector3 eye, Vector3 point, Component target) => Clear(eye, point, target, out _);

        private static int s_mask = -1;

        /// <summary>Same test, and says what it hit when there is something to say.</summary>
        private static bool Clear(Vector3 eye, Vector3 point, Component target, out string blocker)
        {
            blocker = null;
            // The mask is built once, on first use.
            if (s_mask == -1) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Piece mine = target != null ? target.GetComponentInParent<Piece>() : null;
            Vector3 d = point - eye;
            float len = d.magnitude;
            if (len < 0.05f) return true;
            // RaycastAll, not Raycast: the nearest hit is often part of the target itself, which does not count.
            RaycastHit[] hits = Physics.RaycastAll(eye, d / len, Mathf.Max(0f, len - 0.05f), s_mask);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                if (col == null) continue;
                // Parts of the target, any character, hits within 0.5 m of the point, and anything
                // whose largest side is under 1.2 m are passed through.
                if (mine != null && col.GetComponentInParent<Piece>() == mine) continue;
                if (col.GetComponentInParent<Character>() != null) continue;
                if (len - hits[i].distance < 0.5f) continue;
                Vector3 sz = col.bounds.size;
                if (Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z)) < 1.2f) continue;
                Piece p = col.GetComponentInParent<Piece>();
                blocker = p != null ? RENVOLOR_List.Local(p.m_name) ?? p.name : col.name;
                return false;
            }
            return true;
        }

        #endregion

        #region Speech and setup

        /// <summary>Back to where it was working, or to its place when the round is at that place.</summary>
        private void UpdateHome()
        {
            // Within 6 m of the centre it counts as back, and waits a full scan interval before
            // looking again.
            if (Vector3.Distance(transform.position, Center()) < 6f) { Done(_atHome ? "Back home" : "Back where it was working"); _scanTimer = ModConfig.UpkeepScanInterval?.Value ?? 5f; return; }
            RENVOLOR_Nav.Move(_ai, Time.deltaTime, Center(), 4f, true, Tag);
            // When it cannot get back, it stays where it is and waits 30 s before the next scan.
            if (RENVOLOR_Mover.GaveUp(_ai) || Time.time - _stepStart > GiveUp * 2f) { Done("Couldn't get back - staying here for now"); _scanTimer = 30f; }
        }

        private static string PieceName(Component c)
        {
            Piece p = c != null ? c.GetComponent<Piece>() : null;
            string n = p != null ? RENVOLOR_List.Local(p.m_name) : null;
            return "the " + (string.IsNullOrEmpty(n) ? (c != null ? Utils.GetPrefabName(c.gameObject) : "piece") : n) + (c != null ? " at " + RENVOLOR_Mover.Fmt(c.transform.position) : "");
        }

        private static IEnumerable<string> Locals(IEnumerable<string> names)
        {
            foreach (string n in names) yield return RENVOLOR_List.Local(n) ?? n;
        }

        private void Say(string key)
        {
            // No more than one line every 30 s, whatever the key.
            if (Time.time - _lastSpeech < 30f) return;
            _lastSpeech = Time.time;
            _talk?.Say(ModLocalization.Loc(key), false);
        }

        private static void Log(string msg) => CompanionsPlugin.Log?.LogInfo("[Upkeep] " + msg);
        private static void LogDebug(string msg) => CompanionsPlugin.Log?.LogDebug("[Upkeep] " + msg);
        #endregion

        #region Honey

        /// <summary>A beehive with enough honey in it: take the honey out, wait for it to land, pick it up.</summary>
        private bool PlanHoney()
        {
            if (ModConfig.UpkeepHoney != null && !ModConfig.UpkeepHoney.Value) return false;
            float at = ModConfig.UpkeepHoneyAt?.Value ?? 0.5f;
            Vector3 me = transform.position;
            Beehive pick = null;
            float pickD = float.MaxValue;
            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(Center(), Range(), s_pieces);
            foreach (Piece p in s_pieces)
            {
                Beehive h = p != null ? p.GetComponent<Beehive>() : null;
                if (h == null || h.m_honeyItem == null) continue;
                if (Skipped(h)) continue;
                int have = HoneyIn(h);
                // With max 4 and the default 0.5, a hive needs 2 honey. An empty hive is never
                // chosen, even at a threshold of 0.
                if (have <= 0 || have < Mathf.CeilToInt(h.m_maxHoney * at)) continue;
                if (!PrivateArea.CheckAccess(h.transform.position, 0f, false, false)) continue;
                float d = Vector3.Distance(me, h.transform.position);
                if (d < pickD) { pickD = d; pick = h; }
            }
            if (pick == null) return false;
            _hive = pick;
            _honey = pick.m_honeyItem.m_itemData.m_shared.m_name;
            Log("Collecting " + HoneyIn(pick) + " " + RENVOLOR_List.Local(_honey) + " from the beehive at " + RENVOLOR_Mover.Fmt(pick.transform.position));
            Enter(Step.Hive);
            return true;
        }

        /// <summary>The honey in the hive, as its "level" value.</summary>
        private static int HoneyIn(Beehive hive) => hive.GetComponent<ZNetView>()?.GetZDO()?.GetInt(ZDOVars.s_level, 0) ?? 0;

        private void UpdateHive()
        {
            Beehive h = _hive;
            if (h == null || h.GetComponent<ZNetView>() == null || !h.GetComponent<ZNetView>().IsValid()) { Done("The beehive is gone"); return; }
            if (HoneyIn(h) <= 0) { Done("Someone emptied the beehive first"); return; }

            Vector3 me = transform.position;
            // a little above the hive's base
            Vector3 point = h.transform.position + Vector3.up * 0.5f;
            if (!PointInReach(me, point, h))
            {
                if (Time.time - _stepStart > GiveUp) { Skip(h, 300f, "Couldn't get within reach of the beehive - leaving it for now"); return; }
                if (!Approach(h.transform.position, h)) { Skip(h, 300f, "No way to get to the beehive"); return; }
                if (!_arrived) _arrivedAt = 0f;
                else if (_arrivedAt == 0f) _arrivedAt = Time.time;
                else if (Time.time - _arrivedAt > 3f)
                    Skip(h, 300f, "Can't reach the beehive from where it can stand");
                return;
            }

            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            _ai.LookAtPoint(point);
            if (Time.time < _nextAct) return;
            bool looking = _ai.IsLookingAtPoint(point, 20f, false);
            // After the short look, it keeps turning until it faces the point within 20 degrees.
            if (!looking && !(_nextAct == 0f))
            {
                // not looking yet: keep turning
                return;
            }
            // The first time it arrives it waits 0.4 s before extracting.
            if (_nextAct == 0f)
            {
                // look a moment first
                _nextAct = Time.time + 0.4f;
                return;
            }
            GetComponent<ZSyncAnimation>()?.SetTrigger("interact");
            _hiveAt = h.m_spawnPoint != null ? h.m_spawnPoint.position : h.transform.position;
            // Drops already lying within 3 m are recorded before extracting, so only the new honey
            // is taken.
            _dropsBefore = RENVOLOR_Chests.DropsNear(_hiveAt, 3f);
            h.GetComponent<ZNetView>().InvokeRPC("RPC_Extract");
            Enter(Step.HiveCollect);
        }

        private void UpdateHiveCollect()
        {
            // Collecting gives up after 20 s, whatever is left.
            if (Time.time - _stepStart > 20f) { Done(null); return; }
            if (Time.time - _stepStart < 0.6f) return;    // the honey is dropped a moment after the RPC
            Inventory inv = _humanoid.GetInventory();
            Vector3 me = transform.position;
            ItemDrop pick = null;
            float pickD = float.MaxValue;
            foreach (Collider col in Physics.OverlapSphere(_hiveAt, 3f))
            {
                ItemDrop d = col != null ? col.GetComponentInParent<ItemDrop>() : null;
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared.m_name != _honey) continue;
                if (_dropsBefore.Contains(d.GetInstanceID())) continue;   // somebody else's honey - a player and this mod can share a homestead
                if (!inv.CanAddItem(d.m_itemData, 1)) continue;
                float dd = Vector3.Distance(me, d.transform.position);
                if (dd < pickD) { pickD = dd; pick = d; }
            }
            // No new honey it can carry is left. What it picked up is on the books for Stow.
            if (pick == null) { Log("Picked up the honey - putting it away"); Done(null); return; }

            if (pickD > 1.5f)
            {
                RENVOLOR_Nav.Move(_ai, Time.deltaTime, pick.transform.position, 1f, false, Tag);
                return;
            }
            // It cannot pick up a drop it does not own: it asks for ownership and tries again next
            // frame.
            if (!pick.CanPickup(true)) { pick.RequestOwn(); _ai.StopMoving(); return; }

            int stack = pick.m_itemData.m_stack;
            // The stack size is read before picking up, since the drop is gone afterwards.
            if (_humanoid.Pickup(pick.gameObject, false, false)) Took(_honey, stack);
        }

        #endregion

        #region Stacks that are in the way

        private PileKind _pile;
        private bool _pileHasSpot;
        private Vector3 _pileSpot;
        private Quaternion _pileRot;
        private Piece _pileNextTo;
        private Vector3 _pileStand;

        /// <summary>Until when a kind that had no free spot is left alone.</summary>
        private readonly Dictionary<string, float> _pileNoSpot = new Dictionary<string, float>();

        /// <summary>Cells already tried - the next spot skips them instead of asking again.</summary>
        private readonly HashSet<Vector3Int> _pileBadSpots = new HashSet<Vector3Int>();

        /// <summary>Things lying where a pile comes down - counted, so what is picked up is the spilled stock and not something a player left there.</summary>
        private HashSet<int> _pileDropsBefore = new HashSet<int>();

        /// <summary>
        /// For each kind that already has piles nearby: when the chests hold more than the
        /// amount to keep, takes the surplus out to build more piles beside the existing ones;
        /// when they hold less, takes a pile down.
        /// </summary>
        private bool PlanPiles()
        {
            if (ModConfig.UpkeepPiles != null && !ModConfig.UpkeepPiles.Value) return false;
            if (Hammer() == null) return false;
            RENVOLOR_List allow = RENVOLOR_List.Get(ModConfig.UpkeepPileItems?.Value ?? "*");
            int keep = ModConfig.UpkeepPileKeep?.Value ?? 100;
            List<Container> chests = Chests();

            foreach (PileKind k in PileKinds())
            {
                // A kind that found no free spot is left out until its time runs out.
                if (_pileNoSpot.TryGetValue(k.Item, out float blocked) && Time.time < blocked) continue;
                if (!allow.Allows(k.Item, RENVOLOR_List.Local(k.Shared))) continue;
                // The list can give a per-item amount. Otherwise the setting applies (100 by
                // default).
                int want = allow.AmountFor(k.Item, keep);
                int stocked = 0;
                Container richest = null;
                int richestN = 0;
                foreach (Container c in chests)
                {
                    int n = c.GetInventory().CountItems(k.Shared, -1, true);
                    stocked += n;
                    // the chest with the most is where the pile's cost is taken from
                    if (n > richestN) { richestN = n; richest = c; }
                }

                // What it carries counts towards the stock, and nothing is taken down while
                // something of that kind is still being carried.
                _carried.TryGetValue(k.Shared, out int carrying);
                // Short of the amount to keep, with nothing of that kind in the pack, a pile comes
                // down instead.
                if (stocked + carrying < want && carrying == 0 && PlanTakeDown(k, stocked, want, chests)) return true;

                // Surplus in whole piles. Example: 250 stocked, 100 kept, cost 10 gives 15 runs.
                int runs = (stocked - want) / Mathf.Max(1, k.Cost);
                if (runs <= 0 || richest == null) continue;
                float weight = WeightOf(richest, k.Shared);
                // Piles that still fit in the carry weight. Example: 60 weight left, 1 per item,
                // cost 20 allows 3.
                int allowed = weight <= 0f ? runs : Mathf.FloorToInt((CompanionTierData.MaxCarryWeight - _humanoid.GetInventory().GetTotalWeight()) / (weight * k.Cost));
                // Limited by surplus, by weight and by what the richest chest alone holds, then
                // turned back into items. 3 piles at cost 20 take 60.
                int amount = Mathf.Min(runs, Mathf.Min(allowed, richestN / k.Cost)) * k.Cost;
                // Less than one pile's cost is not worth a trip.
                if (amount < k.Cost) continue;

                _pile = k; _chest = richest; _key = k.Shared; _amount = amount; _pileHasSpot = false;
                Log("Stacking " + amount + " " + RENVOLOR_List.Local(k.Shared) + " into " + (amount / k.Cost) + " " + RENVOLOR_List.Local(k.Piles[0].m_name) + "(s) next to the existing ones (" + stocked + " in the chests, keeping " + want + ")");
                Enter(Step.PileTake);
                return true;
            }
            return false;
        }

        private static float WeightOf(Container c, string shared)
        {
            foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                if (it.m_shared.m_name == shared) return it.m_shared.m_weight;
            return 0f;
        }

        /// <summary>
        /// The piles in range, grouped by the item they cost, one entry per item. The cost
        /// comes from what the pile itself asks for, so it always matches what is built.
        /// </summary>
        private List<PileKind> PileKinds()
        {
            Dictionary<string, PileKind> byItem = new Dictionary<string, PileKind>();
            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(Center(), Range(), s_pieces);
            foreach (Piece p in s_pieces)
            {
                if (!IsPile(p)) continue;
                // one kind per item the pile costs; the pile's own prefab is what gets built from here on
                Piece.Requirement req = p.m_resources[0];
                string item = req.m_resItem.gameObject.name;
                if (!byItem.TryGetValue(item, out PileKind kind))
                {
                    // The pile's own prefab is fetched from the scene, so new piles match the ones
                    // already standing.
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(p.gameObject)) : null;
                    if (prefab == null) continue;
                    kind = new PileKind { Item = item, Shared = req.m_resItem.m_itemData.m_shared.m_name, Cost = Mathf.Max(1, req.m_amount), Prefab = prefab };
                    byItem[item] = kind;
                }
                kind.Piles.Add(p);
            }
            return new List<PileKind>(byItem.Values);
        }

        internal static bool IsPile(Piece p)
        {
            if (p == null || !p.IsPlacedByPlayer() || p.m_resources == null || p.m_resources.Length != 1 || p.m_resources[0].m_resItem == null) return false;
            string n = Utils.GetPrefabName(p.gameObject).ToLowerInvariant();
            if (!n.Contains("stack") && !n.Contains("pile")) return false;
            // A chest, a hearth or a station that happens to be named that way keeps its own job
            return p.GetComponentInChildren<Container>() == null && p.GetComponentInChildren<Fireplace>() == null
                && p.GetComponentInChildren<CraftingStation>() == null && p.GetComponentInChildren<Bed>() == null && p.GetComponentInChildren<Door>() == null;
        }

        private void PileTaken(Container c, Inventory inv, Inventory bag)
        {
            int taken = Move(inv, bag, _key, true, _amount);
            Took(_key, taken);
            CloseChest(c);
            PileKind k = _pile;
            // Less than one pile's worth: the taken items stay on the books and go back through
            // Stow.
            if (k == null || taken < k.Cost) { Done("Not enough " + RENVOLOR_List.Local(_key) + " for a pile after all (" + taken + ")"); return; }
            LogDebug("Took " + taken + " " + RENVOLOR_List.Local(_key) + " for piles");
            // Done clears _pile, so it is restored for the build step.
            Done(null);
            _pile = k;
            _pileHasSpot = false;
            Enter(Step.PileBuild);
        }

        private void UpdatePileBuild()
        {
            PileKind k = _pile;
            Inventory inv = _humanoid.GetInventory();
            if (k == null || inv.CountItems(k.Shared, -1, true) < k.Cost) { _pile = null; Done(null); return; }
            ItemDrop.ItemData hammer = Hammer();
            if (hammer == null) { _pile = null; Done("No working hammer - no piles for now"); return; }

            if (!_pileHasSpot)
            {
                if (!PileSpot(k))
                {
                    // A kind with no spot is left alone for 600 s.
                    _pileNoSpot[k.Item] = Time.time + 600f;
                    Log("No free spot next to the existing " + RENVOLOR_List.Local(k.Shared) + " piles - trying again in 10 minutes");
                    _pile = null;
                    Done(null);
                    return;
                }
                _pileHasSpot = true;
                // The approach clock starts with the chosen spot.
                _stepStart = Time.time;
                _arrived = false;
                _arrivedAt = 0f;
                // moving to it is targeted at the pile the spot is next to, so the way in is
                // not counted as being in the way of where the pile goes
                _pileStand = RENVOLOR_Chests.PickApproachPoint(transform.position, _pileSpot, _pileNextTo, out Vector3 stand) ? stand : _pileSpot;
            }

            Vector3 me = transform.position;
            Vector3 piecePoint = _pileSpot + Vector3.up * 0.4f;
            // It has to both see the spot and stand within reach of it.
            if (!PointInReach(me, piecePoint, _pileNextTo) || Vector3.Distance(me, _pileSpot) > Reach)
            {
                bool timedOut = Time.time - _stepStart > GiveUp;
                _arrived = RENVOLOR_Nav.Move(_ai, Time.deltaTime, _pileStand, _pileStand == _pileSpot ? 1.5f : 0.6f, true, Tag);
                if (_arrived && _arrivedAt == 0f) _arrivedAt = Time.time;
                // Running out of time, a failed path, or 3 s stuck at the standing point marks the
                // cell tried and looks for another.
                if (timedOut || RENVOLOR_Mover.GaveUp(_ai) || (_arrived && Time.time - _arrivedAt > 3f))
                {
                    LogDebug("Can't get to the pile spot " + RENVOLOR_Mover.Fmt(_pileSpot) + " - trying another");
                    _pileBadSpots.Add(Cell(_pileSpot));
                    _pileHasSpot = false;
                    RENVOLOR_Mover.Release(_ai);
                }
                return;
            }

            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            if (!_humanoid.IsItemEquiped(hammer))
            {
                _setup.SuppressAutoEquip = true;
                _holdingHammer = true;
                _humanoid.EquipItem(hammer, true);
                _nextAct = Time.time + 0.6f;
                return;
            }
            _ai.LookAtPoint(piecePoint);
            if (Time.time < _nextAct || _character.InAttack() || !_ai.IsLookingAtPoint(piecePoint, 15f, false)) return;

            float cost = SwingStamina(hammer);
            if (_stamina != null && _stamina.Stamina < cost) return;

            Piece piece = k.Prefab.GetComponent<Piece>();
            // Checked again at the moment of placing: between choosing a spot and arriving,
            // something can have been built into it.
            if (!SpotFree(k, _pileSpot, _pileRot))
            {
                _pileBadSpots.Add(Cell(_pileSpot));
                _pileHasSpot = false;
                return;
            }
            // the same station rule a player building there would meet
            bool everywhere = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            if (!everywhere && piece != null && piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, _pileSpot) == null)
            {
                _pileBadSpots.Add(Cell(_pileSpot));
                _pileHasSpot = false;
                LogDebug("No " + RENVOLOR_List.Local(piece.m_craftingStation.m_name) + " in range of " + RENVOLOR_Mover.Fmt(_pileSpot));
                return;
            }
            // no building under someone else's ward
            if (!PrivateArea.CheckAccess(_pileSpot, 0f, false, false))
            {
                _pileBadSpots.Add(Cell(_pileSpot));
                _pileHasSpot = false;
                return;
            }

            _nextAct = Time.time + WorkTime;
            PlacePile(k, hammer, cost);
            // Each pile needs a new spot. The step repeats until fewer than one pile's cost is
            // left in the pack.
            _pileHasSpot = false;
        }

        /// <summary>
        /// Builds the pile's own prefab at the chosen spot, sets the companion's owner as its
        /// creator, and pays the cost, stamina and hammer durability.
        /// </summary>
        private void PlacePile(PileKind k, ItemDrop.ItemData hammer, float stamina)
        {
            Inventory inv = _humanoid.GetInventory();
            // The trigger flag is on only around Instantiate, so only this placement counts as
            // placed.
            TerrainModifier.SetTriggerOnPlaced(true);
            GameObject pile = UnityEngine.Object.Instantiate(k.Prefab, _pileSpot, _pileRot);
            TerrainModifier.SetTriggerOnPlaced(false);
            Piece p = pile.GetComponent<Piece>();
            if (p != null)
            {
                Splatform.PlatformUserID who = default(Splatform.PlatformUserID);
                // If the platform user cannot be read, the default id is used.
                try { who = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID; } catch { }
                p.SetCreator(RENVOLOR_Owner.CreatorId(this), who);
            }
            pile.GetComponent<WearNTear>()?.OnPlaced();
            string anim = hammer.m_shared.m_attack?.m_attackAnimation;
            GetComponent<ZSyncAnimation>()?.SetTrigger(!string.IsNullOrEmpty(anim) ? anim : "swing_hammer");
            if (p != null) p.m_placeEffect.Create(_pileSpot, _pileRot, pile.transform, 1f, -1, _character.GetZDOID());
            // The cost is taken by shared name and taken off the books, so built items are not
            // owed back.
            inv.RemoveItem(k.Shared, k.Cost, -1, true);
            Took(k.Shared, -k.Cost);
            _stamina?.UseStamina(stamina);
            if (hammer.m_shared.m_useDurability) hammer.m_durability = Mathf.Max(0f, hammer.m_durability - hammer.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            if (p != null) k.Piles.Add(p);   // known to the rest of the pass, not only from the next scan
            Log("Built a " + (p != null ? RENVOLOR_List.Local(p.m_name) : k.Prefab.name) + " at " + RENVOLOR_Mover.Fmt(_pileSpot) + " from " + k.Cost + " " + RENVOLOR_List.Local(k.Shared));
        }

        /// <summary>
        /// A free spot beside one of the nearest existing piles, one pile's width out on one
        /// of its four sides. The spot has to be in the round's area, empty, standing on
        /// something, clear of the places doors, stations and chests are used from, and not
        /// blocking a walkway. Spots backed by more neighbours and closer to the nearest
        /// pile score higher.
        /// </summary>
        private bool PileSpot(PileKind k)
        {
            Vector3 me = transform.position;
            List<Piece> sorted = new List<Piece>(k.Piles);
            sorted.RemoveAll(p => p == null);
            sorted.Sort((a, b) => Vector3.Distance(me, a.transform.position).CompareTo(Vector3.Distance(me, b.transform.position)));
            // Only the 24 nearest piles are tried, to bound the ray and overlap tests.
            if (sorted.Count > 24) sorted.RemoveRange(24, sorted.Count - 24);

            float bestScore = float.MinValue;
            bool found = false;
            int stuck = 0, stepped = 0;
            void Try(Piece next, Vector3 pos, Quaternion rot, Vector3 center, Vector3 half)
            {
                if (_pileBadSpots.Contains(Cell(pos)) || !InArea(pos) || !SpotFree(k, pos, rot) || !Supported(pos, rot, center, half)) return;
                if (NearUsedThing(pos + rot * center, half)) { stepped++; return; }
                if (!SidesOk(next, pos, rot, center, half, out int backed)) { stuck++; return; }
                // Two points per backed side, less 0.05 per metre from the nearest pile. Example:
                // 2 backed, 3 m away gives 4 - 0.15 = 3.85.
                float score = backed * 2f - Vector3.Distance(pos, sorted[0].transform.position) * 0.05f;
                // Among equal scores the first one found stays.
                if (score <= bestScore) return;
                bestScore = score; _pileSpot = pos; _pileRot = rot; _pileNextTo = next; found = true;
            }

            foreach (Piece pile in sorted)
            {
                if (!LocalBox(pile, out Vector3 center, out Vector3 half)) continue;
                // one pile's width out from each of its four sides, with a small gap
                Vector3[] steps = { new Vector3(half.x * 2f + 0.02f, 0f, 0f), new Vector3(-half.x * 2f - 0.02f, 0f, 0f), new Vector3(0f, 0f, half.z * 2f + 0.02f), new Vector3(0f, 0f, -half.z * 2f - 0.02f) };
                for (int i = 0; i < steps.Length; i++)
                {
                    Vector3 pos = pile.transform.TransformPoint(steps[i]);
                    Quaternion rot = pile.transform.rotation;
                    Try(pile, pos, rot, center, half);
                }
            }
            if (!found && stuck + stepped > 0)
                Log("Every spot beside the " + RENVOLOR_List.Local(k.Shared) + " piles would be in the way (" + stuck + " in a walkway, " + stepped + " by a door, station, port or chest)");
            else if (found) LogDebug("Pile spot " + RENVOLOR_Mover.Fmt(_pileSpot) + " (score " + bestScore.ToString("F1") + ")");
            return found;
        }

        /// <summary>The height of the ground within 10 m below a point - the point's own height when nothing is hit.</summary>
        private static float GroundBelow(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 0.2f, Vector3.down, out RaycastHit h, 10f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain")))
                return h.point.y;
            return p.y;
        }

        /// <summary>
        /// Looks out of each of the four sides of a pile placed at <paramref name="pos"/>:
        /// a side touching the neighbour pile or something right against it counts as backed;
        /// a side with something a short way off would leave a gap too narrow to walk through,
        /// so the spot is refused.
        /// </summary>
        private static bool SidesOk(Piece neighbour, Vector3 pos, Quaternion rot, Vector3 center, Vector3 half, out int backed)
        {
            backed = 0;
            Vector3 mid = pos + rot * center;
            Vector3[] step = { rot * Vector3.right, rot * Vector3.left, rot * Vector3.forward, rot * Vector3.back };
            float[] offset = { half.x, half.x, half.z, half.z };
            int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
            for (int i = 0; i < 4; i++)
            {
                float nearest = float.MaxValue;
                foreach (float h in new[] { 0.4f, 1.2f })
                {
                    // Rays go out at 0.4 m and 1.2 m above the base, up to 1.6 m. Trigger
                    // colliders do not count.
                    if (!Physics.Raycast(new Vector3(mid.x, pos.y + h, mid.z) + step[i] * (offset[i] + 0.01f), step[i], out RaycastHit hit, 1.6f, mask) || hit.collider.isTrigger) continue;
                    Piece other = hit.collider.GetComponentInParent<Piece>();
                    // The neighbour pile counts as distance 0, so a side touching it is always
                    // backed.
                    nearest = other != null && other == neighbour ? 0f : Mathf.Min(nearest, hit.distance);
                }
                // Within 0.1 m counts as backed. Anything from there up to 1.6 m leaves a gap too
                // narrow to pass, and refuses the spot.
                if (nearest <= 0.1f) backed++;
                else if (nearest < 1.6f) return false;
            }
            return true;
        }

        /// <summary>Whether a pile there would stand where a smelter, door, portal, station, seat, bed or chest is used from.</summary>
        private static bool NearUsedThing(Vector3 mid, Vector3 half)
        {
            // Searched 1 m past the pile's half-width plus 1.6 m, the largest use room below.
            float reach = Mathf.Max(half.x, half.z) + 1.6f;
            foreach (Collider col in Physics.OverlapSphere(mid, reach + 1f, LayerMask.GetMask("Default", "piece", "piece_nonsolid", "static_solid", "vehicle")))
            {
                if (col == null || !UsePoint(col, out Vector3 at, out float need)) continue;
                // Distances are flat (height ignored). Too close means within half the larger side
                // plus the room that thing needs.
                if (Vector3.Distance(new Vector3(at.x, mid.y, at.z), mid) < Mathf.Max(half.x, half.z) + need) return true;
            }
            return false;
        }

        /// <summary>Where something is used from, and how much room it needs there. False when it is nothing that gets used.</summary>
        private static bool UsePoint(Collider c, out Vector3 at, out float need)
        {
            at = c.transform.position;
            need = 0f;
            Smelter smelter = c.GetComponentInParent<Smelter>();
            if (smelter != null)
            {
                float best = float.MaxValue;
                // For a smelter, the switch nearest its collider is where it is used from.
                foreach (Switch s in new[] { smelter.m_addOreSwitch, smelter.m_addWoodSwitch, smelter.m_emptyOreSwitch })
                {
                    if (s == null) continue;
                    float d = Vector3.Distance(c.ClosestPoint(s.transform.position), s.transform.position);
                    if (d < best) { best = d; at = s.transform.position; }
                }
                need = 1.6f;
                return best < float.MaxValue;
            }
            if (c.GetComponentInParent<Door>() != null || c.GetComponentInParent<TeleportWorld>() != null)
            {
                Piece p = c.GetComponentInParent<Piece>();
                if (p != null) at = p.transform.position;
                need = 2f;
                return true;
            }
            Component used = (Component)c.GetComponentInParent<Bed>()
                ?? (Component)c.GetComponentInParent<Chair>()
                ?? (Component)c.GetComponentInParent<CraftingStation>()
                ?? (Component)c.GetComponentInParent<CookingStation>()
                ?? (Component)c.GetComponentInParent<Fermenter>()
                ?? (Component)c.GetComponentInParent<Beehive>()
                ?? c.GetComponentInParent<Fireplace>();
            if (used != null)
            {
                at = used.transform.position;
                need = 1.4f;
                return true;
            }
            Container chest = c.GetComponentInParent<Container>();
            // Containers carried by characters are not fixed places to keep clear.
            if (chest != null && chest.GetComponentInParent<Character>() == null)
            {
                at = chest.transform.position;
                need = 1f;
                return true;
            }
            return false;
        }

        private bool InArea(Vector3 p) => Vector3.Distance(Center(), p) <= Range();

        /// <summary>A coarse grid for "this has been tried" - 0.5 m, fine enough for one pile's two sides to be different cells.</summary>
        private static Vector3Int Cell(Vector3 p) => new Vector3Int(Mathf.RoundToInt(p.x * 2f), Mathf.RoundToInt(p.y * 2f), Mathf.RoundToInt(p.z * 2f));

        /// <summary>The box around the pile's colliders, along its own axes. False when there is not one to place round.</summary>
        private static bool LocalBox(Piece pile, out Vector3 center, out Vector3 half)
        {
            center = Vector3.zero;
            half = Vector3.zero;
            Transform t = pile.transform;
            bool any = false;
            Bounds box = new Bounds();
            foreach (Collider c in pile.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                Bounds b;
                if (c is BoxCollider bc) b = new Bounds(bc.center, bc.size);
                else if (c is MeshCollider mc && mc.sharedMesh != null) b = mc.sharedMesh.bounds;
                else continue;
                for (int i = 0; i < 8; i++)
                {
                    // The three bits of i pick one of the eight corners of the collider's box.
                    Vector3 m = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    // Corners are turned into the pile's own space, so the box follows its
                    // rotation.
                    Vector3 local = t.InverseTransformPoint(c.transform.TransformPoint(m));
                    if (!any) { box = new Bounds(local, Vector3.zero); any = true; }
                    else box.Encapsulate(local);
                }
            }
            // Thinner than 0.2 m across either flat side is too thin to place beside.
            if (!any || box.size.x < 0.2f || box.size.z < 0.2f) return false;    // too thin to place beside
            center = box.center;
            half = box.extents;
            return true;
        }

        private static int s_buildMask = -1;

        /// <summary>The layers that count as being in the way of a new piece.</summary>
        private static int BuildMask()
        {
            if (s_buildMask == -1)
                s_buildMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle", "character", "character_net", "character_noenv");
            return s_buildMask;
        }

        private static bool SpotFree(PileKind k, Vector3 pos, Quaternion rot)
        {
            if (k.Prefab.GetComponent<Piece>() == null || !LocalBoxOf(k, out Vector3 center, out Vector3 half)) return false;
            // Shrunk a little and lifted off the ground, so only what would really be in the way counts.
            Vector3 into = new Vector3(half.x * 0.9f, half.y * 0.8f, half.z * 0.9f);
            foreach (Collider col in Physics.OverlapBox(pos + rot * (center + Vector3.up * half.y * 0.15f), into, rot, BuildMask()))
                if (col != null && !col.isTrigger) return false;
            return true;
        }

        /// <summary>The box of a kind's pile, measured once from one of its standing piles and reused.</summary>
        private static bool LocalBoxOf(PileKind k, out Vector3 center, out Vector3 half)
        {
            // The cache is static and keyed by the item's prefab name, so it is shared across
            // companions and kept for the session.
            if (_prefabBox.TryGetValue(k.Item, out KeyValuePair<Vector3, Vector3> box)) { center = box.Key; half = box.Value; return true; }
            center = half = Vector3.zero;
            foreach (Piece pile in k.Piles)
            {
                if (pile == null || !LocalBox(pile, out center, out half)) continue;
                _prefabBox[k.Item] = new KeyValuePair<Vector3, Vector3>(center, half);
                return true;
            }
            return false;
        }

        private static readonly Dictionary<string, KeyValuePair<Vector3, Vector3>> _prefabBox = new Dictionary<string, KeyValuePair<Vector3, Vector3>>();

        /// <summary>Standing on something right under the middle of its base - but not on another pile.</summary>
        private static bool Supported(Vector3 pos, Quaternion rot, Vector3 center, Vector3 half)
        {
            Vector3 feet = pos + rot * new Vector3(center.x, center.y - half.y, center.z);
            // The ray starts 0.5 m above the base and looks 1 m down.
            if (!Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out RaycastHit h, 1f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"))) return false;
            // Piles are not stacked on other piles.
            if (IsPile(h.collider.GetComponentInParent<Piece>())) return false;
            // Ground more than 0.3 m above or below the base does not count as support.
            return Mathf.Abs(h.point.y - feet.y) <= 0.3f;
        }

        #region Taking piles down when nobody wants that much any more

        /// <summary>
        /// Picks a pile of a kind to take down when the chests hold less than the amount to
        /// keep and one of them has room for what comes out. Piles standing higher above the
        /// ground and nearer to the companion go first.
        /// </summary>
        private bool PlanTakeDown(PileKind k, int total, int keep, List<Container> chests)
        {
            bool room = false;
            // A pile comes down only when some chest has room for what it holds.
            foreach (Container c in chests) if (RoomInByName(c, k.Shared)) { room = true; break; }
            if (!room) return false;

            Vector3 me = transform.position;
            Piece pick = null;
            float dist = float.MaxValue;
            foreach (Piece p in k.Piles)
            {
                if (p == null || Skipped(p) || !p.m_canBeRemoved) continue;
                if (!PrivateArea.CheckAccess(p.transform.position, 0f, false, false)) continue;
                // how high it stands above the ground counts strongly towards taking it down first
                float heightAboveGround = p.transform.position.y - GroundBelow(p.transform.position + Vector3.down * 0.05f);
                // Each metre of height counts as 20 m nearer. A pile 10 m away standing 0.5 m up
                // scores 10 - 10 = 0.
                float d = Vector3.Distance(me, p.transform.position) - heightAboveGround * 20f;
                if (d < dist) { dist = d; pick = p; }
            }
            if (pick == null) return false;

            _pile = k;
            _downPile = pick;
            Log("Chests are down to " + total + " " + RENVOLOR_List.Local(k.Shared) + " (keeping " + keep + ") - taking down the " + RENVOLOR_List.Local(pick.m_name) + " at " + RENVOLOR_Mover.Fmt(pick.transform.position));
            Enter(Step.PileDown);
            return true;
        }

        private static bool RoomInByName(Container c, string shared)
        {
            Inventory inv = c.GetInventory();
            if (inv.GetEmptySlots() > 0) return true;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it.m_shared.m_name == shared && it.m_stack < it.m_shared.m_maxStackSize) return true;
            return false;
        }

        private Piece _downPile;
        private float _downAt;

        private void UpdatePileDown()
        {
            PileKind k = _pile;
            Piece pick = _downPile;
            if (k == null || pick == null || pick.GetComponent<ZNetView>() == null || !pick.GetComponent<ZNetView>().IsValid()) { _pile = null; Done("The pile is gone"); return; }
            ItemDrop.ItemData hammer = Hammer();
            if (hammer == null) { _pile = null; Done("No working hammer - can't take a pile down"); return; }

            Vector3 me = transform.position;
            WearNTear w = pick.GetComponent<WearNTear>();
            Vector3 near;
            if (!(w != null ? PieceInReach(me, w, out near) : PointInReach(me, near = pick.transform.position + Vector3.up * 0.4f, pick)))
            {
                if (Time.time - _stepStart > GiveUp) { _pile = null; Skip(pick, 600f, "Couldn't get within reach of the pile to take it down"); return; }
                if (!Approach(pick.transform.position, pick)) { _pile = null; Skip(pick, 600f, "No way to get to the pile"); return; }
                if (!_arrived) _arrivedAt = 0f;
                else if (_arrivedAt == 0f) _arrivedAt = Time.time;
                else if (Time.time - _arrivedAt > 3f) { _pile = null; Skip(pick, 600f, "Can't reach the pile from where it can stand"); }
                return;
            }

            _ai.StopMoving();
            RENVOLOR_Mover.Release(_ai);
            if (!_humanoid.IsItemEquiped(hammer))
            {
                _setup.SuppressAutoEquip = true;
                _holdingHammer = true;
                _humanoid.EquipItem(hammer, true);
                _nextAct = Time.time + 0.6f;
                return;
            }
            _ai.LookAtPoint(near);
            if (Time.time < _nextAct || _character.InAttack() || !_ai.IsLookingAtPoint(near, 15f, false)) return;

            // Taking a piece down needs its crafting station in range, unless the world setting lifts that.
            bool everywhere = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            if (!everywhere && pick.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(pick.m_craftingStation.m_name, me) == null)
            { _pile = null; Skip(pick, 600f, "No " + RENVOLOR_List.Local(pick.m_craftingStation.m_name) + " in range to take the pile down"); return; }

            if (!pick.CanBeRemoved()) { _pile = null; Skip(pick, 120f, "The pile can't be taken down right now"); return; }

            // What already lies by the spot is not part of this pile's stock.
            Vector3 center = pick.transform.position;
            // Drops already within 4 m are recorded first, so only what the pile spills is
            // collected.
            _pileDropsBefore = RENVOLOR_Chests.DropsNear(center, 4f);
            ZNetView z = pick.GetComponent<ZNetView>();
            // Ownership is claimed first, because only the owner may remove the piece.
            if (!z.IsOwner()) z.ClaimOwnership();
            pick.GetComponent<IRemoved>()?.OnRemoved();
            // WearNTear removes it through the game's own path. Without one, resources are
            // dropped, the effect plays and it is destroyed by hand.
            if (w != null) w.Remove(false);
            else
            {
                pick.DropResources(null);
                pick.m_placeEffect.Create(center, pick.transform.rotation, pick.transform, 1f, -1, _character.GetZDOID());
                ZNetScene.instance.Destroy(pick.gameObject);
            }
            string anim = hammer.m_shared.m_attack?.m_attackAnimation;
            GetComponent<ZSyncAnimation>()?.SetTrigger(!string.IsNullOrEmpty(anim) ? anim : "swing_hammer");
            // Removed from the kind's list at once, so it is not picked again in the same pass.
            k.Piles.Remove(pick);
            Log("Took down the " + RENVOLOR_List.Local(pick.m_name) + " at " + RENVOLOR_Mover.Fmt(center));
            _downAt = Time.time;
            _spot = center;
            _downPile = null;
            Enter(Step.PileCollect);
            _spot = center;
        }

        private void UpdatePileCollect()
        {
            PileKind k = _pile;
            // Collecting gives up 30 s after the pile came down.
            if (k == null || Time.time - _stepStart > 30f) { _pile = null; Done(null); return; }
            // The spill needs 0.6 s to appear.
            if (Time.time - _downAt < 0.6f) return;
            Inventory inv = _humanoid.GetInventory();
            Vector3 me = transform.position;
            ItemDrop pick = null;
            float dist = float.MaxValue;
            foreach (Collider col in Physics.OverlapSphere(_spot, 4f))
            {
                ItemDrop d = col != null ? col.GetComponentInParent<ItemDrop>() : null;
                if (d != null && d.m_itemData != null && d.m_itemData.m_shared.m_name == k.Shared
                    && !_pileDropsBefore.Contains(d.GetInstanceID()) && inv.CanAddItem(d.m_itemData, 1))
                {
                    float dd = Vector3.Distance(me, d.transform.position);
                    if (dd < dist) { dist = dd; pick = d; }
                    continue;
                }
                // What the pile left can also sit in a loose container on the ground
                Container spill = col != null ? col.GetComponentInParent<Container>() : null;
                if (spill != null && spill.GetComponent<Piece>() == null && spill.GetComponentInParent<Character>() == null && spill.GetInventory() != null
                    && spill.GetInventory().CountItems(k.Shared, -1, true) > 0 && Vector3.Distance(me, spill.transform.position) < 2.5f)
                {
                    ZNetView z = spill.GetComponent<ZNetView>();
                    if (z != null && !z.IsOwner()) z.ClaimOwnership();
                    GetComponent<ZSyncAnimation>()?.SetTrigger("interact");
                    int taken = Move(spill.GetInventory(), inv, k.Shared, true, int.MaxValue);
                    Took(k.Shared, taken);
                    LogDebug("Took " + taken + " " + RENVOLOR_List.Local(k.Shared) + " out of what the pile left");
                    // One container is emptied per frame.
                    return;   // the next pass picks up the rest
                }
            }
            if (pick == null) { _pile = null; Done(null); return; }
            if (dist > 1.5f) { RENVOLOR_Nav.Move(_ai, Time.deltaTime, pick.transform.position, 1f, false, Tag); return; }
            if (!pick.CanPickup(true)) { pick.RequestOwn(); _ai.StopMoving(); return; }
            int stack = pick.m_itemData.m_stack;
            // What is picked up goes on the books, so Stow returns it to a chest.
            if (_humanoid.Pickup(pick.gameObject, false, false)) Took(k.Shared, stack);
        }
        #endregion

        #endregion
    }
}
