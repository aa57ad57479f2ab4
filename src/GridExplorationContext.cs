/*
 * Holds the exploration collaborators, each assigned once in the constructor and exposed
 * read-only. The first seven constructor parameters are positional and the last six default to
 * null, so code reading those six properties must allow for null. It also turns a room object's
 * id, or a grid cell, into a world position through the grid manager's layout.
 */
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Single bundle for shared exploration boundaries.
/// </summary>
public class GridExplorationContext
{
    public IGridGameContext Game { get; }
    public GameUIManager UIManager { get; }
    public GridManager GridManager { get; }
    public GridPlayerController PlayerController { get; }
    public GridDialogueManager DialogueManager { get; }
    public IGridCommunicator GridCommunicator { get; }
    public GridCameraController CameraController { get; }
    public IFunctionsCommunicator FunctionsCommunicator { get; }
    public GridSessionControllers SessionControllers { get; }
    public GridCombatCoordinator CombatCoordinator { get; }
    public IDrawingCommunicator DrawingCommunicator { get; }
    public GridPileCoordinator PileCoordinator { get; }
    public GridSpeechBubbles Speech { get; }

    public GridExplorationContext(
        IGridGameContext game,
        GameUIManager uiManager,
        GridManager gridManager,
        GridPlayerController playerController,
        GridDialogueManager dialogueManager,
        IGridCommunicator gridCommunicator,
        GridCameraController cameraController,
        IFunctionsCommunicator functionsCommunicator = null,
        GridSessionControllers sessionControllers = null,
        GridCombatCoordinator combatCoordinator = null,
        IDrawingCommunicator drawingCommunicator = null,
        GridPileCoordinator pileCoordinator = null,
        GridSpeechBubbles speech = null)
    {
        Game = game;
        UIManager = uiManager;
        GridManager = gridManager;
        PlayerController = playerController;
        DialogueManager = dialogueManager;
        GridCommunicator = gridCommunicator;
        CameraController = cameraController;
        FunctionsCommunicator = functionsCommunicator;
        SessionControllers = sessionControllers;
        CombatCoordinator = combatCoordinator;
        DrawingCommunicator = drawingCommunicator;
        PileCoordinator = pileCoordinator;
        Speech = speech;
    }

    public Vector3 ObjectWorldPosition(string objectId)
    {
        // Any missing link (no grid manager, no current room, unknown id) or a pos with fewer than
        // two entries gives Vector3.zero, which looks the same as a real object at the origin.
        RoomObject obj = GridManager?.CurrentRoom?.GetObject(objectId);
        if (obj?.pos == null || obj.pos.Length < 2)
            return Vector3.zero;
        // pos[0] is the grid x and pos[1] the grid y.
        return GridToWorld(obj.pos[0], obj.pos[1]);
    }

    public Vector3 GridToWorld(int x, int y)
    {
        GridWorldLayout layout = GridManager?.WorldLayout;
        // The Unity object bool test also treats a destroyed layout as absent. The fallback places
        // one world unit per cell on the ground plane, so cell (3, 5) becomes (3, 0, 5).
        return layout ? layout.GridToWorld(x, y) : new Vector3(x, 0f, y);
    }
}
