/*
 * One turn's end-of-round batch: per-combatant instructions plus the ids of stunned players, with
 * null lists replaced by empty arrays.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core {
    public sealed class EndOfRoundPlan {
        public EndOfRoundPlan(int turn,
                              IReadOnlyList<EndOfRoundInstruction> instructions,
                              IReadOnlyList<string> stunnedPlayerIds)
        {
            Turn = turn;
            Instructions = instructions ?? Array.Empty<EndOfRoundInstruction>();
            StunnedPlayerIds = stunnedPlayerIds ?? Array.Empty<string>();
        }

        public int Turn { get; }
        public IReadOnlyList<EndOfRoundInstruction> Instructions { get; }
        public IReadOnlyList<string> StunnedPlayerIds { get; }

        /// <summary>
        /// Ordinal linear search that returns the first match, so a later duplicate id is never
        /// found; an unknown id gives null.
        /// </summary>
        public EndOfRoundInstruction For(string combatantId) {
            foreach (var instruction in Instructions)
                if (string.Equals(instruction.CombatantId, combatantId,
                        StringComparison.Ordinal))
                    return instruction;
            return null;
        }
    }
}
