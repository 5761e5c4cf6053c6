/*
 * Builds antialiased flat 2D geometry for UI Toolkit. Begin binds the single shared instance to a
 * context and clears its lists. Fill, Stroke, Line and Dot then append vertices and 16-bit
 * indices, and End flushes whatever remains as one untextured mesh. Every fill and stroke first
 * runs its points through Prepare, which caps, orders and deduplicates them. Room flushes early
 * when the next shape would push the batch past FlushAt vertices. Begin clears both lists, so a
 * second Begin before End drops the first batch. The static shape builders, Offset and Clip only
 * write into caller arrays and need no Begin.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>
    /// Flat 2D ink: plates, cards, marks. Solid and gradient fills and strokes tessellated into
    /// UI Toolkit vector content, with a soft one-pixel fringe for anti-aliasing. One shared
    /// instance collects the geometry between <see cref="Begin"/> and <see cref="End"/> and
    /// flushes it to the context in batches, before the vertex count outgrows 16-bit indices.
    /// </summary>
    public sealed class Ink
    {
        /// <summary>
        /// The most points any shape may have; Prepare drops the rest. The work arrays have eight
        /// spare slots.
        /// </summary>
        public const int MaxPoints = 96;
        /// <summary>
        /// Room keeps each batch at 60000 vertices or fewer, below the 65536 a ushort index can
        /// address.
        /// </summary>
        private const int FlushAt = 60000;

        private static readonly Ink Shared = new Ink();

        /// <summary>
        /// One device pixel in drawing units. The fringe width, the thin-shape limit and Dot's grid
        /// all scale with it.
        /// </summary>
        public static float Pixel = 1f;

        private MeshGenerationContext _context;
        /// <summary>
        /// Set by Seam, and cleared by NoSeam and by every Begin.
        /// </summary>
        private bool _seam;
        private Vector2 _seamOrigin;
        private Vector2 _seamNormal;

        private readonly List<Vertex> _vertices = new List<Vertex>(2048);
        private readonly List<ushort> _indices = new List<ushort>(4096);

        /// <summary>
        /// Prepare writes the cleaned outline into _a, and offsets go into _b, _c and _d. Line
        /// builds its quad in _d, which Fill copies into _a before touching anything else.
        /// </summary>
        private readonly Vector2[] _a = new Vector2[MaxPoints + 8];
        private readonly Vector2[] _b = new Vector2[MaxPoints + 8];
        private readonly Vector2[] _c = new Vector2[MaxPoints + 8];
        private readonly Vector2[] _d = new Vector2[MaxPoints + 8];
        /// <summary>
        /// Per-edge fringe distances that Fill passes to OffsetEdges.
        /// </summary>
        private readonly float[] _edge = new float[MaxPoints + 8];

        private Ink()
        {
        }

        /// <summary>
        /// Marks the straight line, through origin and across normal, where the next shapes meet
        /// a shape drawn before them. Edges lying on that line get no fringe, so the two shapes
        /// join without a faint seam; the other edges keep theirs. Use <see cref="NoSeam"/> to
        /// clear it.
        /// </summary>
        public void Seam(Vector2 origin, Vector2 normal)
        {
            _seam = true;
            _seamOrigin = origin;
            // The normal is normalized so the 0.05 on-line test in Fill measures real distance.
            _seamNormal = normal.normalized;
        }

        public void NoSeam()
        {
            _seam = false;
        }

        public static Ink Begin(MeshGenerationContext context)
        {
            Shared._context = context;
            // A seam never carries over from a previous batch.
            Shared._seam = false;
            Shared._vertices.Clear();
            Shared._indices.Clear();
            return Shared;
        }

        public void End()
        {
            Flush();
            _context = null;
        }

        private void Flush()
        {
            // An empty batch allocates nothing; the lists are cleared either way.
            if (_indices.Count > 0)
            {
                // A null texture means flat vertex colours only.
                var mesh = _context.Allocate(_vertices.Count, _indices.Count, null);
                for (int i = 0; i < _vertices.Count; i++) mesh.SetNextVertex(_vertices[i]);
                for (int i = 0; i < _indices.Count; i++) mesh.SetNextIndex(_indices[i]);
            }
            _vertices.Clear();
            _indices.Clear();
        }

        private void Room(int vertices)
        {
            // Every shape calls this before recording its first vertex index. A flush therefore
            // never splits a shape, and its indices, which are absolute positions in _vertices,
            // stay valid.
            if (_vertices.Count + vertices > FlushAt) Flush();
        }

        private int Add(Vector2 p, Color32 c)
        {
            _vertices.Add(new Vertex
            {
                position = new Vector3(p.x, p.y, Vertex.nearZ),
                tint = c,
            });
            // The returned index is what Triangle refers to.
            return _vertices.Count - 1;
        }

        private void Triangle(int a, int b, int c)
        {
            _indices.Add((ushort)a);
            _indices.Add((ushort)b);
            _indices.Add((ushort)c);
        }

        /// <summary>
        /// Fan triangulation: exact for convex shapes. Winding is normalized first, from the
        /// shoelace sum, so either winding can be passed.
        /// </summary>
        public void Fill(Vector2[] points, int count, Color color)
        {
            Fill(points, count, color, color, Vector2.zero, Vector2.zero);
        }

        public void Fill(Vector2[] points, int count, Color from, Color to, Vector2 g0, Vector2 g1)
        {
            int n = Prepare(points, count, _a);
            // Deduplication can leave fewer than three points. A gradient that is clear at both
            // ends draws nothing.
            if (n < 3 || (from.a <= 0f && to.a <= 0f)) return;

            // Room for an inner and an outer ring of n vertices each.
            Room(n * 2);
            Vector2 axis = g1 - g0;
            // Dividing by the squared length turns the dot product into a 0..1 parameter. A zero
            // axis, as in solid fills, gives inv 0, and Shade then uses from.
            float inv = axis.sqrMagnitude > 1e-6f ? 1f / axis.sqrMagnitude : 0f;
            float pixel = Pixel;

            // A shape this thin is drawn as it is, without the fringe, so that it doesn't
            // fade away to nothing.
            if (Thin(_a, n, pixel * 3f))
            {
                // A plain fan at full alpha, with no fringe ring.
                int at = _vertices.Count;
                for (int i = 0; i < n; i++) Add(_a[i], Shade(_a[i], from, to, g0, axis, inv, 1f));
                for (int i = 1; i < n - 1; i++) Triangle(at, at + i, at + i + 1);
                return;
            }

            if (_seam)
            {
                for (int i = 0; i < n; i++)
                {
                    Vector2 p = _a[i];
                    Vector2 q = _a[(i + 1) % n];
                    // An edge counts as on the seam only when both of its endpoints lie within
                    // 0.05 units of the seam line.
                    bool on = Mathf.Abs(Vector2.Dot(p - _seamOrigin, _seamNormal)) < 0.05f
                        && Mathf.Abs(Vector2.Dot(q - _seamOrigin, _seamNormal)) < 0.05f;
                    // A zero distance keeps the edge on its line in both copies, so the fringe
                    // band along it has no width.
                    _edge[i] = on ? 0f : pixel * 0.5f;
                }
                OffsetEdges(_a, n, _edge, -1f, _b);
                OffsetEdges(_a, n, _edge, 1f, _c);
            }
            else
            {
                // Prepare fixed the winding, so positive offsets point outward. The inner copy
                // sits half a pixel in and the outer half a pixel out, making a one-pixel alpha
                // ramp centred on the true outline.
                Offset(_a, n, -pixel * 0.5f, _b);
                Offset(_a, n, pixel * 0.5f, _c);
            }

            int innerAt = _vertices.Count;
            for (int i = 0; i < n; i++) Add(_b[i], Shade(_b[i], from, to, g0, axis, inv, 1f));
            int outerAt = _vertices.Count;
            // Outer vertices get zero alpha.
            for (int i = 0; i < n; i++) Add(_c[i], Shade(_c[i], from, to, g0, axis, inv, 0f));

            // The interior is a fan over the inner ring; Band then joins the inner ring to the
            // outer one to form the fringe.
            for (int i = 1; i < n - 1; i++) Triangle(innerAt, innerAt + i, innerAt + i + 1);
            Band(innerAt, outerAt, n);
        }

        /// <summary>
        /// A closed stroke along the outline. Width is in pixels; a stroke no wider than a pixel
        /// fades its alpha instead. <paramref name="at"/> slides it along the edge normals.
        /// </summary>
        public void Stroke(Vector2[] points, int count, float width, Color color, float at = 0f)
        {
            int n = Prepare(points, count, _a);
            if (n < 3 || color.a <= 0f || width <= 0f) return;

            Room(n * 4);
            float pixel = Pixel;
            Color32 on = color;
            Color32 off = new Color(color.r, color.g, color.b, 0f);
            // For width 0.5 and pixel 1, alpha is halved. The rings sit at +0.5 (clear), -0.25
            // (core) and -1 (clear) along the normals.
            if (width <= pixel)
            {
                on = new Color(color.r, color.g, color.b, color.a * width / pixel);
                Offset(_a, n, at + pixel * 0.5f, _b);
                Offset(_a, n, at - width * 0.5f, _c);
                Offset(_a, n, at - width - pixel * 0.5f, _d);
                int fade = Ring(_b, n, off);
                int core = Ring(_c, n, on);
                int clear = Ring(_d, n, off);
                Band(core, fade, n);
                Band(clear, core, n);
                return;
            }

            // For width 4 and pixel 1, the rings sit at 0.5, -0.5, -3.5 and -4.5. The stroke
            // therefore lies inside the outline, from 0 to -width, with one-pixel ramps centred on
            // each side; a positive at moves it outward.
            Offset(_a, n, at + pixel * 0.5f, _b);
            int outer = Ring(_b, n, off);
            Offset(_a, n, at - pixel * 0.5f, _b);
            int outerEdge = Ring(_b, n, on);
            Offset(_a, n, at - width + pixel * 0.5f, _b);
            int innerEdge = Ring(_b, n, on);
            Offset(_a, n, at - width - pixel * 0.5f, _b);
            int inner = Ring(_b, n, off);

            // Three bands: the outer ramp, the solid core and the inner ramp.
            Band(outerEdge, outer, n);
            Band(innerEdge, outerEdge, n);
            Band(inner, innerEdge, n);
        }

        /// <summary>
        /// A straight segment as a quad.
        /// </summary>
        public void Line(Vector2 from, Vector2 to, float width, Color color)
        {
            Vector2 d = to - from;
            float l = d.magnitude;
            if (l < 1e-4f) return;
            d /= l;
            // The perpendicular is scaled to half the width, and the corners sit on either side of
            // both ends.
            Vector2 n = new Vector2(d.y, -d.x) * (width * 0.5f);
            _d[0] = from + n;
            _d[1] = to + n;
            _d[2] = to - n;
            _d[3] = from - n;
            // The quad gets the fringe unless its axis-aligned box is under three pixels in either
            // direction, so thin diagonal lines keep it.
            Fill(_d, 4, color);
        }

        /// <summary>
        /// A square dot, cut on the device-pixel grid for pixel art.
        /// </summary>
        public void Dot(float x, float y, float size, Color32 color)
        {
            Room(4);
            float pixel = Pixel;
            float half = size * 0.5f;
            // Example with pixel 2, x 5.2 and size 4: left is round(1.6)*2 = 4, the span is
            // round(2)*2 = 4, and right is 8.
            float left = Mathf.Round((x - half) / pixel) * pixel;
            float bottom = Mathf.Round((y - half) / pixel) * pixel;
            // A size under half a pixel still covers one whole pixel.
            float right = left + Mathf.Max(pixel, Mathf.Round(size / pixel) * pixel);
            float top = bottom + Mathf.Max(pixel, Mathf.Round(size / pixel) * pixel);
            int at = _vertices.Count;
            Add(new Vector2(left, bottom), color);
            Add(new Vector2(right, bottom), color);
            Add(new Vector2(right, top), color);
            Add(new Vector2(left, top), color);
            // Two triangles with no fringe, keeping hard pixel edges.
            Triangle(at, at + 1, at + 2);
            Triangle(at, at + 2, at + 3);
        }

        private int Ring(Vector2[] points, int n, Color32 color)
        {
            int at = _vertices.Count;
            for (int i = 0; i < n; i++) Add(points[i], color);
            return at;
        }

        /// <summary>
        /// Both rings must have n vertices in matching order; the modulo closes the loop with the
        /// edge from the last vertex back to the first.
        /// </summary>
        private void Band(int inner, int outer, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Each edge gets two triangles spanning the gap between the inner and outer rings.
                int j = (i + 1) % n;
                Triangle(inner + i, outer + i, outer + j);
                Triangle(inner + i, outer + j, inner + j);
            }
        }

        private static Color32 Shade(Vector2 p, Color from, Color to, Vector2 g0, Vector2 axis, float inv, float alpha)
        {
            // With g0 at (0,0) and g1 at (0,100), a point at y 25 gets t 0.25. The clamp makes
            // points past g1 keep to. Passing alpha 0 clears the fringe's outer ring.
            Color c = inv > 0f ? Color.LerpUnclamped(from, to, Mathf.Clamp01(Vector2.Dot(p - g0, axis) * inv)) : from;
            c.a *= alpha;
            return c;
        }

        private static int Prepare(Vector2[] src, int count, Vector2[] dst)
        {
            // Points beyond MaxPoints are silently dropped.
            if (count > MaxPoints) count = MaxPoints;
            float signed = 0f;
            for (int i = 0; i < count; i++)
            {
                Vector2 p = src[i];
                // The sum is twice the signed area. A negative sum means the opposite winding, so
                // the points are read backwards.
                Vector2 q = src[(i + 1) % count];
                signed += p.x * q.y - q.x * p.y;
            }
            int m = 0;
            for (int i = 0; i < count; i++)
            {
                Vector2 p = signed >= 0f ? src[i] : src[count - 1 - i];
                // A point within 0.01 of the previous kept point is skipped.
                if (m > 0 && (p - dst[m - 1]).sqrMagnitude < 1e-4f) continue;
                dst[m++] = p;
            }
            while (m > 1 && (dst[m - 1] - dst[0]).sqrMagnitude < 1e-4f) m--;
            // Can be below 3 when the input collapses; every caller checks for this.
            return m;
        }

        private static bool Thin(Vector2[] p, int n, float limit)
        {
            float x0 = p[0].x, x1 = p[0].x, y0 = p[0].y, y1 = p[0].y;
            for (int i = 1; i < n; i++)
            {
                x0 = Mathf.Min(x0, p[i].x);
                x1 = Mathf.Max(x1, p[i].x);
                y0 = Mathf.Min(y0, p[i].y);
                y1 = Mathf.Max(y1, p[i].y);
            }
            // A shape counts as thin if either side of its axis-aligned box is under the limit.
            return x1 - x0 < limit || y1 - y0 < limit;
        }

        /// <summary>
        /// Offsets every vertex along the bisector of its two edge normals, which keeps a
        /// constant perpendicular distance from the original edges. The mitre is limited, so
        /// sharp corners don't shoot out into spikes.
        /// </summary>
        public static void Offset(Vector2[] src, int n, float distance, Vector2[] dst)
        {
            for (int i = 0; i < n; i++)
            {
                Vector2 prev = src[(i + n - 1) % n];
                Vector2 cur = src[i];
                Vector2 next = src[(i + 1) % n];
                Vector2 d0 = (cur - prev).normalized;
                Vector2 d1 = (next - cur).normalized;
                Vector2 n0 = new Vector2(d0.y, -d0.x);
                Vector2 n1 = new Vector2(d1.y, -d1.x);
                // Each normal's component of n0 + n1 is 1 + c, so dividing by it gives
                // perpendicular distance. At a square corner, c is 0 and the vertex moves by (n0 +
                // n1) * d. The 0.25 floor caps corners whose normals differ by more than about 139
                // degrees.
                float scale = Mathf.Max(0.25f, 1f + Vector2.Dot(n0, n1));
                dst[i] = cur + (n0 + n1) * (distance / scale);
            }
        }

        /// <summary>
        /// Like <see cref="Offset"/>, but each edge moves by its own entry in
        /// <paramref name="distance"/>, so an edge with a zero entry stays on its line.
        /// <paramref name="sign"/> is -1 for the inner copy, 1 for the outer one.
        /// </summary>
        private static void OffsetEdges(Vector2[] src, int n, float[] distance, float sign, Vector2[] dst)
        {
            for (int i = 0; i < n; i++)
            {
                int i0 = (i + n - 1) % n;
                Vector2 cur = src[i];
                Vector2 d0 = (cur - src[i0]).normalized;
                Vector2 d1 = (src[(i + 1) % n] - cur).normalized;
                Vector2 n0 = new Vector2(d0.y, -d0.x);
                Vector2 n1 = new Vector2(d1.y, -d1.x);
                float a = distance[i0] * sign;
                float b = distance[i] * sign;
                float c = Vector2.Dot(n0, n1);
                float det = 1f - c * c;
                // When the normals are nearly parallel (|c| above about 0.975), det is too small
                // to divide by, so the two offsets are averaged instead.
                if (det < 0.05f)
                {
                    dst[i] = cur + (n0 * a + n1 * b) * 0.5f;
                    continue;
                }
                // This solves dot(offset, n0) = a and dot(offset, n1) = b, so the vertex keeps
                // distance a from the previous edge's line and b from the next. With c 0, this
                // reduces to a*n0 + b*n1.
                dst[i] = cur + n0 * ((a - c * b) / det) + n1 * ((b - c * a) / det);
            }
        }

        /// <summary>
        /// Sutherland-Hodgman clip against the half-plane through origin on the side the
        /// normal points to.
        /// </summary>
        public static int Clip(Vector2[] src, int n, Vector2 origin, Vector2 normal, Vector2[] dst)
        {
            int m = 0;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = src[i];
                Vector2 b = src[(i + 1) % n];
                float da = Vector2.Dot(a - origin, normal);
                float db = Vector2.Dot(b - origin, normal);
                // A vertex on the kept side, including one exactly on the line, stays.
                if (da >= 0f) dst[m++] = a;
                // When the edge crosses the line, the crossing point is added at fraction da/(da -
                // db) along it. A convex shape can grow by one point.
                if ((da >= 0f) != (db >= 0f)) dst[m++] = a + (b - a) * (da / (da - db));
            }
            return m;
        }

        public static int PlateShape(Rect r, float slant, float cut, Vector2[] dst)
        {
            // A positive slant shifts the top edge right by slant, and a negative one mirrors
            // this. Both horizontal edges are w - |slant| long.
            if (slant > 0f)
            {
                dst[0] = new Vector2(r.xMin + slant, r.yMin);
                dst[1] = new Vector2(r.xMax, r.yMin);
                dst[2] = new Vector2(r.xMax - slant, r.yMax);
                dst[3] = new Vector2(r.xMin, r.yMax);
                return 4;
            }
            // The top-right corner moves left and the bottom-left corner moves right, so the shape
            // leans the other way.
            if (slant < 0f)
            {
                dst[0] = new Vector2(r.xMin, r.yMin);
                dst[1] = new Vector2(r.xMax + slant, r.yMin);
                dst[2] = new Vector2(r.xMax, r.yMax);
                dst[3] = new Vector2(r.xMin - slant, r.yMax);
                return 4;
            }
            // The cut only applies with zero slant. It is capped at half the shorter side, and
            // values of 0.5 or less give the plain rectangle.
            cut = Mathf.Min(cut, Mathf.Min(r.width, r.height) * 0.5f);
            if (cut > 0.5f)
            {
                // A hexagon with the top-left and bottom-right corners cut off.
                dst[0] = new Vector2(r.xMin + cut, r.yMin);
                dst[1] = new Vector2(r.xMax, r.yMin);
                dst[2] = new Vector2(r.xMax, r.yMax - cut);
                dst[3] = new Vector2(r.xMax - cut, r.yMax);
                dst[4] = new Vector2(r.xMin, r.yMax);
                dst[5] = new Vector2(r.xMin, r.yMin + cut);
                return 6;
            }
            dst[0] = new Vector2(r.xMin, r.yMin);
            dst[1] = new Vector2(r.xMax, r.yMin);
            dst[2] = new Vector2(r.xMax, r.yMax);
            dst[3] = new Vector2(r.xMin, r.yMax);
            return 4;
        }

        public static int DiamondShape(Rect r, Vector2[] dst)
        {
            Vector2 c = r.center;
            // The midpoints of the top, right, bottom and left edges, in that order.
            dst[0] = new Vector2(c.x, r.yMin);
            dst[1] = new Vector2(r.xMax, c.y);
            dst[2] = new Vector2(c.x, r.yMax);
            dst[3] = new Vector2(r.xMin, c.y);
            return 4;
        }

        public static int CircleShape(Vector2 center, float radius, int segments, Vector2[] dst)
        {
            // The segment count is clamped to 8..MaxPoints, and dst needs that many slots.
            segments = Mathf.Clamp(segments, 8, MaxPoints);
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                dst[i] = new Vector2(center.x + Mathf.Cos(a) * radius, center.y + Mathf.Sin(a) * radius);
            }
            return segments;
        }
    }
}
