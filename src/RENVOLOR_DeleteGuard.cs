/*
 * Decides whether a companion GameObject may be deleted. With protection on, a living companion
 * that is not flagged despawning, dying or stale is refused. A warning naming the caller is logged
 * at most once every 5 seconds.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    public static class RENVOLOR_DeleteGuard
    {
        private static float s_lastLog;

        internal static bool Allow(GameObject go)
        {
            if (go == null || ModConfig.ProtectCompanions == null || !ModConfig.ProtectCompanions.Value)
                return true;

            CompanionSetup cs = go.GetComponent<CompanionSetup>();
            if (cs == null || cs._renvolorDespawning || cs._renvolorDying || cs._renvolorStale)
                return true;

            Character ch = go.GetComponent<Character>();
            if (ch == null || ch.GetHealth() <= 0f)
                return true;

            if (Time.time - s_lastLog >= 5f)
            {
                s_lastLog = Time.time;
                string who = ch.m_name;
                // Skipping two frames drops Allow and its direct caller. The trace is flattened to
                // one line and cut to 600 characters.
                string trace = new StackTrace(2, false).ToString().Replace('\n', ' ');
                if (trace.Length > 600) trace = trace.Substring(0, 600);
                CompanionsPlugin.Log.LogWarning($"[Protect] Blocked another mod from deleting companion \"{who}\" (turn off General > ProtectCompanions to allow this). Called from: {trace}");
            }
            return false;
        }
    }
}
