/*
 * Shows a turn banner with a portrait, a team-coloured outline and an optional name, then flies it
 * to a landing target and hides it. The root's anchored position and scale are captured once, in
 * Awake or the first Play, and reused as the home pose for every reset. Play kills any running
 * sequence, puts the banner at home with zero scale and zero alpha, and builds a DOTween sequence.
 * The sequence waits, optionally plays a sound, pops and fades in, holds, then moves, shrinks and
 * fades out. HideImmediate ends every run: OnComplete calls it, or callers can call it directly,
 * and it resets the banner and deactivates it for reuse.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.ProceduralImage;

namespace Syretec
{
    /// <summary>Plays a quick turn banner (portrait + name) for a combatant, then flies it to its landing target and hides it.</summary>
    public class CombatCharacterTurnAnnouncement : MonoBehaviour
    {
        /// <summary>
        /// If this is left unassigned, Awake and Play fall back to this object's own RectTransform.
        /// </summary>
        [SerializeField] private RectTransform tweenRoot;
        [SerializeField] private CanvasGroup   canvasGroup;
        [SerializeField] private Image         portraitImage;
        [SerializeField] private ProceduralImage outlineProceduralImage;
        [SerializeField] private TextMeshProUGUI nameText;

        private Sequence sequence;
        private Vector2 homeAnchoredPosition;
        private Vector3 homeScale;
        private bool capturedHome;
        /// <summary>
        /// True from the start of Play until HideImmediate, so Awake does not deactivate a banner
        /// that is already being shown.
        /// </summary>
        private bool playRequested;

        /// <summary>Prefabs often ship active for inspector preview — SetActive(false) in Awake so pooling starts idle.</summary>
        private void Awake()
        {
            if (tweenRoot == null)
                tweenRoot = transform as RectTransform;
            CaptureHomeIfNeeded();

            // ✅ If a Play is already requested, don't clobber it.
            if (playRequested)
                return;

            ResetVisuals();
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            sequence?.Kill();
            sequence = null;
        }

        /// <summary>Snaps the banner visible and drives its arc/fade toward the landing target, then hides it.</summary>
        public void Play(Sprite portrait, RectTransform landTarget, string playerName, Team team)
        {
            // This is set first because SetActive(true) below runs Awake on an object that has
            // never been active; Awake sees the flag and skips its reset and deactivation.
            playRequested = true;

            if (tweenRoot == null)
                tweenRoot = transform as RectTransform;
            CaptureHomeIfNeeded();
            
            // A killed sequence does not complete, so its OnComplete hide from an earlier run
            // cannot fire in the middle of this one.
            sequence?.Kill();
            sequence = null;

            // ✅ Update portrait per combatant when opening the banner
            if (portraitImage != null)
            {
                portraitImage.sprite = portrait;
            }

            if (outlineProceduralImage != null && CombatVisualAdjustablesSO.Instance != null)
            {
                outlineProceduralImage.color = team == Team.Players
                    ? CombatVisualAdjustablesSO.Instance.playerOutlineColorActive
                    : CombatVisualAdjustablesSO.Instance.enemyOutlineColorActive;
            }

            bool hasName = !string.IsNullOrEmpty(playerName);
            bool showName = hasName && nameText != null;
            if (nameText != null)
            {
                // Rich text is turned off so tags inside a combatant name are shown as plain
                // characters.
                nameText.richText = false;
                nameText.text = showName ? playerName : string.Empty;
                nameText.gameObject.SetActive(showName);
            }

            if (tweenRoot != null)
            {
                tweenRoot.anchoredPosition = homeAnchoredPosition;
                // The banner starts at zero scale and zero alpha, so the pop below grows it from
                // nothing.
                tweenRoot.localScale = Vector3.zero;
            }

            if (canvasGroup != null)
                canvasGroup.alpha = 0f;

            gameObject.SetActive(true);

            // Moving the banner to the last sibling draws it above the other children of its
            // parent.
            transform.SetAsLastSibling();

            sequence = DOTween.Sequence();

            sequence.AppendInterval(0.2f);

            // ✅ Sound Effect Sound Play event
            if (hasName)
            {
                // The sound is queued only when a name was passed, even if there is no name text
                // to show it.
                sequence.AppendCallback(() =>
                {
                    if (SoundEffectManager.Instance == null)
                        return;
                    SoundEffectManager.Instance.PlaySound(SoundEffectCommon.Combat_Lifecycle_New_Turn_Harp_Run.ToSoundEffectKey(), 0.5f, 1f);
                });
            }
            
            if (tweenRoot != null)
            {
                // With a home scale of (1,1,1), the banner grows to (3,3,3) with an OutBack
                // overshoot, while the joined fade runs over the same 0.35s.
                sequence.Append(
                    tweenRoot.DOScale(homeScale * 3f, 0.35f)
                        .SetEase(Ease.OutBack)
                );
            }

            if (canvasGroup != null)
            {
                sequence.Join(canvasGroup.DOFade(1f, 0.35f));
            }

            sequence.AppendInterval(0.9f);
            if (showName)
            {
                sequence.AppendCallback(() =>
                {
                    if (nameText != null)
                        nameText.gameObject.SetActive(false);
                });
            }

            if (tweenRoot != null && landTarget != null)
            {
                // AnchoredPositionOf runs while the sequence is being built, so the destination is
                // the target's position at Play time, not when the move starts.
                var movingRoot = tweenRoot;
                var landingTarget = landTarget;
                sequence.Append(
                    movingRoot.DOAnchorPos(AnchoredPositionOf(landingTarget), 0.5f)
                        .SetEase(Ease.InOutCubic)
                );
                sequence.Join(
                    movingRoot.DOScale(homeScale, 0.5f)
                        .SetEase(Ease.InOutCubic)
                );
            }
            else if (tweenRoot != null)
            {
                sequence.Append(
                    tweenRoot.DOScale(homeScale, 0.5f)
                        .SetEase(Ease.InOutCubic)
                );
            }

            if (canvasGroup != null)
            {
                sequence.Join(
                    canvasGroup.DOFade(0f, 0.5f)
                        .SetEase(Ease.InSine)
                );
            }

            // The full run takes about 1.95s: 0.2s wait, 0.35s pop, 0.9s hold and 0.5s exit.
            sequence.OnComplete(HideImmediate);
        }

        /// <summary>Deactivates and resets the banner for reuse.</summary>
        public void HideImmediate()
        {
            sequence?.Kill();
            sequence = null;
            playRequested = false;
            
            ResetVisuals();
            gameObject.SetActive(false);
        }

        private void ResetVisuals()
        {
            // Without a captured home, homeScale is still the default zero vector, so the pose is
            // left alone.
            if (tweenRoot != null && capturedHome)
            {
                tweenRoot.anchoredPosition = homeAnchoredPosition;
                tweenRoot.localScale = homeScale;
            }

            if (canvasGroup != null)
                canvasGroup.alpha = 0f;

            if (nameText != null)
                nameText.gameObject.SetActive(false);
        }

        private void CaptureHomeIfNeeded()
        {
            // Home is recorded only once, so a later Play never takes a pose from partway through
            // a tween as the new home.
            if (capturedHome || tweenRoot == null)
                return;

            homeAnchoredPosition = tweenRoot.anchoredPosition;
            homeScale = tweenRoot.localScale;
            capturedHome = true;
        }

        /// <summary>Resolves a target rect to this banner's parent-local anchored position (falls back to the home position if there is no parent rect).</summary>
        private Vector2 AnchoredPositionOf(RectTransform target)
        {
            var parent = tweenRoot != null ? tweenRoot.parent as RectTransform : null;
            if (parent == null)
                return homeAnchoredPosition;

            // The target's rect centre is taken from target-local space to world space, then into
            // the parent's local space.
            var worldTargetCenter = target.TransformPoint(target.rect.center);
            return parent.InverseTransformPoint(worldTargetCenter);
        }
    }
}
