using System.Collections.Generic;
using MySwarm.Core;
using MySwarm.Sim;

namespace MySwarm.Sim
{
    /// <summary>
    /// Décor de l'arène, placé à la main pour une demi-taille de 60 m et mis à
    /// l'échelle de l'arène. La disposition est fixe pour tout le monde : seules
    /// les orientations sont tirées, d'une graine fixe.
    /// </summary>
    public static class MapLayout
    {
        /// <summary>Rayon de la place : 12 m.</summary>
        public const float PlazaRadius = 12f;

        /// <summary>Demi-largeur d'un chemin, 3 m : 6 m entre ses flancs.</summary>
        public const float PathHalfWidth = 3f;

        /// <summary>Marge au bord de l'arène : 5 m.</summary>
        public const float EdgeMargin = 5f;

        /// <summary>
        /// Décor de la carte pour la demi-taille donnée. Voir
        /// <see cref="DecorField"/>.
        /// </summary>
        public static DecorField Field(float half) =>
            new DecorField(Build(half), half);

        public static Obstacle[] Build(float half)
        {
            // Only positions scale. Radii are never multiplied by s, so at a half-size of 30 the
            // obstacles keep their size on a map half as wide.
            float s = half / 60f;
            var list = new List<Obstacle>(96);
            // With the fixed seed the yaws are the same on every build. Each Add draws one value,
            // so inserting, removing or reordering a call changes the yaw of every obstacle after
            // it.
            var rng = new Rng(20261208);

            void Add(ObstacleKind kind, float x, float y, float radius,
                byte variant = 0)
            {
                list.Add(new Obstacle
                {
                    X = x * s, Y = y * s, Radius = radius, Kind = kind,
                    Variant = variant, Yaw = rng.NextFloat() * 360

                });
            }

            // Rocher posé au bord d'un bassin.
            void Cluster(float cx, float cy, float pond, float angle,
                float radius, int variant)
            {
                // Degrees to radians.
                float a = angle * 0.017453292f;
                // The rock's centre sits 0.3 × its radius inside the pond rim, so it straddles the
                // edge. Pond 7 with radius 1.3 gives 6.61.
                float d = pond - 0.3f * radius;
                Add(ObstacleKind.Rocher, cx + d * DetMath.Cos(a),
                    cy + d * DetMath.Sin(a), radius, (byte)variant);
            }

            // Couple d'un haut rocher et d'un éboulis : un éperon.
            void OutcropPair(float x, float y, float big, float small, float angle)
            {
                Add(ObstacleKind.Rocher, x, y, big);
                float a = angle * 0.017453292f;
                // The small rock's centre is 0.4 × its radius past the big rock's rim, so before
                // scaling they overlap by 0.6 × small. 1.7 and 0.9 give 2.06. Scaling moves the
                // centres but not the radii, so the overlap changes with the arena size.
                float d = big + small * 0.4f;
                Add(ObstacleKind.Rocher, x + d * DetMath.Cos(a),
                    y + d * DetMath.Sin(a), small, 1);
            }

            // La place : huit lanternes sur le cercle de 14,5 m entre les quatre
            // chemins.
            for (int i = 0; i < 8; i++)
            {
                // 22.5°, 67.5° and so on fall midway between the axes, and the 14.5 m ring lies
                // outside PlazaRadius 12.
                float a = (22.5f + 45 * i) * 0.017453292f;
                Add(ObstacleKind.Lanterne, 14.5f * DetMath.Cos(a),
                    14.5f * DetMath.Sin(a), 0.55f);
            }

            Add(ObstacleKind.Bassin, 31f, 31f, 7f);
            Cluster(31f, 31f, 7f, 205f, 1.3f, 0);
            Cluster(31f, 31f, 7f, 250f, 0.9f, 1);
            Cluster(31f, 31f, 7f, 25f, 1.2f, 2);
            Cluster(31f, 31f, 7f, 75f, 0.8f, 1);

            // Placette nord-est.
            Add(ObstacleKind.Bassin, 47f, 13f, 3.2f);
            Cluster(47f, 13f, 3.2f, 150f, 0.9f, 0);
            Add(ObstacleKind.Lanterne, 21f, 43f, 0.55f);
            Add(ObstacleKind.Lanterne, 43f, 24f, 0.55f);
            Add(ObstacleKind.Rocher, 17f, 51f, 1f, 2);
            Add(ObstacleKind.Rocher, 51f, 41f, 1.2f, 0);

            // Placette nord-ouest.
            OutcropPair(-24f, 24f, 1.7f, 0.9f, 320);
            OutcropPair(-43f, 30f, 1.5f, 0.8f, 140);
            OutcropPair(-29f, 47f, 1.8f, 1f, 40);
            Add(ObstacleKind.Arbuste, -47f, 47f, 1f);
            Add(ObstacleKind.Arbuste, -15f, 40f, 1f);
            Add(ObstacleKind.Arbuste, -48f, 14f, 1f);
            Add(ObstacleKind.Lanterne, -37f, 38f, 0.55f);
            Add(ObstacleKind.Stele, -14f, 53f, 0.6f);

            // Placette sud-ouest.
            Add(ObstacleKind.Brasero, -30f, -30f, 1.3f);
            Add(ObstacleKind.Lanterne, -25f, -25f, 0.55f);
            Add(ObstacleKind.Lanterne, -35f, -25f, 0.55f);
            Add(ObstacleKind.Lanterne, -25f, -35f, 0.55f);
            Add(ObstacleKind.Lanterne, -35f, -35f, 0.55f);
            Add(ObstacleKind.Stele, -19f, -45f, 0.6f);
            Add(ObstacleKind.Stele, -45f, -19f, 0.6f);
            Add(ObstacleKind.Jarre, -48f, -47f, 0.8f, 0);
            Add(ObstacleKind.Jarre, -16f, -24f, 0.7f, 1);
            Add(ObstacleKind.Jarre, -24f, -16f, 0.7f, 1);
            Add(ObstacleKind.Rocher, -50f, -32f, 1.2f, 1);
            Add(ObstacleKind.Rocher, -32f, -51f, 1.1f, 2);

            // Bosquet est.
            for (int c = 0; c < 3; c++)
                for (int r = 0; r < 3; r++)
                {
                    // The middle row shifts 4 m to stagger the grove: x runs 24 to 40, or 28 to 44
                    // in the middle row, and y runs -24 to -40.
                    float x = 24 + 8 * r + (c == 1 ? 4 : 0);
                    float y = -24 - 8 * c;
                    Add(ObstacleKind.Arbuste, x, y, 1f, 1);
                }

            // Placette sud-est.
            Add(ObstacleKind.Jarre, 50f, -18f, 0.8f, 0);
            Add(ObstacleKind.Jarre, 18f, -50f, 0.8f, 0);
            Add(ObstacleKind.Rocher, 50f, -50f, 1.4f, 0);
            Add(ObstacleKind.Lanterne, 47f, -38f, 0.55f);
            Add(ObstacleKind.Lanterne, 38f, -49f, 0.55f);

            return list.ToArray();
        }
    }
}
