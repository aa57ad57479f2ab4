// Stand-in for uGUI's UnityEngine.EventSystems: the event system, its event data, handler interfaces and the dispatch to them.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

    /// <summary>Base of the UI components: a MonoBehaviour with the UI's overridable messages.</summary>
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => this == null;
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnBeforeTransformParentChanged() { }
        protected virtual void OnTransformParentChanged() { }
        protected virtual void OnDidApplyAnimationProperties() { }
        protected virtual void OnCanvasGroupChanged() { }
        protected virtual void OnCanvasHierarchyChanged() { }
    }

    public abstract partial class AbstractEventData
    {
        protected bool m_Used;
        public virtual bool used => m_Used;
        public virtual void Use() { m_Used = true; }
        public virtual void Reset() { m_Used = false; }
    }

    public partial class BaseEventData : AbstractEventData
    {
        private readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public BaseInputModule currentInputModule => m_EventSystem != null ? m_EventSystem.currentInputModule : null;
        public GameObject selectedObject
        {
            get => m_EventSystem != null ? m_EventSystem.currentSelectedGameObject : null;
            set { if (m_EventSystem != null) m_EventSystem.SetSelectedGameObject(value, this); }
        }
    }

    public partial class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; } = MoveDirection.None;
    }

    public partial struct RaycastResult
    {
        private GameObject m_GameObject;
        public GameObject gameObject { get => m_GameObject; set => m_GameObject = value; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingLayer;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;
        public bool isValid => module != null && gameObject != null;
        public void Clear() { this = default; }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; private set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        private GameObject m_PointerPress;
        public GameObject pointerPress { get => m_PointerPress; set { if (m_PointerPress != value) { lastPress = m_PointerPress; m_PointerPress = value; } } }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public Camera enterEventCamera => pointerCurrentRaycast.module != null ? pointerCurrentRaycast.module.eventCamera : null;
        public Camera pressEventCamera => pointerPressRaycast.module != null ? pointerPressRaycast.module.eventCamera : null;
    }

    /// <summary>Sends an event to the handlers of one type on a GameObject (the components that implement it).</summary>
    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, e) => h.OnPointerExit((PointerEventData)e);
        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, e) => h.OnPointerDown((PointerEventData)e);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, e) => h.OnPointerUp((PointerEventData)e);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static readonly EventFunction<IScrollHandler> scrollHandler = (h, e) => h.OnScroll((PointerEventData)e);
        public static readonly EventFunction<ISelectHandler> selectHandler = (h, e) => h.OnSelect(e);
        public static readonly EventFunction<IDeselectHandler> deselectHandler = (h, e) => h.OnDeselect(e);
        public static readonly EventFunction<ISubmitHandler> submitHandler = (h, e) => h.OnSubmit(e);
        public static readonly EventFunction<ICancelHandler> cancelHandler = (h, e) => h.OnCancel(e);
        public static readonly EventFunction<IMoveHandler> moveHandler = (h, e) => h.OnMove((AxisEventData)e);

        /// <summary>Calls the functor on every active, enabled component of the object implementing T; true if any was called.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handlers = new List<T>();
            foreach (var c in target.GetComponents<Component>())
            {
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) handlers.Add(h);
            }
            // Unity catches and logs an exception thrown by one handler and goes on to the rest.
            // Here it propagates and the remaining handlers are not called.
            foreach (var h in handlers) functor(h, eventData);
            return handlers.Count > 0;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            if (go == null) return false;
            foreach (var c in go.GetComponents<Component>())
                if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }

        /// <summary>The object itself or its nearest parent that has a handler of type T.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            var handler = GetEventHandler<T>(root);
            if (handler != null) Execute(handler, eventData, callbackFunction);
            return handler;
        }
    }

    public abstract partial class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public abstract partial class BaseInputModule : UIBehaviour
    {
        public EventSystem eventSystem => GetComponent<EventSystem>() ?? EventSystem.current;
        /// <summary>
        /// In Unity Process is abstract, so every input module must supply one; here it is an empty
        /// virtual, and a module that does not override it does nothing each frame.
        /// </summary>
        public virtual void Process() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => false;
    }

    /// <summary>The scene's input module, as Rewired's UI module: its pointer flags are kept (a television turns them off);
    /// each frame the Rewired UI actions of player 0 move, submit or cancel the selection.</summary>
    public partial class StandaloneInputModule : BaseInputModule
    {
        public bool allowMouseInput { get; set; } = true;
        public bool allowMouseInputIfTouchSupported { get; set; } = true;
        public bool allowTouchInput { get; set; } = true;

        /// <summary>
        /// Unity's module picks the axis with the larger magnitude and spaces repeated moves by a
        /// repeat delay and rate. Here any non-zero horizontal value wins over vertical, and a held
        /// axis sends a move every frame.
        /// </summary>
        public override void Process()
        {
            var player = Rewired.ReInput.players.GetPlayer(0);
            float x = player.GetAxis("UIHorizontal"), y = player.GetAxis("UIVertical");
            if (x != 0f) eventSystem.SendMove(x > 0f ? MoveDirection.Right : MoveDirection.Left);
            else if (y != 0f) eventSystem.SendMove(y > 0f ? MoveDirection.Up : MoveDirection.Down);
            if (player.GetButtonDown("UISubmit")) eventSystem.SendSubmit();
            if (player.GetButtonDown("UICancel")) eventSystem.SendCancel();
        }
    }

    /// <summary>
    /// Keeps the selected object and sends select/deselect to it; sends move, submit, cancel and pointer events to the
    /// selection or to a given object (the way input reaches the UI here).
    /// </summary>
    public partial class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        public static EventSystem current
        {
            get
            {
                for (int i = m_EventSystems.Count - 1; i >= 0; i--)
                    if (m_EventSystems[i] == null) m_EventSystems.RemoveAt(i);
                return m_EventSystems.Count > 0 ? m_EventSystems[0] : null;
            }
            set
            {
                int index = m_EventSystems.IndexOf(value);
                if (index > 0) { m_EventSystems.RemoveAt(index); m_EventSystems.Insert(0, value); }
                else if (index < 0 && value != null) m_EventSystems.Insert(0, value);
            }
        }

        [SerializeField] private GameObject m_FirstSelected;
        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        public bool sendNavigationEvents = true;
        public int pixelDragThreshold = 10;

        public GameObject firstSelectedGameObject { get => m_FirstSelected; set => m_FirstSelected = value; }
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public GameObject lastSelectedGameObject { get; private set; }
        public bool alreadySelecting => m_SelectionGuard;
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        /// <summary>
        /// Always true in this stub. Unity's value follows application focus, and its module skips
        /// processing while unfocused.
        /// </summary>
        public bool isFocused => true;

        /// <summary>Set by whoever plays the pointer (host or test): the object under the pointer, if any.</summary>
        public GameObject pointerOverGameObject { get; set; }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!m_EventSystems.Contains(this)) m_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
            base.OnDisable();
        }

        protected override void Start()
        {
            base.Start();
            if (m_CurrentSelected == null && m_FirstSelected != null) SetSelectedGameObject(m_FirstSelected);
        }

        /// <summary>The current event system runs its input module every frame.</summary>
        protected virtual void Update()
        {
            if (current == this && currentInputModule != null && currentInputModule.isActiveAndEnabled) currentInputModule.Process();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                var old = m_CurrentSelected;
                if (old != null) ExecuteEvents.Execute(old, pointer, ExecuteEvents.deselectHandler);
                if (old != null) lastSelectedGameObject = old;
                m_CurrentSelected = selected;
                if (selected != null) ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        /// <summary>
        /// The pointer id is ignored here. Unity asks the current input module about that pointer,
        /// not a property set from outside.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => pointerOverGameObject != null;

        /// <summary>Raycasts every active raycaster for the pointer's position, nearest first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in FindObjectsByType<BaseRaycaster>(FindObjectsSortMode.None))
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            // Orders by depth only, highest first. Unity's comparer also weighs raycaster
            // priority, sorting layer, sorting order and distance.
            raycastResults.Sort((a, b) => b.depth.CompareTo(a.depth));
        }

        // ---- The input side: what the input module sends when buttons are pressed. ----

        /// <summary>Sends a move to the selected object; returns whether a handler was there.</summary>
        public bool SendMove(MoveDirection direction)
        {
            if (!sendNavigationEvents || m_CurrentSelected == null) return false;
            var data = new AxisEventData(this) { moveDir = direction, moveVector = MoveVector(direction) };
            return ExecuteEvents.Execute(m_CurrentSelected, data, ExecuteEvents.moveHandler);
        }

        public bool SendSubmit()
        {
            if (!sendNavigationEvents || m_CurrentSelected == null) return false;
            return ExecuteEvents.Execute(m_CurrentSelected, new BaseEventData(this), ExecuteEvents.submitHandler);
        }

        public bool SendCancel()
        {
            if (!sendNavigationEvents || m_CurrentSelected == null) return false;
            return ExecuteEvents.Execute(m_CurrentSelected, new BaseEventData(this), ExecuteEvents.cancelHandler);
        }

        /// <summary>A full left click on the object: enter, down, up, click (each to the nearest parent that handles it).</summary>
        public void SendClick(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (target == null) return;
            var data = new PointerEventData(this)
            {
                button = button,
                pointerCurrentRaycast = new RaycastResult { gameObject = target },
                pointerPressRaycast = new RaycastResult { gameObject = target },
                clickCount = 1,
                eligibleForClick = true
            };
            data.pointerEnter = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerEnterHandler) ?? target;
            var down = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            data.pointerPress = down ?? clickHandler;
            data.rawPointerPress = target;
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            if (clickHandler != null) ExecuteEvents.Execute(clickHandler, data, ExecuteEvents.pointerClickHandler);
        }

        public void SendScroll(GameObject target, Vector2 scrollDelta)
        {
            var data = new PointerEventData(this) { scrollDelta = scrollDelta, pointerCurrentRaycast = new RaycastResult { gameObject = target } };
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.scrollHandler);
        }

        private static Vector2 MoveVector(MoveDirection d)
        {
            switch (d)
            {
                case MoveDirection.Left: return new Vector2(-1f, 0f);
                case MoveDirection.Right: return new Vector2(1f, 0f);
                case MoveDirection.Up: return new Vector2(0f, 1f);
                case MoveDirection.Down: return new Vector2(0f, -1f);
                default: return Vector2.zero;
            }
        }
    }
}
