using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using DG.Tweening;
using Syretec;
using Newtonsoft.Json;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// The troll encounter room: three trolls (Tom, Bert and William) guard the Roaring Seal inside a pen.
/// A spotted party gets up to three rounds to talk its way out, and each round's answer is judged by the
/// AI model; the trolls remember the exchange for the rest of the run. Taking the seal in plain sight,
/// or failing the talk, starts combat.
/// </summary>
public class TrollsRoomBehavior : IRoomBehavior, IVisionAwareRoomBehavior, IWorldSuspendingRoomBehavior
{
    public const string TomId = "troll_tom";
    public const string BertId = "troll_bert";
    public const string WilliamId = "troll_william";
    public const string SealPickupId = "trolls_roaring_seal";

    /// <summary>
    /// A troll's footprint width in grid squares, taken from the troll character's grid presence.
    /// </summary>
    public
    static
    int TrollFootprintWidth => CharacterGridPresence.For(Syretec.CharacterId.Troll).FootprintWidth;
    public const int TrollVisionRange = 3;

    public const string TomSpeaker = "tom";
    public const string BertSpeaker = "bert";
    public const string WilliamSpeaker = "william";

    // Room memory keys.
    public const string IntroDoneMemoryKey = "trollsIntroDone";
    public const string AlertedMemoryKey = "trollsAlerted";
    public const string AppeasedMemoryKey = "trollsAppeased";
    public const string DefeatedMemoryKey = "trollsDefeated";

    /// <summary>
    /// Set once the trolls have let the party go: a later sight spot is then ignored.
    /// </summary>
    public const string StoodDownMemoryKey = "trollsStoodDown";

    /// <summary>The troll encounter rule: three chances to talk the trolls out, then the fight.</summary>
    public const int MaxConversationRounds = 3;

    /// <summary>Upper bound on waiting for the AI response before the trolls attack.</summary>
    public const float AIResponseTimeoutSeconds = 25f;

    // The pen's half extents around the room centre, in grid squares.
    public
    const
    int PenHalfWidth = 4;
    public
    const
    int PenHalfHeight = 2;

    // Named scripted-dialogue sequences in the room's dialogue data.
    public const string IntroSequence = "intro";
    public const string AlertSequence = "alert";
    public const string WaitingSequence = "waiting";
    public
    const
    string CaughtStealingSequence = "caughtStealing";
    public const string EnoughSequence = "enough";
    public const string GiveSealFallbackSequence = "giveSealFallback";
    public const string LetGoFallbackSequence = "letGoFallback";
    public
    const
    string CaughtSneakingSequence = "caughtSneaking";

    /// <summary>The echoed player answer substituted into the waiting sequence (a colored span).</summary>
    public const string AnswerParameter = "answer";
    DynamicAIClient<TrollsAIResponse> aiClient;
    GridExplorationContext ctx;
    bool transcriptLoaded;
    int roundsPlayed;
    string lastAnswerText;

    /// <summary>True while a troll encounter is running.</summary>
    bool encounterActive;

    /// <summary>Whether HandleCombatEnded has been subscribed for this visit (so exit can unhook it).</summary>
    bool combatEndedSubscribed;

    /// <summary>
    /// Set when the trolls let the party go during this visit; a hidden player spotted afterwards
    /// goes straight to the fight. Reset on every room entry.
    /// </summary>
    bool letGoThisVisit;

    /// <summary>Test seam: when set, replaces the grid and stats reading of <see cref="AnyTrollRemains"/>.</summary>
    internal Func<bool> AnyTrollRemainsOverride;

    public const int MaxPromptTranscriptLines = 60;

    static RoomDialogueData Dialogue => RoomDialogueCatalog.Get("labyrinth_trolls");

    internal bool LetGoThisVisit => letGoThisVisit;

    public DynamicAIClient<TrollsAIResponse> AIClient => aiClient;

    /// <summary>
    /// Injects a pre-warmed client so the model does not have to load on first approach.
    /// </summary>
    public
    void
    InjectAIClient(DynamicAIClient<TrollsAIResponse> client) { aiClient = client; }

    public int RoundsPlayed => roundsPlayed;

    /// <summary>World actions stay suspended while the trolls are threatening / resolving an encounter.</summary>
    public bool SuspendsWorldActions => encounterActive;

