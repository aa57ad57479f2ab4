using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Syretec;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.Wire;
using Xunit;

namespace Tests.VoteCombat
{
    public class VoteCombatEncounterTests
    {
        // Two players vote the same strike card, locked in. The vote collapses, the card runs
        // through the executor, its damage effect takes the goblin's 5 hit points and the engine
        // rules a win, which the controller finalizes and publishes.
        [Fact]
        public void TwoPlayersVoteAStrikeThatKillsTheGoblinAndTheWinIsPublished()
        {
            var stats = new StatsService();
            CombatantModel ana = Model("ana", Team.Players, hp: 10);
            CombatantModel ben = Model("ben", Team.Players, hp: 10);
            // Only a player who has picked a character gets a seat.
            ana.Character = CharacterId.Ranger;
            ben.Character = CharacterId.Cleric;
            CombatantModel goblin = Model("goblin", Team.Enemies, hp: 5);
            foreach (CombatantModel m in new[] { ana, ben, goblin }) stats.RegisterEntity(m.Id, m);

            var strike = new VoteCardDefinition(
                "test_strike", CombatSide.Player, CardKind.Attack, null,
                new MagnitudeSource(MagnitudeSourceKind.Fixed, flat: 6),
                new[] { new CardEffectSpec(EventEffectKind.Damage, amount: 6, to: EffectRecipient.Target) },
                ActivationRule.One, 0, false, null, VoterRestriction.None, false, false, false,
                CardTargetRule.SingleEnemy, null, 0, null);

            var wire = new RecordingWire();
            IBallotSink sink = null;
            var deps = new VoteCombatControllerDeps(
                stats,
                new VoteCombatEconomyHandler(new PlayerInventoryService(), null, null, _ => null, _ => null),
                wire,
                (s, isKnown) => { sink = s; return new VoteCombatBallotReceiver(null, s, isKnown); },
                new NullVoteCombatStage(),
                new NullVoteCombatHostView(),
                null, null,
                () => 0.25f, null,
                new[] { strike },
                _ => null,
                deal: request => new DealResult(
                    new[] { new DealtCard("p0", strike, "ana", 0, 1, new[] { "goblin" }, null, 1) },
                    null, null, null));
            var setup = new VoteCombatEncounterSetup(
                "room:1",
                new[]
                {
                    VoteCombatCombatant.Human(ana, "Ana", 0),
                    VoteCombatCombatant.Human(ben, "Ben", 1),
                    new VoteCombatCombatant(goblin, CombatSide.Enemy, "Goblin"),
                },
                null, 7, voteWindowSeconds: 60f, allVotedSeconds: 0.5f);

            var controller = new VoteCombatController(deps);
            EncounterOutcome finalized = null;
            controller.ResultFinalized += o => finalized = o;

            int votedTurn = 0;
            Drive(controller.Run(setup), () =>
            {
                VoteCombatEngine engine = controller.Engine;
                if (engine == null || engine.Phase != VoteCombatPhase.Voting || engine.CurrentTurn == votedTurn) return;
                votedTurn = engine.CurrentTurn;
                var votes = new Dictionary<string, int> { ["p0"] = 1 };
                sink.Submit("ana", new Ballot(votedTurn, votes, locked: true), 1);
                sink.Submit("ben", new Ballot(votedTurn, votes, locked: true), 2);
            });

            Assert.Equal(1, votedTurn);
            Assert.Equal(0, goblin.hp);
            Assert.Equal(10, ana.hp);
            Assert.NotNull(finalized);
            Assert.Equal(CombatResult.Win, finalized.Result);
            Assert.Same(finalized, controller.Outcome);
            Assert.NotNull(controller.Summary);
            // The turn went out with the dealt card, and voting was switched off on the wire.
            Assert.Contains(wire.Advances, a => a.Turn == 1 && a.Cards.Count == 1 && a.Cards[0].CardId == "p0");
            Assert.Contains(false, wire.Voting);
        }

