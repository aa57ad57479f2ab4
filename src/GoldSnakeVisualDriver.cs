using UnityEngine;
using Syretec;

/// <summary>
/// Goldsnake-specific visual adjustments layered on top of a GridCharacterVisual: a shadow wider
/// than the grid tile for the snake's wide body, and an overhead health bar lifted above and behind
/// the snake so it doesn't occlude its face or clash with items overlaid on its head.
///
/// Intro "scream crane": ScreamCraneWorldLookPoint exposes a procedural offset curve in this
/// actor's local space, converted to a world look point.
/// </summary>
public class GoldSnakeVisualDriver : MonoBehaviour
{
    [Header("Shadow")]
    [SerializeField] private float shadowCellsWide;
    [SerializeField] private float shadowCellsDeep;

    [Header("Visuals")]
    [SerializeField] private SkinnedMeshRenderer bodyRenderer;
    [SerializeField] private Transform mouthBone;
    [Header("Intro scream crane")]
    [SerializeField] private Vector3AnimationCurve screamCraneLocal;

    /// <summary>
    /// Without a curve this returns a small positive duration rather than zero.
    /// </summary>
    public float ScreamCraneSeconds => screamCraneLocal != null ? screamCraneLocal.Duration : 0.01f;

    public Vector3 ScreamCraneWorldLookPoint(float normalizedT)
    {
        Vector3 offsetLocal = screamCraneLocal != null
            ? screamCraneLocal.Evaluate(normalizedT)
            : Vector3.zero;
        // The local offset is rotated by the actor's orientation, so the look point turns with the
        // snake.
        return transform.position + transform.rotation * offsetLocal;
    }

    public Vector3 MouthWorldPosition
    {
        get
        {
            Bounds b = bodyRenderer ? bodyRenderer.bounds : new Bounds();
            if (mouthBone != null)
            {
                // Trust the mouth bone only if it actually sits above the body's own vertical center
                // per its renderer bounds; otherwise fall back to the top of the body bounds below.
                Vector3 bonePos = mouthBone.position;
                // Without a body renderer, the bounds check is skipped and the bone is used
                // whatever its height.
                if (bodyRenderer == null || bonePos.y >= b.center.y) return bonePos;
            }
            if (bodyRenderer != null)
            {
                // Sit the mouth up near the very top of the snake's body — the head/jaws — rather
                // than its vertical center, slightly below the top bound.
                return new Vector3(b.center.x, b.max.y - b.extents.y * 0.15f, b.center.z);
            }
            // Last fallback when there is no bone or renderer: two units above the pivot, scaled
            // by the local Y scale.
            return transform.position + Vector3.up * (2f * transform.localScale.y);
        }
    }

    private void Start()
    {
        GridCharacterVisual visual = GetComponentInParent<GridCharacterVisual>();
        // The shadow and overhead offsets only apply when a GridCharacterVisual is on this object
        // or a parent.
        if (visual == null) return;

        // The shadow size is in grid cells, so it can be wider than a single tile.
        visual.SetShadowScale(shadowCellsWide, shadowCellsDeep);
        visual.SetOverheadUIOffset(overheadUIOffset);
    }

    [SerializeField] private Vector3 overheadUIOffset = new Vector3(0f, 3.5f, -2f);
}
