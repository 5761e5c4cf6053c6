/*
 * Renders the HUD minimap onto a Plate. Show stores the world, camera and interpolation factor,
 * and Paint draws the plate base, the world layer, then the trim. PaintWorld maps world
 * coordinates into a square field centred in the plate, with world +y drawn upward. Drawing
 * follows a fixed order, so later layers cover earlier ones: ground and grid, border, arena, gems,
 * ordinary enemies, chests, crates, special enemies, camera footprint, teammates, local hero. The
 * static Points, Clipped and Swap buffers are shared by all instances, so each helper's output
 * must be used before the next helper call overwrites it.
 */
using MySwarm.App;
using MySwarm.Core;
using MySwarm.Sim;
using UnityEngine;

namespace MySwarm.Presentation
{
    /// <summary>HUD minimap drawn as a plate: a translucent field with a
    /// faint grid, the arena ring with its pillars, gems, enemies, chests and
    /// crates, then special enemies in passes so threats read over gems, the
    /// camera view, remote heroes, and the local hero as the white
    /// triangle.</summary>
    public sealed class Minimap : Plate
    {
        const float GridStep = 20f;

        static readonly Color32 GemColor = new Color32(90, 242, 230, 235);

        static Color32 EnemyColor => Palette.EnemyDot;
        static readonly Color32 PillarColor = new Color32(150, 160, 184, 255);
        static readonly Color32 CrateColor = new Color32(236, 176, 104, 255);
        static readonly Color BossColor = new Color(0.8f, 0.52f, 1.0f);
        static readonly Color CrystalColor = new Color(0.86f, 0.7f, 1.0f);
        static Color EliteColor => Palette.Elite;
        static readonly Color Ground = new Color(0.4f, 0.9f, 1.0f, 0.055f);
        static readonly Color Border = new Color(0.93f, 0.96f, 1.0f, 0.55f);
        static readonly Color Grid = new Color(0.93f, 0.96f, 1.0f, 0.07f);
        static readonly Color View = new Color(0.93f, 0.96f, 1.0f, 0.6f);
        static readonly Color Dark = new Color(0.02f, 0.03f, 0.08f, 0.92f);
        static readonly Color Hero = new Color(1f, 1f, 1f);

        static readonly Color ArenaRing = new Color(0.8f, 0.52f, 1.0f, 0.9f);
        // Scratch paths for shapes and clipping, used within a single paint.
        static readonly Vector2[] Points = new Vector2[Ink.MaxPoints];
        static readonly Vector2[] Clipped = new Vector2[Ink.MaxPoints];
        /// <summary>
        /// Clip alternates between Clipped and Swap, so the camera footprint ends in Swap after its
        /// fourth pass.
        /// </summary>
        static readonly Vector2[] Swap = new Vector2[Ink.MaxPoints];

        World _world;
        Camera _camera;
        float _alpha;
        float _nextAt;
        public bool Large;

        public float Margin = 14f;

        public Minimap()
        {
            AddToClassList("minimap");
        }

        public void Show(World world, Camera camera, float alpha, float now)
        {
            _world = world;
            _camera = camera;
            _alpha = alpha;
            // A large map repaints on every call and a small one at most once per 1/30 of the now
            // clock. The world, camera and alpha are refreshed either way, so a skipped frame
            // still paints current data next time.
            if (Large || now >= _nextAt)
            {
                _nextAt = now + (1f / 30f);
                MarkDirtyRepaint();
            }
        }

        /// <summary>Padded ground size inside the frame.</summary>
        public static float ArenaSide(float frame, float margin)
        {
            // A 200-pixel frame with the default margin of 14 gives a 172-pixel field.
            return frame - margin * 2f;
        }

        public static Vector2 ToMap(float x, float y, Vector2 center, float scale)
        {
            return new Vector2(center.x + x * scale, center.y - y * scale);
        }

        protected override void Paint(Ink ink, Rect r)
        {
            int plate = Outline(r, Plate.Shape);
            PaintBase(ink, r, plate);
            if (_world != null)
                PaintWorld(ink, r, _world);
            PaintTrim(ink, r, plate);
        }

