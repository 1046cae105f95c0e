using UnityEngine;

namespace Companions
{
    public class ConfigPanel : MonoBehaviour
    {
    }
}
