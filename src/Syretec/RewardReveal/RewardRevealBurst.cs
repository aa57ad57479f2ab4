/*
 * Lays out a ring of stars round the centrepiece and animates them in one DOTween sequence on
 * unscaled time, linked to the GameObject. Play settles first, so a replay kills the previous
 * sequence and hides the stars before building a new one. Settle also runs on disable. Playing
 * returns the sequence only while it is still active.
 */
using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;

namespace Syretec.RewardReveal
{
    /// <summary>The centrepiece's little burst of stars.</summary>
    public sealed class RewardRevealBurst : MonoBehaviour, IHostMotion
    {
        [Tooltip("The stars, laid out by the burst: each at its own angle round the ring.")]
        [SerializeField] private RectTransform[] stars = System.Array.Empty<RectTransform>();
        [Tooltip("The ring's half extents (px from the centrepiece's centre).")]
        [SerializeField] private Vector2 radius = new Vector2(250, 220);
        [Tooltip("The arc the stars spread over (degrees, 0 = right, 90 = up): the gap left under the reward is the banner's.")]
        [SerializeField] private Vector2 arc = new Vector2(-40, 220);
        [Tooltip("Seconds after the menu opens: the burst waits for the centrepiece to land.")]
        [SerializeField, Min(0)] private float delay = 0.18f;

        private Sequence sequence;

        /// <summary>The live burst, while it plays</summary>
        internal Sequence Playing => sequence != null && sequence.IsActive() ? sequence : null;

        /// <summary>Plays the burst: settles first, then places each star near its spot on the ring, bursts it out and fades it away.</summary>
        public void Play()
        {
            Settle();
            // Settle runs before this check, so when motion is off or the object is inactive the
            // stars stay hidden at scale zero.
            if (!HostUiMotion.Enabled || !isActiveAndEnabled || stars.Length == 0)
            {
                return;
            }

            Sequence seq = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
            // The seed comes from the star count, so the same number of stars gets the same jitter
            // on every play.
            System.Random jitter = new System.Random(stars.Length * 131);
            for (int i = 0; i < stars.Length; i++)
            {
                RectTransform star = stars[i];
                if (star == null)
                {
                    continue;
                }

                // Each star's own angle, and a touch off it.
                float angle = Mathf.Lerp(arc.x, arc.y, (i + 0.5f) / stars.Length) + ((float)jitter.NextDouble() - 0.5f) * 16f;
                // With 4 stars over -40..220 the angles are -7.5, 57.5, 122.5 and 187.5 degrees,
                // each off by up to 8 either way. The target lies on an ellipse set by radius.
                Vector2 target = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad) * radius.x, Mathf.Sin(angle * Mathf.Deg2Rad) * radius.y);

                // Each star starts at 85% of its target and at scale 0.3, then drifts outward.
                star.anchoredPosition = target * 0.85f;
                star.localRotation = Quaternion.Euler(0, 0, ((float)jitter.NextDouble() - 0.5f) * 16f);
                star.localScale = Vector3.one * 0.3f;

                // Odd-indexed stars start 0.05 s later. Each star grows for 0.16 s and shrinks for
                // 0.44 s, so it is gone 0.6 s after it starts.
                float at = delay + (i % 2) * 0.05f;
                seq.Insert(at, star.DOAnchorPos(target, 0.45f).SetEase(Ease.OutCubic));
                seq.Insert(at, star.DOScale(1.1f, 0.16f).SetEase(Ease.OutBack));
                seq.Insert(at + 0.16f, star.DOScale(0f, 0.44f).SetEase(Ease.InQuad));
            }

            sequence = seq;
        }

        /// <summary>Hides every star and drops the sequence (idempotent)</summary>
        public void Settle()
        {
            if (sequence != null && sequence.IsActive())
            {
                sequence.Kill();
            }

            sequence = null;
            foreach (RectTransform star in stars)
            {
                if (star != null)
                {
                    star.localScale = Vector3.zero;
                }
            }
        }

        private void OnDisable()
        {
            Settle();
        }
    }
}
