/*
 * Runs a short torch phase per companion. TrySelect either re-checks a phase that is already
 * running or, when every gate passes, equips a torch and records a State in _active under the
 * companion's instance ID. Tick and IsActive re-check that state on each call. Any failed check
 * goes through End, which drops the entry, starts a cooldown in _cooldown for that companion and
 * target, and asks the companion's CompanionSetup component to run AutoEquipBest by reflection. A
 * phase only starts in TrySelect and only finishes in End.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Companions
{
    // =====================================================================
    // TORCH OPENER
    //
    // Against a fire-weak target the companion first swaps to a torch.
    //
    // Flow:
    //   1. Gate check: a live target that is fire-weak, not burning, not
    //      wet, has enough max health, the companion is healthy, a usable
    //      torch is available AND the companion carries at least one
    //      non-torch melee weapon (so the torch phase always ends).
    //   2. Equip the torch via Humanoid.EquipItem.
    //   3. Every tick the tactic re-validates (target, torch still in hand,
    //      not burning, health): when a check fails, hand back to the
    //      normal weapon pick (AutoEquipBest).
    //   4. Timeout / lost torch / target change -> stand down. Per
    //      (companion, target) cooldown stops any flip-flopping.
    // =====================================================================
    internal static class TorchOpener
    {
        /// <summary>
        /// Per-companion phase record: the target the phase started against and the Time.time at
        /// which it began. startTime drives both the timeout in Validate and the stale check in
        /// IsActive.
        /// </summary>
        private class State { public Character target; public float startTime; public float readyAt; }
        /// <summary>
        /// Maps a companion instance ID (boxed int) to its State. A missing key reads back as null,
        /// which every caller treats as no phase running.
        /// </summary>
        private static Hashtable _active = new Hashtable();
        /// <summary>
        /// Maps the key "companionID:targetID" to the Time.time from which that pair may start a
        /// new phase. SetCooldown writes it and OnCooldown reads it.
        /// </summary>
        private static Hashtable _cooldown = new Hashtable();
        /// <summary>
        /// Cached reflection handle for Humanoid.m_rightItem, filled on the first call to Right.
        /// </summary>
        private static FieldInfo _rightField;
        /// <summary>
        /// Number of messages Info has written so far; logging stops at 300.
        /// </summary>
        private static int _logs;

        /// <summary>
        /// Returns true while the companion should hold the torch. With a phase running, only
        /// Validate decides, so the enable switch, hunt mode and stance gates below are not
        /// re-applied mid-phase. A failed check ends the phase and returns false on the same call.
        /// </summary>
        internal static bool TrySelect(Humanoid h, Character target, int stance, bool huntMode)
        {
            try
            {
                if (h == null) return false;
                int id = h.GetInstanceID();
                State active = (State)_active[id];
                if (active != null)
                {
                    string why;
                    if (!Validate(h, active, target, out why)) { End(h, active, why); return false; }
                    else return true;
                }
                // Starting a phase needs the feature enabled, hunt mode off and a live target.
                if (!Enabled() || huntMode || target == null || target.IsDead()) return false;
                // Only stance values 0 and 3 may start a phase.
                if (stance != 0 && stance != 3) return false;
                // Gates.
                if (h.GetHealthPercentage() < RetreatPct()) return false;
                if (target.GetMaxHealth() < MinHealth()) return false;
                if (!FireWeak(target)) return false;
                // Targets that are already burning or are wet are excluded. Validate also stops a
                // running phase once the target starts burning.
                if (Burning(target) || Wet(target)) return false;
                // A cooldown left by an earlier phase against this same target blocks a restart.
                // With the default 10 s, a phase ended at t=30 allows the next attempt only once
                // Time.time reaches 40.
                if (OnCooldown(h, target)) return false;
                ItemDrop.ItemData torch = FindTorch(h);
                if (torch == null) return false;
                // If the companion already holds a torch, there is nothing to swap, so no phase is
                // recorded.
                if (IsTorch(Right(h))) return false;
                if (!HasOtherMeleeWeapon(h)) return false; // torch phase must end
                // When the equip call fails, the cooldown is still set, so this pair is not
                // retried on every call until the cooldown runs out.
                if (!h.EquipItem(torch, true))
                {
                    SetCooldown(h, target);
                    return false;
                }
                // The phase starts now. Validate times it out after Timeout() seconds, which is 4
                // s by default.
                State s = new State(); s.target = target; s.startTime = Time.time;
                s.readyAt = Time.time + 0.4f;
                _active[id] = s;
                Info("[TorchOpener] igniting fire-weak target with torch.");
                return true;
            }
            catch (Exception e) { Info("[TorchOpener] error: " + e.Message); return false; }
        }

        // Re-validate an active torch phase (stand down fast when a check fails).
        internal static void Tick(Humanoid h)
        {
            try
            {
                // Cheap early exit when no companion has a phase running.
                if (_active.Count == 0 || h == null) return;
                State a = (State)_active[h.GetInstanceID()];
                if (a == null) return;
                string why;
                // This call passes the stored target as the current one, so the target-changed
                // check in Validate can't fire from here. Only TrySelect, which is given the live
                // target, detects a switch.
                if (!Validate(h, a, a.target, out why)) End(h, a, why);
            }
            catch (Exception) { }
        }

        // Whether a torch phase is currently running for this companion.
        internal static bool IsActive(Humanoid h)
        {
            try
            {
                if (h == null) return false;
                State s = (State)_active[h.GetInstanceID()];
                // Backstop for a phase that nobody re-checks: it ends 1.5 s past the timeout,
                // which is 5.5 s after start with the 4 s default.
                if (s == null) return false;
                // Safety net: a phase past timeout + slack that nobody ended is stale.
                if (Time.time > s.startTime + Timeout() + 1.5f) { End(h, s, "expired"); return false; }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Writes to the plugin log until 300 messages have been sent, then drops all further
        /// messages.
        /// </summary>
        private static void Info(string s)
        {
            if (_logs >= 300) return;
            _logs++;
            CompanionsPlugin.Log?.LogInfo(s);
        }

        /// <summary>
        /// Config readers: each one falls back to a built-in default when its entry is null or
        /// reading it throws. The defaults are off, 4 s, 10 s, 40 health and 0.3 of max health.
        /// </summary>
        private static bool Enabled() { try { return ModConfig.UseTorchOpener != null && ModConfig.UseTorchOpener.Value; } catch (Exception) { return false; } }
        private static float Timeout() { try { if (ModConfig.TorchOpenerTimeout != null) return ModConfig.TorchOpenerTimeout.Value; } catch (Exception) { } return 4f; }
        private static float CooldownSecs() { try { if (ModConfig.TorchOpenerCooldown != null) return ModConfig.TorchOpenerCooldown.Value; } catch (Exception) { } return 10f; }
        private static float MinHealth() { try { if (ModConfig.TorchOpenerMinTargetHealth != null) return ModConfig.TorchOpenerMinTargetHealth.Value; } catch (Exception) { } return 40f; }
        private static float RetreatPct() { try { if (ModConfig.HealthRetreatPct != null) return ModConfig.HealthRetreatPct.Value; } catch (Exception) { } return 0.3f; }

        /// <summary>
        /// Reads the companion's right-hand item through the cached field. Returns null if the
        /// field can't be found.
        /// </summary>
        private static ItemDrop.ItemData Right(Humanoid h)
        {
            if (_rightField == null) _rightField = typeof(Humanoid).GetField("m_rightItem",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            return _rightField != null ? (ItemDrop.ItemData)_rightField.GetValue(h) : null;
        }

        private static bool IsTorch(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null
                && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }

        private static bool Usable(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            return !it.m_shared.m_useDurability || it.m_durability > 0f; // burnt-out torch = durability ~0
        }

        /// <summary>
        /// Returns the first torch in inventory order that still passes Usable, or null if there is
        /// none.
        /// </summary>
        private static ItemDrop.ItemData FindTorch(Humanoid h)
        {
            Inventory inv = h.GetInventory();
            if (inv == null) return null;
            System.Collections.IList items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = (ItemDrop.ItemData)items[i];
                if (IsTorch(it) && Usable(it)) return it;
            }
            return null;
        }

        // A melee weapon the companion can come back to after the torch phase ends.
        private static bool HasOtherMeleeWeapon(Humanoid h)
        {
            // This gate makes sure End has something to switch back to. It needs a usable one- or
            // two-handed weapon that is neither a projectile weapon nor carries pickaxe damage.
            Inventory inv = h.GetInventory();
            if (inv == null) return false;
            System.Collections.IList items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = (ItemDrop.ItemData)items[i];
                if (it == null || it.m_shared == null || !Usable(it)) continue;
                if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                    && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) continue;
                if (CompanionCombatAI.RENVOLOR_IsProjectileWeapon(it)) continue;
                if (it.GetDamage().m_pickaxe > 0f) continue; // tools don't count as a real weapon here
                return true;
            }
            return false;
        }

        private static bool FireWeak(Character target)
        {
            // Slightly weak, weak and very weak all count. Any other fire modifier, including
            // normal, fails the gate.
            HitData.DamageModifier fire = target.GetDamageModifiers(null).GetModifier(HitData.DamageType.Fire);
            return fire == HitData.DamageModifier.Weak || fire == HitData.DamageModifier.VeryWeak
                || fire == HitData.DamageModifier.SlightlyWeak;
        }

        private static bool Burning(Character target)
        {
            SEMan sem = target.GetSEMan();
            return sem != null && sem.HaveStatusEffect(SEMan.s_statusEffectBurning);
        }

        private static bool Wet(Character target)
        {
            SEMan sem = target.GetSEMan();
            return sem != null && sem.HaveStatusEffect(SEMan.s_statusEffectWet);
        }

        /// <summary>
        /// Joins both instance IDs into one key. For example, companion 123 and target 456 give
        /// "123:456".
        /// </summary>
        private static string CoolKey(Humanoid h, Character target)
        {
            return h.GetInstanceID() + ":" + target.GetInstanceID();
        }

        private static bool OnCooldown(Humanoid h, Character target)
        {
            object v = _cooldown[CoolKey(h, target)];
            // No entry, or a stored time that has already been reached, means no cooldown.
            return v != null && Time.time < (float)v;
        }

        private static void SetCooldown(Humanoid h, Character target)
        {
            if (target == null) return;
            // Once more than 200 pairs are stored, the whole table is emptied, which also drops
            // cooldowns that are still running.
            if (_cooldown.Count > 200) _cooldown.Clear();
            _cooldown[CoolKey(h, target)] = Time.time + CooldownSecs();
        }

        // Still-valid checks for an active torch phase.
        private static bool Validate(Humanoid h, State s, Character target, out string why)
        {
            why = null;
            // The checks run in this order, and the first one that fails sets the reason that End
            // logs.
            if (Time.time > s.startTime + Timeout()) { why = "timeout"; return false; }
            if (target == null || target.IsDead()) { why = "target gone"; return false; }
            // Only TrySelect passes a target that can differ from the stored one.
            if (s.target != null && target != s.target)
            { why = "target changed"; return false; }
            ItemDrop.ItemData rh = Right(h);
            // This also catches a torch that burned out in hand, because Usable fails once its
            // durability reaches zero.
            if (!IsTorch(rh) || !Usable(rh)) { why = "torch not in hand"; return false; }
            if (Burning(target)) { why = "target burning"; return false; }
            if (h.GetHealthPercentage() < RetreatPct()) { why = "low health"; return false; }
            return true;
        }

        private static void End(Humanoid h, State s, string why)
        {
            try
            {
                // The entry is removed first, so the companion counts as having no phase even if
                // the re-equip below throws.
                _active.Remove(h.GetInstanceID());
                // The cooldown is tied to the phase's own target, not to whatever the companion
                // faces now.
                SetCooldown(h, s.target);
                Info("[TorchOpener] done (" + why + ") - back to best weapon.");
                // The component is looked up by name and AutoEquipBest is found by reflection, so
                // a missing component or method silently skips the re-equip.
                Component comp = h.GetComponent("CompanionSetup");
                if (comp != null)
                {
                    MethodInfo m = comp.GetType().GetMethod("AutoEquipBest",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (m != null) m.Invoke(comp, null);
                }
            }
            catch (Exception e) { Info("[TorchOpener] end failed: " + e.Message); }
        }
    }
}
