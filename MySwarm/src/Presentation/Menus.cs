/*
 * Builds and drives three menu pieces: the library's guide of weapon evolutions and fusions, the
 * hero level panel on the end-of-run summary, and the frame of the hero selection page. Each guide
 * cell is also registered as a page item that opens its card's sheet, and two parallel lists let
 * MarkGuide highlight the cells for one card. On the summary, FillSummaryHero records the XP
 * shares before and after the run and a start time. AnimateSummaryHero then works out the bar
 * width and badge scale from elapsed unscaled time, and it calls LevelReached once when a level-up
 * segment ends. The text enumerators list every string these screens can show.
 */
using System.Collections.Generic;
using System;
using MySwarm.App;
using MySwarm.Sim;
using MySwarm.Meta;
using MySwarm.Net;
using UnityEngine;
using UnityEngine.UIElements;
namespace MySwarm.Presentation;

/// <summary>Tout ce qu'on voit hors de la partie : accueil, options, héros, lobby, pause et bilans.</summary>
public sealed partial class Menus : MonoBehaviour
{
	/// <summary>
	/// Seconds before the summary bar starts moving. The same value is reused as the length of the
	/// badge pop after a level-up and as its peak extra scale.
	/// </summary>
	const float SumXpDelay = 0.35f;
	/// <summary>
	/// Length in seconds of each bar segment: the single segment, or the rise to full and the
	/// refill from empty after a level-up.
	/// </summary>
	const float SumXpFill = 0.6f;
	Plate _sumHero;
	Plate _sumHeroBadge;
	Plate _sumHeroFill;
	Label _sumHeroLevel;
	Label _sumHeroName;
	Label _sumHeroXp;
	Label _sumHeroNews;
	/// <summary>
	/// The summary last filled in, compared by reference so a second display of the same run can
	/// skip its animation.
	/// </summary>
	RunSummary _sumHeroRun;
	float _sumHeroAt;
	/// <summary>
	/// Shares of the next level reached before and after the run's XP, each from 0 to 1, as given
	/// by XpShare.
	/// </summary>
	float _sumHeroFrom;
	float _sumHeroTo;
	/// <summary>
	/// True when the run raised the level, which selects the two-segment animation and the badge
	/// pop.
	/// </summary>
	bool _sumHeroUp;
	const float ArtSlant = 150f, CardSlant = 14f, CardGap = 12f, CardWidthMax = 132f;
	const float HeroButtonsWidth = 556f, HeroSpanMax = 1920f;
	const float HeroLockSeconds = 0.62f;
	ArtPanel[] _heroBack;
	ArtPanel[] _heroArt;
	int _heroFront;
	float _heroOutFrom;
	HeroGlow _heroGlow;
	HeroMotes _heroMotes;
	VisualElement _heroArtZone;
	VisualElement _heroHead;
	Plate _heroSlab;
	Plate _heroStreak;
	VisualElement _heroNameBlock;
	VisualElement _heroNameUnder;
	Label _heroRole;
	Label _heroName;
	Label _heroCount;
	Label _heroDiffText;
	Plate[] _heroDiffPips;
	Plate[] _heroTraits;
	Label[] _heroTraitTexts;
	Plate _heroProgress;
	Plate _heroLevelBadge;
	Plate _heroLevelFill;
	Label _heroLevelNum;
	Label _heroLevelCaption;
	Label _heroLevelXp;
	Label _heroGrowth;
	Plate[] _heroUnlocks;
	Plate[] _heroUnlockMarks;
	Label[] _heroUnlockLevels;
	Label[] _heroUnlockNames;
	float _heroLevelShown;
	float _heroLevelTarget;
	Plate[] _heroCardLevels;
	Label[] _heroCardLevelTexts;
	VisualElement _heroDetail;
	VisualElement[] _heroSlides;
	Label _heroPitch;
	Label _heroTip;
	Label _heroTipCaption;
	Plate _heroTipMark;
	Label[] _heroStatValues;
	Plate[] _heroStatFills;
	Plate[] _abilityRows;
	Plate[] _abilityIcons;
	GlyphElement[] _abilityGlyphs;
	Label[] _abilityKeys, _abilityNames, _abilityCds, _abilityTexts;
	Plate[][] _abilityFacts;
	Label[][] _abilityFactLabels, _abilityFactValues;
	Item[] _heroItems;
	ArtPanel[] _heroCards;
	Plate[] _heroCardStrips;
	Label[] _heroCardNames;
	VisualElement _heroRoster;
	VisualElement _heroButtons;
	Item _heroPlay;
	Plate _heroPlayGlow;
	Label _heroConfirm;
	VisualElement _heroFlash;
	VisualElement _heroFade;
	HeroKind _heroPicked;
	float _heroOpenAt;
	float _heroChangeAt;
	float _heroLockAt;
	Color _heroTintFrom;
	Color _heroTintTo;
	Color _heroTint;
	const float WideArtFrom = 2.1f;
	const float HomeSpanMax = 3460f;
	const float HomeCompactBelow = 1760f;
	const int HomeButtons = 6;
	const float ArtBreath = 0.025f;
	const float ArtBreathSeconds = 36f;
	ArtPanel _homeArt;
	Texture2D _homeShadeLow;
	VisualElement _homeLeft;
	VisualElement _homeFoot;
	VisualElement _homeShade, _homeShadeBottom;
	VisualElement _homePatch;
	Label _titleShards, _titleBest, _titleRuns, _titleNotice;
	float _homeClockAt;
	Plate _missionCard;
	Label _missionTimer;
	Label _missionFloat;
	MissionRow[] _missionRows;
	Vector2 _missionFloatFrom;
	Item _patchItem;
	Plate _patchNew;
	const int InvRows = 4;
	InvTile[] _invTiles;
	VisualElement[] _invSections;
	Label _invSummary;
	Label _invEmpty;
	int _invTileBase;
	Plate _invDetail, _invBand, _invIconBox;
	CardIcon _invIcon;
	Label _invRarity;
	Label _invName;
	Label _invLevel;
	Label _invText;
	Label _invComboHead;
	VisualElement _invCombo;
	InvRow[] _invRows;
	const int InvOpen = 0, InvReady = 1, InvTaken = 2, InvBlocked = 3;
	const int LibGuide = 6;
	const int LibSeen = 0, LibNever = 1, LibLocked = 2, LibDemoWave = 4;
	LibTile[] _libTiles;
	Item[] _libFamilyChips;
	Item[] _libHeroChips;
	Label[] _libHeroChipTexts;
	bool _libShortChips;
	const float LibShortChipsBelow = 1600f;
	int _libTileBase;
	int _libFamily;
	bool _libByKeys;
	float _libScroll;
	VisualElement _libView, _libGrid;
	Plate _libTrack, _libThumb;
	Label _libCount;
	Plate _libDetail, _libBand, _libIconBox;
	VisualElement _libLinesHead;
	CardIcon _libIcon;
	VisualElement _libGuide, _libLegend;
	Label _libHint;
	int _libGuideBase;
	Label _libRarity;
	Label _libName;
	Label _libState;
	Label _libText;
	Label _libOrient;
	Label _libLinesHero;
	Label _libLevel;
	Label _libHeroLine;
	Label _libHow;
	Label _libTryNote;
	PreviewLine[] _libLines;
	const float SeatSlant = 46f, SeatGap = 28f, SeatWidthMax = 420f;
	Label _lobbyCode, _lobbyMode, _lobbyHint, _lobbyCount, _leaveText, _startText;
	Item _startItem;
	SeatCard[] _seats;
	ArtPanel _lobbyBack;
	HeroGlow _lobbyGlow;
	HeroMotes _lobbyMotes;
	VisualElement _lobbyHead, _lobbyCodeBox, _lobbySeats, _lobbyButtons;
	Plate _lobbyStreak, _startGlow;
	float _leaveArmedUntil;
	float _lobbyOpenAt;
	Color _lobbyTintFrom;
	Color _lobbyTintTo;
	Color _lobbyTint;
	Field _pseudo;
	Field _code;
	Field _relay;
	Label _netStatus, _netLeaveText, _netPauseHint, _sumNet;
	float _netLeaveArmedUntil;
	Label _replayText, _menuText;
	const float PatchWidthMax = 1560f;
	const float PatchListWidth = 420f, PatchListCompact = 360f;
	Item[] _patchEntries;
	VisualElement _patchBody;
	VisualElement _patchList;
	VisualElement _patchDetailBody;
	Label _patchVersion, _patchDate;
	Label _patchTitle;
	VisualElement[] _patchLineRows;
	Label[] _patchLines;
	int _patchPick;
	float _patchChangeAt;
	const float ConfirmSeconds = 3f;
	const float TitleStagger = 20f;
	const float OptionsCompactBelow = 1840f;
	const float FocusShift = 14f;
	GameLoop _loop;
	AudioPlayer _sounds;
	VisualAssets _assets;
	VisualElement _container;
	View _view = View.None;
	View _sub = View.None;
	GamePhase _phase = GamePhase.Title;
	Vector2 _lastMouse;
	UiSparks _sparks;
	int _skipInput;
	Texture2D _shade;
	NodeView[] _nodes;
	TreeLines _lines;
	Label _treeShards;
	Label _detailName, _detailRank, _detailText, _detailState, _resetText;
	Label _previewTitle, _previewNow, _previewNext, _previewText;
	VisualElement _detail;
	VisualElement _shards;
	Plate _preview;
	PreviewLine[] _previewLines;
	float _resetArmedUntil;
	Item _resetItem;
	Label[] _keyValues;
	VisualElement[] _keyBoxes;
	Label _optionsHint, _abandonText, _pauseHint;
	const string MissionDoneText = "Mission du jour accomplie : récupère-la à l'accueil.";
	/// <summary>
	/// Begins with a space, unlike the singular text, so it reads correctly only after a count
	/// placed in front of it.
	/// </summary>
	const string MissionsDoneText = " missions du jour accomplies : récupère-les à l'accueil.";
	const string PauseHint = "Abandonner garde les Éclats gagnés.";
	const string DemoPauseHint = "Démo : rien n'est gagné ni compté.";
	float _abandonArmedUntil;
	Label _sumTitle, _sumShards, _sumDetail, _sumRecord, _sumTotal, _sumMission;
	Label[] _sumStats;
	const int MaxDamageRows = 12;
	DamageRow[] _dmgRows;
	Label _dmgTotal, _dmgEmpty;
	Item _optResolution, _optMode, _optVSync, _optFps, _optScale, _optQuality, _optVolume;
	Item _optEffects, _optMusic, _optShake, _optFlashes, _optNumbers, _optPalette;

