using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// A jump's flight path between two world points. The body moves in a straight line across
    /// the ground and rises to an apex above the higher end. The fall law times both the rise and
    /// the descent.
    /// </summary>
    public readonly struct GridJumpArc
    {
        public GridJumpArc(Vector3 start, Vector3 end, int cells)
        {
            Start = start;
            End = end;
            // The apex is measured from the higher end, so a jump up still clears the top edge.
            // With a 3-cell jump the clearance is 0.6 + 0.15*2 = 0.9 above the higher end.
            ApexY = Mathf.Max(start.y, end.y) + GridJumpMotion.ApexClearanceFor(cells);
            RiseSeconds = GridElevation.FallSeconds(ApexY - start.y);
            // The total time is the rise plus the fall, each timed by the fall law, so the descent
            // to a lower square takes longer than the rise.
            Seconds = RiseSeconds + GridElevation.FallSeconds(ApexY - end.y);
        }

        public Vector3 Start { get; }

        public Vector3 End { get; }

        public float ApexY { get; }

        public float RiseSeconds { get; }

        public float Seconds { get; }

        /// <summary>The point on the arc <paramref name="elapsedSeconds"/> after take-off.</summary>
        public Vector3 PositionAt(float elapsedSeconds)
        {
            // With a zero-length arc, dividing by Seconds below would not be defined, so the end
            // point is returned directly.
            if (Seconds <= 0f)
            {
                return End;
            }
            float elapsed = Mathf.Clamp(elapsedSeconds, 0f, Seconds);
            Vector3 position = Vector3.Lerp(Start, End, elapsed / Seconds);
            float sinceApex = elapsed - RiseSeconds;
            // A parabola centred on the apex time, with the constant 10 as its curvature. It
            // reaches ApexY at RiseSeconds, and this only meets the end heights if
            // GridElevation.FallSeconds uses the same constant.
            position.y = ApexY - 10f * sinceApex * sinceApex;
            return position;
        }
    }
}
