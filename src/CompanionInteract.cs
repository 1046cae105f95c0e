using UnityEngine;

namespace Companions
{
    public class CompanionInteract : MonoBehaviour
    {
    }
}
