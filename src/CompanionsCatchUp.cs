using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions;

/// <summary>
/// Runs from every network update but does its work at most once per TickInterval. It teleports a
/// follower only after it has been out of range for CatchUpTicks checks in a row.
/// </summary>
internal static class CompanionsCatchUp
{
    /// <summary>Consecutive checks a follower must be out of range before it is teleported.</summary>
    internal const int CatchUpTicks = 2;
    private const float TickInterval = 1f;
    /// <summary>
    /// Ownership and platform data of the loaded companions are refreshed on this slower interval.
    /// </summary>
    private const float ClaimInterval = 2f;

    /// <summary>Companions left behind on a teleport, so the catch-up does not pull them along.</summary>
    internal static readonly int LeftBehindKey = "comp.leftBehind".GetStableHashCode();

    /// <summary>Until when the catch-up is suppressed for this player because of a teleport.</summary>
    internal static readonly int TeleportUntilKey = "comp.tpUntil".GetStableHashCode();

    /// <summary>
    /// Reused on every check and cleared afterwards, so no companion view is held between checks.
    /// </summary>
    private static readonly List<ZNetView> Loaded = [];
    private static float _nextTick;
    private static float _nextClaim;

    /// <summary>
    /// Defaults apply while the config entries are not bound: enabled, and a range of 80 units.
    /// </summary>
    internal static bool Enabled => CompanionsPlugin.CatchUpTeleport?.Value ?? true;
    internal static float Distance => CompanionsPlugin.CatchUpDistance?.Value ?? 80f;

