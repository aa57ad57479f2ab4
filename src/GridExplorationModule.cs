/*
 * Builds the grid dungeon's services in one constructor and connects them through callbacks,
 * events and setter calls; Dispose later undoes the hooks on objects that outlive the module. Many
 * services are built before the ones they depend on, so lambdas capture locals or properties that
 * are still null at that point (exitDetector, saveResume, CombatCoordinator, ChargeTracker) and
 * read them only when invoked. Setter calls such as SetTurnCoordinator, SetPortalCoordinator and
 * Lifecycle.SetCollaborators fill in the remaining links once those objects exist. One predicate,
 * worldActionsHeld, is shared by the player controller, camp, hold monitor and portal items to
 * decide when the scene is frozen.
 */
using System;
using System.Collections.Generic;
using MelsaVik.FirebaseRest;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Composition root for the dungeon: constructs the exploration services
/// (movement, scripted narration, room transitions, sessions, lifecycle)
/// and the single-player controller, wires them together, and tears them
/// down.
/// </summary>
public class GridExplorationModule
{
    /// <summary>
    /// Kept only so Dispose can clear the phone-mic source it set on this UI manager.
    /// </summary>
    private readonly GameUIManager uiManagerForPhoneMic;
    private readonly PromptUIHandler promptForSpeech;
    /// <summary>
    /// Session-scoped game manager on which the portal and blast item appliers were registered;
    /// Dispose sets both back to null through this reference.
    /// </summary>
    private readonly GameManager gameManagerForPortalItems;
    /// <summary>
    /// Assigned only when gameManager.Progression is non-null, together with the handler below;
    /// Dispose unsubscribes only when both are set.
    /// </summary>
    private readonly PartyProgression progressionForXpFloat;
    /// <summary>
    /// Stored as a field so Dispose can remove the same delegate instance it added; a fresh lambda
    /// would not match and would stay subscribed.
    /// </summary>
    private readonly Action<string, int> personalXpFloatHandler;
    /// <summary>
    /// Not exposed as properties; these three are held only so Dispose can dispose them.
    /// </summary>
    private readonly GridOpportunityAttackController opportunityAttacks;
    private readonly GridCombatOpeningInterrupts combatOpeningInterrupts;
    private readonly GridCombatOutlinePresenter combatOutlines;

    /// <summary>Owns room-switch orchestration: core state, transitions, return.</summary>
    public GridRoomLifecycle Lifecycle { get; }
    /// <summary>Exposed for test / inspector access; sessions own day flow.</summary>
    public GridDialogueManager DialogueManager { get; }
    /// <summary>Examine / loot / skill checks and the rest of the session flow.</summary>
    public GridSessionControllers SessionControllers { get; }
    /// <summary>Rest camp, downed and dead state.</summary>
    public GridCampCoordinator CampCoordinator { get; }
    /// <summary>Player input / state machine.</summary>
    public GridPlayerController PlayerController { get; }
    /// <summary>Turn orchestration.</summary>
    public GridTurnBasedCoordinator TurnCoordinator { get; }
    /// <summary>Combat session lifecycle + simulants AI.</summary>
    public GridCombatCoordinator CombatCoordinator { get; }
    /// <summary>Per-action cooldowns and charges.</summary>
    public GridActionChargeTracker ChargeTracker { get; }
    /// <summary>Merchant trade.</summary>
    public GridMerchantCoordinator MerchantCoordinator { get; }
    /// <summary>Enterable room objects: enter, leave, eject.</summary>
    public GridEnterableExitCoordinator EnterableExitCoordinator { get; private set; }
    /// <summary>Binary portal-stone gates: link, walk, travel.</summary>
    public GridPortalCoordinator PortalCoordinator { get; private set; }

    /// <summary>Classic hole fall + stand-up prompt + host relay.</summary>
    public GridHoleFallCoordinator HoleFalls { get; private set; }

    /// <summary>Ledge falls with fall damage.</summary>
    public GridLedgeFallCoordinator LedgeFalls { get; private set; }

    /// <summary>Player-initiated jump (Leap), toss, and landing hazards.</summary>
    public GridJumpCoordinator Jumps { get; private set; }

    /// <summary>Chat: speaks player messages aloud through the speech bubbles.</summary>
    public GridChatController ChatController { get; private set; }

    /// <summary>Free-floating dialogue bubbles for speakers outside a dialogue.</summary>
    public GridSpeechBubbles Speech { get; private set; }

    /// <summary>
    /// Item piles on grid cells and their ground markers.
    /// </summary>
    public GridPileCoordinator PileCoordinator { get; private set; }
    /// <summary>World-hold safety net: releases exploration freezes/vote when no
    /// hold source is still active (covers any orphaned hold).</summary>
    public GridWorldHoldMonitor WorldHoldMonitor { get; }
    /// <summary>Microphone-triggered cinematic camera reactions.</summary>
    public GridCinematicDirector CinematicDirector { get; }

    /// <summary>Receives phone microphone levels through the room service.</summary>
    public PhoneMicLevelReceiver PhoneMicReceiver { get; }

    /// <summary>Random encounters, held back while a camp is active.</summary>
    public GridRandomEncounterCoordinator RandomEncounterCoordinator { get; private set; }

    /// <summary>Blast detonation and destruction of room objects.</summary>
    public GridExplosionCoordinator ExplosionCoordinator { get; private set; }

