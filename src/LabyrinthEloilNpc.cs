using System.Collections;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// Eloil is the Lion's Labyrinth starting-room ally, an Archer guide. This places
/// her room object, plays her cutscene lines, hops her between cells, and handles
/// the Smokebomb soft-hide/return and her leaving the room for the run.
public static class LabyrinthEloilNpc
{
    public const string ObjectId = "eloil";
    public const string NameKey = "lions-labyrinth.startingRoom.ally.name";
    public const CharacterId Character = CharacterId.ArcherGuide;

    // Representation responses played by Smokebomb.
    public const string SmokebombDisappearResponse = "action.smokebomb.disappear";
    public const string SmokebombAppearResponse = "action.smokebomb.appear";
    public const float SmokebombResponseSeconds = 0.65f;   // clip span + buffer (realtime wait)

    // Hop to a cell (GridNpcMove.ArcTo).
    public const float HopSeconds = 0.45f;
    public const float HopHeight = 0.6f;

    // Places Eloil at the nearest open interior cell, or only fills in her guide
    // stats if her object is already there.
    public static void EnsurePlaced(RoomData roomData, int gridX, int gridY, string facing)
    {
        // A null room is a no-op; the requested cell is moved to the nearest open interior cell
        // before placement.
        if (roomData == null) return;
        var cell = GridInteriorCellClamp.NearestOpenCell(roomData, gridX, gridY);
        EnsurePlaced(roomData.objects, cell.x, cell.y, facing);
    }

    /// <summary>
    /// Does nothing when facing is null or empty, so callers must always pass a facing for a new
    /// placement. An existing object is never moved or re-faced; only missing stats are filled in.
    /// </summary>
    public static void EnsurePlaced(List<RoomObject> objects, int gridX, int gridY, string facing)
    {
        if (objects == null || string.IsNullOrEmpty(facing)) return;
        // An existing "eloil" object short-circuits the add, so repeated calls never create a
        // duplicate.
        if (EnsureStats(objects)) return;
        objects.Add(new RoomObject
        {
            id = ObjectId,
            type = "npc",
            characterId = CharacterId.ArcherGuide.ToString(),
            pos = new[] { gridX, gridY },
            facing = facing,
            baseStats = GuideStatBlock(),
        });
    }

    /// <summary>
    /// True when an object with Eloil's id exists (stats filled in if they were null); false for a
    /// null list or when she is absent. Only the first matching object is touched.
    /// </summary>
    public static bool EnsureStats(List<RoomObject> objects)
    {
        if (objects == null) return false;
        foreach (var obj in objects)
        {
            if (obj?.id != ObjectId) continue;
            if (obj.baseStats == null)
                obj.baseStats = GuideStatBlock();
            return true;
        }
        return false;
    }

    /// <summary>
    /// A new dictionary on every call, so each placed object owns its own stat block and edits to
    /// one never leak into another.
    /// </summary>
    static Dictionary<CharacterStat, int> GuideStatBlock() => new()
    {
        { CharacterStat.Health,    75 },
        { CharacterStat.Strength,  9  },
        { CharacterStat.Speed,     6  },
        { CharacterStat.Wisdom,    9  },
        { CharacterStat.Charisma,  9  },
    };

    /// Play authored lines in Eloil's room as a cinematic with the camera
    /// focused on her — quest cutscene helper.
    public static IEnumerator PlayLineKeys(GridExplorationContext context, List<string> lineKeys, float delayPerLine = 0f)
    {
        yield return ScriptedDialogueSequence.Play(
            lineKeys, context, NameKey,
            GridCameraController.ResolveRoomObjectFocusPosition(context, ObjectId),
            delayPerLine,
            ObjectId);
    }

    /// Author-supplied lines as a cinematic cutscene in Eloil's room — quest
    /// cutscene helper.
    public static IEnumerator PlayLines(GridExplorationContext context, List<ScriptedLine> lines)
    {
        yield return ScriptedDialogueSequence.Play(
            lines, context, NameKey,
            GridCameraController.ResolveRoomObjectFocusPosition(context, ObjectId),
            0f,
            ObjectId);
    }

    /// Play authored lines spoken by another entity, with the camera on that
    /// entity's cell when it is known.
    public static IEnumerator PlayEntityLineKeys(GridExplorationContext context, string entityId, List<string> lineKeys)
    {
        // Focus stays null when the entity has no grid position, and the sequence then runs
        // without a camera target.
        Vector3? focus = null;
        var pos = context?.GridManager?.Logic?.GetPlayerPosition(entityId);
        if (pos != null)
            focus = context.GridToWorld(pos.Value.x, pos.Value.y);

        yield return ScriptedDialogueSequence.Play(lineKeys, context, NameKey, focus, 0f, entityId);
    }

