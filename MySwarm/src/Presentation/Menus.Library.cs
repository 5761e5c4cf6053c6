/*
 * Fills the card library's detail panel and builds and refreshes the multiplayer lobby page. For
 * the library, FillLibDetail reads the selected card from Cards.All. It sets tints and French
 * texts, then asks LibLines for preview rows. LibLines runs the card in a separate World with
 * spawning off and fire held, and caches the rows per card until a stamp of hero and skill ranks
 * changes. HowToGet, NeedsText and the small string helpers compose the "how to get it" text, and
 * LibraryTexts enumerates every string the library can produce. BuildLobby creates the lobby page
 * once, LayoutLobby sizes it on geometry changes, ShowLobby resets the seat state, and
 * RefreshLobby compares session seats against that state to animate joins and hero swaps.
 */
using System;
using System.Collections.Generic;
using MySwarm.App;
using MySwarm.Meta;
using MySwarm.Net;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation;

// Same sub-menus as the old immediate-mode version, re-drawn with UI Toolkit: the real fonts,
// cards that can fan out and spin, and layout that shares the framework the pause menu uses.
//
// The card library lists every card prototype in the game, with what a run would actually do
// with it for the hero you have picked. None of it touches a simulation you are playing: a
// separate world is opened for the preview, so every upgrade can be shown at once.
public sealed partial class Menus : MonoBehaviour
{
    /// <summary>
    /// _libShownCard is recorded before the early return, so a cleared selection (_libCard below
    /// zero) is remembered too.
    /// </summary>
    private void FillLibDetail()
    {
        _libShownCard = _libCard;
        if (_libCard < 0) return;
        var p = _loop.Profile;
        var def = Cards.All[_libCard];
        // For a hero-reserved card this is its owner, otherwise the profile's hero; it drives the
        // icon, the preview lines and the demo note.
        var kind = DemoHero(def);
        // The Rarity enum is cast to an index into Hud.RarityColors, so the enum order and the
        // array order must agree.
        var rarity = Hud.RarityColors[(int)def.Rarity];

        // The backing, the classification band and the icon case repeat the card's own rarity.
        _libDetail.SetTint(rarity);
        _libBand.SetFill(rarity);
        _libIconBox.SetTint(rarity);

        _libIcon.Show(_libCard, kind);
        // A locked card is shown greyed.
        _libIcon.Tint = _libTiles[_libCard].State == LibLocked ? LibLockedTint : Color.white;
        var family = Hud.FamilyNames[(int)def.Family];
        // With an empty family name only the rarity shows; otherwise the rarity and family are
        // separated by three spaces.
        SetText(_libRarity, family.Length > 0 ? Hud.RarityNames[(int)def.Rarity] + "   " + family
                                              : Hud.RarityNames[(int)def.Rarity]);
        SetText(_libName, def.Name);
        MarkGuide(_libCard);

        // What this is and how it behaves.
        var state = _libTiles[_libCard].State;
        SetText(_libState, LibStateNames[state].ToUpperInvariant());
        _libState.EnableInClassList("lib-state--seen", state == LibSeen);
        _libState.EnableInClassList("lib-state--locked", state == LibLocked);
        SetText(_libText, def.TextAt(1));
        SetText(_libOrient, "Orientation : " + Cards.OrientationNames[(int)Cards.OrientationOf(def)]);
        SetText(_libLevel, LibLevelText(def));
        var owner = default(HeroKind);
        // OnlyFor reports whether the card is reserved and writes the owner; owner is only
        // meaningful when it returns true.
        var only = def.OnlyFor(out owner);
        SetText(_libHeroLine, only ? "Réservée à " + HeroKits.Of(owner).Name : "Tous les héros");

        // What this run would actually do with it for the hero you have picked, at every level up
        // to five.
        var heroTag = HeroKits.Of(kind).Name.ToUpperInvariant();
        // The hero tag shows only for reserved cards, although the rows below always come from the
        // preview hero.
        SetText(_libLinesHero, only ? heroTag : "");
        _libLinesHero.style.color = HeroColors[(int)kind];
        // LibLines must run before _libLineCache is read just below, because it allocates that
        // card's array on first view.
        var rows = LibLines(_libCard, kind);
        // With no preview rows the header is hidden as well.
        _libLinesHead.EnableInClassList("hidden", rows == 0);
        var lines = _libLineCache[_libCard];
        // Rows at or past the count are hidden, so rows left over from a previous card never show.
        for (var i = 0; i < _libLines.Length; i++)
        {
            var row = _libLines[i];
            var show = i < rows;
            row.Root.EnableInClassList("hidden", !show);
            if (!show) continue;
            // A row with a Before value shows "before, arrow, after"; without one it shows only
            // the After value.
            var moved = lines[i].Before != null;
            SetText(row.Label, lines[i].Label);
            SetText(row.After, lines[i].After);
            SetText(row.Before, moved ? lines[i].Before : "");
            row.Before.EnableInClassList("hidden", !moved);
            row.Arrow.EnableInClassList("hidden", !moved);
            // The moved class follows the line's Kind, independently of whether a Before value
            // exists.
            row.Root.EnableInClassList("preview-line--moved", lines[i].Kind != 0);
        }

        // How to come by it, and what the try shows.
        var node = LibNode(def);
        // The tree hint appears only for a locked card that some skill tree node unlocks.
        var gated = state == LibLocked && node >= 0;
        var parent = node >= 0 ? SkillTree.All[node].Parent : -1;
        // parentMissing is true when the node has a parent with zero ranks; for example, a parent
        // index of 3 with p.Ranks[3] == 0 adds the "Demande d'abord" sentence.
        SetText(_libHow, HowToGet(def, gated ? node : -1, gated && parent >= 0 && p.Ranks[parent] == 0));
        SetText(_libTryNote, DemoNote(def, kind));
    }

