/*
 * Keeps one "invoker" item equipped per player and ties a summoned companion to it, using Harmony
 * patches on the game's equip, unequip, drop, inventory-move, death, spawn and destroy methods.
 * Invoker items bypass the vanilla equipment slots: their state lives in the EquippedItems cache,
 * which GetEquipped validates and rescans. Equipping flags a pending summon that
 * ProcessPendingSummon sends to the server. A local unequip is held back until a Check reply (and
 * perhaps a discard popup) approves it; it is then replayed through UnequipItem with
 * ApprovedUnequip so the prefix lets it pass, and the postfix sends the Unsummon. Replies and
 * timeouts come back through OnResponse and OnTimeout, matched against the stored request ids.
 * When no invoker is equipped, a reconcile pass asks the server which companions remain and
 * unsummons or keeps each one.
 */
#nullable enable
using UnityEngine;
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace Companions;

internal static class CompanionsInvoker
{
    /// <summary>
    /// Seconds a cached "no invoker" result is trusted before GetEquipped rescans. For example, an
    /// empty Resync at Time.time 100 stores 101, so calls before 101 return null without scanning
    /// the inventory.
    /// </summary>
    private const float EmptyResyncInterval = 1f;
    /// <summary>
    /// Budget passed to SendRequest for the unequip Check request, against RequestBudget for every
    /// other request.
    /// </summary>
    private const float UnequipReplyBudget = 10f;
    private const float RequestBudget = 30f;
    /// <summary>
    /// Passed to CompanionsCatchUp.SuppressCatchUp once a summon request has been sent
    /// successfully.
    /// </summary>
    private const float SummonGraceSeconds = 10f;
    /// <summary>
    /// Per-player cache of the equipped invoker. A null value records that a scan found none and
    /// pairs with a deadline in EmptyResyncAt. Entries are removed by the OnDestroy postfix.
    /// </summary>
    private static readonly Dictionary<Humanoid, ItemDrop.ItemData?> EquippedItems = new Dictionary<Humanoid, ItemDrop.ItemData?>();
    private static readonly Dictionary<Humanoid, float> EmptyResyncAt = new Dictionary<Humanoid, float>();
    /// <summary>
    /// Items whose UnequipItem call CompleteUnequip has approved. The unequip prefix lets these
    /// through instead of starting another server check. An item is present only for the duration
    /// of that one call.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData> ApprovedUnequip = new HashSet<ItemDrop.ItemData>();
    private static bool _slotRegistered;
    /// <summary>
    /// Set when an invoker was equipped, or found on spawn, and a Summon still has to be sent. It
    /// is cleared when sending succeeds and restored when sending fails.
    /// </summary>
    private static bool _pendingSummon;
    /// <summary>
    /// True while Player.OnDeath runs, for any player. The unequip prefix refuses invoker unequips
    /// during that time.
    /// </summary>
    private static bool _playerDeathInProgress;
    /// <summary>
    /// A reconcile Check is wanted but not yet sent. ProcessPendingSummon and OnResponse retry it.
    /// </summary>
    private static bool _reconcilePending;
    /// <summary>
    /// True only while the ProcessReconcileQueue loop itself runs; StartReconcile refuses to start
    /// while it is set.
    /// </summary>
    private static bool _reconcileRunning;
    /// <summary>
    /// Parallel to ReconcileHasItems: index i in both lists describes the same companion, so the
    /// two lists must always be added to and removed from together.
    /// </summary>
    private static readonly List<CompanionDefinition> ReconcileQueue = new List<CompanionDefinition>();
    private static readonly List<bool> ReconcileHasItems = new List<bool>();

    /// <summary>
    /// The invoker whose unequip is waiting for the server's Check reply or for the discard popup.
    /// Only one can be pending at a time.
    /// </summary>
    private static ItemDrop.ItemData? _pendingUnequipItem;

    /// <summary>
    /// The triggerEquipEffects argument of the intercepted UnequipItem call, replayed by
    /// CompleteUnequip.
    /// </summary>
    private static bool _pendingUnequipEffects;
    /// <summary>
    /// True from sending the unequip Check until its reply or timeout is handled. BeginUnequip uses
    /// it, together with the network's pending state, to detect a stale pending unequip.
    /// </summary>
    private static bool _pendingUnequipAwaitingServer;
    /// <summary>
    /// True only inside CompleteUnequip when the server did not answer; the unequip postfix then
    /// unsummons locally instead of sending a request.
    /// </summary>
    private static bool _offlineUnequip;
    /// <summary>
    /// Set by the inventory GUI prefix for a drag that stays inside the local inventory. While it
    /// is true, the unequip prefix refuses to unequip invokers, so the item stays equipped as it
    /// moves.
    /// </summary>
    private static bool _internalMove;
    /// <summary>
    /// Discard flag carried from CompleteUnequip into the postfix's RequestUnsummon call.
    /// </summary>
    private static bool _discardOnCompletedUnequip;
    /// <summary>
    /// Request ids below use 0 for "none". Replies and timeouts whose id matches none of them are
    /// ignored.
    /// </summary>
    private static int _pendingUnequipRequestId;
    private static int _summonRequestId;
    private static int _reconcileRequestId;
    private static int _unequipUnsummonRequestId;

