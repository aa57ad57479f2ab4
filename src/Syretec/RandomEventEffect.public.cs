using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Syretec
{
    /// <summary>
    /// One mechanical consequence composed by a random event. Each effect type reads only the fields
    /// that belong to it; <see cref="Validate"/> checks that those fields are present and sensible.
    /// </summary>
    [Serializable]
    public sealed class RandomEventEffect
    {
        [JsonProperty("type", Required = Required.Always)]
        public RandomEventEffectType Type;

        /// <summary>
        /// How long a rule lives: until the round ends, or until its quest ends. Quest is the default.
        /// </summary>
        [JsonProperty("lifetime")]
        public RandomEventLifetime? Lifetime;

        /// <summary>
        /// What a requireWord rule does to a player who misses the word. Required for that rule.
        /// </summary>
        [JsonProperty("onMiss")]
        public RandomEventMissPolicy? OnMiss;

        /// <summary>
        /// maxWords and skipTurns read this as the number to enforce; spawnCharacters reads it as the
        /// arrival count. Must be positive wherever it is required.
        /// </summary>
        [JsonProperty("count")]
        public int? Count;

        /// <summary>
        /// voteBonus only, and required: who the bonus applies to.
        /// </summary>
        [JsonProperty("target")]
        public RandomEventVoteTarget? Target;

        /// <summary>
        /// voteBonus only, and required: the non-zero number of votes.
        /// </summary>
        [JsonProperty("votes")]
        public int? Votes;

        /// <summary>
        /// forceRoll only, and required: the d20 value (1-20) the roll is forced to.
        /// </summary>
        [JsonProperty("value")]
        public int? Value;

        /// <summary>
        /// tintCharacters only, and required: the '#RRGGBB' color characters are tinted with.
        /// </summary>
        [JsonProperty("color")]
        public string Color;

        /// <summary>
        /// scaleCharacters only, and required: the multiplier applied to characters. Validation
        /// rejects non-positive numbers.
        /// </summary>
        [JsonProperty("scale")]
        public float? Scale;

        /// <summary>
        /// sceneOverlay only, and required: the overlay shown above the scene.
        /// </summary>
        [JsonProperty("overlay")]
        public RandomEventOverlay? Overlay;

        /// <summary>
        /// spawnCharacters only, and required: the character the scene shows.
        /// </summary>
        [JsonProperty("character")]
        public CharacterId? Character;

        /// <summary>
        /// spawnCharacters only, and required: the AI-facing description of the arriving character.
        /// </summary>
        [JsonProperty("info")]
        public string Info;

        /// <summary>
        /// spawnCharacters only: the arriving character joins as a recruit.
        /// </summary>
        [JsonProperty("recruit")]
        public bool Recruit;

        /// <summary>
        /// changeScene only, and required: the destination environment.
        /// </summary>
        [JsonProperty("environment")]
        public RandomEventEnvironment? Environment;

        [JsonProperty("follows")]
        public bool Follows;

        /// <summary>
        /// spectacle only, and required: the staged scene behaviour.
        /// </summary>
        [JsonProperty("spectacle")]
        public RandomEventSpectacle? Spectacle;

        /// <summary>
        /// narratorLanguage only, and required: a supported language code.
        /// </summary>
        [JsonProperty("language")]
        public string NarratorLanguage;

        /// <summary>
        /// narratorLanguage only, and optional: an alternate supported language code.
        /// </summary>
        [JsonProperty("alternate")]
        public string AlternateLanguage;

        [JsonIgnore]
        public bool IsRule => Type.IsRule();

        /// <summary>
        /// An unspecified lifetime means the rule lasts the quest.
        /// </summary>
        [JsonIgnore]
        public RandomEventLifetime EffectiveLifetime => Lifetime ?? RandomEventLifetime.Quest;

        /// <summary>
        /// A voteBonus aimed at one of the two standing targets.
        /// </summary>
        [JsonIgnore]
        public bool TargetsStanding => Type == RandomEventEffectType.VoteBonus
            && Target is RandomEventVoteTarget.ThreatenerVotingAgainst or RandomEventVoteTarget.Host;

        /// <summary>
        /// Traitors and standing targets need a second player.
        /// </summary>
        [JsonIgnore]
        public bool RequiresMultiplePlayers
            => Type == RandomEventEffectType.Traitor || TargetsStanding;

        private static readonly Regex HexColor = new Regex("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);

        public string Validate()
        {
            if (IsRule)
            {
                // A rule must name its lifetime explicitly here, even though EffectiveLifetime
                // treats null as Quest.
                if (Lifetime is not (RandomEventLifetime.NextRound or RandomEventLifetime.Quest))
                {
                    return "a rule lasts nextRound or quest";
                }
            }
            else if (Type != RandomEventEffectType.SceneOverlay && Lifetime != null)
            {
                return "only rules and overlays take a lifetime";
            }

            switch (Type)
            {
                case RandomEventEffectType.RequireWord:
                    return OnMiss == null ? "requireWord needs onMiss" : null;
                case RandomEventEffectType.MaxWords
                    or RandomEventEffectType.SkipTurns:
                    return Count is > 0 ? null : $"{Type} needs a positive count";
                case RandomEventEffectType.VoteBonus:
                    if (Target == null) return "voteBonus needs a target";
                    // Negative votes are allowed; only zero or missing is rejected.
                    return Votes is > 0 or < 0 ? null : "voteBonus needs non-zero votes";
                case RandomEventEffectType.ForceRoll:
                    return Value is >= 1 and <= 20 ? null : "forceRoll needs a d20 value";
                case RandomEventEffectType.TintCharacters:
                    return Color is not null && HexColor.IsMatch(Color) ? null : "tintCharacters needs a #RRGGBB color";
                case RandomEventEffectType.ScaleCharacters:
                    return Scale is > 0f ? null : "scaleCharacters needs a positive scale";
                case RandomEventEffectType.SceneOverlay:
                    if (Overlay == null) return "sceneOverlay needs an overlay";
                    if (Lifetime == null) return "sceneOverlay needs a lifetime";
                    // Count is optional for an overlay, but if given it must be positive.
                    return Count is not (null or > 0) ? "sceneOverlay count must be positive" : null;
                case RandomEventEffectType.SpawnCharacters:
                    // CharacterId.None counts as no character.
                    if (Character is null or CharacterId.None) return "spawnCharacters needs a character";
                    if (Count is not > 0) return "spawnCharacters needs a positive count";
                    return string.IsNullOrWhiteSpace(Info) ? "spawnCharacters needs info for the AIs" : null;
                case RandomEventEffectType.ChangeScene:
                    return Environment == null ? "changeScene needs an environment" : null;
                case RandomEventEffectType.Spectacle:
                    return Spectacle == null ? "spectacle needs a spectacle" : null;
                case RandomEventEffectType.NarratorLanguage:
                    if (!Language.TryFromCode(NarratorLanguage, out _))
                    {
                        return "narratorLanguage needs a supported language code";
                    }
                    // A missing alternate is allowed; a present one must be a supported code.
                    return AlternateLanguage == null || Language.TryFromCode(AlternateLanguage, out _)
                        ? null : "narratorLanguage alternate must be a supported language code";
                // Types with no required fields always pass.
                default:
                    return null;
            }
        }
    }
}