    // A card reserved for one hero is previewed with that hero, any other with the one you picked.
    private HeroKind DemoHero(CardDef def)
    {
        var owner = default(HeroKind);
        return def.OnlyFor(out owner) ? owner : _loop.Profile.Hero;
    }

    /// <summary>
    /// Filter index 0 or any unknown value matches every card; 5 matches any Legendary whatever its
    /// family, and Fusion cards only pass through 0 or 5.
    /// </summary>
    private static bool LibMatches(CardDef def, int family)
    {
        switch (family)
        {
            case 1: return def.Family == CardFamily.Stat || def.Family == CardFamily.Filler;
            case 2: return def.Family == CardFamily.Weapon || def.Family == CardFamily.Evolution;
            case 3:
                return def.Family == CardFamily.Power || def.Family == CardFamily.Mutation ||
                       def.Family == CardFamily.Mastery;
            case 4: return def.Family == CardFamily.Synergy;
            case 5: return def.Rarity == Rarity.Legendary;
            default: return true;
        }
    }

    // The skill tree node that unlocks this card, or -1.
    private static int LibNode(CardDef def)
    {
        // The first node that unlocks this card id wins.
        for (var i = 0; i < SkillTree.All.Length; i++)
        {
            var node = SkillTree.All[i];
            if (node.Effect == NodeEffect.UnlockCard && node.Card == def.Id) return i;
        }
        return -1;
    }

    // 0: seen, 1: not seen yet, 2: locked.
    private static int LibState(Profile p, CardDef def)
    {
        // The hero-level lock is checked first and applies only to reserved cards with an
        // UnlockLevel; a Locked card with no tree node always stays locked.
        var owner = default(HeroKind);
        if (def.UnlockLevel > 0 && def.OnlyFor(out owner) && p.HeroLevel(owner) < def.UnlockLevel) return LibLocked;
        if (def.Locked)
        {
            var node = LibNode(def);
            if (node < 0 || p.Ranks[node] == 0) return LibLocked;
        }
        return p.Seen.Contains(def.Id) ? LibSeen : LibNever;
    }

    /// <summary>
    /// A MaxLevel of int.MaxValue means unlimited retakes; 1 or less reads as unique, with an extra
    /// note for mutations.
    /// </summary>
    private static string LibLevelText(CardDef def)
    {
        if (def.MaxLevel == int.MaxValue) return "Se reprend sans limite";
        if (def.MaxLevel > 1) return def.MaxLevel + " niveaux";
        return def.Family != CardFamily.Mutation ? "Unique" : "Unique, une mutation par capacité";
    }

