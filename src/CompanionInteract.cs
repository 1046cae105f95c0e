namespace Companions
{
    /// <summary>Who may give a companion of the other version orders.</summary>
    internal static class CompanionInteract
    {
        /// <summary>Whether the player (id as text) owns the companion; one with no owner recorded is anyone's.</summary>
        internal static bool IsOwned(CompanionSetup companion, string playerId)
        {
            string owner = RENVOLOR_Owner.Id(companion);
            return owner != null && (owner.Length == 0 || owner == playerId);
        }
    }
}
