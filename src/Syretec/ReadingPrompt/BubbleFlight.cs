using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// One bubble's flight to the page once its line ends, on <see cref="Curve"/>'s clock: the
    /// bubble holds, its tail pulls back, then the paper travels and shrinks onto its capsule's card
    /// while its words rise and shrink to the capsule's size and fade, the capsule's own rows fade in
    /// as it lands, the name ribbon slides to the capsule's, and the paper folds away.
    /// </summary>
    public sealed class BubbleFlight
    {
        public BubbleFlight(BubblePlacement bubble, float hold, Rect safeArea, float? bookmarkHeight,
            float pageBottomWhileSpeaking, float pageBottomAfter)
        {
            Bubble = bubble;
            Curve = new FlightCurve(hold);
            SafeArea = safeArea;
            BookmarkHeight = bookmarkHeight;
            PageBottomWhileSpeaking = pageBottomWhileSpeaking;
            PageBottomAfter = pageBottomAfter;
        }

        public BubblePlacement Bubble { get; }
        public FlightCurve Curve { get; }
        public Rect SafeArea { get; }
        public float? BookmarkHeight { get; }

        /// <summary>The page's foot while the line speaks, and once it has landed.</summary>
        public float PageBottomWhileSpeaking { get; }
        public float PageBottomAfter { get; }

        /// <summary>Where the paper lands: the capsule's white card.</summary>
        public Rect Landing => Bubble.Capsule.Face;

        /// <summary>Where everything is at flight time <paramref name="tau"/> (seconds since the line ended).</summary>
        public BubbleFlightFrame Sample(float tau)
        {
            PromptCapsuleBlock capsule = Bubble.Capsule;
            float u = FlightCurve.InOutCubic(Curve.TravelTime(tau));

            Rect from = Bubble.Paper;
            Rect to = Landing;
            var paper = Rect.MinMaxRect(
                Mathf.Lerp(from.xMin, to.xMin, u), Mathf.Lerp(from.yMin, to.yMin, u),
                Mathf.Lerp(from.xMax, to.xMax, u), Mathf.Lerp(from.yMax, to.yMax, u));

            // The words ride with the paper's corner and shrink toward the capsule's size, fading
            // over the second half of the travel.
            Vector2 wordsShift = paper.position - from.position;
            float targetScale = Bubble.Text.FontSize > 0f ? capsule.FontSize / Bubble.Text.FontSize : 1f;
            float wordsScale = Mathf.Lerp(1f, targetScale, u);
            float bubbleWords = 1f - FlightCurve.Segment(tau, Curve.Hold + FlightCurve.Travel * 0.5f, Curve.Arrival);
            float capsuleWords = FlightCurve.Segment(tau, Curve.Arrival - 0.12f, Curve.Arrival);

            Vector2 ribbon = Vector2.Lerp(Bubble.Ribbon.position, capsule.Ribbon.position, Curve.RibbonSlide(tau));

            return new BubbleFlightFrame(
                paper,
                Curve.Tail(tau),
                bubbleWords,
                wordsShift,
                wordsScale,
                capsuleWords,
                new Vector2(capsule.TextX, capsule.FirstBaseline),
                ribbon,
                Curve.Paper(tau),
                Curve.Landed(tau),
                Curve.IsDone(tau));
        }
    }
}
