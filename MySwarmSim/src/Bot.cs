using System;
using MySwarm.Core;

namespace MySwarm.Sim;

/// <summary>The path the bot builds toward, and whether it plays as a novice.</summary>
public struct BotProfile
{
    /// <summary>
    /// Index into Paths.All.
    /// </summary>
    public int Path;
    public bool Novice;
    public static BotProfile Of(int path) => new() { Path = path };
    public static readonly BotProfile Beginner = new() { Path = 0, Novice = true };
}

/// <summary>
/// The bot plays a hero by reading the world directly. Nothing here is random.
/// </summary>
public static class Bot
{
    // Distances kept from enemy strikes; the beginner keeps a smaller margin.
    private const float StrikeMargin = 1.2f;
    /// <summary>
    /// Also used as the 30% HP floor for reviving and as the divisor floor for the beam push.
    /// </summary>
    private const float NoviceMargin = 0.30f;
    /// <summary>
    /// Also used as the push weight inside a hazard.
    /// </summary>
    private const float RerollBelow = 30f;
    /// <summary>
    /// Only cards scoring at or below this are banished.
    /// </summary>
    private const float BanishAtMost = 10f;

    /// <summary>The focused hero, with the default profile.</summary>
    public static InputFrame Decide(World w) => Decide(w, BotProfile.Of(0));

    /// <summary>The teammate at <paramref name="hero"/> plays now.</summary>
    public static InputFrame Decide(World w, BotProfile profile, int hero)
    {
        // Decide(w, profile) reads the focused hero, so focus is swapped in for the call and then
        // put back, leaving the caller's focus unchanged.
        int prev = w.Focus;
        w.Focus = hero;
        InputFrame frame = Decide(w, profile);
        w.Focus = prev;
        return frame;
    }

