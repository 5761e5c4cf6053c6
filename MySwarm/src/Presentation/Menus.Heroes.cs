/*
 * Builds and drives the hero picker, which has a level-progress rail, a detail column, a roster of
 * hero cards, and Back and Play buttons. The Build methods create every element once, with empty
 * texts, and store them in parallel arrays. ShowHero later fills those arrays for one hero by
 * index. ShowHeroes resets the picker's state, and each RefreshHeroes call then syncs focus,
 * selection and the confirm lock before calling AnimateHeroes. Picking a hero only previews it.
 * Confirming saves it to the profile and starts a lock. Once HeroLockSeconds have passed,
 * FinishHero either returns to the multiplayer view or starts a solo run. _heroPicked, _heroShown
 * and _heroLockAt are the state these methods share.
 */
using MySwarm.App;
using MySwarm.Meta;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation;

/// <summary>
/// The hero picker’s own body: its controls, sheets and transitions.
/// </summary>
public sealed partial class Menus
{
    /// <summary>
    /// Bottom-left progression rail; every pip pairs a locked dash with a mastery trophy.
    /// </summary>
    private void BuildHeroProgress(VisualElement parent)
    {
        // All texts start empty and ShowHeroProgress fills them. Index i in the four pip arrays
        // always refers to the same unlock.
        _heroProgress = Panel(parent, "hs-progress");
        VisualElement progress = Box(_heroProgress, "hs-lv-top");

        _heroLevelBadge = Panel(progress, "hs-lv-badge");
        _heroLevelNum = Text(_heroLevelBadge, "hs-lv-num display", string.Empty);

        VisualElement body = Box(progress, "hs-lv-body");
        VisualElement head = Box(body, "hs-lv-head");
        _heroLevelCaption = Text(head, "hs-lv-caption bold-i", string.Empty);
        Box(head, "hs-ab-space");
        _heroLevelXp = Text(head, "hs-lv-xp bold-i", string.Empty);
        Plate track = Panel(body, "hs-bar hs-lv-bar");
        _heroLevelFill = Panel(track, "hs-bar-fill");
        VisualElement growth = Box(_heroProgress, "hs-lv-growth");
        Text(growth, "hs-caption hs-lv-growth-caption", "CHAQUE NIVEAU");
        _heroGrowth = Text(growth, "hs-lv-growth-text", string.Empty);

        VisualElement track2 = Box(_heroProgress, "hs-unlocks");
        // ShowHeroProgress loops over _heroUnlocks.Length and reads UnlockLevels with the same
        // index, so the two must stay the same length.
        int pips = HeroLevels.UnlockLevels.Length;
        _heroUnlocks = new Plate[pips];
        _heroUnlockMarks = new Plate[pips];
        _heroUnlockLevels = new Label[pips];
        _heroUnlockNames = new Label[pips];
        for (int i = 0; i < pips; i++)
        {
            _heroUnlocks[i] = Panel(track2, "hs-unlock");
            _heroUnlockMarks[i] = Panel(_heroUnlocks[i], "hs-unlock-mark");
            _heroUnlockLevels[i] = Text(_heroUnlocks[i], "hs-unlock-level bold-i",
                "NIV. " + HeroLevels.UnlockLevels[i]);
            _heroUnlockNames[i] = Text(_heroUnlocks[i], "hs-unlock-name bold-i", string.Empty);
        }
    }

