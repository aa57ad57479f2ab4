using UnityEngine;

namespace Syretec.ReadingPrompt {
    /// <summary>
    /// One stage character in page-frame space. The head and face rects and the mouth point are
    /// resolved from the rig's placement, and the optional body silhouette and nameplate come from
    /// the stage.
    /// </summary>
    public sealed class PromptStageSpeaker {
        // Memoized on first need.
        StageSilhouette? backing;
        /// <summary>
        /// Cached after first use; the inputs are fixed at construction, so the value never
        /// changes.
        /// </summary>
        float? crown;

        public PromptStageSpeaker(string id, float stageX, Rect head, Rect face, Vector2 mouth, StageSilhouette? body, Rect? nameplate = null) {
            Id = id;
            StageX = stageX;
            Head = head;
            Face = face;
            Mouth = mouth;
            Body = body;
            Nameplate = nameplate;
        }

        public string Id { get; }

        /// <summary>The figure's horizontal center.</summary>
        public float StageX { get; }

        public Rect Head { get; }

        public Rect Face { get; }

        public Vector2 Mouth { get; }

        /// <summary>The body silhouette; null when none is available.</summary>
        public StageSilhouette? Body { get; }

        /// <summary>The name badge's rect, or null.</summary>
        public Rect? Nameplate { get; }

        /// <summary>The body silhouette grown by 16.</summary>
        public StageSilhouette? Backing => backing ??= Body?.Grown(16f);

        public float Crown => crown ??= CrownOf();

        /// <summary>
        /// The head's top is raised to the crown when the crown is higher, but never lowered below
        /// the head's own top.
        /// </summary>
        public Rect DrawnHead => Rect.MinMaxRect(Head.xMin, Mathf.Min(Crown, Head.yMin), Head.xMax, Head.yMax);

        /// <summary>
        /// Speakers whose centre is at x = 960 or more count as on the right.
        /// </summary>
        public PromptSide Side => StageX < 960f ? PromptSide.Left : PromptSide.Right;

        // `space` is the stage's world rect; placement rects and points are mapped into the page frame.
        public static PromptStageSpeaker From(
            string id, CharacterId rig, StageSpeakerPlacement placement, Rect space, StageSilhouette? body, Rect? nameplate = null) {
            var bounds = ToFrame(placement.Bounds, space);
            // The mouth point is the placement's head point mapped into the frame.
            var mouth = ToFrame(placement.Head, space);
            StageRigAnchors.Resolve(rig, bounds, mouth, placement.FacingRight, out var head, out var face);
            return new PromptStageSpeaker(id, bounds.center.x, head, face, mouth, body,
                nameplate is { } plate ? ToFrame(plate, space) : null);
        }

        /// <summary>
        /// The crown: an upward ray through the body from half a head above the head's top, falling back
        /// to the head's top when it misses or there is no body.
        /// </summary>
        float CrownOf() {
            if (Body == null) return Head.yMin;
            // The ray starts half a head above the head's top and runs downward in y for up to sy,
            // ending at the mouth's height; a miss reports positive infinity.
            float row = Head.yMin - Head.height * 0.5f, sy = Mouth.y - row;
            double t = Body.RayHit(Mouth.x, row, 0, 1, sy);
            return double.IsPositiveInfinity(t) ? Head.yMin : row + (float)t;
        }

        /// <summary>Stage world → page frame (y down).</summary>
        public static Vector2 ToFrame(Vector2 local, Rect space) => new(local.x - space.xMin, space.yMax - local.y);
        /// <summary>
        /// The frame's y points down, so y is flipped around the space's top edge and the rect's
        /// yMin and yMax trade places.
        /// </summary>
        public static Rect ToFrame(Rect local, Rect space) => Rect.MinMaxRect(local.xMin - space.xMin, space.yMax - local.yMax, local.xMax - space.xMin, space.yMax - local.yMin);
    }
}
