using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;

/// <summary>
/// Runtime adapter for either Monty Hall room section. MontyHallRoomLogic owns choice state;
/// this class owns Eloil's lines, door opening and reveals, party memory, and the goblin
/// combat handoff.
/// </summary>
public class MontyHallRoomBehavior : IRoomBehavior, IInteractionInterceptingRoomBehavior, IWorldSuspendingRoomBehavior
{
  /// <summary>
  /// The choice beat holds the party still while the camera settles on the door, the door swings
  /// open and the revealed object appears.
  /// </summary>
  private const float BeatCameraSettleSeconds = 0.4f;
  /// <summary>
  /// The three beat pauses plus the reveal run back to back, so the choice beat takes at least 0.4
  /// + 0.55 + 0.9 = 1.85 s with world actions suspended.
  /// </summary>
  private const float BeatDoorSwingSeconds = 0.55f;
  private const float BeatRevealDwellSeconds = 0.9f;
  /// <summary>
  /// Upper bound on the reveal wait inside a beat, so a reveal that never completes still ends the
  /// beat about 5 s later.
  /// </summary>
  private const float BeatRevealTimeoutSeconds = 5f;
  public const string EloilDialogueIdPrefix = "monty_eloil_dialogue_";

  private readonly MontyHallRoomVariant variant;
  private MontyHallRoomLogic logic;
  private GridExplorationContext ctx;
  private bool combatEndedSubscribed;
  private bool beatPlaying;

  /// <summary>
  /// True while the choice-beat camera sequence owns the screen, so the world holds still
  /// through the beat.
  /// </summary>
  public bool SuspendsWorldActions => beatPlaying;

  private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

  public MontyHallRoomBehavior(MontyHallRoomVariant variant)
  {
    this.variant = variant ?? throw new ArgumentNullException(nameof(variant));
  }

  /// <summary>
  /// Lets a caller supply a logic object; ConfigureRoom then keeps it and does not build a
  /// deterministic one.
  /// </summary>
  internal MontyHallRoomBehavior(MontyHallRoomLogic logic)
  {
    this.logic = logic ?? throw new ArgumentNullException(nameof(logic));
    variant = logic.Variant;
  }

  public MontyHallRoomLogic Logic => logic;

  /// <summary>
  /// Detached shells for both Monty sections of one lobby, each with return stairs leading back
  /// to the lobby.
  /// </summary>
  public static List<RoomData> BuildDetachedRooms(string lobbySectionId)
  {
    return new List<RoomData>
    {
      BuildShell(lobbySectionId + "_monty_first", "labyrinth_monty_hall_first",
        MontyHallRoomVariant.First(), lobbySectionId),
      BuildShell(lobbySectionId + "_monty_second", "labyrinth_monty_hall_second",
        MontyHallRoomVariant.Second(), lobbySectionId)
    };
  }

  private static RoomData BuildShell(string sectionId, string behaviorId, MontyHallRoomVariant variant, string lobbySectionId)
  {
    RoomData shell = RoomDataLoader.LoadRoomData(variant.LayoutRoomId);
    if (shell == null)
    {
      Debug.LogError($"[MontyHallRoomBehavior] Layout '{variant.LayoutRoomId}' failed to load; '{sectionId}' will be an empty shell");
      // A 4x4 empty fallback has no doors, so ConfigureRoom logs an error and leaves this room
      // unconfigured.
      shell = new RoomData { grid = new GridDimensions { width = 4, height = 4, blocked = new List<int[]>() }, spawnPoints = new List<SpawnPoint>(), objects = new List<RoomObject>() };
    }
    shell.roomId = sectionId;
    shell.behaviorId = behaviorId;
    ArmReturnStairs(shell, lobbySectionId);
    return shell;
  }

