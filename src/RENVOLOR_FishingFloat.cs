/*
 * Companion characters get Harmony patches into the game's fishing, inventory, input, player
 * lifecycle and tombstone code. A companion's fishing float stores that companion's ZDOID under a
 * custom ZDO key. Setup writes that key, and GetOwner and ReturnBait read it back through
 * CompanionOwner. Other patches unequip items moved out of a companion inventory, route
 * ZNetScene.Destroy through a guard, and suppress player input while companion panels are shown.
 * Further patches forward player death, spawn, respawn and profile saves to companion logic.
 * Companion tombstones keep their stored inventory size and their resurrect component, have custom
 * hover and interact handling, and skip the normal despawn.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace Companions {
    public static class RENVOLOR_FishingFloat {
        /// <summary>
        /// ZDO key holding the owning companion's ZDOID. The Setup prefix writes it, and Of,
        /// CompanionOwner and the GetOwner prefix read it.
        /// </summary>
        internal const string OwnerKey = "HC_FloatOwner";
        /// <summary>
        /// Time.time before which Warn drops messages. It is one shared value, so any message
        /// blocks every other message for the next 10 seconds.
        /// </summary>
        private static float s_nextWarn;
        /// <summary>The float owned by the given companion, or null if it has none out.</summary>
        public static FishingFloat Of(Character c) {
            if (c == null) return null;
            var id = c.GetZDOID();
            // Linear scan of every loaded float, returning the first whose stored owner matches.
            // Setup removes a companion's older float, so normally at most one matches.
            foreach (var f in FishingFloat.GetAllInstances()) {
                if (f == null) continue;
                var nv = NView(f);
                if (nv == null || !nv.IsValid()) continue;
                if (nv.GetZDO().GetZDOID(OwnerKey) == id) return f;
            }
            return null;
        }
        // The companion recorded as the float's owner, or null if none is stored or it isn't loaded.
        internal static Character CompanionOwner(FishingFloat f) {
            var nv = NView(f);
            if (nv == null || !nv.IsValid()) return null;
            var id = nv.GetZDO().GetZDOID(OwnerKey);
            // A None id means no companion owner was stored. FindInstance yields null when that
            // companion is not loaded, so a float can outlive its visible owner.
            if (id.IsNone() || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }
        private static void Warn(string msg) {
            // Example: a warning at t=5 sets the threshold to 15, so a call at t=12 is dropped and
            // one at t=15 is logged.
            if (Time.time < s_nextWarn) return;
            s_nextWarn = Time.time + 10f;
            CompanionsPlugin.Log?.LogWarning("[Fish] " + msg);
        }
        /// <summary>
        /// Depth-first pre-order search that includes t itself, so the first match in hierarchy
        /// order wins.
        /// </summary>
        private static Transform FindChild(Transform t, string name) {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) {
                var r = FindChild(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }
        internal static readonly AccessTools.FieldRef<FishingFloat, Fish> Nibbler
            = AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");
        internal static readonly AccessTools.FieldRef<FishingFloat, float> NibbleTime
            = AccessTools.FieldRefAccess<FishingFloat, float>("m_nibbleTime");
        internal static readonly AccessTools.FieldRef<FishingFloat, float> LineLength
            = AccessTools.FieldRefAccess<FishingFloat, float>("m_lineLength");
        /// <summary>
        /// These field refs give read and write access to private FishingFloat fields. Assigning
        /// through LineLength, as Setup does, writes the private field directly.
        /// </summary>
        internal static readonly AccessTools.FieldRef<FishingFloat, ZNetView> NView
            = AccessTools.FieldRefAccess<FishingFloat, ZNetView>("m_nview");
        // The companion's caster is not a Player, so the float is set up here: owner, bait,
        // rod line peer and line length. Any older float of the same companion is removed.
        [HarmonyPatch(typeof(FishingFloat), "Setup")]
        private static class Setup_Patch {
            /// <summary>
            /// Returning true lets the original Setup run for any owner that lacks CompanionSetup.
            /// For companions, every path returns false, so the original never runs.
            /// </summary>
            private static bool Prefix(FishingFloat __instance, Character owner, ItemDrop.ItemData ammo) {
                try {
                    if (owner == null || owner.GetComponent<CompanionSetup>() == null) return true;
                    var nv = NView(__instance);
                    // A float without a valid network view is left untouched and the original is
                    // still skipped.
                    if (nv == null || !nv.IsValid()) return false;
                    var have = Of(owner);
                    // The have != __instance check keeps a re-run Setup on the same float from
                    // destroying itself.
                    if (have != null && have != __instance && ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(have.gameObject);
                    var z = nv.GetZDO();
                    z.Set(OwnerKey, owner.GetZDOID());
                    // The rod owner field receives the companion ZDOID's UserID part, while the
                    // full ZDOID goes under OwnerKey.
                    z.Set(ZDOVars.s_rodOwner, owner.GetZDOID().UserID);
                    // Bait is taken from the first source that has a drop prefab, in this order:
                    // the ammo passed to Setup, the companion's equipped ammo, then
                    // FishController.LastBait. If all of these are null, no bait is written.
                    var bait = ammo != null && ammo.m_dropPrefab != null
                        ? ammo.m_dropPrefab.name
                        : (owner is Humanoid humanoid && humanoid.GetAmmoItem()?.m_dropPrefab != null
                            ? humanoid.GetAmmoItem().m_dropPrefab.name
                            : FishController.LastBait(owner));
                    if (bait != null) z.Set(ZDOVars.s_bait, bait);
                    // The rod tip is searched for anywhere under the owner, not only on the held
                    // item. Without it there is no line anchor, so the float is destroyed.
                    var tip = FindChild(owner.transform, "_RodTop");
                    if (tip == null) {
                        Warn("no rod tip (_RodTop) on " + owner.m_name + " - the float can't be used");
                        nv.Destroy();
                        return false;
                    }
                    if (__instance.m_rodLine != null) __instance.m_rodLine.SetPeer(owner.GetZDOID());
                    // Line length is the straight distance at setup time. A tip at (0,2,0) and a
                    // float at (0,2,12) give 12 m, logged as "12".
                    LineLength(__instance) = Vector3.Distance(tip.position, __instance.transform.position);
                    CompanionsPlugin.Log?.LogDebug("[Fish] Float out " + LineLength(__instance).ToString("F0") + " m, bait "
                        + (bait ?? "?") + (ammo == null ? " (the cast came without its ammo)" : ""));
                    return false;
                } catch (Exception e) {
                    Warn("float setup: " + e.GetType().Name + ": " + e.Message);
                    // The cleanup is wrapped on its own so a second exception cannot escape the
                    // Harmony prefix.
                    try { var nv = NView(__instance); if (nv != null && nv.IsValid()) nv.Destroy(); } catch { }
                    return false;
                }
            }
        }
        // A float with a stored companion owner reports that companion as its owner.
        [HarmonyPatch(typeof(FishingFloat), "GetOwner")]
        private static class GetOwner_Patch {
            /// <summary>
            /// Only floats carrying an OwnerKey are overridden. Their result can be null when the
            /// companion is not loaded, and the original still does not run. An exception hands
            /// control back to the original.
            /// </summary>
            private static bool Prefix(FishingFloat __instance, ref Character __result) {
                try {
                    var nv = NView(__instance);
                    if (nv == null || !nv.IsValid() || nv.GetZDO().GetZDOID(OwnerKey).IsNone()) return true;
                    __result = CompanionOwner(__instance);
                    return false;
                } catch { return true; }
            }
        }
        // Unused bait of a companion's float goes back into the companion's inventory.
        [HarmonyPatch(typeof(FishingFloat), "ReturnBait")]
        private static class ReturnBait_Patch {
            /// <summary>
            /// Harmony fills ___m_baitConsumed from the float's private field of that name. A null
            /// companion owner covers both player floats and unloaded companions, and these fall
            /// through to the original.
            /// </summary>
            private static bool Prefix(FishingFloat __instance, bool ___m_baitConsumed) {
                try {
                    var owner = CompanionOwner(__instance);
                    if (owner == null) return true;
                    if (!___m_baitConsumed) {
                        var h = owner as Humanoid;
                        // GetBait returns the prefab name stored at Setup. It is resolved back to
                        // a prefab, and exactly one item is added.
                        var bait = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(__instance.GetBait()) : null;
                        // If the owner is not a Humanoid or the prefab is not found, the bait is
                        // dropped silently, and the original return is still skipped.
                        if (h != null && bait != null) h.GetInventory().AddItem(bait, 1);
                    }
                    return false;
                } catch { return true; }
            }
        }
    }
    /// <summary>
    /// Targets the two-argument MoveItemToThis overload. The five-argument overload is patched
    /// separately below so both paths unequip first.
    /// </summary>
    [HarmonyPatch]
    public static class RENVOLOR_MoveItemToThis2_Patch {
        private static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(Inventory), "MoveItemToThis",
                new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) });
        }
        [HarmonyPrefix]
        private static void Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item) {
            // Runs before the move so the item is unequipped while it is still in the source
            // inventory. Exceptions are swallowed and the move proceeds.
            try { RENVOLOR_EquipMove.UnequipIfFromCompanion(__instance, fromInventory, item); }
            catch (Exception) { }
        }
    }
    [HarmonyPatch]
    public static class RENVOLOR_MoveItemToThis5_Patch {
        private static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(Inventory), "MoveItemToThis",
                new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) });
        }
        [HarmonyPrefix]
        private static void Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item) {
            try { RENVOLOR_EquipMove.UnequipIfFromCompanion(__instance, fromInventory, item); }
            catch (Exception) { }
        }
    }
    [HarmonyPatch]
    public static class RENVOLOR_ZNetSceneDestroy_Patch {
        private static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(ZNetScene), "Destroy", new Type[] { typeof(UnityEngine.GameObject) });
        }
        [HarmonyPrefix]
        private static bool Prefix(UnityEngine.GameObject go) {
            // RENVOLOR_DeleteGuard decides whether the object is destroyed. If it throws, the destroy
            // goes ahead.
            try { return RENVOLOR_DeleteGuard.Allow(go); }
            catch (Exception) { return true; }
        }
    }
    /// <summary>
    /// Only ever turns true into false. Unlike the Player.TakeInput patch, this one blocks on the
    /// interact panel's name field having focus rather than on the panel being visible.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class PlayerControllerInput_BlockForCompanionUI {
        private static void Postfix(ref bool __result) {
            if (!__result) return;
            var starterPanel = StarterCompanionPanel.Instance;
            if (starterPanel != null && starterPanel.IsVisible) { __result = false; return; }
            var configPanel = ConfigPanel.Instance;
            if (configPanel != null && configPanel.IsVisible) { __result = false; return; }
            var uiPanel = CompanionInteractPanel.Instance;
            if (uiPanel != null && uiPanel.IsNameInputFocused) { __result = false; return; }
            var radial = CompanionRadialMenu.Instance;
            if (radial != null && radial.IsVisible) { __result = false; return; }
            var homeZonePanel = HomeZonePanel.Instance;
            if (homeZonePanel != null && homeZonePanel.IsVisible) __result = false;
        }
    }
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerDeathHooks {
        [HarmonyPostfix]
        private static void Postfix(Player __instance) {
            ReturnLogic.OnPlayerDeath(__instance);
        }
    }
    /// <summary>
    /// Restores follow targets first, then re-applies player collision ignoring to each companion
    /// that has a CompanionAI, then runs respawn return logic.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class PlayerHooks {
        [HarmonyPostfix]
        private static void Postfix() {
            CompanionManager.RestoreFollowTargets();
            foreach (var companion in CompanionSetup.AllCompanions) {
                var ai = companion.GetComponent<CompanionAI>();
                if (ai != null) ai.IgnorePlayerCollision();
            }
            ReturnLogic.OnPlayerRespawn();
        }
    }
    [HarmonyPatch(typeof(Player), "OnRespawn")]
    public static class PlayerRespawnHooks {
        [HarmonyPostfix]
        private static void Postfix() {
            RespawnHooks.FullRestore();
        }
    }
    /// <summary>
    /// A prefix, so the roster is written before the profile is serialized.
    /// </summary>
    [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
    public static class RosterSavePatch {
        [HarmonyPrefix]
        private static void Prefix() { RENVOLOR_Roster.OnProfileSave(); }
    }
    /// <summary>
    /// Fires after any custom spawn point is set, such as when a bed is claimed, and schedules a
    /// bed recheck.
    /// </summary>
    [HarmonyPatch(typeof(PlayerProfile), "SetCustomSpawnPoint")]
    public static class SpawnPointBedPatch {
        [HarmonyPostfix]
        private static void Postfix() {
            CompanionRest.RENVOLOR_RecheckBedsSoon();
        }
    }
    /// <summary>
    /// Blocks the player's own input while any companion panel, including the interact panel, is
    /// visible.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class TakeInput_BlockForCompanionUI {
        private static void Postfix(ref bool __result) {
            if (!__result) return;
            var starterPanel = StarterCompanionPanel.Instance;
            if (starterPanel != null && starterPanel.IsVisible) { __result = false; return; }
            var configPanel = ConfigPanel.Instance;
            if (configPanel != null && configPanel.IsVisible) { __result = false; return; }
            var uiPanel = CompanionInteractPanel.Instance;
            if (uiPanel != null && uiPanel.IsVisible) { __result = false; return; }
            var radial = CompanionRadialMenu.Instance;
            if (radial != null && radial.IsVisible) { __result = false; return; }
            var homeZonePanel = HomeZonePanel.Instance;
            if (homeZonePanel != null && homeZonePanel.IsVisible) __result = false;
        }
    }
    [HarmonyPatch(typeof(TombStone), "Awake")]
    public static class TombstoneAwakeResurrectPatch {
        [HarmonyPostfix]
        private static void Postfix(TombStone __instance) {
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            // The cleanup flag takes precedence. The component is reused or added in cleanup-only
            // mode, and the respawn-owner check is skipped.
            if (zdo.GetBool(RENVOLOR_RespawnTracker.CleanupHash, false)) {
                var r = __instance.GetComponent<CompanionTombstoneResurrect>();
                if (r == null) r = __instance.gameObject.AddComponent<CompanionTombstoneResurrect>();
                r._cleanupOnly = true;
                return;
            }
            // Reattaches only when a respawn owner is stored and no component exists yet, so
            // reloading a zone does not add duplicates.
            if (!string.IsNullOrEmpty(zdo.GetString(CompanionTombstoneResurrect.RespawnOwnerHash, ""))
                && __instance.GetComponent<CompanionTombstoneResurrect>() == null) {
                __instance.gameObject.AddComponent<CompanionTombstoneResurrect>();
                CompanionsPlugin.Log.LogDebug("[TombstoneAwake] Re-attached CompanionTombstoneResurrect on zone reload");
            }
        }
    }
    [HarmonyPatch(typeof(Container), "Awake")]
    public static class TombstoneContainerAwakePatch {
        /// <summary>
        /// Ordered after the "companions.containerawake" patch, so these stored dimensions are
        /// applied last.
        /// </summary>
        [HarmonyAfter("companions.containerawake")]
        [HarmonyPostfix]
        private static void Postfix(Container __instance) {
            if (__instance.GetComponent<TombStone>() == null) return;
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            int w = zdo.GetInt(CompanionSetup.TombInvWidthHash, 0);
            int h = zdo.GetInt(CompanionSetup.TombInvHeightHash, 0);
            // A zero or negative width or height means no size was stored, and the container keeps
            // its default size.
            if (w <= 0 || h <= 0) return;
            var inv = __instance.GetInventory();
            if (inv == null) return;
            int curW = inv.GetWidth();
            int curH = inv.GetHeight();
            // Example: a default 8x4 inventory with a stored size of 8x5 gets its private fields
            // set to 8x5. If either reflected field is null, that dimension is not set but the log
            // line still appears.
            if (curW != w || curH != h) {
                if (ContainerAwakePatch._invWidthField != null) ContainerAwakePatch._invWidthField.SetValue(inv, w);
                if (ContainerAwakePatch._invHeightField != null) ContainerAwakePatch._invHeightField.SetValue(inv, h);
                CompanionsPlugin.Log.LogDebug(
                    $"[TombstoneAwake] Restored companion tombstone inventory dims: {curW}x{curH} -> {w}x{h}");
            }
        }
    }
    [HarmonyPatch(typeof(TombStone), "GetHoverText")]
    public static class TombstoneHoverTextPatch {
        [HarmonyPostfix]
        private static void Postfix(TombStone __instance, ref string __result) {
            var resurrect = __instance.GetComponent<CompanionTombstoneResurrect>();
            if (resurrect == null) return;
            string custom = resurrect.GetResurrectHoverText();
            // A null custom text leaves the original hover text in place.
            if (custom != null) {
                __result = Localization.instance.Localize(custom);
            }
        }
    }
    [HarmonyPatch(typeof(TombStone), "Interact")]
    public static class TombstoneInteractPatch {
        [HarmonyPrefix]
        private static bool Prefix(TombStone __instance, Humanoid character, bool hold, ref bool __result) {
            var resurrect = __instance.GetComponent<CompanionTombstoneResurrect>();
            if (resurrect == null) return true;
            var player = character as Player;
            if (player == null) return true;
            if (resurrect.TryStartResurrect(player, hold)) {
                __result = true;
                return false;
            }
            if (!hold) {
                long tId = __instance.GetComponent<ZNetView>()?.GetZDO()?.GetLong(CompanionSetup.TombstoneIdHash, 0L) ?? 0L;
                // An id of 0 means the tombstone has no companion link, so no companion is
                // searched.
                if (tId != 0L) {
                    foreach (var cs in CompanionSetup.AllCompanions) {
                        var zdo = cs.GetComponent<ZNetView>()?.GetZDO();
                        if (zdo != null && zdo.GetLong(CompanionSetup.TombstoneIdHash, 0L) == tId) {
                            var ai = cs.GetComponent<CompanionAI>();
                            if (ai != null) ai.CancelTombstoneRecovery();
                            // Stops at the first matching companion.
                            break;
                        }
                    }
                }
            }
            return true;
        }
    }
    [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
    public static class TombstonePreventDespawnPatch {
        private static readonly MethodInfo s_floater =
            AccessTools.Method(typeof(TombStone), "UpdateFloater");
        private static readonly MethodInfo s_positionCheck =
            AccessTools.Method(typeof(TombStone), "PositionCheck");
        [HarmonyPrefix]
        private static bool Prefix(TombStone __instance) {
            if (__instance.GetComponent<CompanionTombstoneResurrect>() == null) return true;
            try {
                if (__instance.m_floater != null) s_floater?.Invoke(__instance, null);
                var nv = __instance.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner()) s_positionCheck?.Invoke(__instance, null);
            }
            catch { }
            return false;
        }
    }
}
