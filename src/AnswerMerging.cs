using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Shared duplicate-answer rules: deterministic answer matching and leader
/// selection.
/// </summary>
public static class AnswerMergeHelper
{
    /// <summary>
    /// Selects the deterministic tie-break leader: higher dice roll, then earlier submit time,
    /// then lexicographically smaller answer id.
    /// </summary>
    public static Answer SelectLeaderAnswer(IEnumerable<Answer> answers)
    {
        // Throws on an empty sequence; callers pass at least one answer. Ties order by dice
        // descending, then Time, then Id ascending.
        return answers
            .OrderByDescending(a => a.DiceRoll)
            .ThenBy(a => a.Time)
            .ThenBy(a => a.Id)
            .First();
    }

    /// <summary>
    /// The key two answers share when they merge: normalized text, ability and
    /// claimed item.
    /// </summary>
    public static (string content, string ability, string item) MergeKey(Answer answer)
    {
        return (
            NormalizeAnswerContent(answer),
            NormalizeAbility(answer?.Ability),
            NormalizeAbility(answer?.ClaimedItem)
        );
    }

    /// <summary>
    /// Normalized caption used by merge decisions; drawings match only themselves.
    /// </summary>
    public static string NormalizeAnswerContent(Answer answer)
    {
        if (answer is null) return string.Empty;
        // The Id makes each drawing's key unique, so drawings never merge.
        if (answer.ContainsDrawing) return $"drawing:{answer.Id}";
        return NormalizeContent(SubmittedText(answer));
    }

    /// <summary>
    /// The original submission wins over Content, so matching uses what the player typed.
    /// </summary>
    public static string SubmittedText(Answer answer) => answer?.OriginalContent ?? answer?.Content;

    /// <summary>
    /// Comparison-only text folding; stored submissions are never altered.
    /// </summary>
    public static string NormalizeContent(string content)
    {
        if (string.IsNullOrEmpty(content)) return string.Empty;

        // Invisible marks away and typographic lookalikes folded, then the
        // compatibility normal form; whitespace runs become one space, repeated
        // hyphens collapse, and letters are lowered.
        var stripped = new StringBuilder(content.Length);
        foreach (var c in content)
            if (!IsInvisible(c)) stripped.Append(FoldTypography(c));
        // FoldTypography runs before FormKC and again after it, since FormKC can produce
        // lookalikes, e.g. a full-width apostrophe.
        var text = stripped.ToString().Normalize(NormalizationForm.FormKC);
        var normalized = new StringBuilder(text.Length);
        bool previousWasWhitespace = false;
        foreach (var rawChar in text)
        {
            var c = FoldTypography(rawChar);
            // Leading and trailing whitespace vanish: a space is written only before a later
            // character, and never at the start.
            if (char.IsWhiteSpace(c)) previousWasWhitespace = true;
            else if (c == '-' && !previousWasWhitespace && normalized.Length > 0 && normalized[normalized.Length - 1] == '-') continue;
            else
            {
                // One space per break, but no space before ? ! : and ;
                // ("Whoa !" reads "Whoa!").
                if (previousWasWhitespace && normalized.Length > 0 && c != '?' && c != '!' && c != ':' && c != ';') normalized.Append(' ');
                previousWasWhitespace = false;
                normalized.Append(LocalizedAnswerMatcher.ToLower(c));
            }
        }
        return normalized.ToString();
    }

    /// <summary>
    /// The typographic folds for votes: apostrophe and single-quote lookalikes fold
    /// to the keyboard apostrophe, double-quote lookalikes to the keyboard quote,
    /// hyphen and dash lookalikes and the minus sign to hyphen-minus, and the wave
    /// dash to the tilde.
    /// </summary>
    static char FoldTypography(char c) => c switch
    {
        'ʼ' or '‘' or '’' or '‚' or '‛' or '′' or '‹' or '›' or '＇' => '\'',
        '«' or '»' or '“' or '”' or '„' or '‟' or '″' or '＂' => '"',
        '‐' or '‑' or '‒' or '–' or '—' or '−' => '-',
        '〜' => '~',
        _ => c,
    };

    /// <summary>
    /// Marks that never show: zero-width space, ZWNJ, ZWJ, word joiner, BOM and
    /// the text/emoji variation selectors.
    /// </summary>
    static bool IsInvisible(char c) =>
        c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\u2060' ||
        c == '\uFEFF' || c == '\uFE0E' || c == '\uFE0F';

    /// <summary>
    /// Null becomes empty, so a missing ability matches an empty one.
    /// </summary>
    public static string NormalizeAbility(string ability)
    {
        if (!string.IsNullOrEmpty(ability)) return ability;
        return string.Empty;
    }

    /// <summary>
    /// Finds the first stored text answer that has the same normalized text and ability.
    /// Drawing answers are intentionally excluded.
    /// </summary>
    public static Answer FindTextDuplicate(IEnumerable<Answer> answers, string content, string ability, string item = null)
    {
        if (answers is null) return null;
        var normalizedContent = NormalizeContent(content);
        var normalizedAbility = NormalizeAbility(ability);
        var normalizedItem = NormalizeAbility(item);
        foreach (var answer in answers)
        {
            // Drawings are skipped, consistent with their Id-unique merge keys.
            if (answer is null || answer.ContainsDrawing) continue;
            if (NormalizeContent(SubmittedText(answer)) == normalizedContent &&
                NormalizeAbility(answer.Ability) == normalizedAbility &&
                NormalizeAbility(answer.ClaimedItem) == normalizedItem)
            {
                return answer;
            }
        }
        return null;
    }
}

/// <summary>
/// Bluff-prompt payout arithmetic.
/// </summary>
public static class AnswerPayout
{
    /// <summary>
    /// A lone seat's answer earns one point regardless of votes; with more seats
    /// every player vote is a point.
    /// </summary>
    public static int PlayerVotePoints(int votes, int playerCount) => playerCount == 1 ? 1 : votes;

    /// <summary>
    /// A player-written submission earns points for its player votes (audience
    /// votes excluded) plus its audience gold.
    /// </summary>
    public static int PaidPoints(Answer answer, int playerCount)
    {
        if (answer is null) return 0;
        // Audience votes are counted within Votes; clamped at zero if the counts disagree.
        var playerVotes = Math.Max(0, answer.Votes - answer.AudienceVotes);
        // Example: 5 votes, 2 from the audience, 3 gold, 4 players gives 3 + 3 = 6.
        return PlayerVotePoints(playerVotes, playerCount) + Math.Max(0, answer.AudienceGold);
    }
}
