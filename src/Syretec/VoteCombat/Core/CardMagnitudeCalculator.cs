using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Resolves a card's named <see cref="MagnitudeSource"/> — the ONE authored
    /// way its magnitude is read — plus the high/low roll flags.
    /// </summary>
    public static class CardMagnitudeCalculator
    {
        /// <summary>
        /// Returns the magnitude shown while the vote is open, or null when none can be shown yet.
        /// A null card reads as the authored source.
        /// </summary>
        public static int? Preview(VoteCardDefinition card,
            IReadOnlyList<CombatantSnapshot> acceptedVoters, string primaryVoterId = null)
        {
            MagnitudeSource source = card?.Magnitude ?? MagnitudeSource.Authored;
            // A null voter list counts as no voters, so every branch below can read Count.
            IReadOnlyList<CombatantSnapshot> voters = acceptedVoters ?? Array.Empty<CombatantSnapshot>();

            switch (source.Kind)
            {
                // Base 0 means the result is just the flat value floored at zero. For example,
                // Flat 3 shows 3 and Flat -2 shows 0.
                case MagnitudeSourceKind.Fixed:
                    // A fixed source without a flat value has no magnitude.
                    return source.Flat is { } fixedFlat ? Finish(source, 0) : (int?)null;

                case MagnitudeSourceKind.Dice:
                    return null; // cast at play time — a roll is never previewed

                // Voter-based kinds have nothing to show until someone has voted, so an empty list
                // gives null rather than 0.
                case MagnitudeSourceKind.VoterStatSum:
                    return voters.Count == 0 ? (int?)null : Finish(source, StatSum(voters, source.Stat));
                case MagnitudeSourceKind.VoterCount:
                    return voters.Count == 0 ? (int?)null : Finish(source, voters.Count);
                // Only the primary voter counts here. With no stat named it reads Charisma, the
                // same default StatSum uses.
                case MagnitudeSourceKind.SingleVoterStat:
                    CombatantSnapshot one = Primary(voters, primaryVoterId);
                    return one == null ? (int?)null : Finish(source, one.Stat(source.Stat ?? CharacterStat.Charisma));
                case MagnitudeSourceKind.GoldOfVoter:
                    CombatantSnapshot owed = Primary(voters, primaryVoterId);
                    return owed == null ? (int?)null : Finish(source, owed.Gold);

                // Blocker kinds still preview with no voters. For example, an empty list gives
                // Finish(source, 0), which is Flat floored at zero.
                case MagnitudeSourceKind.BlockerCount:
                    return Finish(source, voters.Count);
                case MagnitudeSourceKind.BlockerStatSum:
                    return Finish(source, StatSum(voters, source.Stat));

                default:
                    return null;
            }
        }

        /// <summary>The cast magnitude: a roll's sum, else the previewed rule.</summary>
        public static int Resolve(VoteCardDefinition card,
            IReadOnlyList<CombatantSnapshot> voters, string primaryVoterId,
            IReadOnlyList<int> rolls)
            => ResolveDetailed(card, voters, primaryVoterId, rolls).Value;

        /// <summary>
        /// The cast magnitude WITH its high/low roll flags — what the executor
        /// reads to apply <see cref="MagnitudeSource.KillOnMaxRoll"/> /
        /// <see cref="MagnitudeSource.KillVotersOnMinRoll"/>. A non-Dice source
        /// always reports neither flag (those verdicts are roll-only).
        /// </summary>
        public static MagnitudeResolution ResolveDetailed(VoteCardDefinition card,
            IReadOnlyList<CombatantSnapshot> voters, string primaryVoterId,
            IReadOnlyList<int> rolls)
        {
            // Dice are summed from the rolls actually supplied. Null rolls sum to 0, so the result
            // is the flat value floored at zero.
            MagnitudeSource source = card?.Magnitude ?? MagnitudeSource.Authored;
            if (source.Kind == MagnitudeSourceKind.Dice)
            {
                int sum = 0;
                if (rolls != null) foreach (int roll in rolls) sum += roll;
                // A flag is set only when the source enables it and the rolls meet its verdict.
                return new MagnitudeResolution(
                    Finish(source, sum),
                    source.KillOnMaxRoll && IsMaxRoll(card, rolls),
                    source.KillVotersOnMinRoll && IsMinRoll(card, rolls));
            }
            // Non-dice sources reuse the preview rule. If that has no value, the fallback is the
            // flat value floored at zero, so the cast magnitude is never negative.
            int? previewed = Preview(card, voters, primaryVoterId);
            return new MagnitudeResolution(
                previewed ?? Math.Max(0, source.Flat ?? 0), false, false);
        }

        /// <summary>
        /// Whether an enemy attack card aimed by one of the bonus target rules
        /// gets the damage bonus.
        /// </summary>
        public static bool TakesDamageBonus(VoteCardDefinition card)
        {
            // Only enemy attack cards can take the bonus. A null card never does.
            if (card == null || card.Side != CombatSide.Enemy
                || card.Kind != CardKind.Attack) return false;
            CardTargetRule target = card.Target;
            return target == CardTargetRule.Self
                || target == CardTargetRule.Random
                || target == CardTargetRule.Parry
                || target == CardTargetRule.Ward
                || target == CardTargetRule.AllEnemies;
        }

        /// <summary>The dice a card with a <see cref="MagnitudeSourceKind.Dice"/> source rolls (empty otherwise).</summary>
        public static IReadOnlyList<DiceSpec> DiceToRoll(VoteCardDefinition card)
        {
            MagnitudeSource source = card?.Magnitude;
            // A source of any other kind, or a null card, rolls nothing.
            return source is { Kind: MagnitudeSourceKind.Dice } ? source.Dice : Array.Empty<DiceSpec>();
        }

        /// <summary>The number of dice a card rolls (0 when it has none).</summary>
        public static int DiceCount(VoteCardDefinition card)
        {
            int n = 0;
            // Negative counts add nothing, so a malformed pool cannot lower the total.
            foreach (DiceSpec spec in DiceToRoll(card)) n += Math.Max(0, spec.Count);
            return n;
        }

        /// <summary>The max-roll verdict — EVERY die at its face count. Needs at least one die.</summary>
        public static bool IsMaxRoll(VoteCardDefinition card, IReadOnlyList<int> rolls)
            => EveryDie(card, rolls, (roll, faces) => roll >= faces);

        /// <summary>The min-roll verdict — every die a <c>1</c>.</summary>
        public static bool IsMinRoll(VoteCardDefinition card, IReadOnlyList<int> rolls)
            => EveryDie(card, rolls, (roll, faces) => roll <= 1);

        /// <summary>The highest total a dice pool can show.</summary>
        public static int NaturalMax(IReadOnlyList<DiceSpec> dice)
        {
            int total = 0;
            foreach (DiceSpec spec in dice ?? Array.Empty<DiceSpec>())
                total += Math.Max(0, spec.Count) * DiceFaces.Of(spec.Type);
            return total;
        }

        /// <summary>The lowest total a dice pool can show (one per die).</summary>
        public static int NaturalMin(IReadOnlyList<DiceSpec> dice)
        {
            int total = 0;
            // Every die shows at least 1, so the minimum equals the die count. For example, three
            // dice give 3.
            foreach (DiceSpec spec in dice ?? Array.Empty<DiceSpec>()) total += Math.Max(0, spec.Count);
            return total;
        }

        /// <summary>Every rolled die satisfies <paramref name="shows"/>; needs ≥1 die AND ≥1 roll.</summary>
        private static bool EveryDie(VoteCardDefinition card, IReadOnlyList<int> rolls,
            Func<int, int, bool> shows)
        {
            IReadOnlyList<DiceSpec> dice = DiceToRoll(card);
            // With no dice or no rolls, both verdicts are false. An empty pool can never count as
            // a max or a min.
            if (dice.Count == 0 || rolls == null || rolls.Count == 0) return false;
            int i = 0;
            foreach (DiceSpec spec in dice)
            {
                int faces = DiceFaces.Of(spec.Type);
                // Rolls are matched to dice in authored order: the first Count rolls go to the
                // first spec, and so on.
                for (int a = 0; a < spec.Count; a++)
                {
                    // Too few rolls fails the verdict instead of reading past the end of the list.
                    if (i >= rolls.Count || !shows(rolls[i], faces)) return false;
                    i++;
                }
            }
            return i == rolls.Count; // exact count — supplied dice must match the authored pool
        }

        /// <summary>The ×N and flat floor every source shares, clamped at zero.</summary>
        private static int Finish(MagnitudeSource m, int baseValue)
            => Math.Max(0, baseValue * m.Multiplier + (m.Flat ?? 0));

        /// <summary>Sum of the named stat over the voters (<see cref="CharacterStat.Charisma"/> default).</summary>
        private static int StatSum(IReadOnlyList<CombatantSnapshot> voters, CharacterStat? stat)
        {
            CharacterStat resolved = stat ?? CharacterStat.Charisma;
            int sum = 0;
            foreach (CombatantSnapshot voter in voters) sum += voter.Stat(resolved);
            return sum;
        }

        /// <summary>The voter with the primary id — else the first listed (null when empty).</summary>
        private static CombatantSnapshot Primary(IReadOnlyList<CombatantSnapshot> voters, string primaryVoterId)
        {
            // An empty list has no primary. An id that matches no one falls back to the first
            // voter, not to null.
            if (voters.Count == 0) return null;
            if (primaryVoterId != null)
                foreach (CombatantSnapshot voter in voters)
                    if (string.Equals(voter.Id, primaryVoterId, StringComparison.Ordinal)) return voter;
            return voters[0];
        }
    }
}
