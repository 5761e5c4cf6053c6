/*
 * Lists every string the menus can put on screen and holds the menus' per-screen state, small view
 * records and refresh routines for the skill tree, the options page and key rebinding. Texts
 * yields fixed literals first, then strings built from hero kits, hero guides, skill tree nodes
 * and the other text sources, so glyph coverage follows the same data the screens draw from.
 * RefreshDetail fills the node panel and then calls RefreshPreview, which keeps a per-node line
 * cache that is only cleared when _detailStamp moves past _previewStamp. RefreshNode,
 * RefreshOptions and SetText compare against the last written state before touching UI elements,
 * so they can be called every frame. StartRebind sets _rebinding and hands a callback to the input
 * reader, and that callback clears it again, assigns the key, reapplies the bindings and bumps
 * Settings.KeysVersion.
 */
using System.Collections.Generic;
using MySwarm.App;
using MySwarm.Meta;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;


namespace MySwarm.Presentation
{
    /// Whole-screen menus: main menu, hero pick, skill tree, options, game over.
    public sealed partial class Menus : MonoBehaviour
    {
        // Every string we place on screen, so a build can make sure the TMP font
        // asset has glyphs for all of it (see Glyphs.Ensure). Keeping the list in
        // the UI's own class means adding a page string cannot silently miss it.
        public static System.Collections.Generic.IEnumerable<string> Texts()
        {
            // Text that is built at run time is covered by listing its fixed fragments, sometimes
            // run together in one string. For example, "Rang / Acquis par rang Complet Demande :
            // Prix : Éclats. Il en manque ." holds every word RefreshDetail joins around numbers
            // and node names, and "+0123456789 Éclats" adds the digits. Glyph coverage depends
            // only on which characters appear, so phrase boundaries do not matter.
            string[] fixedTexts = new string[] {
                "MYSWARM",
                "Jouer", "Arbre de compétences", "Options", "Quitter",
                "ÉCLATS", "VAGUE MAX", "RUNS", "NIV",
                "TAB", "Carte", "Toi", "Ennemis", "Élites", "Boss", "Expérience", "Coffres",
                "TU ES TOMBÉ", "RUN ABANDONNÉE",
                "Pause", "Reprendre", "Abandonner la run", "Confirmer l'abandon",
                PauseHint, DemoPauseHint,
                "VAGUE", "TEMPS", "NIVEAU", "ÉLIMINÉS", "ÉLITES", "BOSS",
                "Rejouer", "Menu", "Tu es tombé", "Run abandonnée",
                "+0123456789 Éclats", "Vagues Boss Élites",
                "Nouveau record : vague ", "Éclats disponibles : ",
                "Réinitialiser", "Confirmer", "Retour",
                "Rang / Acquis par rang Complet Demande : Prix : Éclats. Il en manque .",
                "Clic ou Entrée pour acheter.",
                "AFFICHAGE", "SON", "CONFORT", "TOUCHES",
                "Résolution", "Mode", "Synchro verticale", "Limite d'images",
                "Échelle de rendu", "Volume", "Volume général", "Effets", "Musique",
                "Qualité", "Flashs", "Nombres de dégâts", "Couleurs",
                "Haute", "Basse", "Activés", "Adoucis", "Affichés", "Masqués",
                "Standard", "Daltonisme", "Secousses d'écran", "Touches par défaut",
                "Appuie sur une touche",
                "Échap pour annuler. Une touche déjà prise échange les deux actions.",
                "Le jeu calcule toujours 60 ticks par seconde.",
                "Basse : ni ombres ni anticrénelage, pour les petites configs.",
                "Adoucis : les éclairs des coups et des explosions perdent leur éclat.",
                "Chacun voit ses dégâts. Les coups rapprochés s'additionnent.",
                "Daltonisme : ennemis orange, élites jaune pâle, équipe sans rouge ni vert.",
                "Plein écran exclusif", "Fenêtre", "Plein écran fenêtré",
                "Activée", "Coupée", "Activées", "Coupées", "Suit l'écran",
                "images/s", "Sans limite", "x %",
                "Enregistrement impossible : la progression de cette session sera perdue.",
                "Sauvegarde abîmée : la copie de secours a été reprise.",
                "Sauvegarde illisible : nouveau profil. L'ancien fichier est gardé à côté.",
                // Key names, via Glyphs.Ensure.
                "ESPACE MAJ D CTRL ALT GR VERR RETOUR HAUT BAS GAUCHE DROITE CLIC M SOURIS 4 5 PAV",
                "Seconde chance", "Invincible 2 s", "Prête", "Bannir",
                "Relancer (Tab) : ", "Départ armé : choisis ton arme",
                "Clic ou touches 1 à 4",
                "Cette carte ne sortira plus de la run. Reste .",
                "Tire d'autres cartes. Reste .",
                // Hero kits.
                "+", "STATS", "ARMES ET SORTS", "Évoluée", "Niv. ",
                // Damage screen.
                "DÉGÂTS", "SOURCE", "PART", "TUÉS", "au total", "Aucun dégât infligé.",
                // Inventory previews and evolution notes (signs are separate).
                "-,%/ x m s", "EFFET", "ACTUEL", "SUIVANT", "ACQUIS",
                // Hero pick.
                "Choix du héros", "Valider", "Héros", "PV", "VITESSE", "PORTÉE", "Contact",
                // Guide screen.
                "DIFFICULTÉ /3", "AUTO", "CHOIX DU HÉROS", "STYLE DE JEU", "CONSEIL",
                "SORTS", "RECHARGE", "ÉCHAP", "ENTRÉE", "Jouer", "m/s",
                // Seat codes.
                "0123456789 / ,",
                // Lobby copy.
                "SALON", "JOUEURS", "CODE DE LA PARTIE", "HÔTE", "TOI",
                "CHANGER DE HÉROS", "Changer de héros", "PLACE LIBRE",
                "EN ATTENTE D'UN JOUEUR", "ARBRE",
                "Attente de l'hôte", "Lancer la run", "Quitter le salon", "Fermer la partie ?",
                "Partie sur Internet : donne ce code à tes amis.",
                "Réseau local : tes amis doivent être sur le même réseau que toi.",
                "Connexion au salon...",
                "Une run est en cours : retour au salon à la fin.",
                "Lance quand tout le monde est là. Jusqu'à 4 joueurs.",
                "L'hôte lance la run. Tu peux encore changer de héros et d'arbre.",
            };
            // Literals are yielded in array order, repeats included: "Jouer" is listed twice, and
            // nothing here removes duplicates.
            for (int i = 0; i < fixedTexts.Length; i++)
                yield return fixedTexts[i];
            // Damage labels: ids 1..20, "Ennemis" and "Boss" are already listed.
            for (byte i = 1; i < 21; i++)
                yield return DamageSources.Name((DamageSource)i);
            // HeroKits.All and HeroGuide.All are read with the same index k, so the two tables
            // must list heroes in the same order. HeroGuide.All must also hold at least
            // HeroKits.Count entries, or the indexing throws.
            for (int k = 0; k < HeroKits.Count; k++)
            {
                HeroInfo info = HeroKits.All[k];
                // The plain name, its upper-case form and the upper-case role are joined into one
                // string. Upper-casing changes the characters, for example é becomes É, and
                // screens that print names in capitals need those glyphs too.
                yield return info.Name + info.Name.ToUpperInvariant() + info.Role.ToUpperInvariant();
                yield return info.Style;
                for (int j = 0; j < info.AbilityNames.Length; j++)
                    yield return info.AbilityNames[j] + " " + info.AbilityTexts[j];
                // The guide row is taken by the same k as the kit. Its traits are yielded
                // upper-cased only, and its tip and ability texts as they stand.
                HeroGuide guide = HeroGuide.All[k];
                foreach (string trait in guide.Traits)
                    yield return trait.ToUpperInvariant();
                yield return guide.Tip;
                foreach (AbilityGuide ability in guide.Abilities)
                {
                    yield return ability.Text;
                    foreach (HeroFact fact in ability.Facts)
                        yield return fact.Label + " " + fact.Value;
                }
                // Cooldown texts are asked for slots 1, 2 and 3, three calls per hero; slot 0 is
                // not requested.
                for (int j = 1; j < 4; j++)
                    yield return HeroGuide.Cooldown(info.Kind, j);
            }
            foreach (string name in HeroGuide.DifficultyNames)
                yield return name;
            foreach (string name in HeroGuide.KindNames)
                yield return name;
            // Only the upper-case form of each short hero name is yielded; the mixed-case spelling
            // from HeroShortNames is not.
            foreach (string name in HeroShortNames)
                yield return name.ToUpperInvariant();
            // The loop is bounded by BranchCount rather than BranchNames.Length, so BranchNames
            // needs at least BranchCount entries.
            for (int i = 0; i < SkillTree.BranchCount; i++)
                yield return SkillTree.BranchNames[i].ToUpperInvariant();
            for (int i = 0; i < SkillTree.All.Length; i++)
            {
                yield return SkillTree.All[i].Name;
                yield return SkillTree.All[i].Text;
            }
            // PreviewTexts walks every node at every rank, which covers the before/after numbers
            // the tree preview can show.
            foreach (string text in PreviewTexts())
                yield return text;
            foreach (string text in LibraryTexts())
                yield return text;
            foreach (string text in InventoryTexts())
                yield return text;
            // Inventory chips ("Évoluée", "Niv. ", "EFFET" and "ACTUEL" are already listed).
            yield return "Inventaire ÉVOLUE AVEC ÉVOLUE RECETTE FUSION "
                + "Niveau : évolution prête fusion prête Évolution prête : "
                + "choisis une carte Fusion prête";
            // Evolution and fusion lines.
            yield return "Évolution de Fusion de deux stats au prochain tirage évolue Fusion de et";
            foreach (string section in HomeTexts())
                yield return section;
            foreach (string note in PatchTexts())
                yield return note;
            foreach (string label in HeroLevelTexts())
                yield return label;
            // Both mission-completion texts are yielded, followed by every KeyMap name used for
            // action labels.
            yield return MissionDoneText;
            yield return MissionsDoneText;
            for (int i = 0; i < KeyMap.Names.Length; i++)
                yield return KeyMap.Names[i];
        }

