// Stand-in for the game's platform layer (Splatform): the local user's platform id.
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public PlatformUserID(string userID) { m_userID = userID; }
        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public override string ToString() => m_userID ?? "";
    }

    /// <summary>
    /// Every run gets this fixed id here, not the signed-in account's id.
    /// </summary>
    public class LocalUser { public PlatformUserID PlatformUserID = new PlatformUserID("Steam_1"); }
    public class DistributionPlatform { public LocalUser LocalUser = new LocalUser(); }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}
