using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Syretec
{
    // Ω(single-answer-effects, three-effect-types, song-words) the
    // lexicon as an answer rule. Rewriting starts from what the player
    // typed; on a requires-word event that drops misses, a reply clear of
    // the lexicon is dropped from the ballot whole.
    public sealed class RandomEventAnswerRules : IRandomEventRunParticipant
    {
        private static readonly Regex Whitespace = new("\\s+");
        // Replies holding the word needed to find the secret word.
        public const int SecretWordAnswers = 3;
        private readonly RandomEventEffects effects;
        private bool secretWordAdmitted;

        public RandomEventAnswerRules(RandomEventEffects effects)
        {
            this.effects = effects;
        }

        public void Rewrite(Answer answer)
        {
            if (answer == null)
            {
                return;
            }

            // The first rewrite records what the player typed, so later rewrites start from that
            // text instead of stacking on an earlier result.
            answer.OriginalContent ??= answer.Content;
            var rewrites = RulesInForce.Where(IsRewrite).ToList();
            // With no rewriting rule in force the reply stays as typed. A
            // reply with nothing left of it gets the empty-answer text.
            if (rewrites.Count == 0)
            {
                return;
            }

            // Rules apply in effect order, each to the previous result; for example MaxWords of 2
            // and then EndWithQuestion turn "we run away now" into "we run?".
            var rewritten = rewrites.Aggregate(answer.OriginalContent ?? "", Apply);
            answer.Content = string.IsNullOrWhiteSpace(rewritten)
                ? Localization.T("randomEvent.emptyAnswer")
                : rewritten;
        }

        // On a requires-word event that drops misses, only a reply holding
        // the word is admitted.
        public bool Admits(string content)
        {
            // Without a drop-on-miss rule every reply is admitted, including an empty one.
            return !DropsMisses || Lexicon.Matches(content);
        }

        // After the reveal, drop the replies the event did not take, then
        // speak the secret word line.
        public IEnumerator AfterReveal(
            IReadOnlyList<Answer> ballot,
            IReadOnlyDictionary<string, string[]> mergedDuplicates,
            Action<string> drop,
            Func<string, IEnumerator> speak)
        {
            var cards = ballot.Where(card => card != null).ToList();
            // The drops happen before the secret word count, yet that count reads the same list,
            // so dropped misses never count toward it anyway.
            foreach (var card in Misses(cards))
            {
                drop(card.Id);
            }

            if (TryAdmitSecretWord(cards, mergedDuplicates))
            {
                yield return speak(SecretWordLine);
            }
        }

        public void PrepareSecretWord(
            IReadOnlyList<Answer> ballot,
            IReadOnlyDictionary<string, string[]> mergedDuplicates,
            Action<string> prepare)
        {
            var cards = ballot.Where(card => card != null);
            if (SecretWordFound(cards, mergedDuplicates))
            {
                prepare(SecretWordLine);
            }
        }

        private static string SecretWordLine => Localization.T("randomEvent.secretWordFound");

        public void Activate(RandomEventRoll roll)
        {
            // Standard answer rules need no committed roll state.
        }

        public void CompleteStandardRound(Answer winner)
        {
            // Answer rules keep no per-round state.
        }

        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            // Answer rewrites do not retain player identities.
        }

        public void Reset()
        {
            secretWordAdmitted = false;
        }

        /// <summary>
        /// Outside a standard round no answer rule applies, even with effects active.
        /// </summary>
        private IEnumerable<RandomEventEffect> RulesInForce =>
            effects.IsStandardRound
                ? effects.ActiveEffects
                : Enumerable.Empty<RandomEventEffect>();

        private RandomEventLexicon Lexicon => effects.Roll?.Lexicon ?? RandomEventLexicon.Empty;

        private bool DropsMisses => RulesInForce.Any(rule =>
            rule.Type == RandomEventEffectType.RequireWord
            && rule.OnMiss == RandomEventMissPolicy.Drop);

        private static bool IsRewrite(RandomEventEffect rule)
        {
            return rule.Type switch
            {
                RandomEventEffectType.RequireWord => rule.OnMiss == RandomEventMissPolicy.Replace,
                RandomEventEffectType.RemoveLetters => true,
                RandomEventEffectType.MaxWords => true,
                RandomEventEffectType.Uppercase => true,
                RandomEventEffectType.EndWithQuestion => true,
                _ => false,
            };
        }

        // Applies one rule to the text rewritten so far.
        private string Apply(string text, RandomEventEffect rule)
        {
            switch (rule.Type)
            {
                case RandomEventEffectType.RequireWord:
                    // A miss is swapped for the lexicon's replacement whole; with no replacement
                    // the text stays as it is.
                    return Lexicon.Matches(text) ? text : Lexicon.Replacement ?? text;
                case RandomEventEffectType.RemoveLetters:
                    return RemoveLetters(text, Lexicon.Letters);
                case RandomEventEffectType.MaxWords:
                    // A rule with no count keeps every word.
                    return KeepWords(text, rule.Count ?? int.MaxValue);
                case RandomEventEffectType.Uppercase:
                    return text.ToUpper(Localization.CurrentCulture);
                case RandomEventEffectType.EndWithQuestion:
                    return AsQuestion(text);
                default:
                    return text;
            }
        }

        // Replies clear of the lexicon, when some say it but not all.
        private List<Answer> Misses(List<Answer> cards)
        {
            if (!DropsMisses)
            {
                return new List<Answer>();
            }

            var misses = cards
                .Where(card => !Lexicon.Matches(AnswerMergeHelper.SubmittedText(card)))
                .ToList();
            // Nothing said it at all leaves the reveal as written.
            return misses.Count < cards.Count ? misses : new List<Answer>();
        }

        private bool TryAdmitSecretWord(
            IEnumerable<Answer> cards,
            IReadOnlyDictionary<string, string[]> mergedDuplicates)
        {
            if (!SecretWordFound(cards, mergedDuplicates))
            {
                return false;
            }

            secretWordAdmitted = true;
            return true;
        }

        private bool SecretWordFound(
            IEnumerable<Answer> cards,
            IReadOnlyDictionary<string, string[]> mergedDuplicates)
        {
            // Admitted at most once per run; Reset re-arms it.
            if (secretWordAdmitted
                || !RulesInForce.Any(rule =>
                    rule.Type == RandomEventEffectType.VoteBonus
                    && rule.Target == RandomEventVoteTarget.WordInAnswer))
            {
                return false;
            }

            // A paired session counts each of its members, not its connection.
            return cards.Where(card => Lexicon.Matches(AnswerMergeHelper.SubmittedText(card)))
                .Sum(card => PartyLeaderManager.MembersOf(mergedDuplicates, card.PlayerId).Length)
                >= SecretWordAnswers;
        }

        // The lexicon's letters out, the spacing collapsed to one blank each.
        private static string RemoveLetters(string text, string letters)
        {
            var kept = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                // Only the lowercased character is checked, so the lexicon's letters are expected
                // in lowercase.
                if (letters.IndexOf(char.ToLowerInvariant(ch)) < 0)
                {
                    kept.Append(ch);
                }
            }
            return Whitespace.Replace(kept.ToString(), " ").Trim();
        }

        private static string KeepWords(string text, int count)
        {
            // A null separator splits on any whitespace.
            var words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return words.Length > count ? string.Join(" ", words.Take(count)) : text;
        }

        private static string AsQuestion(string text)
        {
            var trimmed = text.TrimEnd();
            if (trimmed.EndsWith("?", StringComparison.Ordinal) || trimmed.EndsWith("？", StringComparison.Ordinal))
            {
                return trimmed;
            }
            // Trailing full stops give way to a question mark that matches
            // the script: full-width after kana, CJK or full-width punctuation.
            var body = trimmed.TrimEnd('.', '。');
            return body + (WritesFullWidth(body) ? "？" : "?");
        }

        // The last letter or full-width punctuation mark decides; half-width
        // when neither is found.
        private static bool WritesFullWidth(string text)
        {
            for (var i = text.Length - 1; i >= 0; i--)
            {
                var c = text[i];
                if (char.IsLetterOrDigit(c))
                {
                    return IsFullWidthScript(c);
                }
                if (IsFullWidthPunctuation(c))
                {
                    return true;
                }
            }
            return false;
        }

        // Kana, the CJK blocks and the CJK compatibility ideographs.
        private static bool IsFullWidthScript(char c)
        {
            // 0x3040 through 0x9FFF and 0xF900 through 0xFAFF.
            return c >= 0x3040 && c <= 0x9FFF || (c >= 0xF900 && c <= 0xFAFF);
        }

        // The full-width punctuation block.
        private static bool IsFullWidthPunctuation(char c)
        {
            return c >= 0x3000 && c <= 0x303F || (c >= 0xFF00 && c <= 0xFFEF);
        }
    }
}
