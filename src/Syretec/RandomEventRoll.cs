using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// A live event roll materialized with the room's actual participants. The shared definition
    /// remains immutable; this carries the once-rolled number, character selection and derived wording.
    /// </summary>
    public sealed class RandomEventRoll
    {
        private static readonly IReadOnlyDictionary<string, string> NoParams = new Dictionary<string, string>();

        /// <summary>The spotlight player's name.</summary>
        public const string PlayerParam = "player";

        /// <summary>The replacement name for a renaming effect.</summary>
        public const string NameParam = "name";

        /// <summary>The blanket effects' reply language.</summary>
        public const string LanguageParam = "language";

        public RandomEventRoll(
            int number,
            RandomEventDefinition definition,
            string title,
            string description,
            string targetPlayerId = null,
            IReadOnlyDictionary<string, string> parameters = null,
            RandomEventLexicon lexicon = null)
        {
            Number = number;
            Definition = definition;
            Title = title ?? "";
            Description = description ?? "";
            TargetPlayerId = targetPlayerId;
            // A shared empty map stands in for null, so Params is never null and Count and lookups
            // need no null check.
            Params = parameters ?? NoParams;
            // An authored instance rolls with Empty: no filtering, no substitution, exact words.
            Lexicon = lexicon ?? RandomEventLexicon.Empty;
        }

        /// <summary>The die's face.</summary>
        public int Number { get; }

        /// <summary>The immutable shared definition.</summary>
        public RandomEventDefinition Definition { get; }

        /// <summary>The title after this instance's parameters have been applied.</summary>
        public string Title { get; }

        /// <summary>The description after this instance's parameters have been applied.</summary>
        public string Description { get; }

        /// <summary>
        /// The one player a blanket effect's steering text names, picked once at roll time so the
        /// narrator, the AI, the quest hint, and the targeted effect all agree. Null otherwise.
        /// </summary>
        public string TargetPlayerId { get; }

        /// <summary>
        /// Resolved parameters, keyed by the {name} inside <see cref="Definition"/>'s text.
        /// </summary>
        public IReadOnlyDictionary<string, string> Params { get; }

        /// <summary>The host's lexicon, or <see cref="RandomEventLexicon.Empty"/> when authoring.</summary>
        public RandomEventLexicon Lexicon { get; }

        /// <summary>The definition's steering text with this instance's parameters filled in.</summary>
        public string AiDirective => FillSteering(Definition.AiDirective);

        /// <summary>The definition's quest hint with this instance's parameters filled in.</summary>
        public string QuestNote => FillSteering(Definition.QuestNote);

        /// <summary>Re-keyed to the player's new permanent id once the guest signs in.</summary>
        public RandomEventRoll Rekeyed(string oldPlayerId, string newPlayerId) =>
            TargetPlayerId != null && TargetPlayerId == oldPlayerId
                ? new RandomEventRoll(
                      Number,
                      Definition,
                      Title,
                      Description,
                      newPlayerId,
                      Params,
                      Lexicon)
                : this;

        /// <summary>
        /// Blank steering text is returned unchanged (null stays null), so the interpolation never
        /// sees an empty template.
        /// </summary>
        private string FillSteering(string steering) =>
            string.IsNullOrWhiteSpace(steering) ? steering : Localization.Interpolate(steering, Params);

        /// <summary>
        /// Resolve one shared definition against the live party: pick any player parameter,
        /// stamp the provided roll number, and fill both texts with the parameters.
        /// </summary>
        public static RandomEventRoll Resolve(int number, RandomEventDefinition definition, IEnumerable<Player> party)
        {
            // A standing target is picked once here and its name fills {player}. Any other target
            // leaves the player parameter unset.
            Player target = definition.StandingTarget switch
            {
                RandomEventVoteTarget.LastPlace => PlayerStandings.Last(party),
                RandomEventVoteTarget.FirstPlace => PlayerStandings.First(party),
                _ => null,
            };

            // The language is read once, so the lexicon, the reply language and both texts all use
            // the same locale.
            LanguageCode host = Localization.CurrentLocale;
            RandomEventLexicon lexicon = RandomEventLexicon.Load(definition, host);
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            if (target != null) parameters[PlayerParam] = target.Name;
            // Without a localized replacement, {name} stays unfilled rather than being filled with
            // null.
            if (definition.HasEffect(RandomEventEffectType.RenameEveryone) && lexicon.Replacement != null)
                parameters[NameParam] = lexicon.Replacement;
            RandomEventEffect narratorEffect = definition.Effects.FirstOrDefault(effect =>
                effect.Type == RandomEventEffectType.NarratorLanguage);
            if (narratorEffect != null)
                parameters[LanguageParam] = Language.ToCode(RandomEventNarratorNotes.ReplyLanguage(narratorEffect, host));

            return new RandomEventRoll(
                number,
                definition,
                Localization.TRandomEventTitle(definition.Id, parameters),
                Localization.TRandomEventDescription(definition.Id, parameters),
                target?.Id,
                parameters,
                lexicon);
        }
    }
}
