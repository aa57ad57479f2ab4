/*
 * Builds and sizes a label plate: a sprite-backed plate image, an optional drop shadow beneath it,
 * and a centred, auto-sizing TextMeshPro label on top. Create assembles this hierarchy and keeps
 * the font, size, plate sprite and padding. Show then sets text, measures it at full size and
 * widens the plate within the caller's bounds before Lay positions the shadow and text. The static
 * helpers pick a display font per string, switching to the art's Cyrillic lettering face when the
 * text needs it and that face covers every letter, and set matching dilation and tracking.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    public sealed class VoteCombatBoardPlaque : MonoBehaviour
    {
        private RectTransform rect;
        private Image shadow;
        private Sprite shadowSprite;
        private VoteCombatBoardArt art;
        private Image plate;
        private TextMeshProUGUI label;
        private TMP_FontAsset font;

        private Sprite plateSprite;
        private float padFraction;
        private float fontSize;

        public RectTransform RectTransform { get { return rect; } }
        public TextMeshProUGUI Label { get { return label; } }

        public static VoteCombatBoardPlaque Create(string name, Transform parent, VoteCombatBoardArt art,
            Sprite plate, TMP_FontAsset font, float fontSize, Color ink, float padFraction)
        {
            RectTransform marker = VoteCombatUiFactory.Rect(name, parent);
            VoteCombatBoardPlaque plaque = marker.gameObject.AddComponent<VoteCombatBoardPlaque>();
            plaque.rect = marker;
            plaque.font = font;
            plaque.fontSize = fontSize;
            plaque.plateSprite = plate;
            plaque.padFraction = padFraction;

            plaque.art = art;
            // A plate-specific shadow sprite takes priority; otherwise the art's soft shadow is
            // stretched 20 units beyond the plaque on each side and shifted 5 units down. Either
            // shadow is created before the plate, so it draws beneath it.
            plaque.shadowSprite = art != null ? art.ShadowFor(plate) : null;
            if (plaque.shadowSprite != null)
            {
                plaque.shadow = VoteCombatBoardShadow.Create("Shadow", marker, plaque.shadowSprite, art, 0.66f);
            }
            else if (art != null && art.SoftShadow != null)
            {
                plaque.shadow = VoteCombatUiFactory.Image("Shadow", marker, art.SoftShadow);
                plaque.shadow.color = art.Shadow;
                RectTransform shadowRect = plaque.shadow.rectTransform;
                VoteCombatUiFactory.Stretch(shadowRect);
                float pad = 20f;
                shadowRect.offsetMin = new Vector2(-pad, -pad - 5f);
                shadowRect.offsetMax = new Vector2(pad, pad - 5f);
            }
            plaque.plate = VoteCombatUiFactory.Image("Plate", marker, plate);
            VoteCombatUiFactory.Stretch(plaque.plate.rectTransform);
            // The label is created last so it draws over the plate; it never wraps and auto-sizes
            // between 70% and 100% of the given size.
            plaque.label = VoteCombatUiFactory.Text("Label", marker, font, fontSize, ink,
                TextAlignmentOptions.Center);
            plaque.label.textWrappingMode = TextWrappingModes.NoWrap;
            plaque.label.enableAutoSizing = true;
            plaque.label.fontSizeMax = fontSize;
            plaque.label.fontSizeMin = fontSize * 0.7f;
            plaque.label.lineSpacing = 0f;
            return plaque;
        }

        public const float LetteringDilate = 0f;
        public const float LetteringTracking = 1.5f;

        public const float DisplayLatinDilate = 0.15f;

        public const float FallbackTracking = 2f;

        /// <summary>
        /// Empty text gets 0.3, text containing CJK characters 0.14, and anything else 0.15.
        /// </summary>
        public static float DisplayFallbackDilate(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0.3f;
            }
            return VoteCombatScriptFont.HasCjk(text) ? 0.14f : DisplayLatinDilate;
        }

        /// <summary>
        /// The lettering face is considered only when the script-specific font already differs from
        /// the body font, the letters include Cyrillic, and the lettering asset itself, without its
        /// fallbacks, has every letter; otherwise the script font is returned.
        /// </summary>
        public static TMP_FontAsset DisplayFont(TMP_FontAsset body, VoteCombatBoardArt art, string text)
        {
            TMP_FontAsset script = VoteCombatScriptFont.For(body, text);
            if (script == body || art == null || art.CyrillicLettering == null)
            {
                return script;
            }
            string letters = VoteCombatScriptFont.LettersOf(text);
            if (!NeedsCyrillic(letters))
            {
                return script;
            }
            uint[] missing;
            if (!art.CyrillicLettering.HasCharacters(letters, out missing, false, true))
            {
                return script;
            }
            return art.CyrillicLettering;
        }

        private static bool NeedsCyrillic(string letters)
        {
            if (string.IsNullOrEmpty(letters))
            {
                return false;
            }
            foreach (char c in letters)
            {
                // Covers the Cyrillic block U+0400–U+04FF and the Cyrillic Supplement block
                // U+0500–U+052F.
                if ((c >= '\u0400' && c <= '\u04FF') || (c >= '\u0500' && c <= '\u052F'))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An explicit face skips font selection. The lettering face gets zero dilation and 1.5
        /// tracking, other non-body fonts keep the label's current spacing, and the body font
        /// resets it to 0. The chosen font is returned.
        /// </summary>
        public static TMP_FontAsset SetDisplayText(TMP_Text label, TMP_FontAsset body, VoteCombatBoardArt art,
            string text, float fallbackDilate, float preferredDilate, TMP_FontAsset face = null)
        {
            TMP_FontAsset chosen = face != null ? face : DisplayFont(body, art, text);
            bool lettering = art != null && chosen != null && chosen == art.CyrillicLettering;
            VoteCombatScriptFont.SetFont(label, body, chosen,
                lettering ? LetteringDilate : fallbackDilate, preferredDilate);
            label.characterSpacing = lettering ? LetteringTracking
                : (chosen != body ? label.characterSpacing : 0f);
            VoteCombatUiFactory.SetText(label, text);
            return chosen;
        }

        public Vector2 Show(string text, Vector2 center, float height, float minWidth, float maxWidth)
        {
            SetDisplayText(label, font, art, text ?? string.Empty, 0.14f, 0.2f);

            float pad = height * padFraction;

            // Autosizing is off while measuring so the width reflects the full font size, then it
            // is restored with the same bounds.
            label.enableAutoSizing = false;
            label.fontSize = fontSize;
            float naturalWidth = label.GetPreferredValues(label.text, 10000f, height).x;
            label.enableAutoSizing = true;
            label.fontSizeMax = fontSize;
            label.fontSizeMin = fontSize * 0.7f;

            // The maximum is raised to at least the minimum so the clamp stays valid; height 80
            // with a 0.25 pad fraction gives a pad of 20, and a 300-wide label yields 340, inside
            // [200, 600].
            float width = Mathf.Clamp(naturalWidth + 2f * pad, minWidth, Mathf.Max(minWidth, maxWidth));
            Lay(center, width, height, pad);
            return rect.sizeDelta;
        }

        private void Lay(Vector2 center, float width, float height, float pad)
        {
            VoteCombatUiFactory.Place(rect, center, new Vector2(width, height));
            // The slice multiplier is derived from the plate sprite and the current height; a
            // sprite shadow reuses it and is moved to first sibling so it stays behind the plate.
            float slice = VoteCardView.SliceFor(plateSprite, height);
            VoteCombatUiFactory.SetSliceMultiplier(plate, slice);
            if (shadowSprite != null)
            {
                VoteCombatBoardShadow.Lay(shadow, Vector2.zero, new Vector2(width, height),
                    slice, art.PieceShadowPad, VoteCombatBoardShadow.Offset, 1f);
                shadow.transform.SetAsFirstSibling();
            }
            RectTransform textRect = label.rectTransform;
            VoteCombatUiFactory.Stretch(textRect);
            // The text is inset by the pad horizontally and by 8% of the height at top and bottom.
            textRect.offsetMin = new Vector2(pad, height * 0.08f);
            textRect.offsetMax = new Vector2(-pad, -height * 0.08f);
        }
    }
}
