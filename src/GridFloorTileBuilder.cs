/*
 * Builds the floor tiles of one grid board under a "GridFloor" root and keeps them in step with
 * later cell changes. CreateAndBuildAsync makes the root, lifts it by the surface offset of the
 * first variant and calls Build; BuildCells, RemoveCells and BuildWallSupports then add or remove
 * tiles one cell at a time. Every tile that is placed is stored in tileObjects; floor tiles also
 * get their renderers cached in tileRenderers, while wall supports do not. Each method that
 * changes tiles ends by rebuilding the papercraft panels from tileObjects. The elevations and
 * riser material that Build stores are reused by the later calls, so Build should run first.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;

/// <summary>
/// Instantiates one deterministic floor prefab per walkable grid cell.
/// </summary>
public class GridFloorTileBuilder : MonoBehaviour
{
    // Just under the logical plane so prefab noise can never z-tie grid children.
    const float FloorTileYOffset = -0.02f;

    /// <summary>
    /// Set by Build and reused by BuildCells for placement and by RebuildPanels for raised cells.
    /// It stays null until Build has run.
    /// </summary>
    IReadOnlyDictionary<(int, int), int> elevations;
    /// <summary>
    /// Riser material taken from the straight-wall prefab during Build and passed to every panel
    /// rebuild.
    /// </summary>
    Material riserPrint;

    /// <summary>
    /// Holds every placed object, wall supports included. tileRenderers holds only registered floor
    /// tiles, so TileCount and GetTileRenderers leave supports out.
    /// </summary>
    readonly Dictionary<(int, int), GameObject> tileObjects = new Dictionary<(int, int), GameObject>();
    /// <summary>
    /// The panels returned by the previous rebuild are handed back on each rebuild so they can be
    /// replaced.
    /// </summary>
    List<GameObject> panels = new List<GameObject>();
    readonly Dictionary<(int, int), Renderer[]> tileRenderers = new Dictionary<(int, int), Renderer[]>();

    public int TileCount => tileRenderers.Count;

    /// <summary>
    /// Creates a child GameObject under parent at the given origin and builds floor tiles.
    /// </summary>
    public static Task<GridFloorTileBuilder> CreateAndBuildAsync(
        int gridWidth, int gridHeight, float cellSize,
        Transform parent, Vector3 origin, string roomId,
        GridPrefabService prefabService,
        HashSet<(int, int)> blocked = null, HashSet<(int, int)> invisible = null,
        Vector2Int cellOriginOffset = default,
        IReadOnlyDictionary<(int, int), int> elevations = null)
    {
        // Variants are checked before anything is created, so a failure leaves no stray root
        // object behind.
        IReadOnlyList<GameObject> variants = prefabService.GetFloorTileVariants();
        if (variants == null || variants.Count == 0)
        {
            Debug.LogError("[GridFloorTileBuilder] No floor tile variants available.");
            return Task.FromResult<GridFloorTileBuilder>(null);
        }

        GameObject floorRoot = new GameObject("GridFloor");
        // Shifts the root so that the printed surface of the first variant sits at the origin
        // instead of the prefab pivot.
        floorRoot.transform.position = origin + new Vector3(0f,
            SurfaceYOffset(variants[0], cellSize), 0f);
        if (parent != null)
        {
            // worldPositionStays is true, so the offset world position computed above is kept.
            floorRoot.transform.SetParent(parent, true);
        }

        GridFloorTileBuilder builder = floorRoot.AddComponent<GridFloorTileBuilder>();
        builder.Build(gridWidth, gridHeight, cellSize, roomId, prefabService, blocked, invisible,
                      cellOriginOffset, elevations);
        // All work is done synchronously, so the task is already complete when it is returned.
        return Task.FromResult(builder);
    }

    /// <summary>
    /// Origin offsets compensate for tile variants with different decorative
    /// top heights: the printed surface lands at the origin.
    /// Unknown prefabs keep the baseline offset.
    /// </summary>
    internal static float SurfaceYOffset(GameObject prefab, float cellSize)
    {
        // Prefabs without a papercraft tile or a printed surface mesh fall back to the fixed -0.02
        // offset.
        if (prefab == null || prefab.GetComponent<PapercraftFloorTile>() == null)
        {
            return FloorTileYOffset;
        }
        Transform surface = prefab.transform.Find("PrintedSurface");
        MeshFilter mf = surface != null ? surface.GetComponent<MeshFilter>() : null;
        if (mf == null || mf.sharedMesh == null)
        {
            return FloorTileYOffset;
        }
        // Takes the centre of the surface mesh bounds, maps it into the prefab root's local space
        // and negates its y, scaled by cellSize. For example, a centre 0.1 above the root with
        // cellSize 2 gives -0.2.
        return -prefab.transform.InverseTransformPoint(surface.TransformPoint(mf.sharedMesh.bounds.center)).y * cellSize;
    }

    /// <summary>
    /// Builds all floor tiles for a gridWidth x gridHeight board.
    /// </summary>
    public void Build(int gridWidth, int gridHeight, float cellSize, string roomId,
        GridPrefabService prefabService, HashSet<(int, int)> blocked = null,
        HashSet<(int, int)> invisible = null, Vector2Int cellOriginOffset = default,
        IReadOnlyDictionary<(int, int), int> elevations = null)
    {
        // Clears first, so a repeated Build replaces the board instead of adding to it.
        ClearTiles();
        this.elevations = elevations;
        // Resolved before the variant check, so the riser material is set even when Build returns
        // early.
        riserPrint = PapercraftRiserPrint.MaterialFrom(prefabService.GetPrefab(
            GridPrefabService.ResolveStraightWallAddress(2)));

        IReadOnlyList<GameObject> variants = prefabService.GetFloorTileVariants();
        if (variants == null || variants.Count == 0)
        {
            Debug.LogError("[GridFloorTileBuilder] No floor tile variants loaded.");
            return;
        }

        // RegisterTile is called for each placed tile and fills both dictionaries.
        ModularGridPlacer.PlaceFloorTiles(transform, cellSize, roomId, variants,
            gridWidth, gridHeight, blocked, (prefab, parent) => Instantiate(prefab, parent),
            cellOriginOffset, invisible, RegisterTile, this.elevations);
        RebuildPanels(cellSize, cellOriginOffset);
    }

    /// <summary>
    /// Adds floor tiles for the given cells; cells that already have a registered
    /// tile are skipped, existing unregistered objects are registered instead.
    /// </summary>
    public void BuildCells(IEnumerable<(int, int)> cells, float cellSize, string roomId,
        GridPrefabService prefabService, Vector2Int cellOriginOffset = default)
    {
        IReadOnlyList<GameObject> variants = prefabService.GetFloorTileVariants();
        if (variants == null || variants.Count == 0)
        {
            Debug.LogError("[GridFloorTileBuilder] No floor tile variants loaded.");
            return;
        }

        List<(int, int)> missing = new List<(int, int)>();
        foreach ((int x, int y) in cells)
        {
            // A cell that already has cached renderers is skipped. A cell with only an object,
            // such as a wall support, is promoted to a registered floor tile instead of getting a
            // second tile.
            if (tileRenderers.ContainsKey((x, y)))
            {
                continue;
            }
            if (tileObjects.TryGetValue((x, y), out GameObject existing))
            {
                RegisterTile(x, y, existing);
            }
            else
            {
                missing.Add((x, y));
            }
        }
        // When every cell was skipped or promoted, the method returns here without rebuilding the
        // panels.
        if (missing.Count == 0)
        {
            return;
        }

        ModularGridPlacer.PlaceFloorTilesForCells(transform, cellSize, roomId, variants, missing,
            (prefab, parent) => Instantiate(prefab, parent), cellOriginOffset, RegisterTile, elevations);
        RebuildPanels(cellSize, cellOriginOffset);
    }

    /// <summary>
    /// Removes the registered tiles of the given cells; each removed tile goes to
    /// onRemoved, or is destroyed when no callback is given.
    /// </summary>
    public void RemoveCells(IEnumerable<(int, int)> cells, float cellSize,
        Vector2Int cellOriginOffset, System.Action<GameObject> onRemoved)
    {
        bool removed = false;
        foreach ((int, int) cell in cells)
        {
            // Only registered floor tiles are removed. Support-only cells and unknown cells are
            // ignored.
            if (!tileRenderers.ContainsKey(cell) || !tileObjects.TryGetValue(cell, out GameObject tile))
            {
                continue;
            }
            tileObjects.Remove(cell);
            tileRenderers.Remove(cell);
            removed = true;
            if (tile == null)
            {
                continue;
            }
            // Keeps the tile's world position before it is handed to the callback or destroyed.
            tile.transform.SetParent(transform, true);
            if (onRemoved != null)
            {
                onRemoved(tile);
            }
            else
            {
                Destroy(tile);
            }
        }
        // Panels are rebuilt only when at least one entry was removed.
        if (!removed)
        {
            return;
        }
        RebuildPanels(cellSize, cellOriginOffset);
    }

    public IReadOnlyList<Renderer> GetTileRenderers(int x, int y)
    {
        if (!tileRenderers.TryGetValue((x, y), out Renderer[] renderers))
        {
            return null;
        }
        return renderers;
    }

    /// <summary>
    /// Places support tiles under the given cells where no tile object exists yet.
    /// Supports are tracked as tile objects only, without renderers.
    /// </summary>
    public void BuildWallSupports(IEnumerable<(int, int)> cells, float cellSize, string roomId,
        GridPrefabService prefabService, Vector2Int cellOriginOffset)
    {
        List<(int, int)> missing = new List<(int, int)>();
        foreach ((int, int) cell in cells)
        {
            // Any cell that already has an object, floor or support, gets no support.
            if (!tileObjects.ContainsKey(cell))
            {
                missing.Add(cell);
            }
        }

        // Supports are named and stored only in tileObjects, so they feed the panels but never get
        // renderer entries. No elevations are passed for them.
        ModularGridPlacer.PlaceFloorTilesForCells(transform, cellSize, roomId,
            prefabService.GetFloorTileVariants(), missing, (prefab, parent) => Instantiate(prefab, parent),
            cellOriginOffset, (x, y, instance) =>
            {
                instance.name = $"Support_{x}_{y}";
                tileObjects[(x, y)] = instance;
            }, null);
        RebuildPanels(cellSize, cellOriginOffset);
    }

    void RebuildPanels(float cellSize, Vector2Int cellOriginOffset)
    {
        // Collects only non-zero elevations of cells with registered floor tiles. It stays null
        // when there are none.
        Dictionary<(int, int), int> raised = null;
        if (elevations != null)
        {
            foreach (KeyValuePair<(int, int), int> entry in elevations)
            {
                if (entry.Value == 0 || !tileRenderers.ContainsKey(entry.Key))
                {
                    continue;
                }
                if (raised == null)
                {
                    raised = new Dictionary<(int, int), int>();
                }
                raised[entry.Key] = entry.Value;
            }
        }
        panels = PapercraftFloorPanels.Rebuild(transform, tileObjects, panels, cellSize,
            cellOriginOffset, raised, riserPrint);
    }

    void RegisterTile(int x, int y, GameObject instance)
    {
        if (instance == null)
        {
            return;
        }
        tileObjects[(x, y)] = instance;
        // The true argument makes inactive child renderers count too.
        tileRenderers[(x, y)] = instance.GetComponentsInChildren<Renderer>(true);
    }

    public void ClearTiles()
    {
        tileRenderers.Clear();
        tileObjects.Clear();
        panels.Clear();
        // Destroys every child of the root, not only the tiles tracked in the dictionaries.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Destroy(transform.GetChild(i).gameObject);
        }
    }

    void OnDestroy()
    {
        // Empties the tracking collections when the component goes away.
        ClearTiles();
    }
}