    /// <summary>
    /// Builds and wires all services of the exploration module.
    /// </summary>
    public GridExplorationModule(
        GameManager gameManager,
        GameUIManager uiManager,
        RoomService roomService,
        GridManager gridManager,
        GridCameraController cameraController,
        SkillCheckPhaseUIManager skillCheckUIManager,
        IFunctionsCommunicator functionsCommunicator,
        IGridCommunicator preSuppliedCommunicator,
        GridDiceLauncher preSuppliedDiceLauncher)
    {
        // Sequences left from any previous run are cleared before anything
        // can spawn a new one (room load).
        ScriptedDialogueSequence.ResetActiveSequences();
        // Without a communicator from the caller, a REST communicator is built with every
        // dependency passed as null.
        var gridCommunicator = preSuppliedCommunicator
                               ?? new RestGridCommunicator(
                                   restClient: null,
                                   sseTransport: null,
                                   idTokenProvider: null,
                                   config: null
                               );
        
        // === Build services ===
        var playerController = new GridPlayerController();
        // The controller is created first because most later services take it as a constructor
        // argument.
        PlayerController = playerController;
        playerController.Initialize(gridCommunicator, null);
        // Route the shared move writer through RoomService (SD6 Sc 1).
        playerController.BindMoveSubmissions(roomService);

        // SD7031: swing-landing choreography — shared projection in singleplayer.
        playerController.SetSwingChoreographer(
            new GridSwingChoreographer(gameManager, gridManager));

        // Passed only to the lifecycle below.
        var environmentController = new GridEnvironmentController();
        // The grid-room gate is an explicit predicate on the session port.
        IGameSessionPort sessionPort = gameManager;
        // The room-active check is a lambda, so GridRoomActive is read through the session-port
        // interface on every call rather than once here.
        var movementTickLoop = new MovementTickLoop(
            gameManager,
            () =>
                sessionPort.GridRoomActive,
            playerController);
        // Passed only to the lifecycle, which drives room switches with it.
        var roomTransitionManager = new GridRoomTransitionManager(
            gameManager,
            gridManager,
            playerController,
            cameraController,
            gridCommunicator
        );

        var dialogueManager = new GridDialogueManager(
            gameManager,
            uiManager,
            roomService
        );
        // The functions communicator is optional; without it the dialogue manager is simply not
        // given one.
        if (functionsCommunicator != null)
        {
            dialogueManager.SetFunctionsCommunicator(functionsCommunicator);
        }

        DialogueManager = dialogueManager;

        // Free-floating speech bubbles (SD6 Sc 11, SD7-009): talking outside
        // a dialogue reuses the prompt's bubble prefab bound to a speaker's
        // sprite. The stage resolves characters through the live
        // GridManager, so characters who appear later need no rewiring.
        var prompt = uiManager != null ? uiManager.promptUIHandler : null;
        // With no UI manager or no prompt handler, speech stays null; every later consumer (chat,
        // dialogue bubbles, dialogue menu, world effects) then receives null instead of a bubble
        // presenter.
        var speech = prompt != null
            ? GridSpeechBubbles.Create(prompt,
                GridSpeechStage.Create(
                    visuals: () =>
                        gridManager != null ? gridManager.CharacterVisuals : null,
                    space: () => prompt.CanvasSpace),
                nameOf: playerId =>
                    ExecutionOrderNaming.RosterNameOrNull(
                        gameManager != null ? gameManager.players : null,
                        playerId))
            : null;
        Speech = speech;
        // Kept so Dispose can detach the speech stage again.
        promptForSpeech = prompt;
        // The prompt gets a second stage of its own, built from the same lookups, whose keep-clear
        // list also collects the free bubbles' footprints so the two kinds of bubble avoid each
        // other; without free bubbles nothing extra is kept clear.
        if (prompt != null)
        {
            prompt.SetSpeechStage(GridSpeechStage.Create(
                visuals: () =>
                    gridManager != null ? gridManager.CharacterVisuals : null,
                space: () => prompt.CanvasSpace,
                alsoKeepClear: speech != null
                    ? (Action<List<Rect>>)speech.CollectFootprints
                    : null));
        }

        // Called even when speech is null, so the dialogue manager must cope with a missing
        // presenter.
        dialogueManager.SetDialogueBubblePresenter(speech);
        dialogueManager.SetSpeakerAnimator(
            new GridDialogueSpeakerAnimator(gridManager));

        // Inline dialogue menu built on the speech bubbles; prewarmed
        // together with the combat banner.
        var dialogueMenuPresenter = new GridDialogueMenuPresenter(speech);
        dialogueManager.SetDialogueMenuPresenter(dialogueMenuPresenter);
        // The menu and the static combat banner are prewarmed here, at module build time, rather
        // than on first use.
        dialogueMenuPresenter.Prewarm();

        GridCombatBannerPopup.Prewarm();

        // The grid manager is handed over here, after the presenters and speaker animator are set.
        dialogueManager.SetGridManager(gridManager);
        // The player controller asks the dialogue manager through this delegate whether a player
        // is inside a choice dialogue.
        playerController.SetDialogueEngagementQuery(dialogueManager.IsPlayerEngagedInChoiceDialogue);

        // Declared null before the session controllers so their isTransitioning lambda can capture
        // it; until the detector is assigned further down, that lambda returns false.
        GridExitDetector exitDetector = null;

        var sessionControllers = new GridSessionControllers(
            gameManager,
            gridManager,
            playerController,
            cameraController,
            skillCheckUIManager,
            roomService,
            gridCommunicator,
            isTransitioning: () =>
                exitDetector != null && exitDetector.IsTransitioning);
        // A dice launcher from the caller replaces whatever the session controllers would use;
        // without one nothing is set.
        if (preSuppliedDiceLauncher != null)
        {
            sessionControllers.SetDiceLauncher(preSuppliedDiceLauncher);
        }

        // Assigned before the skill-check lambda below, which reads the local, not this property.
        SessionControllers = sessionControllers;

        // Dialogue checks run through the manual skill-check controller;
        // without one the roll is aborted.
        dialogueManager.SetManualSkillCheckStarter(
            (playerId, objectId, actionId, check, focus, onResolved, onAborted) =>
            {
                // The manual controller is looked up when a dialogue check starts, not when the
                // lambda is built, so a controller created later in the session is still found.
                var manual = sessionControllers.ManualSkillCheck;
                if (manual == null)
                {
                    Debug.LogWarning("[GridExplorationModule] Manual dialogue check " +
                                     "requested before the manual controller exists; " +
                                     "aborting the roll");
                    // Invoking onAborted lets the dialogue resume its abort path instead of
                    // waiting for a roll that never comes.
                    onAborted?.Invoke();
                    return;
                }

                // standalone is always true for rolls started from dialogue; every other argument
                // is passed through unchanged.
                manual.StartManualSkillCheck(
                    playerId,
                    objectId,
                    actionId,
                    check,
                    focus,
                    onResolved,
                    standalone: true,
                    onAborted: onAborted);
            });


        // Player chat is spoken through the free bubbles; with no bubbles the say callback is
        // null.
        var chatController = new GridChatController(
            say: speech != null
                ? (Action<string, string>)speech.SayAloud
                : null);
        // Chat is told whether the player is in any dialogue, a wider test than the
        // choice-dialogue query given to the player controller.
        chatController.SetDialogueEngagementQuery(
            dialogueManager.IsPlayerInDialogue);
        ChatController = chatController;

        // Built before camp, exit detection, combat and the rest, which are attached later through
        // SetCollaborators because several of them take the lifecycle in their own constructors.
        Lifecycle = new GridRoomLifecycle(
            gameManager,
            uiManager,
            roomService,
            gridManager,
            cameraController,
            gridCommunicator,
            playerController,
            dialogueManager,
            roomTransitionManager,
            environmentController,
            movementTickLoop,
            sessionControllers,
            functionsCommunicator,
            chatController,
            gameManager.DrawingCommunicator,
            speech);

        // Plain-dialogue channels hand control back here (exit 0); choice
        // sequences resume from their own helpers. Idempotent on both sides.
        dialogueManager.SetMovementResumer(Lifecycle.ResumeMovement);
        // Pauser and resumer are bound to the lifecycle, so dialogue controls movement only
        // through it.
        dialogueManager.SetMovementPauser(Lifecycle.PauseMovement);

        // SD6 Sc 16: the dialogue-focus frame — the camera focuses the
        // current speaker's room object, occlusion fades the props
        // between the camera and them — with one revert.
        dialogueManager.SetCameraFramer(
            npcObjectId => cameraController?.FocusOnRoomObject(
                Lifecycle.ExplorationContext, npcObjectId, true,
                GridCameraController.FocusProfile.Dialogue),
            () => cameraController?.SetFocusOnMapCenter());
        // The fade and its release share the hold key "focused-dialogue"; changing one without the
        // other leaves props faded.
        dialogueManager.SetOcclusionFader(
            npcObjectId => gridManager.OcclusionFader.FadeAroundSpeaker(
                "focused-dialogue", npcObjectId, null,
                () => dialogueManager.HasExclusiveSession, 0f),
            () => gridManager.OcclusionFader.ReleaseHold(
                "focused-dialogue"));

        // Scripted speech, an open answer round, an exclusive dialogue
        // session, a stealth detection roll or a world-suspending room
        // behaviour freezes the whole scene.
        bool worldActionsHeld()
        {
            // Checked first: any scripted sequence, an open answer round or an exclusive dialogue
            // session holds the world at once.
            if (ScriptedDialogueSequence.IsAnyActive
                || gameManager.GridAnswerRound.IsActive
                || dialogueManager.HasExclusiveSession)
            {
                return true;
            }

            // A missing stealth controller counts as not resolving, so it never holds the world.
            bool skillCheckActive = sessionControllers.Stealth?.IsResolvingDetection == true;
            if (skillCheckActive)
            {
                return true;
            }
            // Only room behaviours that implement IWorldSuspendingRoomBehavior can hold the world;
            // any other behaviour, or none, yields false.
            var behavior = Lifecycle.ActiveBehavior
                           as IWorldSuspendingRoomBehavior;
            return behavior?.SuspendsWorldActions == true;
        }

        // The predicate is read at call time, so holds that start after construction are seen
        // without rewiring.
        playerController.SetWorldSuspensionQuery(worldActionsHeld);

        // From here on the session controllers' isTransitioning lambda and the enterable and
        // portal-item gates below see the real detector.
        exitDetector = new GridExitDetector(
            gameManager,
            gridManager,
            sessionControllers,
            movementTickLoop,
            Lifecycle
        );

        // Declared null first so the camp's writeDlcSave lambda can capture it; the save
        // coordinator is built next and needs the camp's counter callback, so each one refers to
        // the other.
        GridSaveResumeCoordinator saveResume = null;
        // The ChargeTracker getter returns null until the tracker is assigned further down, so the
        // camp must not read it during construction.
        var campCoordinator = new GridCampCoordinator(
            gameManager,
            gridManager,
            playerController,
            gridCommunicator,
            Lifecycle,
            writeDlcSave: () =>
                saveResume?.WriteDlcSaveOnRoomEnter(),
            chargeTracker: () =>
                ChargeTracker,
            isRestVotingSuspended: () =>
                dialogueManager.IsDialogueActive
                || (CombatCoordinator != null
                    && CombatCoordinator.InCombat)
                || worldActionsHeld());

        // Built after the camp because it takes campCoordinator.ApplyPendingResumeRestCounters;
        // from here the camp's writeDlcSave lambda reaches a real coordinator.
        saveResume = new GridSaveResumeCoordinator(
            gameManager,
            applyResumeRestCounters:
                campCoordinator.ApplyPendingResumeRestCounters,
            chargeTracker: () =>
                ChargeTracker);

        CampCoordinator = campCoordinator;
        // The monitor polls the same worldActionsHeld predicate used by the player controller and
        // the camp.
        WorldHoldMonitor = new GridWorldHoldMonitor(
            gameManager, worldActionsHeld, gridCommunicator);
        // Subscribed before Start so a release is never missed; each release also tells the camp
        // that rest voting may resume.
        WorldHoldMonitor.OnReleased += campCoordinator.NotifyRestVotingResumed;
        WorldHoldMonitor.Start();
        // The receiver is given a real-time clock and a check for whether narration is playing;
        // both are lambdas read when used.
        PhoneMicReceiver = new PhoneMicLevelReceiver(
            roomService,
            () => Time.realtimeSinceStartup,
            () => TextSpeaker.Instance != null
                  && TextSpeaker.Instance.IsNarrationPlaying);
        PhoneMicReceiver.Start();
        // Remembered so Dispose can detach the source from the same UI manager.
        uiManagerForPhoneMic = uiManager;
        uiManager?.SetPhoneMicSource(PhoneMicReceiver);
        // Microphone-triggered cinematic reactions.
        CinematicDirector = new GridCinematicDirector(
            gameManager,
            micSource: () =>
                uiManager != null ? uiManager.MicrophoneTalking : null,
            micFeatureEnabled: () =>
                GameSettings.EnableMicrophoneTalking,
            isRoomActive: () =>
                sessionPort.GridRoomActive,
            new GridCameraCinematicPort(cameraController, gridManager),
            canPublish: () =>
                gridCommunicator.IsConnected,
            publishState: (available, active) =>
                gridCommunicator.SetCinematicState(available, active),
            setTalkingVisual: (playerId, talking) =>
            {
                // The talking flag is set only when the grid exists and a visual is found for that
                // player; otherwise the call does nothing.
                if (gridManager != null
                    && gridManager.CharacterVisuals.TryGetPlayerVisual(
                        playerId, out var talkVisual) && talkVisual != null)
                {
                    talkVisual.SetTalkingState(talking);
                }
            });
        // Subjects the director puts on camera are passed to the occlusion fader.
        CinematicDirector.SetOnCameraSubjectsSink(subjects => gridManager.OcclusionFader.SetCinematicOnCameraSubjects(subjects));
        CinematicDirector.Start();

        // With no UI manager the turn coordinator gets a null canvas transform; the downed check
        // comes from the camp.
        TurnCoordinator = new GridTurnBasedCoordinator(
            gameManager,
            gridManager,
            playerController,
            gridCommunicator,
            gameManager,
            uiManager != null ? uiManager.canvas.transform : null,
            isDowned: campCoordinator.IsDowned);
        // The session controllers were built before the turn coordinator existed, so they receive
        // it here.
        sessionControllers.SetTurnCoordinator(TurnCoordinator);

        // === Combat session ===
        var combatRoster = new GridEnemyRoster(
            gameManager.Stats,
            gridManager,
            playerController,
            gridCommunicator);

        // Footprint results from the action resolver feed these flashes through
        // onFootprintResolved.
        var areaFlashes = new GridAoeFlashPresenter(gridManager);

        // One call covers every producing path: singleplayer AI AND checked
        // player actions AND fallback turns AND opportunity attacks — the
        // panel sees both sides no matter who acted.
        var combatFeed = new GridCombatFeedPublisher(
            gridManager, gridCommunicator, gameManager);

        // CombatCoordinator is still null here, so the exclusion check guards against null; until
        // combat exists no id is excluded.
        var actionResolver = new GridActionResolver(
            logicProvider: () =>
                gridManager.Logic,
            stats: gameManager.Stats,
            isExcluded: id =>
                CombatCoordinator != null && CombatCoordinator.IsCombatExcluded(id),
            onFootprintResolved: areaFlashes.HandleFootprintResolved,
            onAttackRoll: combatFeed.Add);
        // Random.Range with int arguments excludes the upper bound, so the d20 yields 1 through
        // 20.
        actionResolver.SetD20Provider(() => UnityEngine.Random.Range(1, 21));

        // Per-turn action charges (cooldowns + charges; SD6 Round 1 Review).
        // The tracker is the authority the AI composes from and the panel
        // greys from, so the player's and the enemies' views agree.
        var chargeTracker = new GridActionChargeTracker(
            deckActionsFor: entityId =>
                gameManager.ActionKit?.ComposeKit(entityId)
                ?? gameManager.Stats.Get(entityId)?.availableActions,
            trackedEntityIds: () =>
            {
                // A new list is built on each call: every player key, plus every companion key
                // when a companion party exists.
                var entities = new List<string>(gameManager.players.Keys);
                if (gameManager.CompanionParty != null)
                {
                    entities.AddRange(gameManager.CompanionParty.Companions.Keys);
                }

                return entities;
            },
            publish: (entityId, actions, charges) =>
            {
                // Publishes only for players and companions, and only while connected; enemy
                // charges are tracked but never sent.
                if ((gameManager.players.ContainsKey(entityId)
                     || (gameManager.CompanionParty != null &&
                         gameManager.CompanionParty.Companions.ContainsKey(entityId)))
                    && gridCommunicator.IsConnected)
                {
                    gridCommunicator.PublishPlayerGridActions(
                        entityId, actions, charges);
                }
            });
        // From here the camp's and save coordinator's ChargeTracker getters return this tracker.
        ChargeTracker = chargeTracker;

        // Two AIs share the resolver and charge tracker. This one uses its default sides; the
        // second decides sides per call: another entity is an opponent if it is on the Enemies
        // team or marked hostile, and an ally if it is the actor itself or a non-Enemies entity
        // not marked hostile. For example, a non-Enemies NPC marked hostile counts as an opponent
        // and not an ally. Friendly fire is read from GameSettings on each call. The second AI is
        // passed to combat as the companion AI.
        GridEnemyTurnAI simulantsAI = new GridEnemyTurnAI(
            gameManager,
            gameManager.Stats,
            gridManager,
            playerController,
            actionResolver,
            TurnCoordinator,
            isExcluded: id =>
                CombatCoordinator != null && CombatCoordinator.IsCombatExcluded(id),
            chargeTracker: chargeTracker);

        // Second AI for fights in which hostile NPCs and friendly fire
        // change who counts as an enemy.
        GridEnemyTurnAI simulantsAIWithJealousy = new GridEnemyTurnAI(
            gameManager,
            gameManager.Stats,
            gridManager,
            playerController,
            actionResolver,
            TurnCoordinator,
            isExcluded: id =>
                CombatCoordinator != null && CombatCoordinator.IsCombatExcluded(id),
            isOpponent: (actor, other) =>
                other.Id != actor.Id
                && (other.team == Team.Enemies
                    || (CombatCoordinator != null
                        && CombatCoordinator.IsHostile(other.Id))),
            isAlly: (actor, other) =>
                other.Id == actor.Id
                || (other.team != Team.Enemies
                    && (CombatCoordinator == null
                        || !CombatCoordinator.IsHostile(other.Id))),
            useFriendlyFire: () =>
                GameSettings.FriendlyFireEnabled,
            chargeTracker: chargeTracker);

        // After this assignment the null guards in earlier lambdas (resolver exclusion, AI sides,
        // rest voting) start consulting combat state.
        CombatCoordinator = new GridCombatCoordinator(
            gameManager.Stats,
            gridManager,
            playerController,
            TurnCoordinator,
            combatRoster,
            actionResolver,
            simulantsAI,
            gameManager,
            humanPlayerIds: () => gameManager.players.Keys,
            isDowned: campCoordinator.IsDowned,
            chargeTracker: chargeTracker,
            communicator: gridCommunicator,
            showSystemLine: dialogueManager.ShowSystemLine,
            showCombatBanner: GridCombatBannerPopup.Present,
            companionAi: simulantsAIWithJealousy);

        // Blast detonation, NPC promotion in the footprint and combat start.
        ExplosionCoordinator = new GridExplosionCoordinator(
            logic: () => gridManager.Logic,
            authoringLookup: id => gridManager.FindRoomObjectById(id),
            actionResolver: actionResolver,
            interactionResolver: () => playerController.InteractionResolver,
            promoteNpcsInFootprint: (cx, cy, r, beforeThreats) =>
                CombatCoordinator.PromoteNpcsInFootprint(cx, cy, r, beforeThreats),
            inCombat: () => CombatCoordinator.InCombat,
            startCombatIfEnemiesAlive: cause => CombatCoordinator.StartCombatIfEnemiesAlive(cause),
            refreshTurnOrder: () => CombatCoordinator.RefreshTurnOrder(),
            presenter: new GridExplosionPresenter(() => gridManager, gameManager));

        // The explosion lambdas above call CombatCoordinator without a null check, which holds
        // because it is assigned first. When an enemy is defeated, its charges are dropped from
        // the tracker.
        CombatCoordinator.OnEnemyDefeated += (enemyId, _, _) => chargeTracker.Forget(enemyId);

        // Per-round reaction budget (one per combatant per round).
        var reactionTracker = new GridReactionTracker();
        // The reaction budget is reset when combat starts and again when it ends, and is also told
        // about each turn start.
        TurnCoordinator.OnTurnStarted += reactionTracker.OnTurnStarted;
        CombatCoordinator.OnCombatStarted += reactionTracker.Reset;
        CombatCoordinator.OnCombatEnded += reactionTracker.Reset;
        // The same tracker goes to the opportunity-attack controller below; its opportunity
        // defence comes from equipment totals and is 0 when there is no equipment.
        CombatCoordinator.SetReactionTracker(reactionTracker);

        // === Opportunity attacks ===
        opportunityAttacks = new GridOpportunityAttackController(
            playerController,
            TurnCoordinator,
            gameManager.Stats,
            gridManager,
            actionResolver,
            combatFeed,
            reactionTracker,
            gameManager,
            () => CombatCoordinator != null && CombatCoordinator.InCombat,
            entityId =>
                gameManager.ActionKit?.ComposeKit(entityId)
                ?? gameManager.Stats.Get(entityId)?.availableActions,
            ActionCatalog.Get,
            campCoordinator.IsDowned,
            id => CombatCoordinator != null && CombatCoordinator.IsCombatExcluded(id),
            entityId =>
                gameManager.Equipment?.EquippedEffectTotal(entityId, EventEffectKind.OpportunityDefense) ?? 0);

        // === Progression (stateless in world) ===
        var progression = gameManager.Progression;
        // Progression is optional; without it no kill XP, level-up processing or XP floats are
        // wired.
        if (progression != null)
        {
            // The session reads whether a fight is currently running.
            progression.ConfigureSession(
                () => CombatCoordinator != null && CombatCoordinator.InCombat,
                communicator: gridCommunicator,
                showSystemLine: dialogueManager.ShowSystemLine);
            // A second OnEnemyDefeated subscriber, next to the charge-tracker one; it is added
            // only when progression exists.
            CombatCoordinator.OnEnemyDefeated += (enemyId, sourceObjectId, xpValue) =>
            {
                // Section-qualified: the same object id killed in another
                // section must be a new key.
                string sectionId = gameManager.DlcGameManager?.CurrentSectionId ?? "unknown";
                // With section "s2", no source object and enemy "e7" the key is "kill:s2:e7"; the
                // same object id in another section produces a different key. A missing section id
                // is written as "unknown".
                progression.GrantKillXp(
                    $"kill:{sectionId}:{sourceObjectId ?? enemyId}",
                    xpValue);
            };
            // Pending level-ups are processed only when a fight ends.
            CombatCoordinator.OnCombatEnded += progression.ProcessPendingLevelUps;
            // Personal XP gains float up over the player's character.
            progressionForXpFloat = progression;
            personalXpFloatHandler = (playerId, xp) =>
            {
                // The float is shown only when a visual exists for that player, so XP granted to a
                // player without a visual on this grid is not shown.
                if (gridManager != null
                    && gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out var xpVisual))
                {
                    CombatFloatingTextManager.SpawnTextWithUpwardFloatStyle(
                        Syretec.Localization.T("gridProgression.xpFloat", ("amount", xp)),
                        xpVisual.FloatingTextPosition,
                        fontSize: 64f,
                        color: new UnityEngine.Color32(232, 201, 106, 255),
                        popInDuration: 0.2f,
                        floatUpDistance: 110f,
                        floatDuration: 0.6f,
                        fadeOutDuration: 0.6f);
                }
            };
            progression.OnPersonalXpGranted += personalXpFloatHandler;
        }

