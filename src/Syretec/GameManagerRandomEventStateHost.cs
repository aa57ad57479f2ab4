using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec
{
    // Ω(single-state) the GameManager's own stage of a run, addressed
    // through IRandomEventStateHost: the party she took to the quest, her
    // seats at the table, the traitor's verdict and podium.
    public sealed class GameManagerRandomEventStateHost : IRandomEventStateHost
    {
        /// <summary>
        /// The podium wait uses a fixed 1.95 seconds; this constant is not read by the shown code.
        /// </summary>
        private const float PodiumBeatSeconds = 0.5f;

        private readonly GameManager game;

        public GameManagerRandomEventStateHost(GameManager game)
        {
            this.game = game ?? throw new ArgumentNullException(nameof(game));
        }

        public IEnumerable<Player> Party => game.players.Values;

        public IEnumerable<Player> Seats => game.SeatedPlayers.Values;

        // Seats are observed through RoomService, so relaying PlayersChanged
        // covers every seat mutation.
        public event Action SeatsChanged
        {
            add => game.RoomService.PlayersChanged += value;
            remove => game.RoomService.PlayersChanged -= value;
        }

        public PlayerInventoryService Inventories => game.PlayerInventory;

        public RoomService Room => game.RoomService;

        public int TurnsTaken => game.turnsTaken;

        public int TurnLimit => game.turnLimit;

        /// <summary>
        /// Adds to the turn count without clamping; callers bound the count first, as
        /// RandomEventStateEffects.SkippableTurns does.
        /// </summary>
        public void SkipTurns(int turns)
        {
            game.turnsTaken += turns;
            game.uiManager?.SetTurnCount(game.turnsTaken, game.turnLimit);
        }

        public QuestState QuestState => game.questState;

        public void RefreshPlayerGrid()
        {
            game.RefreshPlayerGrid();
        }

        public void PrepareLine(string line)
        {
            game.narratorManager?.PrefetchDynamicText(line, game.useAITTS);
        }

        public IEnumerator WaitForPodium()
        {
            yield return new WaitForSeconds(1.95f);
        }

        public IEnumerator SpeakLine(string line)
        {
            // Null when there is no narrator manager, so the caller yields nothing and the line is
            // skipped.
            return game.narratorManager?.SpeakDynamicText(line, game.useAITTS);
        }

        public void AddPoints(string playerId, int points)
        {
            game.AddPointsToPlayer(playerId, points);
        }

        public void ReplayPodium()
        {
            game.uiManager?.PlayerGridUI?.ReplayPlayerGrid(game.players.Values.ToList());
        }
    }
}
