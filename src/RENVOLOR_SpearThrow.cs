using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// When the prey is skittish (it runs when approached), the companion throws its spear
    /// from a distance instead of closing in. One spear = one throw; the thrown spear lands
    /// as a drop in the world.
    /// A throw needs enough stamina for it and waits out a short cooldown between attempts.
    /// After the throw it goes and gets the spear back - but only once combat is over; if the
    /// spear never lands, cannot be reached or takes too long to fetch, it is written off.
    /// </summary>
    internal static class RENVOLOR_SpearThrow
    {
        private const float MinThrowDistance = 3f; // closer than this it should be meleeing
        private const float LandWaitSeconds = 15f; // longest to wait for a thrown spear to land
        private const float GiveUpSeconds = 120f;  // longest to spend getting it back

        private class State
        {
            public ItemDrop.ItemData Thrown;   // the spear currently in flight (null if none)
            public string Name;                // its localized name
            public float ThrownAt;
            public ItemDrop Drop;              // set once it has landed
            public float NextTry;              // earliest next throw (cooldown)
            public float NextWhyLog;           // debug dedupe
        }

        private static readonly Dictionary<CompanionAI, State> s_states = new Dictionary<CompanionAI, State>();
        private static readonly Dictionary<ItemDrop.ItemData, State> s_inFlight = new Dictionary<ItemDrop.ItemData, State>();

        private static State Get(CompanionAI ai)
        {
            if (!s_states.TryGetValue(ai, out State st)) { st = new State(); s_states[ai] = st; }
            return st;
        }

        /// <summary>
        /// True for a weapon the companion can throw from its own supply: it has a secondary
        /// (throw) attack and that attack consumes the weapon.
        /// </summary>
        internal static bool IsThrowable(ItemDrop.ItemData w)
            => w != null && w.HaveSecondaryAttack() && w.m_shared.m_secondaryAttack != null
               && w.m_shared.m_secondaryAttack.m_attackType == Attack.AttackType.Projectile
               && w.m_shared.m_secondaryAttack.m_consumeItem;

        /// <summary>
        /// Skittish = it runs when approached. Animals and the monster AIs that flee while
        /// not alerted run; combat monsters chase, so a spear throw just wastes the spear.
        /// </summary>
        private static bool Skittish(Character c)
        {
            BaseAI b = c?.GetBaseAI();
            if (b is AnimalAI) return true;
            // A MonsterAI counts only when it flees while unalerted. Other monsters chase, and the
            // spear would be wasted.
            return b is MonsterAI ma && ma.m_fleeIfNotAlerted;
        }

        /// <summary>
        /// True once the prey has noticed someone (alerted, or locked onto a target).
        /// </summary>
        private static bool Noticed(Character c)
        {
            BaseAI b = c?.GetBaseAI();
            // A locked target counts as noticed even without the alert flag.
            return b != null && (b.IsAlerted() || b.GetTargetCreature() != null);
        }

        /// <summary>A weapon that uses durability and has none left.</summary>
        private static bool Broken(ItemDrop.ItemData it) => it.m_shared.m_useDurability && it.m_durability <= 0f;

        /// <summary>True if the companion may throw this spear at this prey: it has another weapon
        /// to fall back on, or the prey has already noticed it.</summary>
        private static bool MayThrow(Humanoid hum, ItemDrop.ItemData spear, Character prey)
            => HasOtherWeapon(hum, spear) || Noticed(prey);

        /// <summary>
        /// True while a thrown spear is still out and the companion has no other weapon.
        /// </summary>
        internal static bool UnarmedAfterThrow(CompanionAI ai, Humanoid hum)
        {
            return ai != null && hum != null && s_states.TryGetValue(ai, out State st)
                   && st.Thrown != null && !HasOtherWeapon(hum, null);
        }

        /// <summary>True if the inventory holds any usable weapon besides the given throwable.</summary>
        private static bool HasOtherWeapon(Humanoid hum, ItemDrop.ItemData spear)
        {
            Inventory inv = hum.GetInventory();
            if (inv == null) return false;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // Passing null for the spear makes every qualifying weapon count, including a
                // second throwable.
                if (it == spear || it?.m_shared == null) continue;
                if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                    && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) continue;
                // A broken weapon cannot be used, so it does not count as a fallback.
                if (Broken(it)) continue;
                if (it.m_shared.m_damages.m_pickaxe > 0f || it.m_shared.m_skillType == Skills.SkillType.Fishing) continue; // a tool, not a weapon
                return true;
            }
            return false;
        }

        /// <summary>
        /// True if the companion has a throwable weapon ready and the prey is in the
        /// spear-throw preference set (skittish species, spear equipped and usable).
        /// While a previously thrown spear is still out there, there is no throw.
        /// </summary>
        internal static bool ReadyToThrow(CompanionAI ai, Humanoid hum, Character prey)
        {
            if (ai == null || hum == null || prey == null) return false;
            if (!(ModConfig.HuntThrowSpear?.Value ?? true) || !Skittish(prey)) return false;
            // While the last spear is still out, another throwable in hand is not used.
            if (s_states.TryGetValue(ai, out State st) && st.Thrown != null) return false; // last one still out there
            ItemDrop.ItemData cur = hum.GetCurrentWeapon();
            return IsThrowable(cur) && MayThrow(hum, cur, prey);
        }

        /// <summary>The distance to stop at when a throw is on: about 10 m unless the throw range
        /// is set shorter, in which case sit just inside its edge (but never inside 3.5 m).</summary>
        internal static float Standoff()
        {
            float max = ModConfig.HuntThrowRange?.Value ?? 12f;
            // Example: range 12 gives a clamp of 10 into [3.5, 11], so 10. Range 8 gives 7. Range
            // 4 gives max(3.5, 3) = 3.5, so the standoff never drops below 3.5 even when that is
            // past the range edge.
            return Mathf.Clamp(ModConfig.HuntThrowStandoff?.Value ?? 10f, 3.5f, Mathf.Max(3.5f, max - 1f));
        }

        private static void Why(State st, string text)
        {
            // Logging is throttled to once per 5 s per companion, since this runs every frame
            // while in range.
            if (Time.time < st.NextWhyLog) return;
            st.NextWhyLog = Time.time + 5f;
            CompanionsPlugin.Log.LogDebug("[Hunt] Not throwing yet: " + text);
        }

        /// <summary>
        /// True if the companion should stop and throw now: prey in throw range, a usable
        /// spear equipped, enough stamina, and a cooldown that has elapsed. The cheap range
        /// check runs FIRST so this does not rummage the inventory on frames that cannot
        /// possibly be in range.
        /// </summary>
        internal static bool WantsThrow(CompanionAI ai, Humanoid hum, Character prey, float dist)
        {
            if (ai == null || hum == null || prey == null) return false;
            if (!(ModConfig.HuntThrowSpear?.Value ?? true)) return false;
            // Starting a new attack mid-swing would be refused or cut the current one short.
            if (hum.InAttack()) return false; // mid-swing; start after it
            State st = Get(ai);
            // One spear means one throw. Until it is recovered or written off, there is nothing to
            // throw.
            if (st.Thrown != null) return false; // its spear is still out there
            if (Time.time < st.NextTry) return false;
            // The range limit here must agree with Standoff(), which parks the companion just
            // inside it.
            if (dist < MinThrowDistance || dist > (ModConfig.HuntThrowRange?.Value ?? 12f)) return false; // too close (melee) or too far
            ItemDrop.ItemData w = hum.GetCurrentWeapon();
            if (!IsThrowable(w) || !Skittish(prey) || !MayThrow(hum, w, prey)) return false;
            // The throw itself burns stamina too - not enough for it means back to close up.
            float cost = w.m_shared.m_secondaryAttack.m_attackStamina;
            // The extra 0.1 keeps a companion with exactly the cost from starting a throw that
            // could fail on rounding.
            if (cost > 0f && !hum.HaveStamina(cost + 0.1f))
            {
                var stamina = hum.GetComponent<CompanionStamina>();
                Why(st, $"not enough stamina for a throw ({(stamina != null ? stamina.Stamina : 0f):F0}, needs {cost:F0})");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Draws a throwable spear when one is needed for a hunt against skittish prey: if
        /// the companion already has a usable throwable equipped, keeps it; otherwise equips
        /// the best throwable it has.
        /// Best = most total damage; durability-0 ones are spares in name only and are not equipped.
        /// </summary>
        internal static bool EquipForHunt(CompanionAI ai, Humanoid hum, Character prey)
        {
            if (ai == null || hum == null || prey == null) return false;
            if (!(ModConfig.HuntThrowSpear?.Value ?? true) || !Skittish(prey)) return false;
            if (s_states.TryGetValue(ai, out State st) && st.Thrown != null) return false; // its spear never came back
            ItemDrop.ItemData cur = hum.GetCurrentWeapon();
            // An already equipped throwable wins even if a stronger one is in the pack.
            if (IsThrowable(cur) && !Broken(cur) && MayThrow(hum, cur, prey)) return true; // already holding one
            Inventory inv = hum.GetInventory();
            if (inv == null) return false;
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (!IsThrowable(it)) continue;
                // IsThrowable does not check durability, so broken spears are filtered here.
                if (Broken(it)) continue;
                if (!MayThrow(hum, it, prey)) continue;
                // Ties keep the first one found in inventory order.
                if (best == null || it.GetDamage().GetTotalDamage() > best.GetDamage().GetTotalDamage()) best = it;
            }
            if (best == null) return false;
            // If the equip is refused, false means the hunt goes on as melee.
            if (!hum.EquipItem(best, true)) return false;
            CompanionsPlugin.Log.LogDebug("[Hunt] Took out its " + Loc(best.m_shared.m_name) + " to throw at " + Loc(prey.m_name));
            return true;
        }

        /// <summary>
        /// Throws. The companion's normal secondary attack drives the projectile -
        /// Humanoid.StartAttack gives the velocity / durability / stamina / consumption rules
        /// for free - and the aim leads a moving prey (see CompanionProjectileAimPatch).
        /// </summary>
        internal static void Throw(CompanionAI ai, Humanoid hum, Character prey)
        {
            State st = Get(ai);
            ItemDrop.ItemData w = hum.GetCurrentWeapon();
            if (w == null) return;
            // The cooldown is set before StartAttack, so a refused attack also waits 2 s instead
            // of retrying every frame.
            st.NextTry = Time.time + 2f; // const: throw roughly every 2 s while the prey stays in range
            // Only a started attack records the throw. If it fails, Thrown stays null and the
            // companion keeps its spear.
            if (hum.StartAttack(prey, secondaryAttack: true))
            {
                st.Thrown = w;
                st.Name = w.m_shared.m_name;
                st.ThrownAt = Time.time;
                st.Drop = null;
                // The map is keyed by the exact item instance, so DropItem calls for any other
                // item never match.
                s_inFlight[w] = st;
                CompanionsPlugin.Log.LogInfo("[Hunt] Threw its " + Loc(st.Name) + " at " + Loc(prey.m_name)
                    + $" ({Vector3.Distance(ai.transform.position, prey.transform.position):F0} m)");
                // The companion's own trail: what it threw, and from where.
                ai.GetComponent<CompanionCombatAI>()?.NoteSwing(prey, "Throw",
                    $"{Vector3.Distance(ai.transform.position, prey.transform.position):F1} m, " +
                    $"{prey.transform.position.y - ai.transform.position.y:+0.0;-0.0} m up, prey moving {prey.GetVelocity().magnitude:F1} m/s", 4f);
            }
        }

        /// <summary>
        /// Called (from a patch) when an item is dropped into the world: if it is a spear the
        /// companion threw and it just landed, remember where - the companion will go and pick
        /// it up once the fight is over.
        /// </summary>
        internal static void OnDropped(ItemDrop.ItemData item, ItemDrop drop)
        {
            if (item == null || drop == null) return;
            if (!s_inFlight.TryGetValue(item, out State st)) return;
            // The entry is removed on the first landing. If the same item is dropped again later,
            // it is not taken for a new landing.
            s_inFlight.Remove(item);
            st.Drop = drop;
            CompanionsPlugin.Log.LogDebug("[Hunt] The thrown " + Loc(st.Name) + $" landed at {drop.transform.position:F1}");
        }

        private static void Clear(State st)
        {
            // This also drops any in-flight entry, so a spear that never landed cannot be matched
            // by a later DropItem.
            if (st.Thrown != null) s_inFlight.Remove(st.Thrown);
            st.Thrown = null;
            st.Drop = null;
        }

        /// <summary>
        /// Runs every frame. While a thrown spear is out and no fight is on, the companion goes
        /// and gets it back (or gives up on it).
        /// Returns true while the companion is busy fetching the spear.
        /// </summary>
        internal static bool Drive(CompanionAI ai, float dt, bool inCombat)
        {
            if (ai == null || !s_states.TryGetValue(ai, out State st) || st.Thrown == null) return false;
            Humanoid hum = ai.GetComponent<Humanoid>();
            Inventory inv = hum?.GetInventory();
            if (inv == null) { Clear(st); return false; }

            // Picked up again already (someone else, or it walked over it without us noticing)?
            if (st.Drop == null && inv.ContainsItem(st.Thrown) && Time.time - st.ThrownAt > 3f)
            { Clear(st); return false; }

            // Returning here skips the give-up checks but not the clock. Time in combat still
            // counts toward GiveUpSeconds and LandWaitSeconds, since both are measured from
            // ThrownAt.
            if (inCombat) return false; // the fight comes first; the spear can wait

            if (Time.time - st.ThrownAt > GiveUpSeconds)
            {
                CompanionsPlugin.Log.LogInfo("[Hunt] Gave up on getting its " + Loc(st.Name) + " back (took too long)");
                Clear(st);
                return false;
            }

            // "is null" tests the plain reference and skips Unity's overloaded ==, so this branch
            // is only for a spear that has not landed yet. A drop that landed and was later
            // destroyed still compares == null and falls through to the next check.
            if (st.Drop is null)
            {
                // It has not landed as a drop yet; after a while it is written off.
                if (Time.time - st.ThrownAt > LandWaitSeconds)
                {
                    CompanionsPlugin.Log.LogInfo("[Hunt] Lost its " + Loc(st.Name) + " - it never landed anywhere it could find (water?)");
                    Clear(st);
                }
                return false;
            }

            // Unity's == reports a destroyed object as null even though the reference is still
            // set. This is how a landed drop that has since vanished shows up.
            if (st.Drop == null) // destroyed (picked up, or removed from the world)
            {
                bool back = false;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (it?.m_shared != null && it.m_shared.m_name == st.Name) { back = true; break; }
                CompanionsPlugin.Log.LogInfo("[Hunt] " + (back ? "Picked its " + Loc(st.Name) + " back up on the way" : "Its " + Loc(st.Name) + " isn't on the ground any more (someone else picked it up)"));
                Clear(st);
                return false;
            }

            Vector3 dp = st.Drop.transform.position;
            Vector3 me = ai.transform.position;
            Vector2 flat = new Vector2(me.x - dp.x, me.z - dp.z);
            // The pickup reach is 1.6 m flat and 2 m vertical. Go() below aims for 0.8 m, well
            // inside it, so arriving always lands in this branch.
            if (flat.magnitude <= 1.6f && Mathf.Abs(me.y - dp.y) <= 2f)
            {
                if (!st.Drop.CanPickup(true)) // pickup blocked for now: ask for ownership and retry next frame - otherwise it stands on the spear forever
                {
                    st.Drop.RequestOwn();
                    ai.StopMoving();
                    return true;
                }
                // This refreshes the drop's item data from its networked state before Pickup reads
                // it.
                st.Drop.Load();
                bool got = hum.Pickup(st.Drop.gameObject, false, false);
                CompanionsPlugin.Log.LogInfo("[Hunt] " + (got ? "Picked its " : "Couldn't pick up its ") + Loc(st.Name) + (got ? " back up" : " (pack full?)"));
                // The mover is released on every path that ends the fetch, so it is not left
                // steering toward a spot that no longer matters.
                RENVOLOR_Mover.Release(ai);
                Clear(st);
                return false;
            }
            RENVOLOR_Mover.Go(ai, dt, dp, 0.8f, true, "Spear");
            // If it is dogged elsewhere (long swim, a landing spot it can never reach), forget the
            // spear rather than thrash forever.
            if (RENVOLOR_Mover.RouteSwim(ai) > RENVOLOR_Mover.JobSwim() || RENVOLOR_Mover.GaveUp(ai))
            {
                CompanionsPlugin.Log.LogInfo("[Hunt] Can't get to its " + Loc(st.Name) + " - leaving it where it landed");
                RENVOLOR_Mover.Release(ai);
                Clear(st);
                return false;
            }
            return true;
        }

        private static string Loc(string s)
        {
            // Without localization or text, the raw value is returned, never null.
            if (Localization.instance == null || string.IsNullOrEmpty(s)) return s ?? "";
            return Localization.instance.Localize(s);
        }
    }

    /// <summary>
    /// Notice when one of the companion's own thrown spears hits the ground as a drop, so
    /// RENVOLOR_SpearThrow can send the companion after it. Drops that are not a tracked throw
    /// are left alone by RENVOLOR_SpearThrow.OnDropped.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    internal static class SpearLandedPatch
    {
        /// <summary>
        /// __result is the drop that was spawned, and it is passed along with the item to find
        /// tracked throws.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
            => RENVOLOR_SpearThrow.OnDropped(item, __result);
    }

    /// <summary>
    /// Lead a companion's projectile shot at a moving prey.
    /// After the original method has set the aim, when the attacker is one of the mod's
    /// companions and it has a target, the aim point becomes the target's centre moved ahead
    /// by its velocity over the estimated flight time (refined a few times from the distance
    /// to the predicted point), raised to make up for the projectile's gravity drop. The new
    /// aim is only used when it stays within 25 degrees of the original one.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class CompanionProjectileAimPatch
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> s_character =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, BaseAI> s_baseAI =
            AccessTools.FieldRefAccess<Attack, BaseAI>("m_baseAI");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> s_ammo =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");

        private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
        {
            try
            {
                Humanoid hum = s_character(__instance);
                // Only companions get the lead. Every other attacker keeps the vanilla aim
                // untouched.
                if (hum == null || hum.GetComponent<CompanionSetup>() == null) return;
                BaseAI ai = s_baseAI(__instance);
                Character target = ai != null ? ai.GetTargetCreature() : null;
                if (target == null) return;
                // Projectile speed: the attack's own plus the ammo's; the ammo's projectile
                // (for its gravity) when it has one.
                float v = __instance.m_projectileVel;
                GameObject shaft = __instance.m_attackProjectile;
                ItemDrop.ItemData ammo = s_ammo(__instance);
                // Arrows and similar ammo add their own speed and may bring their own projectile,
                // whose gravity is used instead of the attack's.
                if (ammo?.m_shared?.m_attack != null)
                {
                    v += ammo.m_shared.m_attack.m_projectileVel;
                    if (ammo.m_shared.m_attack.m_attackProjectile != null)
                        shaft = ammo.m_shared.m_attack.m_attackProjectile;
                }
                // Below 1 m/s there is no meaningful speed, and it would blow up the flight-time
                // division, so the vanilla aim stays.
                if (v < 1f) return;
                float grav = 0f;
                Projectile pc = shaft != null ? shaft.GetComponent<Projectile>() : null;
                if (pc != null) grav = pc.m_gravity;
                Vector3 centre = target.GetCenterPoint();
                Vector3 vel = target.GetVelocity();
                Vector3 aim = centre;
                float flight = 0f;
                // Three passes refine the flight time toward the predicted point. Example: 20 m at
                // 20 m/s gives 1 s. A prey running 5 m/s moves the aim 5 m, and the next pass
                // recomputes the flight time from that new distance.
                for (int i = 0; i < 3; i++)
                {
                    flight = Vector3.Distance(spawnPoint, aim) / v;
                    aim = centre + vel * flight;
                }
                // This raises the aim by ½·g·t². Example: gravity 5 and flight 0.6 s gives
                // 0.5·5·0.36 = 0.9 m higher.
                aim.y += 0.5f * grav * flight * flight; // make up for the drop over the flight
                Vector3 dir = aim - spawnPoint;
                // 0.01 squared is a 0.1 m minimum length. The 25° cap keeps a bad prediction from
                // swinging the shot far off the original aim.
                if (dir.sqrMagnitude > 0.01f && Vector3.Angle(aimDir, dir) <= 25f)
                    aimDir = dir.normalized;
            }
            catch
            {
                // best-effort aim correction; the vanilla throw still happens
            }
        }
    }
}
