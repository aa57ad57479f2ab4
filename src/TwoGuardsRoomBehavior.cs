using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// "The Two Guards" — a detached optional room in the labyrinth.
///
/// Flow:
///  1. ENTER: the guards play the riddle preamble, then the party finishes Guard One's sentence
///     in a free-answer round; that answer becomes Guard Two's affliction.
///  2. The party votes on the ONE question to ask. It goes to a <see cref="DynamicAIClient{T}"/>
///     that plays BOTH guards (<see cref="TwoGuardsRoomLogic.BuildBackgroundPrompt"/>); stall lines
///     play while the model responds, and a canned reveal is used on timeout or an unusable reply.
///  3. A two-button door vote picks the resolution section; a missing vote resolves leniently to
///     the correct door (see <see cref="TwoGuardsRoomLogic.ResolveChosenDoor"/>):
///     reward {lobby}_two_guards_reward or danger {lobby}_two_guards_danger.
/// </summary>
public class TwoGuardsRoomBehavior : IRoomBehavior
{
    /// <summary>Return Path stairs object id in each detached room's layout.</summary>
    public const string ReturnStairsId = "two_guards_return_stairs";

    /// <summary>How long the guards wait for the model before the canned reveal.</summary>
    public const float AIResponseTimeoutSeconds = 30f;

    public const string Guard1NameKey = "lions-labyrinth.twoGuards.guard1.name";
    public const string Guard2NameKey = "lions-labyrinth.twoGuards.guard2.name";

    // Party memories of how far the encounter got in this chamber.
    public const string IntroDoneMemoryKey = "twoGuards:introDone";
    public const string ResolvedCorrectMemoryKey = "twoGuards:resolvedCorrect";
    public const string ResolvedWrongMemoryKey = "twoGuards:resolvedWrong";

    private const string LocPrefix = "lions-labyrinth.twoGuards.";

    /// <summary>How long a scripted guard clip is held before it is released.</summary>
    private const float ClipSettleSeconds = 2f;

    /// <summary>Tail added after a voiced line's clip length before the next line plays.</summary>
    private const float VoicePaddingSeconds = 0.4f;

    // Silent-reading estimate for unvoiced guard lines: 20 tag-stripped characters per second plus a
    // 1.5 s beat, clamped between the minimum and maximum delay.
    private const float SecondsPerCharacter = 0.05f;
    private const float MinLineDelay = 2.5f;
    private const float MaxLineDelay = 8f;

    /// <summary>Extra beat after the typewriter finishes so the final glyph registers before the next line.</summary>
    private const float LineSettleSeconds = 0.6f;

    private TwoGuardsRoomLogic logic;

    // The stage presentation: backdrop and the two guard actors.
    private TwoGuardsStageView stage;

    private DynamicAIClient<TwoGuardsAIResponse> aiClient;
    private string guardTwoQuirk;    // the players' finished sentence: Guard Two's affliction
    private string questionText;
    private float aiWaitStartRealtime;
    private string chamberSectionId;

    // Per-party chamber memory: walking stairs↔chamber brings the party back into the same
    // encounter instead of resetting to the intro.
    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    public TwoGuardsRoomBehavior()
    {
    }

    /// <summary>Test seam.</summary>
    internal TwoGuardsRoomBehavior(TwoGuardsRoomLogic logic)
    {
        this.logic = logic;
    }

    public TwoGuardsRoomLogic Logic
    {
        get { return logic; }
    }

    /// <summary>Late injection seam for the AI client.</summary>
    public void InjectAIClient(DynamicAIClient<TwoGuardsAIResponse> client)
    {
        aiClient = client;
    }

    /// <summary>
    /// The detached rooms for one lobby: chamber, reward and danger, each with Return Path stairs
    /// back to the lobby.
    /// </summary>
    public static List<RoomData> BuildDetachedRooms(string lobbySectionId)
    {
        return new List<RoomData>
        {
            BuildShell("labyrinth_two_guards_chamber", lobbySectionId + "_two_guards", "labyrinth_two_guards_chamber", lobbySectionId),
            BuildShell("labyrinth_two_guards_reward", lobbySectionId + "_two_guards_reward", "labyrinth_two_guards_reward", lobbySectionId),
            BuildShell("labyrinth_two_guards_danger", lobbySectionId + "_two_guards_danger", "labyrinth_two_guards_danger", lobbySectionId)
        };
    }

