/*
 * Builds a repeatable list of cosmetic placements for a square arena of a given half extent. Each
 * entry carries a model id, position, yaw, scale, and a height and radius taken from Sizes. Build
 * seeds one System.Random with Seed and runs the placement stages in a fixed order: obstacle
 * props, rail, gates and lanterns, gardens, sky, then ground details. Every stage appends to one
 * shared list through Put or PutSouthSafe. Because the stages share that generator, adding,
 * removing or reordering any random draw moves every later placement.
 */
using System.Collections.Generic;
using MySwarm.Sim;
using UnityEngine;

namespace MySwarm.Presentation
{
    /// <summary>
    /// Purely cosmetic placement of the decorated scene parts (props,
    /// vegetation, sky, islands). Pure function of the layout half extent
    /// and one fixed seed: rebuilding reproduces the same world.
    ///
    /// Gameplay layout (MapLayout) provides the obstacles; the decorated
    /// outer belt holds the balustrade rail around the play area.
    /// The model spans (Sizes) give each placement its height and radius.
    /// </summary>
    public static class DecorLayout
    {
        /// <summary>
        /// Fixed seed for the single generator in Build, so the same half extent always draws the
        /// same sequence and yields an identical list.
        /// </summary>
        public const int Seed = 20261208;

        /// <summary>Offset of the gates past the rail.</summary>
        public const float HighestInside = 1.4f;

        public const float CloudSea = -24f;

        /// <summary>Half extent of the detailed main terrain square.</summary>
        public const float Extent = 160f;

        /// <summary>Platform depth beyond the gameplay half extent.</summary>
        public const float Terrace = 10f;

        /// <summary>Balustrade rail centreline past the gameplay zone edge.</summary>
        public const float RailOffset = 0.6f;
        /// <summary>
        /// Extra height that PutSouthSafe allows per unit of distance south of the play edge; at 1,
        /// a piece whose north extent lies 2 units below the edge may stand 2 units taller.
        /// </summary>
        public const float SouthSlope = 1f;

        const float PostSide = 1f;
        /// <summary>
        /// Base height allowance in PutSouthSafe right at the south edge; Gardens also uses it as
        /// the ± jitter on each tree's depth.
        /// </summary>
        public const float SouthMargin = 0.5f;
        /// <summary>
        /// Vertical scale for the south balustrade segments and the two south corner posts; a
        /// balustrade of height 1.30 drops to about 0.85.
        /// </summary>
        public const float SouthRail = 0.65f;

