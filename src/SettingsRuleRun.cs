using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The horizontal rule under a settings page's heading: an evenly spaced run of identical strokes across the
/// rect's width. A run of N strokes of length L with at least G between them in a W-wide space is
///     N = (W + G) / (L + G)
///     P = (W − L) / (N − 1)
/// with P the left-edge pitch; each stroke's left edge is rounded to a whole pixel and the count rounded down.
/// The strokes are laid again only when the width changes.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public sealed class SettingsRuleRun : MonoBehaviour
{
    [SerializeField] private Sprite stroke;
    [Tooltip("One stroke's drawn size at the 1080p reference (half its pixels: 1:1 at 4K).")]
    [SerializeField] private Vector2 strokeSize = new Vector2(10f, 3f);
    [Tooltip("The least clear page between two strokes.")]
    [SerializeField, Min(0f)] private float gap = 9f;
    [Tooltip("Strokes made up front (the widest run a page has): every stroke exists before the page's entrance fades it in.")]
    [SerializeField, Min(1)] private int capacity = 40;
    private readonly System.Collections.Generic.List<Image> strokes = new System.Collections.Generic.List<Image>();
    private float laidWidth = -1f;

    /// How many strokes a width holds at this gap: N = (W + G) / (length + G).
    public static int Count(float width, float length, float gap)
    {
        // A width too narrow for one stroke holds none.
        if (width < length) return 0;
        // E.g. W 100, L 10, G 9: floor(109 / 19) = 5 strokes.
        return Mathf.FloorToInt((width + gap) / (length + gap));
    }

    /// The strokes' left-edge pitch across the width: (W − L) / (N − 1).
    public static float Pitch(float width, float length, int count)
    {
        // With one stroke it sits at the left edge; e.g. 5 strokes in 100 give (100 − 10) / 4 =
        // 22.5, rounded when laid.
        return count <= 1 ? 0f : (width - length) / (count - 1);
    }

    private void Awake()
    {
        for (int i = 0; i < capacity; i++)
        {
            GameObject go = new GameObject("Stroke", typeof(RectTransform));
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            Image image = go.AddComponent<Image>();
            image.sprite = stroke;
            image.raycastTarget = false;
            RectTransform rt = image.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = strokeSize;
            strokes.Add(image);
        }
    }

    private void OnEnable() { laidWidth = -1f; }

    private void LateUpdate() { Lay(); }

    private void Lay()
    {
        float width = ((RectTransform)transform).rect.width;
        // Half-unit width jitter does not relay the strokes.
        if (Mathf.Abs(width - laidWidth) < 0.5f) return;
        laidWidth = width;
        // More strokes than capacity are never drawn; the run is cut, not rescaled.
        int count = Mathf.Min(Count(width, strokeSize.x, gap), strokes.Count);
        float pitch = Pitch(width, strokeSize.x, count);
        for (int i = 0; i < strokes.Count; i++)
        {
            bool on = i < count;
            if (strokes[i].gameObject.activeSelf != on) strokes[i].gameObject.SetActive(on);
            if (on) strokes[i].rectTransform.anchoredPosition = new Vector2(Mathf.Round(i * pitch), 0f);
        }
    }
}