        // The lifecycle's form: the controller is built from the tableau, entered, and waited on
        // until the result has been shown. With no runner the wait plays the run itself.
        [Fact]
        public void AnEnteredEncounterRunsToTheResultDisplay()
        {
            var stats = new StatsService();
            CombatantModel ana = Model("ana", Team.Players, hp: 10);
            ana.Character = CharacterId.Ranger;
            CombatantModel goblin = Model("goblin", Team.Enemies, hp: 5);
            foreach (CombatantModel m in new[] { ana, goblin }) stats.RegisterEntity(m.Id, m);

            var strike = new VoteCardDefinition(
                "test_strike", CombatSide.Player, CardKind.Attack, null,
                new MagnitudeSource(MagnitudeSourceKind.Fixed, flat: 6),
                new[] { new CardEffectSpec(EventEffectKind.Damage, amount: 6, to: EffectRecipient.Target) },
                ActivationRule.One, 0, false, null, VoterRestriction.None, false, false, false,
                CardTargetRule.SingleEnemy, null, 0, null);
            IBallotSink sink = null;
            var deps = new VoteCombatControllerDeps(
                stats,
                new VoteCombatEconomyHandler(new PlayerInventoryService(), null, null, _ => null, _ => null),
                new RecordingWire(),
                (s, isKnown) => { sink = s; return new VoteCombatBallotReceiver(null, s, isKnown); },
                new NullVoteCombatStage(),
                new NullVoteCombatHostView(),
                null, null,
                () => 0.25f, null,
                new[] { strike },
                _ => null,
                deal: request => new DealResult(
                    new[] { new DealtCard("p0", strike, "ana", 0, 1, new[] { "goblin" }, null, 1) },
                    null, null, null));
            var tableau = new VoteCombatTableau(
                new VoteCombatTableauMember(new[] { VoteCombatCombatant.Human(ana, "Ana", 0) }, "ROOM"),
                null,
                new[] { new VoteCombatCombatant(goblin, CombatSide.Enemy, "Goblin") });

            var controller = new VoteCombatController(null, tableau, default, 16f, () => false, 60f, 0.5f, deps);
            controller.Enter();
            int votedTurn = 0;
            Drive(controller.When(VoteCombatController.PhaseInstant(VoteCombatPhase.ResultDisplay)), () =>
            {
                VoteCombatEngine engine = controller.Engine;
                if (engine == null || engine.Phase != VoteCombatPhase.Voting || engine.CurrentTurn == votedTurn) return;
                votedTurn = engine.CurrentTurn;
                sink.Submit("ana", new Ballot(votedTurn, new Dictionary<string, int> { ["p0"] = 1 }, locked: true), 1);
            });

            Assert.Equal(VoteCombatPhase.ResultDisplay, controller.Phase);
            Assert.Equal(CombatResult.Win, controller.Outcome.Result);
            Assert.Equal(0, goblin.hp);
            Assert.Same(ana, controller.Summary.Humans[0]);
        }

        // Job 43 from the program's start: a fight the party sits out. The enemy's Slash (the
        // shipped vote cards) lands on the heroes turn after turn until the party is wiped; the
        // loss takes the penalty (back to level one: the XP the opening round paid is gone) and the
        // game goes on.
        [Fact]
        public void APartyThatDoesNothingIsSlashedDownAndTheGameGoesOnAfterThePenalty()
        {
            using var run = ToQuestSelection();
            int Xp() => run.Db("playerGameData/p1/progression/personalXp")?.Value<int>() ?? 0;
            Assert.True(Xp() > 0);

            // A fight starts as the combat check (from turn 9 on) starts it. Game time runs a
            // second a frame, so the unanswered vote windows pass quickly.
            UnityEngine.Time.maximumDeltaTime = UnityEngine.Time.captureDeltaTime = 1f;
            run.Game.combatPhaseManager.EnterCombat(new CheckCombatResult
            {
                StartCombat = true,
                EnemyCombatants = new[] { new EnemyCombatant { Id = "goblin", Name = "Goblin" } },
            });
            int Hp(string id) => run.Db("playerGameData/" + id + "/stats/hp")?.Value<int>() ?? 12;
            Assert.True(Tests.ProgramRun.Until(() => Hp("p1") + Hp("p2") < 24, 60));
            Assert.True(Tests.ProgramRun.Until(() => run.State != GameState.Combat, 300));
            Assert.True(run.Logged("Combat lost"));
            Assert.True(Tests.ProgramRun.Until(() => run.State == GameState.ReadingPrompt, 60));
            Assert.Equal(0, Xp());
        }

