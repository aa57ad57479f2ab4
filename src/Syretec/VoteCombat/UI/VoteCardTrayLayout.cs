/*
 * Lays out circles in a banner tray, in one row when they fit and in two when the seats would get
 * too small. It also gives text sizes that keep secondary and tag text near a readable on-screen
 * pixel floor at a given scale. The banner measures are fractions of the banner height, and the
 * cell centers are relative to the tray center.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.UI
{
    public sealed class VoteCardTrayLayout
    {
        public const float BannerSeatShare = 0.76f;
        public const float BannerPaperShare = 0.12f;
        public const float BannerGapShare = 0.09f;
        public const float BannerCrowdedGapShare = 0.06f;
        public const float BannerEndShare = 0.65f;
        public const float BannerMinSeatShare = 0.44f;
        public const float BannerRowSeatShare = 0.62f;

        /// <summary>
        /// Cell centers relative to the tray center, in input order.
        /// </summary>
        private readonly List<UnityEngine.Vector2> cells;

        private VoteCardTrayLayout(int columns, int rows, float size,
            UnityEngine.Vector2 traySize, List<UnityEngine.Vector2> cells)
        {
            Columns = columns;
            Rows = rows;
            Size = size;
            TraySize = traySize;
            this.cells = cells;
        }

        public int Columns { get; }
        public int Rows { get; }
        public float Size { get; }
        public UnityEngine.Vector2 TraySize { get; }
        public int CellCount => cells.Count;
        public UnityEngine.Vector2 CellCenter(int index)
        {
            // Out-of-range indices give the tray center rather than throwing.
            return index < 0 || index >= cells.Count ? UnityEngine.Vector2.zero : cells[index];
        }

        /// <summary>
        /// 원들을 한 줄 띠에 늘어놓는다. 자리가 모자라면 간격을 좁히고, 자리 크기가 <paramref name="minSeat"/>보다 작아지면 두 줄로 나눈다.
        /// </summary>
        public static VoteCardTrayLayout Banner(IReadOnlyList<VoteCircleViewModel> circles, float height, float maxWidth, float minSeat)
        {
            int count = circles != null ? circles.Count : 0;
            float seat = height * BannerSeatShare;
            float gap = height * BannerGapShare;
            float ends = 2f * height * BannerEndShare;
            float room = Math.Max(seat, maxWidth - ends);
            int rows = 1;
            int columns = Math.Max(1, count);
            // Crowding is checked with a 0.5 tolerance. Example: height 100, maxWidth 600 and six
            // circles give seat 76, gap 9 and room 470; 6×76 + 5×9 = 501 overflows, so the gap
            // drops to 6 and the seat to (470 − 30) / 6 ≈ 73.3, which stays in one row when
            // minSeat is below that.
            if (count > 1 && count * seat + (count - 1) * gap > room + 0.5f)
            {
                gap = height * BannerCrowdedGapShare;
                seat = Math.Min(seat, (room - (count - 1) * gap) / count);
                if (seat < minSeat - 0.01f)
                {
                    rows = 2;
                    // With two rows the extra circle goes in the first row, so five circles give
                    // three columns.
                    columns = (count + 1) / 2;
                    seat = Math.Min(height * BannerRowSeatShare, (room - (columns - 1) * gap) / columns);
                }
                seat = Math.Max(1f, seat);
            }
            float rowWidth = columns * seat + (columns - 1) * gap;
            // Two rows add paper above and below, each 12% of the height.
            float trayHeight = rows <= 1 ? height : rows * seat + (rows - 1) * gap + 2f * height * BannerPaperShare;
            var centers = new List<UnityEngine.Vector2>(count);
            for (int index = 0; index < count; index++)
            {
                int row = index / columns;
                int inRow = Math.Min(columns, count - row * columns);
                // Each row is centered on x = 0 on its own, so a shorter last row also sits
                // centered, and the first row has the highest y.
                float x = (index - row * columns - (inRow - 1) / 2f) * (seat + gap);
                float y = ((rows - 1) / 2f - row) * (seat + gap);
                centers.Add(new UnityEngine.Vector2(x, y));
            }
            // The tray width is the row width plus both end pieces; with no circles it is one seat
            // plus the ends.
            return new VoteCardTrayLayout(columns, rows, seat, new UnityEngine.Vector2(rowWidth + ends, trayHeight), centers);
        }
    }

    public static class VoteCardTypography
    {
        public const float ReadableFloorPixels = 28f;
        public const float HardFloorPixels = 18f;
        public const float HardFloorFraction = 0.6f;
        public const int MinSecondarySizePercent = 82;
        public const float TagHeightFraction = 0.62f;

        /// <summary>
        /// 보조 문구가 <see cref="ReadableFloorPixels"/> 이상 보이려면 내는 비율(%).
        /// </summary>
        public static int SecondarySizePercent(float onScreenBody)
        {
            // Body text at or below the floor is not reduced.
            if (onScreenBody <= ReadableFloorPixels)
            {
                return 100;
            }
            // Percent that scales the body down to 28 pixels, clamped to 82..100: body 32 gives
            // ceil(87.5) = 88, and body 40 gives 70, which is raised to 82. The small subtraction
            // keeps an exact quotient from rounding up.
            int percent = (int)Math.Ceiling(2800d / onScreenBody - 1e-6);
            return Math.Max(MinSecondarySizePercent, Math.Min(100, percent));
        }

        public static float ReadableFloorDesign(float bodySize, float scale)
        {
            // Converts the 28-pixel floor to design units by dividing by the scale, floored at
            // 0.01, and never exceeds bodySize.
            return Math.Min(bodySize, ReadableFloorPixels / Math.Max(0.01f, scale));
        }

        public static float HardFloorDesign(float bodySize, float scale)
        {
            // Example: body 20 at scale 2 gives a readable floor of min(20, 14) = 14 and a
            // fraction floor of max(9, 12) = 12, so the result is 12.
            float fractionFloor = Math.Max(HardFloorPixels / Math.Max(0.01f, scale), bodySize * HardFloorFraction);
            return Math.Min(ReadableFloorDesign(bodySize, scale), fractionFloor);
        }

        /// <summary>
        /// 이름표의 띠 안에 놓이는 한 줄은 띠 세로의 <see cref="TagHeightFraction"/>.
        /// </summary>
        public static float TagFontSize(float bodySize, float stripHeight, float scale)
        {
            // The readable floor wins over 62% of a thin strip, but bodySize caps the result.
            float raw = Math.Max(ReadableFloorPixels / Math.Max(0.01f, scale), stripHeight * TagHeightFraction);
            return Math.Min(bodySize, raw);
        }
    }
}