        void PaintWorld(Ink ink, Rect r, World w)
        {
            float half = w.Config.ArenaHalfSize;
            float side = ArenaSide(Mathf.Min(r.width, r.height), Margin);
            // scale is map pixels per world unit; a 172-pixel field over an arena half size of 50
            // gives 172 / 100 = 1.72.
            float scale = side / (half * 2f);
            Vector2 center = r.center;

            Rect rect = new Rect(center.x - side * 0.5f, center.y - side * 0.5f, side, side);
            float stroke = Large ? 1.8f : 1f;

            Ink.PlateShape(rect, 0f, 0f, Points);
            ink.Fill(Points, 4, Ground);

            // Grid lines start one step in from each edge and stop short of the far one; with half
            // 50 they sit at −30, −10, 10 and 30.
            for (float offset = -half + GridStep; offset < half - 1f; offset += GridStep)
            {
                ink.Line(new Vector2(center.x + offset * scale, rect.yMin),
                    new Vector2(center.x + offset * scale, rect.yMax), Ink.Pixel, Grid);
                ink.Line(new Vector2(rect.xMin, center.y + offset * scale),
                    new Vector2(rect.xMax, center.y + offset * scale), Ink.Pixel, Grid);
            }

            Ink.PlateShape(rect, 0f, 0f, Points);
            ink.Stroke(Points, 4, 1.5f * stroke, Border);

            if (w.ArenaActive)
            {
                int ring = Ink.CircleShape(ToMap(w.ArenaCenter.X, w.ArenaCenter.Y, center, scale),
                    w.ArenaRadius * scale, 48, Points);
                ink.Stroke(Points, ring, 2f * stroke, ArenaRing);
                for (int i = 0; i < World.PillarCount; i++)
                {
                    if (!w.PillarAlive[i]) continue;
                    Vector2 at = ToMap(w.PillarX[i], w.PillarY[i], center, scale);
                    // Pillar dots are at least 3, growing with scale once it passes 1.5 pixels per
                    // unit.
                    ink.Dot(at.x, at.y, Mathf.Max(3f, 2f * scale), PillarColor);
                }
            }

            float gemSize = Large ? 4f : 2f;
            for (int i = 0; i < w.GemCount; i++)
            {
                Vector2 at = ToMap(w.GemX[i], w.GemY[i], center, scale);
                ink.Dot(at.x, at.y, gemSize, GemColor);
            }

            for (int i = 0; i < w.EnemyCount; i++)
            {
                // Dead enemies (hp at or below zero) and special enemies are skipped here;
                // specials get their own later passes so they sit above gems, chests and crates.
                if (w.EnemyHp[i] <= 0f || Special(w, i) != 0)
                    continue;
                Vector2 at = ToMap(w.EnemyX[i], w.EnemyY[i], center, scale);
                // On the large map a dot follows the enemy's world diameter clamped to 4–12:
                // radius 3 at scale 1.72 gives 10.3.
                float size = Large ? Mathf.Clamp(w.EnemyRadius[i] * 2f * scale, 4f, 12f) : 3f;
                ink.Dot(at.x, at.y, size, EnemyColor);
            }

            for (int i = 0; i < w.ChestCount; i++)
            {
                Vector2 at = ToMap(w.ChestX[i], w.ChestY[i], center, scale);
                // A dark dot 3 larger goes down first as an outline, the same trick Mark uses for
                // crates.
                ink.Dot(at.x, at.y, 7f * stroke + 3f, Dark);
                ink.Dot(at.x, at.y, 7f * stroke, w.ChestBoss[i] ? (Color)BossColor : EliteColor);
            }

            for (int i = 0; i < w.CrateCount; i++)
            {
                Vector2 at = ToMap(w.CrateX[i], w.CrateY[i], center, scale);
                Mark(ink, at, 6f * stroke + 2f, Dark);
                Mark(ink, at, 6f * stroke, CrateColor);
            }

            // Each kind rescans the whole enemy list, so bosses (kind 3) are painted last and end
            // on top.
            for (int kind = 1; kind <= 3; kind++)
            {
                for (int i = 0; i < w.EnemyCount; i++)
                {
                    if (w.EnemyHp[i] <= 0f || Special(w, i) != kind)
                        continue;
                    Vector2 at = ToMap(w.EnemyX[i], w.EnemyY[i], center, scale);
                    float size = (kind == 3 ? 8f
                        : kind == 2 ? 5.5f : 4f) * stroke;
                    Mark(ink, at, size, kind == 3 ? BossColor
                        : kind == 2 ? EliteColor : CrystalColor);
                }
            }

            // Camera view: the screen corners projected onto the ground,
            // clipped to the field.
            if (_camera != null)
            {
                float sw = Screen.width;
                float sh = Screen.height;
                // All four corners must reach the ground; if any projection fails, no view outline
                // is drawn.
                if (GroundMath.ScreenToGround(_camera, new Vector2(0f, sh), out Vec2 a)
                    && GroundMath.ScreenToGround(_camera, new Vector2(sw, sh), out Vec2 b)
                    && GroundMath.ScreenToGround(_camera, new Vector2(sw, 0f), out Vec2 c)
                    && GroundMath.ScreenToGround(_camera, new Vector2(0f, 0f), out Vec2 d))
                {
                    Points[0] = ToMap(a.X, a.Y, center, scale);
                    Points[1] = ToMap(b.X, b.Y, center, scale);
                    Points[2] = ToMap(c.X, c.Y, center, scale);
                    Points[3] = ToMap(d.X, d.Y, center, scale);
                    // The footprint is cut against the field's four edges in turn, and anything
                    // left with fewer than three points is not drawn.
                    int count = Ink.Clip(Points, 4, new Vector2(rect.xMin, 0f), Vector2.right, Clipped);
                    count = Ink.Clip(Clipped, count, new Vector2(rect.xMax, 0f), Vector2.left, Swap);
                    count = Ink.Clip(Swap, count, new Vector2(0f, rect.yMin), Vector2.up, Clipped);
                    count = Ink.Clip(Clipped, count, new Vector2(0f, rect.yMax), Vector2.down, Swap);
                    if (count >= 3)
                        ink.Stroke(Swap, count, 1.5f * stroke, View);
                }
            }

            for (int i = 0; i < w.TeamSize; i++)
            {
                if (i == w.Focus)
                    continue;
                PlayerState player = w.Team[i].Player;
                if (player.Gone)
                    continue;
                // Positions blend PrevPos toward Pos by _alpha, so markers move smoothly between
                // simulation steps.
                Vector2 at = ToMap(MathUtil.Lerp(player.PrevPos.X, player.Pos.X, _alpha),
                    MathUtil.Lerp(player.PrevPos.Y, player.Pos.Y, _alpha), center, scale);
                Color color = TeamColors.Of(i);
                // A dead teammate shows as a diamond, faded to 55% opacity when it cannot be
                // revived; a living one is an arrow along its aim.
                if (player.Dead)
                {
                    if (!w.CanBeRevived(i))
                        color.a = 0.55f;
                    Mark(ink, at, 4.5f * stroke, color);
                }
                else
                    Arrow(ink, at, player.AimDir, 6.5f * stroke, color);
            }

            if (!w.Player.Dead)
            {
                float x = MathUtil.Lerp(w.Player.PrevPos.X, w.Player.Pos.X, _alpha);
                float y = MathUtil.Lerp(w.Player.PrevPos.Y, w.Player.Pos.Y, _alpha);
                Arrow(ink, ToMap(x, y, center, scale), w.Player.AimDir, 7.5f * stroke, Hero);
            }
        }

