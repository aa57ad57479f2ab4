using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Syretec.HostUi;

namespace Syretec.TitleLobby
{
    /// <summary>
    /// The title screen's bottom row: the wood along the screen's bottom edge, with the title's buttons standing on it as plaques.
    /// The row fits its visible buttons into a set width, chains their gamepad navigation under Play, raises the wood and settles
    /// the buttons onto it, and sinks the buttons away when Play is pressed.
    /// </summary>
    public sealed class TitleBar : MonoBehaviour, IHostMotion
    {
        /// <summary>The extra width added to a label's measured width.
        /// </summary>
        private const float MeasureSlack = 2f;

        /// <summary>The wood, the grid's WoodBar drawn as the grid draws it on the screen's bottom edge, under the room's vignette
        /// (outside this row, which is drawn over the vignette). Hidden while the title shows no bar.
        /// </summary>
        [Tooltip("The wood: the grid's WoodBar drawn as the grid draws it on the screen's bottom edge, under the room's vignette (outside this row, which is drawn over the vignette). Hidden while the title shows no bar.")]
        [SerializeField] private RectTransform wood;
        /// <summary>The row's frame, as tall as the wood on the screen's bottom edge: it rises in with the wood.
        /// </summary>
        [Tooltip("The row's frame, as tall as the wood on the screen's bottom edge: it rises in with the wood.")]
        [SerializeField] private RectTransform bar;
        /// <summary>The row's group: it stops catching the pointer while its buttons step away.
        /// </summary>
        [Tooltip("The row's group: it stops catching the pointer while its buttons step away.")]
        [SerializeField] private CanvasGroup group;

        /// <summary>The row's items in on-screen order, left to right; each a plaque anchored at the bar's bottom centre.
        /// </summary>
        [Tooltip("The row's items in on-screen order, left to right; each a plaque anchored at the bar's bottom centre.")]
        [SerializeField] private RectTransform[] items = Array.Empty<RectTransform>();

        [Header("Layout (1920x1080 reference)")]
        /// <summary>The row's centre line above the screen's bottom edge: the middle of the wood's plank (the skulls' line). The
        /// plaques' lower edges reach into the TV's 5 % overscan band, as the seat cards do; their lettering sits on or above the
        /// title-safe line.
        /// </summary>
        [Tooltip("The row's centre line above the screen's bottom edge: the middle of the wood's plank (the skulls' line). The plaques' lower edges reach into the TV's 5 % overscan band, as the seat cards do; their lettering sits on or above the title-safe line.")]
        [SerializeField] private float rowCentre = 68f;
        /// <summary>The width the row may take, centred: between the bar's skulls, the far plaques' arrow and spark included.
        /// </summary>
        [Tooltip("The width the row may take, centred: between the bar's skulls, the far plaques' arrow and spark included.")]
        [SerializeField] private float rowWidth = 1460f;
        /// <summary>The gap between plaques: the focus arrow and its gap fit in it, clear of the plaque before.
        /// </summary>
        [Tooltip("The gap between plaques: the focus arrow and its gap fit in it, clear of the plaque before.")]
        [SerializeField] private float gap = 86f;
        /// <summary>The least gap a crowded row closes to (the arrow then overlaps its neighbour's cap).
        /// </summary>
        [Tooltip("The least gap a crowded row closes to (the arrow then overlaps its neighbour's cap).")]
        [SerializeField] private float minGap = 44f;
        /// <summary>A plaque is at least this wide (Quit's plaque never reads as a chip beside Change Pack's).
        /// </summary>
        [Tooltip("A plaque is at least this wide (Quit's plaque never reads as a chip beside Change Pack's).")]
        [SerializeField] private float minWidth = 224f;
        /// <summary>Room either side of a label inside its plaque: her wood caps and clear paper.
        /// </summary>
        [Tooltip("Room either side of a label inside its plaque: her wood caps and clear paper.")]
        [SerializeField] private float labelInset = 63f;
        /// <summary>The labels' Latin size; a crowded row draws them all smaller together, never under the couch floor.
        /// </summary>
        [Tooltip("The labels' Latin size; a crowded row draws them all smaller together, never under the couch floor.")]
        [SerializeField] private float labelSize = 38f;
        /// <summary>The scale the labels are drawn at after the last arrangement.
        /// </summary>
        public float LabelScale { get; private set; } = 1f;

