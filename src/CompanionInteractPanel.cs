using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The statics of the other version's companion panel that other parts read. The panel itself
    /// is not in this build: its host exists, and it is never open.
    /// </summary>
    public class CompanionInteractPanel : MonoBehaviour
    {
        public static CompanionInteractPanel Instance { get; private set; }
        private CompanionSetup _for;

        public bool IsVisible { get; private set; }
        public bool IsNameInputFocused { get; private set; }

        public static void EnsureInstance()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("HC_CompanionInteractPanel");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<CompanionInteractPanel>();
        }

        /// <summary>Whether the panel is open on this companion.</summary>
        public static bool IsOpenFor(CompanionSetup companion) => Instance != null && Instance.IsVisible && companion != null && Instance._for == companion;

        public void SaveAndDeselectName() => IsNameInputFocused = false;
    }
}
