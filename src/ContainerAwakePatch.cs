using System.Reflection;
using HarmonyLib;

namespace Companions
{
    /// <summary>The inventory's size fields, which a companion's grave sets back to its companion's bag size.</summary>
    public static class ContainerAwakePatch
    {
        internal static readonly FieldInfo _invWidthField = AccessTools.Field(typeof(Inventory), "m_width");
        internal static readonly FieldInfo _invHeightField = AccessTools.Field(typeof(Inventory), "m_height");
    }
}
