/*
 * Keeps the health bar the enemy HUD draws over a companion, and an optional stamina bar, hidden
 * while full or when overhead bars are turned off in config. The HUD's private per-character
 * dictionary and the bar fields of its value type are reached by reflection, and each lookup is
 * cached in a static field once it succeeds. Every failure is swallowed and logged, but only the
 * first 20 log lines are written.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Companions
{
    internal static class OverheadStats
    {
        static FieldInfo _hudsField, _healthFastField, _healthFastFriendlyField;
        static Type _hudDataType;
        /// <summary>
        /// Counts log calls; once it passes 20, Log writes nothing more.
        /// </summary>
        static int _logs;

        internal static void HideForever(GuiBar bar)
        {
            try { var root = VisualRoot(bar); if (root != null) root.SetActive(false); } catch (Exception) { }
        }

        internal static void Update(Character companion, GuiBar staminaBar, Component staminaComp)
        {
            try
            {
                if (companion == null) return;
                // Null when the companion has no HUD entry; the stamina bar below is still
                // handled.
                object hd = FindHudData(companion);
                if (hd != null)
                {
                    // the friendly health bar when it's shown, otherwise the normal one
                    GuiBar health = GetBarField(hd, "m_healthFast", ref _healthFastField);
                    GuiBar friendly = GetBarField(hd, "m_healthFastFriendly", ref _healthFastFriendlyField);
                    // Only the chosen bar is faded; the other one is left as it was.
                    ApplyFade(friendly != null && friendly.gameObject.activeSelf ? friendly : health, companion.GetHealth(), companion.GetMaxHealth());
                }

                if (staminaBar != null && staminaComp != null)
                {
                    var type = staminaComp.GetType();
                    var staminaProp = type.GetProperty("Stamina", BindingFlags.Public | BindingFlags.Instance);
                    var maxStaminaProp = type.GetProperty("MaxStamina", BindingFlags.Public | BindingFlags.Instance);
                    // A missing Stamina property reads as 0 and a missing MaxStamina as 1, so the
                    // bar counts as not full; a property that isn't a float makes the cast throw,
                    // which the outer catch logs.
                    float s = staminaProp != null ? (float)staminaProp.GetValue(staminaComp, null) : 0f;
                    float m = maxStaminaProp != null ? (float)maxStaminaProp.GetValue(staminaComp, null) : 1f;
                    ApplyFade(staminaBar, s, m);
                }
            }
            catch (Exception e) { Log("[OverheadStats] update failed: " + e.Message); }
        }

        static void Log(string s) { if (_logs++ < 20) CompanionsPlugin.Log?.LogInfo(s); }

        static bool ShowBars()
        {
            // With no config entry, or if reading it throws, bars count as turned on.
            try { return ModConfig.ShowOverheadBars == null || ModConfig.ShowOverheadBars.Value; } catch (Exception) { return true; }
        }

        static object FindHudData(Character companion)
        {
            var hud = EnemyHud.instance;
            if (hud == null) return null;
            if (_hudsField == null)
                _hudsField = typeof(EnemyHud).GetField("m_huds", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_hudsField == null) return null;
            var dict = _hudsField.GetValue(hud);
            if (dict == null) return null;
            // The dictionary's value type is cached here and GetBarField depends on it, which
            // holds because Update reads bar fields only after FindHudData has returned an entry.
            if (_hudDataType == null) _hudDataType = dict.GetType().GetGenericArguments()[1];
            var tryGet = dict.GetType().GetMethod("TryGetValue");
            object[] args = { companion, null };
            // Reflection writes the out value of TryGetValue back into args[1].
            if ((bool)tryGet.Invoke(dict, args)) return args[1];
            return null;
        }

        static GuiBar GetBarField(object hudData, string name, ref FieldInfo cache)
        {
            if (cache == null)
                cache = _hudDataType.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (cache == null) return null;
            return (GuiBar)cache.GetValue(hudData);
        }

        internal static GameObject VisualRoot(GuiBar bar)
        {
            if (bar == null) return null;
            // the bar's parent is the visible element; fall back to the bar itself if there's no parent
            Transform parent = bar.transform.parent;
            return parent != null ? parent.gameObject : bar.gameObject;
        }

        static void ApplyFade(GuiBar bar, float current, float max)
        {
            bool showSetting = ShowBars();
            // Full means within 0.05 of max: with max 100, health 99.96 hides the bar and 99.9
            // shows it; a max of 0 or less never counts as full.
            bool full = max > 0f && current >= max - 0.05f;
            bool wantVisible = showSetting && !full;
            var root = VisualRoot(bar);
            // SetActive is called only when the state has to change.
            if (root != null && root.activeSelf != wantVisible) root.SetActive(wantVisible);
        }
    }
}