        // Rest voting is told to resume after combat ends and after a dialogue ends, as well as
        // when the hold monitor releases.
        CombatCoordinator.OnCombatEnded += campCoordinator.NotifyRestVotingResumed;
        dialogueManager.DialogueEnded += campCoordinator.NotifyRestVotingResumed;

        // === Retroactive item pickups ===
        gameManager.Equipment?.ConfigureSession(gridCommunicator);
        // Equipment is given the communicator first; the pile coordinator also receives the
        // equipment service.
        PileCoordinator = new GridPileCoordinator(
            gameManager.PlayerInventory,
            gridManager,
            gridCommunicator,
            gameManager.Equipment,
            30);
        // The player controller receives the pile coordinator so it can act on piles.
        playerController.SetPileCoordinator(PileCoordinator);
        // Fallback corpse loot is spilled only when the DLC game manager exists, the enemy's
        // authoring allows a fallback roll, and the built loot is non-empty.
        CombatCoordinator.SetFallbackCorpseLoot((lootedObjectId, authoring, xpValue, x, y) =>
        {
            if (gameManager.DlcGameManager == null)
            {
                return;
            }

            if (!EnemyLootRules.ShouldRollFallback(authoring))
            {
                return;
            }

            // The camps-consumed count is clamped at 0, so a count of -1 is used as 0; the same
            // value picks the loot tier.
            int attempt = Mathf.Max(0, gameManager.CampsConsumed);
            // The RNG is seeded from the game code, the section (or "room" when none is set), the
            // looted object id and the attempt count, so equal inputs give the generator the same
            // seed.
            var random = EnemyLootRules.SeededRng(
                gameManager.GameCode,
                gameManager.DlcGameManager.CurrentSectionId ?? "room",
                lootedObjectId,
                attempt);
            var loot = EnemyLootRules.BuildCorpseLoot(
                random,
                authoring,
                xpValue,
                LabyrinthLootTable.TierForDay(attempt));
            if (loot.Count > 0)
            {
                PileCoordinator.SpillLootAt(x, y, loot);
            }
        });

