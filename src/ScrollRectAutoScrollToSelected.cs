/*
 * Each frame, while UI navigation is active, keeps the selected item under the content fully
 * visible. The item's and the content's rects are carried into viewport-local space through
 * RectExtensions, so all edges compare in one frame. Any overflow past the viewport's top or
 * bottom is divided by the content's scrollable height into a normalized step. That step is
 * applied directly, or through SmoothScrollRect when smoothing is on.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

///<summary>Automatically scrolls a ScrollRect so the selected item is fully visible.</summary>
[RequireComponent(typeof(ScrollRect))]
public class ScrollRectAutoScrollToSelected : MonoBehaviour
{
    /// <summary>The ScrollRect containing the content.</summary>
    [SerializeField] private ScrollRect scrollRect;

    /// <summary>The RectTransform of the viewport (e.g. ScrollContainer).</summary>
    [SerializeField] private RectTransform viewportRectTransform;

    /// <summary>The RectTransform of the content.</summary>
    [SerializeField] private RectTransform contentRectTransform;

    /// <summary>The RectTransform of the selected item.</summary>
    private RectTransform selectedRectTransform;

    private void Update()
    {
        // Only follow the selection while UI navigation is active.
        if (RewiredInputHandler.Instance != null && !RewiredInputHandler.Instance.IsUINavigationActive)
            return;

        GameObject selectedGameObject = EventSystem.current.currentSelectedGameObject;
        if (selectedGameObject == null)
            return;

        if (!selectedGameObject.transform.IsChildOf(contentRectTransform))
            return;

        selectedRectTransform = selectedGameObject.GetComponent<RectTransform>();

        Rect viewportRect = viewportRectTransform.rect;
        // Local rect to world corners, then into viewport-local space, so its edges line up with
        // viewportRect.
        Rect selectedRect = selectedRectTransform.rect.Transform(selectedRectTransform).InverseTransform(viewportRectTransform);

        // deltaTop is positive when the item pokes above the viewport; deltaBottom is positive
        // when it pokes below.
        float deltaTop = selectedRect.yMax - viewportRect.yMax;
        float deltaBottom = viewportRect.yMin - selectedRect.yMin;

        // Clamp invalid values so the selected content is definitely visible
        if (deltaTop < 0f)
        {
            deltaTop = 0f;
        }

        if (deltaBottom < 0f)
        {
            deltaBottom = 0f;
        }

        // An overflow at the top wins. An overflow at the bottom turns negative, lowering the
        // normalized position, where 0 is the bottom.
        float deltaMax = deltaTop > 0f ? deltaTop : -deltaBottom;
        if (deltaMax == 0f)
        {
            return;
        }

        Rect contentRect = contentRectTransform.rect.Transform(contentRectTransform).InverseTransform(viewportRectTransform);
        // Scrollable range in pixels: content 1000 tall in a 400 viewport gives 600, so a 60-pixel
        // overflow above moves the position up by 0.1.
        float max = contentRect.height - viewportRect.height;

        float normalizedDelta = 1 / max;

        float newNormalized = scrollRect.verticalNormalizedPosition + deltaMax * normalizedDelta;
        newNormalized = Mathf.Clamp01(newNormalized);

        if (scrollRect is SmoothScrollRect smoothScrollRect && smoothScrollRect.SmoothScrollingEnabled)
        {
            smoothScrollRect.SmoothScrollToVerticalPosition(newNormalized, smoothScrollRect.SmoothTimeSelectableNavigation);
        }
        else
        {
            scrollRect.verticalNormalizedPosition = newNormalized;
        }
    }
}

internal static class RectExtensions
{
    /// <summary>
    /// Maps only the min and max corners, so the result is the box spanned by those two points.
    /// </summary>
    public static Rect Transform(this Rect r, Transform transform)
    {
        return new Rect
        {
            min = transform.TransformPoint(r.min),
            max = transform.TransformPoint(r.max)
        };
    }

    public static Rect InverseTransform(this Rect r, Transform transform)
    {
        return new Rect
        {
            min = transform.InverseTransformPoint(r.min),
            max = transform.InverseTransformPoint(r.max)
        };
    }
}
