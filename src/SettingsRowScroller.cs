/*
 * Scrolls a list of settings rows. Each LateUpdate rebuilds the row list and the SettingsRowWindow
 * from the content's active children, pulls the target back if the list has shrunk, and glides to
 * a rest that keeps a newly selected control in view while UI navigation is active. Apply then
 * sets each row's CanvasGroup alpha, raycast blocking and teaser edge, and places the arrows.
 * offset is the position being drawn, while target is the rest it is heading for. All visibility
 * is judged at target, so rows fade toward the destination while the glide is still moving.
 */
using System.Collections.Generic;
using DG.Tweening;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Scrolls a settings page's rows inside a fixed-height window. The window rests on row tops only; the focused
/// row is kept a few rows clear of the edges, the rows cut by either edge are drawn as dimmed teasers, the
/// wheel steps between rests, and arrows mark that more rows lie above or below.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public sealed class SettingsRowScroller : MonoBehaviour, IScrollHandler, IHostMotion
{
    /// <summary>
    /// Alpha of a cut teaser row; OtherTabAlpha and PopoverAlpha are page dims that PageDim returns
    /// and Apply multiplies into drawn rows.
    /// </summary>
    public const float TeaserAlpha = 0.96f;
    public const float OtherTabAlpha = 0.87f;
    public const float PopoverAlpha = 0.82f;

    [Tooltip("The rows (a top-anchored VerticalLayoutGroup sized to its rows), a child of this window.")]
    [SerializeField] private RectTransform content;
    [Tooltip("The menu: the page dims while another tab has the focus.")]
    [SerializeField] private SettingsMenu menu;
    [Tooltip("Her ink arrows, children of this window: shown beside the teaser rows.")]
    [SerializeField] private RectTransform moreAbove;
    [SerializeField] private RectTransform moreBelow;
    [Tooltip("The focused row stays this many rows clear of the teasers (as far as the list allows).")]
    [SerializeField] private int marginRows = 2;
    [SerializeField] private float scrollSeconds = 0.18f;
    [Tooltip("How long a row takes to reach its share (whole, teaser, hidden, dimmed).")]
    [SerializeField] private float fadeSeconds = 0.14f;

    /// <summary>
    /// Index i here is entry i in window, because Measure adds both in the same loop; Measure must
    /// run before any window query.
    /// </summary>
    private readonly List<RectTransform> rows = new List<RectTransform>();
    private readonly Dictionary<RectTransform, CanvasGroup> groups = new Dictionary<RectTransform, CanvasGroup>();
    /// <summary>
    /// Last edge sent to HostTeaserFade for each row, so SetEdge is called only when a row's edge
    /// changes.
    /// </summary>
    private readonly Dictionary<RectTransform, int> edges = new Dictionary<RectTransform, int>();
    private readonly SettingsRowWindow window = new SettingsRowWindow();

    private float offset;
    private float target;
    private Tween glide;
    /// <summary>
    /// Last selection seen; the window follows a selection only once, when it changes, so the wheel
    /// can scroll away from a focused row.
    /// </summary>
    private GameObject followed;

    public float Offset
    {
        get { return offset; }
    }

    private void OnEnable()
    {
        glide?.Kill();
        // A re-enabled page starts at the top and snaps its fades rather than easing them.
        offset = target = 0f;
        followed = null;
        Apply(true);
    }

    private void OnDisable()
    {
        glide?.Kill();
    }

    private void LateUpdate()
    {
        if (content == null) return;
        Measure();
        float last = window.LastOffset;
        // If the rows have shrunk so the target lies past the last rest, jump back without
        // animating.
        if (target > last + 0.5f) GlideTo(last, false);

        EventSystem events = EventSystem.current;
        GameObject selected = events != null ? events.currentSelectedGameObject : null;
        bool navigating = RewiredInputHandler.Instance != null && RewiredInputHandler.Instance.IsUINavigationActive;
        if (selected != followed)
        {
            followed = selected;
            // Pointer selections give -1, so clicking a row never scrolls; only navigation input
            // moves the window.
            int index = navigating ? IndexOf(selected) : -1;
            if (index >= 0) GlideTo(window.Keep(index, marginRows, target), HostUiMotion.Enabled);
        }
        // With motion off, alphas snap; otherwise they ease by one frame's step.
        Apply(!HostUiMotion.Enabled);
    }

    public void Centre(RectTransform row)
    {
        Measure();
        int index = rows.IndexOf(row);
        if (index >= 0) GlideTo(window.Centre(index, target), false);
    }

    public List<RectTransform> VisibleRows()
    {
        Measure();
        List<RectTransform> visible = new List<RectTransform>();
        (int first, int last) = window.Drawn(target);
        // Drawn gives (-1, -2) when no row fits, so the Max and the loop bound yield an empty
        // list.
        for (int i = Mathf.Max(0, first); i <= last; i++)
        {
            visible.Add(rows[i]);
        }
        return visible;
    }

    public List<RectTransform> Cues()
    {
        Measure();
        PlaceCues();
        List<RectTransform> cues = new List<RectTransform>();
        if (moreAbove != null && moreAbove.gameObject.activeSelf) cues.Add(moreAbove);
        if (moreBelow != null && moreBelow.gameObject.activeSelf) cues.Add(moreBelow);
        return cues;
    }

    public void OnScroll(PointerEventData eventData)
    {
        if (Mathf.Approximately(eventData.scrollDelta.y, 0f)) return;
        Measure();
        // A negative delta (wheel down) steps to the next rest further down the list.
        GlideTo(window.Step(target, eventData.scrollDelta.y < 0f ? 1 : -1), HostUiMotion.Enabled);
    }

    public void Settle()
    {
        glide?.Kill();
        offset = target;
        Apply(true);
    }

    private void GlideTo(float to, bool animate)
    {
        // Rests run from 0 to LastOffset, so any request is pulled into that range first.
        to = Mathf.Clamp(to, 0f, window.LastOffset);
        if (Mathf.Abs(to - target) < 0.5f && (glide == null || !glide.IsActive())) return;
        target = to;
        glide?.Kill();
        if (!animate)
        {
            offset = to;
            Apply(true);
            return;
        }
        // SetUpdate(true) runs the glide on unscaled time, so it still moves while time is scaled
        // to zero.
        glide = DOTween.To(() => offset, value =>
            {
                offset = value;
                Place();
            }, to, scrollSeconds)
            .SetEase(Ease.OutCubic)
            .SetUpdate(true)
            .SetTarget(this);
    }

    private void Place()
    {
        if (content != null) content.anchoredPosition = new Vector2(content.anchoredPosition.x, offset);
    }

    private void Apply(bool snap)
    {
        if (content == null) return;
        Place();
        Measure();
        (int first, int last) = window.Drawn(target);
        (float dim, Transform spared) = PageDim();
        // Fraction of a full fade done this frame: at 60 fps and 0.14 s, 0.0167 / 0.14 ≈ 0.12, so
        // 0 to 1 takes about 8 frames; the floor guards a zero fadeSeconds.
        float step = snap ? 1f : Time.unscaledDeltaTime / Mathf.Max(0.01f, fadeSeconds);
        for (int i = 0; i < rows.Count; i++)
        {
            bool drawn = i >= first && i <= last;
            bool teaser = window.IsTeaser(i, target);
            float alpha = !drawn ? 0f : teaser ? TeaserAlpha : 1f;
            // A teaser is the first drawn row (edge -1) or the last (edge 1); whole rows get 0.
            Edge(rows[i], teaser ? (i == first ? -1 : 1) : 0);
            // Rows inside the spared row, the open dropdown's own row, keep full strength.
            if (drawn && (spared == null || !rows[i].IsChildOf(spared))) alpha *= dim;
            CanvasGroup group = GroupOf(rows[i]);
            group.alpha = Mathf.MoveTowards(group.alpha, alpha, step);
            // Teasers and hidden rows let clicks through; only whole drawn rows take them.
            group.blocksRaycasts = drawn && !teaser;
        }
        PlaceCues();
    }

    private void PlaceCues()
    {
        (int first, int last) = window.Drawn(target);
        Beside(moreAbove, first > 0 ? first : -1);
        // The first >= 0 test covers the empty case, where last is -2.
        Beside(moreBelow, first >= 0 && last < rows.Count - 1 ? last : -1);
    }

    private void Beside(RectTransform arrow, int index)
    {
        if (arrow == null) return;
        bool shown = index >= 0;
        if (arrow.gameObject.activeSelf != shown) arrow.gameObject.SetActive(shown);
        if (!shown) return;
        // The arrow centres on the row, or on its top 64 units for taller rows: a row with top 300
        // and height 40 at target 240 gives half 20 and y = -(300 - 240 + 20) = -80.
        float half = Mathf.Min(rows[index].rect.height, 64f) / 2f;
        float y = -(window.Top(index) - target + half);
        if (!Mathf.Approximately(arrow.anchoredPosition.y, y))
        {
            arrow.anchoredPosition = new Vector2(arrow.anchoredPosition.x, y);
        }
    }

    /// The page's dim and the row spared from it: another tab's focus dims the whole page, an open dropdown
    /// dims every row but its own.
    private (float, Transform) PageDim()
    {
        EventSystem events = EventSystem.current;
        GameObject selected = events != null ? events.currentSelectedGameObject : null;
        if (selected == null) return (1f, null);
        if (menu != null)
        {
            SettingsMenu.Tab? tab = menu.TabOf(selected);
            // Focus on a control of another tab dims the whole page, with nothing spared.
            if (tab.HasValue && tab.Value != menu.ActiveTab) return (OtherTabAlpha, null);
        }
        TMP_Dropdown dropdown = selected.GetComponentInParent<TMP_Dropdown>();
        // Only an expanded dropdown inside these rows dims the page, sparing its own row.
        if (dropdown != null && dropdown.IsExpanded && dropdown.transform.IsChildOf(content))
        {
            return (PopoverAlpha, RowOf(dropdown.gameObject));
        }
        return (1f, null);
    }

    private void Edge(RectTransform row, int edge)
    {
        int current;
        if (edges.TryGetValue(row, out current) && current == edge) return;
        edges[row] = edge;
        HostTeaserFade.SetEdge(row, edge);
    }

    private CanvasGroup GroupOf(RectTransform row)
    {
        CanvasGroup group;
        // The null test catches a cached CanvasGroup that has since been destroyed, so it is
        // fetched or added again.
        if (groups.TryGetValue(row, out group) && group != null) return group;
        group = row.GetComponent<CanvasGroup>();
        if (group == null) group = row.gameObject.AddComponent<CanvasGroup>();
        groups[row] = group;
        return group;
    }

    private int IndexOf(GameObject selected)
    {
        RectTransform row = RowOf(selected);
        // Inactive rows are left out by Measure, so they map to -1.
        if (row == null || !row.gameObject.activeSelf) return -1;
        return rows.IndexOf(row);
    }

    private RectTransform RowOf(GameObject control)
    {
        if (control == null || content == null) return null;
        for (Transform t = control.transform; t != null; t = t.parent)
        {
            // The ancestor directly under content is the row; a control outside content gives
            // null.
            if (t.parent == content) return (RectTransform)t;
        }
        return null;
    }

    private void Measure()
    {
        rows.Clear();
        // The window's height is this component's own rect.
        window.Reset(((RectTransform)transform).rect.height);
        foreach (RectTransform child in content)
        {
            if (child.gameObject.activeSelf)
            {
                rows.Add(child);
                // Distance from the content's top down to the child's top edge: anchoredPosition.y
                // -120, height 40 and pivot 0.5 give 120 - 20 = 100.
                float top = -child.anchoredPosition.y - child.rect.height * (1f - child.pivot.y);
                SettingsRow row = child.GetComponent<SettingsRow>();
                // Children without a SettingsRow count as headings, and a row that joins the one
                // above is never used as a rest.
                window.Add(top, top + child.rect.height, row == null, row != null && row.JoinsRowAbove);
            }
        }
    }
}
