/*
 * Turns a dispatcher's InteractionResult into presentation effects. A failed result only shows its
 * localized feedback line. A successful one may first pause movement, then branch on its outcome
 * to start dialogue or combat, grant items, notify object state changes, run searches and skill
 * checks, or register steal grants, and finally reports back to the active room behavior. Every
 * item grant, whether from opening, pickup or search, goes through GrantEntry into
 * GridItemGrantService. Skill checks, searches and the disguised-creature reveal run as coroutines
 * on the game context, so their effects land after HandleInteractionResult has returned.
 * springingCreatures is shared state that keeps one object's reveal from running twice at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Gives dispatcher outcomes a small, orthogonal route. It understands neither clicks nor actions; it
/// only knows how each normalized outcome changes the presentation layer.
/// </summary>
public class GridInteractionOutcomeRouter
{
    private readonly IGridGameContext game;
    private readonly GridManager gridManager;
    private readonly GridPlayerController playerController;
    private readonly GridDialogueManager dialogueManager;
    private readonly IGridCommunicator gridCommunicator;
    private readonly GridSessionControllers sessionControllers;
    /// <summary>
    /// Both delegates are read again at each use, so they follow whichever room behavior and
    /// exploration context are current. activeBehavior is invoked without a null check, so the
    /// delegate itself must be set; its return value may be null and is guarded with ?.
    /// </summary>
    private readonly Func<IRoomBehavior> activeBehavior;
    private readonly Func<GridExplorationContext> explorationContext;
    /// <summary>
    /// The three coordinators are optional constructor arguments; when one is null, every call to
    /// it is skipped through ?. rather than failing.
    /// </summary>
    private readonly GridCombatCoordinator combatCoordinator;
    private readonly GridPileCoordinator pileCoordinator;
    private readonly GridMerchantCoordinator merchantCoordinator;

    /// <summary>
    /// Also serves as the difficulty class for automatic checks whose result carries no SkillCheck.
    /// </summary>
    private const int SearchPerceptionDc = 10;
    /// <summary>
    /// Every investigate line is shown under this one dialogue id, with the same speaker name key.
    /// </summary>
    private const string InvestigateResultDialogueId = "investigate_result";

    #region Tweakables - disguised creature reveal

    // Damage the pop-out deals to whoever opened the box.
    internal const int DisguisedCreatureSurpriseBiteDamage = 2;

    // Line key the combat start announces when a disguised creature attacks out of its box.
    public const string MimicAttacksLineKey = "gridCombat.mimicAttacks";

    // The reveal zooms the camera onto the pop-out for this long before the bite lands and combat
    // begins.
    internal const float MimicRevealZoomSeconds = 0.9f;

    // How long the camera holds on the revealed creature after combat starts, before it cuts back
    // to the wide map shot.
    internal const float MimicRevealSettleSeconds = 0.8f;

    #endregion

    /// <summary>Creatures mid-reveal. An opening already touching two heroes must not spring twice.</summary>
    private readonly HashSet<string> springingCreatures = new HashSet<string>();

    /// <summary>
    /// game and sessionControllers are dereferenced without null checks (StartCoroutine,
    /// ManualSkillCheck, EventEffectResolver in ResolveOnStep), so they must be supplied. The grid,
    /// player and dialogue references are checked before each use.
    /// </summary>
    public GridInteractionOutcomeRouter(
        IGridGameContext game,
        GridManager gridManager,
        GridPlayerController playerController,
        GridDialogueManager dialogueManager,
        IGridCommunicator gridCommunicator,
        GridSessionControllers sessionControllers,
        Func<IRoomBehavior> activeBehavior,
        Func<GridExplorationContext> explorationContext,
        GridCombatCoordinator combatCoordinator = null,
        GridPileCoordinator pileCoordinator = null,
        GridMerchantCoordinator merchantCoordinator = null)
    {
        this.game = game;
        this.gridManager = gridManager;
        this.playerController = playerController;
        this.dialogueManager = dialogueManager;
        this.gridCommunicator = gridCommunicator;
        this.sessionControllers = sessionControllers;
        this.activeBehavior = activeBehavior;
        this.explorationContext = explorationContext;
        this.combatCoordinator = combatCoordinator;
        this.pileCoordinator = pileCoordinator;
        this.merchantCoordinator = merchantCoordinator;
    }

    public void HandleInteractionResult(string playerId, InteractionResult result)
    {
        // Failures return before the switch, so the room behavior's OnInteractionResolved never
        // sees them.
        if (!result.Success)
        {
            SurfaceFailureFeedback(result);
            return;
        }

        bool skillCheckStarted = result.Outcome == InteractionOutcome.AutomaticSkillCheck
            || result.Outcome == InteractionOutcome.ManualSkillCheckRequested;
        // PausesMovement is true only for StartCombat, so in practice this pauses only for a
        // focused StartCombat result when a player controller exists.
        if (result.Focus && !skillCheckStarted && PausesMovement(result.Outcome) && playerController != null)
        {
            playerController.MovementPaused = true;
            Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] Movement paused for focused action: {result.Outcome}");
        }

        switch (result.Outcome)
        {
            case InteractionOutcome.StartDialogue:
                if (gridManager != null && dialogueManager != null)
                {
                    RoomObject obj = gridManager.FindRoomObjectById(result.ObjectId);
                    // An object that has no dialogueId starts nothing and logs nothing.
                    if (obj != null && !string.IsNullOrEmpty(obj.dialogueId))
                    {
                        game.StartCoroutine(dialogueManager.StartDialogue(obj.dialogueId, playerId, obj.id));
                    }
                }
                break;

            case InteractionOutcome.StartCombat:
                Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] Combat triggered by {playerId} attacking {result.ObjectId}");
                // Grants registered for the object, such as one from StealOpportunity, are cleared
                // before combat begins against it.
                merchantCoordinator?.ClearGrantsForObject(result.ObjectId);
                combatCoordinator?.HandleStartCombatOutcome(playerId, result.ObjectId, "gridCombat.combatStarted");
                break;

            case InteractionOutcome.ObjectDestroyed:
                HandleObjectDestroyed(result.ObjectId);
                break;

            case InteractionOutcome.ItemPickedUp:
                // The object's authored contents are granted before the pickup manager handles the
                // object itself.
                GrantObjectContents(playerId, result.ObjectId);
                GridItemPickupManager.HandlePickup(gridManager, playerId, result.ObjectId);
                break;

            case InteractionOutcome.ObjectDamaged:
                Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] {result.ObjectId} damaged by {playerId}");
                GridSmashFeedback.PlayHit(gridManager?.FindRoomObjectById(result.ObjectId));
                gridManager?.RoomObjects.NotifyObjectDamaged(result.ObjectId);
                break;

            case InteractionOutcome.ObjectUnlocked:
                Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] {result.ObjectId} unlocked by {playerId}");
                gridManager?.RoomObjects.NotifyObjectUnlocked(result.ObjectId);
                break;

            case InteractionOutcome.ObjectOpened:
                // An opened disguised creature grants no contents and never raises
                // NotifyObjectOpened; the reveal takes the place of both.
                if (gridManager?.FindRoomObjectById(result.ObjectId)?.IsDisguisedCreature == true)
                {
                    SpringDisguisedCreature(playerId, result.ObjectId);
                }
                else
                {
                    Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] {result.ObjectId} opened by {playerId}");
                    GrantObjectContents(playerId, result.ObjectId);
                    gridManager?.RoomObjects.NotifyObjectOpened(result.ObjectId);
                }
                break;

            case InteractionOutcome.Investigated:
                ShowInvestigateVerdict(playerId, result.ObjectId);
                break;

            case InteractionOutcome.ObjectClosed:
                Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] {result.ObjectId} closed by {playerId}");
                gridManager?.RoomObjects.NotifyObjectClosed(result.ObjectId);
                break;

            case InteractionOutcome.SearchComplete:
                // The roll is made when the coroutine first runs, and any payout follows only
                // after the banner delay.
                game.StartCoroutine(RunSearchOutcome(playerId, result.ObjectId));
                break;

            case InteractionOutcome.AutomaticSkillCheck:
                game.StartCoroutine(RunAutomaticSkillCheck(result));
                break;

            case InteractionOutcome.ManualSkillCheckRequested:
                {
                    // Copied into locals so the callback uses the values captured when the check
                    // was requested. These come from result.PlayerId, not from the playerId
                    // argument.
                    string rolledPlayerId = result.PlayerId;
                    string rolledObjectId = result.ObjectId;
                    string rolledActionId = result.ActionId;
                    sessionControllers.ManualSkillCheck?.StartManualSkillCheck(
                        rolledPlayerId,
                        rolledObjectId,
                        rolledActionId,
                        result.SkillCheck,
                        result.Focus,
                        rolled =>
                        {
                            // The behavior hears about every roll; only a failed roll additionally
                            // triggers the investigate or pickpocket consequence.
                            activeBehavior()?.OnSkillCheckResolved(rolledPlayerId, rolledObjectId, rolledActionId, rolled, explorationContext());
                            if (!rolled.Success)
                            {
                                HandleFailedCheckConsequence(rolledPlayerId, rolledObjectId, rolledActionId);
                            }
                        });
                    break;
                }

            case InteractionOutcome.StealOpportunity:
                Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] Steal opportunity for {playerId} on {result.ObjectId}");
                merchantCoordinator?.RegisterStealGrant(playerId, result.ObjectId);
                break;
        }

        // Runs right after the switch, so coroutines started above (dialogue, search, checks,
        // reveal) have generally not finished yet.
        activeBehavior()?.OnInteractionResolved(playerId, result, explorationContext());
    }

    private static bool PausesMovement(InteractionOutcome outcome)
    {
        return outcome == InteractionOutcome.StartCombat;
    }
    /// <summary>
    /// Resolves the roll immediately, waits for the banner before the success handler, marks
    /// non-repeatable checks as attempted, then releases the in-flight entry for this room, object
    /// and action.
    /// </summary>
    public IEnumerator RunAutomaticSkillCheck(InteractionResult dispatch)
    {
        // Falls back to an empty room id when there is no current room. The same id keys both the
        // attempt memory and the in-flight release.
        string roomId = gridManager?.CurrentRoom?.roomId ?? "";
        var memory = game.SkillCheckMemory;
        // The default is used when the skill is missing or does not parse. Parsing ignores case,
        // so "perception" resolves to Perception.
        Skill skill = Skill.Lockpicking;
        if (dispatch.SkillCheck != null
            && !string.IsNullOrEmpty(dispatch.SkillCheck.skill)
            && Enum.TryParse(dispatch.SkillCheck.skill, true, out Skill resolvedSkill))
        {
            skill = resolvedSkill;
        }
        // The fallback applies only when SkillCheck is null; in that case the DC is 10.
        int dc = dispatch.SkillCheck?.difficultyClass ?? SearchPerceptionDc;

        if (dispatch.Focus)
        {
            // Auto + focused skill checks have no dedicated UI; the world-space banner carries them.
            Debug.LogWarning($"[{nameof(GridInteractionOutcomeRouter)}] Auto + focused skill check has no dedicated UI yet; falling back to the world banner. Drive SkillCheckPhaseView from RunAutomaticSkillCheck if such a check is authored.");
        }

        var result = GridSkillCheckManager.ResolveAndPresentForPlayer(
            dispatch.PlayerId,
            game, gridManager, skill,
            dc, true,
            WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
            WorldSpaceSkillCheckBanner.ResultMode.PassFail,
            null, null, dispatch.SkillCheck?.faces);

        if (result.Success)
        {
            yield return new WaitForSeconds(WorldSpaceSkillCheckBanner.SecondsUntilResultShown);
            // The last argument is true unless the check is marked perPlayer.
            yield return GridSkillCheckManager.RunPostSuccessActionHandler(
                playerController?.InteractionResolver, memory, roomId, dispatch.PlayerId,
                dispatch.ObjectId, dispatch.ActionId, game.Progression, !(dispatch.SkillCheck?.perPlayer ?? false));
        }
        else
        {
            HandleFailedCheckConsequence(dispatch.PlayerId, dispatch.ObjectId, dispatch.ActionId);
        }

        // Both passes and failures are recorded, after the success handler has finished. Checks
        // marked repeatable are never recorded, so they can be tried again.
        if (!(dispatch.SkillCheck?.repeatable ?? false))
        {
            GridPlayerActionExhaustedSync.MarkAttempted(
                memory, gridCommunicator, roomId, dispatch.ObjectId, dispatch.ActionId, dispatch.PlayerId);
        }
        game.SkillCheckInFlightTracker?.ReleaseInFlight(roomId, dispatch.ObjectId, dispatch.ActionId);
    }

    /// <summary>
    /// Rolls a player's own Perception after they have chosen Search.
    /// </summary>
    private IEnumerator RunSearchOutcome(string playerId, string objectId)
    {
        // Search always rolls Perception against DC 10 and ignores any authored check data.
        var result = GridSkillCheckManager.ResolveAndPresentForPlayer(
            playerId, game, gridManager, Skill.Perception, SearchPerceptionDc, true,
            WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
            WorldSpaceSkillCheckBanner.ResultMode.PassFail);
        // The wait comes before the pass test, so the banner plays out on both outcomes before
        // anything is granted.
        yield return new WaitForSeconds(WorldSpaceSkillCheckBanner.SecondsUntilResultShown);

        // Only a pass pays out.
        if (!result.Success)
        {
            yield break;
        }

        var object_ = gridManager?.FindRoomObjectById(objectId);
        // Each collected entry goes through the same grant path as opened containers, including
        // overflow to a pile.
        foreach (Syretec.ItemEntry entry in GridSearchLootRule.CollectAndConsume(object_))
        {
            GrantEntry(playerId, entry);
        }
    }

    /// <summary>Consequences for a finished check that did not pass.</summary>
    private void HandleFailedCheckConsequence(string playerId, string objectId, string actionId)
    {
        // Only two action ids have consequences: investigate shows the unsure line, and pickpocket
        // provokes combat. Every other failed action ends quietly.
        if (actionId == "investigate")
        {
            ShowInvestigateLine(playerId, objectId, "dialogues.investigate.unsure");
            return;
        }
        if (actionId != "pickpocket")
        {
            return;
        }
        var object_ = gridManager?.FindRoomObjectById(objectId);
        // Example: a pickpocket on "merchant_a" guarded by "bouncer" clears grants for both ids
        // and starts combat against bouncer. With no guardedBy set, it clears and fights
        // merchant_a, once each.
        string guard = string.IsNullOrEmpty(object_?.guardedBy) ? objectId : object_.guardedBy;
        Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] Failed pickpocket by {playerId} on {objectId} " +
                  $"provokes {guard}");
        merchantCoordinator?.ClearGrantsForObject(objectId);
        if (guard != objectId)
        {
            merchantCoordinator?.ClearGrantsForObject(guard);
        }
        combatCoordinator?.HandleStartCombatOutcome(playerId, guard, "gridCombat.combatStarted");
    }

    /// <summary>
    /// Tested + succeeded reads through as a definite statement, never "you think X" — this object
    /// does not think anything, so hedging weakens the player's confidence exactly where it was won.
    /// </summary>
    private void ShowInvestigateVerdict(string playerId, string objectId)
    {
        // A missing object counts as no creature and gets the chest line.
        bool mimic = gridManager?.FindRoomObjectById(objectId)?.IsDisguisedCreature == true;
        ShowInvestigateLine(playerId, objectId, mimic ? "dialogues.investigate.mimic" : "dialogues.investigate.chest");
    }

    private void ShowInvestigateLine(string playerId, string objectId, string lineKey)
    {
        dialogueManager?.ShowNpcReactionLine(
            InvestigateResultDialogueId,
            objectId,
            "dialogues.investigate.name",
            lineKey,
            playerId);
    }

    /// <summary>
    /// Test seam for starting combat from a sprung disguised creature. When set, it is invoked instead
    /// of the combat coordinator.
    /// </summary>
    internal System.Action<string, string, string> StartCombatOverride { get; set; }

    // ──────────────────────────────────────────────────────────────────────────
    // Disguised-creature reveal.
    // ──────────────────────────────────────────────────────────────────────────
    private void SpringDisguisedCreature(string playerId, string objectId)
    {
        // HashSet.Add returns false while the id is still present, so a second open during the
        // reveal is ignored. The routine's finally removes the id, so a later open can spring
        // again.
        if (!springingCreatures.Add(objectId))
        {
            return;
        }

        Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] {playerId} opened disguised creature '{objectId}' — it springs!");
        // The achievement unlock happens synchronously, once for each spring that gets past the
        // guard.
        Syretec.Achievements.AchievementService.Unlock(Syretec.Achievements.AchievementId.SurprisedByMimic);
        game.StartCoroutine(SpringDisguisedCreatureRoutine(playerId, objectId));
    }

    /// <summary>
    /// Pauses the opener, zooms the camera onto the creature, lets its surprise bite land on the opener
    /// and then starts combat. The camera returns to the map once the reveal has settled.
    /// </summary>
    internal IEnumerator SpringDisguisedCreatureRoutine(string playerId, string objectId)
    {
        bool combatStarted = false;
        bool cameraMovedOurSet = false;
        // Captured before pausing, so an aborted reveal restores the earlier pause state instead
        // of forcing movement back on.
        bool wasPausedBefore = playerController != null && playerController.MovementPaused;
        try
        {
            // Pause the opening hero so they cannot wander off mid-reveal.
            if (playerController != null)
            {
                playerController.MovementPaused = true;
            }

            GridExplorationContext exploration = explorationContext?.Invoke();
            Vector3? focus = GridCameraController.ResolveRoomObjectFocusPosition(exploration, objectId);
            // With no focus position or no camera controller, the camera stays put, and the settle
            // wait and final cut back are both skipped.
            if (focus.HasValue && exploration?.CameraController != null)
            {
                exploration.CameraController.SetFocusOnWorldPosition(focus.Value, true, GridCameraController.FocusProfile.Closeup);
                cameraMovedOurSet = true;
            }

            // This wait happens even when the camera did not move.
            yield return new WaitForSeconds(MimicRevealZoomSeconds);

            // One damage effect of 2 is applied with target Stepper, passing the creature's id and
            // the opener's id.
            sessionControllers?.EventEffectResolver?.ApplyEffects(
                new List<EventEffect>
                {
                    new EventEffect
                    {
                        effect = EventEffectKind.Damage,
                        amount = DisguisedCreatureSurpriseBiteDamage,
                        target = EventEffectTarget.Stepper
                    }
                },
                objectId,
                playerId);
            merchantCoordinator?.ClearGrantsForObject(objectId);

            // Once combat starts, the combat flow owns the hero's movement.
            combatStarted = true;
            if (StartCombatOverride != null)
            {
                StartCombatOverride.Invoke(playerId, objectId, MimicAttacksLineKey);
            }
            else
            {
                combatCoordinator?.HandleStartCombatOutcome(playerId, objectId, MimicAttacksLineKey);
            }

            if (cameraMovedOurSet)
            {
                yield return new WaitForSeconds(MimicRevealSettleSeconds);
            }
        }
        finally
        {
            springingCreatures.Remove(objectId);
            // Movement is restored only when combat never started; otherwise the pause set above
            // stays in place for combat to manage.
            if (!combatStarted && playerController != null)
            {
                playerController.MovementPaused = wasPausedBefore;
            }

            // Cut back to the wide map shot once the reveal is done, so the player is not left
            // watching a framing that was only ever a closeup.
            if (cameraMovedOurSet)
            {
                // The exploration context is fetched again here rather than reusing the earlier
                // value.
                explorationContext?.Invoke()?.CameraController?.SetFocusOnMapCenter();
            }
        }
    }

    /// <summary>
    /// Grants the object's authored contents to the player.
    /// </summary>
    private void GrantObjectContents(string playerId, string objectId)
    {
        RoomObject source = gridManager?.FindRoomObjectById(objectId);
        // Objects that have no items list grant nothing; the loop runs only over an authored list.
        if (source?.items == null)
        {
            return;
        }

        foreach (Syretec.ItemEntry entry in source.items)
        {
            GrantEntry(playerId, entry);
        }
    }

    /// <summary>
    /// Grants one ItemEntry to its recipient, party-shared or individual, and feeds the pop-up.
    /// Overflow of an individual grant lands on the player's feet as a pile.
    /// </summary>
    private void GrantEntry(string playerId, Syretec.ItemEntry entry)
    {
        // The service skips entries whose item does not resolve, treats a qty of 0 or less as 1,
        // and sends party items to the party inventory. Individual items go to a pile at the
        // player's feet only when a pile coordinator exists and the player's inventory reports it
        // cannot accept them. A banner appears when the player's visual is found.
        GridItemGrantService.GrantEntry(game, gridManager, pileCoordinator, playerId, entry);
    }

    /// <summary>
    /// Surfaces an authored failure explanation as an on-screen system line. Does nothing when the
    /// interaction produced no feedback key, or there is no dialogue manager.
    /// </summary>
    private void SurfaceFailureFeedback(InteractionResult result)
    {
        // The null check on result comes after the caller has already read result.Success.
        if (result == null || string.IsNullOrEmpty(result.FeedbackKey) || dialogueManager == null)
        {
            return;
        }

        // The localized text can use a "count" token, which is filled from FeedbackCount.
        string line = Syretec.Localization.T(
            result.FeedbackKey,
            ("count", result.FeedbackCount));
        dialogueManager.ShowSystemLine(line);
    }

    private void HandleObjectDestroyed(string objectId)
    {
        // Logged even when there is no grid manager, in which case nothing else happens.
        Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] Object '{objectId}' destroyed");

        if (gridManager == null) return;

        var obj = gridManager.FindRoomObjectById(objectId);
        // Objects with a destroyActionId skip the smash feedback and the poof. All objects still
        // get despawned and drop their items.
        if (string.IsNullOrEmpty(obj?.destroyActionId))
        {
            GridSmashFeedback.PlayDestroyed(obj);
            if (obj?.pos != null && obj.pos.Length >= 2)
            {
                // A missing size dimension defaults to 1. For example, size [2] vanishes a 2x1
                // area starting at the object's pos.
                GridCreaturePoof.VanishAtCell(gridManager.Coordinates, obj.pos[0], obj.pos[1],
                    obj.size != null && obj.size.Length > 0 ? obj.size[0] : 1,
                    obj.size != null && obj.size.Length > 1 ? obj.size[1] : 1);
            }
        }
        // obj was looked up before despawning, so its drops and position are still readable after
        // this call.
        gridManager.RoomObjects.DestroySpawnedObject(objectId);

        // Any destroyed object can spawn its drops at its tile.
        if (obj?.drops != null && obj.pos != null)
        {
            foreach (var drop in obj.drops)
            {
                // Every drop spawns at the object's origin cell pos[0], pos[1], even for objects
                // larger than one cell.
                gridManager.RoomObjects.SpawnDropObject(drop.id, drop.prefab, obj.pos[0], obj.pos[1]);
            }
        }
    }

    public void HandlePlayerSteppedOnTrigger(string playerId, string triggerId)
    {
        if (gridManager != null)
        {
            // The trigger's visual is notified first, then declarative effects resolve, and the
            // behavior hook runs last.
            gridManager.RoomObjects.NotifyTriggerVisualAsync(triggerId);
        }

        // Declarative on-step events resolve before the active behavior's own step hook.
        sessionControllers.EventEffectResolver?.ResolveOnStep(playerId, triggerId);

        activeBehavior()?.OnPlayerSteppedOnTrigger(playerId, triggerId, explorationContext());
    }

    public void HandlePlayerSpotted(string playerId, string watcherObjectId, bool wasHidden)
    {
        GridExplorationContext exploration = explorationContext?.Invoke();
        // Sightings that arrive before an exploration context exists are logged and dropped.
        if (exploration == null)
        {
            Debug.Log($"[{nameof(GridInteractionOutcomeRouter)}] '{watcherObjectId}' saw {playerId} before the room behavior entered — ignored");
            return;
        }
        // Only behaviors that implement IVisionAwareRoomBehavior are told about sightings; all
        // others ignore them.
        IVisionAwareRoomBehavior visionBehavior = activeBehavior() as IVisionAwareRoomBehavior;
        visionBehavior?.OnPlayerSpotted(playerId, watcherObjectId, wasHidden, exploration);
    }
}
