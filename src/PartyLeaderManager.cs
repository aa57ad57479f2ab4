using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Handles the "Party Leader" round: a periodic round in which a single randomly chosen player is
/// designated the party leader and submits a move on behalf of the whole group.
/// </summary>
public class PartyLeaderManager
{
    public IReadOnlyList<string> PreviousPartyLeaders => previousPartyLeaders;

    public bool ShouldEnablePartyLeaderRound(int playerCount, int turnsTaken, int turnLimit)
    {
        if (!Syretec.LocalExperimentSettings.Get_enablePartyLeaderRounds())
            return false;

        // Example with frequency 3 and a 10-turn limit: rounds fire at turns 4 and 7, never on
        // turn 1, turn 9 or later.
        return GameSettings.EnablePartyLeaderRounds &&
               partyLeaderRoundFrequency > 0 &&
               playerCount > 1 &&
               turnsTaken > 1 &&
               turnsTaken < turnLimit - 1 &&
               (turnsTaken - 1) % partyLeaderRoundFrequency == 0;
    }

    /// <summary>
    /// Designates one random player who has not led yet as the party leader for this turn and returns
    /// the single leader-keyed group <c>{ leaderId, allPlayerIds }</c>. Once every player has led, the
    /// history starts over.
    /// </summary>
    public Dictionary<string, string[]> BuildPartyLeaderSubmitterGroup(Dictionary<string, Player> currentPlayers)
    {
        Dictionary<string, string[]> pairedSubmitters = new Dictionary<string, string[]>();

        if (currentPlayers == null || currentPlayers.Count < 2)
            return pairedSubmitters;

        List<string> orderedPlayerIds = currentPlayers.Keys.ToList();

        // Players who have left are dropped from the history so they cannot block the reset below.
        previousPartyLeaders.RemoveAll(id => !currentPlayers.ContainsKey(id));

        bool everyPlayerHasLed = orderedPlayerIds.All(id => previousPartyLeaders.Contains(id));
        if (everyPlayerHasLed)
            previousPartyLeaders.Clear();

        List<string> eligiblePlayerIds = orderedPlayerIds
            .Where(id => !previousPartyLeaders.Contains(id))
            .ToList();

        // Kept as a guard; after the reset above there is at least one eligible player.
        if (eligiblePlayerIds.Count == 0)
            eligiblePlayerIds = orderedPlayerIds;

        int leaderIndex = UnityEngine.Random.Range(0, eligiblePlayerIds.Count);
        string leaderId = eligiblePlayerIds[leaderIndex];

        if (!previousPartyLeaders.Contains(leaderId))
            previousPartyLeaders.Add(leaderId);

        // The leader is included in its own member list, and the ids follow the dictionary's key
        // order.
        pairedSubmitters[leaderId] = orderedPlayerIds.ToArray();
        return pairedSubmitters;
    }

    public string FindLeaderId(Dictionary<string, string[]> pairedSubmitters, string playerId)
    {
        return LeaderOf(pairedSubmitters, playerId);
    }

    public static string[] MembersOf(IReadOnlyDictionary<string, string[]> pairedSubmitters, string playerId)
    {
        string leaderId = LeaderOf(pairedSubmitters, playerId);
        if (leaderId == null || pairedSubmitters == null
            || !pairedSubmitters.TryGetValue(leaderId, out string[] members)
            || members == null || members.Length == 0)
        {
            // A player in no group submits alone.
            return new[] { playerId };
        }

        return members;
    }

    public static string LeaderOf(IReadOnlyDictionary<string, string[]> pairedSubmitters, string playerId)
    {
        if (string.IsNullOrEmpty(playerId))
            return playerId;

        if (pairedSubmitters == null || pairedSubmitters.Count == 0)
            return playerId;

        // A leader key is matched before membership, so the leader maps to itself.
        if (pairedSubmitters.ContainsKey(playerId))
            return playerId;

        foreach (var kvp in pairedSubmitters)
        {
            string[] members = kvp.Value;
            if (members != null && System.Array.IndexOf(members, playerId) >= 0)
                return kvp.Key;
        }

        // Unknown players count as their own leader.
        return playerId;
    }

    public void ResetLeaderHistory()
    {
        previousPartyLeaders.Clear();
    }

    /// <summary>
    /// Keeps the cross-round leader history consistent when a player's id is replaced.
    /// </summary>
    public void RekeyPlayer(string oldPlayerId, string newPlayerId)
    {
        if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId))
            return;

        int leaderIndex = previousPartyLeaders.IndexOf(oldPlayerId);
        // Only the first occurrence is replaced; the history holds each id at most once.
        if (leaderIndex >= 0)
            previousPartyLeaders[leaderIndex] = newPlayerId;
    }

    private int partyLeaderRoundFrequency = 3;
    private readonly List<string> previousPartyLeaders = new List<string>();
}