    /// <summary>One frame of the bot's brain for the focused hero. Nothing here is random.</summary>
    public static InputFrame Decide(World w, BotProfile profile)
    {
        InputFrame frame = default;

        if (w.OfferCount > 0)
        {
            // The beginner cycles through the offer.
            if (profile.Novice) { frame.Pick = (byte)(1 + (w.Tick / 7) % Math.Max(1, w.OfferCount)); return frame; }
            Tag path = Paths.All[profile.Path];
            int best = BestCard(w, path);
            // Only one choice goes out per frame. A banish replaces the pick, so the pick is made
            // on a later frame while the offer stays open.
            if (w.RerollsLeft > 0 && Score(w, w.Offer[best], path) < RerollBelow) frame.Reroll = true;
            else
            {
                int worst = WorstBanishable(w, path);
                if (worst >= 0) frame.Banish = (byte)(worst + 1); else frame.Pick = (byte)(1 + best);
            }
            return frame;
        }
        // An empty frame, so there is no movement and no casting.
        if (w.AwaitingChoice || w.Player.Dead) return frame;

        Vec2 p = w.Player.Pos;
        float r = w.Hero.Radius;
        bool saber = w.Kind == HeroKind.Sabreur;
        // The push radius is 0.6 for the sabreur, 5 for Danseur and Marionnettiste, and 7 for
        // everyone else.
        float threat = saber ? 0.6f : w.Kind is HeroKind.Danseur or HeroKind.Marionnettiste ? 5f : 7f;

        // Push from crowds, walls and hazards.
        Vec2 flee = Vec2.Zero;
        int nearest = -1;
        float nearestGap = float.MaxValue;
        for (int i = 0; i < w.EnemyCount; i++)
        {
            // Airborne enemies are neither the nearest foe nor a push.
            if (w.EnemyAirborne[i]) continue;
            Vec2 ep = new(w.EnemyX[i], w.EnemyY[i]);
            float gap = Vec2.Distance(p, ep) - w.EnemyRadius[i] - r;
            // The Oracle's crystals (enemy type 12) are neither the nearest foe nor a push.
            bool crystal = w.EnemyType[i] == EnemyDefs.Cristal;
            if (gap < nearestGap && !crystal) { nearestGap = gap; nearest = i; }
            if (gap < threat && !crystal)
            {
                // Inverse-square push away from close enemies.
                float f = (saber ? 0.4f : 1f) / MathF.Max(0.25f, gap);
                flee += (p - ep).NormalizedOr(Vec2.UnitX) * (f * f);
            }
        }
        // Enemy strikes still in their shadow push the bot out of their shape, harder as
        // impact nears; a strike that cannot be walked out of in time calls for a dash.
        bool doomed = false;
        // Impact is counted from the next tick, so framesLeft is the number of ticks still ahead.
        int frames = w.Tick + 1;
        float strikeMargin = profile.Novice ? NoviceMargin : StrikeMargin;
        for (int i = 0; i < w.StrikeCount; i++)
        {
            if (w.StrikeFromPlayer[i] || w.StrikeStates[i] != StrikeState.Shadow || w.StrikeDamage[i] <= 0) continue;
            Shape shape = w.StrikeShape[i];
            float gap = Collision.Sdf(in shape, p) - r; // negative once the shape reaches its skin
            if (gap > strikeMargin) continue;
            int framesLeft = w.StrikeImpact[i] - frames;
            // The floor of 1 avoids dividing by zero when the shadow has no length.
            float shadow = MathF.Max(1f, w.StrikeImpact[i] - w.StrikeStart[i]);
            // Urgency runs from 10, with the whole shadow left, to 30 at impact. For example, a
            // shadow of 60 with 30 ticks left gives 20 × (1.5 − 0.5) = 20.
            float urgency = 20f * (1.5f - MathUtil.Clamp01(framesLeft / shadow));
            flee += Gradient(in shape, p) * (gap < 0f ? urgency * 2f : urgency);
            // A dash is needed when the depth inside is more than the bot can walk in the ticks
            // left. At speed 6 with 3 ticks left it can walk 0.3, so a 0.5 depth means dash.
            // Novices never dash for strikes.
            if (!profile.Novice && gap < 0f && framesLeft <= 4 && -gap > framesLeft * w.MoveSpeedNow * (1f / 60f)) { doomed = true; }
        }

        // Hazards push the bot out of their shape.
        for (int i = 0; i < w.HazardCount; i++)
        {
            Shape shape = w.HazardShape[i];
            float gap = Collision.Sdf(in shape, p) - r;
            if (gap > strikeMargin) continue;
            // The push is 30 inside the hazard and 12 within the margin.
            flee += Gradient(in shape, p) * (gap < 0f ? RerollBelow : 12f);
        }
        // Active beams push the bot away, harder the closer it stands.
        if (w.BeamsActive)
        {
            for (int i = 0; i < World.BeamCount; i++)
            {
                Shape shape = w.BeamShape(i);
                float gap = Collision.Sdf(in shape, p) - r;
                if (gap > 2.5f) continue;
                // 25 / max(0.3, gap + 0.5). gap 2.5 gives about 8.3, gap 0 gives 50, and any gap
                // at −0.2 or below caps at about 83.3.
                flee += Gradient(in shape, p) * (25f / MathF.Max(NoviceMargin, gap + 0.5f));
                if (!profile.Novice && gap < 0.25f) { doomed = true; }
            }
        }

        // Enemy shots heading at the bot: step sideways, off their line.
        if (!profile.Novice)
        {
            for (int i = 0; i < w.EnemyShotCount; i++)
            {
                Vec2 pos = new(w.ShotX[i], w.ShotY[i]);
                Vec2 vel = new(w.ShotVelX[i], w.ShotVelY[i]);
                Vec2 rel = p - pos;
                float dist = rel.Length;
                // Shots farther than 5 or moving away from the bot (dot ≤ 0) are ignored.
                if (dist > 5f || Vec2.Dot(vel, rel) <= 0f) continue;
                Vec2 heading = vel.NormalizedOr(Vec2.UnitX);
                // With a unit heading, cross is the bot's signed distance from the shot's line.
                // Its sign picks which side to step to.
                float cross = Vec2.Cross(heading, rel);
                if (MathF.Abs(cross) > w.ShotRadius[i] + r + 0.6f) continue;
                // Weight 6 / max(0.5, dist): 6 at distance 1, 1.2 at distance 5.
                flee += heading.Perp * ((cross >= 0f ? 1f : -1f) * 6f / MathF.Max(0.5f, dist));
            }
        }

        // Walls.
        float wall = w.Config.ArenaHalfSize - 8f;
        if (p.X > wall) flee = flee + new Vec2(-(p.X - wall), 0);
        if (p.X < -wall) flee = flee + new Vec2(-(p.X + wall), 0);
        if (p.Y > wall) flee = flee + new Vec2(0, -(p.Y - wall));
        if (p.Y < -wall) flee = flee + new Vec2(0, -(p.Y + wall));
        // Stay inside the closing arena.
        if (w.ArenaActive)
        {
            Vec2 fromCenter = p - w.ArenaCenter;
            // Keeps 4 units inside the closing ring, pulling back 2 for each unit over.
            float over = fromCenter.Length - (w.ArenaRadius - 4f);
            if (over > 0f) flee = flee - fromCenter.NormalizedOr(Vec2.UnitX) * (over * 2f);
        }

        int target = PickTarget(w, p, nearest, nearestGap);
        Vec2 move = flee;
        int ally = profile.Novice ? -1 : DownedAlly(w, p);
        // Novices never revive. Others revive only while above 30% of max HP.
        if (ally >= 0 && w.Player.Hp > w.Hero.MaxHp * NoviceMargin)
        {
            // Run to the downed teammate while still fleeing what is near.
            Vec2 at = w.Team[ally].Player.Pos;
            float gap = Vec2.Distance(p, at);
            // Beyond 1.5 it walks in while keeping half the flee. Closer than that it holds with a
            // quarter of the flee. Between 1.5 and 2.5 it walks and revives in the same frame.
            move = gap > 1.5f ? flee * 0.5f + (at - p).NormalizedOr(Vec2.Zero) * 1.5f : flee * 0.25f;
            frame.Revive = gap <= Coop.ReviveRadius;
        }
        else if (saber && target >= 0 && nearestGap > w.SlashReach * 0.6f && flee.LengthSq < 4f && w.Player.Hp > w.Hero.MaxHp * 0.35f)
        {
            // The sabreur steps in toward its target when nothing presses it.
            Vec2 ep = new(w.EnemyX[target], w.EnemyY[target]);
            move = flee * 0.5f + (ep - p).NormalizedOr(Vec2.Zero);
        }
        else if (nearestGap > 3f && flee.LengthSq < 4f
            && Goal(w, p, target, out Vec2 toward)) move = flee * 0.5f + (toward - p).NormalizedOr(Vec2.Zero);
        // Only the direction is sent, so the weights above matter only relative to each other.
        frame.Move = move.NormalizedOr(Vec2.Zero);
        // Steer around scenery.
        if (frame.Move.LengthSq > 0f) frame.Move = w.Decor.Steer(p.X, p.Y, r, frame.Move, 2.0f, 1f);

        // Spells aim at the target, or straight ahead when there is none.
        Vec2 look = target >= 0 ? new Vec2(w.EnemyX[target], w.EnemyY[target]) : p + w.Player.AimDir;
        frame.AimPoint = look;
        // A novice dashes only when nearly touching a foe and below 40% HP. Others dash under 0.3.
        bool urgent = profile.Novice ? nearestGap < 0.10f && w.Player.Hp < w.Hero.MaxHp * 0.4f
            : nearestGap < NoviceMargin;
        if ((doomed || urgent) && w.Player.DashCharges > 0) frame.Pressed |= Buttons.Dash;
        // The base hero uses the shared spell AI; every class hero has its own kit.
        if (target >= 0)
        {
            float gap = Vec2.Distance(p, look) - w.EnemyRadius[target] - r;
            // default(HeroKind) is the base hero.
            if (w.Kind == default(HeroKind)) UseSpells(w, ref frame, p, look, gap, profile.Novice);
            else UseKit(w, ref frame, p, look, gap, profile.Novice, flee);
        }

        return frame;
    }

