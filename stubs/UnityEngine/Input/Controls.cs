// Stand-in for Unity (headless .NET build): not the engine. Input System controls, with the state the host feeds.
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputDevice _device;

        public string name { get; internal set; }
        public string displayName { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();

        /// <summary>
        /// The value the event carries for this control: the new value for the control it
        /// changes, the current one for the device's other controls; false for another device.
        /// </summary>
        public bool ReadValueFromEvent(InputEventPtr inputEvent, out TValue value)
        {
            var e = inputEvent._event;
            if (e == null || e.device != _device)
            {
                value = default;
                return false;
            }
            value = e.control == this ? ValueIn(e) : ReadValue();
            return true;
        }

        internal abstract TValue ValueIn(InputEvent e);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float _value;

        public override float ReadValue() => _value;

        internal override float ValueIn(InputEvent e) => e.value;
    }

    /// <summary>Pressed from 0.5 on; the frame flags compare with InputSystem's update count.</summary>
    public class ButtonControl : AxisControl
    {
        int _pressedAt = -1;
        int _releasedAt = -1;

        public bool isPressed => _value >= 0.5f;
        public bool wasPressedThisFrame => _pressedAt == InputSystem._updateCount;
        public bool wasReleasedThisFrame => _releasedAt == InputSystem._updateCount;

        internal void Set(bool down)
        {
            if (down == isPressed) return;
            _value = down ? 1f : 0f;
            if (down) _pressedAt = InputSystem._updateCount;
            else _releasedAt = InputSystem._updateCount;
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 _value;

        public override Vector2 ReadValue() => _value;

        internal override Vector2 ValueIn(InputEvent e) => e.vector;
    }
}
