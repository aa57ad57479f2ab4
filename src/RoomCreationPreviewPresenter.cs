/*
 * Reacts to bridge events: each PreviewDocumentChanged in a lobby-menu state stores the newest
 * document and runs an apply loop that rebuilds the preview; PreviewEnded and Dispose tear it
 * down. Only one apply loop runs at a time. Documents that arrive mid-build set pendingApply, so
 * the loop runs again with the latest one and skips any in between. TearDown bumps a generation
 * counter, and each apply compares its captured value after every await, abandoning work that
 * became stale.
 */
using System;
using System.Threading.Tasks;
using Syretec;
using Object = UnityEngine.Object;

/// <summary>
/// Preview of the room draft inside the lobby. Loads the hallway environment, builds the
/// draft's grid (floor and room objects) into it and frames it with a dedicated camera.
/// The room container is created before room objects are spawned.
/// </summary>
public sealed class RoomCreationPreviewPresenter : IDisposable
{
    /// <summary>
    /// Room ID given to the preview shell and to its room container.
    /// </summary>
    private const string PreviewRoomId = "creation_preview";
    private const float CameraFieldOfView = 33f;

    private readonly GameManager gameManager;
    private readonly GameUIManager uiManager;
    private readonly GridManager gridManager;
    private readonly RoomEditorHostBridge bridge;
    /// <summary>
    /// Holds the hallway environment for this presenter; unloaded in TearDown.
    /// </summary>
    private readonly GridEnvironmentController environment = new GridEnvironmentController();

    /// <summary>
    /// Set by the first apply after a teardown and cleared by TearDown; gates both the
    /// lobby-to-preview switch and the visual teardown.
    /// </summary>
    private bool showing;
    private bool applying;
    /// <summary>
    /// Set when a document arrives while an apply is running, so the loop makes one more pass.
    /// </summary>
    private bool pendingApply;
    private UserRoomDocument latestDocument;
    private UnityEngine.GameObject previewCamera;
    /// <summary>
    /// Changed only by TearDown. An apply whose captured value no longer matches stops without
    /// touching visuals.
    /// </summary>
    private int generation;

    public RoomCreationPreviewPresenter(
        GameManager gameManager,
        GameUIManager uiManager,
        GridManager gridManager,
        RoomEditorHostBridge bridge)
    {
        this.gameManager = gameManager;
        this.uiManager = uiManager;
        this.gridManager = gridManager;
        this.bridge = bridge;

        // Both subscriptions are removed in Dispose, which also tears the preview down.
        bridge.PreviewDocumentChanged += OnPreviewDocumentChanged;
        bridge.PreviewEnded += TearDown;
    }

    public void Dispose()
    {
        bridge.PreviewDocumentChanged -= OnPreviewDocumentChanged;
        bridge.PreviewEnded -= TearDown;
        TearDown();
    }

    private void OnPreviewDocumentChanged(UserRoomDocument document)
    {
        if (document?.room == null || gridManager == null)
        {
            return;
        }

        // Outside lobby-menu states, documents are ignored, so no preview starts during other game
        // states.
        if (gameManager == null || !LobbyMenuPresenter.StateUsesLobbyMenu(gameManager.currentState))
        {
            return;
        }

        latestDocument = document;
        // Three quick edits during one build cause a single rebuild, and it uses the third
        // document.
        if (applying)
        {
            pendingApply = true;
            return;
        }

        // Not awaited; ApplyLatestAsync catches and logs its own exceptions.
        _ = ApplyLatestAsync();
    }

    private async Task ApplyLatestAsync()
    {
        applying = true;
        try
        {
            do
            {
                // Cleared before the await, so a document arriving during this pass triggers
                // another iteration.
                pendingApply = false;
                await ApplyAsync(latestDocument);
            }
            while (pendingApply);
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogError($"[{nameof(RoomCreationPreviewPresenter)}] Preview build failed: {exception}");
        }
        finally
        {
            applying = false;
        }
    }

