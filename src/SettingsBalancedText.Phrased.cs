using System.Text;

public sealed partial class SettingsBalancedText
{
    const string NoBreakOpen = "<nobr>";
    const string NoBreakClose = "</nobr>";

    /// <summary>
    /// The text with its Japanese phrases held whole, so the wrap breaks between phrases rather
    /// than inside a word: a phrase is a run of other characters (kanji, latin...) and the kana
    /// that follow them, ended early by a space or an ideographic comma or stop. Text with no kana
    /// comes back unchanged, as does text already phrased.
    /// </summary>
    internal static string Phrased(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Contains(NoBreakOpen)) return text;

        bool hasKana = false;
        foreach (char c in text)
        {
            if (IsKana(c)) { hasKana = true; break; }
        }
        if (!hasKana) return text;

        var sb = new StringBuilder(text.Length + 16);
        var phrase = new StringBuilder();
        bool prevKana = false;
        foreach (char c in text)
        {
            bool kana = IsKana(c);
            bool breaker = c == ' ' || c == '\u3000' || c == '\u3001' || c == '\u3002' || c == '\n';

            // Kana followed by something else starts the next phrase.
            if (prevKana && !kana && !breaker) Flush(sb, phrase);

            phrase.Append(c);
            if (breaker)
            {
                Flush(sb, phrase);
                prevKana = false;
                continue;
            }
            prevKana = kana;
        }
        Flush(sb, phrase);
        return sb.ToString();
    }

    /// <summary>Writes a phrase out, held whole when it has more than one character.</summary>
    static void Flush(StringBuilder into, StringBuilder phrase)
    {
        if (phrase.Length == 0) return;
        if (phrase.Length > 1) into.Append(NoBreakOpen).Append(phrase).Append(NoBreakClose);
        else into.Append(phrase);
        phrase.Clear();
    }
}
