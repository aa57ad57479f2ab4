/*
 * Sends the host's vote-combat state to the room as patches keyed by slash-separated paths, where
 * a null value deletes that path. The interface keeps callers off the transport. The production
 * adapter builds each patch in a public static method and passes it to RoomService.ApplyPatch, so
 * a patch's shape can be checked without a connection. The methods cover the encounter baseline,
 * each turn's full state, smaller card, voter and voting updates, and the final clear.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;

namespace Syretec.VoteCombat.Wire
{
    /// <summary>
    /// One turn advance: the cleared submissions branch, the new turn,
    /// <c>voting = true</c>, and the full cards/voters maps, written as one PATCH.
    /// </summary>
    public sealed class TurnAdvanceWire
    {
        /// <summary>
        /// Null card or voter lists become empty arrays, so a turn advance always writes a map for
        /// both, which is empty when there are none.
        /// </summary>
        public TurnAdvanceWire(int turn, IReadOnlyList<CardWire> cards, IReadOnlyList<VoterWire> voters)
        {
            Turn = turn;
            Cards = cards ?? System.Array.Empty<CardWire>();
            Voters = voters ?? System.Array.Empty<VoterWire>();
        }

        public int Turn { get; }

        public IReadOnlyList<CardWire> Cards { get; }

        public IReadOnlyList<VoterWire> Voters { get; }
    }

    /// <summary>
    /// Host-side publisher for vote-combat wire state: the encounter baseline, the per-turn
    /// advance, the voting switch, and encounter clear.
    /// </summary>
    public interface IVoteCombatWirePublisher
    {
        Task PublishEncounterStart(IReadOnlyList<VoterWire> voters);

        /// <summary>One PATCH: submissions cleanup + turn + voting=true + full cards/voters maps.</summary>
        Task PublishTurnAdvance(TurnAdvanceWire advance);

        /// <summary>Writes only the changed cards, each under its own child path.</summary>
        Task PublishCards(IReadOnlyList<CardWire> changed);

        /// <summary>Writes one voter's seat.</summary>
        Task PublishVoterSeat(VoterWire voter);

        /// <summary>Deletes one voter's seat.</summary>
        Task PublishVoterRemoved(string playerId);

        /// <summary>The voting switch: only <c>voting</c> is written.</summary>
        Task PublishVoting(bool voting);

        Task Clear();
    }

    /// <summary>
    /// Production adapter over <see cref="RoomService"/>. Every write goes out with
    /// <see cref="WriteDelivery.BestEffort"/>, except Clear, which is <see cref="WriteDelivery.Durable"/>.
    /// </summary>
    public sealed class RoomServiceVoteCombatPublisher : IVoteCombatWirePublisher
    {
        private readonly RoomService room;

        public RoomServiceVoteCombatPublisher(RoomService room)
        {
            // A null room is rejected here, so later publish calls never dereference a null room.
            this.room = room ?? throw new System.ArgumentNullException(nameof(room));
        }

        public Task PublishEncounterStart(IReadOnlyList<VoterWire> voters)
        {
            return room.ApplyPatch(BuildEncounterStartPatch(voters), WriteDelivery.BestEffort);
        }

        public Task PublishTurnAdvance(TurnAdvanceWire advance)
        {
            // A null advance throws here, whereas the other publishers skip bad input, because the
            // builder reads the advance's fields directly.
            if (advance == null)
            {
                throw new System.ArgumentNullException(nameof(advance));
            }
            return room.ApplyPatch(BuildTurnAdvancePatch(advance), WriteDelivery.BestEffort);
        }

        public Task PublishCards(IReadOnlyList<CardWire> changed)
        {
            var patch = BuildCardsPatch(changed);
            // No write is made when nothing valid remains, for example with a null list or only
            // invalid ids, so an empty patch is never sent.
            if (patch.Count == 0)
            {
                return Task.CompletedTask;
            }
            return room.ApplyPatch(patch, WriteDelivery.BestEffort);
        }

        public Task PublishVoterSeat(VoterWire voter)
        {
            var patch = BuildVoterSeatPatch(voter);
            if (patch.Count == 0)
            {
                return Task.CompletedTask;
            }
            return room.ApplyPatch(patch, WriteDelivery.BestEffort);
        }

        public Task PublishVoterRemoved(string playerId)
        {
            // An empty id is skipped, because VoterPath("") gives voteCombat/voters/ and so names
            // the whole seat map rather than one seat.
            if (string.IsNullOrEmpty(playerId))
            {
                return Task.CompletedTask;
            }
            return room.ApplyPatch(new Dictionary<string, object>
            {
                { VoteCombatWireKeys.VoterPath(playerId), null },
            }, WriteDelivery.BestEffort);
        }

        public Task PublishVoting(bool voting)
        {
            return room.ApplyPatch(new Dictionary<string, object>
            {
                { VoteCombatWireKeys.ChildPath(VoteCombatWireKeys.Voting), voting },
            }, WriteDelivery.BestEffort);
        }

        public Task Clear()
        {
            // Without a connection, Clear hands nothing to the room and returns an already
            // completed task.
            if (!room.IsConnected)
            {
                return Task.CompletedTask;
            }
            // Both in one PATCH: a half-cleared state — submissions gone but cards/voters
            // still there — would let the next encounter start against the
            // previous encounter's wire state.
            return room.ApplyPatch(new Dictionary<string, object>
            {
                { VoteCombatWireKeys.Root, null },
                { VoteCombatWireKeys.SubmissionsPath, null },
            }, WriteDelivery.Durable);
        }

        /// <summary>
        /// Writes the whole root as one value holding turn 0, voting off and the seat map, with no
        /// cards key. The same patch deletes the submissions branch, so the encounter starts with
        /// no pending ballots.
        /// </summary>
        public static Dictionary<string, object> BuildEncounterStartPatch(IReadOnlyList<VoterWire> voters)
        {
            return new Dictionary<string, object>
            {
                { VoteCombatWireKeys.Root, new Dictionary<string, object>
                    {
                        { VoteCombatWireKeys.Turn, 0 },
                        { VoteCombatWireKeys.Voting, false },
                        { VoteCombatWireKeys.Voters, VoterWire.ToMap(voters) },
                    }
                },
                { VoteCombatWireKeys.SubmissionsPath, null },
            };
        }

        /// <summary>
        /// Every entry except submissions targets a child of the root. Cards and voters are each
        /// one value holding the full map from ToMap, whereas PublishCards writes each card under
        /// its own path.
        /// </summary>
        public static Dictionary<string, object> BuildTurnAdvancePatch(TurnAdvanceWire advance)
        {
            return new Dictionary<string, object>
            {
                { VoteCombatWireKeys.SubmissionsPath, null },
                { VoteCombatWireKeys.ChildPath(VoteCombatWireKeys.Turn), advance.Turn },
                { VoteCombatWireKeys.ChildPath(VoteCombatWireKeys.Voting), true },
                { VoteCombatWireKeys.ChildPath(VoteCombatWireKeys.Cards), CardWire.ToMap(advance.Cards) },
                { VoteCombatWireKeys.ChildPath(VoteCombatWireKeys.Voters), VoterWire.ToMap(advance.Voters) },
            };
        }

        /// <summary>
        /// Each valid card goes under its own path, voteCombat/cards/{id}, so cards not in the list
        /// get no entry. Ids are filtered by the same IsValidCardId rule that ToMap uses.
        /// </summary>
        public static Dictionary<string, object> BuildCardsPatch(IReadOnlyList<CardWire> changed)
        {
            var patch = new Dictionary<string, object>();
            if (changed == null)
            {
                return patch;
            }
            foreach (var card in changed)
            {
                if (card != null && CardWire.IsValidCardId(card.CardId))
                {
                    patch[VoteCombatWireKeys.CardPath(card.CardId)] = card.ToDictionary();
                }
            }
            return patch;
        }

        /// <summary>
        /// Returns an empty patch when the voter or its id is missing, which makes PublishVoterSeat
        /// skip the write.
        /// </summary>
        public static Dictionary<string, object> BuildVoterSeatPatch(VoterWire voter)
        {
            var patch = new Dictionary<string, object>();
            if (voter == null || string.IsNullOrEmpty(voter.PlayerId))
            {
                return patch;
            }
            patch[VoteCombatWireKeys.VoterPath(voter.PlayerId)] = voter.ToDictionary();
            return patch;
        }
    }
}
