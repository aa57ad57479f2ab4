using TMPro;
using UnityEngine;

/// <summary>
/// Two-label text stroke: a flat <c>stroke</c> silhouette drawn behind a <c>face</c> label.
/// The stroke label uses the face's font size and character spacing and a dilated shared
/// material from <see cref="TmpFontMaterials"/>, so its glyphs are thicker than the face's
/// and show around them as an outline. The caller stacks the stroke label behind the face label
/// with the same RectTransform and anchors.
/// </summary>
public static class TmpUnderlayStroke
{
    /// <summary>
    /// Prepares the face label: disables auto-sizing and sets the given render size.
    /// Null-safe so callers that build labels differently no-op cleanly.
    /// </summary>
    public static void ApplyFaceStyle(TMP_Text label, float fontSize)
    {
        if (label == null)
        {
            return;
        }

        // Auto-sizing is off, so the face keeps a fixed size that the stroke can copy exactly.
        label.enableAutoSizing = false;
        label.fontSize = fontSize;
    }

    /// <summary>
    /// Configures the flat stroke backdrop: disables auto-sizing, matches the face's font size
    /// and character spacing so the glyphs line up, tints it the stroke color, and thickens its
    /// glyphs by <paramref name="strokeWidth"/> (clamped to [0,1]) through a dilated shared
    /// material of the face's font. Leaves alignment, size and anchors to the caller.
    /// </summary>
    public static void ApplyStrokeStyle(
        TMP_Text stroke,
        TMP_Text face,
        float strokeWidth,
        Color strokeColor,
        float softness = 0f)
    {
        if (stroke == null || face == null)
        {
            return;
        }

        stroke.enableAutoSizing = false;
        // These are copied from the face at call time, so ApplyFaceStyle should run first and this
        // should be called again after the face changes.
        stroke.fontSize = face.fontSize;
        stroke.characterSpacing = face.characterSpacing;
        stroke.color = strokeColor;
        // The face's font is used, not the stroke's, so a stroke label built with a different font
        // is switched to the face's font.
        TmpFontMaterials.Apply(stroke, face.font, Mathf.Clamp01(strokeWidth), softness);
    }
}
