using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Syretec.Dungeon;
using Syretec.Labyrinth;
using Syretec;

/// <summary>
/// Manages room-to-room transitions in the grid exploration system.
/// Orchestrates: overlap reveal → camera pan → player walk → fade-out old → fade-in unveiled hidden walls → destroy old.
/// </summary>
public class GridRoomTransitionManager
{
    /// <summary>
    /// Upper bound on the entry walk's tween; WalkPlayersToTargets waits at most PlayerWalkTimeout
    /// before snapping.
    /// </summary>
    private const float PlayerWalkDuration = 1.5f;
    /// <summary>
    /// Must stay above PlayerWalkDuration, or every walk would end in a force-snap before its tween
    /// finishes.
    /// </summary>
    private const float PlayerWalkTimeout = 3f;
    private const float HiddenWallFadeDuration = 0.3f;
    /// <summary>
    /// The veil grows to the union of both rooms quickly and shrinks back to the new room more
    /// slowly once control returns.
    /// </summary>
    private const float DarknessExpandDuration = 0.4f;
    private const float DarknessShrinkDuration = 0.8f;

    // Pulls wall arcs off the threshold edge (see LedgeAcross).
    private const float ThresholdMarginCells = 0.35f;

    private readonly IGridGameContext game;
    private readonly GridManager gridManager;
    private readonly GridPlayerController playerController;
    private readonly GridCameraController cameraController;
    private readonly IGridCommunicator gridCommunicator;

    public GridRoomTransitionManager(
        IGridGameContext game,
        GridManager gridManager,
        GridPlayerController playerController,
        GridCameraController cameraController,
        IGridCommunicator gridCommunicator)
    {
        this.game = game;
        this.gridManager = gridManager;
        this.playerController = playerController;
        this.cameraController = cameraController;
        this.gridCommunicator = gridCommunicator;
    }