	void BuildGuide(Page page, VisualElement left)
	{
		// The guide starts with the hidden class. Its rule text must stay identical to the first
		// string yielded by GuideTexts.
		_libGuide = Box(left, "guide hidden");
		Text(_libGuide, "guide-rule",
			"Chaque arme n'évolue qu'une fois, et une stat n'ouvre qu'une évolution : choisis laquelle. "
			+ "Une arme évoluée frappe " + EvolvedBonus() + " plus fort. Prête, l'évolution est proposée au tirage suivant.");
		// L'index : une ligne par arme, puis les fusions à la suite.
		var head = Box(_libGuide, "guide-row guide-row--head");
		Text(head, "caption guide-head-weapon", "ARME");
		Text(head, "caption guide-head-cells", "+ STAT AU NIVEAU " + 5 + " : ÉVOLUTION");
		// Index in page.Items of the first guide cell. The guide items added below follow it in
		// order: for each row the weapon cell, then its evolutions, and then the fusions.
		_libGuideBase = page.Items.Count;
		for (int w = 0; w < Card.Weapon.Length; w++)
		{
			var row = Box(_libGuide, "guide-row");
			// Card.Weapon maps a row position to a card index, while Card.Evolutions is indexed by
			// that same position w, not by the card index.
			int weapon = Card.Weapon[w];
			var cell = Panel(row, "guide-cell guide-cell--weapon");
			GuideChip(cell, weapon, "guide-chip");
			Text(cell, "guide-weapon-name bold-i", Cards.All[weapon].Name);
			AddGuideItem(page, cell, weapon);
			foreach (int evolution in Card.Evolutions[w])
			{
				var box = Panel(row, "guide-cell");
				// The chip and uppercase caption show the stat whose level opens this evolution,
				// with the resulting card's name below it.
				GuideChip(box, Card.StatOf(evolution), "guide-chip");
				var names = Box(box, "guide-names");
				Text(names, "guide-stat semi-i", Cards.All[Card.StatOf(evolution)].Name.ToUpperInvariant());
				Text(names, "guide-result bold-i", Cards.All[evolution].Name);
				AddGuideItem(page, box, evolution);
			}
		}
		Text(_libGuide, "caption guide-fusion-head", "FUSIONS : DEUX STATS AU NIVEAU " + 5);
		var fusions = Box(_libGuide, "guide-fusions");
		// Fusions are found by scanning every card for the Fusion family. RecipeA and RecipeB are
		// indexed by card index i.
		for (int i = 0; i < Cards.All.Length; i++)
		{
			if (Cards.All[i].Family != CardFamily.Fusion) continue;
			var cell = Panel(fusions, "guide-cell guide-cell--fusion");
			GuideChip(cell, Card.RecipeA[i], "guide-chip guide-chip--small");
			Text(cell, "guide-plus bold-i", "+");
			GuideChip(cell, Card.RecipeB[i], "guide-chip guide-chip--small");
			Text(cell, "guide-result guide-fusion-name bold-i", Cards.All[i].Name);
			AddGuideItem(page, cell, i);
		}
	}