        /// <summary>
        /// For each node it raises that node alone from rank 0 to MaxRank, with every other node at
        /// 0, and yields the preview lines TreePreview.Lines writes for each rank. For example, a
        /// node with MaxRank 3 is asked four times, at ranks 0, 1, 2 and 3. A null Before joins as
        /// empty text, as C# concatenation treats null strings.
        /// </summary>
        static IEnumerable<string> PreviewTexts()
        {
            // Everything the preview can print, for every node and every rank.
            CardLine[] lines = new CardLine[TreePreview.MaxLines];
            // The rank vector starts all zero and is shared across nodes; only the node being
            // walked is ever nonzero.
            int[] ranks = new int[SkillTree.All.Length];
            for (int node = 0; node < SkillTree.All.Length; node++)
            {
                // Card is null for nodes that have no card. Only card nodes add their rank-1 text
                // and their rarity and family names.
                CardDef card = TreePreview.Card(node);
                if (card != null)
                    yield return card.TextAt(1) + Hud.RarityNames[(int)card.Rarity]
                        + Hud.FamilyNames[(int)card.Family];
                for (int rank = 0; rank <= SkillTree.All[node].MaxRank; rank++)
                {
                    ranks[node] = rank;
                    // One buffer of MaxLines entries is reused for every call; count tells how
                    // many of its entries were written this time.
                    int count = TreePreview.Lines(ranks, node, lines);
                    for (int i = 0; i < count; i++)
                        yield return lines[i].Label + lines[i].Before + lines[i].After;
                }
                // The node is put back to rank 0 so the next node's preview is not affected by
                // this one's ranks.
                ranks[node] = 0;
            }
        }

