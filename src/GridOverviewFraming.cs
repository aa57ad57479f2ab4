using UnityEngine;

/// <summary>
/// Pulling back with the Overview button can raise the far wall into view. The lift is
/// corrected by moving the virtual camera. These helpers do the corrective math.
/// </summary>
public static class GridOverviewFraming
{
    /// <summary>
    /// Depth of the back wall from the grid center: half of the (height - 2) interior rows.
    /// </summary>
    public static float BackWallDepth(int gridHeight, float cellSize)
    {
        // For gridHeight 10 and cellSize 1, the depth is 4.
        return (gridHeight - 2) * 0.5f * cellSize;
    }

    /// <summary>
    /// The boom length and aim rise that lift the far wall's top edge by the given amount,
    /// while keeping the floor line where the default framing put it. The required boom
    /// length is bisected between 16 and 64. Returns (16, 0) when there is no lift.
    /// </summary>
    public static (float boom, float aimRise) Compute(float backWallLift, float backWallDepth)
    {
        // With no lift the default framing stands: boom 16, no rise.
        if (backWallLift <= 0f)
            return (16f, 0f);

        (float topEdge, float floorLine) = FrameEdges(
            16f,
            0f,
            backWallDepth);

        float required = topEdge + backWallLift;
        float lo = 16f;

        // Bisect the boom until the far edge (with its floor-preserving rise) reaches the required height.
        float hi = 64f;
        // 40 halvings shrink the 48-unit range far below float precision, so hi is the smallest
        // boom found that meets the height.
        for (int i = 0; i < 40; i++)
        {
            float mid = (lo + hi) * 0.5f;
            float rise = RiseKeepingFloorLine(mid, floorLine);
            (float midTopEdge, _) = FrameEdges(mid, rise, backWallDepth);
            // Keeping hi on success means the returned boom always reaches the required height, if
            // 64 does.
            if (midTopEdge >= required)
                hi = mid;
            else
                lo = mid;
        }

        float boom = hi;
        return (boom, RiseKeepingFloorLine(boom, floorLine));
    }

    /// <summary>
    /// Height of the far band edge and position of the floor line, for a given boom length
    /// and aim rise, with the camera at a 45 degree elevation.
    /// </summary>
    private static (float topEdge, float floorLine) FrameEdges(float boomLength, float aimRise, float backWallDepth)
    {
        float el = 45f * Mathf.Deg2Rad;
        float aimHeight = aimRise + boomLength * Mathf.Sin(el);
        float eyeZ = -1f - boomLength * Mathf.Cos(el);

        // Angle below horizontal from the eye to a point 2.2 above the aim base.
        float nDown = Mathf.Atan2(boomLength * Mathf.Sin(el) - 2.2f, boomLength * Mathf.Cos(el));
        float half = 0.28797933f;

        // The far edge uses the top of the view (nDown minus half), the floor line uses the bottom
        // (nDown plus half).
        float topEdge = aimHeight - (backWallDepth - eyeZ) * Mathf.Tan(nDown - half);
        float floorLine = eyeZ + aimHeight / Mathf.Tan(nDown + half);
        return (topEdge, floorLine);
    }

    /// <summary>
    /// The rise that keeps the floor line (ground intersection of the frame's bottom edge)
    /// fixed for a given boom length.
    /// </summary>
    private static float RiseKeepingFloorLine(float boomLength, float floorLine)
    {
        float el = 45f * Mathf.Deg2Rad;
        float eyeZ = -1f - boomLength * Mathf.Cos(el);
        float nDown = Mathf.Atan2(boomLength * Mathf.Sin(el) - 2.2f, boomLength * Mathf.Cos(el));
        float half = 0.28797933f;
        // Solves the floor-line formula of FrameEdges for the aim rise at this boom length.
        return (floorLine - eyeZ) * Mathf.Tan(nDown + half) - boomLength * Mathf.Sin(el);
    }
}
