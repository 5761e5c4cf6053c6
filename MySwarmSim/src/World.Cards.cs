using System;
using MySwarm.Core;

namespace MySwarm.Sim;

/// <summary>
/// The part of a <see cref="World"/> that knows about heroes, cards and their kits: the card offers and
/// the picks that raise them, the stats the cards give the hero, healing, and the spells of the heroes.
/// </summary>
public sealed partial class World
{
    // Seeding -------------------------------------------------------------------------------------

    /// <summary>Unlocks the cards the hero level reaches (or all of them if the setup asks), then the extra unlocks the setup names.</summary>
    private void InitUnlocks()
    {
        // The level is clamped before comparing, so an out-of-range setup level still unlocks a
        // valid set.
        int level = HeroLevels.Clamp(Setup.HeroLevel);
        for (int i = 0; i < Cards.All.Length; i++)
        {
            int unlock = Cards.All[i].UnlockLevel;
            // && binds tighter than ||. A card with UnlockLevel 0 is never unlocked by level, only
            // by UnlockAll or an extra unlock.
            _m.Unlocked[i] = Setup.UnlockAll || unlock > 0 && level >= unlock;
        }
        if (Setup.Unlocks == null) { return; }
        for (int i = 0; i < Setup.Unlocks.Length; i++)
        {
            // Names that match no card give -1 and are skipped.
            int card = Cards.IndexOf(Setup.Unlocks[i]);
            if (card >= 0) { _m.Unlocked[card] = true; }
        }
    }

    /// <summary>Sets the rerolls, banishes and revives the setup grants, and opens the starting weapon choice when the setup asks for it.</summary>
    private void InitLoadout()
    {
        RerollsLeft = Setup.Rerolls;
        BanishesLeft = Setup.Banishes;
        RevivesLeft = Setup.Revives;
        if (Setup.StartWeaponChoice) { RollOffer(OfferKind.Start); }
    }

    /// <summary>Grants the setup's starting cards, then fills the hero's HP to his cap.</summary>
    private void GrantStartCards()
    {
        string[] start = Setup.StartCards;
        if (start == null) { return; }
        // An unknown name gives -1, which GrantCard rejects. A card that cannot be taken is also
        // skipped silently.
        for (int i = 0; i < start.Length; i++) { GrantCard(Cards.IndexOf(start[i])); }
        // HP is filled after all cards, since RecomputeHero only adds raised cap and would not
        // fill from a lower HP.
        Player.Hp = Hero.MaxHp;
    }

    /// <summary>How many cards taken carry the tag of <paramref name="path"/>.</summary>
    public int PathCards(Tag path)
    {
        int count = 0;
        for (int i = 0; i < Cards.All.Length; i++)
        {
            // Counts distinct cards taken, not their levels.
            if (CardLevel[i] > 0 && (Cards.All[i].Tags & path) != 0) { count++; }
        }
        return count;
    }

    /// <summary>How many of the three elements the build touches: Feu, Givre and Foudre.</summary>
    public int ElementCount =>
        ((BuildTags & Tag.Feu) == 0 ? 0 : 1) + ((BuildTags & Tag.Givre) == 0 ? 0 : 1) + ((BuildTags & Tag.Foudre) == 0 ? 0 : 1);

    /// <summary>
    /// Whether the build meets <paramref name="r"/>: two cards of its path, all its tags, enough weapons and
    /// elements, and its card if it names one.
    /// </summary>
    public bool Meets(in Requirement r)
    {
        // A path needs two different cards carrying its tag, not two levels of one card.
        if (r.Path != Tag.None && PathCards(r.Path) < 2) { return false; }
        if ((BuildTags & r.Tags) != r.Tags) { return false; }
        if (WeaponCount < r.Weapons || ElementCount < r.Elements) { return false; }
        return r.Card == null || Has(Cards.IndexOf(r.Card));
    }

    /// <summary>
    /// Whether <paramref name="card"/> can be taken now: below its <see cref="CardDef.MaxLevel"/>, with a
    /// free passive or weapon slot for a new passive or weapon, no other mutation of the same ability for a
    /// mutation, and a ready recipe for an evolution or a fusion.
    /// </summary>
    public bool CanTake(int card)
    {
        CardDef def = Cards.All[card];
        if (CardLevel[card] >= def.MaxLevel) { return false; }
        switch (def.Family)
        {
            case CardFamily.Passive:
                // Six passive slots. A card already owned can always level up.
                return CardLevel[card] > 0 || PassiveCount < MaxPassives;
            case CardFamily.Weapon:
                // Four weapon slots, with the same exception for owned weapons.
                return CardLevel[card] > 0 || WeaponCount < Weapons.MaxOwned;
            case CardFamily.Mutation:
                // One mutation per ability.
                for (int i = 0; i < Cards.All.Length; i++)
                {
                    CardDef taken = Cards.All[i];
                    if (CardLevel[i] > 0 && taken.Family == CardFamily.Mutation && taken.Ability == def.Ability) { return false; }
                }
                return true;
            case CardFamily.Evolution:
                // The recipe is ready, the weapon is not evolved yet and no other evolution uses the card's stat.
                return RecipeReady(card) && !Evolved(def.Weapon)
                    && EvolutionUsing(Card.StatOf(card)) < 0;
            case CardFamily.Fusion:
                // A secret fusion shows up once both of the cards leading to it are maxed.
                return RecipeReady(card);
            default:
                return true;
        }
    }

    /// <summary>Whether both cards of the recipe, <see cref="Card.RecipeA"/> and <see cref="Card.RecipeB"/>, are at their maximum level.</summary>
    public bool RecipeReady(int card)
    {
        int a = Card.RecipeA[card];
        int b = Card.RecipeB[card];
        // A card without a recipe has -1 there and is never ready.
        return a >= 0 && b >= 0
            && CardLevel[a] >= Cards.All[a].MaxLevel && CardLevel[b] >= Cards.All[b].MaxLevel;
    }

    // Choices ------------------------------------------------------------------------------------

