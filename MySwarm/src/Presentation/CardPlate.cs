using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    // The card's plate: the base plate with a band of light drawn across it by clipping the plate's own
    // outline, so the band follows the plate's shape.
    //
    // Shine is the band's centre as a fraction of the plate's width; below -0.5 nothing is drawn, and
    // it starts at -1.
    public sealed class CardPlate : Plate
    {
        const float ShineWidth = 0.16f;     // the band's width as a fraction of the plate's

        float _shine = -1.0f;
        Color _shineColor = new Color(1.0f, 0.9f, 0.55f, 0.16f);
        public float Shine
        {
            get { return _shine; }
            set
            {
                // Near-equal values trigger no repaint.
                if (Mathf.Approximately(_shine, value)) return;
                _shine = value;
                MarkDirtyRepaint();
            }
        }

        protected override void Paint(Ink ink, Rect r)
        {
            int shape = Outline(r, Shape);
            PaintBase(ink, r, shape);
            if (_shine >= -0.5f)
            {
                // The band's two edges lean along a fixed diagonal and clip the outline between them.
                Vector2 dir = new Vector2(0.55f * r.height, -r.height).normalized;
                Vector2 nrm = new Vector2(-dir.y, dir.x);
                Vector2 c = new Vector2(r.xMin + r.width * (_shine - ShineWidth * 0.5f), r.center.y);
                Vector2 c2 = new Vector2(r.xMin + r.width * (_shine + ShineWidth * 0.5f), r.center.y);
                // Each clip keeps the side of a line facing its normal; the opposite normals leave
                // the strip between the two edges.
                int n = Ink.Clip(Shape, shape, c, nrm, Part);
                n = Ink.Clip(Part, n, c2, -nrm, Part2);
                if (n >= 3) ink.Fill(Part2, n, _shineColor);
            }
            // Trim goes on after the band so it stays on top.
            PaintTrim(ink, r, shape);
        }
    }
}
