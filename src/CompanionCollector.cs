/*
 * Makes a companion pick up loose item drops and harvest pickables near it, storing them in its
 * container inventory. A collector joins the static Active set only while its network view is
 * owned locally. Scans come from trigger hits, nearby-drop notices, inventory changes and a timed
 * poll, and each runs ScanNearby. A scan either collects in reach at once or sets a far target
 * that Update tracks each second through a floating anchor. Static state (Active, the pickable
 * registry, the template cache) is shared by every collector and is cleared by ResetStatics or
 * when the last collector leaves.
 */
using System.Collections.Generic;
using BiomeLock.API;
using UnityEngine;

namespace Companions;

public sealed class CompanionCollector : MonoBehaviour
{
    /// <summary>
    /// Custom-data key that marks an inventory item as a selection; in MarkedItems mode only
    /// prefabs with a marked item in the inventory are gathered.
    /// </summary>
    internal const string SelectionKey = "caldebex.companions.collect";
    private const float PickableScanInterval = 2f;
    private const float TrackInterval = 1f;
    private const float TargetApproachDistance = 3.2f;
    private const float TargetTimeout = 20f;
    private const float FailedRetryDelay = 15f;
    /// <summary>
    /// Every 256th registration purges destroyed pickables from the set, so the registry does not
    /// grow without bound between scans.
    /// </summary>
    private const int PickablePurgeInterval = 256;
    /// <summary>
    /// Upper bound for the doubling overlap buffer, which starts at 256 and doubles up to 8192.
    /// </summary>
    private const int MaxOverlapBuffer = 8192;
    private static readonly HashSet<CompanionCollector> Active = new();
    private static readonly HashSet<Pickable> Pickables = new();
    /// <summary>
    /// Scratch list for destroyed pickables, because a HashSet cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<Pickable> DeadPickables = new();
    /// <summary>
    /// One-stack item per prefab, cloned once and reused for capacity, weight and block checks on
    /// pickable yields.
    /// </summary>
    private static readonly Dictionary<GameObject, ItemDrop.ItemData> Templates = new();
    private readonly HashSet<string> _selectedPrefabs = new();
    private static Collider[] _overlapBuffer = new Collider[256];
    /// <summary>
    /// -1 means "not resolved". If the "item" layer does not exist, it stays -1, lookup is retried
    /// on each access, and -1 used as a query mask matches all layers.
    /// </summary>
    private static int _itemLayerMask = -1;
    private static int _pickableRegistrations;
    private static bool _pickablesSeeded;
    private ZNetView _view;
    private Inventory _inventory;
    private CompanionIdentity _identity;
    private SphereCollider _sensor;
    private bool _started;
    private bool _active;
    private bool _collecting;
    private bool _scanPending;
    /// <summary>
    /// Negative times on _pollAt and _trackAt mean the timer is off; Update tests `&gt;= 0f` before
    /// comparing.
    /// </summary>
    private float _pollAt = -1f;
    private float _trackAt = -1f;
    private ItemDrop _targetDrop;
    private Pickable _targetPickable;
    private GameObject _targetAnchor;
    private float _targetStarted;
    /// <summary>
    /// Only one failed drop and one failed pickable are remembered, each with its own expiry time,
    /// so a newer timeout replaces the older one.
    /// </summary>
    private ItemDrop _failedDrop;
    private float _failedUntil;
    private Pickable _failedPickable;
    private float _failedPickableUntil;
    private Player _owner;
    /// <summary>
    /// Frame stamps for the per-frame caches of Owner and _selectedPrefabs; -1 forces a rebuild.
    /// </summary>
    private int _ownerFrame = -1;
    private int _selectedFrame = -1;
    private float _biomeCheckAt;
    private bool _biomeLocked;

    internal static bool AnyActive => Active.Count > 0;
    /// <summary>
    /// Falls back to MarkedItems while the config entry is still null.
    /// </summary>
    private static CompanionCollectionMode Mode => CompanionsPlugin.CollectionMode?.Value ?? CompanionCollectionMode.MarkedItems;

    private static CompanionCollectionMode PickableMode =>
        CompanionsPlugin.PickableMode?.Value ?? CompanionCollectionMode.MarkedItems;

    private static bool AnyModeEnabled => Mode != CompanionCollectionMode.None || PickableMode != CompanionCollectionMode.None;

    /// <summary>
    /// Each radius reads its config value, or the default, clamped into its min/max range, so bad
    /// config cannot yield a zero or huge sphere.
    /// </summary>
    private static float Radius => Mathf.Clamp(CompanionsPlugin.CollectionRadius?.Value ?? CompanionsDefaults.PickupRadius,
        CompanionsDefaults.MinPickupRadius, CompanionsDefaults.MaxPickupRadius);