    /// <summary>
    /// Whether the card by index can be offered right now: not banished, yours (<see cref="CardDef.For"/>),
    /// unlocked, takable (<see cref="CanTake"/>) and, for a keystone, with its <see cref="CardDef.Needs"/> met.
    /// </summary>
    public bool IsEligible(int card)
    {
        CardDef def = Cards.All[card];
        // Meets runs only for keystones, after the cheaper checks.
        return !_m.Banished[card] && def.For(Kind) && IsUnlocked(card) && CanTake(card)
            && (def.Family != CardFamily.Keystone || Meets(def.Needs));
    }

    /// <summary>Opens the next queued offer: a level-up first, then a boss chest, then a chest.</summary>
    private void NextOffer()
    {
        // Nothing opens while an offer is open, the hero is gone or the game is over.
        if (OfferCount > 0 || Player.Gone || Over) { return; }
        // Level-ups drain before boss chests, and boss chests before chests.
        if (Player.PendingLevelUps > 0) { RollOffer(OfferKind.Level); }
        else if (Player.PendingBossChests > 0) { RollOffer(OfferKind.BossChest); }
        else if (Player.PendingChests > 0) { RollOffer(OfferKind.Chest); }
    }

    /// <summary>The lowest rarity a draw of this kind starts from before rolling down.</summary>
    private static Rarity FloorOf(OfferKind kind) =>
        kind == OfferKind.BossChest ? Rarity.Epic : kind == OfferKind.Chest ? Rarity.Rare : Rarity.Common;

    /// <summary>Whether <paramref name="card"/> is already on this offer.</summary>
    private bool InOffer(int card)
    {
        for (int i = 0; i < OfferCount; i++) { if (Offer[i] == card) { return true; } }
        return false;
    }

    /// <summary>Whether this roll skips the card: the cards of the offer being rerolled.</summary>
    private bool Skipped(int card)
    {
        for (int i = 0; i < _m.SkipCount; i++) { if (_m.Skip[i] == card) { return true; } }
        return false;
    }

    /// <summary>The weight of a card in the pool: by rarity (<see cref="Cards.RarityWeight"/>), more for the build's tags, and, for a Rare or better, what luck adds.</summary>
    private float Weight(CardDef def) => Cards.RarityWeight(def.Rarity)
        * ((def.Tags & BuildTags) != 0 ? AffinityWeight : 1f) * (def.Rarity >= Rarity.Rare ? 1f + Setup.Luck : 1f);

    /// <summary>The starting choice: up to three eligible weapons drawn at random.</summary>
    private void RollStartOffer()
    {
        int pool = 0;
        for (int i = 0; i < Cards.All.Length; i++)
        {
            // On a reroll, Skipped keeps the weapons just shown out. Reroll retries without
            // skipping if fewer than three remain.
            if (Cards.All[i].Family == CardFamily.Weapon && !Skipped(i) && IsEligible(i)) { _candidates[pool++] = i; }
        }
        // Swap-remove draws without repeats. The offer holds fewer than three when fewer weapons
        // are eligible.
        while (OfferCount < OfferSize && pool > 0)
        {
            int at = Rng.NextInt(pool);
            Offer[OfferCount++] = _candidates[at];
            _candidates[at] = _candidates[--pool];
        }
        Emit(SimEventKind.OfferRolled, Player.Pos, 0f, OfferCount);
    }

    /// <summary>
    /// Draws an offer of <paramref name="kind"/>: ready evolutions and fusions first, then weighted cards
    /// from the draw's rarity floor down to Common, then overflow cards for what is still empty. A start
    /// draws its weapons instead (<see cref="RollStartOffer"/>). On a level-up, three draws in a row without
    /// a Rare make the next one look for one.
    /// </summary>
    private void RollOffer(OfferKind kind)
    {
        OfferCount = 0;
        OfferSource = kind;
        if (kind == OfferKind.Start) { RollStartOffer(); return; }
        bool rareFound = false;
        int want = OfferLimit;
        // A level-up remembers the unlucky count so that a reroll can replay it.
        if (kind == OfferKind.Level) { _m.DrawsBeforeOffer = _m.DrawsWithoutRare; }
        // Evolutions and secret fusions come first.
        for (int family = 0; family < 2; family++)
        {
            CardFamily wanted = family == 0 ? CardFamily.Evolution : CardFamily.Fusion;
            for (int i = 0; i < Cards.All.Length && OfferCount < want; i++)
            {
                if (Cards.All[i].Family != wanted || InOffer(i) || !IsEligible(i)) { continue; }
                Offer[OfferCount++] = i;
                // An evolution or fusion counts as the rare card of the draw. It resets the
                // unlucky count and turns off the forced Rare pick.
                rareFound = true;
            }
        }
        // A floor drops to the next rarity only when its pool empties before the offer is full.
        // Each lower pool includes every rarity above it that is not already on the offer.
        for (int floor = (int)FloorOf(kind); floor >= 0 && OfferCount < want; floor--)
        {
            // The eligibility pass caches the weight too, so the weighted pick below does not recompute it per offer.
            int pool = 0;
            bool eligibleFound = false;
            for (int i = 0; i < Cards.All.Length; i++)
            {
                CardDef def = Cards.All[i];
                if (def.Family == CardFamily.Overflow || def.Rarity < (Rarity)floor || InOffer(i) || Skipped(i) || !IsEligible(i)) { continue; }
                _candidates[pool] = i;
                _weights[pool] = Weight(def);
                if (def.Rarity >= Rarity.Rare) { eligibleFound = true; }
                pool++;
            }
            // Three level-up draws in a row without a Rare make this one pick a Rare first.
            bool rareDraw = kind == OfferKind.Level && eligibleFound && !rareFound && !(_m.DrawsWithoutRare < 3);
            while (OfferCount < want && pool > 0)
            {
                int pick = PickWeighted(pool, rareDraw && !rareFound);
                int picked = _candidates[pick];
                if (Cards.All[picked].Rarity >= Rarity.Rare) { rareFound = true; }
                Offer[OfferCount++] = picked;
                // Swap-remove keeps _candidates and _weights aligned, so the picked card cannot
                // come up again in this pass.
                pool--;
                _candidates[pick] = _candidates[pool];
                _weights[pick] = _weights[pool];
            }
        }
        // Overflow cards fill what the pools could not.
        for (int i = 0; i < Cards.All.Length && OfferCount < want; i++)
        {
            // Each overflow card is added at most once. With fewer overflow cards than empty
            // slots, the offer stays short, which Reroll checks for.
            if (Cards.All[i].Family == CardFamily.Overflow) { Offer[OfferCount++] = i; }
        }
        // Shuffled so the overflows do not always sit at the end of the row.
        for (int i = OfferCount - 1; i > 0; i--)
        {
            // Fisher-Yates: j ranges over 0..i, so every order is equally likely.
            int j = Rng.NextInt(i + 1);
            (Offer[i], Offer[j]) = (Offer[j], Offer[i]);
        }
        // The unlucky count moves once the whole offer is rolled (a level-up draw that showed a rare one resets it).
        if (kind == OfferKind.Level) { _m.DrawsWithoutRare = rareFound ? 0 : _m.DrawsWithoutRare + 1; }
        Emit(SimEventKind.OfferRolled, Player.Pos, 0f, OfferCount);
    }

