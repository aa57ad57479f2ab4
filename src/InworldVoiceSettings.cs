/*
 * Holds one character's voice settings, where each null field falls back to the same field of the
 * shared Defaults instance. The Resolved properties apply that fallback, and TryResolveVoiceFor
 * hands the resolved voice to the language resolver.
 */
using System;
using Syretec;

[Serializable]
public class InworldVoiceSettings
{
  public const float MinSpeakingRate = 0.5f;
  public const float MaxSpeakingRate = 1.5f;
  public const float MinTemperature = 0f;
  public const float MaxTemperature = 2f;

  public InworldVoice? InworldVoiceId;
  public float? PlaybackPitch;
  public float? SpeakingRate;
  public float? Temperature;

  public InworldVoice ResolvedVoice => InworldVoiceId ?? Defaults.InworldVoiceId.Value;

  public string ResolvedVoiceId => InworldVoiceCatalog.GetVoiceId(ResolvedVoice);

  public float ResolvedPlaybackPitch => PlaybackPitch ?? Defaults.PlaybackPitch.Value;

  public float ResolvedSpeakingRate => SpeakingRate ?? Defaults.SpeakingRate.Value;

  public float ResolvedTemperature => Temperature ?? Defaults.Temperature.Value;

  public bool TryResolveVoiceFor(LanguageCode language, out string voiceId, out string languageTag)
  {
    // English gives true with the voice unchanged and a null language tag.
    bool resolved = InworldVoiceLanguageResolver.TryResolve(InworldVoiceId ?? Defaults.InworldVoiceId.Value, language, out InworldVoice voice, out languageTag);
    // When no voice speaks the language, voiceId is null and the method returns false.
    voiceId = resolved ? InworldVoiceCatalog.GetVoiceId(voice) : null;
    return resolved;
  }

  /// <summary>
  /// Every field here is set, so the Value reads above succeed while no field of Defaults is set
  /// back to null.
  /// </summary>
  public static readonly InworldVoiceSettings Defaults = new InworldVoiceSettings
  {
    InworldVoiceId = InworldVoice.Hades,
    PlaybackPitch = 1f,
    SpeakingRate = 1.15f,
    Temperature = 1.1f
  };
}
