/*
 * Runs a once-per-day riddle challenge with the Eloil NPC: ConfigureRoom places him, and
 * OnRoomEnter either stops early or picks three riddles from the run's game code and the day, then
 * plays the intro. StartRiddle and HandleRiddleResult call each other through the answer-round
 * callback, carrying the riddle index. The chain shares selectedRiddles and correctCount, which
 * are reset on each entry. A missing or wrong answer ends the day's attempt. Three correct answers
 * grant the Roaring Seal once per run, after which Eloil leaves the room.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

public class RiddleRoomBehavior : IRoomBehavior
{
    /// <summary>
    /// SelectRiddles needs RiddleBank to hold at least this many entries, and RiddleLeadInKeys
    /// needs one key per riddle position.
    /// </summary>
    public const int RiddlesPerAttempt = 3;
    private const float SmokebombAfterOverviewSeconds = 1.5f;

    /// <summary>
    /// The first argument builds the riddle's localization keys, and the rest are accepted English
    /// answers. For example, "guild" accepts "lionsbane guild" or "lionsbane".
    /// </summary>
    public static readonly RiddleDef[] RiddleBank = new[]
    {
        new RiddleDef("map", "map", "maps"),
        new RiddleDef("footsteps", "footsteps", "footstep", "footprints", "footprint", "steps"),
        new RiddleDef("breath", "breath"),
        new RiddleDef("coffin", "coffin", "coffins", "casket", "caskets"),
        new RiddleDef("fire", "fire", "flame", "flames"),
        new RiddleDef("shadow", "shadow", "shadows"),
        new RiddleDef("promise", "promise", "promises"),
        new RiddleDef("echo", "echo", "echoes"),
        new RiddleDef("candle", "candle", "candles"),
        new RiddleDef("silence", "silence", "quiet", "stillness"),
        new RiddleDef("guild", "lionsbane guild", "lionsbane"),
        new RiddleDef("eloil", "eloil"),
        new RiddleDef("lion", "lion", "lions"),
    };

    /// <summary>
    /// Indexed by riddle position 0 to 2, so StartRiddle reads out of range if this holds fewer
    /// than RiddlesPerAttempt keys.
    /// </summary>
    private static readonly string[] RiddleLeadInKeys =
    {
        "lions-labyrinth.riddleRoom.riddle1",
        "lions-labyrinth.riddleRoom.riddle2",
        "lions-labyrinth.riddleRoom.riddle3",
    };

    public static string EloilGoneKey =>
        LabyrinthEloilNpc.GoneFromRoomKey("labyrinth_riddle_room");
    /// <summary>
    /// This mark is per run, not per day: once set, OnRoomEnter returns at once and GrantSeal will
    /// not add a second seal.
    /// </summary>
    public const string SealClaimedKey = "riddleRoom:sealClaimed";

    private RoomData roomData;
    private RiddleDef[] selectedRiddles;
    private int correctCount;
    /// <summary>
    /// Marks go to the game's skill-check memory when one is reachable, otherwise to this
    /// instance's own fallback set.
    /// </summary>
    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

    /// <summary>
    /// Keyed by day, so the four-line intro plays once per day and later entries that day get the
    /// short reintro.
    /// </summary>
    internal static string IntroDoneKey(int day) => $"riddleRoom:introDone:day{day}";
    internal static string AttemptDoneKey(int day) => $"riddleRoom:attemptDone:day{day}";
    internal int CorrectCount => correctCount;

    public void ConfigureRoom(RoomData roomData)
    {
        // Without a grid, roomData keeps its earlier value, which DismissEloil later passes on.
        if (roomData?.grid == null) return;
        this.roomData = roomData;

        int midX = roomData.grid.width / 2;
        int midY = roomData.grid.height / 2;
        // For example, an 11 by 9 grid gives mid (5, 4), so Eloil goes to cell (5, 2).
        LabyrinthEloilNpc.EnsurePlaced(roomData, midX, midY - 2, "S");
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        if (IsMarked(context, SealClaimedKey)) yield break;

        int day = GridRunDay.Index(context);
        // The attempt mark is set on a win or a loss, but not when the answer round fails to
        // start.
        if (IsMarked(context, AttemptDoneKey(day)))
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { "lions-labyrinth.riddleRoom.doneToday" });
            yield break;
        }

        // The same game code and day always yield the same three riddles, so entering again that
        // day repeats the set.
        selectedRiddles = SelectRiddles(context?.Game?.GameCode, day);
        correctCount = 0;

        if (IsMarked(context, IntroDoneKey(day)))
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { "lions-labyrinth.riddleRoom.reintro" });
        }
        else
        {
            yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
            {
                "lions-labyrinth.riddleRoom.intro1",
                "lions-labyrinth.riddleRoom.intro2",
                "lions-labyrinth.riddleRoom.intro3",
                "lions-labyrinth.riddleRoom.intro4",
            });
            Mark(context, IntroDoneKey(day));
        }

        yield return StartRiddle(0, context);
    }

    private IEnumerator StartRiddle(int index, GridExplorationContext context)
    {
        yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string> { RiddleLeadInKeys[index] });

        var riddle = selectedRiddles[index];
        string riddleText = Localization.T(riddle.QuestionKey);
        // A positive return from Play means a voice line is playing, so the text reveal sound is
        // left out to avoid overlap.
        bool riddleVocal = DialogueVoiceover.Play(riddle.QuestionKey) > 0f;
        context.UIManager?.ShowPrompt(riddleText, speakerName: Localization.T("lions-labyrinth.startingRoom.ally.name"),
            revealLoopSoundKey: riddleVocal ? null : SoundEffectDungeon.TextLoop.ToSoundEffectKey());

        // The callback starts HandleRiddleResult on the game's coroutine runner, so this coroutine
        // ends once the round starts and the chain goes on from the callback.
        if (!context.Game.GridAnswerRound.StartRound(context.Game, riddleText, null,
                answer => context.Game.StartCoroutine(HandleRiddleResult(index, answer, context)), false, true, false))
        {
            // No mark is written here, so entering the room again the same day restarts the
            // attempt.
            Debug.LogWarning("[RiddleRoomBehavior] Could not start the answer round; the attempt stays unfinished");
            context.UIManager?.HidePrompt();
            DialogueVoiceover.Stop();
        }
    }

    private IEnumerator HandleRiddleResult(int index, Answer answer, GridExplorationContext context)
    {
        var riddle = selectedRiddles[index];
        // A null or whitespace-only answer becomes a null guess, which plays the noAnswer line and
        // is handled as a loss.
        string guess = string.IsNullOrWhiteSpace(answer?.Content) ? null : answer.Content.Trim();
        bool correct = guess != null && IsCorrectAnswer(riddle, guess);
        if (correct) correctCount++;

        string correctAnswer = Localization.T(riddle.AnswerKey);
        var outcome = guess == null
            ? ScriptedLine.FromKey("lions-labyrinth.riddleRoom.noAnswer", ("correctAnswer", (object)correctAnswer))
            : correct
                ? ScriptedLine.FromKey("lions-labyrinth.riddleRoom.correct", ("answer", $"<color=#2EA3FF>{guess}</color>"))
                : ScriptedLine.FromKey("lions-labyrinth.riddleRoom.wrong", ("answer", $"<color=#2EA3FF>{guess}</color>"),
                    ("correctAnswer", (object)correctAnswer));

        yield return LabyrinthEloilNpc.PlayLines(context, new List<ScriptedLine> { outcome });

        if (!correct)
        {
            yield return EndAttemptLost(context);
            yield break;
        }

        // For example, a correct answer at index 1 starts riddle 2, and a correct answer at index
        // 2 fails 3 < 3 and falls through to the seal.
        if (index + 1 < RiddlesPerAttempt)
        {
            yield return StartRiddle(index + 1, context);
            yield break;
        }

        Mark(context, AttemptDoneKey(GridRunDay.Index(context)));
        // The player who gave the final answer is the one shown the item banner.
        yield return GrantSeal(answer?.PlayerId, context);
    }

    private IEnumerator EndAttemptLost(GridExplorationContext context)
    {
        // With two riddles right and the third wrong, the lose line reports a count of 2.
        Mark(context, AttemptDoneKey(GridRunDay.Index(context)));
        yield return LabyrinthEloilNpc.PlayLines(context, new List<ScriptedLine>
        {
            ScriptedLine.FromKey("lions-labyrinth.riddleRoom.lose", ("count", (object)correctCount)),
        });
    }

    private IEnumerator GrantSeal(string finalAnswerPlayerId, GridExplorationContext context)
    {
        yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
        {
            "lions-labyrinth.riddleRoom.win1",
            "lions-labyrinth.riddleRoom.win2",
        });

        // The check and mark come before the inventory add, so a repeated win path adds no second
        // seal.
        if (IsMarked(context, SealClaimedKey)) yield break;
        Mark(context, SealClaimedKey);
        context.Game?.PartyInventory?.Add("RoaringSeal", 1, true);
        RoaringSealLedger.RecordGranted(context);

        GridCharacterVisual payee = null;
        if (!string.IsNullOrEmpty(finalAnswerPlayerId))
            context?.GridManager?.CharacterVisuals?.TryGetPlayerVisual(finalAnswerPlayerId, out payee);
        // The seal is added to party inventory even when no visual is found; only the banner
        // depends on it.
        if (payee != null) GridItemGetBannerService.Present(payee, "RoaringSeal", 1);

        Debug.Log("[RiddleRoomBehavior] Three for three — granted the party's riddle Roaring Seal");

        yield return new WaitForSeconds(SmokebombAfterOverviewSeconds);
        yield return LabyrinthEloilNpc.PlaySmokebombDisappear(context);
        DismissEloil(context);
    }

    /// This room's riddles are done, so Eloil leaves the room for the rest of the run.
    private void DismissEloil(GridExplorationContext context)
    {
        LabyrinthEloilNpc.LeaveRoomForRun(context, roomData, "labyrinth_riddle_room");
        Debug.Log("[RiddleRoomBehavior] Eloil's riddles are spent — he leaves the room for the run");
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context) { }
    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context) { }
    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context) { }
    public void OnRoomExit(GridExplorationContext context) { Debug.Log("[RiddleRoomBehavior] Room exit"); }

    /// Three distinct riddles, seeded by run + day.
    internal static RiddleDef[] SelectRiddles(string gameCode, int day)
    {
        // The seed combines the game-code hash with day * 31, and the loop is a partial
        // Fisher–Yates shuffle. At i = 0, swap falls in 0..12, and each later step draws only from
        // positions not yet taken, so the three picks are distinct.
        var rng = new System.Random(StableStringHash.Hash(gameCode) + day * 31);
        var indices = new int[RiddleBank.Length];
        for (int i = 0; i < indices.Length; i++) indices[i] = i;
        var picked = new RiddleDef[RiddlesPerAttempt];
        for (int i = 0; i < RiddlesPerAttempt; i++)
        {
            int swap = i + rng.Next(indices.Length - i);
            (indices[i], indices[swap]) = (indices[swap], indices[i]);
            picked[i] = RiddleBank[indices[i]];
        }
        return picked;
    }

    internal static bool IsCorrectAnswer(RiddleDef riddle, string guess)
    {
        if (riddle == null) return false;
        // Aliases are added only when the lookup returns text other than the key itself. A missing
        // translation therefore leaves just the English answers, and a found one adds its
        // '|'-separated entries.
        var accepted = new List<string>(riddle.EnglishAnswers);
        string aliases = Localization.T(riddle.AliasesKey);
        if (!string.IsNullOrEmpty(aliases) && aliases != riddle.AliasesKey)
            accepted.AddRange(aliases.Split('|'));
        return AnswerMatches(guess, accepted);
    }

    internal static bool AnswerMatches(string guess, IEnumerable<string> acceptedAnswers) =>
        LocalizedAnswerMatcher.Matches(guess, acceptedAnswers);

    private bool IsMarked(GridExplorationContext context, string key) => partyMemory.IsMarked(context, key);

    private void Mark(GridExplorationContext context, string key) => partyMemory.Mark(context, key);

    /// <summary>
    /// Id is used only to build the three localization keys; EnglishAnswers is the base
    /// accepted-answer list.
    /// </summary>
    public sealed class RiddleDef
    {
        public string Id { get; }
        public string[] EnglishAnswers { get; }

        public string QuestionKey => "lions-labyrinth.riddleRoom.riddles." + Id + ".question";
        public string AnswerKey => "lions-labyrinth.riddleRoom.riddles." + Id + ".answer";
        public string AliasesKey => "lions-labyrinth.riddleRoom.riddles." + Id + ".answers";

        public RiddleDef(string id, params string[] englishAnswers)
        {
            Id = id;
            EnglishAnswers = englishAnswers;
        }
    }
}
