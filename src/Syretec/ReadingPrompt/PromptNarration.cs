using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// Rich text for a narration block: its rows broken as laid out, the lead-in set in small caps and
    /// the cast's names coloured in their speakers' deep colours.
    /// </summary>
    public static class PromptNarrationMarkup
    {
        private const string LeadInOpen = "<smallcaps><cspace=0.06em>";
        private const string LeadInClose = "</cspace></smallcaps>";

        public static string Compose(PromptNarrationBlock block, IReadOnlyList<PromptNamedCast> cast, string leadInMaterial = null)
        {
            // A lead-in material nests inside the small caps, and the close string undoes it in
            // reverse order so the tags stay balanced.
            string open = leadInMaterial == null ? LeadInOpen : LeadInOpen + "<material=" + leadInMaterial + ">";
            string close = leadInMaterial == null ? LeadInClose : "</material>" + LeadInClose;
            var spans = NameSpans(block.Text, cast);
            var tokens = block.Tokens.Tokens;
            var sb = new StringBuilder(block.Text.Length + 64);
            // Rows are rebuilt from the layout's own breaks, so the rich text wraps exactly where
            // the measured layout did.
            for (int r = 0; r < block.Rows.Count; r++)
            {
                if (r > 0) sb.Append('\n');
                PromptRow row = block.Rows[r];
                bool inLeadIn = false;
                // Colour and lead-in state are reset per row and both are closed at the row's end,
                // so no tag spans a line break.
                int colourSpan = -1;
                for (int k = row.First; k < row.End; k++)
                {
                    // The lead-in opens at the first lead-in token of each row, so a lead-in
                    // broken over rows reopens on the next row.
                    if (k < block.LeadInTokens && !inLeadIn)
                    {
                        sb.Append(open);
                        inLeadIn = true;
                    }
                    PromptToken token = tokens[k];
                    for (int n = 0; n < token.Text.Length; n++)
                    {
                        // Colour is decided per character against the name spans, so a name that
                        // starts or ends inside a token is still coloured exactly.
                        int span = SpanAt(spans, token.Start + n);
                        if (span != colourSpan)
                        {
                            if (colourSpan >= 0) sb.Append("</color>");
                            if (span >= 0)
                                sb.Append("<color=").Append(SpeakerPalette.Hex(SpeakerPalette.Deep(spans[span].Item3))).Append('>');
                            colourSpan = span;
                        }
                        sb.Append(token.Text[n]);
                    }
                    // No space is written after a row's last token; the newline stands in for it.
                    bool spaceAfter = k < row.End - 1 && token.SpaceAfter;
                    // A name that runs on past the space keeps its colour open.
                    bool colourRunsOn = spaceAfter && colourSpan >= 0 && SpanAt(spans, token.Start + token.Text.Length) == colourSpan;
                    if (colourSpan >= 0 && !colourRunsOn)
                    {
                        sb.Append("</color>");
                        colourSpan = -1;
                    }
                    // When the last lead-in token is followed by a space, that space goes inside
                    // the small caps before the lead-in closes.
                    if (inLeadIn && k < block.LeadInTokens && k + 1 >= block.LeadInTokens)
                    {
                        if (spaceAfter) sb.Append(' ');
                        sb.Append(close);
                        inLeadIn = false;
                    }
                    else if (spaceAfter)
                    {
                        sb.Append(' ');
                    }
                }
                if (colourSpan >= 0) sb.Append("</color>");
                if (inLeadIn) sb.Append(close);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Where the cast's names occur in <paramref name="text"/> as whole words: (start, end, colour),
        /// sorted by start. Each member's full name is looked for first, the last word of it only when
        /// the full name gave no span.
        /// </summary>
        public static List<(int, int, SpeakerColour)> NameSpans(string text, IReadOnlyList<PromptNamedCast> cast)
        {
            var spans = new List<(int, int, SpeakerColour)>();
            if (string.IsNullOrEmpty(text) || cast == null) return spans;
            foreach (PromptNamedCast member in cast)
            {
                if (string.IsNullOrEmpty(member.DisplayName)) continue;
                string[] words = member.DisplayName.Split(' ');
                // The full name is tried first; the last word is tried only if the full name found
                // no span, e.g. for "Ada Finch" a text saying only "Finch" still gets coloured.
                foreach (string name in new[] { member.DisplayName, words[words.Length - 1] })
                {
                    bool found = false;
                    // The lookarounds match only whole words, so a name inside a longer word is
                    // not coloured.
                    foreach (Match match in Regex.Matches(text, "(?<!\\w)" + Regex.Escape(name) + "(?!\\w)"))
                    {
                        int end = match.Index + match.Length;
                        bool overlaps = false;
                        foreach (var (start, stop, _) in spans)
                            overlaps |= start < end && match.Index < stop;
                        if (!overlaps)
                        {
                            spans.Add((match.Index, end, member.Colour));
                            found = true;
                        }
                    }
                    // Matches that all overlapped leave found false, so the last-word form is
                    // still tried.
                    if (found) break;
                }
            }
            // Spans are sorted by start only after every member is added, since members are
            // searched one at a time.
            spans.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            return spans;
        }

        private static int SpanAt(List<(int, int, SpeakerColour)> spans, int at)
        {
            for (int i = 0; i < spans.Count; i++)
                if (at >= spans[i].Item1 && at < spans[i].Item2) return i;
            return -1;
        }
    }

    /// <summary>One laid-out block of the page: its measured tokens broken into rows.</summary>
    public abstract class PromptBlock
    {
        /// <summary>The lowest y the block reaches.</summary>
        public abstract float Extent { get; }

        protected PromptBlock(int line, string text, PromptMeasuredTokens tokens, IReadOnlyList<PromptRow> rows,
            float fontSize, float leading)
        {
            Line = line; Text = text; Tokens = tokens; Rows = rows; FontSize = fontSize; Leading = leading;
        }

        public int Line { get; }
        public string Text { get; }
        public PromptMeasuredTokens Tokens { get; }
        public IReadOnlyList<PromptRow> Rows { get; }
        public float FontSize { get; }
        public float Leading { get; }
        public float ContentY { get; internal set; }
        public float Top { get; internal set; }

        /// <summary>The widest row.</summary>
        public float TextWidth
        {
            get
            {
                float width = 0f;
                foreach (PromptRow row in Rows) width = Math.Max(width, Tokens.RowWidth(row));
                return width;
            }
        }

        /// <summary>The text with a line break between its rows.</summary>
        public string BrokenText()
        {
            var sb = new StringBuilder(Text.Length + Rows.Count);
            for (int r = 0; r < Rows.Count; r++)
            {
                if (r > 0) sb.Append('\n');
                PromptRow row = Rows[r];
                for (int k = row.First; k < row.End; k++)
                {
                    sb.Append(Tokens.Tokens[k].Text);
                    // Matches Compose: a row's last token never writes its trailing space.
                    if (k < row.End - 1 && Tokens.Tokens[k].SpaceAfter) sb.Append(' ');
                }
            }
            return sb.ToString();
        }

        /// <summary>The row holding token <paramref name="k"/>.</summary>
        public int RowOf(int k)
        {
            for (int r = 0; r < Rows.Count; r++)
                if (k >= Rows[r].First && k < Rows[r].End) return r;
            // A token index outside every row is a caller error and throws rather than returning a
            // row.
            throw new ArgumentOutOfRangeException(nameof(k));
        }
    }

    /// <summary>
    /// A narration block: the full-measure line at the left margin.
    /// </summary>
    public sealed class PromptNarrationBlock : PromptBlock
    {
        public int Paragraph { get; }
        public float X => 194f;
        /// <summary>Where its first line's baseline sits.</summary>
        public float FirstBaseline => Top + 0.77f * FontSize;
        /// <summary>How many leading tokens are the lead-in, if this paragraph has one (0 if not).</summary>
        public int LeadInTokens { get; }
        /// <summary>The block's laid-out height.</summary>
        public float Height { get; }

        public override float Extent => ContentY + Height;

        internal PromptNarrationBlock(int line, int paragraph, string text, PromptMeasuredTokens tokens,
            IReadOnlyList<PromptRow> rows, float fontSize, float leading, int leadInTokens, float height)
            : base(line, text, tokens, rows, fontSize, leading)
        {
            Paragraph = paragraph; LeadInTokens = leadInTokens; Height = height;
        }
    }

    /// <summary>
    /// A speaking line's capsule. The text indents past the medallion.
    /// </summary>
    public sealed class PromptCapsuleBlock : PromptBlock
    {
        public bool HasMedallion { get; }
        // --- The speaker's face, for bubble placement ------------------
        public bool Cjk { get; }
        public PromptSide Side { get; }
        public string Name { get; }

        private IReadOnlyList<PromptBubbleText> bubbleOptions;

        /// <summary>
        /// The capsule's bubble reflow options for <see cref="BubbleStyle.Beside"/>.
        /// </summary>
        public IReadOnlyList<PromptBubbleText> BubbleOptions
            => bubbleOptions ?? (bubbleOptions = PromptBubbleText.OptionsFor(this, 1f));

        // Scaled treatments each reflow at their own face, so each has its own cache.
        private IReadOnlyList<PromptBubbleText> overHeadOptions;

        /// <summary>
        /// The same capsule, reflowed for <paramref name="style"/>: over-head words run at their own scale,
        /// so that treatment needs options broken at its own width. <see cref="BubbleStyle.Beside"/> keeps
        /// its own cache.
        /// </summary>
        public IReadOnlyList<PromptBubbleText> BubbleOptionsFor(BubbleStyle style)
        {
            if (style == BubbleStyle.OverHead)
                return overHeadOptions ?? (overHeadOptions =
                    PromptBubbleText.OptionsFor(this, PromptBubbleText.ScaleOf(style)));
            return BubbleOptions;
        }

        /// <summary>
        /// The speaker's name ribbon, block-local; zero-size when there is none.
        /// </summary>
        public float RibbonX0 { get; internal set; }
        public float RibbonWidth { get; internal set; }
        /// <summary>y of the ribbon's top, block-local.</summary>
        public float RibbonTop { get; internal set; }

        /// <summary>
        /// The medallion ring, block-local.
        /// </summary>
        public float RingCentreX { get; internal set; }
        public float RingRadius { get; internal set; }
        public float RingCentreY { get; internal set; }
        /// <summary>
        /// The rise is how far the medallion reaches above the capsule top, taking the larger of
        /// the ring's radius and the fixed 56-px figure, and never below zero.
        /// </summary>
        public float RingRise => HasMedallion ? System.Math.Max(0f, System.Math.Max(RingRadius - RingCentreY, 56f - RingCentreY - 6f)) : 0f;
        /// <summary>How far the ring hangs past the capsule's bottom edge.</summary>
        public float RingHang => HasMedallion ? System.Math.Max(0f, RingCentreY + 56f - BoxHeight) : 0f;

        public float RibbonHang => RibbonWidth > 0f ? System.Math.Max(0f, RibbonTop + 44f - BoxHeight) : 0f;

        /// <summary>
        /// The extent reaches past the box by whichever hangs lower, the ring or the ribbon, so the
        /// page grows to fit both.
        /// </summary>
        public override float Extent => ContentY + BoxHeight + System.Math.Max(RingHang, RibbonHang);

        /// <summary>The capsule's box.</summary>
        public Rect Box => Rect.MinMaxRect(BoxX0, Top, BoxX1, Top + BoxHeight);
        public float BoxX0 { get; internal set; }
        public float BoxX1 { get; internal set; }
        public float BoxHeight { get; internal set; }
        public float TextX { get; internal set; }       // the text's left edge

        // --- Hit testing.

        /// <summary>The white card itself - stem and beak are its geometry, not hittable space.</summary>
        public Rect Face => Side == PromptSide.Left
            ? Rect.MinMaxRect(BoxX0, Top + 8.5f, BoxX1 - 21f, Top + BoxHeight - 9f)     // the stem starts at the right edge
            : Rect.MinMaxRect(BoxX0 + 21f, Top + 8.5f, BoxX1, Top + BoxHeight - 9f);     // ... and at the left

        /// <summary>The ring's centre, in the block's own space.</summary>
        public Vector2 RingCentre => new Vector2(RingCentreX, Top + RingCentreY);

        public Rect Ribbon => new Rect(RibbonX0, Top + RibbonTop, RibbonWidth, 44f);

        /// <summary>y of the first line's baseline.</summary>
        public float FirstBaseline => Top + 8.5f + (Cjk ? 1.1800001f : 0.9625f) * FontSize;

        /// <summary>
        /// Where token k's pen starts: the text indents past the medallion and each pen moves
        /// on between word pens; every row starts at the same x.
        /// </summary>
        public Vector2 PenOf(int k)
        {
            int row = RowOf(k);
            // Every row starts at TextX and rows step down by the leading from the first baseline.
            return new Vector2(TextX + Tokens.PenX(Rows[row].First, k), FirstBaseline + row * Leading);
        }

        internal PromptCapsuleBlock(int line, string text, PromptMeasuredTokens tokens, IReadOnlyList<PromptRow> rows,
            float fontSize, float leading, bool cjk, PromptSide side, string name, bool hasMedallion)
            : base(line, text, tokens, rows, fontSize, leading)
        {
            Cjk = cjk; Side = side; Name = name; HasMedallion = hasMedallion;
        }
    }
}
