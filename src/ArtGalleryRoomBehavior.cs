/*
 * Runs a daily drawing contest inside a generated grid room. ConfigureRoom places a blocked wall,
 * three canvases, three judges and two artists. OnRoomEnter subscribes to dialogue choices,
 * prepares the AI client with the day's theme, and hangs placeholder art. Each talk to the main
 * judge moves along a per-day chain of marks in partyMemory (welcomed, fee paid, submitted,
 * contest done), and each step is gated on the ones before it. The winning drawing of the answer
 * round is resolved to a PNG, sent to the AI client and hung on the player's canvas;
 * JudgingSequence then walks the judge past each hanging painting and PlayVerdict applies
 * ComputeVerdict.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;
using Syretec.Labyrinth;

/// <summary>
/// The Art Gallery room: a drawing contest judged on the day's theme. Two artists' premade paintings hang
/// on the wall beside the player's canvas. The party pays the main judge's Entry Fee, then submits drawings
/// through an answer round, and the winning drawing is hung on the player's canvas.
/// The verdict ([ComputeVerdict]), in priority order: both side judges swayed (bribe or Charisma charm)
/// → win; both premade paintings gone (stolen, or withdrawn by an intimidated artist) → sole-entry win;
/// otherwise the AI judge's theme verdict decides, falling back to a raffle against the remaining paintings.
/// A won contest grants the Roaring Seal the first side judge carries, once. A failed theft or pickpocket
/// turns the whole gallery hostile.
/// </summary>
public class ArtGalleryRoomBehavior : IRoomBehavior
{
    /// <summary>
    /// These ids serve both as the RoomObject ids ConfigureRoom creates and as the values matched
    /// in OnInteractionResolved, OnSkillCheckResolved and the dialogue-owner lookups, so one
    /// constant covers every lookup of that NPC.
    /// </summary>
    public const string MainJudgeId = "art_judge_main";
    public const string SideJudge1Id = "art_judge_side_1";
    public const string SideJudge2Id = "art_judge_side_2";
    public const string Artist1Id = "gallery_artist_1";
    public const string Artist2Id = "gallery_artist_2";
    /// <summary>Pre-hung entry 1 — paired with Artist 1.</summary>
    public const string Painting1Id = "gallery_painting_1";
    /// <summary>Pre-hung entry 2 — paired with Artist 2.</summary>
    public const string Painting2Id = "gallery_painting_2";
    /// <summary>The player's entry — shows the winning drawing of the submission round.</summary>
    public const string PlayerPaintingId = "gallery_painting_player";

    /// <summary>The fee, in gold.</summary>
    public const int EntryFee = 20;
    /// <summary>
    /// Gold for a side-judge bribe. The dialogue choice carries it as goldCost, and
    /// OnChoiceSelected records the sway only when the selection reports GoldPaid.
    /// </summary>
    public const int BribeCost = 20;
    /// <summary>
    /// Difficulty classes for the four checks: Charisma to charm a side judge, Thievery to
    /// pickpocket an NPC, Strength to intimidate an artist, and Thievery to lift a premade
    /// painting.
    /// </summary>
    public const int CharmDc = 13;
    public const int PickpocketDc = 14;
    public const int IntimidateDc = 13;
    public const int PaintingStealDc = 12;

    /// <summary>Every painting visual is raised off its tile by this much.</summary>
    private const float PaintingVerticalOffset = 1f;

    /// <summary>
    /// OnChoiceSelected compares selections against this id to recognise the Entry Fee payment;
    /// RegisterOfferDialogue registers the dialogue under it.
    /// </summary>
    public const string OfferDialogueId = "art_gallery_judge_offer";

    public const string JudgeNameKey = "lions-labyrinth.artGallery.judge.name";
    /// <summary>
    /// Unlike the key builders below, SealClaimedKey and FeeCreditKey carry no day. A claimed seal
    /// and an unspent fee credit are therefore not tied to the day that set them.
    /// </summary>
    public const string SealClaimedKey = "artGallerySealClaimed";
    public const string FeeCreditKey = "artGallery:feeCredit";

    /// <summary>The painting wall spans this many cells either side of the centre.</summary>
    private const int WallHalfWidth = 2;

    /// <summary>
    /// Written into WonByKey when the party wins. A rival win writes the artist's id instead, and
    /// BuildArtistDialogue reads that back to pick the winner's closing line.
    /// </summary>
    public const string PlayersWinnerId = "players";

    private const string RoaringSealItemKey = "RoaringSeal";
    private const string PngDataUriPrefix = "data:image/png;base64,";
    /// <summary>
    /// Upper bound, in accumulated seconds, on how long PostRoundDialogue waits for the winning
    /// drawing to resolve before hanging whatever it has.
    /// </summary>
    private const float DrawingWaitSeconds = 12f;
    /// <summary>
    /// MaxWalkSeconds caps the walk duration WalkJudgeTo asks for. WalkSettleGraceSeconds is handed
    /// to WaitUntilMoveSettles after each walk.
    /// </summary>
    private const float MaxWalkSeconds = 4f;
    private const float WalkSettleGraceSeconds = 5f;
    /// <summary>
    /// TruncateComment cuts AI critiques to this many characters before they are shown as a
    /// scripted line.
    /// </summary>
    private const int MaxVisibleCommentCharacters = 120;

    /// <summary>
    /// ProvokeGallery starts combat with each of these five NPCs, and OnSkillCheckResolved treats a
    /// failed pickpocket on any of them as a provocation.
    /// </summary>
    public static readonly string[] GalleryNpcIds = { MainJudgeId, SideJudge1Id, SideJudge2Id, Artist1Id, Artist2Id };
    /// <summary>
    /// Order matters here: HangPlaceholderArt adds each entry's index to its seed, and
    /// PickRivalWinner lists candidates in this order.
    /// </summary>
    public static readonly string[] PremadePaintingIds = { Painting1Id, Painting2Id };

    /// <summary>
    /// This array must stay above Themes. Static field initializers run in textual order, and
    /// BuildThemes reads this array while Themes is being initialized.
    /// </summary>
    internal static readonly string[] ThemeWords =
    {
        "Courage", "Feast", "Monster", "Home", "Dragon", "Treasure", "Castle", "Forest", "Storm", "Friendship",
        "Betrayal", "Victory", "Magic", "Fire", "Ice", "Thunder", "Rain", "Sunrise", "Sunset", "Moon",
        "Stars", "Ocean", "Mountain", "Cave", "Bridge", "Tower", "Dungeon", "Labyrinth", "Key", "Door",
        "Crown", "Sword", "Shield", "Potion", "Scroll", "Wizard", "Witch", "Knight", "Thief", "Ghost",
        "Skeleton", "Spider", "Snake", "Wolf", "Bear", "Cat", "Dog", "Frog", "Fish", "Bird",
        "Owl", "Bat", "Rat", "Mushroom", "Flower", "Tree", "River", "Island", "Desert", "Snow",
        "Gold", "Jewel", "Mask", "Mirror", "Candle", "Lantern", "Book", "Map", "Boat", "Wagon",
        "Feather", "Bone", "Egg", "Apple", "Bread", "Cheese", "Soup", "Pie", "Cake", "Dance",
        "Music", "Sleep", "Dream", "Nightmare", "Love", "Fear", "Joy", "Anger", "Silence", "Chaos",
        "Luck", "Doom", "Hero", "Villain", "Party", "Quest", "Trap", "Hunger", "Rainbow", "Volcano"
    };

    /// <summary>
    /// Pairs each localization key with the English word. Theme picks one per game and day, and the
    /// English word goes into the AI prompt.
    /// </summary>
    public static readonly (string Key, string English)[] Themes = BuildThemes();

    /// <summary>
    /// PlayVerdict counts every value except Loss as a party win; the values differ only in how the
    /// win was reached.
    /// </summary>
    internal enum ContestVerdict
    {
        BribeWin = 0,
        SoleEntryWin = 1,
        AiWin = 2,
        RaffleWin = 3,
        Loss = 4,
    }

    /// <summary>
    /// Captured on room entry and cleared on exit. OnChoiceSelected relies on it because a
    /// DialogueChoiceSelection carries no context.
    /// </summary>
    private GridExplorationContext ctx;
    private DynamicAIClient<ArtGalleryJudgeAIResponse> aiClient;
    /// <summary>
    /// Per-round state, reset by BeginSubmissionRound: the answer chosen as winner, its resolved
    /// PNG data URI, and whether the resolver callback has fired yet.
    /// </summary>
    private Answer winningAnswer;
    private string winningDrawingUri;
    private bool drawingResolveDone;
    /// <summary>
    /// True while JudgingSequence runs, so a second talk to the main judge cannot start a parallel
    /// walk and verdict.
    /// </summary>
    private bool judgingRunning;
    /// <summary>
    /// ownedDrawingSprite caches the winning drawing's sprite. ownedArt lists every texture and
    /// sprite this behavior created, so DestroyOwnedDrawing can free them all on exit.
    /// </summary>
    private Sprite ownedDrawingSprite;
    /// <summary>
    /// Every mark, check and unmark in this class goes through this one memory instance, via the
    /// IsMarked, Mark and Unmark helpers at the end.
    /// </summary>
    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();
    private readonly List<UnityEngine.Object> ownedArt = new List<UnityEngine.Object>();

    // Test seams.
    internal Action<string, string> PromoteToHostileOverride;
    internal Func<string, bool> PaintingOnWallOverride;
    internal Func<bool> MainJudgePresentOverride;
    internal Func<float> RaffleRoll = () => UnityEngine.Random.value;

    /// <summary>
    /// Any id other than Painting1Id maps to Artist 2, and PaintingForArtist treats any id other
    /// than Artist1Id the same way, so callers must pass one of the known ids.
    /// </summary>
    internal static string ArtistForPainting(string paintingId) => paintingId == Painting1Id ? Artist1Id : Artist2Id;
    internal static string PaintingForArtist(string artistId) => artistId == Artist1Id ? Painting1Id : Painting2Id;
    internal static string ArtistNameKey(string artistId) => artistId == Artist1Id
        ? "lions-labyrinth.artGallery.artist1.name"
        : "lions-labyrinth.artGallery.artist2.name";

    /// <summary>
    /// Most keys embed the run day, so each day's contest starts unmarked. The charm and intimidate
    /// keys also embed the player id, giving each player one attempt per target per day.
    /// </summary>
    internal static string LastCallKey(int day) => $"artGallery:lastCall:day{day}";
    internal static string WelcomedKey(int day) => $"artGallery:welcomed:day{day}";
    internal static string FeePaidKey(int day) => $"artGallery:feePaid:day{day}";
    internal static string SubmittedKey(int day) => $"artGallery:submitted:day{day}";
    internal static string ContestDoneKey(int day) => $"artGallery:contestDone:day{day}";
    internal static string SwayedKey(string judgeId, int day) => $"artGallery:swayed:{judgeId}:day{day}";
    internal static string CharmTriedKey(string judgeId, int day, string playerId) => $"artGallery:charmTry:{judgeId}:day{day}:{playerId}";
    internal static string IntimidateTriedKey(string artistId, int day, string playerId) => $"artGallery:intimidateTry:{artistId}:day{day}:{playerId}";
    internal static string WonByKey(string winnerId, int day) => $"artGallery:wonBy:{winnerId}:day{day}";

    /// <summary>
    /// The contest verdict, in priority order:
    /// <list type="bullet">
    /// <item>Both side judges swayed today → bribe win.</item>
    /// <item>No premade painting left on the wall → sole-entry win.</item>
    /// <item>A resolved AI verdict → win if the drawing fits the theme, otherwise a loss.</item>
    /// <item>Otherwise a raffle: one chance in (1 + premade paintings on the wall).</item>
    /// </list>
    /// Internal for testing.
    /// </summary>
    internal ContestVerdict ComputeVerdict(GridExplorationContext context)
    {
        // Both swayed keys are read for the current day only, so a sway from an earlier day does
        // not carry over.
        int day = GridRunDay.Index(context);
        // Both side judges must be swayed.
        bool bribedJudge1 = IsMarked(context, SwayedKey(SideJudge1Id, day));
        bool bribedJudge2 = IsMarked(context, SwayedKey(SideJudge2Id, day));
        if (bribedJudge1 && bribedJudge2)
        return ContestVerdict.BribeWin;

        // Stolen and withdrawn paintings leave the grid, so this counts only rivals still hanging;
        // with both gone the party wins uncontested.
        int rivals = PremadePaintingsOnWall(context);
        if (rivals == 0)
        return ContestVerdict.SoleEntryWin;

        // The AI verdict applies only once the client has resolved with a response. A pending or
        // failed request falls through to the raffle.
        if (aiClient != null && aiClient.IsResolved && aiClient.Response != null)
            return aiClient.Response.fitsTheme ? ContestVerdict.AiWin : ContestVerdict.Loss;

        // The raffle odds shrink with each rival. With two paintings hanging, the party wins when
        // the roll is below 1/3, so 0.2 wins and 0.5 loses; with one painting the threshold is
        // 0.5.
        return RaffleRoll() < 1f / (1 + rivals) ? ContestVerdict.RaffleWin : ContestVerdict.Loss;
    }

    public DynamicAIClient<ArtGalleryJudgeAIResponse> AIClient
    {
        get { return aiClient; }
    }

    /// <summary>
    /// If this is called before OnRoomEnter, the injected client is used, because OnRoomEnter
    /// creates a client only while this field is still null.
    /// </summary>
    public void InjectAIClient(DynamicAIClient<ArtGalleryJudgeAIResponse> client)
    {
        aiClient = client;
    }

    public void ConfigureRoom(RoomData roomData)
    {
        if (roomData?.grid == null)
        {
            Debug.LogWarning("[ArtGalleryRoomBehavior] RoomData has no grid; cannot build the gallery");
            return;
        }

        // Set on every call, even when the idempotence check below returns early.
        roomData.opaqueWalls = true;

        if (roomData.objects == null) roomData.objects = new List<RoomObject>();
        // Idempotent: the gallery is built only once.
        if (roomData.GetObject(MainJudgeId) != null) return;

        // Example on an 11x9 grid: midX 5, midY 4, wallY 5; wall cells x 3 to 7; paintings at x 3,
        // 5 and 7; main judge at (5,3); side judges at (2,3) and (8,3); artists at (1,4) and
        // (9,4).
        int midX = roomData.grid.width / 2;
        int midY = roomData.grid.height / 2;
        int wallY = midY + 1;

        // Wall: five cells, centred.
        roomData.grid.blocked ??= new List<int[]>();
        // The paintings sit on three of these blocked cells. Judges and artists later stand one
        // row south of a painting to face it.
        for (int x = midX - WallHalfWidth; x <= midX + WallHalfWidth; x++)
        roomData.grid.blocked.Add(new int[] { x, wallY });

        // Paintings on the wall, left to right: stock entry, the player's canvas, stock entry.
        roomData.objects.Add(StealablePainting(Painting1Id, midX - 2, wallY));
        roomData.objects.Add(Painting(PlayerPaintingId, midX, wallY));
        roomData.objects.Add(StealablePainting(Painting2Id, midX + 2, wallY));

        // Main judge, centre front.
        roomData.objects.Add(Npc(MainJudgeId, CharacterId.Wizard2, midX, midY - 1));

        // Side judges flank the main judge; the first carries the Roaring Seal prize.
        RoomObject judge1 = Npc(SideJudge1Id, CharacterId.Witch, midX - 3, midY - 1);
        // Only the first side judge gets an inventory and the seal, which is why
        // ReconcileSealState and StripSealFromJudge look only at SideJudge1Id.
        judge1.hasInventory = true;
        judge1.items = new List<ItemEntry> { new ItemEntry { itemKey = RoaringSealItemKey } };
        judge1.actions.Add(PickpocketAction());
        roomData.objects.Add(judge1);
        roomData.objects.Add(Npc(SideJudge2Id, CharacterId.Cleric, midX + 3, midY - 1));

        // Artists beside the paintings; both can be pickpocketed.
        RoomObject artist1 = Npc(Artist1Id, CharacterId.Rogue, midX - 4, midY);
        artist1.actions.Add(PickpocketAction());
        roomData.objects.Add(artist1);
        RoomObject artist2 = Npc(Artist2Id, CharacterId.CatBurglar, midX + 4, midY);
        artist2.actions.Add(PickpocketAction());
        roomData.objects.Add(artist2);

        // Arrival spawns in the centre lane, south of the judges.
        List<SpawnPoint> spawns = new List<SpawnPoint>();
        // Four columns (midX-2 to midX+1) by two rows (midY-3 and midY-2) make eight centre-group
        // spawns; on the 11x9 example that is x 3 to 6, y 1 to 2.
        for (int x = midX - 2; x < midX + 2; x++)
        for (int y = midY - 3; y <= midY - 2; y++)
        spawns.Add(new SpawnPoint { x = x, y = y, facing = "N", group = "Center" });
        Syretec.Labyrinth.HallwayCenterSpawns.Replace(roomData, spawns);

        Debug.Log("[ArtGalleryRoomBehavior] Built the art gallery into the generated room");
    }

    /// <summary>
    /// Every NPC gets talk and attack actions and faces south. Callers append the pickpocket action
    /// where they want it.
    /// </summary>
    private static RoomObject Npc(string id, CharacterId characterId, int x, int y)
    {
        return new RoomObject
        {
            id = id,
            type = "npc",
            characterId = characterId.ToString(),
            pos = new[] { x, y },
            facing = "S",
            actions = new List<RoomObjectAction>
            {
                new RoomObjectAction { id = "talk", focus = true },
                new RoomObjectAction { id = "attack" }
            }
        };
    }

    /// <summary>
    /// A bare canvas with no actions. The player's canvas stays this way; StealablePainting adds
    /// loot, an owner and a pickup check on top.
    /// </summary>
    private static RoomObject Painting(string id, int x, int y)
    {
        return new RoomObject
        {
            id = id,
            type = "furniture",
            prefab = "Shared/PaintingCanvas",
            pos = new[] { x, y },
            facing = "S",
            actions = new List<RoomObjectAction>()
        };
    }

    /// <summary>
    /// A premade painting that can be stolen with a Thievery check; it belongs to the artist who painted it.
    /// </summary>
    private static RoomObject StealablePainting(string id, int x, int y)
    {
        // The painting holds a ContestPainting item and names its artist as owner. Its manual
        // Thievery pickup is what OnSkillCheckResolved watches for failures.
        RoomObject painting = Painting(id, x, y);
        painting.items = new List<ItemEntry> { new ItemEntry { itemKey = "ContestPainting" } };
        painting.ownerId = ArtistForPainting(id);
        painting.actions.Add(new RoomObjectAction
        {
            id = "pickup",
            skillCheck = new SkillCheckData { skill = Skill.Thievery.ToString(), difficultyClass = PaintingStealDc, manual = true }
        });
        return painting;
    }

    private static RoomObjectAction PickpocketAction()
    {
        // Shared by the first side judge and both artists. It is repeatable and tracked per
        // player, but any failure reaches OnSkillCheckResolved and turns the gallery hostile.
        return new RoomObjectAction
        {
            id = "pickpocket",
            skillCheck = new SkillCheckData
            {
                skill = Skill.Thievery.ToString(),
                difficultyClass = PickpocketDc,
                manual = true,
                repeatable = true,
                // Tracked per player.
                perPlayer = true
            }
        };
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        // The handler is removed again in OnRoomExit. Each entry without a matching exit adds
        // another subscription, and every choice would then be handled once per subscription.
        if (context.DialogueManager != null)
        context.DialogueManager.ChoiceSelected += OnChoiceSelected;
        // The client is created once and reused. Prepare runs on every entry, so the system prompt
        // always names the current day's theme.
        aiClient ??= new DynamicAIClient<ArtGalleryJudgeAIResponse>(context.FunctionsCommunicator);
        // The day's theme is the AI's fit criterion.
        aiClient.Prepare(ArtGalleryJudgeAISchema.BuildJudgeSystemPrompt(Theme(context).English),
            ArtGalleryJudgeAISchema.Build());
        // Seal state is reconciled first, so a seal already missing from the judge counts as
        // claimed before any verdict can offer it.
        ReconcileSealState(context);
        RaisePaintingVisuals(context);
        HangPlaceholderArt(context);

        int day = GridRunDay.Index(context);
        // The last-call line plays at most once per day, while the contest is open and the main
        // judge is present. The mark is set before the line plays.
        if (!IsMarked(context, ContestDoneKey(day)) &&
            !IsMarked(context, LastCallKey(day)) &&
            MainJudgePresent(context))
        {
            Mark(context, LastCallKey(day));
            yield return ScriptedDialogueSequence.Play(
                new List<string> { "lions-labyrinth.artGallery.judge.lastCall" },
                context, JudgeNameKey,
                context.ObjectWorldPosition(MainJudgeId), 0f, MainJudgeId);
        }
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context)
    {
    }

    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
    {
        // Only successful interactions that open a dialogue are routed. Side-judge and artist
        // dialogues are rebuilt on each talk from the current marks.
        if (!result.Success || result.Outcome != InteractionOutcome.StartDialogue) return;

        switch (result.ObjectId)
        {
            case MainJudgeId:
                context.Game.StartCoroutine(HandleMainJudgeTalk(playerId, context));
                break;
            case SideJudge1Id:
            case SideJudge2Id:
                StartSideJudgeDialogue(result.ObjectId, playerId, context);
                break;
            case Artist1Id:
            case Artist2Id:
                StartArtistDialogue(result.ObjectId, playerId, context);
                break;
        }
    }

    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context)
    {
        // A failed painting theft or pickpocket turns the whole gallery hostile.
        bool paintingPickup = actionId == "pickup" && Array.IndexOf(PremadePaintingIds, objectId) >= 0;
        bool pickpocket = actionId == "pickpocket" && Array.IndexOf(GalleryNpcIds, objectId) >= 0;
        if (!paintingPickup && !pickpocket) return;
        // Successful thefts are left to the interaction system; only failures matter here.
        if (result.Success) return;
        // A failed painting theft first plays the judge's alarm and then provokes; a failed
        // pickpocket provokes at once.
        if (paintingPickup)
        context.Game.StartCoroutine(CaughtStealingPaintingSequence(playerId, objectId, context));
        else
        ProvokeGallery(playerId, objectId, context);
    }

    internal IEnumerator CaughtStealingPaintingSequence(string playerId, string objectId, GridExplorationContext context)
    {
        // The judge announces the violation to the whole room, then the battles begin.
        yield return ScriptedDialogueSequence.Play(
            new List<string> { "lions-labyrinth.artGallery.judge.stealAlarm" },
            context, JudgeNameKey, context.ObjectWorldPosition(MainJudgeId), 0f, MainJudgeId);
        ProvokeGallery(playerId, objectId, context);
    }

    private void ProvokeGallery(string playerId, string objectId, GridExplorationContext context)
    {
        Debug.Log($"[ArtGalleryRoomBehavior] {playerId} caught stealing {objectId} — the whole gallery turns hostile");
        // Combat starts between the offending player and each of the five gallery NPCs, including
        // the judges and an artist who was not robbed.
        foreach (string enemyObjectId in GalleryNpcIds)
        {
            if (PromoteToHostileOverride != null)
                PromoteToHostileOverride(playerId, enemyObjectId);
            else
                context.CombatCoordinator?.HandleStartCombatOutcome(playerId, enemyObjectId, "gridCombat.combatStarted");
        }
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (context?.DialogueManager != null)
        context.DialogueManager.ChoiceSelected -= OnChoiceSelected;
        // Release the textures and sprites this room built.
        DestroyOwnedDrawing();
        ctx = null;
        Debug.Log("[ArtGalleryRoomBehavior] Room exit");
    }

    private IEnumerator HandleMainJudgeTalk(string playerId, GridExplorationContext context)
    {
        // The checks run from the latest stage back (done, submitted, paid, first contact), so
        // each talk resumes wherever the day's contest stands.
        int day = GridRunDay.Index(context);

        // The contest is already over today.
        if (IsMarked(context, ContestDoneKey(day)))
        {
            yield return ScriptedDialogueSequence.Play(
                new List<string> { "lions-labyrinth.artGallery.judge.comeBackTomorrow" },
                context, JudgeNameKey, null, 0f, MainJudgeId);
            yield break;
        }

        // Submitted: straight to judging.
        if (IsMarked(context, SubmittedKey(day)))
        {
            // While judging is already running, a second talk does nothing rather than starting
            // another walk.
            if (!judgingRunning)
            yield return JudgingSequence(playerId, context);
            yield break;
        }

        // Paid (or holding a fee credit): start the submission round.
        if (IsMarked(context, FeePaidKey(day)) || IsMarked(context, FeeCreditKey))
        {
            yield return ScriptedDialogueSequence.Play(
                new List<string> { "lions-labyrinth.artGallery.judge.submitAsk" },
                context, JudgeNameKey, null, 0f, MainJudgeId);
            BeginSubmissionRound(context);
            yield break;
        }

        // First contact today: the welcome, then the offer dialogue.
        if (!IsMarked(context, WelcomedKey(day)))
        {
            Mark(context, WelcomedKey(day));
            yield return ScriptedDialogueSequence.Play(
                new List<string> { "lions-labyrinth.artGallery.judge.welcome1", "lions-labyrinth.artGallery.judge.welcome2" },
                context, JudgeNameKey, context.ObjectWorldPosition(MainJudgeId), 0f, MainJudgeId);
        }

        if (context.DialogueManager != null)
        {
            // The offer is re-registered on each talk so its line carries the current day's
            // localized theme.
            RegisterOfferDialogue(context);
            yield return context.DialogueManager.StartDialogue(OfferDialogueId, playerId, MainJudgeId);
        }
    }

    private void RegisterOfferDialogue(GridExplorationContext context)
    {
        // The pay choice carries the Entry Fee as goldCost. The payment is recorded in
        // OnChoiceSelected, and only when the selection reports GoldPaid.
        string theme = Localization.T("lions-labyrinth.artGallery.judge.theme", ("theme", LocalizedTheme(context)));
        string line = $"{theme} {Localization.T("lions-labyrinth.artGallery.judge.enterPrompt")}";
        context.DialogueManager?.RegisterRuntimeDialogue(new DialogueData
        {
            dialogueId = OfferDialogueId,
            npcId = OfferDialogueId,
            npcNameKey = JudgeNameKey,
            focused = true,
            initialNodeId = "offer",
            nodes = new List<DialogueNode>
            {
                new DialogueNode { id = "offer", line = line,
                    choices = new List<DialogueChoice>
                    {
                        new DialogueChoice { id = "pay", textKey = "lions-labyrinth.artGallery.judge.choice.pay", goldCost = EntryFee, nextNodeId = "paid" },
                        new DialogueChoice { id = "leave", textKey = "lions-labyrinth.artGallery.choice.leave" }
                    } },
                new DialogueNode { id = "paid", lineKey = "lions-labyrinth.artGallery.judge.submitAsk" }
            }
        });
    }

    /// <summary>Resolves the Entry Fee on the main judge's offer dialogue, a bribe or charm on a side-judge
    /// dialogue, and an intimidation on an artist dialogue. Internal for testing.</summary>
    internal void OnChoiceSelected(DialogueChoiceSelection sel)
    {
        GridExplorationContext context = ctx;
        if (sel == null || context == null) return;
        int day = GridRunDay.Index(context);

        // Both the day's fee mark and the day-less credit are set; PostRoundDialogue clears the
        // credit once a round ends. The round itself waits for the dialogue to close.
        if (sel.DialogueId == OfferDialogueId && sel.ChoiceId == "pay" && sel.GoldPaid)
        {
            Mark(context, FeePaidKey(day));
            Mark(context, FeeCreditKey);
            context.Game.StartCoroutine(BeginSubmissionRoundAfterDialogue(context));
            return;
        }

        string judgeId = SideJudgeDialogueOwner(sel.DialogueId);
        if (judgeId != null)
        {
            switch (sel.ChoiceId)
            {
                case "bribe":
                    // A bribe selection without confirmed payment changes nothing.
                    if (!sel.GoldPaid) break;
                    Mark(context, SwayedKey(judgeId, day));
                    break;
                case "charm":
                    // One charm attempt per player per day.
                    Mark(context, CharmTriedKey(judgeId, day, sel.PlayerId));
                    if (sel.SkillCheckResult?.Success == true)
                        Mark(context, SwayedKey(judgeId, day));
                    break;
            }
            return;
        }

        string artistId = ArtistDialogueOwner(sel.DialogueId);
        if (artistId != null && sel.ChoiceId == "intimidate")
        {
            // As with charm, the attempt is spent on selection. Only a passed Strength check
            // starts the withdrawal walk.
            Mark(context, IntimidateTriedKey(artistId, day, sel.PlayerId));
            if (sel.SkillCheckResult?.Success == true)
                context.Game.StartCoroutine(IntimidationSequence(artistId, context));
        }
    }

    private IEnumerator BeginSubmissionRoundAfterDialogue(GridExplorationContext context)
    {
        // Waits until the main judge is out of dialogue, so the round's prompt does not open over
        // the offer's closing node. With no dialogue manager it goes straight on.
        yield return new WaitUntil(() =>
            context.DialogueManager == null || !context.DialogueManager.IsNpcObjectInDialogue(MainJudgeId, null));
        BeginSubmissionRound(context);
    }

    internal void BeginSubmissionRound(GridExplorationContext context)
    {
        // The previous round's winner, URI and resolve flag are cleared first, so a retried round
        // never hangs or judges an old drawing.
        winningAnswer = null;
        winningDrawingUri = null;
        drawingResolveDone = false;

        string prompt = Localization.T("lions-labyrinth.artGallery.judge.drawPrompt", ("theme", LocalizedTheme(context)));
        context.UIManager?.ShowPrompt(Localization.T("lions-labyrinth.artGallery.judge.submitAsk"), true, null,
            ReadingPrompt.PromptHeightPolicy.Compact);

        bool started = context.Game.GridAnswerRound.StartRound(context.Game, prompt,
            answer => HandleWinnerPicked(answer, context),
            answer => context.Game.StartCoroutine(PostRoundDialogue(answer, context)),
            true, false, false);
        // A refused round changes no marks, so the fee-paid branch of HandleMainJudgeTalk retries
        // it on the next talk.
        if (!started)
            Debug.LogWarning("[ArtGalleryRoomBehavior] Could not start the drawing round; talk to the judge to retry");
    }

    private void HandleWinnerPicked(Answer answer, GridExplorationContext context)
    {
        // The winner is recorded before its drawing resolves in a separate coroutine;
        // PostRoundDialogue polls drawingResolveDone, which that coroutine sets.
        winningAnswer = answer;
        context.Game.StartCoroutine(ResolveDrawingAndJudge(answer, context));
    }

    private IEnumerator ResolveDrawingAndJudge(Answer answer, GridExplorationContext context)
    {
        yield return WinningDrawingPngResolver.Resolve(answer, context.DrawingCommunicator, uri =>
        {
            winningDrawingUri = uri;
            drawingResolveDone = true;
        }, 512, 10f);

        // With no URI the AI is never asked. ComputeVerdict then falls back to the raffle unless
        // the client already holds a resolved response.
        if (winningDrawingUri != null)
        {
            string theme = Theme(context).English;
            aiClient?.SendUserMessage($"Here is the winning drawing. Does it depict the theme \"{theme}\"?", winningDrawingUri);
        }
        else
        {
            Debug.Log("[ArtGalleryRoomBehavior] No usable drawing for the AI verdict; deterministic judging will decide");
        }
    }

    internal IEnumerator PostRoundDialogue(Answer answer, GridExplorationContext context)
    {
        int day = GridRunDay.Index(context);
        // Marking Submitted routes the next main-judge talk to JudgingSequence. Removing the
        // credit means a later contest needs a fresh fee.
        Mark(context, SubmittedKey(day));
        Unmark(context, FeeCreditKey);

        // Give the drawing a moment to resolve before hanging it.
        float waited = 0f;
        // Only answers that contain a drawing wait. Each frame adds at least 1/240 s, so even with
        // a zero deltaTime the 12 s cap ends the loop within 2880 frames.
        while (answer != null && answer.ContainsDrawing && !drawingResolveDone && waited < DrawingWaitSeconds)
        {
            waited += Mathf.Max(Time.deltaTime, 1f / 240f);
            yield return null;
        }

        DisplayWinningDrawing(context);
        string lineKey = answer == null
            ? "lions-labyrinth.artGallery.judge.noSubmission"
            : "lions-labyrinth.artGallery.judge.submitted";
        yield return ScriptedDialogueSequence.Play(new List<string> { lineKey }, context, JudgeNameKey, null, 0f, MainJudgeId);
    }

    private IEnumerator JudgingSequence(string playerId, GridExplorationContext context)
    {
        judgingRunning = true;
        int day = GridRunDay.Index(context);
        // Reconciled again here because the seal may have been stolen since the room was entered;
        // PlayVerdict's prize check reads the same key.
        ReconcileSealState(context);
        try
        {
            yield return ScriptedDialogueSequence.Play(
                new List<string> { "lions-labyrinth.artGallery.judge.startJudging" },
                context, JudgeNameKey, null, 0f, MainJudgeId);
            // The pause is set again after every scripted dialogue below, so players stay still
            // between stops; the finally block lifts it.
            PauseMovement(context, true);

            // This is the same condition as ComputeVerdict's sole-entry case, although a bribe win
            // still takes priority there.
            if (PremadePaintingsOnWall(context) == 0)
            {
                yield return ScriptedDialogueSequence.Play(
                    new List<string> { "lions-labyrinth.artGallery.judge.soleEntry" },
                    context, JudgeNameKey, null, 0f, MainJudgeId);
                PauseMovement(context, true);
            }

            GridCharacterVisual judgeVisual = null;
            context.GridManager?.CharacterVisuals?.TryGetRoomCharacterVisual(MainJudgeId, out judgeVisual);
            // Without a judge visual, the camera stays put and every WalkJudgeTo call returns at
            // once, so only the dialogue lines play.
            if (judgeVisual != null)
                context.CameraController?.SetFocusOnTransform(judgeVisual.transform, true, GridCameraController.FocusProfile.Closeup);

            // The judge walks the wall left to right, commenting on each painting still hanging.
            List<(string PaintingId, ScriptedLine Comment)> stops = new List<(string PaintingId, ScriptedLine Comment)>();
            if (IsPaintingOnWall(context, Painting1Id))
                stops.Add((Painting1Id, ScriptedLine.FromKey("lions-labyrinth.artGallery.judge.comment.painting1",
                    ("name", Localization.T(ArtistNameKey(Artist1Id))))));
            if (IsPaintingOnWall(context, Painting2Id))
                stops.Add((Painting2Id, ScriptedLine.FromKey("lions-labyrinth.artGallery.judge.comment.painting2",
                    ("name", Localization.T(ArtistNameKey(Artist2Id))))));
            stops.Add((PlayerPaintingId, ScriptedLine.FromKey("lions-labyrinth.artGallery.judge.comment.playerPainting",
                ("name", WinningArtistName(context)))));

            foreach ((string PaintingId, ScriptedLine Comment) stop in stops)
            {
                yield return WalkJudgeToPainting(judgeVisual, stop.PaintingId, context);
                yield return ScriptedDialogueSequence.Play(
                    new List<ScriptedLine> { stop.Comment }, context, JudgeNameKey, null, 0f, MainJudgeId);
                PauseMovement(context, true);
            }

            yield return PlayVerdict(playerId, context);
            yield return WalkJudgeTo(judgeVisual, context.ObjectWorldPosition(MainJudgeId));
            // The contest is marked done only after the verdict has played and the judge has
            // walked back; later talks then get the come-back-tomorrow line.
            Mark(context, ContestDoneKey(day));
        }
        finally
        {
            // Resets the running flag, camera focus and movement pause whether the try block
            // completes or exits early through an exception or disposal.
            judgingRunning = false;
            context.CameraController?.SetFocusAllPlayers();
            PauseMovement(context, false);
        }
    }

    internal IEnumerator PlayVerdictForTest(string playerId, GridExplorationContext context)
    {
        return PlayVerdict(playerId, context);
    }

    private IEnumerator PlayVerdict(string playerId, GridExplorationContext context)
    {
        int day = GridRunDay.Index(context);
        ContestVerdict verdict = ComputeVerdict(context);
        bool playersWin = verdict != ContestVerdict.Loss;
        Debug.Log($"[ArtGalleryRoomBehavior] Contest verdict: {verdict}");

        List<ScriptedLine> lines = new List<ScriptedLine> { CritiqueLine(playersWin) };
        // A rival is drawn only on a loss; on a win the party's artist is named instead.
        string rivalId = playersWin ? null : PickRivalWinner(context);
        string winnerName = playersWin ? WinningArtistName(context) : Localization.T(ArtistNameKey(rivalId));
        lines.Add(ScriptedLine.FromKey("lions-labyrinth.artGallery.judge.verdict.winner", ("name", winnerName)));

        bool grantsPrize = false;
        if (playersWin)
        {
            // The seal goes out once. With SealClaimedKey set by an earlier win or by a stolen
            // seal, the judge says they are out of prizes.
            if (IsMarked(context, SealClaimedKey))
            {
                lines.Add(ScriptedLine.FromKey("lions-labyrinth.artGallery.judge.outOfPrizes"));
            }
            else
            {
                lines.Add(ScriptedLine.FromKey("lions-labyrinth.artGallery.judge.prize"));
                grantsPrize = true;
            }
        }

        // The winner is marked before the dialogue plays, so an artist's dialogue built afterwards
        // shows the won-contest line.
        Mark(context, WonByKey(playersWin ? PlayersWinnerId : rivalId, day));
        yield return ScriptedDialogueSequence.Play(lines, context, JudgeNameKey, null, 0f, MainJudgeId);
        PauseMovement(context, true);
        // The prize is granted only after the verdict lines have played.
        if (grantsPrize)
            GrantPrize(playerId, context);
    }

    /// <summary>The AI's comment when it agrees with the verdict; otherwise a stock praise or dismissal.</summary>
    private ScriptedLine CritiqueLine(bool playersWin)
    {
        // The AI comment is used only when the AI's fit judgement agrees with the verdict. For
        // example, a bribe win where the AI found no fit falls back to the stock praise.
        string comment = aiClient != null && aiClient.IsResolved ? TruncateComment(aiClient.Response?.comment) : null;
        bool aiSaysFits = aiClient?.Response?.fitsTheme == true;
        if (!string.IsNullOrWhiteSpace(comment) && aiSaysFits == playersWin)
            return ScriptedLine.FromRaw(comment);
        return ScriptedLine.FromKey(playersWin
            ? "lions-labyrinth.artGallery.judge.critique.praise"
            : "lions-labyrinth.artGallery.judge.critique.dismissal");
    }

    /// <summary>Draws the winning artist among those whose paintings still hang.</summary>
    private string PickRivalWinner(GridExplorationContext context)
    {
        // Example: two paintings hanging and a roll of 0.7 give index (int)1.4 = 1, which is
        // Artist 2. The clamp keeps a roll of exactly 1 at index 1.
        List<string> candidates = new List<string>();
        foreach (string paintingId in PremadePaintingIds)
        {
            if (IsPaintingOnWall(context, paintingId))
                candidates.Add(ArtistForPainting(paintingId));
        }
        // The fallback covers the case where nothing hangs, which ComputeVerdict already turns
        // into a win before a rival is needed.
        if (candidates.Count == 0) return Artist1Id;
        int index = Mathf.Clamp((int)(RaffleRoll() * candidates.Count), 0, candidates.Count - 1);
        return candidates[index];
    }

    private void GrantPrize(string playerId, GridExplorationContext context)
    {
        // The claim is marked first, then the seal is added, recorded in the ledger and stripped
        // from the judge, so it cannot be granted again or looted from the first side judge
        // afterwards.
        Mark(context, SealClaimedKey);
        context.Game?.PartyInventory?.Add(RoaringSealItemKey, 1, true);
        RoaringSealLedger.RecordGranted(context);
        StripSealFromJudge(context);

        GridCharacterVisual playerVisual = null;
        context?.GridManager?.CharacterVisuals?.TryGetPlayerVisual(playerId, out playerVisual);
        // The banner is shown only when the winning player's visual is found; the item is granted
        // either way.
        if (playerVisual != null)
            Syretec.Dungeon.GridItemGetBannerService.Present(playerVisual, RoaringSealItemKey, 1);
        Debug.Log("[ArtGalleryRoomBehavior] Contest won — granted the party's Roaring Seal");
    }

    private static string SideJudgeDialogueOwner(string dialogueId)
    {
        // Maps a dialogue id back to its judge; null means the selection came from some other
        // dialogue.
        if (dialogueId == SideJudgeDialogueId(SideJudge1Id)) return SideJudge1Id;
        if (dialogueId == SideJudgeDialogueId(SideJudge2Id)) return SideJudge2Id;
        return null;
    }

    /// <summary>
    /// Shares the art_gallery_ prefix with ArtistDialogueId, but the NPC ids differ, so judge and
    /// artist dialogue ids never collide.
    /// </summary>
    internal static string SideJudgeDialogueId(string judgeId) => "art_gallery_" + judgeId;

    private void StartSideJudgeDialogue(string judgeId, string playerId, GridExplorationContext context)
    {
        if (context.DialogueManager == null) return;
        // Registering a fresh build on each talk makes the offered choices reflect today's marks
        // at that moment.
        context.DialogueManager.RegisterRuntimeDialogue(BuildSideJudgeDialogue(judgeId, playerId, context));
        context.Game.StartCoroutine(context.DialogueManager.StartDialogue(SideJudgeDialogueId(judgeId), playerId, judgeId));
    }

    /// <summary>
    /// Pure builder: the side judge may be bribed at <see cref="BribeCost"/>, or charmed — one attempt
    /// per player per day — at <see cref="CharmDc"/> Charisma. A swayed judge only comments.
    /// </summary>
    internal DialogueData BuildSideJudgeDialogue(string judgeId, string playerId, GridExplorationContext context)
    {
        int day = GridRunDay.Index(context);
        string nameKey = judgeId == SideJudge1Id
            ? "lions-labyrinth.artGallery.sideJudge1.name"
            : "lions-labyrinth.artGallery.sideJudge2.name";
        DialogueData dialogue = new DialogueData
        {
            dialogueId = SideJudgeDialogueId(judgeId),
            npcId = SideJudgeDialogueId(judgeId),
            npcNameKey = nameKey,
            focused = true,
            initialNodeId = "flavor",
            nodes = new List<DialogueNode>()
        };

        // A swayed judge gets a single node with no choices, so neither bribing nor charming can
        // be repeated that day.
        if (IsMarked(context, SwayedKey(judgeId, day)))
        {
            dialogue.nodes.Add(new DialogueNode { id = "flavor", lineKey = "lions-labyrinth.artGallery.sideJudge.alreadySwayed" });
            return dialogue;
        }

        // The bribe is offered to every player while the judge is unswayed. Charm is offered only
        // to a player who has not tried it today, and leave always comes last.
        List<DialogueChoice> choices = new List<DialogueChoice>
        {
            new DialogueChoice { id = "bribe", textKey = "lions-labyrinth.artGallery.sideJudge.choice.bribe", goldCost = BribeCost, nextNodeId = "swayed" }
        };
        if (!IsMarked(context, CharmTriedKey(judgeId, day, playerId)))
        {
            choices.Add(new DialogueChoice
            {
                id = "charm",
                textKey = "lions-labyrinth.artGallery.sideJudge.choice.charm",
                skillCheck = new SkillCheckData { skill = Skill.Charisma.ToString(), difficultyClass = CharmDc },
                successNodeId = "charmed",
                failNodeId = "rebuffed"
            });
        }
        choices.Add(new DialogueChoice { id = "leave", textKey = "lions-labyrinth.artGallery.choice.leave" });

        dialogue.nodes.Add(new DialogueNode { id = "flavor", lineKey = "lions-labyrinth.artGallery.sideJudge.flavor", choices = choices });
        dialogue.nodes.Add(new DialogueNode { id = "swayed", lineKey = "lions-labyrinth.artGallery.sideJudge.bribeAccepted" });
        dialogue.nodes.Add(new DialogueNode { id = "charmed", lineKey = "lions-labyrinth.artGallery.sideJudge.charmSuccess" });
        dialogue.nodes.Add(new DialogueNode { id = "rebuffed", lineKey = "lions-labyrinth.artGallery.sideJudge.charmFail" });
        return dialogue;
    }

    private static string ArtistDialogueOwner(string dialogueId)
    {
        if (dialogueId == ArtistDialogueId(Artist1Id)) return Artist1Id;
        if (dialogueId == ArtistDialogueId(Artist2Id)) return Artist2Id;
        return null;
    }

    internal static string ArtistDialogueId(string artistId) => "art_gallery_" + artistId;

    private void StartArtistDialogue(string artistId, string playerId, GridExplorationContext context)
    {
        if (context.DialogueManager == null) return;
        context.DialogueManager.RegisterRuntimeDialogue(BuildArtistDialogue(artistId, playerId, context));
        context.Game.StartCoroutine(context.DialogueManager.StartDialogue(ArtistDialogueId(artistId), playerId, artistId));
    }

    /// <summary>
    /// Pure builder: once the artist has won, withdrawn, or lost, they only comment. Otherwise each player
    /// gets one intimidate attempt per day (Strength vs <see cref="IntimidateDc"/>).
    /// </summary>
    internal DialogueData BuildArtistDialogue(string artistId, string playerId, GridExplorationContext context)
    {
        int day = GridRunDay.Index(context);
        DialogueData dialogue = new DialogueData
        {
            dialogueId = ArtistDialogueId(artistId),
            npcId = ArtistDialogueId(artistId),
            npcNameKey = ArtistNameKey(artistId),
            focused = true,
            initialNodeId = "flavor",
            nodes = new List<DialogueNode>()
        };

        // The closing lines are checked in priority order: won today, then painting gone, then
        // contest over. An artist whose painting was stolen before the judging hears the withdrawn
        // line even after the contest ends.
        string closingLineKey = null;
        if (IsMarked(context, WonByKey(artistId, day)))
            closingLineKey = "lions-labyrinth.artGallery.artist.wonContest";
        else if (!IsPaintingOnWall(context, PaintingForArtist(artistId)))
            closingLineKey = "lions-labyrinth.artGallery.artist.withdrawn";
        else if (IsMarked(context, ContestDoneKey(day)))
            closingLineKey = "lions-labyrinth.artGallery.artist.lostContest";

        if (closingLineKey != null)
        {
            dialogue.nodes.Add(new DialogueNode { id = "flavor", lineKey = closingLineKey });
            return dialogue;
        }

        List<DialogueChoice> choices = new List<DialogueChoice>();
        if (!IsMarked(context, IntimidateTriedKey(artistId, day, playerId)))
        {
            choices.Add(new DialogueChoice
            {
                id = "intimidate",
                textKey = "lions-labyrinth.artGallery.artist.choice.intimidate",
                skillCheck = new SkillCheckData { skill = Skill.Strength.ToString(), difficultyClass = IntimidateDc },
                successNodeId = "cowed",
                failNodeId = "defiant"
            });
        }
        // Only artist 1's leave choice leads to a second line; artist 2's carries no next node.
        string leaveNextNodeId = artistId == Artist1Id ? "excitedMore" : null;
        choices.Add(new DialogueChoice { id = "leave", textKey = "lions-labyrinth.artGallery.choice.leave", nextNodeId = leaveNextNodeId });

        dialogue.nodes.Add(new DialogueNode
        {
            id = "flavor",
            lineKey = artistId == Artist1Id
                ? "lions-labyrinth.artGallery.artist1.line1"
                : "lions-labyrinth.artGallery.artist2.line1",
            choices = choices
        });
        dialogue.nodes.Add(new DialogueNode { id = "excitedMore", lineKey = "lions-labyrinth.artGallery.artist1.line2" });
        dialogue.nodes.Add(new DialogueNode { id = "cowed", lineKey = "lions-labyrinth.artGallery.artist.cowed" });
        dialogue.nodes.Add(new DialogueNode { id = "defiant", lineKey = "lions-labyrinth.artGallery.artist.defiant" });
        return dialogue;
    }

    private IEnumerator IntimidationSequence(string artistId, GridExplorationContext context)
    {
        string paintingId = PaintingForArtist(artistId);
        // Checked again because the painting may have been stolen or taken down after the Strength
        // check started this coroutine.
        if (!IsPaintingOnWall(context, paintingId)) yield break;  // already gone

        GridCharacterVisual artistVisual = null;
        context.GridManager?.CharacterVisuals?.TryGetRoomCharacterVisual(artistId, out artistVisual);

        // The artist walks up to HIS OWN painting and takes it down.
        RoomObject painting = context.GridManager?.CurrentRoom?.GetObject(paintingId);
        // The artist stands one cell south of the painting. WalkJudgeTo works for any character
        // visual, not only the judge's.
        if (artistVisual != null && painting?.pos != null && painting.pos.Length >= 2)
        yield return WalkJudgeTo(artistVisual, context.GridToWorld(painting.pos[0], painting.pos[1] - 1));

        // The spawned visual and the communicator's object are both removed, so IsPaintingOnWall
        // reports the painting gone on the next check.
        context.GridManager?.RoomObjects?.DestroySpawnedObject(paintingId);
        context.GridCommunicator?.RemoveObject(paintingId);

        // The artist keeps the painting and walks back.
        GridLogic logic = context.GridManager?.Logic;
        // The artist takes the painting as a ContestPainting item in the live state, and the
        // update is pushed through the communicator.
        if (logic != null && logic.TryGetObject(artistId, out RoomObjectState artist) && artist != null)
        {
            artist.Items ??= new Dictionary<string, int>();
            artist.Items["ContestPainting"] = 1;
            context.GridCommunicator?.UpdateObject(artistId, RoomObjectState.ToFirebaseDict(artist));
        }

        if (artistVisual != null)
        yield return WalkJudgeTo(artistVisual, context.ObjectWorldPosition(artistId));
        Debug.Log($"[ArtGalleryRoomBehavior] {artistId} withdrew their painting from the contest");
    }

    /// <summary>Whether a painting still hangs on the gallery wall — removed ones leave the grid.</summary>
    private bool IsPaintingOnWall(GridExplorationContext context, string paintingId)
    {
        // Fallback order: the test override, then no grid manager (counted as hanging), then the
        // room data without live logic, then the live logic state.
        if (PaintingOnWallOverride != null) return PaintingOnWallOverride(paintingId);
        GridManager gm = context?.GridManager;
        if (gm == null) return true;
        GridLogic logic = gm.Logic;
        if (logic == null) return gm.CurrentRoom?.GetObject(paintingId) != null;
        return logic.TryGetObject(paintingId, out _);
    }

    /// <summary>
    /// Whether the main judge is still in the room: present in the live grid state, or still alive in the stats.
    /// </summary>
    private bool MainJudgePresent(GridExplorationContext context)
    {
        // Same fallback chain as IsPaintingOnWall. A judge missing from the live state still
        // counts as present while the stats service reports its enemy id alive.
        if (MainJudgePresentOverride != null) return MainJudgePresentOverride();
        GridManager gameManager = context?.GridManager;
        if (gameManager == null) return true;
        GridLogic logic = gameManager.Logic;
        if (logic == null) return gameManager.CurrentRoom?.GetObject(MainJudgeId) != null;
        if (logic.TryGetObject(MainJudgeId, out _)) return true;
        StatsService stats = context.Game?.Stats;
        return stats != null && stats.IsAlive(GridEnemyRoster.EnemyIdFor(MainJudgeId));
    }

    /// <summary>
    /// How many of the two premade paintings still hang on the wall.
    /// </summary>
    internal int PremadePaintingsOnWall(GridExplorationContext context)
    {
        // Returns 0, 1 or 2. ComputeVerdict, JudgingSequence and the raffle odds all build on this
        // count.
        int count = 0;
        foreach (string paintingId in PremadePaintingIds)
        if (IsPaintingOnWall(context, paintingId)) count++;
        return count;
    }

    /// <summary>
    /// Converges the party's seal state with the room: once the prize is claimed, any copy left on the
    /// judge is stripped; if the judge no longer carries the seal (stolen), the prize counts as claimed.
    /// </summary>
    private void ReconcileSealState(GridExplorationContext context)
    {
        // Once the seal is claimed, any copy left on the judge is stripped on every call.
        if (IsMarked(context, SealClaimedKey))
        {
            StripSealFromJudge(context);
            return;
        }

        GridLogic logic = context.GridManager?.Logic;
        // A missing seal is judged only from the live state; with no logic or no judge object
        // there, nothing is marked.
        if (logic != null && logic.TryGetObject(SideJudge1Id, out RoomObjectState judge) && judge != null)
        {
            if (judge.Items == null || !judge.Items.ContainsKey(RoaringSealItemKey))
            {
                Debug.Log("[ArtGalleryRoomBehavior] The judge's seal is already gone (stolen) — marking the prize claimed");
                Mark(context, SealClaimedKey);
            }
        }
    }

    /// <summary>
    /// Removes RoaringSeal from the judge's room object (live snapshot and, when attached,
    /// the Firebase object state) so a stale copy can never surface as a loot target.
    /// </summary>
    private void StripSealFromJudge(GridExplorationContext context)
    {
        // The room data and the live state are separate objects of different types, so both must
        // be cleared. The update is pushed only when the live state actually held the seal.
        RoomObject judge = context.GridManager?.CurrentRoom?.GetObject(SideJudge1Id);
        judge?.items?.RemoveAll(entry => entry?.itemKey == RoaringSealItemKey);

        GridLogic logic = context.GridManager?.Logic;
        if (logic != null && logic.TryGetObject(SideJudge1Id, out RoomObjectState state))
        {
            if (state?.Items != null && state.Items.Remove(RoaringSealItemKey))
            {
                context.GridCommunicator?.UpdateObject(SideJudge1Id, RoomObjectState.ToFirebaseDict(state));
                Debug.Log("[ArtGalleryRoomBehavior] Stripped the claimed seal from the judge's inventory");
            }
        }
    }

    /// <summary>
    /// Raises each painting's visual so it hangs on the wall face rather than on its tile.
    /// </summary>
    private void RaisePaintingVisuals(GridExplorationContext context)
    {
        // The shift is relative to the current position, not an absolute height; canvases that are
        // not spawned are skipped.
        GridRoomObjectSpawner spawner = context.GridManager?.RoomObjects;
        if (spawner == null) return;
        foreach (string paintingId in new[] { Painting1Id, Painting2Id, PlayerPaintingId })
        {
            if (!spawner.TryGetSpawnedObject(paintingId, out GameObject visual) || visual == null) continue;
            Vector3 position = visual.transform.position;
            position.y += PaintingVerticalOffset;
            visual.transform.position = position;
        }
    }

    /// <summary>
    /// Hangs generated placeholder art on each premade painting still on the wall. The seed is stable
    /// per game and day, so every player sees the same canvases.
    /// </summary>
    private void HangPlaceholderArt(GridExplorationContext context)
    {
        for (int i = 0; i < PremadePaintingIds.Length; i++)
        {
            string paintingId = PremadePaintingIds[i];
            if (!IsPaintingOnWall(context, paintingId)) continue; // stolen — no art to show

            // Example: a game-code hash of 1000 on day 2 gives seeds 1062 for painting 1 and 1063
            // for painting 2. A stolen painting skips its seed but keeps the index offset of the
            // other.
            int seed = StableStringHash.Hash(context?.Game?.GameCode) + GridRunDay.Index(context) * 31 + i;
            Texture2D art = GalleryPlaceholderArt.Generate(seed);
            HangArt(context, paintingId, OwnSprite(art));
        }
    }

    /// <summary>
    /// Hangs the winning answer's drawing on the player's canvas, when the answer contains one.
    /// </summary>
    private void DisplayWinningDrawing(GridExplorationContext context)
    {
        // Text-only answers leave the player's canvas as it is.
        if (winningAnswer == null || !winningAnswer.ContainsDrawing)
            return;
        Sprite drawing = OwnedWinningDrawing(context);
        if (drawing == null)
        {
            Debug.LogWarning("[ArtGalleryRoomBehavior] Winning drawing sprite unavailable; the canvas stays blank");
            return;
        }
        HangArt(context, PlayerPaintingId, drawing);
    }

    private void HangArt(GridExplorationContext context, string paintingId, Sprite sprite)
    {
        if (sprite == null) return;
        GridRoomObjectSpawner spawner = context.GridManager?.RoomObjects;
        if (spawner == null || !spawner.TryGetSpawnedObject(paintingId, out GameObject visual) || visual == null)
        {
            Debug.LogWarning($"[ArtGalleryRoomBehavior] No spawned '{paintingId}' to hang art on");
            return;
        }
        // A canvas prefab without the view gets one added, so the drawing always has a component
        // to land on.
        PaintingCanvasView view = visual.GetComponentInChildren<PaintingCanvasView>();
        if (view == null) view = visual.AddComponent<PaintingCanvasView>();
        view.SetDrawing(sprite);
    }

    /// <summary>
    /// The winning drawing as a sprite this behavior owns: an alpha-capable copy of the cached drawing
    /// sprite, or one decoded from the resolved PNG data URI. Registered in <see cref="ownedArt"/> for teardown.
    /// </summary>
    private Sprite OwnedWinningDrawing(GridExplorationContext context)
    {
        // Built once per room visit; DestroyOwnedDrawing resets the cache along with the sprite it
        // points to.
        if (ownedDrawingSprite != null) return ownedDrawingSprite;

        if (context.DrawingCommunicator != null &&
            context.DrawingCommunicator.TryGetDrawingSprite(winningAnswer.DrawingUrl, out Sprite cached) &&
            cached != null)
        {
            // Copying keeps the communicator's cached texture out of ownedArt, so teardown
            // destroys only this behavior's copy.
            Texture2D copy = DrawingPngEncoder.CopyWithAlpha(cached.texture);
            if (copy != null)
            {
                ownedDrawingSprite = OwnSprite(copy);
                return ownedDrawingSprite;
            }
        }

        // The fallback decodes the resolved data URI; anything that is not a PNG data URI yields
        // no sprite.
        if (string.IsNullOrEmpty(winningDrawingUri) ||
            !winningDrawingUri.StartsWith(PngDataUriPrefix, StringComparison.Ordinal))
            return null;
        try
        {
            byte[] png = Convert.FromBase64String(winningDrawingUri.Substring(PngDataUriPrefix.Length));
            // LoadImage replaces the 2x2 placeholder with the decoded image's size and pixels.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, png))
            {
                // Destroyed here because the texture is not yet in ownedArt, so teardown would
                // never free it.
                SyretecObjectUtil.DestroySafely(tex);
                return null;
            }
            ownedDrawingSprite = OwnSprite(tex);
            return ownedDrawingSprite;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[ArtGalleryRoomBehavior] Could not rebuild the drawing sprite: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Wraps caller-owned <paramref name="texture"/> in a centred sprite and records both the
    /// texture and the sprite for teardown.
    /// </summary>
    private Sprite OwnSprite(Texture2D texture)
    {
        if (texture == null) return null;
        // The pixels-per-unit equals the width, so every sprite is one world unit wide. A 512x384
        // drawing becomes 1 x 0.75 units.
        Sprite sprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            texture.width);
        ownedArt.Add(texture);
        ownedArt.Add(sprite);
        return sprite;
    }

    private void DestroyOwnedDrawing()
    {
        // Also clears the sprite cache, so the next visit rebuilds the winning drawing from
        // scratch.
        foreach (UnityEngine.Object owned in ownedArt)
        SyretecObjectUtil.DestroySafely(owned);
        ownedArt.Clear();
        ownedDrawingSprite = null;
    }

    private IEnumerator WalkJudgeToPainting(GridCharacterVisual judgeVisual, string paintingId, GridExplorationContext context)
    {
        RoomObject painting = context.GridManager?.CurrentRoom?.GetObject(paintingId);
        if (painting?.pos == null || painting.pos.Length < 2) yield break;

        // The judge stands one cell south of the painting, then turns to face the painting's own
        // cell.
        Vector3 target = context.GridToWorld(painting.pos[0], painting.pos[1] - 1);
        yield return WalkJudgeTo(judgeVisual, target);
        judgeVisual?.SetFacingDirectionTowardsTargetPosition(context.GridToWorld(painting.pos[0], painting.pos[1]));
    }

    private IEnumerator WalkJudgeTo(GridCharacterVisual judgeVisual, Vector3 targetWorld)
    {
        if (judgeVisual == null) yield break;
        float distance = Vector3.Distance(judgeVisual.transform.position, targetWorld);
        // Already within 0.05 units, so no move is issued.
        if (distance < 0.05f) yield break;

        // The duration is distance times 0.45, clamped to between 0.6 and 4 seconds. A distance of
        // 4 gives 1.8 s; a distance of 1 gives 0.45, raised to 0.6; a distance of 10 gives 4.5,
        // capped at 4.
        judgeVisual.MoveTo(targetWorld, Mathf.Clamp(distance * 0.45f, 0.6f, MaxWalkSeconds));  // measured-pace walk, not a bolt
        yield return judgeVisual.WaitUntilMoveSettles(WalkSettleGraceSeconds);
    }

    private static (string Key, string English)[] BuildThemes()
    {
        (string Key, string English)[] themes = new (string, string)[ThemeWords.Length];
        for (int i = 0; i < ThemeWords.Length; i++)
        {
            string word = ThemeWords[i];
            // Only the first letter is lowercased for the key: "Sunrise" becomes the key suffix
            // "sunrise", and the English value stays "Sunrise".
            themes[i] = ("lions-labyrinth.artGallery.themes." + char.ToLowerInvariant(word[0]) + word.Substring(1), word);
        }
        return themes;
    }

    /// <summary>The run's theme: hashed from the game code and the current day, stable across players of the same night.</summary>
    internal (string Key, string English) Theme(GridExplorationContext context)
    {
        int n = Themes.Length;
        // The double modulo keeps a negative hash in range. With n 100, hash -250 and day 3: -247
        // % 100 is -47, plus 100 is 53, and 53 % 100 is 53.
        int index = ((StableStringHash.Hash(context?.Game?.GameCode) + GridRunDay.Index(context)) % n + n) % n;
        return Themes[index];
    }

    private string LocalizedTheme(GridExplorationContext context) => Localization.T(Theme(context).Key);

    private string WinningArtistName(GridExplorationContext context)
    {
        // Falls back to the mystery-artist name when there is no winning answer or the player's
        // name is empty.
        string id = winningAnswer?.PlayerId;
        if (!string.IsNullOrEmpty(id))
        {
            string name = context?.Game?.GetPlayerName(id);
            if (!string.IsNullOrEmpty(name)) return name;
        }
        return Localization.T("lions-labyrinth.artGallery.judge.mysteryArtist");
    }

    /// <summary>Caps an AI critique at the visible length.</summary>
    internal static string TruncateComment(string comment)
    {
        // Returns null for blank input, so CritiqueLine falls back to a stock line. A
        // 150-character comment is trimmed and cut to its first 120 characters.
        if (string.IsNullOrWhiteSpace(comment)) return null;
        comment = comment.Trim();
        return comment.Length > MaxVisibleCommentCharacters
            ? comment.Substring(0, MaxVisibleCommentCharacters)
            : comment;
    }

    private void PauseMovement(GridExplorationContext context, bool paused)
    {
        // Without a player controller, pausing is a no-op.
        if (context?.PlayerController != null) context.PlayerController.MovementPaused = paused;
    }

    /// <summary>
    /// All contest state flows through these three helpers into partyMemory, keyed by the strings
    /// built above.
    /// </summary>
    private bool IsMarked(GridExplorationContext context, string key) => partyMemory.IsMarked(context, key);
    private void Mark(GridExplorationContext context, string key) => partyMemory.Mark(context, key);
    private void Unmark(GridExplorationContext context, string key) => partyMemory.Unmark(context, key);
}
