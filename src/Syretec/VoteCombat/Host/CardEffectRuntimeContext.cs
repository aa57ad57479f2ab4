using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Who one card effect runs for, fixed when the card lands: the actor, the party actor (null
    /// for enemy and auto cards), the living voters, the surviving targets, the primary voter and
    /// the dice the card's effects rolled.
    /// </summary>
    internal sealed class CardEffectRuntimeContext
    {
        public CardEffectRuntimeContext(
            string actorId,
            string partyActorId,
            IReadOnlyList<string> voterIds,
            IReadOnlyList<string> targetIds,
            string primaryVoterId,
            IReadOnlyList<DiceRoll> effectRolls)
        {
            ActorId = actorId;
            PartyActorId = partyActorId;
            // Null lists become empty so the interpreter can enumerate them without checks.
            VoterIds = voterIds ?? Array.Empty<string>();
            TargetIds = targetIds ?? Array.Empty<string>();
            PrimaryVoterId = primaryVoterId;
            EffectRolls = effectRolls ?? Array.Empty<DiceRoll>();
        }

        public string ActorId { get; }

        /// <summary>The acting party member of a voted party card; null otherwise.</summary>
        public string PartyActorId { get; }

        public IReadOnlyList<string> VoterIds { get; }
        public IReadOnlyList<string> TargetIds { get; }
        public string PrimaryVoterId { get; }

        /// <summary>Every die the card's effect pools rolled, in effect order.</summary>
        public IReadOnlyList<DiceRoll> EffectRolls { get; }
    }
}