    private static float DetectionRadius =>
        Mathf.Clamp(CompanionsPlugin.CollectionDetectionRadius?.Value ?? CompanionsDefaults.DropDetectionRadius,
            CompanionsDefaults.MinDetectionRadius, CompanionsDefaults.MaxDetectionRadius);

    private static float PickableDetectionRadius =>
        Mathf.Clamp(CompanionsPlugin.PickableDetectionRadius?.Value ?? CompanionsDefaults.PickableDetectionRadius,
            CompanionsDefaults.MinDetectionRadius, CompanionsDefaults.MaxDetectionRadius);

    private static float MaxOwnerDistance => Mathf.Clamp(CompanionsPlugin.CollectionMaxOwnerDistance?.Value ?? CompanionsDefaults.MaxOwnerDistance,
        CompanionsDefaults.MinOwnerDistance, CompanionsDefaults.MaxMaxOwnerDistance);

    private static int ItemLayerMask
    {
        get
        {
            if (_itemLayerMask == -1)
            {
                var resolved = LayerMask.GetMask("item");
                _itemLayerMask = resolved != 0 ? resolved : -1;
            }

            return _itemLayerMask;
        }
    }

    /// <summary>
    /// The companion counts as following when its ZDO holds a non-empty follow string.
    /// </summary>
    private bool IsFollowing =>
        _view != null && _view.IsValid() && !string.IsNullOrEmpty(_view.GetZDO().GetString(ZDOVars.s_follow, ""));

    /// <summary>
    /// Looked up at most once per frame, because scans call it many times per candidate.
    /// </summary>
    private Player Owner
    {
        get
        {
            if (_ownerFrame != Time.frameCount)
            {
                _ownerFrame = Time.frameCount;
                _owner = _view != null && _view.IsValid() ? CompanionsState.FindOwner(_view.GetZDO()) : null;
            }

            return _owner;
        }
    }

    internal static void RegisterPickable(Pickable pickable)
    {
        // Registrations are ignored until SeedPickables has run; the seed uses FindObjectsByType,
        // so pickables that already exist are caught then anyway.
        if (!_pickablesSeeded || pickable == null) return;
        Pickables.Add(pickable);
        if (++_pickableRegistrations % PickablePurgeInterval == 0) PurgeDeadPickables();
    }

    /// <summary>
    /// Makes a trigger ignore every layer except "item". If that layer is missing, no layers are
    /// excluded.
    /// </summary>
    internal static void ApplyLayerFilter(Collider trigger)
    {
        if (trigger == null) return;
        var mask = ItemLayerMask;
        // Excluding the complement of the mask keeps only item-layer colliders.
        trigger.excludeLayers = mask == -1 ? 0 : ~mask;
    }

