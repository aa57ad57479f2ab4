using System;
using System.Collections.Generic;

namespace Syretec.ReadingPrompt
{
    /// <summary>One rig's outline on a grid of <see cref="CellSize"/>-pixel cells,
    /// stored over the box the art occupies, with per-row prefix counts for fast
    /// area queries.</summary>
    public sealed class StageSilhouette
    {
        /// <summary>Side of one cell, in pixels.</summary>
        public const int CellSize = 4;

        readonly int frameColumns, frameRows;
        readonly int column0, row0, columns, rows;
        readonly bool[] cells;     // row-major over the occupied box
        /// <summary>
        /// The entry at row*(columns+1)+k counts the solid cells among the row's first k cells.
        /// Entry 0 of each row is always 0.
        /// </summary>
        readonly int[] rowPrefix;  // solid cells of each row's prefix, (columns + 1) per row

        /// <summary>The last result of <see cref="Grown"/> and the radius it was
        /// grown by.</summary>
        StageSilhouette grown;
        /// <summary>
        /// The radius is compared exactly, and only the last radius asked for is cached.
        /// </summary>
        float grownBy;

        StageSilhouette(int frameColumns, int frameRows, int column0, int row0, int columns,
            int rows, bool[] cells)
        {
            this.frameColumns = frameColumns;
            this.frameRows = frameRows;
            this.column0 = column0;
            this.row0 = row0;
            this.columns = columns;
            this.rows = rows;
            this.cells = cells;
            // Example: a row solid, empty, solid gives prefixes 0, 1, 1, 2.
            rowPrefix = new int[rows * (columns + 1)];
            for (var row = 0; row < rows; row++)
            {
                var baseIndex = row * (columns + 1);
                for (var c = 0; c < columns; c++)
                {
                    rowPrefix[baseIndex + c + 1] = rowPrefix[baseIndex + c]
                        + (cells[row * columns + c] ? 1 : 0);
                }
            }
        }

        /// <summary>The frame's size in pixels.</summary>
        public int PixelWidth => frameColumns * CellSize;
        public int PixelHeight => frameRows * CellSize;

        /// <summary>Bakes an outline from horizontal runs of solid cells, each given
        /// as its row, its first column and its length in cells.</summary>
        public static StageSilhouette FromRuns(float canvasHeight,
            IEnumerable<(int Row, int Column, int Length)> runs)
        {
            // The runs are copied into a list because they are walked twice: once to size the box
            // and once to fill it.
            var gathered = new List<(int Row, int Column, int Length)>(runs);
            // The frame is always 480 cells wide. Its height is the canvas height divided by 4,
            // rounded up.
            var box = new CellBox(ColumnsFor(), RowsFor(canvasHeight));
            foreach (var run in gathered)
            {
                if (run.Length > 0)
                {
                    // Runs with zero or negative length are ignored, and Add clips each run to the
                    // frame.
                    box.Add(run.Column, run.Row, run.Column + run.Length - 1, run.Row);
                }
            }
            var cells = box.Allocate();
            foreach (var run in gathered)
            {
                // Rows that fell outside the frame were clipped from the box, so their runs are
                // skipped. Columns are clipped below.
                if (!box.HasRow(run.Row)) continue;
                var from = Math.Max(box.C0, run.Column);
                // to is exclusive.
                var to = Math.Min(box.C1 + 1, run.Column + run.Length);
                for (var column = from; column < to; column++)
                {
                    cells[box.Index(column, run.Row)] = true;
                }
            }
            return box.Build(cells);
        }

        public static StageSilhouette FromRect(float canvasHeight, UnityEngine.Rect rect)
        {
            var box = new CellBox(ColumnsFor(), RowsFor(canvasHeight));
            // A cell is filled when its centre, at c*4+2, lies in [xMin, xMax). Example: xMin 0
            // and xMax 8 give cells 0 and 1. Rows work the same way.
            var c0 = (int)Math.Ceiling(rect.xMin / CellSize - 0.5f);
            var c1 = (int)Math.Ceiling(rect.xMax / CellSize - 0.5f) - 1;
            var r0 = (int)Math.Ceiling(rect.yMin / CellSize - 0.5f);
            var r1 = (int)Math.Ceiling(rect.yMax / CellSize - 0.5f) - 1;
            box.Add(c0, r0, c1, r1);
            var cells = box.Allocate();
            for (var r = box.R0; r <= box.R1; r++)
            {
                for (var c = box.C0; c <= box.C1; c++)
                {
                    cells[box.Index(c, r)] = true;
                }
            }
            return box.Build(cells);
        }