    /// <summary>
    /// Fills the rail for one hero from the profile's XP for that kind and tints it with the hero
    /// colour, or UltGold once the hero is at max level.
    /// </summary>
    private void ShowHeroProgress(HeroKind kind, Color tint)
    {
        Profile profile = _loop.Profile;
        int xp = profile.HeroXp[(int)kind];
        int level = profile.HeroLevel(kind);
        bool max = level >= HeroLevels.Max;
        SetText(_heroLevelNum, level.ToString());
        SetText(_heroLevelCaption, max ? "NIVEAU MAX" : "NIVEAU " + level);
        // into is the XP earned past the total needed for the current level, and step is the XP
        // the next level costs. For example, with Total 300, ToNext 200 and xp 350, the label
        // reads 50 / 200 and the target is 0.25.
        int into = xp - HeroLevels.Total(level);
        int step = HeroLevels.ToNext(level);
        SetText(_heroLevelXp, max ? StatText.Big(xp) + " XP"
            : StatText.Big(into) + " / " + StatText.Big(step) + " XP");
        // At max level the bar target is full and the division by step is skipped. This sets only
        // the goal value; the separate _heroLevelShown is reset to zero in ShowHeroes.
        _heroLevelTarget = max ? 1f : Mathf.Clamp01(into / (float)step);
        _heroLevelFill.SetFill(max ? UltGold : tint);
        _heroLevelBadge.SetTint(max ? UltGold : tint);
        _heroLevelCaption.style.color = max ? UltGold : tint;
        SetText(_heroGrowth, HeroLevels.GrowthText(kind, 1));
        for (int i = 0; i < _heroUnlocks.Length; i++)
        {
            int unlockLevel = HeroLevels.UnlockLevels[i];
            // A negative card index means no card is tied to that level, so the pip name stays
            // blank.
            int card = HeroLevels.CardAt(kind, unlockLevel);
            // A pip counts as open once the hero's level reaches its unlock level. Open pips get
            // the open class and the hero tint, and locked pips lose any tint left from a previous
            // hero.
            bool open = level >= unlockLevel;
            SetText(_heroUnlockNames[i],
                card >= 0 ? Cards.All[card].Name.ToUpperInvariant() : string.Empty);
            _heroUnlocks[i].EnableInClassList("hs-unlock--open", open);
            if (open)
            {
                _heroUnlocks[i].SetTint(tint);
            }
            else
            {
                _heroUnlocks[i].ClearTint();
            }
        }
    }

    /// <summary>
    /// Builds the detail column: the style section, pitch, tip box, one stat bar per StatCaptions
    /// entry, the abilities section, and four ability rows. Only the structure is made here;
    /// ShowHero writes the content.
    /// </summary>
    private void BuildHeroDetail(VisualElement root)
    {
        _heroDetail = Box(root, "hs-detail");

        VisualElement style = Section(_heroDetail, "STYLE DE JEU", "hs-section--first");

        _heroPitch = Text(_heroDetail, "hs-pitch", string.Empty);

        Plate tip = Panel(_heroDetail, "hs-tip");
        _heroTipMark = Panel(tip, "hs-tip-mark");
        _heroTipCaption = Text(tip, "hs-tip-caption bold-i", "CONSEIL");
        _heroTip = Text(tip, "hs-tip-text", string.Empty);

        VisualElement stats = Box(_heroDetail, "hs-stats");
        // ShowHero writes stat values and targets at fixed indices 0, 1 and 2, so StatCaptions
        // needs at least three entries.
        _heroStatValues = new Label[StatCaptions.Length];
        _heroStatFills = new Plate[StatCaptions.Length];
        for (int i = 0; i < StatCaptions.Length; i++)
        {
            VisualElement cell = Box(stats, i == StatCaptions.Length - 1
                ? "hs-stat hs-stat--last" : "hs-stat");
            VisualElement head = Box(cell, "hs-stat-head");
            Text(head, "hs-caption", StatCaptions[i]);
            _heroStatValues[i] = Text(head, "hs-stat-value bold-i", string.Empty);
            Plate bar = Panel(cell, "hs-bar");
            _heroStatFills[i] = Panel(bar, "hs-bar-fill");
        }

        VisualElement abilities = Section(_heroDetail, "SORTS", string.Empty);

        // Holds the first five blocks in display order. The ability rows are not part of this
        // list.
        _heroSlides = [style, _heroPitch, tip, stats, abilities];

        // There are always four ability slots. Slot 0 has no cooldown, and slot 3 gets the ult
        // classes here and UltGold in ShowHero.
        _abilityRows = new Plate[4];
        _abilityIcons = new Plate[4];
        _abilityGlyphs = new GlyphElement[4];
        _abilityKeys = new Label[4];
        _abilityNames = new Label[4];
        _abilityCds = new Label[4];
        _abilityTexts = new Label[4];
        _abilityFacts = new Plate[4][];
        _abilityFactLabels = new Label[4][];
        _abilityFactValues = new Label[4][];
        for (int i = 0; i < 4; i++)
        {
            bool ult = i == 3;
            Plate row = Panel(_heroDetail, ult ? "hs-ability hs-ability--ult" : "hs-ability");
            _abilityRows[i] = row;
            _abilityIcons[i] = Panel(row, "hs-icon");
            _abilityGlyphs[i] = new GlyphElement(GlyphKind.Shot);
            _abilityGlyphs[i].AddToClassList("hs-icon-glyph");
            _abilityIcons[i].Add(_abilityGlyphs[i]);
            Plate keyCap = Panel(_abilityIcons[i], "hs-key");
            _abilityKeys[i] = Text(keyCap, "hs-key-text bold-i", string.Empty);

            VisualElement body = Box(row, "hs-ab-body");
            VisualElement head = Box(body, "hs-ab-head");
            _abilityNames[i] = Text(head, "hs-ab-name bold-i", string.Empty);
            Text(head, ult ? "hs-ab-kind hs-ab-kind--ult bold-i" : "hs-ab-kind bold-i",
                HeroGuide.KindNames[i]);
            Box(head, "hs-ab-space");
            // Slot 0 gets no cooldown labels, so _abilityCds[0] stays null; ShowHero writes
            // cooldowns only when i > 0.
            if (i > 0)
            {
                Text(head, "hs-ab-cd-caption", "RECHARGE");
                _abilityCds[i] = Text(head, "hs-ab-cd bold-i", string.Empty);
            }
            _abilityTexts[i] = Text(body, "hs-ab-text", string.Empty);
            VisualElement facts = Box(body, "hs-facts");
            // Four fact chips are made per ability up front, and ShowHero hides the ones past the
            // ability's own fact count.
            _abilityFacts[i] = new Plate[4];
            _abilityFactLabels[i] = new Label[4];
            _abilityFactValues[i] = new Label[4];
            for (int fact = 0; fact < 4; fact++)
            {
                _abilityFacts[i][fact] = Panel(facts, "hs-fact");
                _abilityFactLabels[i][fact] = Text(_abilityFacts[i][fact], "hs-fact-label", string.Empty);
                _abilityFactValues[i][fact] = Text(_abilityFacts[i][fact],
                    "hs-fact-value bold-i", string.Empty);
            }
        }
    }

