using System;
using UnityEngine;

namespace Syretec
{
    /// <summary>A prescribed beat for a sprite: it is a frame sequence, so it plays FRAME BY FRAME.
    ///
    /// A drawing has no in-between pose, so the sequence is never interpolated: frame arithmetic
    /// picks exactly one drawing for every time the clock hands over.
    ///
    /// The arithmetic is <see cref="SpriteSequence"/>'s: the hold is counted in the SOURCE's frames
    /// (<see cref="SpriteSequenceFrame"/>).</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class SpriteSequencePlayer : MonoBehaviour
    {
        [SerializeField] private Sprite[] frames = Array.Empty<Sprite>();

        /// Per drawing, in SOURCE frames (1 = held for a single tick).
        [SerializeField] private int[] holds = Array.Empty<int>();

        [SerializeField] private float framesPerSecond = 24f;

        private SpriteSequence sequence;

        private SpriteRenderer target;

        private double elapsed;

        /// The prescribed sequence this plays, built on first use from the serialized frames.
        public SpriteSequence Sequence => sequence ?? (sequence = BuildSequence(frames, holds, framesPerSecond));

        public void Configure(Sprite[] frames, int[] holds, float fps)
        {
            if (frames == null || holds == null || frames.Length == 0 || frames.Length != holds.Length)
                throw new ArgumentException("A sprite sequence needs one hold per drawing.");
            if (Array.IndexOf(frames, null) >= 0)
                throw new ArgumentException("A sprite sequence cannot have a missing drawing.");
            if (Array.Exists(holds, hold => hold < 1))
                throw new ArgumentException("Every drawing is held for at least one source frame.");
            if (!(fps > 0f))
                throw new ArgumentOutOfRangeException(nameof(fps));
            this.frames = (Sprite[])frames.Clone();
            this.holds = (int[])holds.Clone();
            framesPerSecond = fps;
            // Clearing the cached sequence makes Sequence rebuild it from the new frames.
            sequence = null;
            ShowAt(0.0);
        }

        /// Shows the drawing the looping sequence holds at <paramref name="seconds"/>.
        public void ShowAt(double seconds)
        {
            var resolved = Sequence;
            if (resolved.IsEmpty)
                return;
            // The 1e-06 absorbs rounding, so a time that lands exactly on a frame boundary is not
            // shown one tick early. For example, at 24 fps, 0.5 s is tick 12.
            var tick = (long)Math.Floor((seconds * resolved.FramesPerSecond) + 1e-06);
            if (target == null)
                target = GetComponent<SpriteRenderer>();
            // FrameIndexAtLoopTick wraps the tick, so the sequence loops however long it has run.
            var sprite = resolved.Frames[resolved.FrameIndexAtLoopTick(tick)].Sprite;
            // Only touch the renderer when the frame CHANGES.
            if (target.sprite != sprite)
                target.sprite = sprite;
        }

        private void OnEnable()
        {
            elapsed = 0.0;
            ShowAt(0.0);
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            ShowAt(elapsed);
        }

        /// One sequence frame per drawing, each with its hold in source frames.
        private static SpriteSequence BuildSequence(Sprite[] frames, int[] holds, float fps)
        {
            // Null OR mismatched frames and holds is the EMPTY sequence.
            if (frames == null || holds == null || frames.Length != holds.Length)
                return SpriteSequence.Empty;
            var authored = new SpriteSequenceFrame[frames.Length];
            for (int index = 0; index < frames.Length; index += 1)
                authored[index] = new SpriteSequenceFrame(
                    frames[index], SpriteSequenceFrame.FullRect, holds[index]);
            return new SpriteSequence(fps, authored);
        }
    }
}
