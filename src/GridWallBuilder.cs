/*
 * Builds a room's wall modules and wall decorations from a grid footprint and records every
 * instance it spawns. Build clears earlier output, stores the footprint and room id, computes
 * plinth lifts per side, and then places modules in a fixed order: main walls under this
 * transform, then the outer band, then camera-suppressed modules under an inactive HiddenWalls
 * root, then decorations. Each placed instance becomes a Piece, which ShowHiddenModulesExcept and
 * outside callers read through Pieces. BuildHiddenExitCovers needs Build to have run first,
 * because suppressed covers are parented under HiddenWallsRoot. CreateAndBuildAsync awaits the
 * wanted-poster image loads collected during decoration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Syretec;
using Syretec.Dungeon;

/// <summary>
/// Spawns modular wall pieces around a room rectangle using registered prefabs
/// from <see cref="Syretec.GridPrefabService"/>. Walls are parented under a
/// GridWalls root in world space; rotate the whole layout via the parent transform.
/// </summary>
public class GridWallBuilder : MonoBehaviour
{
    /// <summary>
    /// Name of the child that BuildDecorations creates and destroys again when it ends up with no
    /// children.
    /// </summary>
    public const string DecorationsRootName = "WallDecorations";

    /// <summary>
    /// Root holding the camera-suppressed alternate wall modules. It is built inactive; a scene
    /// owner decides when to surface them.
    /// </summary>
    public GameObject HiddenWallsRoot { get; private set; }

    // Instantiated wall and decoration modules in placement order.
    public readonly struct Piece
    {
        public readonly GridWallAutotile.WallSegment Segment;
        public readonly GameObject Instance;
        /// <summary>
        /// True for modules placed under HiddenWallsRoot or a suppressed exit-cover root;
        /// decorations are always recorded with false.
        /// </summary>
        public readonly bool CameraSuppressed;
        public Piece(GridWallAutotile.WallSegment segment, GameObject instance, bool cameraSuppressed)
        {
            Segment = segment; Instance = instance; CameraSuppressed = cameraSuppressed;
        }
    }
    /// <summary>
    /// Filled by the placement callbacks; a second-storey module gets its own entry with the same
    /// segment. Only ClearTiles empties it, so entries for destroyed instances stay until then.
    /// </summary>
    readonly List<Piece> pieces = new List<Piece>();
    /// <summary>
    /// Reset at the start of each Build, so an early return or a room without posters never leaves
    /// an earlier build's task to await.
    /// </summary>
    Task decorationsReady = Task.CompletedTask;
    /// <summary>
    /// Keyed by footprint key; a second BuildHiddenExitCovers call with the same key replaces the
    /// stored list without touching the earlier roots.
    /// </summary>
    readonly Dictionary<string, List<GameObject>> hiddenExitCoverRoots = new Dictionary<string, List<GameObject>>();
    // Plinth lift per room side.
    Dictionary<Direction, float> sideLifts = new Dictionary<Direction, float>();
    // Pieces whose instance has not been destroyed.
    public IEnumerable<Piece> Pieces => pieces.Where(piece => piece.Instance != null);

    /// <summary>
    /// Surfaces every camera-suppressed module except those lying on the shared edge, which are
    /// hidden.
    /// </summary>
    public void ShowHiddenModulesExcept(Direction sharedEdge)
    {
        // Pieces filters out destroyed instances, so SetActive is only called on live objects.
        foreach (var piece in Pieces)
        {
            if (!piece.CameraSuppressed) continue;
            // Sets only each module's own active flag; modules under HiddenWallsRoot stay
            // invisible while that root is inactive. OnEdge uses the footprint stored by the last
            // Build.
            piece.Instance.SetActive(
                !PapercraftWallLayout.OnEdge(piece.Segment, sharedEdge, gridWidth, gridHeight));
        }
    }

    /// <summary>
    /// Seeds the deterministic layout and decoration choices; Build assigns it before any placement
    /// reads it.
    /// </summary>
    string roomId;

    // Footprint this builder was last built for.
    int gridWidth;
    /// <summary>
    /// These fields shadow Build's parameters and feed the plinth-lift and edge tests after Build
    /// returns.
    /// </summary>
    int gridHeight;

    public void Build(int gridWidth, int gridHeight, float cellSize, string roomId,
        GridPrefabService prefabService,
        HashSet<(int x, int y)> blocked = null,
        Vector2Int cellOriginOffset = default,
        HashSet<(int x, int y)> exits = null,
        bool opaqueWalls = false,
        bool includeWantedPosters = false,
        IReadOnlyDictionary<(int x, int y), int> elevations = null)
    {
        // Destroy is deferred, so the old children remain until the end of the frame, next to the
        // new ones.
        ClearTiles();
        decorationsReady = Task.CompletedTask;

        this.roomId = roomId;
        this.gridWidth = gridWidth;
        this.gridHeight = gridHeight;

        // On this return the builder has no pieces, HiddenWallsRoot is null and decorationsReady
        // is already completed.
        if (prefabService.GetStraightWallPrefab() == null)
        {
            Debug.LogError("[GridWallBuilder] No wall prefabs loaded.");
            return;
        }

        // Must come before any placement, because the module and decoration callbacks read
        // sideLifts for every segment.
        sideLifts = PapercraftWallPlinth.SideLifts(elevations, exits, gridWidth, gridHeight, cellSize);

        var plan = PlanBands(gridWidth, gridHeight, blocked, exits, opaqueWalls, roomId);
        PlaceModules(transform, prefabService, plan.Main, cellSize, cellOriginOffset);
        BuildOuterBand(cellSize, prefabService, cellOriginOffset, plan.Outer);
        // Plans the suppressed modules again from the same inputs instead of reusing plan.
        BuildHiddenWalls(gridWidth, gridHeight, cellSize, prefabService, blocked, cellOriginOffset, exits, opaqueWalls);
        // Decorate after all wall modules are placed.
        BuildDecorations(cellSize, prefabService, cellOriginOffset, plan,
            GridWallAutotile.CollectFreestandingWallCells(gridWidth, gridHeight, blocked),
            includeWantedPosters, elevations);
    }

    /// <summary>
    /// True when the decoration's lowest enabled renderer sits below the raised floor of the cell
    /// just in front of it.
    /// </summary>
    public static bool IsBuriedByRaisedFloor(GameObject instance, WallDecorationPlacement placement,
        IReadOnlyDictionary<(int x, int y), int> elevations, float cellSize,
        Vector2Int cellOriginOffset)
    {
        // Without elevation data no floor is raised, so the decoration is kept.
        if (instance == null || elevations == null || elevations.Count == 0) return false;
        // Torches are never dropped by this test.
        if (placement.Type == WallDecorationType.Torches) return false;
        var rotation = Quaternion.Euler(0f, placement.Segment.RotationDeg, 0f);
        var outwardWorld = rotation * Vector3.forward;
        var spawnLocal = instance.transform.localPosition;
        // Samples half a cell outward along the segment's facing. Example: RotationDeg 90 turns
        // forward into +X; with cellSize 2 and local position (3, y, 5) the sample is (4, y, 5),
        // which is local cell (2, 2) before the offset is added.
        var samplePoint = spawnLocal + outwardWorld * (cellSize * 0.5f);
        int localX = Mathf.FloorToInt(samplePoint.x / cellSize);
        int localZ = Mathf.FloorToInt(samplePoint.z / cellSize);
        var sampleCell = (x: localX + cellOriginOffset.x, y: localZ + cellOriginOffset.y);
        // A missing cell or a level of zero or below counts as floor level, so the decoration is
        // kept.
        if (!elevations.TryGetValue(sampleCell, out int level) || level <= 0) return false;
        // Lowest enabled renderer bound, relative to the parent root's height.
        float rootY = instance.transform.parent != null ? instance.transform.parent.position.y : 0f;
        float minLocalY = float.MaxValue;
        foreach (var renderer in instance.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled) continue;
            minLocalY = Mathf.Min(minLocalY, renderer.bounds.min.y - rootY);
        }
        // With no enabled renderer there is nothing to bury.
        if (minLocalY == float.MaxValue) return false;
        float exposedFloorY = GridElevation.WorldHeight(level) * cellSize;
        // Strictly greater, so a decoration whose bottom sits exactly at the floor height is kept.
        return exposedFloorY > minLocalY;
    }

    public static PapercraftWallLayout.BandPlan PlanBands(int gridWidth, int gridHeight,
        HashSet<(int x, int y)> blocked, HashSet<(int x, int y)> exits,
        bool opaqueWalls, string roomId)
    {
        // Main and outer segments come from the same blocked and exit sets; Build uses Main, Outer
        // and Decorations from the combined plan.
        var segments = GridWallAutotile.BuildGameWallSegments(gridWidth, gridHeight, blocked, exits,
            opaqueWalls);
        var outerSegments = GridWallAutotile.BuildGameOuterBandSegments(gridWidth, gridHeight, blocked, exits);
        return PapercraftWallLayout.PlanBands(segments, outerSegments, roomId);
    }

    /// <summary>
    /// Camera-suppressed main and outer band segments, returned as one list.
    /// </summary>
    public static List<GridWallAutotile.WallSegment> PlanHiddenModules(int gridWidth, int gridHeight,
        HashSet<(int x, int y)> blocked, HashSet<(int x, int y)> exits,
        bool opaqueWalls, string roomId)
    {
        var hidden = GridWallAutotile.BuildHiddenGameWallSegments(gridWidth, gridHeight, blocked, exits,
            opaqueWalls);
        var outer = GridWallAutotile.BuildHiddenGameOuterBandSegments(gridWidth, gridHeight, blocked, exits);
        var plan = PapercraftWallLayout.PlanBands(hidden, outer, roomId);
        // The returned list is plan.Main itself, with the outer segments appended in place after
        // the main ones.
        hidden = plan.Main;
        hidden.AddRange(plan.Outer);
        return hidden;
    }

    void BuildDecorations(float cellSize, GridPrefabService prefabService, Vector2Int cellOriginOffset,
        PapercraftWallLayout.BandPlan plan, HashSet<(int x, int y)> freestandingCells,
        bool includeWantedPosters,
        IReadOnlyDictionary<(int x, int y), int> elevations)
    {
        // The plan has no segments that take decorations, so no root is created.
        if (plan.Decorations.Count == 0) return;

        // The salted room id makes the same room produce the same placements on every build.
        var placements = GridWallDecorator.BuildDecorations(
            GridDecorationSeed.Salt(roomId), plan.Decorations, freestandingCells, includeWantedPosters);
        if (placements.Count == 0) return;

        var decorationsRoot = new GameObject(DecorationsRootName);
        decorationsRoot.transform.SetParent(transform, false);

        // Task.WhenAll below sees only the tasks added before it is called.
        var imageLoads = new List<Task>();
        ModularGridPlacer.PlaceDecorations(
            decorationsRoot.transform, cellSize,
            placement => prefabService.GetDecorationPrefab(placement.Type, placement.Segment, placement.Variant),
            placements,
            (prefab, parent) => Object.Instantiate(prefab, parent),
            cellOriginOffset,
            (placement, instance) =>
            {
                // The lift is added afterwards as an increment on the posed local position, so the
                // pose has to be applied first.
                PapercraftWallLayout.ApplyPose(instance.transform, placement.Segment, roomId, cellSize,
                    cellOriginOffset, plan.Main);
                // Rides the run's plinth.
                instance.transform.localPosition += Vector3.up
                    * PapercraftWallPlinth.LiftOf(placement.Segment, sideLifts, gridWidth, gridHeight);
                // A decoration sunk under a raised floor is dropped.
                if (IsBuriedByRaisedFloor(instance, placement, elevations, cellSize, cellOriginOffset))
                {
                    // Destroyed before it is recorded, so pieces never lists a buried decoration.
                    Object.Destroy(instance);
                    return;
                }
                pieces.Add(new Piece(placement.Segment, instance, cameraSuppressed: false));
                // The poster image is chosen from the salted room id and the placement's
                // SelectionIndex, so it is stable per room.
                if (instance.TryGetComponent(out WantedPosterView poster))
                    imageLoads.Add(poster.InitializeAsync(WantedPosterCatalog.Load().Select(
                        GridDecorationSeed.Salt(roomId), placement.SelectionIndex)));
            });
        // An empty list gives a completed task, so rooms without posters do not block
        // CreateAndBuildAsync.
        decorationsReady = Task.WhenAll(imageLoads);

        // Remove the root if nothing was placed under it.
        if (decorationsRoot.transform.childCount == 0)
        {
            Object.Destroy(decorationsRoot);
        }
    }

    void BuildOuterBand(float cellSize, GridPrefabService prefabService, Vector2Int cellOriginOffset,
        List<GridWallAutotile.WallSegment> segments)
    {
        // No OuterBandWalls object is made for an empty band.
        if (segments.Count == 0) return;
        var outerBand = new GameObject("OuterBandWalls");
        outerBand.transform.SetParent(transform, false);
        PlaceModules(outerBand.transform, prefabService, segments, cellSize, cellOriginOffset);
    }

    void BuildHiddenWalls(int gridWidth, int gridHeight, float cellSize, GridPrefabService prefabService,
        HashSet<(int x, int y)> blocked, Vector2Int cellOriginOffset, HashSet<(int x, int y)> exits, bool opaqueWalls)
    {
        var hidden = PlanHiddenModules(gridWidth, gridHeight, blocked, exits, opaqueWalls, roomId);
        // Null here makes BuildHiddenExitCovers skip the suppressed cover segments.
        if (hidden.Count == 0) { HiddenWallsRoot = null; return; }
        var hiddenRoot = new GameObject("HiddenWalls");
        hiddenRoot.transform.SetParent(transform, false);
        PlaceModules(hiddenRoot.transform, prefabService, hidden, cellSize, cellOriginOffset,
            cameraSuppressed: true);
        // Built inactive; surfaced through HiddenWallsRoot.
        hiddenRoot.SetActive(false);
        HiddenWallsRoot = hiddenRoot;
    }

    /// <summary>
    /// Builds cover walls for each hidden exit footprint: visible segments under this builder,
    /// camera-suppressed segments under the hidden walls root. The roots are recorded per exit id.
    /// </summary>
    public void BuildHiddenExitCovers(int gridWidth, int gridHeight, float cellSize,
        GridPrefabService prefabService, HashSet<(int x, int y)> blocked,
        HashSet<(int x, int y)> exits,
        IReadOnlyDictionary<string, List<(int x, int y)>> hiddenExitFootprints,
        Vector2Int cellOriginOffset = default)
    {
        // Without footprints nothing is planned and no roots are recorded.
        if (hiddenExitFootprints == null || hiddenExitFootprints.Count == 0) return;

        foreach (var footprint in hiddenExitFootprints)
        {
            // Each footprint is planned on its own against the same blocked and exit sets.
            var plan = GridHiddenExitCoverPlanner.Plan(gridWidth, gridHeight, blocked,
                exits, footprint.Value);
            var roots = new List<GameObject>();
            if (plan.VisibleSegments.Count > 0)
                roots.Add(PlaceCoverRoot("HiddenExitCover_" + footprint.Key, transform,
                    plan.VisibleSegments, cellSize, prefabService, cellOriginOffset, false));
            // When Build produced no hidden root, suppressed cover segments are not placed at all.
            if (plan.CameraSuppressedSegments.Count > 0 && HiddenWallsRoot != null)
                roots.Add(PlaceCoverRoot("HiddenExitCoverSuppressed_" + footprint.Key,
                    HiddenWallsRoot.transform, plan.CameraSuppressedSegments, cellSize,
                    prefabService, cellOriginOffset, true));
            // A footprint that produced no root gets no entry, so TryDetachHiddenExitCover returns
            // false for it.
            if (roots.Count > 0)
                hiddenExitCoverRoots[footprint.Key] = roots;
        }
    }

    GameObject PlaceCoverRoot(string rootName, Transform parent,
        List<GridWallAutotile.WallSegment> segments, float cellSize,
        GridPrefabService prefabService, Vector2Int cellOriginOffset, bool cameraSuppressed)
    {
        var root = new GameObject(rootName);
        root.transform.SetParent(parent, false);
        // The flag only labels the Pieces entries; visibility comes from the parent the root is
        // placed under.
        PlaceModules(root.transform, prefabService, segments, cellSize, cellOriginOffset, cameraSuppressed);
        return root;
    }

    /// <summary>
    /// Forgets the cover roots recorded for an exit and hands them to the caller; false when none
    /// were recorded.
    /// </summary>
    public bool TryDetachHiddenExitCover(string exitObjectId, out List<GameObject> roots)
    {
        if (!hiddenExitCoverRoots.TryGetValue(exitObjectId, out roots)) return false;
        // Only the record is removed; the roots stay in the hierarchy and their Pieces entries
        // remain.
        hiddenExitCoverRoots.Remove(exitObjectId);
        return true;
    }

    void PlaceModules(Transform parent, GridPrefabService service,
        IReadOnlyList<GridWallAutotile.WallSegment> segments, float cellSize,
        Vector2Int cellOriginOffset, bool cameraSuppressed = false)
    {
        // The segment-to-prefab lookup is passed as a method group, so the prefab is chosen per
        // segment.
        PapercraftWallLayout.PlaceModules(parent, cellSize, roomId,
            service.GetWallSegmentPrefab, segments,
            (prefab, target) => Object.Instantiate(prefab, target), cellOriginOffset,
            (segment, instance) =>
            {
                pieces.Add(new Piece(segment, instance, cameraSuppressed));
                float lift = PapercraftWallPlinth.LiftOf(segment, sideLifts, gridWidth, gridHeight);
                // The factory clones the same prefab under the same parent; RaiseOnPlinth returns
                // that clone when a second storey is needed.
                var secondStorey = PapercraftWallPlinth.RaiseOnPlinth(instance, segment, lift,
                    gridWidth, gridHeight, () => Object.Instantiate(
                        service.GetWallSegmentPrefab(segment), instance.transform.parent));
                if (secondStorey != null)
                {
                    pieces.Add(new Piece(segment, secondStorey, cameraSuppressed));
                }
            });
    }

    /// <summary>Destroys every spawned child and forgets the recorded pieces and covers.</summary>
    public void ClearTiles()
    {
        // Records are reset before the children are destroyed, so nothing can reach a root that is
        // about to be destroyed.
        HiddenWallsRoot = null;
        hiddenExitCoverRoots.Clear();
        pieces.Clear();
        // Walks backwards over the direct children; hidden walls, cover and decoration roots are
        // destroyed along with their descendants.
        for (int i = transform.childCount - 1; i >= 0; i--)
            Destroy(transform.GetChild(i).gameObject);
    }

    void OnDestroy()
    {
        // Clears the records when the component itself is destroyed.
        ClearTiles();
    }

    /// <summary>
    /// Creates a <c>GridWalls</c> root at the origin, adds this component, builds it and waits for
    /// the decoration image loads. Returns null when no wall prefabs are registered.
    /// </summary>
    public static async Task<GridWallBuilder> CreateAndBuildAsync(
        int gridWidth, int gridHeight, float cellSize,
        Transform parent, Vector3 origin, string roomId,
        GridPrefabService prefabService,
        HashSet<(int x, int y)> blocked = null,
        Vector2Int cellOriginOffset = default,
        HashSet<(int x, int y)> exits = null,
        bool opaqueWalls = false,
        bool includeWantedPosters = false,
        IReadOnlyDictionary<(int x, int y), int> elevations = null)
    {
        // Checked before the root exists, so a missing prefab leaves no empty GridWalls object
        // behind.
        if (prefabService.GetStraightWallPrefab() == null)
        {
            Debug.LogError("[GridWallBuilder] No wall prefabs available.");
            return null;
        }

        var root = new GameObject("GridWalls");
        // The position is set first and SetParent keeps the world position, so origin stays in
        // world space.
        root.transform.position = origin;
        if (parent != null)
            root.transform.SetParent(parent, true);

        var builder = root.AddComponent<GridWallBuilder>();
        builder.Build(gridWidth, gridHeight, cellSize, roomId, prefabService, blocked, cellOriginOffset,
            exits, opaqueWalls, includeWantedPosters, elevations);
        // Waits for the wanted-poster image loads; this is already complete when there are no
        // posters.
        await builder.decorationsReady;
        return builder;
    }
}
