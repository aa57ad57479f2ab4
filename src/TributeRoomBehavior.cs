/*
 * Runs a one-time cage ritual in a room. ConfigureRoom adds the cage door, a hidden two-cell
 * trigger and the Eloil NPC around the grid center, and OnRoomEnter then sets the door and plays
 * the intro lines. Stepping on the trigger plays a prompt to close the door. Closing the door on
 * an occupant starts the RunSacrifice coroutine, which draws a seeded kill-or-reward verdict,
 * applies it, grants a Roaring Seal and finally resets the door. SacrificeDoneKey and IntroDoneKey
 * are kept in partyMemory, while closePromptPlayed and ritualRunning are guards held by this
 * instance. Each presentation step goes through a delegate that can be injected and otherwise
 * falls back to a default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using Syretec.Labyrinth;
using UnityEngine;
using Random = System.Random;

public class TributeRoomBehavior : IRoomBehavior
{
    public const int GoldReward = 30;
    public const int SurvivorHealAmount = 9999;
    public const int SurvivorStrengthBoon = 1;
    // A pause before the verdict lands, held on the tribute focus.
    private const float AnticipationBeatSeconds = 1.25f;
    /// <summary>
    /// Pause after the seal banner, before the closing verdict lines play.
    /// </summary>
    private const float OutcomeHoldSeconds = 2f;
    /// <summary>
    /// These object and action ids must match what InjectCage authors and what SetDoorState and
    /// OfferReopen rewrite on the door's grid state.
    /// </summary>
    public const string CageDoorId = "tribute_cage_door";
    public const string CageTriggerId = "tribute_cage_trigger";
    public const string CageBarIdPrefix = "tribute_cage_bar_";
    public const string CloseActionId = "close";
    public const string OpenActionId = "open";
    public const string EloilDialogueId = "tribute_eloil_dialogue";
    /// <summary>
    /// Memory keys are checked through partyMemory. Once SacrificeDoneKey is set, the ritual, the
    /// intro and the close prompt are all skipped.
    /// </summary>
    public const string SacrificeDoneKey = "tributeRoom:sacrificeDone";
    public const string IntroDoneKey = "tributeRoom:introDone";

    /// <summary>
    /// The constructor defaults each delegate to a static Default method, except occupantFinder,
    /// which may stay null so that FindCageOccupant scans the grid itself.
    /// </summary>
    private readonly Action<GridExplorationContext, EventEffect, string> effectApplier;
    private readonly Func<GridExplorationContext, string> occupantFinder;
    private readonly Action<GridExplorationContext, string, string> vfxPlayer;
    private readonly Action<GridExplorationContext, string> cameraFocuser;
    private readonly Func<GridExplorationContext, List<string>, IEnumerator> linePlayer;
    private readonly Func<float, IEnumerator> beatWaiter;
    private readonly Action<GridExplorationContext, string> sealBannerPresenter;
    /// <summary>
    /// Set when the close-door prompt starts. OnRoomEnter clears it, so the prompt plays at most
    /// once per entry.
    /// </summary>
    private bool closePromptPlayed;
    // True from the door shutting on a member until the ritual has finished.
    private bool ritualRunning;
    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    /// <summary>
    /// Uses every default hook and the grid-scan occupant lookup.
    /// </summary>
    public TributeRoomBehavior()
        : this(null, null, null, null, null, null, null)
    {
    }

    /// <summary>
    /// Lets each hook be replaced, so the ritual can run without a live scene. Any null argument
    /// falls back to its default.
    /// </summary>
    internal TributeRoomBehavior(
        Action<GridExplorationContext, EventEffect, string> effectApplier,
        Func<GridExplorationContext, string> occupantFinder,
        Action<GridExplorationContext, string, string> vfxPlayer = null,
        Action<GridExplorationContext, string> cameraFocuser = null,
        Func<GridExplorationContext, List<string>, IEnumerator> linePlayer = null,
        Func<float, IEnumerator> beatWaiter = null,
        Action<GridExplorationContext, string> sealBannerPresenter = null)
    {
        this.effectApplier = effectApplier ?? DefaultApplyEffect;
        this.occupantFinder = occupantFinder;
        this.vfxPlayer = vfxPlayer ?? DefaultPlayVfx;
        this.cameraFocuser = cameraFocuser ?? DefaultFocusOnTribute;
        this.linePlayer = linePlayer ?? DefaultPlayLines;
        this.beatWaiter = beatWaiter ?? DefaultBeat;
        this.sealBannerPresenter = sealBannerPresenter ?? PresentSealBanner;
    }

    /// <summary>
    /// The cage is injected only when no object with CageDoorId exists, so a second call adds no
    /// second cage. The Eloil placement and talk wiring run on every call.
    /// </summary>
    public void ConfigureRoom(RoomData roomData)
    {
        if (roomData?.grid == null)
        {
            return;
        }

        // Integer division picks the center. For a 9x7 grid the center is (4,3), the cage door
        // goes at (3,3) and Eloil at (2,2).
        var centerX = roomData.grid.width / 2;
        var centerY = roomData.grid.height / 2;
        if (roomData.GetObject(CageDoorId) == null)
        {
            roomData.objects ??= new List<RoomObject>();
            InjectCage(roomData, centerX, centerY);
            HallwayCenterSpawns.Replace(roomData, null);
            Debug.Log($"[TributeRoomBehavior] Injected the tribute cage block around ({centerX},{centerY})");
        }

        LabyrinthEloilNpc.EnsurePlaced(roomData, centerX - 2, centerY - 1, "E");
        WireEloilTalkAction(roomData);
    }

    // Injects the cage prop on the middle row (door offering "close", bars
    // authored by the prop) and a hidden two-cell floor trigger under it.
    private static void InjectCage(RoomData roomData, int centerX, int centerY)
    {
        var objects = roomData.objects;
        // The door sits one cell left of center on the middle row, on the same cells that
        // FindCageOccupant scans.
        var cageDoor = PrisonCageProp.Author(objects, CageDoorId, CageBarIdPrefix, centerX - 1, centerY);
        // Replaces any actions the prop authored, so close is the only action at first.
        cageDoor.actions = new List<RoomObjectAction> { new RoomObjectAction { id = CloseActionId } };
        // The trigger is two cells wide starting at centerX-1, so it covers both cage cells, (3,3)
        // and (4,3) on a 9x7 grid.
        objects.Add(new RoomObject
        {
            id = CageTriggerId,
            type = "trigger",
            pos = new[] { centerX - 1, centerY },
            size = new[] { 2, 1 },
            hidden = true
        });
    }

    /// <summary>
    /// Runs on each entry and first registers the talk dialogue for the current state. A finished
    /// cage is then left open with no actions; otherwise close is offered and the intro or the
    /// shorter reintro plays.
    /// </summary>
    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        closePromptPlayed = false;
        RegisterEloilDialogue(context);
        GridEffectFeedback.PreloadOnce(context?.GridManager);
        if (IsMarked(context, SacrificeDoneKey))
        {
            SetDoorState(context, false);
            yield break;
        }

        SetDoorState(context, true);
        // The five intro lines play only on the first entry. IntroDoneKey is marked only after the
        // intro coroutine completes.
        if (IsMarked(context, IntroDoneKey))
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                "lions-labyrinth.tributeRoom.reintro"
            }, 0f);
        }
        else
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                "lions-labyrinth.tributeRoom.intro1",
                "lions-labyrinth.tributeRoom.intro2",
                "lions-labyrinth.tributeRoom.intro3",
                "lions-labyrinth.tributeRoom.intro4",
                "lions-labyrinth.tributeRoom.intro5"
            }, 0f);
            Mark(context, IntroDoneKey);
        }
    }

    /// <summary>
    /// Plays the close-door prompt once per entry, and never during or after the ritual. The line
    /// runs as a separate coroutine because this callback cannot yield.
    /// </summary>
    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
        if (triggerId != CageTriggerId)
        {
            return;
        }

        if (closePromptPlayed || ritualRunning)
        {
            return;
        }

        if (IsMarked(context, SacrificeDoneKey))
        {
            return;
        }

        closePromptPlayed = true;
        context.Game.StartCoroutine(LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
        {
            "lions-labyrinth.tributeRoom.closeDoor"
        }, 0f));
    }

    /// <summary>
    /// Only successful interactions on the cage door count. Opening restores the close action;
    /// closing either offers a reopen on an empty cage or starts the ritual.
    /// </summary>
    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
        if (!result.Success || result.ObjectId != CageDoorId)
        {
            return;
        }

        if (result.Outcome == InteractionOutcome.ObjectOpened)
        {
            // The door was reopened after an empty close. SetDoorState removes the open action and
            // offers close again, unless the ritual has begun or ended.
            if (!ritualRunning && !IsMarked(context, SacrificeDoneKey))
            {
                SetDoorState(context, true);
            }

            return;
        }

        if (result.Outcome != InteractionOutcome.ObjectClosed)
        {
            return;
        }

        if (ritualRunning || IsMarked(context, SacrificeDoneKey))
        {
            return;
        }

        // Whoever is standing in the cage when the door shuts is the tribute;
        // an empty cage offers the door to be opened again.
        var occupantId = FindCageOccupant(context);
        if (string.IsNullOrEmpty(occupantId))
        {
            OfferReopen(context);
            return;
        }

        // Set before the coroutine starts, so a second close callback returns early at the check
        // above.
        ritualRunning = true;
        context.Game.StartCoroutine(RunSacrifice(occupantId, context));
    }

    /// <summary>
    /// No skill checks belong to this room, so the callback does nothing.
    /// </summary>
    public void OnSkillCheckResolved(
        string playerId,
        string objectId,
        string actionId,
        SkillCheckResult result,
        GridExplorationContext context)
    {
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        Debug.Log("[TributeRoomBehavior] Room exit");
    }

    /// <summary>
    /// Drives the ritual for one occupant: verdict line, camera close-up and pause, effects, seal
    /// and banner, another pause, then the closing lines. The finally block runs when the iterator
    /// finishes or is disposed, which releases the party and resets the door even if the sequence
    /// stops early.
    /// </summary>
    private IEnumerator RunSacrifice(string occupantId, GridExplorationContext context)
    {
        // Set immediately so a repeated door callback cannot re-roll an
        // outcome while the sequence is still running.
        Mark(context, SacrificeDoneKey);
        // The draw depends only on the game code and the occupant id, so the same member in the
        // same game always gets the same verdict.
        var kill = RollKill(context?.Game?.GameCode, occupantId);
        HoldParty(context, true);
        try
        {
            // The verdict line plays first, then a held beat on the tribute,
            // then the outcome.
            yield return linePlayer(context, new List<string>
            {
                kill ? "lions-labyrinth.tributeRoom.kill1" : "lions-labyrinth.tributeRoom.gold1"
            });
            // Applies the hold again after the verdict line has played and before the camera
            // moves.
            HoldParty(context, true);
            cameraFocuser(context, occupantId);
            yield return beatWaiter(AnticipationBeatSeconds);

            if (kill)
            {
                vfxPlayer(context, occupantId, "Dungeon/VFX_Explosion_Smoky_Red");
                // Every effect targets Stepper and passes the occupant id, not the playerId of
                // whoever closed the door.
                effectApplier(context, new EventEffect
                {
                    effect = EventEffectKind.Kill,
                    target = EventEffectTarget.Stepper,
                    once = false
                }, occupantId);
            }
            else
            {
                vfxPlayer(context, occupantId, "Dungeon/VFX_Holy_Buff");
                effectApplier(context, new EventEffect
                {
                    effect = EventEffectKind.Heal,
                    amount = SurvivorHealAmount,
                    target = EventEffectTarget.Stepper,
                    once = false
                }, occupantId);
                effectApplier(context, new EventEffect
                {
                    effect = EventEffectKind.StatBuff,
                    stat = CharacterStat.Strength,
                    amount = SurvivorStrengthBoon,
                    target = EventEffectTarget.Stepper,
                    once = false
                }, occupantId);
                // Stepper when the occupant is a known player, else host.
                var isStepperOccupant = context?.Game?.Players != null && context.Game.Players.ContainsKey(occupantId);
                // Gold goes to the occupant only when that id is a key in Game.Players. For any
                // other occupant id the host receives it.
                effectApplier(context, new EventEffect
                {
                    effect = EventEffectKind.GiveGold,
                    amount = GoldReward,
                    target = isStepperOccupant ? EventEffectTarget.Stepper : EventEffectTarget.Host,
                    once = false
                }, occupantId);
            }

            // A Roaring Seal for the whole party, granted on either verdict,
            // announced by a banner beside the tribute.
            context.Game?.PartyInventory?.Add("RoaringSeal", 1);
            RoaringSealLedger.RecordGranted(context);
            sealBannerPresenter(context, occupantId);
            // Holds on the banner for OutcomeHoldSeconds before the closing lines play.
            yield return beatWaiter(OutcomeHoldSeconds);

            Debug.Log(kill
                ? $"[TributeRoomBehavior] The cage claimed {occupantId} — granted the party's tribute Roaring Seal"
                : $"[TributeRoomBehavior] The cage spared {occupantId} — healed and blessed them, paid the {GoldReward} gold courage bonus, and granted the party's tribute Roaring Seal");
            // A kill ends on one line and a reward ends on two.
            yield return linePlayer(context, kill
                ? new List<string> { "lions-labyrinth.tributeRoom.kill2" }
                : new List<string> { "lions-labyrinth.tributeRoom.gold2", "lions-labyrinth.tributeRoom.gold3" });
        }
        finally
        {
            // However the ritual ends, the camera returns, nobody stays held,
            // the door drops its close action and the dialogue is refreshed.
            context.CameraController?.SetFocusOnMapCenter();
            HoldParty(context, false);
            // With offerClose false, the door stays open with no close or open action, so it
            // cannot be shut on anyone again.
            SetDoorState(context, false);
            // Registering again now picks the alreadyDone line, because SacrificeDoneKey was
            // marked at the start.
            RegisterEloilDialogue(context);
            // Cleared last, after the door has lost its close action.
            ritualRunning = false;
        }
    }

    /// <summary>
    /// Pauses or resumes movement through PlayerController. With no controller, it does nothing.
    /// </summary>
    private static void HoldParty(GridExplorationContext context, bool held)
    {
        if (context?.PlayerController != null)
        {
            context.PlayerController.MovementPaused = held;
        }
    }

    // Seeded by game and member: the same game and member always draw the
    // same verdict.
    internal static bool RollKill(string gameCode, string occupantId)
    {
        // Combines the hashes as hash(game) + 31 * hash(member) in unchecked int arithmetic, so
        // overflow wraps. For example, hashes of 10 and 3 give seed 10 + 93 = 103.
        var seed = StableStringHash.Hash(gameCode) + StableStringHash.Hash(occupantId) * 31;
        // Next(2) yields 0 or 1, and the verdict is a kill when it yields 0.
        return new Random(seed).Next(2) == 0;
    }

    // Cage cells are x in {center-1, center} on the middle row.
    private string FindCageOccupant(GridExplorationContext context)
    {
        // An injected finder takes over entirely; the grid scan below is only the fallback.
        if (occupantFinder != null)
        {
            return occupantFinder(context);
        }

        var logic = context?.GridManager?.Logic;
        var grid = context?.GridManager?.CurrentRoom?.grid;
        if (logic == null || grid == null)
        {
            return null;
        }

        var centerX = grid.width / 2;
        var centerY = grid.height / 2;
        // Returns the first player the position map yields on a cage cell, so with two occupants
        // the map's enumeration order decides. An empty cage returns null.
        foreach (var pair in logic.AllPlayerPositions)
        {
            var (x, y, _) = pair.Value;
            if (y == centerY && (x == centerX - 1 || x == centerX))
            {
                return pair.Key;
            }
        }

        return null;
    }

    private static void DefaultApplyEffect(
        GridExplorationContext context,
        EventEffect effect,
        string occupantId)
    {
        // Each effect is resolved on its own, with CageDoorId as the source argument. Without a
        // resolver the outcome is logged and skipped, but RunSacrifice still grants the seal
        // afterwards.
        var resolver = context?.SessionControllers?.EventEffectResolver;
        if (resolver == null)
        {
            Debug.LogWarning("[TributeRoomBehavior] No event-effect resolver wired; the cage outcome was skipped");
            return;
        }

        resolver.ApplyEffects(new List<EventEffect> { effect }, CageDoorId, occupantId);
    }

    private static void DefaultPlayVfx(GridExplorationContext context, string entityId, string vfxKey)
    {
        GridEffectFeedback.PlayOn(context?.GridManager, entityId, vfxKey);
    }

    // Close-up on the tribute's avatar; falls back to the cage door's own
    // position when the occupant has no rendered visual.
    private static void DefaultFocusOnTribute(GridExplorationContext context, string occupantId)
    {
        var cameraController = context?.CameraController;
        if (cameraController == null)
        {
            return;
        }

        GridCharacterVisual visual = null;
        if (!string.IsNullOrEmpty(occupantId))
        {
            context.GridManager?.CharacterVisuals?.TryGetPlayerVisual(occupantId, out visual);
        }

        // A rendered avatar takes priority. Otherwise the close-up falls back to the door's
        // position, and if that cannot be resolved the camera stays as it was.
        if (visual != null)
        {
            cameraController.SetFocusOnTransform(visual.transform, true, GridCameraController.FocusProfile.Closeup);
            return;
        }

        var doorPosition = GridCameraController.ResolveRoomObjectFocusPosition(context, CageDoorId);
        if (doorPosition.HasValue)
        {
            cameraController.SetFocusOnWorldPosition(doorPosition.Value, true, GridCameraController.FocusProfile.Closeup);
        }
    }

    private static IEnumerator DefaultPlayLines(GridExplorationContext context, List<string> lineKeys)
    {
        return LabyrinthEloilNpc.PlayLineKeys(context, lineKeys, 0f);
    }

    /// <summary>
    /// WaitForSeconds counts Unity's scaled game time.
    /// </summary>
    private static IEnumerator DefaultBeat(float seconds)
    {
        yield return new WaitForSeconds(seconds);
    }

    // The item banner next to the tribute's character visual.
    private static void PresentSealBanner(GridExplorationContext context, string occupantId)
    {
        // Without a visual for the occupant no banner is shown; RunSacrifice adds the seal
        // regardless.
        GridCharacterVisual visual = null;
        if (!string.IsNullOrEmpty(occupantId))
        {
            context?.GridManager?.CharacterVisuals?.TryGetPlayerVisual(occupantId, out visual);
        }

        if (visual != null)
        {
            GridItemGetBannerService.Present(visual, "RoaringSeal", 1);
        }
    }

    // Point the Eloil NPC's talk action at the tribute dialogue.
    private static void WireEloilTalkAction(RoomData roomData)
    {
        // Without an object whose id is eloil, there is nothing to wire.
        var eloil = roomData.GetObject("eloil");
        if (eloil == null)
        {
            return;
        }

        eloil.dialogueId = EloilDialogueId;
        eloil.actions ??= new List<RoomObjectAction>();
        // The talk action is added only if it is missing, so repeated configuration does not
        // duplicate it.
        if (!eloil.actions.Exists(action => action?.id == "talk"))
        {
            eloil.actions.Add(new RoomObjectAction { id = "talk", focus = false });
        }
    }

    /// <summary>
    /// Builds a one-node dialogue whose line depends on SacrificeDoneKey: reintro before the ritual
    /// and alreadyDone after it. The dialogue is registered under EloilDialogueId, the id the talk
    /// action points to.
    /// </summary>
    private void RegisterEloilDialogue(GridExplorationContext context)
    {
        var lineKey = IsMarked(context, SacrificeDoneKey)
            ? "lions-labyrinth.tributeRoom.alreadyDone"
            : "lions-labyrinth.tributeRoom.reintro";
        context.DialogueManager?.RegisterRuntimeDialogue(new DialogueData
        {
            dialogueId = EloilDialogueId,
            npcId = "eloil",
            npcNameKey = "lions-labyrinth.startingRoom.ally.name",
            initialNodeId = "line",
            nodes = new List<DialogueNode> { new DialogueNode { id = "line", lineKey = lineKey } }
        });
    }

    // The cage door is always left open. When offerClose is set the door
    // offers a "close" action so anyone can seal the tribute in; otherwise
    // its close and open actions are cleared.
    private void SetDoorState(GridExplorationContext context, bool offerClose)
    {
        // Without the grid logic or a door state, there is nothing to update.
        var logic = context?.GridManager?.Logic;
        if (logic == null || !logic.TryGetObject(CageDoorId, out var state))
        {
            return;
        }

        var wasOpen = state.IsOpen;
        // The door is forced open whatever its state, so a door the player has just closed reopens
        // here.
        state.IsOpen = true;
        state.Actions ??= new List<GridAction>();
        // Close and open are both removed first, so repeated calls never stack duplicate actions.
        state.Actions.RemoveAll(action => action != null && (action.id == CloseActionId || action.id == OpenActionId));
        if (offerClose)
        {
            state.Actions.Add(new GridAction(CloseActionId, false));
        }

        // Sends the whole serialized door state to the communicator after the local change.
        context.GridCommunicator?.UpdateObject(
            CageDoorId,
            RoomObjectState.ToFirebaseDict(state),
            default);
        // The opened notification fires only on a real change from closed to open, not when the
        // door was already open.
        if (!wasOpen)
        {
            context.GridManager?.RoomObjects?.NotifyObjectOpened(CageDoorId);
        }
    }

    // The door was shut on an empty cage: offer "open" so it can be opened again.
    private void OfferReopen(GridExplorationContext context)
    {
        var logic = context?.GridManager?.Logic;
        if (logic == null || !logic.TryGetObject(CageDoorId, out var state))
        {
            return;
        }

        // Leaves IsOpen and any close action as they are. Adding open only when it is absent keeps
        // repeated empty closes from stacking it.
        state.Actions ??= new List<GridAction>();
        if (!state.Actions.Exists(action => action?.id == OpenActionId))
        {
            state.Actions.Add(new GridAction(OpenActionId, false));
        }

        context.GridCommunicator?.UpdateObject(
            CageDoorId,
            RoomObjectState.ToFirebaseDict(state),
            default);
    }

    /// <summary>
    /// Both helpers pass the context straight through to partyMemory.
    /// </summary>
    private bool IsMarked(GridExplorationContext context, string key) => partyMemory.IsMarked(context, key);

    private void Mark(GridExplorationContext context, string key)
    {
        partyMemory.Mark(context, key);
    }
}
