using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ScriptFont = Syretec.VoteCombat.UI.VoteCombatScriptFont;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// The naming ribbon: a coloured tab with the read's name on it, placed on the frame it is
    /// given (reference design px; <see cref="PromptFrame"/> scales it).
    /// </summary>
    public sealed class NameRibbonView : MonoBehaviour
    {
        [SerializeField] private Image tint;
        [SerializeField] private TMP_Text label;
        [SerializeField] private TMP_FontAsset lettering;

        /// <summary>
        /// The read's name on its fill: <paramref name="name"/> null or empty (or a frame with
        /// no width) hides the ribbon; otherwise it is shown.
        /// </summary>
        /// <param name="frameRect">The frame rect in design space, CENTRE-origined (PromptFrame's convention).</param>
        /// <param name="origin">r' = r + origin (PromptFrame's convention).</param>
        public void Show(string name, Rect frameRect, Vector2 origin, Color32 fill)
        {
            // Hiding the GameObject leaves the previous name and fill in place for the next Show.
            bool visible = !string.IsNullOrEmpty(name) && frameRect.width > 0f;
            gameObject.SetActive(visible);
            if (!visible)
            {
                return;
            }

            PromptFrame.Place((RectTransform)transform, frameRect, origin);
            tint.color = fill;

            // A name the lettering font cannot draw gets another font, at 0.86 of the height and
            // aligned on its geometry; the lettering font aligns on its capline.
            TMP_FontAsset ribbon = ScriptFont.For(lettering, name);
            // ScriptFont.For returns the lettering asset itself when it can draw the name, so
            // reference inequality means a fallback.
            bool fellBack = ribbon != lettering;
            // The fallback font is set at 40 × 0.86 = 34.4 px against 40 px for the lettering.
            float height = 40f * (fellBack ? 0.86f : 1f);
            PromptTextStyle.Lettering(label, lettering, ribbon, 0.14f, height);
            label.verticalAlignment = fellBack ? VerticalAlignmentOptions.Geometry : VerticalAlignmentOptions.Capline;
            label.text = name;
        }
    }
}
