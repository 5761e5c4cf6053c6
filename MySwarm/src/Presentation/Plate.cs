using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>
    /// The instrument-panel surface: a shaped, trimmed, optionally lit slab, all drawn
    /// with <see cref="Ink"/>. Every look is read from custom stylesheet properties.
    /// </summary>
    public class Plate : VisualElement
    {
        static readonly CustomStyleProperty<int> ShapeProp = new CustomStyleProperty<int>("--shape");
        static readonly CustomStyleProperty<int> FadeProp = new CustomStyleProperty<int>("--fade");
        static readonly CustomStyleProperty<float> SlantProp = new CustomStyleProperty<float>("--slant");
        static readonly CustomStyleProperty<float> CutProp = new CustomStyleProperty<float>("--cut");
        static readonly CustomStyleProperty<Color> FillProp = new CustomStyleProperty<Color>("--fill");
        static readonly CustomStyleProperty<Color> FillBottomProp = new CustomStyleProperty<Color>("--fill-b");
        static readonly CustomStyleProperty<Color> LineProp = new CustomStyleProperty<Color>("--line");
        static readonly CustomStyleProperty<float> LineWidthProp = new CustomStyleProperty<float>("--line-w");
        static readonly CustomStyleProperty<Color> InnerProp = new CustomStyleProperty<Color>("--inner");
        static readonly CustomStyleProperty<float> InnerInsetProp = new CustomStyleProperty<float>("--inner-in");
        static readonly CustomStyleProperty<Color> ShadowProp = new CustomStyleProperty<Color>("--shadow");
        static readonly CustomStyleProperty<float> ShadowOffsetProp = new CustomStyleProperty<float>("--shadow-d");
        static readonly CustomStyleProperty<Color> SheenProp = new CustomStyleProperty<Color>("--sheen");
        static readonly CustomStyleProperty<float> SheenAtProp = new CustomStyleProperty<float>("--sheen-at");
        static readonly CustomStyleProperty<Color> EdgeProp = new CustomStyleProperty<Color>("--edge");
        static readonly CustomStyleProperty<float> EdgeWidthProp = new CustomStyleProperty<float>("--edge-w");
        static readonly CustomStyleProperty<Color> UnderProp = new CustomStyleProperty<Color>("--under");
        static readonly CustomStyleProperty<float> UnderHeightProp = new CustomStyleProperty<float>("--under-h");
        static readonly CustomStyleProperty<Color> GlowProp = new CustomStyleProperty<Color>("--glow");
        static readonly CustomStyleProperty<float> GlowWidthProp = new CustomStyleProperty<float>("--glow-w");

        // Static scratch shared by every instance, never one per instance: many of
        // these surfaces are drawn in a single frame.
        protected static readonly Vector2[] Shape = new Vector2[Ink.MaxPoints];
        protected static readonly Vector2[] Part = new Vector2[Ink.MaxPoints];
        protected static readonly Vector2[] Part2 = new Vector2[Ink.MaxPoints];

        int _shape, _fade;
        float _slant, _cut, _lineWidth, _innerInset, _shadowOffset, _sheenAt, _edgeWidth, _underHeight, _glowWidth;
        Color _fill, _fillBottom, _line, _inner, _shadow, _sheen, _edge, _under, _glow;
        bool _hasTint, _hasFillTint;
        Color _tint, _fillTint;

        public Plate()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("plate");
            RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
            generateVisualContent += Draw;
        }

        public void SetTint(Color color)
        {
            // Setting the same colour again does not repaint.
            if (_hasTint && _tint == color) return;
            _hasTint = true;
            _tint = color;
            MarkDirtyRepaint();
        }

        /// <summary>Recolour the fill without changing the border, shape or layout.</summary>
        public void SetFill(Color color)
        {
            if (_hasFillTint && _fillTint == color) return;
            _hasFillTint = true;
            _fillTint = color;
            MarkDirtyRepaint();
        }

        /// <summary>Return to the stylesheet's own trim and fill. A tint changes LOOK only;
        /// it never reaches the layout.</summary>
        public void ClearTint()
        {
            if (!_hasTint && !_hasFillTint) return;
            _hasTint = _hasFillTint = false;
            MarkDirtyRepaint();
        }

        public float Slant => _slant;
        public float Cut => _cut;

        /// <summary>The widths the stylesheet declared. Geometry that subclasses derive
        /// from the same numbers (the meter's inset) reads these back and can never
        /// diverge when the theme changes.</summary>
        public float LineWidth => _lineWidth;

        void OnStyle(CustomStyleResolvedEvent e)
        {
            var s = e.customStyle;
            s.TryGetValue(ShapeProp, out _shape);
            s.TryGetValue(FadeProp, out _fade);
            s.TryGetValue(SlantProp, out _slant);
            s.TryGetValue(CutProp, out _cut);
            s.TryGetValue(FillProp, out _fill);
            // A missing or fully transparent bottom colour falls back to the top colour, giving a
            // flat fill. A bottom that fades to clear cannot be set this way.
            if (!s.TryGetValue(FillBottomProp, out _fillBottom) || _fillBottom.a <= 0f) _fillBottom = _fill;
            s.TryGetValue(LineProp, out _line);
            s.TryGetValue(LineWidthProp, out _lineWidth);
            s.TryGetValue(InnerProp, out _inner);
            s.TryGetValue(InnerInsetProp, out _innerInset);
            s.TryGetValue(ShadowProp, out _shadow);
            s.TryGetValue(ShadowOffsetProp, out _shadowOffset);
            s.TryGetValue(SheenProp, out _sheen);
            // Zero or below falls back to the middle, so the sheen cannot start at the left edge.
            if (!s.TryGetValue(SheenAtProp, out _sheenAt) || _sheenAt <= 0f) _sheenAt = 0.5f;
            s.TryGetValue(EdgeProp, out _edge);
            s.TryGetValue(EdgeWidthProp, out _edgeWidth);
            s.TryGetValue(UnderProp, out _under);
            s.TryGetValue(UnderHeightProp, out _underHeight);
            s.TryGetValue(GlowProp, out _glow);
            s.TryGetValue(GlowWidthProp, out _glowWidth);
            // Subclass values are read before the repaint request, so the next Draw sees both
            // sets.
            OnStyleRead(s);
            MarkDirtyRepaint();
        }

        protected virtual void OnStyleRead(ICustomStyle style) { }

        /// <summary>The layout rectangle's outline: a diamond for shape 1, otherwise the
        /// slanted plate with its cut corners.</summary>
        protected int Outline(Rect r, Vector2[] dst)
        {
            // Any shape other than 1 gives the slanted plate. The edge band in PaintTrim is drawn
            // only for shape 0.
            return _shape == 1
                ? Ink.DiamondShape(r, dst)
                : Ink.PlateShape(r, _slant, _cut, dst);
        }

        void Draw(MeshGenerationContext context)
        {
            float width = layout.width;
            float height = layout.height;
            // Layout is NaN before the first layout pass. Under a pixel there is nothing to draw.
            if (float.IsNaN(width) || width < 1f || height < 1f) return;

            var r = new Rect(0f, 0f, width, height);
            var ink = Ink.Begin(context);
            Paint(ink, r);
            ink.End();
        }

        /// <summary>Paint one frame of this surface: the base (shadow, glow, fill),
        /// then the trim on top.</summary>
        protected virtual void Paint(Ink ink, Rect r)
        {
            int n = Outline(r, Shape);
            PaintBase(ink, r, n);
            PaintTrim(ink, r, n);
        }

        /// <summary>The shadow, glow and fill: everything behind a subclass's own
        /// content. Split out of <see cref="Paint"/> so a gauge paints its value
        /// BETWEEN the surface and the trim.</summary>
        protected void PaintBase(Ink ink, Rect r, int n)
        {
            if (_shadow.a > 0f && _shadowOffset > 0f)
            {
                for (int i = 0; i < n; i++) Part[i] = Shape[i] + new Vector2(_shadowOffset, _shadowOffset);
                ink.Fill(Part, n, _shadow);
            }
            if (_glow.a > 0f && _glowWidth > 0f)
                ink.Stroke(Shape, n, _glowWidth, _glow, _glowWidth); // hugging bloom
            // A fill tint overrides --fade. It is always a top-to-bottom gradient that darkens to
            // 82% at the bottom and keeps alpha. Example: (1, 0.5, 0) ends at (0.82, 0.41, 0).
            if (_hasFillTint)
            {
                ink.Fill(Shape, n, _fillTint, _fillTint * new Color(0.82f, 0.82f, 0.82f, 1f),
                    new Vector2(0f, r.yMin), new Vector2(0f, r.yMax));
                return;
            }
            // A --fade of 0 is the stylesheet's vertical gradient. A value of 1 is solid at the
            // left, 3 is solid at the right, and any other value is clear at both ends.
            if (_fade == 0)
            {
                ink.Fill(Shape, n, _fill, _fillBottom, new Vector2(0f, r.yMin), new Vector2(0f, r.yMax));
                return;
            }

            // Transparent EDGE COLOURS, not a swept hue. A gradient between two real
            // colours drags the middle through whatever lies between them on the wheel.
            Color clear = new Color(_fill.r, _fill.g, _fill.b, 0f);
            Vector2 left = new Vector2(r.xMin, 0f), right = new Vector2(r.xMax, 0f);
            Vector2 mid = new Vector2(r.center.x, 0f);
            if (_fade == 1)
                ink.Fill(Shape, n, _fill, clear, left, right);
            else if (_fade == 3)
                ink.Fill(Shape, n, clear, _fill, left, right);
            else
            {
                // Fading at both ends: each half is clipped at the mid line and
                // ramps from clear at its outer edge to the fill at the middle.
                int half = Ink.Clip(Shape, n, mid, Vector2.left, Part);
                ink.Fill(Part, half, clear, _fill, left, mid);
                half = Ink.Clip(Shape, n, mid, Vector2.right, Part);
                ink.Fill(Part, half, _fill, clear, mid, right);
            }
        }

        protected void PaintTrim(Ink ink, Rect r, int n)
        {
            // A tint replaces the stylesheet's outline colour.
            Color trim = _hasTint ? _tint : _line;

            // The sheen: the part of the shape on one side of an oblique line through
            // the sheen position along the top edge, filled in the sheen colour.
            if (_sheen.a > 0f)
            {
                var origin = new Vector2(r.xMin + r.width * _sheenAt, r.yMin);
                int p = Ink.Clip(Shape, n, origin, new Vector2(-r.height, -0.6f * r.height).normalized, Part);
                ink.Fill(Part, p, _sheen);
            }
            // Only the plain plate gets the edge band; the diamond and other shapes skip it.
            if (_edge.a > 0f && _edgeWidth > 0f && _shape == 0)
            {
                // A band along the slanted leading side of the plate.
                var foot = new Vector2(_slant < 0f ? r.xMin - _slant : r.xMin, r.yMax);
                var along = new Vector2(r.height, _slant).normalized;
                int e = Ink.Clip(Shape, n, foot + along * _edgeWidth, -along, Part);
                ink.Fill(Part, e, _hasTint ? _tint : _edge);
            }
            if (_under.a > 0f && _underHeight > 0f)
            {
                // Panel space has y growing downward, so Vector2.up points at the bottom edge and
                // this band lies along it.
                int u = Ink.Clip(Shape, n, new Vector2(0f, r.yMax - _underHeight), Vector2.up, Part);
                ink.Fill(Part, u, _hasTint ? _tint : _under);
            }

            // The outline, then an inner hairline set in from it.
            if (trim.a > 0f && _lineWidth > 0f) ink.Stroke(Shape, n, _lineWidth, trim, 0f);
            // The hairline sits at least 2 px beyond the outline's width. With a 2 px outline it
            // is set in by 4 even when --inner-in is smaller.
            if (_inner.a > 0f)
                ink.Stroke(Shape, n, 1.5f, _inner, -Mathf.Max(_innerInset, _lineWidth + 2f));
        }
    }

    /// <summary>
    /// A panel that SHOWS A QUANTITY, such as a health or charge bar. A surface with a
    /// value is its own class rather than a flag on <see cref="Plate"/>.
    ///
    /// The bar is built from the same <see cref="Ink.PlateShape"/> as the frame it
    /// sits in, set in by the frame's line width and padding and run along the same
    /// slant, so both ends of the bar follow the slant. The leading end may lean
    /// differently when the stylesheet sets a tip.
    /// </summary>
    public sealed class Meter : Plate
    {
        static readonly CustomStyleProperty<Color> BarProp = new CustomStyleProperty<Color>("--bar");
        static readonly CustomStyleProperty<Color> BarBottomProp = new CustomStyleProperty<Color>("--bar-b");
        static readonly CustomStyleProperty<Color> TrailProp = new CustomStyleProperty<Color>("--trail");
        static readonly CustomStyleProperty<Color> GlossProp = new CustomStyleProperty<Color>("--gloss");
        static readonly CustomStyleProperty<Color> SparkProp = new CustomStyleProperty<Color>("--spark");
        static readonly CustomStyleProperty<Color> TickProp = new CustomStyleProperty<Color>("--tick");
        static readonly CustomStyleProperty<int> TicksProp = new CustomStyleProperty<int>("--ticks");
        static readonly CustomStyleProperty<float> PadProp = new CustomStyleProperty<float>("--pad");
        static readonly CustomStyleProperty<float> TipProp = new CustomStyleProperty<float>("--tip");

        // One shared scratch, like Plate's: a list can show dozens of these in a frame.
        static readonly Vector2[] Inside = new Vector2[Ink.MaxPoints];

        Color _bar, _barBottom, _trailColor, _gloss, _spark, _tick;
        int _ticks;
        float _pad, _tip;
        bool _hasTip;

        /// <summary>
        /// A new meter starts full with its mark level, so a first Follow toward a lower value arms
        /// the hold.
        /// </summary>
        float _value = 1f;
        float _trail = 1f;
        float _hold;

        /// <summary>
        /// These rates are per second and are used with Follow's dt.
        /// </summary>
        public float FillSpeed = 14f;
        public float TrailDelay = 0.25f;
        public float TrailSpeed = 5f;

        public Meter() { AddToClassList("meter"); }

        public float Value => _value;

        /// <summary>Show a reading AS IT IS, with no catch-up motion, for values that
        /// changed discontinuously.</summary>
        public void Snap(float value)
        {
            // The reading is clamped to 0..1 before the no-change test, and any running hold is
            // dropped.
            value = Mathf.Clamp01(value);
            if (_value == value && _trail == value) return;
            _value = _trail = value;
            _hold = 0f;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Ease toward the latest sample, for anything sampled discretely, so that a
        /// value arriving in steps does not make the bar jump.
        ///
        /// The trailing mark follows a gain at once; after a loss it holds for
        /// <see cref="TrailDelay"/> before easing down to the bar.
        /// </summary>
        public void Follow(float target, float dt)
        {
            target = Mathf.Clamp01(target);
            float bar = _value, after = _trail;

            // The hold is armed only when a loss starts while the mark sits level with the bar
            // (within 0.0005). Further losses during a hold do not re-arm it, so a run of hits
            // does not keep postponing the catch-up.
            if (target < bar - 0.0005f && after <= bar + 0.0005f)
                _hold = TrailDelay;

            bar = Approach(bar, target, FillSpeed, dt);
            if (after < bar) after = bar; // a gain is never answered, so the mark follows it up…
            else if (after > bar)         // …and a loss keeps it until it has been read
            {
                _hold -= dt;
                if (_hold <= 0f) after = Approach(after, bar, TrailSpeed, dt);
            }

            // No repaint when neither the bar nor the mark moved, so an idle meter asks for
            // nothing each frame.
            if (bar == _value && after == _trail) return;
            _value = bar;
            _trail = after;
            MarkDirtyRepaint();
        }

        static float Approach(float from, float to, float speed, float dt)
        {
            // Exponential ease that does not depend on frame rate: each call closes 1 -
            // e^(-speed*dt) of the gap. With FillSpeed 14 at 60 frames per second that is 1 -
            // e^(-0.233), about 21% per frame.
            float next = Mathf.Lerp(from, to, 1f - Mathf.Exp(-speed * dt));
            // Landing exactly on the target lets the equality test in Follow stop repainting once
            // the motion ends; without it the ease would keep creeping.
            return Mathf.Abs(next - to) < 0.0015f ? to : next;
        }

        protected override void OnStyleRead(ICustomStyle s)
        {
            s.TryGetValue(BarProp, out _bar);
            if (!s.TryGetValue(BarBottomProp, out _barBottom) || _barBottom.a <= 0f) _barBottom = _bar;
            s.TryGetValue(TrailProp, out _trailColor);
            s.TryGetValue(GlossProp, out _gloss);
            s.TryGetValue(SparkProp, out _spark);
            s.TryGetValue(TickProp, out _tick);
            s.TryGetValue(TicksProp, out _ticks);
            s.TryGetValue(PadProp, out _pad);
            // A tip of 0 counts as unset, so a vertical leading end cannot be asked for; it falls
            // back to the slant.
            _hasTip = s.TryGetValue(TipProp, out _tip) && _tip != 0f;
        }

        protected override void Paint(Ink ink, Rect r)
        {
            int n = Outline(r, Shape);
            PaintBase(ink, r, n);

            // The bar's own frame: the plate, set in by its stroke and its inset, run
            // along the same slant. Same width, same shape, so the bar is seated IN
            // the frame rather than alongside it.
            float inset = LineWidth + _pad;
            // The left edge moves in by the inset plus the slant's horizontal share of it, so the
            // slanted side stays an inset's distance from the frame's. Example: line width 2, pad
            // 2, slant 20, height 40 give inset 4 and a shift of 4 + 20*4/40 = 6.
            var inner = new Rect(r.x + inset + Mathf.Abs(Slant) * inset / Mathf.Max(1f, r.height),
                                 r.y + inset, 0f, r.height - inset * 2f);
            // The width is trimmed by the same amount on both sides, so the bar is centred in the
            // frame.
            inner.width = r.width - (inner.x - r.x) * 2f;
            // Scaling the slant by the height ratio keeps the same angle: with an inner height of
            // 32 out of 40, a slant of 20 becomes 16.
            float slant = Slant * inner.height / Mathf.Max(1f, r.height);
            int m = Ink.PlateShape(inner, slant, 0f, Inside);

            float tip = _hasTip ? _tip : slant;
            // The horizontal travel of the bar's bottom edge, less the part taken by the slant. A
            // value from 0 to 1 maps onto this run.
            float run = inner.width - Mathf.Abs(slant);
            float startX = slant < 0 ? inner.xMin - slant : inner.xMin; // a leftward slant starts at its foot
            // Perpendicular to a cut line that rises the full inner height while shifting by tip,
            // the same lean the ticks use. Without a stylesheet tip, the lean equals the frame's
            // slant.
            var leftward = new Vector2(-inner.height, -tip).normalized;

            // The trailing mark behind the bar, shown while it is above the value.
            if (_trail > _value && _trailColor.a > 0f)
                Span(ink, m, startX, run, inner, leftward, _trail, _trailColor, _trailColor);

            if (_value > 0f)
            {
                // Part now holds the filled outline. The gloss and spark below clip from it, so
                // nothing may write Part between here and them.
                int n2 = Span(ink, m, startX, run, inner, leftward, _value, _bar, _barBottom);

                // A bright band across the top of the filled part.
                if (_gloss.a > 0f && n2 >= 3)
                {
                    int c = Ink.Clip(Part, n2, new Vector2(0f, inner.yMin + inner.height * 0.42f), Vector2.down, Part2);
                    ink.Fill(Part2, c, _gloss);
                }

                // The lit leading edge, while the bar is not full. Drawn after the
                // gloss so a thin filling stroke still shows it.
                if (_spark.a > 0f && _value < 0.999f && n2 >= 3)
                {
                    var edge = new Vector2(startX + run * _value, inner.yMax);
                    // The spark is a strip 3 px wide, measured along leftward from the bar's
                    // leading point.
                    int c = Ink.Clip(Part, n2, edge + leftward * 3f, -leftward, Part2);
                    ink.Fill(Part2, c, _spark);
                }
            }

            // Segments. Each is one hairline from the bar's bottom face to its top,
            // along the slant.
            if (_ticks > 1 && _tick.a > 0f)
                for (int t = 1; t < _ticks; t++)
                {
                    // _ticks is the number of segments, so _ticks - 1 lines are drawn. A value of
                    // 4 gives lines at a quarter, a half and three quarters of the run.
                    float x = startX + run * t / _ticks;
                    ink.Line(new Vector2(x, inner.yMax), new Vector2(x + slant, inner.yMin), 2f, _tick);
                }

            PaintTrim(ink, r, n);
        }

        int Span(Ink ink, int count, float startX, float run, Rect inner, Vector2 leftward,
            float part, Color top, Color bottom)
        {
            int n;
            // Near full, the whole shape is copied rather than clipped at the far end.
            if (part >= 0.999f)
            {
                n = count;
                for (int i = 0; i < count; i++) Part[i] = Inside[i];
            }
            else n = Ink.Clip(Inside, count, new Vector2(startX + run * part, inner.yMax), leftward, Part);

            // Fewer than 3 points leaves nothing to fill, as at a value near 0.
            if (n >= 3)
                ink.Fill(Part, n, top, bottom, new Vector2(0f, inner.yMin), new Vector2(0f, inner.yMax));
            return n;
        }
    }

    /// <summary>
    /// The frame's ground: faint light bands and a scatter of tiny stars, gold and white,
    /// that never move.
    ///
    /// Star positions are fixed by formula, not random: they sit within the outer 10%
    /// band, alternating between the left and right sides. Sizes and colours also follow
    /// from the index, so the picture is the same on every machine.
    /// </summary>
    public sealed class Backdrop : VisualElement
    {
        readonly static Vector2[] Points = new Vector2[8];
        readonly static Color Band = new Color(0.40f, 0.90f, 1.00f, 0.022f);
        readonly static Color BandStrong = new Color(0.40f, 0.90f, 1.00f, 0.050f);
        readonly static Color Star = new Color(0.93f, 0.96f, 1.00f, 0.16f);
        readonly static Color StarGold = new Color(1.00f, 0.84f, 0.40f, 0.26f);
        const float Margin = 0.10f;

        public Backdrop()
        {
            pickingMode = PickingMode.Ignore; // decoration never takes a click
            AddToClassList("fill");
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            float width = layout.width;
            float height = layout.height;
            if (float.IsNaN(width) || width < 1f || height < 1f) return;
            var ink = Ink.Begin(context);

            // Bright bands: a pair of oblique slabs at each side, leaning with the
            // same parallelogram language as the panels.
            float slab = height * 0.28f;
            Slab(ink, -slab * 0.6f, width * 0.070f, slab, height, Band);
            Slab(ink, width * 0.075f - slab * 0.6f, width * 0.006f, slab, height, BandStrong);
            Slab(ink, width * 0.930f - slab * 0.4f, width * 0.120f, slab, height, Band);
            Slab(ink, width * 0.915f - slab * 0.4f, width * 0.006f, slab, height, BandStrong);

            // Stars: diamond flecks, not dots.
            for (int i = 0; i < 30; i++)
            {
                // Each coordinate is the fractional part of a multiple of the index plus an
                // offset, so it is fixed for a given index. fx lies in [0, 0.1).
                float fx = Frac(i * 0.754877f + 0.13f) * Margin;
                float fy = Frac(i * 0.56984f + 0.41f);
                // Odd indices mirror to the right band; even ones stay on the left.
                bool mine = (i % 2) == 1;
                float x = mine ? (1f - fx) * width : fx * width;
                float y = fy * height;
                // The half-size runs from 3 to 9 px, so each fleck spans 6 to 18 px.
                float s = 3f + 6f * Frac(i * 0.381966f);
                int n = Ink.DiamondShape(new Rect(x - s, y - s, s * 2f, s * 2f), Points);
                // Every fifth star is gold: 6 of the 30.
                ink.Fill(Points, n, i % 5 == 0 ? StarGold : Star);
            }

            ink.End();
        }

        /// <summary>
        /// The top edge is shifted right by lean against the bottom edge, giving a parallelogram.
        /// </summary>
        static void Slab(Ink ink, float x, float width, float lean, float h, Color color)
        {
            Points[0] = new Vector2(x + lean, 0f);
            Points[1] = new Vector2(x + lean + width, 0f);
            Points[2] = new Vector2(x + width, h);
            Points[3] = new Vector2(x, h);
            ink.Fill(Points, 4, color);
        }

        static float Frac(float x) { return x - Mathf.Floor(x); }
    }
}
