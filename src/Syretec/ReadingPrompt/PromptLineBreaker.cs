using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Syretec.VoteCombat.UI;
using UnityEngine;
using Math = System.Math;

namespace Syretec.ReadingPrompt
{
    /// <summary>One word: its text, where it starts in the sentence, and whether a space follows it.</summary>
    public readonly struct PromptToken
    {
        public PromptToken(string text, int start, bool spaceAfter)
        {
            Text = text;
            Start = start;
            SpaceAfter = spaceAfter;
        }

        public string Text { get; }
        public int Start { get; }
        public bool SpaceAfter { get; }
    }

    /// <summary>One row as a half-open range of token indices.</summary>
    public readonly struct PromptRow
    {
        public PromptRow(int first, int end)
        {
            First = first;
            End = end;
        }

        public int First { get; }
        public int End { get; }
        public int Count => End - First;
    }

    /// <summary>
    /// One sentence in its face's sizes, measured once: the breaker walks these numbers and only
    /// asks the font for widths again when the sizes themselves change.
    /// </summary>
    public sealed class PromptMeasuredTokens
    {
        private readonly float[] widths;
        private readonly float[] spaces;

        public PromptMeasuredTokens(IReadOnlyList<PromptToken> tokens, ITextMeasurer measurer, float size,
                                    int leadInTokens = 0)
        {
            Tokens = tokens;
            widths = new float[tokens.Count];
            spaces = new float[tokens.Count];

            for (int k = 0; k < tokens.Count; k++)
            {
                // The first leadInTokens tokens are measured in the lead-in face and the rest in
                // the body face, so the lead-in's widths differ from the body's.
                var face = k < leadInTokens ? PromptFace.LeadIn : PromptFace.Body;
                widths[k] = measurer.Advance(tokens[k].Text, size, face);
                spaces[k] = tokens[k].SpaceAfter ? measurer.Advance(" ", size, face) : 0f;
            }
        }

        public IReadOnlyList<PromptToken> Tokens { get; }
        public int Count => Tokens.Count;
        public float Width(int k) => widths[k];
        public float Space(int k) => spaces[k];

        /// <summary>
        /// Natural width of tokens [first, end): words plus the spaces BETWEEN them, never a trailing
        /// one — a row ending its paragraph carries none, so it centres against its own right edge.
        /// </summary>
        public float RowWidth(int first, int end)
        {
            float w = 0f;
            for (int k = first; k < end; k++)
                w += widths[k] + (k < end - 1 ? spaces[k] : 0f);

            return w;
        }

        public float RowWidth(PromptRow row) => RowWidth(row.First, row.End);

        /// <summary>Column of tokens[k] when its row is centred to its own width.</summary>
        public float PenX(int rowFirst, int k)
        {
            float x = 0f;
            for (int i = rowFirst; i < k; i++)
                x += widths[i] + spaces[i];

            return x;
        }
    }

    /// <summary>The prompt's tokenizer and greedy line breaker, and its paragraph splitting.</summary>
    public static class PromptLineBreaker
    {
        /// <summary>Manual spacing between lead-in syllables, in em.</summary>
        public const float LeadInTracking = 0.06f;

        /// <summary>The most opening words the lead-in takes.</summary>
        public const int LeadInMaxWords = 3;

        /// <summary>The fewest tokens a final CJK row may hold before it counts as an orphan.</summary>
        public const int CjkOrphanMinimum = 4;

        /// <summary>
        /// Past this many characters a paragraph splits at a sentence boundary near its midpoint.
        /// </summary>
        public const int ParagraphSplitLength = 300;

        /// <summary>Characters that may not begin a line: they stay with the glyph before them.</summary>
        private const string NoLineStart = "、。，．・：；？！ー）」』〉》】ゃゅょっャュョッ!?,.)";

        /// <summary>Words that a lead-in does not end on.</summary>
        private static readonly HashSet<string> FunctionWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "a", "an", "the", "of", "to", "in", "on", "at", "for", "with", "and", "or", "but", "from", "by",
            "as", "into", "onto", "over", "under", "than", "then",
            // German
            "der", "die", "das", "ein", "eine", "einen", "und", "oder", "mit", "von", "zu", "im", "am", "auf",
        };

