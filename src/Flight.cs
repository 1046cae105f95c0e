/*
 * Steers companions between following their owner and staying at a saved spot. Following aims at a
 * child object of the player, the flight anchor, placed Height above them and cached in Anchors.
 * Staying writes a ground-level base into the companion's ZDO and aims at a separate object placed
 * Height above that base. RestoreFollow reads the ZDO to choose a mode, and both routes end in
 * SetTarget, which clears MonsterAI state and then hands over the target. Only the peer that owns
 * a valid ZNetView changes targets, and Rebind limits restores to one per half second per
 * companion.
 */
using HarmonyLib;
using UnityEngine;

namespace Companions;

internal static class CompanionsFlight
{
  internal const float DefaultHeight = 1f;
  internal const float FollowTurnSpeed = 900f;
  internal const float CollectTurnSpeed = 220f;
  private const float SmoothAcceleration = 0.15f;
  /// <summary>
  /// These ZDO keys are stable hashes of fixed names, so every peer and every saved game compute
  /// the same keys.
  /// </summary>
  internal static readonly int StayBaseKey = "comp.stayBase".GetStableHashCode();
  internal static readonly int HasStayKey = "comp.hasStay".GetStableHashCode();
  internal static readonly int DungeonWaitKey = "comp.dungeonWait".GetStableHashCode();
  private const float RebindInterval = 0.5f;
  private const float ShipClearance = 2f;
  private const float TurnStepDegrees = 110f;
  /// <summary>
  /// Entries are keyed by player. ForgetAnchor removes an entry when its anchor is destroyed, and
  /// GetFollowTarget replaces entries that have gone stale.
  /// </summary>
  private static readonly System.Collections.Generic.Dictionary<Player, CompanionFlightAnchor> Anchors = new();

  internal static float Height
  {
    get
    {
      // Uses DefaultHeight when the config entry is absent or holds NaN or infinity, and clamps
      // negative values to 0. For example, -3 gives 0 and 2.5 stays 2.5.
      float height = CompanionsPlugin.FlightHeight?.Value ?? DefaultHeight;
      return float.IsNaN(height) || float.IsInfinity(height) ? DefaultHeight : Mathf.Max(0f, height);
    }
  }

  internal static Vector3 GetArrivalPosition(Vector3 origin, Vector3 horizontalOffset) => origin + horizontalOffset + (Vector3.up * Height);

  internal static Vector3 GetArrivalPosition(Player owner, Vector3 horizontalOffset) => RaiseForShip(owner, GetArrivalPosition(owner.transform.position, horizontalOffset));

  /// <summary>
  /// On a ship the point is raised by a further ShipClearance. With Height 1, the point ends 3
  /// above the player's position plus the horizontal offset.
  /// </summary>
  internal static Vector3 RaiseForShip(Player owner, Vector3 position) => owner != null && owner.GetStandingOnShip() != null ? position + (Vector3.up * ShipClearance) : position;

  /// <summary>
  /// SetTarget passes false so that retargeting does not reset the turn speed, which the Follow
  /// patch eases between its follow and collect values.
  /// </summary>
  internal static void ApplyHeight(MonsterAI ai, bool initializeTurnSpeed = true)
  {
    if (ai == null) return;
    ai.m_flyAltitudeMin = 0f;
    ai.m_flyAltitudeMax = 0f;
    ai.m_flyAbsMinAltitude = 0f;
    ai.m_smoothMovement = false;
    ai.m_serpentMovement = false;
    // No angle between two headings can exceed 181 degrees, so this threshold is never reached.
    ai.m_moveMinAngle = 181f;
    ai.m_randomFly = false;
    ai.m_fallAsleepDistance = 0f;
    ai.m_avoidLand = false;
    ai.m_avoidFire = false;
    ai.m_afraidOfFire = false;
    ai.m_fleeInLava = false;
    var character = ai.GetComponent<Character>();
    if (character != null)
    {
      character.m_flying = true;
      if (initializeTurnSpeed) character.m_flyTurnSpeed = FollowTurnSpeed;
      character.m_acceleration = SmoothAcceleration;
    }
  }

