/*
 * Solves the full-screen board layout in safe-area coordinates, with the origin at the centre and
 * y up: player and enemy card columns on either side of a central gutter, a banner over each
 * column, a timer at top centre, a room code to its right and an optional ghost legend. The
 * constructor splits the width into columns and gutter. It then splits the height into banner,
 * header gap, a card column sized by VoteCardColumnLayout.Solve, and paddings, and spreads
 * leftover height into row gaps. Per-row methods such as CardCenter and BadgeCenter read the
 * stored results. The static helpers rebuild a layout for an aspect ratio so gutter and top chrome
 * areas can be reported as viewport fractions.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    public sealed class VoteCombatBoardLayout
    {
        public static readonly Vector2 RoomCodeSize = new Vector2(230f, 80f);
        /// <summary>
        /// The preferred column width equals the minimum gutter, so columns shrink below 560 only
        /// when the usable width falls under 1680.
        /// </summary>
        public const float PreferredColumnWidth = 560f;
        public const float MinGutter = 560f;

        public static readonly Vector2 TimerSize = new Vector2(104f, 172f);
        public const float BannerWidth = 470f;
        public const float BannerHeight = 86f;

        public const float DenseBannerHeight = 80f;
        public const float BannerFontSize = 50f;
        public const float BannerToCardsGap = 28f;

        public const float DenseBannerToCardsGap = 22f;
        public const float BottomPadding = 8f;

        public const float TopScreenMargin = 44f;
        public const float BottomScreenMargin = 44f;

        public const float SideScreenMargin = 56f;

        public const float RoomCodeTimerGap = 16f;

        public const float RoomCodeVotingScale = 0.88f;

        /// <summary>
        /// Each column keeps this lane free on its gutter side, capped at a tenth of the column
        /// width, so cards are narrower than their columns.
        /// </summary>
        public const float OrderLane = 33f;

        public const float TvCardInset = 8f;

        public const float BandReach = 8f;
        public const float RowGapExtra = 20f;
        public const float RowGapExtraMax = 40f;
        public const float TwoCardSpreadShare = 0.5f;
        public const float TwoCardSpreadMax = 140f;
        public const float MinBreathingScale = 0.95f;

        public const float TimerTopMargin = 2f;

        public const float GhostLegendHeight = 54f;
        public const float GhostTagOverlap = 12f;
        public const float GhostTagClearance = 22f;

        public const float GhostLegendMaxWidth = BannerWidth;

        public const float BadgeHeightFraction = 0.36f;

        /// <summary>
        /// Extra vertical space added between consecutive rows on top of the solved column pitch;
        /// RowTop and Pitch both include it.
        /// </summary>
        private readonly float rowExtra;

        private VoteCombatBoardLayout(Vector2 safeSize, int rowCount, Vector2 inset,
            bool ghostTag, bool sideMargins)
        {
            SafeSize = safeSize;
            RowCount = Math.Max(0, rowCount);
            HasGhostTag = ghostTag;

            // The side margin is 56 units less whatever horizontal inset the safe area already
            // supplies; the two-argument Compute turns margins off entirely.
            float margin = sideMargins ? Math.Max(0f, SideScreenMargin - inset.x) : 0f;
            SideMargin = margin;
            float usableWidth = Math.Max(1f, safeSize.x - 2f * margin);
            // For a 1920-wide safe area without inset, the usable width is 1808, (1808 − 560) / 2
            // = 624 is capped to 560, and the gutter takes the remaining 688.
            float columnWidth = Math.Max(1f, Math.Min(PreferredColumnWidth,
                (usableWidth - MinGutter) / 2f));
            ColumnWidth = columnWidth;
            Gutter = Math.Max(0f, usableWidth - 2f * columnWidth);
            float halfUsable = usableWidth / 2f;
            PlayerColumnCenterX = -halfUsable + columnWidth / 2f;
            EnemyColumnCenterX = halfUsable - columnWidth / 2f;

            float cardInset = inset.x > 0f ? TvCardInset : 0f;
            float lane = Math.Min(OrderLane, columnWidth * 0.1f);
            // With a 560 column the lane is 33, giving a 527-wide card, or 519 when a horizontal
            // inset adds the 8-unit TV card inset.
            CardWidth = Math.Max(1f, columnWidth - lane - cardInset);

            // Cards sit against the outer edge of their column, after the TV inset, which leaves
            // the lane toward the gutter; the enemy card mirrors the player card about x = 0.
            PlayerCardCenterX = -halfUsable + cardInset + CardWidth / 2f;
            EnemyCardCenterX = -PlayerCardCenterX;

            float halfHeight = safeSize.y / 2f;

            // More than three rows switch to the dense banner and gap, and a ghost tag forces at
            // least 64 units between banner and cards.
            float bannerToCards = RowCount > 3 ? DenseBannerToCardsGap : BannerToCardsGap;
            float headerGap = ghostTag ? Math.Max(bannerToCards, 64f) : bannerToCards;
            HeaderGap = headerGap;

            float topCap = Math.Max(0f, TopScreenMargin - inset.y);

            // Both padding caps shrink as the vertical inset grows; they become real padding only
            // if the solved cards leave height over, and the top takes its share first.
            float bottomCap = Math.Max(0f, 52f - inset.y - 8f);
            float bannerHeight = RowCount > 3 ? DenseBannerHeight : BannerHeight;
            float columnHeight = safeSize.y - bannerHeight - headerGap - BottomPadding;
            // Solve receives the height left after banner, header gap and the fixed bottom
            // padding, and reports card count, metrics, scale and total height.
            VoteCardColumnLayoutResult solved = VoteCardColumnLayout.Solve(RowCount, columnHeight);

            float freeHeight = Math.Max(0f, columnHeight - solved.TotalHeight);
            float topPadding = Math.Min(topCap, freeHeight);
            freeHeight -= topPadding;
            float bottomPadding = Math.Min(bottomCap, freeHeight);
            freeHeight -= bottomPadding;

            int gaps = Math.Max(0, RowCount - 1);
            VoteCardColumnLayoutResult result = solved;
            float rowGap = 0f;
            // Rows get extra spacing only when the solver kept cards at full size; each gap's
            // share of the free height is capped at 40.
            if (gaps > 0 && solved.Scale >= 1f)
            {
                rowGap = Math.Min(RowGapExtraMax, freeHeight / gaps);
                // With three or fewer rows and under 20 units per gap, the cards shrink by at most
                // 5% so 20-unit gaps fit; for example, 840 available against a solved total of 880
                // gives scale 0.955. Top padding is then restored from the freed space, and the
                // gap is recomputed and capped at 20.
                if (rowGap < RowGapExtra && RowCount <= 3)
                {
                    float available = columnHeight - topPadding - bottomPadding - gaps * RowGapExtra;
                    float breathing = Math.Max(MinBreathingScale,
                        Math.Min(1f,
                            available / Math.Max(1f, solved.TotalHeight)));
                    result = new VoteCardColumnLayoutResult(solved.CardCount, solved.Metrics, breathing);
                    float spare = Math.Max(0f, columnHeight - result.TotalHeight - bottomPadding);
                    topPadding = Math.Max(topPadding, Math.Min(topCap, spare));
                    rowGap = Math.Max(0f, Math.Min(RowGapExtra,
                        (columnHeight - topPadding - bottomPadding - result.TotalHeight) / gaps));
                }
            }
            // Two full-size rows get half of the height still unused after the gap, up to 140
            // more; free height 200 gives a gap of 40, then 80 more, for 120. The shrink branch
            // above disables this.
            if (RowCount == 2 && result.Scale >= 1f)
            {
                float remaining = freeHeight - gaps * rowGap;
                rowGap += Math.Max(0f, Math.Min(TwoCardSpreadMax, remaining * TwoCardSpreadShare));
            }
            rowExtra = rowGap;
            Column = result;
            TopPadding = topPadding;

            BannerSize = new Vector2(Math.Min(BannerWidth, CardWidth), bannerHeight);
            BannerCenterY = halfHeight - topPadding - bannerHeight / 2f;
            CardsTopY = halfHeight - topPadding - bannerHeight - headerGap;
            CardsBottomY = -halfHeight + BottomPadding + bottomPadding;
            // The timer is anchored 2 units below the safe top regardless of top padding, so it
            // can sit higher than the banners.
            TimerCenter = new Vector2(0f, halfHeight - TimerTopMargin - TimerSize.y / 2f);

            // The legend overlaps the banner's bottom edge by 12 units and is centred half its
            // 54-unit height below that, over the enemy card.
            float legendTop = BannerCenterY - bannerHeight / 2f + GhostTagOverlap;
            float lightY = legendTop - 27f;
            GhostLegendCenter = new Vector2(EnemyCardCenterX, lightY);

            GhostLegendWidth = Math.Min(GhostLegendMaxWidth, Math.Max(0f, CardWidth - 40f));

            // TimerRect is built from TimerCenter, so this must follow the timer assignment; with
            // the 104-wide timer centred at 0, the room code starts at x = 68.
            RoomCodeLeftX = TimerRect.xMax + RoomCodeTimerGap;
            RoomCodeCenterY = BannerCenterY;
        }

        public float SideMargin { get; }
        public float RoomCodeLeftX { get; }
        public float RoomCodeCenterY { get; }

        public Vector2 RoomCodeCenter(float width)
        {
            return new Vector2(RoomCodeLeftX + width / 2f, RoomCodeCenterY);
        }

        public Vector2 SafeSize { get; }
        public int RowCount { get; }
        public bool HasGhostTag { get; }
        public float HeaderGap { get; }
        public float ColumnWidth { get; }
        public float CardWidth { get; }
        public float PlayerCardCenterX { get; }
        public float EnemyCardCenterX { get; }
        public float Gutter { get; }
        public float PlayerColumnCenterX { get; }
        public float EnemyColumnCenterX { get; }
        public Vector2 BannerSize { get; }
        public float BannerCenterY { get; }
        public float TopPadding { get; }
        public float CardsTopY { get; }
        public float CardsBottomY { get; }
        public VoteCardColumnLayoutResult Column { get; }

        public float RowGap { get { return rowExtra; } }

        public float Pitch { get { return Column.Pitch + rowExtra; } }
        public Vector2 TimerCenter { get; }
        public Rect TimerRect { get { return new Rect(TimerCenter - TimerSize / 2f, TimerSize); } }
        public Vector2 GhostLegendCenter { get; }
        public float GhostLegendWidth { get; }

        /// <summary>
        /// Covers the whole safe height between the gutter-side edges of the two columns.
        /// </summary>
        public Rect GutterRect
        {
            get
            {
                return Rect.MinMaxRect(
                    PlayerColumnCenterX + ColumnWidth / 2f, -SafeSize.y / 2f,
                    EnemyColumnCenterX - ColumnWidth / 2f, SafeSize.y / 2f);
            }
        }

        public Vector2 CardSize { get { return new Vector2(CardWidth, Column.CardHeight); } }

        /// <summary>
        /// Lays out without any inset or side margins.
        /// </summary>
        public static VoteCombatBoardLayout Compute(Vector2 safeSize, int rowCount)
        {
            return new VoteCombatBoardLayout(safeSize, rowCount, Vector2.zero, false, false);
        }

        public static VoteCombatBoardLayout Compute(Vector2 safeSize, int rowCount, Vector2 inset,
            bool ghostTag = false)
        {
            return new VoteCombatBoardLayout(safeSize, rowCount, inset, ghostTag, true);
        }

        /// <summary>
        /// Builds a screen of the reference height at the given aspect (floored at 0.1), converts
        /// it to canvas size with an even width/height match, and lays out zero rows, since the
        /// gutter depends only on widths. It returns the gutter's x edges as fractions of the
        /// canvas width.
        /// </summary>
        public static (float left, float right) GutterViewportX(float aspect, bool isTelevision)
        {
            Vector2 reference = VoteCombatHostView.ReferenceResolution;
            Vector2 screen = new Vector2(reference.y * Math.Max(0.1f, aspect), reference.y);
            Vector2 canvas = CanvasSizeFor(screen, reference, 0.5f);
            Vector2 safe = TvSafeArea.SafeSize(canvas, isTelevision);
            Vector2 inset = TvSafeArea.Inset(canvas, isTelevision);
            Rect gutter = Compute(safe, 0, inset).GutterRect;
            return (0.5f + gutter.xMin / canvas.x, 0.5f + gutter.xMax / canvas.x);
        }

        /// <summary>
        /// Lists the player banner, the enemy banner, the timer and, with a ghost tag, the legend,
        /// in that order, in safe-area coordinates.
        /// </summary>
        public List<Rect> TopChromeRects()
        {
            List<Rect> rects = new List<Rect>();
            for (int i = 0; i < 2; i++)
            {
                CombatSide side = i == 0 ? CombatSide.Player : CombatSide.Enemy;
                Vector2 center = BannerCenter(side);
                rects.Add(new Rect(center - BannerSize / 2f, BannerSize));
            }
            rects.Add(TimerRect);
            if (HasGhostTag)
            {
                rects.Add(new Rect(GhostLegendCenter - new Vector2(GhostLegendWidth / 2f, GhostLegendHeight / 2f),
                    new Vector2(GhostLegendWidth, GhostLegendHeight)));
            }
            return rects;
        }

        /// <summary>
        /// Uses three rows so the standard, non-dense banner height applies, then converts each
        /// rectangle in place to 0–1 fractions of the canvas.
        /// </summary>
        public static List<Rect> TopChromeViewportRects(float aspect, bool isTelevision, bool ghostTag = false)
        {
            Vector2 reference = VoteCombatHostView.ReferenceResolution;
            Vector2 screen = new Vector2(reference.y * Math.Max(0.1f, aspect), reference.y);
            Vector2 canvas = CanvasSizeFor(screen, reference, 0.5f);
            Vector2 safe = TvSafeArea.SafeSize(canvas, isTelevision);
            Vector2 inset = TvSafeArea.Inset(canvas, isTelevision);
            List<Rect> canvasRects = Compute(safe, 3, inset, ghostTag).TopChromeRects();
            for (int i = 0; i < canvasRects.Count; i++)
            {
                Rect rect = canvasRects[i];
                canvasRects[i] = new Rect(0.5f + rect.xMin / canvas.x, 0.5f + rect.yMin / canvas.y,
                    rect.width / canvas.x, rect.height / canvas.y);
            }
            return canvasRects;
        }

        /// <summary>
        /// Blends width and height ratios geometrically: the log2 ratios are interpolated by match
        /// and raised back to a power of two. For a 2560×1080 screen, a 1920×1080 reference and
        /// match 0.5, the scale is 2^0.2075 ≈ 1.155, giving a canvas of about 2217×935.
        /// Non-positive sizes return the reference.
        /// </summary>
        public static Vector2 CanvasSizeFor(Vector2 screen, Vector2 reference, float match)
        {
            if (screen.x <= 0f || screen.y <= 0f || reference.x <= 0f || reference.y <= 0f)
            {
                return reference;
            }

            float logWidth = Mathf.Log(screen.x / reference.x, 2f);
            float logHeight = Mathf.Log(screen.y / reference.y, 2f);
            float scale = Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, Mathf.Clamp01(match)));
            return scale > 0f ? screen / scale : reference;
        }

        public float CardCenterX(CombatSide side)
        {
            return side == CombatSide.Player ? PlayerCardCenterX : EnemyCardCenterX;
        }

        public Vector2 BannerCenter(CombatSide side)
        {
            return new Vector2(CardCenterX(side), BannerCenterY);
        }

        /// <summary>
        /// Gives the distance of a row's top below CardsTopY: the solver's offset plus one extra
        /// gap for each preceding row.
        /// </summary>
        public float RowTop(int row)
        {
            return Column.RowTop(row) + row * rowExtra;
        }

        public Vector2 CardCenter(CombatSide side, int row)
        {
            float topY = CardsTopY - RowTop(row);
            return new Vector2(CardCenterX(side), topY - Column.CardHeight / 2f);
        }

        public Rect CardRect(CombatSide side, int row)
        {
            Vector2 center = CardCenter(side, row);
            Vector2 size = CardSize;
            return new Rect(center - size / 2f, size);
        }

        /// <summary>
        /// The badge centre sits on the column edge that borders the gutter, 36% of the card height
        /// below the row top.
        /// </summary>
        public Vector2 BadgeCenter(CombatSide side, int row)
        {
            float topY = CardsTopY - RowTop(row);
            float halfHeight = Column.CardHeight * BadgeHeightFraction;
            float centerY = topY - halfHeight;
            float outerEdge = side == CombatSide.Player
                ? PlayerColumnCenterX + ColumnWidth / 2f
                : EnemyColumnCenterX - ColumnWidth / 2f;
            return new Vector2(outerEdge, centerY);
        }

        public float BadgeSize { get { return Column.Metrics.BadgeSize * Column.Scale; } }
    }
}