	/// <summary>Icône à l'encre d'une arme ou d'une stat dans un cadre ardoise.</summary>
	static void GuideChip(VisualElement parent, int card, string classes)
	{
		// The icon is always shown with HeroKind.Minihero, whichever hero is selected.
		var cell = Panel(parent, classes);
		var icon = new CardIcon();
		icon.AddToClassList("guide-chip-icon");
		cell.Add(icon);
		icon.Show(card, HeroKind.Minihero);
	}

	/// <summary>Chaque case sert aussi de choix : il ouvre la fiche de son arme ou de son évolution.</summary>
	void AddGuideItem(Page page, Plate cell, int card)
	{
		// Off starts true. The lambda captures this call's card parameter, so each cell opens its
		// own card.
		var item = new Item { Root = cell, Off = true, Activate = () => PickLibCard(card) };
		page.Items.Add(item);
		// The two lists are kept parallel, so index i pairs an item with its card. MarkGuide
		// depends on that pairing.
		_libGuideItems.Add(item);
		_libGuideCards.Add(card);
	}

	IEnumerable<Item> GuideItems() => _libGuideItems;

	void MarkGuide(int card)
	{
		// Sets the picked class on every cell whose card matches and clears it on all the others.
		// A card that appears in no cell clears every highlight.
		for (int i = 0; i < _libGuideItems.Count; i++)
			_libGuideItems[i].Root.EnableInClassList("guide-cell--picked", _libGuideCards[i] == card);
	}

