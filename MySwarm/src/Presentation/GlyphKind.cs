using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>Every symbol the game asks the UI to draw.</summary>
    public enum GlyphKind
    {
        // strokes and steel
        Dash, Pierce, Grenade, Overdrive, Shot, Arrow, Slash, Lunge, Spin, Blade,
        // starlight and the sky
        Star, Meteor, Blink, StarRain, Fox, Claws, Sanctuary, Pack, Fan, Glide,
        // dance and dust
        Tornado, Dance, Brush, Stroke, Dot, Seal,
        // music and memory
        Note, Chord, Hymn, Crescendo, Puppet, Recall, Swap, Threads,
        // the run's own marks
        Crown, Swords, Elite, Flag, LevelUp, Hourglass, Check,
    }
}
