/*
 * Wraps Rewired player 0 as a scene singleton that re-raises its cancel, tab and start presses as
 * C# events and tracks two pieces of shared state: which kind of device was used last and whether
 * gamepad-style UI navigation is active. Awake claims the instance, assigns joysticks and
 * registers press delegates, and OnDestroy removes those subscriptions. Each frame Update
 * classifies the last active controller, marks navigation active on navigation input, and turns
 * navigation off again when the mouse moves or clicks. Switching to joystick turns navigation on
 * and hides the cursor. Turning navigation off shows the cursor again.
 */
using UnityEngine;
using System;
using UnityEngine.EventSystems;
using TMPro;

public class RewiredInputHandler : MonoBehaviour
{
    /// <summary>
    /// The first instance to run Awake keeps this; any later copy destroys its whole GameObject.
    /// </summary>
    public static RewiredInputHandler Instance { get; private set; }

    /// <summary>
    /// Stays null until Awake, so Update and the poll methods check for null before using it.
    /// </summary>
    private Rewired.Player rewiredPlayer = null;

    public enum InputDeviceTypes
    {
        KeyboardAndMouse,
        Joystick
    }

    internal enum TestButton
    {
        UICancel,
        Start,
        TabLeft,
        TabRight
    }

    /// <summary>
    /// Recorded only when navigation turns on, so Update measures mouse travel since that moment
    /// rather than per frame. For example, with the mouse recorded at (100,100), a position of
    /// (100,100.3) gives 0.3 &gt; 0.2 and ends navigation.
    /// </summary>
    private Vector2 lastMousePosition;
    /// <summary>
    /// Compared against the absolute axis value, so a stick at 0.15 counts as idle while one at
    /// -0.3 counts as input.
    /// </summary>
    private float uiAxisActivationThreshold = 0.2f;

    /// <summary>
    /// Awake and the axis checks use literal action names in places, so changing these fields
    /// affects only the code that reads them.
    /// </summary>
    public static string REWIRED_ACTION_SUBMIT_BUTTON = "UISubmit";
    public static string REWIRED_ACTION_TAB_RIGHT = "TabRight";
    public static string REWIRED_ACTION_TAB_LEFT = "TabLeft";
    public static string REWIRED_ACTION_START_BUTTON = "StartButton";
    public static string REWIRED_ACTION_UI_HORIZONTAL = "UIHorizontal";
    public static string REWIRED_ACTION_UI_VERTICAL = "UIVertical";

    /// <summary>
    /// Changed only through the Ensure methods, which raise OnLatestInputTypeChanged only on an
    /// actual change.
    /// </summary>
    public InputDeviceTypes LatestInputType { get; private set; } = InputDeviceTypes.KeyboardAndMouse;
    public bool IsLatestInputKeyboardMouse => LatestInputType == InputDeviceTypes.KeyboardAndMouse;
    public bool IsLatestInputJoystick => LatestInputType == InputDeviceTypes.Joystick;

    public event Action OnUICancelButtonDown;
    public event Action OnTabRightButtonDown;
    public event Action OnTabLeftButtonDown;
    public event Action OnStartButtonDown;
    public event Action<InputDeviceTypes> OnLatestInputTypeChanged;
    public bool IsUINavigationActive { get; private set; } = false;
    public event Action<bool> OnUINavigationActiveChanged;
    /// <summary>
    /// Raised when navigation input arrives but the EventSystem has no selected object or the
    /// selected object is inactive, so listeners can choose a selection.
    /// </summary>
    public event Action OnUINavigationInputWhileNothingSelected;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // Runs before the Rewired setup because it uses only the input module, not the player.
        ConfigurePointerInputForPlatform();

        // Every joystick is assigned to this single player.
        rewiredPlayer = Rewired.ReInput.players.GetPlayer(0);

