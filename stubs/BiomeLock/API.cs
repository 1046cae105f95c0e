// Stand-in for the API of the optional BiomeLock mod, which is not installed here: no biome is
// restricted.
namespace BiomeLock.API
{
    public static class BiomeLockAPI
    {
        public static class API
        {
            public static bool IsRestricted() => false;
        }
    }
}
