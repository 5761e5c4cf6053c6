namespace MySwarm.Core
{
    /// <summary>
    /// Zone d'une frappe ou d'un danger au sol. Les champs lus dépendent de <see cref="Kind"/> :
    /// Circle (Center, Radius), Segment (capsule de Center à End, Radius),
    /// Lane (Center = milieu, Dir, HalfLength, HalfWidth), Sector (Center, Dir, Radius, HalfAngle),
    /// Ring (Center, Inner, Radius = bord extérieur).
    /// </summary>
    public struct Shape
    {
        public ShapeKind Kind;
        public Vec2 Center;
        public Vec2 Dir;
        public Vec2 End;
        public float Radius;
        public float HalfLength;
        public float HalfWidth;
        public float HalfAngle;
        public float Inner;

        public static Shape Circle(Vec2 center, float radius) =>
            new Shape { Kind = ShapeKind.Circle, Center = center, Radius = radius };

        /// <summary>
        /// Capsule from a to b (kind Segment: Center = a, End = b).
        /// </summary>
        public static Shape Capsule(Vec2 a, Vec2 b, float radius) =>
            new Shape { Kind = ShapeKind.Segment, Center = a, End = b, Radius = radius };

        /// <summary>
        /// Rectangle starting at origin, length along dir, width across (full sizes).
        /// </summary>
        public static Shape Lane(Vec2 origin, Vec2 dir, float length, float width)
        {
            Vec2 d = dir.NormalizedOr(Vec2.UnitX);
            return new Shape
            {
                Kind = ShapeKind.Lane,
                Center = origin + d * (length * 0.5f),
                Dir = d,
                HalfLength = length * 0.5f,
                HalfWidth = width * 0.5f,
            };
        }

        /// <summary>
        /// Cone from origin toward dir, half-angle in radians.
        /// </summary>
        public static Shape Sector(Vec2 origin, Vec2 dir, float radius, float halfAngle) =>
            new Shape { Kind = ShapeKind.Sector, Center = origin, Dir = dir.NormalizedOr(Vec2.UnitX), Radius = radius, HalfAngle = halfAngle };

        public static Shape Ring(Vec2 center, float inner, float outer) =>
            new Shape { Kind = ShapeKind.Ring, Center = center, Inner = inner, Radius = outer };
    }
}
