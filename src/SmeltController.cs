using UnityEngine;

namespace Companions
{
    public class SmeltController : MonoBehaviour
    {
    }
}
