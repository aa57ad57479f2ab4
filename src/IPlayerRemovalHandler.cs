using System.Collections.Generic;

/// <summary>
/// Adds to the removal patch of a departing player and runs its cleanup.
/// </summary>
public interface IPlayerRemovalHandler
{
    /// <summary>
    /// This adds entries to the caller's patch instead of writing its own, so one patch can cover
    /// the whole departure.
    /// </summary>
    void AppendRemovalPatch(string playerId, Dictionary<string, object> patch);
    void RunCleanup(string playerId);
}
