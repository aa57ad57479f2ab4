using System.Collections.Generic;
using UnityEngine;
using Math = System.Math;

namespace Syretec.ReadingPrompt
{
    /// <summary>Where the word is, where the stage is, and what is over what.</summary>
    public readonly struct PromptInk
    {
        public PromptInk(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public float Left { get; }
        public float Right { get; }
        public float Top { get; }
        public float Bottom { get; }
    }

    /// <summary>
    /// Whose turn the strip takes as each line begins and ends: a narrator line raises its own
    /// sheet, any other line takes the strip down.
    /// </summary>
    public sealed class NarratorStagePlan
    {
        /// <summary>The length of the narrator's sheet rise.</summary>
        public const float RiseSeconds = 0.35f;

        /// <summary>The wait between the narration ending and its sheet descending.</summary>
        public const float SinkDelay = 0.15f;

        /// <summary>The length of the narrator's sheet descent.</summary>
        public const float SinkSeconds = 0.25f;

        public const float HairAboveBottom = 492f;
        public const float HairAir = 8f;
        public const float MaxSink = 120f;

        private readonly bool[] riseAtBegin;
        private readonly bool[] downAtBegin;
        private readonly bool[] sinkAfterEnd;

        private NarratorStagePlan(int count)
        {
            riseAtBegin = new bool[count];
            downAtBegin = new bool[count];
            sinkAfterEnd = new bool[count];
        }

        /// <summary>
        /// The strip's ownership per line. Unnarrated plans take the strip down on every line.
        /// A narration line sinks after its end when the next non-empty line is not narration;
        /// lines before <paramref name="firstLine"/> look no further than it.
        /// </summary>
        public static NarratorStagePlan For(PromptLinePlan plan, bool narrated, int firstLine = 0)
        {
            var result = new NarratorStagePlan(plan.Count);
            for (int i = 0; i < plan.Count; i++)
            {
                var line = plan[i];
                if (line.IsEmpty)
                    continue;

                if (!(line.IsNarration && narrated))
                {
                    result.downAtBegin[i] = true; // not narration: it takes the strip
                    continue;
                }

                result.riseAtBegin[i] = true;   // a narrator line always may: own sheet up, own sheet down
                // A line before firstLine looks ahead no further than firstLine, so the lines
                // before the starting point decide their sink among themselves.
                int limit = i < firstLine ? Math.Min(firstLine, plan.Count) : plan.Count;
                for (int j = i + 1; j < limit; j++)
                    if (!plan[j].IsEmpty)
                    {
                        // Only the nearest non-empty line after it counts; if none is found, the
                        // sheet is left up.
                        result.sinkAfterEnd[i] = !plan[j].IsNarration;
                        break;
                    }
            }

            return result;
        }

        public bool RisesAtLineBegan(int line) =>
            line >= 0 && line < riseAtBegin.Length && riseAtBegin[line];

        /// <summary>
        /// What happens to the strip as a line begins, derived from the lists: a rise is skipped
        /// when the previous narration's sheet still stands, and a descent when the strip is
        /// already down.
        /// </summary>
        public NarratorCue AtLineBegan(int line)
        {
            if (line < 0 || line >= riseAtBegin.Length)
                return NarratorCue.None;

            int previous = Previous(line);
            if (riseAtBegin[line])
                return previous >= 0 && riseAtBegin[previous] && !sinkAfterEnd[previous]
                    ? NarratorCue.None
                    : NarratorCue.Rise;

            if (!downAtBegin[line])
                return NarratorCue.None;

            // The strip is already down when the previous line took it down or sank after its end.
            return previous >= 0 && (downAtBegin[previous] || sinkAfterEnd[previous])
                ? NarratorCue.None
                : NarratorCue.Sink;
        }

        public bool SinksAfterLineEnded(int line) =>
            line >= 0 && line < sinkAfterEnd.Length && sinkAfterEnd[line];

        /// <summary>The nearest earlier line that takes the strip either way.</summary>
        private int Previous(int line)
        {
            // Math.Min keeps an out-of-range line from indexing past the arrays.
            for (int j = Math.Min(line, riseAtBegin.Length) - 1; j >= 0; j--)
                if (riseAtBegin[j] || downAtBegin[j])
                    return j;

            return -1;
        }

        /// <summary>How far the sheet must travel down to leave its last line clear of the card below.</summary>
        public static float SinkUnder(float pageBottom, float canvasHeight)
        {
            // The strip's top edge, measured down from the top of the canvas: 492 units above the
            // bottom.
            float strip = canvasHeight - HairAboveBottom;
            // A sheet sinks only when its bottom comes within 8 units of the strip. With a 1080
            // canvas the strip is at 588, so a bottom at 600 sinks 20, and the sink never passes
            // 120.
            return pageBottom > strip - HairAir
                ? Math.Min(MaxSink, pageBottom + HairAir - strip)
                : 0f;
        }
    }

    /// <summary>One fit of a sentence on the stage's bubble, at the candidate's own size.</summary>
    public sealed class PromptBubbleText
    {
        /// <summary>The capsule's padding as fractions of its own size, so every bubble wears the same line.</summary>
        public const float PadX = 0.85f;
        public const float PadY = 0.55f;

        /// <summary>The over-the-head emphasis scale.</summary>
        public const float OverHeadScale = 1.4f;

        public PromptCapsuleBlock Capsule { get; }

        /// <summary>The column this fit wrapped to.</summary>
        public float Width { get; }

        /// <summary>The presentational enlargement: rows, glyphs and paper together, never the contents.</summary>
        public float Scale { get; }

        /// <summary>Whether this fit was wrapped at a column narrowed by the bubble's scale.</summary>
        public bool WrapsSooner { get; }

        public float FontSize => Scale * Capsule.FontSize;
        public float Leading => Scale * Capsule.Leading;
        public IReadOnlyList<PromptRow> Rows { get; }
        public IReadOnlyList<int> CapsuleRows { get; }
        public int Count => Rows.Count;

        /// <summary>The rows' own sentence, one row per line.</summary>
        public string BrokenText()
        {
            var sb = new System.Text.StringBuilder();
            var tokens = Capsule.Tokens.Tokens;

            for (int r = 0; r < Rows.Count; r++)
            {
                if (r > 0)
                    sb.Append('\n');

                for (int k = Rows[r].First; k < Rows[r].End; k++)
                {
                    sb.Append(tokens[k].Text);
                    // No space after the last token of a row, so each line carries no trailing
                    // blank.
                    if (k < Rows[r].End - 1 && tokens[k].SpaceAfter)
                        sb.Append(' ');
                }
            }

            return sb.ToString();
        }
        public float TextWidth { get; }
        public float TextHeight { get; }

        /// <summary>The paper behind the text, padded exactly as the capsule's glyph table is laid out.</summary>
        public float PaperWidth { get; }
        public float PaperHeight { get; }

        private PromptBubbleText(PromptCapsuleBlock capsule, float width, IReadOnlyList<PromptRow> rows,
                                 IReadOnlyList<int> capsuleRows, float scale, bool wrapsSooner)
        {
            Capsule = capsule;
            Width = width;
            Rows = rows;
            CapsuleRows = capsuleRows;
            Scale = scale;
            WrapsSooner = wrapsSooner;

            float size = FontSize;
            float widest = 0f;
            foreach (var row in rows)
                widest = Math.Max(widest, capsule.Tokens.RowWidth(row));

            TextWidth = scale * widest;
            // 0.925 of the font size is the height of one row's ink; each further row adds one
            // leading.
            TextHeight = (rows.Count - 1) * Leading + 0.92499995f * size;
            // Padding scales with the font size, so an enlarged bubble keeps the same proportions.
            PaperWidth = TextWidth + 2 * PadX * size;
            PaperHeight = TextHeight + 2 * PadY * size;
        }

        public static float ScaleOf(BubbleStyle style) =>
            style == BubbleStyle.OverHead ? OverHeadScale : 1f;

        /// <summary>
        /// Every distinct fit of the capsule's rows at each of the <see cref="Widths"/>, then, when
        /// enlarged, at each width divided by the scale.
        /// </summary>
        internal static IReadOnlyList<PromptBubbleText> OptionsFor(PromptCapsuleBlock capsule, float scale)
        {
            var options = new List<PromptBubbleText>();
            var seen = new HashSet<string>(System.StringComparer.Ordinal);

            void add(float w, bool wrapsSooner)
            {
                var rows = new List<PromptRow>();
                var capsuleRows = new List<int>();
                for (int r = 0; r < capsule.Rows.Count; r++)
                    foreach (var row in PromptLineBreaker.Narrowest(capsule.Tokens, capsule.Rows[r].First,
                        capsule.Rows[r].End, w))
                    {
                        rows.Add(row);
                        capsuleRows.Add(r);
                    }

                // Keyed on the rows, so equal rows from two columns are one option.
                var key = new System.Text.StringBuilder();
                foreach (var row in rows)
                    key.Append(row.First).Append(':').Append(row.End).Append(';');
                // Two widths that wrap to the same rows would give duplicate options; only the
                // first width is kept.
                if (seen.Add(key.ToString()))
                    options.Add(new PromptBubbleText(capsule, w, rows, capsuleRows, scale, wrapsSooner));
            }

            foreach (float w in Widths)
                add(w, false);

            // For an enlarged bubble, wrapping at w / scale gives a column whose scaled ink is
            // still about w wide.
            if (scale > 1f)
                foreach (float w in Widths)
                    add(w / scale, true);

            return options;
        }

        /// <summary>The wrap widths the live choice runs with.</summary>
        public static readonly float[] Widths = { 520f, 640f, 760f, 900f };
    }

    /// <summary>One line's place on the stage, in 1920-wide canvas units.</summary>
    public static class PromptGeometry
    {
        public const float CanvasWidth = 1920f;

        /// <summary>The reference height; the canvas scales its fractions with the real height.</summary>
        public const float ReferenceHeight = 1080f;

        public const float PageX0 = 120f;
        public const float PageX1 = 1800f;
        public const float PageTop = 12f;
        public const float FaceInTop = 13f;
        public const float FaceInBottom = 33f;
        public const float PaperX0 = 150f;
        public const float PaperX1 = 1765f;
        public const float OutlineX0 = 146f;
        public const float OutlineX1 = 1774f;

        public const float MinPageHeight = 298f;

        /// <summary>The floors at a 1080 canvas height.</summary>
        public const float ComfortBottomAt1080 = 397f;
        public const float CeilingBottomAt1080 = 720f;

        public static readonly Rect Plaque = Rect.MinMaxRect(1709f, 11f, 1907f, 77f);
        public static readonly Rect Sticker = Rect.MinMaxRect(10f, 4f, 176f, 152f);

        /// <summary>The comfort floor for a sheet's bottom, scaled from 1080 to the canvas height.</summary>
        public static float ComfortBottom(float canvasHeight) => ComfortBottomAt1080 * (canvasHeight / ReferenceHeight);

        /// <summary>The lowest a sheet's bottom may be lifted, scaled from 1080 to the canvas height.</summary>
        public static float CeilingBottom(float canvasHeight) => CeilingBottomAt1080 * (canvasHeight / ReferenceHeight);

        /// <summary>The safe area in canvas units: 96..1824 across, 0.05..0.95 of the height.</summary>
        public static Rect SafeArea(float canvasHeight)
        {
            // Across, the safe area is fixed canvas units; down, it is a fraction of the real
            // height.
            return Rect.MinMaxRect(96f, 0.05f * canvasHeight, 1824f, 0.95f * canvasHeight);
        }

        public const float FirstInk = 60f;
        public const float ColumnX0 = 194f;
        public const float ColumnX1 = 1720f;
        public const float HudAir = 20f;

        public const float FirstRowMaxX = 1688f;
        public const float StageCentreX = CanvasWidth / 2f;
    }
}
