using System;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The calendar of GoldTwinkle: one shining piece at a time, at a gap that narrows as there are more
    /// pieces to shine (divided by Math.Sqrt(Pieces), so two take about 70% of the gap one would).
    /// </summary>
    public sealed class GoldTwinkleSchedule
    {
        public const float MinGapSeconds = 0.8f;
        public const float MaxGapSeconds = 1.4f;
        public const float LifeSeconds = 0.7f;
        public const float TurnDegrees = 45f;

        readonly System.Random random;
        float[] landsAt = Array.Empty<float>();
        int[] weights = Array.Empty<int>();

        public float NextAt { get; private set; } = float.PositiveInfinity;

        public GoldTwinkleSchedule(System.Random random) =>
            this.random = random ?? throw new ArgumentNullException(nameof(random));

        /// <summary>The last restart's piece count.</summary>
        public int Pieces { get; private set; }

        public void Restart(int pieces, float now)
        {
            // A negative count is treated as zero, which leaves the schedule idle with NextAt at
            // infinity.
            Pieces = Math.Max(0, pieces);
            // The arrays only grow; a smaller restart reuses them and reads just the first Pieces
            // entries.
            if (landsAt.Length < Pieces)
            {
                landsAt = new float[Pieces];
                weights = new int[Pieces];
            }
            // Negative infinity marks every piece as landed, so all are eligible on the first
            // draw.
            for (int j = 0; j < Pieces; j++) landsAt[j] = float.NegativeInfinity;
            NextAt = Pieces > 0 ? now + Gap() : float.PositiveInfinity;
        }

        /// <summary>
        /// A base gap of 0.8 to 1.4 seconds, divided by the square root of the count: with four
        /// pieces it is 0.4 to 0.7 seconds.
        /// </summary>
        public float Gap() =>
            (MinGapSeconds + (float)random.NextDouble() * (MaxGapSeconds - MinGapSeconds)) / Mathf.Sqrt(Mathf.Max(1, Pieces));

        public bool InTheAir(int piece, float now) => piece >= 0 && piece < Pieces && now < landsAt[piece];

        /// <returns>The piece that lands now, or -1 when none is due: pieces still in the air are skipped, the
        /// rest are drawn weighted by drawnAttachments (1 each when it is null).</returns>
        public int Take(float now, Func<int, int> drawnAttachments)
        {
            if (Pieces == 0 || now < NextAt) return -1;
            // The next turn is booked even when no piece can be picked, so an all-airborne round
            // waits a full gap instead of retrying every frame.
            NextAt = now + Gap();
            int total = 0;
            for (int j = 0; j < Pieces; j++)
            {
                // A piece still in the air, or one the callback reports with no drawn attachments,
                // gets weight zero and cannot be picked.
                int weight = now < landsAt[j] ? 0 : drawnAttachments == null ? 1 : Math.Max(0, drawnAttachments(j));
                weights[j] = weight;
                total += weight;
            }
            if (total == 0) return -1;

            // Walking the weights below maps the pick onto pieces in proportion: weights 1, 3 give
            // the second piece three chances in four.
            int pick = random.Next(total);
            for (int j = 0; j < Pieces; j++)
            {
                if (pick < weights[j])
                {
                    landsAt[j] = now + LifeSeconds;
                    return j;
                }
                pick -= weights[j];
            }
            return -1;
        }

        /// <summary>Where a piece is in its life: a grow-and-fade bump rising from nothing to a crest and back,
        /// turning evenly through TurnDegrees over its life.</summary>
        public static void Pose(float age, out float scale, out float degrees, out float alpha)
        {
            float t = Mathf.Clamp01(age / LifeSeconds);
            // A parabola peaking at 1 halfway through life: t of 0.5 gives 1, t of 0.25 gives
            // 0.75.
            float bump = 4f * t * (1f - t);
            scale = bump;
            alpha = bump;
            // The turn runs from +22.5 degrees at birth to -22.5 at the end, passing zero at the
            // crest.
            degrees = TurnDegrees * (0.5f - t);
        }
    }
}
