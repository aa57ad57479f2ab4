using System;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Countdown for an open vote turn. Callers feed elapsed seconds, and <see cref="Advance"/>
    /// reports each change of the displayed whole second, with a tick sound flagged near the end.
    /// Pausing freezes remaining time; <see cref="CollapseTo"/> snaps the clock short early.
    /// Presentation-relevant changes bump <see cref="Seq"/>.
    /// </summary>
    public sealed class VoteCountdown
    {
        public const float DefaultCollapseSeconds = 3f;
        public const float DefaultTickSfxThresholdSeconds = 5f;

        public VoteCountdown(float durationSeconds, float collapseSeconds = DefaultCollapseSeconds,
                             float tickSfxThresholdSeconds = DefaultTickSfxThresholdSeconds)
        {
            Duration = Math.Max(0f, durationSeconds);
            Remaining = Duration;
            CollapseSeconds = Math.Max(0f, collapseSeconds);
            // This threshold is not clamped, so a negative value turns the tick sound off
            // entirely.
            TickSfxThresholdSeconds = tickSfxThresholdSeconds;
            Seq = 1;
        }

        public float Duration { get; }
        public float CollapseSeconds { get; }
        public float TickSfxThresholdSeconds { get; }
        public float Remaining { get; private set; }
        public bool Paused { get; private set; }
        public bool Collapsed { get; private set; }
        public bool Closed { get; private set; }

        /// <summary>Bumps whenever something presentation cares about changes (for UI buckets).</summary>
        public int Seq { get; private set; }

        /// <summary>
        /// A paused clock never reports expired, even at zero.
        /// </summary>
        public bool Expired => !Paused && !Closed && Remaining <= 0f;

        /// <summary>Whole seconds remaining, rounded up for display.</summary>
        public int DisplaySeconds => (int)Math.Ceiling(Math.Max(0f, Remaining));

        /// <summary>Consumes dt seconds and reports whether the displayed whole second changed.</summary>
        public CountdownTick Advance(float dt)
        {
            int before = DisplaySeconds;
            // A paused or closed clock, or a dt of zero or less, consumes nothing and reports no
            // change.
            if (Paused || Closed || dt <= 0f) return new CountdownTick(false, before, false);

            Remaining = Math.Max(0f, Remaining - dt);
            int after = DisplaySeconds;
            bool crossed = after != before;
            // The tick sound plays only on a whole-second change inside the threshold and never
            // when reaching zero. With a 5s threshold, going from 5.2 to 4.9 shows 5 and then 5,
            // so no tick; going to 4.0 shows 4, which ticks.
            bool sfx = crossed && Remaining <= TickSfxThresholdSeconds && Remaining > 0f;
            return new CountdownTick(crossed, after, sfx);
        }

        public bool Pause()
        {
            if (Paused || Closed) return false;
            Paused = true;
            Seq++;
            return true;
        }

        public bool Resume()
        {
            if (!Paused || Closed) return false;
            Paused = false;
            Seq++;
            return true;
        }

        /// <summary>
        /// Snaps the clock to at most <paramref name="seconds"/> left (the everyone-locked response).
        /// Shrink-only: repeated triggers do not grow time back.
        /// </summary>
        public bool CollapseTo(float seconds)
        {
            if (Closed) return false;
            var target = Math.Max(0f, seconds);
            // If the target is not below the time remaining, the first call still sets Collapsed
            // and bumps Seq; later calls that would not shrink return false.
            bool shrank = target < Remaining;
            if (!shrank && Collapsed) return false;
            if (shrank) Remaining = target;
            bool had = shrank || !Collapsed;
            Collapsed = true;
            if (had) Seq++;
            return had;
        }

        /// <summary>The "voters are locked - vote now" auto-collapse target.</summary>
        public bool Collapse() => CollapseTo(CollapseSeconds);

        public bool Close()
        {
            if (Closed) return false;
            Closed = true;
            Seq++;
            return true;
        }
    }

    /// <summary>Candidate voter data the eligibility policy consumes.</summary>
    public sealed class VoterCandidate
    {
        public VoterCandidate(string playerId, bool hasCharacter, bool awaitingCustomization, int hp,
                              int extraVotesFromItems, string characterId,
                              bool isStunned = false, bool isPending = false)
        {
            PlayerId = playerId;
            HasCharacter = hasCharacter;
            AwaitingCustomization = awaitingCustomization;
            Hp = hp;
            ExtraVotesFromItems = extraVotesFromItems;
            CharacterId = characterId;
            IsStunned = isStunned;
            IsPending = isPending;
        }

        public string PlayerId { get; }
        public bool HasCharacter { get; }
        public bool AwaitingCustomization { get; }
        public int Hp { get; }
        public int ExtraVotesFromItems { get; }
        public string CharacterId { get; }
        public bool IsStunned { get; }
        public bool IsPending { get; }
    }
}