    /// <summary>
    /// Loads the authored layout and re-identifies it as a detached section, then arms its Return
    /// Path stairs. Degrades to an empty shell if the layout fails to load.
    /// </summary>
    private static RoomData BuildShell(string layoutRoomId, string sectionId, string behaviorId, string lobbySectionId)
    {
        var shell = RoomDataLoader.LoadRoomData(layoutRoomId);
        if (shell == null)
        {
            Debug.LogError($"[TwoGuardsRoomBehavior] Layout '{layoutRoomId}' failed to load; '{sectionId}' will be an empty shell");
            shell = new RoomData
            {
                grid = new GridDimensions { width = 6, height = 6, blocked = new List<int[]>() },
                spawnPoints = new List<SpawnPoint>(),
                objects = new List<RoomObject>()
            };
        }
        shell.roomId = sectionId;   // distinct per lobby
        shell.behaviorId = behaviorId;
        ArmReturnStairs(shell, lobbySectionId);
        return shell;
    }

    /// <summary>
    /// Arms the layout's Return Path stairs for this lobby: enterable, leading back to the lobby.
    /// </summary>
    private static void ArmReturnStairs(RoomData shell, string lobbySectionId)
    {
        var stairs = shell.GetObject(ReturnStairsId);
        if (stairs == null)
        {
            Debug.LogError($"[TwoGuardsRoomBehavior] Layout for '{shell.roomId}' has no '{ReturnStairsId}' — the party could not leave the room");
            return;
        }
        stairs.enterable = true;
        stairs.leadsTo = lobbySectionId;
        if (string.IsNullOrEmpty(stairs.prefab))
        {
            stairs.prefab = "Shared/Stairs";
        }
    }

    public void ConfigureRoom(RoomData roomData)
    {
        if (roomData == null)
        {
            return;
        }

        // The chamber's own section id is kept because outcome rooms are derived from it by
        // stripping its suffix.
        chamberSectionId = roomData.roomId;
        // Per-instance correct door.
        if (logic == null)
        {
            // Seeding from the section id fixes the correct door per lobby, so re-entering the
            // chamber never reshuffles it; an injected test logic is kept as is.
            logic = TwoGuardsRoomLogic.CreateDeterministic(GridDecorationSeed.Salt(roomData.roomId));
        }

        Debug.Log($"[TwoGuardsRoomBehavior] Configured '{roomData.roomId}': correct door {TwoGuardsRoomLogic.DoorNumeral(logic.CorrectDoorIndex)}");
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        // ConfigureRoom may not have run or may have had no room data, so the current room's id is
        // the fallback; the literal seed covers the case where even that is missing.
        if (chamberSectionId == null)
        {
            chamberSectionId = context.GridManager?.CurrentRoom?.roomId;
        }

        if (logic == null)
        {
            logic = TwoGuardsRoomLogic.CreateDeterministic(GridDecorationSeed.Salt(chamberSectionId ?? "two_guards"));
        }

        if (context.PlayerController != null)
        {
            context.PlayerController.MovementPaused = true;
        }

        // Build the stage, then fade it in before any line plays; exit dismisses it.
        stage = TwoGuardsStageView.GetOrCreate(context.UIManager);
        // Voice clips are preloaded before the stage fades in so the first preamble line starts
        // without a decode gap.
        stage.PreloadVoice(VoiceClipNames);  // decoded before fade-in: the first line has no load gap
        yield return stage.WaitForStageArt(5f);
        yield return stage.FadeIn();
        // The encounter runs as its own coroutine so OnRoomEnter returns once the stage is
        // visible; every later phase chains from round callbacks.
        context.Game.StartCoroutine(RunEncounter(context));
    }

    // All subsequent phases are driven coroutine-to-coroutine.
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
        // Dismissing the active stage and dropping the reference lets a coroutine that is still
        // running skip its stage calls through the null checks.
        TwoGuardsStageView.DismissActive();
        stage = null;
        if (context?.PlayerController != null)
        {
            context.PlayerController.MovementPaused = false;
        }

