using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// The stage as the prompt reads it: the live cast, their seats, where they stand, and the outline
    /// of their bodies, all measured against one layout space.
    /// </summary>
    public sealed class PromptStageReader : IPromptStageSource
    {
        // How far a speaker's bounds may move before her cached silhouette is measured again.
        public const float ReuseWithin = 8f;

        /// <summary>
        /// Keyed by speaker id: the bounds and canvas height the outline was measured at, so a
        /// later read can tell whether it still fits.
        /// </summary>
        private readonly Dictionary<string, (Rect Bounds, float CanvasHeight, StageSilhouette Mesh)> bodies =
            new Dictionary<string, (Rect, float, StageSilhouette)>();

        /// <summary>
        /// Scratch buffers reused by every silhouette measurement; they are only valid during one
        /// BodyOf call.
        /// </summary>
        private readonly List<Vector2> vertices = new List<Vector2>();
        private readonly List<int> triangles = new List<int>();
        private readonly Func<IReadOnlyList<string>> cast;
        private readonly Func<string, CharacterId> rigOf;
        private readonly bool meshOutlines;
        private readonly StageSpeakerLocator locator;
        private readonly Func<RectTransform> space;
        private readonly Func<IReadOnlyList<Rect>> keepClear;

        /// <summary>The standing name on each seat, where a fixture has one.</summary>
        private readonly Func<string, RectTransform, Rect?> nameplateOf;

        public PromptStageReader(StageSpeakerLocator locator, Func<IReadOnlyList<string>> cast,
            Func<string, CharacterId> rigOf, Func<RectTransform> space, Func<IReadOnlyList<Rect>> keepClear = null,
            bool meshOutlines = true, Func<string, RectTransform, Rect?> nameplateOf = null)
        {
            this.locator = locator;
            this.cast = cast;
            this.rigOf = rigOf;
            this.space = space;
            this.keepClear = keepClear;
            this.meshOutlines = meshOutlines;
            this.nameplateOf = nameplateOf;
        }

        /// <summary>The layout space the reader measures in.</summary>
        public RectTransform Space => space();

        /// <summary>The rig a speaker standing here wears.</summary>
        public CharacterId RigOf(string speakerId)
        {
            return rigOf(speakerId);
        }

        /// <summary>
        /// The areas the page keeps clear, in the measured space. Empty where the caller keeps none.
        /// </summary>
        public IReadOnlyList<Rect> KeepClear()
        {
            // A null provider or a null result both come back as an empty list, so callers never
            // see null.
            return keepClear?.Invoke() ?? Array.Empty<Rect>();
        }

        /// <summary>
        /// Fills <paramref name="heads"/> with the head of each located speaker in the measured space.
        /// <c>true</c> when a speaker of the cast has no seat yet, the caller's cue to wait.
        /// </summary>
        public bool HeadsOf(IReadOnlyList<string> speakerIds, Dictionary<string, Vector2> heads)
        {
            heads.Clear();
            RectTransform space = this.space();
            if (space == null)
            {
                // With no layout space nothing can be located, so the caller is not told to wait
                // either.
                return false;
            }

            bool awaiting = false;
            IReadOnlyList<string> cast = null;
            foreach (string id in speakerIds)
            {
                if (locator.TryLocate(id, space, out StageSpeakerPlacement placement))
                {
                    heads[id] = PromptStageSpeaker.ToFrame(placement.Head, space.rect);
                    continue;
                }

                // The cast is fetched at most once per call, and only when some speaker fails to
                // locate.
                cast ??= this.cast() ?? Array.Empty<string>();
                // Only a missing speaker who belongs to the cast counts as awaited; an unknown id
                // is skipped and never holds the caller up.
                awaiting |= Contains(cast, id);
            }

            return awaiting;
        }

        /// <summary>
        /// Polls the speakers' heads every frame until <see cref="StageSettle"/> reports them settled.
        /// </summary>
        /// <param name="holdSeconds">Time held after every speaker arrives.</param>
        public IEnumerator Settle(IReadOnlyList<string> speakerIds, float holdSeconds = 0f, float maxSeconds = 1.5f)
        {
            if (speakerIds == null || speakerIds.Count == 0)
            {
                yield break;
            }

            var settle = new StageSettle(holdSeconds, maxSeconds);
            var heads = new Dictionary<string, Vector2>();

            while (true)
            {
                // HeadsOf runs before Step, so Step always sees this frame's heads and waiting
                // flag.
                if (settle.Step(heads, HeadsOf(speakerIds, heads), Time.deltaTime, Time.unscaledDeltaTime))
                {
                    yield break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Every located speaker's placement in the measured space, in cast order, and the space's height.
        /// </summary>
        public PromptStage Read()
        {
            var space = this.space();
            // Without a space the height falls back to 1080 so the returned stage still has a
            // usable height.
            float canvasHeight = space != null ? space.rect.height : 1080f;
            var keepClear = KeepClear();
            IReadOnlyList<string> cast = this.cast();
            if (space == null || cast == null || cast.Count == 0)
            {
                return new PromptStage(canvasHeight, null, keepClear);
            }

            var speakers = new List<PromptStageSpeaker>(cast.Count);
            foreach (string id in cast)
            {
                if (locator.TryLocate(id, space, out StageSpeakerPlacement placement))
                {
                    var bounds = PromptStageSpeaker.ToFrame(placement.Bounds, space.rect);
                    // Outlines are measured only when meshOutlines is on; otherwise each speaker
                    // carries no silhouette.
                    speakers.Add(PromptStageSpeaker.From(id, rigOf(id), placement, space.rect,
                        meshOutlines ? BodyOf(id, bounds, canvasHeight, space) : null, nameplateOf?.Invoke(id, space)));
                }
            }

            return new PromptStage(canvasHeight, speakers, keepClear);
        }

        /// <summary>True where the stage locates the speaker.</summary>
        public bool IsOnStage(string speakerId)
        {
            // A null space is passed straight to the locator here, unlike HeadsOf and TryHead,
            // which return early.
            return locator.TryLocate(speakerId, space(), out _);
        }

        /// <summary>
        /// Where <paramref name="speakerId"/>'s head stands in the measured space; <c>false</c> where the
        /// stage has no seat for them.
        /// </summary>
        public bool TryHead(string speakerId, out Vector2 head)
        {
            head = default;
            var space = this.space();
            if (space == null || !locator.TryLocate(speakerId, space, out var placement))
            {
                return false;
            }

            head = PromptStageSpeaker.ToFrame(placement.Head, space.rect);
            return true;
        }

        private StageSilhouette BodyOf(string id, Rect bounds, float canvasHeight, RectTransform space)
        {
            // Reuse the cached outline while the canvas height holds and the bounds move no more than
            // ReuseWithin on any side.
            if (bodies.TryGetValue(id, out var mesh)
                && Mathf.Approximately(mesh.CanvasHeight, canvasHeight)
                && Mathf.Abs(mesh.Bounds.xMin - bounds.xMin) <= ReuseWithin
                && Mathf.Abs(mesh.Bounds.xMax - bounds.xMax) <= ReuseWithin
                && Mathf.Abs(mesh.Bounds.yMin - bounds.yMin) <= ReuseWithin
                && Mathf.Abs(mesh.Bounds.yMax - bounds.yMax) <= ReuseWithin)
            {
                // Within the tolerance the old outline is returned as it was measured, so a
                // speaker drifting up to 8 units keeps a slightly stale shape.
                return mesh.Mesh;
            }

            StageSilhouette silhouette;
            if (locator.TrySilhouette(id, space, vertices, triangles))
            {
                for (int i = 0; i < vertices.Count; i++)
                {
                    // The locator writes vertices in the space's own coordinates; they are
                    // converted in place to the prompt frame before triangulating.
                    vertices[i] = PromptStageSpeaker.ToFrame(vertices[i], space.rect);
                }

                silhouette = StageSilhouette.FromTriangles(canvasHeight, vertices, triangles);
            }
            else
            {
                // When the locator gives no mesh, the outline falls back to the bounds rectangle.
                silhouette = StageSilhouette.FromRect(canvasHeight, bounds);
            }

            // The entry is replaced on every re-measure, so the next reuse test compares against
            // these bounds.
            bodies[id] = (bounds, canvasHeight, silhouette);
            return silhouette;
        }

        private static bool Contains(IReadOnlyList<string> ids, string id)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                // Ordinal string equality, so ids must match exactly, including case.
                if (ids[i] == id)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
