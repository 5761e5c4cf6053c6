// Stand-in for Unity (headless .NET build): not the engine. The two UI Toolkit events the scripts listen to.
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown
    {
        NoTrickleDown,
        TrickleDown,
    }

    public abstract class EventBase
    {
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    /// <summary>Sent by the layout pass to an element whose layout rect changed.</summary>
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; internal set; }
        public Rect newRect { get; internal set; }
    }

    /// <summary>
    /// Never sent here: the plain stylesheet has no custom properties, so an element keeps its
    /// defaults.
    /// </summary>
    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => NoCustomStyle.Instance;
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
    }

    public struct CustomStyleProperty<T>
    {
        internal string name;

        public CustomStyleProperty(string propertyName)
        {
            name = propertyName;
        }
    }

    internal sealed class NoCustomStyle : ICustomStyle
    {
        internal static readonly NoCustomStyle Instance = new NoCustomStyle();

        public bool TryGetValue(CustomStyleProperty<float> property, out float value)
        {
            value = 0f;
            return false;
        }

        public bool TryGetValue(CustomStyleProperty<int> property, out int value)
        {
            value = 0;
            return false;
        }

        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value)
        {
            value = default;
            return false;
        }
    }
}
