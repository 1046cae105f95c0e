using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Attached to companion death tombstones. Allows players to resurrect their companion.
    /// </summary>
    public class CompanionTombstoneResurrect : MonoBehaviour
    {
        /// <summary>
        /// The hover text divides elapsed time by this, so 3.5 seconds held shows 50%. A hold only
        /// completes while the use key keeps being re-sent, because Update cancels it after a 0.25
        /// second gap.
        /// </summary>
        private const float ResurrectDuration = 7f; // seconds to hold E

        private ZNetView _nview;
        private float _holdStartTime;
        private bool _isHolding;
        private Player _interactingPlayer;
        private float _lastInteractTime;
        private bool _autoRespawnDone;
        // === BEGIN RENVOLOR-CompanionRespawn ===
        internal bool _cleanupOnly = false;
        // === END RENVOLOR-CompanionRespawn ===
        private const float InteractRange = 3f;

        /// <summary>
        /// These keys are read back by ResurrectCore and WriteRespawnData, and also from tombstones
        /// saved earlier, so renaming a string orphans the data already stored under the old hash.
        /// </summary>
        internal static readonly int RespawnPrefabHash = "HC_Respawn_Prefab".GetStableHashCode();
        internal static readonly int RespawnNameHash = "HC_Respawn_Name".GetStableHashCode();
        internal static readonly int RespawnAppearanceHash = "HC_Respawn_Appearance".GetStableHashCode();
        internal static readonly int RespawnOwnerHash = "HC_Respawn_Owner".GetStableHashCode();
        internal static readonly int RespawnActionModeHash = "HC_Respawn_ActionMode".GetStableHashCode();
        internal static readonly int RespawnActionSchemaHash = "HC_Respawn_ActionSchema".GetStableHashCode();
        internal static readonly int RespawnFollowHash = "HC_Respawn_Follow".GetStableHashCode();
        internal static readonly int RespawnFollowPausedHash = "HC_Respawn_FollowPaused".GetStableHashCode();
        internal static readonly int FollowPausedByJobHash = "HC_FollowPausedByJob".GetStableHashCode();
        internal static readonly int RespawnStayHomeHash = "HC_Respawn_StayHome".GetStableHashCode();
        internal static readonly int RespawnAutoPickupHash = "HC_Respawn_AutoPickup".GetStableHashCode();
        internal static readonly int RespawnWanderHash = "HC_Respawn_Wander".GetStableHashCode();
        internal static readonly int RespawnCommandableHash = "HC_Respawn_Commandable".GetStableHashCode();
        internal static readonly int RespawnFormationHash = "HC_Respawn_Formation".GetStableHashCode();
        internal static readonly int RespawnSkillsHash = "HC_Respawn_Skills".GetStableHashCode();
        internal static readonly int RespawnHasHomeHash = "HC_Respawn_HasHome".GetStableHashCode();
        internal static readonly int RespawnHomePosHash = "HC_Respawn_HomePos".GetStableHashCode();
        internal static readonly int RespawnCombatStanceHash = "HC_Respawn_CombatStance".GetStableHashCode();
        internal static readonly int RespawnHasBedHash = "HC_Respawn_HasBed".GetStableHashCode();
        internal static readonly int RespawnBedPosHash = "HC_Respawn_BedPos".GetStableHashCode();
        internal static readonly int RespawnInventoryHash = "HC_Respawn_Inventory".GetStableHashCode();
        /// <summary>
        /// This is shared by every tombstone and is only set after a completed manual hold, not
        /// after an auto respawn.
        /// </summary>
        internal static float LastResurrectTime { get; private set; }

        /// <summary>
        /// The first press starts the timer, and later calls with hold set advance it. The method
        /// returns true to take over the use key, and false for tombstones that are not companion
        /// graves or not owned by the local player.
        /// </summary>
        internal bool TryStartResurrect(Player player, bool hold)
        {
            if (_nview == null || _nview.GetZDO() == null)
                return false;

            // Only show interaction on companion tombstones
            ZDO zdo = _nview.GetZDO();
            // A zero tombstone id marks a normal player death tombstone, which keeps its default
            // interaction.
            if (zdo.GetLong(CompanionSetup.TombstoneIdHash, 0L) == 0L)
                return false;

            // Only the owner can resurrect
            string savedOwner = zdo.GetString(RespawnOwnerHash, "");
            if (string.IsNullOrEmpty(savedOwner))
                return false;
            // The owner is compared as the decimal string of the local player id, which matches
            // the format stored by WriteRespawnData.
            string playerId = Player.m_localPlayer?.GetPlayerID().ToString() ?? "";
            if (savedOwner != playerId)
                return false;

            if (!hold)
            {
                // First press — start holding
                _isHolding = true;
                _holdStartTime = Time.time;
                _interactingPlayer = player;
                _lastInteractTime = Time.time;
                return true; // Block immediate interaction, wait for hold
            }

            // Hold check
            if (!_isHolding || _interactingPlayer != player)
                return false;

            _lastInteractTime = Time.time;

            float elapsed = Time.time - _holdStartTime;
            if (elapsed >= ResurrectDuration)
            {
                DoResurrect(isAutoRespawn: false);
                // The hold is cleared right after DoResurrect. The companion may already be
                // destroyed by then, but CancelHold only resets fields.
                CancelHold();
                LastResurrectTime = Time.time;
            }

            // Returning true even before the 7 seconds pass stops the key from also running the
            // tombstone's own interaction, such as opening the container.
            return true; // Always block so E doesn't re-trigger
        }

        internal string GetResurrectHoverText()
        {
            ZDO zdo = _nview?.GetZDO();
            if (zdo == null) return null;

            string name = zdo.GetString(RespawnNameHash, "");
            string savedOwner = zdo.GetString(RespawnOwnerHash, "");
            // Returning null hides the hint. This happens after a resurrect that left items
            // behind, because the owner string is cleared then.
            if (string.IsNullOrEmpty(savedOwner)) return null;

            string playerId = Player.m_localPlayer?.GetPlayerID().ToString() ?? "";
            if (savedOwner != playerId) return null;

            if (string.IsNullOrEmpty(name))
                name = "Companion";

            if (_isHolding)
            {
                float elapsed = Time.time - _holdStartTime;
                // The fraction is clamped, so the hint never shows more than 100% between the last
                // frame and completion. For example, 7.4 seconds held shows 100%.
                int pct = Mathf.RoundToInt(Mathf.Clamp01(elapsed / ResurrectDuration) * 100f);
                return $"{name}\n[<color=yellow><b>$KEY_Use</b></color>] Resurrecting... {pct}%";
            }

            return $"{name}\n[<color=yellow><b>$KEY_Use</b></color>] Hold to resurrect";
        }

        // Writes every piece of the companion's state onto a death tombstone's ZDO so the same companion can be resurrected (again) from that tombstone.
        internal static void WriteRespawnData(ZDO tombZdo, string prefabName, string name, string appearance, string ownerId, int actionMode, int actionModeSchema, bool follow, bool stayHome, bool autoPickup, bool wander, bool commandable, int formationSlot, string skillsSerialized, bool hasHome, Vector3 homePos, int combatStance, bool hasHomeBed, Vector3 homeBedPos, string inventorySerialized)
        {
            tombZdo.Set(RespawnPrefabHash, prefabName);
            tombZdo.Set(RespawnNameHash, name);
            tombZdo.Set(RespawnAppearanceHash, appearance);
            tombZdo.Set(RespawnOwnerHash, ownerId);
            tombZdo.Set(RespawnActionModeHash, actionMode);
            tombZdo.Set(RespawnActionSchemaHash, actionModeSchema);
            tombZdo.Set(RespawnFollowHash, follow);
            tombZdo.Set(RespawnStayHomeHash, stayHome);
            tombZdo.Set(RespawnAutoPickupHash, autoPickup);
            tombZdo.Set(RespawnWanderHash, wander);
            tombZdo.Set(RespawnCommandableHash, commandable);
            tombZdo.Set(RespawnFormationHash, formationSlot);
            tombZdo.Set(RespawnSkillsHash, skillsSerialized);
            tombZdo.Set(RespawnHasHomeHash, hasHome);
            tombZdo.Set(RespawnHomePosHash, homePos);
            tombZdo.Set(RespawnCombatStanceHash, combatStance);
            tombZdo.Set(RespawnHasBedHash, hasHomeBed);
            tombZdo.Set(RespawnBedPosHash, homeBedPos);
            // Besides the fields above, this stamps the auto respawn due time from the tracker.
            // Each call therefore restarts the auto respawn countdown for this tombstone.
            tombZdo.Set(RespawnInventoryHash, inventorySerialized); // empty string = spawn with full default loadout
            tombZdo.Set(Companions.RENVOLOR_RespawnTracker.RespawnAtHash, Companions.RENVOLOR_RespawnTracker.ComputeRespawnAt());
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private static readonly System.Reflection.FieldInfo _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");

        private void Update()
        {
            // === BEGIN RENVOLOR-CompanionRespawn === respawn owner / leftover cleanup
            if (_cleanupOnly)
            {
                RENVOLOR_DoCleanup();
                return;
            }
            // _autoRespawnDone makes this fire at most once per component instance, even if the
            // tracker keeps reporting the respawn as due.
            if (!_autoRespawnDone && ModConfig.AutoRespawnEnabled.Value && RENVOLOR_IsAutoRespawnDue())
            {
                _autoRespawnDone = true;
                DoResurrect(isAutoRespawn: true);
            }
            // === END RENVOLOR-CompanionRespawn ===
            // Release if player stopped interacting (didn't re-interact within 0.25s)
            if (_isHolding && _interactingPlayer != null && (Time.time - _lastInteractTime) > 0.25f)
            {
                CancelHold();
            }
        }

        // === BEGIN RENVOLOR-CompanionRespawn === cleanup + auto resurrect driver
        private void RENVOLOR_DoCleanup()
        {
            // The flag is cleared first, so this runs at most once even if the removal below does
            // not happen.
            _cleanupOnly = false;
            var container = GetComponent<Container>();
            if (container != null)
            {
                var inv = container.GetInventory();
                if (inv != null && inv.NrOfItems() <= 0
                    && _nview != null && _nview.GetZDO() != null
                    && ZNetScene.instance != null)
                {
                    // Ownership is claimed before ZNetScene.Destroy so the destroy is applied to
                    // the network object and not only to the local copy.
                    _nview.ClaimOwnership();
                    CompanionsPlugin.Log.LogInfo("[Respawn] Removed an empty companion tombstone (its companion already respawned)");
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
            }
            // keep the tombstone — it still holds items; only this handler goes.
            Destroy(this);
        }

        // True when the respawn tracker reports this tombstone's respawn as due for the local owner.
        private bool RENVOLOR_IsAutoRespawnDue()
        {
            return _nview != null && Companions.RENVOLOR_RespawnTracker.IsDueForLocalOwner(_nview.GetZDO());
        }

        private void DoResurrect(bool isAutoRespawn)
        {
            if (_nview == null) return;
            RENVOLOR_ResurrectCore(_nview.GetZDO(), this, isAutoRespawn);
        }
        // === END RENVOLOR-CompanionRespawn ===

        private void CancelHold()
        {
            _isHolding = false;
            _holdStartTime = 0f;
            _interactingPlayer = null;
        }

        // === BEGIN RENVOLOR-CompanionRespawn === respawn entry + effects + helpers
        // Resurrect / auto respawn a companion from a tombstone's respawn ZDO. Used by the tombstone interaction (isAutoRespawn false) and by the auto respawn (isAutoRespawn true).
        internal static void RENVOLOR_ResurrectCore(ZDO tombZdo, CompanionTombstoneResurrect tombstone, bool isAutoRespawn)
        {
            // This is static so it can run against a tombstone ZDO whose object is not loaded. In
            // that case tombstone is null and none of the container or GameObject steps apply.
            if (tombZdo == null) return;
            string prefabName = tombZdo.GetString(RespawnPrefabHash, "");
            string name = tombZdo.GetString(RespawnNameHash, "");
            string appearance = tombZdo.GetString(RespawnAppearanceHash, "");
            string ownerId = tombZdo.GetString(RespawnOwnerHash, "");

            if (string.IsNullOrEmpty(prefabName) || string.IsNullOrEmpty(ownerId))
            {
                CompanionsPlugin.Log.LogError("[Resurrect] Missing respawn data on tombstone!");
                return;
            }

            // The tombstone is dropped from the pending list before any checks below. A duplicate
            // or missing-prefab return therefore still stops auto respawn retries for it.
            Companions.RENVOLOR_RespawnTracker.RemovePending(tombZdo.m_uid); // stop tracking this tombstone as a respawn target

            // === BEGIN RENVOLOR-CompanionRespawn === dedup by roster generation
            string tombCompanionId = tombZdo.GetString(CompanionSetup.RENVOLOR_TombCompanionIdHash, "");
            int tombGen = tombZdo.GetInt(RENVOLOR_Roster.RespawnGenHash, 0);
            // If the roster generation of this companion id is newer than the one stored on the
            // tombstone, the companion was brought back some other way. The respawn data is wiped
            // so this grave can never spawn a second copy. This only applies when the local player
            // is the owner.
            if (!string.IsNullOrEmpty(tombCompanionId) && ownerId == (Player.m_localPlayer?.GetPlayerID().ToString() ?? "") && RENVOLOR_Roster.GenOf(tombCompanionId) > tombGen)
            {
                CompanionsPlugin.Log.LogWarning($"[Resurrect] \"{name}\" was recovered since this tombstone was made - it won't respawn from it (items stay in it)");
                tombZdo.Set(RespawnOwnerHash, "");
                tombZdo.Set(RespawnPrefabHash, "");
                if (tombstone != null) UnityEngine.Object.Destroy(tombstone);
                return;
            }
            // === END RENVOLOR-CompanionRespawn ===

            // Duplicate-companion guard: if a living companion already exists for this owner+name, don't spawn another.
            foreach (var existing in CompanionSetup.AllCompanions)
            {
                var eZdo = existing.GetComponent<ZNetView>()?.GetZDO();
                if (eZdo == null) continue;
                string eOwner = eZdo.GetString(CompanionSetup.OwnerHash, "");
                string eName = eZdo.GetString(CompanionSetup.NameHash, "");
                if (eOwner != ownerId || eName != name) continue;               // keyed by owner+name
                var eChar = existing.GetComponent<Character>();
                if (eChar != null && eChar.GetHealth() > 0f)
                {
                    CompanionsPlugin.Log.LogWarning($"[Resurrect] Duplicate blocked — \"{name}\" already alive");
                    return;
                }
            }

            var prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null)
            {
                CompanionsPlugin.Log.LogError($"[Resurrect] Prefab not found: {prefabName}");
                return;
            }

            Vector3 spawnPos;
            // Only an auto respawn uses the bed. A manual resurrect always appears at the
            // tombstone, even if a bed was recorded.
            if (isAutoRespawn && tombZdo.GetBool(RespawnHasBedHash, false))
            {
                // === BEGIN RENVOLOR-CompanionRespawn === spawn at recorded home bed
                Vector3 bedPos = tombZdo.GetVec3(RespawnBedPosHash, Vector3.zero);
                spawnPos = CompanionManager.FindSpawnPosition(bedPos, 2f);
                // === END RENVOLOR-CompanionRespawn ===
            }
            else if (!isAutoRespawn && !ReferenceEquals(tombstone, null))
                spawnPos = tombstone.transform.position + Vector3.up * 0.5f;
            else if (ModConfig.AutoRespawnAtWorldSpawnWhenNoBed.Value || Player.m_localPlayer == null)
                spawnPos = CompanionManager.GetWorldSpawnPoint(); // no bed: world spawn
            else
                spawnPos = CompanionManager.FindSpawnPosition(Player.m_localPlayer.transform.position, 4f); // no bed: near the local player
            // The spawn faces a random direction around the vertical axis only, so the companion
            // stays upright.
            var rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            var go = UnityEngine.Object.Instantiate(prefab, spawnPos, rotation);
            var spawnNv = go.GetComponent<ZNetView>();
            if (spawnNv?.GetZDO() == null)
            {
                CompanionsPlugin.Log.LogError("[Resurrect] Spawn failed — no ZDO");
                // If no ZDO was created, the spawned object is removed at once so no companion
                // exists without network state.
                UnityEngine.Object.Destroy(go);
                return;
            }

            var newZdo = spawnNv.GetZDO();
            newZdo.Set(CompanionSetup.AppearanceHash, appearance);
            newZdo.Set(CompanionSetup.OwnerHash, ownerId);
            newZdo.Set(CompanionSetup.NameHash, name);

            // Restore every setting from the corpse.
            int actionMode = tombZdo.GetInt(RespawnActionModeHash, 0);
            int actionModeSchema = tombZdo.GetInt(RespawnActionSchemaHash, 0);
            // The defaults here match a companion with no saved settings: following, auto pickup
            // and commandable on, and formation slot -1.
            bool follow = tombZdo.GetBool(RespawnFollowHash, true);
            bool stayHome = tombZdo.GetBool(RespawnStayHomeHash, false);
            bool autoPickup = tombZdo.GetBool(RespawnAutoPickupHash, true);
            bool wander = tombZdo.GetBool(RespawnWanderHash, false);
            bool commandable = tombZdo.GetBool(RespawnCommandableHash, true);
            int formationSlot = tombZdo.GetInt(RespawnFormationHash, -1);
            string skillsSerialized = tombZdo.GetString(RespawnSkillsHash, "");
            bool hasHome = tombZdo.GetBool(RespawnHasHomeHash, false);
            Vector3 homePos = tombZdo.GetVec3(RespawnHomePosHash, Vector3.zero);
            int combatStance = tombZdo.GetInt(RespawnCombatStanceHash, 0);

            newZdo.Set(CompanionSetup.FollowHash, follow);
            newZdo.Set(FollowPausedByJobHash, tombZdo.GetBool(RespawnFollowPausedHash, false)); // carry the job-pause flag so a paused companion doesn't auto-follow
            newZdo.Set(CompanionSetup.ActionModeHash, actionMode);
            newZdo.Set(CompanionSetup.ActionModeSchemaHash, actionModeSchema);
            newZdo.Set(CompanionSetup.StayHomeHash, stayHome);
            newZdo.Set(CompanionSetup.AutoPickupHash, autoPickup);
            newZdo.Set(CompanionSetup.WanderHash, wander);
            // Commandable is stored as a bool on the tombstone but as an int, 1 or 0, on the
            // companion.
            newZdo.Set(CompanionSetup.IsCommandableHash, commandable ? 1 : 0);
            newZdo.Set(CompanionSetup.FormationSlotHash, formationSlot);
            newZdo.Set(CompanionSetup.CombatStanceHash, combatStance);
            // The home position is written only when a home existed. Otherwise the companion keeps
            // whatever home default its prefab sets up.
            if (hasHome)
            {
                newZdo.Set(CompanionSetup.HomePosHash, homePos);
                newZdo.Set(CompanionSetup.HomePosSetHash, true);
            }
            if (!string.IsNullOrEmpty(skillsSerialized))
                newZdo.Set(CompanionSkills.SkillsHash, skillsSerialized);
            // Persistent is set so the new companion is saved with the world instead of being
            // treated as temporary.
            newZdo.Persistent = true;
            // The generation read from the tombstone is copied over, which lets the roster check
            // above reject any older tombstone for the same id.
            newZdo.Set(RENVOLOR_Roster.GenHash, tombGen, false);   // record which incarnation this respawn is for

            // === BEGIN RENVOLOR-CompanionRespawn === write the companion's permanent ID (an auto or player respawn keeps its identity)
            string keepId = tombZdo.GetString(CompanionSetup.RENVOLOR_TombCompanionIdHash, "");
            // With no stored id, the new companion gets no permanent id here.
            if (!string.IsNullOrEmpty(keepId))
            {
                newZdo.Set(CompanionSetup.RENVOLOR_CompanionIdHash, keepId);
                CompanionsPlugin.Log.LogInfo($"[Resurrect] Companion keeps its permanent ID {keepId}");
            }
            // === END RENVOLOR-CompanionRespawn ===
            // === BEGIN RENVOLOR-CompanionRespawn === restore home bed
            newZdo.Set(CompanionSetup.HasHomeBedHash, tombZdo.GetBool(RespawnHasBedHash, false));
            newZdo.Set(CompanionSetup.HomeBedPosHash, tombZdo.GetVec3(RespawnBedPosHash, Vector3.zero));
            // === END RENVOLOR-CompanionRespawn ===

            // === BEGIN RENVOLOR-CompanionRespawn === kept inventory every resurrect
            string bagged = tombZdo.GetString(RespawnInventoryHash, "");
            // An empty string skips loading, so the companion keeps the default loadout from its
            // prefab.
            if (!string.IsNullOrEmpty(bagged))
            {
                var respHum = go.GetComponent<Humanoid>();
                var respInv = respHum?.GetInventory();
                // The saved inventory is loaded before any tombstone items are added, so the
                // transfer below only fills space that is left over.
                if (respInv != null) { var pkg = new ZPackage(bagged); respInv.Load(pkg); CompanionsPlugin.Log.LogInfo("[Resurrect] Restored kept inventory"); }
            }
            // === END RENVOLOR-CompanionRespawn ===

            // === BEGIN RENVOLOR-CompanionRespawn === unified resurrect branches (leave items + explicit flags)
            bool leftItems = false;
            var tombContainer = tombstone?.GetComponent<Container>();
            var compHum = go.GetComponent<Humanoid>();

            // With auto respawn, no items move in either case. leftItems decides whether the
            // companion is tied back to its tombstone and whether the tombstone is kept.
            if (isAutoRespawn)
            {
                // Auto respawn: no item handoff — the tombstone keeps the death items. When items stay behind, re-anchor the tombstone id to this companion.
                if (tombContainer != null)
                {
                    // tombstone in memory — check the actual contents.
                    Inventory tombInv = tombContainer.GetInventory();
                    if (tombInv != null)
                    {
                        leftItems = tombInv.NrOfItems() > 0;
                        if (leftItems)
                        {
                            newZdo.Set(CompanionSetup.TombstoneIdHash, tombZdo.GetLong(CompanionSetup.TombstoneIdHash));   // re-anchor so the companion can find its tombstone
                            CompanionsPlugin.Log.LogInfo($"[Resurrect] Auto-respawn: left {tombInv.NrOfItems()} item(s) in the tombstone for the companion to recover");
                        }
                    }
                }
                else
                {
                    // no Container component — the tombstone isn't loaded (far away). Don't touch the tombstone; assume items stay in it.
                    leftItems = true;
                    newZdo.Set(CompanionSetup.TombstoneIdHash, tombZdo.GetLong(CompanionSetup.TombstoneIdHash));
                    CompanionsPlugin.Log.LogInfo("[Resurrect] Far-away respawn: tombstone isn't loaded, any dropped items stay in it for the companion to recover");
                }
            }
            else if (tombContainer != null && compHum != null)
            {
                // Player respawn: hand the hoard across, then repack the companion's grid.
                var tombInv = tombContainer.GetInventory();
                var compInv = compHum.GetInventory();
                if (tombInv != null && compInv != null)
                {
                    // The item list is copied because RemoveItem changes the inventory while the
                    // loop runs over it.
                    var items = new List<ItemDrop.ItemData>(tombInv.GetAllItems());
                    int moved = 0;
                    foreach (var item in items)
                    {
                        // An item is removed from the tombstone only after AddItem succeeds, so
                        // items that do not fit stay in the grave and are never lost.
                        if (compInv.AddItem(item)) { tombInv.RemoveItem(item); moved++; }
                    }
                    leftItems = tombInv.NrOfItems() > 0;
                    if (leftItems) newZdo.Set(CompanionSetup.TombstoneIdHash, tombZdo.GetLong(CompanionSetup.TombstoneIdHash));

                    int compWidth = compInv.GetWidth();
                    int idx = 0;
                    foreach (var item in compInv.GetAllItems())
                    {
                        // Items are repacked in row order. For example, with a width of 8, item 10
                        // lands at column 2, row 1. This closes gaps but ignores what each item
                        // was placed over.
                        item.m_gridPos = new Vector2i(idx % compWidth, idx / compWidth);
                        idx++;
                    }
                    if (moved > 0) compInv.m_onChanged?.Invoke();

                    CompanionsPlugin.Log.LogInfo($"[Resurrect] Transferred {moved} items from tombstone to companion"
                        + (leftItems ? $", {tombInv.NrOfItems()} items left in tombstone" : ""));
                }
            }
            // === END RENVOLOR-CompanionRespawn ===

            // Apply appearance
            var setup = go.GetComponent<CompanionSetup>();
            if (setup != null)
            {
                var deserialized = CompanionAppearance.Deserialize(appearance);
                setup.ApplyAppearance(deserialized);
            }

            // Set name
            var character = go.GetComponent<Character>();
            if (character != null && !string.IsNullOrEmpty(name))
                character.m_name = name;

            // Point the companion back at its home.
            // === BEGIN RENVOLOR-CompanionRespawn === home patrol point
            var ai = go.GetComponent<CompanionAI>();
            if (hasHome && ai != null)
                ai.SetPatrolPointAt(homePos);
            // === END RENVOLOR-CompanionRespawn ===

            // === BEGIN RENVOLOR-CompanionRespawn === stay home / follow resume
            if (stayHome && hasHome && ai != null)
            {
                ai.SetFollowTarget(null);
                ai.SetPatrolPointAt(homePos);
            }
            else if (follow && RENVOLOR_Owner.Of(ai) != null)
            {
                ai?.SetFollowTarget(RENVOLOR_Owner.Go(ai));
            }
            // === END RENVOLOR-CompanionRespawn ===

            PlayResurrectEffects(spawnPos);

            // === BEGIN RENVOLOR-CompanionRespawn === remove death pins
            if (!leftItems || tombZdo.GetInt(CompanionSetup.RENVOLOR_TombItemsHash, -1) == 0)
                RENVOLOR_RemoveGravePinNear(tombZdo.GetPosition());
            // === END RENVOLOR-CompanionRespawn ===
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, $"{name} has been resurrected!", 0, null, false);
            CompanionsPlugin.Log.LogInfo($"[Resurrect] \"{name}\" resurrected at {spawnPos:F1}");

            // === BEGIN RENVOLOR-CompanionRespawn === mark consumed and clean up tombstone on next ownership
            tombZdo.SetOwner(ZDOMan.GetSessionID());
            if (leftItems)
            {
                // Clearing the owner and prefab stops both the manual hold and the pending marker
                // from treating this grave as resurrectable again.
                tombZdo.Set(RespawnOwnerHash, "");
                tombZdo.Set(RespawnPrefabHash, "");
                // mark for empty-cleanup on the next client that takes ownership.
                if (tombstone != null)
                    Destroy(tombstone);
                else
                    tombZdo.Set(Companions.RENVOLOR_RespawnTracker.CleanupHash, true);
                CompanionsPlugin.Log.LogInfo("[Resurrect] Tombstone kept — items remain for player pickup");
            }
            else if (!ReferenceEquals(tombstone, null))
            {
                // Only the ZDO owner destroys the object over the network. Any other client
                // removes just its local instance.
                if (tombstone._nview != null && tombstone._nview.IsOwner())
                    ZNetScene.instance?.Destroy(tombstone.gameObject);
                else
                    UnityEngine.Object.Destroy(tombstone.gameObject);
            }
            else
            {
                // An unloaded, empty tombstone cannot be destroyed from here. It is flagged so the
                // next owner that loads it removes it.
                tombZdo.Set(RespawnOwnerHash, "");
                tombZdo.Set(RespawnPrefabHash, "");
                tombZdo.Set(Companions.RENVOLOR_RespawnTracker.CleanupHash, true);
            }
            // === END RENVOLOR-CompanionRespawn ===
        }

        /// <summary>
        /// Each effect is skipped silently when its prefab is not present in the scene.
        /// </summary>
        internal static void PlayResurrectEffects(Vector3 pos)
        {
            // Eikthyr shockwave burst
            var shockwave = ZNetScene.instance?.GetPrefab("fx_eikthyr_forwardshockwave");
            if (shockwave != null)
                UnityEngine.Object.Instantiate(shockwave, pos, Quaternion.identity);

            // Offering light column
            var offering = ZNetScene.instance?.GetPrefab("vfx_offering");
            if (offering != null)
                UnityEngine.Object.Instantiate(offering, pos + Vector3.up, Quaternion.identity);

            // Resurrection sound
            var resSfx = ZNetScene.instance?.GetPrefab("sfx_lore_read");
            if (resSfx != null)
                UnityEngine.Object.Instantiate(resSfx, pos, Quaternion.identity);

            // Activation sound
            var actSfx = ZNetScene.instance?.GetPrefab("sfx_GP_activate");
            if (actSfx != null)
                UnityEngine.Object.Instantiate(actSfx, pos, Quaternion.identity);
        }

        // === BEGIN RENVOLOR-CompanionRespawn === minimap pin helpers
        // The companion grave pins are "<companion name> <grave word>". Empty companion tombstones don't despawn on their own, so the pin would linger after a respawn. These helpers strip the pin once the matching tombstone is gone/empty.

        // Removes the companion grave pins within 8m of an emptied tombstone's position.
        internal static void RENVOLOR_RemoveGravePinNear(Vector3 pos)
        {
            // Pins are walked from the end so RemovePin can shrink the list without skipping
            // entries. This removes every matching pin within 8 m, not just the first.
            var pins = RENVOLOR_GetPins();
            if (pins == null) return;
            string suffix = RENVOLOR_GraveSuffix();
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                Minimap.PinData pin = pins[i];
                if (RENVOLOR_IsGravePin(pin, suffix) && Vector3.Distance(pin.m_pos, pos) <= 8f)
                {
                    Minimap.instance.RemovePin(pin);
                    CompanionsPlugin.Log.LogInfo($"[Minimap] Removed companion tombstone pin at {pos:F0} (tombstone emptied)");
                }
            }
        }

        // The minimap's private m_pins list.
        internal static List<Minimap.PinData> RENVOLOR_GetPins()
        {
            if (Minimap.instance == null || _pinsField == null) return null;
            return _pinsField.GetValue(Minimap.instance) as List<Minimap.PinData>;
        }

        // The text that follows the companion name in a companion death pin: a space and the localized grave word.
        internal static string RENVOLOR_GraveSuffix()
        {
            return " " + ModLocalization.Loc("hc_minimap_grave");
        }

        // A companion death pin: a Death-type pin whose name ends with " "+grave word.
        internal static bool RENVOLOR_IsGravePin(Minimap.PinData pin, string suffix)
        {
            // Matching uses the suffix of the current language. Pins created under another
            // language will not match and stay on the map.
            return pin != null && pin.m_type == Minimap.PinType.Death && pin.m_name != null && pin.m_name.EndsWith(suffix);
        }

        // True while a loaded companion tombstone with actual content (stored items or a pending auto-respawn record) lies within range — the pin stays until the corpse is emptied.
        internal static bool RENVOLOR_HasFullGraveNear(Vector3 pos)
        {
            // The 8 m radius must stay the same as in RemoveGravePinNear, so a pin and its own
            // tombstone are treated as belonging together.
            foreach (TombStone ts in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (ts == null || Vector3.Distance(ts.transform.position, pos) > 8f) continue; // pin <-> own tombstone
                var nv = ts.GetComponent<ZNetView>();
                if (nv == null) continue;
                var z = nv.GetZDO();
                if (z == null || z.GetLong(CompanionSetup.TombstoneIdHash, 0L) == 0L) continue; // companion grave only
                // Player death tombstones don't carry this marker and stay untouched.
                if (!string.IsNullOrEmpty(z.GetString(RespawnPrefabHash, ""))) return true; // deferred auto-respawn pending
                var container = ts.GetComponent<Container>();
                if (container == null) continue;
                var inv = container.GetInventory();
                if (inv != null && inv.NrOfItems() > 0) return true;
            }
            return false;
        }

        // Removes companion grave pins near the local player whose tombstone is gone or empty.
        internal static void RENVOLOR_SweepGravePins()
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null) return;
            var pins = RENVOLOR_GetPins();
            if (pins == null) return;
            string suffix = RENVOLOR_GraveSuffix();
            var playerPos = Player.m_localPlayer.transform.position;
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                Minimap.PinData pin = pins[i];
                if (!RENVOLOR_IsGravePin(pin, suffix)) continue;                       // not a companion death pin
                // The sweep only checks pins within 30 m, so tombstones farther away are never
                // judged as gone just because they are not loaded.
                if (Vector3.Distance(pin.m_pos, playerPos) > 30f) continue;       // only nearby pins
                if (!ZNetScene.instance.IsAreaReady(pin.m_pos)) continue;         // the tombstone area may simply not be loaded yet — don't rip a pin on read failure
                if (RENVOLOR_HasFullGraveNear(pin.m_pos)) continue;                    // active recovery grave — keep
                Minimap.instance.RemovePin(pin);
                CompanionsPlugin.Log.LogInfo($"[Minimap] Removed companion tombstone pin \"{pin.m_name}\" (tombstone is gone or empty)");
            }
        }

        // Fallback: remove the companion's death pin by name when the tombstone is gone (destroyed or already emptied).
        private static void RemoveDeathPin(string companionName)
        {
            if (Minimap.instance == null) return;
            string expectedGravePin = companionName + " " + ModLocalization.Loc("hc_minimap_grave");
            var pins = _pinsField?.GetValue(Minimap.instance) as List<Minimap.PinData>;
            if (pins == null) return;
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                var pin = pins[i];
                // Only the first pin with an exactly matching name is removed, so a second grave
                // of the same companion keeps its pin.
                if (pin.m_type == Minimap.PinType.Death && pin.m_name == expectedGravePin)
                {
                    Minimap.instance.RemovePin(pin);
                    return;
                }
            }
        }
        // === END RENVOLOR-CompanionRespawn ===

        private void OnDestroy()
        {
            if (_isHolding) CancelHold();
        }
    }
}
