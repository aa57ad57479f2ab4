/*
 * Makes outlined copies of a TextMeshPro font's material and caches them in a static dictionary
 * keyed by font, rounded dilate, rounded outline width and colour. On a miss the copy gets the
 * face dilate and outline settings, and with a visible outline a "Mobile" shader is swapped for
 * the desktop distance-field shader and the outline keyword is enabled. Every call, hit or miss,
 * then points the material at the font's current atlas.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>Caches outlined copies of a font's TMP material per dilate, outline width and outline colour.</summary>
    public static class VoteCombatFontMaterials
    {
        private static readonly Dictionary<(TMP_FontAsset, int, int, Color32), Material> Outlines = new Dictionary<(TMP_FontAsset, int, int, Color32), Material>();
        public const string DesktopSdfShader = "TextMeshPro/Distance Field";

        public static Material Outlined(TMP_FontAsset font, float faceDilate, float outlineWidth, Color outlineColor)
        {
            if (font == null || font.material == null)
                return null;

            // Dilate and width are clamped to 0..1 and kept in thousandths, so 0.2 and 0.2004 both
            // key as 200 and share one material, while 0.2006 keys as 201; the colour goes through
            // Color32, so colours equal in bytes match.
            var key = (font, Mathf.RoundToInt(Mathf.Clamp01(faceDilate) * 1000f), Mathf.RoundToInt(Mathf.Clamp01(outlineWidth) * 1000f), (Color32)outlineColor);
            // A cached material that Unity has destroyed compares equal to null, so it is rebuilt
            // here.
            if (!Outlines.TryGetValue(key, out var material) || material == null)
            {
                material = new Material(font.material)
                {
                    name = font.material.name + " (VoteCombat outline " + key.Item3 + ")",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                material.SetFloat(ShaderUtilities.ID_FaceDilate, Mathf.Clamp01(faceDilate));
                material.SetFloat(ShaderUtilities.ID_OutlineWidth, Mathf.Clamp01(outlineWidth));
                material.SetColor(ShaderUtilities.ID_OutlineColor, outlineColor);
                if (outlineWidth > 0f)
                {
                    // Only applies when the shader name contains "Mobile" in any case; if the
                    // desktop shader cannot be found, the copied shader stays.
                    if (material.shader != null && material.shader.name.IndexOf("Mobile", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var desktopShader = Shader.Find(DesktopSdfShader);
                        if (desktopShader != null)
                            material.shader = desktopShader;
                    }
                    material.EnableKeyword(ShaderUtilities.Keyword_Outline);
                }
                // Runs after dilate and outline are set, so TMP's shader ratios reflect the new
                // values.
                ShaderUtilities.UpdateShaderRatios(material);
                Outlines[key] = material;
            }
            if (font.atlasTexture != null)
                material.SetTexture(ShaderUtilities.ID_MainTex, font.atlasTexture); // Keep the font's current atlas on the cached material.
            return material;
        }
    }
}
