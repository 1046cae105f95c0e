using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    // Water helpers: Floating.GetWaterLevel gives the water surface at a point, the
    // ground comes from a raycast (or the zone's ground height), and the difference
    // is the depth used to decide whether a companion would have to swim.
    public static class RENVOLOR_Water
    {
        private static WaterVolume s_waterVolume;
        private static int s_mask = -1;

        private static int Mask()
        {
            // The mask is built on first use and kept; -1 marks it as not yet built.
            if (s_mask == -1) s_mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
            return s_mask;
        }

        public static float WaterLevel(Vector3 p)
        {
            // Any failure reads as -10000, which callers treat as no water.
            try { return Floating.GetWaterLevel(p, ref s_waterVolume); } catch { return -10000f; }
        }

        public static float GroundAt(Vector3 p)
        {
            RaycastHit h;
            // The ray starts 1.5 m above the point so ground slightly above it is still hit, and
            // reaches 60 m down.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out h, 60f, Mask())) return h.point.y;
            float g;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out g)) return g;
            // With neither a hit nor a zone height, the point itself is taken as ground, so depth
            // is measured from there.
            return p.y;
        }

        // Swim depth minus 0.4 m, never below 0.3 m.
        public static float SwimLimit(Character c)
        {
            // A null character gets a swim depth of 2, so the limit is 1.6 m; a swim depth of 0.5
            // would give 0.1, raised to 0.3.
            return Mathf.Max(0.3f, (c != null ? c.m_swimDepth : 2f) - 0.4f);
        }

        // Would standing at this point mean swimming?
        public static bool WouldSwim(Character c, Vector3 p)
        {
            return DepthAt(p) > SwimLimit(c);
        }

        public static float DepthAt(Vector3 p)
        {
            float ground = GroundAt(p);
            // Water is sampled 0.3 m above the ground so the query sits inside any water there,
            // not above it.
            float level = WaterLevel(new Vector3(p.x, ground + 0.3f, p.z));
            // Below -1000 means the fallback value from WaterLevel; the point itself is tried
            // next, then depth counts as zero.
            if (level < -1000f) level = WaterLevel(p);
            if (level < -1000f) return 0f;
            return Mathf.Max(0f, level - ground);
        }

        // Stamina spent swimming the given meters at the character's swim speed.
        public static float SwimStamina(Character c, float meters)
        {
            // Swim speeds of 0.1 or less fall back to 2, which also keeps the division away from
            // zero.
            float spd = (c != null && c.m_swimSpeed > 0.1f) ? c.m_swimSpeed : 2f;
            float drain = ModConfig.StaminaSwimDrain != null ? ModConfig.StaminaSwimDrain.Value : 10f;
            // For example 10 m at 2 m/s with drain 10 costs 50 stamina.
            return meters / spd * drain;
        }

        // Meters of swimming along a path, sampled once per meter.
        public static float SwimMeters(Character c, Vector3 pos, List<Vector3> path, float maxLen)
        {
            float limit = SwimLimit(c);
            float result = 0f, len = 0f;
            Vector3 last = pos;
            for (int i = 0; i < path.Count && len < maxLen; i++)
            {
                Vector3 seg = path[i] - last;
                float flatLen = new Vector2(seg.x, seg.z).magnitude;
                // The sample count caps the length, so a segment shorter than 0.5 m adds nothing
                // and maxLen is checked per sample.
                for (float d = 0.5f; d < flatLen && len < maxLen; d++, len++)
                {
                    if (DepthAt(last + seg * (d / flatLen)) > limit) result++;
                }
                last = path[i];
            }
            return result;
        }

        // How far along the path the swimming starts, looking at most 30 m ahead.
        public static float DistToWater(Character c, Vector3 pos, List<Vector3> path)
        {
            float limit = SwimLimit(c), len = 0f;
            Vector3 last = pos;
            for (int i = 0; i < path.Count && len < 30f; i++)
            {
                Vector3 seg = path[i] - last;
                float flatLen = new Vector2(seg.x, seg.z).magnitude;
                for (float d = 0.5f; d < flatLen && len < 30f; d++, len++)
                {
                    if (DepthAt(last + seg * (d / flatLen)) > limit) return len;
                }
                last = path[i];
            }
            return 999f;
        }

        // Does the straight line cross deep water?
        public static bool SwimOnLine(Character c, Vector3 a, Vector3 b, float maxLen)
        {
            float limit = SwimLimit(c);
            Vector3 seg = b - a;
            // Only the first maxLen meters of the line are sampled, every 1.5 m, with height
            // interpolated along it.
            float flatLen = Mathf.Min(new Vector2(seg.x, seg.z).magnitude, maxLen);
            // A line shorter than 0.5 m checks just the end point.
            if (flatLen < 0.5f) return DepthAt(b) > limit;
            Vector3 dir = new Vector3(seg.x, 0f, seg.z).normalized;
            for (float d = 0.5f; d <= flatLen; d += 1.5f)
            {
                if (DepthAt(a + dir * d + Vector3.up * (seg.y * d / flatLen)) > limit) return true;
            }
            // The end point is always checked, since stepping by 1.5 m can stop short of it.
            return DepthAt(b) > limit;
        }

        /// <summary>
        /// Keyed by GameObject instance id: the time of the last check and its answer.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<float, bool>> s_agent = new Dictionary<int, KeyValuePair<float, bool>>();

        // With low stamina, a companion that would have to swim towards its follow
        // target gets the water-avoiding agent. The answer is cached for a second.
        public static void ApplyAgent(CompanionAI ai, bool lowStamina)
        {
            bool water = false;
            try
            {
                Character ch = ai.GetComponent<Character>();
                GameObject follow = ai.GetFollowTarget();
                if (lowStamina && ch != null && !ch.IsSwimming() && follow != null)
                {
                    int key = ai.gameObject.GetInstanceID();
                    KeyValuePair<float, bool> prev;
                    if (s_agent.TryGetValue(key, out prev) && Time.time - prev.Key < 1f)
                    {
                        water = prev.Value;
                    }
                    else
                    {
                        water = SwimOnLine(ch, ai.transform.position, follow.transform.position, 40f);
                        s_agent[key] = new KeyValuePair<float, bool>(Time.time, water);
                    }
                }
            }
            catch { water = false; }

            // Both fields are always written, so a companion returns to the normal agent once
            // stamina recovers or the target is gone.
            ai.m_avoidWater = water;
            ai.m_pathAgentType = water ? Pathfinding.AgentType.HumanoidAvoidWater : Pathfinding.AgentType.Humanoid;
        }
    }
}
