using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;

/// <summary>
/// Behavior of the Final Boss section in the Lion's Labyrinth: an obligatory fight against The GoldSnake.
///
/// On the first visit Eloil introduces the boss, the camera cranes onto its scream and a title card is shown; on
/// return visits Eloil only says a short line. The GoldSnake is a 3x3 non-hostile room object. Combat starts as
/// soon as Eloil has left, and the boss's turns are driven by GoldSnakeBossAI. Defeating the boss releases everyone
/// it swallowed, plays Eloil's victory and exit lines, and ends the DLC run.
/// </summary>
public class FinalBossRoomBehavior : IRoomBehavior, IWorldSuspendingRoomBehavior
{
    public const string BossObjectId = "gold_snake";
    public const string SectionSuffix = "_boss";
    public const int RoomWidth = 12;
    public const int RoomHeight = 9;
    public const int BossFootprintWidth = 3;
    public const int BossFootprintHeight = 3;

    public const string IntroDoneMemoryKey = "finalBoss:introDone";
    public const string Intro1LineKey = "lions-labyrinth.finalBoss.eloil.intro1";
    public const string Intro2LineKey = "lions-labyrinth.finalBoss.eloil.intro2";
    // Spoken once the camera has turned onto the snake, just before the scream.
    public const string Intro3LineKey = "lions-labyrinth.finalBoss.eloil.intro3";
    public const string ReturnLineKey = "lions-labyrinth.finalBoss.eloil.again";
    public const string VictoryLineKey = "lions-labyrinth.finalBoss.eloil.victory";
    // The title card revealed during the boss's scream.
    public const string IntroTitleKey = "lions-labyrinth.finalBoss.cutsceneTitle";
    public const string IntroSubtitleKey = "lions-labyrinth.finalBoss.cutsceneSubtitle";
    // Response-handler clip names played on the boss visual: the idle sleep breathing, and the open-mouth scream.
    public const string IntroSleepResponse = "intro.sleep";
    public const string IntroScreamResponse = "intro.scream";
    // Total length of the scream; the title card holds for what remains after the camera crane.
    private const float IntroScreamHoldSeconds = 6f;
    // Wait after panning back to the map overview before combat begins.
    private const float IntroReturnToOverviewSeconds = 1.5f;
    // Minimum on-screen dwell for the title card after the crane.
    private const float IntroTitleCardMinHoldSeconds = 2.5f;
    // How long before the crane ends the title card is revealed.
    private const float IntroTitleCardLeadSeconds = 1.0f;
    // Title-card fade durations.
    private const float IntroTitleCardFadeInSeconds = 0.5f;
    private const float IntroTitleCardFadeOutSeconds = 1.0f;

    private GridExplorationContext ctx;

    private GoldSnakeBossAI bossAI;
    private GridCombatCoordinator subscribedCoordinator;
    private bool encounterActive;
    private bool bossDefeated;
    private bool finaleRunning;

    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    /// <summary>The boss's encounter enemy id.</summary>
    public static string BossEnemyId => GridEnemyRoster.EnemyIdFor(BossObjectId);

    public static string SectionIdFor(string finalRoomSectionId) => finalRoomSectionId + SectionSuffix;

    // World actions are held while the intro cutscene or the victory finale runs.
    public bool SuspendsWorldActions => encounterActive;
    public bool FinaleRunning => finaleRunning;

    public GoldSnakeBossAI BossAI => bossAI;

    public static RoomData BuildBossRoom(string bossSectionId)
    {
        return new RoomData
        {
            roomId = bossSectionId,
            behaviorId = "labyrinth_final_boss",
            sceneName = "LionsLabyrinthHallway",
            narrationKey = "rooms.labyrinth.finalBoss",
            grid = new GridDimensions { width = RoomWidth, height = RoomHeight, blocked = new List<int[]>() },
            objects = new List<RoomObject>(),
            spawnPoints = new List<SpawnPoint>()
        };
    }

