using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// A companion's choice for the dealt round — WHICH move they propose and
    /// the card target rule the dealt move is voted for.
    /// </summary>
    public sealed class CompanionPick
    {
        /// <summary>
        /// The action id is stored as given, and null is not rejected.
        /// </summary>
        public CompanionPick(string actionId, CardTargetRule target)
        {
            ActionId = actionId;
            Target = target;
        }

        public string ActionId { get; }
        public CardTargetRule Target { get; }

        /// <summary>The pick for a move id, with the target rule of its steps.</summary>
        public static CompanionPick For(string actionId,
            IEnumerable<TargetType> stepTargetTypes)
            => new CompanionPick(actionId, RuleFor(stepTargetTypes));

        /// <summary>
        /// The first targeting step's target type as a card target rule. Unlisted
        /// target types map to the lowest-HP enemy; with no targeting step the
        /// rule is SELF.
        /// </summary>
        public static CardTargetRule RuleFor(IEnumerable<TargetType> stepTargetTypes)
        {
            // A null sequence is treated like one with no targeting steps.
            if (stepTargetTypes == null) return CardTargetRule.Self;
            // Only the first step with a real target decides the rule. Any later steps are never
            // read.
            foreach (TargetType type in stepTargetTypes)
                switch (type)
                {
                    case TargetType.SingleEnemy:
                    // Any and RandomEnemy collapse to the lowest-HP enemy, so the dealt card
                    // targets deterministically.
                    case TargetType.Any:
                    case TargetType.RandomEnemy:
                        return CardTargetRule.LowestHpEnemy;
                    case TargetType.AllEnemies:
                        return CardTargetRule.AllEnemies;
                    case TargetType.SingleAlly:
                    case TargetType.RandomAlly:
                        return CardTargetRule.LowestHpAlly;
                    case TargetType.AllAllies:
                        return CardTargetRule.AllAllies;
                    case TargetType.SingleDeadAlly:
                        return CardTargetRule.DeadAlly;
                    // None/Self steps stay targetless and never clamp the pick.
                    case TargetType.None:
                    case TargetType.Self:
                        break;
                    default:
                        // Target types added later default to an enemy target rather than to Self.
                        return CardTargetRule.LowestHpEnemy;
                }
            return CardTargetRule.Self;
        }
    }
}