        // Job 43, two fights in one room: each encounter is planned from its own seed (the room
        // code and the encounter's number), so the second fight does not replay the first.
        [Fact]
        public void TheSecondFightInARoomIsPlannedFromItsOwnSeed()
        {
            using var run = ToQuestSelection();

            UnityEngine.Time.maximumDeltaTime = UnityEngine.Time.captureDeltaTime = 1f;
            VoteCombatEncounterLifecycle lifecycle = run.Game.combatPhaseManager.VoteCombat;
            var check = new CheckCombatResult
            {
                StartCombat = true,
                EnemyCombatants = new[] { new EnemyCombatant { Id = "goblin", Name = "Goblin" } },
            };
            var plans = new List<EncounterPlan>();
            for (int fight = 1; fight <= 2; fight++)
            {
                run.Game.combatPhaseManager.EnterCombat(check);
                Assert.True(Tests.ProgramRun.Until(() => run.State == GameState.Combat, 60));
                Assert.True(Tests.ProgramRun.Until(() => run.State != GameState.Combat, 300));
                Assert.True(Tests.ProgramRun.Until(() => !lifecycle.IsActive, 60));
                plans.Add(lifecycle.LastPlan);
            }

            Assert.Equal(2, lifecycle.EncounterIndex);
            for (int fight = 1; fight <= 2; fight++)
            {
                EncounterPlan expected = VoteCombatEncounterPlanner.Plan(
                    new EncounterRequest(plans[fight - 1].PartySize,
                        new[] { new FlavorEnemy("goblin", "Goblin") },
                        StableHash.CombatSeed(run.Game.GameCode, fight)),
                    new CatalogEnemyArchetypes(Syretec.VoteCombat.Data.VoteCardCatalog.EnemyFamilies),
                    Syretec.VoteCombat.Data.VoteCardCatalog.BalanceTable,
                    Syretec.VoteCombat.Data.VoteCardCatalog.Tiers,
                    Syretec.VoteCombat.Data.VoteCardCatalog.EnemyFamilies,
                    null);
                Assert.Equal(
                    string.Join(",", Array.ConvertAll(System.Linq.Enumerable.ToArray(expected.Enemies), e => e.CatalogId + "/" + e.Hp + "/" + e.Purse)),
                    string.Join(",", Array.ConvertAll(System.Linq.Enumerable.ToArray(plans[fight - 1].Enemies), e => e.CatalogId + "/" + e.Hp + "/" + e.Purse)));
            }
        }

        /// <summary>The main pack from the program's start: two phones answer the first round and vote, and the quest board is up.</summary>
        private static Tests.ProgramRun ToQuestSelection()
        {
            var run = new Tests.ProgramRun();
            run.ToPreGameMenu("RenraVo");
            run.StartRoom();
            Assert.True(Tests.ProgramRun.Until(() => run.State == GameState.SubmittingAnswers, 60));
            run.Answer("p1", "The Lamplighters");
            run.Answer("p2", "The Turnip Guild");
            Assert.True(Tests.ProgramRun.Until(() => run.State == GameState.Voting, 60));
            run.Phone("vote/p1", "p2");
            run.Phone("vote/p2", "p1");
            Assert.True(Tests.ProgramRun.Until(() => run.State == GameState.QuestSelection, 60));
            return run;
        }

        private static CombatantModel Model(string id, Team team, int hp)
        {
            return new CombatantModel
            {
                Id = id, Name = id, team = team, hostile = team == Team.Enemies,
                hp = hp, maxHp = hp, strength = 2, wisdom = 2, charisma = 2, baseSpeed = 2,
            };
        }

        // Plays a coroutine as the engine would, one frame per plain yield; nested routines and
        // yield instructions that are routines themselves are stepped in place.
        private static void Drive(IEnumerator root, Action onFrame, int maxFrames = 5000)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(root);
            int frames = 0;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                onFrame();
                Assert.True(++frames < maxFrames, "the encounter did not finish");
            }
        }

        private sealed class RecordingWire : IVoteCombatWirePublisher
        {
            public readonly List<TurnAdvanceWire> Advances = new List<TurnAdvanceWire>();
            public readonly List<bool> Voting = new List<bool>();

            public Task PublishEncounterStart(IReadOnlyList<VoterWire> voters) => Task.CompletedTask;
            public Task PublishTurnAdvance(TurnAdvanceWire advance) { Advances.Add(advance); return Task.CompletedTask; }
            public Task PublishCards(IReadOnlyList<CardWire> changed) => Task.CompletedTask;
            public Task PublishVoterSeat(VoterWire voter) => Task.CompletedTask;
            public Task PublishVoterRemoved(string playerId) => Task.CompletedTask;
            public Task PublishVoting(bool voting) { Voting.Add(voting); return Task.CompletedTask; }
            public Task Clear() => Task.CompletedTask;
        }
    }
}