    /// <summary>
    /// The family decides the main sentence; when a node index is given, the tree unlock text and
    /// any parent requirement are put before it.
    /// </summary>
    private static string HowToGet(CardDef def, int node, bool parentMissing)
    {
        string how;
        switch (def.Family)
        {
            case CardFamily.Weapon:
            {
                how = Odds(def.Rarity);
                if (def.Weapon >= 0)
                {
                    // Card.Evolutions maps a weapon slot to evolution card indices, and
                    // Card.StatOf gives the stat card each one needs.
                    var evolutions = Card.Evolutions[def.Weapon];
                    how += " Au niveau 5, elle évolue avec une stat au niveau 5 : ";
                    // The first name gets no separator, the last gets " ou ", and the others get
                    // ", ". Three evolutions read "A (X), B (Y) ou C (Z)".
                    for (var i = 0; i < evolutions.Length; i++)
                        how += (i == 0 ? "" : i == evolutions.Length - 1 ? " ou " : ", ") +
                               Cards.All[Card.StatOf(evolutions[i])].Name + " (" + Cards.All[evolutions[i]].Name + ")";
                    how += ".";
                }
                break;
            }
            case CardFamily.Evolution:
            {
                // The weapon comes from this card's weapon slot, and the stat from this card's own
                // index in Cards.All.
                var weapon = Cards.All[Card.Weapon[def.Weapon]];
                var stat = Cards.All[Card.StatOf(Cards.IndexOf(def.Id))];
                how = "Monter " + weapon.Name + " et " + stat.Name +
                      " au niveau 5 : proposée d'office. Une seule évolution par arme, " +
                      stat.Name + " n'en ouvre qu'une.";
                break;
            }
            case CardFamily.Fusion:
            {
                var first = Cards.All[Cards.IndexOf(def.Recipe[0])];
                var second = Cards.All[Cards.IndexOf(def.Recipe[1])];
                // If both ingredients share a MaxLevel of 5 the text says "au niveau 5"; if they
                // differ it says "au maximum".
                var level = first.MaxLevel == second.MaxLevel ? "au niveau " + first.MaxLevel : "au maximum";
                how = "Monter " + first.Name + " et " + second.Name + " " + level + " : proposée d'office.";
                break;
            }
            case CardFamily.Mastery:
            {
                var owner = default(HeroKind);
                // The return value is ignored; owner is filled for the ability name and stays
                // default for a card that isn't reserved.
                def.OnlyFor(out owner);
                how = "Change la façon de jouer " + AbilityName(owner, def.Ability) + ". " + Odds(def.Rarity);
                // The unlock level sentence is placed before the gameplay sentence.
                if (def.UnlockLevel > 0)
                    how = "Débloquée au niveau " + def.UnlockLevel + " " + HeroOf(owner) + ". " + how;
                break;
            }
            case CardFamily.Synergy:
            {
                var needs = NeedsText(in def.Needs);
                // A synergy with no requirements gets only the odds sentence.
                how = (needs.Length > 0 ? "Proposée quand le build " + needs + ". " : "") + Odds(def.Rarity);
                break;
            }
            case CardFamily.Filler:
                how = "Proposée quand il ne reste plus d'autre carte à prendre.";
                break;
            default:
                how = Odds(def.Rarity);
                break;
        }
        if (node < 0) return how;

        var tree = SkillTree.All[node];
        // Costs[0] is the node's first-rank price in Éclats.
        var unlock = "À débloquer dans l'arbre : " + tree.Name + ", " + tree.Costs[0] + " Éclats.";
        if (parentMissing) unlock += " Demande d'abord " + SkillTree.All[tree.Parent].Name + ".";
        return unlock + " " + how;
    }

    // "du Chevalier", "de la Sorcière", "de l'Archer": the hero's name with its French article.
    private static string HeroOf(HeroKind kind)
    {
        var name = HeroKits.Of(kind).Name;
        // The prefixes are cut by their own length (3 for "Le " and "La ", 2 for "L'"), and a name
        // without an article just gets "de ".
        if (name.StartsWith("Le ")) return "du " + name.Substring(3);
        return "de " + (name.StartsWith("La ") ? "la " + name.Substring(3) :
                        name.StartsWith("L'") ? "l'" + name.Substring(2) : name);
    }

    private static string Odds(Rarity rarity)
    {
        // Every rarity other than Common and Rare falls to the boss chest sentence.
        switch (rarity)
        {
            case Rarity.Common: return "Tirages de niveau et coffres.";
            case Rarity.Rare: return "Tirages de niveau, plus souvent en coffre.";
            default: return "Surtout dans les coffres de boss.";
        }
    }

