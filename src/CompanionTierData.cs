namespace Companions
{
    /// <summary>What a kind of companion of the other version is built from.</summary>
    public class CompanionTierData
    {
        /// <summary>The base companion.</summary>
        public static readonly CompanionTierData Companion = new CompanionTierData { PrefabName = "HC_Companion" };
        /// <summary>Weight a companion carries before it counts as full.</summary>
        public const float MaxCarryWeight = 300f;

        public string PrefabName;
    }
}
