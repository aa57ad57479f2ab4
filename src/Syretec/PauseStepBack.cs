/*
 * Drives one 0..1 depth value through Pose, which scales the book and banner together and tints
 * every collected graphic renderer. Set picks the target and either poses at once or tweens toward
 * it from the current depth. Renderers are gathered afresh by Collect on each change, before any
 * posing.
 */
using System.Collections.Generic;
using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>Steps the open pause page back and forward again: over 160 ms its root and its banner ease to ×0.96 and
    /// its graphics are tinted toward a faded colour, keeping their own alpha.
    /// </summary>
    public sealed class PauseStepBack : MonoBehaviour
    {
        #region the back-step

        public const float BackScale = 0.96f;
        public const float Duration = 0.16f;

        /// <summary>The tint of a stepped-back page.</summary>
        public static readonly Color BackTint = new Color(0.85f, 0.81f, 0.76f, 1f);

        [Tooltip("The book's root (its pivot at its top centre; its Body keeps the entrance's own motion).")]
        [SerializeField] private RectTransform book;

        [Tooltip("The header banner (its pivot at its centre, on the book's top edge).")]
        [SerializeField] private RectTransform banner;

        private readonly List<CanvasRenderer> parts = new List<CanvasRenderer>();
        private Tween tween;
        private float shown;

        /// <summary>Whether the book is stepped back (or moving there).</summary>
        public bool IsBack { get; private set; }

        /// <summary>The book's present depth: 0 in front, 1 stepped back.</summary>
        public float Amount => shown;

        public void Set(bool back)
        {
            // Skips only when the state matches and the depth has settled there. A tween cut
            // short, for example by the object being disabled, leaves shown between 0 and 1, so a
            // repeated call still finishes the move.
            if (back == IsBack && Mathf.Approximately(shown, back ? 1f : 0f))
            {
                return;
            }

            IsBack = back;
            tween?.Kill();
            // Regathers renderers on each change so graphics added under the book or banner since
            // the last call are tinted too.
            Collect();
            var target = back ? 1f : 0f;
            if (!HostUiMotion.Enabled || !isActiveAndEnabled)
            {
                Pose(target);
                return;
            }

            // Starts from shown rather than 0 or 1, so reversing midway eases back from the
            // present depth. Unscaled time keeps it moving while the game's time scale is zero.
            tween = DOVirtual.Float(shown, target, Duration, Pose).SetEase(Ease.OutQuad)
                .SetUpdate(true).SetLink(gameObject);
        }

        private void Collect()
        {
            parts.Clear();
            foreach (var root in new[] { book, banner })
            {
                if (root == null)
                {
                    continue;
                }

                foreach (var graphic in root.GetComponentsInChildren<Graphic>(true))
                {
                    parts.Add(graphic.canvasRenderer);
                }
            }
        }

        private void Pose(float amount)
        {
            shown = amount;
            var scale = Vector3.one * Mathf.Lerp(1f, BackScale, amount);
            if (book != null)
            {
                book.localScale = scale;
            }

            if (banner != null)
            {
                banner.localScale = scale;
            }

            var tint = Color.Lerp(Color.white, BackTint, amount);
            foreach (var graphic in parts)
            {
                if (graphic != null)
                {
                    // At amount 0.5 the tint is about (0.925, 0.905, 0.88). The alpha is copied
                    // from the renderer, so fades set elsewhere survive.
                    tint.a = graphic.GetAlpha();
                    graphic.SetColor(tint);
                }
            }
        }

        #endregion
    }
}