        /// <summary>
        /// The "-1", "-2" and int.MinValue starting values below are chosen so they cannot equal
        /// the first real value compared against them. That forces the first refresh of each screen
        /// to write, for example _invShownCard starts at -2 while _invCard uses -1. The float
        /// timestamps start at -10, well before the first frame.
        /// </summary>
        readonly List<Item> _libGuideItems = new List<Item>();
        float _heroNameRoom = 860f;
        /// <summary>
        /// Three entries each, in the same order as StatCaptions.
        /// </summary>
        readonly float[] _heroStatShown = new float[3];
        readonly float[] _heroStatTarget = new float[3];
        /// <summary>
        /// One lift value per hero, indexed like HeroKits.All.
        /// </summary>
        readonly float[] _heroCardLift = new float[HeroKits.Count];
        int _heroShown = -1;
        float _homeOpenAt = -10f;
        float _homeWidth = -1f;
        int _shardsShown = -1;
        float _shardsPopAt = -10f;
        int _missionStamp = int.MinValue;
        float _missionFloatAt = -10f;
        int _invCard = -1;
        int _invShownCard = -2;
        int _invStamp = int.MinValue;
        int _invShownStamp = int.MinValue;
        int _libHero = -1;
        int _libCard = -1;
        int _libShownCard = -2;
        int _libFocus = -1;
        int _libReveal = -1;
        float _libScrollShown = -1f;
        float _libMaxShown = -1f;
        readonly List<int> _libGuideCards = new List<int>();
        /// <summary>
        /// One World slot per hero, indexed like HeroKits.All.
        /// </summary>
        readonly World[] _libWorlds = new World[HeroKits.Count];
        // The sidebar text is plain data per card, so hovering back and forth
        // does not rebuild the strings.
        readonly CardLine[][] _libLineCache = new CardLine[Cards.All.Length][];
        /// <summary>
        /// Holds how many cached lines each card has; the array is indexed like Cards.All, as the
        /// line cache is.
        /// </summary>
        readonly int[] _libLineCount = new int[Cards.All.Length];
        int _libStamp = int.MinValue;
        float _lobbyTintAt = -10f;
        float _seatWidth = 420f;
        int _lobbyKind = -1;
        string _shownNetEnd = "";
        int _patchShown = -1;
        int _patchFocus = -1;
        /// <summary>
        /// Thirteen page slots. OptionHint treats index 3 as the options page.
        /// </summary>
        readonly Page[] _pages = new Page[13];
        /// <summary>
        /// Preview lines per skill tree node. Each array is allocated on first use and kept, while
        /// _previewCount marks which ones are valid in the current pass.
        /// </summary>
        readonly CardLine[][] _previewCache = new CardLine[SkillTree.All.Length][];
        readonly int[] _previewCount = new int[SkillTree.All.Length];
        int _previewStamp = -1;
        int _treeStamp = -1;
        /// <summary>
        /// -1 means the detail panel is hidden (RefreshDetail hides it for any negative node), so
        /// the starting value -2 differs from both a real node and "hidden".
        /// </summary>
        int _detailNode = -2;
        int _detailStamp = -1;
        float _treeWidth = -1f;
        /// <summary>
        /// -1 while no rebind is waiting. Otherwise it holds the KeyAction index being rebound,
        /// which is also the index into _keyValues and _keyBoxes.
        /// </summary>
        int _rebinding = -1;
        /// <summary>
        /// Twenty-one slots, enough for damage source ids 0 through 20.
        /// </summary>
        readonly int[] _dmgOrder = new int[21];