	/// <summary>
	/// Gives "50 %", with the space before the percent sign that French typography uses.
	/// </summary>
	static string EvolvedBonus() => Mathf.RoundToInt(50f) + " %";

	static IEnumerable<string> GuideTexts()
	{
		// Copy of the rule text built in BuildGuide, so the two must be changed together.
		yield return "Chaque arme n'évolue qu'une fois, et une stat n'ouvre qu'une évolution : choisis laquelle. "
				   + "Une arme évoluée frappe " + EvolvedBonus() + " plus fort. Prête, l'évolution est proposée au tirage suivant.";
		// Merges the header words with the digits 0 to 9 instead of repeating the exact headers,
		// which covers every character those headers use.
		yield return "ARME + STAT AU NIVEAU : ÉVOLUTION FUSIONS : DEUX STATS AU NIVEAU 0123456789";
		for (int i = 0; i < Cards.All.Length; i++)
			yield return Cards.All[i].Name + Cards.All[i].Name.ToUpperInvariant();
	}

	void BuildSummaryHero(VisualElement parent)
	{
		// Badge with the level number, then a caption line with hero name and XP gain, a bar track
		// with its fill, and a news line that starts hidden.
		_sumHero = Panel(parent, "sum-hero");
		var top = Box(_sumHero, "hs-lv-top");
		_sumHeroBadge = Panel(top, "hs-lv-badge");
		_sumHeroLevel = Text(_sumHeroBadge, "hs-lv-num display", "");
		var body = Box(top, "hs-lv-body");
		var head = Box(body, "hs-lv-head");
		_sumHeroName = Text(head, "hs-lv-caption bold-i", "");
		Box(head, "hs-ab-space");
		_sumHeroXp = Text(head, "sum-hero-xp bold-i", "");
		var track = Panel(body, "hs-bar hs-lv-bar");
		_sumHeroFill = Panel(track, "hs-bar-fill");
		_sumHeroNews = Text(_sumHero, "sum-hero-news bold-i hidden", "");
	}