    /// <summary>
    /// Definition of the tracked unequip unsummon. OnUnsummonRefused compares it to decide whether
    /// a refusal belongs to that unsummon.
    /// </summary>
    private static CompanionDefinition? _unequipUnsummonDefinition;

    /// <summary>
    /// Registers the slot once through AzuEpiApi, with GetEquipped as the getter and IsInvoker as
    /// the filter. It does nothing while the API is not loaded. If AddSlot returns false, the flag
    /// stays false and later calls from ProcessPendingSummon or OnSpawned try again.
    /// </summary>
    internal static void Initialize()
    {
        if (_slotRegistered || !AzuEpiApi.IsLoaded())
        {
            return;
        }

        _slotRegistered = AzuEpiApi.AddSlot(
            "$companions_slot_name",
            (Func<Player, ItemDrop.ItemData?>)((Player p) => GetEquipped(p)),
            (Func<ItemDrop.ItemData, bool>)IsInvoker);
    }

    /// <summary>
    /// The registration flag is cleared only when RemoveSlot reports success, so a failed removal
    /// can be retried.
    /// </summary>
    internal static void Unregister()
    {
        if (!_slotRegistered)
        {
            return;
        }

        if (AzuEpiApi.RemoveSlot("$companions_slot_name"))
        {
            _slotRegistered = false;
        }
    }

    /// <summary>
    /// Drops all cached and pending state, including stored request ids, so replies to requests
    /// already sent no longer match anything. The slot registration flag is left untouched.
    /// </summary>
    internal static void Reset()
    {
        EquippedItems.Clear();
        EmptyResyncAt.Clear();
        ApprovedUnequip.Clear();
        ClearPendingUnequip();
        ClearUnequipUnsummon();
        ResetReconcile();
        _pendingSummon = false;
        _playerDeathInProgress = false;
        _reconcileRunning = false;
        _offlineUnequip = false;
        _internalMove = false;
        _discardOnCompletedUnequip = false;
        _summonRequestId = 0;
    }

    /// <summary>
    /// An item counts as an invoker exactly when the registry maps it to a companion definition.
    /// </summary>
    private static bool IsInvoker(ItemDrop.ItemData? item) =>
        CompanionsRegistry.ForInvoker(item) != null;

    internal static CompanionDefinition? GetEquippedDefinition(Player player) =>
        CompanionsRegistry.ForInvoker(GetEquipped(player));

    /// <summary>
    /// True only when an equipped invoker would leave the local player's inventory for a different
    /// inventory. Moves within one inventory, or out of any other inventory, are not blocked.
    /// </summary>
    internal static bool BlocksTransfer(Inventory? from, ItemDrop.ItemData? item, Inventory? to)
    {
        return to != null
            && item != null
            && from != to
            && IsLocalInventory(from)
            && item.m_equipped
            && IsInvoker(item);
    }

    /// <summary>
    /// Checks both directions of a drag drop. First it checks the dragged item leaving its
    /// inventory. Then, if the drop would swap, it checks the item already at the target cell
    /// moving back into the source inventory.
    /// </summary>
    internal static bool BlocksDrop(Inventory? target, Inventory? from, ItemDrop.ItemData? item, int amount, Vector2i position)
    {
        if (target == null || from == null || item == null)
        {
            return false;
        }

        if (BlocksTransfer(from, item, target))
        {
            return true;
        }

        // For example, a chest item dragged onto the equipped invoker's cell has a chest as the
        // source, so the first check passes. If WouldSwap is true, the invoker would move from the
        // player's inventory into the chest, which the second check blocks.
        var destination = target.GetItemAt(position.x, position.y);
        return CompanionsContainer.WouldSwap(destination, item, amount) && BlocksTransfer(target, destination, from);
    }

    /// <summary>
    /// Compared by reference against the local player's own inventory object.
    /// </summary>
    private static bool IsLocalInventory(Inventory? inventory)
    {
        var player = Player.m_localPlayer;
        return player != null && inventory != null && inventory == player.GetInventory();
    }

    private static void ResetReconcile()
    {
        _reconcilePending = false;
        _reconcileRequestId = 0;
        ReconcileQueue.Clear();
        ReconcileHasItems.Clear();
    }

    /// <summary>
    /// Returns false without running either callback when no popup can be shown, so every caller
    /// supplies its own fallback. Each button pops the popup before running its action.
    /// </summary>
    private static bool ShowDiscardPopup(Player player, Action yes, Action no)
    {
        if (!UnifiedPopup.IsAvailable())
        {
            player.Message(MessageHud.MessageType.Center, CompanionsLocalization.Localize("$companions_msg_popup_unavailable"));
            return false;
        }

        UnifiedPopup.Push(new YesNoPopup(
            CompanionsLocalization.Localize("$companions_popup_title"),
            CompanionsLocalization.Localize("$companions_popup_discard"),
            new PopupButtonCallback(() =>
            {
                UnifiedPopup.Pop();
                yes();
            }),
            new PopupButtonCallback(() =>
            {
                UnifiedPopup.Pop();
                no();
            })));
        return true;
    }