        [Header("Motion")]
        [SerializeField, Min(0.01f)] private float riseSeconds = 0.42f;
        /// <summary>When the first button starts to settle, as a share of the rise.
        /// </summary>
        [Tooltip("When the first button starts to settle, as a share of the rise.")]
        [SerializeField, Range(0f, 1f)] private float settleStart = 0.45f;
        [SerializeField, Min(0f)] private float settleStagger = 0.05f;
        [SerializeField, Min(0.01f)] private float settleSeconds = 0.28f;
        /// <summary>A settling button starts this much smaller and this far below its place; a button stepping away ends so.
        /// </summary>
        [Tooltip("A settling button starts this much smaller and this far below its place; a button stepping away ends so.")]
        [SerializeField, Range(0.5f, 1f)] private float settleFromScale = 0.86f;
        [SerializeField] private float settleFromDrop = 14f;
        /// <summary>How long the buttons take to sink off the wood as they fade when Play is pressed.
        /// </summary>
        [Tooltip("How long the buttons take to sink off the wood as they fade when Play is pressed.")]
        [SerializeField, Min(0.01f)] private float stepSeconds = 0.2f;

        /// <summary>The visible items this pass, in row order.
        /// </summary>
        private readonly List<RectTransform> shown = new List<RectTransform>();
        /// <summary>Every graphic the motion fades, with the alpha it carried when recorded.
        /// </summary>
        private readonly List<(Graphic graphic, float alpha)> inked = new List<(Graphic, float)>();

        /// <summary>The current motion (null when settled); kept so a settle can cut in.
        /// </summary>
        private Sequence sequence;
        private bool rising;

        /// <summary>What the items said at the last arrangement; a change arranges the row again.
        /// </summary>
        private string arranged;
        /// <summary>The frame a held rise was paused on; the rise plays from the next frame (-1 when nothing is held).
        /// </summary>
        private int heldOnFrame = -1;

        /// <summary>The fitted row: the label scale, the gap between plaques and each plaque's width.
        /// </summary>
        public readonly struct RowFit
        {
            public readonly float Scale;
            public readonly float Gap;
            public readonly float[] Widths;

            public RowFit(float scale, float gap, float[] widths)
            {
                Scale = scale;
                Gap = gap;
                Widths = widths;
            }

            /// <summary>The row's whole width: every plaque and the gaps between them.
            /// </summary>
            public float Total
            {
                get
                {
                    float total = Gap * Mathf.Max(0, Widths.Length - 1);
                    foreach (float width in Widths) total += width;
                    return total;
                }
            }
        }

        /// <summary>Plays a held rise from the frame after it was held, and arranges the row again while nothing moves it and
        /// what its items say has changed.
        /// </summary>
        private void LateUpdate()
        {
            if (heldOnFrame >= 0 && Time.frameCount > heldOnFrame)
            {
                heldOnFrame = -1;
                Tween held = Motion;
                held?.Play();
            }
            if (Motion == null && arranged != Signature())
            {
                Arrange();
            }
        }

        /// <summary>Settles any motion when the row is disabled.
        /// </summary>
        private void OnDisable()
        {
            Settle();
        }

        /// <summary>The row's motion, running or paused; null when it stands. It runs on unscaled time.
        /// </summary>
        public Tween Motion => sequence != null && sequence.IsActive() ? sequence : null;