        /// <summary>
        /// Eight colours, one per hero in HeroKits order, like HeroFaces and HeroShortNames.
        /// </summary>
        public static readonly UnityEngine.Color[] HeroColors = new UnityEngine.Color[]
        {
            new UnityEngine.Color(0.4f, 0.9f, 1f),
            new UnityEngine.Color(1f, 0.38f, 0.33f),
            new UnityEngine.Color(0.68f, 0.6f, 1f),
            new UnityEngine.Color(0.3f, 0.95f, 0.84f),
            new UnityEngine.Color(0.56f, 1f, 0.62f),
            new UnityEngine.Color(1f, 0.8f, 0.36f),
            new UnityEngine.Color(1f, 0.56f, 0.8f),
            new UnityEngine.Color(0.84f, 0.48f, 1f),
        };
        // Where each hero's face sits in its art, as a fraction of the image.
        static readonly UnityEngine.Vector2[] HeroFaces = new UnityEngine.Vector2[] {
            new UnityEngine.Vector2(0.45f, 0.23f),
            new UnityEngine.Vector2(0.66f, 0.245f),
            new UnityEngine.Vector2(0.53f, 0.267f),
            new UnityEngine.Vector2(0.66f, 0.31f),
            new UnityEngine.Vector2(0.556f, 0.232f),
            new UnityEngine.Vector2(0.625f, 0.242f),
            new UnityEngine.Vector2(0.585f, 0.265f),
            new UnityEngine.Vector2(0.625f, 0.175f),
        };
        // Main menu, hero pick and options, reusing the tree's item model: hover
        // and focus on the same parts, clicks and the wheel per item, arrows and
        // WASD across the list and -/+ on sliders and choices.
        static readonly string[] HeroShortNames = new string[]
            { "Tireuse", "Sabreur", "Astromancienne", "Invocatrice", "Danseur", "Calligraphe", "Harmoniste", "Marionnettiste" };
        /// <summary>
        /// The labels for the three hero stats, in the order of _heroStatShown and _heroStatTarget.
        /// </summary>
        static readonly string[] StatCaptions = new string[] { "PV", "VITESSE", "PORTÉE" };
        /// <summary>
        /// The three spell actions, in the order Spell, Double, Ultimate.
        /// </summary>
        static readonly MySwarm.Meta.KeyAction[] HeroSpellKeys = new MySwarm.Meta.KeyAction[]
            { MySwarm.Meta.KeyAction.Spell, MySwarm.Meta.KeyAction.Double,
              MySwarm.Meta.KeyAction.Ultimate };
        static readonly UnityEngine.Color Night = new UnityEngine.Color(0.016f, 0.024f, 0.06f, 1f);
        static readonly UnityEngine.Color BackdropTint = new UnityEngine.Color(0.24f, 0.25f, 0.32f, 1f);
        static readonly UnityEngine.Color CardRest = new UnityEngine.Color(0.46f, 0.49f, 0.6f, 1f);
        static readonly UnityEngine.Color StripRest = new UnityEngine.Color(0.02f, 0.03f, 0.08f, 0.92f);
        static readonly UnityEngine.Color UltGold = new UnityEngine.Color(1f, 0.84f, 0.4f);
        static readonly UnityEngine.Vector2 ArtFocus = new UnityEngine.Vector2(0.56f, 0.56f);
        static readonly UnityEngine.Vector2 WideArtFocus = new UnityEngine.Vector2(0.54f, 0.5f);
        /// <summary>
        /// Three mission tiers; the colours line up by index with TierClasses (easy, medium, hard).
        /// </summary>
        static readonly UnityEngine.Color[] TierColors = new UnityEngine.Color[]
        {
            new UnityEngine.Color(0.4f, 0.9f, 1f),
            new UnityEngine.Color(1f, 0.84f, 0.4f),
            new UnityEngine.Color(1f, 0.5f, 0.78f),
        };
        static readonly UnityEngine.Color Gold = new UnityEngine.Color(1f, 0.84f, 0.4f);
        static readonly string[] TierClasses =
            { "mission--easy", "mission--medium", "mission--hard" };
        /// <summary>
        /// Four inventory section titles.
        /// </summary>
        static readonly string[] InvSectionNames = { "ARMES ET ÉVOLUTIONS", "STATS", "SORTS",
            "CLÉS DE VOÛTE ET FUSIONS" };
        static readonly string[] InvStateNames = new string[]
            { "À construire", "Prête", "Prise", "Fermée" };
        /// <summary>
        /// Seven library filters; the last entry is the evolution guide rather than a card family.
        /// </summary>
        static readonly string[] LibFamilyNames = new string[]
            { "Toutes", "Passifs", "Armes", "Sorts", "Clés de voûte", "Légendaires",
              "Guide des évolutions" };
        /// <summary>
        /// Display names and style classes for the three library card states, matched by index;
        /// LibTile.State starts at -1, which matches neither.
        /// </summary>
        static readonly string[] LibStateNames = new string[] { "Découverte", "Jamais prise", "Verrouillée" };
        static readonly string[] LibStateClasses = new string[] { "lib-mark--seen", "lib-mark--never", "lib-mark--locked" };
        static readonly string[] LibTagNames = new string[]
            { "Projectile", "Critique", "Sort", "Hâte", "Invocation", "Arme", "Feu", "Givre", "Foudre",
              "PV", "Armure", "Zone" };
        static readonly UnityEngine.Color LibLockedTint = new UnityEngine.Color(0.45f, 0.5f, 0.6f);
        static readonly UnityEngine.Color SeatLine = new UnityEngine.Color(0.93f, 0.96f, 1f, 0.22f);
        static readonly UnityEngine.Color SeatEmptyLine = new UnityEngine.Color(0.93f, 0.96f, 1f, 0.12f);
        static readonly UnityEngine.Color WaitFill = new UnityEngine.Color(0.1f, 0.13f, 0.24f, 1f);
        static readonly UnityEngine.Color PreviewTint = new UnityEngine.Color(0.4f, 0.9f, 1f);
        static readonly UnityEngine.Color SparkTint = new UnityEngine.Color(0.4f, 0.9f, 1f);
        static readonly UnityEngine.Color LineOff = new UnityEngine.Color(0.36f, 0.42f, 0.52f, 0.7f);
        static readonly UnityEngine.Color LineOn = new UnityEngine.Color(0.4f, 0.9f, 1f, 0.95f);