    /// <summary>
    /// With nothing equipped, this clears the pending summon and starts a reconcile if one was
    /// requested. With an invoker equipped, it discards reconcile state and sends at most one
    /// Summon at a time.
    /// </summary>
    internal static void ProcessPendingSummon()
    {
        Initialize();
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        var equipped = GetEquipped(player);
        if (equipped == null)
        {
            _pendingSummon = false;
            if (_reconcilePending)
            {
                StartReconcile(player);
            }

            return;
        }

        // An equipped invoker supersedes any queued reconcile.
        ResetReconcile();
        // While a summon is in flight the pending flag stays set, so OnSummonResponse calls this
        // again once the reply arrives.
        if (!_pendingSummon || CompanionsNetwork.IsPending(_summonRequestId))
        {
            return;
        }

        var definition = CompanionsRegistry.ForInvoker(equipped);
        if (definition == null)
        {
            _pendingSummon = false;
            return;
        }

        var requestId = CompanionsNetwork.NextRequestId();
        _summonRequestId = requestId;
        _pendingSummon = false;
        // If sending fails, the id is reset and the flag restored, so the next call retries.
        if (CompanionsNetwork.SendRequest(requestId, CompanionOp.Summon, definition, false, RequestBudget))
        {
            CompanionsCatchUp.SuppressCatchUp(player, SummonGraceSeconds);
        }
        else
        {
            _summonRequestId = 0;
            _pendingSummon = true;
        }
    }

    /// <summary>
    /// Sends a Summon with option true, only for the definition whose invoker is equipped and only
    /// when no summon is in flight. A send failure just resets the id and sets no retry flag.
    /// </summary>
    internal static void RequestFollowerSummon(Player player, CompanionDefinition definition)
    {
        if (player == null || definition == null || GetEquippedDefinition(player) != definition || CompanionsNetwork.IsPending(_summonRequestId))
        {
            return;
        }

        var requestId = CompanionsNetwork.NextRequestId();
        _summonRequestId = requestId;
        if (!CompanionsNetwork.SendRequest(requestId, CompanionOp.Summon, definition, true, RequestBudget))
        {
            _summonRequestId = 0;
        }
    }

    /// <summary>
    /// Runs only with no invoker equipped, no reconcile loop running and no reconcile Check in
    /// flight. It sends a Check with no definition. A send failure leaves the reconcile pending for
    /// a later retry.
    /// </summary>
    private static void StartReconcile(Player player)
    {
        if (_reconcileRunning || GetEquipped(player) != null || CompanionsNetwork.IsPending(_reconcileRequestId))
        {
            return;
        }

        ReconcileQueue.Clear();
        ReconcileHasItems.Clear();
        var requestId = CompanionsNetwork.NextRequestId();
        _reconcileRequestId = requestId;
        _reconcilePending = false;
        if (!CompanionsNetwork.SendRequest(requestId, CompanionOp.Check, null, false, RequestBudget))
        {
            _reconcileRequestId = 0;
            _reconcilePending = true;
        }
    }

    /// <summary>
    /// Check replies are routed by id: the unequip check is tried first, then the reconcile. A
    /// Check matching neither id is ignored. After any reply, a reconcile still pending is retried.
    /// </summary>
    internal static void OnResponse(CompanionRequest request, CompanionStatus status, ZPackage data)
    {
        switch (request.Op)
        {
            case CompanionOp.Summon:
                OnSummonResponse(request, status, data);
                break;
            case CompanionOp.Check:
                if (request.Id == _pendingUnequipRequestId)
                {
                    OnUnequipCheck(status);
                }
                else if (request.Id == _reconcileRequestId)
                {
                    OnReconcileCheck(status, data);
                }

                break;
            case CompanionOp.Unsummon:
                OnUnsummonResponse(request, status);
                break;
        }

        var player = Player.m_localPlayer;
        if (_reconcilePending && player != null)
        {
            StartReconcile(player);
        }
    }

    /// <summary>
    /// A summon timeout only reports when it matches the current summon. An unequip Check timeout
    /// completes the unequip offline, and a reconcile Check timeout re-flags the reconcile. Any
    /// Unsummon timeout that carries a definition falls back to a local unsummon.
    /// </summary>
    internal static void OnTimeout(CompanionRequest request)
    {
        var player = Player.m_localPlayer;
        switch (request.Op)
        {
            case CompanionOp.Summon:
                if (request.Id != _summonRequestId)
                {
                    break;
                }

                _summonRequestId = 0;
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, CompanionsLocalization.Localize("$companions_msg_server_not_responding"));
                }

                break;
            case CompanionOp.Check:
                if (request.Id == _pendingUnequipRequestId)
                {
                    CompleteUnequipOffline();
                }
                else if (request.Id == _reconcileRequestId)
                {
                    _reconcileRequestId = 0;
                    _reconcilePending = true;
                }

                break;
            case CompanionOp.Unsummon:
                if (request.Id == _unequipUnsummonRequestId)
                {
                    ClearUnequipUnsummon();
                }

                if (player != null && request.Definition != null)
                {
                    UnsummonOffline(player, request.Definition, request.Option);
                }

