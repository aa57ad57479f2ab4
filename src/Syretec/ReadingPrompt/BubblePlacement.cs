using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// Where one spoken line's bubble stands on the stage (canvas units, y down): the paper and the
    /// fit of the words on it, the tail down to the speaker's mouth, the name ribbon on the paper's
    /// foot, and the whole footprint other text keeps clear of.
    /// </summary>
    public sealed class BubblePlacement
    {
        /// <summary>The gap between the paper's edge and the first baseline's ink top, in em.</summary>
        public const float InkAscent = 0.7f;

        public BubblePlacement(PromptCapsuleBlock capsule, PromptBubbleText text, string speakerId, BubbleSlot slot,
            BubbleStyle style, Rect paper, BubbleTail tail, Rect ribbon, Vector2 anchor)
        {
            Capsule = capsule;
            Text = text;
            SpeakerId = speakerId;
            Slot = slot;
            Style = style;
            Paper = paper;
            Tail = tail;
            Ribbon = ribbon;
            Anchor = anchor;
        }

        /// <summary>The line the bubble speaks.</summary>
        public int Line => Capsule.Line;

        /// <summary>The page capsule the bubble lands on.</summary>
        public PromptCapsuleBlock Capsule { get; }

        /// <summary>The words' fit on the paper.</summary>
        public PromptBubbleText Text { get; }

        public string SpeakerId { get; }

        /// <summary>Where, around the speaker's head, the paper stands.</summary>
        public BubbleSlot Slot { get; }

        public BubbleStyle Style { get; }

        /// <summary>The paper at its full rows.</summary>
        public Rect Paper { get; }

        public BubbleTail Tail { get; }

        /// <summary>The name ribbon; zero-size when the speaker has no name to show.</summary>
        public Rect Ribbon { get; }

        /// <summary>The speaker's mouth when the bubble was placed: what a follow measures from.</summary>
        public Vector2 Anchor { get; }

        /// <summary>y of the first row's baseline.</summary>
        public float FirstBaseline => Paper.yMin + PromptBubbleText.PadY * Text.FontSize + InkAscent * Text.FontSize;

        /// <summary>Everything the bubble covers: paper, ribbon and tail.</summary>
        public Rect Footprint
        {
            get
            {
                Rect r = Paper;
                if (Ribbon.width > 0f) r = Union(r, Ribbon);
                return Union(r, Rect.MinMaxRect(
                    Mathf.Min(Tail.Root.x, Tail.Tip.x), Mathf.Min(Tail.Root.y, Tail.Tip.y),
                    Mathf.Max(Tail.Root.x, Tail.Tip.x), Mathf.Max(Tail.Root.y, Tail.Tip.y)));
            }
        }

        /// <summary>How long the bubble stands after its line before flying to the page.</summary>
        public float Hold(bool voiced) => FlightCurve.HoldFor(Capsule.Rows.Count, voiced);

        internal static Rect Union(Rect a, Rect b) => Rect.MinMaxRect(
            Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
    }
}