    /// <summary>
    /// A class hero's spells: the ultimate, then the two skills, each cast when enough foes
    /// (or the boss) stand in its area.
    /// </summary>
    private static void UseKit(World w, ref InputFrame f, Vec2 p, Vec2 look, float gap, bool novice, Vec2 flee)
    {
        bool boss = w.BossActive;
        // Some spells ask for wanted + 1 or wanted + 2.
        int wanted = novice ? 1 : 3;
        float health = w.Player.Hp / w.Hero.MaxHp;
        Vec2 dir = (look - p).NormalizedOr(w.Player.AimDir);
        // Slot 0 maps to SpellA, slot 1 to SpellE and slot 2 to SpellR.
        bool ready = w.SpellCooldownLeft(Spells.A) == 0, fan = w.SpellCooldownLeft(Spells.E) == 0,
            ult = w.SpellCooldownLeft(Spells.R) == 0;
        switch (w.Kind)
        {
            case HeroKind.Sabreur:
                if (ult && (boss || CountIn(w, Shape.Circle(p, 6f)) >= 12)) f.Pressed |= Buttons.SpellR;
                if (fan && (CountIn(w, Shape.Circle(p, w.SpinRadius)) >= wanted + 1 || (boss && gap < w.SpinRadius))) f.Pressed |= Buttons.SpellE;
                if (ready && gap < 7f && health > 0.3f)
                {
                    Shape slash = Shape.Lane(p, dir, 8f, 2f);
                    if (CountIn(w, in slash) >= wanted || BossIn(w, in slash)) f.Pressed |= Buttons.SpellA;
                }
                break;
            case HeroKind.Astromancienne:
                if (ult && (boss || w.EnemyCount >= 20)) f.Pressed |= Buttons.SpellR;
                if (ready && gap < 12f)
                {
                    Shape meteor = Shape.Circle(look, w.MeteorRadiusNow);
                    if (CountIn(w, in meteor) >= wanted || BossIn(w, in meteor)) f.Pressed |= Buttons.SpellA;
                }
                // When hurt up close or hard pressed, cast away along the flee direction.
                if (fan && !novice && (gap < 0.8f && health < 0.6f || flee.LengthSq > 9f))
                {
                    f.Pressed |= Buttons.SpellE;
                    // Aims 8 units along the flee direction. With no flee it aims opposite the
                    // target.
                    f.AimPoint = p + flee.NormalizedOr(-dir) * 8f;
                }
                break;
            case HeroKind.Invocatrice:
                if (ult && (boss || w.EnemyCount >= 20)) f.Pressed |= Buttons.SpellR;
                if (ready && gap < 9f)
                {
                    Shape beam = Shape.Lane(p, dir, Vec2.Distance(p, look) + 3f, 2.4f);
                    if (CountIn(w, in beam) >= wanted || BossIn(w, in beam)) f.Pressed |= Buttons.SpellA;
                }
                // The sanctuary goes on the hero when hurt, else on a crowd.
                if (fan && (health < 0.7f || CountIn(w, Shape.Circle(look, w.SanctuaryRadiusNow)) >= wanted + 2))
                { f.Pressed |= Buttons.SpellE; if (health < 0.7f) f.AimPoint = p; }
                break;
            case HeroKind.Danseur:
                if (ult && (boss || w.EnemyCount >= 15)) f.Pressed |= Buttons.SpellR;
                if (fan && gap < 10f)
                {
                    Shape tornado = Shape.Circle(look, w.TornadoRadiusNow);
                    if (CountIn(w, in tornado) >= wanted + 1 || BossIn(w, in tornado)) f.Pressed |= Buttons.SpellE;
                }
                if (ready && gap < 7f && health > 0.4f)
                {
                    Shape beam = Shape.Lane(p, dir, 8f, 1.6f);
                    if (CountIn(w, in beam) >= wanted || BossIn(w, in beam)) f.Pressed |= Buttons.SpellA;
                }
                break;
            case HeroKind.Calligraphe:
                // The seal is released only while one is pending.
                if (ult && w.PendingSeal >= 0 && (boss || CountIn(w, Shape.Circle(look, 4f)) >= wanted))
                    f.Pressed |= Buttons.SpellR;
                if (ready && gap < Callig.TraitLength)
                {
                    Shape beam = Shape.Lane(p, dir, Callig.TraitLength, 2.4f);
                    if (CountIn(w, in beam) >= wanted || BossIn(w, in beam)) f.Pressed |= Buttons.SpellA;
                }
                if (fan && gap < Callig.PointRange)
                {
                    Shape point = Shape.Circle(look, w.PointRadiusNow);
                    if (CountIn(w, in point) >= wanted || BossIn(w, in point)) f.Pressed |= Buttons.SpellE;
                }
                break;
            case HeroKind.Harmoniste:
                // Casts only on the beat; a novice casts at any time.
                if (!novice && !w.OnBeat) break;
                int mark = w.Player.Hymn;
                if (ult && w.Player.Resonance >= 3 && (boss || w.EnemyCount >= 20 || health < 0.4f))
                    f.Pressed |= Buttons.SpellR;
                // Switch hymns: any when none is set, hymn 2 when hurt, hymn 1 when healthy.
                if (fan && (mark == Harmo.HymnNone || health < 0.5f && mark != Harmo.HymnGuard || health > 0.85f && mark != Harmo.HymnWar)) f.Pressed |= Buttons.SpellE;
                if (ready && gap < Harmo.ChordRange)
                {
                    // 0.6109 rad is 35°.
                    Shape read = Shape.Sector(p, dir, Harmo.ChordRange, Harmo.ChordHalfAngle);
                    // Below half HP it casts even with no foe in the sector.
                    if (CountIn(w, in read) >= wanted || BossIn(w, in read) || health < 0.5f) f.Pressed |= Buttons.SpellA;
                }
                break;
            case HeroKind.Marionnettiste:
                Vec2 puppet = w.Player.PuppetPos;
                if (ult && (boss || w.EnemyCount >= 15)) f.Pressed |= Buttons.SpellR;
                if (ready)
                {
                    // A capsule from the puppet to the hero.
                    Shape beam = Shape.Capsule(puppet, p, 0.8f);
                    if (CountIn(w, in beam) >= wanted + 1 || BossIn(w, in beam)) f.Pressed |= Buttons.SpellA;
                }
                // Needs a foe within 1.2, HP under half, and the puppet more than 4 units away (16
                // = 4²).
                if (fan && gap < 1.2f && health < 0.5f && (puppet - p).LengthSq > 16f)
                    f.Pressed |= Buttons.SpellE;
                break;
        }
    }

