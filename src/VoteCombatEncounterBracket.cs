using Syretec.VoteCombat.Host;

/// <summary>
/// Tracks whether a vote-combat encounter is open and which item host is live,
/// and gates submission intents on a bound session's resolver.
/// </summary>
public sealed class VoteCombatEncounterBracket {
    /// <summary>The live vote-combat item host, or null outside an encounter.</summary>
    public ICombatItemHost ItemHost { get; private set; }

    /// <summary>True inside an encounter's fight band.</summary>
    public bool IsOpen { get; private set; }

    public void Open(ICombatItemHost itemHost) {
        ItemHost = itemHost;
        IsOpen = true;
    }

    public void Close() {
        IsOpen = false;
        ItemHost = null;
    }

    /// <summary>
    /// Install both closures on a fresh session's resolver — one place, so
    /// every controller build wires identically.
    /// </summary>
    public void BindToSession(SubmissionResolver submissionResolver) {
        // The closure reads IsOpen on each call, so a resolver bound once follows later Open and
        // Close calls.
        submissionResolver.IsVoteCombatActive = () => IsOpen;
        submissionResolver.IntentGate = AllowsIntent;
    }

    private bool AllowsIntent(string playerId, string kind, string itemId) {
        var host = ItemHost;
        // Outside an encounter every intent passes; inside one only item use that the host accepts
        // gets through, and every other kind is refused.
        if (host == null) return true; // no live item host, gate off
        return kind == "itemUse" && host.AcceptsItemUse(playerId, itemId);
    }
}
