/*
 * Turns the vote-cards JSON text into a VoteCardCatalogData. Parse deserializes the text into
 * VoteCardFileJson with Newtonsoft.Json, and ToData hands each section to a Map helper that calls
 * the matching ToCore overload per entry. A missing section or a null entry becomes an empty list
 * or is skipped. An entry that is present but lacks a required piece, such as an id, target rule,
 * pools or purse, throws, so one broken entry fails the whole parse. Optional sub-objects
 * (magnitude, activation, availability) fall back to defaults.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Syretec.VoteCombat.Data
{
    /// <summary>One card as authored in vote-cards.json.</summary>
    public sealed class VoteCardJson
    {
        public string id;
        public CombatSide side;
        public CardKind kind;
        public string actionId;
        /// <summary>
        /// Optional: when absent, ToCore maps it to MagnitudeSource.Authored.
        /// </summary>
        public VoteCardMagnitudeJson magnitude;
        public List<VoteCardEffectJson> effects;
        /// <summary>
        /// Optional: when null, ToCore uses ActivationRule.One.
        /// </summary>
        public VoteCardActivationJson activation;
        public int extraVotes;
        public bool singleVoter;
        /// <summary>
        /// Stays null when the JSON omits it and is passed through to the definition unchanged.
        /// </summary>
        public CharacterId? requiresCharacter;
        public VoterRestriction voterRestriction;
        public bool requiresMajorityAlive;
        public bool oncePerCombat;
        public bool oncePerQuest;
        /// <summary>
        /// A card that omits minTier keeps 1, because the field initializer runs before the
        /// deserializer sets the members present in the JSON.
        /// </summary>
        public int minTier = 1;
        /// <summary>
        /// Required: ToCore throws if it is null. Its rule and goldBelow become separate definition
        /// arguments.
        /// </summary>
        public VoteCardTargetJson target;
        /// <summary>
        /// Optional: when null, ToCore uses CardAvailability.Always.
        /// </summary>
        public VoteCardAvailabilityJson availability;
        /// <summary>
        /// Required and non-empty: ToCore throws on null or zero entries, then copies the list into
        /// an array.
        /// </summary>
        public List<string> pools;
        public bool funny;
        public bool disabled;
    }

    public sealed class VoteCardMagnitudeJson
    {
        public MagnitudeSourceKind source;
        public CharacterStat? stat;
        public List<VoteCardDiceJson> dice;
        public int? flat;
        /// <summary>
        /// Defaults to 1 when omitted, for the same reason as minTier.
        /// </summary>
        public int multiplier = 1;
        public MagnitudeScope appliesTo;
        /// <summary>
        /// Compared ordinally and case-sensitively against the constants below, so only exactly
        /// "Kill" sets killOnMaxRoll; "kill" or any other text maps to false.
        /// </summary>
        public string onMaxRoll;   // "Kill"
        public string onMinRoll;   // "KillVoters"
        public const string OnMaxRollKill = "Kill";
        public const string OnMinRollKillVoters = "KillVoters";
    }

    public sealed class VoteCardTargetJson
    {
        public CardTargetRule rule;
        /// <summary>
        /// Becomes targetGoldBelow on the definition, and is 0 when the JSON omits it.
        /// </summary>
        public int goldBelow;
    }

    /// <summary>File root: type + items + the encounter sections.</summary>
    public sealed class VoteCardFileJson
    {
        public string type;
        public List<VoteCardJson> items;
        /// <summary>
        /// Keyed by family name; each key becomes the name of the resulting EnemyFamilyDefinition.
        /// </summary>
        public Dictionary<string, EnemyFamilyJson> enemyFamilies;
        public List<MatchupJson> matchups;
        public List<BalanceRowJson> balanceTable;
        /// <summary>
        /// Keyed by tier name, which ToCore parses case-sensitively as an EnemyTier.
        /// </summary>
        public Dictionary<string, TierJson> tiers;
    }

    /// <summary>
    /// Maps the vote-cards JSON file onto the core catalog data using
    /// Newtonsoft.Json.
    /// </summary>
    public static class VoteCardJsonMapper
    {
        /// <summary>
        /// Throws on malformed or empty input.
        /// </summary>
        public static VoteCardCatalogData Parse(string json)
        {
            // Rejects null, empty or whitespace-only text with an ArgumentException before
            // deserializing.
            if (string.IsNullOrWhiteSpace(json))
                throw new ArgumentException("vote-cards JSON is empty.", nameof(json));

            // StringEnumConverter lets enum fields be written by name, and Ignore drops JSON
            // properties that have no matching field instead of failing.
            var settings = new JsonSerializerSettings
            {
                Converters = { new StringEnumConverter() },
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };
            var file = JsonConvert.DeserializeObject<VoteCardFileJson>(json, settings);
            // A document that is just the literal null deserializes to null and is rejected here.
            if (file == null)
                throw new ArgumentException("vote-cards JSON did not parse to an object.", nameof(json));
            return ToData(file);
        }

        public static VoteCardCatalogData ToData(VoteCardFileJson file)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            return new VoteCardCatalogData(
                MapCards(file.items),
                MapMatchups(file.matchups),
                MapFamilies(file.enemyFamilies),
                MapBalanceRows(file.balanceTable),
                MapTiers(file.tiers));
        }

        /// <summary>
        /// One vote-card JSON entry to its core data. A broken entry throws
        /// rather than yielding a half-filled card.
        /// </summary>
        public static VoteCardDefinition ToCore(VoteCardJson card)
        {
            if (card == null) throw new ArgumentNullException(nameof(card));
            // The id is checked first so that the later messages can name the card.
            if (string.IsNullOrEmpty(card.id))
                throw new ArgumentException("A vote card has no id.", nameof(card));
            if (card.target == null)
                throw new ArgumentException($"Vote card '{card.id}' has no target rule.", nameof(card));
            if (card.pools == null || card.pools.Count == 0)
                throw new ArgumentException($"Vote card '{card.id}' has no pools.", nameof(card));

            return new VoteCardDefinition(
                id: card.id,
                side: card.side,
                kind: card.kind,
                actionId: NullIfEmpty(card.actionId),
                magnitude: ToCore(card.magnitude),
                effects: MapEffects(card.effects),
                activation: card.activation == null
                    ? ActivationRule.One
                    : new ActivationRule(card.activation.rule, card.activation.min),
                extraVotes: card.extraVotes,
                singleVoter: card.singleVoter,
                requiresCharacter: card.requiresCharacter,
                voterRestriction: card.voterRestriction,
                requiresMajorityAlive: card.requiresMajorityAlive,
                oncePerCombat: card.oncePerCombat,
                oncePerQuest: card.oncePerQuest,
                target: card.target.rule,
                availability: ToCore(card.availability),
                minTier: card.minTier,
                pools: card.pools.ToArray(),
                targetGoldBelow: card.target.goldBelow,
                funny: card.funny,
                disabled: card.disabled);
        }

        public static MagnitudeSource ToCore(VoteCardMagnitudeJson magnitude)
        {
            // A card without a magnitude object gets the Authored source instead of null.
            if (magnitude == null) return MagnitudeSource.Authored;
            return new MagnitudeSource(
                kind: magnitude.source,
                stat: magnitude.stat,
                dice: MapDice(magnitude.dice),
                flat: magnitude.flat,
                multiplier: magnitude.multiplier,
                appliesTo: magnitude.appliesTo,
                killOnMaxRoll: string.Equals(magnitude.onMaxRoll, VoteCardMagnitudeJson.OnMaxRollKill,
                    StringComparison.Ordinal),
                killVotersOnMinRoll: string.Equals(magnitude.onMinRoll,
                    VoteCardMagnitudeJson.OnMinRollKillVoters, StringComparison.Ordinal));
        }

        public static CardEffectSpec ToCore(VoteCardEffectJson effect)
        {
            // Unlike the section helpers, this overload throws on null; MapEffects filters out
            // nulls before calling it.
            if (effect == null) throw new ArgumentNullException(nameof(effect));
            return new CardEffectSpec(
                effect: effect.effect,
                amount: effect.amount,
                useMagnitude: effect.useMagnitude,
                statusType: effect.statusType,
                statusDuration: effect.statusDuration,
                stat: effect.stat,
                itemId: NullIfEmpty(effect.itemId),
                from: effect.from,
                to: effect.to,
                result: effect.result,
                dice: MapDice(effect.dice),
                nameKey: NullIfEmpty(effect.nameKey));
        }

        public static CardAvailability ToCore(VoteCardAvailabilityJson availability)
        {
            // A missing availability object means the card has no availability conditions beyond
            // Always.
            if (availability == null) return CardAvailability.Always;
            return new CardAvailability(
                needsDeadAlly: availability.needsDeadAlly,
                needsLootPile: availability.needsLootPile,
                minLootGold: availability.minLootGold,
                minAliveVoters: availability.minAliveVoters,
                minAliveOpponents: availability.minAliveOpponents,
                sideHpBelowPercent: availability.sideHpBelowPercent,
                minTurn: availability.minTurn);
        }

        public static MatchupDefinition ToCore(MatchupJson matchup)
        {
            if (matchup == null) throw new ArgumentNullException(nameof(matchup));
            // A matchup needs an id. Missing card lists become empty arrays rather than errors.
            if (string.IsNullOrEmpty(matchup.id))
                throw new ArgumentException("A matchup has no id.", nameof(matchup));
            return new MatchupDefinition(
                id: matchup.id,
                minVoters: matchup.minVoters,
                minLootGold: matchup.minLootGold,
                playerCardIds: (matchup.playerCards ?? new List<string>()).ToArray(),
                enemyCardIds: (matchup.enemyCards ?? new List<string>()).ToArray(),
                fillRest: matchup.fillRest);
        }

        public static EnemyFamilyDefinition ToCore(string name, EnemyFamilyJson family)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("An enemy family has no name.", nameof(name));
            if (family == null) throw new ArgumentNullException(nameof(family));
            return new EnemyFamilyDefinition(
                name: name,
                members: (family.members ?? new List<string>()).ToArray(),
                ladderT1: LadderTier(family.ladder, "1"),
                ladderT2: LadderTier(family.ladder, "2"),
                ladderT3: LadderTier(family.ladder, "3"),
                minionFamily: family.minionFamily == null
                    ? null
                    : new Dictionary<string, string>(family.minionFamily, StringComparer.Ordinal));
        }

        public static BalanceRow ToCore(BalanceRowJson row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            return new BalanceRow(
                partySize: row.partySize,
                enemyCount: row.enemyCount,
                tierSlots: (row.tierSlots ?? new List<EnemyTier>()).ToArray(),
                hpMult: row.hpMult,
                damageBonus: row.damageBonus,
                playerHand: row.playerHand,
                enemyHand: row.enemyHand,
                matchupChance: row.matchupChance);
        }

        public static TierDefinition ToCore(string tierName, TierJson tier)
        {
            if (tier == null) throw new ArgumentNullException(nameof(tier));
            // The tier name must match an EnemyTier name exactly, case included, or the whole
            // parse fails.
            if (!Enum.TryParse(tierName, ignoreCase: false, out EnemyTier parsed))
                throw new ArgumentException($"Unknown tier '{tierName}' in vote-cards tiers.", nameof(tierName));
            if (tier.purse == null || tier.purse.Count == 0)
                throw new ArgumentException($"Tier '{tierName}' has no purse range.", nameof(tier));
            // The purse is read as [low, high]. For [2, 5], lo is 2 and hi is 5. For [3], both are
            // 3. Elements after the second are not read.
            int lo = tier.purse[0];
            int hi = tier.purse.Count > 1 ? tier.purse[1] : lo;
            return new TierDefinition(parsed, tier.hp, lo, hi, tier.xp);
        }

        // ---- sections ---------------------------------------------------

        private static IReadOnlyList<VoteCardDefinition> MapCards(List<VoteCardJson> items)
        {
            // A null card entry is skipped, but a non-null card missing its id, target or pools
            // throws from ToCore.
            var cards = new List<VoteCardDefinition>();
            if (items == null) return cards;
            foreach (var item in items)
                if (item != null) cards.Add(ToCore(item));
            return cards;
        }

        private static IReadOnlyList<CardEffectSpec> MapEffects(List<VoteCardEffectJson> effects)
        {
            var specs = new List<CardEffectSpec>();
            if (effects == null) return specs;
            foreach (var effect in effects)
                if (effect != null) specs.Add(ToCore(effect));
            return specs;
        }

        private static IReadOnlyList<DiceSpec> MapDice(List<VoteCardDiceJson> dice)
        {
            // Null dice entries are skipped. Each remaining die keeps its type and count as
            // authored.
            var dies = new List<DiceSpec>();
            if (dice == null) return dies;
            foreach (var d in dice)
                if (d != null) dies.Add(new DiceSpec(d.type, d.count));
            return dies;
        }

        private static IReadOnlyList<MatchupDefinition> MapMatchups(List<MatchupJson> matchups)
        {
            var list = new List<MatchupDefinition>();
            if (matchups == null) return list;
            foreach (var matchup in matchups)
                if (matchup != null) list.Add(ToCore(matchup));
            return list;
        }

        private static IReadOnlyList<EnemyFamilyDefinition> MapFamilies(
            Dictionary<string, EnemyFamilyJson> families)
        {
            var list = new List<EnemyFamilyDefinition>();
            if (families == null) return list;
            // Families are added in the dictionary's enumeration order, and entries with a null
            // value are skipped.
            foreach (var pair in families)
                if (pair.Value != null) list.Add(ToCore(pair.Key, pair.Value));
            return list;
        }

        private static IReadOnlyList<BalanceRow> MapBalanceRows(List<BalanceRowJson> rows)
        {
            var list = new List<BalanceRow>();
            if (rows == null) return list;
            foreach (var row in rows)
                if (row != null) list.Add(ToCore(row));
            return list;
        }

        private static IReadOnlyList<TierDefinition> MapTiers(Dictionary<string, TierJson> tiers)
        {
            var list = new List<TierDefinition>();
            if (tiers == null) return list;
            // Tiers are added in the dictionary's enumeration order; each key must parse as an
            // EnemyTier.
            foreach (var pair in tiers)
                if (pair.Value != null) list.Add(ToCore(pair.Key, pair.Value));
            return list;
        }

        private static IReadOnlyList<string> LadderTier(Dictionary<string, List<string>> ladder, string tierKey)
        {
            // A missing ladder, a missing tier key or a null list all give an empty array.
            if (ladder == null || !ladder.TryGetValue(tierKey, out var names) || names == null)
                return Array.Empty<string>();
            return names.ToArray();
        }

        /// <summary>
        /// Turns "" into null so optional ids and keys have one absent value.
        /// </summary>
        private static string NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;
    }
}
