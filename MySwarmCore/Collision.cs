using System;

namespace MySwarm.Core
{
    /// <summary>
    /// Tests de contact entre cercles et zones (<see cref="Shape"/>). Plain float arithmetic only, so
    /// every peer gets the same answer.
    /// </summary>
    public static class Collision
    {
        /// <summary>
        /// Signed distance from p to the shape's edge: negative inside, zero on the edge, and
        /// continuous everywhere (the bot follows its gradient).
        /// </summary>
        public static float Sdf(in Shape shape, Vec2 p)
        {
            Vec2 d = p - shape.Center;
            switch (shape.Kind)
            {
                case ShapeKind.Segment:
                {
                    Vec2 ab = shape.End - shape.Center;
                    float len2 = ab.LengthSq;
                    float t = len2 > 0f ? MathUtil.Clamp01(Vec2.Dot(d, ab) / len2) : 0f;
                    return (d - ab * t).Length - shape.Radius;
                }
                case ShapeKind.Lane:
                {
                    float qx = MathF.Abs(Vec2.Dot(d, shape.Dir)) - shape.HalfLength;
                    float qy = MathF.Abs(Vec2.Cross(shape.Dir, d)) - shape.HalfWidth;
                    float outside = new Vec2(MathF.Max(qx, 0f), MathF.Max(qy, 0f)).Length;
                    return outside + MathF.Min(MathF.Max(qx, qy), 0f);
                }
                case ShapeKind.Sector:
                {
                    // Repère du cône : x en travers (replié), y le long de l'axe.
                    float px = MathF.Abs(Vec2.Cross(shape.Dir, d));
                    float py = Vec2.Dot(d, shape.Dir);
                    float sx = DetMath.Sin(shape.HalfAngle);
                    float cy = DetMath.Cos(shape.HalfAngle);
                    float l = MathF.Sqrt(px * px + py * py) - shape.Radius;
                    float k = MathUtil.Clamp(px * sx + py * cy, 0f, shape.Radius);
                    float m = new Vec2(px - sx * k, py - cy * k).Length;
                    return MathF.Max(l, cy * px - sx * py > 0f ? m : -m);
                }
                case ShapeKind.Ring:
                {
                    float half = (shape.Radius - shape.Inner) * 0.5f;
                    return MathF.Abs(d.Length - (shape.Inner + half)) - half;
                }
                default:
                    return d.Length - shape.Radius;
            }
        }

        /// <summary>
        /// True when the circle (center, radius) touches the shape.
        /// </summary>
        public static bool Overlaps(in Shape shape, Vec2 center, float radius) => Sdf(in shape, center) < radius;

        public static bool CirclesOverlap(Vec2 a, float ra, Vec2 b, float rb)
        {
            float r = ra + rb;
            return (b - a).LengthSq < r * r;
        }

        /// <summary>
        /// Two circles moving in a straight line over one tick (a0 → a1, b0 → b1). True when they
        /// touch for some t in [0, 1]; t is the first contact, 0 when they already overlap.
        /// </summary>
        public static bool SweepCircles(Vec2 a0, Vec2 a1, float ra, Vec2 b0, Vec2 b1, float rb, out float t)
        {
            Vec2 d = b0 - a0;
            Vec2 v = (b1 - b0) - (a1 - a0);
            float r = ra + rb;
            float c = d.LengthSq - r * r;
            t = 0f;
            if (c < 0f) return true;
            float a = v.LengthSq;
            float b = Vec2.Dot(d, v);
            if (a <= 0f || b >= 0f) return false; // immobiles l'un pour l'autre, ou qui s'éloignent
            float disc = b * b - a * c;
            if (disc < 0f) return false;
            t = (-b - MathF.Sqrt(disc)) / a;
            return t <= 1f;
        }
    }
}
