using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using Syretec.Labyrinth;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// The Custom Enemy room is a giant crate in an otherwise plain generated
/// chamber, with Eloil working at a console near it.
///
/// <b>First visit — the cutscene.</b> Eloil plays his intro and the party is
/// asked to draw the monsters they want to fight. Each drawing becomes a
/// creature (a goblin body that wears the drawing once it has loaded,
/// <c>GridCharacterVisual.ApplyDrawnSprite</c>). The crate rattles and bursts
/// under Eloil's "oh no" line, each creature is announced by name, Eloil
/// escapes with a smokebomb, and the creatures attack. Once every creature
/// is dead, never again.
///
/// <b>Returning visit.</b> The crate and any surviving creatures are already
/// placed by the saved grid; <c>OnRoomEnter</c> shows the crate opened and
/// puts the creatures back into the fight without replaying the cutscene.
/// </summary>
public class CustomEnemyRoomBehavior : IRoomBehavior, IWorldSuspendingRoomBehavior
{
    // ---------------------------------------------------------------------
    // Ids and keys
    // ---------------------------------------------------------------------

    public const string CrateId = "custom_enemy_crate";
    public const string CratePrefab = "Shared/GiantCrate";

    /// <summary>Room objects for the drawn creatures are <c>custom_enemy_creature_0</c>,
    /// <c>_1</c>, … (one per design).</summary>
    public const string CreatureIdPrefix = "custom_enemy_creature_";

    /// <summary>
    /// The body every drawn creature uses; the drawing is applied on top of it
    /// once it has arrived.
    /// </summary>
    public const CharacterId CreatureCharacter = CharacterId.Goblin;

    /// <summary>Eloil's talk action in this room — a one-node dialogue with no
    /// choices, registered at runtime.</summary>
    public const string EloilDialogueId = "custom_enemy_eloil_dialogue";

    // The room's memory, shared by the party.
    private readonly RoomBehaviorMemory partyMemory = new();

    /// <summary>Set once Eloil's intro has played; the intro never replays.</summary>
    public const string IntroDoneMemoryKey = "customEnemy:introDone";

    /// <summary>Set once the party's designs have been collected.</summary>
    public const string DesignsDoneMemoryKey = "customEnemy:designsDone";

    /// <summary>Set once the cutscene releasing the creatures has started.</summary>
    public const string ReleasedMemoryKey = "customEnemy:released";

    /// <summary>Set once every creature is dead (or no design was drawn).</summary>
    public const string ClearedMemoryKey = "customEnemy:cleared";

    public static string EloilGoneKey => LabyrinthEloilNpc.GoneFromRoomKey("labyrinth_custom_enemy");

    /// <summary>While the cutscene runs the world and gameplay hold still.
    /// A fail-safe deadline in realtime makes sure the room can never stay
    /// locked.</summary>
    public bool SuspendsWorldActions => theatreRunning && Time.realtimeSinceStartup < theatreDeadline;

    private RoomData roomData;
    private GridExplorationContext ctx;
    private bool combatEndedSubscribed;
    private bool theatreRunning;
    private float theatreDeadline;
    private const float TheatreFailsafeRealtimeSeconds = 120f;
    /// <summary>
    /// Keyed by creature id. An entry means that creature's drawing is in hand.
    /// </summary>
    private readonly Dictionary<string, Texture2D> creatureTextures = new();
    private bool lineRevealed;
    private IDrawingCommunicator drawingSource;

    /// <summary>Eloil's line while the crate first rattles.</summary>
    private const string HeardSomethingLineKey = "lions-labyrinth.customEnemy.heardSomething";

    /// <summary>The escalation line played while the crate bursts.</summary>
    private const string OhNoLineKey = "lions-labyrinth.customEnemy.ohNo";

    /// <summary>Eloil's retreat lines, played in place at his console.</summary>
    private const string OutOfHereLineKey = "lions-labyrinth.customEnemy.outOfHere";
    private const string SecretLineKey = "lions-labyrinth.customEnemy.secret";

    /// <summary>Reveal line naming each creature as it comes out.</summary>
    private const string RevealLineKey = "lions-labyrinth.customEnemy.reveal";

    /// <summary>Fallback for a design without a name.</summary>
    private const string UnnamedKey = "lions-labyrinth.customEnemy.unnamed";

    /// <summary>Pause on the room overview before the crate rattles again.</summary>
    private const float OverviewSettleSeconds = 1f;

    /// <summary>Pause between the escalation line starting and the crate
    /// bursting.</summary>
    private const float BurstUnderLineSeconds = 0.55f;

    /// <summary>Beat between the burst and the announcements.</summary>
    private const float AfterBurstSeconds = 0.5f;

