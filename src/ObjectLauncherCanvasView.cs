using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A UI RawImage that displays the shared ObjectLauncherViewTexture.
/// </summary>
public class ObjectLauncherCanvasView : MonoBehaviour
{
    [SerializeField] private RawImage rawImage;

    private void Start()
    {
        if (ObjectLauncherManager.Instance == null || rawImage == null)
        {
            return;
        }
        // The shared texture is read once here, so a later replacement of it is not picked up.
        rawImage.texture = ObjectLauncherManager.Instance.ObjectLauncherViewTexture;
    }

    /// <summary>
    /// Shows or hides the raw image.
    /// </summary>
    public void SetRawImageEnabled(bool enabled)
    {
        if (rawImage == null)
        {
            return;
        }
        rawImage.enabled = enabled;
    }
}