    private static string AbilityName(HeroKind kind, Ability ability)
    {
        var kit = HeroKits.Of(kind);
        // Primary through Ultimate map to kit.AbilityNames 0 to 3; Dash has a fixed name and any
        // other ability gets a generic one.
        switch (ability)
        {
            case Ability.Primary: return kit.AbilityNames[0];
            case Ability.Secondary: return kit.AbilityNames[1];
            case Ability.Utility: return kit.AbilityNames[2];
            case Ability.Ultimate: return kit.AbilityNames[3];
            case Ability.Dash: return "le dash";
            default: return "un sort";
        }
    }

    /// <summary>
    /// Clauses are added in a fixed order: path, tags, weapons, elements, card. They are joined
    /// with "et", and an empty requirement yields "".
    /// </summary>
    private static string NeedsText(in Requirement r)
    {
        var parts = new List<string>();
        if (r.Path != Tag.None)
        {
            // A path tag found in Paths.All uses that path's name; otherwise its tag names are
            // joined with "ou".
            var path = Array.IndexOf(Paths.All, r.Path);
            var name = path >= 0 ? Paths.Names[path] : TagList(r.Path, "ou");
            parts.Add("suit la voie " + name + " (2 cartes " + TagList(r.Path, "ou") + ")");
        }
        if (r.Tags != Tag.None) parts.Add("a une carte " + TagList(r.Tags, "et une carte"));
        if (r.Weapons > 0) parts.Add("a " + r.Weapons + " armes");
        if (r.Elements > 0) parts.Add("a " + r.Elements + " éléments parmi Feu, Givre et Foudre");
        if (r.Card != null)
        {
            var card = Cards.IndexOf(r.Card);
            // A required card id not found in Cards.All adds no clause.
            if (card >= 0) parts.Add("a " + Cards.All[card].Name);
        }
        return JoinWords(parts, "et");
    }

    private static string TagList(Tag tags, string last)
    {
        var names = new List<string>();
        for (var i = 0; i < LibTagNames.Length; i++)
            if (((int)tags & (1 << i)) != 0) names.Add(LibTagNames[i]);
        return JoinWords(names, last);
    }

    // "a, b et c".
    private static string JoinWords(List<string> parts, string last)
    {
        // A single part is returned as it is, with no separator.
        if (parts.Count == 0) return "";
        var text = parts[0];
        for (var i = 1; i < parts.Count; i++)
            text += (i == parts.Count - 1 ? " " + last + " " : ", ") + parts[i];
        return text;
    }

    /// <summary>
    /// The setup phrase depends on the family; only Stat and Weapon cards quote their MaxLevel.
    /// </summary>
    private static string DemoNote(CardDef def, HeroKind kind)
    {
        string setup;
        switch (def.Family)
        {
            case CardFamily.Evolution:
            case CardFamily.Fusion:
                setup = "recette et carte déjà prises";
                break;
            case CardFamily.Stat:
            case CardFamily.Weapon:
                setup = "carte au niveau " + def.MaxLevel;
                break;
            case CardFamily.Filler:
                setup = "carte prise 5 fois";
                break;
            default:
                setup = "carte déjà prise";
                break;
        }
        return "Démo avec " + HeroKits.Of(kind).Name + ", vague 4, " + setup + ". Rien n'est gagné.";
    }

    // The preview lines for a card, cached until the picked hero or the skill tree changes.
    private int LibLines(int card, HeroKind kind)
    {
        // The stamp folds the profile's hero and every rank with a factor of 31. Hero 1 with ranks
        // [2, 0] gives (1*31+2)*31+0 = 1023. It reads Profile.Hero, not the kind argument.
        var ranks = _loop.Profile.Ranks;
        var stamp = (int)_loop.Profile.Hero;
        for (var i = 0; i < ranks.Length; i++) stamp = stamp * 31 + ranks[i];
        if (stamp != _libStamp)
        {
            _libStamp = stamp;
            // On a new stamp every cached world and count is dropped; the line arrays are kept and
            // refilled.
            for (var i = 0; i < _libWorlds.Length; i++) _libWorlds[i] = null;
            for (var i = 0; i < _libLineCount.Length; i++) _libLineCount[i] = -1;
        }
        // A count of -1 means not computed yet.
        if (_libLineCount[card] >= 0) return _libLineCount[card];
        if (_libLineCache[card] == null) _libLineCache[card] = new CardLine[4];

        World demo;
        // Fusion and Evolution cards get a fresh world started with their recipe on each
        // computation; every other card shares one cached world per hero kind.
        if (NeedsRecipe(Cards.All[card]))
            demo = OpenLibWorld(ranks, kind, RecipeOf(card));
        else
        {
            var k = (int)kind;
            if (_libWorlds[k] == null) _libWorlds[k] = OpenLibWorld(ranks, kind, null);
            demo = _libWorlds[k];
        }
        // CardLines fills the card's four-entry array and returns how many entries it wrote; that
        // count is cached.
        _libLineCount[card] = demo.CardLines(card, _libLineCache[card]);
        return _libLineCount[card];
    }

