using UnityEngine;

namespace Companions
{
    /// <summary>The statics of the other version's ConfigPanel that other parts read; the panel itself is not in this build.</summary>
    public class ConfigPanel : MonoBehaviour
    {
        public static ConfigPanel Instance { get; private set; }
        public bool IsVisible { get; private set; }
    }
}
