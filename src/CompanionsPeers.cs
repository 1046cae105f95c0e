/*
 * Turns a network sender id into a CompanionRequester. The local session is read directly from the
 * local player, and a remote peer from its character ZDO. A per-peer cache keeps the last player
 * id, platform, name and position for when that ZDO cannot be read. TryRead fills the cache:
 * Update calls it for every ready peer, and the RPC_CharacterID postfix calls it on the server
 * when a peer reports its character. Update also evicts cache entries whose peer is gone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;


namespace Companions
{
    /// <summary>
    /// A snapshot of who made a request and where. Null strings become empty. HasPosition false
    /// means Position is a last known cached value and Yaw is 0.
    /// </summary>
    internal readonly struct CompanionRequester
    {
        internal readonly long Peer;
        internal readonly long PlayerId;
        internal readonly string Platform;
        internal readonly string Name;
        internal readonly Vector3 Position;
        internal readonly float Yaw;
        internal readonly bool HasPosition;

        internal CompanionRequester(long peer, long playerId, string platform, string name, Vector3 position, float yaw, bool hasPosition)
        {
            Peer = peer;
            PlayerId = playerId;
            Platform = platform ?? string.Empty;
            Name = name ?? string.Empty;
            Position = position;
            Yaw = yaw;
            HasPosition = hasPosition;
        }

        /// <summary>
        /// Returns a copy with the given pose and HasPosition set, keeping the identity fields.
        /// </summary>
        internal CompanionRequester At(Vector3 position, float yaw)
        {
            return new CompanionRequester(Peer, PlayerId, Platform, Name, position, yaw, true);
        }
    }

    internal static class CompanionsPeers
    {
        private static readonly Dictionary<long, Entry> Cache = new Dictionary<long, Entry>();
        private static readonly List<long> Stale = new List<long>();

        internal static void Reset()
        {
            Cache.Clear();
        }

        /// <summary>
        /// Sources are tried in order: the local player for the local session, then a live read of
        /// the peer's character, then the cache. A player id of 0, a missing peer or a missing
        /// cache entry all fail.
        /// </summary>
        internal static bool TryResolve(long sender, out CompanionRequester requester)
        {
            requester = default;
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return false;
            }

            // A request from this machine's own session is answered from the local player rather
            // than from a peer.
            if (sender == ZDOMan.GetSessionID())
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return false;
                }

                long playerId = player.GetPlayerID();
                if (playerId == 0L)
                {
                    return false;
                }

                requester = new CompanionRequester(
                    sender,
                    playerId,
                    CompanionsState.GetPlatformId(player),
                    player.GetPlayerName(),
                    player.transform.position,
                    player.transform.rotation.eulerAngles.y,
                    true);
                return true;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
            {
                return false;
            }

            if (TryRead(peer, out requester))
            {
                return true;
            }

            // A cached result has HasPosition false, so Summon answers NotReady unless the request
            // carries an origin pose.
            if (!Cache.TryGetValue(sender, out Entry entry))
            {
                return false;
            }

            requester = new CompanionRequester(sender, entry.PlayerId, entry.Platform, entry.Name, entry.Position, 0f, false);
            return true;
        }

        internal static void Refresh(ZNetPeer peer)
        {
            if (peer != null)
            {
                TryRead(peer, out _);
            }
        }

        /// <summary>
        /// Does nothing until both network managers exist; after that it refreshes every ready peer
        /// and then removes cache entries for peers that are no longer connected.
        /// </summary>
        internal static void Update()
        {
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return;
            }

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer != null && peer.IsReady())
                {
                    TryRead(peer, out _);
                }
            }

            // Uids are gathered first so the cache is not modified while its keys are enumerated.
            Stale.Clear();
            foreach (long uid in Cache.Keys)
            {
                if (ZNet.instance.GetPeer(uid) == null)
                {
                    Stale.Add(uid);
                }
            }

            for (int i = 0; i < Stale.Count; i++)
            {
                Cache.Remove(Stale[i]);
            }
        }

        /// <summary>
        /// Reads the peer's character ZDO. It fails when there is no character or the player id is
        /// 0, and in that case the cache is left untouched. On success it updates or creates the
        /// cache entry and returns a requester with a live pose.
        /// </summary>
        private static bool TryRead(ZNetPeer peer, out CompanionRequester requester)
        {
            requester = default;
            if (ZDOMan.instance == null)
            {
                return false;
            }

            ZDOID characterId = peer.m_characterID;
            ZDO character = characterId.IsNone() ? null : ZDOMan.instance.GetZDO(characterId);
            if (character == null)
            {
                return false;
            }

            long playerId = character.GetLong(ZDOVars.s_playerID, 0L);
            if (playerId == 0L)
            {
                return false;
            }

            if (!Cache.TryGetValue(peer.m_uid, out Entry entry))
            {
                entry = new Entry();
                Cache[peer.m_uid] = entry;
            }

            if (entry.PlayerId != playerId)
            {
                // A new character was selected for the same peer: the previous
                // platform does not apply.
                entry.PlayerId = playerId;
                entry.Platform = string.Empty;
            }

            // An empty platform read leaves the cached value in place, so a platform that is
            // already known survives a read where it is not available.
            string platform = CompanionsState.GetPlatformId(characterId);
            if (platform.Length > 0)
            {
                entry.Platform = platform;
            }

            // The name comes from the character ZDO, falling back to the peer's name and then to
            // empty.
            entry.Name = character.GetString(ZDOVars.s_playerName, peer.m_playerName ?? string.Empty) ?? string.Empty;
            entry.Position = character.GetPosition();

            requester = new CompanionRequester(
                peer.m_uid,
                playerId,
                entry.Platform,
                entry.Name,
                entry.Position,
                character.GetRotation().eulerAngles.y,
                true);
            return true;
        }

        private sealed class Entry
        {
            internal long PlayerId;
            internal string Platform = string.Empty;
            internal string Name = string.Empty;
            internal Vector3 Position;
        }
    }

    /// <summary>
    /// Only on the server, the peer's cache entry is refreshed as soon as it reports a character,
    /// without waiting for the next Update.
    /// </summary>
    [HarmonyPatch(
        typeof(ZNet),
        nameof(ZNet.RPC_CharacterID),
        new Type[] { typeof(ZRpc), typeof(ZDOID) })]
    internal static class ZNet_RPC_CharacterID_CompanionPeers_Patch
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            if (__instance != null && __instance.IsServer())
            {
                CompanionsPeers.Refresh(__instance.GetPeer(rpc));
            }
        }
    }
}
