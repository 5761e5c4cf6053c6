/*
 * Builds a fixed catalogue of 152 card definitions once, during static initialization, and offers
 * lookups over it. Private builder methods each fill a CardDef with the family, rarity and level
 * cap of one kind of card. Build calls them to fill every slot of the array by explicit position,
 * and Only marks which hero kinds a card is limited to. Evolutions and fusions name their
 * ingredients by id string, so IndexOf and DemoKit turn those strings back into positions in All.
 * OrientationOf sorts any definition into one of four orientations from its explicit orientation,
 * family, tags and ability, checked in a fixed order.
 */
namespace MySwarm.Sim
{
    /// <summary>
    /// Holds no instance state. All and the two string arrays are filled by static field
    /// initializers in textual order, and every public lookup reads All afterwards. The builders
    /// create a CardDef and hand it back; the two-stat overloads and Only set further fields on the
    /// value they receive and return it.
    /// </summary>
    public static class Cards
    {
        /// <summary>Niveau illimité des cartes de débordement.</summary>
        public const int Endless = int.MaxValue;

        /// <summary>
        /// Weapon ids listed by weapon number. Evolution reads WeaponIds[weapon] to put the base
        /// weapon in its recipe, so entry i must equal the id Build passes to Weapon(i, ...): 0 is
        /// arme_lames at all[12], through 7 at arme_epines at all[19]. This field must stay
        /// declared above All, because static initializers run top to bottom and Build would
        /// otherwise read a null array.
        /// </summary>
        private static readonly string[] WeaponIds =
        {
            "arme_lames", "arme_arc", "arme_nova", "arme_trainee",
            "arme_missiles", "arme_drone", "arme_chakram", "arme_epines",
        };

        /// <summary>
        /// Filled once by Build during static initialization. Positions in this array are the card
        /// indexes that DemoKit takes and IndexOf returns, so reordering the entries in Build
        /// changes those indexes.
        /// </summary>
        public static readonly CardDef[] All = Build();
        /// <summary>
        /// Four display labels, in the order Libre, Auto, Sorts, Automatismes; the same four names
        /// are the Orientation values that OrientationOf returns.
        /// </summary>
        public static readonly string[] OrientationNames = { "Libre", "Auto", "Sorts", "Automatismes" };

        /// <summary>Poids de tirage par rareté.</summary>
        public static float RarityWeight(Rarity rarity) => rarity switch
        {
            Rarity.Common => 100f,
            Rarity.Rare => 35f,
            Rarity.Epic => 10f,
            _ => 3f,
        };