    /// <summary>Picks one entry of the pool by its cached weight. <paramref name="rareOnly"/> keeps the common ones off.</summary>
    private int PickWeighted(int n, bool rareOnly)
    {
        float total = 0f;
        // RollOffer passes rareOnly only while no Rare has been picked, and the pool it built held
        // one, so total is above zero here.
        for (int i = 0; i < n; i++) { if (!rareOnly || Cards.All[_candidates[i]].Rarity >= Rarity.Rare) { total += _weights[i]; } }
        float roll = Rng.NextFloat() * total;
        int last = 0;
        for (int i = 0; i < n; i++)
        {
            if (rareOnly && Cards.All[_candidates[i]].Rarity < Rarity.Rare) { continue; }
            last = i;
            roll -= _weights[i];
            if (roll < 0f) { return i; }
        }
        // Float rounding can leave roll at or just above zero after the last subtraction. The last
        // counted entry is returned then, never one that rareOnly excluded.
        return last;
    }

    /// <summary>Takes a card of the offer, settles what opened it, and moves on to another offer if one is waiting.</summary>
    private void ChooseCard(int slot)
    {
        ApplyCard(Offer[slot]);
        // OfferCount must be zero before NextOffer, which returns at once while an offer is open.
        // A Start offer matches no case, so no pending count drops.
        OfferCount = 0;
        switch (OfferSource)
        {
            case OfferKind.Level: Player.PendingLevelUps--; break;
            case OfferKind.Chest: Player.PendingChests--; break;
            case OfferKind.BossChest: Player.PendingBossChests--; break;
        }
        NextOffer();
    }

    /// <summary>Whether the offer holds an overflow card.</summary>
    private bool OfferHasOverflow()
    {
        for (int i = 0; i < OfferCount; i++) { if (Cards.All[Offer[i]].Family == CardFamily.Overflow) { return true; } }
        return false;
    }

    /// <summary>
    /// Rolls the offer again, skipping the cards it held. Returns whether it happened: off with no rerolls
    /// left or nothing offered.
    /// </summary>
    public bool Reroll()
    {
        if (OfferCount == 0 || RerollsLeft <= 0) { return false; }
        // The reroll is paid even when the skipping roll falls short and a second roll without
        // skipping is needed.
        RerollsLeft--;
        OfferKind kind = OfferSource;
        int want = kind == OfferKind.Start ? OfferSize : OfferLimit;
        _m.SkipCount = OfferCount; // the cards it replaces stay out of the reroll
        for (int i = 0; i < OfferCount; i++) { _m.Skip[i] = Offer[i]; }
        // A level-up's reroll replays the unlucky count of the draw it replaces.
        if (kind == OfferKind.Level) { _m.DrawsWithoutRare = _m.DrawsBeforeOffer; }
        RollOffer(kind);
        // If skipping left the offer short, roll once more without skipping.
        if (OfferCount < want)
        {
            _m.SkipCount = 0;
            if (kind == OfferKind.Level) { _m.DrawsWithoutRare = _m.DrawsBeforeOffer; }
            RollOffer(kind);
        }
        // Likewise if skipping let overflow cards in.
        else if (OfferHasOverflow())
        {
            _m.SkipCount = 0;
            if (kind == OfferKind.Level)
            {
                _m.DrawsWithoutRare = _m.DrawsBeforeOffer;
            }
            RollOffer(kind);
        }
        // Cleared so later rolls, from NextOffer or a following pick, do not keep skipping these
        // cards.
        _m.SkipCount = 0;
        Emit(SimEventKind.Rerolled, Player.Pos, 0f, RerollsLeft);
        return true;
    }

    /// <summary>Whether <paramref name="slot"/> can be banished: a card in the offer, with a banish left, outside the starting choice, and neither an evolution, a fusion nor an overflow card.</summary>
    public bool CanBanish(int slot)
    {
        if (slot < 0 || slot >= OfferCount || BanishesLeft <= 0 || OfferSource == OfferKind.Start) { return false; }
        switch (Cards.All[Offer[slot]].Family)
        {
            case CardFamily.Evolution:
            case CardFamily.Fusion:
            case CardFamily.Overflow: return false;
            default: return true;
        }
    }

    /// <summary>
    /// Banishes the card of <paramref name="slot"/> for the rest of the run and puts another card of the
    /// same draw (overflow at the bottom) in its place. Returns whether it happened (<see cref="CanBanish"/>).
    /// </summary>
    public bool Banish(int slot)
    {
        if (!CanBanish(slot)) { return false; }
        int card = Offer[slot];
        BanishesLeft--;
        _m.Banished[card] = true;
        // The banished card still sits in the slot while Replacement runs, so both InOffer and the
        // banish flag keep it out.
        Offer[slot] = Replacement(OfferSource);
        Emit(SimEventKind.Banished, Player.Pos, BanishesLeft, card);
        return true;
    }

