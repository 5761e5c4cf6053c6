/*
 * Draws one icon from a fixed set as vector paths inside a UI Toolkit element; the icon is chosen
 * by a GlyphKind value and coloured by a tint. The constructor hooks Draw into
 * generateVisualContent. Setting Kind or Tint to a different value calls MarkDirtyRepaint, which
 * makes the element rebuild its mesh through Draw. Draw fits a 64-unit design square into the
 * largest centred square of the content rect. Each switch case then issues Painter2D paths in that
 * design space, using P to map coordinates and Line, Star4, Diamond, Crescent and Fox for shapes
 * that repeat.
 */
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    public sealed class GlyphElement : VisualElement
    {
        /// <summary>
        /// The icon currently drawn. Draw reads only this field, so a change to it shows up only
        /// after a repaint is requested.
        /// </summary>
        private GlyphKind _kind;
        public GlyphKind Kind
        {
            get => _kind;
            set
            {
                // Assigning the same kind returns early, so repeated assignments don't trigger a
                // mesh rebuild.
                if (_kind == value) return;
                _kind = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// The constructor never sets this field, so a glyph whose Tint is never assigned draws in
        /// opaque white.
        /// </summary>
        private Color _tint = Color.white;

        public GlyphElement(GlyphKind kind)
        {
            _kind = kind;
            // With picking ignored, pointer events pass through this element to whatever lies
            // under it.
            pickingMode = PickingMode.Ignore;
            // UI Toolkit calls Draw whenever it regenerates this element's visual content, for
            // example after MarkDirtyRepaint.
            generateVisualContent += Draw;
        }

        public Color Tint
        {
            get => _tint;
            set
            {
                if (_tint == value) return;
                _tint = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Every coordinate, radius and width in Draw is written against a square of this many
        /// units.
        /// </summary>
        private const float Box = 64f;

        private void Draw(MeshGenerationContext ctx)
        {
            // contentRect is the area inside padding and border, so padding shrinks the icon
            // instead of clipping it.
            var rect = contentRect;
            // The scale fits the design square inside the shorter side. For a 100 by 80 content
            // rect, k = 80 / 64 = 1.25.
            float k = Mathf.Min(rect.width, rect.height) / Box;
            // A zero-sized element, such as one not yet laid out, has k of zero and draws nothing.
            if (k <= 0) return;
            // This centres the scaled square on the longer axis. Continuing the example, the
            // square is 80 units wide, so x is offset by (100 - 80) / 2 = 10 and y by 0.
            var o = new Vector2(rect.x + (rect.width - Box * k) * 0.5f,
                                rect.y + (rect.height - Box * k) * 0.5f);

            // Cap, join and both colours are reset at the start of every redraw. A case that
            // leaves them changed, such as Crown's butt caps, therefore affects only the rest of
            // its own draw.
            var p = ctx.painter2D;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            p.strokeColor = _tint;
            p.fillColor = _tint;

            // There is no default branch, so a kind with no case below draws an empty element.
            switch (_kind)
            {
                // ——— weapons ———
                case GlyphKind.Dash:
                {
                    // Each stroke width is multiplied by k, so line thickness scales with the icon
                    // just as its coordinates do.
                    p.lineWidth = 5.5f * k;
                    Line(p, o, k, 19, 18, 31, 32, 19, 46);
                    Line(p, o, k, 34, 18, 46, 32, 34, 46);
                    break;
                }
                case GlyphKind.Pierce:
                {
                    p.lineWidth = 3.5f * k;
                    // The ring is stroked at 60% of the tint's alpha. The full tint is restored
                    // before the arrow is drawn on top.
                    p.strokeColor = new Color(_tint.r, _tint.g, _tint.b, _tint.a * 0.6f);
                    p.BeginPath();
                    // An arc from 0 to 360 degrees closes into a full circle. The same pattern
                    // draws every disc and ring in this switch.
                    p.Arc(P(o, k, 29, 35), 11.5f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Stroke();
                    p.strokeColor = _tint;
                    p.lineWidth = 5f * k;
                    Line(p, o, k, 11, 53, 52, 12);
                    Line(p, o, k, 37, 12, 52, 12, 52, 27);
                    break;
                }
                case GlyphKind.Grenade:
                {
                    p.BeginPath();
                    p.Arc(P(o, k, 28, 40), 15f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    // Butt caps keep the thick neck segment square at both ends. Round caps are
                    // restored before the fuse and the spark strokes.
                    p.lineCap = LineCap.Butt;
                    p.lineWidth = 9f * k;
                    Line(p, o, k, 33, 30, 39, 22);
                    p.lineCap = LineCap.Round;
                    p.lineWidth = 3f * k;
                    p.BeginPath();
                    p.MoveTo(P(o, k, 39, 21));
                    // The fuse is a single cubic Bezier starting at the neck's top. The three
                    // short lines after it are sparks around the fuse's end.
                    p.BezierCurveTo(P(o, k, 42, 14), P(o, k, 46, 20), P(o, k, 49, 14));
                    p.Stroke();
                    Line(p, o, k, 53, 6, 55, 3);
                    Line(p, o, k, 55, 11, 59, 10);
                    Line(p, o, k, 49, 8, 47, 5);
                    break;
                }
                case GlyphKind.Shot:
                {
                    p.lineWidth = 4.5f * k;
                    p.BeginPath();
                    // A stroked ring with four tick marks crossing it and a filled centre dot, all
                    // centred on (32,32).
                    p.Arc(P(o, k, 32, 32), 15f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Stroke();
                    Line(p, o, k, 32, 7, 32, 21);
                    Line(p, o, k, 32, 43, 32, 57);
                    Line(p, o, k, 7, 32, 21, 32);
                    Line(p, o, k, 43, 32, 57, 32);
                    p.BeginPath();
                    p.Arc(P(o, k, 32, 32), 3.5f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }
                case GlyphKind.Arrow:
                {
                    p.lineWidth = 8f * k;
                    Line(p, o, k, 8, 32, 52, 32);
                    // The three-point Line overload strokes the arrowhead as one polyline, so its
                    // tip gets the round join instead of two overlapping caps.
                    Line(p, o, k, 34, 14, 54, 32, 34, 50);
                    break;
                }
                case GlyphKind.Slash:
                {
                    p.BeginPath();
                    p.MoveTo(P(o, k, 10, 46));
                    // The first Bezier runs out to the tip and the second returns to the start
                    // along a flatter curve. The region between the two curves is filled as a
                    // sliver, and the two short lines after it form a small cross.
                    p.BezierCurveTo(P(o, k, 18, 18), P(o, k, 38, 8), P(o, k, 56, 12));
                    p.BezierCurveTo(P(o, k, 40, 18), P(o, k, 24, 30), P(o, k, 10, 46));
                    p.Fill();
                    p.lineWidth = 3.5f * k;
                    Line(p, o, k, 46, 40, 46, 54);
                    Line(p, o, k, 39, 47, 53, 47);
                    break;
                }
                case GlyphKind.Lunge:
                {
                    p.lineWidth = 6f * k;
                    // The blade, the guard and the grip are separate strokes with different
                    // widths. The two thin lines are drawn last, one on each side.
                    Line(p, o, k, 22, 42, 54, 10);
                    p.lineWidth = 5f * k;
                    Line(p, o, k, 16, 34, 30, 48);
                    p.lineWidth = 6f * k;
                    Line(p, o, k, 23, 41, 14, 50);
                    p.lineWidth = 3f * k;
                    Line(p, o, k, 8, 30, 18, 20);
                    Line(p, o, k, 34, 56, 44, 46);
                    break;
                }
                case GlyphKind.Spin:
                {
                    p.lineWidth = 6f * k;
                    p.BeginPath();
                    // The arc runs from 40 to 330 degrees, leaving a gap. The filled triangle
                    // drawn next sits near the arc's start.
                    p.Arc(P(o, k, 32, 32), 20f * k, Angle.Degrees(40), Angle.Degrees(330));
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(P(o, k, 50, 16));
                    p.LineTo(P(o, k, 58, 30));
                    p.LineTo(P(o, k, 42, 30));
                    p.ClosePath();
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(o, k, 32, 32), 5f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }
                case GlyphKind.Blade:
                {
                    // The second crescent uses 55% alpha and a smaller bulge, so it reads as a
                    // fainter echo. fillColor is restored afterwards.
                    Crescent(p, o, k, 8, 50, 34, 14, 1f);
                    p.fillColor = new Color(_tint.r, _tint.g, _tint.b, _tint.a * 0.55f);
                    Crescent(p, o, k, 26, 56, 54, 24, 0.8f);
                    p.fillColor = _tint;
                    break;
                }
                case GlyphKind.Star:
                {
                    // A large star with outer radius 22 and inner radius 6, and a small one with
                    // radii 8 and 2.5 at the upper right.
                    Star4(p, o, k, 30, 34, 22, 6);
                    Star4(p, o, k, 51, 13, 8, 2.5f);
                    break;
                }
                case GlyphKind.Meteor:
                {
                    p.BeginPath();
                    p.Arc(P(o, k, 22, 42), 12f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    p.lineWidth = 5f * k;
                    Line(p, o, k, 31, 30, 52, 9);
                    p.lineWidth = 3.5f * k;
                    Line(p, o, k, 36, 40, 54, 22);
                    Line(p, o, k, 22, 26, 40, 8);
                    break;
                }
                case GlyphKind.Blink:
                {
                    p.lineWidth = 3.5f * k;
                    // The left diamond is outlined at 60% alpha. After two short dashes, a larger
                    // diamond on the upper right is filled at full tint.
                    p.strokeColor = new Color(_tint.r, _tint.g, _tint.b, _tint.a * 0.6f);
                    Diamond(p, o, k, 15, 44, 9, false);
                    p.strokeColor = _tint;
                    Line(p, o, k, 24, 38, 28, 35);
                    Line(p, o, k, 32, 32, 36, 29);
                    Diamond(p, o, k, 47, 20, 13, true);
                    break;
                }
                case GlyphKind.StarRain:
                {
                    // Three stars of different sizes. Each gets a short diagonal trail stroked
                    // after all the stars are filled.
                    Star4(p, o, k, 16, 40, 11, 3);
                    Star4(p, o, k, 34, 50, 9, 2.5f);
                    Star4(p, o, k, 48, 30, 12, 3.2f);
                    p.lineWidth = 3f * k;
                    Line(p, o, k, 22, 30, 30, 14);
                    Line(p, o, k, 38, 41, 44, 28);
                    Line(p, o, k, 53, 18, 58, 7);
                    break;
                }
                case GlyphKind.Fox:
                {
                    // One fox head at full scale, centred slightly below the middle of the design
                    // square.
                    Fox(p, o, k, 32, 34, 1f);
                    break;
                }
                case GlyphKind.Claws:
                {
                    p.lineWidth = 5.5f * k;
                    // Three parallel diagonal strokes, each offset by 10 units in x and 8 in y.
                    Line(p, o, k, 12, 40, 34, 10);
                    Line(p, o, k, 22, 48, 44, 18);
                    Line(p, o, k, 32, 56, 54, 26);
                    break;
                }
                case GlyphKind.Sanctuary:
                {
                    p.lineWidth = 4f * k;
                    p.BeginPath();
                    // An outlined ring of radius 22 around a filled shield-shaped pentagon that
                    // ends in a point at the bottom.
                    p.Arc(P(o, k, 32, 34), 22f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(P(o, k, 26, 18));
                    p.LineTo(P(o, k, 38, 18));
                    p.LineTo(P(o, k, 38, 46));
                    p.LineTo(P(o, k, 32, 52));
                    p.LineTo(P(o, k, 26, 46));
                    p.ClosePath();
                    p.Fill();
                    break;
                }
                case GlyphKind.Pack:
                {
                    // The two rear heads are filled first at 55% alpha and scale 0.62. The front
                    // head at scale 0.75 and full tint is painted over them where they overlap.
                    p.fillColor = new Color(_tint.r, _tint.g, _tint.b, _tint.a * 0.55f);
                    Fox(p, o, k, 20, 26, 0.62f);
                    Fox(p, o, k, 46, 26, 0.62f);
                    p.fillColor = _tint;
                    Fox(p, o, k, 33, 40, 0.75f);
                    break;
                }
                case GlyphKind.Fan:
                {
                    p.BeginPath();
                    p.MoveTo(P(o, k, 32, 54));
                    // MoveTo puts the apex first, so the arc is joined to it by a straight edge.
                    // ClosePath then returns to the apex, filling a 110-degree wedge.
                    p.Arc(P(o, k, 32, 54), 40f * k, Angle.Degrees(215), Angle.Degrees(325));
                    p.ClosePath();
                    p.Fill();
                    // The dividers use a fixed near-black colour and keep only the tint's alpha,
                    // scaled by 0.9, so they cut visible gaps whatever the tint is.
                    p.strokeColor = new Color(0.02f, 0.03f, 0.07f, _tint.a * 0.9f);
                    p.lineWidth = 2.2f * k;
                    // i runs from 1 to 4, giving angles 237, 259, 281 and 303 degrees. These split
                    // the 110-degree wedge into five 22-degree slices, and the length of 38 stops
                    // the dividers just inside the radius of 40.
                    for (int i = 1; i < 5; i++)
                    {
                        float a = (215 + i * 22f) * Mathf.Deg2Rad;
                        Line(p, o, k, 32, 54, 32 + Mathf.Cos(a) * 38, 54 + Mathf.Sin(a) * 38);
                    }
                    p.strokeColor = _tint;
                    break;
                }
                case GlyphKind.Glide:
                {
                    p.lineWidth = 5f * k;
                    p.BeginPath();
                    p.MoveTo(P(o, k, 8, 42));
                    p.BezierCurveTo(P(o, k, 22, 30), P(o, k, 40, 50), P(o, k, 56, 20));
                    p.Stroke();
                    p.lineWidth = 3.5f * k;
                    p.BeginPath();
                    p.MoveTo(P(o, k, 14, 54));
                    p.BezierCurveTo(P(o, k, 26, 44), P(o, k, 40, 60), P(o, k, 54, 38));
                    p.Stroke();
                    break;
                }
                case GlyphKind.Tornado:
                {
                    p.lineWidth = 5f * k;
                    // Five horizontal bars that narrow towards the bottom, forming a funnel.
                    Line(p, o, k, 10, 12, 54, 12);
                    Line(p, o, k, 16, 23, 50, 23);
                    Line(p, o, k, 22, 34, 44, 34);
                    Line(p, o, k, 26, 45, 40, 45);
                    Line(p, o, k, 30, 55, 35, 55);
                    break;
                }
                case GlyphKind.Dance:
                {
                    // Three petals are drawn at 0, 120 and 240 degrees. d is a petal's direction
                    // and nn is perpendicular to it. The tip is pushed 8 units sideways along nn,
                    // so each petal curves the same way.
                    for (int i = 0; i < 3; i++)
                    {
                        float a0 = i * 120f * Mathf.Deg2Rad;
                        var d = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                        var nn = new Vector2(-d.y, d.x);
                        var mid = new Vector2(32, 32);
                        var tip = mid + d * 26 + nn * 8;
                        var cp = mid + d * 14 - nn * 6;
                        p.BeginPath();
                        // Tracing i = 0: d is (1,0) and nn is (0,1), so the path starts at
                        // (32,37), curves through control (46,36) to the tip (58,40), and returns
                        // through control (46,26) to (32,27).
                        p.MoveTo(P(o, k, mid.x + nn.x * 5, mid.y + nn.y * 5));
                        p.QuadraticCurveTo(P(o, k, cp.x + nn.x * 10, cp.y + nn.y * 10), P(o, k, tip.x, tip.y));
                        p.QuadraticCurveTo(P(o, k, cp.x, cp.y), P(o, k, mid.x - nn.x * 5, mid.y - nn.y * 5));
                        p.ClosePath();
                        p.Fill();
                    }
                    // The centre disc of radius 6 covers the three petal bases where they meet.
                    p.BeginPath();
                    p.Arc(P(o, k, 32, 32), 6f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }

                // ——— perks ———
                case GlyphKind.Brush:
                {
                    p.lineWidth = 5f * k;
                    // The handle line is stroked first. The bristle tip is filled from two
                    // quadratic curves, and a separate drop is filled at the lower right.
                    Line(p, o, k, 52, 10, 28, 34);
                    p.BeginPath();
                    p.MoveTo(P(o, k, 30, 28));
                    p.QuadraticCurveTo(P(o, k, 14, 34), P(o, k, 12, 50));
                    p.QuadraticCurveTo(P(o, k, 28, 48), P(o, k, 36, 34));
                    p.ClosePath();
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(o, k, 44, 50), 5f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }
                case GlyphKind.Stroke:
                {
                    p.BeginPath();
                    p.MoveTo(P(o, k, 8, 44));
                    // The two quadratic curves meet at (58,16) and return to near the start,
                    // filling a tapering swash.
                    p.QuadraticCurveTo(P(o, k, 30, 22), P(o, k, 58, 16));
                    p.QuadraticCurveTo(P(o, k, 34, 34), P(o, k, 14, 54));
                    p.ClosePath();
                    p.Fill();
                    break;
                }
                case GlyphKind.Dot:
                {
                    p.BeginPath();
                    // One large disc with two smaller ones beside it.
                    p.Arc(P(o, k, 30, 34), 14f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(o, k, 50, 16), 4.5f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(o, k, 52, 46), 3.5f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }
                case GlyphKind.Seal:
                {
                    p.lineWidth = 4.5f * k;
                    // An outlined diamond with half-diagonal 25, crossed by a slash and marked
                    // with a small filled dot.
                    Diamond(p, o, k, 32, 32, 25, false);
                    p.lineWidth = 5f * k;
                    Line(p, o, k, 20, 36, 38, 22);
                    p.BeginPath();
                    p.Arc(P(o, k, 40, 40), 5f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }
                case GlyphKind.Note:
                {
                    p.BeginPath();
                    // The note head is filled, then the stem and the flag are stroked from the top
                    // of the stem.
                    p.Arc(P(o, k, 24, 46), 9f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    p.lineWidth = 4.5f * k;
                    Line(p, o, k, 32, 46, 32, 10);
                    Line(p, o, k, 32, 10, 48, 22);
                    break;
                }
                case GlyphKind.Chord:
                {
                    p.lineWidth = 4.5f * k;
                    // The three arcs share the centre (12,32) and have radii 14, 27 and 40. Each
                    // spans -40 to 40 degrees, so they fan out to the right like waves from the
                    // dot.
                    for (int i = 0; i < 3; i++)
                    {
                        p.BeginPath();
                        p.Arc(P(o, k, 12, 32), (14 + i * 13f) * k,
                              Angle.Degrees(-40), Angle.Degrees(40));
                        p.Stroke();
                    }
                    p.BeginPath();
                    p.Arc(P(o, k, 12, 32), 5f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }
                case GlyphKind.Hymn:
                {
                    p.lineWidth = 3.5f * k;
                    p.BeginPath();
                    p.Arc(P(o, k, 32, 32), 22f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Stroke();
                    for (int i = 0; i < 3; i++)
                    {
                        // The angles come out as -90, 30 and 150 degrees. Because y grows
                        // downward, the -90 case gives (32, 10), the top of the ring. Each filled
                        // diamond sits on the ring of radius 22.
                        float a = (i * 120f - 90f) * Mathf.Deg2Rad;
                        Diamond(p, o, k, 32 + Mathf.Cos(a) * 22, 32 + Mathf.Sin(a) * 22, 7, true);
                    }
                    p.BeginPath();
                    p.Arc(P(o, k, 32, 32), 6f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }
                case GlyphKind.Crescendo:
                {
                    p.lineWidth = 5.5f * k;
                    // A single polyline forms the open angle, with a dot at its vertex.
                    Line(p, o, k, 56, 14, 8, 32, 56, 50);
                    p.BeginPath();
                    p.Arc(P(o, k, 8, 32), 4f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }
                case GlyphKind.Puppet:
                {
                    p.lineWidth = 4.5f * k;
                    // The crossbar and the short vertical peg are stroked thick. The three thin
                    // strings hang down towards the head disc.
                    Line(p, o, k, 14, 12, 50, 12);
                    Line(p, o, k, 32, 6, 32, 20);
                    p.lineWidth = 2f * k;
                    Line(p, o, k, 16, 12, 26, 38);
                    Line(p, o, k, 48, 12, 38, 38);
                    Line(p, o, k, 32, 20, 32, 34);
                    p.BeginPath();
                    p.Arc(P(o, k, 32, 44), 10f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }
                case GlyphKind.Recall:
                {
                    p.BeginPath();
                    // The disc is filled first. The curved trail leads away from it and ends at
                    // (12,18), where the arrowhead polyline turns.
                    p.Arc(P(o, k, 48, 44), 9f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    p.lineWidth = 4.5f * k;
                    p.BeginPath();
                    p.MoveTo(P(o, k, 40, 36));
                    p.QuadraticCurveTo(P(o, k, 30, 12), P(o, k, 12, 18));
                    p.Stroke();
                    Line(p, o, k, 20, 10, 12, 18, 20, 27);
                    break;
                }
                case GlyphKind.Swap:
                {
                    p.lineWidth = 5f * k;
                    // Two arrows of equal length pointing in opposite directions, one on the upper
                    // row and one on the lower row.
                    Line(p, o, k, 10, 22, 50, 22);
                    Line(p, o, k, 42, 13, 52, 22, 42, 31);
                    Line(p, o, k, 54, 44, 14, 44);
                    Line(p, o, k, 22, 35, 12, 44, 22, 53);
                    break;
                }
                case GlyphKind.Threads:
                {
                    p.lineWidth = 3f * k;
                    // All three threads converge on (56,54). The star is centred at (50,48), just
                    // before that point.
                    Line(p, o, k, 8, 10, 56, 54);
                    Line(p, o, k, 8, 32, 56, 54);
                    Line(p, o, k, 30, 8, 56, 54);
                    Star4(p, o, k, 50, 48, 12, 3);
                    break;
                }
                case GlyphKind.Crown:
                {
                    // A seven-point polygon forms the crown's three peaks and two dips. The base
                    // bar is stroked with butt caps, which stay in effect only for the rest of
                    // this draw.
                    p.BeginPath();
                    p.MoveTo(P(o, k, 10, 46));
                    p.LineTo(P(o, k, 8, 18));
                    p.LineTo(P(o, k, 22, 31));
                    p.LineTo(P(o, k, 32, 12));
                    p.LineTo(P(o, k, 42, 31));
                    p.LineTo(P(o, k, 56, 18));
                    p.LineTo(P(o, k, 54, 46));
                    p.ClosePath();
                    p.Fill();
                    p.lineWidth = 5f * k;
                    p.lineCap = LineCap.Butt;
                    Line(p, o, k, 10, 53, 54, 53);
                    break;
                }
                case GlyphKind.Swords:
                {
                    p.lineWidth = 5f * k;
                    // Two crossed blades, short guard strokes near their lower ends, and a pommel
                    // disc at each bottom corner.
                    Line(p, o, k, 14, 50, 54, 10);
                    Line(p, o, k, 50, 50, 10, 10);
                    p.lineWidth = 4.5f * k;
                    Line(p, o, k, 12, 40, 24, 52);
                    Line(p, o, k, 40, 52, 52, 40);
                    p.BeginPath();
                    p.Arc(P(o, k, 10, 54), 4f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(o, k, 54, 54), 4f * k, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                    break;
                }

                // ——— juice ———
                case GlyphKind.Elite:
                {
                    p.lineWidth = 4.5f * k;
                    // A star of radius 14 is filled inside an outlined diamond of radius 25, and
                    // both share the centre.
                    Diamond(p, o, k, 32, 32, 25, false);
                    Star4(p, o, k, 32, 32, 14, 4);
                    break;
                }
                case GlyphKind.Flag:
                {
                    p.lineWidth = 5f * k;
                    Line(p, o, k, 16, 8, 16, 57);
                    p.BeginPath();
                    // The flag's top and bottom edges are matching Bezier waves. They are joined
                    // on the right by a notch through (46,22), and the pole is stroked separately.
                    p.MoveTo(P(o, k, 19, 9));
                    p.BezierCurveTo(P(o, k, 32, 4), P(o, k, 40, 16), P(o, k, 54, 11));
                    p.LineTo(P(o, k, 46, 22));
                    p.LineTo(P(o, k, 54, 34));
                    p.BezierCurveTo(P(o, k, 40, 39), P(o, k, 32, 27), P(o, k, 19, 32));
                    p.ClosePath();
                    p.Fill();
                    break;
                }
                case GlyphKind.LevelUp:
                {
                    p.lineWidth = 7f * k;
                    // Two identical upward chevrons stacked 18 units apart.
                    Line(p, o, k, 12, 34, 32, 14, 52, 34);
                    Line(p, o, k, 12, 52, 32, 32, 52, 52);
                    break;
                }
                case GlyphKind.Hourglass:
                {
                    p.lineWidth = 5f * k;
                    Line(p, o, k, 14, 8, 50, 8);
                    Line(p, o, k, 14, 56, 50, 56);
                    p.lineWidth = 4f * k;
                    // The glass is stroked as one closed six-point outline, pinched at y = 32. The
                    // filled triangle below it is the sand.
                    p.BeginPath();
                    p.MoveTo(P(o, k, 18, 9));
                    p.LineTo(P(o, k, 46, 9));
                    p.LineTo(P(o, k, 34, 32));
                    p.LineTo(P(o, k, 46, 55));
                    p.LineTo(P(o, k, 18, 55));
                    p.LineTo(P(o, k, 30, 32));
                    p.ClosePath();
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(P(o, k, 32, 40));
                    p.LineTo(P(o, k, 42, 53));
                    p.LineTo(P(o, k, 22, 53));
                    p.ClosePath();
                    p.Fill();
                    break;
                }
                case GlyphKind.Check:
                {
                    p.lineWidth = 9f * k;
                    // One three-point polyline with a wide stroke forms the whole check mark.
                    Line(p, o, k, 10, 34, 26, 50, 55, 14);
                    break;
                }
                case GlyphKind.Overdrive:
                {
                    p.BeginPath();
                    // A six-point filled polygon in the shape of a lightning bolt, with no stroke.
                    p.MoveTo(P(o, k, 37, 7));
                    p.LineTo(P(o, k, 17, 36));
                    p.LineTo(P(o, k, 29, 36));
                    p.LineTo(P(o, k, 25, 57));
                    p.LineTo(P(o, k, 47, 26));
                    p.LineTo(P(o, k, 35, 26));
                    p.ClosePath();
                    p.Fill();
                    break;
                }
            }
        }

        /// <summary>
        /// Maps a design-space point to element space as o plus the point times k. With k = 1.25
        /// and o = (10,0), the centre (32,32) lands at (50,40).
        /// </summary>
        private static Vector2 P(Vector2 o, float k, float x, float y) => new Vector2(o.x + x * k, o.y + y * k);

        /// <summary>Four-arm star centred at (x,y) with the given outer and inner radius.</summary>
        private static void Star4(Painter2D p, Vector2 o, float k, float x, float y, float outer, float inner)
        {
            p.BeginPath();
            // The star has eight vertices 45 degrees apart, starting at -90 degrees. Even indices
            // use the outer radius and odd ones the inner, so the four arms point up, right, down
            // and left. Radii are in design units and are scaled only through P.
            for (int i = 0; i < 8; i++)
            {
                float a = (i * 45f - 90f) * Mathf.Deg2Rad;
                float rr = (i % 2 == 0) ? outer : inner;
                var v = P(o, k, x + Mathf.Cos(a) * rr, y + Mathf.Sin(a) * rr);
                if (i == 0) p.MoveTo(v); else p.LineTo(v);
            }
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// r is the half-diagonal in design units, and the vertices run top, right, bottom, left.
        /// An outlined diamond uses whatever lineWidth and strokeColor the caller has set.
        /// </summary>
        private static void Diamond(Painter2D p, Vector2 o, float k, float x, float y, float r, bool fill)
        {
            p.BeginPath();
            p.MoveTo(P(o, k, x, y - r));
            p.LineTo(P(o, k, x + r, y));
            p.LineTo(P(o, k, x, y + r));
            p.LineTo(P(o, k, x - r, y));
            p.ClosePath();
            if (fill) p.Fill(); else p.Stroke();
        }

        /// <summary>A blade: thick lens between two points with a bellied cut side.</summary>
        private static void Crescent(Painter2D p, Vector2 o, float k, float x0, float y0, float x1, float y1, float bulge)
        {
            // nrm is the segment rotated by 90 degrees, with the same length as the segment. Both
            // control points lie on that side of the midpoint, at 0.45 and 0.18 of nrm, scaled by
            // bulge. The outer curve therefore bows further than the return curve, and the fill
            // between them is the blade. If the two points are equal, nrm is zero and the path
            // collapses.
            var a = new Vector2(x0, y0);
            var b = new Vector2(x1, y1);
            var along = b - a;
            var nrm = new Vector2(along.y, -along.x).normalized * along.magnitude;
            // For the first Blade call, a = (8,50) and b = (34,14), so along = (26,-36), nrm =
            // (-36,-26) and the midpoint is (21,32). This gives c1 = (4.8,20.3) and c2 =
            // (14.52,27.32).
            var c1 = (a + b) * 0.5f + nrm * (0.45f * bulge);
            var c2 = (a + b) * 0.5f + nrm * (0.18f * bulge);
            p.BeginPath();
            p.MoveTo(P(o, k, a.x, a.y));
            p.QuadraticCurveTo(P(o, k, c1.x, c1.y), P(o, k, b.x, b.y));
            p.QuadraticCurveTo(P(o, k, c2.x, c2.y), P(o, k, a.x, a.y));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>A stylised fox head.</summary>
        private static void Fox(Painter2D p, Vector2 o, float k, float x, float y, float s)
        {
            // A seven-point polygon scaled by s about (x,y). At s = 1 it spans 36 units across the
            // ear tips and 40 from ear tip to chin.
            p.BeginPath();
            p.MoveTo(P(o, k, x - 18 * s, y - 20 * s));   // left ear tip
            p.LineTo(P(o, k, x - 8 * s, y - 8 * s));     // left ear inner
            p.LineTo(P(o, k, x + 8 * s, y - 8 * s));     // right ear inner
            p.LineTo(P(o, k, x + 18 * s, y - 20 * s));   // right ear tip
            p.LineTo(P(o, k, x + 18 * s, y - 2 * s));    // cheek
            p.LineTo(P(o, k, x, y + 20 * s));            // chin point
            p.LineTo(P(o, k, x - 18 * s, y - 2 * s));    // cheek
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Each call strokes its own path, so overlapping segments from separate calls get separate
        /// end caps.
        /// </summary>
        private static void Line(Painter2D p, Vector2 o, float k, float x0, float y0, float x1, float y1)
        {
            p.BeginPath();
            p.MoveTo(P(o, k, x0, y0));
            p.LineTo(P(o, k, x1, y1));
            p.Stroke();
        }

        /// <summary>
        /// The three points are stroked as one path, so the corner at the middle point uses the
        /// painter's lineJoin.
        /// </summary>
        private static void Line(Painter2D p, Vector2 o, float k, float x0, float y0, float x1, float y1, float x2, float y2)
        {
            p.BeginPath();
            p.MoveTo(P(o, k, x0, y0));
            p.LineTo(P(o, k, x1, y1));
            p.LineTo(P(o, k, x2, y2));
            p.Stroke();
        }
    }
}
