/*
 * Builds a UI Toolkit overlay once in Init and refreshes it every LateUpdate from the World that
 * GameLoop exposes, without changing any game rule. Init creates two UIDocuments: a main layer and
 * a front layer drawn above it. Build creates every element up front, so later code only toggles
 * classes, styles and text. LateUpdate calls ResetRun whenever the World instance changes, hides
 * everything outside the Run phase, turns this tick's simulation events into banners, then runs
 * the section updates in a fixed order. Most updates keep the last shown value or a Visible flag
 * and touch an element only when that value changes. Flags written by one update, such as
 * _cardsShown, _waitingShown and _sheetsShown, are read by others, so the call order in LateUpdate
 * decides whether a reader sees this frame's value or the previous frame's.
 */
using UnityEngine;
using UnityEngine.UIElements;
using MySwarm.Core;
using MySwarm.Sim;
using MySwarm.Meta;
using MySwarm.App;

namespace MySwarm.Presentation
{
    /// <summary>HUD : présente l'état de la simulation sans toucher aux règles.</summary>
    public sealed class Hud : MonoBehaviour
    {
        /// <summary>
        /// Combo timings in seconds, measured against Time.unscaledTime in UpdateCombo. A merge
        /// runs ComboTravel + ComboHold + ComboFade = 0.42 + 2.3 + 0.35 = 3.07 s. A preview skips
        /// the travel and runs 2.65 s. ComboPop is the part of the hold during which the result
        /// shrinks back after impact.
        /// </summary>
        const float ComboTravel = 0.42f;
        const float ComboPop = 0.26f;
        const float ComboHold = 2.3f;
        const float ComboFade = 0.35f;
        const float ComboSpread = 150f;
        /// <summary>
        /// Horizontal offset, in panel units, from which each merging slot starts. ComboPopScale is
        /// the extra scale the result has at the moment of impact.
        /// </summary>
        const float ComboFrom = 420f;
        const float ComboPopScale = 0.45f;
        /// <summary>
        /// Style passed to ShowBanner by the combo. ShowBanner also uses it to tell combo banners
        /// from others, because any other banner stops a running combo.
        /// </summary>
        const string ComboBanner = "banner--combo";

        /// <summary>
        /// The tooltip can show at most TipRows sheet rows. NoSlot and DashSlot are slot codes that
        /// sit beside the spell indexes 0 to Spells.Count - 1.
        /// </summary>
        const int TipRows = 10;
        const int NoSlot = -2;
        const int DashSlot = -1;
        /// <summary>
        /// TipGap is the space between the tooltip and the top of its slot. TipMargin is the
        /// smallest distance the tooltip keeps from the edges of the front layer.
        /// </summary>
        const float TipGap = 16f;
        const float TipMargin = 16f;

        /// <summary>
        /// Number of teammate rows and of ally tags that are built. Teammates beyond this count are
        /// not shown.
        /// </summary>
        const int MaxMates = 3;

        /// <summary>
        /// BannerSeconds is how long a banner stays on. LowHp is the health fraction below which
        /// the hp--low class and the pulsing vignette apply. PopSeconds is how long slot--pop stays
        /// on a slot that has just become ready.
        /// </summary>
        const float BannerSeconds = 2.4f;
        const float LowHp = 0.3f;
        const float PopSeconds = 0.14f;
        /// <summary>
        /// ArsenalWeaponRows caps the sheet rows listed under each weapon. ArsenalLine indexes the
        /// ArsenalRows prebuilt rows directly, so FillArsenal must write fewer than 32 rows in
        /// total.
        /// </summary>
        const int ArsenalWeaponRows = 3;
        const int ArsenalRows = 32;
        /// <summary>
        /// MaxEliteTags labels exist for enemies with an affix. TimedBonuses gauges map to
        /// BonusKind values 1 to 3. MaxChips is the number of recipe chips built on each card.
        /// </summary>
        const int MaxEliteTags = 6;
        const int TimedBonuses = 3;
        const int MaxChips = 4;

        /// <summary>
        /// Glyph tints: Gold for an active ultimate, Cyan for a ready slot, Dim for a slot still
        /// cooling down.
        /// </summary>
        static readonly Color Cyan = new(0.40f, 0.90f, 1.00f);
        static readonly Color Gold = new(1.00f, 0.84f, 0.40f);
        static readonly Color Dim = new(0.50f, 0.57f, 0.68f);
        /// <summary>
        /// Indexed by (int)def.Rarity in UpdateCards, in parallel with RarityNames. A rarity value
        /// of 4 or more would fall outside both arrays.
        /// </summary>
        internal static readonly Color[] RarityColors =
        {
            new(0.75f, 0.80f, 0.86f), new(0.35f, 0.65f, 1.00f), new(0.75f, 0.45f, 1.00f), new(1.00f, 0.78f, 0.30f)
        };
        internal static readonly string[] RarityNames = { "COMMUN", "RARE", "ÉPIQUE", "LÉGENDAIRE" };

        /// <summary>
        /// Indexed by (int)def.Family. An empty entry leaves the card band with the rarity name
        /// alone, with no family suffix.
        /// </summary>
        internal static readonly string[] FamilyNames =
            { "", "ARME", "AMÉLIORATION", "MUTATION", "CLÉ DE VOÛTE", "ÉVOLUTION", "", "FUSION", "TECHNIQUE" };

        /// <summary>Touches des sorts, dans l'ordre <c>Ability.Spell0</c>, traduites en libellés du menu.</summary>
        static readonly KeyAction[] SpellActions = { KeyAction.Ability0, KeyAction.Ability1, KeyAction.Ability2 };
        /// <summary>
        /// Glyphs that spell slots are built with. UpdateSkills replaces them every frame with
        /// HeroGlyphs.Of for the current hero.
        /// </summary>
        static readonly GlyphKind[] SpellGlyphs = { GlyphKind.Pierce, GlyphKind.Grenade, GlyphKind.Overdrive };

        /// <summary>
        /// Indexed by the value of Cards.OrientationOf. ShowOrient hides the tag for orientation 0,
        /// so entry 0 is never drawn.
        /// </summary>
        static readonly Color[] OrientColors =
        {
            Color.white, new(1.00f, 0.78f, 0.36f), new(0.42f, 0.82f, 1.00f), new(0.55f, 0.92f, 0.58f)
        };

        /// <summary>
        /// Reusable sheet that FillAbilitySheet fills for the spell tooltip. _tipSlot is the slot
        /// the tooltip is showing, or NoSlot when it is hidden. _tipState is the aim and ready code
        /// last shown. _hoverSlot is the slot that currently carries slot--hover.
        /// </summary>
        readonly StatSheet _tipSheet = new();
        int _tipSlot = NoSlot;
        int _tipState = -1;
        int _hoverSlot = NoSlot;

        /// <summary>
        /// Weapon ids in the order the hero got them. Only the first _weaponCount entries are
        /// valid. OnCardChosen and UpdateBuild append to it, and UpdateBuild and FillArsenal read
        /// it.
        /// </summary>
        readonly int[] _weaponOrder = new int[Weapons.MaxOwned];
        /// <summary>
        /// Buffer that World.CardLines fills just before FillLines reads it, for one card at a
        /// time.
        /// </summary>
        readonly CardLine[] _cardLines = new CardLine[World.MaxCardLines];
        /// <summary>
        /// _statsShown and _arsenalShown hold the number of visible rows, with -1 forcing the first
        /// refresh. _partSheet is scratch space reused for each weapon and ability in FillArsenal.
        /// </summary>
        readonly StatSheet _statSheet = new();
        int _statsShown = -1;
        readonly StatSheet _partSheet = new();
        int _arsenalShown = -1;
        /// <summary>
        /// Sheet labels that FillStats marks as group headings with stats-row--group. The match is
        /// on the exact text.
        /// </summary>
        static readonly string[] StatGroups = { "Dégâts", "Hâte" };
        /// <summary>
        /// ArsenalAbilities, ArsenalActions and ArsenalPicks are parallel by index. For each
        /// ability they give the sheet to fill, the key name used as its header, and the labels to
        /// pull with Find. A label missing from the sheet is skipped silently.
        /// </summary>
        static readonly Ability[] ArsenalAbilities =
        {
            Ability.Spell0, Ability.Spell0 + 1, Ability.Spell0 + 2, Ability.Dash
        };
        static readonly KeyAction[] ArsenalActions =
        {
            KeyAction.Ability0, KeyAction.Ability1, KeyAction.Ability2, KeyAction.Dash
        };
        static readonly string[][] ArsenalPicks =
        {
            new[] { "Dégâts", "Recharge", "Feu : dégâts par seconde" },
            new[] { "Dégâts", "Recharge", "Dégâts par mini-grenade" },
            new[] { "Durée", "Cadence du tir", "Recharge" },
            new[] { "Recharge", "Charges", "Onde : dégâts" }
        };
        /// <summary>
        /// These hold -1 until the first refresh. _shownKeys is compared with Settings.KeysVersion.
        /// _shownOfferCount stores the hint key built in UpdateCards, not a plain count.
        /// </summary>
        int _shownRerolls = -1;
        int _shownKeys = -1;
        int _shownOfferCount = -1;
        /// <summary>
        /// AffixNames is indexed by the enemy's affix byte. Affix 0 is skipped in UpdateEliteTags,
        /// so its empty name never shows. LegendNames and LegendMarks are parallel.
        /// </summary>
        static readonly string[] AffixNames = { "", "Rapide", "Blindé", "Explosif", "Vampirique", "Diviseur" };
        static readonly string[] LegendNames = { "Toi", "Ennemis", "Élites", "Boss", "Expérience", "Coffres" };
        static readonly string[] LegendMarks = { "hero", "enemy", "elite", "boss", "xp", "chest" };
        /// <summary>
        /// Indexed by (int)BonusKind. The bonus gauges use entries 1 to 3, because gauge i shows
        /// kind i + 1.
        /// </summary>
        static readonly string[] BonusStyle = { "bonus--aimant", "bonus--vent", "bonus--jade", "bonus--fureur" };

        /// <summary>
        /// Frame rate smoothed by LateUpdate. It starts at 60 so the debug line does not open at
        /// zero.
        /// </summary>
        float _fps = 60f;
        /// <summary>
        /// Per-gauge state for timed bonus i, which is BonusKind i + 1. _bonusSeconds is the
        /// whole-second count last written.
        /// </summary>
        readonly Plate[] _bonusPlate = new Plate[TimedBonuses];
        readonly Label[] _bonusTime = new Label[TimedBonuses];
        readonly Meter[] _bonusMeter = new Meter[TimedBonuses];
        readonly bool[] _bonusShown = new bool[TimedBonuses];
        readonly int[] _bonusSeconds = new int[TimedBonuses];

        /// <summary>
        /// _world is the World the cached values belong to. When GameLoop returns a different
        /// instance, LateUpdate calls ResetRun.
        /// </summary>
        GameLoop _loop;
        Camera _camera;
        World _world;
        VisualElement _bossUnit;
        VisualElement _twinUnit;
        VisualElement _bigMapWrap;
        Label _twinName;
        EliteTag[] _eliteTags;
        Meter _xp;
        Meter _hpMeter;
        Meter _bossMeter;
        Meter _twinMeter;
        Meter _waveMeter;
        Minimap _map;
        Minimap _bigMap;
        VisualElement _root;
        VisualElement _vignette;
        VisualElement _hp;
        VisualElement _boss;
        VisualElement _banner;
        VisualElement _cards;
        VisualElement _reroll;
        VisualElement _revive;
        VisualElement _safe;
        Label _level;
        Label _wave;
        Label _timer;
        Label _kills;
        Label _hpText;
        Label _bossName;
        Label _bannerTitle;
        Label _bannerSub;
        Label _debug;
        Label _cardsTitle;
        Label _cardsHint;
        Label _rerollText;
        Slot _dash;
        Slot[] _spells;
        WeaponRow[] _weapons;
        CardView[] _cardViews;
        UiSparks _sparks;
        /// <summary>
        /// Assigned from outside and may stay null. Hover checks it before playing.
        /// </summary>
        public AudioPlayer Sounds;
        /// <summary>
        /// Created at runtime in Build and released in OnDestroy.
        /// </summary>
        Texture2D _vignetteTexture;
        Plate _stats;
        Plate _arsenal;
        VisualElement _mapHint;
        VisualElement _statsHint;
        /// <summary>
        /// Column that holds the Seconde chance plate and the weapon rows. Open sheets slide it
        /// away with build--off.
        /// </summary>
        VisualElement _build;
        Label _statsKey;
        /// <summary>
        /// _statsPinned flips on each press of the stats key. _sheetsShown records whether the
        /// stats and arsenal panels are open and is set in UpdateMap.
        /// </summary>
        bool _statsPinned;
        bool _sheetsShown;
        /// <summary>
        /// _front is the root of the front layer. _bar is the spell bar, _barHome its usual parent,
        /// and _barInFront tells which of the two parents holds it.
        /// </summary>
        VisualElement _front;
        VisualElement _bar;
        VisualElement _barHome;
        bool _barInFront;

        // ------------------------------------------------------------------ combo

        Plate _comboA;
        Plate _comboB;
        Plate _comboResult;
        CardIcon _comboIconA;
        CardIcon _comboIconB;
        CardIcon _comboIconResult;
        Label _comboPlus;
        VisualElement _comboFx;
        /// <summary>
        /// _comboPending is set by StartCombo and consumed by UpdateCombo. _comboMerge picks the
        /// merge animation over the "ready" preview. _comboBurst makes sure the sparks fire once
        /// per merge. _comboStart is the unscaled time the animation began.
        /// </summary>
        bool _comboPending;
        bool _comboRunning;
        bool _comboMerge;
        bool _comboBurst;
        float _comboStart;
        string _comboTitle, _comboSub;

        /// <summary>
        /// Children go into the hidden combo-fx box in this order: slot A, slot B, the plus sign,
        /// then the result slot.
        /// </summary>
        void BuildCombo()
        {
            _comboFx = Box(_root, "combo-fx hidden");
            _comboA = ComboSlot("combo-slot", out _comboIconA);
            _comboB = ComboSlot("combo-slot", out _comboIconB);
            _comboPlus = Text(_comboFx, "combo-plus bold-i", "+");
            _comboResult = ComboSlot("combo-slot combo-slot--result", out _comboIconResult);
        }

        /// <summary>
        /// A panel with a CardIcon inside. The icon goes out through the out parameter so
        /// StartCombo can change it later.
        /// </summary>
        Plate ComboSlot(string classes, out CardIcon icon)
        {
            var slot = Panel(_comboFx, classes);
            icon = new CardIcon();
            icon.AddToClassList("combo-icon");
            slot.Add(icon);
            return slot;
        }

