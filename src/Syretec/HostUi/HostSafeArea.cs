using UnityEngine;

namespace Syretec.HostUi
{
    /// <summary>
    /// Pulls the rect in by 5% of its parent on each side. It is applied once, when the component is enabled.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [ExecuteAlways]
    public sealed class HostSafeArea : MonoBehaviour
    {
        private void OnEnable()
        {
            Apply();
        }

        private void Apply()
        {
            var rect = (RectTransform)transform;
            const float inset = 0.05f;
            // The anchors sit at 5% and 95% of the parent, so with zero offsets the rect tracks
            // any parent size, e.g. a 1000 px wide parent leaves 900 px.
            rect.anchorMin = new Vector2(inset, inset);
            rect.anchorMax = new Vector2(1f - inset, 1f - inset);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
