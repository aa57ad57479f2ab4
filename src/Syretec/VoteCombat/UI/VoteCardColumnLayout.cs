/*
 * Sizes a vertical column of execution cards and derives how much it must shrink. Solve picks
 * density metrics from the card count, sums the unscaled column height and turns it into one
 * uniform scale. The result object multiplies each metric by that scale, giving card heights,
 * spacing, font sizes and row positions.
 */
using System;

namespace Syretec.VoteCombat.UI
{
    /// <summary>Numeric column layout for execution cards.
    ///
    /// The column is pill(top) + N·card + (N−1)·spacing + strip(bottom), scaled down
    /// uniformly when it does not fit the available height.</summary>
    public static class VoteCardColumnLayout
    {
        public static VoteCardColumnLayoutResult Solve(int cardCount, float availableHeight)
        {
            // Negative counts are treated as zero.
            var n = Math.Max(0, cardCount);
            // The density for at least one card.
            var m = VoteCardMetrics.For(VoteCardMetrics.DensityFor(Math.Max(1, n)));

            // An empty column still carries one-card metrics and scale 1, and its TotalHeight
            // reports 0.
            if (n == 0)
                return new VoteCardColumnLayoutResult(0, m, 1f);

            var referenceHeight = m.PillOverhang
                                  + n * m.DesignHeight
                                  + (n - 1) * m.Spacing
                                  + m.StripOverhang;

            // The budget is at least 1, so a zero or negative height cannot produce a zero or
            // negative scale. For example, a reference height of 500 against 400 available gives a
            // scale of 0.8. At or under budget the scale stays 1, so cards never grow.
            var budget = Math.Max(1f, availableHeight);
            var scale = referenceHeight <= budget ? 1f : budget / referenceHeight;

            return new VoteCardColumnLayoutResult(n, m, scale);
        }
    }

    public sealed class VoteCardColumnLayoutResult
    {
        public VoteCardColumnLayoutResult(int cardCount, VoteCardMetrics metrics, float scale)
        {
            CardCount = cardCount;
            Metrics = metrics;
            Scale = scale;
        }

        public int CardCount { get; }
        public VoteCardMetrics Metrics { get; }
        public float Scale { get; }

        public VoteCardDensity Density => Metrics.Density;

        public float CardHeight => Metrics.DesignHeight * Scale;
        public float Spacing => Metrics.Spacing * Scale;
        public float PillOverhang => Metrics.PillOverhang * Scale;

        /// <summary>Distance from one row top to the next while packed.</summary>
        public float Pitch => CardHeight + Spacing;

        /// <summary>Body size at the present scale.</summary>
        public float EffectiveBodyFontSize => Metrics.BodyFontSize * Scale;

        /// <summary>
        /// The percent is chosen from the already scaled body size, so shrinking the column can
        /// change it.
        /// </summary>
        public int SecondarySizePercent => VoteCardTypography.SecondarySizePercent(EffectiveBodyFontSize);

        public float EffectiveSecondaryFontSize => EffectiveBodyFontSize * SecondarySizePercent / 100f;

        public float EffectiveTagFontSize
            => VoteCardTypography.TagFontSize(Metrics.BodyFontSize, Metrics.StripHeight, Scale) * Scale;

        public float StripOverhang => Metrics.StripOverhang * Scale;

        /// <summary>
        /// This mirrors Solve's sum at scaled sizes. When Solve shrank the column, it comes out
        /// equal to the budget, e.g. 500 × 0.8 = 400.
        /// </summary>
        public float TotalHeight => CardCount > 0
            ? PillOverhang + CardCount * CardHeight + (CardCount - 1) * Spacing + StripOverhang
            : 0f;

        /// <summary>
        /// Row 0 starts just below the pill overhang, and each later row adds one pitch. The row
        /// index is not range-checked.
        /// </summary>
        public float RowTop(int row) => PillOverhang + row * Pitch;
    }
}
