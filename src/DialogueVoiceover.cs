/*
 * Plays one voice clip at a time through the sound effect manager, and only while the locale is
 * English. Each Play stops the previous clip first and returns how long the new one will last at
 * its pitch, or 0 when nothing plays.
 */
using UnityEngine;

public static class DialogueVoiceover
{
  private static AudioSource current;

  public static bool CanVoice(ScriptedLine line, string tongueId)
  {
    // Only key-based lines with no raw text qualify; they also need no parameters and no tongueId.
    if (!DialogueVoiceover.IsVoicedLocale || line == null || !string.IsNullOrEmpty(line.RawText) || string.IsNullOrEmpty(line.Key))
      return false;
    string[] paramArray = line.Params;
    return (paramArray == null || paramArray.Length == 0) && string.IsNullOrEmpty(tongueId);
  }

  public static bool IsVoicedLocale => Syretec.Localization.CurrentLocale == Syretec.LanguageCode.En;

  public static float Play(string localizationKey)
  {
    DialogueVoiceover.Stop();
    if (!DialogueVoiceover.IsVoicedLocale)
      return 0.0f;
    AudioClip clip;
    if (!DialogueVoiceClipService.Instance.TryGetClip(localizationKey, out clip))
      return 0.0f;
    if (SoundEffectManager.Instance == null)
      return 0.0f;
    float pitch = DialogueVoiceover.ResolvePitch(localizationKey);
    DialogueVoiceover.current = SoundEffectManager.Instance.PlaySound(clip, 1f, pitch);
    // Duration scales inversely with pitch: a 3 s clip at pitch 1.5 lasts 2 s.
    return clip.length / pitch;
  }

  public static void Stop()
  {
    if (DialogueVoiceover.current == null)
      return;
    DialogueVoiceover.current.Stop();
    Syretec.SyretecObjectUtil.DestroySafely(DialogueVoiceover.current.gameObject);
    DialogueVoiceover.current = null;
  }

  private static float ResolvePitch(string localizationKey)
  {
    float pitch = RoomDialogueVoiceIndex.Find(localizationKey)?.ResolvedPlaybackPitch ?? 1f;
    // A zero, negative or NaN pitch falls back to 1, which also keeps the division in Play finite.
    return !(pitch > 0.0f) ? 1f : pitch;
  }
}
