using MySwarm.Sim;

namespace MySwarm.Presentation
{
    /// <summary>
    /// Every ability in the game has its own symbol. Kits list each hero's glyphs in slot
    /// order (Basic, Q, E, R); the Dash shares one glyph across all heroes.
    /// </summary>
    public static class HeroGlyphs
    {
        static readonly GlyphKind[][] Kits =
        {
            new[] { GlyphKind.Shot,  GlyphKind.Pierce,   GlyphKind.Grenade, GlyphKind.Overdrive },
            new[] { GlyphKind.Slash, GlyphKind.Lunge,    GlyphKind.Spin,    GlyphKind.Blade },
            new[] { GlyphKind.Star,  GlyphKind.Meteor,   GlyphKind.Blink,   GlyphKind.StarRain },
            new[] { GlyphKind.Fox,   GlyphKind.Claws,    GlyphKind.Sanctuary, GlyphKind.Pack },
            new[] { GlyphKind.Fan,   GlyphKind.Glide,    GlyphKind.Tornado, GlyphKind.Dance },
            new[] { GlyphKind.Brush, GlyphKind.Stroke,   GlyphKind.Dot,     GlyphKind.Seal },
            new[] { GlyphKind.Note,  GlyphKind.Chord,    GlyphKind.Hymn,    GlyphKind.Crescendo },
            new[] { GlyphKind.Puppet, GlyphKind.Recall,  GlyphKind.Swap,    GlyphKind.Threads },
        };

        /// <summary>
        /// Rows are indexed by the HeroKind value cast to int, so row order must match the enum; a
        /// slot outside 0–3 or a kind past the eighth row throws IndexOutOfRangeException.
        /// </summary>
        public static GlyphKind Of(HeroKind kind, int slot) => Kits[(int)kind][slot];

        /// <summary>
        /// Dash never reads Kits. Any ability other than Q, E, R or Dash falls through to slot 0.
        /// </summary>
        public static GlyphKind Of(HeroKind kind, Ability ability) => ability switch
        {
            Ability.Q => Of(kind, 1),
            Ability.E => Of(kind, 2),
            Ability.R => Of(kind, 3),
            Ability.Dash => GlyphKind.Dash,
            _ => Of(kind, 0), // Basic
        };
    }
}
