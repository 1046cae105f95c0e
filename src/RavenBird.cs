/*
 * Drives a flying companion as a small state machine that only the network owner of the object
 * advances each frame. Every client mirrors the shared landed and away flags from the ZDO into
 * which model, or whether any renderer, is shown. The owner's Think chooses between orbiting the
 * owner, perching once the owner has stood still for four seconds, fetching drops, carrying them
 * back, diving at enemies that target the owner, and a timed departure. Scan runs once a second to
 * start warnings, dives and fetches, and FlyTo gives the smoothed movement these states share.
 */
using System;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Companions
{
    // Messengers orbit the owner in flight and come down to perch when the owner
    // stands still. Departing sends them away for a while; they return near the owner.
    public class RavenBird : MonoBehaviour
    {
        /// <summary>
        /// Played by MakeNoise only when at least one effect prefab is set, so an empty list stays
        /// silent.
        /// </summary>
        public EffectList Noise = new EffectList();

        private enum State
        {
            Follow, Perch, Fetch, Return, Dive, Depart, Away
        }

        /// <summary>
        /// ZDO key for the landed flag; the owner writes it in SetLanded and every client reads it
        /// to choose the visible model.
        /// </summary>
        public const string ZLanded = "nc_landed";

        public GameObject FlyingModel;
        public GameObject LandedModel;
        /// <summary>
        /// When set, or when either model is missing, visibility is toggled per renderer instead of
        /// swapping the two models.
        /// </summary>
        public bool SingleModel;

        private ZNetView _nv;
        private Companion _c;
        private ZSyncAnimation _anim;

        /// <summary>
        /// Changes made through SetState also zero _stateTime, which the timeouts of Depart, Fetch,
        /// Return and Dive count from.
        /// </summary>
        private State _state;
        private Vector3 _vel;
        /// <summary>
        /// Angle in degrees around the owner; randomised in Awake and advanced 40 degrees per
        /// second while following.
        /// </summary>
        private float _orbit;
        private float _stillTime;
        private float _stateTime;
        private float _scanTimer;
        private float _warnCooldown;
        private float _noiseTimer;
        private float _flapTimer;
        /// <summary>
        /// Flags last applied to the models; Update only touches models or renderers when the ZDO
        /// values differ from these.
        /// </summary>
        private bool _landedShown = true;
        private Vector3 _lastOwnerPos;
        private Vector3 _perchAt;

        private ItemDrop _fetch;
        private ItemDrop.ItemData _carried;
        private Character _diveTarget;
        private bool _diveStagger;
        private bool _awayShown;
        /// <summary>
        /// Time.time at which an Away spell ends; it includes the three seconds spent flying off in
        /// Depart.
        /// </summary>
        private float _awayUntil;
        /// <summary>
        /// Callback from Depart, cleared before it is invoked so it runs at most once per
        /// departure.
        /// </summary>
        private Action _onArrive;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _c = GetComponent<Companion>();
            _anim = GetComponentInChildren<ZSyncAnimation>();
            _orbit = UnityEngine.Random.Range(0f, 360f);
        }

        /// <summary>
        /// Depart counts as away too, so Fetch refuses new jobs as soon as the bird starts leaving.
        /// </summary>
        internal bool IsAway => _state == State.Away || _state == State.Depart;

        private void Update()
        {
            if (_nv == null || !_nv.IsValid())
                return;

            var z = _nv.GetZDO();
            bool landed = z.GetBool(ZLanded, false);
            bool away = z.GetBool(Companion.ZAway, false);
            // Runs on every client, not just the owner, so remote players see the same model swap
            // or hidden bird.
            if (landed != _landedShown || away != _awayShown)
            {
                _landedShown = landed;
                _awayShown = away;
                if (!SingleModel && LandedModel != null && FlyingModel != null)
                {
                    // While away both models are hidden; otherwise exactly one of them is active.
                    LandedModel.SetActive(landed && !away);
                    FlyingModel.SetActive(!landed && !away);
                }
                else
                {
                    // single rig: hide the renderers while away
                    foreach (var r in GetComponentsInChildren<Renderer>(true))
                        if (!(r is ParticleSystemRenderer))
                            r.enabled = !away;
                }
            }

            // Only the ZDO owner runs the state machine; other clients stop after mirroring the
            // flags.
            if (!_nv.IsOwner())
                return;

            // An exception from any state is logged and the state falls back to Follow, so the
            // next frame starts from a known state.
            try { Think(Time.deltaTime, z); }
            catch (Exception e) { Plugin.Log.LogWarning("Raven: " + e.Message); _state = State.Follow; }
        }

        /// <summary>
        /// Returns false while away or departing or while still carrying something. Otherwise it
        /// only records the item and switches to Fetch; the flight and pickup happen in DoFetch on
        /// later frames.
        /// </summary>
        internal bool Fetch(ItemDrop item)
        {
            if (item == null || IsAway || _carried != null)
                return false;
            _fetch = item;
            SetState(State.Fetch);
            return true;
        }

        /// <summary>
        /// With an r_twins rank the bird stays put: only a burst and a noise play, and onArrive
        /// runs after the given seconds via Manager.Delay. Otherwise it flies off for three seconds
        /// and stays away for the given seconds more; for example, seconds 10 at Time.time 100
        /// gives _awayUntil 113.
        /// </summary>
        internal void Depart(float seconds, Action onArrive)
        {
            _onArrive = onArrive;
            if (_c.Rank("r_twins") > 0)
            {
                Visuals.Burst(transform.position, new Color(0.2f, 0.2f, 0.25f), 20);
                MakeNoise();
                Manager.Delay(seconds, () => { if (_onArrive != null) { var cb = _onArrive; _onArrive = null; cb(); } });
                return;
            }
            _awayUntil = Time.time + 3f + seconds;
            SetState(State.Depart);
            MakeNoise();
        }

        private void SetState(State s)
        {
            _state = s;
            _stateTime = 0f;
        }

        private void MakeNoise()
        {
            if (Noise != null && Noise.m_effectPrefabs != null && Noise.m_effectPrefabs.Length > 0)
                Noise.Create(transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
        }

        /// <summary>
        /// Timers count down by frame time. Depart and Away run even when the owner is missing or
        /// dead, while every other state needs a living owner.
        /// </summary>
        private void Think(float dt, ZDO z)
        {
            var owner = _c.OwnerPlayer;
            _stateTime += dt;
            _scanTimer -= dt;
            _warnCooldown -= dt;
            _noiseTimer -= dt;

            if (_state == State.Depart)
            {
                // The target is recomputed from the bird's own position each frame, so it keeps
                // climbing and flying forward rather than heading for a fixed point.
                FlyTo(dt, transform.position + Vector3.up * 6f + transform.forward * 10f, 12f);
                SetLanded(z, false);
                // After three seconds the shared away flag is set, which each client's Update uses
                // to hide the bird.
                if (_stateTime > 3f)
                {
                    z.Set(Companion.ZAway, true);
                    SetState(State.Away);
                }
                return;
            }

            if (_state == State.Away)
            {
                // keep above the owner while away
                if (owner != null)
                    transform.position = owner.transform.position + Vector3.up * 30f;
                if (Time.time >= _awayUntil)
                {
                    // The callback runs before the flag clears. The bird then reappears 12 units
                    // behind and 10 above the owner and resumes Follow.
                    if (_onArrive != null)
                    {
                        var cb = _onArrive;
                        _onArrive = null;
                        cb();
                    }
                    z.Set(Companion.ZAway, false);
                    if (owner != null)
                        transform.position = owner.transform.position + owner.transform.forward * -12f + Vector3.up * 10f;
                    SetState(State.Follow);
                }
                return;
            }

            if (owner == null || owner.IsDead())
            {
                // With no living owner the bird only marks itself landed; it does not move.
                SetLanded(z, true);
                return;
            }

            if (_scanTimer <= 0f)
            {
                // Scan runs once per second, which is also why the harass and distract timers in
                // Scan count down in seconds.
                _scanTimer = 1f;
                Scan(owner);
            }

            switch (_state)
            {
                case State.Fetch:
                    DoFetch(dt, z, owner);
                    return;
                case State.Return:
                    DoReturn(dt, z, owner);
                    return;
                case State.Dive:
                    DoDive(dt, z, owner);
                    return;
                default:
                    // Follow and Perch share this branch. In Stay mode the bird perches at the
                    // stay point whatever the owner does.
                    if (_c.Mode == Mode.Stay)
                    {
                        Perch(dt, z, _c.StayPoint);
                        return;
                    }

                    // The owner counts as still after moving less than 0.1 units since the last
                    // frame (0.01 squared); any larger step resets the stillness clock to zero.
                    bool still = (owner.transform.position - _lastOwnerPos).sqrMagnitude < 0.01f;
                    _lastOwnerPos = owner.transform.position;
                    _stillTime = still ? _stillTime + dt : 0f;

                    // Perching needs more than four seconds of stillness, with the owner neither
                    // swimming nor standing on a ship.
                    if (_stillTime > 4f && !owner.IsSwimming() && owner.GetStandingOnShip() == null)
                    {
                        if (_state != State.Perch)
                        {
                            // The perch spot is picked once, on entering Perch: 1.6 units to the
                            // owner's right, turned a random -60 to 60 degrees about the vertical.
                            _perchAt = owner.transform.position
                                + Quaternion.Euler(0f, UnityEngine.Random.Range(-60f, 60f), 0f)
                                    * owner.transform.right * 1.6f;
                            SetState(State.Perch);
                        }
                        Perch(dt, z, _perchAt);
                        return;
                    }
                    if (_state == State.Perch)
                        SetState(State.Follow);

                    _orbit += dt * 40f;
                    // The orbit point circles 3.2 units from the owner, at a height that bobs
                    // between 2.2 and 3.0 units.
                    var orbitPos = owner.transform.position
                        + Quaternion.Euler(0f, _orbit, 0f) * Vector3.forward * 3.2f
                        + Vector3.up * (2.6f + Mathf.Sin(Time.time * 0.7f) * 0.4f);
                    float dist = Vector3.Distance(transform.position, orbitPos);
                    // Beyond 70 units the bird jumps to 8 units above the owner instead of flying
                    // the gap.
                    if (dist > 70f)
                    {
                        transform.position = owner.transform.position + Vector3.up * 8f;
                        dist = 8f;
                    }
                    // Speed scales with distance but is clamped: 2 units away gives 5, 4 units
                    // gives 6, 20 units gives 18.
                    FlyTo(dt, orbitPos, Mathf.Clamp(dist * 1.5f, 5f, 18f));
                    SetLanded(z, false);
                    return;
            }
        }

        /// <summary>
        /// The perch point drops toward the ground by at most 2 units: ground 10 and at.y 13 give
        /// 11. Within 0.15 units the bird snaps into place, stops and counts as landed; between
        /// 0.15 and 0.6 units it is already flagged landed while still gliding in.
        /// </summary>
        private void Perch(float dt, ZDO z, Vector3 at)
        {
            if (ZoneSystem.instance != null)
            {
                float ground;
                if (ZoneSystem.instance.GetGroundHeight(at, out ground))
                    at.y = Mathf.Max(ground, at.y - 2f);
            }

            float dist = Vector3.Distance(transform.position, at);
            if (dist > 0.15f)
            {
                FlyTo(dt, at, Mathf.Clamp(dist * 2f, 1.5f, 12f));
                SetLanded(z, dist < 0.6f);
            }
            else
            {
                transform.position = at;
                SetLanded(z, true);
                _vel = Vector3.zero;
                // The idle variant changes at random, about 0.15 times per second on average.
                if (_anim != null && UnityEngine.Random.value < dt * 0.15f)
                    _anim.SetFloat("idle", UnityEngine.Random.Range(0, 3));
                if (_noiseTimer <= 0f)
                {
                    // The call timer resets at night too, so a night check just skips the sound
                    // until the next 25 to 60 second window.
                    _noiseTimer = UnityEngine.Random.Range(25f, 60f);
                    if (EnvMan.IsDaylight())
                        MakeNoise();
                }
            }
        }

        /// <summary>
        /// Desired speed is capped at distance divided by dt, so one frame never overshoots the
        /// target. Velocity eases toward it by dt*3 per frame. Facing follows horizontal velocity
        /// only, so near-vertical movement keeps the current heading.
        /// </summary>
        private void FlyTo(float dt, Vector3 target, float speed)
        {
            var d = target - transform.position;
            var wanted = d.magnitude > 0.01f ? d.normalized * Mathf.Min(speed, d.magnitude / Mathf.Max(dt, 0.001f)) : Vector3.zero;
            _vel = Vector3.Lerp(_vel, wanted, Mathf.Clamp01(dt * 3f));
            transform.position += _vel * dt;

            var flat = new Vector3(_vel.x, 0f, _vel.z);
            if (flat.sqrMagnitude > 0.05f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat), dt * 6f);

            if (_anim != null)
            {
                _anim.SetBool("flying", true);
                _flapTimer -= dt;
                if (_flapTimer <= 0f)
                {
                    _flapTimer = UnityEngine.Random.Range(0.8f, 2f);
                    // Flapping is re-rolled every 0.8 to 2 seconds: always on when climbing faster
                    // than 0.3, otherwise with a 60% chance.
                    _anim.SetBool("flapping", _vel.y > 0.3f || UnityEngine.Random.value < 0.6f);
                }
            }
        }

        private void SetLanded(ZDO z, bool landed)
        {
            // The ZDO is written only on a change, not every frame. The animator flags are cleared
            // only when landing; FlyTo sets "flying" again.
            if (z.GetBool(ZLanded, false) != landed)
                z.Set(ZLanded, landed);
            if (_anim != null && landed)
            {
                _anim.SetBool("flying", false);
                _anim.SetBool("flapping", false);
            }
        }

        /// <summary>
        /// Acts only from Follow or Perch, so a fetch, return or dive already underway is never
        /// interrupted. The order of checks sets priority: warning, then dive, then arrow fetch,
        /// then catch.
        /// </summary>
        private void Scan(Player owner)
        {
            if (_state != State.Follow && _state != State.Perch)
                return;

            // Warns at most every 20 seconds. It picks the first non-player within the r_warn
            // radius whose AI targets the owner and which is more than 100 degrees off the owner's
            // facing.
            if (_c.Rank("r_warn") > 0 && _warnCooldown <= 0f)
            {
                float r = _c.Val("r_warn");
                foreach (var ch in Character.GetAllCharacters())
                {
                    if (ch == null || ch.IsDead() || ch.IsPlayer())
                        continue;
                    if ((ch.transform.position - owner.transform.position).sqrMagnitude > r * r)
                        continue;
                    var ai = ch.GetBaseAI();
                    if (ai == null)
                        continue;
                    // the target only; patrol and ambient wandering don't count
                    if (ai.GetTargetCreature() != owner)
                        continue;
                    var away = (ch.transform.position - owner.transform.position).normalized;
                    if (Vector3.Angle(owner.transform.forward, away) < 100f)
                        continue;
                    _warnCooldown = 20f;
                    MakeNoise();
                    Manager.Line(_c, "warn");
                    break;
                }
            }

            bool harass = _c.Rank("r_harass") > 0;
            bool distract = _c.Rank("r_distract") > 0;
            // These timers drop by one per Scan call. A dive starts once an enabled timer reaches
            // zero and a non-boss enemy targeting the owner is within 15 units; the nearest is
            // chosen.
            if (harass) _c.HarassTimer -= 1;
            if (distract) _c.DistractTimer -= 1;
            if ((harass && _c.HarassTimer <= 0f) || (distract && _c.DistractTimer <= 0f))
            {
                Character best = null;
                float bestSq = 15f * 15f;
                foreach (var ch in Character.GetAllCharacters())
                {
                    if (ch == null || ch.IsDead() || ch.IsPlayer() || ch.IsBoss())
                        continue;
                    var ai = ch.GetBaseAI();
                    if (ai == null || ai.GetTargetCreature() != owner)
                        continue;
                    float d = (ch.transform.position - owner.transform.position).sqrMagnitude;
                    if (d < bestSq)
                    {
                        bestSq = d;
                        best = ch;
                    }
                }
                if (best != null)
                {
                    // A distract trigger makes a stagger dive and resets its timer to the
                    // r_distract value; a harass trigger resets its timer to 6. If both fire
                    // together, one dive serves both.
                    _diveStagger = distract && _c.DistractTimer <= 0f;
                    if (_diveStagger)
                        _c.DistractTimer = _c.Val("r_distract");
                    if (harass && _c.HarassTimer <= 0f)
                        _c.HarassTimer = 6f;
                    _diveTarget = best;
                    SetState(State.Dive);
                    return;
                }
            }

            // While an item is held, no new fetch starts.
            if (_carried != null)
                return;

            if (_c.Rank("r_arrows") > 0)
            {
                var arrow = NearestDrop(owner.transform.position, _c.Val("r_arrows"), true, owner);
                if (arrow != null)
                {
                    Fetch(arrow);
                    return;
                }
            }

            // Catch fetches only when the inventory has no empty slot and the nearest drop within
            // 6 units cannot be added to it.
            if (_c.Rank("r_catch") > 0 && !owner.GetInventory().HaveEmptySlot())
            {
                var drop = NearestDrop(owner.transform.position, 6f, false, owner);
                if (drop != null && !owner.GetInventory().CanAddItem(drop.m_itemData))
                    Fetch(drop);
            }
        }

        /// <summary>
        /// Returns the closest pickable, teleportable drop within r of the point, or null. It skips
        /// recently dropped items and, when ammoOnly is set, anything but ammo.
        /// </summary>
        private ItemDrop NearestDrop(Vector3 at, float r, bool ammoOnly, Player owner)
        {
            ItemDrop best = null;
            float bestSq = r * r;
            foreach (var col in Physics.OverlapSphere(at, r, LayerMask.GetMask("item")))
            {
                var drop = col.GetComponentInParent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || !drop.CanPickup())
                    continue;
                if (ammoOnly && drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
                    continue;
                if (Manager.RecentlyDropped(drop))
                    continue;
                if (!drop.m_itemData.m_shared.m_teleportable)
                    continue;
                float d = (drop.transform.position - at).sqrMagnitude;
                if (d >= bestSq)
                    continue;
                bestSq = d;
                best = drop;
            }
            return best;
        }

        /// <summary>
        /// Most items one fetch can lift, by r_talons rank: 10, 30, 60, then unlimited from rank 3.
        /// A stack of 45 at rank 1 gives a carry of 30 and leaves 15 on the ground.
        /// </summary>
        private int TalonLimit
        {
            get
            {
                switch (_c.Rank("r_talons"))
                {
                    case 0: return 10;
                    case 1: return 30;
                    case 2: return 60;
                    default: return int.MaxValue;
                }
            }
        }

        private void DoFetch(float dt, ZDO z, Player owner)
        {
            SetLanded(z, false);
            // Gives up after 20 seconds or once the item is gone.
            if (_fetch == null || _stateTime > 20f)
            {
                _fetch = null;
                SetState(State.Follow);
                return;
            }
            var target = _fetch.transform.position + Vector3.up * 0.3f;
            if (Vector3.Distance(transform.position, target) > 0.6f)
            {
                FlyTo(dt, target, 14f);
                return;
            }
            // swoop at it
            var nv = _fetch.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                _fetch = null;
                SetState(State.Follow);
                return;
            }
            // Pickup needs ownership of the drop; after claiming it, the check repeats next frame.
            if (!nv.IsOwner())
            {
                nv.ClaimOwnership();
                return;
            }
            int take = Mathf.Min(_fetch.m_itemData.m_stack, TalonLimit);
            _carried = _fetch.m_itemData.Clone();
            _carried.m_stack = take;
            if (take >= _fetch.m_itemData.m_stack)
                ZNetScene.instance.Destroy(_fetch.gameObject);
            else
                _fetch.SetStack(_fetch.m_itemData.m_stack - take);
            _fetch = null;
            MakeNoise();
            Manager.AddXp(_c, 10f, "fetch");
            SetState(State.Return);
        }

        private void DoReturn(float dt, ZDO z, Player owner)
        {
            SetLanded(z, false);
            Vector3 drop = owner.GetHeadPoint() + owner.transform.forward * 0.6f;
            // Hands the item over within 1.2 units of a point just ahead of the owner's head, or
            // after 25 seconds wherever the bird is.
            if (Vector3.Distance(transform.position, drop) > 1.2f && _stateTime < 25f)
            {
                FlyTo(dt, drop, 14f);
                return;
            }
            if (_carried != null)
            {
                Manager.GiveFetched(_c, _carried);
                _carried = null;
            }
            SetState(State.Follow);
        }

        private void DoDive(float dt, ZDO z, Player owner)
        {
            SetLanded(z, false);
            // The dive aborts after 8 seconds, or when the target has died or is gone.
            if (_diveTarget == null || _diveTarget.IsDead() || _stateTime > 8f)
            {
                SetState(State.Follow);
                return;
            }
            Vector3 at = _diveTarget.GetCenterPoint() + Vector3.up * 0.4f;
            if (Vector3.Distance(transform.position, at) > 0.8f)
            {
                FlyTo(dt, at, 16f);
                return;
            }
            var hit = new HitData();
            // Damage comes only with r_harass: its value times the level damage multiplier times
            // the config multiplier. A value of 5 at level 11 gives 5 * 1.6 = 8 before the config
            // factor.
            float dmg = _c.Rank("r_harass") > 0 ? _c.Val("r_harass") * Species.DamageMult(_c.Level) * Plugin.DamageMultiplier.Value : 0f;
            hit.m_damage.m_pierce = dmg;
            hit.m_point = at;
            hit.m_dir = (at - transform.position).normalized;
            // A stagger dive puts no stagger on the hit and calls Stagger directly; otherwise the
            // hit carries a 0.2 multiplier.
            hit.m_staggerMultiplier = _diveStagger ? 0f : 0.2f;
            if (owner != null)
                hit.m_attacker = ZDOID.None;
            if (dmg > 0f)
                _diveTarget.Damage(hit);
            if (_diveStagger)
                _diveTarget.Stagger(hit.m_dir);
            // XP is granted even when no damage was dealt. The bird then bobs up half a unit and
            // returns to Follow.
            Manager.AddXp(_c, 4f, "combat");
            MakeNoise();
            transform.position += Vector3.up * 0.5f;
            SetState(State.Follow);
        }
    }
}
