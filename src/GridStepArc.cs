using System;

public static class GridStepArc
{
    // Headroom past the higher surface: keeps the body's feet clear of a square top face instead of skating across its edge.
    public const float StairClearance = 0.12f;
    public const float FlatTolerance = 0.01f;
    // At least this share of a falling move is spent sliding toward the edge.
    public const float MinSlideShare = 0.25f;
    // At most this share of a ledge move is spent in the air.
    public const float MaxLedgeShare = 0.75f;

    /// <summary>
    /// One stair is MaxStepLevels in world units, 0.5 here.
    /// </summary>
    public static float StairHeight => GridElevation.WorldHeight(GridElevation.MaxStepLevels);

    /// <summary>Returns the (progress, height) to play when entering the cell at normalized <paramref name="t"/>.</summary>
    public static (float progress, float height) Sample(float fromHeight, float toHeight, float durationSeconds,
        float t, bool flies = false)
    {
        // t is clamped so callers may overshoot 0..1 without leaving the segment.
        t = Math.Max(0f, Math.Min(1f, t));
        float delta = toHeight - fromHeight;
        if (Math.Abs(delta) < FlatTolerance)
            return (t, fromHeight + delta * t);

        // A drop beyond one stair is a fall, unless the mover flies.
        float drop = -delta;
        // Climbing never falls; only drops beyond one stair, plus tolerance, use the fall curve.
        if (!flies && drop > StairHeight + FlatTolerance)
            return Fall(fromHeight, drop, durationSeconds, t);

        // A short level change rides a small arc so the mover reads as stepping onto/off the surface rather than sliding across it.
        float hump = Math.Abs(delta) * 0.5f + StairClearance;
        // Parabolic bump that is zero at both ends and peaks at t = 0.5; for a 0.5 rise the peak
        // is 0.25 + 0.12 above the straight line.
        return (t, fromHeight + delta * t + 4f * hump * t * (1f - t));
    }

    /// <summary>
    /// Where a ledge move leaves one surface and lands on the other.
    /// </summary>
    public readonly struct Ledge
    {
        // Normalized position of the edge between the two surfaces.
        public readonly float At;
        // Normalized distance of the take-off and landing from that edge.
        public readonly float Margin;

        public Ledge(float at, float margin)
        {
            At = at;
            Margin = margin;
        }
    }

    /// <summary>
    /// Seconds a ledge move spends in the air for the given height change; 0 for flat moves.
    /// </summary>
    public static float LedgeSeconds(float fromHeight, float toHeight)
    {
        float delta = toHeight - fromHeight;
        if (Math.Abs(delta) < FlatTolerance) return 0f;
        // A drop is a single free fall; a climb rises past the top by StairClearance and then
        // settles back down by that clearance.
        return delta < 0f
            ? GridElevation.FallSeconds(-delta)
            : GridElevation.FallSeconds(delta + StairClearance) + GridElevation.FallSeconds(StairClearance);
    }

    public static (float progress, float height) Sample(float fromHeight, float toHeight, float durationSeconds,
        float t, Ledge ledge)
    {
        t = Math.Max(0f, Math.Min(1f, t));
        float delta = toHeight - fromHeight;
        if (Math.Abs(delta) < FlatTolerance)
            return (t, fromHeight + delta * t);

        bool dropping = delta < 0f;
        float departAt = Clamp01(dropping ? ledge.At + ledge.Margin : ledge.At - ledge.Margin);
        // Dropping leaves and lands at the same progress point, falling straight down; climbing
        // crosses the edge margin in the air.
        float arriveAt = dropping ? departAt : Clamp01(ledge.At + ledge.Margin);
        // The mid-air part takes at most MaxLedgeShare of the move.
        float flightSeconds = Math.Min(LedgeSeconds(fromHeight, toHeight), Math.Max(0f, durationSeconds) * MaxLedgeShare);
        float flat = Math.Max(0f, durationSeconds) - flightSeconds;
        // Ground time is split between the approach and the exit in proportion to their distances.
        float arriveSeconds = flat > 0f && (departAt + (1f - arriveAt)) > 0f
            ? flat * departAt / (departAt + (1f - arriveAt)) : 0f;

        float elapsed = t * Math.Max(0f, durationSeconds);
        // Whenever this branch runs, elapsed < arriveSeconds means arriveSeconds > 0, so the
        // division is defined.
        if (elapsed < arriveSeconds)
            return (departAt * elapsed / arriveSeconds, fromHeight);
        if (flightSeconds > 0f && elapsed < arriveSeconds + flightSeconds)
        {
            float u = (elapsed - arriveSeconds) / flightSeconds;
            // Stepping off a ledge the body free-falls (y = h0 - drop*u^2) instead of rising first.
            if (dropping)
                return (departAt, fromHeight + delta * u * u);
            float hump = delta * 0.5f + StairClearance;
            return (departAt + (arriveAt - departAt) * u, fromHeight + delta * u + 4f * hump * u * (1f - u));
        }
        float departureSeconds = flat - arriveSeconds;
        // With no exit time left, the mover is placed on the target cell at once.
        float towardCell = departureSeconds > 0f ? (elapsed - arriveSeconds - flightSeconds) / departureSeconds : 1f;
        return (arriveAt + (1f - arriveAt) * Clamp01(towardCell), toHeight);
    }

    private static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));

    private static (float progress, float height) Fall(float fromHeight, float drop, float durationSeconds, float t)
    {
        // A zero-length move jumps straight to the landed pose.
        if (durationSeconds <= 0f)
            return (1f, fromHeight - drop);
        // The mover slides to the edge, then falls from rest; at least MinSlideShare of the move is spent sliding.
        float fallSeconds = GridElevation.FallSeconds(drop);
        // If the fall takes longer than the move allows, the slide still keeps 25% and the fall is
        // compressed into the remainder.
        float slideSeconds = Math.Max(durationSeconds - fallSeconds, durationSeconds * MinSlideShare);
        float elapsed = t * durationSeconds;
        if (elapsed < slideSeconds)
            return (elapsed / slideSeconds, fromHeight);

        float u = (elapsed - slideSeconds) / (durationSeconds - slideSeconds);
        return (1f, fromHeight - drop * u * u);
    }
}
