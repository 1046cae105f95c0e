using UnityEngine;

namespace Companions
{
    public class HarvestController : MonoBehaviour
    {
    }
}
