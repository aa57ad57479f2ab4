using DG.Tweening;
using Syretec;
using UnityEngine;

/// <summary>
/// NPC: Sir Robin — the drunk knight of the Labyrinth.
/// A successful intimidate makes him flee the room and leave the Boots of Cowardice
/// behind; a successful impress makes him join the party as a companion once his line
/// is over. He refuses gifts, and while the party is full his dialogue opens on the
/// party-full root node.
/// </summary>
public class LabyrinthSirRobinNpc : IStationedNpc
{
    /// <summary>
    /// The id is shared by the room object, the reaction line, the memory keys and the enemy-roster
    /// lookup, so renaming it orphans saved markers such as the Boots marker.
    /// </summary>
    public const string ObjectId = "npc_npc_sir_robin";
    public const string DialogueId = "labyrinth_sir_robin_dialogue";
    public const string NameKey = "dialogues.labyrinth.sirRobin.name";
    public const CharacterId Character = CharacterId.Paladin;                    // knight → "Paladin"
    public const string CompanionId = "sir_robin";
    public const string FightChoiceId = "fight";
    public const string JoinChoiceId = "join";
    public const string PartyFullRootNodeId = "rootPartyFull";
    /// <summary>
    /// Catalog key spilled as a single item on the cell he fled from.
    /// </summary>
    public const string BootsItemId = "BootsOfCowardice";

    /// <summary>Reaction dialogue (refuse-gift / party-full).</summary>
    public const string ReactionDialogueId = "labyrinth_sir_robin_dialogue_reaction";

    internal const string PartyFullLineKey = "dialogues.labyrinth.sirRobin.partyFull";
    internal const string RefuseGiftLineKey = "dialogues.labyrinth.sirRobin.refuseGift";
    /// <summary>
    /// Played in array order after the intimidate dialogue closes, before he starts running.
    /// </summary>
    internal static readonly string[] IntimidatedLineKeys =
    {
        "dialogues.labyrinth.sirRobin.intimidated2",
        "dialogues.labyrinth.sirRobin.intimidated3",
        "dialogues.labyrinth.sirRobin.intimidated4",
    };
    internal static readonly string[] CrampLineKeys =
    {
        "dialogues.labyrinth.sirRobin.cramp1",
        "dialogues.labyrinth.sirRobin.cramp2",
        "dialogues.labyrinth.sirRobin.cramp3",
    };

    /// <summary>How far Sir Robin gets before the fear peels off (in grid cells).</summary>
    internal const int FleeCells = 3;
    /// <summary>
    /// Run time scales with distance: a full three-cell run takes 3 × 0.22 = 0.66 seconds.
    /// </summary>
    private const float FleeSecondsPerCell = 0.22f;
    private const int FleeAnimationSpeed = 9;

    public string StationedObjectId => ObjectId;
    /// <summary>
    /// Recruitment goes by CompanionId, so his entry in the party has an id distinct from his room
    /// ObjectId.
    /// </summary>
    public static string CompanionEntityId => CompanionPartyManager.SyntheticId(CompanionId);
    public static string EnemyEntityId => GridEnemyRoster.EnemyIdFor(ObjectId);

    /// <summary>Marker that the Boots have been dropped, so they drop at most once.</summary>
    internal static string BootsDroppedKey => "sirRobinBoots:" + ObjectId;

    /// <summary>
    /// Held between OnRoomEnter and OnRoomExit; null outside the room, which handlers and
    /// coroutines check before acting.
    /// </summary>
    private GridExplorationContext ctx;
    /// <summary>
    /// The manager actually subscribed to is kept, so OnRoomExit unsubscribes from that one even if
    /// the context's manager has changed since.
    /// </summary>
    private GridDialogueManager subscribedDialogueManager;

    #region Lifecycle