        // === Player trade with merchants (SD6 Round 5 Review) ===
        var merchantCoordinator = new GridMerchantCoordinator(
            gridManager, gridCommunicator);
        // The session controllers query the merchant for steal grants.
        MerchantCoordinator = merchantCoordinator;
        // Steal permissions come from the merchant's shop.
        sessionControllers.SetStealGrantLookup(merchantCoordinator.HasStealGrant);

        // === Portal items / mid-room exits ===
        EnterableExitCoordinator = new GridEnterableExitCoordinator(
            gridManager,
            playerController,
            gridCommunicator,
            isEnterBlocked: () =>
                (CombatCoordinator != null && CombatCoordinator.InCombat)
                || (exitDetector != null && exitDetector.IsTransitioning),
            isPlayerDowned: campCoordinator.IsDowned,
            isPlayerDead: campCoordinator.IsDead);
        // The player controller's cell-arrival event has two subscribers: the enterable
        // coordinator here and the portal coordinator below. Entering is refused during combat or
        // a room transition.
        playerController.OnPlayerArrivedAtCell +=
            EnterableExitCoordinator.HandlePlayerArrivedAtCell;
        // The enterable coordinator also serves as the gate for the player's inside, leave and
        // arrival checks.
        playerController.SetEnterableExitGate(
            EnterableExitCoordinator.InsideObjectOf,
            EnterableExitCoordinator.TryLeave,
            EnterableExitCoordinator.HandlePlayerArrivedAtCell);
        // Combat start ejects every occupant from enterable objects and switches the soundtrack to
        // the battle theme; combat end returns to ambient.
        CombatCoordinator.OnCombatStarted += () => EnterableExitCoordinator.EjectAll("combat started");
        CombatCoordinator.OnCombatStarted += () =>
        {
            if (SoundtrackManager.Instance != null)
            {
                SoundtrackManager.Instance.PlayExclusive(TrackMapping.TrackId.BattleTheme);
            }
        };
        CombatCoordinator.OnCombatEnded += () => SoundtrackManager.Instance?.PlayAmbient();

