/*
 * Animates a field of light streaks and rising motes. Tick adds elapsed time and asks for a
 * repaint on each call. Draw then recomputes every streak and mote from _time and its index alone,
 * so no per-particle state is kept. Each shape is appended to the shared Ink batch.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>
    /// Motes and light streaks: slow diagonal streaks, and drifting, swaying, twinkling motes,
    /// every seventh one warm. Every position follows from the elapsed time alone.
    /// </summary>
    public sealed class HeroMotes : VisualElement
    {
        private const int Motes = 46;
        private const int Streaks = 7;

        private static readonly Vector2[] Points = new Vector2[4];

        private float _time;
        private Color _tint = new Color(0.4f, 0.9f, 1f);

        public HeroMotes()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("fill");
            generateVisualContent += Draw;
        }

        public Color Tint
        {
            // No repaint is requested here; the new colour appears at the next Tick.
            set { _tint = value; }
        }

        public void Tick(float dt)
        {
            _time += dt;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext context)
        {
            float w = layout.width, h = layout.height;
            if (float.IsNaN(w) || w < 1f || h < 1f) return;

            Ink ink = Ink.Begin(context);

            for (int i = 0; i < Streaks; i++)
            {
                // Frac of the index times a constant gives each streak a fixed value in [0, 1).
                // Speed ranges from 0.018 to 0.03 cycles per unit of time; at 0.02, a streak
                // crosses once every 50 units.
                float speed = 0.018f + 0.012f * Frac(i * 0.618034f);
                float life = Frac(i * 0.3819f + _time * speed);
                // life wraps from 1 back to 0, so x repeats from -450 up to w + 450.
                float x = life * (w + 900f) - 450f;
                float y = (0.1f + 0.8f * Frac(i * 0.7548f + 0.2f)) * h;
                float len = 220f + 260f * Frac(i * 0.5698f);
                float alpha = 0.05f + 0.06f * Frac(i * 0.2451f);
                Vector2 dir = new Vector2(1f, -0.32f).normalized;
                ink.Line(new Vector2(x, y), new Vector2(x, y) + dir * len, 1.6f,
                    new Color(_tint.r, _tint.g, _tint.b, alpha));
            }

            for (int i = 0; i < Motes; i++)
            {
                float speed = 0.012f + 0.03f * Frac(i * 0.381966f + 0.11f);
                // life falls as time grows, so y moves from h + 20 up to -20. Frac keeps the
                // negative arguments inside [0, 1).
                float life = Frac(Frac(i * 0.56984f + 0.41f) - _time * speed);
                float swayAmp = 10f + 26f * Frac(i * 0.2451f);
                float sway = Mathf.Sin(_time * (0.4f + 0.5f * Frac(i * 0.7548f)) + i * 1.7f) * swayAmp;
                float x = Frac(i * 0.754877f + 0.13f) * w + sway;
                float y = life * (h + 40f) - 20f;
                float size = 2.5f + 6.5f * Frac(i * 0.4142f) * Frac(i * 0.8714f + 0.3f);

                // The mote is at full strength for life between 1/3 and 5/6. It fades in over the
                // lowest sixth of its path and out over the top third.
                float fade = Mathf.Clamp01((1f - life) * 6f) * Mathf.Clamp01(life * 3f);
                float twinkle = 0.65f + 0.35f * Mathf.Sin(_time * (1.5f + Frac(i * 0.33f) * 2f) + i);
                // Smaller motes are brighter. Size 2.5 gives a base of about 0.41; size 9 gives
                // 0.18.
                float alpha = (0.18f + 0.32f * (1f - size / 9f)) * fade * twinkle;
                if (alpha <= 0.01f) continue;

                // Indices 0, 7, ..., 42 are warm: 7 of the 46. The rest are the tint moved 35%
                // toward white.
                Color c = i % 7 == 0
                    ? new Color(1f, 0.9f, 0.6f, alpha)
                    : new Color(
                        Mathf.Lerp(_tint.r, 1f, 0.35f),
                        Mathf.Lerp(_tint.g, 1f, 0.35f),
                        Mathf.Lerp(_tint.b, 1f, 0.35f),
                        alpha);

                // A diamond 2*size wide and 2.8*size tall, centred on (x, y).
                int n = Ink.DiamondShape(new Rect(x - size, y - size * 1.4f, size * 2f, size * 2.8f), Points);
                ink.Fill(Points, n, c);
            }

            ink.End();
        }

        /// <summary>
        /// The fractional part stays in [0, 1) for negative input too: -0.25 gives 0.75.
        /// </summary>
        private static float Frac(float x) { return x - Mathf.Floor(x); }
    }
}