    /// <summary>Another card to put in an offer in place of a banished one: whatever fits at the level of the draw, the overflow when nothing else does.</summary>
    private int Replacement(OfferKind kind)
    {
        for (int floor = (int)FloorOf(kind); floor >= 0; floor--)
        {
            int pool = 0;
            for (int i = 0; i < Cards.All.Length; i++)
            {
                CardDef def = Cards.All[i];
                if (def.Family == CardFamily.Overflow || def.Rarity < (Rarity)floor || InOffer(i) || !IsEligible(i)) { continue; }
                _candidates[pool] = i;
                _weights[pool] = Weight(def);
                pool++;
            }
            // Unlike RollOffer, a replacement ignores the reroll skip list and the Rare pity.
            if (pool > 0) { return _candidates[PickWeighted(pool, false)]; }
        }
        int overflow = -1;
        for (int i = 0; i < Cards.All.Length; i++)
        {
            if (Cards.All[i].Family != CardFamily.Overflow) { continue; }
            // An overflow card not yet on the offer is preferred. Otherwise the last overflow card
            // is reused.
            if (!InOffer(i)) { return i; }
            overflow = i;
        }
        return overflow;
    }

    /// <summary>Grants a card outside an offer. A card out of range or that cannot be taken (<see cref="CanTake"/>) is ignored and false is returned.</summary>
    public bool GrantCard(int card)
    {
        if (card < 0 || card >= Cards.All.Length || !CanTake(card)) { return false; }
        ApplyCard(card);
        return true;
    }

    /// <summary>Takes a card: raises it, refreshes the hero, and applies what the card sets off when taken.</summary>
    private void ApplyCard(int card)
    {
        CardDef def = Cards.All[card];
        bool wasZero = CardLevel[card] == 0;
        if (wasZero)
        {
            if (def.Family == CardFamily.Passive) { PassiveCount++; }
            else if (def.Family == CardFamily.Weapon) { WeaponCount++; }
            else if (def.Family == CardFamily.SpellUpgrade || def.Family == CardFamily.Mutation || def.Family == CardFamily.Technique) { SpellCardCount++; }
        }
        CardLevel[card]++;
        BuildTags |= def.Tags;
        RecomputeHero();
        // This runs after RecomputeHero, so the new cap is in place before the extra charge is
        // added.
        if (card == Card.DashCharge) { Player.DashCharges++; }
        if (card == Card.ECharges) { Player.ChargesE++; }
        // Only the first level of a weapon sets it up. Later levels just raise CardLevel.
        if (wasZero && def.Family == CardFamily.Weapon) { OnWeaponAcquired(def.Weapon); }
        if (card == Card.Escadrille) { PlaceDrones(1); }
        Emit(SimEventKind.CardTaken, Player.Pos, CardLevel[card], card);
    }

    // Hero stats ---------------------------------------------------------------------------------

    /// <summary>Refills the hero stats; a raised HP cap adds the difference to the HP, and HP and the dash recharge are clamped to their new caps.</summary>
    private void RecomputeHero()
    {
        float oldMaxHp = Hero.MaxHp;
        FillHero();
        // Only a raised cap adds HP. Example: at 100 of 120, a cap of 150 gives 130. A lowered cap
        // just clamps below.
        if (Hero.MaxHp > oldMaxHp) { Player.Hp += Hero.MaxHp - oldMaxHp; }
        if (Player.Hp > Hero.MaxHp) { Player.Hp = Hero.MaxHp; }
        if (Player.DashRechargeTicks > Hero.DashCooldownTicks) { Player.DashRechargeTicks = Hero.DashCooldownTicks; }
    }

    /// <summary>Shows the hero stats as if <paramref name="card"/> were taken, remembering what to restore (<see cref="EndPreview"/>).</summary>
    public void BeginPreview(int card)
    {
        // Only one preview may be open. A second BeginPreview would otherwise overwrite the saved
        // stats with previewed ones and leave a card level raised.
        if (_m.PreviewCard >= 0) { EndPreview(); }
        _m.PreviewCard = card;
        _m.HeroBefore.CopyFrom(Hero);
        _m.PassivesBefore = PassiveCount;
        _m.WeaponsBefore = WeaponCount;
        _m.SpellCardsBefore = SpellCardCount;
        _m.TagsBefore = BuildTags;
        CardDef def = Cards.All[card];
        if (CardLevel[card] == 0)
        {
            if (def.Family == CardFamily.Passive) { PassiveCount++; }
            else if (def.Family == CardFamily.Weapon) { WeaponCount++; }
            else if (def.Family == CardFamily.SpellUpgrade || def.Family == CardFamily.Mutation || def.Family == CardFamily.Technique) { SpellCardCount++; }
        }
        CardLevel[card]++;
        BuildTags |= def.Tags;
        FillHero();
    }

    /// <summary>Undoes <see cref="BeginPreview"/>: the card level, the counts, the tags and the hero stats.</summary>
    public void EndPreview()
    {
        if (_m.PreviewCard < 0) { return; }
        CardLevel[_m.PreviewCard]--;
        _m.PreviewCard = -1;
        PassiveCount = _m.PassivesBefore;
        WeaponCount = _m.WeaponsBefore;
        SpellCardCount = _m.SpellCardsBefore;
        BuildTags = _m.TagsBefore;
        // FillHero runs first so Bonus matches the restored card levels again. The copy then
        // restores the exact stats saved before the preview.
        FillHero();
        Hero.CopyFrom(_m.HeroBefore);
    }

