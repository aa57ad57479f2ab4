using DG.Tweening;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoiceSelect
{
    /// <summary>
    /// The plaque's A entry, folded in and out: its ink fades, the slot behind
    /// it narrows and the row's left padding gives back the gap. Unfolding runs
    /// the same way in reverse; reduced motion snaps.
    /// </summary>
    public sealed class VoicePrompts : MonoBehaviour
    {
        const float FoldTime = 0.12f;
        /// <summary>Every verb the A entry can say: the slot is measured against
        /// the widest of them, so its width stays put when the verb changes.</summary>
        static readonly string[] Verbs = { "common.select", "voice.play", "voice.stop" };

        [Tooltip("The plaque's A entry (the kit's PromptEntry) and its label.")]
        [SerializeField] GameObject select;
        [SerializeField] TMP_Text selectLabel;
        [Tooltip("The plaque's row: its left padding gives up the gap the folded A entry leaves.")]
        [SerializeField] HorizontalLayoutGroup row;

        LayoutElement slot;
        LayoutElement labelSlot;
        CanvasGroup ink;
        /// <summary>
        /// -1 means the row's padding has not been read yet; Pose leaves the row alone until it
        /// has.
        /// </summary>
        int padding = -1;
        float slotWidth;
        bool shown = true;
        bool snapNext = true;
        float from = 1f, foldAt = float.NegativeInfinity;
        /// <summary>
        /// An impossible locale forces the first Prepare to measure.
        /// </summary>
        LanguageCode measuredIn = (LanguageCode)(-1);

        /// <summary>The entry has given up its place.</summary>
        public bool Folded => !shown;

        /// <summary>The next open/fold lands at once.</summary>
        public void Snap() => snapNext = true;

        /// <summary>Shows the A entry with the verb it stands for (a localization
        /// key) and folds it away when there is none - key null or empty.</summary>
        public void ShowSelect(string key)
        {
            if (select == null) return;
            Prepare();
            var show = !string.IsNullOrEmpty(key);
            var now = VoiceMotionClock.Now;
            if (show != shown)
            {
                // from is taken before shown flips, so a fold reversed midway starts from the
                // current openness rather than jumping.
                from = Open(now);
                shown = show;
                // Negative infinity makes Open report the target at once, which is how a snap or
                // reduced motion lands instantly.
                foldAt = HostUiMotion.Enabled && !snapNext ? now : float.NegativeInfinity;
            }
            // A Snap request is spent by the first ShowSelect after it, whether or not the state
            // changed.
            snapNext = false;
            if (show && selectLabel != null)
            {
                var text = Localization.T(key);
                if (selectLabel.text != text) selectLabel.text = text;
            }
            Pose(now);
        }

        void LateUpdate()
        {
            if (select == null) return;
            Prepare();
            Pose(VoiceMotionClock.Now);
        }

        void Prepare()
        {
            // The slot is remeasured whenever the locale changes, since verb widths differ per
            // language.
            if (slot != null && measuredIn == Localization.CurrentLocale) return;
            if (slot == null)
            {
                slot = select.GetComponent<LayoutElement>();
                if (slot == null) slot = select.AddComponent<LayoutElement>();
                ink = select.GetComponent<CanvasGroup>();
                if (ink == null) ink = select.AddComponent<CanvasGroup>();
                if (selectLabel != null)
                {
                    labelSlot = selectLabel.GetComponent<LayoutElement>();
                    if (labelSlot == null)
                        labelSlot = selectLabel.gameObject.AddComponent<LayoutElement>();
                }
                if (row != null) padding = row.padding.left;
            }
            measuredIn = Localization.CurrentLocale;
            slotWidth = Measure();
        }

        /// <summary>
        /// The filled slot's width. The label's width is pinned to the widest of
        /// <see cref="Verbs"/> in the current locale, and the label's text is
        /// restored after measuring.
        /// </summary>
        float Measure()
        {
            var rect = (RectTransform)select.transform;
            if (labelSlot != null)
            {
                var hug = selectLabel.GetComponent<HostUiText>();
                var saved = selectLabel.text;
                var widest = 0f;
                foreach (var verb in Verbs)
                {
                    selectLabel.text = Localization.T(verb);
                    if (hug != null) hug.Refresh();
                    widest = Mathf.Max(widest,
                        selectLabel.GetPreferredValues(selectLabel.text, float.PositiveInfinity, float.PositiveInfinity).x);
                }
                // The saved text is put back so measuring never changes what the label shows.
                selectLabel.text = saved;
                if (hug != null) hug.Refresh();
                labelSlot.minWidth = labelSlot.preferredWidth = Mathf.Ceil(widest);
            }

            // The in-progress width is kept aside because the rebuild below needs the slot's free
            // preferred width.
            var shownWidth = slot.preferredWidth; // hug, or the shrink in progress
            // -1 lets the layout compute the children's natural width rather than the held one.
            slot.preferredWidth = slot.minWidth = -1f;
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            var width = LayoutUtility.GetPreferredWidth(rect);
            slot.preferredWidth = shownWidth;
            return width;
        }

        /// <summary>The fold's current openness: 0 folded, 1 printed.</summary>
        float Open(float now)
        {
            var target = shown ? 1f : 0f;
            // Progress runs 0 to 1 over 0.12s from foldAt; with foldAt at negative infinity it is
            // already 1.
            var progress = Mathf.Clamp01((now - foldAt) / FoldTime);
            if (progress >= 1f) return target;
            return Mathf.Lerp(from, target, DG.Tweening.DOVirtual.EasedValue(0f, 1f, progress, Ease.OutCubic));
        }

        void Pose(float now)
        {
            var open = Open(now);

            // The ink is invisible for the first half of opening and fades in over the second:
            // openness 0.75 gives alpha 0.5.
            ink.alpha = Mathf.Clamp01((open - 0.5f) * 2f);

            // Fully open, the slot hugs its children again; otherwise its
            // width is held at the measured width times the openness.
            var held = open >= 1f;
            var width = held ? -1f : slotWidth * open;
            // Writing only on change avoids dirtying the layout every frame while the fold rests.
            if (!Mathf.Approximately(slot.preferredWidth, width))
            {
                slot.preferredWidth = width;
                slot.minWidth = held ? -1f : 0f;
            }

            if (row == null || padding < 0) return;
            // Folded, the row loses one spacing of left padding, closing the gap the empty slot
            // would leave; e.g. padding 20, spacing 8, openness 0.5 gives 16.
            var left = Mathf.RoundToInt(padding - (1f - open) * row.spacing);
            if (row.padding.left == left) return;
            row.padding.left = left;
            // Padding edits alone do not dirty the layout group, so it is marked for rebuild by
            // hand.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)row.transform);
        }
    }
}
