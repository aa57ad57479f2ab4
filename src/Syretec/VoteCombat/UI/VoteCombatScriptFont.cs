using System.Text;
using TMPro;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Picks the face a line of text is drawn in by the scripts it holds: the given face for
    /// Latin text, the Cyrillic display face for Cyrillic display lines, and the locale's CJK
    /// fallback (<see cref="FontManager.CjkFallback"/>) for Chinese, Japanese and Korean.
    /// </summary>
    public static class VoteCombatScriptFont
    {
        /// <summary>The display face Cyrillic titles switch to; null until a face is assigned.</summary>
        public static TMP_FontAsset CyrillicDisplay { get; set; }

        /// <summary>True for CJK ideographs, kana, hangul and their full-width punctuation.</summary>
        public static bool IsCjk(char c)
        {
            return (c >= '\u3000' && c <= '\u30FF')      // CJK punctuation, hiragana, katakana
                || (c >= '\u3100' && c <= '\u31FF')      // bopomofo, hangul compatibility, kana ext.
                || (c >= '\u3400' && c <= '\u4DBF')      // CJK extension A
                || (c >= '\u4E00' && c <= '\u9FFF')      // CJK unified ideographs
                || (c >= '\uAC00' && c <= '\uD7AF')      // hangul syllables
                || (c >= '\uF900' && c <= '\uFAFF')      // CJK compatibility ideographs
                || (c >= '\uFF00' && c <= '\uFFEF');     // half/full-width forms
        }

        public static bool HasCjk(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
                if (IsCjk(c)) return true;
            return false;
        }

        private static bool IsCyrillic(char c) => c >= '\u0400' && c <= '\u052F';

        private static bool HasCyrillic(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
                if (IsCyrillic(c)) return true;
            return false;
        }

        /// <summary>The drawn letters of a label: rich-text tags and whitespace removed.</summary>
        public static string LettersOf(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var letters = new StringBuilder(text.Length);
            bool inTag = false;
            foreach (char c in text)
            {
                if (c == '<') { inTag = true; continue; }
                if (inTag) { if (c == '>') inTag = false; continue; }
                if (!char.IsWhiteSpace(c)) letters.Append(c);
            }
            // An unclosed '<' was literal text after all.
            return inTag && letters.Length == 0 ? text.Trim() : letters.ToString();
        }

        /// <summary>
        /// The face for body text: the given face unless the text holds CJK letters it lacks, which
        /// go to the locale's CJK fallback.
        /// </summary>
        public static TMP_FontAsset For(TMP_FontAsset font, string text)
        {
            if (!HasCjk(text)) return font;
            string letters = LettersOf(text);
            if (font != null && font.HasCharacters(letters, out _, false, false)) return font;
            TMP_FontAsset cjk = FontManager.CjkFallback;
            return cjk != null ? cjk : font;
        }

        /// <summary>
        /// The face for a display line: CJK text takes <paramref name="cjk"/>, Cyrillic text takes
        /// <paramref name="cyrillic"/>, anything else (or a missing face) stays in <paramref name="latin"/>.
        /// </summary>
        public static TMP_FontAsset ForDisplay(TMP_FontAsset latin, string text, TMP_FontAsset cyrillic, TMP_FontAsset cjk)
        {
            if (HasCjk(text) && cjk != null) return cjk;
            if (HasCyrillic(text) && cyrillic != null) return cyrillic;
            return latin;
        }

        /// <summary>
        /// Puts <paramref name="font"/> (or <paramref name="preferred"/> when null) on the label; the
        /// dilate values thicken a fallback face against the preferred one and are not drawn here.
        /// </summary>
        public static void SetFont(TMP_Text label, TMP_FontAsset preferred, TMP_FontAsset font,
            float fallbackDilate, float preferredDilate)
        {
            if (label == null) return;
            TMP_FontAsset chosen = font != null ? font : preferred;
            if (chosen != null && label.font != chosen) label.font = chosen;
        }

        /// <summary>
        /// Writes the text in the face its scripts need: <paramref name="face"/> when given, else the
        /// face <see cref="For"/> picks; <paramref name="upper"/> capitalises it first.
        /// </summary>
        public static void SetText(TMP_Text label, TMP_FontAsset font, string text,
            float fallbackDilate = 0.14f, TMP_FontAsset face = null, float preferredDilate = 0f, bool upper = false)
        {
            if (label == null) return;
            string shown = text ?? string.Empty;
            if (upper) shown = shown.ToUpperInvariant();
            SetFont(label, font, face != null ? face : For(font, shown), fallbackDilate, preferredDilate);
            label.text = shown;
        }

        /// <summary>
        /// Writes one line into a face label and the stroke label behind it, both in the same face;
        /// the stroke carries the outline ink and width.
        /// </summary>
        public static void SetStrokedText(TMP_Text face, TMP_Text stroke, TMP_FontAsset font, string text,
            float strokeWidth, Color strokeInk, float fallbackDilate, bool upper)
        {
            SetText(face, font, text, fallbackDilate, null, 0f, upper);
            if (stroke == null) return;
            SetText(stroke, font, text, fallbackDilate, face != null ? face.font : null, 0f, upper);
            stroke.outlineWidth = strokeWidth;
            stroke.outlineColor = strokeInk;
        }

        /// <summary>A card title in its lettering face, or the display face its script needs.</summary>
        public static void SetTitleFont(TMP_Text title, TMP_FontAsset lettering, string text)
        {
            if (title == null) return;
            TMP_FontAsset chosen = ForDisplay(lettering, text, CyrillicDisplay, FontManager.CjkFallback);
            SetFont(title, lettering, chosen, 0.14f, 0f);
            title.text = text ?? string.Empty;
        }
    }
}