  private static void ArmReturnStairs(RoomData shell, string lobbySectionId)
  {
    RoomObject stairs = shell.GetObject("monty_return_stairs");
    if (stairs == null)
    {
      Debug.LogError($"[MontyHallRoomBehavior] Layout for '{shell.roomId}' has no 'monty_return_stairs' — the party could not leave the chamber");
      return;
    }
    stairs.enterable = true;
    stairs.leadsTo = lobbySectionId;
    // The layout's prefab is kept if it has one; the shared stairs prefab is used only when none
    // is set.
    if (string.IsNullOrEmpty(stairs.prefab)) stairs.prefab = "Shared/Stairs";
  }

  public void ConfigureRoom(RoomData roomData)
  {
    if (roomData == null) return;
    int doorCount = MontyHallRoomLogic.CountDoors(roomData);
    // Without doors there is no logic, and the interaction handlers dereference logic, so they
    // would fail in an unconfigured room.
    if (doorCount <= 0)
    {
      Debug.LogError($"[MontyHallRoomBehavior] '{roomData.roomId}' has no monty doors; the layout failed to load — leaving the room unconfigured");
      return;
    }
    // Seeded by a salt of the room id, so the same room id always gives the same exit door across
    // loads and clients.
    if (logic == null) logic = MontyHallRoomLogic.CreateDeterministic(variant, doorCount, GridDecorationSeed.Salt(roomData.roomId));
    logic.ConfigureRoom(roomData);

    WireEloilTalkAction(roomData, EloilDialogueId);
    Debug.Log($"[MontyHallRoomBehavior] Configured '{roomData.roomId}' ({variant.Id}): "
      + $"{roomData.grid?.width}x{roomData.grid?.height}, {logic.DoorCount} doors, "
      + $"exit door {logic.ExitDoorIndex}");
  }