    /// <summary>
    /// Full 8-step transition coroutine.
    /// 1) Reveal the exit's hidden modules (opposite wall stays held back for the seam)
    /// 2) Fade hidden walls in
    /// 3) Pan camera and walk players toward the exit at the same time
    /// 4) Snapshot room + build the next section
    /// 5) Fade old room out + dim room under seam
    /// 6) Garrison players on the new room's entrance spawners
    /// 7) Fade new room in + carry-over walls on top
    /// 8) Rebind player controller + destroy old room + fade fog in
    /// </summary>
    /// <param name="onRoomBound">Invoked once the player controller is rebound to the new room, before the first player input can be processed. Hook for UI that samples room state on exit.</param>
    public IEnumerator TransitionToAdjacentRoom(
        string targetSectionId,
        Direction exitDirection,
        Action onMovementStopped,
        Action onRoomBound)
    {
        var dlcGM = game.DlcGameManager;
        // Without a game manager there is nothing to generate or snapshot, so movement is never
        // paused either.
        if (dlcGM == null) yield break;

        var fromSectionId = dlcGM.CurrentSectionId;

        // --- Pause player movement ---
        if (playerController != null)
            playerController.MovementPaused = true;

        // Preflight: generate (or fail) BEFORE we reveal any hidden walls or start any
        // transition state. An opening revealed here is a permanent hole once the room
        // snapshot is saved, so never do that for an exit the party can't take.
        var preflightResult = dlcGM.GetOrGenerateRoom(targetSectionId);
        // On failure the only state changed so far is the movement pause, which is undone here.
        if (preflightResult == null)
        {
            Debug.LogError($"[GridRoomTransition] Failed to generate room for {targetSectionId}");
            if (playerController != null)
                playerController.MovementPaused = false;
            yield break;
        }
        // The party enters the new room through the side opposite the exit, e.g. exiting East
        // spawns on the "West" group.
        var entryGroup = DirectionHelper.Opposite(exitDirection).ToString();

        // --- Step 1: Reveal modules facing the EXIT side. The opposite wall is held back
        // (step 2 hold-back) and carried over intact into the new room at the seam. ---
        var outgoingWalls = gridManager != null ? gridManager.WallBuilder : null;

        if (outgoingWalls != null)
            outgoingWalls.ShowHiddenModulesExcept(exitDirection);

        // Fade the new section's outer walls in over the black backdrop. Tween them only -
        // activating first would snap them to full alpha for a frame.
        FadeInHiddenWalls();

        // --- Capture the old room's world rect BEFORE we touch anything, so the post-load
        // tween can compute the union (old_rect ∪ new_rect) and dissolve the boundary in one
        // smooth motion instead of a pop. ---
        var oldDarknessRect = gridManager != null ? gridManager.ComputeRoomWorldRect() : default;

        // --- Step 3: Compute room offset + start camera pan ---
        var roomOffset = ComputeRoomOffset(exitDirection);
        // The pan runs while the old room is saved and the new one loads, so loading time is
        // hidden under camera motion.
        StartCameraPan(roomOffset);

        // --- Step 4: Save current room state + clear old room ---
        SaveCurrentRoomState(dlcGM);
        // Notify the caller that per-frame room state can no longer be sampled — the grid
        // entities and logic are about to be replaced. Must run BEFORE we detach the old
        // container so anything that still queries actor sprites against the live grid
        // bails out instead of operating on destroyed Components.
        onMovementStopped?.Invoke();
        // The old container is taken out of the grid manager but kept alive until the new room is
        // fully in and the walk is over.
        GameObject oldRoomContainer = gridManager != null ? gridManager.DetachRoomContainer() : null;
        // Drop the player-controller's reference to the room's GridEntity Components
        // and grid state BEFORE we destroy the container.
        playerController?.UnbindRoom();

        // --- Steps 5 + 6: Load new room, anchor it in world space, build its floor and
        // pre-instantiate sprite/visual prefabs while its container is still hidden ---
        yield return LoadNewRoom(dlcGM, targetSectionId, preflightResult.RoomData, entryGroup, roomOffset, fromSectionId);

        // --- Darkness expand: dissolve the boundary between rooms by tweening the veil
        // over the union of the old and new room rects. It shrinks back to the new room
        // once the player has control again.
        var newDarknessRect = gridManager.ComputeRoomWorldRect();
        // The old rect is captured before the load so both rects are still known here; the union
        // covers the seam between rooms.
        gridManager.RoomDarkness.TweenBounds(
            RoomDarknessController.Union(oldDarknessRect, newDarknessRect),
            DarknessExpandDuration);
        // --- Hold the target side's shared wall back, then show the remaining hidden walls.
        // The shared wall belongs to the NEXT section, so the OLD one comes down wherever the
        // target room builds a wall on the same cell. ---
        var heldBackWalls = HoldBackSharedWall(outgoingWalls, exitDirection);
        var hiddenWalls = gridManager != null ? gridManager.HiddenWallsRoot : null;
        if (hiddenWalls != null)
            hiddenWalls.SetActive(true);

        // --- Fade the new room in ---
        var newRoomContainer = gridManager != null ? gridManager.CurrentRoomContainer : null;
        // Kept so the coroutine can wait on this tween below; null when there is no container,
        // which skips the wait.
        var newRoomFadeIn = newRoomContainer != null ? RoomFadeUtility.FadeIn(newRoomContainer, 0.45f) : null;

        // --- Step 7: Initialize camera on new room ---
        InitializeCameraForNewRoom();
        // transitionPositions and playerWalkTargets come from one assignment, so the rebind and
        // the walk agree on each entity's cell.
        var (transitionPositions, playerWalkTargets) = MatchPlayersToSpawnPoints(
            preflightResult.RoomData,
            entryGroup);

        // --- Walk the players into the new room while everything else resolves ---
        yield return WalkPlayersToTargets(
            playerWalkTargets,
            DirectionHelper.Opposite(exitDirection));
        // The new room has to be fully resolved before the player gets input back; walking speed
        // is no reason to hand control over on an unfinished room.
        while (newRoomFadeIn != null && newRoomFadeIn.IsActive() && !newRoomFadeIn.IsComplete())
            yield return null;

        // --- Destroy old room ---
        if (oldRoomContainer != null)
        {
            // The destroy runs in the fade callback; the null check covers a container already
            // destroyed elsewhere during the fade.
            RoomFadeUtility.FadeOut(oldRoomContainer, 0.45f, () =>
            {
                if (oldRoomContainer != null)
                    GameObject.Destroy(oldRoomContainer);
            });
        }
        // --- Carry-over walls now paint over the dimmed new room ---
        foreach (var piece in heldBackWalls)
        {
            // Carried-over walls fade in over the new room.
            if (piece.Instance != null)
                RoomFadeUtility.FadeIn(piece.Instance, 0.45f);
        }

        // --- Rebind player controller to new room BEFORE onRoomBound fires, so anything
        // judged on the entry sides sees the positions the party actually spawned into
        // (transitionPositions above is the same value the rebind receives) - the UI
        // updates before the player gets input back. ---
        RebindPlayerController(transitionPositions);
        onRoomBound?.Invoke();

        // --- Resume ---
        if (playerController != null)
            playerController.MovementPaused = false;
        // Runs after the party has control again, so the hidden walls fade out while the player
        // can already move.
        FadeOutHiddenWalls();

        // Shrinks the veil from the union back to the new room's own rect.
        gridManager.RoomDarkness.TweenBounds(newDarknessRect, DarknessShrinkDuration);

        Debug.Log($"[GridRoomTransition] Transitioned to {targetSectionId} via {exitDirection}");
    }

