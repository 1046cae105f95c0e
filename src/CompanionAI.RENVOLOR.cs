using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The AI of a companion of the other version (one with a <see cref="CompanionSetup"/>): each
    /// frame it runs that version's hooks, each of which may take the frame's movement, then its
    /// orders, then following. The creature companions never reach it.
    /// </summary>
    public partial class CompanionAI
    {
        private const float DepositReach = 2.5f;

        private CompanionSetup _setup;
        private CompanionCombatAI _combat;
        private CompanionStamina _stamina;
        private bool _setupChecked;
        private Vector3 _patrolPoint;
        private bool _hasPatrol;
        private Humanoid _depositFrom;
        private bool _tombRecoveryCancelled;
        private TombStone _grave;
        private float _nextGraveSearch;
        private bool _lastPathFound = true;
        private readonly List<KeyValuePair<Vector3, float>> _blacklist = new List<KeyValuePair<Vector3, float>>();

        public Vector3? PendingMoveTarget { get; private set; }
        public Vagon PendingCartAttach { get; private set; }
        public Container PendingDepositContainer { get; private set; }
        public bool IsBoardingShip { get; private set; }
        /// <summary>True while it walks back to its own grave for the items it left there.</summary>
        public bool IsRecoveringTombstone { get; private set; }
        public bool IsInCombat => _combat != null && _combat.IsEngaged;
        public bool IsOnShip => m_character != null && m_character.GetStandingOnShip() != null;

        /// <summary>
        /// One frame of a companion of the other version; false (and nothing done) for any other.
        /// The hooks run in the order their guards give: the water-avoiding agent is set first,
        /// then getting out of deep water, escaping fire and tool trips, fetching a thrown spear
        /// (the fight comes first), looting kills, the orders, and last following.
        /// </summary>
        private bool RENVOLOR_Update()
        {
            if (!_setupChecked)
            {
                _setupChecked = true;
                _setup = GetComponent<CompanionSetup>();
                _combat = GetComponent<CompanionCombatAI>();
                _stamina = GetComponent<CompanionStamina>();
            }
            if (_setup == null) return false;
            if (m_character == null || m_character.IsDead() || m_nview == null || !m_nview.IsOwner()) return true;
            float dt = Time.deltaTime;

            float threshold = ModConfig.WaterStaminaFleeThreshold?.Value ?? 0.25f;
            RENVOLOR_Water.ApplyAgent(this, _stamina != null && _stamina.MaxStamina > 0f && _stamina.Stamina / _stamina.MaxStamina <= threshold);
            if (WaterSafety.Tick(this, dt)) return true;
            if (RENVOLOR_ToolKeeper.Drive(this, dt)) return true;
            if (RENVOLOR_SpearThrow.Drive(this, dt, IsInCombat)) return true;
            if (RENVOLOR_Loot.Drive(this, dt)) return true;
            if (IsInCombat) return true;
            if (DriveDeposit(dt) || DriveTombstoneRecovery(dt)) return true;

            GameObject target = GetFollowTarget();
            if (target != null)
            {
                RENVOLOR_Mover.FollowWatch(this, target);
                if (!RENVOLOR_Follow.Update(this, target, dt)) Follow(target, dt);
            }
            else if (_hasPatrol && !RENVOLOR_JobRules.HasJob(_setup) && Vector3.Distance(transform.position, _patrolPoint) > 15f)
                RENVOLOR_Go(dt, _patrolPoint, 4f, false, "Home");
            return true;
        }

        public void LookAtPoint(Vector3 point) => LookAt(point);

        /// <summary>Whether it faces the point within <paramref name="minAngle"/> degrees (or away from it, inverted).</summary>
        public bool IsLookingAtPoint(Vector3 point, float minAngle, bool inverted)
        {
            Vector3 dir = point - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return true;
            float angle = Vector3.Angle(dir, transform.forward);
            return inverted ? angle > 180f - minAngle : angle < minAngle;
        }

        /// <summary>The point it stays around when it has neither a job nor anyone to follow.</summary>
        public void SetPatrolPointAt(Vector3 point)
        {
            _patrolPoint = point;
            _hasPatrol = true;
        }

        /// <summary>Orders it to empty its bag into a chest (what it wears stays).</summary>
        public void SetPendingDeposit(Container chest, Humanoid from)
        {
            PendingDepositContainer = chest;
            _depositFrom = from;
        }

        public void CancelTombstoneRecovery()
        {
            _tombRecoveryCancelled = true;
            IsRecoveringTombstone = false;
        }

        /// <summary>A point it could not reach lately, which jobs leave alone for a minute.</summary>
        public bool IsPositionBlacklisted(Vector3 point)
        {
            _blacklist.RemoveAll(b => Time.time > b.Value);
            foreach (KeyValuePair<Vector3, float> b in _blacklist)
                if (Vector3.Distance(b.Key, point) < 1.5f) return true;
            return false;
        }

        /// <summary>Walks with the shared mover; a goal it gives up on is left alone for a minute.</summary>
        public bool RENVOLOR_Go(float dt, Vector3 point, float dist, bool run, string tag)
        {
            bool there = RENVOLOR_Mover.Go(this, dt, point, dist, run, tag);
            _lastPathFound = !RENVOLOR_Mover.GaveUp(this);
            if (!_lastPathFound && !IsPositionBlacklisted(point)) _blacklist.Add(new KeyValuePair<Vector3, float>(point, Time.time + 60f));
            return there;
        }

        /// <summary>Puts it at a point at once (out of a fire, back from a trap).</summary>
        public void RENVOLOR_PlaceAt(Vector3 point)
        {
            StopMoving();
            transform.position = point;
            m_nview?.GetZDO()?.SetPosition(point);
        }

        /// <summary>The plain follow, for when the mover finds no way.</summary>
        public void RENVOLOR_FollowFallback(GameObject target, float dt) => Follow(target, dt);

        /// <summary>Crouches (sneaks) along with the player it follows.</summary>
        public void RENVOLOR_SetCrouch(bool crouch)
        {
            if (crouch) CompanionSneak.Crouching.Add(m_character);
            else CompanionSneak.Crouching.Remove(m_character);
            if (_stamina != null) _stamina.IsCrouching = crouch;
        }

        public string RENVOLOR_DiagFollowName() => GetFollowTarget() != null ? GetFollowTarget().name : "none";
        public bool RENVOLOR_DiagFoundPath() => _lastPathFound;

        /// <summary>Catches up: it appears beside the one it follows.</summary>
        public void TeleportToFollowTarget()
        {
            GameObject target = GetFollowTarget();
            if (target != null) RENVOLOR_PlaceAt(CompanionManager.FindSpawnPosition(target.transform.position, 3f));
        }

        /// <summary>Players walk through their companions rather than push them.</summary>
        public void IgnorePlayerCollision()
        {
            foreach (Player p in Player.GetAllPlayers())
                foreach (Collider a in GetComponentsInChildren<Collider>())
                    foreach (Collider b in p.GetComponentsInChildren<Collider>())
                        Physics.IgnoreCollision(a, b, true);
        }

        private bool DriveDeposit(float dt)
        {
            Container chest = PendingDepositContainer;
            if (chest == null) { PendingDepositContainer = null; return false; }
            if (!RENVOLOR_Go(dt, chest.transform.position, DepositReach, true, "Deposit") && !RENVOLOR_Mover.GaveUp(this)) return true;
            Humanoid from = _depositFrom != null ? _depositFrom : m_character as Humanoid;
            if (!RENVOLOR_Mover.GaveUp(this) && from != null)
            {
                Inventory inv = from.GetInventory();
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToArray())
                    if (!it.m_equipped && chest.GetInventory().AddItem(it)) inv.RemoveItem(it);
            }
            RENVOLOR_Mover.Release(this);
            PendingDepositContainer = null;
            _setup.RestoreFollowTarget();
            return true;
        }

        /// <summary>Its grave still holds items: it walks there and takes back what fits.</summary>
        private bool DriveTombstoneRecovery(float dt)
        {
            ZDO zdo = m_nview.GetZDO();
            long id = zdo.GetLong(CompanionSetup.TombstoneIdHash, 0L);
            IsRecoveringTombstone = false;
            if (id == 0L || _tombRecoveryCancelled) return false;
            // The grave found is kept; while none is (it may not be loaded), the search runs once a second.
            bool IsGrave(TombStone t) => t != null && t.GetComponent<ZNetView>()?.GetZDO()?.GetLong(CompanionSetup.TombstoneIdHash, 0L) == id;
            if (!IsGrave(_grave)) _grave = null;
            if (_grave == null && Time.time >= _nextGraveSearch)
            {
                _nextGraveSearch = Time.time + 1f;
                foreach (TombStone t in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                    if (IsGrave(t)) { _grave = t; break; }
            }
            TombStone grave = _grave;
            Inventory graveInv = grave != null ? grave.GetComponent<Container>()?.GetInventory() : null;
            if (graveInv == null || graveInv.NrOfItems() == 0 || Vector3.Distance(grave.transform.position, transform.position) > 60f)
            {
                if (graveInv != null && graveInv.NrOfItems() == 0) zdo.Set(CompanionSetup.TombstoneIdHash, 0L);
                return false;
            }
            if (!RENVOLOR_Go(dt, grave.transform.position, DepositReach, true, "Tombstone"))
                return IsRecoveringTombstone = !RENVOLOR_Mover.GaveUp(this);
            Inventory inv = ((Humanoid)m_character).GetInventory();
            Manager.Transfer(graveInv, inv);
            if (graveInv.NrOfItems() == 0) zdo.Set(CompanionSetup.TombstoneIdHash, 0L);
            RENVOLOR_Mover.Release(this);
            _setup.SyncEquipmentToInventory();
            return true;
        }
    }
}
