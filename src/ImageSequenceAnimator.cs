using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One frame on the clock, held for a whole number of ticks. Plain sprite lists
/// and constant-fps players pass through as hold 1.
/// </summary>
public readonly struct SpriteSequenceFrame
{
    /// <summary>The constant-fps case: a plain sprite with nothing cropped away.</summary>
    public static readonly Rect FullRect = new Rect(0f, 0f, 1f, 1f);

    public readonly Sprite Sprite;
    public readonly Rect Rect;
    public readonly int Hold;

    public SpriteSequenceFrame(Sprite sprite, Rect rect, int hold)
    {
        Sprite = sprite;
        Rect = rect;
        // Holds under 1 are raised to 1, so every frame lasts at least one tick.
        Hold = Mathf.Max(1, hold);
    }
}

/// <summary>
/// Immutable sequence data that can be shared by many independently-timed images.
/// Durations are authored in ticks.
/// </summary>
public class SpriteSequence
{
    /// <summary>
    /// Shared empty sequence; its fps is irrelevant because it has no frames.
    /// </summary>
    public static readonly SpriteSequence Empty = new SpriteSequence(1f, new SpriteSequenceFrame[0]);

    /// <summary>Constant-fps list: every frame one tick, durations in ticks.</summary>
    public static SpriteSequence FromSprites(Sprite[] sprites, float framesPerSecond)
    {
        if (sprites == null || sprites.Length == 0)
        {
            return Empty;
        }

        SpriteSequenceFrame[] frames = new SpriteSequenceFrame[sprites.Length];
        for (int i = 0; i < sprites.Length; i++)
        {
            frames[i] = new SpriteSequenceFrame(sprites[i], SpriteSequenceFrame.FullRect, 1);
        }

        return new SpriteSequence(framesPerSecond, frames);
    }

    public SpriteSequence(float framesPerSecond, SpriteSequenceFrame[] frames)
    {
        // fps is clamped to at least 1, so Duration and tick length never divide by zero.
        FramesPerSecond = Mathf.Max(1f, framesPerSecond);
        Frames = frames ?? new SpriteSequenceFrame[0];
        foreach (SpriteSequenceFrame frame in Frames)
        {
            TotalHold += frame.Hold;
        }
    }

    public float FramesPerSecond { get; }
    public SpriteSequenceFrame[] Frames { get; }
    public int TotalHold { get; }
    public bool IsEmpty => Frames.Length == 0;

    /// <summary>Seconds for one pass at this sequence's own tick rate.</summary>
    public float Duration => TotalHold / FramesPerSecond;

    /// <summary>The frame on screen at an absolute tick, for loop clocks that are
    /// driven from outside the animator.</summary>
    public int FrameIndexAtLoopTick(long tick)
    {
        if (IsEmpty)
        {
            return -1;
        }

        // C# remainder keeps the sign of the tick, so negative ticks are shifted into range, e.g.
        // tick -1 with TotalHold 5 gives phase 4.
        long phase = tick % TotalHold;
        if (phase < 0)
        {
            phase += TotalHold;
        }

        long edge = 0;
        // Walks the cumulative holds: holds 2,3 give frame 0 for phases 0-1 and frame 1 for phases
        // 2-4.
        for (int i = 0; i < Frames.Length; i++)
        {
            edge += Frames[i].Hold;
            if (phase < edge)
            {
                return i;
            }
        }

        return Frames.Length - 1;
    }
};

/// <summary>
/// Drives a UI Image through named sprite sequences. After a one-shot finishes,
/// this animator can automatically start a loop.
/// </summary>
public partial class ImageSequenceAnimator : MonoBehaviour
{
    private readonly Dictionary<string, SpriteSequence> sequences = new Dictionary<string, SpriteSequence>();

    private Image image;
    private float defaultFramesPerSecond = 24f;
    private bool useUnscaledTime;

    private string currentSequence;
    private string fallbackLoopSequence;
    private SpriteSequence current;
    private bool currentLoops;
    private bool holdingLastFrame;
    private int frameIndex;
    private int holdTicks;
    private float frameTimer;

    public string CurrentSequence => currentSequence;
    public bool IsOneShotComplete => holdingLastFrame;

