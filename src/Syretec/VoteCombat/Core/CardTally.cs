using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>A card's standing: how many votes, which voters hold them, whether a required character signed, and whether it met.</summary>
    public sealed class CardTally
    {
        /// <summary>
        /// Voters maps each voter id to a count. Primary voter and preview are stored as given, not
        /// recomputed.
        /// </summary>
        public CardTally(string cardId, int count, IReadOnlyDictionary<string, int> voters,
            bool requiredCharacterVoted, bool met, bool blocked,
            string primaryVoterId, int? previewMagnitude)
        {
            CardId = cardId;
            Count = count;
            // Null becomes the shared no-votes dictionary, so readers never see null.
            Voters = voters ?? Ballot.NoVotes;
            RequiredCharacterVoted = requiredCharacterVoted;
            Met = met;
            Blocked = blocked;
            PrimaryVoterId = primaryVoterId;
            PreviewMagnitude = previewMagnitude;
        }

        public string CardId { get; }
        public int Count { get; }
        public IReadOnlyDictionary<string, int> Voters { get; }
        public bool RequiredCharacterVoted { get; }
        public bool Met { get; }
        public bool Blocked { get; }

        /// <summary>
        /// The voter magnitude kinds key on.
        /// </summary>
        public string PrimaryVoterId { get; }

        /// <summary>
        /// The magnitude shown on a magnitude-bearing card while the vote is open.
        /// <c>null</c> when the card has no previewable magnitude.
        /// </summary>
        public int? PreviewMagnitude { get; }
    }
}
