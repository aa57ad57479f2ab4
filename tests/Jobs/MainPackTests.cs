using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MelsaVik.FirebaseRest.Fakes;
using Syretec;
using Syretec.GameOver;
using UnityEngine;
using Xunit;

namespace Tests.Jobs
{
    public class MainPackTests
    {
        static Dictionary<string, object> D(params (string k, object v)[] kv) => kv.ToDictionary(p => p.k, p => p.v);

        // The game's remote narrator on its mock functions backend, with one reply queued.
        static (RemoteAIInteractor, MockFunctionsCommunicator) Narrator(string reply)
        {
            var ai = new GameObject("GameManager").AddComponent<RemoteAIInteractor>();
            var functions = new MockFunctionsCommunicator();
            ai.FunctionsCommunicator = functions;
            ai.SetUpLLM();
            ai.SetQuestContext(new NarratorQuestContext("Ada", "Troll bridge", "Cross the bridge", null, 10));
            functions.EnqueueResponse(new Dictionary<string, object>
            {
                ["response"] = new StructuredAIResponse
                {
                    responseType = "Narrative",
                    dialogueLines = new List<DialogueLine> { new DialogueLine { text = reply } },
                },
            });
            return (ai, functions);
        }

        static List<string> SentContents(MockFunctionsCommunicator functions, int call) =>
            ((List<Dictionary<string, object>>)functions.Calls[call].CallData["messages"])
                .Select(m => m["content"] as string).ToList();

        /// <summary>A room on the game's fake backend with the submission resolver wired as GameManager.ConnectRoomService wires it;
        /// posted main-thread work runs when the test pumps.</summary>
        private sealed class Room : IDisposable
        {
            private sealed class Frame : SynchronizationContext
            {
                private readonly Queue<(SendOrPostCallback, object)> posted = new Queue<(SendOrPostCallback, object)>();
                public override void Post(SendOrPostCallback d, object state) { lock (posted) posted.Enqueue((d, state)); }
                public void Run()
                {
                    List<(SendOrPostCallback, object)> batch;
                    lock (posted) { batch = posted.ToList(); posted.Clear(); }
                    foreach (var (d, st) in batch) d(st);
                }
            }

            private readonly SynchronizationContext previous = SynchronizationContext.Current;
            private readonly Frame frame = new Frame();
            public readonly FakeFirebaseBackend Backend = new FakeFirebaseBackend();
            public readonly RoomService Service;
            public readonly SubmissionResolver Resolver;

            public Room(Action<SubmissionResolver> wire = null)
            {
                SynchronizationContext.SetSynchronizationContext(frame);
                Service = new RoomService(Backend.CreateRoomCommunicator());
                Service.Connect("ROOM");
                Service.SetValue("", RoomSessionReset.Build("ROOM", 6, "pack", "host-uid", null));
                Pump();
                Resolver = new SubmissionResolver(Service);
                Resolver.Configure(new RosterDeps { PlayerRemoval = new PlayerRosterManager(Service), GameMasterSeatOpen = () => false });
                wire?.Invoke(Resolver);
                Resolver.Start();
            }

            public object Get(string rest) => Backend.Db.Get("games/ROOM/" + rest);

            public void Phone(string rest, object value)
            {
                Backend.Db.Put("games/ROOM/" + rest, value);
                Pump();
            }

            public void Pump()
            {
                for (int i = 0; i < 10; i++) { Backend.DrainNotifications(); frame.Run(); }
            }

