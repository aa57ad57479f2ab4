using System;
using System.Collections.Generic;
using UnityEngine;
using Syretec;

/// <summary>
/// Shared placement code for modular grid rooms: floor tiles, wall segments and wall
/// decorations, each instantiated under a parent through a caller-supplied delegate.
/// </summary>
public static class ModularGridPlacer
{
    /// <summary>
    /// Anchor of cell (gridX, gridY) sits one cell past its low x edge and on its low y edge: cell
    /// (2, 3) at size 2 gives (6, 0, 6). Floor tiles are placed at this point, so their prefabs
    /// must be authored to match it.
    /// </summary>
    public static Vector3 CellAnchorPosition(int gridX, int gridY, float cellSize)
    {
        return new Vector3((gridX + 1.0f) * cellSize, 0f, gridY * cellSize);
    }

    /// <summary>Decode a floorplan-json <c>grid.blocked</c> entry set into the [x, y] cell
    /// set the placers/renderers expect. A null grid / entries with fewer than two numbers
    /// are ignored.</summary>
    public static HashSet<(int, int)> BuildBlockedSet(GridDimensions grid)
    {
        var set = new HashSet<(int, int)>();
        if (grid?.blocked == null)
            return set;
        foreach (var cell in grid.blocked)
            if (cell != null && cell.Length >= 2)
                set.Add((cell[0], cell[1]));
        return set;
    }

    /// <summary>Same [x, y] cell shape as <see cref="BuildBlockedSet"/>, from
    /// <c>grid.invisible</c>: cells that get no floor tile.
    /// A null grid / entries with fewer than two numbers are ignored.</summary>
    public static HashSet<(int, int)> BuildInvisibleSet(GridDimensions grid)
    {
        var set = new HashSet<(int, int)>();
        if (grid?.invisible == null)
            return set;
        foreach (var cell in grid.invisible)
            if (cell != null && cell.Length >= 2)
                set.Add((cell[0], cell[1]));
        return set;
    }

    /// <summary>
    /// Generate floor tiles for every cell in the given grid extent except the
    /// <paramref name="blocked"/> and <paramref name="invisible"/> sets, each picking a floor
    /// variant through <c>GridPrefabService</c>.
    /// </summary>
    public static void PlaceFloorTiles(Transform parent, float cellSize, string roomId, IReadOnlyList<GameObject> floorVariants, int gridWidth, int gridHeight, HashSet<(int x, int y)> blocked, InstantiatePrefab instantiate, Vector2Int cellOriginOffset = default, HashSet<(int x, int y)> invisible = null, Action<int, int, GameObject> onPlaced = null, IReadOnlyDictionary<(int x, int y), int> levels = null)
    {
        if (parent == null || floorVariants == null || floorVariants.Count == 0)
            return;

        // Cells run row by row, x inside y. Both sets are keyed by raw grid coordinates, before
        // the origin offset is subtracted.
        for (int y = 0; y < gridHeight; y++)
        {
            for (int x = 0; x < gridWidth; x++)
            {
                // A cell in either set gets no tile, and a null set excludes nothing.
                if (blocked != null && blocked.Contains((x, y)))
                    continue;
                if (invisible != null && invisible.Contains((x, y)))
                    continue;
                PlaceFloorTile(parent, cellSize, roomId, floorVariants, x, y, instantiate, cellOriginOffset, onPlaced, levels);
            }
        }
    }

    /// <summary>
    /// Same per-cell placement as <see cref="PlaceFloorTiles"/> (the shared
    /// <see cref="PlaceFloorTile"/> helper) over an explicit cell sequence, which need not be a
    /// contiguous grid rectangle.
    /// </summary>
    public static void PlaceFloorTilesForCells(Transform parent, float cellSize, string roomId, IReadOnlyList<GameObject> floorVariants, IEnumerable<(int x, int y)> cells, InstantiatePrefab instantiate, Vector2Int cellOriginOffset = default, Action<int, int, GameObject> onPlaced = null, IReadOnlyDictionary<(int x, int y), int> levels = null)
    {
        if (parent == null || floorVariants == null || floorVariants.Count == 0 || cells == null)
            return;
        // Cells are placed in the given order with no de-duplication, so a repeated cell gets a
        // second tile.
        foreach (var (x, y) in cells)
            PlaceFloorTile(parent, cellSize, roomId, floorVariants, x, y, instantiate, cellOriginOffset, onPlaced, levels);
    }

