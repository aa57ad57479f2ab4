/*
 * Builds, shows and tears down one grid room at a time. Loading fills a GridLogic from the room
 * data, optionally overlays saved object states, reopens secret exits that were already revealed,
 * binds the room-object spawner and publishes the room through the communicator. BuildFloorAsync
 * then builds floor tiles, walls, wall supports, hidden-exit covers, exit glimpses and room
 * presentation under the current room container. It stops if that container is destroyed during an
 * await. A persistent GridRoot holds a Players container that survives room changes, while the
 * room container is replaced per room. When a hidden object is revealed, the floor or walls change
 * in place.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syretec;
using Syretec.Dungeon;

// ═══════════════════════════════════════════════════════════════════════════
//  GridManager — Main Orchestrator for GridSpatial Prototype
// ═══════════════════════════════════════════════════════════════════════════
// Owns the room lifecycle:
//   1. Load RoomData (JSON)
//   2. Initialize client-side GridLogic
//   3. Publish room data to Firebase via IGridCommunicator
//   4. Spawn player and object GameObjects from logic state

/// <summary>
/// Top-level orchestrator for the grid prototype.
/// </summary>
public class GridManager : MonoBehaviour
{
    /// <summary>
    /// Set by LoadRoomFromData and cleared by LoadRoomFromDataLocal, so the hidden-exit path checks
    /// it for null before sending blocked cells.
    /// </summary>
    private IGridCommunicator gridCommunicator;
    
    // ═══════════ STATE ═══════════
    private GridLogic gridLogic;
    private RoomData roomData;
    private GridWorldLayout worldLayout;
    /// <summary>
    /// When this holds a valid scene at the moment GridRoot is first created, the root is moved
    /// into that scene; otherwise it stays in whatever scene Unity put it in.
    /// </summary>
    private Scene? targetScene;

    // ═══════════ HIERARCHY ═══════════
    private GameObject gridRoot;
    private GameObject roomContainer;      // Current room (destroyed on transition)
    private GameObject playersContainer;   // Persistent across rooms
    /// <summary>
    /// Both builders are assigned only by BuildFloorAsync and dropped on despawn or detach, so
    /// reveal handling that finds them null skips the visual rebuild.
    /// </summary>
    private GridFloorTileBuilder floorBuilder;
    private GridWallBuilder wallBuilder;

    // ═══════════ PUBLIC ACCESS ═══════════
    public GridLogic Logic => gridLogic;
    public RoomData CurrentRoom => roomData;
    public GridWorldLayout WorldLayout => worldLayout;
    public GameObject CurrentRoomContainer => roomContainer;
    public GridFloorTileBuilder FloorTiles => floorBuilder;

    /// <summary>
    /// Created on first use under GridRoot, so destroying GridRoot also destroys it; DespawnAll
    /// only has to drop the reference.
    /// </summary>
    private RoomDarknessController roomDarkness;

    public GridWallBuilder WallBuilder => wallBuilder;
    public GameObject HiddenWallsRoot => wallBuilder != null ? wallBuilder.HiddenWallsRoot : null;

    public RoomDarknessController RoomDarkness
    {
        get
        {
            // Runs first so the controller has a parent even when no scene or room was set up yet.
            EnsureGridRoot();

            if (roomDarkness == null)
                roomDarkness = RoomDarknessController.Create(gridRoot.transform);
            return roomDarkness;
        }
    }

    /// <summary>
    /// Takes the world centres of the first and last cells and widens them by half a cell on every
    /// side. For example, a 4x3 grid with cell size 2 widens the centres of (0,0) and (3,2) by 1,
    /// covering all twelve cells. World z becomes the rect's y. Without logic it falls back to a
    /// single cell.
    /// </summary>
    public Rect ComputeRoomWorldRect()
    {
        int width = gridLogic != null ? gridLogic.Width : 1;
        int height = gridLogic != null ? gridLogic.Height : 1;
        float cs = worldLayout != null ? worldLayout.CellSize : 1f;
        float half = cs * 0.5f;
        Vector3 min = Coordinates.GridToWorld(0, 0);
        Vector3 max = Coordinates.GridToWorld(width - 1, height - 1);
        return Rect.MinMaxRect(min.x - half, min.z - half, max.x + half, max.z + half);
    }

    /// <summary>
    /// Reads the bounds from the current logic, so call it after a room is loaded for the rect to
    /// match that room.
    /// </summary>
    public void SnapDarknessToCurrentRoom() => RoomDarkness.SetBounds(ComputeRoomWorldRect());

    // ═══════════ SUB-SYSTEMS ═══════════

    private GridCoordinateConverter coordinates;
    /// <summary>
    /// Created once with whatever layout exists at first access, possibly null; FindWorldLayout and
    /// the room loaders update its layout and elevations afterwards instead of replacing it.
    /// </summary>
    public GridCoordinateConverter Coordinates =>
        coordinates ??= new GridCoordinateConverter(worldLayout);

    private GridCharacterVisualManager characterVisuals;
    /// <summary>
    /// The lambdas read the containers at call time, so the visual manager keeps working after the
    /// room container is replaced or cleared.
    /// </summary>
    public GridCharacterVisualManager CharacterVisuals =>
        characterVisuals ??= new GridCharacterVisualManager(
            Coordinates,
            () => playersContainer != null ? playersContainer.transform : null,
            () => roomContainer != null ? roomContainer.transform : null);

    private GridDialogueOcclusionFader occlusionFader;
    public GridDialogueOcclusionFader OcclusionFader =>
        occlusionFader ??= new GridDialogueOcclusionFader(this);

    // ═══════════ ROOM OBJECTS ═══════════
    private GridRoomObjectSpawner roomObjects;
    /// <summary>
    /// Because the spawner is built only once, the reveal handler is subscribed exactly once.
    /// </summary>
    public GridRoomObjectSpawner RoomObjects =>
        roomObjects ??= CreateRoomObjectSpawner();

    private GridRoomObjectSpawner CreateRoomObjectSpawner()
    {
        GridRoomObjectSpawner spawner = new GridRoomObjectSpawner(
            Coordinates,
            CharacterVisuals,
            () => roomContainer != null ? roomContainer.transform : null);
        spawner.OnHiddenObjectRevealed += HandleHiddenObjectRevealed;
        return spawner;
    }

    /// <summary>
    /// Two kinds of reveal are handled. A hole drops its whole footprint out of the floor. A hidden
    /// authored exit has its footprint unblocked and is then finished asynchronously. Any other
    /// object, or an exit whose unblock reports false, changes nothing here.
    /// </summary>
    private void HandleHiddenObjectRevealed(string objectId)
    {
        if (gridLogic != null && gridLogic.TryGetObject(objectId, out RoomObjectState reveal)
            && GridHoles.IsHole(reveal.Type))
        {
            floorBuilder?.RemoveCells(GridLogic.ExpandMultiCellPositions(reveal.Pos, reveal.Size),
                worldLayout != null ? worldLayout.CellSize : 1f,
                worldLayout != null ? worldLayout.CellOriginOffset : Vector2Int.zero,
                GridHoleFloor.DropAway);
            return;
        }

        if (!GridHiddenExitOpener.IsHiddenAuthoredExit(roomData, objectId))
            return;

        var exitObject = roomData.GetObject(objectId);
        if (!GridHiddenExitOpener.UnblockExitFootprint(roomData, gridLogic, exitObject))
            return;

        Debug.Log($"[GridManager] Secret passage entrance '{objectId}' opened");
        // Fire-and-forget: the handler returns at once, and the task itself catches failures from
        // the blocked-cell update.
        _ = FinishHiddenExitOpenAsync(exitObject);
    }

    /// <summary>
    /// Plays the reveal sound, then sends the new blocked set. A failed send is only logged, so the
    /// visuals still open locally.
    /// </summary>
    private async Task FinishHiddenExitOpenAsync(RoomObject exitObject)
    {
        SoundEffectManager.Instance?.PlaySound(
            SoundEffectDungeon.UI_PerceptionReveal.ToSoundEffectKey(), 0.85f, 1f);

        try
        {
            if (gridCommunicator != null && roomData?.grid?.blocked != null)
                await gridCommunicator.UpdateBlockedCells(roomData.grid.blocked);
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
        }

        // Checked after the await, so the visuals are skipped if the room data was cleared while
        // the update was in flight.
        if (roomData == null)
            return;

        BuildRevealedExitGround(exitObject);
        FadeOutHiddenExitCover(exitObject.id);
    }

    /// <summary>
    /// Lays floor tiles over the opened footprint, then rebuilds the exit glimpses with the updated
    /// blocked cells so the newly opened exit is drawn as open.
    /// </summary>
    private void BuildRevealedExitGround(RoomObject exitObject)
    {
        if (roomData == null || floorBuilder == null)
            return;

        float cellSize = worldLayout != null ? worldLayout.CellSize : 1f;
        Vector2Int cellOriginOffset = worldLayout != null
            ? worldLayout.CellOriginOffset
            : Vector2Int.zero;
        GridPrefabService prefabService = GridPrefabService.Instance;

        floorBuilder.BuildCells(
            GridLogic.ExpandMultiCellPositions(exitObject.pos, exitObject.size),
            cellSize,
            roomData.roomId,
            prefabService,
            cellOriginOffset);

        // Any previously visible exit keeps its corridor glimpse; redraw clears the plugged preview.
        Transform containerTransform = roomContainer != null ? roomContainer.transform : null;
        if (containerTransform == null)
            return;

        // Any existing child named ExitGlimpses is destroyed before the builder runs again, so
        // glimpses are not built twice.
        Transform oldGlimpses = containerTransform.Find("ExitGlimpses");
        if (oldGlimpses != null)
            Destroy(oldGlimpses.gameObject);

        Vector3 origin = worldLayout != null
            ? worldLayout.transform.position
            : Vector3.zero;

        GridExitGlimpseBuilder.Build(
            containerTransform,
            origin,
            roomData.roomId,
            prefabService,
            roomData.grid.width,
            roomData.grid.height,
            cellSize,
            gridLogic?.BlockedCells,
            RoomObjectStateFactory.CollectVisibleExitCells(roomData, gridLogic),
            cellOriginOffset);
    }

    private void FadeOutHiddenExitCover(string objectId)
    {
        if (wallBuilder == null)
            return;

        // Only covers the wall builder can detach are handled; a false result leaves the walls
        // untouched.
        if (!wallBuilder.TryDetachHiddenExitCover(objectId, out List<GameObject> roots))
            return;

        foreach (GameObject root in roots)
        {
            if (root == null)
                continue;

            // Visible covers fade out and are destroyed in the callback, which checks for null in
            // case something else destroyed the root during the fade. Inactive covers are
            // destroyed at once.
            if (root.activeInHierarchy)
                RoomFadeUtility.FadeOut(root, 0.45f, () =>
                {
                    if (root != null)
                        Destroy(root);
                });
            else
                Destroy(root);
        }
    }

    // ═══════════ ROOM OBJECT LOOKUP ═══════════

    /// <summary>Returns the authored RoomObject by id, or null if no match.</summary>
    public RoomObject FindRoomObjectById(string objectId)
    {
        // Linear scan that returns the first object whose id matches, or null when the room or its
        // object list is absent.
        if (roomData?.objects == null) return null;
        foreach (var obj in roomData.objects)
            if (obj.id == objectId) return obj;
        return null;
    }

    // ═══════════ PUBLIC API ═══════════

    /// <summary>
    /// Load a room from its authored JSON and prepare for gameplay.
    /// </summary>
    public async Task LoadRoom(string roomId, IGridCommunicator communicator)
    {
        RoomData data = RoomDataLoader.LoadRoomData(roomId);
        if (data == null)
        {
            Debug.LogError($"[GridManager] Failed to load room data for '{roomId}'");
            return;
        }
        // Passes no saved states, so every object starts in its authored state.
        await LoadRoomFromData(data, communicator, null);
    }

    /// <summary>
    /// Initialize a room from already-loaded data and publish it to Firebase.
    /// Saved object states, when given, replace the authored ones.
    /// </summary>
    public async Task LoadRoomFromData(RoomData data, IGridCommunicator communicator,
        IReadOnlyDictionary<string, RoomObjectState> savedStates = null)
    {
        // The fields are assigned before validation, so later reads of roomData see this room even
        // while it is being checked.
        gridCommunicator = communicator;
        roomData = data;

        RoomDataValidator.ValidateRoomDataSchema(data);

        // ── Client-side grid logic ──
        gridLogic = new GridLogic(
            roomData.grid.width,
            roomData.grid.height,
            roomData.grid.blocked,
            roomData.grid.invisible,
            roomData.grid.elevation);
        // Gives the shared coordinate converter this room's elevations so grid-to-world
        // conversions follow the new heights.
        Coordinates.Elevations = gridLogic.Elevations;

        // Add all objects to grid logic
        var allStates = RoomObjectStateFactory.BuildAllRoomObjectStates(roomData);
        foreach (var state in allStates.Values)
            gridLogic.SetObject(state);

        // Runs after the authored states are in place, so saved entries override them.
        if (savedStates != null)
            ApplySavedRoomObjectStates(savedStates);

        // Runs after the saved states so that exits recorded as revealed in the save are unblocked
        // again before publishing.
        List<string> reopenedExits = GridHiddenExitOpener.UnblockRevealedHiddenExits(roomData, gridLogic);
        if (reopenedExits.Count > 0)
            Debug.Log($"[GridManager] Reopened previously revealed secret entrance(s): {string.Join(", ", reopenedExits)}");

        // ── Publish to Firebase ──
        RoomObjects.Bind(gridLogic, gridCommunicator, roomData);
        // Built from the logic rather than from the authored list, so the published objects
        // include restored states and removals.
        var firebaseObjects = RoomObjectStateFactory.BuildFirebaseObjectsFromLogic(gridLogic);
        await gridCommunicator.InitializeGrid(
            roomData.roomId,
            roomData.grid.width,
            roomData.grid.height,
            roomData.grid.blocked,
            roomData.grid.invisible,
            GridElevation.ToCells(gridLogic.Elevations),
            firebaseObjects);

        Debug.Log($"[GridManager] Room '{roomData.roomId}' loaded: " +
                  $"{roomData.grid.width}x{roomData.grid.height}, " +
                  $"{firebaseObjects.Count} objects published " +
                  $"({gridLogic.AllObjects.Count} local" +
                  (savedStates != null ? $", {savedStates.Count} restored from save" : "") +
                  ")");
    }

    /// <summary>
    /// Replace the authored object states with saved ones; objects missing from the save are removed.
    /// </summary>
    private void ApplySavedRoomObjectStates(IReadOnlyDictionary<string, RoomObjectState> savedStates)
    {
        // Missing ids are collected first and removed after the loop over AllObjects. For example,
        // with authored {a,b,c} and saved {a,c,d}, b is removed and a, c and d are set from the
        // save.
        var missing = new List<string>();
        foreach (KeyValuePair<string, RoomObjectState> pair in gridLogic.AllObjects)
        {
            if (!savedStates.ContainsKey(pair.Key))
                missing.Add(pair.Key);
        }

        foreach (string objectId in missing)
            gridLogic.RemoveObject(objectId);

        foreach (KeyValuePair<string, RoomObjectState> pair in savedStates)
            gridLogic.SetObject(pair.Value);
    }

    /// <summary>
    /// Initialize from local data without requiring a communicator yet.
    /// Call LoadRoomFromData() later with a real communicator for multiplayer.
    /// </summary>
    public void LoadRoomFromDataLocal(RoomData data)
    {
        // Local-only path: only authored states are used, with no saved states, no secret-exit
        // reopening and no publishing. The spawner is bound with a null communicator.
        gridCommunicator = null;
        roomData = data;
        RoomDataValidator.ValidateRoomDataSchema(data);
        RebuildGridLogic();
        RoomObjects.Bind(gridLogic, null, roomData);
    }

    /// <summary>
    /// (Re)build the client-side grid logic from current roomData.
    /// </summary>
    public void RebuildGridLogic()
    {
        // With no room data, the existing logic is kept as it is.
        if (roomData == null) return;

        gridLogic = new GridLogic(
            roomData.grid.width,
            roomData.grid.height,
            roomData.grid.blocked,
            roomData.grid.invisible,
            roomData.grid.elevation);
        Coordinates.Elevations = gridLogic.Elevations;

        var allStates = RoomObjectStateFactory.BuildAllRoomObjectStates(roomData);
        foreach (var state in allStates.Values)
            gridLogic.SetObject(state);

        Debug.Log($"[GridManager] Grid logic rebuilt: {roomData.grid.width}x{roomData.grid.height}");
    }

    // ═══════════ LIFECYCLE ═══════════

    /// <summary>Set the target scene for spawned objects. Call before loading rooms in additive mode.</summary>
    public void SetTargetScene(Scene? scene)
    {
        // If GridRoot already exists, the new scene is stored but the root is not moved. A fresh
        // room container is created on every call.
        targetScene = scene;
        EnsureGridRoot();
        CreateRoomContainer();
    }

    private void EnsureGridRoot()
    {
        if (gridRoot != null)
            return;

        // Create hierarchy roots
        gridRoot = new GameObject("GridRoot");
        if (targetScene.HasValue && targetScene.Value.IsValid())
            SceneManager.MoveGameObjectToScene(gridRoot, targetScene.Value);

        playersContainer = new GameObject("Players");
        // Passing false keeps the container's local transform at its defaults under GridRoot.
        playersContainer.transform.SetParent(gridRoot.transform, false);
    }

    /// <summary>Create a new room container under the grid root.</summary>
    public void CreateRoomContainer(string label = null)
    {
        EnsureGridRoot();

        // For example, label "A1" gives "Room_A1", and a null or empty label gives
        // "RoomContainer". Each call replaces the roomContainer reference.
        string name = string.IsNullOrEmpty(label) ? "RoomContainer" : $"Room_{label}";
        roomContainer = new GameObject(name);
        roomContainer.transform.SetParent(gridRoot.transform, false);
    }

    /// <summary>Locate the GridWorldLayout in the currently loaded scene(s).</summary>
    public void FindWorldLayout()
    {
        // Takes the first layout found across all loaded scenes.
        worldLayout = FindFirstObjectByType<GridWorldLayout>();
        if (worldLayout == null)
        {
            Debug.LogWarning("[GridManager] No GridWorldLayout found in loaded scene. " +
                             "Spawning will use default origin.");
        }
        else
        {
            DiscardEditorPreview(worldLayout);
        }

        // Updated even when no layout was found, so the converter falls back to its own
        // null-layout behaviour and does not keep a layout from an earlier scene.
        Coordinates.WorldLayout = worldLayout;
    }

    /// <summary>
    /// A room preview accidentally saved into the environment scene would later double up
    /// with the runtime build; drop it before the scene can be serialized again.
    /// </summary>
    private static void DiscardEditorPreview(GridWorldLayout layout)
    {
        var builder = layout.GetComponent<ModularGridBuilder>();
        Transform preview = builder != null ? builder.PreviewContainer : null;
        if (preview == null)
            return;

        Debug.LogWarning("[GridManager] The environment scene was saved with an edit-mode room preview built; discarding it. Clear Grid before saving the scene.");
        // Deactivated first because Destroy only takes effect at the end of the frame; this hides
        // the preview at once.
        preview.gameObject.SetActive(false);
        Destroy(preview.gameObject);
    }

    // ═══════════ MODULAR BUILDER PATH ═══════════

    /// <summary>
    /// Build a floor using discrete 1x1 tile GameObjects instead of combined meshes,
    /// then the walls, hidden exit covers, exit glimpses and room presentation.
    /// </summary>
    public async Task BuildFloorAsync()
    {
        if (roomData == null)
            return;

        Vector3 origin = worldLayout != null ? worldLayout.transform.position : Vector3.zero;
        float cellSize = worldLayout != null ? worldLayout.CellSize : 1f;
        Vector2Int cellOriginOffset = worldLayout != null
            ? worldLayout.CellOriginOffset
            : Vector2Int.zero;

        Transform containerTransform = roomContainer != null ? roomContainer.transform : null;

        // Sets captured up front from the logic. Later awaits use these snapshots, not any logic
        // replaced in the meantime.
        var blocked = gridLogic?.BlockedCells;
        var invisible = gridLogic?.InvisibleCells;
        // Open holes get no floor tiles, in addition to invisible cells.
        HashSet<(int, int)> openHoles = GridHoles.OpenCells(gridLogic);
        // When there are no open holes, the logic's invisible set is reused directly. Otherwise a
        // new union is built so the logic's own set is not changed. For example, holes {(2,2)}
        // plus invisible {(0,0)} gives {(2,2),(0,0)}.
        HashSet<(int, int)> noFloor = invisible;
        if (openHoles.Count > 0)
        {
            noFloor = new HashSet<(int, int)>(openHoles);
            if (invisible != null)
                noFloor.UnionWith(invisible);
        }
        HashSet<(int, int)> visibleExitCells = RoomObjectStateFactory.CollectVisibleExitCells(roomData, gridLogic);
        Dictionary<string, List<(int, int)>> hiddenExitFootprints =
            RoomObjectStateFactory.CollectHiddenExitFootprints(roomData, gridLogic);
        HashSet<(int, int)> allExitCells = RoomObjectStateFactory.CollectExitCells(roomData);
        // Hidden exit footprints are taken out of a copy of the blocked set, so no regular walls
        // are built there; BuildHiddenExitCovers fills those cells instead.
        HashSet<(int, int)> wallBlocked = blocked;
        if (blocked != null && hiddenExitFootprints.Count > 0)
        {
            wallBlocked = new HashSet<(int, int)>(blocked);
            foreach (List<(int, int)> footprint in hiddenExitFootprints.Values)
            {
                foreach ((int x, int z) in footprint)
                    wallBlocked.Remove((x, z));
            }
        }

        GridPrefabService prefabService = GridPrefabService.Instance;
        // Captured before the first await so that each RoomContainerLost check can tell "never had
        // a container" apart from "container destroyed mid-build".
        bool hadContainer = containerTransform != null;
        await prefabService.PreloadModularTilesAsync();
        if (RoomContainerLost(hadContainer, containerTransform))
            return;

        floorBuilder = await GridFloorTileBuilder.CreateAndBuildAsync(
            roomData.grid.width,
            roomData.grid.height,
            cellSize,
            containerTransform,
            origin,
            roomData.roomId,
            prefabService,
            blocked,
            noFloor,
            cellOriginOffset,
            gridLogic?.Elevations);
        if (RoomContainerLost(hadContainer, containerTransform))
            return;

        wallBuilder = await GridWallBuilder.CreateAndBuildAsync(
            roomData.grid.width,
            roomData.grid.height,
            cellSize,
            containerTransform,
            origin,
            roomData.roomId,
            prefabService,
            wallBlocked,
            cellOriginOffset,
            allExitCells,
            roomData.opaqueWalls,
            GameManager.SelectedGamePackId == "LionsLabyrinth",
            gridLogic?.Elevations);
        if (RoomContainerLost(hadContainer, containerTransform))
            return;

        // Support cells come from the full blocked set, including the outer band, not from
        // wallBlocked.
        var perimeterWalls = GridWallAutotile.BuildGameWallSegments(
            roomData.grid.width,
            roomData.grid.height,
            blocked,
            allExitCells,
            roomData.opaqueWalls);
        perimeterWalls.AddRange(GridWallAutotile.BuildGameOuterBandSegments(
            roomData.grid.width,
            roomData.grid.height,
            blocked,
            allExitCells));
        floorBuilder?.BuildWallSupports(
            PapercraftWallLayout.SupportCells(perimeterWalls),
            cellSize,
            roomData.roomId,
            prefabService,
            cellOriginOffset);

        // Covers are built only when walls were built and the room has hidden exits that are still
        // closed.
        if (wallBuilder != null && hiddenExitFootprints.Count > 0)
        {
            wallBuilder.BuildHiddenExitCovers(
                roomData.grid.width,
                roomData.grid.height,
                cellSize,
                prefabService,
                blocked,
                allExitCells,
                hiddenExitFootprints,
                cellOriginOffset);
        }

        GridExitGlimpseBuilder.Build(
            containerTransform,
            origin,
            roomData.roomId,
            prefabService,
            roomData.grid.width,
            roomData.grid.height,
            cellSize,
            blocked,
            visibleExitCells,
            cellOriginOffset);

        // Without a layout, the room is centred on the origin fallback.
        var gridCenter = worldLayout != null
            ? worldLayout.GridCenter(roomData.grid.width, roomData.grid.height)
            : origin;
        PapercraftRoomPresentation.Build(
            worldLayout,
            containerTransform,
            gridCenter,
            null,
            null);

        if (floorBuilder != null)
        {
            Debug.Log($"[GridManager] Modular floor built: {roomData.grid.width}x{roomData.grid.height}");
        }
    }

    // ═══════════ CLEANUP ═══════════

    /// <summary>
    /// True when the room container existed when the build began and has since been destroyed —
    /// the run ended mid-build. Callers stop: the remaining assets would build into no room.
    /// </summary>
    internal static bool RoomContainerLost(bool hadContainer, Transform container)
    {
        // Returns false when the build started without a container. Otherwise it relies on Unity's
        // null check, which also reports a destroyed container as null.
        if (!hadContainer || container != null)
            return false;

        Debug.Log("[GridManager] Room container destroyed while the floor was building; build abandoned");
        return true;
    }

    /// <summary>Destroy all room objects and the room container.</summary>
    public void DespawnRoomObjects()
    {
        // The builder references are cleared so later reveal handling skips visuals. Room objects
        // and room-scoped visuals are cleared before the container is destroyed.
        floorBuilder = null;
        wallBuilder = null;
        RoomObjects.Clear();
        CharacterVisuals.ClearRoomScoped();
        if (roomContainer != null)
        {
            Destroy(roomContainer);
            roomContainer = null;
        }
        Debug.Log("[GridManager] Room objects despawned");
    }

    /// <summary>
    /// Release the room container to the caller without destroying it.
    /// </summary>
    public GameObject DetachRoomContainer()
    {
        // Same cleanup as DespawnRoomObjects except that the container survives. The caller
        // becomes responsible for destroying it.
        GameObject detached = roomContainer;
        roomContainer = null;
        floorBuilder = null;
        wallBuilder = null;
        RoomObjects.Clear();
        CharacterVisuals.ClearRoomScoped();
        return detached;
    }

    /// <summary>Destroy all spawned GameObjects and internal state. Call on full exit.</summary>
    public void DespawnAll()
    {
        // Clears the room first, then players, then the containers. The darkness reference is
        // dropped because it was destroyed with GridRoot, so the getter builds a new one next
        // time.
        DespawnRoomObjects();
        CharacterVisuals.DespawnPlayers();

        if (playersContainer != null)
        {
            Destroy(playersContainer);
            playersContainer = null;
        }
        if (gridRoot != null)
        {
            Destroy(gridRoot);
            gridRoot = null;
        }

        roomDarkness = null;
        Debug.Log("[GridManager] All spawned objects despawned");
    }
}
