/*
 * Immutable end-of-round step for one combatant: poison damage to apply, statuses to tick and to
 * remove, and whether it was stunned.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core {
    public sealed class EndOfRoundInstruction {
        public EndOfRoundInstruction(string combatantId,
                                     int poisonDamage,
                                     IReadOnlyList<StatusAilmentType> statusesToTick,
                                     IReadOnlyList<StatusAilmentType> statusesToRemove,
                                     bool wasStunned)
        {
            CombatantId = combatantId;
            PoisonDamage = poisonDamage;
            // Null status lists become empty arrays, so readers and IsNoOp can take Count without
            // a null check.
            StatusesToTick = statusesToTick ?? Array.Empty<StatusAilmentType>();
            StatusesToRemove = statusesToRemove ?? Array.Empty<StatusAilmentType>();
            WasStunned = wasStunned;
        }

        public string CombatantId { get; }
        public int PoisonDamage { get; }
        public IReadOnlyList<StatusAilmentType> StatusesToTick { get; }
        public IReadOnlyList<StatusAilmentType> StatusesToRemove { get; }
        public bool WasStunned { get; }

        /// <summary>
        /// WasStunned is not part of this test, so a stunned combatant with no poison and no status
        /// changes still counts as a no-op; zero or negative poison counts as none.
        /// </summary>
        public bool IsNoOp {
            get {
                return PoisonDamage <= 0
                    && StatusesToTick.Count == 0
                    && StatusesToRemove.Count == 0;
            }
        }
    }
}
