using UnityEngine;

namespace Companions
{
    public static class ContainerFix
    {
    }
}
