// Stand-in for UnityEngine.AI's navigation mesh: building collects the colliders as sources and finishes at once.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every operation here is complete from the start, unlike Unity's, which report progress until
    /// the work ends.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshBuildSettings
    {
        public float agentClimb;
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape;
        public Vector3 size;
        public Component component;
        public Object sourceObject;
        public int area;
    }

    public struct NavMeshBuildMarkup
    {
        public bool overrideArea, ignoreFromBuild;
        public int area;
        public Transform root;
    }

    public sealed class NavMeshData : Object
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Bounds sourceBounds { get; internal set; }
        internal int m_sourceCount;
    }

    public static class NavMeshBuilder
    {
        /// <summary>The enabled, non-trigger colliders on the mask's layers whose bounds meet the box, markups applied.</summary>
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
            List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            // The geometry argument is ignored, so colliders are gathered even for RenderMeshes,
            // where Unity collects rendered meshes.
            foreach (Collider c in Physics.OverlapBox(includedWorldBounds.center, includedWorldBounds.extents, Quaternion.identity, includedLayerMask, QueryTriggerInteraction.Ignore))
            {
                NavMeshBuildSource s = new NavMeshBuildSource
                {
                    shape = c is TerrainCollider ? NavMeshBuildSourceShape.Terrain : c is SphereCollider ? NavMeshBuildSourceShape.Sphere
                        : c is CapsuleCollider ? NavMeshBuildSourceShape.Capsule : c is MeshCollider ? NavMeshBuildSourceShape.Mesh : NavMeshBuildSourceShape.Box,
                    size = c.bounds.size, component = c, sourceObject = c, area = defaultArea
                };
                NavMeshBuildMarkup m = markups?.LastOrDefault(x => x.root != null && c.transform.IsChildOf(x.root)) ?? default;
                if (m.ignoreFromBuild) continue;
                if (m.overrideArea) s.area = m.area;
                results.Add(s);
            }
        }

        /// <summary>
        /// No mesh is baked here; only the bounds and source count are recorded, and the operation
        /// returned is already done.
        /// </summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.sourceBounds = localBounds;
            data.m_sourceCount = sources.Count;
            return new AsyncOperation();
        }
    }
}
