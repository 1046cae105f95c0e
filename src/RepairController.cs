using UnityEngine;

namespace Companions
{
    public class RepairController : MonoBehaviour
    {
    }
}
