/*
 * Places wall pieces around the walkable cells of a width×height grid. Wall cells are non-walkable
 * cells, in the grid or its one-cell halo, that touch floor orthogonally; a four-bit neighbour
 * mask describes that floor. Segments are built as arches, then corners, then straight runs. These
 * passes share a placed set of candidates and a consumed set that stops a cell being covered
 * twice. The visible pass keeps walls with no floor further north in their column, plus
 * freestanding obstacles when walls are opaque, and the hidden pass covers the other wall cells.
 * The outer band reruns both passes on a grid one cell larger per side, then shifts the results
 * back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Paredes grises según huecos de celda: calcula las capas de cada celda de muro y los segmentos
/// (rectos, esquinas y arcos) que rodean las casillas caminables del grid.
/// </summary>
public static class GridWallAutotile
{
    public const bool Enabled = true;
    public const bool OuterBandEnabled = true;

    /// <summary>
    /// One bit per orthogonal neighbour in a floor mask, with north at +y and east at +x, so F_N |
    /// F_E = 3 means floor above and to the right; layers, straights and arches turn the floor side
    /// into degrees as 0 north, 90 east, 180 south, 270 west.
    /// </summary>
    private const int F_N = 1 << 0;
    private const int F_E = 1 << 1;
    private const int F_S = 1 << 2;
    private const int F_W = 1 << 3;

    /// <summary>
    /// One straight face of a wall cell; RotationDeg names the side of the cell that faces floor.
    /// </summary>
    public readonly struct WallLayer
    {
        public WallKind Kind { get; }
        public int RotationDeg { get; }

        public WallLayer(WallKind kind, int rotationDeg)
        {
            Kind = kind;
            RotationDeg = rotationDeg;
        }
    }

    /// <summary>
    /// Walkable means inside the grid and absent from blocked; a null blocked set makes every
    /// in-bounds cell walkable, while halo cells and anything beyond are never walkable.
    /// </summary>
    public static bool IsWalkableCell(int x, int y, int width, int height, HashSet<(int, int)> blocked)
    {
        if (x < 0 || y < 0 || x >= width || y >= height) return false;
        return blocked == null || !blocked.Contains((x, y));
    }

    /// <summary>
    /// A bit is set for each walkable orthogonal neighbour, so a halo cell such as (-1, y) can get
    /// at most F_E, and a halo corner such as (-1,-1) always gets 0.
    /// </summary>
    public static int FloorNeighborMask(int vx, int vy, int width, int height, HashSet<(int, int)> blocked)
    {
        int m = 0;
        if (IsWalkableCell(vx, vy + 1, width, height, blocked)) m |= F_N;
        if (IsWalkableCell(vx + 1, vy, width, height, blocked)) m |= F_E;
        if (IsWalkableCell(vx, vy - 1, width, height, blocked)) m |= F_S;
        if (IsWalkableCell(vx - 1, vy, width, height, blocked)) m |= F_W;
        return m;
    }

    private static bool IsOob(int vx, int vy, int width, int height)
    {
        return vx < 0 || vy < 0 || vx >= width || vy >= height;
    }

    /// <summary>
    /// Máscara del muro en (vx,vy): vecinos caminables en cuadrícula. Si la celda está fuera del grid,
    /// desactiva cada lado que apunte a una casilla de salida.
    /// </summary>
    private static int FloorNeighborMaskWithExits(int vx, int vy, int width, int height, HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        int mask = FloorNeighborMask(vx, vy, width, height, blocked);
        // Exit clearing only applies to cells outside the grid: an in-grid wall beside an exit
        // still counts it as floor, while the halo cell just beyond an exit loses that side,
        // usually dropping to 0 so it can become an arch gap.
        if (exits == null || !IsOob(vx, vy, width, height)) return mask;
        if ((mask & F_N) != 0 && exits.Contains((vx, vy + 1))) mask &= ~F_N;
        if ((mask & F_E) != 0 && exits.Contains((vx + 1, vy))) mask &= ~F_E;
        if ((mask & F_S) != 0 && exits.Contains((vx, vy - 1))) mask &= ~F_S;
        if ((mask & F_W) != 0 && exits.Contains((vx - 1, vy))) mask &= ~F_W;
        return mask;
    }

    /// <summary>
    /// Capas de pared recta para una celda de muro: una por cada lado con suelo vecino.
    /// </summary>
    public static List<WallLayer> BuildVoidWallLayers(int vx, int vy, int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits = null)
    {
        int m = FloorNeighborMaskWithExits(vx, vy, width, height, blocked, exits);
        if (m == 0) return new List<WallLayer>();

        var list = new List<WallLayer>();

        // Each set bit becomes one straight layer turned toward that floor side; the listed cases
        // fix the push order (S|E gives 180 then 90), and masks with three or four bits fall to
        // default in N, E, S, W order.
        switch (m)
        {
            case F_N:
                PushWall(list, 0);
                break;
            case F_E:
                PushWall(list, 90);
                break;
            case F_S:
                PushWall(list, 180);
                break;
            case F_W:
                PushWall(list, 270);
                break;

            case F_N | F_W:
                PushWall(list, 0);
                PushWall(list, 270);
                break;
            case F_N | F_E:
                PushWall(list, 0);
                PushWall(list, 90);
                break;
            case F_S | F_E:
                PushWall(list, 180);
                PushWall(list, 90);
                break;
            case F_S | F_W:
                PushWall(list, 180);
                PushWall(list, 270);
                break;

            case F_N | F_S:
                PushWall(list, 0);
                PushWall(list, 180);
                break;
            case F_E | F_W:
                PushWall(list, 90);
                PushWall(list, 270);
                break;

            default:
                if ((m & F_N) != 0) PushWall(list, 0);
                if ((m & F_E) != 0) PushWall(list, 90);
                if ((m & F_S) != 0) PushWall(list, 180);
                if ((m & F_W) != 0) PushWall(list, 270);
                break;
        }

        return list;
    }

    public static List<(int vx, int vy)> CollectVoidWallCells(int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits = null)
    {
        var list = new List<(int, int)>();
        // Scans the grid plus its halo; the four halo corners, halo cells that face only an exit
        // and blocked cells with no floor beside them all have a zero mask and are skipped.
        for (int vy = -1; vy <= height; vy++)
        for (int vx = -1; vx <= width; vx++)
        {
            if (IsWalkableCell(vx, vy, width, height, blocked)) continue;
            if (FloorNeighborMaskWithExits(vx, vy, width, height, blocked, exits) != 0)
                list.Add((vx, vy));
        }

        return list;
    }

    /// <summary>
    /// True cuando en la columna al norte de la celda no queda ninguna casilla caminable
    /// (las casillas de salida no cuentan).
    /// </summary>
    public static bool ShouldPlaceGameWallsAtVoidCell(int vx, int vy, int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits = null)
    {
        // Walks the column from the row above vy to the top row, skipping exit cells so floor that
        // is itself an exit never suppresses the wall; for vy at height-1 or above the loop is
        // empty and the answer is true. Example: blocked (2,3) with floor at (2,5) returns false.
        for (int y = vy + 1; y < height; y++)
        {
            if (exits != null && exits.Contains((vx, y))) continue;
            if (IsWalkableCell(vx, y, width, height, blocked)) return false;
        }

        return true;
    }

    /// <summary>
    /// Celdas de muro dentro del grid que no están unidas, a través de otros muros, al halo
    /// exterior: obstáculos aislados rodeados de suelo.
    ///
    /// Implementación: se construye la cáscara (muros conectados al halo) y el resultado son
    /// las celdas no caminables del grid que quedan fuera de la cáscara.
    /// </summary>
    public static HashSet<(int, int)> CollectFreestandingWallCells(int width, int height, HashSet<(int, int)> blocked)
    {
        // Cáscara: el conjunto de celdas no caminables conectado al halo.
        var shell = new HashSet<(int, int)>();
        // Breadth-first frontier: a cell is queued only when AddShell first inserts it, so each
        // shell cell is expanded once.
        var pending = new Queue<(int, int)>();

        void AddShell((int, int) cell)
        {
            if (shell.Add(cell)) pending.Enqueue(cell);
        }

        void TryAdmit(int nx, int ny)
        {
            // The flood never leaves the halo rectangle and stops at walkable cells, so the shell
            // grows only through orthogonally touching non-walkable cells.
            if (nx < -1 || ny < -1 || nx > width || ny > height) return;
            if (IsWalkableCell(nx, ny, width, height, blocked)) return;
            AddShell((nx, ny));
        }

        // Halo: seed para que la cáscara rodee el recinto entero.
        for (int x = -1; x <= width; x++)
        {
            // The whole halo ring is seeded, corners included, whether or not those cells border
            // floor.
            AddShell((x, -1));
            AddShell((x, height));
        }

        for (int y = -1; y <= height; y++)
        {
            AddShell((-1, y));
            AddShell((width, y));
        }

        // Example: in a 5×5 grid with only (2,2) blocked, every neighbour of (2,2) is floor, so it
        // is never admitted and lands in the result, while (0,2) would be admitted from (-1,2); a
        // block touching the shell only diagonally is also freestanding.
        while (pending.Count > 0)
        {
            var (x, y) = pending.Dequeue();
            TryAdmit(x, y + 1);
            TryAdmit(x + 1, y);
            TryAdmit(x, y - 1);
            TryAdmit(x - 1, y);
        }

        // Muros del grid no alcanzados por la cáscara.
        var result = new HashSet<(int, int)>();
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            if (IsWalkableCell(x, y, width, height, blocked)) continue;
            if (!shell.Contains((x, y))) result.Add((x, y));
        }

        return result;
    }

    public static List<(int vx, int vy)> CollectGameVoidWallCells(int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits = null, bool opaqueWalls = false)
    {
        // opaqueWalls adds one flood fill; the freestanding cells it finds are then kept even when
        // floor lies north of them.
        return CollectGameVoidWallCells(
            width,
            height,
            blocked,
            exits,
            opaqueWalls ? CollectFreestandingWallCells(width, height, blocked) : null);
    }

    private static List<(int vx, int vy)> CollectGameVoidWallCells(int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits, HashSet<(int, int)> alwaysOpaqueCells)
    {
        var cells = CollectVoidWallCells(width, height, blocked, exits);
        // A wall cell is dropped only when it is not forced opaque and some non-exit floor lies
        // north of it in its column.
        cells.RemoveAll(cell =>
            !IsAlwaysOpaque(cell, alwaysOpaqueCells)
            && !ShouldPlaceGameWallsAtVoidCell(cell.vx, cell.vy, width, height, blocked, exits));
        return cells;
    }

    private static bool IsAlwaysOpaque((int, int) cell, HashSet<(int, int)> alwaysOpaqueCells)
    {
        return alwaysOpaqueCells != null && alwaysOpaqueCells.Contains(cell);
    }

    private static void PushWall(List<WallLayer> layers, int rotationDeg)
    {
        layers.Add(new WallLayer(WallKind.Straight, rotationDeg));
    }

    public static List<WallSegment> BuildGameWallSegments(int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits = null, bool opaqueWalls = false)
    {
        // Computed once and handed both to the cell filter and to the outer-corner pass, so both
        // apply the same obstacle set; null when walls are not opaque.
        var obstacleCells = opaqueWalls ? CollectFreestandingWallCells(width, height, blocked) : null;
        // Solo se colocan los muros sin suelo al norte; con muros opacos, los obstáculos
        // aislados se colocan siempre.
        var placed = new HashSet<(int, int)>(CollectGameVoidWallCells(width, height, blocked, exits, obstacleCells));
        var consumed = new HashSet<(int, int)>();
        var segments = new List<WallSegment>();

        // Order matters: arches claim their pillars and gap cells first, corners then claim a cell
        // with its two arm cells, and straights cover only what is still unconsumed, so running
        // straights earlier would swallow the cells arches and corners need.
        AddArchSegments(segments, placed, consumed, width, height, blocked, exits);
        AddCornerSegments(
            segments,
            placed,
            consumed,
            width,
            height,
            blocked,
            exits,
            obstacleCells);
        AddStraightSegments(segments, placed, consumed, width, height, blocked, exits);
        return segments;
    }

    /// <summary>
    /// Segmentos ocultos: las celdas de muro que no cubren los segmentos de
    /// BuildGameWallSegments, cubiertas con arcos y rectos.
    /// </summary>
    public static List<WallSegment> BuildHiddenGameWallSegments(int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits = null, bool opaqueWalls = false)
    {
        // Starts from every wall cell, without the north-column filter, and pre-consumes each cell
        // the visible segments cover, so the arches and straights built here only fill the rest;
        // no corner pass runs here.
        var placed = new HashSet<(int, int)>(CollectVoidWallCells(width, height, blocked, exits));
        var consumed = new HashSet<(int, int)>();
        foreach (var segment in BuildGameWallSegments(width, height, blocked, exits, opaqueWalls))
        {
            foreach (var cell in ExpandSegmentCells(segment))
                consumed.Add(cell);
        }

        var segments = new List<WallSegment>();
        AddArchSegments(segments, placed, consumed, width, height, blocked, exits);
        AddStraightSegments(segments, placed, consumed, width, height, blocked, exits);
        return segments;
    }

    /// <summary>
    /// Banda exterior: el mismo algoritmo sobre un grid ampliado una celda por lado y desplazado −1.
    ///
    /// En el grid ampliado quedan libres las casillas caminables originales, las celdas ya cubiertas
    /// por los segmentos del primer pase y las salidas (prolongadas hacia fuera del grid original);
    /// el resto queda bloqueado.
    /// </summary>
    public static List<WallSegment> BuildGameOuterBandSegments(int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits = null)
    {
        var bandBlocked = new HashSet<(int, int)>();
        var bandExits = new HashSet<(int, int)>();
        // Band cell (x, y) stands for original cell (x-1, y-1), and the shift by -1 maps the
        // results back; opaque walls are not applied in the band pass.
        BuildBandGrid(width, height, blocked, exits, out bandBlocked, out bandExits);
        return ShiftSegments(BuildGameWallSegments(width + 2, height + 2, bandBlocked, bandExits), dx: -1, dy: -1);
    }

    public static List<WallSegment> BuildHiddenGameOuterBandSegments(int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits = null)
    {
        var bandBlocked = new HashSet<(int, int)>();
        var bandExits = new HashSet<(int, int)>();
        BuildBandGrid(width, height, blocked, exits, out bandBlocked, out bandExits);
        return ShiftSegments(BuildHiddenGameWallSegments(width + 2, height + 2, bandBlocked, bandExits), dx: -1, dy: -1);
    }

    private static void BuildBandGrid(int width, int height, HashSet<(int, int)> blocked, HashSet<(int, int)> exits,
        out HashSet<(int, int)> bandBlocked, out HashSet<(int, int)> bandExits)
    {
        var bandOriginalCells = new HashSet<(int, int)>();
        // Gathers every cell covered by the visible and hidden segments of the first pass; these
        // count as floor in the band grid, so the band walls form a ring one cell further out.
        foreach (var seg in BuildGameWallSegments(width, height, blocked, exits))
        {
            foreach (var c in ExpandSegmentCells(seg))
                bandOriginalCells.Add(c);
        }
        foreach (var seg in BuildHiddenGameWallSegments(width, height, blocked, exits))
        {
            foreach (var c in ExpandSegmentCells(seg))
                bandOriginalCells.Add(c);
        }

        bandExits = new HashSet<(int, int)>();
        if (exits != null)
        {
            foreach (var ex in exits)
            {
                // Each exit is moved into band coordinates, and its neighbours outside the
                // original grid are added too. Example: exit (0,3) on the west edge of a grid with
                // height of at least 5 gives band exits (1,4) and (0,4).
                bandExits.Add((ex.Item1 + 1, ex.Item2 + 1));
                AddExtendedBandExit(bandExits, ex, 0, 1, width, height);
                AddExtendedBandExit(bandExits, ex, 1, 0, width, height);
                AddExtendedBandExit(bandExits, ex, 0, -1, width, height);
                AddExtendedBandExit(bandExits, ex, -1, 0, width, height);
            }
        }

        bandBlocked = new HashSet<(int, int)>();
        // A band cell is blocked unless its original cell is floor, was covered by a first-pass
        // segment, or is a band exit.
        for (int y = 0; y < height + 2; y++)
        for (int x = 0; x < width + 2; x++)
        {
            var origCell = (x - 1, y - 1);
            bool original = IsWalkableCell(origCell.Item1, origCell.Item2, width, height, blocked);
            bool ghost = bandOriginalCells.Contains(origCell);
            bool expandedExtra = bandExits.Contains((x, y));
            if (!original && !ghost && !expandedExtra)
                bandBlocked.Add((x, y));
        }
    }

    private static void AddExtendedBandExit(HashSet<(int, int)> bandExits, (int, int) exit, int dx, int dy,
        int width, int height)
    {
        int x = exit.Item1 + dx;
        int y = exit.Item2 + dy;
        // Only neighbours outside the original grid are extended; in-grid neighbours already
        // follow the floor rule.
        if (!IsOob(x, y, width, height)) return;

        bandExits.Add((x + 1, y + 1));
    }

    private static List<WallSegment> ShiftSegments(List<WallSegment> segments, int dx, int dy)
    {
        // Only X and Y move; kind, length and rotation are carried over unchanged.
        var shifted = new List<WallSegment>(segments.Count);
        foreach (var s in segments)
            shifted.Add(new WallSegment(s.Kind, s.X + dx, s.Y + dy, s.Length, s.RotationDeg));
        return shifted;
    }

    public static IEnumerable<(int x, int y)> ExpandSegmentCells(WallSegment segment)
    {
        // Corners yield three cells: the corner cell plus one arm cell along x and one along y,
        // matching CornerRotationForArms; their Length is not read.
        if (segment.Kind == WallSegmentKind.Corner)
        {
            yield return (segment.X, segment.Y);
            bool armEast = segment.RotationDeg == 90 || segment.RotationDeg == 180;
            bool armNorth = segment.RotationDeg == 0 || segment.RotationDeg == 90;
            yield return (armEast ? segment.X + 1 : segment.X - 1, segment.Y);
            yield return (segment.X, armNorth ? segment.Y + 1 : segment.Y - 1);
            yield break;
        }

        // Straights and arches yield Length cells starting at (X, Y), along x for rotations 0 and
        // 180 and along y otherwise. Example: an arch at (2,5) rotated 180 with Length 3 yields
        // (2,5), (3,5), (4,5).
        bool horizontal = segment.RotationDeg == 0 || segment.RotationDeg == 180;
        for (int i = 0; i < segment.Length; i++)
        {
            yield return horizontal
                ? (segment.X + i, segment.Y)
                : (segment.X, segment.Y + i);
        }
    }

    private static bool IsHorizontalRunCell(int mask)
    {
        // A horizontal run cell has floor above, below or both, but none to the left or right.
        return (mask & (F_N | F_S)) != 0 && (mask & (F_E | F_W)) == 0;
    }

    private static bool IsVerticalRunCell(int mask)
    {
        return (mask & (F_E | F_W)) != 0 && (mask & (F_N | F_S)) == 0;
    }

    private static bool IsAvailableRunCell((int x, int y) cell, bool horizontal, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, int width, int height, HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        // A cell serves as a run cell or corner arm only when it is placed, unclaimed and its
        // exit-aware mask matches the line direction.
        if (!placed.Contains(cell) || consumed.Contains(cell)) return false;
        int mask = FloorNeighborMaskWithExits(cell.x, cell.y, width, height, blocked, exits);
        return horizontal ? IsHorizontalRunCell(mask) : IsVerticalRunCell(mask);
    }

    /// <summary>
    /// Arcos sobre las salidas: un hueco de salida a lo largo de una fila o columna, con un pilar
    /// en cada extremo.
    /// </summary>
    private static void AddArchSegments(List<WallSegment> segments, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, int width, int height, HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        // Rows go from the top (y = height) down to the south halo, then columns from west to
        // east, so a cell claimed by a row arch is consumed before any column sees it.
        if (exits == null || exits.Count == 0) return;

        for (int y = height; y >= -1; y--)
            ScanLineForArches(segments, placed, consumed, true, y, width, height, blocked, exits);

        for (int x = -1; x <= width; x++)
            ScanLineForArches(segments, placed, consumed, false, x, width, height, blocked, exits);
    }

    private static void ScanLineForArches(List<WallSegment> segments, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, bool horizontal, int lineCoord, int width, int height,
        HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        int lineLength = horizontal ? width : height;
        int runStart = int.MinValue;

        // The range -1..lineLength covers the halo at both ends; i = lineLength + 1 is never a
        // gap, so a run still open at the end of the line is closed there.
        for (int i = -1; i <= lineLength + 1; i++)
        {
            var cell = horizontal ? (i, lineCoord) : (lineCoord, i);
            bool gap = i <= lineLength
                       && !consumed.Contains(cell)
                       && IsArchGapCell(cell, placed, width, height, blocked, exits);
            if (gap)
            {
                if (runStart == int.MinValue) runStart = i;
                continue;
            }
            if (runStart == int.MinValue) continue;

            int gapStart = runStart;
            int gapEnd = i - 1;
            runStart = int.MinValue;
            // Length counts the gap plus both pillars, so only gaps of 1, 2, 4 or 6 cells match
            // ArchPieceLengths; other widths are skipped. Example: with height 5, exit (3,4) and
            // floor at (2,4) and (4,4), gap (3,5) gives length 3 with pillars (2,5) and (4,5).
            int length = gapEnd - gapStart + 1 + 2;
            if (Array.IndexOf(ArchPieceLengths, length) < 0) continue;

            var pillarCell = horizontal ? (gapStart - 1, lineCoord) : (lineCoord, gapStart - 1);
            var secondPillarCell = horizontal ? (gapEnd + 1, lineCoord) : (lineCoord, gapEnd + 1);
            if (!IsArchPillarAvailable(pillarCell, horizontal, placed, consumed, width, height, blocked, exits)) continue;
            if (!IsArchPillarAvailable(secondPillarCell, horizontal, placed, consumed, width, height, blocked, exits)) continue;

            int rotationDeg = ArchRotation(horizontal, gapStart, gapEnd, lineCoord, width, height, blocked);
            segments.Add(new WallSegment(WallSegmentKind.Arch, pillarCell.Item1, pillarCell.Item2, length, rotationDeg));
            consumed.Add(pillarCell);
            consumed.Add(secondPillarCell);
            for (int gapIndex = gapStart; gapIndex <= gapEnd; gapIndex++)
                consumed.Add(horizontal ? (gapIndex, lineCoord) : (lineCoord, gapIndex));
        }
    }

    private static bool IsArchPillarAvailable((int x, int y) cell, bool horizontal, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits)
    {
        // A placed, unclaimed cell always qualifies as a pillar; on columns only, a wall cell left
        // out of placed (for instance by the north-column filter) still qualifies if it borders
        // floor.
        if (consumed.Contains(cell)) return false;
        if (placed.Contains(cell)) return true;
        if (horizontal) return false;

        return !IsWalkableCell(cell.x, cell.y, width, height, blocked)
               && FloorNeighborMaskWithExits(cell.x, cell.y, width, height, blocked, exits) != 0;
    }

    private static bool IsArchGapCell((int x, int y) cell, HashSet<(int, int)> placed, int width, int height,
        HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        // Exit cells are gaps when walkable, and other in-grid cells never are. A halo cell is a
        // gap only if it is not placed, touches floor when exits still count as floor, and sits
        // beside an exit, as the halo cell just beyond an exit does.
        if (exits.Contains(cell)) return IsWalkableCell(cell.x, cell.y, width, height, blocked);
        if (!IsOob(cell.x, cell.y, width, height)) return false;
        if (placed.Contains(cell)) return false;
        if (FloorNeighborMask(cell.x, cell.y, width, height, blocked) == 0) return false;

        return exits.Contains((cell.x, cell.y + 1))
               || exits.Contains((cell.x + 1, cell.y))
               || exits.Contains((cell.x, cell.y - 1))
               || exits.Contains((cell.x - 1, cell.y));
    }

    private static int ArchRotation(bool horizontal, int gapStart, int gapEnd, int lineCoord, int width, int height,
        HashSet<(int, int)> blocked)
    {
        // Horizontal arches get 180 when any cell south of the gap is floor and 0 otherwise.
        // Vertical arches get 90 when any cell east of the gap is floor and 270 otherwise. This is
        // the same floor-side convention as straight runs, so the example gap (3,5) over floor
        // (3,4) gives 180.
        if (horizontal)
        {
            for (int gap = gapStart; gap <= gapEnd; gap++)
            {
                if (IsWalkableCell(gap, lineCoord - 1, width, height, blocked)) return 180;
            }

            return 0;
        }

        for (int gap = gapStart; gap <= gapEnd; gap++)
        {
            if (IsWalkableCell(lineCoord + 1, gap, width, height, blocked)) return 90;
        }

        return 270;
    }

    private static void AddCornerSegments(List<WallSegment> segments, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, int width, int height, HashSet<(int, int)> blocked, HashSet<(int, int)> exits,
        HashSet<(int, int)> alwaysOpaqueCells = null)
    {
        // Scans grid and halo row by row from the top, west to east; the first corner to claim a
        // cell wins, so scan order settles competing candidates.
        for (int y = height; y >= -1; y--)
        {
            for (int x = -1; x <= width; x++)
            {
                var cell = (x, y);
                if (consumed.Contains(cell)) continue;

                // Placed wall cells can only become inner corners; any other unclaimed cell is
                // tried as an outer corner.
                if (placed.Contains(cell))
                    TryAddInnerCorner(segments, placed, consumed, cell, width, height, blocked, exits);
                else
                    TryAddOuterCorner(segments, placed, consumed, cell, width, height, blocked, exits, alwaysOpaqueCells);
            }
        }
    }

    /// <summary>
    /// Inner corners belong to the path itself. They never depend on visual wall depth because the
    /// path edge is independent of that presentation choice.
    /// </summary>
    private static void TryAddInnerCorner(List<WallSegment> segments, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, (int, int) cell, int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits)
    {
        int frontMask = FloorNeighborMaskWithExits(cell.Item1, cell.Item2, width, height, blocked, exits);
        bool north = (frontMask & F_N) != 0;
        bool east = (frontMask & F_E) != 0;
        bool south = (frontMask & F_S) != 0;
        bool west = (frontMask & F_W) != 0;
        // Needs floor on exactly one of N/S and exactly one of E/W, and the arms point away from
        // the floor. Example: floor N and E gives arms west and south, anchors (x-1, y) and (x,
        // y-1), and rotation 270.
        if (north == south || east == west) return;

        bool armEast = west;
        bool armNorth = south;
        TryAddCorner(segments, placed, consumed, cell, armEast, armNorth, width, height, blocked, exits);
    }

    /// <summary>
    /// Outer corners: a wall cell with no floor beside it but floor on a diagonal. The corner is
    /// placed on the first diagonal whose two adjacent run cells are still available.
    /// </summary>
    private static void TryAddOuterCorner(List<WallSegment> segments, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, (int, int) cell, int width, int height, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits, HashSet<(int, int)> alwaysOpaqueCells = null)
    {
        if (IsWalkableCell(cell.Item1, cell.Item2, width, height, blocked)) return;
        // A wall with no orthogonal floor has a zero mask, so it is never a placed cell; only such
        // cells go on to the diagonal test.
        if (FloorNeighborMaskWithExits(cell.Item1, cell.Item2, width, height, blocked, exits) != 0) return;
        // Only where no walkable cell lies further north in the column, unless the cell is always opaque.
        if (!IsAlwaysOpaque(cell, alwaysOpaqueCells)
            && !ShouldPlaceGameWallsAtVoidCell(cell.Item1, cell.Item2, width, height, blocked, exits)) return;

        // Diagonals are tried south-east, south-west, north-east, then north-west. Example: wall
        // (5,5) with floor at (6,4) uses arms east and south, anchors (6,5) with floor south and
        // (5,4) with floor east, and rotation 180.
        for (int arm = 0; arm < 4; arm++)
        {
            bool armEast = arm == 0 || arm == 2;
            bool armNorth = arm >= 2;
            int diagonalX = armEast ? cell.Item1 + 1 : cell.Item1 - 1;
            int diagonalY = armNorth ? cell.Item2 + 1 : cell.Item2 - 1;
            if (!IsWalkableCell(diagonalX, diagonalY, width, height, blocked)) continue;
            if (TryAddCorner(segments, placed, consumed, cell, armEast, armNorth, width, height, blocked, exits))
                return;
        }
    }

    private static bool TryAddCorner(List<WallSegment> segments, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, (int, int) cell, bool armEast, bool armNorth, int width, int height,
        HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        var horizontalAnchor = (armEast ? cell.Item1 + 1 : cell.Item1 - 1, cell.Item2);
        var verticalAnchor = (cell.Item1, armNorth ? cell.Item2 + 1 : cell.Item2 - 1);
        // The horizontal anchor must be a horizontal run cell and the vertical anchor a vertical
        // one; if either fails, nothing is claimed and false lets the caller try another diagonal.
        if (!IsAvailableRunCell(horizontalAnchor, true, placed, consumed, width, height, blocked, exits)) return false;
        if (!IsAvailableRunCell(verticalAnchor, false, placed, consumed, width, height, blocked, exits)) return false;

        int rotationDeg = CornerRotationForArms(armEast, armNorth);
        // Length 2 is stored, but ExpandSegmentCells yields three cells for a corner; all three
        // are consumed so later runs skip them.
        segments.Add(new WallSegment(WallSegmentKind.Corner, cell.Item1, cell.Item2, 2, rotationDeg));
        consumed.Add(cell);
        consumed.Add(horizontalAnchor);
        consumed.Add(verticalAnchor);
        return true;
    }

    /// <summary>
    /// Rotación de la pieza de esquina según sus brazos; coincide con el recorrido de
    /// <see cref="ExpandSegmentCells"/>:
    ///   0 → oeste + norte, 90 → este + norte, 180 → este + sur, 270 → oeste + sur.
    /// </summary>
    private static int CornerRotationForArms(bool armEast, bool armNorth)
    {
        if (armNorth)
            return armEast ? 90 : 0;
        return armEast ? 180 : 270;
    }

    /// <summary>
    /// Rectos: primero runs por filas y columnas; cada celda colocada que quede sin cubrir se añade
    /// como segmento Length=1 con la rotación de su máscara (prioridad S → E → W → N).
    /// </summary>
    private static void AddStraightSegments(List<WallSegment> segments, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, int width, int height, HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        // lineLength is passed as size + 2 so each scan covers -1 through width or height, halo
        // included.
        for (int y = height; y >= -1; y--)
            CollectLineRuns(segments, placed, consumed, true, y, width + 2, width, height, blocked, exits);

        for (int x = -1; x <= width; x++)
            CollectLineRuns(segments, placed, consumed, false, x, height + 2, width, height, blocked, exits);

        // Cualquier celda aún sin consumir (sin run recto ni esquina) se cubre sola.
        for (int y = height; y >= -1; y--)
        {
            for (int x = -1; x <= width; x++)
            {
                var cell = (x, y);
                if (!placed.Contains(cell) || consumed.Contains(cell)) continue;
                int mask = FloorNeighborMaskWithExits(x, y, width, height, blocked, exits);
                segments.Add(new WallSegment(WallSegmentKind.Straight, x, y, 1, SingleCellRotation(mask)));
                consumed.Add(cell);
            }
        }
    }

    private static int SingleCellRotation(int mask)
    {
        if ((mask & F_S) != 0) return 180;
        if ((mask & F_E) != 0) return 90;
        if ((mask & F_W) != 0) return 270;
        return 0;
    }

    /// <summary>
    /// Recorre una fila/columna buscando runs consecutivos de celdas que:
    ///   (a) están colocadas (`placed`),
    ///   (b) NO están ya consumidas,
    ///   y que tienen máscara compatible con la fila (suelo solo a los lados del frente).
    ///
    /// Un run se corta cuando cambia el lado del frente con suelo.
    /// </summary>
    private static void CollectLineRuns(List<WallSegment> segments, HashSet<(int, int)> placed,
        HashSet<(int, int)> consumed, bool horizontal, int lineCoord, int lineLength,
        int width, int height, HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        // protoRotation holds the floor-side bit (F_N, F_S, F_E or F_W) that fixes the run's side,
        // 0 until one is seen; rotation below is a bit value too, turned into degrees only by
        // RunRotation.
        int protoRotation = 0;
        int runStart = int.MinValue;

        // The last index, lineLength - 1, is never available and acts as a sentinel that flushes
        // any open run.
        for (int i = -1; i <= lineLength - 1; i++)
        {
            var cell = horizontal ? (i, lineCoord) : (lineCoord, i);
            bool available = i < lineLength - 1
                             && IsAvailableRunCell(cell, horizontal, placed, consumed, width, height, blocked, exits);

            int rotation = 0;
            if (available)
            {
                int mask = FloorNeighborMaskWithExits(cell.Item1, cell.Item2, width, height, blocked, exits);
                int frontMask = horizontal
                    ? (mask & (F_N | F_S))
                    : (mask & (F_E | F_W));

                // A cell with floor on both sides gets 0, so it joins any run without setting or
                // breaking its side.
                rotation = (frontMask == (F_N | F_S) || frontMask == (F_E | F_W)) ? 0 : frontMask;
            }

            // A run breaks where a cell's floor side differs from the run's. Example: row masks N,
            // N, S emit a two-cell run at rotation 0 and restart at the third cell with side S.
            bool breakHere = available && protoRotation != 0 && rotation != 0 && rotation != protoRotation;

            if (available && !breakHere)
            {
                if (runStart == int.MinValue) runStart = i;
                if (protoRotation == 0) protoRotation = rotation;
                continue;
            }

            // An unavailable cell ends the run and resets; a break also ends it but restarts at i
            // with the new side.
            if (runStart != int.MinValue)
                EmitStraightRun(segments, consumed, runStart, i - 1, lineCoord, horizontal, RunRotation(horizontal, protoRotation));

            runStart = breakHere ? i : int.MinValue;
            protoRotation = breakHere ? rotation : 0;
        }
    }

    /// <summary>
    /// Rotación de un run recto según el lado con suelo:
    ///   horizontal: norte → 0, si no 180;
    ///   vertical: oeste → 270, si no 90.
    /// </summary>
    private static int RunRotation(bool horizontal, int frontBit)
    {
        // A run made only of two-sided cells keeps frontBit 0 and so gets 180 horizontally or 90
        // vertically.
        if (horizontal) return frontBit == F_N ? 0 : 180;
        return frontBit == F_W ? 270 : 90;
    }

    private static void EmitStraightRun(List<WallSegment> segments, HashSet<(int, int)> consumed, int start, int end,
        int lineCoord, bool horizontal, int rotationDeg)
    {
        // Greedily takes the longest piece in StraightPieceLengths that fits, which relies on that
        // list staying descending and ending in 1. Example: 13 cells become 8, 4 and 1, and 7
        // cells become 4 and 3.
        int cursor = start;
        int remaining = end - start + 1;
        while (remaining > 0)
        {
            int length = 1;
            foreach (int candidate in StraightPieceLengths)
            {
                if (candidate <= remaining)
                {
                    length = candidate;
                    break;
                }
            }

            int x = horizontal ? cursor : lineCoord;
            int y = horizontal ? lineCoord : cursor;
            segments.Add(new WallSegment(WallSegmentKind.Straight, x, y, length, rotationDeg));
            for (int i = 0; i < length; i++)
                consumed.Add(horizontal ? (cursor + i, lineCoord) : (lineCoord, cursor + i));

            cursor += length;
            remaining -= length;
        }
    }

    /// <summary>Rectos en orden descendente (longest first en el walk).</summary>
    public static readonly int[] StraightPieceLengths = { 16, 8, 4, 3, 2, 1 };

    /// <summary>Longitudes de arco disponibles, en orden ascendente.</summary>
    public static readonly int[] ArchPieceLengths = { 3, 4, 6, 8 };

    /// <summary>
    /// X, Y is the first cell: the lowest coordinate of a straight run, the first pillar of an
    /// arch, or the corner cell itself.
    /// </summary>
    public readonly struct WallSegment
    {
        public WallSegmentKind Kind { get; }
        public int X { get; }
        public int Y { get; }
        public int Length { get; }
        public int RotationDeg { get; }

        public WallSegment(WallSegmentKind kind, int x, int y, int length, int rotationDeg)
        {
            Kind = kind;
            X = x;
            Y = y;
            Length = length;
            RotationDeg = rotationDeg;
        }
    }

    public enum WallKind
    {
        Straight,
        Corner
    }

    public enum WallSegmentKind
    {
        Straight,
        Corner,
        Arch
    }
}