    private static bool NeedsRecipe(CardDef def)
    {
        return def.Family == CardFamily.Fusion || def.Family == CardFamily.Evolution;
    }

    // The card's demo kit without its last entry.
    private static string[] RecipeOf(int card)
    {
        // The kit must have at least one entry, since an empty kit makes the array length negative
        // and the allocation throws.
        var kit = Cards.DemoKit(card);
        var recipe = new string[kit.Length - 1];
        Array.Copy(kit, recipe, recipe.Length);
        return recipe;
    }

    private static World OpenLibWorld(int[] ranks, HeroKind kind, string[] cards)
    {
        // The preview world has no spawner, holds fire and unlocks everything; the given ranks are
        // then applied through SkillTree.Apply.
        var config = new SimConfig { SpawnerEnabled = false, HoldFire = true, Kind = kind, UnlockAll = true };
        SkillTree.Apply(ranks, config);
        config.StartCards = cards;
        // The cast picks the World constructor overload that takes HeroStats.
        return new World(config, (HeroStats)null);
    }

    // The texts the game owns that the library can put on a card.
    private static IEnumerable<string> LibraryTexts()
    {
        // UI labels and the ten digits are packed into a single string.
        yield return "Bibliothèque Découvertes 0123456789 / Essayer EFFET EN RUN COMMENT L'OBTENIR Orientation : Réservée à Tous les héros Tous";
        yield return "Entrée ou second clic sur la carte choisie : l'essayer";
        yield return "Clic sur une case : sa fiche. Second clic : l'essayer " +
            "Une arme au niveau et une stat au niveau : son évolution";
        foreach (var t in GuideTexts()) yield return t;
        for (var i = 0; i < LibFamilyNames.Length; i++) yield return LibFamilyNames[i];
        for (var i = 0; i < LibStateNames.Length; i++) yield return LibStateNames[i];
        for (var i = 0; i < Cards.OrientationNames.Length; i++) yield return Cards.OrientationNames[i];
        // These texts use an all-zero rank array and their own per-hero worlds, not the profile or
        // _libWorlds.
        var ranks = new int[SkillTree.All.Length];
        var lines = new CardLine[4];
        var worlds = new World[HeroKits.Count];
        for (var c = 0; c < Cards.All.Length; c++)
        {
            var def = Cards.All[c];
            yield return LibLevelText(def);
            yield return HowToGet(def, -1, false);
            var node = LibNode(def);
            // The parent flag is passed whenever a parent exists, so the variant with the parent
            // sentence is produced too.
            if (node >= 0) yield return HowToGet(def, node, SkillTree.All[node].Parent >= 0);
            for (var k = 0; k < HeroKits.Count; k++)
            {
                var kind = (HeroKind)(byte)k;
                // Heroes the card isn't for are skipped.
                if (!def.For(kind)) continue;
                yield return DemoNote(def, kind);
                World demo;
                if (NeedsRecipe(def))
                    demo = OpenLibWorld(ranks, kind, RecipeOf(c));
                else
                {
                    if (worlds[k] == null) worlds[k] = OpenLibWorld(ranks, kind, null);
                    demo = worlds[k];
                }
                var count = demo.CardLines(c, lines);
                for (var i = 0; i < count; i++)
                    yield return lines[i].Label + lines[i].Before + lines[i].After;
            }
        }
    }

