using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Partitions occupied floor cells into rectangular panels, level by level, and works out
/// which edges of a cell are exposed to an empty or lower neighbour.
/// </summary>
public static class PapercraftFloorLayout
{
    /// <summary>
    /// Splits the cells into panels, one tier per level in ascending order, each tier
    /// covered greedily with the largest rectangle that fits.
    /// </summary>
    public static List<Panel> Partition(HashSet<(int x, int y)> cells,
        IReadOnlyDictionary<(int x, int y), int> levels = null)
    {
        var panels = new List<Panel>();
        if (cells == null || cells.Count == 0) return panels;

        // Tiers are processed lowest level first, and each tier is partitioned on its own, so a
        // panel never spans cells on different levels.
        foreach (var tier in cells.GroupBy(cell => GridElevation.LevelAt(levels, cell)).OrderBy(tier => tier.Key))
            PartitionTier(new HashSet<(int x, int y)>(tier), tier.Key, panels);
        return panels;
    }

    private static void PartitionTier(HashSet<(int x, int y)> remaining, int level, List<Panel> panels)
    {
        // Shapes are tried largest first, so each start cell takes the biggest listed rectangle
        // that fits. Shapes such as 3x1 are not in the list, so a run of three cells becomes 2x1
        // plus 1x1.
        var shapes = new (int width, int height)[]
        {
            (4, 4), (4, 2), (2, 4), (2, 2), (4, 1), (1, 4), (2, 1), (1, 2), (1, 1)
        };

        // Starts are visited by row, then column, so each start is the lowest-left cell still
        // uncovered and rectangles grow only up and right. The list is copied so removing cells
        // during the loop is allowed.
        foreach (var start in remaining.OrderBy(c => c.y).ThenBy(c => c.x).ToList())
        {
            // Cells already covered by an earlier rectangle are skipped.
            if (!remaining.Contains(start)) continue;
            foreach (var shape in shapes)
            {
                bool fits = true;
                for (int y = start.y; y < start.y + shape.height && fits; y++)
                {
                    for (int x = start.x; x < start.x + shape.width; x++)
                    {
                        if (!remaining.Contains((x, y)))
                        {
                            fits = false;
                            break;
                        }
                    }
                }
                if (!fits) continue;

                panels.Add(new Panel(start.x, start.y, shape.width, shape.height, level));
                for (int y = start.y; y < start.y + shape.height; y++)
                    for (int x = start.x; x < start.x + shape.width; x++)
                        remaining.Remove((x, y));
                // The shape list ends in 1x1, which always fits an uncovered start, so every cell
                // lands in exactly one panel.
                break;
            }
        }
    }

    /// <summary>
    /// The edges of a cell whose neighbour is missing or sits on a lower level.
    /// </summary>
    public static Edges ExposedEdges(HashSet<(int x, int y)> cells, int x, int y,
        IReadOnlyDictionary<(int x, int y), int> levels = null)
    {
        if (cells == null || !cells.Contains((x, y))) return Edges.None;
        int level = GridElevation.LevelAt(levels, (x, y));

        // A neighbour on the same or a higher level hides the edge; only a missing or lower
        // neighbour exposes it.
        bool Exposed(int nx, int ny) =>
            !cells.Contains((nx, ny)) || GridElevation.LevelAt(levels, (nx, ny)) < level;

        var edges = Edges.None;
        if (Exposed(x, y + 1)) edges |= Edges.North;
        if (Exposed(x + 1, y)) edges |= Edges.East;
        if (Exposed(x, y - 1)) edges |= Edges.South;
        if (Exposed(x - 1, y)) edges |= Edges.West;
        return edges;
    }

    public readonly struct Panel
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Width;
        public readonly int Height;
        public readonly int Level;

        public Panel(int x, int y, int width, int height, int level = 0)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Level = level;
        }
    }

    [System.Flags]
    public enum Edges
    {
        None = 0,
        North = 1 << 0,
        East = 1 << 1,
        South = 1 << 2,
        West = 1 << 3
    }
}