    /// Plays a Representation response on Eloil's in-room character. False when
    /// she isn't present/visible in the room.
    public static bool TryActivateResponse(GridExplorationContext context, string responseName)
    {
        if (string.IsNullOrEmpty(responseName)) return false;
        if (!TryGetRoomVisual(context, out var visual)) return false;
        // False when the representation or its response handler is missing, as well as when the
        // handler itself reports failure.
        return visual.Representation?.responseHandler?.ActivateResponse(responseName) ?? false;
    }

    /// Smokebomb: Eloil slips away. The logic hide happens after the response so
    /// the disappear animation can play.
    public static IEnumerator PlaySmokebombDisappear(GridExplorationContext context)
    {
        // Already hidden means already gone, so the disappear animation is not replayed.
        if (IsSoftHidden(context?.GridManager?.Logic)) yield break;
        TryActivateResponse(context, SmokebombDisappearResponse);
        // Realtime wait, so the clip still gets its span when game time is scaled or paused.
        yield return new WaitForSecondsRealtime(SmokebombResponseSeconds);
        // Hiding comes after the wait because it deactivates her visual; hiding first would cut
        // the disappear clip off.
        SetSoftHidden(context, true);
    }

    /// Smokebomb return: Eloil reappears and plays her appear response.
    public static IEnumerator PlaySmokebombAppear(GridExplorationContext context)
    {
        // Unhide first so the visual is active and snapped to her cell before the appear response
        // is triggered on it.
        SetSoftHidden(context, false);
        TryActivateResponse(context, SmokebombAppearResponse);
        yield return new WaitForSecondsRealtime(SmokebombResponseSeconds);
    }

    /// Cell hop: arc the in-room visual to the nearest free walkable cell, then
    /// commit the cell via GridNpcMove.
    public static IEnumerator HopTo(GridExplorationContext context, RoomData roomData, (int x, int y) cell)
    {
        var logic = context?.GridManager?.Logic;
        if (logic != null)
            cell = logic.NearestUnoccupiedWalkableCell(cell.x, cell.y);

        if (TryGetRoomVisual(context, out var visual))
        {
            GridCoordinateConverter conv = context.GridManager.Coordinates;
            Vector3 target = conv != null
                ? conv.GridToWorldCharacter(cell.x, cell.y)
                : context.GridToWorld(cell.x, cell.y);
            // Stops any running move so it cannot pull the visual back mid-arc.
            visual.StopMove();   // a held wander drive would override the hop
            visual.SetFacingDirectionTowardsTargetPosition(target);
            yield return GridNpcMove.ArcTo(visual, target, HopSeconds, HopHeight);
            // The visual can be destroyed during the arc, hence the recheck; the final set removes
            // any drift left by the arc.
            if (visual != null) visual.SetWorldPosition(target);
        }

        // The cell is committed even when no visual exists, so logic and room data still move.
        GridNpcMove.CommitCell(context, ObjectId, cell, context?.GridManager?.CurrentRoom, roomData);
        Debug.Log($"[LabyrinthEloilNpc] Eloil hops to ({cell.x},{cell.y})");
    }

    /// Per-run memory key: Eloil has left this room for the run.
    public static string GoneFromRoomKey(string roomScopeId) =>
        GridSkillCheckMemory.RoomNpcGoneKey(roomScopeId, ObjectId);

    /// Marks the per-run memory, drops her object from the room data and the
    /// current room, forgets her saved room-object state, destroys her spawned
    /// object and removes her from the communicator.
    public static void LeaveRoomForRun(GridExplorationContext context, RoomData roomData, string roomScopeId)
    {
        // Memory is marked first, so the run remembers her departure even if a later cleanup step
        // finds nothing to remove.
        context?.Game?.SkillCheckMemory?.MarkResolved(GoneFromRoomKey(roomScopeId));

        // Removes every object with her id from both the passed room data and the current room,
        // which may be separate lists.
        if (roomData != null)
            roomData.objects?.RemoveAll(obj => obj != null && obj.id == ObjectId);
        context?.GridManager?.CurrentRoom?.objects?.RemoveAll(obj => obj != null && obj.id == ObjectId);

        var dlc = context?.Game?.DlcGameManager;
        dlc?.RemoveSavedRoomObjectState(dlc.CurrentSectionId, ObjectId);
        context?.GridManager?.RoomObjects?.DestroySpawnedObject(ObjectId);

        context?.GridCommunicator?.RemoveObject(ObjectId);

        Debug.Log($"[LabyrinthEloilNpc] Eloil leaves '{roomScopeId}' for the rest of the run");
    }

