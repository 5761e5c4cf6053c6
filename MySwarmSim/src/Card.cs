/*
 * Resolves, once at type initialization, the list positions of named cards in the shared card
 * table, and builds lookup tables over that table. These tables hold the weapon card of each hero,
 * the evolution cards attached to each weapon, and the two ingredients of every card's recipe. The
 * field initializers run before the static constructor body, and both read only the Cards and
 * Weapons tables, so every index here stays fixed once the type is initialized. StatOf and
 * EvolutionBy answer recipe questions by reading RecipeB and Evolutions, without searching the
 * card list again.
 */
using MySwarm.Core;

namespace MySwarm.Sim;

/// <summary>
/// Les index des cartes connues, résolus une fois par leur clé, plus l'arme et les
/// évolutions de chaque héros et les deux ingrédients de chaque recette.
/// </summary>
public static class Card
{
    /// <summary>
    /// Each field holds whatever Cards.IndexOf returns for its key, evaluated in textual order
    /// during type initialization. Field names and keys often differ (BallesLourdes reads
    /// "tir_lourd", Tempete reads "evo_arc"), so a card must be located by its key string, not by
    /// the field name.
    /// </summary>
    public static readonly int Amplitude = Cards.IndexOf("amplitude");
    public static readonly int ADegats = Cards.IndexOf("a_degats");
    public static readonly int ALargeur = Cards.IndexOf("a_largeur");
    public static readonly int ERayon = Cards.IndexOf("e_rayon");
    public static readonly int ECharges = Cards.IndexOf("e_charges");
    public static readonly int RDuree = Cards.IndexOf("r_duree");
    public static readonly int RProlongation = Cards.IndexOf("r_prolongation");
    public static readonly int DashRecharge = Cards.IndexOf("dash_recharge");
    public static readonly int DashCharge = Cards.IndexOf("dash_charge");
    public static readonly int Ricochet = Cards.IndexOf("tir_ricochet");
    public static readonly int BallesLourdes = Cards.IndexOf("tir_lourd");
    public static readonly int Rail = Cards.IndexOf("a_rail");
    public static readonly int Execution = Cards.IndexOf("a_execution");
    public static readonly int Cryo = Cards.IndexOf("e_cryo");
    public static readonly int Fragmentation = Cards.IndexOf("e_fragmentation");
    public static readonly int Eventail = Cards.IndexOf("r_eventail");
    public static readonly int SabAllonge = Cards.IndexOf("sab_allonge");
    public static readonly int SabFenteDegats = Cards.IndexOf("sab_fente");
    public static readonly int SabTourbillonDuree = Cards.IndexOf("sab_tourbillon");
    public static readonly int SabLameDuree = Cards.IndexOf("sab_ciel");
    public static readonly int SabSaignee = Cards.IndexOf("sab_saignee");
    public static readonly int SabFenteFeu = Cards.IndexOf("sab_fente_feu");
    public static readonly int SabTourbillonGivre = Cards.IndexOf("sab_tourbillon_givre");
    public static readonly int SabLameFoudre = Cards.IndexOf("sab_orage");
    public static readonly int AstroMeteoreRayon = Cards.IndexOf("astro_impact");
    public static readonly int AstroCharges = Cards.IndexOf("astro_pas");
    public static readonly int AstroPluieDuree = Cards.IndexOf("astro_averse");
    public static readonly int AstroEtoileGivre = Cards.IndexOf("astro_givre");
    public static readonly int AstroComete = Cards.IndexOf("astro_comete");
    public static readonly int AstroSillage = Cards.IndexOf("astro_sillage");
    public static readonly int AstroOrage = Cards.IndexOf("astro_orage");
    public static readonly int InvocRueeDegats = Cards.IndexOf("invoc_crocs");
    public static readonly int InvocSanctRayon = Cards.IndexOf("invoc_cercle");
    public static readonly int InvocMeuteTaille = Cards.IndexOf("invoc_meute");
    public static readonly int InvocBraise = Cards.IndexOf("invoc_braise");
    public static readonly int InvocRueeGivre = Cards.IndexOf("invoc_ruee_givre");
    public static readonly int InvocSanctMobile = Cards.IndexOf("invoc_mobile");
    public static readonly int InvocMeuteFoudre = Cards.IndexOf("invoc_orage");
    public static readonly int DanseGlisseDegats = Cards.IndexOf("danse_lame");
    public static readonly int DanseOuragan = Cards.IndexOf("danse_ouragan");
    public static readonly int DanseBalDuree = Cards.IndexOf("danse_bal");
    public static readonly int DanseVentGlace = Cards.IndexOf("danse_givre");
    public static readonly int DanseDoublePas = Cards.IndexOf("danse_double_pas");
    public static readonly int DanseTornadeFeu = Cards.IndexOf("danse_tornade_feu");
    public static readonly int DanseOrage = Cards.IndexOf("danse_orage");
    public static readonly int Catalyseur = Cards.IndexOf("r_catalyseur");
    public static readonly int OndeDeChoc = Cards.IndexOf("dash_onde");
    public static readonly int Leurre = Cards.IndexOf("dash_leurre");
    public static readonly int Conducteur = Cards.IndexOf("conducteur");
    public static readonly int CryoMunitions = Cards.IndexOf("cryo_munitions");
    public static readonly int BallesTracantes = Cards.IndexOf("balles_tracantes");
    public static readonly int Tempo = Cards.IndexOf("tempo");
    public static readonly int Echo = Cards.IndexOf("echo");
    public static readonly int Flux = Cards.IndexOf("flux");
    public static readonly int Recyclage = Cards.IndexOf("recyclage");
    public static readonly int ArsenalLie = Cards.IndexOf("arsenal_lie");
    public static readonly int ProtocoleEssaim = Cards.IndexOf("protocole_essaim");
    public static readonly int Surcadence = Cards.IndexOf("surcadence");
    public static readonly int ReactionEnChaine = Cards.IndexOf("reaction_en_chaine");
    public static readonly int BrisDeGlace = Cards.IndexOf("bris_de_glace");
    public static readonly int Prisme = Cards.IndexOf("prisme");
    public static readonly int Colosse = Cards.IndexOf("colosse");
    public static readonly int EpinesVives = Cards.IndexOf("epines_vives");
    public static readonly int SecondSouffle = Cards.IndexOf("second_souffle");
    public static readonly int VerreTrempe = Cards.IndexOf("verre_trempe");
    public static readonly int Collecteur = Cards.IndexOf("collecteur");
    public static readonly int CalTrait = Cards.IndexOf("cal_trait");
    public static readonly int CalPoint = Cards.IndexOf("cal_point");
    public static readonly int CalSceau = Cards.IndexOf("cal_sceau");
    public static readonly int HarmAccord = Cards.IndexOf("harm_accord");
    public static readonly int HarmHymne = Cards.IndexOf("harm_hymne");
    public static readonly int HarmCrescendo = Cards.IndexOf("harm_crescendo");
    public static readonly int MarGriffes = Cards.IndexOf("mar_griffes");
    public static readonly int MarRappel = Cards.IndexOf("mar_rappel");
    public static readonly int MarPermut = Cards.IndexOf("mar_permut");
    public static readonly int MarAcier = Cards.IndexOf("mar_acier");
    public static readonly int TechTourelle = Cards.IndexOf("tech_tourelle");
    public static readonly int TechMire = Cards.IndexOf("tech_mire");
    public static readonly int TechFenteChaine = Cards.IndexOf("tech_fente_chaine");
    public static readonly int TechCyclone = Cards.IndexOf("tech_cyclone");
    public static readonly int TechMeteores = Cards.IndexOf("tech_meteores");
    public static readonly int TechRetour = Cards.IndexOf("tech_retour");
    public static readonly int TechKamikaze = Cards.IndexOf("tech_kamikaze");
    public static readonly int TechLien = Cards.IndexOf("tech_lien");
    public static readonly int TechSuspendu = Cards.IndexOf("tech_suspendu");
    public static readonly int TechErrante = Cards.IndexOf("tech_errante");
    public static readonly int TechParfaite = Cards.IndexOf("tech_parfaite");
    public static readonly int TechEncre = Cards.IndexOf("tech_encre");
    public static readonly int TechCanon = Cards.IndexOf("tech_canon");
    public static readonly int TechChoeur = Cards.IndexOf("tech_choeur");
    public static readonly int TechExplosif = Cards.IndexOf("tech_explosif");
    public static readonly int TechCroises = Cards.IndexOf("tech_croises");
    /// <summary>
    /// These fields only name fusion and evolution cards. The per-weapon Evolutions rows are built
    /// separately from each card's Family and Weapon in the static constructor, not from these
    /// fields.
    /// </summary>
    public static readonly int FusionRafale = Cards.IndexOf("fusion_rafale");
    public static readonly int FusionExecution = Cards.IndexOf("fusion_execution");
    public static readonly int FusionSablier = Cards.IndexOf("fusion_sablier");
    public static readonly int FusionLitanie = Cards.IndexOf("fusion_litanie");
    public static readonly int FusionHorlogerie = Cards.IndexOf("fusion_horlogerie");
    public static readonly int FusionMoisson = Cards.IndexOf("fusion_moisson");
    public static readonly int FusionJade = Cards.IndexOf("fusion_jade");
    public static readonly int FusionBelier = Cards.IndexOf("fusion_belier");
    /// <summary>
    /// Field names and keys differ most in this block: ZeroAbsolu is "evo_nova", Essaim is
    /// "evo_missiles", Bastion is "evo_epines".
    /// </summary>
    public static readonly int Couronne = Cards.IndexOf("evo_lames");
    public static readonly int Valse = Cards.IndexOf("evo_valse");
    public static readonly int Furie = Cards.IndexOf("evo_furie");
    public static readonly int Tempete = Cards.IndexOf("evo_arc");
    public static readonly int Jugement = Cards.IndexOf("evo_jugement");
    public static readonly int Colere = Cards.IndexOf("evo_colere");
    public static readonly int ZeroAbsolu = Cards.IndexOf("evo_nova");
    public static readonly int Hiver = Cards.IndexOf("evo_hiver");
    public static readonly int Carapace = Cards.IndexOf("evo_carapace");
    public static readonly int Sillage = Cards.IndexOf("evo_trainee");
    public static readonly int TerreBrulee = Cards.IndexOf("evo_terre");
    public static readonly int Phenix = Cards.IndexOf("evo_phenix");
    public static readonly int Essaim = Cards.IndexOf("evo_missiles");
    public static readonly int Barrage = Cards.IndexOf("evo_barrage");
    public static readonly int Glaneurs = Cards.IndexOf("evo_glaneurs");
    public static readonly int Escadrille = Cards.IndexOf("evo_drone");
    public static readonly int Prospecteur = Cards.IndexOf("evo_prospecteur");
    public static readonly int Ange = Cards.IndexOf("evo_ange");
    public static readonly int Jumeaux = Cards.IndexOf("evo_chakram");
    public static readonly int Moulinet = Cards.IndexOf("evo_moulinet");
    public static readonly int Guillotine = Cards.IndexOf("evo_guillotine");
    public static readonly int Bastion = Cards.IndexOf("evo_epines");
    public static readonly int Herisson = Cards.IndexOf("evo_herisson");
    public static readonly int Ronces = Cards.IndexOf("evo_ronces");

