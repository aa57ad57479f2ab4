using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Syretec;
using UnityEngine;

/// <summary>
/// The Labyrinth's prison room. Two cages stand in the middle of the room with Eloil between
/// them: Dungeon Inspector Doug is in one, the Mimic in the other. After the introduction the
/// party votes which prisoner to free.
///
/// ConfigureRoom builds the cages, prisoners and Eloil into the room data. The freed prisoner
/// walks out of the cage to the party and is recruited as a companion; the other one dies.
/// Which prisoner was freed and whether the intro played are kept in the room's memory.
/// </summary>
public class PrisonRoomBehavior : IRoomBehavior
{
    public const string DougId = "prison_doug";
    public const string MimicId = "prison_mimic";
    public const string DougCageId = "prison_cage_doug";
    public const string MimicCageId = "prison_cage_mimic";
    public const string ChoiceFreeDougId = "prison_free_doug";
    public const string ChoiceFreeMimicId = "prison_free_mimic";

    /// <summary>Memory key set on visit one; selects the re-entry setup on later visits.</summary>
    public const string IntroDoneMemoryKey = "prison:introDone";
    public const string FreedDougMemoryKey = "prison:freedDoug";
    public const string FreedMimicMemoryKey = "prison:freedMimic";

    public const string DougNameKey = "lions-labyrinth.prison.doug.name";
    public const string MimicNameKey = "lions-labyrinth.prison.mimic.name";

    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    private RoomData roomData;

    public void ConfigureRoom(RoomData roomData)
    {
        if (roomData?.grid == null)
        {
            Debug.LogWarning("[PrisonRoomBehavior] RoomData has no grid; cannot build the prison");
            return;
        }

        this.roomData = roomData;
        // A missing object list is created so the cages can be added.
        roomData.objects ??= new List<RoomObject>();

        // Either cage existing means the prison is already built, which prevents duplicates on a
        // re-visit.
        if (roomData.GetObject(DougCageId) != null || roomData.GetObject(MimicCageId) != null)
            return;

        // Eloil stands at the horizontal centre, two rows below the middle; the cages flank him.
        int centerX = roomData.grid.width / 2;
        // Example: a 20x14 grid puts Eloil at (10,5). The Doug cage then covers (6..7,5) and the
        // Mimic cage (12..13,5), leaving two free columns on each side of Eloil.
        int centerY = roomData.grid.height / 2 - 2;

        LabyrinthEloilNpc.EnsurePlaced(roomData, centerX, centerY, "S");
        AddCagedPrisoner(roomData, DougCageId, DougId, CharacterId.DungeonInspectorDoug, centerX - 4, centerY);
        AddCagedPrisoner(roomData, MimicCageId, MimicId, CharacterId.MimicMoustache, centerX + 2, centerY);

        Debug.Log("[PrisonRoomBehavior] Built the prison into the generated room");
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        bool hasFreedDoug = IsMarked(context, FreedDougMemoryKey);
        bool hasFreedMimic = IsMarked(context, FreedMimicMemoryKey);

        // On re-entry after a vote, the result is replayed: the freed prisoner is recruited again
        // (AlreadyRecruited also counts as success) and the other one is removed.
        if (hasFreedDoug || hasFreedMimic)
        {
            FreePrisoner(context, freeDoug: hasFreedDoug);
            RemoveRoomObject(context, hasFreedDoug ? MimicId : DougId);
            yield break;
        }

        if (IsMarked(context, IntroDoneMemoryKey))
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(
                context,
                new List<string>
                {
                    "lions-labyrinth.prison.makeChoice",
                });
            StartPrisonerVote(context);
            yield break;
        }

