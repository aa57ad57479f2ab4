using System.Collections.Generic;

public static partial class InworldVoiceLanguageResolver
{
  /// <summary>
  /// How close <paramref name="candidate"/> comes to the requested voice: one point for each
  /// description word the two share, plus the age score (2 for the same age, 1 for the next one).
  /// Runs under the cache lock, as Choose does, so the word cache is safe to use.
  /// </summary>
  private static int Score(InworldVoice candidate, HashSet<string> wanted, InworldVoiceAge age)
  {
    int score = 0;
    if (wanted != null && wanted.Count > 0)
    {
      foreach (string word in Words(candidate))
      {
        if (wanted.Contains(word)) score++;
      }
    }
    return score + AgeScore(age, InworldVoiceCatalog.GetAge(candidate));
  }
}
