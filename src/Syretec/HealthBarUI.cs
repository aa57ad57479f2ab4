using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

namespace Syretec
{
    /// <summary>
    /// Reusable health-bar component: a slider, optional text and a fading canvas group. Also used as the
    /// health-bar widget of <see cref="GridCharacterOverheadPanel"/>.
    /// </summary>
    public class HealthBarUI : MonoBehaviour
    {
        public enum HealthAnimateStyle
        {
            Instant,
            TweenHealth,
            FadeBarAndTweenHealth,
        }

        [SerializeField] protected CanvasGroup canvasGroup;             // for fading
        [SerializeField] protected Slider healthSliderBar;             // slider-based bar (hp 0..maxHp)
        [SerializeField] protected TMP_Text healthText;                 // optional text

        [Header("Health Animation")]
        [SerializeField] protected HealthAnimateStyle healthAnimateStyle = HealthAnimateStyle.TweenHealth;
        [SerializeField] protected float healthAnimateDuration = 0.35f;
        /// <summary>
        /// Starts at 1 so a bar never given a max cannot end up with a zero max.
        /// </summary>
        private int currentMaxHp = 1;

        private Tween healthValueChangedTween;
        private Tween canvasGroupFadeTween;

        /// <summary>bar's <b>current</b> view — the slider value as last <i>rendered</i>, mid-tween included, rounded; -1 without a slider.</summary>
        public int ShownHp => healthSliderBar != null ? Mathf.RoundToInt(healthSliderBar.value) : -1;

        /// <summary>Unrounded variant of <see cref="ShownHp"/> — the bar's <i>precise</i> animated value (e.g. 90.4).</summary>
        public float ShownHpExact => healthSliderBar != null ? healthSliderBar.value : -1f;

        /// <summary>bar's <b>current</b> visibility — its <c>CanvasGroup</c> alpha, 1 without a group, or zero when the object is inactive.</summary>
        public float ShownAlpha => gameObject.activeInHierarchy
            ? (canvasGroup != null ? canvasGroup.alpha : 1f)
            : 0f;

        /// <summary>Max HP last passed to <see cref="UpdateFromHp"/> (at least 1).</summary>
        public int ShownMaxHp => currentMaxHp;

        /// <summary>
        /// Enables or disables every graphic of the bar, including inactive children.
        /// </summary>
        public void SetDrawn(bool drawn)
        {
            // Passing true also reaches inactive children, so a bar hidden now comes back in the
            // same drawn state.
            foreach (var chGraph in GetComponentsInChildren<Graphic>(true))
            {
                chGraph.enabled = drawn;
            }
        }
        
        private void OnDestroy()
        {
            // Passing false kills without running OnComplete, so no callback fires against a
            // destroyed bar.
            healthValueChangedTween?.Kill(false);
            canvasGroupFadeTween?.Kill(false);
        }

        /// <summary>How this bar animates hp/fade (Instant vs tweens) — lets a consumer snapshot/restore the
        /// presentation it temporarily overrides.</summary>
        public HealthAnimateStyle AnimateStyle => healthAnimateStyle;

        /// <summary>Change how this bar animates hp/fade. Leaving the fading style kills any in-flight fade tween
        /// so it doesn't keep running under the new style.</summary>
        public void SetAnimateStyle(HealthAnimateStyle style)
        {
            if (healthAnimateStyle == style)
                return;
            
            // Only the fading style starts fade tweens from health changes, so only leaving it
            // cancels one.
            bool wasTweening = healthAnimateStyle == HealthAnimateStyle.FadeBarAndTweenHealth;
            healthAnimateStyle = style;
            
            if (wasTweening)
            {
                canvasGroupFadeTween?.Kill();
                canvasGroupFadeTween = null;
            }
        }

        /// <summary>
        /// Snap visibility to <paramref name="visible"/>, cancelling any in-flight fade tween so the caller's state wins immediately.
        /// </summary>
        public void SetVisibleInstant(bool visible)
        {
            canvasGroupFadeTween?.Kill();
            canvasGroupFadeTween = null;

            if (canvasGroup != null)
                canvasGroup.alpha = visible ? 1f : 0f;

            // The object's active state is changed together with alpha, so IsShowing and
            // ShownAlpha agree right away.
            gameObject.SetActive(visible);
        }

        /// <summary>True if the bar is active and its presentation group isn't fully transparent.</summary>
        public bool IsShowing => gameObject.activeSelf && (canvasGroup == null || canvasGroup.alpha > 0f);

        /// <summary>For EditMode tests — inject refs when no scene hierarchy exists to wire serialized fields.</summary>
        internal void SetCanvasGroupForTests(CanvasGroup group) => canvasGroup = group;
        internal void SetSliderForTests(Slider slider) => healthSliderBar = slider;