    private async Task ApplyAsync(UserRoomDocument document)
    {
        if (document?.room == null)
        {
            return;
        }

        // Captured before any await and compared after each one.
        int myGeneration = generation;
        RoomData shell = UserRoomShellBuilder.BuildPreviewShell(document, PreviewRoomId);

        EnvironmentManager3D environmentManager = environment.Ensure();

        // The first apply hides the scene camera and lobby menu; later applies reuse the preview
        // as it is.
        if (!showing)
        {
            showing = true;
            uiManager?.SetSceneCameraActive(false);
            uiManager?.LobbyMenuPresenter?.Menu?.HideMenu(0.25f, 0f, false);
        }

        // The hallway scene loads once and is kept across applies. The TaskCompletionSource turns
        // the transition's completion callback into something awaitable.
        if (!environmentManager.LoadedScene.HasValue)
        {
            var sceneReady = new TaskCompletionSource<bool>();
            environmentManager.TransitionToEnvironment(
                new EnvironmentTransitionSpec { EnvironmentId = "LionsLabyrinthHallway" },
                () => sceneReady.TrySetResult(true));
            await sceneReady.Task;
        }

        if (myGeneration != generation)
        {
            return; // superseded or closed — no visuals, no continuation
        }

        // If the scene is still absent after the transition completes, the apply logs and stops
        // before touching the grid.
        if (!environmentManager.LoadedScene.HasValue)
        {
            UnityEngine.Debug.LogError($"[{nameof(RoomCreationPreviewPresenter)}] Hallway environment scene failed to load; no preview.");
            return;
        }

        // The grid must point at the hallway scene and find its layout before the container and
        // floor are built. Old room objects are cleared first so successive applies don't stack.
        gridManager.DespawnRoomObjects();
        gridManager.LoadRoomFromDataLocal(shell);
        gridManager.SetTargetScene(environmentManager.LoadedScene);
        gridManager.FindWorldLayout();
        gridManager.CreateRoomContainer(shell.roomId);
        await gridManager.BuildFloorAsync();

        if (myGeneration != generation)
        {
            return;
        }

        await GridPrefabService.Instance.PreloadRoomAsync(shell);

        if (myGeneration != generation)
        {
            return;
        }

        // The camera is framed only on a pass that survived every generation check.
        gridManager.RoomObjects.SpawnRoomObjects(GridPrefabService.Instance);
        FrameCamera(shell);
    }

    /// <summary>
    /// Orbits the grid center at a fixed 45° pitch and 25° yaw, aimed 2.2 units above it. Distance
    /// is at least 16 and grows with grid depth: a 30-row grid with cell size 1 gives 30 × 0.85 =
    /// 25.5. Without a world layout, cell size is 1 and the center is half the grid's width and
    /// height.
    /// </summary>
    private void FrameCamera(RoomData shell)
    {
        GridWorldLayout layout = gridManager.WorldLayout;
        float cellSize = layout != null ? layout.CellSize : 1f;
        UnityEngine.Vector3 center = layout != null
            ? layout.GridCenter(shell.grid.width, shell.grid.height)
            : new UnityEngine.Vector3(shell.grid.width * 0.5f, 0f, shell.grid.height * 0.5f);

        // Created once, reused across applies and destroyed in TearDown.
        if (previewCamera == null)
        {
            previewCamera = new UnityEngine.GameObject("RoomCreationPreviewCamera");
            var camera = previewCamera.AddComponent<UnityEngine.Camera>();
            camera.fieldOfView = CameraFieldOfView;
            camera.nearClipPlane = 1f;
            camera.farClipPlane = 100f;
            camera.depth = 10f;
            camera.clearFlags = UnityEngine.CameraClearFlags.SolidColor;
            camera.backgroundColor = UnityEngine.Color.black;
            // Depth 10 draws it over lower-depth cameras; the mask leaves out the UI layer.
            camera.cullingMask = ~(1 << UnityEngine.LayerMask.NameToLayer("UI"));
        }

        UnityEngine.Vector3 lookAt = center + UnityEngine.Vector3.up * 2.2f;
        float distance = UnityEngine.Mathf.Max(16f, shell.grid.height * cellSize * 0.85f);
        // Rotating Vector3.back by these angles puts the camera behind and above the center.
        previewCamera.transform.position = center
                                           + UnityEngine.Quaternion.Euler(45f, 25f, 0f)
                                           * (UnityEngine.Vector3.back * distance);
        previewCamera.transform.LookAt(lookAt);
    }

    /// <summary>
    /// Always invalidates in-flight applies and drops queued documents. The visual teardown runs
    /// only while a preview is showing, so later calls only bump generation.
    /// </summary>
    public void TearDown()
    {
        generation++; // supersedes any in-flight apply; stale continuations stop
        pendingApply = false;
        latestDocument = null;

        if (!showing)
        {
            return;
        }

        showing = false;

        if (previewCamera != null)
        {
            UnityEngine.Object.Destroy(previewCamera);
            previewCamera = null;
        }

        gridManager?.DespawnAll();
        environment.UnloadEnvironment();
        uiManager?.SetSceneCameraActive(true);

        // The lobby comes back only if the game is still in a lobby-menu state.
        if (gameManager != null && LobbyMenuPresenter.StateUsesLobbyMenu(gameManager.currentState))
        {
            uiManager?.LobbyMenuPresenter?.ShowLobby();
        }
    }
}
