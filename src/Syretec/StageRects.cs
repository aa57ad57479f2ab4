using UnityEngine;

namespace Syretec
{
    /// <summary>Small, dependency-free <see cref="Rect"/> helpers.</summary>
    public static class StageRects
    {
        /// <summary>Returns <paramref name="rect"/> expanded by <paramref name="by"/> on every side.</summary>
        public static Rect Grow(Rect rect, float by)
        {
            // A negative value shrinks the rect; by more than half its size gives a negative width
            // or height.
            return new Rect(rect.x - by, rect.y - by, rect.width + 2 * by, rect.height + 2 * by);
        }

        /// <summary>Returns the overlapping area of <paramref name="a"/> and <paramref name="b"/> -
        /// 0 when they merely touch or don't intersect at all.</summary>
        public static float Overlap(Rect a, Rect b)
        {
            return Overlap(a.xMin, a.xMax, a.yMin, a.yMax, b.xMin, b.xMax, b.yMin, b.yMax);
        }

        /// <summary>As the <see cref="Rect"/> overload, but over raw min/max bounds.</summary>
        public static float Overlap(
            float aMinX, float aMaxX, float aMinY, float aMaxY,
            float bMinX, float bMaxX, float bMinY, float bMaxY)
        {
            float width = Mathf.Min(aMaxX, bMaxX) - Mathf.Max(aMinX, bMinX);
            float height = Mathf.Min(aMaxY, bMaxY) - Mathf.Max(aMinY, bMinY);
            // Written as !(x > 0) so a NaN width or height also returns 0; merely touching edges
            // give exactly 0.
            if (!(width > 0) || !(height > 0))
            {
                return 0;
            }

            return width * height;
        }
    }
}