    /// Soft hide for Smokebomb: the object is removed from live GridLogic only while
    /// the authored `eloil` RoomObject stays, and the presentation is deactivated.
    /// Reappear re-adds her from the authored object.
    public static void SetSoftHidden(GridExplorationContext context, bool hidden)
    {
        ApplySoftHidden(context?.GridManager?.Logic, context?.GridManager?.CurrentRoom,
            context?.GridManager?.CharacterVisuals, context?.GridCommunicator, hidden);
        // A reappear snaps the in-room visual to her live logic cell.
        if (!hidden) SnapRoomVisualToLiveCell(context);
    }

    public static bool IsSoftHidden(GridLogic logic)
    {
        // Absent from live logic counts as hidden; a null logic reports not hidden.
        return logic != null && !logic.TryGetObject(ObjectId, out _);
    }

    // Internal seam (no context): mutates live logic, restores the authored room
    // object, updates the communicator and toggles the cached presentation.
    internal static void ApplySoftHidden(GridLogic logic, RoomData roomData,
        GridCharacterVisualManager visuals, IGridCommunicator communicator, bool hidden)
    {
        if (hidden)
        {
            // Removing is guarded so that hiding twice only logs once; the communicator removal
            // and visual toggle still always run.
            if (logic != null && logic.TryGetObject(ObjectId, out _))
            {
                logic.RemoveObject(ObjectId);
                Debug.Log($"[LabyrinthEloilNpc] Soft-hid Eloil (smokebomb) — authored object stays");
            }
            communicator?.RemoveObject(ObjectId);
            SetRoomVisualActive(visuals, false);
            return;
        }

        if (logic != null)
        {
            var authored = roomData?.GetObject(ObjectId);
            // Re-adds her only when she is absent, so a repeated unhide never overwrites her live
            // state or position.
            if (authored != null && !logic.TryGetObject(ObjectId, out _))
            {
                var state = RoomObjectStateFactory.BuildRoomObjectState(authored);
                // If the authored cell is occupied, reappear at the nearest free cell.
                if (authored.pos != null && authored.pos.Length >= 2)
                {
                    var free = logic.NearestUnoccupiedWalkableCell(authored.pos[0], authored.pos[1]);
                    // Pos is replaced only when the nearest free cell differs; the authored object
                    // keeps its original cell.
                    if (free.x != authored.pos[0] || free.y != authored.pos[1])
                    {
                        state.Pos = new[] { free.x, free.y };
                        Debug.Log($"[LabyrinthEloilNpc] Authored cell occupied — appearing at ({free.x},{free.y})");
                    }
                }
                logic.SetObject(state);
            }
        }
        // The communicator receives whatever live state exists, whether it was just rebuilt or was
        // already present.
        if (logic != null && logic.TryGetObject(ObjectId, out var liveState) && communicator != null)
            communicator.UpdateObject(ObjectId, RoomObjectState.ToFirebaseDict(liveState));

        SetRoomVisualActive(visuals, true);
    }

    static bool TryGetRoomVisual(GridExplorationContext context, out GridCharacterVisual visual)
    {
        visual = null;
        // Visual is left null on any failure; callers rely on a true result meaning a non-null
        // visual.
        return context?.GridManager?.CharacterVisuals != null
            && context.GridManager.CharacterVisuals.TryGetRoomCharacterVisual(ObjectId, out visual)
            && visual != null;
    }

    static void SetRoomVisualActive(GridCharacterVisualManager visuals, bool active)
    {
        if (visuals == null || !visuals.TryGetRoomCharacterVisual(ObjectId, out var visual) || visual == null) return;
        if (active)
        {
            visual.gameObject.SetActive(true);
            visual.Representation?.SetVisualsContainerActive(true);
        }
        else
        {
            // Order mirrors the activate branch: the container goes off before the GameObject, and
            // the GameObject comes on before the container.
            visual.Representation?.SetVisualsContainerActive(false);
            visual.gameObject.SetActive(false);
        }
    }

    static void SnapRoomVisualToLiveCell(GridExplorationContext context)
    {
        if (!TryGetRoomVisual(context, out var visual)) return;
        GridLogic logic = context.GridManager?.Logic;
        if (logic == null || !logic.TryGetObject(ObjectId, out var state)
            || state?.Pos == null || state.Pos.Length < 2) return;
        GridCoordinateConverter conv = context.GridManager.Coordinates;
        visual.SetWorldPosition(conv != null
            ? conv.GridToWorldCharacter(state.Pos[0], state.Pos[1])
            : context.GridToWorld(state.Pos[0], state.Pos[1]));
    }
}