	/// <summary>Part du prochain niveau déjà acquise pour un total d'XP ; pleine au niveau max.</summary>
	static float XpShare(int xp)
	{
		// Example: if Total(3) is 100 and ToNext(3) is 50, then 125 XP gives (125 - 100) / 50 =
		// 0.5.
		int level = HeroLevels.LevelOf(xp);
		// At or past the last level the share is 1, so the bar shows full and ToNext of the top
		// level is never used.
		if (level >= HeroLevels.Max)
			return 1f;
		return Mathf.Clamp01((xp - HeroLevels.Total(level)) / (float)HeroLevels.ToNext(level));
	}

	/// <summary>Barre déjà au gain acquis avant le clic : le headline doit compter depuis la ou l'on était entré.</summary>
	void FillSummaryHero(RunSummary s, bool demo)
	{
		// The cast to object makes this a reference check: only the same summary instance counts
		// as already shown.
		bool again = (object)s == (object)_sumHeroRun;
		_sumHeroRun = s;
		// In demo the panel is hidden and nothing else is updated, and AnimateSummaryHero then
		// returns early because of that class.
		_sumHero.EnableInClassList("hidden", demo);
		if (demo)
			return;
		Color hue = Menus.HeroColors[(int)s.Hero];
		_sumHeroAt = Time.unscaledTime;
		_sumHeroUp = s.HeroLevelAfter > s.HeroLevelBefore;
		// The starting share uses the XP held before the run. For example, a total of 125 with 40
		// gained is computed from 85.
		_sumHeroFrom = XpShare(s.HeroXpTotal - s.HeroXp);
		_sumHeroTo = XpShare(s.HeroXpTotal);
		SetText(_sumHeroName, HeroKits.Of(s.Hero).Name.ToUpperInvariant());
		_sumHeroName.style.color = hue;
		// Uses the level before the run: a hero already at the cap shows NIVEAU MAX instead of the
		// gain and gets a gold fill.
		bool atCap = s.HeroLevelBefore >= HeroLevels.Max;
		SetText(_sumHeroXp, atCap ? "NIVEAU MAX" : "+" + s.HeroXp + " XP");
		_sumHeroBadge.SetTint(hue);
		_sumHeroFill.SetFill(atCap ? UltGold : hue);
		// The badge starts at the old level, and LevelReached switches it to the new one.
		SetText(_sumHeroLevel, s.HeroLevelBefore.ToString());
		SetText(_sumHeroNews, LevelNews(s));
		// The hidden news line also serves as the flag that makes AnimateSummaryHero call
		// LevelReached only once.
		_sumHeroNews.EnableInClassList("hidden", true);
		_sumHeroFill.style.width = Length.Percent(_sumHeroFrom * 100f);
		if (!again)
			return;
		// Réaffiché pour la même partie : l'animation est déjà jouée, on saute à la fin.
		_sumHeroAt = Time.unscaledTime - 100f;
		if (_sumHeroUp)
			LevelReached(false);
	}

