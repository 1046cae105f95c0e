/*
 * Runs the farming job. While the ZDO's action mode is 8 and the owner is neither fighting nor
 * paused, it finds the nearest ripe crop within 30 m of home, walks to it and picks it. What
 * counts as a crop comes from a seed-to-plant map read once from the cultivator's build pieces: an
 * item is a crop when a grown plant yields it on picking. The map is static and shared by all
 * companions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The farming job (action mode 8): knows which seed grows which plant (from the cultivator's
    /// pieces) and harvests ripe crops around home. Which seeds it keeps and plants is decided by
    /// RENVOLOR_SeedRules.
    /// </summary>
    public class FarmController : MonoBehaviour
    {
        public class SeedPlantInfo
        {
            public GameObject PlantPrefab;
            /// <summary>Planted only in cultivated ground.</summary>
            public bool NeedsCultivated;
        }

        private static Dictionary<string, SeedPlantInfo> s_map;
        /// <summary>Seed item prefab name → the plant it grows into (built once, from the cultivator).</summary>
        public static Dictionary<string, SeedPlantInfo> s_seedToPlant => s_map ??= BuildMap();

        private CompanionAI _ai;
        private ZNetView _nview;
        /// <summary>
        /// The crop being walked to; null means none, which is what IsActive reports.
        /// </summary>
        private Pickable _crop;

        public bool IsActive => _crop != null;

        private void Awake()
        {
            _ai = GetComponent<CompanionAI>();
            _nview = GetComponent<ZNetView>();
        }

        private static Dictionary<string, SeedPlantInfo> BuildMap()
        {
            var map = new Dictionary<string, SeedPlantInfo>();
            // Without ObjectDB or a cultivator the map comes back empty.
            PieceTable table = ObjectDB.instance?.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null) return map;
            foreach (GameObject p in table.m_pieces)
            {
                Piece piece = p != null ? p.GetComponent<Piece>() : null;
                // A piece counts only if it carries Plant and has a first resource, which is taken
                // as the seed; a later piece with the same seed overwrites an earlier one.
                if (piece == null || p.GetComponent<Plant>() == null || piece.m_resources.Length == 0 || piece.m_resources[0].m_resItem == null) continue;
                map[piece.m_resources[0].m_resItem.gameObject.name] = new SeedPlantInfo { PlantPrefab = p, NeedsCultivated = piece.m_cultivatedGroundOnly };
            }
            return map;
        }

        /// <summary>Whether an item is the harvest of one of the plants it grows.</summary>
        public bool IsCropItem(ItemDrop.ItemData item)
        {
            // Matching is by prefab name: the item's drop prefab against the item prefab of each
            // Pickable that a plant can grow into.
            if (item == null || item.m_dropPrefab == null) return false;
            string name = item.m_dropPrefab.name;
            foreach (SeedPlantInfo info in s_seedToPlant.Values)
            {
                Plant plant = info.PlantPrefab.GetComponent<Plant>();
                if (plant == null) continue;
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    Pickable pick = grown != null ? grown.GetComponent<Pickable>() : null;
                    if (pick != null && pick.m_itemPrefab != null && pick.m_itemPrefab.name == name) return true;
                }
            }
            return false;
        }

        private void Update()
        {
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            // Any failed condition drops the current crop, so a companion that leaves mode 8 or
            // enters combat starts a fresh search later; only the owner runs the job.
            if (_ai == null || zdo == null || !_nview.IsOwner() || zdo.GetInt(CompanionSetup.ActionModeHash, 0) != 8
                || _ai.IsInCombat || CompanionRest.RENVOLOR_ShouldPauseWork(this)) { _crop = null; return; }
            // A crop that was picked meanwhile or can no longer be picked is replaced by a new
            // search.
            if (_crop == null || !_crop.CanBePicked())
            {
                _crop = null;
                CompanionSetup s = GetComponent<CompanionSetup>();
                Vector3 home = s != null && s.HasHomePosition() ? s.GetHomePosition() : transform.position;
                // Only pickables strictly closer than 30 m to home, or to the companion when it
                // has no home, count, and each closer find lowers the bound. Example: with crops
                // at 12 m and 25 m, the 12 m one wins.
                float best = 30f;
                foreach (Pickable p in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                {
                    float d = Vector3.Distance(p.transform.position, home);
                    if (d < best && p.CanBePicked() && p.m_itemPrefab != null && p.m_itemPrefab.GetComponent<ItemDrop>() is ItemDrop drop && IsCropItem(drop.m_itemData)) { best = d; _crop = p; }
                }
                // With nothing found, it searches again on the next frame.
                if (_crop == null) return;
            }
            // RENVOLOR_Go returns true once the companion is within 1.5 m; the crop is then picked
            // and cleared, so the next frame looks for another.
            if (_ai.RENVOLOR_Go(Time.deltaTime, _crop.transform.position, 1.5f, false, "Farm"))
            {
                _crop.Interact(GetComponent<Humanoid>(), false, false);
                _crop = null;
            }
        }
    }
}