    private List<GridWallBuilder.Piece> HoldBackSharedWall(GridWallBuilder outgoingWalls, Direction exitDirection)
    {
        var newWalls = gridManager != null ? gridManager.WallBuilder : null;
        // An empty list rather than null, so the caller's foreach over held-back walls always runs
        // safely.
        if (newWalls == null) return new List<GridWallBuilder.Piece>();

        // The new room's wall on the entry side is not revealed, so the seam shows only the
        // carried-over wall.
        newWalls.ShowHiddenModulesExcept(DirectionHelper.Opposite(exitDirection));

        if (outgoingWalls == null) return new List<GridWallBuilder.Piece>();

        // The incoming section has been rebound, so an old piece at map cell O now sits at
        // O - roomCellOffset in the new local grid. Anything the target room builds on the
        // same opening yields - its wall is the NEXT section's.
        var pending = GridWallTransitionOwnership.HeldBack(
            outgoingWalls.Pieces, newWalls.Pieces, DlcGameManager.GetRoomCellOffset(exitDirection));
        // Held-back pieces stay inactive until the caller fades them in after the new room has
        // resolved.
        foreach (var piece in pending)
            piece.Instance.SetActive(false);
        return pending;
    }

    private void FadeInHiddenWalls()
    {
        var hiddenWalls = gridManager != null ? gridManager.HiddenWallsRoot : null;
        if (hiddenWalls == null) return;
        RoomFadeUtility.FadeIn(hiddenWalls, HiddenWallFadeDuration);
    }

    private void FadeOutHiddenWalls()
    {
        var hiddenWalls = gridManager != null ? gridManager.HiddenWallsRoot : null;
        if (hiddenWalls == null || !hiddenWalls.activeSelf) return;
        RoomFadeUtility.FadeOut(hiddenWalls, HiddenWallFadeDuration, () =>
        {
            if (hiddenWalls != null) hiddenWalls.SetActive(false);
        });
    }

    private Vector3 ComputeRoomOffset(Direction exitDirection)
    {
        // Falls back to a cell size of 1 when no world layout exists.
        var cellSize = (gridManager.WorldLayout != null) ? gridManager.WorldLayout.CellSize : 1f;
        return game.DlcGameManager.GetRoomOffset(exitDirection, cellSize);
    }

    private void StartCameraPan(Vector3 roomOffset)
    {
        if (cameraController == null) return;

        // SetFocusOnMapCenter() points the rig at the grid's local center (not world origin), so
        // to arrive at the new room's center we have to pan to our current target PLUS the
        // offset rather than the offset alone.
        var targetWorldPos = GetCurrentGridCenter() + roomOffset;
        cameraController.PanTo(targetWorldPos);
    }

