// Stand-in for Rewired (input manager plug-in): Player, the game's view of one player's actions and controllers.
// Button and axis state come from ReInput.Press (see ReInput.cs).
using System;
using System.Collections.Generic;

namespace Rewired
{
    public sealed class Player
    {
        private sealed class Listener
        {
            public Action<InputActionEventData> Callback;
            public UpdateLoopType UpdateLoop;
            public InputActionEventType EventType;
            public string ActionName;
        }

        private readonly List<Listener> listeners = new List<Listener>();

        internal Player(int id, string name)
        {
            this.id = id;
            this.name = name;
            controllers = new ControllerHelper();
        }

        public int id { get; }
        public string name { get; }
        public ControllerHelper controllers { get; }

        public bool GetButtonDown(string actionName) => ReInput.IsDown(actionName);

        public bool GetAnyButtonDown() => ReInput.AnyDown();

        /// <summary>1 while the axis's action is pressed, -1 while its negative side is (see ReInput.Press), else 0.</summary>
        public float GetAxis(string actionName) => ReInput.IsDown(actionName) ? 1f : ReInput.IsDown("-" + actionName) ? -1f : 0f;

        public void AddInputEventDelegate(Action<InputActionEventData> callback, UpdateLoopType updateLoop,
            InputActionEventType eventType, string actionName)
        {
            if (callback == null) return;
            lock (listeners)
            {
                listeners.Add(new Listener { Callback = callback, UpdateLoop = updateLoop, EventType = eventType, ActionName = actionName });
            }
        }

        /// <summary>Removes every registration of this callback.</summary>
        public void RemoveInputEventDelegate(Action<InputActionEventData> callback)
        {
            lock (listeners)
            {
                listeners.RemoveAll(l => l.Callback == callback);
            }
        }

        /// <summary>A button went down this frame: it was just pressed, and it is pressed.</summary>
        internal void Raise(string actionName)
        {
            Listener[] targets;
            lock (listeners)
            {
                targets = listeners.ToArray();
            }

            foreach (Listener listener in targets)
            {
                if (listener.UpdateLoop != UpdateLoopType.Update || listener.ActionName != actionName) continue;
                if (listener.EventType != InputActionEventType.ButtonJustPressed && listener.EventType != InputActionEventType.ButtonPressed) continue;
                try
                {
                    listener.Callback(new InputActionEventData(id, actionName, listener.EventType, listener.UpdateLoop));
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        public sealed class ControllerHelper
        {
            private readonly List<Controller> assigned = new List<Controller>();
            internal Controller lastActive;

            public int joystickCount
            {
                get
                {
                    int count = 0;
                    foreach (Controller controller in assigned)
                    {
                        if (controller is Joystick) count++;
                    }

                    return count;
                }
            }

            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (controller == null || assigned.Contains(controller)) return;
                assigned.Add(controller);
            }

            /// <summary>The controller of the last input this player received; null before any.</summary>
            public Controller GetLastActiveController() => lastActive;

            internal bool Has(Controller controller) => assigned.Contains(controller);
        }
    }
}