        /// <summary>
        /// Linear scan over All that compares ids with ordinal string equality and returns the
        /// first matching index. With 152 cards that is at most 152 comparisons; a null or unknown
        /// id matches nothing and falls through to -1.
        /// </summary>
        public static int IndexOf(string id)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i].Id == id) return i;
            // -1 is the not-found signal. Callers that index All with the result, as DemoKit does,
            // must pass only ids that exist, since All[-1] throws IndexOutOfRangeException.
            return -1;
        }

        // --- Constructeurs ---

        private static CardDef Passive(string id, string name, string text, Tag tags, Stat a, float va)
            => new()
            {
                Id = id,
                Name = name,
                Text = text,
                Family = CardFamily.Passive,
                Rarity = Rarity.Common,
                MaxLevel = 5,
                Tags = tags,
                HasA = true,
                StatA = a,
                ValueA = va,
            };

        /// <summary>
        /// Two-stat passive. It builds the one-stat version first, so it inherits Common rarity and
        /// MaxLevel 5, then fills the second stat slot. In Build only Aimant (all[8]) is made this
        /// way.
        /// </summary>
        private static CardDef Passive(string id, string name, string text, Tag tags, Stat a, float va, Stat b, float vb)
        {
            // Reusing the one-stat builder keeps rarity and level cap identical for both passive
            // shapes; HasB is what tells readers of the definition that StatB and ValueB hold real
            // values.
            var def = Passive(id, name, text, tags, a, va);
            def.HasB = true;
            def.StatB = b;
            def.ValueB = vb;
            return def;
        }

        /// <summary>
        /// Weapon card whose Text is the first entry of levels, so at least one string is required
        /// or levels[0] throws. Tag.Arme is OR-ed into the given tags, so every weapon counts as
        /// Arme whatever the caller passes. MaxLevel comes from Weapons.MaxLevel, not from
        /// levels.Length; each weapon in Build passes five strings.
        /// </summary>
        private static CardDef Weapon(int weapon, string id, string name, Tag tags, bool locked, params string[] levels)
            => new()
            {
                Id = id,
                Name = name,
                Text = levels[0],
                Levels = levels,
                Family = CardFamily.Weapon,
                Rarity = Rarity.Rare,
                MaxLevel = Weapons.MaxLevel,
                Tags = tags | Tag.Arme,
                Weapon = weapon,
                Locked = locked,
            };

        /// <summary>
        /// Legendary single-level card tied to a weapon number. Its recipe holds two ids: the base
        /// weapon, taken from WeaponIds[weapon], and the passive id given as stat. Example:
        /// Evolution(2, "amplitude", ...) yields Recipe {"arme_nova", "amplitude"}. weapon must be
        /// 0 to 7 to index WeaponIds, and stat must match a card Id exactly for DemoKit to resolve
        /// it.
        /// </summary>
        private static CardDef Evolution(int weapon, string stat, string id, string name, string text, Tag tags)
            => new()
            {
                Id = id,
                Name = name,
                Text = text,
                Family = CardFamily.Evolution,
                Rarity = Rarity.Legendary,
                MaxLevel = 1,
                Tags = tags | Tag.Arme,
                Weapon = weapon,
                Recipe = new[] { WeaponIds[weapon], stat },
            };

        /// <summary>
        /// Spell upgrade bound to one ability: Rare, one level and no stat slot. A hero restriction
        /// is added separately, by wrapping the result in Only.
        /// </summary>
        private static CardDef Upgrade(Ability ability, string id, string name, string text, Tag tags)
            => new()
            {
                Id = id,
                Name = name,
                Text = text,
                Family = CardFamily.SpellUpgrade,
                Rarity = Rarity.Rare,
                MaxLevel = 1,
                Tags = tags,
                Ability = ability,
            };

        /// <summary>
        /// Upgrade that also carries a numeric stat in slot A. In Build it is used only for Tir
        /// upgrades, each adding ShotCount or PierceAdd with value 1.
        /// </summary>
        private static CardDef Upgrade(Ability ability, string id, string name, string text, Tag tags, Stat a, float va)
        {
            var def = Upgrade(ability, id, name, text, tags);
            def.HasA = true;
            def.StatA = a;
            def.ValueA = va;
            return def;
        }

        /// <summary>
        /// Same shape as the stat-less Upgrade, but with the Mutation family and Epic rarity; it
        /// never sets a stat slot.
        /// </summary>
        private static CardDef Mutation(Ability ability, string id, string name, string text, Tag tags)
            => new()
            {
                Id = id,
                Name = name,
                Text = text,
                Family = CardFamily.Mutation,
                Rarity = Rarity.Epic,
                MaxLevel = 1,
                Tags = tags,
                Ability = ability,
            };

        /// <summary>
        /// Keystone whose rarity is chosen by the caller rather than fixed. Locked and the
        /// Requirement in needs are stored as given; nothing in this class reads them.
        /// </summary>
        private static CardDef Keystone(string id, string name, string text, Rarity rarity, Tag tags,
                                        bool locked, Requirement needs)
            => new()
            {
                Id = id,
                Name = name,
                Text = text,
                Family = CardFamily.Keystone,
                Rarity = rarity,
                MaxLevel = 1,
                Tags = tags,
                Locked = locked,
                Needs = needs,
            };

        /// <summary>
        /// Epic single-level card for one ability. It is always limited to the hero passed in,
        /// because the new definition goes straight through Only. UnlockLevel stores the given
        /// level, and in Build each hero with techniques gets one at level 5 and one at level 10.
        /// </summary>
        private static CardDef Technique(Ability ability, string id, string name, string text, Tag tags,
                                         HeroKind hero, int level)
            => Only(new CardDef
            {
                Id = id,
                Name = name,
                Text = text,
                Family = CardFamily.Technique,
                Rarity = Rarity.Epic,
                MaxLevel = 1,
                Tags = tags,
                Ability = ability,
                UnlockLevel = level,
            }, hero);

        /// <summary>
        /// Legendary card crafted from two other cards named by id. It is the only builder that
        /// sets HasOrient, so OrientationOf returns the passed orientation for a fusion before it
        /// looks at tags or ability.
        /// </summary>
        private static CardDef Fusion(string id, string name, string text, string first, string second,
                                      Orientation orient, Tag tags)
            => new()
            {
                Id = id,
                Name = name,
                Text = text,
                Family = CardFamily.Fusion,
                Rarity = Rarity.Legendary,
                MaxLevel = 1,
                Tags = tags,
                Recipe = new[] { first, second },
                Orient = orient,
                HasOrient = true,
            };

        /// <summary>Orientation à laquelle appartient cette carte.</summary>
        public static Orientation OrientationOf(CardDef def)
        {
            // An explicit orientation wins over every other rule; among the builders here, only
            // Fusion sets HasOrient.
            if (def.HasOrient)
                return def.Orient;
            // Weapons, evolutions and anything tagged Invocation or Arme go to Automatismes before
            // the ability is looked at. Example: invoc_renard is a Tir upgrade but carries
            // Tag.Invocation, so it lands here. arsenal_lie (Sort | Arme) also lands here rather
            // than in Sorts.
            if ((def.Family is CardFamily.Weapon or CardFamily.Evolution)
                || (def.Tags & (Tag.Invocation | Tag.Arme)) != 0)
                return Orientation.Automatismes;
            // Cards bound to the basic attack are Auto even when they carry Sort tags; tir_lourd
            // (ability Tir, Tag.Projectile) stops here.
            if (def.Ability == Ability.Tir)
                return Orientation.Auto;
            // Any remaining card with a Sort or Hate tag, or tied to any ability other than None,
            // is Sorts. Example: r_eventail (ability R, Projectile | Sort) stops here despite its
            // Projectile tag, because this test comes first. dash_recharge (ability Dash,
            // Tag.Hate) also ends here.
            if ((def.Tags & (Tag.Sort | Tag.Hate)) != 0 || def.Ability != Ability.None)
                return Orientation.Sorts;
            // Only cards with Ability.None reach this test; Projectile or Critique tags make them
            // Auto. A passive such as precision, with Tag.Critique, lands here provided its
            // Ability is None.
            if ((def.Tags & (Tag.Projectile | Tag.Critique)) != 0)
                return Orientation.Auto;
            // Fallback for cards matching none of the rules above, for example a card with no
            // ability and only Pv, Zone or no tags.
            return Orientation.Libre;
        }

        /// <summary>Suite complète de cartes menant à cette carte.</summary>
        public static string[] DemoKit(int card)
        {
            // card is an index into All, not an id; an index outside 0 to 151 throws before any
            // work is done.
            var def = All[card];
            // Collects ids in the order they would be picked: each ingredient up to its full level
            // first, then the card itself.
            var kit = new System.Collections.Generic.List<string>();
            switch (def.Family)
            {
                // Evolutions and fusions need every ingredient maxed before the result. Example:
                // fusion_rafale expands to cadence five times, precision five times, then
                // fusion_rafale, eleven ids in all. evo_lames gives arme_lames Weapons.MaxLevel
                // times, amplitude five times, then evo_lames.
                case CardFamily.Evolution:
                case CardFamily.Fusion:
                    // Recipe uses the null-forgiving operator because both Evolution and Fusion
                    // assign a two-id array.
                    foreach (var id in def.Recipe!)
                    {
                        // Each recipe id is resolved through IndexOf, so an id with no matching
                        // card gives -1 and All[-1] throws. The ingredient's own MaxLevel decides
                        // how many copies are added.
                        int level = All[IndexOf(id)].MaxLevel;
                        for (int i = 0; i < level; i++) kit.Add(id);
                    }
                    // The card itself comes last, once all of its ingredients are listed.
                    kit.Add(def.Id);
                    break;
                case CardFamily.Passive:
                case CardFamily.Weapon:
                    // One copy per level: a passive gives five ids, a weapon gives
                    // Weapons.MaxLevel.
                    for (int i = 0; i < def.MaxLevel; i++) kit.Add(def.Id);
                    break;
                // Overflow cards have MaxLevel Endless (int.MaxValue), so a per-level loop like
                // the one above would try to add over two billion ids; a fixed five copies are
                // used instead.
                case CardFamily.Overflow:
                    for (int i = 0; i < 5; i++) kit.Add(def.Id);
                    break;
                default:
                    // Upgrades, mutations, keystones and techniques all have MaxLevel 1 in their
                    // builders, so one copy makes a full kit.
                    kit.Add(def.Id);
                    break;
            }
            return kit.ToArray();
        }

        /// <summary>
        /// Extension used as a wrapper around other builders. It ORs one bit per hero kind into the
        /// Heroes mask and returns the same definition, so calls can be chained to admit several
        /// heroes. Example: a HeroKind value of 3 sets bit value 8 (binary 1000).
        /// </summary>
        private static CardDef Only(this CardDef def, HeroKind kind)
        {
            // The shifted bit is cast to byte, so only kind values 0 to 7 have a bit of their own
            // in the mask.
            def.Heroes |= (byte)(1 << (byte)kind);
            return def;
        }

        /// <summary>
        /// Common card with no level cap (MaxLevel Endless) and no tags. It carries one stat in
        /// slot A; each catalogue entry adds 0.02 to a damage or max-HP percentage.
        /// </summary>
        private static CardDef Overflow(string id, string name, string text, Stat a, float va)
            => new()
            {
                Id = id,
                Name = name,
                Text = text,
                Family = CardFamily.Overflow,
                Rarity = Rarity.Common,
                MaxLevel = Endless,
                Tags = Tag.None,
                HasA = true,
                StatA = a,
                ValueA = va,
            };

        // --- Construction de l'index ---

        private static CardDef[] Build()
        {
            // The size of 152 must equal the highest index used plus one. A larger size leaves
            // null slots that would make IndexOf throw on All[i].Id, and a smaller one makes the
            // last assignments throw. Entries are placed by explicit index, so each new card needs
            // its own slot and a larger size.
            var all = new CardDef[152];

            // --- 12 passives ---
            all[0] = Passive("puissance", "Puissance", "+8 % dégâts", Tag.None, Stat.DamagePct, 0.08f);
            // Percentage stats are stored as fractions of one, so 0.07 here matches the "+7 %"
            // text. Flat stats, such as Vitalité's 20 and Blindage's 8, are stored as the raw
            // amount.
            all[1] = Passive("cadence", "Cadence", "+7 % vitesse d'attaque", Tag.Projectile, Stat.AttackSpeedPct, 0.07f);
            all[2] = Passive("precision", "Précision", "+5 % critique", Tag.Critique, Stat.CritBonus, 0.05f);
            all[3] = Passive("brutalite", "Brutalité", "+15 % dégâts critiques", Tag.Critique, Stat.CritMult, 0.15f);
            all[4] = Passive("velocite", "Vélocité", "+5 % vitesse", Tag.None, Stat.SpeedPct, 0.05f);
            all[5] = Passive("vitalite", "Vitalité", "+20 PV", Tag.Pv, Stat.MaxHpAdd, 20.0f);
            all[6] = Passive("blindage", "Blindage", "+8 armure", Tag.Armure, Stat.ArmorAdd, 8.0f);
            all[7] = Passive("regeneration", "Régénération", "+0,6 PV par seconde", Tag.Pv, Stat.RegenPerSec, 0.6f);
            // Aimant uses the two-stat overload, PickupPct 0.2 and XpPct 0.04, matching the two
            // parts of its text.
            all[8] = Passive("aimant", "Aimant", "+20 % ramassage, +4 % XP", Tag.None,
                Stat.PickupPct, 0.2f, Stat.XpPct, 0.04f);
            // HastePct gets 8.0, the same number as the "+8 hâte" text, not a fraction like the
            // other percentage passives.
            all[9] = Passive("hate", "Hâte", "+8 hâte : recharges plus courtes",
                Tag.Hate, Stat.HastePct, 8.0f);
            all[10] = Passive("amplitude", "Amplitude", "+8 % taille des zones", Tag.Zone, Stat.AreaPct, 0.08f);
            all[11] = Passive("persistance", "Persistance", "+10 % durée des effets",
                Tag.Zone, Stat.DurationPct, 0.1f);

            // --- 8 armes ---
            all[12] = Weapon(0, "arme_lames", "Lames orbitales", Tag.Invocation, false,
                "2 lames tournent autour de toi",
                "Dégâts des lames +35 %",
                "+1 lame",
                "Dégâts des lames +35 %",
                "+1 lame");
            // Weapon numbers 0 to 7 here must follow the order of WeaponIds, since Evolution maps
            // the number back to an id through that array. The id string passed to each Weapon
            // call must be the same text as that WeaponIds entry.
            all[13] = Weapon(1, "arme_arc", "Arc voltaïque", Tag.Foudre, false,
                "Éclair sur un ennemi proche, 3 rebonds",
                "Dégâts de l'éclair +30 %",
                "+1 rebond",
                "Dégâts de l'éclair +30 %",
                "+1 rebond, recharge -25 %");
            all[14] = Weapon(2, "arme_nova", "Nova de givre", Tag.Givre | Tag.Zone, false,
                "Onde de givre toutes les 4 s",
                "Dégâts de l'onde +35 %",
                "Rayon de l'onde +20 %",
                "Dégâts de l'onde +35 %",
                "L'onde pose 3 cumuls de Froid");
            all[15] = Weapon(3, "arme_trainee", "Traînée ardente", Tag.Feu | Tag.Zone, false,
                "Tu laisses du feu derrière toi",
                "Dégâts du feu +35 %",
                "Le feu dure 1 s de plus",
                "Dégâts du feu +35 %",
                "Flammes 30 % plus larges");
            all[16] = Weapon(4, "arme_missiles", "Missiles traqueurs", Tag.Projectile | Tag.Feu, false,
                "2 missiles guidés toutes les 3 s",
                "Dégâts des missiles +30 %",
                "+1 missile",
                "Dégâts des missiles +30 %",
                "+1 missile");
            all[17] = Weapon(5, "arme_drone", "Drone sentinelle", Tag.Projectile | Tag.Invocation, false,
                "Un drone tire sur l'ennemi proche",
                "Dégâts du drone +35 %",
                "Cadence du drone +30 %",
                "Dégâts du drone +35 %",
                "Ses tirs traversent 1 ennemi");
            // Chakram and Aura d'épines are the only weapons created with locked set to true.
            all[18] = Weapon(6, "arme_chakram", "Chakram", Tag.Projectile, true,
                "Disque lancé au curseur, puis revient",
                "Dégâts du disque +30 %",
                "Portée et taille du disque +20 %",
                "Dégâts du disque +30 %",
                "Recharge du disque -20 %");
            all[19] = Weapon(7, "arme_epines", "Aura d'épines", Tag.Pv | Tag.Zone, true,
                "Blesse autour de toi selon tes PV max",
                "Dégâts des épines +25 %",
                "Rayon des épines +20 %",
                "Dégâts des épines +30 %",
                "Dégâts des épines +25 %");

            // --- 24 évolutions ---
            all[20] = Evolution(0, "amplitude", "evo_lames", "Couronne",
                "Anneau de lames continu qui repousse", Tag.Invocation);
            // Each weapon gets three evolutions, each pairing it with a different passive id. The
            // same passive can appear under several weapons; brutalite serves both lames (weapon
            // 0) and chakram (weapon 6).
            all[21] = Evolution(0, "brutalite", "evo_valse", "Valse d'acier",
                "6 lames, chaque coup est critique", Tag.Critique | Tag.Invocation);
            all[22] = Evolution(0, "velocite", "evo_furie", "Lames furieuses",
                "Lames 2 fois plus rapides, coups doublés", Tag.Invocation);

            // The first argument is the weapon number, not an index into All: 1 resolves through
            // WeaponIds to arme_arc, giving Recipe {"arme_arc", "hate"}.
            all[23] = Evolution(1, "hate", "evo_arc", "Tempête",
                "Rebonds sans fin sur les cibles sous Choc", Tag.Foudre);
            all[24] = Evolution(1, "precision", "evo_jugement", "Jugement",
                "Éclairs toujours critiques, 3 cumuls de Choc", Tag.Critique | Tag.Foudre);
            all[25] = Evolution(1, "puissance", "evo_colere", "Colère du ciel",
                "Chaque cible de l'éclair explose en foudre", Tag.Foudre | Tag.Zone);

            all[26] = Evolution(2, "persistance", "evo_nova", "Zéro absolu",
                "L'onde gèle tout 1,5 s", Tag.Givre | Tag.Zone);
            all[27] = Evolution(2, "amplitude", "evo_hiver", "Hiver éternel",
                "Onde 60 % plus large, 2 fois plus fréquente", Tag.Givre | Tag.Zone);
            all[28] = Evolution(2, "blindage", "evo_carapace", "Carapace de givre",
                "Chaque onde : bouclier de 15 % des PV max", Tag.Givre | Tag.Armure);

            all[29] = Evolution(3, "velocite", "evo_trainee", "Sillage solaire",
                "Le dash embrase une large bande", Tag.Feu | Tag.Zone);
            all[30] = Evolution(3, "persistance", "evo_terre", "Terre brûlée",
                "Feu 2 fois plus long, 2 cumuls de Brûlure", Tag.Feu | Tag.Zone);
            // Evolution only adds Arme to these tags, and OrientationOf sends every evolution to
            // Automatismes by family, whatever Feu or Pv tags it also has.
            all[31] = Evolution(3, "regeneration", "evo_phenix", "Phénix",
                "Un coup mortel te relève à 50 % PV (60 s)", Tag.Feu | Tag.Pv);

            all[32] = Evolution(4, "puissance", "evo_missiles", "Essaim",
                "6 missiles, explosions doublées", Tag.Projectile | Tag.Feu);
            all[33] = Evolution(4, "hate", "evo_barrage", "Barrage",
                "Un missile toutes les 0,3 s, sans arrêt", Tag.Projectile | Tag.Feu);
            all[34] = Evolution(4, "aimant", "evo_glaneurs", "Glaneurs",
                "Chaque gemme ramassée lance un missile", Tag.Projectile | Tag.Feu);

            all[35] = Evolution(5, "cadence", "evo_drone", "Escadrille",
                "3 drones", Tag.Projectile | Tag.Invocation);
            all[36] = Evolution(5, "aimant", "evo_prospecteur", "Prospecteur",
                "Tirs du drone x2, XP x2 sur ses victimes", Tag.Projectile | Tag.Invocation);
            all[37] = Evolution(5, "vitalite", "evo_ange", "Ange gardien",
                "Le drone soigne et frappe selon tes PV max", Tag.Invocation | Tag.Pv);

            all[38] = Evolution(6, "precision", "evo_chakram", "Jumeaux",
                "2 disques, critique garanti au retour", Tag.Projectile | Tag.Critique);
            all[39] = Evolution(6, "cadence", "evo_moulinet", "Moulinet",
                "Disque sans recharge, 40 % plus rapide", Tag.Projectile);
            all[40] = Evolution(6, "brutalite", "evo_guillotine", "Guillotine",
                "Disque 2 fois plus large, toujours critique", Tag.Projectile | Tag.Critique);

            all[41] = Evolution(7, "vitalite", "evo_epines", "Bastion",
                "Un contact subi déclenche les épines", Tag.Pv | Tag.Zone);
            all[42] = Evolution(7, "blindage", "evo_herisson", "Hérisson",
                "Les épines ajoutent ton armure à chaque coup", Tag.Armure | Tag.Zone);
            all[43] = Evolution(7, "regeneration", "evo_ronces", "Ronces vampires",
                "Chaque ennemi piqué te rend 0,4 PV", Tag.Pv | Tag.Zone);

            // --- 8 améliorations de sorts de la Tireuse ---
            all[44] = Only(Upgrade(Ability.Tir, "tir_salve", "Salve", "Tir : +1 projectile",
                Tag.Projectile, Stat.ShotCount, 1.0f), HeroKind.Tireuse);
            // Only wraps each Tireuse card so that its Heroes mask gets that hero's bit. Salve and
            // Perforation use the stat overload; the other six Tireuse upgrades carry no stat.
            all[45] = Only(Upgrade(Ability.Tir, "tir_perforation", "Perforation", "Tir : traverse 1 ennemi de plus",
                Tag.Projectile, Stat.PierceAdd, 1.0f), HeroKind.Tireuse);
            all[46] = Only(Upgrade(Ability.A, "a_degats", "Pointe renforcée", "Tir perforant : dégâts +40 %",
                Tag.Sort), HeroKind.Tireuse);
            all[47] = Only(Upgrade(Ability.A, "a_largeur", "Onde large", "Tir perforant : largeur +50 %",
                Tag.Sort), HeroKind.Tireuse);
            all[48] = Only(Upgrade(Ability.E, "e_rayon", "Charge élargie", "Grenade : rayon +25 %",
                Tag.Sort), HeroKind.Tireuse);
            all[49] = Only(Upgrade(Ability.E, "e_charges", "Double charge", "Grenade : 2 charges",
                Tag.Sort), HeroKind.Tireuse);
            all[50] = Only(Upgrade(Ability.R, "r_duree", "Endurance", "Surrégime : durée +2 s",
                Tag.Sort), HeroKind.Tireuse);
            all[51] = Only(Upgrade(Ability.R, "r_prolongation", "Frénésie", "Surrégime : tuer le prolonge",
                Tag.Sort), HeroKind.Tireuse);

            // --- 2 améliorations de Dash, tous héros ---
            all[52] = Upgrade(Ability.Dash, "dash_recharge", "Élan", "Dash : recharge -2 s", Tag.Hate);
            // Dash cards are not wrapped in Only, so their Heroes mask keeps the value a new
            // CardDef starts with.
            all[53] = Upgrade(Ability.Dash, "dash_charge", "Second élan", "Dash : +1 charge", Tag.Hate);

            // --- 8 mutations Tireuse ---
            all[54] = Only(Mutation(Ability.Tir, "tir_ricochet", "Ricochet",
                "Tir : rebondit sur 2 cibles", Tag.Projectile), HeroKind.Tireuse);
            // The Tireuse mutations pair with the upgrades above by ability: two each for Tir, A,
            // E and R, in that order.
            all[55] = Only(Mutation(Ability.Tir, "tir_lourd", "Balles lourdes",
                "Tir : cadence -30 %, dégâts +80 %, recul", Tag.Projectile), HeroKind.Tireuse);
            all[56] = Only(Mutation(Ability.A, "a_rail", "Rail incendiaire",
                "Tir perforant : laisse du feu 3 s", Tag.Sort | Tag.Feu), HeroKind.Tireuse);
            all[57] = Only(Mutation(Ability.A, "a_execution", "Exécution",
                "Tir perforant : tuer rend 0,3 s de recharge", Tag.Sort), HeroKind.Tireuse);
            all[58] = Only(Mutation(Ability.E, "e_cryo", "Cryo",
                "Grenade : gèle 1,5 s", Tag.Sort | Tag.Givre), HeroKind.Tireuse);
            all[59] = Only(Mutation(Ability.E, "e_fragmentation", "Fragmentation",
                "Grenade : 3 mini-grenades", Tag.Sort), HeroKind.Tireuse);
            all[60] = Only(Mutation(Ability.R, "r_eventail", "Éventail",
                "Surrégime : 3 tirs en cône", Tag.Projectile | Tag.Sort), HeroKind.Tireuse);
            all[61] = Only(Mutation(Ability.R, "r_catalyseur", "Catalyseur",
                "Surrégime : cumuls de statut doublés", Tag.Sort), HeroKind.Tireuse);

            // --- 2 mutations Dash, tous héros ---
            all[62] = Mutation(Ability.Dash, "dash_onde", "Onde de choc",
                "Dash : dégâts à l'arrivée", Tag.Hate);
            all[63] = Mutation(Ability.Dash, "dash_leurre", "Leurre",
                "Dash : un leurre attire les ennemis 2 s", Tag.Hate);

            // --- 4 amélorations de sorts du Sabreur ---
            all[64] = Only(Upgrade(Ability.Tir, "sab_allonge", "Allonge", "Taille : portée +20 %",
                Tag.Projectile), HeroKind.Sabreur);
            // The Sabreur gets one upgrade per ability slot (Tir, A, E and R), and none of them
            // uses a stat slot, including the Tir upgrade sab_allonge.
            all[65] = Only(Upgrade(Ability.A, "sab_fente", "Fente affûtée", "Fente : dégâts +40 %",
                Tag.Sort), HeroKind.Sabreur);
            all[66] = Only(Upgrade(Ability.E, "sab_tourbillon", "Vortex d'acier", "Tourbillon : dure 50 % de plus",
                Tag.Sort), HeroKind.Sabreur);
            all[67] = Only(Upgrade(Ability.R, "sab_ciel", "Ciel ouvert", "Lame céleste : durée +2 s",
                Tag.Sort), HeroKind.Sabreur);

            // --- 4 mutations Sabreur ---
            all[68] = Only(Mutation(Ability.Tir, "sab_saignee", "Saignée", "Taille : soin doublé",
                Tag.Projectile | Tag.Pv), HeroKind.Sabreur);
            // Each Sabreur mutation adds a second tag (Pv, Feu, Givre or Foudre) to its Projectile
            // or Sort tag.
            all[69] = Only(Mutation(Ability.A, "sab_fente_feu", "Fente brûlante", "Fente : la route brûle 3 s",
                Tag.Sort | Tag.Feu), HeroKind.Sabreur);
            all[70] = Only(Mutation(Ability.E, "sab_tourbillon_givre", "Tourbillon glacé",
                "Tourbillon : pose du Froid", Tag.Sort | Tag.Givre), HeroKind.Sabreur);
            all[71] = Only(Mutation(Ability.R, "sab_orage", "Lame d'orage",
                "Lame céleste : les lames posent Choc", Tag.Sort | Tag.Foudre), HeroKind.Sabreur);

            // --- améliorations et mutations de l'Astromancienne ---
            all[72] = Only(Upgrade(Ability.Tir, "astro_constellation", "Constellation", "Étoiles : +1 étoile",
                Tag.Projectile, Stat.ShotCount, 1.0f), HeroKind.Astromancienne);
            // For the Astromancienne, Invocatrice and Danseur, each block is four upgrades
            // followed by four mutations, each set in ability order Tir, A, E, R.
            all[73] = Only(Upgrade(Ability.A, "astro_impact", "Grand impact", "Météore : rayon +30 %",
                Tag.Sort | Tag.Zone), HeroKind.Astromancienne);
            all[74] = Only(Upgrade(Ability.E, "astro_pas", "Pas multiples", "Pas astral : +1 charge",
                Tag.Sort | Tag.Hate), HeroKind.Astromancienne);
            all[75] = Only(Upgrade(Ability.R, "astro_averse", "Averse", "Pluie d'étoiles : durée +2 s",
                Tag.Sort), HeroKind.Astromancienne);
            all[76] = Only(Mutation(Ability.Tir, "astro_givre", "Étoiles froides",
                "Étoiles : posent du Froid", Tag.Projectile | Tag.Givre), HeroKind.Astromancienne);
            all[77] = Only(Mutation(Ability.A, "astro_comete", "Comète",
                "Météore : le cratère brûle 3 s", Tag.Sort | Tag.Feu), HeroKind.Astromancienne);
            all[78] = Only(Mutation(Ability.E, "astro_sillage", "Sillage stellaire",
                "Pas astral : gerbe aussi à l'arrivée", Tag.Sort), HeroKind.Astromancienne);
            all[79] = Only(Mutation(Ability.R, "astro_orage", "Orage stellaire",
                "Pluie d'étoiles : pose Choc", Tag.Sort | Tag.Foudre), HeroKind.Astromancienne);

            // --- améliorations et mutations de l'Invocatrice ---
            all[80] = Only(Upgrade(Ability.Tir, "invoc_renard", "Renard de plus",
                "Renards : +1 renard", Tag.Invocation, Stat.ShotCount, 1.0f), HeroKind.Invocatrice);
            // invoc_meute (all[83]) has ability R but only Tag.Invocation. Like invoc_renard, it
            // reaches Automatismes in OrientationOf through that tag before any ability test.
            all[81] = Only(Upgrade(Ability.A, "invoc_crocs", "Crocs affûtés",
                "Ruée : dégâts +40 %", Tag.Sort | Tag.Invocation), HeroKind.Invocatrice);
            all[82] = Only(Upgrade(Ability.E, "invoc_cercle", "Grand cercle",
                "Sanctuaire : rayon +30 %", Tag.Sort | Tag.Zone), HeroKind.Invocatrice);
            all[83] = Only(Upgrade(Ability.R, "invoc_meute", "Grande meute", "Meute : +2 renards",
                Tag.Invocation), HeroKind.Invocatrice);
            all[84] = Only(Mutation(Ability.Tir, "invoc_braise", "Renards de braise",
                "Morsures : posent Brûlure", Tag.Invocation | Tag.Feu), HeroKind.Invocatrice);
            all[85] = Only(Mutation(Ability.A, "invoc_ruee_givre", "Ruée glacée",
                "Ruée : pose 2 cumuls de Froid", Tag.Sort | Tag.Givre), HeroKind.Invocatrice);
            all[86] = Only(Mutation(Ability.E, "invoc_mobile", "Sanctuaire mobile",
                "Sanctuaire : suit l'Invocatrice", Tag.Sort | Tag.Pv), HeroKind.Invocatrice);
            all[87] = Only(Mutation(Ability.R, "invoc_orage", "Meute d'orage",
                "Meute : morsures posent Choc", Tag.Invocation | Tag.Foudre), HeroKind.Invocatrice);

            // --- améliorations et mutations de la Danseuse ---
            all[88] = Only(Upgrade(Ability.Tir, "danse_eventail", "Double éventail", "Éventails : +1 éventail",
                Tag.Projectile, Stat.ShotCount, 1.0f), HeroKind.Danseur);
            all[89] = Only(Upgrade(Ability.A, "danse_lame", "Lame de vent", "Pas du vent : dégâts +40 %",
                Tag.Sort), HeroKind.Danseur);
            all[90] = Only(Upgrade(Ability.E, "danse_ouragan", "Ouragan", "Tornade : plus large, dure 1 s de plus",
                Tag.Sort | Tag.Zone), HeroKind.Danseur);
            all[91] = Only(Upgrade(Ability.R, "danse_bal", "Bal sans fin", "Danse des lames : durée +2 s",
                Tag.Sort | Tag.Hate), HeroKind.Danseur);
            all[92] = Only(Mutation(Ability.Tir, "danse_givre", "Vent glacé",
                "Éventails : posent du Froid", Tag.Projectile | Tag.Givre), HeroKind.Danseur);
            // danse_double_pas has only Tag.Hate and ability A, so OrientationOf reports it as
            // Sorts.
            all[93] = Only(Mutation(Ability.A, "danse_double_pas", "Double pas",
                "Pas du vent : rend une charge de dash", Tag.Hate), HeroKind.Danseur);
            all[94] = Only(Mutation(Ability.E, "danse_tornade_feu", "Tornade de feu",
                "Tornade : brûle", Tag.Sort | Tag.Feu), HeroKind.Danseur);
            all[95] = Only(Mutation(Ability.R, "danse_orage", "Danse d'orage",
                "Danse des lames : les ondes posent Choc", Tag.Sort | Tag.Foudre), HeroKind.Danseur);

            // --- 18 pierres d'angle ---
            all[96] = Keystone("conducteur", "Conducteur", "Les critiques du tir lancent un arc",
                Rarity.Rare, Tag.Projectile | Tag.Critique | Tag.Foudre, false,
                new Requirement { Path = Tag.Projectile | Tag.Critique, Tags = Tag.Foudre });
            // Each keystone builds its own inline Requirement. Which fields are set (Path, Tags,
            // Weapons, Elements or Card) varies by card; they are only stored here.
            all[97] = Keystone("cryo_munitions", "Cryo-munitions", "1 tir sur 3 pose 2 cumuls de Froid",
                Rarity.Rare, Tag.Projectile | Tag.Givre, false,
                new Requirement { Path = Tag.Projectile | Tag.Critique, Tags = Tag.Givre });
            // Balles traçantes is the only keystone limited to a hero, by wrapping the Keystone
            // result in Only.
            all[98] = Only(Keystone("balles_tracantes", "Balles traçantes",
                "Les tirs perçants posent Brûlure", Rarity.Rare, Tag.Projectile | Tag.Feu, false,
                new Requirement { Path = Tag.Projectile | Tag.Critique, Tags = Tag.Feu }), HeroKind.Tireuse);
            // Tempo is locked. Six keystones in this section pass locked as true: tempo, prisme,
            // colosse, second_souffle, verre_trempe and collecteur.
            all[99] = Keystone("tempo", "Tempo", "Après un dash : 3 tirs critiques",
                Rarity.Rare, Tag.Projectile | Tag.Critique, true,
                new Requirement { Path = Tag.Projectile | Tag.Critique });
            // Écho, Réaction en chaîne and Prisme are the Epic keystones; every other keystone
            // passes Rarity.Rare.
            all[100] = Keystone("echo", "Écho", "Tous les 4 sorts, le suivant part 2 fois",
                Rarity.Epic, Tag.Sort, false,
                new Requirement { Path = Tag.Sort | Tag.Hate });
            all[101] = Keystone("flux", "Flux", "Sort lancé : +12 % cadence 4 s, 3 cumuls",
                Rarity.Rare, Tag.Projectile | Tag.Sort, false,
                new Requirement { Path = Tag.Sort | Tag.Hate });
            all[102] = Keystone("recyclage", "Recyclage", "25 ennemis tués : sorts rechargés de 1 s",
                Rarity.Rare, Tag.Sort | Tag.Hate, false,
                new Requirement { Path = Tag.Sort | Tag.Hate });
            // arsenal_lie and surcadence set only a weapon count, 2 and 3, in their Requirement.
            all[103] = Keystone("arsenal_lie", "Arsenal lié", "Sorts +6 % par arme, armes +6 % par sort",
                Rarity.Rare, Tag.Sort | Tag.Arme, false,
                new Requirement { Weapons = 2 });
            all[104] = Keystone("protocole_essaim", "Protocole essaim",
                "Invocations : +25 % du tir et ses effets", Rarity.Rare,
                Tag.Projectile | Tag.Invocation, false,
                new Requirement { Tags = Tag.Invocation });
            all[105] = Keystone("surcadence", "Surcadence", "Surrégime : armes 30 % plus rapides",
                Rarity.Rare, Tag.Sort | Tag.Arme, false, new Requirement { Weapons = 3 });
            all[106] = Keystone("reaction_en_chaine", "Réaction en chaîne",
                "Un ennemi tué en feu explose", Rarity.Epic, Tag.Feu, false,
                new Requirement { Tags = Tag.Feu });
            all[107] = Keystone("bris_de_glace", "Bris de glace",
                "Cibles gelées : +100 % dégâts critiques", Rarity.Rare,
                Tag.Critique | Tag.Givre, false, new Requirement { Tags = Tag.Givre });
            all[108] = Keystone("prisme", "Prisme", "Un 3e élément déclenche toutes les réactions",
                Rarity.Epic, Tag.Feu | Tag.Givre | Tag.Foudre, true,
                new Requirement { Elements = 2 });
            all[109] = Keystone("colosse", "Colosse", "+1 % dégâts par 10 PV max au-dessus de 100",
                Rarity.Rare, Tag.Pv, true, new Requirement { Path = Tag.Pv | Tag.Armure });
            // Card names a required card by id, and "arme_epines" matches the Id given to all[19].
            all[110] = Keystone("epines_vives", "Épines vives",
                "Épines : critiques possibles, posent Choc", Rarity.Rare,
                Tag.Pv | Tag.Zone | Tag.Foudre, false, new Requirement { Card = "arme_epines" });
            all[111] = Keystone("second_souffle", "Second souffle",
                "Sous 30 % PV : dash rendu, +40 % vitesse", Rarity.Rare,
                Tag.Pv | Tag.Armure, true, new Requirement { Path = Tag.Pv | Tag.Armure });
            // An empty Requirement sets none of its fields, so all of them keep their defaults.
            all[112] = Keystone("verre_trempe", "Verre trempé", "PV max -30 %, dégâts +35 %",
                Rarity.Rare, Tag.None, true, new Requirement());
            all[113] = Keystone("collecteur", "Collecteur", "Gemme ramassée : +1 % dégâts pendant 5 s",
                Rarity.Rare, Tag.None, true, new Requirement());

            // --- améliorations du Calligraphe ---
            all[114] = Only(Upgrade(Ability.Tir, "cal_goutte", "Pinceau large", "Pinceau : +1 goutte",
                Tag.Projectile, Stat.ShotCount, 1.0f), HeroKind.Calligraphe);
            // The Calligraphe, Harmoniste and Marionnettiste each get four upgrades, one per
            // ability in order Tir, A, E, R, and no mutations in this array.
            all[115] = Only(Upgrade(Ability.A, "cal_trait", "Trait appuyé", "Trait : dégâts +40 %",
                Tag.Sort), HeroKind.Calligraphe);
            all[116] = Only(Upgrade(Ability.E, "cal_point", "Tache d'huile", "Point : rayon +30 %",
                Tag.Sort | Tag.Zone), HeroKind.Calligraphe);
            all[117] = Only(Upgrade(Ability.R, "cal_sceau", "Sceau impérial", "Sceaux : dégâts +30 %",
                Tag.Sort), HeroKind.Calligraphe);

            // --- améliorations de l'Harmoniste ---
            all[118] = Only(Upgrade(Ability.Tir, "harm_notes", "Arpège", "Notes : +1 note",
                Tag.Projectile, Stat.ShotCount, 1.0f), HeroKind.Harmoniste);
            all[119] = Only(Upgrade(Ability.A, "harm_accord", "Accord majeur", "Accord : dégâts et soin +40 %",
                Tag.Sort), HeroKind.Harmoniste);
            all[120] = Only(Upgrade(Ability.E, "harm_hymne", "Grande salle", "Hymne : rayon de l'aura +30 %",
                Tag.Sort | Tag.Zone), HeroKind.Harmoniste);
            all[121] = Only(Upgrade(Ability.R, "harm_crescendo", "Fortissimo", "Crescendo : +15 dégâts par Résonance",
                Tag.Sort), HeroKind.Harmoniste);

            // --- améliorations du Marionnettiste ---
            all[122] = Only(Upgrade(Ability.Tir, "mar_griffes", "Longues griffes", "Griffes : portée +25 %",
                Tag.Projectile), HeroKind.Marionnettiste);
            all[123] = Only(Upgrade(Ability.A, "mar_rappel", "Rappel brutal", "Rappel : dégâts +40 %",
                Tag.Sort), HeroKind.Marionnettiste);
            all[124] = Only(Upgrade(Ability.E, "mar_permut", "Double jeu", "Permutation : +1 charge",
                Tag.Sort | Tag.Hate), HeroKind.Marionnettiste);
            all[125] = Only(Upgrade(Ability.R, "mar_acier", "Acier trempé", "Fils d'acier : durée +2 s",
                Tag.Sort), HeroKind.Marionnettiste);

            // --- 16 Techniques, au niveau 5 ou 10 ---
            all[126] = Technique(Ability.R, "tech_tourelle", "Tourelle",
                "Surrégime : une tourelle tire avec toi 8 s", Tag.Projectile | Tag.Invocation,
                HeroKind.Tireuse, 10);
            // Technique takes the hero as an argument and applies Only itself, so these entries
            // need no wrapper.
            all[127] = Technique(Ability.A, "tech_mire", "Ligne de mire",
                "Critique de l'attaque : Tir perforant -0,5 s", Tag.Critique | Tag.Sort,
                HeroKind.Tireuse, 5);
            all[128] = Technique(Ability.A, "tech_fente_chaine", "Fente en chaîne",
                "Fente : tuer la recharge, 3 fois de suite", Tag.Sort,
                HeroKind.Sabreur, 10);
            all[129] = Technique(Ability.E, "tech_cyclone", "Œil du cyclone",
                "Tourbillon : aspire à 5 m, soigne par ennemi", Tag.Sort | Tag.Pv,
                HeroKind.Sabreur, 5);
            all[130] = Technique(Ability.A, "tech_meteores", "Pluie de météores",
                "Météore : 3 en ligne, 60 % chacun", Tag.Sort | Tag.Zone,
                HeroKind.Astromancienne, 10);
            all[131] = Technique(Ability.E, "tech_retour", "Pas de retour",
                "Pas astral : relancer dans les 3 s ramène", Tag.Sort | Tag.Hate,
                HeroKind.Astromancienne, 5);
            all[132] = Technique(Ability.A, "tech_kamikaze", "Renards kamikazes",
                "Ruée : les renards explosent puis reviennent", Tag.Sort | Tag.Invocation,
                HeroKind.Invocatrice, 10);
            all[133] = Technique(Ability.E, "tech_lien", "Lien spirituel",
                "Sanctuaire : morsures x2, chacune soigne", Tag.Invocation | Tag.Pv,
                HeroKind.Invocatrice, 5);
            all[134] = Technique(Ability.Tir, "tech_suspendu", "Éventail suspendu",
                "Éventails : tournent 0,8 s en fin de course", Tag.Projectile,
                HeroKind.Danseur, 5);
            all[135] = Technique(Ability.E, "tech_errante", "Tornade errante",
                "Tornade : avance vers le curseur", Tag.Sort | Tag.Zone,
                HeroKind.Danseur, 10);
            all[136] = Technique(Ability.R, "tech_parfaite", "Geste parfait",
                "Deux signes en moins de 1 s : sceau x1,6", Tag.Sort,
                HeroKind.Calligraphe, 10);
            // Each of the eight heroes here gets two techniques, one unlocking at level 5 and one
            // at level 10; which of the pair comes first varies.
            all[137] = Technique(Ability.Tir, "tech_encre", "Encre profonde",
                "Encre : 5 marques, +10 % à l'attaque chacune", Tag.Projectile,
                HeroKind.Calligraphe, 5);
            all[138] = Technique(Ability.A, "tech_canon", "Canon",
                "Accord : rejoué sur les 2 temps suivants", Tag.Sort,
                HeroKind.Harmoniste, 5);
            all[139] = Technique(Ability.E, "tech_choeur", "Chœur",
                "Hymne : le précédent reste actif", Tag.Sort,
                HeroKind.Harmoniste, 10);
            all[140] = Technique(Ability.A, "tech_explosif", "Pantin explosif",
                "Rappel : le pantin explose à l'arrivée", Tag.Sort | Tag.Zone,
                HeroKind.Marionnettiste, 5);
            all[141] = Technique(Ability.E, "tech_croises", "Fils croisés",
                "Permutation : un fil reste tendu 4 s", Tag.Sort | Tag.Invocation,
                HeroKind.Marionnettiste, 10);

            // --- 8 fusions ---
            all[142] = Fusion("fusion_rafale", "Rafale infinie",
                "Critique : +3 % de cadence 3 s, cumul 15", "cadence", "precision",
                Orientation.Auto, Tag.Critique | Tag.Projectile);
            // Each fusion recipe names two passive ids. DemoKit expands each ingredient to five
            // copies, because passives have MaxLevel 5.
            all[143] = Fusion("fusion_execution", "Coup de grâce",
                "L'attaque achève sous 12 % des PV, hors boss", "puissance", "brutalite",
                Orientation.Auto, Tag.Critique | Tag.Projectile);
            all[144] = Fusion("fusion_sablier", "Sablier",
                "Sorts A et E : un sur trois sans recharge", "hate", "persistance",
                Orientation.Sorts, Tag.Hate | Tag.Sort);
            all[145] = Fusion("fusion_litanie", "Litanie",
                "Sort lancé : sorts +12 % pendant 5 s, 5 fois", "hate", "amplitude",
                Orientation.Sorts, Tag.Sort);
            all[146] = Fusion("fusion_horlogerie", "Horlogerie",
                "Armes et invocations 35 % plus rapides", "cadence", "persistance",
                Orientation.Automatismes, Tag.Invocation | Tag.Arme);
            all[147] = Fusion("fusion_moisson", "Moisson",
                "Toutes les 40 gemmes, tes armes tirent", "aimant", "puissance",
                Orientation.Automatismes, Tag.Arme);
            // Libre is passed explicitly for the two Pv fusions; HasOrient makes OrientationOf
            // return it without looking at their tags.
            all[148] = Fusion("fusion_jade", "Cœur de jade",
                "Soins x2, le surplus devient un bouclier", "vitalite", "regeneration",
                Orientation.Libre, Tag.Pv);
            all[149] = Fusion("fusion_belier", "Bélier",
                "En course, ton contact repousse et blesse", "blindage", "velocite",
                Orientation.Libre, Tag.Pv | Tag.Armure);

            // --- 2 cartes de débordement ---
            all[150] = Overflow("surcharge_degats", "Surcharge offensive", "+2 % dégâts", Stat.DamagePct, 0.02f);
            // Both overflow cards give 0.02 of a percentage stat per pick, with no level cap.
            all[151] = Overflow("surcharge_pv", "Surcharge vitale", "+2 % PV", Stat.MaxHpPct, 0.02f);

            // Every slot from 0 to 151 is assigned above, so the returned array holds no null
            // entries.
            return all;
        }
    }
}
