// Stand-in for the game's creature AI (BaseAI, MonsterAI, AnimalAI), Tameable and Pathfinding:
// a path is the straight line, MoveTo and Follow steer the character toward the goal each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }
    public static Pathfinding instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Always returns true with a two-point straight line from start to goal. The agent type and
    /// any obstacles are ignored here, whereas the game's pathfinding searches a navigation mesh
    /// and can fail to find a path.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }
    private void SetupAgents() { }
    private void BuildTile(object tile) { }
}

public partial class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building, Theif }
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_randomMoveInterval = 5f, m_randomMoveRange = 4f;
    public bool m_randomFly, m_serpentMovement, m_smoothMovement = true, m_avoidWater = true, m_avoidLand, m_avoidFire, m_afraidOfFire, m_passiveAggresive, m_aggravatable;
    public float m_flyAltitudeMin = 3f, m_flyAltitudeMax = 10f, m_flyAbsMinAltitude = 32f, m_moveMinAngle = 10f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true, m_fleeIfNotAlerted, m_fleeInLava = true;
    public float m_fleeIfLowHealth;
    public string m_spawnMessage = "", m_deathMessage = "", m_alertedMessage = "";
    public bool m_canBeAlerted = true;
    public float m_stuckTimer, m_getOutOfCornerTimer;
    public Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted, m_aggravated;
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);
    public static List<BaseAI> GetAllInstances() => s_instances.Where(i => i != null).ToList();

    /// <summary>Steers toward a point; true once within <paramref name="dist"/>.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        if (!m_character.IsFlying()) d.y = 0f;
        if (d.magnitude <= Mathf.Max(dist, 0.05f)) { StopMoving(); return true; }
        m_character.SetRun(run);
        m_character.SetMoveDir(d.normalized);
        return false;
    }

    public bool MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.normalized);
        return true;
    }

    public void Follow(GameObject go, float dt)
    {
        if (go == null) return;
        float dist = Vector3.Distance(go.transform.position, transform.position);
        bool run = dist > 10f;
        if (dist < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, run);
    }

    public void StopMoving() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }
    /// <summary>
    /// Does nothing in this stub, unlike the game, where an idle creature roams at random around
    /// its area.
    /// </summary>
    public void IdleMovement(float dt) { }
    public void LookAt(Vector3 point) { Vector3 d = point - transform.position; d.y = 0f; if (d.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(d); }
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public void Alert() => SetAlerted(true);
    public void SetAggravated(bool aggro, AggravatedReason reason) => m_aggravated = aggro;
    public static void AggravateAllInArea(Vector3 point, float radius, AggravatedReason reason)
    {
        foreach (BaseAI ai in GetAllInstances())
            if (ai.m_aggravatable && Vector3.Distance(ai.transform.position, point) < radius) ai.SetAggravated(true, reason);
    }
    public bool IsSleeping() => false;
    public void Wakeup() { }
    public virtual bool IsEnemy(Character other) => IsEnemy(m_character, other);
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer() || a.IsTamed() && b.IsTamed()) return false;
        if (a.GetFaction() == b.GetFaction()) return false;
        bool aFriendly = a.GetFaction() == Character.Faction.Players || a.IsTamed();
        bool bFriendly = b.GetFaction() == Character.Faction.Players || b.IsTamed();
        if (a.GetFaction() == Character.Faction.AnimalsVeg || b.GetFaction() == Character.Faction.AnimalsVeg) return false;
        return aFriendly != bFriendly || !aFriendly;
    }
    public virtual Character GetTargetCreature() => null;
    public static Character FindClosestEnemy(Character me, Vector3 point, float maxDistance) =>
        Character.GetAllCharacters().Where(c => IsEnemy(me, c) && Vector3.Distance(c.transform.position, point) < maxDistance)
            .OrderBy(c => Vector3.Distance(c.transform.position, point)).FirstOrDefault();
}

public class MonsterAI : BaseAI
{
    public float m_fallAsleepDistance = 75f;
    public bool m_enableHuntPlayer, m_attackPlayerObjects = true, m_sleeping;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    protected GameObject m_follow;

    private void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        if (m_follow != null) Follow(m_follow, Time.deltaTime);
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
    public override Character GetTargetCreature() => m_targetCreature;
    public void SetTarget(Character attacker) => m_targetCreature = attacker;
    public void SetHuntPlayer(bool hunt) => m_enableHuntPlayer = hunt;
}

public class AnimalAI : BaseAI { }

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public bool m_startsTamed, m_commandable;
    public EffectList m_tamedEffect = new EffectList(), m_sootheEffect = new EffectList(), m_petEffect = new EffectList();
    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_startsTamed && m_character != null) m_character.SetTamed(true);
        m_nview?.Register<ZDOID, bool>("Command", RPC_Command);
    }

    public string GetHoverText() => m_character != null ? m_character.GetHoverName() : "";
    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : "";
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_character == null || !m_character.IsTamed()) return false;
        if (m_commandable) Command(user, true);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void Command(Humanoid user, bool message = true) => m_nview?.InvokeRPC("Command", user.GetZDOID(), message);

    public void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        if (m_monsterAI == null) return;
        GameObject player = ZNetScene.instance?.FindInstance(characterID);
        if (m_monsterAI.GetFollowTarget() != null) m_monsterAI.SetFollowTarget(null);
        else if (player != null) m_monsterAI.SetFollowTarget(player);
        UpdateSavedFollowTarget();
    }

    public void UpdateSavedFollowTarget()
    {
        GameObject follow = m_monsterAI != null ? m_monsterAI.GetFollowTarget() : null;
        Player p = follow != null ? follow.GetComponent<Player>() : null;
        m_nview?.GetZDO()?.Set(ZDOVars.s_follow, p != null ? p.GetPlayerName() : "");
    }

}
