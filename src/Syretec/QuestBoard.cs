/*
 * Slides a quest board container between an off-screen hidden spot and its laid-out position, and
 * fills up to three flyer slots with quest data. Awake takes the container's starting position as
 * the target, derives the overshoot and hidden positions from it, and parks the board hidden.
 * Canvas mode moves a RectTransform's anchoredPosition, and world mode moves a plain Transform's
 * local position. SetupQuests should run before Show, because Show picks the visible slots from
 * the count SetupQuests stored. Show and Hide each run a coroutine chain built on MoveToPosition,
 * and SelectQuest leaves only the chosen slot visible.
 */
using System.Collections;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Main manager for the quest board UI.
    /// Handles showing/hiding the quest board and selecting between quest options.
    /// </summary>
    public class QuestBoard : MonoBehaviour
    {
        [Header("Quest Board UI References")]
        [SerializeField]
        public GameObject questBoardContainer;
        
        [SerializeField]
        public QuestBoardOptionFlyer questOption1;
        [SerializeField]
        public QuestBoardOptionFlyer questOption2;
        [SerializeField]
        public QuestBoardOptionFlyer questOption3;
        
        [Header("Animation Settings")]
        private float animationDuration = 0.8f;
        /// <summary>
        /// Canvas mode subtracts this from the target Y, so -50 places the overshoot 50 pixels
        /// above the target; world mode divides it by 100 and adds it, giving -0.5 on local Y.
        /// </summary>
        private float overshootDistance = -50f; // pixels (canvas mode) or 0.5 units (world mode)

        [Tooltip("World-mode only: how far the board is offset from its target when hidden, in local Unity units. The sign convention follows the scene's upright-launch orientation where negative values slide the board down off the bottom of the screen (which is +local Y after the parent's rotation). Tune upward in magnitude until the whole board clears the viewport.")]
        private float worldHiddenOffset = -20f;
        
        /// <summary>
        /// Holds the option count from the last SetupQuests call, including any options past the
        /// third. It stays 0 until SetupQuests runs, so a Show before that hides every slot.
        /// </summary>
        private int displayedQuestCount = 0;
        
        public static QuestBoard Instance { get; private set; }
        
        void Awake()
        {
            // Only one board is kept: a later instance destroys its own GameObject and returns
            // before touching Instance or any positions.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[QuestBoard] Multiple instances found. Destroying duplicate instance.", this);
                Destroy(gameObject);
                return;
            }
            Instance = this;
            
            // Without a container the position fields stay unset. Show, Hide and
            // SetContainerActive each return early on a null container, so nothing reads those
            // fields.
            if (questBoardContainer == null)
            {
                return;
            }
            
            // The presence of a RectTransform alone selects canvas mode. containerTransform stays
            // null in that mode, which is why the position helpers branch on the mode first.
            containerRect = questBoardContainer.GetComponent<RectTransform>();
            isCanvasMode = (containerRect != null);
            
            if (!isCanvasMode)
            {
                containerTransform = questBoardContainer.transform;
            }
            
            // Positions are captured from wherever the container sits at Awake, so the scene
            // layout defines the target. The board is then moved off-screen so the first Show
            // slides in from hidden.
            CalculateAnimationPositions();
            SetContainerPosition(hiddenPosition);
        }
        
        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
        
        private RectTransform containerRect;
        private Transform containerTransform;
        private bool isCanvasMode;
        private Vector3 targetPosition;
        private Vector3 overshootPosition;
        private Vector3 hiddenPosition;
        
        private void CalculateAnimationPositions()
        {
            if (isCanvasMode)
            {
                Vector2 baseAnchoredPos = containerRect.anchoredPosition;
                targetPosition = new Vector3(baseAnchoredPos.x, baseAnchoredPos.y, 0f);
                overshootPosition = new Vector3(baseAnchoredPos.x, baseAnchoredPos.y - overshootDistance, 0f);
                
                Canvas parentCanvas = containerRect.GetComponentInParent<Canvas>();
                // This is the fallback used when no parent Canvas RectTransform is found; with it
                // the hidden Y becomes 1080 + 200 = 1280, whatever the target's own Y.
                float canvasHeight = 1080f;
                if (parentCanvas != null)
                {
                    RectTransform canvasRect = parentCanvas.GetComponent<RectTransform>();
                    if (canvasRect != null)
                    {
                        canvasHeight = canvasRect.rect.height;
                    }
                }
                
                float hiddenOffset = 200f;
                hiddenPosition = new Vector3(baseAnchoredPos.x, canvasHeight + hiddenOffset, 0f);
            }
            else
            {
                Vector3 baseLocalPos = containerTransform.localPosition;
                targetPosition = baseLocalPos;
                float overshootYOffset = overshootDistance / 100f;
                overshootPosition = baseLocalPos + new Vector3(0f, overshootYOffset, 0f);
                // With the default -20, the hidden spot lies 20 local units below the target on
                // local Y.
                hiddenPosition = baseLocalPos + new Vector3(0f, worldHiddenOffset, 0f);
            }
        }
        
        private void SetContainerPosition(Vector3 pos)
        {
            if (isCanvasMode)
            {
                containerRect.anchoredPosition = new Vector2(pos.x, pos.y);
            }
            else if (containerTransform != null)
            {
                containerTransform.localPosition = pos;
            }
        }
        
        private Vector3 GetContainerPosition()
        {
            if (isCanvasMode)
            {
                Vector2 anchoredPos = containerRect.anchoredPosition;
                return new Vector3(anchoredPos.x, anchoredPos.y, 0f);
            }
            else if (containerTransform != null)
            {
                return containerTransform.localPosition;
            }
            return Vector3.zero;
        }
        
        /// <summary>
        /// Set the container active state (used when restocking to hide container)
        /// </summary>
        public void SetContainerActive(bool active)
        {
            if (questBoardContainer == null) return;
            questBoardContainer.SetActive(active);
        }

        public void SetupQuests(System.Collections.Generic.List<QuestData> options)
        {
            if (options == null) return;
            
            displayedQuestCount = options.Count;
            
            Debug.Log($"[QuestBoard] SetupQuests called with {displayedQuestCount} options");
            
            // Show quests without animation (for instant display when board is already shown)
            if (options.Count >= 1 && questOption1 != null)
            {
                Debug.Log($"[QuestBoard] SetupQuests loading quest 1: {options[0].Title}");
                Debug.Log($"[QuestBoard] GameObject: {gameObject.name}");
                questOption1.LoadFromQuestData(options[0]);
            }
            
            if (options.Count >= 2 && questOption2 != null)
            {
                questOption2.LoadFromQuestData(options[1]);
            }
            
            if (options.Count >= 3 && questOption3 != null)
            {
                questOption3.LoadFromQuestData(options[2]);
            }
            
            // Ensure unused slots are hidden
            if (options.Count < 1 && questOption1 != null)
            {
                questOption1.SetElementVisibility(false, false);
            }
            if (options.Count < 2 && questOption2 != null)
            {
                questOption2.SetElementVisibility(false, false);
            }
            if (options.Count < 3 && questOption3 != null)
            {
                questOption3.SetElementVisibility(false, false);
            }
        }
        
        /// <summary>
        /// Animate quest board showing with overshoot
        /// </summary>
        public void Show()
        {
            // Slot visibility is reset from displayedQuestCount, so slots hidden by an earlier
            // SelectQuest reappear when the board is shown again.
            if (questBoardContainer == null) return;
            
            questBoardContainer.SetActive(true);
            questOption1?.SetElementVisibility(displayedQuestCount >= 1, false);
            questOption2?.SetElementVisibility(displayedQuestCount >= 2, false);
            questOption3?.SetElementVisibility(displayedQuestCount >= 3, false);
            
            // Show and Hide each stop a running slide before starting their own, which then moves
            // the container from wherever it currently is.
            StopAllCoroutines();
            StartCoroutine(ShowAnimation());
        }
        
        /// <summary>
        /// Animate quest board hiding
        /// </summary>
        public void Hide()
        {
            if (questBoardContainer == null) return;
            
            // Stopping first also cancels a pending ShowAnimation, so jitter is not switched on
            // for a board that is already sliding away.
            StopAllCoroutines();
            StartCoroutine(HideAnimation());
        }
        
        private IEnumerator ShowAnimation()
        {
            SoundEffectManager.Instance?.PlaySound(Syretec.SoundEffectCommon.UI_Slide_Quick_1.ToSoundEffectKey());
            // With animationDuration at 0.8, the slide to the overshoot spot takes 0.48 s and the
            // settle back to the target takes 0.32 s. Each step waits for its nested
            // MoveToPosition to finish.
            yield return StartCoroutine(MoveToPosition(overshootPosition, animationDuration * 0.6f));
            yield return StartCoroutine(MoveToPosition(targetPosition, animationDuration * 0.4f));
            
            // Enable jitter after board settles (only for canvas mode)
            if (isCanvasMode)
            {
                // Jitter is enabled only in canvas mode and only once the board has reached its
                // target.
                var jitter = questBoardContainer.GetComponent<UIJitter>();
                jitter?.EnableJitter(true, true);
            }
        }
        
        /// <summary>
        /// Only the slot whose index matches gets true for both arguments, and the others get false
        /// for both. An index outside 0 to 2 therefore hides all three slots.
        /// </summary>
        public void SelectQuest(int index)
        {
            questOption1?.SetElementVisibility(index == 0, index == 0);
            questOption2?.SetElementVisibility(index == 1, index == 1);
            questOption3?.SetElementVisibility(index == 2, index == 2);
            
            // Play UI tap sound for quest selection
            SoundEffectManager.Instance?.PlaySound(Syretec.SoundEffectCommon.UI_Echo_Tap_1.ToSoundEffectKey());
           
            // Play selection pick sound
            SoundEffectManager.Instance?.PlaySound(Syretec.SoundEffectCommon.Object_Launcher_Dart_Land_1.ToSoundEffectKey());
        }
        
        private IEnumerator HideAnimation()
        {
            SoundEffectManager.Instance?.PlaySound(Syretec.SoundEffectCommon.UI_Slide_Quick_2.ToSoundEffectKey(), 1f, 1f);
            // The container is deactivated and its slots hidden only after the full 0.8 s slide.
            // If Show stops this coroutine first, the board stays active.
            yield return StartCoroutine(MoveToPosition(hiddenPosition, animationDuration));
            questBoardContainer.SetActive(false);
            questOption1?.SetElementVisibility(false, false);
            questOption2?.SetElementVisibility(false, false);
            questOption3?.SetElementVisibility(false, false);
        }
        
        private IEnumerator MoveToPosition(Vector3 targetPos, float duration)
        {
            if (questBoardContainer == null) yield break;
            
            Vector3 startPosition = GetContainerPosition();
            float elapsed = 0f;
            
            // Eases with SmoothStep from the position read at the start, so a slide that
            // interrupts another continues from mid-flight rather than jumping. Because it uses
            // Time.deltaTime, a time scale of zero holds the board in place.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
                SetContainerPosition(Vector3.Lerp(startPosition, targetPos, t));
                yield return null;
            }
            
            // This snap matters when duration is zero or less and the loop never runs. Otherwise
            // the last loop pass already lands on the target, because SmoothStep clamps to 1.
            SetContainerPosition(targetPos);
        }
    }
}
