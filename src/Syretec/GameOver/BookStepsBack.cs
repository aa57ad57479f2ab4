/*
 * Each late frame, eases the choices' CanvasGroup alpha from full toward choicesInk while
 * `elsewhere` is active and is the event system's current selection, and back to full otherwise.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Syretec.GameOver
{
    /// <summary>Fades the end screen's choices while the prompt plaque's button holds the focus.</summary>
    public sealed class BookStepsBack : MonoBehaviour
    {
        [SerializeField, Tooltip("The book's choices (their column).")]
        private CanvasGroup choices;

        [SerializeField, Range(0f, 1f)]
        private float choicesInk = 0.75f;

        [SerializeField, Tooltip("The focusable that sends the book back (the Wishlist plaque's button).")]
        private GameObject elsewhere;

        [SerializeField, Min(0.01f)]
        private float fade = 0.15f;

        private float back;

        private void LateUpdate()
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var target = elsewhere != null && elsewhere.activeInHierarchy && selected == elsewhere ? 1f : 0f;
            // With motion enabled, `back` moves at most unscaledDeltaTime / fade per frame, so a
            // full swing takes `fade` seconds (0.15 by default) even when time is paused; with
            // motion off it snaps.
            back = HostUi.HostUiMotion.Enabled ? Mathf.MoveTowards(back, target, Time.unscaledDeltaTime / fade) : target;
            if (choices != null)
            {
                choices.alpha = Mathf.Lerp(1f, choicesInk, back);
            }
        }
    }
}
