/*
 * Carries out companion operations that a peer requests. HandleRequest checks the prefab name,
 * turns the sender into a CompanionRequester through CompanionsPeers, and can override its pose
 * from the origin package. It then routes to Summon, Check, Unsummon, Keep or DeathDrop. Each of
 * these works on the ZDOs that CompanionsTracker reports as owned and writes any reply into data.
 * When nothing exists, Summon answers SpawnLocal, and SpawnLocal then runs on the owner's side: it
 * reuses a loaded companion or creates a new one. SpawnLocal, DestroyLoaded and KeepLoaded share
 * the static LoadedBuffer, which each leaves empty on return, so their calls must not overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Companions
{
    internal static class CompanionsLifecycle
    {
        /// <summary>
        /// Offset handed to GetArrivalPosition both when spawning or reusing locally and when
        /// moving a remote companion for Summon.
        /// </summary>
        private static readonly Vector3 SummonOffset = new Vector3(1.25f, 0f, 0.75f);

        /// <summary>
        /// Scratch list filled by CompanionsState.CollectLoaded and emptied by each method that
        /// fills it.
        /// </summary>
        private static readonly List<ZNetView> LoadedBuffer = new List<ZNetView>();

        /// <summary>
        /// An unknown non-empty name fails with Invalid before the sender is resolved. An empty
        /// name is rejected only for Summon, Unsummon and Keep; for Check and the default path the
        /// definition stays null. Check treats a null definition as a request to leave out kept
        /// companions.
        /// </summary>
        internal static CompanionStatus HandleRequest(long sender, CompanionOp op, string prefabName, bool option, ZPackage origin, ZPackage data)
        {
            CompanionDefinition definition = null;
            if (prefabName.Length > 0)
            {
                definition = CompanionsRegistry.ForCompanion(prefabName);
                if (definition == null)
                {
                    return CompanionStatus.Invalid;
                }
            }
            else if (op == CompanionOp.Summon || op == CompanionOp.Unsummon || op == CompanionOp.Keep)
            {
                return CompanionStatus.Invalid;
            }

            // NotReady covers two cases: the tracker index is not built yet, or the sender cannot
            // be resolved from the local player, the peer's character or the cache.
            if (!CompanionsTracker.IndexReady || !CompanionsPeers.TryResolve(sender, out CompanionRequester requester))
            {
                return CompanionStatus.NotReady;
            }

            // The origin layout is a bool flag followed by a Vector3 and a yaw float. With the
            // flag set, At gives the requester a real pose, which replaces a cached position that
            // has HasPosition false.
            if (origin != null && origin.Size() > 0 && origin.ReadBool())
            {
                requester = requester.At(origin.ReadVector3(), origin.ReadSingle());
            }

            switch (op)
            {
                case CompanionOp.Summon:
                    return Summon(requester, definition, option, data);
                case CompanionOp.Check:
                    return Check(requester, definition, data);
                case CompanionOp.Unsummon:
                    return Unsummon(requester, definition, option);
                case CompanionOp.Keep:
                    return Keep(requester, definition);
                // Any other operation value is handled as a death drop, and the definition is
                // ignored.
                default:
                    return DeathDrop(requester);
            }
        }

        /// <summary>
        /// Spawns or recalls a companion for a local owner. If CollectLoaded finds one already
        /// loaded, only the first is used: an overweight one is left where it is, and otherwise
        /// ownership is taken and the companion is moved with Follow and Summon. If none is loaded,
        /// the prefab is instantiated. The platform must not be null; an empty one is replaced by
        /// the owner's own platform id before MarkOwned.
        /// </summary>
        internal static void SpawnLocal(Player owner, CompanionDefinition definition, string platform)
        {
            if (owner == null || definition == null || ZNetScene.instance == null)
            {
                return;
            }

            // Only the owner's yaw is copied, so the companion stays upright even if the owner's
            // rotation is tilted.
            Quaternion rotation = Quaternion.Euler(0f, owner.transform.rotation.eulerAngles.y, 0f);
            Vector3 position = CompanionsFlight.GetArrivalPosition(owner, SummonOffset);

            CompanionsState.CollectLoaded(owner, definition, LoadedBuffer);
            if (LoadedBuffer.Count > 0)
            {
                ZNetView companion = LoadedBuffer[0];
                // The buffer is cleared before the overweight early return so it never keeps a
                // stale view.
                LoadedBuffer.Clear();
                if (CompanionWeight.IsOverweight(companion.GetZDO()))
                {
                    return;
                }

                if (!companion.IsOwner())
                {
                    companion.ClaimOwnership();
                }

                CompanionsNetwork.MoveLocal(companion, position, rotation, CompanionMove.Follow | CompanionMove.Summon, owner.GetPlayerName(), true);
                CompanionsAssets.SpawnBirthEffect(position, definition);
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(definition.CompanionPrefab);
            if (prefab == null)
            {
                return;
            }

            // Reached only when no loaded companion exists and the prefab resolves; a missing
            // prefab spawns nothing and plays no effect.
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (platform.Length == 0)
            {
                platform = CompanionsState.GetPlatformId(owner);
            }

            CompanionsState.MarkOwned(spawned, owner, platform);
            ZNetView view = spawned.GetComponent<ZNetView>();
            // The new ZDO is passed to the tracker only when the view is valid; the birth effect
            // plays either way.
            if (view != null && view.IsValid())
            {
                CompanionsTracker.Observe(view.GetZDO());
            }

            Character character = spawned.GetComponent<Character>();
            if (character != null)
            {
                CompanionsFlight.FollowOwner(character, owner, false);
            }

            CompanionsAssets.SpawnBirthEffect(position, definition);
        }

        /// <summary>
        /// Destroys every loaded companion of this owner and definition locally, forwarding
        /// discardItems to each destroy.
        /// </summary>
        internal static void DestroyLoaded(Player owner, CompanionDefinition definition, bool discardItems)
        {
            if (owner == null || definition == null)
            {
                return;
            }

            CompanionsState.CollectLoaded(owner, definition, LoadedBuffer);
            for (int i = 0; i < LoadedBuffer.Count; i++)
            {
                CompanionsNetwork.DestroyLocal(LoadedBuffer[i], discardItems);
            }

            LoadedBuffer.Clear();
        }

        /// <summary>
        /// Sets KeptKey on each loaded companion of this owner and definition, claiming ownership
        /// before the write. Kept companions are later left out by Check when the definition is
        /// null and never count as already near in Summon.
        /// </summary>
        internal static void KeepLoaded(Player owner, CompanionDefinition definition)
        {
            if (owner == null || definition == null)
            {
                return;
            }

            CompanionsState.CollectLoaded(owner, definition, LoadedBuffer);
            for (int i = 0; i < LoadedBuffer.Count; i++)
            {
                ZNetView view = LoadedBuffer[i];
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }

                view.GetZDO().Set(CompanionsState.KeptKey, true);
            }

            LoadedBuffer.Clear();
        }

        /// <summary>
        /// Cycles through four points 1.5 units away: +X, -X, +Z, -Z. For example, index 5 gives 5
        /// % 4 = 1, which is (-1.5, 0, 0). A negative index gives a negative remainder in C#, such
        /// as -1 % 4 = -1, and so falls to the default (0, 0, -1.5).
        /// </summary>
        internal static Vector3 GetTeleportOffset(int index)
        {
            switch (index % 4)
            {
                case 0:
                    return new Vector3(1.5f, 0f, 0f);
                case 1:
                    return new Vector3(-1.5f, 0f, 0f);
                case 2:
                    return new Vector3(0f, 0f, 1.5f);
                default:
                    return new Vector3(0f, 0f, -1.5f);
            }
        }

        /// <summary>
        /// With followersOnly set, only following or waiting companions are considered, and having
        /// none gives NotFound instead of a spawn. With no owned companion at all, a reservation is
        /// attempted: Busy if it fails, and otherwise the requester's platform is written and
        /// SpawnLocal tells the caller to spawn. Otherwise the closest companion is handled.
        /// </summary>
        private static CompanionStatus Summon(CompanionRequester requester, CompanionDefinition definition, bool followersOnly, ZPackage data)
        {
            // A requester resolved only from the peer cache, with no origin pose, has no real
            // position to summon to.
            if (!requester.HasPosition)
            {
                return CompanionStatus.NotReady;
            }

            List<ZDO> owned = CompanionsTracker.GetOwned(requester.PlayerId, requester.Platform, definition);
            if (followersOnly)
            {
                owned.RemoveAll(zdo => !CompanionsCatchUp.IsFollowing(zdo) && !CompanionsCatchUp.IsWaiting(zdo));
            }

            if (owned.Count == 0)
            {
                if (followersOnly)
                {
                    return CompanionStatus.NotFound;
                }

                if (!CompanionsTracker.TryReserve(requester.PlayerId, definition))
                {
                    return CompanionStatus.Busy;
                }

                data.Write(requester.Platform);
                return CompanionStatus.SpawnLocal;
            }

            ZDO companion = FindClosest(owned, requester.Position);
            // An overweight companion is reported as Ok but is never moved.
            if (CompanionWeight.IsOverweight(companion))
            {
                return CompanionStatus.Ok;
            }

            // A companion flagged to wait outside dungeons reports Waiting while the requester
            // stands inside an interior.
            if (companion.GetBool(CompanionsFlight.DungeonWaitKey) && Character.InInterior(requester.Position))
            {
                return CompanionStatus.Waiting;
            }

            // A companion that is already following close by is only claimed in place, with no
            // move and no position written.
            if (IsAlreadyNear(companion, requester.Position))
            {
                CompanionsNetwork.ClaimIdle(companion, requester);
                return CompanionStatus.Ok;
            }

            Vector3 position = CompanionsFlight.GetArrivalPosition(requester.Position, SummonOffset);
            Quaternion rotation = Quaternion.Euler(0f, requester.Yaw, 0f);
            bool moved = CompanionsNetwork.MoveCompanion(
                companion,
                requester,
                position,
                rotation,
                CompanionMove.Follow | CompanionMove.Summon);

            // The arrival position is written even when MoveCompanion returns false; Moved and
            // Updated tell the two results apart.
            data.Write(position);
            return moved ? CompanionStatus.Moved : CompanionStatus.Updated;
        }

        /// <summary>
        /// The reply is the companion count followed, for each companion, by its prefab hash and a
        /// has-items flag. For example, two companions where only the second holds items write 2,
        /// hashA, false, hashB, true and return Items. An empty list writes 0 and returns Empty.
        /// </summary>
        private static CompanionStatus Check(CompanionRequester requester, CompanionDefinition definition, ZPackage data)
        {
            List<ZDO> companions = CompanionsTracker.GetOwned(requester.PlayerId, requester.Platform, definition);
            if (definition == null)
            {
                companions.RemoveAll(CompanionsState.IsKept);
            }

            bool any = false;
            data.Write(companions.Count);
            for (int i = 0; i < companions.Count; i++)
            {
                ZDO companion = companions[i];
                bool hasItems = CompanionsState.HasStoredItems(companion);
                any = any || hasItems;
                data.Write(companion.GetPrefab());
                data.Write(hasItems);
            }

            return any ? CompanionStatus.Items : CompanionStatus.Empty;
        }

        /// <summary>
        /// Returns NotFound when there is nothing to remove, and refuses with HasItems unless
        /// discardItems is set. Every companion is attempted even after a failed destroy, and a
        /// single failure turns the result into Busy.
        /// </summary>
        private static CompanionStatus Unsummon(CompanionRequester requester, CompanionDefinition definition, bool discardItems)
        {
            List<ZDO> companions = CompanionsTracker.GetOwned(requester.PlayerId, requester.Platform, definition);
            if (companions.Count == 0)
            {
                return CompanionStatus.NotFound;
            }

            if (!discardItems && CompanionsState.HasStoredItems(companions))
            {
                return CompanionStatus.HasItems;
            }

            bool busy = false;
            for (int i = 0; i < companions.Count; i++)
            {
                if (!CompanionsNetwork.DestroyCompanion(companions[i], discardItems))
                {
                    busy = true;
                }
            }

            return busy ? CompanionStatus.Busy : CompanionStatus.Ok;
        }

        /// <summary>
        /// Companions inside the requester's peer area are skipped; every other owned one is handed
        /// to KeepCompanion. The result is always Ok.
        /// </summary>
        private static CompanionStatus Keep(CompanionRequester requester, CompanionDefinition definition)
        {
            List<ZDO> companions = CompanionsTracker.GetOwned(requester.PlayerId, requester.Platform, definition);
            for (int i = 0; i < companions.Count; i++)
            {
                ZDO companion = companions[i];
                if (CompanionsNetwork.IsInPeerArea(companion, requester.Peer))
                {
                    continue;
                }

                CompanionsNetwork.KeepCompanion(companion, requester);
            }

            return CompanionStatus.Ok;
        }

        /// <summary>
        /// Asks for owned companions with a null definition, as Check does for an empty name.
        /// Companions in the requester's peer area are skipped, and the rest are death-dropped. The
        /// result is always Ok.
        /// </summary>
        private static CompanionStatus DeathDrop(CompanionRequester requester)
        {
            List<ZDO> companions = CompanionsTracker.GetOwned(requester.PlayerId, requester.Platform, null);
            for (int i = 0; i < companions.Count; i++)
            {
                ZDO companion = companions[i];
                if (CompanionsNetwork.IsInPeerArea(companion, requester.Peer))
                {
                    continue;
                }

                CompanionsNetwork.DeathDropCompanion(companion, requester);
            }

            return CompanionStatus.Ok;
        }

        /// <summary>
        /// All four conditions must hold: the companion is following, it is not kept, both points
        /// are indoors or both outdoors, and it lies within CompanionsCatchUp.Distance of the
        /// origin, inclusive.
        /// </summary>
        private static bool IsAlreadyNear(ZDO companion, Vector3 origin)
        {
            Vector3 position = companion.GetPosition();
            return CompanionsCatchUp.IsFollowing(companion)
                && !CompanionsState.IsKept(companion)
                && Character.InInterior(position) == Character.InInterior(origin)
                && Vector3.Distance(position, origin) <= CompanionsCatchUp.Distance;
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed. On a tie the earlier entry wins
        /// because of the &gt;= test. The list must be non-empty, which Summon guarantees by
        /// calling only when Count is above zero.
        /// </summary>
        private static ZDO FindClosest(List<ZDO> companions, Vector3 origin)
        {
            ZDO result = companions[0];
            float bestDistance = Vector3.SqrMagnitude(result.GetPosition() - origin);
            for (int i = 1; i < companions.Count; i++)
            {
                float distance = Vector3.SqrMagnitude(companions[i].GetPosition() - origin);
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                result = companions[i];
            }

            return result;
        }
    }
}
