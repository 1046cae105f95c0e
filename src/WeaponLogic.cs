/*
 * Decides, per call, which weapon a companion humanoid should hold, returning true on every skip
 * path and false once it has taken over the choice. Companions are recognised by the runtime type
 * name of their BaseAI and by reflecting into private members of their CompanionCombatAI
 * component; those members are looked up lazily and cached in static fields shared by all
 * companions. BalancedPrefix and FindReadyBow both rank weapons through Score, which combines
 * Mult's resistance weighting with SpeedFactor's pace preference, and both use BowLike to decide
 * what counts as ranged. IsBalancedCompanion writes LastReason as a side effect, and
 * BalancedPrefix reads it straight afterwards to explain a skip. Each log category has its own
 * counter that is never reset, so it goes quiet for the rest of the process once its cap is hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Companions
{
// ==========================================================
// WEAPON CHOICE LOGIC
// ==========================================================
// For companions in the Balanced stance (0) with HuntMode off, the prefix
// measures the gap to the current target, scores every usable weapon in
// the inventory against the target's damage modifiers, and equips the best
// bow-type weapon (with ammo) at range or the best melee weapon up close.
// A switch away from the current weapon of the same class only happens
// when the challenger beats it by the configured margin.

internal static class WeaponLogic
{
    /// <summary>
    /// Shared by IsManagedStance and IsBalanced and filled from whichever CompanionCombatAI type is
    /// seen first; while the lookup fails it stays null and is retried on the next call.
    /// </summary>
    private static System.Reflection.FieldInfo _stanceField;
    /// <summary>
    /// When HuntMode cannot be found this stays null and hunt is read as off, so the stance alone
    /// decides.
    /// </summary>
    private static System.Reflection.PropertyInfo _huntProp;

    /// <summary>
    /// Per-category log counters; none is ever reset, so each cap applies to the lifetime of the
    /// process.
    /// </summary>
    private static int _balLogs;
    /// <summary>
    /// Static and overwritten by every IsBalancedCompanion call, so it only describes the most
    /// recent check; BalancedPrefix reads it immediately after that check.
    /// </summary>
    internal static string LastReason;

    private static int _rangedLogs;

    // Distance thresholds come from ModConfig (BowSwitchDistance /
    // MeleeSwitchDistance) and default to 15 / 12.

    private static int _statusLogs;

    private static int _entryLogs;
    /// <summary>
    /// Cached on first lookup; if the field is not found it stays null, the target reads as null
    /// and every call skips with "no target" while the lookup is retried each time.
    /// </summary>
    private static FieldInfo _targetField;


    private static int _nonCompanionLogs;

    internal static bool BalancedPrefix(Humanoid h)
    {
        try
        {
            // The second CompanionAI probe below only chooses the log: companions that are not
            // balanced go to the 200-entry debug log, other humanoids to the 3-entry info log.
            if (!IsBalancedCompanion(h))
            {
                // Check if this humanoid has CompanionAI but is not balanced
                // Used to aid troubleshooting
                bool hasCompanionAI = false;
                try
                {
                    BaseAI ai = h.GetBaseAI();
                    if (ai != null && ai.GetType().Name == "CompanionAI")
                    {
                        hasCompanionAI = true;
                    }
                }
                catch (Exception) { }

                if (hasCompanionAI)
                {
                    EntryLog("[Balanced] skip: " + LastReason);
                }
                else
                {
                    NonCompanionLog("[Balanced] skip: " + LastReason);
                }
                // True leaves the weapon untouched for the caller's default handling.
                return true;
            }

            // The torch opener needs the Torch equipped - leave the loadout alone.
            if (TorchOpener.IsActive(h))
            {
                EntryLog("[Balanced] skip: torch opener active.");
                return true;
            }

            // Already known to be a CompanionAI from IsBalancedCompanion, so it is non-null here
            // and is reused for CanUseAttack in the scan.
            BaseAI companionAI = h.GetBaseAI();
            Component combat = h.GetComponent("CompanionCombatAI");
            if (combat == null)
            {
                EntryLog("[Balanced] skip: no CompanionCombatAI component found for target lookup.");
                return true;
            }

            // get the companion's current target
            if (_targetField == null)
                _targetField = combat.GetType().GetField("_targetCreature", BindingFlags.Instance | BindingFlags.NonPublic);
            // If the field holds something that is not a Character, the cast throws and the outer
            // catch returns true.
            Character current_target = _targetField != null ? (Character)_targetField.GetValue(combat) : null;
            if (current_target == null)
            {
                EntryLog("[Balanced] skip: no target.");
                return true;
            }

            if (current_target.IsDead())
            {
                EntryLog("[Balanced] skip: target null/dead.");
                return true;
            }

            // do not attempt weapon selection while in an attack animation
            if (h.InAttack())
            {
                // Unlike the other early exits this returns false: the current weapon is kept for
                // the swing instead of being handed back to default handling.
                EntryLog("[Balanced] handling (mid-attack, no re-pick).");
                return false;
            }

            // only proceed if we have a current weapon and inventory
            ItemDrop.ItemData cur = h.GetCurrentWeapon();
            Inventory inv = h.GetInventory();
            if (cur == null || inv == null)
            {
                EntryLog("[Balanced] skip: no current weapon or inventory.");
                return true;
            }

            EntryLog("[Balanced] handling weapon choice for this call.");

            // Gap to the target's surface rather than its centre, e.g. centres 14 apart with
            // radius 1.5 gives 12.5; standing inside the radius clamps to 0.
            float dist = Vector3.Distance(h.transform.position, current_target.transform.position) - current_target.GetRadius();
            if (dist < 0f) dist = 0f;

            IList items = inv.GetAllItems();
            ItemDrop.ItemData bestBow = null;
            float bestBowScore = -1f;
            ItemDrop.ItemData bestMelee = null;
            float bestMeleeScore = -1f;
            string blockedBow = null;
            // A weapon must pass all four filters (weapon, crossbow readiness, usable attack,
            // aimed at enemies) before it is scored; a bow-like weapon with no matching ammo is
            // only remembered for the status log and never becomes a candidate. Strict
            // greater-than means ties keep the earlier item in inventory order.
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = (ItemDrop.ItemData)items[i];
                if (it == null || it.m_shared == null) continue;
                if (!it.IsWeapon()) continue;
                if (!RENVOLOR_Crossbow.ReadyFor(it, h)) continue;
                if (!companionAI.CanUseAttack(it)) continue;
                if (it.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy) continue;
                float sc = Score(it, current_target);
                if (BowLike(it))
                {
                    string req = it.m_shared.m_ammoType;
                    if (!string.IsNullOrEmpty(req) && inv.GetAmmoItem(req, null) == null)
                    {
                        if (blockedBow == null) blockedBow = it.m_shared.m_name + " (needs " + req + ")";
                    }
                    else if (sc > bestBowScore) { bestBowScore = sc; bestBow = it; }
                }
                else if (sc > bestMeleeScore) { bestMeleeScore = sc; bestMelee = it; }
            }

            bool curIsBow = BowLike(cur);
            // Needs a ready bow first; then ranged wins when there is no melee option, when the
            // gap exceeds BowSwitch, or when the gap is at least MeleeSwitch and a bow is already
            // held. With defaults 15/12, a gap of 13 keeps whichever class is held: bow in hand
            // stays ranged, sword in hand stays melee.
            bool wantRanged = bestBow != null
                && (bestMelee == null || dist > BowSwitch() || !(dist < MeleeSwitch()) && curIsBow);
            ItemDrop.ItemData pick = null;
            if (wantRanged)
            {
                // Crossing from melee to bow switches unconditionally; bow-to-bow needs the
                // hysteresis, e.g. current bow scoring 40 with factor 1.10 requires the challenger
                // to exceed 44.
                if (!curIsBow || (cur != bestBow && bestBowScore > Score(cur, current_target) * SwitchFactor()))
                    pick = bestBow;
            }
            else if (bestMelee != null)
            {
                // Same rule mirrored for melee: leaving a bow is unconditional, replacing one
                // melee weapon with another needs to beat its score times SwitchFactor.
                if (curIsBow || (cur != bestMelee && bestMeleeScore > Score(cur, current_target) * SwitchFactor()))
                    pick = bestMelee;
            }

            StatusLog(string.Format("[Balanced] status dist={0:F1} cur={1} bestBow={2} bestMelee={3} wantRanged={4} pick={5}", new object[]
            {
                dist,
                cur.m_shared.m_name,
                bestBow != null ? bestBow.m_shared.m_name : (blockedBow == null ? "none in inventory" : "none - " + blockedBow),
                bestMelee == null ? "none" : bestMelee.m_shared.m_name,
                wantRanged,
                pick == null ? "(no change)" : pick.m_shared.m_name
            }));

            // When pick is null or already in hand the call still returns false, so the default
            // weapon choice is suppressed even with no change.
            if (pick != null && pick != cur)
            {
                BalLog(string.Format("[Balanced] dist={0:F1} -> {1} ({2})", dist, pick.m_shared.m_name, wantRanged ? "ranged" : "melee"));
                h.EquipItem(pick, true);
            }
            return false;
        }
        catch (Exception)
        {
            return true;
        }
    }

    // True for companions (CompanionCombatAI + CompanionAI) whose stance
    // is 0, 2 or 3.
    internal static bool IsManagedStance(Humanoid h)
    {
        try
        {
            if (h == null) return false;
            Component combat = h.GetComponent("CompanionCombatAI");
            if (combat == null) return false;
            BaseAI ai = h.GetBaseAI();
            if (ai == null || ai.GetType().Name != "CompanionAI") return false;
            Type t = combat.GetType();
            BindingFlags fb = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Shares the cached _stanceField with IsBalanced, so both rely on the same field of
            // the first component type seen.
            if (_stanceField == null) _stanceField = t.GetField("_stance", fb);
            if (_stanceField == null) return false;
            int st = (int)_stanceField.GetValue(combat);
            // Stance 1 and any value above 3 fall through to false.
            return st == 0 || st == 2 || st == 3;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Multiplicative hysteresis for switching between weapons of the same
    // class: 1 + WeaponSwitchMargin (negative values read as 0), default 1.10.
    internal static float SwitchFactor()
    {
        try
        {
            // Margin 0.25 gives 1.25; a margin of -0.3 clamps to 0, giving 1.0, so any strictly
            // higher score would switch.
            if (ModConfig.WeaponSwitchMargin != null)
            {
                float m = ModConfig.WeaponSwitchMargin.Value;
                if (m < 0f) m = 0f;
                return 1f + m;
            }
        }
        catch (Exception) { }
        // Used when the config entry is absent or reading it throws.
        return 1.10f;
    }

    // Damage-vs-resistance score: each damage type weighted by the target's
    // modifier for it (raw sum when there is no target), times SpeedFactor.
    internal static float Score(ItemDrop.ItemData item, Character target)
    {
        if (item == null || item.m_shared == null) return 0f;
        HitData.DamageTypes d = item.GetDamage();
        float total;
        if (target == null)
        {
            // Without a target every damage type counts at face value.
            total = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire
                  + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }
        else
        {
            HitData.DamageModifiers m = target.GetDamageModifiers();
            // m_damage is added unweighted because no modifier is looked up for it. Example: 20
            // slash and 10 fire against a target resistant to slash and weak to fire gives 20*0.5
            // + 10*1.5 = 25, then times SpeedFactor.
            total = d.m_damage;
            total += d.m_blunt * Mult(m.GetModifier(HitData.DamageType.Blunt));
            total += d.m_slash * Mult(m.GetModifier(HitData.DamageType.Slash));
            total += d.m_pierce * Mult(m.GetModifier(HitData.DamageType.Pierce));
            total += d.m_fire * Mult(m.GetModifier(HitData.DamageType.Fire));
            total += d.m_frost * Mult(m.GetModifier(HitData.DamageType.Frost));
            total += d.m_lightning * Mult(m.GetModifier(HitData.DamageType.Lightning));
            total += d.m_poison * Mult(m.GetModifier(HitData.DamageType.Poison));
            total += d.m_spirit * Mult(m.GetModifier(HitData.DamageType.Spirit));
        }
        return total * SpeedFactor(item);
    }

    // FindReadyBow: strongest READY (has ammo) bow-type weapon in the
    // inventory, or null when there is none.
    internal static ItemDrop.ItemData FindReadyBow(Humanoid h, Character target)
    {
        try
        {
            if (h == null) return null;
            Inventory inv = h.GetInventory();
            if (inv == null) return null;
            IList items = inv.GetAllItems();
            ItemDrop.ItemData best = null;
            float bestScore = -1f;
            bool any = false;
            string blockedBow = null;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = (ItemDrop.ItemData)items[i];
                if (it == null || it.m_shared == null) continue;
                // This scan checks IsEquipable instead of IsWeapon and skips the CanUseAttack and
                // AiTarget filters, so its candidates can differ from BalancedPrefix's bow
                // candidates.
                if (!it.IsEquipable()) continue;
                if (!RENVOLOR_Crossbow.ReadyFor(it, h)) continue;
                if (!BowLike(it)) continue;
                // Set only after the readiness and bow checks, before the ammo test.
                any = true;
                // bow with no ammo is not "ready" - keep scanning for a bow
                // WITH ammo; remember the first blocked one for the log.
                string req = it.m_shared.m_ammoType;
                if (!string.IsNullOrEmpty(req) && inv.GetAmmoItem(req, null) == null)
                {
                    if (blockedBow == null) blockedBow = it.m_shared.m_name + " (needs " + req + ")";
                    continue;
                }
                float sc = Score(it, target);
                if (sc > bestScore) { bestScore = sc; best = it; }
            }
            // The outcome is logged through RangedLog, so after its first 40 entries these
            // messages stop while the search itself continues.
            if (best != null)
                RangedLog("[Ranged] FindReadyBow -> " + best.m_shared.m_name + " (ready, will equip)");
            else if (blockedBow != null)
                RangedLog("[Ranged] FindReadyBow -> none - " + blockedBow + " -> falling back to melee");
            else if (any)
                RangedLog("[Ranged] FindReadyBow -> none - bow present but not usable (durability/equipable) -> falling back to melee");
            else
                RangedLog("[Ranged] FindReadyBow -> none - no bow-type item in inventory -> falling back to melee");
            return best;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Pace preference layered on top of damage: Knives, Spears and Unarmed
    // score 1.25x; two-handed Axes and Clubs score 0.75x; all else 1.0x.
    internal static float SpeedFactor(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return 1f;
        Skills.SkillType skill = item.m_shared.m_skillType;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        bool twoHanded = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                      || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        // Skill is checked before hand count, so a two-handed knife, spear or unarmed weapon still
        // gets 1.25.
        switch (skill)
        {
            case Skills.SkillType.Knives:
            case Skills.SkillType.Spears:
            case Skills.SkillType.Unarmed:
                return 1.25f;
        }
        if (twoHanded)
        {
            // Example: a two-handed club scoring 40 raw ranks as 30; a one-handed club stays at
            // 40.
            if (skill == Skills.SkillType.Axes || skill == Skills.SkillType.Clubs)
                return 0.75f;
        }
        return 1f;
    }

    /// <summary>
    /// Turns a damage modifier into a multiplier for Score; Immune and Ignore both zero out that
    /// damage type, and any unlisted value counts as 1.
    /// </summary>
    private static float Mult(HitData.DamageModifier m)
    {
        switch (m)
        {
            case HitData.DamageModifier.Normal: return 1f;
            case HitData.DamageModifier.Resistant: return 0.5f;
            case HitData.DamageModifier.Weak: return 1.5f;
            case HitData.DamageModifier.Immune: return 0f;
            case HitData.DamageModifier.Ignore: return 0f;
            case HitData.DamageModifier.VeryResistant: return 0.25f;
            case HitData.DamageModifier.VeryWeak: return 2f;
            case HitData.DamageModifier.SlightlyResistant: return 0.75f;
            case HitData.DamageModifier.SlightlyWeak: return 1.25f;
            default: return 1f;
        }
    }

    // Balanced here is the player's stance 0 AND no active hunt order.
    private static bool IsBalanced(Humanoid h)
    {
        Component combat = h.GetComponent("CompanionCombatAI");
        if (combat == null) { LastReason = "no CompanionCombatAI component on this GameObject"; return false; }
        Type t = combat.GetType();
        BindingFlags fb = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // Both lookups are cached after the first call, and only a missing _stance makes the check
        // fail.
        if (_stanceField == null) _stanceField = t.GetField("_stance", fb);
        if (_huntProp == null) _huntProp = t.GetProperty("HuntMode", fb);
        if (_stanceField == null) { LastReason = "reflection could not find field _stance on " + t.Name; return false; }
        int stance = (int)_stanceField.GetValue(combat);
        // HuntMode must return a bool, otherwise the cast throws and IsBalancedCompanion records
        // the exception as the reason.
        bool hunt = _huntProp != null && (bool)_huntProp.GetValue(combat, null);
        LastReason = "stance=" + stance + " (0=Balanced) hunt=" + hunt;
        // LastReason is written before this return, so it is set whether the result is true or
        // false.
        return stance == 0 && !hunt;
    }

    /// <summary>
    /// Identity is checked by exact type name, so a subclass with another name fails; every path,
    /// including exceptions, leaves a reason in LastReason.
    /// </summary>
    internal static bool IsBalancedCompanion(Humanoid h)
    {
        try
        {
            if (h == null)
            {
                LastReason = "humanoid is null";
                return false;
            }
            BaseAI ai = h.GetBaseAI();
            if (ai == null)
            {
                LastReason = "GetBaseAI() returned null";
                return false;
            }
            if (ai.GetType().Name != "CompanionAI")
            {
                LastReason = "BaseAI type is " + ai.GetType().Name + ", not CompanionAI";
                return false;
            }
            return IsBalanced(h);
        }
        catch (Exception e)
        {
            LastReason = "exception: " + e.Message;
            return false;
        }
    }




    private static bool BowLike(ItemDrop.ItemData it)
    {
        if (it == null || it.m_shared == null) return false;
        // Ammo items themselves are never ranged weapons.
        if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
            || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            return false;
        // Any non-ammo item naming an ammo type counts as ranged even when its item type is not
        // Bow.
        return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
            || !string.IsNullOrEmpty(it.m_shared.m_ammoType);
    }

    // Usable when the item doesn't wear out or still has durability left.
    private static bool Ready(ItemDrop.ItemData it)
    {
        if (it == null || it.m_shared == null) return false;
        return !it.m_shared.m_useDurability || it.m_durability > 0f;
    }

    // Ranged-decision log, capped at 40 entries.
    private static void RangedLog(string s)
    {
        if (_rangedLogs < 40) { _rangedLogs++; if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogInfo(s); }
    }

    /// <summary>
    /// Falls back to 15 when the config entry is absent or reading it throws.
    /// </summary>
    private static float BowSwitch()
    {
        float d = 15f;
        try { if (ModConfig.BowSwitchDistance != null) d = ModConfig.BowSwitchDistance.Value; }
        catch (Exception) { }
        return d;
    }

    /// <summary>
    /// Falls back to 12 under the same conditions as BowSwitch.
    /// </summary>
    private static float MeleeSwitch()
    {
        float d = 12f;
        try { if (ModConfig.MeleeSwitchDistance != null) d = ModConfig.MeleeSwitchDistance.Value; }
        catch (Exception) { }
        return d;
    }

    // The swap log is the valuable one - 60-entry cap so a long fight can't flood.
    private static void BalLog(string s)
    {
        if (_balLogs < 60) { _balLogs++; if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogInfo(s); }
    }

    // Every-call status is debug-level, capped at 30 entries.
    private static void StatusLog(string s)
    {
        if (_statusLogs < 30) { _statusLogs++; if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug(s); }
    }

    // Entry/skip decisions, debug-level, capped at 200 entries.
    private static void EntryLog(string s)
    {
        if (_entryLogs < 200) { _entryLogs++; if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug(s); }
    }

    /// <summary>
    /// Info-level with a cap of 3, and the suppression notice is appended to each of those three
    /// entries.
    /// </summary>
    private static void NonCompanionLog(string s)
    {
        if (_nonCompanionLogs < 3) { _nonCompanionLogs++; if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogInfo(s + " (further non-companion skips suppressed)"); }
    }


}
}