    private static void PlaceFloorTile(Transform parent, float cellSize, string roomId, IReadOnlyList<GameObject> floorVariants, int x, int y, InstantiatePrefab instantiate, Vector2Int cellOriginOffset, Action<int, int, GameObject> onPlaced, IReadOnlyDictionary<(int x, int y), int> levels)
    {
        // The variant comes from room id and raw cell coordinates, so a cell keeps its variant
        // when only the origin offset changes. The returned index must be below
        // floorVariants.Count.
        int variantIndex = Syretec.GridPrefabService.Instance.PickFloorVariantIndex(roomId, x, y, floorVariants.Count);
        GameObject floorPrefab = floorVariants[variantIndex];
        // A null entry in the variant list leaves that cell without a tile and without an onPlaced
        // call.
        if (floorPrefab == null)
            return;

        GameObject floor = instantiate(floorPrefab, parent);
        if (floor == null)
            return;

        floor.name = $"Floor_{x}_{y}";
        // Position is offset first, then the level height is added. The elevation lookup uses the
        // raw cell key, the same key as the levels dictionary.
        floor.transform.localPosition = CellAnchorPosition(x - cellOriginOffset.x, y - cellOriginOffset.y, cellSize) + Vector3.up * GridElevation.WorldHeight(GridElevation.LevelAt(levels, (x, y)));
        floor.transform.localRotation = Quaternion.identity;
        // Prefabs are authored for a unit cell. Scale is set only when it differs, so a prefab's
        // own scale is kept at size 1.
        if (cellSize != 1.0f)
            floor.transform.localScale = Vector3.one * cellSize;
        // Called only for tiles actually created, with raw grid coordinates rather than offset
        // ones.
        onPlaced?.Invoke(x, y, floor);
    }

    public static void PlaceWallSegments(Transform parent, float cellSize, ResolveWallPrefab resolveWallPrefab, IReadOnlyList<GridWallAutotile.WallSegment> segments, InstantiatePrefab instantiate, Vector2Int cellOriginOffset = default, Action<GridWallAutotile.WallSegment, GameObject> onPlaced = null)
    {
        if (parent == null || resolveWallPrefab == null || segments == null)
            return;

        // Segments whose prefab resolves to null, or whose instantiate returns null, are skipped
        // without notice. onPlaced fires only for created walls.
        foreach (var segment in segments)
        {
            var wallPrefab = resolveWallPrefab(segment);
            if (wallPrefab == null)
                continue;

            var wall = instantiate(wallPrefab, parent);
            if (wall == null)
                continue;

            // The name encodes kind, length, cell and rotation, so two walls share a name only if
            // they share all four.
            wall.name = $"Wall_{segment.Kind}{segment.Length}_{segment.X}_{segment.Y}_r{segment.RotationDeg}";
            wall.transform.localPosition = WallSegmentAnchorPosition(segment, cellSize, cellOriginOffset);
            wall.transform.localRotation = Quaternion.Euler(0f, segment.RotationDeg, 0f);
            if (cellSize != 1.0f)
                wall.transform.localScale = Vector3.one * cellSize;
            onPlaced?.Invoke(segment, wall);
        }
    }

