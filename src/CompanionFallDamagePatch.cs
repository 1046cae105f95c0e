/*
 * Gives companions fall damage by pairing a prefix and a postfix on the ground-contact update. The
 * prefix skips players and characters without CompanionSetup. When the companion is grounded, it
 * passes the drop from the highest airborne altitude down to the current height through __state.
 * The postfix turns any drop over 4 m into a Fall hit. s_lastPos is keyed by instance ID and
 * shared by all companions; moving more than 6 m between two updates resets the altitude instead
 * of counting as a fall.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // Companions take fall damage like the player when we own their ZNetView:
    // 4 m of free drop, then scaling up to 100 damage at 20 m.
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact))]
    internal static class CompanionFallDamagePatch
    {
        /// <summary>safe drop height in m: 4 m plus up to 16 m scaled by health times share</summary>
        internal static float SafeDrop(Character c, float share)
        {
            if (c == null) return 4f;
            // Health 50 with share 1 gives 4 + 16 × 0.5 = 12 m; a product of 100 or more caps at
            // 20 m, and 0 or less gives 4 m.
            return 4f + 16f * Mathf.Clamp01(c.GetHealth() * share / 100f);
        }

        private static readonly AccessTools.FieldRef<Character, bool> s_groundContact =
            AccessTools.FieldRefAccess<Character, bool>("m_groundContact");
        private static readonly AccessTools.FieldRef<Character, float> s_maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        // last known position per instance, for teleport detection
        private static readonly System.Collections.Generic.Dictionary<int, Vector3> s_lastPos =
            new System.Collections.Generic.Dictionary<int, Vector3>();

        private static void Prefix(Character __instance, out float __state)
        {
            // Set before the try so every early return leaves a drop of 0, which the postfix
            // ignores.
            __state = 0f;
            try
            {
                if (__instance.IsPlayer()) return;
                if (__instance.GetComponent<CompanionSetup>() == null) return;
                int id = __instance.GetInstanceID();
                Vector3 p = __instance.transform.position;
                // teleport/spawn/load-restore otherwise counts as one fall down to the ground
                if (s_lastPos.TryGetValue(id, out Vector3 prev))
                {
                    // A squared distance of 36 means more than 6 m moved since the previous
                    // update.
                    if ((p - prev).sqrMagnitude > 36f)
                        s_maxAirAltitude(__instance) = p.y;
                }
                s_lastPos[id] = p;
                if (s_groundContact(__instance))
                {
                    float maxAir = s_maxAirAltitude(__instance);
                    __state = Mathf.Max(0f, maxAir - p.y);
                }
            }
            catch { }
        }

        private static void Postfix(Character __instance, float __state)
        {
            if (__state <= 4f) return;
            try
            {
                ZNetView nview = __instance.GetComponent<ZNetView>();
                // Only the peer owning the ZNetView applies the hit; dead or in-liquid companions
                // take none.
                if (nview == null || !nview.IsOwner() || __instance.IsDead() || __instance.InLiquid())
                    return;
                // A 12 m drop gives (12 − 4) / 16 × 100 = 50 damage; 20 m or more caps at 100.
                float damage = Mathf.Clamp01((__state - 4f) / 16f) * 100f;
                // Status effects may lower the value in place; a result of 0 or less skips the
                // hit.
                __instance.GetSEMan()?.ModifyFallDamage(damage, ref damage);
                if (damage <= 0f) return;
                HitData hit = new HitData();
                hit.m_damage.m_damage = damage;
                hit.m_point = __instance.transform.position;
                hit.m_dir = Vector3.up;
                hit.m_hitType = HitData.HitType.Fall;
                __instance.Damage(hit);
                CompanionsPlugin.Log.LogInfo(
                    $"[Move] \"{__instance.m_name}\" fell {__state:F1} m and took {damage:F0} fall damage");
            }
            catch { }
        }
    }
}
