using UnityEngine;

namespace Companions
{
    /// <summary>The statics of the other version's StarterCompanionPanel that other parts read; the panel itself is not in this build.</summary>
    public class StarterCompanionPanel : MonoBehaviour
    {
        public static StarterCompanionPanel Instance { get; private set; }
        public bool IsVisible { get; private set; }
    }
}
