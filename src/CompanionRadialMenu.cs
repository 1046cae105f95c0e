using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The statics of the other version's radial order menu that other parts read. The menu itself
    /// is not in this build: its host exists, and it is never open.
    /// </summary>
    public class CompanionRadialMenu : MonoBehaviour
    {
        public static CompanionRadialMenu Instance { get; private set; }
        private CompanionSetup _for;

        public bool IsVisible { get; private set; }

        public static void EnsureInstance()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("HC_CompanionRadialMenu");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<CompanionRadialMenu>();
        }

        /// <summary>Nothing to warm: the menu's icons are not in this build.</summary>
        public static void WarmCache()
        {
        }

        public static bool IsOpenFor(CompanionSetup companion) => Instance != null && Instance.IsVisible && companion != null && Instance._for == companion;
    }
}
