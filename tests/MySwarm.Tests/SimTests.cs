using System.Linq;
using MySwarm.Core;
using MySwarm.Sim;
using Xunit;

namespace MySwarm.Tests
{
    /// <summary>
    /// The simulation driven the way the game's loop drives it: one World per run, one Step per
    /// tick, the events cleared before each tick.
    /// </summary>
    public class SimTests
    {
        /// <summary>One tick; an open offer is answered with its first card so the run goes on.</summary>
        private static void Step(World w, InputFrame frame)
        {
            if (w.OfferCount > 0) frame = new InputFrame { Pick = 1 };
            w.ClearEvents();
            w.Step(in frame);
        }

        private static InputFrame AimAtEnemy(World w) =>
            new InputFrame { AimPoint = w.EnemyCount > 0 ? new Vec2(w.EnemyX[0], w.EnemyY[0]) : w.Player.Pos + Vec2.UnitY };

        private static bool Emitted(World w, SimEventKind kind)
        {
            for (int i = 0; i < w.EventCount; i++) if (w.Events[i].Kind == kind) return true;
            return false;
        }

        [Fact]
        public void HeroMovesAndEnemiesSpawnAndDie()
        {
            var w = new World(new SimConfig { Seed = 5 }, null);
            Vec2 start = w.Player.Pos;
            for (int t = 0; t < 60; t++) Step(w, new InputFrame { Move = Vec2.UnitX });
            Assert.True(w.Player.Pos.X - start.X > 3f);

            for (int t = 0; t < 600; t++) Step(w, AimAtEnemy(w));
            Assert.True(w.EnemyCount > 0);
            Assert.True(w.Kills > 0);
        }

        [Fact]
        public void LevelUpOffersCardsAndAppliesRerollBanishAndPick()
        {
            var w = new World(new SimConfig { Seed = 9, Rerolls = 1, Banishes = 1 }, null);
            while (w.OfferCount == 0 && w.Tick < 6000) { w.ClearEvents(); w.Step(Bot.Decide(w)); }
            Assert.Equal(OfferKind.Level, w.OfferSource);
            Assert.Equal(World.OfferSize, w.OfferCount);

            // While the offer is open the world stands still, and a pick past the offer is ignored.
            int tick = w.Tick;
            int[] first = w.Offer.Take(w.OfferCount).ToArray();
            w.Step(new InputFrame { Move = Vec2.UnitX, Pick = (byte)(w.OfferCount + 1) });
            Assert.Equal(tick, w.Tick);
            Assert.Equal(first, w.Offer.Take(w.OfferCount));

            // One action a tick: the reroll wins over the pick sent with it.
            w.Step(new InputFrame { Reroll = true, Pick = 1 });
            Assert.Equal(0, w.RerollsLeft);
            Assert.Empty(w.Offer.Take(w.OfferCount).Intersect(first));
            Assert.All(first, c => Assert.Equal(0, w.CardLevel[c]));

            int banished = w.Offer[0];
            w.Step(new InputFrame { Banish = 1 });
            Assert.True(w.IsBanished(banished));
            Assert.Equal(0, w.BanishesLeft);
            Assert.NotEqual(banished, w.Offer[0]);

            int card = w.Offer[0];
            w.Step(new InputFrame { Pick = 1 });
            Assert.Equal(1, w.CardLevel[card]);
            Assert.True(Emitted(w, SimEventKind.CardTaken));
        }

        [Theory]
        [InlineData(10, BossKind.Colosse)]
        [InlineData(20, BossKind.Oracle)]
        [InlineData(30, BossKind.Jumeaux)]
        public void BossWaveStartsItsBossFight(int wave, BossKind kind)
        {
            var w = new World(new SimConfig { Seed = 2, StartWave = wave }, null);
            Step(w, default);
            Assert.True(w.BossActive);
            Assert.Equal(kind, w.BossType);
            Assert.True(w.FindEnemy(w.BossId) >= 0);
            Assert.True(Emitted(w, SimEventKind.BossSpawned));
        }