        Debug.Log("[TwoGuardsRoomBehavior] Room exit");
    }

    // ------------------------------------------------------------------ encounter sequence

    private IEnumerator RunEncounter(GridExplorationContext context)
    {
        // Chamber memory: a resolved run replays its outcome line and sends the party on; a party
        // that already heard the intro goes straight back to the question round.
        if (partyMemory.IsMarked(context, ResolvedCorrectMemoryKey))
        {
            // Resolved memories are checked before the intro memory because a resolved party also
            // carries the intro mark; checking intro first would reopen the question round.
            yield return PlayStageLines(context, Lines(
                TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.resolvedCorrect", 0, "resolvedCorrect")), hidePromptAfter: true);
            TeleportParty(context, OutcomeSectionId(TwoGuardsRoomLogic.RewardSuffix));
            yield break;
        }
        if (partyMemory.IsMarked(context, ResolvedWrongMemoryKey))
        {
            yield return PlayStageLines(context, Lines(
                TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.resolvedWrong", 0, "resolvedWrong")), hidePromptAfter: true);
            TeleportParty(context, OutcomeSectionId(TwoGuardsRoomLogic.DangerSuffix));
            yield break;
        }
        if (partyMemory.IsMarked(context, IntroDoneMemoryKey))
        {
            yield return PlayStageLines(context, Lines(
                TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.backAlready", 0, "backAlready")), hidePromptAfter: true);
            StartQuestionRound(context);
            yield break;
        }
        // The full ten-line riddle setup, with the scripted preamble clip running alongside.
        context.Game.StartCoroutine(RunScriptedClip("preamble"));
        yield return PlayStageLines(context, PreambleLines(),
            hidePromptAfter: true);

        StartRiddleRound(context);
    }

    /// <summary>
    /// Runs one scripted guard clip, holds it for the settle window, then releases it.
    /// </summary>
    private IEnumerator RunScriptedClip(string clipName)
    {
        // The stage is captured locally so the settle delay ends the clip on the stage that
        // started it, not on a stage built by a later entry.
        var runningStage = stage;   // release only THIS clip, even if the chamber is exited meanwhile
        if (runningStage == null)
        {
            yield break;
        }
        yield return runningStage.PlayScriptedClip(clipName);
        yield return new WaitForSeconds(ClipSettleSeconds);
        if (runningStage != null)
        {
            runningStage.EndScriptedClip();
        }
    }

    private void StartRiddleRound(GridExplorationContext context)
    {
        var question = Localization.T("lions-labyrinth.twoGuards.riddlePrompt");
        context.UIManager?.ShowPrompt(question);
        var started = context.Game.GridAnswerRound.StartRound(context.Game, question,
            answer => { guardTwoQuirk = TwoGuardsRoomLogic.SanitizeQuirk(answer?.Content); },
            _ => context.Game.StartCoroutine(ContinueAfterRiddle(context)));
        if (!started)
        {
            Debug.LogWarning("[TwoGuardsRoomBehavior] Could not start the riddle round; skipping ahead");
            // If the round cannot start, the encounter still moves on with no affliction, so the
            // party is never stuck at the riddle.
            context.Game.StartCoroutine(ContinueAfterRiddle(context));
        }
    }

    private IEnumerator ContinueAfterRiddle(GridExplorationContext context)
    {
        context.Game.StartCoroutine(RunScriptedClip("resume"));
        yield return PlayStageLines(context, Lines(
            TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.resume1", 0, "resume1"),
            TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.resume2", 0, "resume2")), hidePromptAfter: true);
        // The riddle intro is now done for this party: any return routes straight to the question round.
        partyMemory.Mark(context, IntroDoneMemoryKey);
        StartQuestionRound(context);
    }

    private void StartQuestionRound(GridExplorationContext context)
    {
        var question = Localization.T("lions-labyrinth.twoGuards.questionPrompt");
        context.UIManager?.ShowPrompt(question);
        var started = context.Game.GridAnswerRound.StartRound(context.Game, question,
            answer => HandleQuestionPicked(answer, context),
            _ => context.Game.StartCoroutine(RevealAndAnswer(context)));
        if (!started)
        {
            Debug.LogWarning("[TwoGuardsRoomBehavior] Could not start the question round; the guards give the answer away");
            // Without a question round, questionText stays null, and RevealAndAnswer's wait loop
            // ends at once when no client exists, so the canned reveal plays.
            context.Game.StartCoroutine(RevealAndAnswer(context));
        }
    }

    private void HandleQuestionPicked(Answer answer, GridExplorationContext context)
    {
        // Blank or whitespace answers become null, which sends the silent-party message to the
        // model instead of an empty quoted question.
        questionText = string.IsNullOrWhiteSpace(answer?.Content) ? null : answer.Content.Trim();
        if (aiClient == null)
        {
            aiClient = new DynamicAIClient<TwoGuardsAIResponse>(context.FunctionsCommunicator);
        }

        // Prepare runs on each pick, so the background prompt always reflects the current
        // affliction and this instance's correct door.
        aiClient.Prepare(logic.BuildBackgroundPrompt(guardTwoQuirk), TwoGuardsAISchema.Build());
        aiClient.SendUserMessage(questionText != null
            ? $"The players' voted question: \"{questionText}\""
            : "The players stayed silent and asked nothing. React in character (both guards), without giving the door away.");
        // The timeout clock starts when the message is sent, so time spent on the reveal and stall
        // lines counts toward the 30 s limit.
        aiWaitStartRealtime = Time.realtimeSinceStartup;
    }

    private IEnumerator RevealAndAnswer(GridExplorationContext context)
    {
        var questionText = this.questionText ?? Localization.T("lions-labyrinth.twoGuards.noQuestion");
        var highlighted = $"<color=#2EA3FF>\"{questionText}\"</color>";

        yield return PlayStageLines(context, Lines(
            TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.revealQuestion", 0, "revealQuestion"),
            TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.revealAnswer", 0, null, ("answer", highlighted))), hidePromptAfter: false);

        // Stalling lines while the model responds; each one checks first whether the model already resolved.
        var stallLines = Lines(
            TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.stall1", 0, "stall1"),
            TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.stall2", 0, "stall2"),
            TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.stall3", 0, null, ("answer", highlighted)),
            TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.stall4", 0, "stall4"),
            TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.stall5", 0, "stall5"));
        foreach (var line in stallLines)
        {
            // Each stall line checks first, so the model's reply cuts the stalling short at a line
            // boundary rather than mid-line.
            if (aiClient == null || aiClient.IsResolved)
            {
                break;
            }
            yield return PlayStageLines(context, Lines(line), hidePromptAfter: false);
        }

        // Polls every 0.25 s in real time until the reply resolves or 30 s have passed since
        // sending; with no client it exits at once.
        while (aiClient != null && !aiClient.IsResolved
               && Time.realtimeSinceStartup - aiWaitStartRealtime < AIResponseTimeoutSeconds)
        {
            yield return new WaitForSeconds(0.25f);
        }

        // A missing or unusable response takes the canned fallback reveal.
        var lines = TwoGuardsRoomLogic.SanitizeLines(aiClient?.Response);
        if (lines != null)
        {
            yield return PlayStageLines(context, lines, hidePromptAfter: true);
        }
        else
        {
            yield return PlayStageLines(context,
                Lines(TwoGuardsLine.FromKey("lions-labyrinth.twoGuards.timeoutReveal", 0, "timeoutReveal",
                    ("door", TwoGuardsRoomLogic.DoorNumeral(logic.CorrectDoorIndex)))),
                hidePromptAfter: true);
        }

        StartDoorVote(context);
    }

    // ------------------------------------------------------------------ door vote

    private void StartDoorVote(GridExplorationContext context)
    {
        var answers = new List<Answer>
        {
            new Answer(TwoGuardsRoomLogic.Door1BallotId,
                Localization.T("lions-labyrinth.twoGuards.door1")),
            new Answer(TwoGuardsRoomLogic.Door2BallotId,
                Localization.T("lions-labyrinth.twoGuards.door2"))
        };
        var question = Localization.T("lions-labyrinth.twoGuards.doorVotePrompt");
        context.UIManager?.ShowPrompt(question);
        // The door ballot ids must match the ones ResolveChosenDoor compares against; any other or
        // null winner counts as the correct door.
        var started = context.Game.GridAnswerRound.StartChoiceRound(context.Game, question, answers, null,
            answer => context.Game.StartCoroutine(ResolveDoorChoice(answer, context)));
        if (!started)
        {
            Debug.LogWarning("[TwoGuardsRoomBehavior] Could not start the door vote; resolving leniently");
            // A null answer resolves to the correct door, so a failed vote never strands the
            // party.
            context.Game.StartCoroutine(ResolveDoorChoice(null, context));
        }
    }

    private IEnumerator ResolveDoorChoice(Answer answer, GridExplorationContext context)
    {
        var chosenDoor = logic.ResolveChosenDoor(answer);
        var correct = chosenDoor == logic.CorrectDoorIndex;
        // The outcome is remembered before the lines play, so a party that leaves mid-line is
        // still routed to the same outcome on return.
        partyMemory.Mark(context, correct ? ResolvedCorrectMemoryKey : ResolvedWrongMemoryKey);
        if (!correct)
        {
            // Only a wrong pick records the forfeit.
            RoaringSealLedger.RecordForfeited(context);
        }
        Debug.Log($"[TwoGuardsRoomBehavior] Party chose door {TwoGuardsRoomLogic.DoorNumeral(chosenDoor)} ({(correct ? "correct" : "WRONG")})");
        yield return PlayStageLines(context, Lines(TwoGuardsLine.FromKey(LocPrefix + (correct ? "correctPick" : "wrongPick"), 0, correct ? "correctPick" : "wrongPick")), hidePromptAfter: true);

        TeleportParty(context, OutcomeSectionId(correct ? TwoGuardsRoomLogic.RewardSuffix : TwoGuardsRoomLogic.DangerSuffix));
    }

    private static List<TwoGuardsLine> PreambleLines()
    {
        var lines = new List<TwoGuardsLine>();
        // Keys preamble1 to preamble10 must match the first ten VoiceClipNames entries so each
        // line finds its preloaded clip.
        for (int n = 1; n <= 10; n++)
        {
            var key = LocPrefix + $"preamble{n}";
            lines.Add(TwoGuardsLine.FromKey(key, 0, $"preamble{n}"));
        }
        return lines;
    }

    /// <summary>
    /// Plays guard lines one after another: shows each with its speaker's name, plays its voice clip
    /// (or narrates an unvoiced line through TTS when enabled), animates the speaking guard and holds
    /// for the voice length or the reading estimate.
    /// </summary>
    private IEnumerator PlayStageLines(GridExplorationContext context, List<TwoGuardsLine> lines,
                                       bool hidePromptAfter = true)
    {
        if (lines == null)
        {
            yield break;
        }
        foreach (var line in lines)
        {
            if (line == null)
            {
                continue;
            }
            var text = line.Resolve();
            var speakerName = line.GuardIndex == 0 ? Localization.T(Guard1NameKey)
                : line.GuardIndex == 1 ? Localization.T(Guard2NameKey)
                : null;
            var displayLine = speakerName == null ? text : GridDialogueManager.SpeakerLine(speakerName, text);
            context.Game?.UpdateFirebasePrompt(displayLine);

            // A stage-less run gives zero voice seconds, so lines fall back to narration or the
            // reading estimate.
            var voiceSeconds = stage != null ? stage.PlayVoice(line.VoiceClip) : 0f;
            var spokenText = SpeechText.Sanitize(text);
            // Only unvoiced lines with no clip name are narrated; a line whose named clip returns
            // zero length just uses the reading estimate.
            var narrate = voiceSeconds <= 0f && line.VoiceClip == null && spokenText != null && CanNarrate();
            // The typing loop plays only for attributed lines that are neither voiced nor
            // narrated, so it never overlaps speech.
            var typingSound = speakerName != null && voiceSeconds <= 0f && !narrate
                ? SoundEffectDungeon.TextLoop.ToSoundEffectKey()
                : null;
            context.UIManager?.ShowPrompt(text, true, null, ReadingPrompt.PromptHeightPolicy.Compact, speakerName, typingSound, null);

            // Example: a 3.2 s clip holds for 3.6 s; an unvoiced line holds for the reading
            // estimate.
            var holdSeconds = voiceSeconds > 0f ? voiceSeconds + VoicePaddingSeconds : ReadingTime(context, text);
            // A negative guard index marks a line with no guard to animate.
            if (line.GuardIndex >= 0)
            {
                stage?.SetGuardTalking(line.GuardIndex, holdSeconds);
                if (line.OneShotAnimation != null)
                {
                    stage?.PlayGuardOneShot(line.GuardIndex, line.OneShotAnimation);
                }
            }
            Debug.Log("[TwoGuardsRoomBehavior] " + displayLine);

            if (narrate)
            {
                yield return NarrateLine(spokenText, line.GuardIndex, holdSeconds);
            }
            else
            {
                yield return new WaitForSeconds(holdSeconds);
            }
        }
        if (hidePromptAfter)
        {
            context.UIManager?.HidePrompt();
        }
    }

    private static bool CanNarrate()
    {
        return GameSettings.NarratePrompts && TextSpeaker.Instance != null && TextSpeaker.Instance.IsTtsServiceInitialized;
    }

    /// <summary>
    /// Narrates one unvoiced guard line through TTS, switching the guard to talking for the spoken
    /// duration; falls back to the silent reading estimate when nothing was spoken.
    /// </summary>
    private IEnumerator NarrateLine(string text, int guardIndex, float fallbackSeconds)
    {
        var spoke = false;
        yield return TextSpeaker.Instance.SpeakRoutine(text, false, (_, duration) =>
        {
            spoke = true;
            if (guardIndex >= 0)
            {
                stage?.SetGuardTalking(guardIndex, duration);
            }
        }, false);
        if (!spoke)
        {
            // If TTS never reported a duration, the silent estimate keeps the line on screen for a
            // readable time.
            yield return new WaitForSeconds(fallbackSeconds);
        }
    }

    /// <summary>Reading estimate for a silently displayed line (no voice): proportional to its length,
    /// never below the typewriter's own duration plus a settle beat.</summary>
    private static float ReadingTime(GridExplorationContext context, string text)
    {
        // Example: 40 visible characters give 40 × 0.05 + 1.5 = 3.5 s; 200 characters would give
        // 11.5 s, clamped to 8 s.
        var proportional = Mathf.Clamp(RichTextTagPattern.Replace(text ?? string.Empty, string.Empty).Length
                           * SecondsPerCharacter + 1.5f, MinLineDelay, MaxLineDelay);
        var promptHandler = context?.UIManager?.promptUIHandler;
        return promptHandler == null
            ? proportional
            : Mathf.Max(proportional, promptHandler.CalculateTypewriterDuration(text ?? string.Empty) + LineSettleSeconds);
    }

    private static List<TwoGuardsLine> Lines(params TwoGuardsLine[] lines)
    {
        return new List<TwoGuardsLine>(lines);
    }

    /// <summary>
    /// Reward/danger section id: the chamber's lobby id plus the given outcome suffix.
    /// </summary>
    private string OutcomeSectionId(string suffix)
    {
        // Example: "lobby3_two_guards" strips to "lobby3" and yields "lobby3_two_guards_reward".
        return TwoGuardsRoomLogic.LobbySectionIdFor(chamberSectionId) + suffix;
    }

    /// <summary>
    /// Moves the party through the session's event effect resolver.
    /// </summary>
    private void TeleportParty(GridExplorationContext context, string targetSectionId)
    {
        var effectResolver = context.SessionControllers?.EventEffectResolver;
        if (effectResolver == null)
        {
            Debug.LogWarning($"[TwoGuardsRoomBehavior] No effect resolver; cannot teleport to '{targetSectionId}'");
            return;
        }

        effectResolver.ApplyEffects(new List<EventEffect>
        {
            new EventEffect { effect = EventEffectKind.TeleportParty, targetSectionId = targetSectionId, once = false }
        }, null, null);
    }

    private static readonly Regex RichTextTagPattern = new Regex(@"<[^>]+>", RegexOptions.Compiled);

    /// <summary>
    /// stall3 and revealAnswer are absent because they carry no clip name; they embed the players'
    /// question and cannot be prerecorded.
    /// </summary>
    private static readonly string[] VoiceClipNames =
    {
        "preamble1", "preamble2", "preamble3", "preamble4", "preamble5",
        "preamble6", "preamble7", "preamble8", "preamble9", "preamble10",
        "resume1", "resume2", "revealQuestion",
        "stall1", "stall2", "stall4", "stall5",
        "timeoutReveal", "correctPick", "wrongPick",
        "backAlready", "resolvedCorrect", "resolvedWrong"
    };
}
