using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class UISelectionAnimator : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler, IPointerDownHandler, IPointerUpHandler, ISubmitHandler, IMoveHandler
{
    // --- Optional --------------------------------------------------------------

    [Tooltip("Optional artwork to scale instead of this control, keeping its hit area stationary.")]
    [SerializeField] private Transform scaleTarget;

    [Tooltip("Optional. More objects shown while this element is the selection (a focus glow, brighter halos): toggled with the indicator, never swayed.")]
    [SerializeField] private GameObject[] selectionExtras;

    [Header("Press (pointer only)")]
    [Tooltip("Optional. A raised button's face: pushed down by Press Depth while the pointer is held, so the face sinks onto its base. Gamepad Submit never presses (the selection scale is its feedback).")]
    [SerializeField] private RectTransform pressDepressTarget;
    private Vector2 originalPressTargetPosition;
    private bool isPressed;
    private float[] selectionExtraAlphas;
    /// <summary>
    /// Pressed extras keep this fraction of their remembered alpha.
    /// </summary>
    private const float PressedExtrasShare = 0.5f;

    [Header("Host menu focus (optional)")]
    [Tooltip("Host menus: the menu's one HostFocusCursor draws this control's focus (plate, arrow, spark). Hover then selects the control, so the mouse shows exactly the focused look; presses squash the plate and a move into a wall nudges it.")]
    [SerializeField] private HostFocusTarget hostFocusTarget;

    /// <summary>
    /// Falls back to this object's own transform when no separate artwork is assigned.
    /// </summary>
    private Transform ScaleTarget => scaleTarget != null ? scaleTarget : transform;

    // --- Scale animation --------------------------------------------------------

    [SerializeField] private bool scaleOnHover = true;
    [SerializeField] private bool scaleOnSelect = true;
    [SerializeField] private float targetScale = 1.2f;
    [SerializeField] private float scaleTweenDuration = 0.2f;
    [SerializeField] private Ease scaleEaseType = Ease.OutBack;
    [SerializeField] private float pressDepth = 6f;

    private Vector3 originalScale;
    private Tween scaleTween;
    private bool isHovered;
    private bool isSelected;

    // --- Selection indicator (the little in-scene pointer) -----------------------

    [Header("Selection Indicator Image (Joystick/Keyboard Navigation)")]
    [SerializeField] private Image selectionIndicator;
    [SerializeField] private bool applySwayTweenToSelectionIndicator = true;

    [Tooltip("Optional. When set, the indicator's X is recomputed each time it appears so it sits just left of this label's rendered text — but never right of its authored position. Fixes long labels (e.g. 'Change Pack') overlapping a statically-placed indicator.")]
    [SerializeField] private TMP_Text positionIndicatorLeftOfLabel;
    [SerializeField] private float indicatorGapFromLabel = 10f;

    private Tween selectionIndicatorSwayTween;
    private Vector2 originalSelectionIndicatorPosition;
    private bool isUINavigationActive;

    // --- Tint + pulse on the label text itself ------------------------------------

    [Header("Selection Indicator Text (Joystick/Keyboard Navigation)")]
    [SerializeField] private TextMeshProUGUI selectionIndicatorText;
    [SerializeField] private bool affectTextColorOnSelect = true;
    [SerializeField] private Color selectedTextColor = Color.white;
    private Color originalSelectedTextColor;
    [SerializeField] private bool yoyoAnimateSelectedTextColor = true;
    [SerializeField] private float selectedTextColorSwayDuration = 1f;
    private Tween selectedTextColorSwayTween;

    [SerializeField] private bool pulsateTextScaleOnSelect = false;
    [SerializeField] private float textScaleOnSelect = 1.2f;
    [SerializeField] private float textScaleDuration = 0.2f;
    private Vector3 originalSelectedTextScale;
    private Tween textScaleTween;

    // --- Life cycle --------------------------------------------------------------

    private void Awake()
    {
        // Originals are captured in Awake, before any tween has touched them; every later reset
        // returns to these values.
        originalScale = ScaleTarget.localScale;

        if (selectionIndicator != null)
        {
            originalSelectionIndicatorPosition = selectionIndicator.transform.localPosition;
        }

        if (pressDepressTarget != null)
        {
            originalPressTargetPosition = pressDepressTarget.anchoredPosition;
        }

        if (selectionIndicatorText != null)
        {
            originalSelectedTextColor = selectionIndicatorText.color;
            originalSelectedTextScale = selectionIndicatorText.transform.localScale;
        }
    }

    private void Start()
    {
        if (RewiredInputHandler.Instance != null)
        {
            // Subscribed in Start and removed in OnDestroy, so the handler lives for the whole
            // object rather than each enable.
            RewiredInputHandler.Instance.OnUINavigationActiveChanged += OnUINavigationActiveChanged;
        }
        else
        {
            GameLogger.LogWarning("UISelectionAnimator", "RewiredInputHandler.Instance not found to register OnUINavigationActiveChanged callback for UI element: " + gameObject.name);
        }
    }

    private void OnEnable()
    {
        if (scaleOnSelect && EventSystem.current != null)
        {
            // Re-reads the selection on enable, since OnSelect and OnDeselect are not received
            // while disabled.
            isSelected = EventSystem.current.currentSelectedGameObject == gameObject;
        }

        if (RewiredInputHandler.Instance != null)
        {
            // Brings navigation state up to date on enable, because change events may have fired
            // while disabled.
            OnUINavigationActiveChanged(RewiredInputHandler.Instance.IsUINavigationActive);
        }
    }

    private void OnDisable()
    {
        // Tweens are killed before the scale is reset; a live tween would otherwise overwrite the
        // reset on its next update.
        scaleTween?.Kill();
        selectedTextColorSwayTween?.Kill();
        textScaleTween?.Kill();

        ScaleTarget.localScale = originalScale;
        isHovered = false;
        if (hostFocusTarget != null) hostFocusTarget.Hovered = false;
        // With isSelected false, the calls below hide the indicator and extras and restore the
        // text colour.
        isSelected = false;
        SetPressed(false);

        UpdateIndicatorState();
        UpdateSelectedTextColor();
        if (selectionIndicatorText != null)
        {
            selectionIndicatorText.transform.localScale = originalSelectedTextScale;
        }
    }

    private void OnDestroy()
    {
        if (RewiredInputHandler.Instance != null)
        {
            RewiredInputHandler.Instance.OnUINavigationActiveChanged -= OnUINavigationActiveChanged;
        }

        scaleTween?.Kill();
        selectionIndicatorSwayTween?.Kill();
        selectedTextColorSwayTween?.Kill();
        textScaleTween?.Kill();
    }

    // --- Pointer events -----------------------------------------------------------

    // Host menus: the focus target is told about the hover, and the control is selected
    // too, but only while the cursor is visible and the control can take focus.
    public void OnPointerEnter(PointerEventData eventData)
    {
        isHovered = true;
        if (hostFocusTarget != null)
        {
            hostFocusTarget.Hovered = true;
            // Hover moves the EventSystem selection only when the cursor is visible and the
            // control is interactable, so hidden-cursor hovers or disabled controls never steal
            // focus.
            if (RewiredInputHandler.GetCursorVisibility() && IsInteractable())
            {
                GameUIManager.SetEventSystemSelectedGameObject(gameObject);
            }
        }
        UpdateScale();
        if (hostFocusTarget != null)
        {
            // Host menus: refresh the indicator for the just-hovered element.
            UpdateIndicatorState();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isHovered = false;
        if (hostFocusTarget != null) hostFocusTarget.Hovered = false;
        UpdateScale();
        // Leaving the control releases the press, because the pointer-up may arrive elsewhere.
        SetPressed(false);
        if (hostFocusTarget != null) UpdateIndicatorState();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only the left button presses; right and middle clicks are ignored on both down and up.
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        if (hostFocusTarget != null)
        {
            hostFocusTarget.Press();
        }
        SetPressed(true);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        SetPressed(false);
    }

    // The button face presses down onto its raised base while the pointer is held. A control
    // without a pressDepressTarget has no face to press; only the focus target's Held flag
    // follows the pointer there.
    private void SetPressed(bool pressed)
    {
        // Ignores repeats, so the Held flag, the face offset and the alpha change run once per
        // real transition.
        if (isPressed == pressed)
        {
            return;
        }
        isPressed = pressed;

        if (hostFocusTarget != null)
        {
            hostFocusTarget.Held = pressed;
        }

        if (pressDepressTarget == null)
        {
            return;
        }

        // The offset is computed from the remembered position rather than the current one, so it
        // never accumulates: with pressDepth 6, a y of 20 becomes 14 and then returns to 20.
        pressDepressTarget.anchoredPosition = pressed
            ? originalPressTargetPosition - new Vector2(0f, pressDepth)
            : originalPressTargetPosition;
        // Runs after isPressed changes, so a pressed control shrinks back to its original scale
        // and regrows on release.
        UpdateScale();
        SetSelectionExtrasPressed(pressed);
    }

    // The selection extras drop to half strength while pressed and return to full on release.
    // Alpha is remembered once and only tinted — never toggled, which would flicker them.
    private void SetSelectionExtrasPressed(bool pressed)
    {
        if (selectionExtras == null || selectionExtras.Length == 0)
        {
            return;
        }
        // Alphas are captured lazily on the first press, before any dimming, and reused as the
        // full-strength reference from then on.
        if (selectionExtraAlphas == null)
        {
            selectionExtraAlphas = new float[selectionExtras.Length];
            for (int i = 0; i < selectionExtras.Length; i++)
            {
                Graphic graphic = selectionExtras[i] != null ? selectionExtras[i].GetComponent<Graphic>() : null;
                // An extra without a Graphic is recorded as 1 but skipped when tinting.
                selectionExtraAlphas[i] = graphic != null ? graphic.color.a : 1f;
            }
        }
        for (int i = 0; i < selectionExtras.Length; i++)
        {
            Graphic graphic = selectionExtras[i] != null ? selectionExtras[i].GetComponent<Graphic>() : null;
            if (graphic == null)
            {
                continue;
            }
            Color color = graphic.color;
            // The alpha is always derived from the remembered value, so repeated presses never
            // compound: 0.8 becomes 0.4 while pressed and 0.8 again on release.
            color.a = pressed ? selectionExtraAlphas[i] * PressedExtrasShare : selectionExtraAlphas[i];
            graphic.color = color;
        }
    }

    // --- Host menu gamepad input ----------------------------------------------------
    // Submit presses the focus target and completes the enclosing menu's open motion, if any.
    public void OnSubmit(BaseEventData eventData)
    {
        if (hostFocusTarget == null)
        {
            return;
        }
        hostFocusTarget.Press();
        // GetComponentInParent also checks this object, so a motion on the control itself is
        // completed too.
        MenuOpenMotion motion = GetComponentInParent<MenuOpenMotion>();
        if (motion != null)
        {
            motion.Complete();
        }
    }

    // When a navigation move has nowhere to go, the focus cursor hits the wall. Moves the
    // control consumes itself (a stepper's horizontal moves, a slider's axis move) and
    // MoveDirection.None bring no wall bump.
    public void OnMove(AxisEventData eventData)
    {
        if (hostFocusTarget == null)
        {
            return;
        }
        Selectable selectable = GetComponent<Selectable>();
        // Controls without a Selectable have no navigation neighbours, so they never report a
        // wall.
        if (selectable == null || ConsumesMove(selectable, eventData.moveDir))
        {
            return;
        }
        // Only a move with no neighbour in that direction counts as hitting the wall.
        if (FindSelectable(selectable, eventData.moveDir) == null)
        {
            hostFocusTarget.HitWall(eventData.moveDir);
        }
    }

    private static bool ConsumesMove(Selectable selectable, MoveDirection direction)
    {
        // For a vertical slider, MoveDirection.None also counts as consumed, because both sides of
        // the comparison are false.
        bool horizontal = direction == MoveDirection.Left || direction == MoveDirection.Right;
        if (selectable is HostStepper)
        {
            return horizontal;
        }
        if (selectable is Slider slider)
        {
            bool sliderHorizontal = slider.direction == Slider.Direction.LeftToRight
                || slider.direction == Slider.Direction.RightToLeft;
            return sliderHorizontal == horizontal;
        }
        return false;
    }

    // Neighbour in the move direction; any other direction returns the control itself.
    private static Selectable FindSelectable(Selectable selectable, MoveDirection direction)
    {
        switch (direction)
        {
            case MoveDirection.Left:
                return selectable.FindSelectableOnLeft();
            case MoveDirection.Right:
                return selectable.FindSelectableOnRight();
            case MoveDirection.Up:
                return selectable.FindSelectableOnUp();
            case MoveDirection.Down:
                return selectable.FindSelectableOnDown();
            default:
                // Returning a non-null value for None or any other direction means OnMove never
                // reports a wall bump for it.
                return selectable;
        }
    }

    // A control without a Selectable counts as interactable.
    private bool IsInteractable()
    {
        Selectable selectable = GetComponent<Selectable>();
        return selectable == null || selectable.IsInteractable();
    }

    public void OnSelect(BaseEventData eventData)
    {
        isSelected = true;
        UpdateScale();
        UpdateIndicatorState();
        UpdateSelectedTextColor();
        UpdateTextScale();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        isSelected = false;
        UpdateScale();
        UpdateIndicatorState();
        UpdateSelectedTextColor();
        UpdateTextScale();
    }

    // --- State updates ------------------------------------------------------------

    private void UpdateScale()
    {
        if (!scaleOnSelect && !scaleOnHover)
        {
            return;
        }

        scaleTween?.Kill();

        // A held control stays pushed in: no hover grow while pressed.
        bool cursorVisible = RewiredInputHandler.GetCursorVisibility();
        // The control grows only when not held and either hovered with a visible cursor or
        // selected during navigation; with targetScale 1.2 an original scale of (1, 1, 1) tweens
        // to (1.2, 1.2, 1.2), otherwise back to the original.
        Vector3 targetScaleVector = !isPressed && ((scaleOnHover && isHovered && cursorVisible) || (scaleOnSelect && isSelected && isUINavigationActive))
            ? originalScale * targetScale
            : originalScale;

        scaleTween = ScaleTarget
            .DOScale(targetScaleVector, scaleTweenDuration)
            .SetEase(scaleEaseType)
            // Runs on unscaled time, so it also animates while the game is paused.
            .SetUpdate(true);
    }

    private void OnUINavigationActiveChanged(bool navigationActive)
    {
        isUINavigationActive = navigationActive;
        UpdateScale();
        UpdateIndicatorState();
        UpdateSelectedTextColor();
        UpdateTextScale();
    }

    private void UpdateIndicatorState()
    {
        // The indicator and extras show for the selected control while navigating, or while
        // a host menu's cursor hovers it or holds it as the forced focus.
        bool cursorFocus = hostFocusTarget != null && (isHovered || hostFocusTarget.Forced);
        // Shown only while selected; hovering alone never shows the indicator.
        bool shown = isSelected && (isUINavigationActive || cursorFocus);
        SetSelectionExtras(shown);

        if (selectionIndicator == null)
        {
            return;
        }

        // The sway is restarted only on a hidden-to-shown transition, so repeated updates while
        // shown do not stack extra moves.
        bool wasShown = selectionIndicator.gameObject.activeSelf;
        selectionIndicator.gameObject.SetActive(shown);

        if (!wasShown && shown)
        {
            selectionIndicatorSwayTween?.Kill();
            // The blendable move is relative, so the position is reset to its base first;
            // otherwise each reappearance would start from wherever the last sway stopped.
            selectionIndicator.transform.localPosition = GetIndicatorBasePosition();

            if (applySwayTweenToSelectionIndicator)
            {
                selectionIndicatorSwayTween = selectionIndicator.transform
                    .DOBlendableLocalMoveBy(new Vector3(-20f, 0f, 0f), 1f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetUpdate(true);
            }
        }
    }

    private void SetSelectionExtras(bool shown)
    {
        if (selectionExtras == null)
        {
            return;
        }
        foreach (GameObject extra in selectionExtras)
        {
            // Only objects whose active state actually differs are toggled.
            if (extra != null && extra.activeSelf != shown)
            {
                extra.SetActive(shown);
            }
        }
    }

    // Lets the owning menu show or hide the selection visuals directly; on host menus it also
    // sets the forced focus.
    public void ShowSelectionVisuals(bool shown)
    {
        if (selectionIndicator != null)
        {
            // This sets the indicator active directly, so a later UpdateIndicatorState sees it as
            // already shown and does not reposition it or start the sway.
            selectionIndicator.gameObject.SetActive(shown);
        }
        SetSelectionExtras(shown);
        if (hostFocusTarget != null)
        {
            hostFocusTarget.Forced = shown;
        }
    }

    // The indicator's authored position, moved left of the label's rendered text when that
    // text would otherwise overlap it.
    private Vector3 GetIndicatorBasePosition()
    {
        Vector3 basePosition = originalSelectionIndicatorPosition;
        if (positionIndicatorLeftOfLabel == null)
        {
            return basePosition;
        }

        // Rebuilds the mesh now so textInfo and textBounds reflect the current text even if it
        // changed this frame.
        positionIndicatorLeftOfLabel.ForceMeshUpdate();
        // Empty or not-yet-built text has no bounds to measure, so the authored position is used.
        if (positionIndicatorLeftOfLabel.textInfo == null || positionIndicatorLeftOfLabel.textInfo.characterCount == 0)
        {
            return basePosition;
        }

        Vector3 labelLeftWorld = positionIndicatorLeftOfLabel.transform.TransformPoint(
            new Vector3(positionIndicatorLeftOfLabel.textBounds.min.x, 0f, 0f));

        Transform indicatorParent = selectionIndicator.transform.parent;
        // Without a parent, local and world space coincide, so the world X is used as is.
        float labelLeftLocal = indicatorParent != null
            ? indicatorParent.InverseTransformPoint(labelLeftWorld).x
            : labelLeftWorld.x;

        // Derive the indicator's half-extent from its image and scale rather than
        // hard-coding a pixel size.
        Rect indicatorRect = selectionIndicator.rectTransform.rect;
        // Takes the larger side so a rotated or non-square indicator still clears the text; only
        // the X scale is used, and its sign is dropped in case of mirroring.
        float indicatorHalfWidth = Mathf.Max(indicatorRect.width, indicatorRect.height)
            * 0.5f * Mathf.Abs(selectionIndicator.transform.localScale.x);

        // Places the indicator's centre one gap plus one half-width left of the text's left edge:
        // a label edge at -50 with a gap of 10 and a half-width of 16 gives -76.
        float computedX = labelLeftLocal - indicatorGapFromLabel - indicatorHalfWidth;
        // Mathf.Min keeps the authored X whenever it is already further left, so a short label
        // never pulls the indicator rightwards.
        return new Vector3(Mathf.Min(basePosition.x, computedX), basePosition.y, basePosition.z);
    }

    private void UpdateSelectedTextColor()
    {
        if (!affectTextColorOnSelect)
        {
            return;
        }
        if (selectionIndicatorText == null)
        {
            return;
        }

        selectedTextColorSwayTween?.Kill();

        if (isSelected && isUINavigationActive)
        {
            // Durations at or below 0.01 skip the looping tween and set the colour directly.
            if (yoyoAnimateSelectedTextColor && selectedTextColorSwayDuration > 0.01f)
            {
                // Each selection restarts the colour loop from the original colour, so the yoyo
                // always swings between the original and the selected colour.
                selectionIndicatorText.color = originalSelectedTextColor;
                selectedTextColorSwayTween = selectionIndicatorText
                    .DOColor(selectedTextColor, selectedTextColorSwayDuration)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetUpdate(true);
            }
            else
            {
                selectionIndicatorText.color = selectedTextColor;
            }
        }
        else
        {
            selectionIndicatorText.color = originalSelectedTextColor;
        }
    }

    private void UpdateTextScale()
    {
        if (!pulsateTextScaleOnSelect)
        {
            return;
        }
        if (selectionIndicatorText == null)
        {
            return;
        }

        textScaleTween?.Kill();

        if (isSelected && isUINavigationActive)
        {
            // Each selection restarts the pulse from the original scale; textScaleOnSelect 1.2 on
            // (1, 1, 1) loops between 1 and 1.2.
            selectionIndicatorText.transform.localScale = originalSelectedTextScale;
            textScaleTween = selectionIndicatorText.transform
                .DOScale(originalSelectedTextScale * textScaleOnSelect, textScaleDuration)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true);
        }
        else
        {
            selectionIndicatorText.transform.localScale = originalSelectedTextScale;
        }
    }
}
