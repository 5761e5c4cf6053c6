/*
 * Turns a card index and the current hero into a Spec saying what a card's icon shows: a named
 * sprite in Main, or, when Main stays null, a hero glyph, plus an optional badge with its tint and
 * a gold flag. Of reads the card's definition from Cards.All and branches on its family. Weapon
 * families take their sprite name from WeaponIcons. Ability families pick a glyph through
 * HeroGlyphs and look their badge up in the Badges table by card Id. Every badge tint not set
 * directly comes from TintOf.
 */
using System.Collections.Generic;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    // Which drawn symbol a card shows, and which badge rides over it.
    public static class CardArt
    {
        /// <summary>
        /// Being a struct, a fresh Spec has Main and Badge null and Gold false until Of sets them.
        /// </summary>
        public struct Spec
        {
            /// <summary>
            /// The sprite name; ability families leave it null, which is the sign to draw Glyph
            /// instead.
            /// </summary>
            public string Main;
            /// <summary>
            /// Only meaningful when Main is null.
            /// </summary>
            public GlyphKind Glyph;
            /// <summary>
            /// Null when the card has no badge.
            /// </summary>
            public string Badge;
            public Color BadgeTint;
            public bool Gold;
        }

        public static readonly Color GoldTint = new Color(1.0f, 0.84f, 0.42f);
        public static readonly Color FireTint = new Color(1.0f, 0.58f, 0.28f);
        public static readonly Color FrostTint = new Color(0.48f, 0.88f, 1.0f);
        public static readonly Color ShockTint = new Color(1.0f, 0.9f, 0.38f);
        static readonly Color PlainTint = new Color(0.93f, 0.96f, 1.0f);

        /// <summary>
        /// Indexed by CardDef.Weapon, so this order must follow the weapon numbering; an index
        /// outside 0..7 throws.
        /// </summary>
        public static readonly string[] WeaponIcons =
        {
            "lames", "arc", "nova", "trainee", "missiles", "drone", "chakram", "epines"
        };

        // Weapon cards show their weapon's icon, its focus bonus ringed gold with the stat as badge;
        // ability cards show the hero's glyph with the badge the table gives them.
        public static CardArt.Spec Of(int card, HeroKind kind)
        {
            CardDef d = Cards.All[card];
            // Starting from the plain tint means families that set no badge tint still get a
            // defined colour.
            var s = new CardArt.Spec { BadgeTint = PlainTint };
            switch (d.Family)
            {
                case CardFamily.GlobalWeapon:
                    s.Main = WeaponIcons[d.Weapon];
                    break;
                case CardFamily.FocusBonus:
                    s.Main = WeaponIcons[d.Weapon];
                    // The badge names the stat card that Card.StatOf returns for this focus card.
                    s.Badge = Cards.All[Card.StatOf(card)].Id;
                    s.BadgeTint = GoldTint;
                    s.Gold = true;
                    break;
                case CardFamily.GlobalBonus:
                    // The card's own Id names its sprite, and the whole cell is drawn gold.
                    s.Main = Cards.All[card].Id;
                    s.Gold = true;
                    break;
                case CardFamily.GlobalCross:
                    // Power as StatA gives "puissance"; any other stat, or no StatA at all, gives
                    // "vitalite".
                    s.Main = d.HasA && d.StatA == Stat.Power ? "puissance" : "vitalite";
                    s.Badge = "plus";
                    break;
                case CardFamily.AbilityShape:
                case CardFamily.AbilityTrait:
                case CardFamily.StrongAbility:
                    HeroKind m;
                    // When OnlyFor yields a hero, its glyph is used even if another kind was
                    // passed; otherwise the current hero's.
                    if (!d.OnlyFor(out m)) m = kind;
                    s.Glyph = HeroGlyphs.Of(m, d.Ability);
                    string t;
                    // Ids absent from Badges keep Badge null, and TintOf(null) falls to the plain
                    // tint; "a_rail" gives "feu" and FireTint, "a_degats" gives "puissance" and
                    // the plain tint.
                    if (Badges.TryGetValue(d.Id, out t)) s.Badge = t;
                    s.BadgeTint = TintOf(s.Badge);
                    break;

                default:
                    // Any other family uses its Id as the sprite name, with no badge and the plain
                    // tint.
                    s.Main = d.Id;
                    break;
            }
            return s;
        }

        // The tint behind a badge: fire, frost and shock badges get their element's colour, every other
        // badge the plain one.
        public static Color TintOf(string badge)
        {
            switch (badge)
            {
                case "feu": return FireTint;
                case "givre": return FrostTint;
                case "foudre": return ShockTint;
                default: return PlainTint;
            }
        }

        /// <summary>
        /// Keyed by card Id and read only for the three ability families. Each key may appear once,
        /// since the initializer adds entries one at a time and a repeat throws when the class is
        /// first used.
        /// </summary>
        static readonly Dictionary<string, string> Badges = new Dictionary<string, string>
        {
            { "tir_salve", "plus" }, { "tir_perforation", "perce" },

            { "a_degats", "puissance" }, { "a_largeur", "amplitude" },
            { "e_rayon", "amplitude" }, { "e_charges", "plus" },
            { "r_duree", "persistance" }, { "r_prolongation", "crane" },
            { "dash_recharge", "hate" }, { "dash_charge", "plus" },
            { "tir_ricochet", "ricochet" }, { "tir_lourd", "lourd" },
            { "a_rail", "feu" }, { "a_execution", "crane" },
            { "e_cryo", "givre" }, { "e_fragmentation", "eclats" },
            { "r_eventail", "eventail" }, { "r_catalyseur", "fiole" },
            { "dash_onde", "onde" }, { "dash_leurre", "leurre" },

            { "sab_allonge", "allonge" }, { "sab_fente", "puissance" },
            { "sab_tourbillon", "persistance" }, { "sab_ciel", "persistance" },
            { "sab_saignee", "regeneration" }, { "sab_fente_feu", "feu" },
            { "sab_tourbillon_givre", "givre" }, { "sab_orage", "foudre" },
            { "astro_constellation", "plus" }, { "astro_impact", "amplitude" },
            { "astro_pas", "plus" }, { "astro_averse", "persistance" },
            { "astro_givre", "givre" }, { "astro_comete", "feu" },
            { "astro_sillage", "eclats" }, { "astro_orage", "foudre" },
            { "invoc_renard", "plus" }, { "invoc_crocs", "puissance" },
            { "invoc_cercle", "amplitude" }, { "invoc_meute", "plus" },
            { "invoc_braise", "feu" }, { "invoc_ruee_givre", "givre" },
            { "invoc_mobile", "pas" }, { "invoc_orage", "foudre" },
            { "danse_eventail", "plus" }, { "danse_lame", "puissance" },
            { "danse_ouragan", "amplitude" }, { "danse_bal", "persistance" },
            { "danse_givre", "givre" }, { "danse_double_pas", "chevrons" },
            { "danse_tornade_feu", "feu" }, { "danse_orage", "foudre" },
            { "cal_goutte", "plus" }, { "cal_trait", "puissance" },
            { "cal_point", "amplitude" }, { "cal_sceau", "puissance" },
            { "harm_notes", "plus" }, { "harm_accord", "puissance" },
            { "harm_hymne", "amplitude" }, { "harm_crescendo", "puissance" },
            { "mar_griffes", "allonge" }, { "mar_rappel", "puissance" },
            { "mar_permut", "plus" }, { "mar_acier", "persistance" },

            { "tech_tourelle", "drone" }, { "tech_mire", "precision" },
            { "tech_fente_chaine", "arsenal_lie" }, { "tech_cyclone", "spirale" },
            { "tech_meteores", "eclats" }, { "tech_retour", "retour" },
            { "tech_kamikaze", "brutalite" }, { "tech_lien", "regeneration" },
            { "tech_suspendu", "tourne" }, { "tech_errante", "curseur" },
            { "tech_parfaite", "etoile" }, { "tech_encre", "marques" },
            { "tech_canon", "chevrons" }, { "tech_choeur", "echo" },
            { "tech_explosif", "brutalite" }, { "tech_croises", "arsenal_lie" },
        };
    }
}
