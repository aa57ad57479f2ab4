using UnityEngine;

public static class InGameCodeBannerAnchors
{
    /// <summary>The 1.5% margin from the bottom edge.</summary>
    public const float BottomMargin = 0.015f;

    /// <summary>The anchors for the placement over a board's authored rect.</summary>
    public static (Vector2 Min, Vector2 Max) For(
        InGameCodePlacement placement,
        Vector2 authoredMin,
        Vector2 authoredMax)
    {
        // Every placement but BottomCenter keeps the authored anchors unchanged.
        if (placement != InGameCodePlacement.BottomCenter)
        {
            return (authoredMin, authoredMax);
        }

        Vector2 size = authoredMax - authoredMin;
        // Keeps the authored size, centers it and sits it on the margin, e.g. width 0.2 gives x
        // from 0.4 to 0.6 and y from 0.015.
        Vector2 min = new Vector2(0.5f - size.x / 2f, BottomMargin);
        return (min, min + size);
    }
}
