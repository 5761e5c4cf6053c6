using UnityEngine;

namespace MySwarm.Presentation
{
    /// <summary>UI color roles in two palettes with the same roles; they
    /// differ mostly in the danger, enemy and elite colors and the hero
    /// hues.</summary>
    public static class Palette
    {
        /// <summary>
        /// Index 0 holds the first palette's colour and index 1 the second's.
        /// </summary>
        static readonly Color[] DangerOf = { new Color(1f, 0.28f, 0.1f), new Color(1f, 0.42f, 0f) };
        public static Color Danger { get { return DangerOf[M]; } }

        static readonly Color32[] EnemyDotOf =
        {
            new Color32(255, 92, 64, 255), new Color32(255, 107, 0, 255),
        };
        public static Color32 EnemyDot { get { return EnemyDotOf[M]; } }

        static readonly Color[] EliteOf = { new Color(1f, 0.84f, 0.4f), new Color(1f, 0.97f, 0.6f) };
        public static Color Elite { get { return EliteOf[M]; } }

        /// <summary>Palette mode: 1 picks the second palette, any other value
        /// the first, so a bad setting never breaks a palette read.</summary>
        public static int Mode;
        /// <summary>
        /// M is always 0 or 1, so every two-entry table read stays in range.
        /// </summary>
        static int M { get { return Mode == 1 ? 1 : 0; } }

        /// <summary>Four per-hero hues per palette, indexed by hero modulo
        /// four.</summary>
        static readonly Color[][] TeamOf =
        {
            new[]
            {
                new Color(0.4f, 0.9f, 1f), new Color(1f, 0.74f, 0.28f),
                new Color(1f, 0.46f, 0.8f), new Color(0.52f, 1f, 0.5f),
            },
            new[]
            {
                new Color(0.4f, 0.9f, 1f), new Color(1f, 0.45f, 0f),
                new Color(1f, 1f, 0.55f), new Color(0.35f, 0.4f, 1f),
            },
        };
        public static Color Team(int hero)
        {
            // & 3 keeps the index in 0–3 even for negative input. For example, hero 5 maps to 1
            // and -1 maps to 3.
            return TeamOf[M][hero & 3];
        }
    }
}