  // The intro plays once; a room remembered as wrongly picked skips it and restores the
  // punishment state instead.
  public IEnumerator OnRoomEnter(GridExplorationContext context)
  {
    ctx = context;
    RegisterEloilDialogue(context);
    SubscribeCombatEnded(context);
    // The logic is memory-free, so a re-entered room would restart unresolved; party memory
    // restores a wrong pick: the goblins spring again, or, once cleared, the exit opens.
    if (logic != null && partyMemory.IsMarked(context, WrongPickMemoryKey))
    {
      // Skips the choice phases so later opens fall through to the exit-seal check in
      // TryInterceptInteraction.
      logic.ForceResolved();
      if (partyMemory.IsMarked(context, GoblinsClearedMemoryKey))
      {
        RemoveGoblinPresence(context);
        OpenDoor(logic.ExitDoorIndex, context);
        yield return RevealReward(context);
      }
      else
      {
        // No chosen door and no player id: every goblin door opens and springs, since none was
        // picked on this entry.
        yield return SpringAllGoblins(null, -1, context);
      }
      yield break;
    }
    // The intro line plays only once per party memory; it is marked after it finishes, so leaving
    // mid-intro replays it.
    if (partyMemory.IsMarked(context, IntroDoneMemoryKey)) yield break;
    yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>(variant.IntroLineKeys), 0f);
    partyMemory.Mark(context, IntroDoneMemoryKey);
  }

  // Open on a monty door is a Monty choice. First open commits and reveals the other doors;
  // second open is the final pick; later opens only matter for the sealed exit.
  public bool TryInterceptInteraction(string playerId, string objectId, string actionId, GridExplorationContext context)
  {
    if (actionId != "open") return false;
    int doorIndex = MontyHallRoomLogic.ParseDoorIndex(objectId);
    // Objects whose id does not parse to a door index are left to default handling.
    if (doorIndex < 0) return false;

    switch (logic.Phase)
    {
      case MontyHallRoomLogic.MontyPhase.DoorsUntouched:
        MontyHallRoomLogic.MontyChoiceOutcome first = logic.HandleDoorChoice(doorIndex);
        Debug.Log($"[MontyHallRoomBehavior] {playerId} committed to door {doorIndex}; "
          + $"revealing {first.RevealDoorIndices.Count} other(s)");
        context.Game?.StartCoroutine(RevealSequence(first.RevealDoorIndices, context));
        return true;
      case MontyHallRoomLogic.MontyPhase.RevealingDoors:
        // Opens are swallowed while the other doors are still being revealed, so no final pick can
        // happen mid-reveal.
        return true;
      case MontyHallRoomLogic.MontyPhase.DoorsRevealed:
        MontyHallRoomLogic.MontyChoiceOutcome final = logic.HandleDoorChoice(doorIndex);
        if (final.Kind == MontyHallRoomLogic.MontyChoiceKind.FinalCorrect)
        {
          Debug.Log($"[MontyHallRoomBehavior] {playerId} found the exit at door {doorIndex}!");
          context.Game?.StartCoroutine(CorrectDoorSequence(doorIndex, context));
          return true;
        }
        if (final.Kind == MontyHallRoomLogic.MontyChoiceKind.FinalWrong)
        {
          Debug.Log($"[MontyHallRoomBehavior] {playerId} opened goblin door {doorIndex}!");
          // Marked before the sequence starts, so the exit seal and any re-entry already count the
          // wrong pick even if the room is left mid-beat.
          partyMemory.Mark(context, WrongPickMemoryKey);
          context.Game?.StartCoroutine(GoblinDoorSequence(playerId, doorIndex, context));
          return true;
        }
        // Any other outcome kind is not intercepted and proceeds as a normal open.
        return false;
      default:
        // The punishment story: until every goblin is dead the exit door stays sealed.
        if (doorIndex == logic.ExitDoorIndex && IsExitSealedByPunishment(context))
        {
          Debug.Log($"[MontyHallRoomBehavior] {playerId} tried the exit door {doorIndex}, "
            + "but goblins still stand — it stays sealed");
          return true;
        }
        return false;
    }
  }

  public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context) { }

  public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
  {
    if (result == null || !result.Success) return;
    if (result.Outcome != InteractionOutcome.ObjectOpened) return;
    int doorIndex = MontyHallRoomLogic.ParseDoorIndex(result.ObjectId);
    if (doorIndex < 0) return;

    // Opening the exit reveals the reward; opening any other door releases its goblin.
    if (doorIndex == logic.ExitDoorIndex)
    {
      // The exit reveals the reward only once the punishment is lifted.
      if (IsExitSealedByPunishment(context)) return;
      context.Game?.StartCoroutine(RevealReward(context));
      return;
    }
    context.Game?.StartCoroutine(SpringGoblin(playerId, doorIndex, context));
  }

  public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context)
  {
  }

  public void OnRoomExit(GridExplorationContext context)
  {
    beatPlaying = false;
    if (combatEndedSubscribed)
    {
      // If the coordinator is gone the flag stays set, so a later SubscribeCombatEnded will not
      // add a second handler.
      if (context?.CombatCoordinator != null)
      {
        context.CombatCoordinator.OnCombatEnded -= HandleCombatEnded;
        combatEndedSubscribed = false;
      }
    }
    Debug.Log("[MontyHallRoomBehavior] Room exit");
  }

  private IEnumerator RevealSequence(IReadOnlyList<int> revealDoorIndices, GridExplorationContext context)
  {
    yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { variant.HintLineKey }, 0f);
    foreach (int doorIndex in revealDoorIndices)
    {
      OpenDoor(doorIndex, context);
      RevealObject(MontyHallRoomLogic.GoblinId(doorIndex), context);
      yield return new WaitForSeconds(variant.RevealSecondsPerDoor);
    }
    // The final pick is possible only after every reveal has finished, because the phase changes
    // only here.
    logic.FinishReveal();
    Debug.Log("[MontyHallRoomBehavior] Doors revealed, awaiting final choice");
  }

  private IEnumerator CorrectDoorSequence(int doorIndex, GridExplorationContext context)
  {
    // The reward reveal lands inside the open beat, before Eloil's line.
    yield return PlayDoorOpenBeat(doorIndex, logic.RewardObjectId, context);
    yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { variant.CorrectLineKey }, 0f);
  }

  private IEnumerator PlayDoorOpenBeat(int doorIndex, string revealObjectId, GridExplorationContext context)
  {
    // Hold the room still through the door camera, swing, and reveal; the finally block always
    // restores the camera, movement and the beat flag.
    beatPlaying = true;
    GridPlayerController player = context.PlayerController;
    if (player != null) player.MovementPaused = true;
    try
    {
      Vector3? focus = ResolveDoorBeatFocus(doorIndex, context);
      // With no door position the camera does not move and the settle pause is skipped.
      if (focus.HasValue)
      {
        context.CameraController?.SetFocusOnWorldPosition(focus.Value, true, GridCameraController.FocusProfile.Closeup);
        yield return new WaitForSeconds(BeatCameraSettleSeconds);
      }
      OpenDoor(doorIndex, context);
      yield return new WaitForSeconds(BeatDoorSwingSeconds);
      yield return RevealInBeat(revealObjectId, context);
      yield return new WaitForSeconds(BeatRevealDwellSeconds);
    }
    finally
    {
      // Runs even when the coroutine is stopped early, so movement and the beat flag never stay
      // locked.
      context.CameraController?.SetFocusOnMapCenter();
      if (player != null) player.MovementPaused = false;
      beatPlaying = false;
    }
  }

  /// <summary>
  /// The choice beat's camera lands midway between the door's own tile and the cell in front of
  /// it, so the beat frames the door's swing. Null = no door object or no position.
  /// </summary>
  internal static Vector3? ResolveDoorBeatFocus(int doorIndex, GridExplorationContext context)
  {
    RoomObject door = context?.GridManager?.CurrentRoom?.GetObject(MontyHallRoomLogic.DoorId(doorIndex));
    if (door?.pos == null || door.pos.Length < 2) return null;
    (int frontX, int frontY) = MontyHallRoomLogic.DoorFrontCell(door.pos[0], door.pos[1], door.facing);
    // Halfway between the two tiles: a door at (2, 0) fronting (2, 1) focuses on the world point
    // for (2, 0.5).
    return Vector3.Lerp(context.GridToWorld(door.pos[0], door.pos[1]), context.GridToWorld(frontX, frontY), 0.5f);
  }

  /// <summary>
  /// Reveal-and-wait that returns when the reveal finishes — a bounded wait, so a wedged
  /// animation can close the beat late but never strand it with world input frozen.
  /// </summary>
  private IEnumerator RevealInBeat(string objectId, GridExplorationContext context)
  {
    GridRoomObjectSpawner spawner = context.GridManager?.RoomObjects;
    if (spawner == null) yield break;
    Task revealTask = spawner.RevealHiddenObjectAsync(objectId, true, true);
    // Uses real time so the timeout still runs when game time is scaled.
    float deadline = Time.realtimeSinceStartup + BeatRevealTimeoutSeconds;
    yield return new WaitUntil(() => revealTask.IsCompleted || Time.realtimeSinceStartup >= deadline);
  }

  private IEnumerator GoblinDoorSequence(string playerId, int doorIndex, GridExplorationContext context)
  {
    // The ambush lands right behind Eloil's wrong-pick line: the chosen goblin springs first,
    // then the rest.
    yield return PlayDoorOpenBeat(doorIndex, MontyHallRoomLogic.GoblinId(doorIndex), context);
    yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { variant.WrongLineKey }, 0f);
    yield return SpringAllGoblins(playerId, doorIndex, context);
  }

  /// <summary>
  /// All goblins spring together: the chosen one first, then every other ambush door opens and
  /// springs. The exit door stays shut.
  /// </summary>
  private IEnumerator SpringAllGoblins(string playerId, int chosenDoorIndex, GridExplorationContext context)
  {
    if (chosenDoorIndex >= 0)
    {
      yield return SpringGoblin(playerId, chosenDoorIndex, context);
    }
    for (int i = 0; i < logic.DoorCount; i++)
    {
      // A skipped chosen door is never sprung twice; the exit holds no goblin.
      if (i == logic.ExitDoorIndex || i == chosenDoorIndex) continue;
      OpenDoor(i, context);
      yield return SpringGoblin(playerId, i, context);
    }
  }

  // The goblin was spawned hidden so only its door shows. Reveal it in place, then start
  // combat with it.
  private IEnumerator SpringGoblin(string playerId, int doorIndex, GridExplorationContext context)
  {
    string goblinId = MontyHallRoomLogic.GoblinId(doorIndex);
    // A goblin missing from the grid, such as one already killed, is not revealed or fought again;
    // with no grid logic the check is skipped.
    if (context.GridManager?.Logic != null && !context.GridManager.Logic.TryGetObject(goblinId, out _))
    {
      yield break;
    }
    yield return RevealObjectAndWait(goblinId, context);
    if (context.CombatCoordinator != null)
    {
      context.CombatCoordinator.HandleStartCombatOutcome(playerId, goblinId, "gridCombat.combatStarted");
    }
    else
    {
      Debug.LogWarning("[MontyHallRoomBehavior] No combat coordinator in context; the goblin cannot attack");
    }
  }

  private void OpenDoor(int doorIndex, GridExplorationContext context)
  {
    string doorId = MontyHallRoomLogic.DoorId(doorIndex);
    GridLogic logicState = context.GridManager?.Logic;
    if (logicState == null || !logicState.TryGetObject(doorId, out RoomObjectState door)) return;
    bool wasOpen = door.IsOpen;
    door.IsOpen = true;
    // Pushed to the communicator on every call so other clients see the door open even if it was
    // already open here.
    context.GridCommunicator?.UpdateObject(doorId, RoomObjectState.ToFirebaseDict(door));
    // The opened notice fires only on a closed-to-open change, so repeated opens do not replay
    // effects.
    if (!wasOpen) context.GridManager?.RoomObjects?.NotifyObjectOpened(doorId);
  }

  private void RevealObject(string objectId, GridExplorationContext context)
  {
    GridRoomObjectSpawner spawner = context.GridManager?.RoomObjects;
    if (spawner == null) return;
    // Not awaited: revealed doors show their goblins while the reveal loop keeps its own pacing.
    _ = spawner.RevealHiddenObjectAsync(objectId, false, true, false);
  }

  private IEnumerator RevealObjectAndWait(string objectId, GridExplorationContext context)
  {
    GridRoomObjectSpawner spawner = context.GridManager?.RoomObjects;
    if (spawner == null) yield break;
    Task revealTask = spawner.RevealHiddenObjectAsync(objectId, false, true, false);
    // No timeout here, unlike RevealInBeat; combat starts only after the goblin is visible.
    yield return new WaitUntil(() => revealTask.IsCompleted);
  }

  private IEnumerator RevealReward(GridExplorationContext context)
  {
    yield return RevealObjectAndWait(logic.RewardObjectId, context);
  }

  // The punishment contract: a wrong pick springs all goblins, and the exit door unlocks only
  // after every one of them is gone. The combat-end reconciliation (below) watches for that
  // moment and reveals the reward itself.
  private bool IsExitSealedByPunishment(GridExplorationContext context)
  {
    return partyMemory.IsMarked(context, WrongPickMemoryKey)
      && !partyMemory.IsMarked(context, GoblinsClearedMemoryKey);
  }

  internal void MarkGoblinsCleared(GridExplorationContext context)
  {
    partyMemory.Mark(context, GoblinsClearedMemoryKey);
  }

  private void SubscribeCombatEnded(GridExplorationContext context)
  {
    if (combatEndedSubscribed || context.CombatCoordinator == null) return;
    context.CombatCoordinator.OnCombatEnded += HandleCombatEnded;
    combatEndedSubscribed = true;
  }

  // The punishment-payoff reconciliation: after a wrong pick, once no goblin remains in the grid
  // or among the living, mark the room cleared and open the exit. Runs on every ended combat
  // while that condition holds.
  private void HandleCombatEnded()
  {
    GridExplorationContext context = ctx;
    if (context == null || logic == null) return;
    if (!partyMemory.IsMarked(context, WrongPickMemoryKey)) return;
    // The cleared mark makes this run at most once per wrong pick, though it is called on every
    // ended combat.
    if (partyMemory.IsMarked(context, GoblinsClearedMemoryKey)) return;
    if (AnyGoblinRemains(context)) return;
    MarkGoblinsCleared(context);
    Debug.Log("[MontyHallRoomBehavior] Every goblin is dead — the exit door opens");
    context.Game?.StartCoroutine(OpenExitAfterPunishment(context));
  }

  /// <summary>
  /// Clearing the room opens the exit door the punishment kept shut and reveals the reward.
  /// </summary>
  private IEnumerator OpenExitAfterPunishment(GridExplorationContext context)
  {
    OpenDoor(logic.ExitDoorIndex, context);
    yield return RevealReward(context);
  }

  private bool AnyGoblinRemains(GridExplorationContext context)
  {
    GridLogic grid = context.GridManager?.Logic;
    StatsService stats = context.Game?.Stats;
    for (int i = 0; i < logic.DoorCount; i++)
    {
      if (i == logic.ExitDoorIndex) continue;
      string goblinId = MontyHallRoomLogic.GoblinId(i);
      if (grid != null && grid.TryGetObject(goblinId, out _)) return true;
      // A goblin removed from the grid but still alive in stats, such as one in an ongoing fight,
      // keeps the exit sealed.
      if (stats != null && stats.IsAlive(GridEnemyRoster.EnemyIdFor(goblinId))) return true;
    }
    return false;
  }

  private void RemoveGoblinPresence(GridExplorationContext context)
  {
    GridLogic grid = context.GridManager?.Logic;
    if (grid == null) return;
    for (int i = 0; i < logic.DoorCount; i++)
    {
      if (i == logic.ExitDoorIndex) continue;
      string goblinId = MontyHallRoomLogic.GoblinId(i);
      if (!grid.TryGetObject(goblinId, out _)) continue;
      // Removed from local logic, the shared state and the visuals together, so a cleared room
      // shows no goblins on re-entry.
      grid.RemoveObject(goblinId);
      context.GridCommunicator?.RemoveObject(goblinId);
      context.GridManager?.CharacterVisuals?.DespawnRoomCharacterVisual(goblinId);
    }
  }

  /// <summary>
  /// Keys include the variant id, so the two Monty sections keep separate memory.
  /// </summary>
  private string IntroDoneMemoryKey => "montyHall:" + variant.Id + ":introDone";
  private string WrongPickMemoryKey => "montyHall:" + variant.Id + ":wrongPick";
  private string GoblinsClearedMemoryKey => "montyHall:" + variant.Id + ":goblinsCleared";
  private string EloilDialogueId => EloilDialogueIdPrefix + variant.Id;

  private static void WireEloilTalkAction(RoomData roomData, string dialogueId)
  {
    RoomObject eloil = roomData.GetObject("eloil");
    if (eloil == null) return;
    eloil.dialogueId = dialogueId;
    eloil.actions ??= new List<RoomObjectAction>();
    // The talk action is added only once, so reconfiguring the room does not duplicate it.
    if (!eloil.actions.Exists(a => a?.id == "talk"))
    {
      eloil.actions.Add(new RoomObjectAction { id = "talk", focus = false });
    }
  }

  private void RegisterEloilDialogue(GridExplorationContext context)
  {
    IReadOnlyList<string> introLineKeys = variant.IntroLineKeys;
    // With no intro lines no dialogue is registered, though the talk action still names this
    // dialogue id.
    if (introLineKeys == null || introLineKeys.Count == 0) return;
    // Talking to Eloil replays the last intro line.
    context.DialogueManager?.RegisterRuntimeDialogue(new DialogueData
    {
      dialogueId = EloilDialogueId,
      npcId = "eloil",
      npcNameKey = "lions-labyrinth.startingRoom.ally.name",
      initialNodeId = "line",
      nodes = new List<DialogueNode>
      {
        new DialogueNode
        {
          id = "line",
          lineKey = introLineKeys[introLineKeys.Count - 1]
        }
      }
    });
  }
}
