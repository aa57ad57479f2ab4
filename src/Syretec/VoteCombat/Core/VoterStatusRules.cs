/*
 * Builds a combatant's end-of-round instruction for lingering statuses from a snapshot, without
 * changing any live state. Upkeep sorts each status into expiring or decrementing. It uses the
 * per-status details when there are any and the bare status list otherwise. It then adds poison
 * damage and the stun flag from the snapshot's current statuses. IsRoundScoped decides which
 * statuses end at the collapse.
 */
using System.Collections.Generic;
using System.Linq;

namespace Syretec.VoteCombat.Core {
    // Period handling for lingering status effects. These are intentionally pure value
    // functions over snapshots: live runtimes apply the returned instruction through their
    // ordinary tested mutation/event paths.
    public static class VoterStatusRules {
        public const int PoisonDamagePerTurn = 2;

        // Round-scoped conditions end with the collapse.
        public static readonly IReadOnlyList<StatusAilmentType> RoundScoped = new StatusAilmentType[] {
            StatusAilmentType.Solo,
        };

        public static bool IsRoundScoped(StatusAilmentType type) {
            foreach (StatusAilmentType scoped in RoundScoped) if (scoped == type) return true;
            return false;
        }

        // Without status details, every non-round-scoped status is decremented.
        public static EndOfRoundInstruction Upkeep(CombatantSnapshot combatant) {
            // A null combatant yields no instruction at all, not an empty one.
            if (combatant == null) {
                return null;
            }

            List<StatusAilmentType> durationDecrements = new List<StatusAilmentType>();
            List<StatusAilmentType> expired = new List<StatusAilmentType>();
            if (combatant.StatusDetails.Count > 0) {
                foreach (StatusSnapshot snapshot in combatant.StatusDetails) {
                    if (IsRoundScoped(snapshot.Type)) {
                        Add(expired, snapshot.Type);
                    } else if (!snapshot.IsPermanent) {
                        durationDecrements.Add(snapshot.Type);
                        // A duration of 1 reaches zero with this decrement, so it is also listed
                        // as expiring: Duration 1 is decremented and expired, Duration 3 only
                        // decremented.
                        if (snapshot.Duration <= 1) Add(expired, snapshot.Type);
                    }
                }
            } else {
                // With no details there is no duration to test, so only round-scoped statuses
                // expire on this path.
                foreach (StatusAilmentType ailment in combatant.Statuses) {
                    if (IsRoundScoped(ailment)) Add(expired, ailment);
                    else durationDecrements.Add(ailment);
                }
            }

            // Poison deals the fixed 2 whenever the combatant is Poisoned, whatever its remaining
            // duration.
            return new EndOfRoundInstruction(
                combatant.Id,
                combatant.HasStatus(StatusAilmentType.Poisoned) ? PoisonDamagePerTurn : 0,
                durationDecrements,
                expired,
                combatant.HasStatus(StatusAilmentType.Stunned));
        }

        /// <summary>
        /// Keeps a type from appearing twice in the expired list.
        /// </summary>
        private static void Add(List<StatusAilmentType> list, StatusAilmentType type) {
            if (!list.Contains(type)) list.Add(type);
        }
    }
}