    private void SaveCurrentRoomState(DlcGameManager dlcGM)
    {
        // The whole room record is snapshotted from the logic's active cells in one call.
        dlcGM.SnapshotCurrentRoomFromGrid(gridManager?.Logic, gridManager?.CurrentRoom?.roomId);
    }

    private IEnumerator LoadNewRoom(DlcGameManager dlcGM, string targetSectionId, RoomData roomData, string entryGroup, Vector3 roomOffset, string fromSectionId)
    {
        // Set before the map data is built, so the published map highlights the target section.
        dlcGM.CurrentSectionId = targetSectionId;

        // Notify frontend of the new active section so the dungeon map highlight
        // tracks grid transitions.
        var mapWire = DungeonMapWireData.BuildForGame(dlcGM);
        if (mapWire != null)
            _ = gridCommunicator.PublishDungeonMap(mapWire);

        // Restore any room-object state previously left in this section (spawners already
        // depleted, etc.) so a return visit doesn't re-spawn collected/destroyed objects.
        var savedObjects = dlcGM.GetSavedRoomObjectStates(targetSectionId);
        var loadTask = gridManager.LoadRoomFromData(roomData, gridCommunicator, savedObjects);

        // Polled per frame because a coroutine cannot await the task directly.
        while (!loadTask.IsCompleted)
            yield return null;

        // A faulted load is rethrown here so the coroutine stops before the room is anchored or
        // built.
        if (loadTask.IsFaulted)
            throw new InvalidOperationException(
                $"Loading '{roomData?.roomId}' faulted", loadTask.Exception);

        // Hidden exits leading back to the section the party came from are opened, so the way back
        // is visible on arrival.
        foreach (var exitId in GridHiddenExitOpener.FindHiddenExitsLeadingTo(
                     gridManager.CurrentRoom, gridManager.Logic, fromSectionId))
        {
            var revealTask = gridManager.RoomObjects.RevealHiddenObjectAsync(
                exitId, flourish: false);
            while (!revealTask.IsCompleted)
                yield return null;
        }

        // Anchor the room's WorldLayout at its final offset before the floor and room
        // objects are built, so spawned visuals appear at the new room's world position.
        gridManager.FindWorldLayout();
        if (gridManager.WorldLayout != null)
            gridManager.WorldLayout.transform.position += roomOffset;

        // Build the floor and preload the room's prefabs into the new container while
        // it's still hidden, so its content appears in a single batch.
        gridManager.CreateRoomContainer(targetSectionId);
        var newContainer = gridManager.CurrentRoomContainer;
        // Hidden while floor and prefabs build, so nothing renders half-built.
        newContainer.SetActive(false);

        var floorTask = gridManager.BuildFloorAsync();
        var preloadTask = GridPrefabService.Instance.PreloadRoomAsync(roomData);
        while (!floorTask.IsCompleted || !preloadTask.IsCompleted)
            yield return null;
        if (floorTask.IsFaulted)
            throw new InvalidOperationException(
                $"Building the floor of '{roomData?.roomId}' faulted", floorTask.Exception);

        // Reveal everything that was hidden during creation in one frame - the room pops in
        // complete instead of trickling in over the first frames.
        if (newContainer != null) newContainer.SetActive(true);

        // Spawned after the container is active and prefabs are preloaded.
        gridManager.RoomObjects.SpawnRoomObjects(GridPrefabService.Instance);
    }

    private void InitializeCameraForNewRoom()
    {
        if (cameraController == null) return;
        cameraController.Initialize(gridManager.Logic, gridManager.WorldLayout);
        gridManager.CharacterVisuals.SetCamera(cameraController.Camera);
        CombatFloatingTextManager.Instance?.SetWorldCamera(cameraController.Camera);
        // Focuses on the new grid's center, which the offset layout has already moved into place.
        cameraController.SetFocusOnMapCenter();
    }