        /// <summary>Prépare l'animation de fusion dès que le joueur clique la carte.</summary>
        void OnComboCard(World w, int card)
        {
            // An evolution or fusion card is itself the result, so a merge plays right away. An
            // evolution's title is "<weapon> évolue". A fusion's title joins its two recipe cards,
            // with Of choosing "de" or "d'".
            var def = Cards.All[card];
            string title;
            if (def.Family == CardFamily.Evolution || def.Family == CardFamily.Fusion)
            {
                bool evo = def.Family == CardFamily.Evolution;
                title = evo ? Cards.All[Card.Weapon[def.Weapon]].Name + " évolue" : "Fusion " + Of(Cards.All[Card.RecipeA[card]].Name) + " et " + Cards.All[Card.RecipeB[card]].Name;
                StartCombo(w, card, true, def.Name, title);
                return;
            }
            // Only stat and weapon cards can complete a recipe. Other families never start a
            // preview.
            if (def.Family != CardFamily.Stat && def.Family != CardFamily.Weapon) return;
            // Prendre la dernière autorise une fusion que l'écran suivant peut proposer.
            if (w.CardLevel[card] < def.MaxLevel) return;
            // Looks for a recipe that uses this card and that the world lets the hero take. The
            // first takeable evolution wins, and an evolution replaces a fusion found earlier.
            // With only fusions, the first fusion found stays.
            int recipe = -1;
            for (int i = 0; i < Cards.All.Length; i++)
            {
                var f = Cards.All[i].Family;
                if (f != CardFamily.Evolution && f != CardFamily.Fusion) continue;
                if (Card.RecipeA[i] != card && Card.RecipeB[i] != card) continue;
                if (!w.CanTake(i)) continue;
                if (recipe < 0 || f == CardFamily.Evolution && Cards.All[recipe].Family == CardFamily.Fusion) recipe = i;
            }
            if (recipe < 0) return;
            bool evolution = Cards.All[recipe].Family == CardFamily.Evolution;
            // Preview mode, with merge set to false: both ingredients slide in beside a plus sign,
            // and the banner names the card due at the next draw.
            StartCombo(w, recipe, false, evolution ? "Évolution prête" : "Fusion prête", Cards.All[recipe].Name + " au prochain tirage");
        }

        /// <summary>Construit la scène sans la montrer avant d'avoir le bon état.</summary>
        void StartCombo(World w, int card, bool merge, string title, string sub)
        {
            // Only loads the icons and arms the pending flag. The box stays hidden until
            // UpdateCombo sees that the card overlay is closed.
            _comboIconA.Show(Card.RecipeA[card], w.Kind);
            _comboIconB.Show(Card.RecipeB[card], w.Kind);
            _comboIconResult.Show(card, w.Kind);
            _comboMerge = merge;
            _comboTitle = title;
            _comboSub = sub;
            _comboPending = true;
        }

