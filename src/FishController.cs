using UnityEngine;

namespace Companions
{
    public class FishController : MonoBehaviour
    {
    }
}