    /// <summary>
    /// Builds one card per hero, where index k equals (int)HeroKind, followed by the Back and Play
    /// buttons. ShowHeroes and RefreshHeroes treat page focus values below HeroKits.Count as hero
    /// indices, which relies on these cards being added to the page first.
    /// </summary>
    private void BuildHeroRoster(Page page, VisualElement root)
    {
        _heroRoster = Box(root, "hs-roster");

        _heroItems = new Item[HeroKits.Count];
        _heroCards = new ArtPanel[HeroKits.Count];
        _heroCardStrips = new Plate[HeroKits.Count];
        _heroCardNames = new Label[HeroKits.Count];
        _heroCardLevels = new Plate[HeroKits.Count];
        _heroCardLevelTexts = new Label[HeroKits.Count];
        for (int k = 0; k < HeroKits.Count; k++)
        {
            // kind is a per-iteration copy, so each card's lambda keeps its own hero.
            HeroKind kind = (HeroKind)k;
            Item item = new() { Quiet = true };
            Plate card = Panel(_heroRoster, "hs-card");
            item.Root = card;

            ArtPanel art = new();
            art.AddToClassList("hs-card-art");
            art.Slant = CardSlant;
            art.SetShade(Color.clear, 0f, Alpha(Night, 0.8f), SumXpFill);
            art.Show(HeroArtOf(k), HeroFaces[k], 2.5f, 0.4f);
            card.Add(art);
            _heroCards[k] = art;

            Text(card, "hs-card-num bold-i", (k + 1).ToString("00"));
            _heroCardLevels[k] = Panel(card, "hs-card-level");
            _heroCardLevelTexts[k] = Text(_heroCardLevels[k], "hs-card-level-text bold-i", string.Empty);
            _heroCardStrips[k] = Panel(card, "hs-card-strip");
            _heroCardNames[k] = Text(_heroCardStrips[k], "hs-card-name bold-i",
                HeroShortNames[k].ToUpperInvariant());

            // Activating a card with a click only previews that hero through PickHero. Any other
            // activation confirms the hero at once and starts the lock.
            item.Activate = () =>
            {
                if (_loop.Input.ClickPressed)
                {
                    PickHero(kind); return;
                }

                ConfirmHero(kind);
            };
            page.Items.Add(item);
            _heroItems[k] = item;
        }

        _heroButtons = Box(root, "hs-buttons");

        Item back = AddButton(page, _heroButtons, "Retour", Back, "hs-back");
        KeyTag(back.Root, "ÉCHAP");

        VisualElement actions = Box(_heroButtons, "hs-play-wrap");
        _heroPlayGlow = Panel(actions, "hs-play-glow");
        // Play always confirms whichever hero is currently picked. _heroConfirm receives its label
        // so RefreshHeroes can switch the text between Jouer and Valider.
        _heroPlay = AddButton(page, actions, "Jouer",
            () =>
            {
                ConfirmHero(_heroPicked);
            },
            out _heroConfirm, "hs-play");
        _heroPlay.Quiet = true;
        KeyTag(_heroPlay.Root, "ENTRÉE");
    }

