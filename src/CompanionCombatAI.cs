using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// A companion's fighting: the stance kept on its ZDO (0 balanced, 1 passive, 2 and 3 the
    /// others), the creature it is engaged with, and the closing in and striking while engaged.
    /// An enemy that attacks it or is after it or a player nearby is engaged unless it is passive;
    /// a hunt engages prey.
    /// </summary>
    public class CompanionCombatAI : MonoBehaviour
    {
        private const int Passive = 1;
        private const float GiveUpDistance = 40f;

        // Read by name (WeaponLogic): the stance and the engaged creature.
        private int _stance;
        private Character _targetCreature;
        private bool _hitTarget;
        private Humanoid _humanoid;
        private CompanionAI _ai;
        private ZNetView _nview;
        private readonly List<string> _trail = new List<string>();

        /// <summary>Engaged on a hunt order: the prey is chased even though it never attacked.</summary>
        public bool HuntMode { get; set; }
        public bool IsEngaged => _targetCreature != null && !_targetCreature.IsDead();
        public Character TargetCreature => _targetCreature;
        /// <summary>Whether it has landed a hit on the current target.</summary>
        public bool HasAttackedTarget => _hitTarget;

        private void Awake()
        {
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<CompanionAI>();
            _nview = GetComponent<ZNetView>();
            if (_humanoid != null) _humanoid.m_onDamaged += (damage, attacker) => Engage(attacker);
        }

        private int Stance() => _stance = _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().GetInt(CompanionSetup.CombatStanceHash, 0) : 0;

        /// <summary>Goes after prey on a hunt; a passive companion does not, and HuntMode stays off.</summary>
        public void EngagePrey(Character prey)
        {
            if (prey == null || Stance() == Passive) { HuntMode = false; return; }
            if (prey != _targetCreature) _hitTarget = false;
            _targetCreature = prey;
            HuntMode = true;
        }

        public void Engage(Character enemy)
        {
            if (enemy == null || enemy == _humanoid || enemy.IsPlayer() || Stance() == Passive || IsEngaged) return;
            if (enemy.GetComponent<CompanionSetup>() != null || RENVOLOR_Threat.AvoidChase(_humanoid, enemy)) return;
            _targetCreature = enemy;
            _hitTarget = false;
        }

        public void Disengage()
        {
            _targetCreature = null;
            _hitTarget = false;
            HuntMode = false;
            if (_ai != null) RENVOLOR_Mover.Release(_ai);
        }

        /// <summary>A hit it dealt (from the damage hook): a hit on its target counts as engaged in earnest.</summary>
        public void NoteHit(Character victim, HitData hit)
        {
            if (victim == _targetCreature) _hitTarget = true;
            else if (!IsEngaged && !victim.IsPlayer()) Engage(victim);
        }

        /// <summary>Its own trail of attacks (the last few), for the log.</summary>
        public void NoteSwing(Character target, string kind, string detail, float seconds)
        {
            if (_trail.Count >= 8) _trail.RemoveAt(0);
            _trail.Add($"{Time.time:F1} {kind} at {(target != null ? target.m_name : "?")}: {detail} ({seconds:F1} s)");
            CompanionsPlugin.Log?.LogDebug("[Combat] " + _trail[_trail.Count - 1]);
        }

        /// <summary>Bows, crossbows and anything shooting ammo or thrown (ammo items themselves are not weapons).</summary>
        public static bool RENVOLOR_IsProjectileWeapon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || !string.IsNullOrEmpty(item.m_shared.m_ammoType) || item.m_shared.m_attack?.m_attackProjectile != null;
        }

        private void Update()
        {
            if (_humanoid == null || _ai == null || _humanoid.IsDead() || _nview == null || !_nview.IsOwner()) return;
            if (_targetCreature != null && (_targetCreature.IsDead()
                || Vector3.Distance(_targetCreature.transform.position, transform.position) > GiveUpDistance))
                Disengage();
            if (!IsEngaged)
            {
                Character threat = BaseAI.FindClosestEnemy(_humanoid, transform.position, 15f);
                if (threat != null && RENVOLOR_Threat.IsAfterUs(threat)) Engage(threat);
                return;
            }
            Stance();
            TorchOpener.TrySelect(_humanoid, _targetCreature, _stance, HuntMode);
            TorchOpener.Tick(_humanoid);
            ItemDrop.ItemData shield = ShieldLogic.SelectShield(_humanoid, _humanoid);
            if (shield != null) _humanoid.EquipItem(shield, true);
            ItemDrop.ItemData weapon = _humanoid.GetCurrentWeapon();
            float reach = weapon != null && weapon.m_shared.m_attack != null ? Mathf.Max(1.5f, weapon.m_shared.m_attack.m_attackRange) : 1.5f;
            if (RENVOLOR_IsProjectileWeapon(weapon)) reach = 20f;
            Vector3 at = _targetCreature.transform.position;
            if (Vector3.Distance(at, transform.position) > reach + _targetCreature.GetRadius())
            {
                RENVOLOR_Mover.Go(_ai, Time.deltaTime, at, reach, true, "Fight");
                return;
            }
            _ai.StopMoving();
            _ai.LookAtPoint(at);
            if (_ai.IsLookingAtPoint(at, 20f, false) && !_humanoid.InAttack() && _humanoid.StartAttack(_targetCreature, false))
                NoteSwing(_targetCreature, "Swing", weapon != null ? weapon.m_shared.m_name : "unarmed", 0f);
        }
    }
}
