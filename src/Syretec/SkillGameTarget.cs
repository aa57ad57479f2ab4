/*
 * Positions, sizes and sways a dart target, and reports which of its colliders a hit struck.
 * SetDifficultyScale shrinks the target as the DC rises. A slide-in then picks a random spot that
 * keeps the scaled target inside the visible area around the position captured in Awake. Slide-in
 * and slide-out share one tween field, so starting either kills the other. From Start onward, a
 * separate chain of tweens keeps jittering the sway container.
 */
using DG.Tweening;
using UnityEngine;

namespace Syretec
{
    public class SkillGameTarget : MonoBehaviour
    {
        public enum DartHitZone
        {
            None,
            Backboard,
            ScoringTarget,
            Bullseye
        }

        [SerializeField] private GameObject visualsContainer;
        public Transform swayingMovementContainer;
        /// <summary>
        /// Random targets are offsets from this Awake-time position rather than the current one, so
        /// repeated slide-ins do not drift.
        /// </summary>
        private Vector3 basePosition;

        private const float OffscreenAboveOffsetY = 20f;

        [SerializeField] private Collider nonScoringBackboardCollider;
        [SerializeField] private Collider scoringTargetZoneCollider;
        [SerializeField] private Collider bullseyeBonusZoneCollider;

        /// <summary>
        /// Holds only the slide tweens; the sway tweens live on the sway container and are not
        /// affected when this is killed.
        /// </summary>
        private Tween slidePositionTween;

        // ---------------------------------------------------------------
        // Difficulty scaling - piecewise-linear DC anchors
        // ---------------------------------------------------------------
        private static readonly (int dc, float scale)[] DifficultyScaleAnchors =
        {
            (5, 0.80f),
            (8, 0.72f),
            (10, 0.67f),
            (12, 0.61f),
            (15, 0.53f),
            (18, 0.45f),
            (20, 0.40f),
        };

        /// <summary>
        /// This is the target radius at scale 1. Multiplied by the current scale, it is subtracted
        /// from the visible half-extents below, so the whole target stays on screen.
        /// </summary>
        private const float BaseRadius = 5.5f;
        private const float VisibleHalfWidth = 10f;
        private const float VisibleHalfHeight = 4.4f;

        private void Awake()
        {
            basePosition = transform.localPosition;
        }

        private void Start()
        {
            StartSwayingMotion();
        }

        private Vector3 ComputeRandomizedLocalPosition()
        {
            // Reads only x because SetDifficultyScale always applies a uniform scale.
            var currentScale = transform.localScale.x;
            var scaledRadius = BaseRadius * currentScale;

            // For example, at DC 10 the scale is 0.67 and the radius is about 3.69, so X may shift
            // ±6.31 and Y ±0.71. A target larger than the area clamps to 0 and stays at the base
            // position.
            var maxOffsetX = Mathf.Max(0f, VisibleHalfWidth - scaledRadius);
            var maxOffsetY = Mathf.Max(0f, VisibleHalfHeight - scaledRadius);

            var randomX = Random.Range(-maxOffsetX, maxOffsetX);
            var randomY = Random.Range(-maxOffsetY, maxOffsetY);

            var randomizedPosition = new Vector3(
                basePosition.x + randomX,
                basePosition.y + randomY,
                basePosition.z
            );

            return randomizedPosition;
        }

        public void SlideInFromAboveToRandomizedPosition(bool playSound = true)
        {
            var targetLocal = ComputeRandomizedLocalPosition();
            var startLocal = targetLocal + new Vector3(0f, OffscreenAboveOffsetY, 0f);

            // Jumps offscreen immediately, so the target is hidden during the 1.1 s delay before
            // it moves.
            transform.localPosition = startLocal;

            slidePositionTween?.Kill();
            SetVisualsEnabled(true);

            slidePositionTween = transform
                .DOLocalMove(targetLocal, 0.75f)
                .SetDelay(1.1f)
                .SetEase(Ease.OutBack);

            if (playSound)
            {
                // OnStart fires after the delay, so the sound matches the movement rather than the
                // call.
                slidePositionTween.OnStart(() =>
                {
                    SoundEffectManager
                        .Instance?.PlaySound(SoundEffectCommon.UI_Slide_Ratchety_In.ToSoundEffectKey());
                });
            }

            Debug.Log(
                $"[SkillGameTarget] Sliding in from above to randomized position: ({targetLocal.x:F1}, {targetLocal.y:F1})"
            );
        }

