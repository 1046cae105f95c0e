using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions;

/// <summary>What the party does with a follower during a player teleport.</summary>
internal enum CompanionTeleportMode
{
    /// <summary>Carry the follower to the destination.</summary>
    Follow,

    /// <summary>Move the follower to the player's current spot and have it wait there.</summary>
    WaitAtEntrance,

    /// <summary>Carry the follower out of the interior to the destination.</summary>
    LeaveDungeon,

    /// <summary>Leave the follower where it is.</summary>
    LeaveBehind,
}

/// <summary>Moves the followers along with a player teleport.</summary>
internal static class CompanionsTeleport
{
    /// <summary>How long the catch-up stays suppressed while the teleport is under way.</summary>
    private const float TravelSeconds = 30f;

    /// <summary>How long the catch-up stays suppressed once the player has arrived.</summary>
    private const float GraceSeconds = 10f;

    /// <summary>
    /// Moved holds the followers carried to the destination; Arrive repositions only these.
    /// </summary>
    private static readonly List<ZNetView> Loaded = [];
    private static readonly HashSet<ZDOID> Moved = [];

    /// <summary>
    /// Compared by reference in Update, so a different player instance drops the teleport.
    /// </summary>
    private static Player? _player;
    private static bool _pending;
    private static CompanionTeleportMode _mode;

    internal static bool Pending => _pending;

    /// <summary>Drops a pending teleport.</summary>
    internal static void Reset()
    {
        _pending = false;
        _player = null;
        Moved.Clear();
        Loaded.Clear();
    }

    /// <summary>
    /// Called after a successful TeleportTo. Followers are moved right away, and Arrive places them
    /// next to the player again once the teleport finishes.
    /// </summary>
    internal static void Begin(Player player, Vector3 destination, Quaternion rotation, CompanionTeleportMode mode)
    {
        _player = player;
        _pending = true;
        _mode = mode;
        Moved.Clear();

        // Keeps the catch-up from acting on followers while the player is still in transit.
        CompanionsCatchUp.SuppressCatchUp(player, TravelSeconds);

        Quaternion flatRotation = Flatten(player.transform.rotation);
        Quaternion destinationRotation = Flatten(rotation);
        string playerName = player.GetPlayerName();

        CompanionsState.CollectLoaded(player, null, Loaded);
        int taken = 0;
        for (int i = 0; i < Loaded.Count; i++)
        {
            ZNetView view = Loaded[i];
            ZDO zdo = view.GetZDO();

            // Overweight followers are skipped in every mode.
            if (CompanionWeight.IsOverweight(zdo)) continue;

            bool follows = CompanionsCatchUp.IsFollowing(zdo);
            bool waits = CompanionsCatchUp.IsWaiting(zdo);

            switch (mode)
            {
                case CompanionTeleportMode.LeaveBehind:
                    // Stays behind instead of following; the catch-up picks it up again once the player is back near it.
                    if (!follows || waits) continue;
                    if (!view.IsOwner()) view.ClaimOwnership();
                    zdo.Set(CompanionsCatchUp.LeftBehindKey, true);
                    break;

                default:
                    // Waiting followers are taken too, so leaving a dungeon brings them out as
                    // followers.
                    if (!follows && !waits) continue;
                    if (!view.IsOwner()) view.ClaimOwnership();

                    // Placed at the player's current spot and not added to Moved, so Arrive leaves
                    // them waiting there.
                    if (mode == CompanionTeleportMode.WaitAtEntrance)
                        CompanionsNetwork.MoveLocal(view, CompanionsFlight.GetArrivalPosition(player, CompanionsLifecycle.GetTeleportOffset(taken++)), flatRotation, CompanionMove.DungeonWait, playerName, control: true);
                    else
                    {
                        CompanionsNetwork.MoveLocal(view, CompanionsFlight.GetArrivalPosition(destination, CompanionsLifecycle.GetTeleportOffset(taken++)), destinationRotation, CompanionMove.Follow, playerName, control: true);
                        Moved.Add(zdo.m_uid);
                    }
                    break;
            }
        }

        Loaded.Clear();
    }

