// Stand-in for Unity (headless .NET build): not the engine. Control lookup, event listeners, and the host's input feed.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>Only `+=` and `-=` on InputSystem.onEvent go through this.</summary>
    public struct InputEventListener
    {
        public static InputEventListener operator +(InputEventListener _, Action<InputEventPtr, InputDevice> callback)
        {
            InputSystem.Listeners.Add(callback);
            return _;
        }

        public static InputEventListener operator -(InputEventListener _, Action<InputEventPtr, InputDevice> callback)
        {
            InputSystem.Listeners.Remove(callback);
            return _;
        }
    }

    /// <summary>
    /// The host queues what a person does (keys, buttons, pointer, wheel, text) and calls Update
    /// once a frame, before the Update stage: each queued change goes in order to the onEvent
    /// listeners, then to the control, then to the actions bound to it.
    /// </summary>
    public static class InputSystem
    {
        internal static readonly Keyboard keyboard = new Keyboard();
        internal static readonly Mouse mouse = new Mouse();
        internal static readonly List<Action<InputEventPtr, InputDevice>> Listeners = new List<Action<InputEventPtr, InputDevice>>();

        /// Counts the input updates; a button pressed in the latest one was pressed this frame.
        internal static int _updateCount;

        /// A queued change: a control's new value or vector (a wheel delta for scroll), or typed text.
        struct Change
        {
            internal InputControl control;
            internal float value;
            internal Vector2 vector;
            internal string text;
        }

        static readonly Queue<Change> Queued = new Queue<Change>();

        public static InputEventListener onEvent
        {
            get => default;
            set { }
        }

        /// `<Keyboard>/name` or `<Mouse>/name`; null for any other path or an unknown control.
        public static InputControl FindControl(string path)
        {
            int slash = path.IndexOf('/');
            if (slash < 0) return null;
            string device = path.Substring(0, slash);
            string control = path.Substring(slash + 1);
            if (string.Equals(device, "<Keyboard>", StringComparison.OrdinalIgnoreCase)) return keyboard.Find(control);
            if (string.Equals(device, "<Mouse>", StringComparison.OrdinalIgnoreCase)) return mouse.Find(control);
            return null;
        }

        /// Key by control name (`enter`, `upArrow`, `w`, `1`...); false for an unknown name.
        internal static bool QueueKey(string controlName, bool down) => QueueButton(keyboard.Find(controlName), down);

        /// `leftButton`, `rightButton`, `middleButton`, `forwardButton`, `backButton`; false otherwise.
        internal static bool QueueMouseButton(string controlName, bool down) => QueueButton(mouse.Find(controlName), down);

        static bool QueueButton(InputControl control, bool down)
        {
            if (!(control is ButtonControl)) return false;
            Queued.Enqueue(new Change { control = control, value = down ? 1f : 0f });
            return true;
        }

        /// Screen pixels, bottom-left origin.
        internal static void QueueMousePosition(Vector2 pixels) => Queued.Enqueue(new Change { control = mouse.position, vector = pixels });

        internal static void QueueScroll(Vector2 delta) => Queued.Enqueue(new Change { control = mouse.scroll, vector = delta });

        internal static void QueueText(string text) => Queued.Enqueue(new Change { text = text });

        internal static void Update()
        {
            _updateCount++;
            mouse.scroll._value = default;
            while (Queued.Count > 0)
            {
                var change = Queued.Dequeue();
                if (change.text != null)
                {
                    foreach (char c in change.text) keyboard.SendText(c);
                    continue;
                }
                var control = change.control;
                var e = new InputEvent { device = control._device, control = control, value = change.value, vector = change.vector };
                if (control == mouse.scroll) e.vector = mouse.scroll._value + change.vector;
                foreach (var listener in Listeners.ToArray()) listener(new InputEventPtr { _event = e }, e.device);

                if (control is ButtonControl button)
                {
                    button.Set(e.value >= 0.5f);
                    if (button.name == "leftCtrl" || button.name == "rightCtrl")
                        keyboard.ctrlKey.Set(((ButtonControl)keyboard.Find("leftCtrl")).isPressed || ((ButtonControl)keyboard.Find("rightCtrl")).isPressed);
                    InputAction.Changed(button);
                }
                else
                {
                    ((Vector2Control)control)._value = e.vector;
                }
            }
        }
    }
}
