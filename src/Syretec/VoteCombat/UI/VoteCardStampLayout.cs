/*
 * Computes the size, tilt, font size and center of a tilted stamp plate on a card, with positions
 * measured from the card's center. Solve fits a plate to the whole card and SolveInRegion fits one
 * to a given region. Both derive the border and font from the plate height, widen the plate when
 * the text does not fit, and only then shrink the font through VoteCombatTextFit.FontToFit. The
 * resulting immutable layout reports the plate's axis-aligned reach under its tilt and a point
 * test that undoes the rotation, and At moves a solved plate without solving again.
 */
using System;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// 전황 카드에 찍히는 도장 판의 배치 계산.
    /// 판은 카드 세로의 30% 높이이고, 글자가 판을 넘으면 판을 넓히거나 글자를 줄인다.
    /// </summary>
    public sealed class VoteCardStampLayout
    {
        /// <summary>카드 세로 대비</summary>
        public const float HeightFraction = 0.3f;
        /// <summary>
        /// Solve clamps the 30% card-height plate into 42..76, and SolveInRegion uses the same
        /// range unless an explicit plate height is given, which may go up to MaxCoverHeight.
        /// </summary>
        public const float MinHeight = 42f;
        public const float MaxHeight = 76f;
        public const float MaxCoverHeight = 140f;
        /// <summary>기본 판 폭은 카드 폭의 절반, 세로 대비 4.2:1을 넘지 않는다.</summary>
        public const float DesignWidthFraction = 0.5f;
        public const float DesignAspect = 4.2f;
        /// <summary>가장 넓은 경우의 판 폭(글자가 판을 넘으면 이 폭까지 넓힌다)</summary>
        public const float MaxWidthFraction = 0.8f;
        /// <summary>글자는 판 세로의 56%.</summary>
        public const float FontHeightFraction = 0.56f;
        /// <summary>
        /// The border is 8% of the plate height but never under MinBorder, and the side padding is
        /// 0.3 of the font size on each side, inside the border.
        /// </summary>
        public const float BorderHeightFraction = 0.08f;
        public const float MinBorder = 4f;
        public const float SidePaddingEm = 0.3f;
        /// <summary>판 중심의 가로 오프셋: 카드 폭×8%</summary>
        public const float OffsetXFraction = 0.08f;
        /// <summary>카드 가로선에서 중심까지 거리: 카드 세로×2%</summary>
        public const float OffsetYFraction = 0.02f;
        /// <summary>
        /// Gap that Solve keeps between the tilted plate's outermost reach and the card's side
        /// edge.
        /// </summary>
        public const float EdgeMargin = 6f;
        public const float MinTiltDegrees = 2f;

        private VoteCardStampLayout(Vector2 size, Vector2 center, float fontSize, float borderWidth, bool widened, bool shrunk, float tiltDegrees)
        {
            Size = size;
            Center = center;
            FontSize = fontSize;
            BorderWidth = borderWidth;
            Widened = widened;
            Shrunk = shrunk;
            TiltDegrees = tiltDegrees;
        }

        public float TiltDegrees { get; }
        /// <summary>
        /// Half extent of the tilted plate along x, where the horizontal projections of half width
        /// and half height add up; HalfHeightReach swaps the sides to get the vertical extent.
        /// </summary>
        public float HalfWidthReach => HalfReach(Size, TiltDegrees);
        public float HalfHeightReach => HalfReach(new Vector2(Size.y, Size.x), TiltDegrees);

        /// <summary>
        /// Axis-aligned box that encloses the tilted plate, centered on Center.
        /// </summary>
        public Rect Bounds => new Rect(Center.x - HalfWidthReach, Center.y - HalfHeightReach, 2f * HalfWidthReach, 2f * HalfHeightReach);

        /// <summary>
        /// 점이 기울어진 판 안에 드나. 회전을 되돌려 검사한다.
        /// </summary>
        public bool Covers(Vector2 point)
        {
            // Rotating the offset by the negative tilt puts the point in the plate's own frame,
            // where the plate is an axis-aligned rectangle; the 0.01 tolerance lets points on the
            // edge count as covered.
            float rad = -TiltDegrees * Mathf.Deg2Rad;
            Vector2 move = point - Center;
            float x = move.x * Mathf.Cos(rad) - move.y * Mathf.Sin(rad);
            float y = move.x * Mathf.Sin(rad) + move.y * Mathf.Cos(rad);
            return Math.Abs(x) <= Size.x / 2f + 0.01f && Math.Abs(y) <= Size.y / 2f + 0.01f;
        }
        public Vector2 Size { get; }
        public Vector2 Center { get; }
        public float FontSize { get; }
        public float BorderWidth { get; }
        public bool Widened { get; }
        public bool Shrunk { get; }
        /// <summary>
        /// Width left for text after the border and side padding on both sides, never negative; it
        /// uses the possibly shrunk FontSize.
        /// </summary>
        public float TextRoom => Math.Max(0f, Size.x - 2f * (BorderWidth + FontSize * SidePaddingEm));

        /// <summary>
        /// textWidthPerPoint is the text width per unit of font size, so the text needs point ×
        /// font. Example: a 300×200 card gives height 60, border 4.8, font 33.6 and base width
        /// min(150, 252) = 150; with point 5 the text needs 29.76 + 168 = 197.76, so the plate
        /// widens to 197.76, under the 240 cap, and the font is kept.
        /// </summary>
        public static VoteCardStampLayout Solve(float cardWidth, float cardHeight, float textWidthPerPoint, float tiltDegrees = -12f)
        {
            float width = Math.Max(1f, cardWidth);
            float height = Mathf.Clamp(cardHeight * HeightFraction, MinHeight, MaxHeight);
            float border = Math.Max(MinBorder, height * BorderHeightFraction);
            float font = height * FontHeightFraction;
            float point = Math.Max(0f, textWidthPerPoint);

            // 기본 판 폭(카드 폭의 절반, 4.2:1)
            float baseWidth = Math.Min(width * DesignWidthFraction, height * DesignAspect);
            // The cap never falls below the base width, so widening can only grow the plate.
            float maxWidth = Math.Max(baseWidth, width * MaxWidthFraction);
            float minWidth = 2f * (border + font * SidePaddingEm) + point * font;
            float plateWidth = baseWidth;
            bool widened = false;
            bool fit = false;
            if (minWidth > baseWidth + 0.01f)
            {
                plateWidth = Math.Min(maxWidth, minWidth);
                widened = true;
            }

            // Reached only when even the capped width is too narrow; the plate stays at maxWidth
            // and the font is reduced to fit the width inside the borders.
            if (minWidth > plateWidth + 0.01f)
            {
                float plateSize = VoteCombatTextFit.FontToFit(font, point, plateWidth - 2f * border, SidePaddingEm, 0f);
                font = plateSize;
                fit = true;
            }
            float rad = Math.Abs(tiltDegrees) * Mathf.Deg2Rad;
            // 회전한 모서리의 닿는 거리
            float reach = plateWidth / 2f * Mathf.Cos(rad) + height / 2f * Mathf.Sin(rad);
            // Pushes the center right by 8% of the card width but pulls it back so the tilted
            // plate's reach stays EdgeMargin inside the card's right edge; when the plate is too
            // wide for that, the center falls to 0.
            float center = Math.Min(width * OffsetXFraction, Math.Max(0f, width / 2f - EdgeMargin - reach));
            return new VoteCardStampLayout(new Vector2(plateWidth, height),
                new Vector2(center, cardHeight * OffsetYFraction), font, border, widened, fit, tiltDegrees);
        }

        /// <summary>
        /// Unlike Solve, the plate is centered on regionCenter, and the limits come from the
        /// caller: regionHeight and maxReachY cap the height, maxFontSize caps the font, coverWidth
        /// can raise the base width, and the tilt may shrink to keep the vertical reach within
        /// maxReachY. A zero for any optional limit leaves that limit off.
        /// </summary>
        public static VoteCardStampLayout SolveInRegion(float cardHeight, float textWidthPerPoint, Vector2 regionCenter,
            float regionWidth, float regionHeight, float tiltDegrees = -8f, float heightFraction = HeightFraction,
            float plateHeight = 0f, float maxFontSize = 0f, float coverWidth = 0f, float maxReachY = 0f)
        {
            float width = Math.Max(1f, regionWidth);
            float height = plateHeight > 0f
                ? Mathf.Clamp(plateHeight, MinHeight, MaxCoverHeight)
                : Mathf.Clamp(cardHeight * heightFraction, MinHeight, MaxHeight);
            if (regionHeight > 0f)
            {
                // Caps the height at 92% of the region height but not below MinBorder + 27.5, so
                // this cap and the next one can take the height under MinHeight.
                height = Math.Min(height, Math.Max(MinBorder + 27.5f, regionHeight * 0.92f));
            }
            if (maxReachY > 0)
            {
                height = Math.Min(height, Math.Max(MinBorder + 27.5f, 2f * maxReachY * 0.96f));
            }
            float border = Math.Max(MinBorder, height * BorderHeightFraction);
            float font = height * FontHeightFraction;
            if (maxFontSize > 0f)
            {
                font = Math.Min(font, maxFontSize);
            }
            float point = Math.Max(0f, textWidthPerPoint);
            float rad = Math.Abs(tiltDegrees) * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            // Widest plate whose tilted reach, w·cos + h·sin, fits the region width less 12; it is
            // never narrower than the plate height, and cos is floored at 0.1 to keep the division
            // finite at steep tilts.
            float moveReach = Math.Max(height, (width - 12f - height * sin) / Math.Max(0.1f, cos));
            float baseWidth = Math.Min(moveReach, Math.Max(Math.Min(width * MaxWidthFraction, height * DesignAspect),
                Math.Max(0f, coverWidth)));
            float minWidth = 2f * (border + font * SidePaddingEm) + point * font;
            float plateWidth = baseWidth;
            bool widened = false;
            bool fit = false;
            if (minWidth > baseWidth + 0.01f)
            {
                plateWidth = Math.Min(moveReach, minWidth);
                // Set only when the plate actually grew, since moveReach may hold it at baseWidth.
                widened = plateWidth > baseWidth + 0.01f;
            }
            if (minWidth > plateWidth + 0.01f)
            {
                font = VoteCombatTextFit.FontToFit(font, point, plateWidth - 2f * border, SidePaddingEm, 0f);
                fit = true;
            }
            float angle = Math.Abs(tiltDegrees);
            // 판 모서리가 maxReachY를 넘으면 넘지 않을 때까지만 약하게 기울인다
            if (maxReachY > 0 && (plateWidth / 2f) * Mathf.Sin(angle * Mathf.Deg2Rad) + (height / 2f) * Mathf.Cos(angle * Mathf.Deg2Rad) > maxReachY)
            {
                float halfWidth = plateWidth / 2f;
                float halfHeight = height / 2f;
                float tiltDiagonal = Mathf.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight);
                // The vertical reach hw·sin a + hh·cos a equals D·sin(a + φ), with D the half
                // diagonal and φ = atan2(hh, hw), so a = asin(maxReachY / D) − φ is the tilt that
                // just meets maxReachY. The clamp keeps it no larger than the requested tilt and
                // not below 2 degrees, or the requested tilt if that is smaller, so at that floor
                // the reach can still exceed maxReachY.
                angle = Mathf.Clamp((Mathf.Asin(Mathf.Clamp(maxReachY / tiltDiagonal, -1f, 1f)) - Mathf.Atan2(halfHeight, halfWidth)) * Mathf.Rad2Deg,
                    Math.Min(2f, angle), angle);
            }
            // The solved magnitude takes back the sign of the requested tilt.
            return new VoteCardStampLayout(new Vector2(plateWidth, height), regionCenter, font, border, widened, fit,
                tiltDegrees < 0 ? -angle : angle);
        }

        /// <summary>같은 크기와 기울기인 판을 다른 자리로</summary>
        public VoteCardStampLayout At(Vector2 center)
        {
            return new VoteCardStampLayout(Size, center, FontSize, BorderWidth, Widened, Shrunk, TiltDegrees);
        }

        /// <summary>
        /// Half of the rotated rectangle's axis-aligned extent along the axis of size.x; the sign
        /// of the tilt does not change it.
        /// </summary>
        public static float HalfReach(Vector2 size, float tiltDegrees)
        {
            float rad = Math.Abs(tiltDegrees) * Mathf.Deg2Rad;
            return size.x / 2f * Mathf.Cos(rad) + size.y / 2f * Mathf.Sin(rad);
        }
    }
}
