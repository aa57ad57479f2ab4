// Stand-in for Rewired (input manager plug-in): ReInput and its players. One player (id 0, "Player0") owns the
// keyboard and mouse; no joysticks are connected, and none connect.
//
// Presses: Rewired.ReInput.Press(string actionName) presses that action's button once, as the keyboard would (the
// host types action names on its console; a test calls it directly). It may be called from any thread. On the next
// engine frame the button reads as down for that one frame (Player.GetButtonDown / GetAnyButtonDown) and the
// input event delegates registered for it (ButtonJustPressed / ButtonPressed, Update loop) are called; on the frame
// after that it is up again. An axis action reads 1 while it is pressed; "-" before its name presses its negative
// side (a key mapped to the axis's negative direction), which reads -1.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        private static readonly object s_gate = new object();
        private static readonly List<(string action, int frame)> s_queued = new List<(string action, int frame)>();
        private static readonly HashSet<string> s_down = new HashSet<string>(StringComparer.Ordinal);
        private static int s_frame = -1;

        internal static readonly Controller Keyboard = new Controller(ControllerType.Keyboard, 0, "Keyboard");

        /// <summary>The input manager is in the scene and has started.</summary>
        public static bool isReady => true;

        public static PlayerHelper players { get; } = new PlayerHelper();

        public static ControllerHelper controllers { get; } = new ControllerHelper();

        /// <summary>Raised when a controller connects; no joystick ever connects here.</summary>
        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;

        /// <summary>
        /// Presses the button of this action once (on the keyboard): it is down on the next engine frame only, and
        /// that frame calls the delegates registered for it.
        /// </summary>
        public static void Press(string actionName)
        {
            if (string.IsNullOrEmpty(actionName))
            {
                throw new ArgumentException("An action has a name.", nameof(actionName));
            }

            lock (s_gate)
            {
                s_queued.Add((actionName, Time.frameCount));
            }

            EngineLoop.Post(Pump);
        }

        /// <summary>Runs at the start of the next engine frame; again until every queued press has gone down.</summary>
        private static void Pump()
        {
            Advance();
            lock (s_gate)
            {
                if (s_queued.Count == 0) return;
            }

            EngineLoop.Post(Pump);
        }

        /// <summary>
        /// Brings the input state to the current engine frame: presses made before this frame go down, the previous
        /// frame's go up, and the new ones reach their delegates. Runs once a frame, whoever asks first.
        /// </summary>
        internal static void Advance()
        {
            List<string> pressed = null;
            lock (s_gate)
            {
                int frame = Time.frameCount;
                if (frame == s_frame)
                {
                    return;
                }

                s_frame = frame;
                s_down.Clear();
                for (int i = 0; i < s_queued.Count; i++)
                {
                    if (s_queued[i].frame < frame)
                    {
                        s_down.Add(s_queued[i].action);
                        (pressed ??= new List<string>()).Add(s_queued[i].action);
                        s_queued.RemoveAt(i);
                        i--;
                    }
                }
            }

            if (pressed == null)
            {
                return;
            }

            Player owner = players.GetPlayer(0);
            owner.controllers.lastActive = Keyboard;
            foreach (string action in pressed)
            {
                owner.Raise(action);
            }
        }

        internal static bool IsDown(string actionName)
        {
            Advance();
            lock (s_gate)
            {
                return actionName != null && s_down.Contains(actionName);
            }
        }

        internal static bool AnyDown()
        {
            Advance();
            lock (s_gate)
            {
                return s_down.Count > 0;
            }
        }

        public sealed class PlayerHelper
        {
            private readonly List<Player> configured = new List<Player> { new Player(0, "Player0") };

            public Player GetPlayer(int playerId)
            {
                foreach (Player player in configured)
                {
                    if (player.id == playerId) return player;
                }

                return null;
            }

            public Player GetPlayer(string name)
            {
                foreach (Player player in configured)
                {
                    if (player.name == name) return player;
                }

                return null;
            }
        }

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> joysticks = new List<Joystick>();

            public IList<Joystick> Joysticks => joysticks.AsReadOnly();

            public int joystickCount => joysticks.Count;

            public Joystick GetJoystick(int joystickId)
            {
                foreach (Joystick joystick in joysticks)
                {
                    if (joystick.id == joystickId) return joystick;
                }

                return null;
            }

            public bool IsJoystickAssigned(Joystick joystick)
            {
                if (joystick == null) return false;
                return players.GetPlayer(0).controllers.Has(joystick);
            }
        }
    }
}
