using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// Keeps a standing bubble with a speaker who moves: the bubble is carried by how far the mouth
    /// has gone from where the bubble was placed. A move under <see cref="Deadband"/> is ignored;
    /// a carried bubble that would leave the safe area or cover a keep-clear rect is placed anew.
    /// </summary>
    public static class BubbleFollow
    {
        /// <summary>Mouth drift, in canvas units, that does not move the bubble.</summary>
        public const float Deadband = 2f;

        /// <param name="placement">The bubble as placed.</param>
        /// <param name="shift">How far it is carried now.</param>
        /// <param name="head">The speaker's mouth now.</param>
        /// <param name="bounds">The safe area.</param>
        /// <param name="keepClear">The rects to keep clear of; may be null.</param>
        /// <param name="next">The carry to apply on <see cref="BubbleFollowStep.Shift"/>; otherwise <paramref name="shift"/>.</param>
        public static BubbleFollowStep Next(BubblePlacement placement, Vector2 shift, Vector2 head, Rect bounds,
            Func<IReadOnlyList<Rect>> keepClear, out Vector2 next)
        {
            next = shift;
            if (placement == null) return BubbleFollowStep.Stay;

            Vector2 wanted = head - placement.Anchor;
            if ((wanted - shift).magnitude < Deadband) return BubbleFollowStep.Stay;

            Rect moved = placement.Footprint;
            moved.position += wanted;
            bool inside = moved.xMin >= bounds.xMin && moved.xMax <= bounds.xMax
                          && moved.yMin >= bounds.yMin && moved.yMax <= bounds.yMax;
            if (!inside) return BubbleFollowStep.Replace;

            IReadOnlyList<Rect> clear = keepClear?.Invoke();
            if (clear != null)
            {
                foreach (Rect r in clear)
                {
                    if (r.width > 0f && r.height > 0f && moved.Overlaps(r)) return BubbleFollowStep.Replace;
                }
            }

            next = wanted;
            return BubbleFollowStep.Shift;
        }
    }
}
