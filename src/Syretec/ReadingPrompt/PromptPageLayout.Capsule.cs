using System;

namespace Syretec.ReadingPrompt {
    public static partial class PromptPageLayout {
        /// <summary>The column the page's blocks share: its left edge and width.</summary>
        const float ColumnLeft = 194f;
        const float ColumnWidth = 1526f;

        /// <summary>The first row of a page-opening block stops short of the page's corner.</summary>
        const float OpeningRowWidth = 1494f;

        /// <summary>
        /// One speaking line as a capsule at size <paramref name="f"/>, its geometry block-local (y down
        /// from the block's top). The capsule hangs from the speaker's side of the column: a speaker with
        /// a face gets the medallion ring at that end, the text indented past it, and the name ribbon
        /// under the ring, covering the box's bottom edge by <see cref="RibbonCover"/> of its height; the
        /// stem (<see cref="EndPanel"/>) is the far end. The box is as wide as the text needs.
        /// </summary>
        static PromptCapsuleBlock Capsule(PromptPlannedLine line, ITextMeasurer measurer, float f, bool cjk,
            float lead, bool opensPage) {
            bool left = line.Side == PromptSide.Left;
            bool medallion = line.Identity != null;
            float ringRadius = MedallionDiameter / 2f;

            // The ring's room at the speaker's end, and the padding at the far end before the stem.
            float nearRoom = medallion ? RingEdge + 2f * ringRadius + RingPad : FarPad;
            float farRoom = FarPad + EndPanel;
            float textWidth = Math.Max(1f, ColumnWidth - nearRoom - farRoom);
            float firstRowWidth = opensPage ? Math.Min(textWidth, OpeningRowWidth - nearRoom - farRoom) : textWidth;
            firstRowWidth = Math.Max(1f, firstRowWidth);
            Func<int, float> widthOfRow = r => r == 0 ? firstRowWidth : textWidth;

            var tokens = PromptLineBreaker.FitTokens(PromptLineBreaker.Tokenize(line.Text), measurer, f,
                Math.Min(textWidth, firstRowWidth));
            var measured = new PromptMeasuredTokens(tokens, measurer, f, 0);
            var rows = PromptLineBreaker.NoOrphan(measured, PromptLineBreaker.Greedy(measured, widthOfRow), widthOfRow, cjk);

            float inkWidth = 0f;
            foreach (var row in rows) inkWidth = Math.Max(inkWidth, measured.RowWidth(row));
            float boxWidth = nearRoom + inkWidth + farRoom;

            var cap = new PromptCapsuleBlock(line.Index, line.Text, measured, rows, f, lead, cjk, line.Side,
                line.DisplayName, medallion);

            cap.BoxHeight = CapsuleHeight(f, Math.Max(1, rows.Count), cjk);
            if (left) {
                cap.BoxX0 = ColumnLeft;
                cap.BoxX1 = ColumnLeft + boxWidth;
                cap.TextX = cap.BoxX0 + nearRoom;
            } else {
                cap.BoxX1 = ColumnLeft + ColumnWidth;
                cap.BoxX0 = cap.BoxX1 - boxWidth;
                cap.TextX = cap.BoxX0 + farRoom;
            }

            if (medallion) {
                cap.RingRadius = ringRadius * RingBodyShare;
                cap.RingCentreX = left ? cap.BoxX0 + RingEdge + ringRadius : cap.BoxX1 - RingEdge - ringRadius;
                // The ring sits on the box's middle, so it rises above a short box and hangs below it.
                cap.RingCentreY = cap.BoxHeight / 2f;
            }

            float ribbon = RibbonWidth(line.DisplayName, measurer);
            if (ribbon > 0f) {
                cap.RibbonWidth = ribbon;
                cap.RibbonTop = cap.BoxHeight - RibbonCover * RibbonHeight;
                cap.RibbonX0 = left
                    ? cap.BoxX0 + RibbonEdge
                    : cap.BoxX1 - RibbonEdge - ribbon;
                // The ribbon keeps clear of the column's edges.
                cap.RibbonX0 = Math.Max(ColumnLeft - RibbonClear, Math.Min(cap.RibbonX0, ColumnLeft + ColumnWidth + RibbonClear - ribbon));
            }

            return cap;
        }
    }
}
