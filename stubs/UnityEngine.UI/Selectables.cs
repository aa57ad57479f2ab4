// Stand-in for uGUI's controls (UnityEngine.UI): Selectable with navigation and state transitions, Button, Toggle, ToggleGroup, Slider, ScrollRect.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public partial struct Navigation : IEquatable<Navigation>
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        [SerializeField] private Mode m_Mode;
        [SerializeField] private bool m_WrapAround;
        [SerializeField] private Selectable m_SelectOnUp;
        [SerializeField] private Selectable m_SelectOnDown;
        [SerializeField] private Selectable m_SelectOnLeft;
        [SerializeField] private Selectable m_SelectOnRight;

        public Mode mode { get => m_Mode; set => m_Mode = value; }
        public bool wrapAround { get => m_WrapAround; set => m_WrapAround = value; }
        public Selectable selectOnUp { get => m_SelectOnUp; set => m_SelectOnUp = value; }
        public Selectable selectOnDown { get => m_SelectOnDown; set => m_SelectOnDown = value; }
        public Selectable selectOnLeft { get => m_SelectOnLeft; set => m_SelectOnLeft = value; }
        public Selectable selectOnRight { get => m_SelectOnRight; set => m_SelectOnRight = value; }

        public static Navigation defaultNavigation => new Navigation { m_Mode = Mode.Automatic };

        public bool Equals(Navigation other) =>
            mode == other.mode && wrapAround == other.wrapAround && selectOnUp == other.selectOnUp && selectOnDown == other.selectOnDown
            && selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
    }

    [Serializable]
    public partial struct ColorBlock : IEquatable<ColorBlock>
    {
        [SerializeField] private Color m_NormalColor;
        [SerializeField] private Color m_HighlightedColor;
        [SerializeField] private Color m_PressedColor;
        [SerializeField] private Color m_SelectedColor;
        [SerializeField] private Color m_DisabledColor;
        [SerializeField] private float m_ColorMultiplier;
        [SerializeField] private float m_FadeDuration;

        public Color normalColor { get => m_NormalColor; set => m_NormalColor = value; }
        public Color highlightedColor { get => m_HighlightedColor; set => m_HighlightedColor = value; }
        public Color pressedColor { get => m_PressedColor; set => m_PressedColor = value; }
        public Color selectedColor { get => m_SelectedColor; set => m_SelectedColor = value; }
        public Color disabledColor { get => m_DisabledColor; set => m_DisabledColor = value; }
        public float colorMultiplier { get => m_ColorMultiplier; set => m_ColorMultiplier = value; }
        public float fadeDuration { get => m_FadeDuration; set => m_FadeDuration = value; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            m_NormalColor = new Color32(255, 255, 255, 255),
            m_HighlightedColor = new Color32(245, 245, 245, 255),
            m_PressedColor = new Color32(200, 200, 200, 255),
            m_SelectedColor = new Color32(245, 245, 245, 255),
            m_DisabledColor = new Color32(200, 200, 200, 128),
            m_ColorMultiplier = 1f,
            m_FadeDuration = 0.1f
        };

        public bool Equals(ColorBlock other) =>
            normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor
            && selectedColor == other.selectedColor && disabledColor == other.disabledColor && colorMultiplier == other.colorMultiplier
            && fadeDuration == other.fadeDuration;
    }

    [Serializable]
    public partial struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    /// <summary>
    /// A control that can be selected and navigated to. It tracks pointer and selection state, tints its target graphic
    /// for the state, and moves the event system's selection along its navigation.
    /// </summary>
    public partial class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler,
        IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        protected enum SelectionState { Normal = 0, Highlighted = 1, Pressed = 2, Selected = 3, Disabled = 4 }

        protected static readonly List<Selectable> s_Selectables = new List<Selectable>();

        public static Selectable[] allSelectablesArray => s_Selectables.ToArray();
        public static int allSelectableCount => s_Selectables.Count;

        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private SpriteState m_SpriteState;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;

        private bool m_GroupsAllowInteraction = true;

        public Navigation navigation { get => m_Navigation; set { m_Navigation = value; OnSetProperty(); } }
        public Transition transition { get => m_Transition; set { m_Transition = value; OnSetProperty(); } }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }
        public SpriteState spriteState { get => m_SpriteState; set { m_SpriteState = value; OnSetProperty(); } }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; OnSetProperty(); } }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }

        protected bool isPointerInside { get; set; }
        protected bool isPointerDown { get; set; }
        protected bool hasSelection { get; set; }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (isPointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (isPointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Selectables.Contains(this)) s_Selectables.Add(this);
            m_GroupsAllowInteraction = ParentGroupAllowsInteraction();
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) hasSelection = true;
            isPointerDown = false;
            DoStateTransition(currentSelectionState, true);
        }

        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            InstantClearState();
            base.OnDisable();
        }

        protected override void OnCanvasGroupChanged()
        {
            bool allow = ParentGroupAllowsInteraction();
            if (allow != m_GroupsAllowInteraction) { m_GroupsAllowInteraction = allow; OnSetProperty(); }
        }

        private bool ParentGroupAllowsInteraction()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled)
                {
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            }
            return true;
        }

        /// <summary>Interactable, and no CanvasGroup above forbids it.</summary>
        public virtual bool IsInteractable() => m_Interactable && ParentGroupAllowsInteraction();

        private void OnSetProperty() => DoStateTransition(currentSelectionState, false);

        protected virtual void InstantClearState()
        {
            isPointerInside = false;
            isPointerDown = false;
            hasSelection = false;
            switch (m_Transition)
            {
                case Transition.ColorTint: StartColorTween(Color.white, true); break;
                case Transition.SpriteSwap: DoSpriteSwap(null); break;
            }
        }

        /// <summary>Tints (or swaps the sprite of) the target graphic for the state.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (!gameObject.activeInHierarchy) return;
            Color tint;
            Sprite swap;
            switch (state)
            {
                case SelectionState.Highlighted: tint = m_Colors.highlightedColor; swap = m_SpriteState.highlightedSprite; break;
                case SelectionState.Pressed: tint = m_Colors.pressedColor; swap = m_SpriteState.pressedSprite; break;
                case SelectionState.Selected: tint = m_Colors.selectedColor; swap = m_SpriteState.selectedSprite; break;
                case SelectionState.Disabled: tint = m_Colors.disabledColor; swap = m_SpriteState.disabledSprite; break;
                default: tint = m_Colors.normalColor; swap = null; break;
            }
            // Transition.Animation does nothing here or in InstantClearState in this stub, unlike
            // uGUI, which sets the Animator trigger named for the state.
            switch (m_Transition)
            {
                case Transition.ColorTint: StartColorTween(tint * m_Colors.colorMultiplier, instant); break;
                case Transition.SpriteSwap: DoSpriteSwap(swap); break;
            }
        }

        private void StartColorTween(Color targetColor, bool instant)
        {
            if (m_TargetGraphic == null) return;
            m_TargetGraphic.CrossFadeColor(targetColor, instant ? 0f : m_Colors.fadeDuration, true, true);
        }

        private void DoSpriteSwap(Sprite newSprite)
        {
            if (image == null) return;
            image.overrideSprite = newSprite;
        }

        protected bool IsHighlighted() => IsActive() && IsInteractable() && isPointerInside && !isPointerDown && !hasSelection;
        protected bool IsPressed() => IsActive() && IsInteractable() && isPointerDown;

        private void EvaluateAndTransitionToSelectionState()
        {
            if (!IsActive() || !IsInteractable()) return;
            DoStateTransition(currentSelectionState, false);
        }

        /// <summary>Makes this the event system's selection.</summary>
        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        // ---- navigation ----

        /// <summary>The nearest active, interactable selectable whose centre lies in the direction (given in this object's space).</summary>
        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 localDir = Quaternion.Inverse(transform.rotation) * dir;
            Vector3 pos = transform.TransformPoint(GetPointOnRectEdge(transform as RectTransform, localDir));
            float maxScore = Mathf.NegativeInfinity;
            float maxFurthest = Mathf.NegativeInfinity;
            bool wantsWrap = navigation.wrapAround && (m_Navigation.mode == Navigation.Mode.Vertical || m_Navigation.mode == Navigation.Mode.Horizontal);
            Selectable best = null;
            Selectable furthest = null;
            foreach (var sel in s_Selectables)
            {
                if (sel == this || sel == null) continue;
                if (!sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None) continue;
                var selRect = sel.transform as RectTransform;
                Vector3 selCenter = selRect != null ? (Vector3)selRect.rect.center : Vector3.zero;
                Vector3 myVector = sel.transform.TransformPoint(selCenter) - pos;
                float dot = Vector3.Dot(dir, myVector);
                if (wantsWrap && dot < 0)
                {
                    float furthestScore = -dot * myVector.sqrMagnitude;
                    if (furthestScore > maxFurthest) { maxFurthest = furthestScore; furthest = sel; }
                    continue;
                }
                if (dot <= 0) continue;
                float score = dot / myVector.sqrMagnitude;
                if (score > maxScore) { maxScore = score; best = sel; }
            }
            if (wantsWrap && best == null) return furthest;
            return best;
        }

        private static Vector3 GetPointOnRectEdge(RectTransform rect, Vector2 dir)
        {
            if (rect == null) return Vector3.zero;
            if (dir != Vector2.zero) dir /= Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            Rect r = rect.rect;
            dir = r.center + Vector2.Scale(r.size, dir * 0.5f);
            return dir;
        }

        public virtual Selectable FindSelectableOnLeft()
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return m_Navigation.selectOnLeft;
            if ((m_Navigation.mode & Navigation.Mode.Horizontal) != 0) return FindSelectable(transform.rotation * Vector3.left);
            return null;
        }

        public virtual Selectable FindSelectableOnRight()
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return m_Navigation.selectOnRight;
            if ((m_Navigation.mode & Navigation.Mode.Horizontal) != 0) return FindSelectable(transform.rotation * Vector3.right);
            return null;
        }

        public virtual Selectable FindSelectableOnUp()
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return m_Navigation.selectOnUp;
            if ((m_Navigation.mode & Navigation.Mode.Vertical) != 0) return FindSelectable(transform.rotation * Vector3.up);
            return null;
        }

        public virtual Selectable FindSelectableOnDown()
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return m_Navigation.selectOnDown;
            if ((m_Navigation.mode & Navigation.Mode.Vertical) != 0) return FindSelectable(transform.rotation * Vector3.down);
            return null;
        }

        private void Navigate(AxisEventData eventData, Selectable sel)
        {
            if (sel != null && sel.IsActive()) eventData.selectedObject = sel.gameObject;
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            switch (eventData.moveDir)
            {
                case MoveDirection.Right: Navigate(eventData, FindSelectableOnRight()); break;
                case MoveDirection.Up: Navigate(eventData, FindSelectableOnUp()); break;
                case MoveDirection.Left: Navigate(eventData, FindSelectableOnLeft()); break;
                case MoveDirection.Down: Navigate(eventData, FindSelectableOnDown()); break;
            }
        }

        // ---- pointer and selection ----

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            isPointerDown = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            EvaluateAndTransitionToSelectionState();
        }
    }

    /// <summary>Fires onClick on a left click or a submit while active and interactable.</summary>
    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
            if (!IsActive() || !IsInteractable()) return;
            // The pressed tint stays until the next state change in this stub; uGUI starts a
            // coroutine that returns to the current state after fadeDuration.
            DoStateTransition(SelectionState.Pressed, false);
        }
    }

    /// <summary>An on/off switch: a click or submit flips it; a set isOn notifies onValueChanged and its group.</summary>
    public partial class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ToggleTransition { None = 0, Fade = 1 }

        [Serializable]
        public partial class ToggleEvent : UnityEvent<bool> { }

        public ToggleTransition toggleTransition = ToggleTransition.Fade;
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        [SerializeField] private ToggleGroup m_Group;
        [SerializeField] private bool m_IsOn;

        public ToggleGroup group
        {
            get => m_Group;
            set { SetToggleGroup(value, true); PlayEffect(true); }
        }

        public bool isOn { get => m_IsOn; set => Set(value, true); }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        protected override void OnEnable()
        {
            base.OnEnable();
            SetToggleGroup(m_Group, false);
            PlayEffect(true);
        }

        protected override void OnDisable()
        {
            SetToggleGroup(null, false);
            base.OnDisable();
        }

        private void SetToggleGroup(ToggleGroup newGroup, bool setMemberValue)
        {
            if (m_Group != null) m_Group.UnregisterToggle(this);
            if (setMemberValue) m_Group = newGroup;
            if (newGroup != null && IsActive()) newGroup.RegisterToggle(this);
            if (newGroup != null && isOn && IsActive()) newGroup.NotifyToggleOn(this);
        }

        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
            {
                if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
                {
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this, sendCallback);
                }
            }
            PlayEffect(toggleTransition == ToggleTransition.None);
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        private void PlayEffect(bool instant)
        {
            if (graphic == null) return;
            graphic.CrossFadeAlpha(m_IsOn ? 1f : 0f, instant ? 0f : 0.1f, true);
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            InternalToggle();
        }

        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    /// <summary>Keeps at most one of its toggles on.</summary>
    public partial class ToggleGroup : UIBehaviour
    {
        /// <summary>
        /// Nothing in this stub turns a toggle on when none is on and switch-off is not allowed;
        /// uGUI's ToggleGroup does so when it is enabled or starts.
        /// </summary>
        [SerializeField] private bool m_AllowSwitchOff;
        protected List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        public void RegisterToggle(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) { m_Toggles.Remove(toggle); }

        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // A toggle that is null or not registered in this group is accepted in this stub,
            // unlike uGUI, which throws an ArgumentException.
            foreach (var t in m_Toggles.ToArray())
            {
                if (t == toggle) continue;
                if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
            }
        }

        public bool AnyTogglesOn() => m_Toggles.Exists(t => t.isOn);
        public IEnumerable<Toggle> ActiveToggles() => m_Toggles.FindAll(t => t.isOn);

        public void SetAllTogglesOff(bool sendCallback = true)
        {
            bool old = m_AllowSwitchOff;
            m_AllowSwitchOff = true;
            foreach (var t in m_Toggles.ToArray()) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
            m_AllowSwitchOff = old;
        }
    }

    /// <summary>A value between min and max; moves along its axis step it; fill and handle rects follow the value.</summary>
    public partial class Slider : Selectable
    {
        /// <summary>
        /// Pointer presses and drags do not move the value in this stub; uGUI's Slider sets the
        /// value from the pointer position along its axis.
        /// </summary>
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public partial class SliderEvent : UnityEvent<float> { }

        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }

        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(newValue);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        private int axis => (m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft) ? 0 : 1;
        private bool reverseValue => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        private void UpdateVisuals()
        {
            float n = normalizedValue;
            if (m_FillRect != null)
            {
                // A filled Image on the fill rect is still sized by anchors in this stub; uGUI
                // sets its fillAmount to the normalized value instead.
                Vector2 anchorMin = Vector2.zero, anchorMax = Vector2.one;
                if (reverseValue) anchorMin[axis] = 1f - n; else anchorMax[axis] = n;
                m_FillRect.anchorMin = anchorMin;
                m_FillRect.anchorMax = anchorMax;
            }
            if (m_HandleRect != null)
            {
                Vector2 anchorMin = Vector2.zero, anchorMax = Vector2.one;
                anchorMin[axis] = anchorMax[axis] = reverseValue ? 1f - n : n;
                m_HandleRect.anchorMin = anchorMin;
                m_HandleRect.anchorMax = anchorMax;
            }
        }

        private float stepSize => m_WholeNumbers ? 1f : (maxValue - minValue) * 0.1f;

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            switch (eventData.moveDir)
            {
                case MoveDirection.Left:
                    if (axis == 0 && FindSelectableOnLeft() == null) Set(reverseValue ? value + stepSize : value - stepSize);
                    else base.OnMove(eventData);
                    break;
                case MoveDirection.Right:
                    if (axis == 0 && FindSelectableOnRight() == null) Set(reverseValue ? value - stepSize : value + stepSize);
                    else base.OnMove(eventData);
                    break;
                case MoveDirection.Up:
                    if (axis == 1 && FindSelectableOnUp() == null) Set(reverseValue ? value - stepSize : value + stepSize);
                    else base.OnMove(eventData);
                    break;
                case MoveDirection.Down:
                    if (axis == 1 && FindSelectableOnDown() == null) Set(reverseValue ? value + stepSize : value - stepSize);
                    else base.OnMove(eventData);
                    break;
            }
        }

        public override Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnLeft();
        public override Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnRight();
        public override Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnUp();
        public override Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnDown();
    }

    /// <summary>
    /// Scrolls its content inside its viewport. The normalized position is read from and written to the content's place
    /// against the viewport (0 = bottom/left end, 1 = top/right end); the wheel moves the content and the clamp keeps it in.
    /// </summary>
    public partial class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        [Serializable]
        public partial class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_Elasticity = 0.1f;
        [SerializeField] private bool m_Inertia = true;
        [SerializeField] private float m_DecelerationRate = 0.135f;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float elasticity { get => m_Elasticity; set => m_Elasticity = value; }
        public bool inertia { get => m_Inertia; set => m_Inertia = value; }
        public float decelerationRate { get => m_DecelerationRate; set => m_DecelerationRate = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        /// <summary>
        /// In this stub velocity is only stored. Nothing applies inertia, deceleration, elastic
        /// return or drags to the content, all of which uGUI's ScrollRect does each frame.
        /// </summary>
        public Vector2 velocity { get; set; }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        public virtual void StopMovement() { velocity = Vector2.zero; }

        // Content rect in the view's space (content taken to sit directly inside the view, scale 1).
        private Rect ContentBounds()
        {
            if (m_Content == null) return default;
            var r = m_Content.rect;
            Vector3 lp = m_Content.localPosition;
            if (m_Content.parent != viewRect)
            {
                Vector3 world = m_Content.TransformPoint(r.min);
                Vector2 min = viewRect.InverseTransformPoint(world);
                return new Rect(min, r.size);
            }
            return new Rect(new Vector2(lp.x + r.xMin, lp.y + r.yMin), r.size);
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalizedPosition(value, 1); }

        private float GetNormalized(int axis)
        {
            var c = ContentBounds();
            var v = viewRect.rect;
            float contentSize = axis == 0 ? c.width : c.height;
            float viewSize = axis == 0 ? v.width : v.height;
            float contentMin = axis == 0 ? c.xMin : c.yMin;
            float viewMin = axis == 0 ? v.xMin : v.yMin;
            if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize))
                return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            var c = ContentBounds();
            var v = viewRect.rect;
            float contentSize = axis == 0 ? c.width : c.height;
            float viewSize = axis == 0 ? v.width : v.height;
            float contentMin = axis == 0 ? c.xMin : c.yMin;
            float viewMin = axis == 0 ? v.xMin : v.yMin;
            float hidden = contentSize - viewSize;
            float newMin = viewMin - value * hidden;
            float delta = newMin - contentMin;
            if (Mathf.Abs(delta) > 0.01f)
            {
                Vector3 lp = m_Content.localPosition;
                if (axis == 0) lp.x += delta; else lp.y += delta;
                m_Content.localPosition = lp;
                // This stub raises onValueChanged at once and keeps the velocity; uGUI zeroes that
                // axis's velocity here and raises the event from LateUpdate.
                m_OnValueChanged.Invoke(normalizedPosition);
            }
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal) position.x = m_Content.anchoredPosition.x;
            if (!m_Vertical) position.y = m_Content.anchoredPosition.y;
            if (position != m_Content.anchoredPosition)
            {
                m_Content.anchoredPosition = position;
                m_OnValueChanged.Invoke(normalizedPosition);
            }
        }

        /// <summary>Moves the content by the wheel delta (up scrolls toward the top), then keeps it inside when not unrestricted.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            Vector2 position = m_Content.anchoredPosition + delta * m_ScrollSensitivity;
            SetContentAnchoredPosition(position);
            // Elastic content is clamped at once here too; uGUI clamps on scroll only for Clamped
            // and lets Elastic content overshoot and spring back over time.
            if (m_MovementType != MovementType.Unrestricted)
            {
                if (m_Horizontal) ClampAxis(0);
                if (m_Vertical) ClampAxis(1);
            }
        }

        private void ClampAxis(int axis)
        {
            var c = ContentBounds();
            var v = viewRect.rect;
            float contentSize = axis == 0 ? c.width : c.height;
            float viewSize = axis == 0 ? v.width : v.height;
            if (contentSize <= viewSize) return;
            float n = GetNormalized(axis);
            if (n < 0f || n > 1f) SetNormalizedPosition(Mathf.Clamp01(n), axis);
        }
    }
}
