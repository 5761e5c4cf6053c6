using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    // A card's symbol: the hero's glyph, or a drawn sprite (in gold when the card is a bonus), with its
    // badge on a disc over the corner.
    public sealed class CardIcon : VisualElement
    {
        // The dark disc a badge sits on, ringed in Ring.
        sealed class Disc : VisualElement
        {
            public Color Ring = Color.white;

            public Disc()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += ctx =>
                {
                    Rect r = contentRect;
                    float rad = Mathf.Min(r.width, r.height) * 0.5f;
                    // Nothing is drawn until the disc is over 2 units across, for instance before
                    // its first layout.
                    if (rad <= 1.0f) return;
                    Painter2D p = ctx.painter2D;
                    p.fillColor = new Color(0.030f, 0.045f, 0.110f, 0.96f);
                    p.BeginPath();
                    p.Arc(r.center, rad, 0.0f, 360.0f);
                    p.ClosePath();
                    p.Fill();
                    p.strokeColor = Ring;
                    // The ring is at least 1.5 wide, else 14% of the radius: a radius of 20 gives
                    // 2.8.
                    p.lineWidth = Mathf.Max(1.5f, rad * 0.14f);
                    p.BeginPath();
                    // Inset by half the line width so the ring's outer edge meets the disc's.
                    p.Arc(r.center, rad - p.lineWidth * 0.5f, 0.0f, 360.0f);
                    p.ClosePath();
                    p.Stroke();
                };
            }
        }

        readonly GlyphElement _glyph;
        readonly IconElement _main;
        readonly IconElement _badgeIcon;
        readonly Disc _badge;

        // The last card shown, so a repeated Show does nothing and Paint can reapply the tint.
        int _card = -1;
        HeroKind _kind;
        Color _tint = Color.white;
        bool _gold;

        // One symbol per cell: a drawn sprite or the glyph, never both, each filling the element.
        public CardIcon()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("card-glyph");

            _glyph = new GlyphElement(GlyphKind.Shot);
            Fill(_glyph);
            Add(_glyph);
            _glyph.visible = false;

            _main = new IconElement();
            Fill(_main);
            Add(_main);

            // The badge icon sits inside the disc, inset by a fifth on every side.
            _badge = new Disc();
            _badge.AddToClassList("card-glyph-badge");
            Add(_badge);
            _badge.visible = false;
            _badgeIcon = new IconElement();
            _badgeIcon.style.position = Position.Absolute;
            _badgeIcon.style.left = Length.Percent(20);
            _badgeIcon.style.top = Length.Percent(20);
            _badgeIcon.style.right = Length.Percent(20);
            _badgeIcon.style.bottom = Length.Percent(20);
            _badge.Add(_badgeIcon);
        }

        static void Fill(VisualElement e)
        {
            e.style.position = Position.Absolute;
            e.style.left = 0.0f;
            e.style.top = 0.0f;
            e.style.right = 0.0f;
            e.style.bottom = 0.0f;
        }

        public Color Tint
        {
            get { return _tint; }
            set
            {
                if (_tint == value) return;
                _tint = value;
                Paint();
            }
        }

        public void Show(int card, HeroKind kind)
        {
            // Only a change of card or hero rebuilds; tint changes go through Tint instead.
            if (card == _card && kind == _kind) return;
            _card = card;
            _kind = kind;
            // A negative card hides both symbols and the badge.
            if (card < 0)
            {
                _main.Icon = null;
                _glyph.visible = false;
                _badge.visible = false;
                return;
            }
            CardArt.Spec s = CardArt.Of(card, kind);
            _gold = s.Gold;

            bool hasMain = s.Main != null;
            _main.Icon = hasMain ? IconPath.Get(s.Main) : null;
            _glyph.visible = !hasMain;
            // The glyph kind is only updated when the glyph is shown.
            if (!hasMain) _glyph.Kind = s.Glyph;

            IconPath bi = IconPath.Get(s.Badge);
            // The badge shows only when its name resolves to an icon.
            _badge.visible = bi != null;
            _badgeIcon.Icon = bi;
            // The full badge tint is set here; Paint then keeps its colour and swaps in the cell's
            // alpha.
            _badgeIcon.Tint = s.BadgeTint;

            // The ring is gold on a gold card, else the badge's own tint.
            _badge.Ring = s.Gold ? CardArt.GoldTint : s.BadgeTint;
            _badge.MarkDirtyRepaint();
            Paint();
        }

        // The cell's tint, painted by Show and by the tint setter; the badge icon keeps its own colour
        // and takes only the cell's alpha.
        void Paint()
        {
            // A gold card stays gold whatever tint is set, taking only its alpha.
            Color t = _gold
                ? new Color(CardArt.GoldTint.r, CardArt.GoldTint.g, CardArt.GoldTint.b, _tint.a)
                : _tint;
            _main.Tint = t;
            _glyph.Tint = t;
            _badgeIcon.Tint = new Color(_badgeIcon.Tint.r, _badgeIcon.Tint.g, _badgeIcon.Tint.b, _tint.a);
        }
    }
}
