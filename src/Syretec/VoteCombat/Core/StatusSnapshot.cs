/*
 * Holds an ailment type and its remaining duration, read-only after construction; no range check
 * is made, so any int is stored as given.
 */
namespace Syretec.VoteCombat.Core
{
    public sealed class StatusSnapshot
    {
        public StatusSnapshot(StatusAilmentType type, int duration)
        {
            Type = type;
            Duration = duration;
        }

        public StatusAilmentType Type { get; }
        public int Duration { get; }

        /// <summary>A negative duration never runs out.</summary>
        public bool IsPermanent => Duration < 0;
    }
}