    private static VisualElement Section(VisualElement parent, string caption, string classes)
    {
        // The extra classes are appended after the base class, so passing an empty string leaves
        // only the base class.
        VisualElement section = Box(parent, "hs-section " + classes);
        Text(section, "hs-caption", caption);
        Panel(section, "hs-section-line");
        return section;
    }

    private static void KeyTag(VisualElement parent, string key)
    {
        Text(Panel(parent, "key-tag hs-keytag"), "key-tag-text bold-i", key);
    }

    /// <summary>
    /// Returns null when there is no asset set, no art array, or k is past the end of the array;
    /// that null is then handed to the art panels.
    /// </summary>
    private Texture2D HeroArtOf(int k)
    {
        Texture2D[] art = _assets != null ? _assets.HeroArt : null;
        return art is null || k >= art.Length ? null : art[k];
    }

    // NaN arrives here before the UI toolkit has run a layout pass.
    private void LayoutHeroes(float width)
    {
        // Widths under 100 are skipped as well, which leaves the previous layout in place.
        if (float.IsNaN(width) || width < 100f)
        {
            return;
        }

        // The content centred in the screen, every measure relative to it.
        float span = Mathf.Min(width, HeroSpanMax);
        // For example, a width of 1000 below HeroSpanMax gives span 1000 and left 0, while wider
        // screens centre the span with equal margins.
        float left = (width - span) * 0.5f;

        // The card width is the span minus fixed margins, the button width and ArtBreathSeconds,
        // divided by 8, then clamped between 72 and CardWidthMax.
        float cardW = Mathf.Clamp((span - 48f - 56f - HeroButtonsWidth - ArtBreathSeconds - 84f) / 8f,
            72f, CardWidthMax);
        _heroHead.style.left = left + 60f;
        _heroStreak.style.left = left + 56f;
        _heroRoster.style.left = left + 48f;
        _heroButtons.style.right = left + 56f;

        // The text width grows with the span but stays within 640 to 900. For example, span 1700
        // gives 740, and span 1500 gives 540, which is raised to 640. The panel is right-aligned
        // with a 56 margin.
        float textWidth = Mathf.Clamp(span - 960f, 640f, 900f);
        float detailLeft = left + span - 56f - textWidth;
        // The panel is scaled from its top-left corner, so its width is divided by the scale to
        // make it cover textWidth on screen. For example, scale 0.8 with textWidth 640 gives an
        // element width of 800.
        float typeScale = Mathf.Clamp(span / HeroSpanMax * 1.12f, 0.8f, 1f);
        _heroDetail.style.left = detailLeft;
        _heroDetail.style.width = textWidth / typeScale;
        _heroDetail.style.scale = new StyleScale(new Scale(new Vector2(typeScale, typeScale)));
        _heroDetail.style.transformOrigin = new StyleTransformOrigin(
            new TransformOrigin(Length.Percent(0), Length.Percent(0), 0f));
        _heroGlow.PanelLeft = detailLeft;

        // The art zone starts at left + 24 unless that would come within 820 of the detail panel,
        // in which case it moves further left.
        float artLeft = Mathf.Min(left + 24f, detailLeft - 820f);
        _heroArtZone.style.left = artLeft;
        float nameLeft = Mathf.Max(artLeft + ArtBreathSeconds, left + 40f);
        _heroNameBlock.style.left = nameLeft;
        // The name block gets at least 300 of room even when the panel pushes close. FitHeroName
        // reads this value.
        _heroNameRoom = Mathf.Max(300f, detailLeft - nameLeft - ArtBreathSeconds);
        _heroNameBlock.style.width = _heroNameRoom;

        for (int i = 0; i < HeroKits.Count; i++)
        {
            _heroItems[i].Root.style.width = cardW;
            // For example, with cardW 100 a 6-letter name gives 74 / 3.72 ≈ 19.9, capped to 14,
            // while a 10-letter name gives about 11.9.
            float names = Mathf.Min(14f,
                (cardW - 26f) / (HeroShortNames[i].Length * 0.62f));
            _heroCardNames[i].style.fontSize = names;
        }

        FitHeroName();
    }

