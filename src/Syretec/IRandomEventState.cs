/*
 * Splits what the random event needs into three interfaces. One is the host's World Map state and
 * narration. Another is a participant notified on activation, on a round winner, on a player id
 * change and on reset. The third is an overlay that shows an effect and clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>The random event resolver's access to World Map state.</summary>
    public interface IRandomEventStateHost
    {
        IEnumerable<Player> Party { get; }
        IEnumerable<Player> Seats { get; }
        event Action SeatsChanged;
        PlayerInventoryService Inventories { get; }
        RoomService Room { get; }
        int TurnsTaken { get; }
        int TurnLimit { get; }
        void SkipTurns(int turns);
        QuestState QuestState { get; }
        void RefreshPlayerGrid();
        void PrepareLine(string line);
        IEnumerator WaitForPodium();
        IEnumerator SpeakLine(string line);
        void AddPoints(string playerId, int points);
        void ReplayPodium();
    }

    public interface IRandomEventRunParticipant
    {
        void Activate(RandomEventRoll roll);
        void CompleteStandardRound(Answer winner);
        /// <summary>
        /// Takes both the old and new player id, so a participant can rekey its own records.
        /// </summary>
        void Rekey(string oldPlayerId, string newPlayerId);
        void Reset();
    }

    public interface ISceneOverlay
    {
        IEnumerator Show(RandomEventEffect effect);
        void Clear();
    }
}
