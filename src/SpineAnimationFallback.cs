using System;
using System.Collections.Generic;

/// <summary>
/// Graceful vocabulary substitution for drawn rigs that lack a semantic animation.
/// Callers resolve a requested name here before Spine receives it.
/// </summary>
public static class SpineAnimationFallback
{
    /// <summary>
    /// Keys match case-insensitively, but the substitute names are passed to the check exactly as
    /// written.
    /// </summary>
    static readonly Dictionary<string, string[]> SubstitutesByAnimation = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["walk"] = new[] { "run", "idle" },
        ["run"]  = new[] { "walk", "idle" },
    };

    /// <summary>
    /// Returns the exact name when the skeleton has it; otherwise the first available fallback.
    /// A null result means no substitute is available.
    /// </summary>
    public static string Resolve(string requested, Func<string, bool> skeletonHasAnimation)
    {
        if (string.IsNullOrEmpty(requested) || skeletonHasAnimation == null)
            return null;
        // An exact match always wins, even for names with substitutes.
        if (skeletonHasAnimation(requested))
            return requested;
        if (!SubstitutesByAnimation.TryGetValue(requested, out string[] substitutes))
            return null;
        // Substitutes are tried in listed order, so walk prefers run before idle.
        foreach (string candidate in substitutes)
        {
            if (skeletonHasAnimation(candidate))
                return candidate;
        }
        return null;
    }
}
