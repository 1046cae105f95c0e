/*
 * Routes companion requests from clients to the server over routed RPCs, and carries out the
 * server's decisions on whichever peer currently simulates a companion. A client records each
 * request in a pending table and sends it along with its player's position and yaw. A per-frame
 * update then resends or expires the request, and the server's reply either schedules a retry or
 * completes it. For moves, keeps, destroys and death drops, the server first checks whether an
 * in-range peer owns the companion's ZDO. If one does, the action is forwarded to that owner or
 * run directly when the server is the owner; otherwise the server claims the ZDO, edits it and
 * hands ownership to the requester. Harmony patches on ZNet and ZNetScene reset state, register
 * the handlers and drive the update.
 */
using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace Companions
{
    internal static class CompanionsNetwork
    {
        /// <summary>
        /// Each name is hashed with GetStableHashCode when it is registered and when it is removed,
        /// so sender and receiver must use the identical string.
        /// </summary>
        private const string RequestRpc = "PELLAVAN_Companion_Request_v2";
        private const string ResponseRpc = "PELLAVAN_Companion_Response_v1";
        private const string MoveOwnerRpc = "PELLAVAN_Companion_MoveOwner_v4";
        private const string DestroyOwnerRpc = "PELLAVAN_Companion_DestroyOwner_v3";
        private const string DeathDropOwnerRpc = "PELLAVAN_Companion_DeathDropOwner_v3";
        private const string MapPositionsRpc = "PELLAVAN_Companion_MapPositions_v1";
        /// <summary>
        /// ReplyTimeout is how many seconds a request may wait after its last send, with no retry
        /// scheduled, before it expires. RetryDelay is the wait before a resend after a retryable
        /// reply, or when no server peer is known.
        /// </summary>
        private const float ReplyTimeout = 10f;
        private const float RetryDelay = 1f;

        /// <summary>
        /// RemoveHandlers clears each of these names, so this list must cover every name that
        /// Register installs.
        /// </summary>
        private static readonly string[] RpcNames =
        {
            RequestRpc,
            ResponseRpc,
            MoveOwnerRpc,
            DestroyOwnerRpc,
            DeathDropOwnerRpc,
            MapPositionsRpc
        };

        /// <summary>
        /// The ZRoutedRpc whose handlers are currently installed. When a different instance
        /// appears, Register runs its full setup again.
        /// </summary>
        private static ZRoutedRpc _registeredInstance;
        /// <summary>
        /// Last issued request id. Reset does not clear it, so ids keep climbing across resets.
        /// </summary>
        private static int _nextRequestId;
        /// <summary>
        /// Client-side requests waiting for a server reply, keyed by request id. PendingIds is a
        /// reusable snapshot of the keys, which lets Update remove entries while it walks them.
        /// </summary>
        private static readonly Dictionary<int, CompanionRequest> Pending = new Dictionary<int, CompanionRequest>();
        private static readonly List<int> PendingIds = new List<int>();

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Returns early when there is no RPC instance yet, or when the current one already has
            // the handlers, so repeated calls are cheap.
            if (rpc == null || rpc == _registeredInstance)
            {
                return;
            }

            Unregister();
            // Any handlers already stored under these names on the new instance are dropped first,
            // so each name ends up bound to exactly the handlers below.
            RemoveHandlers(rpc);
            rpc.Register<int, string, bool, int, ZPackage>(RequestRpc, RpcServerRequest);
            rpc.Register<int, int, ZPackage>(ResponseRpc, RpcClientResponse);
            rpc.Register<ZDOID, Vector3, float, int, long, string>(MoveOwnerRpc, RpcOwnerMove);
            rpc.Register<ZDOID, bool>(DestroyOwnerRpc, RpcOwnerDestroy);
            rpc.Register<ZDOID>(DeathDropOwnerRpc, RpcOwnerDeathDrop);
            rpc.Register<ZPackage>(MapPositionsRpc, RpcClientMapPositions);
            // Each new peer connection gives a waiting summon another chance to be sent.
            rpc.m_onNewPeer += OnNewPeer;
            _registeredInstance = rpc;
        }

        internal static void Unregister()
        {
            ZRoutedRpc rpc = _registeredInstance;
            // The field is cleared before the null check, so a second call finds nothing to undo.
            _registeredInstance = null;
            if (rpc == null)
            {
                return;
            }

            rpc.m_onNewPeer -= OnNewPeer;
            RemoveHandlers(rpc);
        }

        internal static void Reset()
        {
            // Only the pending requests are dropped; no timeout callbacks fire for them.
            Pending.Clear();
        }

        /// <summary>
        /// Ids stay positive. If the increment wraps past int.MaxValue in the default unchecked
        /// context, the counter restarts at 1. This keeps 0 free to mean "no request", which
        /// IsPending and SendRequest rely on.
        /// </summary>
        internal static int NextRequestId()
        {
            _nextRequestId++;
            if (_nextRequestId <= 0)
            {
                _nextRequestId = 1;
            }

            return _nextRequestId;
        }

        internal static bool IsPending(int requestId)
        {
            return requestId != 0 && Pending.ContainsKey(requestId);
        }

        private static void OnNewPeer(long peer)
        {
            CompanionsInvoker.ProcessPendingSummon();
        }

        /// <summary>
        /// Handlers live in m_functions keyed by the stable hash of each name.
        /// </summary>
        private static void RemoveHandlers(ZRoutedRpc rpc)
        {
            for (int i = 0; i < RpcNames.Length; i++)
            {
                rpc.m_functions.Remove(RpcNames[i].GetStableHashCode());
            }
        }

        /// <summary>
        /// Calls Register as a side effect, so sending after ZRoutedRpc was recreated installs the
        /// handlers on the new instance first.
        /// </summary>
        private static bool NetworkReady()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return false;
            }

            Register();
            return true;
        }

        /// <summary>
        /// 0 means no server peer is known.
        /// </summary>
        private static long GetServerPeer()
        {
            return ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0;
        }

        private static bool IsServerSender(long sender)
        {
            return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        }

        /// <summary>
        /// Returns false without recording anything when the id is not positive, the network is not
        /// up, or no server peer exists. Otherwise it stores the request, replacing any entry with
        /// the same id, and sends it at once. budget is the total number of seconds the request may
        /// live from its first send, across all retries.
        /// </summary>
        internal static bool SendRequest(int requestId, CompanionOp op, CompanionDefinition definition, bool option,
            float budget)
        {
            if (requestId <= 0 || !NetworkReady() || GetServerPeer() == 0)
            {
                return false;
            }

            float now = Time.time;
            CompanionRequest request = new CompanionRequest
            {
                Id = requestId, Op = op, Definition = definition, Option = option, Budget = budget,
                FirstSent = now, LastSent = now
            };
            Pending[requestId] = request;
            Send(request);
            return true;
        }

        private static void Send(CompanionRequest request)
        {
            // RetryAt of 0 means "waiting for a reply". A positive value means "resend at that
            // time".
            request.LastSent = Time.time;
            request.RetryAt = 0f;
            long peer = GetServerPeer();
            // If the server peer disappeared between calls, the request is not sent; another
            // attempt is scheduled RetryDelay seconds later.
            if (peer == 0)
            {
                request.RetryAt = Time.time + RetryDelay;
                return;
            }

            // Arguments are the op as an int, the prefab name (empty when there is no definition),
            // the option flag, the request id and the origin package, in the order
            // RpcServerRequest declares them.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RequestRpc, (int)request.Op,
                request.Definition != null ? request.Definition.CompanionPrefab : string.Empty, request.Option, request.Id,
                WriteOrigin());
        }

        /// <summary>
        /// Writes a presence flag, then the position and yaw only when a local player exists.
        /// Whoever reads the package must read the flag before deciding whether the rest is
        /// present.
        /// </summary>
        private static ZPackage WriteOrigin()
        {
            ZPackage package = new ZPackage();
            Player player = Player.m_localPlayer;
            package.Write(player != null);
            if (player == null)
            {
                return package;
            }

            package.Write(player.transform.position);
            package.Write(player.transform.rotation.eulerAngles.y);
            return package;
        }

        internal static void Update()
        {
            if (Pending.Count == 0)
            {
                return;
            }

            float now = Time.time;
            // A snapshot of the keys is taken because entries are removed inside the loop, which
            // would break enumeration of the dictionary itself.
            PendingIds.Clear();
            PendingIds.AddRange(Pending.Keys);
            for (int i = 0; i < PendingIds.Count; i++)
            {
                // The entry may already be gone if a callback earlier in this loop removed it.
                if (!Pending.TryGetValue(PendingIds[i], out CompanionRequest request))
                {
                    continue;
                }

                // Expires when the whole budget is used up, or when no retry is scheduled and
                // ReplyTimeout has passed since the last send. Example: budget 30, first send at
                // t=100, last send at t=115, RetryAt 0. At t=125, 125−115=10 ≥ 10, so the request
                // expires even though budget remains.
                bool expired = now - request.FirstSent >= request.Budget ||
                               (request.RetryAt <= 0 && now - request.LastSent >= ReplyTimeout);
                if (expired)
                {
                    // Removed before OnTimeout, so the callback already sees the request as no
                    // longer pending.
                    Pending.Remove(request.Id);
                    CompanionsInvoker.OnTimeout(request);
                }
                else if (request.RetryAt > 0 && now >= request.RetryAt)
                {
                    Send(request);
                }
            }
        }

        internal static void SendMapPositions(long peer, ZPackage package)
        {
            // When the target is this session, the data goes straight to the map icons as a new
            // package built from the bytes, instead of going through an RPC to itself.
            if (peer == ZDOMan.GetSessionID())
            {
                CompanionsMapIcons.Receive(new ZPackage(package.GetArray()));
                return;
            }

            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, MapPositionsRpc, package);
            }
        }

        internal static bool IsInPeerArea(ZDO zdo, long peer)
        {
            // False for peer 0. Otherwise the result depends on whether that peer's active area
            // contains the ZDO's position.
            return peer != 0 && ZDOMan.instance != null && ZDOMan.instance.IsInPeerActiveArea(zdo.GetPosition(), peer);
        }

        internal static bool MoveCompanion(ZDO zdo, CompanionRequester requester, Vector3 position, Quaternion rotation,
            CompanionMove move)
        {
            // An overweight companion is not moved at all, and the caller gets false.
            if (CompanionWeight.IsOverweight(zdo))
            {
                return false;
            }

            float yaw = rotation.eulerAngles.y;
            if (IsSimulated(zdo, out long owner))
            {
                // A remote owner is the sole production writer while it simulates.
                long newOwner = owner == requester.Peer ? 0 : requester.Peer;
                if (owner == ZDOMan.GetSessionID())
                {
                    OwnerMove(zdo.m_uid, position, yaw, move, newOwner, requester.Name);
                }
                else
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, MoveOwnerRpc, zdo.m_uid, position, yaw, (int)move,
                        newOwner, requester.Name);
                }

                return true;
            }

            // No peer simulates the companion, so the server claims the ZDO, refreshes the owner's
            // platform and writes the transform and follow state. It then gives ownership to the
            // requester and forces a send of the ZDO.
            ClaimLocal(zdo);
            WritePlatform(zdo, requester.Platform);
            WriteMove(zdo, position, rotation, move, requester.Name);
            HandOff(zdo, requester.Peer, true);
            return false;
        }

        /// <summary>
        /// Acts only on companions that no peer in range is simulating. Such a companion is taken
        /// over and handed to the requester without any move being written.
        /// </summary>
        internal static void ClaimIdle(ZDO zdo, CompanionRequester requester)
        {
            if (IsSimulated(zdo, out _))
            {
                return;
            }

            ClaimLocal(zdo);
            WritePlatform(zdo, requester.Platform);
            HandOff(zdo, requester.Peer, true);
        }

        internal static void KeepCompanion(ZDO zdo, CompanionRequester requester)
        {
            if (IsSimulated(zdo, out long owner))
            {
                // The keep travels as a KeepOnly move with no new owner. OwnerMove sets the kept
                // flag before its overweight check, so even an overweight companion can be kept.
                if (owner == ZDOMan.GetSessionID())
                {
                    OwnerMove(zdo.m_uid, zdo.GetPosition(), 0f, CompanionMove.KeepOnly, 0, string.Empty);
                }
                else
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, MoveOwnerRpc, zdo.m_uid, zdo.GetPosition(), 0f,
                        (int)CompanionMove.KeepOnly, 0L, string.Empty);
                }

                return;
            }

            // Without a simulating owner, the server sets the flag itself and passes ownership to
            // the requester without forcing a send.
            ClaimLocal(zdo);
            zdo.Set(CompanionsState.KeptKey, true);
            HandOff(zdo, requester.Peer, false);
        }

        /// <summary>
        /// Returns false only when items block the destroy and that is known here. A forwarded
        /// destroy returns true at once, and the remote owner handles its own refusal in
        /// RpcOwnerDestroy.
        /// </summary>
        internal static bool DestroyCompanion(ZDO zdo, bool discardItems)
        {
            if (IsSimulated(zdo, out long owner))
            {
                if (owner == ZDOMan.GetSessionID())
                {
                    return OwnerDestroy(zdo.m_uid, discardItems);
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(owner, DestroyOwnerRpc, zdo.m_uid, discardItems);
                return true;
            }

            return DestroyStored(zdo, discardItems);
        }

        /// <summary>
        /// Empties the companion's inventory through the simulating owner when there is one.
        /// Otherwise it drops the inventory stored in the ZDO and then returns ownership to the
        /// requester without a forced send.
        /// </summary>
        internal static void DeathDropCompanion(ZDO zdo, CompanionRequester requester)
        {
            if (IsSimulated(zdo, out long owner))
            {
                if (owner == ZDOMan.GetSessionID())
                {
                    OwnerDeathDrop(zdo.m_uid);
                }
                else
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, DeathDropOwnerRpc, zdo.m_uid);
                }
            }
            else
            {
                ClaimLocal(zdo);
                CompanionsDeathDrop.DropStoredInventory(zdo);
                HandOff(zdo, requester.Peer, false);
            }
        }

        internal static void MoveLocal(ZNetView view, Vector3 position, Quaternion rotation, CompanionMove move,
            string followName, bool control)
        {
            // Runs on the peer that holds the live instance. Invalid views, non-characters and
            // overweight companions are left untouched.
            if (view == null || !view.IsValid())
            {
                return;
            }

            Character character = view.GetComponent<Character>();
            if (character == null)
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (CompanionWeight.IsOverweight(zdo))
            {
                return;
            }

            WriteMove(zdo, position, rotation, move, followName);
            // The transform and rigidbody are both set, and velocities are zeroed, so the body
            // does not keep the momentum it had before the teleport.
            character.transform.SetPositionAndRotation(position, rotation);
            Rigidbody body = character.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
                body.rotation = rotation;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            // control is false when ownership is about to pass to another peer. In that case only
            // the state and transform are updated, and no flight behaviour is started here.
            if (!control)
            {
                return;
            }

            if ((move & CompanionMove.Follow) == 0)
            {
                // The stay point is Height below the target position, the same base that WriteMove
                // stores under StayBaseKey.
                CompanionsFlight.Stay(character, position - Vector3.up * CompanionsFlight.Height);
            }
            else
            {
                Player owner = CompanionsState.FindOwner(zdo);
                if (owner != null)
                {
                    CompanionsFlight.FollowOwner(character, owner, false);
                }
            }
        }

        internal static bool DestroyLocal(ZNetView view, bool discardItems)
        {
            // Returns true when there is nothing to destroy (an invalid view or no scene) or once
            // the object is destroyed. It returns false only when stored items remain and
            // discardItems is false, and then the companion is left intact.
            if ((view == null || !view.IsValid()) || ZNetScene.instance == null)
            {
                return true;
            }

            ZDO zdo = view.GetZDO();
            if (!discardItems && CompanionsState.HasStoredItems(zdo))
            {
                return false;
            }

            // Ownership is claimed before the inventory is cleared and the object destroyed.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            if (discardItems)
            {
                CompanionsState.ClearStoredItems(zdo);
            }

            CompanionDefinition definition = CompanionsRegistry.ForCompanion(zdo);
            if (definition != null)
            {
                CompanionsAssets.SpawnBirthEffect(view.transform.position, definition);
            }

            ZNetScene.instance.Destroy(view.gameObject);
            return true;
        }

        private static void RpcServerRequest(long sender, int op, string prefabName, bool option, int requestId,
            ZPackage origin)
        {
            // Handled only on the server. Unknown op values get Failed without reaching the
            // lifecycle handler. Every accepted call replies to the sender with the request id,
            // the status and a payload the handler may have filled.
            if (!CompanionsState.IsServer || ZRoutedRpc.instance == null)
            {
                return;
            }

            ZPackage payload = new ZPackage();
            CompanionStatus status = System.Enum.IsDefined(typeof(CompanionOp), op)
                ? CompanionsLifecycle.HandleRequest(sender, (CompanionOp)op, prefabName ?? string.Empty, option,
                    origin, payload)
                : CompanionStatus.Failed;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResponseRpc, requestId, (int)status, payload);
        }

        private static void RpcClientResponse(long sender, int requestId, int status, ZPackage data)
        {
            // Replies from anyone but the server, and replies for ids that are no longer pending
            // (for example, already timed out), are ignored.
            if (!IsServerSender(sender) || !Pending.TryGetValue(requestId, out CompanionRequest request))
            {
                return;
            }

            CompanionStatus message = (CompanionStatus)status;
            bool retryable = message == CompanionStatus.NotReady || message == CompanionStatus.Busy;
            if (retryable)
            {
                float now = Time.time;
                // Times out now if waiting RetryDelay would use up the budget. Example: budget 10,
                // first send at 100. A Busy reply at 108.5 gives 9.5, so a retry is set for 109.5.
                // A Busy reply at 109 gives 10, so the request times out.
                if (now + RetryDelay - request.FirstSent >= request.Budget)
                {
                    Pending.Remove(requestId);
                    CompanionsInvoker.OnTimeout(request);
                }
                else
                {
                    request.RetryAt = now + RetryDelay;
                }
            }
            else
            {
                // Any status other than NotReady or Busy ends the request and passes the status
                // and data to the invoker.
                Pending.Remove(requestId);
                CompanionsInvoker.OnResponse(request, message, data);
            }
        }

        private static void RpcClientMapPositions(long sender, ZPackage package)
        {
            if (!IsServerSender(sender))
            {
                return;
            }

            CompanionsMapIcons.Receive(package);
        }

        private static void RpcOwnerMove(long sender, ZDOID id, Vector3 position, float yaw, int flags, long newOwner,
            string followName)
        {
            // These owner-side commands are accepted only from the server peer, which is the side
            // that sends them from MoveCompanion, DestroyCompanion and DeathDropCompanion.
            if (!IsServerSender(sender))
            {
                return;
            }

            OwnerMove(id, position, yaw, (CompanionMove)flags, newOwner, followName ?? string.Empty);
        }

        private static void RpcOwnerDestroy(long sender, ZDOID id, bool discardItems)
        {
            if (!IsServerSender(sender))
            {
                return;
            }

            // OwnerDestroy returns false only when stored items block the destroy. The refusal is
            // then reported only if the local player is the companion's recorded owner.
            if (OwnerDestroy(id, discardItems))
            {
                return;
            }

            ZDO zdo = CompanionsState.FindZdo(id);
            Player player = Player.m_localPlayer;
            CompanionDefinition definition = CompanionsRegistry.ForCompanion(zdo);
            if (player != null && definition != null &&
                CompanionsState.MatchesOwner(zdo, player.GetPlayerID(), CompanionsState.GetPlatformId(player)))
            {
                CompanionsInvoker.OnUnsummonRefused(definition);
            }
        }

        private static void RpcOwnerDeathDrop(long sender, ZDOID id)
        {
            if (!IsServerSender(sender))
            {
                return;
            }

            OwnerDeathDrop(id);
        }

        /// <summary>
        /// A companion counts as simulated when its ZDO owner's active area contains it and that
        /// owner is not a stale session. owner is set even when the result is false.
        /// </summary>
        private static bool IsSimulated(ZDO zdo, out long owner)
        {
            owner = zdo.GetOwner();
            return IsInPeerArea(zdo, owner) && !IsStaleSession(zdo, owner);
        }

        /// <summary>
        /// Returns true only when the owning peer's player is the saved owner and some other
        /// connected peer reports that same player id. The local session, an unset saved owner, or
        /// a mismatched owning peer never count as stale.
        /// </summary>
        private static bool IsStaleSession(ZDO zdo, long owner)
        {
            if (owner == ZDOMan.GetSessionID())
            {
                return false;
            }

            long saved = zdo.GetLong(CompanionsState.OwnerKey);
            if (saved == 0 || GetPeerPlayerId(ZNet.instance.GetPeer(owner)) != saved)
            {
                return false;
            }

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer != null && peer.m_uid != owner && GetPeerPlayerId(peer) == saved)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The player id comes from the peer's character ZDO. It is 0 when the peer, its character
        /// id or that ZDO is unknown.
        /// </summary>
        private static long GetPeerPlayerId(ZNetPeer peer)
        {
            if (peer == null || peer.m_characterID.IsNone())
            {
                return 0;
            }

            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            return character != null ? character.GetLong(ZDOVars.s_playerID) : 0;
        }

        private static bool OwnerDestroy(ZDOID id, bool discardItems)
        {
            ZDO zdo = CompanionsState.FindZdo(id);
            // A missing or non-companion ZDO counts as already destroyed, so no refusal follows.
            if (zdo == null || !CompanionsState.IsCompanion(zdo))
            {
                return true;
            }

            ZNetView view = CompanionsState.FindInstance(zdo);
            return view != null && view.IsValid() ? DestroyLocal(view, discardItems) : DestroyStored(zdo, discardItems);
        }

        /// <summary>
        /// Destroys a companion that has no loaded instance, using the same items rule as
        /// DestroyLocal. Ownership is claimed before the inventory is cleared and the ZDO is
        /// destroyed.
        /// </summary>
        private static bool DestroyStored(ZDO zdo, bool discardItems)
        {
            if (!discardItems && CompanionsState.HasStoredItems(zdo))
            {
                return false;
            }

            ClaimLocal(zdo);
            if (discardItems)
            {
                CompanionsState.ClearStoredItems(zdo);
            }

            CompanionDefinition definition = CompanionsRegistry.ForCompanion(zdo);
            if (definition != null)
            {
                CompanionsAssets.SpawnBirthEffect(zdo.GetPosition(), definition);
            }

            ZDOMan.instance.DestroyZDO(zdo);
            return true;
        }

        private static void OwnerDeathDrop(ZDOID id)
        {
            ZDO zdo = CompanionsState.FindZdo(id);
            if (zdo == null || !CompanionsState.IsCompanion(zdo))
            {
                return;
            }

            ZNetView view = CompanionsState.FindInstance(zdo);
            // With a live instance, the container's inventory drops at the companion's current
            // position. Otherwise the inventory stored in the ZDO is dropped.
            if (view != null && view.IsValid())
            {
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }

                Container container = view.GetComponentInChildren<Container>();
                if (container != null)
                {
                    CompanionsDeathDrop.DropInventory(container, view.transform.position);
                }
            }
            else
            {
                ClaimLocal(zdo);
                CompanionsDeathDrop.DropStoredInventory(zdo);
            }
        }

        /// <summary>
        /// Takes ownership for this session unless it already holds it.
        /// </summary>
        private static void ClaimLocal(ZDO zdo)
        {
            if (!zdo.IsOwner())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
        }

        private static void HandOff(ZDO zdo, long peer, bool send)
        {
            // Does nothing for peer 0 or this session, so ownership never moves to an unknown peer
            // or back to itself.
            if (peer == 0 || peer == ZDOMan.GetSessionID())
            {
                return;
            }

            zdo.SetOwner(peer);
            // The forced send only happens on the server; the new owner then gets the ZDO state
            // without waiting.
            if (send && CompanionsState.IsServer && ZDOMan.instance != null)
            {
                ZDOMan.instance.ForceSendZDO(peer, zdo.m_uid);
            }
        }

        private static void WritePlatform(ZDO zdo, string platform)
        {
            // The saved owner id is passed, so RefreshPlatform's owner comparison always holds
            // here. Its remaining conditions are that this session owns the ZDO, an owner is
            // recorded and the platform string is not empty.
            long owner = zdo.GetLong(CompanionsState.OwnerKey);
            CompanionsState.RefreshPlatform(zdo, CompanionsState.OwnerKey, CompanionsState.OwnerPlatformKey, owner,
                platform);
        }

        private static void WriteMove(ZDO zdo, Vector3 position, Quaternion rotation, CompanionMove move,
            string followName)
        {
            if (CompanionWeight.IsOverweight(zdo))
            {
                return;
            }

            // The dungeon-wait flag is rewritten on every move, so a move without DungeonWait
            // clears it.
            zdo.Set(CompanionsFlight.DungeonWaitKey, (move & CompanionMove.DungeonWait) != 0);
            if (CompanionsCatchUp.IsLeftBehind(zdo))
            {
                zdo.Set(CompanionsCatchUp.LeftBehindKey, false);
            }

            // A summon clears any kept marker.
            if ((move & CompanionMove.Summon) != 0 && CompanionsState.IsKept(zdo))
            {
                zdo.Set(CompanionsState.KeptKey, false);
            }

            zdo.SetPosition(position);
            zdo.SetRotation(rotation);
            if ((move & CompanionMove.Follow) != 0)
            {
                // An empty follow name leaves the previous follow target in place.
                if (followName.Length > 0)
                {
                    zdo.Set(ZDOVars.s_follow, followName);
                }
            }
            else
            {
                // Without Follow, the companion stays put. A stay base is stored Height below the
                // position and the follow target is cleared.
                zdo.Set(CompanionsFlight.StayBaseKey,
                    position - Vector3.up * CompanionsFlight.Height);
                zdo.Set(CompanionsFlight.HasStayKey, true);
                zdo.Set(ZDOVars.s_follow, string.Empty);
            }
        }

        private static void OwnerMove(ZDOID id, Vector3 position, float yaw, CompanionMove move, long newOwner,
            string followName)
        {
            ZDO zdo = CompanionsState.FindZdo(id);
            if (zdo == null || !CompanionsState.IsCompanion(zdo))
            {
                return;
            }

            // Ownership is taken either on the bare ZDO or through the live view, so that the
            // writes below are made as owner.
            ZNetView view = CompanionsState.FindInstance(zdo);
            bool local = view != null && view.IsValid();
            if (!local)
            {
                ClaimLocal(zdo);
            }
            else if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            // A keep retires the pet; it deliberately needs no movable instance.
            if ((move & CompanionMove.KeepOnly) != 0)
            {
                zdo.Set(CompanionsState.KeptKey, true);
                return;
            }

            if (CompanionWeight.IsOverweight(zdo))
            {
                return;
            }

            // stays is true when ownership remains here after the move. Only then is the position
            // raised for a ship and flight control started in MoveLocal.
            bool stays = newOwner == 0 || newOwner == ZDOMan.GetSessionID();
            if (stays && (move & CompanionMove.Follow) != 0)
            {
                position = RaiseForLocalOwner(zdo, position);
            }

            // Only yaw crosses the network, so the rotation is rebuilt upright from it.
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            if (local)
            {
                MoveLocal(view, position, rotation, move, followName, stays);
            }
            else
            {
                WriteMove(zdo, position, rotation, move, followName);
            }

            // The Effect flag plays the birth effect at the final position, after any raise.
            if ((move & CompanionMove.Effect) != 0)
            {
                CompanionDefinition definition = CompanionsRegistry.ForCompanion(zdo);
                if (definition != null)
                {
                    CompanionsAssets.SpawnBirthEffect(position, definition);
                }
            }

            // Ownership passes to the requester last, after the state has been written.
            if (!stays)
            {
                HandOff(zdo, newOwner, true);
            }
        }

        /// <summary>
        /// The position is adjusted only when the local player is the companion's recorded owner;
        /// otherwise it is returned unchanged.
        /// </summary>
        private static Vector3 RaiseForLocalOwner(ZDO zdo, Vector3 position)
        {
            Player owner = Player.m_localPlayer;
            return owner != null && CompanionsState.MatchesOwner(zdo, owner.GetPlayerID(),
                       CompanionsState.GetPlatformId(owner))
                ? CompanionsFlight.RaiseForShip(owner, position)
                : position;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_CompanionNetwork_Patch
    {
        /// <summary>
        /// State is reset before the handlers are installed on the new RPC instance. A waiting
        /// summon is then given a chance to be sent.
        /// </summary>
        private static void Postfix()
        {
            CompanionsTracker.Reset();
            CompanionsCatchUp.Reset();
            CompanionsNetwork.Reset();
            CompanionsNetwork.Register();
            CompanionsInvoker.ProcessPendingSummon();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_CompanionRequests_Patch
    {
        /// <summary>
        /// Drives request retries and timeouts once per ZNet update.
        /// </summary>
        private static void Postfix()
        {
            CompanionsNetwork.Update();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_CompanionReadiness_Patch
    {
        private static void Postfix()
        {
            // A waiting summon is retried once the scene exists.
            CompanionsInvoker.ProcessPendingSummon();
        }
    }
}
