using UnityEngine;

/// <summary>
/// Seam between world space and a canvas.
///
/// In Overlay mode no camera is used for the canvas; in Screen Space - Camera and World Space
/// the root canvas's worldCamera is used.
/// </summary>
public static class CanvasScreen
{
    /// <summary>The camera a canvas renders screen through, or null if it does not (Overlay).</summary>
    public static Camera EyeOf(Transform part)
    {
        var canvas = ScreenRootOf(part);
        // Overlay canvases project without a camera, so null is the expected result there, not a
        // failure.
        return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
    }

    /// <summary>
    /// Whether the canvas screening this part can reach a screen at all. In Overlay there is
    /// always such a screen; in Screen Space - Camera and World Space only once worldCamera
    /// is bound.
    /// </summary>
    public static bool IsSeen(Transform part)
    {
        var canvas = ScreenRootOf(part);

        return canvas != null && (canvas.renderMode == RenderMode.ScreenSpaceOverlay || canvas.worldCamera != null);
    }

    /// <summary>
    /// The root canvas of the canvas a part sits under, or null if it has none.
    /// </summary>
    static Canvas ScreenRootOf(Transform part)
    {
        // Nested canvases defer to their root for render mode and camera, so the search climbs to
        // rootCanvas.
        var canvas = part != null ? part.GetComponentInParent<Canvas>() : null;

        return canvas != null ? canvas.rootCanvas : null;
    }

    public static Vector2 ToLocal(Vector3 world, Camera from, RectTransform into)
    {
        // Projects with the source camera, then unprojects with the target canvas's own camera;
        // the two may differ.
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(from, world);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(into, screen, EyeOf(into), out Vector2 local);

        return local;
    }
}

/// <summary>
/// World position to coordinates in a reference space, resolved once: either a plain
/// InverseTransformPoint, or a projection through the screen into a canvas rect.
/// </summary>
public readonly struct CanvasPointMap
{
    readonly Transform into;

    readonly RectTransform screenSpace;
    readonly Camera from;

    readonly bool seen;

    /// <summary>
    /// Built only through Local or Across, so screenSpace is null exactly in the Local case.
    /// </summary>
    CanvasPointMap(Transform into, RectTransform screenSpace, Camera from, bool seen)
    {
        this.into = into;
        this.screenSpace = screenSpace;
        this.from = from;
        this.seen = seen;
    }

    /// Direct transform into the local coordinates of the given space.
    public static CanvasPointMap Local(Transform space) => new CanvasPointMap(space, null, null, true);

    /// Into the given rect, projecting through the part's screening canvas.
    public static CanvasPointMap Across(Transform part, RectTransform space) =>
        new CanvasPointMap(space, space, CanvasScreen.EyeOf(part), CanvasScreen.IsSeen(part));

    /// <summary>
    /// Local maps are always seen; Across maps are seen only if the part's canvas could reach a
    /// screen when the map was built.
    /// </summary>
    public bool IsValid => into != null && seen;
    public Transform Space => into;

    public Vector2 ToLocal(Vector3 world)
    {
        // A null screenSpace means Local, so the point goes straight through
        // InverseTransformPoint.
        return screenSpace == null
            ? (Vector2)into.InverseTransformPoint(world)
            : CanvasScreen.ToLocal(world, from, screenSpace);
    }
}
