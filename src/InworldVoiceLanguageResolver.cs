using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;

/// <summary>
/// Keeps a character's performance when its language changes. When no fit exists the caller
/// is told so, and can fall back to the bound voice rather than play nothing.
/// </summary>
public static partial class InworldVoiceLanguageResolver
{
  /// <summary>The recast for Hades, who is the default voice.</summary>
  private const InworldVoice Narrator = InworldVoice.Hades;

  /// <summary>A fit may trail the best one by this much and still contend for it.</summary>
  private const int SpreadMargin = 1;

  /// <summary>
  /// The voice to speak <paramref name="requested"/> in, or false only when none exists.
  /// <paramref name="languageTag"/> is null for English and when no voice exists.
  /// </summary>
  public static bool TryResolve(InworldVoice requested, LanguageCode language, out InworldVoice voice, out string languageTag)
  {
    // Defaults for English and for the no-voice case: the requested voice with no language tag, as
    // the summary promises.
    voice = requested;
    languageTag = null;
    if (language == LanguageCode.En) return true;

    InworldVoice? resolved;
    // Choose runs under the lock, so two threads asking for the same pair cannot compute and store
    // different answers; a null result is cached too, so a miss is not searched again.
    lock (CacheLock)
    {
      if (Cache.TryGetValue((requested, language), out resolved) == false)
      {
        resolved = Choose(requested, language);
        Cache[(requested, language)] = resolved;
      }
    }

    if (resolved == null) return false;

    voice = resolved.Value;
    // The tag follows the chosen voice's own language when it is accepted, else the first accepted
    // one it speaks.
    languageTag = InworldVoiceCatalog.GetLanguageCode(LanguageSpokenBy(voice, LanguagesFor(language)));
    return true;
  }

  private static InworldVoice? Choose(InworldVoice requested, LanguageCode language)
  {
    // An empty list means English or an unlisted language, which has no recast.
    IReadOnlyList<InworldVoiceLanguage> accepted = LanguagesFor(language);
    if (accepted.Count == 0) return null;

    // Keep the performance when the requested voice already speaks the language.
    if (InworldVoiceCatalog.SpeaksAnyLanguage(requested, accepted)) return requested;

    // The narrator's recast is fixed, not a search.
    if (Recast.TryGetValue(requested, out Dictionary<LanguageCode, InworldVoice> recasts) && recasts.TryGetValue(language, out InworldVoice exact))
      return exact;

    // A requested voice of gender Unknown matches candidates of any gender.
    InworldVoiceGender gender = InworldVoiceCatalog.GetGender(requested);

    List<InworldVoice> pool = Enum.GetValues(typeof(InworldVoice)).Cast<InworldVoice>()
        .Where(v => v != requested && InworldVoiceBans.IsBanned(v) == false && InworldVoiceCatalog.SpeaksAnyLanguage(v, accepted) && (gender == InworldVoiceGender.Unknown || InworldVoiceCatalog.GetGender(v) == gender))
        .ToList();

    // Prefer voices bound to one of the accepted languages over ones that merely speak it.
    List<InworldVoice> native = pool.Where(v => accepted.Contains(InworldVoiceCatalog.GetLanguage(v))).ToList();
    // Falls back to every speaker of the language only when no native voice is left.
    List<InworldVoice> fits = native.Count > 0 ? native : pool;

    // Another character is never given the narrator's recast while one other fit remains, so it
    // still sounds distinct from the narrator.
    if (fits.Count > 1 && Recast[Narrator].TryGetValue(language, out InworldVoice narratorsRecast))
      fits.Remove(narratorsRecast);

    if (fits.Count == 0) return null;

    // Scoring compares the requested voice's description words and age against each fit.
    HashSet<string> wanted = Words(requested);
    InworldVoiceAge age = InworldVoiceCatalog.GetAge(requested);
    List<(InworldVoice v, int score)> scored = fits.Select(v => (v, Score(v, wanted, age))).ToList();

    // Keyed by the requested voice's id, so every client makes the same draw for the same voice.
    return SpreadOverCloseFits(scored, SpreadMargin, InworldVoiceCatalog.GetVoiceId(requested));
  }

  /// <summary>
  /// The voice named by <paramref name="spreadKey"/>, drawn from the candidates scoring within
  /// <paramref name="margin"/> of the best one. Shared with the player picker.
  /// </summary>
  internal static InworldVoice SpreadOverCloseFits(IReadOnlyList<(InworldVoice v, int score)> scored, int margin, string spreadKey)
  {
    // Throws on an empty list; callers must pass at least one candidate.
    int best = scored.Max(c => c.score);
    // With margin 1 and a best score of 5, fits scoring 4 or 5 contend; margin 0 keeps only ties
    // at the best score.
    List<InworldVoice> fits = scored.Where(c => c.score >= best - margin).Select(c => c.v).ToList();
    // The hash is taken modulo the count as unsigned, so the index is never negative.
    return fits[(int)(StableHash(spreadKey) % (uint)fits.Count)];
  }

