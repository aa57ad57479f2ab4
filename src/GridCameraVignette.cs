/// <summary>Legacy integration point; attaches nothing and returns null.</summary>
public static class GridCameraVignette
{
	/// <summary>
	/// Kept so existing callers still compile; callers must handle the null result.
	/// </summary>
	public static CameraFrustumQuad Attach(UnityEngine.Camera camera) => null;
}
