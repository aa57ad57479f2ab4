using System;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    // A disabled widget's look: the label and the control dim together, and only what
    // isn't the control (the lock, the reason) shows at full ink. The state is read from
    // IsInteractable, so a selectable disabled through a parent's group still dims; the
    // labels inside each dimmed group are marked faded too.
    public sealed class HostDisabledLook : MonoBehaviour
    {
        public const float DisabledAlpha = 0.82f;

        [Tooltip("The groups that dim while disabled: the label and the control, never the reason or the lock.")]
        [SerializeField] CanvasGroup[] dim = Array.Empty<CanvasGroup>();
        [SerializeField, Range(0f, 1f)] float disabledAlpha = DisabledAlpha;
        [Tooltip("Shown only while disabled, at full ink (the lock, the reason).")]
        [SerializeField] GameObject[] showWhenDisabled = Array.Empty<GameObject>();

        [SerializeField] Selectable selectable;
        bool? interactable;

        /// <summary>
        /// Clearing the cached state makes the next LateUpdate compare unequal, so the look is
        /// rewritten even if the state did not change while the widget was disabled.
        /// </summary>
        void OnEnable() => interactable = null;   // every enable reapplies the look

        // Checked every frame; the look is only rewritten when the state changed.
        void LateUpdate()
        {
            // With no selectable set, the widget always reads as interactable.
            var on = selectable == null || selectable.IsInteractable();
            if (interactable == on) return;   // unchanged since the last read
            interactable = on;

            foreach (var group in dim)
            {
                if (group == null) continue;
                group.alpha = on ? 1f : disabledAlpha;
                // Labels under inactive children are included, so they are already faded when they
                // are shown.
                foreach (var label in group.GetComponentsInChildren<HostUiText>(true)) label.Faded = !on;
            }
            foreach (var extra in showWhenDisabled)
                if (extra != null && extra.activeSelf == on) extra.SetActive(!on);
        }
    }
}