        /// <summary>
        /// UI handles for one mission line. State starts at -1 so the first refresh always restyles
        /// it.
        /// </summary>
        sealed class MissionRow
        {
            public Item Item;
            public Plate Root, Icon, Reward;
            public GlyphElement Glyph;
            public ArtPanel Face;
            public Label Text, Count, Scope, RewardText;
            public Meter Bar;
            public int State = -1;
        }

        /// <summary>
        /// One inventory tile. ShownLevel at -1 makes the first refresh write the level label.
        /// </summary>
        sealed class InvTile
        {
            public Item Item;
            public Plate Root, Icon;
            public CardIcon Glyph;
            public Label Level;
            public bool Visible = true;
            public int ShownLevel = -1;
            public int Section;
        }

        sealed class InvRow
        {
            public VisualElement Root;
            public Plate Chip;
            public CardIcon Icon;
            public Label Name, Level, Result, State;
        }

        sealed class LibTile
        {
            public Item Item;
            public Plate Root;
            public Plate Icon;
            public Plate Mark;
            public CardIcon Glyph;
            public int State = -1;
            public bool Visible = true;
        }

        sealed class SeatCard
        {
            public Item Item;
            public Plate Root, EmptyMark, Mark, Host, You, Change;
            public ArtPanel Art;
            public VisualElement Empty, Player, Hero;
            public Plate[] Pips;
            public Label Name, Role, HeroName, DiffText, Tree, Level;
            public bool Present;
            public int Kind = -1;
            public float ChangeAt = -10f;
            public float JoinAt = -10f;
        }

        // A text field. Keys arrive through UI Toolkit instead of the game's
        // input actions, so a chat message never goes through the keymap.
        sealed class Field
        {
            public Label Value;
            public string Text = "";
            public int Max;
            public string Placeholder;
            public System.Func<char, char> Filter;
            public System.Action Changed;
            public System.Action Enter;
        }

