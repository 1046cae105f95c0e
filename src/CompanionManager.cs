using UnityEngine;

namespace Companions
{
    public static class CompanionManager
    {
    }
}
