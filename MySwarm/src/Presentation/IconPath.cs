using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>
    /// Icône de l'interface, en vecteur : le tracé vient de <see cref="IconArt"/> et est tracé ici par le
    /// Painter2D d'UI Toolkit.
    /// <para>Une icône vaut un tracé par graphisme, décodé une fois pour toutes (<see cref="Get"/>).</para>
    /// </summary>
    public sealed class IconPath
    {
        private sealed class Layer
        {
            public bool Stroke;
            public bool EvenOdd;
            public bool Butt;
            public float Width;
            public Tone Tone;
            public Cmd[] Cmds;
        }

        private enum Op : byte { Move, Line, Cubic, Quad, Arc, Close }

        /// <summary>Ton d'un calque : plein, estompé ou ombre.</summary>
        public enum Tone : byte { Full, Dim, Dark }

        private struct Cmd
        {
            public Op Op;
            public Vector2 A;
            public Vector2 B;
            public Vector2 C;
            public float Radius;
            public float Start;
            public float End;
            public bool Clockwise;
        }

        /// <summary>Côté d'origine des tracés : boîte 64.</summary>
        public const float Box = 64f;
        /// <summary>Opacité du ton estompé.</summary>
        private const float DimAlpha = 0.45f;

        private readonly Layer[] _layers;

        private IconPath(Layer[] layers) { _layers = layers; }

        private static Dictionary<string, IconPath> _all;

        /// <summary>Le tracé de l'icône du graphisme, ou <c>null</c> s'il n'en a pas.</summary>
        public static IconPath Get(string id)
        {
            // Dictionary lookups throw on a null key, so null is answered first.
            if (id == null) return null;
            // The table is built on the first call. Ids and Paths are read as parallel arrays, and
            // a repeated id keeps its last path.
            if (_all == null)
            {
                _all = new Dictionary<string, IconPath>(IconArt.Ids.Length);
                for (int i = 0; i < IconArt.Ids.Length; i++)
                    _all[IconArt.Ids[i]] = Parse(IconArt.Paths[i]);
            }
            return _all.TryGetValue(id, out IconPath icon) ? icon : null;
        }

        /// <summary>Le graphisme a-t-il une icône ?</summary>
        public static bool Exists(string id) => Get(id) != null;

        /// <summary>
        /// Trace l'icône, centrée dans <paramref name="r"/>. <paramref name="tint"/> colore les calques pleins,
        /// les calques estompés le prennent avec moins d'opacité, et les ombres prennent <paramref name="dark"/>.
        /// </summary>
        public void Draw(Painter2D p, Rect r, Color tint, Color dark)
        {
            // The scale fits the 64 box into the shorter side. A 128×96 rect gives s 1.5, a 96×96
            // icon shifted 16 right.
            float s = Mathf.Min(r.width, r.height) / Box;
            // An empty or negative rect draws nothing.
            if (s <= 0f) return;

            Vector2 o = new Vector2(r.x + (r.width - Box * s) * 0.5f,
                                    r.y + (r.height - Box * s) * 0.5f);
            // The faded tone keeps the tint colour at 45% of its alpha.
            Color dim = new Color(tint.r, tint.g, tint.b, tint.a * DimAlpha);

            foreach (Layer layer in _layers)
            {
                // Shadow alpha is multiplied by the tint alpha, so fading the tint fades the
                // shadows too.
                Color c = layer.Tone == Tone.Dark ? new Color(dark.r, dark.g, dark.b, dark.a * tint.a)
                        : layer.Tone == Tone.Dim ? dim
                        : tint;
                // Each layer is its own path with its own colour and fill rule.
                p.BeginPath();
                foreach (Cmd cmd in layer.Cmds)
                {
                    switch (cmd.Op)
                    {
                        case Op.Move: p.MoveTo(o + cmd.A * s); break;
                        case Op.Line: p.LineTo(o + cmd.A * s); break;
                        case Op.Cubic: p.BezierCurveTo(o + cmd.A * s, o + cmd.B * s, o + cmd.C * s); break;
                        case Op.Quad: p.QuadraticCurveTo(o + cmd.A * s, o + cmd.B * s); break;
                        case Op.Arc:
                            p.Arc(o + cmd.A * s, cmd.Radius * s, cmd.Start, cmd.End,
                                  cmd.Clockwise ? ArcDirection.Clockwise : ArcDirection.CounterClockwise);
                            break;
                        case Op.Close: p.ClosePath(); break;
                    }
                }
                if (layer.Stroke)
                {
                    // Stroke width scales with the icon.
                    p.lineWidth = layer.Width * s;
                    p.lineCap = layer.Butt ? LineCap.Butt : LineCap.Round;
                    p.lineJoin = LineJoin.Round;
                    p.strokeColor = c;
                    p.Stroke();
                }
                else
                {
                    p.fillColor = c;
                    p.Fill(layer.EvenOdd ? FillRule.OddEven : FillRule.NonZero);
                }
            }
        }

        /// <summary>
        /// Décode une icône : des calques séparés par <c>;</c>, chacun <c>style|tracé</c>. Le style commence
        /// par <c>~</c> pour le ton estompé ou <c>#</c> pour l'ombre, puis dit s'il fonctionne au trait
        /// (<c>S</c> suivi de l'épaisseur, <c>b</c> final pour des bouts droits) ou au plein (<c>E</c> pour la
        /// règle pair-impair, sinon non nulle).
        /// </summary>
        private static IconPath Parse(string text)
        {
            string[] subs = text.Split(';');
            var layers = new Layer[subs.Length];
            for (int i = 0; i < subs.Length; i++)
            {
                string seg = subs[i];
                // Each layer must contain '|', and its style must be non-empty. Otherwise
                // Substring or style[0] throws.
                int bar = seg.IndexOf('|');
                string style = seg.Substring(0, bar);
                var layer = new Layer();
                if (style[0] == '~') { layer.Tone = Tone.Dim; style = style.Substring(1); }
                else if (style[0] == '#') { layer.Tone = Tone.Dark; style = style.Substring(1); }
                if (style[0] == 'S')
                {
                    layer.Stroke = true;
                    layer.Butt = style.EndsWith("b", StringComparison.Ordinal);
                    // "S2.5b" gives a butt-capped stroke of width 2.5. The trailing 'b' is cut
                    // before parsing.
                    layer.Width = float.Parse(style.Substring(1, style.Length - (layer.Butt ? 2 : 1)),
                                              CultureInfo.InvariantCulture);
                }
                else layer.EvenOdd = style[0] == 'E';
                layer.Cmds = ParsePath(seg.Substring(bar + 1));
                layers[i] = layer;
            }
            return new IconPath(layers);
        }

        /// <summary>Décode un tracé M/L/H/V/C/Q/A/Z, absolu.</summary>
        private static Cmd[] ParsePath(string d)
        {
            var list = new List<Cmd>();
            int i = 0;
            char op = 'M';
            Vector2 cur = Vector2.zero;
            Vector2 start = Vector2.zero;
            while (true)
            {
                SkipSpaces(d, ref i);
                if (i >= d.Length) break;
                char ch = d[i];
                // A number with no letter before it repeats the last command, as in SVG.
                if (char.IsLetter(ch)) { op = ch; i++; }
                switch (op)
                {
                    case 'M':
                        start = cur = new Vector2(Num(d, ref i), Num(d, ref i));
                        list.Add(new Cmd { Op = Op.Move, A = cur });
                        // Extra pairs after M are lines, as in SVG.
                        op = 'L';
                        break;
                    case 'L':
                        cur = new Vector2(Num(d, ref i), Num(d, ref i));
                        list.Add(new Cmd { Op = Op.Line, A = cur });
                        break;
                    case 'H':
                        cur = new Vector2(Num(d, ref i), cur.y);
                        list.Add(new Cmd { Op = Op.Line, A = cur });
                        break;
                    case 'V':
                        cur = new Vector2(cur.x, Num(d, ref i));
                        list.Add(new Cmd { Op = Op.Line, A = cur });
                        break;
                    case 'C':
                        {
                            Vector2 a = new Vector2(Num(d, ref i), Num(d, ref i));
                            Vector2 b = new Vector2(Num(d, ref i), Num(d, ref i));
                            cur = new Vector2(Num(d, ref i), Num(d, ref i));
                            list.Add(new Cmd { Op = Op.Cubic, A = a, B = b, C = cur });
                            break;
                        }
                    case 'Q':
                        {
                            Vector2 a = new Vector2(Num(d, ref i), Num(d, ref i));
                            cur = new Vector2(Num(d, ref i), Num(d, ref i));
                            list.Add(new Cmd { Op = Op.Quad, A = a, B = cur });
                            break;
                        }
                    case 'A':
                        {
                            float rr = Num(d, ref i);
                            // ry and the rotation are read only to move past them. Only rx shapes
                            // the arc, so every arc is circular.
                            Num(d, ref i);
                            Num(d, ref i);
                            bool large = Num(d, ref i) != 0f;
                            bool sweep = Num(d, ref i) != 0f;
                            Vector2 to = new Vector2(Num(d, ref i), Num(d, ref i));
                            list.Add(ArcCmd(cur, to, rr, large, sweep));
                            cur = to;
                            break;
                        }
                    case 'Z':
                        list.Add(new Cmd { Op = Op.Close });
                        // Close moves the current point back to the subpath start, so a following
                        // H, V or A starts there.
                        cur = start;
                        break;
                    default: throw new FormatException("Commande de tracé inconnue : " + op);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Un arc SVG <c>A rx ry rot large sweep x y</c>, reconstitué en arc de cercle du Painter2D de rayon
        /// <c>rx</c>, relevé au rayon minimal s'il est trop court ; sweep-flag à 1 = sens horaire à l'écran (y vers le bas).
        /// </summary>
        private static Cmd ArcCmd(Vector2 from, Vector2 to, float r, bool large, bool sweep)
        {
            Vector2 mid = (from + to) * 0.5f;
            Vector2 half = (to - from) * 0.5f;
            float lenSq = half.sqrMagnitude;
            // A radius too short to span the chord is raised to half the chord. From (0,0) to
            // (10,0) with r 3, r becomes 5 and the centre is the midpoint (5,0).
            if (r * r < lenSq) r = Mathf.Sqrt(lenSq);
            float h = Mathf.Sqrt(Mathf.Max(0f, r * r - lenSq));
            // Equal endpoints give a zero perpendicular, so the centre falls on the midpoint
            // instead of dividing by zero.
            Vector2 perp = lenSq > 0f ? new Vector2(-half.y, half.x).normalized : Vector2.zero;
            // The centre goes on the side picked by comparing large and sweep: equal flags take
            // the -perp side, unequal ones the +perp side. From (0,0) to (10,0) with r 8, h is
            // about 6.24, so the centre is (5,-6.24) or (5,6.24).
            Vector2 c = mid + perp * (large == sweep ? -h : h);
            float startDeg = Mathf.Atan2(from.y - c.y, from.x - c.x) * Mathf.Rad2Deg;
            float endDeg = Mathf.Atan2(to.y - c.y, to.x - c.x) * Mathf.Rad2Deg;
            // The end angle is unwrapped so the arc runs the requested way. With sweep, start 170
            // and end -170 become 170 to 190, a 20° turn and not 340°. Without sweep, the end ends
            // strictly below the start.
            if (sweep)
            {
                while (endDeg <= startDeg) endDeg += 360f;
            }
            else
            {
                while (endDeg >= startDeg) endDeg -= 360f;
            }
            return new Cmd { Op = Op.Arc, A = c, Radius = r, Start = startDeg, End = endDeg, Clockwise = sweep };
        }

        private static void SkipSpaces(string d, ref int i)
        {
            while (i < d.Length && (d[i] == ' ' || d[i] == ',')) i++;
        }

        /// <summary>Un nombre du tracé (signe, décimales).</summary>
        private static float Num(string d, ref int i)
        {
            SkipSpaces(d, ref i);
            int from = i;
            if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
            while (i < d.Length && (char.IsDigit(d[i]) || d[i] == '.')) i++;
            return float.Parse(d.Substring(from, i - from), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Élément qui trace une icône : ignoré par le pointeur, il se retrace quand l'icône ou ses couleurs changent.
    /// </summary>
    public sealed class IconElement : VisualElement
    {
        private IconPath _icon;
        private Color _tint = Color.white;
        private Color _dark = new Color(0.024f, 0.035f, 0.086f);

        public IconElement()
        {
            // Pointer events pass through to the elements beneath.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += ctx =>
            {
                // The icon is fitted to contentRect, inside padding and border.
                if (_icon != null) _icon.Draw(ctx.painter2D, contentRect, _tint, _dark);
            };
        }

        /// <summary>
        /// Setting an unchanged value skips the repaint.
        /// </summary>
        public IconPath Icon { get => _icon; set { if (_icon == value) return; _icon = value; MarkDirtyRepaint(); } }
        public Color Tint { get => _tint; set { if (_tint == value) return; _tint = value; MarkDirtyRepaint(); } }
        public Color Dark { get => _dark; set { if (_dark == value) return; _dark = value; MarkDirtyRepaint(); } }
    }
}
