using System;
using DG.Tweening;
using Syretec.GameOver;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// The round portrait cap: the ring, the face, the shadow under it, the portrait sized to the
    /// face's circle, and the speaking aura while she speaks. Each slice is its own image at its
    /// native pixels.
    /// </summary>
    public sealed class SpeakerMedallionView : MonoBehaviour, IHostMotion
    {
        /// <summary>The opening pop, and the speaking aura's open.</summary>
        public const float PopSeconds = 0.24f;

        /// <summary>The speaking aura's release.</summary>
        public const float ReleaseSeconds = 0.22f;

        /// <summary>The land pop over an already-open capsule.</summary>
        public const float LandSeconds = 0.16f;
        [SerializeField] private Image shadow;
        [SerializeField] private Image speaking;
        [SerializeField] private Image face;
        [SerializeField] private Image ring;
        [SerializeField] private WinnerPortrait portrait;

        [Tooltip("The portrait drawn this many of the ring's px wider than her face, so its edge hides under her inner line.")]
        [SerializeField] private float portraitBleedPx = 6f;

        [Tooltip("Where the medallion's shadow falls, in reference px (x right, y up).")]
        [SerializeField] private Vector2 shadowDrop = new Vector2(0f, -3.5f);

        [SerializeField] private SpeakerMedallionView.Side left;

        /// <summary>Per-side atlas: her ring, her face, her speaking aura, her shadow.</summary>
        [Serializable]
        private struct Side
        {
            public Sprite ring;
            public Sprite face;
            public Sprite speaking;
            public Sprite shadow;

            [Tooltip("Her face's diameter in the ring's px (slices.json faceDiameterPx).")]
            public float faceDiameterPx;
        }

        [SerializeField] private SpeakerMedallionView.Side right;
        private Tween pop;
        private Tween band;

        /// <summary>The capsule's side picks the slices; hidden where there is no portrait.</summary>
        public void Show(PromptSide side, Sprite sprite, Rect? window)
        {
            // With no portrait the whole medallion is hidden, so the capsule's pop and land check
            // isActiveAndEnabled and skip it.
            gameObject.SetActive(sprite != null);
            if (sprite == null)
            {
                return;
            }

            Side atlas = side == PromptSide.Left ? left : right;
            Fit(ring, atlas.ring);
            Fit(face, atlas.face);
            Fit(speaking, atlas.speaking);
            Fit(shadow, atlas.shadow);

            shadow.rectTransform.anchoredPosition = shadowDrop;

            // The portrait sits on the face slice's pivot, a little wider than the face itself.
            RectTransform cut = (RectTransform)portrait.transform;
            // The sprite pivot is in pixels; dividing by the rect size gives the 0 to 1 anchor
            // that the portrait centre uses.
            Vector2 pivot = atlas.face.pivot / atlas.face.rect.size;
            cut.anchorMin = pivot;
            cut.anchorMax = pivot;
            cut.pivot = new Vector2(0.5f, 0.5f);
            cut.anchoredPosition = Vector2.zero;
            // The size is in ring pixels scaled to the ring's on-screen scale; for example, a 100
            // px face with the default 6 px bleed gives a 106 px cell at scale 1.
            float cell = (atlas.faceDiameterPx + portraitBleedPx) * PromptFrame.NativeScale(ring, atlas.ring);
            cut.sizeDelta = new Vector2(cell, cell);
            portrait.Show(sprite, window);

            // The aura starts hidden each time the medallion is shown.
            SetSpeaking(false, false);

            transform.localScale = Vector3.one;
        }

        /// <summary>
        /// The opening pop: from 55% to 100% over <see cref="PopSeconds"/>, overshooting on the way.
        /// </summary>
        public void Pop()
        {
            // OutBack with an overshoot of 1.8 carries the scale past 100% before it settles.
            PopFrom(0.55f, 1.8f, PopSeconds);
        }

        /// <summary>The land pop over an already-open capsule.</summary>
        public void Land()
        {
            PopFrom(0.6f, 1.08f, LandSeconds);
        }

        private void PopFrom(float scale, float overshoot, float seconds)
        {
            pop?.Kill();
            // When motion is off or the object is inactive, the scale snaps to full and no tween
            // is left running.
            if (!HostUiMotion.Enabled || !isActiveAndEnabled)
            {
                transform.localScale = Vector3.one;
                return;
            }

            transform.localScale = Vector3.one * scale;
            pop = transform.DOScale(1f, seconds)
                .SetEase(Ease.OutBack, overshoot).SetUpdate(true).SetLink(gameObject);
        }

        /// <summary>
        /// The speaking aura: it opens from 80% to 100% over <see cref="PopSeconds"/> and, on release,
        /// shrinks back to 80% before hiding and resetting its scale.
        /// </summary>
        public void SetSpeaking(bool on, bool animate)
        {
            band?.Kill();
            Transform bandTransform = speaking.transform;
            if (!animate || !HostUiMotion.Enabled || !isActiveAndEnabled)
            {
                // Without animation the aura's visibility and scale are set at once, so no release
                // callback remains pending.
                speaking.gameObject.SetActive(on);
                bandTransform.localScale = Vector3.one;
                return;
            }

            // The aura stays active during the release so the shrink can be seen; OnComplete hides
            // it.
            speaking.gameObject.SetActive(true);
            if (on)
            {
                bandTransform.localScale = Vector3.one * 0.8f;
            }

            band = on
                ? bandTransform.DOScale(1f, PopSeconds).SetEase(Ease.OutBack, 2.2f).SetUpdate(true).SetLink(gameObject)
                : bandTransform.DOScale(0.8f, ReleaseSeconds).SetEase(Ease.InCubic).SetUpdate(true).SetLink(gameObject)
                    .OnComplete(() =>
                    {
                        speaking.gameObject.SetActive(false);
                        // The scale is reset so that the next animated open starts clean from its
                        // 80% set.
                        bandTransform.localScale = Vector3.one;
                    });
        }

        public void Settle()
        {
            if (pop != null && pop.IsActive())
            {
                pop.Complete();
            }

            if (band != null && band.IsActive())
            {
                band.Complete();
            }
        }

        private void OnDisable()
        {
            // Completing on disable runs the release's OnComplete, so a disabled medallion never
            // leaves its aura half shrunk.
            Settle();
        }

        /// <summary>Native size, centred on the parent.</summary>
        private static void Fit(Image image, Sprite sprite)
        {
            PromptFrame.FitNative(image, sprite);
            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
        }
    }
}