                break;
        }
    }

    /// <summary>
    /// Stale replies are dropped by id. Effects apply only if the same definition's invoker is
    /// still equipped, and the payload read depends on the status. A summon flagged while this one
    /// was in flight is processed afterwards.
    /// </summary>
    private static void OnSummonResponse(CompanionRequest request, CompanionStatus status, ZPackage data)
    {
        if (request.Id != _summonRequestId)
        {
            return;
        }

        _summonRequestId = 0;
        var player = Player.m_localPlayer;
        var definition = request.Definition;
        var equipped = player != null ? GetEquipped(player) : null;
        if (player != null && definition != null && equipped != null && CompanionsRegistry.ForInvoker(equipped) == definition)
        {
            switch (status)
            {
                case CompanionStatus.SpawnLocal:
                    CompanionsLifecycle.SpawnLocal(player, definition, data.ReadString());
                    break;
                case CompanionStatus.Moved:
                case CompanionStatus.Routed:
                    CompanionsAssets.SpawnBirthEffect(data.ReadVector3(), definition);
                    break;
                case CompanionStatus.Waiting:
                    player.Message(MessageHud.MessageType.Center, CompanionsLocalization.Localize("$companions_msg_waiting_at_entrance"));
                    break;
            }
        }

        if (_pendingSummon)
        {
            ProcessPendingSummon();
        }
    }

    private static void OnUnequipCheck(CompanionStatus status)
    {
        var item = _pendingUnequipItem;
        _pendingUnequipAwaitingServer = false;
        _pendingUnequipRequestId = 0;
        if (item == null)
        {
            return;
        }

        var player = Player.m_localPlayer;
        // The item may have been moved or unequipped while the Check was in flight.
        if (player == null || !IsValid(player, item))
        {
            ClearPendingUnequip();
            return;
        }

        switch (status)
        {
            // With nothing to lose, the unequip goes ahead with a server unsummon and no discard.
            case CompanionStatus.NotFound:
            case CompanionStatus.NoItems:
                CompleteUnequip(player, item, false, true);
                break;
            case CompanionStatus.HasItems:
                // The popup can stay open for some time, so the yes callback rechecks that the
                // same player and the same pending item are still current before completing with
                // discard. If no popup can be shown, the pending unequip is cancelled and the
                // invoker stays equipped.
                if (!ShowDiscardPopup(player, delegate
                    {
                        if (player != null
                            && player == Player.m_localPlayer
                            && _pendingUnequipItem == item
                            && IsValid(player, item))
                        {
                            CompleteUnequip(player, item, true, true);
                        }
                        else
                        {
                            ClearPendingUnequip();
                        }
                    }, ClearPendingUnequip))
                {
                    ClearPendingUnequip();
                }

                break;
            // Any other status cancels the unequip and leaves the invoker equipped.
            default:
                ClearPendingUnequip();
                break;
        }
    }

    // The server did not answer in time; complete the unequip with a local unsummon.
    private static void CompleteUnequipOffline()
    {
        var item = _pendingUnequipItem;
        var player = Player.m_localPlayer;
        if (item == null || player == null || !IsValid(player, item))
        {
            ClearPendingUnequip();
            return;
        }

        player.Message(MessageHud.MessageType.Center, CompanionsLocalization.Localize("$companions_msg_server_not_responding"));
        // Passing remoteUnsummon as false makes the unequip postfix call UnsummonOffline.
        CompleteUnequip(player, item, false, false);
    }

    /// <summary>
    /// Only a non-discarding unsummon that comes from an unequip is tracked, so that a HasItems
    /// refusal or OnUnsummonRefused can bring back the discard choice. If the send fails, the
    /// tracking is dropped and the unsummon runs locally.
    /// </summary>
    private static void RequestUnsummon(Player player, CompanionDefinition definition, bool discardItems, bool fromUnequip = false)
    {
        var requestId = CompanionsNetwork.NextRequestId();
        if (fromUnequip && !discardItems)
        {
            _unequipUnsummonRequestId = requestId;
            _unequipUnsummonDefinition = definition;
        }

        if (!CompanionsNetwork.SendRequest(requestId, CompanionOp.Unsummon, definition, discardItems, RequestBudget))
        {
            if (_unequipUnsummonRequestId == requestId)
            {
                ClearUnequipUnsummon();
            }

            UnsummonOffline(player, definition, discardItems);
        }
    }

    private static void ClearUnequipUnsummon()
    {
        _unequipUnsummonRequestId = 0;
        _unequipUnsummonDefinition = null;
    }

    /// <summary>
    /// A refusal is handled as the unequip's own only while that tracked request is still pending
    /// for the same definition. Any other refusal schedules a reconcile.
    /// </summary>
    internal static void OnUnsummonRefused(CompanionDefinition definition)
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        if (_unequipUnsummonDefinition == definition && CompanionsNetwork.IsPending(_unequipUnsummonRequestId))
        {
            ClearUnequipUnsummon();
            ResolveRefusedUnsummon(player, definition);
        }
        else
        {
            _reconcilePending = true;
        }
    }

    // Yes: unsummon and discard the items; No or no popup: put the invoker back on.
    private static void ResolveRefusedUnsummon(Player player, CompanionDefinition definition)
    {
        var shown = ShowDiscardPopup(player, delegate
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // If an invoker was equipped again while the popup was open, the discard is skipped
            // and left to a later reconcile.
            if (GetEquipped(player) == null)
            {
                RequestUnsummon(player, definition, true);
            }
            else
            {
                _reconcilePending = true;
            }
        }, delegate
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            Reequip(player, definition);
        });
        // With no popup available, the refused unsummon is treated like "No".
        if (!shown)
        {
            Reequip(player, definition);
        }
    }

    /// <summary>
    /// Equips the first matching inventory item, but only while the slot is empty. If no item is
    /// found or the equip fails, a reconcile is flagged.
    /// </summary>
    private static void Reequip(Player player, CompanionDefinition definition)
    {
        var item = GetEquipped(player) == null ? FindInvoker(player, definition) : null;
        if (item == null || !player.EquipItem(item))
        {
            _reconcilePending = true;
        }
    }

    /// <summary>
    /// Returns the first item, in GetAllItems order, that the registry maps to this definition.
    /// </summary>
    private static ItemDrop.ItemData? FindInvoker(Humanoid humanoid, CompanionDefinition definition)
    {
        var inventory = humanoid.GetInventory();
        if (inventory == null)
        {
            return null;
        }

        var items = inventory.GetAllItems();
        for (var i = 0; i < items.Count; ++i)
        {
            var item = items[i];
            if (item != null && CompanionsRegistry.ForInvoker(item) == definition)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Always flags a reconcile so the server state gets checked later. It leaves the companion
    /// alone if its invoker has been equipped again meanwhile.
    /// </summary>
    private static void UnsummonOffline(Player player, CompanionDefinition definition, bool discardItems)
    {
        _reconcilePending = true;
        var equippedInvoker = GetEquipped(player);
        if (equippedInvoker != null && CompanionsRegistry.ForInvoker(equippedInvoker) == definition)
        {
            return;
        }

        CompanionsLifecycle.DestroyLoaded(player, definition, discardItems);
    }

    /// <summary>
    /// HasItems means the server refused the unsummon. NotFound means the server has no record, so
    /// the loaded companion is destroyed locally unless its invoker is equipped again. Other
    /// statuses need no local action.
    /// </summary>
    private static void OnUnsummonResponse(CompanionRequest request, CompanionStatus status)
    {
        var player = Player.m_localPlayer;
        var definition = request.Definition;
        if (player == null || definition == null)
        {
            return;
        }

        var fromUnequip = request.Id == _unequipUnsummonRequestId;
        if (fromUnequip)
        {
            ClearUnequipUnsummon();
        }

        if (status == CompanionStatus.HasItems)
        {
            if (fromUnequip)
            {
                ResolveRefusedUnsummon(player, definition);
            }
            else
            {
                _reconcilePending = true;
            }

            return;
        }

        if (status != CompanionStatus.NotFound)
        {
            return;
        }

        var equipped = GetEquipped(player);
        if (equipped == null || CompanionsRegistry.ForInvoker(equipped) != definition)
        {
            CompanionsLifecycle.DestroyLoaded(player, definition, request.Option);
        }
    }

    private static void OnReconcileCheck(CompanionStatus status, ZPackage data)
    {
        _reconcileRequestId = 0;
        var player = Player.m_localPlayer;
        // The reconcile is abandoned if an invoker was equipped meanwhile, or if the status
        // carries no companion list.
        if (player == null || GetEquipped(player) != null || (status != CompanionStatus.HasItems && status != CompanionStatus.NoItems))
        {
            return;
        }

        ReconcileQueue.Clear();
        ReconcileHasItems.Clear();
        // The payload is a count followed by one (int id, bool hasItems) pair per entry. Both
        // values are read even for unknown ids, so the read position stays aligned.
        var count = data.ReadInt();
        for (var i = 0; i < count; ++i)
        {
            var companionId = data.ReadInt();
            var hasItems = data.ReadBool();
            var definition = CompanionsRegistry.ForCompanion(companionId);
            if (definition == null)
            {
                continue;
            }

            // Duplicate ids merge into one entry with their hasItems values OR'd. For example, (5,
            // false) followed by (5, true) gives a single entry with true.
            var existing = ReconcileQueue.IndexOf(definition);
            if (existing < 0)
            {
                ReconcileQueue.Add(definition);
                ReconcileHasItems.Add(hasItems);
            }
            else if (hasItems)
            {
                ReconcileHasItems[existing] = true;
            }
        }

        ProcessReconcileQueue(player);
    }

    /// <summary>
    /// Works through the queue first-in, first-out. Entries without items are unsummoned straight
    /// away. An entry with items shows a popup and returns, and the popup callbacks resume the
    /// loop. If no popup can be shown, that companion is left as is and the loop moves on.
    /// </summary>
    private static void ProcessReconcileQueue(Player player)
    {
        _reconcileRunning = true;
        try
        {
            while (ReconcileQueue.Count > 0)
            {
                // Stops and empties the queue if the local player changed or an invoker was
                // equipped.
                if (player == null || player != Player.m_localPlayer || GetEquipped(player) != null)
                {
                    ReconcileQueue.Clear();
                    ReconcileHasItems.Clear();
                    return;
                }

                var definition = ReconcileQueue[0];
                var hasItems = ReconcileHasItems[0];
                ReconcileQueue.RemoveAt(0);
                ReconcileHasItems.RemoveAt(0);

                if (!hasItems)
                {
                    RequestUnsummon(player, definition, false);
                    continue;
                }

                var shown = ShowDiscardPopup(player, delegate
                {
                    if (player == null || player != Player.m_localPlayer)
                    {
                        return;
                    }

                    if (GetEquipped(player) == null)
                    {
                        RequestUnsummon(player, definition, true);
                    }

                    ProcessReconcileQueue(player);
                }, delegate
                {
                    if (player == null || player != Player.m_localPlayer)
                    {
                        return;
                    }

                    KeepCompanion(player, definition);
                    ProcessReconcileQueue(player);
                });
                // The queue now waits for the user, and the finally block clears
                // _reconcileRunning, so the flag is false while the popup is open.
                if (shown)
                {
                    return;
                }
            }
        }
        finally
        {
            _reconcileRunning = false;
        }
    }

    /// <summary>
    /// Keeps the companion locally, then sends a Keep request whose send result is not checked.
    /// </summary>
    private static void KeepCompanion(Player player, CompanionDefinition definition)
    {
        CompanionsLifecycle.KeepLoaded(player, definition);
        CompanionsNetwork.SendRequest(CompanionsNetwork.NextRequestId(), CompanionOp.Keep, definition, false, RequestBudget);
    }

    /// <summary>
    /// Non-players always get null. A cached item is returned while it is still valid, and a cached
    /// null is trusted until its deadline. Otherwise the inventory is rescanned.
    /// </summary>
    private static ItemDrop.ItemData? GetEquipped(Humanoid? humanoid)
    {
        if (!(humanoid is Player))
        {
            return null;
        }

        if (EquippedItems.TryGetValue(humanoid, out var item))
        {
            if (item == null)
            {
                if (EmptyResyncAt.TryGetValue(humanoid, out var resyncAt) && Time.time < resyncAt)
                {
                    return null;
                }
            }
            else if (IsValid(humanoid, item))
            {
                return item;
            }
        }

        Resync(humanoid);
        return EquippedItems.TryGetValue(humanoid, out item) && IsValid(humanoid, item) ? item : null;
    }

    /// <summary>
    /// Valid means the item is flagged equipped and is still in this humanoid's inventory.
    /// </summary>
    private static bool IsValid(Humanoid humanoid, ItemDrop.ItemData? item)
    {
        var inventory = humanoid.GetInventory();
        return item != null && item.m_equipped && inventory != null && inventory.ContainsItem(item);
    }

    /// <summary>
    /// Caches the first equipped invoker in inventory order. If there is none, it caches null and
    /// sets a new empty deadline. A deadline left from earlier is read only when the cached value
    /// is null.
    /// </summary>
    private static void Resync(Humanoid humanoid)
    {
        var inventory = humanoid.GetInventory();
        if (inventory != null)
        {
            var items = inventory.GetAllItems();
            for (var i = 0; i < items.Count; ++i)
            {
                var item = items[i];
                if (item != null && item.m_equipped && IsInvoker(item))
                {
                    EquippedItems[humanoid] = item;
                    return;
                }
            }
        }

        EquippedItems[humanoid] = null;
        EmptyResyncAt[humanoid] = Time.time + EmptyResyncInterval;
    }

    /// <summary>
    /// Storing an item drops the empty deadline. Storing null starts a new one, so GetEquipped will
    /// not rescan for EmptyResyncInterval seconds.
    /// </summary>
    private static void SetEquipped(Humanoid humanoid, ItemDrop.ItemData? item)
    {
        EquippedItems[humanoid] = item;
        if (item == null)
        {
            EmptyResyncAt[humanoid] = Time.time + EmptyResyncInterval;
            return;
        }

        EmptyResyncAt.Remove(humanoid);
    }

    /// <summary>
    /// Since the EquipItem prefix skips vanilla equipping for invokers, these checks stand in for
    /// it. The item must be in the inventory; the player must not be attacking, dodging or swimming
    /// off the ground; durability must be left if the item uses durability; and any required DLC
    /// must be installed.
    /// </summary>
    private static bool CanEquip(Humanoid humanoid, ItemDrop.ItemData item)
    {
        var inventory = humanoid.GetInventory();
        if (inventory == null || !inventory.ContainsItem(item) || humanoid.InAttack() || humanoid.InDodge())
        {
            return false;
        }

        if (humanoid.IsPlayer() && !humanoid.IsDead() && humanoid.IsSwimming() && !humanoid.IsOnGround())
        {
            return false;
        }

        if (item.m_shared.m_useDurability && item.m_durability <= 0f)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(item.m_shared.m_dlc) && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc)))
        {
            return false;
        }

        // The world-level rule only limits Utility and Trinket items. For example, with world
        // level 2, a Utility invoker of item level 1 is refused, while any item passes when the
        // world level is 0.
        return Game.m_worldLevel <= 0 || !(item.m_worldLevel < Game.m_worldLevel)
            || (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility
                && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket);
    }

    /// <summary>
    /// Only one unequip may be pending. A pending one blocks a new request while its popup is open
    /// or its Check is still in flight. If it waits for a server whose request is no longer
    /// pending, it counts as stale and is replaced.
    /// </summary>
    private static void BeginUnequip(Player player, ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (_pendingUnequipItem != null)
        {
            if (!_pendingUnequipAwaitingServer || CompanionsNetwork.IsPending(_pendingUnequipRequestId))
            {
                return;
            }

            ClearPendingUnequip();
        }

        var definition = CompanionsRegistry.ForInvoker(item);
        if (definition == null)
        {
            return;
        }

        var requestId = CompanionsNetwork.NextRequestId();
        _pendingUnequipItem = item;
        _pendingUnequipEffects = triggerEquipEffects;
        _pendingUnequipAwaitingServer = true;
        _pendingUnequipRequestId = requestId;
        if (!CompanionsNetwork.SendRequest(requestId, CompanionOp.Check, definition, false, UnequipReplyBudget))
        {
            player.Message(MessageHud.MessageType.Center, CompanionsLocalization.Localize("$companions_msg_server_unavailable"));
            ClearPendingUnequip();
        }
    }

    /// <summary>
    /// The effects flag is read before ClearPendingUnequip resets it. The flags are set and the
    /// item is approved before UnequipItem re-enters the prefix and postfix. The finally block
    /// clears them even if the call throws.
    /// </summary>
    private static void CompleteUnequip(Player player, ItemDrop.ItemData item, bool discardItems, bool remoteUnsummon)
    {
        var triggerEquipEffects = _pendingUnequipEffects;
        ClearPendingUnequip();
        _discardOnCompletedUnequip = discardItems;
        _offlineUnequip = !remoteUnsummon;
        ApprovedUnequip.Add(item);
        try
        {
            player.UnequipItem(item, triggerEquipEffects);
        }
        finally
        {
            ApprovedUnequip.Remove(item);
            _discardOnCompletedUnequip = false;
            _offlineUnequip = false;
        }
    }

    private static void ClearPendingUnequip()
    {
        _pendingUnequipItem = null;
        _pendingUnequipEffects = false;
        _pendingUnequipAwaitingServer = false;
        _pendingUnequipRequestId = 0;
    }

    /// <summary>
    /// Re-runs SetupEquipment only for the local player, and only while the game, network and ZDO
    /// manager instances exist.
    /// </summary>
    private static void RefreshEquipment(Humanoid humanoid)
    {
        if (humanoid == Player.m_localPlayer && Game.instance != null && ZNet.instance != null && ZDOMan.instance != null)
        {
            humanoid.SetupEquipment();
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsEquipable))]
    private static class ItemData_IsEquipable_CompanionInvoker_Patch
    {
        /// <summary>
        /// Marks every invoker equipable whatever the vanilla result was.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref bool __result)
        {
            if (CompanionsInvoker.IsInvoker(__instance))
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    private static class Humanoid_EquipItem_CompanionInvoker_Patch
    {
        // For players this fully replaces vanilla equipping of invokers, and only one invoker may
        // be equipped at a time. Equipping the invoker already worn returns true only when no
        // effects are requested and the item is still flagged equipped.
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            if (!(__instance is Player) || !CompanionsInvoker.IsInvoker(item))
            {
                return true;
            }

            var equipped = CompanionsInvoker.GetEquipped(__instance);
            if (equipped == item)
            {
                __result = !triggerEquipEffects && item.m_equipped;
                return false;
            }

            if (!CompanionsInvoker.CanEquip(__instance, item))
            {
                __result = false;
                return false;
            }

            if (equipped != null)
            {
                if (__instance == Player.m_localPlayer)
                {
                    __instance.Message(MessageHud.MessageType.Center, CompanionsLocalization.Localize("$companions_msg_unequip_first"));
                }

                __result = false;
                return false;
            }

            // The item is only flagged and cached; it never enters a vanilla equipment slot.
            item.m_equipped = true;
            CompanionsInvoker.SetEquipped(__instance, item);
            CompanionsInvoker.RefreshEquipment(__instance);
            __result = true;
            if (__instance == Player.m_localPlayer)
            {
                // Equipping by the local player queues a summon and tries to send it at once.
                CompanionsInvoker._pendingSummon = true;
                CompanionsInvoker.ProcessPendingSummon();
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem), new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    private static class Humanoid_UnequipItem_CompanionInvoker_Patch
    {
        // __state marks the calls allowed through, so the postfix acts only on those. During death
        // or an internal drag the invoker stays equipped. A local unequip that is not approved
        // becomes a server check, while unequips for other players pass straight through.
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, out bool __state)
        {
            __state = false;
            if (!(__instance is Player) || item == null || !item.m_equipped || !CompanionsInvoker.IsInvoker(item))
            {
                return true;
            }

            if (CompanionsInvoker._playerDeathInProgress || CompanionsInvoker._internalMove)
            {
                return false;
            }

            if (__instance == Player.m_localPlayer && !CompanionsInvoker.ApprovedUnequip.Contains(item))
            {
                CompanionsInvoker.BeginUnequip((Player)__instance, item, triggerEquipEffects);
                return false;
            }

            __state = true;
            return true;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __state)
        {
            // Acts only when the original method really cleared the equipped flag.
            if (!__state || item.m_equipped)
            {
                return;
            }

            CompanionsInvoker.SetEquipped(__instance, null);
            CompanionsInvoker.RefreshEquipment(__instance);
            if (__instance == Player.m_localPlayer)
            {
                var definition = CompanionsRegistry.ForInvoker(item);
                if (definition == null)
                {
                    return;
                }

                // Offline completion unsummons locally without discard. Otherwise the server is
                // asked, with the discard choice made earlier.
                if (CompanionsInvoker._offlineUnequip)
                {
                    CompanionsInvoker.UnsummonOffline((Player)__instance, definition, false);
                }
                else
                {
                    CompanionsInvoker.RequestUnsummon((Player)__instance, definition, CompanionsInvoker._discardOnCompletedUnequip, true);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class Player_OnDeath_CompanionInvoker_Patch
    {
        /// <summary>
        /// The death flag is set for every player that dies. Only the owning local player drops
        /// loaded companion contents and sends a DeathDrop request.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            CompanionsInvoker._playerDeathInProgress = true;
            if (__instance == null || __instance != Player.m_localPlayer || !__instance.IsOwner())
            {
                return;
            }

            CompanionsDeathDrop.DropLoaded(__instance);
            CompanionsNetwork.SendRequest(CompanionsNetwork.NextRequestId(), CompanionOp.DeathDrop, null, false, CompanionsInvoker.RequestBudget);
        }

        /// <summary>
        /// Clears the death flag even if OnDeath throws, and passes the exception on unchanged.
        /// </summary>
        private static Exception? Finalizer(Exception? __exception)
        {
            CompanionsInvoker._playerDeathInProgress = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped), new Type[] { typeof(ItemDrop.ItemData) })]
    private static class Humanoid_IsItemEquiped_CompanionInvoker_Patch
    {
        // Reports the cached invoker as equipped, since vanilla slots never hold it.
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance is Player && CompanionsInvoker.IsInvoker(item) && CompanionsInvoker.GetEquipped(__instance) == item)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    private static class Humanoid_UnequipAllItems_CompanionInvoker_Patch
    {
        /// <summary>
        /// Routes the invoker through UnequipItem so the prefix decides. For the local player
        /// without approval this only starts the server check, and during death it is refused.
        /// </summary>
        private static void Prefix(Humanoid __instance)
        {
            if (!(__instance is Player))
            {
                return;
            }

            var item = CompanionsInvoker.GetEquipped(__instance);
            if (item != null)
            {
                __instance.UnequipItem(item, false);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
    private static class Humanoid_DropItem_CompanionInvoker_Patch
    {
        // An equipped invoker cannot be dropped. The refusal message is shown only to the local
        // player.
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!(__instance is Player) || !CompanionsInvoker.IsInvoker(item) || !item.m_equipped)
            {
                return true;
            }

            if (__instance == Player.m_localPlayer)
            {
                CompanionsContainer.Show("$companions_msg_unequip_first");
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem), new Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) })]
    private static class InventoryGui_OnSelectedItem_CompanionInvoker_Patch
    {
        // Drag drops are checked with BlocksDrop. Move-modifier clicks are checked as a transfer
        // from the clicked grid into the open container. A drag that stays inside the local
        // inventory sets _internalMove for the duration of the original method.
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            if (grid == null)
            {
                return true;
            }

            var targetInventory = grid.GetInventory();
            var targetContainer = __instance.m_currentContainer;
            var usingDragStack = __instance.m_dragGo != null;
            var blocked = usingDragStack
                ? CompanionsInvoker.BlocksDrop(targetInventory, __instance.m_dragInventory, __instance.m_dragItem, __instance.m_dragAmount, pos)
                : mod == InventoryGrid.Modifier.Move && targetContainer != null && CompanionsInvoker.BlocksTransfer(targetInventory, item, targetContainer.GetInventory());
            if (blocked)
            {
                CompanionsContainer.Show("$companions_msg_unequip_first");
                return false;
            }

            CompanionsInvoker._internalMove = usingDragStack
                && CompanionsInvoker.IsLocalInventory(targetInventory)
                && targetInventory == __instance.m_dragInventory;
            return true;
        }

        // Clears _internalMove after the original method, even when it throws.
        private static Exception? Finalizer(Exception? __exception)
        {
            CompanionsInvoker._internalMove = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    private static class Inventory_MoveItemToThis_CompanionInvoker_Patch
    {
        // Covers transfers that do not go through the inventory GUI click handler.
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (!CompanionsInvoker.BlocksTransfer(fromInventory, item, __instance))
            {
                return true;
            }

            CompanionsContainer.Show("$companions_msg_unequip_first");
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned), new Type[] { typeof(bool) })]
    private static class Player_OnSpawned_CompanionInvoker_Patch
    {
        // Rescans the inventory whatever the cache holds. It then either queues a summon, when
        // none is in flight, or asks for a reconcile, and processes it at once.
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            CompanionsInvoker.Initialize();
            CompanionsInvoker.Resync(__instance);
            if (CompanionsInvoker.GetEquipped(__instance) != null)
            {
                CompanionsInvoker.RefreshEquipment(__instance);
                CompanionsInvoker._pendingSummon = !CompanionsNetwork.IsPending(CompanionsInvoker._summonRequestId);
            }
            else
            {
                CompanionsInvoker._reconcilePending = true;
            }

            CompanionsInvoker.ProcessPendingSummon();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnDestroy))]
    private static class Humanoid_OnDestroy_CompanionInvoker_Patch
    {
        /// <summary>
        /// Drops the cache entries for any destroyed player. Pending requests are forgotten only
        /// when that player is the local one.
        /// </summary>
        private static void Postfix(Humanoid __instance)
        {
            if (!(__instance is Player))
            {
                return;
            }

            CompanionsInvoker.EquippedItems.Remove(__instance);
            CompanionsInvoker.EmptyResyncAt.Remove(__instance);
            if (__instance == Player.m_localPlayer)
            {
                CompanionsInvoker.ClearPendingUnequip();
                CompanionsInvoker.ClearUnequipUnsummon();
                CompanionsInvoker._pendingSummon = false;
                CompanionsInvoker._summonRequestId = 0;
                CompanionsInvoker.ResetReconcile();
            }
        }
    }
}
