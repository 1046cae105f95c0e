/*
 * Runs the gathering jobs for action modes 1 to 3. Each frame the owner checks that nothing else
 * takes priority, picks a target at most every three seconds, walks to it, and strikes it every
 * 1.2 s with the current weapon until it is gone. Mode 1 targets trees and logs; modes 2 and 3
 * target rocks. Target choice, approach point, dodging, weight and blacklisting go through
 * RENVOLOR_GatherRules, which receives this component, while the fields here carry the job between
 * frames.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The gathering jobs (action modes 1 wood, 2 stone, 3 ore): finds the nearest tree, log or
    /// rock the resource lists allow, walks up, strikes it with the tool in hand and picks up what
    /// falls. The rules (lists, limits, dodging, overweight, piles) are RENVOLOR_GatherRules'.
    /// </summary>
    public class HarvestController : MonoBehaviour
    {
        /// <summary>
        /// Distance from home, or from the companion when it has no home, beyond which nothing is a
        /// target.
        /// </summary>
        private const float ScanRadius = 40f;
        /// <summary>
        /// Arrival distance passed to RENVOLOR_Go when approaching.
        /// </summary>
        private const float Reach = 2.5f;
        /// <summary>
        /// Seconds between strikes: a strike at 10.0 allows the next at 11.2.
        /// </summary>
        private const float SwingGap = 1.2f;

        internal GameObject _target;
        /// <summary>
        /// "TreeBase", "TreeLog" or "MineRock"; both rock components get "MineRock".
        /// </summary>
        internal string _targetType;
        /// <summary>
        /// Where the target stood when it was chosen; the approach, the facing and the hit point
        /// all use it.
        /// </summary>
        internal Vector3 _attackNodePos;
        /// <summary>Targets it gave up on, by instance id, with the time.</summary>
        internal Dictionary<int, float> _blacklist = new Dictionary<int, float>();

        private CompanionAI _ai;
        private Humanoid _humanoid;
        private ZNetView _nview;
        /// <summary>
        /// _since is when the current target was chosen, for the 60 s give-up.
        /// </summary>
        private float _nextScan, _nextSwing, _since;

        public bool IsActive => _target != null;

        private void Awake()
        {
            _ai = GetComponent<CompanionAI>();
            _humanoid = GetComponent<Humanoid>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Returns mode 0 without a ZDO, which Update treats as no gathering job.
        /// </summary>
        private int Mode() => _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().GetInt(CompanionSetup.ActionModeHash, 0) : 0;

        /// <summary>The nearest tree, log or rock of the mode within reach of home (or of it) that the rules allow.</summary>
        public GameObject ScanForTarget(int mode)
        {
            CompanionSetup s = GetComponent<CompanionSetup>();
            Vector3 from = s != null && s.HasHomePosition() ? s.GetHomePosition() : transform.position;
            GameObject best = null;
            float bestD = float.MaxValue;
            foreach (Component c in Candidates(mode))
            {
                GameObject go = c.gameObject;
                float d = Vector3.Distance(go.transform.position, from);
                // The d >= bestD test runs before the blacklist and rule checks, so those run only
                // for a target nearer than the best so far. Both the instance blacklist and the
                // AI's position blacklist exclude a target.
                if (d > ScanRadius || d >= bestD || _blacklist.ContainsKey(go.GetInstanceID())
                    || (_ai != null && _ai.IsPositionBlacklisted(go.transform.position)) || !RENVOLOR_GatherRules.AllowTarget(this, go, mode)) continue;
                best = go;
                bestD = d;
            }
            return best;
        }

        private static IEnumerable<Component> Candidates(int mode)
        {
            // Any mode other than 1, 2 or 3 yields no candidates.
            if (mode == 1)
            {
                foreach (TreeBase t in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)) yield return t;
                foreach (TreeLog t in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)) yield return t;
            }
            else if (mode == 2 || mode == 3)
            {
                foreach (MineRock r in Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None)) yield return r;
                foreach (MineRock5 r in Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None)) yield return r;
            }
        }

        /// <summary>The nearest chest it may put things in, from a point.</summary>
        public Container FindNearestChest(Vector3 from) => RENVOLOR_GatherRules.DropOff(this, from);

        /// <summary>
        /// Clears the target and its data and releases the AI's movement; used when the mode leaves
        /// 1 to 3 or a target is given up.
        /// </summary>
        public void ResetToIdle()
        {
            _target = null;
            _targetType = null;
            _attackNodePos = Vector3.zero;
            if (_ai != null) RENVOLOR_Mover.Release(_ai);
        }

        /// <summary>Puts the tool away and takes up its weapons again.</summary>
        public void RestoreLoadout() => GetComponent<CompanionSetup>()?.SyncEquipmentToInventory();

        private void Update()
        {
            int mode = Mode();
            if (_ai == null || _humanoid == null || !_nview.IsOwner() || _humanoid.IsDead() || mode < 1 || mode > 3
                || _ai.IsInCombat || RENVOLOR_JobRules.OtherOrder(this) || CompanionRest.RENVOLOR_ShouldPauseWork(this)
                || RENVOLOR_ToolKeeper.IsBusy(this) || RENVOLOR_Loot.Active(this))
            {
                // Pausing for combat, another order, rest, tools or looting keeps the target; only
                // leaving the gathering modes drops it.
                if (_target != null && (mode < 1 || mode > 3)) ResetToIdle();
                return;
            }
            // Dodging, overweight handling and a full pack come before targeting. A dodge or a
            // full pack ends the frame; overweight handling never does.
            if (RENVOLOR_GatherRules.TickDodge(this)) return;
            RENVOLOR_GatherRules.HandleOverweight(this);
            if (RENVOLOR_GatherRules.PackFull(this)) return;
            if (_target == null)
            {
                if (Time.time < _nextScan) return;
                // Scans are spaced three seconds apart, even when a scan finds nothing.
                _nextScan = Time.time + 3f;
                _target = RENVOLOR_GatherRules.Scan(this, mode);
                if (_target == null) return;
                // Anything that is neither a TreeBase nor a TreeLog is treated as a rock.
                _targetType = _target.GetComponent<TreeBase>() != null ? "TreeBase" : _target.GetComponent<TreeLog>() != null ? "TreeLog" : "MineRock";
                _attackNodePos = _target.transform.position;
                _since = Time.time;
            }
            Vector3 at = RENVOLOR_GatherRules.ApproachPoint(this, _attackNodePos);
            if (!_ai.RENVOLOR_Go(Time.deltaTime, at, Reach, true, "Gather"))
            {
                // A target is blacklisted when the mover gives up, or when 60 s have passed since
                // it was chosen without arriving.
                if (RENVOLOR_Mover.GaveUp(_ai) || Time.time - _since > 60f) { RENVOLOR_GatherRules.BlacklistTarget(this); ResetToIdle(); }
                return;
            }
            _ai.LookAtPoint(_attackNodePos);
            if (Time.time < _nextSwing) return;
            _nextSwing = Time.time + SwingGap;
            ItemDrop.ItemData tool = _humanoid.GetCurrentWeapon();
            HitData hit = new HitData();
            // Without a weapon the hit has no damage and tool tier 0, and five stamina is spent
            // instead of the weapon's attack cost.
            hit.m_damage = tool != null ? tool.GetDamage() : new HitData.DamageTypes();
            hit.m_toolTier = tool != null ? tool.m_shared.m_toolTier : 0;
            hit.m_point = _attackNodePos;
            hit.m_dir = transform.forward;
            hit.SetAttacker(_humanoid);
            GetComponent<CompanionStamina>()?.UseStamina(tool != null ? tool.m_shared.m_attack.m_attackStamina : 5f);
            // Only the first IDestructible component receives the hit.
            foreach (MonoBehaviour mb in _target.GetComponents<MonoBehaviour>())
                if (mb is IDestructible d) { d.Damage(hit); break; }
            // Unity's == null is true for a destroyed object, so a target that was felled, broken
            // or deactivated ends here; setting _nextScan to 0 lets the next frame scan at once.
            if (_target == null || !_target.activeInHierarchy)
            {
                RENVOLOR_GatherRules.OnTargetDestroyed(this, _targetType);
                _target = null;
                _nextScan = 0f;
            }
        }
    }
}
