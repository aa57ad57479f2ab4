using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Matching and normalization for localized normal-question answers. Aliases and player guesses go
/// through the same normalization: culture-independent lower-casing, and every run of non-alphanumeric
/// characters becomes a single word break.
///
/// Match rules for a guess against an alias after normalization:
/// - full-string equality always matches
/// - the alias matches when it occurs in the guess as a run of whole words, so "1" is accepted inside
///   "feet 1 apart", but not inside "014" or "1kg"
/// - an alias of at least two characters containing kana, CJK or later characters (scripts written without
///   spaces between words) matches when it is contained anywhere in the guess with its spaces removed
/// </summary>
public static class LocalizedAnswerMatcher
{
    /// <summary>Matches a raw player guess against a question's accepted aliases.</summary>
    public static bool Matches(string guess, IEnumerable<string> acceptedAnswers)
    {
        if (acceptedAnswers == null)
        {
            return false;
        }

        // Guess and aliases go through the same normalization before comparing, so case and
        // punctuation never decide a match.
        return MatchesNormalized(Normalize(guess), acceptedAnswers.Select(Normalize));
    }

    public static bool MatchesNormalized(string normalizedGuess, IEnumerable<string> normalizedAliases)
    {
        if (string.IsNullOrEmpty(normalizedGuess) || normalizedAliases == null)
        {
            return false;
        }

        // The spaces inserted by normalization are stripped here for the spaceless-script check.
        // Example: a guess written with punctuation between kana still contains the alias.
        string compactGuess = normalizedGuess.Replace(" ", string.Empty);
        foreach (string alias in normalizedAliases)
        {
            if (string.IsNullOrEmpty(alias))
            {
                continue;
            }

            if (normalizedGuess == alias)
            {
                return true;
            }

            if (ContainsWholeWordRun(normalizedGuess, alias))
            {
                return true;
            }

            // No word separators to honour in these scripts, so containment in the space-stripped guess
            // is the check.
            if (alias.Length >= 2 && IsSpacelessScript(alias) && compactGuess.Contains(alias.Replace(" ", string.Empty)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether any normalized fragment occurs anywhere in the text, regardless of word boundaries.
    /// </summary>
    public static bool ContainsFragment(string text, IEnumerable<string> fragments)
    {
        if (fragments == null)
        {
            return false;
        }

        return ContainsFragmentNormalized(Normalize(text), fragments.Select(Normalize));
    }

    public static bool ContainsFragmentNormalized(string normalizedText, IEnumerable<string> normalizedFragments)
    {
        if (string.IsNullOrEmpty(normalizedText) || normalizedFragments == null)
        {
            return false;
        }

        foreach (string fragment in normalizedFragments)
        {
            // Plain substring test with no word boundaries, so "cat" is found in "concatenate".
            if (!string.IsNullOrEmpty(fragment) && normalizedText.Contains(fragment))
            {
                return true;
            }
        }

        return false;
    }

    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        StringBuilder builder = new StringBuilder(text.Length);
        bool pendingWordBreak = false;

        foreach (char raw in text)
        {
            char c = ToLower(raw);
            if (char.IsLetterOrDigit(c))
            {
                // A separator before the first letter or digit, or after the last, adds nothing.
                // Leading and trailing punctuation therefore leave no spaces behind. Example: "
                // Hi,  there! " becomes "hi there".
                if (pendingWordBreak && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                pendingWordBreak = false;
                builder.Append(c);
            }
            else
            {
                pendingWordBreak = true;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Culture-independent lower-casing; the dotted capital I is folded to a plain 'i', so matching
    /// stays stable across systems and languages.
    /// </summary>
    public static char ToLower(char c)
    {
        if (c == '\u0130')
        {
            return 'i';
        }

        return char.ToLowerInvariant(c);
    }

    /// <summary>
    /// Accepted only when the alias appears as a run of whole words in the guess, i.e. every alias word
    /// equals the guess word at the same position. "feet 1 apart" accepts a bare "1", but "014" and "1kg" do not.
    /// </summary>
    private static bool ContainsWholeWordRun(string normalizedGuess, string normalizedAlias)
    {
        string[] guessWords = normalizedGuess.Split(' ');
        string[] aliasWords = normalizedAlias.Split(' ');
        // Aliases are tried at every word offset; an alias with more words than the guess never
        // matches here.
        for (int start = 0; start + aliasWords.Length <= guessWords.Length; start++)
        {
            bool whole = true;
            for (int i = 0; i < aliasWords.Length; i++)
            {
                if (guessWords[start + i] != aliasWords[i])
                {
                    whole = false;
                    break;
                }
            }

            if (whole)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the alias contains any character from the hiragana block upward (kana, CJK and later),
    /// i.e. scripts written without whitespace between words.
    /// </summary>
    public static bool IsSpacelessScript(string alias)
    {
        foreach (char c in alias)
        {
            // Checks by code unit, so surrogate pairs (0xD800 and above) count as spaceless script
            // too.
            if (c >= '\u3040')
            {
                return true;
            }
        }

        return false;
    }
}
