/*
 * Harmony patches that link the game's session lifecycle, damage, death, hover text, teleport
 * check and AI hostility to the companion code. Game.Start registers the parcel RPC and applies
 * Compat, and ZNet teardown resets the manager and closes the window. Damage is handled on two
 * sides. Character.Damage rescales a companion's own blow and awards experience.
 * Character.RPC_Damage scales hits a companion takes and runs the talents that protect the local
 * player. ShieldReady and LastBreathReady are static, so their cooldowns do not reset when the pet
 * changes.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Companions;

internal static class Patches
{
    /// <summary>
    /// Each holds the Time.time at which the talent may fire again; the starting zero means ready.
    /// </summary>
    internal static float ShieldReady;
    internal static float LastBreathReady;

    [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
    private static void GameStart()
    {
        Rpc.Register();
        Compat.Apply(Plugin.HarmonyInstance);
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPostfix]
    private static void ZNetDestroy()
    {
        Manager.Reset();
        if (CompanionUI.IsOpen) CompanionUI.Close();
    }

    /// <summary>
    /// While the companion window is open, the game menu does not update. And the game
    /// would open its own menu right behind the key that just closed this one.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update"), HarmonyPrefix]
    private static bool MenuUpdate()
    {
        return !CompanionUI.IsOpen && CompanionUI.ClosedFrame != Time.frameCount;
    }

    /// <summary>
    /// Companions do not hurt players, tamed creatures or each other, and are not hurt by
    /// players or tamed creatures. A companion's blow gets its own damage, talents and experience.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage"), HarmonyPrefix]
    private static bool Damage(Character __instance, HitData hit)
    {
        if (hit == null) return true;
        Character atk = hit.GetAttacker();
        Companion ac = atk != null ? atk.GetComponent<Companion>() : null;
        Companion tc = __instance.GetComponent<Companion>();
        // The friendly-fire rules run before any scaling, and returning false drops the hit
        // entirely.
        if (ac != null && (__instance.IsPlayer() || tc != null || __instance.IsTamed())) return false;
        if (tc != null && atk != null && (atk.IsPlayer() || atk.IsTamed())) return false;
        // Everything below applies only to blows whose attacker has a Companion.
        if (ac == null) return true;

        float before = hit.GetTotalDamage();
        float dmg = ac.HitDamage(__instance);
        float now = Time.time;
        // The Fenrir strike triples damage, and its cooldown is the talent's value in seconds:
        // with a value of 30 and a hit at time 100, the next is ready at 130. Mathf.Max lifts a
        // smaller multiplier to 1 first, so stagger ends up at least 6.
        if (ac.Rank("w_fenrir") > 0 && now >= ac.FenrirReady)
        {
            ac.FenrirReady = now + ac.Val("w_fenrir");
            dmg *= 3f;
            hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 1f) * 6f;
            Visuals.Burst(__instance.GetCenterPoint(), new Color(0.6f, 0.8f, 1f), 30);
        }
        if (ac.Rank("w_trip") > 0 && UnityEngine.Random.value < ac.Val("w_trip"))
            hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 1f) * 4f;
        // The push bonus fires once per new target; repeated hits on the same character add
        // nothing until the companion strikes another.
        if (ac.Rank("b_charge") > 0 && ac.ChargedTarget != __instance)
        {
            ac.ChargedTarget = __instance;
            hit.m_pushForce += 60f;
        }
        // Modify scales every damage type by one factor so the total becomes dmg: 20 incoming and
        // 30 computed gives 1.5. Hits of about zero are left as they are, which avoids dividing by
        // nearly zero.
        if (before > 0.01f) hit.m_damage.Modify(dmg / before);

        if (ac.IsMine)
        {
            // Combat experience counts only the health the target still has: 50 damage on 30
            // health gives 30 × 0.4 = 12. A lethal blow adds 5 plus 5% of max health, which is 15
            // for a 200-health target.
            float done = Mathf.Min(dmg, __instance.GetHealth());
            Manager.AddXp(ac, done * 0.4f, "combat");
            if (__instance.GetHealth() <= dmg)
            {
                Manager.AddXp(ac, 5f + __instance.GetMaxHealth() * 0.05f, "kill");
                Manager.OnKill(ac);
            }
        }
        return true;
    }

    /// <summary>
    /// What a hit does to a companion or to the local player before it lands:
    /// damage scaling, unbroken, the raven's shield and last breath.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
    private static bool RpcDamage(Character __instance, HitData hit)
    {
        if (hit == null) return true;
        Companion c = __instance.GetComponent<Companion>();
        if (c != null)
        {
            Character atk = hit.GetAttacker();
            // Hits from players or other companions are also dropped here, on the receiving side.
            if (atk != null && (atk.IsPlayer() || atk.GetComponent<Companion>() != null)) return false;
            c.LastHurt = Time.time;
            hit.m_damage.Modify(c.DamageTakenFactor());
            // Unbroken fires on a hit that would be lethal, and only on the network owner. It
            // cancels the hit and sets health to 30% of max, 60 of 200 for example. The lethal
            // test uses the damage after DamageTakenFactor.
            if (c.Rank("w_unbroken") > 0 && Time.time >= c.UnbrokenReady
                && __instance.GetHealth() <= hit.GetTotalDamage() && c.NView.IsOwner())
            {
                c.UnbrokenReady = Time.time + c.Val("w_unbroken");
                c.BulwarkUntil = Time.time + 4f;
                __instance.SetHealth(__instance.GetMaxHealth() * 0.3f);
                Visuals.Burst(__instance.GetCenterPoint(), new Color(1f, 0.9f, 0.6f), 40);
                if (c.IsMine) Manager.TopLeft(Loc.T("msg_unbroken", c.PetName));
                return false;
            }
            return true;
        }
        // From here on, only hits on the local player matter, together with the pet from
        // Manager.Pet.
        if (__instance != Player.m_localPlayer) return true;
        Companion pet = Manager.Pet;
        if (pet == null) return true;
        float now = Time.time;
        // The shield blocks only ranged hits.
        if (hit.m_ranged && pet.Rank("r_shield") > 0 && now >= ShieldReady)
        {
            ShieldReady = now + pet.Val("r_shield");
            Visuals.Burst(hit.m_point, new Color(0.25f, 0.25f, 0.35f), 25);
            Manager.TopLeft(Loc.T("msg_shield", pet.PetName));
            return false;
        }
        // Last breath needs a living pet within 20 units and a hit that would kill the player. The
        // pet is knocked out in the player's place, its owner destroys its object, and the hit is
        // cancelled.
        if (pet.Rank("w_lastbreath") > 0 && now >= LastBreathReady
            && pet.Char != null && !pet.Char.IsDead()
            && __instance.GetHealth() <= hit.GetTotalDamage()
            && Vector3.Distance(pet.transform.position, __instance.transform.position) < 20f)
        {
            LastBreathReady = now + pet.Val("w_lastbreath");
            Visuals.Burst(__instance.GetCenterPoint(), new Color(1f, 0.85f, 0.4f), 50);
            Manager.Message(Loc.T("msg_lastbreath", pet.PetName));
            Manager.OnKnockout(pet);
            if (pet.NView != null && pet.NView.IsValid() && pet.NView.IsOwner())
                ZNetScene.instance.Destroy(pet.gameObject);
            return false;
        }
        return true;
    }

    /// <summary>A companion of the local player that falls is knocked out.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPrefix]
    private static void OnDeath(Character __instance)
    {
        Companion c = __instance.GetComponent<Companion>();
        // Only companions for which IsMine holds are passed to the manager; this prefix never
        // cancels the death itself.
        if (c != null && c.IsMine) Manager.OnKnockout(c);
    }

    [HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPrefix]
    private static void PlayerDeath(Player __instance)
    {
        if (__instance == Player.m_localPlayer) Manager.OnPlayerDied();
    }

    [HarmonyPatch(typeof(Character), "GetHoverText"), HarmonyPostfix]
    private static void HoverText(Character __instance, ref string __result)
    {
        Companion c = __instance.GetComponent<Companion>();
        // For companions, the game's hover text and name are replaced entirely.
        if (c != null) __result = c.HoverText();
    }

    [HarmonyPatch(typeof(Character), "GetHoverName"), HarmonyPostfix]
    private static void HoverName(Character __instance, ref string __result)
    {
        Companion c = __instance.GetComponent<Companion>();
        if (c != null) __result = c.PetName;
    }

    /// <summary>
    /// While the companion's bag blocks teleporting, the local player cannot teleport
    /// and is told why, at most every five seconds.
    /// </summary>
    private static float _teleportMsg;
    /// <summary>
    /// This can only refuse a teleport the game allowed for the local player; it never allows a
    /// refused one. The timer limits the notice to one every five seconds during repeated checks.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "IsTeleportable"), HarmonyPostfix]
    private static void IsTeleportable(Humanoid __instance, ref bool __result)
    {
        if (!__result || __instance != Player.m_localPlayer) return;
        if (!Manager.BagBlocksTeleport()) return;
        __result = false;
        if (Time.time > _teleportMsg)
        {
            _teleportMsg = Time.time + 5f;
            Manager.TopLeft(Loc.T("msg_teleport_bag", Manager.PetNameOf(Manager.Active)));
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage"), HarmonyPrefix]
    private static bool PieceDamage(HitData hit)
    {
        if (hit == null) return true;
        Character atk = hit.GetAttacker();
        // Building pieces ignore all damage whose attacker has a Companion.
        return atk == null || atk.GetComponent<Companion>() == null;
    }

    /// <summary>Notes what the player drops with his own hand.</summary>
    [HarmonyPatch(typeof(ItemDrop), "OnPlayerDrop"), HarmonyPostfix]
    private static void PlayerDrop(ItemDrop __instance) { Manager.NoteDropped(__instance); }

    /// <summary>A companion is no enemy of players, tamed creatures or other companions.</summary>
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) }), HarmonyPostfix]
    private static void IsEnemy(Character a, Character b, ref bool __result)
    {
        // This postfix only clears hostility; it never makes two characters enemies.
        if (!__result || a == null || b == null) return;
        bool ac = a.GetComponent<Companion>() != null, bc = b.GetComponent<Companion>() != null;
        if (!ac && !bc) return;
        // When both sides are companions, b is checked, is found to be a companion, and the result
        // becomes false.
        Character other = ac ? b : a;
        if (other.IsPlayer() || other.IsTamed() || other.GetComponent<Companion>() != null)
            __result = false;
    }

}
