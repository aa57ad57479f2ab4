using System.Collections.Generic;
using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.GameOver
{
    /// <summary>
    /// The end screen's gold moment: the winner's medallion pops into place,
    /// the winner's column squashes and hops once (the other columns nod in a
    /// stagger), and crown stars arc up from a burst point to their resting
    /// places. The winner's column then bobs gently while the screen shows.
    /// </summary>
    /// <remarks>
    /// The offsets add to each card's own placement and scale, so other
    /// motion on the same transforms keeps riding beneath them.
    /// </remarks>
    public sealed class WinnerCelebration : MonoBehaviour, IHostMotion
    {
        /// <summary>The winner's medallion on the book: pops into place.</summary>
        [Tooltip("The winner's medallion on the book: pops into place.")]
        [SerializeField] private RectTransform medallion;

        private readonly List<Offset> offsets = new List<Offset>();
        private readonly List<(RectTransform, Vector2)> crown = new List<(RectTransform, Vector2)>();
        private float since = -1f;
        private Offset slot;
        private Offset rig;
        private Vector2 crownFrom;
        private Sequence sequence;
        /// <summary>Seconds after the menu opens: the medallion pops as the book lands.</summary>
        [Tooltip("Seconds after the menu opens: the medallion pops as the book lands.")]
        [SerializeField, Min(0f)] private float popAt = 0.2f;
        [SerializeField, Min(0.05f)] private float pop = 0.22f;
        [SerializeField, Min(0f)] private float squashAt = 0.24f;
        [SerializeField] private float hop = 10f;
        [SerializeField, Min(0f)] private float nodAt = 0.3f;
        [SerializeField, Min(0f)] private float nodStagger = 0.06f;
        [SerializeField, Min(0f)] private float crownAt = 0.28f;
        [SerializeField, Min(0.05f)] private float crownIn = 0.3f;
        /// <summary>The winner's column bobs this far either way while the screen shows (px), over this period (s).</summary>
        [Tooltip("The winner's column bobs this far either way while the screen shows (px), over this period (s).")]
        [SerializeField] private float bob = 2f;
        [SerializeField, Min(0.5f)] private float bobPeriod = 2f;

        private const float Landed = 0.7f;
        private const float CrownStagger = 0.08f;

        /// <summary>The celebration's tween while it runs; null otherwise.</summary>
        internal Sequence Playing
        {
            // Reads null once DOTween has killed or completed the sequence, including through the
            // SetLink to this object.
            get { return sequence != null && sequence.IsActive() ? sequence : null; }
        }

        /// <summary>
        /// Takes the winner's slot and rig, the crown stars, the burst's
        /// source point, and the other columns that nod along.
        /// </summary>
        public void Cast(RectTransform winnerSlot, RectTransform winnerRig,
                         IReadOnlyList<RectTransform> crownStars, Vector2 burstFrom,
                         IReadOnlyList<RectTransform> others)
        {
            // Any earlier play is finished first, so the old cards' offsets are undone before
            // their list is dropped.
            Settle();
            offsets.Clear();
            crown.Clear();
            slot = winnerSlot != null ? new Offset(winnerSlot, null) : null;
            // The rig measures its feet against the slot it stands in.
            rig = winnerSlot != null && winnerRig != null ? new Offset(winnerRig, winnerSlot) : null;
            if (slot != null)
            {
                offsets.Add(slot);
            }
            if (rig != null)
            {
                offsets.Add(rig);
            }
            if (others != null)
            {
                foreach (var other in others)
                {
                    if (other != null)
                    {
                        // Each nodding column measures its feet against its own parent.
                        offsets.Add(new Offset(other, other.parent as RectTransform));
                    }
                }
            }
            if (crownStars != null)
            {
                foreach (var star in crownStars)
                {
                    if (star != null)
                    {
                        // The stars' current positions are kept as their resting places, so Cast
                        // has to run while the stars are at rest.
                        crown.Add((star, star.anchoredPosition));
                    }
                }
            }
            crownFrom = burstFrom;
        }

        public void Play()
        {
            // Resets any earlier run, so playing twice never stacks offsets.
            Settle();
            if (!HostUiMotion.Enabled || !isActiveAndEnabled)
            {
                return;
            }
            // Runs on unscaled time, so a paused game still celebrates; the link kills it with the
            // object.
            var play = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
            if (medallion != null)
            {
                // Starts at 0.6 and OutBack overshoots past 1 before settling at 1.
                medallion.localScale = Vector3.one * 0.6f;
                play.Insert(popAt, medallion.DOScale(1f, pop).SetEase(Ease.OutBack, 2f));
            }
            if (slot != null && rig != null)
            {
                var winner = slot;
                var body = rig;
                var squash = squashAt;
                // The hop's steps chain: squash 0.06 s, rise 0.09 s, fall 0.11 s from +0.15, then
                // spring back from +0.26 for 0.14 s, ending 0.4 s after squashAt.
                play.Insert(squash, Squash(body, new Vector2(1.06f, 0.94f), 0.06f, Ease.OutQuad));
                play.Insert(squash + 0.06f,
                    DOVirtual.Float(0f, hop, 0.09f, v => winner.Rise = v).SetEase(Ease.OutQuad));
                play.Insert(squash + 0.06f, Squash(body, new Vector2(0.97f, 1.04f), 0.09f, Ease.OutQuad));
                play.Insert(squash + 0.15f,
                    DOVirtual.Float(hop, 0f, 0.11f, v => winner.Rise = v).SetEase(Ease.InQuad));
                play.Insert(squash + 0.15f, Squash(body, new Vector2(1.03f, 0.97f), 0.11f, Ease.InQuad));
                play.Insert(squash + 0.26f, Squash(body, Vector2.one, 0.14f, Ease.OutBack, 1.6f));
            }
            var index = 0;
            foreach (var other in offsets)
            {
                if (other == slot || other == rig)
                {
                    continue;
                }
                // Each nodding card jumps to 1.03 at once and eases back to 1 at its own staggered
                // time.
                other.Scale = new Vector2(1.03f, 1.03f);
                play.Insert(nodAt + index++ * nodStagger, Squash(other, Vector2.one, 0.2f, Ease.OutBack));
            }
            for (var i = 0; i < crown.Count; i++)
            {
                var (star, to) = crown[i];
                var ink = star.GetComponent<Graphic>();
                // The stagger is a share of the flight time: 0.3 s × 0.08 = 0.024 s between stars.
                var at = crownAt + i * crownIn * CrownStagger;
                star.anchoredPosition = crownFrom;
                if (ink != null)
                {
                    // Set invisible straight away so a star waiting its turn does not show at the
                    // burst point.
                    ink.canvasRenderer.SetAlpha(0f);
                }
                play.Insert(at, star.DOAnchorPos(to, crownIn, false).SetEase(Ease.OutBack, 1.2f));
                if (ink != null)
                {
                    // The fade lasts half the flight, so each star is fully drawn by mid-arc.
                    play.Insert(at, DOVirtual.Float(0f, 1f, crownIn * 0.5f, a => ink.canvasRenderer.SetAlpha(a)));
                }
            }
            sequence = play;
            // Starts the clock for the bob that follows the landing.
            since = 0f;
            // Applied once here so the nods' starting 1.03 shows before the first LateUpdate.
            foreach (var other in offsets)
            {
                other.Apply();
            }
        }

        public void Settle()
        {
            if (sequence != null && sequence.IsActive())
            {
                // Killed without completing, and everything is put back to rest by hand below.
                sequence.Kill(false);
            }
            sequence = null;
            since = -1f;
            if (medallion != null)
            {
                medallion.localScale = Vector3.one;
            }
            foreach (var other in offsets)
            {
                other.Rise = 0f;
                other.Bob = 0f;
                other.Scale = Vector2.one;
                other.Apply();
            }
            foreach (var (star, resting) in crown)
            {
                if (star == null)
                {
                    continue;
                }
                star.anchoredPosition = resting;
                var ink = star.GetComponent<Graphic>();
                if (ink != null)
                {
                    ink.canvasRenderer.SetAlpha(1f);
                }
            }
        }

        private void Step(float seconds)
        {
            if (since < 0f)
            {
                return;
            }
            since += seconds;
            if (slot != null && since > Landed)
            {
                var t = since - Landed;
                // The bob eases in over 0.6 s after the 0.7 s landing, then swings ±bob once per
                // period.
                slot.Bob = bob * Mathf.Clamp01(t / 0.6f) * Mathf.Sin(2f * Mathf.PI * t / bobPeriod);
            }
            foreach (var other in offsets)
            {
                other.Apply();
            }
        }

        private void LateUpdate()
        {
            if (since < 0f)
            {
                return;
            }
            if (!HostUiMotion.Enabled)
            {
                // With motion switched off mid-play, everything snaps to rest and the clock stops.
                Settle();
                return;
            }
            Step(Time.unscaledDeltaTime);
        }

        private void OnDisable()
        {
            Settle();
        }

        private static Tween Squash(Offset target, Vector2 to, float seconds, Ease ease,
                                    float overshoot = 1.70158f)
        {
            // Starts from the scale at the moment the tween begins, so consecutive squashes chain
            // without jumping.
            var from = target.Scale;
            return DOVirtual.Float(0f, 1f, seconds,
                u => target.Scale = Vector2.LerpUnclamped(from, to, u)).SetEase(ease, overshoot)
                .OnStart(() => from = target.Scale);
        }

        /// <summary>
        /// One card's transform offsets. The scale multiplies onto the card's
        /// own scale; the rise, and the bob while the winner holds, lift the
        /// card by the anchored delta. A card measured against a column keeps
        /// its feet in place as it squashes.
        /// </summary>
        private sealed class Offset
        {
            private readonly RectTransform rect;
            private readonly float planted;
            private Vector2 appliedMove;
            private Vector2 appliedScale = Vector2.one;

            public Vector2 Scale { get; set; } = Vector2.one;

            public Offset(RectTransform rect, RectTransform column)
            {
                this.rect = rect;
                // The distance from the column's top edge down to the card's
                // position; zero without a column.
                planted = column != null ? column.rect.yMax - rect.localPosition.y : 0f;
            }

            public float Rise { get; set; }
            public float Bob { get; set; }

            public void Apply()
            {
                if (rect == null)
                {
                    return;
                }
                var scale = rect.localScale;
                // Dividing out the last applied scale keeps whatever scale other code set on the
                // card.
                rect.localScale = new Vector3(scale.x / appliedScale.x * Scale.x,
                    scale.y / appliedScale.y * Scale.y, scale.z);
                appliedScale = Scale;
                // A card squashed about its pivot is shifted by the planted
                // share, so its feet stay put.
                var move = new Vector2(0f, Rise + Bob + planted * (1f - Scale.y));
                // Only the change since the last Apply is added, so other motion on the position
                // is kept.
                rect.anchoredPosition += move - appliedMove;
                appliedMove = move;
            }
        }
    }
}