        // Stored in a field so Dispose can dispose it.
        combatOutlines = new GridCombatOutlinePresenter(
            gridManager,
            CombatCoordinator,
            gameManager.Stats,
            gameManager);


        // A player missing from the roster, or stored as null, maps to CharacterId.None for the
        // badge; death comes from injury state in the stats.
        var occupantBadges = new GridEnterableOccupantBadgeService(
            gridManager,
            EnterableExitCoordinator,
            characterOf: pid =>
                gameManager.players.TryGetValue(pid, out var player) && player != null
                    ? player.Character
                    : CharacterId.None,
            isPlayerDead: id =>
                gameManager.Stats != null && gameManager.Stats.IsDeadFromInjuries(id));
        EnterableExitCoordinator.OnOccupancyChanged += occupantBadges.HandleOccupancyChanged;
        // The detector was built before this coordinator and receives it here.
        exitDetector.SetEnterableExitCoordinator(EnterableExitCoordinator);

        // === Binary portal stones ===
        var portalCoordinator = new GridPortalCoordinator(
            gridManager: gridManager,
            communicator: gridCommunicator,
            playerController: playerController,
            enterableCoordinator: EnterableExitCoordinator,
            getCurrentSectionId: () => gameManager.DlcGameManager?.CurrentSectionId,
            removeSavedRoomObjectState: (sectionId, objectId) => gameManager.DlcGameManager?.RemoveSavedRoomObjectState(sectionId, objectId));
        // Both combat and the exit detector receive the portal coordinator after its creation.
        PortalCoordinator = portalCoordinator;
        playerController.OnPlayerArrivedAtCell += portalCoordinator.HandlePlayerArrivedAtCell;
        CombatCoordinator.SetPortalCoordinator(portalCoordinator);
        exitDetector.SetPortalCoordinator(portalCoordinator);

