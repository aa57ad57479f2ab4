using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Where a reveal card sits: between the bottom of the page and a floor, which is the top of the
    /// grid when there is one and the top of the safe area otherwise.
    /// </summary>
    public readonly struct RevealCardLayout
    {
        public const float ShortestPageBottom = 310f;
        public const float WinnerAboveBottom = 99f;
        public const float DieInset = 38f;

        public readonly float PageBottom;
        public readonly float Floor;
        public readonly float WinnerCentre;

        /// <summary>The vertical space between the page and the floor.</summary>
        public float Room => Floor - PageBottom;

        private RevealCardLayout(float pageBottom, float floor, float winnerCentre)
        {
            PageBottom = pageBottom;
            Floor = floor;
            WinnerCentre = winnerCentre;
        }

        public static RevealCardLayout For(float pageBottom, float? gridTop, float canvasHeight)
        {
            // With no grid, the top of the safe area stands in as the floor.
            return new RevealCardLayout(
                pageBottom,
                gridTop ?? Syretec.ReadingPrompt.PromptGeometry.SafeArea(canvasHeight).yMax,
                canvasHeight - WinnerAboveBottom);
        }

        /// <summary>
        /// Centres the face between page and floor, but never lets it drop below the floor.
        /// </summary>
        public float PivotY(Rect face)
        {
            // The face's top is taken as the pivot. With a page bottom of 310, a floor of 900 and
            // a 400-high face, the midpoint gives 405 and the floor cap gives 500, so 405 wins.
            return Mathf.Min((PageBottom + Floor) / 2f - face.height / 2f, Floor - face.height) + face.yMax;
        }

        public float WinnerY(Rect face, Rect paper)
        {
            // This turns the face pivot into the paper's frame and then moves it to the winner's
            // fixed centre, 99 above the canvas bottom.
            return PivotY(face) - paper.yMin - WinnerCentre;
        }
    }
}
