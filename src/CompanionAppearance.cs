using UnityEngine;

namespace Companions
{
    public static class CompanionAppearance
    {
    }
}