        // === Falling in holes ===
        HoleFalls = new GridHoleFallCoordinator(
            gridManager: gridManager,
            communicator: gridCommunicator,
            playerController: playerController,
            stats: gameManager.Stats,
            combat: CombatCoordinator,
            coroutineRunner: gameManager);

        // === Falling off ledges ===
        var fallDamage = new GridFallDamage(gameManager.Stats);
        // Hole falls are built before this so their IsFalling check can be handed to the jumps
        // below; one fall-damage instance is shared by ledge falls and jumps.
        LedgeFalls = new GridLedgeFallCoordinator(
            gridManager: gridManager,
            playerController: playerController,
            fallDamage: fallDamage,
            coroutineRunner: gameManager);

        // === Jumping and falling ===
        Jumps = new GridJumpCoordinator(
            gridManager: gridManager,
            communicator: gridCommunicator,
            playerController: playerController,
            stats: gameManager.Stats,
            equipment: gameManager.Equipment,
            turns: TurnCoordinator,
            coroutineRunner: gameManager,
            fallDamage: fallDamage,
            id => gameManager.players.ContainsKey(id),
            isFalling: HoleFalls.IsFalling);

        // Combat receives the jump coordinator after it exists.
        CombatCoordinator.SetJumpCoordinator(Jumps);

