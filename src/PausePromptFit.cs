using DG.Tweening;
using Syretec;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The pause prompt rail: it keeps its seat at the axis, squeezes its labels' columns
/// when it is wider than the room left short of the book's bookmarks, and steps aside
/// from a raised seat's card, sliding to its new spot when motion allows.
/// </summary>
public sealed class PausePromptFit : MonoBehaviour
{
    /// <summary>The book's bookmarks (Body/Bookmarks): the rail ends this component's clearance short of the first.</summary>
    [Tooltip("The book's bookmarks (Body/Bookmarks): the rail ends this component's clearance short of the first.")]
    [SerializeField] private RectTransform bookmarks;
    /// <summary>Room left between the rail's right cap and the first bookmark (reference px).</summary>
    [Tooltip("Room left between the rail's right cap and the first bookmark (reference px).")]
    [SerializeField] private float clearance = 24f;
    /// <summary>Room kept between the rail and a raised seat it steps aside from (reference px; the rail hangs above the seat's card).</summary>
    [Tooltip("Room kept between the rail and a raised seat it steps aside from (reference px; the rail hangs above the seat's card).")]
    [SerializeField] private float seatClearance = 8f;
    /// <summary>How far left of the axis the rail may reach while it stands aside (the book's foot, less a margin; reference px).</summary>
    [Tooltip("How far left of the axis the rail may reach while it stands aside (the book's foot, less a margin; reference px).")]
    [SerializeField] private float leftReach = 505f;
    /// <summary>A slide's length (seconds).</summary>
    public const float SlideDuration = 0.16f;

    private readonly Vector3[] corners = new Vector3[4];
    private bool localeChanged;
    /// <summary>
    /// The raised seat's card to step aside from; once set, LateUpdate keeps the rail clear of it
    /// each frame.
    /// </summary>
    private RectTransform avoiding;
    private Tween slide;

    /// <summary>
    /// How far the columns may keep their measure when the rail is this much wider than
    /// its room: one factor for all of them, and 1 when the room holds it.
    /// </summary>
    public static float Share(float width, float labels, float room)
    {
        if (width <= room || labels <= 0f) return 1f;
        // The fixed part (width minus labels) keeps its size; the labels take what room remains.
        // Width 500, labels 300, room 400 gives (400 - 200) / 300 = 0.67.
        return Mathf.Clamp01((room - (width - labels)) / labels);
    }

    /// <summary>
    /// The rail's centre, pulled back to `right` when the axis would leave it beyond it.
    /// </summary>
    public static float Centre(float width, float axis, float right)
    {
        var centre = axis + width * 0.5f;
        // Only moves the rail when its right edge would pass the limit: width 200, axis 0, right
        // 80 gives 80 - 100 = -20.
        return centre <= right ? axis : right - width * 0.5f;
    }

    /// <summary>
    /// The centre a raised seat asks of a rail `width` wide: unchanged when the seat is
    /// clear of it, else pressed to whichever side it fits with the least travel, inside
    /// `left`..`right`.
    /// </summary>
    public static float Beside(float width, float centre, float seatMin, float seatMax,
        float left, float right)
    {
        var half = width * 0.5f;
        // Seat already clear on either side: no move.
        if (centre + half <= seatMin || centre - half >= seatMax) return centre;
        var leftStep = seatMax + half;
        var rightStep = seatMin - half;
        // Half-pixel tolerance, so an exact fit is not lost to float rounding.
        var leftFits = leftStep + half <= right + 0.5f;
        var rightFits = rightStep - half >= left - 0.5f;
        if (leftFits && rightFits)
            return Mathf.Abs(leftStep - centre) <= Mathf.Abs(centre - rightStep)
                ? leftStep : rightStep;
        if (leftFits) return leftStep;
        // If neither side fits the rail stays where it was, over the seat.
        return rightFits ? rightStep : centre;
    }

    private void OnEnable() => Localization.OnLocaleChanged += OnLocaleChanged;
    private void OnDisable() => Localization.OnLocaleChanged -= OnLocaleChanged;
    // Refit in LateUpdate, once the labels have respelled.
    private void OnLocaleChanged() => localeChanged = true;

    private void LateUpdate()
    {
        if (localeChanged)
        {
            // Cleared before fitting; a locale change refits snapped and skips this frame's seat
            // check.
            localeChanged = false;
            Fit(false);
            return;
        }
        // A running slide is left to finish before the target is checked again.
        if (avoiding == null || (slide != null && slide.IsActive())) return;
        var rail = (RectTransform)transform;
        var x = Place(rail);
        // Only differences over half a pixel move it, so float jitter never starts a slide.
        if (Mathf.Abs(rail.anchoredPosition.x - x) > 0.5f) Move(rail, x, true);
    }

