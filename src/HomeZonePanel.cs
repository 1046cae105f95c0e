using UnityEngine;

namespace Companions
{
    /// <summary>The statics of the other version's HomeZonePanel that other parts read; the panel itself is not in this build.</summary>
    public class HomeZonePanel : MonoBehaviour
    {
        public static HomeZonePanel Instance { get; private set; }
        public bool IsVisible { get; private set; }
    }
}
