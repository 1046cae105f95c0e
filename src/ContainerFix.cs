using HarmonyLib;

namespace Companions
{
    /// <summary>The container fix installed with the equip tracing.</summary>
    public static class ContainerFix
    {
        /// <summary>
        /// Nothing to install here: the size of a companion's grave is restored by the container
        /// patch that always runs (TombstoneContainerAwakePatch).
        /// </summary>
        public static void Install(Harmony harmony)
        {
        }
    }
}
