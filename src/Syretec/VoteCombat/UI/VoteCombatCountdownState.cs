using System;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.UI
{
    // The vote timer as the snapshot carries it, reduced to what the board paints: the
    // whole seconds shown, the remaining fraction and the paused/collapsed/closed flags.
    // Pure data, unity-free.
    public sealed class VoteCombatCountdownState
    {
        public VoteCombatCountdownState(float remainingSeconds, float durationSeconds,
            bool paused, bool collapsed, bool closed)
        {
            // Negative times are stored as zero, so the display seconds and fraction never go
            // below 0.
            RemainingSeconds = remainingSeconds < 0f ? 0f : remainingSeconds;
            DurationSeconds = durationSeconds < 0f ? 0f : durationSeconds;
            Paused = paused;
            Collapsed = collapsed;
            Closed = closed;
        }

        // No timer: zero time, closed.
        public static readonly VoteCombatCountdownState None =
            new VoteCombatCountdownState(0f, 0f, false, false, true);

        // A null countdown yields the inert state.
        public static VoteCombatCountdownState From(VoteCountdown countdown)
        {
            if (countdown == null)
                return None;
            return new VoteCombatCountdownState(countdown.Remaining, countdown.Duration,
                countdown.Paused, countdown.Collapsed, countdown.Closed);
        }

        public float RemainingSeconds { get; }
        public float DurationSeconds { get; }
        public bool Paused { get; }
        public bool Collapsed { get; }
        public bool Closed { get; }

        // Remaining time rounded up to whole seconds.
        public int DisplaySeconds
        {
            // Example: 4.2 s left shows 5, and only an exact 0 shows 0.
            get { return (int)Math.Ceiling(RemainingSeconds); }
        }

        // Remaining over duration, capped at 1; 0 when there is no duration.
        public float Fraction
        {
            // Capped because the remaining time can be longer than the duration; example: 3 s left
            // of 10 gives 0.3.
            get { return DurationSeconds <= 0f ? 0f : Math.Min(1f, RemainingSeconds / DurationSeconds); }
        }
    }
}
