using UnityEngine;

namespace Syretec.Dungeon {
/// <summary>
/// Animates the skull prefab spawned above a downed player by
/// GridDeadMarkerService: slow yaw spin plus a sine bob.
/// </summary>
public class GridDeadMarker : MonoBehaviour {
    // Slow left-to-right rotation (degrees per second, Y axis).
    const float SpinDegreesPerSecond = 45f;
    // Vertical bob around the anchor: amplitude + period.
    const float BobAmplitude = 0.08f;
    const float BobPeriodSeconds = 2.6f;

    float baseLocalY;
    float phase;

    /// <summary>
    /// Captures the resting height; the bob is applied relative to it, so the local position must
    /// be final when Awake runs.
    /// </summary>
    void Awake() {
        baseLocalY = transform.localPosition.y;
        // Random per-instance phase so the skull starts at a random point.
        phase = Random.Range(0f, Mathf.PI * 2f);
    }

    void Update() {
        transform.Rotate(0f, SpinDegreesPerSecond * Time.deltaTime, 0f, Space.Self);

        Vector3 pos = transform.localPosition;
        // One full bob every 2.6 s, moving up to 0.08 units above and below the resting height.
        pos.y = baseLocalY + Mathf.Sin(phase + Time.time * (Mathf.PI * 2f / BobPeriodSeconds)) * BobAmplitude;
        transform.localPosition = pos;
    }
}
}