    /// <summary>
    /// Fit while stepping aside from a raised seat's card: the rail slides as well as
    /// the labels squeeze.
    /// </summary>
    public void Fit(RectTransform seat, bool animate)
    {
        avoiding = seat;
        Fit(animate);
    }

    /// <summary>Fit after the menu restates the labels.</summary>
    public void Fit() => Fit(false);

    private void Fit(bool animate)
    {
        var rail = (RectTransform)transform;
        var labels = GetComponentsInChildren<HostUiText>(false);
        // Reset first so the squeeze is measured from full width, never from a previous squeeze.
        foreach (var label in labels) label.ColumnScale = 1f;
        // Measure the rail at full column width before deciding on a squeeze.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rail);
        var room = RightLimit(rail);
        var axis = 0f;
        if (!float.IsPositiveInfinity(room))
        {
            // The rail is centred on the axis, so it may be twice the right room wide. Room 400
            // from axis 0 gives 800.
            var extent = 2f * (room - axis);
            var widths = 0f;
            foreach (var label in labels) widths += ((RectTransform)label.transform).rect.width;
            var share = Share(rail.rect.width, widths, extent);
            if (share < 1f)
            {
                foreach (var label in labels) label.ColumnScale = share;
                // The rail's width changes with the columns, so it is rebuilt before it is placed.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rail);
            }
        }
        Move(rail, Place(rail), animate);
    }

    /// <summary>The rail's centre on this overlay: its seat at the axis, within its room (Beside).</summary>
    private float Place(RectTransform rail)
    {
        var limit = RightLimit(rail);
        var restAt = Centre(rail.rect.width, 0f, limit);
        var parent = rail.parent as RectTransform;
        // With no bookmarks the limit is infinite and there is no range to step aside in.
        if (avoiding == null || parent == null || float.IsPositiveInfinity(limit)) return restAt;
        avoiding.GetWorldCorners(corners);
        var seatMin = Across(corners[0], avoiding, parent) - seatClearance;
        var seatMax = Across(corners[2], avoiding, parent) + seatClearance;
        return Beside(rail.rect.width, restAt, seatMin, seatMax, -leftReach, limit);
    }

    /// <summary>
    /// Carry the rail to its new spot: animated with an ease-out when asked and motion
    /// is on, else snapped.
    /// </summary>
    private void Move(RectTransform rail, float x, bool animate)
    {
        // Any slide in flight is killed first, so two tweens never fight over the position.
        slide?.Kill();
        if (animate && HostUiMotion.Enabled && isActiveAndEnabled &&
            !Mathf.Approximately(rail.anchoredPosition.x, x))
        {
            // Ignores the time scale so it still plays while paused; the link kills it with this
            // object.
            slide = rail.DOAnchorPosX(x, SlideDuration).SetEase(Ease.OutCubic).SetUpdate(true)
                .SetLink(gameObject);
            return;
        }
        rail.anchoredPosition = new Vector2(x, rail.anchoredPosition.y);
    }

    /// <summary>A world point's x, in the reference canvas's pixels, about its middle.</summary>
    public static float Across(Vector3 world, Transform from, RectTransform into)
    {
        var eye = CanvasScreen.EyeOf(from);
        return CanvasScreen.ToLocal(world, eye, into).x - into.rect.center.x;
    }

    /// <summary>
    /// The rail's right packing limit, in the rail's parent's pixels about its middle,
    /// or infinity when this instance pairs with no bookmarks.
    /// </summary>
    private float RightLimit(RectTransform rail)
    {
        var parent = rail.parent as RectTransform;
        if (bookmarks == null || parent == null) return float.PositiveInfinity;
        // The bookmarks' layout is settled first so their corners are current.
        LayoutRebuilder.ForceRebuildLayoutImmediate(bookmarks);
        var near = float.PositiveInfinity;
        foreach (RectTransform bookmark in bookmarks)
        {
            if (!bookmark.gameObject.activeInHierarchy) continue;
            bookmark.GetWorldCorners(corners);
            // Corner 0 is the bottom-left; the nearest left edge among active bookmarks sets the
            // limit.
            near = Mathf.Min(near, parent.InverseTransformPoint(corners[0]).x);
        }
        return float.IsPositiveInfinity(near) ? near : near - clearance - parent.rect.center.x;
    }

}