    /// <summary>
    /// The font size shrinks with name length inside _heroNameRoom and is capped at 84. With room
    /// 900, 12 letters give about 113.6, capped to 84, and 20 letters give about 68.2.
    /// </summary>
    private void FitHeroName()
    {
        string name = _heroName.text;
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        _heroName.style.fontSize = Mathf.Min(84f, _heroNameRoom / (name.Length * 0.66f));
    }

    /// <summary>
    /// Only switches the sub-view; the actual setup happens in ShowHeroes.
    /// </summary>
    private void OpenHeroes()
    {
        _sub = View.Heroes;
    }

    private void ShowHeroes(Page page)
    {
        // Resets the timers, lock and card lifts and starts from the saved hero. _heroShown = -1
        // marks the next ShowHero as the first render.
        _heroOpenAt = Time.unscaledTime;
        _heroLockAt = 0f;
        _heroPicked = _loop.Profile.Hero;
        _heroShown = -1;
        for (int i = 0; i < HeroKits.Count; i++)
        {
            _heroCardLift[i] = 0f;
        }

        for (int i = 0; i < HeroKits.Count; i++)
        {
            int level = _loop.Profile.HeroLevel((HeroKind)i);
            SetText(_heroCardLevelTexts[i], level.ToString());
            _heroCardLevels[i].EnableInClassList("hs-card-level--max", level >= HeroLevels.Max);
        }

        // The shown level and stat values drop to zero so the bars fill up again from empty.
        _heroLevelShown = 0f;

        for (int i = 0; i < _heroStatShown.Length; i++)
        {
            _heroStatShown[i] = 0f;
        }

        // With ByKeys false, RefreshHeroes does not treat the initial focus as a keyboard pick.
        page.ByKeys = false;
        SetFocus(page, (byte)_heroPicked);
        ShowHero(_heroPicked);
    }

    private void RefreshHeroes(Page page)
    {
        SetText(_heroConfirm, _loop.Session is null ? "Jouer" : "Valider");

        float now = Time.unscaledTime;
        // While locked, _skipInput is kept at 1 or more on every refresh. Once HeroLockSeconds
        // have passed, FinishHero runs and the return skips animation for that call.
        if (_heroLockAt > 0f)
        {
            _skipInput = Mathf.Max(_skipInput, 1);
            if (now - _heroLockAt >= HeroLockSeconds)
            {
                FinishHero();
                return;
            }
        }
        else if (page.Shown && page.ByKeys && page.Focus < HeroKits.Count && page.Focus != (byte)_heroPicked)
        {
            // Moving keyboard focus onto another card previews that hero without confirming it.
            PickHero((HeroKind)page.Focus);
        }

        // While the page is hidden, focus is moved back onto the picked hero's card.
        if (!page.Shown && page.Focus < HeroKits.Count && page.Focus != (byte)_heroPicked)
        {
            page.Focus = (byte)_heroPicked;
        }

        // The detail view is rebuilt only when the picked hero differs from the one on display.
        if ((int)_heroPicked != _heroShown)
        {
            ShowHero(_heroPicked);
        }

        AnimateHeroes(page, now);
    }