        public void FadeIn(float duration)
        {
            // Without a canvas group, FadeIn does nothing, not even activate the object.
            if (canvasGroup == null)
                return;

            canvasGroupFadeTween?.Kill();
            
            gameObject.SetActive(true);
            // Every fade-in starts from transparent, even when the bar is already visible.
            canvasGroup.alpha = 0f;
            
            canvasGroupFadeTween = canvasGroup.DOFade(1f, duration);
        }
        
        /// <summary>
        /// Fade out the canvas group.
        /// </summary>
        /// <param name="duration">Time in seconds for Fade duration to progress.</param>
        /// <param name="delayBeforeFadingOut">Time in seconds Delay before the fade out will start.</param>
        public void FadeOut(float duration, float delayBeforeFadingOut = 0f)
        {
            if (canvasGroup == null) return;
            
            // Kill any in-flight fade tween — otherwise a fade-in still running could snap alpha back to fully
            // visible after this fade.
            canvasGroupFadeTween?.Kill();
            canvasGroupFadeTween = null;

            // Negative durations are treated as zero.
            bool hasNoDurationDelay = Mathf.Approximately(duration, 0f) || duration <= 0;
            bool hasNoWaitDelay = Mathf.Approximately(delayBeforeFadingOut, 0f) || delayBeforeFadingOut <= 0;

            // With no delay and no duration, the bar hides on the same frame and no tween is
            // created.
            if (hasNoWaitDelay && hasNoDurationDelay)
            {
                canvasGroup.alpha = 0f;
                gameObject.SetActive(false);
                return;
            }

            if (hasNoWaitDelay)
            {
                canvasGroupFadeTween = canvasGroup.DOFade(0f, duration)
                    .OnComplete(() => gameObject.SetActive(false));
            }
            else
            {
                // A delayed fade is a sequence so a single Kill cancels both the wait and the
                // fade.
                canvasGroupFadeTween = DOTween.Sequence().AppendInterval(delayBeforeFadingOut);
                if (hasNoDurationDelay)
                {
                    ((Sequence)canvasGroupFadeTween).AppendCallback(() =>
                    {
                        canvasGroup.alpha = 0f;
                        gameObject.SetActive(false);
                    });
                }
                else
                {
                    ((Sequence)canvasGroupFadeTween).Append(canvasGroup.DOFade(0f, duration))
                        .OnComplete(() => gameObject.SetActive(false));
                }
            }
        }
        
        /// <summary>
        /// Update from raw HP and maxHp (hp expected in 0..maxHp range).
        /// If animate is true and the style allows it, tween the slider fill.
        /// </summary>
        public void UpdateFromHp(int hp, int maxHp, bool animate = true)
        {
            // Record the max first; the text shows hp out of it.
            currentMaxHp = Mathf.Max(1, maxHp);

            if (healthSliderBar != null)
            {
                // Bar length follows the latest max.
                healthSliderBar.maxValue = currentMaxHp;
                // The target is clamped against the max passed in, not the raised one. A max of 0
                // therefore gives a target of 0.
                int targetHp = Mathf.Clamp(hp, 0, maxHp);
                bool useTween = animate
                                && healthAnimateStyle != HealthAnimateStyle.Instant
                                && Application.isPlaying
                                && healthAnimateDuration > 0f;

                if (useTween)
                {
                    StartHealthTween(targetHp);
                }
                else
                {
                    healthSliderBar.value = targetHp;
                    UpdateHealthText(targetHp);
                }
            }
            else if (healthText != null)
            {
                // Without a slider there is no tween, and only the text changes.
                UpdateHealthText(hp);
            }
        }

        private void UpdateHealthText(int hp)
        {
            if (healthText != null)
                healthText.text = $"{Mathf.Max(0, hp)}/{currentMaxHp}";
        }

        private void StartHealthTween(int targetHp)
        {
            if (healthSliderBar == null) return;

            // Restarting from the slider's current value lets a hit during a running tween
            // continue smoothly.
            healthValueChangedTween?.Kill();

            float endValue = Mathf.Clamp(targetHp, 0, (int)healthSliderBar.maxValue);
            float duration = Mathf.Max(0.01f, healthAnimateDuration);
            // Integer shown as text once the tween completes.
            int clampedTargetHp = Mathf.Clamp(targetHp, 0, currentMaxHp);
                
            if (healthAnimateStyle == HealthAnimateStyle.FadeBarAndTweenHealth)
                FadeIn(duration);
            
            healthValueChangedTween = DOTween
                .To(() => healthSliderBar.value,
                    v =>
                    {
                        healthSliderBar.value = v;
                        // The text counts along with the bar, rounded to the nearest whole HP.
                        UpdateHealthText(Mathf.RoundToInt(v));
                    },
                    endValue,
                    duration)
                .OnComplete(() =>
                {
                    // Make sure text reflects final value exactly
                    healthSliderBar.value = endValue;
                    UpdateHealthText(clampedTargetHp);
                    
                    if (healthAnimateStyle == HealthAnimateStyle.FadeBarAndTweenHealth)         
                        FadeOut(duration, 2f);
                    
                    healthValueChangedTween = null;
                });
        }
    }
}
