using System.Collections.Generic;
using Syretec;

/// <summary>
/// Lobby readiness bookkeeping: which player holds the reviewed sheet, and which
/// seats read as ready. A sheet's readiness is about a (player, character)
/// pairing — switching a seat to another character swaps the reviewed pairing
/// and un-reads the seat until its new sheet is accepted.
/// </summary>
public sealed class LobbyReadyTracker
{
    readonly Dictionary<string, Syretec.CharacterId> sheetCharacterFor =
        new Dictionary<string, Syretec.CharacterId>();
    readonly HashSet<string> ready = new HashSet<string>();

    public bool IsReady(string playerId) => ready.Contains(playerId);

    /// <summary>Declare the character a player holds right now. Vacating
    /// forgets the reviewed pairing; a different character un-reads the seat.</summary>
    public void Hold(string playerId, Syretec.CharacterId character)
    {
        // Vacating forgets both the pairing and readiness.
        if (character == Syretec.CharacterId.None)
        {
            sheetCharacterFor.Remove(playerId);
            ready.Remove(playerId);
            return;
        }
        // The pairing is kept on a switch; ReadSheet replaces it when the new character's sheet
        // arrives.
        if (sheetCharacterFor.TryGetValue(playerId, out var reviewed) && reviewed != character)
            ready.Remove(playerId);
    }

    /// <summary>Read the sheet the player is sent. Returns true on the
    /// accepted rising edge, matching SetReady.</summary>
    public bool ReadSheet(string playerId, Syretec.CharacterId character, bool accepted)
    {
        // A new or different character overwrites the pairing and un-reads the seat before the
        // accepted flag is applied.
        if (!sheetCharacterFor.TryGetValue(playerId, out var holding) || holding != character)
        {
            sheetCharacterFor[playerId] = character;
            ready.Remove(playerId);
        }
        return SetReady(playerId, accepted);
    }

    /// <summary>Set the player's ready flag. Returns true on the accepted rising edge.</summary>
    public bool SetReady(string playerId, bool accepted)
    {
        // HashSet.Add returns false when already present, so only the first accept reports a
        // rising edge.
        if (accepted) return ready.Add(playerId);
        ready.Remove(playerId);
        return false;
    }

    /// <summary>Identity migration — the player's sheet and ready state ride
    /// over onto the surviving id instead of reading as a fresh seat.</summary>
    public void Rekey(string oldPlayerId, string newPlayerId)
    {
        // Empty ids or an unchanged id leave the tracker as is.
        if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId) || oldPlayerId == newPlayerId)
            return;
        if (sheetCharacterFor.Remove(oldPlayerId, out var character))
            sheetCharacterFor[newPlayerId] = character;
        if (ready.Remove(oldPlayerId))
            ready.Add(newPlayerId);
    }

    public void Clear()
    {
        sheetCharacterFor.Clear();
        ready.Clear();
    }
}
