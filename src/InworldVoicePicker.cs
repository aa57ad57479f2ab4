using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A voice for a player who has none. People who see the same character must hear the same
/// voice, hence a deterministic function of our own data, identical on every client.
/// </summary>
public static class InworldVoicePicker
{
  /// <summary>The English languages a picked voice may be bound to.</summary>
  private static readonly InworldVoiceLanguage[] English =
  {
    InworldVoiceLanguage.EnUS,
    InworldVoiceLanguage.EnGB,
    InworldVoiceLanguage.EnAU,
    InworldVoiceLanguage.EnIN,
    InworldVoiceLanguage.EnNG,
    InworldVoiceLanguage.EnPH,
    InworldVoiceLanguage.EnSG
  };

  public static InworldVoice Pick(string characterId, InworldVoiceGender gender, InworldVoiceAge age, ICollection<InworldVoice> inUse = null)
  {
    // Throws if Defaults has no voice set; the narrator is left out of the pool.
    InworldVoice narrator = InworldVoiceSettings.Defaults.InworldVoiceId.Value;

    // Only English interactive-media voices with a known gender, never the narrator's.
    List<(InworldVoice v, int score)> scored = Enum.GetValues(typeof(InworldVoice)).Cast<InworldVoice>()
        .Where(v => v != narrator && InworldVoiceBans.IsBanned(v) == false)
        .Where(v => InworldVoiceCatalog.HasCategory(v, InworldVoiceCategory.InteractiveMedia))
        .Where(v => InworldVoiceCatalog.GetGender(v) != InworldVoiceGender.Unknown)
        .Where(v => English.Contains(InworldVoiceCatalog.GetLanguage(v)))
        .Where(v => gender == InworldVoiceGender.Unknown || InworldVoiceCatalog.GetGender(v) == gender)
        .Select(v => (v, score: InworldVoiceLanguageResolver.AgeScore(age, InworldVoiceCatalog.GetAge(v))))
        .ToList();

    // Prefer voices nobody holds; share one only when every fit is already in use.
    if (inUse != null && scored.Any(c => inUse.Contains(c.v) == false))
    {
      // Runs only when at least one fit is free, so the list never empties here.
      scored.RemoveAll(c => inUse.Contains(c.v));
    }

    // Margin 0 draws among the best age matches only, keyed by character id. An empty pool, as
    // when nothing matches the gender, makes this throw.
    return InworldVoiceLanguageResolver.SpreadOverCloseFits(scored, 0, characterId);
  }
}