        /// <summary>
        /// Splits the text at whitespace into words; a word holding CJK characters is split further
        /// into single glyphs, keeping marks that may not begin a line with the glyph before them.
        /// </summary>
        public static List<PromptToken> Tokenize(string text)
        {
            var tokens = new List<PromptToken>();
            if (string.IsNullOrEmpty(text))
                return tokens;

            int length = text.Length;
            int i = 0;
            while (i < length)
            {
                while (i < length && IsSpace(text[i]))
                    i++;

                if (i >= length)
                    break;

                int start = i;
                while (i < length && !IsSpace(text[i]))
                    i++;

                int end = i;
                int next = i;
                while (next < length && IsSpace(text[next]))
                    next++;

                AddWord(tokens, text, start, end, next < length);
            }

            return tokens;
        }

        private static bool IsSpace(char c) => c == ' ' || c == '\n' || c == '\r' || c == '\t';

        private static void AddWord(List<PromptToken> tokens, string text, int start, int end, bool spaceAfter)
        {
            bool cjk = false;
            for (int k = start; k < end && !cjk; k++)
                cjk = VoteCombatScriptFont.IsCjk(text[k]);

            if (!cjk)
            {
                tokens.Add(new PromptToken(text.Substring(start, end - start), start, spaceAfter));
                return;
            }

            int from = start;
            for (int k = start + 1; k <= end; k++)
            {
                bool cut = k == end;
                if (!cut)
                {
                    char ch = text[k];
                    // A glyph joins the token before it when it may not start a line, or when
                    // neither it nor the glyph before it is CJK. This keeps Latin runs inside a
                    // CJK word whole.
                    bool joins = NoLineStart.IndexOf(ch) >= 0
                                 || (!VoteCombatScriptFont.IsCjk(ch) && !VoteCombatScriptFont.IsCjk(text[k - 1]));
                    cut = !joins;
                }

                if (cut)
                {
                    // Only the final piece inherits the word's space; the inner CJK pieces have
                    // none between them.
                    tokens.Add(new PromptToken(text.Substring(from, k - from), from, k == end && spaceAfter));
                    from = k;
                }
            }
        }

        /// <summary>
        /// A token wider than the column is split by character (surrogate pairs kept whole) until
        /// every part fits. Measured at the body face.
        /// </summary>
        public static List<PromptToken> FitTokens(List<PromptToken> tokens, ITextMeasurer measurer, float size,
                                                  float maxWidth)
        {
            List<PromptToken> fitted = null;

            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                string text = token.Text;

                // A single character, a string with markup, or a token that already fits is kept
                // as it is. Splitting markup would break its tags.
                if (text.Length < 2 || text.IndexOf('<') >= 0 || measurer.Advance(text, size, PromptFace.Body) <= maxWidth)
                {
                    fitted?.Add(token);
                    continue;
                }

                // The list is copied only when the first split is needed; if nothing splits, the
                // input list itself is returned.
                fitted ??= new List<PromptToken>(tokens.GetRange(0, i));

                int e = 0;
                while (e < text.Length)
                {
                    // A piece starts with at least one character, or one surrogate pair, even if
                    // that alone is too wide, so the loop always moves forward.
                    int n = char.IsHighSurrogate(text[e]) && e + 1 < text.Length ? 2 : 1;

                    while (e + n < text.Length)
                    {
                        int m = char.IsHighSurrogate(text[e + n]) && e + n + 1 < text.Length ? 2 : 1;

                        if (measurer.Advance(text.Substring(e, n + m), size, PromptFace.Body) > maxWidth)
                            break;

                        n += m;
                    }

                    bool last = e + n >= text.Length;
                    fitted.Add(new PromptToken(text.Substring(e, n), token.Start + e, last && token.SpaceAfter));
                    e += n;
                }
            }

