/*
 * Replaces a game object's own renderers with one upright sprite. SetDrawing creates a child
 * SpriteRenderer on first use, sizes and lifts it, then disables the host's enabled renderers and
 * remembers them. Passing null instead disables the sprite and re-enables the remembered
 * renderers. While the sprite renderer exists, LateUpdate re-aims it every frame toward the given
 * camera, or Camera.main when none was given.
 */
using System.Collections.Generic;
using UnityEngine;

// Shows a dropped item's drawing as an upright sprite in place of the item's own
// renderers, turned toward the camera the same way a character is.
public class GridDrawnItemView : MonoBehaviour
{
    private const float DrawingWorldSize = 0.7f;
    private const float GroundClearance = 0.15f;

    private SpriteRenderer drawingRenderer;
    private readonly List<Renderer> hiddenHostRenderers = new List<Renderer>();
    private Camera billboardCamera;
    private bool hostArtHidden;

    // True once a sprite is standing in for the host model.
    public bool HasDrawing => drawingRenderer != null && drawingRenderer.enabled && drawingRenderer.sprite != null;

    public SpriteRenderer DrawingRenderer => drawingRenderer;

    public bool HostArtHidden => hostArtHidden;

    public void SetDrawing(Sprite sprite, Camera camera = null)
    {
        billboardCamera = camera;
        if (sprite == null)
        {
            if (drawingRenderer != null)
            {
                drawingRenderer.sprite = null;
                drawingRenderer.enabled = false;
            }

            ShowHostArt();
            return;
        }

        EnsureRenderer();
        drawingRenderer.sprite = sprite;
        drawingRenderer.enabled = true;
        var size = sprite.bounds.size;
        var longSide = Mathf.Max(size.x, size.y);
        // For example, a 2 x 1 sprite gives longSide 2 and scale 0.35, so it draws 0.7 x 0.35.
        // halfHeight is then 0.175 and the child sits at y 0.325, which with a centred pivot puts
        // its bottom edge 0.15 above this object. A zero-size sprite keeps scale 1.
        var scale = longSide > 0f ? DrawingWorldSize / longSide : 1f;
        drawingRenderer.transform.localScale = Vector3.one * scale;
        var halfHeight = size.y * scale * 0.5f;
        drawingRenderer.transform.localPosition = new Vector3(0f, GroundClearance + halfHeight, 0f);
        HideHostArt();
    }

    private void HideHostArt()
    {
        // This guard stops a second SetDrawing from scanning again. The list already holds the
        // hidden set, and a new scan would miss those renderers because they are now disabled.
        if (hostArtHidden)
        {
            return;
        }

        hostArtHidden = true;
        var renderers = GetComponentsInChildren<Renderer>(true);
        foreach (var candidate in renderers)
        {
            // Renderers that are already disabled are skipped, so ShowHostArt never turns on
            // something the host had off. The drawing's own renderer is a child too and must stay
            // on.
            if (candidate == null || candidate == drawingRenderer || !candidate.enabled)
            {
                continue;
            }

            candidate.enabled = false;
            hiddenHostRenderers.Add(candidate);
        }
    }

    private void ShowHostArt()
    {
        foreach (var candidate in hiddenHostRenderers)
        {
            if (candidate != null)
            {
                candidate.enabled = true;
            }
        }

        hiddenHostRenderers.Clear();
        hostArtHidden = false;
    }

    private void EnsureRenderer()
    {
        if (drawingRenderer != null)
        {
            return;
        }

        var surfaceObject = new GameObject("DrawnItemSurface");
        surfaceObject.transform.SetParent(transform, false);
        surfaceObject.transform.localRotation = Quaternion.identity;
        drawingRenderer = surfaceObject.AddComponent<SpriteRenderer>();
    }

    private void LateUpdate()
    {
        if (drawingRenderer == null)
        {
            return;
        }

        // Same facing and tilt as a character: turn about vertical only, then
        // lean by the billboard tilt.
        var viewer = billboardCamera != null ? billboardCamera : Camera.main;
        if (viewer == null)
        {
            return;
        }

        var facing = viewer.transform.forward;
        facing.y = 0f;
        // A camera looking straight down leaves almost no horizontal direction for LookRotation to
        // face, so the previous rotation is kept.
        if (facing.sqrMagnitude < 0.001f)
        {
            return;
        }

        var surface = drawingRenderer.transform;
        var tilt = GridBillboardTilt.ComputeAngle(surface.position, viewer, -25f);

        surface.rotation = Quaternion.LookRotation(facing) * Quaternion.Euler(tilt, 0f, 0f);
    }
}
