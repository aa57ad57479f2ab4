using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Syretec.HostUi;

namespace Syretec.TitleLobby
{
    /// <summary>
    /// Play's resting look: while another control of its menu holds the
    /// selection, its plaque eases toward a paper tint and its drop-shadow
    /// fades out; when nothing else in the menu is selected, both ease back.
    /// Eased on the unscaled frame clock, or snapped when host motion is off.
    /// </summary>
    public sealed class RestingPlaqueLook : MonoBehaviour
    {
        [SerializeField] private Graphic plaque;
        [SerializeField] private Graphic shadow;
        [Tooltip("The face's tint while another item is focused: her cream carried toward the page's paper (#E6D5B9).")]
        [SerializeField] private Color restingTint = new Color(0.93f, 0.88f, 0.80f, 1f);
        [Tooltip("The menu whose other controls send Play to rest (unset: Play's own parent).")]
        [SerializeField] private Transform scope;
        [SerializeField, Min(0.01f)] private float seconds = 0.12f;

        /// <summary>How fully Play shows its own look right now: 0 at rest (another control
        /// selected), up to 1 on its own art.</summary>
        public float Weight => shown;

        private float shown = 1f;

        /// <summary>True when another active control inside the scope holds the selection.</summary>
        public static bool Resting(Transform self, Transform scope, Transform selected)
            => selected != null && selected != self && selected.gameObject.activeInHierarchy
                && selected.IsChildOf(scope);

        /// <summary>
        /// Snaps on enable so a reopened menu shows the right look at once instead of easing in.
        /// </summary>
        private void OnEnable() => Apply(snap: true);

        private void OnDisable()
        {
            // Back on her own art for whenever the overlay shows again.
            shown = 1f;
            Tint();
        }

        /// <summary>
        /// Runs in LateUpdate so this frame's selection changes are already in.
        /// </summary>
        private void LateUpdate() => Apply(snap: !HostUiMotion.Enabled);

        private void Apply(bool snap)
        {
            var selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject : null;
            float target = Resting(transform,
                scope != null ? scope : transform.parent,
                selected != null ? selected.transform : null) ? 0f : 1f;
            float next = snap
                ? target
                : Mathf.MoveTowards(shown, target, Time.unscaledDeltaTime / seconds);
            // Skips redundant colour writes once settled; a snap always writes.
            if (Mathf.Approximately(next, shown) && !snap)
            {
                return;
            }
            shown = next;
            Tint();
        }

        private void Tint()
        {
            if (plaque != null)
            {
                // Sets the renderer's colour, leaving the Graphic's own colour untouched, so the
                // tint multiplies over it.
                plaque.canvasRenderer.SetColor(Color.Lerp(restingTint, Color.white, shown));
            }
            if (shadow != null)
            {
                shadow.canvasRenderer.SetAlpha(shown);
            }
        }
    }
}
