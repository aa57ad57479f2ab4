using System;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// The card's vertical layout sizes, in design units, for each density.
    /// </summary>
    public sealed class VoteCardMetrics
    {
        public const float MinBodyFontSize = 28f;
        /// <summary>
        /// Gap between the top edge and a pill that is tucked inside.
        /// </summary>
        public const float TuckedPillMargin = 4f;

        // Insets of the frame's top and bottom borders.
        public const float FrameTopBorder = 26f;
        public const float FrameBottomBorder = 30f;
        public VoteCardMetrics(VoteCardDensity density, float designHeight, float pillOverhang,
            float spacing, float pillHeight, float nameFontMax, float nameFontMin,
            float bodyFontSize, int numberSizePercent, float stripHeight, float circleSize, float badgeSize,
            float sideInset, float bottomInset)
        {
            Density = density;
            DesignHeight = designHeight;
            PillOverhang = pillOverhang;
            Spacing = spacing;
            PillHeight = pillHeight;
            NameFontMax = nameFontMax;
            NameFontMin = nameFontMin;
            BodyFontSize = bodyFontSize;
            NumberSizePercent = numberSizePercent;
            StripHeight = stripHeight;
            CircleSize = circleSize;
            BadgeSize = badgeSize;
            SideInset = sideInset;
            BottomInset = bottomInset;
        }

        public VoteCardDensity Density { get; }

        /// <summary>Card height in design units.</summary>
        public float DesignHeight { get; }

        /// <summary>How far the pill rises above the card's top edge; 0 tucks it inside the top.</summary>
        public float PillOverhang { get; }

        /// <summary>Gap between adjacent stack items.</summary>
        public float Spacing { get; }

        public float PillHeight { get; }
        public float NameFontMax { get; }
        public float NameFontMin { get; }
        public float BodyFontSize { get; }
        public int NumberSizePercent { get; }
        public float StripHeight { get; }
        public float CircleSize { get; }
        public float BadgeSize { get; }
        public float SideInset { get; }

        /// <summary>The action strip's inset from the card's bottom edge; negative hangs it past the edge.</summary>
        public float BottomInset { get; }

        /// <summary>How far a negative BottomInset hangs the strip past the bottom edge.</summary>
        public float StripOverhang => Math.Max(0f, -BottomInset);

        /// <summary>The pill's vertical centre: above the top edge when it overhangs, else tucked inside.</summary>
        public float PillCenterY => PillOverhang > 0f
            ? DesignHeight / 2f + PillOverhang - PillHeight / 2f
            : DesignHeight / 2f - TuckedPillMargin - PillHeight / 2f;

        /// <summary>The action strip's vertical centre against the bottom edge.</summary>
        public float StripCenterY => -DesignHeight / 2f + BottomInset + StripHeight / 2f;

        /// <summary>The content's top edge: just below the pill when there is one, else the frame's top border.</summary>
        public float ContentTop(bool hasPill) => hasPill
            ? PillCenterY - PillHeight / 2f - 2f
            : DesignHeight / 2f - FrameTopBorder;

        /// <summary>The content's bottom edge: just above the strip when there is one, else the frame's bottom border.</summary>
        public float ContentBottom(bool hasStrip) => hasStrip
            ? StripCenterY + StripHeight / 2f + 2f
            : -DesignHeight / 2f + FrameBottomBorder;

        public static VoteCardMetrics For(VoteCardDensity density)
        {
            switch (density)
            {
                case VoteCardDensity.Roomy:
                    return Roomy;
                case VoteCardDensity.Standard:
                    return Standard;
                case VoteCardDensity.Snug:
                    return Snug;
                default:
                    // Any unknown density falls back to the Compact metrics.
                    return Compact;
            }
        }

        /// <summary>Up to three cards are roomy, four standard, five snug, more compact.</summary>
        public static VoteCardDensity DensityFor(int cardCount)
        {
            // Zero or negative counts also count as roomy.
            if (cardCount <= 3)
            {
                return VoteCardDensity.Roomy;
            }

            if (cardCount == 4)
            {
                return VoteCardDensity.Standard;
            }

            if (cardCount == 5)
            {
                return VoteCardDensity.Snug;
            }

            return VoteCardDensity.Compact;
        }

        /// <summary>
        /// Arguments in order: density, height, pill overhang, spacing, pill height, name font max
        /// and min, body font, number %, strip height, circle, badge, side inset, bottom inset.
        /// </summary>
        public static readonly VoteCardMetrics Roomy = new VoteCardMetrics(
            VoteCardDensity.Roomy, 240f, 30f, 62f, 60f, 36f, 24f,
            34f, 195, 74f, 62f, 62f, 62f, 9.5f);

        public static readonly VoteCardMetrics Standard = new VoteCardMetrics(
            VoteCardDensity.Standard, 205f, 24f, 26f, 52f, 32f, 22f,
            32f, 190, 64f, 52f, 58f, 60f, 8f);

        public static readonly VoteCardMetrics Snug = new VoteCardMetrics(
            VoteCardDensity.Snug, 170f, 14f, 14f, 44f, 34f, 24f,
            30f, 185, 40f, 44f, 54f, 58f, 6f);

        public static readonly VoteCardMetrics Compact = new VoteCardMetrics(
            VoteCardDensity.Compact, 134f, 9f, 9f, 34f, 30f, 22f,
            28f, 180, 28f, 38f, 48f, 56f, 0f);

        /// <summary>The rail strip: no pill and no action strip.</summary>
        public static readonly VoteCardMetrics Rail = new VoteCardMetrics(
            VoteCardDensity.Compact, 220f, 0f, 16f, 0f, 64f, 44f,
            52f, 180, 0f, 0f, 80f, 64f, 0f);

        /// <summary>The standalone callout: no spacing and no action strip.</summary>
        public static readonly VoteCardMetrics Callout = new VoteCardMetrics(
            VoteCardDensity.Roomy, 178f, 26f, 0f, 56f, 36f, 26f,
            40f, 190, 0f, 0f, 62f, 62f, 0f);
    }

    /// <summary>
    /// The card's name pill: it hugs the measured name, between a static design width and the
    /// card's width less its side insets.
    /// </summary>
    public static class VoteCardNamePill
    {
        public const float DesignWidthFraction = 0.48f;
        public const float MaxDesignWidth = 280f;

        /// <summary>Width reserved for the pill's ends, per unit of pill height.</summary>
        public const float CapsPerHeight = 1.1f;
        public const float LabelSlack = 6f;
        public const float HugPadding = 44f;

        /// <summary>The pill's static design width: 48% of the card, clamped at 280.</summary>
        public static float DesignWidth(float cardWidth)
        {
            // Example: a card 400 wide gives 192; a card 700 wide gives 336, clamped to 280. A
            // negative width gives 0.
            return Math.Min(Math.Max(0f, cardWidth) * DesignWidthFraction, MaxDesignWidth);
        }

        /// <summary>The widest the pill may grow: the card width less both side insets, never below the design width.</summary>
        public static float MaxWidth(float cardWidth, VoteCardMetrics metrics)
        {
            float designWidth = DesignWidth(cardWidth);
            return metrics == null
                ? designWidth
                : Math.Max(designWidth, cardWidth - 2f * metrics.SideInset);
        }

        /// <summary>The label's line width inside the pill, less the pill's ends.</summary>
        public static float LabelWidth(float pillWidth, float pillHeight)
        {
            return Math.Max(0f, pillWidth - pillHeight * CapsPerHeight);
        }

        /// <summary>
        /// The pill width wrapping a name at the largest name font: the measured line plus slack,
        /// padding and the pill's ends, clamped between the design width and <see cref="MaxWidth"/>.
        /// </summary>
        public static float Width(float cardWidth, VoteCardMetrics metrics, float nameWidthPerPoint)
        {
            float designWidth = DesignWidth(cardWidth);
            if (metrics == null || nameWidthPerPoint <= 0f)
            {
                return designWidth;
            }

            // Roomy, 10 units per point: 10 × 36 + 6 + 44 + 60 × 1.1 = 476, then clamped between
            // the design width and the maximum width.
            float measured = (nameWidthPerPoint * metrics.NameFontMax) + LabelSlack
                + HugPadding + metrics.PillHeight * CapsPerHeight;
            return Math.Max(designWidth, Math.Min(MaxWidth(cardWidth, metrics), measured));
        }
    }
}