        /// <summary>Whether the wood is up (the bar is then tall on the screen's edge; otherwise the row stands alone).
        /// </summary>
        public bool WoodShown => wood != null && wood.gameObject.activeSelf;

        /// <summary>Where and how wide the visible items stand: centred, at most <paramref name="room"/> wide. A crowded row first
        /// narrows the least plaque width below <paramref name="minWidth"/>, then, if the row still runs over at
        /// <paramref name="leastGap"/>, draws every label smaller together, no smaller than <paramref name="floorScale"/>. The gaps
        /// then take what room is left, between <paramref name="leastGap"/> and <paramref name="gap"/>. Pure arithmetic over the
        /// natural widths, for tests.
        /// </summary>
        public static RowFit Fit(IReadOnlyList<float> labels, float room, float gap, float leastGap, float minWidth,
            float inset, float floorScale)
        {
            // An empty row keeps the full gap and scale 1, so Total comes out zero and the row
            // centres on nothing.
            if (labels.Count == 0) return new RowFit(1f, gap, Array.Empty<float>());
            int gaps = labels.Count - 1;
            float Total(float scale, float least)
            {
                float total = 0f;
                foreach (float label in labels) total += Mathf.Max(least, label * scale + 2f * inset);
                return total;
            }
            float least = minWidth;
            float scale = 1f;
            // Three stages, each only when the last still overflows: full widths and full gaps,
            // then a narrower least width, then a smaller label scale at the least gap.
            if (Total(1f, minWidth) + gap * gaps > room)
            {
                // Only plaques padded up to the least width shrink here; a label's own width plus
                // its insets is never cut at this stage.
                least = Largest(w => Total(1f, w) + gap * gaps <= room, 0f, minWidth);
                if (Total(1f, least) + leastGap * gaps > room)
                {
                    // Least width 0 here: once labels shrink, every plaque takes its scaled label
                    // width plus insets. If even the floor scale overflows, Largest falls back to
                    // the floor and the row runs wider than the room.
                    scale = Largest(s => Total(s, 0f) + leastGap * gaps <= room, floorScale, 1f);
                }
            }
            float[] widths = new float[labels.Count];
            float sum = 0f;
            for (int i = 0; i < labels.Count; i++)
            {
                widths[i] = Mathf.Max(least, labels[i] * scale + 2f * inset);
                sum += widths[i];
            }
            // The gap takes the leftover room per gap, clamped. With room 1460, four plaques
            // summing 1100 and three gaps, (1460 - 1100) / 3 = 120 clamps to 86; a sum of 1400
            // gives 20, which clamps up to 44, so the row may overrun.
            float fit = gaps > 0 ? Mathf.Clamp((room - sum) / gaps, leastGap, gap) : gap;
            return new RowFit(scale, fit, widths);
        }

        /// <summary>The largest value in [low, high] (bisected, 24 steps) for which a monotone <paramref name="fits"/> holds, falling
        /// back to <paramref name="low"/>.
        /// </summary>
        private static float Largest(Func<float, bool> fits, float low, float high)
        {
            // Checking high first keeps the unshrunk value exactly when it fits, rather than a
            // bisected value just under it.
            if (fits(high)) return high;
            if (!fits(low)) return low;
            // Twenty-four halvings narrow the range to about one 16-millionth of its span, below
            // float precision for these widths.
            for (int i = 0; i < 24; i++)
            {
                float mid = (low + high) * 0.5f;
                if (fits(mid)) { low = mid; } else { high = mid; }
            }
            return low;
        }

