/*
 * Records per world, in the local character's custom data, whether a starter companion was
 * spawned: MarkSpawned stores "1" under the key and ResetIfRequested removes it while the
 * ResetStarterFlag config entry is on. Both save the player profile at once so the change lasts.
 */
using System;
using UnityEngine;

namespace Companions
{
    internal static class StarterFix
    {
        internal static void ResetIfRequested()
        {
            try
            {
                if (ModConfig.ResetStarterFlag == null || !ModConfig.ResetStarterFlag.Value) return;
                var p = Player.m_localPlayer;
                string k = Key();
                if (p == null || k == null) return;
                p.m_customData.Remove(k);
                // The config flag is cleared only after the key is removed; with no player or
                // world yet it stays on for a later call.
                ModConfig.ResetStarterFlag.Value = false;
                if (Game.instance != null) Game.instance.SavePlayerProfile(false, false);
                Log("[CompanionManager] ResetStarterFlag: cleared the starter-companion flag for this world/character; the starter panel can show again.");
            }
            catch (Exception e) { Log("[CompanionManager] ResetStarterFlag failed: " + e.Message); }
        }

        internal static void MarkSpawned()
        {
            try
            {
                var p = Player.m_localPlayer;
                string k = Key();
                if (p == null || k == null) return;
                p.m_customData[k] = "1";
                if (Game.instance != null) Game.instance.SavePlayerProfile(false, false);
                Log("[CompanionManager] Starter companion spawned - marked this world as done for the character.");
            }
            catch (Exception e) { Log("[CompanionManager] MarkSpawned failed: " + e.Message); }
        }

        // Per world (world UID).
        static string Key()
        {
            var z = ZNet.instance;
            // Null before a ZNet instance exists, which makes both methods do nothing.
            return z == null ? null : string.Format("HC_StarterCompanion_{0}", z.GetWorldUID());
        }

        static void Log(string s) { CompanionsPlugin.Log?.LogInfo(s); }
    }
}
