namespace Syretec
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Pure grid algebra for the floor-row ability cells.</summary>
    public static class AnswerAbilityCardLayout
    {
        public const int MaxAbilities = 8;
        public const float TitleFontSizeMin = 10f;
        public const float SingleWidth = 0.42f;

        // Row heights and the gap between rows, as fractions of the panel's height.
        public const float TallRowHeight = 0.20f;
        public const float CompactRowHeight = 0.14f;
        public const float RowGap = 0.012f;

        /// <summary>Gap between columns, as a fraction of the panel's width.</summary>
        public const float ColumnGap = 0.008f;
        public const float BottomMargin = 0.10f;

        /// <summary>Fixed inset before a cell's icon.</summary>
        public const float IconInset = 5f;
        public const float TextInsetY = 2f;
        public const float MinPadding = 2f;

        /// <summary>Two rows from three badges on, one row below that.</summary>
        public static int Rows(int count) =>
            count >= 3 ? 2 : count > 0 ? 1 : 0;

        public static float RowHeight(int count) =>
            Rows(count) == 2 ? CompactRowHeight : TallRowHeight;

        /// <summary>The floor's height for a given badge count: every row's height plus a small top gap.</summary>
        public static float BandTop(int count) =>
            count > 0 ? BottomMargin + Rows(count) * RowHeight(count) + 0.02f : BottomMargin;

        /// <summary>The largest font size for a given badge count; a lone badge gets the most.</summary>
        public static float FontSizeMax(int count) =>
            count == 1 ? 30f : Rows(count) == 1 ? 23f : 17f;

        /// <summary>
        /// The scoreboard's ability table, computed once. <paramref name="nameWidths"/>
        /// are the names' widths measured at <b>unit font size</b>, <paramref name="panel"/>
        /// the board's size in pixels and <paramref name="lineHeight"/> one em of the text
        /// font. Returns nothing to draw for no badges or a panel without area.
        /// </summary>
        public static Arrangement Arrange(
            IReadOnlyList<float> nameWidths,
            Vector2 panel,
            bool showVotes,
            float lineHeight,
            float tipShare)
        {
            // Badges past MaxAbilities are dropped; a null list counts as none and returns the
            // empty arrangement below.
            var count = Mathf.Min(nameWidths?.Count ?? 0, MaxAbilities);
            if (count == 0 || panel.x <= 0f || panel.y <= 0f)
                return new Arrangement(Array.Empty<Rect>(), Array.Empty<float>(), TitleFontSizeMin, 0f, 0f, 0f);

            var rows = Rows(count);
            var rowHeight = RowHeight(count);
            // Cell height excludes the row gap, so at two rows on a 500 px panel it is 500 * (0.14
            // - 0.012) = 64 px.
            var cell = panel.y * (rowHeight - RowGap); // the cell's height, in pixels here
            // The icon fills the cell less the text insets above and below, but never drops below
            // 12 px.
            var iconSize = Mathf.Max(12f, cell - 2f * TextInsetY);
            var tipInset = tipShare * cell; // the vote's share of its height, in pixels
            var maxPadding = rows == 2 ? 4f : 8f;

            // The starting font is the largest that fits one line in the cell, capped by the
            // count's maximum; lineHeight is floored so a zero em cannot divide by zero.
            var minFont = Mathf.Min(FontSizeMax(count), (cell - 2f * TextInsetY) / Mathf.Max(0.01f, lineHeight));

            var content = AnswerCardLayout.Content(count, showVotes);
            // Ceiling of count over rows puts the odd badge on the first row: five badges split
            // three then two.
            var firstRow = (count + rows - 1) / rows;
            var gapWidth = panel.x * ColumnGap;

            var padding = new float[count];

            // Each row shares its surplus out as padding, and the font is the
            // largest that every row can fit.
            var safeFont = minFont;
            // First pass: per-row padding and the one font size every row can share, so the rows'
            // text matches.
            for (int row = 0, first = 0; row < rows; row++)
            {
                var n = Columns(row, count, firstRow);
                var available = Available(count, n, panel.x, content, gapWidth);
                var nameEm = 0f;
                for (var i = first; i < first + n; i++)
                    nameEm += Mathf.Max(0.01f, nameWidths[i]);

                // An even share of the row's surplus, clamped between the
                // minimum and maximum padding.
                var pad = Mathf.Clamp((available - n * (IconInset + iconSize + tipInset) - nameEm * minFont)
                    / (2f * n), MinPadding, maxPadding);
                for (var i = first; i < first + n; i++)
                    padding[i] = pad;

                // The shared font can only fall here, to the tightest row's fit.
                safeFont = Mathf.Min(safeFont,
                    (available - n * Fixed(iconSize, tipInset, pad)) / nameEm);
                // Advances by the same count the row just used, so the index walks the badges in
                // row order.
                first += Columns(row, count, firstRow);
            }

            // The floor wins over fit, so a crowded row can end up wider than its space; EvenOut
            // then scales it down.
            safeFont = Mathf.Max(TitleFontSizeMin, safeFont);

            var cells = new Rect[count];
            // Second pass: actual cell widths at the shared font, now that every row agrees on it.
            for (int row = 0, first = 0; row < rows; row++)
            {
                var n = Columns(row, count, firstRow);
                var available = Available(count, n, panel.x, content, gapWidth);

                var widths = new float[n];
                for (var i = 0; i < n; i++)
                    widths[i] = Fixed(iconSize, tipInset, padding[first + i])
                        + Mathf.Max(0.01f, nameWidths[first + i]) * safeFont;

                // One badge takes the whole width available to it.
                if (count == 1) widths[0] = available;
                else EvenOut(widths, available);

                var width = gapWidth * (n - 1);
                foreach (var w in widths) width += w;

                // Each row is centred on the content band rather than left-aligned, so a shorter
                // second row sits in the middle.
                var x = content.center.x * panel.x - width * 0.5f;
                // Row 0 is the top row: with two rows it sits one row height above the bottom
                // margin.
                var bottom = BottomMargin + (rows - row - 1) * rowHeight;
                for (var i = 0; i < n; i++)
                {
                    // Rects are stored as panel fractions so they survive a panel resize; the
                    // height is the row less its gap.
                    cells[first + i] = new Rect(x / panel.x, bottom, widths[i] / panel.x, rowHeight - RowGap);
                    x += widths[i] + gapWidth;
                }
                first += n;
            }

            return new Arrangement(cells, padding, safeFont, iconSize, tipInset, cell);
        }

        /// <summary>
        /// Only two rows are supported: any row after the first takes every badge left over.
        /// </summary>
        static int Columns(int row, int count, int firstRow) =>
            row == 0 ? Mathf.Min(firstRow, count) : count - firstRow;

        /// <summary>
        /// A lone badge gets a fixed share of the panel rather than the content band, less no gaps.
        /// </summary>
        static float Available(int count, int columns, float panelWidth, Rect content, float gap) =>
            count == 1
                ? panelWidth * SingleWidth
                : panelWidth * content.width - (columns - 1) * gap;

        /// <summary>
        /// Everything in a cell but its name: icon inset, icon, padding on both sides and the vote
        /// tip.
        /// </summary>
        static float Fixed(float iconSize, float tipInset, float padding) =>
            IconInset + iconSize + 2f * padding + tipInset;

        /// <summary>Stretches <paramref name="widths"/> to fill <paramref name="available"/>: scaled down proportionally when over budget, otherwise the narrower columns are raised to an even share.</summary>
        static void EvenOut(float[] widths, float available)
        {
            var sum = 0f;
            foreach (var w in widths) sum += w;
            // Scaling keeps the ratio between columns, so names stay in proportion even when
            // squeezed.
            if (sum >= available) // over-tight: box rather than overlap
            {
                for (var i = 0; i < widths.Length; i++)
                    widths[i] *= available / sum;
                return;
            }

            // Columns at least as wide as the average share keep their width;
            // the rest are raised to the share of what remains.
            var order = (float[])widths.Clone();
            Array.Sort(order);
            var remaining = available;
            // Walks from the widest column down; each one already at or above the even share of
            // what is left keeps its width and leaves the pool.
            for (var k = 0; k < order.Length; k++)
            {
                var share = remaining / (order.Length - k);
                // The last column always takes the else branch, so the loop always ends by raising
                // the others.
                if (share <= order[order.Length - 1 - k] && k < order.Length - 1)
                    remaining -= order[order.Length - 1 - k];
                else
                {
                    // Widths at or above the share are left as they are; only narrower ones rise
                    // to it.
                    for (var i = 0; i < widths.Length; i++)
                        widths[i] = Mathf.Max(widths[i], share);
                    return;
                }
            }
        }

        /// <summary>
        /// Height is the cell height in pixels; Badges are fractions of the panel.
        /// </summary>
        public readonly struct Arrangement
        {
            /// <summary>Bottom-left anchored, as fractions of the panel.</summary>
            public readonly Rect[] Badges;
            public readonly float[] Padding;
            public readonly float FontSize;
            public readonly float IconSize;
            public readonly float TipInset;
            public readonly float Height;

            public Arrangement(Rect[] badges, float[] padding, float fontSize, float iconSize, float tipInset, float height)
            {
                Badges = badges;
                Padding = padding;
                FontSize = fontSize;
                IconSize = iconSize;
                TipInset = tipInset;
                Height = height;
            }
        }
    }
}
