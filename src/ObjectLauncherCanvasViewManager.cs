/*
 * Shows the launcher view texture in at most one of two canvas views, one above and one below the
 * player grid, and switches the launcher manager's view visibility to match. A layering position
 * with no assigned view logs a warning and hides both views instead.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Manages which ObjectLauncherCanvasView to display in the central location in the battle / sequential dice roll scene
/// </summary>
public class ObjectLauncherCanvasViewManager : MonoBehaviour
{
    public enum LauncherViewLayeringPosition
    {
        Above,
        BelowPlayerGrid
    }

    [SerializeField] private ObjectLauncherCanvasView canvasViewAbove;
    [SerializeField] private ObjectLauncherCanvasView canvasViewBelowPlayerGrid;

    public Transform AboveViewTransform => this.canvasViewAbove ? this.canvasViewAbove.transform : null;

    /// <summary>
    /// Shows the RawImage for the given layering position and hides the other.
    /// </summary>
    public void ShowAtPosition(LauncherViewLayeringPosition layeringPosition)
    {
        ObjectLauncherCanvasView viewToShow = GetViewForLayeringPosition(layeringPosition);

        if (viewToShow == null)
        {
            Debug.LogWarning($"[ObjectLauncherViewHandler] No ObjectLauncherCanvasView found for layering position {layeringPosition}.", this);
            HideAll();
            return;
        }

        // Each view is enabled only if it is the chosen one, so showing one position disables the
        // other.
        this.canvasViewAbove?.SetRawImageEnabled(viewToShow == this.canvasViewAbove);
        this.canvasViewBelowPlayerGrid?.SetRawImageEnabled(viewToShow == this.canvasViewBelowPlayerGrid);

        // The manager's view is turned on only after the raw images are set, and HideAll turns it
        // off again.
        ObjectLauncherManager.SetViewVisible(true);
    }

    public void HideAll()
    {
        this.canvasViewAbove?.SetRawImageEnabled(false);
        this.canvasViewBelowPlayerGrid?.SetRawImageEnabled(false);

        ObjectLauncherManager.SetViewVisible(false);
    }

    private ObjectLauncherCanvasView GetViewForLayeringPosition(LauncherViewLayeringPosition layeringPosition)
    {
        switch (layeringPosition)
        {
            case LauncherViewLayeringPosition.Above:
                return this.canvasViewAbove;
            case LauncherViewLayeringPosition.BelowPlayerGrid:
                return this.canvasViewBelowPlayerGrid;
            default:
                // Values outside the enum return null, which makes ShowAtPosition warn and hide
                // everything.
                return null;
        }
    }
}
