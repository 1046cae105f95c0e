using UnityEngine;

namespace Companions
{
    public class CompanionTalk : MonoBehaviour
    {
    }
}
