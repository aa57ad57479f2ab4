using Steamworks;

namespace Syretec.Achievements
{
    /// <summary>
    /// Steamworks-backed <see cref="IAchievementPlatform"/>. Returns safe defaults (false) when
    /// Steam isn't initialized, so callers exercise the same code path without tripping
    /// Steamworks' own runtime guards.
    /// </summary>
    public sealed class SteamAchievementPlatform : IAchievementPlatform
    {
        public bool TryGetUnlocked(AchievementId id, out bool unlocked)
        {
            unlocked = false;
            // The out value is preset to false, so it is defined even when the Initialized guard
            // short-circuits.
            return SteamManager.Initialized && SteamUserStats.GetAchievement(id.ToString(), out unlocked);
        }

        public bool Unlock(AchievementId id) => SteamManager.Initialized && SteamUserStats.SetAchievement(id.ToString());

        public bool TryGetStat(AchievementStatId id, out int value)
        {
            value = 0;
            return SteamManager.Initialized && SteamUserStats.GetStat(id.ToString(), out value);
        }

        public bool SetStat(AchievementStatId id, int value) => SteamManager.Initialized && SteamUserStats.SetStat(id.ToString(), value);

        /// <summary>
        /// StoreStats pushes every pending achievement and stat change at once; it is called only
        /// after something changed.
        /// </summary>
        public bool Commit() => SteamManager.Initialized && SteamUserStats.StoreStats();
    }
}
