/// <summary>
/// Timing for a cast member's death: a hold on screen, then a short fade out.
/// </summary>
public static class SceneCastPacing
{
    /// <summary>
    /// A death takes 1.2 s on screen plus 0.3 s to fade, 1.5 s in all.
    /// </summary>
    public const float DeathHoldSeconds = 1.2f;
    public const float DeathFadeSeconds = 0.3f;
}