    internal static void Update(Player player)
    {
        if (!_pending) return;

        if (!ReferenceEquals(player, _player))
        {
            // The teleport belongs to another player instance.
            _pending = false;
            _player = null;
            Moved.Clear();
            return;
        }

        // Wait for the teleport to finish.
        if (player.IsTeleporting()) return;

        _pending = false;
        _player = null;

        // Replaces the 30-second deadline with one counted from arrival.
        CompanionsCatchUp.SuppressCatchUp(player, GraceSeconds);

        // Followers carried along are placed next to the player again once the player has arrived.
        if (_mode is CompanionTeleportMode.Follow or CompanionTeleportMode.LeaveDungeon) Arrive(player);
        Moved.Clear();
    }

    /// <summary>
    /// Places the followers carried along next to the player, and summons the equipped companion if none of its kind is loaded.
    /// </summary>
    private static void Arrive(Player player)
    {
        Quaternion flatRotation = Flatten(player.transform.rotation);
        string playerName = player.GetPlayerName();
        CompanionDefinition? sameCompanion = CompanionsInvoker.GetEquippedDefinition(player);

        bool sameCompanionTakenAlong = false;
        CompanionsState.CollectLoaded(player, null, Loaded);
        int taken = 0;
        for (int i = 0; i < Loaded.Count; i++)
        {
            ZNetView view = Loaded[i];
            ZDO zdo = view.GetZDO();

            // Checked before the Moved filter, so a matching companion already nearby also
            // prevents a summon.
            if (CompanionsRegistry.ForCompanion(zdo) == sameCompanion) sameCompanionTakenAlong = true;
            if (!Moved.Contains(zdo.m_uid)) continue;

            if (!view.IsOwner()) view.ClaimOwnership();
            CompanionsNetwork.MoveLocal(view, CompanionsFlight.GetArrivalPosition(player, CompanionsLifecycle.GetTeleportOffset(taken++)), flatRotation, CompanionMove.Follow, playerName, control: true);
        }

        Loaded.Clear();
        if (sameCompanion != null && !sameCompanionTakenAlong) CompanionsInvoker.RequestFollowerSummon(player, sameCompanion);
    }

    /// <summary>
    /// Keeps only the yaw, so companions stay upright.
    /// </summary>
    private static Quaternion Flatten(Quaternion rotation) => Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
}

/// <summary>
/// Starts a companion teleport whenever the local player teleports. Entering an interior waits at the entrance or follows, leaving
/// one carries the followers out, and any other teleport follows or leaves them behind, as configured.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo), typeof(Vector3), typeof(Quaternion), typeof(bool))]
internal static class Player_TeleportTo_CompanionTeleport_Patch
{
    private static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
    {
        // Only successful teleports of the local player start a companion teleport.
        if (!__result || __instance == null || __instance != Player.m_localPlayer) return;

        bool wasInInterior = __instance.InInterior();
        bool willBeInInterior = Character.InInterior(pos);

        // Outside to interior waits or follows as configured. Interior to outside always leaves
        // the dungeon. A teleport within the same side follows or leaves them behind, and an
        // unbound entry counts as false.
        CompanionTeleportMode mode =
            !wasInInterior && willBeInInterior
                ? CompanionsPlugin.WaitAtDungeonEntrance?.Value == true ? CompanionTeleportMode.WaitAtEntrance : CompanionTeleportMode.Follow
            : wasInInterior && !willBeInInterior ? CompanionTeleportMode.LeaveDungeon
            : CompanionsPlugin.TeleportCompanion?.Value == true ? CompanionTeleportMode.Follow : CompanionTeleportMode.LeaveBehind;

        CompanionsTeleport.Begin(__instance, pos, rot, mode);
    }
}

/// <summary>Finishes a pending companion teleport once the local player's teleport is over.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
internal static class Player_UpdateTeleport_CompanionTeleport_Patch
{
    private static void Postfix(Player __instance)
    {
        if (CompanionsTeleport.Pending && __instance == Player.m_localPlayer) CompanionsTeleport.Update(__instance);
    }
}
