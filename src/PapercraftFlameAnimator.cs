/*
 * Swaps this object's MeshFilter shared mesh through a list of frame meshes, driven by the time
 * since the animation was last restarted. OnEnable and Configure reset the clock and roll a random
 * starting phase and speed, Update feeds elapsed time to Sample, and Sample turns that time into a
 * frame index.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cycles a flame's mesh through a set of frames at a fixed rate, with an optionally
/// randomized starting frame and a small per-flame speed variation.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public sealed class PapercraftFlameAnimator : MonoBehaviour
{
    [SerializeField] private Mesh[] frames = System.Array.Empty<Mesh>();
    [SerializeField, Min(0.1f)] private float framesPerSecond = 8f;
    [Tooltip("Randomizes the starting pose and timing within that pose.")]
    [SerializeField] private bool randomizeStartFrame = true;
    [Tooltip("Fractional speed variation per flame; 0.08 means up to 8% faster or slower."), Range(0f, 0.2f)]
    [SerializeField] private float speedVariation = 0.08f;

    private MeshFilter meshFilter;
    private double startTime;
    private double phaseFrames;
    private double playbackSpeed = 1d;

    public IReadOnlyList<Mesh> Frames => frames;
    public float FramesPerSecond => framesPerSecond;

    /// <summary>
    /// Install an animation (or none) and restart it at <paramref name="framesPerSecond"/>.
    /// </summary>
    public void Configure(Mesh[] frames, float framesPerSecond)
    {
        this.frames = frames ?? System.Array.Empty<Mesh>();
        this.framesPerSecond = framesPerSecond;
        // Reusing OnEnable restarts the clock and re-rolls the phase and speed immediately, even
        // while the component is disabled.
        OnEnable();
    }

    private void OnEnable()
    {
        meshFilter = GetComponent<MeshFilter>();
        startTime = Time.timeAsDouble;
        // The phase is measured in frames and the speed is fixed at 1 outside play mode, so
        // edit-mode previews always give the same frame for a given time.
        phaseFrames = Application.isPlaying && randomizeStartFrame && frames != null && frames.Length > 0
            ? Random.value * frames.Length : 0f;
        float bounded = Mathf.Clamp(speedVariation, 0f, 0.2f);
        playbackSpeed = Application.isPlaying ? Random.Range(1f - bounded, 1f + bounded) : 1d;
        Sample(0d);
    }

    private void Update() => Sample(Time.timeAsDouble - startTime);

    /// <summary>A playback-free sampling point for deterministic tests and previews.</summary>
    public void Sample(double elapsedSeconds)
    {
        if (meshFilter == null) meshFilter = GetComponent<MeshFilter>();
        if (meshFilter == null || frames == null || frames.Length == 0) return;
        if (double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds)
            || float.IsNaN(framesPerSecond) || float.IsInfinity(framesPerSecond)) return;

        // Example: 1.3 s at 8 fps, speed 1, phase 2.5 and 5 frames gives floor(10.4 + 2.5) = 12,
        // and 12 % 5 = 2. Negative time is clamped to zero.
        int index = (int)(System.Math.Floor(System.Math.Max(0d, elapsedSeconds)
            * System.Math.Max(0f, framesPerSecond) * playbackSpeed + phaseFrames) % frames.Length);
        Mesh frame = frames[index];
        // A null frame keeps the previous mesh, and the mesh is assigned only when it changes.
        if (frame != null && meshFilter.sharedMesh != frame) meshFilter.sharedMesh = frame;
    }
}