    private (Dictionary<string, (int x, int y, string facing)> positions, Dictionary<string, Vector3> walkTargets) MatchPlayersToSpawnPoints(
        RoomData roomData,
        string entryGroup)
    {
        var spawns = GetSpawnPointsForGroup(roomData, entryGroup);
        var positions = new Dictionary<string, (int x, int y, string facing)>();
        var walkTargets = new Dictionary<string, Vector3>();

        var playerWorldPositions = gridManager.CharacterVisuals.GetPlayerVisualWorldPositions();
        var remainingSpawns = new List<SpawnPoint>();
        if (spawns != null)
            remainingSpawns.AddRange(spawns);

        // Players claim spawns before companions, so when spawns run short companions get the
        // fallback cell.
        AssignSpawnsForEntities(game.Players.Keys,    remainingSpawns, playerWorldPositions, positions, walkTargets);
        AssignSpawnsForEntities(game.Companions.Keys, remainingSpawns, playerWorldPositions, positions, walkTargets);

        return (positions, walkTargets);
    }

    private void AssignSpawnsForEntities(
        IEnumerable<string> entityIds,
        List<SpawnPoint> availableSpawns,
        Dictionary<string, Vector3> worldPositions,
        Dictionary<string, (int x, int y, string facing)> positions,
        Dictionary<string, Vector3> walkTargets)
    {
        foreach (var entityId in entityIds)
        {
            // Default cell (5, 5) facing "S" when no spawn remains; it is not checked against the
            // room size.
            int targetX = 5, targetY = 5;
            string facing = "S";

            // Nearest free spawn to the entity's current visual; an entity with no visual position
            // takes the first free spawn.
            if (availableSpawns.Count > 0 && worldPositions.TryGetValue(entityId, out var currentPos))
            {
                int closestIdx = FindNearestSpawnIndex(availableSpawns, currentPos);
                targetX = availableSpawns[closestIdx].x;
                targetY = availableSpawns[closestIdx].y;
                facing = availableSpawns[closestIdx].facing ?? "S";
                // Each spawn is removed once assigned, so no two entities share one.
                availableSpawns.RemoveAt(closestIdx);
            }
            else if (availableSpawns.Count > 0)
            {
                targetX = availableSpawns[0].x;
                targetY = availableSpawns[0].y;
                facing = availableSpawns[0].facing ?? "S";
                availableSpawns.RemoveAt(0);
            }

            positions[entityId] = (targetX, targetY, facing);
            walkTargets[entityId] = gridManager.Coordinates.GridToWorldCharacter(targetX, targetY);
        }
    }

    private int FindNearestSpawnIndex(List<SpawnPoint> spawns, Vector3 playerPos)
    {
        int closestIdx = 0;
        float closestDist = float.MaxValue;
        // Ties keep the earlier index, since only a strictly smaller distance replaces the best.
        for (int i = 0; i < spawns.Count; i++)
        {
            var spawnWorldPos = gridManager.Coordinates.GridToWorldCharacter(spawns[i].x, spawns[i].y);
            float dist = Vector3.Distance(playerPos, spawnWorldPos);
            if (dist < closestDist)
            {
                closestDist = dist;
                closestIdx = i;
            }
        }
        return closestIdx;
    }

    private IEnumerator WalkPlayersToTargets(Dictionary<string, Vector3> walkTargets, Direction entrySide)
    {
        gridManager.CharacterVisuals.AnimatePlayerVisualsTo(
            walkTargets, PlayerWalkDuration, true,
            (from, to) => ThresholdLedge(from, to, entrySide));

        float walkElapsed = 0f;
        // Time.deltaTime is scaled, so the timeout stretches with time scale and never advances at
        // scale 0.
        while (!gridManager.CharacterVisuals.AreAllPlayerVisualsIdle() && walkElapsed < PlayerWalkTimeout)
        {
            walkElapsed += Time.deltaTime;
            yield return null;
        }

        // Only the timed-out case snaps; visuals that finished are already on their targets.
        if (walkElapsed >= PlayerWalkTimeout)
        {
            Debug.LogWarning("[GridRoomTransition] Player walk timed out, force-snapping to targets");
            gridManager.CharacterVisuals.ForceSnapPlayerVisuals(walkTargets, true);
        }
    }

