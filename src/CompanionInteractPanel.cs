using UnityEngine;

namespace Companions
{
    public class CompanionInteractPanel : MonoBehaviour
    {
    }
}
