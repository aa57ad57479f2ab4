using System.Collections.Generic;
using UnityEngine;

namespace Syretec.HostUi
{
    /// <summary>
    /// The binned text column: one shared size for a set of HostUiText labels under it — a settings page's, a voice
    /// book's — the least any of the set needs, so no label shrinks while another keeps its size.  The scale reaches
    /// the labels through <see cref="HostUiText.ColumnScale"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HostTextColumn : MonoBehaviour
    {
        [Tooltip("The labels' Latin size at 1080p (a settings row's 35, a voice row's 36): every HostUiText under this set at it shares one size.")]
        [SerializeField, Min(1f)] private float size = 35f;

        /// <summary>The column scale in effect: the least any active label in the set needs (1 until it has measured).</summary>
        public float Scale { get; private set; } = 1f;

        private readonly List<HostUiText> labels = new List<HostUiText>();
        private readonly List<TMPro.TMP_Text> texts = new List<TMPro.TMP_Text>();
        private readonly List<(string text, float width, bool on)> measured = new List<(string, float, bool)>();
        private bool collect = true;

        /// <summary>The shared size for a set of labels: the least any one of them needs, at most one.</summary>
        public static float Shared(IEnumerable<float> needs)
        {
            float scale = 1f;
            // An empty set, or needs all above one, gives 1, so a column never enlarges its
            // labels.
            foreach (float need in needs) scale = Mathf.Min(scale, need);
            return scale;
        }

        private void OnEnable() => collect = true;
        private void OnTransformChildrenChanged() => collect = true;     // a page rebuilt its rows
        public void Refresh() => collect = true;

        private void LateUpdate()
        {
            if (collect)
            {
                collect = false;
                labels.Clear();
                texts.Clear();
                // Inactive children are collected too, so a label that turns on later is already
                // in the set and triggers a remeasure.
                foreach (var label in GetComponentsInChildren<HostUiText>(true))
                    if (Mathf.Approximately(label.Size, size))
                    {
                        labels.Add(label);
                        // texts is kept index-aligned with labels; Changed reads both by the same
                        // index.
                        texts.Add(label.GetComponent<TMPro.TMP_Text>());     // the label's text component
                    }
                measured.Clear();
            }
            // The fits are recomputed only when a label's text, width or active state moved, not
            // every frame.
            if (!Changed()) return;
            var needs = new List<float>(labels.Count);
            foreach (var label in labels)
                if (label != null && label.isActiveAndEnabled) needs.Add(label.FitShare());
            Scale = Shared(needs);
            foreach (var label in labels)
                if (label != null) label.ColumnScale = Scale;
        }

        // The set's own change since the last pass: a label's text, width or active state changed, or the set changed.
        private bool Changed()
        {
            bool changed = measured.Count != labels.Count;
            for (int i = 0; i < labels.Count; i++)
            {
                var label = labels[i];
                var now = (label != null ? texts[i].text : null,
                    label != null ? ((RectTransform)label.transform).rect.width : 0f,
                    label != null && label.isActiveAndEnabled);
                if (i < measured.Count)
                {
                    var (text, width, on) = measured[i];
                    // Text is compared by reference, so an equal string assigned anew still counts
                    // as a change and costs one extra remeasure.
                    if ((object)text == now.Item1 && Mathf.Abs(width - now.Item2) < .5f && on == now.Item3) continue;
                    measured[i] = now;
                }
                else measured.Add(now);
                changed = true;
            }
            return changed;
        }
    }
}
