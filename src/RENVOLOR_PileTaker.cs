using System;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Takes a pile apart for the items in it.
    ///
    /// The companion walks within hammer reach, takes a working hammer out and
    /// removes the pile itself: it claims the ZNetView, lets any `IRemoved`
    /// know, then uses `WearNTear.Remove` or, failing that,
    /// `DropResources` + `Piece.m_placeEffect` + `ZNetScene.Destroy`.  What
    /// comes back is the pile's own `m_resources` item, picked up from the
    /// ground around where the pile stood (or out of a loose container close by).
    /// </summary>
    internal sealed class RENVOLOR_PileTaker
    {
        public Piece Pile;
        public string Shared;
        public string Why;
        public int Got;

        /// <summary>
        /// Only two states are used: 0 while walking and swinging, 1 once the pile is down, after
        /// which Tick hands straight to Collect.
        /// </summary>
        int _state;                 // 0 walking  1 down -> collecting
        float _start, _arrivedAt, _downAt, _nextAct; // _arrivedAt: walking-only (start of continuous in-reach)
        float _nextStand;           // when to look for a better place to stand (walking only)
        bool _hasStand;
        Vector3 _stand;
        readonly string _tag;
        Vector3 _at;                // where it landed, for the grab
        HashSet<int> _before = new HashSet<int>(); // drops already around the spot
        bool _hammerOut;            // the hammer is in hand: put it back away when we're done
        const float Reach = 4.5f;   // from eye height to the pile's nearest collider
        // The world setting that lifts the station-in-range requirement below.
        const GlobalKeys NoStationKey = (GlobalKeys)27;

        public RENVOLOR_PileTaker(Piece pile, string tag)
        {
            Pile = pile;
            // Only the first resource decides what the pile is made of, so the piece needs at
            // least one resource entry.
            Shared = pile.m_resources[0].m_resItem.m_itemData.m_shared.m_name;
            _tag = tag;
            _start = Time.time;
        }

        /// <summary>
        /// A placed piece that is made of the thing asked for and may be
        /// removed - nearest first, preferring ground it can stand on (a pile
        /// on a roof costs walking round the house).
        ///
        /// <para><paramref name="skip"/> holds instance ids still inside their
        /// post-failure cooldown window, so a pile the companion just gave up
        /// on is not re-selected on the very next tick.</para>
        /// </summary>
        public static Piece Find(Vector3 center, float radius, string itemPrefab, Vector3 me,
            System.Collections.Generic.Dictionary<int, float> skip)
        {
            var all = new List<Piece>();
            Piece.GetAllPiecesInRadius(center, radius, all);
            Piece best = null;
            float bestScore = float.MaxValue;
            foreach (Piece pile in all)
            {
                // The name test compares prefab names, while Shared and Collect match on the
                // shared item name, which is a different string.
                if (!UpkeepController.IsPile(pile) || pile.m_resources[0].m_resItem.gameObject.name != itemPrefab || !pile.m_canBeRemoved) continue;
                float until;
                if (skip != null && skip.TryGetValue(pile.GetInstanceID(), out until) && Time.time < until) continue;
                if (!PrivateArea.CheckAccess(pile.transform.position, 0f, flash: false, wardCheck: false)) continue;
                // Each metre of height above the ground costs as much as 20 m of distance. A pile
                // 10 m away on a 3 m roof scores 10 + 60 = 70, a ground pile 25 m away scores 25,
                // so the ground pile wins, while 70 m away on the ground would score 70.
                float score = Vector3.Distance(me, pile.transform.position) + HeightAboveGround(pile.transform.position) * 20f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = pile;
                }
            }
            return best;
        }

        /// <summary>How far the ground is under a pile (up to 10 m), for
        /// preferring ground over a roof.</summary>
        static float HeightAboveGround(Vector3 p)
        {
            RaycastHit h;
            // Starting 5 cm below the pivot keeps the ray from hitting the pile's own base. With
            // no hit within 10 m the result is 0, which scores the pile the same as one on the
            // ground.
            return Physics.Raycast(p + Vector3.down * 0.05f, Vector3.down, out h, 10f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"))
                ? p.y - h.point.y : 0f;
        }

        /// <summary>A hammer they actually carry that still has durability left.</summary>
        public static ItemDrop.ItemData Hammer(Humanoid h)
        {
            Inventory inv = h != null ? h.GetInventory() : null;
            if (inv == null) return null;
            foreach (var it in inv.GetAllItems())
            {
                var sd = it?.m_shared;
                if (sd?.m_buildPieces == null || sd.m_buildPieces.name == null) continue;
                if (sd.m_buildPieces.name.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // An item that does not use durability counts as working even when its durability
                // is 0.
                if (!sd.m_useDurability || it.m_durability > 0f) return it;
            }
            return null;
        }

        /// <returns>0 busy, 1 done (Got says what's in hand), -1 give up (Why says why).</returns>
        public int Tick(CompanionAI ai, Humanoid hum, CompanionSetup cs)
        {
            float now = Time.time;
            if (_state == 1) return Collect(ai, hum, now);

            var pile = Pile;
            if (pile == null || pile.GetComponent<ZNetView>() == null || !pile.GetComponent<ZNetView>().IsValid())
            {
                Why = "the pile is gone";
                return -1;
            }
            // Resolved once, up here, instead of at every one of the reasons
            // below to give up.
            ItemDrop.ItemData hammer = Hammer(hum);
            if (hammer == null)
            {
                Why = "no working hammer";
                return -1;
            }
            Vector3 feet = ai.transform.position;
            Vector3 pos = pile.transform.position;
            if (!InReach(feet, out var aim))
            {
                if (now - _start > 90f)
                {
                    Why = "couldn't get within reach of it";
                    return -1;
                }
                // The standing spot is picked again at most once every 4 s. If no approach spot is
                // found, an earlier choice is kept, and only the first time does it fall back to
                // the pile itself.
                if (!_hasStand || now >= _nextStand)
                {
                    _nextStand = now + 4f;
                    if (RENVOLOR_Chests.PickApproachPiece(feet, pile, out var st))
                    {
                        _stand = st;
                        _hasStand = true;
                    }
                    else if (!_hasStand)
                    {
                        _stand = pos;
                        _hasStand = true;
                    }
                }
                // Heading for the pile itself allows a wider arrival radius than
                // heading for a picked standing spot.
                bool reached = RENVOLOR_Nav.Move(ai, Time.deltaTime, _stand,
                    _stand == pos ? 1.5f : 0.6f, run: false, tag: _tag);
                if (RENVOLOR_Mover.GaveUp(ai)) { Why = "no way to get to it"; return -1; }
                // Arrival has to be continuous: any tick out of range clears _arrivedAt, and only
                // more than 3 s spent at the spot while still out of hammer reach counts as
                // failure.
                if (!reached) _arrivedAt = 0f;
                else if (_arrivedAt == 0f) _arrivedAt = now; // just got there: allow a moment for final orientation
                else if (now - _arrivedAt > 3f) { Why = "can't reach it from where it can stand"; return -1; }
                return 0;
            }
            ai.StopMoving();
            RENVOLOR_Mover.Release(ai); // we're doing things now, not walking - stop holding it

            if (!hum.IsItemEquiped(hammer))
            {
                // Auto-equip is held off so it does not swap the hammer back out while the
                // companion works. PutAway lifts this again.
                if (cs != null) cs.SuppressAutoEquip = true;
                _hammerOut = true; // we take it out, so we put it away when done
                hum.EquipItem(hammer, true);
                // Returning here leaves time for the hammer to come out, so the first swing waits
                // at least 0.6 s.
                _nextAct = now + 0.6f; // time for it to come out before the first swing
                return 0;
            }
            ai.LookAtPoint(aim);
            // Removal waits for the cooldown, for no attack to be running, and for the companion
            // to face the aim point to within 15 degrees.
            if (now < _nextAct || hum.InAttack() || !ai.IsLookingAtPoint(aim, 15f, false)) return 0;
            // The same guards vanilla applies before a piece may be removed:
            // a station in range (unless the world lifts that) and access.
            if (!(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(NoStationKey)) &&
                pile.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(pile.m_craftingStation.m_name, feet) == null)
            {
                Why = "no " + RENVOLOR_List.Local(pile.m_craftingStation.m_name) + " in range to take it down";
                return -1;
            }
            if (!PrivateArea.CheckAccess(pile.transform.position, 0f, flash: false, wardCheck: false) ||
                !pile.CanBeRemoved())
            {
                Why = "it can't be taken down right now";
                return -1;
            }

            // Remember the spot and the drops already lying within 4 m before the pile comes down,
            // so Collect only picks up what this removal freed and leaves older drops alone.
            _at = pile.transform.position;
            _before = RENVOLOR_Chests.DropsNear(_at, 4f);

            // Take the pile apart: claim it, let any IRemoved know, then remove
            // it through WearNTear where there is one, else drop its resources
            // and destroy it by hand.
            var zn = pile.GetComponent<ZNetView>();
            // Ownership is claimed first so that the removal calls below act on a ZDO this client
            // owns.
            bool owned = zn.IsOwner();
            if (!owned) zn.ClaimOwnership();
            pile.GetComponent<IRemoved>()?.OnRemoved();
            var wnt = pile.GetComponent<WearNTear>();
            if (wnt != null) wnt.Remove(false);
            else
            {
                pile.DropResources(null);
                pile.m_placeEffect.Create(_at, pile.transform.rotation, pile.transform, 1f, -1,
                    (ai.GetComponent<Character>()).GetZDOID());
                ZNetScene.instance.Destroy(pile.gameObject);
            }
            // One swing with the hammer's own attack animation, for show.
            string swing = hammer.m_shared.m_attack?.m_attackAnimation;
            ai.GetComponent<ZSyncAnimation>()?.SetTrigger(string.IsNullOrEmpty(swing) ? "swing_hammer" : swing);
            _state = 1;
            _downAt = now;
            // Resetting _start gives collecting its own 30 s budget, counted from the removal
            // rather than from when the walk began.
            _start = now;
            return 0;
        }

        bool InReach(Vector3 feet, out Vector3 aim)
        {
            Vector3 eye = feet + Vector3.up * 1.6f;
            aim = Pile.transform.position + Vector3.up * 0.4f;
            float best = float.MaxValue;
            var colliders = Pile.GetComponentsInChildren<Collider>();
            foreach (var col in colliders)
            {
                if (col == null || !col.enabled || col.isTrigger) continue;
                Vector3 p = col.ClosestPoint(eye);
                float d = Vector3.Distance(eye, p);
                if (d < best)
                {
                    best = d;
                    aim = p;
                }
            }
            // Reach is measured from eye height, 1.6 m above the feet, to the nearest enabled,
            // non-trigger collider. If there is no such collider, best stays at MaxValue and the
            // pile is never in reach.
            return best <= Reach;
        }

        int Collect(CompanionAI ai, Humanoid hum, float now)
        {
            // After 30 s of collecting the job reports done with whatever Got already holds.
            if (now - _start > 30f) return 1;           // whatever is there, it's there

            if (now - _downAt < 0.6f) return 0;         // give the drops a moment to appear
            var inv = hum.GetInventory();
            Vector3 feet = ai.transform.position;
            ItemDrop dropNear = null;
            float best = float.MaxValue;
            foreach (var col in Physics.OverlapSphere(_at, 4f))
            {
                if (col == null) continue;
                var d = col.GetComponentInParent<ItemDrop>();
                // Only new drops of the same item that fit at least one unit are considered, and
                // the nearest one to the companion is chosen.
                if (d != null && d.m_itemData != null && d.m_itemData.m_shared.m_name == Shared &&
                    !_before.Contains(d.GetInstanceID()) && inv.CanAddItem(d.m_itemData, 1))
                {
                    float dist = Vector3.Distance(feet, d.transform.position);
                    if (dist < best) { best = dist; dropNear = d; }
                    continue;
                }
                // A container that is not a built piece and not carried by a
                // character, holding the item and close enough: take from it.
                var cont = col.GetComponentInParent<Container>();
                // A loose container within 2.5 m that holds the item is emptied of it in one tick,
                // and the tick ends there even if drops were also found.
                if (cont != null && cont.GetComponent<Piece>() == null &&
                    cont.GetComponentInParent<Character>() == null &&
                    cont.GetInventory() != null && cont.GetInventory().CountItems(Shared, -1, true) > 0 &&
                    Vector3.Distance(feet, cont.transform.position) < 2.5f)
                {
                    var zn = cont.GetComponent<ZNetView>();
                    if (zn != null && !zn.IsOwner()) zn.ClaimOwnership();
                    ai.GetComponent<ZSyncAnimation>()?.SetTrigger("interact");
                    foreach (var it in new List<ItemDrop.ItemData>(cont.GetInventory().GetAllItems()))
                    {
                        if (it.m_shared.m_name != Shared) continue;
                        int take = it.m_stack;
                        while (take > 0 && !inv.CanAddItem(it, take)) take--;
                        if (take <= 0) break;
                        var grab = it.Clone();
                        grab.m_stack = take;
                        if (inv.AddItem(grab))
                        {
                            // The amount is removed from the container only after AddItem
                            // succeeded, so a failed add leaves the container as it was.
                            cont.GetInventory().RemoveItem(it, take);
                            Got += take;
                        }
                    }
                    return 0;
                }
            }
            if (dropNear == null)
            {
                return 1;                               // the pile had nothing left in it
            }
            // A drop more than 1.5 m away is walked to first. The search runs again on the next
            // tick, so the target may change.
            if (best > 1.5f)
            {
                RENVOLOR_Nav.Move(ai, Time.deltaTime, dropNear.transform.position, 1f, false, tag: _tag);
                return 0;
            }
            // Pickup waits until this client owns the drop, asking for ownership and standing
            // still meanwhile.
            if (!dropNear.CanPickup(true)) { dropNear.RequestOwn(); ai.StopMoving(); return 0; }
            // The stack size is read before Pickup, because the drop object may be gone
            // afterwards.
            int stack = dropNear.m_itemData.m_stack;
            if (hum.Pickup(dropNear.gameObject, false, false)) Got += stack;
            return 0;
        }

        /// <summary>Put the hammer away again if we took it out.</summary>
        public void PutAway(Humanoid hum, CompanionSetup cs)
        {
            if (!_hammerOut || hum == null) return;
            _hammerOut = false;
            // Every build tool they have equipped goes away, not just the one
            // EquipItem picked.
            var inv = hum.GetInventory();
            // Every equipped item with build pieces is unequipped, in case the equip call chose a
            // different tool than the hammer.
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                    if (it?.m_shared?.m_buildPieces != null && hum.IsItemEquiped(it))
                        hum.UnequipItem(it, true);
            if (cs != null && cs.SuppressAutoEquip)
            {
                cs.SuppressAutoEquip = false;
                // Resyncing lets the normal equipment come back once auto-equip is allowed again.
                cs.SyncEquipmentToInventory();
            }
        }
    }
}
