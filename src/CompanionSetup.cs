using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// A companion of the other version: its settings, kept on its ZDO so they travel with it
    /// (follow, action mode, home, stance, owner, name), the list of all companions loaded, and its
    /// death, which leaves a grave it can come back from.
    /// </summary>
    public partial class CompanionSetup : MonoBehaviour
    {
        public static readonly int NameHash = "HC_Name".GetStableHashCode();
        public static readonly int OwnerHash = "HC_Owner".GetStableHashCode();
        public static readonly int AppearanceHash = "HC_Appearance".GetStableHashCode();
        public static readonly int ActionModeHash = "HC_ActionMode".GetStableHashCode();
        public static readonly int ActionModeSchemaHash = "HC_ActionModeSchema".GetStableHashCode();
        public static readonly int FollowHash = "HC_Follow".GetStableHashCode();
        public static readonly int StayHomeHash = "HC_StayHome".GetStableHashCode();
        public static readonly int AutoPickupHash = "HC_AutoPickup".GetStableHashCode();
        public static readonly int WanderHash = "HC_Wander".GetStableHashCode();
        public static readonly int IsCommandableHash = "HC_IsCommandable".GetStableHashCode();
        public static readonly int FormationSlotHash = "HC_FormationSlot".GetStableHashCode();
        public static readonly int CombatStanceHash = "HC_CombatStance".GetStableHashCode();
        public static readonly int HomePosHash = "HC_HomePos".GetStableHashCode();
        public static readonly int HomePosSetHash = "HC_HomePosSet".GetStableHashCode();
        public static readonly int HasHomeBedHash = "HC_HasHomeBed".GetStableHashCode();
        public static readonly int HomeBedPosHash = "HC_HomeBedPos".GetStableHashCode();
        /// <summary>On a companion: the grave it still has items in; on a grave: the grave's own id.</summary>
        public static readonly int TombstoneIdHash = "HC_TombstoneId".GetStableHashCode();
        public static readonly int TombInvWidthHash = "HC_TombInvWidth".GetStableHashCode();
        public static readonly int TombInvHeightHash = "HC_TombInvHeight".GetStableHashCode();
        /// <summary>The action mode that stands for plain following (no job).</summary>
        public const int ModeFollow = (int)Mode.None;

        private static readonly List<CompanionSetup> s_all = new List<CompanionSetup>();
        /// <summary>Every companion of this version that is loaded.</summary>
        public static IReadOnlyList<CompanionSetup> AllCompanions => s_all;

        private ZNetView _nview;
        /// <summary>While set, the automatic weapon pick leaves the hands as a job put them.</summary>
        public bool SuppressAutoEquip;

        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _renvolorAwakeTime = Time.time;
            s_all.Add(this);
            Character ch = GetComponent<Character>();
            if (ch != null) ch.m_onDeath += OnDeath;
        }

        private void Start() => RestoreFollowTarget();

        private void OnDestroy() => s_all.Remove(this);

        public bool GetFollow() => Zdo == null || Zdo.GetBool(FollowHash, true);

        /// <summary>Stores the follow flag and points the AI at the owner, or stops following.</summary>
        public void SetFollow(bool follow)
        {
            ZDO zdo = Zdo;
            if (zdo == null) return;
            zdo.Set(FollowHash, follow);
            RestoreFollowTarget();
        }

        /// <summary>
        /// Hands the companion back to the follow loop for an action mode: it follows its owner when
        /// follow is on and the mode keeps following (no job, or a job that keeps it), and stays put
        /// otherwise. With <paramref name="store"/> the mode is written as its action mode too.
        /// </summary>
        public void ApplyFollowMode(int mode, bool store)
        {
            ZDO zdo = Zdo;
            if (store && zdo != null && zdo.GetInt(ActionModeHash, 0) != mode) zdo.Set(ActionModeHash, mode);
            CompanionAI ai = GetComponent<CompanionAI>();
            if (ai == null) return;
            bool stayHome = zdo != null && zdo.GetBool(StayHomeHash, false) && HasHomePosition();
            bool follow = GetFollow() && !stayHome && (mode == ModeFollow || RENVOLOR_JobRules.KeepsFollow(mode));
            ai.SetFollowTarget(follow ? RENVOLOR_Owner.Go(this) : null);
        }

        /// <summary>Points the AI at the owner, or stops following, by the stored action mode.</summary>
        internal void RestoreFollowTarget() => ApplyFollowMode(Zdo != null ? Zdo.GetInt(ActionModeHash, 0) : 0, false);

        public bool HasHomePosition() => Zdo != null && Zdo.GetBool(HomePosSetHash, false);
        public Vector3 GetHomePosition() => Zdo != null ? Zdo.GetVec3(HomePosHash, transform.position) : transform.position;
        public bool GetWander() => Zdo != null && Zdo.GetBool(WanderHash, false);

        /// <summary>Only a humanoid companion wears gear (and so sits down like one).</summary>
        public bool CanWearArmor() => GetComponent<Humanoid>() != null;

        public void ApplyAppearance(CompanionAppearance appearance)
        {
            if (appearance == null) return;
            Zdo?.Set(AppearanceHash, appearance.Serialize());
            VisEquipment vis = GetComponent<VisEquipment>();
            if (vis != null) appearance.ApplyTo(vis);
        }

        /// <summary>Gear that is no longer in the bag is taken off; then the best weapon is taken up.</summary>
        public void SyncEquipmentToInventory()
        {
            Humanoid h = GetComponent<Humanoid>();
            Inventory inv = h != null ? h.GetInventory() : null;
            if (inv == null) return;
            foreach (ItemDrop.ItemData it in new[] { h.m_rightItem, h.m_leftItem, h.m_chestItem, h.m_legItem, h.m_helmetItem, h.m_shoulderItem, h.m_utilityItem, h.m_ammoItem })
                if (it != null && !inv.ContainsItem(it)) h.UnequipItem(it, false);
            if (!SuppressAutoEquip) AutoEquipBest();
        }

        /// <summary>
        /// Takes up the best weapon in the bag: the balanced stance's choice against the current
        /// target when it makes one, else the strongest melee weapon, with a shield beside a
        /// one-handed one.
        /// </summary>
        private void AutoEquipBest()
        {
            Humanoid h = GetComponent<Humanoid>();
            if (h == null || SuppressAutoEquip || TorchOpener.IsActive(h) || !WeaponLogic.BalancedPrefix(h)) return;
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
            {
                ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
                if ((t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                    && (!it.m_shared.m_useDurability || it.m_durability > 0f)
                    && (best == null || WeaponLogic.Score(it, null) > WeaponLogic.Score(best, null)))
                    best = it;
            }
            if (best != null && !h.IsItemEquiped(best)) h.EquipItem(best, true);
            ItemDrop.ItemData shield = ShieldLogic.SelectShield(h, h);
            if (shield != null) h.EquipItem(shield, true);
        }

        /// <summary>The companion is being removed for good: it leaves the roster and its guard.</summary>
        public void PrepareForDespawn()
        {
            _renvolorDespawning = true;
            RENVOLOR_Roster.Forget(this);
        }
    }
}