    /// <summary>
    /// Rebuilds the hero stats: the setup's starting bonus, the level growth of the hero and what his cards
    /// add, on top of <see cref="BaseHero"/>.
    /// </summary>
    private void FillHero()
    {
        // Bonus is rebuilt from scratch each time. Card values scale linearly with level, so a
        // card at level 3 adds three times its ValueA.
        Array.Clear(Bonus, 0, Bonus.Length);
        if (Setup.StartBonus is { } chosen)
        {
            for (int i = 0; i < Bonus.Length && i < chosen.Length; i++) { Bonus[i] = chosen[i]; }
        }
        HeroLevels.AddGrowth(Kind, Setup.HeroLevel, Bonus);
        for (int i = 0; i < Cards.All.Length; i++)
        {
            int level = CardLevel[i];
            if (level == 0) { continue; }
            CardDef def = Cards.All[i];
            if (def.HasA) { Bonus[(int)def.StatA] += def.ValueA * level; }
            if (def.HasB) { Bonus[(int)def.StatB] += def.ValueB * level; }
        }
        // The hero's base stats; the bonuses ride on top.
        HeroStats b = BaseHero;
        HeroStats h = Hero;
        h.CopyFrom(b);
        h.FireRate = b.FireRate * (1f + Get(Stat.FireRatePct)) * (Has(Card.BallesLourdes) ? Synergy.HeavyFireRate : 1f);
        h.CritChance = b.CritChance + Get(Stat.CritChance);
        h.CritMultiplier = b.CritMultiplier + Get(Stat.CritDamage);
        h.MoveSpeed = b.MoveSpeed * (1f + Get(Stat.MoveSpeedPct));
        h.MaxHp = (b.MaxHp + Get(Stat.MaxHp)) * (1f + Get(Stat.MaxHpPct)) * (Has(Card.VerreTrempe) ? Synergy.GlassMaxHp : 1f);
        h.Armor = b.Armor + Get(Stat.Armor);
        h.Regen = b.Regen + Get(Stat.Regen);
        h.PickupRadius = b.PickupRadius * (1f + Get(Stat.PickupPct));
        h.XpGain = b.XpGain * (1f + Get(Stat.XpPct));
        h.Haste = b.Haste + Get(Stat.Haste);
        // MathF.Round rounds halves to even, so a bonus of 2.5 projectiles adds 2 and 3.5 adds 4.
        h.Projectiles = b.Projectiles + (int)MathF.Round(Get(Stat.Projectiles));
        h.Pierce = b.Pierce + (int)MathF.Round(Get(Stat.Pierce));
        // The setup's cut, the recharge card and the haste all shorten the dash cooldown.
        int baseDashCd = b.DashCooldownTicks - Setup.DashCooldownCut
            - (Has(Card.DashRecharge) ? Synergy.DashRechargeCut : 0);
        h.DashCooldownTicks = Hasted(baseDashCd);
        // Setup charges and the card add to the cap only. ApplyCard also hands out the DashCharge
        // charge at once.
        h.DashMaxCharges = b.DashMaxCharges + Setup.DashExtraCharges + (Has(Card.DashCharge) ? 1 : 0);
    }

    /// <summary>A duration shortened by the hero's haste (<see cref="HeroStats.Haste"/>) and the haste aura; never below one tick.</summary>
    public int Hasted(int baseTicks) =>
        Math.Max(1, (int)MathF.Round(baseTicks * TwinArmor / (TwinArmor + Hero.Haste + AuraHasteNow)));

    /// <summary>The bonus of a stat from the setup, the growth and the cards.</summary>
    private float Get(Stat stat) => Bonus[(int)stat];

    // Healing -----------------------------------------------------------------------------------

    /// <summary>
    /// Heals the hero up to his cap. With the jade fusion the heal is doubled, and what goes over the cap
    /// becomes shield instead.
    /// </summary>
    public void HealPlayer(float amount)
    {
        ref PlayerState p = ref Player;
        if (p.Dead || p.Gone || amount <= 0f) { return; }
        bool doubled = Has(Card.FusionJade);
        if (doubled) { amount *= 2f; }
        float room = Hero.MaxHp - p.Hp;
        if (amount <= room) { p.Hp += amount; return; }
        // Example with FusionJade: MaxHp 100, Hp 90, heal 10 doubles to 20 and room is 10. HP
        // becomes 100 and shield grows by 10, up to its cap. Without the fusion, the overflow is
        // lost.
        p.Hp = Hero.MaxHp;
        // The over-cap part becomes shield, capped at a share of max HP (<see cref="SpiralShotRadius"/>).
        if (doubled) { p.Shield = MathF.Min(Hero.MaxHp * SpiralShotRadius, p.Shield + amount - room); }
    }

    /// <summary>Heals the team member <paramref name="h"/>.</summary>
    private void HealHero(int h, float amount)
    {
        // The heal goes through Player, so the member is put in charge for it and the one that was is put back.
        Member was = _m;
        // Use switches which member Player and Hero refer to. _m is restored right after so the
        // caster's later steps act on the caster again.
        Use(h);
        HealPlayer(amount);
        _m = was;
    }

    // Champion kits ------------------------------------------------------------------------------

    /// <summary>Whether the hymn aura is up: until its clock ends it.</summary>
    private bool HymnAura => Tick < Player.AuraUntil;

    /// <summary>The damage the hymn aura adds.</summary>
    public float AuraDamageNow => HymnAura ? Player.AuraDamage : 0f;

    /// <summary>The armour the hymn aura adds.</summary>
    public float AuraArmorNow => HymnAura ? Player.AuraArmor : 0f;

    /// <summary>The speed the hymn aura adds.</summary>
    public float AuraSpeedNow => HymnAura ? Player.AuraSpeed : 0f;

    /// <summary>The haste the hymn aura adds.</summary>
    public float AuraHasteNow => HymnAura ? Player.AuraHaste : 0f;

    /// <summary>The HP regeneration the hymn aura adds.</summary>
    public float AuraRegenNow => HymnAura ? Player.AuraRegen : 0f;

    /// <summary>
    /// The damage multiplier of the hero's kit on a hit: the hymn aura, and for spells the Harmoniste's
    /// resonance and the litany stacks while the litany lasts.
    /// </summary>
    private float KitMultiplier(in Hit hit)
    {
        ref PlayerState p = ref Player;
        float multiplier = 1f + AuraDamageNow;
        if (hit.Source == HitSource.Sort)
        {
            // Example: aura damage 0.2, resonance 5 and 3 litany stacks give 1.2 * 1.3 * 1.36 ≈
            // 2.12 for a spell.
            if (Kind == HeroKind.Harmoniste) { multiplier *= 1f + Harmo.ResonanceSpell * p.Resonance; }
            if (Tick < p.LitanieUntil) { multiplier *= 1f + 0.12f * p.LitanieStacks; }
        }
        return multiplier;
    }

