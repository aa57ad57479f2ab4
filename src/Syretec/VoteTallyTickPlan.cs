using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// The vote tally's click plan — pure so the cadence can be pinned without
    /// playing audio. The number of clicks is capped; the counts end at the full total.
    /// </summary>
    public static class VoteTallyTickPlan
    {
        public const int MaxTicks = 12;
        public const float MaxPitch = 3f;
        private const float PitchStep = 0.3f;

        /// <summary>Cumulative votes after each click; ticks = min(total, MaxTicks), the last value is the total.</summary>
        public static List<int> Values(int totalVotes)
        {
            var values = new List<int>();
            if (totalVotes <= 0) return values;
            int ticks = Math.Min(totalVotes, MaxTicks);
            // Evenly spaced cumulative counts. Example: total 30 over 12 ticks gives 2, 5, 7, 10,
            // ..., 30. The long product keeps totalVotes × k from overflowing.
            for (int k = 1; k <= ticks; k++) values.Add((int)((long)totalVotes * k / ticks));
            return values;
        }

        /// <summary>Rises by at most 0.3 per tick and never above ×3.</summary>
        public static float Pitch(int tick, int tickCount)
        {
            if (tickCount <= 1 || tick <= 0) return 1f;
            // Example: 4 ticks step by 0.3 (1.0, 1.3, 1.6, 1.9); 12 ticks step by 2/11 so the last
            // tick reaches 3.
            float step = Math.Min(PitchStep, (MaxPitch - 1f) / (tickCount - 1));
            return Math.Min(MaxPitch, 1f + step * Math.Min(tick, tickCount - 1));
        }
    }
}
