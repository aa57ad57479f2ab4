using TMPro;
using UnityEngine;

/// <summary>
/// Balances a wrapped label: phrases its text and insets its margins so that the wrapped lines come out as
/// even as the width allows. The work is redone only when the text, the width or the font changes.
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public sealed partial class SettingsBalancedText : MonoBehaviour
{
    TMP_Text label;
    string balanced;
    float balancedWidth;
    TMP_FontAsset balancedFont;

    /// <summary>The pixels trimmed off each side's inset.</summary>
    const float Slack = 3f;

    void OnEnable()
    {
        label = GetComponent<TMP_Text>();
        // Clearing the cache forces the next LateUpdate to redo the work after the label was
        // inactive.
        balanced = null;
    }

    void LateUpdate()
    {
        float width = label.rectTransform.rect.width;
        // Compares against the phrased text stored last time, so writing that text back does not
        // trigger the work again.
        if (label.text == balanced
            && Mathf.Approximately(width, balancedWidth)
            && label.font == balancedFont)
        {
            return;
        }

        string phrased = Phrased(label.text);
        if (phrased != label.text)
        {
            // Written only when it differs, so an unchanged label is not rebuilt for nothing.
            label.text = phrased;
        }

        balanced = phrased;
        balancedWidth = width;
        balancedFont = label.font;

        // Margins cleared while measuring (the wrap itself must see the full rect), then the inset goes on
        // both sides — or, for a left-aligned label, twice over on the right.
        Vector4 margin = label.margin;
        margin.x = margin.z = 0;
        label.margin = margin;
        float inset = Inset(label, label.text, width);
        bool left = label.horizontalAlignment == HorizontalAlignmentOptions.Left;
        // A left-aligned label keeps its left edge and takes the whole narrowing on the right.
        margin.x = left ? 0 : inset;
        margin.z = left ? 2f * inset : inset;
        label.margin = margin;
    }

    /// <summary>Whether a character is hiragana or katakana.</summary>
    static bool IsKana(char c) => c >= '\x3041' && c <= '\x30FF';

    /// <summary>
    /// The label's inset for <paramref name="text"/> at <paramref name="width"/>: 0 for a single line, else half
    /// the width the wrapped text can give up without gaining a line, less <see cref="Slack"/>.
    /// </summary>
    public static float Inset(TMP_Text label, string text, float width)
    {
        if (string.IsNullOrEmpty(text) || width <= 1f)
        {
            return 0f;
        }

        // Baseline: the height of a single line.
        float wrapped = label.GetPreferredValues(text, width, 0).y;
        // Text that fits in one line's height, measured with "Ag" plus 0.5 tolerance, needs no
        // inset.
        if (wrapped <= label.GetPreferredValues("Ag", width, 0).y + 0.5f)
        {
            return 0f;
        }

        // The search assumes the narrowest width that keeps the line count lies between half and
        // full width.
        float low = width * 0.5f;
        float high = width;
        // Twelve halvings narrow the range to about width/4096, well under a pixel for usual
        // widths.
        for (int i = 0; i < 12; i++)
        {
            float mid = (low + high) / 2f;
            if (label.GetPreferredValues(text, mid, 0).y <= wrapped + 0.5f) { high = mid; }
            else { low = mid; }
        }

        // Example: width 600 with high settling at 520 gives (80/2 - 3) = 37 on each side.
        return Mathf.Max(0f, Mathf.Floor((width - high) / 2f - Slack));
    }
}