        /// <summary>Chains <paramref name="row"/>'s active, interactable buttons left to right and hangs <paramref name="play"/> over
        /// the row: Down from Play reaches the row's first button, Up from any of them returns to Play while Play is active and
        /// interactable.
        /// </summary>
        public static void Wire(Selectable play, IReadOnlyList<Selectable> row)
        {
            var active = new List<Selectable>(row.Count);
            foreach (Selectable item in row)
            {
                if (item != null && item.gameObject.activeSelf && item.interactable) active.Add(item);
            }
            // Play keeps its Down link even while inactive; the row's Up links point at it only
            // while it can take focus.
            bool playNow = play != null && play.gameObject.activeSelf && play.interactable;
            if (play != null)
            {
                // Mode is Explicit, so a direction left null leads nowhere: the row's ends do not
                // wrap, and Play never moves sideways.
                play.navigation = new Navigation { mode = Navigation.Mode.Explicit,
                    selectOnDown = active.Count > 0 ? active[0] : null };
            }
            for (int i = 0; i < active.Count; i++)
            {
                active[i].navigation = new Navigation { mode = Navigation.Mode.Explicit,
                    selectOnUp = playNow ? play : null,
                    selectOnLeft = i > 0 ? active[i - 1] : null,
                    selectOnRight = i < active.Count - 1 ? active[i + 1] : null };
            }
        }

        /// <summary>Arranges the visible items: sizes and places each plaque and sets its label's scale. A running rise is settled
        /// first.
        /// </summary>
        public void Arrange()
        {
            // A rise captured each plaque's place at its start, so it is finished before the
            // places move under it.
            if (rising) Settle();
            shown.Clear();
            var naturals = new List<float>(items.Length);
            foreach (RectTransform item in items)
            {
                if (item == null || !item.gameObject.activeSelf) continue;
                shown.Add(item);
                naturals.Add(NaturalWidth(item));
            }
            // The floor scale keeps labels at 24 or larger; with a label size of 38 it is about
            // 0.63.
            float floorScale = 24f / labelSize;
            RowFit fit = Fit(naturals, rowWidth, gap, minGap, minWidth, labelInset, floorScale);
            LabelScale = fit.Scale;
            // Starting at half the total leftwards centres the row on the bar's bottom centre,
            // where each plaque is anchored.
            float x = -fit.Total * 0.5f;
            for (int i = 0; i < shown.Count; i++)
            {
                RectTransform item = shown[i];
                item.sizeDelta = new Vector2(fit.Widths[i], item.sizeDelta.y);
                item.anchoredPosition = new Vector2(x + fit.Widths[i] * 0.5f, rowCentre);
                HostUiText label = Label(item);
                if (label != null) label.ColumnScale = fit.Scale;
                x += fit.Widths[i] + fit.Gap;
            }
            // Recorded after the labels change scale, so LateUpdate does not arrange again for its
            // own edits.
            arranged = Signature();
        }

        /// <summary>Shows the row and the wood and settles them at once.
        /// </summary>
        public void Show()
        {
            Kill();
            gameObject.SetActive(true);
            if (wood != null) wood.gameObject.SetActive(true);
            Rest();
        }

        /// <summary>Hides the row and the wood at once.
        /// </summary>
        public void Hide()
        {
            Kill();
            Rest();
            if (wood != null) wood.gameObject.SetActive(false);
            gameObject.SetActive(false);
        }