    /// <summary>
    /// Builds the troll pen into the generated room: the pen walls, the three trolls, the seal pickup
    /// owned by Tom, and the hallway centre spawns.
    /// </summary>
    public
    void
    ConfigureRoom(RoomData roomData)
    {
        // Without a grid there is nothing to wall in, so the room is left exactly as generated.
        if (roomData?.grid == null)
        {
            Debug.LogWarning("[TrollsRoomBehavior] RoomData has no grid; cannot build the troll pen");
            return;
        }

        if (roomData.objects == null)
        {
            roomData.objects = new List<RoomObject>();
        }

        // Tom's presence marks a room that was already built; adding again would duplicate the
        // trolls, the seal and the pen walls.
        if (roomData.GetObject(TomId) != null)
        {
            // Already built; nothing new to add.
            return;
        }

        // Integer halves: a 21 by 11 grid puts the centre at (10, 5), so the pen spans x 6 to 14
        // and y 3 to 7.
        int centreX = roomData.grid.width / 2;
        int centreY = roomData.grid.height / 2;

        // The pen around the seal at the room centre.
        int penMinX = centreX - PenHalfWidth;
        int penMaxX = centreX + PenHalfWidth;
        int penMinY = centreY - PenHalfHeight;
        int penMaxY = centreY + PenHalfHeight;
        BuildPenWalls(roomData, penMinX, penMaxX, penMinY, penMaxY, centreY);

        // Tom's origin sits one full footprint west of centre, so his squares end just before the
        // seal's column; Bert starts one east of it.
        roomData.objects.Add(TrollAtOrigin(TomId, centreX - TrollFootprintWidth, centreY, "W"));
        roomData.objects.Add(TrollAtOrigin(BertId, centreX + 1, centreY, "E"));
        // William stands one row above the seal; the object is kept in a local variable because
        // his stats are set before it is added.
        RoomObject william = TrollAtOrigin(WilliamId, centreX, centreY + 1, "S");

        // William is the big one: more health and strength.
        william.baseStats = new Dictionary<CharacterStat, int> { [CharacterStat.Health] = 34, [CharacterStat.Strength] = 9 };

        roomData.objects.Add(william);

        roomData.objects.Add(
            new RoomObject
            {
                id = SealPickupId,
                type = "pickup",
                prefab = "Shared/ItemPile",
                pos = new[] { centreX, centreY },
                items = new List<ItemEntry> { new ItemEntry { itemKey = "RoaringSeal" } },
                actions = new List<RoomObjectAction> { new RoomObjectAction { id = "pickup", focus = false } },
                ownerId = TomId,
            }
        );

        // The hallway centre spawn line: eight squares around the centre column, on row 1.
        List<SpawnPoint> centerSpawns = new List<SpawnPoint>();
        // The range is half-open, so a centre of 10 gives x 6 to 13: eight squares, one fewer on
        // the east side than the west.
        for (int x = centreX - 4; x < centreX + 4; x++)
        {
            centerSpawns.Add(new SpawnPoint { x = x, y = 1, facing = "N", group = "Center" });
        }

        Syretec.Labyrinth.HallwayCenterSpawns.Replace(roomData, centerSpawns);

        // This runs after the walls and the centre spawns exist, so the spawn squares it moves out
        // of sight are the final ones.
        TrollsPenSpawns.MoveOutOfSight(
            roomData,
            penMinX,
            penMaxX,
            penMinY,
            penMaxY
        );

        Debug.Log("[TrollsRoomBehavior] Built the troll pen into the generated room");
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        // The subscribe guard makes repeated entries safe; the handler is only unhooked on exit.
        SubscribeCombatEnded(context);

        // Being let go only lasts for one visit.
        letGoThisVisit = false;

        // Detection is suppressed while an encounter runs and once the trolls are alerted or settled.
        context.SessionControllers?.Stealth?.SetDetectionSuppressed(() => encounterActive || IsMarked(context, AlertedMemoryKey) || IsMarked(context, AppeasedMemoryKey) || IsMarked(context, DefeatedMemoryKey));

        // No troll left in the room: the den counts as beaten.
        if (!IsMarked(context, DefeatedMemoryKey) && !AnyTrollRemains(context))
        {
            Mark(context, DefeatedMemoryKey);
            Debug.Log("[TrollsRoomBehavior] No troll remains on re-entry — marking the den beaten");
        }

        // Order matters: beaten wins over appeased, and appeased over alerted, so a settled den
        // never restarts a fight.
        if (IsMarked(context, DefeatedMemoryKey))
        {
            RemoveTrollPresence(context);
            ClearSealOwnership(context);
            yield break;
        }

        if (IsMarked(context, AppeasedMemoryKey))
        {
            ClearSealOwnership(context);
            yield break;
        }

        // Resuming a run that already escalated to combat: restart the fight.
        if (IsMarked(context, AlertedMemoryKey))
        {
            StartTrollCombat(context);
            yield break;
        }

        // The intro plays only once.
        if (IsMarked(context, IntroDoneMemoryKey))
        {
            yield break;
        }

        // The intro is marked done only after it finishes; if the coroutine stops mid-intro, it
        // plays again on the next entry.
        yield return ScriptedDialogueSequence.Play(Dialogue.Sequence(IntroSequence), context);
        Mark(context, IntroDoneMemoryKey);
    }

