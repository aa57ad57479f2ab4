using System;
using Unity.VectorGraphics;
using UnityEngine;

namespace Syretec
{
    /// <summary>Reduces the anchor count of very-long SVG contours.
    ///
    /// Downsampling a contour to a fixed anchor budget keeps every m-th anchor and rebuilds the
    /// segments between them as straight spans, bounding the tessellation and rasterization cost
    /// per contour.</summary>
    public static class SvgContourDecimator
    {
        /// <summary>Thins every contour of <paramref name="scene"/> that has more than
        /// <paramref name="maxAnchorsPerContour"/> segments and returns the number of contours
        /// whose topology was rewritten.</summary>
        public static int ThinLongContours(Scene scene, int maxAnchorsPerContour)
        {
            // A null scene or root thins nothing and returns 0.
            if (scene?.Root == null)
            {
                return 0;
            }

            var thinned = 0;
            foreach (var node in VectorUtils.SceneNodes(scene.Root))
            {
                if (node.Shapes == null)
                {
                    continue;
                }

                foreach (var shape in node.Shapes)
                {
                    thinned += ThinShape(shape, maxAnchorsPerContour);
                }
            }

            return thinned;
        }

        /// <summary>Thins each too-long contour of <paramref name="shape"/> in place and returns
        /// how many contours were rewritten.</summary>
        public static int ThinShape(Shape shape, int maxAnchorsPerContour)
        {
            var contours = shape?.Contours;
            if (contours == null)
            {
                return 0;
            }

            var thinned = 0;
            for (var i = 0; i < contours.Length; i++)
            {
                var contour = contours[i];
                // Contours at or under budget are left alone, and null segment arrays are skipped.
                if (contour.Segments == null || contour.Segments.Length <= maxAnchorsPerContour)
                {
                    continue;
                }

                var decimated = Decimate(contour.Segments, contour.Closed, maxAnchorsPerContour);
                // Decimate returns its input when the raised floor is not below the segment count,
                // so only a real reduction is counted.
                if (decimated.Length < contour.Segments.Length)
                {
                    contour.Segments = decimated;
                    // Contours are structs, so the changed copy must be written back into the
                    // array.
                    contours[i] = contour;
                    thinned++;
                }
            }

            return thinned;
        }

        /// <summary>The anchor (segment) count of the longest contour of <paramref name="shape"/>.</summary>
        public static int MaxAnchors(Shape shape)
        {
            var contours = shape?.Contours;
            if (contours == null)
            {
                return 0;
            }

            var max = 0;
            foreach (var contour in contours)
            {
                var n = contour.Segments?.Length ?? 0;
                if (n > max)
                {
                    max = n;
                }
            }

            return max;
        }

        /// <summary>Returns <paramref name="segments"/> reduced to at most
        /// <paramref name="maxAnchors"/> segments by keeping every m-th anchor (for an open contour
        /// including the last) and rebuilding each segment as a straight span toward the next kept
        /// anchor. For an open contour the last anchor is emitted as a point (P0 == P1 == P2).</summary>
        /// <exception cref="ArgumentNullException"><paramref name="segments"/> is null.</exception>
        public static BezierPathSegment[] Decimate(BezierPathSegment[] segments, bool closed, int maxAnchors)
        {
            if (segments == null)
            {
                throw new ArgumentNullException(nameof(segments));
            }

            var count = segments.Length;
            // The floor is 3 anchors for a closed contour and 2 for an open one, so the thinned
            // outline keeps its area or both endpoints.
            maxAnchors = Math.Max(maxAnchors, closed ? 3 : 2);
            if (count <= maxAnchors)
            {
                return segments;
            }

            var anchors = new Vector2[maxAnchors];
            // A closed contour spreads all anchors over the whole loop; an open one holds back the
            // last slot for the endpoint.
            var step = closed ? maxAnchors : maxAnchors - 1;
            var span = closed ? count : count - 1;
            for (var k = 0; k < step; k++)
            {
                // Indices are computed in long so k * span cannot overflow. Example: count 10,
                // closed, max 4 gives indices 0, 2, 5, 7.
                anchors[k] = segments[(int)((long)k * span / step)].P0;
            }

            if (!closed)
            {
                // The true last anchor is always kept, so an open path still ends where it did.
                anchors[maxAnchors - 1] = segments[count - 1].P0;
            }

            var rebuilt = new BezierPathSegment[maxAnchors];
            for (var k = 0; k < maxAnchors; k++)
            {
                var from = anchors[k];
                // A closed contour wraps the last span back to anchor 0; the last anchor of an
                // open contour becomes a point.
                var to = closed || k < maxAnchors - 1 ? anchors[(k + 1) % maxAnchors] : from;
                rebuilt[k] = new BezierPathSegment
                {
                    P0 = from,
                    P1 = Vector2.Lerp(from, to, 1f / 3f),
                    P2 = Vector2.Lerp(from, to, 2f / 3f)
                };
            }

            return rebuilt;
        }
    }
}