        /// <summary>Raises the wood onto the screen's bottom edge and settles the buttons on it: the wood and the bar rise from
        /// below, and part way through each visible button settles onto its place in turn while its ink fades in. Stands at once
        /// when motion is off; runs on unscaled time.
        /// </summary>
        /// <param name="woodStands">True when the wood was already up: the wood is not part of the rise then, the buttons settle
        /// at once, and the rise is held until the next frame.
        /// </param>
        public void Rise(bool woodStands = false)
        {
            // Despite its name, this is true when the wood is already up; the wood and bar then
            // skip the climb and the buttons settle from time zero.
            bool raisingWood = woodStands || WoodShown;
            Show();
            if (!HostUiMotion.Enabled) return;
            // SetLink kills the sequence with this object, and unscaled time keeps the motion
            // running while the game's time scale is zero.
            Sequence s = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
            float settleAt = 0f;
            if (!raisingWood)
            {
                var wooden = new[] { wood, bar };
                foreach (RectTransform board in wooden)
                {
                    if (board == null) continue;
                    // Each board starts one full height below its rest, which places it just off
                    // the screen's bottom edge.
                    board.anchoredPosition = new Vector2(board.anchoredPosition.x, -board.rect.height);
                    s.Insert(0f, board.DOAnchorPosY(0f, riseSeconds).SetEase(Ease.OutCubic));
                }
                settleAt = riseSeconds * settleStart;
            }
            int n = 0;
            foreach (RectTransform item in items)
            {
                if (item == null || !item.gameObject.activeSelf) continue;
                SettleOnto(s, item, settleAt + n++ * settleStagger);
            }
            s.OnComplete(Ended);
            sequence = s;
            rising = true;
            // Holding the rise for a frame lets LateUpdate start it on the next frame rather than
            // on the frame it was built.
            if (woodStands)
            {
                s.Pause();
                heldOnFrame = Time.frameCount;
            }
        }

        /// <summary>Sinks the buttons off the wood as they fade (Play was pressed), then hides the row and calls
        /// <paramref name="gone"/>; where motion is off or the row is not active, hides at once. Ignores input while they step
        /// away.
        /// </summary>
        public void StepAway(Action gone)
        {
            Kill();
            // Rest resets positions and ink before the step-away, so it always starts from the
            // settled pose even if a rise was cut off.
            Rest();
            if (!HostUiMotion.Enabled || !isActiveAndEnabled)
            {
                gameObject.SetActive(false);
                gone?.Invoke();
                return;
            }
            // Pointer input stays off until Ended's Rest turns it back on.
            if (group != null) group.blocksRaycasts = false;
            Sequence s = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
            foreach (RectTransform item in items)
            {
                if (item == null || !item.gameObject.activeSelf) continue;
                s.Insert(0f, item.DOAnchorPosY(rowCentre - settleFromDrop, stepSeconds).SetEase(Ease.InQuad));
                s.Insert(0f, item.DOScale(settleFromScale, stepSeconds).SetEase(Ease.InQuad));
                var (first, count) = Ink(item);
                s.Insert(0f, DOVirtual.Float(1f, 0f, stepSeconds, a => SetInk(first, count, a)).SetEase(Ease.Linear));
            }
            // Ended rests everything before deactivating, so the row returns in its settled pose;
            // gone runs last, after the row is hidden.
            s.OnComplete(() => { Ended(); gameObject.SetActive(false); gone?.Invoke(); });
            sequence = s;
        }

        /// <summary>Ends any motion at its final values.
        /// </summary>
        public void Settle()
        {
            rising = false;
            heldOnFrame = -1;
            // Passing true to Complete fires OnComplete, so Ended and any step-away callback still
            // run when a motion is cut short.
            if (sequence != null && sequence.IsActive()) sequence.Complete(true);
            sequence = null;
        }

        /// <summary>What the current items say, so a pass can tell whether arranging again changes anything (text, visibility).
        /// </summary>
        private string Signature()
        {
            var sb = new StringBuilder();
            foreach (RectTransform item in items)
            {
                if (item == null) continue;
                var label = item.GetComponentInChildren<TMP_Text>(true);
                // A leading 1 or 0 per item records visibility, so hiding or showing a button
                // changes the signature even when its text stays the same.
                sb.Append(item.gameObject.activeSelf ? '1' : '0')
                    .Append(label != null ? label.text : string.Empty).Append('|');
            }
            return sb.ToString();
        }

        /// <summary>A button's label (any descendant), if any.
        /// </summary>
        private static HostUiText Label(RectTransform item) => item.GetComponentInChildren<HostUiText>(true);