    /// <summary>
    /// The ink damage factor of a hit on the enemy <paramref name="i"/> for the Calligraphe: spells stack ink
    /// on the enemy (more with <see cref="Card.TechEncre"/>), and a seal hit consumes it for extra damage.
    /// </summary>
    private float InkFactor(int i, in Hit hit)
    {
        if (Kind != HeroKind.Calligraphe) { return 1f; }
        byte[] ink = EnemyInk;
        // Ink runs out lazily: stale ink is cleared only when the enemy is hit again after
        // EnemyInkEnd has passed, never by a timer.
        if (ink[i] > 0 && Tick >= EnemyInkEnd[i]) { ink[i] = 0; }
        if (hit.Source == HitSource.Sort && hit.Origin != DamageSource.SortR)
        {
            // The factor is read before the stack grows, so with TechEncre the first spell hit
            // deals 1.0x, the next 1.1x, and at the cap of 5 every hit deals 1.5x. Without
            // TechEncre the factor stays 1, but ink still builds up to 3 for the seal to consume.
            float factor = Has(Card.TechEncre) ? 1f + Callig.InkShotBonus * ink[i] : 1f;
            int cap = Has(Card.TechEncre) ? Callig.InkMaxDeep : Callig.InkMax;
            if (ink[i] < cap) { ink[i]++; }
            EnemyInkEnd[i] = Tick + Callig.InkTicks;
            return factor;
        }
        else if (hit.Origin == DamageSource.SortR && ink[i] > 0)
        {
            // This branch runs only for a seal hit, which stacks no ink. The whole stack is
            // consumed at once, so a second seal hit right after gets no bonus.
            float factor = 1f + Callig.InkBonus * ink[i];
            ink[i] = 0;
            return factor;
        }
        return 1f;
    }

    /// <summary>Whether R can be cast: always, except for the Calligraphe without a pending seal (<see cref="PendingSeal"/>).</summary>
    private bool CanCastR() => Kind != HeroKind.Calligraphe || Callig.SealOf(Player.SignA, Player.SignB) >= 0;

    /// <summary>Casts the hero's R toward <paramref name="aim"/>: the seal or the crescendo, stronger on an echo. Returns false for a hero without one.</summary>
    private bool CastKitR(Vec2 aim, bool echo)
    {
        switch (Kind)
        {
            case HeroKind.Calligraphe:
                CastSeal(aim, echo ? 1f + EchoShare : 1f);
                return true;
            case HeroKind.Harmoniste:
                CastCrescendo(echo ? 1f + EchoShare : 1f);
                return true;
            default:
                return false;
        }
    }

    /// <summary>The per-tick kit of the hero: the cursor, and what the Harmoniste and the Marionnettiste update.</summary>
    private void UpdateChampion(Vec2 aim)
    {
        Player.Cursor = aim;
        switch (Kind)
        {
            case HeroKind.Harmoniste:
                UpdateHarmoniste();
                break;
            case HeroKind.Marionnettiste:
                UpdatePuppet(aim);
                break;
        }
    }

    // Mod skills ----------------------------------------------------------------------------------

    /// <summary>Enters <paramref name="sign"/>, and marks the tick it goes in.</summary>
    private void Inscribe(int sign)
    {
        ref PlayerState p = ref Player;
        // The signs form a two-slot history: SignA is the older, SignB the newer. Trait writes 1
        // and point writes 2.
        p.SignA = p.SignB;
        p.SignB = sign;
        p.PrevSignTick = p.SignTick;
        p.SignTick = Tick;
    }

    /// <summary>The seal the next R would raise (<see cref="Callig.SealOf"/>); none when there are not two signs down.</summary>
    public int PendingSeal => Callig.SealOf(Player.SignA, Player.SignB);

    /// <summary>The stroke of the Calligraphe: a lane toward <paramref name="aim"/>, returning its end; <paramref name="share"/> scales the damage.</summary>
    private Vec2 CastTrait(Vec2 aim, float share, bool inscribe)
    {
        ref PlayerState p = ref Player;
        Vec2 dir = (aim - p.Pos).NormalizedOr(p.AimDir);
        float damage = Callig.TraitDamage * (Has(Card.CalTrait) ? Synergy.KitDamageBonus : 1f) * share;
        const float Reach = 9f;
        Shape lane = Shape.Lane(p.Pos, dir, Reach, Callig.TraitWidth);
        Hit hit = Hit.Spell(damage, DamageType.Zone, Element.None, 0, DamageSource.SortA);
        HitIn(in lane, in hit, p.Pos);
        Vec2 end = p.Pos + dir * Reach;
        Emit(SimEventKind.HeroAction, p.Pos, Callig.TraitWidth, 12, end);
        if (inscribe) { Inscribe(Callig.Stroke); }
        return end;
    }

    /// <summary>The point's radius in this world's terms, wider with <see cref="Card.CalPoint"/> (<see cref="Sized"/>).</summary>
    public float PointRadiusNow => Sized(Callig.PointRadius * (Has(Card.CalPoint) ? Synergy.KitAreaBonus : 1f));

    /// <summary>
    /// The point: a circle where it lands that hits and slows the grounded enemies inside for 2 s;
    /// <paramref name="share"/> scales the damage.
    /// </summary>
    private Vec2 CastPoint(Vec2 aim, float share)
    {
        const int Linger = 120;
        const float BaseDamage = 30f;
        Vec2 center = Reach(aim, Callig.PointRange);
        float radius = PointRadiusNow;
        Shape circle = Shape.Circle(center, radius);
        int slow = Lasting(Linger);
        Hit hit = Hit.Spell(BaseDamage * share, DamageType.Zone, Element.None, 0, DamageSource.SortE);
        HitIn(in circle, in hit, center);
        for (int i = 0; i < EnemyCount; i++)
        {
            // Airborne enemies take the hit from HitIn but are not slowed by this loop.
            if (EnemyHp[i] <= 0f || EnemyAirborne[i] || !Collision.Overlaps(in circle, new Vec2(EnemyX[i], EnemyY[i]), EnemyRadius[i])) { continue; }
            // A longer slow already on the enemy is kept. The point only lengthens slows.
            if (EnemySlowTicks[i] >= slow) { continue; }
            EnemySlowTicks[i] = slow;
        }
        Emit(SimEventKind.HeroAction, center, radius, 13);
        Inscribe(Callig.Dot);
        return center;
    }

