using System;

namespace MySwarm.Sim
{
    /// <summary>
    /// L'Harmoniste joue des partitions au temps.
    ///
    /// Le Rythme impose un battement toutes les 45 ticks (trois quarts de
    /// seconde). Un sort lancé dans le Parfait sur ce battement est parfait :
    /// effet amplifié, et la Résonance augmente.
    ///
    /// La Résonance alimente le Crescendo.
    /// </summary>
    public static class Harmo
    {
        // Réglage de base de l'arme, un cran en dessous du héros central.
        public const float MaxHp = 95f;
        public const float MoveSpeed = 6.2f;
        public const float Damage = 10f;
        public const float Rate = 2f;
        public const float Range = 12f;
        public const float NoteSpeed = 20f;
        public const float NoteRadius = 0.25f;
        public const float Spread = 12f;

        /// <summary>Rebonds des notes : un seul saut.</summary>
        public const int NoteBounces = 1;

        /// <summary>Trois quarts de seconde.</summary>
        public const int BeatTicks = 45;

        /// <summary>Tolérance de chaque côté du temps.</summary>
        public const int PerfectTicks = 6;

        /// <summary>Résonance maximale.</summary>
        public const int MaxResonance = 5;

        /// <summary>Résonance gagnée par sort joué.</summary>
        public const float ResonanceSpell = 0.06f;

        /// <summary>Montant d'un sort parfait : +50 % dégâts et effets à ce sort.</summary>
        public const float PerfectBonus = 1.5f;

        // Accord (A) : cône de 7 m vers le curseur, 35 dégâts, repousse, soigne
        // 8 PV à l'Harmoniste et à chaque allié touché.
        public const float ChordRange = 7f;
        /// <summary>
        /// A half-angle in the same radians Deg takes: 35° each side, a 70° cone.
        /// </summary>
        public const float ChordHalfAngle = 0.61086524f;
        public const float ChordDamage = 35f;
        public const float ChordPush = 1.5f;
        public const float ChordHeal = 8f;
        public const int ChordCooldownTicks = 240;

        /// <summary>Part accordée à l'allié visé.</summary>
        public const float CanonShare = 0.5f;

        // Hymne : une couleur à la fois.
        public const int HymnNone = 0;
        /// <summary>
        /// These values index HymnNames, whose empty first entry belongs to HymnNone.
        /// </summary>
        public const int HymnWar = 1;
        public const int HymnGuard = 2;
        public const int HymnWind = 3;

        /// <summary>Aura de 9 m, héros compris.</summary>
        public const float AuraRadius = 9f;

        /// <summary>Guerre : +20 % dégâts.</summary>
        public const float WarDamage = 0.2f;

        /// <summary>Garde : +25 d'armure, 2 PV par seconde.</summary>
        public const float GuardArmor = 25f;
        public const float GuardRegen = 2f;

        /// <summary>Vent : +15 % vitesse, +20 d'Hâte.</summary>
        public const float WindSpeed = 0.15f;
        public const float WindHaste = 20f;

        /// <summary>Hymne parfait : 4 s.</summary>
        public const int DoubleTicks = 240;

        /// <summary>Recharges de l'Hymne et du Crescendo.</summary>
        public const int HymnCooldownTicks = 300;
        /// <summary>
        /// 2700 ticks is 45 s, and HymnCooldownTicks is 300 ticks, 5 s; HeroKits.Cooldown uses both
        /// for the Harmoniste.
        /// </summary>
        public const int UltCooldownTicks = 2700;

        // Crescendo (R) : onde de 7 m, 60 + 25 par Résonance, repousse,
        // soigne 15 % plus 5 % par Résonance, relève, dépense toute la Résonance.
        public const float CrescendoRadius = 7f;
        /// <summary>
        /// At MaxResonance 5 the Crescendo deals 60 + 25 × 5 = 185 and heals 15 % + 5 × 5 % = 40 %.
        /// </summary>
        public const float CrescendoDamage = 60f;
        public const float CrescendoPerRes = 25f;
        public const float CrescendoHeal = 0.15f;
        public const float CrescendoHealPerRes = 0.05f;

        /// <summary>Fortissimo, par Résonance.</summary>
        public const float FortissimoPerRes = 15f;

        public static readonly string[] HymnNames = { "", "Guerre", "Garde", "Vent" };
    }
}
