/*
 * Places one beggar NPC into a room's object list and runs everything that happens around him
 * while a player is in his room: gifts, recruitment and a shove skill check. OnRoomEnter
 * subscribes handlers to the pile, dialogue and combat coordinators. OnRoomExit must undo those
 * subscriptions, cancel any running reaction and dispose the flute video. Gifts and dialogue
 * choices write markers into the game's skill-check memory, and those markers later pick the
 * dialogue entry node and set how hurt the beggar is when a fight starts. A shove result is sorted
 * into a tier that sets knockback, wounds, retaliation and the spoken line. PlayShoveReaction then
 * plays a coroutine sequence guarded by IsShoveReactionPlaying, a generation counter and a
 * realtime failsafe; the critical tier adds slow motion, a video, camera cuts and temporary
 * restaging of the shover.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

public class LabyrinthBeggarNpc
{
    /// <summary>
    /// One id ties many things together: the placed room object, gift and combat filters, despawn
    /// and gone markers, and the wound memory keys all use it.
    /// </summary>
    public const string ObjectId = "starting_beggar";
    public const string DialogueId = "beggar_dialogue";
    public const string GiveGoldChoiceId = "giveGold";
    public const string ShoveChoiceId = "shove";
    /// <summary>
    /// SelectEntryNode returns this node once memory shows this player shoved the beggar; that
    /// check wins over the generous node below.
    /// </summary>
    public const string ShovedRootNodeId = "rootShoved";
    public const string GenerousRootNodeId = "rootGenerous";
    public const string AskToJoinNodeId = "askToJoin";
    public const string AcceptJoinChoiceId = "acceptJoin";
    public const string CompanionId = "beggar";
    public const string NameKey = "dialogues.startingRoom.beggar.name";

    internal const string PartyFullLineKey = "dialogues.startingRoom.beggar.partyFull";
    internal const string HostileLineKey = "dialogues.startingRoom.beggar.shoveHostile";
    public const string ReactionDialogueId = "beggar_dialogue_thanks";
    public const CharacterId Character = CharacterId.Bard;
    public const string SkinConfigurationName = "Beggar";

    /// <summary>
    /// A passing shove counts as Success only when the total reaches DC plus this margin. For
    /// example, with DC 12 a total of 16 is Neutral and a total of 17 is Success.
    /// </summary>
    internal const int ShoveStrongSuccessMargin = 5;

    internal const float ShoveCritKnockbackUnits = 3f;
    internal const float CritWallImpactLiftUnits = 1f;
    /// <summary>
    /// Probe step for the wall and floor scans below. The crumple tween also uses it as an arc
    /// height.
    /// </summary>
    const float ThrowSampleUnits = 0.1f;
    /// <summary>
    /// Gap kept between a thrown body and the first hard-blocked point, so the sprite stops short
    /// of the wall. The critical throw uses the larger value below.
    /// </summary>
    internal const float WallStandoffUnits = 0.25f;
    internal const float CritWallStandoffUnits = 0.6f;
    const float SuccessCrumpleUnits = 0.3f;
    const float CritCrumpleUnits = 0.45f;
    const string ShoveAttackActionId = "attack";

    /// <summary>
    /// Wait in scaled time between the shove attack starting and the impact, for every tier except
    /// the critical one. The counter-punch also uses it.
    /// </summary>
    const float ShoveImpactDelaySeconds = 0.5f;

    const float PostImpactLineBeatSeconds = 0.6f;

    internal const int CounterPunchDamage = 1;
    const float CounterPunchKnockbackUnits = 0.5f;
    const float SwatKnockbackUnits = 0.3f;

    internal const int MaxHealth = 6;
    /// <summary>
    /// Time.timeScale during the critical prelude. fixedDeltaTime is scaled by the same factor so
    /// physics steps keep pace.
    /// </summary>
    const float CinematicTimeScale = 0.175f;

    const float BeggarFacePanSeconds = 3f;
    const float ShoverFacePanSeconds = 2f;
    const float FaceShotDistanceUnits = 1.15f;
    const float FaceShotPitchDegrees = 18f;
    const float FaceLookHeightUnits = 1.2f;
    const float FacePanHalfWidthUnits = 0.25f;
    const float PunchShotDistanceUnits = 4f;
    const float PunchShotPitchDegrees = 26f;
    const float PunchShotLookHeightUnits = 0.8f;

    /// <summary>
    /// Measured in realtime so the reduced time scale of slow motion does not stretch the failsafe.
    /// </summary>
    const float ShoveReactionFailsafeRealtimeSeconds = 60f;

    /// <summary>
    /// Same id passed to FadeAroundWorldPosition and ReleaseHold, so the release finds the hold
    /// this reaction opened.
    /// </summary>
    const string ShoveOcclusionHoldId = "beggar-shove-reaction";

    /// <summary>
    /// DistanceToOpenFloor stops searching past this distance and then reports no clearance.
    /// </summary>
    const float MaxPropClearanceUnits = 1.5f;

    /// <summary>
    /// Ordered from worst to best; ClassifyShove produces these values and the switches below
    /// branch on them.
    /// </summary>
    internal enum ShoveTier { CriticalFailure, Failure, Neutral, Success, CriticalSuccess }

    internal enum ShoveRetaliation { None, CounterPunch, Combat }

    /// <summary>
    /// Cleared by cancel, release and the failsafe. Each coroutine checks it after a yield and
    /// stops once it is false.
    /// </summary>
    public bool IsShoveReactionPlaying { get; private set; }

    public static Syretec.AuthoredCharacterLook Look() =>
        new Syretec.AuthoredCharacterLook { skinConfigurations = new System.Collections.Generic.List<string> { SkinConfigurationName } };

    /// <summary>
    /// Failure tiers return 0, because the beggar is not moved when the shove misses.
    /// </summary>
    internal static float KnockbackDistanceFor(ShoveTier tier) => tier switch
    {
        ShoveTier.Neutral => 0.6f,
        ShoveTier.Success => 1f,
        ShoveTier.CriticalSuccess => ShoveCritKnockbackUnits,
        _ => 0f,
    };

    /// <summary>
    /// A natural 1 starts a real fight after the reaction. Failure and Neutral get a scripted
    /// counter-punch, and Success and CriticalSuccess get no retaliation.
    /// </summary>
    internal static ShoveRetaliation RetaliationFor(ShoveTier tier) => tier switch
    {
        ShoveTier.CriticalFailure => ShoveRetaliation.Combat,
        ShoveTier.Failure => ShoveRetaliation.CounterPunch,
        ShoveTier.Neutral => ShoveRetaliation.CounterPunch,
        _ => ShoveRetaliation.None,
    };

    /// <summary>
    /// With MaxHealth 6 the cap is 5, so shove wounds alone leave the beggar at 1 health or more.
    /// </summary>
    internal static int MaxShoveWounds => MaxHealth - 1;

    /// <summary>
    /// Only Neutral (1) and Success (2) wound. A critical success records no wound, but the beggar
    /// is marked gone for good instead.
    /// </summary>
    internal static int ShoveWoundFor(ShoveTier tier) => tier switch
    {
        ShoveTier.Neutral => 1,
        ShoveTier.Success => 2,
        _ => 0,
    };

    /// <summary>
    /// The soundtrack track that was playing when the critical audio began. EndCritCinematic
    /// replays it and clears it.
    /// </summary>
    Syretec.TrackMapping.TrackId? suspendedAmbientTrack;

    /// <summary>
    /// Prepared on room entry only while the application is playing. It is disposed on exit or when
    /// the critical cinematic ends, and BeginCritCinematicAudio prepares a new one if it is null.
    /// </summary>
    BeggarFluteVideo critFluteVideo;

    /// <summary>
    /// Closure built by StageCritCinematic that puts the shover and pillar renderers back;
    /// RestoreCritStaging runs it at most once.
    /// </summary>
    Action restoreCritStaging;

    public static void EnsurePlaced(RoomData roomData, int gridX, int gridY, string facing)
    {
        // Snaps the requested cell to the nearest open interior cell before placing.
        if (roomData == null) return;
        var (cellX, cellY) = GridInteriorCellClamp.NearestOpenCell(roomData, gridX, gridY);
        EnsurePlaced(roomData.objects, cellX, cellY, facing);
    }

    public static void EnsurePlaced(List<RoomObject> objects, int gridX, int gridY, string facing)
    {
        // Placement is idempotent: if an object with this id is already present, nothing is added.
        // Null entries in the list are tolerated.
        if (objects == null || string.IsNullOrEmpty(facing)) return;
        if (objects.Exists(o => o?.id == ObjectId)) return;

        // Starting health is MaxHealth, and the only action is a focused talk.
        objects.Add(new RoomObject
        {
            id = ObjectId,
            type = "npc",
            characterId = CharacterId.Bard.ToString(),
            authoredLook = Look(),
            pos = new[] { gridX, gridY },
            facing = facing,
            dialogueId = DialogueId,
            baseStats = new Dictionary<CharacterStat, int> { [CharacterStat.Health] = MaxHealth },
            actions = new List<RoomObjectAction>
            {
                new RoomObjectAction { id = "talk", focus = true },
            },
        });
    }

    public static bool AcceptsOffer(string objectId) => objectId == ObjectId;

    /// <summary>
    /// Both alms and shove keys include the player id, so each player gets their own entry node.
    /// </summary>
    internal static string ShovedMemoryKey(string playerId)
        => $"beggarShoved:starting_beggar:{playerId}";

    internal static string AlmsGivenMemoryKey(string playerId)
        => $"beggarAlmsGiven:starting_beggar:{playerId}";

    /// <summary>
    /// Wound keys carry no player id, so every player's shoves add to one shared wound count,
    /// numbered from 1.
    /// </summary>
    internal static string ShoveWoundMemoryKey(int wound)
        => $"beggarWound:{ObjectId}:{wound}";

    /// <summary>
    /// Counts consecutive markers from 1 upward and stops at the first missing one or at
    /// MaxShoveWounds. With markers 1 and 2 set it returns 2; with only marker 2 set it returns 0.
    /// </summary>
    internal static int ShoveWoundsTaken(GridSkillCheckMemory memory)
    {
        if (memory == null) return 0;
        int wounds = 0;
        while (wounds < MaxShoveWounds
            && memory.HasResolved(ShoveWoundMemoryKey(wounds + 1)))
            wounds++;
        return wounds;
    }

    internal static int RemainingHealth(GridSkillCheckMemory memory) =>
        MaxHealth - ShoveWoundsTaken(memory);

    /// <summary>
    /// Sets the markers that follow the current count, capped at MaxShoveWounds. For example, with
    /// 4 taken and amount 2, endWounds = min(5, 6) = 5, so only marker 5 is set and 5 is returned.
    /// A null memory or an amount of zero or less just reports the current count (0 for null).
    /// </summary>
    internal static int RecordShoveWounds(GridSkillCheckMemory memory, int amount)
    {
        if (memory == null || amount <= 0) return ShoveWoundsTaken(memory);
        int startWounds = ShoveWoundsTaken(memory);
        int endWounds = Mathf.Min(MaxShoveWounds, startWounds + amount);
        for (int marker = startWounds + 1; marker <= endWounds; marker++)
            memory.MarkResolved(ShoveWoundMemoryKey(marker));
        return endWounds;
    }

    /// <summary>
    /// Registered as the dialogue's entry node selector. Returning null leaves the choice of start
    /// node to the dialogue manager.
    /// </summary>
    internal string SelectEntryNode(string playerId)
    {
        var memory = ctx?.Game?.SkillCheckMemory;
        if (memory == null || string.IsNullOrEmpty(playerId)) return null;

        if (memory.HasResolved(ShovedMemoryKey(playerId))) return ShovedRootNodeId;
        if (memory.HasResolved(AlmsGivenMemoryKey(playerId))) return GenerousRootNodeId;
        return null;
    }

    /// <summary>
    /// Set in OnRoomEnter and nulled in OnRoomExit. Handlers that read it return early while it is
    /// null.
    /// </summary>
    GridExplorationContext ctx;

    /// <summary>
    /// The coordinators are stored so OnRoomExit unsubscribes from the same instances it subscribed
    /// to, whatever context is passed at exit.
    /// </summary>
    GridPileCoordinator subscribedPileCoordinator;

    GridCombatCoordinator subscribedCombatCoordinator;

    /// <summary>
    /// Kept so CancelShoveReaction can stop the running reaction.
    /// </summary>
    UnityEngine.Coroutine shoveReactionCoroutine;

    /// <summary>
    /// Incremented each time a reaction starts. A failsafe started for an earlier reaction sees a
    /// different value and exits without acting.
    /// </summary>
    int shoveReactionGeneration;

    public void OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        if (UnityEngine.Application.isPlaying && context?.Game != null)
            critFluteVideo = BeggarFluteVideo.Prepare();
        subscribedPileCoordinator = context?.PileCoordinator;
        if (subscribedPileCoordinator != null)
            subscribedPileCoordinator.OnItemGivenToObject += HandleItemGiven;
        if (context?.DialogueManager != null)
        {
            context.DialogueManager.ChoiceSelected += OnDialogueChoiceSelected;
            // The dialogue manager is not stored. OnRoomExit unsubscribes through the context it
            // receives.
            context.DialogueManager.SetEntryNodeSelector(
                DialogueId, SelectEntryNode);
        }
        subscribedCombatCoordinator = context?.CombatCoordinator;
        if (subscribedCombatCoordinator != null)
            subscribedCombatCoordinator.OnEnemyDefeated += HandleEnemyDefeated;
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (subscribedPileCoordinator != null)
        {
            subscribedPileCoordinator.OnItemGivenToObject -= HandleItemGiven;
            subscribedPileCoordinator = null;
        }
        if (context?.DialogueManager != null)
        {
            context.DialogueManager.ChoiceSelected -= OnDialogueChoiceSelected;
            context.DialogueManager.ClearEntryNodeSelector(DialogueId);
        }
        if (subscribedCombatCoordinator != null)
        {
            subscribedCombatCoordinator.OnEnemyDefeated -= HandleEnemyDefeated;
            subscribedCombatCoordinator = null;
        }
        // Runs before ctx is cleared, so the release can still reach the occlusion fader through
        // the passed context.
        CancelShoveReaction(context);
        if (critFluteVideo != null)
        {
            critFluteVideo.Dispose();
            critFluteVideo = null;
        }
        ctx = null;
    }

    internal void HandleItemGiven(string playerId, string objectId, string itemId, int qty)
    {
        // The pile coordinator reports gifts to any object; only gifts to the beggar matter here.
        if (objectId != ObjectId) return;

        // Only a positive amount of Gold adds karma, equal to the quantity. Any gift, gold or not,
        // sets the alms marker, so the generous entry node is used from then on.
        bool givenGold = itemId == "Gold" && qty > 0;
        if (givenGold)
            ctx?.Game?.Karma?.Add(qty);
        ctx?.Game?.SkillCheckMemory?.MarkResolved(AlmsGivenMemoryKey(playerId));

        // The ask-to-join branch needs gold, a party that is not full, and a dialogue manager that
        // accepts continuing at the ask node. If any of these is missing, the generic thanks line
        // plays instead.
        if (givenGold && !CompanionPartyManager.IsPartyFull(ctx?.Game)
            && ctx?.DialogueManager?.TryContinueAtNode(
                playerId, ObjectId, AskToJoinNodeId) == true)
        {
            UnityEngine.Debug.Log($"[LabyrinthBeggarNpc] {playerId} gave {qty} gold — " +
                                   $"the beggar asks to join the party");
            return;
        }

        ctx?.DialogueManager?.ShowNpcReactionLine(
            ReactionDialogueId, ObjectId, NameKey,
            "dialogues.startingRoom.beggar.thanks", playerId);
        UnityEngine.Debug.Log($"[LabyrinthBeggarNpc] {playerId} gave {qty}x {itemId} to the beggar");
    }

    void OnTakenAlong(string playerId, GridExplorationContext context)
    {
        UnityEngine.Debug.Log($"[LabyrinthBeggarNpc] {playerId} took the beggar along — he joins once he stops talking");
        // Recruitment is deferred to a coroutine on the game object; when Game is null nothing is
        // started.
        context.Game?.StartCoroutine(RecruitAfterDialogue(playerId, context));
    }

    internal System.Collections.IEnumerator RecruitAfterDialogue(
        string playerId, GridExplorationContext context)
    {
        // Waits until the beggar is no longer in a dialogue, or until the dialogue manager is
        // gone.
        yield return new UnityEngine.WaitUntil(() =>
            context.DialogueManager == null
            || !context.DialogueManager.IsNpcObjectInDialogue(ObjectId));
        TryJoinParty(playerId, context);
    }

    internal Syretec.CompanionRecruitResult TryJoinParty(
        string playerId, GridExplorationContext context)
    {
        var game = context?.Game;
        // With no game there is nothing to recruit into; UnknownCompanion is returned and nothing
        // else changes.
        if (game == null) return Syretec.CompanionRecruitResult.UnknownCompanion;

        var result = game.TryRecruitCompanion(
            CompanionId, Character,
            Syretec.Localization.T(NameKey),
            out _);
        switch (result)
        {
            case Syretec.CompanionRecruitResult.Recruited:
            // Both outcomes take the NPC out of the room. The vanish effect plays only when the
            // live object is found with a position of at least two values.
            case Syretec.CompanionRecruitResult.AlreadyRecruited:
                var gridLogic = context.GridManager?.Logic;
                var coords = context.GridManager?.Coordinates;
                if (gridLogic != null && coords != null
                    && gridLogic.TryGetObject(ObjectId, out var npc)
                    && npc?.Pos is { Length: >= 2 })
                {
                    Syretec.GridCreaturePoof.VanishAtCell(
                        coords, npc.Pos[0], npc.Pos[1]);
                }
                GridNpcDespawn.Remove(context.GridManager, context.GridCommunicator,
                    game.SkillCheckMemory, ObjectId);
                UnityEngine.Debug.Log($"[LabyrinthBeggarNpc] The beggar joined the party ({result})");
                break;
            // The party can fill between the offer and the end of the dialogue; the beggar then
            // stays and says the party-full line.
            case Syretec.CompanionRecruitResult.PartyFull:
                context.DialogueManager?.ShowNpcReactionLine(
                    ReactionDialogueId, ObjectId, NameKey, PartyFullLineKey, playerId);
                UnityEngine.Debug.Log($"[LabyrinthBeggarNpc] The party filled up before the beggar could join — he stays put");
                break;
            default:
                UnityEngine.Debug.LogWarning($"[LabyrinthBeggarNpc] Could not recruit the beggar ({result})");
                break;
        }
        return result;
    }

    /// <summary>
    /// A natural 1 or 20 overrides the success flag. For example, a roll of 1 with a total above
    /// the DC is still CriticalFailure, and a 20 that misses the DC is still CriticalSuccess.
    /// </summary>
    internal static ShoveTier ClassifyShove(Syretec.SkillCheckResult result)
    {
        if (result.D20Roll == 1) return ShoveTier.CriticalFailure;
        if (result.D20Roll == 20) return ShoveTier.CriticalSuccess;
        if (!result.Success) return ShoveTier.Failure;
        return result.Total < result.DifficultyClass + ShoveStrongSuccessMargin
            ? ShoveTier.Neutral
            : ShoveTier.Success;
    }

    /// <summary>
    /// The default arm covers CriticalSuccess, but PlayShoveReaction never speaks a line for that
    /// tier.
    /// </summary>
    internal static string ShoveReactionLineKey(ShoveTier tier) => tier switch
    {
        ShoveTier.CriticalFailure => "dialogues.startingRoom.beggar.shoveCritFail",
        ShoveTier.Failure => "dialogues.startingRoom.beggar.shoveFail",
        ShoveTier.Neutral => "dialogues.startingRoom.beggar.shoveNeutral",
        ShoveTier.Success => "dialogues.startingRoom.beggar.shoveSuccess",
        _ => "dialogues.startingRoom.beggar.shoveCritSuccess",
    };

    internal void OnDialogueChoiceSelected(DialogueChoiceSelection sel)
    {
        // Takes a local copy of ctx so the whole handler works with one context.
        var context = ctx;
        if (sel == null || context == null || sel.DialogueId != DialogueId) return;

        if (sel.ChoiceId == AcceptJoinChoiceId)
        {
            OnTakenAlong(sel.PlayerId, context);
            return;
        }

        // Choices other than accept and shove are ignored, as is a shove that carries no
        // skill-check result.
        if (sel.ChoiceId != ShoveChoiceId || !sel.SkillCheckResult.HasValue)
        {
            return;
        }
        var result = sel.SkillCheckResult.Value;
        var tier = ClassifyShove(result);
        UnityEngine.Debug.Log($"[LabyrinthBeggarNpc] {sel.PlayerId} shoved the beggar: {tier} " +
                               $"(d20 {result.D20Roll}, total {result.Total})");

        // Memory is written before any animation, so the shove marker, wounds and gone state stay
        // even if the reaction is cancelled.
        context.Game?.SkillCheckMemory?.MarkResolved(ShovedMemoryKey(sel.PlayerId));
        RecordShoveWounds(context.Game?.SkillCheckMemory, ShoveWoundFor(tier));
        if (tier == ShoveTier.CriticalSuccess)
            MarkPermanentlyGone(context);
        // Null when there is no game object, in which case no reaction plays.
        shoveReactionCoroutine = context.Game?.StartCoroutine(
            PlayShoveReaction(sel.PlayerId, tier, context));
    }

    void HandleEnemyDefeated(string enemyId, string sourceObjectId, int xpValue)
    {
        // Only defeats whose source object is the beggar count.
        if (sourceObjectId != ObjectId || ctx == null) return;

        UnityEngine.Debug.Log($"[LabyrinthBeggarNpc] The beggar lost the fight he started — gone for the run");
        MarkPermanentlyGone(ctx);
    }

    /// <summary>
    /// Marks the beggar gone in memory and removes him from the room data. The live grid object is
    /// left in place with its actions cleared, and that change is pushed through the communicator.
    /// </summary>
    void MarkPermanentlyGone(GridExplorationContext context)
    {
        context.Game?.SkillCheckMemory?.MarkResolved(
            GridSkillCheckMemory.DialogueNpcGoneKey(ObjectId));
        context.GridManager?.CurrentRoom?.objects?.RemoveAll(o => o != null && o.id == ObjectId);
        var gridLogic = context.GridManager?.Logic;
        if (gridLogic != null && gridLogic.TryGetObject(ObjectId, out var npc)
            && npc?.Actions != null)
        {
            npc.Actions.Clear();
            context.GridCommunicator?.UpdateObject(
                npc.Id, RoomObjectState.ToFirebaseDict(npc));
        }
    }

    IEnumerator PlayShoveReaction(
        string playerId, ShoveTier tier, GridExplorationContext context)
    {
        // The flag and generation are set before the failsafe starts, so the failsafe captures
        // this reaction's generation.
        IsShoveReactionPlaying = true;
        shoveReactionGeneration++;
        context?.Game?.StartCoroutine(
            ShoveReactionFailsafe(shoveReactionGeneration, context));

        try
        {
            if (tier == ShoveTier.CriticalSuccess)
            {
                // Audio starts before the dialogue closes: music fades out and the video plays
                // hidden until the prelude fades it in.
                BeginCritCinematicAudio();
            }

            // Waits for the shove dialogue to close, or for a cancel.
            yield return new UnityEngine.WaitUntil(() =>
                !IsShoveReactionPlaying
                || context.DialogueManager == null
                || !context.DialogueManager.IsNpcObjectInDialogue(ObjectId));
            if (!IsShoveReactionPlaying)
            {
                yield break;
            }

            var visuals = context.GridManager?.CharacterVisuals;
            GridCharacterVisual beggarVisual = null;
            visuals?.TryGetRoomCharacterVisual(ObjectId, out beggarVisual);
            GridCharacterVisual shoverVisual = null;
            visuals?.TryGetPlayerVisual(playerId, out shoverVisual);
            // Falls back to the world origin when the beggar has no visual.
            Vector3 standSpot = beggarVisual != null ? beggarVisual.transform.position : Vector3.zero;

            // For a critical shove with both visuals, the shover is moved to the cell one step
            // lower in x and y than the beggar's cell and made to face him. The spawned object
            // looked up by that id is passed in as the pillar whose renderers get hidden.
            if (tier == ShoveTier.CriticalSuccess
                && beggarVisual != null && shoverVisual != null)
            {
                var converter = context.GridManager.Coordinates;
                var (beggarX, beggarY) = converter.WorldToGrid(standSpot);
                context.GridManager.RoomObjects.TryGetSpawnedObject(
                    "starting_fire_pillar_11_3", out var firstSkitStandin);
                StageCritCinematic(shoverVisual,
                    converter.GridToWorldCharacter(beggarX - 1, beggarY - 1), standSpot,
                    firstSkitStandin);
            }

            // Focus order: the beggar's visual, then the resolved room object position, then
            // standSpot.
            Vector3 dialogueFocus = beggarVisual != null
                ? beggarVisual.transform.position
                : GridCameraController.ResolveRoomObjectFocusPosition(context, ObjectId)
                    ?? standSpot;
            context.CameraController?.SetFocusOnWorldPosition(
                dialogueFocus, true, GridCameraController.FocusProfile.Closeup);
            // The fade hold lasts while the reaction flag is true. The shoving player is passed in
            // the id list given to the fader.
            context.GridManager?.OcclusionFader?.FadeAroundWorldPosition(
                ShoveOcclusionHoldId, dialogueFocus, new[] { playerId },
                () => IsShoveReactionPlaying);

            if (beggarVisual != null)
            {
                yield return ShoveImpactChoreography(
                    beggarVisual, shoverVisual, playerId, tier, standSpot, context);
            }

            if (!IsShoveReactionPlaying)
            {
                yield break;
            }

            // The critical tier has no spoken line; its video and flight take the place of one.
            if (tier != ShoveTier.CriticalSuccess)
            {
                yield return ScriptedDialogueSequence.Play(
                    new List<ScriptedLine> { ScriptedLine.FromKey(ShoveReactionLineKey(tier)) },
                    context, NameKey, speakerRoomObjectId: ObjectId);
            }

            if (!IsShoveReactionPlaying)
            {
                yield break;
            }

            if (beggarVisual != null)
            {
                yield return ShoveAftermathChoreography(
                    beggarVisual, shoverVisual, playerId, tier, standSpot, context);
            }

            if (!IsShoveReactionPlaying)
            {
                yield break;
            }

            // The critical tier removes the beggar from grid logic and the communicator once the
            // aftermath is over.
            if (tier == ShoveTier.CriticalSuccess)
            {
                context.GridManager?.Logic?.RemoveObject(ObjectId);
                context.GridCommunicator?.RemoveObject(ObjectId);
            }

            // Staging is put back before the camera returns to the map.
            RestoreCritStaging();

            context.CameraController?.SetFocusOnMapCenter();
        }
        finally
        {
            ReleaseShoveReaction(context);
        }

        // Because this comes after the try block, any yield break inside the try ends the
        // coroutine before here. The fight therefore starts only when the reaction runs to the
        // end.
        if (RetaliationFor(tier) == ShoveRetaliation.Combat)
            StartBeggarBrawl(playerId, context);
    }

    void StartBeggarBrawl(string playerId, GridExplorationContext context)
    {
        var combatCoordinator = context?.CombatCoordinator;
        if (combatCoordinator == null)
        {
            UnityEngine.Debug.LogWarning(
                $"[LabyrinthBeggarNpc] Natural-1 shove had no combat coordinator — the beggar's fight was dropped");
            return;
        }
        // After the fight starts, wounds from earlier shoves are applied as damage to the enemy
        // entry mapped from the beggar's id.
        combatCoordinator.HandleStartCombatOutcome(playerId, ObjectId, HostileLineKey);

        int woundsTaken = ShoveWoundsTaken(context.Game?.SkillCheckMemory);
        if (woundsTaken > 0)
        {
            context.Game?.Stats?
                .ApplyDamage(GridEnemyRoster.EnemyIdFor(ObjectId), woundsTaken);
            UnityEngine.Debug.Log(
                $"[LabyrinthBeggarNpc] The beggar enters the fight already down {woundsTaken} " +
                $"hp of {MaxHealth} — shoves he took earlier this run");
        }
    }

    /// <summary>
    /// Fires only if this generation's reaction is still playing after the realtime wait. It then
    /// cancels the reaction and recentres the camera.
    /// </summary>
    IEnumerator ShoveReactionFailsafe(int generation, GridExplorationContext context)
    {
        yield return new UnityEngine.WaitForSecondsRealtime(ShoveReactionFailsafeRealtimeSeconds);
        if (!IsShoveReactionPlaying || shoveReactionGeneration != generation)
        {
            yield break;
        }

        UnityEngine.Debug.LogWarning(
            $"[LabyrinthBeggarNpc] Shove reaction never released its hold — failsafe restoring time scale, world hold, camera, and faded bystanders");
        CancelShoveReaction(context);
        context?.CameraController?.SetFocusOnMapCenter();
    }

    /// <summary>
    /// Clears the handle and flag before stopping the coroutine, then runs the shared release.
    /// </summary>
    void CancelShoveReaction(GridExplorationContext context)
    {
        var routine = shoveReactionCoroutine;
        shoveReactionCoroutine = null;
        IsShoveReactionPlaying = false;
        if (routine != null)
        {
            context?.Game?.StopCoroutine(routine);
        }
        ReleaseShoveReaction(context);
    }

    /// <summary>
    /// Every step here can run more than once: the flags are plain sets, slow motion and staging
    /// guard themselves, and the hold id is released.
    /// </summary>
    void ReleaseShoveReaction(GridExplorationContext context)
    {
        shoveReactionCoroutine = null;
        IsShoveReactionPlaying = false;
        EndCritCinematic();
        RestoreCritStaging();
        context?.GridManager?.OcclusionFader?.ReleaseHold(ShoveOcclusionHoldId);
    }

    IEnumerator ShoveImpactChoreography(
        GridCharacterVisual beggar, GridCharacterVisual shover,
        string playerId, ShoveTier tier, Vector3 standSpot, GridExplorationContext context)
    {
        // Where the shove comes from: the shover's visual, else the player's grid cell, else one
        // unit back from the beggar.
        Vector3 shoverPos = shover != null ? shover.transform.position : beggar.transform.position + Vector3.back;
        if (shover == null && context.GridManager?.Logic?.GetPlayerPosition(playerId) is var shoverCell && shoverCell.HasValue)
            shoverPos = context.GridToWorld(shoverCell.Value.Item1, shoverCell.Value.Item2);
        // The beggar is thrown along the single axis that points most directly from shover to
        // beggar.
        Vector3 away = CardinalKnockbackDirection(shoverPos, beggar.transform.position);
        if (shover != null) shover.SetFacingDirectionTowardsTargetPosition(beggar.transform.position);
        beggar.SetFacingDirectionTowardsTargetPosition(shoverPos);

        if (tier == ShoveTier.CriticalSuccess)
            yield return PlayCritCinematicPrelude(beggar, shover, context);

        if (!IsShoveReactionPlaying || beggar == null) yield break;

        if (shover != null)
            shover.PlayAttack(ShoveAttackActionId);

        // The critical tier waits until the shover's attack animation is half done. Other tiers
        // wait a fixed scaled delay.
        if (tier == ShoveTier.CriticalSuccess)
        {
            while (IsShoveReactionPlaying && IsBeforeShoveAttackMidpoint(shover))
                yield return null;
        }
        else
        {
            yield return new WaitForSeconds(ShoveImpactDelaySeconds);
        }

        if (!IsShoveReactionPlaying || beggar == null) yield break;

        var logic = context?.GridManager?.Logic;
        var coords = context?.GridManager?.Coordinates;
        // The distance is cut short at walls; intoWall reports whether a hard block was hit within
        // reach.
        float distance = ClampThrowToWalls(
            logic, coords, beggar.transform.position, away, KnockbackDistanceFor(tier),
            out bool intoWall,
            standoff: tier == ShoveTier.CriticalSuccess
                ? CritWallStandoffUnits : WallStandoffUnits);
        switch (tier)
        {
            case ShoveTier.CriticalFailure:
                yield return new WaitForSeconds(PostImpactLineBeatSeconds);
                break;

            case ShoveTier.Failure:
                PlayHurtReaction(beggar);
                yield return new WaitForSeconds(PostImpactLineBeatSeconds);
                break;

            // Neutral: the beggar is knocked a short way, pauses, walks back home and pauses
            // again.
            case ShoveTier.Neutral:
                PlayHurtReaction(beggar);
                yield return TweenKnockback(beggar, away, distance,
                    SwatKnockbackUnits, 0.12f);
                yield return new WaitForSeconds(0.4f);
                yield return WalkBackToHomeSpot(beggar, standSpot, context);
                yield return new WaitForSeconds(0.3f);
                break;

            // Success: a knockback with a crumple arc, a camera shake only on wall contact, a
            // death pose, sliding off any wall or prop, then settling onto the floor.
            case ShoveTier.Success:
                PlayHurtReaction(beggar);
                yield return TweenKnockback(beggar, away, distance,
                    SuccessCrumpleUnits, 0.15f);
                if (intoWall)
                    MoreMountains.Feedbacks.MMCameraShakeEvent.Trigger(
                        SuccessCrumpleUnits, 0.5f, 20f, 0f, 0f, 0f);
                beggar.PlayDeath();
                yield return CrumpleOffWall(beggar, logic, coords, away, intoWall,
                    SuccessCrumpleUnits);
                SettleDownedPoseToFloor(beggar);
                yield return new WaitForSeconds(PostImpactLineBeatSeconds);
                break;

            // Critical: the camera follows the beggar, the video cuts to the body shot, he flies
            // until the video ends, then slow motion and the video end before the wide hold, shake
            // and crumple.
            case ShoveTier.CriticalSuccess:
                if (!IsShoveReactionPlaying || beggar == null) yield break;
                PlayHurtReaction(beggar);
                context.CameraController?.CutToCinematicFollow(
                    beggar.transform,
                    FaceShotDistanceUnits, FaceShotPitchDegrees, FaceLookHeightUnits);
                if (critFluteVideo != null) critFluteVideo.CutToBody();
                yield return FlyUntilFluteEnds(beggar, away, distance);
                if (!IsShoveReactionPlaying || beggar == null) yield break;
                EndCritCinematic();

                context.CameraController?.CutToCinematicHold(
                    beggar.transform.position,
                    PunchShotDistanceUnits, PunchShotPitchDegrees, 0f);
                if (intoWall)
                    MoreMountains.Feedbacks.MMCameraShakeEvent.Trigger(
                        0.5f, PunchShotLookHeightUnits, 25f, 0f, 0f, 0f);
                beggar.PlayDeath();
                yield return CrumpleOffWall(beggar, logic, coords, away, intoWall,
                    CritCrumpleUnits, endLift: DownedPoseRestY - beggar.transform.position.y);
                SettleDownedPoseToFloor(beggar);
                yield return new WaitForSeconds(PostImpactLineBeatSeconds);
                break;
        }
    }

    /// <summary>
    /// World y used for the downed pose so the fallen sprite sits on the floor.
    /// </summary>
    const float DownedPoseRestY = -0.4f;

    static void SettleDownedPoseToFloor(GridCharacterVisual beggar)
    {
        var pos = beggar.transform.position;
        pos.y = DownedPoseRestY;
        beggar.transform.position = pos;
    }

    /// <summary>
    /// Enters slow motion, pans across the beggar's face left to right, then across the shover's
    /// face right to left, then holds a wider shot on their midpoint and fades the video face in.
    /// </summary>
    IEnumerator PlayCritCinematicPrelude(
        GridCharacterVisual beggar, GridCharacterVisual shover, GridExplorationContext context)
    {
        EnterSlowMotion();
        var camera = context.CameraController;
        Vector3 beggarGaze = beggar.transform.position;
        camera?.CutToCinematicPan(
            beggarGaze + Vector3.left * FacePanHalfWidthUnits,
            beggarGaze + Vector3.right * FacePanHalfWidthUnits,
            BeggarFacePanSeconds,
            FaceShotDistanceUnits, FaceShotPitchDegrees, FaceLookHeightUnits);
        // Realtime waits because timeScale is reduced during the prelude.
        yield return new WaitForSecondsRealtime(BeggarFacePanSeconds);
        if (!IsShoveReactionPlaying || beggar == null) yield break;

        if (shover != null)
        {
            Vector3 shoverGaze = shover.transform.position;
            camera?.CutToCinematicPan(
                shoverGaze + Vector3.right * FacePanHalfWidthUnits,
                shoverGaze + Vector3.left * FacePanHalfWidthUnits,
                ShoverFacePanSeconds,
                FaceShotDistanceUnits, FaceShotPitchDegrees, FaceLookHeightUnits);
        }
        // This wait runs even without a shover visual, so the pacing stays the same.
        yield return new WaitForSecondsRealtime(ShoverFacePanSeconds);
        if (!IsShoveReactionPlaying || beggar == null) yield break;

        Vector3 focus = shover != null
            ? Vector3.Lerp(beggar.transform.position, shover.transform.position, 0.5f)
            : beggar.transform.position;
        camera?.CutToCinematicHold(
            focus, PunchShotDistanceUnits, PunchShotPitchDegrees, PunchShotLookHeightUnits);

        if (critFluteVideo != null) critFluteVideo.FadeInFace();
    }

    /// <summary>
    /// Flight progress follows the video clock. For example, with duration 4 s and clipStart 1 s,
    /// remaining is 3; at playback 2.5 s, t = 0.5, and the arc adds sin(0.5π)·0.35 = 0.35 above the
    /// midpoint. Without a video, unscaled elapsed time over 1.5 s drives t.
    /// </summary>
    IEnumerator FlyUntilFluteEnds(
        GridCharacterVisual beggar, Vector3 direction, float distance)
    {
        Vector3 start = beggar.transform.position;
        Vector3 end = start + direction * distance + Vector3.up * CritWallImpactLiftUnits;
        const float MaxFlightRealtimeSeconds = 1.5f;
        float clipStart = critFluteVideo != null ? critFluteVideo.PlaybackSeconds : 0f;
        float remaining = critFluteVideo != null
            ? Mathf.Max(0.001f, critFluteVideo.DurationSeconds - clipStart)
            : MaxFlightRealtimeSeconds;
        float elapsed = 0f;
        while (beggar != null && IsShoveReactionPlaying)
        {
            float t = critFluteVideo != null
                ? (critFluteVideo.PlaybackSeconds - clipStart) / remaining
                : elapsed / remaining;
            if ((critFluteVideo != null && critFluteVideo.HasFinished) || t >= 1f) break;
            float arc = Mathf.Clamp01(t);
            beggar.transform.position = Vector3.Lerp(start, end, arc)
                + Vector3.up * (Mathf.Sin(arc * Mathf.PI) * 0.35f);
            elapsed += UnityEngine.Time.unscaledDeltaTime;
            yield return null;
        }
        // Snaps to the exact end point unless cancelled, because the loop can exit before t
        // reaches 1.
        if (beggar != null && IsShoveReactionPlaying) beggar.transform.position = end;
    }

    /// <summary>
    /// Reads track 0 of the shover's skeleton. It is true only for a non-looping entry whose track
    /// time is under half its animation length; a missing entry returns false, so the waiting loop
    /// ends.
    /// </summary>
    static bool IsBeforeShoveAttackMidpoint(GridCharacterVisual shover)
    {
        if (shover == null) return false;
        var entry = (shover.Representation as SpineUICharacterRepresentation)
            ?.spineUIAnimationController?.skeletonGraphic?.AnimationState?.GetCurrent(0);
        return entry != null && !entry.Loop
            && entry.TrackTime < (entry.AnimationEnd - entry.AnimationStart) * 0.5f;
    }

    internal void StageCritCinematic(
        GridCharacterVisual shover, Vector3 position, Vector3 facingTarget, UnityEngine.GameObject pillar)
    {
        // Any earlier staging is restored first, so the original pose captured below is the real
        // one.
        RestoreCritStaging();
        if (shover == null) return;

        // The shover is landed before its position and rotation are captured.
        shover.LandInFlightStep();
        Vector3 originalPosition = shover.transform.position;
        Quaternion originalRotation = shover.transform.rotation;
        Quaternion? originalBillboardOverride = shover.BillboardRotationOverride;
        var spine = shover.Representation as SpineUICharacterRepresentation;
        bool originallyFacedRight = spine != null && spine.IsFacingRightward();
        var pillarRenderers = pillar != null
            ? pillar.GetComponentsInChildren<UnityEngine.Renderer>(true)
            : System.Array.Empty<UnityEngine.Renderer>();
        // The prior forceRenderingOff flags are saved so restore sets each renderer back to its
        // exact previous state, not just on.
        var pillarRenderersWereForcedOff = new bool[pillarRenderers.Length];
        for (int i = 0; i < pillarRenderers.Length; i++)
            pillarRenderersWereForcedOff[i] = pillarRenderers[i].forceRenderingOff;

        restoreCritStaging = () =>
        {
            if (shover != null)
            {
                shover.SetWorldPosition(originalPosition);
                shover.BillboardRotationOverride = originalBillboardOverride;
                shover.transform.rotation = originalRotation;
                if (spine != null) spine.SetFacingDirection(originallyFacedRight);
            }
            for (int i = 0; i < pillarRenderers.Length; i++)
            {
                if (pillarRenderers[i] != null)
                    pillarRenderers[i].forceRenderingOff = pillarRenderersWereForcedOff[i];
            }
        };

        foreach (var renderer in pillarRenderers)
            renderer.forceRenderingOff = true;

        shover.SetWorldPosition(position);
        shover.SetFacingDirectionTowardsTargetPosition(facingTarget);
        // For billboarded visuals, the rotation is built from the flat vector to the target. It is
        // flipped when the sprite faces left, and the cross product with up is used as the forward
        // direction.
        if (shover.Representation == null || shover.Representation.UsesCameraBillboard)
        {
            Vector3 value = facingTarget - position;
            value.y = 0f;
            if (value.sqrMagnitude > 0.001f)
            {
                if (spine != null && !spine.IsFacingRightward())
                    value = -value;
                Quaternion rotation = Quaternion.LookRotation(Vector3.Cross(value.normalized, Vector3.up));
                shover.BillboardRotationOverride = rotation;
                shover.transform.rotation = rotation;
            }
        }
    }

    /// <summary>
    /// The field is taken and cleared before the call, so the restore runs at most once even if
    /// this is re-entered.
    /// </summary>
    void RestoreCritStaging()
    {
        Action restore = restoreCritStaging;
        restoreCritStaging = null;
        restore?.Invoke();
    }

    void BeginCritCinematicAudio()
    {
        if (critFluteVideo == null)
            critFluteVideo = BeggarFluteVideo.Prepare();
        // Guards against starting the video or stopping music twice within one reaction.
        if (critFluteVideo.HasStarted) return;
        var soundtrack = Syretec.SoundtrackManager.Instance;
        // The current track is saved before stopping so EndCritCinematic can resume it.
        suspendedAmbientTrack = soundtrack != null ? soundtrack.GetCurrentTrack() : null;
        soundtrack?.Stop(0.15f);
        critFluteVideo.PlayHidden();
    }

    void EndCritCinematic()
    {
        ExitSlowMotion();
        // Only a started video is disposed; a prepared but unused one is kept for later.
        if (critFluteVideo != null && critFluteVideo.HasStarted)
        {
            critFluteVideo.Dispose();
            critFluteVideo = null;
        }
        if (suspendedAmbientTrack.HasValue)
        {
            Syretec.SoundtrackManager.Instance?.Play(
                suspendedAmbientTrack.Value, 0.4f, true);
            suspendedAmbientTrack = null;
        }
    }

    /// <summary>
    /// Values saved by EnterSlowMotion; the defaults apply only until it first runs.
    /// </summary>
    float storedTimeScale = 1f;
    float storedFixedDeltaTime = 0.02f;
    bool slowMotionActive;

    void EnterSlowMotion()
    {
        // A repeat entry keeps the original saved scale instead of saving the slowed one.
        if (slowMotionActive) return;
        slowMotionActive = true;
        storedTimeScale = UnityEngine.Time.timeScale;
        storedFixedDeltaTime = UnityEngine.Time.fixedDeltaTime;
        UnityEngine.Time.timeScale = CinematicTimeScale;
        UnityEngine.Time.fixedDeltaTime = storedFixedDeltaTime * CinematicTimeScale;
    }

    void ExitSlowMotion()
    {
        if (!slowMotionActive) return;
        slowMotionActive = false;
        // timeScale is restored only if it still equals the cinematic value, so a scale set
        // elsewhere meanwhile is kept. fixedDeltaTime is always restored.
        if (UnityEngine.Mathf.Approximately(UnityEngine.Time.timeScale, CinematicTimeScale))
            UnityEngine.Time.timeScale = storedTimeScale;
        UnityEngine.Time.fixedDeltaTime = storedFixedDeltaTime;
    }

    IEnumerator ShoveAftermathChoreography(
        GridCharacterVisual beggar, GridCharacterVisual shover,
        string playerId, ShoveTier tier, Vector3 standSpot, GridExplorationContext context)
    {
        var logic = context?.GridManager?.Logic;
        var coords = context?.GridManager?.Coordinates;
        // Retaliating tiers get the counter-punch sequence. Success instead lies down 1.1 s,
        // revives with y reset to standSpot, then waits 0.9 s.
        if (RetaliationFor(tier) != ShoveRetaliation.None)
        {
            yield return CounterPunchChoreography(
                beggar, shover, playerId, tier, standSpot, logic, coords, context);
        }
        else if (tier == ShoveTier.Success)
        {
            yield return new WaitForSeconds(1.1f);
            beggar.PlayRevive();
            var re = beggar.transform.position;
            re.y = standSpot.y;
            beggar.transform.position = re;
            yield return new WaitForSeconds(0.9f);
        }

        // Every tier but the critical one walks home and turns back to the shover.
        if (tier != ShoveTier.CriticalSuccess)
        {
            yield return WalkBackToHomeSpot(
                beggar, standSpot, context);
            if (shover != null)
                beggar.SetFacingDirectionTowardsTargetPosition(shover.transform.position);
        }
    }

    IEnumerator CounterPunchChoreography(
        GridCharacterVisual beggar, GridCharacterVisual shover,
        string playerId, ShoveTier tier, Vector3 standSpot,
        GridLogic logic, GridCoordinateConverter coords, GridExplorationContext context)
    {
        ShoveRetaliation retaliation = RetaliationFor(tier);
        // The enraged punch hits harder: a bigger shake, and the shover is thrown 0.5 units
        // instead of the 0.3-unit swat.
        bool enraged = retaliation == ShoveRetaliation.Combat;
        Vector3 target = shover != null
            ? shover.transform.position : standSpot + Vector3.back;

        beggar.SetFacingDirectionTowardsTargetPosition(target);
        beggar.PlayAttack(ShoveAttackActionId);
        yield return new WaitForSeconds(ShoveImpactDelaySeconds);
        MoreMountains.Feedbacks.MMCameraShakeEvent.Trigger(
            enraged ? 0.45f : 0.3f, enraged ? 0.7f : 0.45f,
            enraged ? 25f : 18f, 0f, 0f, 0f);

        // Only the counter-punch deals its 1 damage here; the enraged case leaves damage to the
        // fight that follows.
        if (retaliation == ShoveRetaliation.CounterPunch)
        {
            context.SessionControllers?.EventEffectResolver?.ApplyEffects(
                new List<EventEffect>
                {
                    new EventEffect
                    {
                        effect = EventEffectKind.Damage,
                        amount = CounterPunchDamage,
                        target = EventEffectTarget.Stepper,
                    },
                },
                ObjectId, playerId);
        }

        if (shover != null)
        {
            Vector3 direction = CardinalKnockbackDirection(
                beggar.transform.position, shover.transform.position);
            Vector3 stood = shover.transform.position;
            float distance = ClampThrowToWalls(
                logic, coords, stood, direction,
                enraged ? CounterPunchKnockbackUnits : SwatKnockbackUnits,
                out bool intoWall, standoff: WallStandoffUnits);
            yield return TweenKnockback(shover, direction,
                distance, 0.25f, 0.15f);
            yield return new WaitForSeconds(PostImpactLineBeatSeconds);
            // A shover left in the downed pose is not walked back to where they stood.
            if (!shover.IsInDownedPose)
            {
                shover.MoveTo(stood, 0.5f, 1, true);
                yield return shover.WaitUntilMoveSettles(2f);
            }
        }
    }

    /// <summary>
    /// Picks the dominant horizontal axis, and ties go to z. For example, delta (0.5, 0, -0.5) has
    /// equal absolute values, so the result is (0, 0, -1).
    /// </summary>
    static Vector3 CardinalKnockbackDirection(Vector3 from, Vector3 target)
    {
        Vector3 delta = target - from;
        if (Mathf.Abs(delta.x) > Mathf.Abs(delta.z))
            return new Vector3(delta.x >= 0f ? 1f : -1f, 0f, 0f);
        return new Vector3(0f, 0f, delta.z >= 0f ? 1f : -1f);
    }

    static IEnumerator WalkBackToHomeSpot(
        GridCharacterVisual beggar, Vector3 standSpot,
        GridExplorationContext context)
    {
        // A downed beggar stays where he fell.
        if (beggar.IsInDownedPose) yield break;
        Vector3 home = ResolveHomeSpot(context) ?? standSpot;
        float distance = Vector3.Distance(beggar.transform.position, home);
        if (distance < 0.05f) yield break;

        // Move time is 1.5 s per unit, clamped to 0.3–0.9 s. For example, 0.4 units takes 0.6 s
        // and 1 unit takes 0.9 s.
        beggar.MoveTo(home, Mathf.Clamp(distance * 1.5f, 0.3f, 0.9f), 1, true);
        yield return beggar.WaitUntilMoveSettles(3f);
    }

    /// <summary>
    /// Home comes from the room data position; the result is null when that or the converter is
    /// missing.
    /// </summary>
    static Vector3? ResolveHomeSpot(GridExplorationContext context)
    {
        var roomObject = context?.GridManager?.CurrentRoom?.GetObject(ObjectId);
        var coords = context?.GridManager?.Coordinates;
        if (roomObject?.pos == null || roomObject.pos.Length < 2 || coords == null)
            return null;
        return coords.GridToWorldCharacter(roomObject.pos[0], roomObject.pos[1]);
    }

    /// <summary>
    /// If the body ended inside a non-open cell, it is moved forward to open floor and then settled
    /// by endLift. Otherwise it slides forward only after a wall hit, by the wall-clamped distance,
    /// which is floored at 0.
    /// </summary>
    static IEnumerator CrumpleOffWall(GridCharacterVisual beggar, GridLogic logic,
        GridCoordinateConverter coords, Vector3 away, bool intoWall, float distance,
        float endLift = 0f)
    {
        Vector3 forward = -away;
        float clearanceDistance = DistanceToOpenFloor(
            logic, coords, beggar.transform.position, forward);
        if (clearanceDistance > 0f)
        {
            yield return TweenKnockback(beggar, forward, clearanceDistance,
                0.25f, ThrowSampleUnits);
            yield return TweenKnockback(beggar, forward, 0f,
                0.2f, 0f, endLift);
            yield break;
        }
        if (!intoWall) yield break;
        float forwardDistance = Mathf.Max(0f,
            ClampThrowToWalls(logic, coords, beggar.transform.position, forward,
                distance, out _));
        yield return TweenKnockback(beggar, forward, forwardDistance,
            0.35f, 0f, endLift);
    }

    /// <summary>
    /// Returns 0 when the start is already open or no open floor lies within 1.5 units. Otherwise
    /// it steps 0.1 units at a time, refines the boundary with four halvings, and adds a 0.25
    /// margin.
    /// </summary>
    internal static float DistanceToOpenFloor(
        GridLogic logic, GridCoordinateConverter coords, Vector3 start, Vector3 direction)
    {
        if (logic == null || coords == null) return 0f;
        if (IsOpenFloor(logic, coords.WorldToGrid(start))) return 0f;

        const float Step = ThrowSampleUnits;
        const float Max = MaxPropClearanceUnits;
        float lastBlocked = 0f;
        for (float d = Step; d <= Max; d += Step)
        {
            if (!IsOpenFloor(logic, coords.WorldToGrid(start + direction * d)))
            {
                lastBlocked = d;
                continue;
            }
            float high = d;
            for (int i = 0; i < 4; i++)
            {
                float mid = (lastBlocked + high) * 0.5f;
                if (IsOpenFloor(
                        logic, coords.WorldToGrid(start + direction * mid)))
                    high = mid;
                else
                    lastBlocked = mid;
            }
            return high + 0.25f;
        }
        return 0f;
    }

    /// <summary>
    /// A cell is open when it is not hard-blocked and every visible occupant other than the beggar
    /// is a walkable type.
    /// </summary>
    static bool IsOpenFloor(GridLogic logic, (int x, int y) cell)
    {
        if (logic.IsHardBlocked(cell.x, cell.y)) return false;

        foreach (var occupant in logic.GetObjectsAt(cell.x, cell.y))
        {
            if (occupant == null || occupant.Hidden) continue;
            if (occupant.Id == ObjectId) continue;
            if (!GridLogic.IsWalkableType(occupant.Type)) return false;
        }
        return true;
    }

    /// <summary>
    /// Probes out to distance plus standoff. For example, with distance 1, standoff 0.25 and the
    /// first blocked probe at 0.8, lastOpen starts at 0.7; if the halvings refine it to 0.75, the
    /// result is min(1, 0.5) = 0.5. The result goes below zero when the wall is closer than the
    /// standoff.
    /// </summary>
    internal static float ClampThrowToWalls(
        GridLogic logic, GridCoordinateConverter coords,
        Vector3 start, Vector3 direction, float distance, out bool hitWall,
        float standoff = WallStandoffUnits)
    {
        hitWall = false;
        // Zero or negative distances, or missing grid data, come back unchanged with no wall
        // reported.
        if (logic == null || coords == null || distance <= 0f) return distance;

        const float Step = ThrowSampleUnits;
        float fullTravel = distance + standoff;
        float lastOpen = 0f;
        for (float d = Step; d <= fullTravel; d += Step)
        {
            var cell = coords.WorldToGrid(start + direction * d);
            if (!logic.IsHardBlocked(cell.Item1, cell.Item2))
            {
                lastOpen = d;
                continue;
            }
            hitWall = true;
            float high = d;
            for (int i = 0; i < 4; i++)
            {
                float mid = (lastOpen + high) * 0.5f;
                var midCell = coords.WorldToGrid(start + direction * mid);
                if (logic.IsHardBlocked(midCell.Item1, midCell.Item2)) high = mid; else lastOpen = mid;
            }
            return Mathf.Min(distance, lastOpen - standoff);
        }
        return distance;
    }

    static void PlayHurtReaction(GridCharacterVisual visual)
    {
        visual.Representation?.responseHandler?.ActivateResponse(
            CharacterRepresentation.RESPONSE_REACTION_HURT);
    }

    /// <summary>
    /// The end point is taken from the visual's current position. GridNpcMove.ArcTo returns the
    /// enumerator that performs the arc.
    /// </summary>
    static IEnumerator TweenKnockback(
        GridCharacterVisual visual, Vector3 direction, float distance,
        float duration, float arcHeight, float endLift = 0f)
    {
        Vector3 end = visual.transform.position + direction * distance
            + Vector3.up * endLift;
        return GridNpcMove.ArcTo(visual, end, duration, arcHeight);
    }
}
