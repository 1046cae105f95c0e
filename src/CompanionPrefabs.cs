using UnityEngine;

namespace Companions
{
    /// <summary>Registration of the other version's prefabs with the scene.</summary>
    public static class CompanionPrefabs
    {
        /// <summary>Makes the prefab known to the scene by name, so it can be built and loaded.</summary>
        public static void RegisterPrefab(GameObject prefab, ZNetScene zs)
        {
            if (prefab == null || zs == null || zs.GetPrefab(prefab.name) != null) return;
            zs.AddPrefab(prefab);
        }
    }
}
