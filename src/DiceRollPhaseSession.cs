using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Thin wrapper around <see cref="IDiceRollCommunicator"/> so phases can publish
/// roller setup and clear roller data. Build a session from a communicator, hand it
/// to the phase, and dispose it on phase exit.
///
/// <para>Phases own IEnumerator state machines, so async work has to surface through
/// coroutine helpers that `yield return WaitUntil(...)` while polling the underlying
/// task. The session keeps those helpers in one place.</para>
/// </summary>
public class DiceRollPhaseSession : IDisposable
{
    public const float DefaultRollTimeoutSeconds = 60f;

    private readonly IDiceRollCommunicator communicator;

    public DiceRollPhaseSession(IDiceRollCommunicator communicator)
    {
        // Rejecting null here keeps every later call free of null checks on the communicator.
        this.communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
    }

    /// <summary>Underlying communicator for phases that need direct access.</summary>
    public IDiceRollCommunicator Communicator => communicator;

    /// <summary>Coroutine helper: waits for the communicator's push without blocking.</summary>
    public IEnumerator PublishRollerSetup(
        Dictionary<string, PlayerRollSpec> rollSpecsByPlayer,
        bool focused = false,
        string context = null)
    {
        var task = PublishRollerSetupAsync(rollSpecsByPlayer, focused, context);
        // The wait only checks IsCompleted, so a faulted or cancelled task also ends the wait and
        // its exception is never observed here; callers that care must inspect the task from
        // PublishRollerSetupAsync.
        yield return new WaitUntil(() => task.IsCompleted);
    }

    /// <summary>Coroutine helper mirroring PublishRollerSetup for the clear path.</summary>
    public IEnumerator ClearRollerData()
    {
        var task = ClearRollerDataAsync();
        // Same as the publish helper: completion includes failure, and the coroutine resumes
        // either way.
        yield return new WaitUntil(() => task.IsCompleted);
    }

    /// <summary>
    /// Countdown window + per-frame submission polling + SFX.
    /// </summary>
    public IEnumerator RunTimedRollWindow(
        Func<bool> allSettled,
        Action pollSubmissions,
        Action<int> onDisplaySeconds,
        Action onTickSfx,
        float timeoutSeconds = DefaultRollTimeoutSeconds,
        Func<float> capSeconds = null)
    {
        // The tick threshold is fixed at 5 seconds here rather than taken from the caller, so only
        // the last five displayed seconds tick.
        yield return PhaseCountdownLoop.Run(
            timeoutSeconds,
            allSettled,
            pollSubmissions,
            onDisplaySeconds,
            onTickSfx,
            tickSfxThresholdSeconds: 5f,
            capSeconds: capSeconds);
    }

    /// <summary>Publishes the roller setup through the communicator.</summary>
    public Task PublishRollerSetupAsync(
        Dictionary<string, PlayerRollSpec> rollSpecsByPlayer,
        bool focused = false,
        string context = null)
    {
        return communicator.PublishRollerSetup(rollSpecsByPlayer, focused, context);
    }

    public Task ClearRollerDataAsync()
    {
        return communicator.ClearRollerData();
    }

    /// <summary>Disposes the underlying communicator.</summary>
    public void Dispose()
    {
        // Disposing the session disposes the communicator it was given, so the caller must not
        // reuse that communicator after phase exit.
        communicator?.Dispose();
    }
}
