/*
 * Decides whether a companion may use a chest and where he should stand to reach it or another
 * work target. Usable keeps only built, networked chests that are not held open elsewhere, lie in
 * an accessible ward area and, when private, belong to the builder's companion. Open, Claim and
 * Close take ZDO ownership and set or clear the in-use flag. Near and Stations read the piece
 * registry, reach tests combine an eye-height distance with raycast sight lines, and PickApproach
 * and PickNear sample rings of stands and keep the shortest routed stand on the innermost ring
 * that has one. RENVOLOR_Nav adds distance, threshold and movement helpers over RENVOLOR_Mover.Go.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;

namespace Companions
{
    // "Is this chest usable: findable, reachable, not used by someone else".
    public static class RENVOLOR_Chests
    {
        // Eye height the sight lines start from, and the reach from the eye to the chest.
        public const float EyeHeight = 1.6f;
        /// <summary>
        /// InReach uses this as the limit on the distance from 1.6 m above the feet to 0.5 m above
        /// the chest base. For example, with the chest on the same floor 3 m away, the vertical gap
        /// is 1.1, the distance is sqrt(9 + 1.21) ≈ 3.2, and it passes.
        /// </summary>
        public const float EyeReach = 4f;

        // Colliders smaller than this (windows, banners, rails) do not block a sight line.
        private const float WindowMin = 1.2f;

        /// <summary>
        /// Runs cheap component checks before the network and ward checks, and returns false at the
        /// first failed test. The who component is only used to get the creator id for private
        /// chests.
        /// </summary>
        public static bool Usable(Container c, UnityEngine.Component who)
        {
            if (c == null || c.GetInventory() == null) return false;
            // These are containers too, but not chests.
            if (c.GetComponent<Character>() != null || c.GetComponentInParent<Character>() != null) return false;
            if (c.GetComponent<TombStone>() != null) return false;
            if (c.GetComponent<Vagon>() != null || c.GetComponentInParent<Ship>() != null) return false;
            // Only player-built pieces count, which also means the Piece lookup in the private
            // branch finds one.
            if (c.GetComponent<Piece>() == null) return false;
            ZNetView netView = c.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return false;
            if (InUse(c)) return false;
            // A radius of 0 tests the chest's exact position against ward areas.
            if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return false;
            // A private chest is only usable for the companion of the player who built it.
            if (c.m_privacy == Container.PrivacySetting.Private)
            {
                Piece piece = c.GetComponent<Piece>();
                if (piece == null || piece.GetCreator() != RENVOLOR_Owner.CreatorId(who)) return false;
            }
            return true;
        }

        // Taken by someone else right now. A chest this client owns and holds open does not count.
        public static bool InUse(Container c)
        {
            // A null chest counts as taken, so Open and other callers back off.
            if (c == null) return true;
            ZNetView nv = c.GetComponent<ZNetView>();
            // A locally in-use chest is skipped only when this client owns its ZDO, which is the
            // state Open leaves behind. Any other in-use chest counts as taken.
            if (c.IsInUse() && !(nv != null && nv.IsValid() && nv.IsOwner())) return true;
            // A chest another client currently holds open is locked to us.
            return nv != null && nv.IsValid() && !nv.IsOwner()
                && nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        // Only the owner of a ZDO may change it, so claim the chest before acting on it.
        public static void Claim(Container c)
        {
            // Does nothing for a null chest, a chest without a valid view, or one this client
            // already owns.
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
        }

        // Open for the companion: take the claim and set in-use.
        public static bool Open(Container c)
        {
            // SetInUse runs after Claim, so the flag is written once this client owns the ZDO.
            // After that, InUse on this client returns false for the chest because of the owner
            // exception.
            if (c == null || InUse(c)) return false;
            Claim(c);
            c.SetInUse(true);
            return true;
        }

        /// <summary>
        /// Only clears the in-use flag. Ownership taken by Open stays with this client.
        /// </summary>
        public static void Close(Container c)
        {
            if (c != null) c.SetInUse(false);
        }

        // Adds the usable chests around the companion's home, when he is near it.
        public static void AddHomeChests(List<Container> list, CompanionSetup cs)
        {
            // Leaves the list unchanged unless a home exists and the companion is near it.
            if (list == null || cs == null || !cs.HasHomePosition() || !RENVOLOR_ToolKeeper.NearHome(cs)) return;
            List < Container> home = Near(cs.GetHomePosition(), RENVOLOR_ToolKeeper.HomeRange());
            for (int i = 0; i < home.Count; i++)
            {
                Container h = home[i];
                // Skips the companion's own object and chests already in the caller's list, so a
                // list built from several sources has no duplicates.
                if (h != null && h.gameObject != cs.gameObject && !list.Contains(h) && Usable(h, cs))
                    list.Add(h);
            }
        }

        // Instance ids of the item drops lying around a spot.
        public static HashSet<int> DropsNear(UnityEngine.Vector3 center, float radius)
        {
            // A set, so a drop with several colliders inside the sphere still yields one id.
            HashSet<int> ids = new HashSet<int>();
            // No layer mask is given, so colliders on every layer are returned.
            UnityEngine.Collider[] cols = UnityEngine.Physics.OverlapSphere(center, radius);
            for (int i = 0; i < cols.Length; i++)
            {
                // The collider may belong to a child of the drop.
                ItemDrop d = cols[i] != null ? cols[i].GetComponentInParent<ItemDrop>() : null;
                if (d != null) ids.Add(d.GetInstanceID());
            }
            return ids;
        }

        // --- Chests around a spot -------------------------------------------------
        private static int Mask()
        {
            // -1 marks that the mask has not been built yet. It is built on the first call and
            // then reused.
            if (s_mask == -1)
                s_mask = UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            return s_mask;
        }

        /// <summary>
        /// Returns a new list on each call. Only the scratch piece list is shared with Stations.
        /// </summary>
        public static System.Collections.Generic.List<Container> Near(UnityEngine.Vector3 center, float radius)
        {
            System.Collections.Generic.List<Container> found = new System.Collections.Generic.List<Container>();
            // Cleared so that pieces from an earlier Near or Stations call do not carry over.
            s_pieces.Clear();
            // Chests are pieces, so the piece registry finds them regardless of layers.
            Piece.GetAllPiecesInRadius(center, radius, s_pieces);
            System.Collections.Generic.HashSet<int> seen = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < s_pieces.Count; i++)
            {
                Piece p = s_pieces[i];
                if (p == null) continue;
                // Takes the first Container on the piece or its children. The seen set drops a
                // container reached through more than one piece.
                Container c = p.GetComponentInChildren<Container>();
                if (!(c == null) && seen.Add(c.GetInstanceID()))
                    found.Add(c);
            }
            return found;
        }

        /// <summary>
        /// Same walk as Near, but it collects crafting stations. It shares and clears the same
        /// scratch piece list.
        /// </summary>
        public static System.Collections.Generic.List<CraftingStation> Stations(UnityEngine.Vector3 center, float radius)
        {
            System.Collections.Generic.List<CraftingStation> found = new System.Collections.Generic.List<CraftingStation>();
            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(center, radius, s_pieces);
            System.Collections.Generic.HashSet<int> seen = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < s_pieces.Count; i++)
            {
                Piece p = s_pieces[i];
                if (p == null) continue;
                CraftingStation cs = p.GetComponentInChildren<CraftingStation>();
                if (!(cs == null) && seen.Add(cs.GetInstanceID()))
                    found.Add(cs);
            }
            return found;
        }

        // --- Reach ----------------------------------------------------------------
        private static bool IsChestPart(UnityEngine.Collider col, Container chest)
        {
            // Matches when the nearest Container up the collider's hierarchy is this chest.
            return col != null && chest != null && col.GetComponentInParent<Container>() == chest;
        }

        // "Am I close enough to use it" from where the feet stand.
        public static bool InReach(UnityEngine.Vector3 feet, Container chest)
        {
            // Both the distance test and at least one clear sight line from LineClear must pass.
            if (chest == null) return false;
            return UnityEngine.Vector3.Distance(feet + UnityEngine.Vector3.up * EyeHeight,
                       chest.transform.position + UnityEngine.Vector3.up * 0.5f) <= EyeReach
                && LineClear(feet, chest);
        }

        // A clear sight line at any of three eye/target height pairs counts.
        public static bool LineClear(UnityEngine.Vector3 from, Container chest)
        {
            // Each pair is an eye height above the feet and a target height above the chest base:
            // 1.6→0.5, 1.9→0.9, 1.0→0.5. The first pair that is clear ends the checks.
            return LineClear(from, chest, EyeHeight, 0.5f)
                || LineClear(from, chest, 1.9f, 0.9f)
                || LineClear(from, chest, 1f, 0.5f);
        }

        private static bool LineClear(UnityEngine.Vector3 from, Container chest, float height, float target)
        {
            if (chest == null) return false;
            UnityEngine.Vector3 a = from + UnityEngine.Vector3.up * height;
            UnityEngine.Vector3 b = chest.transform.position + UnityEngine.Vector3.up * target;
            UnityEngine.Vector3 v = b - a;
            float len = v.magnitude;
            // Under 5 cm the points coincide, so there is no direction to cast along and the line
            // counts as clear.
            if (len < 0.05f) return true;
            // RaycastAll returns hits in no set order. The loop checks every hit, so a single
            // qualifying blocker anywhere on the line fails it.
            UnityEngine.RaycastHit[] hits = UnityEngine.Physics.RaycastAll(a, v / len, len, Mask());
            for (int i = 0; i < hits.Length; i++)
            {
                UnityEngine.Collider col = hits[i].collider;
                if (col == null || IsChestPart(col, chest)) continue;
                if (col.GetComponentInParent<Character>() != null || col.GetComponentInParent<Container>() != null) continue; // people / bags and the like
                UnityEngine.Vector3 ext = col.bounds.size;
                // Uses the largest edge of the world bounds. A 1.0 × 0.1 × 1.0 frame (max 1.0 <
                // 1.2) lets the line through, while a 4 × 0.2 × 3 wall blocks it.
                if (UnityEngine.Mathf.Max(ext.x, UnityEngine.Mathf.Max(ext.y, ext.z)) < WindowMin) continue; // a window / banner / rail
                return false; // terrain or a wall
            }
            return true;
        }

        // Reachable from here, or from some stand he can walk to; the answer is cached for 30 s.
        public static bool CanReach(UnityEngine.Vector3 me, Container chest)
        {
            // A direct InReach success is returned without being cached.
            if (chest == null) return false;
            if (InReach(me, chest)) return true;
            int id = chest.GetInstanceID();
            System.Collections.Generic.KeyValuePair<float, bool> memo;
            // The cache is keyed by chest only, so for 30 s a stored answer, true or false, is
            // reused even if the companion has moved.
            if (s_reach.TryGetValue(id, out memo) && UnityEngine.Time.time - memo.Key < 30f) return memo.Value;
            UnityEngine.Vector3 unused;
            bool reachable = PickApproach(me, chest, out unused);
            // Past 500 entries the whole cache is dropped rather than trimmed.
            if (s_reach.Count > 500) s_reach.Clear();
            s_reach[id] = new System.Collections.Generic.KeyValuePair<float, bool>(UnityEngine.Time.time, reachable);
            return reachable;
        }

        // Round numbers for the debug log.
        public static string Fmt(UnityEngine.Vector3 v)
        {
            // One decimal per axis, for example (12.34, 5, 0.06) gives "(12.3, 5.0, 0.1)".
            return "(" + v.x.ToString("F1") + ", " + v.y.ToString("F1") + ", " + v.z.ToString("F1") + ")";
        }

        // Where to stand to open a chest: rings around it, innermost ring with a valid stand
        // wins, shortest walk within that ring. Stands without a route get a try through a door.
        public static bool PickApproach(UnityEngine.Vector3 me, Container chest, out UnityEngine.Vector3 spot)
        {
            // spot stays at zero whenever false is returned.
            spot = UnityEngine.Vector3.zero;
            if (chest == null) return false;
            UnityEngine.Vector3 cp = chest.transform.position;
            float bestCost = float.MaxValue; bool found = false;
            System.Collections.Generic.List<UnityEngine.Vector3> unrouted = null;
            float[] radii = { 1.2f, 1.7f, 2.2f, 2.8f };
            // These counters only feed the debug message when no stand is found.
            int noGround = 0, badHeight = 0, inFire = 0, noRoom = 0, noSight = 0, noRoute = 0;
            for (int ri = 0; ri < radii.Length; ri++)
            {
                for (int k = 0; k < 16; k++)
                {
                    // 16 directions, 22.5° apart, on each ring.
                    float ang = k * 22.5f * UnityEngine.Mathf.Deg2Rad;
                    UnityEngine.Vector3 top = cp + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(ang), 0f, UnityEngine.Mathf.Sin(ang)) * radii[ri] + UnityEngine.Vector3.up * EyeHeight;
                    // The ray starts 1.6 m above the chest base and runs 4.5 m down, so it finds
                    // surfaces from 1.6 m above to 2.9 m below the base.
                    UnityEngine.RaycastHit[] hits = UnityEngine.Physics.RaycastAll(top, UnityEngine.Vector3.down, 4.5f, Mask());
                    if (hits.Length == 0) { noGround++; continue; }
                    // Sorted nearest first, but every hit is still considered, so each floor of a
                    // stack under one ring point can be a candidate.
                    System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    for (int i = 0; i < hits.Length; i++)
                    {
                        UnityEngine.RaycastHit h = hits[i];
                        // A normal.y below 0.6 means a slope steeper than about 53°, such as a
                        // wall. The chest's own surfaces and furniture tops are not ground either.
                        if (h.normal.y < 0.6f || IsChestPart(h.collider, chest) || IsFurniture(h.collider)) continue;
                        UnityEngine.Vector3 gp = h.point;
                        // The stand must lie from 1.2 m above to 2.6 m below the chest base. For a
                        // chest at y = 30, ground at 31.5 is rejected.
                        if (gp.y > cp.y + 1.2f || gp.y < cp.y - 2.6f) { badHeight++; continue; }
                        if (RENVOLOR_Mover.InFire(gp)) { inFire++; continue; }
                        // A 0.35 m sphere 1 m above the ground checks for body room.
                        if (Blocked(gp + UnityEngine.Vector3.up * 1.0f, chest)) { noRoom++; continue; }
                        if (!InReach(gp, chest)) { noSight++; continue; }
                        s_path.Clear();
                        // Reuses the shared path list, which holds this candidate's path until the
                        // next GetPath call.
                        bool routed = Pathfinding.instance != null
                            && Pathfinding.instance.GetPath(me, gp, s_path, RENVOLOR_CompanionNavMesh.AgentOrHumanoid, false, true, true)
                            && s_path.Count > 0;
                        if (routed)
                        {
                            UnityEngine.Vector3 last = s_path[s_path.Count - 1];
                            // A path that ends more than 0.6 m to the side of the stand, or more
                            // than 1 m above or below it, counts as having no route.
                            routed = new UnityEngine.Vector2(last.x - gp.x, last.z - gp.z).magnitude <= 0.6f
                                && UnityEngine.Mathf.Abs(last.y - gp.y) <= 1.0f;
                        }
                        if (!routed)
                        {
                            noRoute++;
                            if (unrouted == null) unrouted = new System.Collections.Generic.List<UnityEngine.Vector3>();
                            // Candidates without a route are gathered across all rings, in ring,
                            // direction and hit order.
                            unrouted.Add(gp);
                            continue;
                        }
                        float pathCost = 0f; UnityEngine.Vector3 prevPoint = me;
                        // The cost is the length of the polyline from the companion through each
                        // path point.
                        for (int m = 0; m < s_path.Count; m++) { pathCost += UnityEngine.Vector3.Distance(prevPoint, s_path[m]); prevPoint = s_path[m]; }
                        if (pathCost < bestCost) { bestCost = pathCost; spot = gp; found = true; }
                    }
                }
                if (found) break; // innermost ring with a validated stand wins
            }
            if (!found && unrouted != null)
            {
                // Only the first four candidates without a route get the door test. The first one
                // that passes is used.
                for (int i = 0; i < unrouted.Count && i < 4; i++)
                {
                    if (RENVOLOR_Mover.ReachableViaDoor(me, unrouted[i])) { spot = unrouted[i]; found = true; break; }
                }
            }
            if (!found && CompanionsPlugin.Log != null)
                CompanionsPlugin.Log.LogDebug("[Chests] No spot to stand by the chest at " + Fmt(cp) + ": "
                    + noGround + " no ground, " + badHeight + " too high/low, " + inFire + " in a fire, "
                    + noRoom + " no room, " + noSight + " out of reach/sight, " + noRoute + " no route");
            return found;
        }

        // Radii of the stand rings around a piece and around a marked point.
        private static readonly float[] s_pieceRadii = { 1.3f, 1.8f, 2.2f };
        /// <summary>
        /// Tighter rings than for pieces, for targets reached at a marked point.
        /// </summary>
        private static readonly float[] s_pointRadii = { 0.9f, 1.4f, 1.9f };

        // Where a companion may stand to work on a piece rather than on a container.
        public static bool PickApproachPiece(UnityEngine.Vector3 me, UnityEngine.Component target, out UnityEngine.Vector3 spot)
        {
            spot = UnityEngine.Vector3.zero;
            if (target == null) return false;
            // Samples 8 directions, allows 1.5 m of height difference, and ignores the target's
            // own Piece colliders.
            return PickNear(me, target.transform.position, target.GetComponentInParent<Piece>(), s_pieceRadii, 8, 1.5f, out spot);
        }

        // Like PickApproachPiece, but stands within reach of a point, whether or not
        // the structure is a Piece.
        public static bool PickApproachPoint(UnityEngine.Vector3 me, UnityEngine.Vector3 point, UnityEngine.Component owner, out UnityEngine.Vector3 spot)
        {
            // Samples 12 directions and allows 1.8 m of height difference. A null owner leaves no
            // piece to ignore.
            return PickNear(me, point, owner != null ? owner.GetComponentInParent<Piece>() : null, s_pointRadii, 12, 1.8f, out spot);
        }

        /// <summary>
        /// Unlike PickApproach, this has a symmetric height window, no door fallback and no log. It
        /// also takes only the first hit per direction that passes every test.
        /// </summary>
        private static bool PickNear(UnityEngine.Vector3 me, UnityEngine.Vector3 cp, Piece piece, float[] radii, int dirs, float maxDy, out UnityEngine.Vector3 spot)
        {
            spot = UnityEngine.Vector3.zero;
            float bestCost = float.MaxValue; bool found = false;
            for (int ri = 0; ri < radii.Length; ri++)
            {
            for (int k = 0; k < dirs; k++)
            {
                // For example, with 12 directions the step is 30°.
                float ang = k * (360f / dirs) * UnityEngine.Mathf.Deg2Rad;
                UnityEngine.Vector3 top = cp + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(ang), 0f, UnityEngine.Mathf.Sin(ang)) * radii[ri] + UnityEngine.Vector3.up * EyeHeight;
                // With maxDy 1.5 the ray is 4.7 m long and reaches 3.1 m below the point. The
                // height check then narrows the result to ±1.5 m.
                UnityEngine.RaycastHit[] hits = UnityEngine.Physics.RaycastAll(top, UnityEngine.Vector3.down, 3.2f + maxDy, Mask());
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (int i = 0; i < hits.Length; i++)
                {
                    UnityEngine.RaycastHit h = hits[i];
                    if (IsPart(h.collider, piece)) continue;
                    if (h.normal.y < 0.6f) continue;
                    if (IsFurniture(h.collider)) continue;
                    UnityEngine.Vector3 gp = h.point;
                    if (UnityEngine.Mathf.Abs(gp.y - cp.y) > maxDy) continue;
                    if (RENVOLOR_Mover.InFire(gp)) continue;
                    if (BlockedNear(gp + UnityEngine.Vector3.up * 1.0f, piece)) continue;
                    if (!ClearTo(gp, cp, piece)) continue;
                    s_path.Clear();
                    if (Pathfinding.instance == null || !Pathfinding.instance.GetPath(me, gp, s_path, RENVOLOR_CompanionNavMesh.AgentOrHumanoid, false, true, true) || s_path.Count == 0) continue;
                    UnityEngine.Vector3 last = s_path[s_path.Count - 1];
                    if (new UnityEngine.Vector2(last.x - gp.x, last.z - gp.z).magnitude > 0.6f || UnityEngine.Mathf.Abs(last.y - gp.y) > 1.0f) continue;
                    float pathCost = 0f; UnityEngine.Vector3 prevPoint = me;
                    for (int m = 0; m < s_path.Count; m++) { pathCost += UnityEngine.Vector3.Distance(prevPoint, s_path[m]); prevPoint = s_path[m]; }
                    // The first valid stand in a direction ends that direction. If it is not
                    // cheaper than the best so far, it is dropped.
                    if (pathCost >= bestCost) break;
                    bestCost = pathCost; spot = gp; found = true;
                    break;
                }
            }
            if (found) break; // innermost ring with a validated stand wins
            }
            return found;
        }

        private static bool IsPart(UnityEngine.Collider col, Piece piece)
        {
            return col != null && piece != null && col.GetComponentInParent<Piece>() == piece;
        }

        /// <summary>
        /// Surfaces of these never count as ground for either picker.
        /// </summary>
        public static bool IsFurniture(UnityEngine.Collider col)
        {
            if (col == null) return false;
            return col.GetComponentInParent<Container>() != null
                || col.GetComponentInParent<Fermenter>() != null
                || col.GetComponentInParent<CraftingStation>() != null
                || col.GetComponentInParent<CookingStation>() != null
                || col.GetComponentInParent<Smelter>() != null
                || col.GetComponentInParent<Bed>() != null
                || col.GetComponentInParent<Chair>() != null;
        }

        private static bool BlockedNear(UnityEngine.Vector3 p, Piece piece)
        {
            // The non-alloc overlap fills at most the 32 slots of the shared buffer, and colliders
            // past that are not checked.
            int n = UnityEngine.Physics.OverlapSphereNonAlloc(p, 0.35f, s_small, Mask());
            for (int i = 0; i < n; i++)
            {
                UnityEngine.Collider col = s_small[i];
                if (col == null || IsPart(col, piece)) continue;
                if (col.GetComponentInParent<Character>() != null) continue;
                return true;
            }
            return false;
        }

        // Sight line from a stand to a marked point; no Container to skip.
        private static bool ClearTo(UnityEngine.Vector3 from, UnityEngine.Vector3 to, Piece piece)
        {
            // Runs from 1 m above the stand to 0.5 m above the point. Unlike LineClear, containers
            // on the way do block it.
            UnityEngine.Vector3 a = from + UnityEngine.Vector3.up * 1f;
            UnityEngine.Vector3 b = to + UnityEngine.Vector3.up * 0.5f;
            UnityEngine.Vector3 v = b - a;
            float len = v.magnitude;
            if (len < 0.05f) return true;
            UnityEngine.RaycastHit[] hits = UnityEngine.Physics.RaycastAll(a, v / len, len, Mask());
            for (int i = 0; i < hits.Length; i++)
            {
                UnityEngine.Collider col = hits[i].collider;
                if (col == null || IsPart(col, piece)) continue;
                if (col.GetComponentInParent<Character>() != null) continue;
                UnityEngine.Vector3 ext = col.bounds.size;
                if (UnityEngine.Mathf.Max(ext.x, UnityEngine.Mathf.Max(ext.y, ext.z)) < WindowMin) continue; // a window / banner / rail
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same room test as BlockedNear, but it skips the chest's colliders instead of a piece's.
        /// </summary>
        private static bool Blocked(UnityEngine.Vector3 p, Container chest)
        {
            int n = UnityEngine.Physics.OverlapSphereNonAlloc(p, 0.35f, s_small, Mask());
            for (int i = 0; i < n; i++)
            {
                UnityEngine.Collider col = s_small[i];
                if (col == null || IsChestPart(col, chest)) continue;
                if (col.GetComponentInParent<Character>() != null) continue; // a body, not the room
                return true;
            }
            return false;
        }
        private static readonly System.Collections.Generic.List<Piece> s_pieces = new System.Collections.Generic.List<Piece>();
        private static readonly UnityEngine.Collider[] s_small = new UnityEngine.Collider[32];
        private static readonly System.Collections.Generic.List<UnityEngine.Vector3> s_path = new System.Collections.Generic.List<UnityEngine.Vector3>();
        private static int s_mask = -1;
        /// <summary>
        /// Maps a chest instance id to the time of the check and its result, for CanReach.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<float, bool>> s_reach
            = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<float, bool>>();
    }

    // Walking legs, distances and thresholds for the work jobs.
    public static class RENVOLOR_Nav
    {
        public const float LegTimeout = 120f;

        /// <summary>
        /// Degrees per second for TurnTo. At 540°/s, a half turn takes a third of a second.
        /// </summary>
        private const float LookTurnSpeed = 540f;
        private const float ReachBand = 2.2f;

        /// <summary>
        /// Only the "Plant" tag changes the stop distance in Move. The other tags just pass through
        /// to Go.
        /// </summary>
        public static bool MoveFarm(CompanionAI ai, float dt, UnityEngine.Vector3 point, float dist, bool run)
        {
            return Move(ai, dt, point, dist, run, "Farm");
        }

        public static bool MovePlant(CompanionAI ai, float dt, UnityEngine.Vector3 point, float dist, bool run)
        {
            return Move(ai, dt, point, dist, run, "Plant");
        }

        public static bool MoveSmelt(CompanionAI ai, float dt, UnityEngine.Vector3 point, float dist, bool run)
        {
            return Move(ai, dt, point, dist, run, "Smelt");
        }

        // Planar distance unless the heights differ by more than 3 m.
        public static float DoorDist(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
        {
            // For example, (0,0,0) to (3,2,4) has a height gap of 2, so the planar distance 5 is
            // returned.
            if (UnityEngine.Mathf.Abs(a.y - b.y) > 3f) return UnityEngine.Vector3.Distance(a, b);
            return new UnityEngine.Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        // The durability ratio below which he goes for a repair. A configured value
        // above 1 is read as a percentage. At home the higher home threshold applies.
        public static float RepairThreshold(UnityEngine.Component c)
        {
            float v = ModConfig.RepairDurabilityThreshold != null ? ModConfig.RepairDurabilityThreshold.Value : 0.5f;
            // For example, a setting of 30 becomes 0.3.
            if (v > 1f) v /= 100f;
            CompanionSetup cs = c != null ? c.GetComponent<CompanionSetup>() : null;
            if (cs != null && cs.HasHomePosition() && RENVOLOR_ToolKeeper.AtHome(cs))
            {
                // At home with no home setting, 0.8 is returned whatever the base value is.
                if (ModConfig.RepairHomeThreshold == null) return 0.8f;
                // The larger value wins: a base of 0.5 and a home value of 0.7 give 0.7. The home
                // value is not rescaled from a percentage.
                return UnityEngine.Mathf.Max(v, ModConfig.RepairHomeThreshold.Value);
            }
            return v;
        }

        public static void TurnTo(UnityEngine.Transform t, UnityEngine.Quaternion q)
        {
            if (t == null) return;
            // The step is capped at 540 × deltaTime degrees, so it has to be called each frame to
            // finish the turn.
            t.rotation = UnityEngine.Quaternion.RotateTowards(t.rotation, q, LookTurnSpeed * UnityEngine.Time.deltaTime);
        }

        // Station scans rank by distance, but a station within range of home wins
        // while the companion is near home.
        public static float StationScanDist(UnityEngine.Vector3 me, UnityEngine.Vector3 station, UnityEngine.Component c)
        {
            // Any exception falls back to the plain distance.
            float d = UnityEngine.Vector3.Distance(me, station);
            try
            {
                CompanionSetup cs = c != null ? c.GetComponent<CompanionSetup>() : null;
                // A home station 40 m away scores 0.4, which beats a station 5 m away that is not
                // near home.
                if (cs != null && cs.HasHomePosition() && RENVOLOR_ToolKeeper.NearHome(cs)
                    && UnityEngine.Vector3.Distance(cs.GetHomePosition(), station) <= RENVOLOR_ToolKeeper.HomeRange())
                    return d * 0.01f;
            }
            catch { }
            return d;
        }

        // Planar distance unless the heights differ by more than the reach band.
        public static float ReachDist(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
        {
            if (UnityEngine.Mathf.Abs(a.y - b.y) > ReachBand) return UnityEngine.Vector3.Distance(a, b);
            return new UnityEngine.Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        // Runs only when the point is farther than the configured work run distance.
        public static bool FarEnoughToRun(CompanionAI ai, UnityEngine.Vector3 point)
        {
            // Defaults to 25 m when no setting exists. A value of 0 or less turns running off.
            float runD = ModConfig.WorkRunDistance != null ? ModConfig.WorkRunDistance.Value : 25f;
            return runD > 0f && UnityEngine.Vector3.Distance(ai.transform.position, point) > runD;
        }

        // A planting point more than 1 m above or below him, already within the stop
        // distance on the plane, gets a stop of at most 0.5 so he walks up to it.
        public static bool Move(CompanionAI ai, float dt, UnityEngine.Vector3 point, float dist, bool run, string tag)
        {
            UnityEngine.Vector3 toPoint = point - ai.transform.position;
            float gap = new UnityEngine.Vector2(toPoint.x, toPoint.z).magnitude;
            float moveDist = dist;
            // For example, with dist 2, a point 1.5 m up and a planar gap of 1.2, the stop becomes
            // 0.5. A dist of 0.3 stays 0.3.
            if (tag == "Plant" && UnityEngine.Mathf.Abs(toPoint.y) > 1f && gap <= dist)
                moveDist = UnityEngine.Mathf.Min(dist, 0.5f);
            return RENVOLOR_Mover.Go(ai, dt, point, moveDist, run, tag);
        }
    }
}
