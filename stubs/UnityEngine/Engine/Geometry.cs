// Stand-in for Unity (headless .NET build): not the engine. Rect, Bounds, Ray and Plane as the scripts use them.
using System;

namespace UnityEngine
{
    /// <summary>Rectangle (x, y, largeur, hauteur) ; Contains est semi-ouvert : bords min inclus, bords max exclus.</summary>
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        /// Setting xMin or yMin keeps the opposite edge.
        public float xMin
        {
            get => x;
            set
            {
                float max = xMax;
                x = value;
                width = max - value;
            }
        }

        public float yMin
        {
            get => y;
            set
            {
                float max = yMax;
                y = value;
                height = max - value;
            }
        }

        public float xMax
        {
            get => x + width;
            set => width = value - x;
        }

        public float yMax
        {
            get => y + height;
            set => height = value - y;
        }

        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);

        public bool Contains(Vector2 point) =>
            point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public static bool operator ==(Rect a, Rect b) =>
            a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;

        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public override bool Equals(object other) => other is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => FormattableString.Invariant($"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})");
    }

    /// <summary>Boîte alignée sur les axes (centre et demi-tailles).</summary>
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }

        public Vector3 size
        {
            get => extents * 2f;
            set => extents = value * 0.5f;
        }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }
    }

    /// <summary>Demi-droite ; la direction est normalisée à la construction.</summary>
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
    }

    /// <summary>Plan (normale, distance à l'origine) ; seuls des tableaux en sont faits (plans de visibilité).</summary>
    public struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }
}
