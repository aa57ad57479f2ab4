using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Cache of runtime-derived TMP materials keyed by (fontAsset, dilate, softness), so the
/// many labels that bolden a font on hover/select share one material per (font,
/// weight, softness) instead of allocating a new material per label each time UI state
/// refreshes. A material with FaceDilate&gt;0 thickens glyphs at any size, so it works for
/// large numbers and small glyphs alike. Shared materials are kept for the session —
/// never Destroy one (it would orphan the cache entry and null-ref other labels).
/// </summary>
public static class TmpFontMaterials
{
    /// <summary>
    /// The key is the font asset, so two fonts sharing a material still get separate cached copies.
    /// </summary>
    private static readonly Dictionary<(TMP_FontAsset asset, int dilateKey, int softnessKey), Material> Dilated =
        new Dictionary<(TMP_FontAsset, int, int), Material>();

    /// <summary>Count of unique dilated materials created since load (incl. softness variants).</summary>
    internal static int Count => Dilated.Count;

    /// <summary>
    /// Returns a shared material for <paramref name="font"/> that renders its glyphs thickened
    /// by <paramref name="faceDilate"/> (clamped to [-1,1]) plus an outline softness of
    /// <paramref name="softness"/>. Returns the font's own shared material when both values
    /// are zero — the normal, unhovered state (no extra material per label, no draw-call split).
    /// Null when the font has no material.
    /// </summary>
    public static Material For(TMP_FontAsset font, float faceDilate, float softness = 0f)
    {
        if (font == null || font.material == null)
        {
            return null;
        }

        // Clamp into the ranges the TMP shader actually uses.
        float dilate = Mathf.Clamp(faceDilate, -1f, 1f);
        // Softness is clamped to 0..1 while dilate may be negative to thin glyphs.
        float softn = Mathf.Clamp01(softness);

        // Identity for a zero result is the font's own material — no clone, and a label
        // switching back to normal pays nothing for the bold/shadow toggle.
        if (Mathf.Abs(dilate) < 0.0005f && softn < 0.0005f)
        {
            // Values below 0.0005 round to a key of 0, so treating them as zero matches the cache
            // key.
            return font.material;
        }

        // Cache key uses rounded integer milli-units so near-equal floats reuse the same
        // material instead of allocating per-frame lerp values.
        (TMP_FontAsset asset, int dilateKey, int softnessKey) key = (
            font,
            Mathf.RoundToInt(dilate * 1000f),
            Mathf.RoundToInt(softn * 1000f));

        // A cached material that Unity reports as destroyed is rebuilt instead of returned.
        if (!Dilated.TryGetValue(key, out Material material) || material == null)
        {
            // Fresh copy of the font's material. HideAndDontSave keeps it out of scene
            // serialization; the dictionary keeps it referenced for the session.
            material = new Material(font.material);
            material.name = font.material.name + " (dilate " + key.dilateKey + (key.softnessKey > 0 ? ", softness " + key.softnessKey : string.Empty) + ")";
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetFloat(ShaderUtilities.ID_FaceDilate, dilate);
            // Softness is written only when nonzero, so zero-softness copies keep the source
            // material's softness.
            if (key.softnessKey > 0)
            {
                material.SetFloat(ShaderUtilities.ID_OutlineSoftness, softn);
            }
            // Shader ratios must be recomputed after changing dilate, or TMP pads and scales
            // glyphs for the old thickness.
            ShaderUtilities.UpdateShaderRatios(material);
            Dilated[key] = material;
        }

        // Re-assert the font's current atlas texture on every lookup so the cached material
        // always samples the atlas the font uses now.
        if (font.atlasTexture != null)
        {
            material.SetTexture(ShaderUtilities.ID_MainTex, font.atlasTexture);
        }
        return material;
    }

    /// <summary>
    /// Assigns <paramref name="font"/> and the derived material from <see cref="For"/> to
    /// <paramref name="label"/> and re-runs its mesh padding so the thickened glyphs are not
    /// clipped. Null label/font is a no-op. Returns whether the label's font changed.
    /// </summary>
    public static bool Apply(TMP_Text label, TMP_FontAsset font, float faceDilate, float softness = 0f)
    {
        if (label == null || font == null)
        {
            return false;
        }

        // The font is set before the material so the material always matches the assigned font.
        bool fontChanged = label.font != font;
        if (fontChanged)
        {
            label.font = font;
        }

        // Only touch the shared material+padding when the derived material actually differs
        // from the one already applied: repeated refreshes rewrite the same
        // (font, weight, softness) and re-running UpdateMeshPadding on every refresh
        // is pure churn for a shared material.
        Material next = For(font, faceDilate, softness);
        if (next != null && label.fontSharedMaterial != next)
        {
            label.fontSharedMaterial = next;
            // Padding follows the material's dilation, so thicker glyphs get room in their quads
            // instead of being clipped.
            label.UpdateMeshPadding();
        }

        // Only the font change is reported, not the material change.
        return fontChanged;
    }
}
