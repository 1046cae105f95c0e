using UnityEngine;

namespace Companions
{
    public class CompanionStamina : MonoBehaviour
    {
    }
}