    /// <summary>
    /// Fills every view element for one hero and starts a crossfade from the previous one.
    /// </summary>
    private void ShowHero(HeroKind kind)
    {
        int k = (int)kind;
        HeroInfo info = HeroKits.Of(kind);
        HeroGuide guide = HeroGuide.Of(kind);
        HeroStats stats = HeroKits.Stats(kind);
        Color color = HeroColors[k];

        // Two renders back to back: the front fades onto the new hero while the back empties out on
        // the old one. The first one shows whole.
        float now = Time.unscaledTime;
        bool first = _heroShown < 0;
        // The previous swap's progress, eased over 0.42 seconds, is saved so that an interrupted
        // swap continues from there. The tint also starts from its current value.
        _heroOutFrom = first ? 0f : Ease((now - _heroChangeAt) / 0.42f);
        _heroTintFrom = first ? HeroColors[k] : _heroTint;
        _heroTintTo = HeroColors[k];
        _heroShown = k;
        _heroChangeAt = now;
        if (!first)
        {
            // The front index alternates between 0 and 1, so the new hero goes on the new front
            // while the old one stays behind.
            _heroFront = 1 - _heroFront;
        }

        Texture2D art = HeroArtOf(k);
        ArtPanel front = _heroArt[_heroFront];
        ArtPanel back = _heroArt[1 - _heroFront];
        front.Show(art, HeroFaces[k], 1f, 0.22f);
        front.PlaceInFront(back);
        _heroBack[_heroFront].Show(art, new Vector2(HeroFaces[k].x, 0.42f),
            1.05f, 0.5f);
        _heroBack[_heroFront].PlaceInFront(_heroBack[1 - _heroFront]);

        // Shows the one-based hero number against a fixed total of 8, both padded to two digits.
        SetText(_heroCount, (k + 1).ToString("00") + " / " + 8.ToString("00"));
        _heroCount.style.color = color;
        SetText(_heroRole, info.Role.ToUpperInvariant());
        _heroRole.style.color = color;
        SetText(_heroName, info.Name.ToUpperInvariant());
        _heroName.style.textShadow = new TextShadow
        {
            offset = new Vector2(6f, 7f),
            blurRadius = 0f,
            color = Deep(color),
        };
        FitHeroName();

        for (int i = 0; i < _heroDiffPips.Length; i++)
        {
            _heroDiffPips[i].EnableInClassList("hs-diff-pip--on", i < info.Difficulty);
        }

        // The difficulty index is clamped to the range 1 to 3, so DifficultyNames needs an entry
        // at index 3.
        SetText(_heroDiffText, HeroGuide.DifficultyNames[Mathf.Clamp(info.Difficulty, 1, 3)]);
        for (int i = 0; i < _heroTraits.Length; i++)
        {
            bool on = i < guide.Traits.Length;
            _heroTraits[i].EnableInClassList("hidden", !on);
            if (!on)
            {
                continue;
            }

            SetText(_heroTraitTexts[i], guide.Traits[i].ToUpperInvariant());
            _heroTraits[i].SetTint(color);
        }

        SetText(_heroPitch, info.Style);
        SetText(_heroTip, guide.Tip);
        _heroTipMark.SetFill(color);
        _heroTipCaption.style.color = color;

        SetText(_heroStatValues[0], StatText.Number(stats.MaxHp, 0));
        SetText(_heroStatValues[1], StatText.Number(stats.MoveSpeed, 1) + " m/s");
        // The Miner shows Contact instead of a range, but its bar still uses guide.Reach.
        SetText(_heroStatValues[2], kind == HeroKind.Miner
            ? "Contact" : StatText.Number(guide.Reach, 0) + " m");
        _heroStatTarget[0] = StatShare(stats.MaxHp, 0);
        _heroStatTarget[1] = StatShare(stats.MoveSpeed, 1);
        _heroStatTarget[2] = StatShare(guide.Reach, 2);
        for (int i = 0; i < _heroStatFills.Length; i++)
        {
            _heroStatFills[i].SetFill(color);
        }

        ShowHeroProgress(kind, color);

        Options strokes = _loop.Profile.Options;
        for (int i = 0; i < 4; i++)
        {
            Color iconColor = i == 3 ? UltGold : color;
            _abilityGlyphs[i].Kind = HeroGlyphs.Of(kind, i);
            _abilityGlyphs[i].Tint = iconColor;
            _abilityIcons[i].SetTint(iconColor);
            // Slot 0 shows a fixed key. The spell slots read the profile's key map, so rebound
            // keys show up here.
            SetText(_abilityKeys[i], i == 0
                ? HeroGuide.Keys[0] : InputReader.KeyLabel(KeyMap.PathOf(strokes, HeroSpellKeys[i - 1])));
            SetText(_abilityNames[i], info.AbilityNames[i]);
            if (i > 0)
            {
                SetText(_abilityCds[i], HeroGuide.Cooldown(kind, i));
            }
            AbilityGuide ability = guide.Abilities[i];
            SetText(_abilityTexts[i], ability.Text);
            for (int fact = 0; fact < 4; fact++)
            {
                bool on = fact < ability.Facts.Length;
                _abilityFacts[i][fact].EnableInClassList("hidden", !on);
                if (!on)
                {
                    continue;
                }

                SetText(_abilityFactLabels[i][fact], ability.Facts[fact].Label);
                SetText(_abilityFactValues[i][fact], ability.Facts[fact].Value);
            }
        }
    }

