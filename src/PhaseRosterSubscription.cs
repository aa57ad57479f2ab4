/*
 * Attaches the optional join and leave handlers to the roster's events and later detaches them. A
 * subscribed flag makes repeated Subscribe calls add each handler only once, and makes Unsubscribe
 * remove only what was added.
 */
using System;

/// <summary>
/// Idempotent roster join/leave wiring for phases. <c>Unsubscribe</c> is a no-op if
/// the matching Subscribe was skipped or already torn down.
/// </summary>
public class PhaseRosterSubscription
{
    private readonly PlayerRosterManager roster;
    private readonly Action<Player> onPlayerJoined;
    private readonly Action<Player> onPlayerLeft;
    private bool subscribed;

    public PhaseRosterSubscription(
        PlayerRosterManager roster,
        Action<Player> onPlayerJoined = null,
        Action<Player> onPlayerLeft = null)
    {
        this.roster = roster;
        this.onPlayerJoined = onPlayerJoined;
        this.onPlayerLeft = onPlayerLeft;
    }

    public bool IsSubscribed => subscribed;

    public void Subscribe()
    {
        // With a null roster the flag stays false, so a later Unsubscribe also returns early.
        if (subscribed || roster == null) return;
        if (onPlayerJoined != null) roster.OnPlayerJoined += onPlayerJoined;
        if (onPlayerLeft != null) roster.OnPlayerLeft += onPlayerLeft;
        subscribed = true;
    }

    public void Unsubscribe()
    {
        if (!subscribed || roster == null) return;
        if (onPlayerJoined != null) roster.OnPlayerJoined -= onPlayerJoined;
        if (onPlayerLeft != null) roster.OnPlayerLeft -= onPlayerLeft;
        subscribed = false;
    }
}
