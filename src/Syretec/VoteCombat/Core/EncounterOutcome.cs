using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core {
    /// <summary>
    /// The end result of an encounter; null id lists become empty, so every list can be enumerated.
    /// </summary>
    public sealed class EncounterOutcome {
        public EncounterOutcome(CombatResult result,
                                bool enemiesFled,
                                IReadOnlyList<string> killedIds,
                                IReadOnlyList<string> survivedIds,
                                IReadOnlyList<string> ghostIds = null)
        {
            Result = result;
            EnemiesFled = enemiesFled;
            KilledIds = killedIds ?? Array.Empty<string>();
            SurvivedIds = survivedIds ?? Array.Empty<string>();
            // Leaving ghostIds out gives an empty list, the same as no player crossed.
            GhostIds = ghostIds ?? Array.Empty<string>();
        }

        /// <summary>Victory / Defeat; or Withdrawal for Predator Retreat or an escape attempt.</summary>
        public CombatResult Result { get; }

        /// <summary>Player escape withdrawal — the Map re-rolls this tile only
        /// (Design Doc §3.6.8).</summary>
        public bool EnemiesFled { get; }

        public IReadOnlyList<string> KilledIds { get; }
        public IReadOnlyList<string> SurvivedIds { get; }

        /// <summary>Players who crossed Ghost followers in this encounter (Design Doc §13.7). Reported
        /// exactly like a kill — the caller owns what the record IS (already stood up as a Ghost) and
        /// strips its equipment + banks its gold. Empty when no player was crossed.</summary>
        public IReadOnlyList<string> GhostIds { get; }
    }
}
