using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// The generic Lottery room: a container (a Chest) whose single action is a raw d20 gamble.
/// The roll itself is resolved elsewhere; this only reads the result that already resolved.
///
/// * When a character rolls a nat 20, the lone Roaring Seal HP item is granted to <see cref="Game.PartyInventory"/>
///   — just once per party (tracked in <c>RoomBehaviorMemory</c> and recorded via <see cref="RoaringSealLedger"/>).
///   A jackpot also retires the chest (it pops open, can't be opened again) and presents the item-get
///   banner above the winner.
/// * When a character rolls a nat 1, that same character takes damage 100. The chest stays open for others.
/// * Whether the grant landed or not, the next attempt re-randomizes the gamble's skill for the next
///   player.
/// </summary>
public class LotteryRoomBehavior : IRoomBehavior
{
    public const string LotteryChestId = "lottery_chest";
    public const string OpenActionId = "open";

    /// <summary><see cref="RoomBehaviorMemory"/> key marking that the Roaring Seal has already been granted.</summary>
    public const string RoaringSealGrantedKey = "lotteryRoaringSealGranted";

    public const int DisasterDamage = 100;

    /// <summary>A natural d20 of 20 — the jackpot roll.</summary>
    public const int JackpotRoll = 20;

    /// <summary>A natural d20 of 1 — the disaster roll.</summary>
    public const int DisasterRoll = 1;

    private readonly Func<Skill> skillPicker;
    private RoomData roomData;

    public LotteryRoomBehavior() : this(SkillCheckUtils.PickRandomSkill) { }

    /// <summary>Party-lifetime memory store for the Roaring Seal grant.</summary>
    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    /// <param name="skillPicker">Overridable so tests can drive a deterministic skill rotation.
    /// Defaults to a uniformly random skill.</param>
    public LotteryRoomBehavior(Func<Skill> skillPicker)
    {
        // Rejects a null picker here, because RandomizeGambleSkill calls it without checking.
        this.skillPicker = skillPicker
                           ?? throw new ArgumentNullException(nameof(skillPicker));
    }

    public void ConfigureRoom(RoomData roomData)
    {
        if (roomData == null) return;
        this.roomData = roomData;

        // The list is made non-null here so the chest can be added to it below.
        roomData.objects ??= new List<RoomObject>();

        var lotteryChest = roomData.GetObject(LotteryChestId);
        if (lotteryChest == null)
        {
            if (roomData.grid == null)
            {
                Debug.LogWarning(
                    "[LotteryRoomBehavior] RoomData has no grid; cannot place the lottery chest");
                return;
            }

            // Integer division puts the chest in the middle cell, rounding down: a 7x5 grid gives
            // (3,2), and an 8x6 grid gives (4,3).
            var cx = roomData.grid.width / 2;
            var cy = roomData.grid.height / 2;

            lotteryChest = new RoomObject
            {
                id = LotteryChestId,
                type = "container",
                prefab = "Shared/Chest",
                pos = new[] { cx, cy },
                facing = "S",
                actions = new List<RoomObjectAction>
                {
                    new RoomObjectAction
                    {
                        id = OpenActionId,
                        focus = true,
                        skillCheck = new SkillCheckData
                        {
                            skill = Skill.Perception.ToString(),
                            difficultyClass = 0,
                            manual = true,
                            rawRoll = true,
                            repeatable = true,
                        },
                    },
                },
            };

            roomData.objects.Add(lotteryChest);
            Debug.Log(
                $"[LotteryRoomBehavior] Injected lottery chest at ({cx},{cy})");
        }

        // Picks the first skill right away, so even an existing chest gets a fresh reading when
        // the room is configured.
        RandomizeGambleSkill();
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        // Once the seal has been granted, this room is permanently out of the lottery — retire the chest at once.
        if (HasGrantedRoaringSeal(context))
            RetireChest(context);

        // no-op: nothing to do until someone actually plays the gamble.
        yield break;
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId,
        GridExplorationContext context)
    {
    }

    public void OnInteractionResolved(string playerId, InteractionResult result,
        GridExplorationContext context)
    {
    }

