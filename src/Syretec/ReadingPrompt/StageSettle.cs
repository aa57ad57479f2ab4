using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>Decides when the stage's pictures are at rest: every head keeps
    /// still for <see cref="HoldSeconds"/> of playback, or <see cref="Limit"/> of
    /// real time has gone however they behave.
    ///
    /// Unity-free on purpose.</summary>
    public sealed class StageSettle
    {
        /// <summary>The default ceiling on the wait, in real seconds.</summary>
        public const float MaxSeconds = 1.5f;

        /// <summary>Fastest a head may move, in points per second of playback,
        /// and still count as still.</summary>
        public const float StillSpeed = 60f;

        float waited;                       // real time waited so far
        float stillFor;                     // playback seconds every head has been still for
        bool primed;                        // one frame's heads to measure against
        readonly Dictionary<string, Vector2> previous = new Dictionary<string, Vector2>();

        /// <summary>How long every head must keep still, in playback seconds.</summary>
        public float HoldSeconds { get; }

        /// <summary>The wall-time ceiling on waiting, in real seconds.</summary>
        public float Limit { get; }

        /// <summary>
        /// A hold of 0 means a single still frame after priming is enough.
        /// </summary>
        public StageSettle(float holdSeconds = 0f, float maxSeconds = MaxSeconds)
        {
            HoldSeconds = holdSeconds;
            Limit = maxSeconds;
        }

        /// <summary>One frame's answer. <paramref name="loading"/> is "some picture
        /// has art pending". <paramref name="scaledSeconds"/> is the frame's playback
        /// time and keeps the hold; <paramref name="realSeconds"/> alone keeps the
        /// ceiling. Returns whether the wait is over.</summary>
        public bool Step(IReadOnlyDictionary<string, Vector2> heads, bool loading,
            float scaledSeconds, float realSeconds)
        {
            // Real time adds up even while art is loading or playback is paused, so the ceiling
            // always ends the wait.
            waited += realSeconds;
            // The first frame only primes. A loading frame, a paused frame with zero playback
            // time, or a change in head count resets the hold.
            var still = primed && !loading && scaledSeconds > 0f
                && heads.Count == previous.Count;
            if (still)
            {
                foreach (var head in heads)
                {
                    // A head with no previous position counts as moved. Because the comparison is
                    // negated, a NaN distance counts as still.
                    if (previous.TryGetValue(head.Key, out var before)
                        && !((head.Value - before).magnitude > StillSpeed * scaledSeconds))
                    {
                        continue;
                    }
                    still = false;
                    break;
                }
            }
            // Positions are saved every frame whatever the result, so speed is always measured
            // against the frame before.
            previous.Clear();
            foreach (var head in heads)
            {
                previous[head.Key] = head.Value;
            }
            primed = true;
            // Any frame that isn't still resets the hold to zero.
            stillFor = still ? stillFor + scaledSeconds : 0f;
            // Example: with a 0.5 s hold and 0.1 s frames, five still frames in a row after
            // priming end the wait.
            return (still && stillFor >= HoldSeconds) || waited >= Limit;
        }
    }
}
