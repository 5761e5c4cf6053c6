// Stand-in for Unity (headless .NET build): not the engine. Input actions with bindings by path and the 2DVector composite.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
    }

    /// <summary>
    /// Bindings are resolved by path at each use, so an override takes effect at once. A
    /// composite binding is always read as 2DVector (digital, normalized) from its Up, Down,
    /// Left and Right parts.
    /// </summary>
    public sealed class InputAction : IDisposable
    {
        public struct CallbackContext
        {
        }

        internal sealed class Binding
        {
            internal string path;
            internal string overridePath;
            /// Up/Down/Left/Right for a composite's parts, null otherwise.
            internal string part;
            internal bool composite;

            internal ButtonControl Control => InputSystem.FindControl(overridePath ?? path) as ButtonControl;
        }

        static readonly List<InputAction> Enabled = new List<InputAction>();

        readonly InputActionType _type;
        internal readonly List<Binding> _bindings = new List<Binding>();
        bool _enabled;
        bool _actuated;

        /// Raised when the action goes from rest to actuated (a press).
        public event Action<CallbackContext> performed;

        public InputAction(string name, InputActionType type)
        {
            _type = type;
        }

        public void Enable()
        {
            if (_enabled) return;
            _enabled = true;
            _actuated = Actuated();
            Enabled.Add(this);
        }

        public void Disable()
        {
            _enabled = false;
            Enabled.Remove(this);
        }

        public void Dispose() => Disable();

        public bool IsPressed() => _enabled && Actuated();

        /// Only Vector2 (the composite) is read here; any other type reads as default.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (typeof(TValue) != typeof(Vector2) || !_enabled) return default;
            return (TValue)(object)Composite();
        }

        Vector2 Composite()
        {
            float x = 0f, y = 0f;
            foreach (var b in _bindings)
            {
                if (b.part == null || b.Control == null || !b.Control.isPressed) continue;
                if (string.Equals(b.part, "Up", StringComparison.OrdinalIgnoreCase)) y += 1f;
                else if (string.Equals(b.part, "Down", StringComparison.OrdinalIgnoreCase)) y -= 1f;
                else if (string.Equals(b.part, "Left", StringComparison.OrdinalIgnoreCase)) x -= 1f;
                else if (string.Equals(b.part, "Right", StringComparison.OrdinalIgnoreCase)) x += 1f;
            }
            return new Vector2(x, y).normalized;
        }

        bool Actuated()
        {
            foreach (var b in _bindings)
            {
                if (b.composite) return Composite().sqrMagnitude > 0f;
                if (b.Control != null && b.Control.isPressed) return true;
            }
            return false;
        }

        bool Uses(InputControl control)
        {
            foreach (var b in _bindings)
                if (!b.composite && b.Control == control) return true;
            return false;
        }

        /// After `control` changed: the enabled actions bound to it update, and fire on a press.
        internal static void Changed(InputControl control)
        {
            foreach (var action in Enabled.ToArray())
            {
                if (!action._enabled || !action.Uses(control)) continue;
                bool now = action.Actuated();
                bool press = now && !action._actuated;
                action._actuated = now;
                if (press) action.performed?.Invoke(default);
            }
        }
    }

    public static class InputActionSetupExtensions
    {
        public struct BindingSyntax
        {
        }

        public struct CompositeSyntax
        {
            readonly InputAction _action;

            internal CompositeSyntax(InputAction action)
            {
                _action = action;
            }

            public CompositeSyntax With(string name, string binding)
            {
                _action._bindings.Add(new InputAction.Binding { path = binding, part = name });
                return this;
            }
        }

        public static BindingSyntax AddBinding(this InputAction action, string path)
        {
            action._bindings.Add(new InputAction.Binding { path = path });
            return default;
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            action._bindings.Add(new InputAction.Binding { path = composite, composite = true });
            return new CompositeSyntax(action);
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
            => action._bindings[bindingIndex].overridePath = path;
    }
}
