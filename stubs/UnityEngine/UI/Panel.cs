// Stand-in for Unity (headless .NET build): not the engine. UIDocument, its panel, and the host's UI entry points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IPanel : IDisposable
    {
    }

    /// <summary>One document's panel: height 1080 units, width following the screen's aspect.</summary>
    internal sealed class Panel : IPanel
    {
        internal const float Height = 1080f;

        internal readonly UIDocument document;

        internal Panel(UIDocument document)
        {
            this.document = document;
        }

        internal static float Width => Screen.width * Height / Screen.height;

        public void Dispose()
        {
        }
    }

    public sealed class PanelSettings : ScriptableObject
    {
    }

    /// <summary>
    /// Creates its root when first enabled (so after panelSettings was set on an inactive object);
    /// while enabled it is one of the live documents the host lays out and prints.
    /// </summary>
    public sealed class UIDocument : MonoBehaviour
    {
        static readonly List<UIDocument> Live = new List<UIDocument>();

        VisualElement _root;

        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }
        public VisualElement rootVisualElement => _root;

        void OnEnable()
        {
            if (_root == null) _root = new VisualElement { _panel = new Panel(this) };
            if (!Live.Contains(this)) Live.Add(this);
        }

        void OnDisable() => Live.Remove(this);

        void OnDestroy() => Live.Remove(this);

        /// The enabled documents by sortingOrder (back to front), equal orders in enabling order.
        internal static List<UIDocument> LiveDocuments() => Live.OrderBy(d => d.sortingOrder).ToList();

        /// The UI layout pass the host runs between the Update and LateUpdate stages.
        internal static void LayoutAll()
        {
            float width = Panel.Width;
            foreach (var document in LiveDocuments())
                Layout.Run(document._root, width, Panel.Height);
        }
    }

    public static class RuntimePanelUtils
    {
        /// Through the camera to screen pixels, then to panel units (y down, 1080 high).
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 p = camera.WorldToScreenPoint(worldPosition);
            float scale = Panel.Height / Screen.height;
            return new Vector2(p.x * scale, (Screen.height - p.y) * scale);
        }
    }
}
