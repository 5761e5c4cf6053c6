/*
 * Checks the Core pieces the simulation rests on, each test standing on its own: shape distances
 * and overlaps, swept circle contact, seeded random streams, deterministic trig and powers against
 * System.Math, grid neighbour queries, and JSON parsing with fallback getters.
 */
using System;
using System.Collections.Generic;
using MySwarm.Core;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// Les règles de MySwarm.Core sur lesquelles repose la simulation.
    /// </summary>
    public class CoreTests
    {
        [Fact]
        public void SdfIsNegativeInsideAndOverlapsMatchesEachKind()
        {
            // The circle centred at (1, 1) with radius 2 has (4, 1) at 3 from its centre, so 1
            // outside; the ring from 2 to 4 has (1, 0) 1 inside its inner edge.
            var shapes = new[]
            {
                // (shape, a point inside, a point outside at distance 1 from the edge)
                (Shape.Circle(new Vec2(1f, 1f), 2f), new Vec2(2f, 1f), new Vec2(4f, 1f)),
                (Shape.Capsule(Vec2.Zero, new Vec2(4f, 0f), 1f), new Vec2(4.5f, 0f), new Vec2(2f, -2f)),
                (Shape.Lane(Vec2.Zero, new Vec2(0f, 2f), 6f, 2f), new Vec2(0.5f, 5.5f), new Vec2(0f, 7f)),
                (Shape.Sector(Vec2.Zero, Vec2.UnitX, 5f, 0.5f), new Vec2(4f, 0.5f), new Vec2(-1f, 0f)),
                (Shape.Ring(Vec2.Zero, 2f, 4f), new Vec2(0f, -3f), new Vec2(1f, 0f)),
            };
            foreach (var (shape, inside, outside) in shapes)
            {
                Assert.True(Collision.Sdf(in shape, inside) < 0f, shape.Kind + " inside");
                Assert.Equal(1f, Collision.Sdf(in shape, outside), 4);
                // A point exactly 1 away must touch at reach 1.1 and miss at 0.9, which ties
                // Overlaps to Sdf within 0.1.
                Assert.True(Collision.Overlaps(in shape, outside, 1.1f), shape.Kind + " touch");
                Assert.False(Collision.Overlaps(in shape, outside, 0.9f), shape.Kind + " miss");
            }
        }

        [Fact]
        public void SweepCirclesGivesFirstContactZeroWhenOverlappingAndMisses()
        {
            // A moves right 10 while B stands at 6: the radii (1 + 1) touch at x = 4, t = 0.4.
            Assert.True(Collision.SweepCircles(Vec2.Zero, new Vec2(10f, 0f), 1f, new Vec2(6f, 0f), new Vec2(6f, 0f), 1f, out float t));
            Assert.Equal(0.4f, t, 5);
            // Both moving: the gap of 8 closes by 8 over the tick and reaches 2 at t = 0.75.
            Assert.True(Collision.SweepCircles(Vec2.Zero, new Vec2(2f, 0f), 1f, new Vec2(8f, 0f), new Vec2(2f, 0f), 1f, out t));
            Assert.Equal(0.75f, t, 5);
            // B at (1, 0) starts 1 from A, already inside the 2 the radii add up to, so t is 0.
            Assert.True(Collision.SweepCircles(Vec2.Zero, new Vec2(5f, 0f), 1f, new Vec2(1f, 0f), new Vec2(1f, 0f), 1f, out t));
            Assert.Equal(0f, t);
            // Passing 3 to the side, too short, or moving away: no contact.
            Assert.False(Collision.SweepCircles(Vec2.Zero, new Vec2(10f, 0f), 1f, new Vec2(5f, 3f), new Vec2(5f, 3f), 1f, out _));
            Assert.False(Collision.SweepCircles(Vec2.Zero, new Vec2(3f, 0f), 1f, new Vec2(6f, 0f), new Vec2(6f, 0f), 1f, out _));
            Assert.False(Collision.SweepCircles(Vec2.Zero, new Vec2(-3f, 0f), 1f, new Vec2(3f, 0f), new Vec2(3f, 0f), 1f, out _));
        }

        [Fact]
        public void RngSameSeedSameStreamAndNextIntInRange()
        {
            var a = new Rng(20261208);
            var b = new Rng(20261208);
            var c = new Rng(20261209);
            bool differs = false;
            var seen = new bool[7];
            for (int i = 0; i < 1000; i++)
            {
                float x = a.NextFloat();
                Assert.Equal(x, b.NextFloat());
                // 0.99999994 is the largest float below 1, so every draw must lie in [0, 1).
                Assert.InRange(x, 0f, 0.99999994f);
                differs |= x != c.NextFloat();
                // b must make the same calls in the same order as a; one extra or missing draw
                // would shift its stream and break these equalities.
                int n = a.NextInt(7);
                Assert.Equal(n, b.NextInt(7));
                seen[n] = true;
            }
            // One float out of the 1000 differing from seed c is enough.
            Assert.True(differs);
            Assert.Equal(a.StateHash, b.StateHash);
            // 1000 draws of NextInt(7) must have hit each value from 0 to 6.
            Assert.All(seen, Assert.True);
        }

        [Fact]
        public void DetMathFollowsSystemMath()
        {
            foreach (float x in new[] { 0f, 0.3f, 1.2f, 2.5f, -2f, 3.9f, -5.1f, 100.7f, -2345.6f, 98765.4f })
            {
                Assert.Equal(Math.Sin(x), DetMath.Sin(x), 1e-6);
                Assert.Equal(Math.Cos(x), DetMath.Cos(x), 1e-6);
            }
            // The pairs cover all four quadrants and both axes; (0, -1) gives pi and (1, 0) gives
            // pi/2.
            foreach (var (y, x) in new[] { (1f, 2f), (2f, -1f), (-0.5f, -3f), (-4f, 0.1f), (0f, -1f), (1f, 0f), (-3f, -3f) })
                Assert.Equal(Math.Atan2(y, x), DetMath.Atan2(y, x), 1e-6);
            Assert.Equal(1024f, DetMath.Pow(2f, 10));
            Assert.Equal(3.375f, DetMath.Pow(1.5f, 3));
            Assert.Equal(1f, DetMath.Pow(1.035f, 0));
        }

        [Fact]
        public void SpatialGridReturnsEveryNearPointOnce()
        {
            var grid = new SpatialGrid(-10f, -10f, 10f, 10f, 2f, 6);
            float[] xs = { 0.1f, 1.9f, -2.5f, 9f, 30f, 5f };
            float[] ys = { 0.1f, -1.9f, 0f, 9f, 30f, 5f };
            grid.Build(xs, ys, 6);
            var results = new int[6];
            // Query returns how many indices it wrote, so only that prefix is read. Point 1 is
            // about 2.69 from the origin, past 2.6, yet must be found, so the query is coarser
            // than an exact circle; point 5 at (5, 5) must not be.
            var near = new List<int>(results[..grid.Query(0f, 0f, 2.6f, results)]);
            Assert.Equal(3, near.Count);
            Assert.Contains(0, near);
            Assert.Contains(1, near);
            Assert.Contains(2, near);
            // A point off the grid lands in the border cell.
            Assert.Equal(new[] { 3, 4 }, results[..grid.Query(9.5f, 9.5f, 0.5f, results)]);
        }

        [Fact]
        public void JsonParseThrowsFormatExceptionAndGettersFallBack()
        {
            // Empty text, an unclosed object, a misspelt literal, a trailing comma and a lone
            // surrogate escape must all throw FormatException rather than another exception.
            foreach (string bad in new[] { "", "{\"a\": 1", "{\"a\": tru}", "[1, 2,]", "\"\\ud800\"" })
                Assert.Throws<FormatException>(() => Json.Parse(bad));
            var root = (Dictionary<string, object>)Json.Parse("{\"n\": 2.7, \"big\": 1e30, \"s\": 5, \"o\": {\"b\": true}}");
            // 2.7 gives 2, so Int truncates rather than rounds; 1e30, beyond int range, is clamped
            // to int.MaxValue.
            Assert.Equal(2, Json.Int(root, "n", -1));
            Assert.Equal(int.MaxValue, Json.Int(root, "big", -1));
            // A value of the wrong type gives the fallback: the number 5 yields null from String.
            Assert.Null(Json.String(root, "s", null));
            Assert.True(Json.Bool(Json.Object(root, "o"), "b", false));
            // A missing object, like a null one, makes every getter return its fallback.
            Assert.Equal(-1, Json.Int(Json.Object(root, "absent"), "jour", -1));
            Assert.False(Json.Bool(null, "b", false));
            var sb = new System.Text.StringBuilder();
            Json.WriteString(sb, "é\"\\\n");
            Assert.Equal("é\"\\\n", Json.Parse(sb.ToString()));
        }
    }
}
