/*
 * Scatters instanced grass tufts over the ground and draws them, using a GroundMask that describes
 * the ground as signed-distance fields. GroundMask combines circles, boxes and square frames into
 * a stone field, adds a gravel zone, rake distance to rocks and a meadow tint, and Pixels packs
 * these into four RGBA channels. GrassField samples a jittered grid, keeps the points the mask
 * calls grass and no obstacle covers, and buckets them into square cells split into batches with
 * bounds. Draw culls those batches against the camera frustum each call, and Dispose destroys the
 * generated mesh.
 */
using MySwarm.App;
using UnityEngine;
using UnityEngine.Rendering;
using Obstacle = MySwarm.Sim.Obstacle;
using ObstacleKind = MySwarm.Sim.ObstacleKind;

namespace MySwarm.Presentation
{
    /// <summary>Reusable world decorations.</summary>
    public sealed class GrassField
    {
        /// <summary>
        /// Cell is the side of one culling bucket and Step the spacing of the jittered sampling
        /// grid, both in ground units.
        /// </summary>
        const float Cell = 10f, Step = 0.45f;

        /// <summary>
        /// Largest instance array handed to one instanced draw, so each bucket is cut into arrays
        /// of at most this many matrices.
        /// </summary>
        const int Batch = 1023;

        /// <summary>Gets the number of grass tufts placed.</summary>
        public int Count { get; private set; }

