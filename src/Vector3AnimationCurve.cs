/*
 * Holds one curve per axis over normalized time 0 to 1, plus a duration in seconds kept
 * separately. Evaluate clamps the time and samples each axis, reading an absent or empty curve as
 * zero.
 */
using UnityEngine;

/// <summary>
/// Serializable Vector3 animation with one Unity editor AnimationCurve for each axis.
/// Time is normalized from 0 to 1, while the configured duration controls seconds.
/// </summary>
[System.Serializable]
public class Vector3AnimationCurve
{
    /// <summary>
    /// Default curves run from 0 to 0, so a fresh instance evaluates to Vector3.zero at any time.
    /// </summary>
    [SerializeField]
    private AnimationCurve x = AnimationCurve.Linear(0f, 0f, 1f, 0f);

    [SerializeField]
    private AnimationCurve y = AnimationCurve.Linear(0f, 0f, 1f, 0f);

    [SerializeField]
    private AnimationCurve z = AnimationCurve.Linear(0f, 0f, 1f, 0f);

    [SerializeField]
    private float durationSeconds = 1f;

    public float Duration
    {
        // Floored at 0.01, so a serialized 0 or negative value reads as 0.01 and the duration is
        // never zero.
        get { return Mathf.Max(0.01f, durationSeconds); }
    }

    public static Vector3AnimationCurve Linear(Vector3 from, Vector3 to, float durationSeconds)
    {
        return new Vector3AnimationCurve
        {
            x = AnimationCurve.Linear(0f, from.x, 1f, to.x),
            y = AnimationCurve.Linear(0f, from.y, 1f, to.y),
            z = AnimationCurve.Linear(0f, from.z, 1f, to.z),
            durationSeconds = Mathf.Max(0.01f, durationSeconds)
        };
    }

    public Vector3 Evaluate(float t)
    {
        // Out-of-range time is pinned: -0.5 samples at 0 and 1.7 samples at 1, never past the
        // curve ends.
        float normalizedTime = Mathf.Clamp01(t);
        return new Vector3(
            EvaluateOrZero(x, normalizedTime),
            EvaluateOrZero(y, normalizedTime),
            EvaluateOrZero(z, normalizedTime));
    }

    private static float EvaluateOrZero(AnimationCurve curve, float t)
    {
        // A null or keyless axis yields 0 instead of throwing.
        if (curve == null || curve.length <= 0)
        {
            return 0f;
        }

        return curve.Evaluate(t);
    }
}