    public void ConfigureRoom(RoomData roomData)
    {
        if (roomData?.grid == null) return;
        roomData.objects ??= new List<RoomObject>();
        roomData.spawnPoints ??= new List<SpawnPoint>();

        // Eloil stands near the party's entry rows; the GoldSnake sits centered near the far wall.
        LabyrinthEloilNpc.EnsurePlaced(roomData, gridX: 2, gridY: 1, facing: "E");
        // An already-authored boss is kept as is, and the spawn points below are then not added
        // either, so they are never duplicated.
        if (roomData.GetObject(BossObjectId) != null) return;
        // Worked example: in a 12x9 room the boss sits at x = (12-3)/2 = 4, y = 9-3-1 = 5,
        // spanning columns 4-6 and rows 5-7 with one row free at the far wall.
        int bossX = (roomData.grid.width - BossFootprintWidth) / 2;
        int bossY = roomData.grid.height - BossFootprintHeight - 1;
        roomData.objects.Add(new RoomObject
        {
            id = BossObjectId,
            type = "npc",
            characterId = CharacterId.GoldSnake.ToString(),
            pos = new[] { bossX, bossY },
            size = new[] { BossFootprintWidth, BossFootprintHeight },
            facing = "S",
            hostile = false,
            drops = new List<RoomObjectDrop>()
        });
        // Ten spawn points in rows 1-2, columns centerX-2 to centerX+2; for width 12 that is
        // columns 4-8.
        int centerX = roomData.grid.width / 2;
        for (int y = 1; y <= 2; y++)
        {
            for (int x = -2; x <= 2; x++)
            {
                roomData.spawnPoints.Add(new SpawnPoint { x = centerX + x, y = y, facing = "N", group = "Center" });
            }
        }
        Debug.Log($"[FinalBossRoomBehavior] Authored the GoldSnake arena (boss at {bossX},{bossY})");
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        SubscribeCombat(context);
        encounterActive = true;
        // The 3x3 footprint is set before positioning so the visual is treated as one large
        // entity; OnRoomExit restores it to 1x1.
        context?.GridManager?.CharacterVisuals?.SetEntityVisualFootprint(BossObjectId, BossFootprintWidth, BossFootprintHeight);
        Vector3 bossCenter = BossFootprintCenter(context);
        GridCharacterVisual bossVisual = null;
        if (context?.GridManager?.CharacterVisuals?.TryGetRoomCharacterVisual(BossObjectId, out bossVisual) == true && bossVisual != null)
        {
            bossVisual.SetWorldPosition(bossCenter);
            // Points the boss toward -Z (south in world space), matching the authored "S" facing
            // toward the party's entry rows.
            bossVisual.SetFacingDirectionTowardsTargetPosition(bossCenter + Vector3.back * 3f);
        }

        // The intro flag is set only after the whole cutscene finishes, so leaving mid-cutscene
        // replays it on the next visit.
        if (!partyMemory.IsMarked(context, IntroDoneMemoryKey))
        {
            ActivateBossResponse(bossVisual, IntroSleepResponse);
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { Intro1LineKey, Intro2LineKey });

            GoldSnakeVisualDriver bossDriver = bossVisual != null ? bossVisual.GetComponentInChildren<GoldSnakeVisualDriver>() : null;
            yield return FocusOnSnake(context, bossCenter, bossDriver);
            yield return ScriptedDialogueSequence.Play(new List<string> { Intro3LineKey }, context,
                "lions-labyrinth.startingRoom.ally.name", null, 0f, "eloil", null, false,
                GridCameraController.FocusProfile.Dialogue, true);
            ActivateBossResponse(bossVisual, IntroScreamResponse);

            // Start loading the title card now; it is shown a beat before the camera crane ends.
            Task<CutsceneTitleMenu> titleCardTask = GridTitleCardSequence.CardProvider?.Invoke();

            CutsceneTitleMenu titleCard = null;
            yield return CraneCameraForIntroScream(context, bossCenter, bossDriver, () =>
            {
                titleCard = TryShowBossTitleCard(titleCardTask);
            });

            // Hold so the rest of the scream plays and the title stays readable.
            float craneSeconds = bossDriver != null ? bossDriver.ScreamCraneSeconds : 0f;
            // Worked example: with a 4s crane the hold is max(6-4, 2.5) = 2.5s, so the title card
            // always gets at least 2.5s even if the crane eats most of the scream.
            float holdSeconds = Mathf.Max(IntroScreamHoldSeconds - craneSeconds, IntroTitleCardMinHoldSeconds);
            yield return PlayBossTitleCard(titleCardTask, holdSeconds, titleCard);

            // Pan back to the map overview before combat.
            context.CameraController?.SetFocusOnMapCenter();
            yield return new WaitForSecondsRealtime(IntroReturnToOverviewSeconds);
            partyMemory.Mark(context, IntroDoneMemoryKey);
        }
        else
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { ReturnLineKey });
        }
        yield return LabyrinthEloilNpc.PlaySmokebombDisappear(context);

        StartBossCombat(context);
        // Cleared only after combat is requested, so world actions stay held through Eloil's exit.
        encounterActive = false;
    }

    private void StartBossCombat(GridExplorationContext context)
    {
        // Combat starts as soon as Eloil has left; the boss's turns are driven by GoldSnakeBossAI.
        GridCombatCoordinator combat = context?.CombatCoordinator;
        if (combat == null) { Debug.LogWarning("[FinalBossRoomBehavior] No combat coordinator; the boss stays inert"); return; }
        bossAI = new GoldSnakeBossAI(context, BossEnemyId);
        // The override is removed in OnRoomExit so the AI does not outlive the room.
        combat.RegisterAiTurnOverride(BossEnemyId, bossAI.TakeTurn);
        combat.HandleStartCombatOutcome(null, BossObjectId, "gridCombat.combatStarted");
    }

    // Turns the camera onto the boss before Eloil's third line.
    private IEnumerator FocusOnSnake(GridExplorationContext context, Vector3 bossCenter, GoldSnakeVisualDriver bossDriver)
    {
        GridCameraController camera = context?.CameraController;
        if (camera == null) yield break;
        camera.SetFocusOnWorldPosition(IntroLookPoint(bossCenter, bossDriver, 0f), true, GridCameraController.FocusProfile.Dialogue);
        yield return new WaitForSecondsRealtime(1f);
    }

    // Cranes the camera along the driver's scream look path over its crane duration, firing onLeadReached a beat
    // before the end so the title card can appear.
    private IEnumerator CraneCameraForIntroScream(GridExplorationContext context, Vector3 bossCenter, GoldSnakeVisualDriver bossDriver, Action onLeadReached)
    {
        GridCameraController camera = context?.CameraController;
        // Without a driver there is no look path or crane duration, so the callback never fires
        // and PlayBossTitleCard loads and shows the card itself.
        if (camera == null || bossDriver == null) yield break;

        float panSeconds = bossDriver.ScreamCraneSeconds;
        // The lead point is clamped at zero, so a crane shorter than the lead reveals the card on
        // the first frame; with a 4s crane the card shows at 3s.
        float leadAt = Mathf.Max(0f, panSeconds - IntroTitleCardLeadSeconds);
        bool leadFired = false;
        float elapsed = 0f;
        while (elapsed < panSeconds)
        {
            // Unscaled time keeps the crane moving even when the game's time scale is paused or
            // slowed.
            elapsed += Time.unscaledDeltaTime;
            camera.RetargetWorldFocus(IntroLookPoint(bossCenter, bossDriver, elapsed / panSeconds));
            if (!leadFired && elapsed >= leadAt)
            {
                leadFired = true;
                onLeadReached?.Invoke();
            }
            yield return null;
        }
        camera.RetargetWorldFocus(IntroLookPoint(bossCenter, bossDriver, 1f));
        // A zero-length crane never enters the loop, so the callback is fired here to make sure
        // the card is still offered exactly once.
        if (!leadFired) onLeadReached?.Invoke();
    }

    // Shows the title card if it isn't up yet, holds it, fades it out, and always hides it at the end
    // (also when the coroutine is stopped).
    internal IEnumerator PlayBossTitleCard(Task<CutsceneTitleMenu> cardTask, float holdSeconds, CutsceneTitleMenu alreadyShown = null)
    {
        CutsceneTitleMenu card = alreadyShown;
        try
        {
            if (card == null)
            {
                yield return GridTitleCardSequence.AwaitCardLoad(cardTask);
                card = TryShowBossTitleCard(cardTask);
            }
            // Only the hold is skipped for a non-positive value; the fade-out still runs.
            if (holdSeconds > 0f) yield return new WaitForSecondsRealtime(holdSeconds);
            if (card != null) yield return card.FadeOutAndWait(IntroTitleCardFadeOutSeconds);
        }
        finally
        {
            // A zero-duration hide runs from finally, so a card is never left on screen if this
            // coroutine is stopped mid-hold or mid-fade.
            if (card != null) card.HideMenu(0f, 0f);
        }
    }

    /// <summary>Resolves the card if its load finished and shows it; returns null otherwise.</summary>
    private CutsceneTitleMenu TryShowBossTitleCard(Task<CutsceneTitleMenu> cardTask)
    {
        // Returns null while the load is still pending or failed, so calling this early in the
        // crane just defers showing to PlayBossTitleCard.
        CutsceneTitleMenu card = GridTitleCardSequence.ResolveCard(cardTask);
        if (card == null) return null;
        card.Show(
            Localization.T(IntroTitleKey),
            Localization.T(IntroSubtitleKey),
            IntroTitleCardFadeInSeconds);
        return card;
    }

    // The driver's look point along the scream crane, or the footprint center without a driver.
    private Vector3 IntroLookPoint(Vector3 bossCenter, GoldSnakeVisualDriver bossDriver, float normalizedT)
    {
        if (bossDriver != null) return bossDriver.ScreamCraneWorldLookPoint(normalizedT);
        return bossCenter;
    }

    private void ActivateBossResponse(GridCharacterVisual bossVisual, string responseName)
    {
        bossVisual?.Representation?.responseHandler?.ActivateResponse(responseName);
    }

    // World center of the boss's 3x3 footprint, raised to character height.
    private Vector3 BossFootprintCenter(GridExplorationContext context)
    {
        RoomObject boss = context?.GridManager?.CurrentRoom?.GetObject(BossObjectId);
        GridWorldLayout layout = context?.GridManager?.WorldLayout;
        // Without a readable position the origin is returned, so the camera and boss visual fall
        // back to world zero.
        if (boss?.pos == null || boss.pos.Length < 2) return Vector3.zero;
        // Without a layout, raw grid coordinates are used as world X/Z with no height offset.
        if (layout == null) return new Vector3(boss.pos[0], 0f, boss.pos[1]);
        return layout.GridToWorldObject(boss.pos[0], boss.pos[1], BossFootprintWidth, BossFootprintHeight)
            + Vector3.up * GridWorldLayout.CharacterVisualOffset.y;
    }

    private void SubscribeCombat(GridExplorationContext context)
    {
        GridCombatCoordinator coordinator = context?.CombatCoordinator;
        // Re-entering with the same coordinator keeps the existing handlers instead of adding them
        // twice.
        if (coordinator == null || subscribedCoordinator == coordinator) return;
        // Handlers on a previous coordinator are removed first so only one coordinator drives this
        // behavior.
        UnsubscribeCombat();
        subscribedCoordinator = coordinator;
        coordinator.OnEnemyDefeated += HandleEnemyDefeated;
        coordinator.OnCombatEnded += HandleCombatEnded;
    }

    private void UnsubscribeCombat()
    {
        if (subscribedCoordinator == null) return;
        subscribedCoordinator.OnEnemyDefeated -= HandleEnemyDefeated;
        subscribedCoordinator.OnCombatEnded -= HandleCombatEnded;
        subscribedCoordinator = null;
    }

    // When the boss falls it releases everyone it swallowed, then the victory finale runs.
    internal void HandleEnemyDefeated(string enemyId, string sourceObjectId, int xpValue)
    {
        // Guards against the defeat event firing again for the boss, which would otherwise release
        // the swallowed twice and queue a second finale.
        if (sourceObjectId != BossObjectId || bossDefeated) return;
        bossDefeated = true;
        // Released before the finale so swallowed party members are back on the grid when the run
        // ends.
        bossAI?.ForceRegurgitateAll();

        // Captured into a local so the finale keeps this context even if the field is later
        // replaced.
        GridExplorationContext context = ctx;
        context?.Game?.StartCoroutine(RunVictoryFinale(context));
    }

    // If combat ends without the boss's defeat, release anyone still swallowed.
    internal void HandleCombatEnded()
    {
        // Combat ending after a defeat is ignored here, since the defeat handler has already
        // released everyone.
        if (!bossDefeated) bossAI?.ForceRegurgitateAll();
    }

    internal IEnumerator RunVictoryFinale(GridExplorationContext context)
    {
        // The finale runs at most once per behavior instance.
        if (finaleRunning) yield break;
        finaleRunning = true;
        // SuspendsWorldActions reads this flag, so raising it again here reuses the same hold the
        // intro uses.
        encounterActive = true;   // hold world actions while the finale plays
        // Scaled time, unlike the intro waits, so this delay stretches or stops with the game's
        // time scale.
        yield return new WaitForSeconds(1.6f);
        yield return LabyrinthEloilNpc.PlaySmokebombAppear(context);
        List<string> lines = new List<string> { VictoryLineKey };
        lines.AddRange(HallOfHeroesPolicy.ExitLineKeys(GameManager.SelectedGamePackId));
        yield return LabyrinthEloilNpc.PlayLineKeys(context, lines);
        yield return RoomFadeUtility.FadeOutAndDeactivate(context.GridManager?.CurrentRoomContainer);
        context.Game?.EndDlcRun(victory: true);
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
        // No-op: the encounter starts on room entry.
    }

    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
        // No-op: no interactions in the boss chamber.
    }

    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result,
        GridExplorationContext context)
    {
        // No-op: no search rewards or stateful skill checks in the boss chamber.
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        UnsubscribeCombat();
        // Cleanup order mirrors setup: handlers, turn override, footprint, then the AI's gold
        // coat, so nothing keeps referring to the dropped AI.
        context?.CombatCoordinator?.ClearAiTurnOverride(BossEnemyId);
        context?.GridManager?.CharacterVisuals?.SetEntityVisualFootprint(BossObjectId, 1, 1);
        bossAI?.ClearGoldCoat();
        bossAI = null;
        // Clears the hold even if the finale was still running, since leaving the room ends it.
        encounterActive = false;
        Debug.Log("[FinalBossRoomBehavior] Room exit");
    }
}