    /// <summary>
    /// The Calligraphe's R: raises the pending seal, stronger with <see cref="Card.CalSceau"/> and when the
    /// two signs were drawn in quick succession with <see cref="Card.TechParfaite"/>. The seal is a long
    /// lane, a spiral of delayed strikes, a pulling pool, or a wall across the aim.
    /// </summary>
    private void CastSeal(Vec2 aim, float share)
    {
        ref PlayerState p = ref Player;
        int seal = PendingSeal;
        // Perfect means the two signs were entered at most 60 ticks apart.
        bool perfect = Has(Card.TechParfaite) && p.SignTick - p.PrevSignTick <= Callig.PerfectGapTicks;
        float power = share * (Has(Card.CalSceau) ? Callig.SealUpgrade : 1f) * (perfect ? Callig.PerfectBonus : 1f);
        // The signs are cleared after the seal was read, so the next R needs two fresh signs
        // (CanCastR).
        p.SignA = 0;
        p.SignB = 0;
        Vec2 dir = (aim - p.Pos).NormalizedOr(p.AimDir);
        Vec2 target = Reach(aim, Callig.PointRange);
        switch (seal)
        {
            case Callig.SealLame:
            {
                Hit hit = Hit.Spell(Callig.BladeDamage * power, DamageType.Zone, Element.None, 0, DamageSource.SortR);
                hit.Knockback = 0.6f;
                Shape lane = Shape.Lane(p.Pos, dir, Callig.BladeLength, Callig.BladeWidth);
                HitIn(in lane, in hit, p.Pos);
                target = p.Pos + dir * Callig.BladeLength;
                break;
            }
            case Callig.SealAverse:
            {
                Hit hit = Hit.Spell(Callig.RainDamage * power, DamageType.Zone, Element.None, 0, DamageSource.SortR);
                for (int k = 0; k < Callig.RainDrops; k++)
                {
                    // The first strike lands on the target and the other five spiral outward at
                    // angle k * 2.4 rad, their distance growing with k.
                    Vec2 at = k == 0 ? target : target + Vec2.FromAngle(k * 2.4f) * (Callig.RainSpread * (BossReinforcement + 0.13f * k));
                    Shape circle = Shape.Circle(ClampToArena(at, 0f), Sized(Callig.RainRadius));
                    // Strikes land one after another, 12 ticks apart, from 12 to 72 ticks after
                    // the cast.
                    AddPlayerStrike(StrikeKind.SealDrop, in circle, Callig.RainEvery + k * Callig.RainEvery, in hit, StrikeLingerTicks);
                }
                break;
            }
            case Callig.SealTourbillon:
            {
                Shape pool = Shape.Circle(target, Sized(Callig.VortexRadius));
                int duration = Lasting(Callig.VortexTicks);
                Hit hit = Hit.Spell(Callig.VortexDamage * power, DamageType.Zone, Element.None, 0, DamageSource.SortR);
                AddZone(ZoneKind.InkVortex, in pool, duration, in hit);
                break;
            }
            default:
            {
                // Seal 3 and any other value raise the wall.
                Vec2 side = dir.Perp;
                Shape wall = Shape.Lane(target - side * BlinkRingRadius, side, Callig.WallLength, Callig.WallWidth);
                int duration = Lasting(Callig.WallTicks);
                Hit hit = Hit.Spell(Callig.WallDamage * power, DamageType.Zone, Element.None, 0, DamageSource.SortR);
                AddZone(ZoneKind.InkWall, in wall, duration, in hit);
                break;
            }
        }
        // 8 is added to the event value on a perfect seal, so the seal and its perfection travel
        // in one number.
        Emit(SimEventKind.HeroAction, p.Pos, seal + (perfect ? 8 : 0), 14, target);
    }

