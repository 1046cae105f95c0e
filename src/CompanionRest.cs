using UnityEngine;

namespace Companions
{
    public class CompanionRest : MonoBehaviour
    {
    }
}