        /// <summary>
        /// Focus is an index into Items. Readers such as OptionHint check that Items is not empty
        /// before using it.
        /// </summary>
        sealed class Page
        {
            public VisualElement Root;
            public readonly List<Item> Items = new List<Item>();
            public int Focus;
            public bool Linear;
            public bool ByKeys;
            public bool Shown = true;
        }

        /// <summary>
        /// A menu entry. Activate handles a click or confirm, and Adjust takes a signed step for
        /// sliders and choices. Off greys the entry out, as RefreshOptions does with the frame cap
        /// while vertical sync is on.
        /// </summary>
        sealed class Item
        {
            public VisualElement Root;
            public int Node = -1;
            public System.Action Activate;
            public System.Action<int> Adjust;
            public VisualElement Less, Clip;
            public Label Value;
            public VisualElement KeyBox;
            public bool Off;
            public Field Field;
            public bool Quiet;
        }

        sealed class PreviewLine
        {
            public VisualElement Root;
            public Label Label, Before, After;
            public GlyphElement Arrow;
        }

        /// <summary>
        /// Last drawn state and rank of a tree node, both -1 at start so RefreshNode always paints
        /// it once.
        /// </summary>
        sealed class NodeView
        {
            public VisualElement Root;
            public VisualElement[] Pips;
            public Label Cost;
            public int State = -1;
            public int Rank = -1;
        }

        sealed class DamageRow
        {
            public VisualElement Root;
            public Label Name, Value, Share, Kills;
            public Meter Bar;
            public string Tone;
        }

        sealed partial class TreeLines : VisualElement
        {
            /// <summary>
            /// UI Toolkit calls Draw through generateVisualContent whenever this element's mesh
            /// must be regenerated, for example after MarkDirtyRepaint.
            /// </summary>
            public TreeLines() { generateVisualContent += Draw; }
            float _refWidth;
            int[] _ranks;
        }

        void RefreshNode(Profile p, int n)
        {
            NodeView v = _nodes[n];
            NodeDef def = SkillTree.All[n];
            int rank = p.Ranks[n];
            BuyCheck check = SkillTree.Check(p, n);
            // State and rank together answer both visuals: a maxed node owns
            // every pip, so it changes rank where it changes state.
            int state = (int)check + (rank > 0 ? 8 : 0);
            // Nothing has changed since the last paint, so no class list or label is touched.
            if (state == v.State && rank == v.Rank) return;
            v.State = state;
            v.Rank = rank;
            v.Root.EnableInClassList("node--owned", rank > 0);
            v.Root.EnableInClassList("node--maxed", check == BuyCheck.Complete);
            v.Root.EnableInClassList("node--open", check == BuyCheck.Open);
            v.Root.EnableInClassList("node--poor", check == BuyCheck.NotEnough);
            v.Root.EnableInClassList("node--locked", check == BuyCheck.Locked);
            // Pip r is lit when r < rank, so rank 2 lights the first two pips.
            for (int r = 0; r < v.Pips.Length; r++)
                v.Pips[r].EnableInClassList("node-pip--on", r < rank);
            // Costs is indexed by the current rank, which gives the price of the next rank. It is
            // not read when the node is complete, where rank can equal the number of costs.
            v.Cost.text = check == BuyCheck.Complete ? "" : def.Costs[rank].ToString();
        }

        void RefreshDetail(Profile p, int node)
        {
            // A negative node hides the panel and ends the refresh, leaving the previous texts in
            // place.
            _detail.EnableInClassList("hidden", node < 0);
            if (node < 0) return;
            NodeDef def = SkillTree.All[node];
            int rank = p.Ranks[node];
            _detailName.text = def.Name;
            // Multi-rank nodes read "Rang 2 / 5" at rank 2 of 5. Single-rank nodes show "Acquis"
            // once bought and nothing before.
            _detailRank.text = def.MaxRank > 1
                ? "Rang " + rank + " / " + def.MaxRank
                : (rank > 0 ? "Acquis" : "");
            _detailText.text = def.MaxRank > 1 ? def.Text + " par rang" : def.Text;
            string state;
            bool warn = false;
            switch (SkillTree.Check(p, node))
            {
                case BuyCheck.Complete:
                    state = def.MaxRank > 1 ? "Complet" : "";
                    break;
                case BuyCheck.Locked:
                    // A locked node names its parent node as the requirement.
                    state = "Demande : " + SkillTree.All[def.Parent].Name;
                    warn = true;
                    break;
                case BuyCheck.NotEnough:
                    // The shortfall is the next cost minus current shards. For example, a cost of
                    // 120 with 45 shards reads "Il en manque 75."
                    state = "Prix : " + def.Costs[rank] + " Éclats. Il en manque " + (def.Costs[rank] - p.Shards) + ".";
                    warn = true;
                    break;
                default:
                    state = "Prix : " + def.Costs[rank] + " Éclats. Clic ou Entrée pour acheter.";
                    break;
            }
            _detailState.text = state;
            _detailState.EnableInClassList("detail-state--warn", warn);
            // The preview is refreshed on every detail refresh, so it always matches the node
            // shown in the panel.
            RefreshPreview(p, node);
        }

