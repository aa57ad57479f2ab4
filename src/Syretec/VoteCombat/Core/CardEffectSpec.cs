using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// The resolver-neutral description of one effect a VOTE card has. A card
    /// carries an ordered LIST of these; the resolver walks the list and executes
    /// each in turn.
    /// </summary>
    public sealed class CardEffectSpec
    {
        /// <summary>
        /// Only Effect is required. Every other argument defaults so a card names just the fields
        /// its kind reads.
        /// </summary>
        public CardEffectSpec(
            EventEffectKind effect,
            int amount = 0,
            bool useMagnitude = false,
            StatusAilmentType? statusType = null,
            int statusDuration = 1,
            CharacterStat? stat = null,
            string itemId = null,
            EffectRecipient from = EffectRecipient.Target,
            EffectRecipient to = EffectRecipient.Voters,
            EndCombatResult? result = null,
            IReadOnlyList<DiceSpec> dice = null,
            string nameKey = null)
        {
            Effect = effect;
            Amount = amount;
            UseMagnitude = useMagnitude;
            StatusType = statusType;
            StatusDuration = statusDuration;
            Stat = stat;
            ItemId = itemId;
            // The defaults act from the target and land on the voters, unless a card names other
            // recipients.
            From = from;
            To = to;
            Result = result;
            // A missing dice list becomes an empty array, so readers can iterate Dice without a
            // null check.
            Dice = dice ?? Array.Empty<DiceSpec>();
            NameKey = nameKey;
        }

        /// <summary>
        /// Exact effect to carry out.
        /// </summary>
        public EventEffectKind Effect { get; }

        /// <summary>
        /// The authored literal for the kind that carries one. Ignored otherwise.
        /// </summary>
        public int Amount { get; }

        /// <summary>
        /// True when the card names its own magnitude.
        /// </summary>
        public bool UseMagnitude { get; }

        /// <summary>
        /// The ailment a status effect names. Ignored for every other kind.
        /// </summary>
        public StatusAilmentType? StatusType { get; }

        /// <summary>
        /// A status effect's duration. Ignored otherwise.
        /// </summary>
        public int StatusDuration { get; }

        /// <summary>
        /// The stat a <see cref="EventEffectKind.ModifyStat"/> names. Ignored
        /// otherwise.
        /// </summary>
        public CharacterStat? Stat { get; }

        /// <summary>
        /// The item id an item effect names.
        /// </summary>
        public string ItemId { get; }

        /// <summary>The side/seat an "attacker"-slot kind acts FROM.</summary>
        public EffectRecipient From { get; }

        /// <summary>The side/seat a "victim"-slot kind lands ON.</summary>
        public EffectRecipient To { get; }

        /// <summary>
        /// The outcome an ending effect concludes with.
        /// </summary>
        public EndCombatResult? Result { get; }

        /// <summary>
        /// Dice the effect lists. Empty otherwise.
        /// </summary>
        public IReadOnlyList<DiceSpec> Dice { get; }

        /// <summary>
        /// The prose key cast with the resolved consequence at execution.
        /// <c>null</c> = no substitution.
        /// </summary>
        public string NameKey { get; }

        /// <summary>
        /// The strength the effect lands with when it rolls no dice: its authored amount.
        /// </summary>
        public int Potency => Amount;
    }
}