    /// <summary>The wall zone <paramref name="z"/>: slows the grounded enemies in it and pushes them back along their last step.</summary>
    private void HoldWall(int z)
    {
        Shape wall = ZoneShape[z];
        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] <= 0f || EnemyAirborne[i] || !Collision.Overlaps(in wall, new Vec2(EnemyX[i], EnemyY[i]), EnemyRadius[i])) { continue; }
            // The slow is topped up to 6 ticks while an enemy stays in the wall, so it wears off
            // shortly after the enemy leaves.
            if (EnemySlowTicks[i] < 6) { EnemySlowTicks[i] = 6; }
            Vec2 back = new Vec2(EnemyPrevX[i] - EnemyX[i], EnemyPrevY[i] - EnemyY[i]);
            // Pushing back a share of the enemy's last step slows it in proportion to how fast it
            // moves into the wall.
            EnemyX[i] += back.X * Callig.WallSlow;
            EnemyY[i] += back.Y * Callig.WallSlow;
        }
    }

    /// <summary>The vortex zone <paramref name="z"/>: pulls the grounded, unphased, unsteady enemies in it toward its center.</summary>
    private void PullVortex(int z)
    {
        Shape vortex = ZoneShape[z];
        float pull = 0.075f;
        for (int i = 0; i < EnemyCount; i++)
        {
            if (EnemyHp[i] <= 0f || EnemyAirborne[i] || EnemyPhaseOf[i] != default || EnemyDefs.All[EnemyType[i]].Steady) { continue; }
            Vec2 pos = new Vec2(EnemyX[i], EnemyY[i]);
            if (!Collision.Overlaps(in vortex, pos, EnemyRadius[i])) { continue; }
            Vec2 toCenter = vortex.Center - pos;
            float distance = toCenter.Length;
            // Enemies within 0.8 of the center stay put. The step never overshoots: at distance
            // 0.85 the enemy moves 0.05, not 0.075.
            if (distance <= 0.8f) { continue; }
            Vec2 moved = ClampToArena(pos + toCenter * (MathF.Min(pull, distance - 0.8f) / distance), EnemyRadius[i]);
            EnemyX[i] = moved.X;
            EnemyY[i] = moved.Y;
        }
    }

    /// <summary>Whether the tick is within 6 ticks of a beat; a beat falls every 45 ticks.</summary>
    public bool OnBeat
    {
        get
        {
            // A 13-tick window around every beat. Tick 90 (phase 0) and tick 40 (phase 40) are on
            // it; tick 38 (phase 38) is not.
            int phase = Tick % Harmo.BeatTicks;
            return phase <= Harmo.PerfectTicks || Harmo.BeatTicks - phase <= Harmo.PerfectTicks;
        }
    }

    /// <summary>A cast that reads the beat: on the beat the resonance climbs (up to 5), off it slips one. Returns whether it was on the beat.</summary>
    private bool BeatCast()
    {
        ref PlayerState p = ref Player;
        bool onBeat = OnBeat;
        // Resonance stays within 0..5: on the beat it climbs one, off the beat it drops one.
        p.Resonance = onBeat ? Math.Min(Harmo.MaxResonance, p.Resonance + 1) : Math.Max(0, p.Resonance - 1);
        Emit(SimEventKind.HeroAction, p.Pos, p.Resonance, onBeat ? 22 : 23);
        return onBeat;
    }

    /// <summary>
    /// The Harmoniste's chord toward <paramref name="aim"/>: stronger on the beat when <paramref name="beat"/>
    /// reads it, and with <see cref="Card.TechCanon"/> it queues two repeats. Returns the end of its reach.
    /// </summary>
    private Vec2 CastChord(Vec2 aim, float share, bool beat)
    {
        ref PlayerState p = ref Player;
        Vec2 dir = (aim - p.Pos).NormalizedOr(p.AimDir);
        bool onBeat = beat && BeatCast();
        // Only a beat-reading chord queues the canon. The repeats reuse CanonDir, not the aim at
        // the time they fire.
        if (beat && Has(Card.TechCanon))
        {
            p.CanonLeft = 2;
            p.CanonDir = dir;
        }
        Chord(dir, share * (onBeat ? Harmo.PerfectBonus : 1f));
        return p.Pos + dir * Harmo.ChordRange;
    }

    /// <summary>A chord: a sector that hits and knocks back the enemies, and heals the hero and the teammates in it.</summary>
    private void Chord(Vec2 dir, float share)
    {
        ref PlayerState p = ref Player;
        float boost = Has(Card.HarmAccord) ? Synergy.KitDamageBonus : 1f;
        float arc = Sized(Harmo.ChordRange);
        Shape sector = Shape.Sector(p.Pos, dir, arc, Harmo.ChordHalfAngle);
        Hit hit = Hit.Spell(Harmo.ChordDamage * boost * share, DamageType.Zone, Element.None, 0, DamageSource.SortA);
        hit.Knockback = Harmo.ChordPush;
        HitIn(in sector, in hit, p.Pos);
        // The heal goes to the hero and to every active teammate in the sector (<see cref="HealHero"/>).
        float heal = Harmo.ChordHeal * boost * share;
        // The caster is healed through HealPlayer. The loop below skips the caster's own index so
        // no one is healed twice.
        HealPlayer(heal);
        for (int t = 0; t < TeamSize; t++)
        {
            // Inactive members and those outside the sector get nothing.
            if (t != _m.Index && Team[t].Active && Collision.Overlaps(in sector, Team[t].Player.Pos, Team[t].Hero.Radius))
            {
                HealHero(t, heal);
            }
        }
        Emit(SimEventKind.HeroAction, p.Pos, arc, 15, dir);
    }

    /// <summary>The radius of the hymn aura in this world's terms, wider with <see cref="Card.HarmHymne"/> (<see cref="Sized"/>).</summary>
    public float AuraRadiusNow => Sized(Harmo.AuraRadius * (Has(Card.HarmHymne) ? Synergy.KitAreaBonus : 1f));

    /// <summary>
    /// The hymn: reads the beat, moves on to the next of the three hymns, and on the beat doubles the
    /// hymns for 4 s.
    /// </summary>
    private Vec2 CastHymn()
    {
        ref PlayerState p = ref Player;
        bool onBeat = BeatCast();
        p.PrevHymn = p.Hymn;
        // Hymns cycle 1, 2, 3, 1. A hymn of 0 moves on to 1.
        p.Hymn = p.Hymn >= Harmo.HymnWind ? Harmo.HymnWar : p.Hymn + 1;
        if (onBeat) { p.HymnDoubleUntil = Tick + Lasting(Harmo.DoubleTicks); }
        Emit(SimEventKind.HeroAction, p.Pos, p.Hymn, 16);
        return p.Pos;
    }

    /// <summary>
    /// The Harmoniste's R: a burst around the hero that grows with the resonance and on the beat, heals the
    /// team members in it by a share of their max HP and raises the fallen ones, then spends the resonance.
    /// </summary>
    private void CastCrescendo(float share)
    {
        ref PlayerState p = ref Player;
        // BeatCast runs before the resonance is read, so an on-beat cast adds its own charge
        // first. With resonance 2 on the beat, charges is 3 and, without HarmCrescendo and with
        // share 1, damage is (60 + 25*3) * 1.5 = 202.5.
        float rate = BeatCast() ? Harmo.PerfectBonus : 1f;
        int charges = p.Resonance;
        float perCharge = Harmo.CrescendoPerRes + (Has(Card.HarmCrescendo) ? Harmo.FortissimoPerRes : 0f);
        float damage = (Harmo.CrescendoDamage + perCharge * charges) * share * rate;
        float radius = Sized(Harmo.CrescendoRadius);
        Shape burst = Shape.Circle(p.Pos, radius);
        Hit hit = Hit.Spell(damage, DamageType.Zone, Element.None, 0, DamageSource.SortR);
        hit.Knockback = 1f;
        HitIn(in burst, in hit, p.Pos);
        float heal = Harmo.CrescendoHeal + Harmo.CrescendoHealPerRes * charges;
        // Every team member in the burst is healed, and a fallen teammate in it is raised.
        int self = _m.Index;
        for (int t = 0; t < TeamSize; t++)
        {
            Member member = Team[t];
            if (member.Player.Gone || !Collision.Overlaps(in burst, member.Player.Pos, member.Hero.Radius)) { continue; }
            // A fallen teammate is raised instead of healed. A dead caster falls to the heal
            // branch, which HealPlayer ignores for the dead.
            if (member.Player.Dead && t != self)
            {
                Use(t);
                Raise();
                Use(self);
            }
            else
            {
                HealHero(t, member.Hero.MaxHp * heal);
            }
        }
        // The whole resonance is spent, on the beat or not. The next chord or hymn starts climbing
        // from 0.
        p.Resonance = 0;
        Emit(SimEventKind.HeroAction, p.Pos, radius, 17);
    }
}