  /// <summary>
  /// The Inworld languages accepted for a game language; none for English or an unlisted one.
  /// </summary>
  private static IReadOnlyList<InworldVoiceLanguage> LanguagesFor(LanguageCode language)
  {
    // Spanish accepts both Spain and Mexico voices; every other case has one.
    switch (language)
    {
      case LanguageCode.De: return new[] { InworldVoiceLanguage.DeDE };
      case LanguageCode.Es: return new[] { InworldVoiceLanguage.EsES, InworldVoiceLanguage.EsMX };
      case LanguageCode.Fr: return new[] { InworldVoiceLanguage.FrFR };
      case LanguageCode.It: return new[] { InworldVoiceLanguage.ItIT };
      case LanguageCode.Ja: return new[] { InworldVoiceLanguage.JaJP };
      case LanguageCode.Ko: return new[] { InworldVoiceLanguage.KoKR };
      case LanguageCode.Pl: return new[] { InworldVoiceLanguage.PlPL };
      case LanguageCode.PtBr: return new[] { InworldVoiceLanguage.PtBR };
      case LanguageCode.Ru: return new[] { InworldVoiceLanguage.RuRU };
      case LanguageCode.ZhCn: return new[] { InworldVoiceLanguage.ZhCN };
    }

    return Array.Empty<InworldVoiceLanguage>();
  }

  private static InworldVoiceLanguage LanguageSpokenBy(InworldVoice voice, IReadOnlyList<InworldVoiceLanguage> accepted)
  {
    InworldVoiceLanguage own = InworldVoiceCatalog.GetLanguage(voice);
    if (accepted.Contains(own)) return own;

    // Yields the enum's default value when the voice speaks none of the accepted languages.
    return accepted.FirstOrDefault(l => InworldVoiceCatalog.SpeaksLanguage(voice, l));
  }

  internal static int AgeScore(InworldVoiceAge wanted, InworldVoiceAge candidate)
  {
    // An unknown age on either side neither helps nor hurts.
    if (wanted == InworldVoiceAge.Unknown || candidate == InworldVoiceAge.Unknown) return 0;

    // Assumes age enum values are ordered so adjacent values are adjacent ages: an exact match
    // scores 2, one step 1, further 0.
    int distance = Math.Abs((int)wanted - (int)candidate);
    return distance == 0 ? 2 : distance == 1 ? 1 : 0;
  }

  /// <summary>The words of the voice's description and tags, less short and stop words.</summary>
  private static HashSet<string> Words(InworldVoice voice)
  {
    // The word cache is read and written only from Choose, inside the lock.
    if (WordCache.TryGetValue(voice, out HashSet<string> cached)) return cached;

    string text = (InworldVoiceCatalog.GetDescription(voice) + " " + string.Join(" ", InworldVoiceCatalog.GetTags(voice))).ToLowerInvariant();
    var words = new HashSet<string>(StringComparer.Ordinal);
    foreach (string word in text.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries))
    {
      // Words of two letters or fewer are dropped before the stop-word check.
      if (word.Length <= 2 || StopWords.Contains(word)) continue;
      words.Add(word);
    }

    WordCache[voice] = words;
    return words;
  }

  /// <summary>
  /// FNV-1a over UTF-16 chars; unlike string.GetHashCode it does not vary between runs or
  /// processes, which cross-client determinism requires.
  /// </summary>
  private static uint StableHash(string value)
  {
    // The multiply is meant to wrap at 32 bits.
    unchecked
    {
      uint hash = 2166136261;
      foreach (char c in value) hash = (hash ^ c) * 16777619;
      return hash;
    }
  }

  /// <summary>Inworld's recasts: the same character in each tongue.</summary>
  private static readonly Dictionary<InworldVoice, Dictionary<LanguageCode, InworldVoice>> Recast = new Dictionary<InworldVoice, Dictionary<LanguageCode, InworldVoice>>
  {
    { InworldVoice.Hades, new Dictionary<LanguageCode, InworldVoice>
      {
        { LanguageCode.De, InworldVoice.Matthias },
        { LanguageCode.Es, InworldVoice.Rafael },
        { LanguageCode.Fr, InworldVoice.Alain },
        { LanguageCode.It, InworldVoice.Gianni },
        { LanguageCode.Ja, InworldVoice.Haruto },
        { LanguageCode.Ko, InworldVoice.Seojun },
        { LanguageCode.Pl, InworldVoice.Wojciech },
        { LanguageCode.PtBr, InworldVoice.Heitor },
        { LanguageCode.Ru, InworldVoice.Dmitry },
        { LanguageCode.ZhCn, InworldVoice.Yichen }
      }}
  };

  /// <summary>
  /// Description words which say nothing about who the voice is: its coverage ("Business",
  /// "Education"), its delivery ("Adult", "Old"), the tongue it is bound to, and the filler
  /// every description shares ("ideal", "perfect", "delivered").
  /// </summary>
  private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.Ordinal)
  {
    "and", "the", "with", "for", "that", "its", "voice", "voices", "male", "female", "man", "woman",
    "speaking", "speaks", "speaker", "ideal", "perfect", "great", "think", "like", "delivered", "quality", "tone", "pace",
    "adult", "young", "old", "aged", "middle", "american", "british", "english", "german",
    "castilian", "spanish", "mexican", "latin", "french", "italian", "japanese",
    "korean", "polish", "portuguese", "brazilian", "european", "russian", "chinese", "mandarin",
    "business", "education", "training", "customer", "support", "enterprise", "interactive", "media",
    "narration", "companion", "companions", "general", "purpose", "assistant", "learning"
  };

  /// <summary>
  /// The key pairs voice and game language; a null value records that no voice exists.
  /// </summary>
  private static readonly Dictionary<(InworldVoice, LanguageCode), InworldVoice?> Cache = new Dictionary<(InworldVoice, LanguageCode), InworldVoice?>();
  private static readonly Dictionary<InworldVoice, HashSet<string>> WordCache = new Dictionary<InworldVoice, HashSet<string>>();
  private static readonly object CacheLock = new object();
  private static readonly char[] WordSeparators = " ,.;:!?'\"()&/-—".ToCharArray();
}
