/*
 * A pooled portrait in the execution-order strip. Its own RectTransform acts as a layout target,
 * while visualsContainer is a separate rect that chases that target every frame with SmoothDamp.
 * LoadDataAndActivate sets the sprite, speed text and tint, plays a rise-and-fade-in tween, and
 * raises a flag so the next LateUpdate snaps the visuals onto the target. SetVisualState colours
 * the outline by team and state. OnReturnToPool plays a scale-and-fade-out tween; its callback
 * resets the portrait, hides it and puts it back in the pool list.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.ProceduralImage;

namespace Syretec
{
    public class ExecutionOrderPortrait : MonoBehaviour
    {
        [Header("Data")]
        public string actorId;
        /// <summary>
        /// Only read to choose player versus enemy outline colours; it is reset to Players on
        /// clear.
        /// </summary>
        private Syretec.Team team;

        [Header("Visuals")]
        [SerializeField] CanvasGroup canvasGroup;
        [SerializeField] Image characterImage;
        [SerializeField] ProceduralImage outlineProceduralImage;
        [SerializeField] TextMeshProUGUI actionSpeedText;
        [SerializeField] RectTransform tweeningTarget;
        /// <summary>
        /// The tween is kept so the next call can kill it before starting a new sequence, so no two
        /// appear tweens run on one portrait.
        /// </summary>
        Tween appearTween;
        Tween disappearTween;

        [Header("Position Damping")]
        public RectTransform visualsContainer;
        RectTransform rectTransform;
        /// <summary>
        /// SmoothDamp's velocity is carried between frames; a teleport zeroes it so no leftover
        /// motion follows a snap.
        /// </summary>
        Vector3 velocity = Vector3.zero;
        /// <summary>
        /// Public static, so changing either value retunes every portrait at once.
        /// </summary>
        public static float SMOOTH_TIME = 0.1f;
        public static float SNAP_THRESHOLD = 0.01f;
        /// <summary>
        /// Set by LoadDataAndActivate and used up once in LateUpdate, which defers the snap to
        /// later in the same frame.
        /// </summary>
        bool teleportOnLateUpdateFlag;

        void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        void Update()
        {
            // Runs every frame while active; it does nothing when visualsContainer is unassigned.
            UpdateVisualsPosition();
        }

        void LateUpdate()
        {
            if (teleportOnLateUpdateFlag)
            {
                // Cleared before snapping, so each activation snaps once and later frames fall
                // back to smoothing.
                teleportOnLateUpdateFlag = false;
                TeleportVisualsToTarget();
            }
        }

        public void LoadDataAndActivate(Syretec.ExecutionOrderEntry entry, Sprite overrideCharacterImageSprite = null)
        {
            actorId = entry.ActorId;
            team = entry.Team;

            ApplyCharacterImage(entry, overrideCharacterImageSprite);

            UpdateActionSpeedText(entry);
            if (tweeningTarget != null)
            {
                // The tweened child starts 100 units below and fully transparent. The sequence
                // slides it up over 0.5s while the fade runs over the first 0.3s.
                float height = -100f;
                tweeningTarget.anchoredPosition = new Vector2(0, height);
                canvasGroup.alpha = 0f;

                appearTween?.Kill();
                appearTween = DOTween.Sequence()
                    .Append(tweeningTarget.DOAnchorPos(new Vector2(0, 0), 0.5f)
                        .SetEase(Ease.OutCubic))
                    .Join(canvasGroup.DOFade(1f, 0.3f));
            }
            // Without this snap, a reused portrait's visuals would glide over from wherever they
            // sat when pooled.
            teleportOnLateUpdateFlag = true;
        }

        public void RefreshCharacterImage(
            Syretec.ExecutionOrderEntry entry,
            Sprite overrideCharacterImageSprite = null
        )
        {
            ApplyCharacterImage(entry, overrideCharacterImageSprite);
        }

        void ApplyCharacterImage(
            Syretec.ExecutionOrderEntry entry,
            Sprite overrideCharacterImageSprite
        )
        {
            if (characterImage == null)
                return;

            // Fallback chain: the caller's override sprite, then the library sprite for the
            // character, then the sprite for CharacterId.None.
            var sprite = overrideCharacterImageSprite != null
                ? overrideCharacterImageSprite
                : PortraitSpriteLibrary.Get(entry.Character);

            if (sprite == null)
                sprite = PortraitSpriteLibrary.Get(Syretec.CharacterId.None);

            characterImage.sprite = sprite;
        }

        void UpdateActionSpeedText(Syretec.ExecutionOrderEntry entry)
        {
            if (actionSpeedText == null)
                return;

            int speed = entry.Speed;
            actionSpeedText.text = speed.ToString();

            // Without the settings asset, the number is still written but its colour stays as it
            // was.
            if (CombatVisualAdjustablesSO.Instance == null)
                return;

            switch (entry.Tone)
            {
                case Syretec.SpeedTone.Slower:
                    actionSpeedText.color = CombatVisualAdjustablesSO.Instance.speedSlowerThanBaseSpeedColor;
                    break;
                case Syretec.SpeedTone.Faster:
                    actionSpeedText.color = CombatVisualAdjustablesSO.Instance.speedFasterThanBaseSpeedColor;
                    break;
                // Default and any unlisted tone use the equal-to-base colour.
                default:
                    actionSpeedText.color = CombatVisualAdjustablesSO.Instance.speedEqualToBaseSpeedColor;
                    break;
            }
        }

        public void ClearDataAndReset()
        {
            actorId = null;
            team = Syretec.Team.Players;
            // Undoes the 1.5 scale left by the return-to-pool tween, so a reused portrait starts
            // at normal size.
            tweeningTarget.localScale = Vector3.one;
            canvasGroup.alpha = 0f;

            if (actionSpeedText != null)
            {
                // A single space is written rather than an empty string.
                actionSpeedText.text = " ";
            }
        }

        public enum VisualState
        {
            Inactive,
            Active
        }

        public void SetVisualState(VisualState status)
        {
            // Without the settings asset, the outline keeps its current colour.
            if (CombatVisualAdjustablesSO.Instance == null)
                return;

            switch (status)
            {
                case VisualState.Inactive:
                    // Any team other than Players gets the enemy colours.
                    outlineProceduralImage.color = team == Syretec.Team.Players
                        ? CombatVisualAdjustablesSO.Instance.playerOutlineColorInactive
                        : CombatVisualAdjustablesSO.Instance.enemyOutlineColorInactive;
                    break;
                case VisualState.Active:
                    outlineProceduralImage.color = team == Syretec.Team.Players
                        ? CombatVisualAdjustablesSO.Instance.playerOutlineColorActive
                        : CombatVisualAdjustablesSO.Instance.enemyOutlineColorActive;
                    break;
            }
        }

        void UpdateVisualsPosition()
        {
            if (visualsContainer == null)
                return;

            // anchoredPosition is a Vector2, widened to Vector3 with z = 0 so the Vector3
            // SmoothDamp overload applies.
            Vector3 currentPos = visualsContainer.anchoredPosition;
            Vector3 targetPos = rectTransform.anchoredPosition;

            currentPos = Vector3.SmoothDamp(currentPos, targetPos, ref velocity, SMOOTH_TIME);

            // SmoothDamp only approaches the target, so within SNAP_THRESHOLD the position is set
            // exactly to end the motion.
            if (Vector3.Distance(currentPos, targetPos) < SNAP_THRESHOLD)
                currentPos = targetPos;

            visualsContainer.anchoredPosition = currentPos;
        }

        /// <summary>
        /// Instantly snaps the visuals to the target position
        /// Use when entry is first created so no tweening happens
        /// </summary>
        public void TeleportVisualsToTarget()
        {
            if (visualsContainer == null)
                return;

            visualsContainer.anchoredPosition = rectTransform.anchoredPosition;
            velocity = Vector3.zero;
        }

        public void OnReturnToPool(List<ExecutionOrderPortrait> inactivePortraitPool, RectTransform inactivePortraitPoolContainer)
        {
            // The portrait is reparented at once, while the fade plays, so it leaves the layout
            // grid immediately.
            this.transform.SetParent(inactivePortraitPoolContainer);

            disappearTween?.Kill();
            disappearTween = DOTween.Sequence()
                .Append(tweeningTarget.DOScale(1.5f, 0.3f))
                .Join(canvasGroup.DOFade(0f, 0.3f))
                .AppendCallback(() =>
                {
                    this.ClearDataAndReset();
                    // The manager moves the visuals under a shared container on activation, so
                    // they are brought back under this portrait before it is hidden.
                    this.visualsContainer.SetParent(this.transform);

                    gameObject.SetActive(false);

                    // The check stops the same portrait from entering the pool list twice.
                    if (!inactivePortraitPool.Contains(this))
                    {
                        inactivePortraitPool.Add(this);
                    }
                });
        }
    }
}
