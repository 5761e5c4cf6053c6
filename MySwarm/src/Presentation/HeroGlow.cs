using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>
    /// The home screen's glow: a tinted wash off the left edge, a night gradient that turns the
    /// panel side into a dark plane behind the menu, a top band, a bottom shade behind the
    /// controls, and a few faint light slabs for depth. All vector, redrawn on resize.
    /// </summary>
    public sealed class HeroGlow : VisualElement
    {
        /// <summary>
        /// Shared scratch that Quad overwrites, so each fill must follow its own Quad before the
        /// next one.
        /// </summary>
        private static readonly Vector2[] Points = new Vector2[8];
        private static readonly Color Night = new Color(0.016f, 0.024f, 0.060f, 1f);

        private Color _tint = new Color(0.4f, 0.9f, 1f);
        private float _panelLeft = 960f;

        public HeroGlow()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("fill");
            generateVisualContent += Draw;
        }

        public Color Tint
        {
            set { if (_tint != value) { _tint = value; MarkDirtyRepaint(); } }
        }

        public float PanelLeft
        {
            set { if (_panelLeft != value) { _panelLeft = value; MarkDirtyRepaint(); } }
        }

        private void Draw(MeshGenerationContext context)
        {
            float w = layout.width, h = layout.height;
            if (float.IsNaN(w) || w < 1f || h < 1f) return;

            Ink ink = Ink.Begin(context);

            // The wash: a tinted light off the left edge, fading out past the panel's edge.
            Color warm = new Color(_tint.r, _tint.g, _tint.b, 0.26f);
            Color warmClear = new Color(_tint.r, _tint.g, _tint.b, 0f);
            // Alpha 0.26 at the left edge, fading to zero 200 px past the panel's left edge.
            Quad(0f, 0f, _panelLeft + 200f, h);
            ink.Fill(Points, 4, warm, warmClear, new Vector2(0f, 0f), new Vector2(_panelLeft + 200f, 0f));

            // Drawn after the wash so it darkens it. Clear 260 px left of the panel, 0.88 at 80 px
            // inside it and held to the right edge: panelLeft 960 ramps from 700 to 1040.
            float fadeStart = _panelLeft - 260f;
            Quad(fadeStart, 0f, w, h);
            ink.Fill(Points, 4, Alpha(Night, 0f), Alpha(Night, 0.88f), new Vector2(fadeStart, 0f), new Vector2(_panelLeft + 80f, 0f));

            // A top shade, fading out downwards.
            Quad(0f, 0f, w, 190f);
            ink.Fill(Points, 4, Alpha(Night, 0.75f), Alpha(Night, 0f), new Vector2(0f, 0f), new Vector2(0f, 190f));

            // The bottom shade behind the controls.
            Quad(0f, h - 330f, w, h);
            // Full 0.94 is reached 90 px above the bottom and held below that.
            ink.Fill(Points, 4, Alpha(Night, 0f), Alpha(Night, 0.94f), new Vector2(0f, h - 330f), new Vector2(0f, h - 90f));

            // The slabs lean by 0.3 of the height, so their angle is the same at any screen
            // height; their x counts back from the right edge.
            float horizon = h * 0.30f;
            Slab(ink, w - 520f, 150f, horizon, h, new Color(_tint.r, _tint.g, _tint.b, 0.035f));
            Slab(ink, w - 330f, 10f, horizon, h, new Color(_tint.r, _tint.g, _tint.b, 0.07f));
            Slab(ink, w - 230f, 60f, horizon, h, new Color(_tint.r, _tint.g, _tint.b, 0.03f));

            ink.End();
        }

        private static Color Alpha(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        private static void Quad(float x0, float y0, float x1, float y1)
        {
            Points[0] = new Vector2(x0, y0);
            Points[1] = new Vector2(x1, y0);
            Points[2] = new Vector2(x1, y1);
            Points[3] = new Vector2(x0, y1);
        }

        private static void Slab(Ink ink, float x, float width, float lean, float h, Color color)
        {
            Points[0] = new Vector2(x + lean, 0f);
            Points[1] = new Vector2(x + lean + width, 0f);
            Points[2] = new Vector2(x + width, h);
            Points[3] = new Vector2(x, h);
            ink.Fill(Points, 4, color);
        }
    }
}