    /// <summary>Per-creature line window during the announcements.</summary>
    private const float AnnouncePerCreatureSeconds = 2.2f;

    /// <summary>Beat after Eloil's smokebomb before the camera returns to the
    /// overview.</summary>
    private const float AfterSmokebombSeconds = 0.5f;

    /// <summary>Beat between the overview and the battle starting.</summary>
    private const float OverviewBeforeFightSeconds = 0.6f;

    // ---------------------------------------------------------------------
    // IRoomBehavior
    // ---------------------------------------------------------------------

    public void ConfigureRoom(RoomData roomData)
    {
        // Without a grid nothing is built and roomData is not stored.
        if (roomData?.grid == null)
        {
            Debug.LogWarning("[CustomEnemyRoomBehavior] RoomData has no grid; cannot build the chamber");
            return;
        }

        this.roomData = roomData;
        // Ensures objects is non-null before anything is added below.
        roomData.objects ??= new List<RoomObject>();

        // Built once per fresh copy of the data.
        if (roomData.GetObject(CrateId) == null)
        {
            BuildChamber(roomData);
        }

        // Runs on every configure, built or not; the talk action is added only once.
        WireEloilTalkAction(roomData);
        RebuildCreatureObjects(roomData);
    }

    /// <summary>Places the crate, places Eloil at his console cell, and moves
    /// the spawn points in front of the crate.</summary>
    private static void BuildChamber(RoomData roomData)
    {
        var origin = CustomEnemyCrateLayout.Origin(roomData);

        roomData.objects.Add(new RoomObject
        {
            id = CrateId,
            type = "obstacle",
            prefab = CratePrefab,
            pos = new[] { origin.Item1, origin.Item2 },
            size = new[]
            {
                8,
                2
            },
            facing = "S"
        });

        var eloil = CustomEnemyCrateLayout.EloilCell(roomData);
        LabyrinthEloilNpc.EnsurePlaced(roomData, eloil.Item1, eloil.Item2, "S");

        // A spawn inside the crate's footprint would leave the party overlapping
        // it; move the entries out.
        HallwayCenterSpawns.Replace(roomData, CustomEnemyCrateLayout.FrontSpawnPoints(roomData));
        Debug.Log("[CustomEnemyRoomBehavior] Built the crate chamber into the generated room");
    }

    /// <summary>
    /// One creature object per registered design, placed on the creature cells
    /// of the crate. Objects that already exist are skipped, so the call is
    /// safe to repeat.
    /// </summary>
    public static void RebuildCreatureObjects(RoomData roomData)
    {
        int count = CustomEnemyRegistry.Count;
        if (count == 0)
        {
            return;
        }

        var cells = CustomEnemyCrateLayout.CreatureCells(roomData, count);
        // The layout may return fewer cells than designs; creatures without a cell are not placed.
        for (int i = 0; i < count && i < cells.Count; i++)
        {
            var def = CustomEnemyRegistry.All[i];
            // Creatures placed by a saved grid or an earlier call are skipped.
            if (roomData.GetObject(def.id) != null)
            {
                continue;
            }

            var cell = cells[i];
            roomData.objects.Add(BuildCreatureObject(def.id, cell.Item1, cell.Item2));
        }
    }

    /// <summary>
    /// One creature object: a hidden goblin-bodied npc with its seal drop and
    /// base stats. It steps out and fights during the cutscene.
    /// </summary>
    private static RoomObject BuildCreatureObject(string creatureId, int x, int y)
    {
        // Hidden until the cutscene or a returning visit reveals it.
        return new RoomObject
        {
            id = creatureId,
            type = "npc",
            characterId = CreatureCharacter.ToString(),
            pos = new[] { x, y },
            facing = "S",
            hidden = true,
            // A killed creature drops a seal.
            drops = CustomEnemySealDrop.DropsFor(creatureId),
            baseStats = new Dictionary<CharacterStat, int>
            {
                [CharacterStat.Health] = 8,
                [CharacterStat.Strength] = 3,
                [CharacterStat.Speed] = 2,
                [CharacterStat.Wisdom] = 1,
                [CharacterStat.Charisma] = 1
            }
        };
    }

    // ---------------------------------------------------------------------
    // OnRoomEnter — the cutscene
    // ---------------------------------------------------------------------

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        lineRevealed = false;
        // ctx is set first because the drawing and combat handlers read it.
        ListenForDrawings(context);
        SubscribeCombatEnded(context);
        RegisterEloilDialogue(context);
        CustomEnemySealDrop.Apply(roomData, context);

