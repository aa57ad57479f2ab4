// Stand-in for Rewired (input manager plug-in): controllers and the event data the game receives. The machine has
// a keyboard and a mouse and no joysticks; presses come from ReInput.Press (see ReInput.cs).
using System;

namespace Rewired
{
    public enum ControllerType
    {
        Keyboard = 0,
        Mouse = 1,
        Joystick = 2,
        Custom = 20
    }

    public enum UpdateLoopType
    {
        Update = 0,
        FixedUpdate = 1,
        OnGUI = 2
    }

    public enum InputActionEventType
    {
        ButtonJustPressed = 6,
        ButtonPressed = 7,
    }

    public class Controller
    {
        internal Controller(ControllerType type, int id, string name)
        {
            this.type = type;
            this.id = id;
            this.name = name;
        }

        public ControllerType type { get; }
        public int id { get; }
        public string name { get; }
    }

    public sealed class Joystick : Controller
    {
        internal Joystick(int id, string name) : base(ControllerType.Joystick, id, name)
        {
        }
    }

    public sealed class ControllerStatusChangedEventArgs : EventArgs
    {
        internal ControllerStatusChangedEventArgs(string controllerName, int controllerId, ControllerType controllerType)
        {
            this.controllerName = controllerName;
            this.controllerId = controllerId;
            this.controllerType = controllerType;
        }

        public string controllerName { get; }
        public int controllerId { get; }
        public ControllerType controllerType { get; }
    }

    /// <summary>What an input event delegate receives: which player's action fired, and how.</summary>
    public struct InputActionEventData
    {
        internal InputActionEventData(int playerId, string actionName, InputActionEventType eventType, UpdateLoopType updateLoop)
        {
            this.playerId = playerId;
            this.actionName = actionName;
            this.eventType = eventType;
            this.updateLoop = updateLoop;
        }

        public int playerId { get; }
        public string actionName { get; }
        public InputActionEventType eventType { get; }
        public UpdateLoopType updateLoop { get; }
    }
}
