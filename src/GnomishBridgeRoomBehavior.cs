/*
 * Connects a GnomishBridgeRoomLogic instance to the exploration runtime. ConfigureRoom creates the
 * logic if none was injected, seeding it from the room id, and lets it lay out the grid, trigger
 * and traps. OnRoomEnter then records which players stand on the left strip, plays Eloil's intro
 * once per party memory mark, and shows the hint either as a floating panel or as a prompt.
 * Trigger steps are passed to the logic, and the first qualifying step starts a coroutine that
 * plays the outro and grants the seal at most once per party mark. With the default constructor,
 * ConfigureRoom must run before the enter, trigger and refresh methods, because they dereference
 * the logic without a null check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// In-room behaviour shell for Lions Labyrinth's upper detached gnomish
/// bridge chasm room (14x7).
/// Owns the per-room <see cref="GnomishBridgeRoomLogic"/>,
/// resolves the trap template at configure time, listens for the right-
/// arrival trigger to fire the puzzle-specific Eloil outro, and holds a
/// reference to the persistent hint dialogue panel for lifecycle management.
///
/// Construction strategy:
/// - Default constructor (room JSON path) — seeded route and invisible-tile
///   state, hint prose deferred to Localization at display time.
/// - Explicit (<see cref="GnomishBridgeRouteType"/>, bool) for tests —
///   pinned route and toggle, hint prose still resolved through
///   Localization.
/// </summary>
public class GnomishBridgeRoomBehavior : IRoomBehavior
{
    /// <summary>
    /// Mirrors GnomishBridgeRoomLogic.GnomishBridgeRouteType and is converted to and from it by
    /// casts, which map members by their underlying integer, so both enums must keep the same
    /// member order.
    /// </summary>
    public enum GnomishBridgeRouteType
    {
        Route1a,
        Route1b,
        Route2,
        Route3,
        TopRowSafe,
        MiddleRowSafe,
        BottomRowSafe,
        None,
    }

    public const int GridWidthCells = 14;
    public const int GridHeightCells = 7;
    public const string RightArrivalTriggerId = GnomishBridgeRoomLogic.RightArrivalTriggerId;
    public const string BridgeTrapPrefix = GnomishBridgeRoomLogic.BridgeTrapPrefix;
    /// <summary>
    /// Appended to the lobby section id to form the detached room's id, so "L1" becomes
    /// "L1_bridge".
    /// </summary>
    public const string DetachedRoomSuffix = "_bridge";
    /// <summary>Party memory key marking that the intro lines have played.</summary>
    public const string IntroDoneMemoryKey = "gnomishBridge:introDone";
    /// <summary>Party memory key marking that the seal has been granted.</summary>
    public const string SealGrantedMemoryKey = "gnomishBridge:sealGranted";

    /// <summary>
    /// Stays null until ConfigureRoom when the default constructor was used.
    /// </summary>
    private GnomishBridgeRoomLogic logic;
    /// <summary>
    /// Holds the intro and seal flags under IntroDoneMemoryKey and SealGrantedMemoryKey, looked up
    /// through the context passed to each call.
    /// </summary>
    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();
    private readonly IGnomishBridgeRouteLoader routeLoader;
    private readonly Func<Vector3, string, Task<IWorldTextBanner>> dialoguePanelSpawner;
    private readonly Func<GridExplorationContext, string, IEnumerator> hintPromptPresenter;

    /// <summary>
    /// Assigned only after the spawn task completes and cleared on room exit;
    /// HasActiveDialoguePanel reads it.
    /// </summary>
    private IWorldTextBanner dialoguePanel;
    /// <summary>
    /// Set when the prompt variant of the hint is shown, and cleared by the arrival outro or by
    /// room exit.
    /// </summary>
    private bool hintPromptActive;

    /// <summary>
    /// Leaves the logic null, so ConfigureRoom later rolls the route from the room id.
    /// </summary>
    public GnomishBridgeRoomBehavior()
        : this(logic: null,
               routeLoader: StreamingAssetsGnomishBridgeRouteLoader.Instance)
    {
    }

    /// <summary>
    /// Pins the route and visibility; CreateLogicForRoute still chooses a random hint when the
    /// route is None.
    /// </summary>
    public GnomishBridgeRoomBehavior(
        GnomishBridgeRouteType routeType, bool invisibleTopRows)
        : this(CreateLogicForRoute((GnomishBridgeRoomLogic.GnomishBridgeRouteType)routeType, invisibleTopRows),
               routeLoader: StreamingAssetsGnomishBridgeRouteLoader.Instance)
    {
    }

    public GnomishBridgeRoomBehavior(
        GnomishBridgeRoomLogic logic,
        IGnomishBridgeRouteLoader routeLoader,
        Func<Vector3, string, Task<IWorldTextBanner>> dialoguePanelSpawner = null,
        Func<GridExplorationContext, string, IEnumerator> hintPromptPresenter = null)
    {
        this.logic = logic;
        // The loader is required, while the panel spawner and hint presenter fall back to the
        // default Unity implementations below.
        this.routeLoader = routeLoader
            ?? throw new ArgumentNullException(nameof(routeLoader));
        this.dialoguePanelSpawner = dialoguePanelSpawner
            ?? DefaultSpawnDialoguePanelAsync;
        this.hintPromptPresenter = hintPromptPresenter
            ?? DefaultPresentHintPrompt;
    }

    /// <summary>
    /// Builds the 14x7 detached room, holding only the return stairs back
    /// to the lobby section. The chasm, Eloil, the arrival trigger and the
    /// traps are added when the room is configured.
    /// </summary>
    public static List<RoomData> BuildDetachedRooms(string lobbySectionId)
    {
        var gridWidth = GridWidthCells;
        var gridHeight = GridHeightCells;

        var lobby = new RoomData
        {
            roomId = lobbySectionId + DetachedRoomSuffix,
            behaviorId = "labyrinth_gnomish_bridge_upper",
            sceneName = "LionsLabyrinthHallway",
            narrationKey = "rooms.labyrinth.gnomishBridge",
            grid = new GridDimensions
            {
                width = gridWidth,
                height = gridHeight,
                blocked = new List<int[]>(),
            },
            spawnPoints = new List<SpawnPoint>(),
            objects = new List<RoomObject>
            {
                DetachedRoomLobbyBehavior.BuildStairs(
                    GnomishBridgeRoomLogic.ReturnStairsId,
                    GnomishBridgeRoomLogic.ReturnStairsX,
                    GnomishBridgeRoomLogic.ReturnStairsY,
                    lobbySectionId),
            },
        };

        return new List<RoomData> { lobby };
    }

    private static async Task<IWorldTextBanner> DefaultSpawnDialoguePanelAsync(
        Vector3 worldPosition, string text)
    {
        // The 10 by 2.9 cell size matches the rectangle that GetDialogueAnchorWorldPos passes to
        // the layout.
        return await WorldTextBanner.SpawnAsync(
            worldPosition, text,
            WorldTextBanner.PanelOrientation.FlatHorizontal,
            widthCells: 10f,
            heightCells: 2.9f);
    }

    private static IEnumerator DefaultPresentHintPrompt(
        GridExplorationContext context, string hintKey)
    {
        // Plays the hint key as a one-line scripted dialogue with the dialogue camera focus.
        return ScriptedDialogueSequence.Play(
            new List<string> { hintKey },
            context,
            focusProfile: GridCameraController.FocusProfile.Dialogue);
    }

    /// <summary>
    /// Reports None, false or null while no logic exists yet.
    /// </summary>
    public GnomishBridgeRouteType RouteType => (GnomishBridgeRouteType)(logic?.RouteType ?? GnomishBridgeRoomLogic.GnomishBridgeRouteType.None);
    public bool InvisibleTopRows => logic?.InvisibleTopRows ?? false;
    public string ResolvedHintKey => logic?.ResolvedHintKey;
    public bool HasArrivalOutroFired => logic?.HasArrivalOutroFired ?? false;
    public bool HasActiveDialoguePanel => dialoguePanel != null;
    public bool HasActiveHintPrompt => hintPromptActive;

    public void ConfigureRoom(RoomData roomData)
    {
        // A null room is ignored and leaves the logic unset.
        if (roomData == null) return;

        // Injected logic is kept as is; otherwise RollDeterministic picks the route, visibility
        // and hint from the salted room id.
        if (logic == null)
        {
            logic = GnomishBridgeRoomLogic.RollDeterministic(
                GridDecorationSeed.Salt(roomData.roomId));
        }

        // The logic returns early when the arrival trigger already exists, so configuring the same
        // room twice adds nothing.
        logic.ConfigureRoom(roomData, routeLoader);

        Debug.Log($"[GnomishBridgeRoomBehavior] Configured {GridWidthCells}x{GridHeightCells} room " +
            $"'{roomData.roomId}': route={logic.RouteType}, invisibleTopRows={logic.InvisibleTopRows}, " +
            $"blocked={roomData.grid?.blocked?.Count ?? 0}, invisible={roomData.grid?.invisible?.Count ?? 0}");
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        // The left-strip set is rebuilt from positions at entry; only players at x ≤ 1 at that
        // moment can later fire the outro.
        RefreshLeftStripPlayers(context);

        // The mark is written only after the lines finish, so a coroutine stopped mid-intro plays
        // the intro again next time.
        if (!partyMemory.IsMarked(context, IntroDoneMemoryKey))
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(
                context, new List<string>(logic.IntroLineKeys));
            partyMemory.Mark(context, IntroDoneMemoryKey);
            yield return new WaitForSeconds(1.0f);
        }

        // The hint is shown on every entry, not only the first.
        yield return SpawnDialoguePanel(context);
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
        // Returns Ignored for other triggers, AlreadyFired after the first success, and
        // NotFromLeftStrip for untracked players.
        var outcome = logic.TryFireArrivalOutro(playerId, triggerId);
        if (!outcome.WasFired)
        {
            if (outcome.Reason == ArrivalTriggerReason.NotFromLeftStrip)
            {
                Debug.Log($"[GnomishBridgeRoomBehavior] Ignoring arrival trigger for {playerId} — did not enter from the left strip");
            }
            return;
        }

        Debug.Log($"[GnomishBridgeRoomBehavior] {playerId} reached the right strip; playing outro {outcome.OutroLocalizationKey}");

        // From here HasActiveHintPrompt reports false and OnRoomExit skips HidePrompt.
        hintPromptActive = false;

        // When context.Game is null no coroutine runs, but the logic has still recorded the outro
        // as fired.
        context.Game?.StartCoroutine(
            PlayArrivalOutro(playerId, outcome.OutroLocalizationKey, context));
    }

    private IEnumerator PlayArrivalOutro(
        string playerId, string outroKey, GridExplorationContext context)
    {
        // The outro plays once per logic instance, while the seal below is guarded separately by
        // party memory, so it is granted at most once per party mark.
        yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { outroKey });

        if (partyMemory.IsMarked(context, SealGrantedMemoryKey))
            yield break;

        partyMemory.Mark(context, SealGrantedMemoryKey);
        // The item is added only when Game and its inventory exist; the ledger entry and the
        // banner still run otherwise.
        context.Game?.PartyInventory?.Add("RoaringSeal", 1);
        RoaringSealLedger.RecordGranted(context);
        PresentSealBanner(playerId, context);

        Debug.Log("[GnomishBridgeRoomBehavior] Granted the crossing's Roaring Seal");
    }

    /// <summary>
    /// Shows the item-get banner for the seal over the player who crossed
    /// the bridge.
    /// </summary>
    private static void PresentSealBanner(string playerId, GridExplorationContext context)
    {
        // The banner is skipped silently when there is no player id or no visual for it.
        GridCharacterVisual visual = null;
        if (!string.IsNullOrEmpty(playerId))
        {
            context?.GridManager?.CharacterVisuals?.TryGetPlayerVisual(playerId, out visual);
        }

        if (visual != null)
        {
            GridItemGetBannerService.Present(visual, "RoaringSeal", 1);
        }
    }

    /// <summary>
    /// This room reacts only to trigger steps; interactions and skill checks need no handling.
    /// </summary>
    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
    }

    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context)
    {
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (dialoguePanel != null)
        {
            // Dismissed and nulled so HasActiveDialoguePanel turns false and a later exit does not
            // dismiss it twice.
            dialoguePanel.Dismiss();
            dialoguePanel = null;
        }

        if (hintPromptActive)
        {
            hintPromptActive = false;
            context?.UIManager?.HidePrompt();
        }

        Debug.Log("[GnomishBridgeRoomBehavior] Room exit");
    }

    public void RefreshLeftStripPlayers(GridExplorationContext context)
    {
        // Without a grid logic the set is cleared through an empty map, so no player can fire the
        // outro until the next refresh.
        var gridLogic = context.GridManager?.Logic;
        if (gridLogic == null)
        {
            logic.RefreshLeftStripPlayers(
                new Dictionary<string, (int x, int y, string facing)>());
            return;
        }

        logic.RefreshLeftStripPlayers(gridLogic.AllPlayerPositions);
        Debug.Log($"[GnomishBridgeRoomBehavior] {logic.TrackedLeftStripPlayerCount} player(s) entered from the left strip");
    }

    public void RefreshLeftStripPlayers(
        IReadOnlyDictionary<string, (int x, int y, string facing)> playerPositions)
    {
        // Lets callers supply positions directly; the logic throws ArgumentNullException for null.
        logic.RefreshLeftStripPlayers(playerPositions);
    }

    public bool IsPlayerTrackedFromLeft(string playerId)
    {
        return logic.IsPlayerTrackedFromLeft(playerId);
    }

    /// <summary>
    /// Spawns the flat dialogue panel when the top rows are invisible,
    /// otherwise shows the permanent on-screen hint prompt. Both variants
    /// use the resolved hint prose key.
    /// </summary>
    public IEnumerator SpawnDialoguePanel(GridExplorationContext context)
    {
        // Visible top rows use the prompt, and the flag is set before the presenter runs.
        if (!logic.InvisibleTopRows)
        {
            hintPromptActive = true;
            Debug.Log($"[GnomishBridgeRoomBehavior] Showing permanent hint prompt with key {logic.ResolvedHintKey}");
            yield return hintPromptPresenter(context, logic.ResolvedHintKey);
            yield break;
        }

        var anchor = GetDialogueAnchorWorldPos(context);
        // The text is localized before spawning, so the panel holds resolved prose rather than the
        // key.
        var text = Localization.T(logic.ResolvedHintKey);
        var spawnTask = dialoguePanelSpawner(anchor, text);

        // A coroutine cannot await, so it polls the task every frame until it completes.
        yield return new WaitUntil(() => spawnTask.IsCompleted);

        // Reading Result on a faulted task throws an AggregateException here.
        dialoguePanel = spawnTask.Result;
        Debug.Log($"[GnomishBridgeRoomBehavior] Spawned dialogue panel at {anchor} with key {logic.ResolvedHintKey}");
    }

    private static GnomishBridgeRoomLogic CreateLogicForRoute(
        GnomishBridgeRoomLogic.GnomishBridgeRouteType routeType, bool invisibleTopRows)
    {
        var hintKey = GnomishBridgeRouteResolver.HintKeyFor(routeType);
        // HintKeyFor returns null only for None; the fallback uses unseeded UnityEngine.Random,
        // whose int overload excludes the upper bound.
        if (hintKey == null)
        {
            var allKeys = GnomishBridgeRouteResolver.AllHintKeys;
            hintKey = allKeys[UnityEngine.Random.Range(0, allKeys.Length)];
        }

        return new GnomishBridgeRoomLogic(
            routeType: routeType,
            invisibleTopRows: invisibleTopRows,
            resolvedHintKey: hintKey);
    }

    private Vector3 GetDialogueAnchorWorldPos(GridExplorationContext context)
    {
        var worldLayout = context.GridManager?.WorldLayout;
        if (worldLayout != null)
        {
            // Positions the panel from grid coordinates (2, 6) with the spawner's 10 by 2.9 size,
            // then pins y to 0.01.
            var worldPos = worldLayout.GridToWorldObject(2f, 6f, 10f, 2.9f);
            worldPos.y = 0.01f;
            return worldPos;
        }

        // Fixed world position used when no layout is available.
        return new Vector3(6.5f, 0.01f, 5.5f);
    }

    private sealed class StreamingAssetsGnomishBridgeRouteLoader : IGnomishBridgeRouteLoader
    {
        public static readonly StreamingAssetsGnomishBridgeRouteLoader Instance
            = new();

        public RoomData LoadRoute(string routeRoomId)
        {
            // The default loader reads the trap template room through RoomDataLoader.
            return RoomDataLoader.LoadRoomData(routeRoomId);
        }
    }
}
