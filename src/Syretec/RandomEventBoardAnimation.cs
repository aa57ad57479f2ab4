/*
 * Computes a hanging scrolling board's pose from a motion, the seconds elapsed, a target row and a
 * starting scroll position, with no other input. Play records the starting position and the
 * target, resets the clock and samples at zero. Advance adds time and resamples, and stops once
 * the motion's duration has passed. Idle never stops on its own. Sample draws any single moment
 * without touching the clock. RowTop, RowSwing and RowReveal read the most recently sampled pose,
 * so call them after a sample.
 */
using UnityEngine;

namespace Syretec
{
    /// <summary>What the board is doing this frame.</summary>
    public enum RandomEventBoardMotion
    {
        /// <summary>
        /// Play with Hidden leaves playing false and sets Opacity to 0.
        /// </summary>
        Hidden,
        Appear,
        Idle,
        Scroll,
        Reveal,
        Exit
    }

    /// <summary>
    /// The scroll a title drop is made of, sampled by seconds so the suspension
    /// and swing replay the same way every time. Rows are numbered the way the
    /// wheel labels them: 1 at the top, <see cref="RowCount"/> at the bottom.
    /// </summary>
    public sealed class RandomEventBoardAnimation
    {
        public const int RowCount = 100;
        /// <summary>
        /// Vertical pixel distance between adjacent rows. Every row and header position is a
        /// multiple of it.
        /// </summary>
        public const float RowPitch = 153.45f;
        /// <summary>
        /// Shortest duration of a Scroll that moves at all. A Scroll onto the current row takes 0
        /// seconds.
        /// </summary>
        public const float MinimumMovingScrollSeconds = 0.8f;

        private const float FirstRowTop = 428.4f;
        private const float HeaderOffset = 24.6f;

        bool playing;
        float clock;
        float fromPosition;
        /// <summary>
        /// Reveal carried into Idle and Exit, so a row that is already revealed stays visible.
        /// </summary>
        float holdReveal;
        int targetRow = 1;
        RandomEventBoardMotion motion;
        int poseTargetRow = 1;
        float seconds;

        /// <summary>Row one reads 0, row 100 reads 99.</summary>
        public float ScrollPosition { get; private set; }
        /// <summary>0 while the paper is blank, 1 once the new row is showing.</summary>
        public float RevealAmount { get; private set; }
        /// <summary>How far the board is pulled up off the bottom of the screen, in pixels.</summary>
        public float SuspensionY { get; private set; }
        public float Swing { get; private set; }
        public float Opacity { get; private set; }
        /// <summary>
        /// Converts the zero-based position to a one-based row, rounding to the nearest row: a
        /// position of 41.6 gives row 43.
        /// </summary>
        public int SelectedRow => Mathf.RoundToInt(ScrollPosition) + 1;
        public float HeaderY => HeaderOffset + ScrollPosition * RowPitch;
        /// <summary>
        /// Example: at position 0 this is 428.4 + 100 * 153.45 = 15773.4. At position 99 it is
        /// 581.85.
        /// </summary>
        public float BottomY => FirstRowTop + (RowCount - ScrollPosition) * RowPitch;

        /// <summary>The last row is drawn as a finished block rather than the next paper.</summary>
        public bool ShowBottomCap => ScrollPosition >= RowCount - 5f && motion != RandomEventBoardMotion.Hidden;
        public bool IsPlaying => playing;
        public RandomEventBoardMotion Motion => motion;
        /// <summary>The fan unfurls at the start of an appearance and the slats glide back into place.</summary>
        public float Unfurl { get; private set; } = 1f;
        /// <summary>
        /// First row index to draw, four rows above the current one. During Appear it is pinned to
        /// 0.
        /// </summary>
        public int FirstRowIndex { get; private set; } = -4;

        /// <summary>
        /// fromRow is one-based and is clamped before becoming a zero-based position.
        /// </summary>
        public static float Duration(RandomEventBoardMotion motion, int targetRow = RowCount, int fromRow = 1)
            => DurationFromPosition(motion, targetRow, Mathf.Clamp(fromRow, 1, RowCount) - 1);

        static float DurationFromPosition(RandomEventBoardMotion motion, int targetRow, float fromPosition)
        {
            switch (motion)
            {
                case RandomEventBoardMotion.Appear: return 1.8f;
                case RandomEventBoardMotion.Idle: return 6f;
                case RandomEventBoardMotion.Scroll:
                    float distance = Mathf.Abs(Mathf.Clamp(targetRow, 1, RowCount) - 1 - fromPosition);
                    // Scroll time grows with the square root of the distance. For example, row 1
                    // to row 26 is a distance of 25, sqrt(25/99) ≈ 0.50, giving about 1.8 seconds.
                    // A full 99-row scroll gives 2.8 seconds.
                    return distance == 0 ? 0 : Mathf.Lerp(MinimumMovingScrollSeconds, 2.8f, Mathf.Sqrt(distance / (RowCount - 1f)));
                case RandomEventBoardMotion.Reveal: return 1.1f;
                case RandomEventBoardMotion.Exit: return 1.15f;
                default: return 0f;
            }
        }

        public void Play(RandomEventBoardMotion motion, int? targetRow = null)
        {
            fromPosition = ScrollPosition;
            this.targetRow = Mathf.Clamp(targetRow ?? SelectedRow, 1, RowCount);
            // Reveal is kept only when the target row is the row already selected. Any other
            // target starts blank.
            holdReveal = SelectedRow == this.targetRow ? RevealAmount : 0;
            this.motion = motion;
            clock = 0;
            playing = motion != RandomEventBoardMotion.Hidden;
            // Sampling at time zero applies the new pose at once, before the first Advance.
            SamplePose(motion, 0, this.targetRow, fromPosition, holdReveal);
        }

