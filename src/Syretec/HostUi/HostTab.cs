/*
 * Sizes, shades and wobbles a tab's cloth, and widens the tab to fit its label. Apply runs on
 * enable and from SetActive: it sets the cloth's height from the active flag and tints its Graphic
 * grey when inactive. LateUpdate re-measures the tab's width every frame. OnSelect replaces any
 * running wobble, and disabling kills it and resets the cloth's rotation.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// One page-section tab cloth (FabricTab*): the cloth is sized to its tab height and shaded when not the current
    /// section; the tab widens to fit its label.  OnSelect gives the cloth a small wobble.
    /// </summary>
    public sealed class HostTab : MonoBehaviour, ISelectHandler
    {
        [SerializeField] private HostUiKit kit;
        [SerializeField] private float activeHeight = 132f;
        [SerializeField] private float inactiveHeight = 114f;
        [SerializeField, Range(0f, 1f)] private float inactiveValue = .8f;
        [SerializeField] private float minWidth = 220f;
        [Tooltip("The cloth's margin either side of the label.")]
        [SerializeField] private float labelMargin = 40f;

        [Tooltip("The cloth (FabricTab*, sliced, bottom pivot; the label is its child): resized, shaded and wobbled.")]
        [SerializeField] private RectTransform cloth;
        [SerializeField] private TMP_Text label;

        [SerializeField] private bool active = true;
        private Tween wobble;

        public bool Active => active;

        private void OnEnable() => Apply();

        // The text isn't laid out when OnEnable fires, so the tab re-measures its width in LateUpdate.
        private void LateUpdate()
        {
            if (label == null) return;
            var rect = (RectTransform)transform;
            // Width is the label's preferred width plus a margin each side, floored at minWidth: a
            // 300-wide label with margin 40 gives 380, and a 100-wide one gives 220.
            float width = Mathf.Max(minWidth, label.preferredWidth + 2f * labelMargin);
            // The half-unit tolerance skips rewriting sizeDelta for tiny measurement changes.
            if (Mathf.Abs(rect.sizeDelta.x - width) > 0.5f) rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        }

        private void OnDisable()
        {
            wobble?.Kill(true);
            if (cloth != null) cloth.localRotation = Quaternion.identity;
        }

        public void SetActive(bool value)
        {
            active = value;
            Apply();
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (!HostUiMotion.Enabled || cloth == null) return;
            var motion = kit != null ? kit.Motion : HostMotionTimings.Default;
            // Kill(true) completes the old wobble, so its OnComplete resets the rotation before
            // the new one starts.
            wobble?.Kill(true);
            float degrees = motion.tabWobbleDegrees;
            wobble = DOVirtual.Float(0f, 1f, motion.tabWobble, u =>
            {
                // One sine cycle, damped linearly by (1 - u), so the angle is zero at both u = 0
                // and u = 1.
                cloth.localRotation = Quaternion.Euler(0f, 0f, degrees * Mathf.Sin(Mathf.PI * 2f * u) * (1f - u));
            }).SetUpdate(true).OnComplete(() => cloth.localRotation = Quaternion.identity);
        }

        private void Apply()
        {
            if (cloth == null) return;
            cloth.sizeDelta = new Vector2(cloth.sizeDelta.x, active ? activeHeight : inactiveHeight);
            var image = cloth.GetComponent<Graphic>();
            float shade = active ? 1f : inactiveValue;
            // Alpha stays 1 and all three channels get the same value, so an inactiveValue of 0.8
            // tints the cloth 20% darker.
            if (image != null) image.color = new Color(shade, shade, shade, 1f);
        }
    }
}