        readonly Material _material;
        readonly Mesh _mesh;
        /// <summary>
        /// Parallel to _bounds: entry i holds the matrices of one batch and _bounds[i] the world
        /// box used to cull it.
        /// </summary>
        readonly System.Collections.Generic.List<Matrix4x4[]> _cells = new();
        readonly System.Collections.Generic.List<Bounds> _bounds = new();
        /// <summary>
        /// Reused by Draw so computing the frustum planes allocates no array per frame.
        /// </summary>
        readonly Plane[] _planes = new Plane[6];

        
        /// <summary>Initializes a new instance of <see cref="GrassField"/>.</summary>
        /// <param name="material">
        /// Value of material.
        /// </param>
        /// <param name="mask">
        /// Value of mask.
        /// </param>
        /// <param name="obstacles">
        /// Collection of obstacles.
        /// </param>
        public GrassField(Material material, GroundMask mask, Obstacle[] obstacles)
        {
            _material = material;
            // With no material or mask the field stays empty and Draw returns at once.
            if (material == null || mask == null) return;
            _mesh = Clump();
            float a = mask.Platform - 1.3f;
            // Cells and grid steps per side cover the square from -a to a. For example, if
            // Platform were 50, a is 48.7, giving 10 cells per side and 217 steps per side.
            int cpc = Mathf.CeilToInt(a * 2f / Cell);
            var cells = new System.Collections.Generic.List<Matrix4x4>[cpc * cpc];
            // Fixed seeds make the layout repeat for the same mask and obstacles. The vertical
            // scale is drawn only for accepted tufts, so a change in which points pass shifts the
            // random sequence for every later tuft.
            var rnd = new System.Random(4242);
            int spc = Mathf.CeilToInt(a * 2f / Step);
            for (int j = 0; j < spc; j++)
            for (int i = 0; i < spc; i++)
            {
                // Each sample sits at a random spot inside its grid square, so the last square can
                // reach slightly past a.
                float x = -a + (i + (float)rnd.NextDouble()) * Step, y = -a + (j + (float)rnd.NextDouble()) * Step;
                float yaw = (float)rnd.NextDouble() * 360f, size = 0.75f + 0.55f * (float)rnd.NextDouble();
                if (!mask.IsGrass(x, y, 0.06f) || Blocked(obstacles, x, y)) continue;
                // The clamp keeps samples that the jitter pushes past a in the last cell instead
                // of indexing past the array.
                int cx = Mathf.Clamp(Mathf.FloorToInt((x + a) / Cell), 0, cpc - 1), cy = Mathf.Clamp(Mathf.FloorToInt((y + a) / Cell), 0, cpc - 1);
                (cells[cy * cpc + cx] ??= new System.Collections.Generic.List<Matrix4x4>(512))
                    .Add(Matrix4x4.TRS(GroundMath.ToWorld(x, y, 0f), Quaternion.Euler(0f, yaw, 0f),
                        new Vector3(size, size * (0.8f + 0.4f * (float)rnd.NextDouble()), size)));
                Count++;
            }
            // Buckets left null received no tufts and produce no batch.
            for (int c = 0; c < cells.Length; c++)
                if (cells[c] != null)
                    for (int i = 0; i < cells[c].Count; i += Batch)
                    {
                        // A bucket of 2500 tufts becomes batches of 1023, 1023 and 454.
                        int count = Mathf.Min(Batch, cells[c].Count - i);
                        var m = cells[c].GetRange(i, count).ToArray();
                        var min = new Vector3(float.MaxValue, 0f, float.MaxValue);
                        // Min starts at height 0 and max at 0.5, so each box spans at least that
                        // height. The 0.4 horizontal padding below matches the half width of the
                        // tuft mesh bounds.
                        var max = new Vector3(float.MinValue, 0.5f, float.MinValue);
                        foreach (var t in m) { Vector3 p = t.GetColumn(3); min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                        var bounds = new Bounds();
                        bounds.SetMinMax(min - new Vector3(0.4f, 0f, 0.4f), max + new Vector3(0.4f, 0f, 0.4f));
                        _cells.Add(m); _bounds.Add(bounds);
                    }
        }

        /// <summary>
        /// True when the point lies inside any obstacle disc. A pond's disc is widened by 0.1,
        /// while other kinds use 85 percent of their radius, so grass can grow under their outer
        /// rim.
        /// </summary>
        static bool Blocked(Obstacle[] obstacles, float x, float y)
        {
            if (obstacles == null) return false;
            for (int i = 0; i < obstacles.Length; i++)
            {
                Obstacle r = obstacles[i];
                float dx = x - r.X, dy = y - r.Y;
                float b = r.Kind == ObstacleKind.Pond ? r.Radius + 0.1f : r.Radius * 0.85f;
                if (dx * dx + dy * dy < b * b) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one tuft of 7 blades, each 7 vertices: three left/right pairs up the blade plus a
        /// tip. Each blade has two quads and a tip triangle, five triangles in all.
        /// </summary>
        static Mesh Clump()
        {
            var rnd = new System.Random(77);
            var verts = new System.Collections.Generic.List<Vector3>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            var normals = new System.Collections.Generic.List<Vector3>();
            var tris = new System.Collections.Generic.List<int>();
            const int pts = 3;
            for (int k = 0; k < 7; k++)
            {
                float angle = (float)rnd.NextDouble() * Mathf.PI * 2f, lean = (float)rnd.NextDouble() * 0.16f;
                var base0 = new Vector3(Mathf.Cos(angle) * lean, 0f, Mathf.Sin(angle) * lean);
                float side = (float)rnd.NextDouble() * Mathf.PI * 2f;
                var perp = new Vector3(Mathf.Cos(side), 0f, Mathf.Sin(side));
                var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var tilt = dir * (0.05f + 0.07f * (float)rnd.NextDouble());
                float height = 0.17f + 0.13f * (float)rnd.NextDouble(), width = 0.026f + 0.012f * (float)rnd.NextDouble();
                int start = verts.Count;
                // Heights of the three vertex pairs as fractions of the blade height; the same
                // value is the V coordinate.
                float[] half = { 0f, 0.4f, 0.75f };
                for (int i = 0; i < pts; i++)
                {
                    // The tilt grows with the square of the height fraction, so the blade curves
                    // rather than leaning straight.
                    var centre = base0 + Vector3.up * height * half[i] + tilt * (half[i] * half[i]);
                    // The width narrows toward the top: at fraction 0.75 it is 0.4375 of the base
                    // width.
                    float half2 = width * (1f - 0.75f * half[i]);
                    verts.Add(centre - perp * half2); verts.Add(centre + perp * half2);
                    uvs.Add(new Vector2(0f, half[i])); uvs.Add(new Vector2(1f, half[i]));
                }
                verts.Add(base0 + Vector3.up * height + tilt); uvs.Add(new Vector2(0.5f, 1f));
                // Every normal points up, so blades are lit like the flat ground beneath them.
                for (int i = 0; i < verts.Count - start; i++) normals.Add(Vector3.up);
                for (int i = 0; i < 2; i++)
                {
                    int q = start + i * 2;
                    tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                    tris.Add(q + 1); tris.Add(q + 2); tris.Add(q + 3);
                }
                // Closes the top pair (vertices 4 and 5) to the tip vertex 6.
                tris.Add(start + 4); tris.Add(start + 6); tris.Add(start + 5);
            }
            var mesh = new Mesh { name = "TouffeHerbe" };
            mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            // Bounds are set by hand to a fixed box around the tuft.
            mesh.bounds = new Bounds(new Vector3(0f, 0.2f, 0f), new Vector3(0.8f, 0.5f, 0.8f));
            return mesh;
        }

        public void Draw(Camera camera)
        {
            if (_material == null || _cells.Count == 0 || camera == null) return;
            GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            for (int i = 0; i < _cells.Count; i++)
            {
                if (!GeometryUtility.TestPlanesAABB(_planes, _bounds[i])) continue;
                // Tufts cast no shadows but still receive them.
                var rp = new RenderParams(_material) { worldBounds = _bounds[i], shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true };
                Graphics.RenderMeshInstanced(rp, _mesh, 0, _cells[i]);
            }
        }

        public void Dispose()
        {
            if (_mesh == null) return;
            // Object.Destroy is used in play mode and DestroyImmediate otherwise.
            if (Application.isPlaying) Object.Destroy(_mesh);
            else Object.DestroyImmediate(_mesh);
        }
    }

    /// <summary>The ground is not a single layer but a mask.</summary>
    public sealed class GroundMask
    {
        /// <summary>Distance span covered by the encoded signed-distance channels.</summary>
        public const float Span = 1.2f;

        /// <summary>Maximum distance covered by the rake channel.</summary>
        public const float RakeRange = 5f;

        /// <summary>Extra border added around the platform.</summary>
        public const float Margin = 2f;
        /// <summary>
        /// Circle uses R, Box uses A and B as half extents, and Frame is the ring between a square
        /// of half size A and a smaller one of half size B.
        /// </summary>
        enum Kind : byte { Circle, Box, Frame }
        struct Shape { public Kind Kind; public float X, Y, A, B, R; }
        readonly System.Collections.Generic.List<Shape> _stone = new(128);
        readonly Vector2 _gravelCenter, _gravelHalf;
        readonly bool _garden;
        readonly System.Collections.Generic.List<Vector3> _rocks = new(16), _ponds = new(4);
        /// <summary>
        /// Scale applied to garden coordinates, equal to half over 60, so a half of 60 uses them
        /// unchanged.
        /// </summary>
        readonly float _s;
        /// <summary>Gets the value governing <see cref="GroundMask"/> half.</summary>
        public readonly float Half;
        /// <summary>Gets the value governing <see cref="GroundMask"/> platform.</summary>
        public readonly float Platform;

        /// <summary>Half size of the area covered by the mask.</summary>
        public float Extent => Platform + Margin;

        /// <summary>Composes the structure to the supplied <see cref="GroundMask"/>.</summary>
        /// <param name="half">
        /// Value of half.
        /// </param>
        public GroundMask(float half)
        {
            Half = half;
            Platform = DecorLayout.Platform(half);
            // The garden features are laid out in units of _s, so they follow the map size.
            _s = half / 60f;
            // Below a half of 30 only the base shapes exist, and the gravel, rake and garden
            // meadow parts stay inactive.
            _garden = half >= 30f;
            // Base stone: a central disc, two crossing path strips, a ring from half-1.6 to
            // half+3, and a band of width Span inside the platform edge.
            Add(Kind.Circle, 0f, 0f, 0f, 0f, 12.6f);
            Add(Kind.Box, 0f, 0f, MySwarm.Sim.MapLayout.PathHalfWidth, half + 3f);
            Add(Kind.Box, 0f, 0f, half + 3f, MySwarm.Sim.MapLayout.PathHalfWidth);
            Add(Kind.Frame, 0f, 0f, half + 3f, half - 1.6f);
            Add(Kind.Frame, 0f, 0f, Platform, Platform - Span);
            if (!_garden) return;
            Add(Kind.Box, -30f * _s, -30f * _s, 8.5f, 8.5f);
            foreach (var o in MySwarm.Sim.MapLayout.Build(half))
            {
                if (o.Kind == ObstacleKind.Rock) Add(Kind.Circle, o.X, o.Y, 0f, 0f, 0.95f);
                else if (o.Kind == ObstacleKind.Tree) Add(Kind.Circle, o.X, o.Y, 0f, 0f, 1.05f);
                else if (o.Kind == ObstacleKind.Pond) _ponds.Add(new Vector3(o.X, o.Y, o.Radius));
                // Every obstacle in the quadrant with negative x and positive y feeds the rake
                // distance, whatever its kind.
                if (o.X < 0f && o.Y > 0f) _rocks.Add(new Vector3(o.X, o.Y, o.Radius));
            }
            Steps(0, new Vector2(4.2f, 19.5f), new Vector2(10f, 21.5f), new Vector2(16f, 23.2f), new Vector2(23.4f, 26.8f));
            Steps(1, new Vector2(39.5f, 4.2f), new Vector2(42.5f, 6.8f), new Vector2(44.6f, 9.4f));
            Steps(2, new Vector2(15f, -4.4f), new Vector2(20f, -14f), new Vector2(28f, -19f), new Vector2(28f, -24f), new Vector2(32f, -28f), new Vector2(32f, -32f), new Vector2(36f, -36f), new Vector2(36f, -40f), new Vector2(38f, -46f));
            // For a half of 60 the gravel square spans 5.6 to 56.8, centred at (-31.2, 31.2) with
            // half extent 25.6.
            float min = 5.6f * _s, max = half - 3.2f;
            _gravelCenter = new Vector2(-(min + max) * 0.5f, (min + max) * 0.5f);
            _gravelHalf = new Vector2((max - min) * 0.5f, (max - min) * 0.5f);
        }

        void Add(Kind kind, float x, float y, float a, float b, float r = 0f)
            => _stone.Add(new Shape { Kind = kind, X = x, Y = y, A = a, B = b, R = r });

        /// <summary>
        /// Lays stepping stones about 1.05 apart along a polyline, each jittered sideways by up to
        /// 0.125.
        /// </summary>
        void Steps(int seed, params Vector2[] points)
        {
            var rnd = new System.Random(911 + seed);
            float step = 0.5f;
            for (int k = 0; k + 1 < points.Length; k++)
            {
                Vector2 a = points[k] * _s, b = points[k + 1] * _s, d = b - a;
                float len = d.magnitude;
                Vector2 u = d / len, side = new Vector2(-u.y, u.x);
                for (float dist = step; dist <= len; dist += 1.05f)
                {
                    Vector2 p = a + u * dist + side * (float)(rnd.NextDouble() - 0.5) * 0.25f;
                    Add(Kind.Circle, p.x, p.y, 0f, 0f, 0.38f + 0.08f * (float)rnd.NextDouble());
                    // The leftover spacing carries into the next segment, so the stones keep their
                    // rhythm across corners.
                    step = dist + 1.05f - len;
                }
            }
        }

        /// <summary>
        /// Exact signed distance to an axis-aligned box of half extents hx and hy: negative inside,
        /// zero on the edge.
        /// </summary>
        static float BoxSd(float px, float py, float hx, float hy)
        {
            float dx = Mathf.Abs(px) - hx, dy = Mathf.Abs(py) - hy;
            float qx = Mathf.Max(dx, 0f), qy = Mathf.Max(dy, 0f);
            return Mathf.Sqrt(qx * qx + qy * qy) + Mathf.Min(Mathf.Max(dx, dy), 0f);
        }

        public float GravelSd(float x, float y)
        {
            // The stone garden is not a separate inset square: one field carries both zones, so there is no
            // beach rectangle in the corner and the tessera disc rides on top of it, frame and all
            if (!_garden) return 99f;
            // Shrinking the box by 3 and subtracting 3 rounds its corners with radius 3. The max
            // with 17 minus the radius removes a disc of radius 17 around the origin.
            return Mathf.Max(BoxSd(x - _gravelCenter.x, y - _gravelCenter.y, _gravelHalf.x - 3f, _gravelHalf.y - 3f) - 3f, 17f - Mathf.Sqrt(x * x + y * y));
        }

        /// <summary>Evaluates the signed distance to the current solid ground surface.</summary>
        /// <param name="x">
        /// Horizontal world coordinate.
        /// </param>
        /// <param name="y">
        /// Depth-plane world coordinate.
        /// </param>
        /// <returns>
        /// Requested numeric value.
        /// </returns>
        public float StoneSd(float x, float y)
        {
            float best = 99f;
            for (int i = 0; i < _stone.Count; i++)
            {
                Shape s = _stone[i];
                float sd;
                switch (s.Kind)
                {
                    case Kind.Circle:
                        float dx = x - s.X, dy = y - s.Y;
                        // Since the circle distance is at least the larger axis gap minus R, this
                        // skips circles that cannot beat the current best without a square root.
                        if (Mathf.Abs(dx) > best + s.R || Mathf.Abs(dy) > best + s.R) continue;
                        sd = Mathf.Sqrt(dx * dx + dy * dy) - s.R;
                        break;
                    case Kind.Box: sd = BoxSd(x - s.X, y - s.Y, s.A, s.B); break;
                    // A point at (9, 0) with A 10 and B 8 gets max(-1, -1) = -1, so it lies inside
                    // the ring.
                    default: sd = Mathf.Max(BoxSd(x - s.X, y - s.Y, s.A, s.A), -BoxSd(x - s.X, y - s.Y, s.B, s.B)); break;
                }
                if (sd < best) best = sd;
            }
            if (_garden)
            {
                // The gravel is now a field, not a cut-out box: it cuts the grass and the stone alike so the
                // meadow visibly stops around the tessera disc
                float g = GravelSd(x, y);
                // This makes a stone shell only 0.4 wide along the inner edge of the gravel: g of
                // -0.2 gives -0.2, while g of -1 gives 0.6.
                best = Mathf.Min(best, Mathf.Abs(g + 0.2f) - 0.2f);
            }
            return best;
        }

        public float RakeDistance(float x, float y)
        {
            float best = RakeRange;
            for (int i = 0; i < _rocks.Count; i++)
            {
                Vector3 r = _rocks[i];
                float dx = x - r.x, dy = y - r.y;
                best = Mathf.Min(best, Mathf.Sqrt(dx * dx + dy * dy) - r.z);
            }
            // The result is clamped to 0..RakeRange, so dividing by RakeRange yields 0..1.
            return Mathf.Max(best, 0f);
        }

        public float Meadow(float x, float y)
        {
            float m = 0f;
            // Ground beyond the outer ring gets a base tint of 0.35.
            if (Mathf.Abs(x) > Half + 3f || Mathf.Abs(y) > Half + 3f) m = 0.35f;
            if (!_garden) return m;
            // This rounded patch of radius 5 around a square of half size 9 ramps the tint from 0
            // at its edge to 1 two units inside.
            float hx = BoxSd(x - 32f * _s, y + 32f * _s, 9f, 9f) - 5f;
            m = Mathf.Max(m, Mathf.Clamp01(-hx / 2f));
            for (int i = 0; i < _ponds.Count; i++)
            {
                Vector3 p = _ponds[i];
                float dist = Mathf.Sqrt((x - p.x) * (x - p.x) + (y - p.y) * (y - p.y)) - p.z;
                // Around each pond the tint peaks at 0.8 when the point is 1.3 outside the water's
                // edge, and fades to 0 at 0.1 inside or 2.7 outside.
                m = Mathf.Max(m, 0.8f * Mathf.Clamp01(1f - Mathf.Abs(dist - 1.3f) / 1.4f));
            }
            return m;
        }

        /// <summary>
        /// Grass needs both fields above the margin; gravel must lie inside its field by the margin
        /// while staying clear of stone.
        /// </summary>
        public bool IsGrass(float x, float y, float margin) => StoneSd(x, y) > margin && GravelSd(x, y) > margin;
        public bool IsGravel(float x, float y, float margin) => GravelSd(x, y) < -margin && StoneSd(x, y) > margin;

        /// <summary>
        /// Samples texel centres over the square of half size Extent: row j maps to z and column i
        /// to x. The channels are stone, gravel, rake and meadow.
        /// </summary>
        public Color32[] Pixels(int size)
        {
            var px = new Color32[size * size];
            float extent = Extent, span = extent * 2f / size;
            for (int j = 0; j < size; j++)
            {
                float z = -extent + (j + 0.5f) * span;
                for (int i = 0; i < size; i++)
                {
                    float x = -extent + (i + 0.5f) * span;
                    float stone = StoneSd(x, z), gravel = GravelSd(x, z);
                    // Rake is computed only near or inside gravel; elsewhere it stays at 1.
                    float rake = gravel < 1f ? RakeDistance(x, z) / RakeRange : 1f;
                    float meadow = stone > 0f && gravel > 0f ? Meadow(x, z) : 0f;
                    px[j * size + i] = new Color32(Encode(stone), Encode(gravel), (byte)Mathf.RoundToInt(rake * 255f), (byte)Mathf.RoundToInt(meadow * 255f));
                }
            }
            return px;
        }

        /// <summary>
        /// Maps distance -0.6 to 255, 0 to 128 and 0.6 or more to 0, so inside a shape is bright.
        /// </summary>
        static byte Encode(float sd) => (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f - sd / Span) * 255f);

        public Texture2D Build(int size)
        {
            // The texture is built with mipmaps and linear colour data, so the bytes are read back
            // as written.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true, true) { name = "MasqueDuSol" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            tex.SetPixels32(Pixels(size));
            // Apply rebuilds the mip chain and keeps the pixel data readable.
            tex.Apply(true, false);
            return tex;
        }
    }
}
