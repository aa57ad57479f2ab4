using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// The bubble's flight at the fold's end: the paper leaves the bubble while its words rise and
    /// shrink to the capsule's smaller ones, and the capsule's rows fade onto the landed paper. Where
    /// each item is during it is <see cref="BubbleFlightFrame"/>'s; this only puts them on the canvas.
    /// </summary>
    public sealed class BubbleFlightView : MonoBehaviour
    {
        [SerializeField] private SpeechBubbleView bubble;
        [Tooltip("The capsule's rows, flown (left-aligned on the Baseline, as the capsule's label): a child of the bubble's full-screen root, after its pop, so they stay whole as the landed paper fades onto the capsule.")]
        [SerializeField] private TMP_Text rows;
        [SerializeField] private CanvasGroup rowsGroup;

        // The capsule rows' box width (the text width plus one font size).
        private float rowsWidth;

        /// <summary>The capsule's rows.</summary>
        public TMP_Text Rows => rows;

        /// <summary>The capsule's rows' alpha.</summary>
        public float RowsAlpha => rowsGroup.alpha;

        /// <summary>Before any frame is applied: builds the rows the flight lands on, hidden.</summary>
        public void Prepare(BubblePlacement placement, TMP_FontAsset font, bool fallback)
        {
            PromptCapsuleBlock block = placement.Capsule;

            // The shown rows are the capsule's own text, broken as the capsule breaks it.
            PromptTextStyle.Body(rows, font, fallback, block.FontSize);
            // The leading is passed as a fraction of the font size, 0.5 for leading 12 at size 24.
            rows.text = PromptTextStyle.Leading(block.Leading / block.FontSize) + block.BrokenText();
            // One font size of slack, 24 px at size 24, so the last glyph never wraps out of the
            // box.
            rowsWidth = block.TextWidth + block.FontSize;
            rowsGroup.alpha = 0;
        }

        /// <summary>One frame of the flight.</summary>
        public void Apply(BubbleFlightFrame frame)
        {
            // The steps are applied in order, and the paper alpha last, because it overrides the
            // rows' alpha set above.
            bubble.SetPaper(frame.Paper);
            bubble.SetTail(frame.Tail);
            bubble.SetWordsAlpha(frame.BubbleWords);
            bubble.ShiftWords(frame.BubbleShift, frame.BubbleWordsScale);

            rowsGroup.alpha = frame.CapsuleWords;
            PromptFrame.PlaceText(rows.rectTransform, frame.CapsulePen.x, frame.CapsulePen.y, rowsWidth, Vector2.zero, 0f);

            bubble.SetRibbonAt(frame.Ribbon);

            // Once the paper is gone, the rows go with it.
            bubble.SetAlpha(frame.PaperAlpha);
            // At zero paper alpha the rows are forced hidden, whatever alpha the frame gave them.
            if (frame.PaperAlpha <= 0f)
            {
                rowsGroup.alpha = 0;
            }
        }
    }
}
