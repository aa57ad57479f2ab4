using UnityEngine;

/// <summary>
/// Tilt angle for billboard environment pieces facing the level camera.
/// </summary>
public static class GridBillboardTilt
{
    public const float DefaultMaxAngle = -25f;

    /// <summary>
    /// Tilt angle for a target point, scaled by how steeply the camera looks at
    /// it: 0 when the target is level with the camera, maxAngle when it sits
    /// straight below or above. Null camera returns 0.
    /// </summary>
    public static float ComputeAngle(Vector3 targetPosition, Camera camera, float maxAngle = DefaultMaxAngle)
    {
        if (camera == null)
        {
            return 0f;
        }

        Vector3 toTarget = targetPosition - camera.transform.position;
        Vector3 horizontal = new Vector3(toTarget.x, 0f, toTarget.z);
        if (horizontal.magnitude < 0.001f)
        {
            // A target straight above or below the camera has no horizontal direction, so it gets
            // the full tilt.
            return maxAngle;
        }

        // The tilt scales with the sine of the elevation angle, so it is symmetric above and
        // below. Example: a target 45 degrees below gives about 0.707 * -25, which is about -17.7
        // degrees.
        return Mathf.Clamp01(Mathf.Abs(toTarget.y) / toTarget.magnitude) * maxAngle;
    }
}
