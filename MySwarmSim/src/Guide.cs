/*
 * Builds, once at type initialization, a read-only guide sheet per hero: traits, a tip, a base
 * reach, and four ability entries in AUTO, A, E, R order. Each ability has a text and label/value
 * facts, already formatted as strings while the table is built. The values come from HeroStats,
 * Spells, Callig and Harmo or from literal numbers, passed through helpers that turn ticks into
 * seconds, fractions into percents and distances into meters. Of clamps an out-of-range kind to
 * the last sheet. Cooldown returns an empty string for slot 0 and shifts the other slots down by
 * one before asking HeroKits. HeroGrowth separately formats per-level stat gains.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim;

/// <summary>
/// Une fiche factuelle sur une capacité : une étiquette et sa valeur déjà mise en forme.
/// </summary>
public readonly struct HeroFact
{
    /// <summary>
    /// Both strings are final display text; nothing here formats them further.
    /// </summary>
    public readonly string Label, Value;

    public HeroFact(string label, string value)
    {
        Label = label;
        Value = value;
    }
}

/// <summary>
/// Une capacité : un mode d'emploi et ses chiffres.
/// </summary>
public sealed class AbilityGuide
{
    public string Text;
    /// <summary>
    /// Every ability built below has at most MaxFacts entries, from two to four.
    /// </summary>
    public HeroFact[] Facts;
}

/// <summary>
/// Le kit d'un héros lu d'un coup : traits, conseil, portée et capacités.
/// </summary>
public sealed class HeroGuide
{
    public string[] Traits;
    public string Tip;
    /// <summary>La portée de base du héros.</summary>
    public float Reach;
    /// <summary>
    /// Four entries indexed like Keys and KindNames: 0 is the auto attack, and 1 to 3 are the A, E
    /// and R abilities.
    /// </summary>
    public AbilityGuide[] Abilities;

    /// <summary>Passé celui-là, la carte et la fiche ne tiendraient plus dans l'écran.</summary>
    public const int MaxFacts = 4;

    /// <summary>
    /// Index 0 is empty, so a difficulty of 1 to 3 picks its label directly.
    /// </summary>
    public static readonly string[] DifficultyNames = { "", "FACILE", "MOYEN", "DIFFICILE" };

    /// <summary>
    /// Slots 1 and 2 share one label; only slot 3 is the ultimate.
    /// </summary>
    public static readonly string[] KindNames = { "ATTAQUE AUTO", "SORT", "SORT", "ULTIME" };

    public static readonly string[] Keys = { "AUTO", "A", "E", "R" };
    /// <summary>Une fiche par héros.</summary>
    public static readonly HeroGuide[] All;

    private static string N(float v) => StatText.Number(v);
    /// <summary>
    /// Converts simulation ticks at 60 per second: 360 ticks give 6, followed by " s", and 40 ticks
    /// give about 0.67.
    /// </summary>
    private static string S(int ticks) => StatText.Number(ticks / 60f) + " s";
    /// <summary>
    /// Takes a fraction: 0.035 becomes 3.5 before formatting, followed by " %".
    /// </summary>
    private static string P(float share) => StatText.Number(share * 100f, 1) + " %";
    private static string M(float meters) => StatText.Number(meters) + " m";

    private static HeroFact F(string label, string value) => new HeroFact(label, value);

    /// <summary>
    /// params lets each ability list its facts inline. The array it builds is stored in Facts as
    /// given.
    /// </summary>
    private static AbilityGuide A(string text, params HeroFact[] facts)
        => new AbilityGuide { Text = text, Facts = facts };

    /// <summary>La liste d'un héros, clamp inclus.</summary>
    public static HeroGuide Of(HeroKind kind) => All[Math.Min((int)kind, All.Length - 1)];

    /// <summary>Le temps de recharge de la capacité d'index donné, vide pour l'attaque auto (0).</summary>
    public static string Cooldown(HeroKind kind, int slot) => slot > 0 ? S(HeroKits.Cooldown(kind, slot - 1)) : "";

    /// <summary>
    /// Each sheet is stored at its HeroKind value, so those values must be below HeroKits.Count.
    /// </summary>
    static HeroGuide()
    {
#pragma warning disable CS0618
        var stats = new HeroStats();
#pragma warning restore
        // Sized by HeroKits.Count; a slot not assigned below stays null.
        var all = new HeroGuide[HeroKits.Count];

        // Huntsman's figures come from HeroStats and Spells, so the sheet follows those values.
        // The overdrive speed, 0.2 shown as 20 %, is a literal.
        all[(int)HeroKind.Huntsman] = new HeroGuide
        {
            Traits = new[] { "Tir continu", "Ralentit la horde" },
            Tip = "Recule en tirant : la Grenade freine ceux qui te collent.",
            Reach = stats.Range,
            Abilities = new[]
            {
                A("Tire toute seule vers le curseur, sans jamais s'arrêter.",
                  F("DÉGÂTS", N(stats.Damage)), F("CADENCE", N(stats.FireRate) + " /s"),
                  F("PORTÉE", M(stats.Range))),
                A("Un carreau géant part vers le curseur et traverse tout sur sa ligne.",
                  F("DÉGÂTS", N(Spells.LineDamage)), F("LONGUEUR", M(Spells.LineLength))),
                A("Lancée au curseur, elle explose et ralentit les ennemis touchés.",
                  F("DÉGÂTS", N(Spells.GrenadeDamage)), F("ZONE", M(Spells.GrenadeRadius)), F("RALENTI", P(Spells.GrenadeSlow))),
                A("Elle tire bien plus vite, ses carreaux percent et elle court plus vite.",
                  F("DURÉE", S(Spells.OverdriveTicks)), F("CADENCE", "x" + N(Spells.OverdriveFireRate)), F("PERCE", Spells.OverdrivePierce.ToString()),
                  F("VITESSE", "+" + P(0.2f))),
            },
        };

        // Knight, Mage, Invoker, Dancer and Weaver use literal numbers here, not shared constants.
        // Their sheets follow no gameplay value and must be edited by hand.
        all[(int)HeroKind.Knight] = new HeroGuide
        {
            Traits = new[] { "Encaisse", "Se soigne en frappant" },
            Tip = "Fonce dans le tas : plus il touche d'ennemis, plus il se soigne.",
            Reach = 3.2f,
            Abilities = new[]
            {
                A("Frappe en arc devant lui. Le 3e coup tourne autour de lui et frappe plus fort.",
                  F("DÉGÂTS", N(14)), F("CADENCE", N(1.8f) + " /s"), F("3E COUP", "x" + N(1.8f)),
                  F("VOL DE VIE", P(0.035f))),
                A("Bondit vers le curseur et tranche tout sur son passage. Invincible pendant le bond.",
                  F("DÉGÂTS", N(40)), F("BOND", M(7))),
                A("Tourne sur lui-même et frappe sans arrêt tout autour de lui.",
                  F("DÉGÂTS", N(13) + " x6"), F("ZONE", M(3.8f)), F("DURÉE", S(72))),
                A("Il frappe plus vite et chaque coup lance une lame volante qui part loin.",
                  F("DURÉE", S(360)), F("CADENCE", "x" + N(1.25f)), F("LAME", M(11))),
            },
        };

        // The meteor delay of 40 ticks is shown as about 0.67 seconds.
        all[(int)HeroKind.Mage] = new HeroGuide
        {
            Traits = new[] { "Grosses zones", "Fragile" },
            Tip = "Garde le Pas astral pour fuir quand la horde t'encercle.",
            Reach = 13f,
            Abilities = new[]
            {
                A("Lance des étoiles qui suivent un peu leur cible et explosent au contact.",
                  F("DÉGÂTS", N(12)), F("CADENCE", N(1.6f) + " /s"), F("ZONE", M(1.6f)),
                  F("PORTÉE", M(13))),
                A("Un météore tombe au curseur après un court délai et repousse les ennemis.",
                  F("DÉGÂTS", N(85)), F("ZONE", M(3.2f)), F("DÉLAI", S(40))),
                A("Se téléporte vers le curseur et laisse une gerbe d'étoiles qui ralentit.",
                  F("DISTANCE", M(8)), F("DÉGÂTS", N(30)), F("CHARGES", 2.ToString())),
                A("Des étoiles pleuvent sans arrêt sur les ennemis autour du curseur.",
                  F("DURÉE", S(360)), F("ÉTOILES", N(4) + " /s"), F("DÉGÂTS", N(30))),
            },
        };

        // "+" + 4 relies on string concatenation and gives "+4" without going through N.
        all[(int)HeroKind.Invoker] = new HeroGuide
        {
            Traits = new[] { "Renards autonomes", "Soigne l'équipe" },
            Tip = "Place-toi bien : les renards chassent seuls autour de toi.",
            Reach = 9f,
            Abilities = new[]
            {
                A("Ses renards de papier chassent seuls autour d'elle, du côté du curseur.",
                  F("RENARDS", 3.ToString()), F("DÉGÂTS", N(8)), F("MORSURES", N(1) + " /s"),
                  F("RAYON", M(9))),
                A("Tous les renards foncent à travers le curseur et mordent tout sur leur route.",
                  F("DÉGÂTS", N(30) + " chacun"), F("PORTÉE", M(9))),
                A("Un cercle qui soigne l'équipe, ralentit les ennemis et les blesse.",
                  F("SOIN", N(5) + " PV/s"), F("DÉGÂTS", N(14) + " /s"), F("ZONE", M(3.2f)),
                  F("DURÉE", S(360))),
                A("Des renards en plus rejoignent la chasse et mordent plus fort.",
                  F("DURÉE", S(600)), F("RENARDS", "+" + 4), F("MORSURES", "x" + N(1.3f))),
            },
        };

        all[(int)HeroKind.Dancer] = new HeroGuide
        {
            Traits = new[] { "Toujours en mouvement", "Aspire la horde" },
            Tip = "Ne t'arrête jamais : la glissade te rend intouchable le temps de passer.",
            Reach = 8f,
            Abilities = new[]
            {
                A("Lance un éventail qui revient vers lui : il coupe à l'aller et au retour.",
                  F("DÉGÂTS", N(11) + " x2"), F("CADENCE", N(1.5f) + " /s"), F("PORTÉE", M(8))),
                A("Glisse vers le curseur et tranche au passage. Invincible pendant la glissade.",
                  F("DÉGÂTS", N(35)), F("DISTANCE", M(7))),
                A("Une tornade au curseur aspire les ennemis vers son cœur et les blesse.",
                  F("DÉGÂTS", N(28) + " /s"), F("ZONE", M(4)), F("DURÉE", S(150))),
                A("Il court plus vite, lance deux éventails et lâche une onde tous les deux pas.",
                  F("DURÉE", S(360)), F("VITESSE", "x" + N(1.35f)), F("ONDE", M(2.4f))),
            },
        };

        // The Scribe sheet reads Callig. InkMax is concatenated as is, not passed through N.
        all[(int)HeroKind.Scribe] = new HeroGuide
        {
            Traits = new[] { "Combos de signes", "Quatre sceaux" },
            Tip = "A puis E en moins d'1 s, puis R : le sceau est parfait.",
            Reach = Callig.Range,
            Abilities = new[]
            {
                A("Gouttes d'encre vers le curseur. Chaque goutte pose une marque d'Encre qui renforce le Sceau.",
                  F("DÉGÂTS", N(Callig.Damage)), F("CADENCE", N(Callig.Rate) + " /s"), F("ENCRE", Callig.InkMax + " max")),
                A("Trace une ligne d'encre qui blesse tout ce qu'elle touche. Inscrit un trait.",
                  F("DÉGÂTS", N(Callig.TraitDamage)), F("LONGUEUR", M(Callig.TraitLength))),
                A("Pose une tache au curseur qui blesse et ralentit. Inscrit un point.",
                  F("DÉGÂTS", N(Callig.PointDamage)), F("ZONE", M(Callig.PointRadius))),
                A("Scelle les deux derniers signes. Trait trait : Lame. Point point : Averse. Trait point : Tourbillon. Point trait : Rempart.",
                  F("ENCRE", "+" + P(Callig.InkBonus) + " chacune"), F("PARFAIT", "x" + N(Callig.PerfectBonus))),
            },
        };

        // The Herald sheet reads Harmo. CrescendoHeal is a fraction of health points, so it goes
        // through P.
        all[(int)HeroKind.Herald] = new HeroGuide
        {
            Traits = new[] { "Jeu en rythme", "Soigne et relève" },
            Tip = "Lance tes sorts sur le temps : ils sont parfaits et montent la Résonance.",
            Reach = Harmo.Range,
            Abilities = new[]
            {
                A("Tire des notes qui rebondissent une fois vers un autre ennemi.",
                  F("DÉGÂTS", N(Harmo.Damage)), F("CADENCE", N(Harmo.Rate) + " /s"), F("PORTÉE", M(Harmo.Range))),
                A("Une onde en cône repousse les ennemis et soigne les alliés touchés.",
                  F("DÉGÂTS", N(Harmo.ChordDamage)), F("SOIN", N(Harmo.ChordHeal) + " PV"), F("PORTÉE", M(Harmo.ChordRange)),
                  F("PARFAIT", "x" + N(Harmo.PerfectBonus))),
                A("Change l'aura de l'équipe : Guerre (dégâts), Garde (armure, soin) ou Vent (vitesse).",
                  F("AURA", M(Harmo.AuraRadius)), F("GUERRE", "+" + P(Harmo.WarDamage)), F("GARDE", "+" + N(Harmo.GuardArmor) + " armure"),
                  F("VENT", "+" + P(Harmo.WindSpeed))),
                A("Grande onde qui frappe, soigne et relève les alliés à terre. La Résonance la renforce.",
                  F("DÉGÂTS", N(Harmo.CrescendoDamage)), F("PAR RÉSONANCE", "+" + N(Harmo.CrescendoPerRes)),
                  F("SOIN", P(Harmo.CrescendoHeal) + " des PV"), F("ZONE", M(Harmo.CrescendoRadius))),
            },
        };

        // The Rappel figure of 60 ticks reads as 1 second.
        all[(int)HeroKind.Weaver] = new HeroGuide
        {
            Traits = new[] { "Fil tranchant", "Échange de place" },
            Tip = "Fais passer le fil à travers la horde : il coupe sans arrêt.",
            Reach = 11f,
            Abilities = new[]
            {
                A("Son pantin suit le curseur et griffe autour de lui. Le fil entre eux coupe tout ce qu'il traverse.",
                  F("DÉGÂTS", N(13)), F("CADENCE", N(1.6f) + " /s"), F("FIL", N(20) + " /s"),
                  F("LAISSE", M(11))),
                A("Le pantin revient vers lui et tranche tout sur le chemin.",
                  F("DÉGÂTS", N(45)), F("LARGEUR", M(1.6f))),
                A("Il échange sa place avec le pantin : les deux points explosent. Invincible un instant.",
                  F("DÉGÂTS", N(30)), F("ZONE", M(2.5f))),
                A("Le fil devient énorme et tranchant, le pantin accélère et le Rappel revient vite.",
                  F("DURÉE", S(360)), F("FIL", "x" + N(4)), F("LARGEUR", "x" + N(2)),
                  F("RAPPEL", S(60))),
            },
        };

        // All is assigned only after every sheet has been built.
        All = all;
    }
}

/// <summary>
/// Un palier de croissance, en mots : la statistique, le gain par niveau et son nom.</summary>
public struct HeroGrowth
{
    public Stat Stat;
    /// <summary>
    /// Gain per level: a fraction when Share is true, a raw amount otherwise.
    /// </summary>
    public float Value;
    public string Name;
    /// <summary>Une part du total (+7 %) et pas une quantité (+14).</summary>
    public bool Share;

    public HeroGrowth(Stat stat, float value, string name, bool share)
    {
        Stat = stat;
        Value = value;
        Name = name;
        Share = share;
    }

    /// <summary>
    /// Scales the per-level gain by levels and prefixes "+". A share of 0.07 over 3 levels totals
    /// 0.21, shown as 21 with a % sign; an amount of 14 over 2 levels shows 28.
    /// </summary>
    public string Text(int levels)
    {
        var total = Value * levels;
        return "+" + (Share ? StatText.Number(total * 100, 1) + " %" : StatText.Number(total)) + " " + Name;
    }
}