    /// <summary>
    /// Maps a stat onto 0.22 to 1 across all heroes. With min 100, max 200 and value 150, the
    /// result is 0.22 + 0.78 × 0.5 = 0.61. If every hero has the same value, it returns 1.
    /// </summary>
    private static float StatShare(float value, int stat)
    {
        float min = float.MaxValue;
        float max = float.MinValue;
        for (int k = 0; k < HeroKits.Count; k++)
        {
            HeroStats each = HeroKits.Stats((HeroKind)k);
            float n = stat == 0 ? each.MaxHp : stat == 1 ? each.MoveSpeed : HeroGuide.Of((HeroKind)k).Reach;
            min = Mathf.Min(min, n);
            max = Mathf.Max(max, n);
        }

        return max <= min ? 1f : 0.22f + (1f - 0.22f) * Mathf.Clamp01((value - min) / (max - min));
    }

    private void PickHero(HeroKind kind)
    {
        // Ignored while a confirm lock runs. Picking the hero that is already picked only lifts
        // its card to 0.4.
        if (_heroLockAt > 0f)
        {
            return;
        }

        int k = (int)kind;
        if (kind == _heroPicked)
        {
            _heroCardLift[k] = 0.4f;
            return;
        }

        _heroPicked = kind;
        // A new pick is previewed but not saved; only ConfirmHero writes the profile.
        _loop.PreviewHero(kind);
        PlayHeroSound(Sfx.HeroSwap, Sfx.Menu);
        _sparks?.Burst(_heroItems[k].Root.worldBound, HeroColors[k], CardSlant);
    }

    private void ConfirmHero(HeroKind kind)
    {
        if (_heroLockAt > 0f)
        {
            return;
        }

        // Saves the hero to the profile at once, and the lock timestamp blocks further picks until
        // FinishHero clears it.
        _heroPicked = kind;
        _heroLockAt = Time.unscaledTime;
        _loop.Profile.Hero = kind;
        _loop.Save();

        PlayHeroSound(Sfx.HeroPick, Sfx.CardChosen);
        if (_sparks is not null)
        {
            Color color = HeroColors[(int)kind];
            _sparks.Burst(_heroPlay.Root.worldBound, color, TitleStagger);
            _sparks.Burst(_heroItems[(int)kind].Root.worldBound, color, CardSlant);
        }
    }

    /// <summary>
    /// The lock’s breather is over: either the session previews the picked hero or a solo run begins.
    /// </summary>
    private void FinishHero()
    {
        // Clears the lock and hides the flash and fade overlays before leaving the picker.
        _heroLockAt = 0f;
        _heroFlash.style.opacity = 0f;
        _heroFade.style.opacity = 0f;
        if (_loop.Session is not null)
        {
            _loop.PreviewHero(_loop.Profile.Hero);
            _sub = View.Multi;
        }
        else
        {
            _loop.StartRun();
        }
    }

    private void PlayHeroSound(Sfx wanted, Sfx fallback)
    {
        if (_sounds == null)
        {
            return;
        }

        // Plays the fallback when the wanted sound is not loaded, and stays silent when no sound
        // set exists.
        _sounds.Play(_sounds.Has(wanted) ? wanted : fallback, 0f);
    }
}