        // Returning visit: the crate is already open and the creatures already
        // released. Mirror what is on the grid — never re-run the cutscene.
        if (IsMarked(context, ReleasedMemoryKey))
        {
            ShowCrateOpened(context);
            if (IsMarked(context, ClearedMemoryKey))
            {
                yield break;
            }

            // On a return visit the creatures are revealed by SpringAllCreatures. Setting this
            // first stops DressCreatures from spawning hidden visuals for them.
            lineRevealed = true;
            DressCreatures(context);
            // Waits one frame, then stops if the room was left in the meantime.
            yield return null;
            if (ctx != context)
            {
                yield break;
            }

            SpringAllCreatures(context);
            yield break;
        }

        // Cleared without release means nobody drew anything on an earlier visit.
        if (IsMarked(context, ClearedMemoryKey))
        {
            yield break;
        }

        // Designs already collected on an earlier visit but the cutscene never
        // started: play it now.
        if (IsMarked(context, DesignsDoneMemoryKey))
        {
            // With an empty registry there is nothing to release, so no cutscene.
            if (CustomEnemyRegistry.Count == 0)
            {
                yield break;
            }

            // The world is held before the creatures are dressed; ReleaseTheatre calls this again
            // and restarts the deadline.
            BeginTheatre();
            DressCreatures(context);
            yield return ReleaseTheatre(context);
            yield break;
        }

        // Intro played but no designs were ever collected: the room stays idle.
        if (IsMarked(context, IntroDoneMemoryKey))
        {
            yield break;
        }

        yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
        {
            "lions-labyrinth.customEnemy.intro1",
            "lions-labyrinth.customEnemy.intro2",
            "lions-labyrinth.customEnemy.intro3",
            "lions-labyrinth.customEnemy.intro4",
            "lions-labyrinth.customEnemy.intro5",
            "lions-labyrinth.customEnemy.intro6"
        }, 0f);

        // Marked before the prompt. A later visit with the intro done but no designs collected
        // returns early below and does not prompt again.
        Mark(context, IntroDoneMemoryKey);

        // The prompt hides when its voice-over ends; without a voice-over the
        // text loop sound plays instead.
        var task = Localization.T("lions-labyrinth.customEnemy.prompt");
        // A duration above zero means a voice-over is playing. That decides whether the prompt
        // falls back to the text loop sound.
        bool promptIsVoiced = DialogueVoiceover.Play(
            "lions-labyrinth.customEnemy.prompt") > 0f;
        context.UIManager?.ShowPrompt(
            task,
            true,
            null,
            ReadingPrompt.PromptHeightPolicy.Compact,
            Localization.T("lions-labyrinth.startingRoom.ally.name"),
            promptIsVoiced
                ? null
                : SoundEffectDungeon.TextLoop.ToSoundEffectKey(),
            null);
        // This class is not a MonoBehaviour, so the handler's coroutine runs on the Game object.
        if (!context.Game.GridAnswerRound.StartCollectRound(
            context.Game,
            task,
            answers => context.Game.StartCoroutine(HandleDesignsCollected(answers, context)),
            true,
            true))
        {
            Debug.LogWarning("[CustomEnemyRoomBehavior] Could not start the enemy-design round; the crate keeps its secrets");
            DialogueVoiceover.Stop();
        }
    }

    internal IEnumerator HandleDesignsCollected(
        List<Answer> answers,
        GridExplorationContext context)
    {
        var designs = new List<Answer>();
        if (answers != null)
        {
            foreach (var answer in answers)
            {
                if (answer != null && answer.ContainsDrawing && !string.IsNullOrEmpty(answer.DrawingUrl))
                {
                    designs.Add(answer);
                }
            }
        }

        // With no drawings the room is cleared without being released, so HandleCombatEnded
        // ignores any later fight here and the seal is recorded as forfeited.
        if (designs.Count == 0)
        {
            // Nobody drew anything: the room is done and its seal forfeited.
            Mark(context, DesignsDoneMemoryKey);
            Mark(context, ClearedMemoryKey);
            RoaringSealLedger.RecordForfeited(context);
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                "lions-labyrinth.customEnemy.noImagination"
            }, 0f);
            yield break;
        }

        // Everything from here changes the room; the cutscene holds the world.
        BeginTheatre();

        // At most 8 creatures fit. With 11 designs, the last 3 in answer order are dropped. The
        // cut happens before the reordering below, so it does not favour drawings that already
        // arrived.
        if (designs.Count > 8)
        {
            Debug.LogWarning($"[CustomEnemyRoomBehavior] {designs.Count} designs for {8} places in the crate; extras dropped");
            designs.RemoveRange(8, designs.Count - 8);
        }

        // Designs whose drawing is already loaded come first.
        designs = DrawingsInFirst(designs, context.DrawingCommunicator);

        var cells = CustomEnemyCrateLayout.CreatureCells(roomData, designs.Count);
        var spawner = context.GridManager?.RoomObjects;
        for (int i = 0; i < designs.Count; i++)
        {
            var answer = designs[i];
            // Only surrounding whitespace is trimmed from the drawn name.
            var creatureName = answer.ItemName?.Trim() ?? string.Empty;
            // The id comes from the position after reordering. RebuildCreatureObjects pairs
            // registry entry i with cell i, the same pairing used here.
            var creatureId = $"{CreatureIdPrefix}{i}";
            CustomEnemyRegistry.Register(new CustomEnemyDefinition
            {
                id = creatureId,
                name = creatureName,
                drawingUrl = answer.DrawingUrl,
                playerId = answer.PlayerId
            });

            var cell = cells[i];
            var roomObject = BuildCreatureObject(creatureId, cell.Item1, cell.Item2);
            roomData.objects.Add(roomObject);

            if (spawner != null)
            {
                spawner.SpawnAuthoredObjectAsync(roomObject);
            }
        }

        Mark(context, DesignsDoneMemoryKey);
        DressCreatures(context);
        Debug.Log($"[CustomEnemyRoomBehavior] {CustomEnemyRegistry.Count} creatures now wait inside the crate");

        yield return ReleaseTheatre(context);
    }

    /// <summary>
    /// Reorders the designs so those whose drawing is already in hand come
    /// first.
    /// </summary>
    private static List<Answer> DrawingsInFirst(
        List<Answer> designs,
        IDrawingCommunicator drawings)
    {
        var arrived = new List<Answer>();
        var waiting = new List<Answer>();
        foreach (var d in designs)
        {
            // Without a drawing source every design counts as waiting and the order stays
            // unchanged.
            var has = drawings != null
                      && drawings.TryGetDrawingSprite(d.DrawingUrl, out _);
            (has ? arrived : waiting).Add(d);
        }

        arrived.AddRange(waiting);
        return arrived;
    }

    /// <summary>The name a creature is announced with: its drawn name, or the
    /// localized "unnamed" fallback.</summary>
    internal static string AnnouncedName(CustomEnemyDefinition def)
    {
        // Whitespace-only names also fall back.
        return string.IsNullOrWhiteSpace(def?.name)
            ? Localization.T(UnnamedKey)
            : def.name;
    }

    // ---------------------------------------------------------------------
    // Drawings
    // ---------------------------------------------------------------------

    /// <summary>
    /// Makes sure every registered creature wears its own drawing. Drawings
    /// that are already loaded are applied; the others are requested and
    /// arrive through <see cref="HandleDrawingLoaded"/>.
    /// </summary>
    private void DressCreatures(GridExplorationContext context)
    {
        var drawings = context.DrawingCommunicator;
        foreach (var def in CustomEnemyRegistry.All)
        {
            if (TryOwnDrawing(def, drawings))
            {
                WearDrawing(def.id, context);
            }
            else
            {
                // The drawing is requested now; HandleDrawingLoaded applies it when it arrives.
                drawings?.PrefetchDrawing(def.drawingUrl);
            }
        }
    }

    private void ListenForDrawings(GridExplorationContext context)
    {
        // Unsubscribing from the previous source first keeps a re-entered room from handling each
        // load twice.
        StopListeningForDrawings();
        drawingSource = context.DrawingCommunicator;
        if (drawingSource != null)
        {
            drawingSource.OnDrawingLoaded += HandleDrawingLoaded;
        }
    }

    private void StopListeningForDrawings()
    {
        if (drawingSource != null)
        {
            drawingSource.OnDrawingLoaded -= HandleDrawingLoaded;
        }
        drawingSource = null;
    }

    private void HandleDrawingLoaded(string drawingUrl, Sprite sprite)
    {
        var context = ctx;
        if (context == null)
        {
            return;
        }

        foreach (var def in CustomEnemyRegistry.All)
        {
            // Several designs can share one drawing URL, so every matching creature without a
            // texture is dressed, not just the first.
            if (def.drawingUrl != drawingUrl || creatureTextures.ContainsKey(def.id))
            {
                continue;
            }

            if (TryOwnDrawing(def, context.DrawingCommunicator))
            {
                WearDrawing(def.id, context);
            }
        }
    }

    /// <summary>
    /// Resolves the creature's drawing from the drawing library and caches a
    /// texture copy owned by the room, released on room exit.
    /// </summary>
    private bool TryOwnDrawing(CustomEnemyDefinition def, IDrawingCommunicator drawings)
    {
        // The cache doubles as the "drawing in hand" flag read by the reveal and straggler code.
        // Each creature gets its texture copy at most once per visit.
        if (creatureTextures.ContainsKey(def.id))
        {
            return true;
        }

        if (drawings == null
            || !drawings.TryGetDrawingSprite(def.drawingUrl, out var sprite)
            || sprite == null
            || sprite.texture == null)
        {
            return false;
        }

        // The room owns this copy and destroys it in OnRoomExit; the sprite's own texture is left
        // to the drawing library.
        creatureTextures[def.id] = DrawingPngEncoder.CopyWithAlpha(
            sprite.texture);
        return true;
    }

    /// <summary>Applies the cached drawing to this creature's model; before
    /// the creatures are revealed its hidden visual is spawned first.</summary>
    private void WearDrawing(string creatureId, GridExplorationContext context)
    {
        // Before the reveal a hidden creature may have no visual yet, so one is spawned for the
        // drawing to land on. After the reveal, the reveal itself supplies the visual.
        if (!lineRevealed)
        {
            context.GridManager?.RoomObjects?.SpawnHiddenObjectVisual(creatureId);
        }

        ApplyCreatureTexture(creatureId, context);
    }

    /// <summary>
    /// Swaps the cached drawing in as this creature's sprite, on its room
    /// visual or, failing that, on its enemy visual.
    /// </summary>
    private void ApplyCreatureTexture(string creatureId, GridExplorationContext context)
    {
        if (!creatureTextures.TryGetValue(creatureId, out var texture))
        {
            return;
        }

        var processVisuals = context.GridManager?.CharacterVisuals;
        if (processVisuals == null)
        {
            return;
        }

        // The room visual is tried first. The enemy visual under the creature's enemy id is the
        // fallback, for when the room visual is not found.
        var appliedCopy = processVisuals.TryGetRoomCharacterVisual(
            creatureId, out var visual)
            || processVisuals.TryGetPlayerVisual(
                GridEnemyRoster.EnemyIdFor(creatureId), out visual);
        if (!appliedCopy)
        {
            return;
        }

        if (!visual.ApplyDrawnSprite(texture))
        {
            Debug.LogWarning($"[CustomEnemyRoomBehavior] '{creatureId}' refused its drawing; the party fights a plain goblin instead of what they drew");
        }
    }

    // ---------------------------------------------------------------------
    // The theatre: hold everything while the cutscene plays
    // ---------------------------------------------------------------------

    /// <summary>
    /// While the cutscene runs, world actions are suspended. A fail-safe
    /// deadline in realtime guarantees recovery even if the cutscene coroutine
    /// is torn down mid-step.
    /// </summary>
    private void BeginTheatre()
    {
        theatreRunning = true;
        // Realtime keeps the deadline moving even if game time is paused or scaled.
        theatreDeadline = Time.realtimeSinceStartup + TheatreFailsafeRealtimeSeconds;
    }

    private void EndTheatre()
    {
        theatreRunning = false;
    }

    /// <summary>
    /// The cutscene: the crate rattles → Eloil's line → room overview → the
    /// crate rattles again → the escalation line while the crate bursts →
    /// each creature is announced → Eloil's retreat lines at his console →
    /// smokebomb → overview → the fight starts. <c>finally</c> releases the
    /// theatre no matter how the coroutine stops.
    /// </summary>
    private IEnumerator ReleaseTheatre(GridExplorationContext context)
    {
        // Compares the context captured when the coroutine started with the live one; OnRoomExit
        // nulls ctx, so a room left before this point never starts the cutscene.
        if (ctx != context)
        {
            // Room exited before the cutscene could start.
            yield break;
        }

        // Calling this again restarts the fail-safe deadline, so the full 120 seconds count from
        // the cutscene's actual start, not from when the designs arrived.
        BeginTheatre();
        // Marked before the first yield, so a cutscene cut short still counts as released. The
        // next visit then takes the returning-visit path and shows the opened crate instead of
        // replaying.
        Mark(context, ReleasedMemoryKey);
        try
        {
            var crate = FindCrateView(context);
            if (crate != null)
            {
                yield return crate.Rattle(0.6f);
            }

            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { HeardSomethingLineKey }, 0f);
            if (ctx != context)
            {
                yield break; // The room was torn down mid-step.
            }

            context.CameraController?.SetFocusOnMapCenter();
            yield return new WaitForSeconds(OverviewSettleSeconds);

            if (crate != null)
            {
                yield return crate.Rattle(0.85f);
                yield return crate.Rattle(1.1f);
            }

            if (ctx != context)
            {
                yield break; // The room was torn down mid-step.
            }

            // The escalation line plays while the crate bursts.
            var linePlayed = false;
            // Run as its own coroutine so the crate can burst while the line is still playing. The
            // flag records when the line has finished.
            context.Game.StartCoroutine(PlayEloilLinesInPlace(
                context, new List<string> { OhNoLineKey },
                () => { linePlayed = true; }));
            // Creatures whose drawing is in hand come out now. This also sets lineRevealed, so
            // from here on WearDrawing no longer spawns hidden visuals.
            RevealCreaturesInsideCrate(context);
            yield return new WaitForSeconds(BurstUnderLineSeconds);

            // The crate's footprint leaves the logic grid before the burst animation, so the cells
            // it covered are free when the creatures step out.
            RemoveCrateFromGrid(context);
            if (crate != null)
            {
                yield return crate.BurstOpen();
            }

            // Holds the announcements until the escalation line has finished, however long the
            // burst animation took.
            while (!linePlayed)
            {
                yield return null;
            }

            yield return new WaitForSeconds(AfterBurstSeconds);

            if (ctx != context)
            {
                yield break; // The room was torn down mid-step.
            }

            yield return AnnounceCreatures(context);

            if (ctx != context)
            {
                yield break; // The room was torn down mid-step.
            }

            // Focus on Eloil for his retreat lines, then the smokebomb.
            var hostPosition = GridCameraController.ResolveRoomObjectFocusPosition(
                context, "eloil");
            if (hostPosition.HasValue && context.CameraController != null)
            {
                context.CameraController.SetFocusOnWorldPosition(
                    hostPosition.Value,
                    true,
                    GridCameraController.FocusProfile.Dialogue);
                context.CameraController.SnapToComputedFraming();
            }

            yield return PlayEloilLinesInPlace(
                context,
                new List<string> { OutOfHereLineKey, SecretLineKey },
                null);
            yield return LabyrinthEloilNpc.PlaySmokebombDisappear(context);
            LabyrinthEloilNpc.LeaveRoomForRun(context, roomData, "labyrinth_custom_enemy");
            yield return new WaitForSeconds(AfterSmokebombSeconds);

            if (ctx != context)
            {
                yield break; // The room was torn down mid-step.
            }

            context.CameraController?.SetFocusOnMapCenter();
            yield return new WaitForSeconds(OverviewBeforeFightSeconds);
        }
        finally
        {
            // A C# iterator runs its finally block only when it completes, exits through yield
            // break, or is disposed. If the coroutine is dropped without any of these, only the
            // deadline in SuspendsWorldActions ends the hold.
            EndTheatre();
        }

        // Reached only after the try block ran to its end; this guards a room exit during the last
        // overview pause.
        if (ctx != context)
        {
            yield break;
        }

        SpringAllCreatures(context);
    }

    /// <summary>Eloil's lines through the scripted dialogue sequence, with
    /// Eloil as the speaker.</summary>
    private IEnumerator PlayEloilLinesInPlace(
        GridExplorationContext context,
        List<string> lineKeys,
        Action done)
    {
        yield return ScriptedDialogueSequence.Play(
            lineKeys,
            context,
            "lions-labyrinth.startingRoom.ally.name",
            null,
            0f,
            "eloil",
            null,
            false,
            GridCameraController.FocusProfile.Dialogue,
            true);

        done?.Invoke();
    }

    /// <summary>
    /// Reveals the creatures whose drawing is already in hand as the crate
    /// bursts; the others come out through <see cref="BringOnStraggler"/>.
    /// </summary>
    private void RevealCreaturesInsideCrate(GridExplorationContext context)
    {
        lineRevealed = true;
        var spawner = context.GridManager?.RoomObjects;
        if (spawner == null)
        {
            return;
        }

        foreach (var def in CustomEnemyRegistry.All)
        {
            if (!creatureTextures.ContainsKey(def.id))
            {
                continue;
            }

            spawner.RevealHiddenObjectAsync(def.id, false, false, true);
        }
    }

    /// <summary>
    /// Reveals one creature that is still hidden and applies its drawing when
    /// it is in hand; without it the creature stays a plain goblin until
    /// <see cref="HandleDrawingLoaded"/> applies it. No-op while the creature
    /// is already out or no longer exists.
    /// </summary>
    private void BringOnStraggler(string creatureId, GridExplorationContext context)
    {
        var spawner = context.GridManager?.RoomObjects;
        var logic = context.GridManager?.Logic;
        // Only a creature that still exists and is still hidden is revealed. The cue and
        // SpringAllCreatures can both reach this without revealing twice.
        if (spawner == null || logic == null || !logic.TryGetObject(creatureId, out var state) || !state.Hidden)
        {
            return;
        }

        spawner.RevealHiddenObjectAsync(creatureId, false, true, true);
        if (creatureTextures.ContainsKey(creatureId))
        {
            ApplyCreatureTexture(creatureId, context);
        }
        else
        {
            Debug.LogWarning($"[CustomEnemyRoomBehavior] '{creatureId}' steps out before its drawing arrived; it is a plain goblin until the drawing lands");
        }
    }

    /// <summary>
    /// One reveal line per creature still on the grid, spoken by the creature;
    /// each line's cue brings that creature out.
    /// </summary>
    private IEnumerator AnnounceCreatures(GridExplorationContext context)
    {
        var logic = context.GridManager?.Logic;

        var cueLines = new List<ScriptedLine>();
        foreach (var def in CustomEnemyRegistry.All)
        {
            // Without logic every registered creature is announced.
            if (logic != null && !logic.TryGetObject(def.id, out _))
            {
                continue; // already defeated
            }

            cueLines.Add(ScriptedLine.FromKey(
                    RevealLineKey,
                    ("name", $"<color=#2EA3FF>{AnnouncedName(def)}</color>"))
                .WithSpeaker(def.id, null)
                .WithCue(() => BringOnStraggler(def.id, context)));
        }

        yield return ScriptedDialogueSequence.Play(
            cueLines,
            context,
            null,
            null,
            AnnouncePerCreatureSeconds,
            null,
            null,
            false,
            GridCameraController.FocusProfile.ShortSubject,
            true);
    }

    /// <summary>
    /// Every creature still on the grid comes out and starts a combat.
    /// </summary>
    private void SpringAllCreatures(GridExplorationContext context)
    {
        foreach (var def in CustomEnemyRegistry.All)
        {
            var logic = context.GridManager?.Logic;
            // Defeated creatures have no object left, so they get no reveal and no combat start.
            if (logic == null || !logic.TryGetObject(def.id, out var state))
            {
                continue; // already gone (defeated in an earlier combat)
            }

            BringOnStraggler(def.id, context);

            if (context.CombatCoordinator != null)
            {
                // One combat start per remaining creature.
                context.CombatCoordinator
                    .HandleStartCombatOutcome(
                        null, def.id, "gridCombat.combatStarted");
            }
            else
            {
                Debug.LogWarning("[CustomEnemyRoomBehavior] No combat coordinator in context; the creatures cannot attack");
            }
        }
    }

    /// <summary>The room's giant crate view, when the prefab loaded.</summary>
    private GiantCrateView FindCrateView(GridExplorationContext context)
    {
        var spawner = context.GridManager?.RoomObjects;
        if (spawner == null || !spawner.TryGetSpawnedObject(CrateId, out var go))
        {
            return null;
        }

        return go.GetComponent<GiantCrateView>();
    }

    /// <summary>Removes the crate's logical footprint and detaches its spawned
    /// visual.</summary>
    private void RemoveCrateFromGrid(GridExplorationContext context)
    {
        // The crate is removed from the logic grid and the communicator, and its spawned visual is
        // detached.
        context.GridManager?.Logic?.RemoveObject(CrateId);
        context.GridCommunicator?.RemoveObject(CrateId);
        context.GridManager?.RoomObjects?.TryDetachSpawnedObject(CrateId, out _);
    }

    /// <summary>
    /// Used on a return visit: shows the crate opened. If the crate is still
    /// on the grid it is taken off; without a spawned view a fallen crate is
    /// spawned instead.
    /// </summary>
    private void ShowCrateOpened(GridExplorationContext context)
    {
        GiantCrateView view = null;
        // If the saved grid still holds the crate, its view is looked up before
        // RemoveCrateFromGrid detaches it.
        if (context.GridManager?.Logic != null
            && context.GridManager.Logic.TryGetObject(CrateId, out _))
        {
            view = FindCrateView(context);
            RemoveCrateFromGrid(context);
        }

        // Either no spawned view was found or the crate was already gone, so a view is built from
        // the room object instead.
        if (view == null)
        {
            view = SpawnFallenCrate(context);
        }

        if (view != null)
        {
            view.ShowOpen();
        }
    }

    /// <summary>
    /// Spawns the crate's visual from its room object when no spawned view
    /// exists, so the released room still shows the opened crate.
    /// </summary>
    private GiantCrateView SpawnFallenCrate(GridExplorationContext context)
    {
        var gridManager = context.GridManager;
        var roomObject = roomData?.GetObject(CrateId);
        if (gridManager == null || roomObject == null || gridManager.CurrentRoomContainer == null)
        {
            return null;
        }

        var prefab = GridPrefabService.Instance.GetRoomObjectPrefab(CratePrefab, roomData.roomId);
        if (prefab == null)
        {
            Debug.LogWarning("[CustomEnemyRoomBehavior] No 'Shared/GiantCrate' prefab loaded; the fallen crate is not shown");
            return null;
        }

        var visual = RoomObjectVisualPlacer.Resolve(
            roomObject, gridManager.Coordinates, roomData);
        // Parented to the current room container so the instance belongs to this room.
        var instance = UnityEngine.Object.Instantiate(
            prefab, visual.Position, visual.Rotation,
            gridManager.CurrentRoomContainer.transform);
        instance.name = visual.Name;

        var view = instance.GetComponent<GiantCrateView>();
        if (view == null)
        {
            return null;
        }
        view.Build(visual.SizeX, visual.SizeY);
        return view;
    }

    /// <summary>
    /// Subscribes to the combat-ended event so the room knows when the last
    /// creature falls.
    /// </summary>
    private void SubscribeCombatEnded(GridExplorationContext context)
    {
        // The flag stops repeated room entries from stacking handlers; OnRoomExit removes the
        // handler.
        if (combatEndedSubscribed || context.CombatCoordinator == null)
        {
            return;
        }

        context.CombatCoordinator.OnCombatEnded += HandleCombatEnded;
        combatEndedSubscribed = true;
    }

    /// <summary>
    /// Once the creatures were released and none remains, the room is marked
    /// cleared, the creature objects are removed and their definitions are
    /// reset.
    /// </summary>
    private void HandleCombatEnded()
    {
        var context = ctx;
        if (context == null)
        {
            return;
        }

        // Only a fight this room sent its creatures into.
        if (!IsMarked(context, ReleasedMemoryKey))
        {
            return;
        }

        if (IsMarked(context, ClearedMemoryKey))
        {
            return;
        }

        // A creature counts as present while its object is on the grid or while its enemy is still
        // alive, whichever shows up.
        if (AnyCreatureRemains(context))
        {
            return;
        }

        Mark(context, ClearedMemoryKey);
        // The creature objects leave the room data, so later loads no longer place them.
        roomData?.objects?.RemoveAll(
            obj => obj != null
                   && obj.id != null
                   && obj.id.StartsWith(CreatureIdPrefix));
        CustomEnemyRegistry.ResetSession();
        Debug.Log("[CustomEnemyRoomBehavior] Every imagined creature is dead — never again");
    }

    /// <summary>True while a creature is still standing: its object is on the
    /// grid or its enemy is still alive.</summary>
    private bool AnyCreatureRemains(GridExplorationContext context)
    {
        var logic = context.GridManager?.Logic;
        var stats = context.Game?.Stats;
        foreach (var def in CustomEnemyRegistry.All)
        {
            if (logic != null && logic.TryGetObject(def.id, out _))
            {
                return true;
            }

            if (stats != null && stats.IsAlive(GridEnemyRoster.EnemyIdFor(def.id)))
            {
                return true;
            }
        }

        return false;
    }

    // ---------------------------------------------------------------------
    // Eloil: one dialogue, no choices
    // ---------------------------------------------------------------------

    /// <summary>
    /// Gives Eloil's room object this room's dialogue id and a talk action.
    /// </summary>
    private static void WireEloilTalkAction(RoomData roomData)
    {
        var eloil = roomData.GetObject("eloil");
        if (eloil == null)
        {
            return;
        }

        eloil.dialogueId = EloilDialogueId;
        eloil.actions ??= new List<RoomObjectAction>();
        // Avoids a second talk action when the room is configured again.
        if (!eloil.actions.Exists(a => a?.id == "talk"))
        {
            eloil.actions.Add(new RoomObjectAction { id = "talk", focus = false });
        }
    }

    /// <summary>
    /// The single-node dialogue for Eloil's console: one line, no choices.
    /// </summary>
    private void RegisterEloilDialogue(GridExplorationContext context)
    {
        // Registered on every room entry.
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
                    lineKey = "lions-labyrinth.customEnemy.warn"
                }
            }
        });
    }

    // ---------------------------------------------------------------------
    // The rest of IRoomBehavior
    // ---------------------------------------------------------------------

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
    }

    public void OnInteractionResolved(
        string playerId, InteractionResult result, GridExplorationContext context)
    {
    }

    public void OnSkillCheckResolved(
        string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context)
    {
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (combatEndedSubscribed && context?.CombatCoordinator != null)
        {
            context.CombatCoordinator.OnCombatEnded -= HandleCombatEnded;
            combatEndedSubscribed = false;
        }

        // A null ctx makes the running coroutines and the drawing and combat handlers see a
        // changed context and stop.
        ctx = null;
        EndTheatre();
        StopListeningForDrawings();
        // Destroys the texture copies this room made in TryOwnDrawing.
        foreach (var texture in creatureTextures.Values)
        {
            if (texture != null)
            {
                SyretecObjectUtil.DestroySafely(texture);
            }
        }
        creatureTextures.Clear();
        Debug.Log("[CustomEnemyRoomBehavior] Room exit");
    }

    // ---------------------------------------------------------------------
    // Party memory
    // ---------------------------------------------------------------------

    private bool IsMarked(GridExplorationContext context, string key)
        => partyMemory.IsMarked(context, key);

    private void Mark(GridExplorationContext context, string key)
        => partyMemory.Mark(context, key);

}