        /// <summary>Cut the clock without changing the last drawn pose, so the player does not see a jump.</summary>
        public void Stop() => playing = false;

        public void Advance(float deltaSeconds)
        {
            if (!playing) return;
            // Negative deltas are treated as zero, so the clock never runs backwards.
            clock += Mathf.Max(0, deltaSeconds);
            SamplePose(motion, clock, targetRow, fromPosition, holdReveal);
            // Idle keeps looping. Its base swing, sin(seconds·π/3), has a 6-second period that
            // matches Idle's duration.
            if (motion == RandomEventBoardMotion.Idle) return;
            if (clock >= DurationFromPosition(motion, targetRow, fromPosition)) playing = false;
        }

        /// <summary>
        /// Draw one moment of a motion without moving the clock.
        /// </summary>
        public void Sample(RandomEventBoardMotion motion, float seconds, int targetRow = 1, int fromRow = 1, bool revealed = false)
            => SamplePose(motion, seconds, targetRow, Mathf.Clamp(fromRow, 1, RowCount) - 1, revealed ? 1 : 0);

        void SamplePose(RandomEventBoardMotion motion, float seconds, int targetRow, float fromPosition, float heldReveal)
        {
            this.motion = motion;
            targetRow = Mathf.Clamp(targetRow, 1, RowCount);
            seconds = Mathf.Max(0, seconds);
            float duration = DurationFromPosition(motion, targetRow, fromPosition);
            // A zero duration jumps straight to the end pose, for example a Scroll onto the
            // current row or Hidden.
            float progress = duration > 0 ? Mathf.Clamp01(seconds / duration) : 1;
            float scrollPosition = targetRow - 1;
            float suspension = 0;
            float swing = 0.55f * Mathf.Sin(seconds * Mathf.PI / 3f);
            // Appear, Scroll and Hidden always show a blank row. Reveal computes its own value
            // below.
            float revealAmount = motion == RandomEventBoardMotion.Idle || motion == RandomEventBoardMotion.Exit ? heldReveal : 0;
            Opacity = motion == RandomEventBoardMotion.Hidden ? 0 : 1;

            if (motion == RandomEventBoardMotion.Appear)
            {
                scrollPosition = 0;
                float rise = Mathf.Clamp01(seconds / 0.85f);
                // At time 0 the suspension is -1180, so SuspensionY is 1180. It eases to 0 by 0.85
                // seconds and overshoots on the way.
                suspension = -1180 * (1 - EaseOutBack(rise));
                swing = 3.5f * Mathf.Sin(seconds * 7f) * Mathf.Pow(1 - progress, 2);
            }
            else if (motion == RandomEventBoardMotion.Scroll)
            {
                // A quintic ease with zero speed and zero acceleration at both ends, so the scroll
                // starts and stops without a jolt.
                float eased = progress * progress * progress * (progress * (6 * progress - 15) + 10);
                scrollPosition = Mathf.Lerp(fromPosition, targetRow - 1, eased);
                swing *= 0.4f;
            }
            else if (motion == RandomEventBoardMotion.Reveal)
            {
                // The row stays blank for 0.14 seconds, then fades in and is full by 0.86 seconds.
                revealAmount = Mathf.SmoothStep(0, 1, Mathf.Clamp01((seconds - 0.14f) / 0.72f));
                swing += Mathf.Sin(progress * Mathf.PI * 2) * 0.25f * (1 - progress);
            }
            else if (motion == RandomEventBoardMotion.Exit)
            {
                float fall = Mathf.Clamp01((progress - 0.12f) / 0.88f);
                // The board bobs up briefly, then drops. At the end the suspension is -1500, so
                // SuspensionY is 1500.
                suspension = 18f * Mathf.Sin(progress * Mathf.PI) - 1500 * fall * fall;
                swing = -2.5f * Mathf.Sin(progress * Mathf.PI);
                if (progress >= 1) Opacity = 0;
            }

            ScrollPosition = scrollPosition;
            RevealAmount = revealAmount;
            SuspensionY = -suspension;
            Swing = swing;
            this.seconds = seconds;
            poseTargetRow = targetRow;
            // FloorToInt keeps the drawn window anchored while the position is between rows.
            FirstRowIndex = motion == RandomEventBoardMotion.Appear ? 0 : Mathf.FloorToInt(scrollPosition) - 4;
            // Runs over the same 0.85-second window as the rise, so the row spacing opens while
            // the board lifts.
            Unfurl = motion == RandomEventBoardMotion.Appear ? Mathf.SmoothStep(0, 1, Mathf.Clamp01(seconds / 0.85f)) : 1;
        }

        /// <summary>
        /// index is zero-based. Example: index 3 at position 0 with Unfurl 1 gives 428.4 + 3 *
        /// 153.45 = 888.75.
        /// </summary>
        public float RowTop(int index) => FirstRowTop + (index - ScrollPosition) * RowPitch * Unfurl;
        /// <summary>
        /// Each row lags its neighbour by 0.22 radians, so the swing ripples down the board.
        /// </summary>
        public float RowSwing(int index) => 0.3f * Mathf.Sin(seconds * Mathf.PI / 3f - (index - ScrollPosition) * 0.22f) * Unfurl;
        public float RowReveal(int index) => index == poseTargetRow - 1 ? RevealAmount : 0;

        static float EaseOutBack(float t)
        {
            const float overshoot = 0.70158f;
            float eased = t - 1;
            // Returns 0 at t = 0 and 1 at t = 1, rising slightly above 1 just before the end.
            return 1 + (overshoot + 1) * eased * eased * eased + overshoot * eased * eased;
        }
    }
}