            return fitted ?? tokens;
        }

        /// <summary>Breaks every row to the width its own 0-based row index allows.</summary>
        public static List<PromptRow> Greedy(PromptMeasuredTokens tokens, Func<int,float> widthOfRow)
            => Greedy(tokens, 0, tokens.Count, widthOfRow);

        /// <summary>
        /// <see cref="Greedy(PromptMeasuredTokens,Func{int,float})"/> over the tokens [first, end).
        /// </summary>
        public static List<PromptRow> Greedy(PromptMeasuredTokens tokens, int first, int end, Func<int,float> widthOfRow)
        {
            var rows = new List<PromptRow>();
            int start = first;
            float width = 0f;
            int rowIndex = 0;

            for (int k = first; k < end; k++)
            {
                float word = tokens.Width(k);
                // A row takes at least one token, so a word wider than its row still gets its own
                // row.
                if (k > start && width + word > widthOfRow(rowIndex))
                {
                    rows.Add(new PromptRow(start, k));
                    start = k;
                    width = 0f;
                    rowIndex++;
                }

                // A word and its own trailing space travel together.
                width += word + tokens.Space(k);
            }

            rows.Add(new PromptRow(start, end));
            return rows;
        }

        /// <summary>
        /// The narrowest width that keeps the row count the given width produces, found by
        /// bisection down to 35% of it; a single row is returned as it is.
        /// </summary>
        public static List<PromptRow> Narrowest(PromptMeasuredTokens tokens, int first, int end, float width)
        {
            var relaxed = Greedy(tokens, first, end, _ => width);
            if (relaxed.Count < 2)
                return relaxed;

            int target = relaxed.Count;
            float lo = width * 0.35f, hi = width;
            // Eighteen halvings narrow the range between 0.35 and 1 times the width to about
            // 1/400000 of it.
            for (int i = 0; i < 18; i++)
            {
                float mid = (lo + hi)/2f;
                // A width that adds rows is too narrow; hi stays at the narrowest width known to
                // keep the target row count.
                if (Greedy(tokens, first, end, _ => mid).Count > target)
                    lo = mid;
                else
                    hi = mid;
            }

            float narrow = hi;
            return Greedy(tokens, first, end, _ => narrow);
        }

        public static List<PromptRow> NoOrphan(PromptMeasuredTokens tokens, List<PromptRow> rows,
                                               Func<int,float> widthOfRow, bool cjk)
        {
            if (rows.Count < 2)
                return rows;

            float ownWidth = widthOfRow(rows.Count - 1);
            // Latin rows count as orphans below three tokens, CJK rows below four.
            int floor = cjk ? CjkOrphanMinimum : 3;
            // Each pass moves one token down; the limit of 30 passes caps the work.
            for (int i = 0; i < 30; i++)
            {
                var deepest = rows[rows.Count - 1];
                var above = rows[rows.Count - 2];

                // At a quarter of the column a row reads as a line and is left in place; below the
                // floor it is an orphan and a word comes down from the row above.
                if (tokens.RowWidth(deepest) >= 0.25f * ownWidth
                    || deepest.Count >= floor || above.Count <= 3)
                    break;

                int m = deepest.First - 1;

                // Stop before the moved word would push the last row past its own width.
                if (tokens.RowWidth(m, deepest.End) > ownWidth)
                    break;

                // Moving the boundary back by one shifts the word just before the last row down
                // into it.
                rows[rows.Count - 2] = new PromptRow(above.First, m);
                rows[rows.Count - 1] = new PromptRow(m, deepest.End);
            }

            return rows;
        }

        /// <summary>
        /// How many opening words are the voiced lead-in: up to three, ending at the first word that
        /// closes a phrase; otherwise trailing function words are dropped, down to one word.
        /// </summary>
        public static int LeadInWords(string text)
        {
            string[] words = (text ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // A mark that closes a phrase in the first three words ends the lead-in there, for
            // example "Well, then" gives 1.
            for (var k = 0; k < Math.Min(LeadInMaxWords, words.Length); k++)
                if (PhraseEnd.IsMatch(words[k]))
                    return k + 1;

            int count = Math.Min(LeadInMaxWords, words.Length);
            // Function words are trimmed from the end: "Over the hill" gives 1, since "the" cannot
            // end the lead-in and that leaves only "Over".
            while (count > 1 && FunctionWords.Contains(NonWord.Replace(words[count - 1], string.Empty).ToLowerInvariant()))
                count--;

            return count;
        }

        /// <summary>
        /// The text as paragraphs, blank lines being paragraph breaks — every overflowing one split
        /// at a boundary near its middle (see <c>LongSplit</c>).
        /// </summary>
        public static List<string> Paragraphs(string text)
        {
            string[] parts = BlankLine.Split(text ?? string.Empty);
            // With no blank line, the text goes to LongSplit untrimmed.
            if (parts.Length == 1)
                return LongSplit(parts[0]);

            var splits = new List<string>();
            foreach (string part in parts)
                if (!string.IsNullOrWhiteSpace(part))
                    splits.AddRange(LongSplit(part.Trim()));

            // When every part is blank, the original text is returned as a single paragraph.
            return splits.Count > 0 ? splits : new List<string> { text };
        }

        private static List<string> LongSplit(string text)
        {
            var whole = new List<string> { text };
            if (text.Length <= ParagraphSplitLength)
                return whole;

            MatchCollection matches = SentenceEnd.Matches(text);
            // At least two terminators are needed, because the last one is never a split point and
            // splitting there would leave an empty tail.
            if (matches.Count < 2)
                return whole;

            float center = text.Length / 2f;
            int splitAt = -1;
            float best = float.MaxValue;
            // The final match is skipped, since it usually ends the text.
            for (var i = 0; i < matches.Count - 1; i++)
            {
                if (EndsAnAbbreviation(text, matches[i].Index))
                    continue;

                int at = matches[i].Index + matches[i].Length;
                // Picks the sentence end nearest the middle; a 400-character paragraph splits
                // nearest 200. A paragraph is split only once.
                float d = Math.Abs(at - center);
                if (d < best)
                {
                    best = d;
                    splitAt = at;
                }
            }

            return splitAt < 0
                ? whole
                : new List<string> { text.Substring(0, splitAt).Trim(), text.Substring(splitAt).Trim() };
        }

        /// <summary>"Mr." ends no sentence: a full stop closing a listed run of letters is an abbreviation.</summary>
        private static bool EndsAnAbbreviation(string text, int at)
        {
            if (text[at] != '.')
                return false;

            int start = at;
            // Walks back over the letters before the full stop, so "Mr." is checked as "Mr".
            while (start > 0 && char.IsLetter(text[start - 1]))
                start--;

            return start < at && Abbreviations.Contains(text.Substring(start, at - start));
        }

        /// <summary>A mark closes a phrase when it is the last thing in its word (closing quotes included).</summary>
        private static readonly Regex PhraseEnd = new Regex(@"[,.;:!?…—][""”’]?$", RegexOptions.Compiled);

        /// <summary>
        /// Sentence terminators, with an optional closing quote; a Latin terminator counts only
        /// before whitespace or the end.
        /// </summary>
        private static readonly Regex SentenceEnd =
            new Regex(@"(?:[.!?…][""”’」]?(?=\s|$)|[。！？][""”’」]?)", RegexOptions.Compiled);

        /// <summary>Dotted words that are not a sentence's end.</summary>
        private static readonly HashSet<string> Abbreviations =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "mr", "mrs", "ms", "dr", "st", "sr", "jr", "prof", "capt", "sgt", "lt", "mt", "no",
                "vs", "etc", "hr", "fr", "nr", "bzw", "ca", "usw", "evtl", "ggf",
            };

        /// <summary>Any non-word character, stripped before a function-word lookup.</summary>
        private static readonly Regex NonWord = new Regex(@"\W", RegexOptions.Compiled);

        /// <summary>Blank lines: one paragraph apart, however many of them the authored line hid.</summary>
        private static readonly Regex BlankLine = new Regex(@"\r?\n[ \t]*\r?\n", RegexOptions.Compiled);
    }
}
