namespace Syretec
{
    using UnityEngine;

    /// <summary>
    /// The colours answer abilities are printed in, darkened until white type over
    /// them clears WCAG contrast.
    /// </summary>
    public static class AnswerAbilityColors
    {
        /// <summary>The WCAG AA contrast white type must reach.</summary>
        public const float MinWhiteTextContrast = 4.5f;

        /// <summary>The colour used when an ability has none, or it does not parse.</summary>
        public const string FallbackHex = "#3b2f6b";

        /// <summary>
        /// The hue an ability is printed in — Tongues by their registered colour, Actions by
        /// their quest colour — darkened by <see cref="DarkenForWhiteText"/>.
        /// </summary>
        public static Color For(AnswerAbility ability)
        {
            // Tongues carry their own colour; Actions have theirs looked up again from the action
            // catalog.
            var hex = ability.Kind == AnswerAbilityKind.Tongue
                ? ability.TextColorHex
                : ActionCatalog.Get(ability.Id)?.questColor;
            return DarkenForWhiteText(string.IsNullOrEmpty(hex) ? FallbackHex : hex);
        }

        /// <summary>
        /// <paramref name="hex"/> scaled toward black until white type reads over it.
        /// </summary>
        public static Color DarkenForWhiteText(string hex)
        {
            // If the hex does not parse, the fallback is used.
            if (!ColorUtility.TryParseHtmlString(hex, out var parsed))
                ColorUtility.TryParseHtmlString(FallbackHex, out parsed);

            // Working in bytes keeps each darkening step a whole-number drop, so the loop gets
            // darker on every pass.
            var color = (Color32)parsed;
            color.a = 255; // a translucent fill would make the type's ratio a lie
            // 1.05 is white's luminance plus 0.05; each pass scales every channel by 0.92 until
            // the ratio reaches 4.5.
            while (1.05f / (WcagContrast.Luminance(color) + 0.05f) < MinWhiteTextContrast)
                color = new Color32(
                    (byte)Mathf.FloorToInt(color.r * 0.92f),
                    (byte)Mathf.FloorToInt(color.g * 0.92f),
                    (byte)Mathf.FloorToInt(color.b * 0.92f),
                    255);
            return color;
        }
    }
}
