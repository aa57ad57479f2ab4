/*
 * Shared timing constants and a helper that divides a delay by combat speed, clamped to 0.1–10,
 * with NaN treated as 1. For example, 0.6 seconds at speed 2 gives 0.3 seconds, and any
 * non-positive delay gives 0.
 */
using System;

namespace Syretec.VoteCombat.Host
{
    public static class VoteCombatPacing
    {
        public const float AfterCardSeconds = 0.6f;
        public const float BeforeCalloutSeconds = 0.4f;
        public const float SideBeatTimeoutSeconds = 30f;
        public const float MinSpeed = 0.1f;
        public const float MaxSpeed = 10f;

        public static float Scaled(float seconds, float combatSpeed)
        {
            if (seconds <= 0f)
                return 0f;
            float speed = float.IsNaN(combatSpeed) ? 1f : Math.Max(MinSpeed, Math.Min(MaxSpeed, combatSpeed));
            return seconds / speed;
        }
    }
}
