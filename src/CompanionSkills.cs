using UnityEngine;

namespace Companions
{
    public class CompanionSkills : MonoBehaviour
    {
    }
}
