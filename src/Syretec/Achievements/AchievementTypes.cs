/*
 * Declares achievement and stat ids and a platform interface to read and write them; Unlock,
 * SetStat and Commit each return a success flag, and reads use the Try pattern with an out value.
 */
namespace Syretec.Achievements
{
    public enum AchievementId
    {
        FirstQuestWon,
        FirstQuestFailed,
        EscapedLionsLabyrinth,
        RolledNat20,
        Rolled20Nat20s,
        FledCombat,
        SurprisedByMimic,
        PartyWiped,
    }

    public enum AchievementStatId
    {
        Nat20Count,
    }

    public interface IAchievementPlatform
    {
        bool TryGetUnlocked(AchievementId id, out bool unlocked);
        bool Unlock(AchievementId id);
        bool TryGetStat(AchievementStatId id, out int value);
        bool SetStat(AchievementStatId id, int value);
        bool Commit();
    }
}
