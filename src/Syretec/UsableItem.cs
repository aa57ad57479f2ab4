using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// One answer form: an action or a tongue.
    /// </summary>
    public sealed class AnswerAbility
    {
        public string Id;
        public AnswerAbilityKind Kind;
        public int UsesPerRun;

        /// <summary>Per-ability unlock level.</summary>
        public int UnlockLevel = 1;

        public string QuestEffect;
        public string TextColorHex;

        /// <summary>
        /// Zero or negative uses per run both mean unlimited.
        /// </summary>
        public bool IsUnlimited => UsesPerRun <= 0;

        /// <summary>The localized name, for tongues or actions by kind.</summary>
        public string DisplayName => Kind == AnswerAbilityKind.Tongue ? Localization.TTongueName(Id) : Localization.TActionName(Id);

        /// <summary>The localized quest description, for tongues or actions by kind.</summary>
        public string QuestDescription => Kind == AnswerAbilityKind.Tongue ? Localization.TTongueQuestDescription(Id) : Localization.TActionQuestDescription(Id);

        /// <summary>The effect text color; null when unset or invalid, so callers fall back.</summary>
        public Color? TextColor => string.IsNullOrEmpty(TextColorHex) || !ColorUtility.TryParseHtmlString(TextColorHex, out Color color) ? (Color?)null : color;
    }

    /// <summary>
    /// An immutable id and display-name pair; the name is stored as given, not looked up again.
    /// </summary>
    public readonly struct AnswerCardItem
    {
        public readonly string Id;
        public readonly string DisplayName;
        public AnswerCardItem(string id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }
    }
}