    internal static bool IsFollowing(ZDO zdo) => !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow));

    internal static bool IsWaiting(ZDO zdo) => zdo.GetBool(CompanionsFlight.DungeonWaitKey);

    internal static bool IsLeftBehind(ZDO zdo) => zdo.GetBool(LeftBehindKey);

    /// <summary>
    /// A follower qualifies for a catch-up when it is on the player's side, out of range, following, not overweight, not waiting
    /// and not left behind.
    /// </summary>
    internal static bool IsEligible(ZDO zdo, bool sameSide, float distance, float maxDistance) =>
        sameSide
        && distance > maxDistance
        && IsFollowing(zdo)
        && !CompanionWeight.IsOverweight(zdo)
        && !IsWaiting(zdo)
        && !IsLeftBehind(zdo);

    /// <summary>Suppresses the catch-up for the given number of seconds.</summary>
    internal static void SuppressCatchUp(Player? player, float seconds)
    {
        ZNetView? netView = player != null ? player.m_nview : null;
        if (netView == null || !netView.IsValid() || !netView.IsOwner() || ZNet.instance == null) return;

        // Stores an absolute deadline in network-time ticks on the player's ZDO, written only by
        // its owner. For example, 30 seconds adds 300,000,000 ticks.
        netView.GetZDO().Set(TeleportUntilKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(seconds).Ticks);
    }

    internal static bool IsSuppressed(ZDO character)
    {
        long until = character.GetLong(TeleportUntilKey);
        // Zero means no deadline was ever set.
        return until != 0L && ZNet.instance != null && ZNet.instance.GetTime().Ticks < until;
    }

    /// <summary>Clears the out-of-range streaks and the timers.</summary>
    internal static void Reset()
    {
        _farTicks.Clear();
        _nextFarTicks.Clear();
        _nextTick = 0f;
        _nextClaim = 0f;
    }

    /// <summary>Consecutive checks each follower was seen out of range.</summary>
    private static Dictionary<ZDOID, int> _farTicks = new Dictionary<ZDOID, int>();

    /// <summary>The counts built during the current check; they replace the active ones once it ends.</summary>
    private static Dictionary<ZDOID, int> _nextFarTicks = new Dictionary<ZDOID, int>();

    internal static void UpdateLocal()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null) return;

        float now = Time.time;
        if (now < _nextTick) return;
        _nextTick = now + TickInterval;

        // Claiming runs before the dead or teleporting check, so it keeps going while the player
        // is teleporting or dead.
        CompanionsState.CollectLoaded(player, null, Loaded);
        if (now >= _nextClaim)
        {
            _nextClaim = now + ClaimInterval;
            ClaimLoaded(player);
        }

        ZNetView netView = player.m_nview;
        if (netView == null || !netView.IsValid() || player.IsTeleporting() || player.IsDead())
        {
            // The streaks start over and nobody is moved.
            _farTicks.Clear();
            Loaded.Clear();
            return;
        }

        // A suppressed catch-up still lets left-behind companions rejoin below.
        bool enabled = Enabled && !IsSuppressed(netView.GetZDO());
        float range = Distance;
        Vector3 playerPosition = player.transform.position;
        bool playerInterior = Character.InInterior(playerPosition);
        // Only the player's heading; pitch and roll are dropped.
        Quaternion flatRotation = Quaternion.Euler(0f, player.transform.rotation.eulerAngles.y, 0f);
        _nextFarTicks.Clear();
        int taken = 0;
        for (int i = 0; i < Loaded.Count; i++)
        {
            ZNetView view = Loaded[i];
            ZDO zdo = view.GetZDO();
            Vector3 position = view.transform.position;
            float distance = Vector3.Distance(position, playerPosition);

            // A companion left behind rejoins once the player is back on its side and within range, whatever the catch-up setting.
            bool sameSide = Character.InInterior(position) == playerInterior;
            if (IsLeftBehind(zdo) && sameSide && distance <= range)
            {
                // Ownership is taken before writing, so the cleared flag is written by this client
                // as owner.
                if (!view.IsOwner()) view.ClaimOwnership();
                zdo.Set(LeftBehindKey, false);
            }

            if (!enabled || !IsEligible(zdo, sameSide, distance, range))
                continue;

            // A missing entry reads as 0. With CatchUpTicks at 2, the first far check stores 1 and
            // the second teleports. A follower that is not eligible on a check is left out of
            // _nextFarTicks, so its streak restarts.
            _farTicks.TryGetValue(zdo.m_uid, out int ticks);
            if (++ticks < CatchUpTicks)
            {
                _nextFarTicks[zdo.m_uid] = ticks;
                continue;
            }

            if (!view.IsOwner()) view.ClaimOwnership();

            // taken counts only followers teleported in this check, so each one gets its own
            // offset.
            Vector3 arrival = CompanionsFlight.GetArrivalPosition(player, CompanionsLifecycle.GetTeleportOffset(taken++));
            CompanionsNetwork.MoveLocal(view, arrival, flatRotation, CompanionMove.Follow, player.GetPlayerName(), control: true);
            CompanionDefinition? definition = CompanionsRegistry.ForCompanion(zdo);
            if (definition != null) CompanionsAssets.SpawnBirthEffect(arrival, definition);
        }

        Loaded.Clear();
        (_farTicks, _nextFarTicks) = (_nextFarTicks, _farTicks);
    }

    /// <summary>
    /// Takes ownership of every loaded companion and refreshes its owner id and platform id.
    /// </summary>
    private static void ClaimLoaded(Player player)
    {
        long playerId = player.GetPlayerID();
        string platformId = CompanionsState.GetPlatformId(player);
        for (int i = 0; i < Loaded.Count; i++)
        {
            ZNetView view = Loaded[i];
            if (!view.IsOwner()) view.ClaimOwnership();
            CompanionsState.RefreshPlatform(
                view.GetZDO(),
                CompanionsState.OwnerKey, CompanionsState.OwnerPlatformKey,
                playerId, platformId);
        }
    }
}

/// <summary>Runs the catch-up from the network update.</summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
internal static class ZNet_Update_CompanionCatchUp_Patch
{
    private static void Postfix() => CompanionsCatchUp.UpdateLocal();
}