        /// <summary>Deux slots se rencontrent, puis une carte remplace leurs deux noms.</summary>
        void UpdateCombo(float now)
        {
            // Build has not run yet.
            if (_comboFx == null) return;
            // A pending combo waits while the card overlay is up, so it starts only after the
            // offer has closed.
            if (_comboPending && !_cardsShown)
            {
                // En pause (hors gel de débogage), l'animation attend la reprise.
                if (!_loop.Paused || _loop.DebugFrozen)
                {
                    _comboPending = false;
                    _comboRunning = true;
                    _comboBurst = false;
                    _comboStart = now;
                    _comboFx.RemoveFromClassList("hidden");
                    // A merge shows the result slot and hides the plus sign. A preview does the
                    // opposite.
                    _comboResult.EnableInClassList("hidden", !_comboMerge);
                    _comboPlus.EnableInClassList("hidden", _comboMerge);
                    // The combo banner style also adds banner--gold in ShowBanner.
                    ShowBanner(_comboTitle, _comboSub, ComboBanner, now);
                }
            }

            if (!_comboRunning) return;
            // A new card offer cuts a running animation short.
            if (_cardsShown)
            {
                StopCombo();
                return;
            }

            float age = now - _comboStart;
            // For example, a merge has total 3.07 s and a preview 2.65 s. The animation stops once
            // age reaches that total.
            float total = (_comboMerge ? ComboTravel : 0f) + ComboHold + ComboFade;
            if (age >= total)
            {
                StopCombo();
                return;
            }

            // The value stays 1 until the last ComboFade seconds, then falls linearly to 0. For
            // example, in a merge at age 2.895 it gives 1 − (0.175 / 0.35) = 0.5.
            float fade = 1f - Mathf.Clamp01((age - (total - ComboFade)) / ComboFade);
            if (_comboMerge)
            {
                // u goes from 0 to 1 over ComboTravel. The offset follows u², so the slots start
                // slow and speed up. At age 0.21, u = 0.5 and the offset is 420 − 420 × 0.25 =
                // 315. The slots fade in over the first 0.12 s and vanish the instant u reaches 1.
                float u = Mathf.Clamp01(age / ComboTravel);
                float diff = Mathf.Lerp(ComboFrom, 0f, u * u);
                float live = Mathf.Clamp01(age / 0.12f) * (u < 1f ? 1f : 0f);
                Pose(_comboA, -diff, 1f, live);
                Pose(_comboB, diff, 1f, live);
                // Fires once, at the moment the two slots meet.
                if (u >= 1f && !_comboBurst)
                {
                    _comboBurst = true;
                    if (_sparks != null) _sparks.Burst(_comboResult.worldBound, CardArt.GoldTint, 0f, _comboResult.Cut);
                }

                // At contact the result is scaled 1 + 0.45 = 1.45. It eases back to 1 over
                // ComboPop with a squared falloff, and it is invisible before contact.
                float pop = Mathf.Clamp01((age - ComboTravel) / ComboPop);
                var scale = u < 1f ? 1f : 1f + ComboPopScale * (1f - pop) * (1f - pop);
                Pose(_comboResult, 0f, scale, u < 1f ? 0f : fade);
            }
            else
            {
                // grow eases out cubically over 0.3 s. The slots slide from ±210 to ±90 and wobble
                // ±5 % in scale. The plus sign fades in with them.
                float grow = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.3f), 3f);
                float jitter = 1f + 0.05f * Mathf.Sin(age * 7f);
                Pose(_comboA, -90f - (1f - grow) * 120f, jitter, grow * fade);
                Pose(_comboB, 90f + (1f - grow) * 120f, jitter, grow * fade);
                _comboPlus.style.opacity = grow * fade;
            }
        }

        /// <summary>
        /// Writes the inline translate, uniform scale and opacity that the combo animation needs.
        /// </summary>
        static void Pose(VisualElement e, float x, float scale, float opacity)
        {
            e.style.translate = new Translate(x, 0f);
            e.style.scale = new Scale(new Vector3(scale, scale, 1f));
            e.style.opacity = opacity;
        }

        /// <summary>
        /// Only the running animation stops. _comboPending is left as is, so a combo queued
        /// meanwhile still starts later.
        /// </summary>
        void StopCombo()
        {
            _comboRunning = false;
            _comboFx.AddToClassList("hidden");
        }

        // ----------------------------------------------------------- bulle sur le sort

        /// <summary>Déplace la barre des sorts au premier plan ou la remet à sa place.</summary>
        void PlaceSpellBar(bool front)
        {
            // Returns early when nothing changes, so the bar is not moved to a new parent every
            // frame. Insert(0) puts the bar ahead of the tooltip in the front layer's children, so
            // the tooltip draws on top. Add puts it back at the end of its home container.
            if (front == _barInFront) return;
            _barInFront = front;
            if (front)
                _front.Insert(0, _bar);
            else
                _barHome.Add(_bar);
        }

        /// <summary>Bulle d'aide des slots, au premier plan pour rester au-dessus de la barre.</summary>
        void BuildSpellTip()
        {
            // Lives in the front layer, hidden. All TipRows rows are made now, and FillSpellTip
            // only hides the rows it does not use.
            _tip = Panel(_front, "spell-tip hidden");

            var head = Box(_tip, "spell-tip-head");
            var icon = Panel(head, "spell-tip-icon");
            _tipGlyph = new GlyphElement(GlyphKind.Dash);
            _tipGlyph.AddToClassList("spell-tip-glyph");
            icon.Add(_tipGlyph);
            var titles = Box(head, "spell-tip-titles");
            _tipKind = Text(titles, "spell-tip-kind semi-i", "");
            _tipName = Text(titles, "spell-tip-name bold-i", "");
            _tipKey = Text(Panel(head, "key-tag spell-tip-key"), "key-tag-text semi", "");
            _tipText = Text(_tip, "spell-tip-text regular", "");

            var rows = Box(_tip, "spell-tip-rows");
            _tipRows = new VisualElement[TipRows];
            _tipLabels = new Label[TipRows];
            _tipValues = new Label[TipRows];
            for (int i = 0; i < TipRows; i++)
            {
                _tipRows[i] = Box(rows, "spell-tip-row");
                _tipLabels[i] = Text(_tipRows[i], "spell-tip-label regular", "");
                _tipValues[i] = Text(_tipRows[i], "spell-tip-value bold-i", "");
            }
            _tipHint = Text(_tip, "spell-tip-hint semi-i", "");
        }

        Plate _tip;
        GlyphElement _tipGlyph;
        Label _tipKind;
        Label _tipName;
        Label _tipKey;
        Label _tipText;
        Label _tipHint;
        VisualElement[] _tipRows;
        Label[] _tipLabels;
        Label[] _tipValues;
        /// <summary>
        /// Time of the next forced refill. It keeps the cooldown countdown moving even when slot
        /// and state stay the same.
        /// </summary>
        float _tipRefreshAt;

        /// <summary>Slot survolé par la souris, ou <c>NoSlot</c>.</summary>
        int SlotUnderMouse(World w)
        {
            // No hover while a card choice is open or the hero is dead.
            if (w.AwaitingChoice || w.Player.Dead) return NoSlot;
            // Turns the mouse pixel into panel coordinates and tests slot bounds. Dash is tested
            // first, then spells in index order.
            var p = CardPanelLayout.ToPanel(_loop.MousePixel, Screen.height);
            if (_dash.Root.worldBound.Contains(p)) return DashSlot;
            for (int i = 0; i < Spells.Count; i++)
                if (_spells[i].Root.worldBound.Contains(p)) return i;
            return NoSlot;
        }

        void UpdateSpellTip(World w, float now)
        {
            // Tells the loop which spell is hovered. The dash slot and no slot both report -1.
            int hover = SlotUnderMouse(w);
            _loop.HoveredSpell = hover >= 0 ? hover : -1;
            // Moves the hover class only when the hovered slot changes. The hover sound plays on
            // each entry into a slot, including a move from one slot to the next.
            if (hover != _hoverSlot)
            {
                if (_hoverSlot != NoSlot) SlotRoot(_hoverSlot).RemoveFromClassList("slot--hover");
                if (hover != NoSlot)
                {
                    SlotRoot(hover).AddToClassList("slot--hover");
                    Hover();
                }
                _hoverSlot = hover;
            }

            int aim = _loop.TargetSpell;
            for (int i = 0; i < Spells.Count; i++)
                _spells[i].Root.EnableInClassList("slot--aim", i == aim);

            int slot = hover;
            if (slot == NoSlot)
            {
                HideSpellTip();
                return;
            }

            // state packs aim as 2 and ready as 1, giving values 0 to 3. For example, a spell that
            // is aimed and ready gives 3. The tooltip refills when the slot or this code changes,
            // or every 0.2 s.
            bool ready = slot == DashSlot ? w.Player.DashCharges > 0 : w.SpellCooldownLeft(slot) == 0;
            int state = (slot == aim ? 2 : 0) + (ready ? 1 : 0);
            if (slot != _tipSlot || state != _tipState || now >= _tipRefreshAt)
            {
                // The hidden class is removed only when the slot changes. Moving from one slot to
                // another leaves the tooltip visible.
                if (slot != _tipSlot) _tip.RemoveFromClassList("hidden");
                _tipSlot = slot;
                _tipState = state;
                _tipRefreshAt = now + 0.2f;
                FillSpellTip(w, slot, slot == aim, ready);
            }
            // Placed every frame, because slot bounds and the tooltip's own size can change while
            // it is open.
            PlaceSpellTip(SlotRoot(slot));
        }

        void HideSpellTip()
        {
            // Guard: the class is added only once per hide.
            if (_tipSlot == NoSlot) return;
            _tipSlot = NoSlot;
            _tip.AddToClassList("hidden");
        }

        /// <summary>Oublie le survol et cache la bulle quand le HUD est masqué.</summary>
        void ResetSpellBar()
        {
            // Clears the hover reported to the loop and the slot's hover class, so nothing stays
            // lit while the HUD is hidden.
            if (_loop != null) _loop.HoveredSpell = -1;
            if (_hoverSlot != NoSlot && _dash != null) SlotRoot(_hoverSlot).RemoveFromClassList("slot--hover");
            _hoverSlot = NoSlot;
            if (_tip != null) HideSpellTip();
        }

        /// <summary>
        /// Maps DashSlot to the dash slot and any other value to a spell index. Callers never pass
        /// NoSlot.
        /// </summary>
        VisualElement SlotRoot(int slot) => slot == DashSlot ? _dash.Root : _spells[slot].Root;

        void FillSpellTip(World w, int slot, bool aiming, bool ready)
        {
            // Kit arrays and HeroGlyphs.Of take spell slot + 1, the same offset UpdateSkills uses.
            var info = HeroKits.Of(w.Kind);
            if (slot == DashSlot)
            {
                _tipGlyph.Kind = GlyphKind.Dash;
                SetText(_tipKind, "MOBILITÉ");
                SetText(_tipName, "Dash");
                SetText(_tipKey, _dash.Key.text);
                SetText(_tipText, "Bond dans le sens de la course. Invincible pendant le bond et 0,1 s après.");
                w.FillAbilitySheet(Ability.Dash, _tipSheet);
                // A dash that is not ready shows the time until recharge, with one decimal.
                SetText(_tipHint, ready ? "Prêt" : "Prêt dans " + Seconds(w.Player.DashRechargeTicks));
            }
            else
            {
                _tipGlyph.Kind = HeroGlyphs.Of(w.Kind, slot + 1);
                // Slot Spells.R is labelled as the ultimate, and the others as ordinary spells.
                SetText(_tipKind, slot == Spells.R ? "ULTIME" : "SORT");
                SetText(_tipName, info.AbilityNames[slot + 1]);
                SetText(_tipKey, _spells[slot].Key.text);
                SetText(_tipText, info.AbilityTexts[slot + 1]);
                w.FillAbilitySheet(Ability.Spell0 + slot, _tipSheet);
                // The wait text is prefixed to the click hint. An aimed spell explains how to
                // launch or cancel, and an unaimed one how to start aiming.
                var wait = ready ? "" : "Prêt dans " + Seconds(w.SpellCooldownLeft(slot)) + ". ";
                SetText(_tipHint, aiming
                    ? wait + "Clic sur le terrain : lancer. Clic droit : annuler."
                    : wait + "Clic : voir la zone, puis clic pour lancer.");
            }
            _tipGlyph.Tint = ready ? Cyan : Dim;
            _tip.EnableInClassList("spell-tip--aim", aiming);

            // Sheet rows beyond TipRows are not shown. Rows past the sheet's count are hidden
            // instead of cleared.
            int rows = Mathf.Min(_tipSheet.Count, TipRows);
            for (int i = 0; i < TipRows; i++)
            {
                bool on = i < rows;
                _tipRows[i].EnableInClassList("hidden", !on);
                if (!on) continue;
                SetText(_tipLabels[i], _tipSheet.Rows[i].Label);
                SetText(_tipValues[i], _tipSheet.Text(i));
            }
        }

        /// <summary>
        /// Converts ticks to seconds at 60 per second, with one decimal and the French comma. For
        /// example, 95 ticks gives "1,6 s".
        /// </summary>
        static string Seconds(int ticks) =>
            (ticks / 60f).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " s";

        void PlaceSpellTip(VisualElement slot)
        {
            // Slot bounds are converted into front-layer coordinates, because the slot may sit in
            // the main layer or in the front one.
            var r = _front.WorldToLocal(slot.worldBound);
            float w = _tip.layout.width, h = _tip.layout.height;
            // Pas encore mesuré au premier affichage : la prochaine frame le replacera.
            if (float.IsNaN(w) || float.IsNaN(h)) return;
            // Centres the tooltip over the slot and clamps it inside the margins. Max keeps the
            // upper bound at least TipMargin when the tooltip is wider than the layer. For
            // example, on a 1920-wide layer with a 300-wide tooltip over a slot centred at 100, x
            // = −50 is clamped to 16.
            float x = Mathf.Clamp(r.center.x - w * 0.5f, TipMargin, Mathf.Max(TipMargin, _front.layout.width - w - TipMargin));
            // Sits TipGap above the slot. When there is no room above, it sticks to the top margin
            // and may overlap the slot.
            float y = Mathf.Max(TipMargin, r.yMin - h - TipGap);
            _tip.style.left = x;
            _tip.style.top = y;
        }

        // ----------------------------------------------------------------- équipe

        readonly MateRow[] _mates = new MateRow[MaxMates];
        /// <summary>
        /// Ally tags follow teammates in the world. The revive prompt, downed overlay and waiting
        /// plate hang directly from _root.
        /// </summary>
        AllyTag[] _allyTags;
        VisualElement _team;
        VisualElement _revivePrompt;
        VisualElement _downed;
        Label _reviveKey;
        Label _reviveText;
        Label _downedSub;
        Label _waitingText;
        Meter _reviveBar;
        Plate _waiting;
        /// <summary>
        /// Current visibility of each team element, updated only through Toggle.
        /// </summary>
        bool _teamShown;
        bool _promptShown;
        bool _downedShown;
        bool _waitingShown;

        /// <summary>
        /// The teammate panel lives in _safe. Ally tags, revive prompt, downed overlay and waiting
        /// plate live in _root. All of them start hidden.
        /// </summary>
        void BuildTeam()
        {
            _team = Box(_safe, "team hidden");
            for (int i = 0; i < _mates.Length; i++)
            {
                var mate = new MateRow();
                mate.Root = Panel(_team, "mate hidden");
                mate.Mark = Panel(mate.Root, "mate-mark");
                var text = Box(mate.Root, "mate-text");
                var head = Box(text, "mate-head");
                mate.Name = Text(head, "mate-name semi-i", "");
                mate.State = Text(head, "mate-state bold-i", "");
                mate.Hp = Gauge(text, "mate-hp");
                _mates[i] = mate;
            }

            _allyTags = new AllyTag[MaxMates];
            for (int i = 0; i < _allyTags.Length; i++)
            {
                var tag = new AllyTag();
                tag.Root = Box(_root, "ally hidden");
                tag.Name = Text(tag.Root, "ally-name bold-i", "");
                tag.State = Text(tag.Root, "ally-state semi-i hidden", "");
                _allyTags[i] = tag;
            }

            _revivePrompt = Box(_root, "revive-prompt hidden");
            var line = Box(_revivePrompt, "revive-line");
            _reviveKey = Text(Panel(line, "key-tag"), "key-tag-text semi", "");
            _reviveText = Text(line, "revive-text bold-i", "");
            _reviveBar = Gauge(_revivePrompt, "revive-bar");
            // A high fill speed, so the revive bar follows progress closely.
            _reviveBar.FillSpeed = 30f;

            _downed = Box(_root, "downed hidden");
            Text(_downed, "downed-title display", "À TERRE");
            _downedSub = Text(_downed, "downed-sub semi-i", "");

            _waiting = Panel(_root, "waiting hidden");
            _waitingText = Text(_waiting, "waiting-text bold-i", "");
        }

        /// <summary>Affiche ou cache un élément seulement quand l'état change.</summary>
        static void Toggle(VisualElement e, ref bool shown, bool show)
        {
            if (shown == show) return;
            shown = show;
            e.EnableInClassList("hidden", !show);
        }

        /// <summary>
        /// Counts down from the downed tick to Coop.ReviveDelayTicks, rounded up to whole seconds
        /// at 60 ticks per second. For example, 61 ticks left gives 2 and 60 gives 1. Once the
        /// delay has passed it returns 0.
        /// </summary>
        static int SecondsLeft(World w, int hero)
        {
            int left = Coop.ReviveDelayTicks - (w.Tick - w.Team[hero].Player.DownSince);
            if (left <= 0) return 0;
            return (left + 60 - 1) / 60;
        }

        void UpdateTeam(World w, float now)
        {
            // Panneau d'équipe seulement en partie en réseau à plusieurs.
            bool team = _loop.IsNetRun && w.TeamSize > 1;

            // Masqué quand les fiches de stats sont ouvertes.
            Toggle(_team, ref _teamShown, team && !_sheetsShown);

            // Teammate rows are filled in team order, skipping the local hero. mates counts the
            // rows used, so rows shift when a teammate ahead of another is skipped. _sheetsShown
            // above is set later, in UpdateMap, so it holds the previous frame's value here.
            int me = _loop.LocalHero;
            int mates = 0;
            if (team)
            {
                for (int h = 0; h < w.TeamSize && mates < _mates.Length; h++)
                {
                    if (h == me) continue;
                    var row = _mates[mates++];
                    if (!row.Visible)
                    {
                        row.Visible = true;
                        row.Root.RemoveFromClassList("hidden");
                    }

                    var member = w.Team[h];
                    // Colour, name and a snapped health bar are set only when a row starts showing
                    // a different hero.
                    if (row.Hero != h)
                    {
                        row.Hero = h;
                        row.Mark.SetFill(TeamColors.Of(h));
                        row.Name.text = _loop.HeroName(h);
                        row.Name.style.color = TeamColors.Of(h);
                        row.Hp.Snap(Mathf.Clamp01(member.Player.Hp / member.Hero.MaxHp));
                    }

                    // A teammate who is dead or has left shows an empty bar.
                    float hp = member.Player.Dead || member.Player.Gone ? 0f : Mathf.Clamp01(member.Player.Hp / member.Hero.MaxHp);
                    row.Hp.Follow(hp, Time.unscaledDeltaTime);

                    // A teammate who left reads PARTI. A living one shows nothing. A downed one
                    // shows a countdown, then À RELEVER once the delay is over.
                    string state = member.Player.Gone ? "PARTI"
                        : !member.Player.Dead ? ""
                        : SecondsLeft(w, h) > 0 ? "À TERRE " + SecondsLeft(w, h) + " s" : "À RELEVER";
                    SetText(row.State, state);
                    row.Root.EnableInClassList("mate--down", member.Player.Dead || member.Player.Gone);
                    // Marks the row as ready to revive only once the countdown has reached zero.
                    row.Root.EnableInClassList("mate--ready", member.Player.Dead && !member.Player.Gone && state == "À RELEVER");
                }
            }

            // Rows past the number of teammates shown are hidden.
            for (int i = mates; i < _mates.Length; i++)
            {
                if (!_mates[i].Visible) continue;
                _mates[i].Visible = false;
                _mates[i].Root.AddToClassList("hidden");
            }

            // UpdateRevive reads _waitingShown before UpdateWaiting refreshes it, so it sees the
            // previous frame's value.
            UpdateAllyTags(w, team, me);
            UpdateRevive(w, team, me);
            UpdateWaiting(w, team);
        }

        /// <summary>Trois repères d'alliés au maximum, seulement pour ceux qui sont à l'écran.</summary>
        void UpdateAllyTags(World w, bool team, int me)
        {
            // Tags go, in team order, to the first on-screen allies, so a given tag can change
            // hero from one frame to the next.
            int shown = 0;
            var panel = _root.panel;
            if (team && panel != null && _camera != null && !_cardsShown)
            {
                float alpha = _loop.Alpha;
                for (int h = 0; h < w.TeamSize && shown < _allyTags.Length; h++)
                {
                    var others = w.Team[h];
                    if (h == me || others.Player.Gone) continue;
                    // Interpolated with the loop's Alpha so the tag tracks the rendered position
                    // between ticks. The tag sits lower over a downed ally.
                    var p = Vec2.Lerp(others.Player.PrevPos, others.Player.Pos, alpha);
                    var worldPoint = new Vector3(p.X, others.Player.Dead ? 2.4f : 3.1f, p.Y);
                    var screen = _camera.WorldToViewportPoint(worldPoint);
                    // Skips allies behind the camera or outside the viewport's 0 to 1 range.
                    if (screen.z <= 0f || screen.x < 0f || screen.x > 1f || screen.y < 0f || screen.y > 1f) continue;

                    // Converts the world point into panel coordinates and moves the tag there with
                    // a translate.
                    var panelPoint = RuntimePanelUtils.CameraTransformWorldToPanel(panel, worldPoint, _camera);
                    var tag = _allyTags[shown++];
                    tag.Root.style.translate = new Translate(panelPoint.x, panelPoint.y);
                    if (!tag.Visible)
                    {
                        tag.Visible = true;
                        tag.Root.RemoveFromClassList("hidden");
                    }

                    if (tag.Hero != h)
                    {
                        tag.Hero = h;
                        tag.Name.text = _loop.HeroName(h);
                        tag.Name.style.color = TeamColors.Of(h);
                    }

                    bool down = others.Player.Dead;
                    tag.State.EnableInClassList("hidden", !down);
                    if (down)
                    {
                        int left = SecondsLeft(w, h);
                        SetText(tag.State, left > 0 ? left + " s" : "À RELEVER");
                    }
                }
            }

            // Hiding a tag resets its Hero to -1, so the name is rewritten the next time it shows.
            for (int i = shown; i < _allyTags.Length; i++)
            {
                var tag = _allyTags[i];
                if (!tag.Visible) continue;
                tag.Visible = false;
                tag.Hero = -1;
                tag.Root.AddToClassList("hidden");
            }
        }

        void UpdateRevive(World w, bool team, int me)
        {
            bool prompt = false, down = false;
            // No prompt once the run is over, while cards are open, or while the waiting plate
            // shows.
            if (team && !w.Over && !_cardsShown && !_waitingShown)
            {
                var self = w.Team[me];
                if (self.Active)
                {
                    // A target of 0 or more means the local hero can revive someone now. The key
                    // label and the progress bar are shown, and the bar follows ReviveTicks
                    // divided by 60.
                    int target = w.ReviveTarget(me);
                    if (target >= 0)
                    {
                        prompt = true;
                        SetText(_reviveKey, InputReader.KeyLabel(KeyMap.PathOf(_loop.Profile.Options, KeyAction.Revive)));
                        SetText(_reviveText, "Relever " + _loop.HeroName(target));
                        _reviveBar.Follow(w.Team[target].Player.ReviveTicks / 60f, Time.unscaledDeltaTime);
                        _reviveKey.parent.EnableInClassList("hidden", false);
                        _reviveBar.EnableInClassList("hidden", false);
                    }
                    else
                    {
                        // Compte à rebours quand un allié à terre est à portée mais pas encore relevable.
                        for (int h = 0; h < w.TeamSize; h++)
                        {
                            var member = w.Team[h];
                            if (h == me || !member.Player.Dead || member.Player.Gone) continue;
                            // 6.25 is 2.5 squared, so only downed allies within 2.5 units count.
                            // The first one found is shown, without key or bar.
                            if ((member.Player.Pos - self.Player.Pos).LengthSq > 6.25f) continue;
                            prompt = true;
                            SetText(_reviveText, _loop.HeroName(h) + " : relevable dans " + SecondsLeft(w, h) + " s");
                            _reviveKey.parent.EnableInClassList("hidden", true);
                            _reviveBar.EnableInClassList("hidden", true);
                            _reviveBar.Snap(0f);
                            break;
                        }
                    }
                }
                else if (self.Player.Dead && !self.Player.Gone)
                {
                    // The local hero is downed. The text reads, in priority order, "being
                    // revived", then the countdown, then the call to come closer.
                    down = true;
                    int left = SecondsLeft(w, me);
                    SetText(_downedSub, self.Player.ReviveTicks > 0 ? "Un allié te relève"
                        : left > 0 ? "Un allié pourra te relever dans " + left + " s"
                        : "Un allié peut te relever : qu'il vienne près de toi");
                }
            }
            // Whenever no prompt shows, the bar is snapped to 0 so the next revive starts empty.
            if (!prompt) _reviveBar.Snap(0f);

            Toggle(_revivePrompt, ref _promptShown, prompt);
            Toggle(_downed, ref _downedShown, down);
        }

        /// <summary>Pendant qu'un coéquipier choisit une carte, on affiche qui choisit.</summary>
        void UpdateWaiting(World w, bool team)
        {
            // Shows when the world awaits a choice but the local hero has no offer, meaning
            // another hero is choosing.
            bool waiting = team && !w.Over && w.AwaitingChoice && w.OfferCount == 0 && !_loop.NetMenuOpen;
            if (waiting)
            {
                string who = "";
                int count = 0;
                for (int h = 0; h < w.TeamSize; h++)
                    if (w.Team[h].OfferCount != 0) who += (count++ > 0 ? ", " : "") + _loop.HeroName(h);
                // Names are joined with ", ", and the verb is plural from two names up. For
                // example, with two heroes: "A, B choisissent une carte".
                SetText(_waitingText, who + (count > 1 ? " choisissent une carte" : " choisit une carte"));
            }
            Toggle(_waiting, ref _waitingShown, waiting);
        }

        public void Init(GameLoop loop, Camera gameCamera, VisualAssets assets)
        {
            // _root stays null when Init stops early, and LateUpdate then does nothing.
            _loop = loop;
            _camera = gameCamera;

            // Aucun repli sur un PanelSettings invalide : on le signale au lieu de masquer un oubli de
            // configuration et de faire croire plus tard que la boucle de jeu a échoué.
            if (assets.HudPanel == null || assets.HudStyle == null)
            {
                Debug.LogError("Interface absente : reconstruire la scène de jeu.");
                return;
            }

            // The host is created inactive so the UIDocument gets its panelSettings before Unity
            // enables the component.
            var host = new GameObject("Interface");
            host.transform.SetParent(transform, false);
            host.SetActive(false);
            var document = host.AddComponent<UIDocument>();
            document.panelSettings = assets.HudPanel;
            host.SetActive(true);

            var root = document.rootVisualElement;
            // The root ignores picking and stretches over the whole screen, so clicks reach the
            // game.
            root.pickingMode = PickingMode.Ignore;
            root.style.position = Position.Absolute;
            root.style.left = 0;
            root.style.top = 0;
            root.style.right = 0;
            root.style.bottom = 0;
            root.styleSheets.Add(assets.HudStyle);

            // Order matters: Build needs both _root and _front. _sparks is added to the document
            // root after the hud, so it draws above it. ResetRun then clears the cached values.
            _root = Box(root, "hud");
            _front = BuildFront(assets);
            Build();
            _sparks = new UiSparks();
            root.Add(_sparks);
            ResetRun();
        }

        /// <summary>Une couche visible avant le relief, pour que la bulle d'un slot reste lisible par-dessus.</summary>
        VisualElement BuildFront(VisualAssets assets)
        {
            // A second document with sortingOrder 20 draws above the main one and holds the spell
            // tooltip, plus the spell bar when it is moved forward.
            var host = new GameObject("Interface, premier plan");
            host.transform.SetParent(transform, false);
            host.SetActive(false);
            var document = host.AddComponent<UIDocument>();
            document.panelSettings = assets.HudPanel;
            document.sortingOrder = 20f;
            host.SetActive(true);

            var root = document.rootVisualElement;
            root.pickingMode = PickingMode.Ignore;
            root.style.position = Position.Absolute;
            root.style.left = 0;
            root.style.top = 0;
            root.style.right = 0;
            root.style.bottom = 0;
            root.styleSheets.Add(assets.HudStyle);
            return Box(root, "hud");
        }

        void OnDestroy()
        {
            // The texture was made at runtime with HideAndDontSave, so it has to be destroyed
            // here.
            if (_vignetteTexture != null) Destroy(_vignetteTexture);
        }

        /// <summary>
        /// Last written values. ResetRun sets them to -1 so the next frame rewrites every one.
        /// </summary>
        int _shownLevel;
        int _shownWave;
        int _shownSeconds;
        int _shownKills;
        int _shownHp;
        int _shownMaxHp;

        /// <summary>
        /// One row per possible StatSheet row. _statsAt is the time of the next stats refresh.
        /// </summary>
        readonly VisualElement[] _statRows = new VisualElement[StatSheet.MaxRows];
        readonly Label[] _statLabels = new Label[StatSheet.MaxRows];
        readonly Label[] _statValues = new Label[StatSheet.MaxRows];
        float _statsAt;
        readonly ArsenalRow[] _arsenalRows = new ArsenalRow[ArsenalRows];
        /// <summary>
        /// _shownBossState is the packed key from UpdateBoss. _shownOfferLevel is the offer key
        /// from UpdateCards. _shownVignette is the last opacity written.
        /// </summary>
        int _shownBossState;
        int _shownOfferLevel;
        float _shownVignette;

        bool _bossShown;
        bool _cardsShown;
        bool _debugShown;
        bool _lowShown;
        bool _bannerOn;
        bool _bannerHidden;
        bool _hudHidden;
        bool _reviveShown;
        bool _rerollShown;
        bool _rerollHover;
        bool _cardsNarrow;
        bool _bigShown;
        bool _bossWaveShown;
        /// <summary>
        /// Counts frames since the offer changed, so cards--in can be added two frames later.
        /// _rerollRect is the last rectangle given to the reroll button.
        /// </summary>
        int _cardsFrames;
        Rect _rerollRect;

        /// <summary>
        /// _hurt jumps to 1 on a hit and fades out over 0.45 s. _bannerUntil and _debugAt are times
        /// on the unscaled clock.
        /// </summary>
        float _bannerUntil;
        float _hurt;
        float _debugAt;

        // ------------------------------------------------------------------ build

        VisualElement _legend;
        /// <summary>
        /// _legendCvd mirrors Palette.Mode == 1. LongName is the name length above which
        /// card-name--long applies. ShinePeriod is the cycle of the legendary shine, in seconds.
        /// </summary>
        bool _legendCvd;
        const int LongName = 17;
        const float ShinePeriod = 2.6f;

        /// <summary>
        /// Creates every element once. UI Toolkit draws children in order, so the vignette is made
        /// first and lies beneath everything, and the card overlay and team elements, made last,
        /// lie above the rest.
        /// </summary>
        void Build()
        {
            _vignetteTexture = BuildVignette();
            _vignette = Box(_root, "fill vignette");
            _vignette.style.backgroundImage = new StyleBackground(_vignetteTexture);

            // Six reusable elite labels, positioned each frame in UpdateEliteTags.
            _eliteTags = new EliteTag[MaxEliteTags];
            for (int i = 0; i < _eliteTags.Length; i++)
            {
                var tag = new EliteTag();
                tag.Root = Box(_root, "elite hidden");
                tag.Name = Text(tag.Root, "elite-name bold-i", "");
                tag.Fill = Gauge(tag.Root, "elite-bar");
                _eliteTags[i] = tag;
            }

            _xp = Gauge(_root, "xp");
            // A FillSpeed of 9 lets the XP bar rise smoothly. UpdateTop snaps it when the value
            // drops.
            _xp.FillSpeed = 9f;

            // The safe zone holds the counters. LayoutSafeZone narrows it on very wide screens.
            _safe = Box(_root, "fill");
            // Au-delà de HudSpanMax, les compteurs restent dans une zone centrée.
            _root.RegisterCallback<GeometryChangedEvent>(e => LayoutSafeZone(e.newRect.width));

            var levelPlate = Panel(_safe, "level");
            Text(levelPlate, "level-caption semi", "NIV");
            _level = Text(levelPlate, "level-value bold-i", "");

            var killsPlate = Panel(_safe, "kills");
            Text(killsPlate, "caption", "ÉLIMINÉS");
            _kills = Text(killsPlate, "kills-value bold-i", "");

            var top = Box(_root, "top-center");
            var wavePlate = Panel(top, "wave-plate");
            _wave = Text(wavePlate, "wave bold-i", "");
            _waveMeter = Gauge(top, "wave-meter");
            _waveMeter.FillSpeed = 20f;
            _timer = Text(top, "timer semi-i", "");

            // The second boss unit starts hidden and appears only for the Duo boss.
            _boss = Box(_root, "boss hidden");
            _bossUnit = Box(_boss, "boss-unit");
            _bossName = Text(_bossUnit, "boss-name bold-i", "");
            _bossMeter = Gauge(_bossUnit, "boss-bar");
            _twinUnit = Box(_boss, "boss-unit hidden");
            _twinName = Text(_twinUnit, "boss-name bold-i", "");
            _twinMeter = Gauge(_twinUnit, "boss-bar");

            _banner = Box(_root, "banner");
            Panel(_banner, "banner-band");
            Panel(_banner, "banner-line");
            _bannerTitle = Text(_banner, "banner-title display", "");
            Panel(_banner, "banner-line");
            _bannerSub = Text(_banner, "banner-sub semi-i", "");

            BuildCombo();

            // The build column holds the Seconde chance plate, then Weapons.MaxOwned hidden rows
            // with Weapons.MaxLevel pips each.
            var build = _build = Box(_safe, "build");
            _revive = Panel(build, "weapon weapon--revive hidden");
            Text(_revive, "weapon-name semi-i", "Seconde chance");
            Text(_revive, "weapon-ready", "Prête");
            _weapons = new WeaponRow[Weapons.MaxOwned];
            for (int i = 0; i < _weapons.Length; i++)
            {
                var row = new WeaponRow();
                row.Root = Panel(build, "weapon hidden");
                row.Name = Text(row.Root, "weapon-name semi-i", "");
                var pips = Box(row.Root, "weapon-pips");
                row.Pips = new VisualElement[Weapons.MaxLevel];
                for (int s = 0; s < row.Pips.Length; s++) row.Pips[s] = Panel(pips, "pip");
                _weapons[i] = row;
            }

            _hp = Box(_safe, "hp");
            _hpMeter = Gauge(_hp, "hp-bar");
            _hpText = Text(_hpMeter, "hp-text bold-i", "");

            // Gauge i is for BonusKind i + 1, with its style from BonusStyle and its upper-case
            // title.
            var bonuses = Box(_safe, "bonuses");
            for (int i = 0; i < TimedBonuses; i++)
            {
                var kind = (BonusKind)(i + 1);
                _bonusPlate[i] = Panel(bonuses, "bonus " + BonusStyle[(int)kind] + " hidden");
                var head = Box(_bonusPlate[i], "bonus-head");
                Text(head, "bonus-name bold-i", BonusTitle(kind).ToUpperInvariant());
                _bonusTime[i] = Text(head, "bonus-time bold-i", "");
                _bonusMeter[i] = Gauge(_bonusPlate[i], "bonus-bar");
            }

            // Conteneur d'origine de la barre des sorts, qui peut passer au premier plan.
            _barHome = Box(_root, "fill");
            // The spell bar holds the dash first, then one slot per spell.
            var bar = _bar = Box(_barHome, "skills");
            _dash = BuildSlot(bar, GlyphKind.Dash);
            _dash.Root.AddToClassList("slot--dash");
            _spells = new Slot[Spells.Count];
            for (int i = 0; i < _spells.Length; i++) _spells[i] = BuildSlot(bar, SpellGlyphs[i]);
            // Built after _front exists, because the tooltip lives in the front layer.
            BuildSpellTip();

            _map = new Minimap();
            _safe.Add(_map);
            _mapHint = Box(_safe, "map-hint");
            // The map hint key text is fixed. Only the stats key label is refreshed by
            // RefreshKeys.
            Text(Panel(_mapHint, "key-tag"), "key-tag-text semi", "TAB");
            Text(_mapHint, "map-hint-text semi-i", "Carte");
            _statsHint = Box(_safe, "map-hint map-hint--stats");
            _statsKey = Text(Panel(_statsHint, "key-tag"), "key-tag-text semi", "");
            Text(_statsHint, "map-hint-text semi-i", "Stats");

            _debug = Text(_root, "debug hidden", "");

            // The large map and its legend start closed. UpdateMap opens them with
            // bigmap-wrap--on.
            _bigMapWrap = Box(_root, "bigmap-wrap");
            _bigMap = new Minimap { Large = true, Margin = 26f };
            _bigMap.AddToClassList("bigmap");
            _bigMapWrap.Add(_bigMap);
            var legend = _legend = Panel(_bigMapWrap, "legend");
            for (int i = 0; i < LegendNames.Length; i++)
            {
                Panel(legend, "legend-mark legend-mark--" + LegendMarks[i]);
                Text(legend, "legend-text semi", LegendNames[i]);
            }

            // Left sheet with the hero stats. The arsenal sheet below is the same panel with
            // stats--right.
            _stats = Panel(_root, "stats");
            Text(_stats, "stats-title bold-i", "STATS");
            Panel(_stats, "stats-streak");
            for (int i = 0; i < StatSheet.MaxRows; i++)
            {
                _statRows[i] = Box(_stats, "stats-row hidden");
                _statLabels[i] = Text(_statRows[i], "stats-label regular", "");
                _statValues[i] = Text(_statRows[i], "stats-value semi-i", "");
            }

            _arsenal = Panel(_root, "stats stats--right");
            Text(_arsenal, "stats-title bold-i", "ARMES ET SORTS");
            Panel(_arsenal, "stats-streak");
            for (int i = 0; i < _arsenalRows.Length; i++)
            {
                var row = new ArsenalRow();
                row.Root = Box(_arsenal, "stats-row hidden");
                row.Label = Text(row.Root, "stats-label regular", "");
                row.Value = Text(row.Root, "stats-value semi-i", "");
                _arsenalRows[i] = row;
            }

            // Built last, so the card overlay and team elements draw above the HUD made before
            // them.
            BuildCards();
            BuildTeam();
        }

        int _weaponCount;

        /// <summary>
        /// A slot stacks the glyph, the cooldown sweep, the seconds text, a hidden charge badge and
        /// a key tag under the box.
        /// </summary>
        Slot BuildSlot(VisualElement parent, GlyphKind kind)
        {
            var slot = new Slot();
            slot.Root = Box(parent, "slot");
            var box = Panel(slot.Root, "slot-box");
            slot.Glyph = new GlyphElement(kind);
            slot.Glyph.AddToClassList("slot-glyph");
            box.Add(slot.Glyph);
            slot.Sweep = new SweepElement();
            slot.Sweep.AddToClassList("slot-sweep");
            box.Add(slot.Sweep);
            slot.Seconds = Text(box, "slot-seconds bold-i", "");
            slot.ChargesBox = Panel(box, "slot-charges hidden");
            slot.Charges = Text(slot.ChargesBox, "slot-charges-text bold-i", "");
            slot.Key = Text(Panel(slot.Root, "key-tag slot-key"), "key-tag-text semi", "");
            return slot;
        }

        /// <summary>
        /// One view per possible offer. The banish buttons are children of the overlay, not of the
        /// card, and Place puts them where CardPanelLayout says.
        /// </summary>
        void BuildCards()
        {
            _cards = Box(_root, "overlay hidden");
            Panel(_cards, "cards-streak");
            _cardsTitle = Text(_cards, "cards-title bold-i", "");
            _cardViews = new CardView[World.MaxOfferSize];
            for (int i = 0; i < _cardViews.Length; i++)
            {
                var view = new CardView();
                view.Shine = new CardPlate();
                view.Shine.AddToClassList("card");
                _cards.Add(view.Shine);
                view.Root = view.Shine;
                view.Band = Panel(view.Root, "card-band");
                view.Rarity = Text(view.Band, "card-rarity bold-i", "");
                view.Orient = Panel(view.Root, "key-tag card-orient hidden");
                view.OrientText = Text(view.Orient, "key-tag-text card-orient-text bold-i", "");
                var body = Box(view.Root, "card-body");
                var head = Box(body, "card-head");
                view.IconBox = Panel(head, "card-icon");
                view.Icon = new CardIcon();
                view.Icon.AddToClassList("card-icon-glyph");
                view.IconBox.Add(view.Icon);
                view.Name = Text(head, "card-name bold-i", "");
                view.Text = Text(body, "card-text regular", "");
                // Une ligne par désignation, avec l'avant-après à côté de l'effet.
                var lines = Box(body, "card-lines");
                // One line view per possible card line. FillLines hides the ones a card does not
                // use.
                view.Lines = new LineView[World.MaxCardLines];
                for (int l = 0; l < view.Lines.Length; l++)
                {
                    var line = new LineView();
                    line.Root = Box(lines, "card-line");
                    line.Label = Text(line.Root, "card-line-label regular", "");
                    line.Before = Text(line.Root, "card-line-before semi-i", "");
                    line.Arrow = new GlyphElement(GlyphKind.Arrow);
                    line.Arrow.AddToClassList("card-line-arrow");
                    line.Root.Add(line.Arrow);
                    line.After = Text(line.Root, "card-line-after bold-i", "");
                    view.Lines[l] = line;
                }
                view.Combo = Box(body, "card-combo");
                view.ComboLabel = Text(view.Combo, "card-combo-label bold-i", "");
                // MaxChips chips per card. FillCombo hides the ones it does not use.
                view.Chips = new Plate[MaxChips];
                view.ChipIcons = new CardIcon[MaxChips];
                for (int c = 0; c < MaxChips; c++)
                {
                    view.Chips[c] = Panel(view.Combo, "card-chip");
                    view.ChipIcons[c] = new CardIcon();
                    view.ChipIcons[c].AddToClassList("card-chip-icon");
                    view.Chips[c].Add(view.ChipIcons[c]);
                }
                view.ComboMid = Text(view.Combo, "card-combo-label card-combo-mid bold-i", "");
                var foot = Box(body, "card-foot");
                view.Level = Text(foot, "card-level semi-i", "");
                // The number key printed on each card is its position plus one.
                Text(Panel(foot, "card-key"), "card-key-text bold-i", (i + 1).ToString());
                view.Banish = Panel(_cards, "card-button hidden");
                Text(view.Banish, "card-button-text bold-i", "Bannir");
                _cardViews[i] = view;
            }
            _reroll = Panel(_cards, "card-button card-button--reroll hidden");
            _rerollText = Text(_reroll, "card-button-text bold-i", "");
            _cardsHint = Text(_cards, "cards-hint hint", "");
        }

        // ------------------------------------------------------------------ boucle

        void LateUpdate()
        {
            // Before Init, or after an Init that stopped early, nothing is updated.
            if (_root == null || _loop == null) return;
            var w = _loop.World;
            if (w == null) return;
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;
            // Exponential average at 5 % per frame. A frame with dt = 0 is skipped, which avoids
            // dividing by zero.
            if (dt > 0f) _fps = Mathf.Lerp(_fps, 1f / dt, 0.05f);
            // Sparks advance even when the HUD is hidden.
            if (_sparks != null) _sparks.Tick(dt);

            // Panel units per screen pixel. For example, a RefHeight of 1080 on a 2160-pixel
            // screen gives 0.5. Max guards against a zero height.
            Ink.Pixel = CardPanelLayout.RefHeight / Mathf.Max(1, Screen.height);

            // A new World instance means a new run, so every cached display value is cleared.
            if (w != _world)
            {
                _world = w;
                ResetRun();
            }

            // Hors partie ou derrière un menu plein écran, tout le HUD est caché.
            bool hide = _loop.Phase != GamePhase.Run || _loop.FullScreenMenu;
            // Both layers switch together, and only when the hidden state changes.
            if (hide != _hudHidden)
            {
                _hudHidden = hide;
                _root.EnableInClassList("hidden", hide);
                _front.EnableInClassList("hidden", hide);
            }
            if (hide)
            {
                // Clears hover state so no slot stays highlighted while hidden.
                ResetSpellBar();
                return;
            }

            // En pause ou avec le menu réseau ouvert, la barre des sorts passe au premier plan.
            PlaceSpellBar((_loop.Paused && !_loop.DebugFrozen) || _loop.NetMenuOpen);

            // Mode 1 adds legend--cvd to the big map legend.
            bool cvd = Palette.Mode == 1;
            if (cvd != _legendCvd)
            {
                _legendCvd = cvd;
                _legend.EnableInClassList("legend--cvd", cvd);
            }

            // Libellés des touches mis à jour après un changement dans les options.
            if (_loop.Settings.KeysVersion != _shownKeys) RefreshKeys();

            // Events come first, so banners raised this tick are on before UpdateBanner.
            // UpdateOverlays runs before UpdateTeam, UpdateMap, UpdateBanner and UpdateCombo, so
            // those read this frame's _cardsShown.
            ReadEvents(w, now);
            UpdateTop(w, dt);
            UpdateHp(w, now, dt);
            UpdateBonuses(w, dt);
            UpdateSkills(w, now);
            UpdateSpellTip(w, now);
            UpdateBuild(w);
            UpdateBoss(w, dt);
            UpdateEliteTags(w);
            UpdateOverlays(w);
            UpdateTeam(w, now);
            UpdateMap(w, now);
            UpdateBanner(now);
            UpdateCombo(now);
            UpdateDebug(w, now);
        }

        void ResetRun()
        {
            // -1 is never a real value, so every counter is rewritten on the next frame.
            _shownLevel = _shownWave = _shownSeconds = _shownKills = _shownHp = _shownMaxHp = -1;
            _shownBossState = -1;
            _shownOfferLevel = -1;
            _hurt = 0f;
            if (_world != null)
            {
                // Meters snap to the new world's values instead of animating from the previous
                // run.
                _xp.Snap(Mathf.Clamp01(_world.Player.Xp / Difficulty.XpToNext(_world.Player.Level)));
                _hpMeter.Snap(Mathf.Clamp01(_world.Player.Hp / _world.Hero.MaxHp));
                _waveMeter.Snap(0f);
            }
            _bannerUntil = 0f;
            // Resetting the count is enough: only the first _weaponCount entries of _weaponOrder
            // are read.
            _weaponCount = 0;
            _shownRerolls = _shownOfferCount = -1;
            if (_bannerOn)
            {
                _bannerOn = false;
                _banner.RemoveFromClassList("banner--on");
            }
        }

        /// <summary>
        /// Records the settings version first. The stats key comes from KeyMap.StatsKey, not from
        /// the options like the others.
        /// </summary>
        void RefreshKeys()
        {
            _shownKeys = _loop.Settings.KeysVersion;
            var o = _loop.Profile.Options;
            _dash.Key.text = InputReader.KeyLabel(KeyMap.PathOf(o, KeyAction.Dash));
            _statsKey.text = InputReader.KeyLabel(KeyMap.StatsKey);
            for (int i = 0; i < Spells.Count; i++)
                _spells[i].Key.text = InputReader.KeyLabel(KeyMap.PathOf(o, SpellActions[i]));
        }

        void ReadEvents(World w, float now)
        {
            // Reads the events the world holds this tick. An event counts as the hero's own when
            // its Hero matches w.Focus.
            for (int i = 0; i < w.EventCount; i++)
            {
                var e = w.Events[i];
                bool mine = e.Hero == w.Focus;
                switch (e.Kind)
                {
                    // For the focused hero, CardOffered is handled as the card taken, with e.Data
                    // as the card id.
                    case SimEventKind.CardOffered:
                        if (mine) OnCardChosen(w, e.Data, now);
                        break;
                    case SimEventKind.Downed:
                        // Announced only for another hero, with more than one hero, before the run
                        // ends. The 20 s subtitle is fixed text.
                        if (!mine && w.TeamSize > 1 && !w.Over)
                            ShowBanner(_loop.HeroName(e.Hero) + " est à terre", "Relevable dans 20 s", null, now);
                        break;
                    case SimEventKind.Stood:
                        if (mine) ShowBanner("Relevé", "Invincible 2 s", "banner--gold", now);
                        else ShowBanner(_loop.HeroName(e.Hero) + " est relevé", "", "banner--gold", now);
                        break;
                    case SimEventKind.PeerVanished:
                        if (!mine) ShowBanner(_loop.HeroName(e.Hero) + " a quitté la partie", "", null, now);
                        break;
                    case SimEventKind.WaveStarted:
                        // Boss waves get no wave banner here; BossSpawned announces them instead.
                        if (!World.IsBossWave(e.Data))
                            ShowBanner("Vague " + e.Data, "", null, now);
                        break;
                    case SimEventKind.BossSpawned:
                        ShowBanner(BossTitle(w), BossHint(w.BossType), "banner--boss", now);
                        break;
                    case SimEventKind.BossStage: case SimEventKind.PhaseChange: case SimEventKind.BossIntroStarted:
                        // Only Data 2 raises the phase banner, whichever of the three event kinds
                        // carries it.
                        if (e.Data != 2) break;
                        ShowBanner(BossPhaseTitle(w.BossType), "", "banner--boss", now);
                        break;
                    case SimEventKind.DualDowned:
                        // e.Data holds the enemy kind that went down: Twin means Braise, any other
                        // value Givre.
                        bool braise = e.Data == (int)EnemyKind.Twin;
                        ShowBanner((braise ? "Braise" : "Givre") + " est à terre",
                            "Tue " + (braise ? "Givre" : "Braise") + " en 10 s ou il le relève", "banner--boss", now);
                        break;
                    case SimEventKind.Victory:
                        ShowBanner("Victoire", "Vie restaurée", "banner--gold", now);
                        break;
                    case SimEventKind.PlayerHit:
                        if (!mine) break;
                        // Makes the vignette flash. UpdateHp fades it out.
                        _hurt = 1f;
                        break;
                    case SimEventKind.RevivalUsed:
                        if (!mine) break;
                        ShowBanner("Seconde chance", "Invincible 2 s", "banner--gold", now);
                        break;
                    case SimEventKind.BonusClaimed:
                        if (!mine) break;
                        ShowBanner(BonusTitle((BonusKind)e.Data), BonusHint((BonusKind)e.Data), "banner--gold", now);
                        break;
                }
            }
        }

        void Hover()
        {
            if (Sounds != null) Sounds.Play(Sfx.Hover, 0f, 1f, 1f);
        }

        void OnCardChosen(World w, int card, float now)
        {
            var def = Cards.All[card];
            // Sparks burst from the first visible card view showing this card, using the bounds
            // and tint saved in UpdateCards.
            if (_sparks != null)
            {
                for (int i = 0; i < _cardViews.Length; i++)
                {
                    var v = _cardViews[i];
                    if (!v.Visible || v.ShownCard != card) continue;
                    _sparks.Burst(v.Bound, v.Tint, v.Root.Slant, v.Root.Cut);
                    break;
                }
            }
            // A weapon card at level 1 is a new weapon, so its id is appended to the acquisition
            // order. UpdateBuild adds any weapon this misses.
            if (def.Family == CardFamily.Weapon && w.CardLevel[card] == 1 && _weaponCount < _weaponOrder.Length)
                _weaponOrder[_weaponCount++] = def.Weapon;
            // Le clic aussi arme la fusion affichée au tirage suivant.
            OnComboCard(w, card);
        }

        /// <summary>
        /// Any kind not listed, such as the fourth bonus, reads as Fureur.
        /// </summary>
        public static string BonusTitle(BonusKind kind) => kind switch
        {
            BonusKind.Magnet => "Aimant",
            BonusKind.Speed => "Pas du vent",
            BonusKind.Shield => "Peau de jade",
            _ => "Fureur"
        };

        public static string BonusHint(BonusKind kind) => kind switch
        {
            BonusKind.Magnet => "Toute l'expérience vient à toi",
            BonusKind.Speed => "Vitesse +50 % pendant 15 s",
            BonusKind.Shield => "Invincible pendant 10 s",
            _ => "Dégâts doublés pendant 30 s"
        };

        /// <summary>Jauges des bonus temporaires, affichées seulement quand un bonus est actif.</summary>
        void UpdateBonuses(World w, float dt)
        {
            // Gauge i shows BonusKind i + 1. A dead hero shows no bonus.
            for (int i = 0; i < TimedBonuses; i++)
            {
                var kind = (BonusKind)(i + 1);
                int left = w.Player.Dead ? 0 : w.BonusTicksLeft(kind);
                bool shown = left > 0;
                if (shown != _bonusShown[i])
                {
                    _bonusShown[i] = shown;
                    _bonusPlate[i].EnableInClassList("hidden", !shown);
                    // A bonus that appears starts full, instead of filling up from its old value.
                    if (shown) _bonusMeter[i].Snap(1f);
                }
                if (!shown) continue;
                // Seconds are rounded up, so 61 ticks show 2 and 1 tick shows 1.
                int seconds = Mathf.CeilToInt(left * (1f / 60f));
                if (seconds != _bonusSeconds[i])
                {
                    _bonusSeconds[i] = seconds;
                    _bonusTime[i].text = seconds.ToString();
                }
                // Fraction of the bonus's full duration that is left.
                _bonusMeter[i].Follow(left / (float)BonusRules.DurationTicks(kind), dt);
            }
        }

        void ShowBanner(string title, string sub, string style, float now)
        {
            // The three style classes are set together, so a new banner clears the previous one's
            // style. The combo style also gets gold.
            _bannerTitle.text = title.ToUpperInvariant();
            _bannerSub.text = sub;
            _banner.EnableInClassList("banner--boss", style == "banner--boss");
            _banner.EnableInClassList("banner--gold", style == "banner--gold" || style == ComboBanner);
            _banner.EnableInClassList(ComboBanner, style == ComboBanner);
            // Any banner other than the combo's stops a running combo animation.
            if (style != ComboBanner && _comboRunning) StopCombo();
            _banner.AddToClassList("banner--on");
            _bannerOn = true;
            // Restarts the timer, so a newer banner replaces the one on screen.
            _bannerUntil = now + BannerSeconds;
        }

        void UpdateBanner(float now)
        {
            // Timing out removes banner--on. The separate hidden class below can mask a banner
            // without touching its timer.
            if (_bannerOn && now >= _bannerUntil)
            {
                _bannerOn = false;
                _banner.RemoveFromClassList("banner--on");
            }
            bool hidden = _cardsShown || _waitingShown || (_loop.Paused && !_loop.DebugFrozen) || _loop.NetMenuOpen;
            if (hidden != _bannerHidden)
            {
                _bannerHidden = hidden;
                _banner.EnableInClassList("hidden", hidden);
            }
        }

        /// <summary>Largeur maximale de la zone des compteurs ; au-delà, elle reste centrée.</summary>
        const float HudSpanMax = 2560f;

        void UpdateTop(World w, float dt)
        {
            // XP fraction toward the next level. A drop of more than 0.002, as on a level up,
            // snaps the bar down instead of sliding it back.
            float xp = Mathf.Clamp01(w.Player.Xp / Difficulty.XpToNext(w.Player.Level));
            if (xp < _xp.Value - 0.002f) _xp.Snap(xp);
            else _xp.Follow(xp, dt);

            if (w.Player.Level != _shownLevel)
            {
                _shownLevel = w.Player.Level;
                _level.text = _shownLevel.ToString();
            }
            if (w.Wave != _shownWave)
            {
                _shownWave = w.Wave;
                _wave.text = "VAGUE " + _shownWave;
            }
            // Pendant une vague de boss, la jauge reste pleine.
            bool bossWave = World.IsBossWave(w.Wave);
            if (bossWave != _bossWaveShown)
            {
                _bossWaveShown = bossWave;
                _waveMeter.EnableInClassList("wave-meter--boss", bossWave);
            }
            // Outside boss waves the fill is WaveTick / 2400. For example, 1200 ticks shows half.
            // A drop snaps the bar, as when a new wave starts.
            float wave = bossWave ? 1f : Mathf.Clamp01(w.WaveTick / 2400f);
            if (wave < _waveMeter.Value - 0.01f) _waveMeter.Snap(wave);
            else _waveMeter.Follow(wave, dt);

            // Floored from the loop's run seconds. Clock formats it as mm:ss.
            int seconds = Mathf.FloorToInt(_loop.RunSeconds);
            if (seconds != _shownSeconds)
            {
                _shownSeconds = seconds;
                _timer.text = Clock(seconds);
            }
            if (w.Kills != _shownKills)
            {
                _shownKills = w.Kills;
                _kills.text = _shownKills.ToString();
            }
        }

        void UpdateHp(World w, float now, float dt)
        {
            float hp = Mathf.Clamp01(w.Player.Hp / w.Hero.MaxHp);
            _hpMeter.Follow(hp, dt);

            // Health is shown rounded up, so 12.2 reads 13. A negative value shows as 0.
            int hpShown = Mathf.CeilToInt(w.Player.Hp);
            int maxShown = Mathf.CeilToInt(w.Hero.MaxHp);
            if (hpShown != _shownHp || maxShown != _shownMaxHp)
            {
                _shownHp = hpShown;
                _shownMaxHp = maxShown;
                _hpText.text = Mathf.Max(0, hpShown) + " / " + maxShown;
            }

            // Low health is not flagged once the hero is dead.
            bool low = hp < LowHp && !w.Player.Dead;
            if (low != _lowShown)
            {
                _lowShown = low;
                _hp.EnableInClassList("hp--low", low);
            }

            // The Seconde chance plate shows while at least one revive is left.
            bool revive = w.RevivesLeft > 0;
            if (revive != _reviveShown)
            {
                _reviveShown = revive;
                _revive.EnableInClassList("hidden", !revive);
            }

            // _hurt falls from 1 to 0 in 0.45 s at any frame rate.
            _hurt = Mathf.Max(0f, _hurt - dt / 0.45f);
            // Below LowHp the vignette pulses, and it gets stronger as health drops. At 15 %
            // health the factor is 0.5 and alpha swings between 0.225 and 0.425. Near 0 health it
            // swings between 0.3 and 0.7.
            float lowAmount = low ? 0.15f + (0.35f + 0.2f * Mathf.Sin(now * 5f)) * (1f - hp / LowHp) : 0f;
            // The stronger of the hurt flash, at up to 0.7, and the low-health pulse.
            float alpha = Mathf.Clamp01(Mathf.Max(_hurt * 0.7f, lowAmount));
            // Opacity is written only after a change above 0.01, except that reaching exactly 0 is
            // always written, so the vignette clears fully.
            if (Mathf.Abs(alpha - _shownVignette) > 0.01f || (alpha == 0f && _shownVignette != 0f))
            {
                _shownVignette = alpha;
                _vignette.style.opacity = alpha;
            }
        }

        void UpdateSkills(World w, float now)
        {
            // The dash sweep is empty while a charge is left. Otherwise it is recharge ticks over
            // the cooldown ticks.
            float dash = w.Player.DashCharges > 0 ? 0f : w.Player.DashRechargeTicks / (float)w.Hero.DashCooldownTicks;
            UpdateSlot(_dash, dash, SecondsLeft(w.Player.DashRechargeTicks), false, now);
            // Charge badges show only when the maximum is above 1.
            UpdateCharges(_dash, w.Hero.DashMaxCharges > 1 ? w.Player.DashCharges : -1);
            UpdateCharges(_spells[Spells.E], w.MaxChargesE > 1 ? w.Player.ChargesE : -1);

            for (int i = 0; i < Spells.Count; i++)
            {
                // Glyphs follow the current hero every frame, using slot + 1 as in the tooltip.
                _spells[i].Glyph.Kind = HeroGlyphs.Of(w.Kind, i + 1);
                int left = w.SpellCooldownLeft(i);
                bool active = i == Spells.R && w.UltActive;
                UpdateSlot(_spells[i], left / (float)w.SpellCooldownTotal(i), SecondsLeft(left), active, now);
            }
            // The ultimate's badge shows Resonance for the Technomancer and the pending seal for
            // the Calligrapher. Any other hero has it hidden.
            if (w.Kind == HeroKind.Technomancer) UpdateCharges(_spells[Spells.R], w.Player.Resonance);
            else if (w.Kind == HeroKind.Calligrapher) UpdateSeal(_spells[Spells.R], w.PendingSeal);
            else UpdateCharges(_spells[Spells.R], -1);
        }

        /// <summary>Sceau en attente : son initiale dans la pastille des charges.</summary>
        static void UpdateSeal(Slot slot, int seal)
        {
            // Stored as 100 + seal in ShownCharges, so a seal never matches a numeric charge
            // count. The badge toggles only when the value switches between negative and not, and
            // shows the seal name's first letter.
            int shown = seal < 0 ? -1 : 100 + seal;
            if (shown == slot.ShownCharges) return;
            if (seal < 0 != slot.ShownCharges < 0) slot.ChargesBox.EnableInClassList("hidden", seal < 0);
            slot.ShownCharges = shown;
            if (seal >= 0) slot.Charges.text = Callig.SealNames[seal][..1];
        }

        static void UpdateCharges(Slot slot, int charges)
        {
            // -1 hides the badge. The text is written only when the value changes.
            if (charges == slot.ShownCharges) return;
            if (charges < 0 != slot.ShownCharges < 0)
                slot.ChargesBox.EnableInClassList("hidden", charges < 0);
            slot.ShownCharges = charges;
            if (charges >= 0) slot.Charges.text = charges.ToString();
        }

        void UpdateBuild(World w)
        {
            // L'ordre d'acquisition est gardé ici pour le reste de la partie, même si la panoplie a changé.
            if (_weaponCount < w.WeaponCount)
            {
                // Scans weapon ids in id order and appends owned ones not yet listed. Weapons
                // gained other than through a card pick are therefore ordered by id.
                for (int i = 0; i < Weapons.Count && _weaponCount < _weaponOrder.Length; i++)
                {
                    if (w.WeaponLevel(i) == 0 || System.Array.IndexOf(_weaponOrder, i, 0, _weaponCount) >= 0) continue;
                    _weaponOrder[_weaponCount++] = i;
                }
            }

            for (int i = 0; i < _weapons.Length; i++)
            {
                var row = _weapons[i];
                // Row i shows the i-th weapon gained. Rows past _weaponCount get -1 and stay
                // hidden.
                int id = i < _weaponCount ? _weaponOrder[i] : -1;
                int evo = id >= 0 ? w.EvolutionOf(id) : -1;
                bool evolved = evo >= 0;
                // An evolved weapon shows its evolution card's name and the weapon--evolved class.
                // Pips light up to the current level.
                int shownCard = id < 0 ? -1 : evolved ? evo : Card.Weapon[id];
                int level = id < 0 ? 0 : w.WeaponLevel(id);
                if (shownCard != row.ShownCard || level != row.ShownLevel)
                {
                    // Hidden rows start with ShownCard -2, so the first pass records -1 without
                    // toggling.
                    if (shownCard < 0 != row.ShownCard < 0)
                        row.Root.EnableInClassList("hidden", shownCard < 0);
                    row.ShownCard = shownCard;
                    row.ShownLevel = level;
                    if (shownCard >= 0)
                    {
                        row.Name.text = Cards.All[shownCard].Name;
                        row.Root.EnableInClassList("weapon--evolved", evolved);
                        for (int s = 0; s < row.Pips.Length; s++)
                            row.Pips[s].EnableInClassList("pip--on", s < level);
                    }
                }
            }
        }

        void UpdateSlot(Slot slot, float remaining, int seconds, bool active, float now)
        {
            // state 0 is cooling, 1 ready and 2 active. Active wins over ready, and its sweep is
            // cleared.
            bool ready = remaining <= 0f;
            int state = active ? 2 : ready ? 1 : 0;
            slot.Sweep.Remaining = active ? 0f : remaining;
            if (state != slot.State)
            {
                // Petit effet quand le slot redevient prêt.
                if (state == 1 && slot.State == 0)
                {
                    slot.PopUntil = now + PopSeconds;
                    slot.Root.AddToClassList("slot--pop");
                }
                slot.State = state;
                slot.Root.EnableInClassList("slot--ready", state == 1);
                slot.Root.EnableInClassList("slot--active", state == 2);
                slot.Glyph.Tint = state == 2 ? Gold : state == 1 ? Cyan : Dim;
            }
            if (slot.PopUntil > 0f && now >= slot.PopUntil)
            {
                slot.PopUntil = 0f;
                slot.Root.RemoveFromClassList("slot--pop");
            }
            // The seconds count shows only while cooling. Zero shows as empty text.
            int shown = state == 0 ? seconds : 0;
            if (shown != slot.ShownSeconds)
            {
                slot.ShownSeconds = shown;
                slot.Seconds.text = shown > 0 ? shown.ToString() : "";
            }
        }

        void UpdateBoss(World w, float dt)
        {
            bool duo = w.BossType == BossKind.Duo;
            // When the boss appears, both bars snap to their current value instead of animating
            // from an old fight.
            if (w.BossActive != _bossShown)
            {
                _bossShown = w.BossActive;
                _boss.EnableInClassList("hidden", !_bossShown);
                if (_bossShown)
                {
                    _bossMeter.Snap(w.BossHpFraction);
                    if (duo) _twinMeter.Snap(w.TwinHpFraction);
                }
            }
            if (!_bossShown) return;

            _bossMeter.Follow(w.BossHpFraction, dt);
            if (duo) _twinMeter.Follow(w.TwinHpFraction, dt);

            // Indexes of the boss and twin enemies, or -1 when not found.
            int boss = w.FindEnemy(w.BossId);
            int twin = duo ? w.FindEnemy(w.TwinId) : -1;
            bool bossBraised = boss >= 0 && w.EnemyPhaseOf[boss] == EnemyPhase.Braised;
            // For the Duo, "open" means broken armour. For other bosses, "open" means vulnerable
            // or braised.
            bool bossOpen = duo ? boss >= 0 && w.IsArmorBroken(boss) : w.BossVulnerable || bossBraised;
            bool twinOpen = twin >= 0 && w.IsArmorBroken(twin);
            // The crystal count matters only while the Oracle is shielded.
            int shield = w.OracleShielded ? w.CrystalsAlive : 0;
            bool braiseDown = duo && w.TwinDownType == (int)EnemyKind.Twin;
            bool frostDown = duo && w.TwinDownType == (int)EnemyKind.TwinAlt;
            // The twin countdown shows only while one of them is down.
            int revive = braiseDown || frostDown ? ReviveSeconds(w.TwinReviveFraction) : 0;
            // Tout l'état affiché tient dans une clé : les textes ne sont réécrits que si elle change.
            int state = (int)w.BossType | (w.BossStage << 2) | (bossOpen ? 1 << 4 : 0)
                | (twinOpen ? 1 << 5 : 0) | (shield << 6) | (braiseDown ? 1 << 8 : 0)
                | (frostDown ? 1 << 9 : 0) | (revive << 10);
            // Bit layout: type in bits 0–1, stage in 2–3, boss open in 4, twin open in 5, crystals
            // in 6–7, Braise down in 8, Givre down in 9, countdown from 10 up. The fields stay
            // apart only while type, stage and crystal count are each below 4.
            if (state == _shownBossState) return;
            _shownBossState = state;

            _boss.EnableInClassList("boss--duo", duo);
            _twinUnit.EnableInClassList("hidden", !duo);
            _bossUnit.EnableInClassList("boss-unit--open", bossOpen);
            _bossUnit.EnableInClassList("boss-unit--shield", shield > 0);
            _bossUnit.EnableInClassList("boss-unit--down", braiseDown);
            _twinUnit.EnableInClassList("boss-unit--open", twinOpen);
            _twinUnit.EnableInClassList("boss-unit--down", frostDown);
            switch (w.BossType)
            {
                // Stunned beats shielded. The shield text uses singular for one crystal and plural
                // otherwise.
                case BossKind.Oracle:
                    _bossName.text = bossOpen ? "L'Oracle, étourdi"
                        : shield > 0 ? "L'Oracle, protégé par " + shield + (shield > 1 ? " cristaux" : " cristal")
                        : "L'Oracle";
                    break;
                case BossKind.Duo:
                    _bossName.text = TwinText("Braise", braiseDown, bossOpen, revive);
                    _twinName.text = TwinText("Givre", frostDown, twinOpen, revive);
                    break;
                default:
                    // Any boss other than the Oracle and the Duo is named the Colosse, enraged at
                    // stage 2.
                    _bossName.text = bossOpen ? "Le Colosse, étourdi"
                        : w.BossStage == 2 ? "Le Colosse, enragé"
                        : "Le Colosse";
                    break;
            }
        }

        /// <summary>Secondes restantes avant que le jumeau à terre se relève.</summary>
        public static int ReviveSeconds(float remaining)
            => Mathf.CeilToInt(remaining * 600f * (1f / 60f) - 1e-4f);

        /// <summary>
        /// Down beats broken armour. For example, ("Givre", true, false, 4) gives "Givre, relevé
        /// dans 4 s".
        /// </summary>
        static string TwinText(string name, bool down, bool open, int revive)
            => down ? name + ", relevé dans " + revive + " s"
            : open ? name + ", armure brisée" : name;

        static string BossTitle(World w)
        {
            string name = w.BossType == BossKind.Oracle ? "L'Oracle"
                : w.BossType == BossKind.Duo ? "Les Jumeaux" : "Le Colosse";
            // A rank above 0 adds ", Ascension <rank>" to the title.
            return w.BossRank > 0 ? name + ", Ascension " + w.BossRank : name;
        }

        static string BossHint(BossKind kind) => kind switch
        {
            BossKind.Oracle => "Brise ses 3 cristaux pour percer son bouclier",
            BossKind.Duo => "L'attaque de l'un brise l'armure de l'autre. Tue-les à moins de 10 s d'écart",
            _ => "Attire sa charge sur un pilier pour l'étourdir"
        };

        static string BossPhaseTitle(BossKind kind) => kind switch
        {
            BossKind.Duo => "Les Jumeaux s'emballent",
            BossKind.Oracle => "L'Oracle relève ses cristaux",
            _ => "Le Colosse enrage"
        };

        void UpdateEliteTags(World w)
        {
            int shown = 0;
            var panel = _root.panel;
            // Pas de repères après la mort, sauf en partie en réseau.
            if (panel != null && _camera != null && (!w.Player.Dead || _loop.IsNetRun))
            {
                // Tags go to the first MaxEliteTags live enemies with an affix, in enemy array
                // order, that are on screen.
                float alpha = _loop.Alpha;
                for (int i = 0; i < w.EnemyCount && shown < _eliteTags.Length; i++)
                {
                    var affix = w.EnemyAffix[i];
                    if ((byte)affix == 0 || w.EnemyHp[i] <= 0f) continue;

                    float x = MathUtil.Lerp(w.EnemyPrevX[i], w.EnemyX[i], alpha);
                    float y = MathUtil.Lerp(w.EnemyPrevY[i], w.EnemyY[i], alpha);
                    // The tag's height grows with the enemy radius: radius × 4.2 + 0.3.
                    var worldPoint = new Vector3(x, w.EnemyRadius[i] * 4.2f + 0.3f, y);
                    var screen = _camera.WorldToViewportPoint(worldPoint);
                    if (screen.z <= 0f || screen.x < 0f || screen.x > 1f || screen.y < 0f || screen.y > 1f) continue;

                    var panelPoint = RuntimePanelUtils.CameraTransformWorldToPanel(panel, worldPoint, _camera);
                    var tag = _eliteTags[shown++];
                    tag.Root.style.translate = new Translate(panelPoint.x, panelPoint.y);
                    if (!tag.Visible)
                    {
                        tag.Visible = true;
                        tag.Root.RemoveFromClassList("hidden");
                    }
                    // The affix name is rewritten only when the tag starts showing a different
                    // affix.
                    if (tag.ShownAffix != (byte)affix)
                    {
                        tag.ShownAffix = (byte)affix;
                        tag.Name.text = AffixNames[(byte)affix];
                    }
                    // Health is snapped, not followed, because the tag may show a different enemy
                    // each frame. Max avoids dividing by a zero maximum.
                    tag.Fill.Snap(w.EnemyHp[i] / Mathf.Max(1f, w.EnemyMaxHp[i]));
                }
            }

            for (int i = shown; i < _eliteTags.Length; i++)
            {
                var tag = _eliteTags[i];
                if (!tag.Visible) continue;
                tag.Visible = false;
                tag.Root.AddToClassList("hidden");
            }
        }

        void UpdateOverlays(World w)
        {
            bool paused = _loop.Paused && !_loop.DebugFrozen;
            // Cards show while the world has an offer, the run is not over, and neither a pause
            // nor the network menu hides them.
            bool cardsShown = w.OfferCount > 0 && !w.Over && !paused && !_loop.NetMenuOpen;
            if (cardsShown != _cardsShown)
            {
                _cardsShown = cardsShown;
                _cards.EnableInClassList("hidden", !cardsShown);
                // Each change resets the offer key and every view's card, so the next UpdateCards
                // refills everything.
                _shownOfferLevel = -1;
                for (int i = 0; i < _cardViews.Length; i++) _cardViews[i].ShownCard = -1;
            }
            if (cardsShown) UpdateCards(w);
        }

        void UpdateMap(World w, float now)
        {
            // The minimap is drawn every frame. The large map is drawn only while held open.
            _map.Show(w, _camera, _loop.Alpha, now);

            // La carte se tient à la demande (Tab) ; les stats se verrouillent d'un appui sur leur touche.
            bool paused = _loop.Paused && !_loop.DebugFrozen || _loop.NetMenuOpen;
            // Stats are pinned or unpinned only when not paused.
            if (_loop.Input.StatsTogglePressed && !paused) _statsPinned = !_statsPinned;
            // The map and sheets stay shut during cards, waiting, a pause, after the run, or after
            // death outside a network run.
            bool legible = !paused && !_cardsShown && !_waitingShown && (!w.Player.Dead || _loop.IsNetRun) && !w.Over;
            bool big = legible && _loop.Input.MapHeld;
            // Sheets open with the big map or when pinned.
            bool sheets = legible && (big || _statsPinned);
            if (big != _bigShown)
            {
                _bigShown = big;
                _bigMapWrap.EnableInClassList("bigmap-wrap--on", big);
            }
            if (sheets != _sheetsShown)
            {
                _sheetsShown = sheets;
                _stats.EnableInClassList("stats--on", sheets);
                _arsenal.EnableInClassList("stats--on", sheets);
                _map.EnableInClassList("minimap--off", sheets);
                _mapHint.EnableInClassList("map-hint--off", sheets);
                _statsHint.EnableInClassList("map-hint--off", sheets);
                _build.EnableInClassList("build--off", sheets);
                // Setting _statsAt to 0 makes the sheets fill at once after opening.
                _statsAt = 0f;
            }

            if (big) _bigMap.Show(w, _camera, _loop.Alpha, now);
            if (!sheets) return;

            // Refilled at most every 0.2 s while open.
            if (now >= _statsAt)
            {
                _statsAt = now + 0.2f;
                FillStats(w);
                FillArsenal(w);
            }
        }

        /// <summary>Chaque arme octroyée avec son évolution, puis ce que chaque capacité diffuse depuis ses propres réglages.</summary>
        void FillArsenal(World w)
        {
            // Each weapon gets a header with its level, or "Évoluée" with state 2, then up to
            // ArsenalWeaponRows sheet rows. Each ability gets a header with its key name, then the
            // listed picks its sheet contains. For example, two weapons with three rows each use 8
            // rows, and four abilities with all picks add 16.
            int rows = 0;
            for (int i = 0; i < _weaponCount; i++)
            {
                int id = _weaponOrder[i];
                int evo = w.EvolutionOf(id);
                bool evolved = evo >= 0;
                ArsenalLine(rows++, Cards.All[evolved ? evo : Card.Weapon[id]].Name,
                    evolved ? "Évoluée" : "Niv. " + w.WeaponLevel(id), evolved ? 2 : 1);
                w.FillWeaponSheet(id, _partSheet);
                for (int k = 0; k < _partSheet.Count && k < ArsenalWeaponRows; k++)
                    ArsenalLine(rows++, _partSheet.Rows[k].Label, _partSheet.Text(k));
            }
            for (int a = 0; a < ArsenalAbilities.Length; a++)
            {
                ArsenalLine(rows++, KeyMap.Names[(int)ArsenalActions[a]], null, 1);
                w.FillAbilitySheet(ArsenalAbilities[a], _partSheet);
                var picks = ArsenalPicks[a];
                for (int k = 0; k < picks.Length; k++)
                {
                    int row = _partSheet.Find(picks[k]);
                    if (row >= 0) ArsenalLine(rows++, picks[k], _partSheet.Text(row));
                }
            }
            // Texts are refreshed on every fill. Visibility changes only when the row count
            // changes.
            if (rows == _arsenalShown) return;
            _arsenalShown = rows;
            for (int i = 0; i < _arsenalRows.Length; i++)
                _arsenalRows[i].Root.EnableInClassList("hidden", i >= rows);
        }

        void ArsenalLine(int index, string label, string value, int state = 0)
        {
            // State 0 is a plain row, 1 a header and 2 an evolved header. Classes change only when
            // the state does.
            var row = _arsenalRows[index];
            SetText(row.Label, label);
            SetText(row.Value, value ?? "");
            if (state == row.State) return;
            row.State = state;
            row.Root.EnableInClassList("stats-row--head", state > 0);
            row.Root.EnableInClassList("stats-row--evolved", state == 2);
        }

        /// <summary>Le détail du héros : tous les bonus qui rendent sa build unique.</summary>
        void FillStats(World w)
        {
            // Rows are filled in sheet order. A changed label also decides whether the row is a
            // group heading.
            w.FillHeroSheet(_statSheet);
            int count = _statSheet.Count;
            for (int i = 0; i < count; i++)
            {
                var text = _statSheet.Rows[i].Label;
                if (_statLabels[i].text != text)
                {
                    _statLabels[i].text = text;
                    _statRows[i].EnableInClassList("stats-row--group",
                        System.Array.IndexOf(StatGroups, text) >= 0);
                }
                SetText(_statValues[i], _statSheet.Text(i));
            }
            // Visibility changes only when the row count changes.
            if (count == _statsShown) return;
            _statsShown = count;
            for (int i = 0; i < _statRows.Length; i++)
                _statRows[i].EnableInClassList("hidden", i >= count);
        }

        // ------------------------------------------------------------------ menus

        void UpdateCards(World w)
        {
            // The level the offer is for: current level minus pending level-ups, plus one. For
            // example, level 7 with 2 pending gives 6.
            int level = w.Player.Level - w.Player.PendingLevelUps + 1;
            // Offer key: level-ups use that level, elite and boss chests add 100000 or 200000 to
            // their pending count, and anything else is 300000. The next offer from the same
            // source changes the key, which forces a full refill together with a reroll.
            int offerLevel = w.OfferSource == OfferKind.LevelUp
                ? level
                : w.OfferSource == OfferKind.EliteChest ? 100000 + w.Player.PendingChests
                : w.OfferSource == OfferKind.BossChest ? 200000 + w.Player.PendingBossChests
                : 300000;
            if (offerLevel != _shownOfferLevel || w.RerollsLeft != _shownRerolls)
            {
                _shownOfferLevel = offerLevel;
                _shownRerolls = w.RerollsLeft;
                for (int i = 0; i < _cardViews.Length; i++) _cardViews[i].ShownCard = -1;
                // Le combo offert donne son nom au titre.
                string combo = OfferedCombo(w);
                // A combo in a level-up offer goes after the level. Other sources capitalise the
                // combo's first letter. Without a combo, the source picks the title.
                _cardsTitle.text = combo != null && w.OfferSource == OfferKind.LevelUp ? "Niveau " + level + " : " + combo
                    : combo != null ? combo.Substring(0, 1).ToUpperInvariant() + combo.Substring(1) + " : choisis une carte"
                    : w.OfferSource == OfferKind.LevelUp ? "Niveau " + level + " : choisis une carte"
                    : w.OfferSource == OfferKind.EliteChest ? "Coffre d'élite : choisis une carte"
                    : w.OfferSource == OfferKind.BossChest ? "Coffre de boss : choisis une carte"
                    : "Départ armé : choisis ton arme";
                _cardsTitle.EnableInClassList("cards-title--chest",
                    combo != null || w.OfferSource == OfferKind.EliteChest || w.OfferSource == OfferKind.BossChest);
                _rerollText.text = "Relancer (Tab) : " + w.RerollsLeft;
                // L'entrée se joue une fois : sans ça le titre rebondit à chaque lancement suivant.
                _cards.RemoveFromClassList("cards--in");
                // Restarts the entrance count.
                _cardsFrames = 0;
            }
            // cards--in is added two frames after its removal, so removing it and adding it back
            // happen on different frames.
            if (_cardsFrames < 2 && ++_cardsFrames == 2) _cards.AddToClassList("cards--in");
            // Panel width in reference units, matching the layout CardPanelLayout uses for hit
            // tests.
            float panelWidth = Screen.width * CardPanelLayout.RefHeight / Screen.height;
            // The zone under the mouse and the index of the card or button there.
            var zone = CardPanelLayout.Locate(_loop.MousePixel, w.OfferCount, Screen.width, Screen.height, out int hover);
            int hoverCard = zone == CardZone.Card ? hover : -1;
            bool hoverBanish = zone == CardZone.Banish && w.CanBanish(hover);
            bool hoverReroll = zone == CardZone.Reroll && w.RerollsLeft > 0;

            // Hint key: 1000 + banishes left when over a banish button, 2000 + rerolls when over
            // reroll, otherwise the offer count.
            int sig = hoverBanish ? 1000 + w.BanishesLeft : hoverReroll ? 2000 + w.RerollsLeft : w.OfferCount;
            if (sig != _shownOfferCount)
            {
                _shownOfferCount = sig;
                _cardsHint.text = hoverBanish ? "Cette carte ne sortira plus de la run. Reste " + w.BanishesLeft + "."
                    : hoverReroll ? "Tire d'autres cartes. Reste " + w.RerollsLeft + "."
                    : "Clic ou touches 1 à " + w.OfferCount;
            }

            // More than three cards switches to the four-card layout.
            bool narrow = w.OfferCount > 3;
            if (narrow != _cardsNarrow)
            {
                _cardsNarrow = narrow;
                _cards.EnableInClassList("cards--four", narrow);
            }

            bool rerollShown = w.RerollsLeft > 0;
            if (rerollShown != _rerollShown)
            {
                _rerollShown = rerollShown;
                _reroll.EnableInClassList("hidden", !rerollShown);
            }
            if (rerollShown)
            {
                var rerollRect = CardPanelLayout.RerollRect(panelWidth);
                // The button moves only when its rectangle changes.
                if (rerollRect != _rerollRect) { _rerollRect = rerollRect; Place(_reroll, rerollRect); }
                if (hoverReroll != _rerollHover)
                {
                    _rerollHover = hoverReroll;
                    _reroll.EnableInClassList("card-button--hover", hoverReroll);
                    if (hoverReroll) Hover();
                }
            }

            for (int i = 0; i < _cardViews.Length; i++)
            {
                var view = _cardViews[i];
                bool on = i < w.OfferCount;
                if (on != view.Visible)
                {
                    view.Visible = on;
                    view.Root.EnableInClassList("hidden", !on);
                }

                // Each card's banish button shows only when the world allows banishing that offer
                // slot. It is placed and highlighted like reroll.
                bool banishOn = on && w.CanBanish(i);
                if (banishOn != view.BanishShown)
                {
                    view.BanishShown = banishOn;
                    view.Banish.EnableInClassList("hidden", !banishOn);
                }
                if (banishOn)
                {
                    var banishRect = CardPanelLayout.BanishRect(i, w.OfferCount, panelWidth);
                    if (banishRect != view.BanishRect) { view.BanishRect = banishRect; Place(view.Banish, banishRect); }
                    bool hovered = hoverBanish && hover == i;
                    if (hovered != view.BanishHover)
                    {
                        view.BanishHover = hovered;
                        view.Banish.EnableInClassList("card-button--hover", hovered);
                        if (hovered) Hover();
                    }
                }

                if (!on) continue;

                // Card rectangles are written only when they change.
                var rect = CardPanelLayout.GetRect(i, w.OfferCount, panelWidth);
                if (rect != view.Rect)
                {
                    view.Rect = rect;
                    view.Root.style.left = rect.x;
                    view.Root.style.top = rect.y;
                    view.Root.style.width = rect.width;
                    view.Root.style.height = rect.height;
                }

                int card = w.Offer[i];
                int cardLevel = w.CardLevel[card];
                // A view refills when its card or that card's level changes.
                if (card != view.ShownCard || cardLevel != view.ShownLevel)
                {
                    view.ShownCard = card;
                    view.ShownLevel = cardLevel;
                    var def = Cards.All[card];
                    var color = RarityColors[(int)def.Rarity];
                    view.Root.SetTint(color);
                    view.Tint = color;
                    view.Band.SetFill(color);
                    // Les familles se distinguent à chaque niveau, pas seulement par leur teinte.
                    var family = FamilyNames[(int)def.Family];
                    // The band shows rarity and family, three spaces apart, or rarity alone when
                    // the family name is empty.
                    view.Rarity.text = family.Length > 0 ? RarityNames[(int)def.Rarity] + "   " + family : RarityNames[(int)def.Rarity];
                    view.Name.text = def.Name;
                    view.Name.EnableInClassList("card-name--long", def.Name.Length > LongName);
                    // The text shown is the level the card would reach if taken.
                    view.Text.text = def.TextAt(cardLevel + 1);
                    view.Level.text = LevelText(def, cardLevel);
                    ShowOrient(view, (int)Cards.OrientationOf(def));
                    view.Icon.Show(card, w.Kind);
                    view.IconBox.SetTint(color);
                    bool legendary = def.Rarity == Rarity.Legendary;
                    if (legendary != view.Legend)
                    {
                        view.Legend = legendary;
                        view.Root.EnableInClassList("card--legend", legendary);
                        // A card that is no longer legendary has its shine turned off with -1.
                        if (!legendary) view.Shine.Shine = -1f;
                    }
                    FillCombo(view, w, card);
                    FillLines(view, w.CardLines(card, _cardLines));
                }
                if (view.Legend)
                {
                    // Le reflet traverse puis se tait ; chaque emplacement part décalé des autres.
                    float u = (Time.unscaledTime + i * 0.35f) % ShinePeriod / ShinePeriod;
                    // u runs from 0 to 1 over ShinePeriod, offset 0.35 s per slot. In the first 60
                    // % the shine sweeps from −0.35 to 1.35, then it rests at −0.4. For example, u
                    // = 0.3 gives 0.5.
                    view.Shine.Shine = u < 0.6f ? u / 0.6f * 1.7f - 0.35f : -0.4f;
                }
                // The hover sound plays once per card entered.
                bool cardHover = i == hoverCard;
                if (cardHover != view.Hover)
                {
                    view.Hover = cardHover;
                    view.Root.EnableInClassList("card--hover", cardHover);
                    if (cardHover) Hover();
                }
                // Saved for OnCardChosen, which bursts sparks from it.
                view.Bound = view.Root.worldBound;
            }
        }

        /// <summary>Évolution ou fusion présente dans l'offre, l'évolution d'abord.</summary>
        static string OfferedCombo(World w)
        {
            // Returns at the first evolution found. A fusion is reported only when the offer holds
            // no evolution.
            string fusion = null;
            for (int i = 0; i < w.OfferCount; i++)
            {
                var family = Cards.All[w.Offer[i]].Family;
                if (family == CardFamily.Evolution) return "évolution prête";
                if (family == CardFamily.Fusion) fusion = "fusion prête";
            }
            return fusion;
        }

        /// <summary>Ce que prendre cette carte fait d'autre, avant qu'on la prenne.</summary>
        void FillCombo(CardView c, World w, int card)
        {
            // chips counts the chips filled. mid is the chip the glue text goes before, with -1
            // for none.
            var def = Cards.All[card];
            int chips = 0;
            int mid = -1;
            string label = null;
            string glue = null;
            switch (def.Family)
            {
                case CardFamily.Weapon:
                    label = "ÉVOLUE AVEC";
                    // A weapon lists the stat of each of its evolutions. A stat already used by an
                    // evolution is marked used. This loop does no MaxChips check, so a weapon's
                    // evolution list must fit in MaxChips.
                    foreach (int stat in Card.Evolutions[def.Weapon])
                    {
                        int s = Card.StatOf(stat);
                        SetChip(c, chips++, s, w, w.EvolutionUsing(s) >= 0 ? ChipState.Used : StateOf(w, s));
                    }
                    break;
                case CardFamily.Stat:
                    label = "ÉVOLUE";
                    // A stat lists every weapon it evolves, marked used once that weapon evolved
                    // or the stat is taken. It then lists fusion partners until chips reach
                    // MaxChips, with "FUSION" before the first partner.
                    for (int weapon = 0; weapon < Card.Weapon.Length; weapon++)
                    {
                        if (Card.EvolutionBy(weapon, card) < 0) continue;
                        bool taken = w.Evolved(weapon) || w.EvolutionUsing(card) >= 0;
                        SetChip(c, chips++, Card.Weapon[weapon], w, taken ? ChipState.Used : StateOf(w, Card.Weapon[weapon]));
                    }
                    // Une stat peut viser plusieurs fusions ; on montre ses partenaires sur la même ligne.
                    for (int i = 0; i < Cards.All.Length && chips < MaxChips; i++)
                    {
                        if (Cards.All[i].Family != CardFamily.Fusion) continue;
                        int other = Card.RecipeA[i] == card ? Card.RecipeB[i]
                            : Card.RecipeB[i] == card ? Card.RecipeA[i] : -1;
                        if (other < 0) continue;
                        if (mid < 0) { mid = chips; glue = "FUSION"; }
                        SetChip(c, chips++, other, w, w.Has(i) ? ChipState.Used : StateOf(w, other));
                    }
                    break;
                case CardFamily.Evolution:
                case CardFamily.Fusion:
                    // A recipe shows its two cards as ready, with "+" between them.
                    label = "RECETTE";
                    SetChip(c, chips++, Card.RecipeA[card], w, ChipState.Ready);
                    mid = chips;
                    glue = "+";
                    SetChip(c, chips++, Card.RecipeB[card], w, ChipState.Ready);
                    break;
            }

            // The combo box is toggled only on change. Chips past the count are hidden.
            bool on = chips > 0;
            if (on != c.ComboShown)
            {
                c.ComboShown = on;
                c.Combo.EnableInClassList("hidden", !on);
            }
            if (!on) return;
            c.ComboLabel.text = label;
            for (int i = 0; i < MaxChips; i++) c.Chips[i].EnableInClassList("hidden", i >= chips);
            c.ComboMid.EnableInClassList("hidden", mid < 0);
            if (mid <= 0) return;
            // Le liant se place juste après la pastille qui le précède.
            c.ComboMid.text = glue;
            c.ComboMid.EnableInClassList("card-combo-plus", glue == "+");
            c.ComboMid.PlaceInFront(c.Chips[mid - 1]);
        }

        /// <summary>Classes de chaque état d'une pastille, dans l'ordre de <c>ChipState</c>.</summary>
        static readonly string[] ChipClasses = { "", "card-chip--owned", "card-chip--ready", "card-chip--used" };

        /// <summary>
        /// Order matches ChipClasses: Plain has no class.
        /// </summary>
        enum ChipState { Plain, Owned, Ready, Used }

        static ChipState StateOf(World w, int card)
        {
            // Max level reads as ready, any lower owned level as owned, and unowned as plain.
            int level = w.CardLevel[card];
            return level >= Cards.All[card].MaxLevel ? ChipState.Ready
                : level > 0 ? ChipState.Owned : ChipState.Plain;
        }

        static void SetChip(CardView c, int k, int card, World w, ChipState state)
        {
            c.ChipIcons[k].Show(card, w.Kind);
            // Starts at 1 because Plain has no class. Exactly one state class is on at a time.
            for (int s = 1; s < ChipClasses.Length; s++) c.Chips[k].EnableInClassList(ChipClasses[s], (int)state == s);
        }

        void FillLines(CardView c, int count)
        {
            // Reads _cardLines, which CardLines has just filled. count says how many entries are
            // valid.
            for (int i = 0; i < c.Lines.Length; i++)
            {
                var line = c.Lines[i];
                bool shown = i < count;
                if (shown != line.Visible)
                {
                    line.Visible = shown;
                    line.Root.EnableInClassList("hidden", !shown);
                }
                if (!shown) continue;
                var l = _cardLines[i];
                line.Label.text = l.Label;
                line.After.text = l.After;
                // A null Before hides both the old value and the arrow. The text is left as is
                // while hidden.
                bool before = l.Before != null;
                if (before) line.Before.text = l.Before;
                if (before != line.HasBefore)
                {
                    line.HasBefore = before;
                    line.Before.EnableInClassList("hidden", !before);
                    line.Arrow.EnableInClassList("hidden", !before);
                }
                // card-line--moved applies when the line's value kind is not None.
                if (l.Kind != CardValue.None != line.Moved)
                {
                    line.Moved = l.Kind != CardValue.None;
                    line.Root.EnableInClassList("card-line--moved", line.Moved);
                }
            }
        }

        // ----------------------------------------------------------------- utilitaires

        static void Place(VisualElement e, Rect r)
        {
            e.style.left = r.x;
            e.style.top = r.y;
            e.style.width = r.width;
            e.style.height = r.height;
        }

        void UpdateDebug(World w, float now)
        {
            // The debug line follows the loop's hitbox flag and refreshes every 0.5 s with
            // smoothed frames per second and the enemy count.
            bool on = _loop.ShowHitboxes;
            if (on != _debugShown)
            {
                _debugShown = on;
                _debug.EnableInClassList("hidden", !on);
                _debugAt = 0f;
            }
            if (!on || now < _debugAt) return;
            _debugAt = now + 0.5f;
            _debug.text = Mathf.RoundToInt(_fps) + " images/s    " + w.EnemyCount + " ennemis    Hitbox affichées (F3)";
        }

        static void SetText(Label label, string text)
        {
            // Setting equal text again is skipped, which avoids needless text updates.
            if (label.text != text) label.text = text;
        }

        /// <summary>
        /// Ceiling division at 60 ticks per second: 0 gives 0, 1 to 60 give 1, and 61 gives 2.
        /// </summary>
        static int SecondsLeft(int ticks) => (ticks + 60 - 1) / 60;

        /// <summary>
        /// For example, 125 gives "02:05". Minutes are not capped, so 3600 gives "60:00".
        /// </summary>
        public static string Clock(int seconds) => (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");

        static void ShowOrient(CardView c, int orient)
        {
            // Orientation 0 hides the tag. Any other value sets its colour and its upper-case
            // name.
            if (orient == c.ShownOrient) return;
            c.ShownOrient = orient;
            bool on = orient != 0;
            c.Orient.EnableInClassList("hidden", !on);
            if (!on) return;
            c.Orient.SetFill(OrientColors[orient]);
            c.OrientText.text = Cards.OrientationNames[orient].ToUpperInvariant();
        }

        public static string LevelText(CardDef def, int level)
        {
            // Checks run in order: endless, then family text, then unique. An ordinary card then
            // reads "Nouveau" at level 0, or the level it would reach, so level 2 of 5 reads
            // "Niveau 3 sur 5".
            if (def.MaxLevel == Cards.Endless) return "Sans limite";
            if (def.Family == CardFamily.Focus) return "Une mutation par capacité";
            if (def.Family == CardFamily.Evolution) return "Évolution " + Of(Cards.All[Card.Weapon[def.Weapon]].Name);
            if (def.Family == CardFamily.Fusion) return "Fusion de deux stats";
            if (def.Family == CardFamily.Focus2) return "Change le jeu du sort";
            if (def.MaxLevel == 1) return "Unique";
            return level == 0 ? "Nouveau" : "Niveau " + (level + 1) + " sur " + def.MaxLevel;
        }

        public static string Of(string name)
            => (name.Length > 0 && "AEÉIOUaeéiou".IndexOf(name[0]) >= 0 ? "d'" : "de ") + name;

        void LayoutSafeZone(float width)
        {
            // Skips the NaN width of a layout not yet done. For example, a 3000-wide root leaves
            // (3000 − 2560) / 2 = 220 on each side.
            if (float.IsNaN(width)) return;
            float overflow = Mathf.Max(0f, width - HudSpanMax) * 0.5f;
            _safe.style.left = overflow;
            _safe.style.right = overflow;
        }

        /// <summary>
        /// Plain container that ignores picking, with its classes added, appended to the parent.
        /// </summary>
        static VisualElement Box(VisualElement parent, string classes)
        {
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            AddClasses(e, classes);
            parent.Add(e);
            return e;
        }

        // Les fonds, les jauges et les symboles passent par des éléments dessinés à la main :
        // leurs coins suivent l'échelle d'affichage, contrairement aux images d'un atlas fixe.
        static Plate Panel(VisualElement parent, string classes)
        {
            var e = new Plate();
            AddClasses(e, classes);
            parent.Add(e);
            return e;
        }

        /// <summary>
        /// Meter built the same way as Panel, for health, XP and timer bars.
        /// </summary>
        static Meter Gauge(VisualElement parent, string classes)
        {
            var e = new Meter();
            AddClasses(e, classes);
            parent.Add(e);
            return e;
        }

        /// <summary>
        /// Labels ignore picking, so HUD text never catches clicks.
        /// </summary>
        static Label Text(VisualElement parent, string classes, string text = "")
        {
            var e = new Label(text) { pickingMode = PickingMode.Ignore };
            AddClasses(e, classes);
            parent.Add(e);
            return e;
        }

        static void AddClasses(VisualElement e, string classes)
        {
            // Classes are expected to be separated by single spaces.
            foreach (string c in classes.Split(' ')) e.AddToClassList(c);
        }

        /// <summary>
        /// Builds a 128×128 white texture whose alpha rises from the centre to the corners.
        /// UpdateHp controls its opacity.
        /// </summary>
        static Texture2D BuildVignette()
        {
            const int S = 128;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // dx and dy run from −1 to 1 across pixel centres.
                    float dx = (x + 0.5f) / S * 2f - 1f;
                    float dy = (y + 0.5f) / S * 2f - 1f;
                    // d is the distance from the centre over the corner distance, remapped so
                    // alpha stays 0 up to half of that distance. Smoothstep then shapes the ramp.
                    // At the middle of an edge d is about 0.414, giving alpha about 95.
                    float d = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) / 1.41421f - 0.5f) / 0.5f);
                    float v = d * d * (3f - 2f * d);
                    pixels[y * S + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(v * 255f));
                }
            }
            t.SetPixels32(pixels);
            // Uploads to the GPU and drops the CPU copy, which is no longer needed.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Hero -1 makes the first assignment rewrite the name and colour.
        /// </summary>
        sealed class MateRow
        {
            public Plate Root, Mark;
            public Label Name, State;
            public Meter Hp;
            public bool Visible;
            public int Hero = -1;
        }

        /// <summary>
        /// Hero -1 on a hidden tag forces its name to be rewritten when it shows again.
        /// </summary>
        sealed class AllyTag
        {
            public VisualElement Root;
            public Label Name;
            public Label State;
            public bool Visible;
            public int Hero = -1;
        }

        /// <summary>
        /// ShownCharges -1 means the badge is hidden, and values from 100 up are seals. State -1
        /// makes the first UpdateSlot apply its classes.
        /// </summary>
        sealed class Slot
        {
            public VisualElement Root, ChargesBox;
            public GlyphElement Glyph;
            public SweepElement Sweep;
            public Label Seconds, Charges, Key;
            public float PopUntil;
            public int ShownCharges = -1;
            public int ShownSeconds = -1;
            public int State = -1;
        }

        /// <summary>
        /// ShownCard -2 differs from the -1 of an empty row, so the first update always records the
        /// row.
        /// </summary>
        sealed class WeaponRow
        {
            public VisualElement Root;
            public Label Name;
            public VisualElement[] Pips;
            public int ShownCard = -2;
            public int ShownLevel = -1;
        }

        /// <summary>
        /// Visible and HasBefore start true because the line elements are built shown.
        /// </summary>
        sealed class LineView
        {
            public VisualElement Root;
            public Label Label, Before, After;
            public GlyphElement Arrow;
            public bool Moved;
            public bool Visible = true;
            public bool HasBefore = true;
        }

        /// <summary>
        /// ComboShown and Visible start true because the combo box and the card are built without
        /// the hidden class. The -1 values force the first fill.
        /// </summary>
        sealed class CardView
        {
            public Plate Root, Band, Banish, IconBox;
            public CardPlate Shine;
            public CardIcon Icon;
            public LineView[] Lines;
            public VisualElement Combo;
            public Label ComboLabel, ComboMid;
            public Plate[] Chips;
            public CardIcon[] ChipIcons;
            public bool Legend;
            public Label Rarity, Name, Text, Level;
            public Plate Orient;
            public Label OrientText;
            public bool ComboShown = true, Hover;
            public bool Visible = true, BanishShown, BanishHover;
            public int ChipCount = -1;
            public Rect Rect, BanishRect, Bound;
            public int ShownOrient = -1;
            public Color Tint;
            public int ShownCard = -1;
            public int ShownLevel = -1;
        }

        /// <summary>
        /// ShownAffix -1 makes the first affix rewrite the name.
        /// </summary>
        sealed class EliteTag
        {
            public VisualElement Root;
            public Meter Fill;
            public Label Name;
            public bool Visible;
            public int ShownAffix = -1;
        }

        /// <summary>
        /// State -1 makes the first ArsenalLine apply its classes.
        /// </summary>
        sealed class ArsenalRow
        {
            public VisualElement Root;
            public Label Label, Value;
            public int State = -1;
        }
    }
}