        // === World-chat effects ===
        var worldEffectHandler = new GridWorldEffectHandler(
            game: gameManager,
            gridManager: gridManager,
            enterableCoordinator: EnterableExitCoordinator,
            forcePartyTransition: sectionId =>
                exitDetector.ForcePartyTransition(sectionId),
            pileCoordinator: () => PileCoordinator,
            sayAloud: speech != null
                ? (Action<string, string>)speech.SayAloud
                : null);
        // The world-effect handler reads the pile coordinator through a getter and can force a
        // party transition through the exit detector; it also supplies the cell-portal opener used
        // by portal items.
        sessionControllers.SetWorldEffectHandler(worldEffectHandler);

        // === Game portals (claimed portal item planted by the item) ===
        var portalItemCoordinator = new GridPortalItemCoordinator(
            dlcGameManager: () =>
                gameManager.DlcGameManager,
            dialogueManager: dialogueManager,
            openPortalAtCell: worldEffectHandler.OpenPortalAtCell,
            playerCellOf: playerId =>
            {
                // Returns null when the grid, its logic or the player's position is missing;
                // otherwise returns the player's logic cell as a tuple.
                var logicPos = gridManager?.Logic?.GetPlayerPosition(playerId);
                return logicPos.HasValue
                    ? ((int, int)?)(logicPos.Value.x, logicPos.Value.y)
                    : null;
            },
            isBlocked: () =>
                (CombatCoordinator != null && CombatCoordinator.InCombat)
                || (exitDetector != null && exitDetector.IsTransitioning)
                || campCoordinator.IsCampActive
                || worldActionsHeld());
        // Portal items are refused during combat, a room transition, an active camp or any world
        // hold. The applier is registered on the session-scoped game manager and cleared in
        // Dispose.
        gameManager.SetGridPortalItemApplier(portalItemCoordinator.TryUse);
        // gameManager is session-scoped; detach the item appliers at Dispose
        // so a later consumable use can't reach into this module's
        // torn-down grid.
        gameManagerForPortalItems = gameManager;

