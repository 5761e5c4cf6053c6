using System;

namespace MySwarm.Core
{
    /// <summary>
    /// Vecteur 2D du sol (X, Y), en float. Immuable.
    /// </summary>
    public readonly struct Vec2
    {
        public readonly float X;
        public readonly float Y;

        public static readonly Vec2 Zero = new Vec2(0f, 0f);
        public static readonly Vec2 UnitX = new Vec2(1f, 0f);
        public static readonly Vec2 UnitY = new Vec2(0f, 1f);

        public Vec2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float LengthSq => X * X + Y * Y;

        public float Length => MathF.Sqrt(X * X + Y * Y);

        /// <summary>
        /// The vector turned a quarter counter-clockwise: (-Y, X).
        /// </summary>
        public Vec2 Perp => new Vec2(-Y, X);

        /// <summary>
        /// Unit vector of the same direction, or <paramref name="fallback"/> when the length is zero.
        /// </summary>
        public Vec2 NormalizedOr(Vec2 fallback)
        {
            float len = Length;
            if (len <= 0f) return fallback;
            return new Vec2(X / len, Y / len);
        }

        /// <summary>
        /// Turned by <paramref name="radians"/>, counter-clockwise for positive angles (DetMath, deterministic).
        /// </summary>
        public Vec2 Rotated(float radians)
        {
            float c = DetMath.Cos(radians);
            float s = DetMath.Sin(radians);
            return new Vec2(X * c - Y * s, X * s + Y * c);
        }

        /// <summary>
        /// Shortened to <paramref name="max"/> when longer, else unchanged.
        /// </summary>
        public Vec2 ClampLength(float max)
        {
            float sq = LengthSq;
            if (sq <= max * max) return this;
            float k = max / MathF.Sqrt(sq);
            return new Vec2(X * k, Y * k);
        }

        public static float Distance(Vec2 a, Vec2 b) => (a - b).Length;

        public static float Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;

        /// <summary>
        /// a.X * b.Y - a.Y * b.X : positive when b is counter-clockwise from a.
        /// </summary>
        public static float Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;

        public static Vec2 Lerp(Vec2 a, Vec2 b, float t) => new Vec2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

        /// <summary>
        /// (cos, sin) of the angle, via DetMath.
        /// </summary>
        public static Vec2 FromAngle(float radians) => new Vec2(DetMath.Cos(radians), DetMath.Sin(radians));

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);

        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);

        public static Vec2 operator -(Vec2 a) => new Vec2(-a.X, -a.Y);

        public static Vec2 operator *(Vec2 a, float k) => new Vec2(a.X * k, a.Y * k);
    }
}
