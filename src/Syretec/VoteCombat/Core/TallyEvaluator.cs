/*
 * Turns the votes recorded in a turn into one tally per dealt card. Evaluate walks the turn's
 * cards in order and calls EvaluateCard for each. EvaluateCard sums the votes, picks the lead
 * voter and asks an optional preview callback for a magnitude. It then sets Met for auto and
 * player cards, or Blocked for the other side's cards. VoterSnapshotsPerBallot and
 * BallotSnapshotOf build the voter list the preview sees, and SameAs compares two tallies field by
 * field, voter counts included.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>Counts the votes on each dealt card and decides whether it fires or is blocked.</summary>
    public static class TallyEvaluator
    {
        /// <summary>
        /// The callback receives the card, one snapshot per ballot and the lead voter id; a null
        /// return means no magnitude, and a return of 0 on a never-activating enemy card blocks it.
        /// </summary>
        public delegate int? PreviewFunc(VoteCardDefinition card, IReadOnlyList<CombatantSnapshot> acceptedVoters, string primaryVoterId);

        public static IReadOnlyList<CardTally> Evaluate(TurnState turn, PreviewFunc preview = null)
        {
            var tallies = new List<CardTally>();
            // A null turn yields an empty list rather than throwing.
            if (turn == null)
            {
                return tallies;
            }

            foreach (var card in turn.Cards)
            {
                tallies.Add(EvaluateCard(turn, card, preview));
            }

            return tallies;
        }

        public static CardTally EvaluateCard(TurnState turn, DealtCard card, PreviewFunc preview = null)
        {
            var voters = turn.VotersOf(card.CardId);
            // Each voter's value is a ballot count, so a player with two votes adds 2.
            var count = 0;
            foreach (var pair in voters)
            {
                count += pair.Value;
            }

            // A non-null id here both marks the required character as having voted and makes that
            // voter the lead.
            var requiredVoter = turn.RequiredCharacterVoterOf(card);
            var requiredCharacterVoted = requiredVoter != null;

            // The required character's voter leads; otherwise the earliest voter to arrive.
            var primaryVoterId = requiredVoter;
            if (primaryVoterId == null)
            {
                // Only ids present in the voter map qualify; if none do, the lead stays null.
                foreach (var id in turn.ArrivalOrder(card.CardId))
                {
                    if (voters.ContainsKey(id))
                    {
                        primaryVoterId = id;
                        break;
                    }
                }
            }

            var minVotes = turn.EffectiveMinVotes(card);
            int? previewMagnitude = null;
            if (preview != null)
            {
                previewMagnitude = preview(card.Def, VoterSnapshotsPerBallot(turn, card, voters), primaryVoterId);
            }

            var met = false;
            var blocked = false;
            // Auto cards fire whatever the votes.
            if (card.IsAuto)
            {
                met = true;
            }
            else if (card.Side == CombatSide.Players)
            {
                // Player cards need at least max(1, minVotes) votes, so a minimum of 0 still needs
                // one vote; a card that requires a character also needs that character's voter.
                // E.g. minVotes 2 with 2 votes but no required character's voter gives Met false.
                met = count >= Math.Max(1, minVotes) && (!card.Def.RequiresCharacter.HasValue || requiredCharacterVoted);
            }
            else if (card.Def.Activation.Kind == ActivationRuleKind.Never)
            {
                // Blocked only when the preview reports exactly 0; with no preview the magnitude
                // is null and the card stays unblocked.
                blocked = previewMagnitude == 0;
            }
            else
            {
                // Blocked once votes reach a positive minimum, and a minimum of 0 never blocks.
                // E.g. with a minimum of 3, two votes leave the card live and three block it.
                blocked = minVotes > 0 && count >= minVotes;
            }

            return new CardTally(card.CardId, count, voters, requiredCharacterVoted, met, blocked, primaryVoterId, previewMagnitude);
        }

        /// <summary>One snapshot per ballot, in arrival order — a voter with two votes appears twice.</summary>
        public static IReadOnlyList<CombatantSnapshot> VoterSnapshotsPerBallot(TurnState turn, DealtCard card, IReadOnlyDictionary<string, int> voters)
        {
            var snapshots = new List<CombatantSnapshot>();
            foreach (var id in turn.ArrivalOrder(card.CardId))
            {
                if (!voters.TryGetValue(id, out var votes))
                {
                    continue;
                }

                var snapshot = BallotSnapshotOf(turn, id);
                for (var i = 0; i < votes; i++)
                {
                    snapshots.Add(snapshot);
                }
            }

            return snapshots;
        }

        public static CombatantSnapshot BallotSnapshotOf(TurnState turn, string playerId)
        {
            // A voter with no combatant in the turn still gets a seat-only snapshot, so every
            // ballot yields an entry.
            if (!turn.TryGetCombatant(playerId, out var snapshot))
            {
                return CombatantSnapshot.SeatOnly(playerId);
            }

            return snapshot;
        }

        public static bool SameAs(CardTally a, CardTally b)
        {
            // The same reference, including both null, counts as equal.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            if (a.CardId != b.CardId
                || a.Count != b.Count
                || a.Met != b.Met
                || a.Blocked != b.Blocked
                || a.RequiredCharacterVoted != b.RequiredCharacterVoted
                || a.PrimaryVoterId != b.PrimaryVoterId
                || a.PreviewMagnitude != b.PreviewMagnitude
                || a.Voters.Count != b.Voters.Count)
            {
                return false;
            }

            // With the sizes already equal, every key of a matching in b means both maps hold the
            // same voters and counts.
            foreach (var pair in a.Voters)
            {
                if (!b.Voters.TryGetValue(pair.Key, out var votes) || votes != pair.Value)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