        [Fact]
        public void HeroStandingStillDiesAndTheRunIsOver()
        {
            var w = new World(new SimConfig { Seed = 3 }, null);
            while (!w.Over && w.Tick < 6000) Step(w, default);
            Assert.True(w.Over);
            Assert.True(w.Player.Dead);

            // A finished run ignores every input.
            int tick = w.Tick;
            Step(w, new InputFrame { Move = Vec2.UnitX });
            Assert.Equal(tick, w.Tick);
        }

        [Fact]
        public void SameSeedAndInputsGiveSameHashAndSnapshotReplays()
        {
            var config = new SimConfig { Seed = 42 };
            var a = new World(config, null);
            var b = new World(config, null);
            for (int t = 0; t < 2700; t++) { Step(a, Bot.Decide(a)); Step(b, Bot.Decide(b)); }
            Assert.Equal(a.ComputeHash(), b.ComputeHash());

            // A fresh world loaded from a's snapshot goes on exactly as a does, past the second
            // crate (the first came at tick 2400; both are drawn from a private generator).
            var c = new World(config, null);
            WorldState.Load(c, WorldState.Save(a));
            Assert.Equal(a.ComputeHash(), c.ComputeHash());
            for (int t = 0; t < 3100; t++)
            {
                InputFrame frame = Bot.Decide(a);
                Step(a, frame);
                Step(c, frame);
            }
            Assert.Equal(a.ComputeHash(), c.ComputeHash());
        }

        /// <summary>The skill tree's names of fire rate, crit chance and max HP reach the hero.</summary>
        [Fact]
        public void StartBonusUnderSkillTreeNamesRaisesHeroStats()
        {
            var bonus = new float[16];
            bonus[(int)Stat.AttackSpeed] = 0.5f;
            bonus[(int)Stat.Crit] = 0.25f;
            bonus[(int)Stat.Hp] = 10f;
            var plain = new World(new SimConfig(), null);
            var w = new World(new SimConfig { StartBonus = bonus }, null);
            Assert.Equal(plain.Hero.FireRate * 1.5f, w.Hero.FireRate, 3);
            Assert.Equal(plain.Hero.CritChance + 0.25f, w.Hero.CritChance, 3);
            Assert.Equal(plain.Hero.MaxHp + 10f, w.Hero.MaxHp, 3);
        }

        /// <summary>The Calligraphe's seal consumes the ink on the enemy it hits for extra damage.</summary>
        [Fact]
        public void SealConsumesInkForExtraDamage()
        {
            float SealDamage(byte ink, out byte left)
            {
                var w = new World(new SimConfig { Kind = HeroKind.Calligraphe, SpawnerEnabled = false, Decor = false, HoldFire = true }, null);
                Vec2 at = w.Player.Pos + Vec2.UnitX * 4f;
                int i = w.SpawnEnemy(3, at);
                w.EnemyInk[i] = ink;
                w.EnemyInkEnd[i] = w.Tick + 300;
                w.Player.SignA = w.Player.SignB = Callig.Stroke;
                float hp = w.EnemyHp[i];
                Step(w, new InputFrame { Pressed = Buttons.SpellR, AimPoint = at });
                left = w.EnemyInk[i];
                return hp - w.EnemyHp[i];
            }
            float plain = SealDamage(0, out _);
            float inked = SealDamage(3, out byte left);
            Assert.True(plain > 0f);
            Assert.True(inked > plain * 1.5f);
            Assert.Equal(0, left);
        }

        /// <summary>The bot walks out of an enemy strike's shadow before it lands.</summary>
        [Fact]
        public void BotStepsOutOfPendingEnemyStrike()
        {
            var w = new World(new SimConfig { SpawnerEnabled = false, Decor = false }, null);
            Vec2 p = w.Player.Pos;
            w.StrikeShape[0] = Shape.Circle(p + Vec2.UnitX, 3f);
            w.StrikeStates[0] = StrikeState.Pending;
            w.StrikeDamage[0] = 10f;
            w.StrikeStart[0] = w.Tick;
            w.StrikeImpact[0] = w.Tick + 30;
            w.StrikeCount = 1;
            Assert.True(Bot.Decide(w).Move.X < -0.5f);
        }
    }
}