    /// <summary>
    /// The nearest teammate that has been down for at least 960 ticks (16 s), or -1 when there is none.
    /// </summary>
    private static int DownedAlly(World w, Vec2 p)
    {
        int best = -1;
        float bestGap = float.MaxValue;
        for (int i = 0; i < w.TeamSize; i++)
        {
            PlayerState other = w.Team[i].Player;
            if (i == w.Focus || !other.Dead || other.Gone) continue;
            // 960 ticks is 16 s at 60 ticks per second. Teammates marked Gone are never picked.
            if (w.Tick - other.DownSince < 960) continue;
            float gap = Vec2.Distance(p, other.Pos);
            if (gap < bestGap) { bestGap = gap; best = i; }
        }
        return best;
    }

    /// <summary>The direction leading out of the shape (numeric gradient of its distance field).</summary>
    private static Vec2 Gradient(in Shape shape, Vec2 p)
    {
        // A central difference with step 0.25. Where it is zero, such as the centre of a circle,
        // it falls back to the direction away from the shape's centre, then to UnitX.
        const float e = 0.25f;
        Vec2 g = new(Collision.Sdf(in shape, p + new Vec2(e, 0)) - Collision.Sdf(in shape, p - new Vec2(e, 0)),
                     Collision.Sdf(in shape, p + new Vec2(0, e)) - Collision.Sdf(in shape, p - new Vec2(0, e)));
        return g.NormalizedOr((p - shape.Center).NormalizedOr(Vec2.UnitX));
    }

