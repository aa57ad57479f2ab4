using DG.Tweening;
using UnityEngine;
using Math = System.Math;

namespace Syretec.ReadingPrompt
{
    /// <summary>One flight's clock, in flight-seconds: the hold, the travel, then the landing.</summary>
    public readonly struct FlightCurve
    {
        public const float CapsuleHold = 0.65f;
        public const float HoldBase = 0.30f;
        public const float HoldPerRow = 0.12f;
        public const float HoldMax = 0.60f;
        public const float VoicedHoldMin = 0.35f;
        public const float TailRetract = 0.14f;

        public float Hold { get; }
        public const float Travel = 0.40f;
        public const float Landing = 0.20f;
        public float Arrival => Hold + Travel;
        public float Done => Arrival + Landing;
        public const float Length = 0.60f;

        /// <summary>
        /// Counts as landed 0.06 s before arrival; the 1e-4 slack absorbs float drift when tau is
        /// summed frame by frame.
        /// </summary>
        public bool Landed(float tau) => tau >= Arrival - 0.06f - 1e-4f;
        /// <summary>
        /// The paper folds away between 0.08 s and 0.14 s after arrival, going from 1 to 0.
        /// </summary>
        public float Paper(float tau) => 1f - Segment(tau, Arrival + 0.08f, Arrival + TailRetract);
        /// <summary>
        /// The same 1e-4 slack as Landed, so a clock stepped to exactly Done reads as finished.
        /// </summary>
        public bool IsDone(float tau) => tau >= Done - 1e-4f;

        public FlightCurve(float hold) => Hold = hold;

        /// <param name="rows">Capsule rows; an option reading one row longer holds longer.</param>
        /// <param name="voiced">True when the line was voiced and the landing waited on the voice.</param>
        public static float HoldFor(int rows, bool voiced)
        {
            // Rows beyond two add 0.12 s each, capped at 0.60: three rows hold 0.42 s, five or
            // more hold 0.60.
            var measured = Math.Min(HoldMax, HoldBase + HoldPerRow * Math.Max(0, rows - 2));
            // A voiced line holds at least 0.35 s, so a one- or two-row voiced option waits 0.35
            // rather than 0.30.
            return voiced ? Math.Max(measured, VoicedHoldMin) : measured;
        }

        /// <summary>0..1 over [a, b], tolerating a degenerate span.</summary>
        public static float Segment(float t, float a, float b) =>
            b <= a ? (t >= b ? 1f : 0f) : Mathf.Clamp01((t - a) / (b - a));

        public static float InOutCubic(float u) => DOVirtual.EasedValue(0f, 1f, Mathf.Clamp01(u), Ease.InOutCubic);
        public static float OutCubic(float u) => DOVirtual.EasedValue(0f, 1f, Mathf.Clamp01(u), Ease.OutCubic);

        /// <summary>The float before the paper: the release pulls back over the last 0.14 s of the hold.</summary>
        public float Tail(float tau) => 1f - OutCubic(Segment(tau, Hold - TailRetract, Hold));
        public float TravelTime(float tau) => Segment(tau, Hold, Arrival);

        /// <summary>The ribbon slides from the end of the hold until just before arrival.</summary>
        public float RibbonSlide(float tau) => InOutCubic(Segment(tau, Hold, Arrival - 0.04f));
    }
}
