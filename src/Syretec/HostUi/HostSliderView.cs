/*
 * Drives the volume rail's visuals from a Slider's normalised value. While enabled, the view
 * listens for the slider's value changes and for locale changes. Both lead to Refresh, which sets
 * the fill mask's right anchor to the value, widens the fill to the track and rewrites the
 * localised percentage. Select and deselect events scale the knob, and disabling resets it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// The volume rail's view over a native <see cref="Slider"/>. The slider handles the input. This view sizes the fill mask to the value, keeps the
    /// fill as wide as the rail, writes the percentage and enlarges the knob while the slider is selected.
    /// </summary>
    public sealed class HostSliderView : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField] private Slider slider;

        [Tooltip("The knob grows to this scale while the row is the selection (42 → 46 px).")]
        [SerializeField] private float focusedKnobScale = 1.0952381f;

        [Tooltip("The mask (RectMask2D) the gold fill shows through: its width is the value.")]
        [SerializeField] private RectTransform fillMask;

        [Tooltip("The gold fill, as wide as the whole rail.")]
        [SerializeField] private RectTransform fill;

        [SerializeField] private TMP_Text percent;

        private void OnEnable()
        {
            if (slider != null)
            {
                slider.onValueChanged.AddListener(OnChanged);
            }

            // A locale change rewrites the percentage in the new language. The immediate Refresh
            // also catches value changes made while the view was disabled.
            Localization.OnLocaleChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            if (slider != null)
            {
                slider.onValueChanged.RemoveListener(OnChanged);
            }

            Localization.OnLocaleChanged -= Refresh;
            // Resetting here keeps the knob from staying enlarged if the view is disabled while
            // selected.
            SetKnob(false);
        }

        public void OnSelect(BaseEventData eventData)
        {
            SetKnob(true);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            SetKnob(false);
        }

        private void OnChanged(float unused)
        {
            Refresh();
        }

        private void Refresh()
        {
            if (slider == null)
            {
                return;
            }

            var fraction = slider.normalizedValue;

            if (fillMask != null)
            {
                // Only the right anchor moves, so the mask runs from its parent's left edge to the
                // value: 0.3 covers 30% of the parent.
                fillMask.anchorMax = new Vector2(fraction, fillMask.anchorMax.y);
                var track = fillMask.parent as RectTransform;
                if (fill != null && track != null)
                {
                    // The fill is held at the track's full width so the mask crops it instead of
                    // squeezing it as the value changes.
                    fill.sizeDelta = new Vector2(track.rect.width, fill.sizeDelta.y);
                }
            }

            if (percent != null)
            {
                // The value is rounded to a whole percent, so 0.456 shows as 46.
                percent.text = Localization.T(PercentKey, ("value", Mathf.RoundToInt(fraction * 100f)));
            }
        }

        private void SetKnob(bool focused)
        {
            if (slider == null || slider.handleRect == null)
            {
                return;
            }

            slider.handleRect.localScale = Vector3.one * (focused ? focusedKnobScale : 1f);
        }

        private const string PercentKey = "settings.percentValue";
    }
}