        // === Nuke canisters (SD6 Round 3 Review) ===
        var nukeCoordinator = new GridNukeItemCoordinator(
            gridManager: () => gridManager,
            actionResolver: actionResolver,
            gridCommunicator: gridCommunicator,
            pileCoordinator: PileCoordinator,
            coroutineRunner: gameManager,
            onObjectSwept: ExplosionCoordinator.HandleObjectDestroyed);
        // Nuke canisters sweep objects through the explosion coordinator's destroy handler; this
        // applier is also cleared in Dispose.
        gameManager.SetGridBlastItemApplier(nukeCoordinator.TryUse);

        // === Dialogue outcomes (4.3b) ===
        dialogueManager.SetOutcomeApplier(
            new GridDialogueOutcomeApplier(
                effectResolver: () =>
                    sessionControllers.EventEffectResolver,
                combatCoordinator: () =>
                    CombatCoordinator,
                game: gameManager,
                gridManager: gridManager,
                gridCommunicator: gridCommunicator));

        // === Random encounters (GridRandomEncounterCoordinator) ===
        var randomEncounters = new GridRandomEncounterCoordinator(
            gameManager,
            gridManager,
            CombatCoordinator,
            gridCommunicator,
            isCampActive: () => campCoordinator.IsCampActive);
        // The dialogue outcome applier above reads the effect resolver and the combat coordinator
        // through getters at apply time. Random encounters are held back while a camp is active.
        RandomEncounterCoordinator = randomEncounters;

        // === Interaction outcome router (GridInteractionOutcomeRouter) ===
        var outcomeRouter = new GridInteractionOutcomeRouter(
            game: gameManager,
            gridManager: gridManager,
            playerController: playerController,
            dialogueManager: dialogueManager,
            gridCommunicator: gridCommunicator,
            sessionControllers: sessionControllers,
            activeBehavior: () => Lifecycle.ActiveBehavior,
            explorationContext: () => Lifecycle.ExplorationContext,
            combatCoordinator: CombatCoordinator,
            pileCoordinator: PileCoordinator,
            merchantCoordinator: merchantCoordinator);

        // The lifecycle built earlier now receives the collaborators that were created after it,
        // including the outcome router, which reads the active behaviour and exploration context
        // back from the lifecycle.
        Lifecycle.SetCollaborators(
            campCoordinator,
            saveResume,
            exitDetector,
            outcomeRouter,
            CombatCoordinator,
            merchantCoordinator,
            EnterableExitCoordinator,
            occupantBadges,
            portalCoordinator,
            PileCoordinator,
            randomEncounters,
            ExplosionCoordinator);

        // Built last and kept only so Dispose can dispose it.
        combatOpeningInterrupts = new GridCombatOpeningInterrupts(
            CombatCoordinator,
            TurnCoordinator,
            gameManager,
            () => Lifecycle.ExplorationContext);
    }

    /// <summary>
    /// Undoes the constructor's hooks on objects that can outlive this module; null-conditional
    /// calls let it run even when a member was never assigned, for example when progression was
    /// absent.
    /// </summary>
    public void Dispose()
    {
        combatOpeningInterrupts?.Dispose();
        opportunityAttacks?.Dispose();
        HoleFalls?.Dispose();
        LedgeFalls?.Dispose();
        Jumps?.Dispose();
        combatOutlines?.Dispose();
        CombatCoordinator?.Dispose();
        TurnCoordinator?.Dispose();
        // The hold monitor and cinematic director are stopped rather than disposed.
        WorldHoldMonitor?.Stop();
        CinematicDirector?.Stop();
        PhoneMicReceiver?.Dispose();
        // Detaches the mic source from the stored UI manager before the speech stage is cleared.
        uiManagerForPhoneMic?.SetPhoneMicSource(null);
        if (promptForSpeech != null)
        {
            promptForSpeech.SetSpeechStage(null);
        }

        if (Speech != null)
        {
            // The bubble component's whole GameObject is destroyed.
            SyretecObjectUtil.DestroySafely(Speech.gameObject);
        }
        // Clears both item appliers so a later item use cannot reach this module's grid.
        gameManagerForPortalItems?.SetGridPortalItemApplier(null);
        gameManagerForPortalItems?.SetGridBlastItemApplier(null);
        if (progressionForXpFloat != null && personalXpFloatHandler != null)
        {
            // Removes the same handler instance that was added in the constructor.
            progressionForXpFloat.OnPersonalXpGranted -= personalXpFloatHandler;
        }
    }
}
