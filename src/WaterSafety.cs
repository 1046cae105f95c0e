/*
 * Steers a swimming companion toward land once its stamina runs low. Tick reads the character from
 * BaseAI by reflection and keeps three tables keyed by the character's instance ID: the chosen
 * shore point, the last search time and the seek start time. It returns true on ticks where it
 * moved the companion itself. A seek starts only when stamina is at or below the threshold, then
 * carries on without further stamina checks until the companion stops swimming or 25 s have
 * passed. Active lets other code ask whether a seek is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Companions
{
    internal static class WaterSafety
    {
        /// <summary>
        /// Maps a character instance ID to its boxed Vector3 shore point. A key in this table is
        /// what marks a seek as running.
        /// </summary>
        private static Hashtable _shoreTarget = new Hashtable();
        /// <summary>
        /// Instance ID to the Time.time of the last successful shore search.
        /// </summary>
        private static Hashtable _shoreRefresh = new Hashtable();
        private static Hashtable _shoreStartTime = new Hashtable();
        private const float MaxSeekSeconds = 25f; // safety: never auto-run forever toward shore

        /// <summary>
        /// Reflection handles are cached on first use; the stamina handles come from the first
        /// CompanionStamina type seen.
        /// </summary>
        private static FieldInfo _characterField;
        private static PropertyInfo _staminaProp;
        private static PropertyInfo _maxStaminaProp;
        /// <summary>
        /// Number of messages Log has written; logging stops at 60.
        /// </summary>
        private static int _logs;

        internal static bool Active(UnityEngine.Component c)
        {
            Character ch = c != null ? c.GetComponent<Character>() : null;
            return ch != null && _shoreTarget.ContainsKey(ch.GetInstanceID());
        }

        internal static bool Tick(BaseAI ai, float dt)
        {
            try
            {
                if (ai == null) return false;
                if (_characterField == null)
                    _characterField = typeof(BaseAI).GetField("m_character",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                Character ch = _characterField != null ? (Character)_characterField.GetValue(ai) : null;
                if (ch == null) return false;
                int id = ch.GetInstanceID();

                // Stale-seek timeout - if already seeking for too long, the shore is out of
                // reach (or something else is wrong): stop overriding forever.
                {
                    if (_shoreTarget.ContainsKey(id))
                    {
                        // A missing start time counts as now, so that entry can't time out on this
                        // tick.
                        float startT = _shoreStartTime.ContainsKey(id) ? (float)_shoreStartTime[id] : Time.time;
                        if (Time.time - startT > MaxSeekSeconds)
                        {
                            // All three entries are cleared together. If the companion is still
                            // swimming with low stamina, the next tick starts a fresh seek with a
                            // new 25 s window.
                            _shoreTarget.Remove(id); _shoreRefresh.Remove(id); _shoreStartTime.Remove(id);
                            Log("[WaterSafety] giving up on shore-seeking after " + MaxSeekSeconds + "s (safety timeout) - resuming normal behavior.");
                            return false;
                        }
                    }
                }

                // Leaving the water ends any seek and hands control back.
                if (!ch.IsSwimming())
                {
                    if (_shoreTarget.ContainsKey(id))
                    {
                        _shoreTarget.Remove(id);
                        _shoreRefresh.Remove(id);
                        _shoreStartTime.Remove(id);
                    }
                    return false;
                }

                bool seeking = _shoreTarget.ContainsKey(id);
                // Stamina is checked only to start a seek. Once seeking, the companion keeps
                // heading for shore even if its stamina recovers.
                if (!seeking)
                {
                    // generic component lookup by name - avoids a hard type dependency
                    Component stamComp = ch.GetComponent("CompanionStamina");
                    // Without a CompanionStamina component there is nothing to measure, so no seek
                    // starts.
                    if (stamComp == null) return false;
                    // A value equal to the threshold still starts a seek. For example, 25 of 100
                    // stamina is 0.25, which is not greater than the default 0.25, so the search
                    // runs.
                    if (StaminaPct(stamComp) > ThresholdPct()) return false;
                }

                Vector3 myPos = ch.transform.position;
                // 999 stands for never searched and forces a search. After that, the shore point
                // is searched again every 3 s while seeking.
                float sinceRefresh = _shoreRefresh.ContainsKey(id) ? Time.time - (float)_shoreRefresh[id] : 999f;
                if (!seeking || sinceRefresh > 3f)
                {
                    float waterLevel = ch.GetLiquidLevel();
                    Vector3 shorePoint;
                    if (TryFindShore(myPos, waterLevel, out shorePoint))
                    {
                        _shoreTarget[id] = shorePoint;
                        _shoreRefresh[id] = Time.time;
                        if (!seeking)
                        {
                            _shoreStartTime[id] = Time.time;
                            Log("[WaterSafety] stamina low while swimming - heading for the nearest shore.");
                        }
                    }
                    else if (!seeking)
                    {
                        Log("[WaterSafety] stamina low while swimming, but no nearby shore found yet.");
                        return false;
                    }
                }

                if (!_shoreTarget.ContainsKey(id)) return false;

                Vector3 dest = (Vector3)_shoreTarget[id];
                // Only CompanionAI can be driven. Other AI types return false while their shore
                // entry stays in place.
                CompanionAI comp = ai as CompanionAI;
                if (comp == null) return false;
                RENVOLOR_Mover.Go(comp, dt, dest, 1f, true, "Shore");
                // True tells the caller that this tick's movement was taken over.
                return true;
            }
            catch (Exception e)
            {
                Log("[WaterSafety] error: " + e.Message);
                return false;
            }
        }

        // Delegates to the shared low-stamina chase check.
        internal static bool ShouldAvoidChase(Character self, Character target)
        {
            return RENVOLOR_Threat.AvoidChase(self, target);
        }

        private static void Log(string s)
        {
            if (_logs >= 60) return;
            _logs++;
            CompanionsPlugin.Log?.LogInfo(s);
        }

        private static float ThresholdPct()
        {
            try { if (ModConfig.WaterStaminaFleeThreshold != null) return ModConfig.WaterStaminaFleeThreshold.Value; }
            catch (Exception) { }
            return 0.25f;
        }

        /// <summary>
        /// Returns Stamina divided by MaxStamina. It returns 1, read as full stamina, when either
        /// property is missing or the maximum is not positive, which keeps a seek from starting.
        /// </summary>
        private static float StaminaPct(Component stamComp)
        {
            Type t = stamComp.GetType();
            if (_staminaProp == null) _staminaProp = t.GetProperty("Stamina",
                BindingFlags.Public | BindingFlags.Instance);
            if (_maxStaminaProp == null) _maxStaminaProp = t.GetProperty("MaxStamina",
                BindingFlags.Public | BindingFlags.Instance);
            if (_staminaProp == null || _maxStaminaProp == null) return 1f;
            float stamina = (float)_staminaProp.GetValue(stamComp, null);
            float maxStamina = (float)_maxStaminaProp.GetValue(stamComp, null);
            if (maxStamina <= 0f) return 1f;
            return stamina / maxStamina;
        }

        /// <summary>
        /// Searches rings of 10, 20 and so on up to 50 m, each with 10 directions 36° apart. It
        /// returns the first ring that holds ground no more than 0.3 m below the water level, with
        /// y set to that ground height.
        /// </summary>
        private static bool TryFindShore(Vector3 from, float waterLevel, out Vector3 shore)
        {
            ZoneSystem zs = ZoneSystem.instance;
            shore = from;
            // With no ZoneSystem instance no shore can be found, and shore stays at the start
            // position.
            if (zs == null) return false;
            for (int ring = 1; ring <= 5; ring++)
            {
                float r = ring * 10f;
                int dirs = 10;
                float best = float.MaxValue;
                Vector3 bestPoint = from;
                bool found = false;
                for (int k = 0; k < dirs; k++)
                {
                    float ang = (360f / dirs) * k * Mathf.Deg2Rad;
                    Vector3 cand = from + new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r);
                    float gh;
                    if (!zs.GetGroundHeight(cand, out gh)) continue;
                    if (gh < waterLevel - 0.3f) continue;
                    // Each candidate is offset by r horizontally, so distances within one ring
                    // differ only by rounding.
                    float d = Vector3.Distance(from, cand);
                    if (d < best) { best = d; bestPoint = cand; bestPoint.y = gh; found = true; }
                }
                if (found) { shore = bestPoint; return true; }
            }
            return false;
        }
    }
}
