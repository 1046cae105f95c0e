using HarmonyLib;
using System.Collections.Generic;

namespace Companions
{
    // Sprint burst management, driven by the companion's own stamina.
    public static class RENVOLOR_Sprint
    {
        /// <summary>
        /// Caches per instance id whether a character is a companion, so most characters skip the
        /// component lookup on later calls.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, bool> s_isCompanion = new System.Collections.Generic.Dictionary<int, bool>();
        private static readonly System.Collections.Generic.Dictionary<int, bool> s_resting = new System.Collections.Generic.Dictionary<int, bool>();

        public static void Filter(Character c, ref bool run)
        {
            if (!run || c == null) return;
            try
            {
                int id = c.GetInstanceID();
                bool isComp;
                if (!s_isCompanion.TryGetValue(id, out isComp))
                {
                    isComp = c.GetComponent<CompanionSetup>() != null;
                    // The cache is cleared as a whole when it grows past 2000, since entries of
                    // destroyed characters are never removed one by one.
                    if (s_isCompanion.Count > 2000) s_isCompanion.Clear(); // ids never come back
                    s_isCompanion[id] = isComp;
                }
                if (!isComp) return;
                CompanionStamina st = c.GetComponent<CompanionStamina>();
                // Without stamina data the native run decision stands.
                if (st == null || st.MaxStamina <= 0f) return;
                float pct = st.Stamina / st.MaxStamina;
                CompanionAI ai = c.GetComponent<CompanionAI>();
                bool inCombat = ai != null && ai.IsInCombat;
                bool wasResting;
                s_resting.TryGetValue(id, out wasResting);

                // The resting flag gives hysteresis: rest starts at 50% (30% in combat) and ends
                // only at 90%, so he does not flicker between sprinting and walking.
                if (wasResting)
                {
                    // Resting ends at 90% stamina.
                    if (pct >= 0.9f) { s_resting[id] = false; return; }
                    // In combat he may keep sprinting above a 30% reserve while resting.
                    if (inCombat && pct > 0.3f) return;
                    // Only a request to run is ever turned off; a walk request is never turned
                    // into a run.
                    run = false; return;
                }
                // Rest starts at 50% out of combat and at 30% in combat.
                if (pct <= (inCombat ? 0.3f : 0.5f)) { s_resting[id] = true; run = false; }
            }
            catch { /* state unreadable -> leave the native decision untouched */ }
        }
    }

    [HarmonyPatch(typeof(Character), "SetRun")]
    public static class RENVOLOR_SprintBurst_Patch
    {
        /// <summary>
        /// Runs before the game applies the run flag, so clearing run here stops the sprint.
        /// </summary>
        static void Prefix(Character __instance, ref bool run)
        {
            RENVOLOR_Sprint.Filter(__instance, ref run);
        }
    }
}