        /// <summary>Measured model footprints per prefab: bbox x extent (tree
        /// models: largest horizontal bbox axis) and x-z-yaw circumradius,
        /// both at scale 1.</summary>
        public static readonly Dictionary<string, Vector2> Sizes =
            new Dictionary<string, Vector2>
        {
            { "balustrade", new Vector2(1.30f, 2.41f) },
            { "balustrade_poteau", new Vector2(1.35f, 0.36f) },
            { "lanterne", new Vector2(1.38f, 0.92f) },
            { "brasero", new Vector2(1.39f, 2.38f) },
            { "jarres_0", new Vector2(0.93f, 1.27f) },
            { "jarres_1", new Vector2(0.93f, 1.27f) },
            { "stele", new Vector2(1.36f, 0.95f) },
            { "bassin_grand", new Vector2(0.51f, 14.28f) },
            { "bassin_petit", new Vector2(0.51f, 6.62f) },
            { "eau_grand", new Vector2(0.05f, 13.60f) },
            { "eau_petit", new Vector2(0.05f, 6.00f) },
            { "porte", new Vector2(6.81f, 9.53f) },
            { "pavillon", new Vector2(6.80f, 8.78f) },
            { "pagode", new Vector2(20.45f, 10.56f) },
            { "caisse", new Vector2(0.94f, 0.96f) },
            { "nuage_0", new Vector2(1.08f, 5.51f) },
            { "nuage_1", new Vector2(1.70f, 6.19f) },
            { "nuage_2", new Vector2(1.16f, 3.25f) },
            { "montagne_0", new Vector2(38.76f, 18.67f) },
            { "montagne_1", new Vector2(26.52f, 15.03f) },
            { "ile_0", new Vector2(8.00f, 10.00f) },
            { "ile_1", new Vector2(5.12f, 6.40f) },
            { "Bush_Common", new Vector2(1.58f, 1.97f) },
            { "Bush_Common_vert", new Vector2(1.58f, 1.97f) },
            { "Bush_Common_Flowers", new Vector2(1.58f, 1.97f) },
            { "Clover_1", new Vector2(1.14f, 0.80f) },
            { "Clover_2", new Vector2(1.26f, 0.85f) },
            { "CommonTree_1", new Vector2(7.26f, 4.58f) },
            { "CommonTree_2", new Vector2(7.64f, 4.46f) },
            { "CommonTree_3", new Vector2(9.43f, 4.24f) },
            { "CommonTree_4", new Vector2(9.44f, 3.83f) },
            { "CommonTree_5", new Vector2(7.01f, 4.22f) },
            { "Fern_1", new Vector2(2.69f, 9.05f) },
            { "Flower_3_Group", new Vector2(2.05f, 1.59f) },
            { "Flower_4_Group", new Vector2(2.49f, 1.78f) },
            { "Pebble_Round_1", new Vector2(0.10f, 0.50f) },
            { "Pebble_Round_2", new Vector2(0.09f, 0.45f) },
            { "Pebble_Round_3", new Vector2(0.10f, 0.48f) },
            { "Pebble_Round_4", new Vector2(0.10f, 0.45f) },
            { "Pebble_Round_5", new Vector2(0.10f, 0.42f) },
            { "Pine_1", new Vector2(7.32f, 4.94f) },
            { "Pine_2", new Vector2(7.38f, 5.73f) },
            { "Pine_3", new Vector2(7.39f, 4.00f) },
            { "Pine_4", new Vector2(10.24f, 5.80f) },
            { "Pine_5", new Vector2(8.72f, 6.42f) },
            { "Plant_1", new Vector2(1.01f, 1.39f) },
            { "Plant_7", new Vector2(0.25f, 1.05f) },
            { "Rock_Medium_1", new Vector2(2.26f, 3.23f) },
            { "Rock_Medium_2", new Vector2(1.90f, 3.05f) },
            { "Rock_Medium_3", new Vector2(2.32f, 3.48f) },
            { "TwistedTree_1", new Vector2(16.73f, 13.52f) },
            { "TwistedTree_2", new Vector2(18.95f, 10.56f) },
            { "TwistedTree_3", new Vector2(16.07f, 11.51f) },
            { "TwistedTree_4", new Vector2(18.74f, 11.29f) },
            { "TwistedTree_5", new Vector2(15.66f, 9.49f) },
        };

        /// <summary>
        /// Tree pools for Gardens: kind 0 draws from Pines, kind 1 from Blossoms and kind 2 from
        /// Leafy, each with a uniform index.
        /// </summary>
        static readonly string[] Pines = { "Pine_1", "Pine_2", "Pine_3", "Pine_5" };
        static readonly string[] Blossoms =
            { "TwistedTree_1", "TwistedTree_3", "TwistedTree_5" };
        static readonly string[] Leafy = { "CommonTree_1", "CommonTree_2", "CommonTree_5" };

        /// <summary>Overall extent (half side) of the decorated world.</summary>
        public static float Platform(float half)
        {
            // For example, half 30 gives 40; Build passes this as the outer edge for both Gardens
            // and Sky.
            return half + Terrace;
        }

        public static List<DecorPlacement> Build(float half)
        {
            // The capacity only preallocates; the list grows past 1024 if more placements are
            // added.
            var list = new List<DecorPlacement>(1024);
            var rng = new System.Random(Seed);
            // Obstacles and the ground mask are both built from the same half extent, so the props
            // and details line up with the gameplay layout.
            Obstacle[] obstacles = MapLayout.Build(half);
            var mask = new GroundMask(half);
            // With half 30, the rail centreline sits at 30.6 and the decorated edge at 40.
            float rail = half + RailOffset;
            float edge = Platform(half);

            Obstacles(list, obstacles);
            Rail(list, rail);
            // Gates stand at rail + HighestInside on the +y, +x and -x sides, and the two side
            // gates are turned 90 degrees; the -y side gets two lanterns at x = ±4.3, one unit
            // past the rail.
            Put(list, "porte", 0f, rail + HighestInside, 1f, 0f);
            Put(list, "porte", rail + HighestInside, 0f, 1f, 90f);
            Put(list, "porte", -rail - HighestInside, 0f, 1f, 90f);
            Put(list, "lanterne", -4.3f, -rail - 1f, 1f, 0f);
            Put(list, "lanterne", 4.3f, -rail - 1f, 1f, 0f);
            Gardens(list, rng, half, edge);
            Sky(list, rng, edge);

            // Details runs last, so skipping it for small arenas never changes any earlier random
            // draw.
            if (half >= 30f)
            {
                Details(list, rng, mask, obstacles);
            }

            return list;
        }