    /// <summary>
    /// Built once: backdrop, glow and motes first, then header, code zone, buttons, hint and seats.
    /// Positions are set later by LayoutLobby.
    /// </summary>
    private void BuildLobby()
    {
        var page = NewPage(View.Lobby, "menu--heroes menu--lobby");
        var root = page.Root;

        _lobbyBack = new ArtPanel();
        _lobbyBack.AddToClassList("fill");
        _lobbyBack.Tint = BackdropTint;
        root.Add(_lobbyBack);

        _lobbyGlow = new HeroGlow();
        root.Add(_lobbyGlow);
        _lobbyMotes = new HeroMotes();
        root.Add(_lobbyMotes);

        // SALON uses the same header classes as MENU and HEROS, so it sits in the same place.
        _lobbyHead = Box(root, "hs-head");
        Text(_lobbyHead, "hs-title display", "SALON");
        _lobbyCount = Text(_lobbyHead, "hs-count bold-i", "");
        _lobbyStreak = Panel(root, "hs-title-streak");

        _lobbyCodeBox = Box(root, "lb-code-zone");
        var code = Panel(_lobbyCodeBox, "lb-code");
        Text(code, "hs-caption", "CODE DE LA PARTIE");
        _lobbyCode = Text(code, "lb-code-text display", "");
        _lobbyMode = Text(_lobbyCodeBox, "lb-mode hint", "");

        _lobbyButtons = Box(root, "lb-buttons");
        var startWrap = Box(_lobbyButtons, "lb-start-wrap");
        _startGlow = Panel(startWrap, "hs-play-glow");
        // The start button is the first button added to the page, and RefreshLobby treats focus
        // index 0 as this button.
        _startItem = AddButton(page, startWrap, "Lancer la run", () => _loop.StartNetRun(),
            out _startText, "hs-play lb-start");
        _startItem.Quiet = true;
        AddButton(page, _lobbyButtons, "Changer de héros", OpenHeroes, "lb-button");
        AddButton(page, _lobbyButtons, "Arbre de compétences", () => Open(View.Tree), "lb-button");
        AddButton(page, _lobbyButtons, "Quitter le salon", LeaveLobby, out _leaveText, "lb-button");

        _lobbyHint = Text(root, "lb-hint hint", "");

        _lobbySeats = Box(root, "lb-seats");
        // One seat card per NetSession.MaxPlayers slot.
        _seats = new SeatCard[NetSession.MaxPlayers];
        for (var i = 0; i < _seats.Length; i++) _seats[i] = BuildSeat(page);

        // The layout is recomputed from the root's new width each time its geometry changes.
        root.RegisterCallback<GeometryChangedEvent>(e => LayoutLobby(e.newRect.width));
    }

    private SeatCard BuildSeat(Page page)
    {
        var c = new SeatCard();
        c.Root = Panel(_lobbySeats, "lb-seat");
        // A seat is only focusable when it shows your own character; activating it opens the
        // hero picker.
        c.Item = new Item { Root = c.Root, Activate = OpenHeroes, Off = true };
        page.Items.Add(c.Item);

        // The same painting as the title's hero showcase. Shaded RGB, because tinting a slanted
        // image would multiply in its transparent corners and draw ragged edges across the card.
        c.Art = new ArtPanel();
        c.Art.AddToClassList("fill");
        c.Art.Slant = SeatSlant;
        c.Art.SetShade(Alpha(Night, 0.78f), 0.26f, Alpha(Night, 0.97f), 0.5f);
        c.Root.Add(c.Art);

        c.Empty = Box(c.Root, "lb-empty");
        c.EmptyMark = Panel(c.Empty, "lb-empty-mark");
        Text(c.Empty, "lb-empty-title bold-i", "PLACE LIBRE");
        Text(c.Empty, "hs-caption lb-empty-text", "EN ATTENTE D'UN JOUEUR");

        c.Player = Box(c.Root, "lb-player");
        var head = Box(c.Player, "lb-player-row");
        c.Mark = Panel(head, "lb-mark");
        c.Name = Text(head, "lb-player-name bold-i", "");
        // The role badges are not seat-coloured: every seat can show HÔTE or TOI.
        var badges = Box(c.Player, "lb-badges");
        c.Host = Panel(badges, "lb-badge lb-badge--host");
        Text(c.Host, "lb-badge-text bold-i", "HÔTE");
        c.You = Panel(badges, "lb-badge lb-badge--you");
        Text(c.You, "lb-badge-text bold-i", "TOI");
        c.Change = Panel(badges, "lb-badge lb-badge--change");
        Text(c.Change, "lb-badge-text bold-i", "CHANGER DE HÉROS");

        c.Hero = Box(c.Root, "lb-hero");
        c.Role = Text(c.Hero, "lb-role bold-i", "");
        c.HeroName = Text(c.Hero, "lb-hero-name display", "");
        // Difficulty, level and tree run along one row instead of stacking.
        var under = Box(c.Hero, "lb-hero-under");
        var diff = Panel(under, "hs-diff lb-diff");
        // Three difficulty pips, matching the three Panel calls in the loop.
        c.Pips = new Plate[3];
        for (var i = 0; i < 3; i++) c.Pips[i] = Panel(diff, "hs-diff-pip");
        c.DiffText = Text(diff, "hs-diff-text bold-i", "");
        var level = Panel(under, "lb-tree");
        Text(level, "lb-tree-caption", "NIVEAU");
        c.Level = Text(level, "lb-tree-value bold-i", "");
        var tree = Panel(under, "lb-tree");
        Text(tree, "lb-tree-caption", "ARBRE");
        c.Tree = Text(tree, "lb-tree-value bold-i", "");
        return c;
    }

