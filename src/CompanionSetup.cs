using UnityEngine;

namespace Companions
{
    public partial class CompanionSetup : MonoBehaviour
    {
    }
}
