using System;

/// <summary>
/// Memory markers for the library's books.
///
/// Marker set:
///   library:owner:{itemId}:{pid}              — the single claim on this copy
///   library:destroyed:{itemId}                — the copy was destroyed
///   library:reward:{itemId}                   — the reward was paid
///   library:placedBy:{itemId}:{pid}           — who parked the copy
/// Keys keep the itemId first so each Forget(prefix) sweep can't touch a sibling
/// item's markers.
/// </summary>
public static class LibraryBookState
{
    /// <summary>
    /// The trailing colons keep an item id from matching a longer one that starts with it.
    /// </summary>
    private static string OwnerPrefix(string itemId) => "library:owner:" + itemId + ":";
    private static string PlacerPrefix(string itemId) => "library:placedBy:" + itemId + ":";
    private static string DestroyedKey(string itemId) => "library:destroyed:" + itemId;
    private static string RewardKey(string itemId) => "library:reward:" + itemId;

    /// <summary>Who owns this copy, or null if unset.</summary>
    public static string GetOwner(GridSkillCheckMemory memory, string itemId)
        => FindSuffix(memory, OwnerPrefix(itemId));

    /// <summary>Sets the claim if unset (no-op when already set).</summary>
    public static void MarkOwner(GridSkillCheckMemory memory, string itemId, string playerId)
    {
        // First claim wins; later calls never overwrite it, and nothing here clears an owner.
        if (memory == null || GetOwner(memory, itemId) != null) return;
        memory.MarkResolved(OwnerPrefix(itemId) + playerId);
    }

    /// <summary>True once this copy has been destroyed.</summary>
    public static bool IsDestroyed(GridSkillCheckMemory memory, string itemId)
        => memory != null && memory.HasResolved(DestroyedKey(itemId));

    public static void MarkDestroyed(GridSkillCheckMemory memory, string itemId)
        => memory?.MarkResolved(DestroyedKey(itemId));

    /// <summary>True once this item's reward was paid.</summary>
    public static bool IsRewardClaimed(GridSkillCheckMemory memory, string itemId)
        => memory != null && memory.HasResolved(RewardKey(itemId));

    public static void MarkRewardClaimed(GridSkillCheckMemory memory, string itemId)
        => memory?.MarkResolved(RewardKey(itemId));

    /// <summary>Who parked it, or null if nobody.</summary>
    public static string GetPlacer(GridSkillCheckMemory memory, string itemId)
        => FindSuffix(memory, PlacerPrefix(itemId));

    /// <summary>Credits this player's parking of the book. One holder at a time: an
    /// earlier credit is cleared first.</summary>
    public static void SetPlacer(GridSkillCheckMemory memory, string itemId, string playerId)
    {
        if (memory == null) return;
        // Clearing first keeps at most one placedBy key per item, so GetPlacer can return the
        // first match.
        ClearPlacer(memory, itemId);
        memory.MarkResolved(PlacerPrefix(itemId) + playerId);
    }

    /// <summary>Clears the credit — any player's (one holder at a time).</summary>
    public static void ClearPlacer(GridSkillCheckMemory memory, string itemId)
    {
        string prefix = PlacerPrefix(itemId);
        // Unlike FindSuffix's callers, this sweep assumes no null keys in memory.
        memory?.Forget(key => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    private static string FindSuffix(GridSkillCheckMemory memory, string prefix)
    {
        if (memory == null) return null;
        foreach (string key in memory.Snapshot())
            if (key.StartsWith(prefix, StringComparison.Ordinal)) return key.Substring(prefix.Length);
        return null;
    }
}
