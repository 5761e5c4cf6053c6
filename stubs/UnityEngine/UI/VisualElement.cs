// Stand-in for Unity (headless .NET build): not the engine. The UI Toolkit element tree, laid out by Layout.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode
    {
        Position,
        Ignore,
    }

    /// <summary>
    /// A node of the tree: children in order, a class list, inline style, and the rects the
    /// layout pass gives it (panel units, top-left origin). Before its first pass the layout
    /// width and height are NaN.
    /// </summary>
    public class VisualElement
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly List<string> _classes = new List<string>();
        readonly InlineStyle _style = new InlineStyle();
        VisualElement _parent;
        Dictionary<Type, Delegate> _callbacks;

        /// Set on a document's root only; the others find it through their parents.
        internal Panel _panel;
        internal List<StyleSheet> _sheets;

        // Written by the layout pass.
        internal Layout.Computed _computed;
        internal Rect _layout = new Rect(0f, 0f, float.NaN, float.NaN);
        /// The rect last reported in a GeometryChangedEvent.
        internal Rect _reported = new Rect(0f, 0f, float.NaN, float.NaN);
        /// Where the element's local (0,0) lands in the panel, and its accumulated scale.
        internal float _worldX, _worldY, _scaleX = 1f, _scaleY = 1f;
        /// False under display:none, or before the element was first laid out.
        internal bool displayed;

        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool visible { get; set; } = true;
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => ResolvedStyle.Instance;
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        public VisualElement parent => _parent;

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e._parent != null) e = e._parent;
                return e._panel;
            }
        }

        internal List<VisualElement> children => _children;
        internal List<string> classes => _classes;
        internal InlineStyle inline => _style;

        public Rect layout => _layout;
        public Rect contentRect => new Rect(0f, 0f, _layout.width, _layout.height);
        public Rect worldBound => new Rect(_worldX, _worldY, _layout.width * _scaleX, _layout.height * _scaleY);

        public Rect WorldToLocal(Rect r)
            => new Rect((r.x - _worldX) / _scaleX, (r.y - _worldY) / _scaleY, r.width / _scaleX, r.height / _scaleY);

        public IEnumerable<VisualElement> Children() => _children;

        /// Adding an element to a new parent takes it out of the old one.
        public void Add(VisualElement child)
        {
            child.Detach();
            child._parent = this;
            _children.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            element.Detach();
            element._parent = this;
            _children.Insert(Math.Min(index, _children.Count), element);
        }

        /// Moves this element right after `sibling` in their parent's children.
        public void PlaceInFront(VisualElement sibling)
        {
            var list = _parent._children;
            list.Remove(this);
            list.Insert(list.IndexOf(sibling) + 1, this);
        }

        void Detach()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent = null;
        }

        /// Empty names are skipped (a class string with doubled spaces splits into some).
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || _classes.Contains(className)) return;
            _classes.Add(className);
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);

        public bool ClassListContains(string className) => _classes.Contains(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        /// Nothing is painted here.
        public void MarkDirtyRepaint()
        {
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks ??= new Dictionary<Type, Delegate>();
            _callbacks.TryGetValue(typeof(TEventType), out var d);
            _callbacks[typeof(TEventType)] = Delegate.Combine(d, callback);
        }

        internal void Send<TEventType>(TEventType evt) where TEventType : EventBase<TEventType>, new()
        {
            if (_callbacks != null && _callbacks.TryGetValue(typeof(TEventType), out var d))
                ((EventCallback<TEventType>)d)(evt);
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
    }

    public class Label : TextElement
    {
        public Label(string text)
        {
            this.text = text;
        }
    }
}