    public void Initialize(Image targetImage, float fps, bool useUnscaledTime = false)
    {
        image = targetImage;
        defaultFramesPerSecond = Mathf.Max(1f, fps);
        this.useUnscaledTime = useUnscaledTime;
    }

    /// <summary>Adds (or replaces) a named sequence from a shared SpriteSequence.
    /// Replacing the sequence being played restarts it against the new data.</summary>
    public void SetSequence(string sequenceName, SpriteSequence sequence)
    {
        sequences[sequenceName] = sequence ?? SpriteSequence.Empty;

        // Restarts only when the replaced sequence is playing and the new data has frames; the
        // loop flag is kept.
        if (currentSequence == sequenceName && HasFrames(sequenceName))
        {
            StartSequence(sequenceName, currentLoops);
        }
    }

    /// <summary>Plain constant-fps list: each frame one tick at the default fps.</summary>
    public void SetSequence(string sequenceName, Sprite[] frames) =>
        SetSequence(sequenceName, SpriteSequence.FromSprites(frames, defaultFramesPerSecond));

    /// <summary>
    /// Drops a sequence, unless it is the one playing now.
    /// </summary>
    public void ClearSequence(string sequenceName)
    {
        // The playing sequence stays registered so Update never loses its data mid-play.
        if (currentSequence != sequenceName)
        {
            sequences.Remove(sequenceName);
        }
    }

    public bool HasFrames(string sequenceName) =>
        sequences.TryGetValue(sequenceName, out SpriteSequence sequence) && !sequence.IsEmpty;

    public float DurationOf(string sequenceName) =>
        sequences.TryGetValue(sequenceName, out SpriteSequence sequence) ? sequence.Duration : 0f;

    public void PlayLoop(string sequenceName)
    {
        if (!HasFrames(sequenceName))
        {
            return;
        }

        StartSequence(sequenceName, true);
        // Set after StartSequence so a loop also becomes the fallback for later one-shots.
        fallbackLoopSequence = sequenceName;
    }

    public void PlayOnce(string sequenceName, string thenLoop = null)
    {
        if (!HasFrames(sequenceName))
        {
            return;
        }

        // null means the one-shot freezes on its last frame.
        fallbackLoopSequence = thenLoop;
        StartSequence(sequenceName, false);
    }

    private void StartSequence(string sequenceName, bool loops)
    {
        currentSequence = sequenceName;
        sequences.TryGetValue(sequenceName, out current);
        currentLoops = loops;
        holdingLastFrame = false;
        frameIndex = 0;
        holdTicks = 0;
        frameTimer = 0f;
        ApplyFrame();
    }

    private void Update()
    {
        // A finished one-shot stops ticking entirely until another Play call.
        if (image == null || current == null || current.IsEmpty || holdingLastFrame)
        {
            return;
        }

        frameTimer += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        float tick = 1f / current.FramesPerSecond;
        bool showedFrame = false;

        // Several ticks can pass in one slow frame; the image is written once after the loop
        // rather than per tick.
        while (frameTimer >= tick)
        {
            frameTimer -= tick;
            showedFrame = true;

            if (!AdvanceTick())
            {
                return;
            }
        }

        if (showedFrame)
        {
            ApplyFrame();
        }
    }

    /// <summary>One tick passed. False when the sequence switched or stopped on its
    /// last frame, which the caller must leave without showing a frame.</summary>
    private bool AdvanceTick()
    {
        holdTicks += 1;
        // A frame stays up until its hold count of ticks has elapsed; e.g. hold 3 at 10 fps shows
        // for 0.3 s.
        if (holdTicks < current.Frames[frameIndex].Hold)
        {
            return true;
        }

        holdTicks = 0;
        frameIndex += 1;

        if (frameIndex < current.Frames.Length)
        {
            return true;
        }

        if (currentLoops)
        {
            frameIndex = 0;
            return true;
        }

        if (fallbackLoopSequence != null && HasFrames(fallbackLoopSequence))
        {
            // StartSequence already shows frame 0 of the loop, so the caller must not apply a
            // frame.
            StartSequence(fallbackLoopSequence, true);
            return false;
        }

        // Clamps back to the last valid index before showing it, because frameIndex ran one past
        // the end.
        frameIndex = current.Frames.Length - 1;
        holdingLastFrame = true;
        ApplyFrame();
        return false;
    }

}