        /// <summary>Bakes an outline from a mesh: every cell whose centre lies
        /// inside one of its triangles.</summary>
        public static StageSilhouette FromTriangles(float canvasHeight,
            System.Collections.Generic.IReadOnlyList<UnityEngine.Vector2> vertices,
            System.Collections.Generic.IReadOnlyList<int> triangles)
        {
            var box = new CellBox(ColumnsFor(), RowsFor(canvasHeight));
            // Indices are read in threes, and one or two leftover indices are ignored. This first
            // pass only sizes the box.
            for (var t = 0; t + 2 < triangles.Count; t += 3)
            {
                var a = vertices[triangles[t]];
                var b = vertices[triangles[t + 1]];
                var c = vertices[triangles[t + 2]];
                box.Add(
                    CellFloor(Math.Min(a.x, Math.Min(b.x, c.x))),
                    CellFloor(Math.Min(a.y, Math.Min(b.y, c.y))),
                    CellCeil(Math.Max(a.x, Math.Max(b.x, c.x))),
                    CellCeil(Math.Max(a.y, Math.Max(b.y, c.y))));
            }
            var cells = box.Allocate();
            for (var t = 0; t + 2 < triangles.Count; t += 3)
            {
                var a = vertices[triangles[t]];
                var b = vertices[triangles[t + 1]];
                var c = vertices[triangles[t + 2]];
                var twice = Cross(b - a, c - a);
                // Triangles with near-zero area are skipped to avoid dividing by it.
                if (Math.Abs(twice) < 1e-6f)
                {
                    continue;
                }
                var c0 = Math.Max(box.C0, CellFloor(Math.Min(a.x, Math.Min(b.x, c.x))));
                var c1 = Math.Min(box.C1, CellCeil(Math.Max(a.x, Math.Max(b.x, c.x))));
                var r0 = Math.Max(box.R0, CellFloor(Math.Min(a.y, Math.Min(b.y, c.y))));
                var r1 = Math.Min(box.R1, CellCeil(Math.Max(a.y, Math.Max(b.y, c.y))));
                for (var r = r0; r <= r1; r++)
                {
                    for (var column = c0; column <= c1; column++)
                    {
                        // The sample point is the cell's centre, half of CellSize in from its
                        // corner.
                        var p = new UnityEngine.Vector2(column * CellSize + 2f, r * CellSize + 2f);
                        // Dividing by twice the signed area makes either winding order work.
                        // Points on an edge have weight 0 and count as inside.
                        var wA = Cross(b - a, p - a) / twice;
                        var wB = Cross(c - b, p - b) / twice;
                        var wC = Cross(a - c, p - c) / twice;
                        if (wA >= 0 && wB >= 0 && wC >= 0)
                        {
                            cells[box.Index(column, r)] = true;
                        }
                    }
                }
            }
            return box.Build(cells);
        }

        /// <summary>This outline grown by a radius in pixels; the last result is
        /// kept and returned again for the same radius.</summary>
        public StageSilhouette Grown(float by)
        {
            if (grown != null && grownBy == by)
            {
                return grown;
            }
            grownBy = by;
            return grown = Grow(by);
        }