        // What buying this node actually changes, from the same books as the run.
        // Stat and spell nodes have no card, so the effect shows as "now / next".
        void RefreshPreview(Profile p, int node)
        {
            // Every node's card and attainable lines are fixed, so the strip is
            // built once per pass instead of once per hover, and cleared only
            // when a pass starts.
            if (_previewStamp != _detailStamp)
            {
                // A new detail stamp starts a new pass. Every count is reset to -1 ("not built"),
                // while the arrays themselves are kept for reuse.
                _previewStamp = _detailStamp;
                for (int i = 0; i < _previewCount.Length; i++) _previewCount[i] = -1;
            }
            if (_previewCount[node] < 0)
            {
                if (_previewCache[node] == null)
                    _previewCache[node] = new CardLine[TreePreview.MaxLines];
                // Lines are built from the profile's real ranks, so they reflect current progress,
                // not just this node.
                _previewCount[node] = TreePreview.Lines(p.Ranks, node, _previewCache[node]);
            }
            CardLine[] lines = _previewCache[node];
            int count = _previewCount[node];
            NodeDef def = SkillTree.All[node];
            CardDef card = TreePreview.Card(node);
            // ">=" also counts a rank above MaxRank as maxed.
            bool maxed = p.Ranks[node] >= def.MaxRank;
            UnityEngine.Color tint = card != null
                ? Hud.RarityColors[(int)card.Rarity] : PreviewTint;
            _preview.SetTint(tint);
            _previewTitle.style.color = tint;
            if (card != null)
            {
                string family = Hud.FamilyNames[(int)card.Family];
                // An empty family name leaves only the rarity, without the three-space gap.
                _previewTitle.text = family.Length > 0
                    ? Hud.RarityNames[(int)card.Rarity] + "   " + family
                    : Hud.RarityNames[(int)card.Rarity];
                _previewText.text = card.TextAt(1);
            }
            else
            {
                _previewTitle.text = "EFFET";
                // Cardless nodes label their column "SUIVANT" until maxed, then "ACQUIS", where
                // the "now" column is also hidden.
                _previewNext.text = maxed ? "ACQUIS" : "SUIVANT";
            }
            _previewText.EnableInClassList("hidden", card == null);
            // The "now" label shows only for cardless nodes that still have a rank to buy.
            _previewNow.EnableInClassList("hidden", card != null || maxed);
            _previewNext.EnableInClassList("hidden", card != null);
            for (int i = 0; i < _previewLines.Length; i++)
            {
                PreviewLine line = _previewLines[i];
                bool show = i < count;
                line.Root.EnableInClassList("hidden", !show);
                if (!show) continue;
                // A null Before marks a line with no change. For such lines the old value and the
                // arrow are hidden and only the final value shows.
                bool has = lines[i].Before != null;
                line.Label.text = lines[i].Label;
                line.After.text = lines[i].After;
                line.Before.text = has ? lines[i].Before : "";
                line.Before.EnableInClassList("hidden", !has);
                line.Arrow.EnableInClassList("hidden", !has);
                // Lines whose kind is not Static get the "moved" style.
                line.Root.EnableInClassList("preview-line--moved", lines[i].Kind != LineKind.Static);
            }
        }

