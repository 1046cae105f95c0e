using UnityEngine;

namespace Companions
{
    /// <summary>
    /// The smelting job (action mode 5, the first free number: the mode numbers of the other
    /// version's smelting are not in these files): feeds the smelters nearby with the ore and fuel
    /// in its bag.
    /// </summary>
    public class SmeltController : MonoBehaviour
    {
        private const int SmeltMode = 5;
        private CompanionAI _ai;
        private ZNetView _nview;
        private Smelter _smelter;

        public bool IsActive => _smelter != null;

        private void Awake()
        {
            _ai = GetComponent<CompanionAI>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            Humanoid h = GetComponent<Humanoid>();
            if (_ai == null || h == null || zdo == null || !_nview.IsOwner() || zdo.GetInt(CompanionSetup.ActionModeHash, 0) != SmeltMode
                || _ai.IsInCombat || CompanionRest.RENVOLOR_ShouldPauseWork(this)) { _smelter = null; return; }
            if (_smelter == null)
            {
                foreach (Smelter s in Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
                    if (Vector3.Distance(s.transform.position, transform.position) < 30f && Feed(s, h, true)) { _smelter = s; break; }
                if (_smelter == null) return;
            }
            if (!_ai.RENVOLOR_Go(Time.deltaTime, _smelter.transform.position, 2f, false, "Smelt")) return;
            Feed(_smelter, h, false);
            _smelter = null;
        }

        /// <summary>
        /// Uses the smelter's switches for what it carries (ore, fuel), which take the items from its
        /// bag as they do from a player's; with <paramref name="test"/> it only says whether it has any.
        /// </summary>
        private static bool Feed(Smelter s, Humanoid h, bool test)
        {
            bool ore = false, fuel = false;
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
            {
                fuel |= s.m_fuelItem != null && it.m_shared.m_name == s.m_fuelItem.m_itemData.m_shared.m_name;
                ore |= s.m_conversion.Exists(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == it.m_shared.m_name);
            }
            if (test || !(ore || fuel)) return ore || fuel;
            if (ore) s.m_addOreSwitch?.Interact(h, false, false);
            if (fuel) s.m_addWoodSwitch?.Interact(h, false, false);
            return true;
        }
    }
}
