/*
 * Estimates and carries out a running jump across a gap for a character, with stamina handled by a
 * CompanionStamina component when present. Cost, CanAfford and HasSpare decide whether a jump is
 * affordable. Reach predicts horizontal distance from jump forces, run speed and gravity. Leap
 * then faces the character along the direction, sets its horizontal velocity and triggers the
 * jump.
 */
using HarmonyLib;
using UnityEngine;
namespace Companions
{
    // === Run-and-Jump gap-crossing ===
    public static class RENVOLOR_Jump
    {
        public static float Cost(Character c)
        {
            // A missing character gets a flat cost of 10.
            if (!c) return 10f;
            float s = c.m_jumpStaminaUsage;
            // Status effects may adjust the base cost in place; if the call throws, the unmodified
            // base value is used.
            try { c.GetSEMan().ModifyJumpStaminaUsage(s, ref s, true); } catch { }
            return s * Game.m_moveStaminaRate;
        }
        public static bool CanAfford(Character c)
        {
            if (!c) return false;
            var cs = c.GetComponent<CompanionStamina>();
            // CompanionStamina, when present, takes precedence over the character's own
            // HaveStamina check.
            if (cs) return cs.Stamina >= Cost(c);
            return c.HaveStamina(Cost(c));
        }
        // Jump only if stamina minus cost stays above share of max.
        public static bool HasSpare(Character c, float share)
        {
            if (!c) return false;
            var cs = c.GetComponent<CompanionStamina>();
            // Without CompanionStamina the share is ignored and only plain affordability is
            // checked.
            if (!cs) return CanAfford(c);
            return cs.Stamina >= Cost(c) + share * cs.MaxStamina;
        }
        public static float RunSpeed(Character c, Vector3 dir)
        {
            if (!c) return 6f;
            float s = c.m_runSpeed;
            try { c.GetSEMan().ApplyStatusEffectSpeedMods(ref s, dir); } catch { }
            Vector3 v = c.GetVelocity(); v.y = 0f;
            // Taking the larger value lets momentum the character already has count toward the
            // jump.
            return Mathf.Max(s, v.magnitude);
        }
        public static float Reach(Character c, Vector3 dir, float dy)
        {
            if (!c) return 2f;
            float jump = 0f;
            try { jump = c.GetSkillFactor(Skills.SkillType.Jump); } catch { }
            // A skill factor of 0.5 gives a multiplier of 1.2 on both upward and forward force.
            float jumpMul = 1f + jump * 0.4f;
            float up = c.m_jumpForce * jumpMul;
            float fwd = RunSpeed(c, dir) + c.m_jumpForceForward * jumpMul;
            if (!CanAfford(c)) { up *= c.m_jumpForceTiredFactor; fwd *= c.m_jumpForceTiredFactor; }
            // Gravity is clamped to at least 1 so the airtime division stays bounded.
            float g = Mathf.Max(1f, -Physics.gravity.y);
            // dy is the landing height relative to the takeoff point; a negative discriminant
            // means the arc's apex never reaches it, so reach is 0. With up 8, g 20 and dy 1: disc
            // 24, airtime about (8+4.9)/20 = 0.645 s.
            float disc = up * up - 2f * g * dy;
            if (disc < 0f) return 0f;
            float airtime = (up + Mathf.Sqrt(disc)) / g;
            // The 0.9 factor keeps the estimate 10% short of the ideal arc.
            return fwd * airtime * 0.9f;
        }
        public static void Leap(CompanionAI ai, Character c, Vector3 dir)
        {
            ai.transform.rotation = Quaternion.LookRotation(dir);
            c.SetRun(true);
            var rb = ai.GetComponent<Rigidbody>();
            float spd = RunSpeed(c, dir);
            if (rb != null)
            {
                // Vertical velocity is kept and only the horizontal part is overwritten.
                Vector3 v = rb.linearVelocity; v.x = dir.x * spd; v.z = dir.z * spd;
                rb.linearVelocity = v;
            }
            // The jump fires after velocity is set, so it starts with full run speed.
            c.Jump(false);
        }
    }
}
