using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.Dungeon
{
    /// <summary>
    /// World-space skill-check panel. Used both for party roll-offs whose result arrives
    /// asynchronously and for rolls whose result is known up front.
    ///
    /// Beats:
    ///   1. Fade in with a scale punch while presenting the skill icon, skill name and DC.
    ///   2. Hold briefly, then show the final total.
    ///   3. Hold the result a beat before fading out.
    ///
    /// Two ways to drive it:
    ///   - Play(SkillCheckResult, style) — final result known up front.
    ///     Coroutine self-destructs via OnDisable.
    ///   - PlayPending(skill, dc, modifier, style) + ResolveWith(result) — animation
    ///     starts immediately, waits for ResolveWith. Used for party rolls whose result
    ///     is computed in parallel. After the result beat, fades out and calls onComplete.
    /// </summary>
    public class WorldSpaceSkillCheckBanner : MonoBehaviour
    {
        public enum DisplayStyle
        {
            Normal,     // Skill name + result (and crit/fail label when applicable)
            Compact     // Number only, with success/failure color-coded on the number
        }

        public enum ResultMode
        {
            // Show the DC, then replace it with the total colored by success/failure.
            PassFail,
            // Hide the DC and show the d20 total. Crit success/fail still labels + colors.
            RawRoll
        }

        /// <summary>Pre-roll hold plus the result pop duration.</summary>
        public static float SecondsUntilResultShown => PreRollHoldDuration + ResultPopDuration;

        /// <summary><see cref="SecondsUntilResultShown"/> plus one more result pop duration.</summary>
        public static float SecondsUntilResultLanded =>
            SecondsUntilResultShown + ResultPopDuration;

        [Header("Refs (assigned in prefab)")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Image skillIconImage;
        [SerializeField] private TMPro.TMP_Text skillNameText;      // Faded out in Compact style
        [SerializeField] private TMPro.TMP_Text dcText;
        [SerializeField] private Image resultImage;                 // Success/failure icon
        [SerializeField] private RectTransform rootRect;            // Animated for fade in/out
        [SerializeField] private Image backgroundImage;

        [Header("Result sprites (assigned in prefab)")]
        [SerializeField] private Sprite successSprite;
        [SerializeField] private Sprite failureSprite;

        internal const float FadeInDuration = 0.35f;
        internal const float PreRollHoldDuration = 1.5f;
        internal const float ResultHoldDuration = 2.2f;
        internal const float FadeOutDuration = 0.5f;

        /// <summary>Starting scale multiplier for the FadeIn punch.</summary>
        private const float FadeInScaleStart = 0.9f;

        /// <summary>Seconds for the Compact morph (name fade + width shrink).</summary>
        internal const float CompactAnimDuration = 0.22f;

        /// <summary>Narrow banner width in compact mode.</summary>
        private const float CompactWidth = 170f;

        /// <summary>Seconds for the success/failure icon to pop in.</summary>
        internal const float ResultPopDuration = 0.35f;

        /// <summary>Overshoot punch.</summary>
        private const Ease ResultPopEase = Ease.OutBack;

        internal Vector3 baseScale = Vector3.one;
        private float baseWidth;

        // For PlayPending: result arrives asynchronously. Animation starts right away
        // and waits here for the actual verdict.
        private SkillCheckResult pendingResult;
        private bool hasPendingResult;
        private Action onPresentationComplete;
        private bool completionFired;
        private DisplayStyle displayStyle;
        private ResultMode resultMode;
        private const SoundEffectDungeon SuccessSting = SoundEffectDungeon.UI_SkillCheck_Success;
        private const SoundEffectDungeon FailureSting = SoundEffectDungeon.UI_SkillCheck_Failure;

        private static bool IsCritSuccess(SkillCheckResult result) => result.D20Roll >= 20;
        private static bool IsCritFail(SkillCheckResult result) => result.D20Roll <= 1;
        private static readonly Color SuccessNumberColor = new Color32(46, 125, 50, 255);
        private const string RawRollTargetGlyph = "?";

        private void Awake()
        {
            // Start invisible so nothing flashes before FadeIn runs.
            if (canvasGroup != null) canvasGroup.alpha = 0f;
            if (rootRect != null)
            {
                // Capture the prefab scale and width once, so every FadeIn restores them after a
                // Compact shrink or a scale punch.
                baseScale = rootRect.localScale;
                baseWidth = rootRect.sizeDelta.x;
            }
            if (resultImage != null)
            {
                resultImage.gameObject.SetActive(false);
                // Zero scale lets PlayResultBeat's pop grow the icon from nothing.
                resultImage.transform.localScale = Vector3.zero;
            }
        }

        public void Play(SkillCheckResult result, DisplayStyle style = DisplayStyle.Normal,
            ResultMode mode = ResultMode.PassFail, Action onComplete = null,
            Action onResultShown = null, bool instant = false)
        {
            if (!gameObject.activeInHierarchy)
            {
                // Store the callback and report completion before destroying, since OnDestroy may
                // not run on a never-active object; StartCoroutine cannot run on an inactive object.
                onPresentationComplete = onComplete;
                FireCompletion();
                Destroy(gameObject);
                return;
            }
            StartCoroutine(ShowSequence(result, style, mode, onComplete, onResultShown, instant));
        }

        public IEnumerator ShowSequence(SkillCheckResult result, DisplayStyle style = DisplayStyle.Normal,
            ResultMode mode = ResultMode.PassFail, Action onComplete = null,
            Action onResultShown = null, bool instant = false)
        {
            displayStyle = style;
            resultMode = mode;
            onPresentationComplete = onComplete;
            ConfigureForSkill(result.Skill, result.DifficultyClass, result.Modifier);

            // Instant applies the result before the fade-in, so the total is already visible as
            // the panel appears and the pre-roll hold is skipped.
            if (instant)
            {
                ApplyResult(result);
                onResultShown?.Invoke();
                yield return FadeIn();
                yield return PlayResultBeat(result);
            }
            else
            {
                yield return FadeIn();
                yield return new WaitForSeconds(PreRollHoldDuration);
                ApplyResult(result);
                // Fired as soon as the result has been applied, before the result beat.
                onResultShown?.Invoke();
                yield return PlayResultBeat(result);
            }
            yield return new WaitForSeconds(ResultHoldDuration);
            yield return FadeOut();
            FireCompletion();
            Destroy(gameObject);
        }

        /// <summary>Party-roll path: starts the intro immediately with the given DC,
        /// then waits for ResolveWith() before showing the result.</summary>
        public void PlayPending(Skill skill, int dc, int modifier,
            DisplayStyle style = DisplayStyle.Normal,
            ResultMode mode = ResultMode.PassFail,
            Action onComplete = null)
        {
            displayStyle = style;
            resultMode = mode;
            onPresentationComplete = onComplete;
            // The callback is stored before this check so a banner spawned inactive still reports
            // completion.
            if (!gameObject.activeInHierarchy)
            {
                FireCompletion();
                Destroy(gameObject);
                return;
            }
            StartCoroutine(PendingSequence(skill, dc, modifier));
        }

        /// <summary>Delivers the actual result the banner is waiting on.</summary>
        public void ResolveWith(SkillCheckResult result)
        {
            // First result wins; later calls are ignored so the value read by PendingSequence
            // cannot change under it.
            if (hasPendingResult) return;
            pendingResult = result;
            hasPendingResult = true;
        }

        internal bool HasPendingResult => hasPendingResult;
        internal SkillCheckResult PendingResult => pendingResult;

        private IEnumerator PendingSequence(Skill skill, int dc, int modifier)
        {
            ConfigureForSkill(skill, dc, modifier);
            yield return FadeIn();
            while (!hasPendingResult) yield return null;

            // Snapshot the result so ApplyResult and PlayResultBeat both use the same value.
            SkillCheckResult r = pendingResult;
            ApplyResult(r);
            yield return PlayResultBeat(r);
            yield return new WaitForSeconds(ResultHoldDuration);
            yield return FadeOut();
            FireCompletion();
            Destroy(gameObject);
        }

        private void FireCompletion()
        {
            // Guard against a double call: the coroutine end calls this and then Destroy, which
            // triggers OnDestroy and calls it again.
            if (completionFired) return;
            completionFired = true;
            onPresentationComplete?.Invoke();
        }

        private void ConfigureForSkill(Skill skill, int dc, int modifier)
        {
            if (skillIconImage != null)
            {
                Sprite icon = SkillIconAddressableService.Instance.GetIcon(skill);
                skillIconImage.sprite = icon;
                skillIconImage.enabled = icon != null;
            }
            if (skillNameText != null)
            {
                skillNameText.text = Localization.T(SkillCheckUtils.LocalizationKey(skill));
            }
            if (dcText != null)
            {
                // Difficulty — always black (no player-facing color semantics).
                dcText.text = resultMode == ResultMode.RawRoll ? RawRollTargetGlyph : dc.ToString();
                dcText.color = Color.black;
            }
        }

        private void ApplyResult(SkillCheckResult result)
        {
            if (resultMode == ResultMode.RawRoll)
            {
                ApplyRawRollResult(result);
                return;
            }

            bool success = result.Success;
            Color resultColor = success ? Color.green : Color.red;

            if (resultImage != null)
            {
                Sprite sprite = success ? successSprite : failureSprite;
                // A missing sprite leaves the previous one assigned, but the image is then
                // disabled and deactivated, so it never shows.
                if (sprite != null) resultImage.sprite = sprite;
                resultImage.enabled = sprite != null;
                resultImage.color = resultColor;
                // Deactivating when there is no sprite makes PlayResultBeat skip the pop tween.
                resultImage.gameObject.SetActive(sprite != null);
                // Reset to zero so PlayResultBeat punches it in fresh.
                resultImage.transform.localScale = Vector3.zero;
            }

            // Pass/fail: result number in the skill DC's location, green on success /
            // red on fail.
            if (dcText != null)
            {
                dcText.text = result.Total.ToString();
                dcText.color = success ? SuccessNumberColor : Color.red;
            }

            // Compact keeps only the number, so the name text is faded instead of receiving the
            // Success/Failure word.
            if (displayStyle == DisplayStyle.Compact)
            {
                AnimateToCompactStyle();
            }
            else if (skillNameText != null)
            {
                // Normal: hide the skill check name — show "Success!" / "Failure!" instead.
                string resultKey = success ? "skillCheck.success" : "skillCheck.failure";
                skillNameText.text = Localization.T(resultKey);
            }
        }

        /// <summary>Shows the rolled d20 total instead of the success/failure decode word.
        /// Crit success/fail conditions still surface the localized critical label
        /// above the number.</summary>
        private void ApplyRawRollResult(SkillCheckResult result)
        {
            // A d20 of 20 or more counts as critical success and 1 or less as critical fail,
            // whatever the total or DC.
            bool criticalSuccess = IsCritSuccess(result);
            bool criticalFail = IsCritFail(result);

            // Roll total goes to the skill DC slot. Crit-success reads green
            // to match the standard success tint; natural 1 reads red.
            if (dcText != null)
            {
                dcText.text = result.Total.ToString();
                dcText.color = criticalSuccess ? SuccessNumberColor
                    : criticalFail ? Color.red
                    : Color.black;
            }

            // Crit/fail label is shown via skillNameText (faded out afterwards in Compact mode).
            if ((criticalSuccess || criticalFail) && skillNameText != null)
            {
                skillNameText.text = Localization.T(criticalSuccess ? "skillCheck.criticalSuccess" : "skillCheck.criticalFail");
            }

            if (displayStyle == DisplayStyle.Compact)
            {
                AnimateToCompactStyle();
            }
        }

        private void AnimateToCompactStyle()
        {
            // Targeting the game object lets OnDestroy's DOTween.Kill stop this sequence.
            var seq = DOTween.Sequence().SetTarget(gameObject);
            if (skillNameText != null)
                seq.Join(skillNameText.DOFade(0f, CompactAnimDuration));
            if (backgroundImage != null)
                seq.Join(backgroundImage.DOFade(0f, CompactAnimDuration));
            if (rootRect != null)
                seq.Join(rootRect.DOSizeDelta(new Vector2(CompactWidth, rootRect.sizeDelta.y), CompactAnimDuration)
                    .SetEase(Ease.OutCubic));
        }

        private IEnumerator PlayResultBeat(SkillCheckResult result)
        {
            SoundEffectDungeon resultSound = SoundEffectDungeon.None;
            // PassFail always plays a sting; RawRoll plays one only on a crit, otherwise it stays
            // silent.
            if (resultMode == ResultMode.PassFail)
            {
                resultSound = result.Success ? SoundEffectDungeon.UI_SkillCheck_Success : SoundEffectDungeon.UI_SkillCheck_Failure;
            }
            else if (IsCritSuccess(result))
            {
                resultSound = SoundEffectDungeon.UI_SkillCheck_Success;
            }
            else if (IsCritFail(result))
            {
                resultSound = SoundEffectDungeon.UI_SkillCheck_Failure;
            }

            if (resultSound != SoundEffectDungeon.None)
            {
                // Played at FadeInScaleStart (0.9) as its second argument.
                SoundEffectManager.Instance?.PlaySound(resultSound.ToSoundEffectKey(), FadeInScaleStart, 1f);
            }

            // With no icon to animate, still yield one frame so callers always see the beat take
            // at least a frame.
            if (resultImage == null || !resultImage.gameObject.activeSelf)
            {
                yield return null;
                yield break;
            }

            yield return resultImage.transform
                .DOScale(Vector3.one, ResultPopDuration)
                .SetEase(ResultPopEase)
                .WaitForCompletion();
        }

        private IEnumerator FadeIn()
        {
            // Without a canvas group, the fade-in returns immediately, with no sound, scale reset
            // or delay.
            if (canvasGroup == null) yield break;
            canvasGroup.alpha = 0f;
            if (rootRect != null)
            {
                // Starts at 90% of the base scale and overshoots back to it with OutBack.
                rootRect.localScale = baseScale * FadeInScaleStart;
                // Restore the full width in case an earlier Compact shrink narrowed the panel.
                rootRect.sizeDelta = new Vector2(baseWidth, rootRect.sizeDelta.y);
            }

            // Same moment as the alpha + scale punch-in starts.
            SoundEffectManager.Instance?.PlaySound(
                SoundEffectDungeon.UI_SkillCheck_Start.ToSoundEffectKey(),
                0.85f, 1f);

            var seq = DOTween.Sequence().SetTarget(gameObject);
            seq.Append(canvasGroup.DOFade(1f, FadeInDuration));
            if (rootRect != null)
                seq.Join(rootRect.DOScale(baseScale, FadeInDuration).SetEase(Ease.OutBack));
            yield return seq.WaitForCompletion();
        }

        private IEnumerator FadeOut()
        {
            if (canvasGroup == null) yield break;
            yield return canvasGroup.DOFade(0f, FadeOutDuration).WaitForCompletion();
        }

        private void OnDisable()
        {
            // Auto-destruct safety: spawner's Play coroutine stops if banner is destroyed
            // earlier. Completion is covered by FireCompletion() in OnDestroy.
            if (!Application.isPlaying) return;
            // Disabling always destroys the banner, which stops its coroutine;
            // Application.isPlaying skips this during editor teardown.
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Kill without completing: completing here would run the sequence callbacks on a
            // banner that is already being torn down. FireCompletion then guarantees onComplete
            // runs exactly once, even if the coroutine never reached its own call.
            DOTween.Kill(gameObject, complete: false);
            FireCompletion();
        }
    }
}