    private void LayoutLobby(float width)
    {
        // A NaN width or one under 100 is skipped and the previous layout kept.
        if (float.IsNaN(width) || width < 100) return;
        var span = Mathf.Min(width, HeroSpanMax);
        // Any width beyond HeroSpanMax is split evenly; if the width exceeds it by 400, inset is
        // 200 and the header sits at 260.
        var inset = (width - span) * 0.5f;
        _lobbyHead.style.left = inset + 60;
        _lobbyStreak.style.left = inset + 56;
        _lobbyCodeBox.style.right = inset + 56;
        _lobbyButtons.style.right = inset + 56;
        _lobbyHint.style.left = inset + 60;
        _lobbyGlow.PanelLeft = width * .72f;

        var n = _seats.Length;
        // The width is the span minus 112 of margin and the gaps, shared between seats and clamped
        // between 240 and SeatWidthMax; the whole row is then centred.
        _seatWidth = Mathf.Clamp((span - 112 - SeatGap * (n - 1)) / n, 240, SeatWidthMax);
        var row = _seatWidth * n + SeatGap * (n - 1);
        _lobbySeats.style.left = (width - row) * 0.5f;
        for (var i = 0; i < n; i++)
        {
            var s = _seats[i];
            s.Root.style.width = _seatWidth;
            s.Root.style.marginRight = i < n - 1 ? SeatGap : 0;
            // Seat width changed, so each hero name is refitted.
            FitSeatName(s);
        }
    }

    // A long hero name outgrows a slanted card; shrink the font so it fits the seat width.
    private void FitSeatName(SeatCard c)
    {
        var n = c.HeroName.text;
        if (string.IsNullOrEmpty(n)) return;
        // For a seat 384 wide, a 10-letter name gives (384-64)/(10*0.64) = 50, and 20 letters give
        // 25; 50 is the cap.
        c.HeroName.style.fontSize = Mathf.Min(50, (_seatWidth - 64) / (n.Length * .64f));
    }

    private void ShowLobby()
    {
        // This timestamp gates the join and swap sounds in RefreshLobby.
        _lobbyOpenAt = Time.unscaledTime;
        for (var i = 0; i < _seats.Length; i++)
        {
            _seats[i].Present = false;
            // -2 differs from every value RefreshLobby can compute (-1 for empty, or a hero
            // index), so the first refresh calls ShowSeatHero on every seat.
            _seats[i].Kind = -2;
            _seats[i].ChangeAt = _seats[i].JoinAt = -10f;
        }
        // -1 makes the next refresh reload the backdrop and start its tint at the target colour.
        _lobbyKind = -1;
    }

    // Leaving asks for a second press within three seconds.
    private void LeaveLobby()
    {
        // The first press only arms the confirmation; a press before _leaveArmedUntil leaves the
        // game and sets the sub-view to Multi.
        if (Time.unscaledTime < _leaveArmedUntil) { _loop.LeaveGame(); _sub = View.Multi; }
        else _leaveArmedUntil = Time.unscaledTime + ConfirmSeconds;
    }