        public Tween SlideOffscreenAbove(bool playSound = true)
        {
            if (playSound)
            {
                SoundEffectManager
                    .Instance?.PlaySound(SoundEffectCommon.UI_Slide_Ratchety_Out.ToSoundEffectKey());
            }

            slidePositionTween?.Kill();
            // Rises 20 units from wherever the target is now, which may be partway through a
            // slide-in. The tween is returned so callers can wait on it.
            var removalTargetLocal = transform.localPosition + new Vector3(0f, OffscreenAboveOffsetY, 0f);
            slidePositionTween = transform.DOLocalMove(removalTargetLocal, 0.5f)
                .SetEase(Ease.InBack);

            return slidePositionTween;
        }

        public void SetDifficultyScale(int difficultyClass)
        {
            var scale = EvaluateScaleForDC(difficultyClass);
            transform.localScale = Vector3.one * scale;

            Debug.Log($"[SkillGameTarget] DC {difficultyClass} -> scale {scale:F2}");
        }

        public void SetVisualsEnabled(bool enabled)
        {
            visualsContainer.SetActive(enabled);
        }

        public DartHitZone ClassifyHit(Collider collider)
        {
            if (collider == bullseyeBonusZoneCollider)
                return DartHitZone.Bullseye;

            if (collider == scoringTargetZoneCollider)
                return DartHitZone.ScoringTarget;

            if (collider == nonScoringBackboardCollider)
                return DartHitZone.Backboard;

            return DartHitZone.None;
        }

        private float EvaluateScaleForDC(int dc)
        {
            var anchors = DifficultyScaleAnchors;

            // DCs at or below 5 clamp to 0.80, and DCs at or above 20 clamp to 0.40.
            if (dc <= anchors[0].dc)
                return anchors[0].scale;

            if (dc >= anchors[^1].dc)
                return anchors[^1].scale;

            for (var i = 0; i < anchors.Length - 1; i++)
            {
                if (dc >= anchors[i].dc && dc <= anchors[i + 1].dc)
                {
                    // For example, DC 11 falls between (10, 0.67) and (12, 0.61), giving t = 0.5
                    // and a scale of 0.64. DC 16 gives t = 1/3 and a scale of about 0.503.
                    var t = (float)(dc - anchors[i].dc) / (anchors[i + 1].dc - anchors[i].dc);
                    return Mathf.Lerp(anchors[i].scale, anchors[i + 1].scale, t);
                }
            }

            // Not reached with the ascending table above, because the clamps and segments together
            // cover every integer.
            return 1f;
        }

        private void StartSwayingMotion()
        {
            if (swayingMovementContainer == null)
            {
                return;
            }

            // Killing any existing tweens first keeps two sway chains from running at once.
            swayingMovementContainer.DOKill();
            RunSwayStep();
        }

        private void StopSwayingMotion()
        {
            if (swayingMovementContainer == null)
            {
                return;
            }

            swayingMovementContainer.DOKill();
            // Zero is the centre that all sway targets are picked around.
            swayingMovementContainer.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Moves the sway container to a new random point within a small circle, then
        /// schedules the next move when the tween completes. Stops when the container
        /// is missing, the component is inactive, or the object has been destroyed.
        /// </summary>
        private void RunSwayStep()
        {
            // Once the component is disabled the chain ends, and only Start begins it, so
            // re-enabling does not resume the sway.
            if (swayingMovementContainer == null || !isActiveAndEnabled)
            {
                return;
            }

            // Each step moves to a new point within 0.22 local units of the centre.
            var randomCircle = Random.insideUnitCircle * .22f;
            var targetPosition = new Vector3(randomCircle.x, randomCircle.y, 0f);
            swayingMovementContainer.DOLocalMove(targetPosition, 1.6f)
                .SetEase(Ease.InOutSine)
                .OnComplete(() =>
                {
                    // Unity's object check is false after destruction, so a late callback does not
                    // run on a destroyed component.
                    if (this)
                    {
                        RunSwayStep();
                    }
                });
        }
    }
}
