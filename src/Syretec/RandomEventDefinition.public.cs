using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Syretec
{
    /// <summary>
    /// One entry of the random event table: pure data deserialized from JSON, plus derived answers
    /// about its effects.
    /// </summary>
    [Serializable]
    public class RandomEventDefinition
    {
        /// <summary>
        /// Stable key for the entry, independent of its position in the table.
        /// </summary>
        [JsonProperty("id")]
        public string Id;

        /// <summary>
        /// The directive sent to the narrator when this event is rolled. Empty for events that do not
        /// send to the AI.
        /// </summary>
        [JsonProperty("aiDirective")]
        public string AiDirective;

        [JsonProperty("questNote")]
        public string QuestNote;

        /// <summary>
        /// Does this event send a directive to the AI narrator? If so, the AI's prose is the narration.
        /// An aiDirective-less rule event instead renders its own line as the narration, instantly,
        /// with no AI call.
        /// </summary>
        [JsonIgnore]
        public bool SendsToAI => !string.IsNullOrWhiteSpace(AiDirective);

        [JsonProperty("effects")]
        public List<RandomEventEffect> Effects = new List<RandomEventEffect>();

        /// <summary>
        /// Whether any of this event's effects is a rule.
        /// </summary>
        [JsonIgnore]
        public bool IsRule => Effects.Any(effect => effect.IsRule);

        /// <summary>
        /// A rule event's lifetime: Quest if any of its rule effects lasts the quest, otherwise
        /// NextRound; null for events that are not rules.
        /// </summary>
        [JsonIgnore]
        public RandomEventLifetime? RuleLifetime => IsRule
            ? Effects.Where(effect => effect.IsRule).Any(effect => effect.EffectiveLifetime == RandomEventLifetime.Quest)
                ? RandomEventLifetime.Quest
                : RandomEventLifetime.NextRound
            : (RandomEventLifetime?)null;

        /// <summary>
        /// The vote target of the event's standing-bonus effect, if any.
        /// </summary>
        [JsonIgnore]
        public RandomEventVoteTarget? StandingTarget => Effects.FirstOrDefault(effect => effect.TargetsStanding)?.Target;

        /// <summary>
        /// Whether any effect needs a second player.
        /// </summary>
        [JsonIgnore]
        public bool RequiresMultiplePlayers => Effects.Any(effect => effect.RequiresMultiplePlayers);

        /// <summary>
        /// Whether the event changes the scene, brings in characters, or overlays the scene.
        /// </summary>
        [JsonIgnore]
        public bool HoldsTheScene => Effects.Any(effect =>
            effect.Type == RandomEventEffectType.ChangeScene ||
            effect.Type == RandomEventEffectType.SpawnCharacters ||
            effect.Type == RandomEventEffectType.SceneOverlay);

        /// <summary>
        /// An AI-narrated event that holds the scene takes the environment turn into its own narration.
        /// </summary>
        [JsonIgnore]
        public bool DefersEnvironmentTurn => SendsToAI && HoldsTheScene;

        public bool HasEffect(RandomEventEffectType type)
        {
            return Effects.Any(effect => effect.Type == type);
        }

        /// <summary>
        /// Checks the entry: a rule sends no directive, at most one standing target, and at most four
        /// arriving characters. Returns null when the entry is valid.
        /// </summary>
        public string Validate()
        {
            if (IsRule && SendsToAI)
            {
                return "a rule takes no aiDirective: the narration would replace the rule's line";
            }

            // Host and threatener standing bonuses may not be mixed; repeats of one target are
            // allowed.
            if (Effects.Where(effect => effect.TargetsStanding).Select(effect => effect.Target).Distinct().Count() > 1)
            {
                return "first and last place in one event: the roll locks one player";
            }

            // Effects without a count add zero. Example: two spawns of 3 and 2 give 5 arrivals and
            // fail.
            int arrivals = Effects.Where(effect => effect.Type == RandomEventEffectType.SpawnCharacters).Sum(effect => effect.Count ?? 0);
            if (arrivals <= 4)
            {
                return null;
            }

            return $"{arrivals} arrivals: a scene shows at most {4} characters";
        }

    }
}
