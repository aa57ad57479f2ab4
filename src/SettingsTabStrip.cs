using Syretec.HostUi;
using UnityEngine;

/// <summary>
/// A row of book-style tabs along the book's top, laid out from the children's own widths.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public sealed class SettingsTabStrip : MonoBehaviour {
    /// <summary>
    /// The name of the child that frames a tab's visible part.
    /// </summary>
    public const string VisiblePart = "Visible";

    [SerializeField] private float spacing = 10f;

    [Tooltip("How much of a tab's foot the book hides (from the strip's bottom edge up).")]
    [SerializeField] private float tucked = 38f;

    private void LateUpdate() => Layout();

    /// <summary>
    /// Sum the visible tabs' widths and put them back to back, centered on the strip. Screens toggle their own tabs; the strip recenters.
    /// </summary>
    public void Layout() {
        RectTransform strip = (RectTransform) transform;

        // Starting at −spacing leaves n−1 gaps between n visible tabs, e.g. 3 tabs of 100 with 10
        // spacing is 320.
        float row = -spacing;
        foreach (RectTransform tab in strip) {
            if (tab.gameObject.activeSelf) {
                row += tab.rect.width + spacing;
            }
        }

        // Rounded to whole units so tab edges land on pixels; a row wider than the strip gives a
        // negative start.
        float x = Mathf.Round((strip.rect.width - row) / 2f);
        foreach (RectTransform tab in strip) {
            if (!tab.gameObject.activeSelf) {
                continue;
            }

            tab.anchorMin = tab.anchorMax = Vector2.zero;
            tab.pivot = Vector2.zero;

            Vector2 position = new Vector2(x, 0f);
            // Only differing values are written, so this per-frame layout does not dirty the
            // layout every frame.
            if (tab.anchoredPosition != position) {
                tab.anchoredPosition = position;
            }

            x += tab.rect.width + spacing;
            FrameVisible(tab);
        }
    }

    /// <summary>
    /// Hide the tab's foot under the book by moving the tab's own visible frame up.
    /// </summary>
    private void FrameVisible(RectTransform tab) {
        if (tab.GetComponent<HostTab>() == null) {
            return; // only the screen's own tabs
        }

        RectTransform visiblePart = tab.Find(VisiblePart) as RectTransform;
        RectTransform cloth = tab.Find("Cloth") as RectTransform;
        if (visiblePart == null || cloth == null) {
            return; // a strip of another shape
        }

        Vector2 min = new Vector2(0f, tucked);
        // The top offset lines the visible frame up with the cloth's height; the bottom lifts it
        // by tucked, hiding the foot.
        Vector2 max = new Vector2(0f, cloth.sizeDelta.y - tab.rect.height);
        if (visiblePart.offsetMin != min) {
            visiblePart.offsetMin = min;
        }
        if (visiblePart.offsetMax != max) {
            visiblePart.offsetMax = max;
        }
    }
}