    public void OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        // A null context or manager leaves him unsubscribed: no skill-check consequences and no
        // party-full entry node.
        subscribedDialogueManager = context?.DialogueManager;
        if (subscribedDialogueManager != null)
        {
            subscribedDialogueManager.ChoiceSelected += HandleChoiceSelected;
            subscribedDialogueManager.SetEntryNodeSelector(DialogueId, SelectEntryNode);
        }
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (subscribedDialogueManager != null)
        {
            subscribedDialogueManager.ChoiceSelected -= HandleChoiceSelected;
            subscribedDialogueManager.ClearEntryNodeSelector(DialogueId);
            subscribedDialogueManager = null;
        }
        ctx = null;
    }

    internal string SelectEntryNode(string playerId)
    {
        // Null keeps the dialogue's default root; the party-full root is chosen each time the
        // dialogue opens, not once on room entry.
        return CompanionPartyManager.IsPartyFull(ctx?.Game) ? PartyFullRootNodeId : null;
    }

    public bool AcceptsOffer(string playerId, string objectId, string itemId, int qty)
    {
        // Offers to other objects are ignored without a reaction line.
        if (objectId != ObjectId) return false;
        SpeakReaction(RefuseGiftLineKey, playerId);
        return false; // he doesn't trade
    }

    #endregion

    #region Skill-check consequence

    internal void HandleChoiceSelected(DialogueChoiceSelection sel)
    {
        // Captured locally because OnRoomExit can null ctx while this runs.
        GridExplorationContext context = ctx;
        if (sel == null || context == null) return;
        if (sel.DialogueId != DialogueId) return;
        // Failed or absent skill checks leave him in place; only a successful check on fight or
        // join has a consequence.
        if (!sel.SkillCheckResult.HasValue || !sel.SkillCheckResult.Value.Success) return;

        switch (sel.ChoiceId)
        {
            case FightChoiceId: OnIntimidated(sel.PlayerId, context); break;
            case JoinChoiceId: OnImpressed(sel.PlayerId, context); break;
        }
    }

    private void OnIntimidated(string playerId, GridExplorationContext context)
    {
        Debug.Log($"[LabyrinthSirRobinNpc] {playerId} intimidated Sir Robin — he is leaving");
        // Marked gone before the exit plays, so the removal holds even if the room is left
        // mid-flee and the coroutine never finishes.
        MarkGone(context.Game?.SkillCheckMemory);
        StripInteractions(context); // no interaction may fire mid-flee
        // With no game to run coroutines he is marked gone and stripped of actions but stays
        // visible, and no Boots drop.
        context.Game?.StartCoroutine(PlayIntimidatedExit(playerId, context));
    }

    private void OnImpressed(string playerId, GridExplorationContext context)
    {
        Debug.Log($"[LabyrinthSirRobinNpc] {playerId} impressed Sir Robin — he will join once he stops talking");
        context.Game?.StartCoroutine(RecruitAfterDialogue(playerId, context));
    }

    /// <summary>After the dialogue closes he says his scripted lines, flees away from
    /// the player, vanishes, and drops the Boots of Cowardice on the cell he stood on.</summary>
    internal System.Collections.IEnumerator PlayIntimidatedExit(string playerId, GridExplorationContext context)
    {
        var room = context.GridManager?.CurrentRoom;
        // The exit waits for the intimidate dialogue to close; a missing dialogue manager ends the
        // wait at once.
        yield return new WaitUntil(() => context.DialogueManager == null
            || !context.DialogueManager.IsNpcObjectInDialogue(ObjectId));

        (int x, int y)? stood = LiveCell(context);

        // Lines are anchored over his current cell; if his cell is unknown they play without a
        // world position.
        yield return ScriptedDialogueSequence.Play(
            new System.Collections.Generic.List<string>(IntimidatedLineKeys),
            context, npcNameKey: NameKey, focusWorldPosition: stood.HasValue ? context.GridToWorld(stood.Value.x, stood.Value.y) : (Vector3?)null,
            speakerRoomObjectId: ObjectId);

        GridCharacterVisual visual = null;
        // Without a live visual the flee choreography does nothing, but he is still removed and
        // the Boots still drop.
        context.GridManager?.CharacterVisuals?.TryGetRoomCharacterVisual(ObjectId, out visual);
        (int px, int py)? threat = null;
        // The threat is the intimidating player's position when the flee starts, not when the
        // check succeeded.
        var playerPos = context.GridManager?.Logic?.GetPlayerPosition(playerId);
        if (playerPos.HasValue) threat = (playerPos.Value.Item1, playerPos.Value.Item2);

        yield return PlayFleeChoreography(context, visual, stood, threat);
        if (context.GridManager?.CurrentRoom != room) yield break;

        // Removal comes after the choreography so the model runs before the room object goes.
        RemoveFromRoom(context);
        // The Boots land on the cell he stood on before fleeing, not where the run ended.
        if (stood.HasValue) DropBoots(context, stood.Value.x, stood.Value.y);
    }

    /// <summary>Waits for the impress line to close, then tries the join.</summary>
    internal System.Collections.IEnumerator RecruitAfterDialogue(string playerId, GridExplorationContext context)
    {
        // Joining waits until the impress dialogue has closed, so he doesn't vanish mid-line.
        yield return new WaitUntil(() => context.DialogueManager == null
            || !context.DialogueManager.IsNpcObjectInDialogue(ObjectId));
        TryJoinParty(playerId, context);
    }

    /// <summary>Joins Sir Robin when the roster has space; otherwise he stays, one line.
    /// Returns the recruit result for tests.</summary>
    internal CompanionRecruitResult TryJoinParty(string playerId, GridExplorationContext context)
    {
        IGridGameContext game = context?.Game;
        if (game == null) return CompanionRecruitResult.UnknownCompanion;

        // The party may have filled while he was talking, so fullness is checked again here rather
        // than taken from the choice.
        CompanionRecruitResult result = game.TryRecruitCompanion(
            CompanionId, Character, Localization.T(NameKey), out _);
        switch (result)
        {
            case CompanionRecruitResult.Recruited:
            // AlreadyRecruited still removes him, so a repeated join never leaves a duplicate in
            // the room.
            case CompanionRecruitResult.AlreadyRecruited:
                (int x, int y)? stood = LiveCell(context);
                var coords = context.GridManager?.Coordinates;
                if (stood.HasValue && coords != null)
                    GridCreaturePoof.VanishAtCell(coords, stood.Value.x, stood.Value.y, 1, 1);
                RemoveFromRoom(context); // disk state + live scene
                Debug.Log($"[LabyrinthSirRobinNpc] Sir Robin joined the party ({result})");
                break;
            case CompanionRecruitResult.PartyFull:
                // He stays in the room and can be asked again later.
                SpeakReaction(PartyFullLineKey, playerId);
                Debug.Log("[LabyrinthSirRobinNpc] Party filled up before Sir Robin could join — he stays put");
                break;
            default:
                Debug.LogWarning($"[LabyrinthSirRobinNpc] Could not recruit Sir Robin ({result})");
                break;
        }
        return result;
    }

    /// <summary>Runs up to <see cref="FleeCells"/> cells away from the threat along an
    /// open straight line (walkable, no object, no player), then vanishes with a poof
    /// and hides his model. The room-side removal is the caller's job.
    /// Static/null-tolerant so tests can drive it.</summary>
    internal static System.Collections.IEnumerator PlayFleeChoreography(
        GridExplorationContext context, GridCharacterVisual visual,
        (int x, int y)? start, (int x, int y)? threat)
    {
        // A destroyed or missing visual ends the choreography before the poof.
        if (visual == null) yield break;
        GridLogic logic = context?.GridManager?.Logic;
        GridCoordinateConverter coords = context?.GridManager?.Coordinates;

        int runCells = 0;
        (int x, int y) dest = start ?? (0, 0);
        if (start.HasValue && logic != null)
        {
            var (dx, dy) = FleeDirection(logic, start.Value, threat);
            // The run can be shorter than FleeCells; with FleeDirection falling back to a walled
            // side it is 0 and he vanishes on the spot.
            runCells = OpenRun(logic, start.Value, dx, dy, FleeCells);
            dest = (start.Value.x + dx * runCells, start.Value.y + dy * runCells);
        }
        if (runCells > 0)
        {
            // Character-foot positioning is preferred; plain grid-to-world is the fallback when
            // coordinates are missing.
            Vector3 feet = coords != null ? coords.GridToWorldCharacter(dest.x, dest.y) : context.GridToWorld(dest.x, dest.y);
            visual.SetFacingDirectionTowardsTargetPosition(feet);
            visual.ActivateDustTrail();
            visual.MoveTo(feet, runCells * FleeSecondsPerCell, FleeAnimationSpeed);
            yield return visual.WaitUntilMoveSettles(runCells * FleeSecondsPerCell + 1f);
            // The Unity object may be destroyed during the wait, for example by leaving the room,
            // and the overloaded == catches that.
            if (visual == null) yield break;
            visual.DeactivateDustTrail();
        }

        // Only the visuals container is hidden; the room object itself is removed by the caller.
        GridCreaturePoof.Vanish(visual.transform.position);
        var rep = visual.Representation;
        if (rep != null) rep.SetVisualsContainerActive(false);
    }

    /// <summary>The dominant axis of the offset from the threat decides the direction
    /// (equal → y), pointing away from the threat; without a threat, or standing on it,
    /// it is forward (0,+1). If that direction has no open step, the perpendicular pair
    /// is tried and the side with the longest open run wins.
    /// Pure over the logic grid.</summary>
    internal static (int dx, int dy) FleeDirection(GridLogic logic, (int x, int y) start, (int x, int y)? threat)
    {
        (int dx, int dy) dir = (0, 1);
        if (threat.HasValue)
        {
            // Example: start (5,5), threat (3,4): fx=2 beats fy=1, so he runs +x.
            int fx = start.x - threat.Value.x; // axis dominance → away from threat
            int fy = start.y - threat.Value.y;
            // Standing on the threat cell gives no direction to flee from, so forward is used.
            if (fx == 0 && fy == 0) dir = (0, 1);
            else if (System.Math.Abs(fx) > System.Math.Abs(fy)) dir = (fx > 0 ? 1 : -1, 0);
            else dir = (0, fy > 0 ? 1 : -1);
        }
        // One open step is enough to keep the primary direction, even when a perpendicular side is
        // longer.
        if (OpenRun(logic, start, dir.dx, dir.dy, FleeCells) > 0) return dir;

        // Chosen axis is walled: the perpendicular pair, best open run wins (ties keep
        // the forward pick; a side only counts with at least one open step).
        (int dx, int dy)[] perpendicular = dir.dx != 0
            ? new[] { (0, 1), (0, -1) }
            : new[] { (1, 0), (-1, 0) };
        // If both sides are walled too, the blocked primary direction is returned and OpenRun on
        // it gives 0.
        var best = dir;
        int bestRun = 0;
        foreach (var axis in perpendicular)
        {
            int run = OpenRun(logic, start, axis.dx, axis.dy, FleeCells);
            // Strictly greater: on equal runs the first side listed, +y or +x, wins.
            if (run > bestRun)
            {
                bestRun = run;
                best = axis;
            }
        }
        return best;
    }

    /// <summary>How many contiguous open cells Sir Robin could occupy going
    /// (dx,dy) from <paramref name="start"/>, up to <paramref name="max"/>. A cell
    /// counts only if it's walkable and holds neither a placed object nor a player.
    /// Stops at the first blocked cell.</summary>
    internal static int OpenRun(GridLogic logic, (int x, int y) start, int dx, int dy, int max)
    {
        // A zero direction would step onto the start cell, so it is treated as no run.
        if (logic == null || (dx == 0 && dy == 0)) return 0;
        int run = 0;
        for (int i = 1; i <= max; i++)
        {
            int nx = start.x + dx * i;
            int ny = start.y + dy * i;
            // Checked before occupancy so off-grid or unwalkable cells stop the run; a blocked
            // cell ends it even if cells beyond are open.
            if (!logic.IsWalkable(nx, ny)) break;
            if (logic.IsOccupiedByObject(nx, ny)) break;
            if (logic.IsOccupiedByPlayer(nx, ny)) break;
            run++;
        }
        return run;
    }

    #endregion

    #region Shared helpers

    /// <summary>Removes Sir Robin from the room — disk state + live scene.</summary>
    internal static void RemoveFromRoom(GridExplorationContext context)
    {
        if (context == null) return;
        // Passes the skill-check memory so the removal can be persisted as well as taken out of
        // the scene.
        GridNpcDespawn.Remove(context.GridManager, context.GridCommunicator, context.Game?.SkillCheckMemory, ObjectId);
    }

    /// <summary>Marks Sir Robin gone for good after the intimidate.</summary>
    internal static void MarkGone(GridSkillCheckMemory memory)
        => memory?.MarkResolved(GridSkillCheckMemory.DialogueNpcGoneKey(ObjectId));

    /// <summary>True once the intimidate branch has removed him.</summary>
    internal static bool IsGone(GridSkillCheckMemory memory)
        => memory != null && memory.HasResolved(GridSkillCheckMemory.DialogueNpcGoneKey(ObjectId));

    /// <summary>Drops the Boots of Cowardice on his cell, at most once. Returns false
    /// (and warns) when the memory or the pile coordinator is unavailable.</summary>
    internal static bool DropBoots(GridExplorationContext context, int x, int y)
    {
        GridSkillCheckMemory memory = context?.Game?.SkillCheckMemory;
        if (memory == null)
        {
            Debug.LogWarning("[LabyrinthSirRobinNpc] No skill-check memory — the Boots of Cowardice were not dropped");
            return false;
        }
        // The drop is idempotent through the memory marker: re-running the exit or a second
        // trigger drops nothing.
        if (memory.HasResolved(BootsDroppedKey)) return false;
        GridPileCoordinator pileCoordinator = context?.PileCoordinator;
        if (pileCoordinator == null)
        {
            Debug.LogWarning("[LabyrinthSirRobinNpc] No pile coordinator — the Boots of Cowardice were not dropped");
            return false;
        }
        pileCoordinator.SpillLootAt(x, y, new[] { new ItemEntry { itemKey = BootsItemId, qty = 1 } });
        // Marked only after the spill, so a missing coordinator leaves the drop possible later.
        memory.MarkResolved(BootsDroppedKey);
        Debug.Log($"[LabyrinthSirRobinNpc] Sir Robin left the Boots of Cowardice at ({x},{y})");
        return true;
    }

    /// <summary>Removes his interactions so none can fire mid-flee and the talk trigger
    /// vanishes. Own RoomObjectState only, mirrored to Firebase.</summary>
    private static void StripInteractions(GridExplorationContext context)
    {
        GridLogic logic = context?.GridManager?.Logic;
        if (logic == null || !logic.TryGetObject(ObjectId, out var state) || state?.Actions == null) return;
        // The shared action list is cleared in place, then the whole state is pushed so other
        // clients lose the interactions too.
        state.Actions.Clear();
        context.GridCommunicator?.UpdateObject(state.Id, RoomObjectState.ToFirebaseDict(state));
    }

    /// <summary>His (x,y) from live state, else the disk room; null if unknown.</summary>
    private static (int x, int y)? LiveCell(GridExplorationContext context)
    {
        GridLogic logic = context?.GridManager?.Logic;
        // Live state wins over the disk room, so a position changed in this session is used.
        if (logic != null && logic.TryGetObject(ObjectId, out var state)
            && state?.Pos is { Length: >= 2 })
            return (state.Pos[0], state.Pos[1]);
        var obj = context?.GridManager?.CurrentRoom?.GetObject(ObjectId);
        if (obj?.pos is { Length: >= 2 }) return (obj.pos[0], obj.pos[1]);
        return null;
    }

    /// <summary>One reaction line, raised over him.</summary>
    private void SpeakReaction(string lineKey, string playerId)
    {
        ctx?.DialogueManager?.ShowNpcReactionLine(ReactionDialogueId, ObjectId, NameKey, lineKey, playerId);
    }

    #endregion
}