	/// <summary>Ligne factuelle du gain : niveau atteint, et carte débloquée s'il y en a une.</summary>
	static string LevelNews(RunSummary s)
	{
		if (s.HeroLevelAfter <= s.HeroLevelBefore)
			return "";
		// Counts down from the level reached. When several levels were gained, the highest one
		// that unlocks a card is reported. Example: from 3 to 6 with cards at 4 and 6, level 6's
		// card is named.
		for (int level = s.HeroLevelAfter; level > s.HeroLevelBefore; level--)
		{
			int f = HeroLevels.CardAt(s.Hero, level);
			if (f >= 0)
				return "Niveau " + level + " : " + Cards.All[f].Name + " débloquée.";
		}
		// No unlock in the gained range gives the generic line for the final level.
		return "Niveau " + s.HeroLevelAfter + " atteint.";
	}

	void AnimateSummaryHero()
	{
		// Does nothing before the panel is built or while it is hidden, as in demo.
		if (_sumHero == null || _sumHero.ClassListContains("hidden"))
			return;
		// t is negative during the initial delay. Mathf.Lerp clamps its factor, so the bar stays
		// between its two ends.
		float t = Time.unscaledTime - _sumHeroAt - SumXpDelay;
		float fill;
		if (!_sumHeroUp)
			fill = Mathf.Lerp(_sumHeroFrom, _sumHeroTo, Ease(t / SumXpFill));
		else if (t < SumXpFill)
			fill = Mathf.Lerp(_sumHeroFrom, 1f, Ease(t / SumXpFill));
		else
		{
			// The first step past that segment reveals the level with sound and sparks.
			if (_sumHeroNews.ClassListContains("hidden"))
				LevelReached(true);
			// The second segment refills from empty to the new share, except at the top level,
			// where the bar stays full.
			fill = _sumHeroRun.HeroLevelAfter >= HeroLevels.Max ? 1f : Mathf.Lerp(0f, _sumHeroTo, Ease((t - SumXpFill) / SumXpFill));
		}
		_sumHeroFill.style.width = Length.Percent(fill * 100f);
		// pop is 1 when the first segment ends and falls to 0 over SumXpDelay. For example, 0.175
		// s later pop is 0.5, so the scale is 1 + 0.35 × 0.25 = 1.0875.
		float pop = _sumHeroUp && t >= SumXpFill ? 1f - Mathf.Clamp01((t - SumXpFill) / SumXpDelay) : 0f;
		float grow = 1f + SumXpDelay * pop * pop;
		_sumHeroBadge.style.scale = new Scale(new Vector2(grow, grow));
	}

	/// <summary>Tous les textes que les niveaux de héros peuvent afficher.</summary>
	static IEnumerable<string> HeroLevelTexts()
	{
		yield return "CHAQUE NIVEAU NIVEAU MAX / XP +";
		foreach (int at in HeroLevels.UnlockLevels)
			yield return "NIV. " + at;
		for (int i = 0; i < HeroKits.Count; i++)
		{
			var kind = (HeroKind)i;
			// Samples growth text at levels 1 and 9 for each hero.
			yield return HeroLevels.GrowthText(kind, 1) + HeroLevels.GrowthText(kind, 9);
			yield return HeroKits.Of(kind).Name.ToUpperInvariant() + " " + HeroOf(kind);
			// Synthetic summaries reach both LevelNews outcomes: the generic line, or a card
			// unlock when the level has one.
			yield return LevelNews(new RunSummary { Hero = kind, HeroLevelBefore = 1, HeroLevelAfter = 2 });
			foreach (int at in HeroLevels.UnlockLevels)
			{
				yield return LevelNews(new RunSummary { Hero = kind, HeroLevelBefore = at - 1, HeroLevelAfter = at });
				int card = HeroLevels.CardAt(kind, at);
				if (card >= 0)
					yield return Cards.All[card].Name.ToUpperInvariant() + " Débloquée au niveau " + at;
			}
		}
	}

