using UnityEngine;

/// <summary>
/// Rotates the sprite plane about its vertical axis so it always faces the camera's horizontal
/// direction, then tilts it about its own local X by an angle derived from the camera's current
/// pitch.
///
/// Two-step rather than one `camera.rotation * correction`: the horizontal yaw must stay perfectly
/// vertical no matter how far the tilt goes, or the sprite visibly shears into an oblique parallelogram.
/// </summary>
public class GridSpriteBillboard : MonoBehaviour
{
    void LateUpdate()
    {
        var cam = Camera.main;
        if (cam == null)
            return;

        var facing = cam.transform.forward;
        facing.y = 0;
        // Looking straight down leaves no horizontal direction, so the previous rotation is kept.
        if (facing.sqrMagnitude < 0.001f)
            return;

        transform.rotation = Quaternion.LookRotation(facing) * Quaternion.Euler(
            GridBillboardTilt.ComputeAngle(transform.position, cam, -25f), 0f, 0f);
    }
}
