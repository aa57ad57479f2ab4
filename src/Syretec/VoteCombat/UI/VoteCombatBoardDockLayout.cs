/*
 * Computes a fixed geometry, centred on the canvas, for a docked board: two columns of rail cards
 * pinned to the left and right edges of the safe area, and a centred callout cluster hanging from
 * the top of the canvas. All values are derived once in the private constructor, which Compute
 * reaches after asking TvSafeArea for the safe size. The rail scale and the clear band between the
 * rails come first, because the callout's width fit depends on that band. Callers then read
 * positions through RailCenter, RailRect, RoomCodeCenterX and ClusterRect, and can map canvas
 * rectangles to 0–1 viewport space with ToViewport.
 */
using System;
using Syretec.VoteCombat.Core;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    public sealed class VoteCombatBoardDockLayout
    {
        public static readonly Vector2 PinInset = new Vector2(70f, 9f);

        /// <summary>
        /// Rail cards start at half their design size; the constructor lowers this only when the
        /// stacked rows would overflow the safe height.
        /// </summary>
        public const float RailScale = 0.5f;
        public const float RailGap = 8f;
        public const float RailTopMargin = 6f;

        public const float MinClearWidthFraction = 0.55f;

        public const float ReservedTopFraction = 0.25f;
        /// <summary>
        /// Used instead of ReservedTopFraction on television; on a 1080-unit canvas the reserve is
        /// 270 units normally and about 286 on TV, before the callout gap is taken off.
        /// </summary>
        public const float ReservedTopFractionTv = 0.26481482f;
        public const float TvTabDrop = 16f;

        public static float ReservedTopFractionFor(bool isTelevision)
        {
            return isTelevision ? ReservedTopFractionTv : ReservedTopFraction;
        }
        public const float MaxClusterHeight = 280f;
        public const float TopScreenMargin = 44f;
        public const float MinCalloutScale = 0.705f;
        public const float MaxCalloutScale = 1.1f;

        public const float CalloutDesignWidth = 600f;

        public const float PinSize = 24f;
        public const float CordWidth = 8f;

        public const float RoomCodeGap = 16f;

        /// <summary>
        /// Coordinates are relative to the canvas centre with y pointing up, so the safe area spans
        /// plus and minus half its size on each axis. A negative row count becomes zero, and zero
        /// rows still size the rails as if there were one.
        /// </summary>
        private VoteCombatBoardDockLayout(Vector2 canvasSize, Vector2 safeSize, int rowCount, bool isTelevision)
        {
            CanvasSize = canvasSize;
            SafeSize = safeSize;
            IsTelevision = isTelevision;
            RowCount = Math.Max(0, rowCount);
            RailMetrics = VoteCardMetrics.Rail;

            float halfWidth = safeSize.x / 2f;
            float halfHeight = safeSize.y / 2f;
            float designHeight = RailMetrics.DesignHeight;
            float available = Math.Max(1f, safeSize.y - RailTopMargin);
            float scale = RailScale;
            int rows = Math.Max(1, RowCount);
            // For example, with a design height of 300 and 1000 units available, four rows need
            // 4×300×0.5 + 3×8 = 624 and keep scale 0.5; seven rows need 1098, so scale drops to
            // (1000 − 48) / 2100 ≈ 0.453, which fills the height exactly.
            if (rows * designHeight * scale + (rows - 1) * RailGap > available)
            {
                scale = (available - (rows - 1) * RailGap) / (rows * designHeight);
            }
            // The floor keeps rails at a tenth of design size on tiny or zero safe heights, even
            // though they then overflow.
            Scale = Math.Max(0.1f, scale);
            RailWidth = 560f * Scale;
            RailCardHeight = designHeight * Scale;
            RailTopY = halfHeight - RailTopMargin;
            PlayerRailCenterX = -halfWidth + RailWidth / 2f;
            EnemyRailCenterX = halfWidth - RailWidth / 2f;

            // Half a badge hangs past each rail's inner edge, so ClearLeftX is the player rail's
            // inner edge plus that overhang and ClearRightX mirrors it about x = 0.
            float railOvershoot = RailMetrics.BadgeSize * Scale / 2f;
            float innerX = RailWidth - halfWidth + railOvershoot;
            ClearLeftX = innerX;
            ClearRightX = -innerX;
            // Measured against the full canvas width, not the safe width; a non-positive canvas
            // width yields 0.
            ClearWidthFraction = canvasSize.x <= 0f ? 0f : (ClearRightX - ClearLeftX) / canvasSize.x;

            VoteCardMetrics callout = VoteCardMetrics.Callout;
            CalloutMetrics = callout;

            // The callout hangs below the larger of the letterbox band between canvas and safe
            // area and the 44-unit top margin; television adds a further 16-unit drop.
            float letterbox = Math.Max(Math.Max(0f, (canvasSize.y - safeSize.y) / 2f), TopScreenMargin);
            float calloutGap = letterbox + (isTelevision ? TvTabDrop : 0f);
            // For example, a 1080-high non-TV canvas with no letterbox gives a gap of 44 and
            // min(280, 270 − 44) = 226 units of height.
            float availableHeight = Math.Min(
                MaxClusterHeight,
                canvasSize.y * ReservedTopFractionFor(isTelevision) - calloutGap);

            float topLineY = canvasSize.y / 2f - calloutGap;
            // TopLineY leaves out the TV drop, so on television it sits 16 units above
            // CalloutTopY.
            float pillTopLineY = canvasSize.y / 2f - letterbox;
            TopLineY = pillTopLineY;
            // The pill overhang enters this divisor at design size while the card height is
            // stretched by 4%; the final scale takes the smaller of the height and width fits.
            float studsHeight = callout.DesignHeight * 1.04f + callout.PillOverhang;
            float heightFit = availableHeight / studsHeight;
            float sideMargin = Math.Max(1f, ClearRightX - ClearLeftX - PinSize);
            float widthFit = sideMargin / CalloutDesignWidth;

            // The clamp overrides both fits, so on a short or narrow screen the callout stays at
            // least 0.705 scale even where that exceeds the reserved height or the clear band.
            CalloutScale = Mathf.Clamp(Math.Min(heightFit, widthFit), MinCalloutScale, MaxCalloutScale);
            CalloutWidth = CalloutDesignWidth * CalloutScale;
            float calloutHeight = callout.DesignHeight * 1.04f * CalloutScale;
            // The strip sits under the pill's scaled overhang, the card body hangs from the strip,
            // and the bottom edge also allows for the scaled strip overhang.
            float stripBottomLocalY = topLineY - callout.PillOverhang * CalloutScale;
            CalloutTopY = topLineY;
            CalloutCenter = new Vector2(0f, stripBottomLocalY - calloutHeight / 2f);

            CalloutBottomY = stripBottomLocalY - calloutHeight - callout.StripOverhang * CalloutScale;
            ClusterBottomY = CalloutBottomY;
        }

        public Vector2 CanvasSize { get; }
        public bool IsTelevision { get; }
        public Vector2 SafeSize { get; }
        public int RowCount { get; }
        public VoteCardMetrics RailMetrics { get; }
        public float Scale { get; }
        public float RailWidth { get; }
        public float RailCardHeight { get; }
        public float RailTopY { get; }
        public float PlayerRailCenterX { get; }
        public float EnemyRailCenterX { get; }
        public float ClearLeftX { get; }
        public float ClearRightX { get; }
        public float ClearWidthFraction { get; }
        public float CalloutScale { get; }
        public VoteCardMetrics CalloutMetrics { get; }
        public float CalloutBodyPixels => CalloutMetrics.BodyFontSize * CalloutScale;
        public float CalloutTitlePixels => CalloutMetrics.NameFontMax * CalloutScale;
        public float CalloutWidth { get; }
        public float CalloutTopY { get; }
        public Vector2 CalloutCenter { get; }
        public float CalloutBottomY { get; }
        public float ClusterBottomY { get; }
        public float TopLineY { get; }
        /// <summary>
        /// The distance from the canvas top to the cluster bottom as a fraction of canvas height; a
        /// bottom edge at y = 300 on a 1080 canvas gives 0.5 − 0.278 ≈ 0.222.
        /// </summary>
        public float ClusterBottomFraction { get { return CanvasSize.y <= 0f ? 0f : 0.5f - ClusterBottomY / CanvasSize.y; } }

        public static VoteCombatBoardDockLayout Compute(Vector2 canvasSize, bool isTelevision, int rowCount)
        {
            return new VoteCombatBoardDockLayout(canvasSize, TvSafeArea.SafeSize(canvasSize, isTelevision), rowCount, isTelevision);
        }

        public float RailCenterX(CombatSide side)
        {
            return side == CombatSide.Player ? PlayerRailCenterX : EnemyRailCenterX;
        }

        /// <summary>
        /// Places the room code just right of the callout unless that would cross the clear band's
        /// right edge; with a 600-wide callout, a 200-wide code and ClearRightX at 400, the
        /// candidates are 416 and 284, so it centres at 284.
        /// </summary>
        public float RoomCodeCenterX(float width)
        {
            return Math.Min(CalloutWidth / 2f + RoomCodeGap + width / 2f,
                ClearRightX - RoomCodeGap - width / 2f);
        }

        /// <summary>
        /// Row 0 is the top row, and each later row steps down by one card height plus the gap.
        /// </summary>
        public Vector2 RailCenter(CombatSide side, int row)
        {
            float topY = RailTopY - row * (RailCardHeight + RailGap);
            return new Vector2(RailCenterX(side), topY - RailCardHeight / 2f);
        }

        public Rect RailRect(CombatSide side, int row)
        {
            Vector2 center = RailCenter(side, row);
            return new Rect(center.x - RailWidth / 2f, center.y - RailCardHeight / 2f,
                RailWidth, RailCardHeight);
        }

        /// <summary>
        /// Maps a centre-origin rectangle to 0–1 fractions of the canvas, so x = −960 on a
        /// 1920-wide canvas becomes 0; a non-positive canvas size yields an empty rect.
        /// </summary>
        public Rect ToViewport(Rect safeAreaRect)
        {
            if (CanvasSize.x <= 0f || CanvasSize.y <= 0f)
            {
                return new Rect();
            }
            return new Rect(
                0.5f + safeAreaRect.xMin / CanvasSize.x,
                0.5f + safeAreaRect.yMin / CanvasSize.y,
                safeAreaRect.width / CanvasSize.x,
                safeAreaRect.height / CanvasSize.y);
        }

        /// <summary>
        /// Spans the callout width, centred, from the callout top down to the cluster bottom.
        /// </summary>
        public Rect ClusterRect()
        {
            float halfWidth = CalloutWidth / 2f;
            return Rect.MinMaxRect(-halfWidth, ClusterBottomY, halfWidth, CalloutTopY);
        }
    }
}
