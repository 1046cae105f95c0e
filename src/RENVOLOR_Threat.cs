/*
 * Decides whether companions should treat a foreign creature as a threat. AvoidChase opens a
 * 20-second ignore window for a target in deep water and makes the companion disengage.
 * IgnoredInWater and IsPassive honour that window only while the creature stands in water deeper
 * than 1 m. IsPassive drops the entry once it stops applying. IsAfterUs reports whether a creature
 * is targeting a player or a companion.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    // Threat rules for foreign creatures: passive ones are left alone, and a chase
    // that would take a companion into deep water is broken off for a while.
    public static class RENVOLOR_Threat
    {
        /// <summary>
        /// Maps creature instance ID to the Time.time until which it is ignored.
        /// </summary>
        private static readonly Dictionary<int, float> s_ignore = new Dictionary<int, float>();
        /// <summary>
        /// Limits the deep-water debug message to one every 5 seconds, shared by all companions.
        /// </summary>
        private static float s_nextLog;

        public static bool IgnoredInWater(Character c)
        {
            if (c == null) return false;
            float until;
            // The window must still be open and the creature still deeper than 1 m. The entry is
            // kept either way.
            return s_ignore.TryGetValue(c.GetInstanceID(), out until) && Time.time < until &&
                   RENVOLOR_Water.DepthAt(c.transform.position) > 1f;
        }

        public static bool IsPassive(Character c)
        {
            if (c == null) return false;
            try
            {
                string objectName = c.gameObject.name;
                if (objectName.StartsWith("Deer") || objectName.StartsWith("Hare") || objectName.StartsWith("Chicken"))
                {
                    return true;
                }
                BaseAI ai = c.GetBaseAI();
                float until;
                if (s_ignore.TryGetValue(c.GetInstanceID(), out until))
                {
                    bool hunting = ai != null && ai.GetTargetCreature() != null;
                    // An ignored creature that has picked a target is not passive, even inside its
                    // window.
                    if (Time.time < until && !hunting && RENVOLOR_Water.DepthAt(c.transform.position) > 1f)
                    {
                        return true;
                    }
                    // Any entry that fails the test is dropped. A creature that leaves the water
                    // or starts hunting loses its ignore before the 20 s run out.
                    s_ignore.Remove(c.GetInstanceID());
                }
                // Every creature with AnimalAI counts as passive, whatever it is doing.
                if (ai is AnimalAI)
                {
                    return true;
                }
                MonsterAI monster = ai as MonsterAI;
                if (ai != null && ai.GetTargetCreature() == null && !ai.IsAlerted())
                {
                    // Only while idle and unalerted: passive-aggressive monsters, ones that avoid
                    // land, and ones that flee when not alerted count as passive.
                    if (ai.m_passiveAggresive || (monster != null && (monster.m_avoidLand || monster.m_fleeIfNotAlerted)))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // Is this creature targeting a player or a companion?
        public static bool IsAfterUs(Character c)
        {
            if (c == null) return false;
            try
            {
                BaseAI ai = c.GetBaseAI();
                // A creature without BaseAI, or one whose check throws, is assumed hostile.
                if (ai == null) return true;
                Character target = ai.GetTargetCreature();
                if (target == null) return false;
                // With EngageOnNotice off, a creature that has a target but isn't alerted is
                // ignored. If the setting is absent, this check is skipped.
                if (ModConfig.EngageOnNotice != null && !ModConfig.EngageOnNotice.Value && !ai.IsAlerted())
                {
                    return false;
                }
                return target.IsPlayer() || target.GetComponent<CompanionSetup>() != null;
            }
            catch { return true; }
        }

        // True when the chase would take us into deep water and is dropped.
        public static bool AvoidChase(Character self, Character target)
        {
            if (self == null || target == null) return false;
            try
            {
                // A companion already swimming never breaks off a chase here.
                if (self.IsSwimming())
                {
                    return false;
                }
                if (!RENVOLOR_Water.WouldSwim(self, target.transform.position))
                {
                    return false;
                }
                BaseAI targetAI = target.GetBaseAI();
                bool engaged = targetAI != null && (targetAI.IsAlerted() || targetAI.GetTargetCreature() != null);
                Humanoid me = self as Humanoid;
                if (engaged && me != null && RENVOLOR_Crossbow.HasReadyRanged(me))
                {
                    // It can still be shot at from the shore.
                    return false;
                }
                // Within 3 m an engaged target is fought even in deep water.
                if (engaged && Vector3.Distance(self.transform.position, target.transform.position) < 3f)
                {
                    // Close enough that this is a fight.
                    return false;
                }
                if (s_ignore.Count > 200) s_ignore.Clear();
                // Example: at Time.time 100 the target is ignored until 120.
                s_ignore[target.GetInstanceID()] = Time.time + 20f;

                CompanionCombatAI combat = self.GetComponent<CompanionCombatAI>();
                if (combat != null)
                {
                    combat.Disengage();
                }
                if (CompanionsPlugin.Log != null && Time.time >= s_nextLog)
                {
                    s_nextLog = Time.time + 5f;
                    CompanionsPlugin.Log.LogDebug("[Combat] " + target.m_name + " is in deep water - leaving it");
                }
                return true;
            }
            catch { return false; }
        }
    }
}
