using System.Collections.Generic;

/// <summary>
/// Party memory for room-authored marks: backed by the game's skill-check memory, falling back
/// to an in-memory set when no game context is available.
/// </summary>
public class RoomBehaviorMemory
{
    private readonly HashSet<string> fallback = new HashSet<string>();

    public bool IsMarked(GridExplorationContext context, string key)
    {
        var memory = context?.Game?.SkillCheckMemory;
        return memory != null ? memory.HasResolved(key) : fallback.Contains(key);
    }

    public void Mark(GridExplorationContext context, string key)
    {
        var memory = context?.Game?.SkillCheckMemory;
        if (memory != null) memory.MarkResolved(key);
        else fallback.Add(key);
    }

    /// Clears a mark.
    public void Unmark(GridExplorationContext context, string key)
    {
        var memory = context?.Game?.SkillCheckMemory;
        // This removes every stored key equal to this one, and leaves other marks alone.
        if (memory != null) memory.Forget(k => k == key);
        else fallback.Remove(key);
    }
}
