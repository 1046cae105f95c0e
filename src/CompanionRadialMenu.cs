using UnityEngine;

namespace Companions
{
    public class CompanionRadialMenu : MonoBehaviour
    {
    }
}
