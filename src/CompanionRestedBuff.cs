using UnityEngine;

namespace Companions
{
    public class CompanionRestedBuff : MonoBehaviour
    {
    }
}
