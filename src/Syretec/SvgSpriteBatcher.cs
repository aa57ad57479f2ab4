using System;
using System.Collections.Generic;
using Unity.VectorGraphics;

namespace Syretec
{
    /// <summary>Partitions a stream of SVG geometries into batches that each fit one
    /// sprite - and therefore one mesh, whose vertex count is 16-bit bounded.</summary>
    public static class SvgSpriteBatcher
    {
        /// <summary>The mesh-derived 16-bit vertex bound a sprite is sized by.</summary>
        public const int MaxVerticesPerSprite = 65535;

        /// <summary>Vertices a geometry contributes to whichever sprite receives it.</summary>
        public static int VertexCount(VectorUtils.Geometry geometry) => geometry?.Vertices?.Length ?? 0;

        /// <summary>Splits <paramref name="geoms"/> - in its given order - into batches of
        /// whole geometries that each carry at most <paramref name="maxVerticesPerSprite"/>
        /// vertices. No geometry is ever divided across batches, and order is preserved, so
        /// concatenating the batches reproduces the input.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="geoms"/> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxVerticesPerSprite"/>
        /// is not positive.</exception>
        /// <exception cref="ArgumentException">A single geometry exceeds the budget.</exception>
        public static List<List<VectorUtils.Geometry>> Split(
            IReadOnlyList<VectorUtils.Geometry> geoms, int maxVerticesPerSprite)
        {
            if (geoms == null)
            {
                throw new ArgumentNullException(nameof(geoms));
            }

            if (maxVerticesPerSprite <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxVerticesPerSprite),
                    "A sprite needs a positive vertex budget.");
            }

            var batches = new List<List<VectorUtils.Geometry>>();
            var current = new List<VectorUtils.Geometry>();
            var currentVertices = 0;

            foreach (var geometry in geoms)
            {
                // Null geometries count as zero vertices and are still placed in a batch.
                var vertices = VertexCount(geometry);
                // One geometry that exceeds the budget could never fit, so this throws instead of
                // producing an oversized batch.
                if (vertices > maxVerticesPerSprite)
                {
                    throw new ArgumentException(
                        $"A geometry with {vertices} vertices cannot fit any sprite (budget {maxVerticesPerSprite}); thin it before batching.",
                        nameof(geoms));
                }

                // The Count check stops an empty batch from being emitted before the first
                // geometry.
                if (current.Count > 0 && currentVertices + vertices > maxVerticesPerSprite)
                {
                    // The open batch cannot take this geometry within budget: close it
                    // and start a fresh one around it.
                    batches.Add(current);
                    current = new List<VectorUtils.Geometry>();
                    currentVertices = 0;
                }

                current.Add(geometry);
                currentVertices += vertices;
            }

            // Empty input gives no batches; the last open batch is added only if it holds
            // something.
            if (current.Count > 0)
            {
                batches.Add(current);
            }

            return batches;
        }
    }
}
