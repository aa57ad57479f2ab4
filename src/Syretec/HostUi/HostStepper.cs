using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// The Host-UI setting stepper: one press control with a left and a right arrow around the value label, stepping a row's
    /// values.  Step feedback comes from HostUiKit.Motion: the value label punches and the pressed side's arrow nudges.
    /// Moving along the axis steps, Submit steps Right, and a click steps Left on the left arrow and Right anywhere else.
    /// </summary>
    public sealed class HostStepper : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [System.Serializable]
        public sealed class StepEvent : UnityEngine.Events.UnityEvent<int> { }

        [Tooltip("-1 for Left, +1 for Right (also a click on the plaque or Submit: +1).")]
        [SerializeField] private StepEvent onStep = new StepEvent();

        public StepEvent OnStep => onStep;

        [SerializeField] private HostUiKit kit;
        [SerializeField] private TMP_Text value;
        [SerializeField] private RectTransform leftArrow;
        [SerializeField] private RectTransform rightArrow;

        private Tween punch;
        private Tween nudge;

        /// <summary>The focused column's scale on the value.</summary>
        public const float FocusedValueScale = 1.04f;

        private HostFocusTarget focus;
        private RectTransform control;
        private Vector2 controlRest;
        private float shifted;

        /// <summary>The centred label (the setting's current value).</summary>
        public string Value => value != null ? value.text : string.Empty;

        public void SetValue(string text)
        {
            if (value != null) value.text = text;
        }

        // Moves along the axis step; any other direction is left to the Selectable (and then to the row's Navigation).
        public override void OnMove(AxisEventData eventData)
        {
            if (eventData.moveDir == MoveDirection.Left || eventData.moveDir == MoveDirection.Right)
            {
                // A non-interactable stepper still consumes horizontal moves, so focus never
                // leaves the row sideways while it is disabled.
                if (IsActive() && IsInteractable()) Step(eventData.moveDir == MoveDirection.Right ? 1 : -1);
                eventData.Use();
                return;
            }
            base.OnMove(eventData);
        }

        // A left-button press on the left arrow steps -1, anywhere else steps 1; middle and right presses do nothing.
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsInteractable()) return;
            var hit = eventData.pointerCurrentRaycast.gameObject;
            // IsChildOf also matches the arrow itself, so a hit on the arrow or on any graphic
            // inside it counts as the left side.
            bool onLeft = hit != null && leftArrow != null && hit.transform.IsChildOf(leftArrow);
            Step(onLeft ? -1 : 1);
        }

        public void OnSubmit(BaseEventData eventData)
        {
            // Submit has no direction of its own, so it always steps forward, the same as a click
            // on the plaque.
            if (IsActive() && IsInteractable()) Step(1);
        }

        /// <summary>The shared verb: fire the step event, then the feedback.</summary>
        public void Step(int direction)
        {
            // Listeners run before the feedback, so a handler that calls SetValue has already
            // changed the label when the punch starts.
            onStep.Invoke(direction);
            Feedback(direction);
        }

        // The value label punches and the arrow on the pressed side nudges toward the step.
        private void Feedback(int direction)
        {
            if (!HostUiMotion.Enabled) return;
            var motion = kit != null ? kit.Motion : HostMotionTimings.Default;
            if (value != null)
            {
                // Killing with complete restores the previous punch's end scale first, so rapid
                // steps read the resting scale and not a mid-punch value.
                punch?.Kill(true);
                var t = value.transform;
                // The rest scale is read from the label, so a focused label at 1.04 punches from
                // 0.884 back to 1.04.
                float rest = t.localScale.x;
                t.localScale = Vector3.one * (0.85f * rest);
                punch = t.DOScale(rest, motion.valuePunch).SetEase(Ease.OutBack).SetUpdate(true);
            }
            var arrow = direction < 0 ? leftArrow : rightArrow;
            if (arrow != null)
            {
                nudge?.Kill(true);
                // The nudge is a 5-unit punch toward the step's side with one vibration and no
                // elasticity, lasting 70% of the value punch.
                nudge = arrow.DOPunchAnchorPos(new Vector2(5f * Mathf.Sign(direction), 0f), motion.valuePunch * 0.7f, 1, 0f)
                    .SetUpdate(true);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The plate is taken to be the right arrow's parent; without a right arrow the focus
            // slide and plate reset are skipped.
            control = rightArrow != null ? rightArrow.parent as RectTransform : null;     // the shared plate
            if (control != null) controlRest = control.anchoredPosition;
            shifted = 0f;
        }

        protected override void OnDisable()
        {
            punch?.Kill(true);
            nudge?.Kill(true);
            // The plate and label go back to rest so a stepper disabled mid-slide or mid-punch
            // shows unshifted when enabled again.
            if (control != null) control.anchoredPosition = controlRest;
            if (value != null) value.transform.localScale = Vector3.one;
            shifted = 0f;
            base.OnDisable();
        }

        // The focus split: while the focus cursor frames this stepper both arrows are inked, the plate slides left by the
        // right arrow's reach and the value swells to FocusedValueScale.  The slide runs at plateMove on an OutCubic curve.
        private void LateUpdate()
        {
            if (control == null || rightArrow == null) return;
            if (focus == null) focus = GetComponent<HostFocusTarget>();
            var cursor = HostFocusCursor.OwnerOf(transform);
            bool open = cursor != null && cursor.Frames(focus) && rightArrow.gameObject.activeSelf;
            SetInk(leftArrow, open);
            SetInk(rightArrow, open);
            float goal = open ? 1f : 0f;
            var motion = kit != null ? kit.Motion : HostMotionTimings.Default;
            // shifted runs linearly from 0 to 1 over plateMove seconds of unscaled time, clamped
            // to at least 0.01 s so a zero timing cannot divide by zero.
            shifted = HostUiMotion.Enabled
                ? Mathf.MoveTowards(shifted, goal, Time.unscaledDeltaTime / Mathf.Max(0.01f, motion.plateMove))
                : goal;
            float eased = DOVirtual.EasedValue(0f, 1f, shifted, Ease.OutCubic);
            // The slide distance is the right arrow's right edge: an arrow at x 60 and 40 wide
            // moves the plate 100 units left when fully open.
            float gap = rightArrow.anchoredPosition.x + rightArrow.rect.width;
            control.anchoredPosition = controlRest - new Vector2(gap * eased, 0f);
            // The focus scale waits while a punch is running, so the two never fight over the
            // label's scale.
            if (value != null && (punch == null || !punch.IsActive()))      // the step's value punch owns the transform meanwhile
            {
                float scale = Mathf.Lerp(1f, FocusedValueScale, eased);
                value.transform.localScale = new Vector3(scale, scale, 1f);
            }
        }

        // Sets the arrow's canvas-renderer alpha, only when it changes.
        private static void SetInk(RectTransform arrow, bool shown)
        {
            var graphic = arrow != null ? arrow.GetComponent<Graphic>() : null;
            if (graphic == null) return;
            // Writing only on change avoids dirtying the canvas renderer every frame.
            if (!Mathf.Approximately(graphic.canvasRenderer.GetAlpha(), shown ? 1f : 0f))
                graphic.canvasRenderer.SetAlpha(shown ? 1f : 0f);
        }
    }
}
