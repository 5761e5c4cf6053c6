using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>
    /// Screen-space embers that accompany the menus. Every tile in the UI HUD
    /// system handles its own pose, opacity, and lifetime, so effects that
    /// extend beyond a tile's bounds, or outlive it, have nowhere to live:
    /// impact flecks are clipped to the card, streaks vanish with their tile,
    /// and a closing card's parting is lost. This element sits beside the
    /// tiles, never inside them, covers the whole screen, pools all of its
    /// particles and frames together, and keeps drawing until they age out.
    /// </summary>
    public sealed class UiSparks : VisualElement
    {
        /// <summary>
        /// The pool holds at most 192 live sparks; one burst at the largest scale spawns 29 shards,
        /// 16 streaks and 10 twinkles, so three such bursts nearly fill it.
        /// </summary>
        const int Max = 192;
        /// <summary>
        /// Four frame slots form a ring, and a fifth burst reuses the oldest slot even if that
        /// frame is still fading.
        /// </summary>
        const int MaxFrames = 4;
        const byte Shard = 0, Streak = 1, Twinkle = 2;

        static readonly Color Gold = new Color(1f, 0.84f, 0.40f);

        readonly Spark[] _sparks = new Spark[Max];
        int _count;
        const float FrameLife = 0.32f;
        readonly Rect[] _frameRect = new Rect[MaxFrames];
        readonly float[] _frameSlant = new float[MaxFrames];
        readonly float[] _frameCut = new float[MaxFrames];
        readonly float[] _frameAge = new float[MaxFrames];
        readonly Color[] _frameColor = new Color[MaxFrames];
        int _frameNext;
        /// <summary>
        /// Xorshift state. It must stay nonzero, since a zero state returns zero forever, and the
        /// fixed seed makes every session replay the same sequence.
        /// </summary>
        uint _rng = 0x2545F491u;

        // Scratch buffer shared by every shape drawn below.
        static readonly Vector2[] Points = new Vector2[8];

        public UiSparks()
        {
            // The overlay covers the whole screen, so it has to ignore picking or it would swallow
            // clicks meant for the tiles beneath.
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0;
            // Frames start fully aged, so Busy stays false and Draw skips slots that were never
            // burst.
            for (int i = 0; i < MaxFrames; i++) _frameAge[i] = FrameLife;
            generateVisualContent += Draw;
        }

        bool Busy
        {
            get
            {
                if (_count > 0) return true;
                for (int i = 0; i < MaxFrames; i++)
                    if (_frameAge[i] < FrameLife) return true;
                return false;
            }
        }

        /// <summary>
        /// Returns a value in [0, 1). The low 24 bits fit a float exactly, so the largest result is
        /// 16777215 / 16777216 and never reaches 1.
        /// </summary>
        float Chance()
        {
            _rng ^= _rng << 13;
            _rng ^= _rng >> 17;
            _rng ^= _rng << 5;
            return (_rng & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Bursts sparks over and around a tile's rectangle, in panel space.
        /// A slanted tile passes how far its top edge leans (points) and, for
        /// the chamfered slate, the corner cut; the spark frame then keeps the
        /// shape's silhouette instead of snapping to a straight rectangle.
        /// </summary>
        public void Burst(Rect world, Color tint, float slant = 0f, float cut = 0f)
        {
            Rect r = this.WorldToLocal(world);
            // A collapsed or not yet laid out tile spawns nothing and claims no frame slot.
            if (r.width < 1f || r.height < 1f) return;
            Vector2 c = r.center;
            float rx = r.width * 0.5f, ry = r.height * 0.5f;
            // Scale compares the tile's geometric mean side with 140 points. A 140x140 tile gives
            // 1, 280x280 gives 2, clamped to 1.6 (29 shards), and 50x50 gives 0.36, clamped to 0.7
            // (13 shards).
            float area = Mathf.Sqrt(r.width * r.height) / 140f;
            float scale = Mathf.Clamp(area, 0.7f, 1.6f);

            // Thrown shards: a confetti of motes arcing up off the tile.
            int shards = Mathf.RoundToInt(18 * scale);
            for (int i = 0; i < shards; i++)
            {
                float a = Chance() * Mathf.PI * 2f;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Vector2 at = c + new Vector2(dir.x * rx, dir.y * ry) * (0.75f + 0.3f * Chance());
                // Swapping the radii turns the rim direction into the ellipse's outward normal, so
                // shards leave perpendicular to a wide tile's long edges.
                Vector2 v = new Vector2(dir.x * ry, dir.y * rx);
                v = v.normalized + new Vector2(Chance() - 0.5f, Chance() - 0.5f) * 0.6f;
                // Panel space grows downward, so Vector2.down is an upward kick that Tick's
                // gravity later bends back.
                Vector2 vel = v.normalized * (260f + 420f * Chance()) + Vector2.down * 140f;
                Add(Shard, at, vel, 0.40f + 0.30f * Chance(), 5f + 7f * Chance(),
                    Chance() < 0.25f ? Gold : tint);
            }

            // Streaks: long lines shooting straight out from the rim.
            int corners = Mathf.RoundToInt(10 * scale);
            for (int i = 0; i < corners; i++)
            {
                // Each streak takes its own slice of the circle, jittered within 80% of it, so
                // streaks spread evenly instead of bunching.
                float a = (i + Chance() * 0.8f) / corners * Mathf.PI * 2f;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Vector2 at = c + new Vector2(dir.x * rx, dir.y * ry) * 1.02f;
                Vector2 n = new Vector2(dir.x * ry, dir.y * rx).normalized;
                Add(Streak, at, n * (900f + 600f * Chance()),
                    0.20f + 0.10f * Chance(), 40f + 50f * Chance(), tint);
            }

            // Twinkles: a few small four-point stars around the rim.
            int stars = Mathf.RoundToInt(6 * scale);
            for (int i = 0; i < stars; i++)
            {
                float a = Chance() * Mathf.PI * 2f;
                Vector2 at = c + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry)
                    * (0.90f + 0.35f * Chance());
                Vector2 vel = new Vector2(Chance() - 0.5f, -0.6f - Chance()) * 60f;
                Add(Twinkle, at, vel, 0.45f + 0.25f * Chance(), 9f + 8f * Chance(),
                    i % 2 == 0 ? Gold : Color.white);
            }

            int frame = _frameNext;
            _frameNext = (_frameNext + 1) % MaxFrames;
            _frameRect[frame] = r;
            _frameSlant[frame] = slant;
            _frameCut[frame] = cut;
            _frameColor[frame] = tint;
            _frameAge[frame] = 0f;

            MarkDirtyRepaint();
        }

        void Add(byte kind, Vector2 at, Vector2 vel, float life, float size, Color color)
        {
            // When the pool is full, new sparks are dropped without notice. Burst adds shards
            // first, so streaks and twinkles are the ones lost.
            if (_count >= Max) return;
            _sparks[_count++] = new Spark
            {
                Kind = kind,
                Pos = at,
                Vel = vel,
                Life = life,
                Size = size,
                Color = color,
            };
        }

        /// <summary>
        /// Advances the simulation; does nothing once every spark and frame
        /// has aged out.
        /// </summary>
        public void Tick(float dt)
        {
            if (!Busy) return;
            // Capping the step keeps a long hitch from flinging sparks far in a single jump.
            dt = Mathf.Min(dt, 0.05f);
            int i = 0;
            while (i < _count)
            {
                Spark s = _sparks[i];
                s.Age += dt;
                if (s.Age >= s.Life)
                {
                    // Swap-remove keeps live sparks packed at the front without shifting, but it
                    // changes their order and so the draw order.
                    _sparks[i] = _sparks[--_count];
                    continue; // the swapped-in spark now occupies this slot
                }

                // Streaks brake hardest, twinkles drift; shards also fall.
                float drag = s.Kind == Streak ? 8f : s.Kind == Shard ? 4.5f : 2f;
                // Exponential drag does not depend on frame rate. A streak keeps exp(-0.8), about
                // 45%, of its speed after 0.1 s at any step size.
                s.Vel *= Mathf.Exp(-drag * dt);
                if (s.Kind == Shard) s.Vel.y += 1100f * dt;
                s.Pos += s.Vel * dt;
                // Spark is a struct, so the updated copy must be written back or the step is lost.
                _sparks[i] = s;
                i++;
            }

            for (int f = 0; f < MaxFrames; f++)
                if (_frameAge[f] < FrameLife) _frameAge[f] += dt;

            // The tick that ages out the last spark still repaints, so Draw runs once more with
            // Busy false and leaves the overlay empty.
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext context)
        {
            if (!Busy) return;
            Ink ink = Ink.Begin(context);

            for (int f = 0; f < MaxFrames; f++)
            {
                if (_frameAge[f] >= FrameLife) continue;
                float t = _frameAge[f] / FrameLife;
                // Ease-out growth: the frame starts 4 points outside the tile and ends 28 out. At
                // half its life it is already 22 out.
                float bulge = 4f + 24f * (1f - (1f - t) * (1f - t));
                var r = new Rect(_frameRect[f].x - bulge, _frameRect[f].y - bulge,
                    _frameRect[f].width + bulge * 2f, _frameRect[f].height + bulge * 2f);
                // Scaling the lean by the height ratio keeps the edge angle unchanged as the frame
                // grows.
                float slant = _frameSlant[f] * r.height / Mathf.Max(1f, _frameRect[f].height);
                int n = Ink.PlateShape(r, slant, _frameCut[f], Points);
                Color col = Color.Lerp(Color.white, _frameColor[f], t);
                // Alpha follows (1 - t)^1.5, about 0.35 at half life and zero at the end.
                col.a = Mathf.Pow(1f - t, 1.5f);
                ink.Stroke(Points, n, 1f + 4f * (1f - t), col);
            }

            for (int i = 0; i < _count; i++)
            {
                Spark s = _sparks[i];
                float life = s.Age / s.Life;
                // A lit surface: hot white the moment it appears, easing into
                // its colour, then dying off rather than slowly dimming.
                float bright = 1f - life * life;
                // Fully tinted once 40% of its life has passed.
                Color col = Color.Lerp(Color.white, s.Color, Mathf.Clamp01(life * 2.5f));
                col.a = bright;

                float speed = s.Vel.magnitude;
                // Below 1 point per second the direction is unreliable, so it falls back to up.
                Vector2 dir = speed > 1f ? s.Vel / speed : Vector2.up;
                Vector2 side = new Vector2(-dir.y, dir.x);

                if (s.Kind == Shard)
                {
                    // A thin diamond elongated along its flight.
                    float len = s.Size * (1.2f + Mathf.Min(speed, 700f) / 350f) * (1f - 0.4f * life);
                    float wid = s.Size * 0.5f * (1f - 0.5f * life);
                    Points[0] = s.Pos + dir * len * 0.6f;
                    Points[1] = s.Pos + side * wid;
                    Points[2] = s.Pos - dir * len * 0.4f;
                    Points[3] = s.Pos - side * wid;
                    ink.Fill(Points, 4, col);
                    continue;
                }

                if (s.Kind == Streak)
                {
                    // A hot line trailing behind it, shrinking as it ages.
                    float len = s.Size * (1f - life);
                    ink.Line(s.Pos, s.Pos - dir * len, 0.8f + 2.4f * (1f - life), col);
                    continue;
                }

                // A four-point star: two crossed thin diamonds.
                float amp = Mathf.Sin(life * Mathf.PI);
                float big = s.Size * amp;
                float thin = s.Size * 0.16f * amp;
                // The sine makes the star grow and then shrink. Near birth and death it is under
                // half a point wide and is skipped.
                if (big < 0.5f) continue;
                Points[0] = s.Pos + new Vector2(0f, -big);
                Points[1] = s.Pos + new Vector2(thin, 0f);
                Points[2] = s.Pos + new Vector2(0f, big);
                Points[3] = s.Pos + new Vector2(-thin, 0f);
                ink.Fill(Points, 4, col);
                Points[0] = s.Pos + new Vector2(-big, 0f);
                Points[1] = s.Pos + new Vector2(0f, -thin);
                Points[2] = s.Pos + new Vector2(big, 0f);
                Points[3] = s.Pos + new Vector2(0f, thin);
                ink.Fill(Points, 4, col);
            }

            ink.End();
        }

        struct Spark
        {
            public Vector2 Pos;
            public Vector2 Vel;
            public float Age;
            public float Life;
            public float Size;
            public byte Kind;
            public Color Color;
        }
    }
}