    /// <summary>La carte d'arme de chaque héros.</summary>
    public static readonly int[] Weapon;
    /// <summary>Jusqu'à trois évolutions par arme, dans l'ordre de la liste des cartes.</summary>
    public static readonly int[][] Evolutions;
    /// <summary>Le premier ingrédient d'une recette, ou -1.</summary>
    public static readonly int[] RecipeA;
    /// <summary>Le second ingrédient d'une recette, ou -1.</summary>
    public static readonly int[] RecipeB;

    /// <summary>
    /// Builds every table in a single pass over Cards.All, so a card's position in that list
    /// decides which evolution slot it takes. The first evolution met for a weapon goes to slot 0,
    /// the next to slot 1, and so on up to Weapons.EvolutionsPerWeapon.
    /// </summary>
    static Card()
    {
        // Weapon and Evolutions are indexed by the weapon number stored in each CardDef. Every
        // def.Weapon met below must therefore be below Weapons.Count, or the writes throw
        // IndexOutOfRangeException.
        Weapon = new int[Weapons.Count];
        Evolutions = new int[Weapons.Count][];
        // RecipeA and RecipeB run parallel to Cards.All: entry i describes card i, whatever its
        // family.
        RecipeA = new int[Cards.All.Length];
        RecipeB = new int[Cards.All.Length];

        // found counts the evolutions each weapon has received so far. It is also the write cursor
        // into that weapon's Evolutions row.
        var found = new int[Weapons.Count];
        for (int hero = 0; hero < Weapons.Count; hero++)
            Evolutions[hero] = new int[Weapons.EvolutionsPerWeapon];

        // Weapon and evolution cards are recognised by Family alone. Every other family only fills
        // the recipe tables.
        for (int card = 0; card < Cards.All.Length; card++)
        {
            CardDef def = Cards.All[card];
            // A card with a Recipe takes its ingredient keys from positions 0 and 1 and stores
            // their indexes; a card without one gets -1 in both tables. A recipe that is present
            // must hold at least two keys.
            RecipeA[card] = def.Recipe != null ? Cards.IndexOf(def.Recipe[0]) : -1;
            RecipeB[card] = def.Recipe != null ? Cards.IndexOf(def.Recipe[1]) : -1;

            // If two weapon cards share a def.Weapon, the later one in list order overwrites the
            // earlier. Evolutions past EvolutionsPerWeapon for a weapon are skipped by the found
            // check and appear in no row.
            if (def.Family == CardFamily.Weapon)
                Weapon[def.Weapon] = card;
            else if (def.Family == CardFamily.Evolution && found[def.Weapon] < Weapons.EvolutionsPerWeapon)
                Evolutions[def.Weapon][found[def.Weapon]++] = card;
        }
    }

    /// <summary>La carte de statistique qui mène à cette évolution.</summary>
    public static int StatOf(int evolution) => RecipeB[evolution];

    /// <summary>L'évolution d'une arme obtenue avec cette statistique, ou -1.</summary>
    public static int EvolutionBy(int weapon, int stat)
    {
        // Walks the weapon's slots in list order and returns at the first match. If two evolutions
        // of a weapon share a stat, the earlier one in Cards.All wins.
        foreach (var card in Evolutions[weapon])
        {
            // Only the second ingredient is compared, the same one StatOf reads. EvolutionBy(w,
            // StatOf(e)) therefore gives back e when e is the first evolution of w with that stat.
            if (RecipeB[card] == stat)
                return card;
        }
        // -1 follows the same convention as a missing recipe ingredient.
        return -1;
    }
}