        /// <summary>Every cell within the radius, rounded to whole cells, of a solid
        /// cell becomes solid.</summary>
        StageSilhouette Grow(float by)
        {
            // Example: a radius of 10 is 2.5 cells, which rounds half to even, so the reach is 2.
            var reach = UnityEngine.Mathf.RoundToInt(by / CellSize);
            var box = new CellBox(frameColumns, frameRows);
            // An empty outline grows into an empty one.
            if (columns > 0 && rows > 0)
            {
                box.Add(column0 - reach, row0 - reach, column0 + columns - 1 + reach,
                    row0 + rows - 1 + reach);
            }
            var grown = box.Allocate();
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < columns; c++)
                {
                    if (!cells[r * columns + c])
                    {
                        continue;
                    }
                    var c0 = column0 + c;
                    var r0 = row0 + r;
                    for (var dr = -reach; dr <= reach; dr++)
                    {
                        var row = r0 + dr;
                        if (!box.HasRow(row))
                        {
                            continue;
                        }
                        for (var dc = -reach; dc <= reach; dc++)
                        {
                            var column = c0 + dc;
                            // The distance test grows a disc of cells, not a square.
                            if (box.HasColumn(column) && dc * dc + dr * dr <= reach * reach)
                            {
                                grown[box.Index(column, row)] = true;
                            }
                        }
                    }
                }
            }
            return box.Build(grown);
        }

        /// <summary>Whether the pixel (x, y) lies in a solid cell.</summary>
        public bool IsSolid(int x, int y)
        {
            // Negative pixels are rejected first because integer division truncates toward zero,
            // so -1 / 4 would wrongly land in cell 0.
            return x >= 0 && y >= 0 && Cell(y / CellSize, x / CellSize);
        }

        /// <summary>The share of a rectangle, rounded to whole pixels, that solid
        /// cells cover.</summary>
        public float CoverShare(UnityEngine.Rect rect)
        {
            int x0 = RoundHalfEven(rect.xMin), y0 = RoundHalfEven(rect.yMin);
            int x1 = RoundHalfEven(rect.xMax), y1 = RoundHalfEven(rect.yMax);
            // The area is at least 1, so an empty or inverted rectangle gives 0 rather than NaN.
            var area = Math.Max(1L, (long)(x1 - x0) * (y1 - y0));
            return (float)(SolidPixels(x0, y0, x1, y1) / (double)area);
        }

        /// <summary>The top pixel row of the first row of cells holding art in the
        /// columns covering [x0, x1); infinity when none does.</summary>
        public float TopWithin(float x0, float x1)
        {
            var column0 = Math.Max(this.column0, (int)Math.Floor(x0 / CellSize));
            // These are the cell columns covering [x0, x1), clipped to the occupied box.
            var column1 = Math.Min(this.column0 + columns - 1, (int)Math.Ceiling(x1 / CellSize) - 1);
            if (column1 < column0)
            {
                return float.PositiveInfinity;
            }
            for (var r = 0; r < rows; r++)
            {
                var baseIndex = r * (columns + 1);
                // The first row, from the top, with any solid cell in the column range wins.
                if (rowPrefix[baseIndex + (column1 - this.column0) + 1]
                    - rowPrefix[baseIndex + (column0 - this.column0)] > 0)
                {
                    return (row0 + r) * CellSize;
                }
            }
            return float.PositiveInfinity;
        }

        public bool Overlaps(UnityEngine.Rect rect)
        {
            return SolidPixels(RoundHalfEven(rect.xMin), RoundHalfEven(rect.yMin),
                RoundHalfEven(rect.xMax), RoundHalfEven(rect.yMax)) > 0;
        }

        /// <summary>Solid pixels a half-open window holds ([x0,x1) x [y0,y1)), summed
        /// cell by cell over the prefix counts rather than pixel by pixel.</summary>
        public long SolidPixels(int x0, int y0, int x1, int y1)
        {
            // The window is clamped to the occupied box, since nothing outside it is solid.
            x0 = Math.Max(column0 * CellSize, x0);
            y0 = Math.Max(row0 * CellSize, y0);
            x1 = Math.Min((column0 + columns) * CellSize, x1);
            y1 = Math.Min((row0 + rows) * CellSize, y1);
            if (x1 <= x0 || y1 <= y0)
            {
                return 0;
            }
            long solid = 0;
            var r0 = y0 / CellSize;
            // The last row and column come from y1 - 1 and x1 - 1 because the window is half-open.
            var r1 = (y1 - 1) / CellSize;
            var c0 = x0 / CellSize;
            var c1 = (x1 - 1) / CellSize;
            for (var r = r0; r <= r1; r++)
            {
                // This counts how many of this cell row's pixel rows fall inside the window:
                // between 1 and 4.
                var rows = Math.Min(y1, (r + 1) * CellSize) - Math.Max(y0, r * CellSize);
                if (rows <= 0)
                {
                    continue;
                }
                long rowSolid = 0;
                if (c0 == c1)
                {
                    // When the window sits within one column, that column contributes the window's
                    // width.
                    rowSolid = Cell(r, c0) ? x1 - x0 : 0;
                }
                else
                {
                    if (Cell(r, c0))
                    {
                        // Partial edge cells are counted pixel by pixel, and full middle cells
                        // come from the prefixes. Example: x0 5 and x1 15 give 3 + 3 + 4 = 10 if
                        // all three cells are solid.
                        rowSolid += (c0 + 1) * CellSize - x0;
                    }
                    if (Cell(r, c1))
                    {
                        rowSolid += x1 - c1 * CellSize;
                    }
                    var baseIndex = (r - row0) * (columns + 1);
                    // This prefix difference covers the cells strictly between c0 and c1, and it
                    // is 0 when they are neighbours.
                    rowSolid += (rowPrefix[baseIndex + (c1 - column0)] - rowPrefix[baseIndex + (c0 - column0) + 1]) * (long)CellSize;
                }
                solid += rowSolid * rows;
            }
            return solid;
        }

        /// <summary>Marches (x, y)+t(dx, dy) and reports the distance at which it
        /// first lands in the art, <c>infinity</c> when it finds none within
        /// <paramref name="maxDistance"/>. Two pixels a step, from the start: a
        /// start over the art reports 0.</summary>
        public double RayHit(double x, double y, double dx, double dy, double maxDistance)
        {
            // t advances by 2 each step, measured in lengths of (dx, dy). So it is a pixel
            // distance only when the direction has unit length.
            for (var t = 0.0; t <= maxDistance; t += 2)
            {
                var px = (int)Math.Round(x + dx * t);
                var py = (int)Math.Round(y + dy * t);
                if (IsSolid(px, py))
                {
                    return t;
                }
            }
            return double.PositiveInfinity;
        }

        /// <summary>Distance from (x, y) to the nearest solid pixel within 40 pixels,
        /// 99 when there is none.</summary>
        public double DistanceTo(double x, double y)
        {
            // The search covers an 81-pixel square around the truncated point, clipped to the
            // frame.
            var px = (int)x;
            var py = (int)y;
            var x0 = Math.Max(0, px - 40);
            var x1 = Math.Min(PixelWidth, px + 41);
            var y0 = Math.Max(0, py - 40);
            var y1 = Math.Min(PixelHeight, py + 41);
            var best = double.PositiveInfinity;
            var r0 = Math.Max(y0 / CellSize, row0);
            var r1 = Math.Min((y1 - 1) / CellSize, row0 + rows - 1);
            var c0 = Math.Max(x0 / CellSize, column0);
            var c1 = Math.Min((x1 - 1) / CellSize, column0 + columns - 1);
            for (var r = r0; r <= r1; r++)
            {
                var dy0 = Math.Max(y0, r * CellSize);
                var dy1 = Math.Min(y1 - 1, (r + 1) * CellSize - 1);
                if (dy1 < dy0)
                {
                    continue;
                }
                var ny = Nearest(y, dy0, dy1);
                for (var c = c0; c <= c1; c++)
                {
                    if (!Cell(r, c))
                    {
                        continue;
                    }
                    var dx0 = Math.Max(x0, c * CellSize);
                    var dx1 = Math.Min(x1 - 1, (c + 1) * CellSize - 1);
                    if (dx1 < dx0)
                    {
                        continue;
                    }
                    var nx = Nearest(x, dx0, dx1);
                    best = Math.Min(best, Math.Sqrt(nx * nx + ny * ny));
                }
            }
            // 99 marks that nothing was found within the window.
            return best == double.PositiveInfinity ? 99 : best;
        }

        bool Cell(int r, int c)
        {
            var row = r - row0;
            var col = c - column0;
            return row >= 0 && col >= 0 && row < rows && col < columns && cells[row * columns + col];
        }

        static double Nearest(double v, int lo, int hi)
        {
            if (v <= lo)
            {
                return lo - v;
            }
            if (v >= hi)
            {
                return v - hi;
            }
            // Inside the range, this returns the distance to the nearest whole pixel coordinate,
            // not zero.
            var frac = v - Math.Floor(v);
            return Math.Min(frac, 1 - frac);
        }

        /// <summary>Rounds to the nearest integer, halves to even.</summary>
        static int RoundHalfEven(float v) =>
            (int)Math.Round(v, MidpointRounding.ToEven);

        static float Cross(UnityEngine.Vector2 a, UnityEngine.Vector2 b) => a.x * b.y - a.y * b.x;

        /// <summary>The cells a coordinate falls between, measured from cell
        /// centres — floor for a minimum edge, ceiling for a maximum edge.</summary>
        static int CellFloor(float v) => (int)Math.Floor(v / CellSize - 0.5f);
        static int CellCeil(float v) => (int)Math.Ceiling(v / CellSize - 0.5f);

        /// <summary>The frame's width in cells.</summary>
        static int ColumnsFor() => (int)Math.Ceiling(480d);

        static int RowsFor(float canvasHeight) => (int)Math.Ceiling(canvasHeight / CellSize);

        /// <summary>The occupied box a bake or growth fills: frame cells in and out,
        /// clipped to the frame.</summary>
        sealed class CellBox
        {
            readonly int frameColumns, frameRows;
            /// <summary>The box's first column.</summary>
            public int C0 { get; private set; } = int.MaxValue;
            /// <summary>The box's first row.</summary>
            public int R0 { get; private set; } = int.MaxValue;
            public int C1 { get; private set; } = int.MinValue;
            public int R1 { get; private set; } = int.MinValue;
            /// <summary>
            /// A box that has had nothing added still holds its initial MaxValue/MinValue bounds,
            /// so it reports zero columns and rows.
            /// </summary>
            int Columns => C1 < C0 ? 0 : C1 - C0 + 1;
            int Rows => R1 < R0 ? 0 : R1 - R0 + 1;

            public CellBox(int frameColumns, int frameRows)
            {
                this.frameColumns = frameColumns;
                this.frameRows = frameRows;
            }

            /// <summary>Widens the box to a rectangle of frame cells, clipped to the frame.</summary>
            public void Add(int c0, int r0, int c1, int r1)
            {
                c0 = Math.Max(0, c0);
                r0 = Math.Max(0, r0);
                c1 = Math.Min(frameColumns - 1, c1);
                r1 = Math.Min(frameRows - 1, r1);
                if (c1 < c0 || r1 < r0)
                {
                    return;
                }
                C0 = Math.Min(C0, c0);
                R0 = Math.Min(R0, r0);
                C1 = Math.Max(C1, c1);
                R1 = Math.Max(R1, r1);
            }

            /// <summary>Whether a frame row falls inside the box.</summary>
            public bool HasRow(int r) => r >= R0 && r <= R1;

            /// <summary>Whether a frame column falls inside the box.</summary>
            public bool HasColumn(int c) => c >= C0 && c <= C1;

            /// <summary>Frame cell in, the cell array's own index out.</summary>
            public int Index(int c, int r) => (r - R0) * Columns + (c - C0);

            /// <summary>The array every filler indexes — empty when the box is empty.</summary>
            public bool[] Allocate() => new bool[Columns * Rows];

            /// <summary>The outline the array is read through.</summary>
            public StageSilhouette Build(bool[] cells) => Columns == 0
                ? new StageSilhouette(frameColumns, frameRows, 0, 0, 0, 0, Array.Empty<bool>())
                : new StageSilhouette(frameColumns, frameRows, C0, R0, Columns, Rows, cells);
        }
    }
}
