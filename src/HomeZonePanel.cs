using UnityEngine;

namespace Companions
{
    public class HomeZonePanel : MonoBehaviour
    {
    }
}
