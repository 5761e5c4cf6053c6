/*
 * Draws a picture plate during UI Toolkit's visual-content generation. Most setters store a value
 * and ask for a repaint only when it changes. Each Draw rebuilds the plate outline into the shared
 * Shape buffer and maps the texture onto it with its own mesh. It then layers shades, sweep bands,
 * a flash and an outline through the Ink batch, between Ink.Begin and Ink.End. Shades and bands
 * are cut out of the outline with half-plane clips, so they follow its slanted edges and never
 * spill past them.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>
    /// A flat-shaded picture plate. The texture is drawn into the plate's shape, which may be
    /// slanted, and optional top and bottom shades, a light sweep, a flash and an outline are
    /// drawn over it.
    ///
    /// The picture is cropped to fit the plate's aspect, then <see cref="Show"/> narrows the crop
    /// with its focus and zoom, and every vertex of the shape maps its UVs through that window.
    /// </summary>
    public sealed class ArtPanel : VisualElement
    {
        /// <summary>
        /// Scratch buffers shared by all instances. Each Draw refills Shape first, and Picture and
        /// Band read it during that same call; Part and Part2 take the clip results.
        /// </summary>
        private static readonly Vector2[] Shape = new Vector2[Ink.MaxPoints];
        private static readonly Vector2[] Part = new Vector2[Ink.MaxPoints];
        private static readonly Vector2[] Part2 = new Vector2[Ink.MaxPoints];

        private Texture2D _texture;
        /// <summary>
        /// Picture measures focus.y from the top of the image, so this default sits centred and 30%
        /// of the way down.
        /// </summary>
        private Vector2 _focus = new Vector2(0.5f, 0.3f);
        private float _focusAt = 0.3f;
        private float _zoom = 1f;
        private Color _tint = Color.white;
        private float _slant;

        private Color _line;
        private Color _shadeTop, _shadeBottom;
        private float _lineWidth;
        private float _shadeTopTo;
        /// <summary>
        /// With these defaults (top range 0, bottom range starting at 1), both shades stay hidden
        /// until SetShade gives them a range.
        /// </summary>
        private float _shadeBottomFrom = 1f;
        private float _flash;
        /// <summary>
        /// -1 lies outside [0, 1], so no sweep is drawn until one is set.
        /// </summary>
        private float _sweep = -1f;
        private Color _sweepColor = new Color(1f, 1f, 1f, 0.5f);

        public ArtPanel()
        {
            // The panel is ignored by picking, so pointer events reach the elements beneath it.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        public Texture2D Texture { get { return _texture; } }

        public void Show(Texture2D texture, Vector2 focus, float zoom, float focusAt)
        {
            if (_texture == texture && _focus == focus && _zoom == zoom && _focusAt == focusAt) return;
            _texture = texture;
            _focus = focus;
            // A zoom below 1 would make the crop window larger than the image. Clamping keeps the
            // crop fractions at most 1, which the focus clamps in Picture rely on.
            _zoom = Mathf.Max(1f, zoom);
            _focusAt = focusAt;
            MarkDirtyRepaint();
        }

        public float Slant
        {
            set { if (_slant != value) { _slant = value; MarkDirtyRepaint(); } }
        }

        public Color Tint
        {
            set { if (_tint != value) { _tint = value; MarkDirtyRepaint(); } }
        }

        public void SetLine(Color color, float width)
        {
            if (_line == color && _lineWidth == width) return;
            _line = color;
            _lineWidth = width;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Unlike the other setters, this always repaints. topTo and bottomFrom are fractions of
        /// the plate height: the top shade covers 0 to topTo, and the bottom shade covers
        /// bottomFrom to 1.
        /// </summary>
        public void SetShade(Color top, float topTo, Color bottom, float bottomFrom)
        {
            _shadeTop = top;
            _shadeTopTo = topTo;
            _shadeBottom = bottom;
            _shadeBottomFrom = bottomFrom;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// A light sweep across the plate: a wide faint band and a narrow bright one, running from
        /// off the left edge at 0 to off the right edge at 1. Outside that range it is hidden.
        /// </summary>
        public float Sweep
        {
            set { if (_sweep != value) { _sweep = value; MarkDirtyRepaint(); } }
        }

        public Color SweepColor
        {
            set { if (_sweepColor != value) { _sweepColor = value; MarkDirtyRepaint(); } }
        }

        public float Flash
        {
            set { if (_flash != value) { _flash = value; MarkDirtyRepaint(); } }
        }

        private void Draw(MeshGenerationContext context)
        {
            float w = layout.width, h = layout.height;
            // The width is NaN before the first layout pass; a plate under one pixel has nothing
            // to draw.
            if (float.IsNaN(w) || w < 1f || h < 1f) return;

            // The cut is 0, so this always yields four points: a parallelogram when slanted,
            // otherwise the full rectangle.
            int n = Ink.PlateShape(new Rect(0, 0, w, h), _slant, 0f, Shape);
            // Picture allocates its textured mesh before Ink collects anything, so everything
            // drawn after it lies on top.
            if (_texture != null && _tint.a > 0f) Picture(context, w, h, n);

            Ink ink = Ink.Begin(context);

            if (_shadeTop.a > 0f && _shadeTopTo > 0f)
            {
                float y = h * _shadeTopTo;
                // UI y grows downward, so the down normal keeps the part above the line. For
                // example, h 200 and topTo 0.25 keep y 0 to 50, fading from full colour at the top
                // to clear at 50.
                int m = Ink.Clip(Shape, n, new Vector2(0f, y), Vector2.down, Part);
                ink.Fill(Part, m, _shadeTop, Clear(_shadeTop), new Vector2(0f, 0f), new Vector2(0f, y));
            }
            if (_shadeBottom.a > 0f && _shadeBottomFrom < 1f)
            {
                float y = h * _shadeBottomFrom;
                // The up normal keeps everything below the line, and the fade runs the other way,
                // from clear at the line to full at the bottom.
                int m = Ink.Clip(Shape, n, new Vector2(0f, y), Vector2.up, Part);
                ink.Fill(Part, m, Clear(_shadeBottom), _shadeBottom, new Vector2(0f, y), new Vector2(0f, h));
            }

            if (_sweep >= 0f && _sweep <= 1f)
            {
                // The plate's sides move right by slant for every h upward. This direction is
                // perpendicular to them, so the band edges run parallel to the sides.
                Vector2 across = new Vector2(h, _slant).normalized;
                float travel = w + h * 0.5f;
                // The band centre runs from -h/4 at 0 to w + h/4 at 1. For example, w 400 and h
                // 200 give travel 500, so x runs from -50 to 450.
                float x = -h * 0.25f + _sweep * travel;
                // Colour multiplication is per channel, so only the alpha is scaled by 0.35. The
                // narrow 36-unit band is centred 40 units ahead of the wide one.
                Band(ink, n, across, x, 150f, _sweepColor * new Color(1f, 1f, 1f, 0.35f), h);
                Band(ink, n, across, x + 40f, 36f, _sweepColor, h);
            }

            // A white wash over the whole plate; its strength is _flash.
            if (_flash > 0f) ink.Fill(Shape, n, new Color(1f, 1f, 1f, _flash));

            // The outline is drawn last so it stays on top of the shades and the sweep.
            if (_line.a > 0f && _lineWidth > 0f) ink.Stroke(Shape, n, _lineWidth, _line);

            ink.End();
        }

        private void Band(Ink ink, int n, Vector2 across, float x, float width, Color color, float h)
        {
            // a and b sit on the bottom edge, width apart. Clipping to the far side of a, then to
            // the near side of b, leaves a strip parallel to the plate's sides.
            Vector2 a = new Vector2(x - width * 0.5f, h);
            Vector2 b = new Vector2(x + width * 0.5f, h);
            int m = Ink.Clip(Shape, n, a, across, Part);
            // Fewer than three points means the strip misses the plate.
            if (m < 3) return;
            m = Ink.Clip(Part, m, b, -across, Part2);
            if (m >= 3) ink.Fill(Part2, m, color);
        }

        private void Picture(MeshGenerationContext context, float w, float h, int n)
        {
            float iw = _texture.width, ih = _texture.height;
            // The int Max guards against a zero image height. pa is the image's aspect, plate the
            // panel's.
            float pa = iw / Mathf.Max(1, ih), plate = w / h;
            // The crop, in image fractions, matches the plate's aspect. For example, a square
            // image on a 400x200 plate gives cw 1 and ch 0.5.
            float cw = plate > pa ? 1f : plate / pa;
            float ch = plate > pa ? pa / plate : 1f;
            // Zoom 2 halves that crop to 0.5 by 0.25.
            cw /= _zoom;
            ch /= _zoom;
            float fx = Mathf.Clamp(_focus.x, cw * 0.5f, 1f - cw * 0.5f);
            // The shift puts focus.y at the fraction focusAt down the window, since its top is
            // focus.y - focusAt*ch. Example: focus.y 0.3, focusAt 0.3, ch 0.25 gives fy 0.35,
            // which lies inside the clamp range 0.125 to 0.875.
            float fy = Mathf.Clamp(_focus.y + (0.5f - _focusAt) * ch, ch * 0.5f, 1f - ch * 0.5f);
            float left = fx - cw * 0.5f, bottom = fy - ch * 0.5f;

            // Each vertex keeps its plate position and gets UVs from the crop window, so slanted
            // corners simply mask the picture instead of stretching it.
            var mesh = context.Allocate(n, (n - 2) * 3, _texture);
            Color32 tint = _tint;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = Shape[i];
                float u = left + p.x / w * cw;
                // Texture v runs upward while plate y runs down, hence the flip. With bottom
                // 0.225, the plate's top edge samples v 0.775.
                float v = 1f - (bottom + p.y / h * ch);
                mesh.SetNextVertex(new Vertex
                {
                    position = new Vector3(p.x, p.y, Vertex.nearZ),
                    tint = tint,
                    uv = new Vector2(u, v),
                });
            }
            // A fan from vertex 0, which is exact for the convex outline PlateShape returns.
            for (int i = 1; i < n - 1; i++)
            {
                mesh.SetNextIndex(0);
                mesh.SetNextIndex((ushort)i);
                mesh.SetNextIndex((ushort)(i + 1));
            }
        }

        /// <summary>
        /// Gradients ending here change only alpha; the rgb stays fixed.
        /// </summary>
        private static Color Clear(Color c) { return new Color(c.r, c.g, c.b, 0f); }
    }
}
