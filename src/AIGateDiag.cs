using System;
using System.Collections;
using UnityEngine;

namespace Companions
{
    // ============================================================================
    // Logs the edges of a companion AI being held back by a gate: the first time
    // it is blocked (or blocked by a different gate), a heartbeat every 15 s while
    // it stays blocked, and the moment it resumes normal AI. Capped at 200 lines.
    // ============================================================================
    internal static class AIGateDiag
    {
        static int _logs;
        static readonly Hashtable _lastGate = new Hashtable();       // instance id -> gate name
        static readonly Hashtable _lastHeartbeat = new Hashtable();  // instance id -> Time.time of last line

        internal static void Report(Component aiComp, string gateOrNull)
        {
            try
            {
                if (aiComp == null) return;
                int id = aiComp.GetInstanceID();
                // Hashtable returns null for a missing key, so "never seen" and "currently
                // unblocked" read the same here.
                string previous = _lastGate[id] as string;

                if (gateOrNull == null)
                {
                    if (previous != null)
                    {
                        Log("[AIGate] \"" + aiComp.name + "\" resumed normal AI (was blocked by " + previous + ")");
                        _lastGate.Remove(id);
                        _lastHeartbeat.Remove(id);
                    }
                    return;
                }

                // A switch to a different gate logs as a fresh block and restarts the heartbeat
                // clock.
                if (previous == null || previous != gateOrNull)
                {
                    Log("[AIGate] \"" + aiComp.name + "\" blocked by " + gateOrNull);
                    _lastGate[id] = gateOrNull;
                    _lastHeartbeat[id] = Time.time;
                    return;
                }

                object stamp = _lastHeartbeat[id];
                // A missing stamp counts as time zero, so a heartbeat can fire once Time.time
                // reaches 15.
                float since = stamp == null ? 0f : (float)stamp;
                if (Time.time - since >= 15f)
                {
                    Log("[AIGate] \"" + aiComp.name + "\" still blocked by " + gateOrNull
                        + " (" + (Time.time - since).ToString("F0") + "s+)");
                    _lastHeartbeat[id] = Time.time;
                }
            }
            catch (Exception) { }
        }

        static void Log(string s)
        {
            // One cap shared by every companion and never reset. Past 200 lines, gate state is
            // still tracked but nothing more is printed.
            if (_logs >= 200) return;
            _logs++;
            CompanionsPlugin.Log?.LogInfo(s);
        }
    }
}