    /// <summary>
    /// Resolves each <see cref="WallDecorationPlacement"/> to a prefab through
    /// <paramref name="resolveDecorationPrefab"/> and instantiates it at its host wall segment's
    /// anchor, rotated with the segment and then by the decoration type's base rotation, shifted
    /// by the type's local offset, and scaled by the prefab's own scale times the cell size.
    /// Types that cast a hung shadow get a <see cref="PaperWallShadowCaster"/>.</summary>
    public static void PlaceDecorations(Transform parent, float cellSize, Func<WallDecorationPlacement, GameObject> resolveDecorationPrefab, IReadOnlyList<WallDecorationPlacement> placements, InstantiatePrefab instantiate, Vector2Int cellOriginOffset = default, Action<WallDecorationPlacement, GameObject> onPlaced = null)
    {
        if (parent == null || resolveDecorationPrefab == null || placements == null)
            return;

        foreach (var placement in placements)
        {
            var prefab = resolveDecorationPrefab(placement);
            if (prefab == null)
                continue;

            var instance = instantiate(prefab, parent);
            if (instance == null)
                continue;

            var segment = placement.Segment;
            instance.name = $"Decoration_{placement.Type}_{segment.Kind}{segment.Length}_{segment.X}_{segment.Y}_r{segment.RotationDeg}";
            instance.transform.localPosition = WallSegmentAnchorPosition(segment, cellSize, cellOriginOffset);
            // Host rotation first (the segment's), then the type's base rotation and
            // offset in that already-rotated frame.
            var hostRotation = Quaternion.Euler(0f, segment.RotationDeg, 0f);
            instance.transform.localRotation = hostRotation * Quaternion.Euler(WallDecorationCatalog.BaseEulerAngles(placement.Type));
            instance.transform.localPosition += hostRotation * WallDecorationCatalog.LocalOffset(placement.Type, segment, placement.AlongCells) * cellSize;
            // This multiplies the prefab's authored scale by the cell size, unlike walls and
            // floors, which replace the scale and only when the size is not 1.
            instance.transform.localScale = prefab.transform.localScale * cellSize;
            // The check stops a second caster being added, since the component disallows
            // duplicates.
            if (WallDecorationCatalog.CastsHungShadow(placement.Type) && !instance.TryGetComponent<PaperWallShadowCaster>(out _))
                instance.AddComponent<PaperWallShadowCaster>();
            onPlaced?.Invoke(placement, instance);
        }
    }

    /// <summary>
    /// Rotation selects which cell corner or edge end the pivot lands on. Any value other than 0,
    /// 90 or 180 is treated like 270.
    /// </summary>
    public static Vector3 WallSegmentAnchorPosition(GridWallAutotile.WallSegment segment, float cellSize, Vector2Int cellOriginOffset = default)
    {
        int x = segment.X - cellOriginOffset.x;
        int y = segment.Y - cellOriginOffset.y;
        int length = segment.Length;

        // A corner ignores its length and sits on one corner of its cell. For example, rotation 90
        // at cell (1, 1), size 1, gives (2, 0, 2).
        if (segment.Kind == GridWallAutotile.WallSegmentKind.Corner)
        {
            switch (segment.RotationDeg)
            {
                case 0:
                    return new Vector3(x * cellSize, 0f, (y + 1) * cellSize);
                case 90:
                    return new Vector3((x + 1) * cellSize, 0f, (y + 1) * cellSize);
                case 180:
                    return new Vector3((x + 1) * cellSize, 0f, y * cellSize);
                default:
                    return new Vector3(x * cellSize, 0f, y * cellSize);
            }
        }

        // A straight segment's pivot is at one end of its run. At rotation 0 it is the far x end:
        // x=2, length 3, size 1 gives (5, 0, y+1).
        switch (segment.RotationDeg)
        {
            case 0:
                return new Vector3((x + length) * cellSize, 0f, (y + 1) * cellSize);
            case 90:
                return new Vector3((x + 1) * cellSize, 0f, y * cellSize);
            case 180:
                return new Vector3(x * cellSize, 0f, y * cellSize);
            default:
                return new Vector3(x * cellSize, 0f, (y + length) * cellSize);
        }
    }

    public delegate GameObject InstantiatePrefab(GameObject prefab, Transform parent);
    public delegate GameObject ResolveWallPrefab(GridWallAutotile.WallSegment segment);
}