    /// <summary>
    /// The foe to aim at. In a boss fight: the nearest shield crystal first, then the boss part
    /// whose armour is broken, then the one with more HP.
    /// </summary>
    private static int PickTarget(World w, Vec2 p, int nearest, float nearestGap)
    {
        // Outside boss fights the nearest foe is returned, and also when a non-boss foe is within
        // 1.5. nearest may be −1, which IsBossPart rejects.
        if (!w.BossActive || (nearestGap < 1.5f && !IsBossPart(w, nearest))) return nearest;
        if (w.OracleShielded)
        {
            // The nearest crystal dies first.
            int crystal = -1;
            float bestGap = float.MaxValue;
            for (int k = 0; k < World.CrystalCount; k++)
            {
                // A negative result means that crystal is no longer present.
                int c = w.FindEnemy(w.CrystalId[k]);
                if (c < 0) continue;
                float gap = Vec2.Distance(p, new Vec2(w.EnemyX[c], w.EnemyY[c]));
                if (gap < bestGap)
                { bestGap = gap; crystal = c; }
            }
            if (crystal >= 0) return crystal;
        }
        int boss = w.FindEnemy(w.BossId), twin = w.BossType == BossKind.Jumeaux ? w.FindEnemy(w.TwinId) : -1;
        // An airborne boss is never targeted.
        if (boss >= 0 && w.EnemyAirborne[boss]) boss = -1;
        if (boss < 0) return twin >= 0 ? twin : nearest;
        if (twin < 0) return boss;
        bool bossBroke = w.IsArmorBroken(boss), twinBroke = w.IsArmorBroken(twin);
        if (bossBroke != twinBroke) return bossBroke ? boss : twin;
        // Equal HP goes to the boss.
        return w.EnemyHp[boss] >= w.EnemyHp[twin] ? boss : twin;
    }

