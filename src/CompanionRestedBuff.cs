using UnityEngine;

namespace Companions
{
    /// <summary>Whether a companion is rested, and the effect that shows it.</summary>
    public class CompanionRestedBuff : MonoBehaviour
    {
        public StatusEffect DisplaySE => GetComponent<Character>()?.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
        public bool IsRested => DisplaySE != null;
    }
}
