/*
 * Builds one rounded, glowing outline ribbon mesh around groups of grid cells. For each shape,
 * TraceBoundaryLoops turns the cell set into closed loops of lattice corners. BuildRoundedPath
 * moves those corners inward and replaces each one with a quarter-circle arc. AppendRibbon then
 * extrudes the path into a flat band of quads at a common height. All shapes append to the same
 * vertex, triangle, uv and color lists, so the result is one combined mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Dungeon
{
    public static class GridCellOutlineMeshBuilder
    {
        /// <summary>
        /// Constants are in cell units, except the height offset, which is added directly to the
        /// world y.
        /// </summary>
        public const float CellYOffset = 0.025f;
        public const float DefaultInset = 0.07f;
        public const float DefaultCornerRadius = 0.14f;
        public const float DefaultGlowWidth = 0.26f;
        public const int CornerArcSteps = 5;

        public static (Vector3[] vertices, int[] triangles, Vector2[] uvs, Color[] colors) BuildMeshData(
            IReadOnlyList<(IReadOnlyCollection<(int x, int y)> cells, Color color)> shapes,
            Func<int, int, Vector3> cellCenter,
            float cellSize,
            float yOffset = CellYOffset,
            float inset = DefaultInset,
            float cornerRadius = DefaultCornerRadius,
            float glowWidth = DefaultGlowWidth)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var uvs = new List<Vector2>();
            var colors = new List<Color>();

            if (shapes != null && cellCenter != null)
            {
                foreach (var shape in shapes)
                {
                    var cells = shape.cells;
                    var color = shape.color;
                    if (cells == null || cells.Count == 0) continue;

                    // The highest cell center sets the height, so the whole ribbon lies flat above
                    // every cell in the shape.
                    float rimHeight = float.MinValue;
                    foreach (var cell in cells)
                        rimHeight = Mathf.Max(rimHeight, cellCenter(cell.x, cell.y).y);

                    foreach (var loop in TraceBoundaryLoops(cells))
                    {
                        var path = BuildRoundedPath(loop, inset, cornerRadius, CornerArcSteps);
                        AppendRibbon(path, color, cellCenter, cellSize, rimHeight + yOffset, glowWidth, vertices, triangles, uvs, colors);
                    }
                }
            }

            return (vertices.ToArray(), triangles.ToArray(), uvs.ToArray(), colors.ToArray());
        }

        public static List<List<(int x, int y)>> TraceBoundaryLoops(IReadOnlyCollection<(int x, int y)> cells)
        {
            var loops = new List<List<(int x, int y)>>();
            if (cells == null || cells.Count == 0) return loops;

            // Duplicate cells are removed and the cells are sorted, so edges are added in a fixed
            // order whatever order the input had.
            var set = new HashSet<(int x, int y)>(cells);
            var ordered = new List<(int x, int y)>(set);
            ordered.Sort();

            // Lattice-corner edges keyed by start corner; the outside lies to the right of travel.
            var outgoing = new Dictionary<(int x, int y), List<(int dx, int dy)>>();
            void Add((int x, int y) start, (int dx, int dy) dir)
            {
                if (!outgoing.TryGetValue(start, out var list))
                {
                    list = new List<(int, int)>(2);
                    outgoing[start] = list;
                }
                list.Add(dir);
            }

            foreach (var cell in ordered)
            {
                int x = cell.x;
                int y = cell.y;
                // Each side of a cell with no neighbor becomes a directed edge between lattice
                // corners, counterclockwise around the cell. For a single cell (0,0) the edges are
                // (0,0)→(1,0)→(1,1)→(0,1)→(0,0).
                if (!set.Contains((x, y - 1))) Add((x, y), (1, 0));
                if (!set.Contains((x + 1, y))) Add((x + 1, y), (0, 1));
                if (!set.Contains((x, y + 1))) Add((x + 1, y + 1), (-1, 0));
                if (!set.Contains((x - 1, y))) Add((x, y + 1), (0, -1));
            }

            // Each edge belongs to exactly one loop, so an edge that has been walked is never used
            // to start another loop. Separate islands and holes each produce their own loop.
            var consumed = new HashSet<((int x, int y) from, (int dx, int dy) dir)>();
            foreach (var kvp in outgoing)
            {
                var list = kvp.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    var edge = (kvp.Key, list[i]);
                    if (consumed.Contains(edge)) continue;

                    var loop = new List<(int x, int y)>();
                    var start = edge.Item1;
                    var dir = edge.Item2;

                    while (true)
                    {
                        consumed.Add((start, dir));
                        var corner = (start.x + dir.dx, start.y + dir.dy);
                        var nextDir = NextDirection(outgoing, corner, dir);
                        // Only corners where the direction changes are kept, so straight runs
                        // across several cells collapse into one segment. A single cell gives
                        // [(1,0),(1,1),(0,1),(0,0)].
                        if (nextDir != dir) loop.Add(corner);
                        start = corner;
                        dir = nextDir;
                        // The walk ends when it comes back to its starting edge with the starting
                        // direction.
                        if (start == edge.Item1 && dir == edge.Item2) break;
                    }
                    loops.Add(loop);
                }
            }
            return loops;
        }

        public static List<Vector2> BuildRoundedPath(
            IReadOnlyList<(int x, int y)> loop,
            float inset,
            float cornerRadius,
            int arcSteps)
        {
            var path = new List<Vector2>();
            int count = loop?.Count ?? 0;
            // A closed rectilinear loop needs at least four corners. Anything shorter yields an
            // empty path.
            if (count < 4) return path;

            var travel = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % count];
                // Unit axis direction from each corner to the next.
                travel[i] = new Vector2(Math.Sign(b.x - a.x), Math.Sign(b.y - a.y));
            }

            var offset = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                var prev = travel[(i - 1 + count) % count];
                var next = travel[i];
                var prevNormal = new Vector2(-prev.y, prev.x);
                var nextNormal = new Vector2(-next.y, next.x);
                // The left normals of the incoming and outgoing edges point inside the shape,
                // since the outside lies to the right of travel. Adding both moves the corner
                // inward by the inset on each axis. Corner (0,0) of a single cell, entered going
                // down and left going right, becomes (0.07,0.07).
                offset[i] = new Vector2(loop[i].x, loop[i].y) + (prevNormal + nextNormal) * inset;
            }

            for (int i = 0; i < count; i++)
            {
                var corner = offset[i];
                var prev = travel[(i - 1 + count) % count];
                var next = travel[i];

                float inLength = (corner - offset[(i - 1 + count) % count]).magnitude;
                float outLength = (offset[(i + 1) % count] - corner).magnitude;
                // The radius is capped at half of each adjacent edge, so arcs from neighboring
                // corners cannot overlap. On a single cell each edge is 0.86 long, so the radius
                // stays 0.14.
                float radius = Mathf.Min(new[] { cornerRadius, inLength * 0.5f, outLength * 0.5f });

                // Cross is +1 for a left (convex) turn and −1 for a right (concave) turn. At 0 the
                // direction does not turn, and the plain corner is kept.
                float cross = prev.x * next.y - prev.y * next.x;
                if (radius <= 0.0001f || arcSteps < 1 || Mathf.Approximately(cross, 0f))
                {
                    AddPathPoint(path, corner);
                    continue;
                }

                var prevNormal = new Vector2(-prev.y, prev.x);
                // The arc center is found by backing off one radius along the incoming edge and
                // then stepping one radius sideways, toward the turn. For corner (0.07,0.07) with
                // radius 0.14, the center is (0.21,0.21) and the arc starts at (0.07,0.21).
                var arcCenter = corner - prev * radius + prevNormal * (radius * cross);
                var fromArc = -prevNormal * (radius * cross);

                for (int step = 0; step <= arcSteps; step++)
                {
                    // The sweep is a signed quarter turn in arcSteps equal parts, giving
                    // arcSteps+1 points. In the example the arc ends at (0.21,0.07), on the next
                    // edge.
                    float angle = cross * (Mathf.PI * 0.5f) * (step / (float)arcSteps);
                    AddPathPoint(path, arcCenter + Rotate(fromArc, angle));
                }
            }

            // The closing point is dropped when it repeats the first one, so the ring does not get
            // a zero-length segment.
            if (path.Count > 1 && (path[path.Count - 1] - path[0]).sqrMagnitude < 1e-8f)
                path.RemoveAt(path.Count - 1);

            return path;
        }

        private static void AddPathPoint(List<Vector2> path, Vector2 point)
        {
            // Points closer than 1e-4 to the previous point are skipped. This removes repeats
            // where adjacent arcs meet.
            if (path.Count > 0 && (path[path.Count - 1] - point).sqrMagnitude < 1e-8f) return;
            path.Add(point);
        }

        private static Vector2 Rotate(Vector2 v, float radians)
        {
            float c = Mathf.Cos(radians);
            float s = Mathf.Sin(radians);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        private static (int dx, int dy) NextDirection(
            Dictionary<(int x, int y), List<(int dx, int dy)>> outgoing,
            (int x, int y) corner,
            (int dx, int dy) incoming)
        {
            var options = outgoing[corner];
            // A corner shared by two cells that touch only diagonally has two outgoing edges.
            // Preferring the left turn keeps each cell's outline on its own loop, instead of
            // crossing through the shared corner.
            if (options.Count == 1) return options[0];

            var left = (-incoming.dy, incoming.dx);
            for (int i = 0; i < options.Count; i++)
            {
                var option = options[i];
                if (option.dx == left.Item1 && option.dy == left.Item2) return left;
            }
            return options[0];
        }

        private static void AppendRibbon(
            IReadOnlyList<Vector2> path,
            Color color,
            Func<int, int, Vector3> cellCenter,
            float cellSize,
            float y,
            float glowWidth,
            List<Vector3> vertices,
            List<int> triangles,
            List<Vector2> uvs,
            List<Color> colors)
        {
            int count = path?.Count ?? 0;
            // At least three points are needed for a closed band.
            if (count < 3) return;

            var origin = cellCenter(0, 0);
            // Path coordinates are lattice corners in cell units. Lattice point (0.5,0.5) is cell
            // (0,0)'s center, so 0.5 is subtracted and the result is scaled from that cell's world
            // x and z, with grid y mapped to world z.
            Vector3 ToWorld(Vector2 point) => new Vector3(
                origin.x + (point.x - 0.5f) * cellSize,
                y,
                origin.z + (point.y - 0.5f) * cellSize);

            float half = glowWidth * 0.5f;
            int baseIndex = vertices.Count;

            for (int i = 0; i < count; i++)
            {
                var prev = path[(i - 1 + count) % count];
                var next = path[(i + 1) % count];
                // The tangent runs from the previous point to the next one, which gives smooth
                // normals around the arcs.
                var tangent = (next - prev).normalized;
                var normal = new Vector2(-tangent.y, tangent.x);

                // Two vertices per path point straddle the path by half the glow width. Uv.x runs
                // 0 to 1 across the band so the shader can shade the ribbon across its width.
                vertices.Add(ToWorld(path[i] - normal * half));
                uvs.Add(new Vector2(0f, 0f));
                colors.Add(color);

                vertices.Add(ToWorld(path[i] + normal * half));
                uvs.Add(new Vector2(1f, 0f));
                colors.Add(color);
            }

            for (int i = 0; i < count; i++)
            {
                // The modulo links the last pair back to the first, so every segment, including
                // the closing one, gets two triangles.
                int next = (i + 1) % count;
                int p0 = baseIndex + i * 2;
                int p1 = baseIndex + next * 2;

                triangles.Add(p0);
                triangles.Add(p0 + 1);
                triangles.Add(p1);

                triangles.Add(p0 + 1);
                triangles.Add(p1 + 1);
                triangles.Add(p1);
            }
        }
    }
}