        yield return PlayIntro(context);
        // Marked only after the intro finishes. Leaving mid-intro means the intro plays again on
        // the next entry.
        Mark(context, IntroDoneMemoryKey);
        StartPrisonerVote(context);
    }

    private IEnumerator PlayIntro(GridExplorationContext context)
    {
        // Dialogue camera focus points for the two prisoners, resolved before any line plays.
        Vector3? dougFocus = GridCameraController.ResolveRoomObjectFocusPosition(context, DougId);
        Vector3? mimicFocus = GridCameraController.ResolveRoomObjectFocusPosition(context, MimicId);

        yield return LabyrinthEloilNpc.PlayLineKeys(
            context,
            new List<string>
            {
                "lions-labyrinth.prison.intro1",
                "lions-labyrinth.prison.intro2",
                "lions-labyrinth.prison.intro3",
            });

        yield return ScriptedDialogueSequence.Play(
            new List<string> { "lions-labyrinth.prison.dougIntro" },
            context,
            "lions-labyrinth.startingRoom.ally.name",
            dougFocus,
            0f,
            "eloil",
            null,
            false,
            GridCameraController.FocusProfile.Dialogue,
            true);

        yield return ScriptedDialogueSequence.Play(
            new List<string> { "lions-labyrinth.prison.doug.line1", "lions-labyrinth.prison.doug.line2" },
            context,
            DougNameKey,
            dougFocus,
            0f,
            DougId,
            null,
            false,
            GridCameraController.FocusProfile.Dialogue,
            true);

        yield return LabyrinthEloilNpc.PlayLineKeys(
            context,
            new List<string>
            {
                "lions-labyrinth.prison.quiet1",
                "lions-labyrinth.prison.quiet2",
                "lions-labyrinth.prison.quiet3",
            });

        yield return ScriptedDialogueSequence.Play(
            new List<string>
            {
                "lions-labyrinth.prison.mimicIntro1",
                "lions-labyrinth.prison.mimicIntro2",
                "lions-labyrinth.prison.mimicIntro3",
                "lions-labyrinth.prison.mimicIntro4",
            },
            context,
            "lions-labyrinth.startingRoom.ally.name",
            mimicFocus,
            0f,
            "eloil",
            null,
            false,
            GridCameraController.FocusProfile.Dialogue,
            true);

        yield return LabyrinthEloilNpc.PlayLineKeys(
            context,
            new List<string>
            {
                "lions-labyrinth.prison.makeChoice",
            });
    }

    private void StartPrisonerVote(GridExplorationContext context)
    {
        List<Answer> choices = new List<Answer>
        {
            new Answer(ChoiceFreeDougId, Localization.T("lions-labyrinth.prison.choice.freeDoug")),
            new Answer(ChoiceFreeMimicId, Localization.T("lions-labyrinth.prison.choice.freeMimic")),
        };

        // No timer: the vote waits until the party decides.
        bool choiceStarted = context.Game.GridAnswerRound.StartChoiceRound(
            context.Game,
            Localization.T("lions-labyrinth.prison.question"),
            choices,
            null,
            answer => context.Game.StartCoroutine(ResolveChoice(answer, context)),
            true);

        // No vote result is saved here, so the next entry tries the vote again through the
        // intro-done branch.
        if (!choiceStarted)
        {
            Debug.LogWarning("[PrisonRoomBehavior] Could not start the prisoner vote; both prisoners stay caged");
        }
    }

    private IEnumerator ResolveChoice(Answer answer, GridExplorationContext context)
    {
        // Any answer other than the Mimic choice frees Doug, including a null answer.
        bool freeDoug = answer?.Id != ChoiceFreeMimicId;
        // The result is marked before the sequence runs, so a re-entry during or after it replays
        // the outcome rather than asking again.
        Mark(context, freeDoug ? FreedDougMemoryKey : FreedMimicMemoryKey);

        string liveNpcId = freeDoug ? DougId : MimicId;
        string doomedNpcId = freeDoug ? MimicId : DougId;
        string doomedNameKey = freeDoug ? MimicNameKey : DougNameKey;

        if (context.PlayerController != null)
        {
            context.PlayerController.MovementPaused = true;
        }

        // The finally block restores the camera and movement even if the coroutine is stopped
        // part-way.
        try
        {
            Vector3? liveFocus = GridCameraController.ResolveRoomObjectFocusPosition(context, liveNpcId);
            if (liveFocus.HasValue)
            {
                context.CameraController?.SetFocusOnWorldPosition(liveFocus.Value, true, GridCameraController.FocusProfile.Closeup);
            }

            yield return new WaitForSeconds(1f);

            // The freed prisoner steps out of the cage and walks over to the party, then joins.
            yield return WalkPrisonerOutToParty(context, freeDoug);
            // The walk must come first: FreePrisoner removes the room object that the walk looks
            // up.
            FreePrisoner(context, freeDoug);
            yield return new WaitForSeconds(0.75f);

            yield return LabyrinthEloilNpc.PlayLineKeys(
                context,
                new List<string>
                {
                    "lions-labyrinth.prison.choiceMade",
                });

            yield return ScriptedDialogueSequence.Play(
                new List<ScriptedLine>
                {
                    ScriptedLine.FromKey(
                        "lions-labyrinth.prison.godRest",
                        ("name", (object)Localization.T(doomedNameKey)))
                },
                context,
                "lions-labyrinth.startingRoom.ally.name",
                GridCameraController.ResolveRoomObjectFocusPosition(context, doomedNpcId),
                0f,
                "eloil",
                null,
                false,
                GridCameraController.FocusProfile.Dialogue,
                true);

            if (context.PlayerController != null)
            {
                // Pausing again here holds movement during the death, even if the dialogue changed
                // it.
                context.PlayerController.MovementPaused = true;
            }

            // Look at the doomed prisoner while they die.
            Vector3? deathCameraTarget = GridCameraController.ResolveRoomObjectFocusPosition(context, doomedNpcId);
            if (deathCameraTarget.HasValue)
            {
                context.CameraController?.SetFocusOnWorldPosition(deathCameraTarget.Value, true, GridCameraController.FocusProfile.Closeup);
            }

            KillPrisoner(context, doomedNpcId);
            yield return new WaitForSeconds(2f);
        }
        finally
        {
            context.CameraController?.SetFocusAllPlayers();
            if (context.PlayerController != null)
            {
                context.PlayerController.MovementPaused = false;
            }
        }
    }

    /// <summary>
    /// Opens the prisoner's cage, then recruits the prisoner as a companion and removes their
    /// room object. If recruiting fails the prisoner stays by the open cage.
    /// </summary>
    internal void FreePrisoner(GridExplorationContext context, bool freeDoug)
    {
        string npcId = freeDoug ? DougId : MimicId;
        string cageId = freeDoug ? DougCageId : MimicCageId;
        CharacterId characterId = freeDoug ? CharacterId.DungeonInspectorDoug : CharacterId.MimicMoustache;
        string displayName = Localization.T(freeDoug ? DougNameKey : MimicNameKey);

        // The cage is opened again here, so a re-entry that skips the walk still opens it.
        // OpenCage notifies the room objects only the first time.
        OpenCage(context, cageId);

        CompanionRecruitResult result = ((ICompanionRecruiter)context.Game).TryRecruitCompanion(
            npcId,
            characterId,
            displayName,
            out CombatantModel prisoner);

        // On any other result the room object stays, so the prisoner remains visible.
        if (result == CompanionRecruitResult.Recruited || result == CompanionRecruitResult.AlreadyRecruited)
        {
            RemoveRoomObject(context, npcId);
            Debug.Log($"[PrisonRoomBehavior] Freed '{npcId}' ({result})");
        }
        else
        {
            Debug.LogWarning($"[PrisonRoomBehavior] Could not recruit '{npcId}' ({result}); they linger by their open cage");
        }
    }

    /// <summary>
    /// Opens the prisoner's cage and walks the prisoner, cell by cell, from the cell in front of
    /// the cage to the walkable cell next to the nearest party member, then commits that cell.
    /// </summary>
    private IEnumerator WalkPrisonerOutToParty(GridExplorationContext context, bool freeDoug)
    {
        string npcId = freeDoug ? DougId : MimicId;
        string cageId = freeDoug ? DougCageId : MimicCageId;

        OpenCage(context, cageId);

        yield return new WaitForSeconds(0.6f);

        // Reads the stored room data, so this needs ConfigureRoom to have run on this instance.
        // Otherwise the walk is skipped.
        RoomObject huddle = roomData?.GetObject(npcId);
        if (huddle?.pos == null || huddle.pos.Length < 2)
        {
            yield break;
        }

        (int x, int y) doorway = DoorwayCell(huddle.pos[0], huddle.pos[1]);
        (int x, int y)? target = ResolveWalkOutTarget(context?.GridManager?.Logic, doorway);
        (int x, int y) walkTarget = target ?? doorway;

        GridCharacterVisual visual = null;
        context.GridManager?.CharacterVisuals?.TryGetRoomCharacterVisual(npcId, out visual);
        if (visual != null)
        {
            context.CameraController?.SetFocusOnTransform(visual.transform, true, GridCameraController.FocusProfile.Closeup);
            // Doorway first, then along the doorway's row, then onto the target.
            foreach ((int x, int y) in new[] { doorway, (walkTarget.x, doorway.y), walkTarget })
            {
                Vector3 waypoint = context.GridToWorld(x, y);
                float distance = Vector3.Distance(visual.transform.position, waypoint);
                // Waypoints the visual already stands on are skipped, avoiding a zero-length move.
                if (distance < 0.05f) continue;
                // The move time grows with distance and is kept between 0.6 and 4. Example: a
                // distance of 4 gives 1.8.
                visual.MoveTo(waypoint, Mathf.Clamp(distance * 0.45f, 0.6f, 4f));
                yield return visual.WaitUntilMoveSettles(5f);
            }
        }

        // The final cell is committed even when there is no visual, so the grid state still moves
        // the NPC.
        GridNpcMove.CommitCell(context, npcId, walkTarget, roomData);
    }

    /// <summary>The cell directly below the prisoner's cell, in front of the cage.</summary>
    internal static (int x, int y) DoorwayCell(int prisonerX, int prisonerY)
    {
        // The cage faces south, so the open side is one row down (y - 1).
        return (prisonerX, prisonerY - 1);
    }

    /// <summary>
    /// The freed prisoner's walk target: the walkable cell next to the party member nearest the
    /// doorway (king's-move distance), approached from the doorway. Null when there is no logic or
    /// no party member.
    /// </summary>
    internal static (int x, int y)? ResolveWalkOutTarget(GridLogic logic, (int x, int y) doorway)
    {
        if (logic == null) return null;

        (int x, int y) nearestMember = default;
        int nearestDistance = int.MaxValue;
        bool foundMember = false;
        foreach (KeyValuePair<string, (int x, int y, string facing)> pair in logic.AllPlayerPositions)
        {
            int distance = Mathf.Max(
                Mathf.Abs(pair.Value.x - doorway.x),
                Mathf.Abs(pair.Value.y - doorway.y));
            // The strict comparison keeps the first member found when two are at the same
            // distance.
            if (distance >= nearestDistance) continue;
            nearestDistance = distance;
            nearestMember = (pair.Value.x, pair.Value.y);
            foundMember = true;
        }
        if (!foundMember) return null;
        return logic.FindClosestWalkableAdjacent(nearestMember.x, nearestMember.y, doorway.x, doorway.y);
    }

    /// <summary>
    /// Marks a cage open in the grid state, sends the update, and notifies the room objects the
    /// first time it opens.
    /// </summary>
    private void OpenCage(GridExplorationContext context, string cageId)
    {
        GridLogic logic = context?.GridManager?.Logic;
        if (logic == null || !logic.TryGetObject(cageId, out RoomObjectState state))
            return;

        // The cage update is sent on every call, but listeners are notified only on the first
        // opening.
        bool wasOpen = state.IsOpen;
        state.IsOpen = true;
        context.GridCommunicator?.UpdateObject(cageId, RoomObjectState.ToFirebaseDict(state), CancellationToken.None);
        if (!wasOpen)
            context.GridManager?.RoomObjects?.NotifyObjectOpened(cageId);
    }

    /// <summary>Plays the death animation of the prisoner's visual, if it has one.</summary>
    private static void KillPrisoner(GridExplorationContext context, string npcId)
    {
        GridCharacterVisual prisonerVisual = null;
        context?.GridManager?.CharacterVisuals?.TryGetRoomCharacterVisual(npcId, out prisonerVisual);
        prisonerVisual?.PlayDeath();
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
    }

    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
    }

    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context)
    {
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        Debug.Log("[PrisonRoomBehavior] Room exit");
    }

    private static void AddCagedPrisoner(
        RoomData roomData,
        string cageId,
        string npcId,
        CharacterId characterId,
        int anchorX,
        int anchorY)
    {
        PrisonCageProp.Author(roomData.objects, cageId, BarIdPrefix(cageId), anchorX, anchorY);

        // The prisoner stands in the cage's right-hand cell, facing south.
        roomData.objects.Add(new RoomObject
        {
            id = npcId,
            type = "npc",
            characterId = characterId.ToString(),
            pos = new[] { anchorX + 1, anchorY },
            facing = "S",
        });
    }

    private static string BarIdPrefix(string cageId) => cageId + "_bar_";

    private void RemoveRoomObject(GridExplorationContext context, string objectId)
    {
        // The object is removed locally, destroyed in the scene and removed on the shared state,
        // so every client drops it.
        roomData?.objects?.RemoveAll(obj => obj?.id == objectId);
        context.GridManager?.RoomObjects?.DestroySpawnedObject(objectId);
        context.GridCommunicator?.RemoveObject(objectId, CancellationToken.None);
    }

    private bool IsMarked(GridExplorationContext context, string key)
    {
        return partyMemory.IsMarked(context, key);
    }

    private void Mark(GridExplorationContext context, string key)
    {
        partyMemory.Mark(context, key);
    }
}
