using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Detects when the lead <see cref="ExecutionOrderEntry"/> names a different actor than the last one
    /// announced while the lead entry is the engine's active turn, so the view can announce the new leader once.
    /// </summary>
    public class TurnAnnouncementTracker
    {
        private string lastAnnouncedActorId;

        /// <summary>
        /// Returns true (and sets <paramref name="leader"/>) when the queue's lead actor differs from the last
        /// one announced via <see cref="MarkAnnounced"/> while the lead entry is the engine's active turn.
        /// Resets the tracked leader whenever the lead entry isn't the active turn, so an announcement can fire
        /// once per continuous stretch of that actor's turn, not repeatedly.
        /// </summary>
        public bool TryTakeNewLeader(IReadOnlyList<ExecutionOrderEntry> entries, bool leadEntryIsActiveTurn,
            out ExecutionOrderEntry leader)
        {
            leader = default;

            // Leaving the active turn forgets the leader, so the same actor is announced again on
            // its next turn.
            if (!leadEntryIsActiveTurn)
            {
                Reset();
                return false;
            }

            if (entries == null || entries.Count == 0)
                return false;

            ExecutionOrderEntry candidate = entries[0];
            // Leads without an actor id are never announced.
            if (string.IsNullOrEmpty(candidate.ActorId))
                return false;

            // The leader is not recorded here. Until MarkAnnounced is called, every call returns
            // the same leader again.
            if (candidate.ActorId == lastAnnouncedActorId)
                return false;

            leader = candidate;
            return true;
        }

        public void MarkAnnounced(string actorId)
        {
            lastAnnouncedActorId = actorId;
        }

        public void Reset()
        {
            lastAnnouncedActorId = null;
        }
    }
}