    private static bool IsBossPart(World w, int i) => i >= 0 && (w.EnemyId[i] == w.BossId || w.EnemyId[i] == w.TwinId);

    /// <summary>
    /// Where to walk when nothing presses: the nearest chest or crate, else a crystal out of
    /// reach, else the nearest gem.
    /// </summary>
    private static bool Goal(World w, Vec2 p, int target, out Vec2 goal)
    {
        // Stays at p when nothing is found.
        goal = p;
        // Chests count within 40 and crates within 30. Both share best, so the nearer one wins.
        const float detour = 40f;
        float best = float.MaxValue;
        for (int i = 0; i < w.ChestCount; i++)
        {
            Vec2 chest = new(w.ChestX[i], w.ChestY[i]);
            float gap = Vec2.Distance(p, chest);
            if (gap < best && gap < detour) { best = gap; goal = chest; }
        }
        for (int i = 0; i < w.CrateCount; i++)
        {
            Vec2 crate = new(w.CrateX[i], w.CrateY[i]);
            float gap = Vec2.Distance(p, crate);
            if (gap < best && gap < 30f) { best = gap; goal = crate; }
        }
        // Any chest or crate found means crystals and gems are skipped.
        if (best < float.MaxValue) return true;
        // A crystal (enemy type 12) beyond the hero's reach is hunted.
        if (target >= 0 && w.EnemyType[target] == EnemyDefs.Cristal)
        {
            Vec2 crystal = new(w.EnemyX[target], w.EnemyY[target]);
            // The crystal is chased only past 70% of the hero's range.
            if (Vec2.Distance(p, crystal) > w.Hero.Range * 0.7f) { goal = crystal; return true; }
        }
        for (int i = 0; i < w.GemCount; i++)
        {
            Vec2 gem = new(w.GemX[i], w.GemY[i]);
            float gap = Vec2.Distance(p, gem);
            // Gems only within 12. best is still MaxValue here, so the nearest gem wins.
            if (gap < best && gap < 12f) { best = gap; goal = gem; }
        }
        return best < float.MaxValue;
    }

    private static void UseSpells(World w, ref InputFrame f, Vec2 p, Vec2 target, float gap, bool novice)
    {
        bool boss = w.BossActive;
        // The ultimate on a boss or a big crowd.
        if (w.SpellCooldownLeft(Spells.R) == 0 && (boss || w.EnemyCount >= 25)) f.Pressed |= Buttons.SpellR;
        int wanted = novice ? 1 : 3;
        // The shot along the line to the target, when enough foes stand in it.
        if (w.SpellCooldownLeft(Spells.A) == 0 && gap < Spells.LineLength)
        {
            Vec2 dir = (target - p).NormalizedOr(w.Player.AimDir);
            Shape shot = w.LineShape(p, dir);
            if (CountIn(w, in shot) >= wanted || BossIn(w, in shot)) f.Pressed |= Buttons.SpellA;
        }
        // The grenade, judged where it will land.
        if (w.SpellCooldownLeft(Spells.E) == 0 && gap < Spells.GrenadeRange)
        {
            Vec2 spot = w.GrenadeTarget(target);
            Shape blast = Shape.Circle(spot, w.GrenadeRadiusNow);
            if (CountIn(w, in blast) >= wanted + 1 || BossIn(w, in blast)) f.Pressed |= Buttons.SpellE;
        }
    }

    /// <summary>Live enemies the shape overlaps (airborne ones are skipped).</summary>
    private static int CountIn(World w, in Shape shape)
    {
        int n = 0;
        for (int i = 0; i < w.EnemyCount; i++)
            if (!w.EnemyAirborne[i] && Collision.Overlaps(in shape, new Vec2(w.EnemyX[i], w.EnemyY[i]), w.EnemyRadius[i])) n++;
        return n;
    }

