namespace Syretec.Achievements
{
    /// <summary>
    /// Maps a lifetime stat threshold onto an achievement (see
    /// <see cref="AchievementService.IncrementStat"/>).
    /// </summary>
    public static class AchievementCatalog
    {
        /// <summary>
        /// Each row pairs a stat threshold with an achievement; several rows may share a stat, and
        /// each is checked on every increment.
        /// </summary>
        public static readonly (AchievementStatId stat, int threshold, AchievementId achievement)[] StatUnlocks =
        {
            (AchievementStatId.Nat20Count, 1, AchievementId.RolledNat20),
            (AchievementStatId.Nat20Count, 20, AchievementId.Rolled20Nat20s),
        };
    }
}
