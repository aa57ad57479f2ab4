/*
 * Runs a one-time guessing game in a dungeon room. On entry it asks a randomly chosen question,
 * collects each player's private answer, and has an AI client write an impostor answer for each
 * player. It then stands each player beside a spawned double and runs one choice ballot per pair.
 * Two party-memory keys gate re-entry: the intro key is set just before answers are collected, and
 * the done key is set when the game finishes, cannot start or is abandoned. The pairs list is
 * shared state read by the reveal, spawn, ballot, seal and combat-end steps, and one bearer flag
 * on a pair tracks which double holds the seal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Syretec;
using Syretec.Dungeon;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// The Mimic Room. Eloil (via LabyrinthEloilNpc) asks the party one personal question and
/// every player answers privately. An AI writes an impostor answer for each player (fallback
/// answers fill any gaps), and a double of each player appears beside them. For each pair the
/// party votes which of the two answers is the real one: a right guess makes the double
/// vanish, a wrong one gives the player a few gold. Doubles still standing afterwards start
/// combat; when none remain, the room's Roaring Seal is granted to the party if any guess was
/// right, otherwise it is forfeited.
/// </summary>
public class MimicRoomBehavior : IRoomBehavior
{
    /// <summary>
    /// Set just before the answer round starts; finding it without the done key on re-entry means
    /// the game was interrupted, so it is closed out with the seal forfeited.
    /// </summary>
    public const string IntroDoneMemoryKey = "mimicRoom:introDone";
    /// <summary>
    /// Once set, OnRoomEnter only subscribes to combat end and applies the seal drop before
    /// returning.
    /// </summary>
    public const string GameDoneMemoryKey = "mimicRoom:gameDone";
    /// <summary>
    /// Below this player count a solo line plays and both memory keys are set at once, so the game
    /// is never offered in this room again.
    /// </summary>
    public const int MinPlayersForGame = 2;
    public const int MimicGoldReward = 10;
    /// <summary>
    /// Caps the extra "thinking" lines played while the AI response is pending; after that, pairs
    /// are built regardless and fallback answers fill the gaps.
    /// </summary>
    public const int MaxAIStallRetries = 3;
    /// <summary>
    /// A fifth pair starts a second row in ComputePairSlots.
    /// </summary>
    public const int MaxPairsPerRow = 4;

    private const string LocPrefix = "lions-labyrinth.mimicRoom.";

    /// <summary>
    /// Stored by ConfigureRoom; its grid size drives slot and spectator layout and the seal helpers
    /// read it, and with no grid BuildPairs yields no pairs.
    /// </summary>
    RoomData roomData;
    /// <summary>
    /// Kept from room entry because HandleCombatEnded is an event handler with no context
    /// parameter.
    /// </summary>
    GridExplorationContext ctx;
    DynamicAIClient<MimicAIResponse> aiClient;
    /// <summary>
    /// The chosen question key, reused to build the answers message and to derive the matching vote
    /// prompt key.
    /// </summary>
    string questionKey;
    /// <summary>
    /// Player id to trimmed answer; stays null until answers arrive, and BuildPairs returns no
    /// pairs while it is null.
    /// </summary>
    Dictionary<string, string> realAnswersByPlayerId;
    /// <summary>
    /// Non-null only while a sequence runs, because each sequence clears it in a finally block;
    /// OnRoomExit uses that to detect a mid-game exit.
    /// </summary>
    Coroutine gameCoroutine;
    /// <summary>
    /// Prevents HandleCombatEnded being added twice when the room is entered again before
    /// OnRoomExit unsubscribes.
    /// </summary>
    bool combatEndedSubscribed;

    /// <summary>The eight questions the room can ask.</summary>
    public static readonly string[] QuestionKeys =
    {
        LocPrefix + "questions.q1",
        LocPrefix + "questions.q2",
        LocPrefix + "questions.q3",
        LocPrefix + "questions.q4",
        LocPrefix + "questions.q5",
        LocPrefix + "questions.q6",
        LocPrefix + "questions.q7",
        LocPrefix + "questions.q8",
    };

    /// <summary>
    /// Used by NextFallbackAnswer when the resolved AI answers lack an entry for a player.
    /// </summary>
    public static readonly string[] FallbackAnswerKeys =
    {
        LocPrefix + "fallback1",
        LocPrefix + "fallback2",
        LocPrefix + "fallback3",
        LocPrefix + "fallback4",
    };

    /// <summary>
    /// Read-only access to the client, whether injected or created on entry.
    /// </summary>
    public DynamicAIClient<MimicAIResponse> AIClient => aiClient;

    /// <summary>Uses the given client instead of creating one.</summary>
    public void InjectAIClient(DynamicAIClient<MimicAIResponse> client) => aiClient = client;

    /// <summary>
    /// Read-only view over the shared pairs list.
    /// </summary>
    internal IReadOnlyList<MimicPair> Pairs => pairs;

    /// <summary>
    /// Generation hook. Makes sure roomData's objects list exists and places Eloil two cells
    /// above the room's center, facing south, unless the room already holds her.
    /// </summary>
    public void ConfigureRoom(RoomData roomData)
    {
        // A null roomData also lands here because of the null-conditional check.
        if (roomData?.grid == null)
        {
            Debug.LogWarning("[MimicRoomBehavior] RoomData has no grid; cannot configure the room");
            return;
        }
        this.roomData = roomData;
        // Guarantees a list for GetObject and the later RemoveAll calls on doubles.
        roomData.objects ??= new List<RoomObject>();
        // roomData is already stored, so an existing NPC only skips placement and the room still
        // works as configured.
        if (roomData.GetObject("eloil") != null)
        {
            return;
        }
        // Integer division: an 11x9 grid gives center (5,4), so the NPC goes to (5,2) facing
        // south.
        int centerX = roomData.grid.width / 2;
        int centerY = roomData.grid.height / 2;
        LabyrinthEloilNpc.EnsurePlaced(roomData, centerX, centerY - 2, "S");
        Debug.Log("[MimicRoomBehavior] Built the mimic room into the generated room");
    }

    /// <summary>
    /// Subscribing and applying the seal drop come before every early return, so both happen on
    /// each entry even after the game is done.
    /// </summary>
    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        SubscribeCombatEnded(context);
        MimicSealDrop.Apply(roomData, context);
        if (IsMarked(context, GameDoneMemoryKey))
        {
            yield break;
        }
        // The question was asked earlier but the game never finished, so it is closed without
        // replaying and the seal is forfeited.
        if (IsMarked(context, IntroDoneMemoryKey))
        {
            Mark(context, GameDoneMemoryKey);
            ForfeitSeal(context);
            yield break;
        }
        // A missing Game or Players dictionary counts as zero players and takes the solo path.
        if ((context.Game?.Players?.Count ?? 0) < MinPlayersForGame)
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                LocPrefix + "solo",
            });
            Mark(context, IntroDoneMemoryKey);
            Mark(context, GameDoneMemoryKey);
            ForfeitSeal(context);
            yield break;
        }

        // An injected client is kept; otherwise one is created on the first qualifying entry and
        // reused afterwards.
        if (aiClient == null)
        {
            aiClient = new DynamicAIClient<MimicAIResponse>(context.FunctionsCommunicator);
        }
        // Prepare runs before the question is spoken, so background prompt and schema are set
        // before HandleAnswersCollected sends the answers message.
        aiClient.Prepare(BuildBackgroundPrompt(), MimicAISchema.Build());
        // The integer Range excludes its upper bound, so any of the eight keys can be picked.
        questionKey = QuestionKeys[UnityEngine.Random.Range(0, QuestionKeys.Length)];
        string question = Localization.T(questionKey);

        yield return LabyrinthEloilNpc.PlayLines(context, new List<ScriptedLine>
        {
            ScriptedLine.FromKey(LocPrefix + "intro1"),
            ScriptedLine.FromKey(LocPrefix + "intro2"),
            ScriptedLine.FromKey(questionKey),
        });

        // Marked before the answer round starts, so leaving during collection is caught by the
        // intro-done branch on the next entry.
        Mark(context, IntroDoneMemoryKey);
        context.UIManager?.ShowPrompt(
            question,
            true,
            null,
            ReadingPrompt.PromptHeightPolicy.Compact,
            Localization.T("lions-labyrinth.startingRoom.ally.name"),
            SoundEffectDungeon.TextLoop.ToSoundEffectKey(),
            null);

        // Every player's private answer from one round.
        if (!context.Game.GridAnswerRound.StartCollectRound(
                context.Game,
                question,
                answers => HandleAnswersCollected(answers, context),
                false,
                false))
        {
            Debug.LogWarning("[MimicRoomBehavior] Could not start the answer round; the game is lost");
            Mark(context, GameDoneMemoryKey);
            ForfeitSeal(context);
        }
    }

    internal void HandleAnswersCollected(List<Answer> answers, GridExplorationContext context)
    {
        // Only each party member's first answer is kept; answers from ids no longer in Players are
        // dropped.
        var firstAnswers = GridAnswerRoundCoordinator.FirstAnswerPerPartyMember(
            answers,
            playerId => context.Game?.Players?.ContainsKey(playerId) == true);
        // With no usable answer, the game ends through the no-answers line and the seal is
        // forfeited.
        if (firstAnswers.Count == 0)
        {
            gameCoroutine = context.Game.StartCoroutine(NobodyAnsweredSequence(context));
            return;
        }
        // Answers are trimmed here, so ballot cards and the AI request both see trimmed text.
        realAnswersByPlayerId = firstAnswers.ToDictionary(a => a.PlayerId, a => a.Content.Trim());

        // Sent before the sequence starts so the AI can work while the thinking lines play; with
        // no client nothing is sent and every double gets a fallback answer.
        aiClient?.SendUserMessage(
            BuildAnswersMessage(Localization.T(questionKey), realAnswersByPlayerId));
        gameCoroutine = context.Game.StartCoroutine(MimicGameSequence(context));
    }

    /// <summary>
    /// Plays one line, then closes the game and forfeits the seal.
    /// </summary>
    IEnumerator NobodyAnsweredSequence(GridExplorationContext context)
    {
        try
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                LocPrefix + "noAnswers",
            });
            Mark(context, GameDoneMemoryKey);
            ForfeitSeal(context);
        }
        finally
        {
            // Clearing the handle on any exit from the sequence keeps OnRoomExit from treating a
            // finished game as fled.
            gameCoroutine = null;
        }
    }

    IEnumerator MimicGameSequence(GridExplorationContext context)
    {
        // Decides in the finally block whether the camera returns to all players or stays with
        // combat.
        bool combatStarted = false;
        try
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                LocPrefix + "thinking1",
            });
            // Stops as soon as the AI resolves; if it resolves during the first line no extra line
            // plays, and at most three extra lines play otherwise.
            for (int tries = 0; tries < MaxAIStallRetries && !IsAIResolved(); tries++)
            {
                yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
                {
                    LocPrefix + "thinking2",
                });
            }

            // Uses the AI response only if it resolved, else fallbacks for every player.
            BuildPairs(context);
            // No pairs means no grid, no answers, no players still present, or no slot fitting the
            // room, and the seal is forfeited.
            if (pairs.Count == 0)
            {
                Mark(context, GameDoneMemoryKey);
                ForfeitSeal(context);
                yield break;
            }

            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                LocPrefix + "behold",
            });

            // Movement is paused through the reveal and ballots and released before combat or in
            // the finally block.
            if (context.PlayerController != null)
            {
                context.PlayerController.MovementPaused = true;
            }
            yield return RearrangeRoomForReveal(context);
            yield return SpawnMimicDoubles(context);

            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                LocPrefix + "reveal1",
                LocPrefix + "reveal2",
                LocPrefix + "reveal3",
                LocPrefix + "reveal4",
                LocPrefix + "reveal5",
                LocPrefix + "reveal6",
            });

            // Ballots run one at a time in shuffled pair order, each waiting for its vote.
            foreach (MimicPair pair in pairs)
            {
                yield return RunPairBallot(pair, context);
            }

            // Marked before the summary so an exit from here on is not replayed on re-entry.
            Mark(context, GameDoneMemoryKey);
            int correct = pairs.Count(p => p.GuessedRight);
            yield return LabyrinthEloilNpc.PlayLines(context, new List<ScriptedLine>
            {
                SummaryLine(correct, pairs.Count),
            });

            // Doubles not vanished: wrong guesses and ballots that failed to start.
            List<MimicPair> survivors = pairs.Where(p => !p.Vanished).ToList();
            if (survivors.Count > 0)
            {
                yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
                {
                    LocPrefix + "reward",
                });
                // Players must be able to move before the doubles attack.
                if (context.PlayerController != null)
                {
                    context.PlayerController.MovementPaused = false;
                }
                // Stays false when no combat coordinator exists, which lets the finally block
                // refocus the camera.
                combatStarted = StartMimicCombat(survivors, context);
            }
            else
            {
                // Reached only when every double vanished; a double of a departed player vanishes
                // without a right guess, so this can still forfeit.
                yield return ResolveCleanSweepSeal(context);
                yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
                {
                    LocPrefix + "allGone",
                });
            }
        }
        finally
        {
            // Runs on normal completion and early breaks alike, releasing movement and the game
            // handle.
            gameCoroutine = null;
            if (context.PlayerController != null)
            {
                context.PlayerController.MovementPaused = false;
            }
            // When combat started, the camera is left to combat.
            if (!combatStarted)
            {
                context.CameraController?.SetFocusAllPlayers();
            }
        }
    }

    /// <summary>Pairs the shuffled player list with card assignments from the AI response.</summary>
    internal void BuildPairs(GridExplorationContext context)
    {
        // Any pairs from an earlier run are discarded before rebuilding.
        pairs.Clear();
        if (roomData?.grid == null || realAnswersByPlayerId == null)
        {
            return;
        }

        // Missing entries in the returned dictionary are filled per player below.
        Dictionary<string, string> mimicAnswers = MimicAnswerResolver.Resolve(
            IsAIResolved() ? aiClient.Response : null,
            realAnswersByPlayerId);

        // Players who left after answering get no pair.
        var playerIds = realAnswersByPlayerId.Keys
            .Where(id => context.Game?.Players?.ContainsKey(id) == true)
            .ToList();
        // Shuffling sets both ballot order and slot assignment.
        Shuffle(playerIds);

        // A small room can yield fewer slots than players; the extra players get no pair and
        // become spectators during the reveal.
        var slots = ComputePairSlots(roomData.grid.width, roomData.grid.height, playerIds.Count);
        // Shared across players so consecutive fallback answers rotate instead of repeating the
        // same text.
        int fallbackIndex = 0;
        for (int i = 0; i < playerIds.Count && i < slots.Count; i++)
        {
            string playerId = playerIds[i];
            string realAnswer = realAnswersByPlayerId[playerId];
            if (!mimicAnswers.TryGetValue(playerId, out string mimicAnswer))
            {
                mimicAnswer = NextFallbackAnswer(ref fallbackIndex, realAnswer);
            }
            ((int x, int y) leftCell, (int x, int y) rightCell) = slots[i];
            // Two independent coin flips: which side of the slot the player stands on, and whether
            // the real answer is card "a".
            bool playerOnRight = UnityEngine.Random.value < 0.5f;
            bool realFirst = UnityEngine.Random.value < 0.5f;
            // Facings point each figure at the other: a player on the right cell faces west toward
            // the double on the left.
            pairs.Add(new MimicPair
            {
                PlayerId = playerId,
                PlayerName = context.Game.GetPlayerName(playerId),
                RealAnswer = realAnswer,
                MimicAnswer = mimicAnswer,
                MimicObjectId = MimicObjectId(playerId),
                RealBallotId = BallotId(realFirst ? "a" : "b", playerId),
                RealIsFirstCard = realFirst,
                PlayerCell = playerOnRight ? rightCell : leftCell,
                MimicCell = playerOnRight ? leftCell : rightCell,
                PlayerFacing = playerOnRight ? "W" : "E",
                MimicFacing = playerOnRight ? "E" : "W",
            });
        }
        // The first pair's double carries the seal; it passes on to the next standing double
        // when its bearer vanishes. Skipped once the room's seal is resolved.
        if (pairs.Count > 0 && !MimicSealDrop.IsSealResolved(roomData, context))
        {
            // Only one double carries the seal at a time; PassSealIfBearer moves the flag later.
            pairs[0].IsSealBearer = true;
        }
    }

    /// <summary>
    /// The reveal beat: the room fades out, every paired player moves to their slot, the
    /// remaining players line up on the spectator row facing south, and the room fades back in.
    /// </summary>
    IEnumerator RearrangeRoomForReveal(GridExplorationContext context)
    {
        // Every party member is hidden and moved, not only paired players.
        GridCharacterVisualManager visuals = context.GridManager?.CharacterVisuals;
        var playerIds = context.Game?.Players?.Keys.ToList() ?? new List<string>();

        // Hidden before the fade so players are not seen jumping to their new cells.
        foreach (string playerId in playerIds)
        {
            visuals?.SetPlayerVisualHidden(playerId, true);
        }

        yield return RoomFadeUtility.FadeOutAndDeactivate(context.GridManager?.CurrentRoomContainer);

        foreach (MimicPair pair in pairs)
        {
            MovePlayerTo(context, pair.PlayerId, pair.PlayerCell.x, pair.PlayerCell.y, pair.PlayerFacing);
        }

        // Players without a pair, including those the slot layout could not fit.
        var spectators = playerIds.Where(id => pairs.All(p => p.PlayerId != id)).ToList();
        // Spectator cells past the right edge share the last interior cell, so several spectators
        // can stand on one cell.
        var spectatorCells = ComputeSpectatorCells(roomData.grid.width, roomData.grid.height, spectators.Count);
        for (int i = 0; i < spectators.Count && i < spectatorCells.Count; i++)
        {
            MovePlayerTo(context, spectators[i], spectatorCells[i].x, spectatorCells[i].y, "S");
        }

        yield return RoomFadeUtility.FadeInAndWait(context.GridManager?.CurrentRoomContainer);

        // Shown again only after the fade-in completes.
        foreach (string playerId in playerIds)
        {
            visuals?.SetPlayerVisualHidden(playerId, false);
        }
    }

    /// <summary>Each double is spawned at its mimicCell, facing its player.</summary>
    IEnumerator SpawnMimicDoubles(GridExplorationContext context)
    {
        var players = context.Game?.Players;
        foreach (MimicPair pair in pairs)
        {
            // A player who left has no double spawned, but their pair stays and vanishes at its
            // ballot.
            if (players != null && players.TryGetValue(pair.PlayerId, out Player player))
            {
                RoomObject mimicObject = BuildMimicObject(
                    player,
                    pair.MimicObjectId,
                    pair.MimicCell.x,
                    pair.MimicCell.y,
                    pair.MimicFacing);
                if (pair.IsSealBearer)
                {
                    // The bearer is armed before spawning so the spawned object already carries
                    // the seal.
                    MimicSealDrop.ArmBearer(mimicObject);
                }
                // The spawn task is not awaited; the fixed wait below follows the loop.
                context.GridManager?.RoomObjects?.SpawnAuthoredObjectAsync(mimicObject);
            }
        }
        yield return new WaitForSeconds(1.25f);
    }

    IEnumerator RunPairBallot(MimicPair pair, GridExplorationContext context)
    {
        // A departed player's double vanishes with no vote and GuessedRight left false.
        if (context.Game?.Players?.ContainsKey(pair.PlayerId) != true)
        {
            VanishMimic(pair, context);
            yield break;
        }

        context.CameraController?.SetFocusOnPlayerCloseup(pair.PlayerId);
        yield return new WaitForSeconds(1.0f);

        // Card "a" always holds firstCard, which matches RealBallotId: when realFirst is true,
        // RealBallotId is "mimic_ballot_a_<playerId>".
        string firstCard = pair.RealIsFirstCard ? pair.RealAnswer : pair.MimicAnswer;
        string secondCard = pair.RealIsFirstCard ? pair.MimicAnswer : pair.RealAnswer;
        var ballots = new List<Answer>
        {
            new Answer(BallotId("a", pair.PlayerId), firstCard) { PlayerId = pair.PlayerId },
            new Answer(BallotId("b", pair.PlayerId), secondCard) { PlayerId = pair.PlayerId },
        };

        bool roundDone = false;
        Answer picked = null;
        // The callback stores the pick and sets the flag the WaitUntil below polls.
        bool roundStarted = context.Game.GridAnswerRound.StartChoiceRound(
            context.Game,
            Localization.T(VotePromptKeyFor(questionKey), ("name", pair.PlayerName)),
            ballots,
            null,
            selected => { picked = selected; roundDone = true; },
            true);
        // When the ballot cannot start, the pair keeps its double and GuessedRight stays false, so
        // it joins combat later.
        if (!roundStarted)
        {
            Debug.LogWarning($"[MimicRoomBehavior] Could not start the ballot for '{pair.PlayerId}'; their double stays");
            yield break;
        }

        // Waits with no timeout until the round's callback fires.
        yield return new WaitUntil(() => roundDone);

        if (context.PlayerController != null)
        {
            context.PlayerController.MovementPaused = true;
        }
        // A null pick counts as a wrong guess, so it earns gold rather than a vanish.
        pair.GuessedRight = picked != null && picked.Id == pair.RealBallotId;
        // The camera and dialogue focus on the double's cell, not the player's.
        Vector3 pairFocus = context.GridToWorld(pair.MimicCell.x, pair.MimicCell.y);
        context.CameraController?.SetFocusOnWorldPosition(
            pairFocus, true, GridCameraController.FocusProfile.Closeup);
        yield return new WaitForSeconds(0.75f);

        if (pair.GuessedRight)
        {
            yield return ScriptedDialogueSequence.Play(new List<ScriptedLine>
            {
                ScriptedLine.FromKey(LocPrefix + "revealCorrect", ("name", pair.PlayerName)),
            }, context, "lions-labyrinth.startingRoom.ally.name", new Vector3?(pairFocus));
            VanishMimic(pair, context);
            yield return new WaitForSeconds(1.0f);
        }
        else
        {
            yield return ScriptedDialogueSequence.Play(new List<ScriptedLine>
            {
                ScriptedLine.FromKey(LocPrefix + "revealWrong"),
                ScriptedLine.FromKey(LocPrefix + "revealGold", ("name", pair.PlayerName)),
            }, context, "lions-labyrinth.startingRoom.ally.name", new Vector3?(pairFocus));
            // Only the paired player receives the gold for a wrong guess.
            context.SessionControllers?.WorldEffects?.GiveGold(new[] { pair.PlayerId }, MimicGoldReward);
        }

        if (context.PlayerController != null)
        {
            context.PlayerController.MovementPaused = true;
        }
    }

    void VanishMimic(MimicPair pair, GridExplorationContext context)
    {
        // Repeat calls return at once, so the seal cannot be passed twice for one pair.
        if (pair.Vanished)
        {
            return;
        }
        pair.Vanished = true;
        // The seal is passed before the object is removed, so the next double is armed while this
        // one disappears.
        PassSealIfBearer(pair);
        GridCreaturePoof.Vanish(context.GridToWorld(pair.MimicCell.x, pair.MimicCell.y));
        RemoveRoomObject(context, pair.MimicObjectId);
    }

    /// <summary>The bearing double fell, so the seal passes to the next standing double.</summary>
    internal void PassSealIfBearer(MimicPair pair)
    {
        if (!pair.IsSealBearer)
        {
            return;
        }
        pair.IsSealBearer = false;
        // Next bearer is the first standing double in pair order; with pairs A (bearer), B, C, A
        // vanishing moves the seal to B, then B vanishing moves it to C.
        MimicPair next = pairs.FirstOrDefault(p => p != pair && !p.Vanished);
        // With no standing double the flag is simply cleared; the seal is then resolved by
        // ResolveCleanSweepSeal.
        if (next == null)
        {
            return;
        }
        next.IsSealBearer = true;
        // Arms the room-data object of the new bearer, looked up by its object id.
        MimicSealDrop.ArmBearer(roomData?.GetObject(next.MimicObjectId));
    }

    /// <summary>
    /// Runs when no double is left standing: if any pair was guessed right the party gets the
    /// room's Roaring Seal, otherwise it is forfeited. Does nothing once the seal is resolved.
    /// </summary>
    internal IEnumerator ResolveCleanSweepSeal(GridExplorationContext context)
    {
        // A seal already granted or forfeited is left untouched.
        if (MimicSealDrop.IsSealResolved(roomData, context))
        {
            yield break;
        }
        // A single right guess is enough for the party to get the seal.
        if (pairs.Any(p => p.GuessedRight))
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                LocPrefix + "sealPerfect",
            });
            GrantSealToParty(context);
        }
        else
        {
            ForfeitSeal(context);
        }
    }

    void GrantSealToParty(GridExplorationContext context)
    {
        // Adds one RoaringSeal to the shared party inventory.
        context.Game?.PartyInventory?.Add("RoaringSeal", 1, true);
        // Recording the grant marks the seal resolved, so a later ForfeitSeal returns without
        // doing anything.
        MimicSealDrop.RecordGranted(roomData, context);
        MimicSealDrop.StripSeal(roomData);
        PresentSealBanners(context);
        Debug.Log("[MimicRoomBehavior] Clean sweep — granted the room's Roaring Seal to the party");
    }

    void ForfeitSeal(GridExplorationContext context)
    {
        // Guard keeps a forfeit from overwriting a seal already granted or forfeited.
        if (MimicSealDrop.IsSealResolved(roomData, context))
        {
            return;
        }
        MimicSealDrop.RecordForfeited(roomData, context);
        MimicSealDrop.StripSeal(roomData);
    }

    static void PresentSealBanners(GridExplorationContext context)
    {
        // Without visuals or a player list no banners show; the grant itself already happened.
        GridCharacterVisualManager visuals = context?.GridManager?.CharacterVisuals;
        IEnumerable<string> playerIds = context?.Game?.Players?.Keys;
        if (visuals == null || playerIds == null)
        {
            return;
        }
        foreach (string playerId in playerIds)
        {
            // Players without a visual are skipped.
            if (visuals.TryGetPlayerVisual(playerId, out GridCharacterVisual visual) && visual != null)
            {
                Syretec.Dungeon.GridItemGetBannerService.Present(
                    visual, "RoaringSeal", 1);
            }
        }
    }

    /// <summary>
    /// Doubles that survived their ballot attack the party: each survivor's object id starts
    /// combat through the combat coordinator. Returns false when there is no coordinator.
    /// </summary>
    bool StartMimicCombat(List<MimicPair> survivors, GridExplorationContext context)
    {
        // Without a coordinator the doubles stay in place and the camera is refocused by the
        // caller's finally block.
        GridCombatCoordinator combatCoordinator = context.CombatCoordinator;
        if (combatCoordinator == null)
        {
            Debug.LogWarning("[MimicRoomBehavior] No combat coordinator in context; the doubles cannot attack");
            return false;
        }

        foreach (MimicPair pair in survivors)
        {
            // One combat start per surviving double, each by its object id.
            combatCoordinator.HandleStartCombatOutcome(null, pair.MimicObjectId, "gridCombat.combatStarted");
        }
        return true;
    }

    void SubscribeCombatEnded(GridExplorationContext context)
    {
        // Skips when already subscribed or when no coordinator exists to subscribe to.
        if (combatEndedSubscribed || context.CombatCoordinator == null)
        {
            return;
        }
        context.CombatCoordinator.OnCombatEnded += HandleCombatEnded;
        combatEndedSubscribed = true;
    }

    // After combat, a double that is neither on the grid nor still alive in the stats counts
    // as vanished and is dropped from the room data.
    void HandleCombatEnded()
    {
        // Uses the context saved on entry; before any entry or with no pairs nothing happens.
        GridExplorationContext context = ctx;
        if (context == null || pairs.Count == 0)
        {
            return;
        }
        GridLogic grid = context.GridManager?.Logic;
        StatsService stats = context.Game?.Stats;
        foreach (MimicPair pair in pairs)
        {
            if (pair.Vanished)
            {
                continue;
            }
            // A double still on the grid is counted as standing.
            bool onGrid = grid != null && grid.TryGetObject(pair.MimicObjectId, out _);
            // A double absent from the grid but alive in stats is also kept, as it is awaiting
            // respawn.
            bool awaitingRespawn = stats != null && stats.IsAlive(GridEnemyRoster.EnemyIdFor(pair.MimicObjectId));
            if (onGrid || awaitingRespawn)
            {
                continue;
            }
            // Marked vanished directly, without VanishMimic, so no seal is passed and no vanish
            // effect plays.
            pair.Vanished = true;
            roomData?.objects?.RemoveAll(obj => obj?.id == pair.MimicObjectId);
        }
    }

    /// <summary>
    /// Interaction, trigger and skill-check events play no part in this room and are left as
    /// no-ops.
    /// </summary>
    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context) { }

    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context) { }

    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context) { }

    public void OnRoomExit(GridExplorationContext context)
    {
        // A non-null handle means a sequence was mid-run when the party left.
        if (gameCoroutine != null)
        {
            context?.Game?.StopCoroutine(gameCoroutine);
            gameCoroutine = null;
            // Called after stopping the coroutine, so the game is marked done and movement
            // released even though the sequence was cut short.
            HandleFledMidGame(context);
        }
        // Unsubscribing here lets SubscribeCombatEnded add the handler again on the next entry.
        if (combatEndedSubscribed && context?.CombatCoordinator != null)
        {
            context.CombatCoordinator.OnCombatEnded -= HandleCombatEnded;
            combatEndedSubscribed = false;
        }

        Debug.Log("[MimicRoomBehavior] Room exit");
    }

    /// <summary>
    /// Leaving mid-game marks the game done and forfeits the seal when no double is left
    /// standing to carry it.
    /// </summary>
    internal void HandleFledMidGame(GridExplorationContext context)
    {
        // Leaving mid-game always ends the game for this room.
        Mark(context, GameDoneMemoryKey);
        // If any double still stands, the seal is left with its bearer instead of being forfeited.
        if (!pairs.Any(p => !p.Vanished))
        {
            ForfeitSeal(context);
        }
        if (context?.PlayerController != null)
        {
            context.PlayerController.MovementPaused = false;
        }
    }

    // ----- Pure helpers -----

    /// <summary>
    /// Pair slot cells, one centered row per MaxPairsPerRow pairs, each pair two adjacent
    /// cells with a gap between pairs. The first row is the room's middle row and further
    /// rows follow two cells apart; rows past height-2 and cells past width-2 are dropped.
    /// </summary>
    internal static List<((int x, int y) playerCell, (int x, int y) mimicCell)> ComputePairSlots(int gridWidth, int gridHeight, int pairCount)
    {
        // Each slot is a left cell and a right cell; BuildPairs decides which one the player
        // takes.
        var slots = new List<((int x, int y) playerCell, (int x, int y) mimicCell)>();
        // Two cells per pair plus one gap cell.
        const int lanePitch = 3;
        const int rowStep = 2;
        int centerX = gridWidth / 2;
        int firstRowY = gridHeight / 2;
        int remaining = pairCount;
        int rowIndex = 0;
        while (remaining > 0)
        {
            // Height 9 gives rows at y 4 and 6; y 8 exceeds height - 2 = 7, so a third row is
            // never placed.
            int rowY = firstRowY + rowIndex * rowStep;
            if (rowY > gridHeight - 2)
            {
                break;
            }
            int rowCount = Mathf.Min(remaining, MaxPairsPerRow);
            // Four pairs span 4*2 + 3 = 11 cells; on width 20 centerX is 10 and firstX is 5,
            // giving pairs at x 5-6, 8-9, 11-12 and 14-15.
            int rowWidth = rowCount * 2 + (rowCount - 1);
            // Clamped so the row never starts on the left border column.
            int firstX = Mathf.Max(1, centerX - rowWidth / 2);
            for (int i = 0; i < rowCount; i++)
            {
                int baseX = firstX + i * lanePitch;
                // Pairs past the right interior edge are dropped for this row.
                if (baseX + 1 > gridWidth - 2)
                {
                    break;
                }
                slots.Add(((baseX, rowY), (baseX + 1, rowY)));
            }
            // Recounted from slots placed, so pairs dropped at the edge are retried on the next
            // row.
            remaining = pairCount - slots.Count;
            rowIndex++;
        }
        return slots;
    }

    /// <summary>
    /// Spectator cells on the row just before the first pair row, centered on the room.
    /// Players past the right edge stack on the last interior cell.
    /// </summary>
    internal static List<(int x, int y)> ComputeSpectatorCells(int gridWidth, int gridHeight, int count)
    {
        var cells = new List<(int x, int y)>();
        int centerX = gridWidth / 2;
        // One row above the first pair row.
        int rowY = gridHeight / 2 - 1;
        // Three spectators on width 11: centerX 5, firstX 4, cells at x 4, 5 and 6.
        int firstX = Mathf.Max(1, centerX - (count - 1) / 2);
        for (int i = 0; i < count; i++)
        {
            // Clamped to the last interior column.
            cells.Add((Mathf.Min(firstX + i, gridWidth - 2), rowY));
        }
        return cells;
    }

    // ----- Internals -----

    static void MovePlayerTo(GridExplorationContext context, string playerId, int x, int y, string facing)
    {
        // Position is set in grid logic, sent through the communicator, then applied to the
        // visual.
        context.GridManager?.Logic?.SetPlayerPosition(playerId, x, y, facing);
        context.GridCommunicator?.SetCharacterPosition(playerId, x, y, CancellationToken.None);
        context.GridManager?.CharacterVisuals?.UpdatePlayerVisualPosition(playerId, x, y);
    }

    /// <summary>
    /// A double of the player as an attackable npc: same character, copied stats and
    /// equipment, no drops.
    /// </summary>
    internal static RoomObject BuildMimicObject(Player player, string objectId, int x, int y, string facing)
    {
        // A player without stats gives a double with null baseStats.
        Dictionary<CharacterStat, int> baseStats = null;
        if (player.Stats != null)
        {
            baseStats = new Dictionary<CharacterStat, int>();
            // Every value of the stat enum is copied from the player.
            foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
            {
                baseStats[stat] = player.Stats.GetStat(stat);
            }
        }
        Dictionary<string, string> equipment = null;
        // No equipment, or an empty set, leaves equipment null.
        if (player.Equipment != null && player.Equipment.Count > 0)
        {
            equipment = new Dictionary<string, string>();
            foreach (var entry in player.Equipment.ItemIdsByPlacement)
            {
                equipment[entry.Key.ToString()] = entry.Value;
            }
        }
        return new RoomObject
        {
            id = objectId,
            type = "npc",
            characterId = player.Character.ToString(),
            pos = new[] { x, y },
            facing = facing,
            baseStats = baseStats,
            equipment = equipment,
            actions = new List<RoomObjectAction> { new RoomObjectAction { id = "attack" } },
            drops = new List<RoomObjectDrop>(),
        };
    }

    /// <summary>
    /// Deterministic from the player id, so spawning, removal and combat-end checks all find the
    /// same object.
    /// </summary>
    internal static string MimicObjectId(string playerId) => "mimic_" + playerId;

    /// <summary>The ballot id for one of a pair's two cards.</summary>
    internal static string BallotId(string card, string playerId) => $"mimic_ballot_{card}_{playerId}";

    /// <summary>
    /// A key ending ".questions.q3" maps to ".votePrompts.q3"; a null key passes through as null.
    /// </summary>
    internal static string VotePromptKeyFor(string questionKey) =>
        questionKey?.Replace(".questions.", ".votePrompts.");

    static ScriptedLine SummaryLine(int correct, int total)
    {
        // Zero is checked before the perfect case; the partial line fills the count and total
        // arguments.
        if (correct == 0)
        {
            return ScriptedLine.FromKey(LocPrefix + "summaryNone");
        }
        if (correct == total)
        {
            return ScriptedLine.FromKey(LocPrefix + "summaryPerfect");
        }
        return ScriptedLine.FromKey(LocPrefix + "summaryPartial",
            ("count", correct),
            ("total", total));
    }

    /// <summary>Fallback answers rotate; one equal to the player's real answer is skipped.</summary>
    string NextFallbackAnswer(ref int fallbackIndex, string realAnswer)
    {
        // If the first fallback text equals the real answer ignoring case, it is skipped and the
        // second is returned, leaving fallbackIndex at 2.
        for (int attempt = 0; attempt < FallbackAnswerKeys.Length; attempt++)
        {
            string candidate = Localization.T(FallbackAnswerKeys[fallbackIndex % FallbackAnswerKeys.Length]);
            fallbackIndex++;
            if (!string.Equals(candidate, realAnswer?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        // Reached only if every fallback matched the real answer.
        return Localization.T(FallbackAnswerKeys[0]);
    }

    static void Shuffle<T>(IList<T> list)
    {
        // Fisher-Yates: the integer Range picks j from 0 to i inclusive.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>
    /// False with no client, which makes BuildPairs pass a null response.
    /// </summary>
    bool IsAIResolved() => aiClient != null && aiClient.IsResolved;

    void RemoveRoomObject(GridExplorationContext context, string objectId)
    {
        // The double is removed from room data, the spawned objects and the grid communicator.
        roomData?.objects?.RemoveAll(obj => obj?.id == objectId);
        context.GridManager?.RoomObjects?.DestroySpawnedObject(objectId);
        context.GridCommunicator?.RemoveObject(objectId, CancellationToken.None);
    }

    // ----- AI prompt scaffolding -----

    public static string BuildBackgroundPrompt()
    {
        // Instructs the AI on writing impostor answers and requires one entry per player with each
        // id copied exactly.
        return
            $"You are the game logic for a comedic tabletop-fantasy party game (RenraVo: Lion's Labyrinth). " +
            $"In this room, shape-shifting Mimics have secretly copied each adventurer. The party was asked one " +
            $"personal question and every player answered privately. For EACH player, write the Mimic's impostor " +
            $"answer: their teammates will see the real answer and yours side by side (anonymously) and vote on " +
            $"which is really theirs.\n\n" +
            $"Guidelines:\n" +
            $"- Write a DIFFERENT answer the same player could plausibly have given — same voice, same emotional " +
            $"register, same level of sincerity or silliness, similar length. Aim for interestingly close, so the " +
            $"vote is a genuine coin flip. NOT a parody, NOT an opposite.\n" +
            $"- Never reuse the real answer's own words. Rewording it, or adding or dropping a word, is the one " +
            $"thing that ruins the round: \"my virginity\" must not become \"losing my virginity\", and " +
            $"\"my boyfriend\" must not become \"my boyfriend\". Write your own phrase, with its own nouns.\n" +
            $"- Landing near the same idea is fine and often great — \"my cat\" against \"my dog\" is a strong " +
            $"mimic. It is the shared wording, not the shared idea, that gives you away.\n" +
            $"- Match the player's writing style exactly: their language, their capitalization, their punctuation, " +
            $"even their typos. A player who writes \"idk lol\" gets a mimic who writes like that too.\n" +
            $"- Keep every answer under 200 characters.\n" +
            $"- Return exactly one entry per player, with each playerId copied exactly from the request.";
    }

    public static string BuildAnswersMessage(string question, IReadOnlyDictionary<string, string> answersByPlayerId)
    {
        // Question first, then one line per player in the dictionary's enumeration order.
        var lines = new List<string>
        {
            $"The question the players were asked: \"{question}\"",
            "Each player's private answer:",
        };
        foreach (KeyValuePair<string, string> entry in answersByPlayerId)
        {
            // Player ids and answers are inserted between quotes verbatim.
            lines.Add($"- playerId \"{entry.Key}\" answered: \"{entry.Value}\"");
        }
        return string.Join("\n", lines);
    }

    bool IsMarked(GridExplorationContext context, string key) => partyMemory.IsMarked(context, key);

    void Mark(GridExplorationContext context, string key) => partyMemory.Mark(context, key);

    /// <summary>
    /// Stores the intro and done keys per party.
    /// </summary>
    readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();
    /// <summary>
    /// Cleared and refilled only by BuildPairs; entries are mutated by the ballot, seal and
    /// combat-end steps.
    /// </summary>
    readonly List<MimicPair> pairs = new List<MimicPair>();

    /// <summary>
    /// One player's round: both answers, card order, cells, facings and result flags.
    /// </summary>
    internal class MimicPair
    {
        public string PlayerId;
        public string PlayerName;
        public string RealAnswer;
        public string MimicAnswer;
        public string MimicObjectId;
        /// <summary>
        /// The ballot id that counts as a right guess, matching whichever card holds the real
        /// answer.
        /// </summary>
        public string RealBallotId;
        public bool RealIsFirstCard;
        public (int x, int y) PlayerCell;
        public (int x, int y) MimicCell;
        public string PlayerFacing;
        public string MimicFacing;
        /// <summary>
        /// Set once the double is gone, whether from a right guess, a departed player, or combat.
        /// </summary>
        public bool Vanished;
        public bool GuessedRight;
        public bool IsSealBearer;
    }
}
