/*
 * Implements the vote-combat text lookup by forwarding each request to the static Localization
 * class, either as the key given or as a key built from an enum name. The shared Instance serves
 * as a ready object. Null or empty keys for templates, formats, status, character and action names
 * return an empty string without reaching the lookup.
 */
using System;
using Syretec.VoteCombat.Data;

namespace Syretec.VoteCombat.UI
{
    /// <summary>Lookup backed by <see cref="Localization"/>. Every method reads the current
    /// language when it is called.</summary>
    public sealed class LocalizationVoteCombatText : IVoteCombatText
    {
        public string Template(string uiKey)
        {
            return string.IsNullOrEmpty(uiKey) ? string.Empty : Localization.T(uiKey);
        }

        public string Format(string uiKey, params (string Key, object Value)[] parameters)
        {
            return string.IsNullOrEmpty(uiKey) ? string.Empty : Localization.T(uiKey, parameters);
        }

        public string CardName(string cardDefId) => Localization.TVoteCardName(cardDefId);
        public string CardText(string cardDefId) => Localization.TVoteCardText(cardDefId);
        /// <summary>
        /// The key is "stats." plus the lower-cased enum name, so every stat needs an
        /// all-lower-case entry under that prefix.
        /// </summary>
        public string StatName(CharacterStat stat)
            => Localization.T("stats." + stat.ToString().ToLowerInvariant());
        public string StatusName(string statusName)
        {
            if (string.IsNullOrEmpty(statusName)) return string.Empty;
            // A name that does not parse as a StatusAilmentType is returned as given,
            // untranslated. A parsed name has only its first letter lowered, so PoisonCloud would
            // look up statusAilments.poisonCloud.
            if (!Enum.TryParse(statusName, out StatusAilmentType status)) return statusName;
            var name = status.ToString();
            return Localization.T(
                $"statusAilments.{char.ToLowerInvariant(name[0])}{name.Substring(1)}");
        }
        public string CharacterName(string characterId)
            => string.IsNullOrEmpty(characterId) ? string.Empty : Localization.TCharacterName(characterId);
        public string ActionName(string actionId)
            => string.IsNullOrEmpty(actionId) ? string.Empty : Localization.TActionName(actionId);

        public static readonly LocalizationVoteCombatText Instance = new LocalizationVoteCombatText();
    }
}