    public void OnSkillCheckResolved(string playerId, string objectId, string actionId,
        SkillCheckResult result, GridExplorationContext context)
    {
        // Rolls on any other object in the room are ignored, and they also leave the gamble's
        // skill unchanged.
        if (objectId != LotteryChestId) return;

        // Compares with >= rather than ==, so any roll of 20 or more counts as a jackpot, and any
        // roll of 1 or less counts as a disaster.
        if (result.D20Roll >= JackpotRoll)
        {
            if (HasGrantedRoaringSeal(context))
            {
                // The party's one Roaring Seal is already in hand — this rare "success" pays nothing further.
                Debug.Log(
                    $"[LotteryRoomBehavior] {playerId} rolled a nat {JackpotRoll}, but the party already claimed the lone Roaring Seal — no second jackpot");
            }
            else
            {
                // Marks memory before adding the item. If a repeat resolve or a re-entry happens
                // after the add has gone through, it finds the flag set and never grants a second
                // seal.
                MarkRoaringSealGranted(context);
                // The add is skipped if there is no game or no inventory, but the grant is still
                // marked. No later jackpot will try again.
                context.Game?.PartyInventory?.Add("RoaringSeal", 1, true);
                RoaringSealLedger.RecordGranted(context);
                PresentSealBanner(playerId, context);
                Debug.Log(
                    $"[LotteryRoomBehavior] JACKPOT — granted the party's one-and-only Roaring Seal ({playerId} rolled a nat {JackpotRoll})");
            }
            // Runs on every jackpot, including one after the seal was already claimed. Any natural
            // 20 therefore closes the chest, whether or not it pays out.
            RetireChest(context);
        }
        else if (result.D20Roll <= DisasterRoll)
        {
            context.Game?.Stats?.ApplyDamage(playerId, DisasterDamage);
            Debug.Log(
                $"[LotteryRoomBehavior] DISASTER — dealt {DisasterDamage} damage to {playerId} (nat {DisasterRoll})");
        }
        else
        {
            Debug.Log(
                $"[LotteryRoomBehavior] {playerId} rolled {result.D20Roll}; " +
                $"the gamble didn't pay off");
        }

        // Re-rolls on every path except a roll on another object. A jackpot removes the open
        // action first, so in that case the re-roll finds no action and returns early.
        RandomizeGambleSkill();
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        Debug.Log("[LotteryRoomBehavior] Room exit");
    }

    /// <summary>
    /// Re-rolls which skill the gamble reads as. Mutates only the <c>skill</c> string —
    /// <c>rawRoll</c> must stay <c>true</c> so the received roll stays the bare d20 and the
    /// jackpot/disaster reads aren't distorted by an added skill score.
    /// </summary>
    private void RandomizeGambleSkill()
    {
        // ConfigureRoom may have returned on a null room or a missing grid before this point. Both
        // checks below end quietly when there is no chest or no open action to change.
        if (roomData == null) return;
        var action = roomData.GetObject(LotteryChestId)
            ?.actions?.FirstOrDefault(a => a != null && a.id == OpenActionId);
        if (action == null) return;
        if (action.skillCheck == null)
        {
            Debug.LogWarning(
                $"[LotteryRoomBehavior] '{LotteryChestId}' '{OpenActionId}' action has no skill check; the gamble will not roll");
            return;
        }

        action.skillCheck.skill = skillPicker().ToString();
        Debug.Log(
            $"[LotteryRoomBehavior] Lottery gamble will read as a {action.skillCheck.skill} roll");
    }

    private static void PresentSealBanner(string playerId, GridExplorationContext context)
    {
        GridCharacterVisual visual = null;
        context?.GridManager?.CharacterVisuals
            .TryGetPlayerVisual(playerId, out visual);
        if (visual != null)
            GridItemGetBannerService.Present(visual, "RoaringSeal", 1);
    }

    /// <summary>
    /// Strip the gamble action and mark the chest permanently open, so that it can't be played
    /// again.
    /// </summary>
    private void RetireChest(GridExplorationContext context)
    {
        // Removes the action from both the room template and the live object state. Otherwise
        // either copy could still offer the gamble.
        roomData?.GetObject(LotteryChestId)
            ?.actions?.RemoveAll(a => a != null && a.id == OpenActionId);
        var logic = context?.GridManager?.Logic;
        if (logic != null && logic.TryGetObject(LotteryChestId, out var state))
        {
            state.IsOpen = true;
            state.Actions?.RemoveAll(a => a != null && a.id == OpenActionId);
            // Pushes the changed state so that other clients see the chest as open and without its
            // action. This only happens when the object exists in the live logic.
            context.GridCommunicator?.UpdateObject(LotteryChestId,
                RoomObjectState.ToFirebaseDict(state));
        }

        context?.GridManager?.RoomObjects.NotifyObjectOpened(LotteryChestId);
    }

    private bool HasGrantedRoaringSeal(GridExplorationContext context)
    {
        return partyMemory.IsMarked(context, RoaringSealGrantedKey);
    }

    private void MarkRoaringSealGranted(GridExplorationContext context)
    {
        partyMemory.Mark(context, RoaringSealGrantedKey);
    }
}
