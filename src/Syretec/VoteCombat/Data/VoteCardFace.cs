using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// The lines a card reads as, with who acts and who is targeted.
    /// </summary>
    public sealed class VoteCardFace
    {
        public VoteCardFace(IReadOnlyList<VoteCardFaceLine> lines,
                            string actorId,
                            IReadOnlyList<string> targetIds,
                            string sparedId,
                            VoteCardFaceArrow arrow,
                            bool arrowReversed,
                            bool showTargetPortraits)
        {
            // Null lists become empty, so Lines and TargetIds are never null.
            Lines = lines ?? Array.Empty<VoteCardFaceLine>();
            // An empty actor id is stored as null, so callers need to check for null only.
            ActorId = string.IsNullOrEmpty(actorId) ? null : actorId;
            TargetIds = targetIds ?? Array.Empty<string>();
            SparedId = string.IsNullOrEmpty(sparedId) ? null : sparedId;
            Arrow = arrow;
            ArrowReversed = arrowReversed;
            // Portraits are shown only when at least one target exists, whatever the caller asked
            // for.
            ShowTargetPortraits = showTargetPortraits && TargetIds.Count > 0;
        }

        public IReadOnlyList<VoteCardFaceLine> Lines { get; }

        /// <summary>
        /// The first line, or null when the face has no lines.
        /// </summary>
        public VoteCardFaceLine Primary =>
            Lines.Count > 0 ? Lines[0] : null;

        /// <summary>Who acts; null when none is given.</summary>
        public string ActorId { get; }

        /// <summary>Who the line lands on; empty when none.</summary>
        public IReadOnlyList<string> TargetIds { get; }

        /// <summary>The character this line spares; null when none is given.</summary>
        public string SparedId { get; }

        public VoteCardFaceArrow Arrow { get; }
        public bool ArrowReversed { get; }
        public bool ShowTargetPortraits { get; }
    }
}