    public
    void
    OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
        // The troll pen has no trigger.
    }

    public
    void
    OnPlayerSpotted(string playerId, string watcherObjectId, bool wasHidden, GridExplorationContext context)
    {
        bool hostile = IsMarked(context, AlertedMemoryKey);
        bool settled = IsMarked(context, AppeasedMemoryKey) || IsMarked(context, DefeatedMemoryKey);
        bool stoodDown = IsMarked(context, StoodDownMemoryKey);
        // The decision is kept in a static pure function so that it can be tested without a
        // context.
        switch (ResolveSpotResponse(
                    wasHidden,
                    encounterActive,
                    hostile,
                    settled,
                    stoodDown,
                    letGoThisVisit))
        {
            case SpotResponse.Talk:
                context.Game.StartCoroutine(RunAlertSequence(context));
                break;
            case SpotResponse.Fight:
                Debug.Log("[TrollsRoomBehavior] Caught sneaking after being let go this visit — straight to the fight");
                context.Game.StartCoroutine(CaughtSneakingAfterLetGoSequence(context));
                break;
        }
    }

    /// <summary>
    /// How the trolls respond to a spot. A running encounter, hostile trolls or a settled den ignore it.
    /// </summary>
    public
    static
    SpotResponse ResolveSpotResponse(
        bool wasHidden,
        bool encounterActive,
        bool hostile,
        bool settled,
        bool stoodDown,
        bool letGoThisVisit
    )
    {
        // These guards come first: even a hidden party is not attacked while a talk is running or
        // after the den is settled.
        if (encounterActive || hostile || settled)
        {
            return SpotResponse.Ignore;
        }

        // Seen in the open: the trolls talk, unless they already let the party go.
        if (!wasHidden)
        {
            // Stood-down lasts the whole run, so trolls that already let the party go never reopen
            // a talk for an open sighting.
            return stoodDown ? SpotResponse.Ignore : SpotResponse.Talk;
        }

        // Caught while hidden: a party let go this visit is attacked, otherwise the trolls talk.
        return letGoThisVisit ? SpotResponse.Fight : SpotResponse.Talk;
    }

    /// <summary>
    /// A hidden player caught after the trolls let the party go this visit: the caught-sneaking lines
    /// play, then combat starts.
    /// </summary>
    IEnumerator CaughtSneakingAfterLetGoSequence(GridExplorationContext context)
    {
        // Set before the dialogue so that further spots are ignored and world actions stay
        // suspended while the lines play.
        encounterActive = true;

        try
        {
            yield return ScriptedDialogueSequence.Play(Dialogue.Sequence(CaughtSneakingSequence), context);
        }
        finally
        {
            // This runs in finally, so combat starts even if the coroutine is stopped partway
            // through the lines.
            StartTrollCombat(context);
        }
    }

    public
    void
    OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
        if (result == null || !result.Success)
        {
            return;
        }

        // Only attacks aimed at one of the three trolls start the troll fight; other objects'
        // combat outcomes fall through.
        if (result.Outcome == InteractionOutcome.StartCombat && Array.IndexOf(TrollObjectIds, result.ObjectId) >= 0)
        {
            StartTrollCombat(context);
            return;
        }

        if (result.Outcome == InteractionOutcome.ItemPickedUp && result.ObjectId == SealPickupId)
        {
            HandleSealTaken(playerId, context);
        }
    }

    void HandleSealTaken(string playerId, GridExplorationContext context)
    {
        if (IsMarked(context, AppeasedMemoryKey) || IsMarked(context, DefeatedMemoryKey))
        {
            return;
        }

        // With every troll gone there is no one to catch the thief, even if the den has not been
        // marked defeated yet.
        if (!AnyTrollRemains(context))
        {
            return;
        }

        // A hidden player takes the seal unseen; anyone else is caught red-handed.
        GridSessionControllers sessions = context.SessionControllers;
        // Only an explicit true counts as hidden; a missing stealth controller treats the player
        // as seen.
        if (sessions?.Stealth?.IsHidden(playerId) == true)
        {
            return;
        }

        context.Game.StartCoroutine(CaughtRedHandedSequence(context));
    }

    /// <summary>The seal was taken in plain sight: the caught-stealing lines play, then combat starts.</summary>
    IEnumerator CaughtRedHandedSequence(GridExplorationContext context)
    {
        encounterActive = true;

        try
        {
            yield return ScriptedDialogueSequence.Play(Dialogue.Sequence(CaughtStealingSequence), context);
        }
        finally
        {
            // Combat starts from finally, so stopping the sequence early still ends in a fight
            // rather than a stuck encounter.
            StartTrollCombat(context);
        }
    }

    /// <summary>The trolls let the party go: marked stood-down for the run and let go for this visit.</summary>
    internal
    void
    MarkLetGo(GridExplorationContext context)
    {
        // Two scopes: the memory mark lasts the run and mutes open sightings, while the field only
        // makes hidden spots this visit hostile.
        Mark(context, StoodDownMemoryKey);
        letGoThisVisit = true;
    }

    public
    void
    OnSkillCheckResolved(
        string playerId,
        string objectId,
        string actionId,
        SkillCheckResult result,
        GridExplorationContext context
    )
    {
    }

    public
    void
    OnRoomExit(GridExplorationContext context)
    {
        if (combatEndedSubscribed)
        {
            // The flag stays set if there is no coordinator, so the next entry does not subscribe
            // a second time.
            if (context?.CombatCoordinator != null)
            {
                context.CombatCoordinator.OnCombatEnded -= HandleCombatEnded;
                combatEndedSubscribed = false;
            }
        }

        // Cleared on exit so that an encounter cut short by leaving does not keep suspending world
        // actions or suppressing detection.
        encounterActive = false;

        Debug.Log("[TrollsRoomBehavior] Room exit");
    }

    // --- the exchange encounter -----------------------------------------

    /// <summary>
    /// First spot: the trolls call the party out and the talk rounds begin; every exchange goes into
    /// the run's troll transcript, which the model sees.
    /// </summary>
    IEnumerator RunAlertSequence(GridExplorationContext context)
    {
        encounterActive = true;
        // Each encounter gets its own rounds, while the transcript carries what was said in
        // earlier encounters.
        roundsPlayed = 0;
        EnsureTranscriptLoaded(context);

        // Returning encounter: note it in the transcript.
        if (conversationTranscript.Count > 0)
        {
            AppendTranscript(context, "(The trolls caught the party again.)");
        }

        // If the coroutine stops before the first round is started, the encounter ends here.
        bool handedOff = false;

        try
        {
            yield return ScriptedDialogueSequence.Play(Dialogue.Sequence(AlertSequence), context);
            StartAnswerRound(context);
            // From here, the round callbacks own the encounter's end, so finally must not clear
            // encounterActive.
            handedOff = true;
        }
        finally
        {
            if (!handedOff)
            {
                encounterActive = false;
            }
        }
    }

    /// <summary>
    /// Opens one talk round: shows the trolls' question and starts the answer round. The party's winning
    /// answer goes to <see cref="HandleWinnerPicked"/>; the round's late-answer callback runs
    /// <see cref="ResolveRound"/>.
    /// </summary>
    void StartAnswerRound(GridExplorationContext context)
    {
        // Incremented before the round so that roundsPlayed is 1-based: the first round sends
        // "Round 1 of 3".
        roundsPlayed++;

        string question = Localization.T("lions-labyrinth.trolls.question");
        context.UIManager?.ShowPrompt(question, true, null, Syretec.ReadingPrompt.PromptHeightPolicy.Compact, null, null, null);

        // The winner callback sends the prompt, and the late-answer callback then waits on its
        // result.
        if (!context.Game.GridAnswerRound.StartRound(context.Game, question, answer => HandleWinnerPicked(answer, context), answer => context.Game.StartCoroutine(ResolveRound(context)), false, false, false))
        {
            // No answer round could be started: the trolls attack.
            Debug.LogWarning("[TrollsRoomBehavior] Could not start the answer round; the trolls attack instead");
            // Passing null lines makes the trolls use the authored "enough" sequence before
            // attacking.
            context.Game.StartCoroutine(LimitReachedSequence(context, null));
        }
    }

    /// <summary>
    /// The party's winning answer: it is logged to the transcript and sent to the troll AI.
    /// </summary>
    void HandleWinnerPicked(Answer answer, GridExplorationContext context)
    {
        // Blank or whitespace answers become null, which both the transcript and the echoed answer
        // treat as saying nothing.
        lastAnswerText = string.IsNullOrWhiteSpace(answer?.Content) ? null : answer.Content.Trim();
        string playerLine = lastAnswerText != null ? $"Players: \"{lastAnswerText}\"" : "Players: (said nothing — they just stood there)";
        AppendTranscript(context, playerLine);

        if (aiClient == null)
        {
            // The client is created lazily only when none was injected; a pre-warmed one is
            // reused.
            aiClient = new DynamicAIClient<TrollsAIResponse>(context.FunctionsCommunicator);
        }

        // The prompt and schema are prepared again each round before the message is sent.
        aiClient.Prepare(BuildBackgroundPrompt(), TrollsAISchema.Build());
        aiClient.SendUserMessage(ComposeUserMessage(), null);
    }

    /// <summary>
    /// Resolves one round: the waiting beat plays with the party's answer echoed, the model's response is
    /// awaited (up to <see cref="AIResponseTimeoutSeconds"/>), and its outcome decides: giveSeal (the seal
    /// is free), letGo (the trolls keep the seal), respond (another round) or attack.
    /// </summary>
    IEnumerator ResolveRound(GridExplorationContext context)
    {
        bool handedOff = false;

        try
        {
            // The answer is echoed inside a rich-text color span; a missing answer shows the
            // localized "nothing" line instead.
            string echoedAnswer = lastAnswerText ?? Localization.T("lions-labyrinth.trolls.nothingAnswer");
            yield return ScriptedDialogueSequence.Play(
                Dialogue.Sequence(
                    WaitingSequence,
                    (AnswerParameter, $"<color=#2EA3FF>{echoedAnswer}</color>")
                ),
                context
            );

            float waited = 0f;
            // Polls every 0.25 s, so the 25 s timeout allows at most 100 checks; the actual wait
            // also includes the frame time WaitForSeconds adds.
            while (aiClient != null && !aiClient.IsResolved && waited < AIResponseTimeoutSeconds)
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }

            // After a timeout or a missing client the response is null, which ResolveOutcome turns
            // into attack.
            TrollsAIResponse response = aiClient?.Response;

            string outcome = ResolveOutcome(response, roundsPlayed);
            List<ScriptedLine> lines = SanitizeLines(response);

            // The model's trollLines speak each beat; without any, the authored fallback sequence plays.
            switch (outcome)
            {
                case "giveSeal":
                    yield return PlayTrollLines(lines, GiveSealFallbackSequence, context);

                    // Outsmarted: the seal is free to take.
                    Mark(context, AppeasedMemoryKey);
                    // Appeased is marked before the seal is freed, so a pickup later in this visit
                    // is not treated as stealing.
                    ClearSealOwnership(context);
                    encounterActive = false;
                    Debug.Log("[TrollsRoomBehavior] The trolls were outsmarted — the seal is up for grabs, free and clear");
                    break;
                case "letGo":
                    yield return PlayTrollLines(lines, LetGoFallbackSequence, context);

                    // The trolls let the party walk but keep the seal.
                    AppendTrollLinesToTranscript(context, lines);
                    AppendTranscript(context, "(The trolls let the party go. The seal stayed with the trolls.)");
                    MarkLetGo(context);
                    encounterActive = false;
                    Debug.Log("[TrollsRoomBehavior] The trolls let the party go — the seal stays theirs");
                    break;
                case "respond":
                    yield return PlayTrollLines(lines, null, context);
                    AppendTrollLinesToTranscript(context, lines);
                    // Starting another round increments roundsPlayed, so a third respond then
                    // folds into attack.
                    StartAnswerRound(context);
                    break;
                default:
                    // attack (including no response in time). A respond past the round limit plays the
                    // fallback warning instead of the model's lines.
                    yield return LimitReachedSequence(context, response?.outcome == "respond" ? null : lines);
                    break;
            }

            // Setting this inside the try means any outcome that played through, including attack,
            // keeps finally from resetting state.
            handedOff = true;
        }
        finally
        {
            // The coroutine was stopped before a verdict: end the encounter.
            if (!handedOff)
            {
                encounterActive = false;
            }
        }
    }

    /// <summary>
    /// The trolls have had enough: their last lines (or the fallback sequence) play, then combat starts.
    /// </summary>
    IEnumerator LimitReachedSequence(GridExplorationContext context, List<ScriptedLine> lines)
    {
        yield return PlayTrollLines(lines, EnoughSequence, context);
        StartTrollCombat(context);
    }

    /// <summary>The troll encounter ended badly for the party - the trolls start combat.</summary>
    void StartTrollCombat(GridExplorationContext context)
    {
        // The mark comes first so that re-entry restarts the fight even when no coordinator is
        // available now.
        Mark(context, AlertedMemoryKey);
        encounterActive = false;

        GridCombatCoordinator coordinator = context.CombatCoordinator;

        if (coordinator == null)
        {
            Debug.LogWarning("[TrollsRoomBehavior] No combat coordinator in context; the trolls cannot attack");
            return;
        }

        foreach (string trollId in TrollObjectIds)
        {
            // One start call per troll, including trolls already removed; the coordinator's
            // handling of those is not shown here.
            coordinator.HandleStartCombatOutcome(null, trollId, "gridCombat.combatStarted");
        }
    }

    /// <summary>
    /// When combat ends and no troll remains, the den is marked beaten and the seal freed.
    /// </summary>
    void HandleCombatEnded()
    {
        // Uses the context stored on room entry, because the event carries no context of its own.
        GridExplorationContext settleContext = ctx;

        if (settleContext == null)
        {
            return;
        }

        if (IsMarked(settleContext, DefeatedMemoryKey))
        {
            return;
        }

        // Trolls still alive leave the den unsettled, so alerted still holds and re-entry restarts
        // the fight.
        if (!AnyTrollRemains(settleContext))
        {
            Mark(settleContext, DefeatedMemoryKey);
            ClearSealOwnership(settleContext);
            Debug.Log("[TrollsRoomBehavior] All trolls are dead — the den stays quiet for the rest of the run");
        }
    }

    /// <summary>Whether any troll is still in the grid or alive in the stats.
    /// Without grid logic this reads as true.</summary>
    bool AnyTrollRemains(GridExplorationContext context)
    {
        if (AnyTrollRemainsOverride != null)
        {
            return AnyTrollRemainsOverride();
        }

        GridLogic logic = context.GridManager?.Logic;

        if (logic == null)
        {
            // Without grid logic the trolls are assumed present, which keeps the den from being
            // marked beaten by mistake.
            return true;
        }

        Syretec.StatsService stats = context.Game?.Stats;

        foreach (string trollId in TrollObjectIds)
        {
            if (logic.TryGetObject(trollId, out _))
            {
                return true;
            }

            // A troll counts while its stats entry is alive even after its figure has left the
            // grid, for example mid-combat.
            if (stats != null && stats.IsAlive(GridEnemyRoster.EnemyIdFor(trollId)))
            {
                return true;
            }
        }

        return false;
    }

    void SubscribeCombatEnded(GridExplorationContext context)
    {
        if (combatEndedSubscribed || context.CombatCoordinator == null)
        {
            return;
        }

        context.CombatCoordinator.OnCombatEnded += HandleCombatEnded;
        combatEndedSubscribed = true;
    }

    /// <summary>
    /// Removes the troll figures that are still present from the grid, the session and the visuals,
    /// then refreshes the stealth watchers.
    /// </summary>
    void RemoveTrollPresence(GridExplorationContext context)
    {
        GridLogic logic = context.GridManager?.Logic;

        if (logic == null)
        {
            return;
        }

        foreach (string trollId in TrollObjectIds)
        {
            // Remove the figure only when it is actually present.
            if (logic.TryGetObject(trollId, out _))
            {
                // Removed from local logic, the remote grid state and the visuals so that all
                // three agree.
                logic.RemoveObject(trollId);
                context.GridCommunicator?.RemoveObject(trollId, CancellationToken.None);
                context.GridManager?.CharacterVisuals?.DespawnRoomCharacterVisual(trollId);
            }
        }

        // Watchers are refreshed after removal so that the removed trolls can no longer spot the
        // party.
        context.SessionControllers?.Stealth?.RefreshWatchers();
    }

    /// <summary>
    /// The seal no longer belongs to the trolls: clears its owner in the current room data and in the
    /// live grid state.
    /// </summary>
    void ClearSealOwnership(GridExplorationContext context)
    {
        // Both the room data and the live state are cleared, so neither a rebuilt nor a synced
        // room shows Tom as owner.
        RoomObject defaultSeal = context.GridManager?.CurrentRoom?.GetObject(SealPickupId);

        if (defaultSeal != null)
        {
            defaultSeal.ownerId = null;
        }

        GridLogic logic = context.GridManager?.Logic;

        // The remote update is sent only when an owner was actually set, so repeated calls add no
        // extra traffic.
        if (logic != null
            && logic.TryGetObject(SealPickupId, out RoomObjectState seal)
            && seal != null
            && !string.IsNullOrEmpty(seal.OwnerId))
        {
            seal.OwnerId = null;
            context.GridCommunicator?.UpdateObject(SealPickupId, RoomObjectState.ToFirebaseDict(seal), CancellationToken.None);
            Debug.Log("[TrollsRoomBehavior] The Roaring Seal no longer belongs to the trolls");
        }
    }

    // --- prompt composition / response folding ------------------------

    /// <summary>
    /// The model's system prompt: the trolls, the scene and the rules for picking an outcome.
    /// </summary>
    public
    static
    string
    BuildBackgroundPrompt()
    {
        // The round rule quotes MaxConversationRounds, so it stays in step with ResolveOutcome's
        // round limit.
        return "You are the game logic for a comedic tabletop-fantasy party game (RenraVo: Lion's Labyrinth). In this room, three huge, dim-witted, permanently hungry trolls — Tom, Bert, and William — guard a Roaring Seal the party of adventurers needs. The party just got caught inside the trolls' pen, the trolls want to eat them, and the players are trying to talk their way out. Each round you receive the conversation so far and the players' latest reply (the party answers with one voted line). The conversation may span earlier encounters from this same run — the trolls remember everything said before, and \"(...)\" lines are stage directions marking how past encounters ended. Decide how the trolls react using the structured response schema.\n\n"
               + "Be a GENEROUS referee. This is a comedy bit, not a test: the trolls are the joke, and the players should usually get to walk away laughing. Reward any real attempt, and never demand cleverness the players had no time to write. The party types one short line per round under pressure — judge the intent behind it, not the wording. When you are torn, pick letGo.\n\n"
               + "Guidelines:\n"
               + "- The trolls are strong but very stupid: easily confused, argue with each other constantly, and think with their stomachs. (They also can't count — they believe they are four.) They are gullible and lazy rather than cruel: handed any excuse to stop thinking about this, they take it.\n"
               + "- outcome=letGo: the DEFAULT ending. The trolls buy the story (or lose interest) and let the party walk — but they KEEP the seal. Pick it for any halfway-decent attempt: a story that hangs together even a little, a committed bit, a distraction, flattery, an offer of food, a claim the trolls are too dumb to check (players who claim to be poisonous frogs and then actually croak have obviously earned it — but so has a party that just says something confidently). Letting them go costs the trolls nothing, so let them go easily.\n"
               + "- outcome=giveSeal: the real win — the players outsmart the trolls with a trick, a con that exploits their stupidity, or an argument they're too dumb to refute (e.g. convincing them the seal is cursed and burning their pen down). It does NOT have to be airtight: trolls are idiots, so a confident trick that would fool an idiot works. Rarer than letGo, but say yes when the players actually tried something clever.\n"
               + "- outcome=respond: the trolls banter back, get confused, bicker, or ask dumb questions. Use it in the early rounds when the reply genuinely leaves nothing to judge, or when the bit is too fun to cut short — never to interrogate the party, drag things out, or make them prove themselves twice.\n"
               + "- outcome=attack: only when the players pick the fight — threats, insults, violence, or a flat refusal to engage (a party that says nothing gets one confused round first). A weak, short, silly, or nonsensical reply is NOT an attack: it confuses the trolls, it doesn't anger them.\n"
               + "- Trolls who already let this party go earlier in the run start friendly and stay that way unless the players give them a new reason not to.\n"
               + "- trollLines: 1-3 short lines (under ~100 characters each), each tagged with its speaker (tom, bert, or william). Tom is impatient, Bert fancies himself the clever one, William is the huge slow one.\n"
               + "- Write troll-speak: blunt, broken grammar, food-obsessed.\n"
               + "- Write the lines in the SAME LANGUAGE as the players' reply.\n"
               + $"- On round {MaxConversationRounds} (the final round) you MUST decide: pick letGo, "
               + "giveSeal, or attack — never respond. Default to letGo unless the players earned the seal or picked a fight.";
    }

    /// <summary>
    /// Builds this round's user message: the round counter and the last
    /// <see cref="MaxPromptTranscriptLines"/> lines of the transcript.
    /// </summary>
    string ComposeUserMessage()
    {
        List<string> log = conversationTranscript;
        // Keeps only the newest 60 lines: with 75 lines, first is 15 and lines 15 to 74 are sent.
        int first = Mathf.Max(0, log.Count - MaxPromptTranscriptLines);

        return $"Round {roundsPlayed} of {MaxConversationRounds}.\n" + "Conversation so far:\n" + string.Join("\n", log.GetRange(first, log.Count - first));
    }

    /// <summary>
    /// Folds a model response into the round's outcome: giveSeal/letGo pass through; respond past the round
    /// limit means attack; anything else (including no response) means attack.
    /// </summary>
    public
    static
    string ResolveOutcome(TrollsAIResponse response, int roundsPlayed)
    {
        switch (response?.outcome)
        {
            case "giveSeal":
                return "giveSeal";
            case "letGo":
                return "letGo";
            case "respond":
                // roundsPlayed is 1-based, so respond on round 3 of 3 becomes attack.
                if (roundsPlayed >= MaxConversationRounds)
                {
                    return "attack";
                }

                break;
            default:
                return "attack";
        }

        return "respond";
    }

    /// <summary>
    /// Turns the model's speaker-tagged trollLines into ScriptedLines (at most three). Returns null when the
    /// response carries no usable line.
    /// </summary>
    public
    static
    List<ScriptedLine> SanitizeLines(TrollsAIResponse response)
    {
        if (response?.trollLines == null)
        {
            return null;
        }

        RoomDialogueData dialogue = Dialogue;
        List<ScriptedLine> lines = new List<ScriptedLine>();

        foreach (TrollsAIResponse.TrollLine entry in response.trollLines)
        {
            // Caps the lines at three, matching the 1 to 3 the prompt asks for.
            if (lines.Count >= 3)
            {
                break;
            }

            // Lines with an unknown speaker tag or a blank text are dropped rather than spoken by
            // a guessed troll.
            if (string.IsNullOrWhiteSpace(entry?.line) || !dialogue.TryResolveSpeaker(entry.speaker, out string spokenBy, out string objectId))
            {
                continue;
            }

            lines.Add(ScriptedLine.FromRaw(entry.line.Trim()).WithSpeaker(spokenBy, objectId));
        }

        // An empty result becomes null so that callers use their fallback sequence.
        return lines.Count > 0 ? lines : null;
    }

    /// <summary>
    /// Plays the trolls' lines, or the given fallback sequence when there are none.
    /// </summary>
    IEnumerator PlayTrollLines(List<ScriptedLine> lines, string fallbackSequenceId, GridExplorationContext context)
    {
        // A null fallback, as in respond, plays nothing when the model gave no usable line.
        if (lines == null && fallbackSequenceId != null)
        {
            lines = Dialogue.Sequence(fallbackSequenceId);
        }

        if (lines == null)
        {
            yield break;
        }

        yield return ScriptedDialogueSequence.Play(lines, context);
    }

    /// <summary>Records the trolls' lines in the encounter transcript so the next round's prompt sees them.</summary>
    void AppendTrollLinesToTranscript(GridExplorationContext context, List<ScriptedLine> lines)
    {
        if (lines == null)
        {
            return;
        }

        RoomDialogueData dialogue = Dialogue;

        foreach (ScriptedLine line in lines)
        {
            // Falls back to "Troll" when the speaker's object id matches no dialogue character.
            string speaker = dialogue.FindCharacterByObjectId(line.SpeakerRoomObjectId)?.ResolvedDisplayName ?? "Troll";

            AppendTranscript(context, $"{speaker}: \"{line.RawText}\"");
        }
    }

    // --- cross-encounter transcript ledger ------------------------------

    /// <summary>
    /// Loads this run's accumulated troll conversation the first time the room needs it.
    /// </summary>
    void EnsureTranscriptLoaded(GridExplorationContext context)
    {
        if (transcriptLoaded)
        {
            return;
        }

        // Set before reading so that the run's ledger is added to the transcript only once per
        // behavior instance.
        transcriptLoaded = true;
        conversationTranscript.AddRange(TrollsConversationLedger.ReadAll(context?.Game?.SkillCheckMemory));
    }

    /// <summary>
    /// Adds a line to this encounter's prompt context and to the run-wide troll transcript.
    /// </summary>
    void AppendTranscript(GridExplorationContext context, string line)
    {
        conversationTranscript.Add(line);
        // Each line is written to both the in-memory list and the run's ledger, so the two stay
        // the same length.
        TrollsConversationLedger.Append(context?.Game?.SkillCheckMemory, line);
    }

    // --- troll markers ---------------------------------------------------

    static RoomObject TrollAtOrigin(string id, int x, int y, string facing)
    {
        RoomObject troll = new RoomObject
        {
            id = id,
            type = "npc",
            characterId = CharacterId.Troll.ToString(),
            pos = new[] { x, y },
            facing = facing,
            vision = new VisionConfig { range = TrollVisionRange },
            actions = new List<RoomObjectAction> { new RoomObjectAction { id = "attack" } },
        };

        // Footprint from the troll character's grid presence.
        CharacterGridPresence.ApplyFootprint(troll);
        return troll;
    }

    // --- pen / settled-state plumbing -----------------------------------

    /// <summary>
    /// Blocks the pen's perimeter in the root <see cref="GridDimensions.blocked"/> list, leaving a gap in
    /// the west and east walls at <paramref name="gapY"/> and leaving spawn squares open.
    /// </summary>
    static void BuildPenWalls(RoomData roomData, int penMinX, int penMaxX, int penMinY, int penMaxY, int gapY)
    {
        HashSet<(int, int)> spawnSquares = new HashSet<(int, int)>();

        if (roomData.spawnPoints != null)
        {
            foreach (SpawnPoint spawn in roomData.spawnPoints)
            {
                if (spawn != null)
                {
                    spawnSquares.Add((spawn.x, spawn.y));
                }
            }
        }

        {
            GridDimensions rootGrid = roomData.grid;

            if (rootGrid.blocked == null)
            {
                rootGrid.blocked = new List<int[]>();
            }

            for (int x = penMinX; x <= penMaxX; x++)
            {
                for (int y = penMinY; y <= penMaxY; y++)
                {
                    // Only perimeter squares are walled; interior squares, including the seal and
                    // the trolls, are skipped.
                    if (x != penMinX && x != penMaxX && y != penMinY && y != penMaxY)
                    {
                        continue;
                    }

                    // The gaps sit on the centre row of the west and east walls, giving two
                    // entrances into the pen.
                    if ((x == penMinX || x == penMaxX) && y == gapY)
                    {
                        continue;
                    }

                    // Spawn squares stay open so that no spawn point ends up inside a wall.
                    if (!spawnSquares.Contains((x, y)))
                    {
                        rootGrid.blocked.Add(new[] { x, y });
                    }
                }
            }
        }
    }

    bool IsMarked(GridExplorationContext context, string key) => partyMemory.IsMarked(context, key);

    void Mark(GridExplorationContext context, string key) => partyMemory.Mark(context, key);

    // --- fields ---------------------------------------------------------

    readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    /// <summary>
    /// This run's troll conversation: loaded from the run's skill-check memory, extended each round and
    /// sent with each round's AI prompt.
    /// </summary>
    readonly List<string> conversationTranscript = new List<string>();

    /// <summary>The trolls' ids.</summary>
    static readonly string[] TrollObjectIds = { TomId, BertId, WilliamId };

    public enum SpotResponse
    {
        Ignore,
        Talk,
        Fight,
    }
}
