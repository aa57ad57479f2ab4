/*
 * A turn's execution entries in execution order, inactive ones included, with null entries
 * replaced by an empty array.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core {
    public sealed class ExecutionPlan {
        public ExecutionPlan(int turn,
                             IReadOnlyList<ExecutionEntry> entries) {
            Turn = turn;
            Entries = entries ?? Array.Empty<ExecutionEntry>();
        }
        public int Turn { get; }
        public IReadOnlyList<ExecutionEntry> Entries { get; }

        /// <summary>
        /// Lazily filters Entries to active ones in stored order, walking the list again on each
        /// enumeration.
        /// </summary>
        public IEnumerable<ExecutionEntry> ActiveEntries {
            get {
                foreach (var entry in Entries)
                    if (entry.Active) yield return entry;
            }
        }
    }
}
