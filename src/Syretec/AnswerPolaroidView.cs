/*
 * Builds a polaroid-style answer card under a panel, with a single-line title and a wrapping
 * caption laid over it, and switches it between shown and hidden. The constructor creates the
 * polaroid and both labels, then hides everything. Show sets the height, photo and text, and
 * scales the font-size limits to the height. Hide clears the photo and text before deactivating.
 */
using Syretec.VoteCombat.UI;
using TMPro;
using UnityEngine;

namespace Syretec
{
    internal sealed class AnswerPolaroidView
    {
        private readonly Polaroid polaroid;
        private readonly TMP_Text title;
        private readonly TMP_Text caption;
        private readonly TMP_FontAsset lettering;

        public AnswerPolaroidView(
            RectTransform panel, Texture frame, TMP_Text donor,
            TMP_FontAsset lettering)
        {
            // Uses the donor label's font when no lettering font is given.
            this.lettering = lettering != null ? lettering : donor.font;
            polaroid = Polaroid.Create(
                panel, "[Answer Polaroid]", frame, donor.font);
            // Moving it to first sibling makes it render behind the panel's other children.
            polaroid.Root.SetAsFirstSibling();
            title = Writing(
                "Item Title", AnswerItemCardLayout.Title,
                donor, false);
            title.fontStyle = FontStyles.Normal;
            caption = Writing(
                "Item Caption", AnswerItemCardLayout.Caption,
                donor, true);
            // Clears only the bold flag and keeps any other style the donor label carries.
            caption.fontStyle &= ~FontStyles.Bold;
            Hide();
        }

        public void ShowBlank(float height)
        {
            Show(height, null, AnswerItemText.None);
        }

        public void Show(float height, Sprite drawing, AnswerItemText text)
        {
            polaroid.SetHeight(height);
            polaroid.SetPhoto(drawing);
            // The polaroid's built-in caption is emptied because the caption label here shows the
            // text.
            polaroid.SetCaption(string.Empty);
            VoteCombatScriptFont.SetTitleFont(
                title, lettering, text.Title ?? string.Empty);
            // True only when SetTitleFont put the CyrillicDisplay font on the title in place of
            // the lettering font. The range then shrinks: at height 1000 it is 26.25–47.56 instead
            // of 30–58.
            bool cyrillic = title.font != lettering &&
                title.font == VoteCombatScriptFont.CyrillicDisplay;
            Write(
                title, text.Title, height,
                0.03f * (cyrillic ? 0.875f : 1f),
                0.058f * (cyrillic ? 0.82f : 1f));
            Write(
                caption, text.Caption, height,
                0.022f, 0.041f);
            polaroid.SetActive(true);
        }

        public void Hide()
        {
            polaroid.SetPhoto((Texture)null);
            title.text = caption.text = string.Empty;
            polaroid.SetActive(false);
        }

        private TMP_Text Writing(
            string name, Rect shares, TMP_Text donor, bool wraps)
        {
            TMP_Text text = AnswerCardView.Label(
                name, polaroid.Root, donor);
            VoteCombatUiFactory.Stretch(text.rectTransform, shares);
            text.textWrappingMode = wraps ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            text.alignment = wraps ? TextAlignmentOptions.Top : TextAlignmentOptions.Midline;
            return text;
        }

        private static void Write(
            TMP_Text label, string text, float height,
            float minShare, float maxShare)
        {
            VoteCombatUiFactory.SetText(label, text);
            // Size limits are shares of the card height, so a caption at height 500 gets 11 to
            // 20.5.
            label.fontSizeMin = minShare * height;
            label.fontSizeMax = maxShare * height;
            // A label with null or empty text is deactivated rather than left blank on the card.
            label.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }
    }
}
