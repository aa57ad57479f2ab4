using System;

/// <summary>
/// Grace period for the verdict roll. The clock starts once every roller has thrown and is reset whenever that stops being true.
/// </summary>
public sealed class BonusThrowGrace
{
    public const float GraceSeconds = 8f;

    private float? endsAt;

    /// <summary>Seconds left in the grace period; infinity until every roller has thrown.</summary>
    public float SecondsLeft(bool everyRollerHasThrown, float now)
    {
        // Any moment when not everyone has thrown cancels the clock, so a rethrow restarts the
        // full 8 s.
        if (!everyRollerHasThrown)
        {
            endsAt = null;
            return float.PositiveInfinity;
        }

        // Set only on the first call after all have thrown, so later calls count down from there.
        endsAt ??= now + GraceSeconds;
        return Math.Max(0f, endsAt.Value - now);
    }

    /// <summary>
    /// False whenever the clock is not running, even if time has passed.
    /// </summary>
    public bool HasRunOut(float now) => endsAt.HasValue && now >= endsAt.Value;
}
