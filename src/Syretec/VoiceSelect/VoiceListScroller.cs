using System.Collections.Generic;
using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Syretec.VoiceSelect
{
    /// <summary>
    /// A vertical list that keeps its pad in view. It slides its content behind a mask one whole row at a time, with a quick eased
    /// settle, and keeps the focused row a margin away from the edges where the list allows it. Each row's CanvasGroup eases toward
    /// its ink: full while the row shows whole or as a teaser at an edge, none otherwise. The "more" arrows show when rows lie in
    /// that direction.
    /// </summary>
    public sealed class VoiceListScroller : MonoBehaviour, IScrollHandler, IHostMotion
    {
        //  The constants, above their field.
        private const float ScrollTime = 0.18f;

        //  The fields.
        [Tooltip("The rows' parent (top-anchored, pivot at its top): moved up a row height per row scrolled.")]
        [SerializeField] private RectTransform content = null;
        [Min(1)][SerializeField] private float rowHeight = 84f;
        [Min(1)][SerializeField] private int fullRows = 5;
        [Tooltip("Rows the pad's focus keeps between itself and either edge, where the list allows.")]
        [Min(0)][SerializeField] private int margin = 1;
        [SerializeField] private GameObject moreBelow = null;
        [SerializeField] private GameObject moreAbove = null;

        //  The internals.
        private readonly List<CanvasGroup> rows = new();

        /// <summary>Each row's last applied edge, so the teaser fade is only set when a row's edge changes.</summary>
        private readonly List<int> edges = new List<int> { };

        //  The slide's start.
        private int first = 0;
        private float startedAt = float.NegativeInfinity;
        private float from = 0f;

        //  The accessors.
        public int First { get { return first; } }
        public int Count { get { return rows.Count; } }
        public int FullRows { get { return fullRows; } }

        /// <returns>the index of the row the transform sits in, -1 if none.</returns>
        public int IndexOf(Transform row)
        {
            for (int at = 0; at < rows.Count; at++)
            {
                // IsChildOf is true for the row itself as well as its descendants.
                if (rows[at] != null && row != null && row.IsChildOf(rows[at].transform)) return at;
            }
            return -1;
        }

        /// <summary>Fills the rows.</summary>
        /// <param name="list">in spawn order; the scroll state rewinds.</param>
        public void Bind(IReadOnlyList<CanvasGroup> list)
        {
            rows.Clear();
            edges.Clear();
            if (list != null) rows.AddRange(list);
            // int.MinValue is never a value Edge returns, so the first Pose sets the teaser fade
            // on every row.
            for (int at = 0; at < rows.Count; at++) edges.Add(int.MinValue);
            ScrollTo(0, false);
        }

        /// <summary>Scrolls (no animation) so the row at the index sits two rows below the top, where the list allows.</summary>
        public void Reveal(int index)
        {
            // The row is placed two rows below the top. ScrollTo clamps near either end.
            ScrollTo(Mathf.Max(0, index - 2), false);
        }

        /// <summary>Follows the pad: keeps its row <see cref="margin"/> rows from the nearer edge, where the list allows.</summary>
        public void Follow(int index)
        {
            ScrollTo(FirstFor(index, first, rows.Count, fullRows, margin), Syretec.HostUi.HostUiMotion.Enabled);
        }

        /// <returns>whether the row's ink is up: teaser or whole.</returns>
        public bool Shows(int index)
        {
            return Ink(index, first, rows.Count, fullRows) > 0f;
        }

        /// <returns>whether the row is on the register whole.</returns>
        public bool ShowsWhole(int index)
        {
            return Whole(index, first, fullRows);
        }

        /// <summary>Wheel scroll: one row per notch.</summary>
        public void OnScroll(PointerEventData eventData)
        {
            // Deltas this small are ignored, so Mathf.Sign never turns a near-zero delta into a
            // whole row.
            if (Mathf.Abs(eventData.scrollDelta.y) < 0.01f) return;
            // A positive wheel delta lowers first and scrolls up by one row. ScrollTo clamps the
            // result to the list.
            ScrollTo(first - (int)Mathf.Sign(eventData.scrollDelta.y), Syretec.HostUi.HostUiMotion.Enabled);
        }

        /// <returns>the first shown row that keeps the focused row <see cref="margin"/> rows from the nearer edge, scrolling only as
        /// the focus meets the margin.</returns>
        public static int FirstFor(int focus, int first, int count, int window, int margin)
        {
            // The margin is capped at (window - 1) / 2 so a small window can still hold the focus.
            // With window 5, margin 1, first 0 and focus 4, focus is past 0 + 5 - 1 - 1 = 3, so
            // first becomes 4 - 5 + 1 + 1 = 1. The result is then clamped to the last full window.
            int last = Mathf.Max(0, count - window);
            int margin_here = Mathf.Min(margin, (window - 1) / 2);
            if (focus < first + margin_here) first = focus - margin_here;
            else if (focus > first + window - 1 - margin_here) first = focus - window + 1 + margin_here;
            return Mathf.Clamp(first, 0, last);
        }

        /// <summary>Whether the teaser sits above the register: once the list is scrolled and its end is on the register.</summary>
        public static bool TeaserAbove(int first, int count, int window)
        {
            // A teaser shows above only once the list is scrolled and its last row is on the
            // register. With count 8 and window 5, first 3 gives 3 + 5 < 8 false, so row 2 becomes
            // the top teaser.
            return first > 0 && !(first + window < count);
        }

        /// <summary>How many rows of the list lie above the view: the content's slide offset, one less while the teaser shows
        /// above.</summary>
        public static int Offset(int first, int count, int window)
        {
            // The content slides one row less while the top teaser shows, so that row stays in
            // view. With first 3 and rowHeight 84, the slide is 2 * 84 = 168.
            return TeaserAbove(first, count, window) ? first - 1 : first;
        }

        /// <returns>whether the row sits on the register whole.</returns>
        public static bool Whole(int index, int first, int window)
        {
            return index >= first && index < first + window;
        }

        /// <returns>a row's ink: full for a teaser or a row whole on the register, none otherwise.</returns>
        public static float Ink(int index, int first, int count, int window)
        {
            int edge = Edge(index, first, count, window);
            if (edge != 0) return 1f;
            return Whole(index, first, window) ? 1f : 0f;
        }

        /// <returns>a row's slot: -1 a teaser at the top, 1 at the bottom, 0 otherwise.</returns>
        public static int Edge(int index, int first, int count, int window)
        {
            if (TeaserAbove(first, count, window))
            {
                return index == first - 1 ? -1 : 0;
            }
            // The bottom teaser shows only when there is no top teaser, and only if that row
            // exists.
            return index == first + window && index < count ? 1 : 0;
        }

        //  Clamps the first shown row to the list and starts the slide there.
        private void ScrollTo(int row, bool animate)
        {
            // A list shorter than fullRows has last 0, so it never scrolls.
            int last = Mathf.Max(0, rows.Count - fullRows);
            int target = Mathf.Clamp(row, 0, last);
            // The slide starts from the content's current y, so retargeting mid-slide carries on
            // from where it is without a jump.
            if (content != null) from = content.anchoredPosition.y;
            first = target;
            // A start of negative infinity makes t clamp to 1, so the next Pose lands on the
            // target at once.
            startedAt = animate ? Time.unscaledTime : float.NegativeInfinity;
            Pose(!animate);
        }

        /// <summary>Stops the slide where it points now: both the slide and the ink snap.</summary>
        public void Settle()
        {
            startedAt = float.NegativeInfinity;
            Pose(true);
        }

        private void LateUpdate()
        {
            // With motions off, the ink snaps every frame. Otherwise it eases one step toward its
            // target.
            Pose(!Syretec.HostUi.HostUiMotion.Enabled);
        }

        private void Pose(bool snapInk)
        {
            int count = rows.Count;
            float target = Offset(first, count, fullRows) * rowHeight;
            //  The slide eases out from where it started, on unscaled time.
            float t = Mathf.Clamp01((Time.unscaledTime - startedAt) / ScrollTime);
            float y = t >= 1f ? target : Mathf.Lerp(from, target, DOVirtual.EasedValue(0f, 1f, t, Ease.OutCubic));
            if (content != null)
            {
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
            }
            //  The ink moves toward its target over the slide's time, or at once when snapping.
            float step = snapInk ? 1f : Time.unscaledDeltaTime / ScrollTime;
            for (int at = 0; at < count; at++)
            {
                CanvasGroup row = rows[at];
                if (row == null) continue;
                int edge = Edge(at, first, count, fullRows);
                //  The teaser fade is set only when the row's edge changes; the row keeps the alpha it had.
                if (edge != edges[at])
                {
                    // The row's alpha is saved around HostTeaserFade.Set, so the ink keeps easing
                    // from where it was.
                    float ink = row.alpha;
                    edges[at] = edge;
                    HostTeaserFade.Set((RectTransform)row.transform, edge);
                    row.alpha = ink;
                }
                float initial = Mathf.MoveTowards(row.alpha, Ink(at, first, count, fullRows), step);
                // The alpha is written only when it actually changes.
                if (!Mathf.Approximately(row.alpha, initial)) row.alpha = initial;
            }
            // The arrows follow the first whole row, not the teasers.
            if (moreBelow != null) moreBelow.SetActive(first + fullRows < count);
            if (moreAbove != null) moreAbove.SetActive(first > 0);
        }
    }
}
