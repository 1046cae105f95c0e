using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The AI of the creature companions (it replaces the MonsterAI of the animal they are cloned
    /// from). It fights enemies that come near, and otherwise moves the companion by its mode:
    /// Follow stays with the owner, Stay holds the stay point, Work forages (boar) or chops and
    /// breaks rock (troll) around the owner. Skills that Manager asks for, such as the boar's dig,
    /// run here.
    /// </summary>
    public partial class CompanionAI : MonsterAI
    {
        private const float DigSeconds = 3f;
        private const float WorkScan = 2f;
        private const float FightRange = 12f;
        private const float AttackInterval = 1.5f;

        private Companion _companion;
        private float _digUntil;
        private float _nextScan;
        private Component _work;
        private float _nextAttack;

        /// <summary>True while a skill (a dig) is running; Manager waits for a free AI.</summary>
        public bool Busy => _digUntil > 0f;

        /// <summary>Starts a dig; when it is over, Manager hands out the find.</summary>
        public void RequestDig()
        {
            if (Busy) return;
            _digUntil = Time.time + DigSeconds;
            StopMoving();
        }

        /// <summary>Whether a player may put items into the container (its privacy and owner).</summary>
        public static bool CanAccess(Container container, long playerId)
        {
            return container != null && container.CheckAccess(playerId);
        }

        private void Update()
        {
            if (RENVOLOR_Update()) return;
            if (m_character == null || m_character.IsDead()) return;
            if (_companion == null) _companion = GetComponent<Companion>();
            if (_companion == null) return;
            float dt = Time.deltaTime;

            if (Busy)
            {
                StopMoving();
                if (Time.time < _digUntil) return;
                _digUntil = 0f;
                Manager.CompleteDig(_companion);
                return;
            }

            if (Fight(dt)) return;
            Player owner = _companion.OwnerPlayer;
            switch (_companion.Mode)
            {
                case Mode.Stay:
                    MoveTo(dt, _companion.StayPoint, 1f, false);
                    break;
                case Mode.Work:
                    if (!DoWork(dt, owner) && owner != null) Follow(owner.gameObject, dt);
                    break;
                default:
                    if (owner != null) Follow(owner.gameObject, dt);
                    else StopMoving();
                    break;
            }
        }

        /// <summary>Goes for the nearest enemy in range and strikes it; false when there is none.</summary>
        private bool Fight(float dt)
        {
            m_targetCreature = FindClosestEnemy(m_character, transform.position, FightRange);
            if (m_targetCreature == null) return false;
            if (!MoveTo(dt, m_targetCreature.transform.position, 2f, true) || Time.time < _nextAttack) return true;
            _nextAttack = Time.time + AttackInterval;
            HitData hit = new HitData();
            hit.m_damage.m_slash = _companion.Def.Damage;
            hit.m_point = m_targetCreature.GetCenterPoint();
            hit.m_dir = (m_targetCreature.transform.position - transform.position).normalized;
            hit.SetAttacker(m_character);
            m_targetCreature.Damage(hit);
            return true;
        }

        /// <summary>Walks to the nearest work around the owner and does it; false when there is none.</summary>
        private bool DoWork(float dt, Player owner)
        {
            if (owner == null) return false;
            if (_work == null && Time.time >= _nextScan)
            {
                _nextScan = Time.time + WorkScan;
                _work = FindWork(owner.transform.position);
            }
            if (_work == null) return false;
            if (!MoveTo(dt, _work.transform.position, 1.5f, false)) return true;

            if (_work is Pickable pick)
            {
                if (pick.CanBePicked()) pick.Interact(owner, false, false);
            }
            else
            {
                HitData hit = new HitData();
                float power = _companion.Def.Damage * Plugin.WorkMultiplier.Value;
                hit.m_damage.m_chop = power * (1f + _companion.Val("t_axe"));
                hit.m_damage.m_pickaxe = power * (1f + _companion.Val("t_pick"));
                hit.m_toolTier = 2 + (int)_companion.Val("t_tier");
                hit.m_point = _work.transform.position;
                hit.m_dir = transform.forward;
                hit.SetAttacker(m_character);
                ((IDestructible)_work).Damage(hit);
            }
            _work = null;
            return true;
        }

        private Component FindWork(Vector3 around)
        {
            Component best = null;
            float bestDist = float.MaxValue;
            if (_companion.Def.Id == "boar")
            {
                float radius = _companion.Rank("b_forage") > 0 ? _companion.Val("b_forage") : 10f;
                foreach (Pickable p in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                    Closer(p, p.CanBePicked(), around, radius, ref best, ref bestDist);
            }
            else if (_companion.Def.Id == "troll")
            {
                List<Component> targets = new List<Component>();
                targets.AddRange(Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None));
                targets.AddRange(Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None));
                targets.AddRange(Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None));
                foreach (Component c in targets) Closer(c, true, around, 20f, ref best, ref bestDist);
            }
            return best;
        }

        private static void Closer(Component c, bool ok, Vector3 around, float radius, ref Component best, ref float bestDist)
        {
            float d = Vector3.Distance(c.transform.position, around);
            if (ok && d <= radius && d < bestDist) { best = c; bestDist = d; }
        }
    }
}
