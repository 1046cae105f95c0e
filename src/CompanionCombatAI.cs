using UnityEngine;

namespace Companions
{
    public class CompanionCombatAI : MonoBehaviour
    {
    }
}