    /// <summary>Whether the boss or its twin stands in the shape.</summary>
    private static bool BossIn(World w, in Shape shape)
    {
        if (!w.BossActive) return false;
        return PartIn(w, w.FindEnemy(w.BossId), in shape) || PartIn(w, w.FindEnemy(w.TwinId), in shape);
    }

    private static bool PartIn(World w, int i, in Shape shape) =>
        i >= 0 && !w.EnemyAirborne[i] && Collision.Overlaps(in shape, new Vec2(w.EnemyX[i], w.EnemyY[i]), w.EnemyRadius[i]);

    /// <summary>Pick the best offered card for the bot's path.</summary>
    private static int BestCard(World w, Tag path)
    {
        int best = 0;
        float bestScore = float.MinValue;
        for (int i = 0; i < w.OfferCount; i++)
        {
            float s = Score(w, w.Offer[i], path);
            // A strict > keeps the first card on ties.
            if (s > bestScore) { bestScore = s; best = i; }
        }
        return best;
    }

    /// <summary>The weakest offered card the path does not want, if a banish would remove it.</summary>
    private static int WorstBanishable(World w, Tag path)
    {
        if (w.BanishesLeft <= 0) return -1;
        int worst = -1;
        float worstScore = BanishAtMost;
        for (int i = 0; i < w.OfferCount; i++)
        {
            if (!w.CanBanish(i)) continue;
            float s = Score(w, w.Offer[i], path);
            // <= lets a tie move to the later card. An unwanted passive at 9 or an unwanted spell
            // upgrade at 10 qualifies, while an unwanted mutation at 12 does not.
            if (s <= worstScore) { worstScore = s; worst = i; }
        }
        return worst;
    }

    #region Card scoring

    /// <summary>Scores a card for a path. Deterministic; ties break to the first offered.</summary>
    public static float Score(World w, int card, Tag path)
    {
        CardDef def = Cards.All[card];
        // Any tag shared with the path counts.
        bool wants = (def.Tags & path) != 0;
        float s;
        switch (def.Family)
        {
            case CardFamily.Evolution: s = 100f; break;
            case CardFamily.Fusion: s = 100f; break;
            case CardFamily.Technique: s = wants ? 45f : 20f; break;
            case CardFamily.Keystone: s = wants ? 60f : 14f; break;
            case CardFamily.Weapon:
                // An owned weapon scores 42 whether wanted or not, a wanted one 46. Otherwise it
                // scores 24 while the hero holds fewer than 2 weapons, then 8.
                s = w.CardLevel[card] > 0 ? 42f : wants ? 46f : (w.WeaponCount < 2 ? 24f : 8f);
                break;
            case CardFamily.Mutation: s = wants ? 40f : 12f; break;
            case CardFamily.SpellUpgrade: s = wants ? 32f : 10f; break;
            case CardFamily.Passive: s = wants ? 26f : 9f; break;
            default: s = 1f; break;
        }
        // For example, an unwanted new weapon that would evolve an owned one scores 8 + 14 = 22
        // once two weapons are held.
        if (def.Family == CardFamily.Weapon && LinksOwnedWeapon(w, card)) s += 14f;
        // Universal staples the path checks ignore.
        if (def.Id == "puissance") s += 12f;
        else if (def.Id is "vitalite" or "blindage" or "regeneration") s += w.Player.Hp < w.Hero.MaxHp * 0.6f ? 12f : 5f;
        else if (def.Id == "verre_trempe" && w.Hero.MaxHp < 160f) s -= 40f; // poor on low-HP heroes
        return s;
    }

    /// <summary>The card would pair with a weapon this hero already owns.</summary>
    private static bool LinksOwnedWeapon(World w, int card)
    {
        // A card already consumed by an evolution links nothing.
        if (w.EvolutionUsing(card) >= 0) return false;
        // Walks the 8 weapon slots, skipping unowned and already evolved weapons.
        for (int s = 0; s < Weapons.Count; s++)
            if (w.CardLevel[Card.Weapon[s]] > 0 && !w.Evolved(s) && Card.EvolutionBy(s, card) >= 0) return true;
        return false;
    }

    #endregion
}
