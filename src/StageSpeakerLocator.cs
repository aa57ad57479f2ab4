using System;
using System.Collections.Generic;
using UnityEngine;
using Spine.Unity;
using Syretec;
using Spine;

/// <summary>
/// A speaker's whole form on the stage, and where their head is.
///
/// The anchor is their head bone when the rig has one that sits on the body;
/// otherwise it sits a fixed share below the top of the body.
/// </summary>
public static class StageSpeakerGeometry
{
    /// <summary>
    /// How much of a speaker's body must overlap the screen for them to be
    /// placed at all, as a share of the body's own area.
    /// </summary>
    public const float MinVisibleShare = 0.25f;

    /// <summary>
    /// How far below a body's measured top the anchor sits when no head bone
    /// answers, as a share of the body's height.
    /// </summary>
    public const float HeadBelowTop = 0.15f;

    /// <summary>
    /// How far outside the body, as a share of the body's height, a head bone
    /// may sit and still be the answer.
    /// </summary>
    public const float HeadBoneSlack = 0.1f;

    /// <summary>Placed, or refused: a body too small or too far off screen
    /// is nothing to answer to.</summary>
    public static bool TryPlace(Rect bounds, Vector2? headBone, bool facingRight,
                                Rect screen, out StageSpeakerPlacement placement)
    {
        placement = default;
        // Anything under 1 unit in width or height is refused, which also keeps the overlap share
        // from resting on a zero area.
        if (bounds.width < 1f || bounds.height < 1f) return false;

        // For a 200 by 400 body, at least 20,000 square units must overlap the screen.
        if (StageRects.Overlap(bounds, screen) < MinVisibleShare * bounds.width * bounds.height)
            return false;

        // A head bone off the body is the same wrong answer as none; then the
        // anchor sits inside the body's own height - see HeadBelowTop.
        var head = headBone != null
                   && StageRects.Grow(bounds, HeadBoneSlack * bounds.height).Contains(headBone.Value)
                       ? headBone.Value
                       : new Vector2(bounds.center.x, bounds.yMax - HeadBelowTop * bounds.height);

        placement = new StageSpeakerPlacement(bounds, head, facingRight);
        return true;
    }
}

/// <summary>
/// Where one character stands, and where their head is.
///
/// The silhouette is read off the *posed* mesh - the rig's live vertices and
/// mesh transform - because that is what is drawn.
/// </summary>
public sealed class StageSpeakerLocator
{
    private readonly Func<string, SpineUICharacterRepresentation> rigOf;
    /// <summary>
    /// Whether points are mapped across from the graphic's transform rather
    /// than in the space's own local frame - see CanvasPointMap.Across.
    /// </summary>
    private readonly bool throughScreen;

    /// <param name="stage">Where the characters' stage slots are found. A
    /// character without a rig on stage gets no placement.</param>
    public StageSpeakerLocator(Func<IEnvironmentManager> stage)
        : this(id => RigOnStage(stage.Invoke(), id), throughScreen: false)
    { }

    private readonly Dictionary<SkeletonGraphic, (Skeleton skeleton, Bone bone)> heads =
        new Dictionary<SkeletonGraphic, (Skeleton, Bone)>();

    /// <param name="throughScreen">See MapFor.</param>
    public StageSpeakerLocator(Func<string, SpineUICharacterRepresentation> rigOf, bool throughScreen)
    {
        this.rigOf = rigOf;
        this.throughScreen = throughScreen;
    }

    public bool TryLocate(string characterId, RectTransform space, out StageSpeakerPlacement placement)
    {
        placement = default;
        // A missing space, an unknown id, a missing rig or an inactive graphic all give no
        // placement.
        if (space == null || !TryRig(characterId, out var rig, out var graphic)) return false;

        var map = MapFor(graphic, space);
        if (!SkeletonGraphicExtent.TryMeasure(graphic, map, out var bounds)) return false;

        // The live world position - mesh transform and bone both - so the
        // anchor is where the player sees the head.
        var bone = HeadOf(graphic);
        // A head bone that is not posed gives no anchor, and TryPlace then falls back to
        // HeadBelowTop.
        Vector2? head = SpineHeadBone.IsPosed(bone)
            ? map.ToLocal(bone.GetWorldPosition(graphic.transform, graphic.MeshScale, graphic.MeshOffset))
            : (Vector2?)null;

        return StageSpeakerGeometry.TryPlace(
            bounds, head, rig.IsFacingRightward(), space.rect, out placement);
    }

    public bool TrySilhouette(
        string characterId, RectTransform space, List<Vector2> vertices, List<int> triangles)
    {
        // The lists are cleared first, so on failure the caller gets them empty rather than
        // holding an older silhouette.
        vertices.Clear();
        triangles.Clear();
        return space != null
               && TryRig(characterId, out _, out var graphic)
               && SkeletonGraphicExtent.TryTriangles(graphic, MapFor(graphic, space), vertices, triangles);
    }

    private static SpineUICharacterRepresentation RigOnStage(
        IEnvironmentManager stage, string characterId)
    {
        var slot = stage?.StageSlotFor(characterId);
        return slot != null ? slot.Spine() : null;
    }

    private CanvasPointMap MapFor(SkeletonGraphic graphic, RectTransform space)
    {
        return throughScreen
            ? CanvasPointMap.Across(graphic.transform, space)
            : CanvasPointMap.Local(space);
    }

    /// <summary>
    /// The head bone, looked up once per skeleton and found again when the
    /// graphic's skeleton changes.
    /// </summary>
    private Bone HeadOf(SkeletonGraphic graphic)
    {
        var skeleton = graphic.Skeleton;
        // A cached bone is reused only while the graphic still has the same skeleton instance; a
        // swapped skeleton is searched again.
        if (heads.TryGetValue(graphic, out var found) && ReferenceEquals(found.skeleton, skeleton))
            return found.bone;
        // The cache is cleared outright once it holds 16 graphics, so it never grows past that.
        if (heads.Count >= 16) heads.Clear();   // rigs come and go; never a trophy case
        var head = SpineHeadBone.Find(skeleton);
        heads[graphic] = (skeleton, head);
        return head;
    }

    private bool TryRig(string characterId, out SpineUICharacterRepresentation rig, out SkeletonGraphic graphic)
    {
        rig = null;
        graphic = null;
        if (string.IsNullOrEmpty(characterId)) return false;

        rig = rigOf(characterId);
        graphic = rig != null && rig.spineUIAnimationController != null
            ? rig.spineUIAnimationController.skeletonGraphic
            : null;
        // A rig whose graphic is inactive or disabled counts as absent.
        return graphic != null && graphic.isActiveAndEnabled;
    }
}

public readonly struct StageSpeakerPlacement
{
    public StageSpeakerPlacement(Rect bounds, Vector2 head, bool facingRight)
    {
        Bounds = bounds;
        Head = head;
        FacingRight = facingRight;
    }

    /// <summary>The silhouette, in the prompt canvas's local space.</summary>
    public Rect Bounds { get; }

    /// <summary>Where the head is, in the same space.</summary>
    public Vector2 Head { get; }

    /// <summary>Whether the character faces right.</summary>
    public bool FacingRight { get; }
}
