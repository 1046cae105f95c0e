using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The other version's manager: where companions appear, and each frame the global ticks
    /// (tool keeping, roster, respawns, and each companion's return to its owner).
    /// </summary>
    public class CompanionManager : MonoBehaviour
    {
        public static CompanionManager Instance { get; private set; }

        internal static void EnsureInstance()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("HC_CompanionManager");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<CompanionManager>();
        }

        private void Update()
        {
            RENVOLOR_ToolKeeper.Tick();
            RENVOLOR_Roster.Tick();
            RENVOLOR_RespawnTracker.Tick();
            foreach (CompanionSetup cs in CompanionSetup.AllCompanions) ReturnLogic.Tick(cs);
        }

        /// <summary>A free spot on the ground within <paramref name="radius"/> of a point (out of water when it can).</summary>
        public static Vector3 FindSpawnPosition(Vector3 center, float radius)
        {
            for (int i = 0; i < 20; i++)
            {
                Vector2 r = Random.insideUnitCircle * radius;
                Vector3 p = center + new Vector3(r.x, 0f, r.y);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h)) p.y = h;
                if (RENVOLOR_Water.DepthAt(p) <= 0.5f) return p;
            }
            return center;
        }

        /// <summary>Where new characters start in this world.</summary>
        public static Vector3 GetWorldSpawnPoint()
        {
            Vector3 pos = Vector3.zero;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out pos) ? pos : Vector3.zero;
        }

        /// <summary>
        /// The starter companion's fallback, run once a second: the one-shot request to offer the
        /// starter again. Offering it is the starter panel's, which is not in this build.
        /// </summary>
        public static void RENVOLOR_StarterFallbackTick() => StarterFix.ResetIfRequested();

        /// <summary>After the owner spawns, every companion that follows is pointed at them again.</summary>
        public static void RestoreFollowTargets()
        {
            foreach (CompanionSetup cs in CompanionSetup.AllCompanions) cs.RestoreFollowTarget();
        }
    }

    /// <summary>
    /// When the scene wakes, the other version's parts start: Odin's Shrine is registered, the HUD
    /// panel and the manager that runs the global ticks are created.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CompanionManagerSceneAwakePatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            RENVOLOR_Shrine.Init(__instance);
            CompanionHudPanel.EnsureInstance();
            CompanionManager.EnsureInstance();
        }
    }
}
