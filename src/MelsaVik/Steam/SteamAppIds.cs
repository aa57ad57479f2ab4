/*
 * Holds the app IDs of the builds and picks which one to restart into.
 */
namespace MelsaVik.Steam
{
    public static class SteamAppIds
    {
        public const uint Main = 1000001u;
        public const uint Playtest = 1000002u;
        public const uint Demo = 1000003u;

        public static uint ResolveRestartTarget(uint runtimeAppId, bool isDemo)
        {
            if (isDemo)
            {
                return Demo;
            }

            // Any runtime ID other than Playtest, unknown ones included, falls back to Main.
            return runtimeAppId == Playtest ? Playtest : Main;
        }
    }
}
