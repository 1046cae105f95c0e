/*
 * Adds Harmony hooks around four Humanoid methods, resolved at run time through reflection, and
 * logs each call made on a companion with its right-hand slots and a short caller chain. A
 * separate entry point, OnScan, dumps the inventory when weapon selection finds no one-handed
 * weapon. Install must run once before any trace appears: it looks up Harmony's Patch overload and
 * the HarmonyMethod type, then hands each target to PatchOne. Each hook filters to companions and
 * checks its own cap, and it swallows its own exceptions, so a failure inside a hook is dropped
 * rather than raised into the game call.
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
    // Traces companions' EquipItem, UnequipItem, HideHandItems and ShowHandItems
    // calls, logging the right-hand and hidden right-hand items plus a short
    // stack trace for each. Logging is capped.
    // ============================================================================
    internal static class EquipDiag
    {
        /// <summary>
        /// These are per-kind line budgets: equip and unequip stop at 60 each, hide and show
        /// together stop at 40, and inventory scans stop at 12. The counters only rise, so once a
        /// budget is spent that trace stays silent for the rest of the session.
        /// </summary>
        static int _equipLogs, _unequipLogs, _hideLogs, _scanLogs;
        static bool _installed;

        /// <summary>
        /// Slots caches this on the first successful lookup; while it is still null, the lookup is
        /// retried on every call.
        /// </summary>
        static FieldInfo _rightField;
        static FieldInfo _hiddenRightField;

        // ================================================================ setup
        internal static void Install(Harmony harmony)
        {
            if (_installed || harmony == null) return;
            // The flag is set before the try block, so a failed or partial install is never
            // attempted again on a later call.
            _installed = true;
            try
            {
                Type hType = typeof(Harmony);
                // HarmonyMethod is fetched by name from Harmony's own assembly so that PatchOne
                // can construct it with Activator.
                Type hmType = hType.Assembly.GetType("HarmonyLib.HarmonyMethod");
                MethodInfo patchMethod = null;
                // Takes the first public instance Patch with at least three parameters; PatchOne
                // then fills the arguments after the first by parameter name rather than by
                // position.
                foreach (MethodInfo m in hType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name == "Patch" && m.GetParameters().Length >= 3) { patchMethod = m; break; }
                }
                if (patchMethod == null || hmType == null)
                {
                    Info("[EQUIPDIAG] Harmony Patch API not found; trace disabled.");
                    return;
                }

                // EquipItem is traced after the call so that its bool result and the resulting
                // slot state can be logged; the other three are traced before the call, showing
                // the slots they start from.
                PatchOne(harmony, hType, hmType, patchMethod, "Humanoid", "EquipItem", null, "EquipPostfix");
                PatchOne(harmony, hType, hmType, patchMethod, "Humanoid", "UnequipItem", "UnequipPrefix", null);
                PatchOne(harmony, hType, hmType, patchMethod, "Humanoid", "HideHandItems", "HidePrefix", null);
                PatchOne(harmony, hType, hmType, patchMethod, "Humanoid", "ShowHandItems", "ShowPrefix", null);
                Info("[EQUIPDIAG] equip tracing installed.");
                // ContainerFix.Install is reached only when both lookups above succeed; an early
                // return or an exception skips it.
                ContainerFix.Install(harmony);
            }
            catch (Exception ex) { Info("[EQUIPDIAG] install failed: " + ex.Message); }
        }

        // When AutoEquipBest picked no one-handed weapon, dumps the inventory
        // so the "no 1H weapon" case shows what it actually holds.
        internal static void OnScan(IList items, ItemDrop.ItemData best1H)
        {
            try
            {
                // Returns early when a one-handed weapon was found or after 12 dumps; the counter
                // is taken before the dump is built.
                if (best1H != null || _scanLogs >= 12) return;   // only interesting when nothing found
                _scanLogs++;
                var sb = new StringBuilder();
                sb.Append("[EQUIPDIAG] AutoEquipBest found no 1H weapon; inventory items=");
                sb.Append(items != null ? "" + items.Count : "NULL");
                if (items != null)
                {
                    // At most the first ten items are listed. For example, 14 items give entries
                    // [0] to [9], while the header still says 14.
                    int n = items.Count; if (n > 10) n = 10;
                    for (int i = 0; i < n; i++)
                    {
                        var it = (ItemDrop.ItemData)items[i];
                        sb.Append("\n  [").Append(i).Append("] ").Append(Name(it));
                        if (it != null && it.m_shared != null)
                        {
                            sb.Append(" type=").Append(it.m_shared.m_itemType)
                              .Append(" useDur=").Append(it.m_shared.m_useDurability)
                              .Append(" dur=").Append(it.m_durability)
                              .Append(" anim=").Append(it.m_shared.m_animationState)
                              .Append(" equipped=").Append(it.m_equipped);
                        }
                    }
                }
                Info(sb.ToString());
            }
            catch (Exception) { }
        }

        // ================================================================ helpers
        static void Info(string s) { CompanionsPlugin.Log?.LogInfo(s); }

        /// <summary>
        /// Matches by exact runtime type name, so only an AI whose class is literally named
        /// CompanionAI counts; subclasses with other names do not.
        /// </summary>
        static bool IsCompanion(Humanoid h)
        {
            if (h == null) return false;
            BaseAI ai = h.GetBaseAI();
            if (ai == null) return false;
            return ai.GetType().Name == "CompanionAI";
        }

        static string Name(ItemDrop.ItemData it)
        {
            // "none" marks an empty slot or argument and "?" marks an item without shared data, so
            // the two cases stay distinct in the log.
            if (it == null) return "none";
            if (it.m_shared == null) return "?";
            return it.m_shared.m_name;
        }

        static string Slots(Humanoid h)
        {
            try
            {
                BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                // Fields are read by name through reflection, including non-public ones. If a name
                // is absent, that slot prints as none.
                if (_rightField == null) _rightField = typeof(Humanoid).GetField("m_rightItem", f);
                if (_hiddenRightField == null) _hiddenRightField = typeof(Humanoid).GetField("m_hiddenRightItem", f);
                ItemDrop.ItemData right = _rightField == null ? null : (ItemDrop.ItemData)_rightField.GetValue(h);
                ItemDrop.ItemData hidden = _hiddenRightField == null ? null : (ItemDrop.ItemData)_hiddenRightField.GetValue(h);
                return "right=" + Name(right) + " hiddenRight=" + Name(hidden);
            }
            catch (Exception ex) { return "(slots failed: " + ex.Message + ")"; }
        }

        static string Stack()
        {
            try
            {
                // Skipping two frames drops this method and the hook that called it, so the chain
                // starts above the hook. At most seven frames are kept, joined innermost first
                // with " < ", e.g. "A.B < C.D".
                StackTrace st = new StackTrace(2, false);
                StringBuilder sb = new StringBuilder();
                int n = st.FrameCount; if (n > 7) n = 7;
                for (int i = 0; i < n; i++)
                {
                    MethodBase m = st.GetFrame(i).GetMethod();
                    if (m == null) continue;
                    if (sb.Length > 0) sb.Append(" < ");
                    sb.Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append(".").Append(m.Name);
                }
                return sb.ToString();
            }
            catch (Exception) { return "(no stack)"; }
        }

        // ================================================================ patches
        static void EquipPostfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                // The cap is checked before the companion test, so once the cap is spent no
                // further lookups are made; the counter advances only for lines actually logged.
                if (_equipLogs >= 60) return;
                if (!IsCompanion(__instance)) return;
                _equipLogs++;
                // itemEquippedFlag shows the item's own m_equipped after the call, so it can be
                // compared with the returned result.
                Info("[EQUIPDIAG] EquipItem(" + Name(item) + ") -> " + (__result ? "true" : "FALSE")
                    + " | " + Slots(__instance)
                    + " | itemEquippedFlag=" + (item != null && item.m_equipped ? "true" : "false")
                    + " | " + Stack());
            }
            catch (Exception) { }
        }

        static void UnequipPrefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                if (_unequipLogs >= 60) return;
                if (!IsCompanion(__instance)) return;
                _unequipLogs++;
                Info("[EQUIPDIAG] UnequipItem(" + Name(item) + ") | " + Slots(__instance) + " | " + Stack());
            }
            catch (Exception) { }
        }

        static void HidePrefix(Humanoid __instance)
        {
            try
            {
                if (_hideLogs >= 40) return;
                if (!IsCompanion(__instance)) return;
                _hideLogs++;
                Info("[EQUIPDIAG] HideHandItems | " + Slots(__instance) + " | " + Stack());
            }
            catch (Exception) { }
        }

        static void ShowPrefix(Humanoid __instance)
        {
            try
            {
                // Shares the _hideLogs counter with HidePrefix, so show and hide lines together
                // stop at 40.
                if (_hideLogs >= 40) return;
                if (!IsCompanion(__instance)) return;
                _hideLogs++;
                Info("[EQUIPDIAG] ShowHandItems | " + Slots(__instance) + " | " + Stack());
            }
            catch (Exception) { }
        }

        // Patch via reflection so a signature mismatch on ANY of these targets
        // disables the trace instead of breaking the plugin.
        static void PatchOne(object harmony, Type htype, Type hmType, MethodInfo patchMethod,
            string typeName, string methodName, string prefixName, string postfixName)
        {
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
                // The target is looked up on Humanoid by method name alone, so an overloaded name
                // makes GetMethod throw. That exception lands in the catch below, and only this
                // patch is skipped.
                MethodInfo target = typeof(Humanoid).GetMethod(methodName, flags);
                if (target == null) { Info("[EQUIPDIAG] patch skipped, method not found: " + methodName); return; }

                ParameterInfo[] ps = patchMethod.GetParameters();
                // Arguments other than the target and the named prefix or postfix are passed as
                // null.
                object[] args = new object[ps.Length];
                args[0] = target;
                for (int i = 1; i < ps.Length; i++)
                {
                    string pn = ps[i].Name;
                    // Each hook method is wrapped in a new HarmonyMethod; a target with only a
                    // postfix gets no prefix argument, and vice versa.
                    if (pn == "prefix" && prefixName != null)
                        args[i] = Activator.CreateInstance(hmType, new object[] { typeof(EquipDiag).GetMethod(prefixName, flags) });
                    else if (pn == "postfix" && postfixName != null)
                        args[i] = Activator.CreateInstance(hmType, new object[] { typeof(EquipDiag).GetMethod(postfixName, flags) });
                }
                // Any reflection or Harmony failure surfaces here as an exception and is caught
                // below, so the remaining PatchOne calls still run.
                patchMethod.Invoke(harmony, args);
            }
            catch (Exception ex) { Info("[EQUIPDIAG] patch failed for " + methodName + ": " + ex.Message); }
        }
    }
}
