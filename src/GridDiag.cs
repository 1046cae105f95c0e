/*
 * Builds warning reports for exceptions thrown while an inventory grid updates, throttled by the
 * length of a run of consecutive faults. Report counts each fault; for the first two faults of a
 * run, it logs the exception with its throwing frame, then a second block. That block dumps the
 * inventory, the grid's fields and slot elements, the element prefab, and the owners of Harmony
 * patches on InventoryGrid.UpdateGui. Ok resets the run, so after a fault-free update the next
 * fault again gets the full dump. TopFrame, AppendInventory, AppendGrid and HarmonyOwners catch
 * their own failures and write them into the text instead of throwing.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // ============================================================================
    // Reports faults thrown by InventoryGrid.UpdateInventory: the exception text
    // and its top frame, then a dump of the inventory, the grid, its element
    // prefab and the Harmony owners patched onto InventoryGrid.UpdateGui.
    // ============================================================================
    internal static class GridDiag
    {
        /// <summary>
        /// Counts consecutive faults; only Ok sets it back to zero.
        /// </summary>
        static int _streak;     // consecutive faults
        /// <summary>
        /// Never reset, so it tells a long-running fault apart from a fresh one.
        /// </summary>
        static int _total;      // since boot
        internal static void Ok() { _streak = 0; }

        // quiet-on-a-stuck-game: the first two faults of a streak get the full dump; after
        // that only one line at streak 100, 1000 and 10000.
        internal static void Report(Exception ex, InventoryGrid grid, Inventory inv, Player player, object drag)
        {
            // Both counters advance before the throttle, so suppressed faults still count. For
            // example, faults 1 and 2 get full dumps, 3 to 99 are silent, and 100 logs one summary
            // line; after that nothing is logged until 1000.
            _total++;
            _streak++;
            if (_streak > 2)
            {
                if (_streak == 100 || _streak == 1000 || _streak == 10000)
                    Warn("[GRIDDIAG] UpdateInventory still faulting: streak=" + _streak + " total=" + _total
                        + " (further reports suppressed)");
                return;
            }
            try
            {
                var sb = new StringBuilder();
                sb.Append("[GRIDDIAG] UpdateInventory threw (streak ").Append(_streak).Append(", total ").Append(_total).Append(")");

                sb.Append("\n").Append(ex.ToString());
                sb.Append("\n[GRIDDIAG] top frame: ").Append(TopFrame(ex));
                // The drag argument is only tested for null; nothing else about it is used.
                sb.Append("\n[GRIDDIAG] playerArgNull=").Append(player == null ? "true" : "false")
                  .Append(" dragItemNull=").Append(drag == null ? "true" : "false");

                // The exception goes out in its own warning before the dump is built, so it is
                // already logged if the second part fails.
                Warn(sb.ToString());

                var dump = new StringBuilder();
                dump.Append("[GRIDDIAG] state dump:");
                AppendInventory(dump, inv);
                AppendGrid(dump, grid, inv);
                dump.Append("\n[GRIDDIAG] UpdateGui patch owners: ").Append(HarmonyOwners());
                Warn(dump.ToString());
            }
            catch (Exception inner) { Warn("[GRIDDIAG] report failed: " + inner.Message); }
        }

        static void Warn(string s) { CompanionsPlugin.Log?.LogWarning(s); }

        // The frame the exception was thrown in.
        static string TopFrame(Exception ex)
        {
            try
            {
                // Because the trace is built from the exception, frame 0 is where it was thrown,
                // not where it was caught. The IL offset prints as four hex digits, e.g. 0x001A.
                StackTrace st = new StackTrace(ex, false);
                StackFrame f = st.GetFrame(0);
                if (f == null) return "(none)";
                MethodBase m = f.GetMethod();
                return (m != null ? m.Name : "(null method)") + string.Format(" ilOffset=0x{0:X4}", f.GetILOffset());
            }
            catch (Exception e) { return "(failed: " + e.Message + ")"; }
        }

        // Size, item count and the first three items' fields.
        static void AppendInventory(StringBuilder sb, Inventory inv)
        {
            try
            {
                if (inv == null) { sb.Append("\n[GRIDDIAG] inventory: NULL"); return; }
                IList items = inv.GetAllItems();
                sb.Append("\n[GRIDDIAG] inventory: ").Append(inv.GetWidth()).Append("x").Append(inv.GetHeight())
                  .Append(" items=").Append(items.Count);

                // Only the first three items are listed, which keeps each warning short.
                int n = items.Count; if (n > 3) n = 3;
                for (int i = 0; i < n; i++)
                {
                    var it = (ItemDrop.ItemData)items[i];
                    sb.Append("\n[GRIDDIAG]   item[").Append(i).Append("]: ");
                    if (it == null) { sb.Append("NULL"); continue; }
                    if (it.m_shared == null) sb.Append("m_shared=NULL ");
                    else sb.Append("name=").Append(it.m_shared.m_name).Append(" ");
                    sb.Append("gridPos=(").Append(it.m_gridPos.x).Append(",").Append(it.m_gridPos.y).Append(") ")
                      .Append("stack=").Append(it.m_stack).Append(" ")
                      .Append("equipped=").Append(it.m_equipped).Append(" ")
                      .Append("dropPrefab=").Append(it.m_dropPrefab != null ? "ok" : "NULL");
                    // GetIcon gets its own try so that a throw there records just the exception
                    // type, while the rest of this item and the later items are still written.
                    try
                    {
                        Sprite ic = it.GetIcon();
                        sb.Append(" icon=").Append(ic != null ? "ok" : "NULL");
                    }
                    catch (Exception e) { sb.Append(" GetIcon threw: ").Append(e.GetType().Name); }
                }
            }
            catch (Exception e) { sb.Append("\n[GRIDDIAG] inventory dump failed: ").Append(e.Message); }
        }

        // The grid's own fields, its m_elements list and the element prefab.
        static void AppendGrid(StringBuilder sb, InventoryGrid grid, Inventory inv)
        {
            try
            {
                if (grid == null) { sb.Append("\n[GRIDDIAG] grid: NULL"); return; }
                sb.Append("\n[GRIDDIAG] grid fields: ").Append(DumpFields(grid));

                BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo fe = typeof(InventoryGrid).GetField("m_elements", f);
                // m_elements is read by reflection and treated as a plain IList; if the field is
                // missing or its value is null, both cases report NULL.
                IList elements = fe != null ? (IList)fe.GetValue(grid) : null;
                if (elements == null)
                {
                    sb.Append("\n[GRIDDIAG] m_elements: NULL");
                }
                else
                {
                    int nullElems = 0;
                    for (int i = 0; i < elements.Count; i++)
                    {
                        object e = elements[i];
                        // The cast to UnityEngine.Object makes == use Unity's overload, so
                        // destroyed elements that are still non-null references are counted too.
                        if (e == null || (e is UnityEngine.Object && ((UnityEngine.Object)e) == null)) nullElems++;
                    }
                    sb.Append("\n[GRIDDIAG] m_elements: count=").Append(elements.Count)
                      .Append(" nullOrDestroyed=").Append(nullElems);
                    if (elements.Count > 0) sb.Append("\n[GRIDDIAG] element[0] fields: ").Append(DumpFields(elements[0]));

                    // The element for the first item's grid cell.
                    if (inv != null)
                    {
                        IList all = inv.GetAllItems();
                        if (all.Count > 0)
                        {
                            var firstIt = (ItemDrop.ItemData)all[0];
                            if (firstIt != null)
                            {
                                // Maps the first item's cell to a row-major index using the
                                // inventory width. For example, width 8 and gridPos (3,2) give
                                // 2*8+3 = 19. An index outside the element list is logged instead
                                // of dumped.
                                int idx = firstIt.m_gridPos.y * inv.GetWidth() + firstIt.m_gridPos.x;
                                if (idx >= 0 && idx < elements.Count)
                                    sb.Append("\n[GRIDDIAG] element[").Append(idx).Append("] (first item's slot) fields: ").Append(DumpFields(elements[idx]));
                                else
                                    sb.Append("\n[GRIDDIAG] first item's slot index out of range: ").Append(idx);
                            }
                        }
                    }
                }

                // The prefab the grid builds its slots from.
                FieldInfo fp = typeof(InventoryGrid).GetField("m_elementPrefab", f);
                GameObject prefab = fp != null ? (GameObject)fp.GetValue(grid) : null;
                // A missing field and a null value both report NULL and end the grid dump here, so
                // the binding check below is skipped.
                if (prefab == null) { sb.Append("\n[GRIDDIAG] m_elementPrefab: NULL"); return; }
                sb.Append("\n[GRIDDIAG] m_elementPrefab: ").Append(prefab.name);
                var ie = (InventoryElement)prefab.GetComponent(typeof(InventoryElement));
                if (ie == null) sb.Append("  has NO InventoryElement component");
                else sb.Append("\n[GRIDDIAG] prefab InventoryElement fields: ").Append(DumpFields(ie));
                // Find with a plain name checks only direct children of the prefab's root, not
                // deeper descendants.
                Transform bind = prefab.transform.Find("binding");
                sb.Append("\n[GRIDDIAG] prefab 'binding' child: ").Append(bind != null ? "present" : "MISSING");
            }
            catch (Exception e) { sb.Append("\n[GRIDDIAG] grid dump failed: ").Append(e.Message); }
        }

        // Who else is patched onto InventoryGrid.UpdateGui.
        static string HarmonyOwners()
        {
            try
            {
                MethodBase target = typeof(InventoryGrid).GetMethod(
                    "UpdateGui", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (target == null) return "(UpdateGui not found)";
                // GetPatchInfo gives null when UpdateGui carries no patches at all. Otherwise each
                // owner is the Harmony id that added a patch, followed by "; ".
                HarmonyLib.Patches info = Harmony.GetPatchInfo(target);
                if (info == null) return "(no patches)";
                var sb = new StringBuilder();
                foreach (string owner in info.Owners) sb.Append(owner).Append("; ");
                return sb.Length == 0 ? "(patch info present, no owners)" : sb.ToString();
            }
            catch (Exception e) { return "(failed: " + e.Message + ")"; }
        }

        // Only the fields DECLARED on the type; the dump reports which ones are null.
        // Unity object comparisons use the == overload so destroyed
        // (but non-null C#) objects show up as DESTROYED, the classic fake-null.
        static string DumpFields(object o)
        {
            if (o == null) return "(object is null)";
            // A destroyed Unity object reports DESTROYED before any of its fields are read.
            if (o is UnityEngine.Object && ((UnityEngine.Object)o) == null) return "(object is DESTROYED)";
            var nulls = new StringBuilder();
            var vals = new StringBuilder();
            // DeclaredOnly skips inherited fields, so only fields declared on the object's own
            // runtime class appear.
            foreach (FieldInfo fi in o.GetType().GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object v;
                try { v = fi.GetValue(o); }
                catch (Exception) { nulls.Append(fi.Name).Append("(unreadable) "); continue; }
                // Null fields go into NULL[...], and destroyed Unity objects are tagged
                // (DESTROYED) there. Value types and strings go into VALUES[...], while other live
                // references appear in neither list.
                if (v == null) nulls.Append(fi.Name).Append(" ");
                else if (v is UnityEngine.Object && ((UnityEngine.Object)v) == null)
                    nulls.Append(fi.Name).Append("(DESTROYED) ");
                else if (v is ValueType || v is string)
                    vals.Append(fi.Name).Append("=").Append(v.ToString()).Append(" ");
            }
            // Example result: "NULL[a b(DESTROYED) ] VALUES[c=3 ]".
            return "NULL[" + nulls + "] VALUES[" + vals + "]";
        }
    }
}