    private void RefreshLobby(Page page)
    {
        var s = _loop.Session;
        if (s == null) return;

        var now = Time.unscaledTime;
        // The flag turns true only SumXpFill seconds after ShowLobby, so seats filled on opening
        // play no sound.
        var animating = now - _lobbyOpenAt > SumXpFill;

        SetText(_lobbyCode, s.Code);
        SetText(_lobbyMode, s.Online ? "Partie sur Internet : donne ce code à tes amis." :
            "Réseau local : tes amis doivent être sur le même réseau que toi.");

        var players = 0;
        for (var i = 0; i < _seats.Length; i++)
        {
            var seat = s.Seats[i];
            var c = _seats[i];
            // While connecting, only seat 0 counts as present.
            var here = seat != null && seat.Present && (s.Phase != SessionPhase.Connecting || i == 0);
            var mine = here && i == s.LocalPeer;
            // The local seat shows the profile's hero rather than the seat's Kind; an absent seat
            // gets -1.
            var kind = !here ? -1 : mine ? (int)_loop.Profile.Hero : (int)seat.Kind;

            if (here != c.Present)
            {
                c.Present = here;
                c.JoinAt = now;
                c.Root.EnableInClassList("lb-seat--empty", !here);
                // The join sound plays only for other players.
                if (here && animating && !mine) PlayHeroSound(Sfx.HeroPick, Sfx.CardChosen);
            }
            if (kind != c.Kind)
            {
                // The swap sound needs a real hero both before and after, so joins and leaves
                // don't trigger it.
                if (kind >= 0 && c.Kind >= 0 && animating && !mine) PlayHeroSound(Sfx.HeroSwap, Sfx.Menu);
                ShowSeatHero(c, kind, now);
            }

            c.Item.Off = !mine;
            c.Root.EnableInClassList("lb-seat--me", mine);

            if (!here) continue;

            // Team colours follow the order of present seats, not seat indices: with seats 0 and 2
            // taken, they get colours 0 and 1.
            c.Mark.SetFill(TeamColors.Of(players++));
            SetText(c.Name, seat.Name);
            // Seat 0 is shown as the host.
            c.Host.EnableInClassList("hidden", i != 0);
            c.You.EnableInClassList("hidden", !mine);
            c.Change.EnableInClassList("hidden", !mine);
            SetText(c.Tree, seat.TreeRanks.ToString());
            // The local level comes from the profile; other players' levels pass through
            // HeroLevels.Clamp.
            SetText(c.Level, (mine ? _loop.Profile.HeroLevel(_loop.Profile.Hero)
                                   : HeroLevels.Clamp(seat.HeroLevel)).ToString());
        }

        SetText(_lobbyCount, players + " / " + _seats.Length + " JOUEURS");

        var host = s.IsHost;
        // Only the host can start, and only while the session's CanStart is true.
        _startItem.Off = !host || !s.CanStart;
        _startItem.Root.EnableInClassList("lb-start--wait", _startItem.Off);
        SetText(_startText, host ? "Lancer la run" : "Attente de l'hôte");
        if (_startItem.Off && page.Focus == 0) SetFocus(page, 1);   // never leave focus on a start that cannot be used

        var armed = Time.unscaledTime < _leaveArmedUntil;
        // While armed, the host sees the close prompt and a guest sees "Confirmer".
        SetText(_leaveText, armed ? host ? "Fermer la partie ?" : "Confirmer" : "Quitter le salon");

        // Connecting takes precedence, then a run in progress, then the host or guest hint.
        var status = s.Phase == SessionPhase.Connecting ? "Connexion au salon..." :
            s.Phase == SessionPhase.InRun ? "Une run est en cours : retour au salon à la fin." :
            host ? "Lance quand tout le monde est là. Jusqu'à 4 joueurs." :
                   "L'hôte lance la run. Tu peux encore changer de héros et d'arbre.";
        SetText(_lobbyHint, status);

        var kindNow = (int)_loop.Profile.Hero;
        if (kindNow != _lobbyKind)
        {
            // On the first refresh the fade starts from the target colour, so nothing visibly
            // fades; later it starts from the current tint.
            _lobbyTintFrom = _lobbyKind < 0 ? HeroColors[kindNow] : _lobbyTint;
            _lobbyTintTo = HeroColors[kindNow];
            _lobbyTintAt = now;
            _lobbyKind = kindNow;
            // The backdrop art is only reloaded when the picked hero changes.
            _lobbyBack.Show(HeroArtOf(kindNow), new Vector2(HeroFaces[kindNow].x, 0.42f), 1.05f, 0.5f);
        }

        // Animation runs on every refresh, after all seat state has been updated.
        AnimateLobby(page, now);
    }
}
