using UnityEngine;

namespace Companions;

// Walks the companion to a closed, unlocked door it is allowed to use, turns it to face the door
// and uses it (`Door.Interact`). While it is busy with something else (a fight, looting, its tool
// keeper, an open interact panel or radial menu) it waits without the clock running. Once done it
// goes back to its follow mode.
public class DoorHandler : MonoBehaviour
{
    // Still not at the door after 60 s? Give up on it.
    private const float GiveUp = 60f;

    private float _start;

    public bool IsActive => _door != null;

    private CompanionAI _ai;
    private Humanoid _humanoid;
    private ZNetView _nview;
    private Door _door;

    // Stop asking to do it (a mode change, the toggle going off): forget the door, let go of the
    // path.
    public void Cancel()
    {
        if (_door != null)
        {
            // Cleared before releasing the path, so Update stops at its first check from now on.
            _door = null;
            if (_ai != null) RENVOLOR_Mover.Release(_ai);
        }
    }

    // A "Door: Open" order: walk to that door, open it, carry on. If it turns out the door's
    // already open or locked (or it isn't a door), there's nothing to do here, so stay put.
    public void DirectOpenDoor(Door door)
    {
        if (door == null) return;
        if (!IsValidClosedDoor(door))
        {
            CompanionsPlugin.Log.LogDebug($"[Door] \"{door.m_name}\" is already open (or locked) - nothing to do");
            return;
        }
        _door = door;
        _start = Time.time;
        // Dropping the follow target and releasing the path keeps the follow logic from steering
        // it away from the door.
        _ai?.SetFollowTarget(null);             // not heading the way the leader is -- it's going here
        if (_ai != null) RENVOLOR_Mover.Release(_ai);
        CompanionsPlugin.Log.LogDebug($"[Door] Going to open the {door.m_name} at {RENVOLOR_Mover.Fmt(door.transform.position)} ({Vector3.Distance(transform.position, door.transform.position):F1} m away)");
    }

    private void Awake()
    {
        _ai = GetComponent<CompanionAI>();
        _humanoid = GetComponent<Humanoid>();
        _nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        // Only the owner of the network object drives the companion, so other clients never walk
        // it or open the door twice.
        if (_door == null || _ai == null || _humanoid == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;   // not asking to do it, or not ours

        // Check the door's still closed and usable (it might have been opened by the player, or destroyed).
        if (!IsValidClosedDoor(_door)) { Done("the door is open now"); return; }
        // The clock is pushed forward while busy (below), so the 60 s limit counts only time spent
        // actually trying to reach the door.
        if (Time.time - _start > GiveUp) { Done("couldn't get to it"); return; }

        // Busy with something else (a fight, looting, its tool keeper, "talk to"/"give orders")? Wait, without the clock running.
        if (_ai.IsInCombat || RENVOLOR_Loot.Active(this) || RENVOLOR_ToolKeeper.IsBusy(this) || CompanionInteractPanel.IsOpenFor(GetComponent<CompanionSetup>()) || CompanionRadialMenu.IsOpenFor(GetComponent<CompanionSetup>())) { _start += Time.deltaTime; return; }

        Vector3 myW = transform.position, doorW = _door.transform.position;
        // Walk until within 2 m; the mover aims for 1.6 m so it stops inside that range rather
        // than hovering at its edge.
        if (RENVOLOR_Nav.DoorDist(myW, doorW) > 2f)                                                       // walk out to the door
        {
            RENVOLOR_Mover.Go(_ai, Time.deltaTime, doorW, 1.6f, true, "Door");
            if (RENVOLOR_Mover.GaveUp(_ai)) { Done("no way to get to it"); }
            return;
        }

        // At the door: stand in front of it, facing it, and use it.
        _ai.StopMoving();
        RENVOLOR_Mover.Release(_ai);
        Vector3 toDoor = doorW - myW; toDoor.y = 0f;
        // Skipped when standing almost on the door's centre, where the direction would be too
        // short to normalise usefully.
        if (toDoor.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toDoor.normalized);

        bool opened = false;
        // Whatever the outcome, the door is dropped afterwards, so a failed or throwing Interact
        // is tried once, not every frame.
        try { opened = _door.Interact(_humanoid, false, false); } catch { /* a quirk */ }
        Done(opened ? "opened it" : "couldn't open it");
    }

    private void Done(string why)
    {
        CompanionsPlugin.Log.LogDebug($"[Door] {(_door != null ? _door.m_name : "Door")}: {why}");
        _door = null;
        _ai?.StopMoving();
        if (_ai != null) RENVOLOR_Mover.Release(_ai);
        var setup = GetComponent<CompanionSetup>();
        if (setup is null) return;
        // The stored action mode is read back from the network object (0 when missing) so the
        // companion resumes the mode it had before the order.
        setup.ApplyFollowMode(_nview?.GetZDO()?.GetInt(CompanionSetup.ActionModeHash, 0) ?? 0, true);    // back to following
    }

    // "Door": a closed (state == 0), unlocked (no key item) door that the ward at its spot lets
    // us use.
    internal static bool IsValidClosedDoor(Door door)
    {
        // `is null` catches a true null reference, `== null` also catches a Unity object that has
        // been destroyed but is still referenced.
        if (door is null || door == null) return false;
        var nv = door.GetComponent<ZNetView>();
        if (nv == null || nv.GetZDO() is null) return false;                                  // no network object behind it
        if (nv.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) return false;                        // already open
        if (door.m_keyItem != null) return false;                                             // locked (needs a key)
        if (door.m_checkGuardStone && !PrivateArea.CheckAccess(door.transform.position, 0f, flash: false, wardCheck: false)) return false;   // inside a ward that doesn't grant access
        return true;
    }
}
