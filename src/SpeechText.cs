using System.Text.RegularExpressions;

public static class SpeechText
{
    /// <summary>
    /// Matches tags that start with a letter or '#', such as &lt;b&gt; or &lt;#ff0000&gt;.
    /// Something like "a &lt; b &gt; c" is left alone.
    /// </summary>
    private static readonly Regex MarkupPattern = new Regex("</?[a-zA-Z#][^<>]*>", RegexOptions.Compiled);
    private static readonly Regex WhitespaceRuns = new Regex(@"\s+", RegexOptions.Compiled);

    public static string WithoutMarkup(string text)
    {
        // Unlike Sanitize, tags are removed without a space, and empty text gives an empty string
        // rather than null.
        return string.IsNullOrEmpty(text) ? string.Empty : MarkupPattern.Replace(text, string.Empty);
    }

    /// <summary>
    /// The text as it can actually be voiced, or null when there is nothing to voice: markup
    /// tags are replaced by spaces, whitespace runs collapse to one space and the ends are
    /// trimmed. A line without any letter or digit (a lone "?", say) is skipped the way an
    /// empty one is.
    /// </summary>
    public static string Sanitize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Tags become spaces so words on either side of a tag do not run together. Example:
        // "Hi<br>there" gives "Hi there".
        string candidate = WhitespaceRuns.Replace(MarkupPattern.Replace(text, " "), " ").Trim();
        return HasSpeakableContent(candidate) ? candidate : null;
    }

    private static bool HasSpeakableContent(string text)
    {
        foreach (char c in text)
        {
            if (char.IsLetterOrDigit(c))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Spoken length in character-equivalents: a kana, CJK or hangul character counts as two
    /// and a half latin ones.
    /// </summary>
    public static float SpokenLength(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0f;
        float length = 0f;
        foreach (char c in text)
        {
            // Example: "ab" plus two kana gives 2 + 5 = 7.
            length += IsSyllabicCharacter(c) ? 2.5f : 1f;
        }
        return length;
    }

    private static bool IsSyllabicCharacter(char c)
    {
        // Only BMP ranges are listed; surrogate pairs count as 1 each.
        return (c >= 0x3040 && c <= 0x309F) // hiragana
            || (c >= 0x30A0 && c <= 0x30FF) // katakana
            || (c >= 0x3400 && c <= 0x4DBF) // cjk ext a
            || (c >= 0x4E00 && c <= 0x9FFF) // cjk
            || (c >= 0xAC00 && c <= 0xD7AF); // hangul
    }
}
