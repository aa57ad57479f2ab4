using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Trims a lobby HorizontalLayoutGroup that would run under the panels at either
/// edge of the screen, lifts it to keep a line in place, and puts the very same
/// group back when asked.
///
/// Scale = min(largest, (screenWidth * (1 − 2·inset) − 2·reach) / contentWidth)
/// </summary>
public sealed class PauseGridFit
{
    /// <summary>The horizontal reach kept clear at each edge while paused.</summary>
    public const float PausedReach = 98f;

    /// <summary>The horizontal reach kept clear at each edge in the lobby.</summary>
    public const float LobbyReach = 66f;

    /// <summary>The largest scale the row takes while paused.</summary>
    public const float PausedScale = 0.875f;

    /// <summary>
    /// While paused, the height above the row's bottom padding that stays in
    /// place as the row scales.
    /// </summary>
    public const float NameLine = 82f;

    /// <summary>The extra lift given to the row in the lobby.</summary>
    public const float LobbyLift = 14f;

    /// <summary>
    /// The row currently scaled, and its position before any lift; Restore puts back exactly these.
    /// </summary>
    RectTransform grid;
    Vector2 restPosition;

    /// Minimum scale for a requested horizontal reach, capped at "largest".
    public static float Scale(float contentWidth, float screenWidth, float inset,
        float reach, float largest = 1f)
    {
        // Example: screen 1920, inset 0.05, reach 98 gives 1920·0.9 − 196 = 1532; content 1600
        // gives 0.9575, capped by largest.
        float available = screenWidth * (1f - 2f * inset) - 2f * reach;
        // Empty rows take the largest scale, with no division by zero.
        if (contentWidth <= 0f) return largest;
        return Mathf.Min(largest, available / contentWidth);
    }

    /// <summary>
    /// The raise that keeps a line, given as its height above the bottom, in place
    /// while the rect scales about its pivot (pivotY as a fraction of the height).
    /// </summary>
    public static float KeepLine(float scale, float height, float pivotY, float lineAboveBottom)
        => (1f - scale) * (lineAboveBottom - height * pivotY);

    /// <summary>
    /// `paused` selects the mode: paused rows use PausedReach, scale at most to
    /// PausedScale and keep the name line in place; lobby rows use LobbyReach and
    /// keep their foot in place, lifted by LobbyLift.
    /// </summary>
    public void Apply(HorizontalLayoutGroup row, bool paused)
    {
        // Width is measured against the row's parent rect; without a parent nothing changes.
        var tr = row != null ? row.transform as RectTransform : null;
        var screen = tr as RectTransform;
        if (screen != null && tr != null) screen = screen.parent as RectTransform; // the region borrows from the screen
        if (screen == null) return;

        // A different row first restores the old one, so one instance never leaves two rows
        // scaled.
        if (grid != tr)
        {
            Restore();
            grid = tr;
            restPosition = tr.anchoredPosition;
        }

        float reach = paused ? PausedReach : LobbyReach;
        float scale = Scale(ContentWidth(row), screen.rect.width, 0.05f, reach, paused ? PausedScale : 1f);
        float h = tr.rect.height;
        // Example: scale 0.9, height 200, pivot 0.5, line 100 gives 0.1·(100 − 100) = 0, no lift.
        float lift = paused
            ? KeepLine(scale, h, tr.pivot.y, row.padding.bottom + NameLine)
            : KeepLine(scale, h, tr.pivot.y, 0f) + LobbyLift;
        tr.localScale = new Vector3(scale, scale, 1f);
        tr.anchoredPosition = restPosition + new Vector2(0f, lift);
    }

    public void Restore()
    {
        if (grid == null) return;
        grid.localScale = Vector3.one;
        grid.anchoredPosition = restPosition;
        grid = null;
    }

    static float ContentWidth(HorizontalLayoutGroup row)
    {
        float w = row.padding.left + row.padding.right;
        int count = 0;
        foreach (RectTransform child in row.transform)
        {
            // Inactive children and those ignoring layout take no width, matching how the group
            // lays out.
            if (!child.gameObject.activeSelf) continue;
            var le = child.GetComponent<LayoutElement>();
            if (le != null && le.ignoreLayout) continue; // the group reckons no space for these
            w += child.rect.width;
            count++;
        }
        // Spacing lies between children only: n children have n − 1 gaps.
        if (count > 1) w += row.spacing * (count - 1);
        return w;
    }
}
