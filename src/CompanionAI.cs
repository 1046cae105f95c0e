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
        private const float WorkInterval = 2f;
        private const float HaulRadius = 5f;

        private Companion _companion;
        private float _digUntil;
        private float _nextScan;
        private Component _work;
        private float _nextAttack;
        private float _nextBlow;
        private float _nextSecond;
        private float _ownerHealth;
        private bool _ownerLow;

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

            Player owner = _companion.OwnerPlayer;
            if (Time.time >= _nextSecond)
            {
                _nextSecond = Time.time + 1f;
                EverySecond(owner);
            }
            if (Fight(dt)) return;
            switch (_companion.Mode)
            {
                case Mode.Stay:
                    // With Keeper, a boar told to stay tends the ground around its stay point.
                    if (_companion.Rank("b_keeper") == 0 || !DoWork(dt, _companion.StayPoint, _companion.Val("b_keeper")))
                        MoveTo(dt, _companion.StayPoint, 1f, false);
                    break;
                case Mode.Work:
                    if (owner != null && !DoWork(dt, owner.transform.position, 1f)) Follow(owner.gameObject, dt);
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
            _companion.LastCombat = Time.time;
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

        /// <summary>
        /// Walks to the nearest work around a point and does it; false when there is none. The
        /// radius of the search is multiplied by <paramref name="reach"/>.
        /// </summary>
        private bool DoWork(float dt, Vector3 around, float reach)
        {
            if ((_work == null || !_work) && Time.time >= _nextScan)
            {
                _nextScan = Time.time + WorkScan;
                _work = FindWork(around, reach);
            }
            if (_work == null || !_work) return StoreInPantry(dt);
            if (!MoveTo(dt, _work.transform.position, 1.5f, false) || Time.time < _nextBlow) return true;
            // Tireless works faster.
            _nextBlow = Time.time + WorkInterval / (1f + _companion.Val("t_tireless"));
            Vector3 at = _work.transform.position;

            if (_work is Pickable pick)
            {
                if (pick.CanBePicked()) pick.Interact(_companion.OwnerPlayer, false, false);
                _work = null;
                Gather(at);
                return true;
            }
            HitData hit = new HitData();
            float power = _companion.Def.Damage * Plugin.WorkMultiplier.Value;
            bool tree = !(_work is MineRock || _work is MineRock5);
            if (tree) hit.m_damage.m_chop = power * (1f + _companion.Val("t_axe"));
            else hit.m_damage.m_pickaxe = power * (1f + _companion.Val("t_pick"));
            // Harder trees need Tree Tier, harder rocks and ore need Knuckles.
            hit.m_toolTier = 1 + (int)_companion.Val(tree ? "t_tier" : "t_knuckles");
            hit.m_point = at;
            hit.m_dir = transform.forward;
            hit.SetAttacker(m_character);
            ((IDestructible)_work).Damage(hit);
            // With Hauling, what falls out of a felled tree or a broken rock goes into the bags.
            ZNetView nv = _work.GetComponent<ZNetView>();
            if (nv != null && !nv.IsValid() && _companion.Rank("t_haul") > 0) Gather(at);
            return true;
        }

        /// <summary>Takes the items lying around a spot into the saddlebags, as far as they fit.</summary>
        private void Gather(Vector3 at)
        {
            if (_companion.Bag == null) return;
            Inventory bag = _companion.Bag.GetInventory();
            foreach (ItemDrop drop in ItemDrop.GetInstances())
            {
                if (Vector3.Distance(drop.transform.position, at) > HaulRadius || !bag.CanAddItem(drop.m_itemData)) continue;
                bag.AddItem(drop.m_itemData.Clone());
                ZNetView nv = drop.GetComponent<ZNetView>();
                if (nv != null) nv.Destroy(); else Destroy(drop.gameObject);
            }
        }

        /// <summary>
        /// Pantry: with full saddlebags, the boar carries them to the nearest chest in reach that the
        /// owner may open, preferring one that already holds the same items; false when there is none.
        /// </summary>
        private bool StoreInPantry(float dt)
        {
            Inventory bag = _companion.Bag != null ? _companion.Bag.GetInventory() : null;
            Player owner = _companion.OwnerPlayer;
            if (bag == null || owner == null || _companion.Rank("b_pantry") == 0 || bag.HaveEmptySlot()) return false;
            Container best = null;
            float bestScore = float.MaxValue;
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (c == _companion.Bag || c.GetComponent<Piece>() == null || c.IsInUse() || d > _companion.Val("b_pantry") || !CanAccess(c, owner.GetPlayerID())) continue;
                float score = d - (bag.GetAllItems().Exists(i => c.GetInventory().ContainsItemByName(i.m_shared.m_name)) ? 1000f : 0f);
                if (score < bestScore) { best = c; bestScore = score; }
            }
            if (best == null) return false;
            if (!MoveTo(dt, best.transform.position, 1.5f, false)) return true;
            Manager.Transfer(bag, best.GetInventory());
            return true;
        }

        private Component FindWork(Vector3 around, float reach)
        {
            Component best = null;
            float bestDist = float.MaxValue;
            if (_companion.Def.Id == "boar")
            {
                // The bags must have room for what is picked.
                if (_companion.Bag != null && !_companion.Bag.GetInventory().HaveEmptySlot()) return null;
                float radius = (_companion.Rank("b_forage") > 0 ? _companion.Val("b_forage") : 10f) * reach;
                foreach (Pickable p in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                    Closer(p, p.CanBePicked(), around, radius, ref best, ref bestDist);
            }
            else if (_companion.Def.Id == "troll")
            {
                List<Component> targets = new List<Component>();
                targets.AddRange(Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None));
                targets.AddRange(Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None));
                targets.AddRange(Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None));
                // Log Splitting adds fallen logs.
                if (_companion.Rank("t_split") > 0) targets.AddRange(Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None));
                foreach (Component c in targets) Closer(c, true, around, 20f * reach, ref best, ref bestDist);
            }
            return best;
        }

        /// <summary>
        /// Once a second: regeneration (Licking Wounds out of combat, Regeneration always), the
        /// speed from buffs and load, and the fight talents that answer to what happens to the owner
        /// (To the Rescue, Provoke, Frenzy, Stomp, Bulwark, Calm).
        /// </summary>
        private void EverySecond(Player owner)
        {
            Companion c = _companion;
            float now = Time.time;
            float max = m_character.GetMaxHealth();
            float heal = c.Val("t_regen") + (now - c.LastCombat > 5f && now - c.LastHurt > 5f ? c.Val("w_lick") : 0f);
            if (heal > 0f && m_character.GetHealth() < max) m_character.Heal(max * heal, false);
            c.RefreshSpeed();

            if (c.Rank("b_frenzy") > 0 && now >= c.FrenzyReady && m_character.GetHealth() < max * 0.3f)
            {
                c.FrenzyReady = now + c.Val("b_frenzy");
                c.FrenzyUntil = now + 10f;
                c.RefreshSpeed();
            }
            if (owner == null) return;

            List<Character> foes = Character.GetAllCharacters().FindAll(e => BaseAI.IsEnemy(m_character, e) && !e.IsDead());
            bool ownerHurt = owner.GetHealth() < _ownerHealth;
            _ownerHealth = owner.GetHealth();
            bool low = _ownerHealth < owner.GetMaxHealth() * 0.35f;
            if (low && !_ownerLow && c.Rank("w_rescue") > 0)
            {
                c.BuffUntil = now + 10f;
                c.RefreshSpeed();
                Character attacker = foes.Find(e => e.GetBaseAI() != null && e.GetBaseAI().GetTargetCreature() == owner);
                if (attacker != null) m_targetCreature = attacker;
            }
            _ownerLow = low;

            if (c.Rank("w_taunt") > 0 && (c.TauntTimer -= 1f) <= 0f)
            {
                bool taunted = false;
                foreach (Character e in foes)
                    if (e.GetBaseAI() is MonsterAI ai && ai.GetTargetCreature() == owner && Vector3.Distance(e.transform.position, owner.transform.position) < 8f)
                    { ai.SetTarget(m_character); taunted = true; }
                if (taunted) c.TauntTimer = c.Val("w_taunt");
            }

            List<Character> close = foes.FindAll(e => Vector3.Distance(e.transform.position, transform.position) < 5f);
            if (c.Rank("l_stomp") > 0 && now >= c.StompReady && close.Count >= 2)
            {
                c.StompReady = now + 20f;
                foreach (Character e in close)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = c.Val("l_stomp") * Species.DamageMult(c.Level);
                    hit.m_pushForce = 50f;
                    hit.m_point = e.GetCenterPoint();
                    hit.m_dir = (e.transform.position - transform.position).normalized;
                    hit.SetAttacker(m_character);
                    e.Damage(hit);
                }
                Visuals.Burst(transform.position, new Color(0.6f, 0.5f, 0.4f), 30);
            }

            if (c.Rank("l_bulwark") > 0 && ownerHurt && now >= c.BulwarkReady)
            {
                c.BulwarkReady = now + c.Val("l_bulwark");
                c.BulwarkUntil = now + 6f;
                foreach (Character e in foes)
                    if (e.GetBaseAI() is MonsterAI ai && Vector3.Distance(e.transform.position, owner.transform.position) < 10f) ai.SetTarget(m_character);
            }

            if (c.Rank("l_calm") > 0)
                foreach (Character e in foes)
                    if (e.GetBaseAI() is MonsterAI ai && ai.GetTargetCreature() == m_character && Random.value < c.Val("l_calm")) ai.SetTarget(null);
        }

        private static void Closer(Component c, bool ok, Vector3 around, float radius, ref Component best, ref float bestDist)
        {
            float d = Vector3.Distance(c.transform.position, around);
            if (ok && d <= radius && d < bestDist) { best = c; bestDist = d; }
        }
    }
}
