/*
 * Runs a frame-by-frame countdown for phase coroutines. Run keeps its own remaining time, lowers
 * it by each frame's Time.deltaTime, optionally clamps it through a cap callback, and passes the
 * previous and new shown values to Advance. Advance compares whole seconds and tells Run whether
 * to update the display and play a tick sound.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Frame-driven countdown with per-frame polling, display updates on whole-second
/// changes and tick SFX near the end.
/// </summary>
public static class PhaseCountdownLoop
{
    public const float DefaultTickSfxThresholdSeconds = 5f;

    /// <summary>One frame worth of countdown display + SFX intent.</summary>
    public static PhaseCountdownTick Advance(
        float previousTimeRemaining,
        float currentTimeRemaining,
        float tickSfxThresholdSeconds = DefaultTickSfxThresholdSeconds)
    {
        // Rounding up makes 4.3 seconds display as 5, so the shown number reaches 0 only once the
        // time is fully gone.
        int prevSeconds = Mathf.CeilToInt(previousTimeRemaining);
        int currentSeconds = Mathf.CeilToInt(currentTimeRemaining);
        bool displayChanged = currentSeconds != prevSeconds;
        // Example: going from 5.02 to 4.98 changes the display from 6 to 5, and 4.98 is at or
        // under a threshold of 5, so the tick plays. Going from 0.01 to -0.01 changes it from 1 to
        // 0 but fails the above-zero test, so the last step updates the display without a tick.
        bool shouldPlayTickSfx = displayChanged
                                 && currentTimeRemaining <= tickSfxThresholdSeconds
                                 && currentTimeRemaining > 0f;
        return new PhaseCountdownTick(displayChanged, currentSeconds, shouldPlayTickSfx);
    }

    /// <summary>
    /// Counts down from <paramref name="durationSeconds"/>, calling polls every frame
    /// and display/SFX only when the displayed second changes. Stops when
    /// <paramref name="isComplete"/> returns true or time expires.
    /// </summary>
    public static IEnumerator Run(
        float durationSeconds,
        Func<bool> isComplete,
        Action onPoll,
        Action<int> onDisplaySeconds,
        Action onTickSfx,
        float tickSfxThresholdSeconds = DefaultTickSfxThresholdSeconds,
        Func<float> capSeconds = null)
    {
        float timeRemaining = durationSeconds;
        float shown = Capped(timeRemaining, capSeconds);
        if (onDisplaySeconds != null)
        {
            onDisplaySeconds(Mathf.CeilToInt(shown));
        }

        // Completion is checked before polling, so a submission picked up by onPoll ends the loop
        // on the next frame. A cap that returns zero or less also ends the loop early.
        while (!(isComplete != null && isComplete()) && shown > 0f)
        {
            onPoll?.Invoke();

            // Because the capped values are compared, a cap that drops mid-countdown also counts
            // as a display change.
            float previousTime = shown;
            timeRemaining -= Time.deltaTime;
            shown = Capped(timeRemaining, capSeconds);

            PhaseCountdownTick tick = Advance(previousTime, shown, tickSfxThresholdSeconds);
            if (tick.DisplayChanged)
            {
                onDisplaySeconds?.Invoke(tick.DisplaySeconds);
            }

            if (tick.ShouldPlayTickSfx)
            {
                onTickSfx?.Invoke();
            }

            yield return null;
        }
    }

    private static float Capped(float timeRemaining, Func<float> capSeconds)
    {
        return capSeconds != null ? Mathf.Min(timeRemaining, capSeconds()) : timeRemaining;
    }
}

public readonly struct PhaseCountdownTick
{
    public PhaseCountdownTick(bool displayChanged, int displaySeconds, bool shouldPlayTickSfx)
    {
        DisplayChanged = displayChanged;
        DisplaySeconds = displaySeconds;
        ShouldPlayTickSfx = shouldPlayTickSfx;
    }

    public bool DisplayChanged { get; }
    public int DisplaySeconds { get; }
    public bool ShouldPlayTickSfx { get; }
}
