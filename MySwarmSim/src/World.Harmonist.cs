/*
 * Runs two hero kits each tick on the current Player. The Harmoniste's hymn total is written as
 * five aura values onto every active teammate within the aura radius. A puppet follows the aim
 * point, cuts along the thread between it and the hero every 15 ticks, and is moved by the recall
 * and swap casts. Those casts set PuppetFrom, RecallTicks and the CrossFrom/CrossTo/CrossUntil
 * line, which UpdatePuppet reads on later ticks.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim {
    public sealed partial class World {
        /// <summary>Hymnes : avec le Chœur technique, l'hymne précédent s'ajoute à l'hymne en cours.</summary>
        private void UpdateHarmoniste() {
            ref var h = ref Player;
            if (h.Dead) return;
            // The canon runs before the hymn check, so it keeps firing one Chord per beat even
            // with no hymn.
            if (h.CanonLeft > 0 && Tick % Harmo.BeatTicks == 0) { h.CanonLeft--; Chord(h.CanonDir, Harmo.CanonShare); }
            if (h.Hymn == Harmo.HymnNone) return;
            // k doubles every hymn value, so a doubled War hymn gives 2 × WarDamage.
            var k = Tick < h.HymnDoubleUntil ? 2f : 1f;
            float damage = 0, armor = 0, regen = 0, speed = 0, haste = 0;
            AddHymn(h.Hymn, k, ref damage, ref armor, ref regen, ref speed, ref haste);
            // The previous hymn counts only when it differs, so one hymn is never added twice.
            if (Has(Card.TechChoeur) && h.PrevHymn != Harmo.HymnNone && h.PrevHymn != h.Hymn) AddHymn(h.PrevHymn, k, ref damage, ref armor, ref regen, ref speed, ref haste);
            var be = AuraRadiusNow;
            for (var i = 0; i < TeamSize; i++) {
                var m = Team[i];
                // Squared distances avoid a square root; members out of range are skipped and keep
                // their earlier aura values.
                if (!m.Active || (m.Player.Pos - h.Pos).LengthSq > be * be) continue;
                ref var t = ref m.Player;
                t.AuraDamage = damage; t.AuraArmor = armor; t.AuraRegen = regen; t.AuraSpeed = speed; t.AuraHaste = haste;
                t.AuraUntil = Tick + 2; // deux ticks : un hymne interrompu s'estompe sans clignotement
            }
        }
        /// <summary>
        /// Accumulates into the running totals; an unknown hymn id adds nothing.
        /// </summary>
        private static void AddHymn(int hymn, float k, ref float damage, ref float armor, ref float regen, ref float speed, ref float haste) {
            switch (hymn) {
                case Harmo.HymnWar: damage += Harmo.WarDamage * k; break;
                case Harmo.HymnGuard: armor += Harmo.GuardArmor * k; regen += Harmo.GuardRegen * k; break;
                case Harmo.HymnWind: speed += Harmo.WindSpeed * k; haste += Harmo.WindHaste * k; break;
            }
        }

        public float ClawReach => Hero.Range * (Has(Card.MarGriffes) ? BossStage2Speed : 1f);
        public float ThreadWidthNow => 0.5f * (UltActive ? 2f : 1f);

        /// <summary>
        /// En cours de rappel, la marionnette revient vers le héros au lieu de se téléporter.
        /// </summary>
        private void UpdatePuppet(Vec2 aim) {
            ref var h = ref Player;
            if (h.Dead) return;
            // A puppet exactly at the origin is treated as unplaced and is put one AimDir ahead of
            // the hero.
            if (h.PuppetPos.X == 0 && h.PuppetPos.Y == 0) h.PuppetPos = h.Pos + h.AimDir;
            Hit hit; float width;
            if (h.RecallTicks > 0) {
                h.RecallTicks--;
                // u reaches 1 when RecallTicks hits zero, so the puppet lands on the hero's
                // current position, not where the recall began.
                var u = 1f - h.RecallTicks / BossArenaRadius; h.PuppetPos = h.PuppetFrom + (h.Pos - h.PuppetFrom) * u;
                // With TechExplosif, the last recall tick sets off a blast centred on the hero.
                if (h.RecallTicks == 0 && Has(Card.TechExplosif)) { hit = Hit.Spell(60f, DamageType.Zone, Element.None, 0, DamageSource.SortA); hit.Knockback = TwinStage2Speed; var blast = Shape.Circle(h.Pos, Sized(3f)); AddPlayerStrike(StrikeKind.PuppetBlast, in blast, 0, in hit, StrikeLingerTicks); }
            } else {
                // The goal is the aim point, pulled back to at most TwinKeepFar from the hero.
                var maneuver = (aim - h.Pos).ClampLength(TwinKeepFar); var goal = h.Pos + maneuver; var motion = goal - h.PuppetPos;
                var step = 10f * (UltActive ? 1.5f : 1f) * Dt;
                // Snapping to the goal within one step stops the puppet overshooting and
                // jittering; the speed is ×1.5 during the ultimate.
                h.PuppetPos = motion.Length <= step ? goal : h.PuppetPos + motion.NormalizedOr(Vec2.UnitX) * step;
                // The leash is applied again because the hero may have moved away, then the result
                // is clamped inside the arena.
                var straying = h.PuppetPos - h.Pos; if (straying.Length > TwinKeepFar) h.PuppetPos = h.Pos + straying.ClampLength(TwinKeepFar); h.PuppetPos = ClampToArena(h.PuppetPos, 0);
            }
            if (Tick % 15 != 0) return;
            hit = Hit.Spell(5f * (Hero.Damage / BeamDamage) * (UltActive ? 4f : 1f), DamageType.Zone, Element.None, 0, DamageSource.Fil); hit.Crit = CritMode.Never;
            width = ThreadWidthNow;
            // No thread is drawn when the puppet sits within 0.5 of the hero; the capsule radius
            // is half the width, 0.25 normally.
            if ((h.PuppetPos - h.Pos).Length > 0.5f) { var t = Shape.Capsule(h.Pos, h.PuppetPos, width * 0.5f); HitIn(in t, in hit, h.Pos); }
            if (Tick < h.CrossUntil) { var t = Shape.Capsule(h.CrossFrom, h.CrossTo, width * 0.5f); HitIn(in t, in hit, h.CrossFrom); }
        }

        /// <summary>Marionnette mobile : la griffe part de sa position, son rayon suit les améliorations actives.</summary>
        private bool PuppetClaw() {
            ref var h = ref Player; var r = ClawReach; Shape s = Shape.Circle(h.PuppetPos, r);
            // Nothing is hit or emitted when no target is in reach.
            if (!AnyIn(in s)) return false;
            var hit = AutoHit(); HitIn(in s, in hit, h.PuppetPos); Emit(SimEventKind.AutoPulse, h.PuppetPos, r, HazardGraceTicks);
            return true;
        }

        private Vec2 CastRecall(float share, bool move) {
            ref var h = ref Player; var origin = h.PuppetPos; var w = h.Pos - origin;
            var damage = 45f * (Has(Card.MarRappel) ? Synergy.KitDamageBonus : 1f) * share;
            if (w.Length > OracleShieldFactor) { var t = Shape.Capsule(origin, h.Pos, 0.8f); var hit = Hit.Spell(damage, DamageType.Zone, Element.None, 0, DamageSource.SortA); HitIn(in t, in hit, origin); }
            // With move false the hit lands but the puppet stays put; with move true a 15-tick
            // recall starts, and the ultimate caps cooldown A at 60.
            if (move) { h.PuppetFrom = origin; h.RecallTicks = 15; if (UltActive) h.CooldownA = Math.Min(h.CooldownA, 60); }
            Emit(SimEventKind.HeroAction, origin, 1.6f, 19, h.Pos); return origin;
        }

        private Vec2 CastSwap(bool echo) {
            ref var h = ref Player; var a = h.Pos; var b = ConstrainHero(h.PuppetPos, false);
            // A running recall is cancelled so it cannot drag the puppet away from the hero's old
            // spot.
            h.Pos = b; h.PrevPos = b; h.PuppetPos = a; h.RecallTicks = 0; h.GuardUntil = Tick + 15;
            var radius = Sized(2.5f); var hit = Hit.Spell(30f * (echo ? 1f + EchoShare : 1f), DamageType.Zone, Element.None, 0, DamageSource.SortE);
            // The same hit strikes both ends, each centred on its own point.
            hit.Knockback = 1.5f; var t = Shape.Circle(a, radius); HitIn(in t, in hit, a); t = Shape.Circle(b, radius); HitIn(in t, in hit, b);
            // TechCroises leaves the old-to-new line damaging in UpdatePuppet until CrossUntil.
            if (Has(Card.TechCroises)) { h.CrossFrom = a; h.CrossTo = b; h.CrossUntil = Tick + Lasting(240); }
            Emit(SimEventKind.HeroAction, a, radius, TwinVolleyGap, b);
            return b;
        }
    }
}
