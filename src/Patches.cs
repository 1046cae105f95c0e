/*
 * Harmony patches that take over the game's AI, taming and network hooks for companions and let
 * vanilla code run unchanged for every other object. The Follow and MoveTo prefixes keep
 * destinations above water and shape speed and turning. The idle and saved-follow hooks pass
 * control to CompanionsFlight.Rebind, and the command RPC writes follow or stay into the ZDO.
 * Instance creation, ZDO deserialization and ownership changes lead to RestoreFollow, either
 * directly or through ScheduleRestore on the next Update. CompanionIdentity holds the per-instance
 * state these patches share.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Companions;

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow), new[] { typeof(GameObject), typeof(float) })]
internal static class BaseAI_Follow_CompanionSmoothArrival_Patch
{
  private const float StopDistance = 3f;
  private const float SlowDownDistance = 8f;
  private const float RunDistance = 10f;
  private const float MinSpeedFactor = 0.2f;
  private const float CatchUpSpeedMultiplier = 1.25f;
  private const float MaxSampledOwnerSpeed = 100f;
  /// <summary>Clearance above the water surface.</summary>
  private const float WaterClearance = 1f;
  private const float CollectSpeedFactor = 0.55f;
  private const float CollectSpeedChangePerSecond = 1.5f;
  private const float TurnSpeedChangePerSecond = 700f;

  // Returning false skips the vanilla Follow for companions. Any other AI gets true, so the
  // original method runs.
  private static bool Prefix(BaseAI __instance, GameObject go, float dt)
  {
    if (go == null || CompanionBehavior.Find(__instance) == null) return true;
    var character = __instance.m_character;
    if (character == null || !__instance.TryGetComponent(out CompanionIdentity identity)) return true;
    if (CompanionWeight.IsOverweight(character))
    {
      __instance.StopMoving();
      return false;
    }

    // Distance is measured to the water-adjusted point, so a target over water is approached at
    // its raised height.
    var destination = AboveWater(identity, character, go.transform.position);
    var distance = Vector3.Distance(destination, __instance.transform.position);
    UpdateFlySpeed(identity, character, go, distance, dt);
    UpdateTurnSpeed(identity, character, dt);
    // Within 3 units the companion stops. Beyond 10 units MoveTo runs at full speed.
    if (distance < StopDistance)
    {
      __instance.StopMoving();
      return false;
    }

    __instance.MoveTo(dt, destination, 0f, distance > RunDistance);
    // Between 3 and 8 units the move direction is scaled by a smoothstep from 0.2 to 1. At 5.5
    // units, t is 0.5 and the factor is 0.6.
    if (distance < SlowDownDistance)
    {
      var t = Mathf.InverseLerp(StopDistance, SlowDownDistance, distance);
      character.m_moveDir *= Mathf.SmoothStep(MinSpeedFactor, 1f, t);
    }
    // The collect factor multiplies on top of that, so a collecting companion close to its target
    // can fall to 0.2 × 0.55 = 0.11 of its normal movement.
    character.m_moveDir *= UpdateCollectSpeed(identity, dt);
    return false;
  }

  /// <summary>Lifts a point into the body's legal zone above water, measuring its clearance below the pivot once.</summary>
  internal static Vector3 AboveWater(CompanionIdentity identity, Character character, Vector3 destination)
  {
    if (ZoneSystem.instance == null) return destination;
    // A negative value means the depth has not been measured yet. It is sampled once a collider
    // exists and then kept for this instance.
    if (identity.BodyBelowPivot < 0f)
    {
      if (character.m_collider == null) return destination;
      identity.BodyBelowPivot = Mathf.Max(0f, character.transform.position.y - character.m_collider.bounds.min.y);
    }
    // With water level 30, clearance 1 and body depth 0.5, the lowest allowed pivot height is
    // 31.5. Only points below that are raised.
    var surface = ZoneSystem.instance.m_waterLevel + WaterClearance + identity.BodyBelowPivot;
    if (destination.y < surface) destination.y = surface;
    return destination;
  }

  private static float UpdateCollectSpeed(CompanionIdentity identity, float dt)
  {
    var target = identity.Collecting ? CollectSpeedFactor : 1f;
    // The scale moves toward 0.55 while collecting and back toward 1 otherwise, at 1.5 per second,
    // so a full switch takes about 0.3 s.
    identity.CollectSpeedScale = Mathf.MoveTowards(identity.CollectSpeedScale, target, CollectSpeedChangePerSecond * dt);
    return identity.CollectSpeedScale;
  }

  private static void UpdateTurnSpeed(CompanionIdentity identity, Character character, float dt)
  {
    var target = identity.Collecting ? CompanionsFlight.CollectTurnSpeed : CompanionsFlight.FollowTurnSpeed;
    // At 700 degrees per second per second, moving between 900 and 220 takes just under one
    // second.
    character.m_flyTurnSpeed = Mathf.MoveTowards(character.m_flyTurnSpeed, target, TurnSpeedChangePerSecond * dt);
  }

  private static void UpdateFlySpeed(CompanionIdentity identity, Character character, GameObject target, float distance, float dt)
  {
    // The original fast fly speed is captured on first use, so catch-up boosts always start from
    // that base and never compound.
    if (identity.BaseFlyFastSpeed < 0f) identity.BaseFlyFastSpeed = character.m_flyFastSpeed;
    var speed = identity.BaseFlyFastSpeed;
    if (target.TryGetComponent(out CompanionFlightAnchor anchor) && anchor.Owner != null)
    {
      var ownerPosition = anchor.Owner.transform.position;
      // Owner speed is estimated from the distance moved since the previous frame and smoothed
      // with weight dt × 4. Samples of 100 units per second or more, such as teleports, are
      // ignored.
      if (identity.HasOwnerSample && dt > 0f)
      {
        var ownerVelocity = (ownerPosition - identity.LastOwnerPosition).magnitude / dt;
        if (ownerVelocity < MaxSampledOwnerSpeed) identity.OwnerSpeed = Mathf.Lerp(identity.OwnerSpeed, ownerVelocity, Mathf.Clamp01(dt * 4f));
      }
      identity.LastOwnerPosition = ownerPosition;
      identity.HasOwnerSample = true;
      // The boost applies only beyond 10 units, and then the companion flies at least 1.25 times
      // the owner's speed. An owner moving at 8 gives 10.
      if (distance > RunDistance) speed = Mathf.Max(speed, identity.OwnerSpeed * CatchUpSpeedMultiplier);
    }
    else identity.HasOwnerSample = false;
    character.m_flyFastSpeed = speed;
  }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
internal static class BaseAI_MoveTo_CompanionAboveWater_Patch
{
  /// <summary>
  /// Applies the same water floor to every MoveTo destination for companions, including calls that
  /// did not come through the Follow prefix.
  /// </summary>
  private static void Prefix(BaseAI __instance, ref Vector3 point)
  {
    if (CompanionBehavior.Find(__instance) == null || __instance.m_character == null) return;
    if (!__instance.TryGetComponent(out CompanionIdentity identity)) return;
    point = BaseAI_Follow_CompanionSmoothArrival_Patch.AboveWater(identity, __instance.m_character, point);
  }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IdleMovement))]
internal static class BaseAI_IdleMovement_Companion_Patch
{
  /// <summary>
  /// Replaces idle wandering with standing still and a throttled rebind to the saved follow or stay
  /// target.
  /// </summary>
  private static bool Prefix(BaseAI __instance)
  {
    if (CompanionBehavior.Find(__instance) == null) return true;
    __instance.StopMoving();
    CompanionsFlight.Rebind(__instance);
    return false;
  }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.UpdateSavedFollowTarget))]
internal static class Tameable_UpdateSavedFollowTarget_Companion_Patch
{
  private static bool Prefix(Tameable __instance)
  {
    if (CompanionBehavior.Find(__instance) == null) return true;
    var ai = __instance.m_monsterAI;
    // The vanilla save of the follow target never runs for companions. A rebind happens only if
    // the AI has lost its target and this peer owns the object.
    if (ai != null && ai.GetFollowTarget() == null && __instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner()) CompanionsFlight.Rebind(ai);
    return false;
  }
}

/// <summary>Replaces a player follow target with that player's flight anchor.</summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetFollowTarget), new[] { typeof(GameObject) })]
internal static class MonsterAI_SetFollowTarget_CompanionFlight_Patch
{
  private static void Prefix(MonsterAI __instance, ref GameObject go)
  {
    // A player given as a follow target is swapped for that player's anchor, so even direct follow
    // calls hover Height above them.
    if (go == null || !CompanionsState.IsCompanion(__instance.gameObject)) return;
    if (go.GetComponent<Player>() is { } owner) go = CompanionsFlight.GetFollowTarget(owner);
  }
}

/// <summary>Replaces the vanilla follow/stay command for companions.</summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.RPC_Command), new[] { typeof(long), typeof(ZDOID), typeof(bool) })]
internal static class Tameable_RPC_Command_CompanionFlight_Patch
{
  private static bool Prefix(Tameable __instance, long sender, ZDOID characterID, bool message)
  {
    if (!CompanionsState.IsCompanion(__instance.gameObject)) return true;
    var nview = __instance.m_nview;
    // Only the owning peer acts on the command, and only for a player that CompanionsState.IsOwner
    // accepts for this companion.
    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return false;
    if (ZNetScene.instance == null) return false;
    var found = ZNetScene.instance.FindInstance(characterID);
    var player = found != null ? found.GetComponent<Player>() : null;
    if (player == null || !CompanionsState.IsOwner(player, nview)) return false;
    var playerNview = player.m_nview;
    if (playerNview == null || !playerNview.IsValid()) return false;
    var serverPeerID = ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0L;
    // The sender must be the peer that owns the player's ZDO or the server. The server id falls
    // back to 0 when no routed RPC instance exists.
    if (sender != playerNview.GetZDO().GetOwner() && sender != serverPeerID) return false;
    var zdo = nview.GetZDO();
    if (CompanionWeight.IsOverweight(zdo)) return false;
    zdo.Set(CompanionsFlight.DungeonWaitKey, false);
    // With message true the command toggles, so a following companion starts staying. An empty
    // follow name, or message false, always leads to following.
    var stay = message && !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, ""));
    var character = __instance.m_character;
    if (!stay)
    {
      zdo.Set(ZDOVars.s_follow, player.GetPlayerName());
      CompanionsFlight.FollowOwner(character, player);
    }
    else
    {
      // The base keeps the companion's horizontal spot but takes the player's height, so the stay
      // point hovers Height above the player's level.
      var reference = character.transform.position;
      reference.y = player.transform.position.y;
      CompanionsFlight.Stay(character, reference);
    }
    // The $ tokens are localization keys added to the hover name.
    if (message) player.Message(MessageHud.MessageType.Center, __instance.GetHoverName() + (stay ? " $hud_tamestay" : " $hud_tamefollow"));
    return false;
  }
}

/// <summary>Restores the follow state when a companion instance is created.</summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject), typeof(ZDO))]
internal static class ZNetScene_CreateObject_CompanionFollow_Patch
{
  private static void Postfix(GameObject __result)
  {
    // Covers instances spawned from existing ZDOs. RestoreFollow itself still checks ZDO
    // ownership.
    if (__result != null && __result.TryGetComponent<CompanionIdentity>(out _)) CompanionsFlight.RestoreFollow(__result);
  }
}

/// <summary>Save load or another client can populate a persistent ZDO field after its instance exists.</summary>
[HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize), typeof(ZPackage))]
internal static class ZDO_Deserialize_CompanionFollow_Patch
{
  private static void Postfix(ZDO __instance)
  {
    if (__instance is not { } zdo) return;
    var prefab = zdo.GetPrefab();
    // Every tracked prefab's ZDO is observed, even on a dedicated server. The restore below
    // happens only on a non-dedicated peer that owns a ZDO marked as a companion.
    if (!CompanionsTracker.IsTracked(prefab)) return;
    CompanionsTracker.Observe(zdo);
    if (ZNetScene.instance == null || ZNet.instance == null || ZNet.instance.IsDedicated() || CompanionsRegistry.ForCompanion(prefab) == null || !zdo.IsOwner() || !CompanionsState.IsCompanion(zdo)) return;
    var nview = CompanionsState.FindInstance(zdo);
    // The restore waits until the next Update instead of running inside deserialization.
    if (nview != null && nview.TryGetComponent<CompanionIdentity>(out var identity)) identity.ScheduleRestore();
  }
}

[HarmonyPatch(typeof(ZDO), "SetOwnerInternal", typeof(long))]
internal static class ZDO_SetOwnerInternal_Companions_Patch
{
  private static void Postfix(ZDO __instance)
  {
    if (__instance == null || ZNetScene.instance == null) return;
    if (CompanionsRegistry.ForCompanion(__instance.GetPrefab()) != null)
    {
      // When a companion changes owner, the new owner schedules a restore, and every peer that has
      // the instance calls the collector's UpdateActive.
      if (!CompanionsState.IsCompanion(__instance)) return;
      var instance = ZNetScene.instance.FindInstance(__instance);
      if (instance == null) return;
      if (__instance.IsOwner() && instance.TryGetComponent<CompanionIdentity>(out var identity)) identity.ScheduleRestore();
      var collector = instance.GetComponentInChildren<CompanionCollector>();
      if (collector != null) collector.UpdateActive();
    }
    else if (__instance.IsOwner() && CompanionCollector.AnyActive)
    {
      var instance = ZNetScene.instance.FindInstance(__instance);
      if (instance != null && instance.TryGetComponent(out ItemDrop item)) CompanionCollector.NotifyNearby(item);
    }
  }
}

/// <summary>Holds presence state and restores persisted behavior independently of component order.</summary>
public sealed class CompanionIdentity : MonoBehaviour
{
  /// <summary>
  /// The owner writes this value into the ZDO under CompanionKey during Bind.
  /// </summary>
  private const int CompanionFormVersion = 1;
  internal GameObject StayTarget;
  internal Vector3 LastOwnerPosition;
  internal float OwnerSpeed;
  internal bool HasOwnerSample;
  internal bool Collecting;
  internal float NextRebind;
  /// <summary>
  /// Both use -1 to mean unset, and the Follow patch fills them in on first use.
  /// </summary>
  internal float BaseFlyFastSpeed = -1f;
  internal float CollectSpeedScale = 1f;
  /// <summary>Distance from the ground pivot to the lowest body point, sampled once the collider
  /// exists; it keeps the whole body above water instead of just the pivot.</summary>
  internal float BodyBelowPivot = -1f;
  /// <summary>
  /// _bound keeps registration with CompanionsCall to once per instance. Bind runs again in Start
  /// in case the ZNetView was not yet valid in Awake.
  /// </summary>
  private bool _bound;
  private bool _restorePending;

  /// <summary>
  /// The network patches set this flag, and Update consumes it once.
  /// </summary>
  internal void ScheduleRestore() => _restorePending = true;

  private void Awake()
  {
    // Reapplies the flight settings, tame flag and player faction on each instance as it wakes.
    CompanionsFlight.ApplyHeight(GetComponent<MonsterAI>());
    if (GetComponent<Character>() is { } character)
    {
      character.m_tamed = true;
      character.m_faction = Character.Faction.Players;
    }
    Bind();
  }

  private void Start()
  {
    Bind();
    CompanionsFlight.RestoreFollow(gameObject);
  }

  private void Update()
  {
    if (!_restorePending) return;
    _restorePending = false;
    CompanionsFlight.RestoreFollow(gameObject);
  }

  private void OnDestroy()
  {
    // The stay object is not a child of the companion, so it has to be destroyed here explicitly
    // or it would remain in the scene.
    if (StayTarget != null) UnityEngine.Object.Destroy(StayTarget);
  }

  private void Bind()
  {
    if (_bound) return;
    var nview = GetComponent<ZNetView>();
    if (nview == null || !nview.IsValid()) return;
    if (nview.IsOwner()) nview.GetZDO().Set(CompanionsState.CompanionKey, CompanionFormVersion, false);
    CompanionsCall.Register(nview);
    _bound = true;
  }
}
