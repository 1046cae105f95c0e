/*
 * Tracks a reload for each companion whose current weapon requires reloading, in static
 * dictionaries keyed by Unity instance ID. Tick has to run repeatedly for a reload to finish. One
 * call checks ammo and stamina, starts the reload animation and sets a finish time. A later call,
 * once that time has passed, ends the animation and records the weapon as Loaded. The two Harmony
 * postfixes read and clear that Loaded mark for companions only, so the game's own loaded-weapon
 * check follows Tick. RENVOLOR_Owner resolves a companion's owner from the owner string stored on
 * its ZDO.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    // Reloading for companions' ranged weapons that need it. The reload plays the
    // weapon's reload animation, takes its reload time scaled down by skill, and
    // costs its reload stamina; IsWeaponLoaded is extended to report the result.
    public static class RENVOLOR_Crossbow
    {
        /// <summary>
        /// Loaded is the weapon whose reload finished. Reloading is the weapon mid-reload. Until is
        /// the Time.time at which it completes. Anim is the animator bool set for the reload's
        /// duration.
        /// </summary>
        private class ReloadState
        {
            public ItemDrop.ItemData Loaded;
            public ItemDrop.ItemData Reloading;
            public float Until;
            public string Anim;
        }
        /// <summary>
        /// One entry per humanoid, created lazily by Get and never removed here.
        /// </summary>
        private static Dictionary<int, ReloadState> s_states = new Dictionary<int, ReloadState>();
        /// <summary>
        /// Caches the result of the CompanionSetup lookup so IsCompanion, which runs inside every
        /// patched IsWeaponLoaded call, avoids GetComponent after the first time.
        /// </summary>
        private static Dictionary<int, bool> s_isCompanion = new Dictionary<int, bool>();

        // Cached per instance: a humanoid is a companion if it has CompanionSetup.
        public static bool IsCompanion(Humanoid h)
        {
            // Players and null never count as companions, and neither case is cached.
            if (h == null || h is Player) return false;
            int id = h.GetInstanceID();
            bool v;
            if (!s_isCompanion.TryGetValue(id, out v))
            {
                v = h.GetComponent<CompanionSetup>() != null;
                // Clearing the whole cache above 2000 entries bounds its size; cleared humanoids
                // are simply looked up again on their next call.
                if (s_isCompanion.Count > 2000) s_isCompanion.Clear();
                s_isCompanion[id] = v;
            }
            return v;
        }

        /// <summary>
        /// Only Tick creates state, so IsLoaded and Unload find nothing for a humanoid that never
        /// ticked with a reload weapon.
        /// </summary>
        private static ReloadState Get(Humanoid h)
        {
            ReloadState s;
            if (!s_states.TryGetValue(h.GetInstanceID(), out s))
            {
                s = new ReloadState();
                s_states[h.GetInstanceID()] = s;
            }
            return s;
        }

        // A weapon that names an ammo type and is not ammo itself.
        public static bool NeedsAmmo(ItemDrop.ItemData it)
        {
            // The IsAmmo check stops ammo stacks, which can also carry an ammo type, from being
            // treated as weapons that need ammo.
            return it != null && it.m_shared != null && !IsAmmo(it) && !string.IsNullOrEmpty(it.m_shared.m_ammoType);
        }

        public static bool HasAmmo(Humanoid h, ItemDrop.ItemData weapon)
        {
            if (h == null || weapon == null || h.GetInventory() == null) return false;
            // Ammo matches by exact ammo-type string, and a stack of size 0 doesn't count.
            string type = weapon.m_shared.m_ammoType;
            List<ItemDrop.ItemData> all = h.GetInventory().GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (IsAmmo(it) && it.m_shared.m_ammoType == type && it.m_stack > 0) return true;
            }
            return false;
        }

        private static bool IsAmmo(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null && (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                                                         it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);
        }

        // Out of durability or out of ammo counts as not ready.
        public static bool ReadyFor(ItemDrop.ItemData it, Humanoid h)
        {
            if (it == null || it.m_shared == null) return false;
            if (it.m_shared.m_useDurability && it.m_durability <= 0f) return false;
            // With a null humanoid the ammo check is skipped, so a weapon with durability left
            // reports ready.
            if (NeedsAmmo(it) && h != null && !HasAmmo(h, it)) return false;
            return true;
        }

        // Any ranged weapon that can fire right now, including one not drawn.
        public static bool HasReadyRanged(Humanoid h)
        {
            if (h == null || h.GetInventory() == null) return false;
            List<ItemDrop.ItemData> all = h.GetInventory().GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                // Scans the whole inventory, not just equipped items, so a bow in the pack with
                // arrows available makes this true.
                if (NeedsAmmo(it) && ReadyFor(it, h)) return true;
            }
            return false;
        }

        // Whether the current weapon was loaded by Tick.
        public static bool IsLoaded(Humanoid h)
        {
            ReloadState s;
            if (h == null || !s_states.TryGetValue(h.GetInstanceID(), out s)) return false;
            ItemDrop.ItemData cur = h.GetCurrentWeapon();
            // The check is by reference against the current weapon. A companion that switches to a
            // weapon that needs no reload keeps its Loaded mark, and switching back finds it still
            // loaded.
            return cur != null && s.Loaded == cur;
        }

        public static void Unload(Humanoid h)
        {
            ReloadState s;
            // Only the Loaded mark is cleared; a reload already in progress carries on.
            if (h != null && s_states.TryGetValue(h.GetInstanceID(), out s)) s.Loaded = null;
        }

        public static void Tick(Humanoid h)
        {
            if (h == null) return;
            try
            {
                ItemDrop.ItemData cur = h.GetCurrentWeapon();
                // A reload is needed only when the current weapon's attack requires one and the
                // weapon is actually equipped.
                bool needs = cur != null && cur.m_shared != null && cur.m_shared.m_attack != null &&
                             cur.m_shared.m_attack.m_requiresReload && h.IsItemEquiped(cur);

                ReloadState s;
                if (!needs)
                {
                    // Switching to a weapon that needs no reload cancels a running reload but
                    // keeps Loaded.
                    if (s_states.TryGetValue(h.GetInstanceID(), out s) && s.Reloading != null) Cancel(h, s);
                    return;
                }
                s = Get(h);
                // Nothing to do until Unload clears the mark.
                if (s.Loaded == cur) return;
                // After this cancel, Reloading is null, so the code falls through and starts a
                // reload for the new weapon on this same tick.
                if (s.Reloading != null && s.Reloading != cur) Cancel(h, s);

                ZSyncAnimation zsa = h.GetComponent<ZSyncAnimation>();
                if (s.Reloading == cur)
                {
                    if (Time.time < s.Until) return;
                    if (zsa != null && !string.IsNullOrEmpty(s.Anim))
                    {
                        zsa.SetBool(s.Anim, false);
                        // Ends the reload animation by clearing its bool and firing the trigger
                        // named after it with "_done" appended.
                        zsa.SetTrigger(s.Anim + "_done");
                    }
                    s.Loaded = cur;
                    s.Reloading = null;
                    if (CompanionsPlugin.Log != null)
                        CompanionsPlugin.Log.LogDebug("[Ranged] " + cur.m_shared.m_name + " loaded");
                    return;
                }

                // No reload while attacking or without ammo; retried on a later tick.
                if (h.InAttack() || !HasAmmo(h, cur)) return;
                Attack a = cur.m_shared.m_attack;
                CompanionStamina stam = h.GetComponent<CompanionStamina>();
                // Stamina is required only when the companion has CompanionStamina and the drain
                // is positive. If UseStamina reports false, no reload starts and the next tick
                // tries again.
                if (stam != null && a.m_reloadStaminaDrain > 0f && !stam.UseStamina(a.m_reloadStaminaDrain)) return;

                // Skill shortens the reload: fully trained takes 50% of the time.
                float skill = 0f;
                // If GetSkillFactor throws, the companion reloads as if untrained. Example: a
                // reload time of 2 s at skill 0.5 gives Lerp(2, 1, 0.5) = 1.5 s.
                try { skill = h.GetSkillFactor(cur.m_shared.m_skillType); } catch { skill = 0f; }
                float reloadTime = Mathf.Lerp(a.m_reloadTime, a.m_reloadTime * 0.5f, skill);

                s.Reloading = cur;
                // Sets a 0.3 s floor, so a computed 0.2 s reload still takes 0.3 s.
                s.Until = Time.time + Mathf.Max(0.3f, reloadTime);
                s.Anim = a.m_reloadAnimation;
                if (zsa != null && !string.IsNullOrEmpty(s.Anim)) zsa.SetBool(s.Anim, true);
            }
            catch { }
        }

        /// <summary>
        /// Only the animation bool and Reloading are reset. Until and Anim stay stale until the
        /// next reload overwrites them.
        /// </summary>
        private static void Cancel(Humanoid h, ReloadState s)
        {
            ZSyncAnimation zsa = h.GetComponent<ZSyncAnimation>();
            if (zsa != null && !string.IsNullOrEmpty(s.Anim)) zsa.SetBool(s.Anim, false);
            s.Reloading = null;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "IsWeaponLoaded")]
    public static class RENVOLOR_WeaponLoaded_Patch
    {
        [HarmonyPostfix]
        static void Postfix(Humanoid __instance, ref bool __result)
        {
            // Only changes a false result to true, so the game's own true answer is never
            // overridden.
            if (!__result && RENVOLOR_Crossbow.IsCompanion(__instance)) __result = RENVOLOR_Crossbow.IsLoaded(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "ResetLoadedWeapon")]
    public static class RENVOLOR_ResetLoaded_Patch
    {
        [HarmonyPostfix]
        static void Postfix(Humanoid __instance)
        {
            // Clearing Loaded whenever the game resets the loaded weapon makes the next Tick
            // reload again.
            if (RENVOLOR_Crossbow.IsCompanion(__instance)) RENVOLOR_Crossbow.Unload(__instance);
        }
    }

    // Owner lookup for companions.
    internal static class RENVOLOR_Owner
    {
        /// <summary>
        /// Returns null when there is no CompanionSetup or valid ZNetView, and "" when the ZDO
        /// holds no owner. Callers treat both as no owner.
        /// </summary>
        internal static string Id(Component c)
        {
            CompanionSetup s = c != null ? c.GetComponent<CompanionSetup>() : null;
            ZNetView n = s != null ? s.GetComponent<ZNetView>() : null;
            ZDO z = (n != null && n.IsValid()) ? n.GetZDO() : null;
            return z != null ? z.GetString(CompanionSetup.OwnerHash, "") : null;
        }

        internal static Player Of(Component c)
        {
            Player local = Player.m_localPlayer;
            string id = Id(c);
            if (string.IsNullOrEmpty(id)) return local; // no owner recorded
            // Owner IDs are compared as decimal strings. The local player is checked first, before
            // scanning all players.
            if (local != null && local.GetPlayerID().ToString() == id) return local;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID().ToString() == id) return p;
            // Null when an owner is recorded but isn't among the loaded players.
            return null;
        }

        internal static GameObject Go(Component c)
        {
            Player p = Of(c);
            return p != null ? p.gameObject : null;
        }

        internal static bool IsMine(Component c)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return false;
            string id = Id(c);
            // A companion with no recorded owner counts as the local player's.
            return string.IsNullOrEmpty(id) || id == local.GetPlayerID().ToString();
        }
        internal static long CreatorId(Component c)
        {
            string id = Id(c);
            long v;
            if (!string.IsNullOrEmpty(id) && long.TryParse(id, out v)) return v;
            // An empty or non-numeric owner string falls back to the local player's ID, or 0 when
            // there is no local player.
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        }

        // Claims network ownership of the object if we don't already hold it.
        internal static void TakeControl(Component c)
        {
            ZNetView n = c != null ? c.GetComponent<ZNetView>() : null;
            if (n != null && n.IsValid() && !n.IsOwner()) n.ClaimOwnership();
        }
    }
}
