using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Syretec;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.Wire;
using Xunit;

namespace Tests.Jobs
{
    public class ShopAndSheetTests
    {
        // Jobs 14 + 46: in the main pack's lobby a phone picks the Tiefling and gets its sheet from the shipped catalog;
        // accepted, equipping a jerkin it owns puts it on the phone's equipment node and its Health buff on the sheet's stats.
        [Fact]
        public void TieflingGetsASheetAndAnEquippedJerkinShowsOnIt()
        {
            using var run = new ProgramRun();
            run.ToPreGameMenu("RenraVo");
            run.ToLobby();
            run.Phone("join/p1", new JObject { ["playerName"] = "Ada" });
            Assert.True(ProgramRun.Until(() => run.Db("players/p1") != null, 10));
            run.Phone("characterSelection/p1", "Tiefling");
            // Accept only once the sheet shows the catalog's base stats, so the acceptance applies
            // to the Tiefling sheet and not to a pick still in flight.
            Assert.True(ProgramRun.Until(() => run.Db("statCustomization/p1/baseStats/Wisdom")?.Value<int>() == 3, 10));
            run.Phone("statCustomization/p1", new JObject { ["accepted"] = true });
            // Health is 11 before any equipment, so the 13 checked below is the jerkin's buff
            // alone: 11 + 2 = 13.
            Assert.True(ProgramRun.Until(() => run.Db("playerGameData/p1/stats/effective/Health")?.Value<int>() == 11, 10));

            // The jerkin goes into p1's inventory first, because this job covers equipping an item
            // the player owns.
            run.Game.PlayerInventory.Add("p1", "PaddedJerkin");
            run.Phone("equipment/p1", new JObject { ["Body"] = "PaddedJerkin" });
            Assert.True(ProgramRun.Until(() => (string)run.Db("playerGameData/p1/equipment/Body") == "PaddedJerkin", 10));
            Assert.True(ProgramRun.Until(() => run.Db("playerGameData/p1/stats/effective/Health")?.Value<int>() == 13, 10));
        }

        // Job 43: the shipped deck deals the party a Flee card; voting it ends the fight in flight with the goblin alive.
        [Fact]
        public void VotingTheShippedFleeCardEndsTheVoteCombatInFlight()
        {
            // Reload so the deck dealt below is the shipped catalog.
            VoteCardCatalog.Reload();
            var stats = new StatsService();
            CombatantModel ana = Model("ana", Team.Players), goblin = Model("goblin", Team.Enemies);
            ana.Character = CharacterId.Tiefling;
            foreach (CombatantModel m in new[] { ana, goblin }) stats.RegisterEntity(m.Id, m);
            // Captured from the receiver factory, so the test can submit ballots the way a phone
            // would.
            IBallotSink sink = null;
            var deps = new VoteCombatControllerDeps(stats,
                new VoteCombatEconomyHandler(new PlayerInventoryService(), null, null, _ => null, _ => null),
                new Wire(), (s, isKnown) => { sink = s; return new VoteCombatBallotReceiver(null, s, isKnown); },
                new NullVoteCombatStage(), new NullVoteCombatHostView(), null, null, () => 0.25f, null,
                VoteCardCatalog.All, ActionCatalog.Get);
            var setup = new VoteCombatEncounterSetup("room:1",
                new[] { VoteCombatCombatant.Human(ana, "Ana", 0), new VoteCombatCombatant(goblin, CombatSide.Enemy, "Goblin") },
                null, 7, voteWindowSeconds: 60f, allVotedSeconds: 0.5f);
            var controller = new VoteCombatController(deps);

            // Last turn a ballot was sent for, so each voting turn gets at most one ballot.
            int votedTurn = 0;
            IEnumerator fight = controller.Run(setup);
            // Drives the fight like a coroutine scheduler. When a step yields an IEnumerator, that
            // enumerator runs to its end before its parent resumes.
            var stack = new Stack<IEnumerator>(new[] { fight });
            for (int frames = 0; stack.Count > 0; frames++)
            {
                // Cap on steps, so a fight that never ends fails the test instead of hanging it.
                Assert.True(frames < 20000, "the encounter did not finish");
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                if (stack.Peek().Current is IEnumerator nested) { stack.Push(nested); continue; }
                VoteCombatEngine engine = controller.Engine;
                // Acts only once per turn, and only while the engine is in the voting phase.
                if (engine?.Phase != VoteCombatPhase.Voting || engine.CurrentTurn == votedTurn) continue;
                votedTurn = engine.CurrentTurn;
                DealtCard flee = engine.Turn.Cards.FirstOrDefault(c => c.Def.Id == VoteCardID.Flee);
                // If no Flee card is dealt this turn, nothing is submitted and a later turn is
                // tried. The ballot puts weight 1 on the card and is locked.
                if (flee != null) sink.Submit("ana", new Ballot(votedTurn, new Dictionary<string, int> { [flee.CardId] = 1 }, locked: true), votedTurn);
            }

            Assert.Equal(CombatResult.Flee, controller.Outcome.Result);
            // The goblin still alive shows the fight ended by fleeing, not by a kill.
            Assert.True(goblin.hp > 0);
        }

        /// <summary>
        /// Both sides get identical stats, so the outcome does not come from a stat gap.
        /// </summary>
        private static CombatantModel Model(string id, Team team) => new CombatantModel
        {
            Id = id, Name = id, team = team, hostile = team == Team.Enemies,
            hp = 40, maxHp = 40, strength = 2, wisdom = 2, charisma = 2, baseSpeed = 2,
        };

        /// <summary>
        /// Publisher that does nothing. Each call returns a completed task, so awaiting it never
        /// blocks the fight.
        /// </summary>
        private sealed class Wire : IVoteCombatWirePublisher
        {
            public Task PublishEncounterStart(IReadOnlyList<VoterWire> voters) => Task.CompletedTask;
            public Task PublishTurnAdvance(TurnAdvanceWire advance) => Task.CompletedTask;
            public Task PublishCards(IReadOnlyList<CardWire> changed) => Task.CompletedTask;
            public Task PublishVoterSeat(VoterWire voter) => Task.CompletedTask;
            public Task PublishVoterRemoved(string playerId) => Task.CompletedTask;
            public Task PublishVoting(bool voting) => Task.CompletedTask;
            public Task Clear() => Task.CompletedTask;
        }
    }
}