        static float Rand(System.Random rng, float a, float b)
        {
            // Uniform in [a, b) because NextDouble is in [0, 1); each call consumes exactly one
            // draw.
            return a + (b - a) * (float)rng.NextDouble();
        }

        /// <summary>Flower group variant (Flower_3_Group / Flower_4_Group);
        /// any caller looks its footprint up in <see cref="Sizes"/>.</summary>
        static string Flower(System.Random rng)
        {
            // Consumes one draw; Flower_4_Group comes up one time in four.
            return rng.Next(4) == 0 ? "Flower_4_Group" : "Flower_3_Group";
        }

        static void Put(List<DecorPlacement> list, string id, float x, float y,
            float scale, float yaw, float z = 0f, float scaleY = 0f)
        {
            // The Dictionary indexer throws KeyNotFoundException for an id missing from Sizes, so
            // every id built by concatenation must match an existing key.
            Vector2 size = Sizes[id];
            // A scaleY of 0 or below means uniform scaling. ScaleY is stored exactly as passed, so
            // 0 still marks a uniform placement. For example, porte at scale 1 gets Height 6.81
            // and Radius 4.765.
            float sy = scaleY > 0f ? scaleY : scale;
            list.Add(new DecorPlacement
            {
                Id = id, X = x, Y = y, Yaw = yaw, Scale = scale, ScaleY = scaleY,
                Z = z, Height = z + size.x * sy, Radius = size.y * 0.5f * scale,
            });
        }

        /// <summary>Yaw turning local x (the model's long axis) onto
        /// direction d.</summary>
        static float YawAlong(Vector2 d)
        {
            // Worked values: d = (1, 0) gives 0, (0, 1) gives -90, (-1, 0) gives 180 and (0, -1)
            // gives 90.
            return Mathf.Atan2(-d.y, d.x) * Mathf.Rad2Deg;
        }

        static float FaceCenter(float x, float y)
        {
            // Yaw from the bearing of (x, y), measured from +y toward +x: (0, 10) gives 0, (10, 0)
            // gives 90 and (0, -10) gives 180.
            return Mathf.Atan2(x, y) * Mathf.Rad2Deg;
        }

