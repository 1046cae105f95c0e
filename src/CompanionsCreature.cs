/*
 * Turns a prefab that already has Character and MonsterAI into a flying, player-faction companion,
 * and throws if either of those is missing. It adds Tameable, ZNetView, CompanionIdentity,
 * CompanionBehavior and Container where they are absent, then sets their fields. Flight settings
 * come from CompanionsFlight.ApplyHeight and the chest size from CompanionsContainer.ApplySize.
 * Configure therefore has to run on the prefab before any instance is spawned from it.
 */
using UnityEngine;

namespace Companions;

internal static class CompanionsCreature
{
  internal static void Configure(GameObject prefab, CompanionDefinition definition)
  {
    var character = prefab.GetComponent<Character>()
      ?? throw new MissingComponentException("Character");
    var ai = prefab.GetComponent<MonsterAI>()
      ?? throw new MissingComponentException("MonsterAI");
    // GetOrAdd keeps any component that already exists, so running Configure twice on one prefab
    // reuses the components instead of adding duplicates.
    var tameable = GetOrAdd<Tameable>(prefab);
    var nview = GetOrAdd<ZNetView>(prefab);
    character.m_name = definition.CompanionNameToken;
    character.m_faction = Character.Faction.Players;
    character.m_tamed = true;
    character.m_flying = true;
    ai.m_randomFly = false;
    // Never sleeps, never flees, never attacks.
    ai.m_sleeping = false;
    ai.m_fallAsleepDistance = 0f;
    ai.m_avoidLand = false;
    ai.m_enableHuntPlayer = false;
    ai.m_attackPlayerObjects = false;
    ai.m_fleeIfHurtWhenTargetCantBeReached = false;
    ai.m_fleeIfNotAlerted = false;
    ai.m_fleeIfLowHealth = 0f;
    ai.m_consumeItems?.Clear();
    CompanionsFlight.ApplyHeight(ai);
    tameable.m_startsTamed = true;
    tameable.m_commandable = true;
    tameable.m_fedDuration = 999999f;
    nview.m_persistent = true;
    GetOrAdd<CompanionIdentity>(prefab);
    GetOrAdd<CompanionBehavior>(prefab);
    var chest = GetOrAdd<Container>(prefab);
    chest.m_name = "$companions_chest_name";
    CompanionsContainer.ApplySize(chest, definition);
    // The search includes inactive children, so an existing sensor stops a second one from being
    // built even when it is disabled.
    if (prefab.GetComponentInChildren<CompanionCollector>(true) == null)
    {
      var sensor = new GameObject("CompanionCollectionSensor");
      sensor.transform.SetParent(prefab.transform, false);
      // The sensor sits on the Ignore Raycast layer so its trigger sphere does not catch raycasts.
      // CompanionCollector.ApplyLayerFilter then narrows what the sphere reacts to.
      sensor.layer = LayerMask.NameToLayer("Ignore Raycast");
      var sphere = sensor.AddComponent<SphereCollider>();
      sphere.isTrigger = true;
      CompanionCollector.ApplyLayerFilter(sphere);
      sensor.AddComponent<CompanionCollector>();
    }
    // GetComponent only checks the root and not its children, so the sensor's trigger sphere does
    // not count here. A capsule 2 high centred at y = 1 spans from the pivot up to y = 2.
    if (prefab.GetComponent<Collider>() == null)
    {
      var body = prefab.AddComponent<CapsuleCollider>();
      body.isTrigger = false;
      body.radius = 0.6f;
      body.height = 2f;
      body.center = new Vector3(0f, 1f, 0f);
    }
  }

  private static T GetOrAdd<T>(GameObject prefab) where T : Component
  {
    var component = prefab.GetComponent<T>();
    return component != null ? component : prefab.AddComponent<T>();
  }
}
