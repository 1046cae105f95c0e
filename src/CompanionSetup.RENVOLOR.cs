using System;
using UnityEngine;

namespace Companions
{
    public partial class CompanionSetup
    {
        /// <summary>The companion's permanent id, kept through deaths and recoveries.</summary>
        public static readonly int RENVOLOR_CompanionIdHash = "HC_CompanionId".GetStableHashCode();
        /// <summary>On a grave: the permanent id of the companion it brings back.</summary>
        public static readonly int RENVOLOR_TombCompanionIdHash = "HC_TombCompanionId".GetStableHashCode();
        /// <summary>On a grave: how many items went into it.</summary>
        public static readonly int RENVOLOR_TombItemsHash = "HC_TombItems".GetStableHashCode();

        internal float _renvolorAwakeTime;
        internal bool _renvolorDespawning;
        internal bool _renvolorDying;
        internal bool _renvolorStale;

        /// <summary>The permanent id, made on first use; empty without a ZDO.</summary>
        internal string RENVOLOR_EnsureCompanionId()
        {
            ZDO zdo = Zdo;
            if (zdo == null) return "";
            string id = zdo.GetString(RENVOLOR_CompanionIdHash, "");
            if (id.Length == 0) zdo.Set(RENVOLOR_CompanionIdHash, id = Guid.NewGuid().ToString("N"));
            return id;
        }

        /// <summary>
        /// Dying: the roster marks it dead and it drops its grave, which holds its bag and all it
        /// needs to come back (by the owner's hold, or by itself once the respawn delay is over).
        /// A stale copy or one being despawned leaves no grave.
        /// </summary>
        private void OnDeath()
        {
            ZDO zdo = Zdo;
            if (_renvolorDying || _renvolorStale || _renvolorDespawning || zdo == null || !_nview.IsOwner()) return;
            _renvolorDying = true;
            RENVOLOR_Roster.OnDied(this);
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
            if (prefab == null) return;
            string name = zdo.GetString(NameHash, "Companion");
            GameObject grave = Instantiate(prefab, transform.position, transform.rotation);
            ZDO tomb = grave.GetComponent<ZNetView>()?.GetZDO();
            if (tomb == null) return;
            Humanoid h = GetComponent<Humanoid>();
            Inventory inv = h != null ? h.GetInventory() : null;
            Inventory graveInv = grave.GetComponent<Container>()?.GetInventory();
            int items = 0;
            if (inv != null && graveInv != null)
            {
                h.UnequipAllItems();
                tomb.Set(TombInvWidthHash, inv.GetWidth());
                tomb.Set(TombInvHeightHash, inv.GetHeight());
                items = Manager.Transfer(inv, graveInv);
            }
            long graveId = DateTime.UtcNow.Ticks;
            tomb.Set(TombstoneIdHash, graveId);
            zdo.Set(TombstoneIdHash, graveId);
            tomb.Set(RENVOLOR_TombCompanionIdHash, RENVOLOR_EnsureCompanionId());
            tomb.Set(RENVOLOR_TombItemsHash, items);
            tomb.Set(RENVOLOR_Roster.RespawnGenHash, zdo.GetInt(RENVOLOR_Roster.GenHash, 0));
            tomb.Set(CompanionTombstoneResurrect.RespawnFollowPausedHash, zdo.GetBool(CompanionTombstoneResurrect.FollowPausedByJobHash, false));
            CompanionSkills skills = GetComponent<CompanionSkills>();
            string owner = zdo.GetString(OwnerHash, "");
            CompanionTombstoneResurrect.WriteRespawnData(tomb, Utils.GetPrefabName(gameObject), name, zdo.GetString(AppearanceHash, ""), owner,
                zdo.GetInt(ActionModeHash, 0), zdo.GetInt(ActionModeSchemaHash, 0), GetFollow(), zdo.GetBool(StayHomeHash, false),
                zdo.GetBool(AutoPickupHash, true), GetWander(), zdo.GetInt(IsCommandableHash, 1) != 0, zdo.GetInt(FormationSlotHash, -1),
                skills != null ? skills.SerializeSkills() : zdo.GetString(CompanionSkills.SkillsHash, ""), HasHomePosition(), GetHomePosition(),
                zdo.GetInt(CombatStanceHash, 0), zdo.GetBool(HasHomeBedHash, false), zdo.GetVec3(HomeBedPosHash, Vector3.zero), "");
            if (grave.GetComponent<CompanionTombstoneResurrect>() == null) grave.AddComponent<CompanionTombstoneResurrect>();
            Minimap.instance?.AddPin(grave.transform.position, Minimap.PinType.Death, name + CompanionTombstoneResurrect.RENVOLOR_GraveSuffix(), true, false);
            RENVOLOR_RespawnTracker.OnCompanionDied(tomb, owner);
            CompanionsPlugin.Log.LogInfo($"[Death] \"{name}\" died - its tombstone holds {items} item(s)");
        }
    }
}