  internal static void ForgetAnchor(CompanionFlightAnchor anchor)
  {
    var owner = anchor.Owner;
    // The entry is removed only if it still points at this anchor, so destroying an older
    // duplicate leaves the newer registered anchor in place.
    if (owner is not null && Anchors.TryGetValue(owner, out var current) && current == anchor) Anchors.Remove(owner);
  }

  internal static GameObject GetFollowTarget(Player owner)
  {
    // The cached anchor is replaced when it is missing, destroyed or no longer parented to the
    // player. An existing child anchor, even an inactive one, is reused before a new one is
    // created.
    if (!Anchors.TryGetValue(owner, out var anchor) || anchor == null || anchor.transform.parent != owner.transform)
    {
      anchor = owner.GetComponentInChildren<CompanionFlightAnchor>(true);
      if (anchor == null)
      {
        var target = new GameObject("CompanionFlightAnchor");
        target.transform.SetParent(owner.transform, false);
        anchor = target.AddComponent<CompanionFlightAnchor>();
      }
      anchor.Owner = owner;
      Anchors[owner] = anchor;
    }
    // The offset is reapplied on every call, so a new Height takes effect at the next retarget.
    anchor.transform.localPosition = Vector3.up * Height;
    anchor.transform.localRotation = Quaternion.identity;
    return anchor.gameObject;
  }

  internal static void FollowOwner(Character character, Player owner, bool smooth = false)
  {
    if (character == null || owner == null) return;
    var nview = character.GetComponent<ZNetView>();
    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
    var collector = character.GetComponentInChildren<CompanionCollector>();
    // If the collector restores its own pickup target, that target wins and following is skipped.
    // Otherwise the companion follows and a new scan is queued.
    if (collector != null && collector.RestoreTarget(character)) return;
    SetTarget(character, GetFollowTarget(owner), smooth);
    if (collector != null) collector.ScheduleScan();
  }

  internal static void FollowCollectionTarget(Character character, GameObject target)
  {
    if (character != null && target != null) SetTarget(character, target, true);
  }

  private static void SetTarget(Character character, GameObject target, bool smooth)
  {
    // An overweight companion keeps its current target. The Follow patch also holds it still while
    // it is overweight.
    if (CompanionWeight.IsOverweight(character)) return;
    var ai = character.GetComponent<MonsterAI>();
    if (ai == null) return;
    ApplyHeight(ai, false);
    // Returning when the target has not changed avoids resetting timers and stopping on every
    // RestoreFollow, such as the one each Rebind triggers.
    if (ai.GetFollowTarget() == target) return;
    // A non-smooth switch turns the body by at most 110 degrees toward the target on the
    // horizontal plane, zeroes its velocity and stops it. Directions with squared length up to
    // 0.01 (0.1 units) skip the turn, because LookRotation needs a non-zero vector.
    if (!smooth)
    {
      var direction = target.transform.position - character.transform.position;
      direction.y = 0f;
      if (direction.sqrMagnitude > 0.01f)
      {
        character.transform.rotation = Quaternion.RotateTowards(character.transform.rotation, Quaternion.LookRotation(direction), TurnStepDegrees);
        character.SetLookDir(direction);
      }
      var body = character.GetComponent<Rigidbody>();
      if (body != null) body.linearVelocity = Vector3.zero;
    }
    // Clearing creature and static targets, the timers, hunting, alert and patrol leaves the
    // follow target as the AI's only goal.
    ai.Wakeup();
    ai.m_targetCreature = null;
    ai.m_targetStatic = null;
    ai.m_getOutOfCornerTimer = 0f;
    ai.m_stuckTimer = 0f;
    ai.SetHuntPlayer(false);
    ai.SetAlerted(false);
    ai.ResetPatrolPoint();
    if (!smooth) ai.StopMoving();
    ai.SetFollowTarget(target);
  }

