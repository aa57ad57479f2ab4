using System;
using DG.Tweening;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoiceSelect
{
    /// <summary>
    /// The speed rail: a slider whose (invisible) handle is chased by a knob,
    /// with the chosen speed's name beside it. On a change the knob hops to its
    /// new notch and the name gets a scale punch.
    /// </summary>
    public sealed class VoiceSpeedRail : MonoBehaviour, IHostMotion
    {
        const float HopHeight = 7f;

        /// <summary>The brooch's clasp: chases the slider's (invisible) handle from notch to notch.</summary>
        [Tooltip("The brooch's clasp: chases the slider's (invisible) handle from notch to notch.")]
        [SerializeField] RectTransform knob;
        /// <summary>The current speed's name.</summary>
        [Tooltip("The current speed's name.")]
        [SerializeField] TMP_Text word;
        [SerializeField] HostUiKit kit;
        [SerializeField] Slider slider;

        /// <summary>A drag on the slider asks for a notch.</summary>
        public event Action<int> Picked;
        /// <summary>The slider being moved.</summary>
        public Slider Slider => slider;
        /// <summary>The chosen notch.</summary>
        public int Index => slider != null ? Mathf.RoundToInt(slider.value) : 0;

        float hopFrom;
        /// <summary>The hop's start, -inf while the knob rests.</summary>
        float hopStart = float.NegativeInfinity;
        float knobRestY;
        Tween punch;
        int shownIndex = -1;

        void Awake()
        {
            if (knob != null) knobRestY = knob.anchoredPosition.y;
            if (slider != null) slider.onValueChanged.AddListener(OnSliderChanged);
        }

        void OnDestroy()
        {
            if (slider != null) slider.onValueChanged.RemoveListener(OnSliderChanged);
        }

        void OnSliderChanged(float value) => Picked?.Invoke(Mathf.RoundToInt(value));

        /// <summary>Show notch index with its name; animate hops the knob to
        /// the new notch and punches the name.</summary>
        public void Show(int index, string label, bool animate)
        {
            // The very first Show never counts as a move, so the knob appears at its notch without
            // hopping.
            var moved = shownIndex >= 0 && shownIndex != index;
            shownIndex = index;
            // The hop starts from where the knob sits now, which mid-hop is its current, still
            // moving, position.
            hopFrom = knob != null ? knob.anchoredPosition.x : 0f;
            // Setting without notify keeps Picked from firing for a change this code made itself.
            if (slider != null) slider.SetValueWithoutNotify(index);
            if (word != null) word.text = label;
            // Negative infinity marks no hop, so Place puts the knob straight on the handle.
            hopStart = animate && moved && HostUiMotion.Enabled ? Time.unscaledTime : float.NegativeInfinity;
            Place();
            punch?.Kill(true);
            if (!animate || !moved || !HostUiMotion.Enabled || word == null) return;
            var motion = kit != null ? kit.Motion : HostMotionTimings.Default;
            word.transform.localScale = Vector3.one * 0.85f;
            punch = word.transform.DOScale(1f, motion.valuePunch)
                .SetEase(Ease.OutBack).SetUpdate(true);
        }

        public void Settle()
        {
            punch?.Kill(true);
            hopStart = float.NegativeInfinity;
            Place();
        }

        void LateUpdate() => Place();

        void OnDisable() => punch?.Kill(true);

        void Place()
        {
            if (knob == null || slider == null || slider.handleRect == null) return;
            var track = (RectTransform)knob.parent;
            // The handle's position is read in the knob's parent space so the knob lines up with
            // it whatever the slider's own layout.
            var x = track.InverseTransformPoint(slider.handleRect.position).x;
            var arrival = kit != null ? kit.Motion : HostMotionTimings.Default;
            var duration = arrival.stampIn;
            // Progress at or past 1 means resting: the knob sits exactly on the handle with no
            // lift.
            var progress = Mathf.Clamp01((Time.unscaledTime - hopStart) / duration);
            var posX = progress >= 1f ? x
                : Mathf.LerpUnclamped(hopFrom, x,
                    DG.Tweening.DOVirtual.EasedValue(0f, 1f, progress, Ease.OutBack));
            // The lift follows half a sine wave: 0 at both ends, 7 units at the midpoint.
            var posY = knobRestY + (progress >= 1f ? 0f
                : HopHeight * Mathf.Sin(Mathf.PI * progress));
            knob.anchoredPosition = new Vector2(posX, posY);
        }
    }
}