public static class PapercraftFloorPanels
{
    /// <summary>
    /// Replaces the panels under <paramref name="parent"/> with new ones partitioned from
    /// the occupied cells, each tile reparented into its panel.  Tiles arrive already
    /// built by the caller; no tile is created here.
    /// </summary>
    /// <remarks>
    /// A panel whose anchor tile carries a backing mesh and material gets one backing
    /// stretched across the whole rectangle, raised to its level, and its tiles stop casting
    /// shadows.  When a riser material is given and any panel is raised, a riser mesh for
    /// the vertical faces is added as well.
    /// </remarks>
    public static System.Collections.Generic.List<GameObject> Rebuild(Transform parent,
        System.Collections.Generic.IReadOnlyDictionary<(int x, int y), GameObject> tiles,
        System.Collections.Generic.IReadOnlyList<GameObject> previousPanels,
        float cellSize, Vector2Int cellOriginOffset,
        System.Collections.Generic.IReadOnlyDictionary<(int x, int y), int> levels = null,
        Material riserPrint = null)
    {
        var created = new System.Collections.Generic.List<GameObject>();
        if (parent == null || tiles == null || tiles.Count == 0) return created;

        var existing = new System.Collections.Generic.Dictionary<(int x, int y), PapercraftFloorTile>();
        foreach (var kvp in tiles)
        {
            if (kvp.Value != null && kvp.Value.TryGetComponent(out PapercraftFloorTile tile))
                existing.Add(kvp.Key, tile);
        }
        if (existing.Count == 0) return created;

        // Move the tiles out of the old panels before those are destroyed.
        foreach (var kvp in existing)
            kvp.Value.transform.SetParent(parent, true);

        if (previousPanels != null)
        {
            foreach (var panel in previousPanels)
            {
                if (panel == null) continue;
                panel.SetActive(false);
                // The panel is deactivated first because Destroy in play mode only takes effect at
                // the end of the frame.
                if (Application.isPlaying) Object.Destroy(panel);
                else Object.DestroyImmediate(panel);
            }
        }

        var cells = new System.Collections.Generic.HashSet<(int x, int y)>(existing.Keys);
        // Edges are worked out from all tiles at once, so an edge is hidden between panels as well
        // as inside them.
        foreach (var kvp in existing)
            kvp.Value.SetExposedEdges(PapercraftFloorLayout.ExposedEdges(cells, kvp.Key.x, kvp.Key.y, levels));

        var partition = PapercraftFloorLayout.Partition(cells, levels);
        Mesh backingMesh = null;

        foreach (var rect in partition)
        {
            var panelObject = new GameObject(string.Format("FloorPanel_{0}x{1}_{2}_{3}",
                rect.Width, rect.Height, rect.X, rect.Y));
            panelObject.transform.SetParent(parent, false);
            panelObject.transform.localPosition = new Vector3(
                (rect.X - cellOriginOffset.x) * cellSize, 0f,
                (rect.Y - cellOriginOffset.y) * cellSize);

            // The panel's anchor tile decides whether it gets a backing card.
            var anchor = existing[(rect.X, rect.Y)];
            bool carded = anchor.PanelBackingMesh != null && anchor.PanelBackingMaterial != null;
            // The riser mesh takes its height from the last carded anchor's backing mesh.
            if (carded) backingMesh = anchor.PanelBackingMesh;

            if (carded)
            {
                // One backing per panel, stretched to the rectangle.
                var backingObject = new GameObject("CardBacking");
                backingObject.transform.SetParent(panelObject.transform, false);
                backingObject.transform.localScale = new Vector3(
                    rect.Width * cellSize, cellSize, rect.Height * cellSize);
                backingObject.AddComponent<MeshFilter>().sharedMesh = anchor.PanelBackingMesh;
                var renderer = backingObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = anchor.PanelBackingMaterial;

                if (rect.Level > 0)
                    RaiseBacking(backingObject.transform, anchor.PanelBackingMesh.bounds,
                        cellSize, GridElevation.WorldHeight(rect.Level));
            }

            for (int y = rect.Y; y < rect.Y + rect.Height; y++)
            {
                for (int x = rect.X; x < rect.X + rect.Width; x++)
                {
                    var tile = existing[(x, y)];
                    tile.transform.SetParent(panelObject.transform, true);
                    if (carded)
                    {
                        // Tiles on a carded panel stop casting shadows, leaving the single backing
                        // to cast for the whole rectangle.
                        foreach (var cast in tile.GetComponentsInChildren<Renderer>(true))
                            cast.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                }
            }
            created.Add(panelObject);
        }

        // The vertical faces of the raised panels, built from the same partition.
        if (riserPrint != null && backingMesh != null && partition.Exists(panel => panel.Level > 0))
        {
            var bounds = backingMesh.bounds;
            var (vertices, normals, uv, triangles) = PapercraftRiserLayout.BuildMeshData(
                partition,
                (x, y) => cells.Contains((x, y)) ? GridElevation.LevelAt(levels, (x, y)) : (int?)null,
                cellSize, cellOriginOffset, bounds.max.y * cellSize, bounds.min.y * cellSize);
            if (triangles.Length > 0)
            {
                var riserObject = PapercraftRiserPrint.Create(parent, (vertices, normals, uv, triangles), riserPrint);
                created.Add(riserObject.gameObject);
            }
        }

        return created;
    }

    /// <summary>
    /// Stretches a panel's backing upward by <paramref name="height"/> while keeping its
    /// base in place, and gives it a box collider matching the card.
    /// </summary>
    private static void RaiseBacking(Transform backing, Bounds card, float cellSize, float height)
    {
        float cardHeight = card.size.y * cellSize;
        // The scale factor grows the card by the level height. A card 0.1 cells tall at cell size
        // 2 is 0.2 high; raised by 1, the factor is 1.2/0.2 = 6.
        float factor = (cardHeight + height) / cardHeight;
        var scale = backing.localScale;
        backing.localScale = new Vector3(scale.x, scale.y * factor, scale.z);
        // This offset keeps the card's scaled bottom at its unscaled height, so the backing grows
        // only upward.
        backing.localPosition = new Vector3(0f, card.min.y * cellSize * (1f - factor), 0f);

        var collider = backing.gameObject.AddComponent<BoxCollider>();
        // The collider uses the mesh's local bounds, so the transform's stretch scales it along
        // with the card.
        collider.center = card.center;
        collider.size = card.size;
    }
}