        static void Arrow(Ink ink, Vector2 at, Vec2 aim, float length, Color color)
        {
            Vector2 forward = new Vector2(aim.X, -aim.Y);
            // The aim's y is flipped for screen space, and a near-zero aim falls back to (0, −1),
            // the direction a world aim of (0, 1) maps to.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector2.up * -1f;
            Vector2 side = new Vector2(-forward.y, forward.x);

            // The tip lies length ahead, and the back corners lie 0.62 × length behind and 0.72 ×
            // length to each side. The Offset copy in Clipped is filled dark beneath as an
            // outline.
            Points[0] = at + forward * length;
            Points[1] = at - forward * (length * 0.62f) + side * (length * 0.72f);
            Points[2] = at - forward * (length * 0.62f) - side * (length * 0.72f);
            Ink.Offset(Points, 3, 2.2f, Clipped);
            ink.Fill(Clipped, 3, Dark);
            ink.Fill(Points, 3, color);
        }

        /// <summary>Glyph pass of an enemy: 0 plain dot, 1 crystal, 2 elite
        /// (any affix), 3 boss.</summary>
        static int Special(World w, int i)
        {
            // Boss types and Cristal are matched before affixes are checked, so an affixed boss or
            // crystal keeps its own pass.
            switch (w.EnemyType[i])
            {
                case EnemyDefs.Colosse:
                case EnemyDefs.Oracle:
                case EnemyDefs.JumeauFeu:
                case EnemyDefs.JumeauGivre:
                    return 3;
                case EnemyDefs.Cristal:
                    return 1;
            }

            return w.EnemyAffix[i] == Affix.None ? 0 : 2;
        }

        static void Mark(Ink ink, Vector2 p, float size, Color color)
        {
            // The dark diamond is 2 larger on every side, so at size 6 it spans 16 against the
            // coloured 12.
            Ink.DiamondShape(new Rect(p.x - size - 2f, p.y - size - 2f,
                (size + 2f) * 2f, (size + 2f) * 2f), Points);
            ink.Fill(Points, 4, Dark);
            Ink.DiamondShape(new Rect(p.x - size, p.y - size, size * 2f, size * 2f), Points);
            ink.Fill(Points, 4, color);
        }
    }
}
