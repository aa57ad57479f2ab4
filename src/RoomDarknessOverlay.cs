/*
 * Attach returns null for any camera and creates no overlay.
 */
using UnityEngine;

public static class RoomDarknessOverlay
{
  public static CameraFrustumQuad Attach(Camera camera)
  {
    return null;
  }
}
