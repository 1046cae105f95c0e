using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>The fishing job (action mode 9): remembers the bait each companion last cast with.</summary>
    public class FishController : MonoBehaviour
    {
        private static readonly Dictionary<int, string> s_lastBait = new Dictionary<int, string>();
        private ZNetView _nview;

        /// <summary>Fishing while a float of its own is out.</summary>
        public bool IsActive => _nview != null && _nview.GetZDO() != null && _nview.GetZDO().GetInt(CompanionSetup.ActionModeHash, 0) == 9
            && RENVOLOR_FishingFloat.Of(GetComponent<Character>()) != null;

        private void Awake() => _nview = GetComponent<ZNetView>();

        /// <summary>The bait (item prefab name) the companion last had ready, or null.</summary>
        public static string LastBait(Character owner) => owner != null && s_lastBait.TryGetValue(owner.GetInstanceID(), out string b) ? b : null;

        private void Update()
        {
            Humanoid h = GetComponent<Humanoid>();
            ItemDrop.ItemData bait = h != null ? h.GetAmmoItem() : null;
            if (bait != null && bait.m_dropPrefab != null) s_lastBait[h.GetInstanceID()] = bait.m_dropPrefab.name;
        }
    }
}
