using UnityEngine;

namespace Companions
{
    public class CompanionFood : MonoBehaviour
    {
    }
}
