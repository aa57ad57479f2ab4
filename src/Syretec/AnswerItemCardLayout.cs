using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Pure arithmetic for the answer-card gallery: the polaroid face's rects, the vote tab, the
    /// winner's height and the tallest card that fits each ballot cell.
    /// </summary>
    public static class AnswerItemCardLayout
    {
        /// <summary>Upper bound on cards per row.</summary>
        public const int MaxColumns = 4;

        /// <summary>The tallest card any ballot or winner is laid out at.</summary>
        public const float MaxHeight = 560f;

        /// <summary>
        /// The winner keeps 12 pixels of air above and below its face.
        /// </summary>
        public const float WinnerAir = 12f;

        /// <summary>The smallest height the winner's card drops to.</summary>
        public const float WinnerMinHeight = 320f;

        public const float RowGap = 8f;

        /// <summary>The banner's share of the card's height on the polaroid face.</summary>
        public const float BannerShare = 0.12f;

        /// <summary>
        /// The vote tab's fractions: width and tuck as card-width shares, height against the card's height.
        /// </summary>
        public const float TabWidth = 0.20f;
        public const float TabTuck = 0.03f;
        public const float TabHeight = 0.36f;

        public const float AudienceShare = 0.15f;

        /// <summary>
        /// The vote tab, centred on the photo's height, tucked in over the card's right edge.
        /// </summary>
        public static Rect VoteTab
        {
            get
            {
                float height = Photo.center.y;
                // The tab runs from 0.97 to 1.17 of the card's width, so most of it hangs past the
                // right edge.
                return Rect.MinMaxRect(1f - TabTuck, height - TabHeight * 0.5f, 1f - TabTuck + TabWidth, height + TabHeight * 0.5f);
            }
        }

        /// <summary>
        /// The tab's own art scale: it shrinks with cards shorter than the maximum height and never grows past it.
        /// </summary>
        public static float TabArtScale(float height)
        {
            // For example, a 280px card gives 0.5, while cards at or above 560 give 1.
            return Mathf.Min(1f, height / AnswerItemCardLayout.MaxHeight);
        }

        /// <summary>The owner hanger's anchor, on top of the vote tab's centre.</summary>
        public static Vector2 AudienceAnchor { get { return new Vector2(AnswerItemCardLayout.VoteTab.center.x, AnswerItemCardLayout.VoteTab.yMax); } }

        public static Rect Photo { get { return Polaroid.PhotoShares; } }

        /// <summary>
        /// The card's writing column below the photo, dropped a little below the caption area.
        /// </summary>
        public static Rect Writing { get { Rect captions = Polaroid.CaptionShares; return new Rect(captions.x, captions.y - WritingDrop, captions.width, captions.height); } }

        public const float WritingGap = 0.04f;

        public const float WritingDrop = 0.018f;

        /// <summary>The title fills the writing column's top share.</summary>
        public static Rect Title { get { Rect writing = Writing; return Rect.MinMaxRect(writing.xMin, Mathf.Lerp(writing.yMax, writing.yMin, TitleShare), writing.xMax, writing.yMax); } }

        /// <summary>The caption owns the rest of the column, down to its foot.</summary>
        public static Rect Caption { get { Rect writing = Writing; return Rect.MinMaxRect(writing.xMin, writing.yMin, writing.xMax, Mathf.Lerp(writing.yMax, writing.yMin, 0.4f)); } }

        public const float TitleShare = 0.36f;

        /// <summary>The title's and the caption's fonts, as shares of one column width.</summary>
        public const float TitleFontMax = 0.058f;
        public const float TitleFontMin = 0.030f;
        public const float CaptionFontMax = 0.041f;
        public const float CaptionFontMin = 0.022f;

        /// <summary>
        /// The tallest winner card, no shorter than the minimum, whose face and air fit the given room.
        /// </summary>
        public static float WinnerHeightFor(float room)
        {
            float floor = WinnerMinHeight;
            float top = MaxHeight;
            // The full height is taken whenever it fits. Otherwise the search bisects between the
            // minimum and the maximum.
            if (FaceHeight(top) + 2f * WinnerAir <= room)
            {
                return top;
            }
            for (int step = 0; step < 32; step++)
            {
                float between = (floor + top) * 0.5f;
                if (FaceHeight(between) + 2f * WinnerAir <= room)
                {
                    floor = between;
                }
                else
                {
                    top = between;
                }
            }
            // If even the minimum does not fit, the minimum is still returned, so the winner never
            // goes below 320.
            return floor;
        }

        /// <summary>The height a card's face takes: the placard's lift above the card plus the card and 20px.</summary>
        public static float FaceHeight(float height)
        {
            return Reach(height).placardLift + height + 20f;
        }

        public static float WinnerShift(float height)
        {
            return 0.17f * Polaroid.WidthFor(height);
        }

        /// <summary>The full card box padded 20px on either side.</summary>
        public static Vector2 CardSize(float height)
        {
            return new Vector2(Polaroid.WidthFor(height), height) + Vector2.one * 40f;
        }

        public static float AuthorScale(int count, float height)
        {
            return AnswerCardLayout.AuthorScale(count, height, BannerShare);
        }

        /// <summary>
        /// How far one card's author placard comes up above its top edge, how far its shadow falls
        /// below its bottom edge, how far its lead-in and its turn reach out sideways.
        /// </summary>
        public static (float placardLift, float shadowFall, float leadIn, float turn) Reach(float height)
        {
            float scale = AuthorScale(1, height);
            // The placard lift is measured for a single author. Cards with more authors may reach
            // differently.
            return (AnswerCardLayout.AuthorTop(1, scale), Polaroid.ShadowFall * height, 20f + 15f * scale, 0.17f * Polaroid.WidthFor(height));
        }

        /// <summary>
        /// How many cards go in a row, each cell's size, the greatest card height that fits a cell,
        /// and the card's resting centre as a share of the cell's height.
        /// </summary>
        public static BallotLayout Ballot(int cards, Vector2 grid, float spacing)
        {
            // "columns" here counts rows: one row per four cards, rounded up, and at least one.
            // For example, 6 cards give 2 rows, and "width" gives 3 cards per row.
            int columns = Mathf.Max(1, Mathf.CeilToInt(cards / 4f));
            int width = Mathf.Max(1, Mathf.CeilToInt((float)cards / columns));
            // Spacing is taken out across each row only. Rows split the grid height evenly with no
            // gap.
            Vector2 cell = new Vector2((grid.x - (width - 1) * spacing) / width, grid.y / columns);
            float height = TallestIn(cell);
            (float placardLift, float shadowFall, _, _) = Reach(height);
            // The card's stack of fall, height and lift is centred in the cell. The rest point is
            // the card's centre measured up from the cell's bottom.
            float rest = (cell.y - (shadowFall + height + placardLift)) * 0.5f + shadowFall + height * 0.5f;
            return new BallotLayout(width, cell, height, rest / cell.y);
        }

        /// <summary>The tallest card whose polaroid and its own placard fit one cell.</summary>
        public static float TallestIn(Vector2 cell)
        {
            if (Fits(MaxHeight, cell))
            {
                return MaxHeight;
            }
            // Here the floor is zero, so a cell too small for any card yields height 0 after 32
            // halvings.
            float floor = 0f;
            float top = MaxHeight;
            for (int step = 0; step < 32; step++)
            {
                float between = (floor + top) * 0.5f;
                if (Fits(between, cell))
                {
                    floor = between;
                }
                else
                {
                    top = between;
                }
            }
            return floor;
        }

        /// <summary>Whether one height's photo and its placard lift, fall, lead-in and turn all fit a box of the given size, per axis.</summary>
        private static bool Fits(float height, Vector2 cell)
        {
            (float placardLift, float shadowFall, float leadIn, float turn) = Reach(height);
            // The wider of lead-in and turn is reserved on both sides. The height check adds an
            // 8px margin.
            return Polaroid.WidthFor(height) + 2f * Mathf.Max(leadIn, turn) <= cell.x && shadowFall + height + placardLift + 8f <= cell.y;
        }

        public readonly struct BallotLayout
        {
            public readonly int Columns;
            public readonly Vector2 Cell;
            public readonly float Height;
            public readonly float RestY;

            public BallotLayout(int columns, Vector2 cell, float height, float restY)
            {
                Columns = columns;
                Cell = cell;
                Height = height;
                RestY = restY;
            }
        }
    }
}