  internal static void Stay(Character character, Vector3 reference)
  {
    var nview = character.GetComponent<ZNetView>();
    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
    var collector = character.GetComponentInChildren<CompanionCollector>();
    // The pickup is cancelled first. Clearing the follow name below makes RestoreFollow take the
    // stay branch with the new base.
    if (collector != null) collector.CancelTarget();
    var zdo = nview.GetZDO();
    zdo.Set(StayBaseKey, reference);
    zdo.Set(HasStayKey, true);
    zdo.Set(ZDOVars.s_follow, string.Empty);
    RestoreFollow(character.gameObject);
    if (collector != null) collector.ScheduleScan();
  }

  internal static void RestoreFollow(GameObject instance, bool smooth = false)
  {
    if (instance == null || !instance.TryGetComponent(out CompanionIdentity identity)) return;
    var nview = instance.GetComponent<ZNetView>();
    var character = instance.GetComponent<Character>();
    if (nview == null || !nview.IsValid() || !nview.IsOwner() || character == null) return;
    var zdo = nview.GetZDO();
    if (CompanionsRegistry.ForCompanion(zdo) == null) return;
    // A non-empty follow name means follow mode. If the owner cannot be found, the current target
    // is left unchanged.
    if (!string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, "")))
    {
      var owner = CompanionsState.FindOwner(zdo);
      if (owner != null) FollowOwner(character, owner, smooth);
      return;
    }
    // An owner value of 0 counts as unowned, so no stay target is made.
    if (zdo.GetLong(CompanionsState.OwnerKey) == 0L) return;
    // The base is stored Height below the body and raised by Height again when applied, so a
    // change of Height keeps the same hover offset. If no base was saved yet, the current spot
    // becomes the base.
    var position = instance.transform.position - (Vector3.up * Height);
    if (!zdo.GetBool(HasStayKey, false))
    {
      zdo.Set(StayBaseKey, position);
      zdo.Set(HasStayKey, true);
    }
    // The stay object is a standalone scene object rather than a child, so it stays put while the
    // companion moves. CompanionIdentity destroys it.
    if (identity.StayTarget == null) identity.StayTarget = new GameObject("CompanionStayAnchor");
    identity.StayTarget.transform.position = zdo.GetVec3(StayBaseKey, position) + (Vector3.up * Height);
    SetTarget(character, identity.StayTarget, smooth);
  }

  internal static void Rebind(BaseAI ai)
  {
    // NextRebind starts at 0, so the first call runs. Later calls within 0.5 s of the last run are
    // ignored.
    if (!ai.TryGetComponent(out CompanionIdentity identity) || Time.time < identity.NextRebind) return;
    identity.NextRebind = Time.time + RebindInterval;
    RestoreFollow(ai.gameObject);
  }

  internal static void RefreshHeight()
  {
    // Reapplies Height everywhere: it moves every anchor, resets each companion's flight settings
    // including turn speed, and retargets each one so its stay point also moves.
    foreach (var anchor in Object.FindObjectsByType<CompanionFlightAnchor>(FindObjectsSortMode.None)) anchor.transform.localPosition = Vector3.up * Height;
    foreach (var identity in Object.FindObjectsByType<CompanionIdentity>(FindObjectsSortMode.None))
    {
      ApplyHeight(identity.GetComponent<MonsterAI>());
      RestoreFollow(identity.gameObject);
    }
  }
}

/// <summary>One follow anchor per player.</summary>
public sealed class CompanionFlightAnchor : MonoBehaviour
{
  /// <summary>
  /// Set by GetFollowTarget. ForgetAnchor uses it to find the map entry to remove.
  /// </summary>
  internal Player Owner;

  private void OnDestroy() => CompanionsFlight.ForgetAnchor(this);
}
