using DG.Tweening;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The unified "this one is speaking" cue. It is a gold paper backing drawn behind an on-stage character's rig
    /// while they speak. The backing unfolds with a pop, flashes a brighter gold once, and then breathes slowly until
    /// it is hidden.
    /// </summary>
    public sealed class SpeakingIndicator
    {
        public static readonly Color Gold = new Color32(232, 200, 120, 255);
        public static readonly Color Flash = new Color32(255, 230, 160, 255);
        public static readonly Color Keyline = new Color32(0, 8, 41, 255);
        public static readonly Color BreathGold = new Color32(242, 216, 145, 255);

        public const float PopSeconds = 0.24f;
        public const float PopOvershoot = 2.2f;
        public const float FlashSeconds = 0.4f;
        public const float BreathHertz = 0.8f;
        public const float FoldSeconds = 0.14f;

        private readonly Spine.Unity.SkeletonGraphic rig;
        private SkeletonGraphicPaperStandee backing;
        private Tween pop;
        private Tween flash;
        private Tween breath;

        public SpeakingIndicator(Spine.Unity.SkeletonGraphic rig)
        {
            this.rig = rig;
        }

        public bool IsShown { get; private set; }

        /// <summary>
        /// The backing this indicator has attached. It is null before the first successful Show and stays the same
        /// reference after that. Clear switches it off and Hide folds it, but neither detaches it.
        /// </summary>
        public SkeletonGraphicPaperStandee Backing
        {
            get { return backing; }
        }

        /// <summary>
        /// The pop currently drawn, from 1 when settled to 0 when off.
        /// </summary>
        public float Pop
        {
            get { return backing != null ? backing.Pop : 0f; }
        }

        /// <summary>
        /// Seconds the cue is still folding away. A fresh speaker waits this out before growing. It is zero while
        /// the cue is shown or once it is already off.
        /// </summary>
        public float FoldRemaining
        {
            get
            {
                // Zero unless a fold from Hide is still running: while shown, the pop tween is the
                // grow, not a fold.
                if (IsShown || pop == null || !pop.IsActive())
                {
                    return 0f;
                }

                // Duration(true) includes the delay, so a fold started 0.05 s ago reports 0.14 -
                // 0.05 = 0.09 s left.
                return Mathf.Max(0f, pop.Duration(true) - pop.Elapsed(true));
            }
        }

        /// <summary>
        /// Unfolds the backing after the given delay. A one-shot flash punches a brighter gold under it, and a slow
        /// breath keeps the speaker legible for the whole speech.
        /// </summary>
        public void Show(float delay = 0f)
        {
            // A second Show while shown is ignored, so a running pop, flash and breath are not
            // restarted.
            if (IsShown || rig == null)
            {
                return;
            }

            // Attach at need: the rig may have had nothing to back when it was first seen.
            if (backing == null)
            {
                backing = Attach();
            }

            // Still nothing to back: IsShown stays false so a later Show can retry.
            if (backing == null)
            {
                return;
            }

            IsShown = true;
            // Kills a running fold first, so its OnComplete cannot switch the backing off after
            // this Show.
            KillTweens();
            backing.enabled = true;
            if (!HostUi.HostUiMotion.Enabled)
            {
                // Reduced motion: the settled gold now, nothing moves.
                backing.Fill = Gold;
                backing.Pop = 1f;
                return;
            }

            // The tweens are linked to the rig's GameObject, so they die with it.
            var owner = rig.gameObject;

            // Starts from the current pop rather than 0, so a Show during a fold grows back from
            // where the fold left it.
            pop = DOVirtual.Float(backing.Pop, 1f, PopSeconds, v => backing.Pop = v)
                .SetEase(Ease.OutBack, PopOvershoot)
                .SetDelay(delay)
                .SetLink(owner);
            flash = DOVirtual.Color(Flash, Gold, FlashSeconds, c => backing.Fill = c)
                .SetEase(Ease.OutCubic)
                .SetDelay(delay)
                .SetLink(owner);
            // One yoyo leg lasts half a breath: 1 / 0.8 / 2 = 0.625 s, so a full
            // gold-to-brighter-and-back cycle takes 1.25 s.
            breath = DOVirtual.Color(Gold, BreathGold, 1f / BreathHertz / 2f, c => backing.Fill = c)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetDelay(delay + FlashSeconds)
                .SetLink(owner);
        }

        public void Hide()
        {
            // Hide while not shown does nothing, so a fold already running is left to finish.
            if (!IsShown)
            {
                return;
            }

            IsShown = false;
            // Kills the grow, flash and breath so none of them keeps writing Pop or Fill during
            // the fold.
            KillTweens();
            if (backing == null)
            {
                return;
            }

            if (!HostUi.HostUiMotion.Enabled)
            {
                Off();
                return;
            }

            // A speaker leaving folds the backing away rather than blinking it off.
            pop = DOVirtual.Float(backing.Pop, 0f, FoldSeconds, v => backing.Pop = v)
                .SetEase(Ease.OutCubic)
                .SetLink(rig.gameObject)
                .OnComplete(Off);
        }

        /// <summary>
        /// Switches the backing off at once and kills any running pop, flash, breath or fold.
        /// </summary>
        public void Clear()
        {
            // Unlike Hide, this runs even when not shown, so it also cuts a fold short.
            IsShown = false;
            KillTweens();
            Off();
        }

        private SkeletonGraphicPaperStandee Attach()
        {
            var standee = SkeletonGraphicPaperStandee.Attach(rig);
            if (standee == null)
            {
                return null;
            }

            standee.Keyline = Keyline;
            standee.Fill = Gold;
            // Starts folded so the first Show grows it from nothing.
            standee.Pop = 0f;
            return standee;
        }

        private void Off()
        {
            if (backing == null)
            {
                return;
            }

            backing.Pop = 0f;
            backing.enabled = false;
        }

        private void KillTweens()
        {
            if (pop != null)
            {
                pop.Kill();
            }

            if (flash != null)
            {
                flash.Kill();
            }

            if (breath != null)
            {
                breath.Kill();
            }

            pop = flash = breath = null;
        }
    }
}