        static void Obstacles(List<DecorPlacement> list, Obstacle[] obstacles)
        {
            foreach (Obstacle o in obstacles)
            {
                switch (o.Kind)
                {
                    case ObstacleKind.Lantern:
                        Put(list, "lanterne", o.X, o.Y, 1f, FaceCenter(o.X, o.Y));
                        break;

                    case ObstacleKind.Rock:
                        // Variants 0, 3, 6… map to Rock_Medium_1, variants 1, 4… to Rock_Medium_2,
                        // and so on.
                        string id = "Rock_Medium_" + (o.Variant % 3 + 1);
                        Vector2 size = Sizes[id];
                        // This makes the model's footprint 5% wider than the obstacle's circle.
                        // For example, Rock_Medium_1 (3.23) with radius 1 gives scale 2.1 / 3.23 ≈
                        // 0.65; the vertical scale below is min(0.65, 1.2 / 2.26 ≈ 0.53), so the
                        // rock stands 1.2 tall.
                        float scale = 2f * o.Radius * 1.05f / size.y;
                        // The rock height is capped; rocks on a basin rim
                        // sink slightly.
                        float flat = Mathf.Min(
                            scale,
                            Mathf.Min(1.38f,
                                o.Radius * 1.2f) / size.x);
                        // A rock that OnRim reports is lowered by 0.12; every other rock sits at
                        // ground level.
                        Put(list, id, o.X, o.Y, scale, o.Yaw,
                            OnRim(o, obstacles) ? -0.12f : 0f,
                            flat);
                        break;

                    case ObstacleKind.Basin:
                        // Basins above radius 5 use the large model, scaled against 7; others are
                        // scaled against 3.2. Radius 7 gives scale 1, so bassin_grand gets radius
                        // 7.14. The water piece shares the basin's position, scale and yaw.
                        bool big = o.Radius > 5f;
                        float s = o.Radius / (big ? 7f : 3.2f);
                        Put(list, big ? "bassin_grand" : "bassin_petit",
                            o.X, o.Y, s, o.Yaw);
                        Put(list, big ? "eau_grand" : "eau_petit",
                            o.X, o.Y, s, o.Yaw);
                        break;

                    case ObstacleKind.Brazier:
                        // Yaw snaps to the nearest multiple of 60, so 95 becomes 120 and 80
                        // becomes 60.
                        Put(list, "brasero", o.X, o.Y, 1f, Mathf.Round(o.Yaw / 60f) * 60f);
                        break;

                    case ObstacleKind.Pot:
                        // Scale is the radius divided by RailOffset (0.6), capped at 1.45; radius
                        // 0.6 gives scale 1 and a placed radius of 0.635.
                        Put(list, "jarres_" + (o.Variant % 2), o.X, o.Y,
                            Mathf.Min(o.Radius / RailOffset, 1.45f), o.Yaw);
                        break;

                    case ObstacleKind.Foliage:
                        // Variant 0 gets the green bush and every other variant the common one.
                        // The footprint is 92% of the obstacle's diameter, and the cap 1.38 / 1.58
                        // keeps the bush no taller than 1.38.
                        Put(list,
                            o.Variant == 0 ? "Bush_Common_vert" : "Bush_Common",
                            o.X, o.Y,
                            Mathf.Min(2f * o.Radius * 0.92f
                                / Sizes["Bush_Common"].y, 1.38f / 1.58f), o.Yaw);
                        break;

                    case ObstacleKind.Stele:
                        Put(list, "stele", o.X, o.Y, 1f, FaceCenter(o.X, o.Y));
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// True when the rock's centre lies within its own radius of some basin's rim circle,
        /// whether inside or outside it; other obstacle kinds are ignored.
        /// </summary>
        static bool OnRim(Obstacle rock, Obstacle[] obstacles)
        {
            foreach (Obstacle b in obstacles)
            {
                if (b.Kind != ObstacleKind.Basin)
                {
                    continue;
                }

                float dist = Mathf.Sqrt((rock.X - b.X) * (rock.X - b.X)
                    + (rock.Y - b.Y) * (rock.Y - b.Y));
                // Example: a basin of radius 7 at the origin and a rock of radius 1 at (7.5, 0)
                // give |7.5 - 7| = 0.5 < 1, so the rock counts as on the rim.
                if (Mathf.Abs(dist - b.Radius) < rock.Radius)
                {
                    return true;
                }
            }

            return false;
        }

        static void Rail(List<DecorPlacement> list, float rail)
        {
            var sides = new Vector2[] {
                new Vector2(0f, rail), new Vector2(0f, -rail),
                new Vector2(rail, 0f), new Vector2(-rail, 0f) };
            var outward = new Vector2[] {
                Vector2.right, Vector2.right, Vector2.up, Vector2.up };
            // Each half-side starts its segments 3.3 from the side's midpoint, which leaves a
            // 6.6-wide opening at the centre of every side.
            float corner = 3.3f;
            // Worked example for half 30: rail 30.6, so 27.3 / 2.4 rounds to 11 segments per
            // half-side with spacing about 2.48. The last segment centre is at about 29.36, which
            // reaches the corner post at 30.6.
            int n = Mathf.Max(1, Mathf.RoundToInt((rail - corner) / 2.4f));
            float spacing = (rail - corner) / n;
            for (int side = 0; side < 4; side++)
            {
                for (int t = -1; t <= 1; t += 2)
                {
                    for (int i = 0; i < n; i++)
                    {
                        // For a side on y = ±rail, the step runs along x; for a side on x = ±rail,
                        // it runs along y. The sign t covers both halves.
                        Vector2 p = sides[side]
                            + outward[side] * t * (corner + (i + 0.5f) * spacing);
                        // Each segment's long axis is turned onto its half-side's direction of
                        // travel; only side 1, the -y side, is flattened by SouthRail.
                        Put(list, "balustrade", p.x, p.y, 1f,
                            YawAlong(outward[side] * t),
                            0f, side == 1 ? SouthRail : 0f);
                    }
                }
            }

            for (int i = -1; i <= 1; i += 2)
            {
                for (int j = -1; j <= 1; j += 2)
                {
                    // One post at each of the four corners (±rail, ±rail); the two at -y (j < 0)
                    // get the SouthRail vertical scale.
                    Put(list, "balustrade_poteau", i * rail, j * rail, 1f, 0f,
                        0f, j < 0 ? SouthRail : 0f);
                }
            }
        }

        /// <summary>Plants the band gardens: a tree per slot with a rock or
        /// bush, a flower group and a fern beside it, lanterns along each
        /// side, and twisted trees, rocks and flowering bushes at the
        /// corners.</summary>
        static void Gardens(List<DecorPlacement> list, System.Random rng,
            float half, float platform)
        {
            // This simplifies to half + 5.9, midway between half + 3 and platform - 1.2; with half
            // 30 it is 35.9.
            float depth = (half + 3f + platform - 1.2f) * 0.5f;
            for (int side = 0; side < 4; side++)
            {
                bool south = side == 1;
                int pick = side;

                // With half 30 (platform 40), slots run from -35.5 to 32.5 in steps of 8.5, nine
                // in all. The slots at -1.5 and 7 always fall inside |t| < 9 and are skipped; the
                // slot at -10 is skipped only when its jitter lands above -9.
                for (float slot = -(platform - 4.5f);
                    slot <= platform - 4.5f; slot += 8.5f)
                {
                    float t = slot + Rand(rng, -1.2f, 1.2f);
                    if (Mathf.Abs(t) < 9f)
                    {
                        continue;
                    }

                    // The -y side puts trees near the outer edge (platform - 2.4), below -half,
                    // where PutSouthSafe limits their height. The other sides use the mid-band
                    // depth.
                    float d = (south ? platform - 2.4f : depth)
                        + Rand(rng, -SouthMargin, SouthMargin);
                    Vector2 near = SidePoint(side, t, d);
                    pick++;
                    // pick rises by one per kept slot, starting from the side index, so the tree
                    // family cycles along a side; the extra 0 or 1 draw shifts the cycle at
                    // random.
                    int kind = (pick + rng.Next(2)) % 3;
                    string firTree;
                    float firScale;
                    if (kind == 0)
                    {
                        firTree = Pines[rng.Next(Pines.Length)];
                        firScale = Rand(rng, 0.62f, 0.75f);
                    }
                    else if (kind == 1)
                    {
                        firTree = Blossoms[rng.Next(Blossoms.Length)];
                        firScale = Rand(rng, 0.30f, 0.36f);
                    }
                    else
                    {
                        firTree = Leafy[rng.Next(Leafy.Length)];
                        firScale = Rand(rng, 0.62f, 0.72f);
                    }

                    float firYaw = Rand(rng, 0f, 360f);
                    PutSouthSafe(list, firTree, near.x, near.y,
                        firScale, firYaw, half, 1f);
                    // The foot point's random depth is drawn before the check below, so a skipped
                    // foot still consumes that draw.
                    Vector2 foot = SidePoint(side, t + 4.25f,
                        half + 4.3f + Rand(rng, 0f, 0.6f));
                    // Feet too near the side's centre or within 3 of the corner are dropped along
                    // with their flower and fern; the tree itself is already placed.
                    if (Mathf.Abs(t + 4.25f) < 8f
                        || Mathf.Abs(t + 4.25f) > platform - 3f)
                    {
                        continue;
                    }

                    // One chance in four gives a flattened small rock and one in four a flowering
                    // bush; the other half picks a green or common bush with even odds.
                    int r = rng.Next(4);
                    if (r == 0)
                    {
                        string sub = "Rock_Medium_" + (rng.Next(3) + 1);
                        PutSouthSafe(list, sub, foot.x, foot.y,
                            Rand(rng, 0.35f, 0.45f),
                            Rand(rng, 0f, 360f), half, 0.6f);
                    }
                    else if (r == 1)
                    {
                        PutSouthSafe(list, "Bush_Common_Flowers", foot.x, foot.y,
                            Rand(rng, 0.7f, 0.85f), Rand(rng, 0f, 360f), half);
                    }
                    else
                    {
                        PutSouthSafe(list, rng.Next(2) == 0 ? "Bush_Common_vert"
                            : "Bush_Common", foot.x, foot.y, Rand(rng, 0.7f, 0.85f),
                            Rand(rng, 0f, 360f), half);
                    }

                    // The flower goes 1.4 to 2 units outward from the foot, with up to 1 unit of
                    // sideways jitter.
                    Vector2 flower = foot + SideNormal(side)
                        * Rand(rng, 1.4f, 2f) + SideTangent(side) * Rand(rng, -1f, 1f);
                    PutSouthSafe(list, Flower(rng), flower.x, flower.y,
                        Rand(rng, 0.26f, 0.32f),
                        Rand(rng, 0f, 360f), half);

                    // The fern sits 1.2 units inward from the tree, toward the play area, with up
                    // to 2 units of sideways jitter.
                    Vector2 fern = near + SideTangent(side) * Rand(rng, -2f, 2f)
                        - SideNormal(side) * 1.2f;
                    PutSouthSafe(list, "Fern_1", fern.x, fern.y,
                        Rand(rng, 0.1f, 0.13f), Rand(rng, 0f, 360f), half);
                }

                // Four lanterns per side along the terrace.
                foreach (float at in new float[] { -40f, -20f, 20f, 40f })
                {
                    // Positions scale with the arena: half 60 gives ±20 and ±40, half 30 gives ±10
                    // and ±20, all at depth half + 2.4.
                    Vector2 b = SidePoint(side, at * half / 60f, half + 2.4f);
                    Put(list, "lanterne", b.x, b.y, 1f, 0f);
                }
            }

            // The two +y corners get twisted trees at (±depth, depth); the two -y corners get a
            // flattened rock and a flowering bush, both passed through PutSouthSafe.
            foreach (int sign in new int[] { -1, 1 })
            {
                Put(list, "TwistedTree_" + (sign < 0 ? 2 : 4),
                    sign * depth, depth,
                    0.38f, Rand(rng, 0f, 360f));
                PutSouthSafe(list, "Rock_Medium_1",
                    sign * (platform - 3.5f), -(platform - 3.5f), 0.7f,
                    Rand(rng, 0f, 360f), half, 0.5f);
                PutSouthSafe(list, "Bush_Common_Flowers",
                    sign * (platform - 6.5f), -(platform - 3f), 0.8f,
                    Rand(rng, 0f, 360f), half);
            }
        }

        /// <summary>A point at a depth out on one side, at position t along it (pure).</summary>
        static Vector2 SidePoint(int side, float t, float depth)
        {
            // Side 0 is +y, 1 is -y, 2 is +x and 3 is -x; t runs along the side and depth runs
            // outward.
            switch (side)
            {
                case 0: return new Vector2(t, depth);
                case 1: return new Vector2(t, -depth);
                case 2: return new Vector2(depth, t);
                default: return new Vector2(-depth, t);
            }
        }

        static Vector2 SideNormal(int side)
        {
            // The unit outward direction of a side, for example (0, -1) for side 1.
            return SidePoint(side, 0f, 1f);
        }

        static Vector2 SideTangent(int side)
        {
            // Sides 0 and 1 run along x, and sides 2 and 3 run along y.
            return side <= 1 ? Vector2.right : Vector2.up;
        }

        /// <summary>Keeps a piece below the south edge within the room the
        /// slope leaves it: the placement is shrunk until it fits and
        /// skipped when it cannot.</summary>
        static void PutSouthSafe(List<DecorPlacement> list, string id, float x, float y,
            float scale, float yaw, float half, float flatten = 1f)
        {
            Vector2 size = Sizes[id];
            // Only pieces south of -half are checked; anything else falls straight through to Put
            // with its scale unchanged.
            for (int pass = 0; pass < 6 && y < -half; pass++)
            {
                // The allowed height is the margin plus the slope times how far the piece's north
                // extent (centre plus radius) lies below the edge, minus 0.05. A piece sized (2,
                // 2) at scale 1 with y = -half - 2 has gap 1, giving a limit of 1.45.
                float limit = SouthMargin
                    + SouthSlope * (-half - (y + size.y * 0.5f * scale))
                    - 0.05f;
                // A piece whose north extent reaches to about 0.35 below the edge or beyond gets a
                // limit at or below 0.1 and is dropped entirely.
                if (limit <= 0.1f)
                {
                    return;
                }

                // The first Sizes component, the same one Put uses for Height, times scale and
                // flatten, gives the piece's height.
                float width = size.x * scale * flatten;
                if (width <= limit)
                {
                    break;
                }

                // Shrinking also reduces the radius, which raises the next limit. In the (2, 2)
                // example, scale becomes 0.725; the next pass gets limit 1.725 against height 1.45
                // and places the piece.
                scale *= limit / width;
                if (pass == 5)
                {
                    return;
                }
            }

            // A flatten below 1 becomes an explicit vertical scale; otherwise the placement stays
            // uniform.
            Put(list, id, x, y, scale, yaw, 0f, flatten < 1f ? scale * flatten : 0f);
        }

        /// <summary>The outer band beyond the belt: clouds, the floating
        /// islands and the distant ranges.</summary>
        static void Sky(List<DecorPlacement> list, System.Random rng, float platform)
        {
            // A low cloud deck just past the play edge and a farther,
            // lower tier on the north, east and west sides.
            foreach (int side in new int[] { 0, 2, 3 })
            {
                // With platform 40, the near deck has one cloud every 11 units from -46 to 42.
                // Each sits 2 to 5 beyond the edge and 1.5 to 4 below ground.
                for (float at = -platform - 6f; at <= platform + 6f; at += 11f)
                {
                    Vector2 deck = SidePoint(side, at + Rand(rng, -2f, 2f),
                        platform + Rand(rng, 2f, 5f));
                    Put(list, "nuage_" + rng.Next(3), deck.x, deck.y,
                        Rand(rng, 1.1f, 1.7f), Rand(rng, 0f, 360f),
                        Rand(rng, -4f, -1.5f));
                }

                // The far tier is sparser (every 16 units), larger, and 9 to 16 beyond the edge,
                // at 6 to 11 below ground.
                for (float far = -platform; far <= platform; far += 16f)
                {
                    Vector2 block = SidePoint(side, far + Rand(rng, -4f, 4f),
                        platform + Rand(rng, 9f, 16f));
                    Put(list, "nuage_" + rng.Next(3), block.x, block.y,
                        Rand(rng, 1.8f, 2.8f), Rand(rng, 0f, 360f),
                        Rand(rng, -11f, -6f));
                }
            }

            // Sky islands below the play edge, each carrying one piece.
            Island(list, "ile_0", -platform - 11f, 24f, -9f, 0.9f, "Pine_3", 0.5f);
            // Here platform already includes Terrace, so this island sits at half + 22.
            Island(list, "ile_0", platform + Terrace + 2f, 36f, -11f,
                1.0f, "pavillon", 0.55f);
            Island(list, "ile_1", -platform - 12f, -28f, -12f, 1.1f, "TwistedTree_3", 0.22f);
            Island(list, "ile_1", platform + Terrace, -32f, -8f, 0.9f, "lanterne", 1f);
            Island(list, "ile_0", -30f, platform + 11f, -10f, 0.8f, "Pine_5", 0.45f);
            Island(list, "ile_0", 34f, platform + 13f, -13f, 1.1f, "pagode", 0.34f);
            Island(list, "ile_1", -platform - 9f, 52f, -15f, 0.7f, "Bush_Common_Flowers", 0.9f);
            Island(list, "ile_1", platform + 9f, 62f, -14f, 0.75f, "Pine_1", 0.35f);

            // Distant ranges.
            Put(list, "montagne_0", platform + 20f, 18f, RailOffset, 20f, -42f);
            Put(list, "montagne_1", platform + 18f, -50f, 0.75f, 140f, -40f);
            Put(list, "montagne_1", -platform - 19f, 5f, 0.7f, 260f, -38f);
            Put(list, "montagne_0", -platform - 22f, -60f, 0.55f, 80f, -44f);
            Put(list, "montagne_1", -10f, platform + 20f, 0.7f, 320f, -40f);
            Put(list, "montagne_0", 60f, platform + 22f, 0.55f, 200f, -42f);
        }

        static void Island(List<DecorPlacement> list, string id, float x, float y, float z,
            float scale, string top, float topScale)
        {
            // Yaws come from the coordinates instead of the generator, so islands draw nothing
            // from it. The C# remainder keeps the sign: x = -51, y = 24 gives (-357 + 312) % 360 =
            // -45.
            Put(list, id, x, y, scale, (x * 7f + y * 13f) % 360f, z);
            Put(list, top, x, y, topScale, (x * 11f + y * 3f) % 360f, z);
        }

        /// <summary>Scatters ground detail around the obstacles where the
        /// ground mask allows it: pebbles on gravel next to rocks, and
        /// flowers, ferns, rushes or clover on grass.</summary>
        static void Details(List<DecorPlacement> list, System.Random rng,
            GroundMask mask, Obstacle[] obstacles)
        {
            foreach (Obstacle obs in obstacles)
            {
                // Attempts per obstacle: 7 for a basin above radius 5, 3 for a smaller basin, 2
                // for foliage, 3 for a rock, 1 for a lantern, pot or stele, and none for any other
                // kind.
                int count = obs.Kind == ObstacleKind.Basin
                    ? (obs.Radius > 5f ? 7 : 3)
                    : obs.Kind == ObstacleKind.Foliage ? 2
                    : obs.Kind == ObstacleKind.Rock ? 3
                    : (obs.Kind == ObstacleKind.Lantern
                        || obs.Kind == ObstacleKind.Pot
                        || obs.Kind == ObstacleKind.Stele) ? 1 : 0;
                for (int n = 0; n < count; n++)
                {
                    float angle = Rand(rng, 0f, Mathf.PI * 2f);
                    // Basins get a ring 0.9 to 1.7 beyond their radius; other obstacles get 0.25
                    // to 0.7.
                    float dist = obs.Kind == ObstacleKind.Basin
                        ? obs.Radius + Rand(rng, 0.9f, 1.7f)
                        : obs.Radius + Rand(rng, 0.25f, 0.7f);
                    float fx = obs.X + Mathf.Cos(angle) * dist;
                    float fy = obs.Y + Mathf.Sin(angle) * dist;
                    // Blocked also tests the source obstacle. Since its margin is 0.35, a
                    // non-basin offset below 0.35 hits its own circle and is dropped: a rock of
                    // radius 1 at offset 0.3 gives distance 1.3 < 1.35. The angle and distance
                    // draws are consumed either way.
                    if (Blocked(obstacles, fx, fy, 0.35f))
                    {
                        continue;
                    }

                    // Gravel spots take two jittered pebbles only when the source is a rock; for
                    // any other kind the spot is left empty.
                    if (mask.IsGravel(fx, fy, 0.3f))
                    {
                        if (obs.Kind == ObstacleKind.Rock)
                        {
                            for (int s = 0; s < 2; s++)
                            {
                                Put(list, "Pebble_Round_" + (rng.Next(5) + 1),
                                    fx + Rand(rng, -0.4f, 0.4f), fy + Rand(rng, -0.4f, 0.4f),
                                    Rand(rng, 0.5f, 0.8f), Rand(rng, 0f, 360f));
                            }
                        }
                        continue;
                    }

                    // Spots the mask reports as neither gravel nor grass get nothing.
                    if (!mask.IsGrass(fx, fy, 0.3f))
                    {
                        continue;
                    }

                    switch (obs.Kind)
                    {
                        case ObstacleKind.Basin:
                        case ObstacleKind.Foliage:
                            Put(list, Flower(rng), fx, fy, Rand(rng, 0.24f, 0.30f),
                                Rand(rng, 0f, 360f));
                            break;
                        case ObstacleKind.Rock:
                            // One chance in three gives the Plant_7 model at scale 0.6 to 0.8;
                            // otherwise a Fern_1 at 0.08 to 0.11.
                            bool rush = rng.Next(3) == 0;
                            Put(list, rush ? "Plant_7" : "Fern_1", fx, fy,
                                rush ? Rand(rng, 0.6f, 0.8f) : Rand(rng, 0.08f, 0.11f),
                                Rand(rng, 0f, 360f));
                            break;
                        // Lanterns, pots and steles fall through to clover, picked with even odds
                        // between the two variants.
                        default:
                            Put(list, rng.Next(2) == 0 ? "Clover_1" : "Clover_2", fx, fy,
                                Rand(rng, 0.3f, 0.4f), Rand(rng, 0f, 360f));
                            break;
                    }
                }
            }
        }

        static bool Blocked(Obstacle[] obstacles, float x, float y, float margin)
        {
            foreach (Obstacle b in obstacles)
            {
                float dx = x - b.X;
                float dy = y - b.Y;
                float r = b.Radius + margin;
                // Comparing squared distances avoids a square root; a point exactly on radius +
                // margin is not blocked.
                if (dx * dx + dy * dy < r * r)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
