using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>
    /// A dial's charge, and how much of it remains, shown as a shade sweeping anticlockwise across its
    /// shape. Drawn into the element's own geometry.
    /// </summary>
    public sealed class SweepElement : VisualElement
    {
        private static readonly CustomStyleProperty<float> CutProp = new("--cut");

        // Colour is asset-specific, like the gold dot's tone, because the alternative is worse:
        // recolour the art (multiply) and the paper darkens too.
        private static readonly Color Shade = new(0.02f, 0.03f, 0.07f, 0.74f);

        private float _remaining;
        private float _cut;

        // Allocated once, so redraws don't allocate.
        private static readonly Vector2[] Shape = new Vector2[16];
        private static readonly Vector2[] Half = new Vector2[16];
        private static readonly Vector2[] Piece = new Vector2[16];

        public SweepElement()
        {
            pickingMode = PickingMode.Ignore; // a readout, not a target

            // The cut only arrives with the stylesheet, which is resolved after construction.
            RegisterCallback<CustomStyleResolvedEvent>(e =>
            {
                e.customStyle.TryGetValue(CutProp, out _cut);
                MarkDirtyRepaint();
            });

            generateVisualContent += Draw;
        }

        public float Remaining
        {
            get => _remaining;
            set
            {
                value = Mathf.Clamp01(value);
                // Changes under 0.002 are skipped, but one that crosses zero always repaints, so
                // an empty dial never keeps a sliver and a nearly empty one still shows.
                if (Mathf.Abs(_remaining - value) < 0.002f && (value > 0f) == (_remaining > 0f)) return;
                _remaining = value;
                MarkDirtyRepaint();
            }
        }

        private void Draw(MeshGenerationContext ctx)
        {
            if (_remaining <= 0f) return;

            float w = layout.width, h = layout.height;
            // Width is NaN until the first layout pass.
            if (float.IsNaN(w) || w < 1f || h < 1f) return;
            var plate = new Rect(0f, 0f, w, h);

            int n = Ink.PlateShape(plate, 0f, _cut, Shape);

            var ink = Ink.Begin(ctx);

            // Full or empty is one fill, no arithmetic that can fail by a ULP at 0 or 1.
            if (_remaining >= 0.999f) { ink.Fill(Shape, n, Shade); ink.End(); return; }

            var c = plate.center;
            // The wedge holding what is left leaves anticlockwise from 12:00, so the cut lands at the
            // top of what remains.
            float a = (-90f + 360f * (1f - _remaining)) * Mathf.Deg2Rad;
            // Worked angle: remaining 0.75 gives a = 0° and aim (0, 1); remaining 0.25 gives a =
            // 180° and aim (0, -1).
            var aim = new Vector2(-Mathf.Sin(a), Mathf.Cos(a));

            ink.Seam(c, Vector2.right);

            int half = Ink.Clip(Shape, n, c, Vector2.left, Half);
            // Up to half stays within one half of the shape, so one cut of that half suffices.
            if (_remaining <= 0.5f)
            {
                int t = Ink.Clip(Half, half, c, aim, Piece);
                ink.Fill(Piece, t, Shade);
            }
            else
            {
                // More than half: this half is filled whole and the remainder is cut from the
                // other half, reusing the Half buffer.
                ink.Fill(Half, half, Shade);
                int other = Ink.Clip(Shape, n, c, Vector2.right, Half);
                int t = Ink.Clip(Half, other, c, aim, Piece);
                ink.Fill(Piece, t, Shade);
            }

            ink.NoSeam();
            ink.End();
        }
    }
}
