using Syretec;

/// <summary>
/// Maps a single skill-check / attempt outcome to the dice-roll result SFX
/// (success vs failure).
/// </summary>
public static class SkillCheckResultSound
{
    public static SoundEffectCommon For(bool success)
    {
        return success
            ? SoundEffectCommon.Object_Launcher_Dice_Individual_Skill_Check_Success
            : SoundEffectCommon.Object_Launcher_Dice_Individual_Skill_Check_Failure;
    }

    public static void Play(bool success)
    {
        if (SoundEffectManager.Instance == null)
        {
            return;
        }

        SoundEffectManager.Instance.PlaySound(
            For(success).ToSoundEffectKey(),
            success ? 1f : 0.5f);
    }
}
