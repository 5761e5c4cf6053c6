/*
 * Builds and updates two full-screen menu pages: an inventory of the cards held in the current
 * run, and a library of every catalogue card that can be filtered and launched as a demo. Each
 * page creates one tile per catalogue card up front, in catalogue order. The tiles are registered
 * as focusable items straight after the page's earlier items, so a focus index minus the stored
 * tile base gives the card index. The Show methods reset cached markers and pick a first
 * selection. The Refresh methods re-sync tile visibility, follow focus, and refill the detail
 * panel only when the selected card or the cached stamp has changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

using MySwarm.App;
using MySwarm.Meta;
using MySwarm.Sim;

namespace MySwarm.Presentation
{
    /// <summary>
    /// Les menus plein écran : titre, inventaire, bibliothèque, wiki et réglages.
    /// </summary>
    public sealed partial class Menus : MonoBehaviour
    {
        void BuildInventory()
        {
            var p = NewPage(View.Inventory, "menu--dim menu--full menu--library");
            p.Root.Add(new Backdrop());
            Heading(p.Root, "Inventaire");
            _invSummary = Text(p.Root, "inv-summary semi-i");

            var body = Box(p.Root, "lib-body");

            var left = Box(body, "inv-left");
            // One section box per name, with a parallel array of grids; a tile later goes into the
            // grid at the index InvSection returns.
            _invSections = new VisualElement[InvSectionNames.Length];
            var grids = new VisualElement[InvSectionNames.Length];
            for (int s = 0; s < InvSectionNames.Length; s++)
            {
                _invSections[s] = Box(left, "inv-section");
                Text(_invSections[s], "caption inv-section-head", InvSectionNames[s]);
                grids[s] = Box(_invSections[s], "inv-grid");
            }
            _invEmpty = Text(left, "hint inv-empty", "Aucune carte prise pour l'instant.");

            // Tuiles dans l'ordre du catalogue : l'index est l'identité d'élément
            _invTiles = new InvTile[Cards.All.Length];
            // Item index the first tile will get; since tiles are added one per card in catalogue
            // order, focus minus this base is the card index.
            _invTileBase = p.Items.Count;
            for (int k = 0; k < Cards.All.Length; k++)
            {
                var def = Cards.All[k];
                var tile = new InvTile { Section = InvSection(def) };

                tile.Root = Panel(grids[tile.Section], "lib-tile inv-tile");
                tile.Icon = Panel(tile.Root, "lib-tile-icon");
                tile.Icon.SetTint(Hud.RarityColors[(int)def.Rarity]);
                tile.Glyph = new CardIcon();
                tile.Glyph.AddToClassList("lib-tile-glyph");
                tile.Icon.Add(tile.Glyph);
                Text(tile.Root, "lib-tile-name bold-i", def.Name);
                tile.Level = Text(tile.Root, "inv-tile-level bold-i");
                Panel(tile.Root, "lib-tile-under").SetFill(Hud.RarityColors[(int)def.Rarity]);

                if (def.Rarity == Rarity.Legendary) tile.Root.AddToClassList("inv-tile--legend");

                // Wrapping the root in an Item lets page navigation and focus reach the tile;
                // SyncInventory turns it off while the card is not owned.
                tile.Item = new Item { Root = tile.Root };
                p.Items.Add(tile.Item);
                _invTiles[k] = tile;
            }

            _invDetail = Panel(body, "lib-detail");
            _invBand = Panel(_invDetail, "card-band");
            _invRarity = Text(_invBand, "card-rarity bold-i");

            var bd = Box(_invDetail, "lib-detail-body");
            var head = Box(bd, "lib-detail-head");
            _invIconBox = Panel(head, "card-icon");
            _invIcon = new CardIcon();
            _invIcon.AddToClassList("card-icon-glyph");
            _invIconBox.Add(_invIcon);
            var named = Box(head, "lib-detail-names");
            _invName = Text(named, "lib-name bold-i");
            _invLevel = Text(named, "lib-state semi-i");
            _invText = Text(bd, "lib-text");

            _invCombo = Box(bd, "inv-combo");
            var head2 = Box(_invCombo, "lib-section");
            _invComboHead = Text(head2, "caption");
            // A fixed pool of InvRows recipe rows is built once and reused; FillInvDetail fills
            // the first rows it needs and hides the rest.
            _invRows = new InvRow[InvRows];
            for (int k = 0; k < InvRows; k++)
            {
                var row = new InvRow();
                row.Root = Box(_invCombo, "inv-row");
                row.Chip = Panel(row.Root, "card-chip inv-chip");
                row.Icon = new CardIcon();
                row.Icon.AddToClassList("inv-chip-icon");
                row.Chip.Add(row.Icon);

                var who = Box(row.Root, "inv-row-names");
                row.Name = Text(who, "inv-row-name bold-i");
                row.Level = Text(who, "inv-row-level semi-i");
                var res = Box(row.Root, "inv-row-end");
                row.Result = Text(res, "inv-row-result bold-i");
                row.State = Text(res, "inv-row-state semi-i");
                _invRows[k] = row;
            }
            Box(_invDetail, "lib-fill");

            var nav = Box(p.Root, "menu-row menu-row--tree");
            AddButton(p, nav, "Retour", Back, "menu-button--row");
        }

        /// <summary>
        /// Une carte appartient à la section de son effet ; les familles non
        /// classées vont dans la dernière section.
        /// </summary>
        static int InvSection(CardDef def)
        {
            // Fusion is not listed, so a fusion card falls to index 3, like any other unlisted
            // family; InvSectionNames therefore needs at least four entries for grids[3] to exist.
            switch (def.Family)
            {
                case CardFamily.Weapon:
                case CardFamily.Evolution: return 0;
                case CardFamily.Stat:
                case CardFamily.Familiar: return 1;
                case CardFamily.Utility:
                case CardFamily.Synergy:
                case CardFamily.Catalyst: return 2;
                default: return 3;
            }
        }

        void ShowInventory(Page p)
        {
            // Liste et fiche : ouverture d'un seul tenant, pas d'images à étalonner
            _invStamp = int.MinValue;
            // -2 never equals a card index or the -1 meaning "none", so the next RefreshInventory
            // is certain to call FillInvDetail.
            _invShownCard = -2;
            SyncInventory(_loop.World);
            // The previous selection is kept across openings only if that card is still owned in
            // this run.
            if (_invCard < 0 || !_invTiles[_invCard].Visible) _invCard = FirstInvTile();
            // With nothing owned the focus goes to the last item registered on the page, which is
            // the one added after all tiles.
            SetFocus(p, _invCard >= 0 ? _invTileBase + _invCard : p.Items.Count - 1);
        }

        int FirstInvTile()
        {
            // Scans section by section and then in catalogue order, so the result is the first
            // owned card as the list shows it from top to bottom; -1 when none is owned.
            for (int s = 0; s < InvSectionNames.Length; s++)
                for (int k = 0; k < _invTiles.Length; k++)
                    if (_invTiles[k].Visible && _invTiles[k].Section == s) return k;
            return -1;
        }

        void RefreshInventory(Page p)
        {
            var world = _loop.World;
            SyncInventory(world);

            // Focus turns into a tile index only while the page is shown; focus on a non-tile item
            // falls outside the range and leaves the selection unchanged.
            int k = p.Shown ? p.Focus - _invTileBase : -1;
            if (k >= 0 && k < _invTiles.Length && _invTiles[k].Visible) _invCard = k;
            // A selected card that has stopped being owned falls back to the first visible one, or
            // to -1, which hides the detail.
            if (_invCard >= 0 && !_invTiles[_invCard].Visible) _invCard = FirstInvTile();
            // The detail is refilled only when the card or the level stamp has changed since the
            // last fill.
            if (_invCard != _invShownCard || _invStamp != _invShownStamp) FillInvDetail(world);
        }

        /// <summary>
        /// Les compteurs de la liste suivent la run : une carte apparaît dès qu'elle
        /// est prise et le bandeau d'en-tête relit les prises et les évolutions.
        /// </summary>
        void SyncInventory(World w)
        {
            // Rolling hash of the hero kind and every card level: kind 2 with levels 1, 0, 3 gives
            // ((2*31+1)*31+0)*31+3 = 60546. Overflow wraps, and the value is only compared for
            // equality.
            int stamp = (byte)w.Kind;
            for (int k = 0; k < _invTiles.Length; k++) stamp = stamp * 31 + w.CardLevel[k];
            if (stamp == _invStamp) return;
            _invStamp = stamp;

            var any = new int[InvSectionNames.Length];
            int total = 0;
            for (int k = 0; k < _invTiles.Length; k++)
            {
                var tile = _invTiles[k];
                int lvl = w.CardLevel[k];
                bool owned = lvl > 0;
                // The hidden class is toggled only when ownership flips, which avoids a style
                // change on every sync.
                if (owned != tile.Visible)
                {
                    tile.Visible = owned;
                    tile.Root.EnableInClassList("hidden", !owned);
                }
                // Mort à la souris tant que masquée : la navigation la saute
                tile.Item.Off = !owned;
                if (!owned) continue;

                any[tile.Section]++;
                total++;
                // The glyph is redrawn for every owned card, not only when the level changes,
                // because it also depends on the hero kind.
                tile.Glyph.Show(k, w.Kind);
                // ShownLevel caches the level last written, so the label is rebuilt only when the
                // level moves.
                if (lvl == tile.ShownLevel) continue;
                tile.ShownLevel = lvl;

                var def = Cards.All[k];
                // Only cards with a finite cap above 1 can be maxed: a cap of int.MaxValue means
                // unlimited picks, and a cap of 1 is a single pick.
                bool maxed = def.MaxLevel > 1 && def.MaxLevel != int.MaxValue
                    && lvl >= def.MaxLevel;

                // Unlimited card at 3 gives "x3"; cap 5 at level 2 gives "2/5", and at level 5
                // "MAX"; a single-pick card shows nothing.
                SetText(tile.Level, def.MaxLevel == int.MaxValue ? "x" + lvl
                    : def.MaxLevel > 1 ? maxed ? "MAX" : lvl + "/" + def.MaxLevel : "");

                tile.Level.EnableInClassList("inv-tile-level--max", maxed);
            }

            // A section with no owned card is hidden whole, heading included; the empty hint shows
            // only when the total is zero.
            for (int s = 0; s < _invSections.Length; s++) _invSections[s].EnableInClassList("hidden", any[s] == 0);
            _invEmpty.EnableInClassList("hidden", total > 0);

            int evolved = 0;
            int armed = 0;
            // A weapon counts as armed when its card level is non-zero, and as evolved when
            // World.Evolved reports it for that weapon index.
            for (int w2 = 0; w2 < Card.Weapon.Length; w2++)
                if (w.CardLevel[Card.Weapon[w2]] != 0) { armed++; if (w.Evolved(w2)) evolved++; }
            // For example "Niveau 7     3 cartes     Évolutions 1 / 2"; "carte" stays singular for
            // a total of 0 or 1.
            SetText(_invSummary, HeroKits.Of(w.Kind).Name
                + "     Niveau " + w.Player.Level + "     " + total
                + (total > 1 ? " cartes" : " carte")
                + "     Évolutions " + evolved + " / " + armed);
        }

        void FillInvDetail(World w)
        {
            // The card and stamp are recorded before any early return, so an empty selection is
            // not refilled on every refresh.
            _invShownCard = _invCard;
            _invShownStamp = _invStamp;
            bool any = _invCard >= 0;
            _invDetail.EnableInClassList("hidden", !any);
            if (!any) return;

            int k = _invCard;
            var def = Cards.All[k];
            int lvl = w.CardLevel[k];
            var col = Hud.RarityColors[(int)def.Rarity];

            _invDetail.SetTint(col);
            _invBand.SetFill(col);
            _invIconBox.SetTint(col);
            _invIcon.Show(k, w.Kind);

            string family = Hud.FamilyNames[(int)def.Family];
            // When the family name is empty the band shows the rarity alone, without the
            // separator.
            SetText(_invRarity, family.Length > 0
                ? Hud.RarityNames[(int)def.Rarity] + "   " + family
                : Hud.RarityNames[(int)def.Rarity]);
            SetText(_invName, def.Name);
            SetText(_invLevel, InvLevelText(def, lvl).ToUpperInvariant());
            SetText(_invText, InvText(def, lvl));

            // Recettes : les trois familles ont chacune leur mode d'emploi
            int used = 0;
            string head = null;
            switch (def.Family)
            {
                case CardFamily.Weapon:
                    // The heading shows either the evolved state or the rule that both weapon and
                    // stat must reach level 5.
                    head = w.Evolved(def.Weapon) ? "ÉVOLUÉE"
                        : "ÉVOLUTIONS : ARME ET STAT AU NIVEAU "
                            + 5;
                    // One row per evolution of this weapon: the ingredient is that evolution's
                    // stat and the result is the evolution. No InvRows check is made here, so each
                    // weapon's evolution list has to fit the row pool.
                    foreach (int s in Card.Evolutions[def.Weapon])
                        FillInvRow(w, used++, Card.StatOf(s), s);
                    break;
                case CardFamily.Stat:
                    head = "FAIT ÉVOLUER, FUSIONNE AVEC";
                    // For a stat card, first the weapons it can evolve (EvolutionBy returns a
                    // negative value when there is none), then the fusions that use it as either
                    // recipe ingredient; both loops stop once the pool is full.
                    for (int a = 0; a < Card.Weapon.Length && used < InvRows; a++)
                    {
                        int e = Card.EvolutionBy(a, k);
                        if (e >= 0) FillInvRow(w, used++, Card.Weapon[a], e);
                    }
                    for (int r = 0; r < Cards.All.Length && used < InvRows; r++)
                    {
                        if (Cards.All[r].Family != CardFamily.Fusion) continue;
                        // Picks the partner ingredient: if this card is RecipeA the row shows
                        // RecipeB, and the reverse; -1 when the fusion does not use this card.
                        int other = Card.RecipeA[r] == k ? Card.RecipeB[r]
                            : Card.RecipeB[r] == k ? Card.RecipeA[r] : -1;
                        if (other >= 0) FillInvRow(w, used++, other, r);
                    }
                    break;
                case CardFamily.Evolution:
                // An evolution or fusion lists its two ingredients with no result, so those rows
                // show only the ingredient's level and chip colour.
                case CardFamily.Fusion:
                    head = "RECETTE";
                    FillInvRow(w, used++, Card.RecipeA[k]);
                    FillInvRow(w, used++, Card.RecipeB[k]);
                    break;
            }

            // Families with no case here leave used at 0 and head null, so the combo block is
            // hidden and its old heading is never seen.
            _invCombo.EnableInClassList("hidden", used == 0);
            if (head != null) SetText(_invComboHead, head);
            for (int k2 = 0; k2 < _invRows.Length; k2++) _invRows[k2].Root.EnableInClassList("hidden", k2 >= used);
        }

        /// <summary>Une ligne de recette : l'ingrédient, ce qu'il donne, et l'état.</summary>
        void FillInvRow(World w, int k, int ingredient, int result = -1)
        {
            var row = _invRows[k];
            var ing = Cards.All[ingredient];
            int li = w.CardLevel[ingredient];
            row.Icon.Show(ingredient, w.Kind);
            SetText(row.Name, ing.Name);
            SetText(row.Level, li == 0 ? "Pas prise" : InvLevelText(ing, li));

            // Full means the ingredient has reached its cap; an unlimited card (cap int.MaxValue)
            // never becomes full.
            bool full = li >= ing.MaxLevel;
            int state = result < 0 ? (full ? 2 : li > 0 ? 1 : 0) : InvState(w, result);
            // The chip is marked owned only below the cap, and ready once the cap is reached, so
            // the two classes are never set together.
            row.Chip.EnableInClassList("card-chip--owned", li > 0 && !full);
            row.Chip.EnableInClassList("card-chip--ready", full);
            SetText(row.Result, result >= 0 ? Cards.All[result].Name : "");
            // InvStateNames is indexed by the state value, so InvTaken, InvReady, InvBlocked and
            // InvOpen must be valid indices into it.
            SetText(row.State, result >= 0 ? InvStateNames[state] : "");
            row.Root.EnableInClassList("inv-row--taken", result >= 0 && state == InvTaken);
            row.Root.EnableInClassList("inv-row--ready", result >= 0 && state == InvReady);
            row.Root.EnableInClassList("inv-row--blocked", result >= 0 && state == InvBlocked);
        }

        /// <summary>
        /// Recette posée : déjà prise, prête à l'achat, évolution en cours... le
        /// même état que le bandeau de recettes en plein niveau.
        /// </summary>
        static int InvState(World w, int result)
        {
            // Checks run in order: an owned result is taken; an evolution whose weapon has already
            // evolved, or whose stat is already used by another evolution, is blocked; anything
            // else is ready or open depending on World.RecipeReady.
            if (w.Has(result)) return InvTaken;
            var def = Cards.All[result];
            // Deux évolutions du même type ne peuvent coexister
            if (def.Family == CardFamily.Evolution
                && (w.Evolved(def.Weapon) || w.EvolutionUsing(Card.StatOf(result)) >= 0)) return InvBlocked;
            return w.RecipeReady(result) ? InvReady : InvOpen;
        }

        /// <summary>Effet sans les chiffres par niveau quand une ligne les donne déjà.</summary>
        static string InvText(CardDef def, int level)
        {
            // Weapons show their plain text, stats and familiars get a per-level or per-pick
            // suffix, and the other families show the text for the current level.
            if (def.Family == CardFamily.Weapon) return def.Text;
            if (def.Family == CardFamily.Stat) return def.Text + " par niveau";
            if (def.Family == CardFamily.Familiar) return def.Text + " par prise";
            return def.TextAt(level);
        }

        static string InvLevelText(CardDef def, int level)
        {
            // Unlimited at 3 gives "Prise 3 fois"; a cap of 1 gives "Unique"; level 2 of 5 gives
            // "Niveau 2 sur 5". The detail header upper-cases this result.
            if (def.MaxLevel == int.MaxValue) return "Prise " + level + " fois";
            if (def.MaxLevel == 1) return "Unique";
            return "Niveau " + level + " sur " + def.MaxLevel;
        }

        static IEnumerable<string> InventoryTexts()
        {
            // Yields the fixed words that the inventory methods join at run time, in plain and
            // upper case, then every section and state name. It repeats the literals used above,
            // so a new literal there has no entry here until it is added.
            yield return "par niveau par prise d'";
            yield return "Inventaire Aucune carte prise pour l'instant. Niveau cartes carte Évolutions / x MAX Pas prise"
                + " Prise fois Unique sur";
            yield return "ÉVOLUÉE ÉVOLUTIONS : ARME ET STAT AU NIVEAU FAIT ÉVOLUER,"
                + " FUSIONNE AVEC RECETTE NIVEAU SUR UNIQUE PRISE FOIS";
            foreach (var t in InvSectionNames) yield return t;
            foreach (var t in InvStateNames) yield return t;
        }

        void BuildLibrary()
        {
            var p = NewPage(View.Library, "menu--dim menu--full menu--library");
            p.Root.Add(new Backdrop());
            Heading(p.Root, "Bibliothèque");

            // Filtres : chaque filtre à sa rangée, famille puis héros, avec fond propre
            var famBar = Box(p.Root, "lib-filters");
            // Family chips are registered first, so they come before the hero chips and the tiles
            // in the page's item order.
            _libFamilyChips = new Item[LibFamilyNames.Length];
            for (int k = 0; k < LibFamilyNames.Length; k++)
            {
                // The C# for variable is a single variable shared by all iterations, so the lambda
                // captures a per-iteration copy; capturing k itself would make every chip see the
                // final value.
                int family = k;
                var chip = new Item
                {
                    Root = Panel(famBar, k == LibGuide ? "lib-chip lib-chip--guide" : "lib-chip"),
                };
                Text(chip.Root, "lib-chip-text bold-i", LibFamilyNames[k].ToUpperInvariant());
                // A family chip keeps the current hero filter, and a hero chip keeps the current
                // family.
                chip.Activate = () => SetLibFilter(family, _libHero);
                p.Items.Add(chip);
                _libFamilyChips[k] = chip;
            }
            var heroBar = Box(p.Root, "lib-filters lib-filters--heroes");
            // Nine slots: index 0 is "TOUS" for hero -1, then one per hero at h+1, so
            // HeroKits.Count must not exceed 8.
            _libHeroChips = new Item[9];
            _libHeroChipTexts = new Label[9];
            // Every geometry change compares the page width with LibShortChipsBelow;
            // ShortenLibHeroChips returns early when the mode is unchanged.
            p.Root.RegisterCallback<GeometryChangedEvent>(g =>
                ShortenLibHeroChips(g.newRect.width < LibShortChipsBelow));
            for (int h = -1; h < HeroKits.Count; h++)
            {
                int hero = h;
                var chip = new Item { Root = Panel(heroBar, "lib-chip lib-chip--hero") };
                if (h >= 0) Panel(chip.Root, "lib-chip-mark").SetFill(HeroColors[h]);
                _libHeroChipTexts[h + 1] = Text(chip.Root, "lib-chip-text bold-i",
                    LibHeroChipText(h, false));
                chip.Activate = () => SetLibFilter(_libFamily, hero);
                p.Items.Add(chip);
                _libHeroChips[h + 1] = chip;
            }

            var body = Box(p.Root, "lib-body");

            var left = Box(body, "lib-left");
            var head = Box(left, "lib-head");
            _libCount = Text(head, "lib-count bold-i");
            _libLegend = Box(head, "lib-legend");
            // The legend gets one mark and one label per library state, with classes matching the
            // tile marks set in ShowLibrary.
            for (int k = 0; k < LibStateNames.Length; k++)
            {
                Panel(_libLegend, "lib-mark " + LibStateClasses[k]);
                Text(_libLegend, "lib-legend-text semi-i", LibStateNames[k]);
            }

            // The view clips the grid, which is scrolled by moving its top offset; the track and
            // thumb form the scrollbar that ScrollLibrary drives.
            _libView = Box(left, "lib-view");
            _libGrid = Box(_libView, "lib-grid");
            _libTrack = Panel(_libView, "lib-track");
            _libThumb = Panel(_libTrack, "lib-thumb");

            _libTiles = new LibTile[Cards.All.Length];
            // Same scheme as the inventory: focus minus this base gives the card index, here used
            // by RefreshLibrary.
            _libTileBase = p.Items.Count;
            for (int k = 0; k < Cards.All.Length; k++)
            {
                var def = Cards.All[k];
                var col = Hud.RarityColors[(int)def.Rarity];
                var tile = new LibTile();
                tile.Root = Panel(_libGrid, "lib-tile");
                tile.Icon = Panel(tile.Root, "lib-tile-icon");
                tile.Icon.SetTint(col);
                tile.Glyph = new CardIcon();
                tile.Glyph.AddToClassList("lib-tile-glyph");
                tile.Icon.Add(tile.Glyph);
                Text(tile.Root, "lib-tile-name bold-i", def.Name);
                tile.Mark = Panel(tile.Root, "lib-mark");
                Panel(tile.Root, "lib-tile-under").SetFill(col);

                int card = k;
                // Clip ties the item to the scrolling view; activating the tile selects it, and
                // activating it again runs the demo through PickLibCard.
                tile.Item = new Item
                {
                    Root = tile.Root,
                    Clip = _libView,
                    Activate = () => PickLibCard(card),
                };
                p.Items.Add(tile.Item);
                _libTiles[k] = tile;
            }

            // Le guide prend la colonne des tuiles
            BuildGuide(p, left);

            _libHint = Text(left, "lib-hint hint",
                "Entrée ou second clic sur la carte choisie : l'essayer");

            _libDetail = Panel(body, "lib-detail");
            _libBand = Panel(_libDetail, "card-band");
            _libRarity = Text(_libBand, "card-rarity bold-i");

            var bd = Box(_libDetail, "lib-detail-body");
            var h2 = Box(bd, "lib-detail-head");
            _libIconBox = Panel(h2, "card-icon");
            _libIcon = new CardIcon();
            _libIcon.AddToClassList("card-icon-glyph");
            _libIconBox.Add(_libIcon);
            var named = Box(h2, "lib-detail-names");
            _libName = Text(named, "lib-name bold-i");
            _libState = Text(named, "lib-state semi-i");
            _libText = Text(bd, "lib-text");
            _libOrient = Text(bd, "lib-meta semi-i");
            _libLevel = Text(bd, "lib-meta semi-i");
            _libHeroLine = Text(bd, "lib-meta semi-i");

            _libLinesHead = Box(bd, "lib-section");
            Text(_libLinesHead, "caption", "EFFET EN RUN");
            _libLinesHero = Text(_libLinesHead, "caption lib-section-right");
            var effects = Box(bd, "lib-lines");
            // Four preview lines, each with a label, a before value, an arrow and an after value.
            _libLines = new PreviewLine[4];
            for (int k = 0; k < _libLines.Length; k++)
            {
                var line = new PreviewLine();
                line.Root = Box(effects, "preview-line");
                line.Label = Text(line.Root, "preview-label regular");
                line.Before = Text(line.Root, "preview-before semi-i");
                line.Arrow = new GlyphElement(GlyphKind.Arrow);
                line.Arrow.AddToClassList("preview-arrow");
                line.Root.Add(line.Arrow);
                line.After = Text(line.Root, "preview-after bold-i");
                _libLines[k] = line;
            }

            Text(Box(bd, "lib-section"), "caption", "COMMENT L'OBTENIR");
            _libHow = Text(bd, "lib-how");
            Box(_libDetail, "lib-fill");

            // The Try button and the second click on a tile both go through TryLibCard.
            AddButton(p, _libDetail, "Essayer", TryLibCard, "lib-try");
            _libTryNote = Text(_libDetail, "lib-try-note");

            var nav = Box(p.Root, "menu-row menu-row--tree");
            AddButton(p, nav, "Retour", Back, "menu-button--row");
        }

        void ShowLibrary(Page p)
        {
            var prof = _loop.Profile;

            for (int k = 0; k < _libTiles.Length; k++)
            {
                var tile = _libTiles[k];
                var def = Cards.All[k];
                // Library glyphs use the demo hero chosen for the card rather than the current
                // run's hero.
                tile.Glyph.Show(k, DemoHero(def));
                // State comes from the saved profile; classes and tint change only when the state
                // differs from the one cached on the tile.
                int state = LibState(prof, def);
                if (state != tile.State)
                {
                    tile.State = state;
                    tile.Root.EnableInClassList("lib-tile--locked", state == LibLocked);
                    for (int s = 0; s < LibStateClasses.Length; s++)
                    {
                        tile.Mark.EnableInClassList(LibStateClasses[s], s == state);
                    }
                    tile.Glyph.Tint = state == LibLocked ? LibLockedTint : Color.white;
                }
            }
            // Filters are applied before choosing a selection, so tile visibility is current when
            // it is tested on the next line.
            ApplyLibFilter();
            if (_libCard < 0 || !_libTiles[_libCard].Visible) PinLibCard(FirstLibTile());

            // Liste et fiche : ouverture d'un seul tenant, pas d'images à étalonner
            _libShownCard = -2;
            _libReveal = _libCard;
            // Focus goes to the selected tile, or to item 0 when no card passes the filter.
            SetFocus(p, _libCard >= 0 ? _libTileBase + _libCard : 0);
            // Syncing _libFocus stops the next refresh from treating this first focus as a move,
            // and clearing _libByKeys keeps it from pinning a card.
            _libFocus = p.Focus;
            _libByKeys = false;
        }

        static string LibHeroChipText(int hero, bool shortName)
        {
            // Hero -1 is the "TOUS" chip; heroes use either their short or full name, upper-cased.
            return hero < 0 ? "TOUS" : (shortName ? HeroShortNames[hero]
                : HeroKits.All[hero].Name).ToUpperInvariant();
        }

        /// <summary>Noms courts des héros dès que les chips passent sur deux rangées.</summary>
        void ShortenLibHeroChips(bool shortName)
        {
            // Skips the text rewrite when the mode has not changed, since geometry callbacks keep
            // firing as the layout settles.
            if (shortName == _libShortChips) return;
            _libShortChips = shortName;
            for (int h = -1; h < HeroKits.Count; h++)
                SetText(_libHeroChipTexts[h + 1], LibHeroChipText(h, shortName));
        }

        void SetLibFilter(int family, int hero)
        {
            _libFamily = family;
            _libHero = hero;
            ApplyLibFilter();
            // A new filter returns the grid to the top and selects its first matching card.
            _libScroll = 0f;
            PinLibCard(FirstLibTile());
        }

        void ApplyLibFilter()
        {
            int found = 0, shown = 0;
            for (int k = 0; k < _libTiles.Length; k++)
            {
                var tile = _libTiles[k];
                var def = Cards.All[k];
                // A card is shown when its family matches and either no hero is chosen (-1) or the
                // card is usable by that hero.
                bool on = LibMatches(def, _libFamily)
                    && (_libHero < 0 || def.For((HeroKind)_libHero));
                if (on != tile.Visible)
                {
                    tile.Visible = on;
                    tile.Root.EnableInClassList("hidden", !on);
                }
                // Une tuile masquée n'est plus visée par la souris non plus
                tile.Item.Off = !on;
                if (!on) continue;
                shown++;
                // Only tiles whose profile state is LibSeen count as discovered, out of the tiles
                // the filter shows.
                if (tile.State == LibSeen) found++;
            }

            // Le guide prend la place de la grille sous la même entête
            bool guide = _libFamily == LibGuide;
            SetText(_libCount, guide
                ? "Une arme au niveau " + 5
                    + " et une stat au niveau " + 5 + " : son évolution"
                : "Découvertes " + found + " / " + shown);
            _libView.EnableInClassList("hidden", guide);
            _libLegend.EnableInClassList("hidden", guide);
            _libGuide.EnableInClassList("hidden", !guide);
            _libHint.text = guide
                ? "Clic sur une case : sa fiche. Second clic : l'essayer"
                : "Entrée ou second clic sur la carte choisie : l'essayer";
            // Guide cells are disabled outside the guide filter, so navigation and the mouse skip
            // them while the grid is shown.
            foreach (var cell in GuideItems()) cell.Off = !guide;

            for (int k = 0; k < _libFamilyChips.Length; k++)
                _libFamilyChips[k].Root.EnableInClassList("lib-chip--on", k == _libFamily);
            // Hero chip k stands for hero k-1, so chip 0 is lit when no hero is chosen.
            for (int k = 0; k < _libHeroChips.Length; k++)
                _libHeroChips[k].Root.EnableInClassList("lib-chip--on", k - 1 == _libHero);
        }

        /// <summary>Première carte du filtre, dans l'ordre du catalogue.</summary>
        int FirstLibTile()
        {
            // The guide selects the first evolution of weapon 0, without checking tile visibility,
            // because the grid is hidden in that mode.
            if (_libFamily == LibGuide) return Card.Evolutions[0][0];
            for (int k = 0; k < _libTiles.Length; k++)
                if (_libTiles[k].Visible) return k;
            return -1;
        }

        /// <summary>Choisit la carte affichée.</summary>
        void PinLibCard(int card)
        {
            // Moves the picked class from the old tile to the new one; -1 clears the selection
            // without adding the class anywhere.
            if (_libCard >= 0) _libTiles[_libCard].Root.RemoveFromClassList("lib-tile--picked");
            _libCard = card;
            if (card >= 0) _libTiles[card].Root.AddToClassList("lib-tile--picked");
        }

        /// <summary>
        /// Premier clic choisit, le second (ou Entrée) essaye : un clic mène toujours
        /// quelque part, jamais à la lancer d'un coup.
        /// </summary>
        void PickLibCard(int card)
        {
            // Activating the card that is already selected tries it; any other card is only
            // selected.
            if (card == _libCard) { TryLibCard(); return; }
            PinLibCard(card);
        }

        void TryLibCard()
        {
            // Does nothing with no card selected or outside the Menu phase; the submenu is closed
            // before the demo starts.
            if (_libCard < 0 || _loop.Phase != GamePhase.Menu) return;
            _sub = View.None;
            _loop.StartDemo(_libCard);
        }

        void RefreshLibrary(Page p)
        {
            // Un clic choisit une tuile ; la souris la rend perchée, elle ne lâche
            // prise qu'à la reprise de la main au clavier ou à la manette
            if (p.Focus != _libFocus)
            {
                _libFocus = p.Focus;
                int k = p.Focus - _libTileBase;
                // Focus follows into the selection only when the previous refresh saw directional
                // input; a mouse hover moves focus but pins nothing.
                if (_libByKeys && k >= 0 && k < _libTiles.Length)
                {
                    PinLibCard(k);
                    _libReveal = k;
                }
                // Guide cells have their own item base and map through _libGuideCards to a card
                // index.
                int g = p.Focus - _libGuideBase;
                if (_libByKeys && g >= 0 && g < _libGuideCards.Count)
                    PinLibCard(_libGuideCards[g]);
            }

            var input = _loop.Input;
            // Set after the focus check, so the next refresh knows whether this frame's focus move
            // came from keys or a gamepad.
            _libByKeys = input.NavX != 0 || input.NavY != 0;

            ScrollLibrary();
            if (_libCard != _libShownCard) FillLibDetail();
        }

        /// <summary>
        /// Défilement de la grille à la molette et jusqu'à la tuile à révéler ;
        /// la piste et la pastille suivent.
        /// </summary>
        void ScrollLibrary()
        {
            float view = _libView.layout.height;
            float content = _libGrid.layout.height;
            // Before the first layout pass the heights are NaN; scrolling waits until the view has
            // a real height.
            if (float.IsNaN(view) || float.IsNaN(content) || view <= 0f) return;

            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
            {
                float wheel = mouse.scroll.ReadValue().y;
                // Only the sign of the wheel is used: each notch scrolls one row, whatever its
                // magnitude.
                if (wheel != 0f) _libScroll -= Mathf.Sign(wheel) * LibRowHeight();
            }
            // A reveal target that the filter has since hidden is dropped.
            if (_libReveal >= 0 && !_libTiles[_libReveal].Visible) _libReveal = -1;
            // La navigation directe amène la tuile choisie entièrement dans le viewport
            if (_libReveal >= 0)
            {
                var r = _libTiles[_libReveal].Root.layout;
                // The reveal stays pending until the tile has a height, then brings it fully into
                // view with an 8-pixel margin: a tile at yMin 300 with scroll 320 sets scroll to
                // 292; one ending at yMax 500 with view 400 and scroll 0 sets it to 108.
                if (r.height > 0f)
                {
                    if (r.yMin - 8f < _libScroll) _libScroll = r.yMin - 8f;
                    else if (r.yMax + 8f > _libScroll + view)
                        _libScroll = r.yMax + 8f - view;
                    _libReveal = -1;
                }
            }

            // Scroll is clamped to the range from 0 to content minus view; style writes are
            // skipped when neither scroll nor range has changed.
            float max = Mathf.Max(0f, content - view);
            _libScroll = Mathf.Clamp(_libScroll, 0f, max);
            if (_libScroll == _libScrollShown && max == _libMaxShown) return;
            _libScrollShown = _libScroll;
            _libMaxShown = max;

            _libGrid.style.top = -_libScroll;
            bool scrolls = max > 0f;
            _libTrack.EnableInClassList("hidden", !scrolls);
            if (!scrolls) return;
            float track = view - CardGap;
            // The thumb is the track scaled by view/content, clamped between 40 and the whole
            // track. With view 400 and content 1000 it takes 40 percent of the track, and a scroll
            // of 300 out of a maximum of 600 sets it halfway along its free travel.
            float thumb = Mathf.Clamp(track * view / content, 40f, track);
            _libThumb.style.height = thumb;
            _libThumb.style.top = (track - thumb) * _libScroll / max;
        }

        /// <summary>Une rangée (ligne plus son espace), pour défiler à l'unité.</summary>
        float LibRowHeight()
        {
            // Row step is the first visible, laid-out tile's height plus its vertical margins; 66
            // is used before any tile has a layout.
            for (int k = 0; k < _libTiles.Length; k++)
            {
                if (!_libTiles[k].Visible) continue;
                var r = _libTiles[k].Root.layout;
                if (r.height > 0f) return r.height + _libTiles[k].Root.resolvedStyle.marginTop
                    + _libTiles[k].Root.resolvedStyle.marginBottom;
            }
            return 66f;
        }
    }
}