        /// <summary>A button's natural width: the label's preferred width at an unscaled column, plus a little slack; zero for an
        /// item without a label or with empty text.
        /// </summary>
        private static float NaturalWidth(RectTransform item)
        {
            HostUiText text = Label(item);
            if (text == null) return 0f;
            var label = text.GetComponent<TMP_Text>();
            if (string.IsNullOrEmpty(label.text)) return 0f;
            // Dividing by ColumnScale turns the label's measured width back into its width at
            // scale 1, so Fit always starts from unscaled widths.
            text.FitShare();
            return label.GetPreferredValues(label.text).x / Mathf.Max(0.01f, text.ColumnScale) + MeasureSlack;
        }

        /// <summary>Settles one item onto its place: it starts smaller and lower, rises and grows onto its place with a slight
        /// overshoot while its ink fades in.
        /// </summary>
        private void SettleOnto(Sequence s, RectTransform item, float at)
        {
            // The plaque's current position is taken as its place, so Arrange has to run first;
            // Show's Rest has already set it at the row's centre line.
            Vector2 place = item.anchoredPosition;
            Vector2 start = place + new Vector2(0f, -settleFromDrop);
            item.anchoredPosition = start;
            item.localScale = Vector3.one * settleFromScale;
            s.Insert(at, item.DOAnchorPos(place, settleSeconds).SetEase(Ease.OutBack, 1.6f));
            s.Insert(at, item.DOScale(1f, settleSeconds).SetEase(Ease.OutBack, 1.6f));
            var (first, count) = Ink(item);
            // The ink is recorded before it is zeroed, so the alphas kept are the full ones the
            // fade-in returns to.
            SetInk(first, count, 0f);
            s.Insert(at, DOVirtual.Float(0f, 1f, settleSeconds * 0.5f, a => SetInk(first, count, a)).SetEase(Ease.OutQuad));
        }

        /// <summary>Records the item's graphics with the alphas they carry now; returns the index range they occupy.
        /// </summary>
        private (int first, int count) Ink(RectTransform item)
        {
            int first = inked.Count;
            // Inactive children are left out, so their alpha is neither faded nor restored.
            foreach (Graphic g in item.GetComponentsInChildren<Graphic>())
            {
                inked.Add((g, g.canvasRenderer.GetAlpha()));
            }
            return (first, inked.Count - first);
        }

        /// <summary>Scales the recorded alphas by <paramref name="alpha"/>.
        /// </summary>
        private void SetInk(int first, int count, float alpha)
        {
            // Ranges are indices into the shared list, valid only until Rest clears it.
            for (int i = first; i < first + count; i++)
            {
                (Graphic g, float is_) = inked[i];
                if (g != null) g.canvasRenderer.SetAlpha(is_ * alpha);
            }
        }

        /// <summary>Stands the wood, the plank, the buttons, and their ink at their uninterrupted values.
        /// </summary>
        private void Rest()
        {
            if (wood != null) wood.anchoredPosition = new Vector2(wood.anchoredPosition.x, 0f);
            if (bar != null) bar.anchoredPosition = new Vector2(bar.anchoredPosition.x, 0f);
            if (group != null) group.blocksRaycasts = true;
            // Restoring the recorded alphas before clearing the list keeps a motion cut short from
            // leaving its buttons faint.
            SetInk(0, inked.Count, 1f);
            inked.Clear();
            foreach (RectTransform item in items)
            {
                if (item == null) continue;
                item.localScale = Vector3.one;
                item.anchoredPosition = new Vector2(item.anchoredPosition.x, rowCentre);
            }
        }

        /// <summary>Stops any motion where it stands.
        /// </summary>
        private void Kill()
        {
            // Passing false to Kill skips OnComplete, so nothing is rested here; callers that need
            // rest values call Rest themselves.
            if (sequence != null && sequence.IsActive()) sequence.Kill(false);
            sequence = null;
            rising = false;
            heldOnFrame = -1;
        }

        /// <summary>When a motion ends: drops it and stands everything at rest.
        /// </summary>
        private void Ended()
        {
            Kill();
            Rest();
        }
    }
}
