using TMPro;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// One block of the narration: its text placed on the page and set up hidden, ready to be
    /// typed.
    /// </summary>
    public sealed class NarrationBlockView : MonoBehaviour
    {
        [SerializeField] private PromptTypedText text;

        /// <summary>The block's text renderer.</summary>
        public PromptTypedText Text => text;

        public void Show(PromptNarrationBlock block, PromptLinePlan plan, TMP_FontAsset font, bool fallback)
        {
            PromptTextStyle.Body(text.Label, font, fallback, block.FontSize);

            RectTransform rect = (RectTransform)text.transform;
            // A fixed design-px width that matches no block field, so every narration block wraps
            // at the same page width.
            float width = 1526f;
            // The last argument is the depth from the first baseline to the block's bottom.
            PromptFrame.PlaceText(rect, block.X, block.FirstBaseline, width, PromptFrame.PageOrigin, block.Top + block.Height - block.FirstBaseline);

            // The lead-in material is built only for blocks with lead-in tokens; the rest get
            // null.
            string leadIn = block.LeadInTokens > 0 ? PromptTextStyle.LeadInMaterial(font) : null;
            text.SetHidden(
                PromptTextStyle.Leading(block.Leading / block.FontSize),
                PromptNarrationMarkup.Compose(block, plan.NamedCast, leadIn));
        }
    }
}
