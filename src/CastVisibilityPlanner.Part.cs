using System.Collections.Generic;

public static partial class CastVisibilityPlanner
{
    /// <summary>
    /// Trims <paramref name="desired"/> so the stage holds at most <paramref name="capacity"/>
    /// figures. Every held (pinned, not killed) id keeps its place, whether it is desired or
    /// already standing; the unheld desired ids fill the places left, first listed first, and the
    /// rest are evicted. Order is kept. With more held ids than places nothing unheld stands.
    /// </summary>
    internal static List<string> MakeRoom(List<string> desired, HashSet<string> held, int capacity)
    {
        int free = capacity - held.Count;
        var kept = new List<string>(desired.Count);
        var seen = new HashSet<string>();
        foreach (string id in desired)
        {
            // A repeated id takes one place; Resolve would skip the repeat anyway.
            if (id != null && !seen.Add(id)) continue;

            if (id != null && held.Contains(id))
            {
                kept.Add(id);
            }
            else if (free > 0)
            {
                kept.Add(id);
                free--;
            }
        }
        return kept;
    }
}
