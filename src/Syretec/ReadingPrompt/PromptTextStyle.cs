using System.Globalization;
using TMPro;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// The prompt's lettering: fonts, dilation, sizes and colours.
    /// </summary>
    public static class PromptTextStyle
    {
        /// <summary>
        /// Extra dilation for a fallback face in body pages.
        /// </summary>
        public const float RibbonFallbackDilate = 0.14f;

        public const float LeadInDilate = 0.2f;
        public const float LabelFallbackDilate = 0.2f;

        /// <summary>
        /// The face a generated reply sets in, chosen for the script of its text.
        /// </summary>
        public static TMP_FontAsset BodyFontFor(TMP_FontAsset duper, string messageText)
        {
            return Syretec.VoteCombat.UI.VoteCombatScriptFont.For(duper, messageText);
        }

        /// <summary>
        /// A body page's settings.
        /// </summary>
        public static void Body(TMP_Text label, TMP_FontAsset font, bool fallback, float size)
        {
            // The fallback dilation applies only when a fallback font is in play; the preferred
            // font sets at zero.
            TmpFontMaterials.Apply(label, font, fallback ? RibbonFallbackDilate : 0f, 0f);
            label.fontSize = size;
            label.color = Ink;
        }

        /// <summary>
        /// Registers the lead-in's dilated material and returns the name rich text refers to it by.
        /// </summary>
        public static string LeadInMaterial(TMP_FontAsset font)
        {
            Material material = TmpFontMaterials.For(font, LeadInDilate, 0f);
            // The instance id is cast to uint so the name never holds a minus sign, and each
            // material instance gets its own name.
            string name = "PromptLeadIn" + ((uint)material.GetInstanceID()).ToString(CultureInfo.InvariantCulture);

            // The material is registered once under its name's hash, so rich text can refer to it
            // by name; later calls find it and skip adding it again.
            if (!MaterialReferenceManager.TryGetMaterial(TMP_TextUtilities.GetHashCode(name), out _))
            {
                MaterialReferenceManager.AddFontMaterial(TMP_TextUtilities.GetHashCode(name), material);
            }

            return name;
        }

        /// <summary>
        /// A card lettering's settings.
        /// </summary>
        /// <param name="preferred">The font preferred where fallback is in play.</param>
        public static void Lettering(TMP_Text label, TMP_FontAsset preferred, TMP_FontAsset font,
            float fallbackDilate, float size)
        {
            Syretec.VoteCombat.UI.VoteCombatScriptFont.SetFont(label, preferred, font, fallbackDilate, 0f);
            label.fontSize = size;
            label.color = Cream;
        }

        /// <summary>
        /// The em count as a rich-text line-height open tag.
        /// </summary>
        public static string Leading(float em)
        {
            // Invariant culture keeps the decimal point a dot in the tag whatever the locale; 1.25
            // gives "<line-height=1.25em>".
            return string.Format(CultureInfo.InvariantCulture, "<line-height={0:0.###}em>", em);
        }

        // Ink #000829, cream #FFF6E5.
        public static readonly Color32 Ink = new Color32(0, 8, 41, 255);
        public static readonly Color32 Cream = new Color32(255, 246, 229, 255);
    }
}
