using MySwarm.Core;

namespace MySwarm.Sim
{
    /// <summary>
    /// L'état du héros d'un joueur : positions, PV, cooldowns, durées. A value type, held in
    /// Member.Player and worked on through <c>ref</c>. Fields named …Until, …Ready, …End or …Since
    /// are absolute world ticks; …Ticks and …Left count down.
    /// </summary>
    public struct PlayerState
    {
        // Positions et directions.
        public Vec2 Pos, PrevPos, AimDir, Cursor;
        public Vec2 DashDir, DashFrom, LeapStep;
        public Vec2 DecoyPos, EchoAim, UltAim, ReturnPos, TurretPos;
        public Vec2 CanonDir, CrossFrom, CrossTo, PuppetFrom, PuppetPos;

        // Vie et progression.
        public float Hp, Shield, Xp;
        public int Level, PendingLevelUps, PendingChests, PendingBossChests;
        public bool Dead, Gone, InvulnerableThisTick;
        public int DownSince, ReviveTicks, ReviveShieldUntil, ContactImmunityTicks;
        public int SecondWindReady, SecondWindUntil, PhoenixReady;

        // Tir, dash et sorts.
        public float FireCooldown;
        public int ShotCount, TempoShots;
        public int DashCharges, DashRechargeTicks, DashTicksLeft, DashGraceUntil;
        public int CooldownA, CooldownE, CooldownR, ChargesE;
        public int SpellCasts, EchoSpell, EchoTicksLeft, OverdriveTicks, OverdriveBonusLeft;
        public int SablierCasts, RecycleKills, FluxStacks, FluxEnd, RafaleStacks, RafaleUntil;
        public int CollectorStacks, CollectorEnd, MoissonGems, GleanReady, MissileSalvos, ConductorReady;

        // Buffs et bonus de caisse.
        public int SpeedUntil, SlowUntil, ShieldUntil, RageUntil, GuardUntil;
        public int LitanieStacks, LitanieUntil;

        // Kits des héros.
        public int ComboStep, FenteChain, SpinTicks, LeapTicks;
        public int DecoyUntil, ReturnUntil, TurretUntil, CrossUntil, AuraUntil;
        public float TurretTimer, GustDistance;
        public int SignA, SignB, SignTick, PrevSignTick;
        public int Hymn, PrevHymn, HymnDoubleUntil, Resonance, CanonLeft;
        public float AuraDamage, AuraSpeed, AuraArmor, AuraHaste, AuraRegen;
        public int RecallTicks, SwarmCount, BeamHitReady, HazardHitReady;
    }
}
