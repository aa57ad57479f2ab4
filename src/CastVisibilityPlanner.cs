using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Pure resolver of which cast visuals a new cast shows, hides, revives or kills. No Unity types.
/// </summary>
public static partial class CastVisibilityPlanner
{
    public struct Plan
    {
        public List<string> Deaths;
        public List<string> Hides;
        public List<string> Revivals;
        public List<string> Shows;
    }

    /// <summary>
    /// `pinned` protects an identity from being hidden and from being evicted to make room,
    /// unless it is killed: killed outranks pinned.
    /// </summary>
    public static Plan Resolve(IEnumerable<string> onStage, IReadOnlyCollection<string> desired,
                               IReadOnlyCollection<string> killed, IReadOnlyCollection<string> revived,
                               Func<string, bool> staysUnlisted, Func<string, bool> pinned = null)
    {
        var retirement = new Plan { Deaths = new List<string>(), Hides = new List<string>(), Revivals = new List<string>(), Shows = new List<string>() };
        var handled = new HashSet<string>();
        var current = onStage != null ? new List<string>(onStage) : new List<string>();

        // Room is made only when pins are given, so without pins desired passes through unchanged.
        if (desired != null && pinned != null)
        {
            // Held ids are pinned and not killed, whether on stage now or newly desired.
            var held = new HashSet<string>(current.Concat(desired).Where(id => Stands(id, pinned, killed)));
            desired = MakeRoom(new List<string>(desired), held, 4);
        }

        foreach (string id in current)
        {
            // Marking on-stage ids handled keeps them out of Shows and Revivals later, so nothing
            // already present is shown twice.
            handled.Add(id);

            if (desired != null && desired.Contains(id))
            {
                continue;
            }

            // Killed is checked before pinned, so a killed pinned id still dies.
            if (killed != null && killed.Contains(id))
            {
                retirement.Deaths.Add(id);
            }
            else if (desired != null && staysUnlisted?.Invoke(id) != true && !Stands(id, pinned, killed))
            {
                retirement.Hides.Add(id);
            }
        }

        // A null desired only retires the killed; with no target cast there is nothing to hide or
        // show.
        if (desired == null)
        {
            return retirement;
        }

        foreach (string id in desired)
        {
            // Skips empty ids and duplicates, including ids already on stage.
            if (string.IsNullOrEmpty(id) || !handled.Add(id))
            {
                continue;
            }

            (revived != null && revived.Contains(id) ? retirement.Revivals : retirement.Shows).Add(id);
        }

        return retirement;
    }

    /// Killed outranks pinned; an empty id never matches a pin.
    static bool Stands(string id, Func<string, bool> pinned, IReadOnlyCollection<string> killed) =>
        pinned != null && !string.IsNullOrEmpty(id) && pinned(id) && killed?.Contains(id) != true;
}
