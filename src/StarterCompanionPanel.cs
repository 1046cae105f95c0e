using UnityEngine;

namespace Companions
{
    public class StarterCompanionPanel : MonoBehaviour
    {
    }
}
