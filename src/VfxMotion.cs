using System;
using UnityEngine;

/// <summary>
/// Drives a pooled VFX instance's motion, kept entirely off the hot path.
///
/// Motion is applied on top each frame in LateUpdate and the prefab itself is never
/// rewritten, so changing how an effect moves touches this class and nothing else.
///
/// LateUpdate rather than Update so the follow target has already settled its own frame of
/// motion before we read it - otherwise the effect trails the combatant by a frame.
/// </summary>
[DisallowMultipleComponent]
public class VfxMotion : MonoBehaviour
{
    private enum Mode
    {
        None,
        Follow,
        Travel,
    }

    private Mode mode = Mode.None;

    // Follow state.
    private Transform followTarget;
    private Vector3 followOffset;

    // Travel state.
    private Vector3 travelStart;
    private Vector3 travelDestination;
    private float travelDuration;
    private float travelElapsed;
    private bool orientToDirection;
    private bool arrived;
    private Action onArrived;

    /// <summary>Sticks the instance to <paramref name="target"/>, staying at offset from it.</summary>
    public void Follow(Transform target, Vector3 offset)
    {
        mode = Mode.Follow;
        followTarget = target;
        followOffset = offset;
        onArrived = null;
        arrived = false;
        // A null target leaves the component disabled, so LateUpdate never runs for it.
        enabled = target != null;
        ApplyFollow();
    }

    /// <summary>Flies the instance from its current position to <paramref name="destination"/>.</summary>
    public void Travel(Vector3 destination, float durationSeconds, Action onArrived = null, bool orientToDirection = false)
    {
        mode = Mode.Travel;
        // The start is taken once, so the Lerp runs along a fixed line even if something else
        // moves the transform mid-flight.
        travelStart = transform.position;
        travelDestination = destination;

        // A zero-length travel would divide by zero below; clamp to a tiny duration
        // instead of forcing callers to guard.
        travelDuration = Mathf.Max(0.0001f, durationSeconds);
        travelElapsed = 0f;
        this.orientToDirection = orientToDirection;
        this.onArrived = onArrived;
        arrived = false;
        enabled = true;
    }

    public void Clear()
    {
        mode = Mode.None;
        followTarget = null;
        onArrived = null;
        arrived = false;
        enabled = false;
    }

    private void LateUpdate()
    {
        switch (mode)
        {
            case Mode.Follow:
                if (followTarget == null)
                {
                    // A target destroyed mid-follow stops the motion; the instance stays wherever
                    // it was last placed.
                    enabled = false;
                    return;
                }
                ApplyFollow();
                break;

            case Mode.Travel:
                StepTravel();
                break;
        }
    }

    private void ApplyFollow()
    {
        if (followTarget == null) return;
        transform.position = followTarget.position + followOffset;
    }

    private void StepTravel()
    {
        // Stops a further step from calling Finish a second time.
        if (arrived) return;

        travelElapsed += Time.deltaTime;
        float t = travelElapsed / travelDuration;

        if (orientToDirection)
        {
            // Recomputed every frame from the current position.
            var direction = travelDestination - transform.position;
            if (direction.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(direction);
            }
        }

        // An overshooting frame snaps exactly to the destination instead of lerping past it.
        if (t >= 1f)
        {
            transform.position = travelDestination;
            Finish();
            return;
        }

        transform.position = Vector3.Lerp(travelStart, travelDestination, t);
    }

    private void Finish()
    {
        // The callback is cleared before it runs, so a callback that starts a new Travel keeps its
        // own onArrived and the old one never fires twice.
        arrived = true;
        enabled = false;
        var callback = onArrived;
        onArrived = null;
        callback?.Invoke();
    }
}
