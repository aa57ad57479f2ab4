using UnityEngine;

/// <summary>
/// Root of the painting prefab. Shows a drawing on a <see cref="SpriteRenderer"/>
/// "CanvasSurface" child, created on demand, scaled so the drawing's longer side spans
/// a fixed world size.
/// </summary>
public class PaintingCanvasView : MonoBehaviour
{
    [SerializeField] private SpriteRenderer canvasRenderer;

    /// <summary>World size the drawing's longer side is scaled to.</summary>
    private const float CanvasWorldSize = 0.9f;
    /// <summary>
    /// These are local offsets of the surface from the prefab root: up, and slightly forward.
    /// </summary>
    private const float CanvasLocalHeight = 1.2f;
    private const float CanvasLocalForward = 0.06f;

    public bool HasDrawing => canvasRenderer != null && canvasRenderer.enabled && canvasRenderer.sprite != null;

    public void SetDrawing(Sprite sprite)
    {
        if (sprite == null)
        {
            // Clearing does not create the renderer. It hides it and drops the sprite so
            // HasDrawing reads false.
            if (canvasRenderer != null) { canvasRenderer.sprite = null; canvasRenderer.enabled = false; }
            return;
        }
        EnsureRenderer();
        canvasRenderer.sprite = sprite;
        canvasRenderer.enabled = true;
        // Scale by the longer side so the drawing keeps its aspect.
        Vector3 size = sprite.bounds.size;
        float longer = Mathf.Max(size.x, size.y);
        // A sprite with zero-size bounds keeps scale 1, which avoids dividing by zero. A 2x1
        // sprite gets 0.45, so its 2-unit side spans 0.9.
        float scale = longer > 0f ? CanvasWorldSize / longer : 1f;
        canvasRenderer.transform.localScale = Vector3.one * scale;
    }

    private void EnsureRenderer()
    {
        if (canvasRenderer != null) return;
        var canvasObject = new GameObject("CanvasSurface");
        // worldPositionStays false makes the local position below relative to the painting root.
        canvasObject.transform.SetParent(transform, false);
        canvasObject.transform.localPosition = new Vector3(0f, CanvasLocalHeight, CanvasLocalForward);
        canvasObject.transform.localRotation = Quaternion.identity;
        canvasRenderer = canvasObject.AddComponent<SpriteRenderer>();
    }
}
