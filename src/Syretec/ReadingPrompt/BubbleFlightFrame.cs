using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// One frame of the bubble's flight at the fold's end: the paper leaves the message while its
    /// words rise and shrink to the capsule's smaller ones, and the capsule's rows fade onto the
    /// landed paper. This is where each item is in that frame.
    /// </summary>
    /// <remarks>
    /// Plain data: <see cref="BubbleFlightView"/> reads it.
    /// </remarks>
    public readonly struct BubbleFlightFrame
    {
        /// <param name="paper">The paper's rect, CENTRE-origined design px (PromptFrame's convention).</param>
        /// <param name="tail">The tail tip's position for the paper.</param>
        /// <param name="bubbleWords">The bubble's rows' alpha.</param>
        /// <param name="bubbleShift">The bubble's rows' shift, design px.</param>
        /// <param name="bubbleWordsScale">Their size (1 on the bubble).</param>
        /// <param name="capsuleWords">The capsule's rows' alpha.</param>
        /// <param name="capsulePen">The capsule rows' pen position.</param>
        /// <param name="ribbon">Where the naming ribbon stands now.</param>
        /// <param name="paperAlpha">The paper's alpha.</param>
        /// <param name="landed">The landed geometry has been applied.</param>
        /// <param name="done">The flight is over.</param>
        public BubbleFlightFrame(
            Rect paper,
            float tail,
            float bubbleWords,
            Vector2 bubbleShift,
            float bubbleWordsScale,
            float capsuleWords,
            Vector2 capsulePen,
            Vector2 ribbon,
            float paperAlpha,
            bool landed,
            bool done)
        {
            Paper = paper;
            Tail = tail;
            BubbleWords = bubbleWords;
            BubbleShift = bubbleShift;
            BubbleWordsScale = bubbleWordsScale;
            CapsuleWords = capsuleWords;
            CapsulePen = capsulePen;
            Ribbon = ribbon;
            PaperAlpha = paperAlpha;
            Landed = landed;
            Done = done;
        }

        public Rect Paper { get; }

        public float Tail { get; }

        public float BubbleWords { get; }

        public Vector2 BubbleShift { get; }

        public float BubbleWordsScale { get; }

        public float CapsuleWords { get; }

        public Vector2 CapsulePen { get; }

        public Vector2 Ribbon { get; }

        /// <summary>
        /// At zero or below, BubbleFlightView hides the capsule rows whatever CapsuleWords says.
        /// </summary>
        public float PaperAlpha { get; }

        public bool Landed { get; }

        public bool Done { get; }
    }
}