    internal static bool IsSelected(ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey(SelectionKey);

    internal static void RefreshSensors()
    {
        foreach (var collector in Active) collector.RefreshSensor();
    }

    /// <summary>
    /// Wakes every active collector within the larger of pickup and detection radius of a new drop,
    /// compared by squared distance to avoid a square root. Example: radius 4 gives 16, so a
    /// collector 3.9 units away (15.21) is notified.
    /// </summary>
    internal static void NotifyNearby(ItemDrop drop)
    {
        if (drop == null) return;
        var scanRadius = Mathf.Max(Radius, DetectionRadius);
        var scanRadiusSquared = scanRadius * scanRadius;
        var point = drop.transform.position;
        foreach (var collector in Active)
        {
            if (collector != null && (collector.transform.position - point).sqrMagnitude <= scanRadiusSquared)
                collector.ScheduleScan();
        }
    }

    /// <summary>
    /// Wipes all shared state, including the seeded pickable set and cached templates.
    /// </summary>
    internal static void ResetStatics()
    {
        Active.Clear();
        ReleasePickables();
        Templates.Clear();
    }

    internal void ScheduleScan() => _scanPending = true;

    /// <summary>
    /// Syncs membership in Active with network ownership. It only runs after Start has resolved the
    /// view, inventory and sensor.
    /// </summary>
    internal void UpdateActive()
    {
        if (!_started) return;
        var shouldBeActive = _view != null && _view.IsValid() && _view.IsOwner();
        if (shouldBeActive == _active)
        {
            // Ownership unchanged but still active: a rescan is queued so the caller's change is
            // seen.
            if (shouldBeActive) ScheduleScan();
            return;
        }

        _active = shouldBeActive;
        if (shouldBeActive)
        {
            Active.Add(this);
            RefreshSensor();
            ScheduleScan();
        }
        else Deactivate();
    }

    /// <summary>
    /// Clears the target and the tracking timer but keeps the anchor object so the next target can
    /// reuse it.
    /// </summary>
    internal void CancelTarget()
    {
        _trackAt = -1f;
        _targetDrop = null;
        _targetPickable = null;
        SetCollecting(false);
    }

    /// <summary>
    /// Resumes flying to the current target for the given character. It returns false and cancels
    /// when following stopped, the owner is too far or the target is no longer collectable.
    /// </summary>
    internal bool RestoreTarget(Character character)
    {
        // `&&` binds tighter than `||`: this fails when there is no target at all, or when the
        // anchor is gone.
        if (_targetDrop == null && _targetPickable == null || _targetAnchor == null) return false;
        if (!IsFollowing || IsOwnerTooFar() || !TargetStillValid())
        {
            CancelTarget();
            return false;
        }

        UpdateTargetPosition();
        CompanionsFlight.FollowCollectionTarget(character, _targetAnchor);
        return true;
    }

    private static void PurgeDeadPickables()
    {
        foreach (var pickable in Pickables)
        {
            // A Unity object that has been destroyed compares equal to null, so destroyed
            // pickables are found here.
            if (pickable == null) DeadPickables.Add(pickable);
        }

        for (var i = 0; i < DeadPickables.Count; i++) Pickables.Remove(DeadPickables[i]);
        DeadPickables.Clear();
    }

    private static void SeedPickables()
    {
        if (_pickablesSeeded) return;
        _pickablesSeeded = true;
        Pickables.Clear();
        foreach (var pickable in FindObjectsByType<Pickable>(FindObjectsSortMode.None)) Pickables.Add(pickable);
    }

    private static void ReleasePickables()
    {
        _pickablesSeeded = false;
        _pickableRegistrations = 0;
        Pickables.Clear();
        DeadPickables.Clear();
    }

    /// <summary>
    /// A point is protected by any enabled ward whose horizontal radius covers it. Wards built by
    /// the companion's owner are skipped. With ownerId 0, every enabled ward covering the point
    /// protects it.
    /// </summary>
    private static bool IsWardProtected(Vector3 point, long ownerId)
    {
        var areas = PrivateArea.m_allAreas;
        if (areas == null) return false;
        foreach (var area in areas)
        {
            if (area == null || Utils.DistanceXZ(area.transform.position, point) >= area.m_radius) continue;
            var wardView = area.m_nview;
            var piece = area.m_piece;
            if (wardView == null || !wardView.IsValid() || !wardView.GetZDO().GetBool(ZDOVars.s_enabled, false)) continue;
            if (ownerId != 0L && piece != null && piece.GetCreator() == ownerId) continue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Retries with a doubled buffer while the result fills it exactly, since a full buffer may
    /// have dropped colliders. Once the buffer reaches 8192, a full result is returned as is.
    /// </summary>
    private static int OverlapItems(Vector3 position, float radius)
    {
        while (true)
        {
            // Triggers are included because drops may be detected through trigger colliders.
            var count = Physics.OverlapSphereNonAlloc(position, radius, _overlapBuffer, ItemLayerMask, QueryTriggerInteraction.Collide);
            if (count < _overlapBuffer.Length || _overlapBuffer.Length >= MaxOverlapBuffer) return count;
            _overlapBuffer = new Collider[_overlapBuffer.Length * 2];
        }
    }

    private static ItemDrop.ItemData GetTemplate(GameObject prefab)
    {
        if (prefab == null) return null;
        if (Templates.TryGetValue(prefab, out var cached)) return cached;
        // Only successful clones are cached, so a prefab without ItemDrop is looked up again on
        // each call.
        var template = CreateItem(prefab, 1);
        if (template != null) Templates[prefab] = template;
        return template;
    }

    private static ItemDrop.ItemData CreateItem(GameObject prefab, int stack)
    {
        var component = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (component == null || component.m_itemData == null) return null;
        // The prefab's item data is cloned so that the stack and world level set here don't change
        // the prefab's item.
        var item = component.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_worldLevel = (byte)Game.m_worldLevel;
        return item;
    }

    /// <summary>
    /// Unscaled pickables give m_amount. Otherwise the game's drop scaling applies, but never below
    /// m_minAmountScaled.
    /// </summary>
    private static int HarvestAmount(Pickable pickable)
    {
        return pickable.m_dontScale ? pickable.m_amount : Mathf.Max(pickable.m_minAmountScaled,
            Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
    }

    /// <summary>
    /// Finds the sensor, network view and container inventory. Without any of them the collector
    /// never starts or activates.
    /// </summary>
    private void Start()
    {
        _sensor = GetComponent<SphereCollider>();
        ApplyLayerFilter(_sensor);
        _view = GetComponentInParent<ZNetView>();
        var container = GetComponentInParent<Container>();
        _inventory = container != null ? container.GetInventory() : null;
        if (_view == null || _inventory == null || _sensor == null) return;

        // Inverts the parent's world scale on each axis so the sensor sphere's radius is in world
        // units. Axes under 0.001 keep scale 1 to avoid dividing by near zero. Example: parent
        // scale 2 gives local 0.5.
        var scale = transform.parent.lossyScale;
        transform.localScale = new Vector3(Mathf.Abs(scale.x) > 0.001f ? 1f / Mathf.Abs(scale.x) : 1f,
            Mathf.Abs(scale.y) > 0.001f ? 1f / Mathf.Abs(scale.y) : 1f, Mathf.Abs(scale.z) > 0.001f ? 1f / Mathf.Abs(scale.z) : 1f);
        // Inventory changes trigger rescans and invalidate the selection cache.
        _inventory.m_onChanged += OnInventoryChanged;

        // The sensor stays off until RefreshSensor enables it for an active collector with drop
        // collection on.
        _sensor.enabled = false;
        _started = true;
        UpdateActive();
    }

    private void Update()
    {
        if (!_active) return;
        var now = Time.time;
        // Biome lock is rechecked once a second. When the lock lifts, a rescan is queued so
        // collection resumes without waiting for another event.
        if (now >= _biomeCheckAt)
        {
            _biomeCheckAt = now + TrackInterval;
            var locked = IsOwnerBiomeLocked();
            if (locked != _biomeLocked)
            {
                _biomeLocked = locked;
                if (!locked) ScheduleScan();
            }
        }

        // Tracking a target runs at most once per TrackInterval.
        if (_trackAt >= 0f && now >= _trackAt)
        {
            _trackAt = now + TrackInterval;
            TrackTarget();
        }

        // The timed poll is the only periodic way to find pickables, since they raise no trigger.
        // It is skipped while a target exists because tracking handles that.
        if (_pollAt >= 0f && now >= _pollAt)
        {
            _pollAt = now + PickableScanInterval;
            if (_targetDrop == null && _targetPickable == null) ScanNearby();
        }

        // The flag is cleared before scanning so a scan can queue another one for the next frame.
        if (_scanPending)
        {
            _scanPending = false;
            ScanNearby();
        }
    }

    private void OnDestroy()
    {
        CancelTarget();
        // The anchor is this collector's own helper object, so it is destroyed with it.
        if (_targetAnchor != null) Destroy(_targetAnchor);
        _targetAnchor = null;
        if (_active)
        {
            _active = false;
            RemoveActive();
        }

        if (_inventory != null) _inventory.m_onChanged -= OnInventoryChanged;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!_active) return;
        // Any item drop entering the trigger queues a scan; the scan itself decides whether to
        // take it.
        var drop = other.GetComponentInParent<ItemDrop>();
        if (drop != null) ScheduleScan();
    }

    private void OnInventoryChanged()
    {
        // Forces IsPrefabSelected to rebuild, since marked items may have changed. AddItem during
        // our own collecting raises this event too, and _collecting stops that from queuing a
        // redundant scan.
        _selectedFrame = -1;
        if (!_collecting) ScheduleScan();
    }

    private void Deactivate()
    {
        RemoveActive();
        CancelTarget();
        _scanPending = false;
        _pollAt = -1f;
        if (_sensor != null) _sensor.enabled = false;
    }

    /// <summary>
    /// When the last collector leaves, the pickable registry is released; the next pickable scan
    /// reseeds it.
    /// </summary>
    private void RemoveActive()
    {
        Active.Remove(this);
        if (Active.Count == 0) ReleasePickables();
    }

    /// <summary>
    /// Applies the current config: sensor radius, sensor on/off, and a poll start spread 0.5 to 2
    /// seconds so collectors don't scan in the same frame.
    /// </summary>
    private void RefreshSensor()
    {
        if (_sensor == null) return;
        _sensor.radius = Mathf.Max(Radius, DetectionRadius);
        _sensor.enabled = _active && Mode != CompanionCollectionMode.None;
        _pollAt = _active && PickableMode != CompanionCollectionMode.None ? Time.time + Random.Range(0.5f, PickableScanInterval) : -1f;
        // Cancels a target whose kind was just disabled: the condition holds when a target exists
        // and each present kind's mode is None.
        if ((_targetDrop == null || Mode == CompanionCollectionMode.None) && (_targetPickable == null || PickableMode == CompanionCollectionMode.None) &&
            (_targetDrop != null || _targetPickable != null))
        {
            CancelTarget();
            if (_view != null) CompanionsFlight.RestoreFollow(_view.gameObject, false);
        }

        if (AnyModeEnabled) ScanNearby();
    }

    private bool IsOwnerTooFar()
    {
        var owner = Owner;
        return owner == null || Utils.DistanceXZ(owner.transform.position, transform.position) > MaxOwnerDistance;
    }

    private bool IsBeyondOwnerRange(Vector3 point)
    {
        var owner = Owner;
        return owner == null || Utils.DistanceXZ(owner.transform.position, point) > MaxOwnerDistance;
    }

    /// <summary>
    /// Drops are tried first; pickables are scanned only when no drop is taken or targeted.
    /// </summary>
    private void ScanNearby()
    {
        // Re-entry while an item is being stored is refused.
        if (_collecting || !CanCollect()) return;
        if (_targetDrop != null || _targetPickable != null)
        {
            TrackTarget();
            return;
        }

        if (IsOwnerTooFar()) return;

        if (ScanDrops()) return;
        ScanPickables();
    }

    private bool ScanDrops()
    {
        if (Mode == CompanionCollectionMode.None) return false;
        var scanRadius = Mathf.Max(Radius, DetectionRadius);
        ItemDrop nearest = null;
        var nearestDistance = float.MaxValue;
        var count = OverlapItems(transform.position, scanRadius);
        for (var i = 0; i < count; i++)
        {
            var collider = _overlapBuffer[i];
            // Slots are cleared as read so the static buffer holds no references to colliders
            // after the scan.
            _overlapBuffer[i] = null;
            if (collider == null) continue;
            var drop = collider.GetComponentInParent<ItemDrop>();
            // A drop that recently timed out is skipped until _failedUntil.
            if (drop == null || drop == _failedDrop && Time.time < _failedUntil || !CanTake(drop, out _)) continue;
            var distance = (transform.position - drop.transform.position).sqrMagnitude;
            if (distance >= nearestDistance) continue;
            nearest = drop;
            nearestDistance = distance;
        }

        if (nearest == null) return false;
        if (nearestDistance <= Radius * Radius && TryCollect(nearest))
        {
            // Another scan is queued so further drops in reach are taken one per frame.
            ScheduleScan();
            return true;
        }

        StartTarget(nearest, null);
        return true;
    }

    private void ScanPickables()
    {
        if (PickableMode == CompanionCollectionMode.None) return;
        // The pickable set is seeded lazily on the first pickable scan.
        SeedPickables();
        if (Pickables.Count == 0) return;
        var scanRadius = Mathf.Max(Radius, PickableDetectionRadius);
        var scanRadiusSquared = scanRadius * scanRadius;
        var position = transform.position;
        Pickable nearest = null;
        var nearestDistance = float.MaxValue;
        foreach (var pickable in Pickables)
        {
            if (pickable == null)
            {
                DeadPickables.Add(pickable);
                continue;
            }

            var distance = (position - pickable.transform.position).sqrMagnitude;
            // Cheap distance tests run before CanHarvest, which does ward, inventory and weight
            // checks.
            if (distance > scanRadiusSquared || distance >= nearestDistance || pickable == _failedPickable && Time.time < _failedPickableUntil || !CanHarvest(pickable)) continue;
            nearest = pickable;
            nearestDistance = distance;
        }

        // Destroyed entries found during the loop are removed after it, since the set can't change
        // mid-enumeration.
        if (DeadPickables.Count > 0)
        {
            for (var i = 0; i < DeadPickables.Count; i++) Pickables.Remove(DeadPickables[i]);
            DeadPickables.Clear();
        }

        if (nearest == null) return;
        if (nearestDistance <= Radius * Radius && TryHarvest(nearest)) ScheduleScan();
        else StartTarget(null, nearest);
    }

    private bool CanCollect()
    {
        // Collecting needs local ownership, an enabled mode, a non-overweight companion, no
        // dungeon-wait flag and no biome lock for the owner.
        return _active && AnyModeEnabled && _view != null && _view.IsValid() && _view.IsOwner() && _inventory != null && !CompanionWeight.IsOverweight(_view.GetZDO()) &&
               !_view.GetZDO().GetBool(CompanionsFlight.DungeonWaitKey, false) && !IsOwnerBiomeLocked();
    }

    private bool IsOwnerBiomeLocked()
    {
        var owner = Owner;
        if (owner == null || owner != Player.m_localPlayer) return false; // Only the owner-peer enforces BiomeLock on its own collector.

        return BiomeLockAPI.API.IsRestricted();
    }

    private void SetCollecting(bool collecting)
    {
        // The identity component is fetched lazily and cached.
        if (_identity == null && _view != null) _identity = _view.GetComponent<CompanionIdentity>();
        if (_identity != null) _identity.Collecting = collecting;
    }

    private bool TargetStillValid()
    {
        if (_targetDrop != null) return CanTake(_targetDrop, out _);
        if (_targetPickable != null) return CanHarvest(_targetPickable);
        return false;
    }

    /// <summary>
    /// Only followers whose owner is in range get a target. The previous target is cancelled first,
    /// and the anchor is created once and reused.
    /// </summary>
    private void StartTarget(ItemDrop drop, Pickable pickable)
    {
        if (!IsFollowing || IsOwnerTooFar() || _view == null) return;
        if (drop == null && pickable == null) return;
        var character = _view.GetComponent<Character>();
        if (character == null) return;
        CancelTarget();
        _targetDrop = drop;
        _targetPickable = pickable;
        if (_targetAnchor == null) _targetAnchor = new GameObject("CompanionCollectionTarget");
        SetCollecting(true);
        _targetStarted = Time.time;
        UpdateTargetPosition();
        CompanionsFlight.FollowCollectionTarget(character, _targetAnchor);
        // The first tracking tick is one interval from now.
        _trackAt = Time.time + TrackInterval;
    }

    /// <summary>
    /// Places the anchor CompanionsFlight.Height above the target and pushes it horizontally along
    /// the companion-to-target direction by max(0, 3.2 - Radius). Example: Radius 2 places it 1.2
    /// units past the target. The push is skipped when the companion stands almost on top of it.
    /// </summary>
    private void UpdateTargetPosition()
    {
        var target = TargetTransform;
        if (target == null || _targetAnchor == null || _view == null) return;
        var position = target.position + Vector3.up * CompanionsFlight.Height;
        var towardCompanion = target.position - _view.transform.position;
        towardCompanion.y = 0f;
        if (towardCompanion.sqrMagnitude > 0.01f)
            position += towardCompanion.normalized * Mathf.Max(0f, TargetApproachDistance - Radius);
        _targetAnchor.transform.position = position;
    }

    private Transform TargetTransform
    {
        get
        {
            if (_targetDrop != null) return _targetDrop.transform;
            return _targetPickable != null ? _targetPickable.transform : null;
        }
    }

    /// <summary>
    /// Ends the target when it is gone or invalid. A target not reached within 20 seconds is marked
    /// failed for 15 seconds. Within pickup radius it collects; otherwise it moves the anchor.
    /// </summary>
    private void TrackTarget()
    {
        var target = TargetTransform;
        if (target == null || _targetAnchor == null || !IsFollowing || IsOwnerTooFar() || !TargetStillValid())
        {
            FinishTarget();
            return;
        }

        if (Time.time - _targetStarted > TargetTimeout)
        {
            if (_targetDrop != null)
            {
                _failedDrop = _targetDrop;
                _failedUntil = Time.time + FailedRetryDelay;
            }
            else
            {
                _failedPickable = _targetPickable;
                _failedPickableUntil = Time.time + FailedRetryDelay;
            }

            FinishTarget();
            return;
        }

        // The reach test uses the view's transform here, while TryCollect and TryHarvest measure
        // from the sensor's transform.
        if ((_view.transform.position - target.position).sqrMagnitude <= Radius * Radius)
        {
            var collected = _targetDrop != null ? TryCollect(_targetDrop) : TryHarvest(_targetPickable);
            if (collected)
            {
                FinishTarget();
                return;
            }
        }

        UpdateTargetPosition();
    }

    /// <summary>
    /// Looks for the next target right away. Normal following is restored only when the scan found
    /// nothing to chase.
    /// </summary>
    private void FinishTarget()
    {
        CancelTarget();
        ScanNearby();
        if (_targetDrop == null && _targetPickable == null && _view != null)
        {
            CompanionsFlight.RestoreFollow(_view.gameObject, true);
            ScheduleScan();
        }
    }

    /// <summary>
    /// Checks that a drop may be taken and outputs room for it. Capacity is the free space in
    /// same-type stacks plus empty slots times max stack. Example: max stack 50, one stack of 30
    /// and one empty slot give 20 + 50 = 70. An 80 stack is taken as 70 in MarkedItems mode but
    /// rejected in other modes, which need the whole stack to fit.
    /// </summary>
    private bool CanTake(ItemDrop drop, out int capacity)
    {
        capacity = 0;
        if (Mode == CompanionCollectionMode.None || !CanCollect() || drop == null || IsWardProtected(drop.transform.position, _view.GetZDO().GetLong(CompanionsState.OwnerKey, 0L))) return false;
        if (IsBeyondOwnerRange(drop.transform.position)) return false;
        var nview = drop.m_nview;
        if (nview == null || !nview.IsValid()) return false;
        // Loads the drop's item data from its ZDO before it is inspected.
        drop.Load();
        var item = drop.m_itemData;
        if (item == null || item.m_dropPrefab == null || item.m_stack <= 0 || !IsOwnDrop(nview.GetZDO(), item) || CompanionsContainer.IsBlocked(_inventory, item)) return false;
        var mode = Mode;
        var prefabName = Utils.GetPrefabName(item.m_dropPrefab);
        if (mode == CompanionCollectionMode.MarkedItems && !IsPrefabSelected(prefabName)) return false;

        var free = 0;
        foreach (var slot in _inventory.GetAllItems())
        {
            if (slot.IsSameType(item)) free += Mathf.Max(0, slot.m_shared.m_maxStackSize - slot.m_stack);
        }

        var emptySpace = _inventory.GetEmptySlots() * item.m_shared.m_maxStackSize;
        capacity = free + emptySpace;
        var packedAmount = mode == CompanionCollectionMode.MarkedItems ? Mathf.Min(item.m_stack, capacity) : item.m_stack;
        // Weight is checked against only the amount that would actually be stored.
        if (!CanCarry(item, packedAmount)) return false;
        return mode == CompanionCollectionMode.MarkedItems ? capacity > 0 : capacity >= item.m_stack;
    }

    /// <summary>
    /// Drops never picked up are anyone's. Picked-up drops must have a ZDO user id that is null,
    /// unknown-former, or the owner's user id.
    /// </summary>
    private bool IsOwnDrop(ZDO dropZdo, ItemDrop.ItemData item)
    {
        if (!item.m_pickedUp) return true;

        var ownerId = dropZdo.m_uid.UserID;
        if (ownerId == ZDOID.NullUser || ownerId == ZDOID.UnknownFormerUser) return true;
        var owner = Owner;
        return owner != null && ownerId == owner.GetZDOID().UserID;
    }

    /// <summary>
    /// Builds a per-frame set of prefab names of marked inventory items, so many candidates in one
    /// scan share one pass over the inventory.
    /// </summary>
    private bool IsPrefabSelected(string prefabName)
    {
        if (_selectedFrame != Time.frameCount)
        {
            _selectedFrame = Time.frameCount;
            _selectedPrefabs.Clear();
            foreach (var item in _inventory.GetAllItems())
            {
                if (IsSelected(item) && item.m_dropPrefab != null) _selectedPrefabs.Add(Utils.GetPrefabName(item.m_dropPrefab));
            }
        }

        return _selectedPrefabs.Contains(prefabName);
    }

    /// <summary>
    /// Room for an item is the free stack space by item name and world level plus empty slots times
    /// max stack.
    /// </summary>
    private int FreeCapacity(ItemDrop.ItemData item)
    {
        return _inventory.FindFreeStackSpace(item.m_shared.m_name, Game.m_worldLevel) + _inventory.GetEmptySlots() * item.m_shared.m_maxStackSize;
    }

    /// <summary>
    /// The check passes when weight limits are off or the companion has no registry entry.
    /// Otherwise current weight plus the new amount must stay strictly below MaxCarryWeight.
    /// </summary>
    private bool CanCarry(ItemDrop.ItemData item, int amount)
    {
        if (!CompanionWeight.Enabled) return true;
        var creature = CompanionsRegistry.ForCompanion(_view.GetZDO());
        return creature == null || _inventory.GetTotalWeight() + item.GetWeight(amount) < creature.MaxCarryWeight;
    }

    /// <summary>
    /// Like CanTake, but judged on the cached one-stack template, because the yield is not yet
    /// spawned. MarkedItems needs any room; other modes need room for at least max(1, m_amount).
    /// </summary>
    private bool CanHarvest(Pickable pickable)
    {
        if (PickableMode == CompanionCollectionMode.None || !CanCollect() || pickable == null || pickable.m_itemPrefab == null) return false;
        var nview = pickable.m_nview;
        // A pickable already picked, not enabled, or owned by another peer is skipped.
        if (nview == null || !nview.IsValid() || pickable.GetPicked() || pickable.GetEnabled != 1 || IsControlledByOtherPeer(nview.GetZDO())) return false;
        if (pickable.m_tarPreventsPicking)
        {
            var floating = pickable.GetComponent<Floating>();
            if (floating != null && floating.IsInTar()) return false;
        }

        var mode = PickableMode;
        if (mode == CompanionCollectionMode.MarkedItems && !IsPrefabSelected(Utils.GetPrefabName(pickable.m_itemPrefab))) return false;
        var template = GetTemplate(pickable.m_itemPrefab);
        if (template == null || CompanionsContainer.IsBlocked(_inventory, template)) return false;

        var position = pickable.transform.position;
        if (IsWardProtected(position, _view.GetZDO().GetLong(CompanionsState.OwnerKey, 0L))) return false;
        if (IsBeyondOwnerRange(position)) return false;
        var freeCapacity = FreeCapacity(template);
        var firstAmount = Mathf.Max(1, pickable.m_amount);
        if (!CanCarry(template, Mathf.Min(firstAmount, freeCapacity))) return false;
        return mode == CompanionCollectionMode.MarkedItems ? freeCapacity > 0 : freeCapacity >= Mathf.Max(1, pickable.m_amount);
    }

    /// <summary>
    /// Owner 0 means no peer owns the ZDO, which counts as free to claim.
    /// </summary>
    private static bool IsControlledByOtherPeer(ZDO zdo)
    {
        var owner = zdo.GetOwner();
        return owner != 0L && owner != ZDOMan.GetSessionID();
    }

    /// <summary>
    /// Harvests in place after rechecking reach and weight. It claims network ownership and gives
    /// up unless ownership holds and the pickable is still unpicked.
    /// </summary>
    private bool TryHarvest(Pickable pickable)
    {
        if (_collecting || !CanHarvest(pickable) || (transform.position - pickable.transform.position).sqrMagnitude > Radius * Radius || IsOwnerTooFar()) return false;
        var amount = HarvestAmount(pickable);
        var template = GetTemplate(pickable.m_itemPrefab);
        if (template == null || !CanCarry(template, Mathf.Min(amount, FreeCapacity(template)))) return false;

        var nview = pickable.m_nview;
        nview.ClaimOwnership();
        if (!nview.IsOwner() || pickable.GetPicked()) return false;

        _collecting = true;
        try
        {
            // Reproduces the picking side effects: effect, main yield, extra drops, aggravating
            // nearby AI, then the picked RPC to every peer.
            var effectPosition = pickable.m_pickEffectAtSpawnPoint ? pickable.transform.position + pickable.GetSpawnOffset() : pickable.transform.position;
            pickable.m_pickEffector.Create(effectPosition, Quaternion.identity, null, 1f, -1, default);
            StoreOrDrop(pickable, pickable.m_itemPrefab, amount);
            if (!pickable.m_extraDrops.IsEmpty())
            {
                foreach (var drop in pickable.m_extraDrops.GetDropListItems())
                {
                    if (drop != null && drop.m_dropPrefab != null) StoreOrDrop(pickable, drop.m_dropPrefab, drop.m_stack);
                }
            }

            if (pickable.m_aggravateRange > 0f) BaseAI.AggravateAllInArea(pickable.transform.position, pickable.m_aggravateRange, BaseAI.AggravatedReason.Theif);
            nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
            return true;
        }
        finally
        {
            _collecting = false;
        }
    }

    /// <summary>
    /// Stores as much as fits in chunks capped by max stack and free capacity, then drops the rest
    /// at the pickable. Example: 7 items, max stack 5, room 3: 3 are stored, the next loop finds no
    /// room, and 4 are dropped as one stack.
    /// </summary>
    private void StoreOrDrop(Pickable pickable, GameObject prefab, int amount)
    {
        var template = GetTemplate(prefab);
        if (template == null || amount <= 0) return;
        var remaining = amount;
        var blocked = CompanionsContainer.IsBlocked(_inventory, template);
        while (!blocked && remaining > 0)
        {
            var stack = Mathf.Min(remaining, template.m_shared.m_maxStackSize, FreeCapacity(template));
            if (stack <= 0) break;
            var stored = CreateItem(prefab, stack);
            // Storing stops at the first failure, and what is left is dropped rather than lost.
            if (stored == null || !CanCarry(stored, stack) || !_inventory.AddItem(stored)) break;
            remaining -= stack;
        }

        var drops = 0;
        while (remaining > 0)
        {
            var stack = Mathf.Min(remaining, template.m_shared.m_maxStackSize);
            // Each dropped stack gets the next index, starting at 0.
            pickable.Drop(prefab, drops++, stack);
            remaining -= stack;
        }
    }

    private bool TryCollect(ItemDrop drop)
    {
        if (_collecting || !CanTake(drop, out var capacity) || (transform.position - drop.transform.position).sqrMagnitude > Radius * Radius || IsOwnerTooFar()) return false;
        var nview = drop.m_nview;
        // A drop that can't be picked up yet requests ownership and fails this time; a later
        // tracking tick retries it.
        if (!drop.CanPickup(false))
        {
            drop.RequestOwn();
            return false;
        }

        _collecting = true;
        try
        {
            var item = drop.m_itemData;
            // Stores a clone, trimmed to the packed amount. The selection key is removed so the
            // stored copy is not a marked item.
            var stored = item.Clone();
            var packedAmount = Mode == CompanionCollectionMode.MarkedItems ? Mathf.Min(item.m_stack, capacity) : item.m_stack;
            stored.m_stack = packedAmount;
            stored.m_customData.Remove(SelectionKey);
            if (!CanCarry(stored, packedAmount)) return false;
            var added = _inventory.AddItem(stored);
            // The world drop is changed only if this peer owns it: destroyed when fully stored, or
            // reduced and saved back to its ZDO when only part fit.
            if (added && nview.IsOwner())
            {
                if (packedAmount == item.m_stack) nview.Destroy();
                else
                {
                    item.m_stack -= packedAmount;
                    ItemDrop.SaveToZDO(item, nview.GetZDO());
                }
            }

            return added;
        }
        finally
        {
            _collecting = false;
        }
    }
}
