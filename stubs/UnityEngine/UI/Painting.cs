// Stand-in for Unity (headless .NET build): not the engine. Vector drawing types; nothing is drawn.
namespace UnityEngine.UIElements
{
    public enum ArcDirection
    {
        Clockwise,
        CounterClockwise,
    }

    public enum FillRule
    {
        NonZero,
        OddEven,
    }

    public enum LineCap
    {
        Butt,
        Round,
    }

    public enum LineJoin
    {
        Miter,
        Bevel,
        Round,
    }

    /// <summary>Un angle en degrés ; un float nu vaut des degrés.</summary>
    public struct Angle
    {
        internal float degrees;

        public static Angle Degrees(float v) => new Angle { degrees = v };

        public static implicit operator Angle(float v) => Degrees(v);
    }

    /// <summary>Holds the pen settings; every path call is a no-op.</summary>
    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; }
        public Color fillColor { get; set; }
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Stroke() { }
    }

    public struct Vertex
    {
        /// Z of flat UI geometry; any value does here, nothing is rasterised.
        public static readonly float nearZ = 0f;

        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public class MeshWriteData
    {
        public void SetNextVertex(Vertex vertex) { }
        public void SetNextIndex(ushort index) { }
    }

    /// <summary>Never handed to a generateVisualContent delegate here: no repaint pass runs.</summary>
    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData();
    }
}
