using Syretec.HostUi;
using TMPro;
using UnityEngine;

namespace Syretec.GameOver
{
    // Trims the ink overhang of a label's trailing wide mark so the text's edge meets the box's edge.
    public static class InkEdge
    {
        // Resets the label's horizontal margins; when the text ends in a wide mark, the last visible glyph's advance past its ink becomes a negative right margin.
        public static void TrimTrailingWide(TMP_Text label)
        {
            if (label == null) return;
            // Clearing the side margins first keeps repeated calls from stacking, and leaves no
            // trim behind once the text no longer ends in a wide mark.
            label.margin = new Vector4(0f, label.margin.y, 0f, label.margin.w);
            string text = label.text;
            if (string.IsNullOrEmpty(text) || !IsWide(text[text.Length - 1])) return;
            // Refreshes before the mesh update so textInfo describes the current text.
            if (label.TryGetComponent<HostUiText>(out var hostText)) hostText.Refresh();
            label.ForceMeshUpdate(false, false);
            var info = label.textInfo;
            // Trailing invisible characters are skipped. Only the last visible glyph is measured,
            // and the loop stops at it.
            for (int i = info.characterCount - 1; i >= 0; i--)
            {
                var glyph = info.characterInfo[i];
                if (!glyph.isVisible) continue;
                float overhang = glyph.xAdvance - glyph.topRight.x;
                if (overhang > 0f) label.margin = new Vector4(0f, label.margin.y, -overhang, label.margin.w);
                return;
            }
        }

        // CJK punctuation and the full-width punctuation blocks.
        static bool IsWide(char c)
        {
            return (c >= '\u3000' && c <= '\u303F')
                || (c >= '\uFF00' && c <= '\uFF0F')
                || (c >= '\uFF1A' && c <= '\uFF20');
        }
    }
}
