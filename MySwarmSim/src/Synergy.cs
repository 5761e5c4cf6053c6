using MySwarm.Core;

namespace MySwarm.Sim;

/// <summary>
/// The synergy catalogue — the fixed, designed numbers behind reactive stats, aspect keystones and
/// evolution effects. They are data the way weapons and combos are: balance by tuning here.
/// </summary>
/// <remarks>
/// Every number below is a deliberate SITE BALANCE decision. If you adjust one, check the rest of the
/// family still reads the same relative strength — these are meant to be tuned as a set. The shape of
/// each synergy (what it targets, what seeds it, what links two of them) lives in
/// <see cref="Catalog"/>; only the magnitudes live here.
/// </remarks>
public static class Synergy
{
    // ---------------------------------------------------------------- Aspects

    /// <summary>Eclat — how much wider the Eclat kit's hit radii become.</summary>
    public const float KitReachBonus = 1.20f;

    /// <summary>Eclat — the extra damage the Eclat kit deals.</summary>
    public const float KitDamageBonus = 1.40f;

    /// <summary>Eclat — the extra footprint on burst-type effects (the Rail line, the Nova shockwave).</summary>
    public const float KitAreaBonus = 1.30f;

    /// <summary>Meute — the extra foxes the Meute aspect recruits in a bigger rescue.</summary>
    public const int PackExtraFoxes = 2;

    /// <summary>Canon — the fire-delay multiplier (lower is faster) for a weapon in the wide pattern.</summary>
    public const float HeavyFireRate = 0.7f;
    /// <summary>Canon — the damage multiplier for the wide pattern.</summary>
    public const float HeavyDamage = 1.8f;
    /// <summary>Canon — the extra knockback a player shot gains, on top of the wide ±15% already applied.</summary>
    public const float HeavyKnockback = 0.5f;

    /// <summary>Ricochet — bounces past the first hit.</summary>
    public const int RicochetBounces = 2;
    /// <summary>Ricochet — the sweep radius around the next target.</summary>
    public const float RicochetRange = 7f;

    /// <summary>Withering — every Nth weapon hit also withers.</summary>
    public const int CryoEvery = 3;
    /// <summary>Withering — the stacks that counter carries.</summary>
    public const int CryoStacks = 2;

    /// <summary>Tempo — fire shortens after every Nth consecutive shot on the same target.</summary>
    public const int TempoShots = 3;

    // ---------------------------------------------------------- Keystone synergies

    /// <summary>Conducteur — share of the Foudre burst the chain bounce splits forward.</summary>
    public const float ConductorShare = 0.5f;
    /// <summary>Conducteur — ticks before the bounced jolt lands (lets the burst read as a chain).</summary>
    public const int ConductorDelayTicks = 24;

    /// <summary>Orbe Pietine — a swarming fox's share of the Foudre burst.</summary>
    public const float SwarmShare = 0.25f;

    // ---------------------------------------------------------------- Evolutions

    /// <summary>Supercanon (Lames) — the Rail's extra damage.</summary>
    public const float LineDamageBonus = 1.40f;
    /// <summary>Supercanon (Lames) — the Rail's extra width.</summary>
    public const float LineWidthBonus = 1.5f;

    /// <summary>Rayonnage (Lames) — how long the leveled start beam lasts, instead of a second.</summary>
    public const int RailTicks = 180;
    /// <summary>Rayonnage (Lames) — the Rail's damage share on a Chasseur.</summary>
    public const float RailShare = 0.1f;

    /// <summary>Coup decisif (Lames) — the refund a Chasseur's kill earns.</summary>
    public const int ExecutionRefundTicks = 18;

    /// <summary>Synthetiseur des eclats (Grenades) — the wider trigger radius.</summary>
    public const float GrenadeRadiusBonus = 1.25f;
    /// <summary>Synthetiseur des eclats (Grenades) — shots per cast.</summary>
    public const int GrenadeCharges = 2;

    /// <summary>Cluster (Grenades) — fragments the pulse splits into.</summary>
    public const int FragmentCount = 3;
    /// <summary>Cluster (Grenades) — ticks before the fragments land, after the pulse.</summary>
    public const int FragmentDelayTicks = 24;
    /// <summary>Cluster (Grenades) — each fragment's share of the pulse damage.</summary>
    public const float FragmentShare = 0.5f;
    /// <summary>Cluster (Grenades) — fragment hit radius.</summary>
    public const float FragmentRadius = 0.6f;
    /// <summary>Cluster (Grenades) — how far fragments spread, in world units.</summary>
    public const float FragmentDistance = 0.9f;

    /// <summary>Tourelle surchauffee (Drone) — the extra lifetime Rage buys.</summary>
    public const int OverdriveExtraTicks = 120;

    /// <summary>Matriarche (Drone) — how many more ticks a turret kill earns (clamped).</summary>
    public const int KillExtendTicks = 6;
    /// <summary>Matriarche (Drone) — the ceiling the extension is clamped to.</summary>
    public const int KillExtendMaxTicks = 240;