        // Asssign all connected joysticks that haven't been assigned yet
        foreach (Rewired.Joystick j in Rewired.ReInput.controllers.Joysticks) {
            // Joysticks present now are handled here and later ones through
            // ControllerConnectedEvent. The assigned check skips any joystick a player already
            // owns.
            if (!Rewired.ReInput.controllers.IsJoystickAssigned(j)) AssignJoystick(j);
        }
        Rewired.ReInput.ControllerConnectedEvent += RewiredCallback_OnControllerConnected;

        // ButtonJustPressed fires once per press, on the Update loop.
        rewiredPlayer.AddInputEventDelegate(RewiredCallback_OnUICancelButtonDown, Rewired.UpdateLoopType.Update, Rewired.InputActionEventType.ButtonJustPressed, "UICancel");
        rewiredPlayer.AddInputEventDelegate(RewiredCallback_OnTabRightButtonDown, Rewired.UpdateLoopType.Update, Rewired.InputActionEventType.ButtonJustPressed, "TabRight");
        rewiredPlayer.AddInputEventDelegate(RewiredCallback_OnTabLeftButtonDown, Rewired.UpdateLoopType.Update, Rewired.InputActionEventType.ButtonJustPressed, "TabLeft");
        rewiredPlayer.AddInputEventDelegate(RewiredCallback_OnStartButtonDown, Rewired.UpdateLoopType.Update, Rewired.InputActionEventType.ButtonJustPressed, "StartButton");
    }

    private void Update()
    {
        if (rewiredPlayer == null) return;

        // The device check runs first, so a joystick switch can turn navigation on. The mouse
        // check below can still turn it off in the same frame.
        CheckForInputDeviceTypeChange();
        CheckForUINavigationInput();

        // The mouse is watched only while it could change something: in joystick mode or during
        // navigation.
        if (LatestInputType != InputDeviceTypes.KeyboardAndMouse || IsUINavigationActive)
        {
            bool didMouseMove = ((Vector2)Input.mousePosition - lastMousePosition).magnitude > 0.2f;
            bool didClickMouse = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2);
            if (didMouseMove || didClickMouse)
            {
                // Mouse movement or a click resets both states, which also shows the cursor.
                EnsureLatestInputTypeIsKeyboardAndMouse();
                SetUINavigationActive(false);
            }
        }
    }

    private void OnDestroy()
    {
        // ReInput's event is static, so without this it would still call the handler on a
        // destroyed object.
        Rewired.ReInput.ControllerConnectedEvent -= RewiredCallback_OnControllerConnected;

        // The null-conditional covers a duplicate instance that was destroyed in Awake before it
        // fetched the player.
        rewiredPlayer?.RemoveInputEventDelegate(RewiredCallback_OnUICancelButtonDown);
        rewiredPlayer?.RemoveInputEventDelegate(RewiredCallback_OnTabRightButtonDown);
        rewiredPlayer?.RemoveInputEventDelegate(RewiredCallback_OnTabLeftButtonDown);
        rewiredPlayer?.RemoveInputEventDelegate(RewiredCallback_OnStartButtonDown);
    }

    // Lets other code poll arbitrary actions on the player without exposing it.
    public bool PollRewiredPlayerButtonDown(string actionName)
    {
        // Returns false before Awake has fetched the player.
        if (rewiredPlayer == null) return false;
        return rewiredPlayer.GetButtonDown(actionName);
    }

    // Analog counterpart to PollRewiredPlayerButtonDown.
    public float PollRewiredPlayerAxis(string actionName)
    {
        if (rewiredPlayer == null) return 0f;
        return rewiredPlayer.GetAxis(actionName);
    }

    /// <summary>
    /// Uses reflection by property name, so it works on whatever BaseInputModule subclass it finds,
    /// inactive children included. Only writable bool properties are set to false, and applied
    /// counts them. A module exposing just allowTouchInput and allowMouseInput logs "2 flags".
    /// </summary>
    void ConfigurePointerInputForPlatform()
    {
        // On television, touch and mouse input are switched off on the input module.
        if (!Syretec.PlatformCapabilities.Current.IsTelevision) return;

        BaseInputModule module = GetComponentInChildren<BaseInputModule>(true);
        if (module == null) return;

        System.Type moduleType = module.GetType();
        const string pointerFlag = "allowTouchInput";
        const string mouseFlags = "allowMouseInput allowMouseInputIfTouchSupported";
        int applied = 0;
        // Joining and then splitting yields the three property names.
        foreach (string flag in (pointerFlag + " " + mouseFlags).Split(' '))
        {
            System.Reflection.PropertyInfo prop = moduleType.GetProperty(flag);
            if (prop == null || !prop.CanWrite || prop.PropertyType != typeof(bool)) continue;
            prop.SetValue(module, false);
            applied++;
        }
        Debug.Log(string.Format("[RewiredInputHandler] Television profile: pointer input off on {0} ({1} flags).", moduleType.Name, applied));
    }

    void RewiredCallback_OnControllerConnected(Rewired.ControllerStatusChangedEventArgs args)
    {
        // Keyboard and mouse connections are ignored, and only joysticks are assigned to the
        // player.
        if (args.controllerType != Rewired.ControllerType.Joystick) return;
        AssignJoystick(Rewired.ReInput.controllers.GetJoystick(args.controllerId));
    }

    void AssignJoystick(Rewired.Joystick j)
    {
        rewiredPlayer.controllers.AddController(j, true);
    }

    void CheckForInputDeviceTypeChange()
    {
        bool axisInputActive = Mathf.Abs(rewiredPlayer.GetAxis("UIHorizontal")) > uiAxisActivationThreshold ||
                               Mathf.Abs(rewiredPlayer.GetAxis("UIVertical")) > uiAxisActivationThreshold;

        // Either a button press or an axis past the threshold counts. The last active controller
        // then decides the type, with Custom counted as joystick and other types left unchanged.
        if (rewiredPlayer.GetAnyButtonDown() || axisInputActive)
        {
            Rewired.Controller controller = rewiredPlayer.controllers.GetLastActiveController();
            if (controller == null) return;
            switch (controller.type)
            {
                case Rewired.ControllerType.Keyboard:
                case Rewired.ControllerType.Mouse:
                    EnsureLatestInputTypeIsKeyboardAndMouse();
                    break;
                case Rewired.ControllerType.Joystick:
                case Rewired.ControllerType.Custom:
                    EnsureLatestInputTypeIsJoystick();
                    break;
                default:
                    break;
            }
        }
    }

    void EnsureLatestInputTypeIsKeyboardAndMouse()
    {
        // The early return keeps the event from firing every frame while the same device keeps
        // being used.
        if (LatestInputType == InputDeviceTypes.KeyboardAndMouse) return;
        LatestInputType = InputDeviceTypes.KeyboardAndMouse;
        OnLatestInputTypeChanged?.Invoke(LatestInputType);
    }

    void EnsureLatestInputTypeIsJoystick()
    {
        if (LatestInputType == InputDeviceTypes.Joystick) return;
        LatestInputType = InputDeviceTypes.Joystick;
        OnLatestInputTypeChanged?.Invoke(LatestInputType);
        // Only the switch to joystick touches navigation; going back to keyboard does not end it
        // here, because only mouse activity in Update does.
        SetUINavigationActive(true);
    }

    public static bool GetCursorVisibility()
    {
        return Cursor.visible;
    }

    public static void SetCursorVisibility(bool visible)
    {
        Cursor.visible = visible;
    }

    // Gamepad input while a text field is focused drives the field, not menu navigation.
    private void CheckForUINavigationInput()
    {
        // The start button is not part of this list, so pressing it never activates navigation.
        bool inputActive = Mathf.Abs(rewiredPlayer.GetAxis("UIHorizontal")) > uiAxisActivationThreshold ||
                           Mathf.Abs(rewiredPlayer.GetAxis("UIVertical")) > uiAxisActivationThreshold ||
                           rewiredPlayer.GetButtonDown(REWIRED_ACTION_SUBMIT_BUTTON) ||
                           rewiredPlayer.GetButtonDown("UICancel") ||
                           rewiredPlayer.GetButtonDown(REWIRED_ACTION_TAB_RIGHT) ||
                           rewiredPlayer.GetButtonDown(REWIRED_ACTION_TAB_LEFT);

        if (!inputActive) return;
        // A focused text field keeps navigation off, so the cursor stays visible while typing with
        // a gamepad.
        if (IsTextInputFieldFocused()) return;

        OnUINavigationInput();
    }

    private void OnUINavigationInput()
    {
        SetUINavigationActive(true);
        GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (current == null || !current.activeInHierarchy)
        {
            OnUINavigationInputWhileNothingSelected?.Invoke();
        }
    }

    private void SetUINavigationActive(bool active)
    {
        // Repeated calls with the same value do nothing, so the cursor and listeners change only
        // on a transition.
        if (IsUINavigationActive == active) return;

        IsUINavigationActive = active;
        if (active)
        {
            SetCursorVisibility(false);
            lastMousePosition = Input.mousePosition;
        }
        else
        {
            SetCursorVisibility(true);
        }
        OnUINavigationActiveChanged?.Invoke(active);
    }

    private static bool IsTextInputFieldFocused()
    {
        GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (current == null) return false;
        // Only the selected object itself is checked for an input field, not its parents.
        TMP_InputField field = current.GetComponent<TMP_InputField>();
        return field != null && field.isFocused;
    }

    private void RewiredCallback_OnUICancelButtonDown(Rewired.InputActionEventData data)
    {
        // An open dropdown handles its own cancel, so the cancel event is swallowed while one is expanded.
        GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (current != null)
        {
            TMP_Dropdown dropdown = current.GetComponent<TMP_Dropdown>();
            // The selected object may be an item inside the open list, so parents are searched as
            // well, including inactive ones.
            if (dropdown == null) dropdown = current.GetComponentInParent<TMP_Dropdown>(true);
            if (dropdown != null && dropdown.IsExpanded) return;
        }
        OnUICancelButtonDown?.Invoke();
    }

    private void RewiredCallback_OnTabRightButtonDown(Rewired.InputActionEventData data)
    {
        OnTabRightButtonDown?.Invoke();
    }

    private void RewiredCallback_OnTabLeftButtonDown(Rewired.InputActionEventData data)
    {
        OnTabLeftButtonDown?.Invoke();
    }

    private void RewiredCallback_OnStartButtonDown(Rewired.InputActionEventData data)
    {
        OnStartButtonDown?.Invoke();
    }

    internal void SetUINavigationActiveForTests(bool active, InputDeviceTypes inputType = InputDeviceTypes.Joystick)
    {
        // The type is set first because switching to joystick forces navigation on. Starting from
        // keyboard with (false, Joystick), navigation turns on and then off again, raising two
        // change events.
        if (inputType == InputDeviceTypes.Joystick)
        {
            EnsureLatestInputTypeIsJoystick();
        }
        else
        {
            EnsureLatestInputTypeIsKeyboardAndMouse();
        }
        SetUINavigationActive(active);
    }

    internal void PressForTests(TestButton button)
    {
        switch (button)
        {
            case TestButton.UICancel:
                // Default event data is enough because the callbacks ignore their argument.
                RewiredCallback_OnUICancelButtonDown(default(Rewired.InputActionEventData));
                break;
            case TestButton.Start:
                RewiredCallback_OnStartButtonDown(default(Rewired.InputActionEventData));
                break;
            case TestButton.TabLeft:
                RewiredCallback_OnTabLeftButtonDown(default(Rewired.InputActionEventData));
                break;
            case TestButton.TabRight:
                RewiredCallback_OnTabRightButtonDown(default(Rewired.InputActionEventData));
                break;
        }
        // This follows CheckForUINavigationInput: cancel and tab presses count as navigation input
        // unless a text field is focused, while start does not.
        if (button != TestButton.Start && !IsTextInputFieldFocused())
        {
            OnUINavigationInput();
        }
    }
}
