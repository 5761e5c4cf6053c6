using System;

namespace MySwarm.Sim
{
    /// <summary>
    /// La Calligraphe : elle trace des signes. On ne lance pas un sort, on ÉCRIT.
    /// A et E inscrivent, R scelle deux signes avec un effet propre.
    ///
    /// Le grimoire compte les marques d'Encre posées par le Pinceau (trois au
    /// plus, cinq pendant le Cœur d'encre, cinq secondes chacune).
    /// </summary>
    public static class Callig
    {
        // Pinceau : des gouttes d'encre vers le curseur, une marque par goutte.
        public const float MaxHp = 90f;
        public const float MoveSpeed = 6f;
        public const float Damage = 9f;
        public const float Rate = 2.2f;
        public const float Range = 12f;
        public const float DropSpeed = 18f;
        public const float DropRadius = 0.25f;
        public const float Spread = 10f;

        /// <summary>Cap de l'Encre : trois marques, cinq pendant le Cœur d'encre.</summary>
        public const int InkMax = 3;
        /// <summary>
        /// Five marks at InkBonus 0.25 give +125 % damage, against +75 % at the normal cap of
        /// three.
        /// </summary>
        public const int InkMaxDeep = 5;

        /// <summary>Cinq secondes par marque d'Encre.</summary>
        public const int InkTicks = 300;

        /// <summary>+25 % de dégâts par marque d'Encre : trois marques, +75 %.</summary>
        public const float InkBonus = 0.25f;

        /// <summary>Cadence du Pinceau seule : +10 % par marque d'Encre.</summary>
        public const float InkShotBonus = 0.1f;

        // Trait (A) : ligne de 9 m de long sur 1,2 m de large, 30 dégâts.
        // Traversante, comme celle de la Tireuse.
        public const float TraitLength = 9f;
        public const float TraitWidth = 1.2f;
        public const float TraitDamage = 30f;
        /// <summary>
        /// 180 ticks is 3 s; the Point uses the same recharge.
        /// </summary>
        public const int TraitCooldownTicks = 180;

        // Point (E) : Tache de 2,4 m au curseur (10 m au plus), 30 dégâts.
        public const float PointRange = 10f;
        public const float PointRadius = 2.4f;
        public const float PointDamage = 30f;
        public const int PointCooldownTicks = 180;

        // Les deux signes.
        public const int Stroke = 1;
        /// <summary>
        /// Both signs are nonzero because SealOf reads 0 as a missing sign.
        /// </summary>
        public const int Dot = 2;

        /// <summary>
        /// Le sceau de chaque paire, l'ordre compte :
        /// Trait puis Trait → Lame ; Point puis Point → Averse ;
        /// Trait puis Point → Tourbillon ; Point puis Trait → Rempart.
        /// </summary>
        public const int SealLame = 0;
        public const int SealAverse = 1;
        public const int SealTourbillon = 2;
        public const int SealRempart = 3;

        /// <summary>
        /// Recharge propre au R : le vrai garde-fou est le signe consommé.
        /// </summary>
        public const int SealCooldownTicks = 90;

        /// <summary>Ondes de Lame.</summary>
        public const float BladeLength = 16f;
        public const float BladeWidth = 2.4f;
        public const float BladeDamage = 80f;

        // Averse : six gouttes en pluie au curseur, 35 dégâts chacune.
        public const int RainDrops = 6;
        public const int RainEvery = 12;
        public const float RainSpread = 4f;
        public const float RainRadius = 1.8f;
        public const float RainDamage = 35f;

        // Tourbillon : un anneau de 4 m, 18 dégâts, pendant 2,5 s.
        public const float VortexRadius = 4f;
        public const float VortexDamage = 18f;
        public const int VortexTicks = 150;

        // Rempart : le trait s'élève et le joueur œuvre derrière.
        public const float WallLength = 9f;
        /// <summary>
        /// These equal TraitLength and TraitWidth but are separate constants, so changing the Trait
        /// leaves the Rempart as it is.
        /// </summary>
        public const float WallWidth = 1.2f;
        public const float WallDamage = 10f;
        public const float WallSlow = 0.7f;
        /// <summary>
        /// 240 ticks is 4 s.
        /// </summary>
        public const int WallTicks = 240;

        /// <summary>Délai entre les deux signes pour un sceau Parfait.</summary>
        public const int PerfectGapTicks = 60;

        /// <summary>Sceau Parfait : +60 %.</summary>
        public const float PerfectBonus = 1.6f;

        public const float SealUpgrade = 1.3f;

        /// <summary>
        /// Sceau que donnent deux signes, ou -1 s'il en manque un.
        /// </summary>
        public static int SealOf(int first, int second)
        {
            if (first == 0 || second == 0) return -1;
            // Order matters. Stroke then Dot gives Tourbillon, and Dot then Stroke gives Rempart.
            if (first == Stroke) return second == Stroke ? SealLame : SealTourbillon;

            // Any nonzero first sign other than Stroke is read as Dot, and any second sign other
            // than Dot gives Rempart.
            return second == Dot ? SealAverse : SealRempart;
        }

        /// <summary>
        /// Indexed by the Seal constants, so the names must stay in SealLame to SealRempart order.
        /// </summary>
        public static readonly string[] SealNames =
        {
            "Lame",
            "Averse",
            "Tourbillon",
            "Rempart",
        };
    }
}
