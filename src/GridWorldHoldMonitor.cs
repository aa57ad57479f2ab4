using System;
using System.Collections;
using System.Threading;
using UnityEngine;

// Publishes the world hold (IGridCommunicator.SetWorldHold) while isHeld
// reports an interaction is up, and clears it — debounced — once input frees.
public class GridWorldHoldMonitor
{
    internal const float PollIntervalSeconds = 0.2f;

    // A closing dialog can hand off to the next one a frame or two later, so
    // the held picture may flicker between two held samples. The debounce lets
    // that gap pass so no false release is published. A genuinely released
    // hold clears on the next poll plus this window.
    internal const float ReleaseDebounceSeconds = 0.6f;

    readonly ICoroutineRunner coroutineRunner;
    readonly Func<bool> isHeld;
    readonly IGridCommunicator communicator;
    Coroutine coroutine;
    bool published;
    /// <summary>
    /// Seconds of continuous not-held samples since the last held one. Any held sample resets it to
    /// zero.
    /// </summary>
    float releasedFor;

    // Fires once the published hold has actually been cleared.
    public event Action OnReleased;

    public GridWorldHoldMonitor(ICoroutineRunner coroutineRunner, Func<bool> isHeld, IGridCommunicator communicator)
    {
        this.coroutineRunner = coroutineRunner;
        this.isHeld = isHeld;
        this.communicator = communicator;
    }

    public void Start()
    {
        Stop();
        coroutine = coroutineRunner.StartCoroutine(Loop());
    }

    public void Stop()
    {
        if (coroutine != null)
        {
            coroutineRunner.StopCoroutine(coroutine);
            coroutine = null;
        }
    }

    IEnumerator Loop()
    {
        var wait = new WaitForSeconds(PollIntervalSeconds);
        while (true)
        {
            Sample(isHeld(), PollIntervalSeconds);
            yield return wait;
        }
    }

    // Split out of Loop so the debounce is testable without spinning a real
    // coroutine and waiting half a second of wall-clock time.
    internal void Sample(bool held, float deltaSeconds)
    {
        if (held)
        {
            releasedFor = 0f;
            // SetWorldHold is only sent on a change of state, never once per poll.
            if (!published)
            {
                published = true;
                communicator?.SetWorldHold(true, CancellationToken.None);
            }
            return;
        }

        if (!published)
        {
            return;
        }

        releasedFor += deltaSeconds;
        // At 0.2 s per poll the total reaches 0.6 on the third free sample, so the release goes
        // out roughly 0.6 s after input frees.
        if (releasedFor < ReleaseDebounceSeconds)
        {
            return;
        }

        published = false;
        communicator?.SetWorldHold(false, CancellationToken.None);
        OnReleased?.Invoke();
    }
}
