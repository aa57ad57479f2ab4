using System;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Pure layout maths for the card's left-right pictogram. Nothing in or out touches a
    /// MonoBehaviour - it is all proportions.
    ///
    /// A row holds a left item, an optional arrow and a right item. An item is a square, a stack of
    /// stickers, a loot pile or a caption (a voter group or another glyph). Stickers stack at a fixed
    /// overlap (<see cref="StickerStep"/>) and wrap onto more lines past <see cref="StickersPerRow"/>.
    ///
    /// A row scales to fit both its band's height and its width; when the width is what squeezes it,
    /// the squeeze never goes below <see cref="MinCentredScaleShare"/> of what the height allows, and
    /// never below 0.05.
    ///
    /// Two lines split the card's height: the first takes the larger band, the second
    /// <see cref="SecondRowShare"/> of it, <see cref="RowGap"/> apart (<see cref="BandHeight(int, int, float, float)"/>,
    /// <see cref="RowCenterY(int, int, float, float, float)"/>).
    /// </summary>
    public static class VoteCardPictogramLayout
    {
        /// <summary>The square's size.</summary>
        public const float SquareWidth = 156f;

        public const float SquareHeight = 118f;

        public const float ArrowWidth = 78f;

        public const float ArrowHeight = 55f;

        /// <summary>A sticker's full size.</summary>
        public const float StickerSize = 156f;

        public const float Gap = 22f;

        public const float StackedSquareGap = 4f;

        /// <summary>
        /// How far the layers of a stack step, as a share of ONE sticker.
        /// </summary>
        public const float StickerStep = 0.42f;

        /// <summary>The step a stack is laid at when it is squeezed to its narrowest.</summary>
        public const float MinStickerStep = 0.42f;

        /// <summary>The stack's narrowest scale.</summary>
        public const float MinStickerScale = 0.8f;

        /// <summary>The air beside a stack that its narrowest width may give up.</summary>
        public const float StickerGutter = 14f;

        /// <summary>
        /// A sticker's width on its row, as a share of its size.
        /// </summary>
        public const float StickerFootprint = 0.82f;

        /// <summary>
        /// How far a sticker's disc sits below its allotment's centre, as a share of its size.
        /// </summary>
        public const float StickerDiscDrop = 0.085f;

        /// <summary>The loot pile's width, as a share of a square's.</summary>
        public const float PileWidth = 0.92f;

        /// <summary>The loot pile's height, as a share of a square's width.</summary>
        public const float PileHeight = 0.9f;

        /// <summary>
        /// A stack holds at most this many stickers on one line.
        /// </summary>
        public const int StickersPerRow = 3;

        /// <summary>Past this a stack is three lines; up to it (and past <see cref="StickersPerRow"/>) two.</summary>
        public const int StickersInTwoRows = 8;

        /// <summary>The row span between two lines of a stacked pack, in sticker heights.</summary>
        public const float StackRowStep = 0.52f;

        /// <summary>The floor of the stack's shrink.</summary>
        public const float MinStackScale = 0.5f;

        public const float StackBandShare = 1.15f;

        /// <summary>The voter fan's narrowest step.</summary>
        public const float MinVoterFanStep = 0.14f;

        /// <summary>A voter's bust share of its window - it is a portrait, not a sticker.</summary>
        public const float VoterBust = 0.7f;

        /// <summary>How far each further voter in a group steps, in busts.</summary>
        public const float VoterFanStep = 0.4f;

        /// <summary>A bust's share of its window for any glyph that is not a voter group.</summary>
        public const float LoneVoterBust = 0.95f;

        /// <summary>The second line's band as a share of the first's; also a lone figure's width over its bust.</summary>
        public const float SecondRowShare = 0.9f;

        /// <summary>
        /// A caption's width, in squares, for the glyph that is not drawn as a bust.
        /// </summary>
        public const float CaptionWidth = 1.2f;

        public const float RowGap = 3f;

        /// <summary>
        /// A line's FULL height. A line's scale is judged against its share of this.
        /// </summary>
        public const float RowHeight = 118f;

        /// <summary>
        /// A band no shorter than this is still TWO lines' room.
        /// </summary>
        public const float MinTwoRowBand = 44f;

        /// <summary>
        /// A row squeezed by its width still keeps at least this share of the scale its height allows.
        /// </summary>
        public const float MinCentredScaleShare = 0.9f;

        /// <summary>The largest scale a row is drawn at.</summary>
        public const float MaxRowScale = 1f;

        /// <summary>How much taller a row with a labelled arrow stands.</summary>
        public const float LabelledRowRise = 18f;

        public const float StackedPairShare = 1f;

        /// <summary>
        /// The floor of the squeeze on what is left of a row beside its squares.
        /// </summary>
        public const float MinRestScale = 0.42f;

        /// <summary>
        /// The gap between a line and the note line under it.
        /// </summary>
        public const float NoteRowGap = 26f;

        public static int StackRows(int count)
        {
            if (count <= 0) return 0;
            if (count <= StickersPerRow) return 1;
            // 4 to 8 stickers take two lines, 9 or more take three; the count never grows past
            // three lines.
            return count <= StickersInTwoRows ? 2 : 3;
        }

        /// <summary>
        /// How many stickers sit on the stack's WIDEST line.
        /// </summary>
        public static int StackPerRow(int count)
        {
            if (count <= 0) return 0;
            // Ceiling division by the line count: 7 stickers on 2 lines gives 4 on the widest.
            return (count + StackRows(count) - 1) / StackRows(count);
        }

        /// <summary>
        /// A stack's height at a scale - each line below the first is one
        /// <see cref="StackRowStep"/> down, and the bottom one is one <see cref="StickerFootprint"/> tall.
        /// </summary>
        public static float StackHeight(int count, float size) =>
            count <= 0
                ? 0f
                : size * (StickerFootprint + (StackRows(count) - 1) * StackRowStep);

        /// <summary>
        /// How tall a figure stands in its window: a bust, never the sticker's full height -
        /// and a lone figure's is larger than a voter group's.
        /// </summary>
        public static float BustOf(VoteCardCaptionGlyph glyph) =>
            glyph == VoteCardCaptionGlyph.Voters ? VoterBust : LoneVoterBust;

        /// <summary>
        /// How wide a caption's figures are at their natural size - voters stand overlapping,
        /// each one past the first <see cref="VoterFanStep"/> further on.
        /// </summary>
        public static float VoterGroupWidth(VoteCardCaptionGlyph glyph, int hoods = 3)
        {
            float bust = SquareWidth * BustOf(glyph);
            switch (glyph)
            {
                case VoteCardCaptionGlyph.Acquire:
                    return SquareWidth * CaptionWidth;
                case VoteCardCaptionGlyph.Voters:
                    // Voter groups of 0, 1 or 2 hoods all take one fan step, so the width never
                    // falls below 0.86 + 0.4 busts. Three hoods: 156 * 0.7 * 1.66, about 181.3.
                    return bust * (0.86f + Math.Max(1, hoods - 1) * VoterFanStep);
                default:
                    // A lone figure's width is its bust times SecondRowShare: 156 * 0.95 * 0.9,
                    // about 133.4.
                    return bust * SecondRowShare;
            }
        }

        /// <summary>
        /// How many of a row's <paramref name="wanted"/> lines stand in its band - one where the band cannot
        /// split into two that each read as a line (<see cref="MinTwoRowBand"/>), two otherwise.
        /// </summary>
        public static int RowsThatFit(int wanted, float height) =>
            wanted <= 1
                ? Math.Max(0, wanted)
                : (height - RowGap) / 2f >= MinTwoRowBand
                    ? 2
                    : 1;

        /// <summary>
        /// A row's height: a labelled arrow raises it by <see cref="LabelledRowRise"/>, unless it is a gold transfer.
        /// </summary>
        public static float RowHeightOf(VoteCardPictogramRow row)
        {
            if (row == null) return RowHeight;
            // A stacked pair of squares is judged against the full RowHeight rather than a
            // square's height; both are 118 as set.
            float height = HasStackedPair(row) ? RowHeight : SquareHeight;
            // A label rises the row only when an arrow is drawn to carry it.
            if (row.ArrowLabel == null || row.Arrow == VoteCardPictogramArrow.None) return height;
            // A yellow arrow with a label that is not per voter keeps the plain height.
            return IsGoldTransfer(row) ? height : height + LabelledRowRise;
        }

        public static bool IsGoldTransfer(VoteCardPictogramRow row) =>
            row != null
            && row.ArrowLabel != null
            && !row.ArrowLabelPerVoter
            && row.Arrow == VoteCardPictogramArrow.Yellow;

        public static bool HasStackedPair(VoteCardPictogramRow row) =>
            row != null
            && ((row.Left.Kind == VoteCardPictogramItemKind.Square && row.Left.Second != null)
                || (row.Right.Kind == VoteCardPictogramItemKind.Square && row.Right.Second != null));

        public static float ScaleFor(VoteCardPictogramRow row, float width, float bandHeight) =>
            ScaleForWidth(row, width, bandHeight, MaxRowScale);

        /// <summary>
        /// The row's scale in a band of <paramref name="width"/> by <paramref name="bandHeight"/>.
        /// </summary>
        public static float ScaleForWidth(VoteCardPictogramRow row, float width, float bandHeight, float maxScale)
        {
            // Height bounds the scale first: a band of 59 on a plain 118 row allows 0.5, capped at
            // maxScale.
            float heightScale = Mathf.Min(bandHeight / RowHeightOf(row), maxScale);
            float natural = NaturalWidth(row, true);
            float laidOut = LaidOutWidth(row, true);
            float fit = natural > 0f ? Mathf.Min(heightScale, width / natural) : heightScale;
            // With no arrow the laid-out width equals the natural one, so centred and fit agree
            // unless height is the tighter bound.
            float centred = laidOut > 0f ? width / laidOut : fit;
            // When the centred layout is narrower than the fit, the scale may drop to centred but
            // never below 90% of fit, so a row may overflow its width a little rather than shrink
            // far. Example: fit 1, centred 0.6 gives 0.9.
            float scale = centred >= fit ? fit : Mathf.Max(centred, fit * MinCentredScaleShare);
            // The 0.05 floor keeps a zero or negative band from giving a zero or negative scale.
            return Mathf.Max(0.05f, scale);
        }

        public static float ScaleFor(VoteCardPictogramRow row, float leftRoom, float rightRoom, float bandHeight) =>
            ScaleFor(row, leftRoom, rightRoom, bandHeight, MaxRowScale);

        /// <summary>
        /// The row's scale when the arrow's two sides have different room.
        /// </summary>
        public static float ScaleFor(VoteCardPictogramRow row, float leftRoom, float rightRoom, float bandHeight, float maxScale)
        {
            // Equal rooms within half a unit, no arrow, or a null row fall back to the symmetric
            // rule on the summed width.
            if (row == null || row.Arrow == VoteCardPictogramArrow.None || Math.Abs(leftRoom - rightRoom) < 0.5f)
                return ScaleForWidth(row, leftRoom + rightRoom, bandHeight, maxScale);

            float heightScale = Mathf.Min(bandHeight / RowHeightOf(row), maxScale);
            float natural = NaturalWidth(row, true);
            float fit = natural > 0f ? Mathf.Min(heightScale, (leftRoom + rightRoom) / natural) : heightScale;
            float arrowHalf = ArrowWidth / 2f + Gap;
            // Each side must hold half the arrow, one gap and its own narrowest item; the tighter
            // side sets the scale.
            float side = Mathf.Min(
                leftRoom / (arrowHalf + ItemMinWidth(row.Left)),
                rightRoom / (arrowHalf + ItemMinWidth(row.Right)));
            // The same 90% floor as in ScaleForWidth applies, so a cramped side may overflow
            // slightly.
            float scale = side >= fit ? fit : Mathf.Max(side, fit * MinCentredScaleShare);
            return Mathf.Max(0.05f, scale);
        }

        /// <summary>
        /// The scale of what is left of a row beside its squares, once the squares are drawn at
        /// <paramref name="squareScale"/> - never below <see cref="MinRestScale"/>.
        /// </summary>
        public static float RestScale(VoteCardPictogramRow row, float width, float squareScale, float cap)
        {
            if (row == null) return cap;
            // Only square items count as squares here; their full width is used, since a square
            // has no narrower form.
            float squares = (row.Left.Kind == VoteCardPictogramItemKind.Square ? ItemWidth(row.Left) : 0f)
                + (row.Right.Kind == VoteCardPictogramItemKind.Square ? ItemWidth(row.Right) : 0f);
            float rest = NaturalWidth(row, true) - squares;
            // Nothing but squares (within half a unit) leaves nothing to squeeze, so the cap is
            // returned.
            if (rest <= 0.5f) return cap;
            // Example: width 400, one square at 1 and a 200-wide rest gives (400 - 156) / 200 =
            // 1.22, then clamped to [0.42, cap].
            return Mathf.Clamp((width - squares * squareScale) / rest, MinRestScale, cap);
        }

        /// <summary>
        /// Where an arrow row starts: its arrow centred on <paramref name="centerX"/>, pushed back inside the box.
        /// </summary>
        public static float ArrowRowLeft(float leftWidth, float arrowWidth, float gap, float rightWidth, float centerX, float boxLeft, float boxRight)
        {
            float total = leftWidth + gap + arrowWidth + gap + rightWidth;
            float left = centerX - arrowWidth / 2f - gap - leftWidth;
            // Pushing back from the right runs first and the left edge wins, so a row wider than
            // its box starts at boxLeft and spills past the right.
            if (left + total > boxRight) left = boxRight - total;
            if (left < boxLeft) left = boxLeft;
            return left;
        }

        /// <summary>
        /// A row's width as it is laid out - an arrow row keeps its arrow centred, so both sides take the wider one's room.
        /// </summary>
        public static float LaidOutWidth(VoteCardPictogramRow row, bool compressed = false)
        {
            if (row == null) return 0f;
            if (row.Arrow == VoteCardPictogramArrow.None) return NaturalWidth(row, compressed);
            // Both sides are sized to the wider item so the arrow stays at the centre: 2 * 156 +
            // 78 + 44 = 434 for two squares.
            return ArrowWidth + 2f * Gap + 2f * Math.Max(Width(row.Left, compressed), Width(row.Right, compressed));
        }

        public static float NaturalWidth(VoteCardPictogramRow row, bool compressed = false)
        {
            if (row == null) return 0f;
            float width = Width(row.Left, compressed) + Width(row.Right, compressed);
            // An arrow row spends one gap on each side of the arrow; without an arrow, a single
            // gap separates the two items, and only when a right item exists.
            if (row.Arrow != VoteCardPictogramArrow.None)
                width += ArrowWidth + 2f * Gap;
            else if (row.Right.Kind != VoteCardPictogramItemKind.None)
                width += Gap;
            return width;
        }

        public static float ArrowRowLeft(float leftWidth, float arrowWidth, float gap, float rightWidth, float centerX, float width) =>
            ArrowRowLeft(leftWidth, arrowWidth, gap, rightWidth, centerX, centerX - width / 2f, centerX + width / 2f);

        private static float Width(VoteCardPictogramItem item, bool compressed) =>
            compressed ? ItemMinWidth(item) : ItemWidth(item);

        /// <summary>
        /// An item's narrowest width: a sticker stack squeezed to <see cref="MinStickerScale"/>, less its gutter.
        /// </summary>
        public static float ItemMinWidth(VoteCardPictogramItem item)
        {
            // Only sticker stacks have a narrower form; every other kind keeps its full width.
            if (item == null || item.Kind != VoteCardPictogramItemKind.Stickers) return ItemWidth(item);
            // The narrowest stack never falls below one squeezed sticker's footprint: 156 * 0.8 *
            // 0.82, about 102.3.
            return Math.Max(
                StickerSize * MinStickerScale * StickerFootprint,
                StickersWidth(item.Stickers.Count, StickerSize * MinStickerScale, MinStickerStep) - StickerGutter);
        }

        public static float StickersWidth(int count, float size, float step) =>
            count <= 0
                ? 0f
                : size * (StickerFootprint + (StackPerRow(count) - 1) * step);

        public static float ItemWidth(VoteCardPictogramItem item)
        {
            if (item == null) return 0f;
            switch (item.Kind)
            {
                case VoteCardPictogramItemKind.Square:
                    return SquareWidth;
                case VoteCardPictogramItemKind.Stickers:
                    // Three stickers at full size: 156 * (0.82 + 2 * 0.42) = 258.96.
                    return StickersWidth(item.Stickers.Count, StickerSize, StickerStep);
                case VoteCardPictogramItemKind.LootPile:
                    return SquareWidth * PileWidth;
                case VoteCardPictogramItemKind.Caption:
                    return VoterGroupWidth(item.Glyph, item.Hoods);
                default:
                    return 0f;
            }
        }

        public static float RowCenterY(int index, int rows, float centerY, float height) =>
            RowCenterY(index, rows, centerY, height, RowGap);

        /// <summary>
        /// A line's centre: the first line is held at the top of the height, the second below it.
        /// </summary>
        public static float RowCenterY(int index, int rows, float centerY, float height, float gap)
        {
            // A lone line, or none, sits on the centre itself.
            if (rows <= 1) return centerY;
            float top = centerY + height / 2f;
            float first = BandHeight(0, rows, height, gap);
            // An index of zero or less is the first line; any higher index is placed as the
            // second.
            if (index <= 0) return top - first / 2f;
            return top - first - gap - BandHeight(1, rows, height, gap) / 2f;
        }

        public static float BandHeight(int index, int rows, float height) =>
            BandHeight(index, rows, height, RowGap);

        /// <summary>
        /// A line's band: one line takes the whole height, of two the second takes <see cref="SecondRowShare"/> of the first.
        /// </summary>
        public static float BandHeight(int index, int rows, float height, float gap)
        {
            if (rows <= 1) return height;
            // Two lines share the height less one gap as 1 : 0.9. A height of 118 with gap 3 gives
            // 60.5 and 54.45.
            float first = (height - gap) / (1f + SecondRowShare);
            // Every index past zero gets the second band, so a third line would overlap the
            // second.
            return index > 0 ? first * SecondRowShare : first;
        }

        public static float BandHeight(int rows, float height) => BandHeight(0, rows, height);
    }
}