    /// <summary>Vortex (Chakram) — extra projectiles the vortex sheds each shot.</summary>
    public const int FanProjectiles = 2;

    /// <summary>Deferlante (Derive) — seconds shaved off dash recharge per wave.</summary>
    public const int DashRechargeCut = 120;

    /// <summary>Onde (Charge bouclier) — the shockwave's radius.</summary>
    public const float ShockwaveRadius = 3f;
    /// <summary>Onde (Charge bouclier) — the shockwave's damage.</summary>
    public const float ShockwaveDamage = 40f;
    /// <summary>Onde (Charge bouclier) — the radial push.</summary>
    public const float ShockwavePush = 1.2f;

    /// <summary>Leurre (Drone de combat) — how long the turret survives the decoy window.</summary>
    public const int DecoyTicks = 120;
    /// <summary>Leurre (Drone de combat) — how far the decoy's threat reaches, in world units.</summary>
    public const float DecoyRange = 14f;
    /// <summary>Leurre (Drone de combat) — the enemy hit radius the decoy stands off at.</summary>
    public const float DecoyRadius = 0.35f;

    /// <summary>Echo (Canon d'appui) — every Nth shot the aspect keystone carries echoes.</summary>
    public const int EchoEvery = 4;
    /// <summary>Echo (Canon d'appui) — ticks before a support shot's echo re-hits.</summary>
    public const int EchoDelayTicks = 18;
    /// <summary>Echo (Canon d'appui) — the echo's share of the support shot's damage.</summary>
    public const float EchoShare = 0.6f;

    /// <summary>Bouclier reactif (Embuscade) — the guard both directions round down to.</summary>
    public const float FluxFireRate = 0.12f;
    /// <summary>Bouclier reactif (Embuscade) — stacks; every Nth rewards one flanked shot.</summary>
    public const int FluxMaxStacks = 3;
    /// <summary>Bouclier reactif (Embuscade) — how long a flanked stack lasts.</summary>
    public const int FluxTicks = 240;

    /// <summary>Forge de balle (Gros) — kills before the refund is paid.</summary>
    public const int RecycleKills = 25;
    /// <summary>Forge de balle (Gros) — the refund's size.</summary>
    public const int RecycleRefundTicks = 60;
    /// <summary>Forge de balle (Gros) — the running refund's per-kill percentage.</summary>
    public const float ArsenalShare = 0.06f;

    /// <summary>Surchauffe (Gros) — the per-hit fire multiplier (higher is faster).</summary>
    public const float OvercadenceRate = 1.30f;

    /// <summary>Detonation en chaine (Grenades) — the cascade's radius.</summary>
    public const float ChainBlastRadius = 2.5f;
    /// <summary>Detonation en chaine (Grenades) — the cascade's damage as a share of the pulse.</summary>
    public const float ChainBlastShare = 0.3f;
    /// <summary>Detonation en chaine (Grenades) — the cascade's delay, so the blasts read as a chain.</summary>
    public const int ChainBlastDelayTicks = 9;

    /// <summary>Eclats devastateurs (Arc) — the crit chance a chipped enemy adds.</summary>
    public const float ShatterCritBonus = 1.0f;

    /// <summary>Sang de colosse (Trainee) — damage per step of the fox's own hearts.</summary>
    public const float ColossusPerStep = 0.01f;
    /// <summary>Sang de colosse (Trainee) — hearts per step.</summary>
    public const float ColossusStep = 10.0f;
    /// <summary>Sang de colosse (Trainee) — the hearts the bonus starts past.</summary>
    public const float ColossusFrom = 100.0f;

    /// <summary>Second souffle (Invocation) — the hearts share under which it can fire.</summary>
    public const float SecondWindThreshold = 0.30f;
    /// <summary>Second souffle (Invocation) — the dash-speed multiplier it grants.</summary>
    public const float SecondWindSpeed = 1.4f;
    /// <summary>Second souffle (Invocation) — how long the dash surge lasts.</summary>
    public const int SecondWindTicks = 180;
    /// <summary>Second souffle (Invocation) — its cooldown, once only.</summary>
    public const int SecondWindCooldownTicks = 1800;
    /// <summary>Second souffle (Embuscade) — the hearts the ghost wakes on.</summary>
    public const float ReviveHpShare = 0.5f;
    /// <summary>Second souffle (Embuscade) — the blink after a revive.</summary>
    public const int ReviveShieldTicks = 120;

    /// <summary>Pari verrier (Embuscade) — the hearts cap.</summary>
    public const float GlassMaxHp = 0.7f;
    /// <summary>Pari verrier (Embuscade) — the damage bonus.</summary>
    public const float GlassDamage = 1.35f;

    /// <summary>Collecteur (Invocation) — pull bonus per stacked gem.</summary>
    public const float CollectorPerGem = 0.01f;
    /// <summary>Collecteur (Invocation) — the cap on stacked gems.</summary>
    public const int CollectorMaxStacks = 30;
    /// <summary>Collecteur (Invocation) — how long the stack holds.</summary>
    public const int CollectorTicks = 300;
}