        void RefreshOptions()
        {
            Settings s = _loop.Settings;
            // Every value goes through SetText, so a frame with no setting changes writes no
            // labels.
            SetText(_optResolution.Value, s.ResolutionText);
            SetText(_optMode.Value, s.ModeText);
            SetText(_optVSync.Value, s.VSyncText);
            SetText(_optFps.Value, s.FpsCapText);
            SetText(_optScale.Value, s.RenderScaleText);
            SetText(_optQuality.Value, s.QualityText);
            SetText(_optVolume.Value, s.VolumeText);
            SetText(_optEffects.Value, s.EffectsText);
            SetText(_optMusic.Value, s.MusicText);
            SetText(_optShake.Value, s.ShakeText);
            SetText(_optFlashes.Value, s.FlashesText);
            SetText(_optNumbers.Value, s.DamageNumbersText);
            SetText(_optPalette.Value, s.PaletteText);
            // With vertical sync on, the frame cap has no say.
            bool vsync = s.O.VSync;
            // The item and its style are only updated when the vsync state differs from what the
            // item already shows.
            if (vsync != _optFps.Off)
            {
                _optFps.Off = vsync;
                _optFps.Root.EnableInClassList("menu-item--off", vsync);
            }
            MySwarm.Meta.Options options = _loop.Profile.Options;
            for (int i = 0; i < _keyValues.Length; i++)
            {
                // The slot being rebound shows the prompt, and the others show the key label for
                // their current binding path.
                SetText(_keyValues[i], i == _rebinding
                    ? "Appuie sur une touche"
                    : InputReader.KeyLabel(KeyMap.PathOf(options, (MySwarm.Meta.KeyAction)i)));
                _keyBoxes[i].EnableInClassList("option-key--wait", i == _rebinding);
            }
            // While a rebind waits, the hint explains cancel and swap; otherwise it depends on the
            // focused option.
            SetText(_optionsHint, _rebinding >= 0
                ? "Échap pour annuler. Une touche déjà prise échange les deux actions."
                : OptionHint());
        }

        string OptionHint()
        {
            Page page = _pages[3];
            // With no items there is no focus, so the default tick-rate hint is returned.
            Item focused = page.Items.Count > 0 ? page.Items[page.Focus] : null;
            if (focused == _optQuality)
                return "Basse : ni ombres ni anticrénelage, pour les petites configs.";
            if (focused == _optFlashes)
                return "Adoucis : les éclairs des coups et des explosions perdent leur éclat.";
            if (focused == _optNumbers)
                return "Chacun voit ses dégâts. Les coups rapprochés s'additionnent.";
            if (focused == _optPalette)
                return "Daltonisme : ennemis orange, élites jaune pâle, équipe sans rouge ni vert.";
            return "Le jeu calcule toujours 60 ticks par seconde.";
        }

        void StartRebind(int action)
        {
            // The waiting slot is recorded before the rebind starts, so the next RefreshOptions
            // shows its prompt.
            _rebinding = action;
            _loop.Input.BeginRebind(path =>
            {
                _rebinding = -1;
                // _rebinding and _skipInput are reset before any early return, so a cancelled or
                // refused key leaves the menu in the same state as a successful one.
                _skipInput = 2;
                // A null path means no key was chosen, and the bindings are left unchanged.
                if (path == null) return;
                MySwarm.Meta.Options options = _loop.Profile.Options;
                // If KeyMap.Assign refuses the path, the live bindings are not reapplied and the
                // version does not change.
                if (!KeyMap.Assign(options, (MySwarm.Meta.KeyAction)action, path)) return;
                _loop.Input.ApplyKeys(options);
                // Raising KeysVersion marks the key bindings as changed for any code that compares
                // versions.
                _loop.Settings.KeysVersion++;
            });
        }

        void ResetKeys()
        {
            MySwarm.Meta.Options options = _loop.Profile.Options;
            // Defaults are written into the profile's options first, then pushed to the input
            // reader, then the version is raised, in the same order as a single rebind.
            KeyMap.Reset(options);
            _loop.Input.ApplyKeys(options);
            _loop.Settings.KeysVersion++;
        }

        // Writes the label only when its text changes.
        static void SetText(Label label, string text)
        {
            // Skipping equal strings avoids assigning label text again on every frame.
            if (label.text != text) label.text = text;
        }

        static void Place(VisualElement e, Rect r)
        {
            // Copies the rectangle into the element's left, top, width and height style values, in
            // pixels.
            e.style.left = r.x;
            e.style.top = r.y;
            e.style.width = r.width;
            e.style.height = r.height;
        }
        static VisualElement Box(VisualElement parent, string classes)
        {
            // Ignored picking lets pointer events pass through to whatever lies behind this box.
            VisualElement e = new VisualElement { pickingMode = PickingMode.Ignore };
            AddClasses(e, classes);
            parent.Add(e);
            return e;
        }
        static Plate Panel(VisualElement parent, string classes)
        {
            // Unlike Box and Text, a Plate keeps its default picking mode, so it can receive the
            // pointer.
            Plate p = new Plate();
            AddClasses(p, classes);
            parent.Add(p);
            return p;
        }
        static Label Text(VisualElement parent, string classes, string text = "")
        {
            Label l = new Label(text);
            l.pickingMode = PickingMode.Ignore;
            AddClasses(l, classes);
            parent.Add(l);
            return l;
        }
        static void AddClasses(VisualElement e, string classes)
        {
            // Classes are split on single spaces, and the empty pieces left by doubled spaces are
            // skipped. For example, "a  b" adds "a" and "b".
            foreach (string c in classes.Split(' '))
                if (c.Length > 0) e.AddToClassList(c);
        }
    }
}
