using UnityEngine;

namespace Companions
{
    public class FarmController : MonoBehaviour
    {
    }
}