    /// <summary>
    /// Where a walk along this transition's entry wall crosses the room threshold. The
    /// threshold is the entry wall's inner face, half a cell beyond the outermost cell
    /// centers on that side.
    /// </summary>
    private GridStepArc.Ledge? ThresholdLedge(Vector3 from, Vector3 to, Direction entrySide)
    {
        var logic = gridManager.Logic;
        if (logic == null)
            return null;

        var cellSize = gridManager.WorldLayout != null ? gridManager.WorldLayout.CellSize : 1f;
        var coords = gridManager.Coordinates;
        // The threshold is half a cell beyond the outermost cell centre, e.g. cell centre z 4.5
        // with cell size 1 gives an edge at z 5.
        float edge = entrySide switch
        {
            Direction.North => coords.GridToWorld(0, logic.Height - 1).z + cellSize * 0.5f,
            Direction.South => coords.GridToWorld(0, 0).z - cellSize * 0.5f,
            Direction.East => coords.GridToWorld(logic.Width - 1, 0).x + cellSize * 0.5f,
            _ => coords.GridToWorld(0, 0).x - cellSize * 0.5f,
        };
        bool alongZ = entrySide == Direction.North || entrySide == Direction.South;
        return LedgeAcross(from, to, edge, alongZ, cellSize);
    }

    /// <summary>
    /// Pure geometry for <see cref="ThresholdLedge"/> - null where the walk crosses no edge
    /// (same room or same level) or crosses past it.
    /// </summary>
    internal static GridStepArc.Ledge? LedgeAcross(Vector3 from, Vector3 to, float edge, bool alongZ, float cellSize)
    {
        // Height changes up to one stair step (plus 0.01 slack) get no ledge; only a larger drop
        // or climb does.
        if (Mathf.Abs(to.y - from.y) <= GridStepArc.StairHeight * cellSize + 0.01f)
            return null;

        var fromCross = alongZ ? from.z : from.x;
        var toCross = alongZ ? to.z : to.x;
        // Also guards the division below against a zero span.
        if (Mathf.Approximately(fromCross, toCross))
            return null;

        // Fraction of the walk where the edge is crossed, e.g. from 0 to 4 with the edge at 1
        // gives 0.25; outside (0, 1) the edge is not between the ends.
        float xA = (edge - fromCross) / (toCross - fromCross);
        float arcLength = Vector2.Distance(new Vector2(from.x, from.z), new Vector2(to.x, to.z));
        if (xA <= 0f || xA >= 1f || arcLength <= 0f)
            return null;

        // The margin is converted to a fraction of the horizontal walk, e.g. 0.35 cells over a
        // 3.5-cell walk gives 0.1.
        return new GridStepArc.Ledge(xA, ThresholdMarginCells * cellSize / arcLength);
    }

    private void RebindPlayerController(Dictionary<string, (int x, int y, string facing)> positions)
    {
        if (playerController == null) return;
        playerController.RebindToRoom(
            gridManager.Logic, gridManager.CurrentRoom, gridManager, positions);
    }

    private Vector3 GetCurrentGridCenter()
    {
        if (gridManager?.WorldLayout != null && gridManager.Logic != null)
            return gridManager.WorldLayout.GridCenter(gridManager.Logic.Width, gridManager.Logic.Height);
        // Falls back to world origin when there is no layout or logic.
        return Vector3.zero;
    }

    private List<SpawnPoint> GetSpawnPointsForGroup(RoomData roomData, string group)
    {
        if (roomData?.spawnPoints == null || roomData.spawnPoints.Count == 0)
            return null;

        // An empty group name falls back to the "Center" group.
        var groupName = string.IsNullOrEmpty(group) ? "Center" : group;
        var filtered = new List<SpawnPoint>();
        foreach (var sp in roomData.spawnPoints)
        {
            if (sp.group == groupName)
                filtered.Add(sp);
        }

        // When no spawn matches the group, every spawn point in the room is used instead.
        return filtered.Count > 0 ? filtered : roomData.spawnPoints;
    }
}
