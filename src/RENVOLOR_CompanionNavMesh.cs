/*
 * Registers an extra pathfinding agent type, cloned from Humanoid with a 0.6 climb height, and
 * builds that agent's tiles itself: door colliders are dropped, and water layers are added as area
 * 3. SetupAgents_Patch runs first and sets Ready. BuildTile_Patch takes over only while Ready is
 * true, and a failure there clears Ready so the game's own builder handles later tiles. The
 * reflection fields s_build, s_tileId, s_center and s_data are filled by these patches and shared
 * between them. AgentOrHumanoid lets callers fall back to Humanoid whenever setup was skipped or
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Companions
{
    // Companions build their own copy of the route map: doors don't block, little steps up to 0.6 m are OK.
    internal static class RENVOLOR_CompanionNavMesh
    {
        /// <summary>
        /// Passed to AddAgent and GetSettings, and matched against the z component of a tile key in
        /// BuildTile_Patch.
        /// </summary>
        internal const Pathfinding.AgentType Agent = (Pathfinding.AgentType)40;
        /// <summary>
        /// True only after SetupAgents_Patch completed with the option on; cleared again if a tile
        /// build throws.
        /// </summary>
        internal static bool Ready;
        private static FieldInfo s_build, s_tileId, s_center, s_data;
        internal static Pathfinding.AgentType AgentOrHumanoid => Ready ? Agent : Pathfinding.AgentType.Humanoid;

        /// <summary>
        /// Private Pathfinding members are looked up once, when the class is first used.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_addAgent = AccessTools.Method(typeof(Pathfinding), "AddAgent");
        private static readonly System.Reflection.MethodInfo s_getSettings = AccessTools.Method(typeof(Pathfinding), "GetSettings");
        private static readonly FieldInfo s_layers = AccessTools.Field(typeof(Pathfinding), "m_layers");
        private static readonly FieldInfo s_waterLayers = AccessTools.Field(typeof(Pathfinding), "m_waterLayers");
        private static readonly FieldInfo s_tileSize = AccessTools.Field(typeof(Pathfinding), "m_tileSize");
        private static readonly FieldInfo s_buildOperation = AccessTools.Field(typeof(Pathfinding), "m_buildOperation");
        private static readonly FieldInfo s_buildTile = AccessTools.Field(typeof(Pathfinding), "m_buildTile");

        [HarmonyPatch(typeof(Pathfinding), "SetupAgents")]
        private static class SetupAgents_Patch
        {
            private static void Postfix(Pathfinding __instance)
            {
                // Reset first, so a disabled option or a failure below leaves the companion tile
                // path off.
                Ready = false;
                try
                {
                    // A missing config entry counts as enabled; only an explicit false skips
                    // setup.
                    if (ModConfig.CompanionNavMesh != null && !ModConfig.CompanionNavMesh.Value) return;

                    // copy the humanoid type's settings and allow little steps up
                    object humanoidSettings = s_getSettings.Invoke(__instance, new object[] { Pathfinding.AgentType.Humanoid });
                    object newAgent = s_addAgent.Invoke(__instance, new object[] { Agent, humanoidSettings });
                    s_build = AccessTools.Field(newAgent.GetType(), "m_build");
                    // NavMeshBuildSettings is a struct, so the edited copy must be written back
                    // with SetValue or the new climb height is lost.
                    NavMeshBuildSettings s = (NavMeshBuildSettings)s_build.GetValue(newAgent);
                    s.agentClimb = 0.6f;
                    s_build.SetValue(newAgent, s);
                    Ready = true;
                    CompanionsPlugin.Log?.LogInfo("[Move] Companion route map ready (doors don't block, steps up to 0.6 m)");
                }
                catch (Exception e)
                {
                    CompanionsPlugin.Log?.LogWarning("[Move] Couldn't set up the companion route map, using the normal one: " + e.Message);
                }
            }
        }

        // Build our tiles with doors removed.
        [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
        private static class BuildTile_Patch
        {
            private static bool Prefix(Pathfinding __instance, object tile)
            {
                if (!Ready || tile == null) return true;
                try
                {
                    // Tile field infos come from the first tile seen and are reused for every
                    // later tile.
                    if (s_tileId == null)
                    {
                        Type t = tile.GetType();
                        s_tileId = AccessTools.Field(t, "m_tile");
                        s_center = AccessTools.Field(t, "m_center");
                        s_data = AccessTools.Field(t, "m_data");
                    }
                    Vector3Int key = (Vector3Int)s_tileId.GetValue(tile);
                    // Tiles for other agent types go to the game's own BuildTile.
                    if (key.z != (int)Agent) return true;

                    Vector3 center = (Vector3)s_center.GetValue(tile);
                    float ts = (float)s_tileSize.GetValue(__instance);
                    int layers = ((LayerMask)s_layers.GetValue(__instance)).value;
                    int waterLayers = ((LayerMask)s_waterLayers.GetValue(__instance)).value;
                    object settings = s_getSettings.Invoke(__instance, new object[] { Agent });
                    NavMeshBuildSettings buildSettings = (NavMeshBuildSettings)s_build.GetValue(settings);

                    // Sources are gathered around the tile centre. The build bounds sit at the
                    // origin because they are relative to the NavMeshData, whose position is the
                    // tile centre. The height of 6000 spans the tile vertically.
                    Bounds includedBounds = new Bounds(center, new Vector3(ts, 6000f, ts));
                    Bounds navMeshBounds = new Bounds(Vector3.zero, new Vector3(ts, 6000f, ts));

                    List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
                    List<NavMeshBuildMarkup> markups = new List<NavMeshBuildMarkup>();
                    // Walkable geometry goes in area 0; the markups list stays empty, so no object
                    // overrides its area.
                    NavMeshBuilder.CollectSources(includedBounds, layers, NavMeshCollectGeometry.PhysicsColliders, 0, markups, sources);
                    // doors don't block
                    sources.RemoveAll(s => s.component != null && s.component.GetComponentInParent<Door>() != null);
                    // water sources, in area 3
                    List<NavMeshBuildSource> water = new List<NavMeshBuildSource>();
                    NavMeshBuilder.CollectSources(includedBounds, waterLayers, NavMeshCollectGeometry.PhysicsColliders, 3, markups, water);
                    sources.AddRange(water);

                    NavMeshData data = (NavMeshData)s_data.GetValue(tile);
                    // A tile built for the first time has no data. New data is created at the
                    // centre and stored on the tile, so later rebuilds update it in place.
                    if (data == null)
                    {
                        data = new NavMeshData();
                        data.position = center;
                        s_data.SetValue(tile, data);
                    }
                    // Stores the async operation and the tile in Pathfinding's build fields;
                    // returning false makes Harmony skip the original BuildTile.
                    s_buildOperation.SetValue(__instance, NavMeshBuilder.UpdateNavMeshDataAsync(data, buildSettings, sources, navMeshBounds));
                    s_buildTile.SetValue(__instance, tile);
                    return false;
                }
                catch (Exception e)
                {
                    // Any error turns the feature off for all later tiles, and this tile falls
                    // back to the original build.
                    Ready = false;
                    CompanionsPlugin.Log?.LogWarning("[Move] Companion route map failed, using the normal one: " + e.Message);
                    return true;
                }
            }
        }
    }
}
