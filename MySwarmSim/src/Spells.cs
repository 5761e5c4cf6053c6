using MySwarm.Sim;

namespace MySwarm.Sim
{
    /// <summary>
    /// Les trois sorts de la Tireuse, recopiés de <c>src/sim/skills.ts</c>.
    /// </summary>
    public static class Spells
    {
        /// <summary>Touches des trois sorts.</summary>
        public const int A = 0;
        /// <summary>
        /// A, E and R serve as switch labels here and in HeroKits, so they must stay the constants
        /// 0, 1 and 2 below Count.
        /// </summary>
        public const int E = 1;
        public const int R = 2;

        public const int Count = 3;

        // ---- Touche A : Tir perforant ---------------------------------------

        /// <summary>16 m de long sur 0,8 de large, traverse tout.</summary>
        public const float LineLength = 16f;
        public const float LineWidth = 0.8f;
        public const float LineDamage = 60f;

        /// <summary>Recharge de la ligne.</summary>
        public const int LineCooldownTicks = 360;

        // ---- Touche E : Grenade ---------------------------------------------

        public const float GrenadeRadius = 3f;
        public const float GrenadeRange = 10f;
        public const float GrenadeDamage = 50f;
        public const int GrenadeFuseTicks = 24;
        public const float GrenadeSlow = 0.4f;
        public const int GrenadeSlowTicks = 120;
        /// <summary>
        /// 540 ticks is 9 s; the line recharge, 360 ticks, is 6 s.
        /// </summary>
        public const int GrenadeCooldownTicks = 540;

        // ---- Touche R : Surrégime -------------------------------------------

        public const int OverdriveTicks = 300;
        public const float OverdriveFireRate = 2f;
        public const int OverdrivePierce = 2;
        /// <summary>
        /// A multiplier, shown as +20 % through P(OverdriveSpeed - 1).
        /// </summary>
        public const float OverdriveSpeed = 1.2f;
        public const int OverdriveCooldownTicks = 3000;

        /// <summary>Recharge de base, par touche.</summary>
        public static int BaseCooldownTicks(int spell) => spell switch
        {
            E => GrenadeCooldownTicks,
            A => LineCooldownTicks,
            _ => OverdriveCooldownTicks,
        };
    }
}
