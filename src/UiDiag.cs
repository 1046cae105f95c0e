/*
 * Writes one diagnostic line when the inventory UI switches from one tracked container to a
 * different one. It reads InventoryGui's m_containerGrid and InventoryGrid's m_elements through
 * reflection and reports whether the grid's GameObject is active and how many of its element
 * objects are active themselves. The reflected fields are cached once found, and all output goes
 * through a logger that stops after twenty lines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Companions
{
    /// <summary>Temporary instrumentation: logs whether the *container* side of InventoryGui is the
    /// thing that skips deactivation when a different Container is opened.</summary>
    internal static class UiDiag
    {
        /// <summary>
        /// Counts lines written; once it reaches 20, Log drops every further message, including
        /// failure messages.
        /// </summary>
        private static int _logs;
        /// <summary>
        /// Cached on first use; if the lookup finds no field, it stays null and the lookup is tried
        /// again on the next call.
        /// </summary>
        private static FieldInfo _containerGridField;
        private static FieldInfo _elementsField;

        private static void Log(string s)
        {
            if (_logs >= 20) return;
            _logs++;
            CompanionsPlugin.Log?.LogInfo(s);
        }

        /// <summary>Called when a *different* container is opened while another one is still tracked.
        /// Logs what the *vanilla* container grid says about whether it would deactivate the old container's slots.</summary>
        internal static void LogContainerSwitch(InventoryGui gui, Container previousContainer, Container newContainer)
        {
            try
            {
                // Reopening the same container is not a switch, so nothing is logged.
                if (gui == null || previousContainer == null || previousContainer == newContainer) return;

                var sb = new System.Text.StringBuilder();
                sb.Append("[UiDiag] switching container: prev=").Append(previousContainer.name);
                sb.Append(" (destroyed=").Append(previousContainer == null ? "true" : "false").Append(")");
                sb.Append(" -> new=").Append(newContainer != null ? newContainer.name : "null");

                if (_containerGridField == null)
                    _containerGridField = typeof(InventoryGui).GetField("m_containerGrid",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The as cast gives null if the field holds something other than an InventoryGrid,
                // and that case is reported the same way as a missing field.
                InventoryGrid g = _containerGridField != null ? _containerGridField.GetValue(gui) as InventoryGrid : null;
                if (g == null)
                {
                    sb.Append(" | vanilla m_containerGrid: NULL");
                }
                else
                {
                    GameObject root = g.gameObject;
                    // activeInHierarchy also depends on parent objects, while activeSelf reflects
                    // only the grid object's own flag, so logging both separates the two causes of
                    // an inactive grid.
                    sb.Append(" | vanilla m_containerGrid.gameObject active=")
                      .Append(root.activeInHierarchy ? "true" : "false")
                      .Append(" (self=").Append(root.activeSelf ? "true" : "false").Append(")");

                    if (_elementsField == null)
                        _elementsField = typeof(InventoryGrid).GetField("m_elements",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Read as a non-generic IList so the element type need not be known; entries
                    // that are not Components are left out of the count.
                    var list = _elementsField != null ? _elementsField.GetValue(g) as System.Collections.IList : null;
                    int itemsSelf = 0;
                    if (list != null)
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            var c = list[i] as Component;
                            // Counts elements whose own flag is set; for example, 40 elements with
                            // 12 enabled logs elements=40 visibleSelf=12.
                            if (c != null && c.gameObject.activeSelf) itemsSelf++;
                        }
                        sb.Append(" | vanilla grid elements=").Append(list.Count).Append(" visibleSelf=").Append(itemsSelf);
                    }
                }

                Log(sb.ToString());
            }
            catch (Exception e)
            {
                // Reflection and Unity calls all sit inside the try, so any failure becomes a
                // capped log line instead of an exception for the caller.
                Log("[UiDiag] check failed: " + e.Message);
            }
        }
    }
}