	/// <summary>Affiche le niveau atteint et la ligne de gain ; avec son et étincelles si loud.</summary>
	void LevelReached(bool loud)
	{
		var s = _sumHeroRun;
		// Replaces the old level that FillSummaryHero placed in the badge.
		SetText(_sumHeroLevel, s.HeroLevelAfter.ToString());
		_sumHeroNews.EnableInClassList("hidden", false);
		// Reaching the top level turns the bar gold, matching the at-cap look.
		if (s.HeroLevelAfter >= HeroLevels.Max)
			_sumHeroFill.SetFill(UltGold);
		if (!loud)
			return;
		if (_sounds != null)
			_sounds.Play(Sfx.LevelUp);
		// The sparks follow the panel's on-screen bounds and its own slant and cut.
		_sparks?.Burst(_sumHero.worldBound, UltGold, _sumHero.Slant, _sumHero.Cut);
	}

	void BuildHeroes()
	{
		var page = NewPage(View.Heroes, "menu--heroes");
		var root = page.Root;
		// In UI Toolkit later siblings draw over earlier ones. So the backdrops sit at the bottom,
		// and flash and fade are added last to cover the whole page.
		_heroBack = new ArtPanel[2];
		for (int i = 0; i < 2; i++)
		{
			_heroBack[i] = new ArtPanel();
			_heroBack[i].AddToClassList("fill");
			_heroBack[i].Tint = BackdropTint;
			root.Add(_heroBack[i]);
		}
		_heroGlow = new HeroGlow();
		root.Add(_heroGlow);
		_heroMotes = new HeroMotes();
		root.Add(_heroMotes);
		_heroArtZone = Box(root, "hs-art-zone");
		_heroSlab = Panel(_heroArtZone, "hs-art-slab");
		_heroArt = new ArtPanel[2];
		for (int i = 0; i < 2; i++)
		{
			var art = new ArtPanel();
			art.AddToClassList("hs-art");
			art.Slant = ArtSlant;
			// Shade and outline are set on both art panels so they look the same.
			art.SetShade(Alpha(Night, 0.72f), 0.2f, Alpha(Night, 0.97f), 0.46f);
			art.SetLine(new Color(0.93f, 0.96f, 1f, 0.9f), 2.5f);
			_heroArtZone.Add(art);
			_heroArt[i] = art;
		}
		_heroHead = Box(root, "hs-head");
		Text(_heroHead, "hs-title display", "CHOIX DU HÉROS");
		_heroCount = Text(_heroHead, "hs-count bold-i", "");
		_heroStreak = Panel(root, "hs-title-streak");
		_heroNameBlock = Box(root, "hs-name-block");
		_heroRole = Text(_heroNameBlock, "hs-role bold-i", "");
		_heroName = Text(_heroNameBlock, "hs-name display", "");
		_heroNameUnder = Box(_heroNameBlock, "hs-name-under");
		var diff = Panel(_heroNameUnder, "hs-diff");
		// Three difficulty pips and two trait plates are allocated here, so code that fills them
		// must stay within these sizes.
		_heroDiffPips = new Plate[3];
		for (int i = 0; i < 3; i++)
			_heroDiffPips[i] = Panel(diff, "hs-diff-pip");
		_heroDiffText = Text(diff, "hs-diff-text bold-i", "");
		_heroTraits = new Plate[2];
		_heroTraitTexts = new Label[2];
		for (int i = 0; i < 2; i++)
		{
			_heroTraits[i] = Panel(_heroNameUnder, "hs-trait");
			_heroTraitTexts[i] = Text(_heroTraits[i], "hs-trait-text bold-i", "");
		}
		BuildHeroProgress(_heroNameBlock);
		BuildHeroDetail(root);
		BuildHeroRoster(page, root);
		_heroFlash = Box(root, "fill hs-flash");
		_heroFade = Box(root, "fill hs-fade");
		// Layout is recomputed from the new width each time the page's geometry changes.
		root.RegisterCallback<GeometryChangedEvent>(e => LayoutHeroes(e.newRect.width));
		// Launch may be null. Only the "heros" screen value sets Heroes as the sub-view.
		if (_loop.Launch != null && _loop.Launch.Screen == "heros")
			_sub = View.Heroes;
	}
}
