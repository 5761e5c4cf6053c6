// Stand-in for Unity (headless .NET build): not the engine. Input events as onEvent listeners see them.
namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputEventTypeInfo
    {
    }

    public struct StateEvent : IInputEventTypeInfo
    {
    }

    public struct DeltaStateEvent : IInputEventTypeInfo
    {
    }

    /// <summary>One change of one control, sent to listeners before the control takes it.</summary>
    internal sealed class InputEvent
    {
        internal InputDevice device;
        internal InputControl control;
        internal float value;
        internal Vector2 vector;
    }

    public struct InputEventPtr
    {
        internal InputEvent _event;

        /// Every event sent here is a state event.
        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo
            => _event != null && typeof(TOtherEvent) == typeof(StateEvent);
    }
}
