/*
 * Reads a companion's learned skill levels from a text on its network object when the component
 * wakes, and writes the dictionary back out in the same "type:level;" form.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Companions
{
    /// <summary>The skills a companion has learned, kept on its ZDO as "skill:level;...".</summary>
    public class CompanionSkills : MonoBehaviour
    {
        /// <summary>
        /// A stable hash, so every machine looks up the same ZDO key.
        /// </summary>
        public static readonly int SkillsHash = "HC_Skills".GetStableHashCode();
        private readonly Dictionary<Skills.SkillType, float> _levels = new Dictionary<Skills.SkillType, float>();

        private void Awake()
        {
            // Without a ZNetView or ZDO the text is empty and no skills are loaded.
            string s = GetComponent<ZNetView>()?.GetZDO()?.GetString(SkillsHash, "") ?? "";
            foreach (string part in s.Split(';'))
            {
                string[] kv = part.Split(':');
                // Malformed parts are skipped, including the empty part after the final ';', and a
                // later duplicate type overwrites an earlier one. Example: "3:12.5;5:7;" gives two
                // entries.
                if (kv.Length == 2 && int.TryParse(kv[0], out int type) && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float level))
                    _levels[(Skills.SkillType)type] = level;
            }
        }

        public string SerializeSkills()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<Skills.SkillType, float> kv in _levels)
                sb.Append((int)kv.Key).Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append(';');
            return sb.ToString();
        }
    }
}