            public void Dispose()
            {
                Resolver.Stop();
                Service.Disconnect();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // Job 34: until the party is named, the round is the naming round: its winner is neither
        // sent to the narrator nor rolled for, and becomes the party's name, trimmed and clipped
        // to 20 characters (GameManager.OnHeroNameSelected), or the default when blank.
        [Fact]
        public void NamingRoundWinnerNamesThePartyInsteadOfActing()
        {
            EngineLoop.Reset();
            try
            {
                var host = new GameObject("GameManager");
                host.SetActive(false);
                var gm = host.AddComponent<GameManager>();
                Assert.True(gm.IsHeroNamingRound);

                var winner = new Answer("ana", "  The Mighty Ducks of Doom ");
                var action = FinishedVotingPhaseManager.DetermineStandardVoteAction(winner, gm.heroNameSet, gm.turnsTaken);
                Assert.False(action.SendToLLM || action.TriggerCombatCheck || action.DiceRoll.HasValue);

                Assert.Equal("The Mighty Ducks of", PartyName.From(winner.Content, "Adventurers"));
                Assert.Equal("Adventurers", PartyName.From("   ", "Adventurers"));
            }
            finally { EngineLoop.Reset(); }
        }

        // Job 37: phones write their answers into the room; the host collects this round's answers
        // from seated players (as GameManager.HandleRoomStateChanged does), and at the ballot a
        // same-text answer folds into its twin's group while the rest join the cards.
        [Fact]
        public void PhoneAnswersOfThisRoundFromSeatedPlayersAreCollectedAndTwinsPair()
        {
            using var room = new Room();
            foreach (var (id, name) in new[] { ("ana", "Ana"), ("ben", "Ben"), ("cy", "Cy") })
                room.Phone("submissions/join/" + id, D(("playerName", name)));
            room.Phone("submissions/answers/ana", D(("content", "Bribe the troll"), ("submissionRound", 3), ("time", 1)));
            room.Phone("submissions/answers/ben", D(("content", "  bribe THE troll "), ("submissionRound", 3), ("time", 2)));
            room.Phone("submissions/answers/cy", D(("content", "Run away"), ("submissionRound", 2), ("time", 3)));
            room.Phone("submissions/answers/gone", D(("content", "Sing"), ("submissionRound", 3), ("time", 4)));

            var collected = VotingAnswerProcessor.RosteredRoundAnswers(room.Service.Answers, room.Service.Players, 3).ToList();
            Assert.Equal(new[] { "Ana", "Ben" }, collected.Select(a => a.PlayerName).OrderBy(n => n));

            var result = new VotingAnswerProcessor(null).IngestLateAnswers(
                collected, new List<Answer>(), null, new HashSet<string>(), 3);
            Assert.Equal(new[] { "ana" }, result.AnswersToAdd.Select(a => a.Id));
            Assert.True(result.PairedSubmittersChanged);
            Assert.Equal(new[] { "ana", "ben" }, result.PairedSubmitters["ana"].OrderBy(x => x));
        }

        // Job 37: in a party-leader round any member may write the party's answer (it completes
        // the party); the answer it wrote is the party's card at the ballot.
        [Fact]
        public void PartyAnswerWrittenByAMemberOtherThanTheLeaderReachesTheBallot()
        {
            EngineLoop.Reset();
            try
            {
                var host = new GameObject("GameManager");
                host.SetActive(false);
                var gm = host.AddComponent<GameManager>();
                var leaders = new PartyLeaderManager();
                typeof(GameManager).GetProperty(nameof(GameManager.PartyLeaderManager)).SetValue(gm, leaders);
                foreach (var id in new[] { "ana", "ben" }) gm.players[id] = new Player(id, id);
                gm.pairedSubmitters = leaders.BuildPartyLeaderSubmitterGroup(gm.players);
                string member = gm.players.Keys.First(id => !gm.pairedSubmitters.ContainsKey(id));
                gm.currentAnswers.Add(new Answer(member, "Bribe the troll"));

                var phase = new SubmittingAnswersPhaseManager(gm, null, null, null);
                typeof(SubmittingAnswersPhaseManager).GetMethod("HandleMergingDuplicateAnswers",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(phase, null);

                Assert.Equal(member, Assert.Single(gm.currentAnswers).PlayerId);
            }
            finally { EngineLoop.Reset(); }
        }

        // Job 38: phones vote on the cards; the host records each vote on the player, and the
        // tally (FinishedVotingPhaseManager -> GameManager.TallyVotesPhase) counts them per card,
        // drops unbacked cards to zero and picks the most-voted card as the winner.
        [Fact]
        public void PhoneVotesAreTalliedAndTheTopCardWins()
        {
            EngineLoop.Reset();
            try
            {
                using var room = new Room();
                foreach (var id in new[] { "ana", "ben", "cy", "dee" })
                    room.Phone("submissions/join/" + id, D(("playerName", id)));
                room.Phone("submissions/vote/ana", "ben");
                room.Phone("submissions/vote/ben", "cy");
                room.Phone("submissions/vote/cy", D(("answerId", "ben")));
                Assert.Equal("ben", room.Service.Players["ana"].Vote);
                Assert.True(room.Service.Players["cy"].HasVoted);

                var host = new GameObject("GameManager");
                host.SetActive(false); // the tally needs no scene services
                var gm = host.AddComponent<GameManager>();
                foreach (var kv in PlayerRosterManager.PartyOf(room.Service.Players)) gm.players[kv.Key] = kv.Value;
                gm.currentAnswers.Add(new Answer("ben", "Bribe the troll") { Votes = 9 });
                gm.currentAnswers.Add(new Answer("cy", "Run away"));
                gm.currentAnswers.Add(new Answer("ana", "Sing") { Votes = 4 });

                IEnumerator tally = gm.TallyVotesPhase();
                for (int i = 0; i < 10 && tally.MoveNext(); i++) { }

                Assert.Equal(new[] { 2, 1, 0 }, gm.currentAnswers.Select(a => a.Votes));
                Assert.Equal("ben", gm.GetTopVotedAnswer().Id);
                Assert.False(gm.AllPlayersVoted());
            }
            finally { EngineLoop.Reset(); }
        }

        // Job 40: the revealed winner rolls a die only once the party is named and it is no
        // drawing; the settle sting is success from 10 up against the flat DC, none on a natural
        // 1 or 20 or on grid rounds.
        [Fact]
        public void WinnerRollsAgainstFlatDcTenWithNoStingOnCriticalsOrGridRounds()
        {
            var text = new Answer("ana", "Bribe the troll");
            Assert.True(WinningAnswerRoll.Rolls(text, heroNameSet: true));
            Assert.False(WinningAnswerRoll.Rolls(text, heroNameSet: false));
            Assert.False(WinningAnswerRoll.Rolls(new Answer("ben", "") { ContainsDrawing = true }, true));

            Assert.Equal(true, WinningAnswerRoll.SettleSting(10, gridRound: false));
            Assert.Equal(false, WinningAnswerRoll.SettleSting(9, gridRound: false));
            Assert.Null(WinningAnswerRoll.SettleSting(20, gridRound: false));
            Assert.Null(WinningAnswerRoll.SettleSting(1, gridRound: false));
            Assert.Null(WinningAnswerRoll.SettleSting(15, gridRound: true));
        }

        // Job 40: the winner's phone is armed to roll one D20 for the answer's outcome, and its
        // flick, written back to the room, is what the host throws the die with.
        [Fact]
        public void WinnersPhoneIsArmedToRollAndItsFlickReachesTheHost()
        {
            using var room = new Room();
            room.Phone("submissions/join/ana", D(("playerName", "Ana")));
            room.Phone("submissions/join/ben", D(("playerName", "Ben")));
            IDiceRollCommunicator dice = room.Service.GenerateDiceRollCommunicator();

            dice.PublishRollerSetup(DiceRollManager.UniformRollSpecs(new[] { "ana" }, DiceType.D20, 1),
                true, WinningAnswerRoll.RollerContext(gridRound: false));
            room.Pump();

            var roller = (Dictionary<string, object>)room.Get("shared/diceRollers/players/ana");
            Assert.Equal(WinningAnswerRoll.OutcomeContext, roller["context"]);
            Assert.Equal(1, Convert.ToInt32(((Dictionary<string, object>)roller["dice"])["D20"]));
            Assert.Null(room.Get("shared/diceRollers/players/ben"));
            Assert.False(dice.TryGetPlayerRollSubmission("ana", out _, out _, out _, out _));

            room.Phone("submissions/rolls/ana", D(("submitted", true), ("velocityX", 0.5), ("velocityY", 2.0),
                ("velocityZ", 1.0), ("xOffsetNormalized", 0.25)));

            Assert.True(dice.TryGetPlayerRollSubmission("ana", out float vx, out float vy, out float vz, out float x));
            Assert.Equal((0.5f, 2f, 1f, 0.25f), (vx, vy, vz, x));
            Assert.False(dice.TryGetPlayerRollSubmission("ben", out _, out _, out _, out _));
        }

        // Job 41: a party skill check passes when half the players (rounded up) beat the DC; a
        // natural 20 counts twice, the shown roll is the best pass or the worst fail, and that
        // roll is what the narrator is told.
        [Fact]
        public void SkillCheckNeedsHalfThePartyAndANaturalTwentyCountsTwice()
        {
            var check = new SkillCheck { skill = "Stealth", difficultyClass = 15 };
            SkillCheckAttemptResult R(int v) => new SkillCheckAttemptResult(v, SkillGameSpecialEffect.Normal);

            var oneBeat = new[] { R(16), R(3), R(9), R(12) };
            Assert.False(SkillCheckOutcomePipeline.CalculateOverallSuccess(oneBeat, 4, check));
            Assert.Equal(3, SkillCheckOutcomePipeline.GetRepresentativeRoll(oneBeat, 4, check));

            var natural = new[] { R(20), R(3), R(9), R(12) };
            Assert.True(SkillCheckOutcomePipeline.CalculateOverallSuccess(natural, 4, check));
            Assert.Equal(20, SkillCheckOutcomePipeline.GetRepresentativeRoll(natural, 4, check));

            // The party's roll goes to the narrator as the settled outcome (SkillCheckPhaseManager.ResolveSkillCheckAsync).
            EngineLoop.Reset();
            try
            {
                var (ai, functions) = Narrator("You slip past the guards.");
                Assert.True(ai.ResolveSkillCheck(20, check).Wait(TimeSpan.FromSeconds(5)));
                Assert.Contains("[Skill Check Result: Stealth DC 15, Rolled 20 - Critical Success]", SentContents(functions, 0));
                Assert.Equal("You slip past the guards.", ai.currentMessage?.narrative);
            }
            finally { EngineLoop.Reset(); }
        }

        // Job 48: a phone declares its account loadout; the host keeps only a real dice style and
        // real account items, and shows the dice style on the player's seat.
        [Fact]
        public void AccountLoadoutKeepsOnlyCatalogDiceStylesAndAccountItems()
        {
            var loadouts = new AccountLoadouts();
            using var room = new Room(r => r.Configure(new AccountLoadoutDeps { Loadouts = loadouts }));
            room.Phone("submissions/join/ana", D(("playerName", "Ana")));
            room.Phone("submissions/join/ben", D(("playerName", "Ben")));

            room.Phone("submissions/accountLoadout/ana", D(("diceStyle", "GoldDice"),
                ("accountItems", new List<object> { "LuckyCharm", "HealthPotion", "Nope" })));
            room.Phone("submissions/accountLoadout/ben", D(("diceStyle", "HealthPotion")));

            Assert.Equal("GoldDice", room.Get("players/ana/diceStyle"));
            Assert.Equal(new[] { "LuckyCharm" }, loadouts.Of("ana").AccountItems);
            Assert.Null(room.Get("players/ben/diceStyle"));
            Assert.Null(loadouts.Of("ben").DiceStyle);
        }

        // Job 49: the end screen's verdict follows the quest state and names the top scorer; a
        // shared top score is a tie with no winner.
        [Fact]
        public void GameOverVerdictNamesTheTopScorerOrATie()
        {
            var ana = new Player("ana", "Ana") { Score = 7 };
            var ben = new Player("ben", "Ben") { Score = 4 };

            GameOverResult won = GameOverResult.From(QuestState.Success, new[] { ana, ben, null });
            Assert.Equal(GameOverResult.QuestCompleteKey, won.VerdictKey);
            Assert.Same(ana, won.Winner);
            Assert.False(won.Tie);

            ben.Score = 7;
            GameOverResult tied = GameOverResult.From(QuestState.Failed, new[] { ana, ben });
            Assert.Equal(GameOverResult.QuestFailedKey, tied.VerdictKey);
            Assert.Null(tied.Winner);
            Assert.True(tied.Tie);
            Assert.Equal(GameOverResult.TheEndKey, GameOverResult.From(QuestState.TimedOut, null).VerdictKey);
        }

        // Job 51: a won quest is written to SaveData.json under the persistent data folder; the
        // same quest again keeps its first completion time.
        [Fact]
        public void CompletedQuestIsWrittenToSaveDataAndKeepsItsFirstTime()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jobsF-save-" + Guid.NewGuid().ToString("N"));
            string old = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
            // The engine's start resets the game's statics (the cached storage root among them).
            EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.SubsystemRegistration, typeof(SaveSystemManager).Assembly);
            try
            {
                SaveSystemManager save = SaveSystemManager.Instance;
                save.LoadData();
                save.AddCompletedQuestEntryAndSave("goblin-bridge");
                string path = save.GetFinalFullFilePathIncludingExtension();
                Assert.StartsWith(dir, path);
                string first = File.ReadAllText(path);
                Assert.Contains("goblin-bridge", first);

                save.AddCompletedQuestEntryAndSave("goblin-bridge");
                Assert.Equal(first, File.ReadAllText(path));

                SaveSystemManager.ResetInstance();
                SaveSystemManager.Instance.LoadData();
                Assert.Contains("goblin-bridge", SaveSystemManager.Instance.TryGettingCompletedQuestDictionary().Keys);
            }
            finally
            {
                SaveSystemManager.ResetInstance();
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", old);
                EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.SubsystemRegistration, typeof(SaveSystemManager).Assembly);
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        // Job 39: the tallied winner goes to the narrator as the party's turn, with its die roll
        // beside it, and the narrator's reply becomes the next prompt; before the party is named
        // nothing is sent.
        [Fact]
        public void WinningAnswerIsSentToTheNarratorWithItsRollAndTheReplyInstalled()
        {
            EngineLoop.Reset();
            try
            {
                var winner = new Answer("ana", "Bribe the troll") { DiceRoll = 14 };
                Assert.False(FinishedVotingPhaseManager.DetermineStandardVoteAction(winner, heroNameSet: false, turnsTaken: 3).SendToLLM);
                var action = FinishedVotingPhaseManager.DetermineStandardVoteAction(winner, heroNameSet: true, turnsTaken: 3);
                Assert.True(action.SendToLLM && action.TriggerCombatCheck);

                var (ai, functions) = Narrator("The troll pockets the gold.");

                ai.SendMessageToLLM(action.MessageContent, AIRole.User, action.DiceRoll);

                var contents = SentContents(functions, 0);
                Assert.Equal("Dice Roll: 14", contents[contents.Count - 1]);
                Assert.Equal("Bribe the troll", contents[contents.Count - 2]);
                Assert.Equal("The troll pockets the gold.", ai.currentMessage?.narrative);
            }
            finally { EngineLoop.Reset(); }
        }

        // Job 42: the choice the party voted for is sent to the narrator as the party's action;
        // an index outside the offered choices sends nothing.
        [Fact]
        public void VotedChoiceIsSentToTheNarrator()
        {
            EngineLoop.Reset();
            try
            {
                var (ai, functions) = Narrator("The guard draws his sword.");
                ai.SetCurrentMessage(new ChoiceMessage("A guard blocks the gate.", new List<ChoiceOption>
                {
                    new ChoiceOption { text = "Sneak past" },
                    new ChoiceOption { text = "Fight the guard" },
                }), false);

                ai.HandleChoiceSelected(2);
                Assert.Equal(0, functions.CallCount);

                ai.HandleChoiceSelected(1);
                Assert.Equal("I choose to: Fight the guard", SentContents(functions, 0).Last());
                Assert.Equal("The guard draws his sword.", ai.currentMessage?.narrative);
            }
            finally { EngineLoop.Reset(); }
        }

        // Job 44: a random event arms only with the setting on, from its trigger turn while a
        // turn still follows, and once a game; the armed roll holds back the quest's end.
        [Fact]
        public void RandomEventArmsOnceInItsTurnWindowAndHoldsTheQuestEnd()
        {
            bool Gate(bool on, int turn, bool fired) =>
                RandomEventCoordinator.ShouldArm(on, sendsToNarrator: true, dlcPack: false, guidedSetupActive: false,
                    turnsTaken: turn, triggerTurn: 3, turnLimit: 10, alreadyFired: fired);
            Assert.False(Gate(false, 5, false));
            Assert.False(Gate(true, 2, false));
            Assert.False(Gate(true, 9, false));
            Assert.True(Gate(true, 8, false));

            RandomEventCatalog.ResetForTest();
            Assert.Equal(new[] { "storm" }, RandomEventCatalog.GetBoard(ContentRating.FamilyFriendly));

            var events = new RandomEventCoordinator();
            Assert.False(events.ShouldSuppressQuestEnd);
            Assert.True(RandomEventCatalog.TryCreateRoll(ContentRating.FamilyFriendly, 1, new[] { new Player("ana", "Ana") }, out RandomEventRoll roll));
            events.Arm(roll);
            Assert.True(events.ShouldSuppressQuestEnd);
            Assert.Contains("A storm rolls in.", events.BuildFollowUpDirective());
            Assert.False(Gate(true, 8, events.HasFiredThisGame));
        }

        // Job 47: a phone sends an itemUse intent for a Lucky Dice it owns; the host applies it,
        // spends one from the inventory it publishes, and answers the phone. Without the item the
        // intent is refused and nothing is spent.
        [Fact]
        public void ItemUseIntentSpendsAnOwnedItemAndIsRefusedWithoutOne()
        {
            var inventory = new PlayerInventoryService();
            var resolver = new ItemUseResolver(inventory, null, (p, i, n) => true);
            using var room = new Room(r => r.Configure(new EconomyDeps
            {
                ItemUseCanApply = resolver.CanUse,
                ItemUseEffectApplier = (p, i, t, toss) => resolver.ApplyEffects(p, i, t, toss),
                SyncSpentItem = (p, i) => inventory.Remove(p, i, 1, false),
                ItemLookup = ItemCatalog.Get,
                PlayerInventoryCounts = inventory.GetCount,
            }));
            room.Phone("submissions/join/ana", D(("playerName", "Ana")));
            room.Phone("submissions/join/ben", D(("playerName", "Ben")));
            inventory.Add("ana", "LuckyDice", 2);

            room.Phone("submissions/intents/ana/push1", D(("kind", "itemUse"), ("data", D(("itemId", "LuckyDice")))));
            room.Phone("submissions/intents/ben/push2", D(("kind", "itemUse"), ("data", D(("itemId", "LuckyDice")))));

            Assert.Equal(true, ((Dictionary<string, object>)room.Get("intentResults/ana/push1"))["ok"]);
            Assert.Equal(1, Convert.ToInt32(room.Get("playerInventories/ana/LuckyDice")));
            Assert.Equal(1, inventory.GetCount("ana", "LuckyDice"));
            Assert.Null(room.Get("submissions/intents/ana/push1"));
            Assert.Equal(false, ((Dictionary<string, object>)room.Get("intentResults/ben/push2"))["ok"]);
            Assert.Null(room.Get("playerInventories/ben"));
        }

        // Job 46: votes on a hero's answer pay personal XP once a round; crossing a threshold
        // levels the hero up (held back while a fight is on), and the new level and budgets are
        // written where the phone reads its progression.
        [Fact]
        public void AnswerVotesLevelTheHeroUpAfterCombatAndThePhoneSeesTheNewBudget()
        {
            ProgressionConfig.Reload();
            using var room = new Room();
            var stats = new StatsService();
            stats.RegisterEntity("ana", new Player("ana", "Ana") { Character = CharacterId.Ranger });
            var progression = new PartyProgression(stats, () => new[] { ("ana", "Ranger") });
            var publisher = new Syretec.VoteCombat.Host.QuestProgressionPublisher(room.Service);
            progression.ConfigureQuestPublisher(publisher.PublishPlayer, publisher.PublishShared);
            bool inCombat = true;
            progression.ConfigureQuestSession(() => inCombat);
            var levelUps = new List<(string, int)>();
            progression.OnCharacterLeveledUp += (c, l) => levelUps.Add((c, l));

            var answerXp = new QuestAnswerXp();
            answerXp.BeginRound();
            answerXp.PayReveal(progression, new[] { "ana" }, paidVotes: 3, isGridRunActive: false);
            answerXp.PayReveal(progression, new[] { "ana" }, paidVotes: 3, isGridRunActive: false);
            Assert.Equal(30, progression.PersonalXpFor("Ranger"));
            Assert.Empty(levelUps);

            inCombat = false;
            progression.ProcessPendingLevelUps();
            room.Pump();

            Assert.Equal(new[] { ("Ranger", 2) }, levelUps);
            var node = (Dictionary<string, object>)room.Get("playerGameData/ana/progression");
            Assert.Equal(2, Convert.ToInt32(node["level"]));
            Assert.Equal(7, Convert.ToInt32(node["statBudget"]));
            Assert.Equal(100, Convert.ToInt32(node["nextLevelXp"]));
        }
    }
}
